namespace KScript.Syntax.Grammar;

/// <summary>
/// One operator: the characters as they are written, what kind of operator, and what it does.
/// When Kind is Assignment, Applies names the underlying operator, so `+=` remembers that it
/// combines addition with `=`.
/// </summary>
/// <param name="Level">
/// The operator's precedence level; a higher number binds more tightly. It is 0 unless given.
/// </param>
public sealed record OperatorInfo(string Text, OperatorKind Kind)
{
    public OperatorInfo(string text, OperatorKind kind, string? summary = null, bool word = false, int level = 0)
        : this(text, kind) => (Summary, Word, Level) = (summary, word, level);

    /// <summary>What the operator does; null where the table gives no summary.</summary>
    public string? Summary { get; init; }
    public bool Word { get; init; }
    public int Level { get; init; }

    /// <summary>
    /// This drops the trailing character, e.g. "+=" gives "+" and "??=" gives "??". A one-character
    /// assignment such as "=" gives null. The value is recomputed on every read.
    /// </summary>
    public string? Applies => Kind == OperatorKind.Assignment && Text.Length > 1 ? Text[..^1] : null;
}
