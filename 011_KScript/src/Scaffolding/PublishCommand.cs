/*
 * Runs the publish command: it checks the options, finds the project folder, then either lists
 * every publishable model along with the queue and session migrations, or writes the names it was
 * given. The names "queue" and "sessions" are taken out first and handled by their own publishers,
 * which also edit kscript.json. Other names go through Publisher, which renders a package's source
 * in the project's syntax and formatting. A StubException from any publisher becomes a usage
 * error. A dry run still works out and reports every path but writes nothing, and an existing copy
 * blocks a write unless force is set.
 */
using KScript.Cli;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Scaffolding;

/// <summary>
/// <c>kscript publish</c>: writes a file of the package's own into the project's
/// <c>models/</c> folder so it can be changed. With no name it lists what a
/// package ships; it never overwrites a file that is already there without
/// <c>--force</c>.
/// </summary>
public static class PublishCommand
{
    /// <summary>
    /// Returns 0 on success, or CliFail.Usage's result for any problem. Options are checked before
    /// the project is looked for, so a bad option fails even outside a project.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        var given = CliReference.Parse("publish", args);
        // Unknown or malformed options stop the command here, before any value is read.
        if (CliReference.OptionProblem("publish", given) is { } problem)
            return Fail(error, problem);

        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Flag returns null when the flag is absent, and that counts as off.
        bool force = given.Flag("force") ?? false;
        bool dryRun = given.Flag("dry-run") ?? false;
        // Option is the local function at the end of Run, which reads a bare "true" value as no
        // value.
        string? explicitDir = Option("dir");
        string? connection = Option("connection");

        // Has together with a null Option means the option was given without a usable value, such
        // as "--dir" with no folder after it.
        if (given.Has("dir") && explicitDir is null)
            return Fail(error, "--dir needs a folder.");
        if (given.Has("connection") && connection is null)
            return Fail(error, "--connection needs a queue connection's name.");
        // The syntax choice travels in the options dictionary, which the publishers pass to
        // ScriptFormat.Resolve.
        if (given.Has("syntax"))
        {
            if (Option("syntax") is null)
                return Fail(error, "--syntax needs kscript or xml.");
            options["syntax"] = Option("syntax")!;
        }

        var names = given.Positional;
        // Without --dir, the search starts at WorkingFolder.Current.
        string dir = Path.GetFullPath(explicitDir ?? WorkingFolder.Current);
        string? projectFile = KScript.Projects.ProjectConfig.Find(dir);
        // When a project file is found, root is that file's folder, so published paths are
        // relative to the project and not to the starting folder.
        string root = projectFile is not null ? Path.GetDirectoryName(projectFile)! : dir;
        var project = projectFile is not null ? KScript.Projects.ProjectConfig.Load(projectFile) : null;
        var cli = new CliOutput(output);

