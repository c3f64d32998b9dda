/*
 * Parses the arguments of kscript version into one action and at most one version, and rejects any
 * bad combination with exit code 2 before anything on disk or the network is touched. It then
 * hands the action to a Context, which asks VersionSwitch which setting picks the version and asks
 * VersionStore what is kept on disk. The install, use and pin actions go through EnsureAsync,
 * which reuses a kept version or downloads one. Failures reaching GitHub or changing the disk
 * become exit code 1. The async steps are waited on synchronously because Run returns an int.
 */
using KScript.Cli;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Updates;

/// <summary>
/// kscript version: which versions are kept on this computer, which one runs, and switching between
/// them. list shows all of it; install downloads a version and keeps it without running it; use
/// switches this computer; pin sets the project's, in kscript.json; unpin takes that back; remove
/// deletes a version that's kept.
/// </summary>
public static class VersionCommand
{
    /// <summary>
    /// The words accepted as the first bare argument. The error message in Run lists the same words
    /// by hand, so the two must change together.
    /// </summary>
    private static readonly string[] Actions = ["list", "install", "use", "pin", "unpin", "remove", "jit"];

    public static int Run(string[] args, TextWriter output, TextWriter error)
        => Run(args, output, error, env: null);

    /// <summary>
    /// A caller can pass its own UpdateEnvironment. With null, a new one is made only after the
    /// arguments check out, so a rejected command never builds one.
    /// </summary>
    internal static int Run(string[] args, TextWriter output, TextWriter error, UpdateEnvironment? env)
    {
        string? action = null, wanted = null;
        bool available = false;

        // Arguments are read in one pass, and options may appear anywhere. The first bare word is
        // the action, the second is the version, and a third is a usage error. --help returns 0
        // only if no earlier argument has already failed: in "version foo --help", foo is rejected
        // first.
        foreach (var arg in args)
        {
            if (arg is "--help" or "-h")
            {
                CliReference.PrintCommand(output, CliReference.Get("version")!);
                return 0;
            }

            if (arg == "--available")
            {
                available = true;
                continue;
            }

            // Any other word that starts with a dash is an unknown option, even a lone "-".
            if (arg.StartsWith("-", StringComparison.Ordinal))
            {
                error.WriteLine(CliReference.UnknownOption("version", arg));
                return 2;
            }

            if (action == null)
            {
                if (!Actions.Contains(arg))
                {
                    // When the word is a version, as in "kscript version 0.50.0", Normalize
                    // accepts it, so the error message adds the matching use command.
                    var hint = KScriptVersions.Normalize(arg) != null ? " To switch to it, run: kscript version use " + arg : "";
                    new CliOutput(error).Error($"kscript version has no '{arg}'. Use list, install, use, pin, unpin, remove or jit." + hint, blankLine: true);
                    return 2;
                }

                action = arg;
                continue;
            }

            if (wanted == null)
            {
                wanted = arg;
                continue;
            }

            error.WriteLine(CliReference.Usage("version"));
            return 2;
        }

        // This is checked after the loop, so --available may come before list.
        if (available && action != "list")
        {
            new CliOutput(error).Error("--available goes with list: kscript version list --available", blankLine: true);
            return 2;
        }

        // list, unpin, jit and no action at all take no version; the four named here each need
        // one.
        bool needsVersion = action is "install" or "use" or "pin" or "remove";
        if (needsVersion && wanted == null)
        {
            new CliOutput(error).Error($"kscript version {action} needs a version, such as: kscript version {action} {(action == "remove" ? "0.50.0" : "0.50.0 (or latest)")}", blankLine: true);
            return 2;
        }

        if (!needsVersion && wanted != null)
        {
            error.WriteLine(CliReference.Usage("version"));
            return 2;
        }

        // Normalize trims the text and drops a leading v, so "V0.50" becomes "0.50" and "LATEST"
        // becomes "latest". remove deletes one folder, so a series such as 0.50, or latest, fails
        // IsExact and is refused there.
        var target = wanted == null ? null : KScriptVersions.Normalize(wanted);
        if (wanted != null && (target == null || (action == "remove" && !KScriptVersions.IsExact(target))))
        {
            new CliOutput(error).Error(action == "remove"
                ? $"'{wanted}' isn't one version. Name the version to remove exactly, such as 0.50.0: kscript version list shows the ones kept."
                : $"'{wanted}' isn't a KScript version. Use a release such as 0.50.0, a series such as 0.50 (its newest release), or latest.",
                blankLine: true);
            return 2;
        }

        env ??= new();
        var version = new Context(env, output, error);
        try
        {
            // target! is safe here: every action that uses it needs a version, and a version that
            // doesn't normalize was rejected above. The discard arm can only be remove.
            return action switch
            {
                null => version.Show(),
                "list" => available ? version.ListAvailableAsync().GetAwaiter().GetResult() : version.List(),
                "install" => version.InstallAsync(target!).GetAwaiter().GetResult(),
                "use" => version.UseAsync(target!).GetAwaiter().GetResult(),
                "pin" => version.PinAsync(target!).GetAwaiter().GetResult(),
                "unpin" => version.Unpin(),
                "jit" => JitHandover.Fetch(output, error, env.Jit),
                _ => version.Remove(target!)
            };
        }
        catch (ReleaseException e)
        {
            // Release errors print only their message. The two cases below add a heading and pass
            // the exception itself.
            ErrorReport.WriteMessage(error, e.Message);
            return 1;
        }
        catch (HttpRequestException e)
        {
            ErrorReport.Write(error, "Could not reach GitHub.", e);
            return 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ErrorReport.Write(error, "Could not change the versions kept on this computer.", e);
            return 1;
        }
    }

