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
    /// Returns 0 on success or help, 1 when jobs failed in a run that ends by itself, and 2 when
    /// settings or the connection can't be loaded. Usage errors go through CliFail.Usage.
    /// </summary>
    public static int RunWorker(string[] args, TextWriter output, TextWriter error, CancellationToken stop, string? workingDirectory = null,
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

        // Option problems are reported first. After that, any positional argument is rejected as
        // an unknown option, and only the first one is named.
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
            // Names keep their given order, since the first is checked first. Spaces and blank
            // entries are dropped, so "high, ,default" gives high and default.
            options.Queues = (from q in v.Split(',') select q.Trim() into q where q.Length > 0 select q).ToList();
        }

        if (given.Has("concurrency"))
        {
            // Concurrency is bounded to 1 through 64 inclusive.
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
            if (ProjectConfig.Seconds(Dash("max-time")) is not { } s) return Fail(error, "--max-time needs a time, e.g. --max-time 1h");
            options.MaxTime = s;
        }

        if (given.Has("sleep"))
        {
            string? v = Dash("sleep");
            // An explicit 0 becomes 0.05 seconds rather than zero. Any other text goes through
            // ProjectConfig.Seconds.
            if (v == "0") options.Sleep = 0.05;
            else if (ProjectConfig.Seconds(v) is { } s) options.Sleep = s;
            else return Fail(error, "--sleep needs a time, e.g. --sleep 1s");
        }

        options.Once = given.Flag("once") == true;
        options.StopWhenEmpty = given.Flag("stop-when-empty") == true;

        string? projectDirectory = Dash("project");
        // Without --project, the folder falls back to workingDirectory and then to the current
        // folder.
        if (given.Has("project") && projectDirectory is null) return Fail(error, "--project needs a folder");

        QueueContext? context = Context(projectDirectory ?? workingDirectory ?? WorkingFolder.Current, environment, error);
        // Load errors have already been written by Context, so only the exit code is left to
        // return.
        if (context is null) return 2;
        Worker worker = new(context, options, output);
        QueueSettings.Connection connection;
        try { connection = context.Connection(options.Connection); }
        catch (KScriptException ex) { Fail(error, ex); return 2; }

        try
        {
            if (connection.Driver == "memory")
                new CliOutput(error).Warn("The memory connection only holds jobs dispatched in this process, so this worker won't see jobs from other runs. Use kscript serve --with-worker, or a file connection.");
            // The banner is shown only for a worker that runs until stopped.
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

            int failed = worker.Run(stop);
            if (options.Once || options.StopWhenEmpty)
                new CliOutput(output).Label(failed > 0 ? "WARN" : "DONE", failed > 0 ? "1;30;43" : "1;97;42",
                    $"Ran {worker.Processed} job{(worker.Processed == 1 ? string.Empty : "s")}" + (failed > 0 ? $", {failed} failed." : "."));
            // A worker that runs until stopped returns 0 even when jobs failed.
            return failed > 0 && (options.Once || options.StopWhenEmpty) ? 1 : 0;
        }
        catch (KScriptException ex) { return Fail(error, ex); }

        // A bare option reads as "true", so it counts as having no value, the same as an absent
        // one.
        string? Dash(string name) { string? v = given.Value(name); return v is not null && v != "true" ? v : null; }
    }

    private static QueueContext? Context(string directory, string? environment, TextWriter error)
    {
        ProjectConfig? project;
        try { project = ProjectConfig.FindAndLoad(directory); }
        catch (ProjectConfigException ex) { ErrorReport.Write(error, ex); return null; }
        if (project is not null) foreach (string w in project.Warnings) error.WriteLine($"{project.FilePath}: {w}");
        // The environment argument wins over the project setting, which wins over KSCRIPT_ENV.
        environment ??= project?.ConfigOptions().Environment ?? Environment.GetEnvironmentVariable("KSCRIPT_ENV");
        return new QueueContext(project, Path.GetFullPath(directory), environment);
    }

    private static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static string When(DateTime time)
    {
        double seconds = (time - QueueRuntime.Clock()).TotalSeconds;
        // More than a second ahead reads "in …" and more than a minute past reads "… ago".
        // Anything between reads "now", such as 30 seconds past.
        return seconds > 1 ? "in " + Durations.Describe(seconds) : seconds < -60 ? Durations.Describe(-seconds) + " ago" : "now";
    }

    private static string Fields(QueuedJob job)
    {
        string shown = Values.ToJson(job.Fields);
        // 57 characters plus "..." keeps the shown text at 60.
        return shown.Length > 60 ? shown.Substring(0, 57) + "..." : shown;
    }

    private static string Error(QueuedJob job)
    {
        if (job.LastError is null) return string.Empty;
        string type = job.LastError.TryGetValue("type", out object? t) ? Values.ToStr(t) : "Error";
        string message = job.LastError.TryGetValue("message", out object? m) ? Values.ToStr(m) : string.Empty;
        string shown = type + ": " + message;
        // Same cut as Fields, but at 80: 77 characters plus "...".
        return shown.Length > 80 ? shown.Substring(0, 77) + "..." : shown;
    }

    private static int Fail(TextWriter error, Exception ex) => CliFail.Failed(error, ex);

    private static int Fail(TextWriter error, string message) => CliFail.Usage(error, message);
}
