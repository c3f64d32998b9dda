using System.Runtime.CompilerServices;
using System.Threading;

namespace KScript.Runtime.Timing;

/* Wall-clock timings of a run: where the time went, and the shape it went in - one call finishing inside
   another on every thread. The numbers come out of --timings, as a readable summary at the end and as a
   file (what the file is named decides which of the formats it is written in). When no recording was
   asked for, timing a call does no work but read the field below. */
public static class Timings
{
    /// <summary>Where the numbers go; null unless a run asked for timings.</summary>
    public static TimingRecorder Recorder;

    /// <summary>Starts a call (or, with a phase kind, a stage) timed from now; its <see cref="TimingFrame.Leave"/> stops it.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TimingFrame Enter(TimingKind kind, string name, string detail = null, string where = null) =>
        Recorder?.Enter(kind, name, detail, where);

    /// <summary>
    /// A phase is entered with no where. With no recorder both methods return null, so callers must
    /// call Leave through ?.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TimingFrame Phase(string name, string detail = null) => Recorder?.Enter(TimingKind.Phase, name, detail, null);
}

/* Wrap a span of the run to time it, a call and a stage of the pipeline alike:

       TimingFrame timed = Timings.Enter(kind, name, detail, where);
       ... the span ...
       timed?.Leave();

   When no recording was asked for, Enter gives null. */
public sealed class TimingFrame
{
    internal TimingRecorder Recorder;
    internal TimingKey Key;
    internal string Detail;
    internal long Start;
    internal long Children;
    internal TimingFrame Parent;
    internal bool Outermost;
    internal bool Done;

    /// <summary>Stops the timer and records the span.</summary>
    public void Leave() => Recorder.Leave(this);
}

/// <summary>What a kind of call is known by, and the numbers it adds up to.</summary>
public sealed class TimingKey
{
    internal long Count;
    internal long Total;
    internal long Self;
    internal long Max;
    internal readonly ThreadLocal<int> Open = new ThreadLocal<int>();

    /// <summary>
    /// Keys can only be made inside this assembly, each with its own Id.
    /// </summary>
    internal TimingKey(int id, TimingKind kind, string name, string where)
    {
        Id = id;
        Kind = kind;
        Name = name;
        Where = where;
    }

    public int Id { get; }
    public TimingKind Kind { get; }
    public string Name { get; }
    public string Where { get; }
}

/// <summary>One recorded span of a call on a thread.</summary>
public readonly struct TimingEvent
{
    /// <summary>
    /// Outermost defaults to true, so an event built without it is counted by TimingReport.Slowest.
    /// </summary>
    public TimingEvent(TimingKey key, string detail, int thread, long start, long duration, bool outermost = true)
    {
        Outermost = outermost;
        Key = key;
        Detail = detail;
        Thread = thread;
        Start = start;
        Duration = duration;
    }

    public TimingKey Key { get; }
    public string Detail { get; }
    public int Thread { get; }
    /// <summary>
    /// Start and Duration are stopwatch ticks; the report converts them with
    /// TimingRecorder.ToMicroseconds and ToTime.
    /// </summary>
    public long Start { get; }
    public long Duration { get; }
    public bool Outermost { get; }
}
