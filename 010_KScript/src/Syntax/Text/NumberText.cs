using System.Globalization;

namespace KScript.Syntax.Text;

/// <summary>A number spelled as a piece of text, read in the invariant culture.</summary>
public static class NumberText
{
    /// <summary>False, with the number 0, where the text is not a number at all or not a finite
    /// one.</summary>
    public static bool TryRead(string? text, out double number)
    {
        number = 0;
        string spoken = text?.Trim() ?? string.Empty;
        if (spoken.Length == 0) return false;
        // Float allows a sign, a decimal point, an exponent and surrounding space, but no
        // thousands separator, so '1,000' fails. 'NaN', 'Infinity' and a value too large for a
        // double are refused as not finite.
        if (!double.TryParse(spoken, NumberStyles.Float, CultureInfo.InvariantCulture, out double read)
            || !double.IsFinite(read)) return false;
        number = read;
        return true;
    }

    /// <summary>Whether the text reads as a finite number.</summary>
    public static bool IsNumber(string? text) => TryRead(text, out _);
}
