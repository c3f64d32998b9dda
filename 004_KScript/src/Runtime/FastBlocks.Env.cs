namespace KScript.Runtime;

internal sealed partial class FastBlocks
{
    /// <summary>The compilation levels this build has: blocks, regions over slots, and expression trees.</summary>
    internal const bool Enabled = true, Regions = true, Trees = true;

    /// <summary>What a compiled statement runs on: the scope it reads names from and its local slots.</summary>
    internal sealed class Env
    {
        public readonly Scope Scope;
        public readonly Cell[] Slots;

        public Env(Scope scope, Cell[]? slots = null)
        {
            Scope = scope;
            Slots = slots ?? [];
        }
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
        public readonly object? Value => ReferenceEquals(O, Number) ? D : O;
    }
}
