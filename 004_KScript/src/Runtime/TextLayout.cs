using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>Turns written text into the text it stands for.</summary>
public static class TextLayout
{
    /// <summary>Private-use characters marking a held value while the text is tidied; the final pass puts the values back,
    /// so tidying can never change an inserted value.</summary>
    private const char Open = '\uE000', Close = '\uE001';

    /// <summary>
    /// Inserted values are swapped for markers while the text is tidied, then put back afterwards.
    /// Escaping touches only the held values, never the written text.
    /// </summary>
    public static string Fill(Interpreter interpreter, DecodedText? content, Scope scope, Module module,
        Func<string, string>? escape = null, Func<object?, string>? format = null, KScript.Metadata.TextLiterals literals = 0)
    {
        if (content == null) return string.Empty;
        format ??= Values.ToStr;
        // Code modules are filled in directly, without held values.
        if (module?.IsCode == true) return interpreter.Interpolate(content, scope, module, true, escape, format, literals);

        var values = new List<string>();
        string Hold(string? value)
        {
            // Null or empty values leave no marker at all, so nothing is held for them and tidying
            // sees no trace of them.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            values.Add(value);
            // The third held value becomes Open + "2" + Close. The index is its position in
            // values.
            return $"{Open}{values.Count - 1}{Close}";
        }
        Func<string, string>? holdEscape = escape == null ? null : marker =>
        {
            // The escape hook receives the marker, not the value. It escapes the held value in
            // place and returns the marker, so the tidied text still contains only markers.
            if (marker.Length == 0) return marker;
            var i = int.Parse(marker.AsSpan(1, marker.Length - 2), System.Globalization.CultureInfo.InvariantCulture);
            values[i] = escape(values[i]);
            return marker;
        };
        // Tidy runs before the values are restored, so its whitespace and line rules never reach
        // inserted text.
        var filled = Tidy(interpreter.Interpolate(content, scope, module, true, holdEscape, value => Hold(format(value)), literals));
        if (values.Count == 0) return filled;

        // Put the held values back in place of their markers.
        var sb = new System.Text.StringBuilder(filled.Length + 16);
        for (var i = 0; i < filled.Length; i++)
        {
            var end = filled[i] == Open ? filled.IndexOf(Close, i + 1) : -1;
            // NumberStyles.None refuses signs and spaces. An Open without a closing index in range
            // is copied as an ordinary character, and after a match i jumps to the Close.
            if (end > i && int.TryParse(filled.AsSpan(i + 1, end - i - 1), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var n) && n < values.Count)
            { sb.Append(values[n]); i = end; }
            else sb.Append(filled[i]);
        }
        // Trailing line breaks are dropped.
        return sb.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>Unwrap the text of an element, by the syntax's own element text rules.</summary>
    public static string Tidy(string text) => Syntax.Text.ElementText.Tidy(text);
}
