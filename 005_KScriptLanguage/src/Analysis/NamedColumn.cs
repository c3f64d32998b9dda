using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Represents a column with a name and its owner.
/// </summary>
internal sealed record NamedColumn(
    TextSpan Span, 
    string Name, 
    string Owner, 
    string What, 
    string Type, 
    TextSpan? Declaration
);
