using KScript.Syntax;

namespace KScript.Runtime;

public sealed partial class Interpreter
{
    /// <summary>
    /// The value of an expression in a scope. An error that has no place yet is placed at the innermost node it came
    /// out of (at the argument it names, for a call), and a host's failure as the script error it stands for, as the
    /// compiled blocks place theirs.
    /// </summary>
    internal object Evaluate(ExprNode node, Scope scope, EvalContext ctx)
    {
        try { return EvaluateCore(node, scope, ctx); }
        catch (KScriptException e) when (!e.Offset.HasValue && !e.HasLocation) { throw e.Stamp(node, ctx); }
        catch (Exception e) when (e is not (KScriptException or ControlSignal) && Wrap(e) is { } wrapped) { throw wrapped.Stamp(node, ctx); }
    }

    /// <summary>
    /// Writes an evaluated value where an assignment points: a variable (declared here when
    /// <paramref name="declare"/> is set or the name is new), a map's or record's field, or a list
    /// item or map key. A compound operator (+=, ??=...) combines with what is there first.
    /// </summary>
    internal void AssignValue(AssignmentNode node, object? value, Scope scope, EvalContext ctx, bool declare)
    {
        var op = node.Operator ?? "=";
        try
        {
            switch (node.Target)
            {
                // A field, list item or map key is set as a compiled region sets it.
                case MemberNode member:
                    (ctx.Module.Fast ??= new FastBlocks(this, ctx.Module)).SetMember(node, member, Values.Unwrap(Evaluate(member.Target, scope, ctx)), value!, scope, ctx);
                    return;
                case IndexNode index:
                    (ctx.Module.Fast ??= new FastBlocks(this, ctx.Module)).SetIndex(node, index, Values.Unwrap(Evaluate(index.Target, scope, ctx)),
                        Evaluate(index.Index, scope, ctx), value!, scope, ctx, null!);
                    return;
                default:
                {
                    var name = node.Name;
                    if (declare || (op == "=" && !scope.Has(name)))
                    {
                        scope.Declare(name, KeepDeclaredType(name, value, scope, ctx.Module));
                        return;
                    }
                    if (op != "=")
                    {
                        scope.TryGet(name, out var current);
                        if (!scope.Has(name))
                            throw Fail(node, ctx, $"${name} is not set yet, so {op} has nothing to work on. Give it a value first: ${name} = ...", "Name");
                        value = Combine(current, op, value, node, ctx);
                    }
                    scope.Assign(name, KeepDeclaredType(name, value, scope, ctx.Module));
                    return;
                }
            }
        }
        catch (KScriptException e) when (!e.Offset.HasValue && !e.HasLocation)
        {
            throw e.Stamp(node, ctx);
        }
    }
}
