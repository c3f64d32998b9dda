/*
 * Holds one queued job and converts it between three forms: a storage map written as JSON, a job
 * rebuilt from that map with defaults for missing keys, and a smaller value shown to scripts. In
 * storage, times are UTC text read back through Dates.ReadStored, numbers are doubles and lists
 * hold objects. NewId builds ids under a shared lock from a millisecond clock, a counter within
 * the millisecond and random hex digits. Copy uses the same JSON round trip, so its times come
 * back at millisecond precision.
 */
using KScript.Runtime;
using KScript.Syntax;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KHashable = System.Collections.Generic.Dictionary<string, object?>;

namespace KScript.Queueing;

public sealed class QueuedJob
{
    /// <summary>
    /// Last millisecond used by NewId; it is read and written only under idLock.
    /// </summary>
    private static long lastIdMs;

    /// <summary>
    /// Counter within lastIdMs, reset to 0 when the clock moves to a later millisecond.
    /// </summary>
    private static int idSequence;

    /// <summary>Ids sortable by time and unique even in the same millisecond: the time, a counter, and randomness to tell parallel workers apart.</summary>
    public static string NewId()
    {
        // Milliseconds since year 1 in UTC, taken from the tick count.
        long milliseconds = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        int sequence;
        lock (idLock)
        {
            // If the clock hasn't moved on or has gone back, the previous millisecond is reused
            // with the next counter, so ids never run backwards within a process; two calls in one
            // millisecond get counters 0000 and 0001.
            if (milliseconds <= lastIdMs) { milliseconds = lastIdMs; idSequence++; }
            else { lastIdMs = milliseconds; idSequence = 0; }
            sequence = idSequence;
        }
        // The id is 17 digits of time, the counter padded to at least four digits, and the first 8
        // hex digits of a new GUID.
        return new DateTime(milliseconds * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc).ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
            + sequence.ToString("D4", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>A copy made through the storage form, so changing it leaves this job as it is.</summary>
    public QueuedJob Copy() => FromJson(ToJson());

    /// <summary>The storage form, which ToJson writes out as JSON.</summary>
    public KHashable ToMap()
    {
        KHashable map = new(StringComparer.Ordinal)
        {
            ["id"] = Id, ["job"] = Job, ["file"] = File, ["queue"] = Queue, ["connection"] = Connection, ["fields"] = Fields,
            ["attempts"] = (double)Attempts, ["tries"] = (double)Tries, ["backoff"] = Backoff?.Select<double, object?>(b => b).ToList(),
            ["timeout"] = Timeout, ["retry_until"] = Time(RetryUntil), ["retry_on"] = RetryOn.Cast<object?>().ToList(), ["fail_on"] = FailOn.Cast<object?>().ToList(),
            ["unique_key"] = UniqueKey, ["dispatched_at"] = Time(DispatchedAt), ["available_at"] = Time(AvailableAt), ["reserved_until"] = Time(ReservedUntil),
            ["chain"] = Chain.Cast<object?>().ToList(), ["last_error"] = LastError, ["failed_at"] = Time(FailedAt)
        };
        // Batch keys are written only when set, and FromMap reads their absence as null and false.
        if (BatchId is not null) map["batch_id"] = BatchId;
        if (BatchCallback) map["batch_callback"] = true;
        return map;
    }

    public string ToJson() => Values.ToJson(ToMap());

    public static QueuedJob FromJson(string json) =>
        Values.ParseJson(json) is KHashable map ? FromMap(map) : throw new KScriptException("A queued job file isn't a JSON object.", "Json");

    public static QueuedJob FromMap(KHashable map)
    {
        object? Get(string key) => map.TryGetValue(key, out object? value) ? value : null;

        string? Str(string key) => Get(key) is { } value ? Values.ToStr(value) : null;

        List<string> Names(string key) => Get(key) is List<object?> list ? list.Select(Values.ToStr).ToList() : new List<string>();

        // A missing queue becomes "default".
        QueuedJob job = new() { Id = Str("id"), Job = Str("job"), File = Str("file"), Queue = Str("queue") ?? "default", Connection = Str("connection") };

        job.Fields = Get("fields") as KHashable ?? new KHashable(StringComparer.Ordinal);
        // Numbers arrive as double and are truncated to int. Missing or non-numeric values fall
        // back to 0 attempts, 3 tries and a 60-second timeout, matching the property defaults.
        job.Attempts = Get("attempts") is double a ? (int)a : 0;
        job.Tries = Get("tries") is double t ? (int)t : 3;
        job.Backoff = Get("backoff") is List<object?> waits ? waits.Select(b => Values.ToNumber(b, "backoff")).ToList() : null;
        job.Timeout = Get("timeout") is double s ? s : 60;
        job.RetryUntil = ParseTime(Get("retry_until"));
        job.RetryOn = Names("retry_on");
        job.FailOn = Names("fail_on");
        job.UniqueKey = Str("unique_key");
        // A missing or non-text dispatch or available time becomes now, so such a job is available
        // at once.
        job.DispatchedAt = ParseTime(Get("dispatched_at")) ?? DateTime.UtcNow;
        job.AvailableAt = ParseTime(Get("available_at")) ?? DateTime.UtcNow;
        job.ReservedUntil = ParseTime(Get("reserved_until"));
        // Chain entries that aren't maps are dropped.
        job.Chain = Get("chain") is List<object?> chain ? chain.OfType<KHashable>().ToList() : new List<KHashable>();
        job.LastError = Get("last_error") as KHashable;
        job.FailedAt = ParseTime(Get("failed_at"));
        job.BatchId = Str("batch_id");
        // Only a stored boolean true counts; any other value reads as false.
        job.BatchCallback = Get("batch_callback") is bool callback && callback;
        return job;
    }

    /// <summary>The job's own data, as shown to scripts.</summary>
    public KHashable ToValue() => new(StringComparer.Ordinal)
    {
        ["id"] = Id, ["job"] = Job, ["queue"] = Queue, ["connection"] = Connection, ["fields"] = Fields, ["attempts"] = (double)Attempts,
        ["tries"] = (double)Tries, ["dispatched_at"] = DispatchedAt, ["available_at"] = AvailableAt, ["failed_at"] = FailedAt,
        ["error"] = LastError, ["batch_id"] = BatchId
    };

    private static readonly object idLock = new();

    /// <summary>The storage form of a time: UTC ISO text, which sorts as text.</summary>
    private static object? Time(DateTime? time) => time is { } instant ? instant.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Anything other than a string reads as no time.
    /// </summary>
    private static DateTime? ParseTime(object? value) => value is string text ? Dates.ReadStored(text) : null;

    public string Id { get; set; } = null!;

    public string Job { get; set; } = null!;

    public string File { get; set; } = null!;

    public string Queue { get; set; } = "default";

    public string? Connection { get; set; }

    public KHashable Fields { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Runs made so far; the queue list shows it beside Tries as attempts/tries.
    /// </summary>
    public int Attempts { get; set; }

    public int Tries { get; set; } = 3;

    public double Timeout { get; set; } = 60;

    public List<double>? Backoff { get; set; }

    public DateTime? RetryUntil { get; set; }

    public List<string> RetryOn { get; set; } = new();

    public List<string> FailOn { get; set; } = new();

    public string? UniqueKey { get; set; }

    public DateTime DispatchedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// The queue status counts a waiting job as delayed while this is later than the current time.
    /// </summary>
    public DateTime AvailableAt { get; set; } = DateTime.UtcNow;

    public DateTime? ReservedUntil { get; set; }

    public List<KHashable> Chain { get; set; } = new();

    /// <summary>
    /// A map read for its type and message keys when the failed list is shown.
    /// </summary>
    public KHashable? LastError { get; set; }

    public DateTime? FailedAt { get; set; }

    public string? BatchId { get; set; }

    public bool BatchCallback { get; set; }

    /// <summary>
    /// Gathers the retry settings into a new JobOptions on each read.
    /// </summary>
    internal JobOptions Options => new()
    {
        Tries = Tries, Backoff = Backoff, Timeout = Timeout,
        RetryOn = RetryOn, FailOn = FailOn
    };
}
