using System.Collections.ObjectModel;
namespace KScript.Projects;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using KScript.Syntax.Markup;

/// <summary>
/// A project's kscript.json: the package folder(s), and the lint/format/test/serve/http/queue settings
/// along with the standards they copy.
///
/// The file lives at the project root, which is found by walking up from a path until one is
/// there (a little like git's .git). Generated files live under .kscript/. Formatter
/// settings sit directly in format (indent, print_width, preserve, include, exclude, rules); the
/// old camelCase names are refused with the name to write instead.
/// </summary>
public sealed partial class ProjectConfig
{
    /// <summary>
    /// Find looks for this name in each folder as it walks up. It is also the label that Sources
    /// gives to settings written in the project's own file.
    /// </summary>
    public const string FileName = "kscript.json";
    /// <summary>
    /// The extensions and natives folders are used only when Extensions or Natives is null. An
    /// empty list is kept as it is and finds no files at all.
    /// </summary>
    public const string DefaultExtensionsFolder = "extensions";
    public const string DefaultNativesFolder = "natives";
    /// <summary>
    /// Project-relative paths under this folder count as generated, and IsGenerated keeps them out
    /// of lint, format and test runs.
    /// </summary>
    public const string GeneratedFolder = ".kscript";

    /// <summary>
    /// True only while ApplyStandard walks a standard's own settings. ReadLint and ReadFormat then
    /// refuse include and exclude, which belong to the project. The finally block in ApplyStandard
    /// resets it even when a reader throws.
    /// </summary>
    private bool readingStandard;
    /// <summary>
    /// The cache behind Recommended, filled on first use.
    /// </summary>
    private static ProjectConfig recommended;
    /// <summary>
    /// Set once http.views has been read. ReadPaths then leaves Http.Views alone, so http.views
    /// decides the views folder whichever of the two sections comes first in the file.
    /// </summary>
    private bool httpViewsSet;
    /// <summary>
    /// The label that Set writes into Sources. It is FileName for the project's own settings, or a
    /// standard's label while ApplyStandard reads that standard. ApplyStandard leaves its label
    /// here when it is done, so code that reads the project's own settings afterwards must set it
    /// back, as Default does.
    /// </summary>
    private string source = FileName;

    /// <summary>
    /// Stays null in a config built by Default. ConfigOptions then leaves Root unset.
    /// </summary>
    public string FilePath { get; private set; }
    public string Directory { get; private set; }
    public string Name { get; set; }
    public string KScriptVersion { get; private set; }
    public bool? Jit { get; private set; }
    public bool Strict { get; set; }
    public LibraryManifest Library { get; private set; }
    public string LibraryFolder { get; private set; }
    /// <summary>
    /// Null means the default extensions folder. An empty list has no entries, so ExtensionFiles
    /// returns nothing.
    /// </summary>
    public List<string> Extensions { get; set; }
    public List<string> Natives { get; set; }

    /// <summary>The default write timezone (IANA id).</summary>
    public string TimeZone { get; private set; } = DefaultTimeZone;

    /// <summary>The default timezone as a TimeZoneInfo.</summary>
    public TimeZoneInfo Zone { get; private set; } = DefaultZone;

    /// <summary>Defaults to Europe/London.</summary>
    public const string DefaultTimeZone = "Europe/London";

    /// <summary>Root, public folder, port, host, docs and docker settings for kscript serve (optional).</summary>
    public ServeSettings Serve { get; } = new ServeSettings();

    /// <summary>Lint include/exclude, severities, warnings_as_errors (optional).</summary>
    public LintSettings Lint { get; } = new LintSettings();

    /// <summary>Which files kscript test runs, and how long each may take (optional).</summary>
    public TestSettings Test { get; } = new TestSettings();

    /// <summary>The Markdown files named by <c>agents.merge</c> (empty by default).</summary>
    public IReadOnlyList<string> AgentMarkdown { get; private set; } = Array.Empty<string>();

    /// <summary>Include/exclude, preserve list and indent/print_width defaults for the formatter (optional).</summary>
    public FormatSettings Format { get; } = new FormatSettings();

    /// <summary>Project metadata: main, name, id, version, icon (absent by default).</summary>
    public AppSettings App { get; } = new AppSettings();

    /// <summary>How kscript make prints the standalone translation (optional).</summary>
    public MakeSettings Make { get; } = new MakeSettings();

    /// <summary>Jobs and failed storage, queues and a named worker's options (optional).</summary>
    public QueueSettings Queue { get; } = new QueueSettings();

    /// <summary>Routes, middleware, CORS, sign-in, throttling and limits for served requests (optional).</summary>
    public HttpSettings Http { get; } = new HttpSettings();

    /// <summary>Folders the project keeps somewhere other than <see cref="DefaultPaths"/>, by kind (absent by default).</summary>
    public Dictionary<string, string> Paths { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Packages the project loads (absent by default).</summary>
    public List<string> Packages { get; set; } = new List<string>();

    /// <summary>The libraries this project depends on, name to published stable version (absent by default).</summary>
    public IReadOnlyDictionary<string, LibraryDependency> Libraries { get; private set; } = ReadOnlyDictionary<string, LibraryDependency>.Empty;

    /// <summary>Default rules for built-in types, by type name, from the types section.</summary>
    public Dictionary<string, Dictionary<string, object>> Types { get; } = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);

    /// <summary>Problems worth showing every run (empty when all is well).</summary>
    public List<string> Warnings { get; } = new List<string>();

    /// <summary>Problems that stop the app from running as written, such as config files no longer
    /// loaded or CORS that lets any site act as the signed-in user (empty when all is well).</summary>
    public List<string> Errors { get; } = new List<string>();

    /// <summary>The standard the project copies: a name of a standard kscript provides (kscript:recommended,
    /// by default), a path to a file holding one, or a list of them, in order.</summary>
    public List<string> Standard { get; private set; } = new List<string> { "kscript:recommended" };

    /// <summary>Every standard that was applied, outermost first, so kscript --list-project can say what the
    /// lint and format settings were copied from. Empty when the file only holds the project's own settings.</summary>
    public List<AppliedStandard> AppliedStandards { get; } = new List<AppliedStandard>();

    /// <summary>Each standard read from a file, in the order it was applied.</summary>
    public List<string> StandardFiles { get; } = new List<string>();

    /// <summary>Where each applied setting came from, keyed by the setting's name ("format.indent",
    /// "lint.rules.KS2002"): the standard it was written in, or "kscript.json" for the project's
    /// own.</summary>
    public Dictionary<string, string> Sources { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The lint severities that are accepted. ReadLint trims and lowercases a value and maps
    /// "information" to "info" before checking it against this list.
    /// </summary>
    public static readonly string[] Severities = { "off", "hint", "info", "warning", "error" };

    public static readonly Regex KScriptVersionPattern = new Regex(@"^v?\d+(\.\d+){0,2}(-[0-9A-Za-z.-]+)?$", RegexOptions.CultureInvariant);

    /// <summary>The default timezone: the system's Europe/London, or a built-in copy of its rules where
    /// the system has none.</summary>
    public static TimeZoneInfo DefaultZone { get; } = FindZone(DefaultTimeZone) ?? London();

    /// <summary>The folder each kind of file lives in when paths doesn't say otherwise.</summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["routes"] = "routes", ["controllers"] = "controllers", ["middleware"] = "middleware", ["requests"] = "requests",
        ["views"] = "views", ["components"] = "_components", ["layouts"] = "_layouts",
        ["partials"] = "_partials", ["styles"] = "styles", ["lib"] = "lib", ["types"] = "types",
        ["models"] = "models", ["migrations"] = "database/migrations", ["seeders"] = "database/seeders",
        ["errors"] = "errors", ["storage"] = "lib", ["jobs"] = "jobs", ["policies"] = "policies",
        ["events"] = "events", ["listeners"] = "listeners", ["windows"] = ".", ["documents"] = "documents",
        ["locales"] = "locales", ["logging"] = "lib", ["data"] = "data", ["scripts"] = "scripts",
        ["tests"] = "tests"
    };
    /// <summary>
    /// Folder names that ScriptsUnder never descends into. They are compared case-insensitively
    /// against the last path segment, so a nested node_modules is skipped just like a top-level
    /// one.
    /// </summary>
    private static readonly string[] SkippedFolders = { "node_modules", ".git", "_templates", "bin", "obj" };