        try
        {
            // Listing works without a project; project stays null and the Existing checks then
            // report no copy of the user's own.
            if (names.Count == 0)
            {
                cli.Heading("Models the packages ship. kscript publish <name> copies one into your project to change:");
                foreach (var available in Publisher.All())
                {
                    var note = Publisher.Existing(root, project, available);
                    cli.Line($"  {cli.Style.Bold(available.Model)} {cli.Style.Gray($"({available.Kind}, {available.Source.Package})")}  " +
                        available.Summary + (note is null ? string.Empty : cli.Style.Gray($" Yours: {note}.")));
                }

                // The queue and sessions migrations are not package sources, so All never returns
                // them and they are listed by hand after the models.
                var existing = QueueTables.Existing(root, project);
                cli.Line($"  {cli.Style.Bold(QueueTables.Name)} {cli.Style.Gray("(migration, KScript.Queue)")}  " +
                    QueueTables.Summary + (existing is null ? string.Empty : cli.Style.Gray($" Yours: {existing}.")));

                var sessionsExisting = SessionTables.Existing(root, project);
                cli.Line($"  {cli.Style.Bold(SessionTables.Name)} {cli.Style.Gray("(migration, KScript.Auth)")}  " +
                    SessionTables.Summary + (sessionsExisting is null ? string.Empty : cli.Style.Gray($" Yours: {sessionsExisting}.")));

                return 0;
            }

            // Anything other than listing writes into the project, so a project file is required
            // from here on.
            if (projectFile is null)
                return Fail(error, "kscript publish copies a model into a project's models folder, and there is no kscript.json here. Run it in a project, or make one with kscript make project.");

            // The queue is published before the model names are resolved, because Publisher.Find
            // would throw on "queue".
            if (names.Any(name => string.Equals(name, QueueTables.Name, StringComparison.OrdinalIgnoreCase)))
            {
                var (file, queueConfig) = QueueTables.Publish(root, connection, options, force, dryRun);
                cli.Info($"{(dryRun ? "Would write" : "Wrote")} the queue tables' migration to {cli.Style.Bold(file)}, and set auto_create to false in {queueConfig}. Run kscript db migrate to make them.");
                // Removing every spelling of "queue" keeps it out of the model loop below.
                names = names.Where(name => !string.Equals(name, QueueTables.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            else if (connection is not null)
                return Fail(error, "--connection is for kscript publish queue.");

            // Sessions follow the same pattern as the queue, but take no connection name.
            if (names.Any(name => string.Equals(name, SessionTables.Name, StringComparison.OrdinalIgnoreCase)))
            {
                var (file, sessionsConfig) = SessionTables.Publish(root, options, force, dryRun);
                cli.Info($"{(dryRun ? "Would write" : "Wrote")} the sessions table's migration to {cli.Style.Bold(file)}, and set http.auth.sessions to database (auto_create false) in {sessionsConfig}. Run kscript db migrate to make it.");
                names = names.Where(name => !string.Equals(name, SessionTables.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // ToList runs Find for every remaining name before the loop starts, so an unknown name
            // fails before any model file is written, although a queue or sessions migration above
            // may already be on disk. Distinct drops repeats that Find resolves to equal records.
            foreach (var item in names.Select(Publisher.Find).Distinct().ToList())
            {
                string file = Publisher.Publish(root, item, options, force, dryRun);
                cli.Info($"{(dryRun ? "Would publish" : "Published")} {item.Model} to {cli.Style.Bold(file)}. It replaces {item.Source.Package}'s {item.Model} in this project.");
            }

            return 0;
        }
        catch (StubException exception)
        {
            // The exception's message is the text the user sees.
            return Fail(error, exception.Message);
        }

        // A value of "true" is treated as missing, so an option given without a value reads as
        // absent; this also means a literal value of "true" is rejected.
        string? Option(string name)
        {
            string? value = given.Value(name);
            return value is null or "true" ? null : value;
        }
    }

    private static int Fail(TextWriter error, string message) => CliFail.Usage(error, message);
}

/// <summary>
/// Works out what a package ships that <c>kscript publish</c> can copy, and
/// writes it into a project. Each published file follows the project's
/// <c>render.syntax</c> default (or a <c>--syntax</c> override) and the
/// project's <c>format</c> settings.
/// </summary>
public static class Publisher
{
    /// <summary>Everything every package ships that can be copied, across all packages in effect.</summary>
    public static IReadOnlyList<Publishable> All()
    {
        // Each call reloads every package and reparses its sources, so the list always reflects
        // the packages in effect.
        var result = new List<Publishable>();

        foreach (var package in PackageRegistry.Default.LoadAll())
        {
            foreach (var source in package.Sources.Where(s => s.Replaceable))
            {
                // Only named model elements directly under the first root element count; a source
                // with no root element yields none.
                var models = KScript.Syntax.Markup.CodeParser.Parse(source.Text).RootElements.FirstOrDefault()
                    ?.ChildElements.Where(e => e.Name == "model" && e.GetAttributeValue("name") != null).ToList() ?? [];

                foreach (var model in models)
                {
                    string? doc = KScript.Syntax.Markup.DocComment.Parse(model.Documentation)?.Summary?.Trim();
                    string summary = (doc ?? string.Empty).Split(". ", 2)[0].TrimEnd('.');
                    // Any one of three signs marks a mixin: a mixin attribute, "mixin" inside the
                    // options attribute, or the text "model Name(mixin" in the source.
                    bool mixin = model.Attributes.Any(a => a.Name == "mixin") ||
                        (model.GetAttributeValue("options") ?? string.Empty).Contains("mixin", StringComparison.Ordinal) ||
                        source.Text.Contains("model " + model.GetAttributeValue("name")!.Trim() + "(mixin", StringComparison.Ordinal);

                    result.Add(new Publishable(source, model.GetAttributeValue("name")!.Trim(),
                        mixin ? "mixin" : "model", summary.Length > 0 ? summary + "." : string.Empty));
                }
            }
        }

        // An ordinal sort by package and then by model gives a stable order for the listing and
        // for Find.
        return result.OrderBy(p => p.Source.Package, StringComparer.Ordinal).ThenBy(p => p.Model, StringComparer.Ordinal).ToList();
    }

    /// <summary>Finds a model of a package by name.</summary>
    public static Publishable Find(string name)
    {
        var all = All();
        // The match ignores case, and the first item in sorted order wins if two packages ship the
        // same model name.
        var match = all.FirstOrDefault(p => string.Equals(p.Model, name, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return match;
        // The suggestion is optional; the error always ends with the full list of model names.
        string? closest = KScript.Syntax.Text.Spelling.Closest(name, all.Select(p => p.Model));
        throw new StubException($"No package ships a model called '{name}'." + (closest is not null ? $" Did you mean {closest}?" : string.Empty) + $" kscript publish lists them: {string.Join(", ", all.Select(p => p.Model))}.");
    }

    /// <summary>Where a published model is written, relative to the project folder.</summary>
    public static string PathFor(KScript.Projects.ProjectConfig project, Publishable item, string format)
    {
        // The models folder is normalised to forward slashes without edge slashes, so
        // "src\models\" becomes "src/models". A null project falls back to "models", and "." or an
        // empty path puts the file at the project root.
        string folder = (project?.PathFor("models") ?? "models").Replace('\\', '/').Trim('/');
        // The file is named after the package source and not the model, so models from one source
        // share one file name.
        string leaf = item.Source.Name + (format == "xml" ? ".ks.xml" : ".kscript");
        return folder.Length == 0 || folder == "." ? leaf : folder + "/" + leaf;
    }

    /// <summary>Where the project already keeps its own copy of the model, or null.</summary>
    public static string? Existing(string root, KScript.Projects.ProjectConfig project, Publishable item)
    {
        // A copy is found through the project's model files, and the result is returned relative
        // to root with forward slashes.
        string? copy = project is not null ? item.Source.ProjectCopy(project.ModelFiles()) : null;
        return copy is null ? null : Path.GetRelativePath(root, copy).Replace('\\', '/');
    }

    /// <summary>Renders one model of a package into a project's models folder.</summary>
    public static string Text(
        Publishable item,
        string path,
        string format,
        KScript.Language.Formatting.FormatOptions? options = null,
        Func<string, string>? change = null)
        => ScriptFormat.Apply(
            item.Source.FileName,
            path,
            change is null ? item.Source.Text : change(item.Source.Text),
            format,
            options).Content;

    /// <summary>
    /// Writes the model of a package into the project's <c>models/</c> folder,
    /// in the syntax <c>--syntax</c> and the project's <c>render.syntax</c>
    /// setting name, formatted to the project's rules. The file is written as the
    /// package shipped it (after <paramref name="change"/>). Returns the path it
    /// was written to, relative to the project folder.
    /// </summary>
    public static string Publish(string root, Publishable item, IReadOnlyDictionary<string, string> options, bool force, bool dryRun, Func<string, string>? change = null)
    {
        // Root is made absolute so that Existing's GetRelativePath and the later Path.Combine
        // agree.
        root = Path.GetFullPath(root);
        // The project is loaded again from root instead of being passed in from Run.
        var project = KScript.Projects.ProjectConfig.FindAndLoad(root);
        string format = ScriptFormat.Resolve(options, project);
        string? existing = Existing(root, project, item);

        // An existing copy is never replaced unless force is set.
        if (existing is not null && !force)
            throw new StubException($"This project already has its own {item.Model} in {existing}. Use --force to replace it with {item.Source.Package}'s.");

        // A forced publish overwrites the existing file in place and keeps that file's syntax,
        // whatever --syntax or render.syntax say.
        string path = existing ?? PathFor(project, item, format);
        if (existing is not null)
            format = KScript.Syntax.Markup.MarkupParser.IsCodePath(existing) ? "kscript" : "xml";

        // The absolute path is given to the formatter, and the relative path is returned.
        string full = Path.Combine(root, path);
        string text = Text(item, full, format, KScript.Language.Formatting.FormatOptions.From(project), change);

        // A dry run still renders the text, so a formatting error surfaces without anything being
        // written.
        if (!dryRun)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }

        return path;
    }

    /// <summary>One thing a package ships: a model, or a mixin.</summary>
    public sealed record Publishable(KScript.Runtime.PackageSource Source, string Model, string Kind, string Summary);
}

/// <summary>
/// <c>kscript publish queue</c> writes the migration for the tables the
/// database queue keeps its jobs, failed jobs, locks and batches in, and sets
/// the connection's <c>auto_create</c> to false in <c>kscript.json</c>.
/// </summary>
public static class QueueTables
{
    /// <summary>What <c>kscript publish</c> names it, and what the list shows.</summary>
    public const string Name = "queue";

    /// <summary>What the list shows about it.</summary>
    public const string Summary = "The tables the database queue keeps its jobs, failed jobs, locks and batches in, as a migration.";

    /// <summary>
    /// Existing recognises a published migration by this suffix, and Publish builds new file names
    /// with the same text.
    /// </summary>
    private const string FileSuffix = "_create_queue_tables";

    /// <summary>The migration that creates the connection's tables.</summary>
    public static string Migration(string connection, string jobs, string failed, string locks, string batches = "kscript_job_batches") =>
        $$"""
        // Written by kscript publish queue: the tables the {{connection}} queue keeps its jobs in.
        // To rename one, change it here and in queue.connections.{{connection}}.tables in kscript.json,
        // then run kscript db migrate.
        import KScript.Data

        Migration {
          CreateTable(name: '{{jobs}}') {
            Field(name: 'id', type: string, key)
            Field(name: 'queue', type: string)
            Field(name: 'available_at', type: int)
            Field(name: 'reserved_until', type: int, optional)
            Field(name: 'payload', type: string)
            Index(columns: [queue, available_at])
          }
          CreateTable(name: '{{failed}}') {
            Field(name: 'id', type: string, key)
            Field(name: 'queue', type: string)
            Field(name: 'failed_at', type: int)
            Field(name: 'payload', type: string)
          }
          CreateTable(name: '{{locks}}') {
            Field(name: 'key', type: string, key)
            Field(name: 'until', type: int)
          }
          CreateTable(name: '{{batches}}') {
            Field(name: 'id', type: string, key)
            Field(name: 'created_at', type: int)
            Field(name: 'payload', type: string)
          }
        }

        """.Replace("\r\n", "\n");

    /// <summary>The migration already in the project's migrations, if one has been published.</summary>
    public static string? Existing(string root, KScript.Projects.ProjectConfig project)
    {
        // With no project, the default migrations path is used.
        string folder = Path.Combine(root, project?.PathFor("migrations") ?? KScript.Projects.ProjectConfig.DefaultPaths["migrations"]);
        if (!Directory.Exists(folder)) return null;
        // The part of the file name before its first dot must end with the suffix, so both
        // "x_create_queue_tables.kscript" and "x_create_queue_tables.ks.xml" match; if there are
        // several, the first one enumerated is used.
        string? file = Directory.EnumerateFiles(folder).FirstOrDefault(f =>
            Path.GetFileName(f).Split('.')[0].EndsWith(FileSuffix, StringComparison.Ordinal));
        return file is null ? null : Path.GetRelativePath(root, file).Replace('\\', '/');
    }

    /// <summary>Writes the migration and points the connection at it. Returns what it wrote and the config it edited.</summary>
    public static (string File, string Config) Publish(
        string root,
        string? connectionName,
        IReadOnlyDictionary<string, string> options,
        bool force,
        bool dryRun)
    {
        root = Path.GetFullPath(root);
        var project = KScript.Projects.ProjectConfig.FindAndLoad(root);
        // When --connection is absent, the connection named "database" is used.
        connectionName ??= "database";

        // The connection must be known to the loaded config, use the database driver and live in
        // the main database or none; each failure throws with the reason.
        if (!project.Queue.Connections.TryGetValue(connectionName, out var connection))
            throw new StubException($"There is no queue connection called {connectionName} in kscript.json. Name one with --connection.");
        if (connection.Driver != "database")
            throw new StubException($"The {connectionName} queue uses the {connection.Driver} driver, which keeps no tables. kscript publish queue is for a connection with \"driver\": \"database\".");
        // A null database or "main" passes; any other name means kscript db migrate would not
        // reach the tables.
        if (connection.Database is not null and not "main")
            throw new StubException($"The {connectionName} queue keeps its jobs in the {connection.Database} database, and kscript db migrate runs on the default one. Leave its tables to the driver.");

        string? existing = Existing(root, project);
        if (existing is not null && !force)
            throw new StubException($"This project already has the queue tables' migration in {existing}. Use --force to write it again.");

        string folder = (project.PathFor("migrations") ?? KScript.Projects.ProjectConfig.DefaultPaths["migrations"]).Replace('\\', '/').Trim('/');
        // A new migration is named with Scaffolder.Clock's time in yyyy_MM_dd_HHmmss under the
        // invariant culture, so the name sorts by time whatever the user's locale.
        string path = existing ?? folder + "/" + Scaffolder.Clock().ToString("yyyy_MM_dd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "_create_queue_tables.kscript";
        // A rewritten migration keeps the syntax of its existing file; otherwise the options and
        // the project decide.
        string format = existing is not null ? KScript.Syntax.Markup.MarkupParser.IsCodePath(existing) ? "kscript" : "xml" : ScriptFormat.Resolve(options, project);
        // Table names come from the connection's config. ScriptFormat.Apply then returns both the
        // path and the text, so the .kscript name built above may be replaced to suit the chosen
        // syntax.
        string text = Migration(connectionName, connection.JobsTable, connection.FailedTable, connection.LocksTable, connection.BatchesTable);
        (path, text) = ScriptFormat.Apply("migration.kscript", path, text, format, KScript.Language.Formatting.FormatOptions.From(project));

        string config = project.FilePath;
        // CRLF is turned into LF before the edits, so the config is written back with LF line
        // endings.
        string json = File.ReadAllText(config).Replace("\r\n", "\n");
        // Name is "queue", so the edits land under queue.connections.<connection> in the JSON.
        var path1 = new[] { Name, "connections", connectionName };
        // SetProperty throws this when a level on the path exists but is not an object.
        var fail = () => new StubException("The queue and its connections in kscript.json must be objects.");
        // The connection passed the checks above, yet the JSON may not spell it out; only then is
        // a driver written, so an existing entry keeps its own keys.
        if (!HasConnection(json, connectionName))
            json = KScript.Cli.JsonConfigEdit.SetProperty(json, [.. path1, "driver"], KScript.Cli.JsonConfigEdit.Quote("database"), fail);
        // auto_create is always set to false, whether or not the entry existed before.
        json = KScript.Cli.JsonConfigEdit.SetProperty(json, [.. path1, "auto_create"], "false", fail);

        // The migration is written before the config; a dry run writes neither but still returns
        // both paths.
        if (!dryRun)
        {
            string full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
            File.WriteAllText(config, json);
        }

        // Both paths come back relative to root with forward slashes, ready for the message in
        // Run.
        return (path, Path.GetRelativePath(root, config).Replace('\\', '/'));
    }

    /// <summary>Whether the config already names the connection under <c>queue.connections</c>.</summary>
    private static bool HasConnection(string json, string name)
    {
        // The config is parsed leniently, with comments skipped and trailing commas allowed, to
        // decide whether the connection is already named there.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions
            {
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // queue and connections must each be JSON objects; any other shape counts as not
            // named.
            return document.RootElement.TryGetProperty(Name, out var queue)
                && queue.ValueKind == System.Text.Json.JsonValueKind.Object
                && queue.TryGetProperty("connections", out var connections)
                && connections.ValueKind == System.Text.Json.JsonValueKind.Object
                && connections.TryGetProperty(name, out _);
        }
        catch (System.Text.Json.JsonException)
        {
            // Unparseable JSON counts as not named, so Publish goes on to write a driver.
            return false;
        }
    }
}
