/*
 * Provides runtime helpers for country and currency lookup, CSV reading and writing, and date
 * parsing. CountryCodes builds its region and currency tables once, on first use, from the
 * platform's specific cultures plus a fixed list of extra currencies, and every lookup reads that
 * shared cached data. Csv first picks a separator from the raw text, then splits rows either on
 * runs of spaces and tabs or with TextFieldParser; Read, HasHeader and Problem all rely on that
 * same choice. Write always emits quoted, comma-separated rows ending in CRLF. Dates accepts clock
 * values or non-numeric strings parsed with the invariant culture.
 */
using System.Text;
using System.Text.RegularExpressions;
using KScript.Syntax;

namespace KScript.Runtime;

public sealed partial class CorePackage : KScriptPackage
{
}
internal static class CountryCodes
{
    /// <summary>
    /// A class rather than a struct, so Load can change Digits on an entry already stored in the
    /// dictionary.
    /// </summary>
    internal sealed class CurrencyInfo { public string Name = ""; public string Symbol = ""; public int Digits; }
    /// <summary>
    /// Lazy with a factory runs Load at most once, on the first read of Value, and every caller
    /// then shares the same two dictionaries.
    /// </summary>
    static readonly Lazy<(Dictionary<string, System.Globalization.RegionInfo> Countries, Dictionary<string, CurrencyInfo> Currencies)>
        Data = new(Load);

    /// <summary>
    /// Space-separated digit prefixes of one to three digits; CallingCode tests candidate prefixes
    /// against this set.
    /// </summary>
    static readonly HashSet<string> CallingCodes = new(
        "1 7 20 27 30 31 32 33 34 36 39 40 41 43 44 45 46 47 48 49 51 52 53 54 55 56 57 58 60 61 62 63 64 65 66 81 82 84 86 90 91 92 93 94 95 98 211 212 213 216 218 220 221 222 223 224 225 226 227 228 229 230 231 232 233 234 235 236 237 238 239 240 241 242 243 244 245 246 247 248 249 250 251 252 253 254 255 256 257 258 260 261 262 263 264 265 266 267 268 269 290 291 297 298 299 350 351 352 353 354 355 356 357 358 359 370 371 372 373 374 375 376 377 378 379 380 381 382 383 385 386 387 389 420 421 423 500 501 502 503 504 505 506 507 508 509 590 591 592 593 594 595 596 597 598 599 670 672 673 674 675 676 677 678 679 680 681 682 683 685 686 687 688 689 690 691 692 800 808 850 852 853 855 856 870 878 880 881 882 883 886 888 960 961 962 963 964 965 966 967 968 970 971 972 973 974 975 976 977 979 992 993 994 995 996 998".Split(' '));

