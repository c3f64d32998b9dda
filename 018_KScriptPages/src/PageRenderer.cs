/*
 * Turns site template files and template strings into HTML page results, recursing through
 * layouts, includes, components and Markdown while carrying a per-file RenderState and a chain of
 * Scopes. RenderFile and RenderString build a root scope holding the request. RenderSource then
 * parses a template, checks its props, runs any companion load function and imports, and hands the
 * nodes to RenderNodes, which dispatches control flow, built-in elements, components and plain
 * HTML. RenderLive restores and verifies a live block's signed state from the context's live
 * request, applies bindings, runs the requested handler and writes the wrapper with freshly signed
 * state. Early responses, including a live block's fragment, travel as a thrown PageResponseSignal
 * that the two entry points catch. The shared PageContext carries the include depth, the
 * live-parent stack and per-parent occurrence counters, which the methods that change them restore
 * in finally blocks.
 */
namespace KScript.Pages;

using System.Collections;
using System.Security.Cryptography;
using System.Text;

using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

public static class PageRenderer {
    /// <summary>
    /// Renders a site file as a page. The page's output becomes the slot inside whatever layout it names,
    /// which can name another layout in turn.
    /// </summary>
    public static PageResult RenderFile(PageContext ctx, string relativePath,
                                        Dictionary<string, object>? parameters = null) => RenderFile(ctx, relativePath, parameters, null);

    /// <summary>
    /// The full entry point. The extra variables are declared in the page scope that NewScope
    /// returns, so they sit beside the page's own top-level variables and below the root scope that
    /// holds only request.
    /// </summary>
    public static PageResult RenderFile(PageContext ctx, string relativePath,
                                        Dictionary<string, object>? parameters,
                                        IReadOnlyDictionary<string, object>? variables) {
        // Recorded before rendering, because RenderLive builds a file-local live proof from the
        // entry file when no route proof exists.
        ctx.EntryFile = relativePath;
        Scope scope = NewScope(ctx, parameters);
        if (variables != null)
            foreach (KeyValuePair<string, object> variable in variables)
                scope.Declare(variable.Key, variable.Value);
        try {
            string body = RenderFileInScope(ctx, relativePath, scope, null);
            // A rendered target live block ends the render by throwing its fragment as a
            // PageResponseSignal, so reaching this point with ctx.Live still set means the
            // requested block was not on the page. A routed request reports this as
            // LiveExpiredException, and any other request gets a PageException asking for a
            // reload.
            if (ctx.Live != null && ctx.RoutedLiveProof != null)
                throw new LiveExpiredException();
            if (ctx.Live != null)
                throw new PageException($"There is no <live id=\"{ctx.Live.BlockId}\"> block on this page any more. Reload the page.");
            // TrimStart drops the blank lines left where top-level import and prop elements
            // rendered nothing. The client script is injected only after the whole page, layouts
            // included, has been rendered.
            return ctx.Finish(new PageResult { Body = AddLiveRuntime(body.TrimStart()) });
        } catch (PageResponseSignal response) {
            // A respond element or a live block's fragment unwinds to here as PageResponseSignal,
            // and its result replaces the page that was being built.
            return ctx.Finish(response.Result);
        }
    }

    /// <summary>
    /// Renders a template that doesn't live in a site folder (a Markdown document, or tests).
    /// </summary>
    public static PageResult RenderString(string template, PageContext? ctx = null, bool markdown = false,
                                          string fileName = "page.html") {
        // With no context given, one is made over the current working folder.
        ctx ??= new PageContext(WorkingFolder.Current, null);
        Scope scope = NewScope(ctx, null);
        try {
            string body = markdown
                ? RenderMarkdownSource(template, fileName, ctx, scope, null)
                : RenderSource(template, 1, NewState(ctx, fileName, null, false), scope);
            return ctx.Finish(new PageResult { Body = AddLiveRuntime(body.TrimStart()) });
        } catch (PageResponseSignal response) {
            return ctx.Finish(response.Result);
        }
    }

    /// <summary>
    /// The client script is added only when the output carries one of the marker attributes the
    /// live features write. Without any, the HTML is returned unchanged, so a static page gets no
    /// script.
    /// </summary>
    private static string AddLiveRuntime(string html) {
        if (!html.Contains("data-ks-live=\"", StringComparison.Ordinal)
            && !html.Contains("data-ks-passkey=\"", StringComparison.Ordinal)
            && !html.Contains("data-ks-autosave=\"", StringComparison.Ordinal)
            && !html.Contains(" live-navigate", StringComparison.OrdinalIgnoreCase))
            return html;
        // The last closing body tag is used, matched case-insensitively, so the script lands just
        // before the document's end even if the text earlier holds the same tag.
        int bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        // Output without a body tag, such as a fragment or a test string, gets the script appended
        // on a new line at the end.
        if (bodyEnd < 0)
            return html + "\n<script src=\"/_ks/live.js\" defer></script>";
        return html.Insert(bodyEnd, "<script src=\"/_ks/live.js\" defer></script>\n");
    }

    /// <summary>
    /// The root scope holds only request. Parameters are copied into the request dictionary under
    /// params, and because requestScope is ctx.Request itself, the context's request gains that key
    /// too.
    /// </summary>
    private static Scope NewScope(PageContext ctx, Dictionary<string, object>? parameters) {
        Scope scope = new(null);
        Dictionary<string, object> requestScope = ctx.Request;
        if (parameters != null)
            requestScope["params"] = parameters.ToDictionary(kv => kv.Key, kv => kv.Value);
        scope.Declare("request", requestScope);
        // The child is returned so page-level declarations stay out of the root. TryComponent
        // later climbs to this root to give components a scope that sees request but none of the
        // caller's variables.
        return scope.Child();
    }

    /// <summary>
    /// Html escapes interpolated values for HTML text, and Markdown escapes them for Markdown
    /// source. None leaves them untouched for paths, header values and attribute parts that are
    /// escaped later by the caller.
    /// </summary>
    internal enum EscapeMode { Html, Markdown, None }

    /// <summary>
    /// Shared by pages, layouts, includes and template components. The depth counter lives on the
    /// context, so it counts across all of these together and also across script components in
    /// TryComponent.
    /// </summary>
    private static string RenderFileInScope(PageContext ctx, string relativePath, Scope scope,
                                            string? slot,
                                            IReadOnlyDictionary<string, object>? inputs = null,
                                            string? companion = null,
                                            Action<object?>? loaded = null,
                                            PageRenderer.ComponentCall? component = null) {
        ctx.IncludeDepth++;
        // A file that includes itself fails on its 33rd nested entry with a readable message
        // instead of exhausting the stack.
        if (ctx.IncludeDepth > 32)
            throw new PageException($"Layouts, components or includes are nested more than 32 deep (at {relativePath}). Does one include itself?");
        try {
            string text = ctx.ReadSiteFile(relativePath, "page");
            // Backslashes become slashes and leading slashes are dropped, so "\docs\a.md" becomes
            // "docs/a.md". The .md test and the module key then see one spelling of the path.
            string normalized = relativePath.Replace('\\', '/').TrimStart('/');
            return normalized.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                ? RenderMarkdownSource(text, normalized, ctx, scope, slot, inputs, companion, loaded, component)
                : RenderSource(text, 1, NewState(ctx, normalized, slot, false, inputs, companion, loaded), scope, component);
        } finally {
            // Decremented in finally, so an exception or a PageResponseSignal thrown from deep
            // inside does not leave the depth raised for a later render that uses the same
            // context.
            ctx.IncludeDepth--;
        }
    }

    /// <summary>
    /// Front matter is split off first. The body is rendered as a template with Markdown escaping,
    /// and only its output is converted to HTML, so interpolated values cannot inject Markdown
    /// syntax. startLine keeps error locations on the file's real lines.
    /// </summary>
    private static string RenderMarkdownSource(string text, string name, PageContext ctx, Scope scope, string? slot,
                                               IReadOnlyDictionary<string, object>? inputs = null,
                                               string? companion = null,
                                               Action<object?>? loaded = null,
                                               PageRenderer.ComponentCall? component = null) {
        var (page, body, startLine) = PageMarkdown.SplitFrontMatter(text);
        Scope pageScope = scope.Child();
        // Each front matter key becomes a variable in its own right, and the whole map is also
        // available as page.
        foreach (KeyValuePair<string, object> kv in page)
            pageScope.Declare(kv.Key, kv.Value);
        pageScope.Declare("page", page);
        string html = PageMarkdown.ToHtml(RenderSource(body, startLine, NewState(ctx, name, slot, true, inputs, companion, loaded), pageScope, component));
        // A layout key that is present but null counts as no layout.
        bool hasLayout = page.TryGetValue("layout", out object? layoutValue) && layoutValue != null;
        if (hasLayout) {
            // The layout receives every front matter key as an input, keyed by its variable name,
            // and receives the converted HTML as its slot. It renders in pageScope, so it can also
            // see the front matter variables directly.
            Dictionary<string, object?> layoutInputs = new(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> kv in page)
                layoutInputs[TemplateContract.VariableName(kv.Key)!] = kv.Value;
            return RenderFileInScope(ctx, Values.ToStr(layoutValue), pageScope, html, layoutInputs);
        }
        return html;
    }

    /// <summary>
    /// Resolution failure is tolerated. When ResolveSitePath throws PageException, the name is
    /// joined onto SiteRoot instead, so a template without a resolvable site path still gets a
    /// module keyed by file and path.
    /// </summary>
    private static PageRenderer.RenderState NewState(PageContext ctx, string file, string? slot, bool markdown,
                                                     IReadOnlyDictionary<string, object>? inputs = null,
                                                     string? companion = null,
                                                     Action<object?>? loaded = null) {
        string sitePath;
        try { sitePath = ctx.ResolveSitePath(file, null); }
        catch (PageException) { sitePath = Path.Combine(ctx.SiteRoot, file); }
        return new RenderState {
            Ctx = ctx, File = file, Slot = slot, Markdown = markdown,
            Module = ctx.Runtime.ModuleFor(file, sitePath), Inputs = inputs, Companion = companion, Loaded = loaded,
        };
    }

    /// <summary>
    /// The order matters here. Parse errors are located first, and props are declared before the
    /// companion runs so that its load function sees them. Imports run before any node renders, and
    /// only then is the output wrapped as a live block or written plainly.
    /// </summary>
    private static string RenderSource(string text, int firstLine, RenderState state, Scope scope,
                                       PageRenderer.ComponentCall? component = null,
                                       IReadOnlySet<string>? classFields = null,
                                       string? css = null) {
        List<PageNode> nodes;
        try {
            nodes = PageTemplate.Parse(text, firstLine, state.Markdown);
        } catch (PageException template) {
            // Only a location the parser did not set itself is filled in with the file name.
            template.Location ??= state.File;
            throw;
        }
        // Props are validated and declared in scope before anything renders, so a missing required
        // prop fails before any side effect of the template.
        CheckInputs(nodes, scope, state);
        // Only template components pass a companion path or an onLoad callback. A plain page or
        // include skips the load step and keeps its scope.
        if (state.Companion != null || state.Loaded != null) {
            // props is a fresh copy of the inputs, so a load function that changes it does not
            // change the dictionary the caller passed in.
            Dictionary<string, object?> props = new(state.Inputs ?? new Dictionary<string, object?>(), StringComparer.Ordinal);
            Scope companionScope = scope.Child();
            if (state.Companion != null)
                state.Ctx.Runtime.ImportCompanion(state.Module, state.Companion, companionScope);
            // HasOwn restricts this to a load function that the companion itself declared, so a
            // load variable visible from an outer scope is never called by mistake. Without a
            // callable load, data is null.
            object? data = companionScope.HasOwn("load") && companionScope.TryGet("load", out object? load) && load is ICallable callback
                ? state.Ctx.Runtime.Call(callback, props, companionScope, state.Module)
                : null;
            // The template then renders in a scope below the companion's. Companion declarations,
            // props and data are all visible, and nothing the template declares leaks back into
            // the companion scope.
            scope = companionScope.Child();
            scope.Declare("props", props);
            scope.Declare("data", data);
            // The caller's onLoad callback receives the loaded data, or null when the companion
            // had no load function.
            state.Loaded?.Invoke(data);
        }
        // Imports are tracked by reference, so that RenderElement can tell these exact top-level
        // instances from an identical import nested deeper in the tree.
        state.Imports = new HashSet<PageElement>(ReferenceEqualityComparer.Instance);
        // Only top-level import elements run. Each runs once here, before rendering, with a
        // failure located at its own line unless the error already names a place.
        foreach (PageElement import in nodes.OfType<PageElement>().Where(e => e.Name == "import")) {
            state.Imports.Add(import);
            try { state.Ctx.Runtime.Import(state.Module, import, scope, state.Ctx, state.File); }
            catch (PageException thrown) {
                thrown.Location ??= $"{state.File}:{import.Line}";
                throw;
            }
        }
        StringBuilder sb = new();
        // For a script component, the first element is the candidate root that may itself be the
        // component's live block.
        PageElement? explicitRoot = nodes.OfType<PageElement>().FirstOrDefault();
        // The component's CSS becomes raw text, so braces in the stylesheet are never read as
        // interpolation.
        PageText? stylesheet = string.IsNullOrWhiteSpace(css)
            ? null
            : new PageText { Raw = true, Text = "<style>" + css + "</style>" };
        // A script component with class fields whose template is a single <live> element, apart
        // from blank text, renders that element itself as the live block. The stylesheet then goes
        // inside the block, so it is re-sent with each live fragment.
        if (component != null && classFields is { Count: > 0 } && explicitRoot?.Name == "live" &&
            nodes.All(node => ReferenceEquals(node, explicitRoot) || node is PageText blank && string.IsNullOrWhiteSpace(blank.Text))) {
            if (stylesheet != null && explicitRoot != null)
                explicitRoot.Children.Insert(0, stylesheet);
            // Id choice here: an explicit live-id from the call wins. Otherwise a root with its
            // own id attribute gets null, so RenderLive uses that attribute. Only a root without
            // an id gets the inferred hash.
            RenderLive(explicitRoot!, scope, sb, state,
                       component.LiveId ?? (explicitRoot!.HasAttr("id") ? null : ComponentLiveId(component, state.Ctx)),
                       classFields);
        } else if (component != null && (component.LiveId != null || UsesLiveFeatures(nodes, state.Ctx))) {
            // Otherwise a component that was given a live-id, or whose template uses live features
            // outside any <live>, is wrapped in a synthetic <live> element carrying its stylesheet
            // and all of its nodes, with an inferred id.
            PageElement root = new() { Name = "live", Line = firstLine };
            if (stylesheet != null)
                root.Children.Add(stylesheet);
            root.Children.AddRange(nodes);
            RenderLive(root, scope, sb, state, ComponentLiveId(component, state.Ctx), classFields);
        } else {
            // A page, include, or component without live features writes its stylesheet and nodes
            // straight into the output.
            if (stylesheet != null)
                sb.Append(stylesheet.Text);
            RenderNodes(nodes, scope, sb, state);
        }
        return sb.ToString();
    }

