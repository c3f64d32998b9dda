using System.Runtime.CompilerServices;
using KScript.Runtime;
using KScript.Runtime.Debugging;
using KScript.Syntax.Markup;

namespace KScript.Debugging;

/// <summary>A breakpoint requested for a line, refined to the nearest line that holds code.</summary>
public sealed record LineBreakpoint(int Line, string? Condition = null, string? LogMessage = null,
    string? HitCondition = null)
{
    /// <summary>How often the breakpoint was reached while running this session.</summary>
    internal int Hits { get; set; }
}

/// <summary>
///     One debug session: breakpoints, stepping, and the values shown at a stop.
///     The interpreter runs on its own thread; every statement it runs is offered to
///     <see cref="Statement" /> here, and at a stop execution blocks until
///     <see cref="Resume" /> or <see cref="End" /> is called from another thread.
/// </summary>
public sealed class DebugSession : ScriptDebugger
{
    /// <summary>
    /// Breakpoint paths compare without case where file systems usually ignore it.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly object gate = new();
    private readonly Dictionary<string, Dictionary<int, LineBreakpoint>> breakpoints =
        new(PathComparer);
    /// <summary>
    /// Weak keys, so a finished frame's entry goes with it.
    /// </summary>
    private readonly ConditionalWeakTable<DebugFrame, MarkupElement> lineStarts = new();
    [ThreadStatic]
    private static bool evaluating;
    private ResumeMode mode;
    private int stepDepth;
    private bool pauseRequested;
    private bool stopOnEntry;
    private bool paused;
    private bool ended;
    // Bumped under the lock on every Resume, together with stepDepth.
    private long resumes;

    /// <summary>Whether an error thrown by the script stops the program.</summary>
    public bool StopOnErrors { get; set; } = true;

    /// <summary>The interpreter being debugged, once it runs.</summary>
    public Interpreter? Interpreter { get; private set; }

    /// <summary>The frames of the paused stop.</summary>
    public IReadOnlyList<DebugFrame> Frames { get; private set; } = Array.Empty<DebugFrame>();

    /// <summary>Containers the paused stop handed out references to.</summary>
    public DebugVariables Variables { get; } = new();

    /// <summary>The exception the paused stop was taken for, if any.</summary>
    public KScriptException? PausedOn { get; private set; }

    /// <summary>Raised on the interpreter's thread when the program stops.</summary>
    public event Action<StopReason, string?>? Stopped;

    /// <summary>A message a breakpoint wants written to the debug console.</summary>
    public event Action<string>? Logged;

    /// <summary>Stops at the first statement of the program.</summary>
    public void StopOnEntry()
    {
        lock (gate)
            stopOnEntry = true;
    }

    /// <summary>
    ///     Sets the breakpoints of one file, returning where each actually landed — a line
    ///     with no code is moved to the next one that has some.
    /// </summary>
    public IReadOnlyList<LineBreakpoint> SetBreakpoints(string path, IEnumerable<LineBreakpoint> lines)
    {
        var statementLines = StatementLines.Of(path);
        var verified = new List<LineBreakpoint>();
        var resolved = new Dictionary<int, LineBreakpoint>();
        foreach (var wanted in lines)
        {
            // Snaps to the lowest statement line at or after the request, or -1 if none follows.
            // With statements on 3, 7 and 9, a request for 5 lands on 7 and one for 10 gets -1.
            // With no line data the request is kept as given.
            var line = statementLines is null
                ? wanted.Line
                : (statementLines.Where(l => l >= wanted.Line).DefaultIfEmpty(-1).Min());
            var breakpoint = wanted with { Line = line };
            verified.Add(breakpoint);
            // Lines that did not resolve are still reported back but never armed. Two requests
            // landing on the same line keep only the later one.
            if (line > 0)
                resolved[line] = breakpoint;
        }

        // Replaces the file's whole set, so hit counts start again from the new records.
        lock (gate)
            breakpoints[Path.GetFullPath(path)] = resolved;
        return verified;
    }

