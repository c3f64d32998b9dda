using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace KScript.Output;

/// <summary>
/// How a cell is placed inside its column: left, right or centered.
/// </summary>
public enum CliAlign { Left, Right, Center }

/// <summary>
/// The one output boundary of the command surface: every label, table, heading and status
/// line a CLI command draws goes through this class, so they all look the same.
///
/// Colour lives in one place (<see cref="CliStyle"/>): a terminal gets the palette, a pipe or a
/// redirected file gets plain text. A new command uses <see cref="Line"/>, <see cref="Table"/> and
/// the status helpers, and a new "kind of message" gets one method here rather than a hand-made
/// <c>Console.Write</c>.
/// </summary>
public sealed class CliOutput
{
    /// <summary>
    /// ESC[2J clears the visible screen, ESC[3J clears the scrollback and ESC[H puts the cursor
    /// back at the top left.
    /// </summary>
    public const string ClearScreenCode = "\u001B[2J\u001B[3J\u001B[H";

    // One palette, used everywhere:
    //   info  -> white on blue      ok    -> white on green
    //   warn  -> black on yellow    error -> white on red
    public const string InfoCode = "1;97;44";
    public const string DoneCode = "1;97;42";
    public const string WarnCode = "1;30;43";
    public const string ErrorCode = "1;97;41";


    /// <summary>
    /// A null writer becomes TextWriter.Null, so every method can write without a null check.
    /// </summary>
    public CliOutput(TextWriter writer, bool? colour = null, int? width = null)
    {
        Writer = writer ?? TextWriter.Null;
        // Colour is probed on the writer after the null fallback; an explicit colour value skips
        // the probe entirely.
        Style = new CliStyle(colour ?? CliStyle.Supports(Writer));
        // The width is never under 40, even when passed in: a COLUMNS of 30 still lays out to 40.
        Width = Math.Max(40, width ?? DetectWidth(Style.Enabled));
    }


    /// <summary>
    /// The width long text is laid out to: <c>$COLUMNS</c> first (the shell sets it, and a test can),
    /// then, on a terminal, the console's own window width, then 80.
    /// </summary>
    static int DetectWidth(bool terminal)
    {
        // A missing, non-numeric or zero COLUMNS falls through to the next source.
        if (int.TryParse(Environment.GetEnvironmentVariable("COLUMNS"), out var columns) && columns > 0) return columns;
        // Reading the window width can throw when no console is attached, so those failures drop
        // through to 80.
        if (terminal)
            try { if (Console.WindowWidth > 0) return Console.WindowWidth; }
            catch (IOException) { }
            catch (PlatformNotSupportedException) { }
        return 80;
    }


    public TextWriter Writer { get; }

    public CliStyle Style { get; }

    /// <summary>The width text is wrapped and columns sized to.</summary>
    public int Width { get; }

    /// <summary>True when the screen can be wrapped and refit: a terminal, not a pipe.</summary>
    public bool Wraps => Style.Enabled;

    /// <summary>True when the screen can be cleared and redrawn: a terminal, not a pipe.</summary>
    public bool Redraws => Style.Enabled;

    /// <summary>Clears the terminal and scrollback; a no-op when redirected.</summary>
    public bool ClearScreen()
    {
        // Returns false so the caller knows nothing was cleared and can go on without a redraw.
        if (!Redraws) return false;

        Writer.Write(ClearScreenCode);
        return true;
    }


    /// <summary>A plain line.</summary>
    public void Line(string text = "")
    {
        Writer.WriteLine(text ?? string.Empty);
    }

    public void NewLine()
    {
        Writer.WriteLine();
    }


    /// <summary>A bold yellow heading, with no marker: the command name, or the block a list sits under.</summary>
    public void Heading(string text)
    {
        Line(Style.Apply(text, "1;33"));
    }

