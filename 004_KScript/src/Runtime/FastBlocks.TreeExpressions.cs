using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// The tree compiler for grouped block bodies: one lambda per block with every ordinary
/// variable in its typed `object[]` slot array, arithmetic on unboxed doubles, and every
/// run-time subtlety behind out-of-line slow helpers.
/// </summary>
internal sealed partial class FastBlocks
{
    // === expression codegen ===

    /// <summary>Compile one expression to a tree value; anything the fast path can't take
    /// is handed to Fallback.</summary>
    private Val TreeExpr(ExprNode node, EvalContext ctx, Lex lex, Tree t, List<Expression> code)
    {
        // Compound binary and member nodes never reach the cases below; they always take the
        // interpreter path.
        if ((node is BinaryNode || node is MemberNode) && Interpreter.MayBeCompound(node)) return Fallback(node, ctx, lex, t, code);
        switch (node)
        {
            case LiteralNode { FenceTag: null } literal:
                switch (literal.Kind)
                {
                    case LiteralKind.Number:
                    {
                        // The parse result is memoized on the node, so each literal is parsed once
                        // per node. A whole number may parse as a BigInteger.
                        var parsed = literal.Memo ??=
                            WholeNumbers.TryParseBig(literal.Value, out var big) ? big : double.Parse(literal.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                        // A non-double result stays a fixed value and never enters double
                        // arithmetic.
                        if (parsed is not double n) return Val.Fixed(parsed);
                        return Val.Num(Expression.Constant(n));
                    }
                    case LiteralKind.String when literal.Template == null:
                        return Val.Fixed(literal.Value);
                    case LiteralKind.Bool:
                        return Val.Flag(Expression.Constant(literal.Value == "true"));
                    case LiteralKind.Null:
                        return Val.Fixed(null);
                }
                return Fallback(node, ctx, lex, t, code);
            case VariableNode variable when lex != null:
                return TreeVariable(variable, ctx, lex, t, code);
            case IndexNode index:
            { var target = TreeExpr(index.Target, ctx, lex, t, code);   // node order matches interpretation
                var key = TreeExpr(index.Index, ctx, lex, t, code);
                var r = t.Temp(typeof(object)); var d = t.Temp(typeof(double));
                var slow = Expression.Label("slow"); var read = Expression.Label("read"); var mapPath = Expression.Label("map");
                // The map test runs only when the key may be a non-number. A key known to be a
                // number skips straight to the sequence test.
                if (target.Kind == Kind.Dual && key.IsNumber != true && key.Kind == Kind.Dual)
                {
                    // a map with a string key
                    code.Add(Expression.IfThen(Expression.Not(Expression.TypeEqual(target.O, typeof(Dictionary<string, object?>))), Expression.Goto(mapPath)));
                    code.Add(Expression.IfThen(Expression.Not(Expression.TypeIs(key.O, typeof(string))), Expression.Goto(slow)));
                    code.Add(Expression.Call(Expression.Convert(target.O, typeof(Dictionary<string, object?>)), MapTryGet, Expression.Convert(key.O, typeof(string)), r));
                    code.Add(Unboxed(r, d));
                    code.Add(Expression.Goto(read));
                }
                // This label is emitted even when the map block is not. A target that is not a map
                // falls through to the sequence test from here.
                code.Add(Expression.Label(mapPath));
                if (target.Kind == Kind.Dual && key.IsNumber != false)
                {   // a sequence with a number key
                    var sequence = t.Temp(typeof(List<object?>)); var position = t.Temp(typeof(int)); var count = t.Temp(typeof(int));
                    code.Add(Expression.IfThen(Expression.Not(Expression.TypeEqual(target.O, typeof(List<object?>))), Expression.Goto(slow)));
                    // A key whose type is unknown at compile time is tested at run time before the
                    // cast.
                    if (key.IsNumber is null) code.Add(Expression.IfThen(Expression.Not(key.NumberTest), Expression.Goto(slow)));
                    code.Add(Expression.Assign(position, Expression.Convert(key.N, typeof(int))));
                    // The int cast and compare back send any key that is not a whole number in int
                    // range to the slow path. For example, 2.5 becomes 2, and 2.0 does not equal
                    // 2.5. NaN also fails the compare.
                    code.Add(Expression.IfThen(Expression.NotEqual(Expression.Convert(position, typeof(double)), key.N), Expression.Goto(slow)));
                    code.Add(Expression.Assign(sequence, Expression.Convert(target.O, typeof(List<object?>))));
                    code.Add(Expression.Assign(count, Expression.Property(sequence, ListCount)));
                    // A negative position counts from the end. With a count of 3, a key of -1
                    // reads item 2.
                    code.Add(Expression.IfThen(Expression.LessThan(position, Expression.Constant(0)), Expression.AddAssign(position, count)));
                    // The unsigned compare checks both bounds in one test. A position still
                    // negative after the adjustment wraps to a huge value, so -5 with a count of 3
                    // gives null here and does not take the slow path.
                    code.Add(Expression.IfThenElse(Expression.LessThan(Expression.Convert(position, typeof(uint)), Expression.Convert(count, typeof(uint))),
                        Expression.Block(Expression.Assign(r, Expression.Property(sequence, ListItem, position)), Unboxed(r, d)),
                        Expression.Assign(r, Expression.Constant(null, typeof(object)))));
                    code.Add(Expression.Goto(read));
                }
                code.Add(Expression.Label(slow));
                // Every out-of-line helper call is bracketed by Leaving and Called.
                code.Add(t.Leaving()); code.Add(Expression.Assign(r, Expression.Call(Expression.Constant(this), ReadIndexAtMethod,
                    ColdBoxed(target), ColdBoxed(key), SiteOf(new Site { Node = index, Ctx = ctx }), t.Scope(), t.Slots)));
                code.Add(t.Called()); code.Add(Unboxed(r, d));
                code.Add(Expression.Label(read));
                return Val.Dual(r, d);
            }
            case MemberNode { Name: var member } access:
            { var target = TreeExpr(access.Target, ctx, lex, t, code);   // map member
                var r = t.Temp(typeof(object)); var d = t.Temp(typeof(double));
                var slow = Expression.Label("slow"); var read = Expression.Label("read");
                if (target.Kind == Kind.Dual)
                {
                    code.Add(Expression.IfThen(Expression.Not(Expression.TypeEqual(target.O, typeof(Dictionary<string, object?>))), Expression.Goto(slow)));
                    code.Add(Expression.Call(Expression.Convert(target.O, typeof(Dictionary<string, object?>)), MapTryGet, Expression.Constant(member), r));
                    code.Add(Unboxed(r, d));
                    code.Add(Expression.Goto(read));
                }
                code.Add(Expression.Label(slow));
                code.Add(t.Leaving()); code.Add(Expression.Assign(r, Expression.Call(Expression.Constant(this), MemberAtMethod, ColdBoxed(target), SiteOf(new Site { Node = access, Ctx = ctx }), t.Scope(), t.Slots)));
                code.Add(t.Called()); code.Add(Unboxed(r, d));
                code.Add(Expression.Label(read));
                return Val.Dual(r, d);
            }
            case UnaryNode { Operator: "not" } not:
                return Val.Flag(Expression.Not(TreeTruthy(not.Operand, ctx, lex, t, code)));
            case UnaryNode { Operator: "-" } negate:
            { var operand = TreeExpr(negate.Operand, ctx, lex, t, code);
                var r = t.Temp(typeof(object)); var d = t.Temp(typeof(double));
                var slow = Expression.Block(t.Leaving(),
                    Expression.Assign(r, Expression.Call(Expression.Constant(this), NegateAtMethod, ColdBoxed(operand), SiteOf(new Site { Node = negate, Ctx = ctx }))), t.Called(), Unboxed(r, d));
                if (operand.IsNumber == false) code.Add(slow);
                else
                {
                    // Zero is sent to NegateSlow along with non-numbers, so NegateSlow alone
                    // decides the result of negating zero.
                    var fast = Expression.NotEqual(operand.N, Expression.Constant(0d));   // NegateSlow: only a nonzero double is arithmetic
                    if (operand.IsNumber is null) fast = Expression.AndAlso(operand.NumberTest, fast);
                    // NumberTag in r marks that d holds the value, so nothing is boxed on the fast
                    // path.
                    code.Add(Expression.IfThenElse(fast, Expression.Block(Expression.Assign(d, Expression.Negate(operand.N)), Expression.Assign(r, NumberTag)), slow));
                }
                return Val.Dual(r, d);
            }
            case ConditionalNode conditional:
            { var test = TreeTruthy(conditional.Condition, ctx, lex, t, code);
                var r = t.Temp(typeof(object)); var d = t.Temp(typeof(double));
                var whenTrue = new List<Expression>();
                // Each branch builds its code in its own list, so its side effects run only when
                // that branch is taken. Into writes the result to the shared r and d.
                whenTrue.Add(Into(r, d, TreeExpr(conditional.WhenTrue, ctx, lex, t, whenTrue)));
                var whenFalse = new List<Expression>();
                whenFalse.Add(Into(r, d, TreeExpr(conditional.WhenFalse, ctx, lex, t, whenFalse)));
                code.Add(Expression.IfThenElse(test, Expression.Block(whenTrue), Expression.Block(whenFalse)));
                return Val.Dual(r, d);
            }
            case BinaryNode { Operator: "and" or "or" }:
                return Val.Flag(TreeTruthy(node, ctx, lex, t, code));
            case BinaryNode { Operator: "<=" or "<" or ">=" or ">" or "==" or "!=" } comparison when Comparable(comparison):
            { var a = TreeExpr(comparison.Left, ctx, lex, t, code); var b = TreeExpr(comparison.Right, ctx, lex, t, code);
                var all = BothNumbers(a, b);
                // A null from BothNumbers means both sides are numbers at compile time, so the
                // comparison is direct and needs no temps.
                if (all is null) return Val.Flag(Compared(comparison.Operator, a.N, b.N));
                var r = t.Temp(typeof(object)); var d = t.Temp(typeof(double));
                var slow = Expression.Block(t.Leaving(), Expression.Assign(r, SlowBinary(comparison, a, b, ctx)), t.Called(), Unboxed(r, d));
                // A constant test means the operands can never both be numbers, so only the slow
                // call is emitted.
                code.Add(all is ConstantExpression ? slow
                    : Expression.IfThenElse(all, Expression.Assign(r, Expression.Call(BoxBool, Compared(comparison.Operator, a.N, b.N))), slow));
                return Val.Dual(r, d);
            }
            // The operators excluded here, and any node that Comparable rejects, reach the default
            // fallback.
            case BinaryNode { Operator: not ("??" or "." or "===" or "!==") } arithmetic when Comparable(arithmetic):
            { var a = TreeExpr(arithmetic.Left, ctx, lex, t, code); var b = TreeExpr(arithmetic.Right, ctx, lex, t, code);
                return Arithmetic(arithmetic.Operator, a, b, () => SlowBinary(arithmetic, a, b, ctx), code, t);
            }
            case CommandCallNode command when command.ArgumentList == null || lex.Region.Names.Contains(command.Name) || PlainArguments(command.Arguments, command.Name, ctx, lex) == null:
                return Fallback(node, ctx, lex, t, code);   // no argument list, a bound name (a loop index), or a named/defaulted argument list CallPlain won't take
            case CommandCallNode command:
                return TreeCommand(command, ctx, lex, t, code);
            // A core method code of 0 means the name and count are not a core method, so the call
            // goes to the fallback.
            case MethodCallNode { Name: var method } call when Interpreter.CoreMethodCode(method, call.Arguments.Count) != 0
                && PlainArguments(call.Arguments, method, ctx, lex) != null:
                return TreeMethod(call, ctx, lex, t, code);
            default:
                return Fallback(node, ctx, lex, t, code);   // assignment heads, errors owned by the interpreter, etc.
        }
    }

    /// <summary>A command call: the arguments box once into an array; a block-local body
    /// first tries the closure's own function through CallAround, and on NotCalled (or
    /// otherwise) CallCommand resolves the callable and calls it plainly.</summary>
    private Val TreeCommand(CommandCallNode command, EvalContext ctx, Lex lex, Tree t, List<Expression> code)
    {
        var args = t.Temp(typeof(object[]), "args");
        var n = command.Arguments.Count;
        // Zero arguments share the empty array instead of allocating one.
        code.Add(Expression.Assign(args, n == 0 ? Expression.Constant(System.Array.Empty<object?>()) : Expression.Call(NewArgsMethod, Expression.Constant(n))));
        for (int i = 0; i < n; i++)
        { var value = TreeExpr(command.Arguments[i].Value, ctx, lex, t, code);
          // Arguments are compiled and stored in source order, each boxed into its slot.
          code.Add(Expression.Assign(Expression.ArrayAccess(args, Expression.Constant(i)), Boxed(value))); }
        var r = t.Temp(typeof(object)); var d = t.Temp(typeof(double));
        var dotted = command.Name.Contains('.');
        var site = SiteOf(new Site { Node = command, Ctx = ctx, Call = new CallSite(command, command.Arguments, ctx),
            Cache = dotted ? null : new CallCache(),   // a dotted name re-resolves each run
            // The around re-dispatch only serves an undotted name that is not a parameter
            // of the block; it keeps its own small function cache.
            Around = dotted || t.Parameter(command.Name) >= 0 ? null : new CallCache() });
        code.Add(t.Leaving());
        var call = Expression.Call(Expression.Constant(this), CallCommandMethod, t.Scope(), args, site);
        if (t.Parameters != null)
        {
            // Block-local bodies run with a stub Scope; without an own Scope try the
            // closure's function first, and when that comes back NotCalled fall to the
            // ordinary resolver.
            code.Add(Expression.Assign(r, Expression.Condition(
                Expression.ReferenceEqual(t.InScope, Expression.Constant(null, typeof(Scope))), Expression.Call(Expression.Constant(this), CallAroundMethod, t.Closure, args, site), NotCalledTag)));
            // NotCalledTag is compared by reference. When the body has its own Scope, the
            // condition yields the tag directly, so the ordinary resolver runs.
            code.Add(Expression.IfThen(Expression.ReferenceEqual(r, NotCalledTag), Expression.Assign(r, call)));
        }
        else
            code.Add(Expression.Assign(r, call));
        // Reload follows every call that can leave the tree, and comes before Called.
        code.Add(Reload(lex, t));
        code.Add(t.Called());
        code.Add(Unboxed(r, d));
        return Val.Dual(r, d);
    }

    /// <summary>A built-in method call. CoreMethod handles the built-in shapes; when it
    /// returns NotCore the call goes through MethodSlow to the user-method chain.</summary>
    private Val TreeMethod(MethodCallNode method, EvalContext ctx, Lex lex, Tree t, List<Expression> code)
    {
        var n = method.Arguments.Count;
        var target = t.Temp(typeof(object));
        var arg = t.Temp(typeof(object));
        code.Add(Expression.Assign(target, Boxed(TreeExpr(method.Target, ctx, lex, t, code))));
        // Only a single argument travels in arg; any other count passes null. The count is also
        // baked into the core method code.
        code.Add(Expression.Assign(arg, n == 1 ? Boxed(TreeExpr(method.Arguments[0].Value, ctx, lex, t, code)) : Expression.Constant(null, typeof(object))));
        var r = t.Temp(typeof(object)); var d = t.Temp(typeof(double));
        code.Add(Expression.Assign(r, Expression.Call(Expression.Constant(it), CoreMethodMethod,
            target, Expression.Constant(Interpreter.CoreMethodCode(method.Name, n)), arg, Expression.Constant(ctx.Module, typeof(Module)))));
        // NotCore is compared by reference; any other result, including null, is the call's value.
        code.Add(Expression.IfThen(Expression.ReferenceEqual(r, Expression.Constant(Interpreter.NotCore)), Expression.Block(t.Leaving(),
            Expression.Assign(r, Expression.Call(Expression.Constant(this), MethodSlowMethod, t.Scope(), target, arg, SiteOf(new Site { Node = method, Ctx = ctx }))), Reload(lex, t), t.Called())));
        code.Add(Unboxed(r, d));
        return Val.Dual(r, d);
    }

    /// <summary>The user-method tier behind a core method miss: InvokeMethod with the
    /// boxed argument; a failure gets its source position.</summary>
    private object MethodSlow(Scope scope, object? target, object? arg, object site)
    {
        var info = (Site)site;
        var call = (MethodCallNode)info.Node;
        var ctx = info.Ctx;
        var n = call.Arguments.Count;
        var arguments = new List<object?>(n);
        // The argument list holds arg only for a one-argument call; for any other count it stays
        // empty.
        if (n == 1) arguments.Add(arg);
        try { return it.InvokeMethod(target, call.Name, arguments, null, scope, ctx, call); }
        catch (Exception exception) when (NeedsPlace(exception)) { throw Place(exception, call, ctx); }
    }

    /// <summary>
    /// Kept as a method so the tree can call it with the count as a constant.
    /// </summary>
    private static object?[] NewArgs(int n) => new object?[n];

    /// <summary>Resolves and calls a command plainly: an undotted name reuses the function
    /// its site last saw in the scope, else resolves afresh and remembers a user function;
    /// a dotted name resolves through ResolveCallable each run. A failure gets its source
    /// position.</summary>
    private object CallCommand(Scope scope, object?[] args, object at)
    {
        var site = (Site)at;
        var command = (CommandCallNode)site.Node;
        var ctx = site.Ctx;
        var cache = site.Cache;
        try
        {
            var name = command.Name;
            object? callable;
            // With no cache, which means a dotted name, resolution runs on every call.
            if (cache is null) callable = it.ResolveCallable(name, scope, ctx, command);
            else
            {
                var seen = cache.Seen;   // this site's own function read cached with its scope
                // A null from SeenFunction sends resolution back through ResolveUndotted.
                callable = seen is not null ? scope.SeenFunction(name, seen) : null;
                if (callable is null)
                {
                    callable = it.ResolveUndotted(name, scope, ctx, command);
                    // Only user functions are cached; any other callable is resolved again on each
                    // run.
                    if (callable is UserFunction)
                    {
                        var found = scope.SeeFunction(name);
                        // The function is remembered only when the scope's entry holds the same
                        // function that was just resolved.
                        if (found is not null && ReferenceEquals(found.Function, callable))
                            cache.Seen = found;
                    }
                }
            }
            return it.CallResolvedPlain(callable, name, args, scope, ctx, command, site.Call!);
        }
        catch (Exception exception) when (NeedsPlace(exception)) { throw Place(exception, command, ctx); }
    }

    /// <summary>A block-local body's call of a function visible in its closure, through
    /// the site's own function cache. Anything it can't call plainly (no cache, no such
    /// function, a debugger attached, arguments the function won't take plainly) returns
    /// NotCalled.</summary>
    private object CallAround(Scope closure, object?[] args, object at)
    {
        var site = (Site)at;
        var cache = site.Around;
        // Dotted names and block parameters have no Around cache, so they always return NotCalled.
        if (cache is null) return NotCalled;
        var command = (CommandCallNode)site.Node;
        var name = command.Name;
        var seen = cache.Seen;
        var function = seen is not null ? closure.SeenFunction(name, seen) : null;
        if (function is null)
        {
            var found = closure.SeeFunction(name);
            if (found is null) return NotCalled;
            cache.Seen = found;
            function = found.Function;
        }
        // The cache is already updated at this point. A debugger or arguments the function won't
        // take plainly still send the call back to the ordinary resolver.
        if (it.Options.Debugger != null || !function.TakesPlain(args)) return NotCalled;
        try { return it.CallPlain(function, args); }
        catch (Exception exception) when (NeedsPlace(exception)) { throw Place(exception, command, site.Ctx); }
    }

    /// <summary>A variable read from the closure: a plain value comes back owned by the
    /// closure; a declared-type value or a miss gives the empty result.</summary>
    private static OuterValue ReadAround(Scope closure, object site)
    {
        var read = (OuterRead)site;
        if (closure.TryGet(read.Name, out var value) && (value is double || value is not IDeclaredType))
            return new OuterValue { Value = value, Own = 2 };
        return default;
    }

    /// <summary>Negation when the operand isn't a nonzero number: a native type's own
    /// negation, a BigInteger settle, else a number conversion with the "'-'" detail;
    /// a failure gets its source position.</summary>
    private object? NegateSlow(object? value, UnaryNode unary, EvalContext ctx)
    {
        var v = Values.Unwrap(value);
        // Only a nonzero double is negated here. Zero falls through to the same chain as every
        // other value.
        if (v is double d) { if (d != 0d) return Boxes.Of(-d); }
        // The order matters: a native type's own negation comes first, then a BigInteger, and only
        // then a number conversion, which may throw with the "'-'" detail.
        try { return NativeTypeRegistry.TryNegate(v, out var negated) ? negated
            : v is System.Numerics.BigInteger b ? WholeNumbers.Settle(-b)
            : -Values.ToNumber(v, "'-'" + Interpreter.Where(unary, ctx)); }
        catch (Exception exception) when (NeedsPlace(exception)) { throw Place(exception, unary, ctx); }
    }
}
