using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using KScript.Documents.Maths;

namespace KScript.Documents.Text;

/// <summary>
/// Markdown read into the document's blocks with Markdig: headings open sections, and paragraphs,
/// lists, quotes, code, rules and pipe tables become their blocks. Inline text is read by
/// <see cref="InlineParser"/>, and a paragraph that is only <c>$$ … $$</c> is displayed maths.
/// </summary>
public static class MarkdownBlocks
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();

    /// <summary>The blocks of the Markdown text; <paramref name="dollarMaths"/> reads $…$ and $$…$$ as maths.</summary>
    public static List<Block> Parse(string? text, bool dollarMaths = false)
    {
        var source = (text ?? "").Replace("\r\n", "\n");
        var blocks = new List<Block>();
        // Open sections, deepest last: a heading closes those of its own level or deeper.
        var open = new List<Section>();
        foreach (var block in Markdig.Markdown.Parse(source, Pipeline))
        {
            if (block is HeadingBlock heading)
            {
                var section = new Section { Level = heading.Level, Title = InlineParser.Parse(Lines(heading, source), false, dollarMaths) };
                while (open.Count > 0 && open[^1].Level >= heading.Level) open.RemoveAt(open.Count - 1);
                (open.Count > 0 ? open[^1].Blocks : blocks).Add(section);
                open.Add(section);
                continue;
            }
            var converted = Convert(block, source, dollarMaths);
            if (converted != null) (open.Count > 0 ? open[^1].Blocks : blocks).Add(converted);
        }
        return blocks;
    }

    /// <summary>One pipe-table row, such as <c>| a | b |</c>, its cells read by <paramref name="inlines"/>.</summary>
    public static TableRow Row(string text, bool header, Func<string, List<Inline>> inlines)
    {
        var row = new TableRow { Header = header };
        var line = (text ?? "").Trim();
        if (line.StartsWith('|')) line = line[1..];
        if (line.EndsWith('|') && !line.EndsWith("\\|")) line = line[..^1];
        var cell = new System.Text.StringBuilder();
        for (int i = 0; i <= line.Length; i++)
        {
            // An escaped \| stays in the cell as a bar.
            if (i < line.Length && line[i] == '\\' && i + 1 < line.Length && line[i + 1] == '|') { cell.Append('|'); i++; continue; }
            if (i == line.Length || line[i] == '|')
            {
                row.Cells.Add(new TableCell { Inlines = inlines(cell.ToString().Trim()), Bold = header });
                cell.Clear();
                continue;
            }
            cell.Append(line[i]);
        }
        return row;
    }

    private static Block? Convert(Markdig.Syntax.Block block, string source, bool dollarMaths)
    {
        switch (block)
        {
            case ParagraphBlock p:
                var text = Lines(p, source);
                var trimmed = text.Trim();
                if (dollarMaths && trimmed.Length > 4 && trimmed.StartsWith("$$") && trimmed.EndsWith("$$"))
                {
                    var latex = trimmed[2..^2].Trim();
                    return new MathBlock { Latex = latex, Node = MathParser.Parse(latex) };
                }
                return new Paragraph { Inlines = InlineParser.Parse(text, false, dollarMaths) };
            case FencedCodeBlock f:
                return new CodeBlock { Language = string.IsNullOrEmpty(f.Info) ? null : f.Info, Text = f.Lines.ToString() };
            case Markdig.Syntax.CodeBlock c:
                return new CodeBlock { Text = c.Lines.ToString() };
            case ThematicBreakBlock:
                return new Rule();
            case QuoteBlock q:
                var quote = new Quote();
                foreach (var child in q) if (Convert(child, source, dollarMaths) is { } b) quote.Blocks.Add(b);
                return quote;
            case Markdig.Syntax.ListBlock l:
                var list = new ListBlock { Style = l.IsOrdered ? ListStyle.Number : ListStyle.Bullet };
                if (l.IsOrdered && int.TryParse(l.OrderedStart, out var start)) list.Start = start;
                foreach (var entry in l)
                {
                    var item = new ListItem();
                    if (entry is ListItemBlock itemBlock)
                        foreach (var child in itemBlock) if (Convert(child, source, dollarMaths) is { } b) item.Blocks.Add(b);
                    list.Items.Add(item);
                }
                return list;
            case Markdig.Extensions.Tables.Table t:
                var table = new Table();
                foreach (var column in t.ColumnDefinitions)
                    table.Align.Add(column.Alignment switch
                    {
                        TableColumnAlign.Center => ColumnAlign.Center,
                        TableColumnAlign.Right => ColumnAlign.Right,
                        _ => ColumnAlign.Left,
                    });
                foreach (var rowBlock in t.OfType<Markdig.Extensions.Tables.TableRow>())
                {
                    var row = new TableRow { Header = rowBlock.IsHeader };
                    foreach (var cell in rowBlock.OfType<Markdig.Extensions.Tables.TableCell>())
                        row.Cells.Add(new TableCell
                        {
                            Inlines = InlineParser.Parse(string.Join(" ", cell.OfType<LeafBlock>().Select(leaf => Lines(leaf, source).Trim())), false, dollarMaths),
                            Bold = rowBlock.IsHeader,
                        });
                    table.Rows.Add(row);
                }
                return table;
            case HtmlBlock h:
                return new Paragraph { Inlines = InlineParser.Parse(h.Lines.ToString(), true) };
            default:
                // Link reference definitions and blank lines hold nothing to show.
                return null;
        }
    }

    /// <summary>A leaf block's text as written, its lines joined by line breaks.</summary>
    private static string Lines(LeafBlock leaf, string source)
    {
        if (leaf.Inline == null && leaf.Lines.Count > 0) return leaf.Lines.ToString();
        // After inline parsing the lines are gone; the heading's or paragraph's source span is read instead.
        if (leaf is HeadingBlock h)
        {
            var line = source.Substring(h.Span.Start, h.Span.Length).Trim();
            // A setext heading is its text line, underlined by the next.
            return h.IsSetext ? line.Split('\n')[0].Trim() : line.TrimStart('#').TrimEnd('#').Trim();
        }
        // Later lines of a block inside a quote or a list item carry the container's "> " or
        // indentation, up to the column the block starts at; that is taken off each of them.
        var lines = source.Substring(leaf.Span.Start, leaf.Span.Length).Split('\n');
        for (int i = 1; i < lines.Length; i++)
        {
            int cut = 0;
            while (cut < lines[i].Length && cut < leaf.Column && lines[i][cut] is ' ' or '>' or '\t') cut++;
            lines[i] = lines[i][cut..];
        }
        return string.Join("\n", lines);
    }
}