    /// <summary>Secondary text (a note, a hint, a path): dim grey, so the reader's eye goes to what was asked for.</summary>
    public void Comment(string text)
    {
        Line(Style.Gray(text));
    }

    // The coloured badges: one per kind of message, the console's palette, nothing else.

    public void Info(string message) => Label("INFO", InfoCode, message);

    public void Success(string message) => Label("DONE", DoneCode, message);

    public void Warn(string message) => Label("WARN", WarnCode, message);

    /// <summary>An error under its badge; <paramref name="blankLine"/> sets it off from what follows with a blank line.</summary>
    public void Error(string message, bool format = true, bool blankLine = false)
    {
        Label("ERROR", ErrorCode, message, format);
        if (blankLine) NewLine();
    }

    /// <summary>
    /// One message under a coloured badge: the badge in its own colour, the text after it, and a
    /// wrapped second line lined up under the text rather than the badge. Caller-supplied colour
    /// codes pass through untouched (a caller styling its own words still gets them), and
    /// <c>[value]</c> spans are picked out in bold: pass <paramref name="format"/> false for a
    /// message that has no placeholders and must keep its own brackets.
    /// </summary>
    public void Label(string name, string code, string message, bool format = true)
    {
        // The visible badge is two spaces, a space, the name, a space and a trailing space, which
        // is name.Length + 5 columns; the indent matches it, so "INFO" gives 9 columns.
        var badge = "  " + Style.Apply(" " + name + " ", code) + " ";
        var indent = new string(' ', name.Length + 5);
        var lines = (message ?? string.Empty).Replace("\r\n", "\n").Split('\n');

        var output = new StringBuilder();
        for (var index = 0; index < lines.Length; index++)
        {
            // A blank line after the first is kept as a bare line with no indent; an empty first
            // line still gets the badge.
            if (index > 0 && lines[index].Length == 0)
            {
                output.Append('\n');
                continue;
            }

            // With format off the line is neither wrapped nor highlighted, so brackets and spacing
            // stay exactly as passed.
            var pieces = format ? Wrap(lines[index], Width - indent.Length) : new[] { lines[index] };
            foreach (var piece in pieces)
                output.Append(output.Length == 0 ? badge : indent).Append(format ? Highlight(piece) : piece).Append('\n');
        }

        // The text is built with \n and turned into the writer's newline once, then flushed so the
        // message shows at once if the writer buffers.
        Writer.Write(output.ToString().Replace("\n", Writer.NewLine));
        Writer.Flush();
    }

    /// <summary>
    /// Writes each span between square brackets (<c>[value]</c>, <c>[test]</c> or <c>[test:work]</c>)
    /// in bold, brackets included; plain text when colour is off.
    /// </summary>
    string Highlight(string text)
    {
        if (!Style.Enabled || text.IndexOf('[') < 0) return text;
        // The span must not start with whitespace or a bracket and must hold no brackets, so "[
        // x]", "[]" and nested brackets stay plain.
        return Regex.Replace(text, @"\[([^\[\]\s][^\[\]]*)\]", match => Style.Bold(match.Value));
    }

    /// <summary>One detail row: two spaces an indent, the left text, a run of dots, the right text last.</summary>
    public void TwoColumn(string left, string right = null)
    {
        right ??= string.Empty;
        // At least two dots are drawn even when the texts overflow, so a long row can run past
        // Width. With Width 80, left 10 and right 5 it is 80-4-10-5-1 = 60 dots.
        var dots = Width - 4 - CliStyle.VisibleLength(left) - CliStyle.VisibleLength(right) - (right.Length > 0 ? 1 : 0);
        Line($"  {left} {Style.Gray(new string('.', Math.Max(2, dots)))}{(right.Length > 0 ? " " + right : string.Empty)}");
    }

