using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>
/// Replaces a span in one source file with new text. A rename is several of
/// these, one for each place the name was seen.
/// </summary>
public sealed class TextChange
{
    /// <summary>
    /// Nothing is validated: the span is not checked against any source, and newText is stored as
    /// given.
    /// </summary>
    public TextChange(TextSpan span, string newText)
    {
        Span = span;
        NewText = newText;
    }

    public TextSpan Span { get; }

    public string NewText { get; }
}
