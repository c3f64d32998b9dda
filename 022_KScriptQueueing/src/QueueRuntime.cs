using System.Security.Cryptography;
using System.Text;
using KScript.Runtime;

namespace KScript.Queueing;

/// <summary>What the queue does while it runs: a clock it can be told the time through, the leases, and the unique keys.</summary>
internal static class QueueRuntime
{
    /// <summary>How long a reserved job has to finish before the job is offered again, over its timeout.</summary>
    public const double LeaseMargin = 30;

    /// <summary>Where the test command keeps its session in the host's items; dispatches then default to the sync connection.</summary>
    public const string TestSessionKey = "KScript.Test.session";

    /// <summary>Where a fake sits while Queue.fake is over its block.</summary>
    public const string FakeKey = "KScript.Queue.fake";

    /// <summary>
    /// Whether a store problem is one to wait out: a file that is busy or locked, a failed connection, or an
    /// error from the database, so the caller retries.
    /// </summary>
    public static bool StoreBusy(Exception? ex)
    {
        // A KScriptException wrapping a DbException counts as busy whatever its Type.
        return ex is IOException || ex is UnauthorizedAccessException || ex is KScriptException { Type: "Connection" } || ex is KScriptException && ex.InnerException is System.Data.Common.DbException;
    }

    /// <summary>Back to the start of its run: what dispatching it again would give.</summary>
    public static void ResetForRetry(QueuedJob job)
    {
        // Zero attempts gives the job its full allowance of retries again.
        job.Attempts = 0;
        job.FailedAt = null;
        job.ReservedUntil = null;
        // Taken from Clock, not DateTime.UtcNow, so tests that move the clock see the job as
        // available.
        job.AvailableAt = Clock();
        // A retry deadline already before the new start is dropped, so the job is not held to a
        // time that has passed.
        if (job.RetryUntil.HasValue && job.RetryUntil.Value < job.AvailableAt)
        {
            job.RetryUntil = null;
        }
    }

    /// <summary>
    /// The unique key of a job: its class, then its unique_by fields (all its fields when it names none) hashed,
    /// so two jobs of the same class with the same values collide.
    /// </summary>
    public static string UniqueKey(JobValue job)
    {
        // Named unique_by fields keep their declared order. All fields are sorted ordinally, so
        // declaration order cannot change the key. A named field the job lacks hashes as null.
        IEnumerable<string> keys = job.Type.Options.UniqueBy.Count > 0 ? job.Type.Options.UniqueBy : job.Fields.Keys.OrderBy(k => k, StringComparer.Ordinal);
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            fields[key] = job.Fields.TryGetValue(key, out var value) ? value : null;
        }
        var hashed = job.Type.Name + ":" + Values.ToJson(fields, false);
        // 24 hex characters are the first 12 bytes of the SHA-256, lowercased: a key looks like
        // "SendDigest:" followed by 24 hex digits.
        return job.Type.Name + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(hashed))).Substring(0, 24).ToLowerInvariant();
    }

    /// <summary>The job's fields as plain values, for a driver to store as JSON.</summary>
    public static Dictionary<string, object?> Data(JobValue job)
    {
        // The JSON round trip turns runtime values into plain dictionaries and lists. A result
        // that is not an object becomes an empty dictionary.
        var data = Values.ParseJson(Values.ToJson(job.Fields, false));
        return data as Dictionary<string, object?> ?? new Dictionary<string, object?>(StringComparer.Ordinal);
    }

    /// <summary>Now, as the queue sees it. Real time; the kscript queue tests set it to move past a lease or a delay.</summary>
    internal static Func<DateTime> Clock = () => DateTime.UtcNow;
}