    /// <summary>
    /// A task with a result: two spaces an indent, the description, dots, a gray time and a coloured
    /// <c>DONE</c>/<c>FAIL</c> that line up at the right edge. The verdict is the bool result; the elapsed time
    /// is formatted here (<c>XXXms</c> under a second, else <c>0.0s</c>). A terminal gets it live, with the name
    /// drawn before the work and the line finished when it returns; a pipe or file gets one line.
    /// </summary>
    public bool Task(string description, System.Func<bool> work)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        if (Style.Enabled) Writer.Write("  " + description + " ");
        bool ok = false;
        // ok is set only if work returns, so a throwing task is reported FAIL in finally and the
        // exception still propagates.
        try { return ok = work(); }
        finally { FinishTask(description, ok, clock.Elapsed, Style.Enabled); }
    }

    /// <summary>
    /// The same one row for a task finished elsewhere: just the description, dots, the time and the
    /// verdict, laid out as a live <see cref="Task"/> lays its own.
    /// </summary>
    public void TaskLine(string description, bool ok, System.TimeSpan elapsed) => FinishTask(description, ok, elapsed, false);

    void FinishTask(string description, bool ok, System.TimeSpan elapsed, bool started)
    {
        // Under a second it shows whole milliseconds, floored at 0, so 350.9 ms gives "350ms";
        // from a second up it shows one decimal, so 1530 ms gives "1.5s".
        var time = elapsed.TotalMilliseconds < 1000d ? $"{System.Math.Max(0, (int)elapsed.TotalMilliseconds)}ms" : $"{elapsed.TotalSeconds:0.0}s";
        var verdict = ok ? Style.Apply("DONE", "1;32") : Style.Apply("FAIL", "1;31");
        // With Width 80, a 20-column description and "350ms" this is 80-6-20-5-4 = 45 dots.
        var width = Width - 6 - CliStyle.VisibleLength(description) - time.Length - 4; // indent, " time ", verdict
        var line = $"{Style.Gray(new string('.', System.Math.Max(2, width)))} {Style.Gray(time)} {verdict}";
        // A live task already printed its indent and description, so only the dots, time and
        // verdict are added to that line.
        if (started) Writer.WriteLine(line); else Line("  " + description + " " + line);
    }

    /// <summary>
    /// A list of things under a block, each after a gray <c>⇂</c> marker.
    /// </summary>
    public void Bullets(IEnumerable<string> items)
    {
        foreach (var item in items)
            Line("  " + Style.Gray("⇂") + " " + item);
    }

    /// <summary>
    /// A name/description list sized to its own widest name (<paramref name="nameWidth"/> overrides, so two listings align),
    /// wrapped to the terminal. Names in green, descriptions plain; the wrap indent is the name column plus two spaces.
    /// </summary>
    public void Definitions(IEnumerable<(string Name, string Description)> items, int indent = 2, int? nameWidth = null)
    {
        var rows = items.ToList();
        // An empty list prints nothing; Max below would throw on no rows.
        if (rows.Count == 0) return;

        var width = nameWidth ?? rows.Max(i => CliStyle.VisibleLength(i.Name));
        var lead = new string(' ', indent);
        var continuation = new string(' ', indent + width + 2);
        foreach (var (name, description) in rows)
        {
            // The description wraps to what is left after the name column; Wrap always yields at
            // least one piece, so wrapped[0] exists.
            var wrapped = Wrap(description ?? string.Empty, Width - continuation.Length).ToList();
            // TrimEnd drops the padding when the description is empty.
            Line((lead + CliStyle.Pad(Style.Green(name), width) + "  " + wrapped[0]).TrimEnd());
            foreach (var extra in wrapped.Skip(1)) Line(continuation + extra);
        }
    }

    /// <summary>
    /// Greedy wrap at spaces (a word that is wider than the width keeps its own line). Text that
    /// fits, a width under 20, or output that does not wrap comes back whole.
    /// </summary>
    public IEnumerable<string> Wrap(string text, int width)
    {
        // Output that does not wrap, such as a pipe, keeps each line whole. Under 20 columns
        // wrapping would leave too little room to help.
        if (!Wraps || width < 20 || CliStyle.VisibleLength(text) <= width)
        {
            yield return text;
            yield break;
        }

        var line = new StringBuilder();
        var lineWidth = 0;
        // Repeated spaces split into empty words, each of which still adds one separating space.
        foreach (var word in text.Split(' '))
        {
            var wordWidth = CliStyle.VisibleLength(word);
            // The lineWidth check means an over-wide word goes on a line of its own rather than an
            // empty line being emitted first.
            if (lineWidth > 0 && lineWidth + 1 + wordWidth > width)
            {
                yield return line.ToString();
                line.Clear();
                lineWidth = 0;
            }

            if (lineWidth > 0)
            {
                line.Append(' ');
                lineWidth++;
            }

            line.Append(word);
            lineWidth += wordWidth;
        }

        yield return line.ToString();
    }


    /// <summary>
    /// A boxed table: a header row in green, then the rows, every column just fitting its widest cell,
    /// an empty table still printing its border and header. <paramref name="align"/> places cells per
    /// column; narrower rows are padded with empty cells.
    /// </summary>
    public void Table(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows, IReadOnlyList<CliAlign> align = null)
    {
        Writer.Write(RenderTable(headers, rows, align).Replace("\n", Writer.NewLine));
    }

    /// <summary>As <see cref="Table"/>, but returns the text, with <c>\n</c> line ends, rather than writing it.</summary>
    public string RenderTable(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows, IReadOnlyList<CliAlign> align = null)
    {
        // hasHeaders is taken before null is replaced, so a null header list draws no header row
        // or separator while columns still come from the rows.
        var hasHeaders = headers != null;
        headers ??= System.Array.Empty<string>();
        var all = rows.ToList();
        // The column count is the widest of the header and every row; shorter rows get empty
        // cells.
        var columns = Math.Max(headers.Count, all.Count == 0 ? 0 : all.Max(r => r.Count));
        var widths = Enumerable.Range(0, columns)
            .Select(i => Math.Max(CliStyle.VisibleLength(Cell(headers, i)), all.Count == 0 ? 0 : all.Max(r => CliStyle.VisibleLength(Cell(r, i)))))
            .ToArray();
        var sb = new StringBuilder();

        // A newline in a cell becomes a space so each row stays on one line; a null cell is empty.
        static string Cell(IReadOnlyList<string> row, int i) => i < row.Count ? (row[i] ?? string.Empty).Replace("\n", " ") : string.Empty;
        string Rule(char left, char middle, char right)
            => "  " + Style.Gray(left + string.Join(middle.ToString(), widths.Select(w => new string('─', w + 2))) + right);

        void Line(IReadOnlyList<string> cells, bool header)
        {
            sb.Append("  ").Append(Style.Gray("│"));
            for (var i = 0; i < columns; i++)
            {
                var text = Cell(cells, i);
                if (header) text = Style.Apply(text, "1;32");
                // Headers are always left-aligned; columns beyond the align list default to left.
                var cellAlign = !header && align != null && i < align.Count ? align[i] : CliAlign.Left;
                sb.Append(' ').Append(cellAlign switch
                {
                    CliAlign.Center => CliStyle.PadBoth(text, widths[i]),
                    CliAlign.Right => CliStyle.PadLeft(text, widths[i]),
                    _ => CliStyle.Pad(text, widths[i])
                }).Append(' ').Append(Style.Gray("│"));
            }

            sb.Append('\n');
        }

        sb.Append(Rule('┌', '┬', '┐')).Append('\n');
        if (hasHeaders) { Line(headers, true); sb.Append(Rule('├', '┼', '┤')).Append('\n'); }
        foreach (var row in all) Line(row, false);
        sb.Append(Rule('└', '┴', '┘')).Append('\n');
        return sb.ToString();
    }
}
