using System.Globalization;

namespace KScript.Data.Migrations;

/// <summary>PostgreSQL can change a type, a default, the null declaration and a check in <c>ALTER TABLE</c>, each by its
/// own statement.</summary>
internal sealed class PostgresDdl : Ddl {
	public PostgresDdl(Dialect dialect) : base(dialect) { }

	/// <summary>
	/// The collation is created only when some column is an email. IF NOT EXISTS makes repeating it
	/// harmless. Level-2 ICU strength compares letters without regard to case.
	/// </summary>
	protected override IEnumerable<string> Prepare(IEnumerable<ColumnSpec> columns) {
		if (columns.Any(c => c.Kind == ColumnKind.Email))
			yield return $"CREATE COLLATION IF NOT EXISTS {Q("kscript_nocase")} (provider = icu, locale = 'und-u-ks-level2', deterministic = false)";
	}

	public override IEnumerable<string> AddColumn(TableSpec before, TableSpec after, ColumnSpec c) {
		// Any collation the column needs must exist before ADD COLUMN names it.
		foreach (string statement in Prepare(new[] { c })) yield return statement;
		yield return $"ALTER TABLE {Q(after.Name)} ADD COLUMN {Definition(after, c)}";
		if (c.HasForeignKey) yield return $"ALTER TABLE {Q(after.Name)} ADD {ForeignKey(c)}";
	}

	public override IEnumerable<string> DropColumn(TableSpec before, TableSpec after, ColumnSpec c) {
		// PostgreSQL removes the column's indexes and constraints along with it, so no separate
		// drops are emitted.
		yield return $"ALTER TABLE {Q(before.Name)} DROP COLUMN {Q(c.Name)}";
	}

	public override IEnumerable<string> ChangeColumn(TableSpec before, TableSpec after, ColumnSpec old, ColumnSpec now, Lookup? lookup) {
		string table = Q(after.Name);
		string column = Q(now.Name);
		string alter = $"ALTER TABLE {table} ALTER COLUMN {column}";
		// WHY the old constraint is dropped by the old definition's name rather than whatever the new one is called: that is
		// the name it was created under.
		if (old.HasForeignKey) yield return $"ALTER TABLE {table} DROP CONSTRAINT IF EXISTS {Q(old.ForeignKeyName)}";
		if (old.Words != null) {
			// WHY the constraint is looked up and dropped rather than constructed: its name is the engine's to choose, and
			// the new one is added below by this change's own word list.
			if (lookup == null) { yield return $"-- drops the check constraints on {after.Name}.{now.Name}"; }
			else foreach (var c in lookup("SELECT c.conname AS name FROM pg_constraint c JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = ANY (c.conkey) WHERE c.contype = 'c' AND c.conrelid = to_regclass(@p1) AND a.attname = @p2", Q(after.Name), now.Name))
					yield return $"ALTER TABLE {table} DROP CONSTRAINT {Q(Convert.ToString(c["name"], CultureInfo.InvariantCulture)!)}";
		}
		string type = D.ColumnType(now.ToColumn(), after.Indexed(now.Name));
		// WHY the type is set again when only the address kind changes: the collation goes with the type, so a change of
		// kind on a column whose type did not move is a retyping all the same.
		if (type != D.ColumnType(old.ToColumn(), before.Indexed(old.Name)) || old.Kind == ColumnKind.Email != (now.Kind == ColumnKind.Email)) {
			foreach (string statement in Prepare(new[] { now })) yield return statement;
			// WHY the declared collation: an existing column keeps the collation it had, and a column changed to
			// text would otherwise be ordered and matched other than as declared.
			string collate = now.Kind == ColumnKind.Email ? " COLLATE " + Q("kscript_nocase") : " COLLATE \"default\"";
			// The old default is dropped before retyping, because an expression that will not cast
			// to the new type would fail ALTER TYPE. The default is set again below.
			yield return $"{alter} DROP DEFAULT";
			// USING casts every existing value, so a single value that will not cast fails the
			// change. The collation is attached only when the new type is TEXT.
			yield return $"{alter} TYPE {type}{(type == "TEXT" ? collate : string.Empty)} USING {column}::{type}";
		}
		// SET NOT NULL fails while any row still holds a null.
		if (old.Nullable != now.Nullable) yield return $"{alter} {(now.Nullable ? "DROP" : "SET")} NOT NULL";
		// The default is set whenever there is one, because it may have been dropped above for the
		// retyping.
		if (now.Default != null) yield return $"{alter} SET DEFAULT {D.DefaultValue(now.ToColumn())}";
		else if (old.Default != null) yield return $"{alter} DROP DEFAULT";
		// The constraint is named table_column_check. Each word's quotes are doubled, so O'Neil
		// becomes 'O''Neil'.
		if (now.Words != null) yield return $"ALTER TABLE {table} ADD CONSTRAINT {Q(after.Name + "_" + now.Name + "_check")} CHECK ({column} IN ({string.Join(", ", now.Words.Select(w => "'" + w.Replace("'", "''") + "'"))}))";
		if (now.HasForeignKey) yield return $"ALTER TABLE {table} ADD {ForeignKey(now)}";
	}

