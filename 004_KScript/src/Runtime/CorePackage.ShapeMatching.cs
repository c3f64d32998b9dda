#  pragma warning disable 1591

using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

public sealed partial class CorePackage
{
    // ---- stamps ----

    // A blueprint stamped over the picture, repeating every layer, row and
    // column of its size: each cell under a symbol must fit it, and the
    // non-blank cells under one spot of the blueprint must agree with each
    // other. The match reports how many copies of the blueprint the picture holds.
    private static Dictionary<string, object?>? Stamped(CallContext call, Cells input, string kind,
        List<MaskCell> whole, Func<string, object?> meaningOf, Func<string, object?, bool> fits, Blank blank)
    {
        // whole must not be empty, or Max throws. Sizes are the largest coordinate plus one.
        int layerSize = whole.Max(c => c.Layer) + 1, rowSize = whole.Max(c => c.Row) + 1, colSize = whole.Max(c => c.Column) + 1;

        var blueprint = whole.ToDictionary(c => (c.Layer, c.Row, c.Column));
        var union = new Dictionary<(int, int, int), object?>();
        bool any = false;
        for (int z = 0; z < input.Layers; z++)
        {
            for (int r = 0; r < input.Rows(z); r++)
            {
                for (int c = 0; c < input.Width(z); c++)
                {
                    if (!input.TryGet(z, r, c, out var cell)) continue;
                    // Each picture cell wraps onto its blueprint spot. With rowSize 3, row 7 reads
                    // spot row 1.
                    var key = (z % layerSize, r % rowSize, c % colSize);
                    // Cells under no symbol, or under an any symbol, are not checked and do not
                    // count towards any.
                    if (!blueprint.TryGetValue(key, out var blueCell) || IsAny(meaningOf(blueCell.Symbol))) continue;
                    if (!fits(blueCell.Symbol, cell)) return null;     // a stamp standing on something off its pattern: no match
                    any = true;
                    if (blank.Is(cell)) continue;                      // a blank cell is not a reading to compare
                    // The first non-blank reading at a spot is kept, and every later reading there
                    // must LooseEquals it.
                    if (union.TryGetValue(key, out var seen)) { if (!Values.LooseEquals(seen, cell)) return null; }
                    else union[key] = cell;
                }
            }
        }
        if (!any) return null;
        var layout = new List<(MaskCell blue, object? cell)>();
        // The layout covers only the blueprint's own copy. Where that cell is blank, the reading
        // seen at the same spot elsewhere stands in.
        foreach (var blue in whole) if (!IsAny(meaningOf(blue.Symbol)) && input.TryGet(blue.Layer, blue.Row, blue.Column, out var one)) layout.Add((blue, union.TryGetValue((blue.Layer, blue.Row, blue.Column), out var filled) ? filled : one));
        if (SameValues(layout.Select(x => (x.blue.Symbol, x.cell)), meaningOf, blank) is null) return null;

        // The widest row count and width over all layers are used. With no layers, DefaultIfEmpty
        // gives 0, and Copies still returns 1.
        int copies = Copies(input.Layers, layerSize) * Copies(Enumerable.Range(0, input.Layers).Select(input.Rows).DefaultIfEmpty().Max(), rowSize) * Copies(Enumerable.Range(0, input.Layers).Select(input.Width).DefaultIfEmpty().Max(), colSize);
        var match = Match(kind, layout.Select(x => Point(input, x.blue, x.cell)));
        match["copies"] = (double)copies;
        return match;
    }

    // How many times a shape of the given size goes into a length, rounding
    // up, and at least once.
    private static int Copies(int length, int size) => Math.Max(1, (length + size - 1) / size);

    // ---- the readers ----

