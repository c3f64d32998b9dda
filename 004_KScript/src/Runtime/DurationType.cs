using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Grammar;

namespace KScript.Runtime;

/// <summary>
/// A length of time, written 1h30m, 90s, 2d or 3y6mo and carried as a length and a number of months. The
/// two stay apart because they behave differently in date arithmetic: a length has a fixed length, a month
/// doesn't, and $date + 1mo had better be the same on the 31st as on the 9th. ISO 8601 (PT1H30M) parses too.
/// </summary>
public sealed class DurationType : NativeType
{
    // The most months a duration may count: 9999 years.
    private const int MaxMonths = 119_988;
    /// <summary>
    /// Kept largest first: FixedText takes each unit greedily in this order and stops at 's', so
    /// 90061 seconds reads 1d1h1m1s. There are no months here, because they are held apart and
    /// printed by Text.
    /// </summary>
    private static readonly (char Unit, double Seconds)[] Units =
        [('w', 7 * 24 * 60 * 60d), ('d', 24 * 60 * 60d), ('h', 60 * 60d), ('m', 60d), ('s', 1d)];

    // The unit words and their lengths in seconds, from the lexicon.
    private static readonly Dictionary<string, double> UnitNames = Lexicon.DurationUnits
        .ToDictionary(u => u.Unit, u => u.Seconds, StringComparer.Ordinal);

    // The calendar unit words and the number of months each stands for.
    private static readonly Dictionary<string, int> CalendarUnitNames = Lexicon.CalendarUnits
        .ToDictionary(u => u.Unit, u => u.Months, StringComparer.Ordinal);

    /// <inheritdoc />
    public override string Name => "duration";

    /// <inheritdoc />
    public override bool HasLiteralForm => true;

    /// <inheritdoc />
    public override string Description => "A length of time: 1h30m, 90s, 2d, 5y10mo or ISO 8601 such as PT1H30M. " +
                                          "Kept in its short form.";

    /// <inheritdoc />
    public override string Example => "1h30m";

    /// <inheritdoc />
    public override RawText RawText => RawText.Word;

    /// <inheritdoc />
    public override bool TakesNumbers => true;

    /// <inheritdoc />
    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;

    /// <inheritdoc />
    public override IReadOnlyList<string> Completions => ["30s", "5m", "1h", "1h30m", "1d", "1w", "1mo", "1y"];

    /// <inheritdoc />
    public override Equality Equality => Equality.ByText;

    /// <inheritdoc />
    public override Ordering Ordering => Ordering.By(Compare);

    /// <inheritdoc />
    public override Iteration Iteration => Iteration.None;

    /// <inheritdoc />
    protected override void DeclareOperators(NativeOperators o) => o
        .Binary("+", "duration", "duration", "duration", "The two lengths added: 1h + 30m is 1h30m.",
            (a, b) => Of(Months(a) + Months(b), Seconds(a) + Seconds(b)))
        .Binary("-", "duration", "duration", "duration", "The second length taken from the first: 1h - 15m is 45m.",
            (a, b) => Of(Months(a) - Months(b), Seconds(a) - Seconds(b)))
        .Binary("*", "duration", "number", "duration", "The length times a number: 30m * 3 is 1h30m.",
            (a, b) => Times(a, (double)b!))
        .Binary("*", "number", "duration", "duration", "The length times a number: 3 * 30m is 1h30m.",
            (a, b) => Times(b, (double)a!))
        .Binary("/", "duration", "number", "duration", "The length split into equal parts: 1h / 4 is 15m.",
            (a, b) => Of(Fixed(a, "/") / Divisor((double)b!)))
        .Binary("/", "duration", "duration", "number", "How many times the second length fits in the first: 1h / 15m is 4.",
            (a, b) => Fixed(a, "/") / Divisor(Fixed(b, "/")))
        .Binary("%", "duration", "duration", "duration", "What is left over after the second length fits in the first as many times as it can: 1h10m % 30m is 10m.",
            (a, b) => Of(Fixed(a, "%") % Divisor(Fixed(b, "%"))))
        .Binary("~/", "duration", "duration", "number", "How many whole times the second length fits in the first: 2h10m ~/ 25m is 5.",
            (a, b) => Math.Floor(Fixed(a, "~/") / Divisor(Fixed(b, "~/"))))
        .Binary("%%", "duration", "duration", "duration", "Where the first length lands on a clock of the second, wrapping round: -15m %% 1h is 45m.",
            (a, b) => Of(Interpreter.Mod(Fixed(a, "%%"), Divisor(Fixed(b, "%%")))))
        .Binary("+", "date", "duration", "date", "The date this long after: @now() + 1h, @today() + 1mo.",
            (a, b) => Move((DateTime)a!, b, 1))
        .Binary("+", "duration", "date", "date", "The date this long after: 1h + @now().",
            (a, b) => Move((DateTime)b!, a, 1))
        .Binary("-", "date", "duration", "date", "The date this long before: @now() - 1d, @today() - 1y.",
            (a, b) => Move((DateTime)a!, b, -1))
        .Negate("duration", "The same length the other way: -1h.", v => Of(-Months(v), -Seconds(v)))
        .Range("date", "duration", "Dates from the start up to (not including) the end, a step apart: " +
                                   "$monday..$saturday step 1d, or step 1mo for each month. Without a step, a day " +
                                   "apart. $monday..=$sunday takes in the end.", DateRange)
        .Falsy("0s is false; every other length is true.", v => Seconds(v) == 0 && Months(v) == 0);

