using System.Linq.Expressions;
using System.Reflection;
using KScript.Syntax;
using KScript.Syntax.Markup;

using Expression = System.Linq.Expressions.Expression;
using P = System.Linq.Expressions.ParameterExpression;

namespace KScript.Runtime;

/// <summary>
/// The compilation of block statements (if/while/for) into expression trees that manipulate <b>locals</b> rather than scopes.
/// </summary>
internal sealed partial class FastBlocks
{
    //==[Calling a block region]=================================================================================================================================

    /// <summary>
    /// Compiles a region of markup into a block whose variables are locals of that block rather than <see cref="Scope"/> bindings.
    ///
    /// Returns <b>null</b> when the region cannot be compiled this way; such a region keeps its <see cref="Scope"/>-based compilation.
    /// </summary>
    private Expression RegionMethod(IReadOnlyList<MarkupNode> nodes, Action<Tree> setUp, Func<Tree, Expression[]> entry)
    {
        var region = new Region();
        var lex = new Lex(region, null);

        // A region that cannot be declared keeps its Scope-based compilation, and the caller has
        // to handle the null.
        if (!Declare(nodes, lex))
            return null!;

        var t = new Tree
        {
            O = new ParameterExpression[region.Count],
            D = new ParameterExpression[region.Count],
            Interpreter = Expression.Constant(it),
        };

        // This runs before any statement is compiled, so whatever it sets on the tree is already
        // there while the statements are compiled.
        setUp(t);

        // Each slot gets an object local and a number local, for example o0 and d0 for slot 0. The
        // object local starts as the unset marker.
        for (var i = 0; i < region.Count; i++)
        {
            t.O[i] = t.Local(typeof(object), "o" + i);
            t.D[i] = t.Local(typeof(double), "d" + i);
            t.Start.Add(Expression.Assign(t.O[i], UnsetTag));
        }

        // Statements are compiled before the body is assembled. Compiling them can fill t.Start,
        // add elements and refuse the region.
        var statements = TreeStatements(nodes.OfType<MarkupElement>(), lex, t);

        // A refusal found while compiling the statements still returns null, even though locals
        // were already made.
        if (region.Refused)
            return null!;

        var ex = Expression.Variable(typeof(Exception), "error");

        // The entry expressions come first, because the counters and t.Back() that follow may read
        // the slots and scope they assign.
        var body = new List<Expression>(entry(t))
        {
            Expression.Assign(t.Calls, Expression.Constant(0)),
            Expression.Assign(t.Counted, Expression.Constant(0L)),
            t.Back(),
        };

        body.AddRange(t.Start);
        // Every exception from a statement passes through StatementError, located at the last
        // statement Mark recorded. The elements array is taken here, after every Mark has run, so
        // each recorded index is in range.
        body.Add(Expression.TryCatch(
            Expression.Block(typeof(void), [statements, t.Leaving(), Expression.Return(t.Exit, Expression.Constant(null, typeof(ControlSignal)))]),
            Expression.Catch(ex, Expression.Throw(
                Expression.Call(Expression.Constant(this), StatementErrorMethod, ex, Expression.ArrayIndex(Expression.Constant(t.Elements.ToArray()), t.At))))
        ));

        // The region ends here with a null signal, or with the signal a pending break, continue or
        // other signal returned.
        body.Add(Expression.Label(t.Exit, Expression.Constant(null, typeof(ControlSignal))));

        return Expression.Block(typeof(ControlSignal), new[] { t.Slots, t.InScope, t.At, t.Calls, t.Counted, t.Budget }.Concat(t.Locals), body);
    }

    /// <summary>
    /// Compiles a function body into a <see cref="FunctionMethod"/> whose variables are locals, or <b>null</b> when the body cannot be compiled this way.
    /// </summary>
    private FastBlocks.FunctionMethod BuildFunction(IReadOnlyList<MarkupNode> nodes, string[] parameters)
    {
        var closure = Expression.Parameter(typeof(Scope), "closure");
        var own = Expression.Parameter(typeof(Scope), "own");
        var values = Expression.Parameter(typeof(object[]), "values");
        var slots = Expression.Parameter(typeof(Cell[]), "cells");

        // For a function, the entry assigns the slots from the cells argument and the scope from
        // the own scope argument.
        var body = RegionMethod(nodes,
            t =>
            {
                t.Parameters = parameters;
                t.Closure = closure;
                t.Values = values;
            },
            t => [Expression.Assign(t.Slots, slots), Expression.Assign(t.InScope, own)]);

        // The result is null when the region was refused, so the caller falls back to the
        // Scope-based body.
        return body != null ? Expression.Lambda<FastBlocks.FunctionMethod>(body, closure, own, values, slots).Compile() : null!;
    }

