using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.Auth;

/// <summary>
/// A policy: the rules for one model, written in a file of its own.
///
/// <code>
/// policy for Post
/// {
///   fn before(user) => user.is_admin;
///
///   fn update(user, post)   => user.id == post.author_id;
///   fn delete(user, post) => user.id == post.author_id;
/// }
/// </code>
///
/// One file a model, and nothing else. That is what decides a permission, so the reader names it and goes
/// there.
///
/// <para>
/// An ability takes the user first and the record after it. <c>before</c> takes the user only and runs ahead
/// of every ability: when it answers true or false, that answer stands.
/// </para>
/// </summary>
internal sealed class Policy
{
    public Policy(RecordType model, Module module, MarkupElement element)
    {
        Model = model;
        Module = module;
        Element = element;
    }

    public RecordType Model { get; }

    public Module Module { get; }

    public MarkupElement Element { get; }

    /// <summary>
    /// Keys compare ordinally, so "Update" and "update" are two abilities. "before" is stored here
    /// alongside the abilities.
    /// </summary>
    public Dictionary<string, UserFunction> Abilities { get; } =
        new Dictionary<string, UserFunction>(StringComparer.Ordinal);

    /// <summary>
    /// Used in the message for a model with two policies, to point at the first one.
    /// </summary>
    public string Where => $"{Module.DisplayName} line {Module.PositionOf(Element.Span.Start).Line}";
}
