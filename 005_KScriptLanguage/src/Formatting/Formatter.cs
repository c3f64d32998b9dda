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
        options ??= FormatOptions.Default;
        rules ??= DocumentRules.Default;
        text ??= string.Empty;
        if (asCode) return CodeFormatter.Format(text, options, rules);

        // Markup that does not parse is not touched, the way code is not.
        var document = MarkupParser.Parse(text, kind);
        if (document.Diagnostics.FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error) is { } error)
        {
            var position = document.Source.GetPosition(error.Span.Start);
            return new FormatResult { Error = $"not formatted: line {position.Line + 1}: {error.Message}", ErrorSpan = error.Span };
        }
        return new FormatResult { Text = TidyLines(text, options) };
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
            _ => body.Split('\n').Count(l => l.EndsWith('\r')) * 2 > body.Count(c => c == '\n') ? "\r\n" : "\n",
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