    // Matches of a regular expression along the lines of the picture, each
    // cell of a match placed with the named group that covers it; seen drops
    // a match already found.
    private static List<object?> RegexMaskMatches(CallContext call, Cells input, string kind, RegexValue layout,
        bool rotated, bool repeated, Blank blank, HashSet<string> seen)
    {
        var pattern = blank.Given ? BlankRegex.Rewrite(layout.Regex) : layout.Regex;
        var lines = input.Lines(rotated);
        var results = new List<object?>();

        // repeated: the one row of the picture must repeat its shortest cut,
        // and the pattern must match that cut whole. rotated tries the row
        // reversed as well.
        if (repeated)
        {
            var rows = input.Lines(false).Where(l => l.Count > 0).ToList();
            if (rows.Count > 1) throw call.Error(MaskContract.RepeatedRegexOneRow, "Argument");
            // The reversed rows are copied with ToList before AddRange, because rows cannot grow
            // while it is being enumerated.
            if (rotated) { rows.AddRange(rows.Select(r => r.AsEnumerable().Reverse().ToList()).ToList()); }
            // The pattern is wrapped in a non-capturing group before anchoring, so that an
            // alternation inside it cannot escape the anchors.
            var whole = new Regex(@"\A(?:" + pattern + @")\z", pattern.Options);
            foreach (var row in rows)
            {
                var match = ShortestCutter(input, kind, whole, row, blank);
                // The "repeated:" prefix keeps these keys apart from the coordinate keys built for
                // ordinary matches.
                if (match is not null && seen.Add("repeated:" + string.Join(";", ((List<object?>)match["points"]!).Select(p => Values.ToStr(p))))) results.Add(match);
            }
            return results;
        }
        foreach (var row in lines)
        foreach (var path in RegexPoints(input, pattern, row, blank))
        {
            // Cells are sorted so the same set of cells yields one key, however the line that
            // found it ran.
            var cells = path.OrderBy(p => p.layer).ThenBy(p => p.row).ThenBy(p => p.column).ToList();
            if (seen.Add(string.Join(";", cells.Select(p => $"{p.layer},{p.row},{p.column}")))) results.Add(Match(kind, cells.Select(p => Point(input, new MaskCell(p.layer, p.row, p.column, p.group), p.value))));
        }
        return results;
    }

    // Returns null when no clean cut exists.
    private static Dictionary<string, object?>? ShortestCutter(Cells input, string kind, Regex whole, List<(int layer, int row, int column, object? value)> row, Blank blank)
    {
        int n = row.Count;
        var line = new string?[n];
        var isBlank = new bool[n];
        for (int i = 0; i < n; i++) { isBlank[i] = blank.Is(row[i].value); line[i] = isBlank[i] ? null : Values.ToStr(row[i].value); }
        var period = new string?[n];  // zeroed only across the length just being tried
        // Sizes are tried from 1 upward, and the first clean period whose cut the anchored pattern
        // accepts wins, so the cut is the shortest one.
        for (int size = 1; size <= n; size++)
        {
            Array.Clear(period, 0, size);
            bool clean = true;
            // j runs as i modulo size. For size 3 it goes 0,1,2,0,1,2, so period only ever uses
            // its first size slots, which is why only those are cleared.
            for (int i = 0, j = 0; i < n; i++, j = j + 1 == size ? 0 : j + 1)
            {
                if (isBlank[i]) continue;          // a blank neither states nor breaks the period
                if (period[j] is null) period[j] = line[i];
                else if (!string.Equals(period[j], line[i], StringComparison.Ordinal)) { clean = false; break; }
            }
            if (!clean) continue;
            var cut = new List<(int, int, int, object?)>(size);
            // A blank cell in the cut takes the value its period spot states elsewhere. If every
            // cell at that spot is blank, period[i] is null and the blank value is kept.
            for (int i = 0; i < size; i++) cut.Add((row[i].layer, row[i].row, row[i].column, period[i] is not null && isBlank[i] ? FilledFrom(row, i, size, period[i]!) : row[i].value));
            var points = RegexPoints(input, whole, cut, blank).FirstOrDefault();
            if (points is not null)
            { var match = Match(kind, points.Select(p => Point(input, new MaskCell(p.layer, p.row, p.column, p.group), p.value))); match["copies"] = (double)Copies(n, size); return match; }
        }
        return null;
    }

    // The value a blank cell stands for: a later cell one or more periods on
    // with the same text, or else the text itself.
    private static object? FilledFrom(List<(int layer, int row, int column, object? value)> row, int index, int size, string text)
    {
        // The later cell's own value is returned, so its type survives rather than only its text.
        for (int next = index + size; next < row.Count; next += size) if (Values.ToStr(row[next].value) == text) return row[next].value;
        return text;
    }

