/*
 * A progress object that scripts can drive. Creating it draws it, and each advance adds to
 * Current, clamps the result and redraws. On an interactive host each draw rewrites the current
 * terminal line with a bar, a percentage and the counts. Once Current reaches Total, one
 * completion task line with the elapsed time is written, and any later advance is ignored. A
 * non-interactive host gets only that completion line.
 */
using System.Diagnostics;
using KScript.Output;
using KScript.Runtime;

namespace KScript.Terminal;

/// <summary>
/// A counted progress indicator: updates in place on a terminal, decays to a &quot;✓ done&quot; line
/// afterwards, and turns into static text when the output is redirected.
/// </summary>
public sealed class ProgressBar : IKObject
{
    const int BarWidth = 24;

    readonly KScriptHost host;
    /// <summary>
    /// Started when the bar is created, so the completion line reports the time from creation to
    /// reaching Total.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    bool finished;

    internal ProgressBar(KScriptHost host, string label, double total)
    {
        this.host = host;
        Label = label;
        Total = total;
        Draw();
    }

    public string Label { get; }
    public double Total { get; }
    public double Current { get; private set; }

    public string TypeName => "progress_bar";

    public string ToText() => Label + " " + Values.FormatNumber(Current) + "/" + Values.FormatNumber(Total);

    bool Live => host.IsInteractive;

    internal ProgressBar Advance(double by)
    {
        if (finished)
        {
            return this;
        }
        // The result is clamped to the range 0 to Total. For example, with Total 10 and Current 8,
        // advancing by 5 gives 10, and advancing by -20 gives 0.
        Current = Math.Min(Total, Math.Max(0, Current + by));
        Draw();
        return this;
    }

    void Draw()
    {
        bool done = Current >= Total;
        if (Live)
        {
            // A Total of zero or less counts as full, which avoids dividing by zero. For example,
            // 3 of 8 gives 0.375 × 24 = 9 filled cells and 15 empty ones.
            double fraction = Total <= 0 ? 1 : Current / Total;
            int filled = (int)Math.Round(fraction * BarWidth);
            string bar = new string('█', filled) + new string('░', BarWidth - filled);
            host.Write("\r\u001b[2K  " + Label + " " + bar + " " + (fraction * 100).ToString("0") + "% "
                       + Values.FormatNumber(Current) + "/" + Values.FormatNumber(Total));
            if (done)
            {
                // Erases the full bar so that the completion line written below takes its place on
                // the same line.
                host.Write("\r\u001b[2K");
            }
        }
        // The finished flag makes the completion line appear only once. A bar whose Total is zero
        // or less finishes during construction.
        if (done && !finished)
        {
            finished = true;
            var sw = new StringWriter { NewLine = host.Out.NewLine };
            int? width = null;
            if (host.IsInteractive)
            {
                // If the terminal width cannot be read, an IOException leaves width null and the
                // line is formatted without it.
                try { width = host.TerminalWidth; } catch (IOException) { }
            }
            new CliOutput(sw, host.UseColour, width).TaskLine(Label + " (" + Values.FormatNumber(Total) + ")", true, clock.Elapsed);
            host.Write(sw.ToString());
        }
    }

    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "current" => Current,
            "total" => Total,
            "label" => Label,
            _ => null,
        };
        return value is not null;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        if (name == "advance")
        {
            // Advance returns the bar itself, so the script receives the same object back.
            result = Advance(call.Num(0, 1));
            return true;
        }
        result = null;
        return false;
    }
}
