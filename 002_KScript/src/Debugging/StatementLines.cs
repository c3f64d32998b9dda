/*
 * Two separate tools for debugging a script from a terminal. StatementLines parses a script file
 * and collects the one-based lines where a breakpoint can land. TerminalDebugger sits on a
 * DebugSession. Its constructor sends the first breakpoints through TryRead and the session, then
 * subscribes to Stopped. Each pause runs Paused, which prints where the script is and then reads
 * commands until Run asks the session to resume or end. The breakpoints map mirrors the full
 * per-file list last sent to the session, and lastCommand lets an empty line repeat the last
 * resume command.
 */
using System.Globalization;
using KScript.Runtime;
using KScript.Runtime.Debugging;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Debugging;

/// <summary>
/// The lines a breakpoint can land on: the start line of each element nested in another, save a few that
/// only attach to one and the members of type-like declarations. Function bodies are walked too.
/// </summary>
internal static class StatementLines
{
    /// <summary>
    /// Elements with these names never give a line. Elements whose parent is a type-like
    /// declaration are also dropped, by the check further down.
    /// </summary>
    private static readonly HashSet<string> NotStatements = new(StringComparer.Ordinal) { "import", "else", "fn", "catch", "type", "enum", "error", "extend", "model" };

    /// <returns>The lines, or <c>null</c> when the file can't be read.</returns>
    public static HashSet<int>? Of(string path)
    {
        string text;
        // Only these read failures turn into null. Any other exception reaches the caller.
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }

        var source = new SourceText(text);
        MarkupDocument document = MarkupParser.Parse(source, DocumentKind.Script, path);
        var lines = new HashSet<int>();

        // Covers every element of the document plus every element under each function block. An
        // element found both ways only counts once, since the set ignores a line it already holds.
        foreach (MarkupElement element in document.DescendantElements().Concat(document.FunctionBlocks.Values.SelectMany(Inside)))
        {
            // Elements without a parent are skipped, so only elements nested inside another can
            // give a line.
            if (element.Parent is not null && !NotStatements.Contains(element.Name) &&
                element.Parent.Name is not ("type" or "enum" or "error" or "extend" or "model")
            )
            {
                // The +1 turns the position's line into the one-based numbering that breakpoints
                // use, from 1 up.
                lines.Add(source.GetPosition(element.Span.Start).Line + 1);
            }
        }

        return lines;
    }

    /// <summary>
    /// Depth-first: each child comes before its own descendants, and children that aren't elements
    /// are passed over.
    /// </summary>
    private static IEnumerable<MarkupElement> Inside(MarkupElement block)
    {
        foreach (MarkupElement child in block.Children.OfType<MarkupElement>())
        {
            yield return child;
            foreach (MarkupElement nested in Inside(child)) yield return nested;
        }
    }
}

/// <summary>
/// A command line to drive a script by hand: run until one of your breakpoints, see what every variable
/// holds there, work out an expression in the frame, and step.
///
/// <para>Commands are read from the given input, line by line.</para>
/// </summary>
public sealed class TerminalDebugger
{
    private readonly DebugSession session;
    private readonly TextReader input;
    private readonly TextWriter output;
    private readonly string script;
    private readonly bool colour;
    /// <summary>
    /// Keyed by full path. SetBreakpoints is always handed a file's whole list, so each set here
    /// matches what the session holds for that file, landed lines included.
    /// </summary>
    private readonly Dictionary<string, SortedSet<int>> breakpoints = new(StringComparer.Ordinal);
    /// <summary>
    /// Only Go updates this. Enter therefore repeats the last n, s, o or c, and never a print or
    /// list, and a fresh prompt with no history steps over.
    /// </summary>
    private string lastCommand = "next";

