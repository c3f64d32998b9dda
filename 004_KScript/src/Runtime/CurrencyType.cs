/*
 * Gives KScript a `currency` type whose text is a three-letter ISO 4217 code, trimmed and
 * uppercased. Read checks that shape and looks the code up with CountryCodes.Currency. It stores
 * the name, symbol and digits as parts on the NativeText, and the fields and ->format() read those
 * parts back. Parse, Find and Of all go through Read. Find gives null when there's no currency,
 * and Of throws with Read's reason.
 */
using System.Globalization;
using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// <c>currency</c>: an ISO 4217 code such as <c>GBP</c>. It's text underneath, with the name,
/// symbol and number of decimal places beside the code.
/// </summary>
public sealed class CurrencyType : NativeType
{
    public override string Name => "currency";

    public override string Description => "An ISO 4217 currency code, kept in capitals: GBP, USD, EUR.";

    public override string Example => "GBP";

    public override RawText RawText => RawText.Word;

    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;

    public override IReadOnlyList<string> Completions => ["GBP", "USD", "EUR", "JPY", "CHF", "CAD", "AUD"];

    public override IEnumerable<NativeValueSuggestion> Suggest(NativeValueContext context)
        => CountryCodes.CurrencyCodes().Select(c => new NativeValueSuggestion(c, CountryCodes.Currency(c)?.Name));

    public override Equality Equality => Equality.ByText;

    public override Ordering Ordering => Ordering.ByText;

    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }

    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("name", "string", "The currency's name in English: British Pound.",
            (t, _) => ((NativeText)t).Part("name"),
            """
            <let name="x" type="currency" value="'jpy'" />
            <echo>{ $x.name }</echo>
            """);

        m.Field("symbol", "string", "Its symbol: £.",
            (t, _) => ((NativeText)t).Part("symbol"),
            """
            <let name="x" type="currency" value="'jpy'" />
            <echo>{ $x.symbol }</echo>
            """);

        m.Field("digits", "number", "How many decimal places amounts have: 2 for GBP, 0 for JPY.",
            (t, _) => ((NativeText)t).Part("digits"),
            """
            <let name="x" type="currency" value="'jpy'" />
            <echo>{ $x.digits }</echo>
            """);

        m.Method("format", "amount: number", "An amount written in this currency: £1,234.50.", "string", (t, c) =>
        {
            var text = (NativeText)t;
            // Digits is stored as a double, so it is unboxed as double before the int cast.
            int digits = (int)(double)text.Part("digits")!;
            // Formats the absolute amount with the invariant culture: 1234.5 with 2 digits gives
            // 1,234.50.
            string num = Math.Abs(c.Num(0)).ToString("N" + digits, CultureInfo.InvariantCulture);

            // The minus goes before the symbol, so -5 in GBP gives -£5.00 rather than £-5.00.
            return (c.Num(0) < 0 ? "-" : "") + (string)text.Part("symbol")! + num;
        },
            """
            <let name="x" type="currency" value="'jpy'" />
            <echo>{ $x->format(1234.5) }</echo>
            """);
    }

    public override (object? Value, string? Problem) Parse(string s) => Read(s);

    static (object? Value, string? Error) Read(string s)
    {
        // ' gbp ' becomes GBP before any check, so values are always kept in capitals.
        string code = s.Trim().ToUpperInvariant();

        // The shape check comes before the lookup, which gives a more specific message for text
        // like GB or GB1.
        if (code.Length != 3 || !code.All(char.IsAsciiLetter))
            return (null, "it must be a three-letter ISO 4217 code, such as GBP");

        var info = CountryCodes.Currency(code);

        return info == null
            ? (null, "it isn't an ISO 4217 currency code")
            : (new NativeText("currency", code, new()
            {
                ["name"] = info.Name,
                ["symbol"] = info.Symbol,
                ["digits"] = (double)info.Digits,
            }), null);
    }

    /// <summary>
    /// Null or any text Read turns down gives null rather than an error.
    /// </summary>
    internal static NativeText? Find(string? code) => code == null ? null : Read(code).Value as NativeText;

    internal static NativeText Of(string? code)
    {
        // Null is read as empty text, so it fails the shape check, and the message quotes it as
        // ''.
        var (value, error) = Read(code ?? string.Empty);

        return value as NativeText ?? throw new KScriptException($"'{code}' isn't a currency: {error}.", "Value");
    }
}
