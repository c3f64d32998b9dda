namespace KScript.Syntax.Markup;

/// <summary>
/// Markdown code spans and fenced blocks, which are read as text rather
/// than markup.
/// </summary>
public static class MarkdownCode
{
    /// <summary>
    /// The end of the code context starting at <paramref name="start"/>, or
    /// <paramref name="start"/> itself when the marker there is prose.
    /// </summary>
    public static int EndAt(string text, int start)
    {
        char marker = text[start];
        // A marker right after the same character sits inside a run and cannot open one. Reading
        // text[start] requires start < text.Length.
        if (marker is not ('`' or '~') || start > 0 && text[start - 1] == marker)
            return start;
        // A fenced block, at up to three columns of indentation. The closing
        // run must be at least as long as the opening one and on a line of its own.
        int openEnd = RunEnd(text, start, marker);
        int length = openEnd - start;
        if (length >= 3 && IsFencePosition(text, start))
        {
            int lineEnd = LineEnd(text, openEnd);
            // A backtick fence may not carry a backtick in its info string; a
            // tilde one may carry a backtick.
            if (marker == '~' || !text.AsSpan(openEnd, lineEnd - openEnd).Contains('`'))
            {
                // If the opening line is the last one, line passes text.Length and the unclosed
                // fence runs to the end.
                int line = lineEnd + 1;
                while (line < text.Length)
                {
                    int end = LineEnd(text, line);
                    int i = line;
                    while (i < end && i - line < 4 && text[i] == ' ')
                        i++;
                    if (i - line < 4 && i + length <= end && text[i] == marker)
                    {
                        int close = RunEnd(text, i, marker);
                        // The block ends at the closing line's '\n' (or the end of the text), so
                        // the closing fence lies inside it.
                        if (close - i >= length && text.AsSpan(close, end - close).Trim().IsEmpty)
                            return end;
                    }
                    line = end + 1;
                }
                return text.Length;
            }
        }
        if (marker != '`' || Escaped(text, start))
            return start;
        // An inline span of the same run length on the same paragraph. A tilde
        // never opens one: "~~x~~" is prose, not strikethrough.
        int p = openEnd;
        // A blank line ends the paragraph and leaves the marker as prose. Backslashes before a
        // closing run are not checked.
        while (p < text.Length)
        {
            if (text[p] == '\n')
            {
                int lineEnd = LineEnd(text, p + 1);
                if (text.AsSpan(p + 1, lineEnd - p - 1).Trim().IsEmpty)
                    break;
            }
            if (text[p] != '`')
            {
                p++;
                continue;
            }
            int close = RunEnd(text, p, marker);
            // Runs of another length are skipped. In "``a`b``" the single backtick does not close
            // the span.
            if (close - p == length)
                return close;
            p = close;
        }
        return start;
    }

    private static int RunEnd(string text, int start, char marker)
    {
        int p = start;
        while (p < text.Length && text[p] == marker)
            p++;
        return p;
    }

    private static int LineEnd(string text, int start)
    {
        int end = text.IndexOf('\n', start);
        return end < 0 ? text.Length : end;
    }

    private static bool IsFencePosition(string text, int pos)
    {
        int p = pos;
        while (p > 0 && pos - p < 4 && text[p - 1] == ' ')
            p--;
        // Four spaces of indentation fail, because the loop stops with pos - p equal to 4.
        return pos - p < 4 && (p == 0 || text[p - 1] == '\n');
    }

    private static bool Escaped(string text, int pos)
    {
        int n = pos;
        while (n > 0 && text[n - 1] == '\\')
            n--;
        // An odd count of backslashes escapes the character: one does, two escape each other.
        return ((pos - n) & 1) != 0;
    }
}
