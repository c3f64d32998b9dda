/*
 * Registers the script-level methods and fields for numbers and dates on a PackageBuilder. Each is
 * a lambda that receives the value and a CallContext for its arguments and errors. Whole numbers
 * held as BigInteger keep their exact form through the rounding and sign methods, while the other
 * number methods work on N's conversion. Calendar arithmetic goes to AddCalendar with a sign of 1
 * or -1. Two map helpers, SelectKeys and DeepMerge, return new dictionaries that use the source
 * map's key comparer and leave their arguments unchanged.
 */
using System.Collections;
using System.Numerics;
using System.Security.Cryptography;

namespace KScript.Runtime;

/// <summary>The core library: numbers, strings, lists, maps, sets, bytes, dates and result checks.</summary>
public sealed partial class CorePackage : KScriptPackage
{
    /// <summary>
    /// Keeps only the listed keys when keep is true, or drops them when it is false; keys absent
    /// from the map are ignored. With map {a:1, b:2}, keys [a] and keep false, the result is {b:2}.
    /// </summary>
    private static Dictionary<string, object> SelectKeys(Dictionary<string, object> map, IEnumerable<object> keys,
        bool keep)
    {
        // The set uses the map's own comparer, so keys match exactly as the map would match them.
        HashSet<string> requested = keys.Select(Values.ToStr).ToHashSet(map.Comparer);
        return map.Where(entry => requested.Contains(entry.Key) == keep)
            .ToDictionary(entry => entry.Key, entry => entry.Value, map.Comparer);
    }

    /// <summary>
    /// On a clash the right side wins, except when both values are maps, which are merged in turn:
    /// {a:{x:1, y:2}} with {a:{y:3}} gives {a:{x:1, y:3}}. A map on the left replaced by a non-map
    /// on the right is simply overwritten.
    /// </summary>
    private static Dictionary<string, object> DeepMerge(
        Dictionary<string, object> left, Dictionary<string, object> right, CallContext call, int depth)
    {
        // Bounds the recursion so a very deeply nested map becomes a script error instead of
        // exhausting the stack.
        if (depth >= 128)
            throw call.Error($"Maps are nested too deeply to merge.");
        // Copying left keeps it untouched and makes right's keys look up through left's comparer.
        Dictionary<string, object> merged = new(left, left.Comparer);
        foreach ((string key, object value) in right)
        {
            merged[key] = merged.TryGetValue(key, out object existing) &&
                          existing is Dictionary<string, object> nested &&
                          value is Dictionary<string, object> extra
                ? DeepMerge(nested, extra, call, depth + 1)
                : value;
        }

        return merged;
    }

    /// <summary><c>12->bits(and: 10)</c>, <c>5->bits(invert)</c>: bit-wise arithmetic on whole numbers.</summary>
    private static object Bits(object number, CallContext c)
    {
        BigInteger n = c.WholeNumber(number, "the number");
        string[] keys = ["and", "or", "xor", "shift"];
        // Slots 0 to 3 hold and, or, xor and shift, each read by position and name; their order
        // decides the case chosen below.
        object?[] given = keys.Select((name, i) => c.Arg(i, name)).ToArray();
        bool invert = c.Arg(4, "invert") is true;
        // Exactly one operation is allowed, with invert counted alongside the four values.
        int supplied = given.Count(v => v != null) + (invert ? 1 : 0);
        if (supplied == 0)
            throw c.Error("->bits() needs one of and:, or:, xor:, shift: or invert, as in 12->bits(and: 10).");
        if (supplied > 1)
            throw c.Error("->bits() does one step at a time: call it again for the next, as in " +
                          "$flags->bits(and: 12)->bits(invert).");
        if (invert)
            return WholeNumbers.Settle(~n);
        // The index of the single given value picks the operator; any index past 2 falls through
        // to the shift.
        int step = Array.FindIndex(given, v => v != null);
        BigInteger by = c.WholeNumber(Values.Unwrap(given[step]), keys[step] + ":");
        switch (step)
        {
            case 0: return WholeNumbers.Settle(n & by);
            case 1: return WholeNumbers.Settle(n | by);
            case 2: return WholeNumbers.Settle(n ^ by);
        }

