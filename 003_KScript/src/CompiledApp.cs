namespace KScript;

/// <summary>
/// How the CLI recognizes and parses a <c>kscript compile</c> artifact’s manifest.
/// </summary>
internal static class CompiledApp
{
    /// <summary>The runtime configuration property that names the manifest inside the artifact.</summary>
    public const string ConfigProperty = "KScript.CompiledApp";

    /// <summary> True when this copy of the CLI is running a compiled application rather than KScript itself. </summary>
    public static bool IsCompiled => AppContext.GetData(ConfigProperty) is string;

    /// <summary> Finds the manifest through the search directories the managed host reports, then the app's own folder (a program with no native libraries left has no search directories). </summary>
    public static string FindManifest()
        => FindManifest(AppContext.GetData(ConfigProperty) as string, AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") + Path.PathSeparator.ToString() + AppContext.BaseDirectory);

    /// <summary>
    /// Returns null when either value is missing or no directory holds the file. Directories are
    /// tried in the host's order and the first match wins, returned as a full path.
    /// </summary>
    internal static string FindManifest(string relative, string searchDirectories)
    {
        if (string.IsNullOrEmpty(relative) || string.IsNullOrEmpty(searchDirectories)) return null;
        foreach (var directory in searchDirectories.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory, relative);
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        }
        return null;
    }

    /// <summary> Reads a manifest, resolving its main path against the manifest’s own directory. </summary>
    public static Manifest Read(string path)
    {
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;
        // "main" is relative to the manifest, not the working folder. A manifest at
        // /opt/app/app.json with "main": "src/main.ks" gives /opt/app/src/main.ks. A missing
        // property throws KeyNotFoundException.
        var main = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), root.GetProperty("main").GetString()));
        return new Manifest(root.GetProperty("name").GetString(), root.GetProperty("kind").GetString(), main);
    }

    /// <summary>Removes system-injected arguments, so a double-clicked app sees only the program’s own.</summary>
    public static string[] ScriptArguments(string[] args)
        => args.Where(a => !a.StartsWith("-psn_", StringComparison.Ordinal)).ToArray();

    /// <summary>What a compiled artifact records about itself.</summary>
    internal sealed record Manifest(string Name, string Kind, string Main);
}
