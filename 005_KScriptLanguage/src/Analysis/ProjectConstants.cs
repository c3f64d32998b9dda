/*
 * Walks the project breadth first and yields each const name declared in a script file, paired
 * with that file's full path. Code files declare a const with a `const` at the start of a line;
 * markup files declare one with a const element or with a let element marked const. When a name is
 * given, each file is first skimmed for it, and only files that mention it are recorded as used
 * and then searched.
 */
using KScript.Syntax.Markup;
using System.Text.RegularExpressions;

namespace KScript.Language.Analysis;

/// <summary>
/// Resolves a `const` from any script file in the project.
/// </summary>
internal static class ProjectConstants
{
    /// <summary>
    /// The budget counts every listed script file, including test files and the caller's own file,
    /// which are skipped afterwards.
    /// </summary>
    private const int MaxFiles = 300;

    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "node_modules", "bin", "obj", "_templates", "vendor"
    };

    /// <summary>
    /// Only an unindented `const` counts, and an optional `$` before the name is left out of the
    /// captured name.
    /// </summary>
    private static readonly Regex Code = new(@"^const[ \t]+\$?([A-Za-z_][A-Za-z0-9_]*)\b", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 captures a const element's name. Group 2 captures a let element's name, but only
    /// when the same tag also carries const="yes" or const="true".
    /// </summary>
    private static readonly Regex Xml = new(
        @"<(?:const\b[^>]*?\bname=""\$?([A-Za-z_][A-Za-z0-9_]*)""|let\b(?=[^>]*\bconst=""(?:yes|true)"")[^>]*?\bname=""\$?([A-Za-z_][A-Za-z0-9_]*)"")",
        RegexOptions.Compiled);

    internal static IEnumerable<(string name, string path)> Find(IFileSystem files, string projectDir, string? self, string? name = null)
    {
        var count = 0;
        var pending = new Queue<(string dir, int depth)>();
        pending.Enqueue((projectDir, 0));
        while (pending.Count > 0)
        {
            var (dir, depth) = pending.Dequeue();
            foreach (var path in files.ListFiles(dir, "*").Where(ScriptFiles.IsScript).OrderBy(p => p, StringComparer.Ordinal))
            {
                if (++count > MaxFiles) yield break;
                if (ScriptFiles.IsTest(path)) continue;
                // self is compared ordinally with the full path of each file, so it must already
                // be a full path to match.
                if (self != null && string.Equals(Path.GetFullPath(path), self, StringComparison.Ordinal)) continue;

                var text = name == null ? files.ReadText(path) : files.ReadToScan(path);
                if (text == null) continue;
                if (name != null)
                {
                    // This skim ignores case, and the exact ordinal match comes below. A file
                    // declaring `color` passes the skim for `Color` but yields nothing.
                    var passed = text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
                    files.Scanned(path, name, passed);
                    if (!passed) continue;
                    files.Used(path, text);
                }
                foreach (var declared in NamesIn(path, text))
                {
                    if (name == null || declared == name) yield return (declared, Path.GetFullPath(path));
                }
            }

            // Depth 0 is the project folder, so folders down to eight levels below it are listed.
            if (depth >= 8) continue;
            foreach (var child in files.ListDirectories(dir).OrderBy(c => c, StringComparer.Ordinal))
            {
                var folder = Path.GetFileName(child);
                if (folder.StartsWith('.') || Skipped.Contains(folder)) continue;
                pending.Enqueue((child, depth + 1));
            }
        }
    }

    private static IEnumerable<string> NamesIn(string path, string text) => ScriptFiles.IsCode(path)
        ? Code.Matches(text).Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal)
        : Xml.Matches(text).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Distinct(StringComparer.Ordinal);
}