    static (Dictionary<string, System.Globalization.RegionInfo> Countries, Dictionary<string, CurrencyInfo> Currencies) Load()
    {
        // One dictionary holds the two-letter codes, three-letter codes and English names, all
        // pointing at the same RegionInfo. Keys match regardless of case.
        var countries = new Dictionary<string, System.Globalization.RegionInfo>(StringComparer.OrdinalIgnoreCase);
        // Currency codes match case-sensitively, so Currency("usd") finds nothing.
        var currencies = new Dictionary<string, CurrencyInfo>(StringComparer.Ordinal);
        foreach (var culture in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
        {
            System.Globalization.RegionInfo region;
            // Constructing a region from a culture name can throw ArgumentException; that culture
            // is skipped.
            try { region = new(culture.Name); }
            catch (ArgumentException) { continue; }
            var code = region.TwoLetterISORegionName;
            // Regions whose two-letter code is not exactly two ASCII letters are left out of both
            // tables.
            if (code.Length != 2 || !code.All(char.IsAsciiLetter)) continue;
            // TryAdd keeps the first culture seen for a key, so later cultures of the same region
            // never replace it.
            countries.TryAdd(code, region);
            if (region.ThreeLetterISORegionName.Length == 3) countries.TryAdd(region.ThreeLetterISORegionName, region);
            countries.TryAdd(region.EnglishName, region);
            var currency = region.ISOCurrencySymbol;
            // The first culture seen with a currency fixes its name, symbol and decimal digits,
            // and the digits come from that culture's number format.
            if (currency.Length == 3 && !currencies.ContainsKey(currency))
                currencies[currency] = new() { Name = region.CurrencyEnglishName, Symbol = region.CurrencySymbol,
                    Digits = culture.NumberFormat.CurrencyDecimalDigits };
        }

        // These fallbacks only fill gaps, because TryAdd leaves any currency already taken from
        // the platform cultures untouched.
        foreach (var (code, name, symbol, digits) in new[]
        {
            ("EUR", "Euro", "€", 2), ("USD", "US Dollar", "$", 2), ("XAU", "Gold", "XAU", 0),
            ("XAG", "Silver", "XAG", 0), ("XDR", "Special Drawing Rights", "XDR", 0),
            ("XOF", "West African CFA Franc", "CFA", 0), ("XAF", "Central African CFA Franc", "FCFA", 0),
            ("XCD", "East Caribbean Dollar", "$", 2), ("XPF", "CFP Franc", "F", 0),
            ("BTN", "Bhutanese Ngultrum", "Nu.", 2)
        })
            currencies.TryAdd(code, new() { Name = name, Symbol = symbol, Digits = digits });
        if (currencies.TryGetValue("JPY", out var yen)) yen.Digits = 0; // Present yen prices in whole yen.
        return (countries, currencies);
    }

    public static System.Globalization.RegionInfo? Find(string text)
    {
        // Only the exact strings "UK" and "uk" are remapped, before trimming, so " UK" or "Uk" go
        // straight to the lookup unchanged.
        if (text == "UK" || text == "uk") text = "GB";
        return Data.Value.Countries.TryGetValue(text.Trim(), out var region) ? region : null;
    }

    /// <summary>
    /// Codes are tried first; English names are searched only when the code search yields null.
    /// </summary>
    public static string? Closest(string text)
        => KScript.Syntax.Text.Spelling.Closest(text, Data.Value.Countries.Values.Select(r => r.TwoLetterISORegionName).Distinct())
            ?? KScript.Syntax.Text.Spelling.Closest(text, Data.Value.Countries.Values.Select(r => r.EnglishName).Distinct());

    /// <summary>
    /// Distinct is needed because each region sits under up to three keys.
    /// </summary>
    public static IEnumerable<string> TwoLetterCodes()
        => Data.Value.Countries.Values.Select(r => r.TwoLetterISORegionName).Distinct()
            .OrderBy(c => c, StringComparer.Ordinal);

    public static IEnumerable<string> CurrencyCodes()
        => Data.Value.Currencies.Keys.OrderBy(c => c, StringComparer.Ordinal);

    public static CurrencyInfo? Currency(string code)
        => Data.Value.Currencies.TryGetValue(code, out var info) ? info : null;

    // The first assigned calling-code prefix (1–3 digits) of a digit string, shortest
    // first; null otherwise.
    public static string? CallingCode(string digits)
    {
        // Shortest prefix wins: for "4420" the loop tests "4" (absent), then "44" (present) and
        // returns "44"; a string starting with "1" always returns "1".
        for (int length = 1; length <= 3 && length <= digits.Length; length++)
        {
            var candidate = digits[..length];
            if (CallingCodes.Contains(candidate)) return candidate;
        }
        return null;
    }
}
public static class Csv
{
    /// <summary>
    /// Optional minus, no leading zeros apart from a lone 0, optional fraction, and no plus sign or
    /// exponent, so "007" and "1e5" are not numbers.
    /// </summary>
    static readonly Regex Number = new(@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?$",
        RegexOptions.CultureInvariant);

    public const string Spaces = " ";

    public static List<object> Read(CallContext call, TextReader reader, bool header, bool typed = false)
    {
        // The whole reader is read into memory before any row is split.
        var rows = Lines(call, reader.ReadToEnd());
        var result = new List<object>();
        // With header on but no rows, names stays null and the result is empty.
        var names = header && rows.Count > 0 ? rows[0].Fields : null;
        // Names are compared ordinally, so "Id" and "id" count as distinct.
        if (names != null && (names.Any(string.IsNullOrEmpty) || names.Distinct(StringComparer.Ordinal).Count() != names.Length))
            throw Fail(call, "CSV headers must be nonempty and unique.");

        foreach (var (line, fields) in names == null ? rows : rows.Skip(1))
        {
            // Without a header, rows become lists and may differ in length.
            if (names == null) result.Add(fields.Select(field => Cell(field, typed)).ToList());
            else
            {
                // The reported line is the source line recorded by Lines, not the row's index.
                if (fields.Length != names.Length)
                    throw Fail(call, $"CSV row on line {line} has {fields.Length} fields and the header has {names.Length}.");
                result.Add(names.Zip(fields).ToDictionary(field => field.First,
                    field => (object?)Cell(field.Second, typed), StringComparer.Ordinal));
            }
        }
        return result;
    }

