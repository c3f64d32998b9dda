using KScript.Syntax;
using KScript.Syntax.Markup;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Native = System.Double;

namespace KScript.Runtime;

// A block body's subset of the expression language, compiled once per file into
// delegates and expression trees. Every compiled node reads and compares through the
// same variable resolution, property access and operators the interpreter uses.
internal sealed partial class FastBlocks
{
    // Compiles a variable read. Without a lexical table the interpreter resolves it;
    // otherwise the candidate slots are read first and the outer scope after.
    private Expr Variable(VariableNode v, EvalContext ctx, Lex lex)
    {
        string name = v.Name;
        // A name no pattern lexeme can hold goes to the query's Variable.
        if (lex is null)
        { return new(e => it.Variable(name, v, e.Scope, ctx)); }
        int[] slots = lex.Candidates(name);
        // Compiled once here and shared by every read that misses the slot.
        Expr outside = OuterVariable(v, ctx, lex);
        return slots.Length switch
        {
            0 => outside,
                                                        1 => new Expr((Env e) =>
            {
                Cell[] cells = e.Slots;
                int c = slots[0];
                // A slot whose boxed side is Unset has no value yet, so the read falls back to the
                // outer scope.
                return cells[c].O != Unset
                        ? cells[c].Value
                        : outside.Invoke(e);
            }),
            _ => new(e => LexicalValue(e, outside, slots))
        };
    }

    // Compiles one node into an expression working on an Env. Returns null for what
    // cannot be compiled. `ctx` is the context the node's place is read at.
    private Expr CompileCore(ExprNode node, EvalContext ctx, Lex lex)
    {
        // A binary or member node that may be a compound stays with the interpreter.
        if ((node is BinaryNode or MemberNode) && Interpreter.MayBeCompound(node))
        { return null; }
        // A number literal is parsed once and memoised on the node, invariantly, so the decimal
        // point never depends on the current culture. A text with a template falls through to
        // null.
        return node switch
        {
            LiteralNode { FenceTag: not null } => null,
            LiteralNode { Kind: LiteralKind.Number } l
                when (l.Memo ??= WholeNumbers.TryParseBig(l.Value, out object o)
                    ? o : double.Parse(l.Value, NumberStyles.Float, CultureInfo.InvariantCulture)) is var n
                => new(e => n),
            LiteralNode { Kind: LiteralKind.Text, Template: null } l => new(e => l.Value),
            LiteralNode { Kind: LiteralKind.Flag } l when Boxes.Of(l.Value == "true") is var flag => new(e => flag),
            LiteralNode { Kind: LiteralKind.Null } => new(e => null),
                                                        VariableNode v => Variable(v, ctx, lex),
            ListNode { Items: var items } when items.All(i => i is not IdentifierNode) =>
                ListOf(items, ctx, lex),
            MapNode map => MapOf(map, ctx, lex),
            MemberNode m => Member(m, ctx, lex),
            IndexNode i => Index(i, ctx, lex),
            MethodCallNode c => Method(c, ctx, lex),
            CommandCallNode { ArgumentList: null } => null,
            CommandCallNode c => Command(c, ctx, lex),
            UnaryNode c => Unary(c, ctx, lex),
            BinaryNode b => Binary(b, ctx, lex),
            ChainNode ch => Chain(ch, ctx, lex),
            ConditionalNode k
                when Compile(k.Condition, ctx, lex) is var test
                && Compile(k.WhenTrue, ctx, lex) is var yes
                && Compile(k.WhenFalse, ctx, lex) is var no
                => new(e => Values.Truthy(test(e)) ? yes(e) : no(e)),
            _ => null
        };
    }

    // A list literal: each item compiled once, a fresh list built per read.
    private Expr ListOf(IEnumerable<ExprNode> nodes, EvalContext ctx, Lex lex)
    {
        Expr[] items = nodes.Select(i => Compile(i, ctx, lex)).ToArray();
        return new(e =>
        {
            // A fresh list on every read, so changing one result cannot affect the next.
            List<object> list = new(items.Length);
            foreach (Expr item in items) { list.Add(item(e)); }
            return list;
        });
    }