        // A negative shift moves right. A distance beyond the bit length settles at -1 for
        // negative numbers and 0 otherwise, as an arithmetic shift would, without casting a huge
        // distance to int. 16->bits(shift: -2) gives 4.
        if (by < 0)
            return WholeNumbers.Settle(-by > n.GetBitLength() ? (n.Sign < 0 ? -1 : 0) : n >> (int)-by);
        // Zero shifted left stays zero, whatever the distance.
        if (n.IsZero)
            return 0d;
        // A generous ceiling rather than none: shift: comes from the user's data, and an unchecked shift of a huge
        // number steals the machine for as long as it takes to finish.
        if (by + n.GetBitLength() > WholeNumbers.MaxBits)
            return WholeNumbers.Settle(BigInteger.One << (WholeNumbers.MaxBits + 1));
        // Reaching here means by plus a bit length of at least 1 is within MaxBits, so the cast to
        // int cannot overflow.
        return WholeNumbers.Settle(n << (int)by);
    }


    private static void RegisterNumberMethods(PackageBuilder p)
    {
        const string text = "number";

        // Digits are clamped to 0..15, the range Math.Round accepts. Midpoints go away from zero,
        // so 2.5 gives 3 and -2.5 gives -3.
        p.Method(text, "round", "digits?: number", "Rounded to a number of decimal places (0 by default).", "number",
            (t, c) => t is BigInteger ? t : Math.Round(N(t), Math.Clamp(c.Int(0, 0), 0, 15), MidpointRounding.AwayFromZero));
        p.Method(text, "floor", "", "Rounded down.", "number",
            (t, _) => t is BigInteger ? t : Math.Floor(N(t)));
        p.Method(text, "ceil", "", "Rounded up.", "number",
            (t, _) => t is BigInteger ? t : Math.Ceiling(N(t)));
        p.Method(text, "abs", "", "Without its sign.", "number",
            (t, _) => t is BigInteger big ? WholeNumbers.Settle(BigInteger.Abs(big)) : Math.Abs(N(t)));
        // min and max go through N and Num, skipping the BigInteger path that round and abs use.
        p.Method(text, "min", "other: number", "The smaller of the two.", "number",
            (t, c) => Math.Min(N(t), c.Num(0)));
        p.Method(text, "max", "other: number", "The larger of the two.", "number",
            (t, c) => Math.Max(N(t), c.Num(0)));
        // The value is unwrapped before Bits reads it as a whole number.
        p.Method(text, "bits", "and|or|xor|shift?: number, invert?: bool",
            "Works on the number's bits, as a whole number: and: keeps the bits both have (12->bits(and: 10) is 8), " +
            "or: the bits either has (15), xor: the bits only one has (6), shift: moves them left, or right when " +
            "negative (1->bits(shift: 4) is 16), and invert flips every bit (5->bits(invert) is -6). One at a time.",
            "number", (t, c) => Bits(Values.Unwrap(t), c));
        p.Method(text, "clamp", "min: number, max: number", "The number limited to min..max.", "number", (t, c) =>
        {
            double low = c.Num(0);
            double high = c.Num(1);
            // Math.Clamp throws when min exceeds max, so this case is reported as a script error
            // first.
            if (low > high)
                throw c.Error($"->clamp() needs min ({Values.FormatNumber(low)}) to be at most max ({Values.FormatNumber(high)}).");
            return Math.Clamp(N(t), low, high);
        });
        p.Method(text, "to_date", "", "Reads the number as a Unix timestamp, seconds since 1970-01-01 UTC: " +
            "1795996800->to_date() is 30 November 2026. ->timestamp() turns a date back into one.", "date",
            (t, c) =>
            {
                double seconds = N(t);
                // Only what DateTimeOffset accepts: NaN and the extremes before year 1 and after year 9999 would
                // make the runtime raise an exception the script never sees.
                if (double.IsNaN(seconds) || seconds < -62135596800d || seconds > 253402300799d)
                    throw c.Error($"{Values.ToStr(t)} is not a Unix timestamp (seconds since 1970).", "Format");
                // Seconds become rounded milliseconds, so 1.25 gives 1250 ms; the result is in
                // local time.
                return DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(seconds * 1000)).LocalDateTime;
            });
        // The default argument is not read.
        p.Method(text, "to_number", "default?", "The number itself.", "number",
            (t, _) => t is BigInteger ? t : N(t));
        // Truncation goes toward zero: -2.7 gives -2.
        p.Method(text, "to_int", "", "The whole-number part.", "number",
            (t, _) => t is BigInteger ? t : Math.Truncate(N(t)));
        p.Method(text, "format", "pattern?", "Formats the number (.NET format, N0 by default: 1,234).", "string",
            (t, c) =>
            {
                try
                {
                    // An invalid pattern raises FormatException, which is caught below and
                    // reported with the pattern.
                    return N(t).ToString(c.Str(0, "N0"), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    throw c.Error($"'{c.Str(0)}' isn't a number format. Use one such as N2 (1,234.50), 0.00 or P0.");
                }
            });
        p.Method(text, "increment", "", "The number plus 1.", "number", (t, _) => N(t) + 1);
        p.Method(text, "decrement", "", "The number minus 1.", "number", (t, _) => N(t) - 1);
        // For non-whole values a fraction such as 2.5 is neither even nor odd.
        p.Method(text, "is_even", "", "True when the number is even.", "bool",
            (t, _) => t is BigInteger big ? big.IsEven : N(t) % 2 == 0);
        // Abs is needed because C#'s % keeps the sign: -3 % 2 is -1.
        p.Method(text, "is_odd", "", "True when the number is odd.", "bool",
            (t, _) => t is BigInteger big ? !big.IsEven : Math.Abs(N(t) % 2) == 1);
        // The count is truncated to int and negatives give an empty list; 3->times(fn) calls
        // fn(0), fn(1), fn(2) with doubles.
        p.Method(text, "times", "fn(i)", "Calls fn(i) for i from 0 up to the number, and returns the results.",
            "list", (t, c) => Enumerable.Range(0, Math.Max(0, (int)N(t))).Select(i => c.Call(c.Fn(0), (double)i)).ToList());
    }

