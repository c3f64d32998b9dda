using System.Diagnostics;
using System.Text.Json;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Updates;

/// <summary>
/// Decides which KScript answers a command, and hands the command over when that is a different
/// version than the one running.
/// </summary>
public static class VersionSwitch
{
    /// <summary>Which KScript to run, and nothing else.</summary>
    public const string VersionVariable = "KSCRIPT_USE";

    /// <summary>Set when this process was started to do what a switch asked for.</summary>
    public const string SwitchedVariable = "KSCRIPT_SWITCHED";

    /// <summary>Commands of kscript's own that this version always understands.</summary>
    static readonly string[] OwnCommands = ["version", "update"];

    /// <summary>
    /// A null result means this process runs the command itself; a number is the exit code to end
    /// with.
    /// </summary>
    public static int? Run(string[] args, TextWriter error) => Run(args, error, null);

    /// <summary>The seam the tests use; everything it reaches for has a place to live.</summary>
    internal static int? Run(string[] args, TextWriter error, UpdateEnvironment? env)
    {
        env ??= new UpdateEnvironment();
        try
        {
            // Anything started to do a switch's work just does it.
            if (!String.IsNullOrEmpty(env.Variable(SwitchedVariable))) return null;

            // Options before the command are skipped, so the first bare argument is taken as the
            // command.
            var first = args.FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal));
            // These run here even when another version is asked for, so the switch can always be
            // inspected or updated.
            if (first != null && OwnCommands.Contains(first)) return null;

            var store = env.Store;
            if (store is null) return null;
            var wanted = Wanted(env, store);
            if (wanted.Source == VersionSource.Installed) return null;
            // Only an unreadable KSCRIPT_USE leaves no version here; it is reported with exit code
            // 2 rather than falling back to the project or the default.
            if (wanted.Version is null)
            {
                new CliOutput(error).Error(
                    $"KSCRIPT_USE is '{env.Variable(VersionVariable)}', which isn't a KScript version. " +
                    "Use a release such as 0.50.0, a series such as 0.50, or latest.", true);
                return 2;
            }

            // The running version counts as a candidate, so a match that is already running needs
            // no download or launch.
            var version = Pick(wanted.Version, env.CurrentVersion, store);
            if (version is null)
            {
                using var releases = new Releases(env);
                var release = FindAsync(releases, wanted.Version, store).GetAwaiter().GetResult();
                // The release found can still be the running one, and then nothing is downloaded.
                if (release.Version == env.CurrentVersion) return null;
                var progress = new CliOutput(error);
                progress.Info($"KScript {release.Version} is asked for by {wanted.Describe()}. Downloading it (only this once)...");
                store.InstallAsync(releases, release, env.RuntimeId, env.RunVersion, progress.Info).GetAwaiter().GetResult();
                version = release.Version;
            }
            if (version == env.CurrentVersion) return null;

            // The other version's exit code becomes this process's exit code.
            return env.Launch(store.Binary(version), args, version);
        }
        catch (Exception ex) when (ex is ReleaseException or HttpRequestException or IOException
                                        or UnauthorizedAccessException or InvalidDataException
                                        or TaskCanceledException)
        {
            // A report has to name a bug, so this one does not.
            if (ex is ReleaseException) ErrorReport.WriteMessage(error, ex.Message);
            else ErrorReport.Write(error, "Could not get the version of KScript asked for.", ex);
            error.WriteLine("kscript version shows which version is asked for and why.");
            return 1;
        }
    }

    /// <summary>What is asked for, and where from: the variable, then the project's pin, then the default.</summary>
    internal static WantedVersion Wanted(UpdateEnvironment env, VersionStore? store)
    {
        var variable = env.Variable(VersionVariable);
        // A blank or whitespace-only value counts as unset.
        if (!String.IsNullOrWhiteSpace(variable)) return new WantedVersion(KScriptVersions.Normalize(variable), VersionSource.Variable, VersionVariable);

        var project = ProjectPin(env.WorkingDirectory);
        if (project is { Version: { } pinned, Path: { } path }) return new WantedVersion(pinned, VersionSource.Project, path);

        var chosen = store?.Default;
        // With no store there is no default to read.
        if (chosen != null) return new WantedVersion(chosen, VersionSource.Default, Path.Combine(store!.Folder, "default"));

        // Nothing has been asked for, so the version that is running is the one there is.
        return new WantedVersion(env.CurrentVersion, VersionSource.Installed);
    }

    /// <summary>The kscript a project asks for in its nearest core.json, as written there; null when there is none.</summary>
    internal static (string Version, string Path)? ProjectPin(string? folder)
    {
        var path = ProjectConfig.Find(folder);
        if (path is null) return null;
        try
        {
            // Comments and trailing commas are accepted, since people edit this file by hand.
            using var document = JsonDocument.Parse(File.ReadAllText(path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // A core.json whose root is not an object is not one of these files.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!document.RootElement.TryGetProperty("kscript", out var asked) || asked.ValueKind != JsonValueKind.String) return null;
            var version = KScriptVersions.Normalize(asked.GetString());
            // A project pinning latest is treated as no pin, so a pin is always a release or a
            // series.
            return version is null or "latest" ? null : (version, path);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The newest version matching, among the installed ones and the one running.</summary>
    internal static string? Pick(string wanted, string current, VersionStore store) =>
        KScriptVersions.Newest(wanted, store.Installed().Append(current));

    /// <summary>The build asked for, whatever it is: latest, a version, or a series.</summary>
    internal static async Task<Release> FindAsync(Releases releases, string wanted, VersionStore store)
    {
        if (wanted == "latest") return await releases.LatestAsync();
        // An exact version maps to its tag, e.g. 0.50.0 becomes v0.50.0.
        if (KScriptVersions.IsExact(wanted)) return await releases.TaggedAsync("v" + wanted);
        // For a series, the first match in the order AllAsync returns is taken.
        return (await releases.AllAsync()).FirstOrDefault(r => KScriptVersions.Matches(wanted, r.Version))
            ?? throw new ReleaseException($"There is no KScript {wanted}.x release. kscript version list --available shows the releases there are.");
    }

    /// <summary>The version asked for runs the command exactly as it would have been run; ctrl+C is handled where the command handles it.</summary>
    internal static int Launch(string binary, IReadOnlyList<string> args, string version)
    {
        // Streams are not redirected, so the child shares this console.
        var start = new ProcessStartInfo(binary) { UseShellExecute = false };
        // Each argument goes over whole, with no quoting to rebuild.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Its own command too: one that has to switch again is doing the job already.
        start.Environment[SwitchedVariable] = version;

        // What is being run may prompt (update asks), so the keys have to reach it rather than
        // stop here. A cancel while this one still waits belongs to it, not to us.
        void Ignore(object? _, ConsoleCancelEventArgs e) => e.Cancel = true;
        // The handler is removed in finally, so it never outlives the child.
        Console.CancelKeyPress += Ignore;
        try
        {
            using var process = Process.Start(start)!;
            process.WaitForExit();
            return process.ExitCode;
        }
        finally { Console.CancelKeyPress -= Ignore; }
    }
}
