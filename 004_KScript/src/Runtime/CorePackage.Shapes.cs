/*
 * Answers ->shapes() over a grid or list of points, in two independent passes whose results are
 * concatenated: mask records first, then the named built-in shapes. A text mask is broken into
 * cells with offsets from its origin and tried at every anchor of the input grid, optionally in
 * each turn, and a regex layout goes to RegexMaskMatches instead. Built-in shapes work on spots
 * keyed by row and column and look for corner, line or disc patterns among them. Every result is a
 * map with a kind and a list of point maps, built by Match and Point.
 */
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

public sealed partial class CorePackage
{
    // ---- ->shapes(): masks stamped over a picture, and the built-in shapes ----
    // Arguments, in the order of the signature: 0 mask, 1 square, 2 rectangle, 3 line, 4 circle,
    // 5 of, 6 rotated, 7 size, 8 radius, 9 distance, 10 repeated, 11 blank.

    private static List<object?> FindShapes(CallContext call, List<object?> items)
    {
        var blank = new Blank(call, call.Arg(11, "blank"));
        bool rotated = call.Bool(6, false), repeated = call.Bool(10, false);
        // Only arguments that are exactly true count, and the fixed order square, rectangle, line,
        // circle is the order their results come back in.
        var named = new[] { (1, "square"), (2, "rectangle"), (3, "line"), (4, "circle") }
            .Where(s => call.Arg(s.Item1, s.Item2) is true).Select(s => s.Item2).ToList();
        // The mask argument may be absent, one record, or a list whose every item must unwrap to a
        // record; the first item that doesn't is named in the error.
        var masks = Values.Unwrap(call.Arg(0, "mask")) switch
        {
            null => new List<RecordType>(),
            RecordType one => [one],
            List<object?> several => several.Select(m => Values.Unwrap(m) as RecordType ?? throw call.Error(MaskContract.NotAMask(Values.Describe(m)), "Argument")).ToList(),
            var other => throw call.Error(MaskContract.NotAMask(Values.Describe(other)), "Argument")
        };
        if (masks.Count == 0 && named.Count == 0) throw call.Error(MaskContract.NameOne, "Argument");
        if (repeated && masks.Count == 0) throw call.Error(MaskContract.RepeatedIsForMasks, "Argument");

        var results = new List<object?>();
        if (masks.Count > 0)
        {
            NoArgument(call, "mask", (5, "of"), (7, "size"), (8, "radius"), (9, "distance"));
            var input = Cells.Of(call, items.Cast<object>().ToList());
            // One set shared by every mask in this call, so a mask found again over the same cells
            // (say under another turn) is reported once; its key carries the mask name, so two
            // masks covering the same cells are both reported.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var mask in masks) results.AddRange(MaskMatches(call, input, mask, rotated, repeated, blank, seen));
        }
        if (named.Count > 0)
        {
            var spots = SpotsOf(call, items, call.Arg(5, "of"), call.Has(5, "of"), blank);
            // Each named shape searches the same spots on its own, so one group of spots can be
            // reported once per shape kind.
            foreach (var shape in named) results.AddRange(BuiltInShapes(call, shape, spots, rotated));
        }
        return results;
    }

