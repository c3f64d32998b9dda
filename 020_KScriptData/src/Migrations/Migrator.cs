using System.Data.Common;
using System.Globalization;
using KScript.Projects;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Data.Migrations;

/// <summary>How a migration run works: which folder it runs in, which files it holds, and how to work them out.</summary>
internal sealed class Migrator
{
    public const string Table = "kscript_migrations";

    private readonly KScriptHost host;
    private List<MigrationFile>? files;
    private Database? database;

    internal const string RunningKey = "KScript.Data.MigrationRunning";

    /// <summary>Starts a run in the project at <paramref name="folder"/>.</summary>
    /// <param name="folder">A folder in the project, or the project folder.</param>
    /// <param name="host">The host the scripts run in.</param>
    /// <param name="project">The project the folder is in, if you have loaded it already.</param>
    public Migrator(string folder, KScriptHost host, ProjectConfig? project = null)
    {
        this.host = host;
        Project = project ?? ProjectConfig.FindAndLoad(folder);
        Directory = Project?.Directory ?? Path.GetFullPath(folder);
    }

    /// <summary>The project the run is in — <c>null</c> when the folder isn't in one.</summary>
    public ProjectConfig? Project { get; }

    /// <summary>The project's folder, or the full path of the folder you gave.</summary>
    public string Directory { get; }

    /// <summary>The folder the migrations live in — the project file's <c>paths.migrations</c>.</summary>
    public string MigrationsFolder => Path.GetFullPath(Path.Combine(Directory, Project?.PathFor("migrations") ?? ProjectConfig.DefaultPaths["migrations"]));

    /// <summary>The folder the seeders live in — the project file's <c>paths.seeders</c>.</summary>
    public string SeedersFolder => Path.GetFullPath(Path.Combine(Directory, Project?.PathFor("seeders") ?? ProjectConfig.DefaultPaths["seeders"]));

    /// <summary>The folder the models live in — the project file's <c>paths.models</c>.</summary>
    public string ModelsFolder => Path.GetFullPath(Path.Combine(Directory, Project?.PathFor("models") ?? ProjectConfig.DefaultPaths["models"]));

    /// <summary>The database the migrations run against.</summary>
    public Database Database => database ??= global::KScript.Data.Database.For(host, Directory);

    private Ddl Ddl => Ddl.For(Database.Dialect);

    /// <summary>Called once per migration as it runs, with how long it took.</summary>
    public Action<MigrationFile, TimeSpan>? Done { get; set; }

    /// <summary>Called with the SQL a migration would run, while you're pretending.</summary>
    public Action<MigrationFile, string>? Pretended { get; set; }

    /// <summary>A new interpreter, with the project's packages as its default ones.</summary>
    internal Interpreter NewInterpreter()
    {
        InterpreterOptions options = new();
        if (Project != null)
        {
            options.DefaultPackages.AddRange(Project.Packages);
        }
        return new Interpreter(host, null, options);
    }

    /// <summary>A folder's scripts, in all its subfolders, ordered by script name and then by path.</summary>
    internal static List<string> Scripts(string folder) =>
        System.IO.Directory.Exists(folder)
            ? [.. System.IO.Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(ProjectConfig.IsExtensionFileName)
                .OrderBy(f => ProjectConfig.ScriptName(f), StringComparer.Ordinal)
                .ThenBy(f => f, StringComparer.Ordinal)]
            : [];

    /// <summary>The folder the components live in — the project file's <c>paths.components</c>, under the site root.</summary>
    public string ComponentsFolder => Path.GetFullPath(Path.Combine(Project?.SiteRoot ?? Directory, Project?.PathFor("components") ?? ProjectConfig.DefaultPaths["components"]));

    /// <summary>Every script a model for the database could be declared in — the models folder's scripts, then the components that declare a nested model.</summary>
    internal List<string> ModelScripts() => [.. Scripts(ModelsFolder).Concat(Scripts(ComponentsFolder).Where(HoldsModel))];

