/*
 * Parses the text forms documents use for lengths, paper sizes, fonts, alignment, table rules,
 * colours and flags into point values and enum cases, and formats numbers back out for PDF. Each
 * parser throws a KScriptException listing the accepted forms when the text doesn't match. Length
 * underlies custom paper sizes, Colour normalises text to #rrggbb and Rgb builds on it, and N
 * writes compact numbers with an invariant decimal point.
 */
using System.Linq;

namespace KScript.Documents;

/// <summary>The small vocabulary documents are described in: lengths and colours.</summary>
public static class Units
{
    /// <summary>Lengths inside a document are usually in points (1/72 of an inch), as PDF uses, and
    /// printers too. A4 is 210 by 297 millimetres, which is 595.28 by 841.89 points.</summary>
    public static readonly (double Width, double Height) A4 = (Mm(210), Mm(297));

    /// <summary>
    /// 210 mm gives 210 * 72 / 25.4 = 595.28 points.
    /// </summary>
    public static double Mm(double mm) => mm * 72 / 25.4;

    /// <summary>A length as a document writes it: "2.5cm", "20mm", "1in", "11pt". A bare number is
    /// points, because PDF is.</summary>
    public static double Length(string text)
    {
        // Null reads as empty, which then fails to parse and throws.
        string value = (text ?? string.Empty).Trim().ToLowerInvariant();
        double each = 1.0;
        // No unit is a suffix of another, so at most one matches; px counts as 0.75 pt. "2.5cm"
        // gives 2.5 * 72 / 2.54 = 70.87 points.
        foreach (var (unit, size) in new[]
        {
            ("mm", 72 / 25.4), ("cm", 72 / 2.54), ("in", 72.0), ("pt", 1.0), ("px", 0.75),
        })
            if (value.EndsWith(unit, System.StringComparison.Ordinal))
            {
                each = size;
                value = value[..^unit.Length].Trim();
                break;
            }
        // Zero is accepted here; negatives throw.
        if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double number) || number < 0)
            throw new Runtime.KScriptException(
                $"'{text}' isn't a length. Use a number with a unit, such as 2.5cm, 20mm, 1in or 11pt.", "Argument", null);
        return number * each;
    }

    public static double Number(string text, string name)
    {
        // Unlike Length, zero is rejected as well as negatives.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double value) || value <= 0)
            throw new Runtime.KScriptException($"{name}: '{text}' isn't a positive number.", "Argument", null);
        return value;
    }

    public static bool Bool(string text, string name) =>
        Runtime.Values.ParseBool(text)
            ?? throw new Runtime.KScriptException($"{name}: '{text}' should be true or false.", "Argument", null);

    /// <summary>
    /// Spaces are removed before matching, so "US Letter" works; letter is 8.5 by 11 inches, 612 by
    /// 792 points.
    /// </summary>
    public static (double Width, double Height) Paper(string name) => name.ToLowerInvariant().Replace(" ", "") switch
    {
        "a3" => (Mm(297), Mm(420)), "a4" => A4, "a5" => (Mm(148), Mm(210)), "b5" => (Mm(176), Mm(250)),
        "letter" or "us-letter" => (612, 792), "legal" => (612, 1008),
        _ => CustomPaper(name),
    };

    /// <summary>
    /// Gets the name with its spaces and splits on 'x'; Length trims each side, so "15cm x 20cm"
    /// gives about (425.2, 566.9). An error from Length is caught so that the paper message is the
    /// one shown.
    /// </summary>
    private static (double, double) CustomPaper(string name)
    {
        var parts = name.ToLowerInvariant().Split('x');
        if (parts.Length == 2)
            try { return (Length(parts[0]), Length(parts[1])); } catch (Runtime.KScriptException) { }
        throw new Runtime.KScriptException(
            $"paper: '{name}' isn't a paper size. Use a4, a3, a5, b5, letter, legal, or a size such as '15cm x 20cm'.", "Argument", null);
    }

    public static FontFamily Family(string name) => name.ToLowerInvariant() switch
    {
        "serif" or "times" => FontFamily.Serif,
        "arial" or "sans" or "sans-serif" or "helvetica" => FontFamily.Sans,
        "mono" or "monospace" or "courier" => FontFamily.Mono,
        _ => throw new Runtime.KScriptException(
            $"font: '{name}' isn't a font. Use serif (Times), sans (Helvetica) or mono (Courier).", "Argument", null),
    };

    public static PaperAlign Align(string name) => name.ToLowerInvariant() switch
    {
        "left" => PaperAlign.Left, "center" or "centre" => PaperAlign.Center,
        "right" => PaperAlign.Right, "justify" or "justified" => PaperAlign.Justify,
        _ => throw new Runtime.KScriptException(
            $"align: '{name}' should be left, center, right or justify.", "Argument", null),
    };

    public static TableRules Rules(string name) => name.ToLowerInvariant() switch
    {
        "booktabs" or "lines" => TableRules.Booktabs,
        "grid" => TableRules.Grid,
        "none" => TableRules.None,
        _ => throw new Runtime.KScriptException(
            $"rules: '{name}' should be booktabs (lines above, below and under the header), grid or none.", "Argument", null),
    };

    static readonly System.Collections.Generic.Dictionary<string, string> Named = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "#000000", ["white"] = "#ffffff", ["grey"] = "#808080", ["gray"] = "#808080",
        ["red"] = "#c0392b", ["green"] = "#2e7d32", ["blue"] = "#1f4e79", ["navy"] = "#1b2a4a",
        ["teal"] = "#00796b", ["purple"] = "#6a1b9a", ["orange"] = "#e67e22", ["maroon"] = "#7b1e1e",
    };

    /// <summary>A colour as written: "#rgb", "#rrggbb" or a name. Always comes back #rrggbb.</summary>
    public static string Colour(string text)
    {
        string value = (text ?? string.Empty).Trim();
        // Names are matched case-insensitively and before any '#' is stripped.
        if (Named.TryGetValue(value, out string? named)) return named;
        if (value.StartsWith("#", System.StringComparison.Ordinal)) value = value[1..];
        // Three digits double each one: "#1a3" becomes "11aa33".
        if (value.Length == 3) value = string.Concat(value.Select(c => $"{c}{c}"));
        if (value.Length == 6 && value.All(System.Uri.IsHexDigit)) return "#" + value.ToLowerInvariant();
        throw new Runtime.KScriptException(
            $"'{text}' isn't a colour. Use #rrggbb (such as #1f4e79) or a name: {string.Join(", ", Named.Keys)}.", "Argument", null);
    }

    /// <summary>A colour as the 0.0 to 1.0 triples PDF uses.</summary>
    public static (double R, double G, double B) Rgb(string colour)
    {
        // "#1f4e79" gives 31/255, 78/255 and 121/255, about (0.122, 0.306, 0.475).
        string hex = Colour(colour)[1..];
        return (System.Convert.ToInt32(hex[..2], 16) / 255.0,
            System.Convert.ToInt32(hex[2..4], 16) / 255.0,
            System.Convert.ToInt32(hex[4..6], 16) / 255.0);
    }

    public static string N(double value)
    {
        // Rounds to 3 places and drops trailing zeros: 1.23456 gives "1.235" and 2.0 gives "2".
        double rounded = System.Math.Round(value, 3);
        if (rounded == 0) rounded = 0;   // -0 would otherwise print as "-0"
        return rounded.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }
}
