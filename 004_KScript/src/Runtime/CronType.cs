/*
 * Parses five-field cron expressions, or @-macros, into sets of allowed numbers for each field,
 * and finds the times a schedule fires. Parse normalizes the text and expands macros. It then
 * turns each field's lists, ranges and steps into a HashSet and stores the sets in a NativeText,
 * along with whether the day and weekday fields were "*". Next reads those parts back and walks
 * forward from a given moment. The next and next_times members and SameSchedule all depend on the
 * sets being stored in minute, hour, day, month, weekday order.
 */
using System.Linq;
using KScript.Metadata;

namespace KScript.Runtime;

/// <summary>The <c>cron</c> type: a cron schedule.</summary>
public sealed class CronType : NativeType
{
	public override string Name => "cron";

	public override string Description => "A cron schedule of five fields (minute hour day month weekday), or @daily, @hourly and the like.";
	public override string Example => "'*/15 9-17 * * mon-fri'";
	public override RawText RawText => RawText.Word;
	public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
	public override IReadOnlyList<string> Completions => new[] { "@hourly", "@daily", "@weekly", "@monthly", "*/15 * * * *", "0 9 * * mon-fri" };
	public override Equality Equality => Equality.By(SameSchedule);
	public override Ordering Ordering => Ordering.None;
	public override Iteration Iteration => Iteration.None;
	protected override void DeclareOperators(NativeOperators o) { }
	protected override void DeclareListMembers(NativeListMembers l) { }

	protected override void DeclareMembers(NativeMembers m)
	{
		m.Method("next", "after?: date", "The next time the schedule runs, after a date or after now.", "date",
			(t, c) => Next((NativeText) t, c.Arg(0) is DateTime after ? after : DateTime.Now),
			"""
			<let name="x" type="cron" value="'0 9 * * mon-fri'" />
			<echo>{ $x->next('2026-11-21T10:00:00'->to_date()) }</echo>
			""");
		m.Method("next_times", "count: int, after?: date", "The next few times it runs.", "list",
			(t, c) =>
			{
				var times = new List<object>();
				DateTime at = c.Arg(1) is DateTime when ? when : DateTime.Now;
				// The count is clamped to 0..1000, so a negative count gives an empty list. Each
				// search starts from the previous result, so the times strictly increase.
				for(int i = 0; i < Math.Clamp(c.Int(0), 0, 1000); i++) times.Add(at = Next((NativeText) t, at));
				return times;
			},
			"""
			<let name="x" type="cron" value="'0 9 * * mon-fri'" />
			<echo>{ $x->next_times(3, '2026-11-21T10:00:00'->to_date()) }</echo>
			""");
	}

