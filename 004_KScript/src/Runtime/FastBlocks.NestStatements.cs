/*
 * Compiles a limited set of core markup statements into expression-tree code for a loop nest:
 * do/let/set, if/elif/else chains, while, for, break, continue and return. Any element or
 * expression outside that set throws NotFast. Resolve sorts each name into an FVar, and Retype and
 * Store widen that variable's kind as assignments are seen, flagging the nest as changed. LoopOf
 * gives each loop a stable index, which TryFast uses to lay out the shared double[] state and
 * object[][] list arrays. TryFast then builds the guarded entry that checks loop inputs, resets
 * slots, seeds the state, calls the compiled method and acts on its result code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    /// <summary>
    /// Builds the guarded entry into the compiled nest for the given loop. Every failed check jumps
    /// to the fail label, which adds one to Bails. Once Bails reaches 8 the whole block is skipped.
    /// A result code of -1 also falls through to the fail label and counts as a bail.
    /// </summary>
    private System.Linq.Expressions.Expression TryFast(Nest nest, FLoop loop, Tree t)
    {
        var fail = System.Linq.Expressions.Expression.Label("fail");
        var Bail = System.Linq.Expressions.Expression.Goto(fail);
        var guards = new List<System.Linq.Expressions.Expression>();
        // Walks from this loop out through its parents. For-each loops must hold exactly an
        // object[], since TypeEqual rejects subclasses and other IReadOnlyList types. Other
        // non-while loops must have no item list at all.
        for (FLoop? l = loop; l is not null; l = l.Parent)
        {
            if (l.Each)
            {
                guards.Add(System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.Not(System.Linq.Expressions.Expression.TypeEqual(l.First.Items, typeof(object[]))), Bail));
            }
            else if (!l.While)
            {
                guards.Add(System.Linq.Expressions.Expression.IfThen(
                    System.Linq.Expressions.Expression.NotEqual(l.First.Items, System.Linq.Expressions.Expression.Constant(null, typeof(IReadOnlyList<object>))), Bail));
            }
        }
        // Resets the slots that Resolve found declared in nest blocks but not kept. They are
        // sorted by slot so every build emits the same code.
        foreach (var s in nest.Empty.OrderBy(s => s))
        {
            guards.Add(Reset(t, s));
        }
        foreach (var v in nest.Slots.Values.OrderBy(v => v.Slot))
        {
            // If the cached call stamp differs from t.Calls, the environment is checked again for
            // an outer definition of the name. Finding one bails; otherwise the stamp is updated,
            // so the check runs once per call.
            if (v.Kept && t.Kept.TryGetValue(v.Slot, out var hit))
            {
                guards.Add(System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.NotEqual(hit, t.Calls),
                    System.Linq.Expressions.Expression.Block(typeof(void), System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.Call(OuterHasMethod, t.EnvNow(), System.Linq.Expressions.Expression.Constant(v.Name)), Bail),
                        System.Linq.Expressions.Expression.Assign(hit, t.Calls))));
            }
        }
        var most = t.Local(typeof(long), "most");
        guards.Add(t.Leaving());
        guards.Add(t.Back());
        // The step budget is StepLimit minus Steps, capped at 1,048,576, then reduced by
        // nest.Slack. E.g. a limit of 5,000,000 with 1,000,000 steps taken gives 4,000,000, capped
        // to 1,048,576; with Slack 10 the budget is 1,048,566. A budget of zero or less goes to
        // the loop's Stay target without counting a bail.
        guards.Add(System.Linq.Expressions.Expression.Assign(most, System.Linq.Expressions.Expression.Subtract(System.Linq.Expressions.Expression.Field(t.Interpreter, StepLimitField), System.Linq.Expressions.Expression.Field(t.Interpreter, StepsField))));
        guards.Add(System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.GreaterThan(most, System.Linq.Expressions.Expression.Constant(1048576L)), System.Linq.Expressions.Expression.Assign(most, System.Linq.Expressions.Expression.Constant(1048576L))));
        guards.Add(System.Linq.Expressions.Expression.SubtractAssign(most, System.Linq.Expressions.Expression.Constant((long)nest.Slack)));
        guards.Add(System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.LessThanOrEqual(most, System.Linq.Expressions.Expression.Constant(0L)),
            System.Linq.Expressions.Expression.Goto(loop.First.Stay)));
        // The state and list arrays are allocated on first entry and reused afterwards.
        guards.Add(System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.Equal(nest.FirstState, System.Linq.Expressions.Expression.Constant(null, typeof(double[]))), System.Linq.Expressions.Expression.Assign(nest.FirstState, System.Linq.Expressions.Expression.Call(NewStateMethod, System.Linq.Expressions.Expression.Constant(nest.StateSize)))));
        if (nest.Loops.Values.Any(l => l.Each))
        {
            guards.Add(System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.Equal(nest.FirstLists, System.Linq.Expressions.Expression.Constant(null, typeof(object[][]))), System.Linq.Expressions.Expression.Assign(nest.FirstLists, System.Linq.Expressions.Expression.Call(NewListsMethod, System.Linq.Expressions.Expression.Constant(nest.Loops.Count)))));
        }
        // Slot 0 of the state holds the budget. Each non-while loop owns four slots from 1 + 4 *
        // Index: position, count, start and step. So loop index 2 uses slots 9 to 12, and each
        // loops also put their item array at lists[Index].
        guards.Add(System.Linq.Expressions.Expression.Assign(StateAt(nest.FirstState, 0), System.Linq.Expressions.Expression.Convert(most, typeof(double))));
        for (FLoop? l = loop; l is not null; l = l.Parent)
        {
            if (!l.While)
            {
                var n = 1 + 4 * l.Index;
                guards.Add(System.Linq.Expressions.Expression.Assign(StateAt(nest.FirstState, n), System.Linq.Expressions.Expression.Convert(l.First.I, typeof(double))));
                guards.Add(System.Linq.Expressions.Expression.Assign(StateAt(nest.FirstState, n + 1), System.Linq.Expressions.Expression.Convert(l.First.Count, typeof(double))));
                guards.Add(System.Linq.Expressions.Expression.Assign(StateAt(nest.FirstState, n + 2), l.First.From));
                guards.Add(System.Linq.Expressions.Expression.Assign(StateAt(nest.FirstState, n + 3), l.First.By));
                if (l.Each)
                {
                    guards.Add(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.ArrayAccess(nest.FirstLists, System.Linq.Expressions.Expression.Constant(l.Index)), System.Linq.Expressions.Expression.Convert(l.First.Items, typeof(object[]))));
                }
            }
        }
        // Runs the compiled method with the environment, the state, the lists and the index of the
        // loop being entered.
        guards.Add(System.Linq.Expressions.Expression.Assign(
            nest.FirstCode,
            System.Linq.Expressions.Expression.Call(
                System.Linq.Expressions.Expression.Constant(nest.Method),
                FastLoop.RunMethod,
                t.EnvNow(),
                nest.FirstState,
                nest.FirstLists,
                System.Linq.Expressions.Expression.Constant(loop.Index))));
        // A non-negative code continues at the nest's dispatch target. A code of -2 or less
        // becomes -2 - code (-2 gives 0, -5 gives 3), which is passed to Demote before control
        // resumes at the loop's Stay target.
        guards.Add(System.Linq.Expressions.Expression.IfThen(
            System.Linq.Expressions.Expression.GreaterThanOrEqual(nest.FirstCode, System.Linq.Expressions.Expression.Constant(0)),
            System.Linq.Expressions.Expression.Goto(nest.Dispatch)));
        guards.Add(System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.LessThanOrEqual(nest.FirstCode, System.Linq.Expressions.Expression.Constant(-2)),
            System.Linq.Expressions.Expression.Block(typeof(void), System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Constant(nest.Method), FastLoop.DemoteMethod, System.Linq.Expressions.Expression.Subtract(System.Linq.Expressions.Expression.Constant(-2), nest.FirstCode)), System.Linq.Expressions.Expression.Goto(loop.First.Stay))));
        guards.Add(System.Linq.Expressions.Expression.Label(fail));
        guards.Add(System.Linq.Expressions.Expression.PreIncrementAssign(nest.Bails));
        return System.Linq.Expressions.Expression.IfThen(System.Linq.Expressions.Expression.LessThan(nest.Bails, System.Linq.Expressions.Expression.Constant(8)), System.Linq.Expressions.Expression.Block(typeof(void), guards));
    }

    /// <summary>
    /// Decides whether a variable's value must be carried in for the given loop. Variables not
    /// inside the nest always are. A loop variable is needed only when its loop strictly encloses
    /// this one. Any other inside variable is needed only when first mentioned before the loop
    /// starts and declared in a scope on this loop's scope chain; a FirstSet of int.MaxValue never
    /// counts.
    /// </summary>
    private static bool Needed(FVar v, FLoop loop)
    {
        if (!v.Inside)
        {
            return true;
        }
        if (v.LoopVar)
        {
            for (FLoop? i = loop.Parent; i is not null; i = i.Parent)
            {
                if (i == v.Loop)
                {
                    return true;
                }
            }
            return false;
        }
        if (v.FirstSet >= loop.E.Span.Start)
        {
            return false;
        }
        for (Lex? i = loop.Lex; i is not null; i = i.Parent)
        {
            if (i == v.Owner)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts the element only when it resolves to a handler from the core package, throwing
    /// NotFast otherwise. Arguments are normalised before the definition is returned.
    /// </summary>
    private ElementDefinition Core(MarkupElement e)
    {
        var info = it.ResolveElement(module, e);
        if (info.Handler is null || info.Package is not CorePackage)
        {
            throw NotFast.Instance;
        }
        it.NormaliseArguments(module, e, info.Info);
        return info;
    }

    /// <summary>
    /// Walks scopes outward to the first one declaring the name and caches the FVar by slot. A
    /// scope not registered as a nest block yields an outer variable. The single named variable of
    /// a counting loop becomes a loop variable. A slot in the scope's kept set, computed once per
    /// scope and cached in KeptIn, becomes a kept variable. Otherwise the slot is recorded as empty
    /// and the search goes on outward; names found nowhere are cached as imports.
    /// </summary>
    private FVar Resolve(string name, Lex lex, FRun run)
    {
        var n = run.N;
        for (Lex? at = lex; at is not null; at = at.Parent)
        {
            if (at.Slots.TryGetValue(name, out var slot))
            {
                if (n.Slots.TryGetValue(slot, out var v))
                {
                    return v;
                }
                if (!n.Blocks.TryGetValue(at, out var block))
                {
                    return n.Slots[slot] = new FVar { Name = name, Slot = slot, Outer = at.Candidates(name) };
                }
                if (n.Loops.TryGetValue(block, out var loop) && !loop.While && LoopName(block) == name)
                {
                    return n.Slots[slot] = new FVar { Name = name, Slot = slot, Inside = true, LoopVar = true, Loop = loop, Assigned = true };
                }
                if (!n.KeptIn.TryGetValue(at, out var kept))
                {
                    n.KeptIn[at] = kept = Kept(block, at, run.T);
                }
                if (kept.Contains(slot))
                {
                    return n.Slots[slot] = new FVar { Name = name, Slot = slot, Inside = true, Kept = true, Owner = at, FirstSet = FirstNamed(block, name) };
                }
                n.Empty.Add(slot);
            }
        }
        return n.Imports.TryGetValue(name, out var imp) ? imp : n.Imports[name] = new FVar { Name = name };
    }

    private static string? LoopName(MarkupElement loop)
    {
        // Reads the each attribute as a comma-separated list, trimming spaces and a leading $ and
        // dropping empty entries. "$x" gives "x", while "$k, $v" gives null because only a single
        // name counts.
        var names = loop.GetAttribute("each")!.ValueText!.Split(',').Select(n => n.Trim().TrimStart('$')).Where(n => n.Length > 0).ToArray();
        return names.Length == 1 ? names[0] : null;
    }

    /// <summary>
    /// Returns the start offset of the first direct child whose source text mentions the name. It
    /// returns int.MaxValue when no child does, or when the source is missing or a span falls
    /// outside it, which ends the scan early.
    /// </summary>
    private int FirstNamed(MarkupElement block, string name)
    {
        var source = module.Source?.Text;
        foreach (var child in block.ChildElements)
        {
            if (source is null || child.Span.Start < 0 || child.Span.End > source.Length)
            {
                break;
            }
            if (Mentions(source.AsSpan(child.Span.Start, child.Span.Length), name))
            {
                return child.Span.Start;
            }
        }
        return int.MaxValue;
    }

    private static void Retype(FVar v, FRun run) => Retype(v, run.N);

    /// <summary>
    /// Derives the kind from the flags in priority order. NotNumber, or indexed and assigned, gives
    /// Obj; indexed alone gives List; a fraction, or a list-sourced value not itself used for
    /// indexing, gives Num; anything else gives Int. The nest is flagged Changed only when the kind
    /// actually moves.
    /// </summary>
    private static void Retype(FVar v, Nest nest)
    {
        FKind target;
        if (v.NotNumber || (v.Indexed && v.Assigned))
        {
            target = FKind.Obj;
        }
        else if (v.Indexed)
        {
            target = FKind.List;
        }
        else if (v.Fraction || (v.FromList && !v.Indexes))
        {
            target = FKind.Num;
        }
        else
        {
            target = FKind.Int;
        }
        if (target == v.Kind)
        {
            return;
        }
        v.Kind = target;
        nest.Changed = true;
    }

    /// <summary>
    /// Compiles each element in turn. Each must be a core element and is registered as a resume
    /// target first. Temporaries taken while compiling an element are released afterwards by
    /// restoring Used to its earlier count.
    /// </summary>
    private void FastStatements(IReadOnlyList<MarkupElement> list, Lex lex, FRun run)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var e = list[i];
            var core = Core(e);
            Resumable(e, run);
            var mark = run.Used.Count;
            switch (e.Name)
            {
                case "do":
                    FastDo(e, lex, run, declare: false, declareNew: module.IsCode);
                    break;
                case "let" when e.GetAttribute("name") is null:
                    FastDo(e, lex, run, declare: true);
                    break;
                case "set" when e.GetAttribute("name") is null:
                    FastDo(e, lex, run, declare: false);
                    break;
                case "if":
                    {
                        // Collects the following elif and else siblings into one chain, stopping
                        // after the first else. For example, if, elif, else, elif gives a chain of
                        // three. Setting i to the chain's last element makes the loop resume after
                        // it.
                        var j = i + 1;
                        while (j < list.Count && (list[j].Name == "elif" || list[j].Name == "else") && list[j - 1].Name != "else")
                        {
                            j++;
                        }
                        var chain = new List<MarkupElement>();
                        for (int k = i; k < j; k++)
                        {
                            chain.Add(list[k]);
                        }
                        FastChain(chain, lex, run);
                        i = j - 1;
                        break;
                    }
                case "while":
                    FastWhile(e, lex, run, false);
                    break;
                case "for":
                    FastFor(e, core, lex, run, false);
                    break;
                case "break":
                    // Break and continue need an enclosing loop. They jump to the innermost loop's
                    // first or second target respectively.
                    if (run.Loops.Count <= 0)
                    {
                        throw NotFast.Instance;
                    }
                    run.Step();
                    run.GoTo(run.Loops.Peek().Item1);
                    break;
                case "continue":
                    if (run.Loops.Count <= 0)
                    {
                        throw NotFast.Instance;
                    }
                    run.Step();
                    run.GoTo(run.Loops.Peek().Item2);
                    break;
                case "return":
                    // Return leaves the compiled code through FailTo with this element's resume
                    // point and -1, then clears Pending.
                    run.Step();
                    run.Code.Add(run.FailTo(run.T.ResumeAt(e), -1));
                    run.Pending = 0;
                    break;
                default:
                    throw NotFast.Instance;
            }
            run.Release(mark);
        }
    }

    private static void Resumable(MarkupElement e, FRun run)
    {
        run.N.Target(run.T.ResumeAt(e));
    }

    private void FastBody(MarkupElement e, Lex lex, FRun run)
    {
        // The element must open a child scope. Registering it in Blocks marks that scope as part
        // of the nest for Resolve.
        var lex2 = lex.Child(e) ?? throw NotFast.Instance;
        run.N.Blocks[lex2] = e;
        FastStatements(e.ChildElements.ToList(), lex2, run);
    }

    /// <summary>
    /// Compiles the single statement inside a do, let or set. An empty do only counts its step,
    /// while an empty let or set throws NotFast. More than one statement, or a call statement, also
    /// throws NotFast. Any other expression is compiled for its effects.
    /// </summary>
    private void FastDo(MarkupElement e, Lex lex, FRun run, bool declare, bool declareNew = false)
    {
        run.Step();
        var c = it.ContentOf(module, e);
        if (c is null || c.Value.Trim().Length == 0)
        {
            if (e.Name == "do")
            {
                return;
            }
            throw NotFast.Instance;
        }
        var tokens = it.GetParse(module, c, Interpreter.ParseMode.Statements, false);
        var ctx = new EvalContext(module, c);
        run.Resume = run.T.ResumeAt(e);
        if (tokens.Nodes.Count != 1)
        {
            throw NotFast.Instance;
        }
        foreach (var s in tokens.Nodes)
        {
            if (s is AssignmentNode a)
            {
                FastAssignment(a, ctx, lex, declare, run);
            }
            else if (s is CallNode)
            {
                throw NotFast.Instance;
            }
            else
            {
                FastExpr(s, ctx, lex, run);
            }
        }
    }

    private void FastAssignment(AssignmentNode n, EvalContext ctx, Lex lex, bool declare, FRun run)
    {
        var tg = n.Target;
        var op = n.Operator;
        // Compound operators are two characters ending in '=', other than "?=", so "+=" gives "+".
        // Any operator that is neither this nor plain "=" is rejected.
        string? compound = op.Length == 2 && op[1] == '=' && op[0] != '?' ? op[0].ToString() : null;
        if (op != "=" && compound is null)
        {
            throw NotFast.Instance;
        }
        if (tg is VariableNode || tg is IdentifierNode)
        {
            var v = Resolve(n.Name, lex, run);
            if (v.Slot < 0)
            {
                throw NotFast.Instance;
            }
            // A let compiles only when the name resolves to the slot declared in the current
            // scope.
            if (declare && (!lex.Slots.TryGetValue(n.Name, out var s) || s != v.Slot))
            {
                throw NotFast.Instance;
            }
            // The first assignment and the first write to a loop variable both change what the
            // nest knows, so both set Changed. Retype here turns an indexed variable into Obj.
            if (!v.Assigned)
            {
                v.Assigned = true;
                run.N.Changed = true;
                Retype(v, run);
            }
            if (v.LoopVar && !v.Written)
            {
                v.Written = true;
                run.N.Changed = true;
            }
            var resolved = v.Indexes ? Indexing(n.Value, ctx, lex, run) : FastExpr(n.Value, ctx, lex, run);
            // A compound assignment reads the variable's current local as the left operand. An Obj
            // or List variable is rejected when the right side has a known non-numeric type and is
            // not a list element.
            if (op != "=")
            {
                if (v.Kind is FKind.Obj or FKind.List && resolved.Type is not (FType.Unknown or FType.Num) && !resolved.Elem)
                {
                    throw NotFast.Instance;
                }
                resolved = Binary(compound!, new FVal(v.Type, v.Local(run.N), false, false, v, null, false, WholeLimit), resolved, run);
            }
            Store(v, resolved, run);
        }
        else
        {
            var root = Root(tg);
            // Index assignment compiles only for plain "=" on a target rooted at a variable or a
            // named identifier; an implicit, zero-length this does not qualify. The target must
            // also be one that cannot be compound.
            if (op == "=" && tg is IndexNode && (root is VariableNode || (root is IdentifierNode id && (id.Name != "this" || root.Span.Length != 0))) && !Interpreter.MayBeCompound(((IndexNode)tg).Target))
            {
                // The value is evaluated before the object and the index.
                var value = FastExpr(n.Value, ctx, lex, run);
                var obj = FastExpr(Interpreter.AssignedThrough(((IndexNode)tg).Target), ctx, lex, run);
                var list = AsList(obj, run);
                var index = Index(Indexing(((IndexNode)tg).Index, ctx, lex, run), run, out var committed, out var computed);
                var snapshot = run.Temp(typeof(long));
                var boxed = Held(Box(value, run), run);
                var items = ItemsOf(obj, list, run);
                // The size is read once into snapshot. Converting to ulong turns a negative index
                // into a huge one, so one comparison checks 0 <= index < size. An in-range write
                // stores the boxed value and bumps the list version; index == size jumps to the
                // add label; any other index takes the fail path.
                run.Code.Add(System.Linq.Expressions.Expression.Assign(snapshot, System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Field(list, ListSize), typeof(long))));
                var add = System.Linq.Expressions.Expression.Label("add");
                var added = System.Linq.Expressions.Expression.Label("added");
                run.Code.Add(System.Linq.Expressions.Expression.IfThenElse(
                    System.Linq.Expressions.Expression.LessThan(
                        System.Linq.Expressions.Expression.Convert(index, typeof(ulong)),
                        System.Linq.Expressions.Expression.Convert(snapshot, typeof(ulong))),
                    System.Linq.Expressions.Expression.Block(typeof(void),
                        System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.ArrayAccess(items, System.Linq.Expressions.Expression.Convert(index, typeof(int))), boxed),
                        System.Linq.Expressions.Expression.PreIncrementAssign(System.Linq.Expressions.Expression.Field(list, ListVersion))),
                    System.Linq.Expressions.Expression.IfThenElse(System.Linq.Expressions.Expression.Equal(index, snapshot), System.Linq.Expressions.Expression.Goto(add), run.Fail)));
                run.Code.Add(System.Linq.Expressions.Expression.Label(added));
                // The append is recorded in Adds with its labels, list and value, for code that
                // jumps back to the added label.
                run.Adds.Add((add, added, list, boxed));
                return;
            }
            throw NotFast.Instance;
        }
    }

    /// <summary>
    /// Emits the store when the value fits the variable's kind. For an Int variable, a fractional
    /// or element value emits nothing and only widens the kind. An element value from a site not
    /// known to hold fractions, into a variable not used for indexing, sets FromList; anything else
    /// sets Fraction. A Num variable takes unknown, numeric or element values, List throws, and Obj
    /// boxes. A value that fits neither numeric kind marks the variable NotNumber.
    /// </summary>
    private static void Store(FVar v, FVal value, FRun run)
    {
        var local = v.Local(run.N);
        switch (v.Kind)
        {
            case FKind.Int:
                if (IntLike(value, run))
                {
                    run.Code.Add(System.Linq.Expressions.Expression.Assign(local, AsInt(value, run)));
                    return;
                }
                if (value.Type == FType.Num || value.Elem)
                {
                    if (value.Type != FType.Num && value.Site is not null && !v.Indexes && !run.N.Fractions.Contains(value.Site))
                    {
                        v.FromList = true;
                    }
                    else
                    {
                        v.Fraction = true;
                    }
                    Retype(v, run);
                    return;
                }
                break;
            case FKind.Num:
                if (value.Type is FType.Unknown or FType.Num || value.Elem)
                {
                    run.Code.Add(System.Linq.Expressions.Expression.Assign(local, AsNumber(value, run)));
                    return;
                }
                break;
            case FKind.List:
                throw NotFast.Instance;
            default:
                run.Code.Add(System.Linq.Expressions.Expression.Assign(local, Box(value, run)));
                return;
        }
        v.NotNumber = true;
        Retype(v, run);
    }

    private System.Linq.Expressions.Expression FastTest(MarkupElement e, Lex lex, FRun run)
    {
        // A missing test attribute throws NotFast, while a test with no value counts as always
        // true. Otherwise the expression is parsed and turned into a truth value.
        var test = e.GetAttribute("test") ?? throw NotFast.Instance;
        if (test.Value is not { } c)
        {
            return System.Linq.Expressions.Expression.Constant(true);
        }
        var tokens = it.GetParse(module, c, Interpreter.ParseMode.Expression, false);
        return Truthy(tokens.Root, new EvalContext(module, c), lex, run);
    }

    /// <summary>
    /// Compiles an if/elif/else chain. Each branch counts a step, and a tested branch jumps to its
    /// next label when false, releasing test temporaries. Every branch but the last adds the number
    /// of branches after it to Pending before jumping to the end label. E.g. if/elif/else adds 2
    /// after the if body and 1 after the elif.
    /// </summary>
    private void FastChain(List<MarkupElement> chain, Lex lex, FRun run)
    {
        var end = System.Linq.Expressions.Expression.Label("endif");
        for (int i = 0; i < chain.Count; i++)
        {
            var e = chain[i];
            // The first element was already checked and registered by FastStatements.
            if (i > 0)
            {
                Core(e);
                Resumable(e, run);
            }
            var next = System.Linq.Expressions.Expression.Label("next");
            run.Step();
            if (e.Name != "else")
            {
                var mark = run.Used.Count;
                run.Resume = run.T.ResumeAt(e);
                var test = FastTest(e, lex, run);
                run.Branch(System.Linq.Expressions.Expression.Not(test), next);
                run.Release(mark);
            }
            FastBody(e, lex, run);
            var rest = chain.Count - 1 - i;
            if (rest > 0)
            {
                run.Pending += rest;
                run.GoTo(end);
            }
            run.Place(next);
        }
        run.Place(end);
    }

    /// <summary>
    /// Returns the loop record for an element, creating it once per nest. Index is the number of
    /// loops recorded before it, so indexes run from 0 in creation order. That index fixes the
    /// loop's state slots and list entry in TryFast. Counting loops also get locals for position,
    /// count, start and step, plus long counterparts.
    /// </summary>
    private FLoop LoopOf(MarkupElement e, Lex lex, FRun run, bool isWhile)
    {
        if (!run.N.Loops.TryGetValue(e, out var loop))
        {
            var t = run.T;
            loop = new FLoop
            {
                E = e,
                Lex = lex,
                While = isWhile,
                Parent = run.Current,
                First = t.TurnOf(e),
                Index = run.N.Loops.Count,
            };
            if (!isWhile)
            {
                var n = run.N;
                loop.I = n.Local(typeof(int), "i");
                loop.Count = n.Local(typeof(int), "count");
                loop.From = n.Local(typeof(double), "from");
                loop.By = n.Local(typeof(double), "by");
                loop.WholeFrom = n.Local(typeof(long), "wholeFrom");
                loop.WholeBy = n.Local(typeof(long), "wholeBy");
                loop.Whole = n.Local(typeof(long), "whole");
            }
            run.N.Loops[e] = loop;
        }
        return loop;
    }

    /// <summary>
    /// Leaves to the loop's Again target once Fc has reached Fb.
    /// </summary>
    private static System.Linq.Expressions.Expression Due(FLoop loop, FRun run)
    {
        return System.Linq.Expressions.Expression.IfThen(
            System.Linq.Expressions.Expression.GreaterThanOrEqual(run.N.Fc, run.N.Fb),
            run.Leave(loop.First.Again));
    }
}
