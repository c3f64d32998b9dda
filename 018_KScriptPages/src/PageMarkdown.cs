using KScript.Markdown;

namespace KScript.Pages;

/// <summary>Markdown in pages (.md pages and &lt;markdown&gt;), through the Markdown package's own reader: front matter, the HTML, the escaping of interpolated values, and the indent a block's lines share.</summary>
internal static class PageMarkdown
{
    public static string ToHtml(string markdown) => MarkdownText.ToHtml(markdown);

    public static string Escape(string text) => MarkdownText.Escape(text);

    /// <summary>The front matter, the body, and the line of the file the body starts on (1 without front matter).</summary>
    public static (Dictionary<string, object> Page, string Body, int StartLine) SplitFrontMatter(string text)
    {
        var (meta, body) = MarkdownText.SplitFrontMatter(text);
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n");
        var skipped = normalized.Length - body.Replace("\r\n", "\n").Length;
        return (meta, body, 1 + normalized[..Math.Max(0, skipped)].Count(c => c == '\n'));
    }

    /// <summary>Remove the indent every non-blank line shares, so an indented block isn't read as code.</summary>
    public static string Dedent(string text)
    {
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        var indent = lines.Where(l => l.Trim().Length > 0).Select(l => l.Length - l.TrimStart(' ', '\t').Length).DefaultIfEmpty(0).Min();
        return string.Join("\n", lines.Select(l => l.Length >= indent ? l[indent..] : l.TrimStart(' ', '\t'))).Trim('\n');
    }
}
