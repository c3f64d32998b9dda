using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Syntax.Text;

namespace KScript.Metadata;

/// <summary>
/// Which types may have been the value a method is called on, narrowest
/// first.
/// </summary>
public static class MethodReceivers
{
    /// <summary>
    /// The receiver types a method called on a value of
    /// <paramref name="typeName"/> may be tried against, narrowest first,
    /// each once.
    /// </summary>
    public static IEnumerable<string> CandidatesFor(
        string typeName, string? methodName = null, ReceiverFacts? facts = null)
    {
        facts ??= ReceiverFacts.Unknown;
        var type = typeName;
        var item = facts.ListItem;
        // A non-null result means the name is a list type written with its item. A null name skips
        // the call.
        var itemOf = typeName is null ? null : TypeText.ItemOf(typeName);
        if (itemOf is not null)
        {
            // A list type written with its item is a list of that item.
            type = KType.List;
            // A known ListItem fact wins over the item written in the type name.
            item ??= itemOf;
        }

        // Raw may name one type twice, as when a record is narrowed to kind record. The set keeps
        // only the first, narrowest place.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in Raw())
        {
            if (seen.Add(t))
                yield return t;
        }

        IEnumerable<string> Raw()
        {
            // An error value runs the error methods first.
            if (facts.IsError)
                yield return KType.Error;
            // A value narrowed to one kind of record runs that kind's methods.
            if (facts.RecordKind is { } kind)
                yield return kind;
            // A list of a native type runs that item's list methods.
            if (type == KType.List && item is not null && NativeTypes.IsNative(item))
                yield return item + "[]";
            // A null type name still yields the fact-based receivers and any.
            if (type is not null)
                yield return type;
            // A record, or a value narrowed to one kind of record, runs
            // map methods.
            if (facts.RecordKind is not null || type == KType.Record)
                yield return KType.Map;
            // Strings may flow as numbers.
            if (type == KType.String && facts.MayBeNumber)
                yield return KType.Number;
            if (type is not null)
            {
                var nt = NativeTypes.Get(type);
                // With no method name, every native type with string methods offers string. With a
                // method name, it does so only if that method is one of its string methods.
                if (nt is { StringMethods.Count: > 0 } && (methodName is null || nt.StringMethods.Contains(methodName)))
                    yield return KType.String;
            }
            // Every value accepts the methods declared on any.
            yield return KType.Any;
        }
    }
}
