/*
 * Runs the `kscript db` subcommands against a project's database. Run parses the arguments and
 * loads the project config from --project, the given folder or the current folder. It settles the
 * environment and builds one host and one Migrator, which every subcommand handler shares. Migrate
 * and Rollback set Pretended and Done callbacks on that Migrator before running it, so SQL and
 * progress print as each file is handled. Diff replays the migration files into a schema, compares
 * it with what the models want, and writes a new migration file. Exit codes are 0 for success, 1
 * for a failure or production refusal, and 2 for bad usage.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using KScript.Data.Migrations;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;
using KScript.Scaffolding;
using KScript.Syntax.Text;

namespace KScript.Databases;

public static class DbCommand
{
    /// <summary>
    /// Taken from the shared CLI reference entry for "db", so the help text and every error message
    /// show the same usage line.
    /// </summary>
    public static string Usage => CliReference.Get("db").Usage;

    // startup: on the startup path, `db migrate` with no migration files is not a failure, so it exits 0 with no noise and
    // without seeding. Every other use keeps its exit code.
    public static int Run(string[] args, TextWriter output, TextWriter error,
        string? workingDirectory = null, string? environment = null, TextReader? input = null, bool? interactive = null, bool startup = false)
    {
        var cli = new CliOutput(output);
        var err = new CliOutput(error);
        // An option problem reported by the CLI reference ends the run with exit code 2 before any
        // project is looked up.
        var parsed = CliReference.Parse("db", args);
        if (CliReference.OptionProblem("db", parsed) is { } problem)
            return BadUsage(err, problem);

        // With no subcommand the usage is printed and the exit code is 2; with --help the same
        // text is printed and the exit code is 0.
        if (parsed.Positional.Count == 0 || parsed.Has("help"))
        {
            output.WriteLine("Usage: " + Usage);
            output.WriteLine("Migrations are in database/migrations, seeders in database/seeders. kscript db diff writes a migration from the models.");
            return parsed.Has("help") ? 0 : 2;
        }

        var command = parsed.Positional[0];
        // --project wins over the workingDirectory argument, which wins over the current folder;
        // the path is made absolute before the project search and the Migrator both use it.
        var start = Path.GetFullPath(parsed.Value("project") ?? workingDirectory ?? WorkingFolder.Current);
        ProjectConfig? project;
        try { project = ProjectConfig.FindAndLoad(start); }
        catch (ProjectConfigException ex) { ErrorReport.Write(error, ex); return 2; }

        // The environment comes from the caller, then the project's default, then KSCRIPT_ENV, and
        // may still be null, which later counts as not production.
        environment ??= project?.ConfigOptions().Environment ?? Environment.GetEnvironmentVariable("KSCRIPT_ENV");
        var config = project?.ConfigOptions(environment);
        // config is only non-null when a project was found, so project is non-null here; Root
        // falls back to the project's folder when the config leaves it unset.
        if (config is not null) config.Root ??= project!.Directory;

        var host = new KScriptHost(output, error)
        {
            WorkingDirectory = project?.Directory ?? start,
            Config = config
        };
        var migrator = new Migrator(start, host, project);
        var prompt = new CliPrompt(cli, input, interactive);
        // The match is case-insensitive, so "Production" and "PRODUCTION" both count.
        var production = string.Equals(environment, "production", StringComparison.OrdinalIgnoreCase);

        // Errors from the migrator are reported and exit 1, and a prompt that can't get an answer
        // exits 1 with its message.
        try
        {
            switch (command)
            {
                case "diff":
                    return Diff(migrator, parsed, cli, err, prompt, project);

                case "migrate":
                    // On the startup path, having no migration files at all is not a failure.
                    if (startup && migrator.Files().Count == 0)
                        return 0;
                    // In production, migrate asks for confirmation unless --force is given; a "no"
                    // exits 1 with a hint to add --force.
                    if (production && !Allowed(parsed, prompt, "migrate the production database")) return Refused(err, "migrate");
                    Migrate(migrator, parsed, cli);
                    // Seeding only starts after every migration has run, and runs the seeders with
                    // no name filter.
                    return parsed.Flag("seed") == true ? Seed(migrator, null, cli) : 0;

                case "rollback":
                    if (production && !Allowed(parsed, prompt, "roll back the production database")) return Refused(err, "rollback");
                    // steps stays null when --steps is absent, and the Migrator decides what null
                    // means.
                    int? steps = null;
                    if (parsed.Value("steps") is { } stepsText)
                    {
                        // NumberStyles.None rejects signs, spaces and separators, so "2" passes
                        // but "-1", " 2" and "2.0" don't. "0" parses but fails n < 1, and a value
                        // too big for int fails the parse, so all of these exit 2.
                        if (!int.TryParse(stepsText, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1)
                            return BadUsage(err, "--steps needs a number of migrations, e.g. --steps 2");
                        steps = n;
                    }
                    return Rollback(migrator, steps, parsed.Flag("all") == true, parsed.Flag("pretend") == true, cli);

                case "status":
                    // The value is trimmed and lowercased, so " JSON " selects json; with no
                    // --output the format is text.
                    var format = (parsed.Value("output") ?? "text").Trim().ToLowerInvariant();
                    if (format is not ("text" or "json"))
                        return BadUsage(err, "--output should be text or json, not '" + format + "'.");
                    return Status(migrator, format == "json", cli, output);

                case "fresh":
                    // Unlike migrate, rollback and seed, fresh never prompts in production:
                    // without --force it exits 1.
                    if (production && parsed.Flag("force") != true) return Fail(err, "db fresh drops every table, so it doesn't run on the production database. Add --force if you really mean it.");
                    if (parsed.Flag("pretend") == true)
                    {
                        // With pretend: true the tables that would go are only listed.
                        var would = migrator.DropAll(pretend: true);
                        cli.NewLine();
                        cli.Info(would.Count == 0 ? "The database has no tables to drop." : $"Would drop {Count(would.Count, "table")}: {string.Join(", ", would)}.");
                        Migrate(migrator, parsed, cli, fromEmpty: true);   // dry-run "from a clean slate" replays all migrations
                        return 0;
                    }
                    // The real run drops everything, replays every migration, then seeds if --seed
                    // is given.
                    var dropped = migrator.DropAll();
                    cli.NewLine();
                    cli.Info(dropped.Count == 0 ? "The database had no tables." : "Dropped " + Count(dropped.Count, "table") + ".");
                    Migrate(migrator, parsed, cli);
                    return parsed.Flag("seed") == true ? Seed(migrator, null, cli) : 0;

                case "seed":
                    if (production && !Allowed(parsed, prompt, "seed the production database")) return Refused(err, "seed");
                    // An optional second positional word is passed to Seeders as a seeder name;
                    // without it the name is null.
                    return Seed(migrator, parsed.Positional.Count > 1 ? parsed.Positional[1] : null, cli);

                default:
                    var candidates = new[] { "diff", "migrate", "rollback", "status", "fresh", "seed" };
                    // The unknown word is matched against the six command names, and a suggestion
                    // is added to the message only when one is close enough.
                    var suggestion = Spelling.Closest(command, candidates);
                    return BadUsage(err, $"kscript db has no '{command}' command.{(suggestion is null ? string.Empty : " Did you mean db " + suggestion + "?")} Usage: {Usage}");
            }
        }
        catch (KScriptException ex) { ErrorReport.Write(error, ex); return 1; }
        catch (CliPromptException ex) { return Fail(err, ex.Message); }
    }

    // Production: ask, unless --force.
    private static bool Allowed(CliArgs a, CliPrompt prompt, string what)
        => a.Flag("force") == true || prompt.Confirm("The environment is production. Do you really want to " + what + "?");

    private static int Refused(CliOutput err, string command)
        => Fail(err, "Stopped: the environment is production. Run kscript db " + command + " --force to do it anyway.");

    /// <summary>
    /// Fail exits 1 for a run that went wrong; BadUsage exits 2 for arguments that can't be used.
    /// </summary>
    private static int Fail(CliOutput err, string message) { err.Error(message); return 1; }
    private static int BadUsage(CliOutput err, string message) { err.Error(message); return 2; }

    // A column added NOT NULL with no DEFAULT, in a table that a run step at or after it fills, is added nullable first and
    // made NOT NULL right after the last such run step.
    internal static List<Step> FillBeforeRequiring(List<Step> steps)
    {
        // Works on a copy, so the caller's list keeps its order and entries.
        var list = steps.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            var step = list[i];
            // Only a NOT NULL column with no default is handled; nullable columns and columns with
            // a default are left as they are.
            if (step is not AddColumnStep { Column.Nullable: false, Column.Default: null } add) continue;

            // If no run step uses this table, FindLastIndex gives -1, which is below i, so the
            // step is skipped like one whose last run step comes before it.
            var creation = list.FindLastIndex(s => s is RunStep r && r.Table == add.Table);
            if (creation < i) continue;

            // Example: [add posts.slug NOT NULL, run posts] gives i = 0 and creation = 1, so the
            // list becomes [add posts.slug nullable, run posts, change posts.slug to NOT NULL].
            // The new entries are not processed again, because the change step isn't an add and
            // the add is now nullable.
            list[i] = new AddColumnStep(add.Table, add.Column.With(nullable: true));
            list.Insert(creation + 1, new ChangeColumnStep(add.Table, add.Column));
        }
        return list;
    }

    /// <summary>
    /// Wraps the steps as the Up list of a plan, so they can be handed to Migrator.Reverse as a
    /// migration file.
    /// </summary>
    private static MigrationPlan PlanOf(List<Step> steps)
    {
        var plan = new MigrationPlan();
        plan.Up.AddRange(steps);
        return plan;
    }

    // The migrations are replayed into a schema, which is compared with what the models want.
    private static int Diff(Migrator migrator, CliArgs args, CliOutput cli, CliOutput err, CliPrompt prompt, ProjectConfig? project)
    {
        // Without any models there is nothing to compare, so diff exits 1.
        var models = migrator.Models();
        if (models.Count == 0)
            return Fail(err, "There are no models in " + migrator.Relative(migrator.ModelsFolder) + " to write a migration for. Make one with kscript make model Post.");

        // All migration files are replayed, run or not, so the new migration builds on what the
        // files make, not on what the database has applied.
        var from = migrator.Replay(migrator.Files());
        var wanted = migrator.Wanted(from, models);
        var unasked = new List<string>();   // the suspect column renames a migration may be meant to be
        // For each suspected rename, returning true makes it a rename and false makes a drop and a
        // create. When there is no one to ask, the answer is no and the rename is noted for a
        // warning.
        var steps = Differ.Diff(from, wanted, (kind, table, name, to) =>
        {
            var description = kind == "table" ? "the table " + name + " to " + to : $"{table}.{name} to {to}";
            if (!prompt.Interactive) { unasked.Add(description); return false; }

            return prompt.Confirm(kind == "table"
                ? $"Was the table {name} renamed to {to}? (No drops {name} and creates {to}.)"
                : $"Was {table}.{name} renamed to {to}? (No drops {name} and adds {to}.)");
        }, true);

        // Applied before the empty check and the name choice, so the written steps are in their
        // final order.
        steps = FillBeforeRequiring(steps);

        if (steps.Count == 0)
        {
            cli.NewLine();
            cli.Info("Nothing to write: the migrations already make the tables the models want.");
            return 0;
        }

        // The name is the second positional word in snake case, or one made from the steps; a word
        // that snake-cases to nothing falls back to the made name.
        var name = StubNames.Snake(args.Positional.Count > 1 ? args.Positional[1] : Differ.NameFor(steps));
        if (name.Length == 0) name = Differ.NameFor(steps);

        List<Step>? undo = null;
        // An undo list is only built here when a run step is among the steps, from a clone of the
        // replayed schema, and it gets the same fill-then-require reordering.
        if (steps.OfType<RunStep>().Any())
        {
            try
            {
                undo = FillBeforeRequiring(Migrator.Reverse(new MigrationFile { Name = name, Plan = PlanOf(steps) }, from.Clone()));
            }
            catch (KScriptException)
            {
                // There is no reverse for these steps; the migration is written one-way.
                undo = null;
            }
        }

        var body = MigrationWriter.File(steps, "Written by kscript db diff from the models. Read it, change it if you need to, then run kscript db migrate.", undo);
        // The yyyy_MM_dd_HHmmss prefix makes file names sort in time order; backslashes become
        // slashes so the name shown is the same on every platform.
        var fileName = Path.Combine(migrator.Relative(migrator.MigrationsFolder), Scaffolder.Clock().ToString("yyyy_MM_dd_HHmmss", CultureInfo.InvariantCulture) + "_" + name + ".kscript").Replace('\\', '/');

        // --syntax, if given, otherwise the project's choice.
        var style = ScriptFormat.Resolve(args.Value("syntax") is { } s ? new Dictionary<string, string> { ["syntax"] = s } : null, project);
        (fileName, body) = ScriptFormat.Apply("migration.kscript", fileName, body, style);

        // With --pretend the file is printed and nothing is written.
        if (args.Flag("pretend") == true) { cli.Line(body.TrimEnd('\n')); return 0; }

        var path = Path.Combine(migrator.Directory, fileName);
        // Creates the migrations folder if it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, body);

        cli.NewLine();
        cli.Success($"Wrote {fileName}, with {Count(steps.Count, "step")}.");
        cli.Bullets(steps.Select(s => s.Describe()));

        // Each rename that couldn't be asked gets a warning, since the written steps drop that
        // table or column and lose its rows.
        foreach (var suspect in unasked)
        {
            cli.NewLine();
            cli.Warn("If you renamed " + suspect + ", the migration drops it and loses its rows. Run kscript db diff where it can ask, or change those steps to a rename.");
        }

        cli.NewLine();
        cli.Comment("  Read it, then run kscript db migrate.");
        return 0;
    }

    /// <summary>
    /// Example: 1 gives "1 table", 3 gives "3 tables", and 0 gives "0 tables".
    /// </summary>
    private static string Count(int n, string what) => n.ToString(CultureInfo.InvariantCulture) + " " + what + (n == 1 ? string.Empty : "s");

    private static void Migrate(Migrator migrator, CliArgs args, CliOutput cli, bool fromEmpty = false)
    {
        var pretend = args.Flag("pretend") == true;

        cli.NewLine();
        string? last = null;
        // last holds the file of the previous SQL line, so the yellow header is printed once
        // before each file's statements.
        migrator.Pretended = (file, sql) =>
        {
            if (file.Name != last) cli.Line(cli.Style.Yellow("-- " + file.Name));
            last = file.Name;
            cli.Line(sql + ";");
        };
        migrator.Done = (file, time) => cli.TaskLine(file.Name, true, time);

        if (!pretend) cli.Info("Running migrations.");

        // An empty result means nothing ran, so only the "nothing to migrate" line is printed.
        if (migrator.Migrate(pretend, fromEmpty).Count == 0) { cli.Info("Nothing to migrate: every migration has run."); return; }
        if (pretend) cli.NewLine();
    }

    private static int Rollback(Migrator migrator, int? steps, bool all, bool pretend, CliOutput cli)
    {
        cli.NewLine();
        string? last = null;
        migrator.Pretended = (file, sql) =>
        {
            if (file.Name != last) cli.Line(cli.Style.Yellow("-- undo " + file.Name));
            last = file.Name;
            cli.Line(sql + ";");
        };
        migrator.Done = (file, time) => cli.TaskLine(file.Name, true, time);

        if (!pretend) cli.Info("Rolling back migrations.");

        // steps, all and pretend go to the Migrator unchanged; an empty result prints a note but
        // still exits 0.
        if (migrator.Rollback(steps, pretend, all).Count == 0) cli.Info("Nothing to roll back: no migration has run.");
        return 0;
    }

    private static int Status(Migrator migrator, bool json, CliOutput cli, TextWriter output)
    {
        var applied = migrator.Applied();
        // Applied rows are matched to files by exact, case-sensitive name.
        var byName = applied.ToDictionary(r => r.Name, StringComparer.Ordinal);
        var files = migrator.Files();

        // One row per file, in Files() order; batch and time are only filled when the migration
        // has run.
        var rows = files.Select(f => (f.Name, ran: byName.TryGetValue(f.Name, out var row), batch: row?.Batch, at: row?.RanAt, missing: false)).ToList();
        // A row with no file now: it ran, and the script has gone since.
        rows.AddRange(applied.Where(r => files.All(f => f.Name != r.Name)).Select(r => (r.Name, ran: true, batch: (int?)r.Batch, at: r.RanAt, missing: true)));

        // What the models want that the applied migrations don't make yet.
        List<Step>? pending = null;
        var models = migrator.Models();
        if (models.Count > 0)
        {
            // Model changes are measured against a schema replayed from applied migrations only,
            // in order. A null callback means no rename questions are asked.
            var ran = migrator.Replay(migrator.Ordered(applied));
            pending = Differ.Diff(ran, migrator.Wanted(ran, models), null, false);
        }

        if (json)
        {
            using var buffer = new MemoryStream();
            // The writer sits in its own using block so it is flushed and disposed before the
            // buffer is read. Relaxed escaping keeps characters such as non-ASCII letters
            // unescaped in the output.
            using (var json2 = new System.Text.Json.Utf8JsonWriter(buffer, new() { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                json2.WriteStartObject();
                json2.WriteString("database", migrator.Database.ToText());
                json2.WriteStartArray("migrations");
                foreach (var (name, ran, batch, at, missing) in rows)
                {
                    json2.WriteStartObject();
                    json2.WriteString("name", name);
                    json2.WriteBoolean("ran", ran);
                    // A migration that hasn't run gets an explicit null batch rather than no key.
                    if (batch is { } b) json2.WriteNumber("batch", b); else json2.WriteNull("batch");
                    json2.WriteString("ran_at", at);
                    json2.WriteBoolean("file_missing", missing);
                    json2.WriteEndObject();
                }
                json2.WriteEndArray();
                json2.WriteStartArray("model_changes");
                // With no models, pending is null and model_changes is an empty array.
                foreach (var step in pending ?? new List<Step>()) json2.WriteStringValue(step.Describe());
                json2.WriteEndArray();
                json2.WriteEndObject();
            }
            output.WriteLine(Encoding.UTF8.GetString(buffer.ToArray()));
            return 0;
        }

        cli.NewLine();
        cli.Info(migrator.Database.ToText() + ".");

        if (rows.Count == 0) cli.Info("There are no migrations in " + migrator.Relative(migrator.MigrationsFolder) + " yet. kscript db diff writes one from the models.");
        else
        {
            cli.NewLine();
            foreach (var (name, ran, batch, _, missing) in rows)
            {
                // A missing file wins over ran, so a row whose script has gone is shown in red
                // with its batch.
                var cell = missing ? cli.Style.Red($"Ran (batch {batch}), file missing")
                    : ran ? cli.Style.Green($"Ran (batch {batch})")
                    : cli.Style.Yellow("Pending");
                cli.TwoColumn(name, cell);
            }
        }

        cli.NewLine();
        // False when pending is null, so projects without models print no warning.
        if (pending?.Count > 0)
        {
            cli.Warn("The models want " + Count(pending.Count, "change") + " the migrations don't make yet. kscript db diff writes them:");
            cli.Bullets(pending.Select(s => s.Describe()));
            cli.NewLine();
        }
        return 0;
    }

    private static int Seed(Migrator migrator, string? name, CliOutput cli)
    {
        // The name passed in, or null, decides which seeder scripts come back.
        var scripts = migrator.Seeders(name);
        cli.NewLine();
        if (scripts.Count == 0) { cli.Info("There are no seeders in " + migrator.Relative(migrator.SeedersFolder) + ". Make one with kscript make seeder users."); return 0; }
        cli.Info("Seeding the database.");
        foreach (var script in scripts)
        {
            var watch = Stopwatch.StartNew();
            // Each seeder runs in a new interpreter; the first non-zero exit code stops the rest
            // and is returned as the command's exit code.
            var code = migrator.NewInterpreter().RunFile(script);
            cli.TaskLine(ProjectConfig.ScriptName(script), code == 0, watch.Elapsed);
            if (code != 0) return code;
        }
        cli.NewLine();
        return 0;
    }
}
