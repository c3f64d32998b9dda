using KScript.Syntax.Text;

namespace KScript.Language.Analysis
{
/// <summary>
/// One value a call passes to a view: its name, inferred shape, where it was
/// written and the function the call sits in.
/// </summary>
public sealed class ViewInput
{
    /// <summary>
    /// Function is null when the call has no enclosing named `fn` element.
    /// </summary>
    public ViewInput(string name, TypeShape shape, string path, LinePosition start, LinePosition end, string function)
    {
        Name = name;
        Shape = shape;
        Path = path;
        // Start and End are line positions in Path, already mapped from the expression region to
        // the whole file.
        Start = start;
        End = end;
        Function = function;
    }

    public string Name { get; }
    public TypeShape Shape { get; }
    public string Path { get; }
    public LinePosition Start { get; }
    public LinePosition End { get; }
    public string Function { get; }
}
}
