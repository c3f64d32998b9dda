namespace KScript.Syntax.Markup;

using KScript.Metadata;
using KScript.Syntax.Grammar;
using KScript.Syntax.Text;

/// <summary>Reads a code-form statement - one that has a form of its own rather than being an
/// expression formatted as one - into the element it stands for.</summary>
public static class StatementElements
{
    /// <param name="lookup">Finds the element information for a head's name.</param>
    public static MarkupElement? Read(DecodedText? text, ExprNode node, Func<string, ElementInfo?> lookup)
    {
        // Only calls to a plain identifier that starts with a lowercase letter are candidates.
        if (text is null || node is not CallNode { Callee: IdentifierNode head } || head.Name.Length == 0 ||
            !char.IsLower(head.Name[0])) return null;

        ElementInfo? info = lookup(head.Name);
        if (info is null) return null;

        int start = node.Span.Start, end = node.Span.End;
        // Spans outside the decoded text, or empty spans, are not read.
        if (start < 0 || end > text.Value.Length || end <= start) return null;

        // Only a statement whose every character lies at the next source column is reparsed,
        // indented to the column it starts at.
        int margin = text.ToSource(start);
        // If start maps to source offset 40, character start + 3 must map to 43. Any shift, such
        // as a decoded escape, rejects the statement.
        for (int i = start; i < end; i++)
            if (text.ToSource(i) != margin + (i - start)) return null;

        // Padding with margin spaces puts each character at its source offset, so spans in the
        // reparsed element match the source.
        MarkupDocument reread = CodeParser.Parse(new string(' ', margin) + text.Value[start..end]);
        if (reread.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error)) return null;

        // The parsed root must hold this statement as its only element.
        MarkupElement? element = reread
            .RootElements.SingleOrDefault()?.ChildElements.SingleOrDefault();
        if (element is null || element.Name != head.Name) return null;

        // This detaches the element from the throwaway document it was parsed into.
        element.Parent = null;
        CodeArguments.Normalise(element, info);
        return element;
    }
}
