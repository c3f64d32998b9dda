/*
 * Compiles statement elements of a markup script (`<return>`, `<do>`, `<set>`, `<let>` and block
 * bodies) into LINQ expression trees that read and write the slots held by a `Tree`. Each emitter
 * appends expressions to a shared list, and most calls out to run-time helpers are wrapped with
 * `t.Leaving()` before and `t.Called()` after. Cases the inline code doesn't cover go to helper
 * methods through a `Site`, or to the interpreter's own evaluator. A null result from `TreeReturn`
 * or `TreeDo` means the element isn't compiled here. `Kept` in `TreeBody` creates per-slot "seen"
 * locals, and `TreeAssignment` later checks them at run time.
 */
using System.Linq.Expressions;

using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

internal sealed partial class FastBlocks {
    /// <summary>
    /// Clears the chain, then leaves in one of two ways. Inside a loop it jumps to the innermost
    /// loop's break or continue label, chosen by whether the signal is a `BreakSignal`. Outside any
    /// loop it runs `t.Leaving()` and returns the signal itself to `t.Exit`.
    /// </summary>
    private Expression TreeLeave(ControlSignal signal, ParameterExpression chain, Tree t) =>
        Expression.Block(typeof(void), new List<Expression> {
            Expression.Assign(chain, NoChain),
            t.Loops.Count > 0
                ? Expression.Goto(signal is BreakSignal ? t.Loops.Peek().Break : t.Loops.Peek().Continue)
                : Expression.Block(t.Leaving(), Expression.Return(t.Exit, Expression.Constant(signal, typeof(ControlSignal))))
        });

    // `<return>`; a plain one is compiled where it stands.
    private Expression? TreeReturn(MarkupElement e, Lex lex, Tree t) {
        // A return that isn't plain yields null, so nothing is compiled for it here.
        if (!PlainReturn(e)) {
            return null;
        }

        // The element is recorded in `CorePackage.PlainReturns` before its code is built.
        CorePackage.PlainReturns.AddOrUpdate(e, null);

        var code = new List<Expression>();
        // `TreeText` appends any setup the attribute's text needs to `code` first, so that setup
        // runs before the value is stored. With no `value` attribute the returned value is null.
        var value = e.GetAttribute("value") is { } a
            ? Boxed(TreeText(a.Value, lex, t, code))
            : Expression.Constant(null);
        // The value goes into a static field rather than onto the return, because the return
        // carries only the `Returning` signal to `t.Exit`.
        code.Add(Expression.Assign(Expression.Field(null, ReturnedField), value));
        code.Add(t.Leaving());
        code.Add(Expression.Return(t.Exit, Expression.Constant(Returning, typeof(ControlSignal))));

        return Expression.Block(typeof(void), code);
    }

    // `<do>`, `<set>`, `<let>` of plain code, compiled statement by statement. A call of
    // a named function leaves the element to the interpreter.
    private Expression? TreeDo(MarkupElement e, Lex lex, ParameterExpression chain, Tree t, bool declare, bool declareNew) {
        var text = it.ContentOf(module, e);
        // Empty or whitespace-only content compiles to a bare chain reset for `<do>`, but yields
        // null for `<set>` and `<let>`.
        if (text is null || text.Value.Trim().Length == 0) {
            return e.Name == "do" ? Expression.Assign(chain, NoChain) : null;
        }

        // The same parse the interpreter makes of the text.
        var parse = it.GetParse(module, text, Interpreter.ParseMode.Statements, false);
        var site = new EvalContext(module, text);
        var code = new List<Expression>();

        foreach (var node in parse.Nodes) {
            // One call of a named function anywhere drops the whole element, even if earlier
            // statements already produced code, because the partly built list is thrown away.
            if (node is CallNode call && call.Callee is IdentifierNode) {
                return null;
            }

            if (node is AssignmentNode assignment) {
                TreeAssignment(assignment, site, lex, declare, declareNew, t, code);
            }
            else {
                // An expression statement is compiled only for its effects; its value is never
                // used.
                TreeExpr(node, site, lex, t, code);
            }
        }

        // The chain is reset once, after all statements.
        code.Add(Expression.Assign(chain, NoChain));
        return Expression.Block(typeof(void), code);
    }

