/*
 * Opens and shares database handles for scripts, and runs their statements on the right connection
 * and transaction. For picks a handle: a per-host SQLite memory database for sandboxes and tests
 * (the test one built by running the project's migrations), or else one handle cached per dialect
 * and connection string. Every statement goes through With, which uses the interpreter's own
 * transaction, else the running test's, else a fresh connection it closes afterwards.
 * InTransaction opens a real transaction for the outermost block and savepoints for nested ones,
 * while afterCommit holds callbacks until the outermost block finishes. All of a test's statements
 * run in one transaction that is rolled back when the test ends.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using KScript.Data.Migrations;
using KScript.Projects;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;

namespace KScript.Data;

/// <summary>
/// Handles from For are shared by every caller resolving the same settings, so per-instance state
/// is shared too: the kept memory connection, the zone, the transaction tables and the model lock.
/// </summary>
internal sealed class Database : IKObject
{
    /// <summary>
    /// Handles keyed by dialect name, a bar and the connection string, so one connection string
    /// under two dialects gives two handles. Memory databases made by InMemory are never added
    /// here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Database> Open = new ConcurrentDictionary<string, Database>(StringComparer.Ordinal);

    /// <summary>
    /// The extra connection Connect opens for a memory database, held until AfterFile or CloseAll
    /// disposes it; null for other databases or once closed.
    /// </summary>
    private DbConnection? keeper;

    private Database(DatabaseSettings settings)
    {
        this.Settings = settings;
    }

    public DatabaseSettings Settings { get; }

    public Dialect Dialect => Settings.Dialect;

    /// <returns>The database the file runs against.</returns>
    public static Database For(KScriptHost host, string folder, string? name = null)
    {
        // Only the default connection (no name, or "main") is redirected. A host with
        // MemoryDatabase gets its sandbox database, and a host running a test file gets the test
        // database unless ForTest returns null for a project set to "config". Named connections
        // always use the resolved settings.
        if (host != null && (name == null || name == "main"))
            if (host.MemoryDatabase) return ForSandbox(host).InZoneOf(folder);
            else
            {
                // AppFolders.TestHost, when set, is the host whose test file and items decide,
                // ahead of the calling host.
                KScriptHost testHost = AppFolders.TestHost ?? host;
                if (testHost.TestFile != null)
                {
                    Database? test = Database.ForTest(testHost, folder);
                    if (test != null) return test.InZoneOf(folder);
                }
            }

        DatabaseSettings settings = DatabaseSettings.Resolve(host, folder, name);
        // GetOrAdd makes equal settings resolve to one shared handle.
        return Open.GetOrAdd(settings.Dialect.Name + '|' + settings.ConnectionString, new Func<string, Database>(delegate
        {
            return new Database(settings);
        })).InZoneOf(folder);
    }

    public TimeZoneInfo? Zone { get; private set; }

    /// <summary>
    /// The zone is looked up only on the first call, so a handle shared by several folders keeps
    /// the first folder's project zone. StoredDates.Zone, a static, is reset on every call, so it
    /// follows the handle resolved most recently.
    /// </summary>
    private Database InZoneOf(string folder)
    {
        if (Zone == null)
            Zone = ProjectConfig.FindAndLoad(folder)?.Zone ?? ProjectConfig.DefaultZone;
        StoredDates.Zone = Zone;
        return this;
    }

    public static Database For(CallContext call, string? name = null)
    {
        // A call with no module falls back to the host's working directory.
        return For(call.Host, call.Module?.Directory ?? call.Host.WorkingDirectory, name);
    }

    /// <summary>
    /// Called at the start of every With, so any statement, savepoints included, throws while the
    /// host's items hold the migration marker.
    /// </summary>
    private static void ReadingMigration(KScriptHost? host)
    {
        if (host == null) return;
        bool migrating;
        // host.Items is shared, so it is read under its own lock, as ForTest and ForSandbox do.
        lock (host.Items) migrating = host.Items.ContainsKey("KScript.Data.Migration");
        if (migrating)
            throw new KScriptException("A migration uses the database inside Run { }. The rest of the file runs when kscript reads its steps, before any of them (and for db status and db diff too), so put this in a Run block where it should happen.", "Migration");
    }

    private const string TestKey = "KScript.Data.TestDatabase";

    /// <summary>
    /// When set, Command appends every statement it builds here, in order. Savepoint statements are
    /// included, but the raw ones With issues around test statements are not.
    /// </summary>
    internal static List<SqlStatement>? Log { get; set; }

    public static Database For(CallContext call, ModelInfo model)
    {
        // The model's Connection names the connection; null gives the default one.
        Database database = Database.For(call, model.Connection);
        if (model.AutoCreate) database.EnsureModelTable(call.Interpreter, model);
        return database;
    }

    /// <summary>Creates <paramref name="model"/>'s table and its many-to-many pivots if they aren't there, and the tables they depend on first.</summary>
    private void EnsureModelTable(Interpreter interpreter, ModelInfo model)
    {
        // Inside a transaction, a running test's included, the tables are ensured without the
        // modelTables lock. Outside one, the lock keeps two callers from checking and creating the
        // same tables at once.
        if (Current(interpreter) != null)
        {
            Ensure();
            return;
        }
        lock (modelTables) Ensure();

        void Ensure()
        {
            // The table list is read once, and Visit adds each table it creates to it, so a model
            // reached by two paths is created once.
            HashSet<string> existing = Tables(interpreter).ToHashSet(StringComparer.Ordinal);
            Visit(model, new HashSet<string>(StringComparer.Ordinal), existing);
        }

        void Visit(ModelInfo current, HashSet<string> visiting, HashSet<string> existing)
        {
            // A table already in the database ends the walk there, so its own dependencies aren't
            // visited.
            if (existing.Contains(current.Table)) return;
            // visiting holds the tables on the current path. Meeting one again means a BelongsTo
            // cycle, such as A belonging to B and B to A, which has no creation order, so it is
            // refused.
            if (!visiting.Add(current.Table))
                throw new KScriptException($"The models using '{current.Table}' reference one another. Create their tables with migrations.", "Config");

            // The table carrying the key has to exist before the table pointing to it, unless the two are the same table.
            foreach (Relation relation in current.Relations.Values.Where(delegate (Relation r) { return r.Kind == RelationKind.BelongsTo; }))
            {
                ModelInfo target = relation.Target;
                // A self reference needs no earlier table.
                if (target.Table == current.Table) continue;
                // Targets that aren't auto-created, or that live on another connection, are
                // skipped, so a missing one of that kind isn't created here.
                if (!target.AutoCreate || target.Connection != current.Connection) continue;
                Visit(target, visiting, existing);
            }

            // Created only after every dependency it can reach, so a child comes after its
            // parents.
            CreateModelTable(interpreter, current);
            // Taken off the path and marked existing, so a sibling that reaches the same table
            // skips it instead of reporting a cycle.
            visiting.Remove(current.Table);
            existing.Add(current.Table);
        }
    }

    /// <returns><c>false</c> if the table was already there.</returns>
    internal bool CreateModelTable(Interpreter interpreter, ModelInfo model)
    {
        // Read before the create statements run, so the result tells whether this call made the
        // table.
        bool existed = Tables(interpreter).Contains(model.Table);
        // Each statement the dialect returns runs on its own and passes the table name on for
        // error translation.
        foreach (string text in this.Dialect.CreateTable(model, true))
            Execute(interpreter, new SqlStatement(text), table: model.Table);

        // Listed again after the create, because the pivot check below needs the current set of
        // tables.
        List<string> tables = Tables(interpreter);
        // A pivot is made only when the other side's table already exists and the pivot doesn't,
        // so with the target still missing, this call makes no pivot.
        IEnumerable<Relation> manyToMany = model.Relations.Values.Where(delegate (Relation r)
        {
            return r.Kind == RelationKind.ManyToMany
                && tables.Contains(r.Target.Table)
                && !tables.Contains(r.Pivot);
        });
        foreach (Relation relation in manyToMany)
        {
            foreach (string text in this.Dialect.CreatePivot(relation, true))
                Execute(interpreter, new SqlStatement(text), table: relation.Pivot);
            // Added to the list so that two relations naming the same pivot create it once.
            tables.Add(relation.Pivot);
        }
        return !existed;
    }

    /// <summary>
    /// Bookkeeping for one open transaction: the connection and transaction statements run on, how
    /// many savepoints are nested in it, whether Commit was tried, and whether it is a test's
    /// rolled-back transaction.
    /// </summary>
    private sealed class TransactionState
    {
        public DbConnection? Connection;

        public DbTransaction? Transaction;

        /// <summary>
        /// Savepoints open inside this transaction; the next nested block's savepoint is named
        /// after Depth + 1.
        /// </summary>
        public int Depth;

        /// <summary>
        /// Set once Commit has been tried, whether or not it succeeded.
        /// </summary>
        public bool Finished;

        /// <summary>
        /// Marks the test transaction, the only kind With wraps in a per-statement savepoint on
        /// PostgreSQL.
        /// </summary>
        public bool Test;
    }

    /// <summary>The running test's transaction, rolled back when the test ends.</summary>
    private readonly ConditionalWeakTable<KScriptHost, TransactionState> testTransactions = new ConditionalWeakTable<KScriptHost, TransactionState>();

    public string Name => Settings.Name;

    public string TypeName => "database";

    public string ToText()
    {
        return $"{this.Dialect.Name} database '{Name}' ({Settings.Where})";
    }

    public override string ToString()
    {
        return ToText();
    }

    /// <summary>
    /// Equal to a DefaultDatabase that resolves to this same handle; otherwise equal only to
    /// itself, by reference.
    /// </summary>
    public override bool Equals(object? obj)
    {
        DefaultDatabase? def = obj as DefaultDatabase;
        if (def != null) return def.Resolve() == this;
        return obj == this;
    }

    public override int GetHashCode()
    {
        // Identity hash, matching the reference comparison in Equals.
        return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "name" => Name,
            "driver" => Dialect.Name,
            "file" => Settings.File,
            _ => null,
        };
        // "file" counts as found even when the settings have no file and the value is null. For
        // any other name, a null value means the member is unknown.
        return value != null || name == "file";
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        // Scripts can call no methods on a database value.
        result = null;
        return false;
    }

    internal DbConnection OpenConnection()
    {
        return Connect();
    }

    /// <summary>
    /// A shared memory database is gone once its last connection closes, so one connection to it is kept open beside
    /// the others.
    /// </summary>
    private DbConnection Connect()
    {
        try
        {
            // A file database's folder is created first, so opening doesn't fail on a missing
            // directory.
            if (Settings.File != null)
                Directory.CreateDirectory(Path.GetDirectoryName(Settings.File)!);
            DbConnection connection = Dialect.Open(Settings);
            // The keeper is opened at most once per handle. The check outside the lock avoids
            // locking on every call, and ??= inside it stops a second keeper when two threads
            // arrive together.
            if (Settings.Memory && keeper == null)
            {
                lock (Open)
                    keeper ??= Dialect.Open(Settings);
            }
            return connection;
        }
        catch (Exception e) when (e is DbException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or TimeoutException)
        {
            // The listed failures become one Connection error naming the dialect, the database and
            // where it is; other exceptions pass through unchanged. A PostgreSQL error gives its
            // bare message text. A trailing period is trimmed before one is added, so "timeout."
            // and "timeout" both end the message as "timeout.".
            string reason = e is Npgsql.PostgresException
                ? ((Npgsql.PostgresException)e).MessageText
                : e.Message;
            throw new KScriptException($"Can't open the {Dialect.Name} database '{Name}' ({Settings.Where}): {reason.TrimEnd('.')}.", "Connection", e);
        }
    }

    public T With<T>(Interpreter interpreter, string? table, Func<DbConnection, DbTransaction?, T> work)
    {
        return With(interpreter, table, work, true);
    }

    /// <summary>
    /// The shared path for every statement: work runs on the active transaction's connection or on
    /// a fresh one, and driver errors come back as KScriptExceptions.
    /// </summary>
    private T With<T>(Interpreter? interpreter, string? table, Func<DbConnection, DbTransaction?, T> work, bool guarded)
    {
        ReadingMigration(interpreter?.Host);
        // A test that hasn't begun its transaction yet starts it here, so a test's first statement
        // opens the transaction that all its later statements join.
        TransactionState? state = Current(interpreter) ?? BeginTest(interpreter);
        DbConnection connection = state?.Connection;
        // With no transaction, a new connection serves only this call and is disposed in finally.
        if (connection == null) connection = Connect();
        // Savepoint passes guarded false, so its own SAVEPOINT, RELEASE and ROLLBACK TO statements
        // run unwrapped.
        bool guard = guarded && state != null && state.Test && Dialect is PostgresDialect;
        try
        {
            // A failed statement ends a PostgreSQL transaction, and everything after it then answers “transaction
            // aborted” until a ROLLBACK, so in a test each statement runs inside a savepoint it can be rolled back to.
            if (guard)
                Raw(connection, state!.Transaction, "SAVEPOINT kscript_test_statement");
            T result = work(connection, state?.Transaction);
            if (guard)
                Raw(connection, state!.Transaction, "RELEASE SAVEPOINT kscript_test_statement");
            return result;
        }
        catch (DbException error)
        {
            if (guard)
                Raw(connection, state!.Transaction, "ROLLBACK TO SAVEPOINT kscript_test_statement");
            // The dialect may turn the error into a more specific KScriptException, given the
            // table name. When it returns null, the driver's message is wrapped as a Query error.
            // Only DbException is handled here.
            throw Dialect.Translate(error, table) ?? new KScriptException(error.Message, "Query", error);
        }
        finally
        {
            // A connection that belongs to a transaction is kept open until the transaction ends.
            if (state == null) connection.Dispose();
        }
    }

    /// <summary>
    /// Builds a command on the given connection and transaction, notes the statement in QueryLog,
    /// and binds its parameters by position.
    /// </summary>
    private DbCommand Command(DbConnection connection, DbTransaction? transaction, SqlStatement statement, Interpreter? interpreter)
    {
        QueryLog.Note(interpreter, this, statement);
        DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = statement.Text;
        for (int i = 0; i < statement.Parameters.Count; i++)
        {
            DbParameter parameter = command.CreateParameter();
            // Parameters are named by position, so the statement text refers to them that way:
            // three values bind @p1, @p2 and @p3. A null value is sent as DBNull.Value.
            parameter.ParameterName = "@p" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            parameter.Value = statement.Parameters[i] ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        Log?.Add(statement);
        return command;
    }

    /// <summary>
    /// Runs text directly, skipping QueryLog, Log and parameters; With uses it for its test
    /// savepoints.
    /// </summary>
    private static void Raw(DbConnection connection, DbTransaction? transaction, string sql)
    {
        using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public List<Dictionary<string, object?>> Rows(Interpreter interpreter, SqlStatement statement, string? table = null)
    {
        return With(interpreter, table, delegate (DbConnection connection, DbTransaction? transaction)
        {
            using DbCommand command = Command(connection, transaction, statement, interpreter);
            using DbDataReader reader = command.ExecuteReader();
            return ReadAll(reader);
        });
    }

    /// <summary>
    /// Reads every remaining row into a map from column name to value, with database nulls as null.
    /// When two columns share a name, the later column's value wins.
    /// </summary>
    internal static List<Dictionary<string, object?>> ReadAll(DbDataReader reader)
    {
        List<Dictionary<string, object?>> rows = new List<Dictionary<string, object?>>();
        while (reader.Read())
        {
            Dictionary<string, object?> row = new Dictionary<string, object?>(StringComparer.Ordinal);
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>A statement run for its effect: an INSERT, UPDATE or DELETE. Returns the number of rows it touched.</summary>
    public int Execute(Interpreter interpreter, SqlStatement statement, string? table = null)
    {
        return With(interpreter, table, delegate (DbConnection connection, DbTransaction? transaction)
        {
            using DbCommand command = Command(connection, transaction, statement, interpreter);
            return command.ExecuteNonQuery();
        });
    }

    /// <summary>A statement's rows, or the number of rows it changed when it returns none.</summary>
    public object Run(Interpreter interpreter, SqlStatement statement)
    {
        return With<object>(interpreter, null, delegate (DbConnection connection, DbTransaction? transaction)
        {
            using DbCommand command = Command(connection, transaction, statement, interpreter);
            using DbDataReader reader = command.ExecuteReader();
            // A statement with no result columns reports RecordsAffected as a double. Any other
            // statement returns its rows, even when there are none.
            return reader.FieldCount == 0 ? (double)reader.RecordsAffected : ReadAll(reader);
        });
    }

    public List<string> Tables(Interpreter interpreter)
    {
        // Each row of the dialect's tables query gives one table name, taken from its first
        // column.
        return this.Rows(interpreter, new SqlStatement(this.Dialect.TablesQuery))
            .Select(delegate (Dictionary<string, object?> r) { return Values.ToStr(r.Values.First()); })
            .ToList();
    }

    /// <summary>The transaction running on <paramref name="interpreter"/>, or else the running test's.</summary>
    private TransactionState? Current(Interpreter? interpreter)
    {
        // Without an interpreter there is no transaction, even during a test.
        if (interpreter == null) return null;
        // A registered state with no connection is ignored.
        if (transactions.TryGetValue(interpreter, out TransactionState? state) && state.Connection != null) return state;
        KScriptHost testHost = AppFolders.TestHost ?? interpreter.Host;
        // The test transaction counts only while the test host is running a test, and only once
        // BeginTest has registered it.
        if (!testHost.TestRunning || !testTransactions.TryGetValue(testHost, out state)) return null;
        return state;
    }

    /// <summary>
    /// Registers an outside connection and transaction as the interpreter's current one, so With
    /// and InTransaction use them until the returned object is disposed. It replaces any state the
    /// interpreter had, and disposing removes the entry outright.
    /// </summary>
    internal IDisposable Lend(Interpreter interpreter, DbConnection connection, DbTransaction transaction)
    {
        transactions.AddOrUpdate(interpreter, new TransactionState { Connection = connection, Transaction = transaction });
        return new Lent(delegate { transactions.Remove(interpreter); });
    }

    /// <summary>
    /// Counts a running test's transaction too, unlike InAnyTransaction, which looks only at open
    /// transaction blocks.
    /// </summary>
    public bool InTransaction(Interpreter interpreter) => Current(interpreter) != null;

    /// <summary>
    /// Runs <paramref name="work"/> in one transaction, nested blocks becoming savepoints.
    /// </summary>
    public T InTransaction<T>(Interpreter interpreter, Func<T> work, int retries = 0, IsolationLevel isolation = IsolationLevel.Unspecified)
    {
        // Measured once, before the first try. Only a block that found no transaction around it is
        // retried; a nested one rethrows for the block around it.
        bool outermost = Current(interpreter) == null;
        for (int tried = 0; ; tried++)
        {
            try
            {
                return Once(interpreter, work, isolation);
            }
            catch (KScriptException ex)
            {
                // A busy database can pass, so after a pause the outermost block runs again.
                if (!outermost || tried >= retries || !IsBusy(ex)) throw;
                // The wait grows by 20 ms per try: with retries set to 3, the block runs up to
                // four times, pausing 20, 40 and 60 ms between runs.
                System.Threading.Thread.Sleep(20 * (tried + 1));
            }
        }
    }

    /// <summary>The driver's error is wrapped, so its inner exception is what the dialect checks.</summary>
    private bool IsBusy(KScriptException ex)
    {
        return ex.InnerException != null && Dialect.IsBusy(ex.InnerException);
    }

    /// <summary>
    /// Runs a savepoint statement through Command, so it is noted and logged, but outside With's
    /// per-statement test guard.
    /// </summary>
    private void Savepoint(Interpreter? interpreter, string sql)
    {
        With<int>(interpreter, null, delegate (DbConnection connection, DbTransaction? transaction)
        {
            using DbCommand command = Command(connection, transaction, new SqlStatement(sql), interpreter);
            return command.ExecuteNonQuery();
        }, guarded: false);
    }

    /// <returns>Whether the callback waits for a commit, or ran at once outside a transaction block.</returns>
    public static bool AfterCommit(Interpreter? interpreter, Action work)
    {
        // Queues the callback on the innermost open block. With no block open, even inside a
        // test's transaction, the callback runs at once.
        if (interpreter != null && afterCommit.TryGetValue(interpreter, out Stack<List<Action>>? stack) && stack.Count > 0)
        {
            stack.Peek().Add(work);
            return true;
        }
        work();
        return false;
    }

    /// <returns>Whether a transaction block is running on <paramref name="interpreter"/>.</returns>
    public static bool InAnyTransaction(Interpreter? interpreter)
    {
        return interpreter != null && afterCommit.TryGetValue(interpreter, out Stack<List<Action>>? stack) && stack.Count > 0;
    }

    /// <summary>
    /// Wraps OnceIn with an after-commit list for this block. Each attempt in InTransaction's retry
    /// loop gets a fresh list, so a failed attempt's callbacks are dropped.
    /// </summary>
    private T Once<T>(Interpreter? interpreter, Func<T> work, IsolationLevel isolation)
    {
        // Without an interpreter there is nowhere to keep callbacks, so the block runs without a
        // list.
        if (interpreter == null) return OnceIn(interpreter, work, isolation);
        Stack<List<Action>> stack = afterCommit.GetOrCreateValue(interpreter);
        List<Action> mine = new List<Action>();
        stack.Push(mine);
        bool committed = false;
        try
        {
            T result = OnceIn(interpreter, work, isolation);
            committed = true;
            return result;
        }
        catch (Exception ex) when (Commits(ex))
        {
            // Return, break and continue signals leave the block normally, so its callbacks are
            // kept, as on success.
            committed = true;
            throw;
        }
        finally
        {
            // Popped whatever the outcome, and a failed block's callbacks never run. An outermost
            // block inside a test's transaction is only a savepoint, yet its callbacks run when it
            // ends, because no block surrounds it.
            stack.Pop();
            // A nested block's callbacks wait on the block around it, so they fire once the outermost one commits.
            if (committed && stack.Count > 0)
                stack.Peek().AddRange(mine);
            else if (committed) foreach (Action action in mine) action();
        }
    }

    /// <summary>
    /// Opens a real transaction when none is running, or else a savepoint inside the running one;
    /// isolation applies only to a real transaction.
    /// </summary>
    private T OnceIn<T>(Interpreter? interpreter, Func<T> work, IsolationLevel isolation)
    {
        TransactionState? current = Current(interpreter) ?? BeginTest(interpreter);
        if (current != null)
        {
            // Inside a transaction already, the block becomes a savepoint.
            int depth = ++current.Depth;
            // Named by depth, so nested blocks get distinct names: a block inside a transaction
            // gets kscript_1, and a block inside that gets kscript_2.
            string savepoint = "kscript_" + depth.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Savepoint(interpreter, "SAVEPOINT " + savepoint);
            try
            {
                T nested = work();
                Savepoint(interpreter, "RELEASE SAVEPOINT " + savepoint);
                return nested;
            }
            catch (Exception ex) when (Commits(ex))
            {
                // A return, break or continue keeps the block's work and releases the savepoint,
                // as on success.
                Savepoint(interpreter, "RELEASE SAVEPOINT " + savepoint);
                throw;
            }
            catch
            {
                // Any other failure undoes the block's work back to its savepoint, releases the
                // savepoint and rethrows, leaving the surrounding transaction open.
                Savepoint(interpreter, "ROLLBACK TO SAVEPOINT " + savepoint);
                Savepoint(interpreter, "RELEASE SAVEPOINT " + savepoint);
                throw;
            }
            finally
            {
                // Decremented on every exit, so the next sibling block reuses the same savepoint
                // name.
                current.Depth--;
            }
        }

        // This connection serves the whole transaction. It is registered in transactions, so
        // statements run inside work reach it through Current.
        DbConnection connection = Connect();
        TransactionState state = new TransactionState { Connection = connection };
        try
        {
            state.Transaction = connection.BeginTransaction(isolation);
            transactions.AddOrUpdate(interpreter!, state);
            try
            {
                T result = work();
                Commit(state);
                return result;
            }
            catch (Exception ex) when (Commits(ex))
            {
                // Leaving the block with return, break or continue still commits it.
                Commit(state);
                throw;
            }
            catch
            {
                // A Commit that was tried and threw is not followed by a rollback.
                if (!state.Finished) state.Transaction.Rollback();
                throw;
            }
        }
        finally
        {
            // Whatever the outcome, the interpreter is unregistered and the transaction and
            // connection are disposed.
            transactions.Remove(interpreter!);
            state.Transaction?.Dispose();
            connection.Dispose();
        }
    }

    private void Commit(TransactionState state)
    {
        state.Finished = true;
        try
        {
            state.Transaction!.Commit();
        }
        catch (DbException error)
        {
            // A deferred constraint fails at the COMMIT, not at the statement, so it's translated the same way.
            throw Dialect.Translate(error, null) ?? new KScriptException(error.Message, "Query", error);
        }
    }

    /// <returns>The transaction the test rolls back when it's over, or null outside a test.</returns>
    private TransactionState? BeginTest(Interpreter? interpreter)
    {
        // AppFolders.TestHost takes precedence, so the transaction belongs to the test host even
        // when another host runs the code.
        KScriptHost? real = interpreter == null ? null : AppFolders.TestHost ?? interpreter.Host;
        if (real == null || !real.TestRunning) return null;
        DbConnection connection = Connect();
        TransactionState state = new TransactionState { Connection = connection, Test = true };
        // Begun at the default isolation, whatever a later block asks for.
        state.Transaction = connection.BeginTransaction();
        testTransactions.Add(real, state);
        // When the test ends, the entry is removed and the transaction rolled back, undoing every
        // statement the test ran. The transaction and connection are disposed even if the rollback
        // throws.
        real.AfterTest.Add(delegate
        {
            testTransactions.Remove(real);
            try
            {
                state.Transaction.Rollback();
            }
            finally
            {
                state.Transaction.Dispose();
                connection.Dispose();
            }
        });
        return state;
    }

    /// <summary>
    /// Script return, break and continue travel as these exceptions, and a block left by one counts
    /// as finished, not failed.
    /// </summary>
    private static bool Commits(Exception ex) => ex is ReturnSignal or BreakSignal or ContinueSignal;

    /// <summary>
    /// Returns the host's test database, built once from the project's migrations; null means the
    /// project wants its configured database for tests.
    /// </summary>
    private static Database? ForTest(KScriptHost host, string folder)
    {
        lock (host.Items)
        {
            // On a cached hit, the "config" marker isn't a Database, so the result is null.
            if (host.Items.TryGetValue(TestKey, out object? found))
            {
                if (host.Items.TryGetValue(TestBuiltFromKey, out object? used))
                    DependencyTrace.Current?.AddAll(used as DependencySet);
                return found as Database;
            }

            ProjectConfig? config = ProjectConfig.FindAndLoad(folder);
            if (config?.Test.Database == "config")
            {
                // The marker is cached too, so the project config is read only once per host for
                // this choice.
                host.Items[TestKey] = "config";
                return null;
            }
            Database database = Database.InMemory(host, "memory, for " + Path.GetFileName(host.TestFile));
            // Stored before the migrations run, so a lookup on this host during the build, from
            // the same thread, gets this database, because Monitor locks are reentrant.
            host.Items[TestKey] = database;
            // Built once per host. What it was built from is recorded beside it, so a later test's own trace
            // depends on it as well as the first one's.
            DependencySet? outer = DependencyTrace.Current;
            DependencySet built = new DependencySet();
            // Everything the build reads is traced into built rather than into the caller's set.
            DependencyTrace.Current = built;
            try
            {
                new Migrator(config?.Directory ?? folder, host, config).Build();
            }
            catch
            {
                // A migration that didn't finish must not answer for the next test.
                host.Items.Remove(TestKey);
                throw;
            }
            finally
            {
                DependencyTrace.Current = outer;
                // The caller's trace is restored and given the build's dependencies, even when the
                // build fails.
                outer?.AddAll(built);
            }
            host.Items[TestBuiltFromKey] = built;
            return database;
        }
    }

    /// <summary>The memory database a host asked for, made once and kept in its items.</summary>
    private static Database ForSandbox(KScriptHost host)
    {
        // Shares TestKey with ForTest. Anything stored there that isn't a Database, such as the
        // "config" marker, is replaced by a new memory database.
        lock (host.Items)
        {
            if (host.Items.TryGetValue(TestKey, out object? found))
                if (found is Database database)
                    return database;

            Database database2 = Database.InMemory(host, "memory");
            host.Items[TestKey] = database2;
            return database2;
        }
    }

    private static Database InMemory(KScriptHost host, string where)
    {
        // A fresh GUID gives each memory database its own name, and shared cache lets every
        // connection using this string reach the same data.
        Database db = new Database(new DatabaseSettings
        {
            Name = "main",
            Dialect = SqliteDialect.Instance,
            ConnectionString = "Data Source=kscript-test-" + Guid.NewGuid().ToString("N") + ";Mode=Memory;Cache=Shared",
            Where = where,
            Memory = true,
        });
        // The keeper is closed when the host's file ends, and these handles aren't in Open, so
        // CloseAll doesn't reach them.
        host.AfterFile.Add(delegate
        {
            db.keeper?.Dispose();
            db.keeper = null;
        });
        return db;
    }

    internal static void CloseAll()
    {
        // Closes each cached handle's keeper, empties the cache so For builds new handles, and
        // clears the three dialects' connection pools.
        foreach (Database database in Open.Values)
        {
            database.keeper?.Dispose();
            database.keeper = null;
        }
        Open.Clear();
        SqliteDialect.Instance.ClearPools();
        PostgresDialect.Instance.ClearPools();
        MySqlDialect.MySql.ClearPools();
    }

    /// <summary>
    /// Per interpreter, a stack of callback lists, one list per open transaction block, with the
    /// innermost on top; the weak table doesn't keep interpreters alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Interpreter, Stack<List<Action>>> afterCommit = new ConditionalWeakTable<Interpreter, Stack<List<Action>>>();

    /// <summary>
    /// Disposing runs the release action once, and later disposals do nothing.
    /// </summary>
    private sealed class Lent : IDisposable
    {
        private Action? release;

        public Lent(Action release)
        {
            this.release = release;
        }

        public void Dispose()
        {
            release?.Invoke();
            release = null;
        }
    }

    private const string TestBuiltFromKey = "KScript.Data.TestDatabase.BuiltFrom";

    /// <summary>
    /// The outermost transaction each interpreter has open, or the one Lend registered for it.
    /// </summary>
    private readonly ConditionalWeakTable<Interpreter, TransactionState> transactions = new ConditionalWeakTable<Interpreter, TransactionState>();

    /// <summary>
    /// Lock for EnsureModelTable outside transactions. Each handle has its own, so it orders only
    /// this database's table creation.
    /// </summary>
    private readonly object modelTables = new object();

    /// <summary>The key of the inserted row, read back in the statement itself where the dialect can.</summary>
    public object? Insert(Interpreter interpreter, string table, List<(string Column, SqlExpr Value)> values, Column key)
    {
        // When the dialect can return the key from the insert itself, the key is the first column
        // of the statement's first row.
        if (Dialect.Returning)
            return this.Rows(interpreter, Query.InsertStatement(Dialect, table, values, key.Name), table)[0].Values.First();

        // Both commands run inside one With call, so they share a connection and transaction even
        // when no transaction is open.
        return With(interpreter, table, delegate (DbConnection connection, DbTransaction? transaction)
        {
            using (DbCommand command = Command(connection, transaction, Query.InsertStatement(Dialect, table, values, null), interpreter))
                command.ExecuteNonQuery();
            // A key that isn't auto-incremented was given in values and is read from there; First
            // throws if the key column isn't among them, and a key given as anything but a plain
            // value yields null.
            if (!key.AutoIncrement)
                return KeyValue(values.First(v => v.Column == key.Name).Value);
            // LAST_INSERT_ID() is per connection, so this reads the id the INSERT above generated.
            using DbCommand last = Command(connection, transaction, new SqlStatement("SELECT LAST_INSERT_ID()"), null);
            return last.ExecuteScalar();
        });
    }

    /// <summary>The key value given in the insert, converted as its column stores it.</summary>
    private object? KeyValue(SqlExpr value) => value is SqlValue v ? KScript.Data.Rows.ForColumn(v.Value, v.Column, Dialect) : null;
}