    /// <summary>
    /// A fresh scope for one call: the one statements declare into, a child of the closure the function captured. The names and values are the parameters, in order.
    /// </summary>
    private static Scope OwnScope(Scope closure, string[] names, object[] values)
    {
        var scope = closure.Child();

        scope.DeclareFresh(names, values);

        return scope;
    }

    /// <summary>
    /// Turns an error from running a statement into a located exception on its way up.
    /// </summary>
    private Exception StatementError(Exception ex, MarkupElement e)
    {
        switch (ex)
        {
            // Already an error: located at the statement and handed to the debugger.
            case KScriptException k:
                // An error clears any pending signal, so no break or continue is taken after it.
                Interpreter.Pending = null;

                return it.DebugThrown(Interpreter.Located(k, module, e.Span.Start));

            // A control signal: not an error at all.
            case ControlSignal:

                // Signals are rethrown unchanged and unlocated, and the pending signal is left as
                // it is.
                return ex;

            // The token the run was cancelled with: a cancelled run says so in its own words.
            case OperationCanceledException when it.Options.Cancellation.IsCancellationRequested:
                Interpreter.Pending = null;

                return Interpreter.Located(new KScriptException((Wording)"The script was stopped.", "Cancelled", null), module, e.Span.Start);

            // The rest are a host's failure, and are said in the script's terms.
            default:
                // When Wrap gives nothing, the original exception goes up unlocated and the
                // pending signal is kept.
                if (Interpreter.Wrap(ex) is { } wrapped)
                {
                    Interpreter.Pending = null;

                    return it.DebugThrown(Interpreter.Located(wrapped, module, e.Span.Start));
                }

                return ex;
        }
    }

    /// <summary>
    /// A site as a constant the generated code passes to the runtime helpers.
    /// </summary>
    private static Expression SiteOf(Site site) => Expression.Constant(site, typeof(object));

    /// <summary>
    /// Runs one statement through the closure-based machinery: its scope and chain state reach it through locals of the compiled lambda.
    /// </summary>
    private static int RunStatement(object statement, Scope scope, Cell[] slots, int chain) => ChainIn(((Statement)statement)(new Env(scope, slots), ChainOf(chain)));

    /// <summary>
    /// The chain state is encoded as 0 = no chain, 1 = true, 2 = false. For example, ChainOf(2) is
    /// false and ChainIn(false) is 2, so the encoding round-trips.
    /// </summary>
    private static bool? ChainOf(int chain) => chain == 0 ? null : chain == 1;

    private static int ChainIn(bool? chain) => chain is null ? 0 : chain == true ? 1 : 2;

    /// <summary>
    /// Evaluates one expression over a scope and its slots.
    /// </summary>
    private static object RunExpr(object expr, Scope scope, Cell[] slots) => ((Expr)expr)(new Env(scope, slots));

    private static void RunAssign(object assign, Scope scope, Cell[] slots) => ((Action<Env>)assign)(new Env(scope, slots));

    //==[Runtime helpers for the generated code]=================================================================================================================

    private object BinaryAt(object a, object b, object site)
    {
        var s = (Site)site;
        var binary = (BinaryNode)s.Node;

        return BinarySlow(binary.Operator, a, b, binary, s.Ctx);
    }

    private object CombinedAt(object current, object v, object site)
    {
        var s = (Site)site;

        return Combined(current, v, s.Text!, (AssignmentNode)s.Node, s.Ctx);
    }

