using KScript.Metadata;
using KScript.Syntax.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace KScript.Syntax;

public enum TemplateSegmentKind
{
    Text,
    Interpolation,
    /// <summary>{!…}: an interpolation whose fill is read raw.</summary>
    RawInterpolation,
    /// <summary>A bare reference: $name or @call(…).</summary>
    Reference,
    Literal = Text,
    Sliced = 100,
}

/// <summary>
/// One segment of double-quoted text as written: literal text, an {interpolation} or a bare reference.
/// {{ and }} are literal braces.
/// </summary>
public sealed class TemplateSegment
{
    public TemplateSegmentKind Kind { get; internal set; }
    public TextSpan Span { get; internal set; }
    /// <summary>For text segments: the literal characters (escapes resolved).</summary>
    public string? Text { get; internal set; }
    /// <summary>For interpolations: the contents between the braces.</summary>
    public ParseResult? Expression { get; internal set; }
    /// <summary>
    /// Null for text segments, which have no Expression.
    /// </summary>
    public ExprNode? Node => Expression?.Root;
}

public sealed class Template
{
    public List<TemplateSegment> Segments { get; } = new();
    public IEnumerable<TemplateSegment> Expressions => Segments.Where(s => s.Kind != TemplateSegmentKind.Text);
    /// <summary>
    /// Every non-text segment the parsers build carries an Expression, so this never meets a null.
    /// </summary>
    public IEnumerable<SyntaxError> Errors => Expressions.SelectMany(s => s.Expression!.Errors);
    /// <summary>A template whose whole text is one interpolation.</summary>
    public bool IsSingleInterpolation =>
        Segments.Count(s => s.Kind != TemplateSegmentKind.Text || !string.IsNullOrWhiteSpace(s.Text)) == 1 &&
        Segments.Any(s => s.Kind == TemplateSegmentKind.Interpolation);
}

public static class TemplateParser
{
    /// <summary>The cure for braces meant as text, added to the first error of an interpolation in double quotes.</summary>
    private const string LiteralBraceHint =
        " In double quotes, { } holds an expression: write {{ and }} for braces, or use 'single quotes', which keep the text as written.";

    /// <param name="text">The literal characters, escapes already resolved.</param>
    public static Template Parse(string text, bool allowBareReferences) => Parse(text, allowBareReferences, TextLiterals.None);

    /// <summary>
    /// <paramref name="literals"/>: what is kept in the literal segments as written —
    /// None reads every brace, Maths keeps \( \) and \[ \] spans, All keeps the whole text.
    /// </summary>
    public static Template Parse(string text, bool allowBareReferences, TextLiterals literals)
    {
        var template = new Template();
        var literal = new StringBuilder();
        var literalStart = 0;
        // literalStart moves to end even when nothing was pending, so the next text segment starts
        // after whatever was consumed.
        void Flush(int end)
        {
            if (literal.Length > 0)
            {
                template.Segments.Add(new TemplateSegment
                {
                    Kind = TemplateSegmentKind.Text,
                    Text = literal.ToString(),
                    Span = TextSpan.FromBounds(literalStart, end),
                });
                literal.Clear();
            }
            literalStart = end;
        }

        var i = 0;
        // Null text reads as empty and gives a template with no segments.
        text ??= string.Empty;
        // Verbatim text: one literal segment with the characters as written — no braces, no references.
        if (literals == TextLiterals.All)
        {
            if (text.Length > 0)
                template.Segments.Add(new TemplateSegment
                {
                    Kind = TemplateSegmentKind.Text,
                    Text = text,
                    Span = TextSpan.FromBounds(0, text.Length),
                });
            return template;
        }
        while (i < text.Length)
        {
            var ch = text[i];
            // A TeX span passes through as it was written: \frac{a}{b} carries {braces} that
            // hold maths, not expressions. An unclosed one runs to the end of the text.
            if (literals == TextLiterals.Maths && ch == '\\' && i + 1 < text.Length &&
                text[i + 1] is '(' or '[')
            {
                // The span keeps its closing \) or \] (found + 2). This check comes before the
                // brace checks, so braces in the span are never read: \(x^{2}\) stays whole.
                var close = text[i + 1] == '(' ? @"\)" : @"\]";
                var found = text.IndexOf(close, i + 2, System.StringComparison.Ordinal);
                var end2 = found < 0 ? text.Length : found + 2;
                literal.Append(text, i, end2 - i);
                i = end2;
                continue;
            }
            // A doubled brace gives one literal brace. A lone } is not special and falls through
            // to literal text below.
            if ((ch == '{' || ch == '}') && i + 1 < text.Length && text[i + 1] == ch)
            {
                literal.Append(ch);
                i += 2;
                continue;
            }
            if (ch == '{')
            {
                Flush(i);
                // {! sets a raw fill, which starts two characters in instead of one.
                var raw = i + 1 < text.Length && text[i + 1] == '!';
                var start = i + (raw ? 2 : 1); // {! reads its fill raw
                // Embedded reading: cut at the matching }.
                var inner = ExpressionParser.ParseEmbedded(text, start, out var close);
                // An unclosed fill runs to the end of the text.
                var segmentEnd = close < 0 ? text.Length : close + 1;
                template.Segments.Add(new TemplateSegment
                {
                    Kind = raw ? TemplateSegmentKind.RawInterpolation : TemplateSegmentKind.Interpolation,
                    Span = TextSpan.FromBounds(i, segmentEnd),
                    Expression = inner,
                });
                // Literal text resumes after the closing brace.
                i = segmentEnd;
                literalStart = i;
                continue;
            }
            // A template rule's bare reference: matched before the generic character step so the characters don't
            // also accumulate as literal text.
            if (allowBareReferences && IsBareReferenceStart(text, i))
            {
                Flush(i);
                var reference = ExpressionParser.ParseBareReference(text, i, out var end);
                template.Segments.Add(new TemplateSegment
                {
                    Kind = TemplateSegmentKind.Reference,
                    Span = TextSpan.FromBounds(i, end),
                    Expression = reference,
                });
                // Always moves forward at least one character, even if the reference reader
                // consumed nothing.
                i = System.Math.Max(end, i + 1);
                literalStart = i;
                continue;
            }
            literal.Append(ch);
            i++;
        }
        Flush(text.Length);
        return template;
    }

