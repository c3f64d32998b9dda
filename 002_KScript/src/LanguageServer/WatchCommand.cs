using KScript.Language.Agents;
using KScript.Language.Outputs;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.LanguageServer;

/// <summary>Keep the project's outputs up to date: once, the way ci runs it, or watching, the way a developer does.</summary>
public static class WatchCommand
{
    public static string Usage => CliReference.Usage("watch");

    /// <summary>
    /// Exit codes: 0 for help, up to date, or watching until stopped; 1 for failed or out-of-date
    /// outputs; 2 for bad arguments, a missing folder, a bad config or nothing to build.
    /// </summary>
    public static int Run(IEnumerable<string> args, TextWriter output, CancellationToken stop, TimeSpan? delay = null)
    {
        var parsed = CliReference.Parse("watch", args);
        if (parsed.Has("help"))
        {
            output.WriteLine(Usage);
            return 0;
        }

        // Only one folder may be given.
        if (CliReference.OptionProblem("watch", parsed) is var problem && (problem is not null || parsed.Positional.Count > 1))
        {
            if (problem is not null) output.WriteLine(problem);
            output.WriteLine(Usage);
            return 2;
        }

        // An absent flag reads as false.
        var once = parsed.Flag("once") == true;
        var check = parsed.Flag("check") == true;

        var folder = parsed.Positional.FirstOrDefault() ?? WorkingFolder.Current;
        if (!Directory.Exists(folder))
        {
            output.WriteLine($"{folder}: folder not found");
            return 2;
        }

        // A project below the folder is the one found from it, the way building from it is, so a checkout's outputs
        // run for what is built there rather than for whichever project sits above it.
        var root = AgentDocs.FindRoot(folder);

        // Outputs follow the agent docs, and a project with none runs nothing rather than the old builds.
        var enabled = ProjectOutputs.Enabled(root);

        if (enabled.Count == 0)
        {
            // Say why when the project itself is the trouble, so a bad config is not mistaken for one with nothing in it.
            try { ProjectConfig.FindAndLoad(root); }
            catch (ProjectConfigException e) { ErrorReport.Write(output, e); return 2; }

            output.WriteLine($"Nothing to build in {root}. Run kscript agents to start the agent docs, which this then keeps up to date.");
            // Under check, nothing to build passes, so a project without agent docs does not fail
            // a run.
            return check ? 0 : 2;
        }

        var results = ProjectOutputs.Build(root, check, enabled);
        var failed = results.Any(r => r.Error is not null);

        if (check)
        {
            foreach (var r in results)
            {
                if (r.Error is not null) output.WriteLine($"{r.Name}: {r.Error}");
                foreach (var f in r.Changed) output.WriteLine($"{f}: out of date ({r.Name})");
            }
            // Up to date only when no output failed and none changed.
            if (results.All(r => r.Error is null && r.Changed.Count == 0))
            {
                output.WriteLine($"Up to date: {string.Join(", ", enabled.Select(o => o.Name))}.");
                return 0;
            }
            output.WriteLine("Run kscript watch --once to update them.");
            return 1;
        }

        foreach (var line in ProjectOutputs.Describe(results)) output.WriteLine(line);

        if (once)
        {
            if (!failed) output.WriteLine($"Up to date: {string.Join(", ", enabled.Select(o => o.Name))}.");
            return failed ? 1 : 0;
        }

        output.WriteLine($"Watching {root} for {string.Join(", ", enabled.Select(o => o.Name))}. Press Ctrl+C to stop.");
        // Log lines carry local time; changes are batched over a default 300 ms delay.
        var watcher = new ProjectWatcher(root, outputs: enabled, log: line => output.WriteLine($"{DateTime.Now:HH:mm:ss} {line}"))
        {
            Delay = delay ?? TimeSpan.FromMilliseconds(300)
        };
        // Blocks until stop is cancelled.
        watcher.RunAsync(stop).GetAwaiter().GetResult();
        return 0;
    }
}
