/*
 * Converts batch state to and from a string-keyed map that holds numbers as doubles and times as
 * UTC strings, and moves that map through JSON with Values. Copy, FromJson and ToJson all go
 * through ToMap and FromMap, so any new field must be added to both. The counters, failed id list
 * and times are rebuilt on each round trip, but the then, catch and finally maps are passed on by
 * reference.
 */
using KScript.Runtime;
using KScript.Syntax;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace KScript.Queueing;

/// <summary>
/// Batch state that is persisted between worker processes.
///
/// The wire shape is plain KScript data: numbers are stored as doubles and
/// times as UTC ISO-8601 strings.
/// </summary>
public sealed class BatchRecord
{
    public string Id { get; set; } = null!;
    public string? Connection { get; set; }
    public int Total { get; set; }
    public int Done { get; set; }
    public int Failed { get; set; }
    public List<string> FailedIds { get; set; } = [];
    public Dictionary<string, object?>? Then { get; set; }
    public Dictionary<string, object?>? Catch { get; set; }
    public Dictionary<string, object?>? Finally { get; set; }
    /// <summary>
    /// Not stored in the map and always derived: Done 3 and Failed 1 give 4.
    /// </summary>
    public int Processed => Done + Failed;
    public DateTime CreatedAt { get; set; }
    public DateTime? FinishedAt { get; set; }

    /// <summary>
    /// Because times are written with millisecond precision, a copy drops any sub-millisecond part
    /// of CreatedAt and FinishedAt.
    /// </summary>
    public BatchRecord Copy() => FromMap(ToMap());

    public Dictionary<string, object?> ToMap() => new(StringComparer.Ordinal)
    {
        ["id"] = Id,
        ["connection"] = Connection,
        ["total"] = (double)Total,
        ["done"] = (double)Done,
        ["failed"] = (double)Failed,
        ["failed_ids"] = FailedIds.Cast<object?>().ToList(),
        ["then"] = Then,
        ["catch"] = Catch,
        ["finally"] = Finally,
        ["created_at"] = Time(CreatedAt),
        ["finished_at"] = Time(FinishedAt)
    };

    public string ToJson() => Values.ToJson(ToMap());

    public static BatchRecord FromJson(string json)
    {
        // Arrays, numbers and other non-object JSON values are rejected with a KScriptException
        // tagged "Json".
        if (Values.ParseJson(json) is not Dictionary<string, object?> map)
            throw new KScriptException(((Wording)"A batch file isn\u0027t a JSON object."), "Json");
        return FromMap(map);
    }

    public static BatchRecord FromMap(Dictionary<string, object?> map)
    {
        object? Get(string key) => map.TryGetValue(key, out var value) ? value : null;
        // Only double values count, so a missing key or a string gives 0, and a fraction is cut
        // toward zero: 2.9 gives 2.
        int Int(string key) => Get(key) is double number ? (int)number : 0;
        return new BatchRecord
        {
            Id = Get("id") is { } id ? Values.ToStr(id) : null!,
            Connection = Get("connection") is { } connection ? Values.ToStr(connection) : null,
            Total = Int("total"),
            Done = Int("done"),
            Failed = Int("failed"),
            FailedIds = Get("failed_ids") is List<object?> failed
                ? failed.Select(Values.ToStr).ToList()
                : [],
            Then = Get("then") as Dictionary<string, object?>,
            Catch = Get("catch") as Dictionary<string, object?>,
            Finally = Get("finally") as Dictionary<string, object?>,
            CreatedAt = ParseTime(Get("created_at")) ?? DateTime.UtcNow,
            FinishedAt = ParseTime(Get("finished_at"))
        };
    }

    /// <summary>
    /// Null stays null. Local times are converted to UTC first and written with a trailing Z.
    /// </summary>
    private static object? Time(DateTime? time) =>
        time?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal returns a UTC
    /// time. Non-string values and text that fails to parse give null.
    /// </summary>
    private static DateTime? ParseTime(object? value) =>
        value is string text && DateTime.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var time)
            ? time
            : null;
}
