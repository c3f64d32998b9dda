using KScript.Metadata;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// The parts of a component that the sandbox and the folder scan both need to
/// agree on.
/// </summary>
/// <remarks>
/// A component is a <c>type</c> declared with <c>extends="Component"</c>.
///
/// The render is a <c>fn</c> declared as a child of the component's type, named
/// <c>render</c>.
/// </remarks>
public static class ComponentScript
{
    /// <summary>What a component type is <c>extends</c> to be one.</summary>
    public const string Contract = "Component";

    /// <summary>What a component's <em>style</em> function is <c>extends</c> to be one.</summary>
    /// <remarks>
    /// Kept apart from <see cref="Contract"/> so the check can tell a markup
    /// frame apart from a stylesheet one instead of accepting either.
    /// </remarks>
    public const string StyleContract = "ComponentStyle";

    /// <summary>The <c>fn</c> child that draws the component.</summary>
    public const string RenderMethod = "render";

    /// <summary>The element whose place the component's own markup draws in.</summary>
    public const string SlotElement = "slot";

    /// <summary>The page surface.</summary>
    public const string Page = "page";

    /// <summary>The window surface.</summary>
    public const string Window = "window";

    /// <summary>The terminal surface, and the default.</summary>
    public const string Terminal = "terminal";

    /// <summary>The document surface.</summary>
    public const string Document = "document";

    /// <summary>What <c>&lt;slot&gt;</c> says outside a component's render, which is where
    /// it has nothing to draw.</summary>
    public const string SlotOutsideRender = "<slot> only works in a component's render, where it draws what was written inside the component.";

    public static bool IsComponentType(MarkupElement? type)
    {
        // extends is compared as written: ordinal, with no trimming.
        return type is { Name: "type" } && type.GetAttributeValue("extends") == Contract;
    }

    /// <summary>Whether this declaration is one of <see cref="NestedDeclarations"/>
    /// held inside a component's type.</summary>
    public static bool IsNestedDeclaration(MarkupElement? e)
    {
        // Only a declaration held directly by a component's type counts, and one inside any other
        // type doesn't.
        return e is not null
            && NestedDeclarations.Contains(e.Name)
            && IsComponentType(e.Parent);
    }

    /// <summary>What to say about a declaration nested inside another one.</summary>
    public static string NestedOnlyInComponent(MarkupElement nested)
    {
        // The nested element must have a parent. A missing name attribute reads as empty text.
        return $"Only a component can hold its own types, so "
            + $"{nested.Name} {nested.GetAttributeValue("name")?.Trim()} can't sit inside "
            + $"{nested.Parent!.Name} {nested.Parent.GetAttributeValue("name")?.Trim()}. Give it its own file.";
    }

    /// <summary>The surface a package draws on, or null for a package that
    /// names none.</summary>
    public static string? SurfaceOfElement(string? package)
    {
        // The lookup is ordinal, and no package here maps to the page.
        return package is not null && SurfacePackages.TryGetValue(package, out var surface) ? surface : null;
    }

    /// <summary>A surface, phrased for its place in a sentence.</summary>
    public static string SurfacePhrase(string surface)
    {
        // Any other value, an unknown surface included, reads as the terminal.
        return surface switch
        {
            Page => "a page",
            Window => "a window",
            Document => "a document",
            _ => "the terminal",
        };
    }

    /// <summary>Whether the element is a component's <c>render</c>.</summary>
    public static bool IsRender(MarkupElement? fn)
    {
        // Only a fn held directly by a component's type counts, and its name is trimmed before
        // it's compared.
        return fn is { Name: "fn" }
            && fn.GetAttributeValue("name")?.Trim() == RenderMethod
            && IsComponentType(fn.Parent);
    }

    /// <summary>Which surface one render method draws on.</summary>
    public static string? SurfaceOf(MarkupElement render, Func<string, string?> packageOf)
    {
        if (render.GetAttributeValue("surface")?.Trim() is { } named)
        {
            // A named surface wins. It's trimmed but not checked against Surfaces.
            return named;
        }

        // Returning the component contract draws on the page.
        if (render.GetAttributeValue("returns")?.Trim() == Contract)
        {
            return Page;
        }

        // The render's own value, or else the last Return it holds.
        var value = render.GetAttribute("value")?.Value
            ?? render.ChildElements.LastOrDefault(static e => e.Name == "return")?.GetAttribute("value")?.Value;

        // When the value is one block and nothing else, html draws on the page and markdown or
        // latex on a document. Any other language gives null with no elements looked at.
        if (value is not null && LeadingBlock(value) is { } block)
        {
            return block.Language == "html" ? Page : IsSource(block) ? Document : null;
        }

        // The walk is pre-order, so the first echo or drawing element in document order decides.
        foreach (var element in Within(render))
        {
            if (element.Name == "echo")
            {
                return Terminal;
            }

            // Otherwise the first element whose package draws on a surface.
            var surface = SurfaceOfElement(packageOf(ElementInfo.BareName(element.Name)));

            if (surface != null)
            {
                return surface;
            }
        }

        return null;
    }

