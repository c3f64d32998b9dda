namespace KScript.Metadata;

using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax.Text;

/// <summary>Reads a list of names written separated by spaces, commas or brackets.</summary>
public static class NameList
{
    /// <summary>The names, as the text they cover, and where each one starts.</summary>
    public static IEnumerable<(string Name, int Start)> Split(string text, bool bars = false)
    {
        // Null and empty text give no names.
        if (string.IsNullOrEmpty(text)) { yield break; }
        int i = 0;
        while (i < text.Length)
        {
            // Every character that can stop the scan below is skipped here, so each pass moves
            // forward and the loop always ends.
            while (i < text.Length && (IsSeparator(text[i]) || (bars && text[i] == '|'))) { i++; }
            int start = i;
            char quote = '\0';
            // Whitespace doesn't end a name. Only commas, brackets and, with bars, | do, and
            // trailing spaces are trimmed afterwards. So "a b, c" gives "a b" at 0 and "c" at 5.
            // Inside quotes, nothing ends the name.
            while (i < text.Length && (quote != 0 || (text[i] != ',' && text[i] != '[' && text[i] != ']' && !(bars && text[i] == '|'))))
            {
                if (quote != 0)
                {
                    // An escape also skips the escaped character, so an escaped quote doesn't
                    // close the string.
                    if (Quotes.IsEscape(text, i, text.Length, quote)) { i++; }
                    else if (text[i] == quote) { quote = '\0'; }
                }
                else if (text[i] == '\'' || text[i] == '"')
                {
                    quote = text[i];
                }
                i++;
            }
            // Math.Min keeps the slice inside the text even if i has moved past its end.
            string name = text[start..Math.Min(i, text.Length)].TrimEnd();
            // A name quoted whole comes back without its quotes, and its start moves onto the
            // first character inside. So "'a,b'" gives a,b at 1.
            if (Quotes.TryUnquoteWhole(name, out string inner))
            {
                name = inner;
                start += 1;
            }
            if (name.Length > 0) { yield return (name, start); }
        }
    }

    /// <summary>Where each comma stands that has no name before it since the last comma or opening bracket.</summary>
    public static IEnumerable<int> EmptySlots(string text)
    {
        if (string.IsNullOrEmpty(text)) { yield break; }
        // Starting out waiting makes a leading comma count as empty: ",a,,b" gives 0 and 3.
        bool waiting = true;
        char quote = '\0';
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quote != 0)
            {
                if (Quotes.IsEscape(text, i, text.Length, quote)) { i++; }
                else if (c == quote) { quote = '\0'; }
            }
            else if (c == ',')
            {
                if (waiting) { yield return i; }
                waiting = true;
            }
            else if (c == '[')
            {
                // An opening bracket starts a new slot, so "[,a]" reports the comma at 1.
                waiting = true;
            }
            else if (c == ']')
            {
                // A closing bracket counts as a filled slot, so the comma in "[],x" isn't
                // reported.
                waiting = false;
            }
            else if (!char.IsWhiteSpace(c))
            {
                waiting = false;
                // A quote fills the slot even when the quoted text is empty.
                if (c == '"' || c == '\'') { quote = c; }
            }
        }
    }

    /// <summary>The names, without where they are.</summary>
    public static List<string> Names(string text, bool bars = false) => [.. Split(text, bars).Select(n => n.Name)];

    /// <summary>The names in groups, one per item between top-level commas, with the names of a bracketed item in one group.</summary>
    /// <remarks>When the whole value is an array, only what is between its brackets counts.</remarks>
    public static List<List<(string Name, int Start)>> Groups(string text)
    {
        var groups = new List<List<(string Name, int Start)>>();
        if (string.IsNullOrEmpty(text)) { return groups; }
        int start = 0;
        int end = text.Length;
        // Only the span between the first [ and the last ] is read. IsArray trims, so whitespace
        // around the brackets doesn't stop this.
        if (IsArray(text.Trim()))
        {
            start = text.IndexOf('[') + 1;
            end = text.LastIndexOf(']');
        }
        int depth = 0;
        int segment = start;
        char quote = '\0';
        // i runs up to end inclusive and reads a comma there, which closes the last item. So "a,
        // [b, c], d" gives [a@0], [b@4, c@7], [d@11].
        for (int i = start; i <= end; i++)
        {
            char c = i < end ? text[i] : ',';
            if (quote != 0)
            {
                // Escapes are checked against end, so they never read past the closing bracket.
                if (Quotes.IsEscape(text, i, end, quote)) { i++; }
                else if (c == quote) { quote = '\0'; }
            }
            else if (c == '\'' || c == '"')
            {
                quote = c;
            }
            else if (c == '[')
            {
                depth++;
            }
            else if (c == ']')
            {
                depth--;
            }
            else if (c == ',' && depth <= 0)
            {
                // Split reports starts within the item, so segment is added to turn them into
                // positions in the whole text.
                var group = Split(text[segment..i]).Select(n => (n.Name, n.Start + segment)).ToList();
                // Items with no names are left out, so a group's index can differ from its item's
                // index.
                if (group.Count > 0) { groups.Add(group); }
                segment = i + 1;
                // A stray ] can take depth below zero. Since depth <= 0 still splits, the reset
                // keeps that from carrying into the next item.
                depth = 0;
            }
        }
        return groups;
    }

    /// <summary>Whether a directive's value asks for an array, so its names only count between the brackets.</summary>
    public static bool IsArray(string text)
    {
        // Null reads as not an array.
        string t = text?.Trim() ?? string.Empty;
        return t.StartsWith("[", StringComparison.Ordinal) && t.EndsWith("]", StringComparison.Ordinal);
    }

    private static bool IsSeparator(char c) => char.IsWhiteSpace(c) || c == ',' || c == '[' || c == ']';
}
