using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Metadata;

/// <summary>
/// The names on a type's <c>variants</c> rule: the types its text could be made from. Given
/// <c>"NumberEntry, MultiplierEntry"</c> the type accepts one of those two, tried in the order
/// the rule lists them, so <c>Microwave2::NumberEntry</c> is the number form of
/// <c>Microwave2::MicrowaveButton</c>. The list is the type's, not each child's.
///
/// The names are written out because a list of alternatives has to try the same one first every
/// time. Checking and reading the list is one piece of work: <see cref="Problem"/> is the single
/// message the checker raises for a list that's missing or written wrong, or null for a sound
/// list, and <see cref="Read"/> is the list itself, empty when nothing can be read.
/// </summary>
public static class TypeVariants
{
    /// <summary>The rule's name on a type.</summary>
    public const string Rule = "variants";

    /// <summary>
    /// Shared by every message so each hint shows the same list to copy.
    /// </summary>
    private const string Example = "NumberEntry, MultiplierEntry";

    /// <summary>Every name a <c>variants</c> value writes, with where it starts and, when it
    /// can't be a type's name in that position, what's wrong.</summary>
    public static IEnumerable<Written> Check(string text)
    {
        // Ordinal, so names that differ only in case count as different types. Only the second and
        // later copies of a name are flagged, so Read keeps the first copy in its place.
        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach ((string Name, int Start) in NameList.Split(text, false))
        {
            // A malformed entry never reaches the set, so two copies of one bad entry both get
            // NotAName rather than Twice.
            string? problem = IsTypeName(Name)
                ? (seen.Add(Name) ? null : Twice(Name))
                : NotAName(Name);

            // Flagged entries are still yielded so every entry keeps its Start; Read drops them
            // afterwards.
            yield return new Written(Name, Start, problem);
        }
    }

    /// <summary>The names that can be read, in the order written; empty when none can.</summary>
    public static List<string> Read(string text) =>
        Check(text).Where(v => v.Problem is null).Select(v => v.Name).ToList();

    /// <summary>
    /// What's wrong with a type's <c>variants</c> value, and what to write instead, or null when
    /// it's a list of type names to try. <paramref name="owner"/> is how the source names the
    /// type that writes it: <c>Microwave::MicrowaveButton</c>.
    /// </summary>
    public static string? Problem(string owner, string text)
    {
        // A comma with nothing before it is slack in the list, reported once.
        if (NameList.EmptySlots(text).Any())
            return $"variants of {owner} has a comma with no type before it. List each variant once: variants: [{Example}].";

        // Check is lazy, so it is run once here and both the count and the first problem come from
        // the same pass.
        List<Written> names = Check(text).ToList();

        // Reached only when there are no empty slots, so zero here means the text holds no entries
        // at all.
        if (names.Count == 0)
            return Missing(owner);

        // Only the first flagged entry in written order is reported, one message per list; null
        // when every entry is sound.
        return names.Select(v => v.Problem).FirstOrDefault(p => p is not null);
    }

    /// <summary>Whether a name could be a type's: one word that starts as one. Anything else is
    /// flagged rather than read.</summary>
    public static bool IsTypeName(string name) =>
        name.Length > 0 && Lexer.IsIdentStart(name[0]) && name.All(Lexer.IsIdentChar);

    /// <summary>Nothing to try: a type given <c>variants</c> carries the list it's tried from.</summary>
    public static string Missing(string owner) =>
        $"variants of {owner} needs the types to try, in order: variants: [{Example}].";

    /// <summary>An entry that no type's name could be: a number, a quoted string, a typo with a
    /// space in it.</summary>
    public static string NotAName(string name) =>
        $"'{name}' can't be a variant: list the names of types made from this one, such as variants: [{Example}].";

    /// <summary>An entry listed twice. Each variant is tried once, in the order written.</summary>
    public static string Twice(string name) =>
        $"{name} is listed twice in variants. Each variant is tried once, in the order written.";

    /// <summary>An entry that names a type nothing declares, so it likely has a typo in it.</summary>
    public static string NotDeclared(string owner, string name, IEnumerable<string> known)
    {
        // Null when nothing in known is close enough, and then the hint is left out.
        string? suggestion = Spelling.Closest(name, known);

        // The doubled braces further on print as literal braces around the ellipsis.
        return $"{owner} lists {name} as a variant, but no type {name} is declared."
            + (suggestion is null ? "" : $" Did you mean {suggestion}?")
            + $" Declare it as type {name} with [{owner}] {{ ... }}.";
    }

    /// <summary>An entry that's declared but not made from this type.</summary>
    public static string NotAChild(string owner, string name, string? made) =>
        $"{name} is made from {made ?? "something else"}, not {owner}, so it can't be a variant of {owner}." +
        $" Declare it as type {name} with [{owner}] {{ ... }}.";

    /// <summary>A type made from one other type's text, such as type MicrowaveButton with
    /// [string]: a value of such a type is one string, and a variant is what that string can
    /// become instead. On a type with fields there is no single value.</summary>
    public static string OnRecord(string owner) =>
        $"variants goes on a type made from one other type, such as type MicrowaveButton with" +
        $" [string] {{ variants: [{Example}] }}. {owner} has fields, so it has no single value for its" +
        $" variants to check.";

    /// <summary>A value none of the listed types match.</summary>
    public static string NoneMatched(string shown, IEnumerable<string> tried) =>
        $"{shown} matches none of its variants (tried {string.Join(", ", tried)}).";

    /// <summary>The names as a rule would write them: <c>variants: [NumberEntry, MultiplierEntry]</c>.</summary>
    public static string Describe(IReadOnlyList<string> names) =>
        $"variants: [{string.Join(", ", names)}]";

    /// <summary>Where one name in a <c>variants</c> value starts, and what's wrong with it;
    /// <see cref="Problem"/> is null for a name that can be the type's.</summary>
    public readonly record struct Written(string Name, int Start, string? Problem);
}