    /// <inheritdoc />
    protected override void DeclareMembers(NativeMembers m) => m
        .Field("seconds", "number", "The length in seconds: 5400 for 1h30m.",
            (t, _) => Fixed(t, null), "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x.seconds }</echo>")
        .Field("minutes", "number", "The length in minutes: 90 for 1h30m.",
            (t, _) => Fixed(t, null) / 60, "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x.minutes }</echo>")
        .Field("hours", "number", "The length in hours: 1.5 for 1h30m.",
            (t, _) => Fixed(t, null) / 3600, "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x.hours }</echo>")
        .Field("days", "number", "The length in days: 1.5 for 1d12h.",
            (t, _) => Fixed(t, null) / 86400, "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x.days }</echo>")
        .Field("ms", "number", "The length in milliseconds.",
            (t, _) => Fixed(t, null) * 1000, "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x.ms }</echo>")
        .Method("iso", string.Empty, "The length in ISO 8601: PT1H30M.", "string",
            (t, _) => Iso(t), "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x->iso() }</echo>")
        .Method("after", "time?: date", "The time this long after a date, or after now.", "date",
            (t, c) => Move(c.Arg(0) as DateTime? ?? DateTime.Now, t, 1),
            "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x->after('2026-11-21T09:00:00'->to_date()) }</echo>")
        .Method("before", "time?: date", "The time this long before a date, or before now.", "date",
            (t, c) => Move(c.Arg(0) as DateTime? ?? DateTime.Now, t, -1),
            "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x->before('2026-11-21T09:00:00'->to_date()) }</echo>")
        .Method("add", "other: duration", "The two lengths added: 1h30m->add(45m) is 2h15m.", "duration",
            (t, c) => Of(Months(t) + Months(Other(c)), Seconds(t) + Seconds(Other(c))),
            "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x->add(45m) }</echo>")
        .Method("subtract", "other: duration", "The second length taken from this one: 1h30m->subtract(45m) is 45m.",
            "duration", (t, c) => Of(Months(t) - Months(Other(c)), Seconds(t) - Seconds(Other(c))),
            "<let name=\"x\" type=\"duration\" value=\"'1h30m'\" />\n<echo>{ $x->subtract(45m) }</echo>");

    // The duration argument of add and subtract.
    private object Other(CallContext c)
    {
        // A null from Coerce means the argument couldn't be taken as a duration. The message shows
        // what was actually passed.
        object? value = Coerce(c.Arg(0));

        if (value == null)
        {
            throw new KScriptException($"{c.Display} needs a duration, such as 30m, not {Values.Describe(c.Arg(0))}.", "Type");
        }

        return value;
    }

    /// <inheritdoc />
    protected override void DeclareListMembers(NativeListMembers l)
    {
    }

