using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KScript.Runtime;

namespace KScript.Data;

/// <summary>How one database engine is spoken to: which driver, and the handful of places where
/// the languages genuinely differ. Everything else is written once.</summary>
internal abstract class Dialect
{
    /// <summary>The engine's name, such as "sqlite".</summary>
    public abstract string Name { get; }

    /// <summary>A connection to the database in settings, open and ready for use.</summary>
    public abstract DbConnection Open(DatabaseSettings settings);

    /// <summary>Give up every connection the driver is holding.</summary>
    public abstract void ClearPools();

    /// <summary>The column type for one kind of column.</summary>
    public abstract string ColumnType(Column column, bool indexed);

    /// <summary>True and false as the database takes them (SQLite has no boolean storage class).</summary>
    public abstract object Bool(bool value);

    /// <summary>Writes the database's regex match of target against regex.</summary>
    public abstract void Matches(SqlWriter w, SqlExpr target, KScript.Runtime.RegexValue regex);

    /// <summary>Appended to an email column so comparisons of it ignore case.</summary>
    protected abstract string CaseInsensitive { get; }

    /// <summary>The type and key clause of an auto-incrementing key column.</summary>
    protected abstract string AutoKey { get; }

    /// <summary>A query returning the name of every table in the database.</summary>
    public abstract string TablesQuery { get; }

    /// <summary>Turns one of this engine's errors into a KScriptException plain text can say.</summary>
    /// table is null if the failing statement touched no single table.
    public abstract KScriptException? Translate(Exception error, string? table);

    /// <summary>True if the engine says try again: the file or lock was taken a moment ago.</summary>
    public abstract bool IsBusy(Exception error);

    /// <summary>A database identifier, escaped for the engine.</summary>
    public virtual string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>The placeholder the driver expects for the nth parameter (1-based).</summary>
    public virtual string Parameter(int number)
        => "@p" + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>A Date as the driver stores it, as text.</summary>
    public virtual object Date(DateTime value)
        => value.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    /// <summary>The engine's 64-bit integer column type.</summary>
    public virtual string BigInteger => "BIGINT";

    /// <summary>The text column type for a key column.</summary>
    public virtual string KeyText => "TEXT";

    /// <summary>The text column type for long text.</summary>
    public virtual string LongText => "TEXT";

    /// <summary>The LIMIT and OFFSET clause for a limit and/or offset, with the numbers written inline.</summary>
    public virtual string Limit(int? limit, int? offset = null)
    {
        var s = new StringBuilder();
        // A limit of 0 is still written. The invariant culture keeps locale settings from changing
        // the digits.
        if (limit is { } n) s.Append(" LIMIT ").Append(n.ToString(CultureInfo.InvariantCulture));
        if (offset is { } o)
        {
            // An offset without a limit gets the engine's NoLimit first. Limit(null, 10) is "
            // OFFSET 10" by default and " LIMIT -1 OFFSET 10" on SQLite.
            if (limit is null) s.Append(NoLimit);
            s.Append(" OFFSET ").Append(o.ToString(CultureInfo.InvariantCulture));
        }
        return s.ToString();
    }

    /// <summary>What comes before OFFSET when there is no limit; nothing by default.</summary>
    protected virtual string NoLimit => string.Empty;

    /// <summary>The ORDER BY direction matching Descending(member).</summary>
    public virtual string Direction(bool descending) => descending ? " DESC" : " ASC";

    /// <summary>The locking suffix for a query: FOR SHARE for "share", FOR UPDATE otherwise, with
    /// SKIP LOCKED added when asked for.</summary>
    public virtual string Lock(string mode, bool skipLocked)
        => (mode == "share" ? " FOR SHARE" : " FOR UPDATE") + (skipLocked ? " SKIP LOCKED" : string.Empty);

    /// <summary>The random-number source for Random() ordering and sample.</summary>
    public virtual string Random => "RANDOM()";

    /// <summary>A built-in function by manual name, mapped to the engine's.</summary>
    public virtual string Function(string name) => name;

    /// <summary>Left Like right: the SQL LIKE, escape '\'.</summary>
    public virtual void Like(SqlWriter w, SqlExpr left, SqlExpr right)
        => w.Expr(left, fn: true).Append(" LIKE ").Expr(right, fn: true).Append(" ESCAPE '\\'");

