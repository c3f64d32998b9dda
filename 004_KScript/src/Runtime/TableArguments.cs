using System.Collections.Generic;
using System;
using System.Linq;

namespace KScript.Runtime;

/// <summary>
/// The arguments of a <c>table</c> call, read once.
///
/// With <c>columns</c> any keys can be shown in any order and given their own heading,
/// with <c>header</c> false there are no headings,
/// and <c>align</c> says how each column lines up.
/// </summary>
public sealed class TableArguments
{
    /// <summary>Each row's cells, by column: rows' own cells when no columns were given, otherwise the named key of each row.</summary>
    public List<List<object>> Cells { get; } = new List<List<object>>();

    /// <summary>One heading per column, or none when no heading was shown.</summary>
    public IReadOnlyList<string> Headings { get; private set; }

    /// <summary>How each column lines up, as the call gave it. Shorter than <see cref="ColumnCount"/> when some were left out.</summary>
    public List<string> Align { get; } = new List<string>();

    /// <summary>True when <c>align</c> gave at least one column's alignment.</summary>
    public bool AlignGiven => Align.Count > 0;

    /// <summary>How many columns there are at all: as many as the longest heading or row.</summary>
    public int ColumnCount => Math.Max(Headings?.Count ?? 0, Cells.Count == 0 ? 0 : Cells.Max(r => r.Count));

    /// <summary>How one column lines up: as <c>align</c> gave it, otherwise right when every cell in it is a number, else left.</summary>
    public string AlignOf(int index)
    {
        // An alignment that was given wins, even over an all-number column. Columns past the end
        // of Align are worked out from their cells.
        if (index < Align.Count) return Align[index];

        var numeric = false;
        foreach (var row in Cells)
        {
            var cell = index < row.Count ? row[index] : null;
            if (cell == null) continue;
            // Null cells and missing cells are skipped, so a column with only nulls aligns left.
            if (!(Values.Unwrap(cell) is double)) return "left"; // One cell that is not a number aligns the whole column to the left.
            numeric = true;
        }

        return numeric ? "right" : "left";
    }

    private TableArguments() { }

    /// <summary>Reads the arguments a call gave, reporting a bad one through <paramref name="fail"/> with its message and argument name.</summary>
    public static TableArguments Read(object rows, object columns, object align, bool header, Func<string, string, Exception> fail)
    {
        if (!(Values.Unwrap(rows) is List<object> table))
            throw fail("rows should be a list of rows: maps such as { name: 'Ada', age: 36 }, or lists, not " + Values.Describe(rows) + ".", "rows");

        List<(string Heading, string Key)> columns2;
        switch (Values.Unwrap(columns))
        {
            case null:
                columns2 = null;
                break;
            case Dictionary<string, object> named:
                // The map's key is the heading and its value names the row key. For example, {
                // Name: 'name' } gives the heading "Name" with values from "name".
                columns2 = named.Select(kv => (kv.Key, Values.ToStr(kv.Value))).ToList();
                break;
            case List<object> list:
                columns2 = list.Select(k => (Values.ToStr(k), Values.ToStr(k))).ToList();
                break;
            default:
                throw fail("columns should be a list of keys ['name', 'age'] or a map from heading to key { Name: 'name' }.", "columns");
        }

        // Without columns, the keys of a map first row name the columns.
        var first = Values.Unwrap(table.FirstOrDefault());
        // Only a map as the first row does this. Its keys then pick values from every later map
        // row, and a key that a later row lacks gives null.
        if (columns2 == null && first is Dictionary<string, object> firstMap)
            columns2 = firstMap.Keys.Select(k => (k, k)).ToList();

        var written = new TableArguments();
        var rest = 0;

        // Headings from columns apply when header is true. In that case a list as the first row is
        // kept as data, not used as headings.
        if (header && columns2 != null)
            written.Headings = columns2.Select(c => c.Heading).ToList();
        else if (header && first is List<object> headings)
        {
            written.Headings = headings.Select(Values.ToStr).ToList();
            rest = 1;
        }

        foreach (var raw in table.Skip(rest))
        {
            switch (Values.Unwrap(raw))
            {
                case Dictionary<string, object> map:
                    written.Cells.Add(columns2 != null
                        ? columns2.Select(c => Path(map, c.Key)).ToList()
                        : map.Values.ToList());
                    break;
                case List<object> cells:
                    written.Cells.Add(cells.ToList());
                    break;
                default:
                    // A row that is neither a map nor a list becomes a one-cell row, and it keeps
                    // its wrapped value.
                    written.Cells.Add(new List<object>() { raw });
                    break;
            }
        }

        if (Values.Unwrap(align) is List<object> aligns)
        {
            foreach (var word in aligns)
            {
                // Values are trimmed and lowercased, and "centre" becomes "center", so " Right "
                // passes. The error quotes the word as it was given.
                var a = Values.ToStr(word).Trim().ToLowerInvariant();
                if (a == "centre") a = "center";
                if (!AlignWords.Contains(a))
                    throw fail("align: '" + Values.ToStr(word) + "' isn't a column alignment. Use left, center or right for each column, such as ['left', 'right'].", "align");
                written.Align.Add(a);
            }
        }
        else if (Values.Unwrap(align) is var one && one != null)
            throw fail("align should be a list with left, center or right for each column, such as ['left', 'right'], not " + Values.Describe(align) + ".", "align");

        return written;
    }

    /// <summary>The names of the arguments a call may be given.</summary>
    public static readonly IReadOnlyList<string> Names = new[] { "rows", "columns", "align", "header" };

    /// <summary>The alignments a column may have.</summary>
    public static readonly IReadOnlyList<string> AlignWords = new[] { "left", "center", "right" };

    /// <summary>The value a column names: the row's value under the whole key, otherwise the value found by following its dotted parts through nested maps, or null.</summary>
    private static object Path(Dictionary<string, object> map, string key)
    {
        // The whole key is tried first, so a key that contains dots can still match itself. For
        // example, "a.b" tries map["a.b"] before map["a"]["b"].
        if (map.TryGetValue(key, out var direct)) return direct;

        object value = map;
        foreach (var part in key.Split('.'))
        {
            if (Values.Unwrap(value) is Dictionary<string, object> next && next.TryGetValue(part, out var step)) value = step;
            else return null;
        }

        return value;
    }
}
