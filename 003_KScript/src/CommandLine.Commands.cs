/*
 * Turns what is left of a parsed command line into one command and its exit code. RunCommand first
 * applies the global options that later steps read: the ANSI override, the environment name with
 * its KSCRIPT_ENV variable, and DebugBreaks, which stays null unless debugging was asked for. It
 * then tries help, the version, the make: shorthand, stray options and the known command names in
 * that order, and falls back to running a script. RunScriptCommand decides which file to run and
 * may pass the run to HandOver; RunScript loads the project's config and packages, then runs the
 * interpreter with Ctrl+C and debugger quits mapped to the interrupted exit code. Check and Format
 * read their options through CliReference before doing their work.
 */
using KScript.Cli;
using KScript.Conversion;
using KScript.Databases;
using KScript.Debugging;
using KScript.Ide;
using KScript.Language.Formatting;
using KScript.Language.Rules;
using KScript.LanguageServer;
using KScript.Output;
using KScript.Projects;
using KScript.Queueing;
using KScript.Runtime;
using KScript.Scaffolding;
using KScript.Style;
using KScript.Syntax.Markup;
using KScript.Updates;

namespace KScript;

/// <summary>The dispatch: each command of <see cref="CliReference.Commands"/> to the code that does it.</summary>
sealed partial class CommandLine
{
    /// <summary>Runs the command named first in what is left of the command line; a script when the first word names none.</summary>
    private int RunCommand(GlobalOptions global)
    {
        // Ansi is a nullable bool, so the style override is only set when the option was actually
        // given; otherwise CliStyle is left as it is.
        if (global.Ansi is bool ansi)
        {
            CliStyle.Override = ansi;
        }
        if (global.Environment is not null)
        {
            // --env picks kscript.<name>.json and .env.<name>, and sets KSCRIPT_ENV
            EnvironmentName = global.Environment;
            Environment.SetEnvironmentVariable("KSCRIPT_ENV", EnvironmentName);
        }
        // Null means no debugging; debugging with no breaks gives an empty list, so
        // RunScriptCommand and RunScript can still tell a debugged run from a plain one by testing
        // for null.
        DebugBreaks = global.Debug ? global.Breaks ?? [] : null;
        var args = global.Rest;
        // With no words at all, the script is looked up in the working folder.
        if (args.Length == 0)
        {
            return RunScriptCommand(args);
        }
        var name = args[0];
        var rest = args[1..];
        if (name is "help" or "--help" or "-h")
        {
            return Help(rest);
        }
        if (name == "--version")
        {
            Out.WriteLine("KScript " + SelfUpdater.CurrentVersion);
            return 0;
        }
        // name[5..] drops the five characters of "make:", so "make:model Post" becomes ["model",
        // "Post"].
        if (name.StartsWith("make:", StringComparison.Ordinal))
        {
            // kscript make:model Post is kscript make model Post
            return MakeCommand.Run([name[5..], .. rest], Out, Error);
        }
        // A word starting with a dash that reached this point is reported as an unknown option
        // instead of being tried as a script path.
        if (name.StartsWith('-'))
        {
            return CliFail.Usage(Error, $"Unknown option '{name}'. Run kscript --help for the options.");
        }
        // kscript <command> --help shows the command's options and examples
        if (rest is ["--help" or "-h"] && name != "make" && CliReference.Find(name) is { } asked)
        {
            // Only a lone --help after a known command prints here; make is left out of this
            // check, and any other shape of arguments falls through to the switch.
            CliReference.PrintCommand(Out, asked);
            return 0;
        }
        // An unmatched name runs RunScriptCommand with the whole of args, so that word is taken as
        // a script path and the rest as its arguments; debug and lsp block on their stdio sessions
        // until they return an exit code.
        return name switch
        {
            "run" => RunScriptCommand(rest),
            "check" => Check(rest),
            "agents" => AgentsCommand.Run(rest, Out),
            "watch" => RunWatch(rest),
            "fmt" => Format(rest),
            "test" => RunTests(rest),
            "serve" => Serve(rest),
            "worker" => RunWorker(rest),
            "queue" => QueueCommand.Run(rest, Out, Error, environment: EnvironmentName),
            "schedule" => RunSchedule(rest),
            "db" => DbCommand.Run(rest, Out, Error, environment: EnvironmentName, input: input),
            "routes" => Routes(rest),
            "openapi" => OpenApi(rest),
            "docs" => RunDocs(rest),
            "mcp" => RunMcp(rest),
            "css" => CssCommand.Run(rest, Out, Error),
            "convert" => ConvertCommand.Run(rest, Out, Error),
            "repo" => RepoCommand.Run(rest, Out, Error),
            "lib" => LibCommand.Run(rest, Out, Error),
            "compile" => Compile(rest),
            "make" => MakeCommand.Run(rest, Out, Error),
            "publish" => PublishCommand.Run(rest, Out, Error),
            "ide" => IdeCommand.Run(rest, Out, Error),
            "debug" => DebugAdapter.RunStdioAsync(StandardInput(), StandardOutput()).GetAwaiter().GetResult(),
            "lsp" => RunLanguageServer(),
            "update" => SelfUpdater.Run(rest, Out, Error),
            "version" => VersionCommand.Run(rest, Out, Error),
            _ => RunScriptCommand(args),
        };
    }

