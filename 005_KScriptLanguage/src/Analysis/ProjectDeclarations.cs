/*
 * Finds type, model, enum and error declarations across a project in two passes. The first pass
 * walks the conventional folders, as remapped by the project config, depth first and without a
 * file budget, and accepts indented declarations in any script file. The second pass walks the
 * whole project breadth first, up to eight levels deep and within a file budget, reading only code
 * files and only unindented declarations. A shared path set stops a file from being read twice.
 * When a name is given, each file is skimmed for it before being recorded as used.
 */
using KScript.Syntax.Markup;
using System.Text.RegularExpressions;

namespace KScript.Language.Analysis;

/// <summary>
/// Resolves a `type`, `enum`, `model`, or `error` declaration by name across the project.
/// </summary>
internal static class ProjectDeclarations
{
    /// <summary>
    /// This limit applies only to the second pass, and a file counts against it only after test
    /// files and files already seen are skipped.
    /// </summary>
    private const int MaxFiles = 300;

    internal static readonly string[] Folders = { "types", "models", "errors" };

    /// <summary>
    /// This set is consulted only in the second pass, because the first pass descends into every
    /// child folder.
    /// </summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "node_modules", "bin", "obj", "_templates", "_components", "vendor", "tests"
    };

    /// <summary>
    /// Group 1 holds the keyword and group 2 the name. Leading spaces or tabs are allowed, so `
    /// enum Color` matches here but not in TopLevel.
    /// </summary>
    private static readonly Regex Declaration = new(
        @"^[ \t]*(type|model|enum|error)[ \t]+([A-Za-z_][A-Za-z0-9_]*)\b",
        RegexOptions.Multiline | RegexOptions.Compiled);

    // A file's own top-level declarations only (indented ones belong to another).
    private static readonly Regex TopLevel = new(
        @"^(type|model|enum|error)[ \t]+([A-Za-z_][A-Za-z0-9_]*)\b",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>The keyword a file declares the given name with, or null.</summary>
    internal static string? KindIn(IFileSystem files, string path, string name)
    {
        var text = files.ReadText(path);
        if (text == null) return null;
        // The first matching declaration wins, so a file that declares `type A` and then `error A`
        // reports "type".
        var declaration = Declaration.Matches(text).FirstOrDefault(m => m.Groups[2].Value == name);
        return declaration?.Groups[1].Value;
    }

    internal static IEnumerable<(string Name, string Path)> Find(
        IFileSystem files, string projectDir, KScript.Projects.ProjectConfig? config, string? name = null)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var folder in Folders)
        {
            // A configured path such as "/src/types/" is trimmed to "src/types", so that a leading
            // slash does not make Path.Combine drop the project folder.
            var dir = Path.GetFullPath(Path.Combine(projectDir, (config?.PathFor(folder) ?? folder).Trim('/', '\\')));
            if (!files.DirectoryExists(dir)) continue;

            var pending = new Stack<string>();
            pending.Push(dir);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                // Children are pushed unsorted and popped last in, first out, so sibling folders
                // are visited in the reverse of their listing order.
                foreach (var child in files.ListDirectories(current)) pending.Push(child);
                foreach (var path in files.ListFiles(current, "*").Where(ScriptFiles.IsScript).OrderBy(p => p, StringComparer.Ordinal))
                {
                    // seen is shared with the second pass, so files found here are not read again
                    // there.
                    if (!seen.Add(path)) continue;

                    var text = name == null ? files.ReadText(path) : files.ReadToScan(path);
                    if (text == null) continue;
                    if (name != null)
                    {
                        var passed = text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
                        files.Scanned(path, name, passed);
                        if (!passed) continue;
                        files.Used(path, text);
                        // With a name given, a file yields at most one entry, however many times
                        // it declares that name.
                        if (Declaration.Matches(text).Any(m => m.Groups[2].Value == name)) yield return (name, path);
                        continue;
                    }
                    foreach (Match match in Declaration.Matches(text)) yield return (match.Groups[2].Value, path);
                }
            }
        }

        // Anywhere else, so long as a declaration starts a line of a code file. Some projects
        // don't use the conventional folders, and those files should still resolve by name.
        var others = 0;
        var roots = new Queue<(string dir, int depth)>();
        // This pass starts again at the project folder, so files under the conventional folders
        // are reached a second time and then dropped by seen.
        roots.Enqueue((Path.GetFullPath(projectDir), 0));
        while (roots.Count > 0)
        {
            var (dir, depth) = roots.Dequeue();
            foreach (var path in files.ListFiles(dir, "*").Where(ScriptFiles.IsScript).Where(ScriptFiles.IsCode).OrderBy(p => p, StringComparer.Ordinal))
            {
                if (ScriptFiles.IsTest(path) || !seen.Add(path)) continue;
                if (++others > MaxFiles) yield break;

                var text = name == null ? files.ReadText(path) : files.ReadToScan(path);
                if (text == null) continue;
                if (name != null)
                {
                    var passed = text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
                    files.Scanned(path, name, passed);
                    if (!passed) continue;
                    files.Used(path, text);
                }
                foreach (Match match in TopLevel.Matches(text))
                {
                    if (name == null || match.Groups[2].Value == name) yield return (match.Groups[2].Value, path);
                }
            }

            // Depth 0 is the project folder, so folders down to eight levels below it are listed.
            if (depth >= 8) continue;
            foreach (var child in files.ListDirectories(dir).OrderBy(c => c, StringComparer.Ordinal))
            {
                var folder = Path.GetFileName(child);
                if (folder.StartsWith('.') || Skipped.Contains(folder)) continue;
                roots.Enqueue((child, depth + 1));
            }
        }
    }
}
