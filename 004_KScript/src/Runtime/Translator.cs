namespace KScript.Runtime
{

    using KScript.Syntax;
    using KScript.Runtime.Dependencies;
    using System.Globalization;
    using System.Text.RegularExpressions;
    
    public sealed class Translator
    {
        /// <summary>Where the host files what it knows about the request being served.</summary>
        public const string RequestKey = "KScript.I18n.Request";

        // A script reaches the translator itself with @i18n.
        private readonly KScriptHost host;
        private readonly string directory;
        private string locale;

        public Translator(KScriptHost host, string directory, string folder = null, string defaultLocale = null)
        {
            this.host = host; this.directory = directory;
            Folder = folder ?? "locales";
            Default = Normalise(defaultLocale) ?? "en";
        }

        /// <summary>Where the strings live, as it was first written.</summary>
        public string Folder { get; private set; }

        /// <summary>The language a miss falls back to.</summary>
        public string Default { get; private set; }

        /// <summary>Told of a key with no translation in any language, with the key and the
        /// language it was wanted in, once for each pair.</summary>
        public Action<string, string> Missing { get; set; }

        /// <summary>The translator a script reaches, created on first use and kept. The
        /// configuration is read then, once, and can be reconfigured after that.</summary>
        public static Translator For(KScriptHost host, string directory)
        {
            // The configuration is read outside the lock, so two first callers may each build a
            // translator. The second check below keeps whichever was stored first and returns it
            // to both.
            lock (host.Items)
            { if (host.Items.TryGetValue("Translator", out var t) && t is Translator existing) return existing; }
            var options = ConfigValue.For(host, directory).Values.TryGetValue("i18n", out var section)
                ? section as Dictionary<string, object> : null;
            // A missing i18n section leaves every option at its default. A section that is present
            // but isn't a map is rejected rather than ignored.
            if (options == null && section != null)
                throw new KScriptException("i18n should be a map, such as { folder: 'locales', default: 'en' }.", "Config");
            var made  = new Translator(host, directory, Text(options, "folder"), Text(options, "default"));
            var chosen = Text(options, "locale");
            lock (host.Items)
            {
                if (host.Items.TryGetValue("Translator", out var t) && t is Translator already) return already;
                // It is stored before its locale is set below, so only the caller that created it
                // consults the request, the environment and the machine's culture.
                host.Items["Translator"] = made;
            }
            // What the host said about the visitor wins over what the configuration said.
            if (host.Items.TryGetValue(RequestKey, out var request) && request is Dictionary<string, object> asked)
                chosen = made.FromRequest(asked) ?? chosen;
            // The order is the request, then the configuration's locale, then KSCRIPT_LOCALE, then
            // the machine's UI culture if the folder offers it, then the default.
            made.Locale = chosen
                ?? Environment.GetEnvironmentVariable("KSCRIPT_LOCALE")
                ?? made.Best(new[] { CultureInfo.CurrentUICulture.Name })
                ?? made.Default;
            return made;
        }

        private static string Text(Dictionary<string, object> map, string key)
        { if (map == null || !map.TryGetValue(key, out var v) || v == null) return null; return Values.ToStr(v); }

        /// <summary>Change where the strings are and which language is fallen back on, and
        /// forget what has been read.</summary>
        public void Configure(string folder, string defaultLocale)
        { if (folder != null) Folder = folder; if (defaultLocale != null) Default = Normalise(defaultLocale); lock (loaded) loaded.Clear(); available = null; }

        /// <summary>The language actually chosen, once @i18n.negotiate has run.</summary>
        public string Chosen { get; private set; }

        /// <summary>Set the language, the way @i18n.locale does. A wording that isn't a
        /// language still falls back to the default the next time something is translated.</summary>
        public void Choose(string value) { Locale = value; Chosen = Locale; }

        /// <summary>The language a translator chose, or none has been.</summary>
        public static string ChosenOn(KScriptHost host)
        { lock (host.Items) { return host.Items.TryGetValue("Translator", out var t) && t is Translator made ? made.Chosen : null; } }

        /// <summary>The language in force.</summary>
        public string Locale { get => locale ?? Default; set => locale = Normalise(value); }

        /// <summary>A language as people write it and as it is looked up: "fr", "en-GB", "pt-BR".</summary>
        public static string Normalise(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Underscores count as hyphens and empty parts are dropped, so "en_gb" and "en--GB"
            // both become "en-GB". A name made only of separators, or one with a part holding
            // punctuation or spaces, throws.
            var bits = name.Trim().Replace('_', '-').Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (bits.Length == 0 || !bits.All(p => p.All(char.IsLetterOrDigit)))
                throw new KScriptException($"'{name}' isn't a locale. Use a language code such as en, fr or en-GB.", "Argument");
            // Only the first part is lowered and only two-letter parts are raised, so "ZH-hant-tw"
            // becomes "zh-hant-TW".
            return string.Join("-", bits.Select((p, i) => i == 0 ? p.ToLowerInvariant() : p.Length == 2 ? p.ToUpperInvariant() : p));
        }

        private string Root => host.ResolvePath(Folder, directory);

        private List<string> available;

        /// <summary>The languages a translations folder offers: the .json and .yaml files in
        /// it, and the subfolders, which may themselves be locales kept apart. The whole
        /// folder is read once and kept.</summary>
        public IReadOnlyList<string> Available
        {
            get
            {
                var cached = available;
                if (cached != null) return cached;
                // The set is sorted, so the "first" relatives that Best picks come in alphabetical
                // order.
                var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                var root  = Root;
                if (Directory.Exists(root))
                {
                    foreach (var file in Directory.EnumerateFiles(root).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
                        found.Add(Path.GetFileNameWithoutExtension(file));
                    foreach (var sub in Directory.EnumerateDirectories(root)) found.Add(Path.GetFileName(sub));
                }
                // Names that aren't locales are dropped. Distinct folds names that differ only in
                // writing, such as "en_GB.json" beside an "en-GB" folder.
                var list = found.Select(f => TryNormalise(f)).Where(f => f != null).Distinct().ToList();
                available = list;
                return list;
            }
        }

        private static string TryNormalise(string name)
        { try { return Normalise(name); } catch (KScriptException) { return null; } }

        /// <summary>The best of what the visitor asked for that the project offers: the
        /// language itself, then a close relative of it, then one with the same root.</summary>
        public string Best(IEnumerable<string> wishes)
        {
            var offered = Available;
            // The first wish with any match wins. A lower wish's exact match never beats a higher
            // wish's relative.
            foreach (var asked in wishes)
            {
                var wished = TryNormalise(asked);
                if (wished == null) continue;
                var exact = offered.FirstOrDefault(o => o.Equals(wished, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;
                var language = wished.Split('-')[0];
                // For "fr-CA" with "fr-BE" and "fr-FR" offered, there is no exact match and no
                // plain "fr", so the first with the same root, "fr-BE", is returned.
                var close = offered.FirstOrDefault(o => o.Equals(language, StringComparison.OrdinalIgnoreCase))
                         ?? offered.FirstOrDefault(o => o.Split('-')[0].Equals(language, StringComparison.OrdinalIgnoreCase));
                if (close != null) return close;
            }
            return null;
        }

        /// <summary>The language a request asks for, as the host reports it: the locale the
        /// caller set, the query's "lang", the cookie written after the last choice, then
        /// what the browser sends, in the order it sends it.</summary>
        public string FromRequest(Dictionary<string, object> request)
        {
            // The wishes are listed in priority order, and Best takes the first that matches
            // anything.
            var wishes = new List<string>();
            if (request.TryGetValue("locale", out var set) && set is string s) wishes.Add(s);
            if (request.TryGetValue("query", out var query) && query is Dictionary<string, object> q && q.TryGetValue("lang", out var qLang))
                wishes.Add(Values.ToStr(qLang));
            if (request.TryGetValue("cookies", out var cookies) && cookies is Dictionary<string, object> c && c.TryGetValue("lang", out var cLang))
                wishes.Add(Values.ToStr(cLang));
            if (request.TryGetValue("headers", out var headers) && headers is Dictionary<string, object> h && h.TryGetValue("accept-language", out var accept))
                foreach (var wished in AcceptLanguage(Values.ToStr(accept))) wishes.Add(wished);
            return Best(wishes);
        }

        /// <summary>The languages a browser asks for, best first, by their weights.</summary>
        public static List<string> AcceptLanguage(string header)
        {
            // "fr-CH, fr;q=0.9, en;q=0.8, *;q=0.5" gives fr-CH, fr, en. The wildcard and zero
            // weights are dropped, and equal weights keep header order.
            return (header ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select((part, index) =>
                {
                    var bits   = part.Split(';', StringSplitOptions.TrimEntries);
                    var weight = 1.0;
                    foreach (var more in bits.Skip(1))
                        if (more.StartsWith("q=", StringComparison.OrdinalIgnoreCase))
                            double.TryParse(more.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out weight);
                    return (Name: bits[0], Weight: weight, Order: index);
                })
                .Where(x => x.Name != "*" && x.Weight > 0).OrderByDescending(x => x.Weight).ThenBy(x => x.Order)
                .Select(x => x.Name).ToList();
        }

        /// <summary>The languages a wanted one falls back through, nearest first, ending on
        /// the default: "fr-CA" is tried as "fr-CA", then "fr", then the default language.</summary>
        public List<string> Chain(string wanted)
        {
            var chain = new List<string>();
            // Normalise throws on a malformed name. For "fr-CA" with default "en-GB", the chain is
            // fr-CA, fr, en-GB, en.
            var wished = Normalise(wanted) ?? Default;
            chain.Add(wished);
            if (wished.Contains('-')) chain.Add(wished.Split('-')[0]);
            chain.Add(Default);
            if (Default.Contains('-')) chain.Add(Default.Split('-')[0]);
            // This removes the repeats when the wanted language is the default or its root.
            return chain.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---- the .json and .yaml folder ----------------------------------------------------
        //
        // A language's strings come from name.json, name.yaml or name.yml, and from every such
        // file in a folder of that name, each filed under its own file name as a key.

        private static readonly string[] Extensions = { ".json", ".yaml", ".yml" };

        private readonly Dictionary<string, Dictionary<string, object>> loaded = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> reported = new(StringComparer.Ordinal);

        /// <summary>The strings a language holds, read once and kept: its own files first,
        /// then the files of its folder, in name order, each under its file name.</summary>
        public Dictionary<string, object> Strings(string name)
        {
            // A language with no files is cached as an empty map too, so later misses don't touch
            // the disk. Configure is what empties this cache.
            Dictionary<string, object> current;
            lock (loaded) { if (loaded.TryGetValue(name, out current)) return current; }
            current = ConfigLoader.NewMap();
            var root = Root;
            foreach (var extension in Extensions)
            {
                var flat = Path.Combine(root, name + extension);
                // The flat files are merged in the order json, yaml, then yml.
                if (File.Exists(flat)) ConfigLoader.Merge(current, Read(flat));
            }
            var folder = Path.Combine(root, name);
            if (Directory.Exists(folder))
                foreach (var file in Directory.EnumerateFiles(folder).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                              .OrderBy(f => f, StringComparer.Ordinal))
                { var wrapped = ConfigLoader.NewMap(); wrapped[Path.GetFileNameWithoutExtension(file)] = Read(file); ConfigLoader.Merge(current, wrapped); }
            lock (loaded) { if (loaded.TryGetValue(name, out var first)) return first; loaded[name] = current; }
            return current;
        }

        private Dictionary<string, object> Read(string file)
        {
            // The host checks the path before anything is read.
            host.CheckPath(file);
            var text = DependencyTrace.ReadText(file);
            var data = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? Values.ParseJson(text) : Yaml.Parse(text, Path.GetFileName(file));
            // A file that parses to nothing, such as an empty one, counts as holding no strings
            // rather than failing.
            if (data == null) return ConfigLoader.NewMap();
            if (!(data is Dictionary<string, object> map))
                throw new KScriptException($"{Path.GetFileName(file)} should hold translations by key (a map), but holds {Values.Describe(data)}.", "Format");
            // The parsed map is copied into a map made by ConfigLoader.NewMap before it is
            // returned.
            var copy = ConfigLoader.NewMap(); ConfigLoader.Merge(copy, map); return copy;
        }

        // ---- reading a translation -----------------------------------------------------

        /// <summary>The text a key holds in the wanted language, or in the nearest language
        /// whose list has it. {name} is filled from values; a key with plural forms picks
        /// one by the count in values. A miss returns the key, both to be visible and
        /// because a page with a gap in it is worse than the word.</summary>
        public string Translate(string key, Dictionary<string, object> values, string wanted = null)
        {
            values = values ?? new Dictionary<string, object>();
            // An explicit language is validated and can throw; without one, the translator's
            // locale is used.
            var locale = Normalise(wanted) ?? Locale;
            foreach (var language in Chain(locale))
            {
                var strings = Strings(language);
                // A key present only with a null value counts as a miss and falls through to the
                // next language.
                if (!ConfigLoader.TryGet(strings, key, out var found) || found == null) continue;
                // Pick returns null for a nested map, a list, or plural forms lacking both the
                // category and "other". That too falls through to the next language.
                var text = Pick(found, values, language, key);
                // Values are formatted in the requested language, not in the language the text was
                // found in.
                if (text != null) return Fill(text, values, locale);
            }
            // Each pair of language and key is reported once for the translator's lifetime.
            // Configure doesn't reset this.
            bool firstMiss;
            lock (reported) firstMiss = reported.Add(locale + "|" + key);
            if (firstMiss) Missing?.Invoke(key, locale);
            // The key comes back with its placeholders still filled, so "{n} items" shows the
            // count even when untranslated.
            return Fill(key, values, locale);
        }

        /// <summary>Whether anything has been written for the key, in this language, its
        /// region's nearest, or the default's.</summary>
        public bool Has(string key, string wanted = null)
        {
            // Any non-null value counts, including a map or list that Translate would not return
            // as text.
            return Chain(Normalise(wanted) ?? Locale).Any(name =>
            {
                var strings = Strings(name);
                return ConfigLoader.TryGet(strings, key, out var found) && found != null;
            });
        }

        private static readonly string[] Categories = { "zero", "one", "two", "few", "many", "other" };

        private static string Pick(object found, Dictionary<string, object> values, string locale, string key)
        {
            if (found is string single) return single;
            // A map is treated as plural forms only if one key is a category or starts with "=".
            // Otherwise a map or list isn't text, and other scalars are written as strings.
            if (found is not Dictionary<string, object> map || !map.Keys.Any(k => Categories.Contains(k, StringComparer.OrdinalIgnoreCase) || k.StartsWith('=')))
                return found is Dictionary<string, object> || found is List<object> ? null : Values.ToStr(found);
            // The count must be numeric. Plural forms without one throw rather than guessing a
            // form.
            if (!values.TryGetValue("count", out var count) || !Values.TryNumber(count, out var number))
                throw new KScriptException($"The translation '{key}' has plural forms, so it needs a count: @t('{key}', {{ count: $n }}).", "Argument");
            // The invariant culture writes 1.0 as "1", so "=1" matches it. 1.5 looks up "=1.5".
            var exactly  = "=" + number.ToString(CultureInfo.InvariantCulture);
            if (map.TryGetValue(exactly, out var exact)) return Values.ToStr(exact);
            var category = Plural(locale, number);
            if (map.TryGetValue(category, out var got)) return Values.ToStr(got);
            // Without the category or "other", null sends Translate on to the next language.
            return map.TryGetValue("other", out var other) ? Values.ToStr(other) : null;
        }

        private static string Fill(string text, Dictionary<string, object> values, string locale)
        {
            return Placeholder.Replace(text, m =>
            {
                // An unknown or null name leaves "{name}" as written, so the gap shows on the
                // page.
                if (!ConfigLoader.TryGet(values, m.Groups[1].Value, out var value) || value == null) return m.Value;
                // Numbers are grouped for the language, so 1234.5 in "de" is written "1.234,5".
                if (Values.Unwrap(value) is double n) return Formats.Number(n, null, locale);
                return Values.ToStr(value);
            });
        }

        /// <summary>
        /// Spaces inside the braces and dotted names are allowed: "{ user.name }" looks up
        /// "user.name".
        /// </summary>
        private static readonly Regex Placeholder = new(@"\{\s*([A-Za-z_][A-Za-z0-9_.]*)\s*\}");

        // ---- the category a count falls in ---------------------------------------------
        //
        // The rules CLDR writes, reduced to what a website needs: the number as it will be
        // read, which for the counts a template has is the one modulo ten and a hundred.

        /// <summary>Which plural category a count falls in, in the rules the unicode
        /// consortium writes: zero, one, two, few, many, other.</summary>
        public static string Plural(string locale, double n)
        {
            // An invalid locale throws here. Only the first part of the name chooses the rule.
            var lang = (Normalise(locale) ?? "en").Split('-')[0];
            var integer = n == Math.Floor(n);
            // The absolute value is used, so -21 follows the same rule as 21. Fractions are
            // dropped from whole and tested through integer.
            var whole = (long)Math.Floor(Math.Abs(n));
            var n10   = whole % 10;
            var n100  = whole % 100;

            switch (lang)
            {
                // Languages with no plural categories: the count never changes the noun.
                case "ja": case "zh": case "ko": case "th": case "vi": case "id": case "ms": case "my": case "lo":
                    return "other";

                // One is singular for 0 and 1.
                case "fr": case "hy": case "kab":
                    return whole is 0 or 1 ? "one" : "other";

                // Portuguese made its 0 one; the Portuguese of Portugal's stayed as it was.
                case "pt":
                    // "pt-PT" breaks out to the shared rule at the end, where 0 is "other".
                    if (locale == null || !locale.StartsWith("pt-PT", StringComparison.OrdinalIgnoreCase))
                        return whole is 0 or 1 ? "one" : "other";
                    break;

                // Slavic: 1, 21, 31 is one; 2-4, 22-24 is few; the rest — including 11-14 — is many.
                case "hr": case "ru": case "uk": case "be": case "bs": case "sr":
                    if (!integer) return "other";
                    // 21 and 31 are one, while 11 and 111 are many because their last two digits
                    // are 11.
                    if (n10 == 1 && n100 != 11) return "one";
                    // 22 is few, and 12 to 14 are excluded, so 112 is many.
                    if (n10 is >= 2 and <= 4 && n100 is not (>= 12 and <= 14)) return "few";
                    return "many";

                // Polish: only 1 is one; 2-4, 22-24 is few; the rest is many.
                case "pl":
                    if (!integer) return "other";
                    if (whole == 1) return "one";
                    if (n10 is >= 2 and <= 4 && n100 is not (>= 12 and <= 14)) return "few";
                    return "many";

                // Czech and Slovak: one is one; 2-4 is few; fractions are many; the rest is other.
                case "sk": case "cs":
                    if (!integer) return "many";
                    if (whole == 1) return "one";
                    return whole is >= 2 and <= 4 ? "few" : "other";

                // Arabic: 0, 1, 2 stand alone; 3-10 is few; 11 and up sits at the end of a cycle.
                case "ar":
                    if (!integer) return "other";
                    if (whole == 0) return "zero";   // 0
                    if (whole == 1) return "one";    // 1
                    if (whole == 2) return "two";    // 2
                    if (n100 is >= 3 and <= 10)  return "few";  // 3..10, 103..110
                    // 100 and 102 end in 00 and 02 and so reach "other".
                    if (n100 is >= 11)           return "many";  // 11..99, 111..199
                    return "other";

                // Hebrew: one is one; two is two.
                case "he":
                    if (!integer) return "other";
                    return whole == 1 ? "one" : whole == 2 ? "two" : "other";

                // Irish: 1 is one, 2 is two, 3-6 is few, 7-10 is many.
                case "ga":
                    if (!integer) return "other";
                    if (whole == 1) return "one";
                    if (whole == 2) return "two";
                    if (whole is >= 3 and <= 6) return "few";
                    if (whole is >= 7 and <= 10) return "many";
                    return "other";

                // Welsh: the real outlier — 0 gets its own form, 3 is few and 6 is many.
                case "cy":
                    if (!integer) return "other";
                    return whole switch { 0 => "zero", 1 => "one", 2 => "two", 3 => "few", 6 => "many", _ => "other" };
            }
            // All other languages use this rule: only exactly 1 is one, and 0 and 1.5 are other.
            return integer && whole == 1 ? "one" : "other";
        }
    }

    // ====================================================================================
    //  Numbers, money and dates, in a language
    // ====================================================================================

    /// <summary>How a language writes a number, a sum and a date. .NET already knows every
    /// culture, so each of these is one lookup where the punctuation changes.</summary>
    public static class Formats
    {
        /// <summary>The culture a language's writing is read in, or the invariant one.</summary>
        public static CultureInfo Culture(string locale)
        {
            if (string.IsNullOrEmpty(locale)) return CultureInfo.InvariantCulture;
            // An unknown name falls back to invariant writing instead of throwing.
            try { return CultureInfo.GetCultureInfo(locale); }
            catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        /// <summary>A number, in the language's usual writing. Decimals ask for that many
        /// fixed places; none show the number as it is, grouped and with up to ten places.</summary>
        public static string Number(double n, int? decimals, string locale)
        {
            // 1234.5 with no decimals is "1,234.5" in "en". With 2 decimals it is "1,234.50".
            // Digits beyond the tenth place are rounded away.
            var form = decimals.HasValue ? "N" + Math.Clamp(decimals.Value, 0, 15) : "#,0.##########";
            return n.ToString(form, Culture(locale));
        }

        /// <summary>A fraction as a percentage, as the language writes one.</summary>
        public static string Percent(double fraction, int decimals, string locale)
        {
            // The P format multiplies by 100, so 0.125 with one decimal is 12.5 percent.
            return fraction.ToString("P" + Math.Clamp(decimals, 0, 15), Culture(locale));
        }

        // The signs and usual decimal digits of the common currencies; any other code is
        // written as itself, in capitals, with two digits.
        private static readonly Dictionary<string, (string Sign, int Digits)> Currencies = new(StringComparer.OrdinalIgnoreCase)
        {
            ["USD"] = ("$", 2), ["EUR"] = ("€", 2), ["GBP"] = ("£", 2), ["JPY"] = ("¥", 0),
            ["CNY"] = ("¥", 2), ["INR"] = ("₹", 2), ["CHF"] = ("CHF", 2), ["CAD"] = ("CA$", 2),
            ["AUD"] = ("A$", 2), ["KRW"] = ("₩", 0), ["SEK"] = ("kr", 2), ["NOK"] = ("kr", 2),
            ["DKK"] = ("kr.", 2), ["PLN"] = ("zł", 2), ["BRL"] = ("R$", 2), ["MXN"] = ("MX$", 2),
            ["RUB"] = ("₽", 2), ["TRY"] = ("₺", 2),
        };

        /// <summary>A sum of money, in the language's place for its signs and commas. Without
        /// decimals, the currency's usual number of digits is written.</summary>
        public static string Currency(double amount, string code, string locale, int? decimals = null)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Trim().Length != 3 || !code.Trim().All(char.IsLetter))
                throw new KScriptException($"'{code}' isn't a currency code. Use three letters, such as EUR, USD or GBP.", "Argument");
            // A culture's own NumberFormat is read-only, so setting the symbol requires a copy.
            var format = (NumberFormatInfo)Culture(locale).NumberFormat.Clone();
            // The lookup ignores case, so "eur" finds €. An unknown code such as "xyz" is written
            // "XYZ" with two digits.
            var (sign, digits) = Currencies.TryGetValue(code.Trim(), out var known) ? known : (code.Trim().ToUpperInvariant(), 2);
            format.CurrencySymbol = sign;
            // JPY and KRW show no decimals unless decimals is given. The culture still decides the
            // sign's place, so 1234.5 EUR in "de" is "1.234,50 €".
            format.CurrencyDecimalDigits = decimals ?? digits;
            return amount.ToString("C", format);
        }

        /// <summary>A date in a language, and the language is where its months and its order
        /// change with it. "short", "medium", "long" and "full" are date-only, "time" is the
        /// time, "datetime" adds the time to the short date; "medium" writes the month in short
        /// and is the default. Any other style is used as a pattern.</summary>
        public static string Date(DateTime date, string style, string locale)
        {
            var converted = Culture(locale);
            var format = converted.DateTimeFormat;
            // "Tuesday, 11 March 1997" with the weekday left out, so a language with a comma in it writes one once.
            string pattern;
            // The named styles ignore case. A custom pattern is used exactly as written, so its
            // case is kept.
            switch ((style ?? "medium").ToLowerInvariant())
            {
                case "short":    pattern = format.ShortDatePattern; break;
                case "medium":   pattern = MediumPattern(format); break;
                // The "en-US" pattern "dddd, MMMM d, yyyy" becomes "MMMM d, yyyy".
                case "long":     pattern = format.LongDatePattern.Replace("dddd, ", string.Empty).Replace("dddd ", string.Empty); break;
                case "full":     pattern = format.LongDatePattern; break;
                case "time":     pattern = format.ShortTimePattern; break;
                case "datetime": pattern = format.ShortDatePattern + " " + format.ShortTimePattern; break;
                default:         pattern = style; break;
            }
            return date.ToString(pattern, converted);
        }

        // The long pattern without its weekday and with its month named in short: "1 mars 2023",
        // not "dddd 1 mars 2023".
        private static string MediumPattern(DateTimeFormatInfo f)
        {
            // After the weekday is removed, "MMMM d, yyyy" becomes "MMM d, yyyy", so 11 March 1997
            // is written "Mar 11, 1997" in "en-US".
            return Regex.Replace(f.LongDatePattern.Replace("dddd, ", string.Empty).Replace("dddd ", string.Empty),
                                 "M{4}", "MMM");
        }
    }

}
