/*
 * Checks KScript.Markdown: markdown rendered from a document script, code highlighting through
 * both the script method and CodeHighlighter directly, and how MarkdownText.ToHtml treats raw HTML
 * and link targets.
 */
using KScript.Markdown.Highlighting;
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

public class MarkdownTests
{
    /// <summary>
    /// Runs a document body through DocumentTests.Run, with the system temp folder as its location.
    /// </summary>
    private static string Run(string body) => DocumentTests.Run(Path.GetTempPath(), body);

    [Fact]
    public void MarkdownBecomesHtmlWithEmailLinks()
    {
        // &#10; in the attribute is a newline, so the markdown has a heading line and a paragraph.
        // The title keeps the heading's raw text, asterisks included.
        var printed = Run("""
            <import package="KScript.Markdown" />
            <let name="post" value="@markdown('# Hello *world*&#10;&#10;Write to ada@site.example.')" />
            <echo>{ $post.title }|{ $post.html }</echo>
            """);
        Assert.StartsWith("Hello *world*|", printed);
        Assert.Contains("<em>world</em>", printed);
        Assert.Contains("href=\"mailto:ada@site.example\"", printed);
    }

    [Fact]
    public void KScriptCodeIsHighlighted()
    {
        var printed = Run("""
            <import package="KScript.Markdown" />
            <let name="code" value="'$total = @round($price * 2) // with tax'" />
            <echo>{ $code->highlight(lang: 'kscript') }</echo>
            """);
        // Each token kind gets its own hl- class: one for variables, one for @-functions and one
        // for line comments.
        Assert.Contains("<span class=\"hl-var\">$total</span>", printed);
        Assert.Contains("<span class=\"hl-fn\">@round</span>", printed);
        Assert.Contains("<span class=\"hl-com\">// with tax</span>", printed);
    }

    /// <summary>Another language than KScript's own (highlighted above) takes its grammar from the ones VS Code ships.</summary>
    [Fact]
    public void BuiltInGrammarLoads()
        => Assert.Contains("<span class=\"hl-kw\">const</span>", CodeHighlighter.ToHtml("const a = 1;", "js"));

    [Fact]
    public void UnknownLanguageIsAnError()
        => Assert.Throws<KScriptException>(() => CodeHighlighter.ToHtml("x", "no-such-language"));

    [Fact]
    public void RawHtmlIsTextUnlessAsked()
    {
        // With false passed, a script tag does not survive as HTML, and a javascript: link target
        // becomes '#'.
        Assert.DoesNotContain("<script>", KScript.Markdown.MarkdownText.ToHtml("<script>x</script>", false));
        Assert.Contains("href=\"#\"", KScript.Markdown.MarkdownText.ToHtml("[a](javascript:alert(1))", false));
    }
}
