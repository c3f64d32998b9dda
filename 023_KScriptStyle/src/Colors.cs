using KScript.Runtime;

namespace KScript.Style;

/// <summary>A colour's channels: red, green and blue from 0 to 255, alpha from 0 to 1.</summary>
public struct Rgba(double r, double g, double b, double a = 1)
{
    public double R = r, G = g, B = b, A = a;

    /// <summary>WCAG relative luminance, from 0 (black) to 1 (white).</summary>
    public readonly double Luminance()
    {
        static double Linear(double v) { v /= 255; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        return 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);
    }

    /// <summary>Hue in degrees (0 to 360), saturation and lightness from 0 to 1.</summary>
    public readonly (double Hue, double Saturation, double Lightness) ToHsl()
    {
        double r = R / 255, g = G / 255, b = B / 255;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), l = (max + min) / 2;
        if (max == min) return (0, 0, l);
        double d = max - min, s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        double h = max == r ? (g - b) / d + (g < b ? 6 : 0) : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        return (h * 60, s, l);
    }

    /// <summary>The colour of the given hue, saturation and lightness; saturation and lightness are kept within 0 to 1.</summary>
    public static Rgba FromHsl(double hue, double saturation, double lightness, double alpha = 1)
    {
        double s = Math.Clamp(saturation, 0, 1), l = Math.Clamp(lightness, 0, 1), h = ((hue % 360) + 360) % 360 / 360;
        if (s == 0) return new Rgba(l * 255, l * 255, l * 255, alpha);
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
        double Channel(double t)
        {
            t = t < 0 ? t + 1 : t > 1 ? t - 1 : t;
            double v = t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
            // Rounded to millionths, so float drift (127.4999…) doesn't tip a channel below its half.
            return Math.Round(v * 255, 6);
        }
        return new Rgba(Channel(h + 1.0 / 3), Channel(h), Channel(h - 1.0 / 3), alpha);
    }
}

/// <summary>Reads and writes CSS colours for the Style commands, the way the color type reads them.</summary>
public static class Colors
{
    private static readonly ColorType Type = new();

    /// <summary>The colour a value gives: a color value, or text such as #ff8800, rgb(255, 136, 0) or a CSS name.</summary>
    /// <exception cref="KScriptException">The value isn't a colour.</exception>
    public static Rgba Parse(object value, string where)
    {
        if (value is not NativeText { TypeName: "color" } color)
        {
            var text = Values.ToStr(value);
            var (parsed, problem) = Type.Parse(text);
            color = parsed as NativeText ?? throw new KScriptException($"{where}: '{text}' isn't a colour: {problem}.", "Argument");
        }
        return new Rgba((double)color.Part("r")!, (double)color.Part("g")!, (double)color.Part("b")!, (double)color.Part("a")!);
    }

    /// <summary>The CSS for the colour: #rrggbb, or #rrggbbaa when it is see-through.</summary>
    public static string ToCss(Rgba color) => ColorType.Of(color.R, color.G, color.B, color.A).Text;
}
