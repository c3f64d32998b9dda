using System.Linq.Expressions;

namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    /// <summary>A binary operator over two compiled operands: plain numbers take the fast path,
    /// everything else goes through the block's general evaluation.</summary>
    private sealed class BinaryOperation
    {
        public FastBlocks.Expr left, right;
        public string op;
        public FastBlocks block;
        public KScript.Syntax.BinaryNode bin;
        public EvalContext ctx;

        internal object Evaluate(FastBlocks.Env env)
        {
            var a = this.left(env);
            var b = this.right(env);
            // Two doubles try the numeric shortcut first; a null result means PlainNumbers
            // declined that operator.
            if (a is double x && b is double y)
            {
                var fast = Interpreter.PlainNumbers(this.op, x, y);
                if (fast is not null) return fast;
            }
            // Mixed or non-number operands, and operators the shortcut declines, take the general
            // path with the node for context.
            return this.block.BinarySlow(this.op, a, b, this.bin, this.ctx);
        }
    }

    internal delegate object Expr(FastBlocks.Env env);
    internal delegate System.Nullable<bool> Statement(FastBlocks.Env env, System.Nullable<bool> chain);
    internal delegate ControlSignal FunctionMethod(Scope closure, Scope own, object[] values, FastBlocks.Cell[] slots);

    /// <summary>A compiled expression's storage class.</summary>
    private enum FKind
    {
        Int,
        Num,
        Obj,
        List,
        /// <summary>The whole-number class under the name the loop entry reads it by.</summary>
        Condition = Int
    }

    private sealed class AndOperation
    {
        public FastBlocks.Expr l, r;
        internal object Evaluate(FastBlocks.Env env)
        {
            // The right side runs only when the left is truthy, and the result is a boolean, not
            // either operand.
            return Boxes.Of(Values.Truthy(this.l(env)) && Values.Truthy(this.r(env)));
        }
    }

    private sealed class OrOperation
    {
        public FastBlocks.Expr l, r;
        internal object Evaluate(FastBlocks.Env env)
        {
            // The right side runs only when the left is falsy; the result is again a boolean.
            return Boxes.Of(Values.Truthy(this.l(env)) || Values.Truthy(this.r(env)));
        }
    }

    /// <summary>How a name is used over a whole body.</summary>
    private enum Kind
    {
        Num,
        Flag,
        Dual
    }

    /// <summary>A compiled expression's type.</summary>
    private enum FType
    {
        Int,
        Num,
        Bool,
        Obj,
        List,
        /// <summary>The whole-number type under the name assignments read it by.</summary>
        Unknown = Int
    }

    private struct OuterValue
    {
        public object Value;
        public int Own;
    }

    /// <summary>
    /// Auto layout lets the runtime order the fields; these structs are never passed to native
    /// code.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct LoopBound
    {
        public Expression limit, twice;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct InlineTarget
    {
        public FRun run;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct OuterType
    {
        public FType type;
    }
}
