/*
 * Implements two command-line entry points over a project's queue settings. RunWorker checks
 * worker options into a WorkerOptions, resolves the connection and runs a Worker. Run inspects or
 * edits a connection's queues through its IQueueDriver. Both parse and check arguments first, then
 * call Context to load the nearest project configuration and pick the environment, then reach the
 * queue through the resulting QueueContext. Argument errors go through the message overload of
 * Fail and thrown KScriptExceptions through the exception overload, while configuration or
 * connection failures return 2.
 */
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using KValue = System.Collections.Generic.Dictionary<string, object?>;

namespace KScript.Queueing;

public static class QueueCommand
{
    /// <summary>
    /// Returns 0 after help or a normal stop, and 2 when settings or the connection can't be
    /// loaded. It returns 1 when a --once or --stop-when-empty run had failed jobs. For bad
    /// arguments, or an error thrown while running, it returns whatever the CliFail helpers return.
    /// Every option is checked before any configuration is read.
    /// </summary>
    public static int RunWorker(string[] args, TextWriter output, TextWriter error, CancellationToken stop, string? workingFolder = null,
        string? environment = null, Func<KScriptHost>? host = null)
    {
        CliArgs given = CliReference.Parse("worker", args);
        if (given.Has("help"))
        {
            output.WriteLine(CliReference.Usage("worker"));
            output.WriteLine("""
                Runs queued jobs until Ctrl+C. Stopping lets running jobs finish. Settings: queue in kscript.json.
                """);
            return 0;
        }

        // The worker takes no positional arguments, so any positional counts as an unknown option;
        // only the first problem found is reported.
        string? problem = CliReference.OptionProblem("worker", given) ?? given.Positional.Select(p => CliReference.UnknownOption("worker", p)).FirstOrDefault();
        if (problem is not null) return Fail(error, problem);

        WorkerOptions options = new() { Host = host };
        if (given.Has("connection"))
        {
            string? v = Dash("connection");
            if (v is null) return Fail(error, "--connection needs a name, e.g. --connection file");
            options.Connection = v;
        }

        if (given.Has("queue"))
        {
            string? v = Dash("queue");
            if (v is null) return Fail(error, "--queue needs queue names, first checked first, e.g. --queue high,default");
            // Names are trimmed and empty entries dropped while their order is kept, so "high,
            // ,default" gives high then default.
            options.Queues = (from q in v.Split(',') select q.Trim() into q where q.Length > 0 select q).ToList();
        }

        if (given.Has("concurrency"))
        {
            // The range is 1 to 64 inclusive; a missing or non-numeric value fails with the same
            // message.
            if (!int.TryParse(Dash("concurrency"), out int n) || n is < 1 or > 64) return Fail(error, "--concurrency needs a number from 1 to 64, e.g. --concurrency 4");
            options.Concurrency = n;
        }

        if (given.Has("max-jobs"))
        {
            if (!int.TryParse(Dash("max-jobs"), out int n) || n < 1) return Fail(error, "--max-jobs needs a number, e.g. --max-jobs 500");
            options.MaxJobs = n;
        }

        if (given.Has("max-time"))
        {
            // ProjectConfig.Seconds gives null for text it can't read, and the property pattern
            // turns that null into the usage error.
            if (ProjectConfig.Seconds(Dash("max-time")) is not { } s) return Fail(error, "--max-time needs a time, e.g. --max-time 1h");
            options.MaxTime = s;
        }

        if (given.Has("sleep"))
        {
            string? v = Dash("sleep");
            // The literal "0" is taken as 0.05 seconds instead of being passed to
            // ProjectConfig.Seconds.
            if (v == "0") options.Sleep = 0.05;
            else if (ProjectConfig.Seconds(v) is { } s) options.Sleep = s;
            else return Fail(error, "--sleep needs a time, e.g. --sleep 1s");
        }

        // Flag can give null when the flag is absent, so only an explicit true turns these modes
        // on.
        options.Once = given.Flag("once") == true;
        options.StopWhenEmpty = given.Flag("stop-when-empty") == true;

        string? projectDirectory = Dash("project");
        // Without --project, the folder falls back to workingFolder and then to the current
        // folder.
        if (given.Has("project") && projectDirectory is null) return Fail(error, "--project needs a folder");

        QueueContext? context = Context(projectDirectory ?? workingFolder ?? WorkingFolder.Current, environment, error);
        // A null context means the configuration failed to load and Context already wrote the
        // error.
        if (context is null) return 2;
        Worker worker = new(context, options, output);
        QueueSettings.Connection connection;
        // The return value of Fail is dropped here so that an unknown connection always exits with
        // 2, like a configuration failure.
        try { connection = context.Connection(options.Connection); }
        catch (KScriptException ex) { Fail(error, ex); return 2; }

        try
        {
            if (connection.Driver == "memory")
                new CliOutput(error).Warn("The memory connection only holds jobs dispatched in this process, so this worker won't see jobs from other runs. Use kscript serve --with-worker, or a file connection.");
            // The banner appears only for a worker meant to run until stopped; bounded runs print
            // a summary label afterwards instead.
            if (!options.Once && !options.StopWhenEmpty)
            {
                CliOutput cli = new(output);
                cli.NewLine();
                cli.Info($"""
                    Processing jobs from the [{connection.Name}] connection ({connection.Driver}), queues [{worker.QueuesText}].
                    Ctrl+C stops it after the running jobs finish.
                    """);
                cli.NewLine();
            }

            // The returned count of failed jobs drives both the summary label and the exit code.
            int failed = worker.Run(stop);
            if (options.Once || options.StopWhenEmpty)
                new CliOutput(output).Label(failed > 0 ? "WARN" : "DONE", failed > 0 ? "1;30;43" : "1;97;42",
                    $"Ran {worker.Processed} job{(worker.Processed == 1 ? string.Empty : "s")}" + (failed > 0 ? $", {failed} failed." : "."));
            // A worker run until stopped exits 0 even after failures; only bounded runs turn
            // failures into exit code 1.
            return failed > 0 && (options.Once || options.StopWhenEmpty) ? 1 : 0;
        }
        catch (KScriptException ex) { return Fail(error, ex); }

        // Returns null both for a missing value and for the text "true", so the checks above
        // reject either one.
        string? Dash(string name) { string? v = given.Value(name); return v is not null && v != "true" ? v : null; }
    }

