namespace KScript.Queueing;

// How one attempt ended. A handler that returned, or called exit(0), counts as Done.
public enum JobOutcome
{
    /// <summary>
    /// From JobRunner, only Retrying and Released results carry RetryAt, and only Retrying and
    /// Failed carry Error.
    /// </summary>
    Done,
    // The attempt failed and the job has tries left; it runs again once its backoff has passed.
    Retrying,
    // The job called release; it runs again after the delay.
    Released,
    // Out of tries, or a failure that isn't retried.
    Failed,
}

// Where jobs live.
public interface IQueueDriver
{
    string Kind { get; }
    string Name { get; }

    // Adds a job to be worked on.
    void Push(QueuedJob job);

    // Takes the next job whose time has come, written down as reserved so nothing else
    // takes it; null when there's nothing waiting on those queues.
    QueuedJob? Reserve(IReadOnlyList<string> queues, DateTime now);
    void Complete(QueuedJob job);
    // Done with this reservation but not with the job: it waits again.
    void Release(QueuedJob job);
    // The failure stands: it moves to the failed list.
    void Fail(QueuedJob job);

    // Jobs waiting their turn on one queue.
    List<QueuedJob> Waiting(string queue);
    // Jobs a worker has taken and is still working on.
    List<QueuedJob> Running();
    // The queues with something worth listing: whatever has jobs waiting on it.
    List<string> QueueNames();
    // Jobs that failed for good.
    List<QueuedJob> Failed();

    // Drops what's waiting on a queue; how many went.
    int Clear(string queue);
    // Puts a failed job back to waiting with a fresh start, false when no failed job has
    // that id.
    bool Retry(string id);
    bool Forget(string id);

    // A named UTC lock, acquire-only: false while the current holder's time has lasted,
    // true once a lapsed or explicitly released entry is taken over.
    bool Lock(string key, DateTime until, DateTime now);
    void Unlock(string key);

    // Drops finished history older than the given instant; how many went.
    int Prune(DateTime before);
}

// How one job inside a batch ended up.
internal enum TaskOutcome
{
    Ran,
    Dispatched,
    Skipped,
    Failed,
}

// Where batches are kept.
public interface IBatchStore
{
    void SaveBatch(BatchRecord batch);
    BatchRecord? FindBatch(string id);
    /// <summary>
    /// The change is handed to the store to apply, rather than the caller saving a modified record
    /// back.
    /// </summary>
    BatchRecord? UpdateBatch(string id, Action<BatchRecord> change);
}
