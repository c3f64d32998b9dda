using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Represents a column in a table with its type and optional declaration location.
/// </summary>
internal sealed record TableColumn(string Name, string Type, TextSpan? Declaration = null);
