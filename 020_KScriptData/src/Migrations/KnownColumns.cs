using System.Collections.Concurrent;
using System.Globalization;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Data.Migrations;

// Reads the on-disk migrations' model without a database -- replays the migrations' up steps over an
// empty schema, and reads the table descriptions off the project's models, so the compile-time
// analysis sees what the migrations define. Asked per document via Before.
public static class KnownColumns
{
    // Per project and document: a key made of the inputs' paths and write times, and the tables they gave.
    private static readonly ConcurrentDictionary<string, (string Key, KnownTables Tables)> Cache = new(StringComparer.Ordinal);
    private static readonly KnownTables None = new(new Dictionary<string, IReadOnlyList<KnownColumn>>(), true);

    public static KnownTables Before(string file)
    {
        ProjectConfig? config;
        try
        {
            config = ProjectConfig.FindAndLoad(Path.GetDirectoryName(Path.GetFullPath(file)));
        }
        catch (ProjectConfigException)
        {
            // Without a readable project there is nothing to replay; None is empty but marked
            // complete.
            return None;
        }
        if (config?.FilePath == null)
            return None;

        // Script output goes to a writer nothing reads.
        var migrator = new Migrator(config.Directory, KScriptHost.ForText(new StringWriter(), null), config);
        var full = Path.GetFullPath(file);
        var self = ProjectConfig.ScriptName(full);
        // InFolder adds a separator before the ordinal prefix test, so a sibling folder whose name
        // merely starts with the migrations folder's name doesn't count.
        var isMigration = InFolder(full, migrator.MigrationsFolder);
        // The migrations the document sees: all but itself, and when it is a migration, only the earlier ones.
        var migrations = Migrator.Scripts(migrator.MigrationsFolder)
            .Where(path => !string.Equals(Path.GetFullPath(path), full, StringComparison.Ordinal)
                && (!isMigration || string.CompareOrdinal(ProjectConfig.ScriptName(path), self) < 0))
            .ToList();
        var models = migrator.ModelScripts();
        // Each input adds its path and write time in ticks, so editing, adding or removing any
        // migration, model or the config file changes the key and forces a rebuild.
        var key = string.Join("\n", migrations.Concat(models).Append(config.FilePath)
            .Select(f => f + "|" + File.GetLastWriteTimeUtc(f).Ticks.ToString(CultureInfo.InvariantCulture)));
        // One entry per project and script name; a rebuilt result replaces the old one rather than
        // adding to the cache.
        var cacheKey = config.Directory + "|" + self;
        if (Cache.TryGetValue(cacheKey, out var cached) && cached.Key == key)
            return cached.Tables;

        var schema = new Schema();
        var complete = true;
        var interpreter = migrator.NewInterpreter();
        foreach (var path in migrations)
        {
            try
            {
                Migrator.Apply(schema, new MigrationFile { Name = ProjectConfig.ScriptName(path), Path = path, Plan = migrator.Read(interpreter, path) });
            }
            catch (KScriptException)
            {
                // Later migrations build on this one, so replay stops here; tables from the
                // earlier ones are kept and the result is marked incomplete.
                complete = false;
                break;
            }
        }

        var tables = schema.Tables.ToDictionary(t => t.Name, t => Columns(t), StringComparer.Ordinal);
        // Taken before model tables are merged in, so it lists only the tables the migrations
        // define.
        var migrated = new HashSet<string>(tables.Keys, StringComparer.Ordinal);
        var indexes = schema.Tables.ToDictionary(
            t => t.Name,
            t => (IReadOnlyList<KnownIndex>)t.Indexes.Select(i => new KnownIndex(i.Columns, i.Unique)).ToList(),
            StringComparer.Ordinal);
        var modelTables = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var infos = migrator.Models();
            foreach (var model in infos)
                modelTables[model.Name] = model.Table;
            // A migrated table's columns win; models only fill in tables the migrations never
            // create.
            foreach (var table in Schema.FromModels(infos).Tables.Where(t => !tables.ContainsKey(t.Name)))
                tables[table.Name] = Columns(table);
        }
        catch (KScriptException)
        {
            // Models mapped before the failure stay in modelTables.
            complete = false;
        }

        var known = new KnownTables(tables, complete) { ModelTables = modelTables, Migrated = migrated, Indexes = indexes };
        Cache[cacheKey] = (key, known);
        return known;
    }

    private static IReadOnlyList<KnownColumn> Columns(TableSpec table) =>
        table.Columns.Select(c => new KnownColumn(c.Name, c.TypeWord)).ToList();

    private static bool InFolder(string file, string folder) =>
        file.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
}

public sealed record KnownColumn(string Name, string Type);

// What a document can know at analysis time: each migrated table, keyed by name, with its columns,
// the tables the migrations define, the tables the models map, and the table-level indexes the
// migrations declare. Complete is false when a migration or the models couldn't be read, so some
// columns and tables may be missing.
public sealed record KnownTables(IReadOnlyDictionary<string, IReadOnlyList<KnownColumn>> Tables, bool Complete)
{
    // Model name -> the table it maps.
    public IReadOnlyDictionary<string, string> ModelTables { get; init; } = new Dictionary<string, string>();

    // The tables the migrations define.
    public IReadOnlySet<string> Migrated { get; init; } = new HashSet<string>();

    // Per migrated table: its table-level indexes.
    public IReadOnlyDictionary<string, IReadOnlyList<KnownIndex>> Indexes { get; init; } = new Dictionary<string, IReadOnlyList<KnownIndex>>();
}

// One table-level index: its columns, and whether it's unique.
public sealed record KnownIndex(IReadOnlyList<string> Columns, bool Unique);
