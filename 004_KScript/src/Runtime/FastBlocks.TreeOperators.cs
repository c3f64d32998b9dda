/*
 * Lowers script condition and arithmetic nodes into expression trees that run a typed double path
 * when both operands are numbers, and fall back to a boxed slow call otherwise. TreeTruthy and
 * Arithmetic append statements to the shared code list and return the expression or temp that
 * holds the result. BothNumbers decides at build time whether the fast path is known, impossible
 * or needs a runtime test. Each slow call is wrapped in t.Leaving() and t.Called().
 */
namespace KScript.Runtime;

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using KScript.Syntax;

internal sealed partial class FastBlocks
{
    private Expression TreeTruthy(ExprNode node, EvalContext ctx, Lex lex, Tree t, List<Expression> code)
    {
        // Binary or member nodes that MayBeCompound skip every shortcut below and go through the
        // general TreeExpr plus IsTruthy path.
        if (!(node is BinaryNode or MemberNode && Interpreter.MayBeCompound(node)))
        {
            switch (node)
            {
                case UnaryNode { Operator: "not" } not_:
                    return Expression.Not(TreeTruthy(not_.Operand, ctx, lex, t, code));
                case BinaryNode { Operator: "and" or "or" } logic:
                {
                    var holder = t.Temp(typeof(bool));
                    code.Add(Expression.Assign(holder, TreeTruthy(logic.Left, ctx, lex, t, code)));
                    // The right operand's statements go into their own list so they run only
                    // inside the IfThen, which gives short-circuiting: for "and" only when the
                    // left side is true, for "or" only when it is false.
                    var doMaybe = new List<Expression>();
                    var maybe = TreeTruthy(logic.Right, ctx, lex, t, doMaybe);
                    doMaybe.Add(Expression.Assign(holder, maybe));
                    code.Add(Expression.IfThen(logic.Operator == "and" ? holder : Expression.Not(holder), Expression.Block(typeof(void), doMaybe)));
                    return holder;
                }
                case BinaryNode { Operator: "<=" or ">=" or "==" or "!=" or "<" or ">" } cmp when Comparable(cmp):
                {
                    var a = TreeExpr(cmp.Left, ctx, lex, t, code);
                    var b = TreeExpr(cmp.Right, ctx, lex, t, code);
                    var slow = Expression.Call(TruthyMethod, SlowBinary(cmp, a, b, ctx));
                    var both = BothNumbers(a, b);
                    // A constant false means an operand is known not to be a number, so only the
                    // slow call is emitted.
                    if (both is ConstantExpression { Value: bool head } && !head)
                    {
                        var witness = t.Temp(typeof(bool));
                        code.Add(t.Leaving());
                        code.Add(Expression.Assign(witness, slow));
                        code.Add(t.Called());
                        return witness;
                    }
                    // Compared reads a.N and b.N, which is only valid once both are numbers, so it
                    // is guarded below unless BothNumbers returned null.
                    var matched = Compared(cmp.Operator, a.N, b.N);
                    if (both is null)
                        return matched;
                    var result = t.Temp(typeof(bool));
                    code.Add(Expression.IfThenElse(both, Expression.Assign(result, matched), Expression.Block(typeof(void), t.Leaving(), Expression.Assign(result, slow), t.Called())));
                    return result;
                }
            }
        }

        return IsTruthy(TreeExpr(node, ctx, lex, t, code), code, t);
    }

    /// <summary>
    /// Equality against a CommandCallNode with no argument list always takes the general path
    /// instead of the numeric shortcut.
    /// </summary>
    private static bool Comparable(BinaryNode bin) => bin.Operator switch
    {
        "==" or "!=" => !(bin.Left is CommandCallNode { ArgumentList: null } || bin.Right is CommandCallNode { ArgumentList: null }),
        _ => true,
    };

    private Expression SlowBinary(BinaryNode bin, Val a, Val b, EvalContext ctx) => Expression.Call(Expression.Constant(this), BinaryAtMethod, ColdBoxed(a), ColdBoxed(b), SiteOf(new Site { Node = bin, Ctx = ctx }));

    /// <summary>
    /// Returns null when both operands are known numbers, constant false when either is known not
    /// to be, and otherwise a runtime NumberTest for whichever flags are neither true nor false, or
    /// both tests joined with AndAlso.
    /// </summary>
    private static Expression BothNumbers(Val a, Val b) => (a.IsNumber, b.IsNumber) switch
    {
        (false, _) or (_, false) => Expression.Constant(false),
        (true, true) => null,
        (true, _) => b.NumberTest,
        (_, true) => a.NumberTest,
        _ => Expression.AndAlso(a.NumberTest, b.NumberTest),
    };

