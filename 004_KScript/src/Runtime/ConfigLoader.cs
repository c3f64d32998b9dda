namespace KScript.Runtime;

/// <summary>
/// Reads a script's settings in layers: defaults, the "config" section of kscript.json, kscript.&lt;env&gt;.json,
/// config.kscript (configure(environment)), other files named by &lt;config files&gt;, the person's own config.json,
/// then environment variables under the prefix. .env and .env.&lt;env&gt; feed the environment (@env()).
/// </summary>
public static class ConfigLoader
{
    /// <summary>The file names of a project's configuration script.</summary>
    public static readonly IReadOnlyList<string> ScriptNames = ["config.kscript", "config.ks.xml"];

    /// <summary>What one load gives: the settings, where they came from, the environment's name, and the .env variables.</summary>
    public readonly record struct Loaded(Dictionary<string, object> Values, List<ConfigSource> Sources, string Name,
        IReadOnlyDictionary<string, string> Environment);

    public static Dictionary<string, object> NewMap() => new(StringComparer.Ordinal);

    public static Loaded LoadWithEnvironment(ConfigOptions options, KScriptHost host, string directory)
    {
        options ??= new ConfigOptions();
        var root = options.Root ?? directory ?? host.WorkingDirectory;
        var name = options.Environment ?? host.EnvironmentVariable("KSCRIPT_ENV");
        if (string.IsNullOrWhiteSpace(name)) name = null;
        var values = NewMap();
        var sources = new List<ConfigSource>();
        var dotenv = new Dictionary<string, string>(StringComparer.Ordinal);
        if (options.Defaults != null) Merge(values, CopySettings(options.Defaults!));

        var files = options.Files ?? DefaultFiles(root, name, File.Exists);
        foreach (var entry in files)
        {
            var optional = entry.EndsWith('?');
            var file = optional ? entry[..^1] : entry;
            var isEnv = Path.GetFileName(file).StartsWith(".env", StringComparison.Ordinal);
            if (!isEnv && Path.GetExtension(file).Length == 0) file += ".json";
            var path = Path.GetFullPath(Path.Combine(root ?? ".", file));
            if (!File.Exists(path))
            {
                if (optional) continue;
                throw new KScriptException($"The settings file {file} isn't there ({path}). End its name with ? if it may be missing.", "Config");
            }
            var fileName = Path.GetFileName(path);
            if (isEnv)
            {
                foreach (var pair in DotEnv.Parse(File.ReadAllText(path), key => dotenv.TryGetValue(key, out var v) ? v : host.EnvironmentVariable(key), fileName))
                    dotenv[pair.Key] = pair.Value;
                sources.Add(new ConfigSource { Name = fileName, Path = path, Kind = "env" });
                continue;
            }
            var extension = Path.GetExtension(path).ToLowerInvariant();
            Dictionary<string, object>? layer;
            string kind;
            if (extension is ".kscript" or ".xml")
            {
                layer = ConfigEvaluation.RunScript(host, path, name, dotenv);
                kind = "script";
            }
            else
            {
                var parsed = extension is ".yaml" or ".yml" ? Yaml.Parse(File.ReadAllText(path), fileName) : Values.ParseJson(File.ReadAllText(path));
                // kscript.json and kscript.<env>.json keep their settings in their "config" section.
                if (IsProjectFile(fileName)) parsed = parsed is Dictionary<string, object> project && project.TryGetValue("config", out var section) ? section : null;
                layer = parsed as Dictionary<string, object>;
                if (parsed != null && layer == null)
                    throw new KScriptException($"{fileName} should hold settings by name (a map), but holds {Values.Describe(parsed)}.", "Config");
                kind = extension.TrimStart('.');
            }
            if (layer != null) Merge(values, layer);
            sources.Add(new ConfigSource { Name = fileName, Path = path, Kind = kind });
        }

        if (options.UserFolder != null && Path.Combine(options.UserFolder, "config.json") is var own && File.Exists(own)
            && Values.ParseJson(File.ReadAllText(own)) is Dictionary<string, object> person)
        {
            Merge(values, person);
            sources.Add(new ConfigSource { Name = "config.json", Path = own, Kind = "user" });
        }

        // APP_DATABASE__HOST sets database.host.
        if (!string.IsNullOrEmpty(options.Prefix) && !host.HideEnvironment)
        {
            var variables = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (System.Collections.DictionaryEntry e in System.Environment.GetEnvironmentVariables()) variables[(string)e.Key] = (string?)e.Value ?? string.Empty;
            foreach (var pair in dotenv) variables[pair.Key] = pair.Value;
            foreach (var pair in variables.Where(v => v.Key.StartsWith(options.Prefix, StringComparison.Ordinal)).OrderBy(v => v.Key, StringComparer.Ordinal))
            {
                Set(values, pair.Key[options.Prefix.Length..].ToLowerInvariant().Replace("__", "."), Yaml.PlainScalar(pair.Value));
                if (!sources.Any(s => s.Kind == "environment")) sources.Add(new ConfigSource { Name = options.Prefix + "*", Kind = "environment" });
            }
        }

        foreach (var key in options.Required)
            if (!TryGet(values, key, out var found) || found == null)
                throw new KScriptException($"The setting '{key}' is required but not set. Add it to {SettingsHome(options)}"
                    + (options.Prefix != null ? $" or set {EnvName(options.Prefix, key)}" : string.Empty) + ".", "Config");

        return new Loaded(values, sources, name, dotenv);
    }

