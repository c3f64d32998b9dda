/*
 * Reads a date format string into a NativeText that keeps the original text, the list of its
 * parts, and whether it shows a date, a time, or is a standard format. The members then read those
 * parts back. DotNet turns the stored text into the string that .NET's DateTime.ToString and
 * TryParseExact take, so a format that is accepted here formats and parses with the same rules.
 * Parse must succeed before any member runs, because each member casts its receiver to NativeText
 * and reads parts that only Parse stores.
 */
using System.Globalization;

namespace KScript.Runtime;

// How a date is written: 'dd-MM-yyyy', held as text with its own methods.
// ->format() writes a date this way, ->parse() reads text written this way, and
// ->tokens lists the parts the format is made of.
//
// A single letter is one of .NET's standard formats, such as 'o'.
public sealed class DateFormatType : NativeType
{
    public override string Name => "date_format";

    public override string Description =>
        "How a date is written, such as dd-MM-yyyy or d MMMM yyyy, HH:mm: dd is the day, MM the month, yyyy the year, HH the hour and mm the minute. Text goes in quotes ('at' HH:mm).";

    public override string Example => "dd-MM-yyyy";

    public override RawText RawText => RawText.Word;

    public override IReadOnlyList<string> StringMethods => Metadata.NativeTypes.Searchable;

    public override IReadOnlyList<string> Completions =>
        ["yyyy-MM-dd", "dd-MM-yyyy", "d MMMM yyyy", "HH:mm", "dddd d MMMM", "o"];

    public override Equality Equality => Equality.ByText;

    public override Ordering Ordering => Ordering.None;

    public override Iteration Iteration => Iteration.None;

    // The letters a format can hold, with the longest run of each letter that is
    // allowed and what the letter stands for.
    public static readonly IReadOnlyDictionary<char, (int Width, string Meaning)> DateLetters =
        new Dictionary<char, (int, string)>
        {
            ['d'] = (4, "the day: d is 7, dd is 07, ddd is Sat, dddd is Saturday"),
            ['M'] = (4, "the month: M is 3, MM is 03, MMM is Mar, MMMM is March"),
            ['y'] = (5, "the year: yy is 26, yyyy is 2026"),
            ['h'] = (2, "the hour on a 12-hour clock: h is 2, hh is 02"),
            ['H'] = (2, "the hour on a 24-hour clock: H is 14, HH is 14"),
            ['m'] = (2, "the minute: m is 5, mm is 05"),
            ['s'] = (2, "the second: s is 9, ss is 09"),
            ['f'] = (7, "fractions of a second: fff is milliseconds"),
            ['F'] = (7, "fractions of a second, without trailing zeros"),
            ['t'] = (2, "AM or PM: t is P, tt is PM"),
            ['z'] = (3, "the offset from UTC: z is +1, zz is +01, zzz is +01:00"),
            ['K'] = (1, "the time zone: Z for UTC or an offset such as +01:00"),
            ['g'] = (2, "the era: A.D."),
        };

    // Letters other date patterns use, each with the letter to use here instead.
    private static readonly Dictionary<char, string> WrongDateLetters = new()
    {
        ['Y'] = "years are y (yyyy)",
        ['D'] = "days are d (dd)",
        ['S'] = "seconds are s (ss) and fractions are f (fff)",
        ['a'] = "AM/PM is tt",
        ['A'] = "AM/PM is tt",
        ['E'] = "weekday names are ddd or dddd",
        ['n'] = "minutes are m (mm)",
        ['i'] = "minutes are m (mm)",
        ['G'] = "the hour is H (HH) or h (hh)",
        ['k'] = "the hour is H (HH) or h (hh)",
        ['u'] = "weekday names are ddd or dddd",
    };

    // The single letters .NET takes as standard date formats.
    internal static readonly HashSet<char> StandardDateFormats = new("dDfFgGmMoOrRstTuUyY");

