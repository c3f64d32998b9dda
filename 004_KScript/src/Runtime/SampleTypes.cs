namespace KScript.Runtime;

using System.Text;
using KScript.Syntax;
using W = KScript.Syntax.Wording;

/// Building a record type from a parsed sample: every key of the sample becomes a field, and nested
/// objects become nested types.
internal static class SampleTypes {
    /// The fields of a type from a parsed sample, added to the type. The sample is a map, or a non-empty
    /// list of maps whose entries are merged. A field which is missing from some entries, or null in any,
    /// is optional.
    public static void Fill(RecordType type, object? data, string? file, ElementRun run) {
        // An empty list, or one holding anything but maps, falls to null and raises the error
        // below.
        var map = data switch {
            Dictionary<string, object?> m => m,
            List<object?> list when list.Count > 0 && list.All(i => i is Dictionary<string, object?>)
                => MergeMaps(list.Cast<Dictionary<string, object?>>().ToList()),
            _ => null,
        };
        if (map == null)
            throw run.Error($"The sample file '{file}' must hold a JSON object, or a list of objects.", "path", "Syntax");
        // A single map sample has no rows to compare, so there only a null value makes a field
        // optional.
        var rows = data is List<object?> l ? l.Cast<Dictionary<string, object?>>().ToList() : [];
        var partial = rows.Count > 0 ? KeysNotInAll(rows) : new HashSet<string>();
        foreach (var field in FieldsOf(map, partial, type.Name, type, 0)) type.SetField(field);
    }

    /// One field per key of a map. A key with no letters in it has nothing to become a name from, so it is
    /// skipped.
    static IEnumerable<FieldDefinition> FieldsOf(Dictionary<string, object?> map, HashSet<string> partial, string owner, RecordType parent, int depth) {
        foreach (var entry in map) {
            var name = FieldName(entry.Key);
            if (name == null) continue;
            // Nested types are named by their path from the record, for example "Repo.owner".
            var type = TypeOf(entry.Value, owner + "." + name, parent, depth);
            var optional = partial.Contains(entry.Key) || entry.Value == null;
            // The original key is passed as the third value only when the field name had to
            // change.
            yield return new(name, type, name == entry.Key ? null : entry.Key, [entry.Key], null, null, null,
                "From the sample file.", optional);
        }
    }

    static string? FieldName(string key) {
        var sb = new StringBuilder();
        foreach (var c in key) sb.Append(Lexer.IsIdentChar(c) ? c : '_');
        var name = sb.ToString();
        // Keys without a letter are skipped. A name whose first character can't start an
        // identifier gets a leading "_".
        if (!name.Any(char.IsLetter)) return null;
        return Lexer.IsIdentStart(name[0]) ? name : "_" + name;
    }

    /// <summary>
    /// Only double maps to number. Any other numeric type, and null, fall through to any.
    /// </summary>
    static TypeRef TypeOf(object? value, string name, RecordType parent, int depth) {
        switch (value) {
            case string: return TypeRef.Parse("string");
            case double: return TypeRef.Parse("number");
            case bool: return TypeRef.Parse("bool");
            case Dictionary<string, object?> map:
                // Past depth 8, objects become plain maps, which bounds the recursion on deeply
                // nested samples.
                return depth < 8
                    ? TypeRef.Of(Nested(name, map, [], parent, depth), 0, false)
                    : TypeRef.Parse("map");
            case List<object?> list:
                var items = list.Where(i => i != null).ToList();
                // Nulls are ignored, so an empty or all-null list gives any[].
                if (items.Count == 0) return TypeRef.Parse("any[]");
                if (items.All(i => i is Dictionary<string, object?>) && depth < 8) {
                    var maps = items.Cast<Dictionary<string, object?>>().ToList();
                    return TypeRef.Of(Nested(name, MergeMaps(maps), KeysNotInAll(maps), parent, depth), 1, false);
                }
                var first = Values.TypeOf(items[0]);
                // A scalar element type is kept only when every item shares it; mixed lists give
                // any[].
                if (items.All(i => Values.TypeOf(i) == first) && first is "string" or "number" or "bool") return TypeRef.Parse(first + "[]");
                return TypeRef.Parse("any[]");
        }
        return TypeRef.Any(true);
    }

    /// A type made from the fields of a map, named after the field it will be the type of. It carries the
    /// enclosing record's extra types, so what its own fields build on can be reached from inside it too.
    static RecordType Nested(string name, Dictionary<string, object?> map, HashSet<string> partial, RecordType parent, int depth) {
        var nested = new RecordType(name, null, parent.Extra, parent.Closure, parent.Module);
        // Deeper levels are passed the same parent, not this nested type, so every level shares
        // its Extra, Closure and Module.
        foreach (var field in FieldsOf(map, partial, name, parent, depth + 1)) nested.SetField(field);
        return nested;
    }

    /// The first value other than null that any entry gives each key.
    static Dictionary<string, object?> MergeMaps(List<Dictionary<string, object?>> maps) {
        var all = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var map in maps)
            foreach (var entry in map)
                if (!all.TryGetValue(entry.Key, out var held) || held == null) all[entry.Key] = entry.Value;
        return all;
    }

    static HashSet<string> KeysNotInAll(List<Dictionary<string, object?>> maps) {
        var keys = maps.SelectMany(m => m.Keys).Distinct();
        // A key counts once it is missing or null in any map: [{a: 1, b: 2}, {a: 3}] gives {b}.
        return new HashSet<string>(keys.Where(k => maps.Any(m => !m.ContainsKey(k) || m[k] == null)));
    }
}
