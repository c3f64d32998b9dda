/*
 * Reads a catalog result type built on Self into whether it is a list, whether it is optional and
 * which field it names, then checks a method's Self result against its receiver and parameters.
 * Problem runs Parse only once the return type starts with Self, so any text Parse turns away
 * there becomes an error message.
 */
namespace KScript.Metadata;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>A method's result type as the catalog writes it, such as <c>Self[]</c>, <c>Self?</c> or <c>Self[column]</c>.</summary>
public sealed record SelfType(bool List, bool Optional, string? FieldOf)
{
    public const string Name = "Self";

    /// <summary>
    /// Problem turns away a Self result on any receiver type not in this set.
    /// </summary>
    public static readonly IReadOnlySet<string> Receivers = new HashSet<string>(StringComparer.Ordinal) { "model", "query", "record" };

    public static SelfType Parse(string? type) // null
    {
        // Null or text not starting with Self gives null, the same result as a malformed Self.
        string text = type?.Trim(); if (text is null || !text.StartsWith(Name, StringComparison.Ordinal)) { return null; }
        // The [] is stripped before the ?, so "Self?[]" parses as an optional list, while
        // "Self[]?" leaves "Self[]" and is rejected.
        bool list = text.EndsWith("[]", StringComparison.Ordinal); if (list) { text = text[..^2]; }
        bool optional = text.EndsWith('?'); if (optional) { text = text[..^1]; }
        if (text == Name) { return new SelfType(list, optional, null); }
        // The +2 needs at least one character between the brackets: "Self[]" (6 characters) fails,
        // "Self[id]" gives the field "id".
        if (text.Length > Name.Length + 2 && text[Name.Length] == '[' && text.EndsWith(']'))
        {
            string field = text[(Name.Length + 1)..^1];
            if (!field.All(c => char.IsLetterOrDigit(c) || c == '_')) { return null; }
            return new SelfType(list, optional, field);
        }
        return null;
    }

    /// <summary>What's wrong with one, or <c>null</c> when it isn't a <c>Self</c> at all or is one that works.</summary>
    public static string Problem(CallableInfo method) // null
    {
        // The ?? true turns a null method or return type into true, so it also gives null.
        if (!method?.ReturnType?.StartsWith(Name, StringComparison.Ordinal) ?? true) { return null; }
        var self = Parse(method.ReturnType);
        if (self is null) { return "'" + method.ReturnType + "' isn't a type: write Self, Self?, Self[] or Self[column]."; }
        if (!Receivers.Contains(method.ReceiverType)) { return $"Self is the records of a model or query, and {method.ReceiverType} has none."; }
        // Any one signature having a parameter with the field's exact name is enough.
        if (self.FieldOf is not null && !method.Signatures.Any(s => s.Parameters.Any(p => p.Name == self.FieldOf)))
        {
            return $"Self[{self.FieldOf}] names the field its {self.FieldOf} argument gives, but there is no {self.FieldOf} parameter.";
        }
        return null;
    }
}