    /// <summary>Left Concat Right: the concatenation operator the engine has.</summary>
    public virtual void Concat(SqlWriter w, SqlExpr left, SqlExpr right)
        => w.Expr(left, fn: true).Append(" || ").Expr(right, fn: true);

    /// <summary>The pattern with its flags spelled inline: (?i) and the like; an empty set leaves the
    /// pattern alone.</summary>
    protected static string InlineFlags(RegexValue regex)
    {
        // Only i, m, s and x survive, with duplicates dropped and first-seen order kept. Flags
        // "gim" give "(?im)" plus the pattern, and "g" alone leaves the bare pattern.
        var set = new string(regex.Flags.Where(f => f is 'i' or 'm' or 's' or 'x').Distinct().ToArray());
        return (set.Length > 0 ? "(?" + set + ")" : string.Empty) + regex.Pattern;
    }

    /// <summary>What follows INSERT INTO table to take every column's default.</summary>
    public virtual string DefaultValues => " DEFAULT VALUES";

    /// <summary>Whether the engine supports INSERT ... RETURNING.</summary>
    public virtual bool Returning => true;

    /// <summary>What Take(n)'s row cap orders by; a constant by default.</summary>
    public virtual SqlExpr RowOrder => new SqlRaw("1");

    /// <summary>An insert that updates the row instead when the key is already taken, setting the
    /// columns in update from the new values.</summary>
    public virtual string Upsert(string insert, string key, IEnumerable<string> update)
        => insert + " ON CONFLICT (" + Quote(key) + ") DO UPDATE SET "
           + string.Join(", ", update.Select(c => Quote(c) + " = excluded." + Quote(c)));

    /// <summary>The insert with a conflict on key left alone.</summary>
    public virtual string InsertOrIgnore(string insert, string key)
        => insert + " ON CONFLICT (" + Quote(key) + ") DO NOTHING";

    /// <summary>Whether Upsert's ON CONFLICT clause means one column, not any unique index.</summary>
    public virtual bool ConditionalUpsert => true;

    /// <summary>An index name. If it would be longer than 60 characters it is cut and made unique again
    /// by a hash of the full name.</summary>
    public static string IndexName(string table, IEnumerable<string> columns, bool unique = false)
    {
        var full = (unique ? "ux_" : "ix_") + table + "_" + string.Join("_", columns);
        if (full.Length <= 60) return full;
        // Names over 60 characters keep their first 51 characters, then an underscore, then the
        // first 8 lowercase hex digits of the full name's SHA-256. That makes exactly 60
        // characters. Two long names that share their first 51 characters still differ by the
        // hash. For example, a 75-character name becomes 51 + 1 + 8 = 60 characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..8].ToLowerInvariant();
        return full[..51] + "_" + hash;
    }

    /// <summary>CREATE TABLE for one model's table: every column, a foreign key for each reference
    /// column, and an index for each of the model's indexes.</summary>
    public IEnumerable<string> CreateTable(ModelInfo model, bool ifMissing)
    {
        var indexes = Indexes(model);
        // A column counts as indexed if any index covers it at any position, or if it is the key.
        // ColumnType receives this so an engine can choose a type its indexes accept.
        var indexed = new HashSet<string>(indexes.SelectMany(i => i.Columns), StringComparer.Ordinal);
        // Foreign key constraints come after every column definition.
        var columns = model.Columns.Select(c => ColumnDefinition(c, c.IsKey || indexed.Contains(c.Name)))
            .Concat(model.Columns.Where(c => c.References != null)
                .Select(c => ForeignKey(model.Table, c.Name, c.References!.Target.Table,
                    c.References.Target.Key, c.References.OnDelete)));
        // Order matters: Prepare's statements come first, then CREATE TABLE, then the indexes,
        // which need the table to exist.
        return Prepare(model).Concat(CreateTable(model.Table, columns.ToList(), indexes, ifMissing));
    }

    /// <summary>The indexes a model's table gets: one per Unique declaration, one per Index declaration,
    /// and one over any reference column alone if no index already starts with it.</summary>
    public static List<TableIndex> Indexes(ModelInfo model)
    {
        var result = model.Unique.Select(u => new TableIndex(IndexName(model.Table, u, unique: true), u, Unique: true))
            .Concat(model.Index.Select(i => new TableIndex(IndexName(model.Table, i, unique: false), i, Unique: false)))
            .ToList();
        foreach (var c in model.Columns.Where(c => c.References != null))
            if (!result.Any(i => i.Columns[0] == c.Name))
                result.Add(new TableIndex(IndexName(model.Table, [c.Name], unique: false), [c.Name], Unique: false));
        return result;
    }

