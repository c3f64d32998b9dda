namespace KScript.Updates;

/// <summary>The version wanted, which setting picked it, and where that setting is kept.</summary>
internal sealed record WantedVersion(string? Version, VersionSource Source, string? From = null)
{
    /// <summary>
    /// Any source other than these three means nothing chose a version, so the installed kscript
    /// runs.
    /// </summary>
    public string Describe() => Source switch
    {
        VersionSource.Variable => "the KSCRIPT_USE environment variable",
        VersionSource.Project => $"\"kscript\": \"{Version}\" in {From}",
        VersionSource.Default => $"this computer's default (kscript version use {Version})",
        _ => "the installed kscript"
    };
}
