namespace KScript.Runtime;

/// <summary>
/// The value written as <c>any</c>.
/// </summary>
public sealed class AnySymbol
{
    /// <summary>Its only value.</summary>
    public static readonly AnySymbol Instance = new();

    /// <summary>
    /// Private so Instance stays the only one, and any can be recognised by reference.
    /// </summary>
    private AnySymbol()
    {
    }

    /// <summary>Written back as <c>any</c>.</summary>
    public override string ToString() => "any";
}
