/*
 * Gives the editor its answers about values and structure: which values a declared type accepts,
 * which HTTP routes a project declares, how a page splits into runnable blocks and foldable
 * regions, and which values fit a component tag's attribute. ComponentPropValues finds the
 * component's file and the input's declared type, then asks AcceptedValues. AcceptedValues tries,
 * in order, an enum, a finite refinement, bool, and a registered native type. A native type gets a
 * context with the project folder from ProjectFolder and a deferred ProjectRoutes call, which
 * reads files through ProjectRouteDocuments. ScriptComponents and ComponentTypeOf share a per-call
 * parse cache keyed by file path.
 */
using System.Text.RegularExpressions;
using KScript.Http;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

/// <summary>
/// The one entry point for every IDE action. Everything else is a step inside a method here;
/// nothing gets reimplemented in the plugin, which keeps the three editors honest.
/// </summary>
public sealed partial class LanguageService
{
    /// <summary>
    /// One shared cap for every generated list of accepted values. The settings dropdown enumerates
    /// thousands of categories; registering them all would make completion unusable and the session
    /// cache grow without bound. This sits comfortably above any hand-written enum KScript ships.
    /// </summary>
    internal const int MaxAcceptedValues = 1000;

    /// <summary>
    /// Caps how many .kscript files ProjectRouteDocuments reads. The cap applies after the root
    /// folder's files are put ahead of the routes folder's, so a root holding 300 or more files
    /// leaves the routes folder unread.
    /// </summary>
    private const int MaxProjectFiles = 300;
    private const RegexOptions RestrictOptions = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    [ThreadStatic] private static string docsSearch;

    private HashSet<string> builtInNames;

    internal const string CodeFence = "kscript-code";
    internal const string MarkupFence = "kscript";
    /// <summary>
    /// Carries a `{0}` placeholder, so whoever formats it must supply exactly one argument.
    /// </summary>
    internal const string LayoutHelp = "The picture. One character is one cell, and each matches a cell holding the same character unless `symbols` says otherwise. A blank line starts the next layer. `$input->shapes({0})` finds every place the picture fits. The indentation every line shares isn't part of it.";
    internal const string SymbolsHelp = "What a layout character matches, when it is not itself: a value (`t: 'taken'`), a regex (`/[#@]/`), a `fn(cell)` that gives true, or `any` for a cell that isn't part of the shape.";
    /// <summary>
    /// Command identifiers the editors use to invoke actions; both sides must use the same strings.
    /// </summary>
    public const string RunCommand = "kscript.run";
    public const string DebugCommand = "kscript.debug";
    public const string RunTestCommand = "kscript.runTest";
    public const string RunTestsInFileCommand = "kscript.runTestsInFile";
    public const string ShowUsesCommand = "kscript.showReferences";

