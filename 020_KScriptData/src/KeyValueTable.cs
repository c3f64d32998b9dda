using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KScript.Runtime;
using KScript.Syntax;
using static KScript.Runtime.Values;

namespace KScript.Data;

/// <summary>
/// A key/value store kept in one database table: values grouped by
/// scope, each with an optional expiry.
/// </summary>
public sealed class KeyValueTable
{
    /// <summary>
    /// The table's fields, written the way a migration declares them.
    /// </summary>
    public const string MigrationFields =
        "    Field(name: 'id', type: string, key)\r\n" +
        "    Field(name: 'scope', type: string)\r\n" +
        "    Field(name: 'key', type: string)\r\n" +
        "    Field(name: 'value', type: string)\r\n" +
        "    Field(name: 'expires', type: int, optional)\r\n" +
        "    Index(columns: [scope])";

    /// <summary>The tables this process has already looked at, per database target.</summary>
    private static readonly ConcurrentDictionary<(Database, string), bool> Ready = new();

    private readonly Database db;
    private readonly bool autoCreate;

    /// <param name="autoCreate">
    /// When false, a missing table is a Config error instead of being
    /// created.
    /// </param>
    public KeyValueTable(string folder, string table, bool autoCreate = true, string? connection = null, KScriptHost? host = null)
    {
        // An explicit host wins, then the test host. Otherwise a bare host is rooted at the
        // folder.
        host ??= AppFolders.TestHost ?? new KScriptHost(null, null, null, false) { WorkingDirectory = folder };

        db = Database.For(host, folder, connection);
        Table = table;
        this.autoCreate = autoCreate;
    }

    public string Table { get; }

    public string Where => db.ToText();

    private string Q(string name) => db.Dialect.Quote(name);

    /// <summary>
    /// The row's primary key: sha256 of scope and key joined by a line
    /// break.
    /// </summary>
    private static string Id(string scope, string key) => Hash(scope + "\n" + key);

    /// <summary>
    /// Makes sure the table exists, creating it when allowed.
    /// </summary>
    private void Ensure()
    {
        // This is checked once per database and table per process. A table dropped later goes
        // unnoticed until ForgetTables runs.
        if (Ready.ContainsKey((db, Table))) return;

        if (!autoCreate)
        {
            // Only the table's name is checked, not its columns.
            if (!db.Tables(null).Contains(Table))
                throw new KScriptException($"The table {Table} isn't in the database yet. Run kscript db migrate.", "Config");

            // The table is recorded as ready only after creation or the check succeeds, so a
            // failure is retried on the next touch.
            Ready[(db, Table)] = true;
            return;
        }

        var dialect = db.Dialect;

        foreach (var sql in dialect.CreateTable(Table, new[]
        {
            Q("id") + " " + dialect.KeyText + " PRIMARY KEY",
            Q("scope") + " " + dialect.KeyText + " NOT NULL",
            Q("key") + " " + dialect.LongText + " NOT NULL",
            Q("value") + " " + dialect.LongText + " NOT NULL",
            Q("expires") + " " + dialect.BigInteger,   // epoch milliseconds; NULL = forever
        }, new[] { new TableIndex("ix_" + Table + "_scope", new[] { "scope" }, false) }, true))
            db.Execute(null, new SqlStatement(sql), null);

        Ready[(db, Table)] = true;
    }

    /// <summary>
    /// Forgets which tables have already been looked at, so the next
    /// touch goes and asks the database again.
    /// </summary>
    public static void ForgetTables() => Ready.Clear();

    private int Execute(string sql, params object?[] parameters)
    {
        Ensure();
        return db.Execute(null, new SqlStatement(sql, parameters), null);
    }

    private List<Dictionary<string, object?>> Rows(string sql, params object?[] parameters)
    {
        Ensure();
        return db.Rows(null, new SqlStatement(sql, parameters), null);
    }

    /// <summary>
    /// Whatever numeric type the driver hands back becomes a long.
    /// </summary>
    private static long? Ms(object? value) => value == null ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Null never expires. An expiry equal to now already counts as expired, the same boundary as
    /// the `&lt;=` deletes.
    /// </summary>
    private static bool Live(long? expires, long now) => expires is not { } e || e > now;