    /// <summary>Whether a file holds a nested <c>model</c> declaration.</summary>
    private static bool HoldsModel(string path) =>
        MarkupParser.Parse(new SourceText(DependencyTrace.ReadText(path)), MarkupParser.KindFromPath(path), path)
            .DescendantElements()
            .Any(e => e.Name == "model" && ComponentScript.IsNestedDeclaration(e));

    /// <summary>The migration files, in the order they run by default — alphabetical, so dates lead; two of the same name is an error.</summary>
    public List<MigrationFile> Files()
    {
        // Files are read and run once per Migrator. Files added to the folder later are not seen
        // by this instance.
        if (files != null) return files;

        List<MigrationFile> list = new();
        Interpreter interpreter = NewInterpreter();

        foreach (string path in Scripts(MigrationsFolder))
        {
            string name = ProjectConfig.ScriptName(path);
            // Names come from ScriptName, so two files with the same name in different subfolders
            // clash.
            if (list.Any(f => f.Name == name))
            {
                throw new KScriptException("Two migrations are called " + name + ". Rename one of them.", "Migration");
            }
            list.Add(new MigrationFile { Name = name, Path = path, Plan = Read(interpreter, path) });
        }
        return files = list;
    }

    /// <summary>Runs a migration file, so its <c>Migration</c> block fills in the plan. A file whose main element is something else is an error.</summary>
    internal MigrationPlan Read(Interpreter interpreter, string path)
    {
        MigrationPlan plan = new();
        Module module = interpreter.Load(path);
        if (module.MainElementName != "Migration")
        {
            throw new KScriptException(Path.GetFileName(path) + " is in the migrations folder, so it holds Migration { } after import KScript.Data (or <KScript.Migration> in an XML file), not " + (module.MainElement ?? module.Root).Name + ".", "Migration") { File = path, Line = 1 };
        }

        // The Migration block finds its plan under this key in host.Items. The lock guards the
        // shared dictionary. Removing the key in finally means a failed file leaves no plan
        // behind.
        lock (host.Items) host.Items["KScript.Data.Migration"] = plan;
        try
        {
            interpreter.RunModule(module);
        }
        catch (KScriptException e)
        {
            throw Interpreter.WithLocation(e, module);
        }
        finally
        {
            lock (host.Items) host.Items.Remove("KScript.Data.Migration");
        }
        return plan;
    }

    /// <summary>The schema the migrations leave behind, ran in order: until a given migration, or all of them.</summary>
    public Schema Replay(IEnumerable<MigrationFile> order, MigrationFile? until = null)
    {
        Schema schema = new();
        foreach (MigrationFile file in order)
        {
            // The until file itself is not applied, so the result is the schema from just before
            // it.
            if (file == until) break;
            Apply(schema, file);
        }
        return schema;
    }

    /// <summary>Applies a migration's steps to a schema — with a location on the ones that fail, since a step is what you're told you got wrong.</summary>
    internal static void Apply(Schema schema, MigrationFile file)
    {
        foreach (Step step in file.Plan.Up)
        {
            try
            {
                step.Apply(schema);
            }
            catch (KScriptException e) when (e.File == null)
            {
                throw new KScriptException(file.Name + ": " + e.Message, e.Type, e) { File = file.Path };
            }
        }
    }

    /// <summary>The files in the order they ran: those recorded on the database first, in the order they were recorded, then the ones on disk that haven't run, alphabetically.</summary>
    public List<MigrationFile> Ordered(IReadOnlyList<AppliedMigration> applied)
    {
        Dictionary<string, MigrationFile> byName = Files().ToDictionary(f => f.Name, StringComparer.Ordinal);
        // Recorded names whose file is no longer on disk are dropped from the order.
        List<MigrationFile> ran = applied.OrderBy(a => a.Id).Select(a => byName.GetValueOrDefault(a.Name)).Where(f => f != null).ToList()!;
        // Files() returns the cached list, so both calls give the same MigrationFile objects that
        // Contains compares.
        return [.. ran, .. Files().Where(f => !ran.Contains(f))];
    }

