using System.Collections.Concurrent;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>The host environment: where text goes and where input comes from. Embedders replace this.
/// Input threads behind capture layers, so headless tests can provide matching stdin.</summary>
public class KScriptHost(TextWriter output, TextWriter? error = null, TextReader? input = null, bool interactive = false)
{
    /// <summary>Work queued with <c>after test</c>, run once the test has finished.</summary>
    public List<Action> AfterTest { get; } = [];

    /// <summary>Work queued with <c>after file</c>, run once an imported file is done.</summary>
    public List<Action> AfterFile { get; } = [];

    /// <summary>Command-line arguments, read through $_args.</summary>
    public IReadOnlyList<string> Arguments { get; set; } = [];
    public bool CanWriteFiles { get; set; } = true;
    /// <summary>What the file root is called in permission messages: "the web app", "the CLI
    /// downloads folder" and so on. Set together with FileRoot; defaults to "the allowed folder".</summary>
    public string FileRootName { get; set; } = "the allowed folder";
    /// <summary>The host's shared item store.</summary>
    public Dictionary<string, object> Items { get; } = [];

    private readonly List<TextWriter> captures = [];
    private readonly List<TextReader> inputs = [];

    /// <summary>A host over the console streams. Interactive when both ends are a real terminal.</summary>
    public static KScriptHost Console()
        => new(System.Console.Out, System.Console.Error, System.Console.In,
            !System.Console.IsInputRedirected && !System.Console.IsOutputRedirected);

    /// <summary>A host wiring output and error into one writer and input from text.</summary>
    public static KScriptHost ForText(StringWriter output, string? input = null)
        => new(output, output, new StringReader(input ?? string.Empty));

    /// <summary>
    /// Synchronized writers keep each write whole when several threads print.
    /// </summary>
    public TextWriter Out { get; } = TextWriter.Synchronized(output ?? TextWriter.Null);
    /// <summary>
    /// Errors fall back to the output writer, then to a writer that discards.
    /// </summary>
    public TextWriter Error { get; } = TextWriter.Synchronized(error ?? output ?? TextWriter.Null);
    public TextReader In { get; } = input ?? TextReader.Null;
    public bool IsInteractive { get; } = interactive;
    /// <summary>Whether CLI output may be coloured.</summary>
    public bool UseColour => Output.CliStyle.Allowed(IsInteractive);
    /// <summary>The script file under test (kscript test), for testing helpers.</summary>
    public string? TestFile { get; set; }
    /// <summary>Set while running a test body, so helpers can refuse setup they should do beforehand.</summary>
    public bool TestRunning { get; set; }
    /// <summary>A pinned wall clock for tests; <see cref="Now"/> reads through it.</summary>
    public DateTime? ClockOverride { get; set; }
    /// <summary>Environment variables a test supplied.</summary>
    public IReadOnlyDictionary<string, string>? EnvironmentOverrides { get; set; }
    /// <summary>The host's wall clock unless a test pinned one.</summary>
    public DateTime Now => ClockOverride ?? DateTime.Now;
    /// <summary>Whether $db names a shared in-memory database.</summary>
    public bool MemoryDatabase { get; set; }
    private string? workingDirectory;
    /// <summary>The folder relative paths resolve in and $_dir reports. Defaults to the host's
    /// current-directory state; embedders keep it on their own working folder instead.</summary>
    public string WorkingDirectory
    {
        // Read once and cached, so later changes to the current folder don't move it unless it is
        // set.
        get => workingDirectory ??= WorkingFolder.Current;
        set => workingDirectory = value;
    }
    private string? fileRoot;
    /// <summary>If set, file access is confined to this folder: paths must stay below it and may
    /// not cross a link. Hosts serving other people's scripts set it; the CLI leaves it unset.</summary>
    public string? FileRoot
    {
        get => fileRoot;
        // Stored as a full path so CheckPath can compare it by prefix with other full paths.
        set => fileRoot = value is null ? null : Path.GetFullPath(value);
    }
    /// <summary>When set, scripts read no environment variables.</summary>
    public bool HideEnvironment { get; set; }
    /// <summary>$-name reads go through here; none when the environment is hidden.</summary>
    public string? EnvironmentVariable(string name)
    {
        if (!HideEnvironment)
            return Environment.GetEnvironmentVariable(name);
        return null;
    }

