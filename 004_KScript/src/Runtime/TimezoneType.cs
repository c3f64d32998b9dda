/*
 * Describes the timezone native type. Parse accepts any name ProjectConfig.FindZone resolves and
 * stores the zone under its IANA id where it has one. The offset field looks the zone up again
 * from that stored text and gives its offset at the host's current time.
 */
using KScript.Projects;

namespace KScript.Runtime;

/// <summary>A time zone by its IANA name, such as Europe/London or UTC.</summary>
public sealed class TimezoneType : NativeType
{
    public override string Name => "timezone";
    public override string Description => "A time zone by its IANA name, such as Europe/London, America/New_York or UTC.";
    public override string Example => "Europe/London";
    public override RawText RawText => RawText.Slash;
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.ByText;
    public override Iteration Iteration => Iteration.None;
    public override IReadOnlyList<string> StringMethods => [];
    public override IReadOnlyList<string> Completions => ["UTC", "Europe/London", "Europe/Paris", "America/New_York", "America/Los_Angeles", "Asia/Tokyo"];

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        // The stored text is a name FindZone already resolved in Parse. The host's Now is turned
        // to UTC first, so the offset is the one in force at that instant, daylight saving
        // included.
        m.Field("offset", "duration", "How far ahead of UTC it is now (behind when negative).",
            (t, i) => ProjectConfig.FindZone(((NativeText)t).Text)!.GetUtcOffset(i.Host.Now.ToUniversalTime()));
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        var text = s.Trim();
        if (text.Length == 0) return (null, "it is empty");
        if (ProjectConfig.FindZone(text) is not { } zone) return (null, $"'{text}' isn't a known time zone, such as Europe/London or UTC");
        // Windows names are read too, but a time zone is kept under its IANA name.
        var name = zone.HasIanaId ? zone.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;
        return (new NativeText(Name, name), null);
    }
}
