using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.Queueing;

/// <summary>
/// The schedule file: <c>&lt;Schedule&gt;</c> holds <c>&lt;Task&gt;</c>s, each one time (a cron schedule or an
/// every:) and one thing to do, a job to dispatch to its queue or a function the scheduler calls. The declarations
/// are recorded on the host, where the scheduler finds them; the tasks only run while it does.
/// </summary>
internal static class ScheduleElements
{
    /// <summary>Where the tasks declared-so-far are kept on the host, in the order they are declared.</summary>
    public const string TasksKey = "KScript.Queue.schedule";

    public static void Register(KScriptPackage.PackageBuilder p)
    {
        p.Element(new ElementInfo("Schedule", "The schedule file (schedule.kscript): the tasks `kscript schedule work` runs at their times, each a <Task> with a cron schedule or an every: time, and a job to dispatch or a function to run.", ContentKind.Statements)
        {
            Context = ElementContext.Script,
            Example = "<Schedule>\n  <Task every=\"5m\" run=\"tidy\" />\n</Schedule>",
        }, run =>
        {
            // Its children are declarations: no output, no scope of their own for a Task to read from.
            run.Run(run.Element.Children, run.Scope);
            return null;
        });
        p.Element(new ElementInfo("Task", "A task of the schedule: when it runs (cron or every) and what it does (job, dispatched to its queue, or run, a function called by the scheduler). `Task(cron: '0 3 * * *', job: PruneSessions(), without_overlapping: true)`.", ContentKind.Empty, [
            new AttributeInfo("cron", AttributeKind.Text, "When it runs, as a cron schedule: '0 3 * * *' (03:00 every day), '*/15 9-17 * * mon-fri', @hourly, @daily.") { Type = "cron" },
            new AttributeInfo("every", AttributeKind.Expression, "How often it runs instead, in whole minutes: 1m, 5m, 1h, 1d. Counted from midnight, so every: 15m runs at :00, :15, :30 and :45.") { Type = "duration" },
            new AttributeInfo("job", AttributeKind.Expression, "A job to dispatch each time: `PruneSessions()` or `SendDigest(kind: 'daily')`. It is built when the task is due and goes on its queue for `kscript worker`."),
            new AttributeInfo("run", AttributeKind.FunctionReference, "A function the scheduler calls each time, with no arguments: `@tidy` or `@reports.nightly`."),
            new AttributeInfo("name", AttributeKind.Text, "The task's name in kscript schedule list and the scheduler's output. Defaults to the job's or the function's name."),
            new AttributeInfo("without_overlapping", AttributeKind.Bool, "The task is skipped while its last run is still going (a dispatched job counts until a worker finishes it). Uses the queue's locks, so it holds across processes with a file or database connection."),
            new AttributeInfo("queue", AttributeKind.Text, "The queue its job goes on, instead of the job's own."),
            new AttributeInfo("connection", AttributeKind.Text, "The connection its job goes to, instead of the job's own."),
            new AttributeInfo("description", AttributeKind.Text, "What the task is for, shown by kscript schedule list."),
        ])
        {
            Context = ElementContext.Script,
            MustBeInside = ["Schedule"],
            Example = "<Schedule>\n  <Task cron=\"0 3 * * *\" run=\"tidy\" without_overlapping=\"true\" />\n</Schedule>",
        }, run =>
        {
            var task = Declare(run);
            // A task is recorded only when the host already holds a list under TasksKey. Otherwise
            // it is still checked by Declare but kept nowhere.
            if (run.Host.Items.TryGetValue(TasksKey, out var recorded) && recorded is List<ScheduledTask> tasks)
            {
                // Names compare exactly, including case, and a default name counts, so two tasks
                // running the same job need a name.
                if (tasks.Any(t => t.Name == task.Name))
                {
                    throw run.Error($"Two tasks are called {task.Name}. Give one a name: Task(name: '{task.Name}-2', ...).", "name");
                }
                tasks.Add(task);
            }
            return null;
        });
    }

