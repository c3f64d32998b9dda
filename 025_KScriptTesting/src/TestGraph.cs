using System.Text.Json;

namespace KScript.Testing;

/// <summary>
/// What the last <c>kscript test</c> run saw, kept in <c>.kscript/cache/tests.json</c>: the settings and scripts of the
/// project, each test file's record and the fingerprints of the files the tests reached. <see cref="TestSelection"/>
/// compares the project with it to pick what --failed, --changed and a plain run can skip.
/// </summary>
public sealed class TestGraph
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The kscript build that wrote the graph; a graph from another build makes everything run.</summary>
    public string Build { get; set; } = CurrentBuild;
    public Dictionary<string, string> Settings { get; set; } = new(StringComparer.Ordinal);
    public List<string> Scripts { get; set; } = new();
    /// <summary>Each test file's record, by project-relative path.</summary>
    public Dictionary<string, TestFileRecord> Files { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Declaration hashes (and "*" for the rest) of every reached file, by project-relative path.</summary>
    public Dictionary<string, Dictionary<string, string>> Fingerprints { get; set; } = new(StringComparer.Ordinal);

    /// <summary>This build's identity, as kscript check's cache records it.</summary>
    public static string CurrentBuild => KScript.Language.Analysis.CheckCache.CurrentBuild;

    public static string PathFor(string projectRoot) => Path.Combine(projectRoot, ".kscript", "cache", "tests.json");

    /// <summary>The recorded graph, or null when there is none or it can't be read.</summary>
    public static TestGraph? Load(string projectRoot)
    {
        try { return JsonSerializer.Deserialize<TestGraph>(File.ReadAllText(PathFor(projectRoot)), Json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Save(string projectRoot)
    {
        string path = PathFor(projectRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}

/// <summary>One test file's record in the <see cref="TestGraph"/>.</summary>
public sealed class TestFileRecord
{
    /// <summary>The hashes of the file's tests, in order.</summary>
    public List<string> TestHashes { get; set; } = new();
    /// <summary>The names each reached file gave the run, outside any test.</summary>
    public Dictionary<string, List<string>> Reached { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, TestRecord> Tests { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The file failed to load or run.</summary>
    public bool Error { get; set; }
    /// <summary>Something the file reached changed since it last ran.</summary>
    public bool Stale { get; set; }
}

/// <summary>One test's record: its text hash, how it ended and what it reached.</summary>
public sealed class TestRecord
{
    public string Hash { get; set; } = string.Empty;
    public TestOutcome Outcome { get; set; }
    public Dictionary<string, List<string>> Reached { get; set; } = new(StringComparer.Ordinal);
    public bool Stale { get; set; }
}
