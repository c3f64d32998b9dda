/*
 * Arranges script values into 1-, 2- or 3-dimensional grids of cells and lists their straight
 * lines, optionally in both directions and by column. Cells.Of sorts the input by nesting depth
 * and builds layers of rows, and Lines reads that grid back as sequences of located cells. Blank
 * tests cells against a value, regex or function through SymbolMatches. LoopNaming precomputes the
 * variable names for one pass of a loop and marks them unusable when they collide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

public sealed partial class CorePackage : KScriptPackage
{
    private sealed class Blank
    {
        private readonly CallContext call;
        private readonly object what;

        /// <summary>
        /// The value is unwrapped first, so the symbol check sees the underlying value rather than
        /// its wrapper.
        /// </summary>
        public Blank(CallContext call, object what)
        {
            this.call = call;
            this.what = Values.Unwrap(what);
            if (this.what is AnySymbol or SameSymbol)
            {
                throw call.Error("blank: is the value, regex or fn(cell) that names the cells that fit anything: blank: '?'.", "Argument");
            }
        }

        public bool Given => what != null;

        /// <summary>
        /// A null value matches nothing, so without a blank argument no cell counts as blank.
        /// </summary>
        public bool Is(object cell) => what != null && SymbolMatches(call, what, cell);
    }

    private readonly partial record struct MaskCell;

    internal sealed class LoopNaming
    {
        public readonly string[] Names;

        public readonly string At;

        private readonly string[] turn;

        private readonly string[] turnWithLoop;

        public LoopNaming(string[] names, string at)
        {
            Names = names;
            At = at;
            var evaluations = new List<string>(names);
            if (at != null)
            {
                evaluations.Add(at);
            }

            // The leading space keeps this name apart from the user-chosen names. Each array below
            // is kept only when every entry is distinct under ordinal comparison; otherwise it
            // stays null.
            evaluations.Add(" loop item");
            turn = evaluations.Distinct(StringComparer.Ordinal).Count() == evaluations.Count ? evaluations.ToArray() : null;
            evaluations.Add("loop");
            turnWithLoop = evaluations.Distinct(StringComparer.Ordinal).Count() == evaluations.Count ? evaluations.ToArray() : null;
        }

        /// <summary>
        /// A null result means the requested names collide.
        /// </summary>
        public string[] Turn(bool declareLoop) => declareLoop ? turnWithLoop : turn;
    }

    private sealed class Cells
    {
        private readonly List<List<List<object>>> layers;

        private Cells(List<List<List<object>>> layers, int dimensions)
        {
            this.layers = layers;
            Dimensions = dimensions;
        }

        public int Dimensions { get; }

        public int Layers => layers.Count;

        public int Rows(int layer) => layers[layer].Count;

        /// <summary>
        /// A layer with no rows has width 0 because of DefaultIfEmpty. Otherwise the width is the
        /// length of the longest row, so shorter rows are ragged.
        /// </summary>
        public int Width(int layer) => layers[layer].Select(r => r.Count).DefaultIfEmpty(0).Max();

        public bool TryGet(int layer, int row, int column, out object value)
        {
            value = null;
            if (layer < 0 || layer >= layers.Count || row < 0 || row >= layers[layer].Count || column < 0 || column >= layers[layer][row].Count)
            {
                return false;
            }

            value = layers[layer][row][column];
            return true;
        }

        /// <summary>
        /// Each line is a list of cells tagged with their layer, row and column. When turned is
        /// set, reversed rows are added, and for grids of two or more dimensions each column is
        /// added both top-down and bottom-up.
        /// </summary>
        public List<List<(int layer, int row, int column, object value)>> Lines(bool turned)
        {
            var result = new List<List<(int, int, int, object)>>();
            for (int layer = 0; layer < Layers; layer++)
            {
                var rows = new List<List<(int, int, int, object)>>();
                for (int row = 0; row < Rows(layer); row++)
                {
                    rows.Add(layers[layer][row].Select((value, column) => (layer, row, column, value)).ToList());
                }

                result.AddRange(rows);
                if (turned)
                {
                    result.AddRange(rows.Select(r => Enumerable.Reverse(r).ToList()));
                    if (Dimensions != 1)
                    {
                        // A column line skips short rows until it finds a first cell and stops at
                        // the first short row after that. For rows [a,b,c] and [d], column 0 gives
                        // [a,d] and column 1 gives only [b].
                        for (int column = 0; column < Width(layer); column++)
                        {
                            var line = new List<(int, int, int, object)>();
                            for (int row = 0; row < Rows(layer); row++)
                            {
                                if (TryGet(layer, row, column, out var value))
                                {
                                    line.Add((layer, row, column, value));
                                }
                                else if (line.Count > 0)
                                {
                                    break;
                                }
                            }

                            result.Add(line);
                            result.Add(Enumerable.Reverse(line).ToList());
                        }
                    }
                }
            }

            return result;
        }

        public static Cells Of(CallContext call, List<object> items)
        {
            // An empty list, or one whose first item is not a list, becomes one layer with a
            // single row. Any nested list in that case is an error.
            if (items.Count == 0 || Rows(items[0]) == null)
            {
                if (items.Any(i => Rows(i) != null))
                {
                    throw Mixed(call);
                }

                return new Cells(new List<List<List<object>>> { new List<List<object>> { items.Select(Values.Unwrap).ToList() } }, 1);
            }

            var first = Rows(items[0]);
            // Depth is decided from the first item alone. [[1,2],[3]] gives one 2-D layer with two
            // rows, while [[[1]],[[2,3]]] gives two 3-D layers. A first item that is an empty list
            // makes the grid 2-D.
            bool wide = first.Count > 0 && Rows(first[0]) != null;
            var layers = new List<List<List<object>>>();
            foreach (object item in items)
            {
                var rows = Rows(item) ?? throw Mixed(call);
                if (!wide)
                {
                    if (rows.Any(c => Rows(c) != null))
                    {
                        throw Mixed(call);
                    }

                    // In the 2-D case the loop only validates the input. The single layer is built
                    // after the loop, with each item as one row.
                    continue;
                }

                layers.Add(rows.Select(r => (Rows(r) ?? throw Mixed(call)).Select(Values.Unwrap).ToList()).ToList());
            }

            if (!wide)
            {
                layers.Add(items.Select(r => Rows(r).Select(Values.Unwrap).ToList()).ToList());
            }

            return new Cells(layers, wide ? 3 : 2);
        }

        private static KScriptException Mixed(CallContext call) => call.Error(MaskContract.MixedInput, "Argument");

        /// <summary>
        /// Returns null for anything that is not a list after unwrapping. The callers use that null
        /// to tell cells from rows.
        /// </summary>
        internal static List<object> Rows(object value) => Values.Unwrap(value) as List<object>;
    }
}