    // A map literal: keys fixed, values compiled once, a fresh table built per read.
    private Expr MapOf(MapNode map, EvalContext ctx, Lex lex)
    {
        string[] keys = map.Entries.Select(entry => entry.Key).ToArray();
        Expr[] values = map.Entries.Select(entry => Compile(entry.Value, ctx, lex)).ToArray();
        return new(e =>
        {
            Dictionary<string, object> table = new();
            // A repeated key keeps its last value rather than failing.
            for (int i = 0; i < keys.Length; i++) { table[keys[i]] = values[i](e); }
            return table;
        });
    }

    // A member read with all the checks and error contexts the interpreter gives it.
    private object MemberSlow(object t, Env env, MemberNode member, EvalContext ctx)
    {
        string name = member.Name;
        try
        {
            // A null target yields null for `?.`. Otherwise it fails with the interpreter's
            // null-field message.
            if (t is null)
            {
                if (member.NullSafe) { return null; }
                throw it.Fail(member, ctx, Interpreter.NullFieldMessage(name, Interpreter.SourceOf(member.Target, ctx)), "Null");
            }
            it.GuardPrivate(t, name, false, env.Scope, member, ctx);
            if (t is RefinedValue r && Neighbours.IsName(name))
            { it.GuardNeighbour(r, member, env.Scope, ctx); }
            // An unknown name on an enum type fails and lists the known members, but an empty name
            // skips this check.
            if (t is EnumType type && !type.ContainsKey(name) && name.Length > 0)
            { throw it.Fail(member, ctx, EnumType.NoMember(type.Name, name, type.Keys.ToList()), "Name"); }
            return it.GetMember(t, name, member, ctx);
        }
        catch (Exception ex) when (NeedsPlace(ex)) { throw Place(ex, member, ctx); }
    }

    // The exact failure, and the exact error.
    private object ReadIndex(object t, object k, IndexNode index, EvalContext ctx, Env env)
    {
        // Only a whole-valued double indexes a list here. A fractional index, or one outside int's
        // range, goes to the interpreter.
        if (t is List<object> list && k is double i && (int)i == i)
        {
            // A negative index counts from the end: −1 on a 3-item list reads item 2, while −4
            // becomes −1 and reads null instead of failing.
            if (i < 0) { i += list.Count; }
            return i < 0 || i >= list.Count ? null : list[(int)i];
        }
        try
        {
            // A string key gets the same privacy check as a member read.
            if (k is string name) { it.GuardPrivate(t, name, false, env.Scope, index, ctx); }
            return it.GetIndex(t, k, index, ctx);
        }
        catch (Exception ex) when (NeedsPlace(ex)) { throw Place(ex, index, ctx); }
    }

    /// <summary>
    /// Any error that still lacks a place gets this node's location, as the interpreter would
    /// report it.
    /// </summary>
    private object BinarySlow(string op, object a, object b, BinaryNode bin, EvalContext ctx)
    {
        try { return it.Binary(op, a, b, bin, ctx); }
        catch (Exception ex) when (NeedsPlace(ex)) { throw Place(ex, bin, ctx); }
    }

    private Expr Binary(BinaryNode bin, EvalContext ctx, Lex lex)
    {
        string op = bin.Operator;
        switch (op)
        {
            case "and":
            {
                // Short-circuiting.
                Expr l = Compile(bin.Left, ctx, lex), r = Compile(bin.Right, ctx, lex);
                // Gives a flag, not an operand's value. The right side runs only when the left is
                // truthy.
                return new(e => Values.Truthy(l(e)) && Values.Truthy(r(e)));
            }
            case "or":
           {
                Expr l = Compile(bin.Left, ctx, lex), r = Compile(bin.Right, ctx, lex);
                // Gives a flag as well. The right side runs only when the left is falsy.
                return new(e => Values.Truthy(l(e)) || Values.Truthy(r(e)));
           }
            case "??" or ".":
                return null;
        }
        // An equality against a bare command stays with the interpreter.
        if (op is "==" or "!=" or "===" or "!=="
            && (bin.Left is CommandCallNode { ArgumentList: null } || bin.Right is CommandCallNode { ArgumentList: null }))
        { return null; }
        // Both operands are evaluated, left before right, before the operator sees either.
        Expr left = Compile(bin.Left, ctx, lex), right = Compile(bin.Right, ctx, lex);
        return new(e => BinarySlow(op, left(e), right(e), bin, ctx));
    }

