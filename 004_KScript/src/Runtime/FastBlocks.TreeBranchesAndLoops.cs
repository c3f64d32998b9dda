/*
 * Compiles markup `if`/`elif`/`else` chains, `while` loops and `for` loops into LINQ expression
 * trees, and returns null when an element's shape can't be compiled. A shared `chain` variable
 * links branches: Branch sets it held or failed, `elif` and `else` read it, and when it equals
 * NoChain they go to the interpreter through Misplaced. While a loop body is built, its break and
 * continue labels and a one-slot counter sit on the Tree's Loops and Left stacks. When PlanNest
 * returns a nest, it is listed in `t.Nests` only while that loop is built, and SecondCopy appends
 * its finishing code after the loop. Expressions the tree can't handle run through Fallback, which
 * calls the interpreter and reloads slots unless Pure holds.
 */
namespace KScript.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using KScript.Syntax;
using KScript.Syntax.Markup;

/// <summary>
/// Compiles a block's body into an expression tree, handing what it can't compile to the interpreter.
/// </summary>
internal sealed partial class FastBlocks {
    /// <summary>
    /// True when any node in the tree is a variable, identifier, assignment or command call with
    /// this name, a literal with a fence tag, or any node kind outside the listed ones. With a null
    /// name, as Pure passes, the name tests match only nodes whose name is null.
    /// </summary>
    private static bool Names(ExprNode node, string? name) {
        return node.DescendantsAndSelf().Any(n => n is VariableNode v ? v.Name == name : n is IdentifierNode i ? i.Name == name : n is AssignmentNode a ? a.Name == name : n is CommandCallNode c ? c.Name == name : n is LiteralNode l ? l.FenceTag != null : n is not (ArgumentNode or MethodCallNode or CallNode or MemberNode or IndexNode or UnaryNode or ChainNode or BinaryNode or ConditionalNode or ListNode or MapNode or MapEntryNode or RangeNode));
    }

    /// <summary>
    /// With no `test` attribute TreeTest returns null, and so does this method. The statements that
    /// evaluate the test go into `code` ahead of the branch, so they run first.
    /// </summary>
    private Expression? TreeIf(MarkupElement e, Lex lex, ParameterExpression chain, Tree t) {
        var code = new List<Expression>();
        var test = TreeTest(e, lex, t, code);
        if (test == null)
            return null;
        code.Add(Branch(test, TreeBody(e, lex, t), chain));
        return Expression.Block(typeof(void), code);
    }

    /// <summary>
    /// Runs the body and marks the chain held when the test passes, or marks it failed.
    /// </summary>
    private static Expression Branch(Expression test, Expression body, ParameterExpression chain) {
        return Expression.IfThenElse(test, Expression.Block(typeof(void), body, Expression.Assign(chain, ChainHeld)), Expression.Assign(chain, ChainFailed));
    }

    /// <summary>
    /// Three cases on `chain`: NoChain sends the element to the interpreter; ChainFailed evaluates
    /// this test and branches; ChainHeld does nothing. A held chain stays held, so every later
    /// `elif` and `else` in it is skipped.
    /// </summary>
    private Expression? TreeElif(MarkupElement e, Lex lex, ParameterExpression chain, Tree t) {
        var code = new List<Expression>();
        var test = TreeTest(e, lex, t, code);
        if (test == null)
            return null;
        code.Add(Branch(test, TreeBody(e, lex, t), chain));
        return Expression.IfThenElse(Expression.Equal(chain, NoChain), Misplaced(e, lex, chain, t), Expression.IfThen(Expression.Equal(chain, ChainFailed), Expression.Block(typeof(void), code)));
    }

    private Expression TreeElse(MarkupElement e, Lex lex, ParameterExpression chain, Tree t) {
        // After its check, `else` always resets `chain` to NoChain, so a further `elif` or `else`
        // finds no chain and is run by the interpreter.
        return Expression.IfThenElse(Expression.Equal(chain, NoChain), Misplaced(e, lex, chain, t), Expression.Block(typeof(void), Expression.IfThen(Expression.Equal(chain, ChainFailed), TreeBody(e, lex, t)), Expression.Assign(chain, NoChain)));
    }