    /// <summary>The migrations that have run — every row in `kscript_migrations`, in the order they were recorded — or none at all when the table isn't there yet.</summary>
    public List<AppliedMigration> Applied() => Connected((connection, _) => Applied(connection, null));

    private List<AppliedMigration> Applied(DbConnection connection, DbTransaction? transaction)
    {
        if (!HasTable(connection, transaction)) return new();
        // DateTime values are written with seven fractional digits. Values the provider returns as
        // other types are passed through as strings in the invariant culture.
        return [.. Query(connection, transaction, "SELECT id, migration, batch, ran_at FROM " + Q(Table) + " ORDER BY id")
            .Select(r => new AppliedMigration(Convert.ToInt64(r["id"], CultureInfo.InvariantCulture), Convert.ToString(r["migration"], CultureInfo.InvariantCulture)!, Convert.ToInt32(r["batch"], CultureInfo.InvariantCulture), r["ran_at"] is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) : Convert.ToString(r["ran_at"], CultureInfo.InvariantCulture)!))];
    }

    /// <summary>
    /// This is an exact match of each row's first column against the log table's name.
    /// </summary>
    private bool HasTable(DbConnection connection, DbTransaction? transaction) =>
        Query(connection, transaction, Database.Dialect.TablesQuery).Any(r => global::KScript.Runtime.Values.ToStr(r.Values.First()) == Table);

    /// <summary>The migration log, created the first time a run wants it — the table holding every migration that has run.</summary>
    private void EnsureTable(DbConnection connection)
    {
        if (HasTable(connection, null)) return;
        TableSpec spec = new() { Name = Table };
        spec.Columns.Add(new() { Name = "id", Kind = ColumnKind.Integer, IsKey = true, AutoIncrement = true });
        spec.Columns.Add(new() { Name = "migration", Kind = ColumnKind.Text, Length = 255 });
        spec.Columns.Add(new() { Name = "batch", Kind = ColumnKind.Integer });
        spec.Columns.Add(new() { Name = "ran_at", Kind = ColumnKind.Date });
        // The unique index keeps any migration name from being logged twice.
        spec.Indexes.Add(new(Dialect.IndexName(Table, ["migration"], true), ["migration"], true));
        foreach (string sql in Ddl.CreateTable(spec)) Execute(connection, null, sql);
    }

    /// <summary>The migrations that have not run, in the order they would.</summary>
    public List<MigrationFile> Pending(IReadOnlyList<AppliedMigration> applied)
    {
        HashSet<string> ran = new(applied.Select(a => a.Name), StringComparer.Ordinal);
        return Files().Where(f => !ran.Contains(f.Name)).ToList();
    }

    /// <summary>Runs the migrations that have not run, in a new batch — each in its own transaction where the database allows it. Returns those that ran: none once everything has, since a run that applies nothing records no batch.</summary>
    /// <param name="pretend">Runs nothing, and tells you through <see cref="Pretended"/> what each migration would run as SQL. Run steps are not run; a comment marks where they would.</param>
    /// <param name="fromEmpty">Applies the migrations from a schema with nothing in it, so the SQL is complete even when the database has run some of them already.</param>
    public List<MigrationFile> Migrate(bool pretend = false, bool fromEmpty = false)
    {
        return Connected((connection, _) =>
        {
            // Pretending never creates the log table. Applied returns no rows when the table is
            // missing.
            if (!pretend) EnsureTable(connection);
            List<AppliedMigration> applied = pretend && fromEmpty ? new() : Applied(connection, null);
            List<MigrationFile> pending = Pending(applied);
            // Returning here, before a batch number is worked out, is why a run with nothing to do
            // records no batch.
            if (pending.Count == 0) return pending;

            // The starting schema comes from replaying the files that already ran, in the order
            // they were recorded. With fromEmpty while pretending, applied is empty, every file is
            // pending and the replay starts from nothing.
            Schema schema = Replay(Ordered(applied).Where(f => !pending.Contains(f)));
            // All pending files share one batch. With recorded batches 1, 1 and 2 the new batch is
            // 3; an empty log starts at 1.
            int batch = applied.Count == 0 ? 1 : applied.Max(b => b.Batch) + 1;

            foreach (MigrationFile file in pending)
            {
                List<Step> steps = file.Plan.Up.ToList();
                Run(connection, file, steps, schema, pretend, transaction =>
                    Execute(connection, transaction,
                        $"INSERT INTO {Q(Table)} (migration, batch, ran_at) VALUES ({P(1)}, {P(2)}, {P(3)})",
                        file.Name, (long)batch, Database.Dialect.Date(StoredDates.ToStored(Rows.Clock()))));
            }
            return pending;
        });
    }

    /// <summary>Sets the database up: runs the migrations when there are any, otherwise creates the tables of the models that use the default connection.</summary>
    public void Build()
    {
        // When any migration file exists, the models are not used at all.
        if (Files().Count > 0)
        {
            Migrate();
            return;
        }

        List<ModelInfo> models = Models();
        if (models.Count == 0) return;

        List<Step> steps = Differ.Diff(new Schema(), Schema.FromModels(models));
        Connected((connection, _) =>
        {
            // The record action does nothing, so building from models writes no log row. "the
            // models" is only the name shown in messages.
            Run(connection, new MigrationFile { Name = "the models", Plan = new MigrationPlan() }, steps, new Schema(), false, _ => { });
            return steps.Count;
        });
    }

    /// <summary>Undoes migrations, from the newest back, each one in its own transaction, and removes them from the log. <paramref name="steps"/> undoes that many; <paramref name="all"/> undoes them all; by default the last batch that ran. Returns those that were undone, last first.</summary>
    /// <param name="pretend">Runs nothing, and tells you through <see cref="Pretended"/> what each migration would run as SQL, the way it would undo them. Run steps are not run; a comment marks where they would.</param>
    public List<MigrationFile> Rollback(int? steps = null, bool pretend = false, bool all = false) =>
        Connected((connection, _) =>
        {
            List<AppliedMigration> applied = Applied(connection, null);
            if (applied.Count == 0) return new List<MigrationFile>();

            int lastBatch = applied.Max(o => o.Batch);
            // With steps = n, the n newest records by id are undone, even across batches; 0 undoes
            // nothing. The default undoes only the highest batch.
            List<AppliedMigration> batch =
                all ? applied
                    : steps is int n ? applied.OrderByDescending(a => a.Id).Take(n).ToList()
                    : applied.Where(a => a.Batch == lastBatch).ToList();

            List<AppliedMigration> undo = batch.OrderByDescending(a => a.Id).ToList();
            Dictionary<string, MigrationFile> byName = Files().ToDictionary(f => f.Name, StringComparer.Ordinal);
            // This is restricted to files that are in the log, so the replays below never include
            // files that have not run.
            List<MigrationFile> ordered = Ordered(applied).Where(f => applied.Any(a => a.Name == f.Name)).ToList();
            List<MigrationFile> undone = new();

            foreach (AppliedMigration record in undo)
            {
                // Each migration before this one was undone in its own transaction, so those stay
                // undone when this throws.
                if (!byName.TryGetValue(record.Name, out MigrationFile? file))
                {
                    throw new KScriptException("The migration " + record.Name + " has run, but its file isn't in " + Relative(MigrationsFolder) + " any more, so it can't be undone. Put it back.", "Migration");
                }

                // "before" is the schema from just ahead of this file. Applying the file to a copy
                // gives the current shape, which the reverse steps then run against.
                Schema before = Replay(ordered, file);
                Schema schema = before.Clone();
                Apply(schema, file);
                List<Step> steps = Reverse(file, before);
                Run(connection, file, steps, schema, pretend, transaction =>
                    Execute(connection, transaction, $"DELETE FROM {Q(Table)} WHERE id = {P(1)}", record.Id));
                // Taking the file out means the next, older record replays without it.
                ordered.Remove(file);
                undone.Add(file);
            }
            return undone;
        });

    /// <summary>The steps that undo a migration: its down: plan once it has one, otherwise each of its steps undone, in reverse order. A step that can't be undone is an error. The schema is the one from before the migration ran.</summary>
    internal static List<Step> Reverse(MigrationFile file, Schema before)
    {
        // A down plan is used exactly as written, and the schema is not consulted.
        if (file.Plan.Down != null) return file.Plan.Down;

        Schema schema = before.Clone();
        List<List<Step>> undone = new();
        List<string> changes = new();
        foreach (Step step in file.Plan.Up)
        {
            // Each step is reversed against the schema as it was just before that step, then
            // applied, so later steps see its effect.
            IEnumerable<Step>? back = step.Reverse(schema);
            if (back == null)
            {
                // Every step that cannot be undone is collected first, so one error names them
                // all.
                changes.Add(step.Describe());
            }
            else
            {
                undone.Add(back.ToList());
            }
            step.Apply(schema);
        }

        if (changes.Count > 0)
        {
            throw new KScriptException(file.Name + " can't be undone: nothing says how to undo " + string.Join(", ", changes) + ". Add a down: to its Sql, or a Down { } block with the steps that undo the migration.", "Migration") { File = file.Path };
        }

        // The groups are reversed but the steps inside each group keep their order. For up steps A
        // then B this gives B's undo steps, then A's.
        undone.Reverse();
        return undone.SelectMany(s => s).ToList();
    }

    /// <summary>Runs a migration's steps against the schema, then records it — in one transaction where the database allows it. While pretending, only tells <see cref="Pretended"/> the SQL.</summary>
    private void Run(DbConnection connection, MigrationFile file, List<Step> steps, Schema schema, bool pretend, Action<DbTransaction?> record)
    {
        DateTime started = DateTime.UtcNow;
        Ddl ddl = Ddl;
        bool sqlite = Database.Dialect is SqliteDialect;

        if (pretend)
        {
            foreach (Step step in steps)
            {
                // Apply changes the schema in place. The clone keeps the state from before the
                // step, since Sql needs both the before and after shapes.
                Schema before = schema.Clone();
                Apply(schema, file, step);
                if (step is RunStep)
                {
                    Pretended?.Invoke(file, "-- " + step.Describe() + ": KScript, run at this point");
                }
                // No lookup is passed while pretending, so generating the SQL never queries the
                // database.
                foreach (string sql in step.Sql(ddl, before, schema, null))
                {
                    Pretended?.Invoke(file, sql);
                }
            }
            return;
        }

        // SQLite ignores a change to foreign_keys inside an open transaction, so the checks are
        // switched off here, before BeginTransaction. Table rebuilds can then run without tripping
        // over references, and the check at the end catches any broken reference instead.
        if (sqlite) Execute(connection, null, "PRAGMA foreign_keys = OFF");
        DbTransaction? transaction = ddl.Transactional ? connection.BeginTransaction() : null;
        int ran = 0;
        Step? current = null;
        try
        {
            // Lookups run on the migration's own transaction, so a step sees changes made by
            // earlier steps that are not yet committed.
            Lookup lookup = new((sql, parameters) => Query(connection, transaction, sql, parameters));
            foreach (Step step in steps)
            {
                current = step;
                Schema before = schema.Clone();
                Apply(schema, file, step);
                if (step is RunStep code)
                {
                    RunCode(code, connection, transaction);
                }
                foreach (string sql in step.Sql(ddl, before, schema, lookup))
                {
                    Execute(connection, transaction, sql);
                }
                ran++;
            }
            current = null;

            // With the checks off, SQLite does not stop rows that point at nothing. Any row
            // foreign_key_check reports throws before the commit, so the catch rolls everything
            // back.
            if (sqlite)
            {
                List<Dictionary<string, object>> violations = Query(connection, transaction, "PRAGMA foreign_key_check");
                if (violations.Count > 0)
                {
                    Dictionary<string, object> first = violations[0];
                    throw new KScriptException("rows of " + first["table"] + " point to rows of " + first["parent"] + " that aren't there", "ForeignKeyViolation");
                }
            }

            // The log row is written in the same transaction as the steps, so the migration and
            // its record are kept together or lost together.
            record(transaction);
            transaction?.Commit();
        }
        catch (Exception e) when (e is KScriptException or DbException)
        {
            transaction?.Rollback();
            string message = e is DbException db ? Database.Dialect.Translate(db, null)?.Message ?? db.Message : e.Message;
            string where = current != null ? " at '" + current.Describe() + "'" : string.Empty;
            // Without a transaction, the steps that finished stay in the database. The message
            // counts them, for example "2 of its 5 steps ran before that". When the first step
            // fails, ran is 0 and nothing changed.
            string kept = ddl.Transactional || ran == 0
                ? " Nothing it did was kept."
                : $" {ran} of its {steps.Count} steps ran before that, and stay: {Database.Dialect.Name} can't undo changes to tables.";
            throw new KScriptException("The migration " + file.Name + " failed" + where + ": " + message.TrimEnd('.') + "." + kept, "Migration", e) { File = file.Path };
        }
        finally
        {
            transaction?.Dispose();
            // This runs after the transaction is disposed and also when the migration fails, so
            // the connection never stays with foreign keys off.
            if (sqlite) Execute(connection, null, "PRAGMA foreign_keys = ON");
        }

        // This is reached only when the migration succeeds and is not a pretend run, because
        // pretending returns early.
        Done?.Invoke(file, DateTime.UtcNow - started);
    }

    /// <summary>Runs a run step's code, on the migration's connection and transaction when there is one.</summary>
    private void RunCode(RunStep code, DbConnection connection, DbTransaction? transaction)
    {
        // The key is set only while the code runs and is removed in finally, even when the code
        // throws.
        lock (host.Items) host.Items[RunningKey] = true;
        try
        {
            // With no transaction, nothing is lent and using gets null, which C# allows.
            using (transaction == null ? null : Database.Lend(code.Interpreter, connection, transaction))
            {
                code.Execute();
            }
        }
        finally
        {
            lock (host.Items) host.Items.Remove(RunningKey);
        }
    }

    /// <summary>Applies one step of a migration to a schema, with a location when it fails.</summary>
    private static void Apply(Schema schema, MigrationFile file, Step step)
    {
        try
        {
            step.Apply(schema);
        }
        catch (KScriptException e) when (e.File == null)
        {
            throw new KScriptException(file.Name + ": " + e.Message, e.Type, e) { File = file.Path };
        }
    }

    /// <summary>Drops every table in the database. Returns the tables; while pretending, drops nothing.</summary>
    public List<string> DropAll(bool pretend = false) =>
        Connected((connection, _) =>
        {
            List<string> tables = Query(connection, null, Database.Dialect.TablesQuery)
                .Select(r => global::KScript.Runtime.Values.ToStr(r.Values.First()))
                .ToList();
            // The log table is in this list too, so a real run also forgets every migration that
            // has run.
            if (pretend) return tables;

            switch (Database.Dialect)
            {
                case SqliteDialect:
                    Execute(connection, null, "PRAGMA foreign_keys = OFF");
                    foreach (string table in tables) Execute(connection, null, "DROP TABLE " + Q(table));
                    Execute(connection, null, "PRAGMA foreign_keys = ON");
                    break;
                case PostgresDialect:
                    // CASCADE also removes objects that depend on the table, so the order of
                    // tables does not matter here.
                    foreach (string table in tables) Execute(connection, null, "DROP TABLE IF EXISTS " + Q(table) + " CASCADE");
                    break;
                default:
                    // MySQL would refuse to drop a table that others reference, so checks are
                    // turned off for the loop. They are turned back on only if every drop
                    // succeeds.
                    Execute(connection, null, "SET FOREIGN_KEY_CHECKS = 0");
                    foreach (string table in tables) Execute(connection, null, "DROP TABLE " + Q(table));
                    Execute(connection, null, "SET FOREIGN_KEY_CHECKS = 1");
                    break;
            }
            return tables;
        });

    /// <summary>The tables the models want, and the queue's and sessions' tables (kscript publish queue and sessions) as
    /// <paramref name="current"/> has them: those are KScript's own, so db diff neither drops nor changes them.</summary>
    public Schema Wanted(Schema current, IEnumerable<ModelInfo> models)
    {
        Schema wanted = Schema.FromModels(models);
        var kept = (Project?.Queue ?? new QueueSettings()).Connections.Values
            .SelectMany(c => new[] { c.JobsTable, c.FailedTable, c.LocksTable, c.BatchesTable }).Append(AuthSettings.SessionsTable);
        foreach (TableSpec table in current.Tables.Where(t => kept.Contains(t.Name) && wanted.Table(t.Name) == null))
            wanted.Add(table.Clone());
        return wanted;
    }

    /// <summary>The models declared by the model scripts that use the default connection, by name.</summary>
    public List<ModelInfo> Models()
    {
        Interpreter interpreter = NewInterpreter();
        foreach (string path in ModelScripts())
        {
            Module module = interpreter.Load(path);
            try
            {
                interpreter.RunModule(module);
            }
            catch (KScriptException e)
            {
                throw Interpreter.WithLocation(e, module);
            }
        }
        // Models that name their own connection are left out. Sorting by name keeps the generated
        // tables in a stable order.
        return ModelInfo.DeclaredBy(interpreter)
            .Where(m => m.Connection == null)
            .OrderBy(m => m.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The seeder scripts — all of them, or the one with the given name.</summary>
    public List<string> Seeders(string? name = null)
    {
        List<string> scripts = Scripts(SeedersFolder);
        if (name == null) return scripts;

        string? found = ProjectConfig.ModelFileFor(scripts, name);
        if (found != null) return [found];

        // The suggestion is chosen from script names, not from file paths.
        string? closest = Spelling.Closest(name, scripts.Select(ProjectConfig.ScriptName));
        throw new KScriptException("There is no seeder called " + name + " in " + Relative(SeedersFolder) + "."
            + (closest != null ? " Did you mean " + closest + "?" : scripts.Count == 0 ? " Make one with kscript make seeder " + name + "." : string.Empty), "Migration");
    }

    private string Q(string name) => Database.Dialect.Quote(name);

    private string P(int n) => Database.Dialect.Parameter(n);

    internal string Relative(string path) => Path.GetRelativePath(Directory, path).Replace('\\', '/');

    /// <summary>Does some work on a new connection, turning the database's errors into KScript ones.</summary>
    private T Connected<T>(Func<DbConnection, DbTransaction?, T> work)
    {
        using DbConnection connection = Database.OpenConnection();
        try
        {
            return work(connection, null);
        }
        catch (DbException e)
        {
            // Translate may return nothing, and then the provider's own message is used.
            throw Database.Dialect.Translate(e, null) ?? new KScriptException(e.Message, "Query", e);
        }
    }

    private static DbCommand Command(DbConnection connection, DbTransaction? transaction, string sql, object?[] parameters)
    {
        DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        for (int i = 0; i < parameters.Length; i++)
        {
            DbParameter parameter = command.CreateParameter();
            // Values bind by position as @p1, @p2 and so on, and a null value is sent as DBNull.
            parameter.ParameterName = "@p" + (i + 1).ToString(CultureInfo.InvariantCulture);
            parameter.Value = parameters[i] ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        // The statement is logged before it runs, so statements that fail are logged too.
        global::KScript.Data.Database.Log?.Add(new SqlStatement(sql, parameters));
        return command;
    }

    private static void Execute(DbConnection connection, DbTransaction? transaction, string sql, params object?[] parameters)
    {
        using DbCommand command = Command(connection, transaction, sql, parameters);
        command.ExecuteNonQuery();
    }

    private static List<Dictionary<string, object>> Query(DbConnection connection, DbTransaction? transaction, string sql, params object?[] parameters)
    {
        using DbCommand command = Command(connection, transaction, sql, parameters);
        using DbDataReader reader = command.ExecuteReader();
        return global::KScript.Data.Database.ReadAll(reader);
    }
}
