using System.Runtime.CompilerServices;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// ->only and ->without on lists, and ->is_a on any value: filtering by a type or by a filter
/// of the items' type, and testing a value's type.
/// </summary>
internal static class ListFilters
{
    // An empty list has no items to tell its element type, so a known one is kept alongside
    // the list. ConditionalWeakTable forgets a list once its last reference goes.
    private static readonly ConditionalWeakTable<List<object?>, string> EmptyListTypes = new();

    internal static string? DeclaredElementType(List<object?> items)
        => EmptyListTypes.TryGetValue(items, out var type) ? type : null;

    internal static void RememberEmptyType(List<object?> empty, string? elementType)
    {
        // With no known type nothing is stored, and the list's type stays unknown.
        if (elementType is not null) EmptyListTypes.Add(empty, elementType);
    }

    /// <summary>
    /// A filter that keeps nothing leaves an empty list, which then remembers the element type:
    /// the one handed down by the caller, or else the one of the original items.
    /// </summary>
    internal static List<object?> Where(List<object?> items, Func<object?, int, bool> predicate, string? elementType = null)
    {
        var kept = items.Where(predicate).ToList();
        // Aliases are stored under the names the registry knows. The list from ToList is always
        // new, so Add never meets a duplicate key.
        if (kept.Count == 0) RememberEmptyType(kept, elementType switch
        {
            "int" or "float" => "number",
            "text" => "string",
            "list" => "any[]",
            _ => elementType ?? Shapes.ListElementType(items),
        });
        return kept;
    }

    public static void Register(KScriptPackage.PackageBuilder p)
    {
        p.Method("list", "only", "what: word", "The items of a type (->only(semver), ->only(number)) or that a filter of the items' type keeps (->only(releases) on a semver[]).", "list",
            (t, c) => Filter((List<object?>)t!, c.Str(0), keep: true, c));
        p.Method("list", "without", "what: word", "The items that aren't of a type (->without(string)), or without the ones a filter of the items' type keeps (->without(prereleases)).", "list",
            (t, c) => Filter((List<object?>)t!, c.Str(0), keep: false, c));
        p.Method("any", "is_a", "type: word", "True when the value has this type, or when text passes validation for a native type such as uuid.", "bool",
            (t, c) => MatchesType(t, c.Str(0)));
        p.Examples(
            ("list->only", "<let name=\"loads\" value=\"[1, 'two', 3]\" />\n"
                + "<echo>{ $loads->only(number) }</echo>"),
            ("list->without", "<let name=\"loads\" value=\"[1, 'two', 3]\" />\n"
                + "<echo>{ $loads->without(string) }</echo>"),
            ("any->is_a", "<echo>{ 1h->is_a(duration) }</echo>"));
    }

    public static bool IsOfType(object? value, string type)
    {
        // A refined value matches its own type's name and everything it's refined from:
        // 'user@mail.example' is an email, and so is a string.
        for (var refined = (value as RefinedValue)?.Type; refined is not null; refined = refined.BaseRefinement)
            if (refined.Name == type) return true;
        value = Values.Unwrap(value);
        // The name match ignores case. 'int' also takes a whole double, so 3.0 is an int and 3.5
        // isn't.
        if (string.Equals(Shapes.TypeName(value), type, StringComparison.OrdinalIgnoreCase)) return true;
        return type switch
        {
            "int" => value is double d && d == Math.Floor(d) || value is System.Numerics.BigInteger,
            "float" => value is double,
            "text" => value is string,
            _ => false,
        };
    }

    // is_a('url') on a string: whether it passes that native type's text check.
    private static bool MatchesType(object? value, string type)
        => IsOfType(value, type)
        || (Values.Unwrap(value) is string && SemanticTypes.TryConvert(type, value, out _, out _));

    /// <summary>True for any type the language knows: int and the rest, null and error, and a
    /// class or enum (which are declarable).</summary>
    internal static bool IsTypeName(string what)
        => Values.IsDeclarable(what) || what == "null" || what == "error";

    // ->only(semver) and ->only(number): a word that names a type. Otherwise the word names a
    // filter of the items' type, such as ->only(releases).
    private static List<object?> Filter(List<object?> items, string what, bool keep, CallContext c)
    {
        // Type names are checked first, so a filter sharing a type's name can't be reached.
        if (IsTypeName(what))
            return Where(items, (x, _) => IsOfType(x, what) == keep, keep ? what : null);
        var element = ElementTypeOf(items);
        if (element?.ListFilter(what) is { } test)
            return Where(items, (x, _) => test(Values.Unwrap(x)) == keep, element.Name);
        // The hint lists the filters of the element type. Failing that, it names the first item's
        // filters and says they need every item to share that type.
        var available = element is { ListFilters.Count: > 0 }
            ? $" The filters for a list of {element.Name} values are {string.Join(", ", element.ListFilters.Select(f => f.Name))}."
            : items.Count > 0 && NativeTypeRegistry.Of(items[0]) is { ListFilters.Count: > 0 } sample
                ? $" Filters such as {string.Join(", ", sample.ListFilters.Select(f => f.Name))} work when every item is {sample.Info.WithArticle}."
                : string.Empty;
        throw c.Error($"'{what}' isn't a type or a filter of these items.{available}", "Argument");
    }

    internal static NativeType? ElementTypeOf(List<object?> items)
    {
        if (items.Count == 0) return NativeTypeRegistry.Get(DeclaredElementType(items));
        var first = NativeTypeRegistry.Of(items[0]);
        // Every item must be an object of the first item's type. A mixed list, or a first item of
        // no native type, has none.
        return first is not null && items.All(x => Values.Unwrap(x) is IKObject k && k.TypeName == first.Name) ? first : null;
    }
}
