/*
 * Lowers script expression nodes into System.Linq.Expressions trees for the fast-block compiler,
 * producing typed FVal results and throwing NotFast.Instance for any shape it does not lower.
 * Straight-line statements go into run.Code, while recovery paths such as out-of-range or negative
 * indexing go into run.Blocks and rejoin through labels. Facts found while lowering are recorded
 * on run.N: indexed variables, index sites, bound commands and the method count. run.N.Changed is
 * raised when one of these additions can alter earlier type plans. Power, BuiltIn and CountIsCore
 * serve FastExpr, while HasLoop, StepDue and BuildTree support the surrounding block compiler.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    /// <summary>
    /// Returns the lowered value of node and may append statements to run.Code and recovery blocks
    /// to run.Blocks as a side effect. Operands are lowered before their operators, so their
    /// statements precede the use.
    /// </summary>
    private FVal FastExpr(ExprNode node, EvalContext ctx, Lex lex, FRun run)
    {
        // Binary and member nodes that Interpreter.MayBeCompound flags are refused before any case
        // below is tried.
        if (node is BinaryNode or MemberNode && Interpreter.MayBeCompound(node))
            throw NotFast.Instance;
        switch (node)
        {
            // Only literals without a fence tag are handled here.
            case LiteralNode { FenceTag: null } literal:
                switch (literal.Kind)
                {
                    case LiteralKind.Number:
                    {
                        // The parse result is cached in node.Memo, so each literal text is parsed
                        // at most once. A big-number result is not a double and falls out to
                        // NotFast on the next line.
                        object parsed = node.Memo ??= WholeNumbers.TryParseBig(literal.Value, out var big)
                            ? big!
                            : double.Parse(literal.Value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture);
                        if (parsed is not double decimalValue) throw NotFast.Instance;
                        // A number becomes an Int constant only if it round-trips through long,
                        // stays within WholeLimit and is not negative zero. For example "3.0"
                        // gives Int 3, and "2.5" gives Num 2.5.
                        long whole = (long)decimalValue;
                        if (whole != decimalValue || Math.Abs(whole) > WholeLimit
                            || (whole == 0 && double.IsNegative(decimalValue)))
                            return FVal.Num(Expression.Constant(decimalValue));
                        return FVal.Int(Expression.Constant(whole), WholeLimit);
                    }
                    case LiteralKind.String when literal.Template is null:
                        return new FVal(FType.Obj, Expression.Constant(literal.Value, typeof(object)),
                            false, true, null, null, false, WholeLimit);
                    case LiteralKind.Boolean:
                        // The boolean is true only for the exact text "true". Any other boolean
                        // literal text is false.
                        return FVal.Flag(Expression.Constant(literal.Value == "true"));
                    case LiteralKind.Null:
                        return new FVal(FType.Obj, Expression.Constant(null, typeof(object)),
                            false, true, null, null, false, WholeLimit);
                    default:
                        throw NotFast.Instance;
                }
            case VariableNode variable:
            {
                // Inside an index, the first use of a variable marks it as indexed, flags the plan
                // as changed and retypes the variable.
                var target = Resolve(variable.Name, lex, run);
                if (run.InIndex && !target.Indexes)
                {
                    // This declaration influences type plans discovered above.
                    target.Indexes = true;
                    run.N.Changed = true;
                    Retype(target, run);
                }
                // A loop variable that is never written gets int.MaxValue as its bound. Every
                // other variable gets WholeLimit.
                return new FVal(target.Type, target.Local(run.N), false, false, target, null, false,
                    target.LoopVar && !target.Written ? int.MaxValue : WholeLimit);
            }
            case IndexNode index:
            {
                // Target, index and position are lowered in that order, so their statements run
                // before the bounds checks below.
                var sequence = FastExpr(index.Target, ctx, lex, run);
                var list = AsList(sequence, run);
                var written = Indexing(index.Index, ctx, lex, run);
                var position = Index(written, run, out var guarded, out var direct);
                // Each index site seen inside an index is added to run.N.Indexing once. Only the
                // first addition raises Changed.
                if (run.InIndex && run.N.Indexing.Add(index)) run.N.Changed = true;
                var raw = run.Temp(typeof(int));
                var item = run.Temp(typeof(object));
                var items = ItemsOf(sequence, list, run);
                var outside = Expression.Label("aside");
                var done = Expression.Label("back");
                // When the position is not known to fit an int, a value that changes under an int
                // round-trip jumps to the recovery block.
                if (!direct)
                    run.Code.Add(Expression.IfThen(Expression.NotEqual(
                        Expression.Convert(Expression.Convert(position, typeof(int)), typeof(long)), position),
                        Expression.Goto(outside)));
                // The fast path reads items[raw] directly when raw is within 0 and the array
                // length. Any other value jumps to the outside label.
                run.Code.Add(Expression.Assign(raw, Expression.Convert(position, typeof(int))));
                run.Code.Add(Expression.IfThen(Expression.LessThan(raw, Expression.Constant(0)),
                    Expression.Goto(outside)));
                run.Code.Add(Expression.IfThen(Expression.GreaterThanOrEqual(raw, Expression.ArrayLength(items)),
                    Expression.Goto(outside)));
                run.Code.Add(Expression.Assign(item, Expression.ArrayIndex(items, raw)));
                run.Code.Add(Expression.Label(done));

                var signed = run.Temp(typeof(long));
                // This recovery block is placed in run.Blocks and rejoins the fast path at the
                // done label after setting item.
                var handling = new List<Expression> { Expression.Label(outside) };
                // For guarded positions, values outside the int range take run.Fail instead of
                // being truncated.
                if (guarded) handling.Add(Expression.IfThen(Expression.OrElse(
                    Expression.GreaterThan(position, Expression.Constant((long)int.MaxValue)),
                    Expression.LessThan(position, Expression.Constant((long)int.MinValue))), run.Fail));
                handling.Add(Expression.Assign(signed, Expression.Convert(
                    Expression.Field(list, ListSize), typeof(long))));
                // A negative position counts from the end of the list. For example, -1 on a list
                // of size 3 becomes 2.
                handling.Add(Expression.IfThen(Expression.LessThan(position, Expression.Constant(0L)),
                    Expression.AddAssign(position, signed)));
                // The unsigned comparison rejects a still-negative position and one at or beyond
                // the size in a single test. Either case yields null rather than failing.
                handling.Add(Expression.IfThenElse(Expression.LessThan(
                    Expression.Convert(position, typeof(ulong)), Expression.Convert(signed, typeof(ulong))),
                    Expression.Assign(item, Expression.ArrayIndex(items, Expression.Convert(position, typeof(int)))),
                    Expression.Assign(item, Expression.Constant(null))));
                handling.Add(Expression.Goto(done));
                run.Blocks.Add(Expression.Block(typeof(void), handling));
                return new FVal(FType.Obj, item, true, false, null, index, false, WholeLimit);
            }
            case UnaryNode { Operator: "not" } negation:
                return FVal.Flag(Expression.Not(Truthy(negation.Operand, ctx, lex, run)));
            case UnaryNode { Operator: "-" } unary:
            {
                var value = FastExpr(unary.Operand, ctx, lex, run);
                if (value.Type is FType.Int)
                {
                    // A nonzero Int constant is negated at compile time. A zero operand, constant
                    // or not, reaches the run.Fail guard instead.
                    if (value.E is ConstantExpression constant && constant.Value is long whole && whole != 0)
                        return FVal.Int(Expression.Constant(-whole), WholeLimit);
                    var number = Held(value.E, run);
                    run.Code.Add(Expression.IfThen(Expression.Equal(number, Expression.Constant(0L)), run.Fail));
                    return FVal.Int(Expression.Negate(number), WholeLimit);
                }
                // Non-Int operands are converted to double, and a zero value also takes run.Fail.
                var parsed = Held(AsNumber(value, run), run);
                run.Code.Add(Expression.IfThen(Expression.Equal(parsed, Expression.Constant(0.0)), run.Fail));
                return FVal.Num(Expression.Negate(parsed));
            }
            case ConditionalNode conditional:
            {
                // The condition is lowered into the outer code. Each branch's statements are
                // collected in their own list, so only the taken branch runs.
                var condition = Truthy(conditional.Condition, ctx, lex, run);
                var outer = run.Code;
                var trueSide = new List<Expression>();
                var falseSide = new List<Expression>();
                run.Code = trueSide;
                var whenTrue = FastExpr(conditional.WhenTrue, ctx, lex, run);
                run.Code = falseSide;
                var whenFalse = FastExpr(conditional.WhenFalse, ctx, lex, run);
                FType resultType;
                // The result type is shared: matching Int, Num or Bool keep their type, a mix of
                // Int and Num widens to Num, and everything else becomes Obj.
                if (whenTrue.Type == whenFalse.Type && whenTrue.Type is FType.Int or FType.Num or FType.Bool)
                    resultType = whenTrue.Type;
                else if (whenTrue.Type is FType.Int or FType.Num && whenFalse.Type is FType.Int or FType.Num)
                    resultType = FType.Num;
                else
                    resultType = FType.Obj;
                var value = run.Temp(resultType switch
                {
                    FType.Int => typeof(long),
                    FType.Num => typeof(double),
                    FType.Bool => typeof(bool),
                    _ => typeof(object),
                });
                // run.Code is switched back to each side before Express is called, so any
                // conversion code lands in that side's block. The outer list is then restored.
                run.Code = trueSide;
                trueSide.Add(Expression.Assign(value, Express(whenTrue, resultType)));
                run.Code = falseSide;
                falseSide.Add(Expression.Assign(value, Express(whenFalse, resultType)));
                run.Code = outer;
                run.Code.Add(Expression.IfThenElse(condition,
                    Expression.Block(typeof(void), trueSide), Expression.Block(typeof(void), falseSide)));
                return new FVal(resultType, value, false, false, null, null, false, WholeLimit);
            }
            case BinaryNode { Operator: "and" or "or" }:
                return FVal.Flag(Truthy(node, ctx, lex, run));
            case BinaryNode { Operator: "<" or ">" or "<=" or ">=" or "==" or "!=" } comparison when Comparable(comparison):
                return FVal.Flag(Compare(comparison, ctx, lex, run));
            case BinaryNode { Operator: "+" or "-" or "*" or "/" or "%" or "~/" or "%%" } binary when Comparable(binary):
            {
                var left = FastExpr(binary.Left, ctx, lex, run);
                var right = FastExpr(binary.Right, ctx, lex, run);
                return Binary(binary.Operator, left, right, run);
            }
            case BinaryNode { Operator: "**" } power:
                return Power(power, FastExpr(power.Left, ctx, lex, run),
                    FastExpr(power.Right, ctx, lex, run), run);
            case CommandCallNode maximum when maximum.ArgumentList is not null
                && maximum.Name is "min" or "max" or "abs" or "floor" or "ceil":
                return BuiltIn(maximum, ctx, lex, run);
            // count() with an empty argument list lowers to the list's size field, as long as
            // CountIsCore confirms the method is the core one.
            case MethodCallNode count when count.Name == "count"
                && count.ArgumentList is not null && count.Arguments.Count == 0:
            {
                var value = FastExpr(count.Target, ctx, lex, run);
                CountIsCore(run);
                return FVal.Int(Expression.Convert(Expression.Field(AsList(value, run), ListSize),
                    typeof(long)), int.MaxValue);
            }
            default:
                throw NotFast.Instance;
        }
    }

    /// <summary>
    /// Computes the power in double through PowMethod and takes run.Fail when the magnitude reaches
    /// 2^53. Sites listed in run.N.Fractions skip the integer attempt.
    /// </summary>
    private static FVal Power(BinaryNode site, FVal left, FVal right, FRun run)
    {
        var integerPower = IntLike(left, run) && IntLike(right, run)
            && !run.N.Fractions.Contains(site);
        Expression b, e;
        if (integerPower)
        {
            b = Held(AsInt(left, run), run);
            e = Held(AsInt(right, run), run);
        }
        else
        {
            b = Held(AsNumber(left, run), run);
            e = Held(AsNumber(right, run), run);
        }
        var raw = run.Temp(typeof(double));
        run.Code.Add(Expression.Assign(raw, Expression.Call(PowMethod,
            integerPower ? Expression.Convert(b, typeof(double)) : b,
            integerPower ? Expression.Convert(e, typeof(double)) : e)));
        run.Code.Add(Expression.IfThen(Expression.GreaterThanOrEqual(
            Expression.Call(AbsMethod, raw), Expression.Constant(9_007_199_254_740_992.0)), run.Fail));
        // An integer result is kept only if the exponent is non-negative and the double converts
        // to long exactly. Otherwise the site is demoted, so 2 ** -1 = 0.5 takes run.Demote, while
        // 3 ** 4 stays Int 81.
        if (!integerPower) return FVal.Num(raw);
        var whole = run.Temp(typeof(long));
        run.Code.Add(Expression.Assign(whole, Expression.Convert(raw, typeof(long))));
        run.Code.Add(Expression.IfThen(Expression.OrElse(Expression.LessThan(e, Expression.Constant(0L)),
            Expression.NotEqual(Expression.Convert(whole, typeof(double)), raw)), run.Demote(site)));
        return FVal.Int(whole, WholeLimit);
    }

    /// <summary>
    /// Handles abs, floor and ceil with exactly one argument, and min and max with two or more. Any
    /// other form throws NotFast.
    /// </summary>
    private FVal BuiltIn(CommandCallNode command, EvalContext ctx, Lex lex, FRun run)
    {
        var name = command.Name;
        var arguments = command.Arguments;
        var unary = name is "abs" or "floor" or "ceil";
        if (unary ? arguments.Count != 1 : arguments.Count < 2) throw NotFast.Instance;
        // No named or flag forms.
        foreach (var argument in arguments)
            if (argument.Name is not null || argument.Flag || argument.Value is null
                || Interpreter.TextAsWritten(argument.Value, name) is not null)
                throw NotFast.Instance;
        // A name shadowed in any enclosing scope, as a slot or a region name, is refused, as is a
        // command not found under that exact name.
        for (var scope = lex; scope is not null; scope = scope.Parent)
            if (scope.Slots.ContainsKey(name) || scope.Region.Names.Contains(name)) throw NotFast.Instance;
        // Unary commands must come from the package named KScript.Math, and min and max from
        // CorePackage.
        if (!module.Commands.TryGetValue(name, out var definition) || definition.Name != name
            || (unary ? definition.Package?.Name != "KScript.Math" : definition.Package is not CorePackage))
            throw NotFast.Instance;
        // The resolved definition is recorded on run.N.Commands under its name.
        run.N.Commands[name] = definition;
        var values = new List<FVal>();
        foreach (var argument in arguments) values.Add(FastExpr(argument.Value!, ctx, lex, run));
        if (unary)
        {
            var value = values[0];
            // For an integer, floor and ceil return the value unchanged and abs negates it when
            // below zero. The bound is kept for Int values and is SmallLimit for other
            // integer-like values.
            if (IntLike(value, run))
            {
                var whole = Held(AsInt(value, run), run);
                if (name == "abs")
                    return FVal.Int(Expression.Condition(Expression.LessThan(whole, Expression.Constant(0L)),
                        Expression.Negate(whole), whole), value.Type == FType.Int ? value.Bound : SmallLimit);
                return FVal.Int(whole, value.Type == FType.Int ? value.Bound : SmallLimit);
            }
            var number = AsNumber(value, run);
            var method = name switch { "abs" => AbsMethod, "floor" => FloorMethod, _ => CeilingMethod };
            return new FVal(FType.Num, Expression.Call(method, number), false, false, null, null, value.Real,
                WholeLimit);
        }
        var least = name == "min";
        // When all arguments are integer-like, a running best long is kept. The result bound is
        // the largest argument bound, counting SmallLimit for non-Int values.
        if (values.All(v => IntLike(v, run)))
        {
            var best = run.Temp(typeof(long));
            var bound = 0.0;
            for (var i = 0; i < values.Count; i++)
            {
                var element = Held(AsInt(values[i], run), run);
                bound = Math.Max(bound, values[i].Type == FType.Int ? values[i].Bound : SmallLimit);
                if (i == 0) run.Code.Add(Expression.Assign(best, element));
                else run.Code.Add(Expression.IfThen(least
                    ? Expression.LessThan(element, best) : Expression.GreaterThan(element, best),
                    Expression.Assign(best, element)));
            }
            return FVal.Int(best, bound);
        }
        var chosen = run.Temp(typeof(double));
        var same = true;
        for (var i = 0; i < values.Count; i++)
        {
            var element = Held(AsNumber(values[i], run), run);
            if (i == 0) run.Code.Add(Expression.Assign(chosen, element));
            else run.Code.Add(Expression.IfThen(Expression.Not(Compared(least ? "<=" : ">=",
                    chosen, element, same, values[i].Real)),
                Expression.Assign(chosen, element)));
            same &= values[i].Real;
        }
        return new FVal(FType.Num, chosen, false, false, null, null, same, WholeLimit);
    }

    /// <summary>
    /// Lowering count stays allowed only while list:count is the core method and no any:count or
    /// array-suffixed count method exists. The current method count is recorded on run.N.Methods.
    /// </summary>
    private void CountIsCore(FRun run)
    {
        if (!module.Methods.TryGetValue("list:count", out var method) || method.Package is not CorePackage)
            throw NotFast.Instance;
        foreach (var key in module.Methods.Keys)
            if (key is "any:count" || key.EndsWith("[]:count", StringComparison.Ordinal)) throw NotFast.Instance;
        run.N.Methods = module.Methods.Count;
    }

    /// <summary>
    /// Searches recursively through child elements and is true if any for or while element appears
    /// at any depth.
    /// </summary>
    private static bool HasLoop(IReadOnlyList<MarkupNode> nodes) =>
        nodes.OfType<MarkupElement>().Any(e => e.Name is "for" or "while" || HasLoop(e.Children));

    /// <summary>
    /// Adds counted to the interpreter's step total and calls StepCheck once the total reaches
    /// stepStop. It returns the steps still left before the next check.
    /// </summary>
    private static long StepDue(Interpreter it, long counted)
    {
        it.steps += counted;
        if (it.steps >= it.stepStop) it.StepCheck();
        return it.stepStop - it.steps;
    }

    /// <summary>
    /// Builds a compiled delegate over a region whose prologue loads the slots and scope fields
    /// from the env argument. It returns null when RegionMethod produces no body.
    /// </summary>
    private Func<Env, ControlSignal>? BuildTree(IReadOnlyList<MarkupNode> nodes)
    {
        var env = Expression.Parameter(typeof(Env), "env");
        var body = RegionMethod(nodes, t => t.Env = env,
            t => [Expression.Assign(t.Slots, Expression.Field(t.Env, SlotsField)),
                Expression.Assign(t.InScope, Expression.Field(t.Env, EnvScopeField))]);
        return body is null ? null : Expression.Lambda<Func<Env, ControlSignal>>(body, env).Compile();
    }
}