    /// <summary>
    /// A null store means this kscript isn't running from a release layout, so every action that
    /// keeps versions is refused by Installed().
    /// </summary>
    private sealed class Context(UpdateEnvironment env, TextWriter output, TextWriter error)
    {
        private readonly UpdateEnvironment env = env;
        private readonly CliOutput output = new(output);
        private readonly CliOutput error = new(error);
        private readonly VersionStore? store = env.Store;

        private string Current => env.CurrentVersion;

        public int Show()
        {
            // A build without a store still reports its own version and JIT compiler, so kscript
            // version with no action never fails.
            var wanted = VersionSwitch.Wanted(env, store);

            if (store == null)
            {
                output.Line("KScript " + Current);
                output.Comment("  This kscript runs from a .NET build, so it can't switch versions. Install a release to use kscript version.");
                output.TwoColumn("JIT compiler", JitHandover.Describe(env.Jit));
                return 0;
            }

            // Pick can return null when the wanted version is neither kept nor the running one.
            // The heading then shows the wanted text, or "?" when KSCRIPT_USE isn't a version.
            var picked = wanted.Version == null ? null : VersionSwitch.Pick(wanted.Version, Current, store);
            output.Line("KScript " + output.Style.Bold(picked ?? wanted.Version ?? "?"));
            output.TwoColumn("Chosen by", wanted.Describe());
            if (picked == null)
            {
                output.TwoColumn("Runs from", wanted.Version == null ? "nothing: KSCRIPT_USE isn't a version" : "not on this computer yet: it's downloaded the first time it runs");
            }
            else
            {
                // The running version is reported at its own path, TargetPath, rather than at a
                // folder under versions.
                output.TwoColumn("Runs from", picked == Current ? env.TargetPath! : store.Binary(picked));
            }
            // When the default itself picks the version, "Chosen by" already names it, so the
            // default line is shown only when another setting wins.
            if (wanted.Source != VersionSource.Default)
            {
                var computerDefault = store.Default;
                if (computerDefault != null) output.TwoColumn("This computer's default", computerDefault);
            }
            output.TwoColumn("Installed kscript", Current + " (" + env.TargetPath + ")");
            output.TwoColumn("JIT compiler", JitHandover.Describe(env.Jit));

            return 0;
        }

