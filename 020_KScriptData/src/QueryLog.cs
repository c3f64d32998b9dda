using System.Runtime.CompilerServices;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Data;

/// <summary>The DATA wing's query log: the most recent statements a process has executed.</summary>
internal sealed class QueryLog
{
    public const int Limit = 1000;

    private bool inTest;

    /// <summary>Appends the statement to the process's log, which keeps the most recent Limit.</summary>
    public static void Note(Interpreter? interpreter, Database database, SqlStatement statement)
    {
        // With no interpreter there is no log, so the statement goes unrecorded.
        if (interpreter is null)
            return;
        var log = For(interpreter);
        lock (log.entries)
        {
            // Dropping the oldest entry at Limit keeps the log at 1000 entries, so the 1001st
            // statement evicts the first.
            if (log.entries.Count == Limit)
                log.entries.Dequeue();
            log.entries.Enqueue(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["sql"] = statement.Text,
                ["bindings"] = statement.Parameters.Select(Shown).ToList(),
                ["database"] = database.Name,
            });
        }
    }

    /// <summary>
    /// The value as it appears in the log: a number as a double,
    /// a byte array as base64, anything else as its text.
    /// </summary>
    internal static object? Shown(object? value) =>
        value switch
        {
            null => null,
            string or bool or double => value,
            long or int or short or byte or decimal or float => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
            byte[] blob => Convert.ToBase64String(blob),
            _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
        };

    /// <summary>The process's executed statements, oldest first, as KScript maps.</summary>
    public static List<object?> Of(Interpreter interpreter)
    {
        var log = For(interpreter);
        // Entries are copied under the lock, so the returned list does not change as later
        // statements are added.
        lock (log.entries)
            return log.entries.Select(e =>
                (object?)new Dictionary<string, object?>(e, StringComparer.Ordinal)).ToList();
    }

    private static QueryLog For(Interpreter interpreter)
    {
        // Keyed weakly, so a log lives no longer than its interpreter.
        var log = Logs.GetValue(interpreter, _ => new QueryLog());
        var host = interpreter.Host;
        // The first access in a test run clears the log and registers one clearing hook for the
        // run's end; inTest stops later calls from adding more hooks.
        if (host.TestRunning && !log.inTest)
        {
            lock (log.entries)
            {
                log.entries.Clear();
                log.inTest = true;
            }
            host.AfterTest.Add(() =>
            {
                lock (log.entries)
                {
                    log.entries.Clear();
                    log.inTest = false;
                }
            });
        }
        return log;
    }

    private readonly Queue<Dictionary<string, object?>> entries = new();
    private static readonly ConditionalWeakTable<Interpreter, QueryLog> Logs = new();
}
