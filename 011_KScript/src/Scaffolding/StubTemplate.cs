/*
 * Renders stub templates in three stages. Tokenize splits the source into text, value, open, else
 * and close tokens, dropping the whole line around a block tag that stands alone. ParseNodes nests
 * those tokens into a tree of text, value and block nodes, and it throws StubException with a line
 * number for unbalanced or mismatched blocks. RenderNodes walks that tree against a
 * case-insensitive copy of the values. Values go through Evaluate, which applies fallbacks and the
 * Filters table. Conditions go through Holds. In both, a missing value, an empty string or "false"
 * counts as unset.
 */
using System.Text;

namespace KScript.Scaffolding;

/// <summary>The stub template language, deliberately tiny.
///
/// <list type="bullet">
/// <item><c>{{name}}</c> / <c>{{name|kebab}}</c> — a value, with filters: <c>kebab</c>, <c>snake</c>, <c>pascal</c>, <c>camel</c>,
/// <c>title</c>, <c>var</c> (a declaration-safe name), <c>lower</c>, <c>upper</c>, <c>trim</c>, <c>quoted</c> (a <i>KScript</i>
/// string literal), <c>code</c> (double-quoted literals that need no double quotes become single-quoted).
/// An unknown filter is an error. An unset value takes the text after <c>??</c>: <c>{{package ?? app}}</c>.</item>
/// <item><c>{{#if name}}…{{else}}…{{/if}}</c> — present and not <c>false</c>. <c>{{#unless}}</c> is the opposite.
/// A condition may be <c>name is x</c>, <c>name in a, b</c> or <c>names has x</c>.</item>
/// <item><c>{{#each names}}…{{else}}…{{/each}}</c> — each comma-separated item, with <c>item</c>, <c>index</c> and <c>first</c> /
/// <c>last</c> (the words <c>true</c> or empty) in scope; the <c>{{else}}</c> part renders when there are none.</item>
/// <item>A tag that stands alone on its line takes the line with it; one sharing a line keeps the newline.</item>
/// </list></summary>
public static class StubTemplate
{
    /// <summary>Characters that keep a string in double quotes.</summary>
    private static readonly char[] Filled = [ '\'', '"', '$', '{', '}', '\\', '\n', '\r' ];

    /// <summary>
    /// Any character from Filled forces double quotes, but only backslashes and double quotes get
    /// escaped. For example, abc becomes 'abc' and it's becomes "it's".
    /// </summary>
    private static string Quoted(string s) =>
        s.IndexOfAny(Filled) >= 0
            ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
            : "'" + s + "'";

    /// <summary>Turns double-quoted string literals that contain none of <see cref="Filled"/> into single-quoted ones.</summary>
    private static string CleanQuotes(string code)
    {
        // Rewritten literals are spliced in, and everything between them is copied from last.
        // Tokens that are skipped stay in place, because the final append copies them.
        var sb = new StringBuilder();
        var last = 0;
        foreach (var token in KScript.Syntax.Lexer.Tokenize(code))
        {
            // A span shorter than 2 cannot hold both quotes. The quote check after it leaves
            // single-quoted literals as they are.
            if (token.Kind != KScript.Syntax.TokenKind.String || token.Span.Length < 2) continue;
            if (code[token.Span.Start] is not '"' || code[token.Span.End - 1] is not '"') continue;
            var inner = code[(token.Span.Start + 1)..(token.Span.End - 1)];
            if (inner.IndexOfAny(Filled) >= 0) continue;
            sb.Append(code, last, token.Span.Start - last).Append('\'').Append(inner).Append('\'');
            last = token.Span.End;
        }
        return sb.Append(code, last, code.Length - last).ToString();
    }

