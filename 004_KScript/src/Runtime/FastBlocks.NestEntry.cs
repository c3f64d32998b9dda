/*
 * Builds with System.Linq.Expressions a compiled entry method for a nest of loops, typed Func<Env,
 * double[], object[][], int, int>, that returns either -1 or the nest's code value. EnterLoop
 * emits the prologue: it checks built-ins, loads imports and slots into typed locals, gives back
 * -1 when a value has the wrong shape, restores each enclosing loop's counters from the state
 * array and jumps to the loop top. MethodOf appends the run's code, list-add tails and a flush
 * that writes cells and counters back into the state array. Rewrite marks one variable or
 * expression as fractional and regenerates until stable, and TurnStart emits the per-turn step
 * check before trying that method.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Reflection;
using KScript.Syntax;
using KSScript = KScript.Syntax.Markup.MarkupElement;

namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    #region entry
    /// <summary>
    /// State layout shared with EnterLoop: state[0] holds the Fc counter, and each non-while loop
    /// with Index k owns the four entries 1+4k to 4+4k (I, Count, From, By), so Index 2 uses 9 to
    /// 12.
    /// </summary>
    private static Expression<Func<Env, double[], object[][], int, int>> MethodOf(Nest nest, FRun run)
    {
        var body = new List<Expression>
        {
            Expression.Assign(nest.Cells, Expression.Field(nest.Env, SlotsField)),
        };
        
        // The prologue comes first, so falling into the body starts with the checks and loads
        // before the goto into the root loop's top.
        body.Add(EnterLoop(nest.Loops[nest.Root], Expression.Label("enter"), run));
        body.AddRange(run.Code);
        body.AddRange(run.Blocks);

        // Each add tail appends number to list n, re-runs the same refresh expressions the
        // prologue uses, and jumps to back, so the body can branch out to it and resume.
        foreach (var (add, back, n, number) in run.Adds)
        {
            var part = new List<Expression> { Expression.Label(add), Expression.Call(n, ListAdd, number) };
            part.AddRange(Refreshes(nest));
            part.Add(Expression.Goto(back));
            body.Add(Expression.Block(typeof(void), part));
        }

        // Every exit through run.Flush writes cells, the counter and the loop state back before
        // returning, so a later call can resume from the state array.
        body.Add(Expression.Label(run.Flush));
        body.AddRange(WriteCells(nest));
        // EnterLoop reads this value back into Fb and restarts Fc at zero.
        body.Add(Expression.Assign(StateAt(nest.State, 0), Expression.Convert(nest.Fc, typeof(double))));

        foreach (var loop in nest.Loops.Values)
        {
            // While loops keep no counters here, and EnterLoop skips them in the same way.
            if (!loop.While)
            {
                var at = 1 + 4 * loop.Index;
                body.Add(Expression.Assign(StateAt(nest.State, at), Expression.Convert(loop.I, typeof(double))));
                body.Add(Expression.Assign(StateAt(nest.State, at + 1), Expression.Convert(loop.Count, typeof(double))));
                body.Add(Expression.Assign(StateAt(nest.State, at + 2), loop.From));
                body.Add(Expression.Assign(StateAt(nest.State, at + 3), loop.By));
            }
        }

        // This always jumps with nest.Code, so the label's -1 default is never reached by falling
        // through. Instead -1 arrives from the prologue's give-back returns.
        body.Add(Expression.Return(run.Return, nest.Code));
        body.Add(Expression.Label(run.Return, Expression.Constant(-1)));

        return Expression.Lambda<Func<Env, double[], object[][], int, int>>(
            Expression.Block(typeof(int), [nest.Cells, ..nest.Locals], body),
            nest.Env, nest.State, nest.Lists, nest.Entry);
    }

    /// <summary>
    /// Imports are sorted by ordinal name and slots by slot number, so the emitted order is stable
    /// between builds. Entries whose Refresh yields null are dropped.
    /// </summary>
    private static IEnumerable<Expression> Refreshes(Nest nest)
    {
        return nest.Imports.Values.OrderBy(v => v.Name, StringComparer.Ordinal)
            .Concat(nest.Slots.Values.OrderBy(v => v.Slot))
            .Select(v => v.Refresh(nest))
            .Where((Expression e) => e != null);
    }
    #endregion entry
    #region rewrite
    /// <summary>
    /// Returns null when id is out of range, when the entry is already fractional or already in
    /// Fractions, or when no stable build matches the expected counts. The flag or set change made
    /// below stays on nest even when null is returned.
    /// </summary>
    private Expression<Func<Env, double[], object[][], int, int>> Rewrite(Nest nest, Lex lex, Tree t, int id, int targets, int set)
    {
        if (id < 0 || id >= nest.Demotable.Count) return null;
        switch (nest.Demotable[id])
        {
            case FVar v when !v.Fraction: v.Fraction = true; Retype(v, nest); break;
            case ExprNode e when nest.Fractions.Add(e): break;
            default: return null;
        }

        // WriteNest may set nest.Changed while generating; any such pass is discarded and retried,
        // up to TreeAfter times. A NotFast thrown without Changed propagates to the caller.
        for (var n = 0; n < TreeAfter; n++)
        {
            nest.Changed = false;
            FRun run;
            try { run = WriteNest(nest, lex, t); }
            catch (NotFast) when (nest.Changed) { continue; }

            if (nest.Changed) continue;
            // Accepts the rebuilt method only if the step count plus one equals Slack, the target
            // count equals targets, and the number of assigned slots equals set.
            return run.Steps + 1 != nest.Slack || nest.Targets.Count != targets || nest.Slots.Values.Count(v => v.Assigned) != set ? null : MethodOf(nest, run);
        }

        return null;
    }

    private static Expression EnterLoop(FLoop loop, LabelTarget enter, FRun run)
    {
        var n = run.N;
        // Every failed check in the prologue returns -1 at once, before the loop body runs.
        var giveBack = Expression.Return(run.Return, Expression.Constant(-1));
        var pass = new List<Expression>
        {
            Expression.Label(enter),
            Expression.Assign(n.Numbers, Expression.Constant(Boxes.Numbers)),
            Expression.Assign(n.True, Expression.Constant(Boxes.True, typeof(object))),
            Expression.Assign(n.False, Expression.Constant(Boxes.False, typeof(object)))
        };

        var value = n.Local(typeof(object), null);
        var number = n.Local(typeof(double), null);
        if (n.Commands.Count > 0 || n.Methods >= 0)
        {
            // Built-ins are checked only when the run uses commands or a method index of zero or
            // above.
            pass.Add(Expression.IfThen(Expression.Not(Expression.Call(BuiltInsMethod, n.Env, Expression.Constant(run.Module), Expression.Constant(n.Commands.Keys.ToArray()), Expression.Constant(n.Commands.Values.ToArray()), Expression.Constant(n.Methods))), giveBack));
        }

        foreach (var v in n.Imports.Values.OrderBy(v => v.Name, StringComparer.Ordinal))
        {
            var name = Expression.Constant(v.Name);
            switch (v.Kind)
            {
                case FKind.Condition: case FKind.Num:
                    // number is read right after this call, and only if the call returned true.
                    pass.Add(Expression.IfThen(Expression.Not(Expression.Call(ImportNumberMethod, n.Env, name, number)), giveBack));
                    if (v.HasBox)
                        pass.Add(Expression.Assign(v.Boxed(n), Expression.Call(BoxNumber, number)));
                    pass.Add(TakeNumber(v, number, n, v => Fallback(v, n)));
                    break;

                default:
                    pass.Add(Expression.Assign(value, Expression.Call(ImportObjectMethod, n.Env, name)));
                    switch (v.Kind)
                    {
                        case FKind.Obj:
                            pass.Add(Expression.IfThen(Expression.ReferenceEqual(value, UnsetTag), giveBack));
                            pass.Add(Expression.Assign(v.Local(n), value));
                            break;

                        default:
                            // TypeEqual demands exactly List<object>, so a subclass instance also
                            // gives back -1.
                            pass.Add(Expression.IfThen(Expression.Not(Expression.TypeEqual(value, typeof(List<object>))), giveBack));
                            pass.Add(Expression.Assign(v.Local(n), Expression.Call(AsListMethod, value)));
                            break;
                    }

                    break;
            }
        }

        // Two passes: slots that are objects or carry a box are loaded first, then plain numeric
        // ones; only slots that Needed accepts for this loop are loaded.
        foreach (var kind in new[] { true, false })
        {
            foreach (var v in n.Slots.Values.OrderBy(v => v.Slot))
                if (Needed(v, loop) && (v.Kind == FKind.Obj || v.HasBox) == kind)
                {
                    Expression read = CellOf(n, v.Slot, CellD);
                    // An outer variable that this nest never assigns is fetched through
                    // OutsideMethod, and its double then comes from number rather than from the
                    // cell.
                    if (v.Outer != null && !v.Assigned)
                    {
                        pass.Add(Expression.Assign(value, Expression.Call(OutsideMethod, n.Env, Expression.Constant(v.Outer), Expression.Constant(v.Name), number)));
                        read = number;
                    }
                    else
                    {
                        pass.Add(Expression.Assign(value, CellOf(n, v.Slot, CellO)));
                    }

                    switch (v.Kind)
                    {
                        case FKind.Obj:
                            pass.Add(Expression.IfThen(Expression.ReferenceEqual(value, UnsetTag), giveBack));
                            // A cell tagged NumberTag keeps its value in the double cell, so an
                            // object-kind slot gets a fresh box of that double.
                            pass.Add(Expression.Assign(v.Local(n), Expression.Condition(Expression.ReferenceEqual(value, NumberTag), Expression.Call(BoxNumber, read), value)));
                            break;

                        case FKind.Condition: case FKind.Num:
                            pass.Add(Expression.IfThen(Expression.Not(Expression.ReferenceEqual(value, NumberTag)), giveBack));
                            if (v.HasBox)
                                pass.Add(Expression.Assign(v.Boxed(n), Expression.Call(BoxNumber, read)));

                            pass.Add(TakeNumber(v, read, n, v => Fallback(v, n)));
                            break;

                        default:
                            pass.Add(Expression.IfThen(Expression.Not(Expression.TypeEqual(value, typeof(List<object>))), giveBack));
                            pass.Add(Expression.Assign(v.Local(n), Expression.Call(AsListMethod, value)));
                            break;
                    }
                }
        }

        pass.AddRange(Refreshes(n));
        // Walks from this loop out through its parents, restoring each counting loop's saved I,
        // Count, From and By.
        for (var i = loop; i != null; i = i.Parent)
        {
            if (i.While) continue;
            var at = 1 + 4 * i.Index;
            pass.Add(Expression.Assign(i.I, Expression.Convert(StateAt(n.State, at), typeof(int))));
            pass.Add(Expression.Assign(i.Count, Expression.Convert(StateAt(n.State, at + 1), typeof(int))));
            pass.Add(Expression.Assign(i.From, StateAt(n.State, at + 2)));
            pass.Add(Expression.Assign(i.By, StateAt(n.State, at + 3)));
            if (i.Each) pass.Add(Expression.Assign(i.Items, Expression.ArrayIndex(n.Lists, Expression.Constant(i.Index))));
            if (i.Var.Kind != FKind.Condition) continue;
            // For a condition-kind loop variable, Whole is rebuilt in long arithmetic: From 3, By
            // 2, I 4 gives 3 + 4·2 = 11.
            pass.Add(Expression.IfThen(Expression.Not(WholeRange(i)), Fallback(i.Var, n)));
            pass.Add(Expression.Assign(i.Whole, Expression.Add(i.WholeFrom, Expression.Multiply(Expression.Convert(i.I, typeof(long)), i.WholeBy))));
        }

        pass.Add(Expression.Assign(n.Fb, Expression.Convert(StateAt(n.State, 0), typeof(long))));
        pass.Add(Expression.Assign(n.Fc, Expression.Constant(0L)));
        pass.Add(Expression.Goto(run.Tops[loop]));
        return Expression.Block(typeof(void), pass);
    }

    /// <summary>
    /// Condition kinds are stored as long and must convert back exactly, or the demoted expression
    /// runs. Num kinds take the double as is.
    /// </summary>
    private static Expression TakeNumber(FVar v, Expression number, Nest nest, Func<object, Expression> demoted)
    {
        return v.Kind != FKind.Num
            ? Expression.Block(typeof(void), Expression.Assign(v.Local(nest), Expression.Convert(number, typeof(long))), Expression.IfThen(Expression.Not(IsWhole(number, v.Local(nest))), demoted(v)))
            : Expression.Assign(v.Local(nest), number);
    }

    private static Expression IsWhole(Expression n, Expression l)
    {
        // The first test rejects fractions, and the unsigned test is a two-sided range check: with
        // L = WholeLimit, l = -L maps to 0 and passes, l = L+1 maps to 2L+1 and fails, and l =
        // -L-1 wraps to ulong's maximum and fails. Since -0.0 == 0.0 for doubles, zero gets a
        // second test through BitsMethod.
        return Expression.AndAlso(Expression.AndAlso(Expression.Equal(Expression.Convert(l, typeof(double)), n), Expression.LessThanOrEqual(Expression.Convert(Expression.Add(l, Expression.Constant(WholeLimit)), typeof(ulong)), Expression.Constant(2 * (ulong)WholeLimit))),
            Expression.OrElse(Expression.NotEqual(l, Expression.Constant(0L)), Expression.Equal(Expression.Call(BitsMethod, n), Expression.Constant(0L))));
    }

    private static Expression WholeRange(FLoop loop)
    {
        var small = Expression.Constant(SmallLimit);
        // AndAlso short-circuits left to right, so WholeFrom and WholeBy are assigned in the first
        // test before the last test reads WholeFrom. Both From and the end value From + Count·By
        // must lie strictly inside SmallLimit.
        return Expression.AndAlso(
            Expression.AndAlso(
                Expression.AndAlso(Expression.Equal(Expression.Convert(Expression.Assign(loop.WholeFrom, Expression.Convert(loop.From, typeof(long))), typeof(double)), loop.From), Expression.Equal(Expression.Convert(Expression.Assign(loop.WholeBy, Expression.Convert(loop.By, typeof(long))), typeof(double)), loop.By)),
                Expression.AndAlso(
                Expression.LessThan(Expression.Call(AbsMethod, loop.From), small),
                Expression.LessThan(Expression.Call(AbsMethod, Expression.Add(loop.From, Expression.Multiply(Expression.Convert(loop.Count, typeof(double)), loop.By))), small))),
            Expression.OrElse(Expression.NotEqual(loop.WholeFrom, Expression.Constant(0L)), Expression.Equal(Expression.Call(BitsMethod, loop.From), Expression.Constant(0L))));
    }
    #endregion rewrite
    #region runs

    /// <summary>
    /// On entry the block jumps past the Again section straight to the fast attempt. Jumping to
    /// turn.Again instead runs Mark, Leaving, the step check and Back, then falls into the same
    /// attempt.
    /// </summary>
    private Expression TurnStart(Nest nest, KSScript e, Tree t)
    {
        var turn = t.TurnOf(e);
        var skip = Expression.Label("attempt");
        var code = new List<Expression>
        {
            Expression.Goto(skip),
            Expression.Label(turn.Again),
            Mark(e, t),
            t.Leaving(),
            Expression.IfThen(Expression.GreaterThanOrEqual(Expression.Field(t.Interpreter, StepsField), Expression.Field(t.Interpreter, StepStopField)), Expression.Call(t.Interpreter, StepCheckMethod)),
            t.Back(),
            Expression.Label(skip)
        };

        if (nest != null)
        {
            // A null nest leaves only the bookkeeping, and control goes on to turn.Stay.
            code.Add(TryFast(nest, nest.Loops[e], t));
        }

        code.Add(Expression.Label(turn.Stay));
        return Expression.Block(typeof(void), code);
    }

    #endregion runs
}
