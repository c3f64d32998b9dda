using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Docs;

/// <summary>The outcome of running an example in the playground.</summary>
public sealed class PlaygroundResult
{
    /// <summary>Everything the example printed, ANSI removed.</summary>
    public string Output { get; set; } = string.Empty;

    /// <summary>The interpreter's error message, or null when the example ran to the end.</summary>
    public string Error { get; set; }

    /// <summary>The exit code the interpreter returned.</summary>
    public int ExitCode { get; set; }

    /// <summary>How long it ran.</summary>
    public long Milliseconds { get; set; }

    /// <summary>True when the example printed more than the cap kept.</summary>
    public bool Truncated { get; set; }
}

/// <summary>
/// Runs the documentation's own examples with the kscript interpreter in this
/// assembly, not the page's JavaScript, so the playground can't drift from the
/// language.
/// </summary>
public static class Playground
{
    /// <summary>Most output an example may print back before the rest is dropped.</summary>
    public const int MaxOutput = 65536;

    /// <summary>Largest example accepted, in characters.</summary>
    public const int MaxCode = 65536;

    /// <summary>Steps before the interpreter stops a runaway example.</summary>
    public const long MaxSteps = 5000000;

    /// <summary>
    /// The packages an example may use. The other packages read or write the
    /// machine's disk or talk to the network, and a public page offers that to
    /// anyone who opens it, so those calls are refused.
    /// </summary>
    public static readonly IReadOnlyList<string> Packages = new[]
    {
        "KScript.Terminal", "KScript.Math", "KScript.IO", "KScript.Markdown", "KScript.Style", "KScript.Data",
    };

