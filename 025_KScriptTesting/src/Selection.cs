/*
 * Decides, for each test file, whether a run can skip it, run only some of its tests or run all of
 * it. It does this by comparing the current source fingerprints with the graph saved after an
 * earlier run, and it then builds the graph for the next run. The constructor captures
 * setting-file hashes and the sorted script list. In Changed mode it also diffs the supplied
 * earlier contents against disk, and from all this it settles FullRunReason. PlanFor is asked once
 * per file during a run, and Update takes the results afterwards. Both read disk fingerprints
 * through one per-instance cache keyed by project-relative path.
 */
using KScript.Projects;
using KScript.Runtime.Dependencies;
using KScript.Syntax.Markup;

namespace KScript.Testing;

/// <summary>
/// All turns selection off, Changed diffs against supplied earlier contents and Failed reruns only
/// recorded failures; Affected has no named branch and is what the constructor and PlanFor fall
/// through to.
/// </summary>
public enum TestSelectionMode { All, Affected, Failed, Changed }

/// <summary>
/// Compares the project with the recorded graph of an earlier run and decides which files and tests can be skipped.
/// Settings, new scripts and kscript's own version make everything run.
/// </summary>
public sealed class TestSelection
{
    /// <summary>
    /// Maps the file name of each top-level setting file to its content hash; it is compared with
    /// graph.Settings and copied into the next graph.
    /// </summary>
    private readonly Dictionary<string, string> settings;
    /// <summary>
    /// Holds ordinal-sorted, slash-separated relative paths of non-test scripts; it is used to spot
    /// new scripts and is saved into the next graph.
    /// </summary>
    private readonly List<string> scripts;
    /// <summary>
    /// A null fingerprint is cached as well, so a missing file is not looked up again.
    /// </summary>
    private readonly Dictionary<string, SourceFingerprint?> current = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only in Changed mode: a null set means the whole file counts as changed, while an
    /// empty set means only its test hashes differ.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>?> changedParts = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the test hashes taken from each file's earlier content, so PlanFor can tell new or
    /// edited tests from unchanged ones.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>?> testsBefore = new(StringComparer.Ordinal);

    private TestSelection(string projectRoot, TestGraph? graph, TestSelectionMode mode, IReadOnlyDictionary<string, string>? before = null)
    {
        ProjectRoot = Path.GetFullPath(projectRoot);
        Graph = graph;
        Mode = mode;
        settings = SettingsFingerprints(ProjectRoot);
        scripts = ProjectScripts(ProjectRoot);
        // FullRunReason stays null here, but Selective is still false because the mode is All.
        if (mode == TestSelectionMode.All)
            return;
        // This must run before FullRunReason is computed, since the Changed branch reads
        // ChangedFiles.
        if (mode == TestSelectionMode.Changed)
            CompareWith(before ?? new Dictionary<string, string>());
        // Changed mode looks only at supplied setting files that differ, and Failed mode ignores
        // settings and new scripts. Affected reports the first differing setting, then the first
        // new script in ordinal order.
        FullRunReason = graph is null
            ? "there is no record of an earlier run"
            : graph.Build != TestGraph.CurrentBuild ? "kscript changed since the last run"
            : mode == TestSelectionMode.Changed ? (ChangedFiles.FirstOrDefault(IsSetting) is { } setting ? setting + " changed" : null)
            : mode == TestSelectionMode.Failed ? null
            : ChangedSetting(graph) is { } name ? name + " changed"
            : scripts.Except(graph.Scripts, StringComparer.Ordinal).FirstOrDefault() is { } added ? added + " is new" : null;
    }

    public string ProjectRoot { get; }
    public TestGraph? Graph { get; }
    public TestSelectionMode Mode { get; }

    /// <summary>The reason everything reruns, or <c>null</c> when work can be skipped.</summary>
    public string? FullRunReason { get; }

    public bool Selective => Mode != TestSelectionMode.All && FullRunReason is null;

    public static TestSelection For(string projectRoot, TestSelectionMode mode) =>
        new(projectRoot, TestGraph.Load(projectRoot), mode);

    /// <summary>
    /// Takes an already loaded graph instead of reading it from the project.
    /// </summary>
    internal static TestSelection For(string projectRoot, TestGraph? graph, TestSelectionMode mode) =>
        new(projectRoot, graph, mode);

