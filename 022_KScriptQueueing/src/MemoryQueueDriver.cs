/*
 * Keeps waiting, running and failed jobs, unique locks and batch records in one process-local
 * instance per key, with every collection guarded by the single gate lock. A job moves from Push
 * to waiting. Reserve then moves it to running with a deadline. Complete drops it, Release returns
 * it to waiting, and Fail moves it to failed. Retry brings a failed job back to waiting.
 * Reservations whose deadline has passed are returned to waiting at the start of the next Reserve
 * call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Queueing;

/// <summary>
/// Process-local queue driver that keeps jobs, failed jobs, locks and batches
/// only in memory. Drivers are shared per key.
/// </summary>
public sealed class MemoryQueueDriver : IBatchStore, IQueueDriver
{
    private static readonly ConcurrentDictionary<string, MemoryQueueDriver> Drivers = new(StringComparer.Ordinal);
    /// <summary>
    /// The name is used only when the key is first seen. A later call with the same key and a
    /// different name returns the existing driver under its first name.
    /// </summary>
    public static MemoryQueueDriver Named(string key, string name) => Drivers.GetOrAdd(key, _ => new MemoryQueueDriver(name));
    private readonly Dictionary<string, BatchRecord> batches = new(StringComparer.Ordinal);
    public void SaveBatch(BatchRecord batch) { lock (gate) batches[batch.Id] = batch.Copy(); }
    public BatchRecord? FindBatch(string id) { lock (gate) return batches.TryGetValue(id, out var b) ? b.Copy() : null; }
    /// <summary>
    /// The change runs under the gate on the stored record, so the read-modify-write cannot
    /// interleave with other calls on this driver. An unknown id returns null without calling
    /// change.
    /// </summary>
    public BatchRecord? UpdateBatch(string id, Action<BatchRecord> change)
    {
        lock (gate)
            if (!batches.TryGetValue(id, out var batch)) return null;
            else
            {
                change(batch);
                return batch.Copy();
            }
    }
    private readonly object gate = new();
    private readonly List<QueuedJob> waiting = [];
    private readonly Dictionary<string, QueuedJob> running = new(StringComparer.Ordinal);
    private readonly List<QueuedJob> failed = [];
    private readonly Dictionary<string, DateTime> locks = new(StringComparer.Ordinal);
    private MemoryQueueDriver(string name) { Name = name; }
    public string Kind => "memory";
    public string Name { get; }

    public void Push(QueuedJob job) { lock (gate) waiting.Add(job.Copy()); }
    public QueuedJob? Reserve(IReadOnlyList<string> queues, DateTime now)
    {
        lock (gate)
        {
            // Recovering first makes expired reservations eligible in this same call.
            Recover(now);
            // Queues are tried in the given order, so a ready job in an earlier queue wins over an
            // older one in a later queue.
            foreach (var queue in queues)
            {
                var job = waiting.Where(j => j.Queue == queue && j.AvailableAt <= now)
                    .OrderBy(j => j.AvailableAt).ThenBy(j => j.Id, StringComparer.Ordinal).FirstOrDefault();
                if (job is null) continue;
                waiting.Remove(job);
                job.Attempts++;
                // The reservation lasts the job's timeout plus 30 seconds. With a Timeout of 60,
                // it expires 90 seconds after now. Attempts has already been counted for this
                // reservation.
                job.ReservedUntil = now.AddSeconds(job.Timeout + 30);
                running[job.Id] = job;
                return job.Copy();
            }
            return null;
        }
    }
    private void Recover(DateTime now)
    {
        // The ToList snapshot lets running be changed inside the loop. Recovered jobs become
        // available at now and keep their attempt count.
        foreach (var job in running.Values.Where(j => j.ReservedUntil <= now).ToList())
        {
            running.Remove(job.Id);
            job.ReservedUntil = null;
            job.AvailableAt = now;
            waiting.Add(job);
        }
    }
    public void Complete(QueuedJob job) { lock (gate) running.Remove(job.Id); }
    public List<string> QueueNames() { lock (gate) return waiting.Select(j => j.Queue).Distinct().OrderBy(q => q, StringComparer.Ordinal).ToList(); }
    /// <summary>
    /// A copy of the caller's job is stored with its reservation cleared, so fields the caller
    /// changed, such as attempts or FailedAt, are kept.
    /// </summary>
    public void Release(QueuedJob job) { lock (gate) { running.Remove(job.Id); var copy = job.Copy(); copy.ReservedUntil = null; waiting.Add(copy); } }
    public void Fail(QueuedJob job) { lock (gate) { running.Remove(job.Id); var copy = job.Copy(); copy.ReservedUntil = null; failed.Add(copy); } }
    public List<QueuedJob> Waiting(string? queue) { lock (gate) return [..waiting.Where(j => queue is null || j.Queue == queue).OrderBy(j => j.AvailableAt).ThenBy(j => j.Id, StringComparer.Ordinal).Select(j => j.Copy())]; }
    public List<QueuedJob> Running() { lock (gate) return [..running.Values.Select(j => j.Copy())]; }
    public List<QueuedJob> Failed() { lock (gate) return [..failed.OrderBy(j => j.FailedAt).Select(j => j.Copy())]; }
    public int Clear(string? queue)
    {
        lock (gate)
        {
            // Unique locks of the cleared waiting jobs are released first. Running and failed jobs
            // are not touched, and the count returned is only of removed waiting jobs.
            foreach (var job in waiting.Where(j => (queue is null || j.Queue == queue) && j.UniqueKey is not null)) locks.Remove(job.UniqueKey!);
            return waiting.RemoveAll(j => queue is null || j.Queue == queue);
        }
    }
    public bool Retry(string id) { lock (gate) { var job = failed.FirstOrDefault(j => j.Id == id); if (job is null) return false; failed.Remove(job); QueueRuntime.ResetForRetry(job); waiting.Add(job); return true; } }
    public bool Forget(string id) { lock (gate) return failed.RemoveAll(j => j.Id == id) > 0; }
    public bool Lock(string key, DateTime until, DateTime now)
    {
        lock (gate)
        {
            // Succeeds when the key has no entry or its expiry is at or before now. For example, a
            // lock held until 10:05 refuses a request at 10:04 and then takes the new expiry.
            if (locks.TryGetValue(key, out var current) && current > now) return false;
            locks[key] = until;
            return true;
        }
    }
    public void Unlock(string key) { lock (gate) locks.Remove(key); }
    /// <summary>
    /// Jobs without a FailedAt are kept, and only times strictly before the cutoff are removed.
    /// </summary>
    public int Prune(DateTime before) { lock (gate) return failed.RemoveAll(j => j.FailedAt is { } time && time < before); }
    /// <summary>
    /// Only the registry is emptied. Drivers already obtained keep their state, and the next Named
    /// call for a key creates a new one.
    /// </summary>
    internal static void ResetAll() => Drivers.Clear();
}