    /// <summary>
    /// kscript queue status|list [queue]|failed|retry &lt;id&gt;|delete &lt;id&gt;|clear [queue] [--all]: looks after a
    /// connection's queues through its driver. Returns 0 on success or help, 1 when no failed job has the id given,
    /// and 2 when settings or the connection can't be loaded.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextWriter error, string? workingDirectory = null, string? environment = null)
    {
        CliArgs given = CliReference.Parse("queue", args);
        if (given.Has("help"))
        {
            output.WriteLine(CliReference.Usage("queue"));
            return 0;
        }
        // The first two positionals are the action and its argument; any further positional is
        // reported as an unknown option.
        string? problem = CliReference.OptionProblem("queue", given) ?? given.Positional.Skip(2).Select(p => CliReference.UnknownOption("queue", p)).FirstOrDefault();
        if (problem is not null) return Fail(error, problem);
        string? action = given.Positional.FirstOrDefault();
        string? argument = given.Positional.Skip(1).FirstOrDefault();
        bool all = given.Flag("all") == true;
        if (action is not ("status" or "list" or "failed" or "retry" or "delete" or "clear"))
            return Fail(error, (action is null ? "Say what to do." : "'" + action + "' isn't a queue command.") + " " + CliReference.Usage("queue"));
        // Retry and delete need an id unless --all is given, while list and clear read a missing
        // argument as every known queue.
        if (action is "retry" or "delete" && argument is null && !all)
            return Fail(error, $"kscript queue {action} needs a failed job's id, from kscript queue failed, or --all.");
        // The format is trimmed and lowercased, so " JSON " is accepted as json.
        string format = (given.Value("output") ?? "text").Trim().ToLowerInvariant();
        if (format is not ("text" or "json")) return Fail(error, "--output should be text or json, not '" + format + "'.");
        string? projectDirectory = given.Value("project");
        // A --project option whose value is null or "true" is rejected.
        if (given.Has("project") && (projectDirectory is null || projectDirectory == "true")) return Fail(error, "--project needs a folder");

        QueueContext? context = Context(projectDirectory ?? workingDirectory ?? WorkingFolder.Current, environment, error);
        if (context is null) return 2;
        IQueueDriver? driver;
        try { driver = context.Driver(given.Value("connection")); }
        catch (KScriptException ex) { Fail(error, ex); return 2; }
        // A null driver is treated as the sync connection, which has no stored jobs to inspect.
        if (driver is null)
        {
            new CliOutput(error).Error("The sync connection runs each job as it is dispatched, so it keeps no queue. Name another with --connection.");
            return 2;
        }

        CliOutput cli = new(output);
        // One clock reading is used for every row, so waiting and delayed jobs are split against
        // the same instant.
        DateTime now = QueueRuntime.Clock();
        List<QueuedJob> failed = driver.Failed();
        List<QueuedJob> running = driver.Running();
        // Queue names come from settings, then the driver, then the running and failed jobs. They
        // are deduplicated by exact, case-sensitive match with first appearance kept, so a queue
        // holding only failed jobs still gets a row.
        List<string> names = context.Settings.Queues.Concat(driver.QueueNames()).Concat(running.Select(j => j.Queue))
            .Concat(failed.Select(j => j.Queue)).Distinct(StringComparer.Ordinal).ToList();
        switch (action)
        {
            case "status":
            {
                List<(string Queue, int Waiting, int Delayed, int Running, int Failed)> counts = names.Select(q =>
                {
                    List<QueuedJob> waiting = driver.Waiting(q);
                    // A job available at or before now counts as waiting and one available later
                    // as delayed; with now at 12:00, a job available at 12:05 is delayed.
                    return (q, waiting.Count(j => j.AvailableAt <= now), waiting.Count(j => j.AvailableAt > now),
                        running.Count(j => j.Queue == q), failed.Count(j => j.Queue == q));
                }).ToList();
                if (format == "json")
                    output.WriteLine(Values.ToJson(counts.Select(c => (object?)new KValue(StringComparer.Ordinal)
                    {
                        // Counts are written as double, the same number form QueuedJob.ToMap uses.
                        ["queue"] = c.Queue, ["waiting"] = (double)c.Waiting, ["delayed"] = (double)c.Delayed,
                        ["running"] = (double)c.Running, ["failed"] = (double)c.Failed,
                    }).ToList(), true));
                else
                    cli.Table(["Queue", "Waiting", "Delayed", "Running", "Failed"],
                        counts.Select(c => (IReadOnlyList<string>)[c.Queue, N(c.Waiting), N(c.Delayed), N(c.Running), N(c.Failed)]),
                        [CliAlign.Left, CliAlign.Right, CliAlign.Right, CliAlign.Right, CliAlign.Right]);
                return 0;
            }
            case "list":
            {
                // With an argument only that queue is listed; otherwise all known queues, in the
                // order of names.
                List<QueuedJob> jobs = (argument is not null ? [argument] : names).SelectMany(q => driver.Waiting(q)).ToList();
                if (format == "json") output.WriteLine(Values.ToJson(jobs.Select(j => (object?)j.ToValue()).ToList(), true));
                else if (jobs.Count == 0) cli.Info("No jobs are waiting" + (argument is not null ? " on " + argument : string.Empty) + ".");
                else cli.Table(["Id", "Job", "Queue", "Runs", "Tries", "Fields"],
                    jobs.Select(j => (IReadOnlyList<string>)[j.Id, j.Job, j.Queue, When(j.AvailableAt), N(j.Attempts) + "/" + N(j.Tries), Fields(j)]));
                return 0;
            }
            case "failed":
                if (format == "json") output.WriteLine(Values.ToJson(failed.Select(j => (object?)j.ToValue()).ToList(), true));
                else if (failed.Count == 0) cli.Info("No jobs have failed.");
                else cli.Table(["Id", "Job", "Queue", "Failed", "Error"],
                    failed.Select(j => (IReadOnlyList<string>)[j.Id, j.Job, j.Queue, j.FailedAt is { } at ? When(at) : string.Empty, Error(j)]));
                return 0;
            case "retry":
            case "delete":
            {
                // With --all the ids come from the failed list read above, so --all with nothing
                // failed still succeeds and reports 0.
                List<string> ids = all ? failed.Select(j => j.Id).ToList() : [argument!];
                // Only calls that return true are counted, so ids the driver doesn't hold add
                // nothing.
                int done = ids.Count(id => action == "retry" ? driver.Retry(id) : driver.Forget(id));
                // Only a single-id request that matched nothing exits with 1.
                if (!all && done == 0)
                {
                    new CliOutput(error).Error($"No failed job has the id '{argument}'. kscript queue failed lists them.");
                    return 1;
                }
                cli.Success((action == "retry" ? "Put back " : "Deleted ") + N(done) + " failed job" + (done == 1 ? string.Empty : "s") + ".");
                return 0;
            }
            default:
            {
                // Sums the number of waiting jobs that Clear reports removing from each chosen
                // queue.
                int cleared = (argument is not null ? [argument] : names).Sum(q => driver.Clear(q));
                cli.Success($"Removed {N(cleared)} waiting job{(cleared == 1 ? string.Empty : "s")}" + (argument is not null ? " from " + argument : string.Empty) + ".");
                return 0;
            }
        }
    }