    private bool AssignOutsideOrDeclareAt(Scope scope, Cell[] slots, object v, object site) { var s = (Site)site; return AssignOutsideOrDeclare(new Env(scope, slots), v, (AssignmentNode)s.Node, s.Ctx, s.Lex!, true, s.Text!); }
    private void AssignOutsideAt(Scope scope, Cell[] slots, object v, object site) { var s = (Site)site; AssignOutside(new Env(scope, slots), v, (AssignmentNode)s.Node, s.Ctx, s.Lex!, false, -1, s.Text!); }
    private void AssignThroughAt(Scope scope, Cell[] slots, object v, object site) { var s = (Site)site; AssignThrough(new Env(scope, slots), v, (AssignmentNode)s.Node, s.Target!, s.Through!, s.Key!, s.Local!, s.Text!, s.Ctx!, s.Lex!); }
    private void SetItemAt(Scope scope, Cell[] slots, object v, object container, object key, object site) { var s = (Site)site; SetItemSlow(new Env(scope, slots), v, (AssignmentNode)s.Node, (IndexNode)s.Target!, container, key, s.Ctx!, s.Text!); }

    private object ReadIndexAt(object target, object key, object site, Scope scope, Cell[] slots)
    {
        var s = (Site)site;

        return ReadIndex(target, key, (IndexNode)s.Node, s.Ctx!, new Env(scope, slots));
    }

    /// <summary>
    /// Reads a member of a value through the slow path, over the given scope.
    /// </summary>
    private object MemberAt(object target, object site, Scope scope, Cell[] slots)
    {
        var s = (Site)site;

        return MemberSlow(target, new Env(scope, slots), (MemberNode)s.Node, s.Ctx!);
    }

    private object NegateAt(object value, object site)
    {
        var s = (Site)site;

        return NegateSlow(value, (UnaryNode)s.Node, s.Ctx!);
    }

    #region Val helpers

    /// <summary>
    /// The object a value is as an expression, for the points that need one.
    /// </summary>
    private static Expression Boxed(Val v)
    {
        return v.Kind switch
        {
            Kind.Num => Expression.Call(BoxNumber, v.N!),
            Kind.Flag => Expression.Call(BoxBool, v.N!),
            _ when v.N == null => v.O,

            // A dual value: the number boxed when it holds one, the object otherwise.
            _ => Expression.Condition(v.NumberTest!, Expression.Call(BoxNumber, v.N), v.O!),
        };
    }

    /// <summary>
    /// As <see cref="Boxed"/>, but a dual value is resolved at run time by <see cref="BoxDual"/>.
    /// </summary>
    private static Expression ColdBoxed(Val v) => v is { Kind: Kind.Dual, N: not null } ? Expression.Call(BoxDualMethod, v.O!, v.N) : Boxed(v);

    /// <summary>
    /// Settles a dual value: the number's own box when the object is the number marker, the object otherwise.
    /// </summary>
    private static object BoxDual(object o, double d) => o == Number ? Boxes.Of(d) : o;

    /// <summary>
    /// An object value taken into temporaries: the object, and the number when it holds one.
    /// </summary>
    private static Val Taken(Expression value, List<Expression> code, Tree t)
    {
        var box = t.Temp(typeof(object));
        var num = t.Temp(typeof(double));

        code.Add(Expression.Assign(box, value));
        code.Add(Unboxed(box, num));

        return Val.Dual(box, num);
    }

    /// <summary>
    /// Unboxes a number held in an object temporary into its number temporary, leaving the number marker in its place.
    /// </summary>
    private static Expression Unboxed(P o, P d)
    {
        // Anything other than a double leaves the number temporary untouched, so its value only
        // counts once the marker is in the object half.
        return Expression.IfThen(Expression.TypeIs(o, typeof(double)),
            Expression.Block(typeof(void),
                Expression.Assign(d, Expression.Unbox(o, typeof(double))),
                Expression.Assign(o, NumberTag)));
    }

    /// <summary>
    /// Writes a value into a slot's temporaries: a number lands unboxed with its shared marker; the rest land in object form.
    /// </summary>
    private static Expression Into(P o, P d, Val v)
    {
        return v.Kind switch
        {
            Kind.Num => Expression.Block(typeof(void), Expression.Assign(d, v.N!), Expression.Assign(o, NumberTag)),
            Kind.Flag => Expression.Block(typeof(void), Expression.Assign(o, Expression.Call(BoxBool, v.N!))),
            _ when v.N == null => Expression.Block(typeof(void), Expression.Assign(o, v.O!)),
            _ => Expression.Block(typeof(void), Expression.Assign(o, v.O!), Expression.Assign(d, v.N!)),
        };
    }

