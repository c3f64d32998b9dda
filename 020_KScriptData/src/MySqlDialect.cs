namespace KScript.Data;

using System.Text;
using KScript.Runtime;
using KScript.Syntax;
using MySqlConnector;

/// MySQL and MariaDB. They share a wire protocol and SQL surface, so one dialect serves both.
internal sealed class MySqlDialect : Dialect
{
    /// <summary>
    /// The two instances differ only in Name; every statement and error mapping below is shared.
    /// </summary>
    public static readonly MySqlDialect MySql = new("mysql");
    public static readonly MySqlDialect MariaDb = new("mariadb");

    private MySqlDialect(string name) => this.Name = name;

    public override string Name { get; }

    /// <summary>
    /// Doubling a backtick escapes it inside a quoted identifier, so a name containing one cannot
    /// end the quote early.
    /// </summary>
    public override string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    public override System.Data.Common.DbConnection Open(DatabaseSettings settings)
    {
        var connection = new MySqlConnection(settings.ConnectionString);
        // A connection that fails to open is disposed before the original error is rethrown, so it
        // is not leaked.
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    // The blunt instrument: drain all pools.
    public override void ClearPools() => MySqlConnection.ClearAllPools();

    /// <summary>
    /// Untyped text uses its length up to 16000, then VARCHAR(255) when indexed, else LONGTEXT:
    /// length 300 gives VARCHAR(300), and 20000 gives VARCHAR(255) indexed or LONGTEXT otherwise.
    /// </summary>
    public override string ColumnType(Column column, bool indexed) => column.Kind switch
    {
        // Explicit widths everywhere rather than MySQL's undersized defaults. Indexed
        // columns stay below the utf8mb4 prefix limit.
        ColumnKind.Integer => "BIGINT",
        ColumnKind.Real => "DOUBLE",
        ColumnKind.Bool => "BOOLEAN",
        ColumnKind.Date => "DATETIME(6)",
        ColumnKind.Json => "LONGTEXT",
        ColumnKind.Uuid => "VARCHAR(36)",
        // Case-insensitive, so uniqueness matches the runtime's address comparison.
        ColumnKind.Email => $"VARCHAR({column.Length ?? 254}) COLLATE utf8mb4_unicode_ci",
        ColumnKind.Handle => "VARCHAR(255)",
        ColumnKind.Password => "VARCHAR(255)",
        ColumnKind.Enum => "VARCHAR(255)",
        _ => column.Length is {} n && n <= 16000
            ? $"VARCHAR({n})" : indexed ? "VARCHAR(255)" : "LONGTEXT",
    };

    public override object Bool(bool value) => value;  // tinyint(1)

    public override object Date(DateTime value) =>
        // DATETIME has no offset and the engine's instants are UTC.
        // Naive values are stored as-is and come back naive.
        DateTime.SpecifyKind(value, DateTimeKind.Unspecified);

    public override string KeyText => "VARCHAR(191)";  // utf8mb4 index prefix limit

    public override string LongText => "LONGTEXT";

    /// <summary>
    /// The value is 2^64 − 1, the largest unsigned 64-bit row count.
    /// </summary>
    protected override string NoLimit => " LIMIT 18446744073709551615";  // MySQL's unlimited idiom

    /// <summary>
    /// Any mode other than "share" takes an exclusive lock.
    /// </summary>
    public override string Lock(string mode, bool skipLocked) =>
        (mode == "share" ? " LOCK IN SHARE MODE" : " FOR UPDATE") + (skipLocked ? " SKIP LOCKED" : "");

    public override string Random => "RAND()";

    /// <summary>
    /// MySQL's LENGTH counts bytes and CHAR_LENGTH counts characters, so "é" in utf8mb4 is 2
    /// against 1.
    /// </summary>
    public override string Function(string name) => name == "LENGTH" ? "CHAR_LENGTH" : name;

    public override void Like(SqlWriter w, SqlExpr left, SqlExpr right) =>
        // LIKE compares bytes; the runtime's pattern language is case-insensitive.
        // ESCAPE '\\' spells the one-backslash escape inside a SQL string: MySQL reads
        // backslashes, the other dialects read them literally.
        w.Append("LOWER(").Expr(left).Append(") LIKE LOWER(").Expr(right).Append(") ESCAPE '\\\\'");

    public override void Concat(SqlWriter w, SqlExpr left, SqlExpr right) =>
        // `||` is logical OR and `+` refuses non-numbers.
        w.Append("CONCAT(").Expr(left).Append(", ").Expr(right).Append(")");

    public override void Matches(SqlWriter w, SqlExpr target, RegexValue regex) =>
        // REGEXP is a partial match (RLIKE alias); the inline flags are the same filter
        // the other dialects apply natively.
        w.Expr(target, forbidBool: true).Append(" REGEXP ").Value(InlineFlags(regex));

    public override string DefaultValues => " () VALUES ()";

    public override bool Returning => false;

    /// <summary>
    /// The insert must begin with "INSERT"; the first six characters are replaced, turning "INSERT
    /// INTO t" into "INSERT IGNORE INTO t".
    /// </summary>
    public override string InsertOrIgnore(string insert, string key) =>
        "INSERT IGNORE" + insert["INSERT".Length..];

    /// <summary>
    /// VALUES(c) names the value the failed insert proposed for column c.
    /// </summary>
    public override string Upsert(string insert, string key, IEnumerable<string> update) =>
        // Any unique violation resolves — MySQL has no way to name the constraint, and the
        // runtime never permits two rows sharing a key.
        insert + " ON DUPLICATE KEY UPDATE " + string.Join(", ", update.Select(c => Quote(c) + " = VALUES(" + Quote(c) + ")"));

    public override bool ConditionalUpsert => false;

    public override IEnumerable<string> CreateTable(string table, IReadOnlyList<string> columns, IReadOnlyList<TableIndex> indexes, bool ifMissing)
    {
        var sql = new StringBuilder("CREATE TABLE ");
        if (ifMissing) sql.Append("IF NOT EXISTS ");
        sql.Append(Quote(table)).Append(" (\n");
        // Index definitions follow the columns inside the same statement, so one statement creates
        // the table and its keys.
        var lines = columns.Concat(indexes.Select(i => (i.Unique ? "UNIQUE " : "") + $"KEY {Quote(i.Name)} ({string.Join(", ", i.Columns.Select(Quote))})"));
        // The table collation utf8mb4_bin makes text comparisons exact; Email columns override it
        // per column.
        sql.Append(string.Join(",\n", lines.Select(l => "  " + l)))
           .Append("\n) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_bin");
        yield return sql.ToString();
    }

    // LONGTEXT columns take a text default only as a parenthesised expression.
    protected internal override string DefaultValue(Column c) =>
        c.Default is string && ColumnType(c, false) == "LONGTEXT" ? "(" + base.DefaultValue(c) + ")" : base.DefaultValue(c);

    protected override string AutoKey => "BIGINT AUTO_INCREMENT PRIMARY KEY";
    protected override string CaseInsensitive => ""; // the _bin charset makes names exact already

    public override string TablesQuery =>
        "SELECT table_name AS name FROM information_schema.tables WHERE table_schema = DATABASE() AND table_type = 'BASE TABLE' ORDER BY table_name";

    public override bool IsBusy(Exception error) =>
        error is MySqlException { Number: 1205 or 1213 };  // lock wait timeout, deadlock

    public override KScriptException? Translate(Exception error, string? table)
    {
        // Errors from other providers return null and are left to the caller.
        if (error is not MySqlException e) return null;
        switch (e.Number)
        {
            case 1062:
                // Duplicate entry '…' for key 'students.email' — name the indexed fields.
                var marker = e.Message.LastIndexOf("for key '", StringComparison.Ordinal);
                // Nine is the length of "for key '"; the trailing quote is trimmed, leaving
                // "students.email".
                var constraint = marker < 0 ? null : e.Message[(marker + 9)..].TrimEnd('\'');
                // Newer servers prefix the table name, so only the part after the last dot is
                // kept, here "email".
                if (constraint != null && constraint.Contains('.')) constraint = constraint[(constraint.LastIndexOf('.') + 1)..];
                return UniqueViolation(e, table, FieldsOfIndex(table, constraint));
            case 1451 or 1452:
                // Cannot delete/update parent row (1451) / cannot add or update child row
                // (1452) — a live @references that the application's cleanup missed.
                return ForeignKeyViolation(e, table);
            default:
                return QueryError(e, e.Message);
        }
    }
}