    /// <summary>
    /// The ordering ops treat NaN as below every other number. For x = NaN and y = 1, "&lt;" yields
    /// false from LessThan, then true from NaN != NaN and 1 == 1. "==" and "!=" keep plain IEEE
    /// behaviour, so NaN == NaN is false.
    /// </summary>
    private static Expression Compared(string op, Expression x, Expression y) => op switch
    {
        "<" => Expression.OrElse(Expression.LessThan(x, y), Expression.AndAlso(Expression.NotEqual(x, x), Expression.Equal(y, y))),
        "<=" => Expression.OrElse(Expression.LessThanOrEqual(x, y), Expression.NotEqual(x, x)),
        ">" => Expression.OrElse(Expression.GreaterThan(x, y), Expression.AndAlso(Expression.NotEqual(y, y), Expression.Equal(x, x))),
        ">=" => Expression.OrElse(Expression.GreaterThanOrEqual(x, y), Expression.NotEqual(y, y)),
        "==" => Expression.Equal(x, y),
        _ => Expression.NotEqual(x, y),
    };

    private static Val Arithmetic(string op, Val a, Val b, Func<Expression> slow, List<Expression> code, Tree t)
    {
        var slot = t.Temp(typeof(object));
        var wide = t.Temp(typeof(double));
        // Only these seven operators have a fast path; any other operator gets constant false and
        // goes straight to the slow label.
        var both = op is "+" or "-" or "*" or "/" or "%" or "~/" or "%%" ? BothNumbers(a, b) : Expression.Constant(false);
        var takeSlowly = Expression.Label("slowly");
        var finished = Expression.Label("worked");
        if (both is not ConstantExpression)
        {
            if (both is not null)
                code.Add(Expression.IfThen(Expression.Not(both), Expression.Goto(takeSlowly)));
            var x = a.N;
            var y = b.N;
            var zero = Expression.Constant(0d);
            switch (op)
            {
                case "+":
                case "-":
                case "*":
                    code.Add(Expression.Assign(wide, op == "+" ? Expression.Add(x, y) : op == "-" ? Expression.Subtract(x, y) : Expression.Multiply(x, y)));
                    // If the result's magnitude reaches WholeNumbers.SafeLimit, the slow path
                    // recomputes it.
                    code.Add(Expression.IfThen(Expression.GreaterThanOrEqual(Expression.Call(AbsMethod, wide), Expression.Constant(WholeNumbers.SafeLimit)), Expression.Goto(takeSlowly)));
                    break;
                case "/":
                    // Division by zero is never computed here; it jumps to the slow call.
                    code.Add(Expression.IfThen(Expression.Equal(y, zero), Expression.Goto(takeSlowly)));
                    code.Add(Expression.Assign(wide, Expression.Divide(x, y)));
                    break;
                case "%":
                    code.Add(Expression.IfThen(Expression.Equal(y, zero), Expression.Goto(takeSlowly)));
                    code.Add(Expression.Assign(wide, Expression.Modulo(x, y)));
                    break;
                case "%%":
                    code.Add(Expression.IfThen(Expression.Equal(y, zero), Expression.Goto(takeSlowly)));
                    code.Add(Expression.Assign(wide, Expression.Modulo(x, y)));
                    // This turns the truncating remainder into a floor modulo with the divisor's
                    // sign. For -7 %% 3 the remainder is -1, which is nonzero and negative while 3
                    // is not, so 3 is added to give 2.
                    code.Add(Expression.IfThen(Expression.AndAlso(Expression.NotEqual(wide, zero), Expression.NotEqual(Expression.LessThan(wide, zero), Expression.LessThan(y, zero))), Expression.Assign(wide, Expression.Add(wide, y))));
                    break;
                default:
                    code.Add(Expression.IfThen(Expression.Equal(y, zero), Expression.Goto(takeSlowly)));
                    // The result is floored, so -7 ~/ 2 gives floor(-3.5) = -4.
                    code.Add(Expression.Assign(wide, Expression.Call(FloorMethod, Expression.Divide(x, y))));
                    break;
            }

            code.Add(Expression.Assign(slot, NumberTag));
            code.Add(Expression.Goto(finished));
        }

        // Reached by any goto from a failed guard, or by falling through when no fast path was
        // built. Unboxed then fills wide from the slow result, so slot and wide are both set at
        // the finished label.
        code.Add(Expression.Label(takeSlowly));
        code.Add(t.Leaving());
        code.Add(Expression.Assign(slot, slow()));
        code.Add(t.Called());
        code.Add(Unboxed(slot, wide));
        code.Add(Expression.Label(finished));
        return Val.Dual(slot, wide);
    }
}
