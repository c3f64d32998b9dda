using System.Runtime.ExceptionServices;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>The plain (non-collection) types a parameter or variable may declare.</summary>
static class PlainKinds
{
    /// <summary>Reads a KScript type name into a <see cref="PlainKind"/>: <c>float</c> counts as a number.</summary>
    public static PlainKind Of(string type) => type switch { "number" or "float" => PlainKind.Number,
        "string" => PlainKind.String, "bool" => PlainKind.Bool, "map" => PlainKind.Map,
        "list" => PlainKind.List, "any" => PlainKind.Any, _ => PlainKind.None };

    /// <summary>Whether a runtime value is a value of the given kind. <see cref="PlainKind.Any"/> holds every value;
    /// <see cref="PlainKind.None"/> holds none.</summary>
    public static bool Holds(this PlainKind kind, object? value) => kind switch
    {
        PlainKind.Number => value is double,
        PlainKind.String => value is string,
        PlainKind.Bool => value is bool,
        PlainKind.Map => value is Dictionary<string, object?>,
        PlainKind.List => value is List<object?>,
        PlainKind.Any => true,
        _ => false,
    };
}
