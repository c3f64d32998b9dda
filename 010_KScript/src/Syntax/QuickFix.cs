namespace KScript.Syntax;

/// <summary>
/// A quick fix for a diagnostic: one source edit, or a change to several
/// source files at once (a rename). Either or both may be present.
/// </summary>
public sealed class QuickFix
{
    /// <summary>
    /// With no changes passed, Changes is empty, which suits a fix made only of Files.
    /// </summary>
    public QuickFix(string title, params TextChange[] changes)
    {
        Title = title;
        Changes = changes;
    }

    public string Title { get; }

    public IReadOnlyList<TextChange> Changes { get; }

    public IReadOnlyList<FileChange> Files { get; init; } = Array.Empty<FileChange>();

    /// <summary>
    /// Rewrites every caller of the function this fix moves, to reach the
    /// frozen copy. Else there is a cycle the moment anything calls it back.
    /// </summary>
    public string? Moves { get; init; }
}
