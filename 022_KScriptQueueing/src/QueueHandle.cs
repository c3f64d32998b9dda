/*
 * Exposes one named queue on one connection to scripts: `TryGetMember` answers `name` and
 * `connection`, and `TryCallMethod` picks a method by its name. Each call looks the driver up
 * afresh from the shared context by connection name. Failures are read from the connection's whole
 * failed list and filtered to this queue. Methods that change data call `CheckWrite` first, and
 * with no driver most return 0, an empty list or false.
 */
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Queueing;

/// <summary>
/// Queue.connection(name) and @queues(name) (architecture/queues.md: "Managing queues"): one named queue in
/// one connection, the jobs waiting on it, and its failures.
/// </summary>
public sealed class QueueHandle : IKObject
{
    internal QueueHandle(QueueContext context, string name, string? connection)
    {
        this.Context = context;
        this.Name = name;
        // A null connection takes the context's default connection.
        this.Connection = connection ?? context.DefaultConnection;
    }

    internal QueueContext Context { get; }

    /// <summary>The queue's own name.</summary>
    public string Name { get; }

    public string Connection { get; }

    public string TypeName => "queue";

    public string ToText() => $"queue '{this.Name}' on {this.Connection}";

    /// <summary>
    /// Looked up on every access, so a connection with no driver gives null.
    /// </summary>
    private IQueueDriver? Driver => Context.Driver(Connection);

    /// <summary>The connection's failures, narrowed to this queue.</summary>
    private List<QueuedJob> FailedHere(IQueueDriver? driver) =>
        (driver?.Failed() ?? new List<QueuedJob>()).Where(j => j.Queue == Name).ToList();

    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "name" => Name,
            "connection" => Connection,
            _ => null,
        };

        // Any other member name yields null, which reports the member as absent.
        return value is not null;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        var driver = Driver;
        switch (name)
        {
            case "size":
                result = (double)(driver?.Waiting(Name).Count ?? 0);
                return true;

            // The jobs waiting on this queue, as values.
            case "waiting":
                result = (driver?.Waiting(Name) ?? new List<QueuedJob>()).Select(j => (object)j.ToValue()).ToList();
                return true;

            case "failed":
                result = FailedHere(driver).Select(j => (object)j.ToValue()).ToList();
                return true;

            // This guarded case must stay above the plain `clear`, or `clear(true)` would empty
            // the waiting jobs. Here only this queue's failed jobs are forgotten, and the count
            // covers those `Forget` confirms.
            case "clear" when call.Bool(0):
                call.Host.CheckWrite("Deleting failed jobs");
                result = (double)FailedHere(driver).Count(j => driver!.Forget(j.Id));
                return true;

            case "clear":
                call.Host.CheckWrite("Clearing a queue");
                result = (double)(driver?.Clear(Name) ?? 0);
                return true;

            // Finds a batch on this queue's connection by its id.
            case "batch":
                result = Batches.Find(driver, call.Str(0));
                return true;

            case "retry":
                call.Host.CheckWrite("Retrying a failed job");
                var all = call.Bool(1);
                var id = call.Arg(0) is null ? null : Values.ToStr(call.Arg(0));
                // Exactly one of `all` or an id is required. `retry()` gives false == false and
                // throws, and so does `retry($id, all)`.
                if (all == (id is not null))
                {
                    throw new KScriptException(
                        "->retry() takes the id of a failed job, ->retry($id), or all, ->retry(all).",
                        "Argument");
                }

                // With `all`, the result is true if at least one retry succeeded.
                result = all
                    ? FailedHere(driver).Count(j => driver!.Retry(j.Id)) > 0
                    : driver?.Retry(id!) == true;
                return true;

            case "remove":
                call.Host.CheckWrite("Deleting a failed job");
                // Only an id among this queue's failures is forgotten, so a failed job on another
                // queue of the same connection stays.
                result = driver is not null
                    && FailedHere(driver).Any(j => j.Id == call.Str(0))
                    && driver.Forget(call.Str(0));
                return true;
        }

        result = null;
        return false;
    }
}
