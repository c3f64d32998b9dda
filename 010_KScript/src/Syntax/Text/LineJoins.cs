using System.Text;

namespace KScript.Syntax.Text;

using Grammar;

///<summary>
///The line joins inside a literal: a <c>\</c> followed by a line break (and the indent of the next line, which is
///source layout and not text) removes the break and the indent, as in shell.
///</summary>
public static class LineJoins
{
    ///<summary>True when a line join starts at <paramref name="pos"/>: returned with the index just after it and the
    ///next line's indent.</summary>
    public static bool At(string text, int pos, int limit, out int after)
    {
        after = pos;
        if (pos >= limit || text[pos] != '\\') return false;
        var i = pos + 1;
        // The CR is optional, so both "\\\n" and "\\\r\n" join.
        if (i < limit && text[i] == '\r') i++;
        // A backslash that is not followed by a line break stays as text.
        if (i >= limit || text[i] != '\n') return false;
        i++;
        while (i < limit && text[i] is ' ' or '\t') i++;
        after = i;
        return true;
    }

    ///<summary>Removes the line joins from a literal body; a body with no <c>\</c> is returned as it is.</summary>
    public static string Join(string text)
    {
        if (text.IndexOf('\\') < 0) return text;
        var value = new StringBuilder(text.Length);
        // The loop adds one, so i is set just before the index after the join.
        for (var i = 0; i < text.Length; i++)
            if (At(text, i, text.Length, out var after)) i = after - 1;
            else value.Append(text[i]);
        return value.ToString();
    }
}
