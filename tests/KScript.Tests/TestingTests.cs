/*
 * Builds throwaway projects on disk, runs TestCommand against them and checks its summary line and
 * exit code. Project writes two libraries with one test file each, giving four tests; only breaks
 * on purpose fails. Later tests add files, a git history or config to that layout. The flags
 * checked cover choosing tests by path, filter, last failures and git changes, plus watch mode and
 * timeouts. The last test shows that test elements are refused outside kscript test.
 */
using System.Diagnostics;
using KScript.Runtime;
using KScript.Testing;
using Xunit;

namespace KScript.Tests;

public class TestingTests
{
    /// <summary>
    /// Imported by MathTests through the relative path ../lib/math.ks.xml, read from the tests
    /// folder.
    /// </summary>
    const string MathLib = "<kscript>\n  <fn name=\"add\" params=\"a, b\" value=\"$a + $b\" />\n</kscript>\n";
    const string TextLib = "<kscript>\n  <fn name=\"shout\" params=\"s\" value=\"$s->upper()\" />\n</kscript>\n";
    const string MathTests = """
        <kscript>
          <import path="../lib/math.ks.xml" />
          <describe name="add">
            <test name="adds two numbers">
              <expect value="@add(2, 3)" equals="5" />
            </test>
            <test name="breaks on purpose">
              <do>@assert(@add(2, 2) == 5)</do>
            </test>
          </describe>
          <test name="captures output">
            <capture into="out"><echo>hi { @add(1, 1) }</echo></capture>
            <expect value="$out" equals="'hi 2'" />
          </test>
        </kscript>
        """;
    const string TextTests = """
        <kscript>
          <import path="../lib/text.ks.xml" />
          <test name="shouts">
            <expect value="@shout('hi')" equals="'HI'" />
          </test>
        </kscript>
        """;