	public override (object? Value, string? Problem) Parse(string s)
	{
		string expression = string.Join(" ", s.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
		string[] fields = (Macros.TryGetValue(expression, out string? macro) ? macro : expression).Split(' ');
		if(fields.Length != 5) return (null, "it needs five fields: minute hour day month weekday (or @daily, @hourly, ...)");

		string[] names = ["minute", "hour", "day", "month", "weekday"];
		// Weekday accepts 7 as well as 0 for Sunday; 7 is folded to 0 when values are added.
		var bounds = new[] { (0, 59), (0, 23), (1, 31), (1, 12), (0, 7) };
		var sets = new List<object>();
		for(int field = 0; field < 5; field++)
		{
			var allowed = new HashSet<int>();
			foreach(string part in fields[field].ToLowerInvariant().Split(','))
			{
				string slot = part;
				string? step = null;
				int slash = part.IndexOf('/');
				if(slash >= 0) (slot, step) = (part[..slash], part[(slash + 1)..]);

				var (low, high) = bounds[field];
				int first = low, last = high;
				if(slot != "*")
				{
					string[] edges = slot.Split('-');
					// A range with more than one dash is refused, and a single value serves as
					// both its first and last edge.
					if(edges.Length > 2 || !Value(edges[0], field, out first) || !Value(edges[edges.Length - 1], field, out last))
						return (null, "'" + part + "' isn't a " + names[field] + " (use * , - / and " + low + "-" + high + (field == 4 ? " or sun-sat" : field == 3 ? " or jan-dec" : string.Empty) + ")");
					// A lone start with a step runs to the top of the field, so minute "5/20"
					// gives 5, 25 and 45.
					if(edges.Length == 1 && step is not null) last = high;
				}
				// Numbers and names both pass through this check, which refuses out-of-range
				// values such as hour 24 and reversed ranges such as 17-9.
				if(first < low || last > high || first > last) return (null, "'" + part + "' is outside " + low + "-" + high + " for the " + names[field]);

				int stride = 1;
				// NumberStyles.None refuses signs and spaces, and a zero step is refused because
				// the expansion loop would never advance.
				if(step is not null && (!int.TryParse(step, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out stride) || stride == 0))
					return (null, "'" + step + "' isn't a step for the " + names[field]);

				// Weekday "5-7" gives 5, 6 and 0, because Sunday is stored as 0 to match
				// DayOfWeek.
				for(int value = first; value <= last; value += stride) allowed.Add(field == 4 && value == 7 ? 0 : value);
			}
			sets.Add(allowed);
		}

		return (new NativeText("cron", expression, new()
		{
			["sets"] = sets,
			["any_day"] = fields[2] == "*",
			["any_weekday"] = fields[4] == "*",
		}, null), null);
	}

	/// <summary>The next time a cron schedule runs, strictly after a moment.</summary>
	public static DateTime Next(NativeText cron, DateTime after)
	{
		var sets = Sets(cron);
		bool anyDay = (bool) cron.Part("any_day")!, anyWeekday = (bool) cron.Part("any_weekday")!;
		// Drops the seconds and adds a minute so the result is strictly after the given moment,
		// keeping its Kind.
		var t = new DateTime(after.Year, after.Month, after.Day, after.Hour, after.Minute, 0, after.Kind).AddMinutes(1);
		// The five-year cap stops a schedule that can never match, such as day 31 in month 2, from
		// looping forever.
		var limit = t.AddYears(5);

		while(t < limit)
		{
			// Checks run from coarse to fine, and each miss jumps to the start of the next month,
			// day or hour. The first moment that passes every check is therefore the earliest
			// matching minute.
			if(!sets[3].Contains(t.Month)) { t = new DateTime(t.Year, t.Month, 1, 0, 0, 0, t.Kind).AddMonths(1); continue; }

			bool day = sets[2].Contains(t.Day), weekday = sets[4].Contains((int) t.DayOfWeek);
			// When both day and weekday are restricted, either one may match, so "0 0 13 * 5"
			// fires on the 13th and on every Friday; when only one is restricted, that one alone
			// decides.
			bool onDay = anyDay && anyWeekday ? true : anyDay ? weekday : anyWeekday ? day : day || weekday;
			if(!onDay) { t = t.Date.AddDays(1); continue; }

			// Jumps to the top of the next hour; counting hours from midnight rolls into the next
			// day after hour 23.
			if(!sets[1].Contains(t.Hour)) { t = t.Date.AddHours(t.Hour + 1); continue; }
			if(!sets[0].Contains(t.Minute)) { t = t.AddMinutes(1); continue; }
			return t;
		}

		throw new KScriptException($"The cron schedule '{cron.Text}' never runs.", "Value", null);
	}

	// -- shared ------------------------------------------------------------

	private static readonly Dictionary<string, string> Macros = new(StringComparer.OrdinalIgnoreCase)
	{
		["@yearly"] = "0 0 1 1 *", ["@annually"] = "0 0 1 1 *", ["@monthly"] = "0 0 1 * *", ["@weekly"] = "0 0 * * 0", ["@daily"] = "0 0 * * *", ["@midnight"] = "0 0 * * *", ["@hourly"] = "0 * * * *",
	};

	private static readonly string[] Months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };
	private static readonly string[] Days = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };

	/// <summary>
	/// Casts the stored list back to an array indexed from 0 for minute to 4 for weekday.
	/// </summary>
	private static HashSet<int>[] Sets(NativeText cron) => ((List<object>) cron.Part("sets")!).Cast<HashSet<int>>().ToArray();
	private static bool SameSchedule(object? a, object? b) { var (x, y) = ((NativeText) a!, (NativeText) b!); return x.Text == y.Text || (Equals(x.Part("any_day"), y.Part("any_day")) && Equals(x.Part("any_weekday"), y.Part("any_weekday")) && Sets(x).Zip(Sets(y)).All(p => p.First.SetEquals(p.Second))); }

	/// <summary>One field, by number or name.</summary>
	private static bool Value(string text, int field, out int value)
	{
		if(int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value)) return true;
		// Names give months 1..12 and weekdays 0..6; any other field, or an unknown name, fails.
		value = field == 3 ? Array.IndexOf(Months, text) + 1 : field == 4 ? Array.IndexOf(Days, text) : -1;
		// Array.IndexOf returns -1 for an unknown name, which becomes 0 after the month offset,
		// hence the different thresholds for months and weekdays.
		return value > (field == 3 ? 0 : -1);
	}
}
