using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// What a log provider is handed when it's configured: its options, the script, and how to
/// report configuration errors.
/// </summary>
public sealed class LogProviderContext
{
    public required Interpreter Interpreter { get; init; }
    public required Module? Module { get; init; }
    public KScriptHost Host => Interpreter.Host;

    /// <summary>
    /// The script's directory. Log files are relative to this - relative to the script that
    /// wrote them.
    /// </summary>
    public string Directory => Module?.Directory ?? Host.WorkingDirectory;

    /// <summary>
    /// The provider's options exactly as written, every key. <see cref="Str"/> and
    /// <see cref="Need"/> are how one is read.
    /// </summary>
    public Dictionary<string, object?> Options { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One option as written, or null. Keys are case-insensitive.</summary>
    public object? Get(string key) => Options.TryGetValue(key, out var value) ? value : null;

    /// <summary>One option as text, or the fallback when it isn't given.</summary>
    public string? Str(string key, string? fallback = null)
        => Get(key) is { } value ? Values.ToStr(value) : fallback;

    /// <summary>One option as text, which it needs: a file logger without a path is a mistake, not a default.</summary>
    public string Need(string key)
        => Str(key) ?? throw new KScriptException($"{Where} needs a {key}.", "Config");

    /// <summary>"logging.providers[0]" or "the console log" - where the provider's errors say they are.</summary>
    public string Where { get; init; } = "the log provider";
}

/// <summary>
/// A named kind of log provider: "console", "file" and "memory" ship with the runtime, and a
/// package adds more - KScript.Net's "http".
/// </summary>
public sealed class LogProviderType(string type, string description, Func<LogProviderContext, ILogProvider> create, string? package)
{
    /// <summary>The name spelled in providers: [{ type: 'console' }].</summary>
    public string Type { get; } = type;

    /// <summary>What the provider does, in a sentence.</summary>
    public string Description { get; } = description;

    /// <summary>Called once, with the provider's options, when logging is configured.</summary>
    public Func<LogProviderContext, ILogProvider> Create { get; } = create;

    /// <summary>Names the package that adds this one.</summary>
    public string? Package { get; } = package;
}

/// <summary>
/// The log hub - where every entry goes. A host creates one; the first time a script logs,
/// it is configured from kscript.yml's logging: section, or to the console when there's none.
/// </summary>
public sealed class LogHub
{
    /// <summary>The built-in log providers.</summary>
    public static readonly IReadOnlyDictionary<string, LogProviderType> BuiltIn =
        new Dictionary<string, LogProviderType>(StringComparer.OrdinalIgnoreCase)
        {
            ["console"] = new("console", "Writes to the terminal (stderr unless stream: stdout), as text or json.",
                c => new ConsoleLogProvider(c), "KScript.Core"),
            ["file"] = new("file", "Appends to a file (path), as text or json lines. roll: daily starts a new file each day.",
                c => new FileLogProvider(c), "KScript.Core"),
            ["memory"] = new("memory", "Keeps entries for $log->entries(), for tests.",
                _ => new MemoryLogProvider(), "KScript.Core")
        };

    /// <summary>
    /// One entry per added provider. Failed is set by Report on the first failure and is never
    /// reset, so only that first failure is ever printed.
    /// </summary>
    private sealed class Registered
    {
        public required string Name;
        public required ILogProvider Provider;
        public required LogLevel Level;
        public bool Failed;
    }

    private readonly KScriptHost host;
    private readonly object gate = new();
    private readonly List<Registered> providers = [];
    /// <summary>
    /// Once this is true, EnsureConfigured does nothing. AddProvider, ClearProviders and Configure
    /// all set it.
    /// </summary>
    private bool configured;
    private readonly Dictionary<string, LogLevel> categoryLevels = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The level everything logs at, unless <see cref="SetCategoryLevel"/> set one for its
    /// category.
    /// </summary>
    public LogLevel Level { get; set; } = LogLevel.Info;

    /// <summary>The entries' timestamps. A host (or a test) can swap it out.</summary>
    public Func<DateTimeOffset> Clock { get; set; } = static () => DateTimeOffset.Now;

    internal LogHub(KScriptHost host) => this.host = host;

