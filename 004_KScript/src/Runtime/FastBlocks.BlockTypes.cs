/*
 * Defines the block kinds that execute markup node lists, the cache that maps each node list to
 * its block, and the analysis and emission state used to build a fast expression-tree method for
 * loops. BlockTable hands out one Block per node list, keyed by list identity. Each Block runs
 * against a Scope; ScopeBlock and RegionBlock wrap their statements in an Env, and RegionBlock
 * also gives that Env a slot frame. Region and Lex assign slot numbers to declared names, while
 * FVar, FLoop, Turn, Nest and FRun carry per-variable, per-loop and per-method state as the tree
 * is written. FastLoop compiles that tree on demand and drops the compiled delegate after a
 * demotion so that the next run recompiles it.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    private sealed partial class BlockTable {
        /// <summary>
        /// The mode is fixed here: exactly one of owned and weak is set, and every other method
        /// branches on weak being null. With sharedStatements, blocks are held strongly in a
        /// dictionary keyed by reference identity. Otherwise a ConditionalWeakTable keeps a block
        /// only as long as its node list is reachable.
        /// </summary>
        public BlockTable(bool sharedStatements) {
            if (sharedStatements) {
                owned = new Dictionary<IReadOnlyList<MarkupNode>, Block>(ReferenceEqualityComparer.Instance);
            } else {
                weak = new ConditionalWeakTable<IReadOnlyList<MarkupNode>, Block>();
            }
        }

        /// <summary>
        /// Looks up an entry without compiling. The owned dictionary is locked because Dictionary
        /// does not support concurrent use; ConditionalWeakTable does its own locking.
        /// </summary>
        public bool TryGetValue(IReadOnlyList<MarkupNode> nodes, out Block block) {
            if (weak != null) {
                return weak.TryGetValue(nodes, out block);
            }
            lock (owned) {
                return owned.TryGetValue(nodes, out block);
            }
        }

        /// <summary>
        /// On the weak path, ConditionalWeakTable.GetValue may invoke compile more than once under
        /// a race, but it stores and returns only one result.
        /// </summary>
        public Block GetValue(IReadOnlyList<MarkupNode> nodes, Func<IReadOnlyList<MarkupNode>, Block> compile) {
            if (weak != null) {
                return weak.GetValue(nodes, list => compile(list));
            }
            // The lock is released around compile so that a slow compile does not block lookups
            // for other lists. As a result, two threads may both compile the same list.
            lock (owned) {
                if (owned.TryGetValue(nodes, out Block existing)) {
                    return existing;
                }
            }
            Block block = compile(nodes);
            lock (owned) {
                // The second check settles a race: if another thread stored a block first, its
                // block is returned and this one is discarded, so every caller gets the same Block
                // for a list.
                if (owned.TryGetValue(nodes, out Block theirs)) {
                    return theirs;
                }
                owned[nodes] = block;
                return block;
            }
        }
    }

    /// <summary>
    /// Bundles a block with the FastBlocks instance and the Compilation mode that produced it.
    /// </summary>
    internal sealed record Compiled(FastBlocks Fast, Compilation Mode, Block Block);

    internal abstract class Block
    {
        public abstract ControlSignal Run(Scope scope);

        /// <summary>
        /// For blocks without a return value, returned is always null and the signal is whatever
        /// Run gives.
        /// </summary>
        public virtual ControlSignal RunFunction(Scope scope, out object? returned)
        {
            returned = null;
            return Run(scope);
        }

        /// <summary>
        /// A call runs in a child of the closure scope. The parameter names and argument values are
        /// handed together to DeclareFresh before the body runs through RunFunction, so overrides
        /// of RunFunction also apply to calls.
        /// </summary>
        public virtual ControlSignal RunCall(Scope closure, string[] names, object?[] values, out object? returned)
        {
            Scope scope = closure.Child();
            scope.DeclareFresh(names, values);
            return RunFunction(scope, out returned);
        }
    }

    /// <summary>
    /// Shared sentinel block. Any path that reaches Run on it throws InvalidOperationException
    /// instead of silently doing nothing.
    /// </summary>
    private sealed class NotCompiled : Block {
        public static readonly NotCompiled Instance = new();

        public override ControlSignal Run(Scope scope) {
            throw new InvalidOperationException();
        }
    }

    private sealed class ScopeBlock : Block {
        private readonly Statement[] statements;

        public ScopeBlock(Statement[] statements) {
            this.statements = statements;
        }

        /// <summary>
        /// Every run builds a fresh Env over the given scope without a slot frame, so the
        /// statements resolve names through the scope.
        /// </summary>
        public override ControlSignal Run(Scope scope) {
            return RunStatements(statements, new Env(scope));
        }
    }

    private sealed class RegionBlock : Block {
        private readonly Statement[] statements;
        private readonly int slots;

        public RegionBlock(Statement[] statements, int slots) {
            this.statements = statements;
            this.slots = slots;
        }

        /// <summary>
        /// Same as ScopeBlock, except the Env also receives Frame(slots), sized by the slot count
        /// computed for the region.
        /// </summary>
        public override ControlSignal Run(Scope scope) {
            return RunStatements(statements, new Env(scope, Frame(slots)));
        }
    }

    /// <summary>
    /// Analysis summary for one region. Names collects every declared name, Count is the next free
    /// slot number, Assigned counts assignments per name, and Lambdas and SafeLambdas record lambda
    /// nodes found inside the region.
    /// </summary>
    private sealed class Region {
        public readonly HashSet<string> Names = new(StringComparer.Ordinal);
        public int Count;
        public bool Refused;
        public readonly Dictionary<string, int> Assigned = new(StringComparer.Ordinal);
        public readonly List<(LambdaNode Lambda, string[] Free, HashSet<string> Captured)> Lambdas = [];
        public readonly HashSet<LambdaNode> SafeLambdas = new(ReferenceEqualityComparer.Instance);

        public void Assign(string name) {
            // Counts per name: the first Assign("x") stores 1 and the second stores 2.
            Assigned[name] = Assigned.TryGetValue(name, out int count) ? count + 1 : 1;
        }
    }

    /// <summary>
    /// One lexical level inside a Region, with Children mapping markup elements to nested levels.
    /// All levels share their region's counter, so slot numbers are unique across the whole region,
    /// even when two levels declare the same name.
    /// </summary>
    private sealed class Lex {
        public readonly Region Region;
        public readonly Lex? Parent;
        public readonly Dictionary<string, int> Slots = new(StringComparer.Ordinal);
        public readonly Dictionary<MarkupElement, Lex> Children = [];

        public Lex(Region region, Lex? parent) {
            Region = region;
            Parent = parent;
        }

        /// <summary>
        /// Declaring a name again at the same level returns its existing slot. A new name takes
        /// Region.Count and increments it; for example, with Count at 3, declaring "a" yields 3 and
        /// Count becomes 4, and declaring "a" again yields 3 once more.
        /// </summary>
        public int Declare(string name) {
            if (Slots.TryGetValue(name, out int existing)) {
                return existing;
            }
            Region.Names.Add(name);
            return Slots[name] = Region.Count++;
        }

        /// <summary>
        /// Returns only the slots declared at this level, not those of parents.
        /// </summary>
        public int[] Own => Slots.Values.ToArray();

        /// <summary>
        /// Walks from this level outward and collects the slot of name at each level that declares
        /// it, innermost first. If "x" is slot 0 in the parent and slot 2 here, the result is [2,
        /// 0]; if no level declares it, the result is empty.
        /// </summary>
        public int[] Candidates(string name) {
            List<int> result = [];
            for (Lex? lex = this; lex != null; lex = lex.Parent) {
                if (lex.Slots.TryGetValue(name, out int slot)) {
                    result.Add(slot);
                }
            }
            return result.ToArray();
        }

        public Lex? Child(MarkupElement e) {
            return Children.TryGetValue(e, out Lex? child) ? child : null;
        }
    }

    private sealed class NotFast : Exception {
        /// <summary>
        /// Each read of Instance builds a new exception object; none is shared.
        /// </summary>
        public static NotFast Instance => new();
    }

    /// <summary>
    /// Analysis facts about one variable on the fast path. Kind selects the CLR type of its emitted
    /// local.
    /// </summary>
    private sealed class FVar {
        public string Name = null!;
        public FKind Kind;
        public int Slot = -1;
        public bool Inside;
        public bool LoopVar;
        public bool Kept;
        public bool Assigned;
        public bool Indexed;
        public bool NotNumber;
        public bool Fraction;
        public bool FromList;
        public bool Written;
        public bool Indexes;
        public Lex Owner = null!;
        public int[] Outer = null!;
        public int FirstSet;
        public FLoop Loop = null!;
        private ParameterExpression? z, n, o, l, items, boxed;

        /// <summary>
        /// Creates one local per kind on first request and caches it in that kind's field. Int maps
        /// to long, Num to double, Obj to object, and any other kind to List&lt;object&gt;. If Kind
        /// changes later, a second local is created and the first one is kept.
        /// </summary>
        public ParameterExpression Local(Nest nest) {
            return Kind switch {
                FKind.Int => z ??= nest.Local(typeof(long), "z_" + Name),
                FKind.Num => n ??= nest.Local(typeof(double), "n_" + Name),
                FKind.Obj => o ??= nest.Local(typeof(object), "o_" + Name),
                _ => l ??= nest.Local(typeof(List<object>), "l_" + Name),
            };
        }

        /// <summary>
        /// Follows the same mapping as Local, with every other kind falling back to List.
        /// </summary>
        public FType Type => Kind switch {
            FKind.Int => FType.Int,
            FKind.Num => FType.Num,
            FKind.Obj => FType.Obj,
            _ => FType.List,
        };

        /// <summary>
        /// Created on first request; HasBox then reports whether any emitted code asked for a boxed
        /// copy.
        /// </summary>
        public ParameterExpression Boxed(Nest nest) {
            return boxed ??= nest.Local(typeof(object), "boxed_" + Name);
        }

        public bool HasBox => boxed != null;

        /// Element lists are materialised into a real array so indexing is a cast and a load rather than a
        /// call plus a shape test; a variable that holds a plain list gains one live copy alongside it.
        public ParameterExpression Items(Nest nest) {
            return items ??= nest.Local(typeof(object[]), "items_" + Name);
        }

        public Expression? Refresh(Nest nest) {
            // Reloads the array copy from the list local's ListItems field. It yields null when
            // the variable is not a list or when no items local was ever requested, so callers
            // must handle null.
            return Kind != FKind.List || items == null ? null : Expression.Assign(items, Expression.Field(Local(nest), ListItems));
        }
    }

    /// <summary>
    /// Compile-time state for one loop element: the counter, count, start and step locals, optional
    /// Whole variants, and, when Each is set, the items array and element variable.
    /// </summary>
    private sealed class FLoop {
        public MarkupElement E = null!;
        public Lex Lex = null!;
        public FLoop? Parent;
        public bool While;
        public int Index;
        public ParameterExpression I = null!, Count = null!, From = null!, By = null!;
        public ParameterExpression? WholeFrom, WholeBy, Whole;
        public bool Each;
        public ParameterExpression Items = null!;
        public FVar Var = null!;
        public Turn First = null!;
    }

    /// <summary>
    /// Labels and locals for one pass through a loop. Every Turn creates its own Stay and Again
    /// labels.
    /// </summary>
    private sealed class Turn {
        public readonly LabelTarget Stay = Expression.Label("stay");
        public readonly LabelTarget Again = Expression.Label("again");
        public ParameterExpression I = null!, Count = null!, From = null!, By = null!, Items = null!;
    }

    /// <summary>
    /// Shared state for building one fast method. Env, State, Lists and Entry match FastLoop's
    /// delegate signature (Env, double[], object[][], int) returning int.
    /// </summary>
    private sealed class Nest {
        public readonly Dictionary<int, FVar> Slots = new();
        public readonly Dictionary<string, FVar> Imports = new(StringComparer.Ordinal);
        public readonly HashSet<int> Empty = [];
        public readonly Dictionary<MarkupElement, FLoop> Loops = new();
        public readonly Dictionary<Lex, MarkupElement> Blocks = new();
        public readonly Dictionary<Lex, HashSet<int>> KeptIn = new();
        public MarkupElement Root = null!;
        public LabelTarget After = Expression.Label("after");
        public LabelTarget Dispatch = Expression.Label("dispatch");
        /// <summary>Where the nest's method returns its code: the end of every write of it.</summary>
        public readonly LabelTarget Return = Expression.Label(typeof(int), "return");
        public readonly ParameterExpression Env = Expression.Parameter(typeof(Env), "env");
        public readonly ParameterExpression State = Expression.Parameter(typeof(double[]), "state");
        public readonly ParameterExpression Entry = Expression.Parameter(typeof(int), "entry");
        public readonly ParameterExpression Lists = Expression.Parameter(typeof(object[][]), "lists");
        public ParameterExpression Fc = null!, Fb = null!, Code = null!;
        public readonly ParameterExpression Cells = Expression.Variable(typeof(Cell[]), "cells");
        public readonly List<ParameterExpression> Locals = [];
        public ParameterExpression Numbers = null!;
        public ParameterExpression True = null!, False = null!, FirstState = null!, FirstLists = null!, FirstCode = null!, Bails = null!;
        public int Slack, Left;
        public readonly FastLoop Method = new();
        public int Methods = -1;
        public readonly Dictionary<LabelTarget, int> Targets = new();
        public bool Changed;
        public readonly List<object> Demotable = [];

        /// <summary>
        /// Every local made here is recorded in Locals.
        /// </summary>
        public ParameterExpression Local(Type type, string? name = null) {
            ParameterExpression local = Expression.Variable(type, name);
            Locals.Add(local);
            return local;
        }

        /// <summary>
        /// One leading entry plus four per loop: with two loops the size is 9.
        /// </summary>
        public int StateSize => 1 + 4 * Loops.Count;

        public int Target(LabelTarget target) {
            // Label ids are assigned densely in order of first request (0, 1, 2, …), and asking
            // again for the same label returns the same id.
            return Targets.TryGetValue(target, out int id) ? id : Targets[target] = Targets.Count;
        }

        public readonly HashSet<ExprNode> Fractions = new();

        public readonly HashSet<ExprNode> Indexing = new();

        public readonly Dictionary<string, CommandDefinition> Commands = new(StringComparer.Ordinal);

        public int DemoteId(object what) {
            // Ids are positions in Demotable, found with IndexOf and therefore matched by Equals.
            // Once MostDemotable entries exist, a new site throws NotFast instead of receiving an
            // id.
            int it = Demotable.IndexOf(what);
            if (it >= 0) {
                return it;
            }
            if (Demotable.Count >= MostDemotable) {
                throw NotFast.Instance;
            }
            Demotable.Add(what);
            return Demotable.Count - 1;
        }
    }

    /// <summary>
    /// Emission state for writing one method. Code receives inline expressions, and Blocks collects
    /// the out-of-line bail blocks.
    /// </summary>
    private sealed class FRun {
        public Nest N = null!;
        public Tree T = null!;
        public Module Module = null!;
        public List<Expression> Code = null!;
        public readonly List<Expression> Blocks = [];
        public readonly Dictionary<FLoop, LabelTarget> Tops = new();
        public LabelTarget Resume = null!;
        public LabelTarget Return => N.Return;
        public readonly Stack<(LabelTarget Break, LabelTarget Continue)> Loops = new();
        public FLoop? Current;
        public int Steps;
        public bool InIndex;
        public int Pending;
        public readonly Dictionary<Type, Stack<ParameterExpression>> Pool = new();
        public readonly List<ParameterExpression> Used = new();
        private readonly Dictionary<(LabelTarget Target, int Pending, int Demote), LabelTarget> bails = new();
        public readonly LabelTarget Flush = Expression.Label("flush");

        public ParameterExpression Temp(Type type) {
            // Reuses a pooled local of the same type when one is free; otherwise it creates a new
            // one through the Nest.
            ParameterExpression temp = Pool.TryGetValue(type, out Stack<ParameterExpression>? stack) && stack.Count > 0 ? stack.Pop() : N.Local(type);
            Used.Add(temp);
            return temp;
        }

        /// <summary>
        /// Returns every temp taken since Used.Count was mark to its type's pool. Callers save
        /// Used.Count before taking temps and release to that mark afterwards, innermost first.
        /// </summary>
        public void Release(int mark) {
            for (int i = Used.Count - 1; i >= mark; i--) {
                ParameterExpression e = Used[i];
                if (!Pool.TryGetValue(e.Type, out Stack<ParameterExpression>? stack)) {
                    Pool[e.Type] = stack = new Stack<ParameterExpression>();
                }
                stack.Push(e);
            }
            Used.RemoveRange(mark, Used.Count - mark);
        }

        public readonly List<(LabelTarget Resume, LabelTarget Inner, Expression Value, Expression Shift)> Adds = [];

        private Expression Add(int steps) {
            return Expression.AddAssign(N.Fc, Expression.Constant((long)steps));
        }

        public Expression Leave(LabelTarget target) {
            // Stores the target's label id in Code and jumps to Flush.
            return Expression.Block(typeof(void), Expression.Assign(N.Code, Expression.Constant(N.Target(target))), Expression.Goto(Flush));
        }

        /// A step is counted together with the next one; a label or a control transfer settles the count
        /// before it is passed on.
        public void Step() {
            ++Steps;
            ++Pending;
        }

        /// <summary>
        /// Emits the accumulated count as a single Fc += n and resets Pending, or emits nothing
        /// when nothing is pending. For example, three Step calls followed by Settle produce Fc +=
        /// 3.
        /// </summary>
        public Expression Settle() {
            if (Pending == 0) {
                return Expression.Empty();
            }
            Expression result = Add(Pending);
            Pending = 0;
            return result;
        }

        public void Place(LabelTarget label) {
            // The count is settled before the label because code may jump to that label from
            // elsewhere.
            Code.Add(Settle());
            Code.Add(Expression.Label(label));
        }

        public void GoTo(LabelTarget label) {
            // The count is settled before the jump so that steps taken before it are not lost on
            // the jumped-to path.
            Code.Add(Settle());
            Code.Add(Expression.Goto(label));
        }

        public void Branch(Expression test, LabelTarget label) {
            Code.Add(Settle());
            // Here too the count is settled before the test, so the steps are counted on both
            // outcomes.
            Code.Add(Expression.IfThen(test, Expression.Goto(label)));
        }

        /// <summary>
        /// Bails to Resume with demote -1, which makes the Demoted term of the code zero.
        /// </summary>
        public Expression Fail => FailTo(Resume, -1);

        public Expression Demote(object what) {
            return FailTo(Resume, N.DemoteId(what));
        }

        public Expression FailTo(LabelTarget target, int demote) {
            // One bail block is made per (target, pending count, demote id) triple and reused for
            // later failures with the same triple. The code is the target id plus Gave plus
            // (demote + 1) times Demoted; for target id 2 and demote 0 it is 2 + Gave + Demoted.
            // The block adds Pending - 1 steps before storing that code.
            if (!bails.TryGetValue((target, Pending, demote), out LabelTarget? label)) {
                bails[(target, Pending, demote)] = label = Expression.Label("bail");
                int code = N.Target(target) + Gave + (demote + 1) * Demoted;
                Blocks.Add(Expression.Block(typeof(void), Expression.Label(label), Pending == 1 ? Expression.Empty() : Add(Pending - 1), Expression.Assign(N.Code, Expression.Constant(code)), Expression.Goto(Flush)));
            }
            return Expression.Goto(label);
        }
    }

    /// <summary>
    /// Owns the method tree and its lazily compiled delegate.
    /// </summary>
    private sealed class FastLoop {
        public Expression<Func<Env, double[], object[][], int, int>> Tree = null!;
        private Func<Env, double[], object[][], int, int>? compiled;
        /// Rebuilds the returned expression with the branch over a demoted site decided. The compiled
        /// method bakes that in, so demotion rewrites the tree and the next entry compiles it again.
        public Func<int, Expression<Func<Env, double[], object[][], int, int>>>? Rewrite;

        /// <summary>
        /// Clears the compiled delegate so that the next Run compiles the rewritten tree. If
        /// Rewrite is missing or throws, Tree becomes null and Run then returns -1.
        /// </summary>
        public void Demote(int id) {
            Expression<Func<Env, double[], object[][], int, int>>? rewritten = null;
            try {
                rewritten = Rewrite?.Invoke(id);
            } catch (Exception) {
                // Whatever cannot be rebuilt needs nothing: the generic path stays correct.
            }
            Tree = rewritten!;
            compiled = null;
        }

        public int Run(Env env, double[] state, object[][] lists, int entry) {
            Func<Env, double[], object[][], int, int>? it = compiled;
            // The first run after construction or after a demotion compiles the tree; -1 is
            // returned when no tree exists.
            if (it == null) {
                if (Tree == null) {
                    return -1;
                }
                compiled = it = Tree.Compile();
            }
            return it(env, state, lists, entry);
        }
        /// <summary>
        /// Reflection handles to Run and Demote, resolved once at type initialisation.
        /// </summary>
        public static readonly MethodInfo RunMethod = typeof(FastLoop).GetMethod(nameof(Run))!;
        public static readonly MethodInfo DemoteMethod = typeof(FastLoop).GetMethod(nameof(Demote))!;
    }

    /// <summary>
    /// A value during compilation: its static type and expression, together with flags for element
    /// access, constants, the source variable and site, and an exactness bound.
    /// </summary>
    private readonly struct FVal {
        public readonly FType Type;
        public readonly Expression E;
        public readonly bool Elem;
        public readonly bool Const;
        public readonly FVar? Var;
        public readonly ExprNode? Site;
        public readonly bool Real;
        public readonly double Bound;

        public FVal(FType type, Expression e, bool elem = false, bool constant = false, FVar? variable = null, ExprNode? site = null, bool real = false, double bound = WholeLimit) {
            Type = type;
            Bound = bound;
            // An Int is always marked Real, whatever the real argument says.
            Real = real || type == FType.Int;
            E = e;
            Elem = elem;
            Const = constant;
            Var = variable;
            Site = site;
        }

        public bool IsNull => Const && E is ConstantExpression c && c.Value == null;

        /// Number-typed arithmetic may be done in doubles on the generic path, so it carries an exactness
        /// bound rather than pretending to be an integer for every value.
        public static FVal Num(Expression e) => new(FType.Num, e);
        /// <summary>
        /// Bound defaults to WholeLimit unless the caller gives a narrower one.
        /// </summary>
        public static FVal Int(Expression e, double bound = WholeLimit) => new(FType.Int, e, bound: bound);
        public static FVal Flag(Expression e) => new(FType.Bool, e);
    }

    private sealed partial class TieredBlock : Block {
        private readonly RegionBlock first;
        private readonly int slots;
        private Func<IReadOnlyList<MarkupNode>, Func<Env, ControlSignal>> build;
        private readonly IReadOnlyList<MarkupNode> nodes;
        private Func<Env, ControlSignal>? compiled;
        private int runs;
        private readonly string[] parameters;
        private FunctionMethod call;

        /// <summary>
        /// runs starts at TreeAfter for node lists with loops and at 0 otherwise. first is the
        /// RegionBlock tier, and build produces the compiled delegate from the same nodes.
        /// </summary>
        public TieredBlock(RegionBlock first, int slots, IReadOnlyList<MarkupNode> nodes, bool loops, Func<IReadOnlyList<MarkupNode>, Func<Env, ControlSignal>> build) {
            this.first = first;
            this.slots = slots;
            this.nodes = nodes;
            this.build = build;
            runs = loops ? TreeAfter : 0;
        }
    }
}
