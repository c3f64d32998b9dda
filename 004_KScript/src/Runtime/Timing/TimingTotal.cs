namespace KScript.Runtime.Timing;

// The accumulated cost of one key: how often it ran, its time as the outermost span of
// that key, the time spent in it outside of nested spans, and its slowest occurrence.
public sealed record TimingTotal(TimingKind Kind, string Name, string? Where, long Count, TimeSpan Total, TimeSpan Self, TimeSpan Max)
{
    /// <summary>
    /// A key that never ran averages zero rather than dividing by zero.
    /// </summary>
    public TimeSpan Average => Count != 0 ? TimeSpan.FromTicks(Total.Ticks / Count) : TimeSpan.Zero;
}
