/*
 * Provides the `$config` settings object, a sandboxed runner for configuration scripts, a YAML
 * reader and writer, and a `.env` parser. ConfigValue loads its settings lazily through
 * ConfigLoader the first time they are read, then keeps them. One shared instance per host is
 * stored in `host.Items`, and CopyTo hands a copy to another host. Configuration scripts run in a
 * child interpreter marked EvaluatingConfig, so they cannot read `$config` while it loads. Yaml
 * and DotEnv are stateless helpers that turn text into plain dictionaries, lists, strings,
 * numbers, booleans and nulls.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Projects;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace KScript.Runtime;

// $config is a read-only map returned by a configuration convention. `$config.name`
// returns null for a missing key; .has!/.require!/.environment/.all and .reload! are
// exposed as methods so a setting literally named "all" still works.
public sealed class ConfigValue : IKObject {
    /// <summary>
    /// Key under which the shared instance lives in `host.Items`; For reads it and CopyTo writes it
    /// on the target host.
    /// </summary>
    internal const string HostKey = "KScript.Config";
    private readonly KScriptHost host;
    private readonly string directory;
    private ConfigOptions options;
    /// <summary>
    /// Stays null until the first successful Load, and EnsureLoaded uses that as its "not yet
    /// loaded" flag.
    /// </summary>
    private Dictionary<string, object> values;
    private List<ConfigSource> sources;
    private string environment;
    // The project's own, shared snapshot, exposed through $config. A child script can
    // load its own source, but that must not change the parent program's settings.
    private bool IsShared { get; init; }

    /// <summary>
    /// Loads nothing; a null options argument becomes a default ConfigOptions.
    /// </summary>
    public ConfigValue(KScriptHost host, string directory, ConfigOptions options) {
        this.host = host;
        this.directory = directory;
        this.options = options ?? new ConfigOptions();
    }

    /// <summary>
    /// Locks `host.Items` so concurrent callers share one instance. The first call fixes the
    /// directory and options; later calls return that instance even if they pass another directory.
    /// A null from ProjectOptions falls through to the constructor's default options.
    /// </summary>
    public static ConfigValue For(KScriptHost host, string directory) {
        lock (host.Items) {
            if (host.Items.TryGetValue(HostKey, out var existing) && existing is ConfigValue current) return current;
            var created = new ConfigValue(host, directory, host.Config?.Clone() ?? ProjectOptions(directory)) { IsShared = true };
            host.Items[HostKey] = created;
            return created;
        }
    }

    /// <summary>
    /// Returns at once during config evaluation, where Load would throw. With a configured Root the
    /// settings load eagerly. Otherwise, if the host has no file root, config or environment yet,
    /// only `.env?` is read without exporting, and its environment is kept on the host.
    /// </summary>
    internal static void PrepareProject(KScriptHost host, string directory) {
        if (host.EvaluatingConfig) return;
        var configuration = For(host, directory);
        if (configuration.options.Root != null) {
            configuration.EnsureLoaded();
        } else if (host.FileRoot == null && host.Config == null && host.ConfigEnvironment == null) {
            var options = new ConfigOptions { Files = new List<string> { ".env?" }, ExportEnv = false };
            host.ConfigEnvironment = ConfigLoader.LoadWithEnvironment(options, host, directory).Environment;
        }
    }

    /// <summary>
    /// Loads first under this instance's lock, then gives the target its own options clone and
    /// settings copy. The target shares the same sources list and environment name and is marked
    /// shared, so a reload there updates the target host's environment.
    /// </summary>
    internal void CopyTo(KScriptHost target) {
        lock (this) {
            EnsureLoaded();
            target.ConfigEnvironment = host.ConfigEnvironment;
            target.Items[HostKey] = new ConfigValue(target, directory, options.Clone()) {
                IsShared = true, values = ConfigLoader.CopySettings(values), sources = sources, environment = environment
            };
        }
    }

    /// <summary>
    /// Null for an empty or missing directory, when no project file is found (FilePath is null), or
    /// on a ProjectConfigException.
    /// </summary>
    private static ConfigOptions ProjectOptions(string directory) {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return null;
        try {
            return ProjectConfig.FindAndLoad(directory) is { FilePath: not null } project
                ? project.ConfigOptions() : null;
        } catch (ProjectConfigException) {
            return null; // the interpreter reports the problem with line and column info
        }
    }

    public string TypeName => "config";

    /// <summary>
    /// Triggers the lazy load and returns the live dictionary held by this instance.
    /// </summary>
    public Dictionary<string, object> Values {
        get {
            EnsureLoaded();
            return values;
        }
    }

    public string Environment {
        get {
            EnsureLoaded();
            return environment;
        }
    }

    /// <summary>
    /// If Load throws, values is never assigned, so the next access tries again.
    /// </summary>
    private void EnsureLoaded() {
        lock (this) {
            if (values == null) Load(options);
        }
    }

    /// <summary>
    /// Validation runs before any field is assigned, so a rejected load keeps the previous values,
    /// sources and options.
    /// </summary>
    private void Load(ConfigOptions next) {
        if (host.EvaluatingConfig)
            throw new KScriptException("A configuration expression or script cannot read or reload $config while it is being loaded.", "Config");

        var loaded = ConfigLoader.LoadWithEnvironment(next, host, directory);
        // Only the shared project snapshot validates its settings and exports its environment.
        if (IsShared) MoneyExchangeRates.ValidateSettings(loaded.Values);
        // When ExportEnv is false, any environment exported earlier is cleared rather than left in
        // place.
        if (IsShared) host.ConfigEnvironment = next.ExportEnv ? loaded.Environment : null;
        this.options = next;
        (values, sources, environment, _) = loaded;
    }

    /// <summary>
    /// Replaces the options with the given ones; the script's `.reload!` passes the current
    /// options, so it re-reads the same sources.
    /// </summary>
    public void Reload(ConfigOptions with) {
        lock (this) Load(with);
    }

    internal ConfigOptions Options => options;
    /// <summary>
    /// Unlike Values, this does not trigger a load; sources is set only by Load.
    /// </summary>
    internal IEnumerable<string> FileSources => sources.Select(source => source.Path).Where(path => path != null);

    public string ToText() => KScript.Runtime.Values.ToJson(Values, true);

    /// <summary>
    /// Returns true for every name, so a missing key reads as null instead of an unknown member.
    /// </summary>
    public bool TryGetMember(string name, out object value) {
        if (!Values.TryGetValue(name, out value)) value = null;
        // A missing name is null, like any undefined variable; .has! says whether it was really set.
        return true;
    }

    public bool TryCallMethod(CallContext call, string name, out object result) {
        switch (name) {
            // Falls back to the second argument when the key is missing or explicitly null.
            // Example: `get("port", 8080)` with no port returns 8080.
            case "get": result = ConfigLoader.TryGet(Values, call.Str(0), out var found) && found != null ? found : call.Arg(1, "default"); return true;
            // A key that is present but set to null counts as not set.
            case "has": result = ConfigLoader.TryGet(Values, call.Str(0), out var has) && has != null; return true;
            case "require":
                var key = call.Str(0);
                if (!ConfigLoader.TryGet(Values, key, out var required) || required == null) {
                    // The environment-variable hint appears only when a Prefix is configured.
                    var hint = options.Prefix != null ? $" or set {ConfigLoader.EnvName(options.Prefix, key)}" : string.Empty;
                    var source = ConfigLoader.SettingsHome(options);
                    throw new KScriptException($"The setting '{key}' is required but not set. Add it to {source}{hint}.", "Config");
                }
                result = required;
                return true;
            case "environment": result = Environment; return true;
            case "all": result = Values; return true;
            // Calls EnsureLoaded itself because it reads sources directly rather than through
            // Values.
            case "sources": EnsureLoaded(); result = sources.Select(s => (object)new Dictionary<string, object> { ["name"] = s.Name, ["path"] = s.Path, ["kind"] = s.Kind }).ToList(); return true;
            // Returns this object so the call can be chained.
            case "reload": Reload(options); result = this; return true;
            default: result = null; return false;
        }
    }
}

internal static class ConfigEvaluation {
    /// <summary>
    /// Builds a separate host that copies the parent's file access and writes errors to the
    /// parent's Error. EvaluatingConfig makes Load throw and PrepareProject return early. The
    /// dotenv map becomes its ConfigEnvironment. Call depth is capped at 100 and steps at 100000,
    /// and ProjectExtensions is on only for scripts.
    /// </summary>
    private static Interpreter CreateInterpreter(KScriptHost parent, IReadOnlyDictionary<string, string> dotenv, bool script) => new(new KScriptHost(parent.Error, parent.Error) {
        WorkingDirectory = parent.WorkingDirectory, FileRoot = parent.FileRoot,
        FileRootName = parent.FileRootName, CanWriteFiles = parent.CanWriteFiles,
        EvaluatingConfig = true, ConfigEnvironment = dotenv
    }, null, new InterpreterOptions { ProjectExtensions = script, MaxCallDepth = 100, MaxSteps = 100000 });

    /// <summary>
    /// The module must run with exit code 0 and export `configure` taking exactly one parameter.
    /// Its unwrapped result must be a Dictionary, or the same map error is thrown with the file
    /// attached.
    /// </summary>
    internal static Dictionary<string, object> RunScript(
        KScriptHost host, string path, string environment, IReadOnlyDictionary<string, string> dotenv) {
        var interpreter = CreateInterpreter(host, dotenv, true);
        var module = interpreter.Load(path);

        if (interpreter.Run(module) != 0 || !module.Exports.TryGetValue("configure", out var value) ||
            value is not UserFunction { Parameters.Count: 1 } configure)
            throw new KScriptException("A configuration script must define configure(environment) and return a map.", "Config") { File = path };

        try {
            // A null environment is passed to the script as "development".
            var context = new CallContext(interpreter, configure.Name, new object[] { environment ?? "development" }, null, null, module, false);
            return Values.Unwrap(configure.Call(context)) as Dictionary<string, object>
                ?? throw new KScriptException("configure(environment) must return a map of settings.", "Config") { File = path };
        } catch (ExitSignal) {
            throw new KScriptException("configure(environment) must return a map of settings.", "Config") { File = path };
        }
    }
}

// YAML. Parsed with YamlDotNet so the file gets a real error (with its line) when
// it's malformed, in the same plain terms as the rest of a project file - and so
// nothing is ever constructed from the file (no arbitrary object tags).
public static class Yaml {
    // Parses a document into plain values: maps are dictionaries, sequences are
    // lists, scalars are text, numbers, booleans or null. Several documents
    // (separated by ---) come back as a list; none is null, not an error.
    public static object Parse(string text, string source = null) {
        var stream = new YamlDotNet.RepresentationModel.YamlStream();
        try {
            // Null text is read as empty, which yields zero documents and so a null result.
            stream.Load(new StringReader(text ?? string.Empty));
        } catch (YamlException exception) {
            var prefix = source == null ? string.Empty : $"{source}, ";
            // Reports the exception's start line and only the first line of the inner message when
            // there is one.
            throw new KScriptException(
                $"Not valid YAML ({prefix}line {exception.Start.Line}): {FirstLine(exception.InnerException?.Message ?? exception.Message)}", "Yaml");
        }

        if (stream.Documents.Count == 0) return null;
        if (stream.Documents.Count == 1) return FromNode(stream.Documents[0].RootNode, 0);
        return stream.Documents.Select(d => FromNode(d.RootNode, 0)).ToList();
    }

    private static string FirstLine(string message) => message.Split('\n')[0].Trim();

    /// <summary>
    /// Depth grows by one per nesting level, so both deep documents and self-referencing anchors
    /// stop at 201 levels.
    /// </summary>
    private static object FromNode(YamlDotNet.RepresentationModel.YamlNode node, int depth) {
        // An anchor can refer back to itself, which would otherwise recurse forever.
        if (depth > 200)
            throw new KScriptException("The YAML is nested too deeply (or refers to itself).", "Yaml");

        switch (node) {
            case YamlDotNet.RepresentationModel.YamlMappingNode mapping: {
                var map = new Dictionary<string, object>();
                foreach (var pair in mapping.Children) {
                    // Only a scalar key can become a map key.
                    if (pair.Key is not YamlDotNet.RepresentationModel.YamlScalarNode keyNode)
                        throw new KScriptException("YAML keys must be text, numbers or true/false.", "Yaml");

                    // A scalar key with a null value becomes the empty string.
                    var key = keyNode.Value ?? string.Empty;
                    if (key == "<<") {
                        // A merge key: its entry or entries take effect only if the
                        // mapping doesn't already say the same thing itself.
                        var sources = pair.Value is YamlDotNet.RepresentationModel.YamlSequenceNode sequence
                            ? sequence.Children : new[] { pair.Value };
                        // TryAdd means keys the mapping states itself win whichever side of `<<`
                        // they appear on. A later explicit key overwrites through `map[key]`.
                        // Among several merge sources the first wins: with `<<: [*a, *b]` both
                        // setting x, a's x is kept. A source that is not a map is ignored.
                        foreach (var source in sources)
                            if (FromNode(source, depth + 1) is Dictionary<string, object> taken)
                                foreach (var entry in taken) map.TryAdd(entry.Key, entry.Value);
                        continue;
                    }

                    // A repeated key overwrites the earlier value.
                    map[key] = FromNode(pair.Value, depth + 1);
                }
                return map;
            }
            case YamlDotNet.RepresentationModel.YamlSequenceNode sequence:
                return sequence.Children.Select(c => FromNode(c, depth + 1)).ToList();
            case YamlDotNet.RepresentationModel.YamlScalarNode scalar when scalar.Style == ScalarStyle.Plain:
                return PlainScalar(scalar.Value);
            case YamlDotNet.RepresentationModel.YamlScalarNode scalar:
                return scalar.Value; // quoted or literal: always text
            default:
                // Any other node kind becomes null.
                return null;
        }
    }

    // YAML's usual plain-scalar types: null, booleans, hex and ordinary numbers.
    internal static object PlainScalar(string value) {
        // Matching is case-sensitive on exactly these spellings, so "yes", "no" or "tRUE" stay
        // text.
        switch (value) {
            case null: case "" or "~" or "null" or "Null" or "NULL": return null;
            case "true" or "True" or "TRUE": return true;
            case "false" or "False" or "FALSE": return false;
            case "+.inf" or ".inf" or ".Inf": return double.PositiveInfinity;
            case "-.inf" or "-.Inf": return double.NegativeInfinity;
            case ".nan" or ".NaN": return double.NaN;
        }

        // Only a lowercase "0x" prefix is read as hex, and the result is a double: "0x1F" gives
        // 31.0, while "0X1F" stays text.
        if (value.StartsWith("0x", StringComparison.Ordinal) && long.TryParse(value.AsSpan(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex))
            return (double)hex;
        // Underscores are removed after the pattern accepts them. "1_000" gives 1000, ".5" gives
        // 0.5 and "1." gives 1.0, while "_1" or "1,5" stay text.
        if (NumberPattern.IsMatch(value) && double.TryParse(value.Replace("_", string.Empty), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number))
            return number;

        return value;
    }

    /// <summary>
    /// An optional sign, then either a leading-dot fraction or digits (underscores allowed after
    /// the first) with an optional fraction, then an optional exponent.
    /// </summary>
    private static readonly Regex NumberPattern = new(@"^[-+]?(\.[0-9]+|[0-9][0-9_]*(\.[0-9]*)?)([eE][-+]?[0-9]+)?$");

    // Writes values as block-style YAML.
    public static string Write(object value) {
        // Starts at indent 0 and depth 0; WriteNested raises the depth for each nested collection.
        var sb = new StringBuilder();
        WriteValue(sb, value, 0, 0);
        return sb.ToString();
    }

    private static void WriteValue(StringBuilder sb, object value, int indent, int depth) {
        // Depth counts nested collections, so a map that contains itself stops here instead of
        // overflowing the stack.
        if (depth > 200)
            throw new KScriptException("The value is nested too deeply (or contains itself) to turn into YAML.", "Error");

        value = Values.Unwrap(value);
        if (value is Dictionary<string, object> map && map.Count > 0) {
            foreach (var pair in map) {
                // A plain value stays on its key's line; a nested map or list starts below it.
                sb.Append(' ', indent).Append(Key(pair.Key)).Append(':');
                WriteNested(sb, pair.Value, indent + 2, depth);
            }
        } else if (value is List<object> list && list.Count > 0) {
            foreach (var item in list) {
                sb.Append(' ', indent).Append('-');
                // A mapping in a sequence keeps its first key on the dash's line.
                if (Values.Unwrap(item) is Dictionary<string, object> nested && nested.Count > 0) {
                    // The map is written to its own buffer at indent+2 and that many leading
                    // spaces are cut from the first line. For `[{a: 1, b: 2}]` at indent 0 this
                    // gives "- a: 1" and then "  b: 2", with b aligned under a.
                    var nestedText = new StringBuilder();
                    WriteValue(nestedText, nested, indent + 2, depth + 1);
                    sb.Append(' ').Append(nestedText.ToString().Substring(indent + 2));
                } else {
                    WriteNested(sb, item, indent + 2, depth);
                }
            }
        } else {
            // An empty map or list is written as one, not as null.
            sb.Append(Scalar(value)).Append('\n');
        }
    }

    /// <summary>
    /// A non-empty collection starts on the next line at the given indent; anything else follows
    /// the key or dash after a space.
    /// </summary>
    private static void WriteNested(StringBuilder sb, object value, int indent, int depth) {
        value = Values.Unwrap(value);
        if ((value is Dictionary<string, object> map && map.Count > 0) ||
            (value is List<object> list && list.Count > 0)) {
            sb.Append('\n');
            WriteValue(sb, value, indent, depth + 1);
        } else {
            sb.Append(' ').Append(Scalar(value)).Append('\n');
        }
    }

    // A map key that looks like a plain YAML value would read back as one.
    private static string Key(string key) =>
        key.Length > 0 && Regex.IsMatch(key, @"^[A-Za-z_][A-Za-z0-9_.\-]*$") && PlainScalar(key) is string ? key : Quote(key);

    /// <summary>
    /// Numbers are written with Values.ToStr. Any other type is turned into text and run through
    /// Scalar again, so it is quoted if it would read back differently.
    /// </summary>
    private static string Scalar(object value) => value switch {
        null => "null",
        bool flag => flag ? "true" : "false",
        double number when double.IsPositiveInfinity(number) => ".inf",
        double number when double.IsNegativeInfinity(number) => "-.inf",
        double number when double.IsNaN(number) => ".nan",
        double or int or long => Values.ToStr(value),
        Dictionary<string, object> => "{}",
        List<object> => "[]",
        string text => NeedsQuotes(text) ? Quote(text) : text,
        _ => Scalar(Values.ToStr(value))
    };

    // Quote text that reads back as something else: numbers, booleans, anything with
    // odd characters, or one that starts like a dash, colon or flow character.
    private static bool NeedsQuotes(string s) =>
        s.Length == 0 || PlainScalar(s) is not string || s != s.Trim() ||
        s.IndexOfAny(new[] { ':', '#', '\n', '"', '\'', '\t' }) >= 0 ||
        "-?[]{},&*!|>%@`".IndexOf(s[0]) >= 0;

    /// <summary>
    /// Escapes only quote, backslash, newline, carriage return and tab; every other character is
    /// copied as is inside double quotes.
    /// </summary>
    private static string Quote(string s) {
        var sb = new StringBuilder("\"");
        foreach (var c in s) {
            switch (c) {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.Append('"').ToString();
    }
}

// .env files: lines of NAME=value. Outside single quotes, ${NAME} is read from the
// lines above first, then from the lookup.
public static class DotEnv {
    /// <summary>
    /// Allows an optional `export` prefix. Names may contain dots and dashes, and the value group
    /// takes the rest of the line.
    /// </summary>
    private static readonly Regex Line = new(@"^\s*(?:export\s+)?([A-Za-z_][A-Za-z0-9_.\-]*)\s*=\s*(.*)$");
    /// <summary>
    /// Matches `${NAME}`, `${NAME-default}` and `${NAME:-default}`; unlike line names, referenced
    /// names cannot contain dots or dashes.
    /// </summary>
    private static readonly Regex Reference = new(@"\$\{([A-Za-z_][A-Za-z0-9_]*)(?::?-([^}]*))?\}");

    /// <summary>
    /// Returns entries in file order, duplicates included. `seen` keeps each name's latest value,
    /// so a reference sees the most recent earlier assignment before the lookup. Example: "HOST=db"
    /// then "URL=${HOST}:5432" gives URL "db:5432".
    /// </summary>
    public static List<KeyValuePair<string, string>> Parse(string text, Func<string, string> lookup = null, string source = null) {
        var entries = new List<KeyValuePair<string, string>>();
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        for (var index = 0; index < lines.Length; index++) {
            var raw = lines[index];
            var trimmed = raw.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#')) continue;
            var match = Line.Match(raw);
            // Line numbers in errors are 1-based after CRLF is folded to LF.
            if (!match.Success) throw new KScriptException($"{source ?? ".env"} line {index + 1}: expected NAME=value, but got: {trimmed}", "Format");

            var name = match.Groups[1].Value;
            var raw_value = match.Groups[2].Value;
            string value;
            if (raw_value.StartsWith('\'')) {
                // Single-quoted values are literal: no inner quotes, no escapes.
                var end = raw_value.IndexOf('\'', 1);
                if (end < 0) throw new KScriptException($"{source ?? ".env"} line {index + 1}: the ' quote around {name}'s value isn't closed.", "Format");
                value = raw_value.Substring(1, end - 1);
            } else if (raw_value.StartsWith('"')) {
                // A value whose closing quote is missing takes in the following lines joined with
                // newlines. The index advances so those lines are not parsed again, and an
                // unclosed quote is reported at its starting line.
                var content = new StringBuilder(raw_value.Substring(1));
                var start = index;
                int close;
                while ((close = ClosingQuote(content.ToString())) < 0) {
                    if (++index >= lines.Length) throw new KScriptException($"{source ?? ".env"} line {start + 1}: the \" quote around {name}'s value isn't closed.", "Format");
                    content.Append('\n').Append(lines[index]);
                }
                value = Expand(Unescape(content.ToString().Substring(0, close)), entryName => seen.TryGetValue(entryName, out var previous) ? previous : lookup?.Invoke(entryName));
            } else {
                // Only " #" starts an inline comment, so "a#b" keeps its hash.
                var comment = raw_value.IndexOf(" #", StringComparison.Ordinal);
                value = Expand((comment >= 0 ? raw_value.Substring(0, comment) : raw_value).Trim(), entryName => seen.TryGetValue(entryName, out var previous) ? previous : lookup?.Invoke(entryName));
            }

            seen[name] = value;
            entries.Add(new(name, value));
        }
        return entries;
    }

    /// <summary>
    /// A backslash skips the next character, so an escaped quote does not close the value.
    /// </summary>
    private static int ClosingQuote(string s) {
        for (var i = 0; i < s.Length; i++) {
            if (s[i] == '\\') i++;
            else if (s[i] == '"') return i;
        }
        return -1;
    }

    /// <summary>
    /// Maps \n, \r and \t; any other escaped character stands for itself, so \\ becomes \ and \"
    /// becomes ".
    /// </summary>
    private static string Unescape(string s) => Regex.Replace(s, @"\\(.)", match => match.Groups[1].Value switch {
        "n" => "\n", "r" => "\r", "t" => "\t", var other => other
    });

    /// <summary>
    /// Skips the regex when there is no "${". The default applies when the lookup gives null or
    /// empty, for both `-` and `:-`, and an unset name with no default becomes empty. Example:
    /// `${PORT:-3000}` with PORT unset gives "3000".
    /// </summary>
    public static string Expand(string text, Func<string, string> lookup) => text == null || !text.Contains("${", StringComparison.Ordinal)
        ? text : Reference.Replace(text, match => { var value = lookup?.Invoke(match.Groups[1].Value); return string.IsNullOrEmpty(value) && match.Groups[2].Success ? match.Groups[2].Value : value ?? string.Empty; });
}