    /// <summary>Adds a provider - a .NET one must be thread-safe, as KScript code can log from any thread.</summary>
    public void AddProvider(ILogProvider provider, LogLevel level = LogLevel.Trace, string? name = null)
    {
        lock (gate)
        {
            // Adding a provider counts as configuring. A host's own providers are therefore not
            // joined later by kscript.yml's providers or the console default.
            configured = true;
            providers.Add(new Registered { Name = name ?? provider.GetType().Name, Provider = provider, Level = level });
        }
    }

    /// <summary>Removes them all - logs go nowhere - without touching the levels.</summary>
    public void ClearProviders()
    {
        lock (gate)
        {
            // Clearing also counts as configuring, so an emptied hub stays silent instead of
            // falling back to the console.
            configured = true;
            providers.Clear();
        }
    }

    /// <summary>The providers themselves - .NET ones and scripted ones alike.</summary>
    public IReadOnlyList<ILogProvider> Providers
    {
        // This returns a copy, so the caller can enumerate it while providers are being added.
        get { lock (gate) return providers.Select(p => p.Provider).ToList(); }
    }

    /// <summary>Logs in one category at another level than the hub's ($log->named('db')->debug(...)).</summary>
    public void SetCategoryLevel(string category, LogLevel level)
    {
        lock (gate) categoryLevels[category] = level;
    }

    /// <summary>
    /// The level a category logs at - its own, or the nearest `.`-separated prefix of it that
    /// has one, or the hub's.
    /// </summary>
    public LogLevel LevelFor(string? category)
    {
        lock (gate)
        {
            // This walks the category back one segment at a time: "db.pool.conn", then "db.pool",
            // then "db". It stops at the empty string. A null or empty category goes straight to
            // Level.
            for (var c = category; c is { Length: > 0 }; c = c.Contains('.') ? c[..c.LastIndexOf('.')] : string.Empty)
                if (categoryLevels.TryGetValue(c, out var level))
                    return level;

            return Level;
        }
    }

    /// <summary>
    /// Whether a log at level, in category, would go anywhere - what a hot path can ask, to
    /// build (or not build) what it would log.
    /// </summary>
    public bool IsEnabled(LogLevel level, string? category)
        => level != LogLevel.Off && level >= LevelFor(category);

    /// <summary>
    /// Applies logging's configuration once, the first time it's needed: kscript.yml's
    /// logging: section, or the console without one. Nothing happens once a provider has
    /// been added or cleared.
    /// </summary>
    internal void EnsureConfigured(Interpreter interpreter, Module? module)
    {
        lock (gate)
        {
            // The flag is checked and set under the lock, so only the first caller configures. The
            // kscript.yml read below runs outside the lock.
            if (configured) return;
            configured = true;
        }

        // The project's kscript.yml, found from the script's directory.
        ConfigValue.For(host, module?.Directory ?? host.WorkingDirectory).Values.TryGetValue("logging", out var section);
        Configure(section, interpreter, module);
    }

    /// <summary>
    /// Configures logging - from kscript.yml, applied once a script first logs. null (no
    /// logging: section) is the default: the console.
    /// </summary>
    public void Configure(object? section, Interpreter interpreter, Module? module)
    {
        // A null section means no logging: section and falls through to the console default. Any
        // other value that isn't a map is an error.
        var map = Values.Unwrap(section) as Dictionary<string, object?>;
        if (section is not null && map is null)
            throw new KScriptException($"logging should be a map, such as {{ level: 'debug' }}, but is {Values.Describe(section)}.", "Config");

        // This is set before any part of the section is read. A later error in the section still
        // leaves the hub marked configured, so the section isn't applied a second time.
        lock (gate) configured = true;

        // "logging.level" - the wording the rest of a script's kscript.yml errors use.
        if (map is not null && map.TryGetValue("level", out var level) && level is not null)
            Level = LogLevels.Parse(level, "logging.level");

        // "logging.levels" - a level per category (logging.levels.db), turning a category
        // up or down without turning logging up or down.
        if (map is not null && map.TryGetValue("levels", out var categories) && categories is not null)
        {
            if (Values.Unwrap(categories) is not Dictionary<string, object?> named)
                throw new KScriptException("logging.levels should be a map of category to level, such as { db: 'debug' }.", "Config");

            // Category keys compare case-insensitively. A category may be named more specifically
            // than any logger actually uses.
            foreach (var entry in named)
                SetCategoryLevel(entry.Key, LogLevels.Parse(entry.Value, $"logging.levels.{entry.Key}"));
        }

        // If providers is absent or null, the list is null and the console default applies. If it
        // is present but isn't a list, that is an error.
        var list = map is not null && map.TryGetValue("providers", out var value) && value is not null
            ? Values.Unwrap(value) as List<object?>
              ?? throw new KScriptException("logging.providers should be a list, such as [{ type: 'console' }, { type: 'file', path: 'app.log' }].", "Config")
            : null;

        // An empty list, providers: [], is not null. It adds no providers at all, so logs go
        // nowhere.
        if (list is null)
        {
            // logging: names no providers - the same default as not writing logging at all
            // (the console).
            Add(new Dictionary<string, object?> { ["type"] = "console" }, interpreter, module, "the console log");
            return;
        }

        for (var i = 0; i < list.Count; i++)
        {
            if (Values.Unwrap(list[i]) is not Dictionary<string, object?> option)
                throw new KScriptException($"logging.providers[{i}] should be a map, such as {{ type: 'file', path: 'app.log' }}.", "Config");

            Add(option, interpreter, module, $"logging.providers[{i}]");
        }
    }

