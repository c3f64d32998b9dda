using System.Globalization;

namespace KScript.Data.Migrations;

/// <summary><c>ALTER TABLE</c> covers nearly everything MySQL needs, but its DDL is not transactional: a statement that
/// fails part-way leaves the table half-changed.</summary>
internal sealed class MySqlDdl : Ddl {
	public MySqlDdl(Dialect dialect) : base(dialect) { }

	/// <summary>
	/// A failed migration here cannot be rolled back; statements that already ran stay applied.
	/// </summary>
	public override bool Transactional => false;

	public override IEnumerable<string> RenameTable(string from, string to) => [$"RENAME TABLE {Q(from)} TO {Q(to)}"];

	public override IEnumerable<string> AddColumn(TableSpec before, TableSpec after, ColumnSpec c) {
		yield return $"ALTER TABLE {Q(after.Name)} ADD COLUMN {Definition(after, c)}";
		// The foreign key goes in its own statement, after the column it refers from exists.
		if (c.HasForeignKey) yield return $"ALTER TABLE {Q(after.Name)} ADD {ForeignKey(c)}";
	}

	public override IEnumerable<string> DropColumn(TableSpec before, TableSpec after, ColumnSpec c) {
		// WHY a link's foreign key is removed before the column it sits on, by the name it was given rather than the one
		// MySQL would have chosen to show: the ledger records that name, so dropping by it is dropping what the ledger
		// says exists.
		if (c.HasForeignKey) yield return $"ALTER TABLE {Q(before.Name)} DROP FOREIGN KEY {Q(c.ForeignKeyName)}";
		// Every index that includes the column is dropped by its own statement before the column
		// goes.
		foreach (TableIndex i in before.Indexes.Where(i => i.Columns.Contains(c.Name)))
			foreach (string statement in DropIndex(before, i)) yield return statement;
		yield return $"ALTER TABLE {Q(before.Name)} DROP COLUMN {Q(c.Name)}";
	}

	public override IEnumerable<string> ChangeColumn(TableSpec before, TableSpec after, ColumnSpec old, ColumnSpec now, Lookup? lookup) {
		string table = Q(after.Name);
		// WHY the old foreign key is dropped by the old definition's name: that is the name it was created under, and
		// MODIFY would otherwise leave it standing.
		if (old.HasForeignKey) yield return $"ALTER TABLE {table} DROP FOREIGN KEY {Q(old.ForeignKeyName)}";
		if (old.Words != null) {
			// Without a lookup, a SQL comment line stands in the output where the drops would be.
			if (lookup == null) { yield return $"-- drops the check constraints on {after.Name}.{now.Name} (MySQL)"; }
			else {
				// WHY a constraint is taken by whether its clause names this column and not by how MySQL worded it:
				// MySQL 8 canonicalises a clause into back-quoted form, so matching the text of the value list would
				// miss it even though the constraint it names is the one this column declared.
				string version = Convert.ToString(lookup("SELECT VERSION() AS v")[0]["v"], CultureInfo.InvariantCulture)!;
				// On MariaDB no check constraint is dropped here.
				if (!version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase))
					foreach (var c in lookup("SELECT tc.CONSTRAINT_NAME AS name, cc.CHECK_CLAUSE AS clause FROM information_schema.TABLE_CONSTRAINTS tc JOIN information_schema.CHECK_CONSTRAINTS cc ON cc.CONSTRAINT_SCHEMA = tc.CONSTRAINT_SCHEMA AND cc.CONSTRAINT_NAME = tc.CONSTRAINT_NAME WHERE tc.TABLE_SCHEMA = DATABASE() AND tc.TABLE_NAME = @p1 AND tc.CONSTRAINT_TYPE = 'CHECK'", after.Name)) {
						// This is an ordinal match on the back-quoted name, so a clause such as
						// `status` IN ('a','b') matches the column status. A check naming this
						// column alongside others is dropped as well.
						if (Convert.ToString(c["clause"], CultureInfo.InvariantCulture)!.Contains(Q(now.Name), StringComparison.Ordinal))
							yield return $"ALTER TABLE {table} DROP CHECK {Q(Convert.ToString(c["name"], CultureInfo.InvariantCulture)!)}";
					}
			}
		}
		// MODIFY restates the whole column from the new definition, so everything not restated is
		// lost.
		yield return $"ALTER TABLE {table} MODIFY COLUMN {Definition(after, now)}";
		// The key is added after MODIFY so it is built on the column's new definition.
		if (now.HasForeignKey) yield return $"ALTER TABLE {table} ADD {ForeignKey(now)}";
	}

	public override IEnumerable<string> AddIndex(TableSpec t, TableIndex i) {
		// WHY MySQL needs a prefix length for a text column: the Core's text maps to LONGTEXT, which MySQL will not
		// index without one.
		IEnumerable<string> cols = i.Columns.Select(n => {
			ColumnSpec? c = t.Column(n);
			// Only LONGTEXT columns get the 255-character prefix. A name the table does not know
			// is quoted as given, with no prefix.
			return c != null && D.ColumnType(c.ToColumn(), false) == "LONGTEXT" ? $"{Q(n)}(255)" : Q(n);
		});
		string kind = i.Unique ? "UNIQUE " : string.Empty;
		return [$"CREATE {kind}INDEX {Q(i.Name)} ON {Q(t.Name)} ({string.Join(", ", cols)})"];
	}

	public override IEnumerable<string> DropIndex(TableSpec t, TableIndex i)
		=> [$"DROP INDEX {Q(i.Name)} ON {Q(t.Name)}"];
}
