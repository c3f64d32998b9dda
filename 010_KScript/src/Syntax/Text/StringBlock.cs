using System.Text;

namespace KScript.Syntax.Text;

using Grammar;

///<summary>
///A fenced block of text in source: a run of at least three backticks and a tag, the text on the lines after it, and
///a closing run at least as long, with nothing but whitespace before it on its own line.
///</summary>
///<remarks>
///A fence cannot nest: any line in its body that starts with a long enough run of backticks closes the block. A longer
///opening fence (<c>````markdown</c>) lets a block contain shorter runs of backticks. The closing fence's indent is
///removed from every line of the body.
///
///The tag is a <c>&lt;Type&gt;</c> declaration (<c>```&lt;Code&gt;</c>) or a language (<c>```sql</c>,
///<c>```kscript</c>, <c>```markdown</c>) or a file extension.
///</remarks>
public sealed class StringBlock
{
    /// <summary>Start of the opening fence run in the source.</summary>
    public int Start { get; private set; }
    /// <summary>Just after the closing fence run: end of the block and start of any tail.</summary>
    public int End { get; private set; }

    /// <summary>Span of the tag text between the opening fence and line end; may be empty.</summary>
    public TextSpan TagSpan { get; private set; }
    /// <summary>Full tag text after the opening fence; empty for a bare <c>```</c>.</summary>
    public string Tag { get; private set; } = string.Empty;
    /// <summary>Inside <c>&lt; &gt;</c>, the declared type; otherwise null.</summary>
    public string? TypeName => Tag.Length > 2 && Tag[0] == '<' && Tag[^1] == '>'
        ? Tag[1..^1].Trim() : null;
    /// <summary>The language or extension tag; null when empty or a type declaration.</summary>
    public string? Language => Tag.Length > 0 && Tag[0] != '<' ? Tag : null;

    /// <summary>First char of the content, just after the opening fence's line.</summary>
    public int ContentStart { get; private set; }
    /// <summary>End of the content, just before the closing fence's <c>\n</c>.</summary>
    public int ContentEnd { get; private set; }

    /// <summary>The value: the content's lines with the closing fence's indent and any trailing CR removed,
    /// joined by <c>\n</c>.</summary>
    public string Value { get; private set; } = string.Empty;
    /// <summary>Char map: per value char, the source index of the char it came from.
    /// <c>Length == Value.Length + 1</c>, the extra entry after the last char.</summary>
    public int[] Map { get; private set; } = [];

    /// <summary>The reason this block is not a valid value, or null.</summary>
    public string? Error { get; private set; }
    /// <summary>Span the <see cref="Error"/> points at.</summary>
    public TextSpan ErrorSpan { get; private set; }

    ///<summary>True when a block of ` ``` ` opens at <paramref name="pos"/>.</summary>
    public static bool StartsAt(string text, int pos) =>
        pos + 2 < text.Length && text[pos] == '`' && text[pos + 1] == '`' && text[pos + 2] == '`';

