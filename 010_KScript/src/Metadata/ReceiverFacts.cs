namespace KScript.Metadata;

/// <summary>
/// What the analysis knows about a value beyond its type, narrowing which
/// receivers a method called on it may be tried against.
/// </summary>
public sealed class ReceiverFacts
{
    /// <summary>
    /// Null where nothing has narrowed the value; otherwise the kind of
    /// record the value is.
    /// </summary>
    public string? RecordKind { get; init; }

    /// <summary>The item type of a list value, when known.</summary>
    public string? ListItem { get; init; }

    /// <summary>
    /// Whether the value is known to be an error.
    /// </summary>
    public bool IsError { get; init; }

    /// <summary>
    /// Whether a string value may be a number; true unless the analysis
    /// knows otherwise.
    /// </summary>
    public bool MayBeNumber { get; init; } = true;

    /// <summary>
    /// Unknown narrows nothing: no record kind, no item, not an error, and a string may be a
    /// number. CandidatesFor uses it when no facts are given.
    /// </summary>
    public static readonly ReceiverFacts Unknown = new();
}
