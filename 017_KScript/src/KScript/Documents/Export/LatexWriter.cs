/*
 * Converts a Document into LaTeX source text. The static Write entry creates a writer whose
 * constructor resolves cross-reference targets and cited sources before anything is written. Build
 * then appends a preamble derived from the document style, the title block, the abstract and
 * keywords, and finally the body, all into one shared StringBuilder. Body output recurses through
 * Block, which dispatches on the block type to helpers for paragraphs, tables and the
 * bibliography. Inline runs are rendered by Inlines into separate strings, so headings and
 * captions can be written more than once; LabelName and HrefTarget sanitise label names and link
 * targets.
 */
using KScript.Documents.Maths;
using KScript.Documents.Text;

namespace KScript.Documents.Export;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Writes a template as a LaTeX source file. LaTeX handles pagination, footnotes, references
/// and typography; the page size, margins, fonts and accent colour are declared in the
/// preamble so the file compiles with <c>pdflatex</c> alone and the layout matches the
/// options.
/// </summary>
public sealed class LatexWriter
{
    private readonly Document doc;
    /// <summary>
    /// Cross-reference targets and cited sources, resolved once in the constructor; Inlines looks
    /// up each RefInline id in its target table, and Bibliography walks its cited list.
    /// </summary>
    private readonly Resolved resolved;
    private readonly string outputDirectory;
    /// <summary>
    /// The single output buffer shared by every writing method; the MathBlock case and Table also
    /// read back or shorten its tail, so the order of appends matters.
    /// </summary>
    private readonly StringBuilder sb = new();

    private LatexWriter(Document doc, string outputDirectory)
    {
        this.doc = doc;
        this.outputDirectory = outputDirectory;
        this.resolved = Resolver.Resolve(doc);
    }

    /// <summary>
    /// Renders the document as LaTeX; images are referenced from
    /// <paramref name="outputDirectory"/> (or the template folder when omitted) and given as
    /// paths relative to the build folder.
    /// </summary>
    public static string Write(Document doc, string? outputDirectory = null)
        => new LatexWriter(doc, outputDirectory ?? doc.BaseDirectory).Build();

    private DocumentStyle S => this.doc.Style;