    /// <summary>kscript help, and kscript help &lt;command&gt;.</summary>
    private int Help(string[] args)
    {
        // kscript help with nothing after it prints the general usage.
        if (args.Length == 0)
        {
            PrintUsage(Out);
            return 0;
        }
        // A name CliReference doesn't know is a usage error, not a script lookup.
        if (CliReference.Find(args[0]) is not { } command)
        {
            return CliFail.Usage(Error, $"kscript has no command '{args[0]}'. Run kscript --help for the list.");
        }
        CliReference.PrintCommand(Out, command);
        return 0;
    }

    /// <summary>kscript [run] [script-or-folder] [script arguments]: a script, a folder's main script, or the project's.</summary>
    private int RunScriptCommand(string[] args)
    {
        string? path;
        // Everything after the first word goes to the script: "run app.ks a b" reaches here as
        // ["app.ks", "a", "b"] and gives ["a", "b"].
        string[] scriptArgs = args.Length > 0 ? args[1..] : [];
        // No argument, or a folder as the first argument, means finding that folder's entry
        // script; args.Length > 0 tells TryFindEntry whether the folder was named.
        if (args.Length == 0 || Directory.Exists(args[0]))
        {
            var folder = args.Length == 0 ? WorkingFolder.Current : Path.GetFullPath(args[0]);
            // TryFindEntry returning false carries its own exit code in failed; returning true
            // with a null path means the folder holds no entry script.
            if (!TryFindEntry(folder, args.Length > 0, out path, out var failed))
            {
                return failed;
            }
            if (path is null)
            {
                return CliFail.Usage(Error, $"There is no script to run in {folder}: name one, or add {EntryScript.NamesText} (or app.main in kscript.json).");
            }
        }
        else
        {
            // A null path means the word is neither a command nor a file; the message below treats
            // it as a missing file when it looks like a path.
            path = ResolveScriptPath(args[0]);
            if (path is null)
            {
                // a word that is no command and no file
                return CliFail.Usage(Error, ScriptFiles.IsScript(args[0]) || args[0].Contains('/') || args[0].Contains('\\')
                    ? $"There is no script at {args[0]}."
                    : $"kscript has no command '{args[0]}', and there is no script by that name. Run kscript --help for the commands.");
            }
        }
        // the debugger runs in this process, so a debugged run is never handed over
        if (DebugBreaks is null && HandOver(serve: false, folder: Path.GetDirectoryName(path)!) is int handed)
        {
            // HandOver gives an exit code when it took the run; null means the script runs in this
            // process.
            return handed;
        }
        return RunScript(path, scriptArgs);
    }

