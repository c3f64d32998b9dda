using KScript.Markdown.Highlighting;
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

public class MarkdownTests
{
    private static string Run(string body) => DocumentTests.Run(Path.GetTempPath(), body);

    [Fact]
    public void MarkdownBecomesHtmlWithEmailLinks()
    {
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
        Assert.Contains("<span class=\"hl-var\">$total</span>", printed);
        Assert.Contains("<span class=\"hl-fn\">@round</span>", printed);
        Assert.Contains("<span class=\"hl-com\">// with tax</span>", printed);
    }

    [Theory]
    [InlineData("ks.css", ".a { color: { $brand }; }", "<span class=\"hl-expr\">{</span>")]
    [InlineData("ks.xml", "<echo>{ $n }</echo>", "<span class=\"hl-tag\">")]
    [InlineData("js", "const a = 1;", "<span class=\"hl-kw\">")]
    public void EachBuiltInGrammarLoads(string language, string code, string expected)
        => Assert.Contains(expected, CodeHighlighter.ToHtml(code, language));

    [Fact]
    public void UnknownLanguageIsAnError()
        => Assert.Throws<KScriptException>(() => CodeHighlighter.ToHtml("x", "no-such-language"));

    [Fact]
    public void RawHtmlIsTextUnlessAsked()
    {
        Assert.DoesNotContain("<script>", KScript.Markdown.MarkdownText.ToHtml("<script>x</script>", false));
        Assert.Contains("href=\"#\"", KScript.Markdown.MarkdownText.ToHtml("[a](javascript:alert(1))", false));
    }
}