    /// <summary>
    /// Calls whose quoted text keeps { } as written: sql.
    /// </summary>
    public static bool KeepsText(string? callName) => callName == "sql";

    /// <summary>
    /// The double-quoted segmentation, pointed at a span of a larger script instead of at the text
    /// alone: {interpolations} and bare references $…/@… inside the quotes, with literal text
    /// joined by <see cref="LineJoins"/>. Positions are the script's own.
    /// null when the span holds no braces or references.
    /// </summary>
    public static Template? ParseQuoted(string text, int start, int end)
    {
        var template = new Template();
        var literal = new StringBuilder();
        var literalStart = start;
        void Flush(int at)
        {
            // Literal text is joined at its line breaks.
            if (literal.Length > 0)
            {
                template.Segments.Add(new TemplateSegment
                {
                    Kind = TemplateSegmentKind.Text,
                    Text = LineJoins.Join(literal.ToString()),
                    Span = TextSpan.FromBounds(literalStart, at),
                });
                literal.Clear();
            }
            literalStart = at;
        }
        var holds = false;
        var i = start;
        while (i < end)
        {
            var c = text[i];
            // An escaped character is taken literally, so \{ never opens an interpolation.
            if (Quotes.IsEscape(text, i, end, '"'))
            {
                literal.Append(text[i + 1]);
                i += 2;
                continue;
            }
            // Doubled braces alone are enough to make the result non-null.
            if ((c == '{' || c == '}') && i + 1 < end && text[i + 1] == c) { literal.Append(c); i += 2; holds = true; continue; }
            if (c == '{')
            {
                var inner = ExpressionParser.ParseEmbedded(text, i + 1, out var close);
                // A closing brace past the span's end isn't this interpolation's: read it again
                // within the span, and an unclosed one runs to the span's end.
                if (close < 0 || close >= end)
                {
                    // Reading a string cut at end keeps the matching } inside the span.
                    inner = ExpressionParser.ParseEmbedded(text[..end], i + 1, out close);
                    // Unclosed within the span: the segment runs up to and including the span's
                    // last character.
                    if (close < 0) close = end - 1;
                }
                if (inner.Errors.Count > 0)
                {
                    // The first error gets the cure for braces meant as text.
                    var first = inner.Errors[0];
                    inner.Errors[0] = new SyntaxError(first.Span,
                        first.Words + Wording.Final(LiteralBraceHint), first.Code);
                }
                Flush(i);
                template.Segments.Add(new TemplateSegment
                {
                    Kind = TemplateSegmentKind.Interpolation,
                    Span = TextSpan.FromBounds(i, close + 1),
                    Expression = inner,
                });
                i = close + 1;
                literalStart = i;
                holds = true;
                continue;
            }
            // There must be room for a name character inside the span. A reference running past
            // end stays literal text.
            if (i + 1 < end && IsBareReferenceStart(text, i))
            {
                var reference = ExpressionParser.ParseBareReference(text, i, out var referenceEnd);
                if (referenceEnd > i && referenceEnd <= end)
                {
                    Flush(i);
                    template.Segments.Add(new TemplateSegment
                    {
                        Kind = TemplateSegmentKind.Reference,
                        Span = TextSpan.FromBounds(i, referenceEnd),
                        Expression = reference,
                    });
                    i = referenceEnd;
                    literalStart = i;
                    holds = true;
                    continue;
                }
            }
            literal.Append(c);
            i++;
        }
        Flush(end);
        // Null means nothing in the span needed segmenting.
        return holds ? template : null;
    }

    /// <summary>
    /// $name, $.name / @call(…): not preceded by an identifier character or a dot (the dot then belongs to
    /// a field like row.$id) and followed by a name; a @ name must be followed by an opening bracket.
    /// </summary>
    private static bool IsBareReferenceStart(string text, int i)
    {
        var ch = text[i];
        if (ch != '$' && ch != '@') return false;
        // "$.name" skips the dot, so the name starts two characters in.
        var nameStart = i + (ch == '$' && i + 1 < text.Length && text[i + 1] == '.' ? 2 : 1);
        if (nameStart >= text.Length || !Lexer.IsIdentStart(text[nameStart])) return false;
        // "row.$id" and "a$b" are text, not references.
        if (i > 0 && (Lexer.IsIdentChar(text[i - 1]) || text[i - 1] == '.')) return false;
        if (ch == '$') return true;
        // An @ reference needs its name immediately followed by '(', so "@now" on its own stays
        // text.
        var nameEnd = i + 1;
        while (nameEnd < text.Length && Lexer.IsIdentChar(text[nameEnd])) nameEnd++;
        return nameEnd < text.Length && text[nameEnd] == '(';
    }
}
