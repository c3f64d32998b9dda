using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>A located syntax diagnostic.</summary>
/// <param name="span">Source region the diagnostic points at.</param>
/// <param name="message">The diagnostic's wording; <see cref="Message"/> is its text.</param>
/// <param name="code">Diagnostic code, e.g. <c>KS2001</c>.</param>
public sealed class SyntaxError(TextSpan span, Wording message, string code = "KS2001")
{
    public TextSpan Span { get; } = span;
    /// <summary>
    /// Read from Words on every access rather than stored, so it always reflects Words.
    /// </summary>
    public string Message => Words?.Xml;
    public Wording Words { get; } = message;
    /// <summary>
    /// Defaults to KS2001 when the caller passes no code.
    /// </summary>
    public string Code { get; } = code;

    /// <summary>The diagnostic repairs by removing the flagged text.</summary>
    public bool RemovesText { get; init; }

    /// <summary>The diagnostic's offered repair, when it has one; <c>null</c>
    /// for an advisory without a safe edit — the editor underlines, offers no bulb.</summary>
    public SyntaxFix? Fix { get; init; }

    public override string ToString() => $"{Span}: {Message}";
}

/// <summary>An offered repair: a button label and the exact replacement text.</summary>
/// <param name="Title">The action's button label.</param>
/// <param name="Text">Replacement text for the diagnostic's flagged span.</param>
public sealed record SyntaxFix(string Title, string Text);

/// <summary>The outcome of a parse.</summary>
public sealed class ParseResult
{
    public ParseResult(string text, List<ExprNode> nodes, List<SyntaxError> errors)
    {
        Text = text;
        // The lists are stored, not copied. Later changes by the caller show through Nodes, Root,
        // Errors and Success.
        Nodes = nodes;
        Errors = errors;
    }

    /// <summary>The parsed source text.</summary>
    public string Text { get; }
    /// <summary>
    /// May hold more than one expression, but Root reads only the first.
    /// </summary>
    public List<ExprNode> Nodes { get; }

    /// <summary>The first parsed expression; <c>null</c> when nothing parsed.</summary>
    public ExprNode? Root => Nodes.Count > 0 ? Nodes[0] : null;

    public List<SyntaxError> Errors { get; }
    /// <summary>
    /// Depends only on Errors. Nodes can still be non-empty when this is false.
    /// </summary>
    public bool Success => Errors.Count == 0;
}
