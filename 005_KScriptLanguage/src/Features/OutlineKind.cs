namespace KScript.Language.Features;

/// <summary>
/// What an outline symbol is, for icon and grouping.
/// </summary>
public enum OutlineKind
{
    /// <summary>
    /// Function is the zero value and therefore default(OutlineKind).
    /// </summary>
    Function,
    Variable,
    Constant,
    Module,
    Element
}
