/*
 * Reads colours written as hex, rgb() or a CSS name into one normal form and does colour
 * arithmetic on them. Parse maps a name to its hex and reads the channels, then Of builds the
 * NativeText: lowercase #rrggbb text, with two more hex digits only when alpha is below 1, and
 * red, green, blue and alpha kept as parts. The methods read those parts through Ch and pass new
 * channels back through Of, so their results are normalised the same way. A second colour argument
 * goes through Other, and luminance and contrast follow the WCAG formulas.
 */
using System.Globalization;
using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// A colour: `<let name="c" type="color" value="#ff8800" />`. It keeps its #rrggbb text (with the alpha when there is
/// one) and exposes the channels, with the small calculations a UI keeps needing: mixing and lightening or darkening
/// two colours, and the WCAG contrast ratio and luminance that decide whether text on it is readable.
/// </summary>
public sealed class ColorType : NativeType
{
    public override string Name => "color";
    public override string Description => "A colour: #rgb, #rrggbb, #rrggbbaa, rgb(...) or a CSS name. Kept as lowercase #rrggbb (#rrggbbaa with alpha).";
    public override string Example => "#ff8800";
    public override RawText RawText => RawText.Word;
    public override IReadOnlyList<string> StringMethods => [.. NativeTypes.Searchable, "upper"];
    public override IReadOnlyList<string> Completions => ["black", "white", "red", "green", "blue", "orange", "gray", "transparent"];
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Method("rgb", "", "Its red, green, blue (0-255) and alpha (0-1): { r, g, b, a }.", "map",
            (t, c) => new Dictionary<string, object?> { ["r"] = Ch(t, "r"), ["g"] = Ch(t, "g"), ["b"] = Ch(t, "b"), ["a"] = Ch(t, "a") },
            "<let name=\"x\" type=\"color\" value=\"'#ff8800'\" />\n<echo>{ $x->rgb() }</echo>");

        // Of always writes # and six hex digits first, so the first seven characters drop only the
        // alpha pair.
        m.Method("hex", "", "Its #rrggbb form, without the alpha.", "string", (t, c) => ((NativeText)t!).Text[..7],
            "<let name=\"x\" type=\"color\" value=\"'#ff8800'\" />\n<echo>{ $x->hex() }</echo>");

        // Tests the stored alpha, not the text: a colour read from rgb(255 136 0 / 0.5) prints
        // rgb(255 136 0 / 0.5), while an opaque colour returns its hex text unchanged.
        m.Method("css", "", "Its CSS form: #rrggbb, or rgb(r g b / a) with transparency.", "string",
            (t, c) => Ch(t, "a") < 1
                ? FormattableString.Invariant($"rgb({Ch(t, "r")} {Ch(t, "g")} {Ch(t, "b")} / {Math.Round(Ch(t, "a"), 3)})")
                : ((NativeText)t!).Text,
            "<let name=\"x\" type=\"color\" value=\"'#ff8800'\" />\n<echo>{ $x->css() }</echo>");

        m.Method("mix", "other: color, amount?: number", "The colour part way to the other: amount 0.5 (the default) is halfway.", "color",
            (t, c) =>
            {
                NativeText other = Other(c.Arg(0));
                // An amount outside 0 to 1 is clamped, and one that is not a number falls back to
                // halfway.
                double a = c.Arg(1, "amount") is double d ? Math.Clamp(d, 0, 1) : 0.5;
                // A linear step from this channel toward the other. Mixing #ff8800 with blue at
                // 0.5 gives red 127.5, green 68 and blue 127.5.
                double Mix(string ch) => Ch(t, ch) + (Ch(other, ch) - Ch(t, ch)) * a;
                return Of(Mix("r"), Mix("g"), Mix("b"), Mix("a"));
            }, "<let name=\"x\" type=\"color\" value=\"'#ff8800'\" />\n<echo>{ $x->mix('blue') }</echo>");

        m.Method("lighten", "amount?: number", "Mixed with white: amount 0.2 (the default) is a fifth of the way.", "color",
            (t, c) =>
            {
                double a = c.Arg(0, "amount") is double d ? Math.Clamp(d, 0, 1) : 0.2;
                // Moves each colour channel toward 255 and keeps alpha: lightening #ff8800 by 0.5
                // keeps red at 255, takes green from 136 to 195.5 and blue from 0 to 127.5.
                return Of(Ch(t, "r") + (255 - Ch(t, "r")) * a, Ch(t, "g") + (255 - Ch(t, "g")) * a, Ch(t, "b") + (255 - Ch(t, "b")) * a, Ch(t, "a"));
            },
            "<let name=\"x\" type=\"color\" value=\"'#ff8800'\" />\n<echo>{ $x->lighten(0.5) }</echo>");

