namespace KScript.Runtime;

using System.Globalization;
using KScript.Syntax.Markup;
using static System.Globalization.CultureInfo;

/// Same: the argument type of Narrow, which turns a wider type into an equal type which carries a value.
public sealed class SameSymbol : ICallable {
    /// <summary>
    /// The unnarrowed symbol. The constructor is private, so every narrowed symbol comes from
    /// calling this one.
    /// </summary>
    public static readonly SameSymbol Plain = new(null);

    SameSymbol(object? narrowed) { Narrowed = narrowed; }

    /// The value the type carries, or null when the type is written plainly, for instance -> Narrow(Same).
    public object? Narrowed { get; }

    public string Name => "same";

    public object Call(CallContext call) {
        // A narrowed symbol can't be called again, and exactly one positional argument is allowed.
        if (Narrowed != null || call.Args.Count != 1 || call.Named.Count > 0)
            throw call.Error(MaskContract.SameTakesOne, "Argument");
        var value = Values.Unwrap(call.Args[0]);
        // Null, any and another same are rejected, so narrowing never nests.
        if (value == null || value is AnySymbol || value is SameSymbol)
            throw call.Error(MaskContract.SameTakesOne, "Argument");
        return new SameSymbol(value);
    }

    public override string ToString() => Narrowed == null ? Name : Name + "(" + Values.Describe(Narrowed) + ")";
}
