using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using KScript.Output;

namespace KScript.Runtime.Timing;

/* The two answers of the recorded numbers.

   The summary is written when the script has finished; it says where the time went, in three tables: the
   phases of the run in the order a program goes through them, the calls with the most time of their own
   (the call, not the ones it made), and the slowest single calls.

   The other answer is a file in one of three formats, named by the end of its name: timings.json, a
   summary for people and for their scripts; timings.trace.json for Perfetto or chrome://tracing, where
   every call is drawn on the line of its thread; and timings.speedscope.json for speedscope, where every
   spawned thread is a profile of its calls. */
public static class TimingReport
{
    public const int SummaryRows = 15;
    public const int SlowestInFile = 100;

    // The phases, in the order a run goes through them.
    static readonly string[] PhaseOrder =
    {
        "start kscript", "native types", "packages", "read",
        "parse", "imports", "check", "analyse",
        "lint", "run"
    };

    /// <summary>The format a path is written in, or null with a reason if the file cannot be made one.</summary>
    public static TimingFormat? FormatOf(string path, out string problem)
    {
        problem = null;
        // A null path gives an empty name, which matches no format and falls through to the
        // problem message.
        string name = Path.GetFileName(path ?? String.Empty).ToLowerInvariant();
        // Both the trace and speedscope names also end in .json, so they must be tested before the
        // plain .json case. Otherwise "timings.trace.json" would be written as a summary.
        if (name.EndsWith(".trace.json", StringComparison.Ordinal))
            return TimingFormat.ChromeTrace;

        if (name.EndsWith(".speedscope.json", StringComparison.Ordinal))
            return TimingFormat.Speedscope;

        // The length test rejects a name that is only ".json". Lowercasing the name makes
        // "Timings.JSON" count as a summary.
        if (name.EndsWith(".json", StringComparison.Ordinal) && name.Length > ".json".Length)
            return TimingFormat.Json;

        problem = "--timings writes a .json file, such as timings.json (a summary), " +
                  "timings.trace.json (for Perfetto or chrome://tracing) or timings.speedscope.json (for speedscope), " +
                  "not '" + path + "'.";
        return null;
    }

    /// <summary>The kscript version written into an export.</summary>
    public static string KScriptVersion { get; set; } = "dev";

    /// <summary>
    /// Rounded to the microsecond: 1.23456 ms is written as 1.235.
    /// </summary>
    static double Ms(TimeSpan time) => Math.Round(time.TotalMilliseconds, 3);
    static double Ms(long stopwatchTicks) => Math.Round(TimingRecorder.ToMicroseconds(stopwatchTicks) / 1000.0, 3);

