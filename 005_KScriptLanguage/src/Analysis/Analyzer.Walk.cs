/*
 * Walks a parsed KScript document element by element and checks each element against the
 * catalogue, reporting diagnostics and declaring symbols into nested scopes. WalkChildren sends
 * elements to WalkElement, and sends text either to template analysis (markup mode) or to a
 * stray-text warning (code mode). WalkElement resolves the element through ResolveElement and
 * falls back to WalkOtherElement for HTML, components and unknown names. Most elements with a body
 * get an inner Scope over their content. Attribute-declared variables are queued and declared only
 * after the content walk. ReadExports separately parses another file to gather its top-level fn
 * declarations.
 */
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>Checks a parsed document against the element catalogue.</summary>
public sealed partial class Analyzer
{
    /// <summary>
    /// Returns null when the path is null or ReadText yields null. Otherwise it parses the file
    /// with the kind inferred from its path and maps each named fn to its parameters, name location
    /// and documentation. Only an fn's direct parent is tested against the member-like list, so an
    /// fn nested deeper inside, say, a type is still collected.
    /// </summary>
    private Dictionary<string, (FunctionParameter[] Params, ExternalLocation Location, string Documentation)>? ReadExports(string? path)
    {
        string? text = path is null ? null : files.ReadText(path);
        if (text is null) return null;
        SourceText s = new(text);
        MarkupDocument doc = MarkupParser.Parse(s, MarkupParser.KindFromPath(path), path);
        CodeArguments.Normalise(doc, catalog.GetElement);
        Dictionary<string, (FunctionParameter[], ExternalLocation, string)> result = new(StringComparer.Ordinal);
        foreach (MarkupElement e in doc.DescendantElements().Where(static x =>
                     x.Name == "fn" && x.Parent?.Name is not ("extend" or "policy" or "type" or "model" or "event" or "job" or "listener")))
        {
            MarkupAttribute? name = e.GetAttribute("name");
            // Unnamed or blank-named functions are skipped, so they never appear as exports.
            if (string.IsNullOrWhiteSpace(name?.ValueText)) continue;
            // A missing params attribute gives an empty parameter array rather than null.
            FunctionParameter[] pars = e.GetAttribute("params")?.Value is { } ps
                ? ParseParameters(ps, false).ToArray()
                : [];
            // The location spans the name attribute's value, and is converted to line positions
            // with the same SourceText the file was parsed from.
            TextSpan span = name.Value!.SourceSpan;
            // Keys are trimmed and compared ordinally, and a later duplicate overwrites an earlier
            // one: " go " and "go" end up as one entry holding the last declaration.
            result[name.ValueText.Trim()] = (pars,
                new ExternalLocation(path!, s.GetPosition(span.Start), s.GetPosition(span.End)),
                e.Documentation);
        }
        return result;
    }

    /// <summary>
    /// Applies only to scripts. For roots &lt;let/&gt;&lt;set/&gt;, KS1001 is reported at
    /// &lt;set&gt;, and KS3007 at &lt;let&gt; because "let" is a known element that is not kscript.
    /// A first root that is unknown to the catalogue gets no KS3007 here.
    /// </summary>
    private void CheckScriptRoot()
    {
        if (Kind != DocumentKind.Script) return;
        List<MarkupElement> roots = result.Markup.RootElements.ToList();
        if (roots.Count > 1)
            Report(roots[1].NameSpan, DiagnosticSeverity.Error, "KS1001",
                $"A script has one root element. Put everything inside <kscript>.");
        if (roots.Count > 0 && roots[0].Name != "kscript" && catalog.GetElement(roots[0].Name) is not null)
            Report(roots[0].NameSpan, DiagnosticSeverity.Warning, "KS3007",
                $"Scripts start with <kscript>.");
    }

