/*
 * Runs markup scripts that import KScript.Terminal on a host whose output and error both go to one
 * writer and whose input is a fixed string. Each test can then check the whole transcript of
 * prompts, repeated questions and results. The host's terminal flag turns on terminal-only
 * behaviour such as colour. The static CliStyle.Override is cleared and then restored around the
 * test that depends on that flag.
 */
using KScript.Output;
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

public class TerminalTests
{
    // A markup script with the Terminal package, given its answers as piped input.
    static (int Code, string Output) Run(string body, string input = "", bool terminal = false) =>
        Scripts.Run("<kscript>\n<import package=\"KScript.Terminal\" />\n" + body + "\n</kscript>", Path.Combine(Path.GetTempPath(), "terminal.ks.xml"),
            output => new KScriptHost(output, output, new StringReader(input), terminal) { WorkingDirectory = Path.GetTempPath() });

    [Fact]
    public void InputAsksAgainUntilTheAnswerFits()
    {
        // abc is refused with a message and the prompt repeats; then 41 is read as an int and 42
        // is printed.
        var (code, output) = Run("<input into=\"age\" type=\"int\">Age: </input>\n<echo>{ $age + 1 }</echo>", "abc\n41\n");
        Assert.Equal(0, code);
        Assert.Equal("Age: \nPlease enter a whole number.\nAge: \n42", output);
    }

    /// <summary>
    /// The blank line takes the default, which is an expression, hence 'Ada' in quotes.
    /// </summary>
    [Fact]
    public void EmptyAnswerTakesTheDefault() =>
        Assert.EndsWith("Ada", Run("<input into=\"name\" default=\"'Ada'\">Name? </input>\n<echo>{ $name }</echo>", "\n").Output);

    [Fact]
    public void EndOfInputWithoutDefaultIsAnInputError()
    {
        // There is no input at all, so the first read reaches the end.
        var (code, output) = Run("<input into=\"name\">Name? </input>");
        Assert.NotEqual(0, code);
        Assert.Contains("reached the end of the input with no answer", output);
    }

    [Fact]
    public void PickerRefusesAnEmptyAnswer()
    {
        string folder = Directory.CreateTempSubdirectory("kscript-picker-").FullName;
        // The first line is blank, so the picker reports an empty path and asks again before it
        // gets the real folder.
        var (code, output) = Run("<picker into=\"dir\">Folder? </picker>\n<echo>{ $dir }</echo>", "\n" + folder + "\n");
        Assert.Equal(0, code);
        Assert.Contains("There is no folder at ''. Try again.", output);
        Assert.EndsWith(folder, output);
    }

    [Fact]
    public void MenuAndConfirm()
    {
        // 3 is outside the two options and is refused; exit matches Exit; olives, 1 picks by name
        // and by number and prints in option order; y confirms.
        var (code, output) = Run("<menu into=\"choice\" options=\"['Settings', 'Exit']\">What next?</menu>\n<menu into=\"tops\" options=\"['Cheese', 'Ham', 'Olives']\" multiple=\"true\">Toppings?</menu>\n<confirm into=\"sure\">Sure?</confirm>\n<echo>{ $choice } { $tops } { $sure }</echo>", "3\nexit\nolives, 1\ny\n");
        Assert.Equal(0, code);
        Assert.Contains("Please choose a number from 1 to 2.", output);
        Assert.EndsWith("Exit Cheese, Olives true", output);
    }

    [Fact]
    public void ColoursOnlyAtATerminal()
    {
        var previous = CliStyle.Override;
        // Null lets the host's terminal flag decide; the old value goes back in finally because
        // the setting is static.
        CliStyle.Override = null;
        try
        {
            Assert.Equal("Done Big", Run("<echo>{ @color('Done', 'green') } { @bold('Big') }</echo>").Output);
            // At a terminal, green wraps the text in a colour escape followed by a reset.
            Assert.Equal("\x1b[32mDone\x1b[0m", Run("<echo>{ @color('Done', 'green') }</echo>", terminal: true).Output);
        }
        finally { CliStyle.Override = previous; }
    }

    [Fact]
    public void UnknownColourIsRefused() => Assert.Contains("Unknown colour 'mauve'", Run("<echo>{ @color('x', 'mauve') }</echo>").Output);

    [Fact]
    public void ProgressBarPrintsOneLineWhenPiped()
    {
        var (code, output) = Run("<progress into=\"bar\" total=\"3\">Importing</progress>\n<for each=\"n\" in=\"[1, 2, 3]\"><do>$bar->advance()</do></for>\n<echo>{ $bar.current }/{ $bar.total }</echo>");
        Assert.Equal(0, code);
        // Two lines: one for the bar, since the output is piped, and one for the echo.
        Assert.Equal(2, output.Split('\n').Length);
        Assert.StartsWith("Importing", output);
        Assert.EndsWith("3/3", output);
    }

    [Fact]
    public void MarkdownIsPrintedAsText()
    {
        var (code, output) = Run("<echo format=\"markdown\"># Title\n\nSome **bold** text.\n\n- one\n- two</echo>");
        Assert.Equal(0, code);
        Assert.Contains("Title", output);
        Assert.Contains("Some bold text.", output);
        Assert.DoesNotContain("**", output);
        Assert.Contains("one", output);
    }
}
