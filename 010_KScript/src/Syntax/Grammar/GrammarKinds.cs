/*
 * Categories that group operators and statements in the grammar.
 */
namespace KScript.Syntax.Grammar;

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

public enum StatementKind
{
    Flow,
    Continuation,
    Declaration,
    Value
}
