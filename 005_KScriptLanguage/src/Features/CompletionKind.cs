namespace KScript.Language.Features;

/// <summary>
/// What a completion item is, for icon and filtering.
/// </summary>
public enum CompletionKind
{
    /// <summary>
    /// Values count from zero in order, so reordering changes later members' numbers.
    /// </summary>
    Element,
    Attribute,
    Value,
    Variable,
    Parameter,
    Constant,
    Function,
    Command,
    Method,
    Field,
    Keyword,
    File,
    Snippet,
    Folder,
    Module
}