    /// <inheritdoc />
    public override (object? Value, string? Problem) Parse(string s)
    {
        string t = s.Trim();

        if (t.Length == 0)
        {
            return (null, "it is empty");
        }

        // A bare number counts as seconds, so "90" is 90s. This runs before the sign is stripped,
        // so "-90" is read here too.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double bare))
        {
            return (Of(bare), null);
        }

        // One leading minus covers every part, so -1h30m is -5400 seconds. A minus further in
        // fails the number scan below.
        bool negative = t.StartsWith('-');

        if (negative)
        {
            t = t[1..];
        }

        int sign = negative ? -1 : 1;

        // Checked after the sign is removed, so -PT1H is accepted. Upper-casing lets pt1h30m
        // through as well.
        if (t.StartsWith('P') || t.StartsWith('p'))
        {
            return ParseIso(t.ToUpperInvariant(), sign);
        }

        double total = 0;
        int months = 0;
        int i = 0;
        // Spaces are removed and letters lowered, so "1H 30M" reads as 1h30m.
        string text = t.Replace(" ", string.Empty).ToLowerInvariant();

        // Reached by an input of just "-", which is empty once the sign is taken off.
        if (text.Length == 0)
        {
            return (null, "it is empty");
        }

        while (i < text.Length)
        {
            int start = i;

            while (i < text.Length && (char.IsAsciiDigit(text[i]) || text[i] == '.'))
            {
                i++;
            }

            // Nothing was scanned when a unit has no number in front of it, as in h30m. A second
            // dot, as in 1.2.3h, fails TryParse.
            if (i == start || !double.TryParse(text.AsSpan(start, i - start), NumberStyles.Float,
                                               CultureInfo.InvariantCulture, out double amount))
            {
                return (null,
                    "write it as numbers with units, such as 1h30m, 90s, 2d or 1y6mo (units y, mo, w, d, h, m, s, ms)");
            }

            int unitStart = i;

            // The whole run of letters is the unit, so mo and ms are read as themselves rather
            // than as m followed by a letter.
            while (i < text.Length && char.IsAsciiLetter(text[i]))
            {
                i++;
            }

            string unit = text[unitStart..i];

            // A year and a month aren't a length of seconds. $order->created + 1mo has to be the same
            // day a month on, which is why the count is kept over there and not folded up here.
            if (CalendarUnitNames.TryGetValue(unit, out int calendar))
            {
                // The written count is tested, not the months it makes, so 0.5y is refused even
                // though it would come to 6 months.
                if (amount != Math.Floor(amount))
                {
                    return (null, $"{text[start..i]} isn't a whole number of " +
                                  $"{(unit == "y" ? "years" : "months")}; a month has no fixed length to split");
                }

                // Capped just past the limit, so a huge count can't overflow before the check below.
                months += (int)Math.Min(amount * calendar, MaxMonths + 1);
            }
            else if (UnitNames.TryGetValue(unit, out double secs))
            {
                // Units may repeat and come in any order: 1h1h is 2h, and 30m1h is 1h30m.
                total += amount * secs;
            }
            else
            {
                // An empty unit means a number ended the text or had no letters after it, as in
                // 1h30.
                return (null, unit.Length == 0
                    ? $"{amount} needs a unit (y, mo, w, d, h, m, s or ms)"
                    : $"'{unit}' isn't a unit (use y, mo, w, d, h, m, s or ms)");
            }
        }

        // Tested only once every part is summed. Seconds have no limit.
        if (months > MaxMonths)
        {
            return (null, "it is longer than 9999 years");
        }

        // The sign goes on both parts: -1mo1d is -1 month and -86400 seconds.
        return (Of(sign * months, sign * total), null);
    }