    // Arguments all plain and positional, or null when any is not.
    private Expr[] PlainArguments(IReadOnlyList<ArgumentNode> arguments, string callName, EvalContext ctx, Lex lex)
    {
        // A closure here could read the file's own binding, which the region then refuses.
        if (lex is not null && arguments.Any(a => a.Value is not null && UnsafeLambda(a.Value, lex)))
        { lex.Region.Refused = true; }
        Expr[] args = new Expr[arguments.Count];
        for (int i = 0; i < arguments.Count; i++)
        {
            ArgumentNode a = arguments[i];
            // A single named, flag or valueless argument leaves the whole call to the interpreter.
            if (a.Name is not null || a.Flag || a.Value is null) { return null; }
            // A text a command wants to inspect as it was written stays with the interpreter.
            if (Interpreter.TextAsWritten(a.Value, callName) is not null) { return null; }
            // No identifier, lambda, error, bare command, dotted member or "." operator anywhere in the argument.
            if (!a.Value.DescendantsAndSelf().All(static n => n is not (IdentifierNode or LambdaNode or ErrorNode
                or CommandCallNode { ArgumentList: null } or MemberNode { DottedName: not null }
                or BinaryNode { Operator: "." })))
            { return null; }
            args[i] = Compile(a.Value, ctx, lex);
        }
        return args;
    }

    // --- Frame slots ----------------------------------------------------------
    //
    // Numbers are passed unboxed, in a state array beside the lists of each for-each.
    private static Native[] NewState(int size) => new Native[size];
    private static object[][] NewLists(int size) => new object[size][];

    // A boxed number's or flag's value read in place.
    private static Expression BoxedNumber(Expression o) => Expression.Field(Expression.Call(AsNumberBox, o), NumberBoxValue);
    private static Expression BoxedFlag(Expression o) => Expression.Field(Expression.Call(AsFlagBox, o), FlagBoxValue);

    // A number held by the scope under the name, if there is one.
    private static bool ImportNumber(Env env, string name, out Native number)
    {
        // Only a double counts as a number; any other binding reports false with zero.
        if (env.Scope.TryGet(name, out object o) && o is double f)
        {
            number = f;
            return true;
        }
        number = 0d;
        return false;
    }

    // A name outside the file: the first candidate slot that holds a value, else the
    // scope's own binding (a number comes back as `Number` with its value in `number`).
    private static object Outside(Env env, int[] slots, string name, out Native number)
    {
        Cell[] cells = env.Slots;
        foreach (int c in slots)
        {
            // Candidates are tried in order, and the first slot whose boxed side is not Unset
            // wins, together with its unboxed side.
            if (cells[c].O != Unset) { number = cells[c].D; return cells[c].O; }
        }
        number = 0d;
        // A declared type is never imported and reads as Unset. A double comes back as the Number
        // marker with its value in `number`. The tuple only assigns the out value before yielding
        // Number.
        return !env.Scope.TryGet(name, out object o) || o is IDeclaredType ? Unset
            : o is double x ? (number = x, Number).Item2 : o;
    }

    // An element of the loop's state array.
    private static Expression StateAt(Expression state, int at)
        => Expression.ArrayAccess(state, Expression.Constant(at));

    // The scope's binding under the name, or `Unset` when it has none or holds a declared type.
    private static object ImportObject(Env env, string name)
        => env.Scope.TryGet(name, out object o) && o is not IDeclaredType ? o : Unset;