    public static TestSelection ForChanges(string projectRoot, IReadOnlyDictionary<string, string> before) =>
        new(projectRoot, TestGraph.Load(projectRoot), TestSelectionMode.Changed, before);

    /// <summary>Project-relative paths that differ from what was recorded.</summary>
    public IReadOnlyCollection<string> ChangedFiles => changedParts.Keys;

    /// <summary>
    /// Uses the same name rule as SettingsFingerprints, applied here to relative paths.
    /// </summary>
    private static bool IsSetting(string rel) =>
        rel == "kscript.json" || rel == ".env" || rel.StartsWith(".env.", StringComparison.Ordinal);

    private void CompareWith(IReadOnlyDictionary<string, string> before)
    {
        foreach (var (rel, content) in before)
        {
            // Normalises the key with Relative so it matches the keys PlanFor looks up.
            var path = Relative(Path.Combine(ProjectRoot, rel));
            var now = Current(path);
            // A null content means the file did not exist earlier, so the file is marked wholly
            // changed below.
            var earlier = content is null ? null : SourceFingerprint.Of(path, content);
            if (earlier is not null)
                testsBefore[path] = new HashSet<string>(earlier.Tests, StringComparer.Ordinal);
            if (earlier is null || now is null)
                changedParts[path] = null;
            else
            {
                var parts = new HashSet<string>(StringComparer.Ordinal);
                // The union compares declarations that were added or removed as well as those
                // kept, and "*" stands for everything outside named declarations.
                foreach (var name in earlier.Declarations.Keys.Union(now.Declarations.Keys).Append("*"))
                    if (earlier.Of(name) != now.Of(name))
                        parts.Add(name);
                // An unchanged file gets no entry at all; a file whose only difference is its test
                // hashes gets an empty set.
                if (parts.Count > 0 || !earlier.Tests.SequenceEqual(now.Tests))
                    changedParts[path] = parts;
            }
        }
    }

    /// <summary>Whether a changed file, or a changed part of one, is among what was reached.</summary>
    private bool InChanges(Dictionary<string, List<string>> reached)
    {
        // An empty parts set never matches a name, so a test-only edit does not count as a changed
        // dependency here.
        foreach (var (rel, names) in reached)
        {
            if (!changedParts.TryGetValue(rel, out var parts))
                continue;
            if (parts is null || names.Any(parts.Contains))
                return true;
        }
        return false;
    }

    /// <summary>
    /// For example, CI="true" or "1" gives true, while "FALSE", "0", an empty value or an unset
    /// variable gives false.
    /// </summary>
    public static bool InCi(Func<string, string?>? env = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        var value = env("CI");
        return !string.IsNullOrEmpty(value) && !value.Equals("false", StringComparison.OrdinalIgnoreCase) && value != "0";
    }