    private string Build()
    {
        // The article class only offers three base sizes, so the style size is snapped to one: 10
        // gives 10pt, 10.5 gives 11pt, and anything above 11.25, such as 11.5 or 14, gives 12pt.
        string size = this.S.FontSize <= 10.25 ? "10pt"
            : this.S.FontSize <= 11.25 ? "11pt" : "12pt";
        this.sb.Append($"\\documentclass[{size}{(this.S.TitlePage ? ",titlepage" : string.Empty)}]{{article}}\n");
        this.sb.Append("% Written by KScript.Document. Build it with: pdflatex <file>.tex (twice, for the contents and references).\n");
        this.sb.Append("\\usepackage[T1]{fontenc}\n\\usepackage[utf8]{inputenc}\n");
        // Sans swaps the default family to Helvetica, Mono to the typewriter family, and every
        // other choice keeps serif through Latin Modern.
        if (this.S.Font == FontFamily.Sans)
            this.sb.Append("\\usepackage[scaled]{helvet}\n\\renewcommand{\\familydefault}{\\sfdefault}\n");
        else if (this.S.Font == FontFamily.Mono)
            this.sb.Append("\\renewcommand{\\familydefault}{\\ttdefault}\n");
        else
            this.sb.Append("\\usepackage{lmodern}\n");
        // Paper size and all four margins are passed to geometry in points, so the page matches
        // the style exactly rather than a named paper size.
        this.sb.Append($"\\usepackage[paperwidth={Units.N(this.S.PageWidth)}pt,paperheight={Units.N(this.S.PageHeight)}pt,top={Units.N(this.S.MarginTop)}pt,bottom={Units.N(this.S.MarginBottom)}pt,left={Units.N(this.S.MarginLeft)}pt,right={Units.N(this.S.MarginRight)}pt]{{geometry}}\n");
        this.sb.Append("\\usepackage{amsmath,amssymb}\n\\usepackage{graphicx}\n\\usepackage{array}\n\\usepackage{longtable}\n\\usepackage{booktabs}\n\\usepackage{enumitem}\n");
        this.sb.Append("\\usepackage[table]{xcolor}\n\\usepackage{fancyhdr}\n\\usepackage{lastpage}\n");
        // natbib is only needed for author-year output, which also uses \citep in Inlines, the
        // plainnat style below and the bracketed \bibitem labels in Bibliography.
        if (this.S.Citations == CitationStyle.AuthorYear)
            this.sb.Append("\\usepackage[round]{natbib}\n");
        // parskip replaces first-line indentation with vertical space between paragraphs whenever
        // the style asks for paragraph spacing.
        if (this.S.ParagraphSpacing > 0)
            this.sb.Append("\\usepackage{parskip}\n");
        // ragged2e supplies the \RaggedRight used below when the document is left-aligned.
        if (this.S.Align != PaperAlign.Justify)
            this.sb.Append("\\usepackage{ragged2e}\n");
        // hyperref is loaded after the other packages, as it redefines commands they provide;
        // hidelinks suppresses the coloured boxes around links.
        this.sb.Append("\\usepackage[hidelinks]{hyperref}\n");

        // The accent colour is always defined, even when headings stay black, so any later
        // reference to it compiles.
        var (pr, pg, pb) = Units.Rgb(this.S.Accent);
        this.sb.Append($"\\definecolor{{accent}}{{rgb}}{{{Units.N(pr)},{Units.N(pg)},{Units.N(pb)}}}\n");
        // A secnumdepth of 0 hides numbers at every level, so Block then writes plain section
        // commands, which still reach the contents.
        if (!this.S.NumberSections)
            this.sb.Append("\\setcounter{secnumdepth}{0}\n");
        // The accent is compared as an exact string, so only "#000000" counts as black; otherwise
        // all section headings take the accent colour, plus sans when asked.
        if (this.S.Accent != "#000000")
            this.sb.Append($"\\usepackage{{sectsty}}\n\\allsectionsfont{{\\color{{accent}}{(this.S.HeadingFont == FontFamily.Sans ? "\\sffamily" : string.Empty)}}}\n");
        else if (this.S.HeadingFont == FontFamily.Sans && this.S.Font != FontFamily.Sans)
            this.sb.Append("\\usepackage{sectsty}\n\\allsectionsfont{\\sffamily}\n");

        // Header and footer definitions must come after fancyhdr is loaded and before
        // \begin{document}.
        this.HeaderFooter();

        if (this.S.Align == PaperAlign.Left)
            this.sb.Append("\\AtBeginDocument{\\RaggedRight}\n");

        // The \title argument is opened here and closed at the start of the next append, with the
        // subtitle placed inside it on a second, larger line.
        this.sb.Append($"\n\\title{{{Escape(this.doc.Title ?? string.Empty)}");
        if (this.doc.Subtitle is not null)
            this.sb.Append($"\\\\[0.5ex]\\large {Escape(this.doc.Subtitle)}");
        // Authors are separated by \and so that \maketitle sets them side by side.
        this.sb.Append($"}}\n\\author{{{string.Join(" \\and ", this.doc.Authors.Select(this.AuthorText))}}}\n");
        this.sb.Append($"\\date{{{Escape(this.doc.Date ?? string.Empty)}}}\n");
        if (this.S.Citations == CitationStyle.AuthorYear)
            this.sb.Append("\\bibliographystyle{plainnat}\n");

        this.sb.Append("\n\\begin{document}\n");
        // \maketitle is skipped when there is no title, even if the style asks to show one.
        if (this.S.ShowTitle && this.doc.Title is not null)
            this.sb.Append("\\maketitle\n");
        // HeaderFooter redefines the plain style to be empty, so this removes the header and
        // footer from the first page.
        if (this.S.PlainFirstPage)
            this.sb.Append("\\thispagestyle{plain}\n");
        if (this.doc.Abstract.Count > 0)
        {
            this.sb.Append("\\begin{abstract}\n");
            this.Blocks(this.doc.Abstract);
            this.sb.Append("\\end{abstract}\n");
        }
        if (this.doc.Keywords.Count > 0)
        {
            // Keywords form an unindented run-in paragraph after the abstract, joined with commas
            // and escaped as one string.
            this.sb.Append("\\noindent\\textbf{Keywords:} ").Append(Escape(string.Join(", ", this.doc.Keywords)))
                .Append("\n\n");
        }

        this.Blocks(this.doc.Blocks);
        this.sb.Append("\\end{document}\n");
        return this.sb.ToString();
    }

