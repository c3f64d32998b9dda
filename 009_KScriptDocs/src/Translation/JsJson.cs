using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace KScript.Docs.Translation;
/// <summary>
/// Minimal JSON writing and reading over <see cref="JsonNode"/> trees with a fixed output layout.
/// </summary>
internal static class JsJson
{
    /// <summary>
    /// Writes a JSON string literal: quotes, backslashes and the <c>\b \f \n \r \t</c> characters
    /// get their short escapes, other control characters and unpaired surrogates are emitted as
    /// <c>\uXXXX</c>, everything else is written as is.
    /// </summary>
    public static string Quote(string s)
    {
        // Capacity covers the text plus its two quotes; escapes grow the builder past that.
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    { sb.Append(c).Append(s[++i]); }
                    else if (char.IsSurrogate(c)) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Serializes a node: arrays and objects put one entry per line, indented by
    /// <c>indent</c> spaces per level; an <c>indent</c> of 0 writes everything on one line.
    /// </summary>
    public static string Write(JsonNode? node, int indent = 0)
    {
        var sb = new StringBuilder();
        Write(sb, node, indent, 0);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, JsonNode? node, int indent, int depth)
    {
        switch (node)
        {
            case null:
                sb.Append("null");
                return;
            case JsonObject obj:
            {
                // Empty containers stay on one line even when indenting.
                if (obj.Count == 0) { sb.Append("{}"); return; }
                sb.Append('{');
                bool first = true;
                foreach (var (key, child) in obj)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indent, depth + 1);
                    // The space after the colon appears only in indented output.
                    sb.Append(Quote(key)).Append(indent > 0 ? ": " : ":");
                    Write(sb, child, indent, depth + 1);
                }
                // The closing bracket goes on its own line at the parent's depth.
                NewLine(sb, indent, depth);
                sb.Append('}');
                return;
            }
            case JsonArray arr:
            {
                if (arr.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < arr.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    NewLine(sb, indent, depth + 1);
                    Write(sb, arr[i], indent, depth + 1);
                }
                NewLine(sb, indent, depth);
                sb.Append(']');
                return;
            }
            case JsonValue value:
            {
                // Values built by Parse hold a JsonElement, which is read back here.
                var element = value.GetValue<JsonElement>();
                switch (element.ValueKind)
                {
                    case JsonValueKind.String: sb.Append(Quote(element.GetString()!)); return;
                    case JsonValueKind.Number: sb.Append(Number(element)); return;
                    case JsonValueKind.True: sb.Append("true"); return;
                    case JsonValueKind.False: sb.Append("false"); return;
                    // Null and any other value kind write as null.
                    default: sb.Append("null"); return;
                }
            }
        }
    }
    // Integers that a double holds exactly print bare; everything else round-trips as a double.
    private static string Number(JsonElement e)
    {
        // 9007199254740992 is 2^53. Below it an integer prints bare, e.g. 42 as "42". At 2^53 and
        // above it goes through the double path, e.g. 9007199254740992 as "9.007199254740992E+15".
        // Non-integers use that path too, e.g. 1.0 as "1".
        if (e.TryGetInt64(out long l) && Math.Abs(l) < 9007199254740992L)
            return l.ToString(CultureInfo.InvariantCulture);
        return e.GetDouble().ToString("R", CultureInfo.InvariantCulture);
    }

    private static void NewLine(StringBuilder sb, int indent, int depth)
    {
        if (indent == 0) return;
        // Spaces are indent times depth, e.g. indent 2 at depth 3 gives 6.
        sb.Append('\n').Append(' ', indent * depth);
    }

    /// <summary>Parses JSON text into a detached node tree.</summary>
    public static JsonNode? Parse(string json)
    {
        // The document is disposed on return, so From must copy every leaf out of it.
        using var doc = JsonDocument.Parse(json);
        return From(doc.RootElement);
    }

    private static JsonNode? From(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new JsonObject();
                // A repeated property name overwrites the earlier one, so the last wins.
                foreach (var p in e.EnumerateObject()) obj[p.Name] = From(p.Value);
                return obj;
            case JsonValueKind.Array:
                return new JsonArray(e.EnumerateArray().Select(From).ToArray());
            case JsonValueKind.Null:
                // JSON null becomes a null node, which Write prints as null again.
                return null;
            default:
                // Clone lets the value outlive the disposed document.
                return JsonValue.Create(e.Clone());
        }
    }
}
