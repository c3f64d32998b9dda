/*
 * Shared enums for diagnostic severity, file changes, literal kinds and token kinds.
 */
namespace KScript.Syntax;

public enum DiagnosticSeverity
{
    /// <summary>
    /// Values run from 1 to 4, so the default of zero is not a named severity.
    /// </summary>
    Error = 1,
    Warning = 2,
    Information = 3,
    Hint = 4
}

public enum FileChangeKind
{
    Create,
    Edit,
    Rename
}

public enum LiteralKind
{
    Number,
    String,
    Bool,
    Null,
    Regex,
    Email,
    Uuid,
    Url,
    Duration,
    SlashPath,
    FilePath,
    /// <summary>
    /// Boolean and Text alias Bool and String, while the members from 100 up stand apart from the
    /// main sequence.
    /// </summary>
    Boolean = Bool,
    Bytes = 100,
    Days = 101,
    Flag = 102,
    Hours = 103,
    Minutes = 104,
    Months = 105,
    Percent = 106,
    Text = String,
    Weeks = 107,
}

public enum TokenKind
{
    /// <summary>
    /// EndOfInput is zero, the default value of a TokenKind.
    /// </summary>
    EndOfInput,
    Error,
    Number,
    String,
    Variable,
    Command,
    Identifier,
    Punctuation,
    Regex,
    Email,
    Uuid,
    Url,
    Duration,
    SlashPath,
    FilePath
}
