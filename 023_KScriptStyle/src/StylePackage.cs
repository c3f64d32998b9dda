/*
 * Registers a KScript package that compiles KScript stylesheets and adds CSS helper commands.
 * css_text elements interpolate their content and write it straight to the host output.
 * @stylesheet resolves a path, checks its vars argument and compiles the file in a child host that
 * Sandbox configures; $vars reads a map back from the host's Items under VarsKey. Media query, rem
 * and fluid commands turn widths into pixels through Width, then format the numbers through Num.
 * Colour commands parse colours, change them through HSL or by blending channels, and format the
 * result as CSS again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using KScript.Metadata;
using KScript.Runtime;

namespace KScript.Style;

/// <summary>
/// Stylesheets written in KScript (<c>.ks.css</c>, <c>.ks.scss</c>, <c>.ks.sass</c>) and helpers for colours, sizes
/// and responsive CSS.
/// </summary>
/// <remarks>
/// The text of a stylesheet sits in <c>css_text</c> elements, where <c>{$name}</c> and <c>{ @fn() }</c> are filled in.
/// <c>@stylesheet(path, vars)</c> compiles a stylesheet and returns the result; the values passed in are read back
/// as <c>$vars</c>.
/// </remarks>
public sealed class StylePackage : KScriptPackage
{
    /// <summary>
    /// Key in Host.Items where $vars looks for its map. When nothing is stored there, $vars returns
    /// a new empty map.
    /// </summary>
    internal const string VarsKey = "KScript.Style.Vars";

    public override string Name => "KScript.Style";

    public override string Description =>
        "Stylesheets written in KScript (.ks.css, .ks.scss, .ks.sass), with colour, size and responsive helpers.";

    protected override void Register(PackageBuilder p)
    {
        p.Element(new ElementInfo("css_text", "CSS text in a stylesheet, with {$name} and { @fn() } filled in. kscript " +
                                              "writes these for you around the KScript elements in a .ks.css file.", ContentKind.Template)
            { Example = "<css_text>font-size: {@rem(24)};</css_text>" },
            run =>
            {
                // Interpolation uses the current interpreter, scope and module, so {$name} sees
                // the variables in scope where the element runs. The null return means the written
                // text is the only output.
                run.Host.Write(Stylesheets.Interpolate(run.Content, run.Interpreter, run.Scope, run.Module));
                return null;
            }, true, false);
        p.Variable("vars", "map", "Values given to the stylesheet: @stylesheet(path, vars) or kscript css --var name=value.",
            (i, _) => i.Host.Items.TryGetValue(VarsKey, out var v) ? v : new Dictionary<string, object>());

        // A relative path resolves against the calling module's directory, or against the host's
        // working directory when there is no module. The vars argument goes through Vars, so it
        // may be missing or a map.
        p.Command("stylesheet", "path, vars?", "Compiles a stylesheet written in KScript and returns the CSS (or Sass).", "string",
            c => Stylesheets.Compile(c.Host.ResolvePath(c.Str(0), c.Module?.Directory ?? c.Host.WorkingDirectory), Vars(c.Arg(1, "vars"), "@stylesheet() vars"), Sandbox(c.Host)),
            "<do>@write_text('public/theme.css', @stylesheet('theme.ks.css', { brand: '#3355ff' }))</do>");

        // Width accepts numbers, px, em or rem strings, and breakpoint names, so @up('md') and
        // @up(768) both give (min-width: 768px).
        p.Command("up", "width", "A media query for screens at least this wide: @up(768) or @up('md') is (min-width: 768px).", "string",
            c => "(min-width: " + Px(Width(c, 0)) + ")", "@media {@up('md')} { .menu { display: flex; } }");
        // The 0.02 gap keeps @down from overlapping @up at the same width: 'md' is 768 - 0.02,
        // which gives (max-width: 767.98px).
        p.Command("down", "width", "A media query for screens narrower than this: @down('md') is (max-width: 767.98px).", "string",
            c => "(max-width: " + Px(Width(c, 0) - 0.02) + ")");
        // @between('sm', 'lg') gives (min-width: 640px) and (max-width: 1023.98px), using the same
        // 0.02 gap as @down.
        p.Command("between", "from, to", "A media query for screens from one width up to (not including) another.", "string",
            c => $"(min-width: {Px(Width(c, 0))}) and (max-width: {Px(Width(c, 1) - 0.02)})");
        // 24 / 16 = 1.5, which gives 1.5rem. With a base of 10, the result is 2.4rem.
        p.Command("rem", "px, base?", "Pixels as rem: @rem(24) is 1.5rem (base 16).", "string", c => Num(c.Num(0) / Base(c)) + "rem");

        p.Command("fluid", "min, max, from?, to?", "A size that grows with the screen: min (px) on screens up to from (default 640px), max on screens from to " +
                  "(default 1280px), and in between it scales. Gives clamp(...) in rem.", "string", Fluid, "h1 { font-size: {@fluid(28, 48)}; }");

        p.Command("adjust_lightness", "color, amount", "Adds a signed amount to HSL lightness and returns CSS colour text. " +
                  "Use 0.1 to add ten percentage points or '-10%' to subtract ten.", "string",
            c => Adjust(c, 1), "@adjust_lightness('red', '-10%')");
        p.Command("lighten", "color, amount", "Adds to HSL lightness, as @adjust_lightness(color, amount) does. The amount can be a fraction (0.1) or a percentage ('10%').",
            "string", c => Adjust(c, 1));
        p.Command("darken", "color, amount", "Subtracts from HSL lightness. For example, @darken('red', '10%') gives the same CSS as @adjust_lightness('red', '-10%').", "string",
            c => Adjust(c, -1));
        p.Command("mix", "color, other, amount?", "The colour part way to the other: amount is how far (0 to 1, default 0.5, which is halfway).", "string", c =>
        {
            var a = Colors.Parse(c.Arg(0), "@mix()");
            var b = Colors.Parse(c.Arg(1), "@mix()");
            // more is the weight kept from the first colour. An amount of 0.3 gives more = 0.7, so
            // the result is 70% of a and 30% of b. All four channels, alpha included, are blended
            // the same way.
            var more = 1 - (c.Has(2) ? Amount(c.Arg(2), "@mix() amount") : 0.5);
            return Colors.ToCss(new Rgba(a.R * more + b.R * (1 - more), a.G * more + b.G * (1 - more),
                a.B * more + b.B * (1 - more), a.A * more + b.A * (1 - more)));
        });
        p.Command("alpha", "color, opacity", "The colour see-through: opacity from 0 to 1 (or '50%').", "string", c =>
        {
            var color = Colors.Parse(c.Arg(0), "@alpha()");
            // Only alpha is replaced and red, green and blue stay as parsed. Amount turns '50%'
            // into 0.5.
            color.A = Amount(c.Arg(1), "@alpha() opacity");
            return Colors.ToCss(color);
        });
        p.Command("contrast_color", "color, dark?, light?", "The text colour that reads best on a background: dark (default #000000) on light colours, light (default #ffffff) on dark ones.", "string", c =>
        {
            var background = Colors.Parse(c.Arg(0), "@contrast_color()");
            // Contrast ratio from relative luminance: (lighter + 0.05) / (darker + 0.05). It is
            // taken between the background and each candidate text colour.
            double Contrast(string fg)
            {
                var back = background.Luminance();
                var front = Colors.Parse(fg, "@contrast_color()").Luminance();
                return (Math.Max(back, front) + 0.05) / (Math.Min(back, front) + 0.05);
            }
            var dark = c.Str(1, "#000000");
            var light = c.Str(2, "#ffffff");
            // On a tie the dark colour wins because the test is >=. The chosen colour is returned
            // exactly as the caller wrote it.
            return Contrast(dark) >= Contrast(light) ? dark : light;
        });
        // The name is used as given, after "--". Only the fallback goes through
        // Stylesheets.Format.
        p.Command("css_var", "name, fallback?", "var(--name), with a fallback when given.", "string",
            c => c.Has(1) ? $"var(--{c.Str(0)}, {Stylesheets.Format(c.Arg(1))})" : "var(--" + c.Str(0) + ")");
        p.Command("css_vars", "map, prefix?", "Custom properties from a map, one per line: { primary: '#36f', space: { sm: '4px' } } with prefix 'theme' gives " +
                  "--theme-primary: #36f; --theme-space-sm: 4px;", "string", c =>
            {
                var lines = new List<string>();
                // Without a prefix, top-level keys become bare names such as --primary.
                Flatten(c.Map(0), c.Has(1) ? c.Str(1) : null, lines);
                return string.Join("\n", lines);
            }, ":root {\n  { @css_vars($theme.colors, 'color') }\n}");

        p.Examples(
            ("@down", "@media {@down('md')} { .sidebar { display: none; } }"),
            ("@between", "@media {@between('sm', 'lg')} { .grid { grid-template-columns: 1fr 1fr; } }"),
            ("@rem", ".title { font-size: {@rem(24)}; margin-bottom: {@rem(12)}; }"),
            ("@lighten", ".button:hover { background: {@lighten('#3355ff', '10%')}; }"),
            ("@darken", ".button:active { background: {@darken('#3355ff', 0.1)}; }"),
            ("@mix", ".muted { color: {@mix('#3355ff', 'white', 0.3)}; }"),
            ("@alpha", ".overlay { background: {@alpha('black', 0.5)}; }"),
            ("@contrast_color", ".badge { background: #ffcc00; color: {@contrast_color('#ffcc00')}; }"),
            ("@css_var", ".card { padding: {@css_var('space-md', '16px')}; }"));
    }

    // The breakpoints known without setting any. A $breakpoints map in scope adds to them or overrides them.
    public static readonly Dictionary<string, object> DefaultBreakpoints = new()
    {
        ["sm"] = 640d, ["md"] = 768d, ["lg"] = 1024d, ["xl"] = 1280d, ["xxl"] = 1536d
    };

    // The host that compiles a stylesheet gets the caller's file root, write permission and configuration.
    private static Action<KScriptHost> Sandbox(KScriptHost parent) => h =>
    {
        // The file root is copied only when the caller has one. Otherwise the child host keeps its
        // own file root.
        if (parent.FileRoot != null)
        {
            h.FileRoot = parent.FileRoot;
            h.FileRootName = parent.FileRootName;
        }

        h.CanWriteFiles = parent.CanWriteFiles;
        h.Config = parent.Config;
    };

    /// <summary>
    /// A missing value becomes an empty map. Any other non-map value fails with an Argument error
    /// that names where it came from.
    /// </summary>
    private static Dictionary<string, object> Vars(object? value, string where) =>
        value switch
        {
            Dictionary<string, object> d => d,
            null => new Dictionary<string, object>(),
            _ => throw new KScriptException(
                $"{where} should be a map, such as {{ brand: '#3355ff' }}, but got {Values.Describe(value)}.", "Argument")
        };

    // nav: { md: '#fff', secondary: { accent: '#fc0' } } -> --nav-md: #fff; --nav-secondary-accent: #fc0;
    private static void Flatten(Dictionary<string, object> map, string? prefix, List<string> lines)
    {
        foreach (var (key, value) in map)
        {
            // Nested maps recurse with the names joined by dashes. Lines come out in the
            // dictionary's enumeration order.
            var name = prefix == null ? key : prefix + "-" + key;
            if (value is Dictionary<string, object> inner) Flatten(inner, name, lines);
            else lines.Add($"--{name}: {Stylesheets.Format(value)};");
        }
    }

    // A width in pixels: a number, a "768" or a "640px", an "40em" or "40rem", or a breakpoint name such as 'md'.
    private static double Width(CallContext c, int i)
    {
        var value = c.Need(i);
        // A string that parses as a number once "px" is removed skips to the end. Any other string
        // is tried as em or rem, then as a breakpoint name.
        if (value is string s && !double.TryParse(s.Replace("px", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            // TrimEnd removes the trailing m, e and r characters, so "40em" and "40rem" both give
            // 40 and then 640. This path always uses 16px per em, not the @rem base.
            if (s.EndsWith("em", StringComparison.Ordinal) && double.TryParse(s.TrimEnd('m', 'e', 'r'), NumberStyles.Float, CultureInfo.InvariantCulture, out var em))
                return em * 16;

            // The defaults are copied so that merging $breakpoints from scope never changes the
            // shared DefaultBreakpoints.
            var breakpoints = new Dictionary<string, object>(DefaultBreakpoints);
            if (c.Scope != null && c.Scope.TryGet("breakpoints", out var found) && found is Dictionary<string, object> d)
                foreach (var (key, w) in d) breakpoints[key] = w;
            if (!breakpoints.TryGetValue(s, out var named))
                throw new KScriptException($"There is no breakpoint '{s}'. Breakpoints: {string.Join(", ", breakpoints.Keys)}. Set your own with <let name=\"breakpoints\" value=\"{{ md: 800 }}\" />.", "Argument");
            return Values.ToNumber(named, "$breakpoints." + s);
        }

        // Non-string values go straight to ToNumber. For strings, "640px" becomes "640" before
        // conversion.
        return Values.ToNumber(value is string e ? e.Replace("px", string.Empty) : value, "@" + c.Name + "()");
    }

    private static double Base(CallContext c)
    {
        var size = c.Has(1) ? c.Num(1) : 16;
        // !(size > 0) also catches NaN, so zero, negative and NaN bases are all rejected, as is
        // infinity.
        if (!(size > 0) || double.IsInfinity(size))
            throw c.Error($"{c.Display} needs a base above 0, not {Values.FormatNumber(size)}.", "Argument");
        return size;
    }

    // Pixels for a media query: whole numbers stay plain.
    private static string Px(double px) => Num(px) + "px";

    /// <summary>
    /// Rounds to four decimals, and "0.####" drops trailing zeros: 2.0 gives "2" and 767.98 stays
    /// "767.98".
    /// </summary>
    private static string Num(double n) => Math.Round(n, 4).ToString("0.####", CultureInfo.InvariantCulture);

    // clamp(min, preferred, max) in rem: min up to the first screen width, max from the second, scaling in between.
    private static object Fluid(CallContext c)
    {
        var min = c.Num(0);
        var max = c.Num(1);
        var from = c.Has(2) ? Width(c, 2) : 640;
        var to = c.Has(3) ? Width(c, 3) : 1280;
        // This check also stops the slope below from dividing by zero.
        if (to <= from)
            throw new KScriptException("@fluid() needs the second screen width to be larger than the first.", "Argument");

        // A line through (from, min) and (to, max) in px. For @fluid(28, 48): slope = 20 / 640 =
        // 0.03125 and intercept = 28 - 20 = 8. The result is clamp(1.75rem, 0.5rem + 3.125vw,
        // 3rem), which gives 28px at a 640px screen.
        var slope = (max - min) / (to - from);
        var intercept = min - slope * from;
        // The bounds use the smaller and larger of min and max, so a size that shrinks as the
        // screen grows still gives a valid clamp.
        var floor = Num(Math.Min(min, max) / 16) + "rem";
        var ceiling = Num(Math.Max(min, max) / 16) + "rem";
        // 1vw is 1% of the viewport, so the slope per pixel is multiplied by 100. A negative slope
        // is written with a minus sign.
        var varying = (slope < 0 ? "- " : "+ ") + Num(Math.Abs(slope) * 100) + "vw";
        return $"clamp({floor}, {Num(intercept / 16)}rem {varying}, {ceiling})";
    }

    // An amount of something to mix by: a fraction (0.25) or "25%".
    private static double Amount(object? value, string where) =>
        value is string s && s.Trim().EndsWith('%')
            ? Values.ToNumber(s.Trim().TrimEnd('%'), where) / 100
            : Values.ToNumber(value, where);

    private static string Adjust(CallContext c, int sign)
    {
        var color = Colors.Parse(c.Arg(0), "@" + c.Name + "()");
        // The signed amount is added to HSL lightness and hue, saturation and alpha are kept.
        // @darken('red', '10%') becomes lightness + (-1 × 0.1), the same as
        // @adjust_lightness('red', '-10%').
        var (hue, saturation, lightness) = color.ToHsl();
        return Colors.ToCss(Rgba.FromHsl(hue, saturation, lightness + sign * Amount(c.Arg(1), "@" + c.Name + "() amount"), color.A));
    }
}