    /// <summary>
    /// Builds one author's \author entry: the escaped name, then affiliation and email on further
    /// lines, broken with \\ and the email in typewriter type.
    /// </summary>
    private string AuthorText(Author a)
    {
        var text = Escape(a.Name);
        if (a.Affiliation is not null)
            text += @"\\ " + Escape(a.Affiliation);
        if (a.Email is not null)
            text += @"\\ \texttt{" + Escape(a.Email) + "}";
        return text;
    }

    /// <summary>
    /// Header and footer lines of up to three parts (left|centre|right); the fields
    /// "[page]" and "[pages]" become LaTeX commands, the latter through lastpage.
    /// </summary>
    private void HeaderFooter()
    {
        // Each spec is split on '|': a single part goes to the centre, "A|B" fills left and
        // centre, parts beyond the third are ignored, and empty or blank parts emit nothing; a
        // null spec emits nothing.
        void Parts(string spec, string where)
        {
            var parts = (spec ?? string.Empty).Split('|');
            if (parts.Length == 1)
                parts = ["", parts[0], ""];
            string[] positions = ["L", "C", "R"];
            for (var i = 0; i < Math.Min(3, parts.Length); i++)
            {
                var text = parts[i].Trim();
                if (text.Length > 0)
                    this.sb.Append($"\\fancy{where}[{positions[i]}]{{{Fields(text)}}}\n");
            }
        }

        // \fancyhf{} clears the package defaults so only the configured parts appear, and the head
        // rule is hidden.
        this.sb.Append("\\pagestyle{fancy}\n\\fancyhf{}\n\\renewcommand{\\headrulewidth}{0pt}\n");
        Parts(this.S.Header, "head");
        Parts(this.S.Footer, "foot");
        // The plain style, which \maketitle and \thispagestyle{plain} use, is redefined with no
        // header or footer.
        this.sb.Append("\\fancypagestyle{plain}{\\fancyhf{}}\n");
    }

    /// <summary>
    /// The text is escaped before the placeholders are replaced, so the bracketed field names have
    /// to come through Escape unchanged, while the title, author and date values are escaped on
    /// their own. [pages] uses the starred \pageref, which prints the last page number without a
    /// link and needs a second pdflatex run.
    /// </summary>
    private string Fields(string text)
        => Escape(text).Replace("[page]", @"\thepage")
            .Replace("[pages]", @"\pageref*{LastPage}")
            .Replace("[title]", Escape(this.doc.Title ?? string.Empty))
            .Replace("[author]", Escape(string.Join(", ", this.doc.Authors.Select(a => a.Name))))
            .Replace("[date]", Escape(this.doc.Date ?? string.Empty));

    private static string Escape(string text) => LatexText.Escape(text);

    private void Blocks(IEnumerable<Block> blocks)
    {
        foreach (var block in blocks)
            this.Block(block);
    }

