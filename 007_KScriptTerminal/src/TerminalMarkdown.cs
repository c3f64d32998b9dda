/*
 * Renders Markdown text for a terminal. The text is tidied, parsed by Markdig with the shared
 * pipeline, and walked by a recursive Renderer that appends to a single StringBuilder. Blocks end
 * with a blank line and carry an indent prefix. List items and quotes are first rendered by a
 * nested Renderer into their own builder, then prefixed line by line. Inline nodes become strings
 * wrapped in ANSI codes only when colour is on, and tables are laid out from measured visible cell
 * widths.
 */
using System.Text;
using KScript.Markdown;
using KScript.Output;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Helpers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace KScript.Terminal;

/// <summary>
/// Renders the Markdown AST with ANSI styling (§20.3) — what `show` prints on a terminal.
/// </summary>
public static class TerminalMarkdown
{
    /// <summary>Renders the Markdown to a terminal string; when <paramref name="colour"/> is false the
    /// output is plain GitHub-style text (same as the document view).</summary>
    public static string Render(string markdown, bool colour) =>
        Render(Markdig.Markdown.Parse(TextLayoutOf(markdown), MarkdownText.Pipeline), colour);

    internal static string Render(MarkdownDocument doc, bool colour)
    {
        var output = new StringBuilder();
        new Renderer(output, colour).Blocks(doc, string.Empty);
        // Every block ends with newlines, so the trailing ones left by the last block are removed.
        return output.ToString().TrimEnd('\n');
    }

    static string TextLayoutOf(string markdown) =>
        KScript.Runtime.TextLayout.Tidy(markdown ?? string.Empty);

    sealed class Renderer
    {
        readonly StringBuilder _out;
        readonly bool _colour;

        public Renderer(StringBuilder output, bool colour)
        {
            _out = output;
            _colour = colour;
        }

        /// <summary>
        /// Colour is decided only here. With colour off, each styled piece is returned unchanged,
        /// so the layout matches the coloured output.
        /// </summary>
        string Style(string text, string code) => _colour ? Ansi.Wrap(text, code) : text;

        void Gap()
        {
            // Adds a newline unless the output is empty or already ends with a blank line, so a
            // heading always follows a blank line without getting two.
            if (_out.Length > 0 && !_out.ToString().EndsWith("\n\n", StringComparison.Ordinal))
            {
                _out.Append('\n');
            }
        }

        public void Blocks(ContainerBlock container, string indent)
        {
            foreach (Block block in container)
            {
                Block(block, indent);
            }
        }

        void Block(Block block, string indent)
        {
            switch (block)
            {
                case HeadingBlock heading:
                    Gap();
                    string text = Inlines(heading.Inline);
                    // A level-1 heading is bold and underlined ("1;4"); every other level is bold
                    // only.
                    _out.Append(indent).Append(heading.Level == 1 ? Style(text, "1;4") : Style(text, "1")).Append("\n\n");
                    break;
                case ParagraphBlock paragraph:
                    _out.Append(Indent(Inlines(paragraph.Inline), indent)).Append("\n\n");
                    break;
                case ListBlock list:
                    // The number comes from OrderedStart and falls back to 1 when it does not
                    // parse. For example, a list starting "3." is numbered 3, 4, 5.
                    int number = int.TryParse(list.OrderedStart, out int start) ? start : 1;
                    foreach (Block item in list)
                    {
                        if (item is not ListItemBlock listItem)
                        {
                            continue;
                        }
                        string marker = list.IsOrdered ? $"{number++}. " : "• ";
                        var body = new StringBuilder();
                        // The nested renderer uses an empty indent, so the outer indent is applied
                        // once, in the loop below.
                        new Renderer(body, _colour).Blocks(listItem, string.Empty);
                        // Blank lines inside an item collapse, so a loose item's paragraphs become
                        // consecutive lines. Continuation lines are padded to the marker width,
                        // for example four spaces after "10. ".
                        string[] bodyLines = body.ToString().TrimEnd('\n').Replace("\n\n", "\n").Split('\n');
                        string pad = new string(' ', marker.Length);
                        for (int i = 0; i < bodyLines.Length; i++)
                        {
                            _out.Append(indent).Append(i == 0 ? marker : pad).Append(bodyLines[i]).Append('\n');
                        }
                    }
                    _out.Append('\n');
                    break;
                case QuoteBlock quote:
                    var quoted = new StringBuilder();
                    new Renderer(quoted, _colour).Blocks(quote, string.Empty);
                    // Only trailing newlines are trimmed, so blank lines inside the quote also get
                    // the grey bar.
                    foreach (string line in quoted.ToString().TrimEnd('\n').Split('\n'))
                    {
                        _out.Append(indent).Append(Style("│ ", "90")).Append(line).Append('\n');
                    }
                    _out.Append('\n');
                    break;
                case FencedCodeBlock or CodeBlock:
                    var code = (LeafBlock)block;
                    // The backing Lines array can be longer than Count, so only the first Count
                    // entries are real lines.
                    foreach (StringLine line in code.Lines.Lines.Take(code.Lines.Count))
                    {
                        _out.Append(indent).Append("    ").Append(Style(line.ToString(), "36")).Append('\n');
                    }
                    _out.Append('\n');
                    break;
                case ThematicBreakBlock:
                    _out.Append(indent).Append(Style(new string('─', 40), "90")).Append("\n\n");
                    break;
                case Table table:
                    RenderTable(table, indent);
                    break;
                case HtmlBlock html:
                    // Raw HTML is copied line for line, unstyled.
                    _out.Append(indent).Append(string.Join("\n", html.Lines.Lines.Take(html.Lines.Count).Select(l => l.ToString()))).Append("\n\n");
                    break;
                // This case has to stay after the list, quote and table cases, which are also
                // containers and would otherwise be subsumed. Other containers render their
                // children at the same indent.
                case ContainerBlock container:
                    Blocks(container, indent);
                    break;
                case LeafBlock leaf:
                    // Other leaf blocks with inline content print like paragraphs; leaves without
                    // inlines produce nothing.
                    if (leaf.Inline is not null)
                    {
                        _out.Append(Indent(Inlines(leaf.Inline), indent)).Append("\n\n");
                    }
                    break;
            }
        }

