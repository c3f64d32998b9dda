using System.Text;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>
/// KScript's word spellings of operators, rewritten to the symbols.
/// </summary>
/// <remarks>
/// The word spellings stay in the language for entering code by key alone,
/// so the fmt command uses this to bring code as it's opened back to its
/// one written style.
///
/// It only ever rewrites with whole tokens and over the sets below.
///
/// Source only. Comments aren't tokens, and text inside a backtick span
/// isn't looked into.
/// </remarks>
public static class CodeSpellings
{
    /// <summary>The word spelling and the symbol it spells.</summary>
    public static readonly IReadOnlyDictionary<string, string> ComparisonSymbols =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["lt"] = "<",
            ["le"] = "<=",
            ["gt"] = ">",
            ["ge"] = ">=",
            ["eq"] = "==",
            ["ne"] = "!=",
        };

    /// <summary>
    /// The text with those spellings written as their symbols.
    /// </summary>
    /// <remarks>
    /// Returns the text as-is when there's nothing to rewrite, without
    /// tokenizing it.
    /// </remarks>
    public static string Normalize(string code)
    {
        // A null or empty text comes back as it was, and so does text the substring test rules
        // out, which is never tokenized.
        if (string.IsNullOrEmpty(code) || !MayNeedIt(code))
        {
            return code;
        }

        var changes = new List<TextChange>();
        // Every change holds offsets into the whole of code, so one list serves the top level and
        // every nested template.
        Collect(code, 0, code.Length, changes, 0);

        if (changes.Count == 0)
        {
            // With nothing found, the same string instance is handed back.
            return code;
        }

        // Right to left, so writing one change doesn't move the rest of them.
        var built = new StringBuilder(code);

        // The list is reversed before a stable sort, so changes that share a start run
        // latest-collected first and an earlier insert lands in front of a later one.
        foreach (var change in Enumerable.Reverse(changes).OrderByDescending(static c => c.Span.Start))
        {
            // A zero-length span makes this a pure insert, and empty new text makes it a pure
            // removal.
            built.Remove(change.Span.Start, change.Span.Length);
            built.Insert(change.Span.Start, change.NewText);
        }

        return built.ToString();
    }

    /// <summary>
    /// Whether there's any code that would be rewritten.
    /// </summary>
    /// <remarks>
    /// A quick substring test, so text with nothing to do comes back
    /// without tokenizing.
    /// </remarks>
    private static bool MayNeedIt(string code)
    {
        // A function literal whose parameters may carry sigils.
        if (code.Contains("fn(", StringComparison.Ordinal))
        {
            return true;
        }

        // A quoted string that holds a sigil may have a bare reference to wrap.
        if (code.Contains('"') && (code.Contains('$') || code.Contains('@')))
        {
            return true;
        }

        // A word spelling has to sit between two values, so it needs a
        // space either side of it in the text it's read from.
        return ComparisonSymbols.Keys.Any(w => code.Contains(" " + w + " ", StringComparison.Ordinal));
    }

    /// <summary>
    /// Only code[start..end] is tokenized, but the tokens' spans are positions in the whole text.
    /// Depth counts template nesting, so strings are looked into at depths 0 to 3 and no further.
    /// </summary>
    private static void Collect(string code, int start, int end, List<TextChange> changes, int depth)
    {
        var tokens = Lexer.Tokenize(code, start, end);

        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];

            // A word that only ever means a comparison, sitting between two
            // things that can be compared, on one line: 'c lt 10'.
            if (token.Kind == TokenKind.Identifier
                && ComparisonSymbols.TryGetValue(token.Text, out var symbol)
                && i > 0
                && i + 1 < tokens.Count
                && EndsValue(tokens[i - 1])
                && StartsValue(tokens[i + 1])
                && code.IndexOf('\n', tokens[i - 1].Span.End, token.Span.Start - tokens[i - 1].Span.End) < 0)
            {
                // Only the word's own span is replaced, so the spaces around it stay: 'c lt 10'
                // becomes 'c < 10'.
                changes.Add(new TextChange(token.Span, symbol));
                // A rewritten word isn't looked at again as a function or a string.
                continue;
            }

            // The '$' sigils on a function's parameters:
            // 'fn($x, $y) => $x + $y' to 'fn(x, y) => $x + $y'.
            if (token.IsWord("fn") && i + 1 < tokens.Count && tokens[i + 1].Is("("))
            {
                var j = i + 2;
                // Gathered on their own, because nothing is taken off until the list is known to
                // close.
                var removals = new List<TextChange>();

                while (j < tokens.Count && tokens[j].Kind is TokenKind.Variable or TokenKind.Identifier)
                {
                    if (tokens[j].Kind == TokenKind.Variable)
                    {
                        // Drops only the first character of a variable token, its sigil, and keeps
                        // the name.
                        removals.Add(new TextChange(new TextSpan(tokens[j].Span.Start, 1), string.Empty));
                    }

                    j++;

                    // The comma is optional, so names with no comma between them are walked the
                    // same way.
                    if (j < tokens.Count && tokens[j].Is(","))
                    {
                        j++;
                    }
                }

                // Only a function whose parameter list closes and is
                // followed by '=>' has the sigils taken off.
                if (j + 1 >= tokens.Count || !tokens[j].Is(")") || !tokens[j + 1].Is("=>"))
                {
                    // The loop index isn't moved past the list, so its tokens are still visited
                    // one by one.
                    continue;
                }

                changes.AddRange(removals);
                continue;
            }

            // A string token shorter than two characters can't hold both of its quotes.
            if (token.Kind != TokenKind.String || depth >= 4 || token.Span.Length < 2)
            {
                continue;
            }

            // Only a string opened and closed by '"' is a template, and any other string token
            // stays as written.
            if (code[token.Span.Start] != '"' || code[token.Span.End - 1] != '"')
            {
                continue;
            }

            // Parsed between the quotes, against positions in the whole text.
            var template = TemplateParser.ParseQuoted(code, token.Span.Start + 1, token.Span.End - 1);

            if (template is null)
            {
                continue;
            }

            foreach (var segment in template.Expressions)
            {
                if (segment.Kind != TemplateSegmentKind.Reference)
                {
                    // An expression segment is code in its own right, so spellings, sigils and
                    // strings inside it are rewritten one level deeper.
                    Collect(code, segment.Span.Start, segment.Span.End, changes, depth + 1);
                    continue;
                }

                // A bare reference is wrapped in '{ }' - but not one a
                // command's own pattern keeps as text.
                if (segment.Expression.Success && !RawCommandArgument(tokens, i))
                {
                    // Both inserts are zero-length, so the reference between them is kept: x
                    // becomes { x }. Only a reference that parses is wrapped.
                    changes.Add(new TextChange(new TextSpan(segment.Span.Start, 0), "{ "));
                    changes.Add(new TextChange(new TextSpan(segment.Span.End, 0), " }"));
                }
            }
        }
    }

    /// <summary>
    /// Whether the string at this point is a command's argument, written as
    /// the pattern it takes its arguments in.
    /// </summary>
    /// <remarks>
    /// There the quoted text is handed to the command as it stands, and
    /// wrapping the reference would change what it's given.
    /// </remarks>
    private static bool RawCommandArgument(IReadOnlyList<Token> tokens, int at)
    {
        // Starts at the token just before the string. An argument written as 'name: "…"' steps
        // back over the colon and the name, so both cmd("…") and cmd(name: "…") reach the '('.
        var open = at - 1;

        if (open >= 2 && tokens[open].Is(":"))
        {
            open -= 2;
        }

        // The first test keeps open - 1 in range.
        return open >= 1
            && tokens[open].Is("(")
            && tokens[open - 1].Kind == TokenKind.Command
            && TemplateParser.KeepsText(tokens[open - 1].Text);
    }

    private static bool EndsValue(Token t)
    {
        // A keyword doesn't end a value, except the literals true, false and null. Among
        // punctuation, only a closing bracket does.
        return t.Kind switch
        {
            TokenKind.Number or TokenKind.String or TokenKind.Variable or TokenKind.Regex
                or TokenKind.Email or TokenKind.Uuid or TokenKind.Url
                or TokenKind.SlashPath or TokenKind.FilePath => true,
            TokenKind.Identifier => !Lexer.Keywords.Contains(t.Text) || t.Text is "true" or "false" or "null",
            TokenKind.Punctuation => t.Text is ")" or "]" or "}",
            _ => false,
        };
    }

    private static bool StartsValue(Token t)
    {
        // Unlike EndsValue, a command, 'not', 'fn', 'match' and a leading sign also start one, so
        // 'x gt -1' is rewritten.
        return t.Kind switch
        {
            TokenKind.Number or TokenKind.String or TokenKind.Variable or TokenKind.Command
                or TokenKind.Regex or TokenKind.Email or TokenKind.Uuid or TokenKind.Url
                or TokenKind.SlashPath or TokenKind.FilePath => true,
            TokenKind.Identifier => !Lexer.Keywords.Contains(t.Text) || t.Text is "true" or "false" or "null" or "not" or "fn" or "match",
            TokenKind.Punctuation => t.Text is "(" or "[" or "{" or "-" or "+",
            _ => false,
        };
    }
}
