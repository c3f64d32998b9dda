/*
 * Turns a Document into a single Markdown string. Write creates a fresh writer, whose constructor
 * resolves references, citations and footnotes once. Build then appends the title block, abstract,
 * keywords, body and footnote definitions to one shared StringBuilder. Block dispatches on each
 * block kind and recurses through Blocks with an indent prefix, which is how list items and quotes
 * nest. Inlines renders inline runs to a separate string that callers splice in. Literal text goes
 * through EscapeText so it cannot turn into Markdown or MathJax syntax.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Documents.Maths;
using KScript.Documents.Text;

namespace KScript.Documents.Export;

/// Writes a document as Markdown. Mathematics becomes MathJax's <c>$…$</c> and <c>$$…$$</c>;
/// references, citations and footnotes are resolved before writing.
public sealed class MarkdownWriter
{
    private readonly Document doc;
    /// <summary>
    /// Filled before Build runs; it supplies footnotes, the section list, cited sources and
    /// reference targets.
    /// </summary>
    private readonly Resolved resolved;
    private readonly string outputDirectory;
    /// <summary>
    /// Shared output buffer; list rendering rewinds its Length, so all block output must be
    /// appended here in order.
    /// </summary>
    private readonly StringBuilder sb = new();

    private MarkdownWriter(Document doc, string outputDirectory)
    {
        this.doc = doc;
        this.outputDirectory = outputDirectory;
        resolved = Resolver.Resolve(doc);
    }

    /// <summary>
    /// The output directory defaults to the document's base directory and is used only to make
    /// figure paths relative.
    /// </summary>
    public static string Write(Document doc, string? outputDirectory = null)
        => new MarkdownWriter(doc, outputDirectory ?? doc.BaseDirectory).Build();

    private string Build()
    {
        if (doc.Style.ShowTitle && doc.Title is not null)
        {
            sb.Append("# ").Append(EscapeText(doc.Title)).Append("\n\n");
            if (doc.Subtitle is not null)
                sb.Append('*').Append(EscapeText(doc.Subtitle)).Append("*\n\n");
            if (doc.Authors.Count > 0)
                sb.Append(string.Join(", ", doc.Authors.Select(a =>
                    EscapeText(a.Affiliation is null ? a.Name : a.Name + " (" + a.Affiliation + ")")))).Append("\n\n");
            if (doc.Date is not null)
                sb.Append(EscapeText(doc.Date)).Append("\n\n");
        }

        if (doc.Abstract.Count > 0)
        {
            // The label stays on the line of the first abstract paragraph, because Blocks with an
            // empty indent starts writing straight after it.
            sb.Append("**Abstract.** ");
            Blocks(doc.Abstract, string.Empty);
        }
        if (doc.Keywords.Count > 0)
            sb.Append("**Keywords:** ").Append(EscapeText(string.Join(", ", doc.Keywords))).Append("\n\n");

        Blocks(doc.Blocks, string.Empty);

        if (resolved.Footnotes.Count > 0)
        {
            // Definitions are gathered at the end in resolved order, e.g. "[^3]: text", matching
            // the "[^3]" markers written by Inlines.
            foreach (var fn in resolved.Footnotes)
                sb.Append("[^").Append(fn.Number).Append("]: ").Append(Inlines(fn.Children)).Append('\n');
            sb.Append('\n');
        }

        // Every block leaves a trailing blank line; trimming and adding one newline ends the
        // output with exactly one.
        return sb.ToString().TrimEnd() + "\n";
    }

    // A shown title takes the `#` level, so content headings shift one level down.
    private int HeadingOffset => doc.Style.ShowTitle && doc.Title is not null ? 1 : 0;

    /// <summary>
    /// The indent is prefixed to each emitted line: spaces to continue a list item, "&gt; " inside
    /// quotes, or both when nested.
    /// </summary>
    private void Blocks(IEnumerable<Block> blocks, string indent)
    {
        foreach (var block in blocks)
            Block(block, indent);
    }

    private void Line(string indent, string text) => sb.Append(indent).Append(text).Append('\n');

    private void Block(Block block, string indent)
    {
        switch (block)
        {
            case Section section:
                // Clamped to six, Markdown's deepest heading; a level-1 section under a shown
                // title becomes "##".
                sb.Append(new string('#', Math.Min(6, section.Level + HeadingOffset))).Append(' ');
                if (section.Number is not null)
                    sb.Append(section.Number).Append(' ');
                sb.Append(Inlines(section.Title));
                // The "{#id}" attribute gives the anchor that section references and contents
                // entries link to as "(#id)".
                if (section.Id is not null)
                    sb.Append(" {#").Append(section.Id).Append('}');
                sb.Append("\n\n");
                Blocks(section.Blocks, indent);
                break;

            case Paragraph paragraph:
                var text = Inlines(paragraph.Inlines);
                if (paragraph.Bold)
                    text = "**" + text + "**";
                // Splitting on newlines, including those from hard breaks, gives every line the
                // indent, so the paragraph stays inside its list item or quote.
                foreach (var raw in text.Split('\n'))
                    Line(indent, raw);
                // The indent is trimmed for the separator, so inside a quote it writes a bare ">"
                // and keeps the quote continuous.
                sb.Append(indent.TrimEnd()).Append('\n');
                break;

            case ListBlock list:
                for (int i = 0; i < list.Items.Count; i++)
                {
                    // Ordered markers count from Start, e.g. Start 3 gives "3. ", "4. "; the
                    // marker width sets the child indentation.
                    string marker = list.Ordered ? list.Start + i + ". " : "- ";
                    // The item is rendered first with spaces in place of the marker, captured,
                    // then cut from the buffer so the first line's padding can be swapped for the
                    // marker.
                    int start = sb.Length;
                    Blocks(list.Items[i].Blocks, indent + new string(' ', marker.Length));
                    // Trailing blank lines from the item's blocks are dropped, so items sit tight;
                    // one blank line follows the whole list.
                    string item = sb.ToString(start, sb.Length - start).TrimEnd();
                    sb.Length = start;

                    // With an empty indent and "1. ", child lines begin with three spaces; cutting
                    // three characters leaves the first line's text, and later lines keep their
                    // padding. Shorter output, such as an empty item, falls back to TrimStart.
                    var body = item.Length >= indent.Length + marker.Length
                        ? item[(indent.Length + marker.Length)..] : item.TrimStart();
                    sb.Append(indent).Append(marker).Append(body).Append('\n');
                }
                sb.Append('\n');
                break;

            case Table table:
                // A table without rows writes nothing, not even its caption.
                if (table.Rows.Count == 0)
                    break;
                if (table.Caption is not null)
                    Line(indent, $"**Table {table.Number}:** {Inlines(table.Caption)}\n");

                int columns = table.ColumnCount;
                // Builds one pipe row. A cell spanning n columns adds n-1 empty cells, and short
                // rows are padded to ColumnCount; e.g. spans 2+1 in three columns give "| a |  | b
                // |".
                string Cells(TableRow row)
                {
                    var cells = new List<string>();
                    foreach (var cell in row.Cells)
                    {
                        // Only pipes not already escaped get a backslash; this catches pipes from
                        // code spans, links and math. Newlines become spaces because a table row
                        // must stay on one line.
                        var content = UnescapedPipe.Replace(Inlines(cell.Inlines), @"\|").Replace("\n", " ");
                        if (cell.Bold)
                            content = "**" + content + "**";
                        cells.Add(content);
                        for (int i = 1; i < cell.Span; i++)
                            cells.Add(string.Empty);
                    }
                    while (cells.Count < columns)
                        cells.Add(string.Empty);
                    return "| " + string.Join(" | ", cells) + " |";
                }

                var rows = table.Rows;
                bool hasHeader = rows.Count > 0 && rows[0].Header;

                // Markdown tables need a header row, so a blank one is written when the first row
                // is not a header.
                Line(indent, hasHeader ? Cells(rows[0]) : "| " + string.Join(" | ", Enumerable.Repeat(" ", columns)) + " |");
                // The delimiter row sets alignment; Left and any other value both use " --- ".
                Line(indent, "|" + string.Join("|", Enumerable.Range(0, columns).Select(c => (table.AlignOf(c) switch
                {
                    ColumnAlign.Center => " :---: ",
                    ColumnAlign.Right => " ---: ",
                    _ => " --- "
                }))) + "|");
                foreach (var row in rows.Skip(hasHeader ? 1 : 0))
                    Line(indent, Cells(row));
                sb.Append('\n');
                break;

            case Figure figure:
                // The source is resolved against the document's base directory, then made relative
                // to the output directory with forward slashes; e.g. base /d, output /d/out and
                // img/a.png give ../img/a.png.
                var rel = Path.GetRelativePath(outputDirectory, Path.GetFullPath(Path.Combine(doc.BaseDirectory, figure.Source)))
                    .Replace('\\', '/');
                // Alt text is the caption as plain text, or else the file name without its
                // extension.
                var alt = figure.Caption is not null ? InlineParser.Plain(figure.Caption) : Path.GetFileNameWithoutExtension(figure.Source);
                Line(indent, $"![{alt}]({rel.Replace(" ", "%20")})");
                sb.Append('\n');
                if (figure.Caption is not null)
                    Line(indent, $"*Figure {figure.Number}: {Inlines(figure.Caption)}*\n");
                break;

            case MathBlock math:
                Line(indent, "$$");
                // Numbered equations carry \tag{n}, so MathJax shows the document's own number.
                Line(indent, MathLatex.Write(math.Node) + (math.Numbered ? $" \\tag{{{math.Number}}}" : string.Empty));
                Line(indent, "$$");
                sb.Append('\n');
                break;

            case CodeBlock code:
                // Fence one backtick longer than any run inside, so the block can carry a fenced
                // example verbatim.
                int longest = 0, run = 0;
                for (int i = 0; i < code.Text.Length; i++)
                {
                    run = code.Text[i] == '`' ? run + 1 : 0;
                    longest = Math.Max(longest, run);
                }
                // E.g. code containing a run of three backticks gets a four-backtick fence; three
                // is the minimum.
                string fence = new('`', Math.Max(3, longest + 1));
                // Backticks and newlines in the language name would break the opening fence line,
                // so they become spaces.
                Line(indent, fence + (code.Language ?? string.Empty).Replace('`', ' ').Replace('\n', ' ').Trim());
                foreach (var raw in code.Text.Split('\n'))
                    Line(indent, raw);
                Line(indent, fence);
                sb.Append('\n');
                break;

            case Quote quote:
                Blocks(quote.Blocks, indent + "> ");
                if (quote.Attribution is not null)
                    Line(indent + "> ", "— " + EscapeText(quote.Attribution));
                sb.Append('\n');
                break;

            case Rule:
                Line(indent, "---");
                sb.Append('\n');
                break;

            case PageBreak:
            // These have no Markdown equivalent and produce no output.
            case Spacer:
                break;

            case Contents contents:
                sb.Append("**").Append(EscapeText(contents.Title)).Append("**\n\n");
                // Sections up to Depth are listed and indented two spaces per level below 1, e.g.
                // level 2 gives "  - 1.2 Title"; entries are linked only when the section has an
                // Id.
                foreach (var section in resolved.Sections.Where(x => x.Level <= contents.Depth))
                {
                    sb.Append(new string(' ', (section.Level - 1) * 2)).Append("- ");
                    var label = (section.Number is not null ? section.Number + " " : string.Empty) + InlineParser.Plain(section.Title);
                    sb.Append(section.Id is not null ? $"[{label}](#{section.Id})" : label).Append('\n');
                }
                sb.Append('\n');
                break;

            case Bibliography bibliography:
                // With no cited sources the bibliography, heading included, is left out.
                if (resolved.Cited.Count == 0)
                    break;
                sb.Append(new string('#', 1 + HeadingOffset)).Append(' ').Append(EscapeText(bibliography.Title)).Append("\n\n");
                foreach (var source in resolved.Cited)
                {
                    var entry = Inlines(BibTex.Format(source, doc.Style.Citations));
                    // Author-year entries are bullets; numeric ones use the source's number, e.g.
                    // "4. ".
                    sb.Append(doc.Style.Citations == CitationStyle.AuthorYear ? "- " : $"{source.Number}. ").Append(entry).Append('\n');
                }
                sb.Append('\n');
                break;
        }
    }

    /// <summary>
    /// Backslash-escapes each listed character, e.g. "a_b $5" becomes "a\_b \$5".
    /// </summary>
    private static string EscapeText(string text)
    {
        var result = new StringBuilder();
        foreach (char c in text)
        {
            // Emphasis, code, link and HTML delimiters, table pipes, and the `$` that
            // MathJax would read as mathematics.
            if ("\\`*_[]<>|$".IndexOf(c) >= 0)
                result.Append('\\');
            result.Append(c);
        }
        return result.ToString();
    }

    private static readonly Regex UnescapedPipe = new(@"(?<!\\)\|", RegexOptions.Compiled);

    private string Inlines(IEnumerable<Inline> inlines)
    {
        var result = new StringBuilder();
        // A null inline list is treated as empty.
        foreach (var inline in inlines ?? Enumerable.Empty<Inline>())
        {
            switch (inline)
            {
                case TextInline text:
                    result.Append(EscapeText(text.Text));
                    break;
                case StrongInline strong:
                    result.Append("**").Append(Inlines(strong.Children)).Append("**");
                    break;
                case EmphasisInline emphasis:
                    result.Append('*').Append(Inlines(emphasis.Children)).Append('*');
                    break;
                case CodeInline code:
                    // Code span text is written as is, without escaping.
                    result.Append('`').Append(code.Text).Append('`');
                    break;
                case LinkInline link:
                    result.Append('[').Append(Inlines(link.Children)).Append("](").Append(link.Url).Append(')');
                    break;
                case MathInline math:
                    result.Append('$').Append(MathLatex.Write(math.Node)).Append('$');
                    break;
                case CiteInline cite:
                    result.Append(EscapeText(cite.Text));
                    break;
                case RefInline reference:
                    // References to sections become links to the heading's {#id} anchor; other
                    // targets stay plain escaped text.
                    result.Append(resolved.Targets[reference.Id] is Section
                        ? $"[{reference.Text}](#{reference.Id})" : EscapeText(reference.Text));
                    break;
                case FootnoteInline note:
                    result.Append("[^").Append(note.Number).Append(']');
                    break;
                case LineBreakInline:
                    // Two spaces before the newline make a Markdown hard line break; Paragraph
                    // then splits on that newline to indent the next line.
                    result.Append("  \n");
                    break;
            }
        }
        return result.ToString();
    }
}
