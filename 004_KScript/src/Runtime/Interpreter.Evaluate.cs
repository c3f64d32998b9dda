using KScript.Syntax;

namespace KScript.Runtime;

public sealed partial class Interpreter
{
    /// <summary>The value of an expression in a scope.</summary>
    internal object Evaluate(ExprNode node, Scope scope, EvalContext ctx) => EvaluateCore(node, scope, ctx);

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
                case MemberNode member:
                {
                    var container = Values.Unwrap(Evaluate(member.Target, scope, ctx));
                    if (container is not Dictionary<string, object?> map)
                        throw Fail(member, ctx, $"Only map fields can be set, but {ReadSourceOf(member.Target, ctx)} is {Values.Describe(container)}.", "Type");
                    GuardPrivate(map, member.Name, false, scope, member, ctx);
                    if (op != "=") value = Combine(map.TryGetValue(member.Name, out var had) ? had : null, op, value, node, ctx);
                    SetKey(map, member.Name, value, member, ctx);
                    return;
                }
                case IndexNode index:
                {
                    var container = Values.Unwrap(Evaluate(index.Target, scope, ctx));
                    var key = Values.Unwrap(Evaluate(index.Index, scope, ctx));
                    switch (container)
                    {
                        case List<object?> list:
                        {
                            var at = Values.ToInt(key, "A list index");
                            // A negative index counts from the end; one past the end appends.
                            if (at < 0) at += list.Count;
                            if (at == list.Count && op == "=") { list.Add(value); return; }
                            if (at < 0 || at >= list.Count)
                                throw Fail(index, ctx, $"Index {Values.ToStr(key)} is outside the list (it has {list.Count} items).", "Index");
                            list[at] = op == "=" ? value : Combine(list[at], op, value, node, ctx);
                            return;
                        }
                        case Dictionary<string, object?> map:
                        {
                            var field = Values.ToStr(key);
                            GuardPrivate(map, field, false, scope, index, ctx);
                            if (op != "=") value = Combine(map.TryGetValue(field, out var had) ? had : null, op, value, node, ctx);
                            SetKey(map, field, value, index, ctx);
                            return;
                        }
                        default:
                            throw Fail(index, ctx, $"Only list items and map keys can be set, but {ReadSourceOf(index.Target, ctx)} is {Values.Describe(container)}.", "Type");
                    }
                }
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
