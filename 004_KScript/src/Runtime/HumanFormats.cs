namespace KScript.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The human side of presentation: durations, relative dates, byte sizes. <c>Formats</c>
/// covers what BCL formatting does per culture; this covers what it does not.
/// </summary>
public static class HumanFormats
{
    // Template-coded unit words from the closed unit set. The first form is the
    // singular.
    private static Dictionary<string, (string One, string Many)> U(
        params (string Unit, string One, string Many)[] forms) =>
        forms.ToDictionary(f => f.Unit, f => (f.One, f.Many));

    /// <summary>The built-in arrangements, per primary locale subtag.</summary>
    private static readonly Dictionary<string, Words> BuiltIn = new(StringComparer.OrdinalIgnoreCase)
    {
        // en — the plain units serve as relative units when a locale lists no `RelativeUnits`
        ["en"] = new Words(
            U(("second", "second", "seconds"), ("minute", "minute", "minutes"),
              ("hour", "hour", "hours"), ("day", "day", "days"), ("week", "week", "weeks"),
              ("month", "month", "months"), ("year", "year", "years")),
            "{time} ago", "in {time}", "just now", "and", "or", EnglishOrdinal),
        ["fr"] = new Words(
            U(("second", "seconde", "secondes"), ("minute", "minute", "minutes"),
              ("hour", "heure", "heures"), ("day", "jour", "jours"),
              ("week", "semaine", "semaines"), ("month", "mois", "mois"),
              ("year", "an", "ans")),
            "il y a {time}", "dans {time}", "à l'instant", "et", "ou",
            n => n == 1 ? "1er" : n + "e"),
        ["de"] = new Words(
            U(("second", "Sekunde", "Sekunden"), ("minute", "Minute", "Minuten"),
              ("hour", "Stunde", "Stunden"), ("day", "Tag", "Tage"),
              ("week", "Woche", "Wochen"), ("month", "Monat", "Monate"),
              ("year", "Jahr", "Jahre")),
            "vor {time}", "in {time}", "gerade eben", "und", "oder", n => n + ".",
        // the bare relative unit is dative (`vor zwei Tagen`, not `vor zwei Tage`) —
        // `RelativeUnits` is the locale's override for it
        RelativeUnits: U(("second", "Sekunde", "Sekunden"), ("minute", "Minute", "Minuten"),
            ("hour", "Stunde", "Stunden"), ("day", "Tag", "Tagen"),
            ("week", "Woche", "Wochen"), ("month", "Monat", "Monaten"),
            ("year", "Jahr", "Jahren"))),
        ["es"] = new Words(
            U(("second", "segundo", "segundos"), ("minute", "minuto", "minutos"),
              ("hour", "hora", "horas"), ("day", "día", "días"),
              ("week", "semana", "semanas"), ("month", "mes", "meses"),
              ("year", "año", "años")),
            "hace {time}", "dentro de {time}", "ahora mismo", "y", "o", n => n + ".º"),
        ["it"] = new Words(
            U(("second", "secondo", "secondi"), ("minute", "minuto", "minuti"),
              ("hour", "ora", "ore"), ("day", "giorno", "giorni"),
              ("week", "settimana", "settimane"), ("month", "mese", "mesi"),
              ("year", "anno", "anni")),
            "{time} fa", "tra {time}", "proprio ora", "e", "o", n => n + "º"),
        ["pt"] = new Words(
            U(("second", "segundo", "segundos"), ("minute", "minuto", "minutos"),
              ("hour", "hora", "horas"), ("day", "dia", "dias"),
              ("week", "semana", "semanas"), ("month", "mês", "meses"),
              ("year", "ano", "anos")),
            "há {time}", "em {time}", "agora mesmo", "e", "ou", n => n + ".º"),
        ["nl"] = new Words(
            U(("second", "seconde", "seconden"), ("minute", "minuut", "minuten"),
              ("hour", "uur", "uur"), ("day", "dag", "dagen"),
              ("week", "week", "weken"), ("month", "maand", "maanden"),
              ("year", "jaar", "jaar")),
            "{time} geleden", "over {time}", "zojuist", "en", "of", n => n + "e"),
    };

    // The closed unit set.
    public static readonly string[] Units =
        ["year", "month", "week", "day", "hour", "minute", "second"];