    /// <summary>The layers read when no files are named: kscript.json, kscript.&lt;env&gt;.json, config.kscript, .env, .env.&lt;env&gt;.</summary>
    private static List<string> DefaultFiles(string root, string? environment, Func<string, bool> fileExists)
    {
        var files = new List<string> { "kscript.json?" };
        if (environment != null) files.Add($"kscript.{environment}.json?");
        files.AddRange(ScriptNames.Where(n => root != null && fileExists(Path.Combine(root, n))).Take(1));
        files.Add(".env?");
        if (environment != null) files.Add($".env.{environment}?");
        return files;
    }

    private static bool IsProjectFile(string fileName) =>
        fileName.StartsWith("kscript.", StringComparison.OrdinalIgnoreCase) && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    /// <summary>One layer the settings are read from, in order: what kind it is and where.</summary>
    internal readonly record struct Layer(ConfigLayerKind Kind, string? Path);

    /// <summary>
    /// The layers a load reads, in the order they are laid over each other: the files that are there
    /// (kscript.json and kscript.&lt;env&gt;.json, config.kscript, other JSON files, .env files), then the
    /// environment variables under the prefix. <paramref name="plain"/> gets the plain JSON files.
    /// </summary>
    internal static List<Layer> ProjectLayers(ConfigOptions options, string root, string? environment, Func<string, bool> fileExists, ref List<string> plain)
    {
        plain = [];
        var layers = new List<Layer>();
        foreach (var entry in options.Files ?? DefaultFiles(root, environment, fileExists))
        {
            var file = entry.TrimEnd('?');
            var isEnv = System.IO.Path.GetFileName(file).StartsWith(".env", StringComparison.Ordinal);
            if (!isEnv && System.IO.Path.GetExtension(file).Length == 0) file += ".json";
            var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(root ?? ".", file));
            if (!fileExists(path)) continue;
            var name = System.IO.Path.GetFileName(path);
            var kind = isEnv ? ConfigLayerKind.EnvFile
                : System.IO.Path.GetExtension(path).ToLowerInvariant() is ".kscript" or ".xml" ? ConfigLayerKind.Script
                : IsProjectFile(name) ? ConfigLayerKind.Manifest : ConfigLayerKind.Json;
            if (kind == ConfigLayerKind.Json) plain.Add(path);
            layers.Add(new Layer(kind, path));
        }
        if (options.UserFolder != null && System.IO.Path.Combine(options.UserFolder, "config.json") is var own && fileExists(own))
        {
            plain.Add(own);
            layers.Add(new Layer(ConfigLayerKind.Json, own));
        }
        if (!string.IsNullOrEmpty(options.Prefix)) layers.Add(new Layer(ConfigLayerKind.Environment, null));
        return layers;
    }

    /// <summary>Whether a script is the configuration script of the options' folder.</summary>
    public static bool IsConfiguredScript(ConfigOptions options, string path) =>
        options.Root != null && ScriptNames.Any(n => string.Equals(Path.GetFullPath(Path.Combine(options.Root, n)), path, StringComparison.Ordinal));

    /// <summary>Where a person adds a missing setting.</summary>
    public static string SettingsHome(ConfigOptions options) =>
        options.Files is { Count: > 0 } files ? string.Join(" or ", files.Select(f => f.TrimEnd('?'))) : "the config section of kscript.json";

    /// <summary>The environment variable that sets a key under a prefix: APP_ + database.host = APP_DATABASE__HOST.</summary>
    public static string EnvName(string prefix, string key) => prefix + key.ToUpperInvariant().Replace(".", "__");

    /// <summary>A setting by dotted path (database.port, servers.0.name).</summary>
    public static bool TryGet(Dictionary<string, object> values, string path, out object? value)
    {
        object? current = values;
        foreach (var part in (path ?? string.Empty).Split('.'))
        {
            switch (Values.Unwrap(current))
            {
                case Dictionary<string, object> map when map.TryGetValue(part, out var next): current = next; break;
                case List<object> list when int.TryParse(part, out var index) && index >= 0 && index < list.Count: current = list[index]; break;
                default: value = null; return false;
            }
        }
        value = current;
        return true;
    }

    private static void Set(Dictionary<string, object> values, string path, object? value)
    {
        var parts = path.Split('.');
        var map = values;
        foreach (var part in parts[..^1])
        {
            if (!(map.TryGetValue(part, out var next) && next is Dictionary<string, object> inner)) map[part] = inner = NewMap();
            map = inner;
        }
        map[parts[^1]] = value!;
    }

    /// <summary>Lays one layer over the settings: maps merge key by key, anything else replaces.</summary>
    public static void Merge(Dictionary<string, object> into, Dictionary<string, object> layer)
    {
        foreach (var pair in layer)
        {
            if (pair.Value is Dictionary<string, object> map && into.TryGetValue(pair.Key, out var existing) && existing is Dictionary<string, object> current)
                Merge(current, map);
            else
                into[pair.Key] = pair.Value is Dictionary<string, object> nested ? CopySettings(nested) : pair.Value;
        }
    }

    /// <summary>A deep copy of the settings, so a child's changes never reach its parent's.</summary>
    public static Dictionary<string, object> CopySettings(Dictionary<string, object> values)
    {
        var copy = NewMap();
        if (values == null) return copy;
        foreach (var pair in values) copy[pair.Key] = Copy(pair.Value);
        return copy;
    }

    private static object Copy(object value) => value switch
    {
        Dictionary<string, object> map => CopySettings(map),
        List<object> list => list.Select(Copy).ToList(),
        _ => value
    };
}