    public override (object? Value, string? Problem) Parse(string s)
    {
        // Only text that is empty or all spaces is rejected here. The rest is not trimmed, so
        // spaces at either end become plain text parts of the format.
        if (s.Trim().Length == 0) return (null, "it is empty: try dd-MM-yyyy");

        // A single letter is one of .NET's standard formats.
        if (s.Length == 1)
        {
            // The text is checked as it stands, so 'h' on its own is rejected even though h is a
            // date letter. 't' has a time but no date, and 'd' has a date but no time. A letter
            // such as 'o' or 'g' gets both flags.
            if (!StandardDateFormats.Contains(s[0]))
                return (null, $"{s} isn't a date letter or a standard format such as o");
            return (new NativeText("date_format", s,
                new Dictionary<string, object?>
                {
                    ["tokens"] = new List<object?> { s },
                    ["has_date"] = s[0] is not ('T' or 't'),
                    ["has_time"] = s[0] is not ('D' or 'd' or 'M' or 'm' or 'Y' or 'y'),
                    ["standard"] = true,
                }), null);
        }

        // Each pass takes one of five things: a quoted run, a backslash with the character after
        // it, a % before a date letter, one other character, or a run of the same date letter.
        var tokens = new List<object?>();
        bool hasDate = false, hasTime = false;
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            if (c is '"' or '\'')
            {
                // The closing quote must be the same kind as the opening one, so a ' inside "…" is
                // kept as text. The part keeps both quotes: in 'at' HH, 'at' is one part, then '
                // ', then HH.
                int close = s.IndexOf(c, i + 1);
                if (close < 0) return (null, $"its {c} isn't closed");
                tokens.Add(s.Substring(i, close + 1 - i));
                i = close + 1;
                continue;
            }
            if (c == '\\')
            {
                // the next character, whatever it is
                if (i + 1 >= s.Length) return (null, "it ends with \\");
                // The backslash is kept with the character after it, as in \T, so the part is
                // written as that character and not read as a letter.
                tokens.Add(s.Substring(i, 2));
                i += 2;
                continue;
            }
            // The % is dropped only when a date letter follows. A % before anything else falls
            // through and is kept as plain text.
            if (c == '%' && i + 1 < s.Length && DateLetters.ContainsKey(s[i + 1]))
            {
                i++; // %d reads the same as d, as in a .NET format
                continue;
            }
            if (!DateLetters.TryGetValue(c, out var pattern))
            {
                // T and Z are allowed as plain text so yyyy-MM-ddTHH:mm:ssZ is accepted. Any other
                // ASCII letter outside DateLetters is an error, while letters outside ASCII are
                // kept as text.
                if (char.IsAsciiLetter(c) && c is not 'T' and not 'Z')
                {
                    var other = WrongDateLetters.TryGetValue(c, out var fix) ? fix : $"put text in quotes: '{c}'";
                    return (null, $"{c} isn't a date letter: {other}");
                }
                // other characters are kept as they are, joined to the plain text before them
                if (tokens.Count > 0 && tokens[^1] is string last && last.Length > 0
                    && !DateLetters.ContainsKey(last[0]) && last[0] is not ('"' or '\'' or '\\'))
                {
                    tokens[^1] = last + c;
                }
                else tokens.Add(c.ToString());
                i++;
                continue;
            }
            // The run counts the same letter repeated, so ddddd has a run of 5, which is over d's
            // width of 4 and is rejected. yyyyy, with its width of 5, is accepted.
            int run = 1;
            while (i + run < s.Length && s[i + run] == c) run++;
            if (run > pattern.Width)
                return (null, $"{new string(c, run)} is longer than {c} goes; use at most {new string(c, pattern.Width)}");
            tokens.Add(new string(c, run));
            // z and K set neither flag, so a format such as zzz shows no date and no time.
            if (c is 'd' or 'M' or 'y' or 'g') hasDate = true;
            else if (c is 'H' or 'h' or 'f' or 'F' or 'm' or 's' or 't') hasTime = true;
            i += run;
        }

