/*
 * Holds the rule names and the message texts a type's factory is checked with. Every member is a
 * constant or a method that builds a string from the names it is given. TypeOptions.NotOnRecord
 * hands the factory rule to OnRecord.
 */
namespace KScript.Metadata;

using System.Collections.Generic;

/// <summary>The messages a type's factory is checked with.</summary>
public static class TypeFactory
{
    /// <summary>The rule a type made from a built-in is given its value with.</summary>
    public const string Rule = "factory";

    /// <summary>The rule that <see cref="Rule"/> replaced.</summary>
    public const string RetiredRule = "variants";

    /// <summary>
    /// Shared by OnRecord, while Arity spells the same example out in its own text.
    /// </summary>
    private const string Example = "factory(label) => try each $label |> NumberEntry, MultiplierEntry";

    public const string Arity = "A factory takes one parameter, the value being made: factory(label) => try each $label |> NumberEntry, MultiplierEntry.";

    /// <summary>
    /// Blank names fall back to NumberEntry, MultiplierEntry; otherwise the outer brackets are
    /// trimmed, so "[A, B]" becomes "A, B".
    /// </summary>
    public static string VariantsRetired(string names)
        => $"variants was replaced by {Rule}: write factory(value) => try each $value |> {(string.IsNullOrWhiteSpace(names) ? "NumberEntry, MultiplierEntry" : names.Trim().TrimStart('[').TrimEnd(']').Trim())}.";

    public static string OnRecord(string owner)
        => $"{Rule} goes on a type made from one other type, such as type MicrowaveButton with [string] {{ {Example} }}. {owner} has fields, so it has no single value for a factory to read.";

    /// <summary>
    /// The tried names are joined with commas in the order given, with nothing added for an empty
    /// list.
    /// </summary>
    public static string NoneFits(string shown, IEnumerable<string> tried)
        => $"{shown} fits none of {string.Join(", ", tried)}.";

    public static string NotItsType(string owner, string gave)
        => $"{owner}'s factory gave back {gave}, but it must give a value of {owner} or of a type made from it (type NumberEntry with [{owner}]).";

    /// <summary>
    /// A null made reads as "something else".
    /// </summary>
    public static string NotAChild(string owner, string name, string? made)
        => $"{name} is made from {made ?? "something else"}, not {owner}, so {owner}'s factory can't give it back. Declare it as type {name} with [{owner}] {{ ... }}.";

    public static string CallsItself(string owner)
        => $"{owner}'s factory calls {owner}, which runs the factory again, forever. Call the types made from {owner} instead.";
}