    private void TreeAssignment(AssignmentNode node, EvalContext ctx, Lex lex, bool declare, bool declareNew, Tree t, List<Expression> code) {
        var target = node.Target;
        var op = node.Operator;
        // Derives the bare operator of a compound assignment: `+=` gives `+` and `-=` gives `-`.
        // `=` (one char), `?=` (first char excluded) and `??=` (three chars) give null.
        var compound = op.Length == 2 && op[1] == '=' && op[0] != '?' ? op[..1] : null;

        var self = Expression.Constant(this);

        if (target is VariableNode or IdentifierNode) {
            var name = node.Name;
            // Only a plain `=` in a declaring context can store into the block's own slot; `index`
            // is -1 when the name has no slot here.
            var finish = declareNew && op == "=";
            var index = lex.Slots.TryGetValue(name, out var i) ? i : -1;

            // The value is compiled once, before every branch below, so it is evaluated a single
            // time whichever slot takes the write.
            var value = TreeExpr(node.Value, ctx, lex, t, code);

            // A declaration writes straight to the name's own slot, with no search of candidates
            // or outer scopes.
            if (declare) {
                code.Add(Store(t, index, value));
                return;
            }

            // Each candidate slot that holds the name takes the write; otherwise the
            // scopes outside are searched at run time.
            var done = Expression.Label("assigned");
            var found = Expression.Label("outside");
            var boxed = ColdBoxed(value);
            var raise = SiteOf(new Site { Node = node, Ctx = ctx, Lex = lex, Text = compound });

            // The candidates are tried in order. The first one that isn't `UnsetTag` at run time
            // takes the write and jumps to `done`.
            foreach (var out_ in lex.Candidates(name)) {
                var branch = new List<Expression>();

                // For a kept slot, a "seen" value different from `t.Calls` means a check is still
                // due. If the scope (or the surrounding one, when the name isn't a parameter) now
                // holds the name, the slot is reset and the write goes outside; otherwise "seen"
                // catches up with `t.Calls`.
                if (t.Kept.TryGetValue(out_, out var seen)) {
                    branch.Add(Expression.IfThen(
                        Expression.NotEqual(seen, t.Calls),
                        Expression.Block(
                            Expression.IfThen(
                                Expression.Call(ScopeHasMethod,
                                    t.Parameter(name) >= 0 ? t.Scope() : t.Around(), Expression.Constant(name)),
                                Expression.Block(Reset(t, out_), Expression.Goto(found))),
                            Expression.Assign(seen, t.Calls))));
                }

                if (op == "=") {
                    branch.Add(Store(t, out_, value));
                }
                else {
                    // A compound write reads the slot's current value. `Arithmetic` emits the
                    // inline operation, with `CombinedAt` as its fallback, and the result is
                    // stored back.
                    var current = Val.Dual(t.O[out_], t.D[out_]);
                    var result = Arithmetic(compound!, current, value,
                        () => Expression.Call(self, CombinedAtMethod, ColdBoxed(current), boxed, raise),
                        branch, t);
                    branch.Add(Store(t, out_, result));
                }

                branch.Add(Expression.Goto(done));
                // A slot still holding `UnsetTag` is skipped, so the write falls through to the
                // next candidate.
                code.Add(Expression.IfThen(
                    Expression.Not(Expression.ReferenceEqual(t.O[out_], UnsetTag)),
                    Expression.Block(typeof(void), branch)));
            }

            // Reached either when no candidate slot was set or by the jump from a kept-slot check
            // that found the name outside.
            code.Add(Expression.Label(found));
            code.Add(t.Leaving());

            if (finish && index >= 0) {
                var reached = new List<Expression> { Store(t, index, value) };
                if (t.Kept.TryGetValue(index, out var seen)) {
                    reached.Add(Expression.Assign(seen, t.Calls));
                }

                // A declaring `=`: stored in the block's own slot when the run-time check
                // says so.
                Expression test = Expression.Call(self, AssignOutsideOrDeclareAtMethod, t.Scope(), t.Slots, boxed, raise);
                // When the name isn't a parameter, a null `InScope` combined with a closure
                // lacking the name short-circuits to true. In that case `AssignOutsideOrDeclareAt`
                // isn't called and the value goes into the own slot.
                if (t.Parameters is not null && t.Parameter(name) < 0) {
                    test = Expression.OrElse(
                        Expression.AndAlso(
                            Expression.ReferenceEqual(t.InScope, Expression.Constant(null, typeof(Scope))),
                            Expression.Not(Expression.Call(ScopeHasMethod, t.Closure, Expression.Constant(name)))),
                        test);
                }

                // Only the branch that called out to the run-time helper runs `t.Called()`.
                code.Add(Expression.IfThenElse(test,
                    Expression.Block(typeof(void), reached),
                    t.Called()));
            }
            else {
                // With no own slot to fall back on, the write is always handed to
                // `AssignOutsideAt`.
                code.Add(Expression.Call(self, AssignOutsideAtMethod, t.Scope(), t.Slots, boxed, raise));
                code.Add(t.Called());
            }

            code.Add(Expression.Label(done));
            return;
        }

        var root = Root(target);
        // Only writes through a named root take this path. A zero-length `this` identifier (one
        // with no text in the source) is excluded.
        if ((target is IndexNode || target is MemberNode) && root is VariableNode or IdentifierNode
            && !(root is IdentifierNode { Name: "this" } && root.Span.Length == 0)) {
            var local = lex.Candidates(node.Name).Length > 0;
            // `key` holds the name only for `name[i] = …` on a name with no local slot; it is
            // later passed on as `Text` / `typedItems`.
            var key = !local && target is IndexNode { Target: VariableNode or IdentifierNode } ? node.Name : null;
            var by = TreeExpr(node.Value, ctx, lex, t, code);

            // `x[i] = …` on a local: the item is set in place.
            if (local && op == "=" && target is IndexNode index && !Interpreter.MayBeCompound(index.Target)) {
                var holder = TreeExpr(Interpreter.AssignedThrough(index.Target), ctx, lex, t, code);
                var key_ = TreeExpr(index.Index, ctx, lex, t, code);
                SetItem(node, index, by, holder, key_, null, ctx, t, code);
                return;
            }

            // `x[i] = …` with no local `x`: a name marked const takes `AssignThrough`;
            // anything else is set in place.
            if (!local && op == "=" && target is IndexNode item && !Interpreter.MayBeCompound(item.Target)) {
                var done = Expression.Label("set");
                // For a non-parameter the const check asks the surrounding scope. For a parameter
                // it asks `InScope`, and only when `InScope` is non-null.
                var assignable = t.Temp(typeof(bool));
                var marked = string.Intern(node.Name);
                code.Add(Expression.Assign(assignable,
                    t.Parameter(marked) < 0
                        ? Expression.Call(IsConstMethod, t.Around(), Expression.Constant(marked))
                        : Expression.AndAlso(
                            Expression.NotEqual(t.InScope, Expression.Constant(null, typeof(Scope))),
                            Expression.Call(IsConstMethod, t.InScope, Expression.Constant(marked)))));

                var writing = new List<Expression>();
                // `Compile` builds the holder and key for the `Site`, so the run-time helper
                // evaluates them itself. They are not evaluated inline on this path.
                var holder = Compile(Interpreter.AssignedThrough(item.Target), ctx, lex);
                var key_ = Compile(item.Index, ctx, lex);
                writing.Add(t.Leaving());
                writing.Add(Expression.Call(self, AssignThroughAtMethod, t.Scope(), t.Slots, ColdBoxed(by),
                    SiteOf(new Site { Node = node, Target = target, Through = holder, Key = key_, Local = false, Text = key, Ctx = ctx, Lex = lex })));
                writing.Add(t.Called());
                writing.Add(Expression.Goto(done));

                code.Add(Expression.IfThen(assignable, Expression.Block(typeof(void), writing)));

                // These inline evaluations are emitted after the const branch, which jumps to
                // `done`, so they run only when the name isn't const.
                var typed = TreeExpr(Interpreter.AssignedThrough(item.Target), ctx, lex, t, code);
                var ckey = TreeExpr(item.Index, ctx, lex, t, code);
                SetItem(node, item, by, typed, ckey, key, ctx, t, code);

                code.Add(Expression.Label(done));
                return;
            }

            // Any other write through a name goes through `AssignThrough`.
            var through = Compile(Interpreter.AssignedThrough((target as IndexNode)?.Target ?? ((MemberNode)target).Target), ctx, lex);
            var keyAt = (target as IndexNode) is { } at ? Compile(at.Index, ctx, lex) : null;

            code.Add(t.Leaving());
            code.Add(Expression.Call(self, AssignThroughAtMethod, t.Scope(), t.Slots, ColdBoxed(by),
                SiteOf(new Site { Node = node, Target = target, Through = through, Key = keyAt, Local = local, Text = key, Ctx = ctx, Lex = lex })));
            code.Add(t.Called());
            return;
        }

        // Everything else takes the evaluator's own code.
        var evaluator = Assignment(node, ctx, lex, declare, declareNew);

        // The evaluator's assignment runs against the scope and slots. `Reload` is emitted between
        // that run and `t.Called()`.
        code.Add(t.Leaving());
        code.Add(Expression.Call(RunAssignMethod, Expression.Constant(evaluator, typeof(object)), t.Scope(), t.Slots));
        code.Add(Reload(lex, t));
        code.Add(t.Called());
    }

