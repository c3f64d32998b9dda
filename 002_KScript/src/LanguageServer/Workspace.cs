using KScript.Language.Analysis;
using KScript.Syntax.Markup;

namespace KScript.LanguageServer;

/// <summary>
/// A document the editor has open, with its latest text and the analysis of it.
/// </summary>
public sealed class OpenDocument
{
    // A document that is open and has never been saved is still its own .kscript file, untitled: the name decides where
    // its own project is found and which lints apply, so a run of one checks what the editor reports rather than
    // whatever happens to lie in the working folder.
    private static readonly string UntitledCodePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
        $"kscript-untitled-{Guid.NewGuid():N}", "untitled.kscript");

    public string Uri { get; set; } = null!;
    /// <summary>
    /// Null for URIs that are not file: URIs.
    /// </summary>
    public string? Path { get; set; }
    public string LanguageId { get; set; } = null!;
    public string Text { get; set; } = null!;
    public int Version { get; set; }
    public DocumentAnalysis? Analysis { get; set; }

    /// <summary>The path this document is analysed under: its own, or a stand-in for an untitled .kscript file.</summary>
    public string? AnalysisPath => Path ?? (LanguageId == "kscript-code" ? UntitledCodePath : null);

    /// <summary>
    /// With a path the extension decides; otherwise the language id does, and any other id is
    /// source.
    /// </summary>
    public DocumentKind Kind => Path is not null
        ? MarkupParser.KindFromPath(Path)
        : LanguageId switch
        {
            "html" => DocumentKind.Page,
            "markdown" => DocumentKind.Markdown,
            _ => DocumentKind.Script
        };
}

/// <summary>
/// An overlay onto a file system: open documents take precedence over the disk, which is what a language
/// server needs: diagnostics and rename must see the editor's unsaved text.
/// </summary>
public sealed class Workspace : IFileSystem
{
    private readonly IFileSystem disk;
    /// <summary>
    /// Keyed by URI as the editor sent it; lookups by path compare full paths instead.
    /// </summary>
    private readonly Dictionary<string, OpenDocument> documents = new(StringComparer.Ordinal);

    public Workspace(IFileSystem? disk = null)
    {
        this.disk = disk ?? DiskFileSystem.Instance;
    }

    public IEnumerable<OpenDocument> Documents => documents.Values;

    public OpenDocument? Get(string? uri) => uri is not null && documents.TryGetValue(uri, out var found) ? found : null;

    public OpenDocument Open(string uri, string languageId, string text, int version)
    {
        var doc = new OpenDocument { Uri = uri, Path = UriToPath(uri), LanguageId = languageId, Text = text, Version = version };
        // Opening a URI again replaces its document.
        documents[uri] = doc;
        return doc;
    }

    public void Close(string uri) => documents.Remove(uri);

    public bool IsOpen(string path) => ByPath(path) is not null;

    /// <summary>
    /// A linear scan over open documents; if two URIs resolve to one path, the first found wins.
    /// </summary>
    private OpenDocument? ByPath(string? path)
    {
        if (path is null) return null;
        return documents.Values.FirstOrDefault(d =>
            d.Path is not null && string.Equals(System.IO.Path.GetFullPath(d.Path), System.IO.Path.GetFullPath(path), PathComparison));
    }

    /// <summary>
    /// Case-insensitive on Windows and macOS, whose default file systems are.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public bool FileExists(string path) => ByPath(path) is not null || disk.FileExists(path);
    /// <summary>
    /// Directories and listings come from disk only, so an open file not yet on disk exists but is
    /// never listed.
    /// </summary>
    public bool DirectoryExists(string path) => disk.DirectoryExists(path);
    public string ReadText(string path) => ByPath(path)?.Text ?? disk.ReadText(path);

    public IEnumerable<string> ListFiles(string directory, string pattern) => disk.ListFiles(directory, pattern);
    public IEnumerable<string> ListDirectories(string directory) => disk.ListDirectories(directory);

    public static string? UriToPath(string? uri)
    {
        // Only file: URIs map to paths; any other scheme, or a malformed URI, yields null.
        if (uri is null || !uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            return new Uri(uri).LocalPath;
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Made absolute first, since Uri cannot represent a relative path.
    /// </summary>
    public static string PathToUri(string path) => new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri;
}
