using KScript.Projects;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// Where a script's apps keep their things, so two scripts that ask for the same
/// kind of folder share one rather than each inventing its own.
/// 
/// Five kinds of folder, and the names are the operating system's own once it has
/// one: config, data, cache, state and logs. Each app gets one folder of its own
/// under the kind's folder, named after the app, so reaching for the folder asks
/// for a kind and the app's name and nothing else.
/// 
/// The name comes from kscript.json's app name (or its plain name) when the script
/// has a project, and from the script's own name otherwise.
/// </summary>
public static class AppFolders
{
    /// <summary>
    /// The variable that puts every one of these folders under one folder.
    /// </summary>
    public const string RootVariable = "KSCRIPT_STORAGE_ROOT";

    /// <summary>The host a script is running with, if a test has one of its own.</summary>
    public static KScriptHost? TestHost
        => Testing.Value?.Host;

    /// <summary>
    /// Reroutes every folder under a test's own temporary folder until the returned
    /// scope is disposed. The host travels with the folders, so a test can reach the
    /// host it was isolated with.
    /// </summary>
    public static IDisposable IsolateForTest(KScriptHost host)
        => new TestStorage(host);

    /// <summary>
    /// Where a project's files.data keeps what it stores: inside kscript.json's
    /// folder by default, or under KSCRIPT_PROJECT_DATA_ROOT when that is set,
    /// never leaving that root.
    /// </summary>
    public static string ProjectDataPath(string project, string path)
    {
        // An absolute path is taken as given, even with KSCRIPT_PROJECT_DATA_ROOT set; only
        // relative paths are held inside the root.
        if (Path.IsPathFullyQualified(path))
        {
            return Path.GetFullPath(path);
        }

        string? root = Environment.GetEnvironmentVariable("KSCRIPT_PROJECT_DATA_ROOT");
        if (string.IsNullOrEmpty(root))
        {
            // Without the root variable, a relative path resolves against the project folder:
            // 'db/x.json' lands beside kscript.json.
            return Path.GetFullPath(Path.Combine(project, path));
        }
        if (!Path.IsPathFullyQualified(root))
        {
            throw new KScriptException("KSCRIPT_PROJECT_DATA_ROOT needs an absolute folder path.", "Config");
        }
        // GetFullPath collapses '..' first, so 'a/../../b' is judged by where it actually lands.
        string resolved = Path.GetFullPath(path, root);
        string relative = Path.GetRelativePath(root, resolved);
        // Exactly '..' is the root's parent, and a '..' plus separator prefix is further out; a
        // rooted result means another drive on Windows. A name like '..x' still passes, because
        // the separator is required.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new KScriptException($"The project data path '{path}' leaves KSCRIPT_PROJECT_DATA_ROOT.", "Config");
        }
        return resolved;
    }

    /// <summary>The operating system's own name, narrowed to the three the conventions below name.</summary>
    public static string CurrentPlatform
        => OperatingSystem.IsMacOS() ? "macos"
            : OperatingSystem.IsWindows() ? "windows"
            : "linux";

    /// <summary>The folder for one kind, for the app being reached.</summary>
    public static string Folder(string app, string kind)
        => Testing.Value?.Folder(app, kind)
            ?? Folder(app, kind, CurrentPlatform, Environment.GetEnvironmentVariable, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>
    /// The real folder for a kind on a platform. Pulled out so a test can run it for
    /// any platform and any environment on the one machine the suite is on; the
    /// arguments are the ones it has outermost.
    /// </summary>
    public static string Folder(string app, string kind, string platform, Func<string, string?> environment, string home)
    {
        // Cleaned and checked first, so every branch, including the single-root one, gets the same
        // name and kind.
        string name = CleanName(app);
        kind = CheckKind(kind);
        // This variable outranks every platform and puts the app before the kind:
        // root/Notes/cache.
        if (Absolute(environment(RootVariable)) is { } root)
        {
            return Path.Combine(root, name, kind);
        }
        // A blank or relative XDG variable is ignored for the home fallback: XDG_CACHE_HOME=cache
        // gives home/.cache.
        string rooted(string variable, params string[] fallback)
            => Absolute(environment(variable))
                ?? Path.Combine([home, .. fallback]);
        // Any platform name other than macos or windows takes the XDG layout.
        switch (platform)
        {
            case "macos":
            {
                string library = Path.Combine(home, "Library");
                // Config, data and state all share Application Support/name here.
                return kind switch
                {
                    "cache" => Path.Combine(library, "Caches", name),
                    "logs" => Path.Combine(library, "Logs", name),
                    _ => Path.Combine(library, "Application Support", name),
                };
            }
            case "windows":
            {
                // The roaming folder is the one a profile moves between machines, which is
                // exactly what configuration wants; everything that doesn't have to
                // travel lives under the local one.
                string roaming = Absolute(environment("APPDATA")) ?? Path.Combine(home, "AppData", "Roaming");
                string local = Absolute(environment("LOCALAPPDATA")) ?? Path.Combine(home, "AppData", "Local");
                return kind switch
                {
                    "config" => Path.Combine(roaming, name),
                    "data" => Path.Combine(local, name),
                    "cache" => Path.Combine(local, name, "Cache"),
                    "state" => Path.Combine(local, name, "State"),
                    _ => Path.Combine(local, name, "Logs"),
                };
            }
            default:
            {
                // Lowercased, with runs of spaces collapsed to one dash: 'My  Notes' becomes
                // 'my-notes'. Logs have no XDG variable of their own, so they sit in a logs folder
                // inside state.
                string slug = string.Join("-", name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
                return kind switch
                {
                    "config" => Path.Combine(rooted("XDG_CONFIG_HOME", ".config"), slug),
                    "data" => Path.Combine(rooted("XDG_DATA_HOME", ".local", "share"), slug),
                    "cache" => Path.Combine(rooted("XDG_CACHE_HOME", ".cache"), slug),
                    "state" => Path.Combine(rooted("XDG_STATE_HOME", ".local", "state"), slug),
                    _ => Path.Combine(rooted("XDG_STATE_HOME", ".local", "state"), slug, "logs"),
                };
            }
        }
    }

    /// <summary>
    /// The name a script's app folders use: its project's own name when there is one,
    /// otherwise the script's, without the extension the command line left on it.
    /// </summary>
    public static string AppNameFor(string? directory, string? scriptPath)
    {
        ProjectConfig? project = null;
        try
        {
            // A null directory means no project. Only a broken project file is caught; other
            // errors still throw.
            project = directory == null ? null : ProjectConfig.FindAndLoad(directory);
        }
        catch (ProjectConfigException)
        {
            // A broken project file here only means there's no project name to use.
        }
        string? named = project?.App.Name ?? project?.Name;
        // A name of only spaces counts as none and falls through to the script's name.
        if (named is { } trimmed && trimmed.Trim().Length > 0)
        {
            return trimmed.Trim();
        }
        if (string.IsNullOrEmpty(scriptPath))
        {
            // With neither a project name nor a script path, every such script shares the kscript
            // folders.
            return "kscript";
        }
        string file = Path.GetFileName(scriptPath);
        // Everything from the first dot goes: 'notes.test.ks' gives 'notes'. A leading dot, as in
        // '.hidden', keeps the whole name.
        int dot = file.IndexOf('.');
        return dot > 0 ? file[..dot] : file;
    }

    /// <summary>
    /// AsyncLocal so a test's isolation follows its own awaits and doesn't reach tests running
    /// alongside.
    /// </summary>
    private static readonly AsyncLocal<TestStorage?> Testing = new();

    /// <summary>
    /// The characters a folder name won't have in it on any of the three operating
    /// systems, so an app's name never becomes something a script can't navigate to.
    /// </summary>
    private static readonly char[] Unsafe = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>What a folder is called, so an app's name never escapes its own folder.</summary>
    public static string CleanName(string app)
    {
        // Unsafe and control characters become '-', then outer dots and spaces are trimmed so '.'
        // or '..' can't name the folder itself or its parent: 'a/b' gives 'a-b'. A null name
        // throws like an empty one.
        string name = new string((app ?? string.Empty).Trim().Select(c => Array.IndexOf(Unsafe, c) >= 0 || char.IsControl(c) ? '-' : c).ToArray()).Trim('.', ' ');
        if (name.Length == 0)
        {
            throw new KScriptException($"'{app}' can't be used as an app name for its folders. Give a name such as 'Notes', or set app.name in kscript.json.", "Argument");
        }
        return name;
    }

    /// <summary>The five kinds.</summary>
    public static readonly string[] Kinds = ["config", "data", "cache", "state", "logs"];

    /// <summary>
    /// A kind of folder, trimmed and lowercased; a missing one means data.
    /// </summary>
    public static string CheckKind(string kind)
    {
        // Only null means data; an empty or blank string normalises to '' and is rejected.
        string normalised = (kind ?? "data").Trim().ToLowerInvariant();
        if (Array.IndexOf(Kinds, normalised) < 0)
        {
            throw new KScriptException($"'{kind}' isn't a kind of app folder. Use one of: {string.Join(", ", Kinds)}.", "Argument");
        }
        return normalised;
    }

    /// <summary>The path when it's rooted, or null when it's blank or relative.</summary>
    private static string? Absolute(string? path)
        => string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ? null : path;

    /// <summary>
    /// Everything one test needs: a temporary folder, made when first reached and
    /// deleted on dispose, and the host the test isolated itself with.
    /// 
    /// AsyncLocal keeps the value with one logical flow of execution, so two
    /// scopes running concurrently keep their own value across each await.
    /// </summary>
    private sealed class TestStorage : IDisposable
    {
        /// <summary>
        /// Read before the constructor replaces Testing.Value, so disposing a nested scope restores
        /// the outer one.
        /// </summary>
        private readonly TestStorage? previous = Testing.Value;
        /// <summary>
        /// Lazy, so a test that never reaches a folder creates no temporary directory.
        /// </summary>
        private readonly Lazy<DirectoryInfo> folder = new(() => Directory.CreateTempSubdirectory("kscript-test-storage-"));

        public TestStorage(KScriptHost host)
        {
            Host = host;
            Testing.Value = this;
        }

        public KScriptHost Host { get; }

        /// <summary>
        /// The same temp/app/kind shape on every platform, whatever the real layout would be.
        /// </summary>
        public string Folder(string app, string kind)
            => Path.Combine(folder.Value.FullName, CleanName(app), CheckKind(kind));

        public void Dispose()
        {
            // Restored before deleting, so a delete that throws still leaves the outer scope in
            // place.
            Testing.Value = previous;
            if (folder.IsValueCreated)
            {
                folder.Value.Delete(recursive: true);
            }
        }
    }
}
