using System.Collections.Generic;

namespace KScript.Documents.Pdf;

/// <summary>
/// A laid-out piece of maths: its drawing operations relative to its own origin on the baseline
/// (y grows downwards), with its width, and its height above and depth below the baseline.
/// </summary>
internal sealed class MathBox
{
    public double Width, Ascent, Descent;
    public List<Op> Ops { get; } = new();

    /// <summary>Places a child box's operations at (x, y) within this box.</summary>
    public void Add(MathBox child, double x, double y)
    {
        foreach (var op in child.Ops) Ops.Add(op.Moved(x, y));
    }
}
