using System.Diagnostics;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using KScript.Cli;
using KScript.Databases;
using KScript.Debugging;
using KScript.Docs;
using KScript.Docs.Mcp;
using KScript.Http;
using KScript.LanguageServer;
using KScript.Output;
using KScript.Projects;
using KScript.Queueing;
using KScript.Runtime;
using KScript.Runtime.Timing;
using KScript.Testing;
using KScript.UI;
using KScript.Updates;
using KScript.Language.Outputs;
using KScript.Style;

namespace KScript;

/// <summary>
/// Runs kscript from the command line: scripts, compiled apps, and commands such as
/// serve, routes, openapi, docs, watch, test, worker and schedule.
/// </summary>
sealed partial class CommandLine
{
    private readonly TextWriter? output;
    private readonly TextWriter? error;
    private readonly TextReader? input;
    private string[]? handoverArgs;
    private bool? JitFlag;
    private string? EnvironmentName;
    public const string ErrorPathsVariable = "KSCRIPT_ERROR_PATHS";
    private IReadOnlyList<string>? DebugBreaks;

    /// <summary>
    /// Where kscript sends what you asked it to print. Console.Out by default, the screen
    /// of whoever runs it; a program holding kscript in-process sends it anywhere,
    /// including nowhere.
    /// </summary>
    public TextWriter Out { get => output ?? Console.Out; init => output = value; }

    /// <summary>Where kscript sends what went wrong. Console.Error by default.</summary>
    public TextWriter Error { get => error ?? Console.Error; init => error = value; }

    /// <summary>What kscript reads back, the Ask prompt's answers. Console.In by default.</summary>
    public TextReader In { get => input ?? Console.In; init => input = value; }

    /// <summary>
    /// Stops a run. Not set, a run stops when the process does; a program holding
    /// kscript in-process sets one to stop this run without stopping that program.
    /// </summary>
    public CancellationToken Cancellation { get; init; }

    /// <summary>
    /// The answer to Ctrl+C while a command runs. The first one asks the command to
    /// stop; a second one while it is still winding down ends kscript itself instead
    /// of asking again, so kscript never hangs.
    /// </summary>
    internal static bool StopOnFirstCtrlC(CancellationTokenSource cancel)
    {
        // A second Ctrl+C comes here with the source already cancelled. Returning false leaves
        // e.Cancel false, so the runtime ends the process instead of waiting on a command that is
        // still winding down.
        if (cancel.IsCancellationRequested)
        {
            return false;
        }
        // The first Ctrl+C cancels the token and returns true, which keeps the process alive so
        // the command can stop on its own.
        cancel.Cancel();
        return true;
    }

    private void PrintUsage(TextWriter output) => CliReference.PrintUsage(output, SelfUpdater.CurrentVersion);

    /// <summary>Keeps the project's outputs fresh until <paramref name="stop"/> is cancelled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void WatchOutputs(string root, CancellationToken stop)
    {
        // There is nothing to watch without the folder or an enabled output. The watcher task is
        // not kept; only the token's cancellation stops it.
        if (!Directory.Exists(root) || ProjectOutputs.Enabled(root).Count == 0)
        {
            return;
        }
        // Each report line goes to Out with a "Watch: " prefix.
        _ = new ProjectWatcher(root, null, line => Out.WriteLine("Watch: " + line)).RunAsync(stop);
    }

    /// <summary>
    /// Hands a kscript run or serve over to JitHandover; null when this process
    /// does the work itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private int? HandOver(bool serve, string folder) =>
        JitHandover.Run(serve ? JitWork.Serve : JitWork.Script, JitFlag, folder, handoverArgs, Error);

