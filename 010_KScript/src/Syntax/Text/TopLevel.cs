namespace KScript.Syntax.Text;

using Grammar;

///<summary>
///Scanning text at top depth, outside brackets and quotes: where a separator is, and where what is nested ends.
///</summary>
public static class TopLevel
{
    ///<summary>
    ///The pieces of <paramref name="text"/> separated by the single-char token <paramref name="separator"/> at top depth.
    ///</summary>
    public static List<string> Split(string text, char separator) =>
        Parts(text, separator).Select(static p => p.Text).ToList();

    ///<summary><see cref="Split"/> with each piece's start offset in the text.</summary>
    public static IEnumerable<(string Text, int Offset)> Parts(string text, char separator)
    {
        // Null text is split as empty, which gives one empty piece.
        text ??= string.Empty;
        var start = 0;
        foreach (var at in Separators(text, separator))
        {
            yield return (text[start..at], start);
            start = at + 1;
        }
        // The last piece is always yielded: n separators give n+1 pieces.
        yield return (text[start..], start);
    }

    ///<summary>The first occurrence of <paramref name="target"/> at top depth, or -1.</summary>
    public static int IndexOf(string text, char target, int from = 0) =>
        Separators(text ?? string.Empty, target, from).DefaultIfEmpty(-1).First();

    ///<summary>The occurrences of <paramref name="separator"/> at top depth in scan order.</summary>
    private static IEnumerable<int> Separators(string text, char separator, int from = 0)
    {
        var depth = 0; // parens, brackets and braces alike
        var quote = '\0';
        for (var i = from; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (Quotes.IsEscape(text, i, text.Length, quote)) { i++; continue; } // not the end of the string
                if (c == quote) quote = '\0';
                continue;
            }
            // The separator is tested before quotes and brackets. A closer at depth 0 is ignored,
            // so depth never goes negative.
            if (c == separator && depth == 0) yield return i;
            else if (c == '"' || c == '\'') quote = c;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth > 0) depth--;
        }
    }

    ///<summary>The index of the bracket that closes the one at <paramref name="open"/>, or -1. With
    ///<paramref name="withinLine"/> a line end before the close gives -1.</summary>
    public static int MatchingClose(string text, int open, bool withinLine = false)
    {
        var depth = 0;
        var quote = '\0';
        // The scan starts on the open bracket itself, so depth is 1 after it. Bracket kinds are
        // not paired, so "(]" closes.
        for (var i = open; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (Quotes.IsEscape(text, i, text.Length, quote)) i++;
                else if (c == quote) quote = '\0';
                continue;
            }
            switch (c)
            {
                case '"' or '\'': quote = c; break;
                case '(' or '[' or '{': depth++; break;
                case ')' or ']' or '}':
                    if (--depth == 0) return i;
                    break;
                // A line end inside a quoted string never reaches here, because the quote branch
                // skips it first.
                case '\n' when withinLine: return -1;
            }
        }
        return -1;
    }

    ///<summary>The index of the bracket that opens the one closing at <paramref name="close"/>, scanning back, or
    ///-1. A quote after an odd run of backslashes inside a double-quoted string is not its end.</summary>
    public static int MatchingOpen(string text, int close)
    {
        var depth = 0;
        var quote = '\0';
        // Scanning backwards, a string is entered at its closing quote.
        for (var i = close; i >= 0; i--)
        {
            var c = text[i];
            if (quote != '\0')
            {
                // Only a double quote can be escaped; a single quote always ends the string.
                if (c == quote && (quote != '"' || !EscapedFromBehind(text, i))) quote = '\0';
                continue;
            }
            switch (c)
            {
                case '"' or '\'': quote = c; break;
                case ']' or '}' or ')': depth++; break;
                case '[' or '{' or '(':
                    if (--depth == 0) return i;
                    break;
            }
        }
        return -1;
    }

    ///<summary>True when odd backslashes precede <paramref name="at"/>.</summary>
    private static bool EscapedFromBehind(string text, int at)
    {
        var run = 0;
        for (var j = at - 1; j >= 0 && text[j] == '\\'; j--) run++;
        // Example: in \\" the run is 2, so the quote is not escaped; in \" the run is 1, so it is.
        return run % 2 == 1;
    }
}
