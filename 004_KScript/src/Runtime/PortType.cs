/*
 * Defines the port native type, which parses text to a whole number from 1 to 65535 and stores it
 * as a double; that is why its equality and ordering cast both sides to double.
 */
using System.Globalization;

namespace KScript.Runtime;

/// <summary>
/// A network port: a whole number from 1 to 65535.
/// </summary>
public sealed class PortType : NativeType
{
    public override string Name => "port";
    public override bool HasLiteralForm => true;
    public override string Description => "A network port, a whole number from 1 to 65535.";
    public override string Example => "8080";
    public override RawText RawText => RawText.Word;
    public override bool TakesNumbers => true;
    public override bool TakesBareWords => false;
    public override IReadOnlyList<string> StringMethods => [];
    public override IReadOnlyList<string> Completions => ["80", "443", "8080", "3000", "5432"];
    public override Equality Equality => Equality.By((a, b) => (double)a! == (double)b!);
    public override Ordering Ordering => Ordering.By((a, b) => ((double)a!).CompareTo((double)b!));
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }
    protected override void DeclareMembers(NativeMembers m) { }

    /// <summary>
    /// NumberStyles.None rejects signs, decimals and group separators, so '+80', '80.0' and '8,080'
    /// get the whole-number message, as does text too large for an int. '0' and '65536' parse but
    /// fail the range check, and '08080' is read as 8080.
    /// </summary>
    public override (object? Value, string? Problem) Parse(string s) =>
        int.TryParse(s.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            ? port is >= 1 and <= 65535 ? ((object?)(double)port, null) : (null, "it must be from 1 to 65535")
            : (null, "it must be a whole number from 1 to 65535");
}
