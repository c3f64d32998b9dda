using KScript.Runtime;

namespace KScript.Data;

/// <summary>
/// The in-memory state behind a database Record value: whether its row exists,
/// the column values it was loaded with, and a pending batch of records.
/// </summary>
internal sealed class RecordState
{
    public bool Exists { get; set; }
    /// <summary>
    /// Keys compare ordinally, so column names match case-sensitively; the map starts empty rather
    /// than null.
    /// </summary>
    public Dictionary<string, object?> Original { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The buffered records waiting to be written.</summary>
    public List<Record>? Batch { get; set; }
}
