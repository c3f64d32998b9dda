using System.Text.RegularExpressions;
using KScript.Language.Rules;
using KScript.Syntax.Markup;

namespace KScript.Language.Formatting;

/// <summary>
/// Formats a whole document the way the editor and kscript fmt do: code through
/// <see cref="CodeFormatter"/>; markup (.ks.xml, pages) only in its whitespace, since its tags are
/// left as written: trailing spaces, runs of blank lines, the final newline and line endings.
/// </summary>
public static class Formatter
{
    public static FormatResult FormatDocument(string text, string? path, DocumentKind kind, bool asCode, FormatOptions options, DocumentRules rules)
    {
        if (asCode)
        {
            return CodeFormatter.Format(text, options, rules);
        }
        var eol = options.EndOfLine switch
        {
            EndOfLine.Lf => "\n",
            EndOfLine.CrLf => "\r\n",
            _ => text.Contains("\r\n") ? "\r\n" : "\n",
        };
        var lines = text.Replace("\r\n", "\n").Split('\n').AsEnumerable();
        if (options.TrimTrailingWhitespace)
        {
            lines = lines.Select(line => line.TrimEnd(' ', '\t'));
        }
        var result = string.Join("\n", lines);
        if (options.CollapseBlankLines)
        {
            // more than MaxBlankLines empty lines in a row become MaxBlankLines
            var most = Math.Max(0, options.MaxBlankLines);
            result = Regex.Replace(result, "\n{" + (most + 2) + ",}", new string('\n', most + 1));
        }
        if (options.FinalNewline && result.Length > 0)
        {
            result = result.TrimEnd('\n') + "\n";
        }
        return new FormatResult { Text = result.Replace("\n", eol) };
    }
}
