using System.Collections.Concurrent;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Queueing;

/// <summary>
/// What the queue needs to know about one project: which queues it has, where the files go (the app's data folder,
/// unless a connection names a path), what the connections are, and whether this is a test run.
/// </summary>
public sealed class QueueContext
{
    private static readonly QueueSettings DefaultSettings = new();
    /// <summary>
    /// Keyed by directory with ordinal comparison. A failed load is cached as null too, so a broken
    /// config is not re-read until ForgetProjects clears the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ProjectConfig?> Projects = new(StringComparer.Ordinal);

    public QueueContext(ProjectConfig? project, string? directory, string? environment, bool testing = false)
    {
        Project = project;
        // The project's own folder wins over the one passed in, so relative queue paths and stored
        // files resolve against the project root rather than the script's folder.
        Directory = project?.Directory ?? directory;
        Environment = environment;
        Testing = testing;
    }

    public ProjectConfig? Project { get; }
    public KScriptHost? Host { get; init; }
    public string? Directory { get; }
    public string? Environment { get; }
    public bool Testing { get; }

    public QueueSettings Settings => Project?.Queue ?? DefaultSettings;

    /// <summary>The app's name: its folder, cleaned for database tables and directories.</summary>
    public string AppName => Project?.AppName ?? AppFolders.CleanName(Path.GetFileName(Directory?.TrimEnd(Path.DirectorySeparatorChar)) ?? "kscript");

    /// <summary>Sync in a test run unless the project names a test default, so a test command's dispatches run in process without a worker; otherwise the project's default for the environment.</summary>
    public string? DefaultConnection => Testing && !Settings.DefaultByEnvironment.ContainsKey("test") ? "sync" : Settings.DefaultFor(Testing ? "test" : Environment);

    public QueueSettings.Connection Connection(string? name)
    {
        name ??= DefaultConnection;
        if (Settings.Connections.TryGetValue(name, out var connection))
        {
            return connection;
        }
        // An unknown name fails with the nearest spelling, if any, and every configured connection
        // listed.
        var closest = Spelling.Closest(name, Settings.Connections.Keys);
        throw new KScriptException((Wording)($"There is no queue connection '{name}'." + (closest != null ? $" Did you mean {closest}?" : string.Empty) + $" Connections: {string.Join(", ", Settings.Connections.Keys)}. Add one under queue.connections in kscript.json."), "Config");
    }

    public IQueueDriver? Driver(string? name = null)
    {
        var connection = Connection(name);
        // A null driver means sync: the caller runs the job in process. An unrecognised driver
        // name falls through to a file queue.
        return connection.Driver switch
        {
            "sync" => null,
            "memory" => MemoryQueueDriver.Named(AppName + "/" + connection.Name, connection.Name),
            "database" => DatabaseQueueDriver.For(this, connection),
            _ => new FileQueueDriver(connection.Name, FolderFor(connection)),
        };
    }

    /// <summary>The folder a file queue's jobs go in: an explicit path relative to the project, or the app's data folder.</summary>
    public string FolderFor(QueueSettings.Connection connection)
    {
        return connection.Path != null ? Path.GetFullPath(Path.Combine(Directory ?? ".", connection.Path)) : Path.Combine(AppFolders.Folder(AppName, "data"), "queue", AppFolders.CleanName(connection.Name));
    }

    /// <summary>A file, stored relative to the project's folder when it is inside it, so a different checkout reads it.</summary>
    public string? StoredPath(string? file)
    {
        if (file == null || Directory == null)
        {
            return file;
        }
        var relative = Path.GetRelativePath(Directory, file);
        // A path outside the folder starts with "..", and a path on another root comes back
        // rooted; both are kept as given. Backslashes become slashes so the stored path reads on
        // any OS. With Directory /app, /app/jobs/a.csv is stored as jobs/a.csv and /tmp/a.csv
        // stays as it is.
        return !relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative) ? relative.Replace('\\', '/') : file;
    }

    public string? FullPath(string? stored)
    {
        // A relative stored path resolves against the project folder, or the current directory
        // when there is none.
        return stored == null ? null : Path.GetFullPath(Path.IsPathRooted(stored) ? stored : Path.Combine(Directory ?? ".", stored));
    }

    /// <summary>The context for a script: its project, its environment, and whether this is a test run.</summary>
    public static QueueContext For(Interpreter interpreter, Module? module)
    {
        var directory = module?.Directory ?? interpreter.Host.WorkingDirectory;
        // GetOrAdd may run the factory more than once under contention; only one result is kept.
        var project = Projects.GetOrAdd(directory, d =>
        {
            try
            {
                return ProjectConfig.FindAndLoad(d);
            }
            catch (ProjectConfigException)
            {
                // An invalid config counts as no project, so the default settings apply.
                return null;
            }
        });
        // The host's configured environment wins over KSCRIPT_ENV.
        var environment = interpreter.Host.Config?.Environment ?? System.Environment.GetEnvironmentVariable("KSCRIPT_ENV");
        // A test run is either the test command's session on this host or a test host set
        // process-wide.
        var testing = interpreter.Host.Items.ContainsKey(QueueRuntime.TestSessionKey) || AppFolders.TestHost != null;
        return new QueueContext(project, directory, environment, testing) { Host = interpreter.Host };
    }

    internal static void ForgetProjects()
    {
        Projects.Clear();
    }
}
