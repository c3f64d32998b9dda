/*
 * Parses and checks the schedule subcommand's arguments, then uses For to find the project
 * settings and schedule file and build a Scheduler. That scheduler then does one of three actions:
 * lists its tasks as a table, runs the due tasks once, or works every minute until stopped. Run
 * returns 2 when no scheduler could be made, because For has already written why. It returns 1
 * when a task failed or the schedule raised a KScriptException. RunBeside reuses For to start the
 * minute loop without parsing arguments.
 */
using KScript.Runtime;

namespace KScript.Queueing;

// kscript schedule run [--file schedule.kscript] [--project DIR] [--env ENV] [--task NAME]  — the schedule, once (what `crontab` runs every minute).
// kscript schedule work ...  — runs it at the start of every minute until it is stopped.
// kscript schedule list ...  — its tasks, what they run, and when they next will.
public static class ScheduleCommand
{
    public static string Usage => CliReference.Usage("schedule");

    public static int Run(string[] args, TextWriter output, TextWriter error, CancellationToken stop, string workingDirectory = null, string environment = null, Func<KScriptHost> host = null)
    {
        KScript.Output.CliArgs given = CliReference.Parse("schedule", args);
        if (given.Has("help")) { output.WriteLine(Usage); output.WriteLine("run: runs the tasks due this minute (or one --task now). work: runs them at the start of every minute until Ctrl+C. list: shows each task and its next run."); return 0; }
        // The first positional is the action, and any further positional is reported as an unknown
        // option; OptionProblem's own complaint is checked first.
        string optionProblem = CliReference.OptionProblem("schedule", given) ?? given.Positional.Skip(1).Select(p => CliReference.UnknownOption("schedule", p)).FirstOrDefault();
        if (optionProblem is not null) return Fail(error, optionProblem);
        // Arg turns a flag given with no value (read as "true") into null, so `--project` alone
        // leaves project null while Has("project") is still true, which the next three checks
        // catch.
        string action = given.Positional.FirstOrDefault(), project = Arg("project"), file = Arg("file"), task = Arg("task");
        if (given.Has("project") && project is null) return Fail(error, "--project needs a folder");
        if (given.Has("file") && file is null) return Fail(error, "--file needs a schedule file, e.g. --file schedule.kscript");
        if (given.Has("task") && task is null) return Fail(error, "--task needs a task's name, from kscript schedule list");
        if (action is not "run" and not "work" and not "list") return Fail(error, (action is null ? "Say what to do." : "'" + action + "' isn't a schedule command.") + " " + Usage);
        if (task is not null && action is not "run") return Fail(error, "--task only goes with kscript schedule run.");

        // The folder comes from --project first, then the caller's workingDirectory, then the
        // current working folder.
        string directory = Path.GetFullPath(project ?? workingDirectory ?? KScript.Runtime.WorkingFolder.Current);
        Scheduler scheduler = For(directory, file, environment, output, error, host);
        if (scheduler is null) return 2;
        var cli = new KScript.Output.CliOutput(output);
        try
        {
            switch (action)
            {
                case "list":
                    List<IReadOnlyList<string>> rows = scheduler.Rows(DateTime.Now);
                    if (rows.Count == 0) { cli.Info(Path.GetFileName(scheduler.File) + " has no tasks yet. Add one: Task(every: 5m, job: PruneSessions())."); return 0; }
                    cli.Table(new[] { "Task", "When", "Does", "Next run" }, rows);
                    return 0;
                case "run":
                    // RunDue returns how many tasks failed, so any failure gives exit code 1: 2
                    // failed tasks out of 5 still gives 1.
                    return scheduler.RunDue(DateTime.Now, task) > 0 ? 1 : 0;
                default:
                    cli.NewLine();
                    cli.Info("Running the tasks of " + Path.GetRelativePath(directory, scheduler.File) + " at the start of every minute.\nCtrl+C stops it after the running tasks finish.");
                    cli.NewLine();
                    // Blocks until `stop` is cancelled; the banner above is printed before this
                    // call because nothing returns until then.
                    scheduler.Work(stop);
                    return 0;
            }
        }
        catch (KScriptException error2) { KScript.Runtime.ErrorReport.Write(error, error2); return 1; }

        string Arg(string name) { string v = given.Value(name); return v is null or "true" ? null : v; }
    }

    // the schedule file in `directory` (or none), loaded with the project's settings; null after saying why.
    internal static Scheduler For(string directory, string file, string environment, TextWriter output, TextWriter error, Func<KScriptHost> host = null)
    {
        Projects.ProjectConfig config;
        // A broken project config is reported and gives null, just as a missing schedule file
        // does, so the caller only checks for null.
        try { config = Projects.ProjectConfig.FindAndLoad(directory); } catch (Projects.ProjectConfigException error2) { KScript.Runtime.ErrorReport.Write(error, error2); return null; }
        // root is the folder holding the project config file, or `directory` when there is none.
        // The default schedule file is searched for under root, but --file is resolved against
        // `directory`.
        string root = config?.FilePath is null ? directory : Path.GetDirectoryName(config.FilePath);
        string path = file is not null ? Path.GetFullPath(Path.Combine(directory, file)) : Scheduler.Find(root);
        if (path is null || !System.IO.File.Exists(path)) { Fail(error, file is not null ? "There's no schedule file at " + file + "." : "There's no schedule file in " + root + ". Make one with kscript make schedule, or write schedule.kscript: Schedule { Task(every: 5m, job: PruneSessions()) }."); return null; }
        // The environment comes from the argument, then the project config's own environment, then
        // the KSCRIPT_ENV variable.
        environment ??= config?.ConfigOptions(null).Environment ?? Environment.GetEnvironmentVariable("KSCRIPT_ENV");
        return new Scheduler(new QueueContext(config, root, environment), path, output, host);
    }

    /// <summary>
    /// When For finds no schedule it has already written why, and the null-conditional skips Work.
    /// </summary>
    public static void RunBeside(string directory, string environment, TextWriter output, TextWriter error, CancellationToken stop) => For(directory, null, environment, output, error)?.Work(stop);

    private static int Fail(TextWriter error, string message) => KScript.Output.CliFail.Usage(error, message);
}
