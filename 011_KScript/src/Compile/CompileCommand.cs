using System.Text.RegularExpressions;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;
using KScript.Updates;

namespace KScript.Compile;

/// <summary>
/// kscript compile: a program that runs without kscript, one per target. The program is a copy of
/// the kscript runtime for the target with the script, its files and the packages it imports
/// packed in (ProgramPackager).
/// </summary>
public static class CompileCommand
{
    /// <summary>The --target names and the runtime each stands for.</summary>
    internal static readonly IReadOnlyDictionary<string, string> Targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["mac-arm64"] = "osx-arm64", ["mac-x64"] = "osx-x64", ["linux-x64"] = "linux-x64", ["linux-arm64"] = "linux-arm64", ["win-x64"] = "win-x64",
    };

    /// <summary>Folders a program never takes in: what builds, tools and version control keep.</summary>
    private static readonly string[] LeftOut = ["dist", "node_modules", "bin", "obj"];

    public static int Run(string[] args, TextWriter output, TextWriter error) => Run(args, output, error, new CompileEnvironment());

    internal static int Run(string[] args, TextWriter output, TextWriter error, CompileEnvironment env)
    {
        var parsed = CliReference.Parse("compile", args);
        if (CliReference.OptionProblem("compile", parsed) is { } problem)
        {
            error.WriteLine(problem);
            return 2;
        }
        if (parsed.Has("help"))
        {
            CliReference.PrintCommand(output, CliReference.Get("compile"));
            return 0;
        }
        if (parsed.Positional.Count > 1)
        {
            error.WriteLine(CliReference.Usage("compile"));
            return 2;
        }
        if (parsed.Value("to") is { } to && to != "exe")
        {
            error.WriteLine($"--to {to}: a program (exe) is the only thing kscript compile makes so far.");
            return 2;
        }

        try
        {
            var targets = TargetsOf(parsed.Value("target"), env);
            var plan = Plan(Path.GetFullPath(parsed.Positional.FirstOrDefault() ?? WorkingFolder.Current), parsed.Value("name"), out var root);
            var outFolder = Path.GetFullPath(parsed.Value("out") ?? Path.Combine(root, "dist"));
            var cli = new CliOutput(output);
            foreach (var (target, rid) in targets)
            {
                var runtime = Runtime(rid, parsed.Value("runtime"), env, cli);
                var program = ProgramPackager.Package(SingleFileBundle.Read(runtime), plan, out _);
                var windows = rid.StartsWith("win-", StringComparison.Ordinal);
                if (windows) program.Host = WindowsExecutable.Customize(program.Host, plan.Name, plan.Version, null, plan.Kind == ProgramKind.Window);
                var folder = Path.Combine(outFolder, target);
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, Slug(plan.Name) + (windows ? ".exe" : string.Empty));
                File.WriteAllBytes(file, program.ToBytes());
                if (!windows && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(file, (UnixFileMode)0b111_101_101);
                if (rid.StartsWith("osx-", StringComparison.Ordinal) && env.Codesign?.Invoke(file) is { } unsigned)
                    cli.Warn($"{file} isn't signed: {unsigned}");
                cli.Success($"Built {plan.Name} for {target}: [{file}]");
            }
            return 0;
        }
        catch (CompileException exception)
        {
            error.WriteLine(exception.Message);
            return exception.Usage ? 2 : 1;
        }
        catch (Exception exception) when (exception is ProjectConfigException or EntryScriptException)
        {
            error.WriteLine(exception.Message);
            return 2;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            error.WriteLine("Could not build the program: " + exception.Message);
            return 1;
        }
        catch (Exception exception) when (exception is HttpRequestException or ReleaseException)
        {
            error.WriteLine("Could not get the kscript runtime: " + exception.Message);
            return 1;
        }
    }

    /// <summary>The targets asked for, or this computer's; all is every one.</summary>
    internal static List<(string Target, string Rid)> TargetsOf(string? asked, CompileEnvironment env)
    {
        if (string.IsNullOrWhiteSpace(asked))
        {
            var here = Targets.FirstOrDefault(t => t.Value == env.HostRuntime);
            return here.Key is null
                ? throw new CompileException($"kscript has no build for this computer ({env.HostRuntime ?? "unknown"}). Name one with --target.") { Usage = true }
                : [(here.Key, here.Value)];
        }
        if (asked.Trim() == "all") return Targets.Select(t => (t.Key, t.Value)).ToList();
        var chosen = new List<(string, string)>();
        foreach (var name in asked.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            chosen.Add(Targets.TryGetValue(name, out var rid)
                ? (name.ToLowerInvariant(), rid)
                : throw new CompileException($"--target {name}: use {string.Join(", ", Targets.Keys)} or all.") { Usage = true });
        return chosen;
    }

    /// <summary>
    /// What goes in: a script names itself; a folder is its project, whose app.main (or main.kscript)
    /// is the program, or, with pages and no script, the site it serves.
    /// </summary>
    internal static ProgramPlan Plan(string path, string? name, out string root)
    {
        ProjectConfig? project;
        string? main;
        if (File.Exists(path))
        {
            if (!Syntax.Markup.ScriptFiles.IsScript(path))
                throw new CompileException($"{path} isn't a script (.kscript or .ks.xml).") { Usage = true };
            project = ProjectConfig.FindAndLoad(Path.GetDirectoryName(path)!);
            root = project?.Directory ?? Path.GetDirectoryName(path)!;
            main = path;
        }
        else if (Directory.Exists(path))
        {
            project = ProjectConfig.FindAndLoad(path);
            root = project?.Directory ?? path;
            main = EntryScript.Find(root, project);
        }
        else throw new CompileException($"There is no script or folder at '{path}'.") { Usage = true };

        var folder = root;
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
            .Where(f => !f.Split('/').Any(s => s.StartsWith('.') || LeftOut.Contains(s)))
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (Path: f, Data: File.ReadAllBytes(Path.Combine(folder, f))))
            .ToList();
        var kind = main is null
            ? files.Any(f => f.Path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || f.Path.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                ? ProgramKind.Site
                : throw new CompileException($"{root} has no script to compile: name one, or give kscript.json an app.main ({EntryScript.NamesText} are found on their own).") { Usage = true }
            : ProgramKind.Script;
        // The packages the program may lean on: those its scripts import and the project's own.
        var packages = new SortedSet<string>(project?.Packages ?? [], StringComparer.Ordinal);
        foreach (var file in files.Where(f => Syntax.Markup.ScriptFiles.IsScript(f.Path)))
            foreach (Match import in ImportedPackage.Matches(System.Text.Encoding.UTF8.GetString(file.Data)))
                packages.Add(import.Groups[1].Value);
        if (packages.Contains("KScript.UI") && kind == ProgramKind.Script) kind = ProgramKind.Window;
        if (kind == ProgramKind.Site) packages.Add("KScript.Web");
        var programName = name ?? project?.App.Name ?? (main is null ? Path.GetFileName(root) : Path.GetFileName(main).Split('.')[0]);
        return new ProgramPlan(programName, project?.App.Version, kind,
            main is null ? "." : Path.GetRelativePath(root, main).Replace('\\', '/'), files, packages.ToList());
    }

    /// <summary>import KScript.X in a .kscript file, &lt;import package="KScript.X"&gt; in a .ks.xml one.</summary>
    private static readonly Regex ImportedPackage = new(@"(?:^\s*import\s+|<import\s+package=""\s*)(KScript\.[A-Za-z]+)", RegexOptions.Multiline);

    /// <summary>The kscript runtime for a target: the one given, this kscript when it is one, or the release's, kept in the cache.</summary>
    private static string Runtime(string rid, string? given, CompileEnvironment env, CliOutput cli)
    {
        if (given is not null)
            return File.Exists(given) ? given : throw new CompileException($"--runtime {given}: there is no such file.") { Usage = true };
        if (rid == env.HostRuntime && env.CurrentBinary is { } self && !env.DevelopmentBuild) return self;
        var binary = Path.Combine(env.RuntimeCache, env.Version, rid, rid.StartsWith("win-", StringComparison.Ordinal) ? "kscript.exe" : "kscript");
        if (File.Exists(binary)) return binary;
        var asset = SelfUpdater.AssetName(rid);
        cli.Info($"Downloading the kscript {env.Version} runtime for {rid} ({asset})...");
        using var releases = new Releases(new UpdateEnvironment { Repository = env.Repository, Handler = env.Handler, CurrentVersion = env.Version });
        var release = releases.TaggedAsync("v" + env.Version).GetAwaiter().GetResult();
        var archive = releases.DownloadAsync(release, asset, cli.Info).GetAwaiter().GetResult();
        Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
        using (var stream = new MemoryStream(archive)) SelfUpdater.ExtractBinary(stream, asset, binary);
        return binary;
    }

    /// <summary>A program's file name: its name with anything but letters, digits, dots, hyphens and underscores as hyphens.</summary>
    private static string Slug(string name) => Regex.Replace(name.Trim(), @"[^A-Za-z0-9._-]+", "-").Trim('-') is { Length: > 0 } slug ? slug : "program";
}
