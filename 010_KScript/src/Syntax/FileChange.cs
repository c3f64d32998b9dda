namespace KScript.Syntax;

/// <summary>
/// One file changing: edited, created or renamed. A fix that moves a function
/// into a file of its own works over the filesystem, like a rename does, so it
/// cannot be a list of text changes in one source.
/// </summary>
public sealed class FileChange
{
    /// <summary>
    /// Private, so only Create, Edit and Rename build one. Each sets only its own field; the others
    /// stay null, and Changes stays empty.
    /// </summary>
    private FileChange(FileChangeKind kind, string path)
    {
        Kind = kind;
        Path = path;
    }

    public FileChangeKind Kind { get; }

    /// <summary>The file being edited, renamed, or created.</summary>
    public string Path { get; }

    /// <summary>Where the file goes, for a rename.</summary>
    public string? NewPath { get; private init; }

    /// <summary>What a new file contains.</summary>
    public string? Contents { get; private init; }

    public IReadOnlyList<TextChange> Changes { get; private init; } = Array.Empty<TextChange>();

    public static FileChange Create(string path, string contents)
        => new(FileChangeKind.Create, path) { Contents = contents };

    /// <summary>
    /// The params array is kept, not copied. An array the caller passes directly can still change
    /// it afterwards.
    /// </summary>
    public static FileChange Edit(string path, params TextChange[] changes)
        => new(FileChangeKind.Edit, path) { Changes = changes };

    public static FileChange Rename(string path, string newPath)
        => new(FileChangeKind.Rename, path) { NewPath = newPath };

    public override string ToString()
        => Kind == FileChangeKind.Rename ? $"{Kind} {Path} -> {NewPath}" : $"{Kind} {Path}";
}
