using System.Text;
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

    /// <summary>Text written as a code string: single-quoted where it can be, else double-quoted with escapes.</summary>
    public static string Quote(string text) => CanSingleQuote(text)
        ? "'" + text + "'"
        : "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";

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
        var result = new ConversionResult();
        var sb = new StringBuilder();
        var roots = document.Children.Where(n => n is not MarkupText t || !t.IsWhitespace).ToList();
        var wrap = !(roots.Count == 1 && roots[0] is MarkupElement { Name: "kscript" });
        if (wrap) sb.Append("<kscript>\n");
        foreach (var node in roots) WriteXml(sb, node, wrap ? 1 : 0, importFor);
        if (wrap) sb.Append("</kscript>\n");
        result.Text = sb.ToString();
        return result;
    }

    private static void WriteXml(StringBuilder sb, MarkupNode node, int depth, Func<string, string?>? importFor)
    {
        var indent = new string(' ', depth * 4);
        switch (node)
        {
            case MarkupComment c:
                sb.Append(indent).Append("<!--").Append(c.Text).Append("-->\n");
                break;
            case MarkupText t when !t.IsWhitespace:
                sb.Append(indent).Append(Escape(t.Value.Trim(), false)).Append('\n');
                break;
            case MarkupElement e:
                sb.Append(indent).Append('<').Append(e.Name);
                foreach (var a in e.Attributes)
                {
                    var value = a.ValueText;
                    if (value is not null && e.Name == "import" && a.Name == "path" && importFor is not null) value = importFor(value) ?? value;
                    sb.Append(' ').Append(a.Name);
                    if (value is not null) sb.Append("=\"").Append(Escape(value, true)).Append('"');
                }
                var children = e.Children.Concat(e.FunctionBlocks).Where(n => n is not MarkupText t || !t.IsWhitespace).ToList();
                if (children.Count == 0) { sb.Append(" />\n"); break; }
                if (children is [MarkupText only]) { sb.Append('>').Append(Escape(only.Value.Trim(), false)).Append("</").Append(e.Name).Append(">\n"); break; }
                sb.Append(">\n");
                foreach (var child in children) WriteXml(sb, child, depth + 1, importFor);
                sb.Append(indent).Append("</").Append(e.Name).Append(">\n");
                break;
        }
    }

    private static string Escape(string text, bool attribute)
    {
        var escaped = text.Replace("&", "&amp;").Replace("<", "&lt;");
        return attribute ? escaped.Replace("\"", "&quot;") : escaped;
    }

    /// <summary>The document in code form. importFor rewrites each import's path. An element with no
    /// statement of its own is written in the general form name(attribute: value) "text" { ... }.</summary>
    public static ConversionResult ToCode(MarkupDocument document, Func<string, string?>? importFor = null,
        Func<string, string, bool>? isNameList = null)
    {
        var result = new ConversionResult();
        var sb = new StringBuilder();
        IEnumerable<MarkupNode> roots = document.Children;
        if (document.RootElements.ToList() is [{ Name: "kscript" } root]) roots = root.Children;
        foreach (var node in roots) WriteCode(sb, node, 0, importFor, result);
        result.Text = sb.ToString();
        return result;
    }

    private static void WriteCode(StringBuilder sb, MarkupNode node, int depth, Func<string, string?>? importFor, ConversionResult result)
    {
        var indent = new string(' ', depth * 4);
        switch (node)
        {
            case MarkupComment c:
                foreach (var line in c.Text.Trim().Split('\n')) sb.Append(indent).Append("// ").Append(line.Trim()).Append('\n');
                return;
            case MarkupText t when !t.IsWhitespace:
                sb.Append(indent).Append("echo ").Append(Quote(t.Value.Trim())).Append('\n');
                return;
            case not MarkupElement:
                return;
        }
        var e = (MarkupElement)node;
        string? A(string name) => e.GetAttributeValue(name);
        var body = e.Children.Concat(e.FunctionBlocks).Where(n => n is not MarkupText t || !t.IsWhitespace).ToList();
        sb.Append(indent);
        switch (e.Name)
        {
            case "do" when body is [MarkupText expression]:
                sb.Append(expression.Value.Trim()).Append('\n');
                return;
            case "echo" when A("value") is { } value:
                sb.Append("echo ").Append(value).Append('\n');
                return;
            case "echo" when body is [MarkupText text]:
                sb.Append("echo ").Append(Quote(text.Value.Trim())).Append('\n');
                return;
            case "let" or "const" when A("name") is { } name:
                sb.Append(e.Name == "const" ? "const " : "$").Append(name.TrimStart('$'));
                if (A("type") is { } type) sb.Append(": ").Append(type);
                if (A("value") is { } initial) sb.Append(" = ").Append(Code(initial));
                sb.Append('\n');
                return;
            case "import":
                var path = A("path");
                if (path is not null && importFor is not null) path = importFor(path) ?? path;
                sb.Append("import ").Append(path is not null ? Quote(path) : A("package") ?? A("names"));
                if (A("as") is { } alias) sb.Append(" as ").Append(alias);
                sb.Append('\n');
                return;
            case "if" or "elif" or "while" when A("test") is { } test:
                sb.Append(e.Name).Append(' ').Append(test);
                Block(sb, body, depth, importFor, result);
                return;
            case "else":
                sb.Append("else");
                Block(sb, body, depth, importFor, result);
                return;
            case "for" when A("each") is { } each && A("in") is { } source:
                sb.Append("for ").Append(each);
                if (A("at") is { } at) sb.Append(" at ").Append(at);
                sb.Append(" in ").Append(source);
                Block(sb, body, depth, importFor, result);
                return;
            case "return" or "throw" or "exit" or "break" or "continue":
                sb.Append(e.Name);
                if (A("value") is { } returned) sb.Append(' ').Append(Code(returned));
                sb.Append('\n');
                return;
        }
        if (CodeParser.DispatchedWords.Contains(e.Name))
            result.Warnings.Add($"<{e.Name}> has a statement form of its own that this conversion does not write; check the line it gave.");
        sb.Append(e.Name);
        if (e.Attributes.Count > 0)
            sb.Append('(').Append(string.Join(", ", e.Attributes.Select(a => a.ValueText is null ? a.Name : a.Name + ": " + Code(a.ValueText)))).Append(')');
        if (body is [MarkupText only]) { sb.Append(' ').Append(Quote(only.Value.Trim())).Append('\n'); return; }
        if (body.Count == 0) { sb.Append('\n'); return; }
        Block(sb, body, depth, importFor, result);
    }

    private static void Block(StringBuilder sb, List<MarkupNode> body, int depth, Func<string, string?>? importFor, ConversionResult result)
    {
        sb.Append(" {\n");
        foreach (var child in body) WriteCode(sb, child, depth + 1, importFor, result);
        sb.Append(new string(' ', depth * 4)).Append("}\n");
    }

    /// <summary>A markup attribute's value as code: values that read as code stay, other text is quoted.</summary>
    private static string Code(string value)
    {
        var v = value.Trim();
        if (v.Length == 0) return "''";
        if (v[0] is '$' or '@' or '[' or '{' or '(' or '\'' or '"' or '-' || char.IsDigit(v[0])) return v;
        if (v is "true" or "false" or "null") return v;
        return Quote(value);
    }
}