    // `container[key] = value`: a map under a string key and a list under a whole
    // number in range (or one past the end) are written inline; everything else goes
    // to `SetItemAt`.
    private void SetItem(AssignmentNode node, IndexNode index, Val value, Val container, Val key, string? typedItems, EvalContext ctx, Tree t, List<Expression> code) {
        var slow = Expression.Label("slow");
        var set = Expression.Label("set");
        var boxed = Boxed(value);
        // A value that isn't already a parameter or constant is stored in a temp, because it is
        // referenced up to three times below (map set, list set or add, slow call) and must be
        // evaluated once.
        if (boxed is not ParameterExpression && boxed is not ConstantExpression) {
            var keep = t.Temp(typeof(object));
            code.Add(Expression.Assign(keep, boxed));
            boxed = keep;
        }

        // A dictionary under a key that is a string at run time is its entry.
        if (container.Kind == Kind.Dual && key.Kind == Kind.Dual && key.IsNumber != true) {
            var notMap = Expression.Label("notMap");
            // The test is for the exact type, so a subclass of `Dictionary<string, object>` goes
            // on to the list test and then the slow path. A map whose key isn't a string goes
            // directly to the slow path.
            code.Add(Expression.IfThen(
                Expression.Not(Expression.TypeEqual(container.O, typeof(Dictionary<string, object>))),
                Expression.Goto(notMap)));
            // The indexer either adds the entry or overwrites it.
            code.Add(Expression.IfThen(
                Expression.Not(Expression.TypeIs(key.O, typeof(string))),
                Expression.Goto(slow)));
            code.Add(Expression.Assign(
                Expression.Property(
                    Expression.Convert(container.O, typeof(Dictionary<string, object>)),
                    MapItem, Expression.Convert(key.O, typeof(string))),
                boxed));
            code.Add(Expression.Goto(set));
            code.Add(Expression.Label(notMap));
        }

        // A list under a number.
        if (typedItems is null && key.IsNumber != false && container.Kind == Kind.Dual) {
            var into = t.Temp(typeof(List<object>));
            var i = t.Temp(typeof(int));
            var count = t.Temp(typeof(int));
            // Only an exact `List<object>` is written inline.
            code.Add(Expression.IfThen(
                Expression.Not(Expression.TypeEqual(container.O, typeof(List<object>))),
                Expression.Goto(slow)));
            if (key.IsNumber is not true) {
                code.Add(Expression.IfThen(Expression.Not(key.NumberTest), Expression.Goto(slow)));
            }
            // The key must be a whole number: truncated, then compared back.
            code.Add(Expression.Assign(i, Expression.Convert(key.N, typeof(int))));
            // For example, key 2.5 truncates to 2, and 2.0 ≠ 2.5, so the write goes to the slow
            // path; key 3.0 stays inline as index 3.
            code.Add(Expression.IfThen(
                Expression.NotEqual(Expression.Convert(i, typeof(double)), key.N),
                Expression.Goto(slow)));
            code.Add(Expression.Assign(into, Expression.Convert(container.O, typeof(List<object>))));
            code.Add(Expression.Assign(count, Expression.Property(into, ListCount)));
            // The unsigned comparison also rejects negatives: -1 becomes 4294967295, which is
            // never below the count, and it isn't equal to the count either, so it falls to the
            // slow path.
            code.Add(Expression.IfThen(
                Expression.LessThan(Expression.Convert(i, typeof(uint)),
                    Expression.Convert(count, typeof(uint))),
                Expression.Block(typeof(void),
                    Expression.Assign(Expression.Property(into, ListItem, i), boxed),
                    Expression.Goto(set))));
            // An index equal to the count appends. For example, with 3 items, key 3 adds a fourth.
            code.Add(Expression.IfThen(
                Expression.Equal(i, count),
                Expression.Block(typeof(void),
                    Expression.Call(into, ListAdd, boxed),
                    Expression.Goto(set))));
        }

        // Reached by the jumps above, by falling through the list checks, or directly when neither
        // inline path was emitted.
        code.Add(Expression.Label(slow));
        code.Add(t.Leaving());
        code.Add(Expression.Call(Expression.Constant(this), SetItemAtMethod, t.Scope(), t.Slots,
            boxed, ColdBoxed(container), ColdBoxed(key),
            SiteOf(new Site { Node = node, Target = index, Ctx = ctx, Text = typedItems })));
        code.Add(t.Called());
        code.Add(Expression.Label(set));
    }