    /// <summary>
    /// A &lt;live&gt; element makes the whole test false for itself and its subtree, because the
    /// block owns its children. A &lt;state&gt; element, or a non-control element with an attribute
    /// that needs a live owner, counts, unless that element is a tag resolving to a component file,
    /// which handles its own live needs.
    /// </summary>
    private static bool UsesLiveFeatures(IEnumerable<PageNode> nodes, PageContext ctx) =>
        nodes.OfType<PageElement>().Any(el => el.Name != "live" && (el.Name == "state" ||
            (!PageTemplate.ControlElements.Contains(el.Name) &&
             el.Attributes.Any(attr => TemplateContract.NeedsLiveOwner(attr.Name)) &&
             !(PageElementNames.CanBeComponent(el.Name) && ctx.ComponentFile(el.Name) != null)) ||
            UsesLiveFeatures(el.Children, ctx)));

    /// <summary>
    /// A component call's inferred live id is a hash of its parent live blocks, the file, line, offset and
    /// tag of the call, and how many times that same call has occurred under the current parent.
    /// </summary>
    private static string ComponentLiveId(PageRenderer.ComponentCall component, PageContext ctx) {
        // An explicit live-id skips hashing and does not advance the occurrence counter.
        if (component.LiveId != null)
            return component.LiveId;
        (string file, int line, int offset, string tag) occurrence =
            (component.File, component.Line, component.Offset, component.Tag);
        // The counter is keyed by call site, and RenderLiveChildren gives each live parent a fresh
        // dictionary. A component call inside a loop rendered three times under one parent
        // therefore gets indexes 1, 2 and 3, and so three distinct ids.
        int index = ctx.LiveComponentOccurrences.GetValueOrDefault(occurrence) + 1;
        ctx.LiveComponentOccurrences[occurrence] = index;
        // Fields are joined with NUL characters, so no two different field lists produce the same
        // string. Invariant formatting keeps the numbers independent of the server's culture.
        string identity = FormattableString.Invariant(
            $"{string.Join("\0", ctx.LiveParents)}\0{component.File}\0{component.Line}\0{component.Offset}\0{component.Tag}\0{index}");
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        // Only the first 12 of the 32 hash bytes are used, giving 24 lowercase hex characters
        // after the "component-" prefix.
        return "component-" + Convert.ToHexString(hash.AsSpan(0, 12)).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the component contract at the top of file, before rendering: each <c>&lt;prop&gt;</c> must
    /// be named, not repeated, and present when required. Optional props are in scope but null.
    /// </summary>
    private static void CheckInputs(List<PageNode> nodes, Scope scope, RenderState state) {
        // Duplicates are judged after conversion to variable names, so two spellings that map to
        // the same variable count as one prop declared twice.
        HashSet<string?> names = new(StringComparer.Ordinal);
        foreach (PageElement prop in nodes.OfType<PageElement>().Where(e => e.Name == "prop")) {
            string? specified = prop.Attr("name");
            string? location = $"{state.File}:{prop.Line}";
            if (!TemplateContract.IsPropName(specified))
                throw new PageException("Write a prop name such as title or page-title.") { Location = location };
            string name = TemplateContract.VariableName(specified)!;
            if (!names.Add(name))
                throw new PageException($"The prop '{specified}' is declared more than once.") { Location = location };
            object? value = null;
            // With no inputs at all, nothing counts as supplied and value stays null.
            bool supplied = state.Inputs?.TryGetValue(name, out value) ?? false;
            // A required prop must be both supplied and non-null, so passing an explicit null
            // still fails.
            if (TemplateContract.IsRequired(prop.HasAttr("required"), prop.Attr("required")) && (!supplied || value == null))
                throw new PageException($"Pass the required '{specified}' prop to {state.File}.") { Location = location };
            // Every declared prop ends up in scope, and a prop that was not passed is declared as
            // null, so the template can test it without an undefined-variable error.
            scope.Declare(name, value);
        }
    }

    /// <summary>
    /// Renders nodes in order into sb. A local chain flag ties &lt;elif&gt; and &lt;else&gt; to the
    /// &lt;if&gt; or &lt;for&gt; before them. Any error is tagged with the file and the failing
    /// node's line.
    /// </summary>
    private static void RenderNodes(List<PageNode> nodes, Scope scope, StringBuilder sb, RenderState state) {
        bool? previousTaken = null; // whether an <if> or <elif> just ran, for <elif> and <else>
        foreach (PageNode node in nodes) {
            try {
                switch (node) {
                    case PageText text: {
                        string chunk = text.Text;
                        // SwallowNewline is set by AppendIndented after an empty include or slot
                        // that stood alone on its line. The flag is cleared on the next text node
                        // whether or not that text is trimmed.
                        if (state.SwallowNewline) {
                            state.SwallowNewline = false;
                            // A tag that owns its whole line leaves its line break behind; drop it
                            // provided nothing but the next element's indentation is left on the line.
                            int newline = chunk.IndexOf('\n');
                            if (newline >= 0 && chunk[..newline].Trim().Length == 0)
                                chunk = chunk[(newline + 1)..];
                        }
                        if (text.Raw)
                            sb.Append(chunk);
                        else {
                            // Text interpolation escapes in the file's mode: Markdown inside
                            // Markdown files and markdown blocks, HTML elsewhere.
                            sb.Append(Interpolate(chunk, scope, state, state.Markdown ? EscapeMode.Markdown : EscapeMode.Html));
                            // Whitespace-only text, such as the line break between </if> and
                            // <else>, keeps the chain alive. Any other text ends it. The untrimmed
                            // original is tested, not the chunk after newline swallowing.
                            if (text.Text.Trim().Length > 0)
                                previousTaken = null;
                        }
                        break;
                    }
                    // Each taken branch renders in its own child scope, so a let inside an <if>
                    // does not leak out.
                    case PageElement el when el.Name == "if":
                        bool taken = Test(el, scope, state);
                        if (taken)
                            RenderNodes(el.Children, scope.Child(), sb, state);
                        previousTaken = taken;
                        break;
                    // When an earlier branch was taken, the condition is not evaluated at all, and
                    // the chain stays true, so later <elif> and <else> branches are skipped.
                    case PageElement el when el.Name == "elif":
                        if (previousTaken == null)
                            throw new PageException("<elif> must come right after an <if> or <elif>.");
                        if (previousTaken == false && Test(el, scope, state)) {
                            RenderNodes(el.Children, scope.Child(), sb, state);
                            previousTaken = true;
                        }
                        break;
                    // An <else> after a <for> renders only when the loop had no items, because
                    // RenderFor returns whether it iterated. An <else> always ends the chain, so a
                    // second <else> after it is an error.
                    case PageElement el when el.Name == "else":
                        if (previousTaken == null)
                            throw new PageException("<else> must come right after an <if>, <elif> or <for>.");
                        if (previousTaken == false)
                            RenderNodes(el.Children, scope.Child(), sb, state);
                        previousTaken = null;
                        break;
                    case PageElement el when el.Name == "for":
                        // RenderFor reports whether it produced an iteration, which sets up a
                        // following <else>.
                        previousTaken = RenderFor(el, scope, sb, state);
                        break;
                    // Any other element breaks the chain before rendering, so an <elif> after a
                    // <p> is rejected.
                    default:
                        previousTaken = null;
                        RenderElement((PageElement)node, scope, sb, state);
                        break;
                }
            } catch (PageException thrown) {
                // Only a location that is still empty is filled in, so the innermost failing node
                // keeps its more precise line.
                thrown.Location ??= $"{state.File}:{node.Line}";
                throw;
            } catch (KScriptException thrown) {
                // Script errors are rewrapped as page errors with the message unchanged, the
                // original kept as the inner exception, and the current node's location attached.
                throw new PageException(thrown.Message, thrown) { Location = $"{state.File}:{node.Line}" };
            }
        }
    }

    /// <summary>
    /// Gives &lt;if&gt;, &lt;elif&gt; and &lt;while&gt; their test. The condition comes from the
    /// test attribute and is judged by Values.Truthy, so the meaning of truthy is the runtime's.
    /// </summary>
    private static bool Test(PageElement el, Scope scope, RenderState state) {
        string test = el.Attr("test") ??
                      throw new PageException($"<{el.Name}> needs a condition, e.g. <{el.Name} $count gt 0>.");
        return Values.Truthy(Eval(test, scope, state));
    }

    /// <summary>
    /// Every expression evaluates against the current file's module, so it sees that file's imports
    /// and functions.
    /// </summary>
    private static object? Eval(string expr, Scope scope, RenderState state) => state.Ctx.Runtime.Evaluate(expr, scope, state.Module);

    /// <summary>
    /// Built-in names are handled first, and most of them return. The retired &lt;redirect&gt; is
    /// rejected next, then the tag is tried as a component, and only after that is it written as
    /// plain HTML. A site component cannot shadow a built-in this way.
    /// </summary>
    private static void RenderElement(PageElement el, Scope scope, StringBuilder sb, RenderState state) {
        switch (el.Name) {
            // let declares in the current scope, while set assigns to an existing variable.
            case "let":
            case "set":
                Assign(el, scope, state, declare: el.Name == "let");
                return;
            // Runs the element's text as statements and writes nothing.
            case "do":
                state.Ctx.Runtime.Execute(InnerText(el), scope, state.Module);
                return;
            case "while": {
                // Each pass renders in a fresh child scope, so only assignments to outer variables
                // carry over between passes. The 100,001st pass throws.
                int cap = 0;
                while (Test(el, scope, state)) {
                    if (++cap > 100_000)
                        throw new PageException("<while> ran more than 100,000 times. Is the test ever false?");
                    RenderNodes(el.Children, scope.Child(), sb, state);
                }
                return;
            }
            // Only a form with model-update is rewritten. Any other form falls through to plain
            // HTML.
            case "form" when el.HasAttr("model-update"):
                RenderModelForm(el, scope, sb, state);
                return;
            case "match":
                RenderMatch(el, scope, sb, state);
                return;
            case "case":
            case "default":
                throw new PageException($"<{el.Name}> must be inside <match>.");
            case "import":
                // Top-level imports already ran in RenderSource and render nothing. Any other
                // import is nested and is rejected.
                if (state.Imports != null && state.Imports.Contains(el))
                    return;
                throw new PageException("<import> must be at the top level of the page, not inside another element.");
            case "live":
                RenderLive(el, scope, sb, state);
                return;
            // A <state> is valid only inside a live block's scope. RenderLive and DeclareLiveState
            // consume it there, so it renders as nothing.
            case "state":
                if (state.LiveScope == null)
                    throw new PageException("<state> must be inside a <live> block.");
                return; // <live> reads its <state> children itself; one on its own does nothing
            // RenderLiveChildren takes a block's direct <placeholder> itself, so reaching this
            // case means the placeholder is somewhere else.
            case "placeholder":
                throw new PageException("<placeholder> belongs directly inside a lazy or deferred <live> block.");
            case "layout": {
                // The older src attribute gets a message naming its replacement instead of a plain
                // missing-attribute error.
                string layoutPath = el.Attr("path") ??
                    throw new PageException(el.HasAttr("src")
                        ? "<layout src> was renamed: write <layout path=\"_layout.html\">."
                        : "<layout> needs a path attribute, e.g. <layout path=\"_layout.html\">.");
                string path = layoutPath;
                // The element's children become the slot and are rendered first into their own
                // builder and child scope. The layout inputs are then evaluated in the caller's
                // scope and declared in a separate scope for the layout.
                Scope slotScope = scope.Child();
                StringBuilder slot = new();
                RenderNodes(el.Children, slotScope, slot, state);
                Scope layoutScope = scope.Child();
                Dictionary<string, object?> layoutInputs = BindTemplateInputs(el, scope, layoutScope, state);
                // The path is interpolated without escaping, so path="{$theme}/_layout.html" picks
                // a layout per request. The layout's output is reindented to where the element
                // stood.
                AppendIndented(sb, RenderFileInScope(
                                   state.Ctx, Interpolate(path, scope, state, EscapeMode.None),
                                   layoutScope, slot.ToString(), layoutInputs), state);
                return;
            }
            case "prop":
                return; // Declared at the head of the file and validated there.
            case "slot":
                // Inside a layout or component, the rendered slot content is inserted. Otherwise,
                // for example when a page renders directly, the slot element's own children act as
                // fallback content.
                if (state.Slot != null)
                    AppendIndented(sb, state.Slot, state);
                else
                    RenderNodes(el.Children, scope.Child(), sb, state);
                return;
            case "include": {
                // Works like a layout without a slot: named attributes become the partial's
                // inputs, and its output is reindented to where the element sat.
                string includePath = el.Attr("path") ?? throw new PageException(el.HasAttr("src")
                    ? "<include src> was renamed: write <include path=\"...\" />."
                    : "<include> needs a path attribute.");
                string path = includePath;
                Scope partialScope = scope.Child();
                Dictionary<string, object?> inputs = BindTemplateInputs(el, scope, partialScope, state);
                AppendIndented(sb, RenderFileInScope(state.Ctx, Interpolate(path, scope, state, EscapeMode.None), partialScope, null, inputs), state);
                return;
            }
            case "markdown": {
                // The children are rendered with Markdown escaping into their own buffer, then
                // dedented, so indentation from the surrounding HTML is not read as a code block,
                // and only then converted.
                StringBuilder raw = new();
                RenderNodes(el.Children, scope.Child(), raw, state.With(true));
                sb.Append(PageMarkdown.ToHtml(PageMarkdown.Dedent(raw.ToString())));
                return;
            }
            case "respond": {
                // Builds a complete response and throws it. Nothing rendered so far is kept, and
                // the entry point returns this result instead of the page.
                PageResult result = new();
                string? status = el.Attr("status");
                // The status is an expression converted to a number and truncated to an int, so
                // status="404" gives 404.
                if (status != null)
                    result.Status = (int)Values.ToNumber(Eval(status, scope, state), "<respond status>");
                string? redirect = el.Attr("redirect");
                if (redirect != null) {
                    // A redirect defaults to 302 unless a status was given, and it carries an
                    // empty body. Its target is interpolated without HTML escaping because it goes
                    // into a header.
                    if (el.Attr("status") == null)
                        result.Status = 302;
                    result.Body = "";
                    result.Headers["Location"] = Interpolate(redirect, scope, state, EscapeMode.None);
                } else {
                    string? json = el.Attr("json");
                    // json evaluates an expression and serializes it. Otherwise the children are
                    // rendered as the body, trimmed, with an optional content type.
                    if (json != null) {
                        result.ContentType = "application/json; charset=utf-8";
                        result.Body = Values.ToJson(Eval(json, scope, state), true);
                    } else {
                        StringBuilder raw = new();
                        RenderNodes(el.Children, scope.Child(), raw, state);
                        result.Body = raw.ToString().Trim();
                        string? type = el.Attr("type");
                        if (type != null)
                            result.ContentType = Interpolate(type, scope, state, EscapeMode.None);
                    }
                }
                // Each header-* attribute becomes a header named by the rest of the attribute
                // name, so header-cache-control="no-store" sets cache-control.
                foreach (PageAttribute attribute in el.Attributes.Where(a => a.Name.StartsWith("header-", StringComparison.Ordinal)))
                    result.Headers[attribute.Name[7..]] = Interpolate(attribute.Value ?? "", scope, state, EscapeMode.None);
                throw new PageResponseSignal(result);
            }
        }
        // The retired <redirect to> is rejected with the replacement spelled out. A <redirect>
        // without to continues as a component or HTML element.
        if (el.Name == "redirect") {
            string? oldTarget = el.Attr("to");
            if (oldTarget != null)
                throw new PageException($"<redirect> was removed. Use <respond redirect=\"{oldTarget}\" />.");
        }
        // Only names that can be components are looked up, and TryComponent returns false when no
        // component file exists, leaving plain HTML.
        if (PageElementNames.CanBeComponent(el.Name) && TryComponent(el, scope, sb, state))
            return;
        RenderHtmlElement(el, scope, sb, state);
    }

    /// <summary>
    /// An include's content is indented the way it sits in the host file, so an included fragment carries the layout's indentation.
    /// </summary>
    private static void AppendIndented(StringBuilder sb, string content, RenderState state) {
        // Finds where the current output line starts, or 0 when sb holds no newline, so the text
        // already on that line can serve as the indentation prefix.
        int lineStart = 0;
        for (int i = sb.Length - 1; i >= 0; i--)
            if (sb[i] == '\n') {
                lineStart = i + 1;
                break;
            }
        string prefix = sb.ToString(lineStart, sb.Length - lineStart);
        // The insertion stands on its own line when everything before it on that line is
        // whitespace.
        bool ownLine = prefix.Trim().Length == 0;
        // Empty content on its own line removes the line's indentation and asks the next text node
        // to drop its leading line break. For example, "  <include/>\n  <p>" renders as "  <p>"
        // with no blank line.
        if (ownLine && content.Trim().Length == 0) {
            sb.Length = lineStart;
            state.SwallowNewline = true;
            return;
        }
        // Content placed mid-line, or holding pre or textarea whose whitespace is significant, is
        // inserted as is apart from its outer newlines.
        if (!ownLine || content.Contains("<pre", StringComparison.OrdinalIgnoreCase) ||
            content.Contains("<textarea", StringComparison.OrdinalIgnoreCase)) {
            sb.Append(content.Trim('\n'));
            return;
        }
        // Otherwise the content is dedented and every line after the first gets the host line's
        // prefix. With prefix "    ", "<ul>\n  <li>" becomes "<ul>\n      <li>", and trailing
        // spaces are trimmed from each line.
        string body = PageMarkdown.Dedent(content);
        sb.Append(string.Join("\n" + prefix, body.Split('\n').Select(l => l.TrimEnd())));
    }

    /// <summary>
    /// Named attributes other than <c>path</c> are the template's props, declared in the callee's scope.
    /// </summary>
    private static Dictionary<string, object?> BindTemplateInputs(PageElement element, Scope caller, Scope target, RenderState state) {
        // Values are evaluated in the caller's scope and declared in the callee's, so callee
        // variables never shadow the caller's during evaluation. A whole-value expression keeps
        // its type, and a bare attribute becomes true.
        Dictionary<string, object?> variables = new(StringComparer.Ordinal);
        foreach (PageAttribute attribute in element.Attributes.Where(a => a.Name != "path")) {
            string? name = TemplateContract.VariableName(attribute.Name);
            object? value = AttributeValue(attribute, caller, state);
            variables[name!] = value;
            target.Declare(name!, value);
        }
        return variables;
    }

    /// <summary>
    /// A tag that names a <c>components</c> folder file is that file, with the tag's attributes as
    /// <c>props</c> and its children as the slot. Built-ins win, so no site can shadow <c>&lt;markdown&gt;</c>.
    /// </summary>
    private static bool TryComponent(PageElement el, Scope scope, StringBuilder sb, RenderState state) {
        // A name without a components file is not a component, and the caller renders the tag as
        // plain HTML.
        string? component = state.Ctx.ComponentFile(el.Name);
        if (component == null)
            return false;
        StringBuilder slot = new();
        // The slot renders in the caller's scope, because it is the caller's markup, and it
        // renders before any prop is evaluated.
        RenderNodes(el.Children, scope.Child(), slot, state);
        // A component sees the root scope and its props, not the caller's variables.
        Scope root = scope;
        // Climbing to the root skips every caller scope, so the component sees only request and
        // its own props.
        while (root.Parent != null)
            root = root.Parent;
        Scope componentScope = root.Child();
        Dictionary<string, object?> props = new(StringComparer.Ordinal);
        Action<object?>? loaded = null;
        string? specifiedLiveId = null;
        foreach (PageAttribute attribute in el.Attributes) {
            // live-id fixes the live id of this component instance and is not passed on as a prop.
            if (attribute.Name == "live-id") {
                specifiedLiveId = Values.ToStr(AttributeValue(attribute, scope, state));
                continue;
            }

            object? value = AttributeValue(attribute, scope, state);
            // The onLoad attribute must be a function, and only one is allowed. The wrapper runs
            // it in the caller's scope and module, because the function was written in the
            // caller's file.
            if (TemplateContract.IsLoadCallback(attribute.Name)) {
                if (value is not ICallable callback)
                    throw new PageException("onLoad needs a function such as {fn(data) => @note_loaded($data)}.");
                if (loaded != null)
                    throw new PageException("Supply one onLoad callback per component.");
                loaded = data => state.Ctx.Runtime.Call(callback, data, scope, state.Module);
                continue;
            }
            string? name = TemplateContract.VariableName(attribute.Name);
            props[name!] = value;
            componentScope.Declare(name!, value);
        }
        // The call site's file, line, offset and tag are the identity ComponentLiveId hashes when
        // no live-id was given.
        var invocation = new ComponentCall(state.File, el.Line, el.Offset, el.Name, specifiedLiveId);
        // A script component renders its own template; any other component is a template file with an
        // optional companion load script.
        if (Syntax.Markup.ScriptFiles.IsScript(component)) {
            // Script components have no companion load step, so onLoad is rejected for them.
            if (loaded != null)
                throw new PageException("onLoad is available on components with companion load functions.");
            // The depth is raised before the check and lowered in finally, so the count stays
            // balanced even when the limit itself throws.
            state.Ctx.IncludeDepth++;
            try {
                if (state.Ctx.IncludeDepth > 32)
                    throw new PageException($"Components are nested more than 32 deep (at {component}). Does one include itself?");
                // The script renders the component and returns its template with the class fields
                // the template uses and any CSS. These decide in RenderSource whether the
                // component becomes a live block.
                ComponentTemplate template = state.Ctx.Runtime.RenderComponent(
                    state.Ctx, component, el.Name, props,
                    out IReadOnlySet<string> classFields, out string? css);
                // The component's template renders with its own module and scope. RenderScope is
                // kept, so RenderAgain can copy new template variables into it after a handler
                // changes class fields.
                RenderState componentState = NewState(state.Ctx, component, slot.ToString(), false);
                componentState.Module = template.Module;
                componentState.RenderScope = template.Scope;
                // The component's template still sees the current request.
                Scope templateScope = template.Scope.Child();
                // The template scope gets the current request only when none is visible there, so
                // a request variable the script already provides is not replaced.
                if (!templateScope.TryGet("request", out object? templateRequest) || templateRequest == null)
                    templateScope.Declare("request", state.Ctx.Request);
                AppendIndented(sb, RenderSource(template.Html, template.FirstLine, componentState,
                                                templateScope, invocation, classFields, css),
                               state);
            } finally {
                state.Ctx.IncludeDepth--;
            }
        } else {
            // A template component's companion script is used only when that file exists. Its
            // resolved path is passed down, and the component's props double as its inputs.
            string? companionPath = TemplateContract.CompanionPath(component);
            if (companionPath != null && !state.Ctx.SiteFileExists(companionPath))
                companionPath = null;
            AppendIndented(sb, RenderFileInScope(state.Ctx, component, componentScope, slot.ToString(), props,
                                                 companionPath == null ? null : state.Ctx.ResolveSitePath(companionPath, "component script"),
                                                 loaded,
                                                 invocation),
                           state);
        }
        return true;
    }

    /// <summary>
    /// <c>&lt;form model-update="table" key="..."&gt;</c> is a complete POST form plus its controlled
    /// commit protocol. Its children are normal form fields; its browser action, method and ownership
    /// fields are generated from one bucket binding.
    /// </summary>
    private static void RenderModelForm(PageElement el, Scope scope, StringBuilder sb, RenderState state) {
        // Flags the context that this page contains a model form.
        state.Ctx.ContainsModelForm = true;
        string binding = ModelFormPath.For(el.Attr("model-update"));
        string key = el.Attr("key") ?? throw new PageException("<form model-update> needs the record's key.");
        // The action and method are derived from the binding, so a form that also sets either one
        // is rejected rather than silently overridden.
        if (el.HasAttr("action") || el.HasAttr("method"))
            throw new PageException("<form model-update> chooses its POST action from its binding.");
        // A new form element is built, leaving the parsed tree unchanged for the next render.
        PageElement form = new() { Name = "form", Line = el.Line };
        form.Attributes.Add(new PageAttribute { Name = "method", Value = "post" });
        form.Attributes.Add(new PageAttribute { Name = "action", Value = binding });
        form.Attributes.Add(new PageAttribute { Name = "data-ks-model-form" });
        if (el.HasAttr("autosave")) {
            string? specified = el.Attr("autosave");
            // A bare autosave means true. A whole-value expression is evaluated, and any other
            // text is passed to Duration.Seconds as written. Null or false turns autosave off.
            object? delay = specified == null ? true
                : TryWholeExpression(specified, out string? expression, out _)
                    ? Eval(expression!, scope, state) : specified;
            bool disabled = delay == null ||
                            delay is bool disabledDelay && !disabledDelay;
            if (!disabled) {
                // true means 500 ms. Any other value is read as seconds and scaled, so a value
                // Duration.Seconds reads as 1.5 gives 1500 in data-ks-autosave.
                double milliseconds = delay is bool enabled && enabled
                                          ? 500 : Duration.Seconds(delay, "autosave") * 1000;
                // NaN, infinity, negative delays and values above int.MaxValue milliseconds are
                // rejected before anything reaches the browser timer.
                if (!double.IsFinite(milliseconds) || milliseconds < 0 || milliseconds > int.MaxValue)
                    throw new PageException("autosave needs a nonnegative delay within the browser timer range.");
                form.Attributes.Add(new PageAttribute {
                    Name = "data-ks-autosave", Value = Values.ToStr(Math.Round(milliseconds)),
                });
            }
        }
        // All remaining author attributes are copied after the generated ones and rendered by the
        // normal attribute rules.
        form.Attributes.AddRange(el.Attributes.Where(a => a.Name is not ("key" or "model-update" or "autosave")));
        string Hidden(string name, string value) => $"<input type=\"hidden\" name=\"{name}\" value=\"{Values.HtmlEscape(value)}\">";
        // The return address is the request's url, falling back to its path and then to "/".
        if (!(state.Ctx.Request.TryGetValue("url", out object? url)
            || state.Ctx.Request.TryGetValue("path", out url)))
            url = "/";
        string location = Values.ToStr(url);
        // The record key, a CSRF token and the return address ride as hidden fields ahead of the
        // author's fields. Each value is HTML-escaped.
        string controls = Hidden("_key", Interpolate(key, scope, state, EscapeMode.None)) +
                          Hidden("_token", state.Ctx.Runtime.CsrfToken()) +
                          Hidden("_return", location);
        // Raw text nodes are used, so the generated markup is neither interpolated nor escaped a
        // second time.
        form.Children.Add(new PageText { Raw = true, Text = controls });
        form.Children.AddRange(el.Children);
        form.Children.Add(new PageText { Raw = true, Text = "<span data-ks-save-status role=\"status\"></span>" });
        RenderHtmlElement(form, scope, sb, state);
    }

    /// <summary>
    /// Returns whether at least one iteration ran, which is what a following &lt;else&gt; checks.
    /// </summary>
    private static bool RenderFor(PageElement el, Scope scope, StringBuilder sb, RenderState state) {
        string each = el.Attr("each") ?? throw new PageException("<for> needs each and in attributes, e.g. <for each=\"p\" in=\"$people\">.");
        string array = el.Attr("in") ?? throw new PageException("<for> needs an in attribute, e.g. <for each=\"p\" in=\"$people\">.");
        string? index = el.Attr("at");
        // each="k, v" gives two names, and the leading $ is stripped from each, so each="$p"
        // declares p.
        string[] names = each.Split(',').Select(n => n.Trim().TrimStart('$')).ToArray();
        object? value = Eval(array, scope, state);
        // Each item pairs an element with a key. A list has no key. A map gives key and value to
        // two names, or a {key, value} dictionary to one name. A number n counts 0 to n-1, and a
        // string yields one-character strings. Null loops zero times, and any other value is an
        // error.
        IEnumerable<(object? key, object? value)> items = value switch {
            null => [],
            List<object?> list => list.Select(x => ((object?)x, (object?)null)),
            Dictionary<string, object?> map => map.Select(kv => (names.Length > 1
                                                                     ? kv.Value
                                                                     : (object?)new Dictionary<string, object?> { ["key"] = kv.Key, ["value"] = kv.Value },
                                                                 (object?)kv.Key)),
            double count => Enumerable.Range(0, Math.Max(0, (int)count)).Select(x => ((object?)(double)x, (object?)null)),
            string text => text.Select(ch => ((object?)ch.ToString(), (object?)null)),
            _ => throw new PageException($"<for> can't loop over {Values.Describe(value)}."),
        };
        int position = 0;
        // The first tuple element is the item and the second is the key, following the order used
        // in the switch above.
        foreach ((object? item, object? key) in items) {
            Scope iteration = scope.Child();
            // Two names bind key and value only when a key exists. For a list or number, only the
            // first name is declared.
            if (names.Length > 1 && key != null) {
                iteration.Declare(names[0], key);
                iteration.Declare(names[1], item);
            } else
                iteration.Declare(names[0], item);
            // The at index and loop.index are both zero-based numbers, and loop.first is true only
            // on the first pass.
            if (index != null)
                iteration.Declare(index.TrimStart('$'), (double)position);
            iteration.Declare("loop", new Dictionary<string, object?> { ["index"] = (double)position, ["first"] = position == 0 });
            // Each iteration renders in its own child scope, so per-item declarations do not leak
            // into the next pass.
            RenderNodes(el.Children, iteration, sb, state);
            position++;
        }
        return position > 0;
    }

    /// <summary>
    /// The value is evaluated once and exposed as it. Clauses are tried in order and the first one
    /// taken renders, so a &lt;default&gt; placed before a &lt;case&gt; hides it. With no match and
    /// no default, nothing renders.
    /// </summary>
    private static void RenderMatch(PageElement el, Scope scope, StringBuilder sb, RenderState state) {
        string on = el.Attr("value") ?? throw new PageException("<match> needs a value attribute.");
        object? value = state.Ctx.Runtime.Evaluate(on, scope, state.Module);
        // The matched value is visible inside the chosen branch as {it}.
        Scope branch = scope.Child();
        branch.Declare("it", value);
        // Only element children are clauses. Whitespace text between them is ignored.
        foreach (PageElement clause in el.Children.OfType<PageElement>()) {
            bool taken;
            if (clause.Name == "default") {
                taken = true;
            } else if (clause.Name == "case") {
                string? test = clause.Attr("is");
                string? when = clause.Attr("when");
                if (test == null && when == null)
                    throw new PageException("<case> needs an is or when attribute.");
                // is takes a list of candidates, any of which may match loosely. is="1, 2" takes
                // values 1 or 2. when then narrows the match further, and a case with only when
                // acts as a guard.
                taken = test == null || state.Ctx.Runtime.EvaluateList(test, branch, state.Module).Any(o => Values.LooseEquals(o, value));
                taken = taken && (when == null || Values.Truthy(Eval(when, branch, state)));
            } else
                throw new PageException($"Only <case> and <default> can go inside <match>, not <{clause.Name}>.");
            if (taken) {
                RenderNodes(clause.Children, branch.Child(), sb, state);
                return;
            }
        }
    }

    /// <summary>
    /// Joins the element's text children. Any element child is an error naming the tag, because the
    /// content is treated as code.
    /// </summary>
    private static string InnerText(PageElement el) {
        return string.Concat(el.Children.Select(c => c is PageText t ? t.Text : throw new PageException($"<{el.Name}> can only contain text, not <{((PageElement)c).Name}>.")));
    }

    /// <summary>
    /// Handles let and set. Without a name the content is run as statements. With a name, the value
    /// comes from value= or the content, and an op combines it with the current value.
    /// </summary>
    private static void Assign(PageElement el, Scope scope, RenderState state, bool declare) {
        string? name = el.Attr("name");
        if (name == null) {
            // Statement form: the whole expression in the element's content, <set>$n = $n + 1</set>.
            string statements = InnerText(el);
            // Blank content with no name has nothing to run, so the error shows both accepted
            // forms.
            if (statements.Trim().Length == 0)
                throw new PageException($"<{el.Name}> needs a name and value, e.g. <{el.Name} name=\"count\" value=\"0\" />, or a statement like <{el.Name}>count = 0</{el.Name}>.");
            state.Ctx.Runtime.Execute(statements, scope, state.Module, declare);
            return;
        }
        // name="$count" and name="count" name the same variable.
        name = name.TrimStart('$');
        string? expression = el.Attr("value");
        if (expression == null) {
            string inner = InnerText(el);
            // Whitespace-only content counts as no value, and the variable then gets null.
            expression = inner.Trim().Length > 0 ? inner : null;
        }
        object? value = expression == null ? null : Eval(expression, scope, state);
        string? op = el.Attr("op");
        // An op other than "=" needs an existing value. With op="+" and value="1", a count of 4
        // becomes whatever Combine gives for 4 + 1.
        if (op != null && op != "=") {
            if (!scope.TryGet(name, out object? current))
                throw new PageException($"${name} is not defined, so op=\"{op}\" can't update it.");
            value = state.Ctx.Runtime.Combine(current, op, value, state.Module);
        }
        if (declare)
            scope.Declare(name, value);
        else
            scope.Assign(name, value);
    }

    /// <summary>Interpolates the {expression} parts of a text, escaping each result as the mode says.</summary>
    private static string Interpolate(string text, Scope scope, RenderState state, PageRenderer.EscapeMode mode) {
        // Text without braces skips the runtime entirely.
        if (text.IndexOf('{') < 0 && text.IndexOf('}') < 0)
            return text;
        // Only Html and Markdown escape each part. None passes no escaper, leaving values as they
        // are.
        Func<string, string>? escapePart = mode == EscapeMode.Html ? Values.HtmlEscape
            : mode == EscapeMode.Markdown ? PageMarkdown.Escape
            : null;
        return state.Ctx.Runtime.Interpolate(text, scope, state.Module, escapePart);
    }

    /// <summary>
    /// The index of the "}" that closes the one at from, counting nested ones, skipping quoted strings.
    /// </summary>
    private static int FindClose(string text, int from) {
        // Walks forward from from, tracking nesting and quotes. A quoted brace does not count, and
        // escapes recognized by Quotes.IsEscape skip the next character. In "{ '}' {x} }",
        // starting at 1, the result is the last index. Returns -1 when no brace closes at depth 0.
        int depth = 0;
        char quote = '\0';
        for (int i = from; i < text.Length; i++) {
            char c = text[i];
            if (quote != '\0') {
                if (Quotes.IsEscape(text, i, text.Length, quote))
                    i++;
                else if (c == quote)
                    quote = '\0';
            } else if (c == '\'' || c == '"')
                quote = c;
            else if (c == '{')
                depth++;
            else if (c == '}') {
                if (depth == 0)
                    return i;
                depth--;
            }
        }
        return -1;
    }

    /// <summary>
    /// Writes one HTML element. Directive attributes become data-ks-* markers after validation,
    /// normal attributes are interpolated and escaped, and bound controls get their current values.
    /// Children render with the same state, except that a bound select passes its chosen values
    /// down to its options.
    /// </summary>
    private static void RenderHtmlElement(PageElement el, Scope scope, StringBuilder sb, RenderState state) {
        // SourceName keeps the tag as the author wrote it, for output. Name is what the checks
        // compare.
        sb.Append('<').Append(el.SourceName ?? el.Name);
        object? bindingValue = null;
        // These flags tie a bind attribute to the control kind, so the loop can drop any
        // author-written checked, value or selected that the binding owns.
        bool selectedControl = el.HasAttr("bind");
        bool selectedOption = el.Name == "option" && state.SelectedOptions != null;
        string? bindingControl = el.Name == "input" ? Values.ToStr(el.Attr("type")).ToLowerInvariant() : null;
        bool selectableControl = bindingControl is "checkbox" or "radio";
        bool passkey = el.HasAttr("passkey");
        // passkey is allowed only on a button whose type is button or unset. A missing type is
        // written explicitly, so the button does not submit its form.
        if (passkey) {
            if (el.Name != "button" || (el.HasAttr("type") &&
                                        !string.Equals(el.Attr("type"), "button", StringComparison.OrdinalIgnoreCase)))
                throw new PageException("Use passkey on a <button type=\"button\"> or leave out its type.");
            if (!el.HasAttr("type"))
                sb.Append(" type=\"button\"");
        }
        bool handlerSigned = false;
        // If the tag also writes class explicitly, both sources are merged into that one attribute.
        string? switchedClasses = el.Attr("class-if") is { } switchDirective
            ? SwitchedClasses(switchDirective, scope, state) : null;
        foreach (PageAttribute a in el.Attributes) {
            // class-if writes its own class attribute only when the tag has no class attribute and
            // the result is nonempty. When class exists, the merge happens at that attribute
            // instead.
            if (a.Name == "class-if") {
                if (!el.HasAttr("class") && switchedClasses!.Length > 0)
                    sb.Append(" class=\"").Append(Values.HtmlEscape(switchedClasses)).Append('"');
                continue;
            }
            // Explicit and switched classes merge into one attribute, and only the first
            // occurrence of each class is kept. "btn primary" and "active btn" give "btn primary
            // active".
            if (a.Name == "class" && switchedClasses != null) {
                string explicitClasses = a.Value == null ? string.Empty : Interpolate(a.Value, scope, state, EscapeMode.None);
                string classAttribute = string.Join(" ", (explicitClasses + " " + switchedClasses)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal));
                sb.Append(' ').Append(a.SourceName ?? a.Name).Append("=\"")
                    .Append(Values.HtmlEscape(classAttribute)).Append('"');
                continue;
            }
            // The ceremony is evaluated and must be one of login, register or signup. It reaches
            // the browser as data-ks-passkey, which also triggers the client script.
            if (a.Name == "passkey") {
                string ceremony = Values.ToStr(AttributeValue(a, scope, state));
                if (ceremony is not ("login" or "register" or "signup"))
                    throw new PageException("passkey must be login, register or signup.");
                sb.Append(" data-ks-passkey=\"").Append(ceremony).Append('"');
                continue;
            }
            // passkey-redirect is translated only on a passkey button. Anywhere else it falls
            // through as an ordinary attribute.
            if (a.Name == "passkey-redirect" && passkey) {
                sb.Append(" data-ks-passkey-redirect=\"")
                    .Append(Values.HtmlEscape(Values.ToStr(AttributeValue(a, scope, state))))
                    .Append('"');
                continue;
            }
            // A handler attribute becomes its index in the block's handler list. The handler's
            // code is never sent to the browser.
            if (a.Name.StartsWith("on-", StringComparison.Ordinal)) {
                if (state.LiveScope == null || a.HandlerIndex < 0)
                    throw new PageException($"{a.Name} only works inside a <live> block, e.g. <live id=\"counter\">…</live>.");
                sb.Append(" data-ks-").Append(a.Name).Append("=\"").Append(a.HandlerIndex).Append('"');
                AppendModifiers(sb, a, scope, state);
                // With signed block state, each handler gets its own token. The token signs the
                // locals between this element and the live scope, such as loop variables, under a
                // scope naming the handler. The probe render collects these tokens, so a request
                // can later prove its handler was visible.
                if (state.ActionScope != null) {
                    string token = PageLive.Sign(LocalVariables(scope, state.LiveScope), HandlerScope(state.ActionScope, a));
                    if (state.Ctx.RouteProof == null)
                        token = FileLiveToken(token);
                    state.VisibleActions?.Add(token);
                    sb.Append(" data-ks-args-").Append(a.HandlerIndex).Append("=\"")
                       .Append(Values.HtmlEscape(token)).Append('"');
                } else
                    handlerSigned = true;
                continue;
            }
            if (a.Name == "every" && el.HasAttr("on-tick")) {
                // The tick interval is read as seconds, rounded to milliseconds and floored at 16
                // ms, so 0.005 gives 16.
                double every = Duration.Seconds(TryWholeExpression(a.Value ?? "", out string? e, out _) ? Eval(e!, scope, state) : a.Value, "every") * 1000;
                sb.Append(" data-ks-every=\"").Append(Values.ToStr(Math.Max(16, Math.Round(every)))).Append('"');
                continue;
            }
            // bind ties a control to live state. The path's first segment must be declared
            // directly in the live scope, and the control gets that value's checked state, value
            // or name.
            if (a.Name == "bind") {
                if (state.LiveScope == null)
                    throw new PageException("bind only works inside a <live> block.");
                BindDirective.Reading binding = BindDirective.Read(a.Value);
                if (binding.Problems.Count > 0)
                    throw new PageException(binding.Problems[0].Message);
                string bindingPath = binding.Path!;
                string[] names = bindingPath.Split('.');
                // A locked state field cannot be the target of any browser input.
                if (state.LockedFields?.Contains(names[0]) == true)
                    throw new PageException($"State ${bindingPath} is locked. A browser input cannot bind to it.");
                // Bound paths are recorded, because the signed state lists them and a later
                // request may only send values for paths listed there.
                if (state.BoundFields != null)
                    state.BoundFields[bindingPath] = true;
                if (!TryBinding(state.LiveScope, names, out bindingValue, out _))
                    throw new PageException($"bind=\"{bindingPath}\": ${bindingPath} is not defined. Declare ${names[0]} as live state and define its bound fields.");
                sb.Append(" data-ks-bind=\"").Append(Values.HtmlEscape(bindingPath)).Append('"');
                // A checkbox is checked by truthiness. A radio is checked when the state's text
                // equals its value, which defaults to "on". Textarea and select are handled after
                // the tag is opened, and other controls get a value attribute.
                if (bindingControl == "checkbox") {
                    if (Values.Truthy(bindingValue))
                        sb.Append(" checked");
                } else if (bindingControl == "radio") {
                    if (bindingValue != null &&
                        Values.ToStr(bindingValue) == InputChoiceValue(el, scope, state))
                        sb.Append(" checked");
                }
                else if (el.Name is not ("textarea" or "select"))
                    sb.Append(" value=\"").Append(Values.HtmlEscape(Values.ToStr(bindingValue))).Append('"');
                if (!el.HasAttr("name"))
                    sb.Append(" name=\"").Append(Values.HtmlEscape(bindingPath)).Append('"');
                if (binding.Word("on") is { } timing)
                    sb.Append(" data-ks-bind-on=\"").Append(timing).Append('"');
                // The debounce argument is evaluated as an expression from its own span in the
                // attribute text, then converted from seconds to whole milliseconds, with
                // negatives clamped to 0.
                if (binding.Get("debounce") is { } debounce) {
                    double milliseconds = Duration.Seconds(Eval(a.Value![debounce.Span.Start..debounce.Span.End], scope, state), "debounce") * 1000;
                    sb.Append(" data-ks-bind-debounce=\"").Append(Values.ToStr(Math.Max(0, Math.Round(milliseconds)))).Append('"');
                }
                continue;
            }
            if (a.Name == "show") {
                // The markup stays, so a component can be toggled without losing its state; and it
                // shows with the state it was inlined with, so no flash before the client's first pass.
                if (!Values.Truthy(Eval(a.Value ?? "false", scope, state)) && !el.HasAttr("hidden"))
                    sb.Append(" hidden");
                continue;
            }
            // With a condition, the marker is always written and disabled is added when the
            // condition holds now. An empty live-disable falls through to the flag list below and
            // writes only the marker.
            if (a.Name == "live-disable" && !string.IsNullOrWhiteSpace(a.Value)) {
                if (state.LiveScope == null)
                    throw new PageException("live-disable only works inside a <live> block.");
                var (condition, problem) = LiveAttributes.DisableCondition(a.Value);
                if (problem != null)
                    throw new PageException(problem);
                sb.Append(" data-ks-live-disable");
                if (condition is { } span && Values.Truthy(Eval(a.Value[span.Start..span.End], scope, state)) && !el.HasAttr("disabled"))
                    sb.Append(" disabled");
                continue;
            }
            // Retired attribute names are rejected with their replacement.
            if (LiveAttributes.Retired.TryGetValue(a.Name, out string? retired))
                throw new PageException(retired);
            if (a.Name == "live-upload") {
                // An upload needs a named file input. Its field name is recorded so the probe
                // render can confirm a later request's files.
                if (state.LiveScope == null || bindingControl != "file" || el.Attr("name") is not { } field)
                    throw new PageException("Use live-upload on a named file input inside a <live> block.");
                state.UploadFields?.Add(Interpolate(field, scope, state, EscapeMode.None));
                sb.Append(" data-ks-live-upload");
                continue;
            }
            // A sortable item becomes draggable and focusable by default, unless the author set
            // those attributes.
            if (a.Name == "sort-item") {
                if (state.LiveScope == null)
                    throw new PageException("sort-item only works inside a <live> block.");
                string itemId = Values.ToStr(AttributeValue(a, scope, state));
                if (itemId.Length == 0)
                    throw new PageException("sort-item needs a nonempty item key.");
                sb.Append(" data-ks-sort-item=\"").Append(Values.HtmlEscape(itemId)).Append('"');
                if (!el.HasAttr("draggable"))
                    sb.Append(" draggable=\"true\"");
                if (!el.HasAttr("tabindex"))
                    sb.Append(" tabindex=\"0\"");
                continue;
            }
            if (a.Name == "drag") {
                if (state.LiveScope == null)
                    throw new PageException("@drag only works in a live component or a <live> block.");
                sb.Append(" data-ks-drag=\"").Append(Values.HtmlEscape(DragOptions(a, scope, state))).Append('"');
                continue;
            }
            if (a.Name is "drop-files" or "drop-class") {
                if (state.LiveScope == null)
                    throw new PageException($"@{a.Name} only works in a live component or a <live> block.");
                string argument = Values.ToStr(AttributeValue(a, scope, state)).Trim();
                // Both drop directives need a nonempty argument, and drop-class must hold only
                // valid class names.
                if (argument.Length == 0)
                    throw new PageException(a.Name == "drop-files"
                        ? "@drop-files needs the name of a live-upload input inside the element, such as @drop-files('upload')."
                        : "@drop-class needs a class, such as @drop-class('file-over').");
                if (a.Name == "drop-class") {
                    if (argument.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault(name => !ClassDirective.IsClassName(name)) is { } invalidClass)
                        throw new PageException($"@drop-class: {invalidClass} isn't a class name.");
                }
                sb.Append(" data-ks-").Append(a.Name).Append("=\"").Append(Values.HtmlEscape(argument)).Append('"');
                continue;
            }
            if (a.Name is "live-stream" or "live-portal" or "live-action" or "live-client") {
                if (state.LiveScope == null)
                    throw new PageException($"{a.Name} only works inside a <live> block.");
                if (a.Name == "live-portal" && el.Name != "template")
                    throw new PageException("Use live-portal on a <template>.");
                if (a.Name == "live-action" && !el.HasAttr("on-action"))
                    throw new PageException("A live-action name needs an on-action handler.");
                string value = Values.ToStr(AttributeValue(a, scope, state));
                if (string.IsNullOrWhiteSpace(value))
                    throw new PageException($"{a.Name} needs a value.");
                // Stream targets are gathered only while collecting is switched on. The probe
                // render does this, and CheckVisibleControls then stores the result on the
                // context.
                if (a.Name == "live-stream")
                    state.StreamTargets?.Add(value);
                sb.Append(" data-ks-").Append(a.Name).Append("=\"").Append(Values.HtmlEscape(value)).Append('"');
                continue;
            }
            if (a.Name is "focus" or "autogrow" or "pending") {
                if (state.LiveScope == null)
                    throw new PageException($"@{a.Name} only works in a live component or a <live> block.");
                if (a.Name == "focus") {
                    if (FocusCondition(a, scope, state))
                        sb.Append(" data-ks-focus");
                } else if (a.Name == "autogrow")
                    if (el.Name != "textarea")
                        throw new PageException("Use @autogrow() on a textarea.");
                    else
                        sb.Append(" data-ks-autogrow");
                else
                    AppendPending(a, scope, sb, state);
                continue;
            }
            if (a.Name.StartsWith("live-use-", StringComparison.Ordinal) && state.LiveScope == null)
                throw new PageException($"{a.Name} needs a live component or a <live> block.");
            // Flag-style live attributes become data-ks-* markers. Only live-key, and live-dirty
            // when given a value, carry a value. The indicator attributes also make the element
            // start hidden, as added after this loop.
            if (a.Name is "live-loading" or "live-offline" or "live-disable" or "live-replace" or "live-key" or "live-dirty" or "live-cloak" or "live-error" or "live-ignore") {
                if (state.LiveScope == null)
                    throw new PageException($"{a.Name} only works inside a <live> block.");
                sb.Append(" data-ks-").Append(a.Name);
                if (a.Name == "live-key" || (a.Name == "live-dirty" && a.Value != null))
                    sb.Append("=\"").Append(Values.HtmlEscape(Values.ToStr(AttributeValue(a, scope, state)))).Append('"');
                continue;
            }
            if (selectedOption && a.Name == "selected")
                continue; // the option decides from its value against the select's, not from its own syntax
            if (selectedControl && selectableControl && a.Name == "checked")
                continue; // the binding owns a bound radio or checkbox's checked state
            if (selectedControl && bindingControl != null &&
                !selectableControl && a.Name == "value")
                continue; // bind already wrote the input's value
            // A bare attribute is written with its name only.
            if (a.Value == null) {
                sb.Append(' ').Append(a.SourceName ?? a.Name);
                continue;
            }
            // A code attribute holding braces is rejected outright, since interpolating values
            // into code is not allowed.
            if (a.Value.IndexOf('{') >= 0 && AttributeSafety.IsCodeAttribute(a.SourceName ?? a.Name))
                throw AttributeSafety.CodeAttributeError(a.SourceName ?? a.Name);
            // URL attributes are passed through SafeUrl only when their value begins a URL, per
            // ValueStartsUrl.
            bool urlAttribute = AttributeSafety.IsUrlAttribute(a.SourceName ?? a.Name)
                && AttributeSafety.ValueStartsUrl(a.Value);
            bool cssUrlAttribute = string.Equals(a.SourceName ?? a.Name, "style", StringComparison.OrdinalIgnoreCase);
            // A whole-value expression keeps its type, so boolean attributes work without ternaries.
            if (TryWholeExpression(a.Value, out string? whole, out bool wholeRaw)) {
                // A whole-value expression keeps its type. Null or false omits the attribute and
                // true writes it bare, so disabled="{$busy}" works without a ternary.
                object? value = Eval(whole!, scope, state);
                if (value == null || (value is bool flag && !flag))
                    continue;
                if (value is true)
                    sb.Append(' ').Append(a.SourceName ?? a.Name);
                else {
                    string text = Values.ToStr(value);
                    // A raw {!expr} skips URL filtering and HTML escaping, and only its double
                    // quotes are encoded.
                    if (urlAttribute && !wholeRaw)
                        text = AttributeSafety.SafeUrl(text);
                    // A style value that loads something is left out unless it is raw.
                    if (!cssUrlAttribute || wholeRaw || !AttributeSafety.LoadsSomething(text))
                        sb.Append(' ').Append(a.SourceName ?? a.Name).Append("=\"")
                          .Append(wholeRaw ? text.Replace("\"", "&quot;") : Values.HtmlEscape(text)).Append('"');
                }
                continue;
            }
            // A style attribute is interpolated part by part, and each interpolated part that
            // fails IsSafeCssValue becomes empty instead of being escaped.
            string html = cssUrlAttribute
                ? state.Ctx.Runtime.Interpolate(a.Value, scope, state.Module, part =>
                    AttributeSafety.IsSafeCssValue(part) ? Values.HtmlEscape(part) : string.Empty)
                : Interpolate(a.Value, scope, state, EscapeMode.Html);
            // SafeUrl here checks the whole interpolated value, so a URL assembled from several
            // parts is judged as one.
            if (urlAttribute)
                html = AttributeSafety.SafeUrl(html);
            sb.Append(' ').Append(a.SourceName ?? a.Name).Append("=\"").Append(html.Replace("\"", "&quot;")).Append('"');
        }
        // In an unsigned block, one data-ks-args is written for the element, carrying its
        // non-function locals, and only when there are any.
        if (handlerSigned)
        {
            Dictionary<string, object?> withVariables = LocalVariables(scope, state.LiveScope!);
            if (withVariables.Count > 0)
                sb.Append(" data-ks-args=\"").Append(Values.HtmlEscape(PageLive.Sign(withVariables))).Append('"');
        }
        if (el.HasAttr("live-loading") || el.HasAttr("live-offline") || el.HasAttr("live-dirty") ||
            el.HasAttr("live-cloak") || el.HasAttr("live-error")) {
            if (!el.HasAttr("hidden")) sb.Append(" hidden");
        }
        // An option inside a bound select is selected when its value, or its collapsed text, is
        // among the select's chosen values.
        if (selectedOption && state.SelectedOptions!.Contains(OptionValue(el, scope, state)))
            sb.Append(" selected");
        // A void element closes at once and has no children or closing tag.
        if (el.Void) {
            sb.Append('>');
            return;
        }
        sb.Append('>');
        // A bound textarea's value is its content.
        if (el.Name == "textarea" && selectedControl) {
            sb.Append(Values.HtmlEscape(Values.ToStr(bindingValue))).Append("</textarea>");
            return;
        }
        RenderState inner = state;
        // A bound select passes its chosen values to its options through a copied state. A list
        // binding allows several values, null allows none, and any other value allows its text.
        if (el.Name == "select" && selectedControl) {
            inner = state.With();
            inner.SelectedOptions = bindingValue is List<object?> chosen
                ? new HashSet<string>(chosen.Select(Values.ToStr), StringComparer.Ordinal)
                : bindingValue != null ? [Values.ToStr(bindingValue)] : new HashSet<string>(StringComparer.Ordinal);
        }
        RenderNodes(el.Children, scope.Child(), sb, inner);
        sb.Append("</").Append(el.SourceName ?? el.Name).Append('>');
        // The passkey status span follows the button, as its sibling, for the client script to
        // fill.
        if (passkey)
            sb.Append("<span role=\"status\" data-ks-passkey-status></span>");
    }

