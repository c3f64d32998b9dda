using System.Collections;

namespace KScript.Runtime;

/// <summary>
/// The numbers a loop walks over a range (1..10, 0..1 by 0.1) without storing them: each item is
/// worked out from its index, start + index * step, so rounding doesn't build up.
/// </summary>
public sealed class NumberRange(double start, double step, int count) : IReadOnlyList<object?>
{
    public double Start { get; } = start;
    public double Step { get; } = step;
    public int Count { get; } = count;

    public object? this[int index] => index >= 0 && index < Count ? Start + index * Step : throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>
    /// How many numbers a range from start to end holds: an inclusive range takes the end when a
    /// step lands on it. Negative when the step goes away from the end; NaN for a bound that isn't a number.
    /// </summary>
    public static double CountOf(double start, double end, double step, bool inclusive)
    {
        var steps = (end - start) / step;
        // A tiny tolerance keeps 0..1 by 0.1 from losing its last number to rounding.
        return inclusive ? Math.Floor(steps + 1e-9) + 1 : Math.Ceiling(steps - 1e-9);
    }

    public IEnumerator<object?> GetEnumerator()
    {
        for (var i = 0; i < Count; i++) yield return Start + i * Step;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
