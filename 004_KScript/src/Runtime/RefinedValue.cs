namespace KScript.Runtime;

// A checked value that remembers its refined type and the text it was
// read from.
public sealed class RefinedValue
{
    internal RefinedValue(
        RefinedType type, object value, string raw = null, object computed = null, bool isComputed = false)
    {
        Type = type;
        // Value differs from Checked only when isComputed is set. A computed null then stays null
        // instead of falling back to the checked value.
        Checked = Values.Unwrap(value);
        Value = isComputed ? Values.Unwrap(computed) : Checked;
        // Without submitted text, Raw is the text of the checked value.
        Raw = raw ?? TypeRules.TextOf(Checked);
    }

    // The same value, placed in a row of values at an index.
    RefinedValue(RefinedValue value, object[] row, int index)
    {
        // The same value is shared, not recomputed. Only the row and index are new.
        Type = value.Type;
        Value = value.Value;
        Checked = value.Checked;
        Raw = value.Raw;
        Row = row;
        Index = index;
    }

    public RefinedType Type { get; }
    // The value with its computed field applied.
    public object Value { get; }
    // The value as the text submitted matched, without its computed field.
    public object Checked { get; }
    public string Raw { get; }

    // Set when the value belongs to a row of values: the row's other
    // values then belong to the value too.
    internal object[] Row { get; }
    internal int Index { get; }

    internal RefinedValue InRow(object[] row, int index) => new(this, row, index);

    public override string ToString() => Values.ToStr(Value);
}
