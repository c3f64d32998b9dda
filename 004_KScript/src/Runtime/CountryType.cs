/*
 * Turns user text into a country value and exposes its English name, three-letter code, currency
 * and flag to scripts. Parse and the internal Of both go through Read, which trims the input and
 * looks it up through CountryCodes. On success it builds a NativeText whose text is the two-letter
 * code and whose parts hold the other fields, and the member getters only read those stored parts
 * back.
 */
using System.Linq;
using KScript.Metadata;


namespace KScript.Runtime;

/// <summary>The <c>country</c> type: an ISO 3166 country code.</summary>
public sealed class CountryType : NativeType
{
	public override string Name => "country";

	public override string Description => "An ISO 3166 country code. Two-letter, three-letter and English names are read; it is kept as two capitals, such as GB.";
	public override string Example => "GB";
	public override RawText RawText => RawText.Word;
	public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
	public override IReadOnlyList<string> Completions => new[] { "GB", "US", "IE", "FR", "DE", "ES", "IT", "NL", "CA", "AU" };
	public override IEnumerable<NativeValueSuggestion> Suggest(NativeValueContext context) =>
		CountryCodes.TwoLetterCodes().Select(c => new NativeValueSuggestion(c, CountryCodes.Find(c)?.EnglishName, null));
	public override Equality Equality => Equality.ByText;
	public override Ordering Ordering => Ordering.ByText;
	public override Iteration Iteration => Iteration.None;
	protected override void DeclareOperators(NativeOperators o) { }
	protected override void DeclareListMembers(NativeListMembers l) { }

	protected override void DeclareMembers(NativeMembers m)
	{
		m.Field("name", "string", "The country's name in English: United Kingdom.",
			(t, _) => ((NativeText) t).Part("name")!,
			"""
			<let name="x" type="country" value="'United Kingdom'" />
			<echo>{ $x.name }</echo>
			""");
		m.Field("alpha3", "string", "The three-letter code: GBR.",
			(t, _) => ((NativeText) t).Part("alpha3")!,
			"""
			<let name="x" type="country" value="'United Kingdom'" />
			<echo>{ $x.alpha3 }</echo>
			""");
		m.Field("currency", "currency", "The currency the country uses: GBP.",
			(t, _) => CurrencyType.Of((string) ((NativeText) t).Part("currency")!),
			"""
			<let name="x" type="country" value="'United Kingdom'" />
			<echo>{ $x.currency }</echo>
			""");
		m.Field("flag", "string", "The country's flag emoji: 🇬🇧.",
			(t, _) => string.Concat(((NativeText) t).Text.Select(ch => char.ConvertFromUtf32(0x1F1E6 + ch - 'A'))),
			"""
			<let name="x" type="country" value="'United Kingdom'" />
			<echo>{ $x.flag }</echo>
			""");
	}

	public override (object? Value, string? Problem) Parse(string s) => Read(s);

	// -- shared ------------------------------------------------------------

	/// <summary>A <c>country</c> from a code, name or country.</summary>
	internal static NativeText Of(string code)
	{
		// A null code is read as empty, so it reports "it is empty" instead of failing on Trim.
		var (converted, error) = Read(code ?? string.Empty);
		// Read leaves the converted value null exactly when it sets an error, so the exception
		// always carries a reason.
		return (NativeText?) converted ?? throw new KScriptException($"'{code}' isn't a country: {error}.", "Value", null);
	}

	private static (object? Converted, string? Error) Read(string s)
	{
		string text = s.Trim();
		if(text.Length == 0) return (null, "it is empty");

		var region = CountryCodes.Find(text);
		if(region is null)
		{
			// When nothing matches, the nearest known name from CountryCodes.Closest, if there is
			// one, is added as a suggestion.
			string? close = CountryCodes.Closest(text);
			return (null, "it isn't an ISO 3166 country code or an English country name" + (close is null ? string.Empty : ". Did you mean " + close + "?"));
		}

		// Every spelling of the same country yields the same two-letter text, so text-based
		// equality and ordering treat them alike; name, alpha3 and currency are captured once here
		// for the member getters.
		return (new NativeText("country", region.TwoLetterISORegionName, new()
		{
			["name"] = region.EnglishName,
			["alpha3"] = region.ThreeLetterISORegionName,
			["currency"] = region.ISOCurrencySymbol,
		}, null), null);
	}
}