    /// <summary>
    /// The values a type accepts: a declared enum, a finite refinement, true/false for bool, else what a
    /// native-registered type suggests for the document's project.
    /// </summary>
    internal List<global::KScript.Runtime.NativeValueSuggestion> AcceptedValues(DocumentAnalysis analysis, string type,
        string typed = "")
    {
        // The checks run in fixed precedence and the first that applies returns. An enum beats a
        // refinement, a refinement beats bool, and a native type is asked last.
        var result = new List<global::KScript.Runtime.NativeValueSuggestion>();
        var (name, options) = SplitType(type);
        // An empty type name yields an empty list rather than null.
        if (name.Length == 0) return result;
        var ownEnum = EnumValuesOf(analysis, name);
        if (ownEnum != null)
        {
            // Enum members are added in declaration order with the enum name as detail. Unlike the
            // other sources, they are not cut at MaxAcceptedValues.
            result.AddRange(ownEnum.Select(m => new global::KScript.Runtime.NativeValueSuggestion(m, name)));
            return result;
        }
        // The full type text is passed here, not just the name, because the refinement options in
        // parentheses decide the choices.
        var explicitChoices = FiniteValueChoices(analysis, type);
        if (explicitChoices != null)
        {
            result.AddRange(explicitChoices.Take(MaxAcceptedValues).Select(value =>
                new global::KScript.Runtime.NativeValueSuggestion(value, name)));
            return result;
        }
        if (name == "bool")
        {
            result.Add(new global::KScript.Runtime.NativeValueSuggestion("true", "bool"));
            result.Add(new global::KScript.Runtime.NativeValueSuggestion("false", "bool"));
            return result;
        }
        // The native registry is keyed by the bare name without options. A type found nowhere
        // falls through and yields an empty list.
        var nativeType = global::KScript.Runtime.NativeTypeRegistry.Get(name);
        if (nativeType != null)
        {
            var root = ProjectFolder(analysis.Path);
            var ctx = new global::KScript.Runtime.NativeValueContext
            {
                // Routes is a lambda, so the project's route files are scanned only if the native
                // type actually asks for them. ListFolder gives nothing for a missing folder and
                // otherwise lists files followed by subfolders, each subfolder marked by a
                // trailing '/'.
                DocumentPath = analysis.Path != null ? Path.GetFullPath(analysis.Path) : null,
                ProjectRoot = root,
                Typed = typed ?? string.Empty,
                Options = options,
                Routes = () => ProjectRoutes(root),
                ListFolder = folder => !Files.DirectoryExists(folder) ? Enumerable.Empty<string>() :
                    Files.ListFiles(folder, "*").Concat(Files.ListDirectories(folder).Select(d => d.TrimEnd('/', '\\') + "/"))
            };
            // The Where and Take run lazily inside AddRange, so errors thrown mid-enumeration are
            // caught too. Exception types outside the filter still propagate to the caller.
            try
            {
                // An enumeration can be as large as the folder it reads, so cap it HERE rather than
                // daring every native type to keep its own list short.
                result.AddRange(nativeType.Suggest(ctx).Where(v => v?.Value != null).Take(MaxAcceptedValues));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or KScript.Projects.ProjectConfigException)
            {
                // A native type enumerates live state (the filesystem, php, a composer project) and a
                // user can break that state between keystrokes: completion must degrade to no suggestions.
            }
        }
        return result;
    }

