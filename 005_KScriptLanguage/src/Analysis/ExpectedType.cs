using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

// The closed value type a gap within a span must get, with its allowed values and shape.
internal sealed record ExpectedType(TextSpan Span, string Type,
    System.Collections.Generic.IReadOnlyList<string>? Values = null, TypeShape? Shape = null);
