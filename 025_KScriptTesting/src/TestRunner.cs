using System.Diagnostics;
using KScript.Projects;
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Runtime.Timing;
using KScript.Syntax;

namespace KScript.Testing;

/// <summary>Outcome of one <c>test</c> block.</summary>
public sealed class TestResult
{
    public string File { get; init; }
    public string Name { get; init; }
    public IReadOnlyList<string> Groups { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Groups ["math", "add"] with Name "zero" give "math › add › zero"; the filter is matched
    /// against this.
    /// </summary>
    public string FullName => string.Join(" › ", Groups.Append(Name));
    public TestOutcome Outcome { get; init; }
    /// <summary>Why it failed: the assertion message, or the exception.</summary>
    public string? Message { get; init; }
    public string? ErrorType { get; init; }
    /// <summary>The line of the failing statement, when there is one.</summary>
    public string? Location { get; init; }
    public string Output { get; init; }
    public TimeSpan Duration { get; init; }
    public int Line { get; init; }
    /// <summary>Everything this test ran. Recorded even when it passed.</summary>
    public DependencySet? Reached { get; init; }
}

/// <summary>The result for one file: the tests in it, or a failure that stopped it before
/// any test could run (a syntax error, say).</summary>
public sealed class TestFileResult
{
    public string Path { get; init; }
    public string DisplayPath { get; init; }
    public List<TestResult> Tests { get; } = new();
    /// <summary>Set when the file could not be loaded or run as a whole.</summary>
    public string? Error { get; set; }
    public string? Output { get; set; }
    public TimeSpan Duration { get; set; }
    /// <summary>Everything the file loaded, recorded even when the run failed.</summary>
    public DependencySet? Reached { get; set; }
    /// <summary>The tests this file declares after running it, with their hashes.</summary>
    public List<(string Test, string Hash)>? Collected { get; set; }
    /// <summary>Tests left out because this file's dependencies were unchanged.</summary>
    public int Unchanged { get; set; }
    /// <summary>The file was skipped this run.</summary>
    public bool NotRun { get; set; }
    /// <summary>
    /// Skipped tests and tests left out as unchanged do not make a file fail.
    /// </summary>
    public bool Failed => Error != null || Tests.Any(t => t.Outcome == TestOutcome.Failed);
}

/// <summary>Options for a test run.</summary>
public sealed class TestRunSettings
{
    /// <summary>Case-insensitive substring matched against the full test name.</summary>
    public string? Filter { get; set; }
    /// <summary>Overrides the configured timeout, in seconds.</summary>
    public double? Timeout { get; set; }
    public CancellationToken Cancellation { get; set; }
    public PackageRegistry? Packages { get; set; }
    /// <summary>The folder that displayed paths are made relative to.</summary>
    public string BaseDirectory { get; set; } = WorkingFolder.Current;
    /// <summary>Which tests to leave out because their dependencies are unchanged.
    /// Null runs them all.</summary>
    public TestSelection? Selection { get; set; }
}

/// <summary>
/// Loads test files and runs them.
/// </summary>
public static class TestRunner
{
    private static readonly string[] SkippedFolders = { "node_modules", ".git", "bin", "obj" };

