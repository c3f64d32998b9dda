/*
 * Defines the script type "base64", whose values are NativeText objects holding trimmed base64
 * text in either the standard or the URL-safe alphabet. Parse checks the characters and
 * test-decodes the text, then stores the text unchanged. Bytes is the single decoder: equality,
 * decode, the bytes field and TryDecodeBytes all go through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Runtime
{
	/// <summary>
	/// Base64 text (standard or URL-safe) as a native type.
	/// </summary>
	public sealed class Base64Type : NativeType
	{
		public override string Name => "base64";
		public override string Description => "Base64 text (standard or URL-safe). ->decode() gives the text it holds.";
		public override string Example => "aGVsbG8="; // "hello"
		public override RawText RawText => RawText.Word;
		public override string JsonFormat => "byte";
		public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
		public override IReadOnlyList<string> Completions => Array.Empty<string>();

		/// <summary>
		/// Values are equal when their decoded bytes match, so "aGVsbG8" and "aGVsbG8=" compare
		/// equal even though their text differs.
		/// </summary>
		public override Equality Equality => Equality.By((a, b) => Bytes(((NativeText)a).Text).AsSpan().SequenceEqual(Bytes(((NativeText)b).Text)));
		public override Ordering Ordering => Ordering.None;
		public override Iteration Iteration => Iteration.None;

		protected override void DeclareOperators(NativeOperators o) { }
		protected override void DeclareListMembers(NativeListMembers l) { }

		protected override void DeclareMembers(NativeMembers m)
		{
			m.Method("decode", "", "The text it holds (read as UTF-8).", "string", (t, c) => System.Text.Encoding.UTF8.GetString(Bytes(((NativeText)t).Text)),
				"<let name=\"x\" type=\"base64\" value=\"'aGVsbG8gd29ybGQ='\" />\n"
				+ "<echo>{ $x->decode() }</echo>");
			// Returned as a double, the type this runtime uses for "number".
			m.Field("bytes", "number", "How many bytes it holds.", (t, _) => (double)Bytes(((NativeText)t).Text).Length,
				"<let name=\"x\" type=\"base64\" value=\"'aGVsbG8gd29ybGQ='\" />\n"
				+ "<echo>{ $x.bytes }</echo>");
		}

		public override (object? Value, string? Problem) Parse(string s)
		{
			s = s.Trim();
			if (s.Length == 0) return (null, "it is empty");
			// IsAsciiLetterOrDigit admits only ASCII letters, so non-ASCII letters are rejected
			// here.
			if (s.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '-' or '_' or '=')))
				return (null, "it can only use letters, digits, + / - _ and =");
			// The text is decoded only to validate it. A malformed length such as "aGVsb" is
			// padded to "aGVsb===", which throws FormatException and is reported as a problem.
			try { Bytes(s); }
			catch (FormatException) { return (null, "it isn't complete base64 (check its length and = padding)"); }
			return (new NativeText("base64", s, null, null), null);
		}

		/// <summary>Encodes raw bytes as a base64 value - handy when bridging .NET into scripts.</summary>
		public static NativeText EncodeBytes(byte[] bytes) =>
			new NativeText("base64", Convert.ToBase64String(bytes), null, null);

		/// <summary>Recovers the raw bytes of a base64 value, or null if it isn't one.</summary>
		public static bool TryDecodeBytes(object value, out byte[] bytes)
		{
			if (Values.Unwrap(value) is NativeText { TypeName: "base64" } text)
				{ bytes = Bytes(text.Text); return true; }
			// On failure the out array is null.
			bytes = null;
			return false;
		}

		internal static byte[] Bytes(string s)
		{
			// Turns URL-safe '-' and '_' back into '+' and '/' so Convert accepts them.
			string base64 = s.Trim().Replace('-', '+').Replace('_', '/');
			// Pads to a multiple of four: a length of 7 gets (4 - 7 % 4) % 4 = 1 '=', and a length
			// of 8 gets none.
			base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
			return Convert.FromBase64String(base64);
		}
	}
}