    private static string EnglishOrdinal(long n)
    {
        var a = Math.Abs(n) % 100;
        var b = Math.Abs(n) % 10;
        // 11, 12 and 13 take "th" despite their last digit, and so do 111 to 113. The suffix uses
        // the absolute value, so -2 gives "-2nd".
        var suffix = a is >= 11 and <= 13 ? "th" : b == 1 ? "st" : b == 2 ? "nd" : b == 3 ? "rd" : "th";
        return n + suffix;
    }

    /// <summary>
    /// Only the primary subtag is looked up, case-insensitively. A null or unknown locale gets
    /// English.
    /// </summary>
    private static Words For(string? locale) =>
        BuiltIn.TryGetValue((locale ?? "en").Split('-')[0], out var w) ? w : BuiltIn["en"];

    /// <summary>
    /// The template's own arrangement for <paramref name="locale"/> — where the template's
    /// strings for the locale carry the key (<c>time.ago</c>, <c>time.in</c>,
    /// <c>time.now</c>, <c>list.and</c>, <c>list.or</c>, <c>ordinal</c>, <c>time.&lt;unit&gt;</c>),
    /// its translation; <see langword="null"/> otherwise, or when there is no translator
    /// or no locale, so the caller falls back to the built-in arrangement.
    /// </summary>
    private static string? Own(Translator? translator, string? locale, string key,
        Dictionary<string, object?> values)
    {
        if (translator is null || locale is null)
            return null;
        // tried as given first, then its primary subtag — `it-CH` shares `it`'s
        // arrangement, but a template that ships `it-CH` of its own keeps it
        foreach (var tag in new[] { locale, locale.Split('-')[0] }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var strings = translator.Strings(tag);
            // Only an entry that is present and non-null overrides. Otherwise the built-in wording
            // is used.
            if (ConfigLoader.TryGet(strings, key, out var own) && own is not null)
                return translator.Translate(key, values, tag);
        }
        return null;
    }

    /// <summary>One unit word, counted: "3 Tagen", "2 hours", "1 Tag". A template may
    /// override any of these (<c>time.&lt;unit&gt;</c>) — <c>relative</c> picks the
    /// locale's relative forms where it has them.</summary>
    public static string Unit(Translator? translator, string? locale, string unit, double count,
        bool relative = false)
    {
        var own = Own(translator, locale, "time." + unit,
            new Dictionary<string, object?> { ["count"] = count });
        if (own is not null)
            return own;
        var w = For(locale);
        // The unit must be one of Units, or the dictionary indexer throws KeyNotFoundException.
        var (one, many) = (relative && w.RelativeUnits is not null ? w.RelativeUnits : w.Units)[unit];
        // The singular form is used only where the locale's plural rule gives "one" for the count.
        return Formats.Number(count, null, locale) + " " + (Translator.Plural(locale, count) == "one" ? one : many);
    }

    /// <summary>"2 hours 30 minutes" — the largest unit first, down to seconds.</summary>
    public static string Duration(Translator? translator, string? locale, double seconds)
    {
        // Whole seconds only, and the sign is kept apart so each part counts up from zero. For
        // example, -9000.4 gives "-2 hours 30 minutes".
        var rest = Math.Round(Math.Abs(seconds));
        var parts = new List<string>();
        foreach (var (unit, size) in new[]
        {
            ("day", 86400.0), ("hour", 3600.0), ("minute", 60.0), ("second", 1.0),
        })
        {
            var n = Math.Floor(rest / size);
            if (n <= 0)
                continue;
            parts.Add(Unit(translator, locale, unit, n));
            rest -= n * size;
        }
        // Zero, or anything that rounds to it, still gives a text: "0 seconds" in the locale.
        if (parts.Count == 0)
            parts.Add(Unit(translator, locale, "second", 0));
        return (seconds < 0 ? "-" : "") + string.Join(" ", parts);
    }