    /// <summary>
    /// Returns null after writing the error when the configuration can't load, but a folder with no
    /// project still gets a context with a null project. The environment comes from the caller
    /// first, then the project's config, then the KSCRIPT_ENV variable.
    /// </summary>
    private static QueueContext? Context(string directory, string? environment, TextWriter error)
    {
        ProjectConfig? project;
        try { project = ProjectConfig.FindAndLoad(directory); }
        catch (ProjectConfigException ex) { ErrorReport.Write(error, ex); return null; }
        if (project is not null) foreach (string w in project.Warnings) error.WriteLine($"{project.FilePath}: {w}");
        environment ??= project?.ConfigOptions().Environment ?? Environment.GetEnvironmentVariable("KSCRIPT_ENV");
        return new QueueContext(project, Path.GetFullPath(directory), environment);
    }

    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Times more than 1 second ahead read "in …" and times more than 60 seconds behind read "…
    /// ago". Anything between reads "now", so a job due 30 seconds ago shows now.
    /// </summary>
    private static string When(DateTime time)
    {
        double seconds = (time - QueueRuntime.Clock()).TotalSeconds;
        return seconds > 1 ? "in " + Durations.Describe(seconds) : seconds < -60 ? Durations.Describe(-seconds) + " ago" : "now";
    }

    /// <summary>
    /// JSON longer than 60 characters is cut to 57 plus three dots, so the column is never wider
    /// than 60.
    /// </summary>
    private static string Fields(QueuedJob job)
    {
        string shown = Values.ToJson(job.Fields);
        return shown.Length > 60 ? shown.Substring(0, 57) + "..." : shown;
    }

    /// <summary>
    /// Shows the last error as type and message, defaulting the type to Error and the message to
    /// empty, and cuts the text to 80 characters the same way.
    /// </summary>
    private static string Error(QueuedJob job)
    {
        if (job.LastError is null) return string.Empty;
        string type = job.LastError.TryGetValue("type", out object? t) ? Values.ToStr(t) : "Error";
        string message = job.LastError.TryGetValue("message", out object? m) ? Values.ToStr(m) : string.Empty;
        string shown = type + ": " + message;
        return shown.Length > 80 ? shown.Substring(0, 77) + "..." : shown;
    }

    private static int Fail(TextWriter error, Exception ex) => CliFail.Failed(error, ex);

    private static int Fail(TextWriter error, string message) => CliFail.Usage(error, message);
}