        m.Method("darken", "amount?: number", "Mixed with black: amount 0.2 (the default) is a fifth of the way.", "color",
            (t, c) =>
            {
                // Scales every colour channel toward 0; the default amount 0.2 leaves keep at 0.8,
                // so red 255 becomes 204.
                double keep = 1 - (c.Arg(0, "amount") is double d ? Math.Clamp(d, 0, 1) : 0.2);
                return Of(Ch(t, "r") * keep, Ch(t, "g") * keep, Ch(t, "b") * keep, Ch(t, "a"));
            },
            "<let name=\"x\" type=\"color\" value=\"'#ff8800'\" />\n<echo>{ $x->darken() }</echo>");

        m.Field("luminance", "number", "How light it looks, from 0 (black) to 1 (white), as WCAG measures it.", (t, _) => Luminance((NativeText)t!),
            "<let name=\"x\" type=\"color\" value=\"'#ff8800'\" />\n<echo>{ $x.luminance }</echo>");

        m.Method("contrast_ratio", "other: color", "The WCAG contrast ratio with the other colour, from 1 to 21. Text needs 4.5 or more.", "number",
            (t, c) =>
            {
                double a = Luminance((NativeText)t!), b = Luminance(Other(c.Arg(0)));
                // Adding 0.05 to both luminances keeps the ratio finite. White (1) against black
                // (0) gives 1.05 / 0.05 = 21, and a colour against itself gives 1.
                return Math.Round((Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05), 2);
            }, "<let name=\"x\" type=\"color\" value=\"'#ff8800'\" />\n<echo>{ $x->contrast_ratio('white') }</echo>");
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        string text = s.Trim().ToLowerInvariant();
        if (text.Length == 0) return (null, "it is empty");

        // A name becomes its hex text and then goes through the hex branch below, so transparent
        // yields alpha 0. Parse has lowercased the text first, which is why every key of Names is
        // lowercase.
        if (Names.TryGetValue(text, out string? named)) text = named;