    /// <summary>
    /// `kscript serve` serves the site in the current folder, or the one named,
    /// until Ctrl+C.
    /// </summary>
    int Serve(string[] args, bool allowDocs = true, bool watch = true)
    {
        string? path = null;                             // the folder argument
        int? portArg = null;                             // --port, given before any configuration
        string? hostArg = null;                          // --host, given before any configuration
        bool? docsArg = null;                            // --with-docs/--no-docs, given before any configuration
        int? docsPortArg = null;                         // --docs-port, given before any configuration
        bool withWorker = false;                         // --with-worker
        bool withScheduler = false;                      // --with-scheduler
        bool liveReload = Environment.GetEnvironmentVariable("KSCRIPT_LIVE_RELOAD") != "0";    // --no-reload turns it off
        // Only "1" turns this on, and only for a watched (non-compiled) serve. Any
        // KSCRIPT_LIVE_RELOAD value other than "0" leaves live reload on.
        bool migrate = watch
            && Environment.GetEnvironmentVariable("KSCRIPT_SERVE_MIGRATE") == "1";
        bool? dockerEnabled = null;                      // --docker turns Docker on, --no-docker off, over serve.json
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port" or "-p":
                    // ++i consumes the value. The range is checked later, after project defaults
                    // are merged, so a port from serve.json is checked too.
                    if (i + 1 >= args.Length || !int.TryParse(args[++i], out var portNumber))
                    {
                        Error.WriteLine("--port needs a number, e.g. --port 8080");
                        return 2;
                    }
                    portArg = portNumber;
                    break;
                case "--host":
                    if (i + 1 >= args.Length)
                    {
                        Error.WriteLine("--host needs a value, e.g. --host 0.0.0.0");
                        return 2;
                    }
                    hostArg = args[++i];
                    break;
                case "--with-docs":
                    docsArg = true;
                    break;
                case "--no-docs":
                    docsArg = false;
                    break;
                case "--with-worker":
                    withWorker = true;
                    break;
                case "--with-scheduler":
                    withScheduler = true;
                    break;
                case "--no-reload":
                    liveReload = false;
                    break;
                case "--migrate":
                    if (!watch)
                    {
                        Error.WriteLine("Apply migrations with kscript db migrate before starting a compiled site.");
                        return 2;
                    }
                    migrate = true;
                    break;
                case "--no-docker" or "--docker":
                    // The last of --docker and --no-docker wins; null leaves the choice to
                    // serve.json.
                    dockerEnabled = args[i] == "--docker";
                    break;
                case "--docs-port":
                    // Unlike --port, the range 1 to 65535 is checked here.
                    if (i + 1 >= args.Length || !int.TryParse(args[++i], out var portN) || portN < 1 || portN > 65535)
                    {
                        Error.WriteLine("--docs-port needs a number, e.g. --docs-port 4180");
                        return 2;
                    }
                    docsPortArg = portN;
                    // A docs port implies docs, unless --no-docs came earlier. A --no-docs after
                    // it still turns docs off.
                    docsArg ??= true;
                    break;
                default:
                    // A lone "-" is not an option. It is taken as the folder, and the last folder
                    // word given wins.
                    if (args[i].StartsWith("-", StringComparison.Ordinal) && args[i].Length > 1)
                    {
                        Error.WriteLine(CliReference.UnknownOption("serve", args[i]));
                        return 2;
                    }
                    path = args[i];
                    break;
            }
        }

        ProjectConfig? file;
        // file is null when no project file is found; the folder is then served without one.
        try { file = ProjectConfig.FindAndLoad(path ?? "."); }
        catch (ProjectConfigException first)
        {
            ErrorReport.Write(Error, first);
            return 2;
        }
        // Warnings are printed here as well, because this return comes before the later warning
        // loop.
        if (file is { Errors.Count: > 0 })
        {
            // an invalid project file is a setup fault
            foreach (var warning in file.Warnings)
            {
                Error.WriteLine($"{file.FilePath}: {warning}");
            }
            foreach (var err in file.Errors)
            {
                Error.WriteLine($"{file.FilePath}: {err}");
            }
            return 2;
        }

        // the folder holding this site's serve.json, so docs and the worker work from it rather than the shell's folder
        var baseDir = file?.Directory ?? Path.GetFullPath(path ?? ".");
        // the environment the site runs in: the project's, --env, or KSCRIPT_ENV
        var env = file?.ConfigOptions(EnvironmentName).Environment
            ?? EnvironmentName ?? Environment.GetEnvironmentVariable("KSCRIPT_ENV");
        var insideDocker = DockerServe.IsContainer(Environment.GetEnvironmentVariable("KSCRIPT_SERVE_IN_DOCKER"));
        // a folder argument other than the project folder itself only ever runs natively
        var folderArgument = path != null && file != null && !Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))
            .Equals(baseDir, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        // --no-reload, --migrate and --docker/--no-docker are not local server options, so they
        // don't count here.
        var argsGiven = portArg != null || hostArg != null || docsArg != null || docsPortArg != null || withWorker || withScheduler;
        var docker = file?.Serve.Docker ?? new DockerServeSettings();
        // Docker runs only for the project folder with no local server options
        var onDocker = watch && !insideDocker && DockerServe.ShouldLaunch(baseDir, docker, dockerEnabled, env, !folderArgument && !argsGiven);
        // This is reached only through Run, which sets handoverArgs. A null result means this
        // process serves the site itself; any code ends serve here.
        if (watch && !onDocker && handoverArgs != null)
        {
            var handed = HandOver(serve: true, folder: baseDir);
            if (handed is int code)
            {
                return code;
            }
        }
        // Warnings are printed only after the handover has declined, so a run that is handed over
        // never prints them from this process.
        if (file is not null)
        {
            foreach (var warning in file.Warnings)
            {
                Error.WriteLine($"{file.FilePath}: {warning}");
            }
        }
        if (insideDocker)
        {
            if (DockerServe.StorageWarning(Environment.GetEnvironmentVariable) is { } storageWarning)
            {
                Error.WriteLine(storageWarning);
            }
        }
        // These reject the combinations Docker can't take, when Docker was chosen anyway.
        if (onDocker && folderArgument)
        {
            Error.WriteLine("Use the project folder with --docker. Set serve.root for the site served inside Docker.");
            return 2;
        }
        if (onDocker && argsGiven)
        {
            Error.WriteLine("Set Docker ports and the service command in Compose, or use --no-docker with local server options.");
            return 2;
        }
        if (onDocker)
        {
            // Ctrl+C stops the Docker run
            using var dockerStop = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
            // The handler is removed in the finally, before dockerStop is disposed, so a later
            // Ctrl+C can't reach a disposed source.
            ConsoleCancelEventHandler dockerCancelHandler = (_, e) => e.Cancel = StopOnFirstCtrlC(dockerStop);
            Console.CancelKeyPress += dockerCancelHandler;
            try
            {
                return DockerServe.Run(baseDir, docker, Error, dockerStop.Token, liveReload, env);
            }
            finally
            {
                Console.CancelKeyPress -= dockerCancelHandler;
            }
        }
        // the project folder serves its site root; options not given come from the project
        if (file != null)
        {
            // When the folder given is the project folder itself, or none was given, the site root
            // is served instead. The comparison is ordinal on Linux and ignores case elsewhere.
            var inside = path is null ? null : Path.GetFullPath(path);
            if (inside == null || string.Equals(inside.TrimEnd(Path.DirectorySeparatorChar), file.Directory, OperatingSystem.IsLinux()
                    ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
            {
                path = file.SiteRoot;
            }
            // Command-line values win; serve.json fills only the ones left null.
            portArg ??= file.Serve.Port;
            hostArg ??= file.Serve.Host;
            docsPortArg ??= file.Serve.DocsPort;
            docsArg ??= file.Serve.Docs;
        }
        // With neither a flag nor serve.json, the port is 8080.
        int port = portArg ?? 8080;
        if (port < 0 || port > 65535)
        {
            Error.WriteLine($"{port} isn't a port. Use a number from 1 to 65535, e.g. --port 8080");
            return 2;
        }
        // Only "localhost", "*" or an IP literal pass. Any other host name is refused, not
        // resolved.
        if (hostArg != null && hostArg != "localhost" && hostArg != "*" &&
            !System.Net.IPAddress.TryParse(hostArg, out _))
        {
            // localhost resolves differently per machine, so treat it as the literal loopback hostname here, not as a lookup
            Error.WriteLine($"'{hostArg}' isn't an address this computer can listen on. Use localhost, an IP address such as 127.0.0.1, or 0.0.0.0 for every network, e.g. --host 0.0.0.0");
            return 2;
        }
        foreach (var warning in ServeWarnings.For(hostArg, env, insideDocker, Environment.GetEnvironmentVariable))
        {
            Error.WriteLine(warning);
        }
        if (migrate)
        {
            // A non-zero result ends serve before the server starts, and migrations run before
            // docs, the worker and the scheduler.
            var migrated = RunStartupMigrations(baseDir, env);
            if (migrated != 0)
            {
                return migrated;
            }
        }
        // The match ignores case, so "Production" also counts. Production serves no docs and turns
        // live reload off.
        var production = string.Equals(env, "production", StringComparison.OrdinalIgnoreCase);
        var docs = Task.CompletedTask;
        // This is created outside the try so the outer finally disposes it only after the inner
        // finally has awaited the docs task.
        var docsCts = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        try
        {
            // Docs start only when asked for, when allowed, outside production, and when the
            // folder exists. A missing folder starts no docs and prints nothing.
            if (docsArg ?? false)
            {
                if (!allowDocs)
                {
                    docsArg = false;            // compiled sites serve no docs
                }
                else if (production)
                {
                    Error.WriteLine("Docs: not served in the production environment.");
                }
                else if (Directory.Exists(path ?? "."))
                {
                    docs = ServeDocs(path ?? ".", file, docsPortArg, port, docsCts.Token);
                }
            }
            var workerTask = Task.CompletedTask;
            using var worker = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
            // allowDocs is false only for compiled sites, so they start no worker or scheduler
            // either.
            if (withWorker && allowDocs)
            {
                workerTask = StartWorker(baseDir, worker.Token);
            }

            var schedulerTask = Task.CompletedTask;
            if (withScheduler && allowDocs)
            {
                // The scheduler shares the worker's token, so worker.Cancel() below stops both.
                schedulerTask = StartScheduler(baseDir, worker.Token);
            }

            using var serveSignal = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
            try
            {
                // The outputs watcher runs only for development serves outside Docker and stops
                // with serveSignal.
                if (watch && !insideDocker)
                {
                    WatchOutputs(baseDir, serveSignal.Token);
                }
                // This blocks until the server stops, and the server's result is the command's
                // exit code. The server watches Cancellation directly, not serveSignal.
                return HttpServer.RunAsync(
                    path ?? ".",
                    file,
                    port,
                    hostArg ?? "localhost",
                    Out,
                    Cancellation,
                    liveReload: watch && liveReload && !production,
                    productionMode: production).GetAwaiter().GetResult();
            }
            catch (DirectoryNotFoundException missing)
            {
                ErrorReport.Write(Error, missing);
                return 2;
            }
            catch (FileNotFoundException missing)
            {
                ErrorReport.Write(Error, missing);
                return 2;
            }
            catch (System.IO.IOException startFault)
            {
                // the port is taken, usually
                ErrorReport.Write(Error, "Could not start the server.", startFault);
                return 1;
            }
            finally
            {
                // the server has stopped: stop the docs, the worker and the scheduler too
                docsCts.Cancel();
                docs.GetAwaiter().GetResult();
                worker.Cancel();
                workerTask.GetAwaiter().GetResult();
                schedulerTask.GetAwaiter().GetResult();
                serveSignal.Cancel();
            }
        }
        finally
        {
            docsCts.Dispose();
        }
    }

    /// <summary>
    /// The worker blocks its thread until stopped, so LongRunning gives it its own thread rather
    /// than a pool one. A non-zero result is only reported; the server keeps running.
    /// </summary>
    private Task StartWorker(string directory, CancellationToken stop) => Task.Factory.StartNew(() =>
    {
        if (QueueCommand.RunWorker([], Out, Error, stop, workingFolder: directory, environment: EnvironmentName) != 0)
        {
            Error.WriteLine("Worker: stopped.");
        }
    }, TaskCreationOptions.LongRunning);

    private Task StartScheduler(string directory, CancellationToken stop) => Task.Factory.StartNew(() =>
    {
        ScheduleCommand.RunBeside(directory, EnvironmentName, Out, Error, stop);
    }, TaskCreationOptions.LongRunning);

    /// <summary>Applies pending migrations before the server starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private int RunStartupMigrations(string root, string? environment) =>
        DbCommand.Run(["migrate", "--force"], Out, Error, root, environment, null, null, true);

    /// <summary>
    /// Starts the documentation server alongside the application's in the same process. Its remaining work
    /// stops once <paramref name="stop"/> is cancelled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Task ServeDocs(string folder, ProjectConfig? project, int? docsPort, int sitePort, CancellationToken stop) =>
        DocsCommand.ServeProjectAsync(folder, project, docsPort, sitePort, Out, Error, stop);

    /// <summary>
    /// Picks kscript's own options (--stack-trace, --debug, --break, --timings, --ansi,
    /// --jit and --env) out of the command line ahead of the first script, or of the
    /// first word after run, so a script's own options after it stay its own.
    /// A bad use is a System.ArgumentException naming the right one.
    /// </summary>
    internal static GlobalOptions TakeGlobalOptions(string[] args)
    {
        // rest keeps every argument except kscript's own options and their values, in their
        // original order.
        var rest = new List<string>(args.Length);
        var breaks = new List<string>();
        var stackTrace = false;
        var debug = false;
        var timings = false;
        string? timingsFile = null;
        bool? ansi = null;
        bool? jit = null;
        string? environment = null;
        string? command = null;                          // the kscript command named, if any
        // This stays true while kscript's own options are still being read, and becomes false at
        // the script's name. After that, every word goes to rest untouched. For example, "kscript
        // run app.kscript --debug" leaves --debug to the script.
        var flagsDone = true;                            // the first script or non-kscript word ends our flag reading
        var subcommandSeen = false;
        var leadingRunConsumed = false;
        string? why = null;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (flagsDone)
            {
                if (arg == "--stack-trace")
                {
                    stackTrace = true;
                    continue;
                }
                if (arg == "--debug")
                {
                    debug = true;
                    continue;
                }
                // --timings, --timings <file>.json and --timings=<file>
                if (arg == "--timings" || arg.StartsWith("--timings=", StringComparison.Ordinal))
                {
                    // "--timings=" is 10 characters, so arg[10..] is the file. The next word is
                    // taken as the file only when it ends in .json, so "--timings app.kscript"
                    // leaves app.kscript as the script.
                    var target = arg != "--timings" ? arg[10..]
                        : i + 1 < args.Length && args[i + 1].EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                            ? args[++i] : null;
                    // FormatOf sets why when it rejects the name, and that becomes the exception's
                    // message.
                    if (target != null && TimingReport.FormatOf(target, out why) is null)
                    {
                        throw new ArgumentException(why);
                    }
                    timings = true;
                    timingsFile = target;
                    continue;
                }
                if (arg == "--break" || arg.StartsWith("--break=", StringComparison.Ordinal))
                {
                    // "--break=" is 8 characters. A missing or blank definition is refused, and
                    // every --break also turns on --debug.
                    var definition = arg == "--break"
                        ? (i + 1 < args.Length ? args[++i] : null)
                        : arg[8..];
                    if (string.IsNullOrWhiteSpace(definition))
                    {
                        throw new ArgumentException("--break needs a line, e.g. --break 12, or file:line, e.g. --break lib/cart.kscript:4");
                    }
                    breaks.Add(definition);
                    debug = true;
                    continue;
                }
                if (arg is "--ansi" or "--no-ansi")
                {
                    ansi = arg == "--ansi";
                    continue;
                }
                // --jit and --no-jit go with a script or kscript serve
                if (arg is "--jit" or "--no-jit")
                {
                    jit = arg == "--jit";
                    continue;
                }
                if (arg == "--env" || arg.StartsWith("--env=", StringComparison.Ordinal))
                {
                    // "--env=" is 6 characters. --env with no following word, or a blank value, is
                    // refused.
                    var value = arg != "--env"
                        ? arg[6..]
                        : (i + 1 < args.Length ? args[++i] : null);
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        throw new ArgumentException("--env needs a name, e.g. --env staging");
                    }
                    environment = value;
                    continue;
                }
                // Words starting with "-" that are not kscript's own pass into rest here without
                // an error. The command they reach judges them.
                if (!arg.StartsWith("-", StringComparison.Ordinal))
                {
                    // the word after run is the script, its own business from here on
                    if (subcommandSeen)
                    {
                        flagsDone = false;
                    }
                    else if (!leadingRunConsumed)
                    {
                        leadingRunConsumed = true;
                        if (arg == "run")
                        {
                            subcommandSeen = true;
                        }
                        else if (arg != "help" && arg != "lsp" && arg != "debug" &&
                            arg != "mcp" && CliReference.Find(arg) is null &&
                            !arg.StartsWith("make:", StringComparison.Ordinal))
                        {
                            // one script to run, its own business from here on
                            flagsDone = false;
                        }
                        else
                        {
                            // a kscript command, whose words after it are still ours to read
                            command = arg;
                        }
                    }
                }
            }
            rest.Add(arg);
        }
        // "run" sets subcommandSeen but leaves command null, so --debug with run or a bare script
        // passes this check.
        if (debug && command != null)
        {
            throw new ArgumentException("--debug runs a script in the debugger, so it goes with kscript run or a script, not kscript " + command + ". For the .NET stack trace behind an error, --debug was renamed to --stack-trace.");
        }
        // serve is the only command --jit and --no-jit go with.
        if (jit != null && command != null && command != "serve")
        {
            throw new ArgumentException($"--{(jit.Value ? "" : "no-")}jit goes with kscript serve or a script, not kscript {command}.");
        }
        return new GlobalOptions([.. rest], stackTrace, ansi, environment, debug, breaks, timings, timingsFile, jit);
    }

    internal sealed record GlobalOptions(
        string[] Rest,
        bool StackTrace,
        bool? Ansi,
        string? Environment,
        bool Debug = false,
        IReadOnlyList<string>? Breaks = null,
        bool Timings = false,
        string? TimingsFile = null,
        bool? Jit = null);

    private int OpenApi(string[] args)
    {
        string? output = null;
        string? folder = null;
        bool? yaml = null;
        for (var i = 0; i < args.Length; i++)
        {
            // Retired option names are checked before the switch, so each one gets its own message
            // instead of the unknown-option one.
            if (CliFlags.Retired("openapi", args[i]) is { } retired)
            {
                Error.WriteLine(retired);
                return 2;
            }
            switch (args[i])
            {
                case "--output":
                    // The value must be exactly json or yaml. Anything else is refused without
                    // being consumed.
                    if (i + 1 >= args.Length || args[i + 1] is not ("json" or "yaml"))
                    {
                        Error.WriteLine("--output needs json or yaml, e.g. --output yaml");
                        return 2;
                    }
                    yaml = args[++i] == "yaml";
                    break;
                case "--out" or "-o":
                    if (i + 1 >= args.Length)
                    {
                        Error.WriteLine("--out needs a file name.");
                        return 2;
                    }
                    output = args[++i];
                    break;
                default:
                    if (args[i].StartsWith("-", StringComparison.Ordinal))
                    {
                        Error.WriteLine(CliReference.UnknownOption("openapi", args[i]));
                        return 2;
                    }
                    folder = args[i];
                    break;
            }
        }

        if (output is not null)
        {
            // a folder that isn't there fails here, before the document is built
            var folderOf = Path.GetDirectoryName(Path.GetFullPath(output));
            if (folderOf is not null && !Directory.Exists(folderOf))
            {
                Error.WriteLine($"Could not write {output}: there is no folder at '{folderOf}'.");
                return 2;
            }
        }
        // --output decides the format when given. Otherwise a .yaml or .yml name (any case) means
        // YAML, and everything else, including no --out at all, means JSON.
        var asYaml = yaml ?? (output is not null && (output.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase) || output.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)));
        if (!TryFindSite(ref folder, out var project))
        {
            return 2;
        }

        return HttpServer.WriteOpenApi(folder ?? ".", project, asYaml, output, Out, Error);
    }

    /// <summary>
    /// On success, folder may be replaced with the project's site root. It is left null when no
    /// folder was given and no project was found, which means ".".
    /// </summary>
    private bool TryFindSite(ref string? folder, out ProjectConfig? project)
    {
        project = null;
        try { project = ProjectConfig.FindAndLoad(folder ?? "."); } catch (ProjectConfigException routeProblem) { ErrorReport.Write(Error, routeProblem); return false; }
        var inside = folder is null ? null : Path.GetFullPath(folder);
        if (project is not null && (inside is null
            || string.Equals(inside.TrimEnd(Path.DirectorySeparatorChar), project.Directory,
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)))
        {
            folder = project.SiteRoot;
        }
        if (!Directory.Exists(folder ?? "."))
        {
            Error.WriteLine($"Site folder not found: {folder}");
            return false;
        }
        return true;
    }

    private int Routes(string[] args)
    {
        string? path = null;
        string format = "text";
        bool verbose = false;
        for (var i = 0; i < args.Length; i++)
        {
            // Unlike serve, the first folder word wins here, and a lone "-" is an unknown option.
            if (args[i] is "-v" or "--verbose")
            {
                verbose = true;
            }
            else if (args[i] == "--output" || args[i].StartsWith("--output=", StringComparison.Ordinal))
            {
                // "--output=" is 9 characters. --output with no following word leaves format null,
                // and the check below rejects that.
                format = args[i] == "--output" ? (i + 1 < args.Length ? args[++i] : null)! : args[i][9..];
            }
            else if (!args[i].StartsWith("-", StringComparison.Ordinal))
            {
                path ??= args[i];
            }
            else
            {
                Error.WriteLine(CliReference.UnknownOption("routes", args[i]));
                return 2;
            }
        }
        if (format is not ("text" or "json"))
        {
            Error.WriteLine("kscript routes --output needs text or json.");
            return 2;
        }
        ProjectConfig? project;
        try
        {
            project = ProjectConfig.FindAndLoad(path ?? ".");
        }
        catch (ProjectConfigException problem)
        {
            ErrorReport.Write(Error, problem);
            return 2;
        }
        var folder = path is not null ? Path.GetFullPath(path) : null;
        if (project is not null && (folder is null
            || string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), project.Directory,
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)))
        {
            path = project.SiteRoot;
        }
        if (!Directory.Exists(path ?? "."))
        {
            Error.WriteLine($"Site folder not found: {path}");
            return 2;
        }
        return HttpServer.ListRoutes(path ?? ".", project, Out, Error, verbose, asJson: format == "json");
    }

    /// <summary>Project file writers the shared session uses, kept out of the language assembly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void AddProjectOutputs() => ProjectOutputs.Add(new ProjectDocsOutput());

    public int Run(string[] args)
    {
        // The whole command line, global options included, is kept so a handover can pass it on
        // unchanged.
        handoverArgs = args;
        // scripts' checks report problems the way the language server does
        ScriptChecks.Checker = ProjectChecker.ProblemsAsValues;
        GlobalOptions global;
        try { global = TakeGlobalOptions(args); }
        catch (ArgumentException problem)
        {
            // a bad use, not a crash: no error page, no trace
            ErrorReport.Write(Error, problem);
            return 2;
        }
        // --stack-trace names the .NET exception behind a script or argument error,
        // set before the command below so its own failures see the choice too
        if (global.StackTrace)
        {
            // This is only ever turned on here, never off.
            ErrorReport.StackTrace = true;
        }
        JitFlag = global.Jit;
        // --timings records this run and writes the summary (and the trace file,
        // given a name) when the run is done, whatever it returns.
        var timings = global.Timings ? StartTimings() : null;
        // Timings are finished in the finally, so they are written whether the command returns,
        // throws or is reported.
        try
        {
            return RunCommand(global);
        }
        catch (Exception ex)
        {
            // report rather than crash
            Out.Flush();
            ErrorReport.Write(Error, ex);
            return ErrorReport.ToKScript(ex).Type == "Internal" ? 70 : 1;
        }
        finally
        {
            if (timings != null)
            {
                FinishTimings(timings, global.TimingsFile, args);
            }
        }
    }

    /// <summary>Starts recording timings, counted from when this process started.</summary>
    private static TimingRecorder StartTimings()
    {
        DateTime? started = null;
        try { started = Process.GetCurrentProcess().StartTime; }
        catch (Exception processProblem) when (processProblem is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            // the start time is not available here; the record starts without it
        }
        // The recorder is installed globally through Timings.Recorder, so everything the command
        // does afterwards is recorded.
        var recorder = new TimingRecorder(started, 1000000);
        TimingReport.KScriptVersion = SelfUpdater.CurrentVersion;
        Timings.Recorder = recorder;
        return recorder;
    }

    /// <summary>Takes the record down, flushes, then writes and prints the breakdown; a trace-file write that fails is said to stderr, not the run's own error.</summary>
    private void FinishTimings(TimingRecorder recorder, string? file, string[] args)
    {
        // The recorder is taken down first so nothing more is recorded while the report is
        // written.
        Timings.Recorder = null;
        Out.Flush();
        string? written = null;
        if (file != null)
        {
            // A relative name is resolved against WorkingFolder.Current, not the process's current
            // directory.
            var path = Path.GetFullPath(Path.Combine(WorkingFolder.Current, file));
            try
            {
                TimingReport.Write(path, recorder, args);
                written = file;
            }
            catch (Exception writeProblem) when (writeProblem is System.IO.IOException or UnauthorizedAccessException)
            {
                // A failed write is reported but the summary still prints. written stays null, so
                // the summary names no file.
                new CliOutput(Error).Error($"Could not save the timings to {file}: {writeProblem.Message}", true);
            }
        }
        TimingReport.WriteSummary(Error, recorder, written);
    }

    /// <summary>
    /// Runs a compiled app, reporting a crash that escapes it instead of leaving a
    /// bare .NET trace.
    /// </summary>
    internal int RunCompiledSafely(string manifest, string[] args)
    {
        try
        {
            return RunCompiled(manifest, args);
        }
        catch (Exception ex)
        {
            Out.Flush();
            ErrorReport.Write(Error, ex);
            return 70;
        }
    }

    /// <summary>Runs a compiled app from its manifest: a site, a window or a script.</summary>
    internal int RunCompiled(string manifest, string[] args)
    {
        if (manifest == null)
        {
            Error.WriteLine("This program's files are missing. Delete its folder in the .net folder in your home folder (%TEMP%\\.net on Windows) and start it again.");
            return 1;
        }
        // This is set before any kind runs, so sites, windows and scripts all print UTF-8.
        Console.OutputEncoding = Encoding.UTF8;      // scripts print UTF-8
        var manifestFile = CompiledApp.Read(manifest);
        // Any kind other than "site" or "window" runs as a script.
        return manifestFile.Kind switch
        {
            "site" => ServeCompiled(manifestFile.Main, args),
            "window" => RunWindow(manifestFile.Main, args),
            _ => RunScript(manifestFile.Main, args)
        };
    }

    private int ServeCompiled(string main, string[] args)
    {
        // the site runs as kscript serve would, with --env taken here
        var kept = new List<string> { main };
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a != "--env" && !a.StartsWith("--env=", StringComparison.Ordinal))
            {
                kept.Add(a);
                continue;
            }
            var value = a == "--env" ? (i + 1 < args.Length ? args[++i] : null) : a[6..];
            if (string.IsNullOrWhiteSpace(value))
            {
                Error.WriteLine("--env needs a name, e.g. --env production");
                return 2;
            }
            EnvironmentName = value;                    // a compiled site's environment, like kscript serve --env
        }
        // watch false blocks --migrate, Docker and the handover. allowDocs false blocks docs, the
        // worker and the scheduler.
        return Serve(kept.ToArray(), allowDocs: false, watch: false);
    }

    /// <summary>A desktop app: a problem shows in its own window.</summary>
    private int RunWindow(string main, string[] args)
    {
        var host = KScriptHost.Console();
        host.Arguments = CompiledApp.ScriptArguments(args);
        var runOptions = new InterpreterOptions();
        ProjectConfig? project = null;
        // A project file that fails to load is ignored, and the app then runs without its packages
        // or config.
        try { project = ProjectConfig.FindAndLoad(Path.GetDirectoryName(main)); } catch (ProjectConfigException) { }
        if (project != null)
        {
            runOptions.DefaultPackages.AddRange(project.Packages);
        }
        host.Config = project?.ConfigOptions(null);
        try
        {
            return new Interpreter(host, options: runOptions).RunFile(main);
        }
        catch (Exception ex) when (ex is not ControlSignal)
        {
            ErrorReport.Write(Error, ex);
            ShowError(Path.GetFileName(main), ErrorReport.Format(ex));
            return 1;
        }
    }

    /// <summary>
    /// Shows a script's problem in its own window, since a desktop app has no
    /// console to show it in.
    /// </summary>
    public Action<string, string> ShowError { get; init; } = (title, message) => DesktopHost.ShowError(title, message);

    /// <summary>How kscript docs opens the browser.</summary>
    public Action<string>? OpenBrowser { get; init; }

    /// <summary>Runs kscript watch until Ctrl+C.</summary>
    private int RunWatch(string[] args)
    {
        // The linked source lets both the embedding program's token and Ctrl+C stop the command.
        // The handler comes off in the finally, before the source is disposed, so a later Ctrl+C
        // can't cancel a disposed source.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        ConsoleCancelEventHandler cancelHandler = (_, e) => e.Cancel = StopOnFirstCtrlC(cancel);
        Console.CancelKeyPress += cancelHandler;
        try
        {
            return WatchCommand.Run(args, Out, cancel.Token);
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>Runs kscript docs until Ctrl+C.</summary>
    private int RunDocs(string[] args)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        ConsoleCancelEventHandler cancelHandler = (_, e) => e.Cancel = StopOnFirstCtrlC(cancel);
        Console.CancelKeyPress += cancelHandler;
        try
        {
            return DocsCommand.Run(args, Out, Error, cancel.Token, OpenBrowser);
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>
    /// The documentation the language server shows in the editor, warmed up in
    /// the background.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static EditorDocsSource EditorDocs()
    {
        var content = new KScript.Docs.EditorDocs();
        // The warm-up runs later, so this returns without waiting for it.
        content.WarmUpLater();
        return new EditorDocsSource
        {
            Entry = content.Entry, Search = content.Search, Run = content.Run, Convert = content.Convert, Assets = content.Assets
        };
    }

    /// <summary>Serves kscript's own documentation to an AI as a Model Context Protocol tool.</summary>
    private int RunMcp(string[] args)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        ConsoleCancelEventHandler cancelHandler = (_, e) => e.Cancel = StopOnFirstCtrlC(cancel);
        Console.CancelKeyPress += cancelHandler;
        try
        {
            // MCP speaks over the raw standard streams, not Out and In, so nothing else printed
            // can mix into its messages.
            return McpCommand.Run(args, StandardInput(), StandardOutput(), Error, cancel.Token);
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>Runs kscript worker's own loop over the folder's queues.</summary>
    private int RunWorker(string[] args)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        ConsoleCancelEventHandler cancelHandler = (_, e) => e.Cancel = StopOnFirstCtrlC(cancel);
        Console.CancelKeyPress += cancelHandler;
        try
        {
            return QueueCommand.RunWorker(args, Out, Error, cancel.Token, environment: EnvironmentName);
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    private int RunSchedule(string[] args)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        ConsoleCancelEventHandler cancelHandler = (_, e) => e.Cancel = StopOnFirstCtrlC(cancel);
        Console.CancelKeyPress += cancelHandler;
        try
        {
            return ScheduleCommand.Run(args, Out, Error, cancel.Token, environment: EnvironmentName);
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>Runs kscript test until it finishes or Ctrl+C.</summary>
    private int RunTests(string[] args)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        ConsoleCancelEventHandler cancelHandler = (_, e) => e.Cancel = StopOnFirstCtrlC(cancel);
        Console.CancelKeyPress += cancelHandler;
        try
        {
            return TestCommand.Run(args, Out, Error, cancel.Token);
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>Attaches the terminal debugger to a run, stopping at the --break lines.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool AttachDebugger(string path, InterpreterOptions options, out Func<bool> ended)
    {
        var session = new DebugSession();
        // ended is set before the debugger is built, so it is assigned even when construction
        // fails.
        ended = () => session.HasEnded;
        try
        {
            _ = new TerminalDebugger(session, path, DebugBreaks, In, Out, CliStyle.Supports(Out));
        }
        catch (KScriptException failed)
        {
            // a usage fault, not a crash: no error page, no trace
            new CliOutput(Error).Error(failed.Message, true);
            return false;
        }
        // The session is attached only when the debugger was built. On false, options are left
        // untouched.
        options.Debugger = session;
        return true;
    }

    /// <summary>
    /// A script's failure is exit code 3. An internal crash (its report's type Internal) is code 70 instead.
    /// </summary>
    internal static int ScriptExitCode(Exception ex) =>
        ErrorReport.ToKScript(ex).Type == "Internal" ? 70 : 3;

    /// <summary>Finds a folder's entry script, what run and serve start without asking.</summary>
    private bool TryFindEntry(string folder, bool folderNamed, out string? entry, out int failed)
    {
        entry = null;
        failed = 0;
        try
        {
            // For a named folder, only the kscript.json directly in it is read, and it may be
            // absent (null project). Otherwise FindAndLoad looks for the project from that folder.
            var project = folderNamed
                ? File.Exists(Path.Combine(folder, "kscript.json")) ? ProjectConfig.Load(Path.Combine(folder, "kscript.json")) : null
                : ProjectConfig.FindAndLoad(folder);
            entry = EntryScript.Find(folder, project);
            return true;
        }
        catch (Exception failure) when (failure is ProjectConfigException or EntryScriptException)
        {
            // a setup fault
            if (failure is EntryScriptException)
            {
                new CliOutput(Error).Error(failure.Message, true);
            }
            else
            {
                ErrorReport.Write(Error, failure);
            }
            // Both failure kinds are setup faults and exit 2. entry stays null.
            failed = 2;
            return false;
        }
    }

    /// <summary>A named file on disk, else the folder's file, the way kscript resolves a script's name anywhere.</summary>
    private static string? ResolveScriptPath(string arg)
    {
        // An existing path wins, checked against the process's current directory. Otherwise a file
        // in WorkingFolder.Current whose name matches ignoring case is used, or null when none
        // does.
        if (File.Exists(arg))
        {
            return Path.GetFullPath(arg);
        }
        return Directory.GetFiles(WorkingFolder.Current)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), arg, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>How the MCP server's standard input and output are opened, Console by default, swappable.</summary>
    public Func<Stream> StandardInput { get; init; } = Console.OpenStandardInput;

    public Func<Stream> StandardOutput { get; init; } = Console.OpenStandardOutput;
}
