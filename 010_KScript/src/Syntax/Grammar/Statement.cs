namespace KScript.Syntax.Grammar;

/// <summary>What follows a statement's head.</summary>
public enum StatementFollows { Nothing, PostfixCondition, AndWhen, OrWhenever, Other, Value, Condition }

/// <summary>One statement the language has. <see cref="Follows"/> is what comes after its head:
/// nothing, an expression as a postfix condition, or one with <c>and when</c>/<c>or whenever</c>.</summary>
public sealed record Statement(string Word, StatementKind Kind)
{
    public string ContinuesAfter { get; init; }
    public StatementFollows Follows { get; init; }
    /// <summary>
    /// True for PostfixCondition, AndWhen and OrWhenever alike.
    /// </summary>
    public bool ExpressionFollows => Follows != StatementFollows.Nothing;
    public bool DeclaresType { get; init; }

    public string Snippet { get; init; }
    public string Help { get; init; }

    /// <summary>How the statement is written in the code form.</summary>
    public string CodeForm { get; init; }
}

/// <summary>How a model validates a member of a type.</summary>
public enum ModelSettingForm { Present, Inline, Rules, Text, Flag, List }

/// <summary>One model validation setting and its form.</summary>
/// <param name="Inherited">True when the setting comes from the model it extends rather than
/// the one being written.</param>
public sealed record ModelSetting(string Name, ModelSettingForm Form, bool Inherited = false);
