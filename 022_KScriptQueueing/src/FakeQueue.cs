using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Queueing;

/// <summary>
/// The queue Queue.fake() swaps in for any connection (test.md: "Fakes that work"). Pushes are recorded
/// in order instead of stored, nothing runs until the test asks (run_all), and pushed(), dispatches()
/// and count_of() read what was pushed and how it was queued.
/// </summary>
public sealed class FakeQueue : IKObject
{
    public string TypeName => "fake_queue";
    public string ToText() => $"fake queue ({this.pushed.Count} pushed)";

    /// <summary>
    /// One recorded push: the job and a dictionary describing how it was queued.
    /// </summary>
    internal sealed record Entry(JobValue Job, Dictionary<string, object?> Queued);

    /// <summary>Pushed jobs in order, each with what it was queued with.</summary>
    private readonly List<(JobValue Job, Dictionary<string, object?> Queued)> pushed = new();
    /// <summary>
    /// Id counter. Clear doesn't reset it, so ids stay unique for the fake's lifetime: fake-1,
    /// fake-2, ...
    /// </summary>
    private int next;

    internal void Add(IEnumerable<Entry> entries)
    {
        foreach (var entry in entries)
        {
            this.pushed.Add((entry.Job, entry.Queued));
        }
    }

    /// <summary>What a dispatch pushes while faked: one entry per job, with its id, queue, connection and due time.</summary>
    internal List<Entry> Entries(IReadOnlyList<JobValue> jobs, DispatchOptions options)
    {
        var entries = new List<Entry>();
        foreach (var job in jobs)
        {
            // At wins; otherwise a delay of 30 at 12:00:00 gives 12:00:30; with neither, the job
            // is due now.
            var queued = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = "fake-" + (++this.next),
                ["job"] = job.Type.Name,
                ["queue"] = options.Queue ?? job.Type.Options.Queue,
                ["connection"] = options.Connection ?? job.Type.Options.Connection ?? "fake",
                ["dispatched_at"] = QueueRuntime.Clock(),
                ["available_at"] = options.At
                    ?? (options.Delay is { } delay ? QueueRuntime.Clock().AddSeconds(delay) : QueueRuntime.Clock()),
                ["delay"] = options.Delay,
            };
            entries.Add(new Entry(job, queued));
        }

        return entries;
    }

    /// <summary>
    /// The fake has no readable members; everything goes through its methods.
    /// </summary>
    public bool TryGetMember(string name, out object? value)
    {
        value = null;
        return false;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        switch (name)
        {
            case "pushed":
                result = Matching(call).Select(p => (object)p.Job).ToList();
                return true;

            case "dispatches":
                // Copies, so a test that edits a dispatch record can't alter what's recorded.
                result = Matching(call).Select(p => (object)new Dictionary<string, object?>(p.Queued,
                    StringComparer.Ordinal)).ToList();
                return true;

            case "count" when call.Count == 0:
                result = (double)this.pushed.Count;
                return true;

            case "count" when call.Count > 0:
                throw new KScriptException("->count() takes no arguments. To count the jobs of one "
                    + "type, use ->count_of(SendWelcome).", "Argument");

            case "count_of":
                // With no argument the filter matches everything, so count_of() equals count().
                result = (double)Matching(call).Count();
                return true;

            case "run_all":
            {
                // Running a job can dispatch more (a chain, a watcher), and those wait their turn, so the
                // whole backlog is run until there is none, with a bound on the ones that never stop.
                var ran = 0;
                // First in, first out. Each job is removed before it runs, so jobs it dispatches
                // queue behind the backlog. A throwing job stays removed while the rest remain.
                while (this.pushed.Count > 0)
                {
                    var job = this.pushed[0].Job;
                    this.pushed.RemoveAt(0);
                    Dispatcher.RunHere(call.Interpreter, job);
                    ran++;
                    // The check follows the run, so it throws once the count passes 10,000.
                    if (ran > 10_000)
                    {
                        throw new KScriptException("run_all() ran 10,000 jobs: the jobs keep dispatching "
                            + "more.", "Limit");
                    }
                }

                result = (double)ran;
                return true;
            }

            case "clear":
            {
                // Returns how many were discarded.
                result = (double)this.pushed.Count;
                this.pushed.Clear();
                return true;
            }
        }

        result = null;
        return false;
    }

    private IEnumerable<(JobValue Job, Dictionary<string, object?> Queued)> Matching(CallContext call)
    {
        // A type matches by reference or by name, so a redeclared type with the same name still
        // matches its earlier pushes.
        var filter = call.Arg(0);
        return filter switch
        {
            null => this.pushed,
            JobType type => this.pushed.Where(p => ReferenceEquals(p.Job.Type, type)
                || p.Job.Type.Name == type.Name),
            string name => this.pushed.Where(p => p.Job.Type.Name == name),
            _ => throw new KScriptException("pushed() takes a job type, such as pushed(SendWelcome), "
                + $"not {Values.Describe(filter)}.", "Argument"),
        };
    }
}
