namespace KScript.Syntax.Text;

/// <summary>A run of text given by its start offset and its length; a negative length counts as
/// empty.</summary>
public readonly struct TextSpan : IEquatable<TextSpan>
{
    public TextSpan(int start, int length)
    {
        Start = start;
        // A negative length clamps to zero, so FromBounds with end before start gives an empty
        // span at start.
        Length = Math.Max(0, length);
    }

    public int Start { get; }
    public int Length { get; }
    public int End => Start + Length;
    public bool IsEmpty => Length == 0;

    public static TextSpan FromBounds(int start, int end) => new(start, end - start);

    /// <summary>
    /// End itself counts, so a caret right after the span is inside. ContainsStrict leaves End out.
    /// </summary>
    public bool Contains(int offset) => offset >= Start && offset <= End;

    public bool ContainsStrict(int offset) => offset >= Start && offset < End;

    public bool Equals(TextSpan other) => Start == other.Start && Length == other.Length;

    public override bool Equals(object? obj) => obj is TextSpan t && Equals(t);

    public override int GetHashCode() => HashCode.Combine(Start, Length);

    public override string ToString() => $"[{Start}..{End})";
}

/// <summary>A position as a line and a character within it, both zero-based; written out one-based.</summary>
public readonly struct LinePosition
{
    public LinePosition(int line, int character)
    {
        Line = line;
        Character = character;
    }

    public int Line { get; }
    public int Character { get; }

    public override string ToString() => $"{Line + 1}:{Character + 1}";
}

/// <summary>A text buffer that knows where each of its lines begins. It converts both ways between
/// offsets and line-and-character positions, taking '\r\n', '\r' and '\n' as line endings.</summary>
public sealed class SourceText
{
    private readonly int[] lineStarts;

    public SourceText(string text)
    {
        Text = text ?? string.Empty;
        var starts = new List<int> { 0 };
        for (int i = 0; i < Text.Length; i++)
        {
            char c = Text[i];
            if (c == '\r')
            {
                // '\r\n' is one line ending. The '\n' is skipped so that no empty line appears
                // between the two.
                if (i + 1 < Text.Length && Text[i + 1] == '\n') i++;
                starts.Add(i + 1);
            }
            else if (c == '\n')
            {
                starts.Add(i + 1);
            }
        }
        lineStarts = starts.ToArray();
    }

    public string Text { get; }

    public int Length => Text.Length;

    public int LineCount => lineStarts.Length;

    public string this[TextSpan span] => Text.Substring(span.Start, Math.Min(span.Length, Text.Length - span.Start));

    public LinePosition GetPosition(int offset)
    {
        offset = Math.Clamp(offset, 0, Text.Length);
        int line = Array.BinarySearch(lineStarts, offset);
        if (line < 0) line = ~line - 1;
        return new LinePosition(line, offset - lineStarts[line]);
    }

    public int GetOffset(LinePosition position) => GetOffset(position.Line, position.Character);

    /// <summary>The offset of the position. The character is clamped to the line, counting its line
    /// ending. A line before the first gives 0, and a line past the last gives the text's length.</summary>
    public int GetOffset(int line, int character)
    {
        if (line < 0) return 0;
        if (line >= lineStarts.Length) return Text.Length;
        int begin = lineStarts[line];
        int end = line + 1 < lineStarts.Length ? lineStarts[line + 1] : Text.Length;
        return Math.Min(begin + Math.Max(0, character), end);
    }
}