    ///<summary>
    ///Reads the block that opens at <paramref name="pos"/>, whose content ends before <paramref name="limit"/>.
    ///Returns null when the text at <paramref name="pos"/> is not an opening fence.
    ///A block with no closing fence, or a malformed tag or indentation, is returned with <see cref="Error"/> set.
    ///</summary>
    public static StringBlock? Read(string text, int pos, int limit = -1)
    {
        // A negative limit, or one past the end, means the whole text.
        if (limit < 0 || limit > text.Length) limit = text.Length;
        // StartsAt checks against the text's length, but the three backticks must also lie before
        // the limit.
        if (!StartsAt(text, pos) || pos + 2 >= limit) return null;

        var block = new StringBlock { Start = pos };

        // 1. The opening run of backticks, and the tag after it.
        var run = 0;
        var tagStart = pos;
        // The run counts every backtick, so a fence of four or more sets a higher bar for its
        // closer.
        while (tagStart < limit && text[tagStart] == '`') { run++; tagStart++; }
        var eol = tagStart;
        while (eol < limit && text[eol] != '\n') eol++;
        var tagLeft = tagStart;
        var tagRight = eol;
        while (tagLeft < tagRight && text[tagLeft] is ' ' or '\t') tagLeft++;
        while (tagRight > tagLeft && char.IsWhiteSpace(text[tagRight - 1])) tagRight--;
        block.Tag = text[tagLeft..tagRight];
        block.TagSpan = TextSpan.FromBounds(tagLeft, tagRight);
        if (block.Tag.Contains('`')) // ``cs `<K>`` : the inline closer fell inside the fence line
        {
            block.End = eol; // the block ends where its fence does; a tail after it is its own line
            block.ContentStart = block.ContentEnd = eol;
            block.Fail(new TextSpan(pos, eol - pos), "A ``` block holds several lines: put its text on the lines after the opening fence, and the closing fence on a line of its own.");
            return block;
        }
        // No line end before the limit means there are no body lines at all.
        if (eol >= limit)
        {
            // ```<K> : a type header with no body
            block.End = limit;
            block.ContentStart = block.ContentEnd = limit;
            block.Fail(new TextSpan(pos, run), "Start the text of a ``` block on the line after the fence.");
            return block;
        }

        // 2. The tag must look like one: empty, a type, or dot-separated names.
        if (!ValidTag(block.Tag))
            block.Fail(block.TagSpan, $"'{block.Tag}' isn't a language, file extension or <Type>. Write ```sql, ```<Repo> or nothing after the fence.");

        // 3. The content starts after the opening fence's line end.
        var contentStart = eol + 1;
        block.ContentStart = contentStart;

        // 4. The closing fence: at least as many backticks as the opening, nothing but whitespace before them on their own line.
        var lines = new List<(int Start, int End)>();
        var lineStart = contentStart;
        int closeStart = -1, closeEnd = -1;
        // Using <= lets text that ends in "\n" yield one more empty line, so the missing-fence
        // case keeps a trailing empty line.
        while (lineStart <= limit)
        {
            var lineEnd = lineStart;
            while (lineEnd < limit && text[lineEnd] != '\n') lineEnd++;
            var first = lineStart;
            while (first < lineEnd && text[first] is ' ' or '\t') first++;
            var ticks = 0;
            while (first + ticks < lineEnd && text[first + ticks] == '`') ticks++;
            // A longer run also closes. Backticks are counted from the first non-blank char, so an
            // indented fence closes, and anything after the run is a tail.
            if (ticks >= run)
            {
                // The fence's indent is text[closeStart..closeEnd].
                closeStart = lineStart; closeEnd = first; block.End = first + ticks;
                break;
            }
            lines.Add((lineStart, lineEnd));
            // The last line has no "\n", so the scan ends here.
            if (lineEnd >= limit) break;
            lineStart = lineEnd + 1;
        }
        // Without a closer, every line up to the limit is body, and no indent is removed.
        if (closeStart < 0)
        {
            block.End = limit;
            block.ContentEnd = limit;
            block.Fail(new TextSpan(pos, run), $"This ``` block is missing its closing {new string('`', run)}.");
            closeEnd = closeStart = limit;
        }
        else block.ContentEnd = closeStart;

        // 5. The closing fence decides the indent of every line: a line indented less than the fence is an error.
        var ci = closeEnd < limit ? text.Substring(closeStart, closeEnd - closeStart) : string.Empty;

        // Example: for "```\n  ab\n  ```" the indent is two spaces, so Value is "ab" and Map is
        // [6, 7, 8].
        var value = new StringBuilder();
        var map = new List<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            var (ls, le) = lines[i];
            var content = le > ls && text[le - 1] == '\r' ? le - 1 : le; // the line's content, CR dropped
            // The joining '\n' maps to the previous line's own '\n' in source.
            if (i > 0) { map.Add(lines[i - 1].End); value.Append('\n'); }
            var from = ls;
            // A line that starts with the full indent loses it. A blank line shorter than the
            // indent becomes empty without an error.
            if (string.CompareOrdinal(text, ls, ci, 0, ci.Length) == 0
                && ls + ci.Length <= content) { from = ls + ci.Length; }
            else if (IsBlank(text, ls, content)) { from = content; }
            else if (ci.Length > 0)
            {
                // A line that matches only part of the indent loses the part that matches and is
                // reported.
                var extra = ls;
                while (extra < content && extra - ls < ci.Length && text[extra] == ci[extra - ls]) extra++;
                from = extra;
                block.Fail(TextSpan.FromBounds(ls, extra), "This line is indented less than the closing fence of its ``` block.");
            }
            for (var j = from; j < content; j++) { map.Add(j); value.Append(text[j]); }
        }
        map.Add(lines.Count > 0
            ? (lines[^1].End > lines[^1].Start && text[lines[^1].End - 1] == '\r' ? lines[^1].End - 1 : lines[^1].End)
            : contentStart); // the one past the last char has no char to come from
        block.Value = value.ToString();
        block.Map = [.. map];
        return block;
    }

    private static bool IsBlank(string text, int start, int end)
    {
        for (var i = start; i < end; i++) if (text[i] != ' ' && text[i] != '\t') return false;
        return true;
    }

    /// <summary>The fenced-source language tags the lexicon knows.</summary>
    public static IReadOnlyList<string> Languages => Lexicon.FenceLanguages;

    /// <summary>The value type of a fenced text tag. An empty <paramref name="tag"/> is Markdown.</summary>
    public static string ValueType(string? tag) => tag?.ToLowerInvariant() switch
    {
        null => "string",
        "md" or "markdown" or "" => "markdown",
        "latex" or "tex" => "latex",
        "kscript" => "formatted_file",
        "csv" => "csv",
        var lower when Languages.Contains(lower, StringComparer.Ordinal) && lower != "ps1" => "string",
        _ => "formatted_file",
    };

    ///<summary>The file name extension of a language tag, leading dot removed.</summary>
    public static string FileExtension(string tag) => tag.ToLowerInvariant() switch
    {
        "" or "md" or "markdown" => "md",
        "latex" or "tex" => "tex",
        _ => tag.ToLowerInvariant(),
    };

    ///<summary>A valid fence tag: empty, a <c>&lt;Type&gt;</c>, or at most 64 chars of dot-separated parts made of
    ///ASCII letters, digits, <c>-</c> and <c>_</c>, such as <c>csv.hr-pt</c>.</summary>
    private static bool ValidTag(string tag)
    {
        if (tag.Length == 0) return true;
        if (tag[0] == '<')
        {
            // Length < 3 rejects "<>".
            if (tag.Length < 3 || tag[^1] != '>') return false;
            var inner = tag[1..^1].Trim();
            // char.IsLetter accepts non-ASCII letters here, while a language tag allows only
            // ASCII.
            if (inner.Length == 0 || !(char.IsLetter(inner[0]) || inner[0] == '_')) return false;
            foreach (var c in inner) if (!char.IsLetterOrDigit(c) && c != '-' && c != '.' && c != '_') return false;
            return true;
        }
        // An empty part fails the check, so ".csv", "csv." and "csv..x" are not valid tags.
        return tag.Length <= 64
            && tag.Split('.').All(part => part.Length > 0 && part.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
    }

    private void Fail(TextSpan span, string message)
    {
        // The first failure wins, so the error points at the earliest problem found.
        if (Error is not null) return;
        Error = message;
        ErrorSpan = span;
    }
}
