/*
 * Builds standalone programs from a script, a project's main script or a project's site. Compile
 * checks the options, settles the root folder, the entry and the kind of program, reads every file
 * under the root except the NotCompiled folders, and gathers the package names the project lists
 * or its scripts and pages mention. For each runtime identifier it packs that plan into a runtime
 * binary from CompileRuntime and writes it under the output folder in a subfolder named after the
 * target. CompileRuntime uses a --runtime binary as it is, or extracts one from a given archive or
 * a downloaded release, keeping downloaded ones in a cache by version and runtime identifier.
 */
using System.Text.RegularExpressions;
using KScript.Compile;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax.Markup;
using KScript.Updates;

namespace KScript;

/// <summary>kscript compile: the glue from the command line to <see cref="ProgramPackager"/>.</summary>
sealed partial class CommandLine
{
    /// <summary>The --target names and the runtimes they stand for.</summary>
    private static readonly Dictionary<string, string> CompileTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mac-arm64"] = "osx-arm64", ["mac-x64"] = "osx-x64", ["linux-x64"] = "linux-x64", ["linux-arm64"] = "linux-arm64", ["win-x64"] = "win-x64",
    };

    /// <summary>Folders of a project that are never part of its program.</summary>
    private static readonly string[] NotCompiled = ["dist", ".git", "node_modules", ".kscript"];

    /// <summary>
    /// Packs a script (or a project's main script, or its site) with its files and the packages it
    /// imports into a copy of the kscript runtime, one program per target.
    /// </summary>
    private int Compile(string[] args)
    {
        var given = CliReference.Parse("compile", args);
        if (given.Has("help"))
        {
            CliReference.PrintCommand(Out, CliReference.Get("compile"));
            return 0;
        }
        // OptionProblem is checked first; more than one positional path gives the command's usage
        // line instead.
        if ((CliReference.OptionProblem("compile", given) ?? (given.Positional.Count > 1 ? CliReference.Usage("compile") : null)) is { } problem)
        {
            return CliFail.Usage(Error, problem);
        }
        if ((given.Value("to") ?? "exe") != "exe")
        {
            return CliFail.Usage(Error, "--to exe is the only choice so far.");
        }
        // With no path the working folder is compiled.
        var named = Path.GetFullPath(given.Positional.FirstOrDefault() ?? WorkingFolder.Current);
        if (!File.Exists(named) && !Directory.Exists(named))
        {
            return CliFail.Usage(Error, $"There is no script or folder at {named}.");
        }
        try
        {
            var folder = File.Exists(named) ? Path.GetDirectoryName(named)! : named;
            var project = ProjectConfig.FindAndLoad(folder);
            // The root is the project's folder when a kscript.json was found, else the named
            // folder.
            var root = project?.Directory ?? folder;
            // a script named, app.main, else a project with pages serves its site, else the main script
            var main = File.Exists(named) ? named : project?.App.Main is not null ? EntryScript.Find(root, project) : null;
            var kind = ProgramKind.Script;
            // A site is built only when no script was named, no app.main is set, and at least one
            // .html file lies under SiteRoot; main is then that folder, not a file.
            if (main is null && project is not null && Directory.Exists(project.SiteRoot)
                && Directory.EnumerateFiles(project.SiteRoot, "*.html", SearchOption.AllDirectories).Any())
            {
                kind = ProgramKind.Site;
                main = project.SiteRoot;
            }
            // Without an entry script there is nothing to pack, which is reported as a usage
            // error.
            main ??= EntryScript.Find(root, project)
                ?? throw new CompileException($"There is nothing to compile in {root}: name a script, or add {EntryScript.NamesText}.") { Usage = true };
            // An ordinal prefix test: with root /work/app and main /work/tools/x.ks, root becomes
            // /work/tools.
            if (!Path.GetFullPath(main).StartsWith(root, StringComparison.Ordinal))
            {
                // a script outside any project is compiled with its own folder
                root = Path.GetDirectoryName(main)!;
            }
            // Paths are made relative with forward slashes and compared from their start, so
            // "dist/app" is left out while "distance.ks" is kept, and only folders at the root
            // level match.
            var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(root, file).Replace('\\', '/'))
                .Where(relative => !NotCompiled.Any(skip => relative == skip || relative.StartsWith(skip + "/", StringComparison.Ordinal)))
                .Order(StringComparer.Ordinal)
                .Select(relative => (relative, File.ReadAllBytes(Path.Combine(root, relative))))
                .ToList();
            // the packages it uses: the project's, and every KScript.X its scripts name
            var packages = (project?.Packages ?? []).Concat(files
                    .Where(file => ScriptFiles.IsScript(file.relative) || file.relative.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                    .SelectMany(file => Regex.Matches(System.Text.Encoding.UTF8.GetString(file.Item2), @"\bKScript\.[A-Z]\w*").Select(m => m.Value)))
                .Distinct(StringComparer.Ordinal).ToList();
            // A script whose packages include KScript.UI, from the project or as a name found in
            // its text, is built as a window program.
            if (kind == ProgramKind.Script && packages.Contains("KScript.UI"))
            {
                kind = ProgramKind.Window;
            }
            // Without --name or app.name, a file's name is cut at its first dot ("tool.kscript"
            // gives "tool"), and a folder gives its own name.
            var name = given.Value("name") ?? project?.App.Name ?? (File.Exists(named) ? Path.GetFileName(named).Split('.')[0] : Path.GetFileName(root));
            var plan = new ProgramPlan(name, project?.App.Version, kind, Path.GetRelativePath(root, main).Replace('\\', '/'), files, packages);
            var targets = (given.Value("target") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var env = new CompileEnvironment();
            // No --target builds for this computer's runtime, "all" for every entry of
            // CompileTargets, and any other name is looked up case-insensitively, an unknown one
            // being a usage error.
            var rids = targets.Length == 0 ? [env.HostRuntime ?? throw new CompileException("No KScript release is built for this computer.")]
                : targets.Contains("all", StringComparer.OrdinalIgnoreCase) ? CompileTargets.Values.ToArray()
                : targets.Select(t => CompileTargets.TryGetValue(t, out var rid) ? rid
                    : throw new CompileException($"'{t}' isn't a target. Use {string.Join(", ", CompileTargets.Keys)} or all.") { Usage = true }).ToArray();
            // The default output is the root's dist folder, which NotCompiled leaves out, so
            // earlier builds are not packed into later ones.
            var outFolder = Path.GetFullPath(given.Value("out") ?? Path.Combine(root, "dist"));
            foreach (var rid in rids)
            {
                var runtime = SingleFileBundle.Read(CompileRuntime(rid, given.Value("runtime"), env));
                var program = ProgramPackager.Package(runtime, plan, out _);
                var windows = rid.StartsWith("win-", StringComparison.Ordinal);
                if (windows)
                {
                    // Only Windows targets get their host customized with the name, version and
                    // whether it is a window program.
                    program.Host = WindowsExecutable.Customize(program.Host, name, plan.Version, null, kind == ProgramKind.Window);
                }
                // Each target gets a folder named by its --target name, so osx-arm64 writes to
                // dist/mac-arm64/<name>.
                var target = Path.Combine(outFolder, CompileTargets.First(t => t.Value == rid).Key, name + (windows ? ".exe" : ""));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, program.ToBytes());
                // The execute bits depend on the building computer, not the target, and are added
                // for user, group and others.
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }
                new CliOutput(Out).Success($"Built [{target}] ({kind.ToString().ToLowerInvariant()}, {rid}).");
            }
            return 0;
        }
        catch (CompileException failed)
        {
            // The exception's Usage flag decides between a usage error and a plain failure.
            return failed.Usage ? CliFail.Usage(Error, failed.Message) : CliFail.Failed(Error, failed.Message);
        }
        catch (Exception failed) when (failed is ProjectConfigException or EntryScriptException or InvalidDataException or HttpRequestException or IOException)
        {
            // a failed download is the Network error it is to a script, with no trace
            return CliFail.Failed(Error, Interpreter.Wrap(failed) ?? failed);
        }
    }

    /// <summary>The kscript runtime a program is packed into: --runtime (a binary, or a release archive), else this version's, downloaded once into the runtime cache.</summary>
    private static string CompileRuntime(string rid, string? given, CompileEnvironment env)
    {
        var binary = rid.StartsWith("win-", StringComparison.Ordinal) ? "kscript.exe" : "kscript";
        // A --runtime that isn't a .zip or .tar.gz archive is taken as the binary itself and must
        // exist.
        if (given is not null && !given.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !given.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            return File.Exists(given) ? given : throw new CompileException($"There is no runtime at {given}.") { Usage = true };
        }
        var cached = Path.Combine(env.RuntimeCache, env.Version, rid, binary);
        // The cache is only used when no --runtime was given.
        if (given is null && File.Exists(cached))
        {
            return cached;
        }
        var asset = SelfUpdater.RuntimeAssetName(rid);
        // disposeHandler is false, so the environment's handler outlives this client.
        using var client = new HttpClient(env.Handler, disposeHandler: false);
        // A given archive is read from disk; otherwise the release asset for this version is
        // downloaded from the repository's GitHub releases.
        using var archive = given is not null ? File.OpenRead(given)
            : client.GetStreamAsync($"https://github.com/{env.Repository}/releases/download/v{env.Version}/{asset}").GetAwaiter().GetResult();
        // A given archive is extracted into a new temporary folder, so only downloaded runtimes
        // land in the cache.
        var into = given is null ? cached : Path.Combine(Path.GetTempPath(), "kscript-runtime-" + Guid.NewGuid().ToString("N"), binary);
        Directory.CreateDirectory(Path.GetDirectoryName(into)!);
        // The name passed is the given archive's path, or the asset's name when downloading.
        SelfUpdater.ExtractBinary(archive, given ?? asset, into);
        return into;
    }
}
