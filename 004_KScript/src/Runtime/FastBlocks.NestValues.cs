using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;

using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime
{
    /// <summary>
    /// Compiles eligible block bodies to LINQ expression trees over raw unboxed runtime state (see Script.md). <see cref="Eligibility"/> decides
    /// whether the entire lexical subtree is covered (otherwise <c>null</c>); emission is always complete when entered. Expressions are built by value
    /// (<see cref="FVal"/>, representation in <see cref="FastBlocks"/>), so every helper works with plain expressions. A generated thunk reports failure
    /// (<see cref="Fail"/>) at its first observable effect; <see cref="Invoke"/> then evaluates the statements tree-walked in the same environment, so no
    /// generated code ever runs alongside a tree-walked rerun.
    /// </summary>
    /// <remarks>
    /// A fall back AFTER a statement or iteration has produced an observable effect would run the tree walk on top of it and serve the effect twice:
    /// sent messages, <c>ask</c>ed questions, optional blocks, websocket events, database work, console output. Nothing speculative sends, asks, yields,
    /// speaks, opens, registers or touches side-effecting text transformations, so that is not possible; and any statement which CAN fail does so at or
    /// before its first observable effect. This invariant is what makes the fallback sound, and must hold for everything added here.
    /// </remarks>
    internal sealed partial class FastBlocks
    {
        static IEnumerable<Expression> WriteCells(Nest nest)
        {
            // Only assigned variables are written back, in slot order.
            foreach (var v in nest.Slots.Values.Where(v => v.Assigned).OrderBy(v => v.Slot))
                if (v.Kind == FKind.Int || v.Kind == FKind.Num)
                {
                    // Whole numbers are widened into the double cell; the object cell then carries
                    // only the number tag.
                    yield return Expression.Assign(CellOf(nest, v.Slot, CellD), v.Kind == FKind.Int ? Expression.Convert(v.Local(nest), typeof(double)) : v.Local(nest));
                    yield return Expression.Assign(CellOf(nest, v.Slot, CellO), NumberTag);
                }
                else
                {
                    var box = v.Local(nest);
                    // A boxed double held by an object-kind variable is split into the same two
                    // cells as a numeric variable; any other value goes into the object cell as it
                    // is.
                    yield return Expression.IfThenElse(Expression.TypeIs(box, typeof(double)),
                        Expression.Block(Expression.Assign(CellOf(nest, v.Slot, CellD), BoxedNumber(box)), Expression.Assign(CellOf(nest, v.Slot, CellO), NumberTag)),
                        Expression.Assign(CellOf(nest, v.Slot, CellO), box));
                }
        }

        void FastWhile(MarkupElement e, Lex lex, FRun run, bool outermost)
        {
            var fl = LoopOf(e, lex, run, true);

            var top = Expression.Label("turn");
            var done = Expression.Label("done");
            var cont = Expression.Label("continue");

            run.Tops[fl] = top;
            run.N.Target(fl.First.Stay);
            if (!outermost) run.Step();
            run.Place(top);
            run.Step();
            // Temporaries taken by the test are released after the branch, because the body does
            // not need them.
            var held = run.Used.Count;
            // Resume is set before the test is emitted, so a failure inside the test resumes at
            // the loop's own statement.
            run.Resume = fl.First.Stay;
            var test = FastTest(e, lex, run);
            run.Branch(Expression.Not(test), done);
            run.Release(held);

            var prev = run.Current;
            run.Current = fl;
            // Break and continue inside the body target the innermost done and continue labels
            // pushed here.
            run.Loops.Push((done, cont));
            FastBody(e, lex, run);
            run.Loops.Pop();
            run.Current = prev;

            run.Place(cont);
            // A continue passes through Due before returning to the test.
            run.Code.Add(Due(fl, run));
            run.GoTo(top);
            run.Place(done);
            if (outermost) run.Code.Add(run.Leave(run.N.After));
        }

        void FastFor(MarkupElement e, ElementDefinition def, Lex lex, FRun run, bool outermost)
        {
            if (e.GetAttribute("each") == null || e.GetAttribute("in") == null || e.GetAttribute("at") != null)
                throw NotFast.Instance;
            var sub = lex.Child(e) ?? throw NotFast.Instance;
            var each = LoopName(e);
            // The names "loop" and " loop item" already declared in the loop scope cannot be
            // covered here.
            if (each == null || sub.Slots.ContainsKey("loop") || sub.Slots.ContainsKey(" loop item"))
                throw NotFast.Instance;

            var inAttr = e.GetAttribute("in");
            var inParse = inAttr.Value == null ? null : it.GetParse(module, inAttr.Value, Interpreter.ParseMode.Expression, false);
            var over = inParse?.Root;
            var range = over as RangeNode;
            var variable = over is VariableNode;
            if (!variable && (range == null || range.Start == null || range.End == null))
                throw NotFast.Instance;

            var fl = LoopOf(e, lex, run, false);
            run.N.Blocks[sub] = e;
            var loopv = Resolve(each, sub, run);
            if (!loopv.LoopVar)
                throw NotFast.Instance;
            fl.Var = loopv;

            // Each and NotNumber are set only once, so the retype runs only on the first change.
            if (variable && !fl.Each)
            {
                fl.Each = true;
                fl.Items = run.N.Local(typeof(object[]), "walked");
            }
            if (variable && !loopv.NotNumber)
            {
                loopv.NotNumber = true;
                Retype(loopv, run);
            }

            var top = Expression.Label("turn");
            var done = Expression.Label("done");
            var cont = Expression.Label("continue");

            run.Tops[fl] = top;
            if (!outermost && variable)
            {
                run.Step();
                var held = run.Used.Count;
                run.Resume = run.T.ResumeAt(e);
                var list = AsList(FastExpr(inParse!.Root, new EvalContext(module, inAttr.Value!), lex, run), run);
                // The element count is fixed from this array at entry and is never re-read from
                // the list during the loop.
                run.Code.Add(Expression.Assign(fl.Items, Expression.Call(list, ListToArray)));
                run.Code.Add(Expression.Assign(Expression.ArrayAccess(run.N.Lists, Expression.Constant(fl.Index)), fl.Items));
                run.Code.Add(Expression.Assign(fl.Count, Expression.ArrayLength(fl.Items)));
                run.Code.Add(Expression.Assign(fl.I, Expression.Constant(0)));
                // An empty list or range branches to done before the first turn, so the body never
                // runs.
                run.Branch(Expression.GreaterThanOrEqual(fl.I, fl.Count), done);
                run.Release(held);
            }
            else if (!outermost)
            {
                // The start and the bound are evaluated as numbers first, then the step.
                run.Step();
                var held = run.Used.Count;
                run.Resume = run.T.ResumeAt(e);
                var ectx = new EvalContext(module, inAttr.Value!);
                var start = AsNumber(FastExpr(range!.Start!, ectx, lex, run), run);
                // The bound is read again for the default step and the count, so it is held in a
                // temporary.
                var bound = Held(AsNumber(FastExpr(range.End!, ectx, lex, run), run), run);
                var zero = Expression.Constant(0.0);
                var eps = Expression.Constant(1e-12);
                var steps = run.Temp(typeof(double));
                var mag = run.Temp(typeof(double));
                var iter = run.Temp(typeof(double));
                run.Code.Add(Expression.Assign(fl.From, start));
                if (range.Step != null)
                {
                    run.Code.Add(Expression.Assign(fl.By, AsNumber(FastExpr(range.Step, ectx, lex, run), run)));
                    // A zero step fails before the first turn instead of giving an infinite or NaN
                    // step count.
                    run.Code.Add(Expression.IfThen(Expression.Equal(fl.By, zero), run.Fail));
                }
                // Without an explicit <c>by</c> the step runs toward the bound.
                else run.Code.Add(Expression.Assign(fl.By, Expression.Condition(Expression.GreaterThanOrEqual(bound, fl.From), Expression.Constant(1.0), Expression.Constant(-1.0))));

                // The step count allows a relative tolerance, so a bound reached up to rounding counts as reached.
                run.Code.Add(Expression.Assign(iter, Expression.Divide(Expression.Subtract(bound, fl.From), fl.By)));
                run.Code.Add(Expression.Assign(mag, Expression.Call(AbsMethod, iter)));
                // Inclusive count is floor(iter + max(mag, 1) * eps) + 1, or zero when iter is
                // below zero beyond tolerance; exclusive is ceil(iter - mag * eps). From 0 to 1 by
                // 0.1 gives iter 9.999999999999998, inclusive count 11; from 0 until 5 by 1 gives
                // ceil(5 - 5e-12) = 5.
                run.Code.Add(Expression.Assign(steps, range.Inclusive
                    ? Expression.Condition(Expression.LessThan(iter, Expression.Multiply(Expression.Negate(mag), eps)), zero, Expression.Add(Expression.Call(FloorMethod, Expression.Add(iter, Expression.Multiply(Expression.Condition(Expression.GreaterThan(mag, Expression.Constant(1.0)), mag, Expression.Constant(1.0)), eps))), Expression.Constant(1.0)))
                    : Expression.Call(CeilingMethod, Expression.Subtract(iter, Expression.Multiply(mag, eps)))));
                // Written as not less-or-equal so that a NaN step count (infinite start or bound)
                // fails too, along with counts past the int range.
                run.Code.Add(Expression.IfThen(Expression.Not(Expression.LessThanOrEqual(steps, Expression.Constant((double)int.MaxValue))), run.Fail));
                // A negative count, such as 5 until 1 by 1 (ceil(-4) = -4), becomes zero
                // iterations rather than failing.
                run.Code.Add(Expression.Assign(fl.Count, Expression.Condition(Expression.GreaterThan(steps, zero), Expression.Convert(steps, typeof(int)), Expression.Constant(0))));
                if (loopv.Kind == FKind.Int)
                {
                    // The Int representation of the loop variable is kept only when WholeRange
                    // holds for this range.
                    run.Code.Add(Expression.IfThen(Expression.Not(WholeRange(fl)), run.Demote(loopv)));
                    run.Code.Add(Expression.Assign(fl.Whole, fl.WholeFrom));
                }
                run.Code.Add(Expression.Assign(fl.I, Expression.Constant(0)));
                run.Branch(Expression.GreaterThanOrEqual(fl.I, fl.Count), done);
                run.Release(held);
            }

            var prev = run.Current;
            run.Current = fl;
            run.Place(top);
            var idx = Expression.Convert(fl.I, typeof(double));
            var hp = run.Used.Count;
            // The value is recomputed from From + I * By on each turn, so rounding never
            // accumulates across iterations. An Int variable takes Whole instead, which advances
            // by WholeBy.
            run.Code.Add(Expression.Assign(loopv.Local(run.N), variable ? Expression.ArrayIndex(fl.Items, fl.I) :
                (loopv.Kind == FKind.Int ? fl.Whole : loopv.Kind == FKind.Num ? Expression.Add(fl.From, Expression.Multiply(idx, fl.By)) : Box(FVal.Num(Expression.Add(fl.From, Expression.Multiply(idx, fl.By))), run))));
            run.Release(hp);
            run.Loops.Push((done, cont));
            FastStatements(e.ChildElements.ToList(), sub, run);
            run.Loops.Pop();
            run.Current = prev;

            run.Place(cont);
            run.Code.Add(Expression.PreIncrementAssign(fl.I));
            if (loopv.Kind == FKind.Int)
                run.Code.Add(Expression.AddAssign(fl.Whole, fl.WholeBy));
            run.Code.Add(Expression.IfThen(Expression.GreaterThanOrEqual(fl.I, fl.Count), Expression.Goto(done)));
            run.Code.Add(Due(fl, run));
            run.GoTo(top);
            run.Place(done);
            if (outermost) run.Code.Add(run.Leave(run.N.After));
        }

        /// <summary>
        /// The value into a temporary when an expression may not be evaluated more than once or must not be reordered: the receiver of a number
        /// conversion, the whole index expression of an <c>[ ]</c>. A constant or a variable is returned as is.
        /// </summary>
        static Expression Held(Expression e, FRun run)
        {
            // Re-reading a parameter or a constant has no effect and cannot be reordered, so no
            // temporary is needed.
            if (e is ParameterExpression || e is ConstantExpression)
                return e;
            var t = run.Temp(e.Type);
            run.Code.Add(Expression.Assign(t, e));
            return t;
        }

        /// <summary>
        /// A term in numeric arithmetic: a fractional number, a whole one widened, or a value which must be a number now. A value which is not a number
        /// fails the entire arithmetic expression there - the same first-failure order, since the expression is evaluated left to right throughout.
        /// </summary>
        static Expression AsNumber(FVal v, FRun run)
        {
            if (v.Type == FType.Num) return v.E;
            if (v.Type == FType.Int)
                // A constant is folded here, the rest widens on use.
                return v.E is ConstantExpression c && c.Value is long k ? Expression.Constant((double)k) : Expression.Convert(v.E, typeof(double));
            // Only a non-constant object can be tested at run time; any other representation is
            // rejected while compiling.
            if (v.Type != FType.Obj || v.Const) throw NotFast.Instance;

            var src = Held(v.E, run);
            var dbl = run.Temp(typeof(double));
            // The type test precedes the unboxing, so a value that is not a number fails before
            // anything reads it.
            run.Code.Add(Expression.IfThen(Expression.Not(Expression.TypeIs(src, typeof(double))), run.Fail));
            run.Code.Add(Expression.Assign(dbl, BoxedNumber(src)));
            return dbl;
        }

        /// <summary>Whether a value is taken as a whole number: an integer, or an element at a site only ever used as an index and never holding fractions.</summary>
        static bool IntLike(FVal v, FRun run) =>
            v.Type == FType.Int || v.Elem && v.Site != null && run.N.Indexing.Contains(v.Site) && !run.N.Fractions.Contains(v.Site);

        /// <summary>Evaluates an expression in index position.</summary>
        FVal Indexing(ExprNode node, EvalContext ctx, Lex lex, FRun run)
        {
            var saved = run.InIndex;
            run.InIndex = true;
            try
            {
                return FastExpr(node, ctx, lex, run);
            }
            finally
            {
                // Restored in finally so that a rejection inside the index leaves the enclosing
                // flag intact.
                run.InIndex = saved;
            }
        }

        /// <summary>A value bound for an integer index: taken on its number tower as <see cref="IntLike"/> says, behind a failure test.</summary>
        static Expression AsInt(FVal v, FRun run)
        {
            if (v.Type == FType.Int) return v.E;
            var src = Held(v.E, run);
            var dbl = run.Temp(typeof(double));
            var idx = run.Temp(typeof(int));
            run.Code.Add(Expression.IfThen(Expression.Not(Expression.TypeIs(src, typeof(double))), run.Fail));
            run.Code.Add(Expression.Assign(dbl, BoxedNumber(src)));
            // The failure test is conversion that preserves the value; the round trip is compared in double, since the int cast itself overflows unchecked.
            // Negative zero fails here.
            run.Code.Add(Expression.Assign(idx, Expression.Convert(dbl, typeof(int))));
            // Whatever does not survive the int round trip takes the demote path instead of the
            // plain failure: 2.5 (cast 2), 3e9 (unchecked cast), or -0.0 (cast 0 with sign bits
            // set).
            run.Code.Add(Expression.IfThen(Expression.OrElse(Expression.NotEqual(Expression.Convert(idx, typeof(double)), dbl),
                Expression.AndAlso(Expression.Equal(idx, Expression.Constant(0)), Expression.NotEqual(Expression.Call(BitsMethod, dbl), Expression.Constant(0L)))), run.Demote(v.Site)));
            return Expression.Convert(idx, typeof(long));
        }

        /// <summary>
        /// Converts the index to a whole number: an integer-like value through <see cref="AsInt"/>, anything else as a number which must convert
        /// to an int exactly.
        /// </summary>
        static ParameterExpression Index(FVal v, FRun run, out bool wide, out bool exact)
        {
            var i = run.Temp(typeof(long));
            wide = IntLike(v, run);
            // Exact unless an integer value may lie past the int range.
            exact = !wide || v.Type != FType.Int || v.Bound <= int.MaxValue;
            if (wide)
            {
                run.Code.Add(Expression.Assign(i, AsInt(v, run)));
                return i;
            }
            var src = Held(AsNumber(v, run), run);
            var idx = run.Temp(typeof(int));
            run.Code.Add(Expression.Assign(idx, Expression.Convert(src, typeof(int))));
            // A value that is not integer-like must convert exactly or fail here; 2.5 fails and
            // 2.0 gives index 2.
            run.Code.Add(Expression.IfThen(Expression.NotEqual(Expression.Convert(idx, typeof(double)), src), run.Fail));
            run.Code.Add(Expression.Assign(i, Expression.Convert(idx, typeof(long))));
            return i;
        }

        /// <summary>
        /// An element access of a list operand: its cell array directly when the operand is a <see cref="FVar"/> already held as a list
        /// (its reference and its <see cref="Nest.Lists"/> cell cannot part), otherwise through the list object.
        /// </summary>
        static Expression ItemsOf(FVal of, Expression list, FRun run) =>
            of.Type == FType.List && of.Var != null ? of.Var.Items(run.N) : Held(Expression.Field(list, ListItems), run);

        /// <summary>The value as a list: a list operand as is, any other value behind a test that it is exactly a list.</summary>
        static Expression AsList(FVal v, FRun run)
        {
            // Marking the variable as indexed retypes it only once.
            if (v.Var != null && !v.Var.Indexed) { v.Var.Indexed = true; Retype(v.Var, run); }
            if (v.Type == FType.List) return v.E;
            if (v.Type != FType.Obj || v.Const) throw NotFast.Instance;
            var src = Held(v.E, run);
            var obj = run.Temp(typeof(List<object>));
            // This is an exact type test, so a type derived from List<object> fails as well.
            run.Code.Add(Expression.IfThen(Expression.Not(Expression.TypeEqual(src, typeof(List<object>))), run.Fail));
            run.Code.Add(Expression.Assign(obj, Expression.Call(AsListMethod, src)));
            return obj;
        }

        /// <summary>Boxes a value of its unboxed representation for anything which expects an object or cannot stay raw (printing, storing, elements).</summary>
        static Expression Box(FVal v, FRun run)
        {
            switch (v.Type)
            {
                case FType.Bool:
                    // Booleans always box to the two shared instances.
                    return Expression.Condition(v.E, run.N.True, run.N.False);
                case FType.Obj:
                    return v.E;
                case FType.List:
                    return Expression.Convert(v.E, typeof(object));
                case FType.Int:
                case FType.Num:
                {
                    // An unassigned numeric variable supplies its own box.
                    if (v.Var is { Assigned: false, Kind: FKind.Int or FKind.Num })
                        return v.Var.Boxed(run.N);
                    if (v.Type == FType.Num) break;
                    // -256..4095 go through the table, everything else allocates.
                    if (v.E is ConstantExpression { Value: long k }) return Expression.Constant(Boxes.Of(k), typeof(object));
                    var widened = Held(v.E, run);
                    var tagged = run.Temp(typeof(object));
                    var small = run.Temp(typeof(long));
                    run.Code.Add(Expression.Assign(small, Expression.Subtract(widened, Expression.Constant(-256L))));
                    // Shifting by 256 and comparing unsigned checks -256..4095 in one test: 5 maps
                    // to slot 261, while -300 becomes a huge unsigned value and is boxed fresh.
                    run.Code.Add(Expression.IfThenElse(Expression.LessThan(Expression.Convert(small, typeof(ulong)), Expression.Constant(4352UL)),
                        Expression.Assign(tagged, Expression.ArrayIndex(run.N.Numbers, Expression.Convert(small, typeof(int)))),
                        Expression.Assign(tagged, Expression.Convert(Expression.Convert(widened, typeof(double)), typeof(object)))));
                    return tagged;
                }
            }
            var n = Held(v.E, run);
            if (n is ConstantExpression { Value: double d })
                return Expression.Constant(Boxes.Of(d), typeof(object));
            // Whole numbers from -256 to 4095 come from the table; negative zero is kept apart so that it keeps its sign.
            var whole = run.Temp(typeof(int));
            var node = run.Temp(typeof(object));
            run.Code.Add(Expression.Assign(whole, Expression.Convert(n, typeof(int))));
            // The table is used only when the int round trip is exact, the value lies in
            // -256..4095, and it is not negative zero. For example 3.0 takes slot 259, while 2.5,
            // NaN and -0.0 are boxed directly.
            run.Code.Add(Expression.IfThenElse(
                Expression.AndAlso(Expression.AndAlso(Expression.Equal(Expression.Convert(whole, typeof(double)), n),
                    Expression.LessThan(Expression.Convert(
                        Expression.Subtract(whole, Expression.Constant(-256)), typeof(uint)),
                        Expression.Constant(4352u))),
                    Expression.OrElse(Expression.NotEqual(whole, Expression.Constant(0)),
                        Expression.Equal(Expression.Call(BitsMethod, n), Expression.Constant(0L)))),
                Expression.Assign(node, Expression.ArrayIndex(run.N.Numbers, Expression.Subtract(whole, Expression.Constant(-256)))),
                Expression.Assign(node, Expression.Convert(n, typeof(object)))));
            return node;
        }
    }
}
