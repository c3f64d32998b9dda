using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>One type error the checker found in a strict script: where it is, its code and its message.</summary>
public sealed record StrictProblem(int Offset, string Code, string Message);

/// <summary>
/// Strict projects: scripts whose type errors stop the run instead of only <c>kscript check</c> reporting them.
///
/// A script is strict when its markup has a <c>strict</c> element, or when it is a file in a project whose configuration sets <c>strict</c>.
/// Both are opt-in: ordinary scripts and ordinary projects are untouched.
///
/// The check itself is injected through <see cref="Checker"/> rather than referenced, so this class does no checking of its own.
/// </summary>
public static class StrictTypes
{
    /// <summary>The markup element that declares a script strict.</summary>
    public const string Element = "strict";

    /// <summary>The installed checker: given a script's path and text, it returns the problems it found.</summary>
    public static Func<string, string, IReadOnlyList<StrictProblem>> Checker { get; set; }

    /// <summary>Whether the markup has a <c>strict</c> element among its children.</summary>
    public static bool Declares(MarkupElement root)
    {
        return root != null && root.ChildElements.Any(e => e.Name == Element);
    }

    /// <summary>True when the module's own markup declares it, or it is a file in a strict project. Code strings have no path and are never project-strict.</summary>
    public static bool IsStrict(Module module)
    {
        // Declares is checked first, so a code string with no path is still strict through its own
        // markup. The path check keeps it away from any project lookup.
        return Declares(module.Root) || (module.Path != null && ProjectIsStrict(module.Directory));
    }

    /// <summary>The projects that have been read, by the directory they were found from, and when each file was last written so a query can tell they have changed.</summary>
    private static readonly ConcurrentDictionary<string, ProjectEntry> Projects = new ConcurrentDictionary<string, ProjectEntry>(StringComparer.Ordinal);

    /// <summary>Whether the project found from a directory is strict. The project is read again once its file has changed.</summary>
    public static bool ProjectIsStrict(string directory)
    {
        if (directory == null) return false;

        ProjectEntry made;
        // A cached entry is used only while its file's write time is unchanged. An entry made when
        // no file was found stays until Forget, so a project file added later goes unseen until
        // then.
        if (Projects.TryGetValue(directory, out var entry) && Fresh(entry))
        {
            return entry.Strict;
        }

        // A stale or missing entry is replaced whole. Two callers may both load it, and whichever
        // assignment runs last is kept.
        Projects[directory] = made = Load(directory);
        return made.Strict;
    }

    /// <summary>Whether a project entry still matches its file, or had no file to begin with.</summary>
    private static bool Fresh(ProjectEntry entry)
    {
        // This compares for equality, not for later-than, so a file put back with an older write
        // time also counts as changed.
        return entry.File == null || System.IO.File.GetLastWriteTimeUtc(entry.File) == entry.Modified;
    }

    /// <summary>Reads a project. No project is not strict, and a project file that will not load is not strict either.</summary>
    private static ProjectEntry Load(string directory)
    {
        var file = KScript.Projects.ProjectConfig.Find(directory);
        if (file == null) return new ProjectEntry(null, DateTime.MinValue, false);

        var modified = System.IO.File.GetLastWriteTimeUtc(file);
        // A file that throws ProjectConfigException is cached with its write time, so the script
        // runs non-strict until the file is saved again. Other exceptions reach the caller.
        try { return new ProjectEntry(file, modified, KScript.Projects.ProjectConfig.Load(file).Strict); }
        catch (KScript.Projects.ProjectConfigException) { return new ProjectEntry(file, modified, false); }
    }

    /// <summary>The problems in a module's text, found by the checker. None when no checker is installed, or the module is not strict.</summary>
    /// <remarks>
    /// A module's problems are kept by its path and text, so an edit to its text is simply a new key.
    /// </remarks>
    public static IReadOnlyList<StrictProblem> Problems(Module module)
    {
        if (Checker == null || module.Source == null || !IsStrict(module)) return Array.Empty<StrictProblem>();

        var text = module.Source.Text;
        // The key holds the whole text, so each edited version adds an entry that only Forget
        // removes. A checker that returns null is stored as no problems.
        return Checked.GetOrAdd((module.Path, text), key => Checker(key.Path, key.Text) ?? Array.Empty<StrictProblem>());
    }

    /// <summary>The problems found so far, by the module's path and text.</summary>
    private static readonly ConcurrentDictionary<(string Path, string Text), IReadOnlyList<StrictProblem>> Checked = new ConcurrentDictionary<(string Path, string Text), IReadOnlyList<StrictProblem>>();

    /// <summary>Lets a project and its problems be read again, after the facts the checker works from have changed.</summary>
    public static void Forget()
    {
        Projects.Clear();
        Checked.Clear();
    }

    /// <summary>The first problem's position and a note on the rest.</summary>
    public static string Describe(IReadOnlyList<StrictProblem> problems)
    {
        var first = problems[0];
        // This needs at least one problem. For example, 3 problems give "There are 2 more type
        // errors", and 1 problem gives no note.
        var rest = problems.Count == 1
            ? string.Empty
            : problems.Count == 2
                ? " There is 1 more type error; kscript check lists them all."
                : $" There are {problems.Count - 1} more type errors; kscript check lists them all.";
        return $"This script is strict, so it doesn't run with a type error. {first.Message} ({first.Code}){rest}";
    }

    /// <summary>What a project file was when it was read.</summary>
    private sealed record ProjectEntry(string File, DateTime Modified, bool Strict);
}
