namespace KScript.Metadata;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Which kinds of type an option of the type itself goes on.</summary>
public static class TypeOptions
{
    /// <summary>
    /// Keys match exactly as written. Options not listed here, such as pattern or validate, go on
    /// any kind.
    /// </summary>
    private static readonly Dictionary<string, TypeKinds> Kinds = new(StringComparer.Ordinal)
    {
        ["fields"] = TypeKinds.Records,
        ["path"] = TypeKinds.Records,
        ["extra"] = TypeKinds.Records,
        ["parse"] = TypeKinds.Records,
        ["extends"] = TypeKinds.Records,
        ["min"] = TypeKinds.Refinements,
        ["max"] = TypeKinds.Refinements,
        ["one_of"] = TypeKinds.Refinements,
        ["not"] = TypeKinds.Refinements,
        ["factory"] = TypeKinds.Refinements,
    };

    /// <summary>Any, when the option isn't one of these.</summary>
    public static TypeKinds For(string? option) => option is not null && Kinds.TryGetValue(option, out var kinds) ? kinds : TypeKinds.Any;

    /// <summary>
    /// This is worked out from Kinds on each use.
    /// </summary>
    public static IEnumerable<string> RecordOnly => Kinds.Where(k => k.Value == TypeKinds.Records).Select(k => k.Key);

    public static IEnumerable<string> RefinementOnly => Kinds.Where(k => k.Value == TypeKinds.Refinements).Select(k => k.Key);

    /// <summary>How the kinds read in a message.</summary>
    public static string Describe(TypeKinds kinds) => kinds switch { TypeKinds.Records => "types with fields", TypeKinds.Refinements => "types made from one built-in type", _ => "any type" };

    /// <summary>The message for an option of a type with fields, given to a type made from a built-in type.</summary>
    public static string NotOnRefinement(string option, string type, string root)
        => $"{option} is for types with fields, and {type} is made from {root}, so it has {(option switch { "extra" => "no keys for extra to drop, keep or reject", "path" => "no fields to read from a sample file", "parse" => "no fields for parse to fill", "extends" => "no method signatures to implement", _ => "no fields" })}. Give {type} rules instead (min, max, pattern, one_of, not, validate), or use extra on a record: type Repo(extra: error) {{ name: string }}.";

    /// <summary>The message for a rule of a type made from a built-in type, given to a type with fields.</summary>
    public static string NotOnRecord(string rule, string type)
        => rule == TypeFactory.Rule
            ? TypeFactory.OnRecord(type)
            : $"{rule} is a rule for a type made from one built-in type, such as type Slug with [string] {{ {rule}: {Example(rule)} }}. {type} has fields, so put {rule} on a field instead: name: string({rule}: {Example(rule)}).";

    /// <summary>
    /// These are the sample values used by NotOnRecord: max on Repo ends with "put max on a field
    /// instead: name: string(max: 40)." A rule not listed gets "...".
    /// </summary>
    public static string Example(string rule) => rule switch { "min" => "3", "max" => "40", "one_of" or "not" => "[a, b]", _ => "..." };

    /// <summary>
    /// Option extra, type Repo and value error read as "type Repo(extra: error) { ... }". The
    /// doubled braces print single ones.
    /// </summary>
    public static string WrittenAsField(string option, string type, string value)
        => $"{option} is an option of the type, not a field. Write it in brackets after the name: type {type}({option}: {value}) {{ ... }}.";
}