    /// <summary>
    /// A branch that follows no chain runs through the interpreter.
    /// </summary>
    private Expression Misplaced(MarkupElement e, Lex lex, ParameterExpression chain, Tree t) {
        // The interpreter receives the current chain value, and its return value becomes the new
        // chain. `t.Leaving()` runs before the call and `t.Back()` after it, followed by
        // TakePending.
        var statement = Interpreted(e, lex);
        return Expression.Block(typeof(void), t.Leaving(), Expression.Assign(chain, Expression.Call(RunStatementMethod, Expression.Constant(statement, typeof(object)), t.Scope(), t.Slots, chain)), t.Back(), TakePending(t));
    }

    /// <summary>
    /// While `write` builds the body, nested break and continue code can find this loop's labels on
    /// `t.Loops` and the counter on `t.Left`. The `finally` pops both stacks even when `write`
    /// throws, so enclosing loops see their own entries again.
    /// </summary>
    private Expression LoopBody(Func<Expression> write, Lex inner, LabelTarget brk, LabelTarget cont, Tree t) {
        Expression body;
        var left = new int[1];
        t.Loops.Push((brk, cont));
        t.Left.Push(left);
        try {
            body = write();
        }
        finally {
            t.Left.Pop();
            t.Loops.Pop();
        }
        // When the counter is still zero after the body is built, no try/catch is emitted.
        // Otherwise BreakSignal and ContinueSignal are caught, the inner region's slots are
        // reloaded and `t.Called()` runs before jumping to the break or continue label.
        if (left[0] == 0)
            return Expression.Block(typeof(void), body);
        return Expression.TryCatch(Expression.Block(typeof(void), body),
            Expression.Catch(typeof(BreakSignal), Expression.Block(typeof(void), Reload(inner, t), t.Called(), Expression.Goto(brk))),
            Expression.Catch(typeof(ContinueSignal), Expression.Block(typeof(void), Reload(inner, t), t.Called(), Expression.Goto(cont))));
    }

    /// <summary>
    /// Returns null when TreeTest does, i.e. when there is no `test` attribute.
    /// </summary>
    private Expression? TreeWhile(MarkupElement e, Lex lex, ParameterExpression chain, Tree t) {
        var code = new List<Expression>();
        var test = TreeTest(e, lex, t, code);
        if (test == null)
            return null;
        // The child region must exist; a loop without one throws instead of compiling.
        var inner = lex.Child(e) ?? throw new InvalidOperationException("A loop the region didn't see.");
        var brk = Expression.Label("break");
        var cont = Expression.Label("continue");
        // When a nest is planned, it is added to `t.Nests` and the test is built again from a
        // cleared list. The first build's statements are dropped, so only code built with the nest
        // registered is kept.
        var nest = PlanNest(e, lex, t);
        if (nest != null) {
            t.Nests.Add(nest);
            code.Clear();
            test = TreeTest(e, lex, t, code);
        }
        try {
            var body = LoopBody(() => TreeBody(e, lex, t), inner, brk, cont, t);
            var pass = new List<Expression>();
            // Each pass runs in this order: turn start (only inside a nest), mark, step, the
            // test's statements, exit on a false test, body. The continue label comes last, so
            // `continue` goes straight to the next test.
            if (t.Nest != null)
                pass.Add(TurnStart(nest, e, t));
            pass.Add(Mark(e, t));
            pass.Add(t.Step());
            pass.AddRange(code);
            pass.Add(Expression.IfThen(Expression.Not(test!), Expression.Goto(brk)));
            pass.Add(body);
            pass.Add(Expression.Label(cont));
            var block = new List<Expression>();
            // The nest's Bails counter is zeroed each time the loop is entered, before the first
            // pass.
            if (nest != null)
                block.Add(Expression.Assign(nest.Bails, Expression.Constant(0)));
            block.Add(Expression.Loop(Expression.Block(typeof(void), pass), brk));
            if (nest != null)
                block.AddRange(SecondCopy(nest, lex, t));
            // Once the loop ends, the chain is reset to NoChain, so an `else` after a `while` is
            // handed to the interpreter.
            block.Add(Expression.Assign(chain, NoChain));
            return Expression.Block(typeof(void), block);
        }
        finally {
            // The nest is removed even when building fails, so sibling elements never see it.
            if (nest != null)
                t.Nests.Remove(nest);
        }
    }

    /// <summary>
    /// On a normal exit, control jumps over FinishNest to `past`. The finishing code runs only when
    /// something jumps into it, and `nest.After` is reachable only by a jump to that label.
    /// </summary>
    private IEnumerable<Expression> SecondCopy(Nest nest, Lex lex, Tree t) {
        var past = Expression.Label("past");
        return new Expression[] { Expression.Goto(past), FinishNest(nest, lex, t), Expression.Label(past), Expression.Label(nest.After), Expression.Empty() };
    }