    private static ScheduledTask Declare(ElementRun run)
    {
        var task = new ScheduledTask { Run = run };

        // When it runs: a cron schedule, or an every: to the minute.
        if (run.Has("cron") == run.Has("every"))
        {
            throw run.Error("A task needs one of cron ('0 3 * * *') or every (5m), to say when it runs.", run.Has("cron") ? "every" : null);
        }

        // What it does: a job to dispatch, or a function to call.
        if (run.Has("job") == run.Has("run"))
        {
            throw run.Error("A task needs one of job (a job to dispatch, such as PruneSessions()) or run (a function to call, such as @tidy).", run.Has("job") ? "run" : null);
        }
        var cron = run.Raw("cron");
        if (cron != null)
        {
            // The cron text may be quoted; quotes and surrounding spaces go before parsing.
            var (parsed, explanation) = new CronType().Parse(Durations.Unquote(cron).Trim());
            if (parsed is not NativeText progress)
            {
                throw run.Error(explanation ?? $"'{cron}' isn't a cron schedule.", "cron");
            }
            task.Cron = progress;
            // When shows the parsed schedule's text, not the raw attribute.
            task.When = task.Cron.Text;
        }
        else
        {
            // An every that gives no duration reads as 0 and is rejected here. 90s fails; 1h gives
            // EveryMinutes 60, so IsDue and Next never divide by zero.
            var seconds = run.Seconds("every").GetValueOrDefault();
            if (seconds < 60 || seconds % 60 != 0)
            {
                throw run.Error($"every should be a whole number of minutes, such as 1m, 15m or 1h, not {Durations.Describe(seconds)}.", "every");
            }
            task.EveryMinutes = (long)(seconds / 60);
            task.When = "every " + Durations.Describe(seconds);
        }

        // The default name is the text before the first '(': SendDigest(kind: 'daily') gives
        // SendDigest. A run: loses its leading @. Text that starts with '(' keeps all of it.
        var job = run.Raw("job")?.Trim() ?? run.Raw("run")!.Trim().TrimStart('@');
        var callAt = job.IndexOf('(');
        task.IsJob = run.Has("job");
        task.Name = run.Raw("name") is { } name ? Durations.Unquote(name).Trim() : (callAt > 0 ? job[..callAt] : job).Trim();
        task.WithoutOverlapping = run.Flag("without_overlapping");
        task.Queue = run.Raw("queue") is { } queue ? Durations.Unquote(queue).Trim() : null;
        task.Connection = run.Raw("connection") is { } connection ? Durations.Unquote(connection).Trim() : null;
        task.Description = run.Raw("description");
        if (!task.IsJob)
        {
            // Resolved when the Task is declared, so the function must already be in scope above
            // the Schedule.
            task.Function = Function(run, run.Raw("run")!);
        }
        return task;
    }

    /// <summary>
    /// The function a task's run: names: one declared above the Schedule or imported (@tasks.tidy, where tasks was
    /// imported as an alias).
    /// </summary>
    private static ICallable Function(ElementRun run, string text)
    {
        var name = text.Trim().TrimStart('@');
        var dot = name.IndexOf('.');
        // Only the first dot splits: @reports.nightly is alias reports and member nightly, and
        // a.b.c looks up member b.c on a.
        if (dot > 0)
        {
            var namespaceName = name[..dot];
            var function = name[(dot + 1)..];
            if (!run.Module.TryGetAlias(namespaceName, out var imported))
            {
                throw run.Error($"Nothing is imported as '{namespaceName}'. Import the script first: import \"tasks/{namespaceName}.kscript\" as {namespaceName}.", "run", "Name");
            }
            if (imported.TryGet(function, out var member) && member is ICallable callable)
            {
                return callable;
            }
            throw run.Error($"{imported.Display} has no function '{function}'.", "run", "Name");
        }
        // With no dot, the name is looked up in the scope the Schedule runs its children in.
        if (run.Scope.TryGet(name, out var value) && value is ICallable local)
        {
            return local;
        }
        throw run.Error($"There's no function called {name}. Declare it above the schedule (fn {name}() {{ ... }}) or import it.", "run", "Name");
    }
}

/// <summary>One <c>&lt;Task&gt;</c>: its name, when it runs, what it does, and what the scheduler knows about it.</summary>
internal sealed class ScheduledTask
{
    public string Name = null!;
    public string When = null!;
    public NativeText? Cron;
    public long EveryMinutes;
    public bool IsJob;
    public ICallable? Function;
    public bool WithoutOverlapping;
    public string? Queue;
    public string? Connection;
    public string? Description;
    public ElementRun Run = null!;

    /// <summary>The queue lock that holds it unique across processes: one per task, so tasks overlap independently.</summary>
    public string LockKey => "schedule:" + Name;

    /// <summary>Whether its time is this minute.</summary>
    public bool IsDue(DateTime now)
    {
        var minute = Scheduler.Minute(now);
        // A cron task is due when its next time after the second before this minute is this
        // minute. An every task is due when the minutes since DateTime's zero tick divide by
        // EveryMinutes. Intervals that divide 1440 line up with midnight: 15m fires at :00, :15,
        // :30 and :45. Others, such as 7m, shift from day to day.
        return Cron != null ? CronType.Next(Cron, minute.AddSeconds(-1)) == minute : minute.Ticks / TimeSpan.TicksPerMinute % EveryMinutes == 0;
    }

    /// <summary>The next time after the given minute: `kscript schedule list`.</summary>
    public DateTime Next(DateTime now)
    {
        var minute = Scheduler.Minute(now);
        // Rounds up to the next multiple, strictly after: with 15m, 10:07 gives 10:15 and 10:15
        // gives 10:30. The minute's Kind is kept.
        return Cron != null ? CronType.Next(Cron, minute) : new DateTime((minute.Ticks / TimeSpan.TicksPerMinute / EveryMinutes + 1) * EveryMinutes * TimeSpan.TicksPerMinute, minute.Kind);
    }
}
