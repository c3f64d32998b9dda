/*
 * Keeps jobs, failed jobs, unique-key locks and batch records in four SQL tables, each row's
 * payload being the JSON of a QueuedJob or BatchRecord. Every read and write goes through Execute,
 * Rows or Transaction, and each of these calls EnsureTables first, so the tables are created or
 * reported missing before any SQL runs. Reserve hands out the oldest due job and marks it with
 * reserved_until. Complete deletes it, Release writes it back unreserved, and Fail moves it to the
 * failed table. Times are stored as Unix milliseconds through Ms.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using KScript.Data;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Queueing;

public sealed partial class DatabaseQueueDriver
{
	/// <summary>Make sure the driver's tables are there, once per database and
	/// jobs table.</summary>
	private void EnsureTables()
	{
		// Ready is static and keyed by database and jobs table, so every driver sharing that pair
		// skips the check after the first one; ForgetTables empties it.
		if (Ready.ContainsKey((db, jobs)))
			return;

		// Without automatic setup the project keeps its own copies: say where
		// the missing table is and stop.
		if (!autoCreate)
		{
			var have = db.Tables(null!);
			// The batches table is left out of this check; NeedBatches looks for it only when a
			// batch method runs.
			var missing = new[] { jobs, failed, locks }.FirstOrDefault(t => !have.Contains(t));
			if (missing is not null)
				throw new KScriptException($"The {Name} queue keeps its jobs in {missing}, which isn't in the database yet. Run kscript db migrate.", "Config");
			Ready[(db, jobs)] = true;
			return;
		}

		var d = db.Dialect;
		var key = d.KeyText;
		var text = d.LongText;
		var number = d.BigInteger;
		// The jobs index covers queue, then available_at, which matches the filter and order
		// Reserve reads in.
		foreach (var sql in d.CreateTable(jobs,
				[Q("id") + " " + key + " PRIMARY KEY", Q("queue") + " " + key + " NOT NULL", Q("available_at") + " " + number + " NOT NULL", Q("reserved_until") + " " + number, Q("payload") + " " + text + " NOT NULL"],
				[new TableIndex("ix_" + jobs + "_next", ["queue", "available_at"], false)], true)
			.Concat(d.CreateTable(failed,
				[Q("id") + " " + key + " PRIMARY KEY", Q("queue") + " " + key + " NOT NULL", Q("failed_at") + " " + number + " NOT NULL", Q("payload") + " " + text + " NOT NULL"], [], true))
			.Concat(d.CreateTable(locks,
				[Q("key") + " " + key + " PRIMARY KEY", Q("until") + " " + number + " NOT NULL"], [], true))
			.Concat(d.CreateTable(batches,
				[Q("id") + " " + key + " PRIMARY KEY", Q("created_at") + " " + number + " NOT NULL", Q("payload") + " " + text + " NOT NULL"], [], true)))
			db.Execute(null!, new SqlStatement(sql, []));
		Ready[(db, jobs)] = true;
	}

	/// <summary>Forget which connections' tables have been set in place.</summary>
	internal static void ForgetTables() => Ready.Clear();

	// --- plumbing -----------------------------------------------------------

	private static QueuedJob? Parse(object? payload)
	{
		// A payload whose reading throws KScriptException gives null, so callers can skip it or
		// set it aside instead of failing.
		try { return QueuedJob.FromJson(Values.ToStr(payload)); }
		catch (KScriptException) { return null; }
	}

	/// <summary>
	/// Rows that don't parse are dropped, so the list can be shorter than the rows the query
	/// matched.
	/// </summary>
	private List<QueuedJob> Jobs(string sql, params object?[] parameters) =>
		Rows(sql, parameters).Select(r => Parse(r["payload"])).Where(j => j is not null).ToList()!;

	// --- batches ------------------------------------------------------------

	/// <summary>Set the tables in place and, when the project keeps its own,
	/// check that the batches table is there as well.</summary>
	private void NeedBatches()
	{
		EnsureTables();
		// With automatic setup, EnsureTables has already created the batches table; the instance
		// flag saves repeating the table lookup.
		if (autoCreate || batchesReady)
			return;
		if (!db.Tables(null!).Contains(batches))
			throw new KScriptException($"The {Name} queue keeps batches in {batches}, which isn't in the database yet. Run kscript publish queue --force, then kscript db migrate.", "Config");
		batchesReady = true;
	}

	public void SaveBatch(BatchRecord batch)
	{
		NeedBatches();
		// The upsert is keyed on id and updates only payload, so saving an existing batch again
		// keeps its first created_at.
		Execute(db.Dialect.Upsert($"INSERT INTO {Q(batches)} ({Q("id")}, {Q("created_at")}, {Q("payload")}) VALUES (@p1, @p2, @p3)", "id", ["payload"]), batch.Id, Ms(batch.CreatedAt), batch.ToJson());
	}

	public BatchRecord? FindBatch(string id)
	{
		NeedBatches();
		var row = Rows($"SELECT {Q("payload")} FROM {Q(batches)} WHERE {Q("id")} = @p1", id).FirstOrDefault();
		return row is null ? null : BatchRecord.FromJson(Values.ToStr(row["payload"]));
	}

	/// <summary>Read a batch under a lock, let <paramref name="change"/> change it and write it back.</summary>
	public BatchRecord? UpdateBatch(string id, Action<BatchRecord> change)
	{
		NeedBatches();
		return Transaction<BatchRecord?>(tx =>
		{
			// The row lock lasts until commit, so two UpdateBatch calls on the same batch run one
			// after the other and neither change is lost.
			var row = tx.Rows($"SELECT {Q("payload")} FROM {Q(batches)} WHERE {Q("id")} = @p1{db.Dialect.Lock("update", false)}", id).FirstOrDefault();
			// An unknown id returns null without calling change or writing anything.
			if (row is null)
				return null;
			var record = BatchRecord.FromJson(Values.ToStr(row["payload"]));
			change(record);
			tx.Execute($"UPDATE {Q(batches)} SET {Q("payload")} = @p1 WHERE {Q("id")} = @p2", record.ToJson(), id);
			return record;
		});
	}

	// --- jobs ---------------------------------------------------------------

	private string PushSql => db.Dialect.Upsert($"INSERT INTO {Q(jobs)} ({Q("id")}, {Q("queue")}, {Q("available_at")}, {Q("reserved_until")}, {Q("payload")}) VALUES (@p1, @p2, @p3, NULL, @p4)", "id", ["queue", "available_at", "reserved_until", "payload"]);

	public void Push(QueuedJob job) => Execute(PushSql, job.Id, job.Queue, Ms(job.AvailableAt), job.ToJson());

	/// <summary>
	/// Take the oldest available job on the named queues. A job whose payload
	/// no longer reads is moved to the failed table instead: leaving it to be
	/// reserved again would hand the same broken job to every worker in turn,
	/// each reading its timeout off it and giving up only after that.
	/// </summary>
	public QueuedJob? Reserve(IReadOnlyList<string> queues, DateTime now)
	{
		var at = Ms(now);
		// Queues are tried in list order, each in its own transaction, so a due job on an earlier
		// queue wins over an older one on a later queue.
		foreach (var queue in queues)
		{
			var job = this.Transaction(tx =>
			{
				while (true)
				{
					var row = tx.Rows($"SELECT {Q("id")}, {Q("payload")} FROM {Q(jobs)} WHERE {Q("queue")} = @p1 AND {Q("available_at")} <= @p2" +
						$" AND ({Q("reserved_until")} IS NULL OR {Q("reserved_until")} <= @p2) ORDER BY {Q("available_at")}, {Q("id")}" +
						db.Dialect.Limit(1) + db.Dialect.Lock("update", true), queue, at).FirstOrDefault();
					if (row is null)
						return null;
					var id = Values.ToStr(row["id"]);
					// An unreadable row is copied to the failed table, with insert-or-ignore
					// keeping any row already there under that id, then deleted; the loop then
					// looks for the next due row.
					if (Parse(row["payload"]) is not { } reading)
					{
						tx.Execute(db.Dialect.InsertOrIgnore($"INSERT INTO {Q(failed)} ({Q("id")}, {Q("queue")}, {Q("failed_at")}, {Q("payload")}) SELECT {Q("id")}, {Q("queue")}, @p2, {Q("payload")} FROM {Q(jobs)} WHERE {Q("id")} = @p1", "id"), id, at);
						tx.Execute($"DELETE FROM {Q(jobs)} WHERE {Q("id")} = @p1", id);
						continue;
					}
					reading.Attempts++;
					// With a Timeout of 60, reserving at 12:00:00 sets reserved_until to 12:01:30.
					// After that the row matches the select again, so the job of a worker that
					// stopped is handed out once more.
					reading.ReservedUntil = now.AddSeconds(reading.Timeout + 30);
					tx.Execute($"UPDATE {Q(jobs)} SET {Q("reserved_until")} = @p1, {Q("payload")} = @p2 WHERE {Q("id")} = @p3",
						Ms(reading.ReservedUntil.Value), reading.ToJson(), id);
					return reading;
				}
			});
			if (job is not null)
				return job;
		}
		return null;
	}

	public void Complete(QueuedJob job) => this.Execute($"DELETE FROM {Q(jobs)} WHERE {Q("id")} = @p1", job.Id);

	public void Release(QueuedJob job)
	{
		// The copy is written back through the upsert on id, which overwrites queue, available_at
		// and payload and clears reserved_until, so the job becomes reservable again.
		var copy = job.Copy();
		copy.ReservedUntil = null;
		Push(copy);
	}

	public void Fail(QueuedJob job)
	{
		var copy = job.Copy();
		copy.ReservedUntil = null;
		// The insert and the delete commit together, so the job leaves the jobs table only once it
		// is in the failed table.
		this.Transaction(tx =>
		{
			var sql = this.db.Dialect.Upsert($"INSERT INTO {Q(failed)} ({Q("id")}, {Q("queue")}, {Q("failed_at")}, {Q("payload")}) VALUES (@p1, @p2, @p3, @p4)", "id", ["queue", "failed_at", "payload"]);
			// A job with no FailedAt is stamped with the queue clock's current time.
			tx.Execute(sql, copy.Id, copy.Queue, Ms(copy.FailedAt ?? QueueRuntime.Clock()), copy.ToJson());
			return tx.Execute($"DELETE FROM {Q(jobs)} WHERE {Q("id")} = @p1", job.Id);
		});
	}

	/// <summary>
	/// Only unreserved rows are listed, including rows whose available_at is still ahead.
	/// </summary>
	public List<QueuedJob> Waiting(string? queue) => queue is null
		? Jobs($"SELECT {Q("payload")} FROM {Q(jobs)} WHERE {Q("reserved_until")} IS NULL ORDER BY {Q("available_at")}, {Q("id")}")
		: Jobs($"SELECT {Q("payload")} FROM {Q(jobs)} WHERE {Q("reserved_until")} IS NULL AND {Q("queue")} = @p1 ORDER BY {Q("available_at")}, {Q("id")}", queue);

	public List<QueuedJob> Running() => Jobs($"SELECT {Q("payload")} FROM {Q(jobs)} WHERE {Q("reserved_until")} IS NOT NULL ORDER BY {Q("id")}");

	public List<QueuedJob> Failed() => Jobs($"SELECT {Q("payload")} FROM {Q(failed)} ORDER BY {Q("failed_at")}, {Q("id")}");

	public List<string> QueueNames() => Rows($"SELECT DISTINCT {Q("queue")} FROM {Q(jobs)} WHERE {Q("reserved_until")} IS NULL ORDER BY {Q("queue")}")
		.Select(r => Values.ToStr(r["queue"])).ToList();

	public int Clear(string? queue) => this.Transaction(tx =>
	{
		// Only unreserved jobs are cleared. Each cleared job's unique-key lock is deleted first,
		// so the same job can be queued again.
		var where = Q("reserved_until") + " IS NULL" + (queue is null ? "" : " AND " + Q("queue") + " = @p1");
		var args = queue is null ? [] : new object?[] { queue };
		foreach (var row in tx.Rows($"SELECT {Q("payload")} FROM {Q(jobs)} WHERE {where}", args))
			if (Parse(row["payload"])?.UniqueKey is { } key)
				tx.Execute($"DELETE FROM {Q(locks)} WHERE {Q("key")} = @p1", key);
		return tx.Execute("DELETE FROM " + Q(jobs) + " WHERE " + where, args);
	});

	public bool Retry(string id) => this.Transaction(tx =>
	{
		var row = tx.Rows($"SELECT {Q("payload")} FROM {Q(failed)} WHERE {Q("id")} = @p1", id).FirstOrDefault();
		// A failed row that doesn't parse gives false and stays in the failed table.
		var reading = row is null ? null : Parse(row["payload"]);
		if (reading is null)
			return false;
		QueueRuntime.ResetForRetry(reading);
		// The push reuses PushSql inside the transaction, so the job is removed from the failed
		// table only together with its return to the jobs table.
		tx.Execute(PushSql, reading.Id, reading.Queue, Ms(reading.AvailableAt), reading.ToJson());
		tx.Execute($"DELETE FROM {Q(failed)} WHERE {Q("id")} = @p1", id);
		return true;
	});

	/// <summary>
	/// The result is true only when a row was actually deleted.
	/// </summary>
	public bool Forget(string id) => Execute($"DELETE FROM {Q(failed)} WHERE {Q("id")} = @p1", id) > 0;

	// --- locks --------------------------------------------------------------

	public bool Lock(string key, DateTime until, DateTime now)
	{
		// The conditional upsert overwrites an existing lock only when its until has passed. With
		// a lock held until 10:05 and now at 10:00, no row changes and the call returns false.
		if (db.Dialect.ConditionalUpsert)
			return Execute(db.Dialect.Upsert($"INSERT INTO {Q(locks)} ({Q("key")}, {Q("until")}) VALUES (@p1, @p2)", "key", ["until"]) + $" WHERE {Q(locks)}.{Q("until")} <= @p3", key, Ms(until), Ms(now)) > 0;
		// Without conditional upsert, an expired lock is deleted first and insert-or-ignore then
		// succeeds only when no live lock holds the key.
		return Transaction(tx =>
		{
			tx.Execute($"DELETE FROM {Q(locks)} WHERE {Q("key")} = @p1 AND {Q("until")} <= @p2", key, Ms(now));
			return tx.Execute(db.Dialect.InsertOrIgnore($"INSERT INTO {Q(locks)} ({Q("key")}, {Q("until")}) VALUES (@p1, @p2)", "key"), key, Ms(until)) > 0;
		});
	}

	public void Unlock(string key) => Execute($"DELETE FROM {Q(locks)} WHERE {Q("key")} = @p1", key);

	// --- housekeeping -------------------------------------------------------

	public int Prune(DateTime before) => Execute($"DELETE FROM {Q(failed)} WHERE {Q("failed_at")} < @p1", Ms(before));
}
