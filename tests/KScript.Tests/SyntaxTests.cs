/*
 * Checks both script forms against the parser and the converter: code and markup text parse into
 * one element tree, errors carry their positions, and ScriptConverter turns each form into the
 * other. RoundTrips ties these together. It compares the normalised trees that CodeParser builds,
 * then runs the original text, its markup and the reconverted code and compares what they print.
 * Tree and Normalised give that comparison its shape, which ignores attribute order,
 * whitespace-only text and function blocks.
 */
using KScript.Runtime;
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
        // The assignment becomes a do element, and if keeps its condition as the raw text of its
        // test attribute.
        var doc = MarkupParser.Parse(new SourceText("$name = 'Ada'\nif $name == 'Ada' {\n    echo \"hello {$name}\"\n}\n"), DocumentKind.Script, "hello.kscript");
        Assert.Empty(doc.Diagnostics);
        var names = doc.DescendantElements().Select(e => e.Name).ToList();
        Assert.Equal(["kscript", "do", "if", "echo"], names);
        Assert.Equal("$name == 'Ada'", doc.DescendantElements().First(e => e.Name == "if").GetAttributeValue("test"));
    }

    /// <summary>
    /// The ```&lt;int&gt; block reads the text 41 as a number, so $n + 1 prints 42.
    /// </summary>
    [Fact]
    public void TypedStringBlockIsReadAsItsType() =>
        Assert.Equal("42\n", Run("$n = ```<int>\n41\n```\necho $n + 1\n", "h010.kscript"));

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
        // Lines count from zero, so 1 is the second line, where if has no condition.
        Assert.Equal(1, source.GetPosition(error.Span.Start).Line);
    }

    [Fact]
    public void UnclosedMarkupElementIsReported()
    {
        var doc = MarkupParser.Parse("<kscript><echo>hi</kscript>", DocumentKind.Script);
        Assert.Contains(doc.Diagnostics, d => d.Severity == DiagnosticSeverity.Error);
    }

    /// <summary>The element tree as arguments read it: names, attributes and text, in order.</summary>
    static string Tree(MarkupDocument doc) => string.Join("\n", doc.DescendantNodes().Select(n => n switch
    {
        MarkupElement e when !e.IsFunctionBlock => e.Name + "(" + string.Join(", ", Normalised(e).Attributes.OrderBy(a => a.Name).Select(a => a.Name + "=" + a.ValueText?.Trim())) + ")",
        MarkupText { IsWhitespace: false } t => "'" + t.Value.Trim() + "'",
        _ => null,
    }).Where(l => l is not null));

    static MarkupElement Normalised(MarkupElement e)
    {
        // Normalise rewrites e in place, taking the element info from the first package that
        // defines the name, or null when no package does.
        CodeArguments.Normalise(e, PackageRegistry.Default.FindElement(e.Name).Select(p => p.Elements[e.Name].Info).FirstOrDefault());
        return e;
    }

    /// <summary>
    /// Only the printed output is kept; each caller gives a path whose extension matches the form
    /// of the text, .kscript for code and .ks.xml for markup.
    /// </summary>
    static string Run(string source, string path) => RuntimeTests.Run(source, Path.Combine(Path.GetTempPath(), path)).Output;

    /// <summary>code -> markup -> code gives the same tree, and each form prints the same.</summary>
    static void RoundTrips(string code, string expected)
    {
        // The round trip counts only when neither conversion reports a warning.
        var xml = ScriptConverter.ToXml(CodeParser.Parse(code));
        Assert.Empty(xml.Warnings);
        var markup = MarkupParser.Parse(xml.Text!, DocumentKind.Script);
        Assert.Empty(markup.Diagnostics);
        var again = ScriptConverter.ToCode(markup);
        Assert.Empty(again.Warnings);
        // The original code and the reconverted code are both parsed with CodeParser, so the two
        // trees are written the same way.
        Assert.Equal(Tree(CodeParser.Parse(code)), Tree(CodeParser.Parse(again.Text!)));
        // All three runs must print the same text, so the markup form behaves like the code it
        // came from.
        Assert.Equal(expected, Run(code, "h010.kscript"));
        Assert.Equal(expected, Run(xml.Text!, "h010.ks.xml"));
        Assert.Equal(expected, Run(again.Text!, "h010.kscript"));
    }

    /// <summary>
    /// Trace: x=1 at i=0 makes n 1 and continues; x=2 makes n 3 and prints at 1; x=3 makes n 6 and
    /// breaks; the while loop lifts n to 8, so match prints many: 8 and the guard passes.
    /// </summary>
    [Fact]
    public void ConverterRoundTripsControlFlow() => RoundTrips("""
        $n = 0
        for x at i in [1, 2, 3] {
            $n += $x
            if $i == 0 {
                continue
            } elif $n > 4 {
                break
            } else {
                echo "at { $i }"
            }
        }
        while $n < 8 {
            $n += 1
        }
        match $n {
            1, 2 => echo 'few'
            _ when $n > 7 => echo "many: { $n }"
            _ => echo 'some'
        }
        guard $n > 0 else {
            exit 1
        }
        """, "at 1\nmany: 8\n");

    /// <summary>
    /// twice(3) is 3 * $limit, which is 6, and Size.large prints as large.
    /// </summary>
    [Fact]
    public void ConverterRoundTripsDeclarations() => RoundTrips("""
        const $limit = 2
        // A task and its label.
        type Task {
            title: string
            done: bool = false
            fn label(): string => "- { $this.title }"
        }
        enum Size { small, large }
        /// Doubles a number.
        fn twice(n: int): int {
            return $n * $limit
        }
        $count: int = @twice(3)
        echo Task(title: 'Tea')->label()
        echo "{ $count } { Size.large }"
        """, "- Tea\n6 large\n");

    /// <summary>
    /// load's own catch turns NotFound into 'missing', so the thrown message reads bad missing; the
    /// when clause matches Validation, and finally prints done after it.
    /// </summary>
    [Fact]
    public void ConverterRoundTripsErrors() => RoundTrips("""
        fn load() {
            throw NotFound "gone"
        } catch NotFound {
            return 'missing'
        }
        try {
            throw Validation "bad { @load() }"
        } catch err when $err.type == 'Validation' {
            echo $err.message
        } finally {
            echo 'done'
        }
        """, "bad missing\ndone\n");

    [Fact]
    public void ConverterWritesMarkupArgumentsTheWayCodeReadsThem()
    {
        var markup = "<kscript>\n<fn name=\"greet\" params=\"who\"><echo>Hello, $who!</echo></fn>\n<call fn=\"greet\" args=\"'World'\" />\n"
            + "<collection name=\"order\"><item key=\"id\">42</item></collection>\n<if $order.id ge 40><echo>{ $order.id }</echo></if>\n</kscript>\n";
        var code = ScriptConverter.ToCode(MarkupParser.Parse(markup, DocumentKind.Script));
        // The markup's fn name becomes a function reference, and its args text becomes a list.
        Assert.Contains("call(fn: @greet, args: ['World'])", code.Text);
        // The markup spelling ge is written back as >=.
        Assert.Contains("if $order.id >= 40 {", code.Text);
        Assert.Equal(Run(markup, "h010.ks.xml"), Run(code.Text!, "h010.kscript"));
        // A fn block inside an expression has no markup form.
        Assert.NotEmpty(ScriptConverter.ToXml(CodeParser.Parse("[1]->each(fn(x) {\n    echo $x\n})\n")).Warnings);
    }

    [Fact]
    public void ScriptOnlyContextsStillCountAsScript()
    {
        // <config> (TopLevel) and <log_provider> (Config) are script elements, so a script offers them.
        var text = "<kscript>\n  <\n</kscript>\n";
        var analysis = KScript.Language.Analysis.Analyzer.Analyze(text, "ctx.ks.xml");
        // In "<kscript>\n  <\n</kscript>\n" the lone < sits at offset 12, so completions are asked
        // for at offset 13, just after it.
        var labels = new KScript.Language.Features.LanguageService().GetCompletions(analysis, text.IndexOf("<\n", 2) + 1).Select(c => c.Label).ToList();
        Assert.Contains("config", labels);
        Assert.Contains("log_provider", labels);
    }

    [Fact]
    public void AssignmentDeclaresOnceInMarkup()
    {
        // n is assigned twice: once before the loop and once inside it.
        var code = CodeParser.Parse("$n = 0\nfor i in [1, 2] {\n    $n = $n + $i\n}\n");
        var xml = ScriptConverter.ToXml(code).Text!;
        // Only the first assignment declares n; the one in the loop updates it with set.
        Assert.Contains("<let name=\"n\" value=\"0\" />", xml);
        Assert.Contains("<set name=\"n\" value=\"$n + $i\" />", xml);
    }
}
