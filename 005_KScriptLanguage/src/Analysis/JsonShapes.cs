/*
 * Infers a type shape from JSON text. Objects become maps with one field per property, and arrays
 * become lists whose element shape merges their first 50 items. Scalars become string, number,
 * bool or null. Blank, oversized or unparseable text gives null.
 */
using System.Text.Json;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

internal static class JsonShapes
{
    /// <summary>
    /// Text longer than 2 MiB is rejected, and at depth 8 maps and lists are left without fields or
    /// element.
    /// </summary>
    private const int MaxLength = 2 * 1024 * 1024, MaxDepth = 8, SampleItems = 50;

    public static TypeShape? FromText(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxLength) return null;
        // Trailing commas and comments are accepted, and a parse failure yields null instead of an
        // exception.
        try { using var document = JsonDocument.Parse(json, new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); return From(document.RootElement, 0); }
        catch (JsonException) { return null; }
    }

    private static TypeShape From(JsonElement element, int depth)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var map = new TypeShape("map");
                if (depth < MaxDepth)
                    foreach (var p in element.EnumerateObject())
                        map.Fields.TryAdd(p.Name, new FieldInfo(p.Name, From(p.Value, depth + 1), null, "From the JSON file.", null, false));
                return map;
            case JsonValueKind.Array:
                var list = new TypeShape("list");
                if (depth >= MaxDepth) return list;
                TypeShape? item = null;
                foreach (var e in element.EnumerateArray().Take(SampleItems))
                    item = item is null ? From(e, depth + 1) : Merge(item, From(e, depth + 1));
                if (item is not null) list.Element = item;
                return list;
            case JsonValueKind.String:
                return new("string");
            case JsonValueKind.Number:
                return new("number");
            case JsonValueKind.True or JsonValueKind.False:
                return new("bool");
            default:
                return new("null");
        }
    }

    private static TypeShape Merge(TypeShape a, TypeShape b)
    {
        // Null merges into anything, and differing kinds collapse to Unknown. Map fields are
        // unioned into a, with a winning on conflicts, so [{"x":1},{"y":"a"}] gives a map with x
        // and y.
        if (a.Type == "null") return b;
        if (b.Type == "null") return a;
        if (a.Type != b.Type) return TypeShape.Unknown;
        if (a.Type == "map")
            foreach (var field in b.Fields) a.Fields.TryAdd(field.Key, field.Value);
        return a;
    }
}