    private static void RegisterDateMethods(PackageBuilder p)
    {
        const string typeName = "date";

        // A missing or null pattern falls back to yyyy-MM-dd. The invariant culture writes month
        // and day names in English.
        p.Method(typeName, "format", "pattern?: date_format", "Writes the date the way a date_format says: " +
            "->format(dd-MM-yyyy), ->format('d MMMM yyyy') or ->format('HH:mm'). yyyy-MM-dd by default.", "string",
            (t, c) => D(t).ToString(c.Has(0) && c.Arg(0) != null ? DateFormatOf(c.Arg(0)!) : "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture));
        p.Field(typeName, "year", "number", "The year.", (t, _) => (double)D(t).Year);
        p.Field(typeName, "month", "number", "The month, 1 to 12.", (t, _) => (double)D(t).Month);
        p.Field(typeName, "day", "number", "The day of the month.", (t, _) => (double)D(t).Day);
        p.Field(typeName, "hour", "number", "The hour, 0 to 23.", (t, _) => (double)D(t).Hour);
        p.Field(typeName, "minute", "number", "The minute.", (t, _) => (double)D(t).Minute);
        p.Field(typeName, "second", "number", "The second.", (t, _) => (double)D(t).Second);
        // The DayOfWeek enum name, such as Monday.
        p.Field(typeName, "weekday", "string", "The day of the week, such as Monday.", (t, _) => D(t).DayOfWeek.ToString());
        p.Method(typeName, "add", CalendarCounts, "The date this many years, months, weeks and days later: " +
            "->add(months: 1, days: 2). Months and years keep the day of the month where they can (31 January plus a " +
            "month is 28 or 29 February). For hours and minutes, add a duration: $date + 2h30m.", typeName,
            (t, c) => AddCalendar(D(t), c, 1));
        p.Method(typeName, "subtract", CalendarCounts, "The date this many years, months, weeks and days earlier: " +
            "->subtract(days: 7). For hours and minutes, take away a duration: $date - 30m.", typeName,
            (t, c) => AddCalendar(D(t), c, -1));
        // Keeps the date and sets the time to 00:00.
        p.Method(typeName, "date", "", "The date at midnight.", typeName, (t, _) => D(t).Date);
        p.Method(typeName, "iso", "", "The date in ISO 8601 format.", "string",
            (t, _) => D(t).ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        // The DateTimeOffset takes its offset from the date's Kind, local or unspecified dates
        // getting the machine's offset. ToUnixTimeSeconds drops any fraction of a second.
        p.Method(typeName, "timestamp", "", "Seconds since 1970-01-01 UTC.", "number",
            (t, _) => (double)new DateTimeOffset(D(t)).ToUnixTimeSeconds());
    }
}
