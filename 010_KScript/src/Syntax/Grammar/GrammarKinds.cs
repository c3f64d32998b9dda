namespace KScript.Syntax.Grammar;

public enum ModelSettingForm
{
    Text,
    Flag,
    List
}

/// <summary>
/// OperatorTable groups operators by these kinds, and Joined never returns a Punctuation operator.
/// </summary>
public enum OperatorKind
{
    Arithmetic,
    Comparison,
    Equality,
    Logic,
    Assignment,
    Other,
    Punctuation
}

public enum StatementFollows
{
    Other,
    Value,
    Condition
}

public enum StatementKind
{
    Flow,
    Continuation,
    Declaration,
    Value
}