    // Whether the built-in commands the compiled code relies on are still the module's,
    // not shadowed by a callable in scope, and whether the module's methods and
    // extensions are unchanged.
    private static bool BuiltIns(Env env, Module module, string[] names, CommandDefinition[] commands, int methods)
    {
        for (int i = 0; i < names.Length; i++)
        {
            // A callable in scope under a built-in's name shadows it, so the compiled code no
            // longer applies.
            if (env.Scope.TryGet(names[i], out object held, true)
                && Values.Unwrap(held) is ICallable)
            { return false; }
            // The command must still be the very definition the code was compiled against.
            if (!module.Commands.TryGetValue(names[i], out CommandDefinition d) || d != commands[i])
            { return false; }
        }
        // A negative method count skips the check on methods and count extensions.
        return methods < 0
            || (module.Methods.Count == methods && !CountExtended(module)
                && (module.ProjectExtensions is null || module.ProjectExtensions.Modules.All(m => !CountExtended(m))));
    }

    // Whether the module extends `count` for any kind.
    private static bool CountExtended(Module module)
        => module.Extensions.Keys.Any(key => key.EndsWith(":count", StringComparison.Ordinal));

    // Plans a nest for a loop element: writes it until nothing more is asked for,
    // at most TreeAfter times. Returns null when loops are off or the nest cannot be written.
    private Nest PlanNest(MarkupElement e, Lex lex, Tree t)
    {
                                if (!Loops) { return null; }
        var nest = new Nest { Root = e };
        try
        {
            // Each write may ask for a different shape by setting Changed. The nest is accepted on
            // the first write that asks for nothing, and after TreeAfter tries it is given up.
            for (int tries = 0; tries < TreeAfter; tries++)
            {
                nest.Changed = false;
                try
                {
                    FRun run = WriteNest(nest, lex, t);
                    // Recorded so the final write can be checked against the same step count.
                    nest.Slack = run.Steps + 1;
                }
                catch (NotFast) when (nest.Changed) { }    // a shape that cannot be written asks again
                if (!nest.Changed) { return nest; }
            }
        }
        catch (NotFast) { }
                catch (Exception) { }
        return null;
    }

    // Writes a nest's body into the tree's method.
    private FRun WriteNest(Nest nest, Lex lex, Tree t)
    {
        // Created only on the first write, so every rewrite of the nest refers to the same locals.
        nest.Fc ??= nest.Local(typeof(long), "fc");
        nest.Fb ??= nest.Local(typeof(long), "fb");
        nest.Code ??= nest.Local(typeof(int), "code");
        nest.Numbers ??= nest.Local(typeof(object[]), "numbers");
        nest.True ??= nest.Local(typeof(object), "yes");
        nest.False ??= nest.Local(typeof(object), "no");
        // These belong to the tree rather than the nest, so the code after the nest can read the
        // loop state and bail code back.
        nest.FirstState ??= t.Local(typeof(Native[]), "state");
        nest.FirstLists ??= t.Local(typeof(object[][]), "lists");
        nest.FirstCode ??= t.Local(typeof(int), "code");
        nest.Bails ??= t.Local(typeof(int), "bails");
        var run = new FRun { N = nest, T = t, Module = module, Code = [] };
        ElementDefinition core = Core(nest.Root);
        if (nest.Root.Name == "for")
        { FastFor(nest.Root, core, lex, run, true); }
        else
        { FastWhile(nest.Root, lex, run, true); }
        return run;
    }

    // A variable's slot: unboxed while it holds a number, boxed while it holds
    // anything else, told apart by whether the boxed side is `Unset`.
    private static Expression CellOf(Nest nest, int slot, FieldInfo field)
        => Expression.Field(Expression.ArrayAccess(nest.Cells, Expression.Constant(slot)), field);