	/// <summary>
	/// IF EXISTS covers an index already removed along with a dropped column.
	/// </summary>
	public override IEnumerable<string> DropIndex(TableSpec t, TableIndex i) => [$"DROP INDEX IF EXISTS {Q(i.Name)}"];
}

/// <summary>SQLite takes only a rebuild for every one of these changes, so they all go through it, and the rebuild itself is SQLite's own.</summary>
internal sealed class SqliteDdl : Ddl {
	public SqliteDdl(Dialect dialect) : base(dialect) { }

	public override IEnumerable<string> AddColumn(TableSpec before, TableSpec after, ColumnSpec c) {
		// WHY a plain column is added in place and the copy is not made: SQLite can add one, and a rebuild copies the
		// whole table over. A column with a foreign key always takes the rebuild.
		if ((c.Nullable || c.Default != null) && !c.HasForeignKey) return [$"ALTER TABLE {Q(after.Name)} ADD COLUMN {Definition(after, c)}"];
		return Rebuild(before, after);
	}

	public override IEnumerable<string> DropColumn(TableSpec before, TableSpec after, ColumnSpec c) => Rebuild(before, after);

	public override IEnumerable<string> ChangeColumn(TableSpec before, TableSpec after, ColumnSpec old, ColumnSpec now, Lookup? lookup)
		=> Rebuild(before, after);

	/// <summary>The statements for a change that cannot be applied in place: build the new table beside the old one under a
	/// temporary name, copy the rows over, drop the old, then rename the new and rebuild its indexes.</summary>
	///
	/// <remarks>WHY a column that was nullable and no longer is, and has a default, is copied through <c>COALESCE</c>: the
	/// new table refuses the nulls the old one held, so they take the default rather than fail the copy.</remarks>
	IEnumerable<string> Rebuild(TableSpec before, TableSpec after) {
		string temp = "_ks_new_" + after.Name;
		// Indexes are left off the temporary table and added after the rename. Index names are per
		// database in SQLite, so the old table's indexes must be gone first.
		foreach (string statement in D.CreateTable(temp, Lines(after), Array.Empty<TableIndex>())) yield return statement;
		// Columns are matched by name. Only those present in both tables are copied; new columns
		// take their default or null.
		var retained = after.Columns.Where(c => before.Column(c.Name) != null).ToList();
		// With no shared column there is no copy, and the rebuilt table starts empty.
		if (retained.Count > 0) {
			IEnumerable<string> values = retained.Select(c => before.Column(c.Name)!.Nullable && !c.Nullable && c.Default != null
				? $"COALESCE({Q(c.Name)}, {D.DefaultValue(c.ToColumn())})" : Q(c.Name));
			yield return $"INSERT INTO {Q(temp)} ({string.Join(", ", retained.Select(c => Q(c.Name)))}) SELECT {string.Join(", ", values)} FROM {Q(before.Name)}";
		}
		// The old table is dropped first so its name is free for the rename.
		yield return $"DROP TABLE {Q(before.Name)}";
		yield return $"ALTER TABLE {Q(temp)} RENAME TO {Q(after.Name)}";
		foreach (TableIndex i in after.Indexes) foreach (string statement in AddIndex(after, i)) yield return statement;
	}
}