        /// <summary>
        /// Prefixes every line, including those created by hard line breaks inside the text.
        /// </summary>
        static string Indent(string text, string indent) => indent.Length == 0
            ? text
            : string.Join("\n", text.Split('\n').Select(l => indent + l));

        string Inlines(ContainerInline? inline)
        {
            if (inline is null)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            foreach (Inline node in inline)
            {
                Inline(node, sb);
            }
            return sb.ToString();
        }

        void Inline(Inline inline, StringBuilder sb)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    sb.Append(literal.Content.ToString());
                    break;
                case CodeInline code:
                    sb.Append(Style(code.Content, "36"));
                    break;
                case MathInline math:
                    sb.Append(Style(math.Content.ToString(), "36"));
                    break;
                case EmphasisInline emphasis:
                    string inner = Inlines(emphasis);
                    // A '~' delimiter gives strikethrough (9), two or more other delimiters give
                    // bold, and a single delimiter gives italic (3).
                    sb.Append(emphasis.DelimiterChar == '~' ? Style(inner, "9")
                        : emphasis.DelimiterCount >= 2 ? Style(inner, "1") : Style(inner, "3"));
                    break;
                case LinkInline link:
                    string label = Inlines(link);
                    if (link.IsImage)
                    {
                        // An image shows its alt text in brackets, or "[image]" when it has none.
                        sb.Append('[').Append(label.Length > 0 ? label : "image").Append(']');
                    }
                    else if (string.IsNullOrEmpty(link.Url) || label == link.Url)
                    {
                        // The URL is left out when it is empty or equal to the label, so it is not
                        // printed twice.
                        sb.Append(Style(label, "4"));
                    }
                    else
                    {
                        sb.Append(Style(label, "4")).Append(' ').Append(Style("(" + link.Url + ")", "90"));
                    }
                    break;
                // A bare URL / <address> is underlined, exactly like `[url](url)` (§20.3).
                case AutolinkInline autolink:
                    sb.Append(Style(autolink.Url, "4"));
                    break;
                case TaskList task:
                    sb.Append(task.Checked ? "[x]" : "[ ]");
                    break;
                case LineBreakInline:
                    sb.Append('\n');
                    break;
                case HtmlEntityInline entity:
                    sb.Append(entity.Transcoded.ToString());
                    break;
                // Inline HTML tags are dropped entirely.
                case HtmlInline:
                    break;
                // This case has to follow the emphasis and link cases, which are containers
                // themselves.
                case ContainerInline container:
                    sb.Append(Inlines(container));
                    break;
            }
        }

        void RenderTable(Table table, string indent)
        {
            var rows = new List<List<string>>();
            foreach (TableRow row in table)
            {
                var cells = new List<string>();
                foreach (TableCell cell in row)
                {
                    // Only a paragraph that is the cell's first block supplies its text; any other
                    // cell renders empty.
                    cells.Add(Inlines(cell.FirstOrDefault<Block>() is ParagraphBlock p ? p.Inline : null));
                }
                rows.Add(cells);
            }
            if (rows.Count == 0)
            {
                return;
            }
            // The column count is the widest row's, and shorter rows are padded with empty cells
            // when printed.
            int columns = rows.Max(r => r.Count);
            var widths = new int[columns];
            for (int c = 0; c < columns; c++)
            {
                // A column's width is the largest visible length of its cells. For example, rows
                // ["Name","Age"] and ["Bob","42"] give widths 4 and 3.
                widths[c] = rows.Max(r => c < r.Count ? CliStyle.VisibleLength(r[c]) : 0);
            }
            var ruler = string.Join("  ", widths.Select(w => new string('─', w)));
            for (int i = 0; i < rows.Count; i++)
            {
                // The local function captures the row index i, so each call pads a cell of the
                // current row to its column width.
                string cell(int c) => CliStyle.Pad(c < rows[i].Count ? rows[i][c] : string.Empty, widths[c]);
                _out.Append(indent).Append(string.Join("  ", Enumerable.Range(0, columns).Select(cell))).Append('\n');
                if (i == 0)
                {
                    // The first row is treated as the header and is followed by a grey ruler of
                    // matching column widths.
                    _out.Append(indent).Append(Style(ruler, "90")).Append('\n');
                }
            }
            _out.Append('\n');
        }
    }
}
