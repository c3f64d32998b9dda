namespace KScript.Syntax.Markup;

using KScript.Syntax.Text;

/// <summary>Finds where a shorthand condition - written after the element's name, the way a C#
/// one is - ends: <c>&lt;if case != ""&gt;</c>, <c>&lt;match value + 1 count&gt;</c>.</summary>
public static class ShorthandCondition
{
    /// <summary>These elements take their condition after their name rather than in
    /// <c>test</c>.</summary>
    public static IReadOnlyList<string> Elements { get; } = new[] { "if", "elif", "while", "match" };

    /// <summary>The attribute a shorthand condition stands for on this element, or null for any
    /// other element.</summary>
    public static string AttributeFor(string element) => element switch
    {
        "if" or "elif" or "while" => "test",
        "match" => "value",
        _ => null!,
    };

    /// <summary>The span of a shorthand condition's expression: straight after the element's name,
    /// ending where the content starts - the first <c>&gt;</c> outside parentheses, brackets,
    /// braces and quotes. A <c>&gt;</c> after <c>-</c> or <c>=</c>, or before <c>=</c>, is an
    /// operator, and so is one with a space on both sides and an operand after it
    /// (<c>count &gt; 2</c>); when nothing else closes the tag, the first of those closes it.</summary>
    /// <returns>False when nothing looks like a condition after the name - no space after it, a
    /// closing bracket, a <c>/&gt;</c>, an attribute, or the document's end. A tag that never
    /// closes reads to the next tag or to the document's end.</returns>
    public static bool Scan(string text, int afterName, out Head head)
    {
        head = default;
        int i = afterName;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;

        // Without whitespace straight after the name there is no condition. This also keeps j - 1
        // at or after afterName below.
        if (i == afterName || i >= text.Length || text[i] == '>' ||
            text[i] == '/' && At(text, i + 1) == '>' || LooksLikeAttribute(text, i)) return false;

        int depth = 0, stickyArrow = -1;
        int j = i;

        while (j < text.Length)
        {
            char c = text[j];

            if (c is '\'' or '"')
            {
                // Skip the quoted text, so a '>' inside it does not close the tag.
                int end = Quotes.Close(text, j, text.Length);
                // A quote that never closes takes the rest of the text, so no later '>' can close
                // the tag.
                j = end < 0 ? text.Length : end + 1;
                continue;
            }

            // All three bracket kinds share one depth, so "(]" balances. A stray closer never
            // takes depth below zero.
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') { if (depth > 0) depth--; }
            else if (depth == 0 && c == '>')
            {
                char before = text[j - 1];
                char after = At(text, j + 1);

                // This skips "->", "=>" and ">=", which are operators.
                if (before is '-' or '=' || after == '=') { j++; continue; }

                // The '/' of "/>" is left out of the expression, which ends just before it.
                if (before == '/') { head = Make(text, i, j - 1, j + 1, closed: true, selfClosing: true); return true; }

                // A '>' with a space on either side and an operand after it reads as a comparison;
                // the first one is kept in case nothing else closes the tag.
                if (IsSpace(before) && IsSpace(after) && OperandFollows(text, j + 1))
                {
                    // Only the first spaced '>' is kept. In "<if a > 1 and b > 2", if nothing else
                    // closes the tag, the tag closes after "a".
                    stickyArrow = stickyArrow < 0 ? j : stickyArrow;
                    j++;
                    continue;
                }

                // This is a '>' that is not an operator, so the tag ends here.
                head = Make(text, i, j, j + 1, closed: true, selfClosing: false);
                return true;
            }
            else if (depth == 0 && c == '<' && StartsTag(text, j)) break;

            j++;
        }

        // When the scan reaches the end or the next tag, the first spaced '>' closes the tag.
        // Otherwise the tag stays open and TagEnd is where the scan stopped.
        head = stickyArrow >= 0 ? Make(text, i, stickyArrow, stickyArrow + 1, closed: true, selfClosing: false)
                                : Make(text, i, j, j, closed: false, selfClosing: false);
        return true;
    }

    /// <summary>Whether an expression can be written back as a shorthand condition: it has text,
    /// holds no <c>&amp;</c> and no line break, and <c>&lt;if expression&gt;</c> reads back as one
    /// closed tag whose condition is exactly that text.</summary>
    public static bool CanWrite(string? expression)
    {
        string? code = expression?.Trim();

        if (string.IsNullOrEmpty(code) || code.Contains('&') ||
            code.Contains('\n') || code.Contains('\r')) return false;

        const string element = "if";
        // This tries a round trip: the expression must read back unchanged inside a real tag.
        string text = $"<{element} {code}>";

        // The 1 counts the '<', so afterName is 3, just after "if". For "x >", the first '>'
        // closes "<if x >>" early, so TagEnd misses the end and this returns false.
        return Scan(text, element.Length + 1, out Head head) && head.Closed && !head.SelfClosing &&
            head.TagEnd == text.Length && head.End - head.Start == code.Length;
    }

    /// <summary>
    /// Only the end is trimmed. The start already sits past the whitespace Scan skipped.
    /// </summary>
    private static Head Make(string text, int start, int end, int tagEnd, bool closed, bool selfClosing)
    {
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        return new Head(start, end, tagEnd, closed, selfClosing);
    }

    /// <summary>A name followed by <c>=</c> (not <c>==</c> or <c>=&gt;</c>) starts an attribute
    /// rather than a condition. An operator such as <c>-</c> is not enough to tell:
    /// <c>&lt;if value - 1&gt;</c> is still one condition.</summary>
    private static bool LooksLikeAttribute(string text, int i)
    {
        if (!(char.IsLetter(text[i]) || text[i] == '_' || text[i] == ':')) return false;
        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or ':' or '-' or '.')) i++;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        // "a=1" is an attribute, but "a == 1" and "a => b" are not.
        return At(text, i) == '=' && At(text, i + 1) != '=' && At(text, i + 1) != '>';
    }

    private static bool OperandFollows(string text, int i)
    {
        while (i < text.Length && IsSpace(text[i])) i++;
        // A line break or a tag after the '>' means there is no operand, so that '>' can close the
        // tag.
        return i < text.Length && text[i] is not ('\n' or '\r') && text[i] != '<';
    }

    private static bool StartsTag(string text, int i)
    {
        char c = At(text, i + 1);
        // Only '<' followed by a letter, '_', '/' or '!' starts a tag, so "a < b" stays inside the
        // condition.
        return char.IsLetter(c) || c == '_' || c == '/' || c == '!';
    }

    private static bool IsSpace(char c) => c is ' ' or '\t';

    /// <summary>
    /// Reading past the end gives '\0', so lookaheads need no bounds checks.
    /// </summary>
    private static char At(string text, int i) => i >= text.Length ? '\0' : text[i];

    public readonly struct Head
    {
        public Head(int start, int end, int tagEnd, bool closed, bool selfClosing)
        {
            Start = start;
            End = end;
            TagEnd = tagEnd;
            Closed = closed;
            SelfClosing = selfClosing;
        }

        /// <summary>The first character of the expression (after trimming).</summary>
        public int Start { get; }

        /// <summary>One past its last non-space character (after trimming).</summary>
        public int End { get; }

        /// <summary>One past the closing <c>&gt;</c> (or <c>/&gt;</c>), or where the text stopped
        /// when nothing closed.</summary>
        public int TagEnd { get; }

        /// <summary>Whether the tag was closed before the text ended.</summary>
        public bool Closed { get; }

        public bool SelfClosing { get; }
    }
}
