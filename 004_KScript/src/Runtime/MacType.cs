/*
 * Reads a MAC address written with colons, dashes, dots or no separators, and stores it in one
 * form: six lower-case hex pairs joined by colons. It is compared and ordered as that text.
 */
namespace KScript.Runtime;

/// <summary>A network card's MAC address: six bytes, written aa:bb:cc:dd:ee:ff.</summary>
public sealed class MacType : NativeType
{
    public override string Name => "mac";
    public override string Description => "A MAC address, six bytes: 00:1a:2b:3c:4d:5e. Dashes and dots are read too; stored lower case with colons.";
    public override string Example => "00:1a:2b:3c:4d:5e";
    public override RawText RawText => RawText.Word;
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.ByText;
    public override Iteration Iteration => Iteration.None;
    public override IReadOnlyList<string> StringMethods => [];
    public override IReadOnlyList<string> Completions => [];

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }
    protected override void DeclareMembers(NativeMembers m) { }

    public override (object? Value, string? Problem) Parse(string s)
    {
        // Separators are dropped wherever they appear, not only between pairs, so 001A.2B3C.4D5E
        // and 00-1a-2b-3c-4d-5e give the same 12 digits.
        var digits = new string(s.Trim().Where(c => c is not (':' or '-' or '.')).ToArray());
        if (digits.Length != 12) return (null, "a MAC address has 12 hex digits, such as 00:1a:2b:3c:4d:5e");
        // FirstOrDefault yields '\0' when every character is hex, so any other result is the first
        // bad character, and the message quotes it.
        if (digits.FirstOrDefault(c => !Uri.IsHexDigit(c)) is var bad and not '\0') return (null, $"'{bad}' isn't a hex digit (0-9, a-f)");
        // Pairs are cut from the 12 digits in order: 001A2B3C4D5E becomes 00:1a:2b:3c:4d:5e.
        var text = string.Join(":", Enumerable.Range(0, 6).Select(i => digits.Substring(i * 2, 2).ToLowerInvariant()));
        return (new NativeText(Name, text), null);
    }
}