    /// <summary>The first <c>bind=list,index</c> in the block's element tree that carries <paramref name="path" />.</summary>
    private static BindDirective.Reading? BindingOf(PageElement block, string path) {
        // Only bind attributes containing a comma are parsed. They are the list-with-index form
        // that BoundValues reads back as a whole.
        foreach (PageElement element in Descendants(block)) {
            if (element.Attr("bind") is { } bind && bind.Contains(',')) {
                BindDirective.Reading binding = BindDirective.Read(bind);
                if (binding.Path == path)
                    return binding;
            }
        }
        return null;
    }

    /// <summary>
    /// Depth-first and pre-order, so a parent comes before its children and siblings keep document
    /// order.
    /// </summary>
    private static IEnumerable<PageElement> Descendants(PageElement element) {
        foreach (PageElement child in element.Children.OfType<PageElement>()) {
            yield return child;
            foreach (PageElement decendent in Descendants(child))
                yield return decendent;
        }
    }

    /// <summary>
    /// Only shorthand handlers have modifiers. Their values are evaluated now and written as JSON,
    /// so the browser learns them without seeing the handler's code.
    /// </summary>
    private static void AppendModifiers(StringBuilder sb, PageAttribute a, Scope scope, RenderState state) {
        string handler = a.Value ?? "";
        if (!HandlerShorthands.IsShorthand(handler))
            return;
        HandlerShorthands.Reading reading = HandlerShorthands.Read(handler);
        if (reading.Modifiers.Count == 0)
            return;
        Dictionary<string, object?> modifiers = new(StringComparer.Ordinal);
        foreach ((HandlerShorthands.Modifier modifier, ArgumentNode argument) in reading.Modifiers) {
            string expression = handler[argument.Value.Span.Start..argument.Value.Span.End];
            switch (modifier.Value) {
                // A keys modifier is split into the key action and the set of keys it applies to.
                case HandlerShorthands.ModifierValue.Keys: {
                    (string? action, HashSet<string> keys) = HandlerShorthands.Keys(argument.Value);
                    modifiers["key"] = action;
                    modifiers["with"] = keys.Cast<object?>().ToList();
                    break;
                }
                // Durations are read as seconds and stored as rounded milliseconds, never
                // negative.
                case HandlerShorthands.ModifierValue.Duration:
                    modifiers[modifier.Name] = Math.Max(0,
                        Math.Round(Duration.Seconds(Eval(expression, scope, state), modifier.Name) * 1000));
                    break;
                case HandlerShorthands.ModifierValue.Flag:
                    // A flag is recorded only when its argument is the literal true. Any other
                    // argument leaves it out.
                    if (argument.Value is LiteralNode { Value: "true" })
                        modifiers[modifier.Name] = true;
                    break;
                default:
                    modifiers[modifier.Name] = Values.ToStr(Eval(expression, scope, state));
                    break;
            }
        }
        // disable is written as the shared data-ks-live-disable marker instead of going into the
        // JSON.
        if (modifiers.Remove("disable"))
            sb.Append(" data-ks-live-disable");
        // The name after "on-" suffixes the attribute, so on-click writes data-ks-mods-click.
        if (modifiers.Count > 0)
            sb.Append(" data-ks-mods-").Append(a.Name[3..]).Append("=\"")
              .Append(Values.HtmlEscape(Values.ToJson(modifiers))).Append('"');
    }

