using System.Text.Json;
using System.Text.Json.Nodes;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;
using KScript.Runtime.Timing;
using KScript.Syntax;
using KScript.Syntax.Text;
using IoPath = System.IO.Path;

namespace KScript.LanguageServer;

/// <summary>
/// "kscript check" without the world: collects the diagnostics of the named files and
/// prints them the way a compiler prints its errors, one "path(line,column): error|warning
/// KS####: message" per line. Exit code 1 when something is reported at error severity
/// (or, for a project with warnings_as_errors, at warning severity), so it fits in a
/// commit hook or a CI step. <c>--json</c> prints one machine-readable object instead
/// (<c>files</c>, <c>errors</c>, <c>warnings</c>, and <c>problems</c> with a position,
/// severity, code, message and quick fixes per problem), exit code and all.
///
/// The whole project when given nothing, not just the current folder: kscript.json is
/// found above the working folder, and the folder holding it is checked.
/// </summary>
public static class CheckCommand
{
    /// <summary>The JSON report, one object whether or not anything is wrong: the number of checked files and every problem.</summary>
    private sealed class JsonReport
    {
        public int Files { get; set; }
        public JsonArray Problems { get; } = new();
    }

    public static int Run(IEnumerable<string> paths, TextWriter output, bool warningsAsErrors = false, bool json = false, bool fix = false, bool all = false)
    {
        if (!json)
        {
            return Run(paths, output, warningsAsErrors, null, fix, all);
        }
        // Whatever goes wrong, stdout ends up holding exactly one JSON object, so editors and CI steps can read it with json.load; a failure is an object with "error" where "files" would be.
        var text = new StringWriter();
        var report = new JsonReport();
        // The inner Run writes its text into the captured writer, and only the report object is
        // printed; the text is used only when the run ends with code 2.
        var code = Run(paths, text, warningsAsErrors, report, fix, all);
        var problems = report.Problems;
        var document = new JsonObject();
        if (code == 2)
        {
            var message = text.ToString().Trim();
            // A leading "ERROR " (six characters) is dropped so "error" holds just the message.
            if (message.StartsWith("ERROR ", StringComparison.Ordinal))
            {
                message = message[6..].TrimStart();
            }
            document["error"] = message;
        }
        else
        {
            var errors = problems.Count(p => (string?)p!["severity"] == "error");
            var warnings = problems.Count(p => (string?)p!["severity"] == "warning");
            document["files"] = report.Files;
            document["errors"] = errors;
            document["warnings"] = warnings;
            document["problems"] = problems;
        }
        output.WriteLine(document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return code;
    }

    private static int Run(IEnumerable<string> paths, TextWriter output, bool warningsAsErrors, JsonReport? report, bool fix = false, bool all = false)
    {
        var style = new CliOutput(output);
        var files = paths.ToList();
        // Shared by folder enumeration and the per-file loop, so each kscript.json is loaded and
        // its warnings printed once per run.
        var configs = new Dictionary<string, ProjectConfig>(StringComparer.Ordinal);
        var checkList = new List<(string File, bool Explicit)>();
        try
        {
            if (files.Count == 0)
            {
                var anchor = ProjectConfig.Find(WorkingFolder.Current);
                if (anchor == null)
                {
                    // The one expected failure: no arguments and nowhere to find a project.
                    output.WriteLine("Usage: kscript check <file-or-folder>...   (or run it in a project with a kscript.json)");
                    return 2;
                }
                // The whole project: the folder its kscript.json is in.
                files.Add(IoPath.GetRelativePath(WorkingFolder.Current, IoPath.GetDirectoryName(anchor)!));
            }
            foreach (var path in files)
            {
                if (Directory.Exists(path))
                {
                    // A project, or a folder of scripts (and their pages): the files under it, each checked against the kscript.json found above it.
                    checkList.AddRange(ProjectChecker.FilesIn(path, dir => ConfigFor(dir, configs, output), null).Select(f => (f, false)).ToList());
                    continue;
                }
                // A missing argument stops the whole run before any file is checked.
                if (!File.Exists(path))
                {
                    output.WriteLine(path + ": file not found");
                    return 2;
                }
                if (!IsScriptName(path) && !IsPageName(path))
                {
                    // A readme.md, a data file: not something this command checks, and saying so beats the analysis coming back empty.
                    output.WriteLine($"{path} is not a script or a page: scripts end in .kscript, or .ks.xml for the XML form, and pages in .html or .md.");
                    return 2;
                }
                checkList.Add((path, true));
            }
        }
        catch (ProjectConfigException e)
        {
            // kscript.json's own problems get their own line.
            ErrorReport.Write(output, e);
            return 2;
        }
        // This happens only when every argument was a folder with nothing to check, since a named
        // file always adds an entry.
        if (checkList.Count == 0)
        {
            output.WriteLine($"No KScript files found in {string.Join(", ", files)}. Scripts are .kscript or .ks.xml files; .html and .md pages are checked in folders with _layout.html, _components/, _layouts/ or kscript.json.");
            return 2;
        }
        var errorCount = 0;
        var warningCount = 0;
        var fixCount = 0;
        var fixFiles = 0;
        var warnAsErrors = warningsAsErrors;
        // A kscript.json's own errors are counted once, however many files it configures.
        var checkedConfigs = new HashSet<string>(StringComparer.Ordinal);
        var checker = new ProjectChecker(null, null, all);
        // A file reached twice (named explicitly and again through its folder, or given twice) is
        // checked once, keeping the first entry and its explicit flag. Sorting by path keeps the
        // output order the same from run to run.
        foreach (var (file, explicitFile) in checkList.DistinctBy(f => IoPath.GetFullPath(f.File)).OrderBy(f => f.File, StringComparer.Ordinal))
        {
            ProjectConfig? config;
            try
            {
                config = ConfigFor(file, configs, output);
            }
            catch (ProjectConfigException configError)
            {
                ErrorReport.Write(output, configError);
                return 2;
            }
            // Sticky for the run: once any file's project turns on warnings_as_errors, warnings
            // from every file checked in the run fail it.
            warnAsErrors |= config?.Lint.WarningsAsErrors ?? false;
            // The config file's own errors, once per config file.
            if (config != null && config.Errors.Count > 0 && checkedConfigs.Add(config.FilePath!))
            {
                errorCount += config.Errors.Count;
                foreach (var message in config.Errors)
                {
                    // A config error has no position in a script, so it is pinned to 1:1 of
                    // kscript.json with an empty code. It still counts toward "errors" in the JSON
                    // totals.
                    report?.Problems.Add(new JsonObject
                    {
                        ["file"] = config.FilePath!,
                        ["line"] = 1,
                        ["column"] = 1,
                        ["end_line"] = 1,
                        ["end_column"] = 1,
                        ["severity"] = "error",
                        ["code"] = "",
                        ["message"] = message,
                        ["fixes"] = new JsonArray(),
                    });
                }
            }
            var text = File.ReadAllText(file);
            if (fix)
            {
                // A file named explicitly is fixed without its project config. Folder-found files
                // use the project's config.
                var (fixedText, count) = Language.Analysis.Fixer.Apply(text, file, explicitFile ? null : config, Syntax.Markup.CodeParser.IsArmFix);
                // The file is rewritten only when the text really changed. The checked text is
                // replaced too, so diagnostics and positions describe the fixed file.
                if (count > 0 && fixedText != text)
                {
                    File.WriteAllText(file, fixedText);
                    text = fixedText;
                    fixCount += count;
                    fixFiles++;
                }
            }
            IReadOnlyList<Diagnostic> diagnostics;
            var frame = Timings.Enter(TimingKind.File, IoPath.GetRelativePath(Directory.GetCurrentDirectory(), file));
            try
            {
                diagnostics = checker.Problems(file, text, config, explicitFile);
            }
            finally
            {
                // The timing frame is left even when Problems throws. Enter may return null, so
                // the frame is null-checked.
                frame?.Leave();
            }
            var sourceText = new SourceText(text);
            foreach (var diagnostic in diagnostics.OrderBy(d => d.Span.Start))
            {
                var position = sourceText.GetPosition(diagnostic.Span.Start);
                var severity = diagnostic.Severity switch
                {
                    DiagnosticSeverity.Error => "error",
                    DiagnosticSeverity.Warning => "warning",
                    DiagnosticSeverity.Information => "info",
                    _ => "hint",
                };
                // A leading "./" or ".\" is dropped: "./src/a.kscript" prints as "src/a.kscript".
                // The JSON path also uses forward slashes.
                var normal = file.StartsWith("./", StringComparison.Ordinal) || file.StartsWith(".\\", StringComparison.Ordinal) ? file[2..] : file;
                if (report != null)
                {
                    report.Problems.Add(ProblemJson(normal.Replace('\\', '/'), sourceText, diagnostic, severity));
                }
                else
                {
                    var colored = diagnostic.Severity switch
                    {
                        DiagnosticSeverity.Error => style.Style.Apply(severity, "1;31"),
                        DiagnosticSeverity.Warning => style.Style.Apply(severity, "1;33"),
                        _ => style.Style.Cyan(severity),
                    };
                    // Line and character are 0-based; +1 gives compiler-style positions, so offset
                    // 0 prints as (1,1).
                    output.WriteLine($"{style.Style.Bold(normal)}{style.Style.Gray($"({position.Line + 1},{position.Character + 1}):")} {colored} {style.Style.Gray(diagnostic.Code + ":")} {diagnostic.Message}");
                }
                // Info and hint diagnostics are printed but never change the counts or the exit
                // code.
                if (diagnostic.Severity == DiagnosticSeverity.Error)
                {
                    errorCount++;
                }
                else if (diagnostic.Severity == DiagnosticSeverity.Warning)
                {
                    warningCount++;
                }
            }
        }
        checker.Save();
        var reused = checker.Reused;
        if (report != null)
        {
            report.Files = checkList.Count;
        }
        var summary = $"{checkList.Count} file{(checkList.Count == 1 ? string.Empty : "s")} checked{(reused > 0 ? $" ({reused} unchanged)" : string.Empty)}: {errorCount} error{(errorCount == 1 ? string.Empty : "s")}, {warningCount} warning{(warningCount == 1 ? string.Empty : "s")}.";
        var failed = errorCount > 0 || (warnAsErrors && warningCount > 0);
        if (report != null)
        {
            // In JSON mode this writer is the captured one; the outer Run discards it unless the
            // code is 2, so the summary never reaches stdout next to the JSON object.
            output.WriteLine(summary);
        }
        else
        {
            if (fixCount > 0)
            {
                style.Info($"Fixed {fixCount} spelling{(fixCount == 1 ? string.Empty : "s")} in {fixFiles} file{(fixFiles == 1 ? string.Empty : "s")}.");
            }
            if (errorCount + warningCount > 0)
            {
                style.NewLine();
            }
            if (failed)
            {
                style.Error(summary, true);
            }
            else if (warningCount > 0)
            {
                style.Warn(summary);
            }
            else
            {
                style.Success(summary);
            }
        }
        // 0 when clean, 1 when errors (or warnings promoted to errors) were found. 2 is returned
        // earlier for usage, missing files and config failures.
        return failed ? 1 : 0;
    }

    /// <summary>
    /// One diagnostic as data: where it is (1-based lines and columns) and what would fix it.
    /// </summary>
    internal static JsonObject ProblemJson(string file, SourceText source, Diagnostic d, string severity)
    {
        // Writes 1-based start and end into the given object. The end comes from span.End, the
        // position just past the span.
        JsonObject Range(TextSpan span, JsonObject into)
        {
            var start = source.GetPosition(span.Start);
            var end = source.GetPosition(span.End);
            into["line"] = start.Line + 1;
            into["column"] = start.Character + 1;
            into["end_line"] = end.Line + 1;
            into["end_column"] = end.Character + 1;
            return into;
        }

        var fixes = new JsonArray();
        foreach (var fix in d.Fixes)
        {
            var edits = new JsonArray();
            foreach (var change in fix.Changes)
            {
                // Also adds new_text to the range object inside the expression and returns that
                // same object.
                edits.Add(Range(change.Span, new JsonObject()).Also(e => e["new_text"] = change.NewText));
            }
            var entry = new JsonObject { ["title"] = fix.Title, ["edits"] = edits };
            if (fix.Files.Count > 0)
            {
                // A fix that creates, renames or edits other files: those changes, in order.
                entry["files"] = FileChangesJson(fix.Files);
            }
            fixes.Add(entry);
        }

        var problem = new JsonObject { ["file"] = file };
        Range(d.Span, problem);
        problem["severity"] = severity;
        problem["code"] = d.Code;
        problem["message"] = d.Message;
        problem["fixes"] = fixes;
        return problem;
    }

    /// <summary>File changes as data (<c>create</c> with its <c>contents</c>, <c>rename</c> with its <c>new_path</c>, any other with the same <c>edits</c> a problem carries), in the order they are performed.</summary>
    private static JsonArray FileChangesJson(IReadOnlyList<FileChange> files)
    {
        var json = new JsonArray();
        foreach (var file in files)
        {
            // The action is the enum name in lower case, e.g. Create becomes "create".
            var entry = new JsonObject { ["action"] = file.Kind.ToString().ToLowerInvariant(), ["path"] = file.Path };
            switch (file.Kind)
            {
                case FileChangeKind.Create:
                    entry["contents"] = file.Contents;
                    break;
                case FileChangeKind.Rename:
                    entry["new_path"] = file.NewPath;
                    break;
                default:
                    // Edits to a file that is not on disk drop the whole entry: continue moves on
                    // to the next file change and skips json.Add.
                    if (!File.Exists(file.Path))
                    {
                        continue;
                    }
                    // The edits, shaped exactly as every problem's fixes[N].edits are.
                    var shaped = ProblemJson(file.Path, new SourceText(File.ReadAllText(file.Path)), new Diagnostic(default, DiagnosticSeverity.Hint, string.Empty, string.Empty, new[] { new QuickFix(string.Empty, file.Changes.ToArray()) }), "hint");
                    // A JsonNode can have only one parent, and these edits still belong to the
                    // throwaway problem object, so they are cloned before being attached here.
                    entry["edits"] = shaped["fixes"]![0]!["edits"]!.DeepClone();
                    break;
            }
            json.Add(entry);
        }
        return json;
    }

    /// <summary>
    /// "kscript check --config [folder]": where the folder's kscript.json comes from
    /// (its own, or the defaults of folders without one), what it applies, and what the
    /// auto-formatter and the linter do with it.
    /// </summary>
    public static int PrintConfig(string? path, TextWriter output)
    {
        path ??= WorkingFolder.Current;
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            output.WriteLine(path + ": file not found");
            return 2;
        }
        ProjectConfig config;
        try
        {
            var found = ProjectConfig.Find(path);
            // Without a kscript.json, the defaults are rooted at the folder itself or at the
            // file's folder. GetDirectoryName returns null for a root path, so the path itself is
            // used then.
            config = found != null ? ProjectConfig.Load(found) : ProjectConfig.Default(Directory.Exists(path) ? path : (IoPath.GetDirectoryName(IoPath.GetFullPath(path)) ?? path));
        }
        catch (ProjectConfigException e)
        {
            ErrorReport.Write(output, e);
            return 2;
        }
        output.Write(DescribeConfig(config));
        return 0;
    }

