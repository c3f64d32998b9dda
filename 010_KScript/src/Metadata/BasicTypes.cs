/*
 * Describes each built-in value type of the language and finds one by name. BasicTypeInfo holds a
 * type's name, its description and flags set in the All list. Get checks a name against each
 * entry's Is, which ignores case unless the entry turns that off, and caches every answer,
 * including misses, by the exact name given. IsDeclarable and Names read from the same list, so
 * adding an entry to All is enough for it to be found.
 */
using System.Collections.Concurrent;

namespace KScript.Metadata;

/// <summary>One basic type -- a value the language is built from.</summary>
public sealed class BasicTypeInfo
{
    /// <summary>
    /// The constructor is internal, so only this assembly creates entries; the remaining properties
    /// are filled by init in the All list.
    /// </summary>
    internal BasicTypeInfo(string name, string description)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }

    /// <summary>A phrase such as "Text. Quoted with ' ...".</summary>
    public string Description { get; }

    /// <summary>
    /// When true, Is compares with OrdinalIgnoreCase, so Is("STRING") is true for string. The set,
    /// markdown, latex, formatted_file and document entries turn this off, so Is("Set") is false
    /// for set.
    /// </summary>
    public bool IgnoresCase { get; init; } = true;

    /// <summary>False for the types a value can have without one ever having been written to name them.</summary>
    public bool Declarable { get; init; } = true;

    /// <summary>The methods a value of this type has, in brief; null where none is given.</summary>
    public string? MethodsSummary { get; init; }

    /// <summary>
    /// Set on string, int, float, number, bool, list, map, fn, date and any; the other entries
    /// leave it false.
    /// </summary>
    public bool Plain { get; init; }

    /// <summary>
    /// int and float both give "number" here, the same as number itself; the types from markdown
    /// onwards, any, null and error leave it null.
    /// </summary>
    public string? ExtendsAs { get; init; }

    /// <summary>
    /// Left false for fn, markdown, latex, formatted_file, document and any.
    /// </summary>
    public bool Testable { get; init; }

    /// <summary>
    /// Set only on string, int, number and bool; float, list and the rest leave it false.
    /// </summary>
    public bool Bindable { get; init; }

    /// <summary>The type a JSON schema gives this type, or null.</summary>
    public string? JsonType { get; init; }

    /// <summary>The JSON schema's format for this type, for instance date-time.</summary>
    public string? JsonFormat { get; init; }

    /// <summary>
    /// A null name never matches, because the pattern check runs before the comparison.
    /// </summary>
    public bool Is(string name) => name is not null && string.Equals(name, Name, IgnoresCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}

/// <summary>The basic types the language knows.</summary>
public static class BasicTypes
{
    // Answers by name, cleared once it passes 4096 entries.
    private static readonly ConcurrentDictionary<string, BasicTypeInfo?> Found = new(StringComparer.Ordinal);

    /// <summary>The basic type a name refers to, or null.</summary>
    public static BasicTypeInfo? Get(string? name)
    {
        // A null name returns before the dictionary is touched, because a ConcurrentDictionary key
        // may not be null.
        if (name is null) return null;
        // A hit may be a cached null, so an unknown name is looked up in All only once until the
        // cache is cleared.
        if (Found.TryGetValue(name, out BasicTypeInfo? known)) return known;

        // Scans All in order and takes the first entry whose Is accepts the name; no two names in
        // All differ only by case, so at most one entry can match.
        BasicTypeInfo? type = All.FirstOrDefault(t => t.Is(name));
        // Nothing is evicted one by one: once more than 4096 names are held, the whole cache
        // empties before the new answer is stored. Two threads asking for the same name may both
        // scan All and store the same answer.
        if (Found.Count > 4096) Found.Clear();
        // The key is the name exactly as given, so "String" and "string" take separate entries
        // with the same answer.
        return Found[name] = type;
    }

    /// <summary>Whether a script may declare a property or out value of this type.</summary>
    public static bool IsDeclarable(string name) => Get(name)?.Declarable ?? false;

    /// <summary>The names of the types that match <paramref name="where"/>.</summary>
    public static IEnumerable<string> Names(Func<BasicTypeInfo, bool> where) => All.Where(where).Select(t => t.Name);

