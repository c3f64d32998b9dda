/*
 * Migration steps for columns and indexes: dropping, renaming and changing a column, and adding or
 * dropping an index. Each Apply clones the named table, checks the change against the schema
 * model, edits the clone and puts it back with Replace. Sql then builds statements from the
 * schemas before and after the step, Reverse builds the undoing steps from the before schema, and
 * Write prints the step as a migration.kscript call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Data.Migrations;

/// <summary>Drops a column from a table, together with the indexes on it.</summary>
internal sealed class DropColumnStep : Step
{
    public DropColumnStep(string table, string name) { Table = table; Name = name; }
    public string Table { get; }
    public string Name { get; }

    public override string Describe() => "drop field " + Table + "." + Name;

    public override void Apply(Schema schema)
    {
        TableSpec table = schema.Need(Table, "drop the column " + Name).Clone();
        // A missing column fails with a message that suggests the closest existing name.
        ColumnSpec column = table.Column(Name) ?? throw References.NoColumn(table, Name, "drop the column " + Name);
        // A column counts as key either by its own flag or by being listed in the table's Key.
        if (column.IsKey || (table.Key?.Contains(Name) ?? false))
            throw new Runtime.KScriptException($"Can't drop {Table}.{Name}: it is the table's key.", "Migration");
        // Any column in any table, this one included, that points at this column blocks the drop.
        foreach (TableSpec other in schema.Tables)
        {
            ColumnSpec? points = other.Columns.FirstOrDefault(o => o.References == Table && o.ReferencesColumn == Name);
            if (points != null)
                throw new Runtime.KScriptException($"Can't drop {Table}.{Name}: {other.Name}.{points.Name} points to it.", "Migration");
        }
        table.Columns.Remove(column);
        // Every index that includes the column goes with it, even one that also covers other
        // columns.
        table.Indexes.RemoveAll(i => i.Columns.Contains(Name));
        schema.Replace(Table, table);
    }

    public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup) =>
        ddl.DropColumn(before.Table(Table), after.Table(Table), before.Table(Table).Column(Name)!);

    /// <summary>Dropping a column loses the data in it, so it can only be undone by one that was there before: added back
    /// empty, so a required one with no default comes back optional (the rows have nothing to fill it with).</summary>
    public override IEnumerable<Step>? Reverse(Schema before)
    {
        // The column and its indexes are read from the schema as it stood before the drop.
        TableSpec table = before.Need(Table, "undo dropping " + Table + "." + Name);
        ColumnSpec column = table.Column(Name) ?? throw References.NoColumn(table, Name, "undo dropping " + Name);
        // A column that has a Default comes back unchanged, required or not.
        yield return new AddColumnStep(Table, column.Default == null ? column.With(nullable: true) : column);
        // Each index that covered the column is added back with its full column list and
        // uniqueness; AddIndexStep gives it its name again.
        foreach (TableIndex index in table.Indexes.Where(i => i.Columns.Contains(Name)))
            yield return new AddIndexStep(Table, index.Columns, index.Unique);
    }

    public override void Write(MigrationWriter w) => w.Line(MigrationWriter.Call("DropField",
        ("table", MigrationWriter.Name(Table)), ("name", MigrationWriter.Name(Name))));
}

/// <summary>
/// Renames a column and carries the new name into the table's indexes, its Key list and every
/// column in any table that points at it.
/// </summary>
internal sealed class RenameColumnStep : Step
{
    public RenameColumnStep(string table, string from, string to) { Table = table; From = from; To = to; }
    public string Table { get; }
    public string From { get; }
    public string To { get; }

    public override string Describe() => $"rename field {Table}.{From} to {To}";

    public override void Apply(Schema schema)
    {
        TableSpec table = schema.Need(Table, "rename the column " + From).Clone();
        ColumnSpec column = table.Column(From) ?? throw References.NoColumn(table, From, "rename the column " + From);
        if (table.Column(To) != null)
            throw new Runtime.KScriptException($"Can't rename {Table}.{From} to {To}: there is a column called {To} already.", "Migration");
        // Writing into the same slot keeps the column's position in the table.
        table.Columns[table.Columns.IndexOf(column)] = column.With(To, null);
        for (int i = 0; i < table.Indexes.Count; i++)
        {
            TableIndex index = table.Indexes[i];
            if (index.Columns.Contains(From))
                table.Indexes[i] = index with { Columns = index.Columns.Select(n => n == From ? To : n).ToList() };
        }
        if (table.Key != null)
            table.Key = table.Key.Select(n => n == From ? To : n).ToList();
        // Replace runs before the loop over all tables, so the loop also sees this table's renamed
        // copy and updates its own references to the column.
        schema.Replace(Table, table);
        foreach (TableSpec other in schema.Tables)
            for (int i = 0; i < other.Columns.Count; i++)
            {
                ColumnSpec on = other.Columns[i];
                if (on.References == Table && on.ReferencesColumn == From)
                    other.Columns[i] = RenameTableStep.Retarget(on, Table, To);
            }
    }

    public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup) => ddl.RenameColumn(before.Table(Table), From, To);

    public override IEnumerable<Step> Reverse(Schema before) => new Step[] { new RenameColumnStep(Table, To, From) };

    public override void Write(MigrationWriter w) => w.Line(MigrationWriter.Call("RenameField",
        ("table", MigrationWriter.Name(Table)), ("from", MigrationWriter.Name(From)), ("to", MigrationWriter.Name(To))));
}

/// <summary>
/// Replaces a column's definition with a new one of the same name; whether it is the key or
/// auto-increments must not change.
/// </summary>
internal sealed class ChangeColumnStep : Step
{
    public ChangeColumnStep(string table, ColumnSpec column) { Table = table; Column = column; }
    public string Table { get; }
    public ColumnSpec Column { get; }

    public override string Describe() => "change field " + Table + "." + Column.Name;

    public override void Apply(Schema schema)
    {
        TableSpec table = schema.Need(Table, "change the column " + Column.Name).Clone();
        ColumnSpec from = table.Column(Column.Name) ?? throw References.NoColumn(table, Column.Name, "change the column " + Column.Name);
        if (Column.IsKey != from.IsKey || Column.AutoIncrement != from.AutoIncrement)
            throw new Runtime.KScriptException($"Can't change whether {Table}.{Column.Name} is the key. Make a new table instead.", "Migration");
        // The constraint's name is baked into the database, so a field that points somewhere keeps the one it has.
        ColumnSpec column = References.Resolve(schema, table, Column);
        if (column.References != null && from.ForeignKeyName != null)
            column = column.With(null, from.ForeignKeyName);
        // Swapped in place so the column keeps its position.
        table.Columns[table.Columns.IndexOf(from)] = column;
        schema.Replace(Table, table);
    }

    public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup) =>
        ddl.ChangeColumn(before.Table(Table), after.Table(Table), before.Table(Table).Column(Column.Name)!,
            after.Table(Table).Column(Column.Name)!, lookup);

    public override IEnumerable<Step>? Reverse(Schema before)
    {
        // The undo is a ChangeField back to the column exactly as the before schema held it.
        TableSpec table = before.Need(Table, "undo changing " + Table + "." + Column.Name);
        return new Step[] { new ChangeColumnStep(Table, table.Column(Column.Name) ?? throw References.NoColumn(table, Column.Name, "undo the change")) };
    }

    public override void Write(MigrationWriter w) => w.Line(MigrationWriter.Call("ChangeField",
        new[] { ("table", MigrationWriter.Name(Table)) }.Concat(MigrationWriter.Column(Column)).ToArray()));
}

/// <summary>
/// Adds an index on the given columns, unique or not, named by Dialect.IndexName from the table,
/// the columns and the uniqueness.
/// </summary>
internal sealed class AddIndexStep : Step
{
    public AddIndexStep(string table, IReadOnlyList<string> columns, bool unique) { Table = table; Columns = columns; Unique = unique; }
    public string Table { get; }
    public IReadOnlyList<string> Columns { get; }
    public bool Unique { get; }

    public override string Describe() => $"add {(Unique ? "unique " : string.Empty)}index on {Table} ({string.Join(", ", Columns)})";

    public override void Apply(Schema schema)
    {
        TableSpec table = schema.Need(Table, "add the index").Clone();
        // Check rejects an empty column list and any column the table doesn't have.
        Indexes.Check(table, Columns);
        // An existing index is looked up by both its columns and its uniqueness.
        if (table.IndexOf(Columns, Unique) != null)
            throw new Runtime.KScriptException($"{Table} has that index already: ({string.Join(", ", Columns)}).", "Migration");
        // ToList copies the columns, so the stored index doesn't share the caller's list.
        table.Indexes.Add(new TableIndex(Dialect.IndexName(Table, Columns, Unique), Columns.ToList(), Unique));
        schema.Replace(Table, table);
    }

    public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup) =>
        ddl.AddIndex(after.Table(Table), after.Table(Table).IndexOf(Columns, Unique)!);

    public override IEnumerable<Step> Reverse(Schema before) => new Step[] { new DropIndexStep(Table, Columns, Unique) };

    /// <summary>
    /// The name is left null because IndexArgs writes only the table, the columns and the unique
    /// flag.
    /// </summary>
    public override void Write(MigrationWriter w) => w.Line(MigrationWriter.Call("AddIndex",
        MigrationWriter.IndexArgs(Table, new TableIndex(null, Columns, Unique))));
}

/// <summary>
/// Drops the index found by its columns and uniqueness; no name is ever given.
/// </summary>
internal sealed class DropIndexStep : Step
{
    public DropIndexStep(string table, IReadOnlyList<string> columns, bool unique) { Table = table; Columns = columns; Unique = unique; }
    public string Table { get; }
    public IReadOnlyList<string> Columns { get; }
    public bool Unique { get; }

    public override string Describe() => $"drop {(Unique ? "unique " : string.Empty)}index on {Table} ({string.Join(", ", Columns)})";

    public static string NoIndex(string table, IReadOnlyList<string> columns, bool unique) =>
        $"{table} has no {(unique ? "unique " : string.Empty)}index on ({string.Join(", ", columns)}) to drop.";

    public override void Apply(Schema schema)
    {
        TableSpec table = schema.Need(Table, "drop the index").Clone();
        TableIndex index = table.IndexOf(Columns, Unique) ?? throw new Runtime.KScriptException(NoIndex(Table, Columns, Unique), "Migration");
        table.Indexes.Remove(index);
        schema.Replace(Table, table);
    }

    public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup) =>
        ddl.DropIndex(before.Table(Table), before.Table(Table).IndexOf(Columns, Unique)!);

    public override IEnumerable<Step> Reverse(Schema before) => new Step[] { new AddIndexStep(Table, Columns, Unique) };

    public override void Write(MigrationWriter w) => w.Line(MigrationWriter.Call("DropIndex",
        MigrationWriter.IndexArgs(Table, new TableIndex(null, Columns, Unique))));
}
