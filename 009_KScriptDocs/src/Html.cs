using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Syntax.Markup;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;

namespace KScript.Docs;

/// <summary>
/// Markdown rendering and the small pieces of page-building the docs share.
/// Markdown goes through one Markdig pipeline so headings get the same anchors
/// on every page.
/// </summary>
internal static class Html
{
    /// <summary>
    /// Null becomes empty. "&amp;" is replaced first so the entities the later replacements add are
    /// not escaped again. With both quote kinds escaped, the result fits inside a quoted attribute.
    /// </summary>
    public static string H(string text)
    {
        return (text ?? string.Empty)
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }

    public static readonly MarkdownPipeline Pipeline = BuildPipeline();

    private static readonly Regex CodeSpan = new Regex(@"<code>[^<]*</code>", RegexOptions.Compiled);

    private static MarkdownPipeline BuildPipeline()
    {
        MarkdownPipelineBuilder builder = new MarkdownPipelineBuilder().UseAutoIdentifiers(AutoIdentifierOptions.GitHub).UseAdvancedExtensions();
        // Without the generic attributes extension, braces at the end of a heading or line stay as
        // text instead of being read as attributes.
        builder.Extensions.RemoveAll(extension => extension is Markdig.Extensions.GenericAttributes.GenericAttributesExtension);
        return builder.Build();
    }

    /// <summary>Renders a line of Markdown, without the paragraph around it when it is a single paragraph.</summary>
    public static string Inline(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return string.Empty;
        }