    /// <summary>
    /// "2 hours ago" / "in 3 days" — the coarsest unit that still reads as the moment.
    /// A locale's <c>RelativeUnits</c> (the bare relative unit, dative in German) feed
    /// <c>ago</c>/<c>in</c>; a template's own <c>time.&lt;unit&gt;</c> override wins
    /// either way.
    /// </summary>
    public static string Relative(Translator? translator, string? locale, double seconds)
    {
        var abs = Math.Abs(seconds);
        var w = For(locale);
        // Anything under 45 seconds, past or future, reads as "now".
        if (abs < 45)
            return Own(translator, locale, "time.now", new Dictionary<string, object?>()) ?? w.Now;
        // Thresholds sit below each next unit's size: under 45 min reads as minutes, under 22 h as
        // hours, under 7 days as days, under 28 days as weeks, under 320 days as months of 30.44
        // days, and beyond that years of 365.25 days. For example, 3000 s gives "1 hour" and 2400
        // s gives "40 minutes". Max(1, …) keeps a rounded value from reaching zero.
        var (unit, n) = abs < 2700 ? ("minute", Math.Max(1, Math.Round(abs / 60)))
            : abs < 79200 ? ("hour", Math.Max(1, Math.Round(abs / 3600)))
            : abs < 604800 ? ("day", Math.Max(1, Math.Round(abs / 86400)))
            : abs < 2419200 ? ("week", Math.Max(1, Math.Round(abs / 604800)))
            : abs < 27648000 ? ("month", Math.Max(1, Math.Round(abs / 2630016)))
            : ("year", Math.Max(1, Math.Round(abs / 31557600)));
        var time = Unit(translator, locale, unit, n, relative: true);
        // Negative seconds lie in the past, and zero or positive seconds in the future.
        var key = seconds < 0 ? "time.ago" : "time.in";
        return Own(translator, locale, key, new Dictionary<string, object?> { ["time"] = time })
            ?? (seconds < 0 ? w.Ago : w.In).Replace("{time}", time, StringComparison.Ordinal);
    }

    /// <summary>"a, b and c" — the locale's conjunction before the last item.</summary>
    public static string List(Translator? translator, string? locale, IReadOnlyList<string> items,
        bool or)
    {
        if (items.Count == 0)
            return string.Empty;
        if (items.Count == 1)
            return items[0];
        var w = For(locale);
        var last = Own(translator, locale, or ? "list.or" : "list.and",
                new Dictionary<string, object?>())
            ?? (or ? w.Or : w.And);
        // No comma before the conjunction, so two items give "a and b" and three give "a, b and
        // c".
        return string.Join(", ", items.Take(items.Count - 1)) + " " + last + " " + items[^1];
    }

    /// <summary>"1st", "2e", "3.", "2º" — the integer's ordinal form in the locale.</summary>
    public static string Ordinal(Translator? translator, string? locale, long n)
    {
        // The count is passed as a double, the same type Unit passes for its count.
        return Own(translator, locale, "ordinal", new Dictionary<string, object?> { ["count"] = (double)n })
            ?? For(locale).Ordinal(n);
    }

    /// <summary>"1.5 MB" (decimal) or "1.5 MiB" (<paramref name="binary"/>), scaled up
    /// while the number is at the base (1000 or 1024) or more — unit strings are
    /// locale-invariant.</summary>
    public static string Bytes(double bytes, bool binary, string locale)
    {
        string[] units = binary ? ["B", "KiB", "MiB", "GiB", "TiB", "PiB"]
            : ["B", "kB", "MB", "GB", "TB", "PB"];
        var (sign, abs) = (bytes < 0 ? "-" : "", Math.Abs(bytes));
        var size = binary ? 1024.0 : 1000.0;
        var (u, i) = (abs, 0);
        // Divides until the value is below the base, stopping at the last unit, so values past
        // PB/PiB stay in that unit and are shown above the base.
        for (; u >= size && i < units.Length - 1; u /= size, i++) { }
        // byte counts are shown as they are; scaled values below ten keep one
        // decimal, larger ones are rounded to a whole number
        var shown = i == 0 ? u : Math.Round(u, u < 10 ? 1 : 0, MidpointRounding.AwayFromZero);
        // Rounding can carry a value up to the base, so it is scaled once more. For example, 999.6
        // kB rounds to 1000 and is shown as "1 MB". One step is enough because the rounded value
        // is at most the base.
        if (shown >= size && i < units.Length - 1)
        {
            shown /= size;
            i++;
        }
        return sign + shown.ToString("#,0.#", Formats.Culture(locale)) + " " + units[i];
    }

    /// <summary>One locale's arrangement.</summary>
    private sealed record Words(
        // canonical unit → (one, many), in local words
        Dictionary<string, (string One, string Many)> Units,
        string Ago, string In, string Now,
        string And, string Or,
        Func<long, string> Ordinal,
        Dictionary<string, (string One, string Many)>? RelativeUnits = null);
}