    /// <summary>One provider, from its options - `type` names it: console, file or memory, or a package's, like KScript.Net's http. `fn` names a scripted one instead.</summary>
    public ILogProvider Add(Dictionary<string, object?> options, Interpreter interpreter, Module? module, string where)
    {
        // The options are copied case-insensitively. A map with two keys that differ only in case
        // makes this constructor throw.
        var copy = new Dictionary<string, object?>(options, StringComparer.OrdinalIgnoreCase);
        var context = new LogProviderContext { Options = copy, Interpreter = interpreter, Module = module, Where = where };

        var type = context.Str("type");
        if (type is null)
        {
            if (context.Get("fn") is null)
                throw new KScriptException($"{where} needs a type, such as console, file or memory (or fn, a function).", "Config");

            // A provider with only fn: is a scripted one.
            type = "fn";
        }

        // With no level, the provider takes everything the hub's own level lets through.
        var level = context.Get("level") is { } l ? LogLevels.Parse(l, $"{where} level") : LogLevel.Trace;
        ILogProvider provider;

        // The built-in types are checked before package types, so a package type named like a
        // built-in one is never reached.
        if (type.Equals("fn", StringComparison.OrdinalIgnoreCase))
            provider = new FunctionLogProvider(context);
        else if (BuiltIn.TryGetValue(type, out var builtIn))
            provider = builtIn.Create(context);
        else
        {
            // A provider a package the script imports added.
            var package = module?.Packages.SelectMany(p => p.LogProviders.Values)
                .FirstOrDefault(t => t.Type.Equals(type, StringComparison.OrdinalIgnoreCase));

            if (package is null)
            {
                var available = BuiltIn.Keys.Concat(module?.Packages.SelectMany(p => p.LogProviders.Keys) ?? Enumerable.Empty<string>()).Append("fn");
                throw new KScriptException($"{where}: there is no log provider type '{type}'. Types: {string.Join(", ", available)}. Packages add others when imported (KScript.Net adds http).", "Config");
            }

            provider = package.Create(context);
        }

        // The name defaults to the type. Report uses it in "Log provider 'file' failed."
        AddProvider(provider, level, context.Str("name") ?? type);
        return provider;
    }

    /// <summary>
    /// Writes one entry, to every provider that wants it. Reentrant writes - a provider's
    /// own log statements - are written nowhere, and a provider that throws is reported.
    /// </summary>
    public void Write(LogEntry entry)
    {
        // The hub and category level is checked first. The level of each provider is checked
        // below.
        if (!IsEnabled(entry.Level, entry.Category)) return;
        // writing is per thread. Only a provider that logs on the thread it was called on is cut
        // off. A log from any other thread goes through.
        if (writing > 0) return;

        List<Registered> wanted;
        // Providers are snapshotted under the lock and called outside it. A provider added during
        // this write doesn't get this entry.
        lock (gate) wanted = providers.Where(p => entry.Level >= p.Level).ToList();

        writing++;

        try
        {
            foreach (var provider in wanted)
                try { provider.Provider.Write(entry); }
                catch (Exception ex) when (ex is not OperationCanceledException and not ExitSignal) { Report(provider, ex); }
        }
        finally { writing--; }
    }

