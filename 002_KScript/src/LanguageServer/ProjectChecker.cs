using System.Text.Json;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Language.Rules;
using KScript.Projects;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Runtime.Timing;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.LanguageServer;

/// <summary>
/// The diagnostics a project has: what each file in it would report, by file, as commands and editors both
/// see them. One instance serves one process: a server holds it for its open workspace, a check run for one.
/// </summary>
public sealed class ProjectChecker
{
    private readonly IFileSystem files;
    private readonly LanguageCatalog catalog;
    private readonly bool all;
    /// <summary>
    /// One cache per project, keyed by its directory's full path, so two spellings of the same
    /// directory share a cache.
    /// </summary>
    private readonly Dictionary<string, CheckCache> caches = new(StringComparer.Ordinal);
    /// <summary>
    /// Each project's settings fingerprint, with the config instance it was hashed from, so the
    /// hash is recomputed only when a different config object arrives.
    /// </summary>
    private readonly Dictionary<string, (ProjectConfig Config, string Key)> settingsKeys = new(StringComparer.Ordinal);

    /// <summary>
    /// With all set, caches start empty instead of loading saved results, so every file is checked
    /// afresh.
    /// </summary>
    public ProjectChecker(IFileSystem? files = null, LanguageCatalog? catalog = null, bool all = false)
    {
        this.files = files ?? DiskFileSystem.Instance;
        this.catalog = catalog ?? LanguageCatalog.Default;
        this.all = all;
    }

    /// <summary>Every diagnostic in a file's text with the project's rules applied.</summary>
    public DocumentAnalysis Analyze(string text, string path, ProjectConfig? config, DocumentKind? kind = null, string lintPath = "")
        => Lint(Analyze(text, path, config, files, catalog, kind), config, lintPath == string.Empty ? path : lintPath);

    public static IReadOnlyList<Dictionary<string, object?>> ProblemsAsValues(string path)
    {
        var text = File.ReadAllText(path);
        var config = ProjectConfig.FindAndLoad(Path.GetDirectoryName(path));
        var source = new SourceText(text);
        var problems = new ProjectChecker(all: true)
            .Analyze(text, path, config, null, null!)
            .Diagnostics;
        return problems.OrderBy(d => d.Span.Start).Select(d =>
        {
            var start = source.GetPosition(d.Span.Start);
            var end = source.GetPosition(d.Span.End);
            return new Dictionary<string, object?>
            {
                ["line"] = (double)(start.Line + 1),
                ["column"] = (double)(start.Character + 1),
                ["end_line"] = (double)(end.Line + 1),
                ["end_column"] = (double)(end.Character + 1),
                ["severity"] = d.Severity.ToString().ToLowerInvariant(),
                ["code"] = d.Code,
                ["message"] = d.Message,
                ["fixes"] = d.Fixes.Select(f => (object)f.Title).ToList()
            };
        }).ToList();
    }

    /// <summary>
    /// Results taken from the cache instead of re-analysed, summed over every project this instance
    /// has seen.
    /// </summary>
    public int Reused => caches.Values.Sum(c => c.Reused);

    /// <summary>
    /// This file's diagnostics, with the files it reads settled where they mean the same as last time.
    /// <paramref name="named"/> keeps a lint a non-.kscript file wears from keying on the file's own name the way it would a project's entry's.
    /// </summary>
    public List<Diagnostic> Problems(string file, string text, ProjectConfig? config, bool named = false)
    {
        // A file without a project config file gets no cache and is analysed every time.
        var cache = CacheFor(config, out var settings);
        List<Diagnostic> diagnostics;
        // The phase may be null, and finally ends it even when analysis throws.
        var analyse = Timings.Phase("analyse", file);
        try
        {
            diagnostics = cache is null
                ? Analyze(text, file, config, files, catalog).Diagnostics
                : cache.Check(file, text, settings!, fs => Analyze(text, file, config, fs, catalog).Diagnostics);
        }
        finally
        {
            analyse?.Leave();
        }

        var lint = Timings.Phase("lint", file);
        try
        {
            // Passing no file name keeps the lint from keying on it.
            return LintRules.Apply(diagnostics, config, named ? null : file);
        }
        finally
        {
            lint?.Leave();
        }
    }

    /// <summary>Forget the files in the cache already re-read from disk, so one builder's writes are seen by the others.</summary>
    public void Refresh()
    {
        foreach (var cache in caches.Values)
            cache.Refresh();
    }

    public void Save()
    {
        // Each cache is written under the project directory it was keyed by.
        foreach (var (cachePath, cache) in caches)
            cache.Save(cachePath);
    }

    /// <summary>Parse and check, through the files as <paramref name="files"/> sees them, with the project's rules applied.</summary>
    private static DocumentAnalysis Analyze(string text, string path, ProjectConfig? config, IFileSystem files,
        LanguageCatalog catalog, DocumentKind? kind = null)
    {
        return Analyzer.Analyze(text, path, files, catalog, kind, DocumentRules.ForProject(config?.Directory, files));
    }

