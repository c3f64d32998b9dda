using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using Xunit;

namespace KScript.Tests;

public class SyntaxTests
{
    [Fact]
    public void CodeScriptParsesIntoStatements()
    {
        var doc = MarkupParser.Parse(new SourceText("$name = 'Ada'\nif $name == 'Ada' {\n    echo \"hello {$name}\"\n}\n"), DocumentKind.Script, "hello.kscript");
        Assert.Empty(doc.Diagnostics);
        var names = doc.DescendantElements().Select(e => e.Name).ToList();
        Assert.Equal(["kscript", "do", "if", "echo"], names);
        Assert.Equal("$name == 'Ada'", doc.DescendantElements().First(e => e.Name == "if").GetAttributeValue("test"));
    }

    [Fact]
    public void MarkupScriptParsesIntoStatements()
    {
        var doc = MarkupParser.Parse("<kscript>\n  <let name=\"n\" value=\"2\" />\n  <echo>{ $n + 1 }</echo>\n</kscript>", DocumentKind.Script);
        Assert.Empty(doc.Diagnostics);
        Assert.Equal(["kscript", "let", "echo"], doc.DescendantElements().Select(e => e.Name));
    }

    [Fact]
    public void SyntaxErrorNamesItsLine()
    {
        var source = new SourceText("$a = 1\nif {\n}\n");
        var doc = MarkupParser.Parse(source, DocumentKind.Script, "bad.kscript");
        var error = Assert.Single(doc.Diagnostics, d => d.Severity == DiagnosticSeverity.Error);
        Assert.Equal(1, source.GetPosition(error.Span.Start).Line);
    }

    [Fact]
    public void UnclosedMarkupElementIsReported()
    {
        var doc = MarkupParser.Parse("<kscript><echo>hi</kscript>", DocumentKind.Script);
        Assert.Contains(doc.Diagnostics, d => d.Severity == DiagnosticSeverity.Error);
    }

    [Fact]
    public void ConverterRoundTripsBetweenForms()
    {
        var code = MarkupParser.Parse(new SourceText("$n = 2\necho 'hi'\n"), DocumentKind.Script, "a.kscript");
        var xml = ScriptConverter.ToXml(code).Text!;
        var back = MarkupParser.Parse(xml, DocumentKind.Script);
        Assert.Empty(back.Diagnostics);
        var again = ScriptConverter.ToCode(back).Text!;
        Assert.Equal(code.DescendantElements().Select(e => e.Name), CodeParser.Parse(again).DescendantElements().Select(e => e.Name));
        Assert.Equal("a.ks.xml", ScriptConverter.ConvertedPath("a.kscript"));
    }
}
