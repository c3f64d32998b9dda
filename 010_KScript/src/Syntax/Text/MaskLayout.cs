using System.Globalization;

namespace KScript.Syntax.Text;

/// <summary>The read of a mask as the author drew it out: characters in lines, grouped into layers by
/// blank lines.</summary>
public static class MaskLayout
{
    /// <summary>The mask's layers, one per run of non-blank lines. Each line is a row of text elements, and
    /// ragged rows keep their own lengths. Blank lines at either end are dropped. The lines are outdented
    /// by their shared indentation unless <paramref name="keepIndentation"/> asks for them as they
    /// are.</summary>
    public static List<List<string[]>> Layers(string layout, bool keepIndentation = false)
    {
        var lines = layout.Replace("\r\n", "\n").Split('\n').ToList();
        while (lines.Count > 0 && lines[0].Trim().Length == 0) lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
        // One outdent serves every layer, so columns line up between layers. A tab and a space
        // each count as one column.
        int indent = keepIndentation ? 0 : Shared(lines);

        var layers = new List<List<string[]>>();
        var row = new List<string[]>();
        foreach (string line in lines)
        {
            if (line.Trim().Length == 0)
            {
                // Several blank lines in a row close only one layer, and no empty layer is made.
                if (row.Count > 0) layers.Add(row);
                row = new List<string[]>();
                continue;
            }

            string text = line.Length >= indent ? line[indent..] : string.Empty;
            // Cells are text elements, so 'e' with a combining accent fills one cell, not two.
            row.Add(Characters(text).ToArray());
        }
        if (row.Count > 0) layers.Add(row);
        return layers;
    }

    /// <summary>The outdent the read takes off each line: the shortest of the lines' indentations, a blank
    /// line counting for none, none at all where there are no lines.</summary>
    public static int Shared(IEnumerable<string> lines)
        => lines.Where(line => line.Trim().Length > 0)
                .Select(line => line.Length - line.TrimStart(' ', '\t').Length)
                .DefaultIfEmpty(0).Min();

    /// <summary>The line's text elements as the platform's grapheme rules divide them: a base character
    /// together with any combining marks.</summary>
    private static IEnumerable<string> Characters(string line)
    {
        var iterator = StringInfo.GetTextElementEnumerator(line);
        while (iterator.MoveNext()) yield return iterator.GetTextElement();
    }
}