    // Whether the scope marks the name as a constant.
    private static bool IsConst(Scope scope, string name) => scope.IsConst(name);

    /// <summary>
    /// Unwraps the container and performs the write through `SetIndex`. An error that carries no
    /// offset and no location gets one pointing at the assignment, mapped back through
    /// `ctx.ToSource`.
    /// </summary>
    private void SetItemSlow(Env env, object? v, AssignmentNode node, IndexNode target, object? container, object? key, EvalContext ctx, string typedItems) {
        try {
            SetIndex(node, target, Values.Unwrap(container), key, v, env.Scope, ctx, typedItems);
        }
        catch (KScriptException e) when (!e.Offset.HasValue && !e.HasLocation) {
            // Exceptions that already carry a position pass through unchanged, as the filter
            // excludes them.
            e.Offset = ctx.ToSource(Interpreter.PointAt(node, e, ctx.Origin?.Value));
            e.OffsetModule = ctx.Module;
            // A bare `throw` rethrows the same exception object with its added offset.
            throw;
        }
    }

    /// <summary>
    /// On entry, each of the block's own slots is reset, except those `Kept` chooses. The block's
    /// statements are then compiled against the block's own lexical region.
    /// </summary>
    private Expression TreeBody(MarkupElement e, Lex lex, Tree t) {
        // Every block reaching here must have a child region in `lex`.
        var inner = lex.Child(e) ?? throw new InvalidOperationException("A block the region didn't see.");
        var keeps = Kept(e, inner, t);
        var code = new List<Expression>();
        foreach (var own in inner.Own) {
            if (!keeps.Contains(own)) {
                code.Add(Reset(t, own));
            }
        }
        code.Add(TreeStatements(e.ChildElements, inner, t));
        return Expression.Block(typeof(void), code);
    }