    private Expression? TreeFor(MarkupElement e, ElementDefinition def, Lex lex, ParameterExpression chain, Tree t) {
        // Only the `each ... in ...` form compiles; a missing `each` or `in`, or any `at`
        // attribute, returns null.
        if (e.GetAttribute("each") == null || e.GetAttribute("in") == null || e.GetAttribute("at") != null)
            return null;
        var inner = lex.Child(e) ?? throw new InvalidOperationException("A loop the region didn't see.");
        // For example, `each="$k, $v"` yields `["k", "v"]`. Blank parts are dropped, so `"$a,"`
        // yields just `["a"]`.
        var names = e.GetAttribute("each")!.ValueText.Split(',').Select(n => n.Trim().TrimStart('$')).Where(n => n.Length > 0).ToArray();
        // Zero names, more than two names, or an inner region with a `loop` or ` loop item` slot
        // all leave the loop uncompiled.
        if (names.Length == 0 || names.Length > 2 || inner.Slots.ContainsKey("loop") || inner.Slots.ContainsKey(" loop item"))
            return null;
        var first = inner.Slots[names[0]];
        // `second` is -1 when there is only one name; the builder tests `second >= 0` to choose
        // the key-and-value form.
        var second = names.Length > 1 ? inner.Slots[names[1]] : -1;
        var nest = PlanNest(e, lex, t);
        if (nest != null)
            t.Nests.Add(nest);
        try {
            return TreeFor(e, def, lex, chain, t, inner, names, first, second, nest);
        }
        finally {
            if (nest != null)
                t.Nests.Remove(nest);
        }
    }