    /// <summary>Resolves a relative path: against the confinement root when one is set, else the base folder.
    /// A leading ~ or ~/ names the user's home folder, so ~/.kscript/... works anywhere.</summary>
    public string ResolvePath(string path, string? baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new KScriptException("The path is empty.", "Argument");
        // ~ expands only without a confinement root; "~" alone is the home folder, and "~name" is
        // left as written.
        if (FileRoot is null && (path == "~" || path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal)))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Length > 2 ? path[2..] : string.Empty);
        // Inside a confinement root, a leading separator is how a script writes a path relative to the root.
        if (FileRoot is not null) path = path.TrimStart('/', '\\');
        // While configuration is evaluated, its own folder comes before the file root.
        var root = (EvaluatingConfig ? baseDirectory ?? FileRoot : FileRoot ?? baseDirectory) ?? WorkingDirectory;
        // A rooted second part would make Path.Combine drop the root, which is why leading
        // separators are trimmed first. GetFullPath collapses "..", so an escape shows up in the
        // prefix check.
        var full = Path.GetFullPath(Path.Combine(root, path));
        CheckPath(full, path);
        return full;
    }

    /// <summary>Refuses a resolved path that escapes the file root or follows a link out of it.</summary>
    public void CheckPath(string fullPath, string? written = null)
    {
        if (FileRoot is null) return;
        // The trailing separator stops /srv/root2 from passing as inside /srv/root.
        var root = FileRoot.EndsWith(Path.DirectorySeparatorChar) ? FileRoot : FileRoot + Path.DirectorySeparatorChar;
        // A permission error names what the script asked for, as written,
        // not where that request happened to land.
        var shown = written ?? fullPath;
        // The root itself is allowed; the comparison ignores case only on Windows.
        if (fullPath != FileRoot && !fullPath.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new KScriptException($"'{shown}' is outside {FileRootName}.", "Permission");
        // The prefix check alone can't see links, so a path that passes it is also checked with
        // links resolved.
        if (!RealPaths.IsInside(fullPath, FileRoot))
            throw new KScriptException($"'{shown}' is a link to somewhere outside {FileRootName}.", "Permission");
    }

    /// <summary>Refuses a change to files when writing is off.</summary>
    public void CheckWrite(string what)
    {
        if (!CanWriteFiles)
            throw new KScriptException($"{what} can't change files here: files are read-only.", "Permission");
    }

    /// <summary>The host's configuration options.</summary>
    public ConfigOptions? Config { get; set; }
    /// <summary>True while a configuration file is being evaluated.</summary>
    internal bool EvaluatingConfig { get; init; }
    /// <summary>The environment overlay configuration declares.</summary>
    internal IReadOnlyDictionary<string, string>? ConfigEnvironment { get; set; }

    private LogHub? logs;
    /// <summary>Where logging goes, opened on first use.</summary>
    public LogHub Logs
    {
        get
        {
            // Items serves as the lock, so two threads can't each create a LogHub.
            lock (Items)
                return logs ??= new(this);
        }
    }
    /// <summary>Called once a script run is over, so a log file waits for nothing at process exit.</summary>
    public void FlushLogs() => logs?.Flush();

    // Output and input are overridable members so embedders can redirect them.
    public virtual void WriteLine(string text)
    {
        // Only the innermost capture receives output; outer captures and Out get nothing while it
        // is open.
        var capture = CurrentCapture;
        if (capture is not null)
        {
            capture.WriteLine(text);
            return;
        }
        Out.WriteLine(text);
    }
    public virtual void Write(string text)
    {
        var capture = CurrentCapture;
        if (capture is not null)
        {
            capture.Write(text);
            return;
        }
        Out.Write(text);
    }
    public virtual string? ReadLine()
    {
        // Provided inputs share the captures lock; the most recently provided reader wins, and In
        // is used only when none is open.
        lock (captures)
        {
            if (inputs.Count > 0)
                return inputs[^1].ReadLine();
        }
        return In.ReadLine();
    }
    public virtual ConsoleKeyInfo ReadKey() => System.Console.ReadKey(true);
    public virtual void ClearScreen() => System.Console.Clear();
    /// <summary>Characters per line on the host's terminal.</summary>
    public virtual int TerminalWidth => System.Console.WindowWidth;
    private TextWriter? CurrentCapture { get { lock (captures) return captures.Count > 0 ? captures[^1] : null; } }
    /// <summary>Routes script output to a writer for the returned scope (nests inside other captures).</summary>
    public IDisposable CaptureOutput(TextWriter output)
    {
        lock (captures) captures.Add(output);
        // Disposing removes this writer wherever it sits, so scopes closed out of order still
        // unwind.
        return new Undo(() => { lock (captures) captures.Remove(output); });
    }
    /// <summary>Routes script input to a buffered reader for the returned scope and restores the previous reader.</summary>
    public IDisposable ProvideInput(TextReader input)
    {
        lock (captures) inputs.Add(input);
        return new Undo(() => { lock (captures) inputs.Remove(input); });
    }
    /// <summary>
    /// The action is cleared after running, so a second Dispose does nothing.
    /// </summary>
    private sealed class Undo(Action? action) : IDisposable { public void Dispose() { action?.Invoke(); action = null; } }
}
