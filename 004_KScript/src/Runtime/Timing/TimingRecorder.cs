using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace KScript.Runtime.Timing;

// Where kscript used its time. It accumulates totals per callable, builtin, include and
// phase and keeps the individual events, each in its thread, for the timeline. Spans
// only nest on a thread, so the running ones are kept per thread.
public sealed class TimingRecorder
{
    public const int DefaultEventLimit = 1000000;

    // The events are kept per thread of entry. Work timed with no span open around it -
    // see Detached - files under this thread number in a list of its own instead.
    public const int DetachedThread = 0;

    private sealed class EventList
    {
        public int Thread;
        public string? ThreadName;
        public readonly List<TimingEvent> Events = new();
    }

    /// <summary>
    /// One key per kind, name and place, shared by every thread that times it.
    /// </summary>
    private readonly ConcurrentDictionary<(TimingKind Kind, string Name, string? Where), TimingKey> keys = new();
    /// <summary>
    /// Weak keys, so caching a description does not keep the callable it describes alive.
    /// </summary>
    private readonly ConditionalWeakTable<object, TimingKey> bySource = new();
    private readonly ConcurrentQueue<EventList> lists = new();

    // Each thread that records gets its own list, numbered in the order it first recorded.
    // The list is registered when it is created, so none of its events are missed.
    private readonly ThreadLocal<EventList> threadEvents;
    private readonly Lazy<EventList> detachedEvents;

    /// <summary>
    /// The innermost open span of each thread; each frame links to the one it was opened under.
    /// </summary>
    private readonly ThreadLocal<TimingFrame?> open = new();
    private int nextKey;
    private int nextThread;
    private long kept;
    private long dropped;

    // When timing started, and that instant on the monotonic clock.
    public DateTime Started { get; }
    public long Origin { get; }

    // The ceiling on the individual events kept: totals and the slowest occurrence of
    // each key are unaffected by it.
    public int EventLimit { get; }
    public long Dropped => Interlocked.Read(ref dropped);

    public TimeSpan Elapsed => ToTime(Stopwatch.GetTimestamp() - Origin);

    // A start time from before the recorder existed is recorded as a start phase, so the
    // chart covers the time before it.
    public TimingRecorder(DateTime? startedAt = null, int eventLimit = DefaultEventLimit)
    {
        EventLimit = eventLimit;

        threadEvents = new ThreadLocal<EventList>(() =>
        {
            EventList list = new EventList
            {
                Thread = Interlocked.Increment(ref nextThread),
                ThreadName = Thread.CurrentThread.Name
            };
            lists.Enqueue(list);
            return list;
        });
        detachedEvents = new Lazy<EventList>(() =>
        {
            EventList list = new EventList { Thread = DetachedThread, ThreadName = "requests" };
            lists.Enqueue(list);
            return list;
        });
        // Both clocks are read together, so Origin and Started name the same instant.
        long now = Stopwatch.GetTimestamp();
        Started = DateTime.UtcNow;

        // Time the program was running before this one, if it is known when it began.
        // At most a minute, so bad input cannot stretch the chart.
        long earlier = startedAt is { } began && began.ToUniversalTime() < Started
            ? Math.Min((long)((Started - began.ToUniversalTime()).TotalSeconds * Stopwatch.Frequency), Stopwatch.Frequency * 60)
            : 0;
        // Origin is moved back by the earlier time. For a start 2.5 s before, earlier is 2.5 ×
        // Frequency ticks, and later events start after that offset.
        Origin = now - earlier;

        if (earlier > 0)
        {
            // Placed at offset 0. Nothing is nested in it, so its whole length is its own cost.
            Add(Key(TimingKind.Phase, "start kscript"), null, 0, earlier, earlier, outermost: true);
            // Moved back by the same amount, so Started stays the wall time of Origin.
            Started -= TimeSpan.FromSeconds((double)earlier / Stopwatch.Frequency);
        }
    }

    // Stopwatch ticks to TimeSpan ticks.
    public static TimeSpan ToTime(long stopwatchTicks) => TimeSpan.FromTicks((long)(stopwatchTicks * (TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency)));
    /// <summary>
    /// For example, at a frequency of 10,000,000 per second, 25 ticks are 2.5 microseconds.
    /// </summary>
    public static double ToMicroseconds(long stopwatchTicks) => (double)stopwatchTicks * 1000000 / Stopwatch.Frequency;

    /// <summary>
    /// A null name is kept as "?". Under a race the factory may run twice and skip a number, but
    /// only one key is kept per triple.
    /// </summary>
    internal TimingKey Key(TimingKind kind, string name, string? where = null) =>
        keys.GetOrAdd((kind, name ?? "?", where), k => new TimingKey(Interlocked.Increment(ref nextKey), k.Kind, k.Name, k.Where));

    // Times from entry to disposal. Dispose on any exit, including the unwinding of an
    // error, so the chart never loses a span.
    public TimingFrame Enter(TimingKind kind, string name, string? detail = null, string? where = null) => Enter(Key(kind, name, where), detail);

    // The key is cached against what is called, so it is described only once.
    public TimingFrame EnterCall<T>(TimingKind kind, T source, Func<T, (string Name, string? Where)> describe, object? same = null) where T : class
    {
        // Passing same lets sources that differ as objects share one key.
        object? key = same ?? source;

        if (!bySource.TryGetValue(key, out TimingKey? found))
        {
            (string name, string? where) = describe(source);
            found = Key(kind, name, where);
            // Two threads may describe the same source at once. AddOrUpdate lets the later one
            // win, where Add would throw on the duplicate.
            bySource.AddOrUpdate(key, found);
        }
        return Enter(found, null);
    }