    /// <summary>
    /// Each entry's condition must be a boolean or a list of booleans, and all of them must be
    /// true. The entry then adds its one class name, or the class names its expression yields, each
    /// checked as a valid class.
    /// </summary>
    private static string SwitchedClasses(string directive, Scope scope, RenderState state) {
        ClassDirective.Reading reading = ClassDirective.Read(directive);
        if (reading.Problems.Count > 0)
            throw new PageException($"@class: {reading.Problems[0].Item2}");
        List<string> classes = [];
        foreach (ClassDirective.Entry entry in reading.Entries) {
            string condition = directive[entry.Condition.Start..entry.Condition.End];
            object? value = Eval(condition, scope, state);
            IEnumerable<object?> tests = value is List<object?> list ? list : [value];
            if (tests.Any(test => test is not bool))
                throw new PageException($"@class: {condition} must be true or false (or a list of them), and it is {Values.Describe(value)}.");
            if (tests.All(test => (bool)test!)) {
                if (entry.ClassName != null)
                    classes.Add(entry.ClassName);
                else {
                    object? names = Eval(directive[entry.Classes.Start..entry.Classes.End], scope, state);
                    foreach (object? item in names is List<object?> nameList ? nameList : [names])
                        if (item is not string name || !ClassDirective.IsClassName(name))
                            throw new PageException($"@class: {Values.ToStr(item)} isn't a class name.");
                        else
                            classes.Add(name);
                }
            }
        }
        // Repeated classes are kept only once, in first-seen order.
        return string.Join(" ", classes.Distinct(StringComparer.Ordinal));
    }