    private Expression TreeFor(MarkupElement e, ElementDefinition def, Lex lex, ParameterExpression chain, Tree t, Lex inner, string[] names, int first, int second, Nest? nest) {
        var loop = new ForLoop {
            t = t,
            e = e,
            def = def,
            lex = lex,
            chain = chain,
            owner = this,
            inner = inner,
            self = Expression.Constant(this),
        };
        // Inside a nest, the loop's counters and items come from this element's turn, so they are
        // the variables the turn code uses. Otherwise they are fresh temporaries.
        var turn = t.Nest != null ? t.TurnOf(e) : null;
        loop.items = turn?.Items ?? t.Temp(typeof(IReadOnlyList<object>), "items");
        loop.range = t.Temp(typeof(NumberRange), "range");
        loop.keys = t.Local(typeof(object[]), "keys");
        loop.count = turn?.Count ?? t.Temp(typeof(int), "count");
        loop.from = turn?.From ?? t.Temp(typeof(double), "from");
        loop.by = turn?.By ?? t.Temp(typeof(double), "by");
        loop.i = turn?.I ?? t.Temp(typeof(int), "i");
        // Items are cleared first, so a later check never sees a list left from an earlier run.
        var code = new List<Expression> { Expression.Assign(loop.items, Expression.Constant(null, typeof(IReadOnlyList<object>))) };
        var source = e.GetAttribute("in")!;
        // A source that parses as a range with both a start and an end takes the numeric path;
        // anything else is evaluated as a general source.
        var rangeNode = source.Value != null && it.GetParse(module, source.Value, Interpreter.ParseMode.Expression, false).Root is RangeNode { Start: not null, End: not null } r ? r : null;
        if (rangeNode != null) {
            var ctx = new EvalContext(module, source.Value!);
            var start = TreeExpr(rangeNode.Start, ctx, lex, t, code);
            var end = TreeExpr(rangeNode.End, ctx, lex, t, code);
            var step = rangeNode.Step == null ? default : TreeExpr(rangeNode.Step, ctx, lex, t, code);
            var general = loop.Walk(Expression.Call(Expression.Constant(it), LoopRangeMethod, Expression.Constant(rangeNode), ColdBoxed(start), ColdBoxed(end), rangeNode.Step != null ? ColdBoxed(step) : Expression.Constant(null), Expression.Constant(ctx)));
            Expression? numeric = null;
            // Bounds known to be non-numeric make `numeric` the constant false. Bounds of unknown
            // type add runtime number tests joined by AndAlso. Bounds known to be numbers add
            // nothing, so `numeric` stays null.
            foreach (var v in rangeNode.Step != null ? new[] { start, end, step } : new[] { start, end }) {
                if (v.IsNumber == false)
                    numeric = Expression.Constant(false);
                else if (v.IsNumber == null)
                    numeric = numeric == null ? v.NumberTest : Expression.AndAlso(numeric, v.NumberTest);
            }
            // A constant here means some bound is known not to be a number, so only the general
            // range walk is emitted.
            if (numeric is ConstantExpression) {
                code.Add(general);
            }
            else {
                // The counted form starts at `start` and steps by `step` if given, else by ±1. For
                // example, 5 to 1 gives `by` = -1 because 1 < 5. A negative count from
                // LoopCountMethod falls back to the general walk.
                var counted = Expression.Block(typeof(void),
                    Expression.Assign(loop.from, start.N),
                    Expression.Assign(loop.by, rangeNode.Step != null ? step.N : Expression.Condition(Expression.GreaterThanOrEqual(end.N, start.N), Expression.Constant(1d), Expression.Constant(-1d))),
                    Expression.Assign(loop.count, Expression.Call(LoopCountMethod, loop.from, end.N, loop.by, Expression.Constant(rangeNode.Inclusive))),
                    Expression.IfThen(Expression.LessThan(loop.count, Expression.Constant(0)), general));
                // When `numeric` is null, every bound is known to be a number and no runtime test
                // is needed.
                code.Add(numeric == null ? counted : Expression.IfThenElse(numeric, counted, general));
            }
        }
        else {
            // A non-range source is evaluated by the interpreter. Afterwards the slots are
            // reloaded unless the source expression is Pure.
            var walked = LoopSource(e, lex);
            var walk = t.Temp(typeof(object), "walk");
            code.Add(t.Leaving());
            code.Add(Expression.Assign(walk, Expression.Call(RunExprMethod, Expression.Constant(walked, typeof(object)), t.Scope(), t.Slots)));
            if (!Pure(it.GetParse(module, source.Value, Interpreter.ParseMode.Expression, false).Root))
                code.Add(Reload(lex, t));
            var copy = t.Temp(typeof(object[]), "copy");
            // Only an exact `List<object>` (TypeEqual excludes subclasses) is copied to an array
            // with no keys and its length as the count. Any other value goes through `loop.Walk`.
            code.Add(Expression.IfThenElse(Expression.TypeEqual(walk, typeof(List<object>)),
                Expression.Block(typeof(void),
                    Expression.Assign(copy, Expression.Call(Expression.Convert(walk, typeof(List<object>)), ListToArray)),
                    Expression.Assign(loop.items, copy),
                    Expression.Assign(loop.keys, Expression.Constant(null, typeof(object[]))),
                    Expression.Assign(loop.count, Expression.ArrayLength(copy)),
                    t.Called()),
                loop.Walk(walk)));
        }
        var brk = Expression.Label("break");
        var cont = Expression.Label("continue");
        var kept = Kept(e, inner, t);
        var pass = new List<Expression>();
        // At the start of each pass, every slot the inner region owns is reset, except the loop
        // variables and the slots Kept returns.
        foreach (var slot in inner.Own) {
            if (slot != first && slot != second && !kept.Contains(slot))
                pass.Add(Reset(t, slot));
        }
        // The current number is `from + i * by`; for example, from 10 by -2 at i = 3 gives 4.
        loop.number = Val.Num(Expression.Add(loop.from, Expression.Multiply(Expression.Convert(loop.i, typeof(double)), loop.by)));
        // With two names, the first gets the key: the index `i` as a number when there are no
        // keys, otherwise `keys[i]` unboxed to a value that also holds its number. The second gets
        // the item.
        if (second >= 0) {
            var key = Expression.Variable(typeof(object), "key");
            var keyNumber = Expression.Variable(typeof(double), "keyNumber");
            pass.Add(Expression.IfThenElse(Expression.Equal(loop.keys, Expression.Constant(null, typeof(object[]))),
                Store(t, first, Val.Num(Expression.Convert(loop.i, typeof(double)))),
                Expression.Block(typeof(void), new[] { key, keyNumber },
                    Expression.Assign(key, Expression.ArrayIndex(loop.keys, loop.i)),
                    Unboxed(key, keyNumber),
                    Store(t, first, Val.Dual(key, keyNumber)))));
            pass.Add(loop.Bind(second));
        }
        else {
            pass.Add(loop.Bind(first));
        }
        pass.Add(LoopBody(loop.Body, inner, brk, cont, t));
        code.Add(Expression.Assign(loop.i, Expression.Constant(0)));
        if (nest != null)
            code.Add(Expression.Assign(nest.Bails, Expression.Constant(0)));
        // Passes stop once `i` reaches `count`, so a count of zero runs none. The continue label
        // sits before the increment, so `continue` still moves on to the next item.
        code.Add(Expression.Loop(Expression.Block(typeof(void),
            Expression.IfThen(Expression.GreaterThanOrEqual(loop.i, loop.count), Expression.Goto(brk)),
            turn != null ? TurnStart(nest, e, t) : Expression.Empty(),
            Expression.Block(typeof(void), pass),
            Expression.Label(cont),
            Expression.PreIncrementAssign(loop.i)), brk));
        if (nest != null)
            code.AddRange(SecondCopy(nest, lex, t));
        // The chain is held when there was at least one item and failed otherwise, so a following
        // `else` runs its body only for an empty loop.
        code.Add(Expression.Assign(chain, Expression.Condition(Expression.GreaterThan(loop.count, Expression.Constant(0)), ChainHeld, ChainFailed)));
        return Expression.Block(typeof(void), code);
    }