    /// <summary>One named foreign key constraint for a Model-typed column: the target table's key, ON DELETE
    /// from the declaration, RESTRICT if none was given.</summary>
    public string ForeignKey(string table, string column, string references, string key, string onDelete)
        => $"CONSTRAINT {Quote(ForeignKeyName(table, column))} FOREIGN KEY ({Quote(column)}) REFERENCES {Quote(references)} ({Quote(key)}) ON DELETE {(onDelete ?? "restrict").ToUpperInvariant()}";

    /// <summary>The name of a foreign key constraint: fk_&lt;table&gt;_&lt;column&gt;, cut and made unique
    /// again by a hash if it would be longer than 60 characters.</summary>
    public static string ForeignKeyName(string table, string column)
    {
        var full = "fk_" + table + "_" + column;
        if (full.Length <= 60) return full;
        // This is the same cut as IndexName: 51 characters, an underscore and 8 hex digits of the
        // full name's hash, 60 in all.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(full)))[..8].ToLowerInvariant();
        return full[..51] + "_" + hash;
    }

    /// <summary>Statements that must run before a model's tables are created; none by default.</summary>
    protected virtual IEnumerable<string> Prepare(ModelInfo model) => Enumerable.Empty<string>();

    /// <summary>The CREATE TABLE statements for a relation's pivot table: the owner and target key columns,
    /// both cascading on delete, and an index on the target column.</summary>
    public IEnumerable<string> CreatePivot(Relation r, bool ifMissing)
    {
        var o = r.PivotOwnerColumn;
        var t = r.PivotTargetColumn;
        // The composite key leads with the owner column, which serves lookups by owner. The target
        // column gets the separate index below.
        var columns = new List<string>
        {
            $"{Quote(o.Name)} {ColumnType(o, indexed: true)} NOT NULL",
            $"{Quote(t.Name)} {ColumnType(t, indexed: true)} NOT NULL",
            $"PRIMARY KEY ({Quote(o.Name)}, {Quote(t.Name)})",
            ForeignKey(r.Pivot, o.Name, r.Owner.Table, r.Owner.Key, "cascade"),
            ForeignKey(r.Pivot, t.Name, r.Target.Table, r.Target.Key, "cascade"),
        };
        // Both foreign keys cascade, so deleting a row at either end removes its pivot rows.
        var indexes = new List<TableIndex> { new TableIndex(IndexName(r.Pivot, [t.Name], unique: false), [t.Name], Unique: false) };
        return CreateTable(r.Pivot, columns, indexes, ifMissing);
    }

    /// <summary>The DDL a table is built from: CREATE TABLE with one column definition per line, then
    /// CREATE UNIQUE/INDEX ... for each index.</summary>
    public virtual IEnumerable<string> CreateTable(string table, IReadOnlyList<string> columns,
        IReadOnlyList<TableIndex> indexes, bool ifMissing = false)
    {
        var head = new StringBuilder("CREATE TABLE ");
        if (ifMissing) head.Append("IF NOT EXISTS ");
        head.Append(Quote(table)).Append(" (\n");
        head.Append(string.Join(",\n", columns.Select(c => "  " + c))).Append("\n)");
        // The table statement is yielded before any index statement. Nothing is built until the
        // caller enumerates.
        yield return head.ToString();
        foreach (var index in indexes)
            yield return $"CREATE {(index.Unique ? "UNIQUE " : string.Empty)}INDEX " +
                         $"{(ifMissing ? "IF NOT EXISTS " : string.Empty)}{Quote(index.Name)} ON {Quote(table)} " +
                         $"({string.Join(", ", index.Columns.Select(Quote))})";
    }