    private static bool FocusCondition(PageAttribute attribute, Scope scope, RenderState state) {
        // A bare focus with no value means focus unconditionally.
        if (attribute.Value == null || attribute.Value.Trim().Length == 0)
            return true;
        string expression = TryWholeExpression(attribute.Value, out string? whole, out _) ? whole! : attribute.Value;
        object? value = Eval(expression, scope, state);
        // Only a real boolean is accepted, not merely a truthy value, so focus="{$name}" with a
        // string fails loudly.
        if (value is not bool focus)
            throw new PageException($"@focus: {expression.Trim()} must be true or false, and it is {Values.Describe(value)}.");
        return focus;
    }

    /// <summary>
    /// Writes the classes to apply while a request is pending, and with for:, the indexes of this
    /// block's handlers that call the named methods.
    /// </summary>
    private static void AppendPending(PageAttribute attribute, Scope scope, StringBuilder sb, RenderState state) {
        string directive = attribute.Value ?? "";
        if (TryWholeExpression(directive, out string? whole, out _))
            directive = whole!;
        PendingDirective.Reading reading = PendingDirective.Read(directive);
        if (reading.Problems.Count > 0)
            throw new PageException($"@pending: {reading.Problems[0].Message}");
        // The reader reported no problems, so the classes span is relied on here.
        TextSpan classSpan = reading.Classes!.Value;
        object? classValue = Eval(directive[classSpan.Start..classSpan.End], scope, state);
        List<string> classes = [];
        foreach (object? item in ToPending(classValue))
            if (item is not string className || !ClassDirective.IsClassName(className))
                throw new PageException($"@pending: {Values.ToStr(item)} isn't a class name.");
            else
                classes.Add(className);
        sb.Append(" data-ks-pending=\"")
          .Append(Values.HtmlEscape(string.Join(" ", classes.Distinct(StringComparer.Ordinal))))
          .Append('"');
        if (reading.For is not { } methodExpression)
            return;
        List<int> handlers = [];
        foreach (object? item in ToPending(Eval(directive[methodExpression.Start..methodExpression.End], scope, state))) {
            if (item is not string methodName || methodName.Length == 0)
                throw new PageException($"@pending: for: takes a method name, such as for: 'delete', and {Values.Describe(item)} isn't one.");
            // A method name maps to every handler in the block whose code calls it. A name that no
            // handler calls is an error, not an empty list.
            List<PageAttribute> matching = (state.Handlers ?? []).Where(h => PendingDirective.HandlerCalls(h.Value, methodName)).ToList();
            if (matching.Count == 0)
                throw new PageException($"@pending: no handler in this component runs {methodName}. Call it from a handler, such as @on-click(${methodName}).");
            handlers.AddRange(matching.Select(h => h.HandlerIndex));
        }
        sb.Append(" data-ks-pending-for=\"")
          .Append(string.Join(" ", handlers.Distinct()))
          .Append('"');
    }

