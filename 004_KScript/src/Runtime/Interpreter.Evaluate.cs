using KScript.Syntax;

namespace KScript.Runtime;

public sealed partial class Interpreter
{
    /// <summary>The value of an expression in a scope.</summary>
    internal object Evaluate(ExprNode node, Scope scope, EvalContext ctx) => EvaluateCore(node, scope, ctx);
}
