using System.Text;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax.Grammar;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// Converts a script between its two forms: markup (.ks.xml) and code (.kscript). Both parse into
/// the same element tree, so each direction writes that tree out in the other form.
/// </summary>
public static class ScriptConverter
{
    /// <summary>The path a script converts to: a.ks.xml and a.kscript name each other.</summary>
    public static string ConvertedPath(string path)
    {
        if (path.EndsWith(".ks.xml", StringComparison.OrdinalIgnoreCase)) return path[..^".ks.xml".Length] + ".kscript";
        if (path.EndsWith(".kscript", StringComparison.OrdinalIgnoreCase)) return path[..^".kscript".Length] + ".ks.xml";
        return path;
    }

    /// <summary>Whether text reads back the same between single quotes: no quote, backslash or line break.</summary>
    public static bool CanSingleQuote(string text) => text.IndexOfAny(['\'', '\\', '\n', '\r']) < 0;

    /// <summary>Text written as a code string: single-quoted where it can be, else double-quoted with
    /// escapes (a line break stays as it is: a double-quoted string reads it back, and has no \n escape).</summary>
    public static string Quote(string text) => CanSingleQuote(text) ? "'" + text + "'" : Str(text);

    private static string Str(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>Splits a list on its commas outside brackets and quotes.</summary>
    public static List<string> SplitTopLevel(string text)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        char quote = '\0';
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0') { if (c == '\\') i++; else if (c == quote) quote = '\0'; continue; }
            if (c is '"' or '\'') quote = c;
            else if (c is '(' or '[' or '{' or '<') depth++;
            else if (c is ')' or ']' or '}' or '>' && depth > 0 && !(c == '>' && i > 0 && text[i - 1] == '=')) depth--;
            else if (c == ',' && depth == 0) { parts.Add(text[start..i]); start = i + 1; }
        }
        if (start < text.Length || parts.Count > 0) parts.Add(text[start..]);
        return parts;
    }

    /// <summary>The document in markup form. importFor rewrites each import's path.</summary>
    public static ConversionResult ToXml(MarkupDocument document, Func<string, string?>? importFor = null,
        Func<string, string, bool>? isNameList = null, object? options = null)
    {
        var writer = new Writer(importFor, isNameList);
        var roots = document.Children.Where(n => n is not MarkupText t || !t.IsWhitespace).ToList();
        // A package's one element after its import alone is written <KScript.Name>, which brings the package in itself.
        var top = roots is [MarkupElement { Name: "kscript", Attributes.Count: 0 } k] ? k.Children.Where(n => n is not MarkupText t || !t.IsWhitespace).ToList() : roots;
        var elements = top.OfType<MarkupElement>().ToList();
        var package = elements is [{ Name: "import", Attributes.Count: 1 } import, _] ? PackageRegistry.Normalise(import.GetAttributeValue("package") ?? "") : null;
        var main = package is not null && elements[1].Name == ElementInfo.BareName(elements[1].Name)
            && PackageRegistry.Default.FindElement(elements[1].Name).FirstOrDefault()?.Name == package ? elements[1] : null;
        if (main is not null) { roots = top; roots.Remove(elements[0]); writer.Imported.Add(package!); }
        var wrap = main is null && !(roots.Count == 1 && roots[0] is MarkupElement { Name: "kscript" });
        if (wrap) writer.Out.Append("<kscript>\n");
        foreach (var node in roots) writer.Xml(node, wrap ? 1 : 0, node == main ? "KScript." + main.Name : null);
        if (wrap) writer.Out.Append("</kscript>\n");
        writer.Result.Text = writer.Out.ToString();
        return writer.Result;
    }

    /// <summary>The document in code form. importFor rewrites each import's path. An element with no
    /// statement of its own is written in the general form name(attribute: value) "text" { ... }.</summary>
    public static ConversionResult ToCode(MarkupDocument document, Func<string, string?>? importFor = null,
        Func<string, string, bool>? isNameList = null)
    {
        var writer = new Writer(importFor, isNameList);
        IEnumerable<MarkupNode> roots = document.Children;
        if (document.RootElements.ToList() is [{ Name: "kscript" } root]) roots = root.Children;
        writer.Body(roots, 0);
        // A package markup names on an element is imported in code, which names it only there.
        writer.Result.Text = string.Concat(writer.Packages.Except(writer.Imported).Select(p => "import " + p + "\n")) + writer.Out;
        return writer.Result;
    }

    /// <summary>Declarations whose '///' documentation the code form reads into a description.</summary>
    private static readonly HashSet<string> Documented = ["fn", "type", "model", "event", "enum", "error", "job", "policy",
        "listener", "extend", "const", "let", "field", "construct"];

    /// <summary>Dispatched words that still read as a general element when '(' follows them straight away.</summary>
    private static readonly HashSet<string> GenericToo = ["set", "var", "let", "wait", "override", "extend", "type", "model",
        "enum", "error", "job", "event", "listener", "policy", "function", "def", "func"];

    private sealed class Writer(Func<string, string?>? importFor, Func<string, string, bool>? isNameList)
    {
        public readonly StringBuilder Out = new();
        public readonly ConversionResult Result = new();
        public readonly SortedSet<string> Packages = new(), Imported = new();
        private readonly Dictionary<string, ElementInfo?> infos = new();
        private readonly HashSet<(MarkupElement?, string)> declared = new();

        private ElementInfo? Info(string name)
        {
            var bare = ElementInfo.BareName(name);
            if (infos.TryGetValue(bare, out var known)) return known;
            // Where several packages hold the name, one the script imports wins, then Core.
            try
            {
                known = PackageRegistry.Default.FindElement(bare)
                    .OrderBy(p => Imported.Contains(p.Name, StringComparer.OrdinalIgnoreCase) ? 0 : p.Name == "KScript.Core" ? 1 : 2)
                    .Select(p => p.Elements[bare].Info).FirstOrDefault();
            }
            catch (Exception) { known = null; }
            return infos[bare] = known;
        }

        private bool NameList(MarkupElement e, string attribute)
            => isNameList?.Invoke(e.Name, attribute) ?? Info(e.Name)?.GetAttribute(attribute)?.IsNameList == true;

        private string? Import(MarkupElement e, string? path)
            => path is not null && e.Name == "import" && importFor is not null ? importFor(path) ?? path : path;

        private static string Indent(int depth) => new(' ', depth * 4);

        private static bool IsBlankLine(MarkupNode n) => n is MarkupText t && t.IsWhitespace && t.Value.Count(c => c == '\n') > 1;

        // ---- markup ----

        public void Xml(MarkupNode node, int depth, string? written = null)
        {
            // Markup steps in two spaces a level, as its examples and RouteMaker's XML routes do.
            var indent = new string(' ', depth * 2);
            switch (node)
            {
                case MarkupComment c:
                    Out.Append(indent).Append("<!-- ").Append(c.Text.Trim().Replace("-->", "-- >")).Append(" -->\n");
                    return;
                case MarkupText t when t.IsWhitespace:
                    if (IsBlankLine(t)) Out.Append('\n');
                    return;
                case MarkupText t:
                    Out.Append(indent).Append(Escape(t.Value.Trim(), false)).Append('\n');
                    return;
                case not MarkupElement:
                    return;
            }
            var e = (MarkupElement)node;
            if (e.Name == "import" && e.GetAttributeValue("package") is { } imported) Imported.Add(PackageRegistry.Normalise(imported));
            // A plain '$x = value' declares $x the first time in its block in code; markup says so with <let>, and <set> after.
            if (e.Name == "do" && e.SingleText?.Value.Trim() is { } statement && !statement.Contains(';')
                && System.Text.RegularExpressions.Regex.Match(statement, @"^\$(\w+)\s*=(?!=)\s*(.+)$", System.Text.RegularExpressions.RegexOptions.Singleline) is { Success: true } m)
            {
                var name = m.Groups[1].Value;
                var known = e.Ancestors().Prepend(e.Parent).Any(scope => declared.Contains((scope, name)));
                if (!known) declared.Add((e.Parent, name));
                Out.Append(indent).Append(known ? "<set" : "<let").Append(" name=\"").Append(name).Append("\" value=\"")
                    .Append(Escape(m.Groups[2].Value.Trim(), true)).Append("\" />\n");
                return;
            }
            if (e.FunctionBlocks.Count > 0)
                Result.Warnings.Add($"<{e.Name}> holds a fn(...) {{ }} block, which markup does not read: write fn(x) => value, or a <fn> passed as @name.");
            // Arguments written in code are first brought to the form markup holds.
            CodeArguments.Normalise(e, Info(e.Name));
            Out.Append(indent).Append('<').Append(written ?? e.Name);
            foreach (var a in e.Attributes)
            {
                Out.Append(' ').Append(a.Name);
                var value = a.Name == "path" ? Import(e, a.ValueText) : a.ValueText;
                if (value is null) continue;
                if (NameList(e, a.Name) && global::KScript.Metadata.NameList.IsArray(value) && SplitTopLevel(value.Trim()[1..^1]).Count > 1)
                    value = value.Trim()[1..^1].Trim();
                var quote = value.Contains('"') && !value.Contains('\'') ? '\'' : '"';
                Out.Append('=').Append(quote).Append(quote == '"' ? Escape(value, true) : Escape(value, false)).Append(quote);
            }
            // Function blocks are read out of an expression's own text, so only the children are written.
            var children = e.Children.Where(n => n is not MarkupText t || !t.IsWhitespace || IsBlankLine(t)).ToList();
            while (children.Count > 0 && children[^1] is MarkupText { IsWhitespace: true }) children.RemoveAt(children.Count - 1);
            while (children.Count > 0 && children[0] is MarkupText { IsWhitespace: true }) children.RemoveAt(0);
            if (children.Count == 0) { Out.Append(" />\n"); return; }
            Out.Append('>');
            var rest = children;
            // Markup lays its text out afresh, so text with outer spaces or indented lines is echoed as a value.
            if (children is [MarkupText laid] && laid.Value != ElementText.Tidy(laid.Value) && Info(e.Name)?.Content == ContentKind.Template)
            {
                if (e.Name == "echo" && e.GetAttribute("value") is null)
                {
                    Out.Length--;
                    Out.Append(" value=\"").Append(Escape(Str(laid.Value), true)).Append("\" />\n");
                    return;
                }
                Result.Warnings.Add($"The text of <{e.Name}> loses its outer spaces and indentation in markup.");
            }
            if (children[0] is MarkupText first)
            {
                Out.Append(Escape(children.Count == 1 ? first.Value : first.Value.Trim(), false));
                rest = children.Skip(1).ToList();
            }
            if (rest.Count > 0)
            {
                Out.Append('\n');
                foreach (var child in rest) Xml(child, depth + 1);
                Out.Append(indent);
            }
            Out.Append("</").Append(written ?? e.Name).Append(">\n");
        }

        // ---- code ----

        public void Body(IEnumerable<MarkupNode> nodes, int depth)
        {
            var list = nodes.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                // Blank lines keep their place, but not at the start or end of a body.
                if (list[i] is MarkupText { IsWhitespace: true } t)
                {
                    if (IsBlankLine(t) && i > 0 && list.Skip(i + 1).Any(n => n is not MarkupText { IsWhitespace: true })) Out.Append('\n');
                    continue;
                }
                Code(list[i], depth);
            }
        }

        private void Block(MarkupElement e, IEnumerable<MarkupNode> body, int depth)
        {
            var nodes = body.Where(n => n is not MarkupText t || !t.IsWhitespace || IsBlankLine(t)).ToList();
            if (!nodes.Any(n => n is not MarkupText { IsWhitespace: true })) { Out.Append(" {}\n"); return; }
            Out.Append(" {\n");
            Body(nodes, depth + 1);
            Out.Append(Indent(depth)).Append("}\n");
        }

        /// <summary>elif, else, catch and finally go on after the } before them.</summary>
        private void After(int depth)
        {
            if (Out.Length >= 2 && Out[^1] == '\n' && Out[^2] == '}') Out[^1] = ' ';
            else Out.Append(Indent(depth));
        }

        /// <summary>An element's text as a code string, laid out as markup lays out its text.</summary>
        private static string Content(string text) => Str(SpelledText(ElementText.Tidy(text)));

        /// <summary>Text as a code string: between single quotes where it holds nothing a template reads.</summary>
        private static string Text(string text)
            => CanSingleQuote(text) && text.IndexOfAny(['{', '}', '$']) < 0 ? Quote(text) : Content(text);

        /// <summary>Code in the spelling a .kscript file reads: comparisons as symbols, names set with $,
        /// values in quoted text between braces. Code that does not parse stays as it is.</summary>
        private static string Spelled(string code, bool statements = false)
        {
            var parsed = statements ? ExpressionParser.ParseStatements(code) : ExpressionParser.ParseExpression(code);
            return (parsed.Success ? Apply(code, OldSpellings.InExpression(parsed.Nodes, code, true)) : code).Trim();
        }

        private static string SpelledText(string text)
        {
            var template = TemplateParser.Parse(text, true);
            return template.Errors.Any() ? text : Apply(text, OldSpellings.InQuotedTemplate(template, text)
                .Concat(OldSpellings.InExpression(template.Expressions.Select(s => s.Node!), text, true)));
        }

        private static string Apply(string text, IEnumerable<OldSpelling> spellings)
        {
            var built = new StringBuilder(text);
            var before = int.MaxValue;
            foreach (var change in spellings.Where(o => o.Fix is not null).SelectMany(o => o.Fix!.Changes).OrderByDescending(c => c.Span.Start))
            {
                if (change.Span.End > before) continue;
                built.Remove(change.Span.Start, change.Span.Length).Insert(change.Span.Start, change.NewText);
                before = change.Span.Start;
            }
            return built.ToString();
        }

        private void Doc(string? description, int depth)
        {
            if (description is null) return;
            foreach (var line in description.Split('\n')) Out.Append(Indent(depth)).Append(("/// " + line).TrimEnd()).Append('\n');
        }

        private void Code(MarkupNode node, int depth)
        {
            var indent = Indent(depth);
            switch (node)
            {
                case MarkupComment { IsDoc: true } d:
                    Doc(d.DocText, depth);
                    return;
                case MarkupComment { IsBlock: true } b:
                    Out.Append(indent).Append("/* ").Append(b.Text.Trim().Replace("*/", "* /")).Append(" */\n");
                    return;
                case MarkupComment c:
                    foreach (var line in c.Text.Trim().Split('\n')) Out.Append(indent).Append(("// " + line.Trim()).TrimEnd()).Append('\n');
                    return;
                case MarkupText t when !t.IsWhitespace:
                    Out.Append(indent).Append("echo ").Append(Content(t.Value.Trim())).Append('\n');
                    return;
                case not MarkupElement:
                    return;
            }
            var e = (MarkupElement)node;
            string? A(string name) => e.GetAttributeValue(name);
            var body = e.Children.Where(n => n is not MarkupText t || !t.IsWhitespace).ToList();
            if (Documented.Contains(e.Name)) Doc(A("description"), depth);
            if (e.Name is "elif" or "else" or "catch" or "finally") After(depth);
            else Out.Append(indent);
            if (Statement(e, body, depth))
            {
                // A declaration writes every attribute (options in brackets), and '///' writes a description.
                if (e.Name is not ("type" or "model" or "event" or "error" or "job") && Info(e.Name) is { } info
                    && e.Attributes.FirstOrDefault(a => info.GetAttribute(a.Name) is null && !(a.Name == "description" && Documented.Contains(e.Name))) is { } stray)
                    Result.Warnings.Add($"<{e.Name}> takes no {stray.Name}, so its code form leaves it out.");
                return;
            }
            if (CodeParser.DispatchedWords.Contains(e.Name) && !GenericToo.Contains(e.Name))
                Result.Warnings.Add($"<{e.Name}> lacks what its statement needs, so it has no code form; it was written as name(...), which reads differently.");
            Generic(e, e.Attributes, body, depth);
        }

        /// <summary>Writes an element in its own statement form; false when it has none.</summary>
        private bool Statement(MarkupElement e, List<MarkupNode> body, int depth)
        {
            string? A(string name) => e.GetAttributeValue(name);
            var handlers = e.Name is "try" or "fn" or "type" or "model" or "event"
                ? body.SkipWhile(n => n is not MarkupElement { Name: "catch" or "finally" }).ToList() : [];
            var inner = body.Take(body.Count - handlers.Count).ToList();
            void Line(string text) => Out.Append(text).Append('\n');
            void Then(string head) { Out.Append(head); Block(e, inner, depth); foreach (var h in handlers) Code(h, depth); }
            switch (e.Name)
            {
                case "do" when body is [MarkupText expression]:
                    Line(Spelled(expression.Value, statements: true));
                    return true;
                case "echo" when body.Count == 0 || body is [MarkupText]:
                    Out.Append("echo");
                    var echoArgs = e.Attributes.Where(a => a.Name != "value").ToList();
                    if (echoArgs.Count > 0) Out.Append('(').Append(Arguments(e, echoArgs)).Append(')');
                    if (A("value") is { } value) Out.Append(' ').Append(Spelled(value));
                    else if (body is [MarkupText text]) Out.Append(' ').Append(Content(text.Value));
                    Line("");
                    return true;
                // A value markup holds as content, or a whole assignment there, is written as code reads it.
                case "let" or "set" or "const" when e.Attributes.All(a => a.Name is "name" or "type" or "value" or "description" or "const" or "op") && (body.Count == 0 || body is [MarkupText]):
                    var content = body is [MarkupText held] ? held.Value : null;
                    if (A("name") is not { } name)
                    {
                        if (e.Name == "const" || content is null || e.Attributes.Count > 0) return false;
                        Line(Spelled(content, statements: true));
                        return true;
                    }
                    Out.Append(e.Name == "const" || A("const") is "yes" or "true" ? "const $" : "$").Append(name.TrimStart('$'));
                    if (A("type") is { } type) Out.Append(": ").Append(type);
                    Line(" " + (A("op") ?? "=") + " " + ((A("value") ?? content) is { } initial ? Spelled(initial) : "null"));
                    return true;
                case "import":
                    var path = Import(e, A("path"));
                    Out.Append("import ");
                    if (A("names") is { } names && path is not null) Out.Append(names).Append(" from ").Append(Str(path));
                    else if (path is not null) Out.Append(Str(path));
                    else if (A("package") is { } package) { Out.Append(package); Imported.Add(PackageRegistry.Normalise(package)); }
                    else return false;
                    if (A("as") is { } alias) Out.Append(" as ").Append(alias);
                    Line("");
                    return true;
                case "if" or "elif" or "while" when A("test") is { } test:
                    Then(e.Name + " " + Spelled(test));
                    return true;
                case "guard" when A("test") is { } test:
                    Then("guard " + Spelled(test) + " else");
                    return true;
                case "else" or "try" or "finally":
                    Then(e.Name);
                    return true;
                case "for" when A("each") is { } each && A("in") is { } source:
                    Then("for " + each + (A("at") is { } at ? " at " + at : "") + " in " + Spelled(source));
                    return true;
                case "match" when A("value") is { } matched:
                    Out.Append("match ").Append(Spelled(matched)).Append(" {\n");
                    foreach (var arm in body)
                    {
                        if (arm is not MarkupElement { Name: "case" or "default" } a) { Code(arm, depth + 1); continue; }
                        var pattern = a.Name == "default" ? "_" : a.GetAttributeValue("is") ?? "_";
                        if (a.GetAttributeValue("when") is { } when) pattern += " when " + Spelled(when);
                        Out.Append(Indent(depth + 1)).Append(pattern).Append(" =>");
                        Block(a, a.Children, depth + 1);
                    }
                    Line(Indent(depth) + "}");
                    return true;
                case "catch":
                    var catchArgs = e.Attributes.Where(a => a.Name is not ("type" or "as" or "when")).ToList();
                    Out.Append("catch");
                    if (catchArgs.Count > 0) Out.Append('(').Append(Arguments(e, catchArgs)).Append(')');
                    if (A("type") is { } errors) Out.Append(' ').Append(errors).Append(A("as") is { } named ? " as " + named : "");
                    else if (A("as") is { } bare) Out.Append(' ').Append(bare);
                    if (A("when") is { } guardTest) Out.Append(" when ").Append(Spelled(guardTest));
                    Block(e, body, depth);
                    return true;
                case "return" or "exit" when body.Count == 0:
                    Line(e.Name + (A(e.Name == "exit" ? "code" : "value") is { } returned ? " " + Spelled(returned) : ""));
                    return true;
                case "wait" when e.Attributes is [{ Name: "duration", ValueText: { } duration }] && body.Count == 0:
                    Line("wait(" + Spelled(duration) + ")");
                    return true;
                case "throw" when e.Attributes.All(a => a.Name is "value" or "type" or "message") && (body.Count == 0 || body is [MarkupText]):
                    Out.Append("throw");
                    if (A("value") is { } thrown) Out.Append(' ').Append(Spelled(thrown));
                    else if (A("type") is { } kind) Out.Append(' ').Append(kind);
                    // The message markup gives as an attribute is the text of the code form.
                    if (A("value") is null && (A("message") ?? (body is [MarkupText told] ? told.Value : null)) is { } message)
                        Out.Append(' ').Append(Content(message));
                    Line("");
                    return true;
                case "break" or "continue" or "strict" when e.Attributes.Count == 0:
                    Out.Append(e.Name);
                    if (body.Count > 0) Block(e, body, depth); else Line("");
                    return true;
                case "fn" when A("name") is { } fnName:
                    if (A("private") is not null) Out.Append("private ");
                    if (A("override") is not null) Out.Append("override ");
                    Out.Append("fn ").Append(fnName).Append(A("optional") is not null ? "?" : "");
                    if (A("generics") is { } generics) Out.Append('<').Append(generics).Append('>');
                    Out.Append('(').Append(A("params") ?? A("surface") ?? "").Append(')');
                    if (A("returns") is { } returns) Out.Append(": ").Append(returns);
                    if (A("signature") is not null) { Line(";"); return true; }
                    if (A("value") is { } arrow) { Line(" => " + Spelled(arrow)); foreach (var h in handlers) Code(h, depth); return true; }
                    Then("");
                    return true;
                case "extend" when A("type") is { } extended:
                    Then("extend " + extended);
                    return true;
                case "policy" or "listener" when A("for") is { } target:
                    Then(e.Name + " for " + target);
                    return true;
                case "enum" when A("name") is { } enumName && body.Count == 0:
                    Line("enum " + enumName + " { " + A("values") + " }");
                    return true;
                case "type" or "model" or "event" or "error" or "job" when A("name") is { } typeName:
                    Declaration(e, typeName, inner, handlers, depth);
                    return true;
                case "construct":
                    var fields = inner.Where(n => n is MarkupElement { Name: "field" }).ToList();
                    Out.Append("construct({ ");
                    var at0 = Out.Length;
                    foreach (MarkupElement f in fields) { if (Out.Length > at0) Out.Append(", "); Out.Append(Field(f)); }
                    Out.Append(" })");
                    var steps = inner.Except(fields).ToList();
                    if (steps.Any(n => n is MarkupElement)) Block(e, steps, depth); else Line("");
                    return true;
                case "field" when A("name") is not null && body.Count == 0:
                    Line(Field(e));
                    return true;
                case "validate" when A("test") is { } check:
                    Out.Append("validate: ").Append(Spelled(check));
                    if (A("message") is { } said) Out.Append(", ").Append(Quoted(said));
                    Line("");
                    return true;
                case "normalize" or "value" when A("value") is { } rule:
                    Line(e.Name + ": " + Spelled(rule));
                    return true;
            }
            return false;
        }

        /// <summary>A type, model, event, error or job: its header, options, rules, members and handlers.</summary>
        private void Declaration(MarkupElement e, string name, List<MarkupNode> inner, List<MarkupNode> handlers, int depth)
        {
            // A model's settings go with its options, in brackets.
            bool IsRule(string a) => Lexicon.TypeRuleWords.Contains(a);
            var header = new HashSet<string> { "name", "with", "extends", "description", "private" };
            var options = e.Attributes.Where(a => !header.Contains(a.Name) && !IsRule(a.Name)).ToList();
            Out.Append(e.Name).Append(' ').Append(name);
            if (options.Count > 0) Out.Append('(').Append(Arguments(e, options)).Append(')');
            if (e.GetAttributeValue("with") is { } with) Out.Append(e.Name == "model" ? " with " + with : " with [" + with + "]");
            if (e.GetAttributeValue("extends") is { } extends) Out.Append(" extends ").Append(extends);
            var rules = e.Attributes.Where(a => IsRule(a.Name) && a.ValueText is not null).ToList();
            if (rules.Count == 0 && !inner.Any(n => n is not MarkupText)) Out.Append('\n');
            else
            {
                Out.Append(" {\n");
                foreach (var r in rules) Out.Append(Indent(depth + 1)).Append(Rule(r.Name, r.ValueText!)).Append('\n');
                Body(inner, depth + 1);
                Out.Append(Indent(depth)).Append("}\n");
            }
            foreach (var h in handlers) Code(h, depth);
        }

        private static string Rule(string rule, string value) => rule switch
        {
            "factory" when value.StartsWith("fn(", StringComparison.Ordinal) => "factory" + value[2..],
            "pattern" when !value.StartsWith('/') => "pattern: " + Quoted(value),
            "min" or "max" when value.IndexOfAny([' ', ',', '\'', '"']) >= 0 => rule + ": " + Quoted(value),
            _ => rule + ": " + value.Trim(),
        };

        /// <summary>Text read back between quotes as written: the quote that the text does not hold.</summary>
        private static string Quoted(string text) => text.Contains('\'') ? "\"" + text + "\"" : "'" + text + "'";

        private static string Field(MarkupElement f)
        {
            string? A(string name) => f.GetAttributeValue(name);
            var line = new StringBuilder(A("private") is not null ? "private " : "").Append(A("name"))
                .Append(A("optional") is "yes" or "true" && A("name")?.EndsWith('?') == false ? "?" : "");
            // Rules markup gives a field go with its type in code: name: string(min: 3).
            var rules = f.Attributes.Where(a => Lexicon.TypeRuleAttributes.Contains(a.Name)).Select(a => a.Name + ": " + a.ValueText).ToList();
            if (A("type") is { } type) line.Append(": ").Append(type).Append(rules.Count > 0 ? "(" + string.Join(", ", rules) + ")" : "");
            if (A("from") is { } from) line.Append(" from ").Append(from.All(c => char.IsLetterOrDigit(c) || c is '_' or '.') ? from : Str(from));
            if (A("default") is { } initial) line.Append(" = ").Append(Spelled(initial));
            if (A("value") is { } computed) line.Append(" => ").Append(Spelled(computed));
            return line.ToString();
        }

        private void Generic(MarkupElement e, IEnumerable<MarkupAttribute> attributes, List<MarkupNode> body, int depth)
        {
            var bare = ElementInfo.BareName(e.Name);
            if (bare != e.Name && Info(bare) is { Package: { } package }) Packages.Add(package);
            Out.Append(bare);
            var list = attributes.ToList();
            if (list.Count > 0) Out.Append('(').Append(Arguments(e, list)).Append(')');
            if (body.FirstOrDefault() is MarkupText text)
            {
                // Text an element reads as code keeps the code's spelling rather than a template's.
                var code = Info(e.Name)?.Content;
                Out.Append(' ').Append(code is ContentKind.Code or ContentKind.Statements or ContentKind.Expression
                    ? Str(Spelled(text.Value, statements: code != ContentKind.Expression))
                    : Content(text.Value));
                body = body.Skip(1).ToList();
            }
            if (body.OfType<MarkupText>().Any(t => !t.IsWhitespace))
                Result.Warnings.Add($"<{e.Name}> mixes text and elements; in code only text that comes first can stay with it.");
            if (body.Count == 0) Out.Append('\n');
            else Block(e, body, depth);
        }

        /// <summary>Attributes as code arguments, each written the way the element's argument of that kind reads.</summary>
        private string Arguments(MarkupElement e, List<MarkupAttribute> attributes)
        {
            var positional = CodeArguments.Positional(e.Name);
            var ordered = attributes.OrderBy(a => a.Name == positional ? 0 : 1).ToList();
            return string.Join(", ", ordered.Select((a, i) =>
            {
                var value = Argument(e, a);
                return value is null ? a.Name : i == 0 && a.Name == positional ? value : a.Name + ": " + value;
            }));
        }

        private string? Argument(MarkupElement e, MarkupAttribute a)
        {
            var value = a.ValueText;
            if (value is null || value == "yes") return null;
            // An argument still as code wrote it goes back the same way.
            if (a.IsArgument && !a.Normalised) return a.Quote == '"' ? Str(value) : value;
            var meta = Info(e.Name)?.GetAttribute(a.Name);
            var kind = meta?.Kind ?? AttributeKind.Template;
            if (CodeArguments.TakesFunctions(ElementInfo.BareName(e.Name), meta)) return CodeArguments.FunctionNames(value, true);
            if (NameList(e, a.Name))
            {
                // Text and path names are each quoted; other names stand bare.
                var names = global::KScript.Metadata.NameList.Names(value)
                    .Select(n => kind is AttributeKind.Template or AttributeKind.Path && !n.StartsWith('$') ? Quote(n) : n).ToList();
                return names.Count == 1 && !global::KScript.Metadata.NameList.IsArray(value) ? names[0] : "[" + string.Join(", ", names) + "]";
            }
            if (kind == AttributeKind.Expression || kind == AttributeKind.Bool && (value.TrimStart().StartsWith('{') || CodeArguments.IsBoolWord(value.Trim())))
                return value.Trim().Length > 0 ? Spelled(value) : "\"\"";
            if (kind == AttributeKind.Statements) return "{ " + Spelled(value, statements: true) + " }";
            if (CodeArguments.IsList(kind)) return "[" + value.Trim() + "]";
            // A choice or a name stands bare; other text goes in quotes, which keep it exactly.
            var plain = value.Length > 0 && char.IsLetter(value[0]) && value.All(c => char.IsLetterOrDigit(c) || c is '_' or '.');
            if (plain && (!CodeArguments.IsText(kind) || meta?.IsName == true || meta?.Options.Contains(value) == true)) return value;
            // Text other than a template keeps a bracketed list as written, so it stays a list.
            if (kind != AttributeKind.Template && value.Trim() is ['[', .., ']'] list) return list;
            return CodeArguments.IsText(kind) ? Text(value) : Str(value);
        }
    }

    private static string Escape(string text, bool attribute)
    {
        var escaped = text.Replace("&", "&amp;").Replace("<", "&lt;");
        return attribute ? escaped.Replace("\"", "&quot;") : escaped;
    }
}
