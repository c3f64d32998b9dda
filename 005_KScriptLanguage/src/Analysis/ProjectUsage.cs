using KScript.Language.Catalog;
using KScript.Projects;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Result of a whole-project usage query: the names a file is imported under and the
/// files that import it. Per-file analysis reuses <see cref="Analyzer"/>.
/// </summary>
public sealed class ProjectUses
{
    /// <summary>Distinct identifiers the target path is imported under across the project.</summary>
    public HashSet<string> Names { get; } = new(StringComparer.Ordinal);

    /// <summary>Project files that import the target, absolute paths, pages first.</summary>
    public List<string> Importers { get; } = new();
}

public static class ProjectUsage
{
    internal static int MaxFiles = 2000;

    private static readonly string[] Extensions = { ".kscript", ".ks.xml", ".html", ".htm", ".md" };

    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin", "obj", "node_modules"
    };

    internal static int CacheLimit = 512;

    private static readonly object Gate = new();
    /// <summary>
    /// Entries are keyed by full path. The uses depend on the target as well as the file, so an
    /// entry holds only while both texts are unchanged.
    /// </summary>
    private static readonly Dictionary<string, (string text, string targetText, HashSet<(string, string)> uses, HashSet<string> imports)> Cache = new(StringComparer.Ordinal);

    public static ProjectUses Find(string path, string text, IFileSystem? files, LanguageCatalog? catalog = null)
    {
        var result = new ProjectUses();
        if (string.IsNullOrEmpty(path)) return result;
        files ??= DiskFileSystem.Instance;

        var target = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(target)!;
        // Everything before the first dot, e.g. "card.ks.xml" gives "card".
        var stem = Path.GetFileName(target).Split('.')[0];

        // Without a project config of its own, the folder falls back to the site root it belongs to.
        var root = ProjectRoot(directory, files) ?? TemplateContracts.FindSiteRoot(files, directory);

        var candidates = new List<(string file, string text)>();
        // With no root found, only the target's own folder is listed, not its subfolders.
        foreach (var file in ProjectFiles(root ?? directory, recursive: root != null, files))
        {
            if (SamePath(file, target)) continue;
            var read = files.ReadToScan(file);
            if (read == null) continue;
            candidates.Add((file, read));
        }

        // Files are followed transitively by mention of the target's stem, its declared type
        // names and the stems of files already reached; only those are analysed in full.
        var reaches = Reaching(candidates, stem, files, DeclaredTypeNames(target, text));

        foreach (var (file, read) in candidates)
        {
            // A non-script file whose companion is the target counts even when not reached.
            var companion = MarkupParser.KindFromPath(file) != DocumentKind.Script && SamePath(TemplateContracts.CompanionFile(files, file), target);
            if (!companion && !reaches.Contains(file)) continue;

            // Only files analysed in full have their text recorded. The others are known only by
            // what they were scanned for.
            files.Used(file, read);
            var (names, imports) = UsesOf(file, read, target, text, files, catalog);
            // A companion counts as an importer without an import link. Names come only from uses
            // whose path is the target.
            if (companion || imports.Any(i => SamePath(i, target))) result.Importers.Add(file);
            foreach (var (importPath, name) in names)
            {
                if (SamePath(importPath, target)) result.Names.Add(name);
            }
        }

        // Pages first: a family with pages worth showing should not lead with includes.
        var pages = result.Importers.Where(f => MarkupParser.KindFromPath(f) == DocumentKind.Page).ToList();
        // Except keeps the order of the remaining importers, so each group stays in walk order.
        var rest = result.Importers.Except(pages).ToList();
        result.Importers.Clear();
        result.Importers.AddRange(pages.Concat(rest));
        return result;
    }

    // Files that mention the stem or one of the type names, followed through the stems
    // of files already reached.
    private static HashSet<string> Reaching(List<(string file, string text)> texts, string stem, IFileSystem files, IEnumerable<string> typeNames)
    {
        var importers = new HashSet<string>(StringComparer.Ordinal);
        // Matching is a case-insensitive substring test, so "user" also reaches a file mentioning
        // "superuser". The only cost is an extra full analysis. The case-insensitive set keeps
        // each name to a single queueing, which also ends the loop.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { stem };
        var queue = new Queue<string>();
        queue.Enqueue(stem);

        foreach (var name in typeNames)
        {
            if (names.Add(name)) queue.Enqueue(name);
        }

        while (queue.Count > 0)
        {
            var name = queue.Dequeue();
            foreach (var (file, text) in texts)
            {
                // A file already reached is not scanned again. Each negative check is recorded, so
                // a cached result lapses when a file gains the name.
                if (importers.Contains(file)) continue;
                var mentions = text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
                files.Scanned(file, name, mentions);
                if (!mentions) continue;

                importers.Add(file);
                var bound = Path.GetFileName(file).Split('.')[0];
                // A file's stem is followed once it is reached, so a file that mentions only an
                // importer is reached too. Full analysis below decides whether it really imports
                // the target.
                if (bound.Length > 0 && names.Add(bound)) queue.Enqueue(bound);
            }
        }

        return importers;
    }

    private static IEnumerable<string> DeclaredTypeNames(string target, string text)
    {
        var config = ProjectConfig.Find(Path.GetDirectoryName(target)!);
        if (config == null || string.IsNullOrEmpty(text)) return Enumerable.Empty<string>();

        // Only a project that uses declaration-only native files gains anything here; one that
        // doesn't must not pay a parse of every `.ks.xml` in it.
        try
        {
            // A config that fails to load gives no type names rather than failing the whole query.
            if (!ProjectConfig.Load(config).NativeFiles().Any(f => SamePath(f, target))) return Enumerable.Empty<string>();
        }
        catch (ProjectConfigException)
        {
            return Enumerable.Empty<string>();
        }

        // Only direct `type` and `enum` children of the first root element are taken.
        var root = MarkupParser.Parse(new SourceText(text), MarkupParser.KindFromPath(target), target)
            .RootElements.FirstOrDefault();
        return root?.ChildElements
            .Where(e => e.Name == "type" || e.Name == "enum")
            .Select(e => e.GetAttributeValue("name")?.Trim())
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!) ?? Enumerable.Empty<string>();
    }

    internal static void ClearCache()
    {
        lock (Gate)
        {
            Cache.Clear();
        }
    }

    private static (HashSet<(string path, string name)> uses, HashSet<string> imports) UsesOf(
        string file, string text, string target, string targetText, IFileSystem files, LanguageCatalog? catalog)
    {
        var full = Path.GetFullPath(file);
        lock (Gate)
        {
            if (Cache.TryGetValue(full, out var cached) && cached.text == text && cached.targetText == targetText)
            {
                return (cached.uses, cached.imports);
            }
        }

        // Analysis runs outside the lock, so two callers may analyse the same file at once. The
        // later write replaces the earlier. The importer is analysed on its own: a project-wide
        // analysis would ask for its own importers, and two files that reach each other never end.
        var analysis = Analyzer.AnalyzeFile(text, file, files, catalog);
        var uses = new HashSet<string>(
            analysis.Links.Where(l => l.Kind == "import").Select(l => l.TargetPath), StringComparer.Ordinal);
        lock (Gate)
        {
            // A full cache is emptied entirely rather than losing a single entry.
            if (Cache.Count >= CacheLimit) Cache.Clear();
            Cache[full] = (text, targetText, analysis.ExternalUses, uses);
        }

        return (analysis.ExternalUses, uses);
    }

    /// <summary>
    /// Files under a folder with a recognised extension, bounded in number.
    /// </summary>
    public static IEnumerable<string> FilesUnder(string folder, IFileSystem? files)
        => ProjectFiles(folder, recursive: true, files ?? DiskFileSystem.Instance);

    /// <summary>The nearest folder at or above this one that declares a project, or null.</summary>
    internal static string? ProjectRoot(string folder, IFileSystem files)
    {
        // Path.GetDirectoryName returns null at a filesystem root, which ends the search.
        for (var directory = folder; !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
        {
            if (files.FileExists(Path.Combine(directory, "kscript.json"))) return directory;
        }
        return null;
    }

    internal static IEnumerable<string> ProjectFiles(string folder, bool recursive, IFileSystem files)
    {
        // One budget across directories: per-directory limiting would still let a large
        // project be walked end to end.
        var count = 0;
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            foreach (var file in files.ListFiles(dir, "*").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (!Extensions.Any(e => file.EndsWith(e, StringComparison.OrdinalIgnoreCase))) continue;
                // Only files with a recognised extension count toward MaxFiles.
                if (++count > MaxFiles) yield break;
                yield return file;
            }
            if (!recursive) continue;
            // Folders are pushed in descending order so they pop in ascending ordinal order,
            // giving a sorted depth-first walk.
            foreach (var child in files.ListDirectories(dir).OrderByDescending(d => d, StringComparer.Ordinal))
            {
                var folderName = Path.GetFileName(child);
                if (!folderName.StartsWith(".", StringComparison.Ordinal) && !SkippedFolders.Contains(folderName)) pending.Push(child);
            }
        }
    }

    /// <summary>
    /// Case is ignored on Windows and macOS. A null on either side is never the same path, even
    /// null against null.
    /// </summary>
    private static bool SamePath(string? a, string? b)
        => a != null && b != null && string.Equals(
            Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
