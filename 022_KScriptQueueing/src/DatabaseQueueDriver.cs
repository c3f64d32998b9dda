using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using KScript.Data;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Queueing;

/// <summary>The queue KScript keeps in the project's own database. It is the
/// driver you reach for first: no extra service to run, and it shares the
/// database that <c>@db()</c> queries until a project grows one.</summary>
public sealed partial class DatabaseQueueDriver : IQueueDriver, IBatchStore
{
	/// <summary>The table the project's queue lives in, unless the connection says otherwise.</summary>
	internal const string JobsTable = "kscript_jobs";
	internal const string FailedTable = "kscript_failed_jobs";
	internal const string LocksTable = "kscript_job_locks";

	public string Kind => "database";
	public string Name { get; }
	public string Where => this.db.ToText();

	private readonly Database db;
	private readonly string jobs;
	private readonly string failed;
	private readonly string locks;
	private readonly string batches;
	private readonly bool autoCreate;

	/// <summary>Whether the batches table has been found, when the project keeps its own tables.</summary>
	private bool batchesReady;

	/// <summary>
	/// Each table name falls back to its default on its own, and with no settings at all the tables
	/// are created on demand.
	/// </summary>
	internal DatabaseQueueDriver(string name, Database db, QueueSettings.Connection? settings = null)
	{
		this.Name = name;
		this.db = db;
		this.jobs = settings?.JobsTable ?? JobsTable;
		this.failed = settings?.FailedTable ?? FailedTable;
		this.locks = settings?.LocksTable ?? LocksTable;
		this.batches = settings?.BatchesTable ?? "kscript_job_batches";
		this.autoCreate = settings?.AutoCreate ?? true;
	}

	internal static DatabaseQueueDriver For(QueueContext context, QueueSettings.Connection connection)
	{
		var directory = context.Directory ?? Directory.GetCurrentDirectory();
		// Without a host, one is built from the project's settings for the current environment, so
		// Database.For can still resolve the named connection.
		var host = context.Host ?? new KScriptHost(null, null, null, false) { WorkingDirectory = directory, Config = context.Project?.ConfigOptions(context.Environment) };
		return new DatabaseQueueDriver(connection.Name, Database.For(host, directory, connection.Database), connection);
	}

	/// <summary>A time as Unix milliseconds; a time of no stated kind is taken as UTC.</summary>
	private static long Ms(DateTime time) =>
		new DateTimeOffset(time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time.ToUniversalTime()).ToUnixTimeMilliseconds();

	private string Q(string name) => this.db.Dialect.Quote(name);

	/// <summary>Whether each connection's tables have been set in place.</summary>
	private static readonly ConcurrentDictionary<(Database Database, string JobsTable), bool> Ready = new();

	/// <summary>
	/// Run a statement that may change rows, setting the tables in place first.
	/// </summary>
	private int Execute(string sql, params object?[] parameters)
	{
		EnsureTables();
		return db.Execute(null!, new SqlStatement(sql, parameters));
	}

	/// <summary>Run a query, setting the tables in place first.</summary>
	private List<Dictionary<string, object?>> Rows(string sql, params object?[] parameters)
	{
		EnsureTables();
		return db.Rows(null!, new SqlStatement(sql, parameters));
	}

	/// <summary>
	/// Run work as one set of statements on a single connection and open a
	/// transaction around it, so two workers can't both take the same job.
	/// </summary>
	private T Transaction<T>(Func<Tx, T> work)
	{
		// The tables have to come first: reading a missing one inside a
		// transaction fails the whole of it, not the read
		EnsureTables();
		return db.With(null!, null, (connection, _) =>
		{
			// If work throws, Commit is never reached and disposing the transaction rolls it back,
			// so nothing it wrote stays.
			using var transaction = connection.BeginTransaction();
			var result = work(new Tx(connection, transaction));
			transaction.Commit();
			return result;
		});
	}

	/// <summary>See <see cref="Transaction{T}"/>. Parameters are named @p1, @p2 …, which is how SQL Server reads them and the rest accept.</summary>
	private readonly struct Tx(DbConnection connection, DbTransaction transaction)
	{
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

		private DbCommand Command(string sql, object?[] parameters)
		{
			var command = connection.CreateCommand();
			// A command on a connection with an open transaction has to be enlisted in it; some
			// providers refuse to run one that isn't.
			command.Transaction = transaction;
			command.CommandText = sql;
			for (int i = 0; i < parameters.Length; i++)
			{
				var p = command.CreateParameter();
				// Numbering starts at 1, so parameters[0] is @p1 in the SQL text.
				p.ParameterName = "@p" + (i + 1).ToString(CultureInfo.InvariantCulture);
				// A null Value counts as unset in ADO.NET, so nulls go as DBNull.Value.
				p.Value = parameters[i] ?? DBNull.Value;
				command.Parameters.Add(p);
			}
			return command;
		}
	}
}