    /// <summary>Continues the paused program.</summary>
    public void Resume(ResumeMode how)
    {
        lock (gate)
        {
            if (!paused)
                return;
            mode = how;
            // Depth at the stop. Paused at depth 3, step over stops at depth 3 or less, and step
            // out needs depth 2.
            stepDepth = Frames.Count;
            paused = false;
            resumes++;
            // References handed out at the stop stop resolving once the program runs on.
            Frames = Array.Empty<DebugFrame>();
            Variables.Clear();
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>Stops the program at the next statement it runs — this is how a running program is paused.</summary>
    public void Pause()
    {
        lock (gate)
            pauseRequested = true;
    }

    /// <summary>Abandons the program: the statement it is waiting at fails, as if it had been cancelled.</summary>
    public void End()
    {
        lock (gate)
        {
            ended = true;
            paused = false;
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>Whether the program has returned or been abandoned.</summary>
    public bool HasEnded { get { lock (gate) return ended; } }

    /// <inheritdoc />
    public override void Statement(Interpreter interpreter, DebugStack stack)
    {
        // Statements run by a debugger evaluation on this thread never stop or check breakpoints.
        if (evaluating)
            return;
        Interpreter = interpreter;
        var frame = stack.Top;
        // A line's statements are one step: a statement nested in the one that began its
        // line, on that same line, does not stop again.
        if (lineStarts.TryGetValue(frame, out var lineStart) && SameStep(lineStart, frame))
            return;
        lineStarts.AddOrUpdate(frame, frame.Statement);
        StopReason? why;
        lock (gate)
        {
            if (ended)
                throw new OperationCanceledException("The debugger stopped the script.");
            var depth = stack.Count;
            why = stopOnEntry ? StopReason.Entry
                : pauseRequested ? StopReason.Pause
                : mode == ResumeMode.StepIn ? (StopReason?)StopReason.Step
                : mode == ResumeMode.StepOver && depth <= stepDepth ? StopReason.Step
                : mode == ResumeMode.StepOut && depth < stepDepth ? StopReason.Step
                : null;
        }
        // Breakpoints are only checked when nothing else stops here. Stepping onto a breakpoint
        // line neither counts a hit nor writes its log message.
        if (why is null && Hit(interpreter, frame))
            why = StopReason.Breakpoint;
        if (why is not null)
            Stop(stack, why.Value, null, null);
    }

    /// <inheritdoc />
    public override void Thrown(Interpreter interpreter, DebugStack stack, KScriptException error)
    {
        if (evaluating || !StopOnErrors || error.Type == "Cancelled")
            return;
        Interpreter = interpreter;
        Stop(stack, StopReason.Exception, error.Message, error);
    }

    private static bool SameStep(MarkupElement lineStart, DebugFrame frame)
    {
        // Reaching the line's first statement again, as in a one-line loop, is a new step.
        if (ReferenceEquals(lineStart, frame.Statement))
            return false;
        // .Start, not .End: a statement can end exactly where the next one begins.
        if (frame.Module.PositionOf(lineStart.Span.Start).Item1 != frame.Line)
            return false;
        // Only statements nested inside the line's first one are folded into it. A sibling on the
        // same line still stops.
        for (MarkupNode? up = frame.Statement.Parent; up is not null; up = up.Parent)
            if (ReferenceEquals(up, lineStart))
                return true;
        return false;
    }

    private bool Hit(Interpreter interpreter, DebugFrame frame)
    {
        var path = frame.Module.Path;
        if (path is null)
            return false;
        LineBreakpoint breakpoint;
        // The lock covers only the lookup. The condition runs script code outside it.
        lock (gate)
            if (!breakpoints.TryGetValue(path, out var lines)
                || !lines.TryGetValue(frame.Line, out breakpoint!))
                return false;
        // A condition that fails to evaluate counts as true, so the program stops rather than
        // skipping.
        if (breakpoint.Condition is { Length: > 0 } condition
            && !Values.Truthy(Quietly<object?>(() => DebugVariables.Evaluate(interpreter, frame, condition), true)))
            return false;
        // Only visits that pass the condition are counted. The count rises even when the hit
        // condition then rejects it, so "% 4" admits visits 4, 8, 12.
        breakpoint.Hits++;
        if (breakpoint.HitCondition is { Length: > 0 } hitCondition
            && !HitCountReached(hitCondition, breakpoint.Hits))
            return false;
        var message = breakpoint.LogMessage;
        if (message is not null)
        {
            // A log point never stops. If filling in fails, the raw message is logged.
            Logged?.Invoke(Quietly<string>(() => DebugVariables.FillIn(interpreter, frame, message), message));
            return false;
        }
        return true;
    }

    /// <summary>Evaluates a watch or debug-console expression inside a paused frame.</summary>
    public object? Evaluate(DebugFrame frame, string expression)
    {
        // Restoring the outer value keeps nested evaluations from clearing the flag early.
        var outer = evaluating;
        evaluating = true;
        try { return DebugVariables.Evaluate(Interpreter!, frame, expression); }
        finally { evaluating = outer; }
    }

    /// <summary>
    ///     Whether a breakpoint's hit condition admits the Nth visit: <c>10</c> (from the
    ///     tenth on), or a relation such as <c>= 10</c>, <c>&gt;= 5</c>, <c>&gt; 3</c>,
    ///     <c>% 4</c>.
    /// </summary>
    internal static bool HitCountReached(string condition, int hits)
    {
        var text = condition.Trim();
        // The order matters: ">=" must be tried before ">" and "==" before "=". Otherwise ">= 5"
        // would match ">" and "= 5" would fail to parse. With no operator, ">=" applies.
        var op = new[] { ">=", "==", ">", "%", "=" }.FirstOrDefault(o => text.StartsWith(o, StringComparison.Ordinal)) ?? ">=";
        // A count that does not parse admits every visit.
        if (!int.TryParse(text.StartsWith(op, StringComparison.Ordinal) ? text[op.Length..].Trim() : text, out var count))
            return true;
        return op switch
        {
            ">" => hits > count,
            "==" or "=" => hits == count,
            "%" => count > 0 && hits % count == 0,
            _ => hits >= count,
        };
    }

    private static T Quietly<T>(Func<T> work, T fallback)
    {
        // Script errors and control signals become the fallback. Any other exception escapes.
        evaluating = true;
        try { return work(); }
        catch (Exception e) when (e is KScriptException or ControlSignal) { return fallback; }
        finally { evaluating = false; }
    }

    private void Stop(DebugStack stack, StopReason reason, string? text, KScriptException? error)
    {
        lock (gate)
        {
            if (ended)
                return;
            PausedOn = error;
            stopOnEntry = false;
            pauseRequested = false;
            paused = true;
            Frames = stack.Frames;
        }
        // Raised outside the lock. A Resume made from a handler clears paused, so the wait below
        // returns at once.
        Stopped?.Invoke(reason, text);
        lock (gate)
        {
            // The resume count identifies this wait: each Resume increments it under the
            // lock, so a resume is seen even if the program is paused again before this
            // thread wakes.
            var observed = resumes;
            while (paused && !ended && resumes == observed)
                Monitor.Wait(gate);
            // Abandoning makes the waiting statement fail with a cancellation.
            if (ended)
                throw new OperationCanceledException("The debugger stopped the script.");
        }
    }
}
