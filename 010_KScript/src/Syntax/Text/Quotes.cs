using System.Text;

namespace KScript.Syntax.Text;

using Grammar;

///<summary>
///A simple string: where its closing quote is, and what it holds.
///In a double-quoted string a backslash is an escape only before another backslash or the quote, so a Windows path
///("C:\Temp\out.csv") needs no doubling; a single-quoted string has no escapes, only line joins.
///</summary>
public static class Quotes
{
    ///<summary>True when <paramref name="pos"/> starts an escape in a string closed by <paramref name="quote"/>.</summary>
    public static bool IsEscape(string text, int pos, int limit, char quote) =>
        quote == '"' && pos + 1 < limit && text[pos] == '\\' && (text[pos + 1] == '"' || text[pos + 1] == '\\');

    ///<summary>The quote that closes the string opened at <paramref name="open"/>, or -1 when it never does.</summary>
    public static int Close(string text, int open, int limit)
    {
        var quote = text[open];
        for (var i = open + 1; i < limit; i++)
        {
            // The escaped char is skipped, so \" and \\ never close the string.
            if (IsEscape(text, i, limit, quote)) { i++; continue; }
            if (text[i] == quote) return i;
        }
        // An unterminated string gives -1.
        return -1;
    }

    ///<summary>The contents of a quoted literal, escapes decoded; any other text is returned trimmed.</summary>
    public static string UnquoteWhole(this string text) =>
        TryUnquoteWhole(text, out var value) ? value! : text?.Trim() ?? string.Empty;

    ///<summary>True when the whole (trimmed) text is a quoted literal.</summary>
    public static bool TryUnquoteWhole(string? text, out string? value)
    {
        value = null;
        var trimmed = text?.Trim();
        if (trimmed is null || trimmed.Length < 2) return false;
        var quote = trimmed[0];
        // The closing quote must be the last char, so "'a'b'" is not one literal.
        if ((quote != '"' && quote != '\'') || Close(trimmed, 0, trimmed.Length) != trimmed.Length - 1) return false;
        value = Decode(trimmed, 1, trimmed.Length - 1, trimmed[0]);
        return true;
    }

    ///<summary>The body with its escapes decoded; a body without one is returned as it is.</summary>
    public static string Decode(string text, int start, int end, char quote)
    {
        var raw = text[start..end];
        if (raw.IndexOf('\\') < 0) return raw;
        if (quote != '"') return LineJoins.Join(raw); // outside a double-quoted string only line joins apply
        var value = new StringBuilder(raw.Length);
        // An escape is tried before a line join, so "\\" followed by a line break gives one
        // backslash and keeps the break.
        for (var i = 0; i < raw.Length; i++)
            if (IsEscape(raw, i, raw.Length, quote)) value.Append(raw[++i]);
            else if (LineJoins.At(raw, i, raw.Length, out var after)) i = after - 1;
            else value.Append(raw[i]);
        return value.ToString();
    }
}