    /// <summary>What must be run for a file; an empty filter means everything.</summary>
    public TestFilePlan PlanFor(string file)
    {
        if (!Selective)
            return TestFilePlan.All;
        var rel = Relative(file);
        // A file with no record is new, so it runs fully; in Failed mode it cannot hold a recorded
        // failure, so it is skipped.
        if (!Graph!.Files.TryGetValue(rel, out var record))
            return Mode == TestSelectionMode.Failed ? new TestFilePlan { Skip = true } : TestFilePlan.All;
        // The file errored last time, so its recorded tests are not complete enough to select
        // from.
        if (record.Error)
            return TestFilePlan.All;

        if (Mode == TestSelectionMode.Changed)
        {
            if (InChanges(record.Reached))
                return TestFilePlan.All;
            testsBefore.TryGetValue(rel, out var earlier);
            var fileChanged = changedParts.ContainsKey(rel);
            // Skips only when the file itself is unchanged and no recorded test reached a change.
            if (!fileChanged && !record.Tests.Values.Any(t => InChanges(t.Reached)))
                return new TestFilePlan { Skip = true };
            // A test that was not there before, that has no record, or whose own dependencies moved.
            return new TestFilePlan { ShouldRun = test =>
                (fileChanged && earlier?.Contains(SourceFingerprint.TestHash(test.Element, test.Module.Source)) != true)
                || !record.Tests.TryGetValue(test.FullName, out var t) || InChanges(t.Reached) };
        }

        if (Mode == TestSelectionMode.Failed)
        {
            // With no recorded failure there is nothing to rerun in this file.
            if (!record.Tests.Values.Any(t => t.Outcome == TestOutcome.Failed))
                return new TestFilePlan { Skip = true };
            return new TestFilePlan { ShouldRun = test =>
                record.Tests.TryGetValue(test.FullName, out var t) && t.Outcome == TestOutcome.Failed };
        }

        // A stale record, or any change in what collecting the file reached, can alter every test.
        if (record.Stale || Changed(record.Reached))
            return TestFilePlan.All;
        var current = Current(rel);
        // An equal ordered hash list means no test was added, removed or edited since the record
        // was made.
        if (current is not null && current.Tests.SequenceEqual(record.TestHashes)
            && !record.Tests.Values.Any(NeedsRun))
            return new TestFilePlan { Skip = true };
        // Runs a test that is unrecorded, edited, previously skipped, failed, stale or whose
        // dependencies changed.
        return new TestFilePlan { ShouldRun = test =>
            !record.Tests.TryGetValue(test.FullName, out var t) || t.Hash != SourceFingerprint.TestHash(test.Element, test.Module.Source)
            || t.Outcome == TestOutcome.Skipped || NeedsRun(t) };
    }

    private bool NeedsRun(TestRecord test) =>
        test.Outcome == TestOutcome.Failed || test.Stale || Changed(test.Reached);

    /// <summary>
    /// A name with no recorded hash counts as changed. A file that no longer exists gives a null
    /// fingerprint, which also counts as changed.
    /// </summary>
    private bool Changed(Dictionary<string, List<string>> reached)
    {
        foreach (var (rel, names) in reached)
        {
            Graph!.Fingerprints.TryGetValue(rel, out var known);
            var now = Current(rel);
            foreach (var name in names)
            {
                string? was = known is not null && known.TryGetValue(name, out var hash) ? hash : null;
                if (was is null || was != now?.Of(name))
                    return true;
            }
        }
        return false;
    }

    private string? ChangedSetting(TestGraph graph)
    {
        // The union catches settings that were added or removed, and the ordinal order keeps the
        // reported name deterministic.
        foreach (var name in settings.Keys.Union(graph.Settings.Keys).OrderBy(n => n, StringComparer.Ordinal))
        {
            settings.TryGetValue(name, out var now);
            graph.Settings.TryGetValue(name, out var was);
            if (now != was)
                return name;
        }
        return null;
    }

    /// <summary>The graph for the next run; files that did not run keep their earlier record.</summary>
    public TestGraph Update(IEnumerable<TestFileResult> results)
    {
        var graph = new TestGraph { Settings = new Dictionary<string, string>(settings, StringComparer.Ordinal), Scripts = scripts.ToList() };
        // Records from a different kscript build are not carried into the new graph.
        var rerun = Graph is not null && Graph.Build == TestGraph.CurrentBuild;
        // Results with neither a collection nor an error are left out; when a path appears more
        // than once, its last result wins.
        var finished = results.Where(r => r.Collected is not null || r.Error is not null)
            .GroupBy(r => Relative(r.Path)).ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

        if (rerun)
        {
            // Files that did not run and still exist keep their record, marked stale when what they reached changed.
            foreach (var (file, record) in Graph!.Files)
                if (!finished.ContainsKey(file) && File.Exists(Absolute(file)))
                {
                    // The record object is shared with the earlier Graph, so the Stale flags below
                    // are set on that same object.
                    graph.Files[file] = record;
                    // Once a record is stale it stays stale until the file runs again.
                    if (record.Stale || Changed(record.Reached))
                        record.Stale = true;
                    foreach (var test in record.Tests.Values)
                        if (Changed(test.Reached))
                            test.Stale = true;
                }
        }

        foreach (var (file, result) in finished)
        {
            var record = new TestFileRecord
            {
                TestHashes = Current(file)?.Tests.ToList() ?? new List<string>(),
                Reached = Parts(result.Reached),
                Error = result.Error is not null
            };
            // The earlier record lets tests that did not run this time keep their result.
            var previous = rerun && Graph!.Files.TryGetValue(file, out var given) ? given : null;
            // A collected test that neither ran nor matches an earlier record with the same hash
            // is dropped from the record.
            foreach (var (name, testHash) in result.Collected ?? new List<(string, string)>())
            {
                var ran = result.Tests.LastOrDefault(t => t.FullName == name);
                if (ran is not null)
                    record.Tests[name] = new TestRecord { Hash = testHash, Outcome = ran.Outcome, Reached = Parts(ran.Reached) };
                else if (previous is not null && previous.Tests.TryGetValue(name, out var earlier) && earlier.Hash == testHash)
                {
                    // A skipped test keeps its result; one that moved on is no longer current.
                    if (Changed(earlier.Reached))
                        earlier.Stale = true;
                    record.Tests[name] = earlier;
                }
            }
            graph.Files[file] = record;
        }

        // Every file that was reached is fingerprinted for the next run.
        foreach (var file in graph.Files.Values.SelectMany(f => f.Reached.Keys.Concat(f.Tests.Values.SelectMany(t => t.Reached.Keys))).Distinct(StringComparer.Ordinal))
            if (Current(file) is { } fingerprint)
            {
                // "*" holds the hash of everything outside named declarations, matching the extra
                // name compared in CompareWith.
                var table = new Dictionary<string, string>(StringComparer.Ordinal) { ["*"] = fingerprint.RestHash };
                foreach (var (name, hash) in fingerprint.Declarations)
                    table[name] = hash;
                graph.Fingerprints[file] = table;
            }
        return graph;
    }