    /// <param name="script">The path asked for on the command line, for telling a breakpoint's file from the running one.</param>
    public TerminalDebugger(DebugSession session, string script, IEnumerable<string> breaks,
        TextReader input, TextWriter output, bool colour = false)
    {
        this.session = session;
        // A full path, so it compares with the full paths TryRead produces when describing where a
        // breakpoint landed.
        this.script = Path.GetFullPath(script);
        this.input = input;
        this.output = output;
        this.colour = colour;

        foreach (string place in breaks ?? Enumerable.Empty<string>())
        {
            // A bad place from the command line fails construction instead of being reported at
            // the prompt.
            if (!TryAddBreakpoint(place, out string? problem)) throw new KScriptException(problem!, "Argument");
        }

        // With no breakpoints the script would run to its end unseen, so the session pauses before
        // the first line instead.
        if (breakpoints.Count == 0) session.StopOnEntry();

        session.Stopped += Paused;
        session.Logged += message => output.WriteLine(message);
    }

    private void Paused(StopReason reason, string? text)
    {
        // Flushes first so anything already written comes out before the pause banner.
        output.Flush();
        if (session.Frames.FirstOrDefault() is not { } frame) return;

        string? why = reason switch
        {
            StopReason.Entry => "before the first line",
            StopReason.Breakpoint => "at a breakpoint",
            StopReason.Exception => "on an error",
            StopReason.Pause => "where it had got to",
            _ => null,
        };

        output.WriteLine();
        output.WriteLine(Style("1;36", "Paused " + (why is not null ? why + " " : string.Empty) + "in " + Where(frame)));
        if (reason == StopReason.Exception && text is not null)
        {
            output.WriteLine(Style("31", "  " + text));
        }

        List(frame);
        if (reason == StopReason.Entry)
        {
            output.WriteLine(Style("2", "  Type h for the commands, n to run a line."));
        }

        string? line;
        // Keeps prompting until Run returns true. At end of input the script continues to its end
        // instead of waiting for a command that can't come.
        do
        {
            output.Write(Style("1", "debug> "));
            output.Flush();
            line = input.ReadLine();
            if (line is null)
            {
                session.Resume(ResumeMode.Continue);
                return;
            }
        }
        while (!Run(line.Trim(), frame));
    }

    /// <returns>Whether the script runs on.</returns>
    private bool Run(string line, DebugFrame frame)
    {
        // Enter repeats the whole last resume line. After "s", an empty line steps in again.
        if (line.Length == 0) line = lastCommand;

        // The command is the text before the first space, in lower case, and the argument is the
        // trimmed rest. For example, "P  $a + 1" gives "p" and "$a + 1".
        int space = line.IndexOf(' ');
        string command = (space < 0 ? line : line[..space]).ToLowerInvariant();
        string argument = space < 0 ? string.Empty : line[(space + 1)..].Trim();

        switch (command)
        {
            case "next" or "n":
                return Go(ResumeMode.StepOver, line);
            case "step" or "s":
                return Go(ResumeMode.StepIn, line);
            case "out" or "o":
                return Go(ResumeMode.StepOut, line);
            case "continue" or "c":
                return Go(ResumeMode.Continue, line);
            case "quit" or "q":
                // Returning true ends the prompt loop so Paused returns after the session is
                // ended.
                session.End();
                return true;
            case "print" or "p":
                Print(frame, argument);
                return false;
            case "vars" or "v":
                Variables(frame);
                return false;
            case "where" or "w":
                // The arrow marks the frame this prompt was opened for.
                foreach (DebugFrame each in session.Frames)
                {
                    output.WriteLine((ReferenceEquals(each, frame) ? "→ " : "  ") + Where(each));
                }

                return false;
            case "list" or "l":
                List(frame);
                return false;
            case "break" or "b":
                if (argument.Length == 0)
                {
                    ListBreakpoints();
                }
                else if (TryAddBreakpoint(argument, out string? at, out string? problem))
                {
                    output.WriteLine("Breakpoint at " + at + ".");
                }
                else
                {
                    output.WriteLine(problem);
                }

                return false;
            case "delete" or "d":
                // The message echoes what was typed, not a landed line.
                output.WriteLine(RemoveBreakpoint(argument)
                    ? "Removed the breakpoint at " + Describe(argument) + "."
                    : "There is no breakpoint at " + argument + ". b lists them.");
                return false;
            case "help" or "?" or "h":
                // Pads every name to the longest one plus two spaces, so the descriptions line up.
                int width = Commands.Max(c => c.Name.Length);
                foreach ((string name, string does) in Commands)
                {
                    output.WriteLine("  " + name.PadRight(width + 2) + does);
                }

                return false;
            default:
                output.WriteLine("There is no command '" + command + "'. Type h for the commands.");
                return false;
        }
    }