    // A block's own names whose first mention in the block is a plain assignment that
    // sets them; those aren't unset on entry.
    private HashSet<int> Kept(MarkupElement block, Lex inner, Tree t) {
        var set = new HashSet<int>();
        // With no source text, no slot is kept, so every own slot is reset on entry.
        if (module.Source?.Text is not { } text) {
            return set;
        }

        foreach (var (name, index) in inner.Slots) {
            // Names reachable through more than one candidate slot are never kept.
            if (inner.Candidates(name).Length != 1) {
                continue;
            }
            foreach (var statement in block.ChildElements) {
                // A statement whose span lies outside the text ends the search for this name.
                if (statement.Span.Start < 0 || statement.Span.End > text.Length) {
                    break;
                }
                if (!Mentions(text.AsSpan(statement.Span.Start, statement.Span.Length), name)) {
                    continue;
                }

                // The first statement that mentions the name decides.
                if (!FirstSets(statement, name)) {
                    break;
                }

                set.Add(index);
                if (t.Kept.ContainsKey(index)) {
                    break;
                }

                // Each kept slot gets one "seen" local, created the first time and set to -1 in
                // `t.Start`. `TreeAssignment` compares it with `t.Calls`.
                var seen = t.Local(typeof(int), "seen");
                t.Start.Add(Expression.Assign(seen, Expression.Constant(-1)));
                t.Kept[index] = seen;
                break;
            }
        }
        return set;
    }

