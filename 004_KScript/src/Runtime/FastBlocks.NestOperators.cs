/*
 * Turns the conditions, relations and arithmetic of a script into expression trees, appending any
 * statements they need to run.Code and returning the expression or temp that holds the result.
 * Truthy and Compare handle branch conditions; Binary sends whole operands to WholeArithmetic and
 * all others, and every division, to Arithmetic. A case that cannot be lowered at build time
 * throws NotFast.Instance. A case that can only be judged once values are known emits run.Fail, so
 * the interpreter takes over. A returned temp holds its value only after the statements added
 * before it to run.Code have run, so callers must keep that order.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using KScript.Syntax;

namespace KScript.Runtime;

// Native execution for a block's run loop. Lowers a statement block into a set
// of expression trees that the CLR compiles to native code.
internal sealed partial class FastBlocks
{
    // Branch on the condition a loop or if tests.
    private static Expression TruthyOf(FVal v, FRun run)
    {
        // Typed values are decided statically. A list, or a constant of some other kind, is
        // refused with NotFast rather than tested at run time.
        switch (v.Type)
        {
            case FType.Bool:
                return v.E;

            // A whole number is truthy exactly when it is not zero.
            case FType.Int:
                return Expression.NotEqual(v.E, Expression.Constant(0L));

            case FType.Num:
                return NumberTruthy(Held(v.E, run));

            case FType.List:
                throw NotFast.Instance;
        }

        // A known null is falsy with no code at all. A non-null constant that has none of the
        // types above is left to the interpreter.
        if (v.IsNull) return Expression.Constant(false);
        if (v.Const) throw NotFast.Instance;

        // For a value whose type is only known at run time, the emitted test checks, in order, for
        // a boxed bool, then null, then a boxed double. Any other runtime type hits run.Fail.
        Expression held      = Held(v.E, run);
        var result           = run.Temp(typeof(bool));
        var number           = run.Temp(typeof(double));
        run.Code.Add(Expression.IfThenElse(
            Expression.TypeIs(held, typeof(bool)),
            Expression.Assign(result, BoxedFlag(held)),
            Expression.IfThenElse(
                Expression.ReferenceEqual(held, Expression.Constant(null)),
                Expression.Assign(result, Expression.Constant(false)),
                Expression.IfThenElse(
                    Expression.TypeIs(held, typeof(double)),
                    Expression.Block(typeof(void),
                        Expression.Assign(number, BoxedNumber(held)),
                        Expression.Assign(result, NumberTruthy(number))),
                    run.Fail))));
        return result;
    }

    // Branch on the condition a loop or if tests. The left operand of a
    // short-circuit operator is evaluated exactly once here, then the right is
    // lifted inside the native branch that can need it, not into the run loop.
    private Expression Truthy(ExprNode node, EvalContext ctx, Lex lex, FRun run)
    {
        // Nodes that Interpreter.MayBeCompound flags skip the special forms below and are
        // evaluated as a full value first.
        if ((node is BinaryNode || node is MemberNode) && Interpreter.MayBeCompound(node))
            return TruthyOf(FastExpr(node, ctx, lex, run), run);

        switch (node)
        {
            case UnaryNode unary when unary.Operator == "not":
                return Expression.Not(Truthy(unary.Operand, ctx, lex, run));
            case BinaryNode { Operator: "and" or "or" } binary:
                // The left operand's truth goes into the temp a, which also ends up holding the
                // right operand's truth when the right is evaluated.
                var a = run.Temp(typeof(bool));
                run.Code.Add(Expression.Assign(a, Truthy(binary.Left, ctx, lex, run)));
                // run.Code is swapped for a fresh list so that every statement the right operand
                // emits lands in rightBranch. Without the swap those statements would run even
                // when the left side already decides the result.
                var save = run.Code;
                run.Code = new List<Expression>();
                var rightCode = Truthy(binary.Right, ctx, lex, run);
                run.Code.Add(Expression.Assign(a, rightCode));
                var rightBranch = Expression.Block(typeof(void), run.Code);
                run.Code = save;
                // For "and" the right side runs only when a is true; for "or" only when a is
                // false. For example, with "x and y" and x false, a stays false and y is never
                // evaluated.
                run.Code.Add(Expression.IfThen(binary.Operator == "and" ? a : Expression.Not(a), rightBranch));
                return a;
            // A relation yields its boolean directly, without a boxed value.
            case BinaryNode { Operator: "<" or ">" or "<=" or ">=" or "==" or "!=" } compare
                when Comparable(compare):
                return Compare(compare, ctx, lex, run);
        }

        // Every other condition is evaluated as a value and then tested by TruthyOf.
        return TruthyOf(FastExpr(node, ctx, lex, run), run);
    }

    // Marks the variable behind a value as holding something other than a
    // number, and retypes it.
    private static void NotNumber(FVal v, FRun run)
    {
        // The flag is set at most once, so Retype runs only on the first marking of a variable.
        if (v.Var is not null && !v.Var.NotNumber)
        {
            v.Var.NotNumber = true; Retype(v.Var, run);
        }
    }

    // A relation between two values. Equality against null or a boolean is
    // decided by kind; everything else is compared as numbers.
    private Expression Compare(BinaryNode compare, EvalContext ctx, Lex lex, FRun run)
    {
        FVal left  = FastExpr(compare.Left, ctx, lex, run);
        FVal right = FastExpr(compare.Right, ctx, lex, run);

        if (compare.Operator == "==" || compare.Operator == "!=")
        {
            bool equal = compare.Operator == "==";
            // Only "==" and "!=" reach here. Two nulls are equal as a constant. Otherwise the
            // non-null side is marked as not a number.
            if (left.IsNull || right.IsNull)
            {
                FVal other = left.IsNull ? right : left;
                if (other.IsNull) return Expression.Constant(equal);
                NotNumber(other, run);
                // A side whose static type is not Obj is taken as never null here, so the answer
                // is the constant !equal.
                if (other.Type != FType.Obj) return Expression.Constant(!equal);
                // A constant Obj cannot be tested by reference here and is left to the
                // interpreter.
                if (other.Const) throw NotFast.Instance;
                Expression isNull = Expression.ReferenceEqual(other.E, Expression.Constant(null));
                return equal ? isNull : Expression.Not(isNull);
            }

            // Two bools compare directly. With one bool and one Obj, the emitted test compares the
            // Obj as a boxed bool, treats null as unequal, and fails on any other runtime type.
            if (left.Type == FType.Bool || right.Type == FType.Bool)
            {
                if (left.Type == right.Type)
                    return equal ? Expression.Equal(left.E, right.E) : Expression.NotEqual(left.E, right.E);

                FVal flag  = left.Type == FType.Bool ? left : right;
                FVal value = left.Type == FType.Bool ? right : left;
                // Only a non-constant Obj can be checked at run time against a bool; any other mix
                // is refused.
                if (value.Type != FType.Obj || value.Const) throw NotFast.Instance;
                NotNumber(value, run);
                Expression held     = Held(value.E, run);
                Expression heldFlag = Held(flag.E, run);
                var result          = run.Temp(typeof(bool));
                Expression same     = Expression.Equal(BoxedFlag(held), heldFlag);
                run.Code.Add(Expression.IfThenElse(
                    Expression.TypeIs(held, typeof(bool)),
                    Expression.Assign(result, equal ? same : Expression.Not(same)),
                    Expression.IfThenElse(
                        Expression.ReferenceEqual(held, Expression.Constant(null)),
                        Expression.Assign(result, Expression.Constant(!equal)),
                        run.Fail)));
                return result;
            }
        }

        // Two whole operands use the three-argument overload of Compared. Everything else is
        // converted to double and passes each side's Real flag on.
        if (left.Type == FType.Int && right.Type == FType.Int)
            return Compared(compare.Operator, Held(left.E, run), Held(right.E, run));

        Expression x = Held(AsNumber(left, run), run);
        Expression y = Held(AsNumber(right, run), run);
        return Compared(compare.Operator, x, y, left.Real, right.Real);
    }

    // An ordering between two numbers. Which side may hold a fraction picks the
    // form of the test; when neither does, or for equality, the plain
    // comparison decides.
    private static Expression Compared(string op, Expression x, Expression y, bool realX, bool realY)
    {
        switch (op)
        {
            // The two forms differ only when an operand is NaN. For example, x < y is false but
            // !(x >= y) is true, so the side flagged as real picks which result applies.
            case "<":  return realX ? Expression.LessThan(x, y) : realY ? Expression.Not(Expression.GreaterThanOrEqual(x, y)) : Compared(op, x, y);
            case "<=": return realX ? Expression.LessThanOrEqual(x, y) : realY ? Expression.Not(Expression.GreaterThan(x, y)) : Compared(op, x, y);
            case ">":  return realY ? Expression.GreaterThan(x, y) : realX ? Expression.Not(Expression.LessThanOrEqual(x, y)) : Compared(op, x, y);
            case ">=": return realY ? Expression.GreaterThanOrEqual(x, y) : realX ? Expression.Not(Expression.LessThan(x, y)) : Compared(op, x, y);
            default:   return Compared(op, x, y);
        }
    }

    // An arithmetic operator. Whole operands use 64-bit integer arithmetic,
    // everything else double arithmetic.
    private static FVal Binary(string op, FVal a, FVal b, FRun run)
    {
        // Division always takes the double path, even for whole operands. Each whole operand's
        // bound feeds WholeArithmetic, which can then prove the result range and skip runtime
        // checks.
        if (op != "/" && IntLike(a, run) && IntLike(b, run))
        {
            Expression x = Held(AsInt(a, run), run);
            Expression y = Held(AsInt(b, run), run);
            double bx    = Bound(a, x);
            double by    = Bound(b, y);
            return FVal.Int(WholeArithmetic(op, x, y, bx, by, run, out double bound), bound);
        }

        // Only the left operand is passed through Held here; Arithmetic holds both again before
        // using them.
        Expression left  = Held(AsNumber(a, run), run);
        Expression right = AsNumber(b, run);
        return new FVal(FType.Num, Arithmetic(op, left, right, run), false, false, null, null,
            op == "+" || op == "-" || op == "*", WholeLimit);
    }

    // Double arithmetic. A sum, difference or product that leaves the exact
    // range, and any division by zero, fall back to the interpreter.
    private static Expression Arithmetic(string op, Expression x, Expression y, FRun run)
    {
        x = Held(x, run);
        y = Held(y, run);
        var result      = run.Temp(typeof(double));
        Expression zero = Expression.Constant(0d);

        switch (op)
        {
            case "+":
            case "-":
            case "*":
                run.Code.Add(Expression.Assign(result,
                    op == "+" ? Expression.Add(x, y) : op == "-" ? Expression.Subtract(x, y) : Expression.Multiply(x, y)));
                // The check is written as !(|r| < SafeLimit), so it also fails when the result is
                // NaN.
                run.Code.Add(Expression.IfThen(
                    Expression.Not(Expression.LessThan(Expression.Call(AbsMethod, result), Expression.Constant(WholeNumbers.SafeLimit))),
                    run.Fail));
                break;
            case "/":
                // Each division form fails on a zero divisor instead of producing an infinity or
                // NaN.
                run.Code.Add(Expression.IfThen(Expression.Equal(y, zero), run.Fail));
                run.Code.Add(Expression.Assign(result, Expression.Divide(x, y)));
                break;
            case "%":
                run.Code.Add(Expression.IfThen(Expression.Equal(y, zero), run.Fail));
                run.Code.Add(Expression.Assign(result, Expression.Modulo(x, y)));
                break;
            // "%%" is a floored remainder. For -7 %% 3, Modulo gives -1, whose sign differs from
            // the divisor's, so 3 is added to give 2.
            case "%%":
                run.Code.Add(Expression.IfThen(Expression.Equal(y, zero), run.Fail));
                run.Code.Add(Expression.Assign(result, Expression.Modulo(x, y)));
                run.Code.Add(Expression.IfThen(
                    Expression.AndAlso(
                        Expression.NotEqual(result, zero),
                        Expression.NotEqual(Expression.LessThan(result, zero), Expression.LessThan(y, zero))),
                    Expression.Assign(result, Expression.Add(result, y))));
                break;
            case "~/":
                run.Code.Add(Expression.IfThen(Expression.Equal(y, zero), run.Fail));
                run.Code.Add(Expression.Assign(result, Expression.Call(FloorMethod, Expression.Divide(x, y))));
                break;
            default:
                throw NotFast.Instance;
        }
        return result;
    }

    // The largest magnitude a whole operand can have.
    private static double Bound(FVal v, Expression e)
    {
        // A constant operand is bounded by its own magnitude. A typed whole value carries its
        // bound, and any other value is given SmallLimit.
        if (e is ConstantExpression { Value: long constant })
            return Math.Abs((double)constant);
        return v.Type == FType.Int ? v.Bound : SmallLimit;
    }

    // Whether a whole value lies outside the exact range of double.
    private static Expression Outside53(Expression l)
    {
        // Converts to double and fails the test once the magnitude reaches SafeLimit.
        return Expression.Not(Expression.LessThan(
            Expression.Call(AbsMethod, Expression.Convert(l, typeof(double))),
            Expression.Constant(WholeNumbers.SafeLimit)));
    }

    // 64-bit whole arithmetic. Each result whose bound cannot be proven in
    // advance is checked at run time, and anything the interpreter would
    // produce differently falls back to it.
    private static Expression WholeArithmetic(string op, Expression x, Expression y, double bx, double by, FRun run, out double bound)
    {
        var result      = run.Temp(typeof(long));
        Expression zero = Expression.Constant(0L);
        // Starts at WholeLimit. Each case narrows it only when the result is proven smaller.
        bound           = WholeLimit;

        switch (op)
        {
            case "+":
            case "-":
                run.Code.Add(Expression.Assign(result, op == "+" ? Expression.Add(x, y) : Expression.Subtract(x, y)));
                // When the bounds add up to WholeLimit or less, no runtime check is needed. For
                // example, bounds 10 and 20 give a bound of 30.
                if (bx + by <= WholeLimit)
                    bound = bx + by;
                else
                    run.Code.Add(Expression.IfThen(Outside53(result), run.Fail));
                break;

            case "*":
                // A constant operand is moved into y so that the single-constant cases below only
                // need to look at y.
                if (x is ConstantExpression) (x, y) = (y, x);
                bool small = bx * by <= WholeLimit;
                if (small) bound = bx * by;

                if (y is ConstantExpression { Value: long factor })
                {
                    // A zero factor gives the constant 0 with bound 0. A negative x still falls
                    // back to the interpreter, and the result temp is left unassigned.
                    if (factor == 0L)
                    {
                        run.Code.Add(Expression.IfThen(Expression.LessThan(x, zero), run.Fail));
                        bound = 0d;
                        return zero;
                    }

                    // The check is x outside [-reach, reach] in one unsigned comparison. With
                    // reach 100: x = -150 gives -50, which as a ulong is huge and above 200, so it
                    // fails; x = 50 gives 150, which is within range.
                    long reach = WholeLimit / Math.Abs(factor);
                    Expression outside = Expression.GreaterThan(
                        Expression.Convert(Expression.Add(x, Expression.Constant(reach)), typeof(ulong)),
                        Expression.Constant((ulong)(2L * reach)));
                    // A negative factor always falls back when x is zero. It adds the range test
                    // only when the bounds could not prove the product small.
                    if (factor < 0L)
                        run.Code.Add(Expression.IfThen(
                            small ? Expression.Equal(x, zero) : Expression.OrElse(outside, Expression.Equal(x, zero)),
                            run.Fail));
                    else if (!small)
                        run.Code.Add(Expression.IfThen(outside, run.Fail));
                    run.Code.Add(Expression.Assign(result, Expression.Multiply(x, y)));
                    break;
                }

                // Unknown factors are checked by their double product against SafeLimit, but only
                // when the bounds leave room for overflow.
                if (!small)
                    run.Code.Add(Expression.IfThen(
                        Expression.Not(Expression.LessThan(
                            Expression.Call(AbsMethod, Expression.Multiply(Expression.Convert(x, typeof(double)), Expression.Convert(y, typeof(double)))),
                            Expression.Constant(WholeNumbers.SafeLimit))),
                        run.Fail));
                run.Code.Add(Expression.Assign(result, Expression.Multiply(x, y)));
                // x | y is negative when either operand is negative. So a zero product such as 0 *
                // -3 falls back to the interpreter.
                run.Code.Add(Expression.IfThen(
                    Expression.AndAlso(Expression.Equal(result, zero), Expression.LessThan(Expression.Or(x, y), zero)),
                    run.Fail));
                break;

            case "%":
            case "%%":
                // A truncated remainder is no larger than either operand. A floored one is bounded
                // by the divisor alone.
                bound = op == "%" ? Math.Min(bx, by) : by;
                run.Code.Add(Expression.IfThen(Expression.Equal(y, zero), run.Fail));
                run.Code.Add(Expression.Assign(result, Expression.Modulo(x, y)));
                // A zero remainder from a negative dividend falls back to the interpreter, as in
                // the multiply case.
                run.Code.Add(Expression.IfThen(
                    Expression.AndAlso(Expression.Equal(result, zero), Expression.LessThan(x, zero)),
                    run.Fail));
                // The adjustment moves a nonzero remainder to the divisor's sign. For example, -1
                // with y = 3 becomes 2.
                if (op == "%%")
                    run.Code.Add(Expression.IfThen(
                        Expression.AndAlso(
                            Expression.NotEqual(result, zero),
                            Expression.NotEqual(Expression.LessThan(result, zero), Expression.LessThan(y, zero))),
                        Expression.AddAssign(result, y)));
                break;

            case "~/":
                bound = bx;
                ExactRange range;
                // twice holds double the limit. OutsideRange takes the pair to test each operand
                // against it.
                range.limit = Expression.Constant(4503599627370496L);
                range.twice = Expression.Constant(9007199254740992ul);
                // The operation falls back if either operand is out of range or the divisor is
                // zero. A zero dividend with a negative divisor also falls back.
                run.Code.Add(Expression.IfThen(
                    Expression.OrElse(Expression.OrElse(OutsideRange(x, ref range), OutsideRange(y, ref range)), Expression.Equal(y, zero)),
                    run.Fail));
                run.Code.Add(Expression.IfThen(
                    Expression.AndAlso(Expression.Equal(x, zero), Expression.LessThan(y, zero)),
                    run.Fail));
                run.Code.Add(Expression.Assign(result, Expression.Divide(x, y)));
                // Divide truncates toward zero. When there is a remainder and the signs differ,
                // one is subtracted to floor the result. For example, -7 ~/ 2 gives -3, which
                // becomes -4.
                run.Code.Add(Expression.IfThen(
                    Expression.AndAlso(
                        Expression.NotEqual(Expression.Modulo(x, y), zero),
                        Expression.NotEqual(Expression.LessThan(x, zero), Expression.LessThan(y, zero))),
                    Expression.PreDecrementAssign(result)));
                break;

            default:
                throw NotFast.Instance;
        }
        return result;
    }
}