    /// <summary>Maps an id to characters LaTeX accepts in label names.</summary>
    internal static string LabelName(string id)
    {
        var sb = new StringBuilder(id.Length);
        foreach (var c in id)
        {
            if (c < 128 && (char.IsLetterOrDigit(c) is true || c is '-' or '.' or ':' or '_'))
                sb.Append(c);
            else
                sb.Append(".u").Append(((int)c).ToString("x", System.Globalization.CultureInfo.InvariantCulture)).Append('.');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Escapes an address for use as an <c>\href</c> target: characters LaTeX would read as
    /// markup are escaped or percent-encoded.
    /// </summary>
    internal static string HrefTarget(string url)
    {
        var sb = new StringBuilder(url.Length + 8);
        foreach (var c in url)
        {
            switch (c)
            {
                case '%': sb.Append(@"\%"); break;
                case '#': sb.Append(@"\#"); break;
                case '&': sb.Append(@"\&"); break;
                case '\\': sb.Append(@"\%5C"); break;
                case '{': sb.Append(@"\%7B"); break;
                case '}': sb.Append(@"\%7D"); break;
                case ' ': sb.Append(@"\%20"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Written directly after the command or caption it labels, so \ref picks up that counter;
    /// blocks without an id get no label.
    /// </summary>
    private void Label(Block b)
    {
        if (b.Id is not null)
            this.sb.Append($"\\label{{{LabelName(b.Id)}}}");
    }

    private void Block(Block block)
    {
        switch (block)
        {
            case Section s:
            {
                // A section marked for a new page starts it with \clearpage before the heading.
                if (s.NewPage)
                    this.sb.Append("\\clearpage\n");
                // Levels 1 to 4 map to named commands, and every other level, including 0 or
                // negative values, falls back to \subparagraph.
                var command = s.Level switch { 1 => "section", 2 => "subsection", 3 => "subsubsection", 4 => "paragraph", _ => "subparagraph" };
                this.sb.Append('\\').Append(command);
                // The starred form is only needed when numbering is on; starred headings leave the
                // contents, so \addcontentsline below puts the entry back.
                var unnumbered = !s.Numbered && this.S.NumberSections;
                if (unnumbered)
                    this.sb.Append('*');
                this.sb.Append('{').Append(this.Inlines(s.Title)).Append('}');
                this.Label(s);
                this.sb.Append('\n');
                if (unnumbered)
                    this.sb.Append($"\\addcontentsline{{toc}}{{{command}}}{{{this.Inlines(s.Title)}}}\n");
                this.sb.Append('\n');
                this.Blocks(s.Blocks);
                break;
            }
            case Paragraph p:
                this.Paragraph(p);
                break;
            case ListBlock l:
            {
                var env = l.Ordered ? "enumerate" : "itemize";
                this.sb.Append($"\\begin{{{env}}}");
                if (l.Ordered)
                {
                    // enumitem sets the counter style, and start is written only when it differs
                    // from 1; a Roman list starting at 3 gets [label=\roman*.,start=3].
                    var label = l.Style switch { ListStyle.Letter => @"\alph*.", ListStyle.Roman => @"\roman*.", _ => @"\arabic*." };
                    this.sb.Append($"[label={label}{(l.Start == 1 ? string.Empty : $",start={l.Start}")}]");
                }
                this.sb.Append('\n');
                foreach (var item in l.Items)
                {
                    this.sb.Append(@"\item ");
                    // If an item writes no blocks, a newline is added so the next \item or \end
                    // starts on a line of its own.
                    var before = this.sb.Length;
                    this.Blocks(item.Blocks);
                    if (this.sb.Length == before)
                        this.sb.Append('\n');
                }
                this.sb.Append($"\\end{{{env}}}\n\n");
                break;
            }
            case Table t:
                this.Table(t);
                break;
            // The width number is followed by \textwidth, so it acts as a multiple of the text
            // width.
            case Figure fig:
                // An explicit width is honoured; an unsized image takes 0.8 of the text width.
                this.sb.Append("\\begin{figure}[htbp]\n\\centering\n\\includegraphics[width=")
                    .Append(Units.N(fig.Width > 0 ? fig.Width : 0.8)).Append("\\textwidth]{")
                    .Append(this.ImagePath(fig.Source)).Append("}\n");
                // The label is only written inside a caption; a figure with an id but no caption
                // gets no label.
                if (fig.Caption is not null)
                {
                    this.sb.Append("\\caption{").Append(this.Inlines(fig.Caption)).Append('}');
                    this.Label(fig);
                    this.sb.Append('\n');
                }
                this.sb.Append("\\end{figure}\n\n");
                break;
            case MathBlock m:
            {
                var env = m.Numbered ? "equation" : "equation*";
                // When the buffer ends in a blank line after a paragraph, one newline is removed
                // so the equation joins that paragraph instead of following a paragraph break;
                // "text\n\n" becomes "text\n".
                if (this.sb.Length > 1 && this.sb[this.sb.Length - 1] == '\n' && this.sb[this.sb.Length - 2] == '\n')
                    this.sb.Length -= 1;
                this.sb.Append($"\\begin{{{env}}}");
                // Only numbered equations carry a label, since an unnumbered one has nothing for
                // \eqref to print.
                if (m.Numbered)
                    this.Label(m);
                this.sb.Append('\n').Append(MathLatex.Write(m.Node)).Append($"\n\\end{{{env}}}\n");
                break;
            }
            case CodeBlock c:
                // A space is inserted into any literal \end{verbatim} in the code text so it
                // cannot close the environment early.
                this.sb.Append("\\begin{verbatim}\n").Append(c.Text.Replace("\\end{verbatim}", "\\end {verbatim}"))
                    .Append("\n\\end{verbatim}\n\n");
                break;
            case Quote q:
                this.sb.Append("\\begin{quote}\n");
                this.Blocks(q.Blocks);
                if (q.Attribution is not null)
                    this.sb.Append(@"\hfill--- ").Append(Escape(q.Attribution)).Append('\n');
                this.sb.Append("\\end{quote}\n\n");
                break;
            case PageBreak:
                this.sb.Append("\\clearpage\n\n");
                break;
            case Contents c:
                // The heading text and depth are set just before \tableofcontents, and a
                // title-page document starts its body on a fresh page after the contents.
                this.sb.Append("\\renewcommand{\\contentsname}{").Append(Escape(c.Title)).Append("}\n")
                    .Append($"\\setcounter{{tocdepth}}{{{c.Depth}}}\n\\tableofcontents\n");
                if (this.S.TitlePage)
                    this.sb.Append("\\clearpage\n");
                this.sb.Append('\n');
                break;
            case Bibliography b:
                this.Bibliography(b);
                break;
            case Spacer sp:
                this.sb.Append("\\vspace{").Append(Units.N(sp.Height)).Append("pt}\n\n");
                break;
            case Rule:
                this.sb.Append("\\noindent\\rule{\\textwidth}{0.4pt}\n\n");
                break;
        }
    }

    private void Paragraph(Paragraph p)
    {
        // Right and centre paragraphs always get an environment, and a left paragraph only does
        // when the document is justified; in a left-aligned document \RaggedRight already applies.
        var env = p.Align switch
        {
            PaperAlign.Right => "flushright",
            PaperAlign.Center => "center",
            PaperAlign.Left when this.S.Align == PaperAlign.Justify => "flushleft",
            _ => null,
        };
        if (env is not null)
            this.sb.Append($"\\begin{{{env}}}\n");
        // The starred \vspace keeps the space even at the top of a page.
        if (p.SpaceBefore > 0)
            this.sb.Append("\\vspace*{").Append(Units.N(p.SpaceBefore)).Append("pt}");
        // Aligned paragraphs lose their indent when there is no paragraph spacing; Align being
        // non-null means the paragraph set an alignment of its own.
        if (p.NoIndent || (this.S.ParagraphSpacing == 0 && p.Align is not null))
            this.sb.Append(@"\noindent ");
        // Scale picks the nearest size command: 1.5 gives \Large, 1.2 gives \large, 0.8 gives
        // \small, and 1.0 keeps the normal size.
        var scale = p.Scale >= 1.7 ? @"\LARGE " : p.Scale >= 1.4 ? @"\Large "
            : p.Scale >= 1.15 ? @"\large " : p.Scale <= 0.85 ? @"\small " : null;
        var content = this.Inlines(p.Inlines);
        // Bold wraps the text first, colour wraps bold, and size wraps both.
        if (p.Bold)
            content = @"\textbf{" + content + "}";
        if (p.Color is not null)
        {
            var (r, g, b) = Units.Rgb(p.Color);
            content = $@"\textcolor[rgb]{{{Units.N(r)},{Units.N(g)},{Units.N(b)}}}{{" + content + "}";
        }
        // \par is placed inside the group so the paragraph is broken while the larger or smaller
        // size and its line spacing still apply.
        if (scale is not null)
            content = "{" + scale + content + @"\par}";
        this.sb.Append(content).Append('\n');
        if (env is not null)
            this.sb.Append($"\\end{{{env}}}\n");
        this.sb.Append('\n');
    }

    /// <summary>
    /// The image path is resolved against the template folder, then made relative to the output
    /// folder with forward slashes; a path with spaces is quoted, and one containing LaTeX special
    /// characters is passed through \detokenize.
    /// </summary>
    private string ImagePath(string source)
    {
        var full = Path.GetFullPath(Path.Combine(this.doc.BaseDirectory, source));
        var relative = Path.GetRelativePath(this.outputDirectory, full).Replace('\\', '/');
        if (relative.Contains(' '))
            relative = "\"" + relative + "\"";
        return relative.IndexOfAny(['%', '#', '&', '$', '~', '^']) is >= 0
            ? @"\detokenize{" + relative + "}"
            : relative;
    }

    private void Table(Table t)
    {
        // A table with no rows writes nothing, caption included.
        if (t.Rows.Count == 0)
            return;
        var cols = t.ColumnCount;
        var grid = t.Rules == TableRules.Grid;
        var spec = new StringBuilder(grid ? "|" : string.Empty);
        // Only the first cols widths are summed; when any widths exist every column becomes a
        // fixed-width p column, and a column without a width counts as 1.0.
        var totalWidth = t.Widths.Count > 0 ? t.Widths.Take(cols).Sum() : 0.0;
        for (var i = 0; i < cols; i++)
        {
            var align = t.AlignOf(i);
            if (totalWidth > 0)
            {
                // The column's share of 0.95 of the text width, in proportion to its width.
                var fraction = (i < t.Widths.Count ? t.Widths[i] : 1.0) / totalWidth * 0.95;
                // \arraybackslash restores \\ as the row ending after \centering or \raggedleft
                // has changed it.
                var wrap = align switch
                {
                    ColumnAlign.Center => @">{\centering\arraybackslash}",
                    ColumnAlign.Right => @">{\raggedleft\arraybackslash}",
                    _ => @">{\raggedright\arraybackslash}",
                };
                spec.Append(wrap).Append("p{").Append(Units.N(fraction)).Append(@"\textwidth}");
            }
            else
            {
                spec.Append(align switch { ColumnAlign.Center => 'c', ColumnAlign.Right => 'r', _ => 'l' });
            }
            if (grid)
                spec.Append('|');
        }
        var captioned = t.Caption is not null;
        // A table with more than LongTableRows rows, that is 31 or more, becomes a longtable that
        // can break across pages.
        var longTable = t.Rows.Count > LongTableRows;
        // Only the header rows at the top count; a header row further down is bolded but not
        // repeated on later pages.
        var headerRows = t.Rows.TakeWhile(r => r.Header).Count();

        if (longTable)
        {
            // A long table flows over pages and repeats its header row on each one; the
            // caption belongs to the table itself, not to a captioned float around it.
            this.sb.Append(t.Scale < 1 ? "{\\small\n" : string.Empty)
                .Append("\\begin{longtable}{").Append(spec).Append("}\n");
            if (captioned)
            {
                this.sb.Append("\\caption{").Append(this.Inlines(t.Caption!)).Append('}');
                this.Label(t);
                this.sb.Append(" \\\\\n");
            }
        }
        else
        {
            // A captioned table becomes a float so it can be numbered and referenced, and an
            // uncaptioned one is only centred in place.
            this.sb.Append(captioned ? "\\begin{table}[htbp]\n\\centering\n" : "\\begin{center}\n");
            if (captioned)
            {
                this.sb.Append("\\caption{").Append(this.Inlines(t.Caption!)).Append('}');
                this.Label(t);
                this.sb.Append('\n');
            }
            if (t.Scale < 1)
                this.sb.Append("\\small\n");
            this.sb.Append("\\begin{tabular}{").Append(spec).Append("}\n");
        }
        var topRule = t.Rules switch
        {
            TableRules.Booktabs => "\\toprule\n",
            TableRules.Grid => "\\hline\n",
            _ => string.Empty,
        };
        // Marks where the head starts, so the text copied below includes the top rule, the header
        // rows and their rules.
        var rows = this.sb.Length;   // start of the head, restated for a long table
        this.sb.Append(topRule);
        for (var i = 0; i < t.Rows.Count; i++)
        {
            var row = t.Rows[i];
            // Booktabs gets a \midrule and plain tables an \hline; grid tables add nothing here
            // because every grid row already ends with \hline.
            if (row.RuleAbove && i > 0)
                this.sb.Append(t.Rules == TableRules.Booktabs ? "\\midrule\n"
                    : t.Rules == TableRules.None ? "\\hline\n" : string.Empty);
            var col = 0;
            var cells = new List<string>();
            foreach (var cell in row.Cells)
            {
                var text = this.Inlines(cell.Inlines);
                if (cell.Bold || row.Header)
                    text = @"\textbf{" + text + "}";
                // A span below 1 counts as 1, and a merged cell takes the alignment of the last
                // column it covers: a two-column span starting at column 1 uses column 2.
                var span = Math.Max(1, cell.Span);
                if (span > 1)
                {
                    var bars = grid ? "|" : string.Empty;
                    var aligned = t.AlignOf(col + span - 1) switch
                    {
                        ColumnAlign.Center => 'c', ColumnAlign.Right => 'r', _ => 'l',
                    };
                    text = $"\\multicolumn{{{span}}}{{{bars}{aligned}{bars}}}{{{text}}}";
                }
                cells.Add(text);
                col += span;
            }
            this.sb.Append(string.Join(" & ", cells)).Append(" \\\\\n");
            // True for the final row of a run of header rows, which in booktabs mode is closed
            // with \midrule.
            var lastOfHeader = row.Header && (i + 1 >= t.Rows.Count || !t.Rows[i + 1].Header);
            if (grid)
                this.sb.Append("\\hline\n");
            else if (lastOfHeader && t.Rules == TableRules.Booktabs)
                this.sb.Append("\\midrule\n");

            // The head is copied once, right after the last leading header row has been written.
            if (longTable && headerRows > 0 && i == headerRows - 1)
            {
                // The head is restated under \endfirsthead and \endhead: the former is shown
                // on the first page, the latter repeated from the second on.
                var head = this.sb.ToString(rows, this.sb.Length - rows);
                this.sb.Append("\\endfirsthead\n").Append(head).Append("\\endhead\n");
            }
        }
        if (t.Rules == TableRules.Booktabs)
            this.sb.Append("\\bottomrule\n");
        if (longTable)
            this.sb.Append("\\end{longtable}\n").Append(t.Scale < 1 ? "}\n\n" : "\n");
        else
        {
            this.sb.Append("\\end{tabular}\n");
            this.sb.Append(captioned ? "\\end{table}\n\n" : "\\end{center}\n\n");
        }
    }

    /// <summary>
    /// Longest table LaTeX is allowed to keep as one unbreakable <c>tabular</c>; anything
    /// bigger flows over pages with its head restated on each one.
    /// </summary>
    internal const int LongTableRows = 30;

    /// <summary>
    /// Prints the cited sources as a <c>thebibliography</c> list, with author-year labels
    /// when that citation style is chosen.
    /// </summary>
    private void Bibliography(Bibliography bib)
    {
        // With no cited sources the bibliography is omitted entirely, heading included.
        if (this.resolved.Cited.Count == 0)
            return;
        this.sb.Append($"\\renewcommand{{\\refname}}{{{Escape(bib.Title)}}}\n");
        // The argument sets the width of the numeric labels: one digit below ten sources, two from
        // ten on.
        this.sb.Append($"\\begin{{thebibliography}}{{{(this.resolved.Cited.Count >= 10 ? "99" : "9")}}}\n");
        foreach (var source in this.resolved.Cited)
        {
            this.sb.Append(@"\bibitem");
            if (this.S.Citations == CitationStyle.AuthorYear)
            {
                // The combined text is split at its last ", " into author and year, giving
                // natbib's Author(Year) label form; "Smith, 2020" becomes [Smith(2020)].
                var combined = BibTex.AuthorYear(source);
                var split = combined.LastIndexOf(", ", StringComparison.Ordinal);
                this.sb.Append('[').Append(Escape(combined[..split])).Append('(')
                    .Append(Escape(combined[(split + 2)..])).Append(")]");
            }
            // The key is written unescaped, as are the keys passed to \cite and \citep in Inlines,
            // so the two always match.
            this.sb.Append('{').Append(source.Key).Append("} ")
                .Append(this.Inlines(BibTex.Format(source, this.S.Citations))).Append('\n');
        }
        this.sb.Append($"\\end{{thebibliography}}\n\n");
    }

    /// <summary>
    /// Renders inlines recursively into a fresh string instead of the shared buffer, so callers can
    /// wrap or repeat the result; null yields an empty string.
    /// </summary>
    private string Inlines(IEnumerable<Inline>? inlines)
    {
        var sb = new StringBuilder();
        foreach (var inline in inlines ?? [])
        {
            switch (inline)
            {
                case TextInline t: sb.Append(Escape(t.Text)); break;
                case StrongInline s: sb.Append(@"\textbf{").Append(this.Inlines(s.Children)).Append('}'); break;
                case EmphasisInline e: sb.Append(@"\emph{").Append(this.Inlines(e.Children)).Append('}'); break;
                case CodeInline c: sb.Append(@"\texttt{").Append(Escape(c.Text)).Append('}'); break;
                case LinkInline l:
                    sb.Append(@"\href{").Append(HrefTarget(l.Url)).Append(@"}{").Append(this.Inlines(l.Children)).Append('}');
                    break;
                case MathInline m: sb.Append('$').Append(MathLatex.Write(m.Node)).Append('$'); break;
                case CiteInline c:
                    sb.Append(this.S.Citations == CitationStyle.AuthorYear ? @"\citep{" : @"\cite{")
                        .Append(string.Join(",", c.Keys)).Append('}');
                    break;
                // The label name comes from LabelName, as in Label, so the reference matches the
                // label written for the target.
                case RefInline r:
                    // References to equations take \eqref, all others \ref.
                    sb.Append(this.resolved.Targets[r.Id] is MathBlock ? @"\eqref{" : @"\ref{").Append(LabelName(r.Id)).Append('}');
                    break;
                case FootnoteInline f: sb.Append(@"\footnote{").Append(this.Inlines(f.Children)).Append('}'); break;
                // A line break becomes \\ followed by a newline, ending the line without starting
                // a new paragraph.
                case LineBreakInline: sb.Append(@"\\" + "\n"); break;
            }
        }
        return sb.ToString();
    }
}
