using System;
using Microsoft.Data.Sqlite;
using KScript.Runtime;
using System.Linq;

namespace KScript.Data;

/// <summary>SQLite. Every connection turns on what SQLite leaves off by default — enforced foreign keys,
/// waiting out a write lock — and gets a regexp function.</summary>
internal sealed class SqliteDialect : Dialect
{
    private const int SqliteBusy = 5;
    private const int SqliteLocked = 6;
    private const int SqliteConstraintForeignKey = 787;
    private const int SqliteConstraintPrimaryKey = 1555;
    private const int SqliteConstraintUnique = 2067;

    public static readonly SqliteDialect Instance = new SqliteDialect();

    public override string Name => "sqlite";

    public override System.Data.Common.DbConnection Open(DatabaseSettings settings)
    {
        var connection = new SqliteConnection(settings.ConnectionString);
        connection.Open();
        // The function answers false, not an error, for a null pattern or input, or for a pattern
        // RegexValue cannot parse.
        connection.CreateFunction<string?, string?, bool>("regexp", (pattern, input) =>
            input != null && pattern != null
            && RegexValue.TryParse(pattern, out var regex, out _)
            && RegexValue.Run(regex, r => r.IsMatch(input)));
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
        command.ExecuteNonQuery();
        return connection;
    }

    public override void ClearPools() => SqliteConnection.ClearAllPools();

    public override string ColumnType(Column column, bool indexed) => column.Kind switch
    {
        ColumnKind.Integer => "INTEGER",
        ColumnKind.Real => "REAL",
        ColumnKind.Bool => "INTEGER",       // SQLite has no boolean storage class
        _ => "TEXT",
    };

    /// <summary>
    /// Booleans are stored as 1 and 0, so DefaultValue writes a bool default as 1 or 0, not TRUE or
    /// FALSE.
    /// </summary>
    public override object Bool(bool value) => value ? 1L : 0L;

    // SQLite's INTEGER is already 64 bits.
    public override string BigInteger => "INTEGER";

    /// <summary>SQLite cannot name an offset without a limit and uses -1 for none.</summary>
    protected override string NoLimit => " LIMIT -1";

    /// <summary>SQLite locks the whole database when it writes; queries take no locking clause.</summary>
    public override string Lock(string mode, bool skipLocked) => string.Empty;

    // REGEXP calls the regexp function registered on every connection in Open.
    public override void Matches(SqlWriter w, SqlExpr target, RegexValue regex)
        => w.Expr(target, fn: true).Append(" REGEXP ").Value(regex.Text);

    /// <summary>What Take(n)'s row cap orders by: the rowid.</summary>
    public override SqlExpr RowOrder => new SqlColumn("rowid");

    protected override string AutoKey => "INTEGER PRIMARY KEY AUTOINCREMENT"; // a unique number that survives deletion
    protected override string CaseInsensitive => " COLLATE NOCASE";

    public override string TablesQuery
        => "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name";

    public override bool IsBusy(Exception error)
        => error is SqliteException { SqliteErrorCode: SqliteBusy or SqliteLocked };

    public override KScriptException? Translate(Exception error, string? table)
    {
        // Null means the error is not SQLite's, and this dialect has no translation for it.
        if (error is not SqliteException e) return null;
        // Extended codes tell the constraint kinds apart. Anything else, including other
        // constraint failures, becomes a plain query error.
        switch (e.SqliteExtendedErrorCode)
        {
            case SqliteConstraintForeignKey:
                return ForeignKeyViolation(e, table);
            case SqliteConstraintUnique or SqliteConstraintPrimaryKey:
                // "UNIQUE constraint failed: users.email" (or two, for a compound rule)
                var message = e.Message;
                // This parses the driver's message: "UNIQUE constraint failed: users.email,
                // users.name" gives ["email", "name"]. The 7 skips "failed:", a trailing '.' or
                // quote is trimmed, and each "table.column" keeps its last part. Without "failed:"
                // the list is empty and the generic message is used.
                var at = message.LastIndexOf("failed:", StringComparison.Ordinal);
                return UniqueViolation(e, table, at < 0 ? []
                    : message[(at + 7)..].Trim().TrimEnd('.', '\'').Split(',')
                        .Select(f => (object)f.Trim().Split('.').Last()).ToList());
        }
        // This strips the "SQLite Error <code>: " text so the user sees only the engine's words.
        return QueryError(e, e.Message.Replace("SQLite Error " + e.SqliteErrorCode + ": ", string.Empty));
    }
}