        double r, g, b, a = 1;
        if (text.StartsWith('#'))
        {
            string hex = text[1..];
            if (!hex.All(Uri.IsHexDigit) || hex.Length is not (3 or 4 or 6 or 8)) return (null, "a hex colour has 3, 4, 6 or 8 hex digits after the #, as in #ff8800");
            // Short forms double each digit, so #f80 becomes ff8800; the four-digit form also
            // doubles its alpha digit.
            if (hex.Length <= 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            r = Convert.ToInt32(hex[..2], 16); g = Convert.ToInt32(hex[2..4], 16); b = Convert.ToInt32(hex[4..6], 16);
            // Alpha is rounded to three places: 80 is 128 / 255, stored as 0.502.
            if (hex.Length == 8) a = Math.Round(Convert.ToInt32(hex[6..8], 16) / 255.0, 3);
        }
        else if ((text.StartsWith("rgb(") || text.StartsWith("rgba(")) && text.EndsWith(')'))
        {
            // The slash turns into a comma, and both commas and spaces split the text. So rgb(255,
            // 136, 0) yields three parts, and rgb(255 136 0 / 50%) yields four.
            string[] parts = text[(text.IndexOf('(') + 1)..].TrimEnd(')').Replace("/", ",").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length is not (3 or 4)) return (null, "rgb() takes three numbers and an optional alpha, as in rgb(255, 136, 0)");
            double[] n = new double[4];
            for (int i = 0; i < parts.Length; i++)
            {
                bool percent = parts[i].EndsWith('%');
                if (!double.TryParse(parts[i].TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return (null, $"'{parts[i]}' isn't a number");
                // A percentage counts 2.55 per percent for a colour channel and a hundredth for
                // alpha, so 50% alpha is 0.5. The range checks then apply to the converted value.
                n[i] = i < 3 ? (percent ? v * 2.55 : v) : (percent ? v / 100 : v);
                if (i < 3 && n[i] is < 0 or > 255) return (null, $"'{parts[i]}' must be 0 to 255");
                if (i == 3 && n[i] is < 0 or > 1) return (null, $"the alpha '{parts[i]}' must be 0 to 1");
            }
            r = Math.Round(n[0]); g = Math.Round(n[1]); b = Math.Round(n[2]);
            if (parts.Length == 4) a = n[3];
        }
        else return (null, "use #rrggbb, rgb(r, g, b) or a CSS colour name such as orange");
        return (Of(r, g, b, a), null);
    }

    /// <summary>A colour built from its channels.</summary>
    public static NativeText Of(double r, double g, double b, double a)
    {
        static string Channel(double v) => ((int)Math.Clamp(Math.Round(v), 0, 255)).ToString("x2", CultureInfo.InvariantCulture);
        // An alpha of 1 or more adds no digits. A lower alpha is clamped and scaled, so 0.5
        // becomes 127.5, rounds to 128 and is written 80. The stored parts keep r, g, b and a as
        // passed, with no rounding or clamping, so a mix can store 127.5 while its hex shows 80.
        string hex = '#' + string.Concat(new[] { r, g, b }.Select(Channel)) + (a < 1 ? ((int)Math.Round(Math.Clamp(a, 0, 1) * 255)).ToString("x2", CultureInfo.InvariantCulture) : string.Empty);
        return new NativeText("color", hex, new() { ["r"] = r, ["g"] = g, ["b"] = b, ["a"] = a });
    }

    /// <summary>A channel of this colour: "r", "g", "b" or "a".</summary>
    private static double Ch(object? color, string channel) => (double)((NativeText)color!).Part(channel)!;

    /// <summary>The method's other colour, which must itself be a colour (a hex rather than a name is read as one).</summary>
    private NativeText Other(object? arg)
    {
        // A value that Coerce turns into a colour is used as it is. Otherwise the argument's text
        // is parsed again only to put its problem in the error.
        if (Coerce(arg) is NativeText c) return c;
        string text = Values.ToStr(arg);
        throw new KScriptException($"'{text}' isn't {Info.WithArticle}: {Parse(text).Problem}.", "Value");
    }

    /// <summary>WCAG relative luminance: the channels linearised, then weighted by how the eye sees them.</summary>
    private static double Luminance(NativeText color)
    {
        double Channel(string n)
        {
            // Each channel is scaled to 0-1 and linearised, and alpha plays no part. White gives 1
            // for every channel, and the three weights sum to 1.
            double c = (double)color.Part(n)! / 255;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return Math.Round(0.2126 * Channel("r") + 0.7152 * Channel("g") + 0.0722 * Channel("b"), 4);
    }

    static readonly Dictionary<string, string> Names = new()
    {
        ["black"] = "#000000", ["white"] = "#ffffff", ["red"] = "#ff0000", ["green"] = "#008000",
        ["blue"] = "#0000ff", ["yellow"] = "#ffff00", ["orange"] = "#ffa500", ["purple"] = "#800080",
        ["pink"] = "#ffc0cb", ["brown"] = "#a52a2a", ["gray"] = "#808080", ["grey"] = "#808080",
        ["silver"] = "#c0c0c0", ["gold"] = "#ffd700", ["navy"] = "#000080", ["teal"] = "#008080",
        ["lime"] = "#00ff00", ["aqua"] = "#00ffff", ["cyan"] = "#00ffff", ["magenta"] = "#ff00ff",
        ["fuchsia"] = "#ff00ff", ["maroon"] = "#800000", ["olive"] = "#808000", ["indigo"] = "#4b0082",
        ["violet"] = "#ee82ee", ["coral"] = "#ff7f50", ["salmon"] = "#fa8072", ["crimson"] = "#dc143c",
        ["tomato"] = "#ff6347", ["turquoise"] = "#40e0d0", ["beige"] = "#f5f5dc", ["ivory"] = "#fffff0",
        ["khaki"] = "#f0e68c", ["lavender"] = "#e6e6fa", ["plum"] = "#dda0dd", ["orchid"] = "#da70d6",
        ["tan"] = "#d2b48c", ["chocolate"] = "#d2691e", ["skyblue"] = "#87ceeb", ["steelblue"] = "#4682b4",
        ["slategray"] = "#708090", ["darkgray"] = "#a9a9a9", ["lightgray"] = "#d3d3d3", ["transparent"] = "#00000000"
    };
}
