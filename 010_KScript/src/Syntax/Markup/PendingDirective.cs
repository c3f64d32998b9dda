/*
 * Parses the argument text of an @pending directive into a class span, an optional for: method
 * span, and problems that each pair a span with a message. Split cuts the text into trimmed parts
 * at commas outside brackets and marks parts that begin with a key. Read then checks the order and
 * keys of those parts. HandlerCalls separately tests whether handler text invokes a given method.
 */
using System.Text.RegularExpressions;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

public static class PendingDirective
{
    public const string Attribute = "pending";

    public static Reading Read(string? text)
    {
        if (text is null)
        {
            text = string.Empty;
        }

        var reading = new Reading();
        // Null became empty above, so empty or whitespace-only text gives no parts, because Close
        // drops empty spans.
        var parts = Split(text);

        if (parts.Count == 0)
        {
            reading.Problems.Add((new TextSpan(0, text.Length), "@pending needs a class, such as @pending('saving') or @pending('crumple', for: 'delete')."));
            return reading;
        }

        // For "'crumple', for: 'delete'" the parts are "'crumple'" with no key, then "for:
        // 'delete'" with key for and method span "'delete'".
        foreach (var part in parts)
        {
            var span = part.Span;
            var key = part.Key;

            if (key is null)
            {
                // An unkeyed part becomes the class only if it is the first unkeyed part and no
                // for: came before it.
                if (reading.Classes.HasValue)
                {
                    reading.Problems.Add((span, "@pending takes one class or a list of classes, then for: with the method: @pending(['busy', 'dim'], for: 'save')."));
                }
                else if (reading.For.HasValue)
                {
                    reading.Problems.Add((span, "Put the class first: @pending('crumple', for: 'delete')."));
                }
                else
                {
                    reading.Classes = span;
                }

                continue;
            }

            if (key != "for")
            {
                reading.Problems.Add((span, "@pending has no " + key + ": option. Name the method whose action counts with for: 'delete'."));
                continue;
            }

            if (reading.For.HasValue)
            {
                reading.Problems.Add((span, "Give for: once, with a list for several methods: for: ['save', 'delete']."));
                continue;
            }

            // Method is the trimmed text after the key and colon, so a bare for: leaves it empty.
            if (part.Method.Length == 0)
            {
                reading.Problems.Add((span, "for: needs a method name, such as for: 'delete'."));
                continue;
            }

            reading.For = part.Method;
        }

        // Reported only when nothing else was, so a bare for: yields just the method-name message.
        if (!reading.Classes.HasValue && reading.Problems.Count == 0)
        {
            reading.Problems.Add((new TextSpan(0, text.Length), "@pending needs a class before for:, such as @pending('crumple', for: 'delete')."));
        }

        return reading;
    }

    public static bool HandlerCalls(string? handler, string method)
    {
        if (string.IsNullOrEmpty(handler) || string.IsNullOrEmpty(method))
        {
            return false;
        }

        // Escaping makes the name match literally; with save, the patterns accept $save alone,
        // call: $save as a comma-separated entry, or $this->save(.
        var name = Regex.Escape(method);
        return Regex.IsMatch(handler, @"^\s*\$" + name + @"\s*$")
            || Regex.IsMatch(handler, @"(^|,)\s*call\s*:\s*\$" + name + @"\s*(,|$)")
            || Regex.IsMatch(handler, @"\$this\s*->\s*" + name + @"\s*\(");
    }

    private static List<(TextSpan Span, string? Key, TextSpan Method)> Split(string text)
    {
        var parts = new List<(TextSpan Span, string? Key, TextSpan Method)>();
        var lexer = new Lexer(text, 0, text.Length);
        // Depth counts open brackets of every kind, so commas inside lists such as ['busy', 'dim']
        // do not split parts.
        int depth = 0;
        int start = 0;

        void Close(int at)
        {
            var span = Trim(text, start, at);
            if (span.Length == 0)
            {
                return;
            }

            // A leading identifier followed by a single colon is the key; the lookahead keeps a
            // double colon from counting.
            var match = Regex.Match(text.Substring(span.Start, span.Length), @"^([A-Za-z_][A-Za-z0-9_]*)\s*:(?!:)");
            if (match.Success)
            {
                parts.Add((span, match.Groups[1].Value, Trim(text, span.Start + match.Length, span.End)));
            }
            else
            {
                parts.Add((span, null, span));
            }
        }

        var token = lexer.Next();
        while (token.Kind != TokenKind.EndOfInput)
        {
            if (token.Is("(") || token.Is("[") || token.Is("{"))
            {
                depth++;
            }
            else if (token.Is(")") || token.Is("]") || token.Is("}"))
            {
                depth--;
            }
            else if (depth == 0 && token.Is(","))
            {
                Close(token.Span.Start);
                // The next part starts after this comma; the last part is closed at the end of the
                // text below.
                start = token.Span.End;
            }

            token = lexer.Next();
        }

        Close(text.Length);
        return parts;
    }

    /// <summary>
    /// Returns the span left after stripping whitespace from both ends; all-whitespace input gives
    /// an empty span at end.
    /// </summary>
    private static TextSpan Trim(string text, int start, int end)
    {
        while (start < end && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        while (end > start && char.IsWhiteSpace(text[end - 1]))
        {
            end--;
        }

        return TextSpan.FromBounds(start, end);
    }

    public sealed class Reading
    {
        public TextSpan? Classes { get; internal set; }

        public TextSpan? For { get; internal set; }

        public List<(TextSpan Span, string Message)> Problems { get; } = new List<(TextSpan Span, string Message)>();
    }
}
