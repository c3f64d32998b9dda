using System.Text;
using System.Text.Json;

namespace KScript.Runtime;

/// <summary>
/// Presentation for a value that is already on its way out: it changes no semantics.
/// <see cref="Pretty"/> writes a value one entry per line, with arrays of plain
/// values inline where they fit.
/// The colour works on TEXT, which is the right seam: strings, numbers, keywords
/// and keys are all recognisable there, and object keys are the one place colour
/// helps rather than hurts.
/// </summary>
public static class JsonText
{
	private const string KeyStyle = "1;34";     // bright blue
	private const string StringStyle = "32";    // green
	private const string NumberStyle = "36";    // cyan
	private const string BoolStyle = "33";      // yellow
	private const string NullStyle = "90";      // grey

	/// <summary>
	/// An array of plain values reads better on one line; one holding objects or
	/// arrays does not.
	/// </summary>
	public static bool IsStructured(object? value) => value switch
	{
		Dictionary<string, object?> => true,
		List<object?> items => items.Any(item => item is Dictionary<string, object?> or List<object?>),
		_ => false,
	};

	/// <summary>
	/// Whether the text is a JSON object or array; whitespace around it is ignored.
	/// </summary>
	public static bool IsValid(string? text)
	{
		// && binds tighter than ||: reject when empty, or when the first character is neither '{'
		// nor '['.
		text = text?.Trim();
		// Objects and arrays only, and parsed: STRICT json.
		if (string.IsNullOrEmpty(text) || text[0] != '{' && text[0] != '[') return false;
		// JsonDocument holds pooled memory, hence the using, even though only success matters.
		try { using JsonDocument _ = JsonDocument.Parse(text); return true; }
		catch (JsonException) { return false; }
	}

	public static string Pretty(object? value)
	{
		StringBuilder sb = new StringBuilder();
		Write(sb, value, "", 0);
		return sb.ToString();
	}

	/// <summary>
	/// Writes one value at the given indent. A value nested too deeply (or one that
	/// contains itself) is an error rather than a stack overflow.
	/// </summary>
	private static void Write(StringBuilder sb, object? value, string indent, int depth)
	{
		// A value that holds itself recurses forever, so depth is capped at 200 levels of maps and
		// structured arrays.
		if (depth > 200)
			throw new KScriptException("The value is nested too deeply (or contains itself) to turn into JSON.", "Error");
		switch (value)
		{
			case Dictionary<string, object?> { Count: 0 }:
				sb.Append("{}");
				break;
			case Dictionary<string, object?> map:
				string inner = indent + "  ";
				// A record's unlisted fields are left out.
				HashSet<string>? unlisted = (map as Record)?.Type.Unlisted;
				List<KeyValuePair<string, object?>> entries = unlisted is null
					? map.ToList() : map.Where(kv => !unlisted.Contains(kv.Key)).ToList();
				// A record whose fields are all unlisted prints as {}, the same as an empty map.
				if (entries.Count == 0) { sb.Append("{}"); break; }
				sb.Append("{\n");
				int j = 0;
				foreach (KeyValuePair<string, object?> kv in entries)
				{
					// Keys go through ToJson so quotes and control characters are escaped.
					sb.Append(inner).Append(Values.ToJson(kv.Key)).Append(": ");
					Write(sb, kv.Value, inner, depth + 1);
					sb.Append(++j < entries.Count ? ",\n" : "\n");
				}
				sb.Append(indent).Append('}');
				break;
			case List<object?> { Count: 0 }:
				sb.Append("[]");
				break;
			case List<object?> items when !IsStructured(items):
				// Inline when it fits: an array of plain values reads best on one line.
				string flat = "[" + string.Join(", ", items.Select(item => Values.ToJson(item))) + "]";
				// The indent counts toward the width. At an indent of 4, a 68-character array
				// stays inline, and a 69-character one wraps.
				if (flat.Length + indent.Length <= InlineWidth) { sb.Append(flat); break; }
				// Too wide: one plain value per line.
				string lineIndent = indent + "  ";
				sb.Append("[\n");
				for (int i = 0; i < items.Count; i++)
				{
					sb.Append(lineIndent).Append(Values.ToJson(items[i]));
					sb.Append(i + 1 < items.Count ? ",\n" : "\n");
				}
				sb.Append(indent).Append(']');
				break;
			// Only here, and for maps, does writing recurse. Plain arrays are written item by item
			// with ToJson and add no depth.
			case List<object?> structured:
				string itemIndent = indent + "  ";
				sb.Append("[\n");
				for (int i = 0; i < structured.Count; i++)
				{
					sb.Append(itemIndent);
					Write(sb, structured[i], itemIndent, depth + 1);
					sb.Append(i + 1 < structured.Count ? ",\n" : "\n");
				}
				sb.Append(indent).Append(']');
				break;
			default:
				sb.Append(Values.ToJson(value)); // strings, numbers, bools, null, records: one writer
				break;
		}
	}

