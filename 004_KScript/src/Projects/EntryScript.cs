namespace KScript.Projects;

/// <summary>
/// A project folder's entry script: the file a bare <c>run</c> builds, the default function it
/// then calls, and the rules that let a script claim both with a name of its own.
/// </summary>
public static class EntryScript
{
    /// <summary>The default function's name when the project pins none.</summary>
    public const string DefaultFunction = "main";

    /// <summary>The file names a folder is searched for, in priority order.</summary>
    public static readonly IReadOnlyList<string> DefaultNames = new[] { "main.kscript", "main.ks.xml", "index.kscript", "index.ks.xml" };

    /// <summary><see cref="DefaultNames"/> as the things being searched for, for a diagnostic's "none of" list.</summary>
    public static string NamesText =>
        string.Join(", ", DefaultNames.Take(DefaultNames.Count - 1)) + " or " + DefaultNames[^1];

    /// <summary>The run's entry script: the project's pin first, then the folder's default names; null when neither names one.</summary>
    public static string? Find(string? folder, ProjectConfig? project)
    {
        // With no project, folder must be non-null, because GetFullPath throws on null.
        var directory = project?.Directory ?? Path.GetFullPath(folder!);
        // A pinned entry resolves against the project directory. When the pin is missing the
        // method throws rather than falling back to the default names.
        if (project?.App.Main is { } main)
        {
            var pinned = Path.GetFullPath(Path.Combine(project.Directory, main));
            if (!File.Exists(pinned))
                throw new EntryScriptException($"app.main in kscript.json names {project.App.Main}, but there is no script at '{pinned}'.");
            return pinned;
        }
        return Default(directory);
    }

    /// <summary>The file among the folder's top-level entries that has one of the default names; null when it has none.</summary>
    public static string? Default(string folder)
    {
        if (!Directory.Exists(folder)) return null;
        var files = Directory.GetFiles(folder);
        // The name comes from this same array, so First always finds the file.
        return Pick(files.Select(Path.GetFileName)!) is { } name ? files.First(f => Path.GetFileName(f) == name) : null;
    }

    /// <summary>
    /// The winning default name among a folder's top-level entries, preferring a case-exact match —
    /// how a folder that differs from a default only by case is still recognized; null for none.
    /// </summary>
    public static string? Pick(IEnumerable<string?> paths)
    {
        // Anything containing a path separator is excluded, so only plain top-level names can
        // match.
        var names = paths.Where(p => p != null && p.IndexOfAny(new[] { '/', '\\' }) < 0).ToList();
        // Priority outranks case: "MAIN.kscript" beats an exact "index.kscript". Within one
        // default name, an exact match beats a case-insensitive one.
        foreach (var name in DefaultNames)
            if ((names.FirstOrDefault(p => p == name) ?? names.FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase))) is { } hit)
                return hit;
        return null;
    }

    /// <summary>The script's default function: the project's pinned <c>app.main</c>, else <see cref="DefaultFunction"/>.</summary>
    public static string FunctionName(ProjectConfig? project) => project?.App.MainFunction ?? DefaultFunction;

    /// <summary>
    /// The same, by folder — for a caller (docs, say) that wants the name but not the entry file.
    /// Any failure to load or find a config falls back to <see cref="DefaultFunction"/>: running
    /// reports those problems properly, here we only choose what to say.
    /// </summary>
    public static string FunctionName(string? folder)
    {
        if (string.IsNullOrEmpty(folder)) return DefaultFunction;
        try
        {
            return FunctionName(ProjectConfig.FindAndLoad(folder));
        }
        catch (Exception ex) when (ex is ProjectConfigException or IOException or UnauthorizedAccessException)
        {
            return DefaultFunction;
        }
    }

    /// <summary>Whether a name is a plain identifier: a letter or underscore, then letters, digits or underscores.</summary>
    public static bool IsFunctionName(string name) =>
        !string.IsNullOrEmpty(name) && (char.IsLetter(name[0]) || name[0] == '_') && name.All(c => char.IsLetterOrDigit(c) || c == '_');

    /// <summary>The message for a default function declared with more than one parameter.</summary>
    public static string TooManyParameters(string name) =>
        $"{name} runs by itself when the script runs, so it can take one parameter at most: the script's arguments, as in fn {name}(args: list).";

    /// <summary>The message for a call to the default function from top-level code.</summary>
    public static string CalledAtTopLevel(string name) =>
        $"{name} runs by itself once the script's top-level code has run, so calling it here runs it twice. Remove this call.";

    /// <summary>The message for a folder with no entry script, naming what was looked for.</summary>
    public static string Missing(string folder, string command = "run") =>
        $"There is no script to {command} in {folder}. kscript looked for app.main in kscript.json, then {NamesText}." +
        $"\nName one (kscript {command} hello.kscript), add main.kscript, or set \"app\": {{ \"main\": \"app.kscript\" }} in kscript.json.";
}

/// <summary>A project folder's entry script cannot be settled.</summary>
public sealed class EntryScriptException : Exception
{
    public EntryScriptException(string message) : base(message) { }
}