    // The values a refinement such as `string(oneOf: ...)` allows, narrowed to the base type's own choices.
    // A plain type gives the base type's choices; a list type gives none.
    private static IReadOnlyList<string> FiniteValueChoices(DocumentAnalysis analysis, string type)
    {
        // The lookup uses int.MaxValue as the offset so every declaration in the document counts
        // as visible.
        var name = SplitType(type).Item1;
        var shape = analysis.RootScope?.Lookup(name, int.MaxValue)?.Shape;
        var baseValues = shape?.ValueChoices;
        // A type without parentheses gives the base type's choices, which may be null when it has
        // none.
        if (!type.Contains('('))
            return baseValues;
        var tRef = KScript.Runtime.TypeRef.Parse(type);
        // A list type, or one whose argument base is a list, has no finite choice set, so null is
        // returned.
        if (tRef == null || tRef.ListDepth != 0 || tRef.ArgBase?.ListDepth > 0)
            return null;
        var rules = new List<KScript.Runtime.TypeRules>();
        // Walks nested argument levels, collecting the rules of every level that has arguments, so
        // a refinement of a refinement contributes rules from each layer.
        for (KScript.Runtime.TypeRef level = tRef; level?.Args != null; level = level.ArgBase)
            rules.Add(KScript.Runtime.TypeRules.FromOptions(level.Args, out _));
        // Only the first level that declares OneOf drives the choices; the other rules and the
        // shape's literal rules act as filters inside ChoicesFromRules.
        var one = rules.FirstOrDefault(rule => rule?.OneOf != null);
        if (one == null)
            return baseValues;
        var values = KScript.Language.Analysis.Analyzer.ChoicesFromRules(one, rules.Concat(shape?.LiteralRules ?? Array.Empty<KScript.Runtime.TypeRules>()), shape?.Instance?.Type ?? name);
        // Intersect keeps the refinement's order and drops anything the base type does not allow.
        // For example, oneOf 'a','b','z' over a base allowing 'a','b','c' yields 'a','b'.
        return baseValues == null
            ? values
            : values.Intersect(baseValues, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Renders a value as a KScript string literal in one of three forms. Example: `it's` becomes
    /// `"it's"`, while `it's {x}` becomes `'it' + "'" + 's {x}'`.
    /// </summary>
    internal static string QuotedValue(string value)
    {
        // Without an apostrophe the value goes inside single quotes unchanged.
        if (!value.Contains('\''))
            return "'" + value + "'";
        // The double-quoted form is used only when the value has neither `$` nor `{`; backslashes
        // and double quotes are escaped first.
        if (!value.Contains('$') && !value.Contains('{'))
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        // Otherwise each apostrophe-free piece is single-quoted, and the pieces are joined by a
        // double-quoted apostrophe.
        return string.Join(" + \"'\" + ", value.Split('\'').Select(part => "'" + part + "'"));
    }

    /// <summary>An enum's members: the document's own declaration first, else what the root scope resolves.</summary>
    internal static IReadOnlyList<string> EnumValuesOf(DocumentAnalysis analysis, string name)
    {
        // A declaration in the document itself wins over the scope. The result is null when
        // neither source knows an enum of that name.
        var ownEnum = analysis.Symbols.FirstOrDefault(x => x.Name == name && x.EnumValues is not null)?.EnumValues;
        if (ownEnum == null)
        {
            var value = analysis.RootScope?.Lookup(name, int.MaxValue)?.EnumValues;
            if (value != null) return value;
        }
        return ownEnum;
    }

    /// <summary>
    /// Splits `Name(parts: 0, of: 'Product')` into ("Name", ["parts"]="0", ["of"]="Product").
    /// </summary>
    internal static (string Name, Dictionary<string, string> Options) SplitType(string type)
    {
        // Options use ordinal keys. A repeated option name keeps the last value seen.
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        var plain = TypeText.WithoutOptional(type);
        var parts = TypeText.Read(plain);
        // The first suffix that is not `[]` is taken as the parenthesised option group, for
        // example `(parts: 0, of: 'Product')`.
        if (parts is { IsGroup: false } && parts.Suffixes.FirstOrDefault(x => x != "[]") is { } optionGroup)
        {
            // The surrounding parentheses are sliced off before splitting. Only top-level commas
            // split, so commas nested inside values stay put.
            foreach (var option in TopLevel.Split(optionGroup[1..^1], ','))
            {
                // An option with no colon, or with the colon first, is dropped silently.
                var colon = option.IndexOf(':');
                if (colon > 0)
                    options[option[..colon].Trim()] = Quotes.UnquoteWhole(option[(colon + 1)..]);
            }
            // Only the `[]` suffixes that come before the option group stay in the name, so
            // `Item[](max: 3)` gives `Item[]`.
            return (parts.Head + string.Concat(parts.Suffixes.TakeWhile(x => x == "[]")), options);
        }
        // This fallback is taken when the text does not read as a single non-group type with
        // options. It returns the text before the first '(' and an empty option set.
        var paren = plain.IndexOf('(');
        return (paren < 0 ? plain : plain[..paren].Trim(), options);
    }

    /// <summary>
    /// Walks up from the document's folder to the nearest folder holding kscript.json. With none
    /// found it returns the document's own folder, and for a null or empty path it returns null.
    /// </summary>
    private string ProjectFolder(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var start = Path.GetDirectoryName(Path.GetFullPath(path));
        for (var dir = start; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            if (Files.FileExists(Path.Combine(dir, "kscript.json"))) return dir;
        return start;
    }

    internal List<(string method, string pattern, string to)> ProjectRoutes(string root)
    {
        var routes = new List<(string method, string pattern, string to)>();
        foreach (var (file, document) in ProjectRouteDocuments(root))
        foreach (var element in document.DescendantElements())
        {
            // Maps element names to route methods; any other element name gives null and is
            // skipped below.
            string method = element.Name switch
            {
                "Get" or "Put" or "Post" or "Patch" or "Delete" => element.Name.ToUpperInvariant(),
                "Any" => "ANY",
                "Resource" => "RESOURCE",
                _ => null
            };
            // A route needs a non-blank path; `to` is optional and may end up null.
            var path = element.GetAttributeValue("path")?.Trim();
            if (method == null || string.IsNullOrEmpty(path)) continue;
            var prefix = file.Prefix ?? string.Empty;
            // Ancestors are reversed so prefixes apply outermost first, and only Group and Routes
            // elements add one. Example: file prefix `api`, a Group with prefix `v1`, and a Get
            // with path `users` give RoutePattern.Join(RoutePattern.Join("api", "v1"), "users").
            foreach (var ancestor in element.Ancestors().Reverse().Where(a => a.Name is "Group" or "Routes"))
                prefix = RoutePattern.Join(prefix, ancestor.GetAttributeValue("prefix")?.Trim() ?? string.Empty);
            routes.Add((method, RoutePattern.Join(prefix, path), element.GetAttributeValue("to")?.Trim()));
        }
        return routes;
    }

    private IEnumerable<(HttpApp.RouteFileInfo file, MarkupDocument document)> ProjectRouteDocuments(string root)
    {
        // Without a project root there is nothing to scan. The method yields lazily, so files are
        // read only as the caller enumerates.
        if (root == null) yield break;
        // Ordinal sorting keeps the file order, and so which files fall under the cap, stable
        // across machines.
        var files = Files.ListFiles(root, "*.kscript").OrderBy(p => p, StringComparer.Ordinal)
            .Concat(Files.ListFiles(Path.Combine(root, "routes"), "*.kscript").OrderBy(p => p, StringComparer.Ordinal))
            .Take(MaxProjectFiles);
        foreach (var path in files)
        {
            var text = Files.ReadText(path);
            // A cheap case-insensitive text check skips files that cannot declare routes before
            // any parsing is done.
            if (text == null || !text.Contains("send-http", StringComparison.OrdinalIgnoreCase)) continue;
            HttpApp.RouteFileInfo info;
            // A file with a broken route configuration is skipped so it does not stop the scan of
            // the others.
            try { info = HttpApp.RouteManifest(path, new SourceText(text)); }
            catch (KScript.Projects.ProjectConfigException) { continue; }
            if (info == null) continue;
            // A full analysis is needed because the route elements are read from the analysed
            // markup, not from the manifest.
            var analysis = Analyzer.AnalyzeFile(text, path, Files, Catalog);
            yield return (info, analysis.Markup);
        }
    }

    /// <summary>
    /// The elements that go together into one runnable script carry no comment between them, so together
    /// they make a code lens's worth of code.
    /// </summary>
    private static IReadOnlySet<string> ContinuationElements => Lexicon.ContinuationWords;

    /// <summary>
    /// Splits a page's top-level elements into runnable blocks: each comment starts a block that the elements
    /// after it join; without comments, consecutive one-line elements and continuation elements join.
    /// </summary>
    public List<CodeBlock> GetBlocks(DocumentAnalysis analysis)
    {
        // Only page documents have blocks, and only the children of the first root element are
        // considered.
        var blocks = new List<CodeBlock>();
        var root = analysis.Kind == DocumentKind.Page
            ? analysis.Markup.RootElements.FirstOrDefault()
            : null;
        if (root is null) return blocks;
        var text = analysis.Source;
        // Text nodes are ignored, so blank lines and whitespace never split or join blocks.
        var nodes = root.Children.Where(n => n is MarkupComment or MarkupElement).ToList();
        // Any comment in the page switches to comment mode. Every element then joins the current
        // block, so the elements before the first comment form a single block.
        var hasComments = nodes.OfType<MarkupComment>().Any();
        CodeBlock current = null;
        var lastAddedComment = false;  // the last node folded into the block is a comment (not a tag)
        var lastSingleLine = false;    // the last node fits on one text line
        foreach (var node in nodes)
        {
            if (node is MarkupComment comment)
            {
                // Back-to-back comments merge into one block. A comment that follows an element
                // always starts a new block, labelled by its first line.
                if (current is not null && lastAddedComment)
                    current.Span = TextSpan.FromBounds(current.Span.Start, comment.Span.End);
                else
                {
                    current = new CodeBlock(comment.Span, CommentLabel(text.Text, comment.Span));
                    blocks.Add(current);
                }
                lastAddedComment = true;
                lastSingleLine = true;
                continue;
            }
            var element = (MarkupElement)node;
            var startLine = text.GetPosition(element.Span.Start).Line;
            var endLine = text.GetPosition(element.Span.End).Line;
            var singleLine = startLine == endLine;
            if (current is not null && (lastAddedComment || hasComments || ContinuationElements.Contains(element.Name) ||
                (lastSingleLine && singleLine)))
                current.Span = TextSpan.FromBounds(current.Span.Start, element.Span.End);
            else
            {
                current = new CodeBlock(element.Span, ElementLabel(element));
                blocks.Add(current);
            }
            lastAddedComment = false;
            lastSingleLine = singleLine;
        }
        return blocks;
    }

    public List<FoldingRegion> GetFoldingRegions(DocumentAnalysis analysis)
    {
        var regions = new List<FoldingRegion>();
        var source = analysis.Source;
        void Visit(IEnumerable<MarkupNode> nodes)
        {
            foreach (var node in nodes)
            {
                var start = source.GetPosition(node.Span.Start).Line;
                // The end is measured one character back, so a node ending just after a newline is
                // not counted on the next line. Math.Max guards empty spans.
                var end = source.GetPosition(Math.Max(node.Span.Start, node.Span.End - 1)).Line;
                if (node is MarkupComment comment)
                {
                    // A comment folds over all its lines, as long as it spans more than one; the
                    // flag is true for comments and false for elements.
                    if (end > start) regions.Add(new FoldingRegion(start, end, true));
                }
                else if (node is MarkupElement element)
                {
                    if (end - 1 > start) regions.Add(new FoldingRegion(start, end - 1, false));
                    Visit(element.Children);
                }
            }
        }
        Visit(analysis.Markup.Children);
        return regions;
    }

    /// <summary>First line of a comment's text, trimmed to 60 chars, comment markers stripped.</summary>
    private static string CommentLabel(string text, TextSpan span)
    {
        // The span indexes the raw text, and the comment markers are cut only when actually
        // present.
        var raw = text[span.Start..span.End];
        raw = raw.StartsWith("<!--", StringComparison.Ordinal) ? raw[4..] : raw;
        raw = raw.EndsWith("-->", StringComparison.Ordinal) ? raw[..^3] : raw;
        // The first non-blank line is used; a comment with no text gives an empty label.
        var line = raw.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;
        // Longer lines become 57 characters plus "...", exactly 60 in total.
        return line.Length > 60 ? line[..57] + "..." : line;
    }

    /// <summary>The element's name plus its `name="..."` attribute when present (the Component's own label idiom).</summary>
    private static string ElementLabel(MarkupElement e)
    {
        // Example: `<Component name="Cart">` gives "Component Cart"; without a non-blank name,
        // just the element name.
        var name = e.GetAttributeValue("name")?.Trim();
        return string.IsNullOrEmpty(name) ? e.Name : e.Name + " " + name;
    }

    /// <summary>
    /// Value completions for an attribute of a <c>&lt;Tag&gt;</c> that instantiates a script component, from
    /// the declared type of the matching input. Skipped when the component's file can't be read, when the
    /// input isn't declared, or when the attribute's expression is more than a name or a single literal.
    /// </summary>
    private List<CompletionItem> ComponentPropValues(DocumentAnalysis caller, Cursor cursor)
    {
        var attribute = cursor.Attribute;
        // The tag's name resolves to a file, which must be a script for its declared inputs to be
        // read.
        var path = ComponentFile(caller.Path, cursor.TagElement.Name);
        if (path == null || !ScriptFiles.IsScript(path)) return null;
        var callerText = Files.ReadText(path);
        if (callerText == null) return null;
        // When the component lives in the caller's own file, the existing analysis is reused
        // instead of analysing the file again.
        var target = path == caller.Path ? caller
            : Analyzer.AnalyzeFile(callerText, path, Files, Catalog);
        var type = ComponentScript.FindType(target.Markup, cursor.TagElement.Name);
        // Attribute and input names are both passed through VariableName before comparing, so the
        // two spellings meet on one form.
        var propName = KScript.Pages.TemplateContract.VariableName(attribute.Name);
        if (type is null || !TypeBody.Inputs(type).Any(input =>
                KScript.Pages.TemplateContract.VariableName(
                    input.GetAttributeValue("name") ?? string.Empty) == propName))
            return null;
        var instance = target.RootScope.Lookup(type.GetAttributeValue("name"), int.MaxValue)?.Shape.Instance;
        if (instance is null || !instance.Fields.TryGetValue(propName, out var field) || field.ValueType is null)
            return null;
        var attrSpan = attribute.Value.SourceSpan;
        var raw = caller.Source[attrSpan];
        // A value starting with `{` is an expression. Anything else is plain attribute text,
        // replaced as a whole.
        var expression = raw.TrimStart().StartsWith('{');
        var needsClose = false;
        var literal = false;
        var exprStart = attrSpan.Start;
        var exprEnd = attrSpan.End;
        if (expression)
        {
            exprStart += raw.IndexOf('{') + 1;
            var last = raw.TrimEnd().Length - 1;
            // A closing `}` as the last non-blank character bounds the expression; without one,
            // needsClose makes every insert append it.
            if (raw[last] == '}') exprEnd = attrSpan.Start + last; else needsClose = true;
            // A cursor outside the braces gets an empty list rather than null.
            if (cursor.Offset < exprStart || cursor.Offset > exprEnd) return new List<CompletionItem>();
            var inner = caller.Source.Text[exprStart..exprEnd].Trim();
            // A quoted literal is accepted only while its closing quote is absent or last. Text
            // after the closing quote means more than one literal, so null is returned.
            if (inner.Length > 0 && inner[0] is '"' or '\'')
            {
                var closing = inner.IndexOf(inner[0], 1);
                if (closing >= 0 && closing != inner.Length - 1) return null;
                literal = true;
            }
            else
            {
                // After an optional `$` or `@`, only identifier characters and '-' are allowed.
                // Anything more complex gives up with null.
                if (inner.Length > 0 && inner[0] is '$' or '@') inner = inner[1..];
                if (inner.Any(ch => !Lexer.IsIdentChar(ch) && ch != '-')) return null;
            }
        }
        var replaceSpan = TextSpan.FromBounds(exprStart, exprEnd);
        // The typed prefix runs from the expression start to the cursor. Inside a literal its
        // opening quote is dropped before matching.
        var typed = caller.Source.Text[exprStart..cursor.Offset].TrimStart();
        if (literal && typed.Length > 0) typed = typed[1..];
        // A static list (an enum or a finite refinement) suppresses the null-free extras below: 0,
        // [], variables and commands.
        var staticList = EnumValuesOf(target, SplitType(field.ValueType).Name) != null
            || IsFiniteRefinement(target, field.ValueType);
        var fixedText = IsTextualChoice(target, field.ValueType);
        var items = new List<CompletionItem>();
        foreach (var suggestion in AcceptedValues(target, field.ValueType, typed))
        {
            // Inside a quoted literal, only textual values fit, so other kinds are skipped.
            if (!fixedText && literal) continue;
            if (!suggestion.Value.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) continue;
            var content = fixedText ? QuotedValue(suggestion.Value) : suggestion.Value;
            // Plain attribute text takes the raw textual value; an expression takes the quoted
            // form, closed when needed.
            var inserted = fixedText && !expression ? suggestion.Value : CloseIfNeeded(content);
            var span = replaceSpan;
            // Interpolation is needed when the insert contains the attribute's own quote
            // character, when a textual value has `{ } & < >`, or when a textual value goes into
            // an unquoted plain attribute.
            var mustInterpolate = attribute.Quote != '\0' && inserted.Contains(attribute.Quote) ||
                (fixedText && (suggestion.Value.IndexOfAny(['{', '}', '&', '<', '>']) >= 0
                    || (!expression && attribute.Quote == '\0')));
            if (mustInterpolate)
            {
                // The replacement widens to cover the surrounding quotes, and the value becomes
                // `{content}`. Example: `size="m"` choosing `<b>` turns into `size={'<b>'}`.
                var start = attrSpan.Start - (attribute.Quote != '\0' ? 1 : 0);
                var wrapped = attribute.Quote != '\0' && attrSpan.End < caller.Source.Text.Length
                    && caller.Source.Text[attrSpan.End] == attribute.Quote;
                span = TextSpan.FromBounds(start, attrSpan.End + (wrapped ? 1 : 0));
                inserted = "{" + content + "}";
            }
            items.Add(new CompletionItem
            {
                Label = suggestion.Value,
                Kind = CompletionKind.Value,
                InsertText = inserted,
                ReplaceSpan = span,
                Detail = suggestion.Detail ?? field.ValueType,
                Documentation = suggestion.Documentation,
                // A set in the declaration beats anything the producer knows to enumerate.
                SortText = "0" + suggestion.Value
            });
        }
        // Inside a literal, null, numbers and variables would not fit, so only the values are
        // offered.
        if (literal) return items;
        // Optional types also offer null while the typed text is still a prefix of it.
        if (field.ValueType.EndsWith('?') && "null".StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            items.Add(new CompletionItem { Label = "null", Kind = CompletionKind.Value, InsertText = CloseIfNeeded("null"), ReplaceSpan = replaceSpan });
        if (!staticList)
        {
            var targetType = TypeText.WithoutOptional(field.ValueType);
            // "0" is offered only while nothing, or just "0", has been typed.
            if (targetType is "int" or "float" or "number" && "0".StartsWith(typed, StringComparison.Ordinal))
                items.Add(new CompletionItem { Label = "0", Kind = CompletionKind.Value, Detail = field.ValueType, InsertText = CloseIfNeeded("0"), ReplaceSpan = replaceSpan });
            if ((TypeText.IsList(field.ValueType) || TypeText.WithoutOptional(field.ValueType) == "list")
                && typed.Length == 0)
                items.Add(new CompletionItem { Label = "[]", Kind = CompletionKind.Value, Detail = field.ValueType, InsertText = CloseIfNeeded("[]"), ReplaceSpan = replaceSpan });
            // In plain attribute text, typing that does not start with `$` or `@` is a literal
            // word, so variable and command suggestions stop here.
            if (!expression && typed.Length > 0 && typed[0] is not ('$' or '@')) return items;
            var inferred = new TypeInference(Catalog, caller).TypeNamed(field.ValueType, cursor.Offset);
            // Without a concrete inferred type, ranking variables by type would be meaningless, so
            // nothing more is added.
            if (inferred is null || inferred.Type == "any") return items;
            var locals = RankVariables(caller, cursor.Offset,
                VariableCompletions(caller, cursor.Offset, replaceSpan, true, false, false), field.ValueType, true);
            var commands = MatchingFieldCommands(caller, cursor.Offset, field.ValueType,
                CommandCompletions(caller, replaceSpan, true));
            // Suggestions whose extra edits include one with empty text, meaning a deletion, are
            // dropped. Every other suggestion is replayed over the attribute's expression span.
            foreach (var suggestion in locals.Concat(commands)
                .Where(suggestion => suggestion.AdditionalEdits == null
                    || suggestion.AdditionalEdits.All(edit => edit.NewText.Length > 0)))
            items.Add(new CompletionItem
            {
                Label = suggestion.Label,
                FilterText = suggestion.Label,
                Kind = suggestion.Kind,
                Detail = suggestion.Detail,
                Documentation = suggestion.Documentation,
                InsertText = CloseIfNeeded(suggestion.InsertText ?? suggestion.Label),
                IsSnippet = suggestion.IsSnippet,
                AdditionalEdits = suggestion.AdditionalEdits,
                ReplaceSpan = replaceSpan,
                SortText = suggestion.SortText,
                SuggestAgain = suggestion.SuggestAgain,
                ShowsSignature = suggestion.ShowsSignature
            });
        }
        return items;

        string CloseIfNeeded(string text) => needsClose ? text + "}" : text;
    }

    /// <summary>
    /// Gives null for an element the catalog does not know.
    /// </summary>
    private string ElementPackageOf(string element)
        => Catalog.GetElement(element)?.Package;

    /// <summary>
    /// The components visible at <paramref name="offset"/>: each upper-case type declaration in scope whose
    /// element is a top-level component, with every defining file parsed at most once.
    /// </summary>
    private IEnumerable<(string Name, MarkupElement Declaration)> ScriptComponents(DocumentAnalysis analysis, int offset)
    {
        // Only XML-syntax pages can instantiate components by tag.
        if (analysis.Markup.Syntax != SourceSyntax.Xml || analysis.Kind != DocumentKind.Page) yield break;
        var scope = analysis.ScopeAt(offset);
        var parsed = new Dictionary<string, MarkupDocument>(StringComparer.Ordinal);
        // Only upper-case type names count. Duplicates by name keep the first visible symbol.
        foreach (var symbol in scope.VisibleAt(offset).Where(s => s.IsTypeDeclaration && s.Name.Length > 0 && char.IsUpper(s.Name[0]))
            .GroupBy(s => s.Name).Select(g => g.First()))
        {
            var type = ComponentTypeOf(analysis, symbol, parsed);
            if (type != null) yield return (symbol.Name, type);
        }
    }

    /// <summary>
    /// The type element for <paramref name="symbol"/>'s component, reading its defining file when the
    /// symbol carries a path and caching the parse.
    /// </summary>
    private MarkupElement ComponentTypeOf(DocumentAnalysis analysis, Symbol symbol, Dictionary<string, MarkupDocument> parsed)
    {
        var targetMarkup = analysis.Markup;
        // A symbol without a source path is looked up in the current document's own markup.
        if (symbol.SourcePath != null && !parsed.TryGetValue(symbol.SourcePath, out targetMarkup))
        {
            var targetText = Files.ReadText(symbol.SourcePath);
            targetMarkup = targetText == null ? null
                : KScript.Syntax.Markup.MarkupParser.Parse(new SourceText(targetText), KScript.Syntax.Markup.MarkupParser.KindFromPath(symbol.SourcePath), symbol.SourcePath);
            // Unreadable files are cached as null too, so a missing file is not read again within
            // the same scan.
            parsed[symbol.SourcePath] = targetMarkup;
        }
        var type = targetMarkup == null ? null : ComponentScript.FindType(targetMarkup, symbol.Name);
        // The found type is returned only if its name attribute matches exactly after trimming and
        // it is not a nested declaration.
        return type != null && type.GetAttributeValue("name")?.Trim() == symbol.Name
            && !ComponentScript.IsNestedDeclaration(type) ? type : null;
    }
}
