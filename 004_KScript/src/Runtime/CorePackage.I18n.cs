/*
 * Registers the script commands and elements for translation, locale choice and locale-aware
 * formatting. Every member first fetches a Translator through TranslatorFor, keyed on the host and
 * the module's directory (or the host's working directory when there is no module). The current
 * locale, the folder and the default locale therefore live in that Translator rather than in the
 * commands. The <locale> and <translations> elements change that state, and @t, @has_t, @locale,
 * @locale_path and the format_ commands read it. LocaleArg gives each formatter either an
 * explicit, normalised locale or the translator's current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

public sealed partial class CorePackage : KScriptPackage
{
    /// <summary>
    /// Adds the i18n commands and elements to the builder, then hands on to RegisterHumanFormats,
    /// so those formats are registered whenever i18n is.
    /// </summary>
    private static void RegisterI18n(PackageBuilder p)
    {
        p.Command("t", "key, values?, locale?", "The translation of a key in the current locale (from locales/fr.json and so on), with {name} filled in from values. With values.count, plural forms (one, other, few...) are picked for the language.", "string",
            c =>
            {
                var translator = TranslatorFor(c.Interpreter, c.Module);
                var values = Values.Unwrap(c.Arg(1, "values"));
                // After unwrapping, values must be null or a map. Anything else, such as a list or
                // a number, raises an Argument error before the key is even read.
                if (values is not null and not Dictionary<string, object?>)
                    throw new KScriptException($"@t() values should be a map, such as {{ name: $user.name, count: 3 }}, but got {Values.Describe(values)}.", "Argument", null);
                var key = c.Str(0);
                var rep = values as Dictionary<string, object?>;
                var locale = c.Arg(2, "locale");
                // The locale argument is turned into text only when it was given. Otherwise null
                // is passed on to Translate.
                return translator.Translate(key, rep, locale is null ? null : Values.ToStr(locale));
            },
            """
            <let name="items" value="[1, 2, 3]" />
            <echo>{ @t('cart.items', { count: $items->count() }) }</echo>
            """);
        p.Command("has_t", "key, locale?", "True when a key has a translation in the current locale (or its fallbacks).", "bool",
            c =>
            {
                var translator = TranslatorFor(c.Interpreter, c.Module);
                var key = c.Str(0);
                var locale = c.Arg(1, "locale");
                return translator.Has(key, locale is null ? null : Values.ToStr(locale));
            });
        p.Command("locale", "", "The current locale, such as fr or en-GB.", "string",
            c => TranslatorFor(c.Interpreter, c.Module).Locale);
        p.Command("locales", "", "The locales there are translation files for.", "list",
            c => TranslatorFor(c.Interpreter, c.Module).Available.Cast<object?>().ToList());
        p.Command("plural", "count, locale?", "The plural category of a number in a language: zero, one, two, few, many or other.", "string",
            c =>
            {
                var locale = c.Arg(1, "locale");
                // An explicit locale is passed as written, without Normalise, unlike the other
                // commands here. Without one, the translator's current locale is used, and the
                // first argument is the count.
                return Translator.Plural(locale is null ? TranslatorFor(c.Interpreter, c.Module).Locale : Values.ToStr(locale), c.Num(0));
            });
        p.Command("locale_path", "path, locale?", "A site path for a locale, for language links: @locale_path('/about', 'fr') is /fr/about. The default locale has no prefix, and a locale prefix already on the path is replaced.", "string",
            c =>
            {
                var translator = TranslatorFor(c.Interpreter, c.Module);
                // An explicit locale is normalised before it is compared with the default locale.
                // Without one, the page's current locale is the target.
                var locale = c.Arg(1, "locale") is { } v ? Translator.Normalise(Values.ToStr(v)) : translator.Locale;
                // Empty entries are dropped, so repeated or trailing slashes disappear. For
                // example, '/fr/about/' becomes [fr, about].
                var segments = c.Str(0).Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
                // Only the first segment is checked, case-insensitively, against the available
                // locales. With fr available, [fr, about] becomes [about].
                if (segments.Count > 0 && translator.Available.Any(a => a.Equals(segments[0], StringComparison.OrdinalIgnoreCase)))
                    segments.RemoveAt(0);
                // The default locale gets no prefix. With default en, '/fr/about' to en gives
                // '/about', while '/about' to fr gives '/fr/about'. An empty path for the default
                // locale gives '/'.
                if (!locale.Equals(translator.Default, StringComparison.OrdinalIgnoreCase))
                    segments.Insert(0, locale);
                return "/" + string.Join("/", segments);
            },
            """
            <a href="{ @locale_path($request.path, 'fr') }">Français</a>
            """);
        p.Element(new ElementInfo("locale", "Changes the current locale, which @t() and the @format_ commands use. Without `set`, picks the best available locale from `from` (a list of wishes, such as an Accept-Language header).", ContentKind.Empty,
            attributes: new[]
            {
                new AttributeInfo("set", AttributeKind.Template, "The locale, such as fr or en-GB."),
                new AttributeInfo("from", AttributeKind.Expression, "Wishes in order, as a list or an Accept-Language header: the best available locale is used."),
            })
        { Example = "<locale set=\"fr\" />\n<locale from=\"['fr-CA', 'en']\" />" },
            run =>
            {
                var translator = TranslatorFor(run.Interpreter, run.Module);
                // set wins: when both attributes are present, from is never evaluated.
                if (run.Has("set"))
                {
                    translator.Choose(run.Template("set"));
                    return null;
                }
                if (run.Has("from"))
                {
                    var wishes = Values.Unwrap(run.Eval("from"));
                    // A list is used item by item as text. Any other value is turned into text and
                    // parsed as an Accept-Language header.
                    var list = wishes is List<object?> l ? l.Select(Values.ToStr) : Translator.AcceptLanguage(Values.ToStr(wishes));
                    // When none of the wishes is available, the default locale is chosen.
                    translator.Choose(translator.Best(list) ?? translator.Default);
                    return null;
                }
                // Neither attribute was given, so the element raises a Syntax error.
                throw run.Error("<locale> needs set=\"fr\" or from=\"...\".", type: "Syntax");
            });
        p.Element(new ElementInfo("translations", "Says where translation files are and which locale to fall back to. Usually set in config under i18n instead.", ContentKind.Empty,
            attributes: new[]
            {
                new AttributeInfo("folder", AttributeKind.Template, "The folder of translation files (default locales): locales/en.json, locales/fr.yaml, or locales/fr/*.json."),
                new AttributeInfo("default", AttributeKind.Template, "The locale used when a translation is missing (default en)."),
            })
        { Example = "<translations folder=\"lang\" default=\"en-GB\" />" },
            run =>
            {
                var translator = TranslatorFor(run.Interpreter, run.Module);
                // An absent attribute is passed to Configure as null.
                translator.Configure(run.Has("folder") ? run.Template("folder") : null, run.Has("default") ? run.Template("default") : null);
                return null;
            });
        // decimals is passed only when it was given and isn't null; otherwise null goes to
        // Formats.Number. format_percent instead defaults its decimals to 0.
        p.Command("format_number", "number, decimals?, locale?", "A number written for the locale: 1,234.5 in en, 1 234,5 in fr.", "string",
            c => Formats.Number(c.Num(0), c.Has(1, "decimals") && c.Arg(1, "decimals") is not null ? c.Int(1) : null, LocaleArg(c, 2)));
        p.Command("format_percent", "fraction, decimals?, locale?", "A fraction as a percentage for the locale: 0.25 is 25%.", "string",
            c => Formats.Percent(c.Num(0), c.Int(1, 0), LocaleArg(c, 2)));
        p.Command("format_currency", "amount, currency, locale?", "An amount of money for the locale: @format_currency(9.5, 'EUR') is €9.50 in en and 9,50 € in fr.", "string",
            c => Formats.Currency(c.Num(0), c.Str(1), LocaleArg(c, 2)));
        p.Command("format_date", "date: date, style?, locale?", "A date for the locale. style: short, medium (the default), long, full, time, datetime, or a pattern such as 'd MMMM yyyy'.", "string",
            c =>
            {
                // The first argument is required and is unwrapped before the cast to DateTime.
                var date = (DateTime)Values.Unwrap(c.Need(0))!;
                var style = c.Arg(1, "style");
                return Formats.Date(date, style is null ? null : Values.ToStr(style), LocaleArg(c, 2));
            });
        RegisterHumanFormats(p);
    }

    /// <summary>
    /// The locale at argument position i, normalised when given, or else the translator's current
    /// locale.
    /// </summary>
    private static string LocaleArg(CallContext c, int i)
    {
        var v = c.Arg(i, "locale");
        return v is null ? TranslatorFor(c.Interpreter, c.Module).Locale : Translator.Normalise(Values.ToStr(v));
    }

    private static Translator TranslatorFor(Interpreter interpreter, Module module)
    {
        // The translator is looked up by host and directory. Modules in the same directory are
        // handed whatever Translator.For gives for that pair.
        var translator = Translator.For(interpreter.Host, module?.Directory ?? interpreter.Host.WorkingDirectory);
        // The missing-key handler is installed only when the translator has none. It captures the
        // interpreter and module of the call that installed it, and it logs each miss as a warning
        // under the category i18n.
        translator.Missing ??= (key, locale) =>
        {
            var logger = new LoggerValue(interpreter, module, "i18n");
            logger.Log(LogLevel.Warn, $"Missing translation '{key}' for {locale}", null);
        };
        return translator;
    }
}