    /// <summary>The rules and their effective values as text: one <c>key = value   (from kscript.json | default)</c> line each, after a title naming the file (or that there is none, with the defaults in use).</summary>
    public static string DescribeConfig(ProjectConfig config)
    {
        // Keys that kscript.json and the standards did not set are shown as "default".
        string From(string key) => config.Sources.TryGetValue(key, out var source) ? source : "default";

        var text = new StringWriter();
        text.WriteLine(config.FilePath != null ? $"Project: {config.FilePath}" : $"No kscript.json above {config.Directory}: using the defaults.");
        text.WriteLine();
        text.WriteLine("Standards (applied in this order; later ones win, and kscript.json wins over all of them):");
        if (config.AppliedStandards.Count == 0)
        {
            text.WriteLine("  (none: \"standard\": [] in kscript.json)");
        }
        foreach (var standard in config.AppliedStandards)
        {
            var includes = standard.Extends.Count > 0 ? "  extends " + string.Join(", ", standard.Extends) : string.Empty;
            var alias = standard.Name != null && standard.Name != standard.Label ? "  \"" + standard.Name + "\"" : string.Empty;
            text.WriteLine("  " + standard.Label + alias + includes);
            if (!string.IsNullOrEmpty(standard.Description))
            {
                text.WriteLine("      " + standard.Description);
            }
        }

        var rows = new List<(string Key, string Value, string From)>
        {
            ("lint.warnings_as_errors", config.Lint.WarningsAsErrors ? "true" : "false", From("lint.warnings_as_errors")),
        };
        if (config.Lint.Rules.Count == 0)
        {
            rows.Add(("lint.rules", "(none: every rule at its built-in severity, style rules KS6xxx off)", "default"));
        }
        foreach (var rule in config.Lint.Rules.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase))
        {
            rows.Add(("lint.rules." + rule.Key, rule.Value, From("lint.rules." + rule.Key)));
        }
        rows.Add(("lint.include", string.Join(", ", config.Lint.Include), From("lint.include")));
        rows.Add(("lint.exclude", string.Join(", ", config.Lint.Exclude), From("lint.exclude")));