    /// <summary>
    /// Built once when the class is first used; Names yields types in this order.
    /// </summary>
    public static IReadOnlyList<BasicTypeInfo> All { get; } = new[]
    {
        new BasicTypeInfo("string", "Text. Quoted with ' (as written) or \" (with `$name` and `{ }` filled in).")
        {
            // int and float give no summary, so MethodsSummary is null for them.
            MethodsSummary = "Text. A string that holds a number can use number methods too.",
            Plain = true,
            ExtendsAs = "string",
            Testable = true,
            Bindable = true,
            JsonType = "string",
        },
        new BasicTypeInfo("int", "A whole number: `42`, `-7`. A number with a fraction isn't an int.")
        {
            Plain = true,
            ExtendsAs = "number",
            Testable = true,
            Bindable = true,
            JsonType = "integer",
        },
        new BasicTypeInfo("float", "A number that may have a fraction: `0.5`, `3.14`.")
        {
            Plain = true,
            ExtendsAs = "number",
            Testable = true,
            JsonType = "number",
        },
        new BasicTypeInfo("number", "Any number, whole or not.")
        {
            MethodsSummary = "Whole and decimal numbers.",
            Plain = true,
            ExtendsAs = "number",
            Testable = true,
            Bindable = true,
            JsonType = "number",
        },
        new BasicTypeInfo("bool", "`true` or `false`.")
        {
            MethodsSummary = "true and false.",
            Plain = true,
            ExtendsAs = "bool",
            Testable = true,
            Bindable = true,
            JsonType = "boolean",
        },
        new BasicTypeInfo("list", "A list of values: `[1, 2, 3]`. `T[]` is a list of T, such as `string[]`.")
        {
            MethodsSummary = "Lists such as `[1, 2, 3]`. Methods that change a list return a new one.",
            Plain = true,
            ExtendsAs = "list",
            Testable = true,
            JsonType = "array",
        },
        new BasicTypeInfo("set", "Items that each appear once, kept in the order they were first added: `['tea', 'milk'] as set`. `set(of: T)` is a set of T, such as `set(of: string)`.")
        {
            MethodsSummary = "Sets such as `['tea', 'milk'] as set`: each item once, with `in`, `+` and `-` that stay fast however big the set gets. Methods that change a set return a new one.",
            IgnoresCase = false,
            ExtendsAs = "set",
            Testable = true,
            JsonType = "array",
        },
        new BasicTypeInfo("map", "Names and values: `{ name: 'Joan', age: 82 }`.")
        {
            MethodsSummary = "Maps such as `{ name: 'Joan', age: 82 }`.",
            Plain = true,
            ExtendsAs = "map",
            Testable = true,
            JsonType = "object",
        },
        new BasicTypeInfo("fn", "A function: a lambda `fn(x) => $x * 2`, or a declared function passed as `@name`.")
        {
            MethodsSummary = "Functions: lambdas `fn(x) => $x * 2` and `<fn>` functions.",
            Plain = true,
            ExtendsAs = "fn",
        },
        new BasicTypeInfo("date", "A date and time: `@now()`, `@today()`, `'2026-11-19'->to_date()`.")
        {
            MethodsSummary = "Dates and times, from `@now()`, `'2026-11-19'->to_date()` or `->to_date()`.",
            Plain = true,
            ExtendsAs = "date",
            Testable = true,
            JsonType = "string",
            JsonFormat = "date-time",
        },
        new BasicTypeInfo("markdown", "A Markdown document, from a text block tagged `markdown`. See [Documents](/guide/documents).")
        {
            IgnoresCase = false,
        },
        new BasicTypeInfo("latex", "A LaTeX document, from a text block tagged `latex`. See [Documents](/guide/documents).")
        {
            IgnoresCase = false,
        },
        new BasicTypeInfo("formatted_file", "Source code from a text block tagged with a file type such as `ps1`, with `.extension` and `.text`.")
        {
            IgnoresCase = false,
        },
        new BasicTypeInfo("document", "A document built with KScript.Document, ready to save as PDF, Word, HTML or Markdown.")
        {
            IgnoresCase = false,
        },
        new BasicTypeInfo("any", "Any value. The type a field or parameter has when none is given.")
        {
            MethodsSummary = "Methods every value has.",
            Plain = true,
        },
        new BasicTypeInfo("null", "No value.") { Declarable = false, Testable = true },
        new BasicTypeInfo("error", "A caught error, with `.message` and `.type`.") { Declarable = false, Testable = true },
    };
}
