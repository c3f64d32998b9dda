/*
 * Defines the phone native type, which parses text into a NativeText holding + and the digits,
 * with country_code and national stored as parts. Parse normalises the text first: it turns a
 * leading 00 into + and drops a printed (0) and separators. It then checks the characters, the
 * length and the first digit, and asks CountryCodes for a calling code that prefixes the digits.
 * The fields and tel() read those parts or the text back, and OptionProblems checks the countries
 * option against the stored code.
 */
using KScript.Metadata;

namespace KScript.Runtime;

/// <summary>
/// A telephone number in E.164: the country code and the number, nothing else. "+44 7700 900123" becomes
/// "+447700900123" and knows <c>country_code</c>, <c>national</c> and <c>->tel()</c>.
///
/// E.164 allows at most 15 digits, and the country code has to be one that exists.
/// </summary>
public sealed class PhoneType : NativeType
{
    public override string Name => "phone";

    public override string Description =>
        "A phone number in E.164: + then the country code and number, 8 to 15 digits. Spaces, dots, dashes and brackets are dropped.";

    public override string Example => "+447700900123";
    public override RawText RawText => RawText.Word;
    public override IReadOnlyList<string> Options => ["countries"];
    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
    public override IReadOnlyList<string> Completions => [];
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("country_code", "string", "The country calling code without +: 44 for a UK number.",
            (t, _) => ((NativeText)t).Part("country_code"),
            "<let name=\"x\" type=\"phone\" value=\"'+44 7700 900123'\" />\n<echo>{ $x.country_code }</echo>");
        m.Field("national", "string", "The number after the country code.", (t, _) => ((NativeText)t).Part("national"),
            "<let name=\"x\" type=\"phone\" value=\"'+44 7700 900123'\" />\n<echo>{ $x.national }</echo>");
        m.Method("tel", "", "A tel: link for it: tel:+447700900123.", "string",
            (t, _) => "tel:" + ((NativeText)t).Text,
            "<let name=\"x\" type=\"phone\" value=\"'+44 7700 900123'\" />\n<echo>{ $x->tel() }</echo>");
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        var text = s.Trim();

        // 00 is the international access code in many countries; read it as +.
        if (text.StartsWith("00", StringComparison.Ordinal)) text = "+" + text[2..];

        // A number with no international prefix is refused, since its country can't be known
        // without one.
        if (!text.StartsWith('+')) return (null, "it needs + and the country code, as in +447700900123");

        // The national trunk zero some countries print inside the number (+44 (0) 7700…) isn't part of it.
        var digits = new string(text[1..].Replace("(0)", string.Empty).Where(c => c is not (' ' or '(' or ')' or '-' or '.')).ToArray());
        // Reports the first character left that isn't an ASCII digit, such as a letter; when the
        // digits are empty, the default char means none was found, and the length check catches it
        // instead.
        var bad = digits.FirstOrDefault(c => !char.IsAsciiDigit(c));
        if (bad != default) return (null, $"'{bad}' can't be used in a phone number");

        // E.164: at most 15 digits, including the country code.
        if (digits.Length is < 8 or > 15) return (null, "it must have 8 to 15 digits after the +");

        // Checked before the lookup so that a leading zero gets its own message rather than the
        // calling-code one.
        if (digits[0] == '0') return (null, "a country code can't start with 0");

        var code = CountryCodes.CallingCode(digits);
        // The message quotes at most the first three digits of the number.
        if (code == null) return (null, "+" + digits[..Math.Min(3, digits.Length)] + " isn't a country calling code");

        // For '+44 (0) 7700 900123' the digits are 447700900123; if CallingCode returns 44, the
        // text is +447700900123 and national is 7700900123, sliced by the code's length.
        return (new NativeText(Name, "+" + digits, new Dictionary<string, object?>
        {
            ["country_code"] = code,
            ["national"] = digits[code.Length..]
        }), null);
    }

    public override IEnumerable<string> OptionProblems(object value, IReadOnlyDictionary<string, object?> options)
    {
        if (value is NativeText phone && options.TryGetValue("countries", out var countries))
        {
            // countries may be one text or a list; a leading + is trimmed from each entry, so
            // '+44' and '44' both match a stored country_code of 44.
            var allowed = Texts(countries).Select(c => c.TrimStart('+')).ToList();
            // With countries ['44', '+1'] and a number from neither code, the problem reads 'must
            // be a +44 or +1 number'.
            if (!allowed.Contains((string)phone.Part("country_code")!))
                yield return "must be a +" + string.Join(" or +", allowed) + " number";
        }
    }

    /// <summary>
    /// Only a List&lt;object?&gt; is read as several entries; any other value becomes a single
    /// trimmed text.
    /// </summary>
    private static List<string> Texts(object? value) =>
        value is List<object?> l ? l.Select(v => Values.ToStr(v).Trim()).ToList() : [Values.ToStr(value).Trim()];
}