        // Angle brackets outside backticks are text, not tags; inside a code
        // span the renderer escapes them itself.
        string[] spans = markdown.Trim().Split('`');
        // Splitting on backticks leaves the text outside code spans at even indexes. "a<b `x<y` c"
        // gives "a<b ", "x<y" and " c", and only the first and last are escaped.
        for (int n = 0; n < spans.Length; n += 2)
        {
            spans[n] = spans[n].Replace("<", "&lt;").Replace(">", "&gt;");
        }
        string html = Markdig.Markdown.ToHtml(string.Join("`", spans), Pipeline).Trim();
        // A second "<p>" means several paragraphs, which keep their tags. The cut drops 3
        // characters for "<p>" and 4 for "</p>", so "<p>hi</p>" becomes "hi".
        if (html.StartsWith("<p>", System.StringComparison.Ordinal) && html.EndsWith("</p>", System.StringComparison.Ordinal) && html.IndexOf("<p>", 3, System.StringComparison.Ordinal) < 0)
        {
            html = html.Substring(3, html.Length - 7);
        }
        // Only code spans with no tag inside match. Bars outside code spans are left as they are.
        return CodeSpan.Replace(html, match => BreakAtBars(match.Value));
    }

    /// <summary>Lets the browser wrap a code span that lists several names at its bars.</summary>
    public static string BreakAtBars(string html)
    {
        return html.Replace("|", "|<wbr>");
    }

    /// <summary>The plain text of rendered html.</summary>
    public static string Text(string html)
    {
        // Tags become spaces so words in neighbouring elements don't run together. Entities are
        // decoded only after the tags are gone, so an escaped "&lt;" in the text is never taken
        // for a tag. Runs of whitespace then collapse to one space.
        string stripped = Regex.Replace(html ?? string.Empty, @"<[^>]+>", " ");
        return Regex.Replace(WebUtility.HtmlDecode(stripped), @"\s+", " ").Trim();
    }

    /// <summary>Both notations, each in its own span, or the one text when they are the same.</summary>
    public static string Dual(string xml, string kscript)
    {
        if (xml == kscript)
        {
            return xml;
        }
        return "<span class=\"f-xml\">" + xml + "</span><span class=\"f-ks\">" + kscript + "</span>";
    }

    /// <summary>A heading anchor: lower case, with spaces and punctuation as single hyphens.</summary>
    public static string Slug(string text)
    {
        StringBuilder sb = new StringBuilder();
        string lower = (text ?? string.Empty).ToLowerInvariant();
        foreach (char c in lower)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
            }
            else if (c == ' ' || c == '-' || c == '_' || c == '.')
            {
                // Space, hyphen, underscore and dot become one hyphen, never at the start or twice
                // in a row. Other characters are dropped, so "Hello, World!" gives "hello-world".
                if (sb.Length > 0 && sb[sb.Length - 1] != '-')
                {
                    sb.Append('-');
                }
            }
        }
        return sb.ToString().Trim('-');
    }

    private static readonly Dictionary<string, string> LanguageNames = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        ["xml"] = "XML", ["kscript"] = ".kscript", ["html"] = "HTML page", ["sh"] = "Shell", ["powershell"] = "PowerShell",
        ["json"] = "JSON", ["jsonc"] = "JSON", ["yaml"] = "YAML", ["css"] = "CSS", ["text"] = "Text",
    };

    /// <summary>The button on a convertible block that opens it in the playground.</summary>
    internal const string OpenInPlayground = "<button type=\"button\" class=\"link open-playground\" title=\"Edit and run this in the playground\">Open in playground</button>";

    /// <summary>A `cmd  # what it does` line.</summary>
    private static readonly Regex CommentedCommand = new Regex(@"^((?:kscript|claude)\s\S.*?)\s+#\s+(\S.*)$", RegexOptions.Compiled);

    /// <summary>
    /// Commands as a dev expects them: the command in monospace, what it does
    /// beside it, rather than the two words in a sentence for every line.
    /// </summary>
    public static string Commands(IEnumerable<(string Read, string Does)> examples)
    {
        // The rows go into a list because they are walked twice: once for their length and once to
        // write them.
        List<(string Read, string Does)> rows = examples.ToList();
        // A command the table would wrap is too long for its cell next to the
        // prose, so those rows stack: command above what it does, full width.
        string stack = rows.Any(row => row.Read.Length > LongCommand) ? " stacked" : string.Empty;
        StringBuilder table = new StringBuilder("<div class=\"table commands" + stack + "\"><table><thead><tr><th>Command</th><th>What it does</th></tr></thead><tbody>");
        foreach ((string read, string does) in rows)
        {
            table.Append("<tr><td><code class=\"sh\">").Append(H(read)).Append("</code></td><td>").Append(Inline(does)).Append("</td></tr>");
        }
        return table.Append("</tbody></table></div>").ToString();
    }

    /// <summary>
    /// One command longer than 44 characters stacks the whole table, not just its row.
    /// </summary>
    const int LongCommand = 44;

    /// <summary>
    /// Reads a command block as a table, or null when any line is not a
    /// `cmd  # what it does` line.
    /// </summary>
    public static string CommandTable(string code)
    {
        List<(string Read, string Does)> rows = new List<(string Read, string Does)>();
        foreach (string line in code.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            Match commented = CommentedCommand.Match(line);
            if (!commented.Success)
            {
                return null;
            }
            string does = commented.Groups[2].Value;
            // The lazy command part makes the first " # " the split. The description gets a
            // capital first letter and a full stop unless it ends with "." or ")": "runs it"
            // becomes "Runs it.". The pattern needs a non-space there, so it is never empty.
            rows.Add((commented.Groups[1].Value, char.ToUpperInvariant(does[0]) + does.Substring(1) + (does.EndsWith('.') || does.EndsWith(')') ? "" : ".")));
        }
        return rows.Count > 0 ? Commands(rows) : null;
    }

    public static string Code(string code, string language)
    {
        // A sample a reader can convert is shown in both notations, with tabs
        // to switch between them.
        string notation = (language ?? string.Empty).ToLowerInvariant();
        if (notation == "xml" || notation == "kscript")
        {
            string other = notation == "xml" ? "kscript" : "xml";
            string converted = Docs.Playground.Convert(code.Replace("\r\n", "\n").TrimEnd('\n') + "\n", other);
            if (converted != null)
            {
                // The pair always lists XML first and .kscript second, whichever notation the
                // sample was written in.
                string written = notation == "xml" ? code : converted;
                string swapped = notation == "xml" ? converted : code;
                return "<div class=\"code-pair\">" + Single(written, "xml", paired: true) + Single(swapped, "kscript", paired: true) + "</div>";
            }
        }
        // When the conversion fails, or the language is another one, the sample shows alone.
        return Single(code, language);
    }

    internal static string Single(string code, string language, bool paired = false)
    {
        language = string.IsNullOrEmpty(language) ? "text" : language.ToLowerInvariant();
        string name = LanguageNames.TryGetValue(language, out string mapped) ? mapped : language;
        bool convertible = language == "xml" || language == "kscript";
        StringBuilder sb = new StringBuilder();
        sb.Append("<div class=\"code\" data-lang=\"").Append(H(language)).Append("\">");
        sb.Append("<div class=\"code-bar\">");
        if (paired)
        {
            // The notation is a switch the reader flips, not a label for what follows.
            sb.Append("<span class=\"fmt-tabs\" role=\"group\" aria-label=\"Format\">");
            foreach (string notation in new[] { "kscript", "xml" })
            {
                sb.Append($"<button type=\"button\" data-format=\"{notation}\" aria-pressed=\"{(notation == language ? "true" : "false")}\">{(notation == "xml" ? "XML" : ".kscript")}</button>");
            }
            sb.Append("</span>");
        }
        else
        {
            sb.Append("<span class=\"code-lang\">").Append(H(name)).Append("</span>");
        }
        sb.Append("<span class=\"code-actions\">");
        if (convertible)
        {
            sb.Append(OpenInPlayground);
        }
        sb.Append("<button type=\"button\" class=\"link copy\" title=\"Copy to the clipboard\">Copy</button>");
        sb.Append("</span></div>");
        // Trailing line breaks are dropped so the block does not end with an empty line.
        sb.Append("<pre><code class=\"hl lang-").Append(H(language)).Append("\">").Append(H(code.TrimEnd('\n', '\r'))).Append("</code></pre></div>");
        return sb.ToString();
    }

    /// <summary>
    /// A code sample that can be edited and run. The block carries the example in
    /// both the XML and kscript notations for the playground
    /// (see <see cref="Playground"/>).
    /// </summary>
    public static string Try(string code, string format = "xml", string title = null, string input = null)
    {
        format = format == "kscript" ? "kscript" : "xml";
        code = code.Replace("\r\n", "\n").TrimEnd('\n') + "\n";
        // Both notations go into the data attributes the playground reads.
        string xml = format == "xml" ? code : Docs.Playground.Convert(code, "xml");
        string kscript = format == "kscript" ? code : Docs.Playground.Convert(code, "kscript");

        StringBuilder sb = new StringBuilder();
        // The block itself shows the example in its own notation.
        sb.Append("<div class=\"try\" data-format=\"").Append(format).Append('"');
        if (xml != null)
        {
            sb.Append(" data-xml=\"").Append(Html.H(xml)).Append('"');
        }
        if (kscript != null)
        {
            sb.Append(" data-kscript=\"").Append(Html.H(kscript)).Append('"');
        }
        if (title != null)
        {
            sb.Append(" data-title=\"").Append(Html.H(title)).Append('"');
        }
        if (input != null)
        {
            sb.Append(" data-input=\"").Append(Html.H(input)).Append('"');
        }
        sb.Append('>');
        sb.Append(Html.Single(code, format));
        sb.Append("</div>");
        return sb.ToString();
    }
}
