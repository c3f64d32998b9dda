using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using static KScript.Runtime.Values;

namespace KScript.Runtime;

/// <summary>Methods everything has, and the ones on strings, lists, maps, dates and numbers.
/// Some of the regular expressions check text a person wrote, which is usually short,
/// but exist for text a search broke into sentences, which can be very long:
/// a backreference or a repeated group takes more and more steps as the text gets longer.
/// Each is given a limit, which raises an error instead of blocking the script forever.</summary>
public sealed partial class CorePackage : KScriptPackage
{
    /// <summary>
    /// One limit shared by every pattern below. A match that runs longer raises a
    /// RegexMatchTimeoutException instead of blocking.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    // ---- every value ----

    internal static readonly MethodHandler AnyToString = (t, _) => ToStr(t);

    // ---- lists ----

    internal static readonly MethodHandler ListCount = (t, c) => c.Has(0)
        ? throw c.Error("->count() takes no arguments. To count the items that match, use ->count_of(fn).", "Argument")
        : (double)L(t).Count;

    // ---- maps ----

    internal static readonly MethodHandler MapHas = (t, c) => M(t).ContainsKey(c.Str(0));
    /// <summary>
    /// Counts are given as double, like the list count, since script numbers are doubles here.
    /// </summary>
    internal static readonly MethodHandler MapCount = (t, c) => (double)M(t).Count;
    /// <summary>
    /// Ascii[c] is the one-character string for each code from 0 to 127, made once so it can be
    /// reused.
    /// </summary>
    private static readonly string[] Ascii = Enumerable.Range(0, 128).Select(i => ((char)i).ToString()).ToArray();

    // ---- datetimes ----

    private static readonly string[] CalendarCountNames = { "years", "months", "weeks", "days" };

    // ---- numbers ----

    private static readonly Regex NumberInText = new(@"(?:(?<![\p{L}\p{Nd}_])-)?\d+(?:\.\d+)?", RegexOptions.CultureInvariant, MatchTimeout);

    // ---- text ----
    private static readonly Regex BlankLines = new(@"\n[ \t]*\n(?:[ \t]*\n)*", RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>
    /// Name, parameter signature, return type and summary of each set method that takes a callback.
    /// Where a summary mentions order, it is the order items were added.
    /// </summary>
    private static readonly (string Name, string Signature, string Returns, string Summary)[] SetCallbacks =
    {
        ("all", "fn(item)", "bool", "True when fn is true for every item: ->all(fn(name) => $name->count() > 2). An empty set gives true."),
        ("any", "fn(item)?", "bool", "True when fn is true for any item, or without fn, when the set isn't empty."),
        ("average", "fn(item)?", "number", "The mean of the items (or of fn for each item), or null when the set is empty."),
        ("count_by", "fn(item)", "map", "A map from fn's result to how many items gave it."),
        ("each", "fn(item)", "set", "Calls fn for each item, in the order they were added, and gives back the set."),
        ("filter", "fn(item)", "set", "The items for which fn(item) is true, as a set."),
        ("find", "fn(item)", "any", "The first item (in the order they were added) for which fn(item) is true, or null."),
        ("group_by", "fn(item)", "map", "A map from fn's result to a list of the items that gave it."),
        ("join", "separator?", "string", "The items joined into text (', ' by default), in the order they were added."),
        ("map", "fn(item)", "set", "A set of fn(item) for each item. Items that map to the same value become one."),
        ("max", "by?: fn(item)", "any", "The largest item, or the item with the largest by: fn(item)."),
        ("min", "by?: fn(item)", "any", "The smallest item, or the item with the smallest by: fn(item)."),
        ("reduce", "fn(total, item), initial?", "any", "Combines the items, in the order they were added, into one value: fn(total, item) gives the next total, starting from initial."),
        ("reject", "fn(item)", "set", "The items for which fn(item) is false, as a set."),
        ("sort", "compare?: fn(a, b), by?: fn(item), order?: asc|desc", "list", "The items as a sorted list: by: fn(item) gives the key and order: desc puts the largest first."),
        ("sum", "fn(item)?", "number", "The total of the items (or of fn for each item)."),
    };

    // ---- shapes ----

    private static readonly string[] ShapeKinds = { "square", "rectangle", "line", "circle" };

    // ---- words, abbreviations and turns ----

    private static readonly Regex IdentifierWords = new(@"(?:\p{Lu}+(?=\p{Lu}\p{Ll})|\p{Lu}?[\p{Ll}\p{Lo}\p{Lm}\p{Mn}]+|\p{Lu}+|\p{Nd}+)\p{Nd}*", RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>A word a reader sees, which may have an apostrophe or a hyphen inside.</summary>
    private static readonly Regex ReadableWords = new(@"[\p{L}\p{M}\p{Nd}]+(?:['’\-][\p{L}\p{M}\p{Nd}]+)*", RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>
    /// Matches any run of whitespace, line breaks included.
    /// </summary>
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant, MatchTimeout);

    /// <summary>
    /// Row and column are long, so positions past the int range still fit.
    /// </summary>
    private readonly record struct Spot(long Row, long Column, object? Item);

    private readonly partial record struct MaskCell(int Layer, int Row, int Column, string Symbol);

    // ---- common options ----

    private static readonly AttributeInfo Test = new("test", AttributeKind.Expression,
        "The condition, for example `$n < 10 and $name != ''` (in an XML attribute, `$n lt 10 and $name ne ''`).", required: true);

    /// <summary>
    /// Entries are keyed weakly, so an element that is no longer used is not kept alive by this
    /// table, and its entry goes with it.
    /// </summary>
    internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MarkupElement, object> PlainReturns = new();

    /// <summary>
    /// Each row becomes its own list of its strings, keeping the order of rows and of cells. An
    /// empty row gives an empty list.
    /// </summary>
    internal static List<object> RowLists(List<string[]> rows) =>
        rows.Select(r => (object)r.Cast<object>().ToList()).ToList();
}
