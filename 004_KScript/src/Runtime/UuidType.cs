/*
 * Describes the uuid native type and leaves parsing and the version number to UuidValue. Parse
 * turns TryParse's outcome into the value-or-problem pair, and the version field reads the parsed
 * value's Version as a double.
 */
namespace KScript.Runtime;

/// <summary>A UUID (RFC 9562): 8-4-4-4-12 hex digits, stored lower case. @uuid() makes one.</summary>
public sealed class UuidType : NativeType
{
    public override string Name => "uuid";
    public override string Description => "A UUID, such as 0190a6f4-8a3c-7d2e-9b1f-3c4d5e6f7a8b. Read case-insensitively, stored lower case.";
    public override string Example => "0190a6f4-8a3c-7d2e-9b1f-3c4d5e6f7a8b";
    public override RawText RawText => RawText.Word;
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.ByText;
    public override Iteration Iteration => Iteration.None;
    public override IReadOnlyList<string> StringMethods => [];
    public override IReadOnlyList<string> Completions => [];

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m) =>
        m.Field("version", "number", "Its version: 4 for a random UUID, 7 for a time-ordered one, 0 for the nil UUID.",
            (t, _) => (double)((UuidValue)t).Version);

    /// <summary>
    /// On failure the reason TryParse gives becomes the problem text, so the message wording comes
    /// from UuidValue.
    /// </summary>
    public override (object? Value, string? Problem) Parse(string s) =>
        UuidValue.TryParse(s, out var uuid, out var reason) ? (uuid, null) : (null, reason);
}
