namespace KScript.Runtime;

/// <summary>
/// A comma-separated list of values, in the order written.
/// Assigned to a variable or passed to a call: <c>x = a, not b</c>, <c>fn1 a, b</c>.
/// </summary>
public sealed class BareList
{
    public BareList(IReadOnlyList<object?> items)
    {
        // Held as given, with no copy or reordering, so items read back in the order written.
        Items = items;
    }

    /// <summary>The values, in the order declared.</summary>
    public IReadOnlyList<object?> Items { get; }

    /// <summary>The first bare word among the values.</summary>
    public BareWord? FirstWord
        => Items.OfType<BareWord>().FirstOrDefault();
}