    /// <summary>Which surface a markup element is drawn on, read from the components it's
    /// inside and the render each one names for itself.</summary>
    /// <remarks>
    /// The terminal when nothing names one, and null when the element sits
    /// in a function that isn't a render.
    /// </remarks>
    public static string? SurfaceAt(MarkupElement container, Func<string, string?> packageOf)
    {
        var surface = SurfaceAround(container, packageOf, out var inFunction);
        // Outside any function, an unnamed surface falls back to the terminal. Inside a function
        // that isn't a render, it stays null.
        return surface is null && !inFunction ? Terminal : surface;
    }

    /// <summary>Which surface the element is drawn on, reading only what is declared
    /// above it.</summary>
    /// <remarks>
    /// Nothing at all when nothing above it names one, or when it sits in a
    /// function that isn't a component's render.
    /// </remarks>
    public static string? SurfaceAround(MarkupElement container, Func<string, string?> packageOf, out bool inFunction)
    {
        inFunction = false;

        // Starts at the element itself, so the nearest declaration going up decides.
        for (var e = container; e is not null; e = e.Parent)
        {
            // Checked before the plain fn case, since a render is a fn too.
            if (IsRender(e))
            {
                return SurfaceOf(e, packageOf);
            }

            if (e.Name == "fn")
            {
                // Drawn when the function is called, so the surface of
                // where it's called from is the one to check it against.
                inFunction = true;
                return null;
            }

            if (SurfaceOfElement(packageOf(ElementInfo.BareName(e.Name))) is { } surface)
            {
                return surface;
            }
        }

        return null;
    }

    /// <summary>The surface each of a component's render methods draws on.</summary>
    /// <remarks>
    /// A render whose surface can't be read answers <c>null</c> and isn't
    /// counted.
    /// </remarks>
    public static IEnumerable<string> RenderSurfaces(MarkupElement type, Func<string, string?> packageOf)
    {
        // Duplicates are kept, so two renders for one surface show up twice.
        return type.ChildElements
            .Where(IsRender)
            .Select(render => SurfaceOf(render, packageOf))
            .Where(static s => s is not null)!;
    }

    private static IEnumerable<MarkupElement> Within(MarkupElement element)
    {
        // Each child comes before its own descendants, and the recursion goes as deep as the tree.
        return element.ChildElements.SelectMany(static child => Within(child).Prepend(child));
    }

    /// <summary>The key a render method is known by - plus the surface, for
    /// any surface but the page.</summary>
    public static string RenderKey(string surface)
    {
        // 'page' gives 'render', and 'window' gives 'render(window)'.
        return surface == Page ? RenderMethod : RenderMethod + "(" + surface + ")";
    }

    /// <summary>A render that doesn't name where it draws.</summary>
    public static string NameTheSurface(string component)
    {
        return $"{component}'s render doesn't show where it draws. Name it: fn render(window), fn render(terminal) or fn render(document).";
    }

    /// <summary>A component with two renders for one surface, so that neither says which one it's called with.</summary>
    public static string TwoRenders(string component, string surface)
    {
        return $"{component} has two render methods for {SurfacePhrase(surface)}. Keep one.";
    }

    /// <summary>A component that can't draw where its page declares it.</summary>
    public static string NoRenderFor(string component, string surface)
    {
        // The doubled braces write one pair: ("Nav", "window") gives "Nav has no render for a
        // window. Add one to the component: fn render(window) { }."
        return $"{component} has no render for {SurfacePhrase(surface)}. Add one to the component: fn render({surface}) {{ }}.";
    }