    private TimingFrame Enter(TimingKey key, string? detail)
    {
        // The count of open spans of this key on this thread, read before this one is counted.
        int before = key.Open.Value++;
        TimingFrame frame = new TimingFrame
        {
            Recorder = this,
            Key = key,
            Detail = detail,
            Parent = open.Value,

            // Only the outermost open span of a key counts toward its total, so a
            // recursive call is not counted twice.
            Outermost = before == 0
        };
        open.Value = frame;
        // The clock is read last, so setting up the frame is not timed.
        frame.Start = Stopwatch.GetTimestamp();
        return frame;
    }

    internal void Leave(TimingFrame frame)
    {
        // The clock is read first, so the bookkeeping below is not part of the span.
        long end = Stopwatch.GetTimestamp();

        // Idempotent, so a span cannot be folded in twice.
        if (frame.Done)
        {
            return;
        }
        frame.Done = true;

        long duration = end - frame.Start;
        // Clamped so the count of open spans cannot go below zero.
        frame.Key.Open.Value = Math.Max(0, frame.Key.Open.Value - 1);

        // Spans are blocks and nest, so closing one closes whatever was opened after it
        // and is still open - one that threw and unwound past it. Otherwise the thread
        // would stay nested under spans that never close.
        TimingFrame? top = open.Value;

        // This runs only when the frame lies below the top of this thread's stack. A frame not on
        // the stack leaves the stack as it is.
        if (!ReferenceEquals(top, frame) && OnStack(top, frame))
        {
            while (!ReferenceEquals(top, frame))
            {
                // Spans closed this way are marked done without being added, so their own later
                // disposal does nothing.
                top.Done = true;
                top.Key.Open.Value = Math.Max(0, top.Key.Open.Value - 1);
                top = top.Parent;
            }
        }

        // This is false when the frame was not on the stack. The stack then stays as it is.
        if (ReferenceEquals(top, frame))
        {
            open.Value = frame.Parent;
        }

        if (frame.Parent != null)
        {
            // This is subtracted from the parent's duration to give its self cost. A 10 ms call
            // whose children took 7 ms has 3 ms of its own.
            frame.Parent.Children += duration;
        }

        // The start is made relative to Origin. Self is clamped at zero.
        Add(frame.Key, frame.Detail, frame.Start - Origin, duration, Math.Max(0, duration - frame.Children), frame.Outermost);
    }

    private static bool OnStack(TimingFrame? top, TimingFrame frame)
    {
        for (; top != null; top = top.Parent)
        {
            if (ReferenceEquals(top, frame))
            {
                return true;
            }
        }
        return false;
    }

    public static long Now() => Stopwatch.GetTimestamp();

    // For work timed from a timestamp taken elsewhere, with no span open around it.
    // Being inside of nothing, its cost is all of its own.
    public void Detached(TimingKind kind, string name, string? detail, long startedAt)
    {
        long duration = Stopwatch.GetTimestamp() - startedAt;
        // It has no parent and goes to the detached list, not the caller's thread.
        Add(Key(kind, name), detail, startedAt - Origin, duration, duration, outermost: true, detached: true);
    }

    private void Add(TimingKey key, string? detail, long start, long duration, long self, bool outermost, bool detached = false)
    {
        Interlocked.Increment(ref key.Count);

        if (outermost)
        {
            Interlocked.Add(ref key.Total, duration);
        }
        Interlocked.Add(ref key.Self, self);

        // A lock-free maximum. It retries until this duration is written or the stored one is at
        // least as long.
        for (long seen; duration > (seen = Interlocked.Read(ref key.Max)); )
        {
            if (Interlocked.CompareExchange(ref key.Max, duration, seen) == seen)
            {
                break;
            }
        }

        // The counter keeps rising past the limit, so only the first EventLimit events are kept.
        // The totals above are already counted.
        if (Interlocked.Increment(ref kept) > EventLimit)
        {
            Interlocked.Increment(ref dropped);
            return;
        }
        // A thread's list is created and registered on its first event.
        EventList list = detached ? detachedEvents.Value : threadEvents.Value;

        // Threads() copies lists while they grow. The detached list is also added to from every
        // thread.
        lock (list)
        {
            list.Events.Add(new TimingEvent(key, detail, list.Thread, start, duration, outermost));
        }
    }

    // The costs and where they were spent, ordered by where the time went.
    public IReadOnlyList<TimingTotal> Totals() => keys.Values
        .Where(k => Interlocked.Read(ref k.Count) > 0)
        .Select(k => new TimingTotal(
            k.Kind,
            k.Name,
            k.Where,
            Interlocked.Read(ref k.Count),
            ToTime(Interlocked.Read(ref k.Total)),
            ToTime(Interlocked.Read(ref k.Self)),
            ToTime(Interlocked.Read(ref k.Max))))
        .OrderByDescending(t => t.Total)
        .ThenBy(t => t.Name, StringComparer.Ordinal)
        .ToList();

    // The events of each thread, ordered by start, the longer first when two start
    // together. Threads are in the order of their numbers.
    public IReadOnlyList<(int Thread, string? Name, IReadOnlyList<TimingEvent> Events)> Threads() => lists
        .OrderBy(l => l.Thread)
        .Select(l =>
        {
            List<TimingEvent> ordered;

            lock (l)
            {
                // Copied under the lock and sorted outside it.
                ordered = l.Events.ToList();
            }
            // Two events starting together, lasting 5 and 2, give the 5 first, so the enclosing
            // span precedes what it encloses.
            ordered.Sort((a, b) => a.Start == b.Start ? b.Duration.CompareTo(a.Duration) : a.Start.CompareTo(b.Start));
            return (l.Thread, l.ThreadName, (IReadOnlyList<TimingEvent>)ordered);
        })
        .ToList();
}
