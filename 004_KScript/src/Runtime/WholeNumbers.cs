using System;
using System.Globalization;
using System.Numerics;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// Arbitrary-size whole numbers. Within 2^53 a whole stays a double and every
/// operation over it is BIT-FOR-BIT unchanged. Past it, or when an operation on
/// integral operands would give an inexact double, the result is an exact
/// BigInteger. A cap on its size guards memory.
/// </summary>
public static class WholeNumbers
{
	/// <summary>2^53, the double-exactness horizon.</summary>
	public const double SafeLimit = 9007199254740992.0;

	/// <summary>The WORK cap, about 30,000 decimal digits. A loop could otherwise
	/// build a number large enough to exhaust memory. Beyond it the program gets a
	/// clean report.</summary>
	public const int MaxBits = 100_000;

	/// <summary>
	/// The same 2^53 as a BigInteger, so magnitudes compare exactly without a round trip through
	/// double.
	/// </summary>
	private static readonly BigInteger SafeBig = new BigInteger(SafeLimit);

	/// <summary>Whether a value is a whole number of ANY size. A whole double past
	/// 2^53 converts to its own BigInteger exactly.</summary>
	public static bool TryWhole(object value, out BigInteger whole)
	{
		value = Values.Unwrap(value);
		if (value is BigInteger big) { whole = big; return true; }
		// NaN already fails the Floor equality. Infinity equals its own floor, so it is excluded
		// explicitly, since BigInteger cannot hold it.
		if (value is double d && d == Math.Floor(d) && !double.IsInfinity(d)) { whole = new BigInteger(d); return true; }
		whole = default;
		return false;
	}

	/// <summary>Size decides the form: within SafeLimit a whole is a double,
	/// every existing operation over it stays BIT-FOR-BIT the old engine's;
	/// past it a whole is a BigInteger, and everything downstream reads it by
	/// the value, never by a number's range.</summary>
	public static object Settle(BigInteger value)
	{
		// At exactly 2^53 the value still comes back as a double, since every magnitude up to it
		// is exact.
		if (BigInteger.Abs(value) <= SafeBig) return (double)value;
		if (value.GetBitLength() > MaxBits)
			throw new KScriptException($"The whole number has grown past {MaxBits:N0} bits (about 30,000 digits), more than KScript keeps.", "Limit");
		return value;
	}

	/// <summary>
	/// Uses &gt;= because a double result of 2^53 may already be rounded; the exact path then
	/// settles it back to a double if that is its true value.
	/// </summary>
	private static bool Inexact(double result) => Math.Abs(result) >= SafeLimit;

	/// <summary>EXACT whole arithmetic when an operand is an unbounded whole,
	/// or when a result on two plain doubles would pass 2^53. Returns FALSE when
	/// the result is not a whole, or when both operands are plain doubles whose
	/// result stays exact as a double (and for any division of plain doubles),
	/// so the ordinary double operation handles it.</summary>
	public static bool TryExact(string op, object a, object b, out object result)
	{
		result = null;
		a = Values.Unwrap(a);
		b = Values.Unwrap(b);
		if (!(a is double || a is BigInteger) || !(b is double || b is BigInteger)) return false;
		// Plain doubles stay on the double path unless the result passes 2^53;
		// divisions of plain doubles always do.
		if (!(a is BigInteger || b is BigInteger))
		{
			double da = (double)a, db = (double)b;
			// Other operators get 0, which never counts as inexact.
			double rd = op switch { "+" => da + db, "-" => da - db, "*" => da * db, "**" => Math.Pow(da, db), _ => 0 };
			if (op is "%" or "%%" or "~/" or "/" || !Inexact(rd)) return false;
		}
		if (!TryWhole(a, out var x) || !TryWhole(b, out var y)) return false;
		switch (op)
		{
			case "+": result = Settle(x + y); return true;
			case "-": result = Settle(x - y); return true;
			case "*":
				// A product whose size would pass the cap stops BEFORE it is made.
				if (x.GetBitLength() + y.GetBitLength() > MaxBits + 1) Settle(BigInteger.One << (MaxBits + 1));
				result = Settle(x * y); return true;
			case "%":
				// A zero divisor falls back to the double operation.
				if (y.IsZero) return false;
				result = Settle(BigInteger.Remainder(x, y)); return true;
			case "%%":
			case "~/":
			case "/":
				if (y.IsZero) return false;
				// Remainder takes the dividend's sign. For example, -7 %% 2 turns -1 into 1, and
				// -7 ~/ 2 turns -3 into -4.
				var rem = BigInteger.Remainder(x, y);
				// A division that leaves a remainder is not whole, so it goes to the double path.
				if (op == "/") { if (!rem.IsZero) return false; result = Settle(BigInteger.Divide(x, y)); return true; }
				// Both round TOWARD NEGATIVE INFINITY, as the double operations do.
				result = Settle(op == "%%"
					? (!rem.IsZero && rem.Sign != y.Sign ? rem + y : rem)
					: (!rem.IsZero && rem.Sign != y.Sign ? (BigInteger.DivRem(x, y, out _) - 1) : BigInteger.DivRem(x, y, out _)));
				return true;
			case "**":
				// A negative or huge exponent leaves whole arithmetic; a power whose
				// size would pass the cap stops BEFORE it is made.
				if (y.Sign < 0 || y > int.MaxValue) return false;
				if (x.GetBitLength() * (double)y > MaxBits + 1) Settle(BigInteger.One << (MaxBits + 1));
				// The cast cannot overflow, because y was checked against int.MaxValue above.
				result = Settle(BigInteger.Pow(x, (int)y));
				return true;
			default: return false;
		}
	}

	/// <summary>The exact-whole-else-double branch, written once.</summary>
	public static object Apply(string op, object a, object b, string context)
	{
		if (TryExact(op, a, b, out var exact)) return exact;
		double x = Values.ToNumber(a, context), y = Values.ToNumber(b, context);
		return op switch
		{
			"+" => x + y,
			"-" => x - y,
			"*" => x * y,
			"**" => Math.Pow(x, y),
			"%" => x % y,
			"%%" => x % y != 0 && x % y < 0 != y < 0 ? x % y + y : x % y,
			"~/" => Math.Floor(x / y),
			_ => x / y,
		};
	}

	/// <summary>Parse a digit run as an UNBOUNDED whole when it cannot be a
	/// double exactly: 16 or more digits and genuinely past 2^53. Shorter digit
	/// runs can never pass the gate, so the hot path pays only a length test.</summary>
	public static bool TryParseBig(string text, out object value)
	{
		value = null;
		var stripped = text.Replace("_", string.Empty);
		// 2^53 has 16 digits, so a shorter run is always within it. Separators are stripped first,
		// and exactly 2^53 is left to the double parser.
		if (stripped.Length >= 16 && BigInteger.TryParse(stripped, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var big) && BigInteger.Abs(big) > SafeBig) { value = Settle(big); return true; }
		return false;
	}

	public static string Format(BigInteger value) => value.ToString(CultureInfo.InvariantCulture);
}