    /// <summary>Runs one script with its arguments, under its project's packages and config; its error is reported, exit code 3.</summary>
    private int RunScript(string main, string[] args)
    {
        // On the console the host is the console's, interactive at a terminal; in-process it is this command line's writers.
        var host = output is null && error is null && input is null ? KScriptHost.Console() : new KScriptHost(Out, Error, In);
        // The script sees the arguments after the script's name, as RunScriptCommand cut them.
        host.Arguments = CompiledApp.ScriptArguments(args);
        // Linked, so both the command line's own Cancellation and a local Ctrl+C cancel the token
        // the interpreter watches.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        var options = new InterpreterOptions { Cancellation = cancel.Token };
        ProjectConfig? project;
        // The config is searched from the script's folder; a malformed kscript.json stops the run
        // with exit code 2 before any script code runs.
        try { project = ProjectConfig.FindAndLoad(Path.GetDirectoryName(main)!); }
        catch (ProjectConfigException problem)
        {
            ErrorReport.Write(Error, problem);
            return 2;
        }
        if (project is not null)
        {
            // Warnings are printed with the config's path but don't stop the run.
            foreach (var warning in project.Warnings)
            {
                Error.WriteLine($"{project.FilePath}: {warning}");
            }
            options.DefaultPackages.AddRange(project.Packages);
        }
        // The config options depend on the --env name; with no project this is null.
        host.Config = project?.ConfigOptions(EnvironmentName);
        Func<bool>? ended = null;
        // AttachDebugger also gives ended, which the catch below calls to tell a quit in the
        // debugger from an error; a failed attach exits with 2.
        if (DebugBreaks is not null && !AttachDebugger(main, options, out ended))
        {
            return 2;
        }
        // StopOnFirstCtrlC decides whether the process survives the key press; the handler is
        // removed in finally so it never outlives this run.
        ConsoleCancelEventHandler cancelHandler = (_, e) => e.Cancel = StopOnFirstCtrlC(cancel);
        Console.CancelKeyPress += cancelHandler;
        try
        {
            return new Interpreter(host, options: options).RunFile(main);
        }
        catch (OperationCanceledException) when (ended?.Invoke() == true || cancel.IsCancellationRequested)
        {
            // quit in the debugger, or Ctrl+C
            return ExitCodes.Interrupted;
        }
        catch (Exception ex) when (ex is not ControlSignal)
        {
            // Both writers are flushed first so the script's own output appears before the error
            // report.
            host.Out.Flush();
            Out.Flush();
            ErrorReport.Write(Error, ex);
            return ScriptExitCode(ex);
        }
        finally
        {
            Console.CancelKeyPress -= cancelHandler;
        }
    }

    /// <summary>kscript check: the options read here, the checking done by CheckCommand.</summary>
    private int Check(string[] args)
    {
        // Options are parsed against the check command's declared options, so unknown ones surface
        // in OptionProblem below.
        var given = CliReference.Parse("check", args);
        if (given.Has("help"))
        {
            CliReference.PrintCommand(Out, CliReference.Get("check"));
            return 0;
        }
        if (CliReference.OptionProblem("check", given) is { } problem)
        {
            return CliFail.Usage(Error, problem);
        }
        if (given.Has("print-config"))
        {
            // A bare --print-config (null or "true") reports the first positional path; any other
            // value is itself the path to report.
            var asked = given.Value("print-config");
            return CheckCommand.PrintConfig(asked is null or "true" ? given.Positional.FirstOrDefault() : asked, Out);
        }
        var format = given.Value("output") ?? "text";
        if (format is not ("text" or "json"))
        {
            return CliFail.Usage(Error, "--output needs text or json, e.g. --output json");
        }
        // Flag returns a nullable bool, so comparing with true treats an absent flag as false.
        return CheckCommand.Run(given.Positional, Out, given.Flag("warnings-as-errors") == true, format == "json",
            given.Flag("fix") == true, given.Flag("all") == true);
    }