    // Whether the text holds the name as a whole word.
    private static bool Mentions(ReadOnlySpan<char> text, string name) {
        // The match is purely textual. For example, `x` in `max = x` first matches inside `max`
        // and is rejected by the preceding `a`; the search resumes one character on and accepts
        // the lone `x`. A match inside a string literal counts too.
        var start = 0;
        while (start <= text.Length - name.Length) {
            var found = text[start..].IndexOf(name.AsSpan(), StringComparison.Ordinal);
            if (found < 0) {
                return false;
            }

            found += start;
            var end = found + name.Length;
            if ((found == 0 || !NameChar(text[found - 1])) && (end == text.Length || !NameChar(text[end]))) {
                return true;
            }

            start = found + 1;
        }
        return false;
    }

    /// <summary>
    /// Letters, digits and `_` continue a name; any other character is a boundary.
    /// </summary>
    private static bool NameChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    // Whether the first statement of a `<do>` or `<let>` that names `name` is a plain
    // `name = …` whose value doesn't name it.
    private bool FirstSets(MarkupElement e, string name) {
        // Only `<do>` and `<let>` without a `name` attribute can qualify.
        if (e.Name is not ("do" or "let") || e.GetAttribute("name") is not null) {
            return false;
        }
        try {
            if (it.ContentOf(module, e) is not { } content) {
                return false;
            }
            foreach (var node in it.GetParse(module, content, Interpreter.ParseMode.Statements, false).Nodes) {
                if (!Names(node, name)) {
                    continue;
                }
                // The first node that names the variable decides. `x = 1` qualifies; `x = x + 1`,
                // `x += 1` and `y = x` don't.
                return node is AssignmentNode { Operator: "=" } a
                    && a.Target is VariableNode or IdentifierNode
                    && a.Name == name
                    && !Names(a.Value, name);
            }
        }
        catch (Exception) {
            // A syntax error in the element: the interpreter reports it where the
            // element runs.
            return false;
        }
        // Content in which no statement names the variable doesn't count as setting it.
        return false;
    }
}