    // Every cell-aligned match of the pattern along a line, each cell labelled
    // with the shortest named group that covers it. A blank cell reads as a
    // private-use character.
    private static IEnumerable<List<(int layer, int row, int column, object? value, string? group)>> RegexPoints(Cells input, Regex regex, List<(int layer, int row, int column, object? value)> line, Blank blank)
    {
        var subject = new StringBuilder();
        var starts = new List<int>();
        foreach (var cell in line) { starts.Add(subject.Length); subject.Append(blank.Is(cell.value) ? '\uE000'.ToString() : Values.ToStr(cell.value)); }
        // An end offset is added so that a match reaching the end of the subject still lines up
        // with a cell boundary.
        starts.Add(subject.Length);
        var names = regex.GetGroupNames().Where(n => !int.TryParse(n, out _)).ToArray();    // named groups only: numbered ones are left out
        foreach (Match match in regex.Matches(subject.ToString()))
        {
            int from = starts.IndexOf(match.Index);
            int to = starts.IndexOf(match.Index + match.Length);
            // Zero-length matches and matches that start or end inside a cell's text are dropped.
            if (match.Length == 0 || from < 0 || to < 0) continue;   // not cell-aligned: no point to place
            var cells = new List<(int, int, int, object?, string?)>();
            for (int i = from; i < to; i++)
            {
                string? name = null;
                int shortest = int.MaxValue;
                foreach (var candidate in names)
                foreach (Capture c in match.Groups[candidate].Captures)
                    if (c.Index <= starts[i] && c.Index + c.Length >= starts[i + 1] && c.Length < shortest) { name = candidate; shortest = c.Length; }
                cells.Add((line[i].layer, line[i].row, line[i].column, line[i].value, name));
            }
            yield return cells;
        }
    }

    // ---- matching symbols to cells ----

    private static bool IsAny(object? meaning) => Values.Unwrap(meaning) is AnySymbol;

    private static List<MaskCell> Normalised(IEnumerable<MaskCell> cells)
    {
        var list = cells.ToList();
        // Shifting by the minimums puts the shape's smallest layer, row and column at 0. An empty
        // list makes Min throw.
        int layer = list.Min(c => c.Layer), row = list.Min(c => c.Row), col = list.Min(c => c.Column);
        return list.Select(c => new MaskCell(c.Layer - layer, c.Row - row, c.Column - col, c.Symbol))
            .OrderBy(c => c.Layer).ThenBy(c => c.Row).ThenBy(c => c.Column).ToList();
    }

    // The turns a shape can be met in, the unturned one first: a mirror in one
    // dimension, the quarter turns in two, and in three every axis order with
    // the sign flips that keep it a rotation rather than a reflection.
    private static IEnumerable<Func<MaskCell, MaskCell>> Turns(int dimensions)
    {
        yield return c => c;
        if (dimensions == 1) { yield return c => new MaskCell(c.Layer, c.Row, -c.Column, c.Symbol); yield break; }

        if (dimensions == 2)
        {
            yield return c => new MaskCell(c.Layer, c.Column, -c.Row, c.Symbol);
            yield return c => new MaskCell(c.Layer, -c.Row, -c.Column, c.Symbol);
            yield return c => new MaskCell(c.Layer, -c.Column, c.Row, c.Symbol);
            yield break;
        }

        // Any other dimension count yields only the unturned shape.
        if (dimensions != 3) yield break;
        var orders = new[] { new[] { 0, 1, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 0, 2, 1 }, new[] { 2, 1, 0 }, new[] { 1, 0, 2 } };
        for (int o = 0; o < orders.Length; o++)
        for (int signs = 0; signs < 8; signs++)
        {
            int flips = 0;
            for (int axis = signs; axis > 0; axis >>= 1) flips += axis & 1;
            // A rotation keeps handedness, so an even axis order (the first three, cyclic) takes
            // an even number of sign flips and an odd order takes an odd number. That gives 6 × 4
            // = 24 turns, with the identity skipped next because it was yielded first.
            if (o < 3 != (flips % 2 == 0)) continue;
            if (o == 0 && signs == 0) continue;
            var order = orders[o];
            int s = signs;
            yield return c =>
            {
                int[] p = [c.Layer, c.Row, c.Column];
                int[] q = [p[order[0]], p[order[1]], p[order[2]]];
                return new MaskCell(
                    (s & 1) == 0 ? q[0] : -q[0],
                    (s & 2) == 0 ? q[1] : -q[1],
                    (s & 4) == 0 ? q[2] : -q[2],
                    c.Symbol);
            };
        }
    }