    /// <summary>The test files reachable from the given paths: each file is taken as given,
    /// each folder is scanned recursively for test file names, or for the project's own
    /// patterns. Relative paths are read from baseDirectory (the current folder by default).
    /// Result paths are full and de-duplicated.</summary>
    public static List<string> Discover(IEnumerable<string> paths, List<string>? missing = null, string? baseDirectory = null)
    {
        List<string> files = new();
        // Case-sensitive on Linux and case-insensitive elsewhere, so on other systems one file
        // reached under two spellings of its path is listed once.
        HashSet<string> seen = new(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

        foreach (string path in paths)
        {
            // A rooted path ignores the base folder in Path.Combine; a null base becomes an empty
            // string, which resolves against the process's current folder.
            string full = Path.GetFullPath(Path.Combine(baseDirectory ?? "", path));
            if (File.Exists(full))
            {
                if (seen.Add(full)) files.Add(full);
                continue;
            }
            if (Directory.Exists(full))
            {
                var project = TryLoadProject(full);
                // Walk pops from a stack, so its order is not alphabetical; sorting makes each
                // folder's list the same from run to run.
                foreach (string file in Walk(full, project).OrderBy(f => f, StringComparer.Ordinal))
                    if (seen.Add(file)) files.Add(file);
                continue;
            }
            // The caller gets the path exactly as it was given, not the resolved full path.
            missing?.Add(path);
        }
        return files;
    }

    private static IEnumerable<string> Walk(string folder, ProjectConfig? project)
    {
        // A stack gives a depth-first walk, and no recursion however deep the tree is.
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            IEnumerable<string> files, dirs;
            try
            {
                // A snapshot first, both ways: a folder must not change under enumeration.
                files = Directory.EnumerateFiles(current).ToList();
                dirs = Directory.EnumerateDirectories(current).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is skipped with all its subfolders, and the rest of the
                // walk goes on.
                continue;
            }
            foreach (string file in files)
            {
                // The project's patterns apply only to files inside a project that was loaded from
                // a file; anything else falls back to the test file name rule.
                bool isTest = project?.FilePath != null && project.Relative(file) != null
                    ? project.IsTestIncluded(file)
                    : TestSettings.IsTestFileName(file);
                if (isTest) yield return file;
            }
            foreach (string dir in dirs)
            {
                string name = Path.GetFileName(dir);
                // Hidden and listed folders are skipped even when the project's patterns would
                // include them.
                if (name.StartsWith(".", StringComparison.Ordinal) || SkippedFolders.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                if (project?.FilePath != null && project.IsTestExcluded(dir)) continue;
                pending.Push(dir);
            }
        }
    }

    private static ProjectConfig? TryLoadProject(string start)
    {
        try { return ProjectConfig.FindAndLoad(start); }
        catch (ProjectConfigException) { return null; }
    }

    /// <summary>Loads and runs one file in an interpreter of its own, fresh and isolated.</summary>
    public static TestFileResult RunFile(string path, TestRunSettings settings, Action<TestResult>? onResult = null)
    {
        settings ??= new TestRunSettings();
        string full = Path.GetFullPath(path);
        var result = new TestFileResult { Path = full, DisplayPath = Display(full, settings.BaseDirectory) };

        // Decided before the thread starts, so a skipped file starts no thread at all.
        TestFilePlan plan = settings.Selection?.PlanFor(full) ?? TestFilePlan.All;
        if (plan.Skip)
        {
            result.NotRun = true;
            // Selection is non-null here, because All never skips. The count is 0 when there is no
            // recorded graph or this file is not in it.
            result.Unchanged = settings.Selection!.Graph?.Files.TryGetValue(settings.Selection.Relative(full), out var rec) == true
                ? rec.Tests.Count : 0;
            return result;
        }

        var stopwatch = Stopwatch.StartNew();

        // A large stack: the interpreter evaluates recursively, and an ordinary thread's
        // stack runs out on a large script.
        Exception? crash = null;
        var thread = new Thread(() =>
        {
            try { RunFileHere(full, settings, plan, result, onResult); }
            catch (Exception ex) { crash = ex; }
        }, 256 * 1024 * 1024) { Name = "kscript test " + Path.GetFileName(full) };
        thread.Start();
        thread.Join();

        // Cancellation is not a result: it must reach the caller, or a cancelled run would
        // be reported as a set of failed tests.
        settings.Cancellation.ThrowIfCancellationRequested();
        // A crash does not replace an error the run already recorded, which is the more specific
        // one.
        if (crash != null && result.Error == null) result.Error = crash.GetType().Name + ": " + crash.Message;
        result.Duration = stopwatch.Elapsed;
        return result;
    }

    private static void RunFileHere(string full, TestRunSettings settings, TestFilePlan plan, TestFileResult result, Action<TestResult>? onResult)
    {
        if (settings.Selection != null)
            DependencyTrace.Current = result.Reached = new DependencySet();

        var fileOutput = new StringWriter();
        // The file's output goes to a buffer of its own, and it runs from its own folder.
        var host = new KScriptHost(fileOutput, fileOutput, new StringReader(string.Empty), interactive: false)
        {
            WorkingDirectory = Path.GetDirectoryName(full),
            TestFile = full,
        };
        // Every file gets folders of its own, so two files cannot step on each other's data.
        using IDisposable? isolation = AppFolders.IsolateForTest(host);
        try
        {
            RunFileIn(full, settings, plan, result, onResult, host, fileOutput);
        }
        finally
        {
            // Outside RunFileIn, so the file's cleanup runs however it ended.
            foreach (var cleanup in host.AfterFile) cleanup();
            DependencyTrace.Current = null;
        }
    }

    private static void RunFileIn(string full, TestRunSettings settings, TestFilePlan plan, TestFileResult result,
        Action<TestResult>? onResult, KScriptHost host, StringWriter fileOutput)
    {
        ProjectConfig? project = null;
        try { project = ProjectConfig.FindAndLoad(Path.GetDirectoryName(full)); }
        catch (ProjectConfigException ex) { result.Error = ex.Message; return; }
        // The timeout is taken from the settings first, then the project, then 10 seconds. Zero or
        // less means no time limit, because Limit then sets no timer.
        double timeout = settings.Timeout ?? project?.Test.Timeout ?? 10;

        // The project's packages and its test packages, plus the test package itself.
        var options = new InterpreterOptions();
        if (project != null)
        {
            options.DefaultPackages.AddRange(project.Packages);
            options.DefaultPackages.AddRange(project.Test.Packages);
        }
        // The test package is added last, after the project's own packages.
        options.DefaultPackages.Add("KScript.Test");

        TestSession session = new();
        session.Attach(host);
        var interpreter = new Interpreter(host, settings.Packages ?? PackageRegistry.Default, options);

        // This limit covers only loading and the top-level code; each test gets a new one in
        // RunTest.
        using (CancellationTokenSource limit = Limit(settings.Cancellation, timeout))
        {
            options.Cancellation = limit.Token;
            KScript.Runtime.Module file;
            // The last argument picks the code wording or the .xml wording for a timeout message.
            try { file = interpreter.Load(full); interpreter.Run(file); }
            catch (KScriptException ex) { result.Error = Describe(ex, settings, limit, settings.Cancellation, timeout, "the file's top-level code", !full.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)); result.Output = TestPackage.Tidy(fileOutput.ToString()); return; }
        }

        result.Output = TestPackage.Tidy(fileOutput.ToString());

        var tests = session.Tests;
        if (settings.Selection != null)
            result.Collected = tests.Select(t => (t.FullName, SourceFingerprint.TestHash(t.Element, t.Module.Source))).ToList();
        // Worked out over all tests before the filter, so a test marked only still makes every
        // other test skip even when the filter leaves it out.
        bool onlyAnywhere = tests.Any(t => t.Only);
        void Report(TestResult r) { result.Tests.Add(r); onResult?.Invoke(r); }
        foreach (var test in tests)
        {
            settings.Cancellation.ThrowIfCancellationRequested();
            // Tests left out by the filter are neither reported nor counted as unchanged.
            if (!string.IsNullOrEmpty(settings.Filter) && test.FullName.IndexOf(settings.Filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Left out: nothing it depends on changed since the recorded run.
            if (plan.ShouldRun != null && !plan.ShouldRun(test)) { result.Unchanged++; continue; }
            // An explicit skip reason wins over "not marked only".
            if (test.Skip != null || (onlyAnywhere && !test.Only))
            {
                Report(new TestResult { File = full, Name = test.Name, Groups = test.Groups,
                    Outcome = TestOutcome.Skipped, Message = test.Skip ?? "not marked only", Line = test.Line });
                continue;
            }
            var span = Timings.Enter(TimingKind.Test, test.FullName, null, $"{test.Module.DisplayName}:{test.Line}");
            TestResult ran;
            // A test's own timeout replaces the file's timeout; it is not added to it.
            try { ran = RunTest(test, interpreter, session, settings, test.Timeout ?? timeout, full); }
            finally { span?.Leave(); }
            Report(ran);
        }
    }

    private static TestResult RunTest(TestCase test, Interpreter interpreter, TestSession session, TestRunSettings settings, double timeout, string file)
    {
        var output = new StringWriter();
        var stopwatch = Stopwatch.StartNew();

        KScriptException? failure = null;
        string? message = null;
        // The hooks and the test body share this one scope, so whatever a before_each hook sets is
        // visible to the body.
        var scope = test.Scope.Child();
        var groups = test.Group.Chain().ToList();

        // The trace is per test, so each one keeps what it ran.
        var previous = DependencyTrace.Current;
        var reached = settings.Selection != null ? new DependencySet() : null;
        if (reached != null) DependencyTrace.Current = reached;

        // The limit covers each test on its own: a slow test cannot eat the time of the
        // tests after it, and there is nothing of a short test's timer left running.
        using CancellationTokenSource limit = Limit(settings.Cancellation, timeout);
        // The test's output goes to its own buffer.
        using IDisposable capture = interpreter.Host.CaptureOutput(output);

        // The interpreter is shared by every test in the file, so its token is replaced for each
        // test.
        interpreter.Options.Cancellation = limit.Token;
        session.Running = test;
        interpreter.Host.TestRunning = true;
        try
        {
            try
            {
                // Outer groups first: a group's own hook runs before its children's hooks.
                foreach (var group in groups)
                    foreach (var hook in group.BeforeEach)
                        interpreter.ExecuteChildren(hook.Element, scope, hook.Module);

                interpreter.ExecuteChildren(test.Element, scope, test.Module);
            }
            finally
            {
                // after_each always runs, inner group first, even when the test failed;
                // a framework cleanup must not be skipped by a failure.
                foreach (var group in groups.AsEnumerable().Reverse())
                    foreach (var hook in group.AfterEach)
                    {
                        try { interpreter.ExecuteChildren(hook.Element, scope, hook.Module); }
                        catch (KScriptException ex) { failure ??= ex; }
                    }
            }
        }
        catch (KScriptException ex) { failure = ex; }
        catch (ExitSignal ex)
        {
            // A test may not end the process.
            message = Wording.Of($"The test called <exit> (code {ex.Code}). Use @run_script() to test a script that exits.").For(test.Module.IsCode);
        }
        catch (ControlSignal ex) { message = ex.Message; }
        finally
        {
            session.Running = null;
            interpreter.Host.TestRunning = false;
            // After the test, whatever the outcome: its registered cleanup runs.
            KScriptException? cleanup = EndTest(interpreter.Host);
            // A cleanup failure counts only when nothing failed before it.
            failure ??= cleanup;
            if (reached != null) DependencyTrace.Current = previous;
        }

        if (failure != null) message = Describe(failure, settings, limit, settings.Cancellation, timeout, "the test", test.Module.IsCode);
        // A framework timeout is the timeout's own message, not the cancellation error it becomes.
        if (TimedOut(limit, settings.Cancellation)
            && (failure == null || failure.Type != "Cancelled"))
        {
            failure = null;
            message = TimedOutMessage(timeout, "the test", test.Module.IsCode);
        }

        stopwatch.Stop();
        return new TestResult
        {
            File = file, Name = test.Name, Groups = test.Groups, Output = TestPackage.Tidy(output.ToString()), Duration = stopwatch.Elapsed, Reached = reached,
            Outcome = message == null ? TestOutcome.Passed : TestOutcome.Failed,
            Message = message, ErrorType = failure?.Type ?? (message != null ? "Error" : null),
            Location = failure is { Line: > 0 } ? $"{Display(failure.File ?? file, settings.BaseDirectory)}:{failure.Line}:{failure.Column}"
                       : $"{Display(file, settings.BaseDirectory)}:{test.Line}",
            Line = test.Line,
        };
    }

    /// <summary>Runs a test's registered cleanup, most recent first. The first failure is
    /// reported; the rest are still run.</summary>
    internal static KScriptException? EndTest(KScriptHost host)
    {
        KScriptException? first = null;
        // The list is copied and cleared first, so a cleanup that registers another does not run
        // it in this loop, and the next test starts with an empty list.
        var actions = host.AfterTest.ToList();
        host.AfterTest.Clear();
        for (int i = actions.Count - 1; i >= 0; i--)
        {
            try { actions[i](); }
            catch (KScriptException ex) { first ??= ex; }
        }
        return first;
    }

    private static CancellationTokenSource Limit(CancellationToken outer, double seconds)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(outer);
        // The source stays linked to the outer token either way, so the caller can still cancel
        // when there is no time limit.
        if (seconds > 0) source.CancelAfter(TimeSpan.FromSeconds(seconds));
        return source;
    }

    private static bool TimedOut(CancellationTokenSource limit, CancellationToken outer)
        => limit.IsCancellationRequested && !outer.IsCancellationRequested;

    private static string TimedOutMessage(double timeout, string what, bool code)
        => $"Timed out: {what} ran for more than {timeout:0.###} seconds. "
         + (code ? "Set timeout: ... on the test" : "Set timeout=\"...\" on the <test>")
         + ", test.timeout in kscript.json, or --timeout.";

    private static string Describe(KScriptException ex, TestRunSettings settings,
        CancellationTokenSource limit, CancellationToken outer, double timeout, string what, bool code)
    {
        if (ex.Type == "Cancelled" && TimedOut(limit, outer)) return TimedOutMessage(timeout, what, code);
        // An assertion already says what failed and what was expected, with the values.
        if (ex.Type == "Assertion") return ex.Message;
        // A test's failure location is reported on its own; anything else carries it in the message.
        string location = what != "the test" && ex.Line > 0
            ? $"{Display(ex.File, settings.BaseDirectory)}:{ex.Line}:{ex.Column}: " : "";
        return location + ex.Type + ": " + ex.Message;
    }

    private static string Display(string path, string baseDirectory)
    {
        // A relative or empty path is returned unchanged.
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return path;
        string relative = Path.GetRelativePath(baseDirectory ?? WorkingFolder.Current, path);
        // With base /proj, /proj/tests/a.ks shows as tests/a.ks, but /other/b.ks stays absolute.
        // Backslashes become slashes so output looks the same on every system.
        return (relative.StartsWith("..", StringComparison.Ordinal) ? path : relative).Replace('\\', '/');
    }
}

/// <summary>Which of a file's tests to run this time.</summary>
public sealed class TestFilePlan
{
    /// <summary>
    /// No skip and no ShouldRun: every test in the file runs.
    /// </summary>
    public static readonly TestFilePlan All = new();
    /// <summary>Nothing in the file changed: its results are still the ones recorded.</summary>
    public bool Skip { get; init; }
    /// <summary>Whether a test runs; null runs them all.</summary>
    public System.Func<TestCase, bool>? ShouldRun { get; init; }
}