    /// <summary>
    /// The truth of a value, without boxing a number.
    /// </summary>
    private static Expression IsTruthy(Val v, List<Expression> code, Tree t)
    {
        switch (v.Kind)
        {
            case Kind.Num:
                // A number or a flag is tested directly, with no temporary added to the code.
                return NumberTruthy(v.N!);

            case Kind.Flag:
                return v.N!;
        }

        // The code added here must run before the returned temporary is read.
        var box = t.Temp(typeof(bool));

        // A boxed bool is unboxed directly, and only other objects go through the general truth
        // test.
        Expression val = Expression.Condition(Expression.TypeIs(v.O!, typeof(bool)), Expression.Unbox(v.O!, typeof(bool)), Expression.Call(TruthyMethod, v.O!));

        code.Add(Expression.Assign(box, v.N == null ? val : Expression.Condition(v.NumberTest!, NumberTruthy(v.N), val)));

        return box;
    }

    /// <summary>
    /// The truth of a number: zero and <b>NaN</b> are falsy, every other number truthy.
    /// </summary>
    private static Expression NumberTruthy(Expression n) => Expression.AndAlso(Expression.NotEqual(n, Expression.Constant(0.0)), Expression.Equal(n, n));

    #endregion

    /// <summary>
    /// A field of one slot's cell.
    /// </summary>
    private static Expression CellField(Tree t, int slot, FieldInfo field) => Expression.Field(Expression.ArrayAccess(t.Slots, Expression.Constant(slot)), field);

    /// <summary>
    /// Writes a value into a slot's locals and its cell: a number into the number half, with the marker in the object half; every other value into the object half.
    /// </summary>
    private static Expression Store(Tree t, int slot, Val v)
    {
        var o = t.O[slot];
        var d = t.D[slot];
        // The number half is written to the local and the cell every time. The marker is written
        // only when the object local does not already hold it, which relies on the local and the
        // cell agreeing.
        Expression number(Expression n) => Expression.Block(typeof(void),
            Expression.Assign(d, n), Expression.Assign(CellField(t, slot, CellD), d),
            Expression.IfThen(Expression.Not(Expression.ReferenceEqual(o, NumberTag)),
                Expression.Block(typeof(void), Expression.Assign(o, NumberTag), Expression.Assign(CellField(t, slot, CellO), NumberTag))));
        Expression other(Expression value) => Expression.Block(typeof(void), Expression.Assign(o, value), Expression.Assign(CellField(t, slot, CellO), o));

        return v.Kind switch
        {
            Kind.Num => number(v.N!),
            Kind.Flag => other(Expression.Call(BoxBool, v.N!)),
            _ when v.N == null => other(v.O!),
            _ => Expression.IfThenElse(v.NumberTest!, number(v.N), other(v.O!)),
        };
    }

    /// <summary>
    /// Puts a slot back to the unset marker, in its local and its cell, unless it already holds it.
    /// </summary>
    private static Expression Reset(Tree t, int slot)
    {
        // The cell is written only when the local is not already unset, which relies on the local
        // and cell holding the same marker.
        return Expression.IfThen(Expression.Not(Expression.ReferenceEqual(t.O[slot], UnsetTag)),
            Expression.Block(typeof(void), Expression.Assign(t.O[slot], UnsetTag), Expression.Assign(CellField(t, slot, CellO), UnsetTag)));
    }

    /// <summary>
    /// Settles the cells, then reloads every slot visible from the lexical scope out of its cell.
    /// </summary>
    private static Expression Reload(Lex lex, Tree t)
    {
        // Settling first moves numbers that the closure path left boxed in cells into the number
        // half, so the reload below sees them in the same form as Store writes.
        var all = new List<Expression> { Expression.Call(SettleMethod, t.Slots) };

        // Slots of every enclosing lexical level are reloaded, not only the innermost one.
        for (var l = lex; l != null; l = l.Parent)
        {
            foreach (var slot in l.Slots.Values)
            {
                all.Add(Expression.Assign(t.O[slot], CellField(t, slot, CellO)));
                all.Add(Expression.Assign(t.D[slot], CellField(t, slot, CellD)));
            }
        }

        return Expression.Block(typeof(void), all);
    }

