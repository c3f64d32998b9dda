using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    /// <summary>
    /// The compilation levels this build has: plain blocks, regions over slots, expression trees, and
    /// the loop nests inside the trees.
    /// </summary>
    internal const bool Enabled = true, Regions = true, Trees = true, Loops = true;

    /// <summary>The core statements a region may compile; any other element keeps the region with the interpreter.</summary>
    private static readonly HashSet<string> RegionStatements = new(StringComparer.Ordinal)
        { "let", "set", "do", "if", "elif", "else", "for", "while", "break", "continue", "return" };

    // ---- markers: a slot not yet declared, a number held unboxed in D, a call that didn't happen ----

    internal static readonly object Unset = new Marker("unset");
    internal static readonly object Number = new Marker("number");
    private static readonly object NotCalled = new Marker("not called");
    /// <summary>The return a compiled body hands back; its value is in <see cref="ReturnedValue"/>.</summary>
    private static readonly ControlSignal Returning = new ReturnSignal(null);

    private static readonly Expression NumberTag = Expression.Constant(Number, typeof(object));
    private static readonly Expression UnsetTag = Expression.Constant(Unset, typeof(object));
    private static readonly Expression NotCalledTag = Expression.Constant(NotCalled, typeof(object));
    // The chain of an if/elif/else in a tree: 0 no chain, 1 taken, 2 not taken (see ChainOf).
    private static readonly Expression NoChain = Expression.Constant(0), ChainHeld = Expression.Constant(1), ChainFailed = Expression.Constant(2);

    private sealed class Marker(string name)
    {
        public override string ToString() => name;
    }

    // ---- reflection handles the generated trees call and read ----

    private static MethodInfo Own(string name, params Type[] types) => types.Length == 0
        ? typeof(FastBlocks).GetMethods(Any).First(m => m.Name == name)
        : typeof(FastBlocks).GetMethod(name, Any, types)!;

    private static readonly FieldInfo SlotsField = typeof(Env).GetField(nameof(Env.Slots))!;
    private static readonly FieldInfo EnvScopeField = typeof(Env).GetField(nameof(Env.Scope))!;
    private static readonly ConstructorInfo EnvConstructor = typeof(Env).GetConstructor([typeof(Scope), typeof(Cell[])])!;
    private static readonly FieldInfo CellO = typeof(Cell).GetField(nameof(Cell.O))!;
    private static readonly FieldInfo CellD = typeof(Cell).GetField(nameof(Cell.D))!;
    private static readonly FieldInfo PendingField = typeof(Interpreter).GetField(nameof(Interpreter.Pending), Any)!;
    private static readonly FieldInfo ReturnedField = typeof(FastBlocks).GetField(nameof(ReturnedValue), Any)!;
    private static readonly FieldInfo StepsField = typeof(Interpreter).GetField(nameof(Interpreter.steps), Any)!;
    private static readonly FieldInfo StepStopField = typeof(Interpreter).GetField(nameof(Interpreter.stepStop), Any)!;
    private static readonly FieldInfo StepLimitField = typeof(Interpreter).GetField(nameof(Interpreter.stepLimit), Any)!;
    private static readonly MethodInfo StepCheckMethod = typeof(Interpreter).GetMethod(nameof(Interpreter.StepCheck), Any)!;
    private static readonly MethodInfo LoopRangeMethod = typeof(Interpreter).GetMethod(nameof(Interpreter.LoopRange), Any)!;
    private static readonly MethodInfo CoreMethodMethod = typeof(Interpreter).GetMethod(nameof(Interpreter.CoreMethod), Any)!;

    private static readonly PropertyInfo ListCount = typeof(List<object>).GetProperty(nameof(List<object>.Count))!;
    private static readonly PropertyInfo ListItem = typeof(List<object>).GetProperty("Item")!;
    private static readonly MethodInfo ListAdd = typeof(List<object>).GetMethod(nameof(List<object>.Add))!;
    private static readonly MethodInfo ListToArray = typeof(List<object>).GetMethod(nameof(List<object>.ToArray))!;
    // A list's own array, length and version, read in place by the loop nests.
    private static readonly FieldInfo ListItems = typeof(List<object>).GetField("_items", Any)!;
    private static readonly FieldInfo ListSize = typeof(List<object>).GetField("_size", Any)!;
    private static readonly FieldInfo ListVersion = typeof(List<object>).GetField("_version", Any)!;
    private static readonly MethodInfo MapTryGet = typeof(Dictionary<string, object?>).GetMethod(nameof(Dictionary<string, object?>.TryGetValue))!;
    private static readonly PropertyInfo MapItem = typeof(Dictionary<string, object?>).GetProperty("Item")!;

    private static readonly MethodInfo BoxNumber = typeof(Boxes).GetMethod(nameof(Boxes.Of), [typeof(double)])!;
    private static readonly MethodInfo BoxBool = typeof(Boxes).GetMethod(nameof(Boxes.Of), [typeof(bool)])!;
    private static readonly MethodInfo AsNumberBox = Own(nameof(NumberBoxOf));
    private static readonly FieldInfo NumberBoxValue = typeof(StrongBox<double>).GetField(nameof(StrongBox<double>.Value))!;
    private static readonly MethodInfo AsFlagBox = Own(nameof(FlagBoxOf));
    private static readonly FieldInfo FlagBoxValue = typeof(StrongBox<bool>).GetField(nameof(StrongBox<bool>.Value))!;

    private static readonly MethodInfo AbsMethod = typeof(Math).GetMethod(nameof(Math.Abs), [typeof(double)])!;
    private static readonly MethodInfo FloorMethod = typeof(Math).GetMethod(nameof(Math.Floor), [typeof(double)])!;
    private static readonly MethodInfo CeilingMethod = typeof(Math).GetMethod(nameof(Math.Ceiling), [typeof(double)])!;
    private static readonly MethodInfo PowMethod = typeof(Math).GetMethod(nameof(Math.Pow), [typeof(double), typeof(double)])!;
    private static readonly MethodInfo BitsMethod = typeof(BitConverter).GetMethod(nameof(BitConverter.DoubleToInt64Bits), [typeof(double)])!;
    private static readonly MethodInfo TruthyMethod = typeof(Values).GetMethod(nameof(Values.Truthy), [typeof(object)])!;
    private static readonly MethodInfo LoopCountMethod = Own(nameof(LoopCount));
    private static readonly MethodInfo AsListMethod = Own(nameof(ListOf), typeof(object));

    private static readonly MethodInfo AssignOutsideAtMethod = Own(nameof(AssignOutsideAt));
    private static readonly MethodInfo AssignOutsideOrDeclareAtMethod = Own(nameof(AssignOutsideOrDeclareAt));
    private static readonly MethodInfo AssignThroughAtMethod = Own(nameof(AssignThroughAt));
    private static readonly MethodInfo BinaryAtMethod = Own(nameof(BinaryAt));
    private static readonly MethodInfo BoxDualMethod = Own(nameof(BoxDual));
    private static readonly MethodInfo BuiltInsMethod = Own(nameof(BuiltIns));
    private static readonly MethodInfo CallAroundMethod = Own(nameof(CallAround));
    private static readonly MethodInfo CallCommandMethod = Own(nameof(CallCommand));
    private static readonly MethodInfo CombinedAtMethod = Own(nameof(CombinedAt));
    private static readonly MethodInfo ImportNumberMethod = Own(nameof(ImportNumber));
    private static readonly MethodInfo ImportObjectMethod = Own(nameof(ImportObject));
    private static readonly MethodInfo IsConstMethod = Own(nameof(IsConst));
    private static readonly MethodInfo MemberAtMethod = Own(nameof(MemberAt));
    private static readonly MethodInfo MethodSlowMethod = Own(nameof(MethodSlow));
    private static readonly MethodInfo NegateAtMethod = Own(nameof(NegateAt));
    private static readonly MethodInfo NewArgsMethod = Own(nameof(NewArgs));
    private static readonly MethodInfo NewListsMethod = Own(nameof(NewLists));
    private static readonly MethodInfo NewStateMethod = Own(nameof(NewState));
    private static readonly MethodInfo OuterHasMethod = Own(nameof(OuterHas));
    private static readonly MethodInfo OutsideMethod = Own(nameof(Outside));
    private static readonly MethodInfo OwnScopeMethod = Own(nameof(OwnScope));
    private static readonly MethodInfo ReadIndexAtMethod = Own(nameof(ReadIndexAt));
    private static readonly MethodInfo RunAssignMethod = Own(nameof(RunAssign));
    private static readonly MethodInfo RunExprMethod = Own(nameof(RunExpr));
    private static readonly MethodInfo RunStatementMethod = Own(nameof(RunStatement));
    private static readonly MethodInfo ScopeHasMethod = Own(nameof(ScopeHas));
    private static readonly MethodInfo SetItemAtMethod = Own(nameof(SetItemAt));
    private static readonly MethodInfo SettleMethod = Own(nameof(Settle), typeof(Cell[]));
    private static readonly MethodInfo StatementErrorMethod = Own(nameof(StatementError));
    private static readonly MethodInfo StepDueMethod = Own(nameof(StepDue));

    private static StrongBox<double> NumberBoxOf(object o) => new(o is double d ? d : Values.ToNumber(o, "A number"));
    private static StrongBox<bool> FlagBoxOf(object o) => new(o is bool b ? b : Values.Truthy(o));
    private static List<object> ListOf(object o) => (List<object>)o;

    /// <summary>How many numbers a counted loop walks; -1 hands it to the general walk, which reports a range too large.</summary>
    private static int LoopCount(double from, double end, double by, bool inclusive)
    {
        var count = NumberRange.CountOf(from, end, by, inclusive);
        return double.IsNaN(count) || count > int.MaxValue ? -1 : (int)Math.Max(0, count);
    }

    /// <summary>A name several of the region's scopes may hold: the nearest slot that holds it, else the value read outside
    /// (only then, as the name may be in no scope outside the region).</summary>
    private static object? LexicalValue(Env env, Expr outside, int[] slots)
    {
        foreach (var c in slots)
            if (!ReferenceEquals(env.Slots[c].O, Unset)) return env.Slots[c].Value;
        return outside(env);
    }

    // ---- expression compilers: each evaluates its node's parts in the interpreter's order and gives
    // what the interpreter's Evaluate gives, failing as it fails; a null leaves the node to it ----

    /// <summary>A member read: the target, then the checks and the read of <see cref="MemberSlow"/>.</summary>
    private Expr? Member(MemberNode node, EvalContext ctx, Lex lex)
    {
        var target = Compile(node.Target, ctx, lex);
        return e => MemberSlow(target(e), e, node, ctx);
    }

    /// <summary>An index read: the target, then the index, then <see cref="ReadIndex"/>.</summary>
    private Expr? Index(IndexNode node, EvalContext ctx, Lex lex)
    {
        Expr target = Compile(node.Target, ctx, lex), key = Compile(node.Index, ctx, lex);
        return e => ReadIndex(target(e), key(e), node, ctx, e);
    }

    /// <summary>A method call with plain positional arguments: the receiver, the arguments in order, then the method
    /// as the interpreter invokes it, a failure placed at the call.</summary>
    private Expr? Method(MethodCallNode node, EvalContext ctx, Lex lex)
    {
        var args = PlainArguments(node.Arguments, node.Name, ctx, lex);
        if (args is null) return null;
        var target = Compile(node.Target, ctx, lex);
        return e =>
        {
            var receiver = target(e);
            var values = new List<object>(args.Length);
            foreach (var arg in args) values.Add(arg(e));
            try { return it.InvokeMethod(receiver, node.Name, values, null, e.Scope, ctx, node); }
            catch (Exception ex) when (NeedsPlace(ex)) { throw Place(ex, node, ctx); }
        };
    }

    /// <summary>A command call with plain positional arguments, resolved after them and called through
    /// <see cref="CallCommand"/>. A name the region binds resolves in the scope the interpreter builds of its slots.</summary>
    private Expr? Command(CommandCallNode node, EvalContext ctx, Lex lex)
    {
        if (lex is not null && lex.Region.Names.Contains(node.Name)) return null;
        var args = PlainArguments(node.Arguments, node.Name, ctx, lex);
        if (args is null) return null;
        var site = new Site { Node = node, Ctx = ctx, Call = new CallSite(node, node.Arguments, ctx), Cache = node.Name.Contains('.') ? null : new CallCache() };
        return e =>
        {
            var values = new object[args.Length];
            for (var i = 0; i < args.Length; i++) values[i] = args[i](e);
            return CallCommand(e.Scope, values, site);
        };
    }

    /// <summary><c>not</c> and <c>-</c>; a <c>+</c> sign stays with the interpreter.</summary>
    private Expr? Unary(UnaryNode node, EvalContext ctx, Lex lex)
    {
        if (node.Operator is not ("not" or "-")) return null;
        var operand = Compile(node.Operand, ctx, lex);
        if (node.Operator == "not") return e => Boxes.Of(!Values.Truthy(operand(e)));
        return e => NegateSlow(operand(e), node, ctx);
    }

    /// <summary>A chain such as <c>1 &lt; $x &lt; 10</c>: each operand read once, false at the first link that fails. A link's
    /// failure is placed at the chain, where the interpreter places it.</summary>
    private Expr? Chain(ChainNode node, EvalContext ctx, Lex lex)
    {
        var operands = node.Operands.Select(o => Compile(o, ctx, lex)).ToArray();
        var links = node.Links;
        return e =>
        {
            var ahead = operands[0](e);
            for (var i = 0; i < links.Count; i++)
            {
                var next = operands[i + 1](e);
                try { if (!Values.Truthy(it.Binary(links[i].Operator, ahead, next, links[i], ctx))) return Boxes.False; }
                catch (Exception ex) when (NeedsPlace(ex)) { throw Place(ex, node, ctx); }
                ahead = next;
            }
            return Boxes.True;
        };
    }

    /// <summary>A variable in a tree, read as a region reads it (its slot, else the scope around) through the interpreter's call.</summary>
    private Val TreeVariable(VariableNode node, EvalContext ctx, Lex lex, Tree t, List<Expression> code) => Fallback(node, ctx, lex, t, code);

    /// <summary>A nest variable that can't stay a whole number: the nest gives back before its first pass, asking
    /// that the variable be read as the interpreter reads it, a fraction (see TryFast, which demotes it and runs the pass
    /// in the tree).</summary>
    private static Expression Fallback(object what, Nest nest) => Expression.Return(nest.Return, Expression.Constant(-2 - nest.DemoteId(what)));

    /// <summary>A nest value in the form a result of the given type is held in.</summary>
    private static Expression Express(FVal v, FType type) => type switch
    {
        FType.Int => v.Type == FType.Int ? v.E : Expression.Convert(v.E, typeof(long)),
        FType.Num => v.Type == FType.Num ? v.E : Expression.Convert(v.E, typeof(double)),
        FType.Bool => v.E,
        _ => v.Type switch
        {
            FType.Int => Expression.Call(BoxNumber, Expression.Convert(v.E, typeof(double))),
            FType.Num => Expression.Call(BoxNumber, v.E),
            FType.Bool => Expression.Call(BoxBool, v.E),
            _ => Expression.Convert(v.E, typeof(object))
        }
    };

    /// <summary>A range of whole numbers held exactly: -limit up to limit, twice limit wide.</summary>
    private struct ExactRange
    {
        public Expression limit;
        public Expression twice;
    }

    /// <summary>True when a whole number lies outside the range: one unsigned compare of x + limit against twice.</summary>
    private static Expression OutsideRange(Expression x, ref ExactRange range) =>
        Expression.GreaterThanOrEqual(Expression.Convert(Expression.Add(x, range.limit), typeof(ulong)), range.twice);

    private sealed partial class BlockTable
    {
        private readonly Dictionary<IReadOnlyList<MarkupNode>, Block>? owned;
        private readonly ConditionalWeakTable<IReadOnlyList<MarkupNode>, Block>? weak;
    }

    private sealed partial class ForLoop
    {
        private static readonly MethodInfo LoopItemsMethod = Own(nameof(LoopItems));
        private static readonly MethodInfo ChainOfMethod = Own(nameof(ChainOf));

        /// <summary>The general walk: whatever the source holds, its items (and a map's keys) for the passes.</summary>
        internal Expression Walk(Expression source) => Expression.Block(typeof(void),
            t.Leaving(),
            Expression.Assign(items, Expression.Call(self, LoopItemsMethod, Expression.Constant(e), Expression.Constant(def), Expression.Constant(lex),
                t.EnvNow(), Expression.Call(ChainOfMethod, chain), Expression.Convert(source, typeof(object)), keys)),
            Expression.Assign(count, Expression.Property(items, typeof(IReadOnlyCollection<object>).GetProperty("Count")!)),
            t.Called());

        /// <summary>Gives a loop name this pass's value: the counted number, or the item.</summary>
        internal Expression Bind(int slot)
        {
            var item = Expression.Variable(typeof(object), "item");
            var itemNumber = Expression.Variable(typeof(double), "itemNumber");
            return Expression.IfThenElse(Expression.Equal(items, Expression.Constant(null, typeof(IReadOnlyList<object>))),
                Store(t, slot, number),
                Expression.Block(typeof(void), new[] { item, itemNumber },
                    Expression.Assign(item, Expression.Property(items, typeof(IReadOnlyList<object>).GetProperty("Item")!, i)),
                    Unboxed(item, itemNumber),
                    Store(t, slot, Val.Dual(item, itemNumber))));
        }

        /// <summary>The loop's body, written in the loop's own names.</summary>
        internal Expression Body() => owner.TreeStatements(e.ChildElements, inner, t);
    }

    /// <summary>What a run is on: the scope names are read from and the region's slots.</summary>
    internal sealed class Env
    {
        public readonly Scope Scope;
        public readonly Cell[] Slots;

        public Env(Scope scope, Cell[]? slots = null)
        {
            Scope = scope;
            Slots = slots ?? [];
        }

        /// <summary>A failure a statement may carry on from; none is set in this build, so a failed statement fails.</summary>
        public StatementFailure? Failure;
        /// <summary>The element whose statement is running, and the exception a carried-on failure left behind.</summary>
        public MarkupElement? In;
        public Exception? Behind;

        /// <summary>Fails the statement: an error placed at its element.</summary>
        public bool? Fail(MarkupElement e, Module module) =>
            throw Interpreter.Located(new KScriptException((Wording)$"<{e.Name}> failed: a value wasn't the kind this statement works on.", "Type"), module, e.Span.Start);
    }

    /// <summary>A failure a statement can carry on from, until it is marked sticky.</summary>
    internal sealed class StatementFailure
    {
        private bool sticky;
        public bool Sticky() => sticky;
        public void Stick() => sticky = true;
        public void Clear() => sticky = false;
    }

    /// <summary>
    /// One local slot. A number is kept unboxed in D while O holds the <see cref="Number"/> tag;
    /// otherwise O holds the value, or <see cref="Unset"/> before the name is declared.
    /// </summary>
    internal struct Cell
    {
        public object? O;
        public double D;

        /// <summary>The value held, a number boxed from D.</summary>
        public readonly object? Value => ReferenceEquals(O, Number) ? Boxes.Of(D) : O;
    }
}
