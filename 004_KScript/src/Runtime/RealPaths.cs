using System;
using System.IO;
using System.Linq;

namespace KScript.Runtime;

public static class RealPaths
{
    /// <summary>
    /// Bounds how many links one resolution may follow. The count is passed down through the
    /// recursion, so a loop of links ends in this error instead of recursing without end.
    /// </summary>
    const int MaxLinks = 40;

        // Comparisons of paths that ran work out or must start with.
        static StringComparison Comparison =>
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// The full path as the real file system reaches it: symbolic links
    /// resolved at every step, and whatever is missing passed through
    /// unchanged.
    /// </summary>
    public static string Of(string path) =>
        Of(Path.Combine(Directory.GetCurrentDirectory(), path), 0);

    static string Of(string full, int links)
    {
        // The root is kept as written. Splitting on both separators with empty entries dropped
        // turns "a//b" into two parts.
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var current = root;
        var parts = full.Substring(root.Length)
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);

        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i] == ".")
                continue;
            if (parts[i] == "..")
            {
                // Climbs from the resolved prefix, so a link already followed is not undone by text.
                current = Path.GetDirectoryName(current) ?? current;
                continue;
            }

            var step = Path.Combine(current, parts[i]);
            var target = LinkTarget(step);

            if (target != null)
            {
                if (++links > MaxLinks)
                    throw new KScriptException($"'{full}' goes through more than {MaxLinks} links.", "Permission");

                // A relative target is read from the folder holding the link, while Path.Combine
                // keeps an absolute one as it is. The target is resolved again because it can
                // itself pass through links.
                step = Of(Path.Combine(current, target), links);
            }
            else if (!File.Exists(step) && !Directory.Exists(step) && !parts.Skip(i + 1).Contains(".."))
            {
                // What is missing is passed through with the rest of its
                // parts as they are.
                return Path.Combine([step, .. parts.Skip(i + 1)]);
            }

            // The resolved prefix so far: every later part is looked up under it, not under the
            // path as written.
            current = step;
        }

        return current;
    }

    static string LinkTarget(string path)
    {
        try
        {
            return new FileInfo(path).LinkTarget;
        }
        catch (IOException)
        {
            // Not there, or not a link.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Could not be read: treated as no link.
            return null;
        }
    }

    /// <summary>Whether the path is the folder itself or one inside it.</summary>
    public static bool IsInside(string path, string folder)
    {
        var full = Of(path);
        // Trimmed so "folder/" and "folder" compare the same.
        var base_ = Path.TrimEndingDirectorySeparator(Of(folder));

        // A root keeps its trailing separator: it is not added again.
        var prefix = Path.EndsInDirectorySeparator(base_) ? base_ : base_ + Path.DirectorySeparatorChar;
        // The separator in the prefix keeps "/data-old/x" from counting as inside "/data".
        return string.Equals(full, base_, Comparison) ||
               full.StartsWith(prefix, Comparison);
    }

    /// <summary>
    /// The path named from the folder, with / separators, or null when
    /// it is not inside it.
    /// </summary>
    public static string RelativeInside(string path, string folder) =>
        IsInside(path, folder) ? Path.GetRelativePath(Of(folder), Of(path)).Replace('\\', '/') : null;
}
