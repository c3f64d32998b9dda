using System.Diagnostics;
using KScript.Runtime;

namespace KScript.Queueing;

// One attempt at one job: its outcome, its error, when to try again, and how long it took.
public sealed class AttemptResult
{
    public JobOutcome Outcome { get; init; }
    public KScriptException Error { get; init; }
    public DateTime? RetryAt { get; init; }
    public TimeSpan Elapsed { get; init; }
}

// kscript work [--queue default,high] ...
// What a worker works and for how long: its queues and connection, how many threads, how long it sleeps when there is nothing to do, and when it stops.
public sealed class WorkerOptions
{
    public List<string> Queues { get; set; } = new();
    public string Connection { get; set; }
    public int Concurrency { get; set; }
    public double? Sleep { get; set; }
    public int MaxJobs { get; set; }
    public double MaxTime { get; set; }
    public bool StopWhenEmpty { get; set; }
    public bool Once { get; set; }
    // which database and log a job the worker runs writes to, so a project's `kscript work` can write to its own.
    public Func<KScriptHost> Host { get; set; }
}

public sealed class Worker
{
    private readonly QueueContext context;
    private readonly WorkerOptions options;
    private readonly TextWriter log;
    private int started, processed, failures;
    // keeps the log lines of the worker's threads apart.
    private readonly object logGate = new();
    private KScript.Output.CliOutput cli;

    public Worker(QueueContext context, WorkerOptions options, TextWriter log)
    {
        this.context = context;
        this.options = options;
        this.log = log;
    }

    public int Processed => processed;

    // the queues this worker works: the --queue given, else every queue the settings name, then whatever the jobs name.
    public IReadOnlyList<string> Queues => options.Queues.Count > 0 ? options.Queues : context.Settings.QueuesListed ? context.Settings.Queues : null;

    public string QueuesText => Queues is null ? "every queue, " + string.Join(", ", context.Settings.Queues) + " first" : string.Join(", ", Queues);

    /// <summary>
    /// Without a fixed list, the names are read again on every reservation: the settings' queues
    /// first, then any other queue the driver knows, with duplicates removed.
    /// </summary>
    private IReadOnlyList<string> QueuesNow(IQueueDriver driver) =>
        Queues ?? context.Settings.Queues.Concat(driver.QueueNames()).Distinct(StringComparer.Ordinal).ToList();