    private static DocumentAnalysis Lint(DocumentAnalysis analysis, ProjectConfig? config, string path)
    {
        LintRules.Apply(analysis.Diagnostics, config, path);
        return analysis;
    }

    /// <summary>The project's checking cache and the key of the settings it was last run with, or null for a file without one.</summary>
    private CheckCache? CacheFor(ProjectConfig? config, out string? settings)
    {
        // Settings stay null whenever no cache is returned.
        settings = null;
        if (config?.FilePath is null)
            return null;

        var key = Path.GetFullPath(config.Directory);
        if (!caches.TryGetValue(key, out var cache))
            caches[key] = cache = all ? CheckCache.Empty(files) : CheckCache.Load(key, files);

        // A config loaded again is a new instance and is re-hashed even if unchanged; the same
        // instance reuses its key.
        if (!settingsKeys.TryGetValue(key, out var known) || !ReferenceEquals(known.Config, config))
            settingsKeys[key] = known = (config, SourceFingerprint.Hash(CheckCommand.DescribeConfig(config)));
        settings = known.Key;
        return cache;
    }

    /// <summary>The scripts and pages under a folder, each in its own project or in the folder's.</summary>
    public static IEnumerable<string> FilesIn(string folder, Func<string, ProjectConfig?> configFor, IFileSystem? files = null)
    {
        files ??= DiskFileSystem.Instance;
        // Whether the folder is a site is decided once, for the top folder only, and applies to
        // every file outside a project.
        var site = IsSite(folder, files);
        // The config lookup runs once per directory, however many files the directory holds.
        var projectByDir = new Dictionary<string, ProjectConfig?>(StringComparer.Ordinal);
        foreach (var file in AllFiles(folder, files))
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(file))!;
            if (!projectByDir.TryGetValue(directory, out var project))
                projectByDir[directory] = project = configFor(directory);

            if (project is not null)
            {
                // Exclusion is tested first, so an excluded file is skipped even when included.
                if (!project.IsExcluded(file) && project.IsIncluded(file))
                    yield return file;
            }
            else if (!Path.GetRelativePath(folder, file).Replace('\\', '/').Split('/').Contains("_templates"))
            {
                // A site's files are its scripts and pages; a plain folder's are its scripts
                if (IsScriptName(file) || (site && IsPageName(file)))
                    yield return file;
            }
        }
    }

    /// <summary>A folder's files, walked through the file system.</summary>
    private static IEnumerable<string> AllFiles(string folder, IFileSystem files)
    {
        // An explicit stack, not recursion, so deep trees cannot exhaust the call stack; a
        // directory's files come before any of its subdirectories'.
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            foreach (var file in files.ListFiles(dir, "*"))
                yield return file;
            foreach (var directory in files.ListDirectories(dir))
                pending.Push(directory);
        }
    }

    /// <summary>The projects under a folder, nearest first.</summary>
    public static IEnumerable<string> ProjectsIn(string folder, IFileSystem? files = null, int depth = 4)
    {
        files ??= DiskFileSystem.Instance;

        // The project the folder lies in wins: a client with that folder open wants just it
        for (var dir = folder; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            if (files.FileExists(Path.Combine(dir, "kscript.json")))
                return [dir];

        var found = new List<string>();
        var level = new List<string> { folder };
        // Breadth-first, so shallower projects come first; depth 4 searches down to four levels
        // below the folder.
        for (var d = 0; d < depth && level.Count > 0; d++)
        {
            var next = new List<string>();
            foreach (var dir in level)
                foreach (var child in files.ListDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
                {
                    var name = Path.GetFileName(child);
                    // Hidden, build-output and package folders are never searched.
                    if (name.StartsWith('.') || name == "bin" || name == "obj" || name == "node_modules")
                        continue;
                    // A found project's own subfolders are not searched, so projects nested inside
                    // it are not returned.
                    if (files.FileExists(Path.Combine(child, "kscript.json"))) found.Add(child);
                    else next.Add(child);
                }
            level = next;
        }
        return found;
    }

    // A folder holding any of these is a site, whose pages are checked along with its scripts
    private static readonly string[] SiteMarkers = ["_components", "_layouts", "_layout.html", "kscript.json"];
    private static bool IsSite(string folder, IFileSystem files)
        => SiteMarkers.Any(m => files.DirectoryExists(Path.Combine(folder, m)) || files.FileExists(Path.Combine(folder, m)));

    public static bool IsScriptName(string f) => ScriptFiles.IsScript(f);
    /// <summary>
    /// Extensions match case-insensitively, so page.HTML counts.
    /// </summary>
    public static bool IsPageName(string f) => f.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
        || f.EndsWith(".md", StringComparison.OrdinalIgnoreCase);
}
