using System.Globalization;
using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;


public sealed class HexType : NativeType
{
	// Hexadecimal digits, 0-9 and a-f. Stored lowercased and without any 0x, so two spellings of the same
	// value are the same value.
	//
	// A bytes option fixes how many bytes it must hold, two digits a byte, which is how the length of a hash,
	// an address or a colour is checked rather than assumed.

	public override string Name => "hex";

	public override string Description => "Hexadecimal digits, such as a hash: a3f9c0. Lowercased; 0x is dropped.";
	public override string Example => "a3f9c0";

	public override RawText RawText => RawText.Word;

	public override IReadOnlyList<string> Options => ["bytes"];

	public override IReadOnlyList<string> Completions => [];

	public override Equality Equality => Equality.ByText;
	public override Ordering Ordering => Ordering.ByText;
	public override Iteration Iteration => Iteration.None;

	protected override void DeclareOperators(NativeOperators o) { }

	protected override void DeclareListMembers(NativeListMembers l) { }

	protected override void DeclareMembers(NativeMembers m)
	{
		// The number of bytes it holds: half its digits, rounded up.
		m.Field("bytes", "number", "How many bytes it holds: half its number of digits.",
			(t, _) => Math.Ceiling(((NativeText)t).Text.Length / 2.0), example: "<let name=\"x\" type=\"hex\" value=\"'0xFF80'\" />\n<echo>{ $x.bytes }</echo>");
		// Its value as a whole number: 0xFF80 comes out as 65408.
		m.Method("to_number", "", "Its value as a number: 'ff' gives 255.", "number", (t, _) =>
		{
			string text = ((NativeText)t).Text;

			// More than 13 digits is more than a number can hold exactly.
			if (text.Length > 13)
				throw new KScriptException((Wording)"A hex value with more than 13 digits is too big to be a number.", "Value");

			// The stored text has no 0x and only hex digits, which HexNumber needs. Thirteen
			// digits are at most 2^52 - 1, which fits a long and becomes a double exactly.
			// Fourteen could reach 2^56 - 1.
			return (double)long.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}, example: "<let name=\"x\" type=\"hex\" value=\"'0xFF80'\" />\n<echo>{ $x->to_number() }</echo>");
	}

	public override (object? Value, string? Problem) Parse(string s)
	{
		s = s.Trim();

		// 0x is dropped before the empty check, so 0x on its own is reported as empty.
		if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			s = s[2..];

		if (s.Length == 0) return (null, "it is empty");

		char bad = s.FirstOrDefault(c => !Uri.IsHexDigit(c));

		if (bad != default) return (null, $"'{bad}' isn't a hex digit (0-9, a-f)");

		// Lowercased so that FF and ff compare equal by text.
		return (new NativeText("hex", s.ToLowerInvariant()), null);
	}

	public override IEnumerable<string> OptionProblems(object value, IReadOnlyDictionary<string, object> options)
	{
		// A bytes option fixes the exact length: two digits a byte.
		if (value is NativeText t && options.TryGetValue("bytes", out var n))
		{
			// Parse allows an odd number of digits, so abc holds 2 bytes by the bytes field but
			// matches no bytes option.
			int expected = Values.ToInt(n, "bytes");
			if (t.Text.Length != expected * 2) yield return $"must be {expected} bytes ({expected * 2} hex digits), but it has {t.Text.Length} digits";
		}
	}

	public override IReadOnlyList<string> StringMethods { get; } = NativeTypes.Searchable.Concat(["upper"]).ToArray();
}
