using System.Text.RegularExpressions;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>Generic function scripts. `fn name<T>(...)` declares type parameters, which behave
/// as <c>any</c> over the objects the language has: KScript checks then erases them.</summary>
internal static class Generics
{
    /// <summary>Parses a formal list such as `T, Item`. Names must follow the KScript shape of
    /// a type: a capital letter, the rest identifier characters, and none more than once.</summary>
    public static IReadOnlyList<string> Names(string? text, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(text))
            return [];
        // "T, Item" gives T and Item; a trailing or doubled comma leaves an empty name, which the
        // check below refuses.
        var names = text.Split(',').Select(n => n.Trim()).ToList();
        foreach (var name in names)
        {
            if (name.Length == 0 || !char.IsUpper(name[0]) || !name.All(Lexer.IsIdentChar))
            {
                error = "'" + name + "' isn't a type parameter. Write names such as T or Item between < and >: fn first<T>(items: T[]): T.";
                return [];
            }
        }
        // On duplicates the names are still returned along with the error, so callers must check
        // error, not an empty list.
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Count)
            error = "Each type parameter is named once.";
        return names;
    }

    /// <summary>Replaces each standalone formal with <c>any</c> in a type reference, so a bare
    /// <c>T</c>, a nullable <c>T?</c> and nested uses such as <c>T[]</c> all erase.</summary>
    public static string? Erase(string? type, IReadOnlyList<string>? generics)
    {
        if (type is null || generics is null || generics.Count == 0) return type;
        // Names are escaped and bounded by \b, so T erases in "T[]" and "T?" but leaves "Tree"
        // alone.
        var alternation = string.Join("|", generics.Select(Regex.Escape));
        return Regex.Replace(type, @"\b(" + alternation + @")\b", "any");
    }

    /// <summary>The formal's own name when a standalone type is one of the generic's formals.</summary>
    public static string? Bare(string? type, IReadOnlyList<string>? generics)
    {
        if (type is null || generics is null || generics.Count == 0) return null;
        // Only a top-level ? is stripped: "T?" gives T, but "T[]" is not bare and gives null.
        var bare = type.Trim().TrimEnd('?').Trim();
        return generics.Contains(bare, StringComparer.Ordinal) ? bare : null;
    }
}
