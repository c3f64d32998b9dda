using System.Linq;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// The shape a method works to: its name, what it takes and gives back, and whether it is optional.
/// Used to check that a build method has the shape its name asks for, not merely that a method of
/// that name exists.
/// </summary>
public sealed record MethodSignature(string Name, string Returns, System.Collections.Generic.IReadOnlyList<Parameter> Parameters, bool Optional)
{
    /// <summary>render() returns a component</summary>
    public static readonly MethodSignature Render = new("render", "Component", System.Array.Empty<Parameter>(), false);

    /// <summary>The build contract of a component definition: `style()` is optional.</summary>
    public static System.Collections.Generic.IReadOnlyList<MethodSignature> Component { get; } =
        new[] { Render, new MethodSignature("style", "ComponentStyle", System.Array.Empty<Parameter>(), true) };

    /// <summary>The declared shape of a method element.</summary>
    public static MethodSignature From(MarkupElement fn)
    {
        // A missing name attribute gives a null Name; any problems reading the params list are
        // dropped here.
        return new MethodSignature(
            fn.GetAttributeValue("name")?.Trim(),
            ComponentScript.Returns(fn),
            Parameter.ParseList(fn.GetAttributeValue("params"), out _),
            fn.GetAttribute("optional") is not null);
    }

    /// <summary>The signature as written, for messages.</summary>
    public string Display =>
        $"fn {Name}({string.Join(", ", Parameters.Select(p => p.Type == null ? p.Name : p.Name + ": " + p.Type))})" +
        (Returns == null ? "" : ": " + Returns);

    /// <summary>
    /// Null if the method has the required shape; otherwise what the signature needs.
    /// An optional contract checks the implementation only if there is one.
    /// </summary>
    public string Problem(MarkupElement implementation)
    {
        // A missing implementation passes only when the contract is optional.
        if (implementation is null)
            return Optional ? null : "implement " + Display;

        var actual = From(implementation);
        // Parameters are compared by position. Names must match exactly, and a missing type counts
        // as "any". A contract parameter with a default needs one in the implementation, but the
        // implementation may add defaults the contract lacks.
        if (Returns != actual.Returns || Parameters.Count != actual.Parameters.Count
            || !Parameters.Zip(actual.Parameters).All(p =>
                p.First.Name == p.Second.Name && (p.First.Type ?? "any") == (p.Second.Type ?? "any")
                && (!p.First.HasDefault || p.Second.HasDefault)))
            return "match the signature " + Display;
        return null;
    }
}