    /// <summary>The packages an example may not use, and why each can't run here.</summary>
    public static readonly IReadOnlyDictionary<string, string> Unavailable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["KScript.Net"] = "makes network requests",
        ["KScript.Web"] = "serves web pages",
        ["KScript.Http"] = "serves web routes",
        ["KScript.UI"] = "opens desktop windows",
        ["KScript.AI"] = "calls a language model",
        ["KScript.Test"] = "runs with kscript test",
        ["KScript.Storage"] = "writes to your app's own folders",
        ["KScript.Cache"] = "keeps values between runs",
        ["KScript.Auth"] = "signs people in to a kscript serve app",
        ["KScript.Document"] = "writes PDF and Word files",
        ["KScript.Queue"] = "queues jobs for kscript worker",
        ["KScript.Mail"] = "sends email",
    };

    /// <summary>How long an example may run when the caller gives no limit.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private static readonly Regex Ansi = new Regex(@"\u001b\[[0-9;?]*[A-Za-z]", RegexOptions.Compiled);

    /// <summary>
    /// Makes the token that cancels a run once its time limit has passed.
    /// </summary>
    internal static Func<TimeSpan, CancellationTokenSource> StartTimer = limit => new CancellationTokenSource(limit);

    /// <summary>
    /// A registry holding only the built-in packages an example may use.
    /// </summary>
    public static PackageRegistry CreateRegistry()
    {
        PackageRegistry registry = new PackageRegistry();
        foreach ((string name, string library, string manifest) in PackageRegistry.BuiltIn)
        {
            // Contains compares names exactly, case included, unlike the case-insensitive
            // Unavailable table.
            if (Packages.Contains(name))
            {
                registry.Register(name, library, manifest);
            }
        }
        return registry;
    }

    /// <summary>
    /// True when the snippet is a whole script already: after any leading
    /// comments it starts with an XML declaration, a `kscript` root or a
    /// `KScript.` element.
    /// </summary>
    public static bool IsWholeScript(string code)
    {
        string trimmed = code.TrimStart();
        // Any number of leading comments is skipped. One without "-->" makes the snippet not a
        // whole script.
        while (trimmed.StartsWith("<!--", StringComparison.Ordinal))
        {
            // Leading comments are skipped.
            int end = trimmed.IndexOf("-->", StringComparison.Ordinal);
            if (end < 0)
            {
                return false;
            }
            trimmed = trimmed.Substring(end + 3).TrimStart();
        }
        return trimmed.StartsWith("<?xml", StringComparison.Ordinal) || trimmed.StartsWith("<kscript", StringComparison.Ordinal) || trimmed.StartsWith("<KScript.", StringComparison.Ordinal);
    }

    /// <summary>
    /// The snippet as a script the interpreter can run: XML that isn't a whole
    /// script is wrapped in a `kscript` root.
    /// </summary>
    public static string AsScript(string code, string format)
    {
        code = code ?? string.Empty;
        if (format == "kscript" || IsWholeScript(code))
        {
            return code;
        }
        // The closing tag goes on its own line, whether or not the snippet ends with a line break.
        return "<kscript>" + code + "\n</kscript>";
    }

    /// <summary>
    /// Runs an example in a temporary folder of its own, with its output, steps,
    /// call depth and time capped, and returns what it printed.
    /// </summary>
    public static PlaygroundResult Run(string code, string format = "xml", string input = null, TimeSpan? timeout = null)
    {
        format = format == "kscript" ? "kscript" : "xml";
        PlaygroundResult result = new PlaygroundResult();
        // Null counts as empty. The size is checked before any folder is made; for 65536 the
        // message reads "over 64 KB".
        if ((code ?? string.Empty).Length > MaxCode)
        {
            result.Error = $"The example is too long to run here (over {MaxCode / 1024} KB).";
            result.ExitCode = 1;
            return result;
        }

        // A new GUID in "N" form gives each run its own folder, so runs at the same time don't
        // share files.
        string folder = Path.Combine(Path.GetTempPath(), "kscript-try-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string fileName = format == "kscript" ? "example.kscript" : "example.ks.xml";
        string path = Path.Combine(folder, fileName);
        // One writer takes both output and errors, so they share a single cap and keep their
        // order.
        LimitedWriter output = new LimitedWriter(MaxOutput);
        Stopwatch watch = Stopwatch.StartNew();
        TimeSpan limit = timeout ?? DefaultTimeout;
        using CancellationTokenSource timer = StartTimer(limit);
        KScriptHost host = null;
        try
        {
            host = new KScriptHost(output, output, new StringReader(input ?? string.Empty), interactive: false)
            {
                WorkingDirectory = folder,
                FileRoot = folder,
                FileRootName = "the example's folder",
                MemoryDatabase = true,
                HideEnvironment = true,
            };
            InterpreterOptions limits = new InterpreterOptions
            {
                MaxSteps = MaxSteps,
                MaxCallDepth = 300,
                Timeout = limit,
                Cancellation = timer.Token,
            };
            Interpreter interpreter = new Interpreter(host, CreateRegistry(), limits);
            result.ExitCode = interpreter.RunText(AsScript(code, format), path);
        }
        catch (KScriptException error)
        {
            // Script errors and timeouts both exit with 3. Any other exception still runs the
            // cleanup and then leaves this method.
            result.ExitCode = 3;
            // Replace the full path before the folder. The other way round,
            // "<folder>/example.ks.xml" would come out as "./example.ks.xml" instead of
            // "example.ks.xml". The folder with its separator goes before the bare folder for the
            // same reason.
            result.Error = Explain(error.ToString().Replace(path, fileName).Replace(folder + Path.DirectorySeparatorChar, string.Empty).Replace(folder, "."), format);
        }
        catch (OperationCanceledException)
        {
            result.ExitCode = 3;
            result.Error = $"Stopped: the example ran for longer than {limit.TotalSeconds:0} seconds.";
        }
        finally
        {
            watch.Stop();
            // host stays null when its constructor throws. Its AfterFile actions run before the
            // folder is deleted.
            foreach (Action cleanup in host?.AfterFile ?? new List<Action>())
            {
                cleanup();
            }
            try
            {
                // A folder that can't be deleted is left behind rather than losing the result.
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        result.Milliseconds = watch.ElapsedMilliseconds;
        // ANSI codes are removed after the cap, so they count toward MaxOutput. Output written
        // before an error or a timeout is still returned.
        result.Output = Ansi.Replace(output.ToString(), string.Empty);
        result.Truncated = output.Truncated;
        return result;
    }

    /// <summary>A refusal from a package the page does not offer gets a sentence about why it can't run here.</summary>
    private static string Explain(string error, string format)
    {
        foreach (KeyValuePair<string, string> package in Unavailable)
        {
            // The package name matches in any case, the phrases only as written. The first package
            // in the dictionary's order that matches wins.
            if (error.Contains(package.Key, StringComparison.OrdinalIgnoreCase) && (error.Contains("isn't installed") || error.Contains("no package") || error.Contains("Unknown package") || error.Contains("Import")))
            {
                return error + "\n\n" + package.Key + " " + package.Value + ", so it can't run in the docs. Save the example as a " + (format == "kscript" ? ".kscript" : ".ks.xml") + " file and run it with kscript.";
            }
        }
        return error;
    }

    /// <summary>
    /// The snippet written in the other notation, or null when it can't be:
    /// empty, over the size limit, or a parse that isn't clean. CodeParser.Parse
    /// takes what readers actually write: a block of calls, a single call, or a
    /// call with a block, without the `kscript` root a whole file has to carry.
    /// </summary>
    public static string Convert(string code, string to)
    {
        if (string.IsNullOrWhiteSpace(code) || code.Length > MaxCode)
        {
            return null;
        }
        if (to == "kscript")
        {
            // The XML is read the way the interpreter reads a script: every bare call between whitespace, the `<kscript>` root or not.
            MarkupDocument document = MarkupParser.Parse(AsScript(code, "xml"), DocumentKind.Script);
            if (document.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error))
            {
                return null;
            }
            string kscript = ScriptConverter.ToCode(document, null, (method, param) => LanguageCatalog.Default.IsNameList(method, param)).Text?.TrimEnd();
            return Fixer.OwnFields(kscript + "\n", "example.kscript");
        }
        MarkupDocument parsed = CodeParser.Parse(code);
        if (parsed.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error))
        {
            return null;
        }
        string xml = ScriptConverter.ToXml(parsed, null, (method, param) => LanguageCatalog.Default.IsNameList(method, param)).Text;
        return xml == null ? null : Unwrap(xml);
    }

    /// <summary>A whole script without its `kscript` wrapper, flush left.</summary>
    internal static string Unwrap(string xml)
    {
        string trimmed = xml.Trim();
        if (!trimmed.StartsWith("<kscript>", StringComparison.Ordinal) || !trimmed.EndsWith("</kscript>", StringComparison.Ordinal))
        {
            return trimmed + "\n";
        }
        // 9 is the length of "<kscript>" and 10 the length of "</kscript>".
        string[] lines = trimmed.Substring(9, trimmed.Length - 9 - 10).Trim('\r', '\n').Split('\n');
        // The steps keep the indentation the script was written with; only the
        // extra nesting the wrapper added is taken off.
        int indent = lines.Where(l => l.Trim().Length > 0).Select(l => l.Length - l.TrimStart(' ').Length).DefaultIfEmpty(0).Min();
        // A line shorter than the indent can only be whitespace here, so it is trimmed to nothing.
        return string.Join("\n", lines.Select(l => l.Length >= indent ? l.Substring(indent) : l.TrimStart())).TrimEnd() + "\n";
    }

    /// <summary>A writer that keeps at most a set number of characters and notes when it dropped any.</summary>
    internal sealed class LimitedWriter : TextWriter
    {
        private readonly int max;
        private readonly StringBuilder text = new StringBuilder();

        public LimitedWriter(int max)
        {
            this.max = max;
            // WriteLine then adds a bare "\n", matching the "\r\n" to "\n" change in
            // Write(string), so a line break counts as one character against the cap.
            NewLine = "\n";
        }

        /// <summary>True once some output did not fit.</summary>
        public bool Truncated { get; private set; }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            if (text.Length < max)
            {
                text.Append(value);
                return;
            }
            Truncated = true;
        }

        public override void Write(string value)
        {
            if (value == null)
            {
                return;
            }
            value = value.Replace("\r\n", "\n");
            // The room is measured after "\r\n" becomes "\n". The text never grows past max, so
            // room is never negative. With max 10, 8 kept and "abcd" written, "ab" is kept and
            // Truncated is set.
            int room = max - text.Length;
            if (value.Length <= room)
            {
                text.Append(value);
                return;
            }
            if (room > 0)
            {
                text.Append(value, 0, room);
            }
            Truncated = true;
        }

        public override string ToString()
        {
            return text.ToString();
        }
    }
}