    private bool Go(ResumeMode mode, string line)
    {
        lastCommand = line;
        session.Resume(mode);
        return true;
    }

    private void Print(DebugFrame frame, string expression)
    {
        if (expression.Length == 0)
        {
            output.WriteLine("What should it print? For example: p $total");
            return;
        }

        try
        {
            // Errors from the script show in red. A ControlSignal, from return, break or continue
            // in the expression, gets its own message instead of unwinding the debugger.
            object? value = session.Evaluate(frame, expression);
            output.WriteLine(DebugVariables.Preview(value) + Style("2", "  " + DebugVariables.TypeName(value)));
        }
        catch (KScriptException ex)
        {
            output.WriteLine(Style("31", ex.Message));
        }
        catch (ControlSignal)
        {
            output.WriteLine(Style("31", "That can't run here: return, break and continue only work in the script."));
        }
    }

    private void Variables(DebugFrame frame)
    {
        bool any = false;
        // Built-ins are left out, and groups with no rows are skipped without a heading.
        foreach ((string name, int reference) in session.Variables.ScopesOf(frame))
        {
            if (name == "Built-in") continue;

            IReadOnlyList<DebugVariable> rows = session.Variables.Get(reference);
            if (rows.Count == 0) continue;

            any = true;
            output.WriteLine(Style("1", name));
            int width = rows.Max(r => r.Name.Length);
            foreach (DebugVariable row in rows)
            {
                output.WriteLine("  " + row.Name.PadRight(width) + " = " + row.Value + Style("2", "  " + row.Type));
            }
        }

        if (!any) output.WriteLine("No variables yet.");
    }

    private void List(DebugFrame frame)
    {
        string[] lines = frame.Module.Source.Text.Split('\n');
        int current = frame.Line;
        int first = Math.Max(1, current - 2);
        int last = Math.Min(lines.Length, current + 2);
        int width = last.ToString(CultureInfo.InvariantCulture).Length;
        SortedSet<int>? marked = frame.Module.Path is not null && breakpoints.TryGetValue(frame.Module.Path, out var set) ? set : null;

        for (int number = first; number <= last; number++)
        {
            string mark = number == current ? "→" : marked is not null && marked.Contains(number) ? "●" : " ";
            string text = lines[number - 1].TrimEnd('\r');
            string row = $"{mark} {number.ToString(CultureInfo.InvariantCulture).PadLeft(width)} │ {text}";
            output.WriteLine(number == current ? Style("1", row) : Style("2", row));
        }
    }

    private void ListBreakpoints()
    {
        // Deleting every line leaves empty sets in the map, so emptiness is checked per set rather
        // than by map count.
        if (breakpoints.Values.All(s => s.Count == 0))
        {
            output.WriteLine("No breakpoints. b 12 adds one at line 12.");
            return;
        }

        foreach ((string file, SortedSet<int> lines) in breakpoints)
        {
            foreach (int line in lines)
            {
                output.WriteLine($"  {Path.GetFileName(file)}:{line}");
            }
        }
    }

    private bool TryAddBreakpoint(string place, out string? problem) =>
        TryAddBreakpoint(place, out _, out problem);

