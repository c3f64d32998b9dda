/*
 * Compiles KScript stylesheet text into CSS. The { } fills read values from a vars dictionary and
 * call colour and unit helpers, while <if> and <for> tags decide which CSS is kept or repeated.
 * Errors come back as KScriptException carrying a line number.
 */
using KScript.Runtime;
using KScript.Style;
using Xunit;

namespace KScript.Tests;

public class StyleTests
{
    [Fact]
    public void StylesheetCompilesWithVarsAndColourHelpers()
    {
        var css = Stylesheets.CompileText(
            ".btn { color: { $vars.brand }; background: { @darken('#ffffff', '50%') }; border-color: { @lighten('#336699', '10%') }; }\n",
            Path.Combine(Path.GetTempPath(), "site.ks.css"), new() { ["brand"] = "#3355ff" });
        // darken takes the lightness of #ffffff from 100% to 50%, giving #808080. lighten takes
        // #336699 from 40% to 50%, giving #4080bf.
        Assert.Equal(".btn { color: #3355ff; background: #808080; border-color: #4080bf; }\n", css);
        // "{!" is a raw fill, as in a template; a '!' after a space is a 'not'.
        Assert.Equal(".a { --dark: true; --light: false; }\n", Stylesheets.CompileText(
            ".a { --dark: {!$vars.dark}; --light: { !$vars.dark }; }\n",
            Path.Combine(Path.GetTempPath(), "not.ks.css"), new() { ["dark"] = true }));
    }

    [Fact]
    public void TagsInAStylesheetChooseAndRepeatCss()
    {
        var css = Stylesheets.CompileText(
            "<if test=\"$vars.dark\">\nbody { background: #000; }\n</if>\n<for each=\"n\" in=\"[1, 2]\">\n.m-{$n} { margin: {@rem($n * 4)}; }\n</for>\n",
            Path.Combine(Path.GetTempPath(), "tags.ks.css"), new() { ["dark"] = true });
        // @rem divides by 16, so 4 gives 0.25rem and 8 gives 0.5rem.
        Assert.Equal("body { background: #000; }\n.m-1 { margin: 0.25rem; }\n.m-2 { margin: 0.5rem; }\n", css);
    }

    [Fact]
    public void UnclosedExpressionGivesItsLine()
    {
        var error = Assert.Throws<KScriptException>(() => Stylesheets.CompileText(
            "a { }\nb { color: { $vars.x ;\n", Path.Combine(Path.GetTempPath(), "bad.ks.css")));
        // The unclosed fill is on the second line, and the message counts from one.
        Assert.Contains("line 2", error.Message);
    }

    /// <summary>
    /// The ".ks" part is removed and the real extension is kept.
    /// </summary>
    [Fact]
    public void OutputDropsTheKs() => Assert.Equal("site.scss", Stylesheets.OutputPath("site.ks.scss"));
}