    // ==================================================================
    // single rows
    // ==================================================================

    /// <summary>
    /// The key's value and expiry, or null when it's absent or expired.
    /// </summary>
    public (string Value, long? ExpiresAt)? Get(string scope, string key, long now)
    {
        var row = Rows($"SELECT {Q("value")}, {Q("expires")} FROM {Q(Table)} WHERE {Q("id")} = @p1", Id(scope, key)).FirstOrDefault();
        // An expired row is hidden here, not deleted.
        if (row == null || !Live(Ms(row["expires"]), now)) return null;
        return (ToStr(row["value"]), Ms(row["expires"]));
    }

    /// <summary>
    /// The id is derived from scope and key, so a conflict only needs to replace value and expiry.
    /// </summary>
    private string PutSql => db.Dialect.Upsert(
        $"INSERT INTO {Q(Table)} ({Q("id")}, {Q("scope")}, {Q("key")}, {Q("value")}, {Q("expires")}) VALUES (@p1, @p2, @p3, @p4, @p5)",
        "id", new[] { "value", "expires" });

    /// <summary>
    /// Sets a key, replacing any value and expiry it had.
    /// </summary>
    public void Put(string scope, string key, string value, long? expires) =>
        Execute(PutSql, Id(scope, key), scope, key, value, expires);

    /// <summary>
    /// Sets a key only if it isn't live. The delete first is what makes
    /// an expired key count as absent; both run in one transaction.
    /// </summary>
    public bool PutIfAbsent(string scope, string key, string value, long? expires, long now) =>
        Transaction(tx =>
        {
            var id = Id(scope, key);
            // An expired row would otherwise block the insert below.
            tx.Execute($"DELETE FROM {Q(Table)} WHERE {Q("id")} = @p1 AND {Q("expires")} IS NOT NULL AND {Q("expires")} <= @p2", id, now);
            // The insert affects nothing when a live row already holds the id, which answers
            // false.
            return tx.Execute(db.Dialect.InsertOrIgnore(
                $"INSERT INTO {Q(Table)} ({Q("id")}, {Q("scope")}, {Q("key")}, {Q("value")}, {Q("expires")}) VALUES (@p1, @p2, @p3, @p4, @p5)", "id"),
                id, scope, key, value, expires) > 0;
        });

    /// <summary>
    /// Read, decide, write, as one transaction: two writers can't both
    /// read the old value and both write, so a read-modify-write this
    /// way loses no update.
    ///
    /// <paramref name="change"/> runs between reading and writing: it
    /// receives the current (value, expires) pair, or null when the key
    /// is absent or expired, and answers the pair to write (which may be
    /// the same pair, for a touch: write the same value and the same
    /// expiry back).
    /// </summary>
    public (string Value, long? ExpiresAt) Update(string scope, string key, long now, Func<(string Value, long? ExpiresAt)?, (string Value, long? ExpiresAt)> change) =>
        Transaction(tx =>
        {
            var id = Id(scope, key);
            // The dialect's row-lock suffix makes a second Update on an existing key wait for this
            // transaction to commit.
            var row = tx.Rows($"SELECT {Q("value")}, {Q("expires")} FROM {Q(Table)} WHERE {Q("id")} = @p1{db.Dialect.Lock("update", false)}", id).FirstOrDefault();
            (string, long?)? current = row == null || !Live(Ms(row["expires"]), now) ? null : (ToStr(row["value"]), Ms(row["expires"]));
            // If change throws, nothing is committed and the transaction rolls back.
            var next = change(current);
            // This always writes, even the unchanged pair, which is how a touch renews a row.
            tx.Execute(PutSql, id, scope, key, next.Item1, next.Item2);
            return next;
        });

    public bool Delete(string scope, string key) =>
        Execute($"DELETE FROM {Q(Table)} WHERE {Q("id")} = @p1", Id(scope, key)) > 0;

    /// <summary>
    /// Deletes the key only if it currently holds said value: what a
    /// lock's release uses, so a process whose lock timed out (and whose
    /// key someone else now holds) can't take the other holder's lock
    /// with it.
    /// </summary>
    public bool DeleteIf(string scope, string key, string value) =>
        Execute($"DELETE FROM {Q(Table)} WHERE {Q("id")} = @p1 AND {Q("value")} = @p2", Id(scope, key), value) > 0;