    private bool TryAddBreakpoint(string place, out string? at, out string? problem)
    {
        at = null;
        if (!TryRead(place, out string file, out int line, out problem)) return false;

        SortedSet<int> lines = breakpoints.TryGetValue(file, out var known) ? known : new SortedSet<int>();
        // The new line is put last, so placed[^1] is its result. The session may move it: asking
        // for 12 can land on a later statement, and the set then records the landed line.
        IReadOnlyList<LineBreakpoint> placed = session.SetBreakpoints(file,
            lines.Where(l => l != line).Append(line).Select(l => new LineBreakpoint(l, null, null, null)));

        int landed = placed[^1].Line;
        // A line of 0 or less means nowhere to land. The earlier list is sent again so the session
        // keeps what it had.
        if (landed <= 0)
        {
            session.SetBreakpoints(file, lines.Select(l => new LineBreakpoint(l, null, null, null)));
            problem = $"No statement starts on or after line {line} of {Path.GetFileName(file)}.";
            return false;
        }

        lines.Add(landed);
        breakpoints[file] = lines;
        // Lines in the running script are shown bare; other files get their file name.
        at = file == script ? $"line {landed}" : $"{Path.GetFileName(file)}:{landed}";
        return true;
    }

    private bool RemoveBreakpoint(string place)
    {
        // Only a stored line matches. If "b 12" landed on 14, then "d 12" finds nothing and "d 14"
        // removes it.
        if (!TryRead(place, out string file, out int line, out _) ||
            !breakpoints.TryGetValue(file, out var lines) || !lines.Remove(line))
        {
            return false;
        }

        session.SetBreakpoints(file, lines.Select(l => new LineBreakpoint(l, null, null, null)));
        return true;
    }

    private bool TryRead(string place, out string file, out int line, out string? problem)
    {
        file = script;
        line = 0;
        problem = null;

        string text = place.Trim();
        // Splits at the last colon, so a path that itself holds a colon keeps it. A colon at
        // position 0 is treated as part of the line text, which then fails to parse.
        int colon = text.LastIndexOf(':');
        if (colon > 0)
        {
            file = Path.GetFullPath(text[..colon]);
            text = text[(colon + 1)..];
        }

        // NumberStyles.None rejects signs, spaces and separators, and the check rejects 0, so only
        // 1 and up pass.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out line) || line < 1)
        {
            problem = "'" + place + "' isn't a line. Write a line number, such as 12, or file:line, such as lib/cart.kscript:4.";
            return false;
        }

        if (!File.Exists(file))
        {
            problem = "There is no script at " + Path.GetRelativePath(WorkingFolder.Current, file) + ".";
            return false;
        }

        return true;
    }

    private string Describe(string place) =>
        place.Contains(':') ? place.Trim() : "line " + place.Trim();

    /// <summary>
    /// The outermost frame, depth 0, shows just file:line. Deeper frames are prefixed with their
    /// function name.
    /// </summary>
    private static string Where(DebugFrame frame) =>
        (frame.Depth == 0 ? string.Empty : frame.Name + "(), ") +
        $"{(frame.Module.Path is not null ? Path.GetFileName(frame.Module.Path) : frame.Module.DisplayName)}:{frame.Line}";

    /// <summary>
    /// Wraps text in an ANSI SGR code and resets with 0 afterwards, but only when colour was asked
    /// for.
    /// </summary>
    private string Style(string code, string text) =>
        colour ? $"\u001b[{code}m{text}\u001b[0m" : text;

    /// <summary>Every command the prompt knows, for the help listing.</summary>
    public static readonly IReadOnlyList<(string Name, string Does)> Commands =
    [
        ("n, next (or Enter)", "Run this line and pause on the next one. A function it calls runs whole."),
        ("s, step", "Step into the function this line calls, or to the next line."),
        ("o, out", "Run to the end of this function and pause on the line after the call."),
        ("c, continue", "Run until the next breakpoint, or the end."),
        ("p, print <expression>", "Print a variable or work out an expression here: p $total, p $items->count()."),
        ("v, vars", "List the variables this line sees: locals, then the script's globals."),
        ("w, where", "Show the call stack: each function the script is inside."),
        ("l, list", "Show the lines around this one again."),
        ("b, break <line>", "Add a breakpoint at a line of this script, or file:line. On its own, list them."),
        ("d, delete <line>", "Remove a breakpoint."),
        ("q, quit", "Stop the script here."),
        ("h, help", "Show these commands."),
    ];
}
