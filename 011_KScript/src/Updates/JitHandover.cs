using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using KScript.Output;
using KScript.Projects;

namespace KScript.Updates;

/// <summary>What a handover to the JIT runtime runs: a script, or a site being served.</summary>
public enum JitWork { Script, Serve }

/// <summary>
/// This version's JIT runtime: the folder it's kept in (null when this kscript already runs on the
/// JIT, so there's nothing to hand over to), the version and platform it's for, and where releases
/// come from.
/// </summary>
internal sealed record JitRuntime(string? Folder, string Version, string? RuntimeId, UpdateEnvironment Environment)
{
    public string? Binary => Folder is null ? null : Path.Combine(Folder, Environment.Windows ? "kscript.exe" : "kscript");
    public bool Downloaded => Binary is { } binary && File.Exists(binary);
}

/// <summary>
/// Hands kscript serve and kscript --jit over to the JIT runtime of the same version, downloading it
/// from the release the first time. The installed release kscript is compiled ahead of time; the
/// runtime makes busy loops and routes faster.
/// </summary>
public static class JitHandover
{
    public const string Variable = "KSCRIPT_JIT";

    /// <summary>The exit code of the run on the JIT runtime; null when this process does the work itself.</summary>
    public static int? Run(JitWork work, bool? flag, string folder, string[]? args, TextWriter error)
    {
        // A kscript running on the JIT (a .NET build, or the runtime itself) has nowhere to hand over to.
        if (RuntimeFeature.IsDynamicCodeCompiled) return null;
        var env = new UpdateEnvironment();
        var jit = env.Jit;
        if (jit.Folder is null || jit.RuntimeId is null || !Wanted(work, flag, folder, env)) return null;
        try
        {
            if (!jit.Downloaded) Download(jit, new CliOutput(error).Info).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is ReleaseException or HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Without the runtime the work still runs, only slower.
            new CliOutput(error).Warn("The JIT runtime couldn't be downloaded, so this runs on the installed kscript: " + ex.Message);
            return null;
        }
        return env.Launch(jit.Binary!, args ?? [], jit.Version);
    }

    /// <summary>--jit or --no-jit, then KSCRIPT_JIT, then the project's "jit"; serve hands over by default, a script doesn't.</summary>
    static bool Wanted(JitWork work, bool? flag, string folder, UpdateEnvironment env)
    {
        if (flag is { } given) return given;
        var variable = env.Variable(Variable);
        if (variable is "1" or "true") return true;
        if (variable is "0" or "false") return false;
        try
        {
            if (ProjectConfig.FindAndLoad(folder)?.Jit is { } project) return project;
        }
        catch (ProjectConfigException)
        {
            // The command itself reports a broken kscript.json.
        }
        return work == JitWork.Serve;
    }

    /// <summary>One line on the JIT runtime, for kscript version.</summary>
    internal static string Describe(JitRuntime jit) =>
        jit.Folder is null ? "this kscript runs on .NET's JIT itself"
        : jit.Downloaded ? jit.Folder
        : "not downloaded yet: kscript serve and --jit download it the first time, or kscript version jit now";

    /// <summary>kscript version jit: downloads the runtime now.</summary>
    internal static int Fetch(TextWriter output, TextWriter error, JitRuntime jit)
    {
        var say = new CliOutput(output);
        if (jit.Folder is null)
        {
            say.Info("This kscript runs on .NET's JIT itself, so there is no JIT runtime to download.");
            return 0;
        }
        if (jit.RuntimeId is null)
        {
            new CliOutput(error).Error("No KScript release is built for this computer's operating system and CPU.", true);
            return 1;
        }
        if (jit.Downloaded)
        {
            say.Success($"The JIT runtime for KScript {jit.Version} is already on this computer ([{jit.Folder}]).");
            return 0;
        }
        try
        {
            Download(jit, say.Info).GetAwaiter().GetResult();
        }
        catch (ReleaseException ex)
        {
            new CliOutput(error).Error(ex.Message, true);
            return 1;
        }
        say.Success($"Downloaded the JIT runtime for KScript {jit.Version} ([{jit.Folder}]).");
        return 0;
    }

    /// <summary>Downloads and unpacks the runtime; a half-done download leaves nothing behind.</summary>
    static async Task Download(JitRuntime jit, Action<string> say)
    {
        using var releases = new Releases(jit.Environment);
        var release = await releases.TaggedAsync("v" + jit.Version);
        var asset = SelfUpdater.RuntimeAssetName(jit.RuntimeId!);
        say($"Downloading the JIT runtime ({asset})...");
        var archive = await releases.DownloadAsync(release, asset, say);
        var construction = jit.Folder + $".install-{Guid.NewGuid():N}";
        Directory.CreateDirectory(construction);
        try
        {
            using (var stream = new MemoryStream(archive))
            {
                if (asset.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ZipFile.ExtractToDirectory(stream, construction);
                else
                {
                    using var gzip = new GZipStream(stream, CompressionMode.Decompress);
                    TarFile.ExtractToDirectory(gzip, construction, overwriteFiles: true);
                }
            }
            if (Directory.Exists(jit.Folder)) Directory.Delete(jit.Folder!, recursive: true);
            Directory.Move(construction, jit.Folder!);
        }
        finally
        {
            if (Directory.Exists(construction)) Directory.Delete(construction, recursive: true);
        }
    }
}
