using System.Text.Json;
using System.Text.RegularExpressions;
using KScript.Runtime;
using Values = KScript.Runtime.Values;

namespace KScript.AI;

/// <summary>
/// Turns the KScript values the script wrote into the JSON Schema the model works to: the fields of
/// a <c>keep=</c>, the answer of <c>about=</c>, and a declared tool's arguments.
/// </summary>
internal static class Schemas
{
    /// <summary>
    /// Matches a numeric field with bounds, such as 'int 1-5', 'number 0.5 to 2' or 'int -3..3', in
    /// any letter case.
    /// </summary>
    private static readonly Regex Range =
        new(@"^(int|integer|number|float)\s+(-?\d+(?:\.\d+)?)\s*(?:-|to|\.\.)\s*(-?\d+(?:\.\d+)?)$",
            RegexOptions.IgnoreCase);

    /// <summary>The JSON Schema a script value means, as fields the model can write.</summary>
    public static Dictionary<string, JsonElement> FromValue(object? value, string where)
    {
        // The top level must be a map, since the schema it yields is an object whose properties
        // are the fields.
        if (value is not Dictionary<string, object?> spec)
            throw new KScriptException(
                $"{where} needs a map of fields, such as {{ category: 'bug|feature', urgency: 'int 1-5' }}, but got {Values.Describe(value)}.",
                "Argument", null);
        // Serialised then read back, so each top-level key holds its own JsonElement.
        return JsonSerializer.Deserialize(ToJson(Field(spec, where)), AiJsonContext.Default.DictionaryStringJsonElement)!;
    }

    /// <summary>Serialises a value built from script values into the JSON the API takes.</summary>
    private static JsonElement ToJson(Dictionary<string, object?> o) =>
        JsonSerializer.SerializeToElement(o, AiJsonContext.Default.DictionaryStringObject);

    /// <summary>One field of a schema, from what the script wrote at it.</summary>
    private static Dictionary<string, object?> Field(object? spec, string where) => spec switch
    {
        Dictionary<string, object?> fields => new Dictionary<string, object?>
        {
            ["type"] = "object",
            ["properties"] = fields.ToDictionary(kv => kv.Key, kv => (object?)Field(kv.Value, where)),
            ["required"] = fields.Keys.ToList(),
            ["additionalProperties"] = false
        },
        // A list is how a schema says "an array" and what it holds: the items the script describes
        // once, such as ['string'] or [{ name: 'string', value: 'number' }].
        List<object?> { Count: 1 } items => new Dictionary<string, object?>
        {
            ["type"] = "array",
            ["items"] = Field(items[0], where)
        },
        List<object?> => throw new KScriptException(
            $"A list in {where} describes its items with one value, such as ['string'] or [{{ name: 'string' }}].",
            "Argument", null),
        string text => Text(text),
        _ => throw new KScriptException(
            $"{where} can't use {Values.Describe(spec)} as a field. Use text such as 'string', 'int 1-5' or 'yes|no', a map, or a list.",
            "Argument", null)
    };

    /// <summary>A field given as words, the way the rest of KScript writes a shape, plus 'int 1-5'.</summary>
    private static Dictionary<string, object?> Text(string text)
    {
        var t = text.Trim();
        // Ranges are tried before the plain words. The bounds reach the model only as a
        // description: 'int 1-5' gives { type: integer, description: "From 1 to 5." }.
        var range = Range.Match(t);
        if (range.Success)
            return new Dictionary<string, object?>
            {
                ["type"] = range.Groups[1].Value.StartsWith("int", StringComparison.OrdinalIgnoreCase) ? "integer" : "number",
                ["description"] = $"From {range.Groups[2].Value} to {range.Groups[3].Value}."
            };
        // Lower-cased only for matching. Enum options and descriptions keep the script's case.
        switch (t.ToLowerInvariant())
        {
            case "string" or "text": return Of("string");
            case "number" or "float": return Of("number");
            case "int" or "integer": return Of("integer");
            case "bool" or "boolean": return Of("boolean");
            case "date": return new Dictionary<string, object?> { ["type"] = "string", ["description"] = "A date, as YYYY-MM-DD." };
            default:
                if (t.Contains('|'))
                {
                    // Blank and repeated options are dropped: 'bug| feature||bug' gives ["bug",
                    // "feature"].
                    var options = t.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
                    return new Dictionary<string, object?> { ["type"] = "string", ["enum"] = options };
                }
                // Anything else is words for the field, given as a string.
                return new Dictionary<string, object?> { ["type"] = "string", ["description"] = t };
        }
    }

    private static Dictionary<string, object?> Of(string type) =>
        new() { ["type"] = type };

    /// <summary>One of the <c>tools=</c> a script declares, from the argument it names.</summary>
    public static AiTool Tool(object? value, string where)
    {
        if (value is not UserFunction fn)
            throw new KScriptException(
                $"{where}: tools are <fn> functions, such as tools=\"lookup_order\" or tools: [@lookup_order], but got {Values.Describe(value)}.",
                "Argument", null);

        var properties = new Dictionary<string, JsonElement>();
        // One map is shared by every parameter, so definitions sit in a single $defs referred to
        // as #/$defs/. It is left out when empty.
        var definitions = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var p in fn.Parameters)
        {
            // An untyped parameter counts as "any". A null schema becomes {}, which accepts any
            // value.
            var schema = Shapes.SchemaFor(p.Type ?? "any", fn, definitions, "#/$defs/")
                ?? new Dictionary<string, object?>();
            properties[p.Name] = ToJson(schema);
        }
        // Only parameters without a default are required. With no description, the model sees the
        // name and parameter list.
        return new AiTool
        {
            Name = fn.Name,
            Description = string.IsNullOrWhiteSpace(fn.Description)
                ? $"The KScript function {fn.Name}({string.Join(", ", fn.Parameters.Select(p => p.Name))})."
                : fn.Description!,
            Properties = properties,
            Required = fn.Parameters.Where(p => p.Default is null).Select(p => p.Name).ToList(),
            Defs = definitions.Count == 0 ? null : ToJson(definitions),
            Function = fn
        };
    }
}
