using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>A front-end that can draw component instances: the kscript-ui terminal, the web gateway's documents, and so on. It
/// hands over the instance each use of a component is drawn with.</summary>
public abstract class RenderSurface
{
    /// <summary>The surface's name in markup: the name its <c>render:</c> methods are written under.</summary>
    public abstract string Name { get; }

    /// <summary>Whether this surface is currently drawing. When several are registered, the first active one is drawn for.</summary>
    public abstract bool Active { get; }

    /// <summary>The instance of a component for one drawing of it. <paramref name="make"/> builds it from the use's attributes,
    /// given the previous instance with the same identity (or null), whose non-input fields it carries over.</summary>
    public abstract Record Instance(ElementRun run, object? id, Func<Record?, Record> make);

    /// <summary>Called once the component's render method has returned, with the value it returned.</summary>
    public virtual void Returned(ElementRun run, object? value) { }
}
