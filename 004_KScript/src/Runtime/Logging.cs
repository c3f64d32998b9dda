using System.Globalization;

namespace KScript.Runtime;

/// <summary>
/// Log level names, in order, and their parsing.
/// </summary>
public static class LogLevels
{
	/// <summary>In order, so an index is a level: 0 trace, 1 debug, 2 info, 3 warn, 4 error, 5 fatal, 6 off.</summary>
	public static readonly string[] Names = { "trace", "debug", "info", "warn", "error", "fatal", "off" };

	/// <summary>The level's name (the wire spelling).</summary>
	public static string Name(LogLevel level) => Names[(int)level];

	/// <summary>Reads a level name; anything else is an error.
	/// <paramref name="where"/> says which option the name came from.</summary>
	public static LogLevel Parse(object? value, string where)
	{
		// A null value leaves s null, which matches no name and falls to the error. " WARN " reads
		// as warn.
		string? s = Values.ToStr(value)?.Trim().ToLowerInvariant();
		if (s == "warning") s = "warn"; // a common spelling of warn
		// The position in Names is cast to LogLevel, so Names must stay in the enum's order.
		int index = Array.IndexOf(Names, s);
		return index >= 0 ? (LogLevel)index
			: throw new KScriptException($"{where}: '{Values.ToStr(value)}' isn't a log level. Use trace, debug, info, warn, error, fatal or off.", "Argument");
	}
}

/// <summary>
/// What a log sink gets: a written line, and what it says (the renderings are a
/// sink's choice, not the logger's).
/// </summary>
public sealed class LogEntry
{
	public required DateTimeOffset Time { get; init; }
	public required LogLevel Level { get; init; }
	/// <summary>An optional category, shown in brackets in the text form.</summary>
	public string? Category { get; init; }
	public required string Message { get; init; }
	public Dictionary<string, object?> Fields { get; init; } = new Dictionary<string, object?>();
	/// <summary>The script the entry came from. Null when none is known.</summary>
	public string? Script { get; init; }
	/// <summary>The line in <see cref="Script"/>, null when none is known.</summary>
	public int? Line { get; init; }

	/// <summary>The whole entry as one map: time, level, category, message,
	/// fields, script and line.</summary>
	public Dictionary<string, object?> ToMap() => new Dictionary<string, object?>
	{
		["time"] = Time.ToString("o", CultureInfo.InvariantCulture),
		["level"] = LogLevels.Name(Level),
		["category"] = Category,
		["message"] = Message,
		["fields"] = Fields,
		["script"] = Script,
		["line"] = Line is { } n ? (double)n : null,
	};

	/// <summary>Structured line: one JSON object per entry, with field values
	/// keeping their types, so each line parses back with the ordinary json().</summary>
	public string ToJson()
	{
		Dictionary<string, object?> o = new Dictionary<string, object?>
		{
			["time"] = Time.ToString("o", CultureInfo.InvariantCulture),
			["level"] = LogLevels.Name(Level),
			["message"] = Message,
		};
		// Absent parts are left out rather than written as null.
		if (Category is not null) o["category"] = Category;
		if (Script is not null) o["script"] = Script;
		// The line is written as a double, the same type ToMap uses.
		if (Line is { } n) o["line"] = (double)n;
		// The entry's own keys win a name clash with a field.
		foreach (KeyValuePair<string, object?> kv in Fields)
			o.TryAdd(kv.Key, kv.Value);
		return Values.ToJson(o);
	}

	/// <summary>One human line: time, level, optional category, message, then
	/// " key=value" for each field (string values unquoted unless they are empty
	/// or hold whitespace).</summary>
	public string ToText(string? timeFormat = "o")
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		// A null or empty format drops the time entirely.
		if (!string.IsNullOrEmpty(timeFormat))
			sb.Append(Time.ToString(timeFormat, CultureInfo.InvariantCulture)).Append(' ');
		// Five is the longest name, so "INFO " and "OFF  " line up with "ERROR".
		sb.Append(LogLevels.Name(Level).ToUpperInvariant().PadRight(5)).Append(' ');
		if (Category is not null) sb.Append('[').Append(Category).Append("] ");
		sb.Append(Message);
		foreach (KeyValuePair<string, object?> kv in Fields)
		{
			// Strings are written raw. Every other value is written as its JSON.
			string text = Values.Unwrap(kv.Value) is string s ? s : Values.ToJson(kv.Value);
			// An empty or whitespace-holding value is JSON-quoted, so each pair stays one token: a
			// value of two words is written as note="two words", and an empty one as note="".
			sb.Append(' ').Append(kv.Key).Append('=').Append(text.Length != 0 && !text.Any(char.IsWhiteSpace) ? text : Values.ToJson(text));
		}
		return sb.ToString();
	}
}