    /// <summary>
    /// Moves every number a cell holds boxed into its number half, leaving the number marker in its object half.
    /// </summary>
    private static void Settle(Cell[] cells)
    {
        for (var i = 0; i < cells.Length; i++)
            if (cells[i].O is double d)
            {
                // For example, a cell holding (object)3.0 ends with D = 3.0 and O set to the
                // number marker.
                cells[i].D = d;
                cells[i].O = FastBlocks.Number;
            }
    }

    /// <summary>
    /// Whether the scope chain has the name.
    /// </summary>
    private static bool OuterHas(Env env, string name) => env.Scope.Has(name);
    private static bool ScopeHas(Scope scope, string name) => scope.Has(name);

    /// <summary>
    /// Whether the scope itself holds the name as a plain binding whose value is a number or not a declared type.
    /// </summary>
    private static bool ReadOwn(Env env, string name, ReadHint hint, out object value) => env.Scope.TryGetOwnPlain(name, ref hint.At, out value) && value is double or not IDeclaredType;

    /// <summary>
    /// Whether the scope itself holds the name as a plain binding.
    /// </summary>
    private static bool OuterOwn(Env env, string name) => env.Scope.HasOwnPlain(name);

    /// <summary>
    /// Reads a name for an outer read: from the scope's own plain bindings when they hold it, through the read otherwise. <b>Own</b> says whether the name is the scope's
    /// own (<b>1</b>) or not (<b>2</b>); <b>0</b> coming in means not yet known.
    /// </summary>
    private static OuterValue ReadOuter(Scope scope, Cell[] slots, object site, int own)
    {
        var env = new Env(scope, slots);
        var read = (OuterRead)site;

        // A successful own read sets own to 1 only when it was still unknown. A known value passes
        // through unchanged.
        if (ReadOwn(env, read.Name, read.Hint, out var value))
        {
            if (own == 0)
                own = 1;
        }
        else
        {
            value = read.Read(env);
        }

        // After a read through the general path, own is decided by whether the scope itself holds
        // the name as a plain binding.
        if (own == 0)
            own = OuterOwn(env, read.Name) ? 1 : 2;

        return new OuterValue { Value = value, Own = own };
    }

    //==[Statements]=============================================================================================================================================

    /// <summary>
    /// Compiles a run of statements, with the chain state of if/elif/else starting out empty.
    /// </summary>
    private Expression TreeStatements(IEnumerable<MarkupElement> elements, Lex lex, Tree t)
    {
        // Each run of statements has its own chain local, so an elif or else only sees the if
        // statements of its own run.
        var chain = t.Local(typeof(int), "chain");
        var code = new List<Expression> { Expression.Assign(chain, NoChain) };

        foreach (var e in elements)
            code.Add(TreeStatement(e, lex, chain, t));

        code.Add(Expression.Empty());

        return Expression.Block(typeof(void), code);
    }

    /// <summary>
    /// Records the statement as the one running, for errors to be located at.
    /// </summary>
    private Expression Mark(MarkupElement e, Tree t)
    {
        // An element marked again keeps its first index, so each element appears once in the array
        // the errors are located from.
        var index = t.Elements.IndexOf(e);

        if (index < 0)
        {
            index = t.Elements.Count;
            t.Elements.Add(e);
        }

        return Expression.Assign(t.At, Expression.Constant(index));
    }

