namespace KScript.Testing;

using System.Diagnostics;
using KScript.Output;
using KScript.Projects;

public static class TestCommand
{
  public static string Usage => CliReference.Get("test").Usage;

  public static int Run(string[] args, TextWriter output, TextWriter error, CancellationToken cancellation = default, bool? color = null, string? workingDirectory = null)
  {
    var cwd = workingDirectory ?? KScript.Runtime.WorkingFolder.Current;
    // The project's test.env applies only when KSCRIPT_ENV is unset or empty. A value the user
    // already exported wins, and is left untouched afterwards.
    var environment = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KSCRIPT_ENV")) ? TestEnvironment(args, cwd) : null;
    if (environment == null)
      return RunTests(args, output, error, cancellation, color, cwd);
    // This sets a process-wide variable. The finally clears it again, so later commands in the
    // same process don't inherit it.
    Environment.SetEnvironmentVariable("KSCRIPT_ENV", environment);
    try { return RunTests(args, output, error, cancellation, color, cwd); }
    finally { Environment.SetEnvironmentVariable("KSCRIPT_ENV", null); }
  }

  // A test file runs with the environment the project asked for: kscript test reads the file's kscript.json to find its
  // test.env. Testing is the work it exists for, so the convention holds here too; run kscript yourself for another set
  // The word after --changed at i is a git base, not a path, when it is no flag and names no file or folder
  private static bool HasChangedBase(string[] args, int i, string cwd) =>
    i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal) && !File.Exists(Path.Combine(cwd, args[i + 1])) && !Directory.Exists(Path.Combine(cwd, args[i + 1]));

  private static string? TestEnvironment(string[] args, string cwd)
  {
    // The test target is the first positional, the way runTests takes it; flags that take a value hold theirs back
    string? target = null;
    for (var i = 0; i < args.Length && target == null; i++)
    {
      var arg = args[i];
      // Skip the values of flags that take one, so "--filter foo" doesn't make foo the target.
      if (arg is "--filter" or "-f" or "--timeout" or "--junit") { i++; continue; }
      // A git base after --changed is not the target, the way runTests reads it.
      if (arg == "--changed" && HasChangedBase(args, i, cwd)) { i++; continue; }
      if (!args[i].StartsWith('-')) target = args[i];
    }
    var start = target == null ? cwd : Path.GetFullPath(Path.Combine(cwd, target));
    // A test file's project is found from its folder.
    if (File.Exists(start)) start = Path.GetDirectoryName(start)!;

    return loadEnv();

    string? loadEnv()
    {
      // A missing folder or a broken config just means no environment is set.
      try { return Directory.Exists(start) ? ProjectConfig.FindAndLoad(start)?.Test.Env : null; }
      catch (ProjectConfigException) { return null; }     // The config's own error surfaces where tests load it
    }
  }

  private static int RunTests(string[] args, TextWriter output, TextWriter error, CancellationToken cancellation, bool? color, string cwd)
  {
    var paths = new List<string>();
    var settings = new TestRunSettings { Cancellation = cancellation, BaseDirectory = cwd };
    string? junit = null;
    bool runAll = false, failedOnly = false, changed = false, watch = false;
    string? changedBase = null;

    var i = 0;
    for (; i < args.Length; i++)
    {
      var arg = args[i];
      switch (arg)
      {
        case "--filter" or "-f":
          settings.Filter = value();
          if (settings.Filter == null) return Fail(error, "--filter needs some text, e.g. --filter \"slugify\"");
          break;
        case "--timeout":
          var seconds = value();
          if (seconds == null || !double.TryParse(seconds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) || n < 0) return Fail(error, "--timeout needs a number of seconds, e.g. --timeout 30 (0 for no limit)");
          settings.Timeout = n;
          break;
        case "--junit":
          junit = value();
          if (junit == null) return Fail(error, "--junit needs a file to write, e.g. --junit test-results.xml");
          break;
        case "--all": runAll = true; break;
        case "--failed": failedOnly = true; break;
        case "--changed":
          changed = true;
          // git names the base: --changed main compares the branch to main ("my changes"); bare --changed means uncommitted
          if (HasChangedBase(args, i, cwd))
            changedBase = args[++i];
          break;
        case "-w" or "--watch": watch = true; break;
        case "-h" or "--help":
          output.WriteLine($"Usage: {Usage}");
          output.WriteLine("Runs *.test.kscript and *.test.ks.xml files (or the files test.include names in kscript.json). With no paths, runs the current project's tests.");
          output.WriteLine("In a project, runs only the tests a change since the last run can affect. --all runs every test; --failed runs the tests that failed last time;");
          output.WriteLine("--changed runs the tests git's uncommitted changes (or the changes since a base, such as --changed master) can affect; --watch runs again as you save, only the tests a change can affect.");
          return 0;
        default:
          // A flag is a typo, not a file - naming one is worth the mistake, treating it as a path is not
          if (arg.StartsWith("--", StringComparison.Ordinal)) return Fail(error, CliFlags.Retired("test", arg) ?? CliReference.UnknownOption("test", arg));
          paths.Add(arg); break;
      }
    }
    // Takes the next argument unless it starts with "--". A single-dash value such as "-1" is
    // accepted here; --timeout rejects it afterwards through n < 0.
    string? value()
      => i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : null;
    if ((runAll ? 1 : 0) + (failedOnly ? 1 : 0) + (changed ? 1 : 0) > 1)
      return Fail(error, "Use one of --all, --failed and --changed.");
    // Computed before the default folder is added. A named file or a non-empty filter forces a
    // full selection, unless --failed or --changed is given.
    var namedFiles = paths.Any(p => File.Exists(Path.Combine(cwd, p)));        // The user named a file: run it, whatever's in the project graph
    if (paths.Count == 0)
    {
      // No paths: the current project's folder, or the current folder when there is no project
      ProjectConfig? testProject = null;
      try { testProject = ProjectConfig.FindAndLoad(cwd); }
      catch (ProjectConfigException ex) { return Fail(error, ex); }
      paths.Add(testProject?.Directory ?? cwd);
    }

    // Load every named path's config up front, so a broken config fails before any test runs
    foreach (var named in paths.Select(p => Path.Combine(cwd, p)).Where(p => Directory.Exists(p) || File.Exists(p)))
    {
      try { ProjectConfig.FindAndLoad(Directory.Exists(named) ? named : Path.GetDirectoryName(Path.GetFullPath(named))!); }
      catch (ProjectConfigException ex) { return Fail(error, ex); }
    }

    // Run once; with --watch, run again whenever a file changes
    var first = runOnce(first: true);
    // A bad-usage (2) or stopped (130) first run ends here even with --watch. Any other code,
    // failures included, goes on to watch.
    if (!watch || first == 2 || first == 130) return first;
    var cli = new CliOutput(output, color);
    watchIgnoredReport = junit == null ? null : Path.GetFullPath(junit);     // The report a run writes is not a change to run again for
    return Watch(paths, cwd, cli, cancellation, () => runOnce());

    // One complete discovery / run / report pass; returns its exit code (2 is bad usage and never reaches a watch's loop)
    int runOnce(bool first = false)
    {
      var badPaths = new List<string>();
      var files = TestRunner.Discover(paths, badPaths, cwd);
      foreach (var bad in badPaths) new CliOutput(error).Error($"There is no file or folder at '{bad}'.", format: true);
      if (badPaths.Count > 0) return 2;
      if (files.Count == 0)
      {
        new CliOutput(error).Error($"No test files found in {string.Join(", ", paths)}. Test files are named like greet.test.kscript (or greet.test.ks.xml); create one with kscript make test greet.", format: true);
        return 1;
      }

      var cli = new CliOutput(output, color);
      var style = cli.Style;

      try
      {
        // Only the first pass honours --all, --failed, --changed and named files. Later watch
        // passes always use the default selection, which picks the tests a change since the last
        // run can affect. A bare --changed arrives as an empty base, which Selection turns into
        // null for "uncommitted".
        settings.Selection = first
          ? Selection(files, cwd, paths, runAll, failedOnly, changed ? changedBase ?? string.Empty : null, namedFiles || !string.IsNullOrEmpty(settings.Filter))
          : Selection(files, cwd, paths, false, false, null, false);
      }
      catch (InvalidOperationException ex) { return Fail(error, $"--changed needs git: {ex.Message}"); }
      var selection = settings.Selection;
      if (selection == null || selection.Mode != TestSelectionMode.All)
      {
        // The reason is shown only for a selective mode that fell back to every test and has a
        // dependency graph.
        var reason = settings.Selection?.FullRunReason;
        if (reason != null && settings.Selection!.Graph != null)
        {
          output.WriteLine(style.Dim($"  Running every test: {reason}."));
          output.WriteLine();
        }
      }

      var watch = Stopwatch.StartNew();
      var results = new List<TestFileResult>();
      foreach (var file in files)
      {
        var display = Path.GetRelativePath(settings.BaseDirectory, file).Replace('\\', '/');
        if (display.StartsWith("..", StringComparison.Ordinal)) display = file;   // Outside the base folder: show the full path
        // A test that blows up while running produces some output before it throws (e.g. its report text). Buffer those
        // lines until the verdict label is known, so cancellation doesn't emit a result-label line without a verdict.
        var lines = new StringWriter { NewLine = output.NewLine };
        TestFileResult result;
        try { result = TestRunner.RunFile(file, settings, r => PrintResult(lines, style, r)); }
        catch (OperationCanceledException) { output.Write(lines.ToString()); error.WriteLine("Stopped."); return 130; }
        results.Add(result);
        // Counted in the Files line as unchanged but given no label.
        if (result.NotRun) continue;     // Not selected for this run: nothing to show
        if (result.Error != null)
        {
          lines.WriteLine($"  {style.Red("✗")} {style.Red("Could not run the file:")} {Indent(result.Error, 4).TrimStart()}");
          if (!string.IsNullOrEmpty(result.Output))
            lines.WriteLine(style.Dim($"    Output:\n{Indent(result.Output, 6)}"));     // What the file printed before the error
        }
        else if (result.Tests.Count == 0)
        {
          // Skipped without a label, because a filter with no matches or an unchanged file has
          // nothing to report.
          if (!string.IsNullOrEmpty(settings.Filter) || result.Unchanged > 0) continue;     // Nothing to show here: a filter's no matches or an unchanged file's no run
          lines.WriteLine(style.Dim("  (no tests in this file)"));
        }
        // The result label before the file's output, the way jest / vitest write it as verdicts are reached
        if (result.Failed || result.Error != null) cli.Label("FAIL", "1;97;41", display);
        else if (result.Tests.Count > 0 && result.Tests.All(t => t.Outcome == TestOutcome.Skipped)) cli.Label("SKIP", "1;30;43", display);
        else cli.Label("PASS", "1;97;42", display);
        output.Write(lines.ToString());
        output.WriteLine();
      }
      watch.Stop();
      // Saved once after every file has run, so a run cut short leaves the previous record as it
      // was.
      if (settings.Selection != null)
        settings.Selection.Update(results).Save(settings.Selection.ProjectRoot);      // Remember what was seen, for --failed / --changed

      var unchanged = results.Sum(r => r.Unchanged);

      var tests = results.SelectMany(r => r.Tests).ToList();
      var passed = tests.Count(t => t.Outcome == TestOutcome.Passed);
      var failed = tests.Count(t => t.Outcome == TestOutcome.Failed);
      var skipped = tests.Count(t => t.Outcome == TestOutcome.Skipped);
      var badFiles = results.Count(r => r.Error != null);

      var counts = new List<string>();
      if (failed > 0) counts.Add(style.Apply($"{failed} failed", "1;31"));
      if (passed > 0) counts.Add(style.Apply($"{passed} passed", "1;32"));
      if (skipped > 0) counts.Add(style.Apply($"{skipped} skipped", "1;33"));
      if (unchanged > 0) counts.Add(style.Dim($"{unchanged} {settings.Selection?.Mode switch { TestSelectionMode.Failed => "not run (passed last time)", TestSelectionMode.Changed => "not affected by the changes", _ => "unchanged since the last run" }}"));
      // Unchanged tests count toward the total: 3 run and 5 not affected print "8 total".
      counts.Add($"{tests.Count + unchanged} total");
      output.WriteLine($"  {style.Gray("Tests:")}    {string.Join(", ", counts)}");

      var failedFiles = results.Count(r => r.Failed);
      var notRunFiles = results.Count(r => r.NotRun);
      var filesLine = $"  {style.Gray("Files:")}    {(failedFiles > 0 ? style.Apply($"{failedFiles} failed", "1;31") + ", " : string.Empty)}{(notRunFiles > 0 ? style.Dim($"{notRunFiles} unchanged") + ", " : string.Empty)}{results.Count} total{(badFiles > 0 ? $" ({badFiles} could not run)" : string.Empty)}";
      output.WriteLine(filesLine);
      output.WriteLine($"  {style.Gray("Duration:")} {watch.Elapsed.TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}s");

      if (junit != null)
      {
        // An unwritable report fails the command even when every test passed.
        try { WriteJUnit(junit, results, watch.Elapsed); cli.Info($"Wrote the JUnit report to [{junit}]."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { KScript.Runtime.ErrorReport.Write(error, $"Could not write {junit}.", ex); return 1; }
      }

      // A selective run that found nothing to run succeeds. Any other run with no tests exits 1.
      if (tests.Count == 0 && badFiles == 0 && settings.Selection?.Selective == true)
      {
        output.WriteLine();
        cli.Info(settings.Selection.Mode switch
        {
          TestSelectionMode.Failed => "No test failed in the last run. Use --all to run every test.",
          TestSelectionMode.Changed => settings.Selection.ChangedFiles.Count == 0
            ? "git shows no changes. Use --all to run every test."
            : $"No test reaches what changed ({string.Join(", ", settings.Selection.ChangedFiles.Take(3))}{(settings.Selection.ChangedFiles.Count > 3 ? ", ..." : string.Empty)}).",
          _ => "Nothing the tests reach changed since the last run. Use --all to run every test.",
        });
        return 0;
      }
      if (tests.Count == 0 && badFiles == 0) { new CliOutput(error).Warn(string.IsNullOrEmpty(settings.Filter) ? "No tests found." : $"No tests match '{settings.Filter}'."); return 1; }
      return failed == 0 && badFiles == 0 ? 0 : 1;
    }
  }

  /// <summary>
  /// The quiet window in milliseconds. It is internal and writable so it can be shortened outside
  /// this class.
  /// </summary>
  internal static int WatchQuietMilliseconds = 300;

  /// <summary>The full path of the JUnit report a watched run writes, which the watch does not treat as a change.</summary>
  [ThreadStatic] private static string? watchIgnoredReport;

  /// <summary>
  /// Re-runs on every save until interrupted: watches the project folder,
  /// waits out editor save bursts, then blanks the terminal and runs again.
  /// Returns the last run's exit code.
  /// </summary>
  private static int Watch(List<string> paths, string cwd, CliOutput cli, CancellationToken cancellation, Func<int> run)
  {
    var writer = cli.Writer;

    // The project's folder, else the working folder
    string root;
    try
    {
      var start = Path.GetFullPath(Path.Combine(cwd, paths[0]));
      // The watched root comes from the first path alone. Without a project, or with a broken
      // config, the working folder is watched.
      root = ProjectConfig.FindAndLoad(Directory.Exists(start) ? start : Path.GetDirectoryName(start)!)?.Directory ?? cwd;
    }
    catch (ProjectConfigException) { root = cwd; }

    // Watcher events arrive on other threads; the loop below consumes them on this one.
    var pending = new System.Collections.Concurrent.BlockingCollection<string>();
    var report = watchIgnoredReport;
    using var watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite };
    var queue = (string path) =>
    {
      var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
      if (IgnoredByWatch(relative)) return;
      if (report != null && string.Equals(Path.GetFullPath(path), report, StringComparison.OrdinalIgnoreCase)) return;
      pending.Add(relative);     // BlockingCollection is the cross-thread synchronization primitive
    };
    watcher.Changed += (_, e) => queue(e.FullPath);
    watcher.Created += (_, e) => queue(e.FullPath);
    watcher.Deleted += (_, e) => queue(e.FullPath);
    // A rename is queued under its new name only.
    watcher.Renamed += (_, e) => queue(e.FullPath);     // The new name carries the event
    watcher.EnableRaisingEvents = true;

    var code = 0;
    var style = cli.Style;
    do
    {
      writer.WriteLine();
      writer.WriteLine(style.Dim("  Watching for changes. Press Ctrl+C to stop."));
      writer.Flush();     // Shown before the wait for a change

      // Editors rewrite several files per save (swap files, formatters, a
      // write-temp-then-rename); wait out a quiet window before running
      var changed = new SortedSet<string>(StringComparer.Ordinal);
      try
      {
        // Block until the first change, then keep taking until no event arrives for
        // WatchQuietMilliseconds. Each new event restarts the wait, so a steady stream of saves
        // postpones the run until it stops. The sorted set drops repeated paths.
        changed.Add(pending.Take(cancellation));
        while (pending.TryTake(out var more, WatchQuietMilliseconds, cancellation)) changed.Add(more);
      }
      catch (OperationCanceledException) { return code; }

      if (!cli.ClearScreen()) writer.WriteLine();     // On a real screen blank it; into a pipe old output stays
      // At most five names: 8 changes show five and "and 3 more".
      writer.WriteLine(style.Dim("  Changed: " + string.Join(", ", changed.Take(5)) + (changed.Count > 5 ? $" and {changed.Count - 5} more" : string.Empty)));
      writer.WriteLine();
      code = run();
    } while (code != 130);    // 130: the run was stopped
    return code;
  }

  /// <summary>
  /// A changed file a watch leaves alone: version control, build and tool output, and editors' temporary files.
  /// </summary>
  private static bool IgnoredByWatch(string rel) => rel.Split('/').Any(part => part is ".git" or "bin" or "obj" or "node_modules" or ".kscript" or ".tmp" || part.EndsWith(".tmp", StringComparison.Ordinal));

  private static TestSelection? Selection(List<string> files, string cwd, List<string> paths, bool runAll, bool failedOnly, string? changedBase, bool named)
  {
    ProjectConfig? project;
    try
    {
      var start = Path.GetFullPath(Path.Combine(cwd, paths[0]));
      project = ProjectConfig.FindAndLoad(Directory.Exists(start) ? start : Path.GetDirectoryName(start)!);
    }
    catch (ProjectConfigException) { return null; }     // The config's error was reported before the run
    // Without a kscript.json there is no selection. Every test runs and nothing is remembered for
    // --failed or --changed.
    if (project?.FilePath == null) return null;

    var root = Path.GetFullPath(project.Directory);
    // A file outside the project folder disables selection, since its history can't be kept under
    // that project's root.
    if (files.Any(f => Path.GetRelativePath(root, f).StartsWith("..", StringComparison.Ordinal))) return null;
    // Precedence: a git base wins, then --failed. --all, a named file, a filter or a CI
    // environment give All. Otherwise only tests a change can affect run.
    return changedBase != null ? TestSelection.ForChanges(root, GitChanges.Since(root, changedBase.Length == 0 ? null : changedBase)) : TestSelection.For(root, failedOnly ? TestSelectionMode.Failed : runAll || named || TestSelection.InCi() ? TestSelectionMode.All : TestSelectionMode.Affected);
  }

  /// <summary>Prints one verdict as it is reached, the way jest, vitest, mocha and nunit announce each test.</summary>
  private static void PrintResult(TextWriter output, CliStyle style, TestResult r)
  {
    var timing = style.Dim($" ({FormatDuration(r.Duration)})");
    switch (r.Outcome)
    {
      case TestOutcome.Passed:
        output.WriteLine($"  {style.Green("✓")} {r.FullName}{timing}");
        break;
      case TestOutcome.Skipped:
        output.WriteLine($"  {style.Yellow("○")} {r.FullName} {style.Dim(string.IsNullOrEmpty(r.Message) ? "(skipped)" : "(skipped: " + r.Message + ")")}");
        break;
      default:
        output.WriteLine($"  {style.Red("✗")} {r.FullName}{timing}");
        output.WriteLine(style.Red(Indent(r.Message, 6)));
        if (r.Location != null) output.WriteLine(style.Dim("      at " + r.Location));
        // Whatever the failing test printed before it blew up - often the part that says what went wrong
        if (!string.IsNullOrEmpty(r.Output)) output.WriteLine(style.Dim($"      Output:\n{Indent(r.Output, 8)}"));
        break;
    }
  }

  /// <summary>Durations read best in their own unit: 24 ms beside a 1.20 s neighbour says nothing.</summary>
  private static string FormatDuration(TimeSpan t)
    => t.TotalMilliseconds < 1000 ? $"{Math.Max(0, (int)t.TotalMilliseconds)} ms" : $"{t.TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} s";

  private static string Indent(string? text, int spaces)
  {
    var pad = new string(' ', spaces);
    // CRLF becomes LF, and every line is padded, empty ones included. Null gives just the padding.
    // Callers that continue a line trim the first pad.
    return string.Join('\n', (text ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(l => pad + l));
  }

  private static int Fail(TextWriter error, Exception ex) => CliFail.Usage(error, ex);
  private static int Fail(TextWriter error, string message) => CliFail.Usage(error, message);

  /// <summary>Writes the results in JUnit XML - the format CI servers and most test tools understand.</summary>
  public static void WriteJUnit(string path, IReadOnlyList<TestFileResult> results, TimeSpan total)
  {
    string seconds(TimeSpan t) => t.TotalSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    var suites = new System.Xml.Linq.XElement("testsuites",
      new System.Xml.Linq.XAttribute("name", "kscript test"),
      new System.Xml.Linq.XAttribute("tests", results.Sum(r => r.Tests.Count + (r.Error != null ? 1 : 0))),
      new System.Xml.Linq.XAttribute("failures", results.Sum(r => r.Tests.Count(t => t.Outcome == TestOutcome.Failed && t.ErrorType == "Assertion"))),
      new System.Xml.Linq.XAttribute("errors", results.Sum(r => r.Tests.Count(t => t.Outcome == TestOutcome.Failed && t.ErrorType != "Assertion") + (r.Error != null ? 1 : 0))),
      new System.Xml.Linq.XAttribute("skipped", results.Sum(r => r.Tests.Count(t => t.Outcome == TestOutcome.Skipped))),
      new System.Xml.Linq.XAttribute("time", seconds(total)));

    foreach (var file in results)
    {
      var suite = new System.Xml.Linq.XElement("testsuite",
        new System.Xml.Linq.XAttribute("name", Clean(file.DisplayPath)),
        new System.Xml.Linq.XAttribute("file", Clean(file.DisplayPath)),
        new System.Xml.Linq.XAttribute("tests", file.Tests.Count + (file.Error != null ? 1 : 0)),
        new System.Xml.Linq.XAttribute("failures", file.Tests.Count(t => t.Outcome == TestOutcome.Failed && t.ErrorType == "Assertion")),
        new System.Xml.Linq.XAttribute("errors", file.Tests.Count(t => t.Outcome == TestOutcome.Failed && t.ErrorType != "Assertion") + (file.Error != null ? 1 : 0)),
        new System.Xml.Linq.XAttribute("skipped", file.Tests.Count(t => t.Outcome == TestOutcome.Skipped)),
        new System.Xml.Linq.XAttribute("time", seconds(file.Duration)));

      if (file.Error != null)
      {
        // A file that could not load is reported as a single "(load)" test case, so CI servers
        // still show it.
        var errorCase = new System.Xml.Linq.XElement("testcase",
          new System.Xml.Linq.XAttribute("name", "(load)"), new System.Xml.Linq.XAttribute("classname", Clean(file.DisplayPath)), new System.Xml.Linq.XAttribute("time", "0"),
          new System.Xml.Linq.XElement("error", new System.Xml.Linq.XAttribute("message", FirstLine(file.Error)), Clean(file.Error)));
        suite.Add(errorCase);
      }

      foreach (var t in file.Tests)
      {
        var element = new System.Xml.Linq.XElement("testcase",
          new System.Xml.Linq.XAttribute("name", Clean(t.FullName)), new System.Xml.Linq.XAttribute("classname", Clean(file.DisplayPath)),
          new System.Xml.Linq.XAttribute("file", Clean(file.DisplayPath)), new System.Xml.Linq.XAttribute("line", t.Line), new System.Xml.Linq.XAttribute("time", seconds(t.Duration)));
        if (t.Outcome == TestOutcome.Skipped)
          element.Add(new System.Xml.Linq.XElement("skipped", string.IsNullOrEmpty(t.Message) ? null : new System.Xml.Linq.XAttribute("message", Clean(t.Message!))));
        else if (t.Outcome == TestOutcome.Failed)
        {
          var body = t.Location != null ? t.Message + "\nat " + t.Location : t.Message;
          element.Add(new System.Xml.Linq.XElement(t.ErrorType == "Assertion" ? "failure" : "error",
            new System.Xml.Linq.XAttribute("message", FirstLine(t.Message)), new System.Xml.Linq.XAttribute("type", Clean(t.ErrorType ?? "Error")), Clean(body)));
        }
        if (!string.IsNullOrEmpty(t.Output)) element.Add(new System.Xml.Linq.XElement("system-out", Clean(t.Output)));
        suite.Add(element);
      }
      suites.Add(suite);
    }

    var directory = Path.GetDirectoryName(Path.GetFullPath(path));
    // GetDirectoryName is empty only for a root path, which needs no folder created.
    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
    new System.Xml.Linq.XDocument(new System.Xml.Linq.XDeclaration("1.0", "utf-8", null), suites).Save(path);
  }

  /// <summary>
  /// Only the first line goes in the message attribute; the full text is the element's body.
  /// </summary>
  private static string FirstLine(string? text) => Clean((text ?? string.Empty).Replace("\r\n", "\n").Split('\n')[0]);

  /// <summary>
  /// Strips whatever XML can't hold from what a test prints - output is arbitrary, so a control character would otherwise
  /// make XElement reject the value and abort the whole report. A surrogate pair is one character to XmlConvert, so a lone
  /// surrogate is the only thing left that should be dropped.
  /// </summary>
  private static string Clean(string? text)
  {
    // Null and empty come back unchanged.
    if (string.IsNullOrEmpty(text)) return text!;
    var cleaned = new System.Text.StringBuilder(text.Length);
    for (var i = 0; i < text.Length; i++)
    {
      var ch = text[i];
      if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) cleaned.Append(ch).Append(text[++i]);
      else if (!char.IsSurrogate(ch) && System.Xml.XmlConvert.IsXmlChar(ch)) cleaned.Append(ch);
    }
    return cleaned.ToString();
  }
}
