namespace KScript.Language.Formatting;

/// <summary>How line endings are written.</summary>
public enum EndOfLine
{
    /// <summary>
    /// Auto is the zero value, so an unset EndOfLine selects it.
    /// </summary>
    Auto,
    Lf,
    CrLf
}