    // A symbol means any cell at all; a constraint between cells; a regular
    // expression over the cell's text; KScript code, called with the cell,
    // whose truthy result is a match; or a value compared through LooseEquals.
    private static bool SymbolMatches(CallContext call, object? meaning, object? cell)
    {
        return Values.Unwrap(meaning) switch
        {
            AnySymbol => true,
            // A whole-shape constraint between cells: for one cell only its
            // narrowing, if any, is checked.
            SameSymbol same => same.Narrowed is null || SymbolMatches(call, same.Narrowed, cell),
            RegexValue rx => rx.Regex.IsMatch(Values.ToStr(cell)),
            ICallable fn => Values.Truthy(call.Call(fn, cell)),
            object otherwise => Values.LooseEquals(cell, otherwise),
        };
    }

    // ---- shapes(): grids named by points ----

    // What ->shapes() was given is either a grid, whose cells that are blank
    // or match of: are the spots, or a list of points with a row and a
    // column, as ->positions_of() records them.
    private static List<Spot> SpotsOf(CallContext call, List<object?> items, object? of, bool hasOf, Blank blank)
    {
        var spots = new List<Spot>();
        // Only the first item decides grid or points. An empty list counts as points, so passing
        // of: with it is an error.
        bool grid = items.Count > 0 && Values.Unwrap(items[0]) is List<object?>;
        if (grid && !hasOf) throw call.Error("Say which cells of the grid make the shape: ->shapes(square, of: '#').", "Argument");
        if (!grid && blank.Given) throw call.Error("blank: picks cells of a grid, and this is a list of points: leave blank: out, or call ->shapes() on the grid.", "Argument");
        if (!grid && hasOf) throw call.Error("of: picks the cells of a grid, and this is a list of points, so every point counts: leave of: out, or call ->shapes() on the grid.", "Argument");
        for (int i = 0; i < items.Count; i++)
        {
            var item = Values.Unwrap(items[i]);
            if (grid)
            {
                if (item is not List<object?> line) throw call.Error($"->shapes() needs a grid (a list of lists) or a list of points, but item {i} is {Values.Describe(items[i])}.", "Argument");
                // A blank cell is a spot even when it does not match of:.
                for (int col = 0; col < line.Count; col++)
                    if (blank.Is(line[col]) || SymbolMatches(call, of!, line[col]))
                        spots.Add(new Spot(i, col, new Dictionary<string, object?>(StringComparer.Ordinal) { ["row"] = (double)i, ["column"] = (double)col, ["value"] = line[col] }));
                continue;
            }
            if (item is not Dictionary<string, object?> dict || !dict.TryGetValue("row", out var row) || !dict.TryGetValue("column", out var column))
                throw call.Error($"->shapes() needs points with a row and a column, such as ->positions_of('#') gives, but item {i} is {Values.Describe(items[i])}.", "Argument");
            double rowNumber = Values.ToNumber(row, "A row"), columnNumber = Values.ToNumber(column, "A column");
            if (rowNumber != Math.Floor(rowNumber) || columnNumber != Math.Floor(columnNumber))
                throw call.Error($"->shapes() needs whole-number rows and columns, but item {i} is at row {Values.ToStr(row)}, column {Values.ToStr(column)}.", "Argument");
            spots.Add(new Spot((long)rowNumber, (long)columnNumber, items[i]));
        }
        return spots;
    }

    // An argument that doesn't belong to this kind of shape is an error, not
    // silently ignored: a mask's symbols say which cells it matches, size: is
    // for a line, and radius: and distance: for a circle.
    private static void NoArgument(CallContext call, string shape, params (int, string)[] arguments)
    {
        foreach (var (i, name) in arguments)
            if (call.Has(i, name) && call.Arg(i, name) is not null)
                throw call.Error(shape == "mask"
                    ? $"{name}: doesn't apply to a mask: its symbols say which cells it matches."
                    : $"{name}: doesn't apply to a {shape}. size: is for a line, and radius: and distance: for a circle.", "Argument");
    }