    /// <summary>
    /// Lets a directive value be one item or a list of items.
    /// </summary>
    private static IEnumerable<object?> ToPending(object? value)
        => value is List<object?> list ? list : [value];

    private static string DragOptions(PageAttribute attribute, Scope scope, RenderState state) {
        string directive = attribute.Value ?? "";
        if (TryWholeExpression(directive, out string? whole, out _))
            directive = whole!;
        DragDirective.Reading reading = DragDirective.Read(directive);
        if (reading.Problems.Count > 0)
            throw new PageException($"@drag: {reading.Problems[0].Message}");
        Dictionary<string, object?> options = [];
        foreach ((DragDirective.Option option, ArgumentNode argument) in reading.Values) {
            string expression = directive[argument.Value.Span.Start..argument.Value.Span.End];
            // A flag is true only for the literal true. Any other option is evaluated and then
            // checked against its declared type.
            object? value = argument.Flag
                ? argument.Value is LiteralNode { Value: "true" }
                : Eval(expression, scope, state);
            bool ok = option.Type switch {
                "bool" => value is bool,
                "number" => value is not (string or bool or null) && Values.TryNumber(value, out _),
                "string" => value is string,
                _ => true,
            };
            if (!ok)
                throw new PageException($"@drag: {option.Name}: takes a {option.Type}, and {expression.Trim()} is {Values.Describe(value)}.");
            if (option.Name == "ghost")
                if (((string)value!).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(name => !ClassDirective.IsClassName(name)) is { } invalidClass)
                    throw new PageException($"@drag: ghost: {invalidClass} isn't a class name.");
            // value is always stringified. Every other option keeps its evaluated type in the
            // JSON.
            options[option.Name] = option.Name == "value" ? Values.ToStr(value) : value;
        }
        return Values.ToJson(options);
    }

    /// <summary>
    /// A radio or checkbox without a value attribute uses "on", the value a browser submits for
    /// such a control.
    /// </summary>
    private static string InputChoiceValue(PageElement element, Scope scope, RenderState state)
        => element.Attr("value") == null ? "on" : Interpolate(element.Attr("value")!, scope, state, EscapeMode.None);

