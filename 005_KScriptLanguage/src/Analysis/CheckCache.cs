using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    private enum ExprContext { Value, Argument }

    private enum OwnerMode { Has, Maybe, Any }
}

public sealed class CheckCache
{
    /// <summary>The cache's format version – bumped when an entry's shape changes, so an old cache reads as empty.</summary>
    public const int FormatVersion = 1;

    private readonly IFileSystem files;
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> readNow = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> textNow = new(StringComparer.Ordinal);

    private CheckCache(IFileSystem files)
    {
        this.files = files ?? DiskFileSystem.Instance;
    }

    /// <summary>How many files were given their answer without being analysed, since this cache was read.</summary>
    public int Reused { get; private set; }

    /// <summary>How many files were analysed, since this cache was read.</summary>
    public int Analysed { get; private set; }

    /// <summary>This build's identity (the assembly's informational version), so a cache answer can never outlive the code that gave it.</summary>
    public static string CurrentBuild => typeof(Interpreter).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";

    /// <summary>The project's cache file – under <c>.kscript/cache/</c>, which says what it is.</summary>
    public static string PathFor(string projectRoot) => Path.Combine(projectRoot, ".kscript", "cache", "check.json");

    /// <summary>
    /// What to answer for one file. An entry is given when the text is the one that was judged, when the settings are the same, and when every file judged by says now what it said then. Otherwise the analysis runs, and its inputs are recorded.
    /// </summary>
    public List<Diagnostic> Check(string file, string text, string settings, Func<IFileSystem,List<Diagnostic>> analyse)
    {
        string full = Path.GetFullPath(file);
        string fingerprint = SourceFingerprint.Hash(text);
        // Settings are compared by exact string, and the recorded inputs go last because checking
        // them may touch the disk.
        if (entries.TryGetValue(full, out Entry entry) && entry.Text == fingerprint && entry.Settings==settings && Unchanged(entry.Inputs))
        {
            Reused++;
            // A copy is handed out, so a caller that changes the list cannot change what later
            // checks get.
            return [..entry.Diagnostics];
        }
        RecordingFileSystem recording = new(files);
        List<Diagnostic> result = analyse(recording);
        Analysed++;
        // The recording file system itself becomes the entry's inputs. The diagnostics are copied
        // so the caller's list stays its own.
        entries[full] = new Entry { Text = fingerprint, Settings = settings, Inputs = recording, Diagnostics = [..result] };
        return result;
    }

    /// <summary>Forgets what has been read from disk, so the next check reads the files again.</summary>
    public void Refresh()
    {
        readNow.Clear();
        textNow.Clear();
    }

    private bool Unchanged(RecordingFileSystem inputs)
    {
        foreach (KeyValuePair<string,string> read in inputs.Reads)
        {
            // A fingerprint is worked out at most once per path until Refresh, however many
            // entries read that file. A file that cannot be read is stored as null, so a file
            // absent then and absent now still matches.
            if (!readNow.TryGetValue(read.Key,out string now)) readNow[read.Key] = now = Text(read.Key) is { } content ? SourceFingerprint.Hash(content) : null;
            if (now != read.Value) return false;
        }
        foreach (KeyValuePair<string,bool> check in inputs.Exists)
        {
            // The first character of the key is the kind, 'f' for a file and anything else for a
            // directory. The rest is the path, so "fsrc/a.ks" checks whether the file "src/a.ks"
            // exists.
            string path = check.Key[1..];
            if ((check.Key[0] == 'f' ? files.FileExists(path) : files.DirectoryExists(path)) != check.Value) return false;
        }
        foreach (KeyValuePair<string,string> listing in inputs.Lists)
        {
            // Keys are "f|directory|pattern" for file listings. For any other kind only the second
            // part, the directory, is used.
            string[] parts = listing.Key.Split('|');
            // The .kscript folder, where this cache lives, is left out of directory listings.
            IEnumerable<string> now = parts[0] == "f" ? files.ListFiles(parts[1], parts[2]) : files.ListDirectories(parts[1]).Where(n => Path.GetFileName(n) != ".kscript");
            if (RecordingFileSystem.ListHash(now)!=listing.Value) return false;
        }
        foreach (KeyValuePair<string,Dictionary<string,bool>> scan in inputs.Scans)
        {
            // A file that cannot be read counts as containing none of the terms. A term recorded
            // as found then no longer matches.
            string content = Text(scan.Key);
            foreach (KeyValuePair<string,bool> term in scan.Value)
                if ((content is not null && content.IndexOf(term.Key, StringComparison.OrdinalIgnoreCase) >= 0) != term.Value) return false;
        }
        return true;
    }

    private string Text(string path)
    {
        // A null text is cached too, so an unreadable file is asked for only once per pass.
        if (!textNow.TryGetValue(path, out string text)) textNow[path] = text = files.ReadText(path);
        return text;
    }

    /// <summary>A cache that starts with no entries, read from no file.</summary>
    public static CheckCache Empty(IFileSystem files = null) => new(files);

    /// <summary>Reads the project's cache. Anything unreadable – a missing file, a damaged one, an older format version, or another build's – becomes an empty cache; nothing here may lead to trusting an answer.</summary>
    public static CheckCache Load(string projectRoot, IFileSystem files = null)
    {
        CheckCache cache = new(files);
        try
        {
            string path = PathFor(projectRoot);
            // The version and the build must both match, or no entry is loaded.
            if (File.Exists(path)
                && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root
                && (int?) root["version"]==FormatVersion && (string) root["build"]==CurrentBuild
                && root["files"] is JsonObject list)
                foreach (KeyValuePair<string,JsonNode> pair in list)
                    if (pair.Value is JsonObject o) cache.entries[pair.Key] = Read(o);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            // Entries read before the failure are dropped too, so a damaged file never yields a
            // partial cache.
            cache.entries.Clear();
        }
        return cache;
    }

