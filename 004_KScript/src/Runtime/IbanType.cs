using System.Globalization;
using KScript.Metadata;

namespace KScript.Runtime;


public sealed class IbanType : NativeType
{
	// An international bank account number: a country code, two check digits and the account number, checked
	// with the same mod-97 the check digits were worked out with.
	//
	// Kept in capitals and without spaces; formatted gives the groups of four it is printed in.

	public override string Name => "iban";

	public override string Description => "An international bank account number, checked with its mod-97 digits. Kept in capitals without spaces.";
	public override string Example => "GB82WEST12345698765432";
	public override string Article => "an";

	public override RawText RawText => RawText.Word;

	public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
	public override IReadOnlyList<string> Completions => [];

	public override Equality Equality => Equality.ByText;
	public override Ordering Ordering => Ordering.None;
	public override Iteration Iteration => Iteration.None;

	protected override void DeclareOperators(NativeOperators o) { }
	protected override void DeclareListMembers(NativeListMembers l) { }

	protected override void DeclareMembers(NativeMembers m)
	{
		m.Field("country", "country", "The country the account is in: GB.",
			(t, _) => CountryType.Of((string)((NativeText)t).Part("country")),
			example: "<let name=\"x\" type=\"iban\" value=\"'GB82 WEST 1234 5698 7654 32'\" />\n<echo>{ $x.country }</echo>");

		m.Method("formatted", "", "The IBAN in groups of four, the way it is printed: GB82 WEST 1234 5698 7654 32.",
			"string", (t, _) => ((NativeText)t).Part("formatted"), example: "<let name=\"x\" type=\"iban\" value=\"'GB82 WEST 1234 5698 7654 32'\" />\n<echo>{ $x->formatted() }</echo>");

		m.Field("bban", "string", "The account number inside it, after the country code and check digits.",
			(t, _) => ((NativeText)t).Part("bban"), example: "<let name=\"x\" type=\"iban\" value=\"'GB82 WEST 1234 5698 7654 32'\" />\n<echo>{ $x.bban }</echo>");
	}

	public override (object? Value, string? Problem) Parse(string s)
	{
		// Spaces and hyphens are taken out before any check, so the grouped form people print is
		// read as one run of letters and digits.
		string t = new string(s.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();

		if (t.Length is < 15 or > 34)
			return (null, "it must be 15 to 34 letters and digits");

		if (!char.IsAsciiLetter(t[0]) || !char.IsAsciiLetter(t[1]) || !char.IsAsciiDigit(t[2]) || !char.IsAsciiDigit(t[3]))
			return (null, "it must start with a country code and two check digits, as in GB82");

		if (t.Any(c => !char.IsAsciiLetterOrDigit(c)))
			return (null, "it can only use letters and digits");

		if (CountryCodes.Find(t[..2]) is null)
			return (null, $"{t[..2]} isn't a country code");

		// The first four characters moved to the end, its letters turned to numbers and the resulting whole
		// number taken mod 97: one is left when the digits are as they should be.
		string moved = t[4..] + t[..4];
		int remainder = 0;

		foreach (char c in moved)
		{
			// A letter becomes two digits, A as 10 up to Z as 35, so GB becomes 1611.
			string digits = c is >= '0' and <= '9' ? c.ToString() : (c - 'A' + 10).ToString(CultureInfo.InvariantCulture);

			foreach (char d in digits)
				remainder = (remainder * 10 + (d - '0')) % 97;
		}

		if (remainder != 1)
			return (null, "its check digits don't match: check it for a typing mistake");

		return (new NativeText("iban", t, new()
		{
			["country"] = t[..2],
			["bban"] = t[4..],
			["formatted"] = string.Join(" ", Enumerable.Range(0, (t.Length + 3) / 4).Select(i => t.Substring(i * 4, Math.Min(4, t.Length - i * 4))))
		}), null);
	}
}
