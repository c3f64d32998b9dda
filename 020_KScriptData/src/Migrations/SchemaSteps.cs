using System;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Data.Migrations;

/// <summary>What a column that points somewhere looks like once that somewhere is there: where it points and how a row
/// that loses its target behaves.</summary>
internal static class References
{
    public static ColumnSpec Resolve(Schema schema, TableSpec table, ColumnSpec c)
    {
        if (c.References == null)
            return c;
        // A column pointing at its own table is checked against the table in hand, which may have
        // columns the schema's copy lacks.
        TableSpec? target = c.References == table.Name ? table : schema.Table(c.References);
        if (target == null)
            throw new Runtime.KScriptException($"{table.Name}.{c.Name} points to {c.References}, but there is no table called {c.References} by then. Create it first.", "Migration");
        // Without references_column it points to the target's key when that key is one column.
        string? points = c.ReferencesColumn ?? (target.Columns.Count(x => x.IsKey) == 1 ? target.Columns.First(x => x.IsKey).Name : null);
        if (points == null)
            throw new Runtime.KScriptException($"{table.Name}.{c.Name} points to {c.References}, which has no key of one column. Say which column with references_column.", "Migration");
        if (target.Column(points) == null)
            throw NoColumn(target, points, $"point {table.Name}.{c.Name} to it");
        // The target has to be the key or have a one-column unique index, so each row matches at
        // most one target row.
        if (!target.Column(points)!.IsKey && target.IndexOf(new[] { points }, true) == null)
            throw new Runtime.KScriptException(
                $"{table.Name}.{c.Name} points to {target.Name}.{points}, which isn't the table's key or unique, so a row could match more than one. " +
                $"Give it a unique index first: AddIndex(table: {target.Name}, columns: [{points}], unique).", "Migration");
        // On delete defaults to "set null" for an optional column and "cascade" otherwise. The
        // constraint name comes from Dialect unless it is already set.
        return new ColumnSpec
        {
            Name = c.Name, Kind = c.Kind, Nullable = c.Nullable, Length = c.Length, Words = c.Words, IsKey = c.IsKey, AutoIncrement = c.AutoIncrement,
            Default = c.Default, References = target.Name, ReferencesColumn = points,
            OnDelete = c.OnDelete ?? (c.Nullable ? "set null" : "cascade"),
            ForeignKeyName = c.ForeignKeyName ?? Dialect.ForeignKeyName(table.Name, c.Name)
        };
    }

    /// <summary>A file and the schema it is making disagreeing about a column's name.</summary>
    public static Runtime.KScriptException NoColumn(TableSpec t, string name, string doing)
    {
        // The closest column name is offered when one is found; otherwise the message ends after
        // the missing name.
        string? near = Syntax.Text.Spelling.Closest(name, t.Columns.Select(c => c.Name));
        return new Runtime.KScriptException($"Can't {doing}: {t.Name} has no column called {name}." + (near != null ? " Did you mean " + near + "?" : string.Empty), "Migration");
    }
}

/// <summary>The checks an added index has to pass.</summary>
internal static class Indexes
{
    public static void Check(TableSpec t, IReadOnlyList<string> columns)
    {
        // An empty column list is rejected before any column names are checked.
        if (columns.Count == 0)
            throw new Runtime.KScriptException($"An index of {t.Name} needs its columns: columns: [a, b].", "Migration");
        foreach (string c in columns)
            if (t.Column(c) == null)
                throw References.NoColumn(t, c, "index it");
    }
}
