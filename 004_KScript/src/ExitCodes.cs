namespace KScript;

/// <summary>The codes the command line ends with, and what each one means.</summary>
public static class ExitCodes
{
    /// <summary>
    /// Each value here also appears in All below with its meaning; change both together.
    /// </summary>
    public const int Ok = 0;
    public const int Failed = 1;
    public const int Usage = 2;
    public const int ScriptError = 3;
    public const int Internal = 70;
    /// <summary>
    /// 128 plus 2, the signal number of SIGINT, which is how shells report Ctrl+C.
    /// </summary>
    public const int Interrupted = 130;

    /// <summary>Every code with its explanation, in increasing order.</summary>
    public static readonly (int Code, string Meaning)[] All =
    [
        (0, "Everything worked."),
        (1, "The command ran and found problems: checks or tests failed, or a --check found something out of date."),
        (2, "The command line or the settings are wrong: an unknown command or option, a missing file, or a kscript.json that can't be used."),
        (3, "A script stopped with an error."),
        (70, "An error inside kscript itself."),
        (130, "Stopped with Ctrl+C. (serve and watch run until they are stopped, so they end with 0.)"),
    ];
}
