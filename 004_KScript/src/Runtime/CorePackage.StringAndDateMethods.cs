/*
 * Registers the built-in members that scripts call on text, record types and dates, plus the
 * helpers behind calendar arithmetic and typed native values. Each method registration gives a
 * receiver type name, a member name, a parameter signature, help text and a lambda that reads its
 * arguments by position from the call context. Bad input raises a KScript error tagged with a
 * category such as "Argument", "Type", "Format" or "Limit". The date members share a chain:
 * StartOf finds the first moment of a unit, Next steps one unit on, and SameClock and Elapsed put
 * local and UTC readings on one clock before comparing. RegisterNativeMethods hands registration
 * to each built-in native type and then to the list filters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace KScript.Runtime
{
    public sealed partial class CorePackage : KScriptPackage
    {
        /* Text. */
        static void RegisterStringMethods(PackageBuilder p)
        {
            // t names the receiver type for the string members below; the two record-type loops
            // register on "type" instead.
            const string t = "string";
            p.Method(t, "upper", "", "The text in upper case.", t, (v, _) => S(v).ToUpperInvariant());
            p.Method(t, "lower", "", "The text in lower case.", t, (v, _) => S(v).ToLowerInvariant());
            p.Method(t, "trim", "characters?, start?: bool, end?: bool", "The text without spaces (or the given characters) at either end, or only at the start or the end: ->trim(start), ->trim('/', end).", t, (v, c) =>
            {
                // Both flags false, which is also the case when neither is passed, means trim both
                // ends, so ->trim() and ->trim(start, end) give the same result.
                bool start = c.Bool(1), end = c.Bool(2);
                if (!start && !end)
                    start = end = true;
                // A missing or null characters argument uses the library's whitespace trims; given
                // characters go to the Trim helper with the chosen ends.
                if (!c.Has(0) || c.Arg(0) is null)
                    return start && end ? S(v).Trim() : start ? S(v).TrimStart() : S(v).TrimEnd();
                return Trim(S(v), c.Str(0), start, end);
            });
            // Any argument is an error that points to count_of, rather than being ignored. The
            // result is String.Length, which counts UTF-16 code units.
            p.Method(t, "count", "", "The number of characters.", "number", (v, c) => c.Has(0) ? throw c.Error("->count() takes no arguments. To count how often text occurs, use ->count_of(text).", "Argument") : (object)(double)S(v).Length);
            // Counts non-overlapping ordinal matches by deleting every one and dividing the lost
            // length by the match length: 'banana' with 'an' loses 4 characters, and 4 / 2 = 2. An
            // empty match returns 0 instead of dividing by zero.
            p.Method(t, "count_of", "match", "How many times a piece of text occurs.", "number", (v, c) => (double)(c.Str(0).Length == 0 ? 0 : (S(v).Length - S(v).Replace(c.Str(0), "", StringComparison.Ordinal).Length) / c.Str(0).Length));
            p.Method(t, "is_empty", "", "True when the text has zero characters.", "bool", (v, _) => S(v).Length == 0);
            p.Method(t, "is_blank", "", "True when the text is empty or contains only whitespace.", "bool", (v, _) => string.IsNullOrWhiteSpace(S(v)));
            p.Method(t, "contains", "text, ignore_case?: bool", "True when the text contains this text. With ignore_case: true, upper and lower case match.", "bool", (v, c) => S(v).Contains(c.Str(0), CaseOf(c, 1)));
            p.Method(t, "starts_with", "text, ignore_case?: bool", "True when the text starts with this text. With ignore_case: true, upper and lower case match.", "bool", (v, c) => S(v).StartsWith(c.Str(0), CaseOf(c, 1)));
            p.Method(t, "ends_with", "text, ignore_case?: bool", "True when the text ends with this text. With ignore_case: true, upper and lower case match.", "bool", (v, c) => S(v).EndsWith(c.Str(0), CaseOf(c, 1)));
            // Each side comes off at most once and only on an exact ordinal match. The suffix is
            // tested after the prefix is gone, so 'vv' with prefix 'v' and suffix 'v' becomes ''.
            p.Method(t, "strip", "prefix?: string, suffix?: string", "The text without one exact prefix, suffix or both, where present: 'v1.2'->strip(prefix: 'v'), 'a.txt'->strip(suffix: '.txt').", t, (v, c) =>
            {
                // Passing neither prefix nor suffix is an error rather than a silent no-op.
                if (!c.Has(0) && !c.Has(1))
                    throw c.Error($"{c.Display} needs what to take off: prefix:, suffix: or both, such as ->strip(prefix: 'v').", "Argument");
                string text = S(v);
                if (c.Has(0) && c.Arg(0) is not null && text.StartsWith(c.Str(0), StringComparison.Ordinal))
                    text = text[c.Str(0).Length..];
                if (c.Has(1) && c.Arg(1) is not null && text.EndsWith(c.Str(1), StringComparison.Ordinal))
                    text = text[..^c.Str(1).Length];
                return text;
            });
            p.Method(t, "normalize_unicode", "form?: NFC|NFD|NFKC|NFKD", "Normalizes Unicode using the given form (NFC by default).", t, (v, c) =>
            {
                string text = S(v);
                // The form name must be one of the four exact uppercase spellings, so 'nfc'
                // throws.
                var form = c.Str(0, "NFC") switch
                {
                    "NFC" => System.Text.NormalizationForm.FormC,
                    "NFD" => System.Text.NormalizationForm.FormD,
                    "NFKC" => System.Text.NormalizationForm.FormKC,
                    "NFKD" => System.Text.NormalizationForm.FormKD,
                    _ => throw c.Error("Unicode normalization needs NFC, NFD, NFKC, or NFKD.", "Argument")
                };
                return text.Normalize(form);
            });
            // A regex old runs Regex.Replace, where $1 and ${name} in new are substitution
            // patterns. An empty plain old returns the text unchanged, since string.Replace throws
            // on an empty old value.
            p.Method(t, "replace", "old, new, ignore_case?: bool", "The text with every old replaced by new. old can be a regex: ->replace(/\\s+/, ' '), and new can use its groups as $1 or ${name}. With ignore_case, plain text matches in any case.", t, (v, c) =>
                Values.Unwrap(c.Arg(0)) is RegexValue pattern ? RegexValue.Run(pattern, r => r.Replace(S(v), c.Str(1))) : c.Str(0).Length == 0 ? S(v) : S(v).Replace(c.Str(0), c.Str(1), CaseOf(c, 2)));
            // Three cases apply. A regex splits on its matches. A given separator splits at every
            // occurrence and keeps empty parts, so 'a,,b' gives 'a', '', 'b'. No separator splits
            // on whitespace (a null char array) and drops empty parts, so '  a  b ' gives 'a',
            // 'b'.
            p.Method(t, "split", "separator?", "The parts between each separator (or between spaces), as a list. The separator can be a regex: ->split(/\\s*,\\s*/).", "string[]", (v, c) =>
                (Values.Unwrap(c.Arg(0)) is RegexValue pattern ? RegexValue.Run(pattern, r => r.Split(S(v)))
                    : c.Has(0) ? S(v).Split(c.Str(0))
                    : S(v).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).Cast<object>().ToList());
            // CRLF is folded to LF first so no part keeps a trailing \r. A lone \r is not a break,
            // and text ending in a newline yields a final empty line.
            p.Method(t, "lines", "", "The lines of the text, as a list.", "string[]", (v, _) => S(v).Replace("\r\n", "\n").Split('\n').Cast<object>().ToList());
            p.Method(t, "chars", "", "The characters, as a list.", "string[]", (v, _) => Characters(S(v)).ConvertAll(ch => (object)ch));
            // The last flag at position 2 switches to LastIndexOf. The result is a UTF-16 index,
            // matching what slice takes.
            p.Method(t, "index_of", "text, ignore_case?: bool, last?: bool", "Where text first occurs, or with last, where it last occurs; -1 when it doesn't. With ignore_case, upper and lower case match.", "number", (v, c) => (double)(c.Bool(2) ? S(v).LastIndexOf(c.Str(0), CaseOf(c, 1)) : S(v).IndexOf(c.Str(0), CaseOf(c, 1))));
            // A negative count acts as zero and gives empty text. The size check multiplies in
            // double so it cannot overflow int: 'ab' repeated 60,000,000 times would be
            // 120,000,000 units, over the 100,000,000 cap, so it throws a Limit error before any
            // building.
            p.Method(t, "repeat", "count: number", "The text repeated count times.", t, (v, c) =>
                (double)Math.Max(0, c.Int(0)) * S(v).Length <= 100000000
                    ? string.Concat(Enumerable.Repeat(S(v), Math.Max(0, c.Int(0))))
                    : throw c.Error($"Repeating the text {c.Int(0)} times would make it too long.", "Limit"));
            p.Method(t, "reverse", "", "The text backwards.", t, (v, _) => string.Concat(Characters(S(v)).AsEnumerable().Reverse()));
            // Empty text gives '' rather than null; last does the same.
            p.Method(t, "first", "", "The first character.", t, (v, _) => Characters(S(v)).FirstOrDefault() ?? "");
            p.Method(t, "last", "", "The last character.", t, (v, _) => Characters(S(v)).LastOrDefault() ?? "");
            p.Method(t, "slice", "start: number, end?: number", "Part of the text; negative positions count from the end.", t, (v, c) =>
            {
                // The end defaults to the text's length, and it is raised to at least start, so an
                // end before start yields empty text instead of making Substring throw.
                int start = Whole(S(v), Clamp(c.Int(0), S(v).Length));
                int end = Math.Max(start, Whole(S(v), Clamp(c.Int(1, S(v).Length), S(v).Length)));
                return S(v).Substring(start, end - start);
            });
            // Only text longer than length is cut. A negative length counts as 0, and whitespace
            // left at the cut is trimmed before the suffix is added, so the result can run past
            // length by the suffix's size.
            p.Method(t, "truncate", "length: number, suffix?", "Shortens the text to length, adding suffix (… by default).", t, (v, c) =>
                S(v).Length > c.Int(0) ? S(v)[..Whole(S(v), Math.Max(0, c.Int(0)))].TrimEnd() + c.Str(1, "…") : S(v));
            p.Method(t, "pad", "width: number, char?, start?: bool", "The text padded at the end to width, or at the start with start: '7'->pad(3, '0', start) is 007.", t, (v, c) => Pad(S(v), c.Int(0), c.Str(1, " "), c.Bool(2)));
            // Only the first UTF-16 unit is upper-cased and the rest stays as written, unlike
            // title, which lower-cases everything first.
            p.Method(t, "capitalize", "", "The text with its first letter upper-cased.", t, (v, _) => S(v).Length == 0 ? S(v) : char.ToUpperInvariant(S(v)[0]) + S(v)[1..]);
            // Lower-casing first matters because ToTitleCase leaves all-capital words as they are:
            // 'HELLO WORLD' only becomes 'Hello World' this way.
            p.Method(t, "title", "", "The text in Title Case.", t, (v, _) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(S(v).ToLowerInvariant()));
            p.Method(t, "escape", "", "The text HTML-escaped.", t, (v, _) => Values.HtmlEscape(S(v)));
            // EscapeDataString also escapes reserved characters such as '/', '?' and '&', which
            // suits a single path segment or query value.
            p.Method(t, "url_encode", "", "The text escaped for a URL.", t, (v, _) => Uri.EscapeDataString(S(v)));
            p.Method(t, "url_decode", "", "URL-escaped text decoded.", t, (v, _) => Uri.UnescapeDataString(S(v)));
            // Each record value field is registered on type values and resolved through
            // TryGetMember. A type value without that member throws a Name error naming the
            // member.
            foreach (var (name, info, detail) in RecordType.ValueFields)
                p.Field("type", name, info, detail, (v, _) => ((IKObject)v).TryGetMember(name, out var value)
                    ? value
                    : throw new KScriptException(((IKObject)v).ToText() + " is made from another type, so it has no ." + name + ". It has ->check() and .name.", "Name"));
            // Record methods work the same way, but call TryCallMethod with the whole call context
            // so the method sees the arguments.
            foreach (var (name, info, detail, help) in RecordType.Methods)
                p.Method("type", name, info, detail, help, (v, c) =>
                    ((IKObject)v).TryCallMethod(c, name, out var output)
                        ? output
                        : throw c.Error(((IKObject)v).ToText() + " is made from another type, so it has no ->" + name + "(). It has ->check() and .name.", "Name"));
            // Parsing runs in three stages: whole-number parsing on the trimmed text first, then
            // Values.TryNumber, then the default. The default is returned as given, without
            // conversion, and even a null default counts because only its presence is checked.
            p.Method(t, "to_number", "default?", "The text as a number, or default when it isn't one.", "number", (v, c) =>
                WholeNumbers.TryParseBig(S(v).Trim(), out var whole) ? whole
                : Values.TryNumber(S(v), out var number) ? number
                : c.Has(0) ? c.Arg(0) : throw c.Error($"'{S(v)}' is not a number. Pass a default: ->to_number(0).", "Type"));
            // A decimal that falls through to Values.TryNumber is cut toward zero by
            // Math.Truncate: '-2.7' gives -2.
            p.Method(t, "to_int", "default?", "The text as a whole number, or default when it isn't one.", "number", (v, c) =>
                WholeNumbers.TryParseBig(S(v).Trim(), out var whole) ? whole
                : Values.TryNumber(S(v), out var number) ? Math.Truncate(number)
                : c.Has(0) ? c.Arg(0) : throw c.Error($"'{S(v)}' is not a number. Pass a default: ->to_int(0).", "Type"));
            // ParseBool returns null for text it doesn't recognise, which becomes a Type error.
            p.Method(t, "to_bool", "", "Text such as 'true', 'false', 'yes', 'no', '1' or '0' as a bool.", "bool", (v, c) => Values.ParseBool(S(v)) is { } b ? b : throw c.Error($"'{S(v)}' is not a true/false value.", "Type"));
            // With a non-null format, the trimmed text must match it exactly under the invariant
            // culture. AssumeLocal marks a zone-less result as local time. A null format falls
            // back to Values.TryDate.
            p.Method(t, "to_date", "format?: date_format", "Reads the text as a date: '2026-11-22'->to_date(), or with the way it is written, '22-11-2026'->to_date(dd-MM-yyyy).", "date", (v, c) =>
                c.Has(0) && c.Arg(0) != null
                    ? DateTime.TryParseExact(S(v).Trim(), DateFormatOf(c.Arg(0)!), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
                        ? parsed
                        : throw c.Error($"'{S(v)}' isn't a date written {Values.ToStr(c.Arg(0))}.", "Format")
                    : Values.TryDate(S(v), out var date)
                        ? date : throw c.Error($"'{S(v)}' is not a date.", "Format"));
            p.Method(t, "to_base64", "url?: bool", "The text encoded as base64. With url: true, it is URL-safe base64 without padding.", "base64", (v, c) =>
            {
                // The text is encoded from its UTF-8 bytes.
                string encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(S(v)));
                if (Values.Truthy(c.Arg(0, "url")))
                    encoded = encoded.TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // The encoded text is wrapped as a base64 native value through Native, so it
                // passes the same conversion a base64 field uses.
                return Native("base64", encoded);
            });
            p.Method(t, "from_base64", "", "Base64 text decoded.", t, (v, _) =>
                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(S(v))));
            p.Method(t, "md5", "", "The MD5 hash of the text, in hex.", t, (v, _) =>
                Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(S(v)))).ToLowerInvariant());
            p.Method(t, "sha256", "", "The SHA-256 hash of the text, in hex.", t, (v, _) =>
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(S(v)))).ToLowerInvariant());
            RegisterTextMethods(p);
            p.Method(t, "matches", "pattern: regex", "True when the text matches a regular expression: ->matches(/^[a-z]+$/i).", "bool", (v, c) =>
                RegexValue.Run(RegexValue.From(c.Arg(0), "->matches()"), r => r.IsMatch(S(v))));
            p.Method(t, "find_all", "pattern: regex", "Every match of a regular expression, as a list.", "string[]", (v, c) =>
                RegexValue.Run(RegexValue.From(c.Arg(0), "->find_all()"), r => r.Matches(S(v)).Select(m => (object)m.Value).ToList()));
        }

        /* Calendar arithmetic. */

        static object AddCalendar(DateTime date, CallContext c, int sign)
        {
            // Slots follow CalendarCountNames, and the code reads them as 0 years, 1 months, 2
            // weeks and 3 days.
            var counts = new int[CalendarCountNames.Length];
            var given = false;
            for (int i = 0; i < counts.Length; i++)
                if (c.Has(i) && c.Arg(i) != null)
                {
                    var whole = c.Num(i);
                    // A fraction is refused rather than rounded, and the message points to
                    // durations for part of a day.
                    if (whole != Math.Floor(whole))
                        throw c.Error($"{c.Display} counts whole {CalendarCountNames[i]}, not {Values.FormatNumber(whole)}. For part of a day, add a duration: $date + 12h.", "Argument");
                    // Clamping to ten million before the int cast keeps a huge count from
                    // overflowing. The sign turns the same counts into a subtraction.
                    counts[i] = sign * (int)Math.Clamp(whole, -10_000_000, 10_000_000);
                    given = true;
                }
            // Passing no count at all is an error; a count of zero still counts as given.
            if (!given)
                throw c.Error($"{c.Display} needs how much to {(sign > 0 ? "add" : "take away")}: years:, months:, weeks: or days:, such as {c.Display.TrimEnd(')')}days: 7).", "Argument");
            // Years go first, then months, then weeks times 7 plus days, and the order changes
            // results because AddMonths clamps to the month's end: 2024-01-31 plus months 1 and
            // days 1 gives Feb 29, then Mar 1.
            return Values.ShiftDate(() => date.AddYears(counts[0]).AddMonths(counts[1]).AddDays(7.0 * counts[2] + counts[3]));
        }

        static DayOfWeek WeekStart(CallContext c, int i)
        {
            // The name is parsed case-insensitively. Enum.TryParse also accepts numeric text, so
            // '1' means Monday.
            if (c.Has(i) && c.Arg(i) != null)
                return Enum.TryParse<DayOfWeek>(c.Str(i), true, out var day)
                    ? day
                    : throw c.Error($"week_start must be a day of the week, such as monday, not '{c.Str(i)}'.", "Argument");
            // Without week_start, the first day of the week comes from the culture of the module's
            // translator locale.
            return Formats.Culture(TranslatorFor(c.Interpreter, c.Module).Locale).DateTimeFormat.FirstDayOfWeek;
        }

        /// <summary>
        /// A week steps back (weekday - weekStart + 7) % 7 days: Wednesday (3) with a Monday (1)
        /// start goes back 2 days, and Sunday (0) goes back 6. A quarter starts at (month - 1) / 3
        /// * 3 + 1, so August (8) gives 7, July. The date's Kind is kept, so UTC stays UTC.
        /// </summary>
        static DateTime StartOf(DateTime date, string unit, DayOfWeek weekStart, CallContext c) => unit switch
        {
            "day" => date.Date,
            "week" => date.Date.AddDays(-(((int)date.DayOfWeek - (int)weekStart + 7) % 7)),
            "month" => new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind),
            "quarter" => new DateTime(date.Year, (date.Month - 1) / 3 * 3 + 1, 1, 0, 0, 0, date.Kind),
            "year" => new DateTime(date.Year, 1, 1, 0, 0, 0, date.Kind),
            _ => throw c.Error($"{c.Display} takes day, week, month, quarter or year, not '{unit}'.", "Argument"),
        };

        /// <summary>
        /// Any unit not matched falls to a year. In end_of, StartOf runs first and has already
        /// rejected unknown units.
        /// </summary>
        static DateTime Next(DateTime start, string unit) => unit switch
        {
            "day" => start.AddDays(1),
            "week" => start.AddDays(7),
            "month" => start.AddMonths(1),
            "quarter" => start.AddMonths(3),
            _ => start.AddYears(1),
        };

        /// <summary>'date' read on the clock 'other' was taken with, so that a local time compared
        /// against a UTC one doesn't tell a difference.</summary>
        static DateTime SameClock(DateTime date, DateTime other) =>
            date.Kind == DateTimeKind.Utc && other.Kind != DateTimeKind.Utc ? date.ToLocalTime()
            : date.Kind != DateTimeKind.Utc && other.Kind == DateTimeKind.Utc ? date.ToUniversalTime()
            : date;

        static int MonthsBetween(DateTime from, DateTime to)
        {
            // Any kind other than Utc counts as local here, so Unspecified joins the local side.
            to = SameClock(to, from);
            // Whole months come from the calendar fields and are then corrected by day and time of
            // day: 2000-05-10 to 2030-05-09 gives 360 months, and a negative remainder makes it
            // 359, which is 29 years.
            int months = (to.Year - from.Year) * 12 + to.Month - from.Month;
            int remainder = (to.Day, to.TimeOfDay).CompareTo((from.Day, from.TimeOfDay));
            if (months > 0 && remainder < 0) months--;   // an age: not yet 30 the day before the birthday
            if (months < 0 && remainder > 0) months++;
            return months;
        }

        /// <summary>
        /// Days and weeks truncate the elapsed time toward zero, so -1.5 days gives -1. Years are
        /// months divided by 12, which also truncates toward zero.
        /// </summary>
        static long WholeUnitsSince(DateTime from, DateTime to, string unit, CallContext c) => unit switch
        {
            "days" => (long)Math.Truncate(Elapsed(from, to).TotalDays),
            "weeks" => (long)Math.Truncate(Elapsed(from, to).TotalDays / 7),
            "months" => MonthsBetween(from, to),
            "years" => MonthsBetween(from, to) / 12,
            _ => throw c.Error($"{c.Display} counts days, weeks, months or years, not '{unit}'.", "Argument"),
        };

        /// <summary>How long passes between two moments, whatever clock each of them carries: one of a user's
        /// own zone and one in UTC are the same moment, so comparing their readings would say otherwise.</summary>
        internal static TimeSpan Elapsed(DateTime from, DateTime to) =>
            new DateTimeOffset(to) - new DateTimeOffset(from);

        /// <summary>
        /// The argument is unwrapped before the type test, and anything but a DateTime is a Type
        /// error that describes what arrived.
        /// </summary>
        static DateTime OtherDate(CallContext c, int i) =>
            Values.Unwrap(c.Need(i)) is DateTime date ? date
            : throw c.Error($"{c.Display} needs another date, such as @today(), but got {Values.Describe(c.Arg(i))}.", "Type");

        static void RegisterMoreDateMethods(PackageBuilder p)
        {
            const string t = "date";
            // Months 1 to 3 give quarter 1, and 10 to 12 give quarter 4.
            p.Field(t, "quarter", "number", "The quarter of the year, 1 to 4.", (v, _) => (double)((D(v).Month - 1) / 3 + 1));
            p.Field(t, "day_of_year", "number", "The day of the year, 1 to 366.", (v, _) => (double)D(v).DayOfYear);
            // In ISO weeks, January 1 can fall in week 52 or 53 of the year before, and December
            // 31 can fall in week 1.
            p.Field(t, "week", "number", "The ISO 8601 week number, 1 to 53. Weeks start on Monday, and week 1 holds the year's first Thursday.", (v, _) => (double)ISOWeek.GetWeekOfYear(D(v)));
            p.Field(t, "days_in_month", "number", "How many days the date's month has, 28 to 31.", (v, _) => (double)DateTime.DaysInMonth(D(v).Year, D(v).Month));
            // The date is read on Host.Now's clock first, so a UTC date is not off by the zone
            // offset.
            p.Field(t, "is_past", "bool", "True when the date is before now. Tests can fix now with @with_clock().", (v, i) => SameClock(D(v), i.Host.Now) < i.Host.Now);
            p.Field(t, "is_future", "bool", "True when the date is after now. Tests can fix now with @with_clock().", (v, i) => SameClock(D(v), i.Host.Now) > i.Host.Now);
            p.Field(t, "is_today", "bool", "True when the date falls on today's date.", (v, i) => SameClock(D(v), i.Host.Now).Date == i.Host.Now.Date);
            // The weekend is Saturday and Sunday whatever the locale.
            p.Field(t, "is_weekend", "bool", "True when the date is a Saturday or a Sunday.", (v, _) => D(v).DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday);
            p.Method(t, "start_of", "unit: day|week|month|quarter|year, week_start?: monday|tuesday|wednesday|thursday|friday|saturday|sunday", "The first moment of the day, week, month, quarter or year the date is in. A week starts on the locale's first day unless week_start: says otherwise.", t, (v, c) => StartOf(D(v), c.Str(0), WeekStart(c, 1), c));
            // One tick before the next unit's start, so a month ends at 23:59:59.9999999 on its
            // last day.
            p.Method(t, "end_of", "unit: day|week|month|quarter|year, week_start?: monday|tuesday|wednesday|thursday|friday|saturday|sunday", "The last moment of the day, week, month, quarter or year the date is in: ->end_of(month) is 23:59:59 on its last day.", t, (v, c) => Next(StartOf(D(v), c.Str(0), WeekStart(c, 1), c), c.Str(0)).AddTicks(-1));
            // Other is the start and this date the end, so the result is positive when this date
            // is later.
            p.Method(t, "since", "other: date, in: days|weeks|months|years", "The whole days, weeks, months or years from other to this date, negative when other is later. Months and years count the way a birthday does: @today()->since($born, in: years) is an age. For the exact time between two dates, subtract them: $finish - $start is a duration.", "number", (v, c) => (double)WholeUnitsSince(OtherDate(c, 0), D(v), c.Str(1), c));
            p.Method(t, "is_same", "other: date, unit?: day|week|month|quarter|year", "True when both dates are in the same day (the default), week, month, quarter or year.", "bool", (v, c) =>
            {
                var unit = c.Str(1, "day");
                // Both dates use the same week start, and the other date is read on this date's
                // clock before both are cut to the unit's start.
                var week = WeekStart(c, 2);
                return StartOf(D(v), unit, week, c) == StartOf(SameClock(OtherDate(c, 0), D(v)), unit, week, c);
            });
        }

        /* Native types. */

        static NativeText T(object target) => (NativeText)target;

        static object Part(object target, string name) => T(target).Part(name);

        /// <summary>Builds a native value from text typed as the field asks, failing the way a semantic field does.</summary>
        static object Native(string type, string text)
        {
            // TryConvert gives either the converted value or a reason, and the reason goes into
            // the Value error along with the type's name with its article.
            if (SemanticTypes.TryConvert(type, text, out var value, out var reason))
                return value!;
            throw new KScriptException($"'{text}' isn't {KScript.Metadata.NativeTypes.Get(type).WithArticle}: {reason}.", "Value");
        }

        static void RegisterNativeMethods(PackageBuilder p)
        {
            // Each built-in native type registers its own members, then the list filters are
            // added.
            foreach (var type in NativeTypeRegistry.BuiltIn)
                type.Members(p);
            ListFilters.Register(p);
        }

        /* Numbers. */

        /// <summary>Numbers written in the text, as a whole number when they are one.</summary>
        static IEnumerable<object> NumbersIn(string text) =>
            NumberInText.Matches(text).Select(m =>
                WholeNumbers.TryParseBig(m.Value, out var whole) ? whole
                : double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture));
    }
}