    /// <summary>
    /// Converts a dependency set into project-relative paths, leaving out files under .kscript/; a
    /// null set gives an empty map.
    /// </summary>
    private Dictionary<string, List<string>> Parts(DependencySet? set)
    {
        var all = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (set is null)
            return all;
        foreach (var (file, names) in set.Files)
        {
            var rel = Relative(file);
            if (!rel.StartsWith(".kscript/", StringComparison.Ordinal))
                all[rel] = names.ToList();
        }
        return all;
    }

    private SourceFingerprint? Current(string rel)
    {
        if (!current.TryGetValue(rel, out var value))
            current[rel] = value = SourceFingerprint.ForFile(Absolute(rel));
        return value;
    }

    /// <summary>
    /// For example, with root /p the file /p/src/a.ks becomes "src/a.ks", and Windows backslashes
    /// become forward slashes.
    /// </summary>
    internal string Relative(string path) =>
        Path.GetRelativePath(ProjectRoot, Path.GetFullPath(path)).Replace('\\', '/');

    private string Absolute(string rel) => Path.GetFullPath(Path.Combine(ProjectRoot, rel));

    /// <summary>
    /// Only files directly in the root are checked; an IO or access error keeps whatever was hashed
    /// before it.
    /// </summary>
    private static Dictionary<string, string> SettingsFingerprints(string root)
    {
        var all = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            foreach (var path in Directory.EnumerateFiles(root))
            {
                var name = Path.GetFileName(path);
                if (name == "kscript.json" || name == ".env" || name.StartsWith(".env.", StringComparison.Ordinal))
                    all[name] = SourceFingerprint.Hash(File.ReadAllText(path));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return all;
    }

    /// <summary>
    /// Walks folders with an explicit stack, skipping dot-folders and bin, obj and node_modules in
    /// any letter case. An error in one folder abandons the rest of that folder only.
    /// </summary>
    private static List<string> ProjectScripts(string root)
    {
        var skipped = new[] { "bin", "obj", "node_modules" };
        var found = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var folder = pending.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(folder))
                    if (ScriptFiles.IsScript(file) && !TestSettings.IsTestFileName(file))
                        found.Add(Path.GetRelativePath(root, file).Replace('\\', '/'));
                foreach (var child in Directory.EnumerateDirectories(folder))
                {
                    var name = Path.GetFileName(child);
                    if (!name.StartsWith(".", StringComparison.Ordinal) && !skipped.Contains(name, StringComparer.OrdinalIgnoreCase))
                        pending.Push(child);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Sorting makes the list independent of enumeration order, so comparing it with the
        // recorded list is stable.
        found.Sort(StringComparer.Ordinal);
        return found;
    }
}