    /// <summary>Writes the project's cache – kept out of git, and written through a temporary file, so a write that is killed leaves the previous cache rather than a half-made one.</summary>
    public void Save(string projectRoot)
    {
        JsonObject list = new();
        // Entries are sorted by path, so the same entries always write the same file.
        foreach (KeyValuePair<string,Entry> pair in entries.OrderBy(e => e.Key, StringComparer.Ordinal)) list[pair.Key] = Write(pair.Value);
        JsonObject root = new() { ["version"] = FormatVersion, ["build"] = CurrentBuild, ["files"] = list };
        string path = PathFor(projectRoot);
        try
        {
            string directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            string ignore = Path.Combine(directory, ".gitignore");
            // The file is written only when absent, and its "*" keeps everything in this folder
            // out of git, itself included.
            if (!File.Exists(ignore)) File.WriteAllText(ignore, "# Made by kscript: caches of this machine's runs.\n*\n");
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            // The move replaces the old cache in one step.
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A cache that cannot be written is a slower next check, never a wrong one.
        }
    }

    private static Entry Read(JsonObject o)
    {
        // Only the recorded tables of this instance are filled in here.
        RecordingFileSystem inputs = new(null);
        foreach (KeyValuePair<string,JsonNode> pair in o["reads"] as JsonObject ?? new JsonObject()) inputs.Reads[pair.Key] = (string) pair.Value;
        foreach (KeyValuePair<string,JsonNode> pair in o["exists"] as JsonObject ?? new JsonObject()) inputs.Exists[pair.Key] = (bool) pair.Value;
        foreach (KeyValuePair<string,JsonNode> pair in o["lists"] as JsonObject ?? new JsonObject()) inputs.Lists[pair.Key] = (string) pair.Value;
        foreach (KeyValuePair<string,JsonNode> pair in o["scans"] as JsonObject ?? new JsonObject())
        {
            Dictionary<string,bool> terms = new(StringComparer.Ordinal);
            foreach (KeyValuePair<string,JsonNode> term in pair.Value as JsonObject ?? new JsonObject()) terms[term.Key] = (bool) term.Value;
            inputs.Scans[pair.Key] = terms;
        }
        List<Diagnostic> diagnostics = [];
        foreach (JsonNode d in o["diagnostics"] as JsonArray ?? new JsonArray())
        {
            List<QuickFix> fixes = [];
            foreach (JsonNode f in d["fixes"] as JsonArray ?? new JsonArray())
            {
                // A missing or mistyped field throws here, and Load then discards the whole cache.
                TextChange[] changes = [.. (f["changes"] as JsonArray ?? new JsonArray()).Select(c => new TextChange(new TextSpan((int) c["start"], (int) c["length"]), (string) c["text"]))];
                fixes.Add(new QuickFix((string) f["title"], changes));
            }
            // An unknown severity name makes Enum.Parse throw, which Load treats the same as
            // damage.
            diagnostics.Add(new Diagnostic(new TextSpan((int) d["start"], (int) d["length"]), Enum.Parse<DiagnosticSeverity>((string) d["severity"]), (string) d["code"], (string) d["message"], fixes));
        }
        return new Entry { Text = (string) o["text"], Settings = (string) o["settings"], Inputs = inputs, Diagnostics = diagnostics };
    }

    private static JsonObject Write(Entry e)
    {
        JsonObject reads = [];
        foreach (KeyValuePair<string,string> pair in e.Inputs.Reads) reads[pair.Key] = pair.Value;
        JsonObject exists = [];
        foreach (KeyValuePair<string,bool> pair in e.Inputs.Exists) exists[pair.Key] = pair.Value;
        JsonObject lists = [];
        foreach (KeyValuePair<string,string> pair in e.Inputs.Lists) lists[pair.Key] = pair.Value;
        JsonObject scans = [];
        foreach (KeyValuePair<string,Dictionary<string,bool>> pair in e.Inputs.Scans)
        {
            JsonObject terms = [];
            foreach (KeyValuePair<string,bool> term in pair.Value) terms[term.Key] = term.Value;
            scans[pair.Key] = terms;
        }
        JsonArray diagnostics = [];
        foreach (Diagnostic d in e.Diagnostics)
        {
            JsonArray fixes = [];
            // Null fixes are written as an empty array, so they read back as an empty list rather
            // than null.
            foreach (QuickFix f in d.Fixes ?? Array.Empty<QuickFix>())
            {
                JsonArray changes = [];
                foreach (TextChange c in f.Changes) changes.Add(new JsonObject { ["start"] = c.Span.Start, ["length"] = c.Span.Length, ["text"] = c.NewText });
                fixes.Add(new JsonObject { ["title"] = f.Title, ["changes"] = changes });
            }
            diagnostics.Add(new JsonObject { ["start"] = d.Span.Start, ["length"] = d.Span.Length, ["severity"] = d.Severity.ToString(), ["code"] = d.Code, ["message"] = d.Message, ["fixes"] = fixes });
        }
        return new JsonObject { ["text"] = e.Text, ["settings"] = e.Settings, ["reads"] = reads, ["exists"] = exists, ["lists"] = lists, ["scans"] = scans, ["diagnostics"] = diagnostics };
    }

    private sealed class Entry
    {
        public string Text, Settings;
        public RecordingFileSystem Inputs;
        public List<Diagnostic> Diagnostics;
    }
}