    /// <summary>Every place a mask fits: its layout drawn as text (each character a symbol), or a regex along the rows.</summary>
    private static List<object?> MaskMatches(CallContext call, Cells input, RecordType mask, bool rotated, bool repeated, Blank blank, HashSet<string> seen)
    {
        if (!mask.IsMask) throw call.Error(MaskContract.NotAMask(mask.Name), "Argument");
        mask.TryDefault(call.Interpreter, "layout", out var layout);
        mask.TryDefault(call.Interpreter, "symbols", out var symbolsValue);
        // Symbols must be a map or absent; an absent map leaves every symbol meaning its own text.
        var symbols = Values.Unwrap(symbolsValue) switch
        {
            null => new Dictionary<string, object?>(StringComparer.Ordinal),
            Dictionary<string, object?> map => map,
            _ => throw call.Error(MaskContract.SymbolsNotAMap(mask.Name), "Argument")
        };
        if (Values.Unwrap(layout) is RegexValue regex)
        {
            if (symbols.Count > 0) throw call.Error(MaskContract.RegexLayoutNoSymbols, "Argument");
            return RegexMaskMatches(call, input, mask.Name, regex, rotated, repeated, blank, seen);
        }
        if (Values.Unwrap(layout) is not string text) throw call.Error(MaskContract.LayoutIsText, "Argument");
        var whole = new List<MaskCell>();
        // Layers, then rows, then characters; a whitespace character is no cell at all, so it
        // takes part in neither matching nor the points.
        var layers = MaskLayout.Layers(text);
        for (int z = 0; z < layers.Count; z++)
            for (int r = 0; r < layers[z].Count; r++)
                for (int c = 0; c < layers[z][r].Length; c++)
                    if (layers[z][r][c].Trim().Length > 0) whole.Add(new MaskCell(z, r, c, layers[z][r][c]));
        if (whole.Count == 0) throw call.Error(MaskContract.EmptyLayout, "Argument");

        // A symbol with no entry in the symbols map stands for itself.
        object? MeaningOf(string symbol) => symbols.TryGetValue(symbol, out var meaning) ? meaning : symbol;
        // A blank cell in the input fits any symbol.
        bool Fits(string symbol, object? cell) => blank.Is(cell) || SymbolMatches(call, MeaningOf(symbol), cell);

        var results = new List<object?>();
        if (repeated)
        {
            // With repeated, Stamped yields at most one result for this mask.
            if (Stamped(call, input, mask.Name, whole, MeaningOf, Fits, blank) is { } stamped) results.Add(stamped);
            return results;
        }
        var turns = rotated ? Turns(input.Dimensions).Select(turn => Normalised(whole.Select(turn))).ToList() : [Normalised(whole)];
        // Turns that normalise to the same cells, as for a symmetric mask, are dropped, so each
        // distinct orientation is searched once.
        var shapes = turns.DistinctBy(cells => string.Join(";", cells.Select(c => $"{c.Layer},{c.Row},{c.Column},{c.Symbol}"))).ToList();
        foreach (var shape in shapes)
            for (int z = 0; z < input.Layers; z++)
                for (int r = 0; r < input.Rows(z); r++)
                    for (int c = 0; c < input.Width(z); c++)
                    {
                        var placed = new List<(MaskCell blue, object? cell)>();
                        bool fits = true;
                        foreach (var cell in shape)
                        {
                            // Cells whose meaning is "any" are neither checked nor listed among
                            // the points.
                            if (IsAny(MeaningOf(cell.Symbol))) continue;
                            // A cell that falls off the grid or doesn't fit ends this anchor.
                            if (!input.TryGet(z + cell.Layer, r + cell.Row, c + cell.Column, out var value) || !Fits(cell.Symbol, value)) { fits = false; break; }
                            placed.Add((new MaskCell(z + cell.Layer, r + cell.Row, c + cell.Column, cell.Symbol), value));
                        }
                        // An anchor counts only if some cell was checked and every "same" symbol
                        // holds one value across its cells.
                        if (!fits || placed.Count == 0 || SameValues(placed.Select(p => (p.blue.Symbol, p.cell)), MeaningOf, blank) is null) continue;
                        // Positions are sorted before joining, so the same cells reached through
                        // another turn, in another order, give the same key, e.g.
                        // "box:0,0,0;0,0,1".
                        if (seen.Add(mask.Name + ":" + string.Join(";", placed.Select(p => $"{p.blue.Layer},{p.blue.Row},{p.blue.Column}").Order(StringComparer.Ordinal))))
                            results.Add(Match(mask.Name, placed.Select(p => Point(input, p.blue, p.cell))));
                    }
        return results;
    }