    // A required whole-number argument, named, from least up to 10,000.
    private static int WholeArgument(CallContext call, int index, string name, string missing, int least)
    {
        if (!call.Has(index, name) || call.Arg(index, name) is null) throw call.Error(missing, "Argument");
        double value = Values.ToNumber(call.Arg(index, name), name + ":");
        // NaN fails the whole-number test, and the 10,000 ceiling keeps the cast to int in range.
        if (value != Math.Floor(value) || value < least || value > 10_000) throw call.Error(name + ": is a whole number from " + least + ", not " + Values.ToStr(call.Arg(index, name)) + ".", "Argument");
        return (int)value;
    }

    /// <summary>
    /// Without the flag, the comparison is ordinal and case-sensitive.
    /// </summary>
    private static StringComparison CaseOf(CallContext c, int i) => c.Bool(i, false) ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    // The words of an identifier, as IdentifierWords finds them.
    private static List<string> IdentifierParts(string text) => IdentifierWords.Matches(text).Select(m => m.Value).ToList();

    /// <summary>
    /// The rest of the word is lowercased, so "hELLO" becomes "Hello".
    /// </summary>
    private static string Capitalized(string word) => word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant();

    /// <summary>
    /// An unknown algorithm name hashes with SHA-256 here, while Hmac rejects it.
    /// </summary>
    private static string Hash(string text, string algorithm) => Convert.ToHexString(algorithm switch { "sha1" => SHA1.HashData(Encoding.UTF8.GetBytes(text)), "sha512" => SHA512.HashData(Encoding.UTF8.GetBytes(text)), _ => SHA256.HashData(Encoding.UTF8.GetBytes(text)) }).ToLowerInvariant();

    // ->hmac() over the utf-8 bytes of the text with the given key, as
    // lowercase hex.
    private static string Hmac(CallContext c, string text, string algorithm)
    {
        if (c.Arg(0) is null) throw c.Error("->hmac() needs a key, such as $config.webhooks.secret.", "Argument");
        var key = Encoding.UTF8.GetBytes(Values.ToStr(c.Arg(0)));
        var data = Encoding.UTF8.GetBytes(text);
        var mac = algorithm switch {
            "sha1" => HMACSHA1.HashData(key, data),
            "sha512" => HMACSHA512.HashData(key, data),
            "sha256" => HMACSHA256.HashData(key, data),
            _ => throw c.Error($"->hmac() algorithm must be sha256, sha1 or sha512, not '{algorithm}'.", "Argument") };
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    // Greedy word wrap: each newline-separated paragraph of the text is
    // wrapped on its own, words joined by one space until the next one would
    // pass the width.
    private static string Wrap(string text, int width)
    {
        var lines = new List<string>();
        // Only CRLF is normalised, so a lone carriage return stays inside its paragraph.
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = new StringBuilder();
            // Runs of spaces collapse to one, and an empty paragraph still yields an empty line.
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A word longer than width stays whole on its own line. With width 10, "aaaa bbbb
                // cc" wraps after "aaaa bbbb", since 9 + 1 + 2 = 12.
                if (line.Length > 0 && line.Length + 1 + word.Length > width) { lines.Add(line.ToString()); line.Clear(); }
                if (line.Length > 0) line.Append(' ');
                line.Append(word);
            }
            lines.Add(line.ToString());
        }
        return string.Join("\n", lines);
    }

    // ->mask('*', 4): every character but the last N replaced by the mask
    // character.
    private static string Mask(CallContext c, string text)
    {
        // Only the first character of the mask string is used, and an empty mask string falls back
        // to "*".
        var character = Characters(c.Str(0, "*")).FirstOrDefault() ?? "*";
        int keep = Math.Max(0, c.Int(1));
        var chars = Characters(text);
        // When keep reaches the length, nothing is masked. For "123456789" with keep 4, the result
        // is "*****6789".
        int stars = Math.Max(0, chars.Count - keep);
        return string.Concat(Enumerable.Repeat(character, stars)) + string.Concat(chars.Skip(stars));
    }

    // The index of the first or last occurrence of the separator, -1 when it
    // is absent or empty.
    private static int Find(string text, string separator, bool last)
        => separator.Length == 0 ? -1
           : last ? text.LastIndexOf(separator, StringComparison.Ordinal)
           : text.IndexOf(separator, StringComparison.Ordinal);
}
