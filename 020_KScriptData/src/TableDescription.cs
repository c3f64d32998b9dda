using System.Runtime.CompilerServices;
using KScript.Runtime;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace KScript.Data;

/// <summary>Reads a table's structure out of the database catalogue, normalised across the engines.</summary>
internal static class TableDescription {
	internal static Dict Read(Database db, CallContext call, string table) {
		// An unknown table raises a NotFound error before any catalogue query runs.
		if (!db.Tables(call.Interpreter).Contains(table)) throw call.Error($"There is no table named '{table}'.", "NotFound");
		if (db.Dialect.Name == "sqlite") return Sqlite(db, call, table);
		bool postgres = db.Dialect.Name == "postgres";
		// The schema is a SQL expression spliced into the query text, not a bound value.
		string schema = postgres ? "current_schema()" : "database()";
		var columns = Query(db, call, table, "SELECT column_name AS name, data_type AS type, CASE WHEN is_nullable = 'YES' THEN 1 ELSE 0 END AS nullable,\r\n    column_default AS default_value\r\nFROM information_schema.columns WHERE table_schema = " + schema + " AND table_name = @p1 ORDER BY ordinal_position");
		// PostgreSQL gives one row per index with its whole definition; otherwise each indexed
		// column is its own row, so a two-column index spans two rows.
		var indexes = postgres
			? Query(db, call, table, "SELECT indexname AS name, indexdef AS definition FROM pg_indexes WHERE schemaname = current_schema() AND tablename = @p1 ORDER BY indexname")
			: Query(db, call, table, "SELECT index_name AS name, non_unique = 0 AS is_unique, column_name, seq_in_index AS position\r\nFROM information_schema.statistics WHERE table_schema = database() AND table_name = @p1 ORDER BY index_name, seq_in_index");
		var keys = Query(db, call, table, "SELECT c.constraint_name AS name, c.constraint_type AS kind, k.column_name, k.ordinal_position AS position\r\nFROM information_schema.table_constraints c\r\nJOIN information_schema.key_column_usage k ON k.constraint_schema = c.constraint_schema\r\n    AND k.table_name = c.table_name AND k.constraint_name = c.constraint_name\r\nWHERE c.table_schema = " + schema + " AND c.table_name = @p1\r\nORDER BY c.constraint_name, k.ordinal_position");
		return Description(table, columns, indexes, keys);
	}

	static Dict Sqlite(Database db, CallContext call, string table) {
		// A primary-key column reads as not nullable even without NOT NULL; primary_position is 0
		// for a column outside the key.
		var columns = Query(db, call, table, "SELECT name, type, \"notnull\" = 0 AND pk = 0 AS nullable, dflt_value AS default_value, pk AS primary_position\r\nFROM pragma_table_info(@p1) ORDER BY cid");
		var indexes = Query(db, call, table, "SELECT name, \"unique\" AS is_unique, origin FROM pragma_index_list(@p1) ORDER BY name");
		// SQLite lists an index's columns separately, so each index row gets a columns list from a
		// second query bound to the index name instead of the table name.
		foreach (Dict index in indexes)
			index["columns"] = Query(db, call, table, "SELECT name FROM pragma_index_info(@p1) ORDER BY seqno", index["name"]).Cast<Dict>().Select(column => column["name"]).ToList();
		// The columns of one composite foreign key share an id and are ordered by seq.
		var keys = Query(db, call, table, "SELECT id, seq AS position, \"from\" AS column_name, \"table\" AS target_table, \"to\" AS target_column\r\nFROM pragma_foreign_key_list(@p1) ORDER BY id, seq");
		return Description(table, columns, indexes, keys);
	}

	// WHY binds the table name rather than interpolating it: @p1 is the engines' uniform parameter syntax, so
	// the same catalogue query serves every engine (RULES 8.1).
	static List<object> Query(Database db, CallContext call, string table, string sql, object? argument = null)
		=> db.Rows(call.Interpreter, new SqlStatement(sql, [argument ?? table]), table)
			.Select(row => (object)row.ToDictionary(entry => entry.Key, entry => Rows.Plain(entry.Value), StringComparer.Ordinal)).ToList();

	/// <summary>
	/// The four keys are the same for every engine, but the row shapes inside them differ by
	/// engine.
	/// </summary>
	static Dict Description(string table, List<object> columns, List<object> indexes, List<object> keys) => new() {
		["table"] = table, ["columns"] = columns, ["indexes"] = indexes, ["keys"] = keys,
	};
}
