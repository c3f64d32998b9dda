/*
 * Stores WebAuthn passkey accounts, passkey-only user profiles and credentials, either in a SQLite
 * file at a path or through a kScript.Data database whose dialect quotes every table and column
 * name. Each public operation goes through With, which prepares the schema once per instance and
 * then runs a delegate on a connection, with a transaction when asked for one. Multi-statement
 * writes (CreateUser, CreateAccount, ForgetUser) commit only after every statement succeeds. Races
 * are settled inside single SQL statements: a key conflict or zero affected rows reports false
 * rather than throwing. Byte values are stored raw in file mode and as base64 text otherwise, and
 * ReadBytes accepts either form.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using KScript.Data;
using KScript.Runtime;
using KScript.Syntax;
using static KScript.Runtime.Values;

namespace KScript.Auth;

/// <summary>
/// Passkeys persisted through kScript.Data: a <c>kscript_passkey_accounts</c> row <b>is</b> a passkey
/// account (its handle is the WebAuthn user handle), with credentials <c>WHERE</c> it. A ceremony's
/// verify and its sign-count advance are each one guarded statement, so concurrent assertions can't
/// both win. A null database uses the historical zero-dependency SQLite file.
/// </summary>
internal sealed class PasskeyStore
{
    /// <summary>
    /// Prefix that marks an id as a passkey-only user; NewUserId appends 32 hex digits from a fresh
    /// Guid, and IsUserId tests for it with an ordinal comparison.
    /// </summary>
    private const string UserPrefix = "ks-passkey:";
    public const string AccountsTable = "kscript_passkey_accounts";
    public const string CredentialsTable = "kscript_passkeys";
    public const string UsersTable = "kscript_passkey_users";
    /// <summary>
    /// The file path, used only when database is null; it is then also what Missing checks.
    /// </summary>
    private readonly string path;
    private readonly Database? database;
    private readonly bool autoCreate;
    /// <summary>
    /// Set once the schema is known to exist, by Ensure in database mode or OpenFile in file mode,
    /// and guarded by schemaLock, so the check runs once per store instance.
    /// </summary>
    private bool initialized;
    private readonly string accounts;
    private readonly string credentials;
    private readonly string users;
    /// <summary>
    /// Quoted owner column name, which differs by mode: the SQLite file uses user, the database
    /// tables use user_id.
    /// </summary>
    private readonly string user;
    /// <summary>
    /// File mode keeps bare table and column names because the SQLite schema in OpenFile declares
    /// them that way.
    /// </summary>
    public PasskeyStore(string path)
    {
        this.path = path;
        accounts = "accounts"; credentials = "credentials";
        users = "passkey_users"; user = "user";
    }
    /// <summary>
    /// When autoCreate is false, Ensure refuses to create tables and only checks that they exist.
    /// </summary>
    public PasskeyStore(Database database, bool autoCreate)
    {
        this.database = database; this.autoCreate = autoCreate;
        var q = database.Dialect;
        accounts = q.Quote(AccountsTable); credentials = q.Quote(CredentialsTable);
        users = q.Quote(UsersTable); user = q.Quote("user_id");
    }
    internal static bool IsUserId(string? id) => id?.StartsWith(UserPrefix, StringComparison.Ordinal) == true;
    internal static string NewUserId() => UserPrefix + Guid.NewGuid().ToString("N");
    private string Q(string name) => database!.Dialect.Quote(name);
    /// <summary>
    /// Database columns are text types, so bytes become base64 there; the file schema declares BLOB
    /// columns and takes the array directly.
    /// </summary>
    private object Bytes(byte[] value) => database is null ? value : Convert.ToBase64String(value);
    /// <summary>
    /// A byte[] comes back from SQLite BLOBs; anything else is treated as base64 text written by
    /// Bytes.
    /// </summary>
    private static byte[] ReadBytes(object? value) =>
        value is byte[] bytes ? bytes : Convert.FromBase64String(ToStr(value));
    /// <summary>
    /// Lets read-only calls return empty results in file mode without OpenFile creating the file
    /// and its directory.
    /// </summary>
    private bool Missing => database is null && !File.Exists(path);
    /// <summary>
    /// Runs work with a transaction only when transaction is true; the caller commits, and a
    /// transaction disposed without commit rolls back its statements.
    /// </summary>
    private T With<T>(Func<DbConnection, DbTransaction?, T> work, bool transaction = false)
    {
        if (database is not null)
        {
            Ensure();
            return database.With(null, CredentialsTable, (db, open) =>
            {
                // When database.With already supplies an open transaction, the work joins it
                // instead of starting a nested one.
                if (!transaction || open is not null) return work(db, open);
                using var tx = db.BeginTransaction(); return work(db, tx);
            });
        }
        using var db2 = OpenFile();
        if (!transaction) return work(db2, null);
        using var tx2 = db2.BeginTransaction(); return work(db2, tx2);
    }
    private SqliteConnection OpenFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var b = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        // Foreign keys must be on per connection in SQLite, or the cascade deletes declared below
        // would not fire.
        b.ForeignKeys = true;
        var db = new SqliteConnection(b.ConnectionString);
        try
        {
            db.Open();
            // Only the first successful open per instance creates the schema; later opens return
            // before any DDL runs.
            lock (schemaLock)
            {
                if (initialized) return db;
                using var create = Command(db, null, """
                    CREATE TABLE IF NOT EXISTS accounts (
                        rp TEXT NOT NULL, user TEXT NOT NULL, handle BLOB NOT NULL UNIQUE,
                        PRIMARY KEY (rp, user)
                    );
                    CREATE TABLE IF NOT EXISTS passkey_users (
                        id TEXT PRIMARY KEY, rp TEXT NOT NULL, profile TEXT NOT NULL,
                        FOREIGN KEY (rp, id) REFERENCES accounts(rp, user) ON DELETE CASCADE
                    );
                    CREATE TABLE IF NOT EXISTS credentials (
                        rp TEXT NOT NULL, id TEXT NOT NULL, user TEXT NOT NULL, public_key BLOB NOT NULL,
                        counter INTEGER NOT NULL, backup_eligible INTEGER NOT NULL, created_at TEXT NOT NULL,
                        PRIMARY KEY (rp, id), FOREIGN KEY (rp, user) REFERENCES accounts ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS credentials_owner ON credentials(rp, user);
                    """);
                create.ExecuteNonQuery();
                // A credentials table that lacks last_used_at gets the column added, because
                // Advance and ForUser both use it.
                using var column = Command(db, null,
                    "SELECT 1 FROM pragma_table_info('credentials') WHERE name = 'last_used_at'");
                if (column.ExecuteScalar() is null)
                {
                    using var alter = Command(db, null, "ALTER TABLE credentials ADD COLUMN last_used_at TEXT");
                    alter.ExecuteNonQuery();
                }
                initialized = true;
            }
            return db;
        }
        catch { db.Dispose(); throw; }
    }
    private readonly object schemaLock = new();
    /// <summary>
    /// Database-mode counterpart of the schema step in OpenFile, called by With before every
    /// operation.
    /// </summary>
    private void Ensure()
    {
        lock (schemaLock)
        {
            if (initialized) return;
            // Without autoCreate, missing tables throw a Config KScriptException that names the
            // migrate command instead of creating them.
            if (!autoCreate)
            {
                var present = database!.Tables(null);
                foreach (var table in new[] { AccountsTable, CredentialsTable, UsersTable })
                    if (!present.Contains(table))
                        throw new KScriptException($"The table {table} isn't in the database yet. Run kscript db migrate.", "Config");
                initialized = true;
                return;
            }
            // Builds the same three tables as the file schema, but with dialect types for keys,
            // long text and integers, plus the owner index on rp and user_id.
            var q = database!.Dialect;
            var textKey = q.KeyText;
            var longText = q.LongText;
            foreach (var sql in q.CreateTable(AccountsTable, new[] { $"{Q("rp")} {textKey} NOT NULL", $"{user} {textKey} NOT NULL",
                        $"{Q("handle")} {textKey} NOT NULL UNIQUE", $"PRIMARY KEY ({Q("rp")}, {user})" }, Array.Empty<TableIndex>(), true)
                    .Concat(q.CreateTable(UsersTable, new[] { $"{Q("id")} {textKey} PRIMARY KEY",
                        $"{Q("rp")} {textKey} NOT NULL", $"{Q("profile")} {longText} NOT NULL",
                        $"FOREIGN KEY ({Q("rp")}, {Q("id")}) REFERENCES {Q(AccountsTable)} ({Q("rp")}, {user}) ON DELETE CASCADE" }, Array.Empty<TableIndex>(), true))
                    .Concat(q.CreateTable(CredentialsTable, new[] { $"{Q("rp")} {textKey} NOT NULL", $"{Q("id")} {textKey} NOT NULL",
                        $"{user} {textKey} NOT NULL", $"{Q("public_key")} {longText} NOT NULL", $"{Q("counter")} {q.BigInteger} NOT NULL",
                        $"{Q("backup_eligible")} {q.BigInteger} NOT NULL", $"{Q("created_at")} {textKey} NOT NULL",
                        $"{Q("last_used_at")} {textKey}", $"PRIMARY KEY ({Q("rp")}, {Q("id")})",
                        $"FOREIGN KEY ({Q("rp")}, {user}) REFERENCES {Q(AccountsTable)} ({Q("rp")}, {user}) ON DELETE CASCADE" },
                        new[] { new TableIndex("ix_kscript_passkeys_owner", new[] { "rp", "user_id" }, false) }, true)))
                database.Execute(null, new SqlStatement(sql, []), null);
            initialized = true;
        }
    }
    private static DbCommand Command(DbConnection db, DbTransaction? transaction, string sql, params object?[] parameters)
    {
        var c = db.CreateCommand(); c.Transaction = transaction; c.CommandText = sql;
        for (var i = 0; i < parameters.Length; i++)
        {
            var p = c.CreateParameter(); p.ParameterName = "@p" + (i + 1).ToString(CultureInfo.InvariantCulture); p.Value = parameters[i] ?? DBNull.Value; c.Parameters.Add(p);
        }
        return c;
    }
    /// <summary>
    /// Reads every row into arrays before the reader closes, mapping DBNull to null so callers can
    /// test with is null.
    /// </summary>
    private static List<object?[]> Rows(DbConnection db, DbTransaction? tx, string sql, params object?[] parameters)
    {
        using var c = Command(db, tx, sql, parameters); using var r = c.ExecuteReader();
        var rows = new List<object?[]>(); while (r.Read()) { var row = new object?[r.FieldCount]; for (var i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i); rows.Add(row); }
        return rows;
    }
    private static int Execute(DbConnection db, DbTransaction? tx, string sql, params object?[] parameters)
    {
        using var c = Command(db, tx, sql, parameters); return c.ExecuteNonQuery();
    }
    /// <summary>
    /// Any DbException, such as a duplicate key or a failed foreign key, counts as not inserted,
    /// and so does an INSERT ... SELECT that matched no row.
    /// </summary>
    private static bool Inserted(DbConnection db, DbTransaction? tx, string sql, params object?[] parameters)
    {
        try { return Execute(db, tx, sql, parameters) == 1; } catch (DbException) { return false; }
    }
    /// <summary>
    /// Providers may return backup_eligible as a bool or as an integer; any non-zero integer counts
    /// as true.
    /// </summary>
    private static bool Truthy(object? value) => value is bool b ? b : Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    /// <summary>The account's stable WebAuthn handle, minting one on first ceremony - the
    /// <c>INSERT</c> plus <c>SELECT</c> pair: a concurrent first registration lands exactly one
    /// handle, and whichever the statements chose is the one everyone reads back.</summary>
    public byte[] Handle(string rp, string id) => With((db, tx) =>
    {
        // Reads the existing handle first, so a known account never gets a second one.
        var select = $"SELECT handle FROM {accounts} WHERE rp = @p1 AND {user} = @p2";
        if (Rows(db, tx, select, rp, id).FirstOrDefault() is { } row) return ReadBytes(row[0]);
        // The insert result is ignored: if a concurrent call already inserted the row, the key
        // conflict is swallowed and the reread below returns that caller's handle.
        Inserted(db, tx, $"INSERT INTO {accounts}(rp, {user}, handle) VALUES (@p1, @p2, @p3)", rp, id, Bytes(RandomNumberGenerator.GetBytes(32)));
        // Indexing [0] assumes a row now exists; if both the insert and any concurrent insert
        // failed, this throws.
        return ReadBytes(Rows(db, tx, select, rp, id)[0][0]);
    });
    /// <summary>
    /// One credential as shown to its owner; LastUsed stays null until Advance first records a
    /// sign-in.
    /// </summary>
    internal sealed record Listed(string Id, string Created, string? LastUsed, bool BackupEligible);
    /// <summary>
    /// Results are ordered by creation stamp, with id breaking ties, so listings stay stable.
    /// </summary>
    public List<Listed> ForUser(string rp, string id) => With((db, tx) =>
        Rows(db, tx, $"SELECT id, created_at, last_used_at, backup_eligible FROM {credentials} WHERE rp = @p1 AND {user} = @p2 ORDER BY created_at, id", rp, id)
            .Select(r => new Listed(ToStr(r[0]), ToStr(r[1]), r[2] is null ? null : ToStr(r[2]), Truthy(r[3]))).ToList());
    /// <summary>
    /// Everything needed to verify an assertion, including the account handle from the joined
    /// accounts row.
    /// </summary>
    internal sealed record Credential(string User, byte[] Handle, byte[] Key, uint Counter, bool BackupEligible);
    /// <summary>
    /// Returns null when no credential has this id under the rp; a stored counter outside the uint
    /// range makes Convert.ToUInt32 throw.
    /// </summary>
    public Credential? Find(string rp, string id) => With((db, tx) =>
        Rows(db, tx, $"SELECT c.{user}, a.handle, c.public_key, c.counter, c.backup_eligible FROM {credentials} c\n        JOIN {accounts} a ON a.rp = c.rp AND a.{user} = c.{user} WHERE c.rp = @p1 AND c.id = @p2", rp, id)
            .FirstOrDefault() is { } row ? new Credential(ToStr(row[0]), ReadBytes(row[1]), ReadBytes(row[2]), Convert.ToUInt32(row[3], CultureInfo.InvariantCulture), Truthy(row[4])) : null);
    public bool Add(string rp, string id, string owner, byte[] handle, byte[] key, uint counter, bool eligible) => With((db, tx) =>
        AddTo(db, tx, rp, id, owner, handle, key, counter, eligible));
    /// <summary>
    /// Inserts only when an account row exists for this rp and owner with the same handle; a
    /// mismatched handle selects nothing, so the result is false rather than a new credential.
    /// </summary>
    private bool AddTo(DbConnection db, DbTransaction? tx, string rp, string id, string owner, byte[] handle, byte[] key, uint counter, bool eligible) =>
        Inserted(db, tx, $"""
            INSERT INTO {credentials}(rp, id, {user}, public_key, counter, backup_eligible, created_at)
            SELECT rp, @p2, {user}, @p5, @p6, @p7, @p8 FROM {accounts} WHERE rp = @p1 AND {user} = @p3 AND handle = @p4
            """, rp, id, owner, Bytes(handle), Bytes(key), (long)counter, eligible ? 1L : 0L, AuthApp.Stamp());
    /// <summary>
    /// The profile's id entry is the owner key; a missing key or a non-string value throws before
    /// any SQL runs.
    /// </summary>
    public bool CreateUser(string rp, Dictionary<string, object?> profile, string id, byte[] handle, byte[] key, uint counter, bool eligible)
    {
        var owner = (string?)profile["id"]!;
        return With((db, tx) =>
        {
            // The account, the profile and the first credential are written in one transaction;
            // the first failure returns false and leaves the earlier inserts uncommitted.
            if (!Inserted(db, tx, $"INSERT INTO {accounts}(rp, {user}, handle) VALUES (@p1, @p2, @p3)", rp, owner, Bytes(handle))
                || !Inserted(db, tx, $"INSERT INTO {users}(id, rp, profile) VALUES (@p1, @p2, @p3)", owner, rp, ToJson(profile))
                || !AddTo(db, tx, rp, id, owner, handle, key, counter, eligible)) return false;
            tx?.Commit(); return true;
        }, true);
    }
    /// <summary>
    /// Like CreateUser but with no profile row, for an owner who already exists outside the passkey
    /// users table.
    /// </summary>
    public bool CreateAccount(string rp, string owner, byte[] handle, string id, byte[] key, uint counter, bool eligible) => With((db, tx) =>
    {
        if (!Inserted(db, tx, $"INSERT INTO {accounts}(rp, {user}, handle) VALUES (@p1, @p2, @p3)", rp, owner, Bytes(handle))
            || !AddTo(db, tx, rp, id, owner, handle, key, counter, eligible)) return false;
        tx?.Commit(); return true;
    }, true);
    /// <summary>Whether the user has at least one passkey.</summary>
    public bool HasCredentials(string owner) => !Missing && With((db, tx) =>
        Rows(db, tx, $"SELECT 1 FROM {credentials} WHERE {user} = @p1", owner).Count > 0);
    /// <summary>
    /// Ids without the passkey prefix return null without a query.
    /// </summary>
    public Dictionary<string, object?>? User(string id)
    {
        if (!IsUserId(id) || Missing) return null;
        return With((db, tx) =>
        {
            var row = Rows(db, tx, $"SELECT profile FROM {users} WHERE id = @p1", id).FirstOrDefault();
            return row is null ? null : (Dictionary<string, object?>)ParseJson(ToStr(row[0]))!;
        });
    }
    /// <summary>
    /// Returns true only when exactly one profile row was replaced; an unknown id gives false.
    /// </summary>
    public bool UpdateUser(string id, Dictionary<string, object?> profile) => With((db, tx) => Execute(db, tx, $"UPDATE {users} SET profile = @p1 WHERE id = @p2", ToJson(profile), id) == 1);
    public IEnumerable<Dictionary<string, object?>> Users()
    {
        // Returns an empty sequence in file mode when the file is absent instead of creating it.
        if (Missing) return Enumerable.Empty<Dictionary<string, object?>>();
        return With((db, tx) => Rows(db, tx, $"SELECT profile FROM {users}").Select(r => (Dictionary<string, object?>)ParseJson(ToStr(r[0]))!).ToList());
    }
    /// <summary>
    /// Reports zero for a missing file; otherwise reads the single count(*) value.
    /// </summary>
    public int UserCount() => Missing ? 0 : With((db, tx) => Convert.ToInt32(Rows(db, tx, $"SELECT count(*) FROM {users}")[0][0], CultureInfo.InvariantCulture));
    /// <summary>
    /// Compare-and-swap on the sign count: the update matches only if counter, key and owner still
    /// equal what Find returned. With a stored counter of 5, two concurrent assertions both read 5
    /// and write 6; the first updates one row, the second matches none and gets false.
    /// </summary>
    public bool Advance(string rp, string id, Credential credential, uint counter) => With((db, tx) =>
        Execute(db, tx, $"""
            UPDATE {credentials} SET counter = @p1, last_used_at = @p2
            WHERE rp = @p3 AND id = @p4 AND counter = @p5 AND public_key = @p6 AND {user} = @p7
            """, (long)counter, AuthApp.Stamp(), rp, id, (long)credential.Counter, Bytes(credential.Key), credential.User) == 1);
    /// <summary>Remove one credential, atomically provided the user keeps at least one way to sign in
    /// (another credential, or a password) - never strand an account, and judge the survivors in the
    /// same statement as the deletion.</summary>
    public bool Revoke(string rp, string owner, string id, bool keepLast) => With((db, tx) =>
        Execute(db, tx, $"""
            DELETE FROM {credentials} WHERE rp = @p1 AND {user} = @p2 AND id = @p3
            AND ((@p4 = 0 AND NOT EXISTS (SELECT 1 FROM {users} WHERE id = @p2))
              OR EXISTS (SELECT 1 FROM (SELECT id FROM {credentials} WHERE rp = @p1 AND {user} = @p2 AND id <> @p3) others))
            """, rp, owner, id, keepLast ? 1L : 0L) == 1);
    /// <summary>
    /// Removes the owner from every rp.
    /// </summary>
    public void ForgetUser(string owner)
    {
        if (Missing) return;
        With((db, tx) => {
            // Deletes children before parents (credentials, then profiles, then accounts) so
            // foreign keys hold without relying on cascades, all in one transaction.
            Execute(db, tx, $"DELETE FROM {credentials} WHERE {user} = @p1", owner); Execute(db, tx, $"DELETE FROM {users} WHERE id = @p1", owner); Execute(db, tx, $"DELETE FROM {accounts} WHERE {user} = @p1", owner); tx?.Commit(); return true;
        }, true);
    }
}