    /// <summary>Keys the file no longer reads, mapped to their current name, so the failure says what
    /// to write instead ("renamed", not just "unknown").</summary>
    public static readonly IReadOnlyDictionary<string, string> RetiredSettings =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["lint.warningsAsErrors"] = "lint.warnings_as_errors",
            ["format.tabWidth"] = "format.tab_width", ["format.printWidth"] = "format.print_width",
            ["format.maxBlankLines"] = "format.max_blank_lines", ["format.endOfLine"] = "format.end_of_line",
            ["format.rules.statementPerLine"] = "format.rules.statement_per_line",
            ["format.rules.tidyTags"] = "format.rules.tidy_tags",
            ["format.rules.wrapAttributes"] = "format.rules.wrap_attributes",
            ["format.rules.trimTrailingWhitespace"] = "format.rules.trim_trailing_whitespace",
            ["format.rules.collapseBlankLines"] = "format.rules.collapse_blank_lines",
            ["format.rules.finalNewline"] = "format.rules.final_newline",
            ["format.rules.braceStyle"] = "format.rules.brace_style",
            ["format.rules.wrapStrings"] = "format.rules.wrap_strings",
            ["format.rules.wrapChains"] = "format.rules.wrap_chains",
            ["format.rules.wrapBodies"] = "format.rules.wrap_bodies",
            ["format.rules.wrapComments"] = "format.rules.wrap_comments",
            ["make.format"] = "make.syntax"
        };

    /// <summary>The named system timezone, or null when the host doesn't know it (UTC always works).</summary>
    public static TimeZoneInfo FindZone(string name)
    {
        // A null or blank name gives null without trying a lookup.
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            // The name is trimmed, so " UTC " and "UTC" are looked up alike.
            return TimeZoneInfo.FindSystemTimeZoneById(name.Trim());
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException or System.Security.SecurityException or ArgumentException)
        {
            // When the lookup fails, "UTC" in any case still gives TimeZoneInfo.Utc, which needs
            // no system data. Any other unknown name gives null, and DefaultZone then falls back
            // to London().
            return string.Equals(name.Trim(), "UTC", StringComparison.OrdinalIgnoreCase) ? TimeZoneInfo.Utc : null;
        }
    }

    // GMT, with BST from 01:00 on the last Sunday of March to 02:00 on the last Sunday of October.
    private static TimeZoneInfo London()
    {
        // Week 5 in a floating rule means the last such weekday of the month. Summer time
        // therefore starts at 01:00 on the last Sunday of March.
        var start = TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 1, 0, 0), 3, 5, DayOfWeek.Sunday);
        // The same rule for October, ending at 02:00 on the clock that summer time shows.
        var end = TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 10, 5, DayOfWeek.Sunday);
        // One rule covers every year and adds one hour while it is in force.
        var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1), start, end);
        // The base offset is zero, with GMT and BST as the standard and daylight names.
        return TimeZoneInfo.CreateCustomTimeZone(DefaultTimeZone, TimeSpan.Zero, DefaultTimeZone, "GMT", "BST", new[] { rule });
    }

    /// <summary>
    /// The environment comes from the argument, else from the KSCRIPT_ENV variable. Root is set
    /// only when the config came from a file. The per-user folder named after AppName is used only
    /// when app.user_config is true.
    /// </summary>
    public KScript.Runtime.ConfigOptions ConfigOptions(string environment = null) => new KScript.Runtime.ConfigOptions
    {
        Environment = environment ?? System.Environment.GetEnvironmentVariable("KSCRIPT_ENV"),
        Root = FilePath == null ? null : Directory,
        UserFolder = App.UserConfig ? KScript.Runtime.AppFolders.Folder(AppName, "config") : null
    };

    /// <summary>
    /// Falls back from app.name to Name, then to the project folder's own name, then to "kscript".
    /// The trailing separator is trimmed first because Path.GetFileName returns an empty string for
    /// a path that ends in one. A null Directory gives null at that step and so "kscript".
    /// </summary>
    public string AppName =>
        App.Name ?? Name ?? Path.GetFileName(Directory?.TrimEnd(Path.DirectorySeparatorChar)) ?? "kscript";

    /// <summary>The folder for a kind of file: the project's own choice, else the default.</summary>
    public string PathFor(string name)
    {
        // An entry from paths wins. ReadPaths stores only the kinds listed in DefaultPaths, with
        // their slashes normalized.
        if (Paths.TryGetValue(name, out var path)) return path;
        // views comes from Http.Views rather than DefaultPaths. That value holds http.views, or
        // paths.views copied there by ReadPaths.
        if (string.Equals(name, "views", StringComparison.OrdinalIgnoreCase)) return Http.Views;
        // A kind that isn't listed falls back to its own name as the folder, so PathFor("assets")
        // gives "assets".
        return DefaultPaths.TryGetValue(name, out var folder) ? folder : name;
    }

    /// <summary>
    /// A null Natives means the natives folder. The four optional functions stand in for the real
    /// file-system calls and are passed straight through to FilesIn.
    /// </summary>
    public List<string> NativeFiles(Func<string, bool> directoryExists = null, Func<string, bool> fileExists = null,
        Func<string, IEnumerable<string>> listFiles = null, Func<string, IEnumerable<string>> listDirectories = null)
        => FilesIn(Natives ?? new List<string> { DefaultNativesFolder }, directoryExists, fileExists, listFiles, listDirectories);

    /// <summary>
    /// Searches only the folder PathFor gives for models, so a paths.models entry moves where
    /// models are looked for.
    /// </summary>
    public List<string> ModelFiles(Func<string, bool> directoryExists = null, Func<string, bool> fileExists = null,
        Func<string, IEnumerable<string>> listFiles = null, Func<string, IEnumerable<string>> listDirectories = null)
        => FilesIn(new List<string> { PathFor("models") }, directoryExists, fileExists, listFiles, listDirectories);

    /// <summary>A script's file name without its script extension.</summary>
    public static string ScriptName(string path)
    {
        // Only the file name counts; any folders in the path are dropped.
        var name = Path.GetFileName(path);
        // Takes the first entry of ScriptFiles.Extensions that the name ends with, ignoring case.
        // When two endings overlap, the order of that list decides which one is cut.
        var extension = ScriptFiles.Extensions.FirstOrDefault(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase));
        // A name with no script ending comes back whole.
        return extension != null ? name.Substring(0, name.Length - extension.Length) : name;
    }

    /// <summary>The file defining a model, matched on letters and digits alone and skipping test files.</summary>
    public static string ModelFileFor(IEnumerable<string> files, string model)
    {
        // Both sides go through LettersAndDigits, so the model "user_profile" finds a script named
        // UserProfile, because both reduce to "userprofile".
        var wanted = LettersAndDigits(model);
        // The first matching file in the caller's order wins. Files without a script ending and
        // test files never match.
        return files.FirstOrDefault(f =>
        {
            var name = Path.GetFileName(f);
            var extension = ScriptFiles.Extensions.FirstOrDefault(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase));
            return extension != null && !TestSettings.IsTestFileName(name)
                && LettersAndDigits(name.Substring(0, name.Length - extension.Length)) == wanted;
        });
    }

    public static bool IsExtensionFileName(string path)
    {
        // A null path is treated as empty, which gives an empty name that is not a script.
        var name = Path.GetFileName(path ?? string.Empty);
        // Test files are left out even when they have a script extension. ScriptsUnder uses this
        // check as its filter.
        return ScriptFiles.IsScript(name) && !TestSettings.IsTestFileName(name);
    }

    /// <summary>
    /// A null Extensions means the extensions folder. The optional functions are handed to FilesIn
    /// unchanged.
    /// </summary>
    public List<string> ExtensionFiles(Func<string, bool> directoryExists = null, Func<string, bool> fileExists = null,
        Func<string, IEnumerable<string>> listFiles = null, Func<string, IEnumerable<string>> listDirectories = null)
        => FilesIn(Extensions ?? new List<string> { DefaultExtensionsFolder }, directoryExists, fileExists, listFiles, listDirectories);

    // Each entry is a folder (searched for scripts), a glob over the project, or a single file.
    private List<string> FilesIn(List<string> entries, Func<string, bool> directoryExists, Func<string, bool> fileExists,
        Func<string, IEnumerable<string>> listFiles, Func<string, IEnumerable<string>> listDirectories)
    {
        // Each function not given falls back to the real file-system call, so callers can replace
        // any subset of them.
        directoryExists ??= System.IO.Directory.Exists;
        fileExists ??= File.Exists;
        listFiles ??= System.IO.Directory.EnumerateFiles;
        listDirectories ??= System.IO.Directory.EnumerateDirectories;
        var files = new List<string>();
        // Without a project folder that exists there is nothing to search, and the result is an
        // empty list rather than an error.
        if (Directory == null || !directoryExists(Directory)) return files;

        // Scripts anywhere under a folder, skipping tool and build folders, in full-path order.
        IEnumerable<string> ScriptsUnder(string folder)
        {
            var found = new List<string>();
            // An explicit stack instead of recursion, so a deep folder tree cannot overflow the
            // call stack. The visiting order doesn't matter because the result is sorted at the
            // end.
            var pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                // A folder that can't be listed or read is skipped quietly, and the rest of the
                // tree is still searched.
                try
                {
                    // From each folder, only script files that are not test files are collected.
                    found.AddRange(listFiles(current).Where(IsExtensionFileName));
                    // A trailing slash is trimmed before the last name is taken, so a folder path
                    // ending in / or \ still gives its name for the SkippedFolders check.
                    foreach (var sub in listDirectories(current))
                        if (!SkippedFolders.Contains(Path.GetFileName(sub.TrimEnd('/', '\\')), StringComparer.OrdinalIgnoreCase))
                            pending.Push(sub);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
            // Full paths sorted ordinally give the same order on every platform, whatever order
            // the listing functions return.
            return found.Select(Path.GetFullPath).OrderBy(f => f, StringComparer.Ordinal);
        }

        // Entries are handled in order, and each one adds its files after those of the entry
        // before it.
        foreach (var entry in entries)
        {
            // Normalizes the entry: " ./ext/ " becomes "ext", with backslashes turned into slashes
            // first.
            var relative = entry.Trim().Replace('\\', '/').TrimEnd('/');
            if (relative.StartsWith("./", StringComparison.Ordinal)) relative = relative.Substring(2);
            // An entry made only of spaces or slashes is skipped. "." or "./" stays "." and so
            // names the project folder itself.
            if (relative.Length == 0) continue;
            // Entries are relative to the project folder. An absolute entry makes Path.Combine
            // ignore that folder.
            var full = Path.GetFullPath(Path.Combine(Directory, relative));
            // A folder wins over a glob: it is searched in full even when its name holds * or ?.
            if (directoryExists(full))
                files.AddRange(ScriptsUnder(full));
            else if (relative.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                var whole = new Regex("^" + PathRegex(relative) + "$", OperatingSystem.IsLinux() ? RegexOptions.None : RegexOptions.IgnoreCase);
                // A glob scans every script under the project, so it can reach scripts outside any
                // listed folder. GetRelativePath uses the OS separator, hence the slash
                // replacement before matching.
                files.AddRange(ScriptsUnder(Directory).Where(f => whole.IsMatch(Path.GetRelativePath(Directory, f).Replace('\\', '/'))));
            }
            else if (fileExists(full))
                files.Add(full);
        }
        // Distinct keeps the first occurrence, so a script reached by two entries stays where the
        // earlier entry put it.
        return files.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Reads the types section into Types. Each entry is turned into plain values, checked by
    /// TypeRules.FromOptions and then by ProblemFor for its own type, and stored only when both
    /// report no problem. Any failure adds a warning and leaves that type's earlier rules
    /// untouched.
    /// </summary>
    private static void ReadTypes(JsonElement e, ProjectConfig config)
    {
        // A types value that is not an object is ignored after a warning with an example.
        if (e.ValueKind != JsonValueKind.Object)
        {
            config.Warnings.Add("types should be an object, such as \"types\": { \"uuid\": { \"v\": 4 } }.");
            return;
        }
        foreach (var type in e.EnumerateObject())
        {
            // Names are trimmed and lowercased, so "UUID" and "uuid" land on the same key and the
            // later one replaces the earlier.
            var name = type.Name.Trim().ToLowerInvariant();
            // any and fn are refused along with names that are not declarable types. The warning
            // lists every type that does take defaults.
            if (!KScript.Runtime.Values.IsDeclarable(name) || name == "any" || name == "fn")
                config.Warnings.Add($"types: '{type.Name}' isn't a built-in type. Defaults can be set for: {string.Join(", ", KScript.Runtime.Values.DeclarableTypes.Where(t => t != "any" && t != "fn"))}.");
            else if (type.Value.ValueKind != JsonValueKind.Object)
                config.Warnings.Add("types." + type.Name + " should be an object of rules, such as { \"min\": 12 }.");
            else
            {
                // Values.FromJson on a JSON object is cast to the dictionary form that
                // TypeRules.FromOptions takes. The same dictionary is what ends up in Types.
                var rules = (Dictionary<string, object>)KScript.Runtime.Values.FromJson(type.Value);
                var parsed = KScript.Runtime.TypeRules.FromOptions(rules, out var problem);
                // A problem found while reading the options takes precedence. Otherwise the parsed
                // rules are checked against the type they were written for, with types.<name> as
                // the path shown in the message.
                var error = problem ?? parsed.ProblemFor(name, "types." + name);
                if (error != null)
                    config.Warnings.Add("types." + type.Name + ": " + error);
                else
                    config.Types[name] = rules;
            }
        }
    }

    /// <summary>
    /// serve.root taken relative to the project, or the project folder itself when it is unset,
    /// always made absolute.
    /// </summary>
    public string SiteRoot => Path.GetFullPath(Path.Combine(Directory, Serve.Root ?? "."));

    /// <summary>
    /// Null when serve.public is unset; otherwise serve.public taken relative to the project, made
    /// absolute.
    /// </summary>
    public string PublicRoot => Serve.Public != null ? Path.GetFullPath(Path.Combine(Directory, Serve.Public)) : null;

    /// <summary>The settings a folder gets without a kscript.json: the default standard and nothing else.</summary>
    public static ProjectConfig Default(string directory)
    {
        // The folder defaults to the current one and is made absolute. FilePath stays null.
        var config = new ProjectConfig { Directory = Path.GetFullPath(directory ?? ".") };
        // Applies the Standard list, which starts as kscript:recommended, with real file access
        // and an empty chain.
        config.ApplyStandards(config.Standard, config.Directory, new Stack<string>(), File.Exists, File.ReadAllText);
        // ApplyStandard leaves the last standard's label in source. Setting it back means any
        // setting written later is attributed to the project's own file.
        config.source = FileName;
        return config;
    }

    /// <summary>
    /// Built once, from the current working folder, on first use. Every caller then gets the same
    /// instance, so a change made through it is seen by later callers.
    /// </summary>
    public static ProjectConfig Recommended => recommended ??= Default(".");

    /// <summary>The nearest kscript.json at or above a path, or null.</summary>
    public static string Find(string start)
    {
        // A null or empty start gives null.
        if (string.IsNullOrEmpty(start)) return null;
        string folder;
        try
        {
            // A folder is searched from itself. Anything else, including a path that doesn't exist
            // yet, is searched from its parent folder.
            var full = Path.GetFullPath(start);
            folder = System.IO.Directory.Exists(full) ? full : Path.GetDirectoryName(full);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path the platform can't form gives null, the same as a path with no kscript.json
            // above it.
            return null;
        }
        // GetDirectoryName returns null at the root, which ends the walk. For
        // /home/a/proj/src/main.ks the folders checked are /home/a/proj/src, /home/a/proj,
        // /home/a, /home and /.
        for (; !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
        {
            var candidate = Path.Combine(folder, FileName);
            // The nearest file wins, so a nested project hides the one around it.
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static ProjectConfig FindAndLoad(string start)
    {
        var file = Find(start);
        // Null when no kscript.json lies at or above the start.
        return file != null ? Load(file) : null;
    }

    /// <summary>
    /// Reads the whole file and passes its text and path to Parse. Errors from File.ReadAllText are
    /// not caught here.
    /// </summary>
    public static ProjectConfig Load(string file) => Parse(File.ReadAllText(file), file, null, null);

    internal static JsonDocument ParseJson(string json, string full)
    {
        try
        {
            // Comments are skipped and trailing commas are allowed, so hand-written files with //
            // notes still parse.
            return JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException e)
        {
            // JsonException counts lines from zero, hence the +1 in the message.
            var line = e.LineNumber.HasValue ? $" (line {e.LineNumber + 1})" : "";
            // The message names the file and line and keeps only the first sentence of the
            // parser's own text.
            throw new ProjectConfigException(full + line + ": not valid JSON. " + FirstSentence(e.Message));
        }
    }

    private static List<string> StandardList(JsonElement e, string name, ProjectConfig config)
    {
        // A single string becomes a one-item list.
        if (e.ValueKind == JsonValueKind.String) return new List<string> { e.GetString() };
        // An array of strings keeps its order, and an empty array gives an empty list. Anything
        // else, including an array with one non-string item, warns and returns null, which
        // ApplyStandard treats as extending nothing.
        if (e.ValueKind == JsonValueKind.Array && e.EnumerateArray().All(i => i.ValueKind == JsonValueKind.String))
            return e.EnumerateArray().Select(i => i.GetString()).ToList();
        config.Warnings.Add(name + " should be a standard's name or path, such as \"kscript:recommended\" or \"./standards/team.json\", or a list of them.");
        return null;
    }

    private void ApplyStandards(IEnumerable<string> references, string baseDirectory, Stack<string> chain,
        Func<string, bool> fileExists, Func<string, string> readText)
    {
        // References are applied in order, so a later standard in the list overrides an earlier
        // one.
        foreach (var reference in references)
        {
            // Resolve turns the reference into a built-in name or a file path, with relative paths
            // taken from baseDirectory.
            var resolved = Standards.Resolve(reference, baseDirectory, fileExists);
            // The chain holds only the standards currently being applied, from outermost to
            // innermost. A reference already in it, compared case-insensitively, means a standard
            // extends itself, directly or through others. A standard reached twice through
            // different branches is not a loop and is applied twice.
            if (chain.Contains(resolved, StringComparer.OrdinalIgnoreCase))
            {
                // A Stack enumerates newest first, so Reverse prints the chain from the outermost
                // standard. a.json extending b.json extending a.json reads "a.json -> b.json ->
                // a.json".
                var loop = string.Join(" -> ", chain.Reverse().Append(resolved).Select(LabelFor));
                throw new ProjectConfigException("the standards extend each other in a loop: " + loop + ".");
            }
            // Built-in standards come from the Standards.BuiltIn table and never touch the disk.
            var builtIn = Standards.IsBuiltInName(resolved);
            string text;
            if (builtIn)
                text = Standards.BuiltIn[resolved];
            else
            {
                try
                {
                    text = readText(resolved);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A missing or unreadable file stops the load with the path and the system's
                    // message.
                    throw new ProjectConfigException("can't read the standard " + resolved + ": " + e.Message);
                }
                // Each file is listed once in StandardFiles, at its first use.
                if (!StandardFiles.Contains(resolved)) StandardFiles.Add(resolved);
            }
            // The standard is pushed only while it is applied, so its siblings never see it as an
            // ancestor.
            chain.Push(resolved);
            ApplyStandard(text, resolved, builtIn, chain, fileExists, readText);
            chain.Pop();
        }
    }

    // The standards it extends go first, so its own settings win over theirs.
    private void ApplyStandard(string text, string resolved, bool builtIn, Stack<string> chain,
        Func<string, bool> fileExists, Func<string, string> readText)
    {
        var label = LabelFor(resolved);
        // The document is disposed when the method ends. Invalid JSON becomes a
        // ProjectConfigException that names the resolved standard.
        using var document = ParseJson(text, resolved);
        var root = document.RootElement;
        // A standard whose root is not an object stops the load, with an example of the expected
        // shape.
        if (root.ValueKind != JsonValueKind.Object)
            throw new ProjectConfigException(resolved + ": a standard should hold an object, e.g. { \"extends\": \"kscript:recommended\", \"lint\": { … } }.");
        var extends = new List<string>();
        if (root.TryGetProperty("extends", out var extendsValue))
        {
            // Warnings from reading extends are counted from here, so they get this standard's
            // label.
            var before = Warnings.Count;
            // A bad extends value leaves the list empty rather than stopping the load.
            extends = StandardList(extendsValue, "extends", this) ?? extends;
            PrefixWarnings(before, label);
        }
        // The standards it extends are applied before this one's own settings, so values written
        // here overwrite theirs. A built-in standard resolves its extends from the project folder;
        // a file resolves them from the folder it lives in.
        ApplyStandards(extends, builtIn ? Directory : Path.GetDirectoryName(resolved), chain, fileExists, readText);
        string name = null, description = null;
        // Counted after the extended standards have run. Their warnings, already labelled with
        // their own names, are not labelled a second time.
        var from = Warnings.Count;
        // From here on, Set records this standard's label as the source of each setting it writes.
        source = label;
        readingStandard = true;
        try
        {
            foreach (var property in root.EnumerateObject())
            {
                switch (property.Name)
                {
                    // name and description are kept only for the AppliedStandard entry. A
                    // non-string value warns and is left null.
                    case "name":
                        name = String(property.Value, "name", this);
                        break;
                    case "description":
                        description = String(property.Value, "description", this);
                        break;
                    case "lint":
                        ReadLint(property.Value, this);
                        break;
                    case "format":
                        ReadFormat(property.Value, this);
                        break;
                    // $schema and extends are accepted without work here; extends was handled
                    // above.
                    case "$schema":
                    case "extends":
                        break;
                    default:
                        // Any other key warns and is skipped. Settings such as http or queue are
                        // read only from the project's own file.
                        Warnings.Add("unknown setting '" + property.Name + "' (a standard holds name, description, extends, lint and format; other settings belong in kscript.json).");
                        break;
                }
            }
        }
        finally
        {
            // The flag is reset even when a reader throws, for example on a retired setting name.
            readingStandard = false;
        }
        // Every warning added while this standard's own settings were read gets its label.
        PrefixWarnings(from, label);
        // A standard is added only after every standard it extends, so in AppliedStandards an
        // extended standard comes before the one that extends it. Built-in standards carry no file
        // path.
        AppliedStandards.Add(new AppliedStandard(label, name, description, builtIn ? null : resolved, extends));
    }

    private void PrefixWarnings(int from, string label)
    {
        // Rewrites each warning from index from onwards. "lint should be an object { … }." becomes
        // "standard team.json: lint should be an object { … }.".
        for (var i = from; i < Warnings.Count; i++)
            Warnings[i] = "standard " + label + ": " + Warnings[i];
    }

    /// <summary>A standard's name as shown: built-in names as they are, files relative to the project.</summary>
    public string LabelFor(string resolved)
    {
        // Built-in names are shown as they are.
        if (Standards.IsBuiltInName(resolved)) return resolved;
        // Files are shown relative to the project with forward slashes, including ../ for a file
        // outside it.
        var relative = Path.GetRelativePath(Directory, resolved).Replace('\\', '/');
        // When no relative path exists, as across Windows drives, GetRelativePath returns a rooted
        // path, and the full path is shown instead.
        return !Path.IsPathRooted(relative) ? relative : resolved;
    }

    /// <summary>
    /// Records that the current source wrote key, replacing any earlier source for that key.
    /// </summary>
    private void Set(string key) => Sources[key] = source;

    // A prefix rule such as KS3* replaces narrower rules set by earlier sources; the same source's stay.
    private void SetRule(string key, string severity)
    {
        // For a prefix such as KS3*, every other rule that starts with KS3 is dropped unless the
        // current source set it. A standard's KS3003 therefore gives way to the project's KS3*,
        // while KS3003 and KS3* written in the same file both stay and SeverityFor picks the exact
        // one. Narrower prefixes such as KS30* are dropped the same way.
        if (key.EndsWith('*'))
        {
            var prefix = key.Substring(0, key.Length - 1);
            // ToList copies the keys so that rules can be removed while looping.
            foreach (var code in Lint.Rules.Keys.ToList())
            {
                // A rule with no recorded source counts as set by another source and is dropped
                // too.
                if (!string.Equals(code, key, StringComparison.OrdinalIgnoreCase) && code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && (!Sources.TryGetValue("lint.rules." + code, out var from) || from != source))
                {
                    Lint.Rules.Remove(code);
                    Sources.Remove("lint.rules." + code);
                }
            }
        }
        Lint.Rules.Remove(key);
        Lint.Rules[key] = severity;
        // The rule's source is recorded under lint.rules.<key>, the same name SetRule checks when
        // a later prefix arrives.
        Set("lint.rules." + key);
    }

    public bool IsFormatIncluded(string path)
    {
        // A path outside the project gives null and is never formatted.
        var rel = Relative(path);
        // A file is formatted when it is inside the project, isn't generated, matches some
        // format.include glob and matches no format.exclude glob. An empty include list lets
        // nothing through.
        return rel != null && !IsGenerated(rel) && Format.Include.Any(g => GlobMatches(g, rel)) && !Format.Exclude.Any(g => GlobMatches(g, rel));
    }

    public bool IsFormatExcluded(string path)
    {
        var rel = Relative(path);
        // Looks only at format.exclude. A generated file, or one no include glob covers, still
        // reports false here.
        return rel != null && Format.Exclude.Any(g => GlobMatches(g, rel));
    }

    public bool IsTestIncluded(string path)
    {
        var rel = Relative(path);
        // A test runs when it is inside the project, isn't generated, matches some test.include
        // glob and matches no test.exclude glob.
        return rel != null && !IsGenerated(rel) && Test.Include.Any(g => GlobMatches(g, rel)) && !Test.Exclude.Any(g => GlobMatches(g, rel));
    }

    public bool IsTestExcluded(string path)
    {
        var rel = Relative(path);
        // Looks only at test.exclude, like IsFormatExcluded.
        return rel != null && Test.Exclude.Any(g => GlobMatches(g, rel));
    }

    private static bool Object(JsonElement e, string name, ProjectConfig config)
    {
        // These helpers add a warning naming the setting and return false or null. Many callers
        // add ?? with the current value, so a bad entry in a later standard doesn't wipe out an
        // earlier good one.
        if (e.ValueKind == JsonValueKind.Object) return true;
        config.Warnings.Add(name + " should be an object { … }.");
        return false;
    }

    private static string String(JsonElement e, string name, ProjectConfig config)
    {
        // Only a JSON string is accepted; numbers and booleans are not turned into text.
        if (e.ValueKind == JsonValueKind.String) return e.GetString();
        config.Warnings.Add(name + " should be a string.");
        return null;
    }

    private static List<string> Strings(JsonElement e, string name, ProjectConfig config, string example = "[\"drafts/**\"]", string what = "paths")
    {
        // All or nothing: one non-string item rejects the whole array. Blank strings are dropped,
        // so ["a", " "] gives ["a"], and an empty array is accepted as an empty list.
        if (e.ValueKind == JsonValueKind.Array && e.EnumerateArray().All(i => i.ValueKind == JsonValueKind.String))
            return e.EnumerateArray().Select(i => i.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        config.Warnings.Add($"{name} should be a list of {what}, e.g. {example}.");
        return null;
    }

    private static string FirstSentence(string message)
    {
        // Cuts at the first ". " and keeps the full stop. "Bad token. Path: $" becomes "Bad
        // token."; a message without ". " is kept whole.
        var end = message.IndexOf(". ", StringComparison.Ordinal);
        return end >= 0 ? message.Substring(0, end + 1) : message;
    }

    /// <summary>The severity set for a lint code: its own rule, else the longest prefix rule that covers it.</summary>
    public string SeverityFor(string code)
    {
        // A null or empty code, or no rules at all, gives null.
        if (string.IsNullOrEmpty(code) || Lint.Rules.Count == 0) return null;
        // A rule for the exact code wins over any prefix.
        if (Lint.Rules.TryGetValue(code, out var severity)) return severity;
        // Otherwise the longest prefix rule whose stem starts the code wins, ignoring case. With
        // KS3* set to warning and KS30* set to off, KS3003 gets off and KS3105 gets warning. When
        // no rule covers the code, the result is null.
        return Lint.Rules
            .Where(r => r.Key.EndsWith('*') && code.StartsWith(r.Key.Substring(0, r.Key.Length - 1), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.Key.Length)
            .Select(r => r.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Compared case-sensitively on the project-relative path. The agent files count only at the
    /// project root, because IsAgentFile compares the whole relative path.
    /// </summary>
    private static bool IsGenerated(string relative) =>
        relative.StartsWith(".kscript/", StringComparison.Ordinal) || IsAgentFile(relative);

    /// <summary>
    /// Exact, case-sensitive names at the project root only, so docs/AGENTS.md is not matched.
    /// </summary>
    public static bool IsAgentFile(string relative) => relative == "AGENTS.md" || relative == "CLAUDE.md";

    public bool IsExcluded(string path)
    {
        var rel = Relative(path);
        // Lint exclusion also covers generated files, unlike IsFormatExcluded and IsTestExcluded.
        return rel != null && (IsGenerated(rel) || Lint.Exclude.Any(g => GlobMatches(g, rel)));
    }

    public bool IsIncluded(string path)
    {
        var rel = Relative(path);
        // A file is linted when it is inside the project, isn't generated, matches some
        // lint.include glob and matches no lint.exclude glob.
        return rel != null && !IsGenerated(rel) && Lint.Include.Any(g => GlobMatches(g, rel)) && !Lint.Exclude.Any(g => GlobMatches(g, rel));
    }

    /// <summary>A path relative to the project with forward slashes, or null when it lies outside.</summary>
    public string Relative(string path)
    {
        // A null or empty path gives null.
        if (string.IsNullOrEmpty(path)) return null;
        // Both paths are made absolute first, and Windows separators become slashes. With
        // Directory /p, /p/lib/a.ks gives lib/a.ks and /p itself gives ".".
        var relative = Path.GetRelativePath(Directory, Path.GetFullPath(path)).Replace('\\', '/');
        // A path above the project ("..", or anything starting with "../") or on another root
        // gives null. Every Is* check above treats that as neither included nor excluded.
        return relative != ".." && !relative.StartsWith("../", StringComparison.Ordinal) && !Path.IsPathRooted(relative) ? relative : null;
    }

    /// <summary>Whether a glob matches a project-relative path. A pattern without a slash matches any one
    /// segment; one with a slash matches from the project root, folders included.</summary>
    public static bool GlobMatches(string pattern, string relativePath)
    {
        // A blank pattern or an empty path never matches.
        if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrEmpty(relativePath)) return false;
        // Normalizes the pattern as FilesIn does: " ./src/ " becomes "src". A leading slash is
        // dropped because a pattern with a slash is anchored at the root anyway.
        var glob = pattern.Trim().Replace('\\', '/');
        if (glob.StartsWith("./", StringComparison.Ordinal)) glob = glob.Substring(2);
        glob = glob.TrimStart('/').TrimEnd('/');
        // A pattern made only of slashes, or only "./", matches nothing.
        if (glob.Length == 0) return false;
        // Case is ignored except on Linux, so the same patterns behave as the host's file system
        // compares names.
        var options = OperatingSystem.IsLinux() ? RegexOptions.None : RegexOptions.IgnoreCase;
        // A pattern without a slash is tried against each segment. "*.ks" matches lib/a.ks, and
        // "drafts" matches any path with a drafts folder in it, at any depth.
        if (!glob.Contains('/'))
        {
            var segment = new Regex("^" + SegmentRegex(glob) + "$", options);
            return relativePath.Split('/').Any(s => segment.IsMatch(s));
        }
        return new Regex("^" + PathRegex(glob) + "(/.*)?$", options).IsMatch(relativePath);
    }

    private static string SegmentRegex(string p)
    {
        var regex = new StringBuilder();
        // Within one segment, * and ? never cross a slash. Every other character is escaped, so
        // "." matches only a dot.
        foreach (var c in p)
        {
            regex.Append(c switch
            {
                '*' => "[^/]*",
                '?' => "[^/]",
                _ => Regex.Escape(c.ToString())
            });
        }
        return regex.ToString();
    }

    private static string PathRegex(string p)
    {
        var regex = new StringBuilder();
        for (var i = 0; i < p.Length; i++)
        {
            // ** is checked before *, so a double star is never read as two single ones.
            if (p[i] == '*' && i + 1 < p.Length && p[i + 1] == '*')
            {
                var folder = i + 2 < p.Length && p[i + 2] == '/';
                regex.Append(folder ? "(.*/)?" : ".*");
                i += folder ? 2 : 1;
            }
            else if (p[i] == '*')
                regex.Append("[^/]*");
            else if (p[i] == '?')
                regex.Append("[^/]");
            else
                regex.Append(Regex.Escape(p[i].ToString()));
        }
        return regex.ToString();
    }

    private static void ReadAgents(JsonElement e, ProjectConfig config)
    {
        // Unlike sections checked with Object, an agents value that isn't an object stops the load
        // instead of warning.
        if (e.ValueKind != JsonValueKind.Object)
            throw new ProjectConfigException(config.FilePath + ": agents should be an object with an optional merge list.");
        foreach (var setting in e.EnumerateObject())
        {
            // Any key other than merge warns and is skipped.
            if (setting.Name != "merge")
            {
                config.Warnings.Add(SettingsSections.Agents.Unknown(setting.Name, null));
                continue;
            }
            // merge must be an array of non-blank strings. An empty array passes and leaves
            // AgentMarkdown empty.
            if (setting.Value.ValueKind != JsonValueKind.Array
                || setting.Value.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString())))
                throw new ProjectConfigException(config.FilePath + ": agents.merge should be a list of Markdown file paths, such as [\"docs/project-guidance.md\"].");
            // A later merge replaces the list rather than adding to it.
            config.AgentMarkdown = setting.Value.EnumerateArray().Select(item => item.GetString()).ToArray();
        }
    }

    private static void ReadPaths(JsonElement e, ProjectConfig config)
    {
        // A paths value that isn't an object warns and sets nothing.
        if (!Object(e, "paths", config)) return;
        foreach (var folder in e.EnumerateObject())
        {
            // Kinds are looked up case-insensitively in DefaultPaths. Unknown ones warn with the
            // full list and are skipped.
            if (!DefaultPaths.ContainsKey(folder.Name))
            {
                config.Warnings.Add($"paths: unknown folder '{folder.Name}' (expected {string.Join(", ", DefaultPaths.Keys)}).");
                continue;
            }
            // A non-string value has already warned in String and is skipped.
            var value = String(folder.Value, "paths." + folder.Name, config);
            if (value == null) continue;
            // Slashes are normalized and trailing ones trimmed, so src\lib/ becomes src/lib. An
            // empty value then means the project folder.
            value = value.Replace('\\', '/').Trim().TrimEnd('/');
            if (value.Length == 0) value = ".";
            // Absolute paths and any whole ".." segment are refused, so each folder stays inside
            // the project. "a..b" is fine because only whole segments are checked.
            if (Path.IsPathRooted(value) || value.Split('/').Contains(".."))
                config.Warnings.Add($"paths.{folder.Name} should be a folder inside the project, such as \"{DefaultPaths[folder.Name]}\", not \"{value}\".");
            else
                config.Paths[folder.Name] = value;
        }
        // paths.views is copied to Http.Views unless http.views has already been read.
        if (config.Paths.TryGetValue("views", out var views) && !config.httpViewsSet)
            config.Http.Views = views;
    }

    private static void ReadMake(JsonElement e, ProjectConfig config)
    {
        if (!Object(e, "make", config)) return;
        foreach (var setting in e.EnumerateObject())
        {
            if (setting.Name == "syntax")
            {
                // syntax is the only make setting. Its value must be exactly "kscript" or "xml"
                // and is stored in Make.Format.
                var syntax = String(setting.Value, "make.syntax", config);
                if (syntax == "kscript" || syntax == "xml")
                    config.Make.Format = syntax;
                else if (syntax != null)
                    config.Warnings.Add("make.syntax should be \"kscript\" or \"xml\", not \"" + syntax + "\".");
            }
            else
            {
                // An old name such as make.format throws with its new name. Other unknown keys
                // only warn.
                RefuseRetired("make." + setting.Name);
                config.Warnings.Add(SettingsSections.Make.Unknown(setting.Name, null));
            }
        }
    }

    private static void ReadApp(JsonElement e, ProjectConfig config)
    {
        // An app value that isn't an object warns and sets nothing.
        if (!Object(e, "app", config)) return;
        foreach (var setting in e.EnumerateObject())
        {
            switch (setting.Name)
            {
                case "main":
                    // A non-string main clears app.main after the warning. The other plain text
                    // settings here behave the same way.
                    config.App.Main = String(setting.Value, "app.main", config);
                    break;
                case "main_function":
                    config.App.MainFunction = String(setting.Value, "app.main_function", config);
                    // A value that isn't a valid function name is warned about and dropped,
                    // leaving MainFunction null.
                    if (config.App.MainFunction != null && !EntryScript.IsFunctionName(config.App.MainFunction))
                    {
                        config.Warnings.Add("app.main_function should be a function's name, such as \"start\", not \"" + config.App.MainFunction + "\".");
                        config.App.MainFunction = null;
                    }
                    break;
                case "name":
                    config.App.Name = String(setting.Value, "app.name", config);
                    break;
                case "id":
                    config.App.Id = String(setting.Value, "app.id", config);
                    break;
                case "version":
                    config.App.Version = String(setting.Value, "app.version", config);
                    break;
                case "icon":
                    config.App.Icon = String(setting.Value, "app.icon", config);
                    break;
                case "user_config":
                    // A non-boolean user_config warns and becomes false.
                    config.App.UserConfig = Bool(setting.Value, "app.user_config", config).GetValueOrDefault();
                    break;
                default:
                    config.Warnings.Add(SettingsSections.App.Unknown(setting.Name, null));
                    break;
            }
        }
    }

    private static void ReadQueue(JsonElement e, ProjectConfig config)
    {
        // A queue value that isn't an object warns and sets nothing, so the default-connection
        // check below is skipped too.
        if (!Object(e, "queue", config)) return;
        var queue = config.Queue;
        foreach (var setting in e.EnumerateObject())
        {
            var name = "queue." + setting.Name;
            switch (setting.Name)
            {
                case "default":
                    // A non-string default warns and keeps the earlier name.
                    queue.Default = String(setting.Value, name, config) ?? queue.Default;
                    break;
                case "queues":
                    // Names are trimmed and blanks dropped. A non-array, a non-string item, or a
                    // list that ends up empty is refused with one warning, and the earlier list is
                    // kept.
                    var queues = setting.Value.ValueKind == JsonValueKind.Array && setting.Value.EnumerateArray().All(i => i.ValueKind == JsonValueKind.String)
                        ? setting.Value.EnumerateArray().Select(i => i.GetString().Trim()).Where(q => q.Length > 0).ToList()
                        : null;
                    if (queues == null || queues.Count == 0)
                    {
                        config.Warnings.Add(name + " should be a list of queue names, first checked first, e.g. [\"high\", \"default\"].");
                        break;
                    }
                    queue.Queues = queues;
                    // QueuesListed records that the list came from the file.
                    queue.QueuesListed = true;
                    break;
                case "connections":
                    // connections must be an object; otherwise none of it is read.
                    if (!Object(setting.Value, name, config)) break;
                    foreach (var entry in setting.Value.EnumerateObject())
                    {
                        var prefix = name + "." + entry.Name;
                        // Each connection must be an object. A bad one is skipped and the rest are
                        // still read.
                        if (!Object(entry.Value, prefix, config)) continue;
                        var connection = new QueueSettings.Connection { Name = entry.Name };
                        foreach (var option in entry.Value.EnumerateObject())
                        {
                            switch (option.Name)
                            {
                                case "driver":
                                    // The driver is trimmed and lowercased, so " Database "
                                    // becomes "database" before it is compared.
                                    connection.Driver = String(option.Value, prefix + ".driver", config)?.Trim().ToLowerInvariant();
                                    break;
                                case "path":
                                    connection.Path = String(option.Value, prefix + ".path", config);
                                    break;
                                case "connection":
                                    connection.Database = String(option.Value, prefix + ".connection", config);
                                    break;
                                case "url_env":
                                    connection.UrlEnv = String(option.Value, prefix + ".url_env", config);
                                    break;
                                case "auto_create":
                                    // A non-boolean auto_create warns and keeps the connection's
                                    // own default.
                                    connection.AutoCreate = Bool(option.Value, prefix + ".auto_create", config) ?? connection.AutoCreate;
                                    break;
                                case "tables":
                                    if (!Object(option.Value, prefix + ".tables", config)) break;
                                    foreach (var table in option.Value.EnumerateObject())
                                    {
                                        // Table names are trimmed and must start with a letter or
                                        // _ and have at most 63 letters, digits and _ in all.
                                        // Anything else warns and is skipped, leaving that table's
                                        // default.
                                        var tableName = String(table.Value, prefix + ".tables." + table.Name, config)?.Trim();
                                        if (tableName == null) continue;
                                        if (!Regex.IsMatch(tableName, "^[A-Za-z_][A-Za-z0-9_]{0,62}$"))
                                        {
                                            config.Warnings.Add(prefix + ".tables." + table.Name + " should be a table name: letters, digits and _, such as \"jobs\".");
                                            continue;
                                        }
                                        // Only jobs, failed, locks and batches are table keys; any
                                        // other warns.
                                        switch (table.Name)
                                        {
                                            case "jobs":
                                                connection.JobsTable = tableName;
                                                break;
                                            case "failed":
                                                connection.FailedTable = tableName;
                                                break;
                                            case "locks":
                                                connection.LocksTable = tableName;
                                                break;
                                            case "batches":
                                                connection.BatchesTable = tableName;
                                                break;
                                            default:
                                                config.Warnings.Add(SettingsSections.QueueTables.Unknown(table.Name, prefix + ".tables"));
                                                break;
                                        }
                                    }
                                    break;
                                default:
                                    config.Warnings.Add(SettingsSections.QueueConnection.Unknown(option.Name, prefix));
                                    break;
                            }
                        }
                        // A connection is kept only with a driver in QueueSettings.Drivers;
                        // otherwise it stays out of Connections and is explained, with its own
                        // text for redis and sqlite. A kept connection replaces any earlier one
                        // with the same name.
                        if (connection.Driver == null)
                            config.Warnings.Add(prefix + " needs a driver: " + string.Join(", ", QueueSettings.Drivers) + ".");
                        else if (!QueueSettings.Drivers.Contains(connection.Driver))
                            config.Warnings.Add(connection.Driver switch
                            {
                                "redis" => prefix + ": the redis driver isn't available yet. Drivers: " + string.Join(", ", QueueSettings.Drivers) + ".",
                                "sqlite" => prefix + ": use the database driver, with \"connection\" naming a sqlite database in database.connections.",
                                _ => $"{prefix}: there is no queue driver '{connection.Driver}'. Drivers: {string.Join(", ", QueueSettings.Drivers)}."
                            });
                        else
                            queue.Connections[entry.Name] = connection;
                    }
                    break;
                case "failed":
                    if (!Object(setting.Value, name, config)) break;
                    foreach (var option in setting.Value.EnumerateObject())
                    {
                        if (option.Name == "keep")
                            queue.FailedKeep = Duration(option.Value, name + ".keep", config) ?? queue.FailedKeep;
                        else
                            config.Warnings.Add(SettingsSections.QueueFailed.Unknown(option.Name, name));
                    }
                    break;
                case "worker":
                    if (!Object(setting.Value, name, config)) break;
                    foreach (var option in setting.Value.EnumerateObject())
                    {
                        switch (option.Name)
                        {
                            case "concurrency":
                                // concurrency must be a whole number from 1 to 64. 2.5 fails
                                // TryGetInt32 and is refused.
                                if (option.Value.ValueKind == JsonValueKind.Number && option.Value.TryGetInt32(out var workers) && workers >= 1 && workers <= 64)
                                    queue.WorkerConcurrency = workers;
                                else
                                    config.Warnings.Add(name + ".concurrency should be a whole number from 1 to 64.");
                                break;
                            case "sleep":
                                // sleep takes a duration; a bad value keeps the earlier one.
                                queue.WorkerSleep = Duration(option.Value, name + ".sleep", config) ?? queue.WorkerSleep;
                                break;
                            default:
                                config.Warnings.Add(SettingsSections.QueueWorker.Unknown(option.Name, name));
                                break;
                        }
                    }
                    break;
                case "env":
                    if (!Object(setting.Value, name, config)) break;
                    // queue.env maps an environment name to the connection it uses by default.
                    // Keys other than default warn.
                    foreach (var environment in setting.Value.EnumerateObject())
                    {
                        if (!Object(environment.Value, name + "." + environment.Name, config)) continue;
                        foreach (var option in environment.Value.EnumerateObject())
                        {
                            if (option.Name == "default")
                            {
                                var connectionName = String(option.Value, name + "." + environment.Name + ".default", config);
                                // Only a string value is stored. An environment named twice keeps
                                // the later value.
                                if (connectionName != null) queue.DefaultByEnvironment[environment.Name] = connectionName;
                            }
                            else
                                config.Warnings.Add(SettingsSections.QueueEnvironment.Unknown(option.Name, name + "." + environment.Name));
                        }
                    }
                    break;
                default:
                    config.Warnings.Add(SettingsSections.Queue.Unknown(setting.Name, null));
                    break;
            }
        }
        // Checked after the whole section, so default and connections may appear in either order.
        // It only warns, and the section still loads.
        if (!queue.Connections.ContainsKey(queue.Default))
            config.Warnings.Add("queue.default names the connection '" + queue.Default + "', which isn't in queue.connections.");
    }

    private static void ReadHttp(JsonElement e, ProjectConfig config)
    {
        // An http value that isn't an object warns and sets nothing.
        if (!Object(e, "http", config)) return;
        var http = config.Http;
        foreach (var setting in e.EnumerateObject())
        {
            switch (setting.Name)
            {
                case "routes":
                    // A non-array routes value warns and keeps the earlier list.
                    if (setting.Value.ValueKind != JsonValueKind.Array)
                    {
                        config.Warnings.Add("http.routes should be a list of route files, e.g. [\"routes.kscript\", { \"file\": \"api.kscript\", \"prefix\": \"/api\", \"api\": true }].");
                        break;
                    }
                    // An array replaces any earlier list outright, so [] clears routes, and
                    // entries that fail are simply missing from the new list.
                    http.Routes = new List<HttpSettings.RouteFile>();
                    foreach (var item in setting.Value.EnumerateArray())
                    {
                        // A plain string is a route file with no prefix and api off.
                        if (item.ValueKind == JsonValueKind.String)
                            http.Routes.Add(new HttpSettings.RouteFile { File = item.GetString() });
                        else if (item.ValueKind != JsonValueKind.Object)
                            config.Warnings.Add("http.routes: each entry is a file name or { \"file\", \"prefix\", \"api\" }.");
                        else
                        {
                            var route = new HttpSettings.RouteFile();
                            foreach (var option in item.EnumerateObject())
                            {
                                switch (option.Name)
                                {
                                    case "file":
                                        route.File = String(option.Value, "http.routes[].file", config);
                                        break;
                                    case "prefix":
                                        // A non-string prefix warns and becomes empty.
                                        route.Prefix = String(option.Value, "http.routes[].prefix", config) ?? string.Empty;
                                        break;
                                    case "api":
                                        // A non-boolean api warns and becomes false.
                                        route.Api = Bool(option.Value, "http.routes[].api", config).GetValueOrDefault();
                                        break;
                                    default:
                                        config.Warnings.Add(SettingsSections.HttpRoute.Unknown(option.Name, null));
                                        break;
                                }
                            }
                            // An entry without a file warns and is dropped.
                            if (string.IsNullOrWhiteSpace(route.File))
                                config.Warnings.Add("http.routes: an entry has no \"file\".");
                            else
                                http.Routes.Add(route);
                        }
                    }
                    break;
                case "middleware":
                    // A bad middleware list warns and keeps the earlier one.
                    http.Middleware = Strings(setting.Value, "http.middleware", config) ?? http.Middleware;
                    break;
                case "groups":
                    if (!Object(setting.Value, "http.groups", config)) break;
                    foreach (var group in setting.Value.EnumerateObject())
                    {
                        // Each group is read on its own. A bad group is skipped, and a group named
                        // again replaces its earlier members.
                        var members = Strings(group.Value, "http.groups." + group.Name, config);
                        if (members != null) http.Groups[group.Name] = members;
                    }
                    break;
                case "views":
                    // Marks http.views as read, so a later paths section won't copy paths.views
                    // over it.
                    http.Views = String(setting.Value, "http.views", config) ?? http.Views;
                    config.httpViewsSet = true;
                    break;
                case "api_prefix":
                    http.ApiPrefix = String(setting.Value, "http.api_prefix", config) ?? http.ApiPrefix;
                    break;
                case "write_files":
                    http.WriteFiles = Bool(setting.Value, "http.write_files", config) ?? http.WriteFiles;
                    break;
                case "cors":
                    if (!Object(setting.Value, "http.cors", config)) break;
                    foreach (var option in setting.Value.EnumerateObject())
                    {
                        switch (option.Name)
                        {
                            case "origins":
                                // Each CORS list keeps its earlier value when the new one is
                                // refused.
                                http.CorsOrigins = Strings(option.Value, "http.cors.origins", config) ?? http.CorsOrigins;
                                break;
                            case "methods":
                                http.CorsMethods = Strings(option.Value, "http.cors.methods", config) ?? http.CorsMethods;
                                break;
                            case "headers":
                                http.CorsHeaders = Strings(option.Value, "http.cors.headers", config) ?? http.CorsHeaders;
                                break;
                            case "credentials":
                                http.CorsCredentials = Bool(option.Value, "http.cors.credentials", config) ?? http.CorsCredentials;
                                break;
                            default:
                                config.Warnings.Add(SettingsSections.HttpCors.Unknown(option.Name, null));
                                break;
                        }
                    }
                    // Checked against the values after this section, including any set earlier.
                    // Credentials with the literal "*" origin goes to Errors, not only Warnings.
                    if (http.CorsCredentials && http.CorsOrigins.Contains("*"))
                        config.Errors.Add("http.cors.credentials is true while http.cors.origins allows every site (\"*\"), so any website could make requests as the person signed in. List the sites that may, such as \"origins\": [\"https://app.example.com\"].");
                    break;
                case "auth":
                    if (!Object(setting.Value, "http.auth", config)) break;
                    // Every option is read before CheckPasskeySettings runs, so passkey_origin and
                    // passkey_rp_id may come in either order.
                    foreach (var option in setting.Value.EnumerateObject())
                        ReadAuth(option, http, config);
                    CheckPasskeySettings(http.Auth, config);
                    break;
                case "throttle":
                    if (!Object(setting.Value, "http.throttle", config)) break;
                    foreach (var option in setting.Value.EnumerateObject())
                    {
                        switch (option.Name)
                        {
                            case "limit":
                                // limit must be a whole number above 0.
                                if (option.Value.ValueKind == JsonValueKind.Number && option.Value.TryGetInt32(out var limit) && limit > 0)
                                    http.ThrottleLimit = limit;
                                else
                                    config.Warnings.Add("http.throttle.limit should be a whole number above 0.");
                                break;
                            case "seconds":
                                // seconds may be fractional, such as 0.5, but must be above 0.
                                if (option.Value.ValueKind == JsonValueKind.Number && option.Value.TryGetDouble(out var seconds) && seconds > 0)
                                    http.ThrottleSeconds = seconds;
                                else
                                    config.Warnings.Add("http.throttle.seconds should be a number above 0.");
                                break;
                            case "store":
                                // store must be exactly memory, file or database, in lower case.
                                var store = option.Value.ValueKind == JsonValueKind.String ? option.Value.GetString() : null;
                                if (store == "memory" || store == "file" || store == "database")
                                    http.ThrottleStore = store;
                                else
                                    config.Warnings.Add("http.throttle.store should be memory, file or database.");
                                break;
                            default:
                                config.Warnings.Add(SettingsSections.HttpThrottle.Unknown(option.Name, null));
                                break;
                        }
                    }
                    break;
                case "openapi":
                    ReadOpenApi(setting.Value, http.OpenApi, config);
                    break;
                case "headers":
                    // All or nothing: every name must be non-empty printable ASCII with no spaces
                    // or colons, and every value must be text with no control characters such as
                    // CR or LF. One bad header rejects the whole object.
                    if (setting.Value.ValueKind == JsonValueKind.Object && setting.Value.EnumerateObject().All(h =>
                            h.Value.ValueKind == JsonValueKind.String && h.Name.Length > 0
                            && h.Name.All(ch => ch > ' ' && ch <= '~' && ch != ':')
                            && !h.Value.GetString().Any(char.IsControl)))
                    {
                        // Accepted headers are merged into Http.Headers, replacing same-named
                        // entries and keeping the others.
                        foreach (var header in setting.Value.EnumerateObject())
                            http.Headers[header.Name] = header.Value.GetString();
                    }
                    else
                        config.Warnings.Add("http.headers should map header names to text, such as { \"X-Frame-Options\": \"DENY\" }.");
                    break;
                case "proxy":
                    if (setting.Value.ValueKind != JsonValueKind.Object)
                    {
                        config.Warnings.Add("http.proxy should be an object: { \"secret_env\": \"PROXY_SECRET\" }.");
                        break;
                    }
                    foreach (var option in setting.Value.EnumerateObject())
                    {
                        // Only non-empty strings for secret_env and header are taken. Any other
                        // key, or an empty or non-string value, gets the same warning.
                        var text = option.Value.ValueKind == JsonValueKind.String ? option.Value.GetString() : null;
                        if (option.Name == "secret_env" && !string.IsNullOrEmpty(text))
                            http.ProxySecretEnv = text;
                        else if (option.Name == "header" && !string.IsNullOrEmpty(text))
                            http.ProxyHeader = text;
                        else
                            config.Warnings.Add("http.proxy." + option.Name + " isn't a setting. The settings are secret_env and header, both text.");
                    }
                    break;
                case "outbound":
                    if (!Object(setting.Value, "http.outbound", config)) break;
                    foreach (var option in setting.Value.EnumerateObject())
                    {
                        // allow is the only outbound key. A bad list keeps the earlier one.
                        if (option.Name == "allow")
                            http.OutboundAllow = Strings(option.Value, "http.outbound.allow", config) ?? http.OutboundAllow;
                        else
                            config.Warnings.Add(SettingsSections.HttpOutbound.Unknown(option.Name, null));
                    }
                    break;
                case "timeout":
                    // false removes the time limit altogether.
                    if (setting.Value.ValueKind == JsonValueKind.False)
                    {
                        http.Timeout = null;
                        break;
                    }
                    // Any number above 0 and up to 86400 seconds is taken, fractions included, so
                    // 0.5 becomes half a second.
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetDouble(out var timeout) && timeout > 0 && timeout <= 86400)
                    {
                        http.Timeout = TimeSpan.FromSeconds(timeout);
                        break;
                    }
                    config.Warnings.Add("http.timeout should be a number of seconds from 1 to 86400 (such as 120), or false for no limit.");
                    break;
                case "body_limit":
                    // Bytes turns numbers and texts such as "1MB" into a size. A zero, a negative
                    // or an unreadable value warns and keeps the earlier limit.
                    if (Bytes(setting.Value) is long bodyLimit)
                        http.BodyLimit = bodyLimit;
                    else
                        config.Warnings.Add("http.body_limit should be a number of bytes, or text such as \"1MB\" or \"500KB\".");
                    break;
                case "upload_limit":
                    // Read like body_limit, into UploadLimit.
                    if (Bytes(setting.Value) is long uploadLimit)
                        http.UploadLimit = uploadLimit;
                    else
                        config.Warnings.Add("http.upload_limit should be a number of bytes, or text such as \"8MB\" or \"500KB\".");
                    break;
                default:
                    config.Warnings.Add(SettingsSections.Http.Unknown(setting.Name, null));
                    break;
            }
        }
    }

    private static void ReadOpenApi(JsonElement e, OpenApiSettings openApi, ProjectConfig config)
    {
        // true or false is a shorthand that only switches OpenAPI on or off, leaving the title and
        // the other settings as they were.
        if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False)
        {
            openApi.Enabled = e.ValueKind == JsonValueKind.True;
            return;
        }
        // Any other value that isn't an object warns.
        if (!Object(e, "http.openapi", config)) return;
        foreach (var setting in e.EnumerateObject())
        {
            switch (setting.Name)
            {
                case "enabled":
                    openApi.Enabled = Bool(setting.Value, "http.openapi.enabled", config) ?? openApi.Enabled;
                    break;
                case "title":
                    openApi.Title = String(setting.Value, "http.openapi.title", config) ?? openApi.Title;
                    break;
                case "version":
                    openApi.Version = String(setting.Value, "http.openapi.version", config) ?? openApi.Version;
                    break;
                case "description":
                    openApi.Description = String(setting.Value, "http.openapi.description", config) ?? openApi.Description;
                    break;
                case "file":
                    openApi.File = String(setting.Value, "http.openapi.file", config) ?? openApi.File;
                    break;
                case "routes":
                    var routes = String(setting.Value, "http.openapi.routes", config);
                    // routes must be one of RouteChoices, compared as the collection compares.
                    // Other text warns and keeps the earlier choice.
                    if (routes != null && OpenApiSettings.RouteChoices.Contains(routes))
                        openApi.Routes = routes;
                    else if (routes != null)
                        config.Warnings.Add($"http.openapi.routes should be {string.Join(", ", OpenApiSettings.RouteChoices)}, not '{routes}'.");
                    break;
                default:
                    config.Warnings.Add(SettingsSections.HttpOpenApi.Unknown(setting.Name, null));
                    break;
            }
        }
    }

    // Passkeys need an HTTPS origin (or http://localhost) and, if given, a relying-party id that is that
    // origin's domain or a parent of it; otherwise passkeys are switched off.
    private static void CheckPasskeySettings(AuthSettings auth, ProjectConfig config)
    {
        // Without an origin there is nothing to check. An rp id given alone only warns.
        if (auth.PasskeyOrigin == null)
        {
            if (auth.PasskeyRpId != null)
                config.Warnings.Add("http.auth.passkey_rp_id needs http.auth.passkey_origin.");
            return;
        }
        if (!Uri.TryCreate(auth.PasskeyOrigin, UriKind.Absolute, out var origin)
            || (origin.Scheme != "https" && (origin.Scheme != "http" || origin.Host != "localhost"))
            || origin.UserInfo.Length > 0 || origin.HostNameType != UriHostNameType.Dns
            || origin.AbsolutePath != "/" || origin.Query.Length > 0 || origin.Fragment.Length > 0)
        {
            config.Warnings.Add("http.auth.passkey_origin must be an HTTPS origin such as https://accounts.example.com, or http://localhost with an optional port.");
            // A bad origin is cleared, which turns passkeys off.
            auth.PasskeyOrigin = null;
            return;
        }
        auth.PasskeyOrigin = origin.GetLeftPart(UriPartial.Authority);
        // With no rp id there is nothing more to check.
        if (auth.PasskeyRpId == null) return;
        // The rp id is lowercased, then must be a DNS name that either equals the origin's host or
        // is a dotted parent of it. For the host id.example.com, example.com passes, while com (no
        // dot) and ample.com (not a whole label) fail.
        var rpId = auth.PasskeyRpId.ToLowerInvariant();
        if (Uri.CheckHostName(rpId) != UriHostNameType.Dns
            || origin.Host != rpId && (!rpId.Contains('.') || !origin.Host.EndsWith("." + rpId, StringComparison.Ordinal)))
        {
            config.Warnings.Add("http.auth.passkey_rp_id must be the origin's domain or a parent domain.");
            // A bad rp id also clears the origin, turning passkeys off.
            auth.PasskeyOrigin = null;
            return;
        }
        // The lowercased rp id replaces the one written.
        auth.PasskeyRpId = rpId;
    }

    private static void ReadAuth(JsonProperty setting, HttpSettings http, ProjectConfig config)
    {
        var auth = http.Auth;
        var name = "http.auth." + setting.Name;
        switch (setting.Name)
        {
            case "token_env":
                // token_env is stored on the HTTP settings themselves, not on the auth settings.
                http.AuthTokenEnv = String(setting.Value, name, config) ?? http.AuthTokenEnv;
                break;
            case "login":
                // Plain text settings like this one keep their earlier value when given a
                // non-string.
                auth.Login = String(setting.Value, name, config) ?? auth.Login;
                break;
            case "home":
                auth.Home = String(setting.Value, name, config) ?? auth.Home;
                break;
            case "folder":
                auth.Folder = String(setting.Value, name, config) ?? auth.Folder;
                break;
            case "users":
                auth.Users = String(setting.Value, name, config) ?? auth.Users;
                break;
            case "passkey_origin":
                // passkey_origin and passkey_rp_id have no fallback: a non-string clears them.
                // CheckPasskeySettings checks them once the whole section is read.
                auth.PasskeyOrigin = String(setting.Value, name, config);
                break;
            case "passkey_signup":
                // A non-boolean passkey_signup warns and becomes false.
                auth.PasskeySignup = Bool(setting.Value, name, config).GetValueOrDefault();
                break;
            case "passkey_rp_id":
                auth.PasskeyRpId = String(setting.Value, name, config);
                break;
            case "cookie":
                auth.Cookie = String(setting.Value, name, config) ?? auth.Cookie;
                break;
            case "secure":
                auth.Secure = Bool(setting.Value, name, config) ?? auth.Secure;
                break;
            case "csrf":
                auth.Csrf = Bool(setting.Value, name, config) ?? auth.Csrf;
                break;
            case "sessions":
                var sessions = String(setting.Value, name, config);
                // sessions must be exactly file, memory or database. Anything else warns and keeps
                // the earlier choice.
                if (sessions == "file" || sessions == "memory" || sessions == "database")
                    auth.Sessions = sessions;
                else if (sessions != null)
                    config.Warnings.Add(name + " should be file, memory or database.");
                break;
            case "passkeys":
                var passkeys = String(setting.Value, name, config);
                // passkeys must be exactly file or database.
                if (passkeys == "file" || passkeys == "database")
                    auth.Passkeys = passkeys;
                else if (passkeys != null)
                    config.Warnings.Add(name + " should be file or database.");
                break;
            case "passkey_remember":
                auth.PasskeyRemember = Bool(setting.Value, name, config) ?? auth.PasskeyRemember;
                break;
            case "provider":
                // The provider settings are replaced as a whole, so an earlier provider's options
                // don't carry over.
                auth.Provider = ReadProvider(setting.Value, name, config);
                break;
            case "sign_in_with":
                // Replaced as a whole. null, or a value that isn't an object, leaves it null.
                auth.SignInWith = ReadSignInWith(setting.Value, name, config);
                break;
            case "confirm_within":
                auth.ConfirmWithin = Duration(setting.Value, name, config) ?? auth.ConfirmWithin;
                break;
            case "auto_create":
                auth.AutoCreate = Bool(setting.Value, name, config) ?? auth.AutoCreate;
                break;
            case "same_site":
                var sameSite = String(setting.Value, name, config);
                // Matched case-insensitively but stored with the spelling from SameSiteValues, so
                // "lax" is kept as that list writes it.
                var known = AuthSettings.SameSiteValues.FirstOrDefault(v => string.Equals(v, sameSite, StringComparison.OrdinalIgnoreCase));
                if (known != null)
                    auth.SameSite = known;
                else if (sameSite != null)
                    config.Warnings.Add(name + " should be Lax, Strict or None.");
                break;
            case "attempts":
                // attempts must be a whole number above 0.
                if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetInt32(out var attempts) && attempts > 0)
                    auth.Attempts = attempts;
                else
                    config.Warnings.Add(name + " should be a whole number above 0.");
                break;
            case "lifetime":
                auth.Lifetime = Duration(setting.Value, name, config) ?? auth.Lifetime;
                break;
            case "remember":
                auth.Remember = Duration(setting.Value, name, config) ?? auth.Remember;
                break;
            case "lockout":
                auth.Lockout = Duration(setting.Value, name, config) ?? auth.Lockout;
                break;
            case "reset_lifetime":
                auth.ResetLifetime = Duration(setting.Value, name, config) ?? auth.ResetLifetime;
                break;
            case "guest_lifetime":
                auth.GuestLifetime = Duration(setting.Value, name, config) ?? auth.GuestLifetime;
                break;
            case "guest_cookie":
                auth.GuestCookie = String(setting.Value, name, config) ?? auth.GuestCookie;
                break;
            case "adopt_guest":
                auth.AdoptGuest = Bool(setting.Value, name, config) ?? auth.AdoptGuest;
                break;
            default:
                config.Warnings.Add(SettingsSections.Auth.Unknown(setting.Name, null));
                break;
        }
    }

    // true turns the provider on with its defaults; false or null turns it off.
    private static ProviderSettings ReadProvider(JsonElement e, string name, ProjectConfig config)
    {
        // false or null switches the provider off.
        if (e.ValueKind == JsonValueKind.False || e.ValueKind == JsonValueKind.Null) return null;
        var provider = new ProviderSettings();
        // true switches it on with its defaults only.
        if (e.ValueKind == JsonValueKind.True) return provider;
        // Any other value that isn't an object warns and switches the provider off.
        if (!Object(e, name, config)) return null;
        foreach (var setting in e.EnumerateObject())
        {
            var key = name + "." + setting.Name;
            switch (setting.Name)
            {
                case "issuer":
                    provider.Issuer = String(setting.Value, key, config)?.TrimEnd('/');
                    break;
                case "keys_env":
                    provider.KeysEnv = String(setting.Value, key, config) ?? provider.KeysEnv;
                    break;
                case "clients":
                    provider.Clients = String(setting.Value, key, config) ?? provider.Clients;
                    break;
                case "interaction":
                    // interaction is trimmed of trailing slashes the same way but keeps its
                    // earlier value on a non-string.
                    provider.Interaction = String(setting.Value, key, config)?.TrimEnd('/') ?? provider.Interaction;
                    break;
                case "logout_page":
                    provider.LogoutPage = String(setting.Value, key, config) ?? provider.LogoutPage;
                    break;
                case "logged_out_page":
                    provider.LoggedOutPage = String(setting.Value, key, config) ?? provider.LoggedOutPage;
                    break;
                case "error_page":
                    provider.ErrorPage = String(setting.Value, key, config) ?? provider.ErrorPage;
                    break;
                case "subject":
                    provider.Subject = String(setting.Value, key, config) ?? provider.Subject;
                    break;
                case "code_lifetime":
                    provider.CodeLifetime = Duration(setting.Value, key, config) ?? provider.CodeLifetime;
                    break;
                case "access_token_lifetime":
                    provider.AccessTokenLifetime = Duration(setting.Value, key, config) ?? provider.AccessTokenLifetime;
                    break;
                case "id_token_lifetime":
                    provider.IdTokenLifetime = Duration(setting.Value, key, config) ?? provider.IdTokenLifetime;
                    break;
                case "interaction_lifetime":
                    provider.InteractionLifetime = Duration(setting.Value, key, config) ?? provider.InteractionLifetime;
                    break;
                case "grant_lifetime":
                    provider.GrantLifetime = Duration(setting.Value, key, config) ?? provider.GrantLifetime;
                    break;
                case "auth_limit":
                    // auth_limit must be a whole number of 0 or more; 0 means no limit.
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetInt32(out var authLimit) && authLimit >= 0)
                        provider.AuthLimit = authLimit;
                    else
                        config.Warnings.Add(key + " should be how many requests a minute one address may make to /auth, such as 60, or 0 for no limit.");
                    break;
                case "ui_locales":
                    // Every item must be a string. The new list replaces the earlier one.
                    if (setting.Value.ValueKind == JsonValueKind.Array && setting.Value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String))
                        provider.UiLocales = setting.Value.EnumerateArray().Select(v => v.GetString()).ToList();
                    else
                        config.Warnings.Add(key + " should be a list of language tags, such as [\"en-GB\", \"fr\"].");
                    break;
                case "scopes":
                    // One bad scope rejects the whole object, and openid may not appear as a key.
                    // An accepted object replaces any earlier scopes.
                    if (setting.Value.ValueKind == JsonValueKind.Object && setting.Value.EnumerateObject().All(s =>
                            s.Name != "openid" && s.Value.ValueKind == JsonValueKind.Array
                            && s.Value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String)))
                        provider.Scopes = setting.Value.EnumerateObject().ToDictionary(
                            s => s.Name,
                            s => s.Value.EnumerateArray().Select(v => v.GetString()).ToList());
                    else
                        config.Warnings.Add(key + " should map each scope but openid to the user fields it gives, such as {\"profile\": [\"name\"]}.");
                    break;
                default:
                    config.Warnings.Add(key + " isn't a setting. The settings are issuer, keys_env, clients, interaction, logout_page, logged_out_page, error_page, subject, scopes, ui_locales, auth_limit and the *_lifetime ones.");
                    break;
            }
        }
        return provider;
    }

    private static SignInWithSettings ReadSignInWith(JsonElement e, string name, ProjectConfig config)
    {
        // null, or a value that isn't an object, gives null; only the non-object warns.
        if (e.ValueKind == JsonValueKind.Null || !Object(e, name, config)) return null;
        var signIn = new SignInWithSettings();
        foreach (var setting in e.EnumerateObject())
        {
            var key = name + "." + setting.Name;
            switch (setting.Name)
            {
                case "issuer":
                    // Trailing slashes are trimmed from the issuer, and a non-string clears it.
                    signIn.Issuer = String(setting.Value, key, config)?.TrimEnd('/');
                    break;
                case "client_id":
                    signIn.ClientId = String(setting.Value, key, config);
                    break;
                case "secret_env":
                    signIn.SecretEnv = String(setting.Value, key, config) ?? signIn.SecretEnv;
                    break;
                case "redirect_uri":
                    signIn.RedirectUri = String(setting.Value, key, config);
                    break;
                case "logout_redirect_uri":
                    signIn.LogoutRedirectUri = String(setting.Value, key, config);
                    break;
                case "lifetime":
                    signIn.Lifetime = Duration(setting.Value, key, config) ?? signIn.Lifetime;
                    break;
                case "scopes":
                    if (setting.Value.ValueKind == JsonValueKind.Array && setting.Value.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String))
                        signIn.Scopes = setting.Value.EnumerateArray().Select(v => v.GetString()).Where(s => s != "openid").ToList();
                    else
                        config.Warnings.Add(key + " should be a list of scopes beyond openid, such as [\"profile\"].");
                    break;
                default:
                    config.Warnings.Add(key + " isn't a setting. The settings are issuer, client_id, secret_env, redirect_uri, logout_redirect_uri, scopes and lifetime.");
                    break;
            }
        }
        // The checks below only warn: the settings are returned even when the issuer, client id or
        // redirect address is missing or bad. Loopback http addresses pass as well as https ones.
        if (!AbsoluteUri(signIn.Issuer, true))
            config.Warnings.Add(name + ".issuer must be the provider's https address, such as \"https://accounts.example.com\".");
        if (string.IsNullOrWhiteSpace(signIn.ClientId))
            config.Warnings.Add(name + ".client_id is needed: the id the provider knows this app by.");
        if (!AbsoluteUri(signIn.RedirectUri, true))
            config.Warnings.Add(name + ".redirect_uri must be this app's full callback address, such as \"https://app.example.com/auth/callback\".");
        // logout_redirect_uri is optional and checked only when given.
        if (signIn.LogoutRedirectUri != null && !AbsoluteUri(signIn.LogoutRedirectUri, true))
            config.Warnings.Add(name + ".logout_redirect_uri must be a full address.");
        return signIn;
    }

    /// <summary>An absolute https address, or with localHttp also a loopback http one.</summary>
    internal static bool AbsoluteUri(string text, bool localHttp) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || localHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    /// <summary>A size in bytes from a number or text such as "1MB" (units are powers of 1024), or null.</summary>
    public static long? Bytes(JsonElement e)
    {
        // A JSON number must be a positive whole number that fits a long. 1.5 fails TryGetInt64
        // and gives null.
        if (e.ValueKind == JsonValueKind.Number)
            return e.TryGetInt64(out var count) && count > 0 ? count : null;
        if (e.ValueKind != JsonValueKind.String) return null;
        // Accepts a number with an optional fraction, optional spaces and an optional unit in any
        // case: "500 kb", "1.5MB" and "2GiB" all pass.
        var match = Regex.Match(e.GetString().Trim(), @"^(\d+(?:\.\d+)?)\s*(B|KB|MB|GB|KIB|MIB|GIB)?$", RegexOptions.IgnoreCase);
        if (!match.Success) return null;
        // KB and KiB both mean 1024 bytes, and likewise for MB and GB. No unit means bytes.
        var unit = match.Groups[2].Value.ToUpperInvariant() switch
        {
            "KB" or "KIB" => 1024d,
            "MB" or "MIB" => 1024d * 1024,
            "GB" or "GIB" => 1024d * 1024 * 1024,
            _ => 1d
        };
        // "1.5MB" gives 1.5 × 1048576 = 1572864.
        var bytes = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * unit;
        // Fractions of a byte are cut off, so "1.5B" is 1. Anything below one byte, such as "0" or
        // "0.5B", or anything too large for a long, gives null.
        return bytes >= 1 && bytes < long.MaxValue ? (long)bytes : null;
    }

    private static double? Duration(JsonElement e, string name, ProjectConfig config)
    {
        // A positive number is taken as seconds, fractions included.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var number) && number > 0) return number;
        // Text goes through Seconds.
        if (e.ValueKind == JsonValueKind.String && Seconds(e.GetString()) is double seconds) return seconds;
        // Everything else, including 0 and negative numbers, warns and gives null. Callers then
        // keep their earlier value.
        config.Warnings.Add(name + " should be a number of seconds, or text such as \"15m\", \"2h\" or \"30d\".");
        return null;
    }

    /// <summary>
    /// Only positive results count, so a text that TrySeconds reads as zero is refused.
    /// </summary>
    public static double? Seconds(string text) =>
        KScript.Runtime.Duration.TrySeconds(text, out var seconds) && seconds > 0 ? seconds : null;

    private static bool? Bool(JsonElement e, string name, ProjectConfig config)
    {
        // Only JSON true and false are accepted; the string "true" is refused with a warning.
        if (e.ValueKind == JsonValueKind.True) return true;
        if (e.ValueKind == JsonValueKind.False) return false;
        config.Warnings.Add(name + " should be true or false.");
        return null;
    }

    private static void ReadServe(JsonElement e, ProjectConfig config)
    {
        // A serve value that isn't an object warns and sets nothing.
        if (!Object(e, "serve", config)) return;
        foreach (var setting in e.EnumerateObject())
        {
            switch (setting.Name)
            {
                case "root":
                    // A non-string root warns and falls back to the project folder.
                    config.Serve.Root = String(setting.Value, "serve.root", config) ?? ".";
                    break;
                case "public":
                    // A non-string public warns and clears the setting.
                    config.Serve.Public = String(setting.Value, "serve.public", config);
                    break;
                case "port":
                    // The port must be a whole number from 1 to 65535.
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetInt32(out var port) && port > 0 && port < 65536)
                        config.Serve.Port = port;
                    else
                        config.Warnings.Add("serve.port should be a number from 1 to 65535.");
                    break;
                case "host":
                    // A non-string host warns and falls back to localhost.
                    config.Serve.Host = String(setting.Value, "serve.host", config) ?? "localhost";
                    break;
                case "docs":
                    // A non-boolean docs warns and becomes false.
                    config.Serve.Docs = Bool(setting.Value, "serve.docs", config).GetValueOrDefault();
                    break;
                case "docs_port":
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetInt32(out var docsPort) && docsPort > 0 && docsPort < 65536)
                        config.Serve.DocsPort = docsPort;
                    else
                        config.Warnings.Add("serve.docs_port should be a number from 1 to 65535.");
                    break;
                case "docker":
                    ReadDockerServe(setting.Value, config);
                    break;
                default:
                    config.Warnings.Add(SettingsSections.Serve.Unknown(setting.Name, null));
                    break;
            }
        }
    }

    // true/false force docker on or off, "auto" (Enabled = null) leaves it to detection, and an object
    // turns it on with its options.
    private static void ReadDockerServe(JsonElement value, ProjectConfig config)
    {
        var docker = config.Serve.Docker;
        // true or false forces docker on or off.
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            docker.Enabled = value.GetBoolean();
            return;
        }
        // "auto" leaves the choice to detection, shown as a null Enabled.
        if (value.ValueKind == JsonValueKind.String && value.GetString() == "auto")
        {
            docker.Enabled = null;
            return;
        }
        if (!Object(value, "serve.docker", config)) return;
        // An object switches docker on before its keys are read, so an enabled key inside can
        // still turn it off or set it back to auto.
        docker.Enabled = true;
        foreach (var setting in value.EnumerateObject())
        {
            switch (setting.Name)
            {
                case "enabled":
                    docker.Enabled = setting.Value.ValueKind == JsonValueKind.String && setting.Value.GetString() == "auto"
                        ? null
                        : Bool(setting.Value, "serve.docker.enabled", config).GetValueOrDefault();
                    break;
                case "build":
                    // A non-boolean build warns and becomes true.
                    docker.Build = Bool(setting.Value, "serve.docker.build", config).GetValueOrDefault(true);
                    break;
                case "compose_file":
                    docker.ComposeFile = String(setting.Value, "serve.docker.compose_file", config);
                    break;
                case "service":
                    // A non-string service warns and falls back to app.
                    docker.Service = String(setting.Value, "serve.docker.service", config) ?? "app";
                    break;
                case "mount":
                    // null means no mount at all. Any other non-string warns and falls back to
                    // /app.
                    docker.Mount = setting.Value.ValueKind == JsonValueKind.Null
                        ? null
                        : String(setting.Value, "serve.docker.mount", config) ?? "/app";
                    break;
                default:
                    config.Warnings.Add(SettingsSections.ServeDocker.Unknown(setting.Name, null));
                    break;
            }
        }
    }

    private static void RefuseRetired(string setting)
    {
        // Throws rather than warns, so one old camelCase name stops the whole load. A key that
        // isn't listed returns quietly for the caller to warn about.
        if (RetiredSettings.TryGetValue(setting, out var current))
            throw new ProjectConfigException($"'{setting}' was renamed to '{current}'. Settings in kscript.json are written in snake_case.");
    }

    private static void ReadLint(JsonElement e, ProjectConfig config)
    {
        // A lint value that isn't an object warns and sets nothing.
        if (!Object(e, "lint", config)) return;
        foreach (var setting in e.EnumerateObject())
        {
            switch (setting.Name)
            {
                // The guarded cases come first, so inside a standard include and exclude only
                // warn, and the plain cases below are not reached.
                case "include" when config.readingStandard:
                case "exclude" when config.readingStandard:
                    config.Warnings.Add("lint." + setting.Name + " belongs in the project's kscript.json, not in a standard.");
                    break;
                case "include":
                    // A bad list keeps the earlier one. The source is recorded either way.
                    config.Lint.Include = Strings(setting.Value, "lint.include", config) ?? config.Lint.Include;
                    config.Set("lint.include");
                    break;
                case "exclude":
                    config.Lint.Exclude = Strings(setting.Value, "lint.exclude", config) ?? config.Lint.Exclude;
                    config.Set("lint.exclude");
                    break;
                case "warnings_as_errors":
                    // Only JSON true and false are accepted; the setting and its source change
                    // only then.
                    if (setting.Value.ValueKind == JsonValueKind.True || setting.Value.ValueKind == JsonValueKind.False)
                    {
                        config.Lint.WarningsAsErrors = setting.Value.GetBoolean();
                        config.Set("lint.warnings_as_errors");
                    }
                    else
                        config.Warnings.Add("lint.warnings_as_errors should be true or false.");
                    break;
                case "rules":
                    if (!Object(setting.Value, "lint.rules", config)) break;
                    foreach (var rule in setting.Value.EnumerateObject())
                    {
                        // The severity is trimmed and lowercased, so " Warning " is read as
                        // warning.
                        var severity = rule.Value.ValueKind == JsonValueKind.String ? rule.Value.GetString().Trim().ToLowerInvariant() : null;
                        if (severity == "information") severity = "info";
                        // The severity is checked before the key, so an entry wrong in both
                        // reports only the severity. Keys are KS with up to four digits and an
                        // optional *, in any case: KS3003, KS3* and KS* pass, while KS12345 and
                        // W100 don't.
                        if (severity == null || !Severities.Contains(severity))
                            config.Warnings.Add($"lint.rules.{rule.Name} should be one of {string.Join(", ", Severities)}.");
                        else if (!Regex.IsMatch(rule.Name, @"^KS\d{0,4}\*?$", RegexOptions.IgnoreCase))
                            config.Warnings.Add("lint.rules key '" + rule.Name + "' should be a code such as KS3003, or a prefix such as KS3*.");
                        else
                            config.SetRule(rule.Name, severity);
                    }
                    break;
                default:
                    // A retired camelCase name throws with its snake_case name. Any other unknown
                    // key warns.
                    RefuseRetired("lint." + setting.Name);
                    config.Warnings.Add(SettingsSections.Lint.Unknown(setting.Name, null));
                    break;
            }
        }
    }

    private static void ReadTest(JsonElement e, ProjectConfig config)
    {
        // A test value that isn't an object warns and sets nothing.
        if (!Object(e, "test", config)) return;
        foreach (var setting in e.EnumerateObject())
        {
            switch (setting.Name)
            {
                case "include":
                    // A bad list keeps the earlier include or exclude list.
                    config.Test.Include = Strings(setting.Value, "test.include", config) ?? config.Test.Include;
                    break;
                case "exclude":
                    config.Test.Exclude = Strings(setting.Value, "test.exclude", config) ?? config.Test.Exclude;
                    break;
                case "timeout":
                    // timeout must be a number of 0 or more; 0 means no limit.
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetDouble(out var timeout) && timeout >= 0)
                        config.Test.Timeout = timeout;
                    else
                        config.Warnings.Add("test.timeout should be a number of seconds (0 for no limit).");
                    break;
                case "packages":
                    // A bad list keeps the earlier one.
                    config.Test.Packages = Strings(setting.Value, "test.packages", config, "[\"KScript.Test\"]", "package names") ?? config.Test.Packages;
                    // Each package in the resulting list is checked against the default registry.
                    // Unknown ones warn but stay in the list.
                    foreach (var package in config.Test.Packages)
                        if (!KScript.Runtime.PackageRegistry.Default.IsKnown(package))
                            config.Warnings.Add("test.packages: there is no package '" + package + "'.");
                    break;
                case "env":
                    // env must be non-blank text and is stored trimmed.
                    if (setting.Value.ValueKind == JsonValueKind.String && setting.Value.GetString().Trim().Length > 0)
                        config.Test.Env = setting.Value.GetString().Trim();
                    else
                        config.Warnings.Add("test.env should be the name of an environment, such as \"test\".");
                    break;
                case "database":
                    // The value is trimmed and must be one of DatabaseChoices. A non-string warns
                    // the same way.
                    var database = setting.Value.ValueKind == JsonValueKind.String ? setting.Value.GetString().Trim() : null;
                    if (TestSettings.DatabaseChoices.Contains(database))
                        config.Test.Database = database;
                    else
                        config.Warnings.Add("test.database should be memory or config.");
                    break;
                default:
                    config.Warnings.Add(SettingsSections.Test.Unknown(setting.Name, null));
                    break;
            }
        }
    }

    private static void ReadConfig(JsonElement e, ProjectConfig config)
    {
        // A config value that isn't an object warns and goes no further.
        if (!Object(e, "config", config)) return;
        // Only the retired config.files form is looked at here. It goes to both Warnings and
        // Errors, so it shows on every run and also stops the app.
        var problem = OldConfigFiles(e);
        if (problem != null)
        {
            config.Warnings.Add(problem);
            config.Errors.Add(problem);
        }
    }

    /// <summary>What to do instead of a config.files list, which is no longer loaded, or null when there is none.</summary>
    internal static string OldConfigFiles(JsonElement e)
    {
        // No files key, a non-array or an empty array means there is nothing to report.
        if (!e.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array || files.GetArrayLength() == 0)
            return null;
        var listed = new List<string>();
        foreach (var item in files.EnumerateArray())
        {
            // A trailing ? is dropped before the name is judged.
            var file = item.ValueKind == JsonValueKind.String ? item.GetString().Trim().TrimEnd('?') : null;
            // If any item isn't a string, or looks like neither a file name nor a path (no dot and
            // no slash), the list isn't treated as old config files and null comes back.
            if (string.IsNullOrEmpty(file) || !file.Contains('.') && !file.Contains('/')) return null;
            listed.Add(file);
        }
        var advice = new List<string>();
        foreach (var file in listed)
        {
            // Judged on the last segment, after backslashes become slashes.
            var name = Path.GetFileName(file.Replace('\\', '/'));
            // The advice depends on the name. .env files are already read on their own. A .kscript
            // or .ks.xml file should become config.kscript or config.ks.xml beside kscript.json,
            // and is read already when it has exactly that name. YAML values move into the config
            // section, and anything else moves there or into one environment's kscript.<env>.json.
            if (name.StartsWith(".env", StringComparison.Ordinal))
                advice.Add(file + " is read on its own, for @env()");
            else if (name.EndsWith(".kscript", StringComparison.Ordinal) || name.EndsWith(".ks.xml", StringComparison.Ordinal))
                advice.Add(file == "config.kscript" || file == "config.ks.xml"
                    ? file + " beside kscript.json is read on its own"
                    : "move " + file + " beside kscript.json as " + (name.EndsWith(".ks.xml", StringComparison.Ordinal) ? "config.ks.xml" : "config.kscript"));
            else if (name.EndsWith(".yaml", StringComparison.Ordinal) || name.EndsWith(".yml", StringComparison.Ordinal))
                advice.Add("YAML config was removed, so move the values in " + file + " into this \"config\" section");
            else
                advice.Add("move the values in " + file + " into this \"config\" section (or kscript.<env>.json's, for one environment)");
        }
        // The advice for every file is joined with semicolons into a single message.
        return "config.files was removed in 0.35, so none of these files is loaded and the app runs on its defaults: " + string.Join("; ", advice) + ". Then delete config.files.";
    }

    private static void ReadFormat(JsonElement e, ProjectConfig config)
    {
        // A format value that isn't an object warns and sets nothing.
        if (!Object(e, "format", config)) return;
        foreach (var setting in e.EnumerateObject())
        {
            switch (setting.Name)
            {
                case "indent":
                    // A number from 1 to 16 sets that many spaces and turns tabs off. "tab" turns
                    // tabs on and leaves IndentSize as it was, so tab_width can set the tab's
                    // width.
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetInt32(out var indent) && indent >= 1 && indent <= 16)
                    {
                        config.Format.IndentSize = indent;
                        config.Format.UseTabs = false;
                        config.Set("format.indent");
                    }
                    else if (setting.Value.ValueKind == JsonValueKind.String && string.Equals(setting.Value.GetString().Trim(), "tab", StringComparison.OrdinalIgnoreCase))
                    {
                        config.Format.UseTabs = true;
                        config.Set("format.indent");
                    }
                    else
                        config.Warnings.Add("format.indent should be a number of spaces from 1 to 16, or \"tab\".");
                    break;
                case "tab_width":
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetInt32(out var tabWidth) && tabWidth >= 1 && tabWidth <= 16)
                    {
                        // tab_width writes the same IndentSize as a numeric indent, so when both
                        // appear, the later key in the file wins.
                        config.Format.IndentSize = tabWidth;
                        config.Set("format.tab_width");
                    }
                    else
                        config.Warnings.Add("format.tab_width should be a number from 1 to 16.");
                    break;
                case "print_width":
                    // print_width must be a whole number of at least 20, with no upper limit.
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetInt32(out var printWidth) && printWidth >= 20)
                    {
                        config.Format.PrintWidth = printWidth;
                        config.Set("format.print_width");
                    }
                    else
                        config.Warnings.Add("format.print_width should be a number of columns (20 or more).");
                    break;
                case "max_blank_lines":
                    // max_blank_lines may be 0, which allows no blank lines at all.
                    if (setting.Value.ValueKind == JsonValueKind.Number && setting.Value.TryGetInt32(out var blankLines) && blankLines >= 0)
                    {
                        config.Format.MaxBlankLines = blankLines;
                        config.Set("format.max_blank_lines");
                    }
                    else
                        config.Warnings.Add("format.max_blank_lines should be 0 or more.");
                    break;
                case "end_of_line":
                    // Trimmed and lowercased, so "LF" is accepted as lf.
                    var endOfLine = setting.Value.ValueKind == JsonValueKind.String ? setting.Value.GetString().Trim().ToLowerInvariant() : null;
                    if (endOfLine == "auto" || endOfLine == "lf" || endOfLine == "crlf")
                    {
                        config.Format.EndOfLine = endOfLine;
                        config.Set("format.end_of_line");
                    }
                    else
                        config.Warnings.Add("format.end_of_line should be \"auto\", \"lf\" or \"crlf\".");
                    break;
                case "enabled":
                    // Only JSON true and false turn formatting on or off.
                    if (setting.Value.ValueKind == JsonValueKind.True || setting.Value.ValueKind == JsonValueKind.False)
                    {
                        config.Format.Enabled = setting.Value.GetBoolean();
                        config.Set("format.enabled");
                    }
                    else
                        config.Warnings.Add("format.enabled should be true or false.");
                    break;
                case "rules":
                    // A rules value that isn't an object warns and sets no rules.
                    if (!Object(setting.Value, "format.rules", config)) break;
                    foreach (var rule in setting.Value.EnumerateObject())
                    {
                        // A rule value may be a JSON boolean, or "on" or "off" in any case and
                        // with spaces. Anything else gives null.
                        bool? on = rule.Value.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.String when string.Equals(rule.Value.GetString().Trim(), "on", StringComparison.OrdinalIgnoreCase) => true,
                            JsonValueKind.String when string.Equals(rule.Value.GetString().Trim(), "off", StringComparison.OrdinalIgnoreCase) => false,
                            _ => null
                        };
                        // Rule names are matched case-insensitively and stored under the spelling
                        // from RuleNames, so Rules and Sources use that one key.
                        var known = FormatSettings.RuleNames.FirstOrDefault(n => string.Equals(n, rule.Name, StringComparison.OrdinalIgnoreCase));
                        // An unknown name is first checked against the retired camelCase names,
                        // which throw. Only otherwise does it warn with the list of rules.
                        if (known == null)
                        {
                            RefuseRetired("format.rules." + rule.Name);
                            config.Warnings.Add($"format.rules: there is no rule '{rule.Name}'. Rules: {string.Join(", ", FormatSettings.RuleNames)}.");
                        }
                        else if (!on.HasValue)
                            config.Warnings.Add("format.rules." + rule.Name + " should be true or false (or \"on\" / \"off\").");
                        else
                        {
                            config.Format.Rules[known] = on.Value;
                            config.Set("format.rules." + known);
                        }
                    }
                    break;
                case "preserve":
                    // A bad list keeps the earlier preserve list. The source is recorded either
                    // way.
                    config.Format.Preserve = Strings(setting.Value, "format.preserve", config) ?? config.Format.Preserve;
                    config.Set("format.preserve");
                    break;
                // As in ReadLint, include and exclude written in a standard only warn.
                case "include" when config.readingStandard:
                case "exclude" when config.readingStandard:
                    config.Warnings.Add("format." + setting.Name + " belongs in the project's kscript.json, not in a standard.");
                    break;
                case "include":
                    // A bad list keeps the earlier one.
                    config.Format.Include = Strings(setting.Value, "format.include", config) ?? config.Format.Include;
                    config.Set("format.include");
                    break;
                case "exclude":
                    config.Format.Exclude = Strings(setting.Value, "format.exclude", config) ?? config.Format.Exclude;
                    config.Set("format.exclude");
                    break;
                default:
                    // Retired camelCase names throw; any other unknown key warns.
                    RefuseRetired("format." + setting.Name);
                    config.Warnings.Add(SettingsSections.Format.Unknown(setting.Name, null));
                    break;
            }
        }
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased: "User_Profile-2" becomes "userprofile2".
    /// </summary>
    internal static string LettersAndDigits(string s) => new string(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
