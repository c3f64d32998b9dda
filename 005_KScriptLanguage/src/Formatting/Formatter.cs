using System.Text;
using KScript.Language.Rules;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Language.Formatting;

/// <summary>Formats a document by what it is: a code file goes to <see cref="CodeFormatter"/>; markup
/// (a .ks.xml script, a page, an HTML block) keeps its elements as written and has its lines tidied.</summary>
public static class Formatter
{
    /// <summary>Formats a file, reading from its path whether it is code or markup.</summary>
    public static FormatResult Format(string text, string? path, FormatOptions? options = null) =>
        FormatDocument(text, path, MarkupParser.KindFromPath(path), MarkupParser.IsCodePath(path), options ?? FormatOptions.Default, DocumentRules.Default);

    /// <summary>Formats markup of the given kind, such as a component's HTML block.</summary>
    public static FormatResult Format(string text, DocumentKind kind, FormatOptions options, DocumentRules rules) =>
        FormatDocument(text, null, kind, false, options, rules);

    /// <summary>Formats an open document: as code when it is written in code syntax, else as markup.</summary>
    public static FormatResult FormatDocument(string text, string? path, DocumentKind kind, bool asCode, FormatOptions options, DocumentRules rules)
    {
        if (asCode) return CodeFormatter.Format(text, options, rules);

        // Markup that does not parse is not touched, the way code is not.
        var document = MarkupParser.Parse(text, kind);
        if (document.Diagnostics.FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error) is { } error)
        {
            var position = document.Source.GetPosition(error.Span.Start);
            return new FormatResult { Error = $"not formatted: line {position.Line + 1}: {error.Message}", ErrorSpan = error.Span };
        }
        // The tag layout is kept only when the result still reads as the same elements and values.
        var laidOut = LayOutTags(text, document, kind, options, rules);
        if (laidOut != text && !SameElements(document, MarkupParser.Parse(laidOut, kind)))
            laidOut = text;
        return new FormatResult { Text = TidyLines(laidOut, options) };
    }

    /// <summary>Start tags laid out by the rules: one attribute per line where a tag wraps (or, with no rule,
    /// where it runs past the print width), all on one line where a rule says inline; attribute values
    /// rewritten by the value rules.</summary>
    private static string LayOutTags(string text, MarkupDocument document, DocumentKind kind, FormatOptions options, DocumentRules rules)
    {
        var unit = options.UseTabs ? "\t" : new string(' ', Math.Max(1, options.IndentSize));
        var edits = new List<(int Start, int End, string Text)>();
        foreach (var element in document.DescendantElements())
        {
            var tag = element.StartTagSpan;
            if (element.Attributes.Count == 0 || !element.StartTagClosed || tag.End > text.Length
                || element.Attributes.Any(a => a.IsShorthand || a.IsDirective || a.Span.End > tag.End || a.Span.Start < element.NameSpan.End)) continue;
            var attributes = element.Attributes.Select(a => AttributeText(text, element, a, rules)).ToList();
            var lineStart = text.LastIndexOf('\n', Math.Max(0, tag.Start - 1)) + 1;
            var indent = new string(text[lineStart..tag.Start].TakeWhile(c => c is ' ' or '\t').ToArray());
            var closer = text[element.Attributes[^1].Span.End..tag.End].Trim();
            var oneLine = "<" + element.Name + " " + string.Join(" ", attributes) + (closer == "/>" ? " />" : closer);
            var written = text[tag.Start..tag.End];
            // A tag with one attribute keeps its layout; with more, a rule decides, else the print width.
            bool? wrap = element.Attributes.Count < 2 ? null : rules.WrapTag(element, kind)
                ?? (options.WrapAttributes ? indent.Length + oneLine.Length > options.PrintWidth : null);
            string? laid = wrap switch
            {
                true => "<" + element.Name + string.Concat(attributes.Select(a => "\n" + indent + unit + a)) + "\n" + indent + closer,
                false => oneLine,
                null => attributes.SequenceEqual(element.Attributes.Select(a => text[a.Span.Start..a.Span.End])) ? null
                    : ReplaceValues(text, element, attributes),
            };
            if (laid is not null && laid != written) edits.Add((tag.Start, tag.End, laid));
        }
        var result = new StringBuilder(text);
        foreach (var edit in edits.OrderByDescending(e => e.Start))
            result.Remove(edit.Start, edit.End - edit.Start).Insert(edit.Start, edit.Text);
        return result.ToString();
    }

    /// <summary>An attribute as written, with its value rewritten where a value rule says so.</summary>
    private static string AttributeText(string text, MarkupElement element, MarkupAttribute attribute, DocumentRules rules)
    {
        var written = text[attribute.Span.Start..attribute.Span.End];
        if (rules.FormatAttribute(element, attribute) is not { } value || attribute.Value is null) return written;
        var valueSpan = attribute.Value.SourceSpan;
        return text[attribute.Span.Start..valueSpan.Start] + value + text[valueSpan.End..attribute.Span.End];
    }

    /// <summary>The start tag as written, with only the attributes' values replaced.</summary>
    private static string ReplaceValues(string text, MarkupElement element, List<string> attributes)
    {
        var tag = element.StartTagSpan;
        var result = new StringBuilder();
        int at = tag.Start;
        for (int i = 0; i < attributes.Count; i++)
        {
            var span = element.Attributes[i].Span;
            result.Append(text, at, span.Start - at).Append(attributes[i]);
            at = span.End;
        }
        return result.Append(text, at, tag.End - at).ToString();
    }

    /// <summary>Whether two parses hold the same elements with the same attributes and values, in order.</summary>
    private static bool SameElements(MarkupDocument before, MarkupDocument after)
    {
        if (after.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error)) return false;
        static IEnumerable<string> Shape(MarkupDocument document) => document.DescendantElements()
            .Select(e => e.Name + "(" + string.Join(",", e.Attributes.Select(a => a.Name + "=" + a.ValueText)) + ")");
        return Shape(before).SequenceEqual(Shape(after));
    }

    /// <summary>The line passes that hold for any markup: trailing blanks go, runs of blank lines shrink to
    /// the allowed number, the text ends with one line break, and every break is the chosen ending.</summary>
    private static string TidyLines(string text, FormatOptions options)
    {
        var bom = text.StartsWith('\uFEFF') ? "\uFEFF" : string.Empty;
        var body = text[bom.Length..];
        var eol = options.EndOfLine switch
        {
            EndOfLine.Lf => "\n",
            EndOfLine.CrLf => "\r\n",
            _ => CodeFormatter.DominantEndOfLine(body),
        };
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var output = new StringBuilder(bom);
        int blanks = 0, written = 0;
        foreach (var raw in lines)
        {
            var line = options.TrimTrailingWhitespace ? raw.TrimEnd(' ', '\t') : raw;
            if (line.Trim().Length == 0)
            {
                blanks++;
                // Blank lines before the first content line go when blank lines are collapsed.
                if (options.CollapseBlankLines && (written == 0 || blanks > options.MaxBlankLines)) continue;
            }
            else blanks = 0;
            if (written++ > 0) output.Append(eol);
            output.Append(line);
        }
        var result = output.ToString();
        if (options.FinalNewline)
            result = result.TrimEnd('\r', '\n', ' ', '\t') + (result.Trim().Length > 0 ? eol : string.Empty);
        return result;
    }
}
