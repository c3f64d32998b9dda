namespace KScript.Updates;

/// <summary>Which setting picked the KScript version a command runs on.</summary>
internal enum VersionSource
{
    /// <summary>Nothing asked for one, so the installed kscript runs.</summary>
    Installed,
    /// <summary>KSCRIPT_USE.</summary>
    Variable,
    /// <summary>The "kscript" setting of the nearest kscript.json.</summary>
    Project,
    /// <summary>This computer's default, from kscript version use.</summary>
    Default,
}
