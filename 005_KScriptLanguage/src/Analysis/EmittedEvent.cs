using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

// An event that may be emitted: the type shape of its payload and where it is emitted.
public sealed class EmittedEvent(string name, TypeShape? data, string? path, LinePosition at)
{
    public string Name { get; } = name;

    /// <summary>
    /// May be null, so consumers must handle events without a payload shape.
    /// </summary>
    public TypeShape? Data { get; } = data;

    public string? Path { get; } = path;

    public LinePosition At { get; } = at;
}