    /// <summary>
    /// Compiles one statement: a core block statement straight into the tree, anything else through the closure-based compiler.
    /// </summary>
    private Expression TreeStatement(MarkupElement e, Lex lex, P chain, Tree t)
    {
        List<ParameterExpression> temps;
        Expression? tree = null;

        // Temporaries made while compiling this statement belong to its block. The finally pops
        // them even when compiling throws.
        t.Temps.Push(new List<ParameterExpression>());

        try
        {
            var definition = it.ResolveElement(module, e);

            // Only core package elements with a handler are compiled straight into the tree. A let
            // or set with a name attribute falls back.
            if (definition.Handler != null && definition.Package is CorePackage)
            {
                it.NormaliseArguments(module, e, definition.Info);

                tree = e.Name switch
                {
                    "do" => TreeDo(e, lex, chain, t, false, module.IsCode),
                    "let" when e.GetAttribute("name") is null => TreeDo(e, lex, chain, t, true, false),
                    "set" when e.GetAttribute("name") is null => TreeDo(e, lex, chain, t, false, false),
                    "if" => TreeIf(e, lex, chain, t),
                    "elif" => TreeElif(e, lex, chain, t),
                    "else" => TreeElse(e, lex, chain, t),
                    "while" => TreeWhile(e, lex, chain, t),
                    "for" => TreeFor(e, definition, lex, chain, t),
                    "break" => TreeLeave(new BreakSignal { Module = module, Offset = e.Span.Start }, chain, t),
                    "continue" => TreeLeave(new ContinueSignal { Module = module, Offset = e.Span.Start }, chain, t),
                    "return" => TreeReturn(e, lex, t),
                    _ => null,
                };
            }
        }
        catch (Exception)
        {
            // Any failure while building the tree sends the statement down the closure-based path
            // instead.
            tree = null;
        }
        finally
        {
            temps = t.Temps.Pop();
        }

        if (tree != null)
        {
            // The statement is marked before the step, so an error raised by the step is located
            // at this statement.
            var statement = Expression.Block(typeof(void), temps, Mark(e, t), t.Step(), tree);

            if (t.Nest == null)
                return statement;

            if (e.Name != "elif")
                return Expression.Block(typeof(void), Expression.Label(t.ResumeAt(e)), statement);

            // Resuming at an elif means the chain before it has already failed.
            var reached = Expression.Label("reached");

            return Expression.Block(typeof(void),
                Expression.Goto(reached),
                Expression.Label(t.ResumeAt(e)),
                Expression.Assign(chain, ChainFailed),
                Expression.Label(reached),
                statement);
        }

        // Every enclosing nest counts this statement as one more taken by the slow path.
        foreach (var nest in t.Nests)
            nest.Left++;

        var compiled = CompileStatement(e, lex);

        if (t.Left.Count > 0)
            t.Left.Peek()[0]++;

        // Leaving runs before the call and Reload after it, because the statement works on the
        // cells and scope rather than the locals. TakePending comes last, so the locals are
        // current before any jump or return.
        return Expression.Block(typeof(void),
            Mark(e, t),
            t.Leaving(),
            Expression.Assign(chain, Expression.Call(RunStatementMethod, Expression.Constant(compiled, typeof(object)), t.Scope(), t.Slots, chain)),
            Reload(lex, t),
            t.Called(),
            TakePending(t));
    }

    /// <summary>
    /// Takes the signal a statement left pending, if any: a break or continue jumps within the innermost loop, anything else leaves the region with it.
    /// </summary>
    private Expression TakePending(Tree t)
    {
        var signal = Expression.Variable(typeof(ControlSignal), "signal");
        var pending = Expression.Field(null, PendingField);
        // The pending field is cleared before acting on it, so the same signal is never taken
        // twice.
        var taken = new List<Expression> { Expression.Assign(pending, Expression.Constant(null, typeof(ControlSignal))) };

        if (t.Loops.Count > 0)
        {
            // A break or continue binds only to the innermost loop of this region.
            var (breakLabel, continueLabel) = t.Loops.Peek();

            taken.Add(Expression.IfThen(Expression.TypeIs(signal, typeof(BreakSignal)), Expression.Goto(breakLabel)));
            taken.Add(Expression.IfThen(Expression.TypeIs(signal, typeof(ContinueSignal)), Expression.Goto(continueLabel)));
        }

        // Any other signal, or a break or continue outside a loop of this region, leaves the
        // region as its result.
        taken.Add(Expression.Return(t.Exit, signal));

        return Expression.Block(typeof(void), new[] { signal },
            Expression.Assign(signal, pending),
            Expression.IfThen(Expression.NotEqual(signal, Expression.Constant(null, typeof(ControlSignal))), Expression.Block(typeof(void), taken)));
    }
}
