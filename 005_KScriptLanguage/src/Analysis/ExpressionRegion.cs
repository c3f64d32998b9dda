using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// A stretch of decoded source that holds KScript: a plain expression or a template, with its parse
/// and scope.
/// </summary>
public sealed class ExpressionRegion
{
    public RegionKind Kind { get; internal set; }
    public DecodedText Source { get; internal set; }
    public ParseResult Parse { get; internal set; }
    public Template Template { get; internal set; }
    public MarkupElement Element { get; internal set; }
    public MarkupAttribute Attribute { get; internal set; }
    public Scope Scope { get; internal set; }

    public TextSpan SourceSpan => Source.SourceSpan;

    /// <summary>
    /// Spans within the decoded <see cref="SourceSpan"/> that hold KScript code: the whole
    /// text outside templates, each template segment's inner code inside one.
    /// </summary>
    public IEnumerable<TextSpan> CodeSpans
    {
        get
        {
            // Outside a template, the whole decoded value is code.
            if (Kind != RegionKind.Template)
            {
                yield return new TextSpan(0, Source.Value.Length);
                yield break;
            }
            foreach (var segment in Template.Expressions)
            {
                if (segment.Kind == TemplateSegmentKind.Reference)
                {
                    // An assignment segment's span is already pure code.
                    yield return segment.Span;
                    continue;
                }
                // This skips the opening delimiter: two characters for an output segment, one
                // otherwise.
                var innerStart = segment.Span.Start
                    + (segment.Kind == TemplateSegmentKind.RawInterpolation ? 2 : 1);
                var lastClosingBrace = segment.Span.Start + 1;
                // A trailing `}` is trimmed only when it really is there and within the text.
                var closingLength = segment.Span.End <= Source.Value.Length
                    && segment.Span.End > 0 && Source.Value[segment.Span.End - 1] == '}' ? 1 : 0;
                // The code's own bounds — never past the real closing brace, and never ending
                // before the segment's first character.
                var innerEnd = segment.Span.End - closingLength;
                // The end never falls before Start + 1. For example, an output segment spanning
                // 10..20 and ending in `}` yields 12..19.
                yield return TextSpan.FromBounds(innerStart, Math.Max(lastClosingBrace, innerEnd));
            }
        }
    }

    /// <summary>Parsed KScript statements in this region.</summary>
    public IEnumerable<ExprNode> Nodes =>
        Kind == RegionKind.Template
            ? Template.Expressions.Select(s => s.Node!).Where(n => n is not null)
            : Parse.Nodes;
}
