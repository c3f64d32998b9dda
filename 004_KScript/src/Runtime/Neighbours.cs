using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// The <c>ahead</c> and <c>behind</c> fields of a refined value read from a list: the values after and
/// before it in the same list. They are read by the type's own methods (normalising or showing a value
/// in its context); a value made alone has none.
/// </summary>
public static class Neighbours
{
    static readonly string[] Names = ["ahead", "behind"];

    public static bool IsName(string? name) => name is "ahead" or "behind";

    public static string Description(string name) => name == "ahead"
        ? "The value after this one in the list it was read from, or null."
        : "The value before this one in the list it was read from, or null.";

    public static string NotRead(string type, string name) =>
        $"{type}.{name} is read only inside {type}'s own methods, where the value knows the list it came from.";

    /// <summary>Whether a method's body reads .ahead or .behind.</summary>
    public static bool Mentions(MarkupElement method) => FirstRead(method) != null;

    /// <summary>The first of ahead and behind a method's body reads.</summary>
    public static string? FirstRead(MarkupElement method)
    {
        var text = Text(method);
        return Names.Select(n => (Name: n, At: text.IndexOf("." + n, StringComparison.Ordinal)))
            .Where(r => r.At >= 0).OrderBy(r => r.At).Select(r => r.Name).FirstOrDefault();
    }

    public static string MadeAlone(string method, string type, string file, string? read) =>
        $"->{method}() reads .{read ?? "ahead"}, but this {type} was made alone by {type}(), so it has no neighbours: read it from a list of {file} values.";

    /// <summary>Gives each refined value of a list its place in the list.</summary>
    public static void Link(List<object?> list)
    {
        var row = list.ToArray();
        for (var i = 0; i < list.Count; i++)
            if (list[i] is RefinedValue value) list[i] = row[i] = value.InRow(row, i);
    }

    /// <summary>The value after or before one in its list; null at either end, or for a value made alone.</summary>
    public static object? Read(RefinedValue value, string name)
    {
        if (value.Row == null) return null;
        var at = value.Index + (name == "ahead" ? 1 : -1);
        return at >= 0 && at < value.Row.Length ? value.Row[at] : null;
    }

    /// <summary>Refuses a read of ahead or behind outside the methods of the value's own type.</summary>
    public static void Guard(RefinedValue value, string name, Scope scope)
    {
        if (scope.TryGet("this", out var self) && self is RefinedValue own && Related(own.Type, value.Type)) return;
        throw new KScriptException(NotRead(value.Type.Name, name), "Name");
    }

    static bool Related(RefinedType a, RefinedType b)
    {
        for (var t = a; t != null; t = t.BaseRefinement) if (t == b) return true;
        for (var t = b; t != null; t = t.BaseRefinement) if (t == a) return true;
        return false;
    }

    static string Text(MarkupElement e) =>
        string.Concat(e.Attributes.Select(a => a.ValueText + " ")) + string.Concat(e.Children.Select(c => c switch
        {
            MarkupText t => t.Value,
            MarkupElement child => Text(child),
            _ => string.Empty
        }));
}
