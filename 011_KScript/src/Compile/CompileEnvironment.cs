using KScript.Updates;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace KScript.Compile;

/// <summary>
/// Everything a compile needs from outside itself: what this kscript is, how to reach the release feed, and
/// where downloaded runtimes are cached.
/// </summary>
internal sealed class CompileEnvironment
{
    /// <summary>
    /// The installed binary this process runs as when <paramref name="managed"/> is set; null otherwise.
    /// </summary>
    internal static string? CurrentBundle(bool managed)
    {
        // Unmanaged runs have no installed binary to report.
        if (!managed)
        {
            return null;
        }

        // The path is resolved from the assembly location and the process path.
        var path = SelfUpdater.InstalledBinaryPath(SelfUpdater.AssemblyLocation(), Environment.ProcessPath);
        return path;
    }

    /// <summary>
    /// Example: &lt;LocalApplicationData&gt;\kscript\runtimes on Windows, and ~/.kscript/runtimes
    /// elsewhere.
    /// </summary>
    internal static string DefaultCache()
        => OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "kscript", "runtimes")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kscript", "runtimes");

    /// <summary>
    /// Ad-hoc signs the app with codesign, returning null on success and the failure otherwise.
    /// </summary>
    internal static string? RunCodesign(string app) => RunCodesign(app, "codesign");

    /// <summary>
    /// Runs the given signing tool with codesign's ad-hoc arguments; null on success, else its error output
    /// or the reason it could not start.
    /// </summary>
    internal static string? RunCodesign(string app, string tool)
    {
        try
        {
            // "-" is codesign's ad-hoc identity, --force replaces an existing signature, and
            // --deep signs nested code too. ArgumentList passes each item as one argument, so an
            // app path with spaces needs no quoting.
            var process = Process.Start(new ProcessStartInfo(tool)
            {
                ArgumentList = { "--force", "--deep", "--sign", "-", app },
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            })!;
            try
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                output.Wait();
                // A non-zero exit returns the tool's trimmed error output as the failure.
                return process.ExitCode == 0 ? null : error.Trim();
            }
            finally
            {
                // The process is disposed whether the wait succeeds or throws.
                process?.Dispose();
            }
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            return exception.Message;
        }
    }

    /// <summary>This kscript's version, which fetched runtimes match.</summary>
    public string Version { get; set; } = SelfUpdater.CurrentVersion;

    /// <summary>The repository runtimes are fetched from (KSCRIPT_REPO overrides).</summary>
    public string Repository { get; set; } = Environment.GetEnvironmentVariable("KSCRIPT_REPO") ?? "jallenix/kscript";

    /// <summary>The runtime identifier of the platform this kscript runs on.</summary>
    public string HostRuntime { get; set; } = SelfUpdater.RuntimeId();

    /// <summary>This kscript's installed binary when dynamic code is supported, else null.</summary>
    public string? CurrentBinary { get; set; } = CurrentBundle(RuntimeFeature.IsDynamicCodeSupported);

    /// <summary>Where downloaded runtimes are cached.</summary>
    public string RuntimeCache { get; set; } = DefaultCache();

    /// <summary>The HTTP handler used to reach the release feed.</summary>
    public HttpMessageHandler Handler { get; set; } = new HttpClientHandler();

    /// <summary>
    /// True when this kscript runs from an assembly file on disk.
    /// </summary>
    public bool DevelopmentBuild { get; set; } = !string.IsNullOrEmpty(SelfUpdater.AssemblyLocation());

    /// <summary>
    /// Ad-hoc signs an app bundle: codesign on macOS, null elsewhere.
    /// </summary>
    public Func<string, string?>? Codesign { get; set; } = OperatingSystem.IsMacOS() ? RunCodesign : null;
}