    /// <summary>The tag a file's name gives it: <c>login.ks.xml</c> is <c>login</c>.</summary>
    public static string Tag(string path)
    {
        var file = Path.GetFileName(path);
        // Extensions are tried in order, case-insensitively, and the first suffix matched is
        // stripped: "Login.KS.XML" gives "Login". A name with none of them is returned whole.
        var extension = Extensions.FirstOrDefault(ext => file.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

        return extension is null ? file : file[..^extension.Length];
    }

    /// <summary>
    /// The folder's file that provides a tag.
    /// </summary>
    /// <remarks>
    /// When both a script and another file exist for the tag, the script
    /// that declares the component wins; otherwise the other file does.
    /// </remarks>
    public static string? FindFile(string folder, string tag, Func<string, bool> exists, Func<string, string?> read)
    {
        // Only the paths that exist, kept in Extensions order.
        var found = Paths(folder, tag).Where(exists).ToArray();
        var script = found.FirstOrDefault(ScriptFiles.IsScript);
        var declared = found.FirstOrDefault(static path => !ScriptFiles.IsScript(path));

        if (declared is null || script is null)
        {
            // When one kind is missing, the first of the other kind wins, or null when none was
            // found.
            return script ?? declared;
        }

        // Each script is read and parsed in turn, and the first that declares the tag's component
        // wins. A script that can't be read is passed over.
        return found.Where(ScriptFiles.IsScript).FirstOrDefault(path =>
        {
            var text = read(path);
            return text is not null && FindType(MarkupParser.Parse(new SourceText(text), DocumentKind.Script, path), tag) != null;
        }) ?? declared;
    }

    /// <summary>The candidate paths for a tag inside a folder, in resolution order.</summary>
    public static IEnumerable<string> Paths(string folder, string tag)
    {
        // The tag is lower-cased and gets one path per extension: "Login" in "ui" gives
        // ui/login.kscript, then .ks.xml, .html and .md.
        return Extensions.Select(ext => Path.Combine(folder, tag.ToLowerInvariant() + ext));
    }

    /// <summary>The component type declared in a parsed script, whether or not
    /// it sits inside a <c>&lt;kscript&gt;</c> shell.</summary>
    public static MarkupElement? FindType(MarkupDocument script, string tag)
    {
        // Dashes and underscores drop out, and the match is case-insensitive, with or without the
        // contract's name after it: "user-card" matches UserCard or UserCardComponent.
        var name = tag.Replace("-", string.Empty).Replace("_", string.Empty);

        // Only one level of kscript shell is opened, and the first match wins.
        return script.RootElements
            .SelectMany(static e => e.Name == "kscript" ? e.ChildElements : [e])
            .FirstOrDefault(e => IsComponentType(e)
                && (string.Equals(e.GetAttributeValue("name"), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.GetAttributeValue("name"), name + Contract, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The html block a markup frame returns.
    /// </summary>
    public static StringBlock? HtmlBlock(MarkupElement function, DecodedText value)
    {
        return ReturnBlock(function, value, Contract) is { Language: "html" } block ? block : null;
    }

    /// <summary>
    /// The stylesheet block a component's style function returns.
    /// </summary>
    public static StringBlock? StyleBlock(MarkupElement function, DecodedText value)
    {
        return ReturnBlock(function, value, StyleContract) is { Language: "css" or "ks.css" } block ? block : null;
    }

    private static StringBlock? ReturnBlock(MarkupElement function, DecodedText value, string contract)
    {
        // The function has to return the wanted contract, either stated or implied by its name.
        if (value is null || Returns(function) != contract)
        {
            return null;
        }

        return LeadingBlock(value);
    }

    /// <summary>
    /// What a markup function's <c>Return</c> is declared to hand back.
    /// </summary>
    /// <remarks>
    /// Stated, or implied by what the function is named - a component's
    /// <c>render</c> and its <c>style</c> both imply which of the markup
    /// contracts it returns.
    /// </remarks>
    public static string? Returns(MarkupElement? function)
    {
        // A stated returns wins even when it names something else. Only without one does the name
        // imply a contract, and only inside a component's type.
        return function?.GetAttributeValue("returns")?.Trim() ?? (IsComponentType(function?.Parent)
            ? function?.GetAttributeValue("name")?.Trim() switch
            {
                RenderMethod => Contract,
                "style" => StyleContract,
                _ => null,
            }
            : null);
    }

    /// <summary>The source block a render Returns, when that render is a
    /// document's.</summary>
    /// <remarks>
    /// Only a render with no surface or the <c>document</c> one, and with no
    /// <c>returns</c> declared.
    /// </remarks>
    public static StringBlock? SourceBlock(MarkupElement function, DecodedText? value)
    {
        if (value is not null && IsRender(function))
        {
            var surface = function.GetAttributeValue("surface")?.Trim();

            // Even an empty returns attribute rules the block out, since only its absence is
            // checked.
            if ((surface is null || surface == Document) && function.GetAttribute("returns") is null
                && LeadingBlock(value) is { } block && IsSource(block))
            {
                return block;
            }
        }

        return null;
    }

    /// <summary>Whether a block is one the Document package draws: a
    /// markdown or latex one.</summary>
    private static bool IsSource(StringBlock block)
    {
        // A block with no language is never a source block.
        return block.Language is not null && StringBlock.ValueType(block.Tag) is "markdown" or "latex";
    }

    /// <summary>A block's text, with its map taken back to the source file.</summary>
    public static DecodedText BlockText(StringBlock block, DecodedText value)
    {
        // The block's map points into value, so each position is carried on through value to the
        // file.
        return new DecodedText(block.Value, block.Map.Select(value.ToSource).ToArray());
    }

    /// <summary>
    /// The braced expressions a latex source holds, each with its text and
    /// source map mapped back to the file.
    /// </summary>
    /// <remarks>
    /// Only braces that open on a <c>$</c> or <c>@</c> reference and whose
    /// contents parse as an expression.
    /// </remarks>
    public static IEnumerable<(int Start, int End, DecodedText Value)> LatexValues(DecodedText latex)
    {
        var text = latex.Value;
        var open = text.IndexOf('{');

        while (open >= 0)
        {
            var at = open + 1;

            // Only spaces are skipped after the brace, not tabs or line breaks.
            while (at < text.Length && text[at] == ' ')
            {
                at++;
            }

            // The sigil needs a letter or underscore after it, so {$1} or {$ x} isn't taken.
            if (at + 1 < text.Length && text[at] is '$' or '@' && (char.IsLetter(text[at + 1]) || text[at + 1] == '_'))
            {
                // Nested braces inside the expression are skipped over,
                // which is what subscripts use: {$key_vault_{$env}}.
                var close = at;

                // Stops at the '}' met when depth is zero, and each inner '}' before it only
                // lowers depth. In {$a_{$b}}, the first '}' closes the inner brace and the second
                // ends the loop.
                for (var depth = 0; close < text.Length && (text[close] != '}' || depth-- > 0); close++)
                {
                    if (text[close] == '{')
                    {
                        depth++;
                    }
                }

                // Reaching the end means the braces never closed, so nothing is yielded. Only the
                // text between the braces is parsed.
                if (close != text.Length && ExpressionParser.ParseExpression(text[(open + 1)..close]).Success)
                {
                    yield return (open, close, new DecodedText(
                        text[(open + 1)..close],
                        Enumerable.Range(open + 1, close - open).Select(latex.ToSource).ToArray()));

                    // The search resumes past the closing brace, so inner braces aren't yielded
                    // again. Otherwise it resumes one past the failed brace and may find one
                    // inside it.
                    open = close;
                }
            }

            open = text.IndexOf('{', open + 1);
        }
    }

    private static StringBlock? LeadingBlock(DecodedText value)
    {
        var text = value.Value;
        var start = 0;

        // Leading whitespace is passed over before the block is read.
        while (start < text.Length && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        // The block has to be all there is, bar whitespace around it.
        var block = StringBlock.Read(text, start, -1);

        return block is not null && string.IsNullOrWhiteSpace(text[block.End..]) ? block : null;
    }

    /// <summary>Element names that declare their own type.</summary>
    public static IReadOnlyList<string> NestedDeclarations { get; } = ["type", "model", "enum", "error"];

    /// <summary>The surfaces a component can draw on.</summary>
    public static IReadOnlyList<string> Surfaces { get; } = [Page, Window, Terminal, Document];

    /// <summary>Which surface each package draws on.</summary>
    private static readonly Dictionary<string, string> SurfacePackages = new(StringComparer.Ordinal)
    {
        ["KScript.UI"] = Window,
        ["KScript.Terminal"] = Terminal,
        ["KScript.Document"] = Document,
    };

    /// <summary>
    /// The extensions <c>Tag</c> strips - the ones a folder's file is
    /// resolved with, <see cref="FindFile"/>.
    /// </summary>
    public static IReadOnlyList<string> Extensions { get; } = [".kscript", ".ks.xml", ".html", ".md"];
}
