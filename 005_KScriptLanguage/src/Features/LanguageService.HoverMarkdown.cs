using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Language.Formatting;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using TextSpan = KScript.Syntax.Text.TextSpan;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>The hover on a type name written where a type is expected: what TypeMarkdown says about it, with a docs link for a core or native type.</summary>
    private HoverResult? TypeNameHover(DocumentAnalysis analysis, int offset)
    {
        string text = analysis.Source.Text;
        int start = WordStart(text, offset), end = offset;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        // A word after $, @ or . is a variable, a command or a member, never a type name.
        if (start == end || start > 0 && (text[start - 1] == '$' || text[start - 1] == '@' || text[start - 1] == '.')) return null;

        // After a type annotation's colon (not `::`), or inside `type="…"`: the word names a type.
        int begin = start;
        while (begin > 0 && (text[begin - 1] == ' ' || text[begin - 1] == '\t')) begin--;
        // && binds tighter than ||. A colon counts when it sits right before the spaces, unless
        // another colon precedes it; a colon at offset 0 has nothing before it and counts.
        bool inAttribute = begin > 0 && text[begin - 1] == ':' && (begin <= 1 || text[begin - 2] != ':') || begin >= 6 && text.Substring(begin - 6, 6) == "type=\"";
        if (!inAttribute && analysis.Markup.Syntax == SourceSyntax.Code)
        {
            // In code, the `with` clause of a type or model declaration (an attribute without a name) names a type too.
            var element = analysis.Markup.FindElementAt(start);
            // The `with` clause is the attribute with an empty name span, and the word has to lie
            // inside it.
            if (element?.Name is "type" or "model" && element.GetAttribute("with") is { NameSpan.Length: 0 } withClause && withClause.Span.Contains(start)) inAttribute = true;
        }

        string word = text[start..end];
        // The docs link is added only for core or native types; DocsLink also records the word as
        // the docs search.
        string link = CoreTypes.ContainsKey(word) || NativeTypes.Get(word) is not null ? DocsLink(word) : string.Empty;
        if (inAttribute && TypeMarkdown(analysis, word) is { } markdown)
            return new HoverResult(markdown + link, TextSpan.FromBounds(start, end));
        return null;
    }

    /// <summary>What a hover on a built-in error's name says: the direct parent, and the HTTP status it carries.</summary>
    internal static string ErrorTypeMarkdown(string name)
    {
        var type = ErrorTypes.BuiltIn[name];
        string parent = type.Parent is null ? string.Empty : " extends " + type.Parent.Name;
        string status = type.Status is { } code ? $" Its HTTP status is {code}." : string.Empty;
        // Tag names in the description are set as code.
        string description = Regex.Replace(type.Description, "<([a-z]+)>", "`$1`");
        return $"```kscript-code\nerror {type.Name}{parent}\n```\nA built-in error type. {description}{status}";
    }

    /// <summary>What a type name means: the values of an enum, a native type's description, example, options and accepted values, or a core type's description.</summary>
    internal string? TypeMarkdown(DocumentAnalysis analysis, string name)
    {
        // An enum the document declares comes before a native or core type of the same name.
        if (EnumValuesOf(analysis, name) is { } values)
            return "```kscript-code\nenum " + name + "\n```\n\nOne of: " + string.Join(", ", values.Select(m => "`" + m + "`")) + ".";
        if (NativeTypes.Get(name) is { } native)
        {
            var text = new StringBuilder("```kscript-code\n" + name + "\n```\n\n" + native.Description);
            // Trim drops every leading and trailing single quote: "'abc'" shows as abc.
            text.Append("\n\nExample: `").Append(native.Example.Trim('\'')).Append('`');
            if (native.Options.Count > 0) text.Append("\n\nOptions: ").Append(string.Join(", ", native.Options.Select(o => "`" + o + "`")));
            var accepted = AcceptedValues(analysis, name, "");
            // Beyond 12 values the total is given and only the first 12 are listed: 20 values read
            // "Accepts 20 values, such as" followed by 12 values and ", ...".
            if (accepted.Count > 0)
                text.Append("\n\nAccepts ").Append(accepted.Count > 12 ? $"{accepted.Count} values, such as " : string.Empty)
                    .Append(string.Join(", ", accepted.Take(12).Select(v => "`" + v.Value + "`"))).Append(accepted.Count > 12 ? ", ..." : string.Empty)
                    .Append(". The editor suggests them where a ").Append(name).Append(" is expected.");
            return text.ToString();
        }
        return CoreTypes.TryGetValue(name, out var description) ? "```kscript-code\n" + name + "\n```\n\n" + description : null;
    }

    /// <summary>The command a dotted name means when its first part names a package an import gave its alias; null when it doesn't.</summary>
    private CallableInfo? PackageAliasCommand(DocumentAnalysis analysis, ExpressionRegion region, string name)
    {
        int dot = name.IndexOf('.');
        // Only the first dot splits the name: in "http.get.x" the alias is "http" and the command
        // looked up is "get.x". A leading dot or no dot gives null.
        if (dot <= 0 || analysis.RootScope?.Lookup(name[..dot], int.MaxValue, false) is not { Kind: SymbolKind.Import, Package: { } package }) return null;
        // The command must belong to the imported package, so a command with the same name from
        // another package is not taken.
        return Catalog.GetCommand(name[(dot + 1)..]) is { } member && member.Package == package ? member : null;
    }

    /// <summary>
    /// What a hover on a method call's name shows: a function the code defines, an extension method for the value's type, or a catalog method, with a sketch of the SQL a query sends.
    /// </summary>
    private HoverResult? MethodHover(DocumentAnalysis analysis, ExpressionRegion region, string name, ExprNode target, TextSpan nameSpan, MethodCallNode? call = null)
    {
        var type = InferAt(analysis, region, target);
        var definition = analysis.RootScope.Lookup(name, int.MaxValue, false);
        // A function the code defines wins over an extension method, which wins over a catalog
        // method.
        if (definition?.Kind == SymbolKind.Function) return new HoverResult(SymbolMarkdown(analysis, definition), region.Source.ToSource(nameSpan));
        if (analysis.ExtensionMethod(type, name) is { } extension) return new HoverResult(SymbolMarkdown(analysis, extension), region.Source.ToSource(nameSpan));
        // Only the first catalog match is shown.
        var command = Catalog.GetMethods(name, new TypeInference(Catalog, analysis).ReceiverType(name, type)).FirstOrDefault();
        if (command is null) return null;
        // The SQL sketch needs the call node and a query command; otherwise no preview is added.
        var sql = call is not null && command.Role == CallableRole.Sql ? QuerySql.Sketch(call, n => InferAt(analysis, region, n)) : null;
        var preview = sql is null ? string.Empty : "\n\nThe SQL, roughly (? are the values):\n```sql\n" + sql + "\n```";
        return new HoverResult(CallableMarkdown(command, type) + preview + HoverExtras(command, analysis), region.Source.ToSource(nameSpan));
    }

    /// <summary>The notice an element's, attribute's or value's <c>deprecated</c> note renders to in a hover or a completion; empty when there is no note.</summary>
    internal static string DeprecationLine(Deprecation? d, string subject)
    {
        if (d is null) return string.Empty;
        // This relies on Describe starting with the subject and " is deprecated."; only the rest
        // is kept. If Describe returns "<foo> is deprecated. Use <bar>.", the kept text is "Use
        // <bar>.".
        string description = d.Describe(subject)[(subject.Length + " is deprecated.".Length)..].Trim();
        return description.Length == 0 ? "**Deprecated.**\n\n" : "**Deprecated.** " + description + "\n\n";
    }

    /// <summary>The hover for an element: its description, its attributes or arguments, and an example.</summary>
    internal static string ElementMarkdown(ElementInfo e, bool code = false)
    {
        var lines = new StringBuilder();
        // In code mode, statement help for the name takes the place of the element's description.
        string? statementHelp = code ? CodeStatementHelp.For(e.Name) : null;
        lines.Append(code ? "**" + e.Name + "**" : "**<" + e.Name + ">**");
        if (e.Planned) lines.Append(" (KScript 2, planned: no package implements it yet)");
        lines.Append("\n\n").Append(DeprecationLine(e.Deprecated, code ? e.Name : "<" + e.Name + ">")).Append(statementHelp ?? TagsAsCode(e.Description, code));
        if (e.Package is not null && e.Package != "KScript.Core") lines.Append("\n\nFrom ").Append(e.Package).Append(e.Context == ElementContext.Page ? " (pages)." : ".");
        IReadOnlyList<AttributeInfo> attributes = code ? CodeStatementHelp.Options(e).ToList() : e.Attributes;
        if (attributes.Count > 0)
        {
            lines.Append(code ? "\n\n| Argument | |\n|---|---|\n" : "\n\n| Attribute | |\n|---|---|\n");
            foreach (var a in attributes)
                lines.Append("| ")
                    .Append(a.Deprecated is null ? "`" + a.Name + "`" : "~~`" + a.Name + "`~~").Append(a.Required ? " (required)" : string.Empty)
                    .Append(" | ")
                    .Append((DeprecationLine(a.Deprecated, a.Name).Trim() + " " + TagsAsCode(a.Description, code) + (a.For != 0 ? " For " + TypeOptions.Describe(a.For) + " only." : string.Empty)).Trim().Replace("|", "\\|").Replace("\n", " "))
                    .Append(" |\n");
        }
        // A page element's example is shown as HTML exactly as written, with no conversion.
        if (e.Context == ElementContext.Page && !string.IsNullOrWhiteSpace(e.Example)) lines.Append("\n\n```html\n").Append(e.Example.Trim()).Append("\n```");
        else if (ExampleBlock(e.Example, code) is { } block) lines.Append("\n\n").Append(block);
        return lines.ToString();
    }

    /// <summary>
    /// Results are cached by the trimmed example and the mode, null included, so one example can
    /// have a cached block for each mode.
    /// </summary>
    internal static string? ExampleBlock(string? example, bool code) => string.IsNullOrWhiteSpace(example) ? null : ExampleBlocks.GetOrAdd((example.Trim(), code), key =>
    {
        var (text, needsCodeMode) = key;
        bool isXml = text.StartsWith('<');
        // Page markup and stylesheets are shown as they are, whichever mode is asked for.
        if (isXml && IsPageMarkup(text)) return MarkdownFence.Wrap("html", text);
        if (!isXml && IsStylesheet(text)) return MarkdownFence.Wrap("kscript-css", text);
        string? statement = isXml
            ? needsCodeMode ? ExampleAsCode(text) : text
            : needsCodeMode ? Tidy(StatementLike(text) ? text : "echo " + text)
                            : "<echo>{ " + text.Replace("&", "&amp;").Replace("<", "&lt;") + " }</echo>";
        return statement is { } value ? MarkdownFence.Wrap(needsCodeMode ? CodeFence : MarkupFence, value) : null;
    });

    /// <summary>Whether an example is a statement rather than an expression, so it is shown as written instead of being echoed.</summary>
    private static bool StatementLike(string example) => example.Contains('\n') || example.StartsWith("echo ", StringComparison.Ordinal) || Regex.IsMatch(example, @"^\$?[A-Za-z_][\w.]*\s*=[^=]");

    /// <summary>
    /// Whether a markup example holds a tag that is unknown, isn't a script element, or is written under another
    /// name than the element's, so it is page markup and shown as HTML.
    /// </summary>
    private static bool IsPageMarkup(string xml) => Regex.Matches(xml, @"<([A-Za-z][\w.-]*)").Any(tag =>
    {
        // The element is looked up by its full name first, then by its bare name.
        var info = LanguageCatalog.Default.GetElement(tag.Groups[1].Value) ?? LanguageCatalog.Default.GetElement(ElementInfo.BareName(tag.Groups[1].Value));
        return info is null || !info.Context.HasFlag(ElementContext.Script) || !string.Equals(ElementInfo.BareName(info.Name), ElementInfo.BareName(tag.Groups[1].Value), StringComparison.Ordinal);
    });

    /// <summary>Whether a <c>style</c> block holds a stylesheet rather than KScript (a statement also has <c>.</c> and <c>:</c>, so the rule's <c>{…}</c> has to be there).</summary>
    private static bool IsStylesheet(string text) => Regex.IsMatch(text, @"^(@media\b|[.#:]?[A-Za-z][\w-]*(:[\w-]+)?\s*\{|:root\b)") && (text.Contains(';') || Regex.IsMatch(text, @"\{\s*@"));

    /// <summary>One example as a formatted code-mode statement, with any import it uses written in.</summary>
    private static string Tidy(string code)
    {
        var imported = new HashSet<string>(StringComparer.Ordinal);
        // Only KS3009 fixes that carry a change are applied. HashSet.Add returns false for a
        // repeat, so an import is written in once however many uses need it.
        string text = Fixer.Apply(code + "\n", "example.kscript", null, d => d.Code == "KS3009" && d.Fixes[0].Changes.Count > 0
            && imported.Add(d.Fixes[0].Changes[0].NewText.Trim())).Item1;
        // The lookahead skips imports already followed by a blank line: "import a\nimport b\necho
        // 1" becomes "import a\nimport b\n\necho 1".
        text = Regex.Replace(text, @"\A((?:import [^\n]*\n)+)(?=[^\n])", "$1\n"); // a blank line after the imports
        // When formatting gives no text, the unformatted text is used.
        return (CodeFormatter.Format(text).Text ?? text).Trim();
    }

    /// <summary>
    /// Sets the tag mentions outside a description's code spans (backticks) in code spans; in code mode as the name the tag has in code.
    /// </summary>
    internal static string TagsAsCode(string text, bool code)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Splitting on backticks puts the text outside code spans at the even indexes: "use `x` or
        // <y>" gives "use ", "x" and " or <y>", and only the first and last are changed.
        string[] spans = text.Split('`');
        // On the even parts, outside the code spans.
        for (int i = 0; i < spans.Length; i += 2) spans[i] = TagMention.Replace(spans[i], m => code ? "`" + m.Groups[2].Value + "`" : "`" + m.Value + "`");
        return string.Join("`", spans);
    }

    /// <summary>One markup example, as code-mode text; null when it doesn't parse or converts with warnings.</summary>
    internal static string? ExampleAsCode(string xml)
    {
        // The <kscript> root lets an example with several top-level elements parse as one
        // document.
        var document = MarkupParser.Parse("<kscript>\n" + xml + "\n</kscript>", DocumentKind.Script, true);
        // An example that doesn't parse isn't converted.
        if (document.Diagnostics.Count > 0) return null;
        var code = ScriptConverter.ToCode(document, null);
        // Any conversion warning drops the example, just as a parse diagnostic does.
        return code.Warnings.Count == 0 ? Tidy(code.Text) : null;
    }

    /// <summary>A callable's signatures, for the hover on it and its parameters: the labels with their types, then what the documentation has and where the command comes from.</summary>
    internal static string CallableMarkdown(CallableInfo c, TypeShape? receiver = null)
    {
        var text = new StringBuilder("```kscript-code\n");
        foreach (string label in c.Labels)
        {
            text.Append(label);
            // For a method with a known receiver, the return type is worked out from that
            // receiver; an `any` return type is not written.
            var returns = c.Kind == CallableKind.Method && receiver is not null ? TypeInference.MethodResult(c, receiver) : new TypeShape(c.ReturnType);
            if (returns.Type != "any") text.Append(": ").Append(returns.Display());
            text.Append('\n');
        }
        text.Append("```\n");
        if (c.Deprecated is not null) text.Append('\n').Append(DeprecationLine(c.Deprecated, c.Prefix + c.Name).TrimEnd());
        if (!string.IsNullOrEmpty(c.Description)) text.Append('\n').Append(c.Description);
        // A deprecated parameter that appears in several signatures gets one notice, taken from
        // its first occurrence.
        foreach (var parameter in c.Signatures.SelectMany(s => s.Parameters).Where(p => p.Deprecated is not null).GroupBy(p => p.Name).Select(g => g.First()))
            text.Append("\n\n").Append(DeprecationLine(parameter.Deprecated, "`" + parameter.Name + "`").TrimEnd());
        if (c.Kind == CallableKind.Method && c.ReceiverType != "any")
        {
            text.Append("\n\nA ").Append(c.ReceiverType).Append(" method");
            if (receiver is not null && receiver.Type != "any") text.Append("; this value is ").Append(receiver);
            text.Append('.');
        }

        // A planned command says so; one from a package other than the core names it.
        if (c.Planned) text.Append("\n\n_KScript 2, planned: no package implements it yet._");
        else if (c.Package is not null && c.Package != "KScript.Core") text.Append("\n\nFrom ").Append(c.Package).Append('.');
        return text.ToString();
    }

    /// <summary>Adds the example and docs link the reference carries.</summary>
    internal string HoverExtras(CallableInfo c, DocumentAnalysis analysis)
    {
        var text = new StringBuilder();
        if (ExampleBlock(c.Example, analysis.Markup.Syntax == SourceSyntax.Code) is { } example) text.Append("\n\n**Example**\n").Append(example);
        if (!c.Planned)
        {
            // The link searches the plain name; the search kept is the method's receiver-qualified or the command's @-prefixed name.
            text.Append(DocsLink(c.Name));
            // DocsLink has just recorded the plain name as the search; this line has to come after
            // it to replace that with the qualified form, such as `list->sort` for a method or
            // `@sort` for a command.
            docsSearch = c.Kind == CallableKind.Method ? c.ReceiverType + "->" + c.Name : "@" + c.Name;
        }
        return text.ToString();
    }

    /// <summary>The command: link that opens the host's local docs on this search, or nothing.</summary>
    internal string DocsLink(string search)
    {
        // The search is recorded even when no link is returned, and even when the caller then
        // discards the hover.
        docsSearch = search;
        // The argument is a JSON array holding the search, URI-escaped: `sort` becomes `["sort"]`,
        // which is written as `%5B%22sort%22%5D`.
        return DocsCommand is null || string.IsNullOrEmpty(search) ? string.Empty : "\n\n[Open docs](command:" + DocsCommand + "?" + Uri.EscapeDataString(new System.Text.Json.Nodes.JsonArray(System.Text.Json.Nodes.JsonValue.Create(search)).ToJsonString()) + ")";
    }

    /// <summary>The text a written argument is, shown much as it is written; long ones are left out, and a multi-line one too.</summary>
    private static string? ShortValue(string? written) => written is null || written.Length > 60 || written.Contains('\n') ? null : written;

    /// <summary>
    /// The file an imported symbol comes from: the import's <c>path</c> as it is written, or else the file name
    /// of the source its table came from; null for a symbol that wasn't imported.
    /// </summary>
    private static string? ImportedFrom(Symbol s)
    {
        if (s.Alias is not null)
        {
            // The import's own path, as it is written, when there is one; otherwise the file the table came from.
            string? path = s.Alias.DeclaringElement?.GetAttributeValue("path")?.Trim();
            // A path that is blank after trimming falls back to the source file's name, and null
            // when there is none.
            return !string.IsNullOrEmpty(path) ? path : s.Alias.SourcePath is null ? null : Path.GetFileName(s.Alias.SourcePath);
        }
        return null;
    }

    /// <summary>
    /// The hover for a declared symbol: a signature line, then its fields, docs, members, mask
    /// picture and where it comes from.
    /// </summary>
    internal string SymbolMarkdown(DocumentAnalysis analysis, Symbol s)
    {
        var text = new StringBuilder("```kscript-code\n");
        switch (s.Kind)
        {
            case SymbolKind.Function:
                text.Append(s.Signature);
                if (s.ReturnShape.Type != "any") text.Append(": ").Append(s.ReturnShape.Pretty("", 0));
                break;
            case SymbolKind.Import:
                text.Append("import ").Append(s.Name);
                break;
            case SymbolKind.Field:
                text.Append(s.FieldOf).Append('.').Append(s.Name);
                if (s.Shape.Type != "any") text.Append(": ").Append(s.Shape.Pretty("", 0));
                break;
            // The when clauses are tried in order, so an imported constant that is also a type
            // declaration is written as alias.name.
            case SymbolKind.Constant when s.Alias is not null:
                text.Append("const ").Append(s.Alias.Name).Append('.').Append(s.Name);
                if (s.Shape.Type != "any") text.Append(": ").Append(s.Shape.Pretty("", 0));
                if (ShortValue(s.ConstantText) is { } value) text.Append(" = ").Append(value); // a short written number or string, as in `const http.OK = 200`
                break;
            case SymbolKind.Constant when s.IsTypeDeclaration:
                text.Append(s.Shape.Kind == "model" ? s.Shape.Display() : s.Name);
                break;
            default:
                // Kinds not listed here are written as `let`.
                text.Append(s.Kind switch { SymbolKind.Constant => "const ", SymbolKind.Parameter => "param ", SymbolKind.LoopVariable => "loop ", SymbolKind.BuiltIn => "built-in ", SymbolKind.FrontMatter => "front matter ", _ => "let " }).Append('$').Append(s.Name);
                if (s.Shape.Type != "any") text.Append(": ").Append(s.Shape.Pretty("", 0));
                break;
        }
        text.Append("\n```");

        // A shape's fields are listed too, except for a plain map's.
        if (s.Shape.Fields.Count > 0 && s.Kind != SymbolKind.Import && (s.Shape.Type != "map" || s.Shape.Name is not null))
            text.Append("\n\nFields: ").Append(string.Join(", ", s.Shape.Fields.Values.Select(f => "`" + f.Name + (f.Shape.IsVague ? string.Empty : ": " + f.Shape.Display(1)) + "`")));

        // A symbol counts as imported only when it has an import source and its description begins
        // "Imported from ". Its doc and description are then left out, and the "Imported as" line
        // below names the source.
        bool imported = ImportedFrom(s) is { } && s.Description?.StartsWith("Imported from ", StringComparison.Ordinal) == true;
        // Only variables, constants and functions use the symbol's doc.
        var doc = imported || s.Kind is not (SymbolKind.Variable or SymbolKind.Constant or SymbolKind.Function) ? null : s.Doc;
        var links = DocLinks(analysis, s);
        // A function's docs are the declaration's @param, @returns and call shapes — and including its @throws
        // spells out every error a call can answer with.
        if (!imported && s.Kind == SymbolKind.Function && s.DocumentationWithErrors(true, links) is { Length: > 0 } functionDocs) text.Append("\n\n").Append(functionDocs);
        else if (doc is not null) text.Append("\n\n").Append(doc.ToMarkdown(true, null, links));
        else if (!string.IsNullOrEmpty(s.Description) && !imported) text.Append("\n\n").Append(s.Description);

        // A parameter's description lives on the enclosing <function>'s documentation, where its @param is.
        if (s.Kind == SymbolKind.Parameter && s.DeclaringElement is not null
            && analysis.Symbols.FirstOrDefault(f => f.Kind == SymbolKind.Function && ReferenceEquals(f.DeclaringElement, s.DeclaringElement))?.Doc?.ParamText(s.Name) is { Length: > 0 } param)
            text.Append("\n\n").Append(param);

        // An import's members are listed in two groups, functions and everything else.
        if (s.Kind == SymbolKind.Import && s.Members.Count > 0)
        {
            var functions = s.Members.Values.Where(m => m.Kind == SymbolKind.Function).Select(m => "`" + m.Name + "`").ToList();
            var names = s.Members.Values.Where(m => m.Kind != SymbolKind.Function).Select(m => "`" + m.Name + "`").ToList();
            if (functions.Count > 0) text.Append("\n\nFunctions: ").Append(string.Join(", ", functions));
            if (names.Count > 0) text.Append("\n\nConstants and types: ").Append(string.Join(", ", names));
        }

        if (MaskDeclaration.Read(analysis.TypeElement(s))?.Picture() is { } picture) text.Append("\n\n").Append(picture);

        if (ImportedFrom(s) is { } sourceFile)
            text.Append("\n\nImported as ").Append(s.Alias!.Name).Append(" from ").Append(sourceFile);
        if (s.ExtensionOf is not null) text.Append("\n\nAdded to ").Append(s.ExtensionOf).Append(" by `extend` in ").Append(s.SourcePath is null ? "this file" : Path.GetFileName(s.SourcePath)).Append('.');
        // Only symbols declared in this file get a line number; positions are zero-based, hence
        // the +1.
        if (s.Kind != SymbolKind.BuiltIn && s.DeclarationSpan.Length > 0 && s.SourcePath is null)
            text.Append("\n\nDeclared on line ").Append(analysis.Source.GetPosition(s.DeclarationSpan.Start).Line + 1).Append('.');

        return text.ToString();
    }

    /// <summary>The words that may follow a type declaration's name: the clauses it may carry, and the block's braces.</summary>
    private static List<CompletionItem>? TypeHeaderWords(DocumentAnalysis analysis, MarkupElement declaration, int offset)
    {
        string text = analysis.Source.Text;

        // Only in code, for a type without `extends` or `with`, right after its name, with nothing else
        // written on the line.
        if (declaration.Name != "type" || analysis.Markup.Syntax != SourceSyntax.Code
            || declaration.GetAttribute("extends") is not null || declaration.GetAttribute("with") is not null
            || declaration.GetAttribute("name") is not { Value: not null } nameAttribute) return null;

        int afterName = nameAttribute.Value.SourceSpan.End;
        // With no newline after the cursor, the line runs to the end of the text.
        int lineEnd = text.IndexOf('\n', offset);
        lineEnd = lineEnd < 0 ? text.Length : lineEnd;
        // The cursor has to be past the name, with only spaces or tabs between them and nothing
        // after it on the line: "type Point |" gets the words, "type Point x|" gets none.
        if (afterName >= offset || text[afterName..offset].Any(c => c is not '\t' and not ' ') || text[offset..lineEnd].Trim().Length > 0) return null;

        var anchor = new CompletionAnchor { offset = offset };
        return
        [
            Kw("extends", "extends ", "follow a contract, such as Mask or Component", "0", ref anchor),
            Kw("with", "with ", "made from another type: with [int]", "1", ref anchor),
            Kw("{", "{\n\t$0\n}", "the type's block: its fields and methods", "2", ref anchor),
        ];
    }
}