    private static (object? Value, string? Problem) ParseIso(string t, int sign)
    {
        // Years and months are taken out by the pattern because TimeSpan can't carry them. The
        // rest goes to XmlConvert with a P put back, so P1Y2M3DT4H leaves P3DT4H. An M before any
        // T is months; after the T it is minutes. The digit limits keep int.Parse within range:
        // 99999 * 12 + 999999 is 2199987.
        Match whole = Regex.Match(t, @"^P(?:(\d{1,5})Y)?(?:(\d{1,6})M)?(.*)$");
        // A failed match reports every group as unsuccessful, so years and months are 0 and the
        // check below rejects it.
        int years = whole.Groups[1].Success
            ? int.Parse(whole.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        int months = whole.Groups[2].Success
            ? int.Parse(whole.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        string clock = whole.Groups[3].Value;
        double total = 0;

        // The last clause refuses a bare P. P0Y still passes, because its group matched.
        if (!whole.Success || years * 12 + months > MaxMonths ||
            (clock.Length > 0 && !TryIsoSeconds("P" + clock, out total)) ||
            (clock.Length == 0 && years == 0 && months == 0 &&
             !whole.Groups[1].Success && !whole.Groups[2].Success))
        {
            return (null, "it isn't an ISO 8601 duration such as PT1H30M or P1Y2M");
        }

        return (Of(sign * (years * 12 + months), sign * total), null);
    }

    private static bool TryIsoSeconds(string t, out double seconds)
    {
        // XmlConvert throws on a bad form. This turns that into false so ParseIso can return its
        // own message.
        try
        {
            seconds = XmlConvert.ToTimeSpan(t).TotalSeconds;
            return true;
        }
        catch (FormatException)
        {
            seconds = 0;
            return false;
        }
    }

    /// <summary>A plain length, in seconds.</summary>
    public static NativeText Of(double seconds) => Of(0, seconds);

    /// <summary>
    /// A length and a number of calendar months. The two are kept apart because they behave differently:
    /// a length has a fixed length, a month doesn't, and $date + 1mo has to be the same on the 31st as on
    /// the 9th.
    /// </summary>
    public static NativeText Of(int months, double seconds) =>
        new("duration", Text(months, seconds), new()
        {
            ["seconds"] = seconds,
            ["months"] = (double)months
        });

    /// <summary>
    /// Every value built by Of carries both parts. Seconds has no fallback, unlike Months.
    /// </summary>
    public static double Seconds(object? duration) => (double)((NativeText)duration!).Part("seconds")!;

    public static int Months(object? duration)
    {
        return ((NativeText)duration!).Part("months") is double calendar ? (int)calendar : 0;
    }

    /// <summary>
    /// The length in seconds of a duration that counts no calendar months; one that does has no fixed
    /// length, so it is refused.
    /// </summary>
    public static double Fixed(object? duration, string? op)
    {
        // Any month count is refused, even with no seconds. A null op is field access, so its
        // message points to date arithmetic instead.
        if (Months(duration) != 0)
        {
            string text = ((NativeText)duration!).Text;

            throw new KScriptException(op == null
                ? $"{text} counts calendar months, which have no fixed length. Years and months move " +
                  $"dates ($date + {text}); use days or weeks for a fixed length."
                : $"'{op}' needs a fixed length, but {text} counts calendar months, which vary. Use days or weeks.",
                "Type");
        }

        return Seconds(duration);
    }

    public static DateTime Move(DateTime date, object? duration, int sign)
    {
        // Months go first, then seconds, and the order changes the result. In a non-leap year, Jan
        // 30 + 1mo1d is Feb 28 then Mar 1; taken the other way it would be Jan 31 then Feb 28.
        return Values.ShiftDate(() => date
            .AddMonths(sign * Months(duration))
            .AddSeconds(sign * Seconds(duration)));
    }

    private static NativeText Times(object? duration, double by)
    {
        // The months must stay whole: 6mo * 0.5 is 3mo, but 1mo * 0.5 is refused. Seconds scale
        // freely.
        double months = Months(duration) * by;

        if (months != Math.Floor(months))
        {
            throw new KScriptException($"{((NativeText)duration!).Text} * {Values.FormatNumber(by)} isn't a whole " +
                                       "number of months.", "Type");
        }

        // Beyond this the months would no longer fit the limit a duration is held to.
        if (Math.Abs(months) > MaxMonths)
        {
            throw new KScriptException("A duration can't be longer than 9999 years.", "Argument");
        }

        return Of((int)months, Seconds(duration) * by);
    }

    private static int Compare(object? a, object? b)
    {
        // With equal months the seconds decide, so 1mo1h sorts before 1mo2h, and 1y equals 12mo.
        if (Months(a) == Months(b))
        {
            return Seconds(a).CompareTo(Seconds(b));
        }

        // Durations of months alone compare by their months.
        if (Seconds(a) == 0 && Seconds(b) == 0)
        {
            return Months(a).CompareTo(Months(b));
        }

        // Mixed cases such as 1mo against 30d have no order.
        throw new KScriptException($"{((NativeText)a!).Text} and {((NativeText)b!).Text} can't be put in " +
                                   $"order: a month has no fixed length.", "Type");
    }

    private static string Iso(object? duration)
    {
        // XmlConvert writes the seconds alone, e.g. PT1H30M, or PT0S for zero.
        // Rounded to milliseconds as the text is, so 0.7d reads PT16H48M.
        string clock = XmlConvert.ToString(TimeSpan.FromSeconds(Math.Round(Seconds(duration), 3)));
        int months = Months(duration);

        if (months == 0)
        {
            return clock;
        }

        // When months are present the sign comes from the months only.
        bool negative = months < 0;
        months = Math.Abs(months);
        string calendar = (months / 12 > 0 ? $"{months / 12}Y" : string.Empty) +
                          (months % 12 > 0 ? $"{months % 12}M" : string.Empty);
        // The sign and the P are cut off so the clock can follow the calendar part. 14 months and
        // 5400 seconds give P1Y2M then T1H30M, making P1Y2MT1H30M.
        string part = clock.TrimStart('-')[1..];

        // A zero clock is dropped, so 14 months alone reads P1Y2M.
        return (negative ? "-" : string.Empty) + "P" + calendar + (part is "T0S" or "0D" ? string.Empty : part);
    }

    /// <summary>How a length reads back, such as 1h30m; 0s for none.</summary>
    public static string Text(double seconds) => Text(0, seconds);

    /// <summary>How a length and its months read back, such as 1y2mo30m; 0s for an empty one.</summary>
    public static string Text(int months, double seconds)
    {
        // Equality is by this text, so it has to be canonical: 90m and 1h30m both read 1h30m and
        // are therefore equal.
        if (months == 0)
        {
            return FixedText(seconds);
        }

        // 14 months reads 1y2mo and -14 reads -1y2mo. A zero year or month count is left out, so
        // 12 months reads 1y.
        string calendar = (months < 0 ? "-" : string.Empty) + (Math.Abs(months) / 12 > 0 ? $"{Math.Abs(months) / 12}y" : string.Empty) +
                          (Math.Abs(months) % 12 > 0 ? $"{Math.Abs(months) % 12}mo" : string.Empty);

        if (seconds == 0)
        {
            return calendar;
        }

        // A length of the other sign is set apart with its own sign: 1mo -30d.
        if (Math.Sign(seconds) != Math.Sign(months))
        {
            return calendar + " " + FixedText(seconds);
        }

        // With the same sign, the calendar's minus covers both parts, as Parse's single leading
        // minus does: -1mo1h.
        return calendar + FixedText(Math.Abs(seconds));
    }

    private static string FixedText(double seconds)
    {
        if (seconds == 0)
        {
            return "0s";
        }

        StringBuilder text = new(seconds < 0 ? "-" : string.Empty);
        // Whole milliseconds first, so 0.7d (60479.99999... seconds) reads 16h48m, not 16h47m60s.
        double rest = Math.Round(Math.Abs(seconds), 3);

        foreach ((char unit, double size) in Units)
        {
            // Seconds keep their fraction instead of being floored, and 's' is the last unit, so
            // the loop ends here.
            if (unit == 's')
            {
                // Rounded to three places so milliseconds show as a fraction (1.5s). Rounding
                // also hides float residue left by the subtractions above.
                double rounded = Math.Round(rest, 3);

                if (rounded > 0)
                {
                    text.Append(rounded.ToString(CultureInfo.InvariantCulture)).Append('s');
                }
                else if (text.Length <= 1)
                {
                    return "0s";
                }

                break;
            }

            // 5400 gives no weeks or days, then 1h with 1800 left, then 30m with nothing left, so
            // no seconds are written.
            double count = Math.Floor(rest / size);

            if (count > 0)
            {
                text.Append(count.ToString(CultureInfo.InvariantCulture)).Append(unit);
                rest -= count * size;
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Every division and remainder passes its divisor through here, so 1h / 0 raises a Math error
    /// rather than giving Infinity or NaN.
    /// </summary>
    private static double Divisor(double divisor) => divisor == 0
        ? throw new KScriptException("Division by zero.", "Math") : divisor;

    private static IEnumerable<object?> DateRange(object? start, object? end, object? step, bool inclusive)
    {
        DateTime from = (DateTime)start!;
        DateTime to = (DateTime)end!;

        if (step != null && Months(step) != 0)
        {
            int months = Months(step);

            if (Seconds(step) != 0)
            {
                // The step counts months, so Fixed always throws here: a mixed step such as 1mo1d
                // is refused with the step message.
                Fixed(step, "step");
            }

            // Counted from the start rather than repeatedly adding a month: Jan 31 + 1mo is Feb 28, and
            // adding on from there would carry the following month on Feb 28 and every one of them after.
            for (int i = 0; ; i++)
            {
                // The i-th date is the start plus i months: from Jan 31 that is Feb 28, Mar 31,
                // Apr 30.
                DateTime result = Move(from, Of(months * i, 0), 1);

                // The step's sign sets the direction. If the start is already past the end, the
                // first test ends the range with nothing yielded.
                if (months > 0 ? inclusive ? result > to : result >= to : inclusive ? result < to : result <= to)
                {
                    yield break;
                }

                yield return result;
            }
        }

        // With no step a date range walks day by day.
        double seconds = step == null ? (to >= from ? 86400 : -86400) : Seconds(step);

        // A zero step would never reach the end.
        if (seconds == 0)
        {
            throw new KScriptException("A range can't have a step of 0s.", "Argument");
        }

        // A step pointing away from the end yields nothing, unless the range is inclusive and the
        // start equals the end.
        for (DateTime at = from;
             seconds > 0 ? at < to || (inclusive && at == to) : at > to || (inclusive && at == to);
             at = at.AddSeconds(seconds))
        {
            yield return at;
        }
    }
}