    // The finished tree: the nest rewritten once more, its assigned slots and loop
    // state loaded back into the tree's locals, the bail code handled, and control
    // dispatched to the target the code names.
    private Expression FinishNest(Nest nest, Lex lex, Tree t)
    {
        FRun full = null;
        // The nest is written once more only when nest.Left is 0. That write must change nothing
        // and take exactly the planned number of steps, or the tree just jumps past the nest.
        if (nest.Left is 0)
            try
            {
                nest.Changed = false;
                full = WriteNest(nest, lex, t);
                if (nest.Changed || full.Steps + 1 != nest.Slack) { full = null; }
            }
            catch (NotFast) { full = null; }

        var code = new List<Expression> { Expression.Label(nest.Dispatch) };
        if (full is null)
        {
            code.Add(Expression.Goto(nest.After));
            return Expression.Block(typeof(void), code);
        }

        // Only assigned slots are copied back into the tree's locals, in slot order.
        FVar[] set = [.. nest.Slots.Values.Where(v => v.Assigned).OrderBy(v => v.Slot)];
        nest.Method.Tree = MethodOf(nest, full);
        // Captured now, so later rewrites see the target count this dispatch was built with.
        var targets = nest.Targets.Count;
                                nest.Method.Rewrite = id => Rewrite(nest, lex, t, id, targets, set.Length);
        foreach (FVar v in set)
        {
            code.Add(Expression.Assign(t.O[v.Slot], CellField(t, v.Slot, CellO)));
            code.Add(Expression.Assign(t.D[v.Slot], CellField(t, v.Slot, CellD)));
        }
        foreach (FLoop loop in nest.Loops.Values)
        {
            if (loop.While) { continue; }
            // The state array keeps the executed step count at index 0, then four entries per
            // counted loop from 1 + 4 * Index: position, count, start and step. A loop with Index
            // 2 uses entries 9 to 12. While loops have no entries, and that layout must match what
            // the nest writes.
            int at = 1 + 4 * loop.Index;
            code.Add(Expression.Assign(loop.First.Items,
                loop.Each
                    ? Expression.ArrayIndex(nest.FirstLists, Expression.Constant(loop.Index))
                    : Expression.Constant(null, typeof(IReadOnlyList<object>))));
            code.Add(Expression.Assign(loop.First.I, Expression.Convert(StateAt(nest.FirstState, at), typeof(int))));
            code.Add(Expression.Assign(loop.First.Count, Expression.Convert(StateAt(nest.FirstState, at + 1), typeof(int))));
            code.Add(Expression.Assign(loop.First.From, StateAt(nest.FirstState, at + 2)));
            code.Add(Expression.Assign(loop.First.By, StateAt(nest.FirstState, at + 3)));
        }
        code.Add(Expression.AddAssign(t.Counted, Expression.Convert(StateAt(nest.FirstState, 0), typeof(long))));
        code.Add(t.Back());
        // A code at or above Gave is a bail. At or above Demoted it demotes the method, passing
        // code / Demoted − 1; otherwise it only counts the bail. Masking with Gave − 1 then leaves
        // the part that selects the jump target.
        code.Add(Expression.IfThen(Expression.GreaterThanOrEqual(nest.FirstCode, Expression.Constant(Gave)), Expression.Block(typeof(void),
            // A bail: demote the method when the code says so, count the bail otherwise.
            Expression.IfThenElse(Expression.GreaterThanOrEqual(nest.FirstCode, Expression.Constant(Demoted)),
                Expression.Call(Expression.Constant(nest.Method), FastLoop.DemoteMethod,
                    Expression.Subtract(Expression.Divide(nest.FirstCode, Expression.Constant(Demoted)), Expression.Constant(1))),
                Expression.PreIncrementAssign(nest.Bails)),
            Expression.AndAssign(nest.FirstCode, Expression.Constant(Gave - 1)))));
        // A code that names no target falls through to After, the same place an unfinished nest
        // goes.
        code.Add(Expression.Switch(typeof(void), nest.FirstCode,
            Expression.Goto(nest.After), null,
            nest.Targets.Select(target => Expression.SwitchCase(Expression.Goto(target.Key), Expression.Constant(target.Value)))));
        return Expression.Block(typeof(void), code);
    }
}
