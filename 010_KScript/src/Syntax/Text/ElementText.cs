namespace KScript.Syntax.Text;

/// <summary>Tidying an element's own text, which arrives laid out as the author wrote it in the XML.
/// Blank lines at either end are dropped and the first line is trimmed. The lines after it are outdented
/// by their shared indentation and trimmed at the end, and lines are divided by '\n'.</summary>
public static class ElementText
{
    /// <summary>The element's own text, outdented, its lines divided '\n'. Returns the string empty for
    /// nothing at all.</summary>
    public static string Tidy(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        int first = 0, last = lines.Length - 1;
        while (first <= last && lines[first].Trim().Length == 0) first++;
        while (last >= first && lines[last].Trim().Length == 0) last--;
        if (first > last) return string.Empty;
        if (first == last) return lines[first].Trim();

        // The shared indentation of the non-blank lines after the first.
        int shift = int.MaxValue;
        for (int i = first + 1; i <= last; i++)
            if (lines[i].Trim().Length != 0)
                shift = Math.Min(shift, lines[i].Length - lines[i].TrimStart().Length);
        // Where every later line is blank, nothing is taken off.
        if (shift == int.MaxValue) shift = 0;

        var kept = new List<string> { lines[first].Trim() };
        for (int i = first + 1; i <= last; i++)
        {
            string line = lines[i];
            // Only a blank line can be shorter than the shift, and it becomes empty.
            kept.Add((line.Length >= shift ? line[shift..] : line.TrimStart()).TrimEnd());
        }
        return string.Join("\n", kept);
    }
}