    /* A time in the largest unit that keeps the number above one, so a microsecond call and a half-second
       one sit in the same column. */
    public static string Format(TimeSpan time)
    {
        double ms = time.TotalMilliseconds;
        // Examples: 0.25 ms gives "250 µs", 5.5 gives "5.50 ms", 42.3 gives "42.3 ms" and 1500
        // gives "1.50 s".
        if (ms < 1)
            return (ms * 1000).ToString("0", CultureInfo.InvariantCulture) + " µs";

        if (ms < 1000)
            return ms.ToString(ms < 10 ? "0.00" : "0.0", CultureInfo.InvariantCulture) + " ms";

        return (ms / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " s";
    }

    static string Kind(TimingKind kind) => kind.ToString().ToLowerInvariant();
    static string Count(long n) => n.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Every kind except Phase and Script counts as a call, including any kind added later.
    /// </summary>
    static bool IsCall(TimingKind kind) => kind is not (TimingKind.Phase or TimingKind.Script);

    // --- the readable summary -----------------------------------------------------------------------

    public static void WriteSummary(TextWriter writer, TimingRecorder recorder, string exported = null)
    {
        var output = new CliOutput(writer);
        TimeSpan wall = recorder.Elapsed;
        IReadOnlyList<TimingTotal> totals = recorder.Totals();

        output.NewLine();
        output.Heading("Timings (" + Format(wall) + " in all)");

        // How long the pipeline's stages spent, i.e. where the run itself went.
        var phases = totals.Where(t => t.Kind == TimingKind.Phase)
                           .OrderBy(t => { int i = Array.IndexOf(PhaseOrder, t.Name); return i < 0 ? PhaseOrder.Length : i; })
                           .ThenBy(t => t.Name, StringComparer.Ordinal)
                           .ToList();
        if (phases.Count > 0)
        {
            output.Table(
                new[] { "Phase", "Times", "Time", "Share" },
                phases.Select(p => (IReadOnlyList<string>) new[] { p.Name, Count(p.Count), Format(p.Total), Share(p.Total, wall) }),
                new[] { CliAlign.Left, CliAlign.Right, CliAlign.Right, CliAlign.Right });
        }

        // The script's own calls: the ones its body is directly responsible for.
        List<TimingTotal> calls = totals.Where(t => IsCall(t.Kind))
                                        .OrderByDescending(t => t.Self)
                                        .ThenBy(t => t.Name, StringComparer.Ordinal)
                                        .Take(SummaryRows)
                                        .ToList();
        if (calls.Count > 0)
        {
            output.NewLine();
            output.Line(output.Style.Bold("Most time of their own") + output.Style.Gray("  (own: not counting the calls they made)"));

            output.Table(
                new[] { "Kind", "Name", "Calls", "Total", "Own", "Average", "Longest" },
                calls.Select(c => (IReadOnlyList<string>) new[]
                {
                    Kind(c.Kind), Label(c.Name, c.Where), Count(c.Count),
                    Format(c.Total), Format(c.Self), Format(c.Average), Format(c.Max)
                }),
                new[] { CliAlign.Left, CliAlign.Left, CliAlign.Right, CliAlign.Right, CliAlign.Right, CliAlign.Right, CliAlign.Right });
        }

        // The single longest stays of a call.
        List<TimingEvent> slowest = Slowest(recorder, 10);
        if (slowest.Count > 0)
        {
            output.NewLine();
            output.Line(output.Style.Bold("Slowest single calls"));
            output.Table(
                new[] { "Kind", "Name", "Time", "At" },
                slowest.Select(e => (IReadOnlyList<string>) new[]
                {
                    Kind(e.Key.Kind), Label(e.Key.Name, e.Key.Where ?? Short(e.Detail)), Format(TimingRecorder.ToTime(e.Duration)), Format(TimingRecorder.ToTime(e.Start))
                }),
                new[] { CliAlign.Left, CliAlign.Left, CliAlign.Right, CliAlign.Right });
        }

        // Dropped events still count in the totals but never reach the slowest lists or the
        // traces, which read only kept events.
        if (recorder.Dropped > 0)
            output.Comment($"  The trace keeps the first {Count(recorder.EventLimit)} calls; {Count(recorder.Dropped)} more are in the totals only.");

        if (exported is not null)
            output.TwoColumn("Saved", exported);

        output.NewLine();
    }

    static string Label(string name, string where) => where is null ? name : name + " " + where;
    static string Short(string detail) => detail is not null && (detail.Contains(Path.DirectorySeparatorChar) || detail.Contains('/'))
        ? Path.GetFileName(detail)
        : detail;

    /// <summary>
    /// A zero or negative wall time gives "-" rather than dividing by zero. For example, 250 ms of
    /// 1 s gives "25.0%".
    /// </summary>
    static string Share(TimeSpan part, TimeSpan whole) => whole.Ticks <= 0
        ? "-"
        : (part.Ticks * 100.0 / whole.Ticks).ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>The longest outermost stays of a call, across all of the threads.</summary>
    public static List<TimingEvent> Slowest(TimingRecorder recorder, int count) =>
        recorder.Threads().SelectMany(t => t.Events)
                .Where(e => IsCall(e.Key.Kind) && e.Outermost)
                .OrderByDescending(e => e.Duration)
                .ThenBy(e => e.Start)
                .Take(count)
                .ToList();

    // --- the exports --------------------------------------------------------------------------------

    /// <summary>Writes the recording where its path says it belongs: .json for scripts and people, .trace.json for the browser and .speedscope.json for speedscope.</summary>
    public static void Write(string path, TimingRecorder recorder, IReadOnlyList<string> command)
    {
        // A bad name throws before anything is created, so no file or folder is left behind.
        TimingFormat? format = FormatOf(path, out string problem);
        if (format is null)
            throw new ArgumentException(problem);

        // GetFullPath gives a bare file name a folder to create. GetDirectoryName returns null for
        // a root, which is skipped.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!String.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        using FileStream file = File.Create(path);
        using var json = new Utf8JsonWriter(file, new JsonWriterOptions { Indented = format == TimingFormat.Json, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        switch (format)
        {
            case TimingFormat.ChromeTrace: WriteChromeTrace(json, recorder, command); break;
            case TimingFormat.Speedscope: WriteSpeedscope(json, recorder, command); break;
            default: WriteJson(json, recorder, command); break;
        }
    }

    static void WriteJson(Utf8JsonWriter json, TimingRecorder recorder, IReadOnlyList<string> command)
    {
        IReadOnlyList<TimingTotal> totals = recorder.Totals();
        json.WriteStartObject();
        // The layout number of this summary file, which readers can check before reading the
        // fields.
        json.WriteNumber("version", 1);
        json.WriteString("kscript", KScriptVersion);
        json.WriteString("command", String.Join(" ", command ?? Array.Empty<string>()));
        json.WriteString("started", recorder.Started.ToString("o", CultureInfo.InvariantCulture));
        json.WriteNumber("wall_ms", Ms(recorder.Elapsed));

        json.WriteStartArray("phases");
        foreach (TimingTotal total in totals.Where(t => t.Kind == TimingKind.Phase))
        {
            json.WriteStartObject();
            json.WriteString("name", total.Name);
            json.WriteNumber("count", total.Count);
            json.WriteNumber("total_ms", Ms(total.Total));
            json.WriteNumber("self_ms", Ms(total.Self));
            json.WriteNumber("max_ms", Ms(total.Max));
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WriteStartArray("calls");
        // Unlike the summary table, the file lists every call, not just SummaryRows of them.
        // Phases come in the order Totals returns them, not PhaseOrder.
        foreach (TimingTotal total in totals.Where(t => IsCall(t.Kind)).OrderByDescending(t => t.Self))
        {
            json.WriteStartObject();
            json.WriteString("kind", Kind(total.Kind));
            json.WriteString("name", total.Name);
            if (total.Where is not null)
                json.WriteString("where", total.Where);
            json.WriteNumber("count", total.Count);
            json.WriteNumber("total_ms", Ms(total.Total));
            json.WriteNumber("self_ms", Ms(total.Self));
            json.WriteNumber("average_ms", Ms(total.Average));
            json.WriteNumber("max_ms", Ms(total.Max));
            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WriteStartArray("slowest");
        // The file's slowest list is capped at SlowestInFile, 100 entries, against 10 in the
        // printed table.
        foreach (TimingEvent e in Slowest(recorder, SlowestInFile))
        {
            json.WriteStartObject();
            json.WriteString("kind", Kind(e.Key.Kind));
            json.WriteString("name", e.Key.Name);
            if (e.Key.Where is not null)
                json.WriteString("where", e.Key.Where);
            if (e.Detail is not null)
                json.WriteString("detail", e.Detail);
            json.WriteNumber("thread", e.Thread);
            json.WriteNumber("start_ms", Ms(e.Start));
            json.WriteNumber("duration_ms", Ms(e.Duration));
            json.WriteEndObject();
        }
        json.WriteEndArray();

        // This is always written, 0 when nothing was dropped.
        json.WriteNumber("dropped_events", recorder.Dropped);
        json.WriteEndObject();
    }

    /* The chrome tracing format (also read by Perfetto), one line per thread.

       On a spawned thread a call is drawn as a complete event - an X with a start and a length. On the
       main thread a call is a pair of async events instead, a b and an e kept together by the number
       they share. Either way the unit the format carries is the microsecond. */
    static void WriteChromeTrace(Utf8JsonWriter json, TimingRecorder recorder, IReadOnlyList<string> command)
    {
        const int process = 1;

        json.WriteStartObject();
        // This only sets the viewer's display unit; ts and dur stay in microseconds.
        json.WriteString("displayTimeUnit", "ms");
        json.WriteStartArray("traceEvents");

        json.WriteStartObject();
        json.WriteString("name", "process_name");
        json.WriteString("ph", "M");
        json.WriteNumber("pid", process);
        json.WriteStartObject("args");
        json.WriteString("name", "kscript " + String.Join(" ", command ?? Array.Empty<string>()));
        json.WriteEndObject();
        json.WriteEndObject();

        foreach ((int thread, string name, IReadOnlyList<TimingEvent> events) in recorder.Threads())
        {
            bool main = thread == 0;
            json.WriteStartObject();
            json.WriteString("name", "thread_name");
            json.WriteString("ph", "M");
            json.WriteNumber("pid", process);
            json.WriteNumber("tid", thread);
            json.WriteStartObject("args");
            json.WriteString("name", name ?? (thread == 1 ? "main" : "thread " + thread));
            json.WriteEndObject();
            json.WriteEndObject();

            // Ids count from 1 per thread. The b and e of one call share an id so the viewer can
            // pair them. Only the main thread writes async events, so the ids never meet across
            // threads.
            int async = 0;
            foreach (TimingEvent e in events)
                // On the main thread a pair of async events stands for a call.
                if (!main)
                {
                    json.WriteStartObject();
                    json.WriteString("name", EventName(e));
                    json.WriteString("cat", Kind(e.Key.Kind));
                    json.WriteString("ph", "X");
                    // The format's timestamps are microseconds. Three decimals keep
                    // sub-microsecond precision, e.g. 12.3456 µs is written as 12.346.
                    json.WriteNumber("ts", Math.Round(TimingRecorder.ToMicroseconds(e.Start), 3));
                    json.WriteNumber("dur", Math.Round(TimingRecorder.ToMicroseconds(e.Duration), 3));
                    json.WriteNumber("pid", process);
                    json.WriteNumber("tid", thread);
                    if (e.Detail is not null)
                    {
                        json.WriteStartObject("args");
                        json.WriteString("detail", e.Detail);
                        json.WriteEndObject();
                    }
                    json.WriteEndObject();
                }
                else
                {
                    async++;
                    WriteAsync(json, e, "b", async, e.Start);
                    WriteAsync(json, e, "e", async, e.Start + e.Duration);
                }
        }

        json.WriteEndArray();
        json.WriteStartObject("otherData");
        json.WriteString("kscript", KScriptVersion);
        json.WriteNumber("dropped_events", recorder.Dropped);
        json.WriteEndObject();
        json.WriteEndObject();
    }

    static string EventName(TimingEvent e) => e.Key.Where is not null ? e.Key.Name + " " + e.Key.Where : e.Key.Name;

    static void WriteAsync(Utf8JsonWriter json, TimingEvent e, string phase, int id, long at)
    {
        json.WriteStartObject();
        json.WriteString("name", EventName(e));
        json.WriteString("cat", Kind(e.Key.Kind));
        json.WriteString("ph", phase);
        json.WriteNumber("id", id);
        json.WriteNumber("ts", Math.Round(TimingRecorder.ToMicroseconds(at), 3));
        // Must match the process number in WriteChromeTrace. Async events only ever come from the
        // main thread, hence tid 0.
        json.WriteNumber("pid", 1);
        json.WriteNumber("tid", 0);
        if (phase == "b" && e.Detail is not null)
        {
            // The detail is given once per call, on its start and not its end.
            json.WriteStartObject("args");
            json.WriteString("detail", e.Detail);
            json.WriteEndObject();
        }
        json.WriteEndObject();
    }

    /* speedscope's evented format: one profile per spawned thread (the main thread's calls are left out),
       sharing one table of frames, every call an open and a close. */
    static void WriteSpeedscope(Utf8JsonWriter json, TimingRecorder recorder, IReadOnlyList<string> command)
    {
        var frames = new Dictionary<string, int>(StringComparer.Ordinal);
        var frameList = new List<(string Name, string File, int? Line)>();

        int Frame(TimingEvent e)
        {
            // Phases add the file name of their detail, so the same phase over two files gives two
            // frames. Other kinds ignore the detail and go by name and where alone.
            string name = e.Key.Kind == TimingKind.Phase && e.Detail is not null
                ? e.Key.Name + " " + Short(e.Detail)
                : EventName(e);
            // Frames are shared across all profiles and deduplicated by their ordinal name. The id
            // is the frame's index in frameList, which is the order they appear in shared.frames.
            if (frames.TryGetValue(name, out int id))
                return id;

            string file = null;
            int? line = null;
            if (e.Key.Where is { } place)
            {
                int colon = place.LastIndexOf(':');
                if (colon > 0 && Int32.TryParse(place[(colon + 1)..], out int howFar))
                {
                    file = place[..colon];
                    line = howFar;
                }
            }

            frames[name] = frameList.Count;
            frameList.Add((name, file, line));
            return frameList.Count - 1;
        }

        var profiles = new List<(string Name, long Span, List<(char Open, int Frame, long At)> Events)>();
        foreach ((int thread, string name, IReadOnlyList<TimingEvent> events) in recorder.Threads().Where(t => t.Thread != 0))
        {
            var list = new List<(char Open, int Frame, long At)>();
            var open = new Stack<(int Frame, long End)>();
            long last = 0;

            foreach (TimingEvent e in events)
            {
                long start = e.Start;
                long end = e.Start + e.Duration;
                // A call ended before this one began has been left behind; close it instead of overlapping.
                while (open.Count > 0 && open.Peek().End <= start)
                {
                    var left = open.Pop();
                    // A close is never written earlier than what is already written. A span ending
                    // before the last event closes at that event's time.
                    list.Add(('C', left.Frame, last = Math.Max(last, left.End)));
                }
                // A call that overhangs the one holding it is cut short.
                if (open.Count > 0 && end > open.Peek().End)
                    end = open.Peek().End;

                int frame = Frame(e);
                // A start earlier than the last written time is moved up to it. The Max on the
                // next line then keeps end no earlier than start, so a frame never closes before
                // it opens.
                start = Math.Max(start, last);
                list.Add(('O', frame, last = start));
                open.Push((frame, Math.Max(end, start)));
            }
            while (open.Count > 0)
            {
                var left = open.Pop();
                list.Add(('C', left.Frame, last = Math.Max(last, left.End)));
            }
            // A thread with no events gives no profile. The profile's span is the time of its
            // final close, which is written as endValue.
            if (list.Count > 0)
                profiles.Add((name ?? (thread == 1 ? "main" : "thread " + thread), last, list));
        }

        json.WriteStartObject();
        json.WriteString("$schema", "https://www.speedscope.app/file-format-schema.json");
        json.WriteString("name", "kscript " + String.Join(" ", command ?? Array.Empty<string>()));
        json.WriteString("exporter", "kscript " + KScriptVersion);
        json.WriteNumber("activeProfileIndex", 0);

        json.WriteStartObject("shared");
        json.WriteStartArray("frames");
        foreach ((string name, string file, int? line) in frameList)
        {
            json.WriteStartObject();
            json.WriteString("name", name);
            if (file is not null)
                json.WriteString("file", file);
            if (line is not null)
                json.WriteNumber("line", line.Value);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();

        json.WriteStartArray("profiles");
        foreach ((string name, long span, List<(char, int, long)> events) in profiles)
        {
            json.WriteStartObject();
            json.WriteString("type", "evented");
            json.WriteString("name", name);
            json.WriteString("unit", "microseconds");
            json.WriteNumber("startValue", 0);
            json.WriteNumber("endValue", Math.Round(TimingRecorder.ToMicroseconds(span), 3));

            json.WriteStartArray("events");
            foreach ((char open, int frame, long at) in events)
            {
                json.WriteStartObject();
                json.WriteString("type", open.ToString()); // O opens a frame; C closes the latest one open.
                json.WriteNumber("frame", frame);
                json.WriteNumber("at", Math.Round(TimingRecorder.ToMicroseconds(at), 3));
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteEndObject();
        }
        json.WriteEndArray();

        json.WriteEndObject();
    }
}