    // Microsoft.VisualBasic.FileIO parses delimited documents with quoted fields.
    // Space-separated tables have no quoting, so they are split on runs of spaces and tabs.
    public static List<(long Line, string[] Fields)> Lines(CallContext? call, string text)
    {
        var rows = new List<(long Line, string[] Fields)>();
        var separator = Separator(text);
        if (separator == Spaces)
        {
            // Only CRLF is normalised. Blank lines are dropped, but i + 1 keeps each remaining
            // row's true line number.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var fields = lines[i].Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 0) rows.Add((i + 1, fields));
            }
            return rows;
        }

        // TrimWhiteSpace is off, so spaces around delimiters stay part of the field values.
        using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(text))
        {
            HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false
        };
        parser.SetDelimiters(separator);
        try
        {
            while (!parser.EndOfData)
            {
                // LineNumber is read before ReadFields, so a record with a quoted field spanning
                // lines is tagged with the line where it starts.
                var line = parser.LineNumber;
                rows.Add((line, parser.ReadFields()!));
            }
        }
        catch (Microsoft.VisualBasic.FileIO.MalformedLineException e)
        {
            // A null call is allowed here; Fail then builds the exception itself.
            throw Fail(call, $"Malformed CSV near line {e.LineNumber}.");
        }
        return rows;
    }
    // Any ',' makes it comma-separated; otherwise a tab, then a ';'. Without those,
    // spaces/tabs separate the table when every row after the first is wholly numeric
    // (a lone row must be numeric itself) and some row has more than one field.
    public static string Separator(string text)
    {
        // Empty text is treated as comma-separated.
        if (string.IsNullOrEmpty(text) || text.Contains(',')) return ",";
        if (text.Contains('\t')) return "\t";
        if (text.Contains(';')) return ";";
        // Example: "name age\n5 6" gives rows [name, age] and [5, 6]; the first row is skipped in
        // the check, the rest are numeric and a row has two fields, so the result is Spaces. A
        // lone "hello world" row is not numeric, so it gives ",".
        var rows = text.Split('\n').Select(line =>
            line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)).Where(fields => fields.Length > 0).ToList();
        bool table = rows.Skip(1).All(fields => fields.All(IsNumber)) &&
            (rows.Count > 1 || rows.FirstOrDefault()?.All(IsNumber) == true);
        // A single column of numbers still yields ",", since no row has more than one field.
        return table && rows.Any(fields => fields.Length > 1) ? Spaces : ",";
    }
    // The first line is a header unless it is wholly numeric; text that cannot be
    // parsed counts as having one.
    public static bool HasHeader(string text)
    {
        List<(long Line, string[] Fields)> rows;
        // With a null call, Lines throws a KScriptException from Fail, which is caught here as
        // meaning there is a header.
        try { rows = Lines(null, text); }
        catch (KScriptException) { return true; }
        // Empty input has no rows and so reports no header. Fields are trimmed because the parser
        // keeps surrounding whitespace.
        return rows.Count > 0 && !rows[0].Fields.All(f => IsNumber(f.Trim()));
    }

    /// <summary>
    /// Returns false for null instead of passing it to the regex.
    /// </summary>
    public static bool IsNumber(string cell) => cell is not null && Number.IsMatch(cell);

    // With `typed` on, a number cell becomes a whole number or a double; any other
    // cell stays the text as read.
    public static object Cell(string cell, bool typed)
        => typed && IsNumber(cell) ? (WholeNumbers.TryParseBig(cell, out var big) ? big
            : double.Parse(cell, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture))
            : cell;

    // null when the text is a clean table, else why it is not. `line` is the 1-based
    // line the trouble is on; 1 for whole-text faults.
    public static string? Problem(string text) => Problem(text, out _);
    /// <summary>
    /// Space-separated text always counts as clean; only delimited text is run through the parser.
    /// </summary>
    public static string? Problem(string text, out int line)
    {
        line = 1;
        if (string.IsNullOrWhiteSpace(text)) return "it has no lines";
        var separator = Separator(text);
        if (separator == Spaces) return null;
        using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(text)) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        parser.SetDelimiters(separator);
        try { while (!parser.EndOfData) parser.ReadFields(); return null; }
        catch (Microsoft.VisualBasic.FileIO.MalformedLineException e)
        { line = (int)Math.Max(1L, e.LineNumber); return $"it is malformed CSV near line {e.LineNumber}"; }
    }

    /// <summary>
    /// Uses the call's own error when a call is given; otherwise it builds a plain exception with
    /// the same "Format" category.
    /// </summary>
    static KScriptException Fail(CallContext? call, string message) =>
        call?.Error(message, "Format") ?? new(message, "Format");

    public static string Write(CallContext call, List<object> rows, IReadOnlyList<string>? headers)
    {
        // Explicit headers win; otherwise a dictionary first row supplies the column names in its
        // key order.
        string[]? names = headers?.ToArray();
        if (names == null && rows.FirstOrDefault() is Dictionary<string, object?> first)
            names = first.Keys.ToArray();
        // Unlike Read, an empty header list is also rejected here.
        if (names != null && (names.Length == 0 || names.Any(string.IsNullOrEmpty) ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Length))
            throw call.Error("CSV headers must be nonempty and unique.", "Argument");

        var text = new StringBuilder();
        // Every field is quoted and inner quotes are doubled, so a"b is written as "a""b".
        void Row(IEnumerable<string> fields) => text
            .AppendJoin(',', fields.Select(field => "\"" + field.Replace("\"", "\"\"") + "\""))
            .Append("\r\n");
        if (names != null) Row(names);
        foreach (var value in rows)
        {
            switch (Values.Unwrap(value))
            {
                // Missing keys become null before conversion to text, and keys not in the header
                // are ignored.
                case Dictionary<string, object?> record when names != null:
                    Row(names.Select(key => Values.ToStr(record.GetValueOrDefault(key)))); break;
                // List rows must match the header's length when names exist; with no names, any
                // length is accepted.
                case List<object?> cells when names == null || cells.Count == names.Length:
                    Row(cells.Select(Values.ToStr)); break;
                // A dictionary row with no names available, such as one that follows a list first
                // row, also ends up here.
                default: throw call.Error("Each CSV row must match the header or be a list of cells.", "Argument");
            }
        }
        return text.ToString();
    }
}
public static class Dates
{
    // Dates scripts may parse: a number is never read as a date string.
    public static bool TryRead(string? text, out DateTime date)
    {
        // The out value stays default whenever parsing fails.
        date = default;
        // Numeric text is rejected before date parsing, so a string like "2026" is never read as a
        // date. Text without a time zone is taken as local time.
        return !string.IsNullOrWhiteSpace(text) && !Values.TryNumber(text, out _)
            && DateTime.TryParse(text.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out date);
    }

    // A required date: a clock value or a string TryRead accepts; otherwise an argument
    // error naming `what`.
    public static DateTime Read(object? value, string what, string example = "@now() or '2026-11-20'")
    {
        var raw = Values.Unwrap(value);
        // A clock value is returned as is, with no change of time zone.
        if (raw is DateTime d) return d;
        if (raw is string text && TryRead(text, out d)) return d;
        throw new KScriptException($"{what} needs a date, such as {example}, but got {Values.Describe(raw)}.", "Argument");
    }

    public static bool TryReadUtc(object? value, out DateTime utc)
    {
        utc = default;
        switch (Values.Unwrap(value))
        {
            // Both branches convert to UTC, so the result compares as one instant whatever zone
            // the input carried.
            case DateTime d: utc = d.ToUniversalTime(); return true;
            case string text when TryRead(text, out var parsed): utc = parsed.ToUniversalTime(); return true;
            default: return false;
        }
    }

    // A stored UTC instant; null when it is not one.
    public static DateTime? ReadStored(string? text) =>
        text != null && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var utc) ? utc : null;
}