    /// <summary>
    /// The value to compare a select's value to: the option's value attribute, else its text with
    /// whitespace collapsed.
    /// </summary>
    private static string OptionValue(PageElement element, Scope scope, RenderState state) {
        if (element.Attr("value") != null)
            return Interpolate(element.Attr("value")!, scope, state, EscapeMode.None);
        // Text children are interpolated and joined, then split on any whitespace, so "  Red\n
        // apple " compares as "Red apple".
        return string.Join(" ", string.Concat(element.Children.OfType<PageText>().Select(text => Interpolate(text.Text, scope, state, EscapeMode.None)))
                                       .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The first segment must be declared directly in the given scope, so a same-named variable
    /// from an outer scope never counts. Each further segment steps into a dictionary. owner ends
    /// as the dictionary holding the last segment, or null for a one-segment path.
    /// </summary>
    private static bool TryBinding(Scope scope, string[] path, out object? value, out Dictionary<string, object?>? owner) {
        owner = null;
        value = null;
        if (!scope.HasOwn(path[0]) || !scope.TryGet(path[0], out value))
            return false;
        for (int i = 1; i < path.Length; i++) {
            owner = Values.Unwrap(value) as Dictionary<string, object?>;
            if (owner == null || !owner.TryGetValue(path[i], out value))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A bare attribute is true. A whole-value expression keeps its evaluated type, and anything
    /// else is interpolated into text without escaping.
    /// </summary>
    private static object? AttributeValue(PageAttribute a, Scope scope, RenderState state) {
        if (a.Value == null)
            return true;
        // Whole-value expressions keep their value, so drag="$list" can be a list.
        if (TryWholeExpression(a.Value, out string? expression, out _))
            return Eval(expression!, scope, state);
        return Interpolate(a.Value, scope, state, EscapeMode.None);
    }

    /// <summary>
    /// Accepts exactly one brace pair around the whole trimmed text. "{$x}" gives "$x", while
    /// "{a}{b}" and "{{x}}" are rejected. "{!$html}" is raw, but "{!= ...}" is not. An empty or
    /// blank expression is rejected.
    /// </summary>
    private static bool TryWholeExpression(string text, out string? expression, out bool raw) {
        expression = null;
        raw = false;
        string t = text.Trim();
        if (t.Length < 3 || t[0] != '{' || t[1] == '{')
            return false;
        int close = FindClose(t, 1);
        if (close != t.Length - 1)
            return false;
        expression = t[1..close];
        // {!expr} is raw: markup inside it (a color span in a message) renders as markup
        if (expression.StartsWith("!", StringComparison.Ordinal) && !expression.StartsWith("!=", StringComparison.Ordinal)) {
            raw = true;
            expression = expression[1..];
        }
        return expression.Trim().Length > 0;
    }

    /// <summary>Renders a live block: applies a pending action or binding against its verified state, then
    /// writes the wrapper with its id and signed state. <paramref name="inferredId" /> is the id derived
    /// for a component with no <c>id</c> attribute of its own.</summary>
    private static void RenderLive(PageElement el, Scope scope, StringBuilder sb, RenderState state, string? inferredId = null, IReadOnlySet<string>? classFields = null) {
        // A placeholder renders while its own block is still waiting for state, so a live block
        // inside it would have no state to restore.
        if (state.InPlaceholder)
            throw new PageException("A live placeholder cannot contain another live block.");
        PageContext ctx = state.Ctx;
        int depth = ctx.LiveParents.Count;
        // Below another live block, a fixed id is required, either explicit or inferred for a
        // component, so that the id survives a re-render.
        if (depth > 0 && inferredId == null && !el.HasAttr("id"))
            throw new PageException("A nested live component needs an explicit ID.");
        // Without an inferred or written id, ids are numbered in render order: live-1, live-2 and
        // so on.
        string id = inferredId ?? (el.Attr("id") is { } specifiedId ? Interpolate(specifiedId, scope, state, EscapeMode.None) : $"live-{++ctx.LiveCounter}");
        // An id equal to one of its own ancestors would confuse parent matching, and 32 ancestors
        // is the limit.
        if (string.IsNullOrWhiteSpace(id) || ctx.LiveParents.Contains(id, StringComparer.Ordinal) || depth == 32)
            throw new PageException("Live components need distinct, nonempty IDs and no more than 32 parents.");
        string? unavailable = ctx.LiveUnavailable?.Invoke();
        if (unavailable != null) throw new PageException(unavailable); // checked before any handler can run
        string? routeProof = ctx.RouteProof;
        // A page not served with a route proof still gets signed state for a class-field
        // component, bound to the site, the entry file and the request path.
        bool proofIsFileLocal = routeProof == null && classFields is { Count: > 0 };
        string? proofBase = proofIsFileLocal
            ? string.Concat(
                "file-component\0", ctx.SiteRoot, "\0", ctx.EntryFile, "\0",
                ctx.Request.GetValueOrDefault("path") as string ??
                    "/" + Path.ChangeExtension(ctx.EntryFile, null))
            : routeProof;
        // State is signed for one place: the proof base, file, id and ancestor ids, joined by NUL.
        // A block "cart" under "page" in a.html gets "base\0a.html\0cart\0parents\0page". With no
        // proof base, stateScope is null and the state is signed without a scope.
        string? stateScope = proofBase == null ? null :
            proofBase + "\0" + state.File + "\0" + id +
            (depth == 0 ? string.Empty : "\0parents\0" + string.Join("\0", ctx.LiveParents));
        bool lazy = TemplateContract.IsRequired(el.HasAttr("lazy"), el.Attr("lazy"));
        bool deferred = TemplateContract.IsRequired(el.HasAttr("defer"), el.Attr("defer"));
        if (lazy && deferred)
            throw new PageException("A live block uses either lazy or defer.");
        // Lazy and deferred loading exist only for routed pages. Elsewhere the block renders at
        // once.
        string? loadTiming = routeProof == null ? null : lazy ? "visible" : deferred ? "defer" : null;
        Dictionary<string, object?>? boundFields = stateScope == null ? null : [];
        Dictionary<string, object?>? previouslyBound = null;
        List<PageAttribute> handlers = PageLive.Handlers(el);
        Scope liveScope = scope.Child();
        // previous means this request targets this block. couldBecome means the request's ancestor
        // chain matches the current stack up to this depth, so the target is this block or lies
        // below it.
        bool previous = ctx.Live != null && ctx.Live.BlockId == id;
        bool couldBecome = ctx.Live != null && ctx.Live.Parents.Count >= depth &&
            ctx.LiveParents.SequenceEqual(ctx.Live.Parents.Take(depth).Select(parent => parent.Item1), StringComparer.Ordinal);
        if (previous) {
            // The target must sit at exactly this depth. Otherwise the request describes a page
            // that has changed shape.
            if (!couldBecome || depth != ctx.Live!.Parents.Count)
                throw new LiveExpiredException();
        }
        Dictionary<string, object?>? state_ = previous ? ctx.Live!.State : null;
        // A missing parent is restored from the state its child's request carried for it.
        if (!previous && couldBecome && ctx.Live!.Parents.Count > depth && ctx.Live.Parents[depth].Item1 == id) {
            if (stateScope == null)
                throw new LiveExpiredException();
            Dictionary<string, object?> verified = PageLive.Verify(ctx.Live.Parents[depth].Item2, stateScope + "\0state");
            if (verified.GetValueOrDefault("pending") is true)
                throw new LiveExpiredException();
            state_ = (Dictionary<string, object?>)verified["values"]!;
        }
        if (previous && stateScope != null) {
            // A file-local proof comes wrapped inside the state under component-proof. A routed
            // proof arrives as StateToken.
            string? proof = proofIsFileLocal
                ? ctx.Live!.State.GetValueOrDefault("component-proof") as string : ctx.Live!.StateToken;
            Dictionary<string, object?> verifiedState = PageLive.Verify(proof, stateScope + "\0state");
            // A pending proof is only accepted for a load request of a lazy or deferred block.
            bool becomingProof = verifiedState.GetValueOrDefault("pending") is true;
            // A pending state and a load request (handler -2) must come together, and pending is
            // accepted only for a lazy or deferred block. Any mismatch fails before a handler
            // runs.
            if (becomingProof != (ctx.Live!.Handler == -2) || (becomingProof && loadTiming == null))
                throw new LiveExpiredException();          // judged before any handler could run
            ctx.Live.State = (Dictionary<string, object?>)verifiedState["values"]!;
            state_ = ctx.Live.State;
            previouslyBound = (Dictionary<string, object?>)verifiedState["binds"]!;
            // A request may send values only for paths that the previous render signed as bound.
            if (ctx.Live.Binds.Keys.Any(k => !previouslyBound.ContainsKey(k)))
                throw new LiveExpiredException();
        }
        // A lazy or deferred block that is neither targeted nor restored renders its placeholder
        // and signs a pending state.
        bool waiting = loadTiming != null && !previous && state_ == null;
        // Class fields that a <state> child also names are left to the <state>.
        if (classFields is { Count: > 0 })
            classFields = classFields.Except(el.Children.OfType<PageElement>().Where(c => c.Name == "state").Select(c => c.Attr("name")?.TrimStart('$'))).ToHashSet(StringComparer.Ordinal);
        bool IsPlain(object? value) => value == null || value is string or double or bool;
        // The component's record is this, and a copy is kept so that handler changes can be
        // detected afterwards.
        Record? instance = classFields is { Count: > 0 } && scope.TryGet("this", out object? thisValue) ? thisValue as Record : null;
        Record? initial = instance?.Copy();
        (List<string> owned, Dictionary<string, string>? queries, Dictionary<string, string>? sessions, HashSet<string> locks) =
            DeclareLiveState(el, liveScope, state, stateScope, state_, waiting, instance, classFields);
        if (previous) {
            // Handler indexes run from -2 to one less than the handler count. A negative index
            // runs no handler, and -2 additionally needs signed state.
            if (ctx.Live!.Handler >= handlers.Count)
                throw new LiveExpiredException();
            if (ctx.Live.Handler < -2)
                throw new LiveExpiredException();
            if (ctx.Live.Handler == -2 && stateScope == null)
                throw new LiveExpiredException();
            // Uploaded files ride only a real handler request in a signed block.
            if (ctx.Live.Files != null && (stateScope == null || ctx.Live.Handler < 0)) // files only ride an action's own handler
                throw new LiveExpiredException();
            if (stateScope != null) {
                // A request that runs a handler or sends bindings has its arguments verified under
                // that handler's scope. A probe render then confirms that the controls it uses are
                // visible now.
                if (ctx.Live.Handler >= 0 || ctx.Live.Binds.Count > 0) {
                    if (ctx.Live.Handler >= 0) {
                        string? argsProof = proofIsFileLocal
                            ? ctx.Live.Args.GetValueOrDefault("component-proof") as string : ctx.Live.ArgsToken;
                        ctx.Live.Args = PageLive.Verify(argsProof, HandlerScope(stateScope, handlers[ctx.Live.Handler]));
                    }
                    CheckVisibleControls(el, id, state, liveScope, owned, stateScope, locks, instance, classFields);
                }
            }
            // Only fields this block owns and has not locked are rebound. Any other bound key in
            // the request is ignored.
            foreach (KeyValuePair<string, object?> bind in ctx.Live.Binds)
                // Only a field this <live> block owns and hasn't locked is rebound.
                if (owned.Contains(bind.Key.Split('.')[0]) && !locks.Contains(bind.Key.Split('.')[0]) &&
                    TryBinding(liveScope, bind.Key.Split('.'), out object? currentBinding, out Dictionary<string, object?>? bindingOwner)) {
                bool isClassField = classFields?.Contains(bind.Key.Split('.')[0]) == true;
                // Plain fields accept only what a form control sends: text, a number, a boolean,
                // null, or a list of those. Anything else gets 422.
                if (!isClassField && !IsPlain(bind.Value) &&
                    (bind.Value is not List<object?> bindList || !bindList.All(IsPlain)))
                    throw new PageResponseSignal(new PageResult {
                        Status = 422, ContentType = "text/plain; charset=utf-8",
                        Body = $"The value sent for {bind.Key} isn't one a form control sends: text, a number, true or false, or a list of those.",
                    });
                // Numeric-looking text into a number field becomes the number the type promises
                object? replacement = !isClassField && bind.Value is string text && currentBinding is double && Values.TryNumber(text, out double number) ? number : bind.Value;
                // A list bound with bind=list,index is read back as a whole.
                if (BindingOf(el, bind.Key) is { } arrangement) {
                    // A list bound with an index is rebuilt whole by BoundValues, and a problem
                    // with it becomes a 422 with the reader's message.
                    var (whole, problem) = BoundValues.Read(replacement, arrangement, bind.Key);
                    if (problem != null)
                        throw new PageResponseSignal(new PageResult {
                            Status = 422, ContentType = "text/plain; charset=utf-8", Body = problem,
                        });
                    replacement = whole;
                }
                try {
                    // A one-segment path is assigned in the live scope. A deeper path writes into
                    // its owning dictionary, or through the record's setter for a class field, and
                    // the top-level variable is then refreshed from the instance.
                    if (bindingOwner == null)
                        liveScope.Assign(bind.Key.Split('.')[0], replacement);
                    else {
                        if (isClassField && bindingOwner is Record recordField)
                            recordField.Set(ctx.Runtime.Interpreter, bind.Key.Split('.')[^1], replacement);
                        else
                            bindingOwner[bind.Key.Split('.')[^1]] = replacement;
                        if (isClassField)
                            liveScope.Assign(bind.Key.Split('.')[0], ((Dictionary<string, object?>)instance!)[bind.Key.Split('.')[0]]);
                    }
                }
                catch (KScriptException error) when (isClassField)
                {
                    // A class field's setter rejected the value; that's the browser's input error.
                    throw new PageResponseSignal(new PageResult {
                        Status = 422, ContentType = "text/plain; charset=utf-8", Body = error.Message,
                    });
                }
            }
            if (ctx.Live.Handler >= 0) {
                // The handler runs in a child of the live scope holding its verified arguments,
                // the event with any files, and a hidden resolver that re-evaluates each <state>'s
                // initial value.
                Scope actionScope = liveScope.Child();
                foreach (KeyValuePair<string, object?> arg in ctx.Live.Args)
                    actionScope.Declare(arg.Key, arg.Value);
                ctx.Live.Event["files"] = ctx.Live.Files ?? [];
                actionScope.Declare("event", ctx.Live.Event);
                // Each <state>'s initial value expression, for resetting a field to its default.
                Dictionary<string, string> starts = el.Children.OfType<PageElement>().Where(c => c.Name == "state" && c.Attr("name") != null).ToDictionary(c => c.Attr("name")!.TrimStart('$'),
                                                                                                                                                   c => c.Attr("value")!,
                                                                                                                                                   StringComparer.Ordinal);
                actionScope.Declare("\0defaults", new FieldDefault((string name, out object? fieldValue) => {
                    fieldValue = null;
                    if (!starts.TryGetValue(name, out string? expr)) return false;
                    fieldValue = string.IsNullOrWhiteSpace(expr) ? null : Eval(expr, liveScope, state);
                    return true;
                }));
                // A handler may write files only when this context allows live actions to.
                KScriptHost host = ctx.Runtime.Interpreter.Host;
                // File-write permission is swapped to the context's live setting only for the
                // handler's run, and both it and InLiveAction are restored in finally.
                bool canWriteFiles = host.CanWriteFiles;
                ctx.InLiveAction = true;
                host.CanWriteFiles = ctx.CanWriteLiveFiles;
                try { ctx.Runtime.RunHandler(handlers[ctx.Live.Handler].Value ?? "", actionScope, state.Module); }
                finally { host.CanWriteFiles = canWriteFiles; ctx.InLiveAction = false; }
                // Collections the handler replaced on the instance become the block's values.
                if (instance is not null)
                    foreach (string name in classFields!)
                        if (((Dictionary<string, object?>)instance)[name] is List<object?> or Dictionary<string, object?> &&
                            !SameClassValue(((Dictionary<string, object?>)initial!)[name], ((Dictionary<string, object?>)instance)[name]))
                            liveScope.Assign(name, ((Dictionary<string, object?>)instance)[name]);
            }
        }
        // If any class field changed and the component has a render scope, the component is
        // rendered again, so template variables computed from the fields are fresh.
        if (instance != null && state.RenderScope != null && classFields!.Any(name => !SameClassValue(((Dictionary<string, object?>)initial!)[name], ((Dictionary<string, object?>)instance)[name])))
            RenderAgain(instance, state);
        StringBuilder inner = new();
        Scope childScope = liveScope;
        // Children get the live scope, the signing scope and the handler list. Visible-action,
        // upload and stream collection stay off, since only the probe render collects them.
        RenderState childState = state.With(default(bool?), childScope);
        childState.ActionScope = stateScope;
        childState.Handlers = handlers;
        childState.BoundFields = boundFields;
        childState.VisibleActions = null; childState.UploadFields = null; childState.StreamTargets = null; childState.LockedFields = locks;
        // A targeted request that skips rendering keeps the previously signed bound paths, and the
        // wrapper tells the client to preserve its content.
        bool skipRender = previous && ctx.SkipLiveRender;
        if (skipRender)
            boundFields = previouslyBound;
        else
            RenderLiveChildren(el, id, childScope, inner, childState, waiting);
        var value = new Dictionary<string, object?>();
        // The signed values are every owned name's current value. A class field the old state
        // never carried is left out while it still equals its initial value, and a lambda cannot
        // be signed.
        foreach (string name in owned) {
            childScope.TryGet(name, out object? childValue);
            // An unchanged class field that the signed state didn't carry stays out of it.
            if (instance != null && classFields!.Contains(name) &&
                state_?.ContainsKey(name) != true && SameClassValue(((Dictionary<string, object?>)initial!)[name], childValue))
                continue;
            if (childValue is ICallable)
                throw new PageException($"State ${name} holds a lambda, which can't be sent to the browser.");
            value[name] = childValue;
        }
        // `as` changes only the wrapper element.
        string wrapper = el.Attr("as") ?? "div";
        StringBuilder open = new();
        open.Append('<').Append(wrapper).Append(" data-ks-live=\"").Append(Values.HtmlEscape(id)).Append('"');
        // An unsigned block signs its values alone. A signed block signs values, bound paths and
        // the pending flag under its state scope, and a file-local proof is wrapped once more.
        string token = stateScope == null ? PageLive.Sign(value)
            : PageLive.Sign(new Dictionary<string, object?> { ["values"] = value, ["binds"] = boundFields, ["pending"] = waiting }, stateScope + "\0state");
        if (proofIsFileLocal)
            token = FileLiveToken(token);
        if (routeProof != null)
            open.Append(" data-ks-route=\"").Append(Values.HtmlEscape(routeProof)).Append('"');
        open.Append(" data-ks-state=\"").Append(Values.HtmlEscape(token)).Append('"');
        if (waiting)
            open.Append(" data-ks-live-lazy=\"").Append(loadTiming).Append('"');
        if (skipRender)
            open.Append(" data-ks-live-preserve");
        // Effects, redirects and downloads produced by a handler go out only on the targeted
        // block's fragment.
        if (previous && ctx.LiveEffects.Count > 0)
            open.Append(" data-ks-events=\"").Append(Values.HtmlEscape(Values.ToJson(ctx.LiveEffects))).Append('"');
        if (previous && ctx.LiveRedirect != null)
            open.Append(" data-ks-redirect=\"").Append(Values.HtmlEscape(ctx.LiveRedirect)).Append('"');
        if (previous && ctx.LiveDownload != null)
            open.Append(" data-ks-download=\"").Append(Values.HtmlEscape(Values.ToJson(ctx.LiveDownload))).Append('"');
        if (queries?.Count > 0) {
            Dictionary<string, object?> query = new(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> mapped in queries) {
                // Only null, text, numbers and booleans can go into the URL, keyed by each state's
                // query name.
                if (value[mapped.Key] is not (null or string or double or bool))
                    throw new PageException($"State ${mapped.Key} must be text, a number, a boolean or null to sync with the URL.");
                query.Add(mapped.Value, value[mapped.Key]);
            }
            open.Append(" data-ks-query=\"").Append(Values.HtmlEscape(Values.ToJson(query))).Append('"');
        }
        // The remaining attributes are copied to the wrapper with HTML interpolation. id is
        // written last from the resolved id, so both the marker and the id match.
        foreach (PageAttribute extra in el.Attributes.Where(a => a.Name is not ("id" or "as" or "lazy" or "defer"))) {
            if (extra.Value == null)
                open.Append(' ').Append(extra.SourceName ?? extra.Name);
            else
                open.Append(' ').Append(extra.SourceName ?? extra.Name).Append("=\"")
                    .Append(Interpolate(extra.Value, scope, state, EscapeMode.Html).Replace("\"", "&quot;")).Append('"');
        }
        open.Append(" id=\"").Append(Values.HtmlEscape(id)).Append("\">");
        // A component with an inferred id inside a Markdown document renders its content as Markdown.
        if (inferredId != null && state.Markdown) {
            open.Append(PageMarkdown.ToHtml(inner.ToString()));
        } else {
            open.Append(inner);
        }
        open.Append("</").Append(wrapper).Append('>');
        // The targeted block saves its session-backed fields and then ends the whole page render
        // by throwing its wrapper as the response body. A routed request marks that body as a
        // fragment.
        if (previous) {
            foreach (KeyValuePair<string, string> session in sessions ?? [])
                ctx.Runtime.SetSessionState(session.Value, value[session.Key]);
            ctx.Live!.Output = open.ToString();
            PageResult result = new() { Body = open.ToString() };
            if (routeProof != null)
                result.Headers["X-KScript-Fragment"] = "1";
            throw new PageResponseSignal(result);
        }
        // A block that was not targeted appears in the page like any other element.
        sb.Append(open);
    }

    /// <summary>Renders the component again after a handler changed its class fields, and takes the new
    /// template's variables into the render scope.</summary>
    private static void RenderAgain(Record instance, RenderState state) {
        // render() is called on the instance in a fresh scope under the module's globals. The new
        // template's variables are then moved into the scope the template first rendered with.
        Scope scope = state.Module.Globals.Child();
        scope.Declare("component", instance);
        ComponentTemplate rendered = (state.Ctx.Runtime.Evaluate("$component->render()", scope, state.Module) as ComponentTemplate)
            ?? throw new PageException($"{instance.Type.Name}->render() must return a Component.");
        state.RenderScope!.TakeVariables(rendered.Scope);
    }

    /// <summary>Declares the block's class fields and <c>&lt;state&gt;</c> children, restoring signed
    /// values where there are any, and returns the names it owns, its URL and session keys, and the
    /// locked names.</summary>
    private static (List<string> owned, Dictionary<string, string>? queries, Dictionary<string, string>? sessions, HashSet<string> locks)
        DeclareLiveState(PageElement el, Scope liveScope, RenderState state, string? actionScope, Dictionary<string, object?>? restored, bool waiting, Record? instance, IReadOnlySet<string>? classFields) {
        // A waiting block owns nothing, so it signs empty values until its load request arrives.
        PageContext ctx = state.Ctx;
        List<string> owned = [];
        Dictionary<string, string> queries = new(StringComparer.Ordinal), sessions = new(StringComparer.Ordinal);
        HashSet<string> locks = new(StringComparer.Ordinal);
        if (waiting) return (owned, queries, sessions, locks);
        if (instance != null) {
            foreach (string fieldName in classFields!) {
                owned.Add(fieldName);
                // Each class field is bound in the live scope to the instance, and signed state
                // replaces its initializer. A value the field now rejects means the client is
                // stale.
                liveScope.BindField(instance, fieldName, ctx.Runtime.Interpreter);
                // A class field takes the value the block's signed state carried, not its initializer.
                if (restored?.TryGetValue(fieldName, out object? restoredField) == true)
                    try { liveScope.Assign(fieldName, restoredField); } // signed client data that no longer fits is a stale client, not a server bug
                    catch (KScriptException) { throw new LiveExpiredException(); }
            }
        }
        foreach (PageElement child in el.Children.OfType<PageElement>().Where(c => c.Name == "state")) {
            string name = (child.Attr("name") ?? throw new PageException("<state> needs a name, e.g. <state name=\"count\" value=\"0\" />.")).TrimStart('$');
            owned.Add(name);
            // A locked field stays in the signed state but can never be bound by a browser input.
            if (TemplateContract.IsRequired(child.HasAttr("locked"), child.Attr("locked")))
                locks.Add(name);
            string? sessionKey = child.Attr("session");
            if (child.HasAttr("session")) {
                // Session keys must be 1 to 120 characters and unique within the block, and they
                // need a routed page.
                if (string.IsNullOrWhiteSpace(sessionKey) || sessionKey.Length > 120 || sessions.ContainsValue(sessionKey) || !sessions.TryAdd(name, sessionKey))
                    throw new PageException("Session-backed live state needs a unique key of 1–120 characters.");
                if (ctx.RouteProof == null)
                    throw new PageException("Session-backed live state needs a page served by KScript HTTP.");
            }
            // query="name" makes this state's value ride the URL as well, so it can be bookmarked, shared
            // and walked by the back button. The name is written into attribute text later, so only
            // letters, digits, hyphens and underscores are allowed.
            string? queryKey = child.Attr("query");
            if (queryKey != null) {
                // Query names are limited to ASCII letters, digits, hyphens and underscores
                // because they are written into attribute text, and they must be unique within the
                // block.
                if (queryKey.Length == 0 || queryKey.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) ||
                    queries.ContainsValue(queryKey) || !queries.TryAdd(name, queryKey))
                    throw new PageException("Each live state query parameter needs a unique name using letters, digits, hyphens or underscores.");
            }
            // Signed state wins over everything else. Otherwise the initial expression is
            // evaluated in the live scope, so earlier states are visible, then the session value
            // overrides it, and then the URL value overrides that.
            if (restored?.TryGetValue(name, out object? signedValue) == true)
                liveScope.Declare(name, signedValue);
            else {
                string? initial = child.Attr("value") ??
                                  (child.Children.OfType<PageText>().Any() ? string.Concat(child.Children.OfType<PageText>().Select(t => t.Text)) : null);
                object? value = initial == null || initial.Trim().Length == 0 ? null : Eval(initial, liveScope, state);
                if (sessionKey != null && ctx.Runtime.TryGetSessionState(sessionKey, out object? sessionValue))
                    value = sessionValue;
                if (queryKey != null && ctx.Request.GetValueOrDefault("query") is Dictionary<string, object?> requestQuery &&
                    requestQuery.TryGetValue(queryKey, out object? supplied))
                    {
                    string text = Values.ToStr(supplied);
                    // A URL value keeps the type of the initial value. With value 1, ?page=3 gives
                    // 3, while ?page=abc or ?page=Infinity leaves 1. A boolean needs true or
                    // false, and a null or text state takes the text.
                    value = value switch {
                        double => Values.TryNumber(text, out double number) && double.IsFinite(number) ? number : value,
                        bool => bool.TryParse(text, out bool boolean) ? boolean : value,
                        null or string => text,
                        _ => value,
                    };
                }
                liveScope.Declare(name, value);
            }
        }
        return (owned, queries, sessions, locks);
    }

    /// <summary>Renders the block's children with its id on the parent stack; a waiting block renders only
    /// its placeholder.</summary>
    private static void RenderLiveChildren(PageElement el, string id, Scope scope, StringBuilder output, RenderState state, bool waiting = false) {
        // The block's id goes on the parent stack and the occurrence counters start fresh for its
        // children. Both are restored in finally, so sibling blocks see the same stack and counts.
        List<string> parents = state.Ctx.LiveParents;
        Dictionary<(string File, int Line, int Offset, string Tag), int> savedOccurrences =
            state.Ctx.LiveComponentOccurrences;
        state.Ctx.LiveComponentOccurrences = [];
        parents.Add(id);
        try {
            // Only the first direct placeholder child is used. A waiting block renders just that,
            // flagged so that no live block can nest inside it.
            PageElement? placeholder = el.Children.OfType<PageElement>().FirstOrDefault(child => child.Name == "placeholder");
            if (waiting) {
                if (placeholder != null) {
                    RenderState placeholderState = state.With();
                    placeholderState.InPlaceholder = true;
                    RenderNodes(placeholder.Children, scope.Child(), output, placeholderState);
                }
                return;
            }
            // A block that is not waiting renders all its children except placeholders.
            RenderNodes(placeholder == null
                ? el.Children
                : el.Children.Where(child => child is not PageElement created || created.Name != "placeholder").ToList(),
                scope, output, state);
        } finally {
            parents.RemoveAt(parents.Count - 1);
            state.Ctx.LiveComponentOccurrences = savedOccurrences;
        }
    }

    /// <summary>Renders the block once more against a copy of its state and checks that the requested
    /// action, bindings and uploads are among the controls that render shows.</summary>
    private static void CheckVisibleControls(PageElement el, string id, RenderState state, Scope liveScope, List<string> stateNames,
                                             string actionScope, HashSet<string> lockedFields, Record? instance, IReadOnlySet<string>? classFields) {
        // The state values are copied through JSON so the probe render shares no containers with the real one.
        Scope probe = liveScope.Child();
        // Plain state is copied through JSON, and class fields through a copy of the instance. The
        // probe render can therefore run expressions without changing the real state.
        var values = new Dictionary<string, object?>();
        foreach (string name in stateNames)
            // Class fields are bound to a copy of the instance instead.
            if (instance == null || !classFields!.Contains(name)) {
                liveScope.TryGet(name, out object? value);
                values[name] = value;
            }
        foreach (KeyValuePair<string, object?> entry in (Dictionary<string, object?>)Values.ParseJson(Values.ToJson(values))!)
            probe.Declare(entry.Key, entry.Value);
        Record? probeInstance = null;
        if (instance != null) {
            probeInstance = instance.Copy();
            probe.Declare("this", probeInstance);
            foreach (string fieldName in classFields!)
                probe.BindField(probeInstance, fieldName, state.Ctx.Runtime.Interpreter);
        }
        // The probe collects handler tokens, bound paths, uploads and stream targets, and renders
        // into a discarded buffer.
        RenderState preview = state.With(default(bool?), probe);
        preview.ActionScope = actionScope;
        preview.Handlers = PageLive.Handlers(el);
        preview.BoundFields = new Dictionary<string, object?>();
        preview.VisibleActions = new HashSet<string>(StringComparer.Ordinal);
        preview.UploadFields = new HashSet<string>(StringComparer.Ordinal);
        preview.StreamTargets = new HashSet<string>(StringComparer.Ordinal);
        preview.LockedFields = lockedFields;
        RenderLiveChildren(el, id, probe, new StringBuilder(), preview, false);
        LiveEvent signed = state.Ctx.Live!;
        Dictionary<string, object?>? files = signed.Files;
        // Passes only if any requested handler token is one the probe produced, every sent binding
        // was rendered, and every uploaded file field was rendered. The stream targets are then
        // kept, and any other outcome counts as expired.
        if (signed.Handler < 0 || preview.VisibleActions.Contains(signed.ArgsToken))
            if (!signed.Binds.Keys.Any(k => !preview.BoundFields!.ContainsKey(k)) &&
                !(files != null && files.Keys.Any(k => !preview.UploadFields!.Contains(k)))) {
                state.Ctx.LiveStreamTargets = preview.StreamTargets;
                return;
            }
        throw new LiveExpiredException();
    }

    /// A handler's signing scope: the block's scope plus the handler's index, name and code.
    private static string HandlerScope(string blockScope, PageAttribute handler) =>
        blockScope + "\0action:" + handler.HandlerIndex + "\0" + handler.Name + "\0" + handler.Value;

    /// <summary>
    /// Wraps a proof under component-proof in a signature without a scope, the shape RenderLive
    /// unwraps for file-local proofs.
    /// </summary>
    private static string FileLiveToken(string proof)
        => PageLive.Sign(new Dictionary<string, object?> { ["component-proof"] = proof });

    /// <summary>Whether two values are the same or structurally equal lists and maps, so a signed
    /// round-trip that gives them a new identity doesn't count as a change.</summary>
    private static bool SameClassValue(object? previous, object? current, HashSet<(object?, object?)>? visited = null) {
        // Same identity, equal maps with equal keys, equal lists in order, or Equals for anything
        // else. A pair that is already being compared counts as equal, so cyclic structures end.
        if (ReferenceEquals(previous, current))
            return true;
        if (previous is Dictionary<string, object?> previousMap && current is Dictionary<string, object?> currentMap) {
            if (previousMap.Count != currentMap.Count) return false;
            visited ??= [];
            return !visited.Add((previous, current)) ||
                previousMap.All(pair => currentMap.TryGetValue(pair.Key, out object? other) && SameClassValue(pair.Value, other, visited));
        }
        if (previous is List<object?> previousList && current is List<object?> currentList) {
            if (previousList.Count != currentList.Count) return false;
            visited ??= [];
            return !visited.Add((previous, current)) ||
                previousList.Zip(currentList).All(pair => SameClassValue(pair.First, pair.Second, visited));
        }
        return Equals(previous, current);
    }

    /// <summary>Every local that isn't a function, from <paramref name="scope" /> up to but not including
    /// the live block's scope; the nearest declaration wins.</summary>
    private static Dictionary<string, object?> LocalVariables(Scope scope, Scope liveScope) {
        // Scopes are walked from the element up to the live scope, which is excluded. The nearest
        // declaration of each name wins, and functions are left out.
        var values = new Dictionary<string, object?>();
        for (Scope? step = scope; step != null && step != liveScope; step = step.Parent)
            foreach (KeyValuePair<string, object?> variable in step.OwnVariables)
                if (variable.Value is not ICallable && !values.ContainsKey(variable.Key))
                    values[variable.Key] = variable.Value;
        return values;
    }

    /// <summary>
    /// Identifies one component call site for ComponentLiveId, plus an explicit live-id.
    /// </summary>
    private sealed record ComponentCall(string File, int Line, int Offset, string Tag, string? LiveId);

    /// <summary>
    /// Per-file render settings, plus live-block collectors that child states share by reference,
    /// so additions deep in the tree reach the block that set them up.
    /// </summary>
    private sealed class RenderState {
        public PageContext Ctx;
        public string File;
        public bool Markdown;
        public string? Slot;
        public IReadOnlyDictionary<string, object>? Inputs;
        public Action<object?>? Loaded;
        public string? Companion;
        public bool SwallowNewline;
        public Scope? LiveScope;
        public string? ActionScope;
        public Dictionary<string, object?>? BoundFields;
        public HashSet<string>? VisibleActions;
        public HashSet<string>? SelectedOptions;
        public HashSet<string>? UploadFields;
        public HashSet<string>? StreamTargets;
        public HashSet<string>? LockedFields;
        public bool InPlaceholder;
        public List<PageAttribute>? Handlers;
        public Module Module;
        public Scope? RenderScope;
        public HashSet<PageElement>? Imports;

        /// <summary>
        /// Copies every field except Inputs, Loaded, Companion, SwallowNewline and RenderScope. The
        /// collections are shared rather than copied, and Markdown and LiveScope are replaced only
        /// when given.
        /// </summary>
        public RenderState With(bool? markdown = null, Scope? liveScope = null) => new() {
            Ctx = Ctx, File = File, Markdown = markdown ?? Markdown, Slot = Slot,
            LiveScope = liveScope ?? LiveScope, Module = Module, Imports = Imports,
            ActionScope = ActionScope, BoundFields = BoundFields, VisibleActions = VisibleActions,
            SelectedOptions = SelectedOptions, UploadFields = UploadFields, StreamTargets = StreamTargets,
            LockedFields = LockedFields, InPlaceholder = InPlaceholder, Handlers = Handlers,
        };
    }
}
