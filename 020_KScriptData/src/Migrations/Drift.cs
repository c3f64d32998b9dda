using System.IO;
using System.Collections.Concurrent;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Data.Migrations;

public static class Drift
{
    /// <summary>
    /// One entry per project directory, holding the input key it was worked out from. A new key
    /// replaces the old entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Key, Found Found)> Cache = new(StringComparer.Ordinal);
    private static readonly IReadOnlyDictionary<string, string> None = new Dictionary<string, string>();

    private static readonly Found Nothing = new(
        None,
        new Dictionary<(string Table, string Column), ModelColumn>(),
        new Dictionary<(string Table, string Column), string>());

    private sealed record Found(
        IReadOnlyDictionary<string, string> Models,
        IReadOnlyDictionary<(string Table, string Column), ModelColumn> Columns,
        IReadOnlyDictionary<(string Table, string Column), string> LastWriters);

    // Which models' tables the scripts have drifted from, and what the first thing to show for it is.
    public static IReadOnlyDictionary<string, string> Of(string? folder)
        => Read(folder).Models;

    // The model's definition of one column: its field's type, the type word for its kind, and for an
    // enum column its list of words.
    public static ModelColumn? ModelColumnFor(string? folder, string table, string column)
        => Read(folder).Columns.GetValueOrDefault((table, column));

    // Whether a model with this table name is part of the project at all.
    public static bool HasModelTable(string? folder, string table)
        => Read(folder).Columns.Keys.Any(k => k.Table == table);

    // The script a column was last added or changed by, or the script that failed to run when the
    // scripts broke off before the end; `null` where there is none.
    public static string? LastWriterOf(string? folder, string table, string column)
        => Read(folder).LastWriters.GetValueOrDefault((table, column));

    /// <summary>
    /// No project, a project file that fails to load, or no migration scripts all give the empty
    /// answer.
    /// </summary>
    private static Found Read(string? folder)
    {
        ProjectConfig? project;

        try
        {
            project = ProjectConfig.FindAndLoad(folder);
        }
        catch (ProjectConfigException)
        {
            return Nothing;
        }

        if (project?.FilePath == null)
        {
            return Nothing;
        }

        // The host writes into a StringWriter, so any script output stays out of sight.
        var host = KScriptHost.ForText(new StringWriter(), null);
        var migrator = new Migrator(project.Directory, host, project);
        var scripts = Migrator.Scripts(migrator.MigrationsFolder);

        if (scripts.Count == 0)
        {
            return Nothing;
        }

        // Everything this answers off - the migration scripts, the model scripts it reads the models
        // from, and the project file it has to run inside - keyed by path and modified date, so
        // editing the project file (a new `ConnectionString`) is as much a change as one of its
        // scripts. That's still just a `stat` per input; it doesn't run a single script.
        var inputs = scripts.Concat(migrator.ModelScripts()).Append(project.FilePath).ToList();
        // Each line is "path|ticks", with ticks written in the invariant culture so the key does
        // not change with the locale.
        var key = string.Join("\n", inputs.Select(f => f + "|" + File.GetLastWriteTimeUtc(f).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        if (Cache.TryGetValue(project.Directory, out var cached) && cached.Key == key)
        {
            return cached.Found;
        }

        Found result;

        try
        {
            result = Find(migrator);
        }
        catch (KScriptException)
        {
            // The answer isn't known, so nothing's flagged.
            result = Nothing;
        }

        // A failed answer is cached too, so it is not tried again until an input changes.
        Cache[project.Directory] = (key, result);

        return result;
    }

    private static Found Find(Migrator migrator)
    {
        var database = new Schema();
        var lastWriters = new Dictionary<(string Table, string Column), string>();
        string? broken = null;

        var interpreter = migrator.NewInterpreter();

        foreach (var script in Migrator.Scripts(migrator.MigrationsFolder))
        {
            // A snapshot of the columns before the script runs, to tell which columns it added or
            // changed.
            var before = database.Tables
                .SelectMany(t => t.Columns.Select(c => (t.Name, c)))
                .ToDictionary(x => (x.Name, x.c.Name), x => x.c);

            try
            {
                Migrator.Apply(database, new MigrationFile { Name = ProjectConfig.ScriptName(script), Path = script, Plan = migrator.Read(interpreter, script) });
            }
            catch (KScriptException)
            {
                // Nothing is known from this script on, so every model column is dated to it and no
                // drift is reported.
                broken = script;
                // The scripts after this one are not run. The columns the model uses are all dated
                // to this script below.
                break;
            }

            foreach (var table in database.Tables)
            {
                foreach (var column in table.Columns)
                {
                    // A column that is the same instance as before was not touched. A dropped
                    // column keeps whatever writer it had.
                    if (!before.TryGetValue((table.Name, column.Name), out var previous) || (!ReferenceEquals(previous, column) && !previous.SameAs(column)))
                    {
                        lastWriters[(table.Name, column.Name)] = script;
                    }
                }
            }
        }

        var models = migrator.Models();
        var wanted = Schema.FromModels(models);
        var drifted = new Dictionary<string, string>(StringComparer.Ordinal);
        var columns = new Dictionary<(string Table, string Column), ModelColumn>();

        foreach (var model in models)
        {
            foreach (var column in model.Columns)
            {
                // An enum column without words gets an empty list; any other kind gets null.
                var words = column.Kind == ColumnKind.Enum ? column.Words ?? Array.Empty<string>() : null;
                // The trailing "?" is trimmed, so a nullable field's type reads like the plain
                // one. A column with no field has no type.
                columns[(model.Table, column.Name)] = new ModelColumn(model.Name + "." + column.Name, column.Field?.Type.ToString().TrimEnd('?'), TypeWordOf(column.Kind), words);
                if (broken != null)
                {
                    lastWriters[(model.Table, column.Name)] = broken;
                }
            }

            // Each model is compared with its own table only, so a table missing from the database
            // shows up as a create.
            if (broken == null)
            {
                var current = new Schema();
                var inTable = database.Table(model.Table);

                if (inTable != null)
                {
                    current.Add(inTable.Clone());
                }

                var expected = new Schema();
                expected.Add(wanted.Table(model.Table)!.Clone());
                var steps = Differ.Diff(current, expected);

                if (steps.Count > 0)
                {
                    var first = steps[0].Describe();
                    // With 3 steps this reads "first, and 2 more changes"; with 2 steps it reads
                    // "first, and 1 more change".
                    drifted[model.Name] = steps.Count == 1
                        ? first
                        : $"{first}, and {steps.Count - 1} more change{(steps.Count == 2 ? string.Empty : "s")}";
                }
            }
        }

        return new Found(drifted, columns, lastWriters);
    }

    private static string? TypeWordOf(ColumnKind kind)
        => ColumnSpec.TypeWords.FirstOrDefault(t => t.Kind == kind).Word;
}

