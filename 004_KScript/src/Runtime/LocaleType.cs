/*
 * Turns locale text into a NativeText that holds the culture's standard name and the language,
 * region and English name parts that the declared fields read back. Parse tidies the input and
 * looks it up among .NET's predefined cultures. A bad name comes back as a problem message, not an
 * exception.
 */
using System.Globalization;

namespace KScript.Runtime;

/// <summary>A locale: a language, optionally with its region, such as en or en-GB.</summary>
public sealed class LocaleType : NativeType
{
    public override string Name => "locale";
    public override string Description => "A language and optionally its region, such as en, fr or en-GB; en_GB is read as en-GB.";
    public override string Example => "en-GB";
    public override RawText RawText => RawText.Word;
    public override bool IgnoresCase => true;
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.ByText;
    public override Iteration Iteration => Iteration.None;
    public override IReadOnlyList<string> StringMethods => [];
    public override IReadOnlyList<string> Completions => ["en", "en-GB", "en-US", "fr", "de", "es", "it", "nl", "pt", "ja", "zh"];

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("language", "string", "The language code: en in en-GB.", (t, _) => ((NativeText)t).Part("language"));
        m.Field("region", "string", "The region code: GB in en-GB; null when none is given.", (t, _) => ((NativeText)t).Part("region"));
        m.Field("name", "string", "The locale's name in English: English (United Kingdom).", (t, _) => ((NativeText)t).Part("name"));
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        // Trimmed, and underscores become dashes, so " en_GB " is looked up as en-GB.
        var text = s.Trim().Replace('_', '-');
        if (text.Length == 0) return (null, "it is empty");
        CultureInfo culture;
        // predefinedOnly accepts only cultures .NET already defines; the lookup exception becomes
        // the problem message, quoting the trimmed input.
        try { culture = CultureInfo.GetCultureInfo(text, predefinedOnly: true); }
        catch (CultureNotFoundException) { return (null, $"'{s.Trim()}' isn't a known locale, such as en or en-GB"); }
        // The invariant culture is refused because it carries no language.
        if (culture.Equals(CultureInfo.InvariantCulture)) return (null, "it names no language");
        // The stored text is culture.Name, so en-gb comes back as en-GB. The region is whatever
        // follows the first dash, and is null for a bare language such as fr, where IndexOf gives
        // -1.
        var dash = culture.Name.IndexOf('-');
        return (new NativeText(Name, culture.Name, new()
        {
            ["language"] = culture.TwoLetterISOLanguageName,
            ["region"] = dash > 0 ? culture.Name[(dash + 1)..] : null,
            ["name"] = culture.EnglishName
        }), null);
    }
}