    /// <summary>
    /// Keys ignore case, so {{name|Kebab}} works. Evaluate also lists these keys when it reports an
    /// unknown filter.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Func<string, string>> Filters =
        new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["kebab"] = StubNames.Kebab, ["snake"] = StubNames.Snake, ["pascal"] = StubNames.Pascal,
            ["camel"] = StubNames.Camel, ["title"] = StubNames.Title, ["var"] = StubNames.Var,
            ["lower"] = s => s.ToLowerInvariant(), ["upper"] = s => s.ToUpperInvariant(), ["trim"] = s => s.Trim(),
            ["quoted"] = Quoted, ["code"] = CleanQuotes,
        };

    /// <param name="values">Case-insensitive; everything is a string. Lists arrive comma-separated.</param>
    public static string Render(string template, IReadOnlyDictionary<string, string> values)
    {
        // A null template renders as the empty string.
        var tokens = Tokenize(template ?? "");
        var pos = 0;
        // Passing open as null marks the top level, where a stray else or close tag throws.
        var nodes = ParseNodes(tokens, ref pos, open: null);
        var sb = new StringBuilder();
        // The values are copied with an OrdinalIgnoreCase comparer, so lookups ignore case
        // whatever comparer the caller used.
        RenderNodes(nodes, new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase), sb);
        return sb.ToString();
    }

    private enum TokenKind { Text, Value, Open, Else, Close }
    /// <summary>
    /// Text holds literal text, a value expression or a block argument. Block holds the block word
    /// for open and close tags, and Line is the 1-based line used in messages.
    /// </summary>
    private sealed record Token(TokenKind Kind, string Text, string? Block = null, int Line = 0);

    private static List<Token> Tokenize(string src)
    {
        var tokens = new List<Token>();
        var i = 0;
        var text = new StringBuilder();
        void Flush() { if (text.Length > 0) { tokens.Add(new(TokenKind.Text, text.ToString())); text.Clear(); } }

        while (i < src.Length)
        {
            var open = src.IndexOf("{{", i, StringComparison.Ordinal);
            // A {{ with no matching }} leaves the rest of the source as literal text.
            if (open < 0) { text.Append(src, i, src.Length - i); break; }
            var close = src.IndexOf("}}", open + 2, StringComparison.Ordinal);
            if (close < 0) { text.Append(src, i, src.Length - i); break; }

            var tag = src[(open + 2)..close].Trim();
            var end = close + 2;
            var line = LineOf(src, open);
            Token token;
            if (tag.StartsWith('#'))
            {
                // For example, "#each props" gives the block "each" and the argument "props".
                // Everything after the first space stays whole, so "kind in a, b" survives as one
                // condition.
                var rest = tag[1..].Trim();
                var space = rest.IndexOf(' ');
                var block = space < 0 ? rest : rest[..space];
                var arg = space < 0 ? "" : rest[(space + 1)..].Trim();
                if (block is not ("if" or "unless" or "each"))
                    throw new StubException($"Unknown block {{{{#{block}}}}} on line {line}. Use #if, #unless or #each.");
                if (arg.Length == 0) throw new StubException($"{{{{#{block}}}}} on line {line} needs a value name, e.g. {{{{#{block} props}}}}.");
                token = new(TokenKind.Open, arg, block, line);
            }
            else if (tag.StartsWith('/')) token = new(TokenKind.Close, "", tag[1..].Trim(), line);
            else if (tag == "else") token = new(TokenKind.Else, "", null, line);
            else { text.Append(src, i, open - i); Flush(); tokens.Add(new(TokenKind.Value, tag, null, line)); i = end; continue; }

            // The scan goes back over spaces and tabs, and forward over spaces, tabs and \r. For "
            // {{/if}}\r\nX", the leading spaces, the tag, the \r and the \n are all dropped, and
            // text resumes at X.
            var lineStart = open; while (lineStart > 0 && src[lineStart - 1] is ' ' or '\t') lineStart--;
            var lineEnd = end; while (lineEnd < src.Length && src[lineEnd] is ' ' or '\t' or '\r') lineEnd++;
            var standalone = (lineStart == 0 || src[lineStart - 1] == '\n') && (lineEnd == src.Length || src[lineEnd] == '\n');
            if (standalone && lineStart >= i)
            {
                text.Append(src, i, lineStart - i);
                // The newline after the tag is consumed too, unless the tag ends the source.
                i = lineEnd < src.Length ? lineEnd + 1 : lineEnd;
            }
            else { text.Append(src, i, open - i); i = end; }
            Flush();
            tokens.Add(token);
        }
        Flush();
        return tokens;
    }

    /// <summary>
    /// Counts the newlines before index, starting from 1. It rescans from the start of the source
    /// for every tag.
    /// </summary>
    private static int LineOf(string src, int index) { var line = 1; for (int i = 0; i < index; i++) if (src[i] == '\n') line++; return line; }

    private abstract record Node;
    private sealed record TextNode(string Text) : Node;
    private sealed record ValueNode(string Expr) : Node;
    private sealed record BlockNode(string Kind, string Name, List<Node> Body, List<Node> Else) : Node;

    /// <summary>
    /// Recursive descent with pos shared by ref. A nested call returns just past the else or close
    /// token that ended its body, so the caller reads tokens[pos - 1] to learn which one it was.
    /// </summary>
    private static List<Node> ParseNodes(List<Token> tokens, ref int pos, Token? open)
    {
        var nodes = new List<Node>();
        while (pos < tokens.Count)
        {
            var token = tokens[pos++];
            switch (token.Kind)
            {
                case TokenKind.Text: nodes.Add(new TextNode(token.Text)); break;
                case TokenKind.Value: nodes.Add(new ValueNode(token.Text)); break;
                case TokenKind.Open:
                    var body = ParseNodes(tokens, ref pos, token);
                    List<Node>? @else = null;
                    // If the body ended on else, the else part is parsed. Running out of tokens
                    // has already thrown inside the nested call.
                    if (pos > 0 && tokens[pos - 1].Kind == TokenKind.Else)
                    {
                        @else = ParseNodes(tokens, ref pos, token);
                        // An else part that also ends on else means the block has a second
                        // {{else}}.
                        if (tokens[pos - 1].Kind == TokenKind.Else)
                            throw new StubException($"{{{{#{token.Block} {token.Text}}}}} on line {token.Line} has more than one {{{{else}}}}.");
                    }
                    nodes.Add(new BlockNode(token.Block!, token.Text, body, @else ?? []));
                    break;
                case TokenKind.Else:
                    if (open is null) throw new StubException($"{{{{else}}}} on line {token.Line} is not inside {{{{#if}}}} or {{{{#each}}}}.");
                    return nodes;
                case TokenKind.Close:
                    if (open is null) throw new StubException($"{{{{/{token.Block}}}}} on line {token.Line} has no matching {{{{#{token.Block} …}}}}.");
                    // A named close must match the innermost open block. An unnamed one closes it
                    // without a check.
                    if (!string.IsNullOrEmpty(token.Block) && token.Block != open.Block)
                        throw new StubException($"{{{{/{token.Block}}}}} on line {token.Line} closes {{{{#{open.Block}}}}} from line {open.Line}; use {{{{/{open.Block}}}}}.");
                    return nodes;
            }
        }
        // Tokens ran out while a block was still open.
        if (open is not null) throw new StubException($"{{{{#{open.Block} {open.Text}}}}} on line {open.Line} is never closed with {{{{/{open.Block}}}}}.");
        return nodes;
    }

    private static void RenderNodes(List<Node> nodes, Dictionary<string, string> values, StringBuilder sb)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case TextNode t: sb.Append(t.Text); break;
                case ValueNode v: sb.Append(Evaluate(v.Expr, values)); break;
                case BlockNode b when b.Kind == "each":
                    // No items means the else part renders. That happens for a missing value,
                    // empty text, "false", "true" or only commas.
                    var items = List(Lookup(b.Name, values));
                    if (items.Count == 0) RenderNodes(b.Else, values, sb);
                    else for (var k = 0; k < items.Count; k++)
                    {
                        // Each item gets its own copy of the values, so item, index, first and
                        // last shadow outer names only inside the body. For "a, b", k=0 gives item
                        // a, index 0, first "true" and last "". Then k=1 gives item b, index 1,
                        // first "" and last "true".
                        var scope = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase)
                        {
                            ["item"] = items[k], ["index"] = k.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["first"] = k == 0 ? "true" : "", ["last"] = k == items.Count - 1 ? "true" : "",
                        };
                        RenderNodes(b.Body, scope, sb);
                    }
                    break;
                case BlockNode b:
                    var held = Test(b.Name, values);
                    // unless renders the body when the condition fails and the else part when it
                    // holds.
                    if (b.Kind == "unless") held = !held;
                    RenderNodes(held ? b.Body : b.Else, values, sb);
                    break;
            }
        }
    }

    /// <summary><c>value|filter ?? fallback</c>: the fallback text is inserted as it stands when the value is unset.</summary>
    private static string Evaluate(string expr, Dictionary<string, string> values)
    {
        string? fallback = null;
        var unset = expr.IndexOf("??", StringComparison.Ordinal);
        // The split is at the first ??. For {{package|kebab ?? app}} with package unset, the
        // result is app, and the kebab filter is not applied to it.
        if (unset >= 0) { fallback = expr[(unset + 2)..].Trim(); expr = expr[..unset]; }
        var parts = expr.Split('|').Select(p => p.Trim()).ToArray();
        var value = Lookup(parts[0], values);
        // Filters run only on set values, so an unknown filter name is reported only when its
        // value is set.
        if (!IsSet(value)) return fallback ?? "";
        foreach (var filter in parts.Skip(1))
        {
            if (!Filters.TryGetValue(filter, out var apply))
                throw new StubException($"Unknown filter '{filter}' in {{{{ {expr.Trim()} }}}}. Filters: {string.Join(", ", Filters.Keys)}.");
            value = apply(value);
        }
        return value;
    }

    private static bool Test(string condition, Dictionary<string, string> values) => Holds(condition, values);

    /// <summary>A block condition: a value name, or <c>name is x</c>, <c>name in a, b</c> or <c>names has x</c>.</summary>
    internal static bool Holds(string condition, IReadOnlyDictionary<string, string> values)
    {
        // The condition must be a name without spaces, then whitespace, then is, in or has, then
        // the rest. Any other text is treated as a single value name.
        var match = System.Text.RegularExpressions.Regex.Match(condition, @"^(\S+)\s+(is|in|has)\s+(.*)$");
        if (!match.Success) return IsSet(Lookup(condition, values));
        // A missing value compares as the empty string.
        var value = Lookup(match.Groups[1].Value, values) ?? "";
        return match.Groups[2].Value switch
        {
            "has" => List(value).Any(item => string.Equals(item, match.Groups[3].Value.Trim(), StringComparison.OrdinalIgnoreCase)),
            _ => (match.Groups[2].Value == "is" ? new List<string> { match.Groups[3].Value.Trim() } : List(match.Groups[3].Value))
                .Any(w => string.Equals(w, value.Trim(), StringComparison.OrdinalIgnoreCase)),
        };
    }

    /// <summary>
    /// The name is trimmed, so padded block arguments and value expressions still match.
    /// </summary>
    private static string? Lookup(string name, IReadOnlyDictionary<string, string> values)
        => values.TryGetValue(name.Trim(), out var v) ? v : null;

    /// <summary>
    /// null, the empty string and "false" in any case are unset. Any other text, including "0", is
    /// set.
    /// </summary>
    internal static bool IsSet(string? value) => !string.IsNullOrEmpty(value) && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);

    private static List<string> List(string? value)
        => IsSet(value) && value != "true" ? value!.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList() : new();
}

/// <summary>A malformed template.</summary>
public class StubException(string message) : Exception(message), KScript.Runtime.IKScriptError
{
    /// <summary>
    /// Passes the message, the label "Template" and this exception to KScriptException, so template
    /// errors can be reported as KScript errors.
    /// </summary>
    public KScript.Runtime.KScriptException ToKScriptError() => new(Message, "Template", this);
}