        var format = config.Format;
        rows.Add(("format.enabled", format.Enabled ? "true" : "false", From("format.enabled")));
        string indent;
        if (format.UseTabs == true)
        {
            indent = "tab";
        }
        else
        {
            indent = format.IndentSize?.ToString() ?? "the editor's tab settings (kscript fmt: 2)";
        }
        // The indent row takes its source from format.indent when that key was set, otherwise from
        // format.tab_width.
        rows.Add(("format.indent", indent, config.Sources.ContainsKey("format.indent") ? From("format.indent") : From("format.tab_width")));
        // 80 and 1 are what is shown when the setting is unset.
        rows.Add(("format.print_width", (format.PrintWidth ?? 80).ToString(), From("format.print_width")));
        rows.Add(("format.max_blank_lines", (format.MaxBlankLines ?? 1).ToString(), From("format.max_blank_lines")));
        rows.Add(("format.end_of_line", format.EndOfLine, From("format.end_of_line")));
        rows.Add(("format.preserve", format.Preserve.Count == 0 ? "(none)" : string.Join(", ", format.Preserve), From("format.preserve")));
        foreach (var rule in FormatSettings.RuleNames)
        {
            // A format rule that is absent from Rules counts as on.
            var on = !format.Rules.TryGetValue(rule, out var isOn) || isOn;
            rows.Add(("format.rules." + rule, on ? "on" : "off", From("format.rules." + rule)));
        }
        rows.Add(("format.include", string.Join(", ", format.Include), From("format.include")));
        rows.Add(("format.exclude", string.Join(", ", format.Exclude), From("format.exclude")));