    /// <summary>kscript fmt: tidies scripts and pages the way the editor does, or with --check only names the ones it would change.</summary>
    private int Format(string[] args)
    {
        var given = CliReference.Parse("fmt", args);
        if (given.Has("help"))
        {
            CliReference.PrintCommand(Out, CliReference.Get("fmt"));
            return 0;
        }
        if (CliReference.OptionProblem("fmt", given) is { } problem)
        {
            return CliFail.Usage(Error, problem);
        }
        var check = given.Flag("check") == true;
        var paths = given.Positional.ToList();
        // With no paths, the folder of the nearest kscript.json becomes the only path; outside a
        // project this is a usage error.
        if (paths.Count == 0)
        {
            // no path: the project's files, as format.include and format.exclude pick them
            var anchor = ProjectConfig.Find(WorkingFolder.Current);
            if (anchor is null)
            {
                return CliFail.Usage(Error, "Name the files or folders to format, or run kscript fmt in a project with a kscript.json.");
            }
            paths.Add(Path.GetDirectoryName(anchor)!);
        }
        var files = new List<string>();
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                // Inside a folder each file is kept by its own project's format rules, or by being
                // a script when it has no readable project; ordinal order makes the output the
                // same on every run.
                files.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                    .Where(file => ProjectFor(file) is { } project ? project.IsFormatIncluded(Path.GetFullPath(file)) : ScriptFiles.IsScript(file))
                    .Order(StringComparer.Ordinal));
            }
            else if (File.Exists(path))
            {
                files.Add(path);
            }
            else
            {
                // A missing path stops the command before any file is touched.
                return CliFail.Usage(Error, path + ": file not found");
            }
        }
        int changed = 0, failed = 0;
        foreach (var file in files)
        {
            var project = ProjectFor(file);
            // A project with formatting switched off skips the file without counting it as changed
            // or failed.
            if (project is { Format.Enabled: false })
            {
                continue;
            }
            var text = File.ReadAllText(file);
            var rules = DocumentRules.ForProject(project?.Directory);
            // KindFromPath and IsCodePath tell the formatter what kind of document the file is
            // from its path alone.
            var result = Formatter.FormatDocument(text, file, MarkupParser.KindFromPath(file), MarkupParser.IsCodePath(file),
                FormatOptions.From(project, rules: rules), rules);
            // A file that can't be formatted is reported and counted but left unchanged, and the
            // loop goes on to the next.
            if (!result.Succeeded)
            {
                Error.WriteLine($"{file}: {result.Error}");
                failed++;
                continue;
            }
            if (result.Text == text)
            {
                continue;
            }
            changed++;
            if (check)
            {
                Out.WriteLine($"{file}: not formatted");
            }
            else
            {
                File.WriteAllText(file, result.Text);
                Out.WriteLine($"Formatted {file}");
            }
        }
        // The summary shows only when nothing changed or failed: three tidy files give "3 files
        // already formatted."
        if (changed == 0 && failed == 0)
        {
            new CliOutput(Out).Success($"{files.Count} file{(files.Count == 1 ? "" : "s")} already formatted.");
        }
        // Exit 1 on any failure, or under --check when some file would change; writing the changes
        // still exits 0.
        return failed > 0 || (check && changed > 0) ? 1 : 0;

        // A malformed kscript.json counts as no project here, so one bad config doesn't stop
        // formatting the rest.
        static ProjectConfig? ProjectFor(string file)
        {
            try { return ProjectConfig.FindAndLoad(Path.GetDirectoryName(Path.GetFullPath(file))!); }
            catch (ProjectConfigException) { return null; }
        }
    }

    /// <summary>kscript lsp: the language server over standard input and output.</summary>
    private int RunLanguageServer()
    {
        AddProjectOutputs();
        return KScriptLanguageServer.RunStdioAsync(StandardInput(), StandardOutput(), EditorDocs()).GetAwaiter().GetResult();
    }
}
