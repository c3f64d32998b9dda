/*
 * Lists the argument shapes a live directive accepts.
 */
namespace KScript.Pages;

public enum LiveDirectiveArgument
{
    Text,
    OptionalText,
    Flag,
    Statements,
    OptionalExpression
}