        public int List()
        {
            if (!Installed()) return 1;

            var wanted = VersionSwitch.Wanted(env, store);
            var picked = wanted.Version == null ? null : VersionSwitch.Pick(wanted.Version, Current, store!);
            var computerDefault = store!.Default;

            // Appending Current lists the installed kscript even when it has no folder under
            // versions. Distinct keeps it from showing twice. Versions that don't parse order as
            // 0.0.0 and sort last.
            foreach (var version in store.Installed().Append(Current).Distinct().OrderByDescending(KScriptVersions.Order))
            {
                var labels = new List<string>();
                // One version can carry several labels. If 0.50.0 runs here, is the default and is
                // the installed kscript, the line reads "runs here, this computer's default, the
                // installed kscript".
                if (version == picked) labels.Add(output.Style.Green("runs here"));
                if (version == computerDefault) labels.Add("this computer's default");
                if (version == Current) labels.Add("the installed kscript");
                output.TwoColumn(version, string.Join(", ", labels));
            }
            output.NewLine();
            output.Comment("  kscript version use <version> switches this computer; kscript version pin <version> sets this project's.");

            return 0;
        }

        public async Task<int> ListAvailableAsync()
        {
            // Unlike the other actions, this one doesn't call Installed(), so it also works from a
            // .NET build, where only Current counts as kept.
            using var releases = new Releases(env);
            var all = await releases.AllAsync();
            var kept = new HashSet<string>(store?.Installed() ?? []) { Current };
            foreach (var release in all) output.TwoColumn(release.Version, kept.Contains(release.Version) ? output.Style.Green("on this computer") : "");

            return 0;
        }

        public async Task<int> InstallAsync(string wanted)
        {
            if (!Installed()) return 1;

            // With offline false, a series or latest always asks GitHub for the newest release,
            // while an exact version is looked for among the kept ones first.
            var (version, downloaded) = await EnsureAsync(wanted, offline: false);
            if (!downloaded)
            {
                output.Success($"KScript {version} is already on this computer.");
                return 0;
            }

            output.Success($"Installed KScript {version} ([{store!.Binary(version)}]). Switch to it with: kscript version use {version}");

            return 0;
        }

        public async Task<int> UseAsync(string wanted)
        {
            if (!Installed()) return 1;

            // With offline true, any kept match is used without the network. Choosing the running
            // version deletes the default file rather than writing Current into it.
            var (version, _) = await EnsureAsync(wanted, offline: true);
            store!.Default = version == Current ? null : version;
            output.Success($"kscript now runs KScript {version} on this computer.");
            // The wanted version is worked out again after the write, so the check sees the new
            // default.
            Overridden(VersionSwitch.Wanted(env, store), version);

            return 0;
        }

        public async Task<int> PinAsync(string wanted)
        {
            if (!Installed()) return 1;

            var file = ProjectConfig.Find(env.WorkingDirectory);
            if (file == null)
            {
                error.Error("There is no kscript.json here or in a folder above, so there is no project to pin. kscript make project makes one; kscript version use sets this computer's version instead.", blankLine: true);
                return 1;
            }

            var (version, downloaded) = await EnsureAsync(wanted, offline: true);
            // latest and exact versions are stored as the resolved release, while a series stays a
            // series. Pinning latest when the newest release is 0.52.1 writes "0.52.1". Pinning
            // 0.50 when 0.50.3 is kept writes "0.50", and the message adds "It runs 0.50.3 now."
            var value = wanted is "latest" || KScriptVersions.IsExact(wanted) ? version : wanted;
            var text = JsonConfigEdit.SetProperty(File.ReadAllText(file), ["kscript"], JsonConfigEdit.Quote(value));
            File.WriteAllText(file, text);

            output.Success($"Pinned the project to KScript {value} (\"kscript\": \"{value}\" in [{file}]).{(value != version ? " It runs " + version + " now." : "")}");
            if (!string.IsNullOrWhiteSpace(env.Variable("KSCRIPT_USE"))) output.Info("KSCRIPT_USE is set, so it still decides the version in this terminal.");

            return 0;
        }

        public int Unpin()
        {
            var file = ProjectConfig.Find(env.WorkingDirectory);
            // Unpin doesn't need a store. Having nothing to unpin is reported as information, with
            // exit code 0.
            if (file == null || VersionSwitch.ProjectPin(env.WorkingDirectory) == null)
            {
                output.Info(file == null ? "There is no kscript.json here, so there is nothing to unpin." : $"[{file}] doesn't pin a version.");
                return 0;
            }

            File.WriteAllText(file, JsonConfigEdit.RemoveProperty(File.ReadAllText(file), "kscript"));
            // Without a store, the message doesn't say what runs now. If Pick finds nothing kept,
            // the message names the wanted text instead.
            var now = store == null ? null : VersionSwitch.Wanted(env, store);
            output.Success($"The project no longer pins a version ([{file}])." + (now is { }
                ? $" It runs {VersionSwitch.Pick(now.Version ?? Current, Current, store!) ?? now.Version}, from {now.Describe()}."
                : ""));

            return 0;
        }