    private IReadOnlyList<object> LoopItems(MarkupElement e, ElementDefinition def, Lex lex, Env env, bool? chain, object source, out object[]? keys) {
        keys = null;
        // A NumberRange is returned as it is and a `List<object>` is copied to an array; neither
        // has keys. Every other source goes through CorePackage.ForItems, which also supplies the
        // keys.
        switch (Values.Unwrap(source)) {
            case NumberRange range:
                return range;
            case List<object> list:
                return list.ToArray();
        }
        var (items, found, _) = CorePackage.ForItems(new ElementRun(it, module, e, def, Materialize(env, lex), chain), () => source);
        keys = found;
        return items;
    }

    private Expression? TreeTest(MarkupElement e, Lex lex, Tree t, List<Expression> code) {
        var test = e.GetAttribute("test");
        if (test == null)
            return null;
        // A `test` attribute with no value counts as always true.
        if (test.Value == null)
            return Expression.Constant(true);
        var parse = it.GetParse(module, test.Value, Interpreter.ParseMode.Expression, false);
        return TreeTruthy(parse.Root, new EvalContext(module, test.Value), lex, t, code);
    }

    private Val TreeText(DecodedText text, Lex lex, Tree t, List<Expression> code) {
        var parse = it.GetParse(module, text, Interpreter.ParseMode.Expression, false);
        return TreeExpr(parse.Root, new EvalContext(module, text), lex, t, code);
    }

    private static bool Pure(ExprNode node) {
        // Pure means Names with a null name finds nothing and the tree has no assignment. When
        // Pure holds, callers skip reloading slots after an interpreter call.
        return !Names(node, null) && !node.DescendantsAndSelf().Any(n => n is AssignmentNode);
    }

    /// <summary>
    /// Runs an expression the tree can't compile through the interpreter.
    /// </summary>
    private Val Fallback(ExprNode node, EvalContext ctx, Lex lex, Tree t, List<Expression> code) {
        // The node is compiled for the interpreter and run with the Tree's scope and slots. The
        // boxed result is also unboxed into a number temporary, and both are returned together as
        // a value that holds each.
        var compiled = Compile(node, ctx, lex);
        var boxed = t.Temp(typeof(object), null);
        var number = t.Temp(typeof(double), null);
        code.Add(t.Leaving());
        code.Add(Expression.Assign(boxed, Expression.Call(RunExprMethod, Expression.Constant(compiled, typeof(object)), t.Scope(), t.Slots)));
        if (!Pure(node))
            code.Add(Reload(lex, t));
        code.Add(t.Called());
        code.Add(Unboxed(boxed, number));
        return Val.Dual(boxed, number);
    }

    /// <summary>
    /// The state a compiled `for` shares with the parts that build its passes.
    /// </summary>
    private sealed partial class ForLoop {
        internal FastBlocks owner = null!;
        internal Tree t = null!;
        internal MarkupElement e = null!;
        internal ElementDefinition def = null!;
        internal Lex lex = null!;
        internal ParameterExpression chain = null!;
        internal Lex inner = null!;
        internal Expression self = null!;
        internal ParameterExpression items = null!;
        internal ParameterExpression range = null!;
        internal ParameterExpression keys = null!;
        internal ParameterExpression count = null!;
        internal ParameterExpression from = null!;
        internal ParameterExpression by = null!;
        internal ParameterExpression i = null!;
        /// <summary>
        /// The current range value, `from + i * by`, which the pass builders read.
        /// </summary>
        internal Val number;
    }
}
