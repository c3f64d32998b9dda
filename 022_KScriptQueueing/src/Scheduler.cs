using System.Collections.Concurrent;
using System.Diagnostics;
using KScript.Runtime;

namespace KScript.Queueing;

// Runs the project's schedule: a KScript file whose tasks hand a job to its queue or run a function.
//
//      Schedule {
//          Task(every: 5m, job: PruneSessions())
//      }
//
// `kscript schedule run` runs the tasks due this minute, from cron once a minute; `--task X` runs one task now; `kscript schedule work` runs them by itself at the start of every minute.
//
// A task with withoutOverlapping isn't started while its last run (or its job) is still going: a queue driver holds that lock, and without one a lock in this process does.
internal sealed class Scheduler
{
    /// <summary>
    /// Find takes the first of these that exists, so schedule.kscript beats schedule.ks.xml, and a
    /// file in the folder itself beats one under routes/.
    /// </summary>
    public static readonly string[] Files = { "schedule.kscript", "schedule.ks.xml", "routes/schedule.kscript", "routes/schedule.ks.xml" };

    // the tasks running in this process, by app and lock key, so that one without overlapping isn't started twice here. Across processes the queue's own lock is the guard.
    private static readonly ConcurrentDictionary<string, bool> LocalLocks = new(StringComparer.Ordinal);

    private readonly QueueContext context;
    private readonly Func<KScript.Runtime.KScriptHost> makeHost;
    private readonly TextWriter output;

    public Scheduler(QueueContext context, string file, TextWriter output, Func<KScript.Runtime.KScriptHost> makeHost = null)
    {
        this.context = context;
        File = file;
        this.output = output;
        this.makeHost = makeHost;
    }

    public string File { get; }

    public static string Find(string directory) =>
        Files.Select(f => Path.Combine(directory, f.Replace('/', Path.DirectorySeparatorChar))).FirstOrDefault(System.IO.File.Exists);

    /// <summary>
    /// Drops everything below the minute and keeps the Kind, so 12:34:56.789 becomes 12:34:00.000;
    /// Work compares these values to run each minute once.
    /// </summary>
    public static DateTime Minute(DateTime time) => new(time.Ticks - time.Ticks % TimeSpan.TicksPerMinute, time.Kind);

    // the schedule's tasks, and the interpreter that loaded it, so that a task's function or job argument are still there to be run.
    public (List<ScheduledTask> tasks, Interpreter interpreter) Load()
    {
        var host = makeHost?.Invoke() ?? KScriptHost.Console();
        host.WorkingDirectory = context.Directory ?? host.WorkingDirectory;
        host.Config = context.Project?.ConfigOptions(context.Environment);
        var options = new InterpreterOptions();
        if (context.Project is not null) options.DefaultPackages.AddRange(context.Project.Packages);
        var interpreter = new Interpreter(host, options: options);
        var tasks = new List<ScheduledTask>();
        // The list goes into the host's items before the file is loaded and run, and it is what
        // Load returns, so whatever the run adds under this key becomes the tasks.
        host.Items["KScript.Queue.schedule"] = tasks;
        var module = interpreter.Load(File);
        // Checked before Run, so a file whose main element isn't Schedule never runs.
        if (module.MainElementName is not "Schedule") throw new KScriptException($"{Path.GetFileName(File)} should be a schedule: Schedule {{ Task(every: 5m, job: ...) }}, after import KScript.Queue.", "Syntax");
        interpreter.Run(module);
        return (tasks, interpreter);
    }

    // Runs the tasks due at `now`, or the one named `only`, and says what each one did. Returns how many of them had a job fail.
    public int RunDue(DateTime now, string only = null)
    {
        (List<ScheduledTask> tasks, Interpreter interpreter) = Load();
        var failed = 0;
        var cli = new KScript.Output.CliOutput(output);
        // A named task runs whether or not it is due now; if several tasks share that name, all of
        // them run.
        List<ScheduledTask> due = tasks.Where(t => only is not null ? t.Name == only : t.IsDue(now)).ToList();
        if (only is not null && due.Count is 0) throw new KScriptException($"The schedule has no task called {only}. Its tasks: {string.Join(", ", tasks.Select(t => t.Name))}.", "Name");
        foreach (ScheduledTask task in due)
        {
            Stopwatch sw = Stopwatch.StartNew();
            (TaskOutcome outcome, string note) = RunTask(interpreter, task);
            // the task's name, then when it runs, dimmed, then what became of it.
            string text = task.Name + " " + cli.Style.Gray("(" + task.When + ")") + (note is null ? string.Empty : " " + note);
            if (outcome is TaskOutcome.Skipped) cli.Label("SKIP", "1;30;43", text);
            else cli.TaskLine(text, outcome is not TaskOutcome.Failed, sw.Elapsed);
            if (outcome is TaskOutcome.Failed) failed++;
        }
        interpreter.Host.FlushLogs();
        return failed;
    }

    internal (TaskOutcome outcome, string note) RunTask(Interpreter interpreter, ScheduledTask task)
    {
        try
        {
            if (task.IsJob) return Dispatch(interpreter, task);
            return CallFunction(interpreter, task);
        }
        catch (KScriptException error) { return (TaskOutcome.Failed, "- " + error.Type + ": " + error.Message); }
        catch (Exception error) when (error is not OperationCanceledException) { return (TaskOutcome.Failed, "- " + error.Message); }
    }