    // works jobs until asked to stop (or --max-jobs/--max-time is reached); the number of jobs that failed goes back, so the command can say.
    public int Run(CancellationToken stop)
    {
        IQueueDriver driver = context.Driver(options.Connection) ?? throw new KScriptException("The sync connection runs jobs as they are dispatched, so there is nothing for a worker to do. Use a file, database or memory connection.", "Config");
        // --once always uses one thread. A concurrency of 0 or less falls back to the settings.
        int concurrency = options.Once ? 1 : options.Concurrency > 0 ? options.Concurrency : context.Settings.WorkerConcurrency;
        double sleep = options.Sleep ?? context.Settings.WorkerSleep;
        var clock = Stopwatch.StartNew();
        // Runs once, before any thread starts.
        driver.Prune(QueueRuntime.Clock().AddSeconds(-context.Settings.FailedKeep));
        // A limit of 0 means no limit.
        int limit = options.Once ? 1 : options.MaxJobs;
        // Checked only between jobs, so a job already running is never cut short by --max-time.
        bool Done() => stop.IsCancellationRequested || (options.MaxTime > 0 && clock.Elapsed.TotalSeconds >= options.MaxTime);
        void Loop()
        {
            // a store that is busy for a moment isn't worth stopping for: the worker says so and tries again; anything else propagates.
            while (!Done())
            {
                // Every thread counts itself in before reserving and backs out when over the
                // limit. With a limit of 3 and four threads, the fourth sees 4 and backs out.
                if (Interlocked.Increment(ref started) > limit && limit > 0) { Interlocked.Decrement(ref started); return; }
                QueuedJob job;
                // A busy store gives the slot back and waits at least 0.05 s, so a sleep of 0
                // doesn't spin.
                try { job = driver.Reserve(QueuesNow(driver), QueueRuntime.Clock()); }
                catch (Exception error) when (QueueRuntime.StoreBusy(error)) { Interlocked.Decrement(ref started); Line("Couldn't read the queue (" + error.Message + "); trying again."); stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(0.05, sleep))); continue; }
                if (job is not null)
                    try { Process(driver, job); }
                    // it would run again after its lease runs out.
                    catch (Exception error) when (QueueRuntime.StoreBusy(error)) { Line(job.Job + " #" + Short(job.Id) + ": couldn't save what happened (" + error.Message + "); it will run again after its lease runs out."); }
                else
                {
                    // An empty poll gives the slot back, so the limit counts only jobs actually
                    // reserved.
                    Interlocked.Decrement(ref started);
                    // Each thread stops on its own first empty poll; the others go on until they
                    // find the queue empty too.
                    if (options.StopWhenEmpty || options.Once) return;
                    stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(sleep));
                }
            }
        }
        // each worker thread gets a 64 MB stack rather than a .NET default thread's small one.
        var threads = Enumerable.Range(0, concurrency).Select(i => new Thread(Loop, 64 * 1024 * 1024) { IsBackground = true, Name = "kscript worker " + (i + 1) }).ToList();
        foreach (Thread thread in threads) thread.Start();
        foreach (Thread thread in threads) thread.Join();
        return failures;
    }

    // One attempt at one job, and what became of it.
    internal AttemptResult Process(IQueueDriver driver, QueuedJob job)
    {
        // The attempt count appears only for jobs with more than one try.
        Event(job, "RUNNING", "1;33", job.Tries > 1 ? $"attempt {job.Attempts} of {job.Tries}" : null);
        AttemptResult result = JobRunner.Attempt(context, job, options.Host);
        Interlocked.Increment(ref processed);
        var took = $"{result.Elapsed.TotalMilliseconds:0}ms";
        switch (result.Outcome)
        {
            case JobOutcome.Done:
                driver.Complete(job);
                // The unique lock is freed only on done or final failure, so a copy stays blocked
                // while this job is released or retrying.
                if (job.UniqueKey is not null) driver.Unlock(job.UniqueKey);
                // a successful chain(...) job passes the rest of the chain on.
                DispatchChain(driver, job);
                Batches.JobFinished(driver, job, false);
                Event(job, "DONE", "1;32", took);
                break;
            case JobOutcome.Released:
                // A release doesn't use up an attempt, and the count never goes below 0.
                job.Attempts = Math.Max(0, job.Attempts - 1);
                // Without a retry time, the job is available again at once.
                job.AvailableAt = result.RetryAt ?? QueueRuntime.Clock();
                driver.Release(job);
                Event(job, "RELEASED", "1;33", took, "released, back in " + Durations.Describe(Math.Max(0, (job.AvailableAt - QueueRuntime.Clock()).TotalSeconds)));
                break;
            case JobOutcome.Retrying:
                job.LastError = ErrorInfo(result.Error);
                job.AvailableAt = result.RetryAt ?? QueueRuntime.Clock();
                driver.Release(job);
                Event(job, "RETRY", "1;33", took, $"{result.Error.Type}: {result.Error.Message} (retrying in {Durations.Describe(Math.Max(0, (job.AvailableAt - QueueRuntime.Clock()).TotalSeconds))})");
                break;
            default:
                // Only final failures are counted; retries and releases are not.
                Interlocked.Increment(ref failures);
                job.LastError = ErrorInfo(result.Error);
                job.FailedAt = QueueRuntime.Clock();
                driver.Fail(job);
                if (job.UniqueKey is not null) driver.Unlock(job.UniqueKey);
                // Batches learn of a failure only once the job will not run again.
                Batches.JobFinished(driver, job, true);
                Event(job, "FAIL", "1;31", took, "failed: " + result.Error.Type + ": " + result.Error.Message);
                break;
        }
        return result;
    }

    // a successful chain(...) job passes the rest of the chain on, one job at a time: pushed, then run by its own worker, and so on.
    private static void DispatchChain(IQueueDriver driver, QueuedJob job)
    {
        // An empty chain ends here.
        if (job.Chain.Count is 0) return;
        QueuedJob next = QueuedJob.FromMap(job.Chain[0]);
        // The next job carries the rest of the chain, so each link pushes only its own successor.
        next.Chain = job.Chain.Skip(1).ToList();
        next.DispatchedAt = QueueRuntime.Clock(); next.AvailableAt = next.DispatchedAt;
        driver.Push(next);
    }

    internal static Dictionary<string, object> ErrorInfo(KScriptException error) => error.ToValue();

    /// <summary>
    /// Keeps the last 8 characters, so "0123456789ab" becomes "456789ab". Shorter ids and null come
    /// back unchanged.
    /// </summary>
    private static string Short(string id) => id is not null && id.Length > 8 ? id[^8..] : id;

    // the log's output, made on first use.
    private KScript.Output.CliOutput Cli => cli ??= new KScript.Output.CliOutput(log);

    private static string Time()
    {
        DateTime time = QueueRuntime.Clock();
        return time.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Line(string text)
    {
        if (log is null) return;
        lock (logGate) log.WriteLine("  " + Cli.Style.Gray(Time()) + " " + text);
    }

    // one log line per attempt: the time, the job, its id and queue, and what became of it; a detail line follows when there is one.
    private void Event(QueuedJob job, string status, string code, string note, string detail = null)
    {
        if (log is null) return;
        KScript.Output.CliStyle style = Cli.Style;
        // The queue is named only when it isn't "default".
        var label = $"{style.Gray(Time())} {job.Job} {style.Gray("#" + Short(job.Id))}" + (job.Queue != "default" ? style.Gray(" on " + job.Queue) : string.Empty);
        var done = (note is not null ? style.Gray(note) + " " : string.Empty) + style.Apply(status, code);
        // Both lines are written under one lock, so another thread's line can't come between them.
        lock (logGate)
        {
            Cli.TwoColumn(label, done);
            if (detail is not null) Cli.Line("           " + (status is "FAIL" ? style.Red(detail) : style.Gray(detail)));
        }
    }
}
