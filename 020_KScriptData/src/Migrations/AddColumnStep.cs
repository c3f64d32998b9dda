/*
 * A migration step that adds one column to an existing table. Apply checks the change and records
 * it in the schema model, Sql asks the DDL generator for statements from the schemas before and
 * after, Reverse drops the same column, and Write prints the step as an AddField call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Data.Migrations;

/// <summary>Adds a column to a table that has no column of that name.</summary>
internal sealed class AddColumnStep : Step
{
    public AddColumnStep(string table, ColumnSpec column) { Table = table; Column = column; }
    public string Table { get; }
    public ColumnSpec Column { get; }

    public override string Describe() => "add field " + Table + "." + Column.Name;

    /// <summary>
    /// Public message for a name clash, pointing to ChangeField as the way to alter a column that
    /// is already there.
    /// </summary>
    public static string HasColumn(string table, string column) => $"Can't add {column} to {table}: it has that column already. Change it with ChangeField.";

    public override void Apply(Schema schema)
    {
        // Works on a clone and swaps it in only after every check passes, so a step that throws
        // leaves the schema as it was.
        TableSpec table = schema.Need(Table, "add the column " + Column.Name).Clone();
        if (table.Column(Column.Name) != null)
            throw new Runtime.KScriptException(HasColumn(Table, Column.Name), "Migration");
        // Key and auto-increment columns are refused here because a table's key is only set when
        // the table is created.
        if (Column.IsKey || Column.AutoIncrement)
            throw new Runtime.KScriptException($"Can't add the key {Column.Name} to {Table}: a table's key is made with it.", "Migration");
        // Resolve fills in the target column, the delete rule and the constraint name before the
        // column is stored.
        table.Columns.Add(References.Resolve(schema, table, Column));
        schema.Replace(Table, table);
    }

    public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup) =>
        ddl.AddColumn(before.Table(Table), after.Table(Table), after.Table(Table).Column(Column.Name)!);

    public override IEnumerable<Step> Reverse(Schema before) => new Step[] { new DropColumnStep(Table, Column.Name) };

    public override void Write(MigrationWriter w) => w.Line(MigrationWriter.Call("AddField",
        new[] { ("table", MigrationWriter.Name(Table)) }.Concat(MigrationWriter.Column(Column)).ToArray()));
}