    /// <summary>A column's definition: name, type, default, key, not-null. Types and defaults are this
    /// engine's; the constraints are plain.</summary>
    protected internal virtual string ColumnDefinition(Column c, bool indexed)
    {
        var s = new StringBuilder(Quote(c.Name)).Append(' ');
        if (c.AutoIncrement)
            return s.Append(AutoKey).ToString(); // the key and its type are one clause; no default applies
        s.Append(ColumnType(c, indexed));
        if (c.Default != null) s.Append(" DEFAULT ").Append(DefaultValue(c));
        // A key column relies on PRIMARY KEY and gets no explicit NOT NULL. Only non-key columns
        // that are not nullable get one.
        if (c.IsKey) s.Append(" PRIMARY KEY");
        else if (!c.Nullable) s.Append(" NOT NULL");
        if (c.Kind == ColumnKind.Email)
            s.Append(CaseInsensitive);
        // Enum columns are held to their words by a CHECK. Quotes in a word are doubled, so it's
        // becomes 'it''s'.
        if (c.Kind == ColumnKind.Enum && c.Words != null)
            s.Append(" CHECK (").Append(Quote(c.Name)).Append(" IN (")
                .Append(string.Join(", ", c.Words.Select(w => "'" + w.Replace("'", "''") + "'"))).Append("))");
        return s.ToString();
    }

    /// <summary>A column's default value in the DDL, quoted; a bool is the engine's, TRUE or FALSE if the
    /// engine takes booleans.</summary>
    protected internal virtual string DefaultValue(Column c) => c.Default switch
    {
        bool b => Bool(b) is bool v ? (v ? "TRUE" : "FALSE")
            : Convert.ToString(Bool(b), CultureInfo.InvariantCulture)!,
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        _ => "'" + Convert.ToString(c.Default, CultureInfo.InvariantCulture)!.Replace("'", "''") + "'",
    };

    /// <summary>The error for a failed unique rule: the fields it covers in order and the table it was
    /// set on (null if the caller does not know).</summary>
    protected static KScriptException UniqueViolation(Exception e, string? table, List<object> fields)
    {
        string message;
        // With no fields known, the message names none. Otherwise the fields join with " and ", so
        // ["email", "name"] gives "... already has that email and name."
        if (fields.Count <= 0)
            message = "A row already has that value.";
        else
        {
            // The subject prefers the model's name for the table, then the raw table name, then "A
            // row" when the table is unknown.
            var subject = table == null ? "A row"
                : ModelInfo.NameOfTable(table) is { } name ? "A " + name : "A row in " + table;
            message = subject + " already has that " + string.Join(" and ", fields) + ".";
        }
        // Fields carries the field list and the table, which may be null, beside the plain
        // message.
        return new((KScript.Syntax.Wording)message, "UniqueViolation", e) { Fields = { ["fields"] = fields, ["table"] = table } };
    }

    /// <summary>The error for a referential rule the database refused — deleting a row others point to, or
    /// a write whose foreign-key value does not exist in the other table.</summary>
    protected static KScriptException ForeignKeyViolation(Exception e, string? table)
        => new((KScript.Syntax.Wording)"That change would break a link between tables: a row it points to doesn't exist, or other rows still point to it.", "ForeignKeyViolation", e) { Fields = { ["table"] = table } };

    /// <summary>The error for anything else the database rejects: a missing table or column, a
    /// malformed statement.</summary>
    protected static KScriptException QueryError(Exception e, string message)
        => new((KScript.Syntax.Wording)("The database refused the query: " + message), "Query", e);

    /// <summary>The fields behind a named index or key constraint, best-effort: our own naming
    /// (ux_&lt;table&gt;_&lt;fields with _&gt;), the primary key, or empty if neither.</summary>
    protected static List<object> FieldsOfIndex(string? table, string? index)
    {
        if (index is null) return [];
        var model = ModelInfo.OfTable(table);
        // A primary key constraint, named "PRIMARY" or "<table>_pkey", maps to the model's key, or
        // to "id" when no model owns the table.
        if (index == "PRIMARY" || (table != null && index == table + "_pkey"))
        {
            return [model?.Key ?? "id"];
        }
        // Recomputing each declared rule's name also matches names that IndexName cut and hashed,
        // which the prefix test below cannot split back into fields.
        if (model != null)
            foreach (var u in model.Unique)
                if (IndexName(model.Table, u, true) == index) return [.. u];
        var prefix = "ux_" + table + "_";
        // This is the fallback when the model is unknown or none of its declared rules matched.
        // The whole suffix becomes one field, so "ux_users_email" on table "users" gives
        // ["email"]. A compound or hashed name gives one underscore-joined string, not separate
        // fields.
        return table != null && index.StartsWith(prefix, StringComparison.Ordinal)
            ? [index[prefix.Length..]] // our own indexes carry a synthetic name; the field is the suffix
            : [];
    }

}
