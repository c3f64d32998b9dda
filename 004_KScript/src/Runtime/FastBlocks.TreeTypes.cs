/*
 * Lets a region run interpreted at first and switch to a compiled expression tree once it has run
 * often enough. It also holds the bookkeeping types that tree compilation works with. TieredBlock
 * counts runs in Execute and, after TreeAfter runs, calls its build delegate once; if that
 * succeeds, later runs use the compiled delegate, and RunCall sends callers with matching
 * parameter names straight into the compiled method. Tree carries the variables, labels and stacks
 * that one compile shares, and emits the step-counting code that keeps the interpreter's step
 * count and budget current. The other classes and the Val struct are plain data holders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Numerics;
using System.Runtime.CompilerServices;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    /// <summary>A region that runs interpreted until it has run often enough, then as a compiled tree.</summary>
    private sealed partial class TieredBlock : Block
    {
        /// <summary>
        /// Wraps the given builder so that a successful build also stores the compiled method in
        /// call, which lets RunCall use it. The tree delegate handed back to Execute calls that
        /// same method with no closure and no argument values, passing the environment's scope and
        /// slots. A null build result leaves call unset.
        /// </summary>
        public TieredBlock(RegionBlock first, int slots, IReadOnlyList<MarkupNode> nodes, bool loops,
            string[] parameters, Func<IReadOnlyList<MarkupNode>, string[], FunctionMethod?> build)
            : this(first, slots, nodes, loops, null)
        {
            this.parameters = parameters;
            this.build = list =>
            {
                var method = build(list, parameters);
                if (method == null)
                {
                    return null;
                }
                call = method;
                return env => method(null, env.Scope, null, env.Slots);
            };
        }

        /// <summary>
        /// Takes the compiled route only when call is set and the caller's names are either the
        /// same array as parameters or equal to it element by element; every other case goes to the
        /// base class. A Returning result becomes the value in ReturnedValue with a null signal,
        /// and the field is cleared so a later run cannot see a stale value.
        /// </summary>
        public override ControlSignal RunCall(Scope? closure, string[]? names, object?[]? values, out object? returned)
        {
            var method = call;
            if (method == null || (names != parameters && !names!.AsSpan().SequenceEqual(parameters)))
            {
                return base.RunCall(closure, names, values, out returned);
            }
            var signal = method(closure, null, values, Frame(slots));
            if (!ReferenceEquals(signal, Returning))
            {
                returned = null;
                return signal;
            }
            returned = ReturnedValue;
            ReturnedValue = null;
            return null;
        }

        /// <summary>
        /// Turns the Returning sentinel into a ReturnSignal that carries the returned value and
        /// clears ReturnedValue; other signals pass through unchanged.
        /// </summary>
        public override ControlSignal Run(Scope scope)
        {
            var signal = Execute(scope);
            if (!ReferenceEquals(signal, Returning))
            {
                return signal;
            }
            var value = ReturnedValue;
            ReturnedValue = null;
            return new ReturnSignal(value);
        }

        /// <summary>
        /// Works like Run, but hands the returned value out directly and reports a null signal in
        /// its place.
        /// </summary>
        public override ControlSignal RunFunction(Scope scope, out object? returned)
        {
            var signal = Execute(scope);
            if (!ReferenceEquals(signal, Returning))
            {
                returned = null;
                return signal;
            }
            returned = ReturnedValue;
            ReturnedValue = null;
            return null;
        }

        /// <summary>
        /// Because of the short-circuit order, runs only counts while no tree exists and a build is
        /// pending. When runs reaches TreeAfter, build is cleared before the attempt, so a build
        /// that throws or returns null is never retried and the region stays interpreted. Example:
        /// with TreeAfter 3, runs 1 and 2 go to first, and run 3 builds the tree and, on success,
        /// already runs compiled.
        /// </summary>
        private ControlSignal Execute(Scope scope)
        {
            var tree = compiled;
            if (tree == null && build != null && ++runs >= TreeAfter)
            {
                var make = build;
                build = null;
                try
                {
                    tree = make(nodes);
                }
                catch (Exception)
                {
                    tree = null;
                }
                if (tree == null)
                {
                    return first.Run(scope);
                }
                compiled = tree;
            }
            // Each compiled run gets its slots from Frame(slots), together with the scope it was
            // given.
            return tree != null
                ? tree(new Env(scope, Frame(slots)))
                : first.Run(scope);
        }
    }

    /// <summary>
    /// Four expression variables grouped under one name in Tree.Outers, whose keys are compared
    /// ordinally.
    /// </summary>
    private sealed class Outer
    {
        public ParameterExpression O = null!;
        public ParameterExpression D = null!;
        public ParameterExpression Seen = null!;
        public ParameterExpression Own = null!;
    }

    /// <summary>
    /// Shared state for compiling one region into an expression tree: the variables, labels and
    /// stacks that each emitted piece reads, plus helpers that emit scope building and step
    /// counting.
    /// </summary>
    private sealed class Tree
    {
        public readonly ParameterExpression Slots = Expression.Variable(typeof(Cell[]), "slots");
        public ParameterExpression Env = null!;
        public ParameterExpression[] O = null!;
        public ParameterExpression[] D = null!;
        public readonly ParameterExpression InScope = Expression.Variable(typeof(Scope), "scope");
        public readonly ParameterExpression At = Expression.Variable(typeof(int), "at");
        public readonly ParameterExpression Calls = Expression.Variable(typeof(int), "calls");
        public readonly LabelTarget Exit = Expression.Label(typeof(ControlSignal), "exit");
        public readonly List<MarkupElement> Elements = [];
        public readonly List<ParameterExpression> Locals = [];
        public readonly List<Expression> Start = [];
        public readonly Stack<(LabelTarget Break, LabelTarget Continue)> Loops = [];
        public readonly Stack<int[]> Left = [];
        public readonly Stack<List<ParameterExpression>> Temps = [];
        public readonly Dictionary<string, Outer> Outers = new(StringComparer.Ordinal);
        public readonly Dictionary<int, ParameterExpression> Kept = [];
        public readonly List<Nest> Nests = [];
        /// <summary>
        /// Nest is the innermost entry, meaning the last one added, or null when Nests is empty.
        /// </summary>
        public Nest? Nest => Nests.Count > 0 ? Nests[^1] : null;
        public readonly Dictionary<MarkupElement, LabelTarget> Resume = [];
        public readonly Dictionary<MarkupElement, Turn> Turns = [];
        public string[]? Parameters;
        public ParameterExpression? Closure;
        public ParameterExpression? Values;
        public Expression? Interpreter;

        /// <summary>The label an element resumes at, made on first ask.</summary>
        public LabelTarget ResumeAt(MarkupElement e)
            => Resume.TryGetValue(e, out var label) ? label : Resume[e] = Expression.Label("resume");

        /// <summary>
        /// Each element gets one Turn, made on first ask, and its five variables go into Locals so
        /// they live for the whole tree rather than for one statement.
        /// </summary>
        public Turn TurnOf(MarkupElement e)
            => Turns.TryGetValue(e, out var t) ? t
                : Turns[e] = new Turn { I = Local(typeof(int), "i"), Count = Local(typeof(int), "count"),
                    From = Local(typeof(double), "from"), By = Local(typeof(double), "by"),
                    Items = Local(typeof(IReadOnlyList<object?>), "items") };

        public readonly ParameterExpression Counted = Expression.Variable(typeof(long), "counted");
        public readonly ParameterExpression Budget = Expression.Variable(typeof(long), "budget");

        public ParameterExpression Local(Type type, string? name = null)
        {
            var p = Expression.Variable(type, name);
            Locals.Add(p);
            return p;
        }

        /// <summary>One statement's scratchpad; lands in its own block, or among the tree's locals.</summary>
        public ParameterExpression Temp(Type type, string? name = null)
        {
            var p = Expression.Variable(type, name);
            // Goes into the innermost statement's list only when a statement is open and no Nest
            // is active; inside a Nest, or outside any statement, it becomes a tree-wide local.
            if (Temps.Count > 0 && Nest == null)
            {
                Temps.Peek().Add(p);
            }
            else
            {
                Locals.Add(p);
            }
            return p;
        }

        /// <summary>A parameter's index among the tree's parameters, or -1 when it is not among them.</summary>
        public int Parameter(string name) => Parameters != null ? Array.IndexOf(Parameters, name) : -1;

        /// <summary>The scope a read may build, once, out of the closure and the bound arguments.</summary>
        public Expression Scope() => Parameters != null
            ? Expression.Coalesce(InScope,
                Expression.Assign(InScope,
                    Expression.Call(OwnScopeMethod, Closure!,
                        Expression.Constant(Parameters), Values!)))
            : InScope;

        /// <summary>The innermost scope standing, without building one the tree does not carry yet.</summary>
        public Expression Around() => Parameters != null
            ? Expression.Coalesce(InScope, Closure!)
            : InScope;

        /// <summary>The environment standing now, its scope built out of the bound arguments when it has not been yet.</summary>
        public Expression EnvNow() => Parameters != null
            ? Expression.New(EnvConstructor, Scope(), Slots)
            : Env;

        /// <summary>
        /// The interpreter's running step count, read and written through the Interpreter
        /// expression.
        /// </summary>
        private Expression Steps => Expression.Field(Interpreter!, StepsField);

        /// <summary>
        /// Flushes the steps counted inside the tree: adds them to the interpreter's count, takes
        /// them off the local budget and resets the counter, so no step is counted twice. Example:
        /// Counted 5 and Budget 20 leave Steps 5 higher, Budget 15 and Counted 0.
        /// </summary>
        public Expression Leaving() => Expression.Block(typeof(void),
            Expression.AddAssign(Steps, Counted),
            Expression.SubtractAssign(Budget, Counted),
            Expression.Assign(Counted, Expression.Constant(0L)));

        /// <summary>
        /// Recomputes the local budget as the distance from the interpreter's current steps to its
        /// stop, which is needed after anything that may have advanced Steps.
        /// </summary>
        public Expression Back() => Expression.Assign(Budget,
            Expression.Subtract(Expression.Field(Interpreter!, StepStopField), Steps));

        /// <summary>
        /// Counts one call and then refreshes the budget from the interpreter.
        /// </summary>
        public Expression Called() => Expression.Block(typeof(void),
            Expression.PreIncrementAssign(Calls), Back());

        /// <summary>
        /// Counts one step locally and calls StepDueMethod only when the count reaches the budget;
        /// its result becomes the new budget and the counter restarts at zero. Example: with Budget
        /// 3, two steps pass with no call, and the third calls StepDueMethod with Counted 3.
        /// </summary>
        public Expression Step() => Expression.IfThen(
            Expression.GreaterThanOrEqual(Expression.PreIncrementAssign(Counted), Budget),
            Expression.Block(typeof(void),
                Expression.Assign(Budget,
                    Expression.Call(StepDueMethod, Interpreter!, Counted)),
                Expression.Assign(Counted, Expression.Constant(0L))));
    }

    /// <summary>
    /// A plain holder of what one expression node carries at compile time; every field other than
    /// Node may be left unset.
    /// </summary>
    private sealed class Site
    {
        public ExprNode Node = null!;
        public EvalContext Ctx;
        public Lex? Lex;
        public string? Text;
        public ExprNode? Target;
        public Expr? Through;
        public Expr? Key;
        public bool Local;
        public CallSite? Call;
        public CallCache? Cache;
        public CallCache? Around;
    }

    /// <summary>Where a compiled link stands: a value the shape takes apart, or numbers already known.</summary>
    private readonly struct Val
    {
        public readonly Kind Kind;
        public readonly Expression? O;
        public readonly Expression? N;

        public Val(Kind kind, Expression? o, Expression? n)
        {
            Kind = kind;
            O = o;
            N = n;
        }

        /// <summary>
        /// Num and Flag carry only N, while Dual carries O and may also carry N.
        /// </summary>
        public static Val Num(Expression n) => new(Kind.Num, null, n);
        public static Val Flag(Expression n) => new(Kind.Flag, null, n);
        public static Val Dual(Expression o, Expression? n) => new(Kind.Dual, o, n);
        /// <summary>
        /// Boxes the constant as object and gives it no N.
        /// </summary>
        public static Val Fixed(object? value) => Dual(Expression.Constant(value, typeof(object)), null);

        /// <summary>Whether its value is a number, when the compile already knows.</summary>
        public bool? IsNumber => Kind == Kind.Num ? true : Kind != Kind.Flag && N != null ? null : false;

        /// <summary>Whether the value is the number tag.</summary>
        public Expression NumberTest => Expression.ReferenceEqual(O!, NumberTag);
    }

    /// <summary>
    /// A class rather than a plain int, so every holder of the same hint sees a change to At.
    /// </summary>
    private sealed class ReadHint { public int At; }

    /// <summary>
    /// Each OuterRead makes its own ReadHint, so two reads never share a hint.
    /// </summary>
    private sealed class OuterRead
    {
        public string Name = null!;
        public Expr Read = null!;
        public readonly ReadHint Hint = new();
    }

    /// <summary>
    /// Holds one Scope.FunctionSeen value; being a class, it is shared by reference among all its
    /// holders.
    /// </summary>
    private sealed class CallCache
    {
        public Scope.FunctionSeen Seen;
    }
}
