namespace KScript.Runtime;

/// <summary>
/// A bare word taken as a string: an identifier or a small compound such as high-priority.
/// The owner resolves it against enum options when available, else treats it as a string.
/// </summary>
public sealed class BareWord
{
    /// <summary>
    /// The word, whether it was negated, and whether it followed a named argument.
    /// </summary>
    public BareWord(string name, bool negated, bool afterNamed)
    {
        // Name is held without its 'not', and Negated records it, so Source rebuilds 'not urgent'
        // exactly. IsIdentifier, IsMoney and IsCompound aren't taken here; they stay false unless
        // an initializer sets them.
        Name = name;
        Negated = negated;
        AfterNamed = afterNamed;
    }

    /// <summary>The bare word as it was written, without a leading "not".</summary>
    public string Name { get; }

    /// <summary>Written with a leading "not": means the opposite of the word.</summary>
    public bool Negated { get; }

    /// <summary>Preceded a named argument on the same line, so it carries no value of its own and resolves only as an enum option.</summary>
    public bool AfterNamed { get; }

    /// <summary>Whether this word was a plain identifier.</summary>
    internal bool IsIdentifier { get; init; }

    /// <summary>If this word came from a money amount, so a number works where text is expected: cost is 3.8.</summary>
    internal bool IsMoney { get; init; }

    /// <summary>
    /// If this word was a compound, written with '-' between the parts, so
    /// high-priority. A dash written with a space either side isn't one of
    /// them, because that's how a minus is meant: 11 - 3 is eight.
    /// </summary>
    internal bool IsCompound { get; init; }

    /// <summary>The word as written, with its leading "not" back on.</summary>
    public string Source => (Negated ? "not " : string.Empty) + Name;

    /// <summary>The word as written, so a list containing one writes back what was written.</summary>
    public override string ToString() => Source;
}