        public int Remove(string version)
        {
            if (!Installed()) return 1;

            // The running version, when not also kept, gets its own message pointing to kscript
            // update. The kept check follows, then the default check, so the default file never
            // names a folder that has been removed.
            if (version == Current && !store!.Has(version))
            {
                error.Error($"KScript {version} is the installed kscript ([{env.TargetPath}]), not a kept version. kscript update replaces it.", blankLine: true);
                return 1;
            }

            if (!store!.Has(version))
            {
                error.Error($"KScript {version} isn't on this computer. kscript version list shows the versions that are.", blankLine: true);
                return 1;
            }

            if (store.Default == version)
            {
                error.Error($"KScript {version} is this computer's default. Switch to another first, such as: kscript version use {Current}", blankLine: true);
                return 1;
            }

            store.Remove(version);
            output.Success($"Removed KScript {version}.");

            // Matches treats a series pin as covering its releases, so a pin of 0.50 triggers this
            // after removing 0.50.1.
            if (VersionSwitch.ProjectPin(env.WorkingDirectory) is ({ } pin, { } projectFile) && KScriptVersions.Matches(pin, version))
                output.Info($"This project pins {pin} ([{projectFile}]), so it's downloaded again the next time kscript runs here.");

            return 0;
        }

        /// <summary>
        /// Makes sure the wanted version is kept, downloading it if it isn't. An exact version, or
        /// any version when offline is set, is first looked for among the kept ones.
        /// </summary>
        private async Task<(string Version, bool Downloaded)> EnsureAsync(string wanted, bool offline)
        {
            // offline only means that kept versions are tried first. If Pick finds none, the code
            // still goes on to GitHub.
            if (KScriptVersions.IsExact(wanted) || offline)
            {
                var kept = VersionSwitch.Pick(wanted, Current, store!);
                if (kept != null) return (kept, false);
            }

            using var releases = new Releases(env);
            var release = await VersionSwitch.FindAsync(releases, wanted, store!);
            // A release can resolve to a version already here, for example when latest is the
            // running kscript, and then nothing is downloaded.
            if (release.Version == Current || store!.Has(release.Version)) return (release.Version, false);

            output.Info($"Downloading KScript {release.Version} ({SelfUpdater.AssetName(env.RuntimeId!)})...");
            // The store builds the version in a temporary folder, runs it through RunVersion, and
            // moves it under its name only once it starts.
            await store.InstallAsync(releases, release, env.RuntimeId!, env.RunVersion, output.Info);

            return (release.Version, true);
        }

        /// <summary>If the selection just made doesn't run, because a variable or the project still picks another version, say so rather than reporting a switch that isn't one.</summary>
        private void Overridden(WantedVersion now, string version)
        {
            // The `or` belongs to the pattern, so this reads as (Variable or Project) and no
            // match. When KSCRIPT_USE isn't a version, Matches("", "0.51.0") fails on parsing the
            // empty part, so the note is shown.
            if (now.Source is VersionSource.Variable or VersionSource.Project && !KScriptVersions.Matches(now.Version ?? "", version))
                output.Info($"Here, {now.Describe()} still picks the version." + (now.Source == VersionSource.Project ? " kscript version unpin removes it." : ""));
        }

        private bool Installed()
        {
            // Both are needed: the store for where versions are kept, and RuntimeId to name the
            // release asset to download. A null RuntimeId means no asset is built for this
            // operating system and CPU.
            if (store != null && env.RuntimeId != null) return true;

            error.Error(store == null
                ? "This kscript runs from a .NET build, not an installed release, so it can't keep versions. Install a release with install.sh or install.ps1."
                : "No KScript release is built for this computer's operating system and CPU.", blankLine: true);
            return false;
        }
    }
}
