using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace KScript.Language.Outputs;

/// <summary>Watches a project and regenerates its outputs when a source file changes.
/// The caller owns cancellation and the loop around RunAsync.</summary>
public sealed class ProjectWatcher
{
    public TimeSpan Delay { get; init; } = TimeSpan.FromMilliseconds(300);

    private readonly string root;
    private readonly System.Collections.Generic.IReadOnlyList<IProjectOutput> outputs;
    private readonly Action<string> log;
    private readonly object gate = new();
    /// <summary>
    /// MaxValue means no build is pending.
    /// </summary>
    private DateTime due = DateTime.MaxValue;

    /// <summary>Gives the watcher its own output set so a host can build an output that is
    /// not registered globally. Null builds the registered set at rebuild time.</summary>
    public ProjectWatcher(string root, System.Collections.Generic.IReadOnlyList<IProjectOutput> outputs, Action<string> log)
    {
        // A full root path lets GetRelativePath compare it with full event paths.
        this.root = Path.GetFullPath(root);
        this.outputs = outputs;
        this.log = log;
    }

    public int Builds { get; private set; }

    /// <summary>Records a change; the next build runs once the events stop arriving for
    /// <see cref="Delay"/>, so saving a file that rewrites several files builds once.</summary>
    public bool Changed(string path)
    {
        var full = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(root, full);
        // Paths outside root, or on another drive (which come back rooted), are ignored.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return false;
        // A null output set is resolved at each event, so outputs registered later are honoured.
        if (!ProjectOutputs.IsSource(relative, outputs ?? ProjectOutputs.All)) return false;
        // Every event pushes the deadline forward, so a burst of events ends in one build.
        lock (gate) due = DateTime.UtcNow + Delay;
        return true;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        using var watcher = new FileSystemWatcher(root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size,
        };
        void OnEvent(object _, FileSystemEventArgs e) => Changed(e.FullPath);
        watcher.Changed += OnEvent;
        watcher.Created += OnEvent;
        watcher.Deleted += OnEvent;
        // Both names are reported, so moving a source into or out of the project schedules a
        // build.
        watcher.Renamed += (_, e) =>
        {
            Changed(e.OldFullPath);
            Changed(e.FullPath);
        };
        watcher.EnableRaisingEvents = true;
        // Polls at the smaller of Delay and 100 ms. With the default 300 ms, a build starts at
        // most about 100 ms after the quiet period ends.
        var tick = Delay < TimeSpan.FromMilliseconds(100) ? Delay : TimeSpan.FromMilliseconds(100);
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(tick, stop); }
            catch (OperationCanceledException) { return; }
            BuildIfDue();
        }
    }

    /// <summary>Builds if a change is pending and the quiet period has passed. Separate
    /// from the timing loop so tests drive it deterministically.</summary>
    public bool BuildIfDue()
    {
        lock (gate)
        {
            if (DateTime.UtcNow < due) return false;
            // Cleared before building, so a change that arrives during the build schedules another
            // build instead of being lost.
            due = DateTime.MaxValue;
        }
        Build();
        return true;
    }

    /// <summary>Builds now, reporting only what changed or failed — regenerating identical
    /// files on every save would tell the user nothing.</summary>
    public System.Collections.Generic.IReadOnlyList<OutputResult> Build()
    {
        var results = ProjectOutputs.Build(root, only: outputs);
        // Counts every build, including ones that changed nothing.
        Builds++;
        foreach (var line in ProjectOutputs.Describe(results)) log(line);
        return results;
    }
}
