
namespace KScript.Data.Migrations;

/// <summary>Turns a schema change into the statements that make it, one dialect at a time.</summary>
///
/// <remarks>The three dialects disagree about what an <c>ALTER</c> may do: SQLite cannot change a column's definition in
/// place, so a change there is a rebuild of the whole table; PostgreSQL changes a type, a default and a null declaration
/// each by its own statement; MySQL can do almost everything but its schema changes are not transactional.</remarks>
internal abstract class Ddl {
	protected Ddl(Dialect dialect) { D = dialect; }

	protected Dialect D { get; }

	/// <summary>The DDL for the dialect in use. By type, not by name, because a custom dialect may be anything.</summary>
	public static Ddl For(Dialect dialect) => dialect switch {
		SqliteDialect => new SqliteDdl(dialect),
		PostgresDialect => new PostgresDdl(dialect),
		_ => new MySqlDdl(dialect),
	};

	/// <summary>Whether the engine honours a transaction around a schema change, so a change either happens whole or not
	/// at all.</summary>
	public virtual bool Transactional => true;

	protected string Q(string name) => D.Quote(name);

	/// <summary>Whatever a statement needs before it will run, where an engine has such a thing.</summary>
	protected virtual IEnumerable<string> Prepare(IEnumerable<ColumnSpec> columns) => [];

	/// <summary>A column's definition, told whether the column is indexed.</summary>
	protected string Definition(TableSpec t, ColumnSpec c) => D.ColumnDefinition(c.ToColumn(), t.Indexed(c.Name));

	/// <summary>The column definitions and the table's own keys, in the order the engines read them.</summary>
	protected List<string> Lines(TableSpec t) {
		// The indexed flag can change the type a column is given, so it is passed per column.
		// Column lines come first, then the primary key, then the foreign keys.
		var lines = t.Columns.Select(c => D.ColumnDefinition(c.ToColumn(), t.Indexed(c.Name))).ToList();
		// A null Key produces no table-level primary key line.
		if (t.Key != null) lines.Add("PRIMARY KEY (" + string.Join(", ", t.Key.Select(Q)) + ")");
		lines.AddRange(t.Columns.Where(c => c.HasForeignKey).Select(ForeignKey));
		return lines;
	}

	/// <summary>The foreign-key constraint for one column, named so that dropping that link takes the constraint with it.</summary>
	protected string ForeignKey(ColumnSpec c)
		=> $"CONSTRAINT {Q(c.ForeignKeyName)} FOREIGN KEY ({Q(c.Name)}) REFERENCES {Q(c.References!)} ({Q(c.ReferencesColumn!)}) ON DELETE {c.OnDelete.ToUpperInvariant()}";

	#region Creating, and removing, a table

	/// <summary>A table and its indexes.</summary>
	public virtual IEnumerable<string> CreateTable(TableSpec t) => Prepare(t.Columns)
		.Concat(D.CreateTable(t.Name, Lines(t), t.Indexes));

	/// <summary>Removing the table and, with it, every column, key, index and constraint naming it.</summary>
	public virtual IEnumerable<string> DropTable(TableSpec t) => [$"DROP TABLE {Q(t.Name)}"];

	public virtual IEnumerable<string> RenameTable(string from, string to) => [$"ALTER TABLE {Q(from)} RENAME TO {Q(to)}"];

	#endregion
	#region Changing a column, each engine its own way

	public abstract IEnumerable<string> AddColumn(TableSpec before, TableSpec after, ColumnSpec c);

	public abstract IEnumerable<string> DropColumn(TableSpec before, TableSpec after, ColumnSpec c);

	public abstract IEnumerable<string> ChangeColumn(TableSpec before, TableSpec after, ColumnSpec old, ColumnSpec now, Lookup? lookup);

	#endregion
	#region Renaming a column, and the indexes

	public virtual IEnumerable<string> RenameColumn(TableSpec before, string from, string to) {
		return new[] { $"ALTER TABLE {Q(before.Name)} RENAME COLUMN {Q(from)} TO {Q(to)}" };
	}

	public virtual IEnumerable<string> AddIndex(TableSpec t, TableIndex i) {
		string kind = i.Unique ? "UNIQUE " : string.Empty;
		return [$"CREATE {kind}INDEX {Q(i.Name)} ON {Q(t.Name)} ({string.Join(", ", i.Columns.Select(Q))})"];
	}

	/// <summary>
	/// This form names no table. That works on SQLite and PostgreSQL; MySQL overrides it because
	/// its DROP INDEX needs ON table.
	/// </summary>
	public virtual IEnumerable<string> DropIndex(TableSpec t, TableIndex i) => [$"DROP INDEX {Q(i.Name)}"];

	#endregion
}
