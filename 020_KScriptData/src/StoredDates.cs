using System.Threading;
using KScript.Projects;

namespace KScript.Data;

// SPEC.md section 5: a datetime names a clock reading, not an instant; the zone in which that reading was taken rides
// with it.
//
// WHY the zone is a declaration rather than anything read from a column: SQLite, PostgreSQL and MySQL agree on neither
// the offset on a read nor the literal a write accepts, so the stored text carries no zone and a value cannot return to
// the reader as it was given. `zone` keeps the zone itself, and defaults to the project's own zone.
internal static class StoredDates {
	/// <summary>
	/// Being AsyncLocal, a zone set in one async flow does not leak into another. When it is unset,
	/// reads fall back to the project's default.
	/// </summary>
	static readonly AsyncLocal<TimeZoneInfo?> zone = new();

	internal static TimeZoneInfo Zone {
		get => zone.Value ?? ProjectConfig.DefaultZone;
		set => zone.Value = value;
	}

	/// <summary>
	/// Only a Utc value is read as UTC; Local and Unspecified values are both taken as machine
	/// readings. The result is Unspecified because the stored text carries no zone.
	/// </summary>
	internal static DateTime ToStored(DateTime value)
		=> Move(value, value.Kind == DateTimeKind.Utc ? TimeZoneInfo.Utc : Machine(), Zone, DateTimeKind.Unspecified);

	internal static DateTime FromStored(DateTime stored)
		=> Move(stored, Zone, Machine(), DateTimeKind.Local);

	static DateTime Move(DateTime value, TimeZoneInfo from, TimeZoneInfo to, DateTimeKind kind) {
		DateTime clock = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
		// When both sides are the same zone, the reading is returned unchanged and only its kind
		// is relabelled.
		if (from.Equals(to) || from.Id == to.Id) return DateTime.SpecifyKind(clock, kind);
		// WHY a gap is moved across by the rule that made it: a reading inside a spring-forward gap names no instant, and
		// `ConvertTime` throws on one rather than crossing it. The zone owns its gaps, so they are crossed by that rule's
		// delta; where no rule gives one, an hour.
		if (from.IsInvalidTime(clock)) clock = clock.Add(Skipped(from, clock));
		return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(clock, from, to), kind);
	}

	/// <summary>
	/// Example: 02:30 on a spring-forward night under a rule with a one-hour delta becomes 03:30
	/// before conversion. The rule is matched by date alone.
	/// </summary>
	static TimeSpan Skipped(TimeZoneInfo zone, DateTime clock) {
		foreach (TimeZoneInfo.AdjustmentRule rule in zone.GetAdjustmentRules())
			if (clock.Date >= rule.DateStart && clock.Date <= rule.DateEnd && rule.DaylightDelta != TimeSpan.Zero) return rule.DaylightDelta.Duration();
		return TimeSpan.FromHours(1);
	}

	/// <summary>
	/// This is a replaceable delegate, so the machine's zone can be substituted without changing
	/// TimeZoneInfo.Local.
	/// </summary>
	internal static Func<TimeZoneInfo> Machine = () => TimeZoneInfo.Local;
}