    // A project with two libraries and a test file for each.
    static string Project()
    {
        string root = Directory.CreateTempSubdirectory("kscript-test-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "lib"));
        Directory.CreateDirectory(Path.Combine(root, "tests"));
        File.WriteAllText(Path.Combine(root, "kscript.json"), "{ \"name\": \"demo\" }");
        File.WriteAllText(Path.Combine(root, ".gitignore"), ".kscript/\n");
        File.WriteAllText(Path.Combine(root, "lib", "math.ks.xml"), MathLib);
        File.WriteAllText(Path.Combine(root, "lib", "text.ks.xml"), TextLib);
        File.WriteAllText(Path.Combine(root, "tests", "math.test.ks.xml"), MathTests);
        File.WriteAllText(Path.Combine(root, "tests", "text.test.ks.xml"), TextTests);
        return root;
    }

    static (int Code, string Output) Test(string root, params string[] args)
    {
        var output = new StringWriter();
        // Output and error share one writer, colour is off, and the project root is the working
        // directory, so relative paths resolve there.
        int code = TestCommand.Run(args, output, output, color: false, workingDirectory: root);
        return (code, output.ToString().ReplaceLineEndings("\n"));
    }

    /// <summary>
    /// Picks the first line whose text begins with Tests: once leading space is trimmed.
    /// </summary>
    static string Tests(string output) => output.Split('\n').First(l => l.TrimStart().StartsWith("Tests:")).Trim();

    [Fact]
    public void RunsPassingAndFailingTests()
    {
        var (code, output) = Test(Project(), "--all");
        // One failure makes the exit code 1.
        Assert.Equal(1, code);
        Assert.Equal("Tests:    1 failed, 3 passed, 4 total", Tests(output));
        Assert.Contains("breaks on purpose", output);
        // The failure shows the failing expression together with its value.
        Assert.Contains("@add(2, 2) is 4", output);
    }

    [Fact]
    public void RelativePathIsReadFromTheWorkingDirectory()
    {
        // The relative path is resolved against the working directory passed in, not the process's
        // own.
        var (code, output) = Test(Project(), Path.Combine("tests", "text.test.ks.xml"));
        Assert.Equal(0, code);
        Assert.Equal("Tests:    1 passed, 1 total", Tests(output));
    }

    [Fact]
    public void FilterPicksTests()
    {
        // Only adds two numbers has a name containing the filter text.
        var (code, output) = Test(Project(), "--filter", "adds two");
        Assert.Equal(0, code);
        Assert.Equal("Tests:    1 passed, 1 total", Tests(output));
    }

    [Fact]
    public void FailedRunsOnlyWhatFailedLastTime()
    {
        string root = Project();
        // The first run records which test failed, so --failed has something to read back.
        Test(root, "--all");
        var (code, output) = Test(root, "--failed");
        Assert.Equal(1, code);
        Assert.StartsWith("Tests:    1 failed, ", Tests(output));
        Assert.DoesNotContain("adds two numbers", output);
    }

    [Fact]
    public void ChangedRunsWhatAGitChangeReaches()
    {
        string root = Project();
        // Each git call is awaited, so the commit exists before the run; the -c options supply an
        // identity for these commands only.
        foreach (var git in new[] { "init -q", "-c user.email=t@t -c user.name=t add -A", "-c user.email=t@t -c user.name=t commit -qm start" })
            Process.Start(new ProcessStartInfo("git", git) { WorkingDirectory = root })!.WaitForExit();
        Test(root, "--all");
        // After the commit the text library gains an '!', so shout('hi') gives HI! and shouts
        // fails.
        File.WriteAllText(Path.Combine(root, "lib", "text.ks.xml"), TextLib.Replace("upper()", "upper() + '!'"));
        var (code, output) = Test(root, "--changed");
        Assert.Equal(1, code);
        Assert.Contains("shouts", output);
        Assert.DoesNotContain("adds two numbers", output);
        // The math tests don't reach the changed library, so the summary counts them as
        // unaffected.
        Assert.Contains("not affected by the changes", Tests(output));
    }

    [Fact]
    public void ChangedWithABaseRunsInTheTestEnvironment()
    {
        string root = Project();
        // test.env sets the environment that the env test expects to find in KSCRIPT_ENV.
        File.WriteAllText(Path.Combine(root, "kscript.json"), "{ \"name\": \"demo\", \"test\": { \"env\": \"testing\" } }");
        string envTest = Path.Combine(root, "tests", "env.test.ks.xml");
        File.WriteAllText(envTest, "<kscript>\n  <test name=\"env\">\n    <expect value=\"@env('KSCRIPT_ENV')\" equals=\"'testing'\" />\n  </test>\n</kscript>\n");
        foreach (var git in new[] { "init -q", "-c user.email=t@t -c user.name=t add -A", "-c user.email=t@t -c user.name=t commit -qm start" })
            Process.Start(new ProcessStartInfo("git", git) { WorkingDirectory = root })!.WaitForExit();
        // The appended newline is the only change since HEAD, so --changed HEAD selects this file.
        File.AppendAllText(envTest, "\n");
        Assert.Contains("✓ env", Test(root, "--changed", "HEAD").Output);
    }

    [Fact]
    public void WatchDoesNotRunAgainForItsOwnJUnitReport()
    {
        string root = Project();
        var text = new StringWriter();
        // Synchronized serialises the watch task's writes; Seen locks the same wrapper while it
        // reads the text.
        var output = TextWriter.Synchronized(text);
        using var stop = new CancellationTokenSource();
        var watching = Task.Run(() => TestCommand.Run(["--all", "--watch", "--junit", Path.Combine(root, "report.xml")], output, output, stop.Token, color: false, workingDirectory: root));
        string Seen() { lock (output) return text.ToString(); }
        // Each run prints Duration: once, so n runs split the text into n + 1 parts; two runs give
        // three parts and a count of 2.
        int Runs() => Seen().Split("Duration:").Length - 1;
        // Waits up to about ten seconds (100 × 100 ms) for the first run to finish and watching to
        // start.
        for (int i = 0; i < 100 && !Seen().Contains("Watching for changes"); i++) Thread.Sleep(100);
        File.AppendAllText(Path.Combine(root, "lib", "text.ks.xml"), "\n");
        for (int i = 0; i < 100 && Runs() < 2; i++) Thread.Sleep(100);
        // The extra pause leaves time for any run set off by the written report.xml to show up
        // before watching stops.
        Thread.Sleep(2000);
        stop.Cancel();
        watching.Wait();
        // Exactly two runs: the first one and the one after the library edit.
        Assert.Equal(2, Runs());
    }

    [Fact]
    public void TimeoutFailsASlowTest()
    {
        string root = Project();
        File.WriteAllText(Path.Combine(root, "tests", "slow.test.ks.xml"), "<kscript>\n  <test name=\"waits\">\n    <wait duration=\"5s\" />\n  </test>\n</kscript>\n");
        // A --timeout of 0.3 against a five-second wait fails the test.
        var (code, output) = Test(root, Path.Combine(root, "tests", "slow.test.ks.xml"), "--timeout", "0.3");
        Assert.Equal(1, code);
        Assert.Equal("Tests:    1 failed, 1 total", Tests(output));
    }

    [Fact]
    public void CloseToFailsOnNaN()
    {
        string root = Project();
        // sqrt of -1 is compared with close_to 0 and must count as a failure.
        File.WriteAllText(Path.Combine(root, "tests", "nan.test.ks.xml"), "<kscript>\n  <import package=\"KScript.Math\" />\n  <test name=\"root of -1\">\n    <expect value=\"@sqrt(-1)\" close_to=\"0\" />\n  </test>\n</kscript>\n");
        var (code, output) = Test(root, Path.Combine(root, "tests", "nan.test.ks.xml"));
        Assert.Equal(1, code);
        Assert.Equal("Tests:    1 failed, 1 total", Tests(output));
    }

    [Fact]
    public void UnknownFlagIsRefused() => Assert.Equal(2, Test(Project(), "--everything").Code);

    [Fact]
    public void TestElementsOutsideKscriptTestAreRefused()
    {
        // Runs directly through Interpreter rather than TestCommand, so the test element must
        // throw.
        var error = Assert.Throws<KScriptException>(() => new Interpreter(KScriptHost.ForText(new StringWriter()), PackageRegistry.Default)
            .RunText("<kscript><import package=\"KScript.Test\" /><test name=\"x\"><do>@assert(true)</do></test></kscript>", Path.Combine(Path.GetTempPath(), "x.ks.xml")));
        Assert.Contains("only works in a test file run by kscript test", error.Message);
    }
}
