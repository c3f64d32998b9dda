using KScript.Runtime.Dependencies;

namespace KScript.Language.Analysis;

/// <summary>
/// Wraps a <see cref="IFileSystem"/> and records everything a scan relied on, by digest.
/// </summary>
public sealed class RecordingFileSystem : IFileSystem
{
    private readonly IFileSystem inner;

    /// <summary>Digest of every file whose text was used, keyed by path.</summary>
    public Dictionary<string, string?> Reads { get; } = new(StringComparer.Ordinal);

    /// <summary>Existence answers this scan relied on, keyed by "f"+path or "d"+path.</summary>
    public Dictionary<string, bool> Exists { get; } = new(StringComparer.Ordinal);

    /// <summary>Directory listings this scan relied on, keyed by "f|dir|pattern" or "d|dir".</summary>
    public Dictionary<string, string> Lists { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The names each skimmed file was scanned for, and whether each was found, keyed by path.
    /// </summary>
    public Dictionary<string, Dictionary<string, bool>> Scans { get; } = new(StringComparer.Ordinal);

    public RecordingFileSystem(IFileSystem? inner = null)
    {
        this.inner = inner ?? DiskFileSystem.Instance;
    }

    public bool FileExists(string path) => Note("f" + path, inner.FileExists(path));
    public bool DirectoryExists(string path) => Note("d" + path, inner.DirectoryExists(path));

    public string? ReadText(string path)
    {
        var text = inner.ReadText(path);
        // A missing file is recorded with a null digest, so the record changes once the file
        // appears.
        if (path != null) Reads[path] = text == null ? null : SourceFingerprint.Hash(text);
        return text;
    }

    public IEnumerable<string> ListFiles(string directory, string pattern)
    {
        // The listing is materialised once, so the names returned are exactly the names hashed.
        var names = inner.ListFiles(directory, pattern).ToList();
        // Names are sorted before hashing, so the order the inner file system lists them in
        // doesn't affect the digest.
        Lists["f|" + directory + "|" + pattern] = ListHash(names);
        return names;
    }

    public IEnumerable<string> ListDirectories(string directory)
    {
        var names = inner.ListDirectories(directory).ToList();
        // A `.kscript` subfolder is left out of the digest but still returned, so its coming or
        // going doesn't change the recorded listing.
        Lists["d|" + directory] = ListHash(names.Where(n => Path.GetFileName(n) != ".kscript"));
        return names;
    }

    /// <summary>
    /// Not recorded here; callers report what they relied on through Scanned and Used.
    /// </summary>
    public string? ReadToScan(string path) => inner.ReadToScan(path);

    public void Scanned(string path, string name, bool found)
    {
        if (path == null) return;
        if (!Scans.TryGetValue(path, out var names)) Scans[path] = names = new(StringComparer.Ordinal);
        // A later result for the same name replaces the earlier one.
        names[name] = found;
    }

    public void Used(string path, string? text)
    {
        if (path != null) Reads[path] = text == null ? null : SourceFingerprint.Hash(text);
    }

    internal static string ListHash(IEnumerable<string> names)
        => SourceFingerprint.Hash(string.Join("\n", names.OrderBy(n => n, StringComparer.Ordinal)));

    private bool Note(string key, bool answer)
    {
        Exists[key] = answer;
        return answer;
    }
}