        text.WriteLine();
        // rows always holds the warnings_as_errors row, so Max never sees an empty list.
        var width = rows.Max(r => r.Key.Length);
        // The value column is at most 40 wide. PadRight does not truncate, so a longer value only
        // pushes its source to the right.
        var valueWidth = Math.Min(40, rows.Max(r => r.Value.Length));
        foreach (var (key, value, source) in rows)
        {
            text.WriteLine($"  {key.PadRight(width)}  {value.PadRight(valueWidth)}  {source}");
        }
        if (config.Warnings.Count > 0)
        {
            text.WriteLine();
            foreach (var warning in config.Warnings)
            {
                text.WriteLine("warning: " + warning);
            }
        }
        return text.ToString();
    }

    /// <summary>The nearest project configuration for a file, loaded at most once per config file for the whole run; its problems are printed the first time the file is loaded, the way a compiler prints its own warnings.</summary>
    private static ProjectConfig? ConfigFor(string path, Dictionary<string, ProjectConfig> cache, TextWriter output)
    {
        var found = ProjectConfig.Find(path);
        if (found == null)
        {
            return null;
        }
        // Cached by the found config path, so the warnings below print only on first load. In JSON
        // mode they go to the captured text and are dropped.
        if (!cache.TryGetValue(found, out var config))
        {
            config = ProjectConfig.Load(found);
            cache[found] = config;
            foreach (var warning in config.Warnings)
            {
                // Items of Warnings that also appear in Errors are labelled "error".
                output.WriteLine($"{found}: {(config.Errors.Contains(warning) ? "error" : "warning")} {warning}");
            }
        }
        return config;
    }

    /// <summary>Whether the file is a script source.</summary>
    private static bool IsScriptName(string file) => ProjectChecker.IsScriptName(file);

    // Whether the file is a page (.html or .md).
    private static bool IsPageName(string file) => ProjectChecker.IsPageName(file);

    /// <summary>
    /// Returns the object it was given, so a setter can be chained inside an expression.
    /// </summary>
    private static JsonObject Also(this JsonObject o, Action<JsonObject> set)
    {
        set(o);
        return o;
    }
}