	/// <summary>Colours JSON TEXT for a terminal. Walks the text instead of
	/// re-serialising it, so whatever shape the producer chose is preserved.</summary>
	public static string Colourize(string json)
	{
		if (string.IsNullOrEmpty(json))
			return json;
		// The extra capacity is room for escape sequences, which roughly double a coloured token.
		StringBuilder sb = new StringBuilder(json.Length * 2);
		int i = 0;
		while (i < json.Length)
		{
			char c = json[i];
			if (c == '"')
			{
				// Strings are consumed whole, so digits, true or null inside a string are never
				// coloured separately.
				int end = StringEnd(json, i);
				string token = json.Substring(i, end - i);
				// A string followed by a colon is a key. Every other string is a value.
				Append(sb, token, IsKey(json, end) ? KeyStyle : StringStyle);
				i = end;
				continue;
			}
			// This scan is loose: any run of digits, '.', 'e', 'E', '+' and '-' counts as one
			// number.
			if (c == '-' || char.IsDigit(c))
			{
				int end = i + 1;
				while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '.'
					|| json[end] == 'e' || json[end] == 'E' || json[end] == '+' || json[end] == '-'))
					end++;
				Append(sb, json.Substring(i, end - i), NumberStyle);
				i = end;
				continue;
			}
			if (Word(json, i, "true") || Word(json, i, "false"))
			{
				// Word has already confirmed true or false at i, so the first letter gives the
				// length.
				int length = json[i] == 't' ? 4 : 5;
				Append(sb, json.Substring(i, length), BoolStyle);
				i += length;
				continue;
			}
			if (Word(json, i, "null"))
			{
				Append(sb, "null", NullStyle);
				i += 4;
				continue;
			}
			// Punctuation and whitespace pass through unchanged, keeping the producer's layout.
			sb.Append(c);
			i++;
		}
		return sb.ToString();
	}

	/// <summary>
	/// ESC [ style m starts the colour. ESC [ 0 m resets it so nothing bleeds into the next token.
	/// </summary>
	private static void Append(StringBuilder sb, string text, string style) =>
		sb.Append("\x1b[").Append(style).Append('m').Append(text).Append("\x1b[0m");

	/// <summary>
	/// Returns the index just past the closing quote of the string token that starts
	/// at <paramref name="start"/> (an unterminated string ends at the end of the
	/// text).
	/// </summary>
	private static int StringEnd(string json, int start)
	{
		int i = start + 1;
		while (i < json.Length)
		{
			// A backslash skips the escaped character, so \" does not close the string. i may then
			// pass the end, which leaves the loop.
			if (json[i] == '\\') { i += 2; continue; }
			if (json[i] == '"') return i + 1;
			i++;
		}
		return json.Length;
	}

	/// <summary>Whether the string token ending at <paramref name="after"/> is an
	/// object key: the next non-space character is a colon.</summary>
	private static bool IsKey(string json, int after)
	{
		int i = after;
		while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
		return i < json.Length && json[i] == ':';
	}

	/// <summary>The widest an inline array may be, counted in characters with its
	/// indent.</summary>
	private const int InlineWidth = 72;

	private static bool Word(string json, int i, string word)
	{
		if (string.CompareOrdinal(json, i, word, 0, word.Length) != 0)
			return false;
		// Not the tail end of an identifier (or a longer JSON token).
		if (i + word.Length < json.Length && char.IsLetterOrDigit(json[i + word.Length]))
			return false;
		// The check is made on both sides, so the "null" inside "nullable" is left alone.
		return i == 0 || !char.IsLetterOrDigit(json[i - 1]);
	}
}