    private void WalkChildren(IEnumerable<MarkupNode> nodes, Scope scope, bool markupMode)
    {
        // Holds the previous sibling element that CheckPlacement and CheckElse receive.
        // Non-whitespace text resets it, but whitespace and comments do not, so <if/> then a blank
        // line then <else/> stay paired.
        MarkupElement? prior = null;
        foreach (MarkupNode node in nodes)
        {
            switch (node)
            {
                case MarkupElement element:
                    WalkElement(element, scope, markupMode, prior);
                    prior = element;
                    break;
                case MarkupText text:
                    if (markupMode)
                    {
                        // In markup mode, ordinary text is template output. CDATA is analysed only
                        // when its parent is one of TemplateRawTextElements.
                        if (!text.IsCData || (text.Parent != null && TemplateRawTextElements.Contains(text.Parent.Name)))
                            AnalyzeTemplate(text.Content, scope, text.Parent, null);
                    }
                    else if (!text.IsWhitespace)
                        Report(TrimmedSpan(text.Content), DiagnosticSeverity.Warning, "KS3008",
                            $"Text here is ignored. To print it, put it in <echo>.");
                    if (!text.IsWhitespace) prior = null;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns null whenever the element should be treated as plain markup or as unknown. In that
    /// case WalkElement hands it to WalkOtherElement.
    /// </summary>
    private ElementInfo? ResolveElement(MarkupElement e, bool markupMode)
    {
        // In scripts, the eight-character "KScript." prefix is stripped, so <KScript.let> resolves
        // as "let".
        string lookup = (Kind == DocumentKind.Script && e.Name.StartsWith("KScript.", StringComparison.Ordinal))
            ? e.Name[8..] : e.Name;
        ElementInfo? info = catalog.GetElement(lookup);
        if (info is null) return null;
        // The catalogue may return an entry whose name differs from the lookup. Scripts require an
        // exact ordinal match, while pages accept the returned entry.
        if (!string.Equals(info.Name, lookup, StringComparison.Ordinal) && Kind == DocumentKind.Script) return null;
        // Inside page markup, an element that HTML wins or that has no page context is left as
        // HTML.
        if (markupMode && Kind != DocumentKind.Script && (info.HtmlWins || !info.Context.HasFlag(ElementContext.Page))) return null;
        if (markupMode && Kind == DocumentKind.Script && info.HtmlWins) return null;
        return info;
    }

    private bool IsKScriptElementName(MarkupElement e, string name)
    {
        // Script element names are case-sensitive; page names ignore case.
        StringComparison option = Kind == DocumentKind.Script ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return string.Equals(e.Name, name, option);
    }

    private void WalkElement(MarkupElement e, Scope scope, bool markupMode = false, MarkupElement? previous = null)
    {
        ElementInfo? info = ResolveElement(e, markupMode);
        if (info is null)
        {
            WalkOtherElement(e, scope, markupMode);
            return;
        }
        // A normalize element directly inside a declared type that refines another type gets a
        // scope carrying that type's shape, for the analysis that follows.
        if (info.Role == ElementRole.Normalize && e.Parent is { } fieldOwner
            && result.DeclaredTypes.TryGetValue(fieldOwner, out TypeShape refining) && refining.RefinementBase != null)
            scope = new Scope(scope, e.Span) { Normalizing = refining };

        CheckAttributes(e, info);
        CheckMigrationColumn(e, info);
        CheckMigrationStep(e, info);
        // The where check runs only when the catalogue defines a where attribute for this element,
        // and the element's own where has a value that parsed without a form error.
        if (info.IsRouting && info.GetAttribute("where") != null)
        {
            MarkupAttribute? where = e.GetAttribute("where");
            if (where?.Value != null && where.FormError == null)
                CheckRouteWhere(e, where);
        }
        // A route target is checked only when both to and path are present and to parsed cleanly.
        if (info.IsRouting && e.GetAttribute("to") is { } toAttr && toAttr.Value != null
            && toAttr.FormError == null && e.GetAttribute("path") != null)
            CheckRouteTarget(e, toAttr, scope);

        if (Kind != DocumentKind.Script)
            switch (info.Name)
            {
                case "layout":
                // In pages, layout and include have their passed inputs checked against the file
                // their path resolves to.
                case "include": CheckTemplateInputs(e, ResolvePath(e.GetAttributeValue("path"))); break;
            }

        // A prop with any parent element is reported, so props must be root-level in pages.
        if (Kind != DocumentKind.Script && info.Name == "prop" && e.Parent != null)
            Report(e.NameSpan, DiagnosticSeverity.Error, "KS3007",
                "Declare props at the top level of the layout or component.");
        if (Kind == DocumentKind.Script && info.Name == "slot"
            && !e.Ancestors().Any(ComponentScript.IsRender))
            Report(e.NameSpan, DiagnosticSeverity.Error, "KS3007",
                Wording.Prose("<slot> only works in a component's render, where it draws what was written inside the component."));

        ReportDeprecatedElement(e, info);
        CheckPlacement(e, info, previous);
        CheckStep(e, info);
        if (info.Name == "guard" && !GuardLeaves(e))
            Report(e.NameSpan, DiagnosticSeverity.Error, "KS2003",
                "The guard's failure block must leave with return, throw, break, continue or exit.");
        NoteResourceUses(e, info, scope);
        CheckElse(e, previous, markupMode);
        RequirePackage(info.Package, e.NameSpan, "<" + e.Name + ">", adapt: false);
        // These are context mismatches: page-only elements in scripts and script-only elements in
        // pages are warnings. Planned elements are errors only in scripts.
        if (Kind != DocumentKind.Script && !info.Context.HasFlag(ElementContext.Page))
            Report(e.NameSpan, DiagnosticSeverity.Warning, "KS3007", $"<{e.Name}> only works in scripts, not in pages.");
        else if (Kind == DocumentKind.Script && !info.Context.HasFlag(ElementContext.Script))
            Report(e.NameSpan, DiagnosticSeverity.Warning, "KS3007", $"<{e.Name}> only works in pages served by kscript serve.");
        if (info.Planned && Kind == DocumentKind.Script)
            Report(e.NameSpan, DiagnosticSeverity.Error, "KS5006", $"<{e.Name}> is planned but not built yet, so it can't run.");

        bool functionBody = info.Name is "fn" or "catch";
        // An inner scope exists only when the element has a body with a closed start tag. fn and
        // catch build their own scopes. For a type or model with field children, the scope covers
        // the whole element, start tag included, instead of only its content.
        Scope inner = (!e.SelfClosing && e.StartTagClosed && !functionBody)
            ? new Scope(scope, info.Name is "type" or "model" && e.ChildElements.Any(static c => c.Name == "field")
                ? e.Span
                : e.ContentSpan)
            : scope;
        // Holds the attribute declarations that run after AnalyzeContent at the end of this
        // method.
        var deferred = new List<Action>();

        // Each case returns when the catalogue role matches. A break drops to the generic path
        // below, so an element whose name matches but whose role differs is analysed like any
        // other catalogue element.
        switch (info.Name)
        {
            case "let":
            case "const":
            case "set":
            case "state":
                // let, set and state always go to AnalyzeLetOrSet, and const only when its role is
                // Constant. The declare flag is false only for set.
                if (info.Name == "const" && info.Role != ElementRole.Constant) break;
                AnalyzeLetOrSet(e, info.Name != "set", scope, deferred);
                return;
            case "enum":
                if (info.Role != ElementRole.Enum) break;
                AnalyzeAttributes(e, info, scope, null, null, null);
                AnalyzeEnum(e, scope);
                return;
            case "type":
            case "model":
            case "event":
                if (info.Role != (info.Name switch
                    {
                        "type" => ElementRole.Type,
                        "model" => ElementRole.Model,
                        _ => ElementRole.Event
                    })) break;
                AnalyzeType(e, info, scope, inner, markupMode);
                return;
            case "error":
                if (info.Role != ElementRole.Error) break;
                AnalyzeError(e, info, scope, inner, markupMode);
                return;
            case "extend":
                if (info.Role != ElementRole.Extend) break;
                AnalyzeExtend(e, scope, inner, markupMode);
                return;
            case "job":
                if (info.Role != ElementRole.Job) break;
                AnalyzeJob(e, info, scope, inner, markupMode);
                return;
            case "field":
                if (info.Role != ElementRole.Field) break;
                AnalyzeField(e, info, scope);
                return;
            case "match":
                AnalyzeAttributes(e, info, scope, null, null, null);
                // it is visible from the start of the match content, and only inside it, because
                // it is declared in the inner scope.
                Symbol it = new()
                {
                    Name = "it",
                    Kind = SymbolKind.BuiltIn,
                    Description = "The value being matched."
                };
                result.Symbols.Add(it);
                inner.Declare(it, e.ContentSpan.Start);
                WalkChildren(e.Children, inner, markupMode);
                return;
            case "do":
                AnalyzeStatementsContent(e, scope, allowMarkup: false);
                return;
            case "test":
            case "before_each":
            case "after_each":
                // Test bodies are queued for later analysis together with their scope and mode.
                // Without a testBodies list, or without a body (inner equals scope), the element
                // takes the generic path.
                if (info.Role != ElementRole.Test || testBodies is null || inner == scope) break;
                AnalyzeAttributes(e, info, scope, null, null, null);
                testBodies.Add((e, inner, markupMode));
                return;
            case "expect_error":
                if (info.Role != ElementRole.ExpectError) break;
                AnalyzeAttributes(e, info, scope, "as", null, null);
                WalkChildren(e.Children, inner, markupMode);
                // The as variable goes into the outer scope at the element's end, after the body
                // has been walked, so it is visible only to code after <expect_error>.
                DeclareFromAttribute(e, "as", scope, e.Span.End, SymbolKind.Variable, CaughtErrorShape(e, scope));
                return;
            case "for":
                AnalyzeFor(e, scope, inner);
                WalkChildren(e.Children, inner, markupMode);
                return;
            case "fn":
                AnalyzeFn(e, scope, markupMode);
                return;
            case "catch":
            {
                // Climbs from the given scope to the nearest ancestor whose span contains the
                // catch. The handler scope then hangs off that ancestor.
                Scope owner = scope;
                while (owner.Parent != null && !owner.Span.Contains(e.Span.Start)) owner = owner.Parent;
                Scope handler = new(owner, e.Span);
                // A catch inside a refining type gets an implicit this of that type.
                if (e.Parent != null && result.DeclaredTypes.TryGetValue(e.Parent, out TypeShape failing)
                    && failing.RefinementBase != null)
                    DeclareImplicit(handler, "this", failing, $"The {failing.Name} whose method was called.", e);
                // err is declared only when no as attribute names the error. With as, the
                // DeclareFromAttribute call below declares the chosen name instead.
                if (e.GetAttribute("as") is null)
                {
                    Symbol err = new()
                    {
                        Name = "err",
                        Kind = SymbolKind.BuiltIn,
                        Shape = CaughtErrorShape(e, owner),
                        Description = "The error this catch is handling.",
                        DeclaringElement = e
                    };
                    result.Symbols.Add(err);
                    handler.Declare(err, e.Span.Start);
                }
                DeclareFromAttribute(e, "as", handler, e.Span.Start, SymbolKind.Variable, CaughtErrorShape(e, owner));
                AnalyzeAttributes(e, info, handler, "as", null, null);
                // The body gets its own scope over the content, nested in the handler scope, so
                // err/as and this are visible there.
                WalkChildren(e.Children, new Scope(handler, e.ContentSpan), markupMode);
                return;
            }
            case "Get":
            case "Put":
            case "Post":
            case "Patch":
            case "Delete":
            case "Options":
            case "Any":
            case "Route":
                // Route verbs need the Route role and a body; otherwise they take the generic
                // path. Request variables go into the inner scope only.
                if (info.Role != ElementRole.Route || inner == scope) break;
                AnalyzeAttributes(e, info, scope, null, null, null);
                DeclareRequestVariables(e, inner);
                WalkChildren(e.Children, inner, markupMode);
                return;
            case "on":
                AnalyzeAttributes(e, info, scope, null, null, null);
                // The event symbol is declared from the content start, so handler code inside <on>
                // can use it.
                inner.Declare(EventSymbol(e), e.ContentSpan.Start);
                WalkChildren(e.Children, inner, markupMode);
                return;
            case "call":
            case "spawn":
                AnalyzeAttributes(e, info, scope, null, null, null);
                // call and spawn stop after their arguments are checked; their children are not
                // walked.
                CheckCallArguments(e);
                return;
        }

        AnalyzeAttributes(e, info, scope, null, null, null);
        // Each DeclareVariable or Assign attribute that has a value queues one declaration. Its
        // shape comes from CollectionShape for collection, is map for llm with a schema, and is
        // otherwise the catalogue's DeclaresType or string. Each closure gets its own attr from
        // the foreach.
        foreach (AttributeInfo attr in info.Attributes.Where(a => a.Kind is AttributeKind.DeclareVariable or AttributeKind.Assign && e.GetAttribute(a.Name)?.Value != null))
        {
            TypeShape? shape = info.Name == "collection" ? CollectionShape(e)
                : info.Name == "llm" && e.GetAttribute("schema") != null ? new TypeShape("map")
                : new TypeShape(info.DeclaresType ?? "string");
            deferred.Add(() => DeclareFromAttribute(e, attr.Name, scope, e.ContentSpan.Start, SymbolKind.Variable, shape));
        }

        AnalyzeContent(e, info, scope, inner, markupMode);
        foreach (Action collect in deferred) collect();
    }

    /// <summary>
    /// Analyses an element's body according to the catalogue's content kind. The inner argument may
    /// be the same scope as the outer one when the element has no body.
    /// </summary>
    private void AnalyzeContent(MarkupElement e, ElementInfo info, Scope scope, Scope? inner, bool markupMode)
    {
        switch (info.Content)
        {
            case ContentKind.Empty:
                // For an empty-content element, only the first child that is neither a comment nor
                // whitespace is reported.
                if (e.Children.FirstOrDefault(c => c is not MarkupComment && c is not MarkupText { IsWhitespace: true })
                    is { } contentNode)
                {
                    // A same-line opening brace on a literal element is a code-file mistake worth catching.
                    int? brace = IsCodeFile ? ContentRules.OpeningBrace(source.Text, e) : null;
                    // The span is chosen in order: a same-line brace in code files, then a nested
                    // element's name, then the trimmed text.
                    Report(brace is { } b ? new TextSpan(b, 1)
                            : contentNode is MarkupElement nested ? nested.NameSpan
                            : TrimmedSpan(((MarkupText)contentNode).Content),
                        DiagnosticSeverity.Error, "KS3008", ContentRules.NoContent(e.Name));
                }
                break;
            case ContentKind.Split:
                WalkChildren(e.Children, inner!, markupMode);
                break;
            case ContentKind.Markup:
                // Markup content always switches to markup mode, whatever the caller's mode.
                WalkChildren(e.Children, inner!, markupMode: true);
                break;
            case ContentKind.Statements:
            case ContentKind.Template:
                foreach (MarkupNode c in e.Children)
                {
                    // Literal JSON text is skipped. Other text is analysed as a template in the
                    // outer scope, and child elements are walked in the inner scope in markup mode
                    // without a previous sibling.
                    if (c is MarkupText t && IsLiteralJson(e, t)) continue;
                    switch (c)
                    {
                        case MarkupText t2:
                            AnalyzeTemplate(t2.Content, scope, e, null, Kind == DocumentKind.Script, info.LiteralText);
                            break;

                        case MarkupElement child:
                            WalkElement(child, inner!, markupMode: true, null);
                            break;
                    }
                }

                break;
            case ContentKind.Expression:
                // Only a single, non-whitespace text child is parsed as an expression. Mixed or
                // empty content is not analysed here.
                if (e.SingleText is { IsWhitespace: false } single)
                    AnalyzeExpressionRegion(single.Content, RegionKind.Expression, scope, e);
                break;
            case ContentKind.AssignmentStatements:
                AnalyzeStatementsContent(e, scope, allowMarkup: false);
                break;
        }
    }

    private void WalkOtherElement(MarkupElement e, Scope scope, bool markupMode)
    {
        // Non-catalogue elements with a body also get a content scope.
        Scope inner = (e.SelfClosing || !e.StartTagClosed) ? scope : new Scope(scope, e.ContentSpan);

        if (!markupMode)
        {
            // In code mode, an element drawn by a component layout is analysed as that component's
            // use. Otherwise it is reported as unknown, and only its child elements are walked, so
            // its text is not analysed.
            if (ComponentDrawnBy(e) is { } layout)
            {
                WalkComponentElement(e, layout, scope, inner);
                return;
            }
            ReportUnknownElement(e);
            WalkChildren(e.Children.OfType<MarkupElement>(), inner, markupMode: false);
            // A retired element still declares its id, with an unknown shape, at its end, so later
            // references to it resolve.
            if (catalog.GetRetiredElement(e.Name) != null)
            {
                DecodedText? id = e.GetAttribute("id")?.Value;
                if (id != null && !string.IsNullOrWhiteSpace(id.Value))
                    DeclareFromAttribute(e, "id", scope, e.Span.End, SymbolKind.Variable, TypeShape.Unknown);
            }
            return;
        }
        // A <script type="text/kscript"> in markup switches its children back to code mode. Both
        // the tag and the type are compared without regard to case, and the type is trimmed first.
        if (string.Equals(e.Name, "script", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(e.GetAttributeValue("type")?.Trim(), "text/kscript", StringComparison.OrdinalIgnoreCase))
        {
            WalkChildren(e.Children, inner, markupMode: false);
            return;
        }

        // In pages, names that can be components are checked. A hyphen in the name is passed to
        // CheckComponent as a flag, and the component's resolved path is returned for the input
        // checks.
        string? usedComponent = Kind != DocumentKind.Script && PageElementNames.CanBeComponent(e.Name)
            ? CheckComponent(e, e.Name.Contains('-'))
            : null;
        if (usedComponent != null)
            CheckTemplateInputs(e, usedComponent);
        foreach (MarkupAttribute a in e.Attributes)
        {
            // Load callbacks on a component whose resolved path is a script are errors; on other
            // components they are checked.
            if (usedComponent != null && TemplateContract.IsLoadCallback(a.Name))
            {
                if (ScriptFiles.IsScript(usedComponent))
                    Report(a.NameSpan, DiagnosticSeverity.Error, "KS3006",
                        "onLoad is available on components with companion load functions.");
                else
                    CheckLoadCallback(e, a, scope);
                continue;
            }
            // Live attributes on plain page elements need a live owner. live-action additionally
            // requires an on-action attribute on the same element.
            if (usedComponent == null && Kind != DocumentKind.Script && TemplateContract.NeedsLiveOwner(a.Name))
            {
                RequireLive(e, a);
                if (a.Name.Equals("live-action", StringComparison.OrdinalIgnoreCase)
                    && e.GetAttribute("on-action") == null)
                    Report(a.NameSpan, DiagnosticSeverity.Error, "KS3005",
                        "A live-action name needs an on-action handler.");
            }
            if (usedComponent == null && Kind != DocumentKind.Script
                && LiveAttributes.Retired.TryGetValue(a.Name, out string? replacement))
                ReportRetired(e, a, replacement);
            if (a.Name == "autogrow" && Kind != DocumentKind.Script && usedComponent == null
                && !e.Name.Equals("textarea", StringComparison.OrdinalIgnoreCase))
                Report(a.NameSpan, DiagnosticSeverity.Error, "KS1004",
                    "Use @autogrow() on a textarea.");
            // drop-files is checked only for a static, non-empty name (no '{'). HasUploadInput
            // searches every descendant, not only direct children, for an input with that name and
            // a live-upload attribute.
            if (a.Name == "drop-files" && Kind != DocumentKind.Script && usedComponent == null
                && a.Value is not null && a.ValueText.Trim() is { Length: > 0 } upload
                && !upload.Contains('{') && !HasUploadInput(e, upload))
                Report(a.Span, DiagnosticSeverity.Error, "KS3006",
                    $"@drop-files('{upload}') needs a file input named {upload} with live-upload inside this element.");
            if (a.Value is not null)
            {
                // Each on-* handler gets a scope limited to its attribute, holding the event
                // symbol. Its value is treated either as shorthands or as full statements.
                if (usedComponent == null && a.Name.StartsWith("on-", StringComparison.OrdinalIgnoreCase) && Kind != DocumentKind.Script)
                {
                    Scope handler = new(scope, a.Span);
                    handler.Declare(EventSymbol(e, a.Name), a.Span.Start);
                    if (HandlerShorthands.IsShorthand(a.ValueText)) AnalyzeShorthands(a, e, handler);
                    else AnalyzeStatements(a.Value, e, a, handler, false, true);
                }
                else if (a.Name == "class-if" && Kind != DocumentKind.Script)
                    AnalyzeClassDirective(a, e, scope);
                else if (a.Name is "show" or "live-disable" && Kind != DocumentKind.Script && a.Value is not null)
                    AnalyzeConditionDirective(a, e, scope);
                else if (usedComponent == null && a.Name == "focus" && Kind != DocumentKind.Script)
                    AnalyzeFocusDirective(a, e, scope);
                else if (usedComponent == null && a.Name == "pending" && Kind != DocumentKind.Script)
                    AnalyzePendingDirective(a, e, scope);
                else if (usedComponent == null && a.Name == "drag" && Kind != DocumentKind.Script)
                    AnalyzeDragDirective(a, e, scope);
                else if (usedComponent == null && a.Name.Equals("bind", StringComparison.OrdinalIgnoreCase) && Kind != DocumentKind.Script)
                    CheckBinding(e, a, scope);
                else AnalyzeTemplate(a.Value, scope, e, a, false);
            }
        }
        // Children of non-catalogue elements are always walked in markup mode, including in
        // scripts, unless an earlier branch returned.
        WalkChildren(e.Children, inner, markupMode: true);
    }

    // Does a live block declare an upload input with this name?
    private static bool HasUploadInput(MarkupElement e, string name) =>
        e.Children.OfType<MarkupElement>().Any(child =>
            (child.Name.Equals("input", StringComparison.OrdinalIgnoreCase)
                && child.GetAttribute("live-upload") != null
                && child.GetAttribute("name")?.ValueText == name)
            || HasUploadInput(child, name));
}
