/*
 * Edits kscript.json text by splicing its UTF-8 bytes around spans that Utf8JsonReader locates, so
 * comments and formatting elsewhere stay as written. SetProperty descends nested objects along a
 * path and either replaces the found value or inserts a property after the opening brace.
 * RemoveProperty cuts one top-level property with its separating comma.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using KScript.Projects;

namespace KScript.Cli;

static class JsonConfigEdit
{
	/// <summary>
	/// SetProperty inserts value as raw JSON text, so a string value must be quoted like this
	/// first.
	/// </summary>
	internal static string Quote(string value) => "\"" + JsonEncodedText.Encode(value, null) + "\"";

	internal static string SetProperty(string json, string[] path, string value, Func<Exception>? expectedObject = null)
	{
		var utf8 = Encoding.UTF8.GetBytes(json);
		var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
		reader.Read(); // the opening '{' — the whole file is assumed to be one object
		for(var i = 0; i < path.Length; i++)
		{
			if(reader.TokenType != JsonTokenType.StartObject) throw expectedObject?.Invoke() ?? new ProjectConfigException("Expected an object in kscript.json.");
			var objEnd = (int)reader.BytesConsumed; // one past the '{'
			reader.Read();
			var closedEmpty = reader.TokenType == JsonTokenType.EndObject;
			// Skipping a property takes three steps: Read to its value, Skip past any nested
			// object or array, Read to the next name or closing brace.
			while(reader.TokenType == JsonTokenType.PropertyName && !reader.ValueTextEquals(path[i]))
			{
				reader.Read();
				reader.Skip();
				reader.Read();
			}
			if(reader.TokenType == JsonTokenType.EndObject)
			{
				// Missing deeper segments become nested literals: with path a, b, c and "a"
				// absent, value 1 becomes { "b": { "c": 1 } }.
				for(var j = path.Length - 1; j > i; j--) value = "{ " + Quote(path[j]) + ": " + value + " }";
				var newline = json.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
				// Indentation assumes two spaces per level; an empty object also gets a newline
				// before its brace, a non-empty one a comma since its old first property now
				// follows.
				var added = newline + new string(' ', (i + 1) * 2) + Quote(path[i]) + ": " + value + (closedEmpty ? newline + new string(' ', i * 2) : ",");
				return Encoding.UTF8.GetString(utf8, 0, objEnd) + added + Encoding.UTF8.GetString(utf8, objEnd, utf8.Length - objEnd);
			}
			reader.Read();
			if(i + 1 >= path.Length)
			{
				var start = (int)reader.TokenStartIndex;
				reader.Skip();
				var end = (int)reader.BytesConsumed;
				return Encoding.UTF8.GetString(utf8, 0, start) + value + Encoding.UTF8.GetString(utf8, end, utf8.Length - end);
			}
		}
		// Reached only for an empty path; every other pass returns or descends.
		throw new InvalidOperationException();
	}

	internal static string RemoveProperty(string json, string name)
	{
		var utf8 = Encoding.UTF8.GetBytes(json);
		var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
		reader.Read(); // the opening '{' — the whole file is assumed to be one object
		if(reader.TokenType != JsonTokenType.StartObject) return json;
		var objEnd = (int)reader.BytesConsumed;
		reader.Read();
		while(reader.TokenType == JsonTokenType.PropertyName)
		{
			var match = reader.ValueTextEquals(name);
			var nameStart = (int)reader.TokenStartIndex;
			reader.Read();
			reader.Skip();
			var end = (int)reader.BytesConsumed;
			if(match)
			{
				var rem = end;
				while(rem < utf8.Length && (utf8[rem] == (byte)' ' || utf8[rem] == (byte)'\t')) rem++;
				var consumedComma = false;
				if(rem < utf8.Length && utf8[rem] == (byte)',') end = rem + 1;
				else
				{
					// Last property: also eat the preceding comma, if any.
					var b = nameStart - 1;
					while(b > objEnd && char.IsWhiteSpace((char)utf8[b])) b--;
					// The search stops at objEnd, the previous value's end or the brace, so a
					// comma here separates the two properties.
					if(utf8[b] == (byte)',')
					{
						nameStart = b;
						consumedComma = true;
					}
				}
				if(!consumedComma) while(end < utf8.Length && (utf8[end] == (byte)' ' || utf8[end] == (byte)'\t')) end++;
				// If the property had its own line, take that line too.
				var start = nameStart;
				while(start > 0 && (utf8[start - 1] == (byte)' ' || utf8[start - 1] == (byte)'\t')) start--;
				var stop = end;
				while(stop < utf8.Length && (utf8[stop] == (byte)' ' || utf8[stop] == (byte)'\t')) stop++;
				// When only spaces and tabs lie between the span and line breaks on both sides,
				// the whole line goes, CRLF counting as one break.
				if((start == 0 || utf8[start - 1] == (byte)'\n') && stop < utf8.Length && (utf8[stop] == (byte)'\n' || utf8[stop] == (byte)'\r'))
				{
					nameStart = start;
					end = stop + (utf8[stop] == (byte)'\r' && stop + 1 < utf8.Length && utf8[stop + 1] == (byte)'\n' ? 2 : 1);
				}
				return Encoding.UTF8.GetString(utf8, 0, nameStart) + Encoding.UTF8.GetString(utf8, end, utf8.Length - end);
			}
			objEnd = end;
			reader.Read();
		}
		return json;
	}
}