    private (TaskOutcome outcome, string note) Dispatch(Interpreter interpreter, ScheduledTask task)
    {
        object value = task.Run.Eval("job");
        if (value is not JobValue job) throw new KScriptException($"The task {task.Name}'s job should be a job, such as PruneSessions(), not {Values.Describe(value)}.", "Type");
        var options = new DispatchOptions { Queue = task.Queue, Connection = task.Connection };
        // The task's own connection wins over the job type's.
        string connection = task.Connection ?? job.Type.Options.Connection;
        var context = QueueContext.For(interpreter, task.Run.Module);
        var fake = interpreter.Host.Items.ContainsKey("KScript.Queue.fake");
        IQueueDriver driver = fake ? null : context.Driver(connection);
        // With no driver and no fake, the job runs in this process under the local lock.
        if (driver is null && !fake) return Locally(task, () => Dispatcher.Dispatch(interpreter, task.Run.Module, new[] { job }, options), "ran here (sync)");
        // The driver's lock expires 24 hours after the queue clock's now, so a run that never
        // releases it blocks the task for a day at most.
        if (task.WithoutOverlapping) { options.LockKey = task.LockKey; options.LockUntil = QueueRuntime.Clock().AddHours(24); }
        object dispatched = Dispatcher.Dispatch(interpreter, task.Run.Module, new[] { job }, options);
        // With a driver, a null from Dispatch means the lock was already held. With the fake and
        // no driver, null isn't a skip.
        if (dispatched is null && driver is not null) return (TaskOutcome.Skipped, "- its last job hasn't finished");
        return (TaskOutcome.Dispatched, dispatched is Dictionary<string, object> map ? "-> " + Values.ToStr(map["connection"]) + "/" + Values.ToStr(map["queue"]) : null);
    }

    private (TaskOutcome outcome, string note) CallFunction(Interpreter interpreter, ScheduledTask task)
    {
        // a function without overlapping is locked through the queue's driver; without a driver, it runs here under a lock of this process.
        var driver = task.WithoutOverlapping ? QueueContext.For(interpreter, task.Run.Module).Driver(task.Connection) : null;
        if (driver is null) return Locally(task, () => interpreter.Call(task.Function, Array.Empty<object>(), null, task.Run.Scope, task.Run.Module));
        if (!driver.Lock(task.LockKey, QueueRuntime.Clock().AddHours(24), QueueRuntime.Clock())) return (TaskOutcome.Skipped, "- its last run hasn't finished");
        // The lock is released in finally, so a function that throws doesn't keep its task
        // blocked.
        try { interpreter.Call(task.Function, Array.Empty<object>(), null, task.Run.Scope, task.Run.Module); return (TaskOutcome.Ran, null); }
        finally { driver.Unlock(task.LockKey); }
    }

    // a task without a queue driver: one process's lock is only one process, but across seconds of cron that is the lock there is.
    private (TaskOutcome outcome, string note) Locally(ScheduledTask task, Func<object> work, string note = null)
    {
        // The app name keeps two apps in one process from sharing a task's lock.
        string key = context.AppName + "/" + task.LockKey;
        if (task.WithoutOverlapping && !LocalLocks.TryAdd(key, true)) return (TaskOutcome.Skipped, "- its last run hasn't finished");
        try { work(); return (TaskOutcome.Ran, note is null ? null : "- " + note); }
        finally { if (task.WithoutOverlapping) LocalLocks.TryRemove(key, out _); }
    }

    // runs forever, at the start of every minute, until `stop`. The tasks run in the background, so a minute that finds another minute's task still going starts the next minute's anyway: `withoutOverlapping` is what keeps a slow task from starting on top of itself.
    public void Work(CancellationToken stop, Func<DateTime> clock = null)
    {
        clock ??= () => DateTime.Now;
        var running = new List<Task>();
        // Starting a minute back makes the first pass run the current minute at once.
        var done = Minute(clock()).AddMinutes(-1);
        while (!stop.IsCancellationRequested)
        {
            DateTime now = clock();
            DateTime thisMinute = Minute(now);
            // Each minute runs at most once. If the clock jumps ahead, only the latest minute runs
            // and the skipped ones are not made up. If it goes back, nothing runs until it passes
            // `done` again.
            if (thisMinute > done)
            {
                done = thisMinute;
                // Finished runs are dropped, so the list holds only runs still going.
                running.RemoveAll(t => t.IsCompleted);
                // Errors are reported rather than thrown, so one bad minute doesn't end the loop.
                running.Add(Task.Run(() => { try { RunDue(now); } catch (Exception error) { KScript.Runtime.ErrorReport.Write(output, error); } }));
            }
            // Sleeps until the next minute, but never less than 0.05 s or more than 1 s: at
            // :59.700 it waits 0.3 s, at :10.000 it waits 1 s. Stopping cancels the wait.
            try { Task.Delay(TimeSpan.FromSeconds(Math.Clamp(60 - now.Second - now.Millisecond / 1000.0, 0.05, 1.0)), stop).Wait(stop); }
            catch (OperationCanceledException) { break; }
        }
        // Runs still going get up to 30 seconds to finish before Work returns.
        Task.WaitAll(running.ToArray(), TimeSpan.FromSeconds(30));
    }

    // For kscript schedule list: every task, what it runs, and when it next will.
    public List<IReadOnlyList<string>> Rows(DateTime now) =>
        Load().tasks.Select(t => new[] { t.Name, t.When, (t.IsJob ? "job " + t.Run.Raw("job").Trim() : "run " + t.Run.Raw("run").Trim()) + (t.WithoutOverlapping ? ", without overlapping" : string.Empty), t.Next(now).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) }).Cast<IReadOnlyList<string>>().ToList();
}