    /// <summary>
    /// What Redis calls GETDEL: the value is read and removed together.
    /// </summary>
    public string? Take(string scope, string key, long now) =>
        Transaction(tx =>
        {
            var id = Id(scope, key);
            var row = tx.Rows($"SELECT {Q("value")}, {Q("expires")} FROM {Q(Table)} WHERE {Q("id")} = @p1{db.Dialect.Lock("update", false)}", id).FirstOrDefault();
            if (row == null) return null;
            // Zero rows deleted means another transaction took the key first.
            if (tx.Execute($"DELETE FROM {Q(Table)} WHERE {Q("id")} = @p1", id) == 0) return null;
            // An expired row is still removed but yields null.
            return Live(Ms(row["expires"]), now) ? ToStr(row["value"]) : null;
        });

    // ==================================================================
    // whole scopes
    // ==================================================================

    /// <summary>
    /// Every live key in the scope, expired ones hidden, sorted by key.
    /// </summary>
    public List<(string Key, string Value, long? ExpiresAt)> All(string scope, long now) =>
        Rows($"SELECT {Q("key")}, {Q("value")}, {Q("expires")} FROM {Q(Table)} WHERE {Q("scope")} = @p1 AND ({Q("expires")} IS NULL OR {Q("expires")} > @p2) ORDER BY {Q("key")}", scope, now)
            .Select(r => (ToStr(r["key"]), ToStr(r["value"]), Ms(r["expires"]))).ToList();

    /// <summary>
    /// Forgets every key in the scope, expired ones included (they're
    /// gone either way, and there's no reason to leave them behind).
    /// Returns how many live keys went.
    /// </summary>
    public int Clear(string scope, long now)
    {
        var count = All(scope, now).Count;   // best effort: counts only the live ones
        Execute($"DELETE FROM {Q(Table)} WHERE {Q("scope")} = @p1", scope);
        return count;
    }

    /// <summary>
    /// Drops every key that's already past its expiry. Reads and writes
    /// check the column themselves, so this is only about disk space.
    /// </summary>
    public int Prune(long now) =>
        Execute($"DELETE FROM {Q(Table)} WHERE {Q("expires")} IS NOT NULL AND {Q("expires")} <= @p1", now);

    // ==================================================================
    // transactions
    // ==================================================================

    private T Transaction<T>(Func<Tx, T> work)
    {
        Ensure();
        return db.With(null, null, (connection, open) =>
        {
            // Inside the caller's transaction the work joins it, and committing is left to whoever
            // opened it.
            if (open != null) return work(new Tx(connection, open));

            using var transaction = connection.BeginTransaction();
            var result = work(new Tx(connection, transaction));
            // Commit only comes after the work returns. On an exception the transaction is
            // disposed uncommitted and rolls back.
            transaction.Commit();
            return result;
        });
    }

    /// <summary>
    /// The bits a read-modify-write needs from the connection it owns:
    /// running a statement and reading rows, inside the caller's
    /// transaction rather than beside it.
    /// </summary>
    private readonly struct Tx
    {
        private readonly DbConnection connection;
        private readonly DbTransaction transaction;

        public Tx(DbConnection connection, DbTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        private DbCommand Command(string sql, object?[] parameters)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            for (var i = 0; i < parameters.Length; i++)
            {
                var p = command.CreateParameter();
                // The names are 1-based to match the @p1, @p2 placeholders in the SQL.
                p.ParameterName = "@p" + (i + 1).ToString(CultureInfo.InvariantCulture);
                // ADO.NET sends SQL NULL only for DBNull.Value, not for a plain null.
                p.Value = parameters[i] ?? DBNull.Value;
                command.Parameters.Add(p);
            }
            return command;
        }

        public int Execute(string sql, params object?[] parameters)
        {
            using var command = Command(sql, parameters);
            return command.ExecuteNonQuery();
        }

        public List<Dictionary<string, object?>> Rows(string sql, params object?[] parameters)
        {
            using var command = Command(sql, parameters);
            using var reader = command.ExecuteReader();
            return Database.ReadAll(reader);
        }
    }

    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
