using KScript.Runtime;

namespace KScript;

/// <summary>
/// The CLI entry point.
/// </summary>
class Program
{
    /// <summary>
    /// NoInlining keeps the analysis types out of Main's compilation, so they load only when this
    /// method runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void InstallStrictChecker()
        => Language.Analysis.StrictChecker.Install();

    /// <summary>
    /// Same reason: the update code loads only when this method is called.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int? SwitchVersion(string[] args)
        => Updates.VersionSwitch.Run(args, Console.Error);

    // The last resort for a failure nothing upstream classified. Registered in Main rather than in
    // ErrorReport.Install, because installing a BCL handler is this host's statement, not the
    // library's.
    internal static void ReportUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        // Non-Exception throwables are not reported.
        if (e.ExceptionObject is Exception exception)
            ErrorReport.Write(Console.Error, exception);
    }

    static int Main(string[] args)
    {
        WorkingFolder.Remember();
        AppDomain.CurrentDomain.UnhandledException += ReportUnhandled;
        var commandLine = new CommandLine();
        // A compiled app skips version switching and the strict checker entirely.
        if (CompiledApp.IsCompiled)
            return commandLine.RunCompiledSafely(CompiledApp.FindManifest(), args);
        // A non-null result means the switch handled the command, and it becomes the exit code.
        if (SwitchVersion(args) is { } handledVersionSwitch) return handledVersionSwitch;
        InstallStrictChecker();
        return commandLine.Run(args);
    }
}