    /// <summary>
    /// The cells under each <c>same</c> symbol all hold one value (blank cells fill in for any): the
    /// value each such symbol stands for, or null when two of its cells disagree.
    /// </summary>
    private static Dictionary<string, object?>? SameValues(IEnumerable<(string Symbol, object? Cell)> cells, Func<string, object?> meaningOf, Blank blank)
    {
        var held = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (symbol, cell) in cells)
        {
            // Only symbols meaning SameSymbol are tracked, and blank cells are skipped. Example:
            // symbol x meaning same over cells 3, 3 and blank holds x = 3; over 3 and 4 it gives
            // null.
            if (Values.Unwrap(meaningOf(symbol)) is not SameSymbol || blank.Is(cell)) continue;
            if (held.TryGetValue(symbol, out var first)) { if (!Values.LooseEquals(first, cell)) return null; }
            else held[symbol] = cell;
        }
        return held;
    }

    /// <summary>One match: what it is (the mask's name or the shape) and its points.</summary>
    private static Dictionary<string, object?> Match(string kind, IEnumerable<Dictionary<string, object?>> points) =>
        new(StringComparer.Ordinal) { ["kind"] = kind, ["points"] = points.Cast<object?>().ToList() };

    /// <summary>One point of a match: its row and column (and layer in 3D), its value, and the mask's symbol there.</summary>
    private static Dictionary<string, object?> Point(Cells input, MaskCell cell, object? value)
    {
        var point = new Dictionary<string, object?>(StringComparer.Ordinal);
        // The layer is written only for a 3D input; coordinates are stored as doubles.
        if (input.Dimensions == 3) point["layer"] = (double)cell.Layer;
        point["row"] = (double)cell.Row;
        point["column"] = (double)cell.Column;
        point["value"] = value;
        if (cell.Symbol != null) point["symbol"] = cell.Symbol;
        return point;
    }

    /// <summary>
    /// Euclid's algorithm: Gcd(6, 4) goes to Gcd(4, 2), then Gcd(2, 0), which is 2.
    /// </summary>
    private static long Gcd(long a, long b) => b == 0 ? a : Gcd(b, a % b);

    /// <summary>A layer of text as a grid: each line a row, each character a cell.</summary>
    private static List<object> LayerCells(List<string[]> layer) =>
        layer.Select(row => (object)row.Cast<object>().ToList()).ToList();

    // ---- the built-in shapes, over the spots of a grid or a list of points ----

    private static List<object?> BuiltInShapes(CallContext call, string shape, List<Spot> spots, bool rotated)
    {
        // When several spots share a position, the first one stands for it and the rest are
        // ignored.
        var at = spots.GroupBy(s => (s.Row, s.Column)).ToDictionary(g => g.Key, g => g.First());
        var results = new List<object?>();
        // A spot whose item is already a point map is reused as is; any other item becomes a fresh
        // point holding its row, column and value.
        Dictionary<string, object?> Shape(IEnumerable<(long Row, long Column)> cells) =>
            Match(shape, cells.Select(c => at[c].Item is Dictionary<string, object?> point ? point
                : new Dictionary<string, object?>(StringComparer.Ordinal) { ["row"] = (double)c.Row, ["column"] = (double)c.Column, ["value"] = at[c].Item }));
        switch (shape)
        {
            case "square":
            case "rectangle":
                NoArgument(call, shape, (7, "size"), (8, "radius"), (9, "distance"));
                // Four spots at the corners of an upright square or rectangle; with rotated, a leaning
                // one too (its sides at right angles, along whole-cell steps).
                var found = new HashSet<string>(StringComparer.Ordinal);
                foreach (var a in at.Keys)
                    foreach (var b in at.Keys)
                    {
                        long dr = b.Row - a.Row, dc = b.Column - a.Column;
                        // The side a->b runs rightwards (or, leaning, anywhere in that half-turn).
                        if (!(dc > 0 && (rotated || dr == 0)) && !(rotated && dc == 0 && dr > 0)) continue;
                        // g counts whole-cell steps along a->b; dividing by it turns the
                        // right-angle direction into its smallest step. Upright, a=(0,0), b=(0,3)
                        // gives g=3, unit (1,0), and a square of height 3 with corners (3,3) and
                        // (3,0). Leaning, a=(0,0), b=(1,2) gives g=1, unit (2,-1), and corners
                        // (3,1) and (2,-1).
                        long g = Gcd(Math.Abs(dr), Math.Abs(dc));
                        // The other side, at right angles: downwards for an upright shape.
                        (long Row, long Column) unit = (dc / g, -dr / g);
                        // A square's height equals its side, g unit steps; a rectangle tries
                        // heights of 1 to 64 unit steps only.
                        IEnumerable<long> heights = shape == "square" ? [g] : Enumerable.Range(1, 64).Select(n => (long)n);
                        foreach (var h in heights)
                        {
                            (long, long) c = (b.Row + unit.Row * h, b.Column + unit.Column * h), d = (a.Row + unit.Row * h, a.Column + unit.Column * h);
                            if (!at.ContainsKey(c) || !at.ContainsKey(d)) continue;
                            // Sorting the corners makes the same four spots, found from another
                            // pair of sides, give the same key.
                            var cells = new[] { a, b, c, d }.Order().ToList();
                            if (found.Add(string.Join(";", cells))) results.Add(Shape(cells));
                        }
                    }
                break;
            case "line":
                NoArgument(call, shape, (8, "radius"), (9, "distance"));
                int size = WholeArgument(call, 7, "size", "A line needs size:, how many cells long it is: ->shapes(line, size: 3, of: '#').", 2);
                // Unrotated lines run right or down; rotated adds the two downward diagonals, so
                // each line of two or more cells is found only from its upper or left end.
                var directions = rotated ? new (long, long)[] { (0, 1), (1, 0), (1, 1), (1, -1) } : new (long, long)[] { (0, 1), (1, 0) };
                foreach (var start in at.Keys.Order())
                    foreach (var (sr, sc) in directions)
                    {
                        // Example: size 3 from (2,5) along (1,-1) gives (2,5), (3,4), (4,3).
                        var cells = Enumerable.Range(0, size).Select(k => (start.Row + sr * k, start.Column + sc * k)).ToList();
                        if (cells.All(at.ContainsKey)) results.Add(Shape(cells));
                    }
                break;
            case "circle":
                NoArgument(call, shape, (7, "size"));
                int radius = WholeArgument(call, 8, "radius", "A circle needs radius:, how far its edge is from its centre: ->shapes(circle, radius: 2, of: '#').", 1);
                // With no distance given, circles use straight-line distance.
                var distance = Values.Unwrap(call.Arg(9, "distance")) is { } given ? Values.ToStr(given) : "straight";
                // For radius 1, steps and straight each keep the centre and its four neighbours (a
                // diagonal is 2 steps or about 1.41 straight), while moves keeps the whole 3 by 3
                // block; for radius 2, straight keeps 13 cells.
                Func<long, long, double> measure = distance switch
                {
                    "steps" => (r, c) => Math.Abs(r) + Math.Abs(c),
                    "moves" => (r, c) => Math.Max(Math.Abs(r), Math.Abs(c)),
                    "straight" => (r, c) => Math.Sqrt(r * r + c * c),
                    _ => throw call.Error("distance: is straight, steps or moves, not " + distance + ".", "Argument")
                };
                // Every cell within the radius of a centre holds a spot.
                foreach (var centre in at.Keys.Order())
                {
                    var cells = new List<(long, long)>();
                    for (long r = -radius; r <= radius; r++)
                        for (long c = -radius; c <= radius; c++)
                            if (measure(r, c) <= radius + 1e-9) cells.Add((centre.Row + r, centre.Column + c));
                    // A centre counts only when every cell of its disc holds a spot; the cells are
                    // listed row by row from the top.
                    if (cells.All(at.ContainsKey)) results.Add(Shape(cells));
                }
                break;
        }
        return results;
    }
}