    /// <summary>Every provider, flushed.</summary>
    public void Flush()
    {
        List<Registered> all;
        // This is a snapshot, so providers are flushed without holding the lock.
        lock (gate) all = [.. providers];

        foreach (var provider in all)
            try { provider.Provider.Flush(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { Report(provider, ex); }
    }

    // Once per provider, so a broken provider can't flood the error output - and named:
    // "Log provider 'file' failed."
    private void Report(Registered provider, Exception ex)
    {
        // A failed provider is still called for later entries. Its further failures are swallowed
        // silently.
        if (provider.Failed) return;
        provider.Failed = true;
        ErrorReport.Write(host.Error, $"Log provider '{provider.Name}' failed.", ex);
    }

    /// <summary>Everything the memory providers have kept, in time order - for tests and scripts.</summary>
    public List<LogEntry> Entries()
    {
        // OrderBy is stable, so entries with equal times keep the order of their providers and
        // then the order they arrived in. With two memory providers, an entry appears once for
        // each.
        lock (gate)
            return providers.Select(p => p.Provider).OfType<MemoryLogProvider>().SelectMany(m => m.Entries).OrderBy(e => e.Time).ToList();
    }

    /// <summary>Whether this thread is already inside <see cref="Write"/> - a provider that logs doesn't loop.</summary>
    [ThreadStatic]
    private static int writing;
}

/// <summary>
/// "console", as kscript.yml spells it: writes each entry to the host's error writer, or
/// its output with stream: stdout. Colour defaults to Host.IsInteractive.
/// </summary>
public sealed class ConsoleLogProvider : ILogProvider
{
    public ConsoleLogProvider(LogProviderContext c)
    {
        // This defaults to stderr. The value is compared case-insensitively.
        var stream = c.Str("stream", "stderr")!.ToLowerInvariant();

        writer = stream switch
        {
            "stdout" => c.Host.Out,
            "stderr" => c.Host.Error,
            _ => throw new KScriptException($"{c.Where}: stream should be stdout or stderr.", "Config")
        };

        json = Format(c) == "json";

        // "color", not "colour" - one spelling, so a setting is never silently ignored.
        colour = c.Get("colour") is not null
            ? throw new KScriptException($"{c.Where}: colour is spelled color.", "Config")
            : c.Get("color") is { } value ? Flag(value) : c.Host.IsInteractive;

        // The time format is used only for text output. JSON ignores it.
        timeFormat = c.Str("time", "HH:mm:ss")!;
    }

    private readonly TextWriter writer;
    private readonly bool json, colour;
    private readonly string timeFormat;

    /// <summary>
    /// A string goes through FlagText. Any other value uses script truthiness.
    /// </summary>
    internal static bool Flag(object? value) => Values.Unwrap(value) is not string text
        ? Values.Truthy(value)
        : FlagText.Read(text) != false; // off/false/0/no read false; anything else true

    /// <summary>
    /// The file provider uses this too, so both share the same format option and error.
    /// </summary>
    internal static string Format(LogProviderContext c)
    {
        var format = c.Str("format", "text")!.ToLowerInvariant();
        if (format is not ("text" or "json"))
            throw new KScriptException($"{c.Where}: format should be text or json.", "Config");
        return format;
    }

    public void Write(LogEntry entry)
    {
        var line = json ? entry.ToJson() : entry.ToText(timeFormat);

        if (colour && !json)
        {
            // These are ANSI colour codes: grey for trace and debug, cyan for info, yellow for
            // warn, and red for every other level.
            var code = entry.Level switch { LogLevel.Trace or LogLevel.Debug => "90", LogLevel.Info => "36", LogLevel.Warn => "33", _ => "31" };
            // The reset code closes each line, so the colour doesn't carry into the next write.
            line = $"\x1b[{code}m{line}\x1b[0m";
        }

        writer.WriteLine(line);
    }

    public void Flush() => writer.Flush();
}

/// <summary>
/// "file", as kscript.yml spells it: appends each entry to a file - text or json lines,
/// one entry each, appended concurrently-safe (writes are locked: two log statements on
/// two threads can't interleave a line). roll: daily starts a new file each day
/// (debug.log, debug-2026-05-21.log...). Created when first written to, with its folders.
/// </summary>
public sealed class FileLogProvider : ILogProvider
{
    public FileLogProvider(LogProviderContext c)
    {
        // This runs when logging is configured. A host that refuses writes fails at configuration,
        // before any entry is written.
        c.Host.CheckWrite("Logging to a file");

        // A relative path resolves against the script's directory, not the process's working
        // directory.
        path = c.Host.ResolvePath(c.Need("path"), c.Directory);
        json = ConsoleLogProvider.Format(c) == "json";

        var roll = c.Str("roll", "never")!.ToLowerInvariant();
        if (roll is not ("never" or "daily"))
            throw new KScriptException($"{c.Where}: roll should be never or daily.", "Config");

        daily = roll == "daily";
    }

    private readonly string path;
    private readonly bool json, daily;
    private readonly object gate = new();

    /// <summary>
    /// With daily rolling, logs/app.log becomes logs/app-yyyy-MM-dd.log, using the day from the
    /// time passed in.
    /// </summary>
    public string PathFor(DateTimeOffset time)
        => daily
            ? Path.Combine(Path.GetDirectoryName(path)!, $"{Path.GetFileNameWithoutExtension(path)}-{time:yyyy-MM-dd}{Path.GetExtension(path)}")
            : path;

    public void Write(LogEntry entry)
    {
        // The file follows the entry's own timestamp. An entry stamped just before midnight goes
        // in that day's file even if it is written after midnight.
        var file = PathFor(entry.Time);
        // "o" gives a round-trip ISO 8601 time with its offset. "\n" keeps line endings the same
        // on every platform.
        var line = (json ? entry.ToJson() : entry.ToText("o")) + "\n";

        // The lock belongs to this provider. It serialises only this provider's writes.
        lock (gate)
        {
            // The folder is ensured on every write, so a folder removed while running is
            // recreated.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, line);
        }
    }

    // Open-per-entry, so there's nothing to flush - each line is already out.
    public void Flush() { }
}

/// <summary>
/// "memory", as kscript.yml spells it: keeps every entry, for a test or a script to read
/// back with $log->entries().
/// </summary>
public sealed class MemoryLogProvider : ILogProvider
{
    private readonly List<LogEntry> entries = [];

    /// <summary>
    /// Readers get a copy, so they can enumerate it while writes continue.
    /// </summary>
    public IReadOnlyList<LogEntry> Entries { get { lock (entries) return [.. entries]; } }

    public void Write(LogEntry entry) { lock (entries) entries.Add(entry); }
    public void Flush() { }
}

/// <summary>
/// A scripted log provider - fn: a function, or the name of one in the script - called
/// with each entry as a map.
/// </summary>
public sealed class FunctionLogProvider : ILogProvider
{
    private readonly ICallable function;
    private readonly LogProviderContext context;

    public FunctionLogProvider(LogProviderContext c)
    {
        context = c;

        var value = Values.Unwrap(c.Get("fn"));

        // fn: log_to_errors - a function name, resolved to the function of that name in
        // the script's globals once, here.
        if (value is string name)
        {
            // A leading @ or $ is dropped, so "$log_to_errors" and "log_to_errors" name the same
            // global.
            name = name.Trim().TrimStart('@', '$');

            // The name is looked up once, at configuration. A later reassignment of that global
            // isn't seen by this provider.
            if (c.Module?.Globals is null || !c.Module.Globals.TryGet(name, out value))
                throw new KScriptException($"{c.Where}: there is no function called {name}. Declare it with <fn name=\"{name}\" params=\"entry\" ...>.", "Config");
        }

        // After a name lookup, value holds the global, so it is unwrapped again.
        function = Values.Unwrap(value) as ICallable
            ?? throw new KScriptException($"{c.Where}: fn should be a function, such as fn(entry) => ..., but got {Values.Describe(value)}.", "Config");
    }

    // Called with the entry as a map, in the script's globals.
    public void Write(LogEntry entry) => context.Interpreter.Call(function, [entry.ToMap()], null, context.Module!.Globals, context.Module);
    public void Flush() { }
}

/// <summary>
/// $log in a script - the hub's logger, or one named('db') for a category, or with({...})
/// for one with fields attached to every entry. It renders as logger.
/// </summary>
public sealed class LoggerValue : IKObject
{
    public LoggerValue(Interpreter interpreter, Module module, string? category = null, Dictionary<string, object?>? fields = null)
    {
        Interpreter = interpreter;
        Module = module;
        Category = category;
        // named() hands this same dictionary to its child. with() copies it first.
        Fields = fields ?? [];
    }

    public Interpreter Interpreter { get; }
    public Module Module { get; }

    /// <summary>null - the hub's own (rendered $log); "db", for the logger named('db') gives.</summary>
    public string? Category { get; }

    /// <summary>Attached to every entry this logger writes.</summary>
    public Dictionary<string, object?> Fields { get; }

    public string TypeName => "logger";
    public string ToText() => Category is null ? "logger" : $"logger ({Category})";

    // Its members - $log->category and $log->fields.
    public bool TryGetMember(string name, out object? value)
    {
        // An unknown member yields null along with false.
        value = name switch
        {
            "category" => Category,
            "fields" => Fields,
            _ => null
        };

        return name is "category" or "fields";
    }

    /// <summary>The hub - with logging's configuration applied first, so anything this logger writes is governed by kscript.yml.</summary>
    public LogHub Hub { get { var hub = Interpreter.Host.Logs; hub.EnsureConfigured(Interpreter, Module); return hub; } }

    public void Log(LogLevel level, string message, object? extra, int? line = null)
    {
        var hub = Hub; // before IsEnabled - EnsureConfigured settles the level kscript.yml sets
        if (!hub.IsEnabled(level, Category)) return; // before building anything the entry would carry

        // This is copied, so per-entry extras never change the logger's own Fields.
        var fields = new Dictionary<string, object?>(Fields);

        switch (Values.Unwrap(extra))
        {
            // A map counts as an error only if all five keys are present. Column and file are not
            // kept.
            case Dictionary<string, object?> map when IsError(map):
                // A caught error logs the error itself - message, type, line - as the fields an
                // error event is filtered and grouped by
                fields["error"] = map["message"];
                fields["error_type"] = map["type"];
                if (map["line"] is not null) fields["error_line"] = map["line"];
                break;
            case Dictionary<string, object?> map:
                // An extra key replaces a logger field of the same name, for this entry only.
                foreach (var e in map) fields[e.Key] = e.Value;
                break;
            // Any other non-null value goes under "value". A null extra adds nothing.
            case var other and not null:
                fields["value"] = other is IKObject o ? o.ToText() : other;
                break;
        }

        // The time comes from the hub's Clock, so a swapped clock governs every entry.
        hub.Write(new LogEntry
        {
            Time = hub.Clock(),
            Level = level,
            Category = Category,
            Message = message,
            Fields = fields,
            Script = Module?.DisplayName,
            Line = line
        });
    }

    // A caught error, as a map
    private static bool IsError(Dictionary<string, object?> map)
        => map.ContainsKey("type") && map.ContainsKey("message") && map.ContainsKey("line") && map.ContainsKey("column") && map.ContainsKey("file");

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;

        switch (name)
        {
            case "trace" or "debug" or "info" or "warn" or "error" or "fatal":
                // The method's name is its level. The message is required, and fields are
                // optional.
                Log(LogLevels.Parse(name, "$log"), Values.ToStr(call.Need(0)), call.Arg(1, "fields"));
                return true;

            // log() with the level spelled - the generic case.
            case "log":
                Log(LogLevels.Parse(call.Need(0), "$log->log() level"), Values.ToStr(call.Need(1)), call.Arg(2, "fields"));
                return true;

            // with() - a logger with these fields attached, every entry it writes
            case "with":
                // The parent's fields are copied first. Keys from the new map replace parent keys
                // of the same name.
                var more = new Dictionary<string, object?>(Fields);
                foreach (var e in call.Map(0)) more[e.Key] = e.Value;
                result = new LoggerValue(Interpreter, Module, Category, more);
                return true;

            // named() - the same logger, in category "this.that"
            case "named":
                var sub = call.Str(0);
                // named('pool') on a "db" logger gives "db.pool". LevelFor falls back from it to
                // the level set for "db".
                result = new LoggerValue(Interpreter, Module, Category is null ? sub : Category + "." + sub, Fields);
                return true;

            case "is_enabled":
                result = Hub.IsEnabled(LogLevels.Parse(call.Need(0), "$log->is_enabled()"), Category);
                return true;

            case "entries":
                // This returns every memory provider's entries, not only this logger's category.
                result = Hub.Entries().Select(e => (object?)e.ToMap()).ToList();
                return true;

            case "flush":
                Hub.Flush();
                return true;

            default:
                return false;
        }
    }
}