        // The token check lets a format made only of z or K letters through. A format with only
        // text, such as T-Z, has no letter parts and is rejected.
        if (!hasDate && !hasTime && !tokens.Any(t => t is string p && p.Length > 0
            && DateLetters.ContainsKey(p[0])))
        {
            return (null, "it has no date or time letters in it: try dd-MM-yyyy");
        }
        // The text is stored exactly as it was given, spaces included, and that text is what
        // DotNet hands to .NET.
        return (new NativeText("date_format", s,
            new Dictionary<string, object?>
            {
                ["tokens"] = tokens,
                ["has_date"] = hasDate,
                ["has_time"] = hasTime,
                ["standard"] = false,
            }), null);
    }

    // The .NET format string: a custom format of a single letter gets a % in front,
    // so .NET doesn't take it as a standard format.
    internal static string DotNet(NativeText format)
    {
        // A standard format is passed on unchanged. The flag is set on both paths of Parse, so the
        // cast here always finds a bool.
        if ((bool)format.Part("standard")!) return format.Text;
        return format.Text.Length == 1 ? "%" + format.Text : format.Text;
    }

    internal static object? Part(object t, string name) => ((NativeText)t).Part(name);

    internal static string DotNetOf(object t) => DotNet((NativeText)t);

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        // A copy of the list is returned, so a script that changes the list leaves the stored
        // parts as they were.
        m.Field("tokens", "list",
            "Its parts in order: ['dd', '-', 'MM', '-', 'yyyy'].",
            (t, _) => new List<object?>((List<object?>)Part(t, "tokens")!),
            "<let name=\"x\" type=\"date_format\" value=\"'dd MMM yyyy, HH:mm'\" />\n<echo>{ $x.tokens }</echo>");

        m.Field("has_date", "bool", "True when it shows a day, month, year or era.",
            (t, _) => Part(t, "has_date"),
            "<let name=\"x\" type=\"date_format\" value=\"'dd MMM yyyy, HH:mm'\" />\n<echo>{ $x.has_date }</echo>");

        m.Field("has_time", "bool", "True when it shows an hour, minute, second or AM/PM.",
            (t, _) => Part(t, "has_time"),
            "<let name=\"x\" type=\"date_format\" value=\"'dd MMM yyyy, HH:mm'\" />\n<echo>{ $x.has_time }</echo>");

        // The date has 123 milliseconds so that f and F letters show digits. Invariant culture
        // keeps month and day names in English on every machine.
        m.Field("example", "string",
            "A date written this way, to show what it looks like: 07-03-2026 for dd-MM-yyyy (Saturday 7 March 2026, 14:05:09).",
            (t, _) => new DateTime(2026, 3, 7, 14, 5, 9, 123).ToString(DotNet((NativeText)t), CultureInfo.InvariantCulture),
            "<let name=\"x\" type=\"date_format\" value=\"'dd MMM yyyy, HH:mm'\" />\n<echo>{ $x.example }</echo>");

        m.Method("format", "date: date", "The date written this way: 07-03-2026.", "string", (t, c) =>
        {
            // Only a DateTime is accepted. Text and other values raise a Type error naming what
            // was given.
            if (c.Arg(0) is not DateTime d) throw new KScriptException(
                $"->format() needs a date, but got {Values.Describe(c.Arg(0))}.", "Type");
            return d.ToString(DotNet((NativeText)t), CultureInfo.InvariantCulture);
        }, "<let name=\"x\" type=\"date_format\" value=\"'dd MMM yyyy, HH:mm'\" />\n<echo>{ $x->format('2026-11-22T16:30:00'->to_date()) }</echo>");

        m.Method("parse", "text: string", "Reads text written this way as a date: dd-MM-yyyy reads '07-03-2026'.", "date", (t, c) =>
        {
            // The input is trimmed but the format is not, so spaces in the format must match
            // exactly. AssumeLocal reads a time without an offset as local time. The failure
            // message shows the same fixed date written in this format, without milliseconds.
            if (!DateTime.TryParseExact(c.Str(0).Trim(), DotNet((NativeText)t),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var d))
            {
                throw new KScriptException($"'{c.Str(0)}' isn't a date written {((NativeText)t).Text}, such as {new DateTime(2026, 3, 7, 14, 5, 9).ToString(DotNet((NativeText)t), CultureInfo.InvariantCulture)}.", "Format");
            }
            return d;
        }, "<let name=\"x\" type=\"date_format\" value=\"'dd MMM yyyy, HH:mm'\" />\n<echo>{ $x->parse('22 Nov 2026, 16:30')->format('yyyy-MM-dd') }</echo>");
    }
}
