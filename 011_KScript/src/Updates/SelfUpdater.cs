using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using KScript.Ide;
using KScript.Output;
using KScript.Runtime;

namespace KScript.Updates;

/// <summary>
/// 'kscript update' (GAP-33): fetch the latest release from GitHub Releases
/// and replace the running binary in place. 'kscript update --check' only reports.
/// </summary>
public static class SelfUpdater
{
    public const string DefaultRepository = "jallenix/kscript";

    /// <summary>
    /// The running version without any commit-hash build metadata
    /// ("0.60.1+a3f9c21" from install-from-source reports as 0.60.1).
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            // The entry assembly can be null, so this assembly is the fallback.
            var assembly = Assembly.GetEntryAssembly() ?? typeof(SelfUpdater).Assembly;
            var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // AssemblyName.Version is only the fallback: it is the assembly FILE version, which defaults to
            // 1.0.0.0 and is not a release number.
            info ??= assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            var plus = info.IndexOf('+');
            return plus >= 0 ? info[..plus] : info;
        }
    }

    /// <summary>RID of the running machine, or null on a platform we don't build for.</summary>
    public static string? RuntimeId(OSPlatform? os = null, Architecture? arch = null)
    {
        // A given os is compared directly; only a null os asks the real platform.
        bool Is(OSPlatform p) => os is { } o ? o == p : RuntimeInformation.IsOSPlatform(p);
        var architecture = arch ?? RuntimeInformation.OSArchitecture;
        if (Is(OSPlatform.Windows))
            return architecture == Architecture.X64 || architecture == Architecture.Arm64 ? "win-x64" : null;
        // Any architecture other than x64 or Arm64 has no build and yields null.
        string? cpu = architecture == Architecture.X64 ? "x64" : architecture == Architecture.Arm64 ? "arm64" : null;
        if (cpu is null) return null;
        if (Is(OSPlatform.OSX)) return "osx-" + cpu;
        return Is(OSPlatform.Linux) ? "linux-" + cpu : null;
    }

    /// <summary>Asset name published by release-binaries.yml for a given RID.</summary>
    public static string AssetName(string rid)
        => rid.StartsWith("win-", StringComparison.Ordinal) ? $"kscript-{rid}.zip" : $"kscript-{rid}.tar.gz";

    /// <summary>The self-contained runtime archive that ships beside an assembly-only package
    /// (GAP-42-b). The RID is the package's and already supported by construction.</summary>
    public static string RuntimeAssetName(string rid)
        => AssetName(rid).Replace("kscript-", "kscript-runtime-", StringComparison.Ordinal);

    /// <summary>Parses v0.60.2 / v0.60.2-rc1 / 1.4 into a comparable version.</summary>
    public static bool TryParseVersion(string? text, out Version? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim();
        if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed[1..];
        var dash = trimmed.IndexOfAny(new[] { '-', '+' });
        if (dash >= 0) trimmed = trimmed[..dash];
        // Version.TryParse needs at least two parts, so "1" is read as "1.0".
        if (!Version.TryParse(trimmed.Contains('.') ? trimmed : trimmed + ".0", out var parsed)) return false;
        // A missing build number is -1 and becomes 0, and any revision is dropped. So "1.4" equals
        // "1.4.0", and "v0.60.2-rc1" compares equal to 0.60.2.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }

    public static bool IsNewer(string latest, string current)
        => TryParseVersion(latest, out var l) && (!TryParseVersion(current, out var c) || l! > c!);

    public static int Run(string[] args, TextWriter output, TextWriter error)
        => Run(args, output, error, environment: null);

    /// <summary>Testable core: the environment carries every external effect (GitHub, disk, the
    /// IDE step's tools) so the orchestration can run against fakes (GAP-41).</summary>
    internal static int Run(string[] args, TextWriter output, TextWriter error, UpdateEnvironment? environment)
    {
        // The flags are read before validation, but the loop below still rejects the run on any
        // retired or unknown argument.
        var checkOnly = args.Contains("--check");
        var force = args.Contains("--force");
        var ide = !args.Contains("--no-ide");
        for (var i = 0; i < args.Length; i++)
        {
            var retired = CliFlags.Retired("update", args[i]);
            if (retired != null)
            {
                error.WriteLine(retired);
                return 2;
            }
            // Help is printed only if no earlier argument was retired or unknown, since those
            // return first.
            if (args[i] == "--help" || args[i] == "-h")
            {
                output.WriteLine(CliReference.Usage("update"));
                output.WriteLine("  --check           Only report whether a newer release exists.");
                output.WriteLine("  --force           Reinstall even when already up to date.");
                output.WriteLine("  --no-ide          Leave the KScript extension in your editors as it is.");
                output.WriteLine("The KScript extension is updated to the same release in every editor that has it (VS Code, Cursor, VSCodium, Windsurf).");
                return 0;
            }
            if (args[i] is not ("--check" or "--force" or "--no-ide"))
            {
                error.WriteLine(CliReference.UnknownOption("update", args[i]));
                return 2;
            }
        }
        try
        {
            // Only network and permission failures become exit code 1 here; other exceptions, such
            // as InvalidDataException from extraction, reach the caller.
            return RunAsync(checkOnly, force, ide, output, error, environment ?? new UpdateEnvironment()).GetAwaiter().GetResult();
        }
        catch (HttpRequestException ex)
        {
            ErrorReport.Write(error, "Could not reach GitHub.", ex);
            return 1;
        }
        catch (UnauthorizedAccessException ex)
        {
            ErrorReport.Write(error, "No permission to replace the kscript binary.", ex);
            // The environment's flag is preferred so a faked environment gets the matching advice.
            error.WriteLine((environment?.Windows ?? OperatingSystem.IsWindows())
                ? "Re-run from a terminal opened as Administrator, or reinstall with install.ps1."
                : "Re-run with sudo, or reinstall into a folder you own with install.sh.");
            return 1;
        }
    }

    private static async Task<int> RunAsync(bool checkOnly, bool force, bool ide, TextWriter output, TextWriter error,
        UpdateEnvironment env)
    {
        var repo = env.Repository;
        var current = env.CurrentVersion;
        var rid = env.RuntimeId;
        if (rid is null)
        {
            error.WriteLine($"No kscript release is built for {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}).");
            return 1;
        }

        using var releases = new Releases(env);
        Release latest;
        try
        {
            latest = await releases.LatestAsync();
        }
        catch (ReleaseException ex)
        {
            error.WriteLine(ex.Message);
            return 1;
        }
        var latestTag = latest.Tag;
        var assetName = AssetName(rid);
        var store = env.Store;

        var newer = IsNewer(latestTag, current);
        if (checkOnly)
        {
            var checkOut = new CliOutput(output);
            if (newer)
                checkOut.Info($"kscript {latestTag.TrimStart('v')} is available (you have {current}). Run: kscript update");
            else
                checkOut.Success($"kscript {current} is up to date (latest release: {latestTag}).");
            // In check mode the exit code comes from the IDE step unless --no-ide is given.
            return ide ? await IdeCommand.UpdateInstalledAsync(latestTag, force, checkOnly: true, output, error, env.IdeHost) : 0;
        }
        if (!newer && !force)
        {
            new CliOutput(output).Success("kscript " + current + " is up to date.");
            // A pinned default is cleared even when no download happens.
            ClearDefault(store, output);
            return ide ? await IdeCommand.UpdateInstalledAsync(latestTag, force, checkOnly: false, output, error, env.IdeHost) : 0;
        }
        // A missing asset is reported before the target path is examined.
        if (latest.Url(assetName) is null)
        {
            error.WriteLine($"Release {latestTag} has no {assetName} download.");
            return 1;
        }

        var target = env.TargetPath;
        if (target is null)
        {
            error.WriteLine("This kscript is running from a .NET build, not an installed binary, so it can't update itself.");
            error.WriteLine("Use git pull to update the source, or install a release with install.sh / install.ps1.");
            return 1;
        }
        if (!string.Equals(repo, DefaultRepository, StringComparison.OrdinalIgnoreCase))
            new CliOutput(output).Info("Using releases from " + repo + " (KSCRIPT_REPO).");

        var output2 = new CliOutput(output);
        // Move in only a downloaded binary whose own --version confirms it: never replace the only
        // working install with something that doesn't start (GAP-34).
        output2.Info($"Downloading kscript {latestTag} ({assetName})...");
        var dir = Path.GetDirectoryName(target)!;
        // The staged file sits in the install folder so the later move is a rename on one file
        // system. The GUID keeps concurrent or leftover runs apart, and the .exe suffix on Windows
        // lets it be started for the version check.
        var staged = Path.Combine(dir, $".kscript-update-{Guid.NewGuid():N}{(env.Windows ? ".exe" : "")}");
        try
        {
            MemoryStream archive;
            try
            {
                // The whole archive is buffered because it is read twice, once for the binary and
                // once for the companions.
                archive = new MemoryStream(await releases.DownloadAsync(latest, assetName, output2.Info));
            }
            catch (ReleaseException ex)
            {
                error.WriteLine(ex.Message);
                return 1;
            }

            ExtractBinary(archive, assetName, staged);
            // Both checks are needed: env.Windows can be faked, and File.SetUnixFileMode throws on
            // Windows. The mode is rwxr-xr-x.
            if (!env.Windows && !OperatingSystem.IsWindows())
                File.SetUnixFileMode(staged, UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute | UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // A null here means the new binary failed to start, timed out or exited non-zero; the
            // installed target has not been touched yet.
            if (env.RunVersion(staged) is null)
            {
                error.WriteLine("The downloaded binary didn't start, so the installed kscript was left as it was.");
                return 1;
            }

            // The binary is swapped before the companions, so companions are written only once a
            // verified binary is in place.
            ReplaceBinary(staged, target, env.Windows);
            // ExtractBinary has read the stream through, and its readers left it open, so
            // rewinding allows a second pass over the same buffered archive.
            archive.Position = 0;
            try
            {
                // A failure here is reported but not returned as an error: the run still prints
                // success and exits with the IDE step's result.
                ExtractCompanions(archive, assetName, dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The binary itself is in place; a locked companion (a loaded redist) only costs
                // that component until the next run can replace it.
                ErrorReport.Write(error, "kscript was updated, but its UI libraries couldn't be replaced. Close any running kscript apps and run: kscript update --force", ex);
            }
        }
        finally
        {
            // After a successful swap the staged path no longer exists and this does nothing; on
            // any early return or exception it removes the half-done file.
            TryDelete(staged);
        }
        output2.Success($"Updated kscript {current} -> {latestTag.TrimStart('v')} ([{target}])");
        ClearDefault(store, output);
        return ide ? await IdeCommand.UpdateInstalledAsync(latestTag, force, checkOnly: false, output, error, env.IdeHost) : 0;
    }

    private static void ClearDefault(VersionStore? store, TextWriter output)
    {
        var pinned = store?.Default;
        if (pinned is null) return;
        // A non-null pinned value means store was non-null.
        store!.Default = null;
        new CliOutput(output).Info($"This computer ran KScript {pinned} (kscript version use {pinned}); it runs the installed kscript again now.");
    }

    /// <summary>
    /// This assembly's file location; empty when kscript runs as a single-file binary.
    /// </summary>
    [UnconditionalSuppressMessage("SingleFile", "IL3000", Justification =
        "An empty location is the signal: it means kscript is one binary.")]
    internal static string AssemblyLocation() => typeof(SelfUpdater).Assembly.Location;

    /// <summary>
    /// Updates replace the installed BINARY. A run from a .NET build (a non-empty
    /// <paramref name="assemblyLocation"/>) has none to replace → null; an installed binary's
    /// <paramref name="path"/> is returned, following a symbolic link to its target.
    /// Pure; the environment gatherer injects its inputs.
    /// </summary>
    internal static string? InstalledBinaryPath(string assemblyLocation, string? path)
    {
        // A non-empty assembly location means a .NET build with no binary to replace.
        if (!string.IsNullOrEmpty(assemblyLocation) || path is null) return null;
        // A symlinked launcher resolves to the binary it points at (GAP-40).
        var fi = new FileInfo(path);
        if (fi.LinkTarget != null)
        {
            // Passing true follows a chain of links to the final file; if that can't be resolved,
            // the link path itself is kept.
            var resolved = fi.ResolveLinkTarget(true);
            if (resolved != null) path = resolved.FullName;
        }
        return path;
    }

    /// <summary>The archive-internal name a companion file is extracted under: the archive root has no
    /// folder ("runtimes/...") so only a TOP-LEVEL file is a companion — anything nested is skipped
    /// rather than written scattered into the install dir. ("\": Windows zips.)</summary>
    internal static string? TopLevelName(string entryName)
    {
        var n = entryName.Replace('\\', '/');
        while (n.StartsWith("./", StringComparison.Ordinal)) n = n[2..];
        // "runtimes/x.so" and an empty name give null, so only top-level files are used.
        return n.Length > 0 && !n.Contains('/') ? n : null;
    }

    /// <summary>
    /// Extracts every top-level file OTHER THAN the binary (kscript / kscript.exe) into
    /// <paramref name="dir"/> — the native UI libraries (ui-windows-*.dll / ui-gtk-*.so) and the
    /// tray AppIndicator libraries a release bundles beside the assembly; without this an update
    /// would leave the OLD libraries beside the NEW binary, so --tray / --gui would break after
    /// every update. Returns the names written. (GAP-34, GAP-37.)
    /// </summary>
    internal static List<string> ExtractCompanions(Stream archive, string assetName, string dir)
    {
        var written = new List<string>();
        void Write(string name, Action<string> extract)
        {
            name = TopLevelName(name)!;
            // Null covers nested entries and directory entries such as "foo/".
            if (name is null || name.Equals("kscript", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("kscript.exe", StringComparison.OrdinalIgnoreCase)) return;
            // Stage NEXT to the destination, not in $TMPDIR: a move across file systems falls back
            // to a non-atomic copy, and a partial staged file would then be the companion left in the install.
            var part = Path.Combine(dir, $".kscript-update-{Guid.NewGuid():N}-{name}");
            // A name is recorded only after the move succeeds; if extraction or the move throws,
            // the finally removes the partial file.
            try { extract(part); File.Move(part, Path.Combine(dir, name), overwrite: true); written.Add(name); }
            finally { TryDelete(part); }
        }
        if (assetName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
            foreach (var entry in zip.Entries) Write(entry.FullName, path => entry.ExtractToFile(path, overwrite: true));
        }
        else
        {
            using var gzip = new GZipStream(archive, CompressionMode.Decompress, true);
            using var tar = new TarReader(gzip);
            while (tar.GetNextEntry() is { } entry)
            {
                // Directories, links and other special entries are never extracted.
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)) continue;
                var item = entry;
                Write(item.Name, path => item.ExtractToFile(path, overwrite: true));
            }
        }
        return written;
    }

    internal static void ExtractBinary(Stream archive, string assetName, string destination)
    {
        if (assetName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
            (zip.Entries.FirstOrDefault(e => string.Equals(TopLevelName(e.FullName), "kscript.exe", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException(assetName + " has no kscript.exe inside.")).ExtractToFile(destination, overwrite: true);
            return;
        }
        using var gzip = new GZipStream(archive, CompressionMode.Decompress, leaveOpen: true);
        using var tar = new TarReader(gzip);
        while (tar.GetNextEntry() is { } entry)
        {
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)) continue;
            // The tar match is exact and case-sensitive; the first regular file named kscript
            // wins.
            if (TopLevelName(entry.Name) != "kscript") continue;
            entry.ExtractToFile(destination, overwrite: true);
            return;
        }
        // No match throws, and the caller's finally then removes the staged path.
        throw new InvalidDataException(assetName + " has no kscript binary inside.");
    }

    /// <summary>`kscript --version` of a binary, or null if it doesn't start cleanly. Bounded so a
    /// hung new binary can't hang the updater. (GAP-34.)</summary>
    internal static string? RunVersion(string binary, int timeoutMilliseconds = 30000)
    {
        try
        {
            var psi = new ProcessStartInfo(binary, "--version") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi)!;
            var reading = p.StandardOutput.ReadToEndAsync();
            // On timeout the process is killed and null returned. A failed Kill, for example on a
            // process that has just exited, is ignored.
            if (!p.WaitForExit(timeoutMilliseconds)) { try { p.Kill(); } catch { } return null; }
            var first = reading.GetAwaiter().GetResult();
            // Only exit code 0 counts as started; empty output still yields a non-null version.
            return p.ExitCode == 0 ? first.Trim() : null;
        }
        catch (Exception)
        {
            // Best-effort: a binary that can't be started reports no version.
            return null;
        }
    }

    /// <summary>Swap the verified binary in. On Windows the running .exe can't be overwritten but
    /// CAN be renamed, so move it aside; the leftover is removed next run by
    /// <see cref="CleanupPreviousBinary"/>. (GAP-34.)</summary>
    internal static void ReplaceBinary(string staged, string target, bool windows)
    {
        if (!windows) { File.Move(staged, target, overwrite: true); return; }
        // Reuse .old when free, else a unique sibling (avoids the lock on the previous one).
        var old = target + ".old";
        // A .old that can't be deleted, for example one still running from an earlier update, gets
        // a GUID-named sibling instead.
        TryDelete(old);
        if (Path.Exists(old)) old = target + $".{Guid.NewGuid():N}.old";
        // The running exe is renamed aside first; if the next move fails, the catch puts it back
        // so the target path is never left empty.
        File.Move(target, old);
        try { File.Move(staged, target); }
        catch { File.Move(old, target); throw; } // roll back so we never leave a hole in the install
    }

    /// <summary>Remove the binary an earlier `kscript update` moved aside. Call on startup.</summary>
    public static void CleanupPreviousBinary() => CleanupPreviousBinary(Environment.ProcessPath, OperatingSystem.IsWindows());

    internal static void CleanupPreviousBinary(string? path, bool windows)
    {
        // Only the Windows replace path leaves .old files behind.
        if (!windows) return;
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (dir is null) return;
            // The pattern matches both kscript.exe.old and kscript.exe.<guid>.old. A null path
            // gives a null directory and returns above.
            foreach (var stale in Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".*old"))
                TryDelete(stale);
        }
        catch (Exception)
        {
            // Best-effort startup cleanup: an unreadable/locked .old is just left for the next run.
        }
    }

    internal static void TryDelete(string path)
    {
        // Every exception is swallowed; a locked file is simply left in place.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception)
        {
            // Best-effort deletion: ignore a temp file that's still locked rather than fail the run.
        }
    }
}
