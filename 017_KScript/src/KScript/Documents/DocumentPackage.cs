/*
 * Registers the KScript.Document package by describing each document element, with its attributes,
 * content kind, placement rule and example, and binding it to a handler in DocumentElements
 * through the builder p. Children of Document get their shared settings from the Info helper;
 * elements that need different settings are built by hand. After the elements, Register adds
 * conversion writers, fields and methods on the document type, a subset of those methods on
 * markdown and latex fenced values, three commands, and usage examples. The document-type methods
 * cast their receiver to DocumentValue; the markdown and latex methods first wrap the fenced value
 * with DocumentValue.FromFence and then make the same Invoke call.
 */
using System.Collections.Generic;
using System.Linq;
using KScript.Documents.Export;
using KScript.Metadata;
using KScript.Runtime;

namespace KScript.Documents;

/// <summary>
/// Package class whose only work is the Register override, helped by the Inside array, the Id
/// attribute and the Info factory.
/// </summary>
public sealed class DocumentPackage : KScriptPackage
{
    /// <summary>
    /// This name is also the key passed to Conversions.AddWriter below, so the conversion writers
    /// are filed under the same package name.
    /// </summary>
    public override string Name => "KScript.Document";

    /// <summary>
    /// The five formats listed here match the extensions that the Document element's to: attribute
    /// describes (pdf, tex, docx, md, html).
    /// </summary>
    public override string Description =>
        "Papers, reports, letters and invoices with LaTeX maths, saved as PDF, LaTeX, Word, Markdown or HTML without a TeX install.";

    /// <summary>
    /// Default placement list shared by Info and the hand-built Latex, Math and Code elements, so a
    /// child may sit under a Document or under an fn. Item, Tr and Source name their own single
    /// container instead.
    /// </summary>
    internal static readonly string[] Inside = ["Document", "fn"];

    /// <summary>
    /// An expression-bodied property, so each read builds a new AttributeInfo. Section, Paragraph,
    /// Table, Figure, Math and Code each get their own instance rather than sharing one object.
    /// </summary>
    private static AttributeInfo Id => new("id", AttributeKind.Name,
        "A name for [#id] cross-references, such as id: \"intro\".");

    /// <summary>
    /// Builds an ElementInfo with the settings most children of Document share: usable everywhere,
    /// placed by Inside with InsideAnyAncestor set, and with LiteralText derived from content. For
    /// example, Abstract (ContentKind.Text) gets TextLiterals.Maths, while Section
    /// (ContentKind.Statements) and Rule (ContentKind.None) get TextLiterals.None. The trailing
    /// params array becomes the element's attributes, so calls with no attributes, such as
    /// PageBreak, pass an empty list.
    /// </summary>
    private static ElementInfo Info(string name, string description, ContentKind content, string example,
        params AttributeInfo[] attributes)
        => new(name, description, content, attributes)
        {
            Context = ElementContext.Everywhere,
            MustBeInside = name == "Document" ? null : Inside,
            InsideAnyAncestor = true,
            LiteralText = content == ContentKind.Text ? TextLiterals.Maths : TextLiterals.None,
            Example = example,
        };

    /// <summary>
    /// Pairs each ElementInfo with its DocumentElements handler through p.Element, then wires
    /// conversions, methods, fields, commands and examples in the order written. The lambdas
    /// capture the loop variables, so each lambda keeps the name or format of its own iteration.
    /// </summary>
    protected override void Register(PackageBuilder p)
    {
        // The surface goes to the static ComponentElements rather than to p, and a new
        // DocumentElements.Surface is made on every Register call.
        ComponentElements.AddSurface(new DocumentElements.Surface());

        // Document is built by hand rather than through Info, so it has no MustBeInside and can
        // stand at the top of a script. Its content is Statements, which is why for, if and let
        // can run inside it.
        p.Element(new ElementInfo("Document",
            "A document. Its content (Section, Paragraph, List, Table, Figure, Math...) is laid "
            + "out by the template and saved where to: says, or kept in into:. Statements such as "
            + "for, if and let work inside it.",
            ContentKind.Statements,
            [
                new AttributeInfo("template", AttributeKind.Enum,
                    "The look: plain (the default), paper, report, letter or invoice.")
                {
                    // Type holds the allowed values of an Enum attribute, separated by |. font,
                    // heading_font, align, citations and rules below follow the same pattern.
                    Type = "plain|paper|report|letter|invoice",
                },
                new AttributeInfo("title", AttributeKind.Name, "The document's title."),
                new AttributeInfo("subtitle", AttributeKind.Name, "A line under the title."),
                new AttributeInfo("author", AttributeKind.Name,
                    "The author, or several separated by ; (Author elements can add affiliations and emails)."),
                new AttributeInfo("date", AttributeKind.Name,
                    "The date shown under the title, such as { @now()->format('d MMMM yyyy') }."),
                new AttributeInfo("keywords", AttributeKind.Name,
                    "Keywords, as a list: `['cellular automata', 'Game of Life']` (in XML, "
                    + "`cellular automata, Game of Life`). They are shown under the abstract and "
                    + "saved in the file's properties.")
                {
                    NameList = true,
                },
                new AttributeInfo("to", AttributeKind.Name,
                    "Where to save it, by extension: paper.pdf, paper.tex, paper.docx, paper.md or "
                    + "paper.html. Save several with a list: [paper.pdf, paper.docx].")
                {
                    NameList = true,
                },
                new AttributeInfo("into", AttributeKind.VariableName,
                    "A variable that receives the document, for ->save(), ->pages() or ->convert(to: markdown) later."),
                new AttributeInfo("paper", AttributeKind.Name,
                    "Paper size: a4 (the default), a3, a5, b5, letter, legal, or a size such as '15cm x 20cm'.",
                    false, "a4", "a3", "a5", "b5", "letter", "legal"),
                new AttributeInfo("landscape", AttributeKind.Flag, "true turns the paper sideways."),
                new AttributeInfo("margin", AttributeKind.Name,
                    "Margins: one size (2.5cm), or top/right/bottom/left like CSS ('2cm 2.5cm')."),
                new AttributeInfo("font", AttributeKind.Enum,
                    "Body text: serif (Times), sans (Helvetica) or mono (Courier).")
                {
                    Type = "serif|sans|mono",
                },
                new AttributeInfo("heading_font", AttributeKind.Enum,
                    "Headings: serif, sans or mono.")
                {
                    Type = "serif|sans|mono",
                },
                new AttributeInfo("size", AttributeKind.Name,
                    "Body text size in points, such as 11."),
                new AttributeInfo("line_height", AttributeKind.Name,
                    "Baseline to baseline as a multiple of the text size, such as 1.4."),
                new AttributeInfo("align", AttributeKind.Enum,
                    "Body text: justify, left, center or right.")
                {
                    Type = "justify|left|center|right",
                },
                new AttributeInfo("accent", AttributeKind.Name,
                    "The colour of headings and the title page: '#1f4e79' or a name such as 'navy'."),
                new AttributeInfo("numbered", AttributeKind.Flag,
                    "false leaves sections without numbers."),
                new AttributeInfo("title_page", AttributeKind.Flag,
                    "true puts the title, authors, date and abstract on a page of their own."),
                new AttributeInfo("chapters", AttributeKind.Flag,
                    "true starts each top-level section on a new page."),
                new AttributeInfo("citations", AttributeKind.Enum,
                    "numeric ([1]) or author-year ((Conway, 1970)).")
                {
                    Type = "numeric|author-year",
                },
                new AttributeInfo("header", AttributeKind.Name,
                    "The page header: 'left | centre | right', with [page], [pages], [title], [author] and [date]."),
                new AttributeInfo("footer", AttributeKind.Name,
                    "The page footer, like header. The default shows the page number."),
                new AttributeInfo("rules", AttributeKind.Enum,
                    "Table lines: booktabs (above, below and under the header), grid or none.")
                {
                    Type = "booktabs|grid|none",
                },
                new AttributeInfo("language", AttributeKind.Name,
                    "The language, such as en or en-GB, for Word and HTML."),
            ])
        {
            // DeclaresType "document" names the value type that the p.Field and
            // p.Method("document", ...) loops fill in further down, so fields and methods
            // registered under "document" apply to what into: receives.
            Context = ElementContext.Everywhere,
            DeclaresType = "document",
            Example =
                """
                <KScript.Document template="paper" title="Gliders" author="Ada Lovelace" to="gliders.pdf">
                  <Section title="Introduction">
                    <Paragraph>A glider moves one cell every \( 4 \) generations.</Paragraph>
                  </Section>
                </KScript.Document>
                """,
        }, DocumentElements.Document);

        // Author's text is its name (ContentKind.Text, so maths literals are allowed), while
        // affiliation and email come from attributes. Its placement comes from Info, so it must
        // sit inside a Document or fn.
        p.Element(Info("Author",
            "An author, with an affiliation and email. Its text is the name.",
            ContentKind.Text,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Author affiliation="University of Cambridge" email="ada@example.org">Ada Lovelace</Author>
            </KScript.Document>
            """,
            new AttributeInfo("affiliation", AttributeKind.Name, "Where they work or study."),
            new AttributeInfo("email", AttributeKind.Name, "Their email address.")),
            DocumentElements.Author);
        // An Abstract takes only text and no attributes, so the params list passed to Info is
        // empty.
        p.Element(Info("Abstract",
            "The summary under the title. A blank line starts a new paragraph.",
            ContentKind.Text,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Abstract>We measure how gliders move.</Abstract>
            </KScript.Document>
            """), DocumentElements.Abstract);
        // Statements content lets Sections nest, and that nesting is what makes a subsection.
        // numbered: false here turns numbering off for one section, while the Document's numbered:
        // false turns it off for all of them.
        p.Element(Info("Section",
            "A section with a numbered heading. A Section inside a Section is a subsection.",
            ContentKind.Statements,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Section title="Methods" id="methods">
                <Paragraph>We ran each pattern for 1000 generations.</Paragraph>
              </Section>
            </KScript.Document>
            """,
            new AttributeInfo("title", AttributeKind.Name,
                "The heading. It may hold **bold**, *italic* and \\( maths \\).", true),
            Id,
            new AttributeInfo("numbered", AttributeKind.Flag,
                "false leaves this section without a number."),
            new AttributeInfo("new_page", AttributeKind.Flag, "true starts it on a new page.")),
            DocumentElements.Section);
        // Text content gives Paragraph TextLiterals.Maths through Info. Its align has no default
        // of its own and falls back to the Document's align.
        p.Element(Info("Paragraph",
            "A paragraph. Its text may hold **bold**, *italic*, `code`, [links](https://...), "
            + "\\( maths \\), [@key] citations, [#id] cross-references and ^[footnotes]. A blank line starts a new paragraph.",
            ContentKind.Text,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Paragraph>Gliders travel **diagonally**, one cell every \( 4 \) generations.^[Down and to the right.]</Paragraph>
            </KScript.Document>
            """,
            Id,
            new AttributeInfo("align", AttributeKind.Enum,
                "left, center, right or justify (the document's setting is the default).")
            {
                Type = "left|center|right|justify",
            },
            new AttributeInfo("lines", AttributeKind.Flag,
                "true keeps the line breaks in the text, as in an address or a poem.")), DocumentElements.Paragraph);
        // Markdown can take its text inline or from path:. Per its description, $ and $$ maths
        // delimiters apply only to files, and scripts use \[ \].
        p.Element(Info("Markdown",
            "Markdown, from its text or a file: # headings become sections, with paragraphs, lists, "
            + "tables, code, quotes, images and maths (\\[ \\] in scripts, also $ $ and $$ $$ in files).",
            ContentKind.Text,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Markdown path="chapters/results.md" />
            </KScript.Document>
            """,
            new AttributeInfo("path", AttributeKind.Path, "A Markdown file, relative to the script.")),
            DocumentElements.Markdown);
        // Built directly because it needs LiteralText = TextLiterals.All, which Info never
        // sets. That is why Context, MustBeInside and InsideAnyAncestor are repeated here and must
        // be kept in step with Info by hand.
        p.Element(new ElementInfo("Latex",
            "LaTeX, from its text, a latex value or a .tex file, read as a document part reads it: "
            + "sections, paragraphs, lists, maths, quotes, figures and the usual text commands. Its "
            + "text is used as written, so braces are LaTeX's.",
            ContentKind.Text,
            [
                new AttributeInfo("path", AttributeKind.Path, "A .tex file, relative to the script."),
                new AttributeInfo("value", AttributeKind.Expression,
                    "A latex value, such as what a function that returns a latex block gives."),
            ])
        {
            Context = ElementContext.Everywhere,
            MustBeInside = Inside,
            InsideAnyAncestor = true,
            LiteralText = TextLiterals.All,
            Example =
                """
                <KScript.Document title="Gliders" to="gliders.pdf">
                  <Latex path="chapters/method.tex" />
                </KScript.Document>
                """,
        }, DocumentElements.Latex);
        // List holds Statements, so Items may come from loops. In its Type string, number is
        // written in quotes, unlike the other choices.
        p.Element(Info("List",
            "A bulleted or numbered list of Item elements. A List right after an Item is nested in it.",
            ContentKind.Statements,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <List style="number">
                <Item>Measure</Item>
                <Item>Compare</Item>
              </List>
            </KScript.Document>
            """,
            new AttributeInfo("style", AttributeKind.Enum,
                "bullet (the default), number, letter or roman.")
            {
                Type = "bullet|'number'|letter|roman",
            },
            new AttributeInfo("start", AttributeKind.Expression, "The first number, such as 3.")),
            DocumentElements.List);
        // Built by hand because it needs MustBeInside ["List"] without InsideAnyAncestor, so its
        // container is one named element rather than the Document/fn pair that Info sets. It keeps
        // TextLiterals.Maths like a Paragraph, and no attributes are passed.
        p.Element(new ElementInfo("Item",
            "An item of a list. Its text works like a Paragraph's.",
            ContentKind.Text)
        {
            Context = ElementContext.Everywhere,
            MustBeInside = ["List"],
            LiteralText = TextLiterals.Maths,
            Example =
                """
                <KScript.Document title="Gliders" to="gliders.pdf">
                  <List>
                    <Item>Gliders move by **one cell** diagonally.</Item>
                  </List>
                </KScript.Document>
                """,
        }, DocumentElements.Item);
        // Rows come either from the rows: expression or from Tr children, which is why the content
        // is Statements. The columns attribute's Type "rows.item.fields[]" ties the choices for
        // columns to the fields of the row items.
        p.Element(Info("Table",
            "A table: from rows:, or from Tr rows inside it. Tables with a caption are numbered. It takes the same rows, columns, align and header as the terminal's table.",
            ContentKind.Statements,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Table caption="Patterns" rows="$patterns" columns="{ Pattern: 'name', Period: 'period' }" align="['left', 'right']" />
            </KScript.Document>
            """,
            new AttributeInfo("caption", AttributeKind.Name,
                "The caption, shown above the table as 'Table 1: ...'."),
            Id,
            new AttributeInfo("rows", AttributeKind.Expression,
                "The rows: a list of maps (each a row), or a list of lists (the first is the heading row)."),
            new AttributeInfo("columns", AttributeKind.Expression,
                "Which values of each map to show, in order: a list of keys ['name', 'age'], "
                + "or a map from heading to key { Name: 'name' }. Defaults to the first row's keys.")
            {
                Type = "rows.item.fields[]",
            },
            new AttributeInfo("align", AttributeKind.Expression,
                "left, center or right for each column, such as ['left', 'right']. Numbers line up right by default."),
            new AttributeInfo("widths", AttributeKind.Expression,
                "Relative column widths for a table across the page, such as [3, 1, 1]."),
            new AttributeInfo("rules", AttributeKind.Enum,
                "booktabs, grid or none (the document's setting is the default).")
            {
                Type = "booktabs|grid|none",
            },
            new AttributeInfo("header", AttributeKind.Flag, "false: no heading row."),
            new AttributeInfo("size", AttributeKind.Expression,
                "Text size relative to the body, such as 0.9.")),
            DocumentElements.Table);
        // Like Item, Tr is built by hand so that MustBeInside names only Table and
        // InsideAnyAncestor is not set. Its one attribute goes through the params form of the
        // constructor. It maps to DocumentElements.Row, not to a handler named Tr.
        p.Element(new ElementInfo("Tr",
            "A table row: cells separated by |, each like a Paragraph's text. \\| is a | inside a cell.",
            ContentKind.Text,
            new AttributeInfo("header", AttributeKind.Flag, "true makes it a heading row, repeated at the top of each page."))
        {
            Context = ElementContext.Everywhere,
            MustBeInside = ["Table"],
            LiteralText = TextLiterals.Maths,
            Example =
                """
                <KScript.Document title="Gliders" to="gliders.pdf">
                  <Table caption="Patterns">
                    <Tr header="true">Pattern | Period | Speed</Tr>
                    <Tr>Glider | 4 | c/4</Tr>
                  </Table>
                </KScript.Document>
                """,
        }, DocumentElements.Row);
        // ContentKind.None means a Figure has no body; everything comes from attributes. Info
        // therefore sets TextLiterals.None for it.
        p.Element(Info("Figure",
            "An image (PNG or JPEG) with a caption. Figures with a caption are numbered.",
            ContentKind.None,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Figure path="glider.png" caption="A glider" id="fig-glider" width="0.5" />
            </KScript.Document>
            """,
            new AttributeInfo("path", AttributeKind.Path, "The image, relative to the script.", true),
            new AttributeInfo("caption", AttributeKind.Name,
                "The caption, shown below as 'Figure 1: ...'."),
            Id,
            new AttributeInfo("width", AttributeKind.Expression,
                "The share of the text width, from 0 to 1 (or '60%').")), DocumentElements.Figure);
        // Built by hand for the same reason as Latex: TextLiterals.All keeps LaTeX braces as
        // written. Context, MustBeInside and InsideAnyAncestor repeat Info's settings and must be
        // kept in step with it.
        p.Element(new ElementInfo("Math",
            "A displayed equation in LaTeX, numbered unless numbered: false. Its text is used as "
            + "written, so braces are LaTeX's. Inside matrix, cases and aligned, a new line ends a row.",
            ContentKind.Text,
            [
                Id,
                new AttributeInfo("numbered", AttributeKind.Flag,
                    "false leaves it without an equation number."),
            ])
        {
            Context = ElementContext.Everywhere,
            MustBeInside = Inside,
            InsideAnyAncestor = true,
            LiteralText = TextLiterals.All,
            Example =
                """
                <KScript.Document title="Gliders" to="gliders.pdf">
                  <Math id="eq-growth">N(t) = N_0 e^{rt}</Math>
                </KScript.Document>
                """,
        }, DocumentElements.Math);
        // Also built by hand so its text gets TextLiterals.All and the source code is used as
        // written. Its placement settings again copy Info's.
        p.Element(new ElementInfo("Code",
            "A block of source code in a monospaced font, used as written.",
            ContentKind.Text,
            [
                Id,
                new AttributeInfo("language", AttributeKind.Name,
                    "The language, such as python, for Markdown and HTML."),
            ])
        {
            Context = ElementContext.Everywhere,
            MustBeInside = Inside,
            InsideAnyAncestor = true,
            LiteralText = TextLiterals.All,
            Example =
                """
                <KScript.Document title="Gliders" to="gliders.pdf">
                  <Code language="python">print('Hello')</Code>
                </KScript.Document>
                """,
        }, DocumentElements.Code);
        // Quote goes through Info with text content, so its body allows maths literals. Its one
        // extra attribute is by:.
        p.Element(Info("Quote",
            "A quotation, set in from both margins.",
            ContentKind.Text,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Quote by="John Conway">I hate the Game of Life.</Quote>
            </KScript.Document>
            """,
            new AttributeInfo("by", AttributeKind.Name, "Who said it.")), DocumentElements.Quote);
        // depth is an Expression, so depth="2" is evaluated as a number. With depth 2, sections
        // and subsections are listed; the description gives 3 as the default.
        p.Element(Info("Contents",
            "The table of contents, with page numbers in PDFs.",
            ContentKind.None,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Contents depth="2" />
            </KScript.Document>
            """,
            new AttributeInfo("title", AttributeKind.Name, "The heading (default Contents)."),
            new AttributeInfo("depth", AttributeKind.Expression,
                "How many levels to list: 2 lists sections and subsections (default 3).")), DocumentElements.Contents);
        // Statements content allows Source children next to, or instead of, the path: BibTeX file.
        p.Element(Info("Bibliography",
            "The list of works cited with [@key]: from a BibTeX file, Source elements inside it, "
            + "or both. Without one, the list goes at the end.",
            ContentKind.Statements,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Paragraph>Life is universal [@berlekamp1982].</Paragraph>
              <Bibliography path="refs.bib" />
            </KScript.Document>
            """,
            new AttributeInfo("path", AttributeKind.Path, "A BibTeX (.bib) file, relative to the script."),
            new AttributeInfo("title", AttributeKind.Name, "The heading (default References).")),
            DocumentElements.Bibliography);
        // AllowsExtraAttributes lets any BibTeX field beyond the five declared ones be written as
        // an attribute, and ExtraAttributesDo describes what those extra attributes mean. For
        // example, journal, volume and pages in the example pass through this way. MustBeInside is
        // Bibliography only, without InsideAnyAncestor.
        p.Element(new ElementInfo("Source",
            "A work to cite, written out: id: is the key for [@key], and other attributes are "
            + "BibTeX fields (author, title, year, journal, volume, pages, publisher, url, doi...).",
            ContentKind.None,
            [
                new AttributeInfo("id", AttributeKind.Name, "The citation key, as in [@conway1970].",
                    true),
                new AttributeInfo("type", AttributeKind.Text,
                    "article, book, inproceedings, misc..."),
                new AttributeInfo("author", AttributeKind.Name,
                    "Authors, separated by ' and ' as in BibTeX."),
                new AttributeInfo("title", AttributeKind.Name, "The title."),
                new AttributeInfo("year", AttributeKind.Name, "The year."),
            ])
        {
            Context = ElementContext.Everywhere,
            MustBeInside = ["Bibliography"],
            AllowsExtraAttributes = true,
            ExtraAttributesDo = "are more fields of the source, such as journal, volume, pages, url or doi",
            Example =
                """
                <KScript.Document title="Gliders" to="gliders.pdf">
                  <Paragraph>Life was first described in 1970 [@gardner1970].</Paragraph>
                  <Bibliography>
                    <Source id="gardner1970" type="article" author="Martin Gardner" title="Mathematical Games" journal="Scientific American" year="1970" volume="223" pages="120--123" />
                  </Bibliography>
                </KScript.Document>
                """,
        }, DocumentElements.Source);
        // PageBreak has no content and no attributes, so it is only a marker for its handler.
        p.Element(Info("PageBreak", "Starts a new page.", ContentKind.None,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <PageBreak />
            </KScript.Document>
            """), DocumentElements.PageBreak);
        // height is the only attribute and accepts lengths in pt, mm or cm.
        p.Element(Info("VSpace", "Vertical space.", ContentKind.None,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <VSpace height="1cm" />
            </KScript.Document>
            """,
            new AttributeInfo("height", AttributeKind.Name,
                "How much: a length such as '12pt', '5mm' or '1cm'.", true)), DocumentElements.VSpace);
        // Rule, like PageBreak, has neither content nor attributes.
        p.Element(Info("Rule", "A horizontal line across the text.", ContentKind.None,
            """
            <KScript.Document title="Gliders" to="gliders.pdf">
              <Rule />
            </KScript.Document>
            """), DocumentElements.Rule);
        // Letter holds Statements, so its body is made of ordinary child elements such as
        // Paragraph. The addresses in from: and to: are given one line each, as in the example.
        p.Element(Info("Letter",
            "A letter: the sender's address and date on the right, the recipient, a subject line, "
            + "a greeting, the body inside it, a closing and a signature.",
            ContentKind.Statements,
            """
            <KScript.Document template="letter" to="letter.pdf">
              <Letter from="1 High Street\nCambridge" to="Sam Smith\n2 Low Road\nLeeds" subject="Your order" opening="Dear Sam," closing="Best wishes," signature="Ada">
                <Paragraph>Thank you for your order.</Paragraph>
              </Letter>
            </KScript.Document>
            """,
            new AttributeInfo("from", AttributeKind.Name, "The sender's name and address, one line each."),
            new AttributeInfo("to", AttributeKind.Name, "The recipient's name and address, one line each."),
            new AttributeInfo("date", AttributeKind.Name, "The date (default: today, as 20 November 2026)."),
            new AttributeInfo("subject", AttributeKind.Name, "The subject line, shown in bold."),
            new AttributeInfo("opening", AttributeKind.Name, "The greeting, such as 'Dear Sam,'."),
            new AttributeInfo("closing", AttributeKind.Name, "The sign-off, such as 'Yours sincerely,'."),
            new AttributeInfo("signature", AttributeKind.Name,
                "The name under the sign-off, with a line for a title if needed.")), DocumentElements.Letter);
        // Invoice has ContentKind.None: its lines come only from the items expression. tax, paid
        // and items are Expressions, so numbers and lists are evaluated rather than read as text.
        p.Element(Info("Invoice",
            "An invoice: from and to addresses, the invoice number and dates, a table of items "
            + "with subtotal, tax and total, and notes.",
            ContentKind.None,
            """
            <KScript.Document template="invoice" to="invoice.pdf">
              <Invoice number="INV-042" from="Life Lab Ltd\n1 High Street" to="Acme plc\n2 Low Road" currency="GBP" tax="20" items="[{ description: 'Consulting', quantity: 3, price: 450 }]" />
            </KScript.Document>
            """,
            new AttributeInfo("items", AttributeKind.Expression,
                "The lines: a list of maps with description, quantity (default 1) and price (or amount).", true),
            new AttributeInfo("number", AttributeKind.Name, "The invoice number."),
            new AttributeInfo("from", AttributeKind.Name, "Your name and address, one line each."),
            new AttributeInfo("to", AttributeKind.Name, "The customer's name and address."),
            new AttributeInfo("date", AttributeKind.Name, "The invoice date (default: today)."),
            new AttributeInfo("due", AttributeKind.Name, "When payment is due."),
            new AttributeInfo("currency", AttributeKind.Name, "A currency code (GBP, USD, EUR, JPY...) or symbol (default GBP)."),
            new AttributeInfo("tax", AttributeKind.Expression,
                "The tax rate in percent, such as 20. Leave it out for no tax line."),
            new AttributeInfo("tax_name", AttributeKind.Name, "What the tax is called (default VAT)."),
            new AttributeInfo("paid", AttributeKind.Expression, "An amount already paid, shown with the balance due."),
            new AttributeInfo("notes", AttributeKind.Name, "Payment details or terms, under the table."),
            new AttributeInfo("title", AttributeKind.Name, "The heading (default Invoice).")), DocumentElements.Invoice);

        // Passes the builder and DocumentValue.SaveFence to FencedFile, which does its own
        // registration on p.
        FencedFile.RegisterDocumentMethods(p, DocumentValue.SaveFence);
        // Conversion writers are added only for html, markdown and latex. PDF and Word output are
        // not registered here.
        foreach (var format in new[] { "html", "markdown", "latex" })
        {
            // The foreach variable is scoped per iteration, so each lambda calls
            // DocumentValue.Convert with its own format. For example, the second writer converts
            // to markdown, not to latex.
            Conversions.AddWriter(Name, format, (c, value) => DocumentValue.Convert(c, value, format), 1);
        }

        // Only the methods whose names appear in DocumentValue.MarkdownOutputs are offered on
        // markdown values. The tuple deconstruction gives each method's name, parameter text,
        // return type and description.
        foreach (var (name, parameters, returns, description) in DocumentValue.Methods.Where(
            m => DocumentValue.MarkdownOutputs.Contains(m.Name)))
        {
            // A markdown value is first turned into a document with FromFence, and the method is
            // then run by name. For example, markdown->find runs the same Invoke path as
            // document->find.
            p.Method("markdown", name, parameters, returns, description,
                (t, c) => DocumentValue.FromFence(t, c).Invoke(c, name));
        }
        // Same pattern as the markdown loop, filtered by DocumentValue.LatexOutputs instead.
        foreach (var (name, parameters, returns, description) in DocumentValue.Methods.Where(
            m => DocumentValue.LatexOutputs.Contains(m.Name)))
        {
            // Latex values go through the same FromFence wrapping, so a method shared by both
            // subsets behaves alike on markdown and latex sources.
            p.Method("latex", name, parameters, returns, description,
                (t, c) => DocumentValue.FromFence(t, c).Invoke(c, name));
        }

        // The signature allows an optional as: of 'markdown' or 'latex'. Per the description, a
        // fenced value brings its own format and a plain string is read as Markdown, as in
        // @document('# Notes').
        p.Command("document", "text, as?: 'markdown'|'latex'",
            "Makes a document from Markdown or LaTeX source. A fenced value supplies the format. A plain string defaults to Markdown.",
            "document", c => DocumentValue.FromSource(c), "@document('# Notes')->save('notes.pdf')");
        // Every entry in DocumentValue.Fields becomes a field of the "document" type that the
        // Document element declares.
        foreach (var (name, type, description) in DocumentValue.Fields)
        {
            p.Field("document", name, type, description);
        }
        // Unlike the two loops above, this one registers every method in DocumentValue.Methods,
        // with no filter.
        foreach (var (name, parameters, returns, description) in DocumentValue.Methods)
        {
            // The receiver t is cast straight to DocumentValue, so these methods rely on the
            // receiver being a document value. A different runtime type would make the cast throw
            // InvalidCastException.
            p.Method("document", name, parameters, returns, description, (t, c) => ((DocumentValue)t).Invoke(c, name));
        }

        // latex_escape reads only its first argument, through c.Str(0), and returns
        // LatexText.Escape of it. The example string holds %, $ and &, three of the characters the
        // description lists.
        p.Command("latex_escape", "text", "Text made safe to put in a LaTeX file: \\ { } $ & % # _ ~ ^ escaped.",
            "string", c => LatexText.Escape(c.Str(0)), "@latex_escape('50% of $10 & up')");
        // ToDictionary copies Templates.Descriptions into a new dictionary and boxes each value to
        // object?, so the command returns a map keyed by template name.
        p.Command("document_templates", "", "The built-in document templates and what each is for: { paper: '...', report: '...' }.",
            "map", c => Templates.Descriptions.ToDictionary(kv => kv.Key, kv => (object?)kv.Value), "@document_templates()->keys()");

        // Examples are keyed "type->method" and cover each of save, find, bytes, replace, insert,
        // pages and words where the type has it. The markdown and latex examples build a fenced
        // value with let and then read .text from the replace and insert results, while the
        // document examples call convert(to: markdown).
        p.Examples(
            ("document->save", "@document('# Notes')->save('notes', as: pdf)"),
            ("document->find", "@document('# Notes')->find('Notes')"),
            ("document->bytes", """<echo>{ @document('# Invoice')->bytes(as: pdf).bytes > 0 }</echo>"""),
            ("document->replace", "@document('# Notes')->replace('Notes', 'Outline')->convert(to: markdown)"),
            ("document->insert", "@document('# Notes')->insert(' and ideas')->convert(to: markdown)"),
            ("document->pages", """<echo>{ $doc->pages() } pages</echo>"""),
            ("document->words", """<echo>{ $doc->words() } words</echo>"""),
            ("markdown->find", """
            <let name="notes" value="```markdown
              # Notes

              Some *ideas* for the launch.
              ```" />
            <echo>{ $notes->find('ideas') }</echo>
            """),
            ("markdown->replace", """
            <let name="notes" value="```markdown
              # Notes

              Some *ideas* for the launch.
              ```" />
            <echo>{ $notes->replace('ideas', 'plans').text }</echo>
            """),
            ("markdown->insert", """
            <let name="notes" value="```markdown
              # Notes

              Some *ideas* for the launch.
              ```" />
            <echo>{ $notes->insert(' More soon.').text }</echo>
            """),
            ("markdown->save", """
            <let name="notes" value="```markdown
              # Notes

              Some *ideas* for the launch.
              ```" />
            <do>$notes->save('notes.pdf')</do>
            <do>$notes->save('notes.docx')</do>
            """),
            ("markdown->pages", """
            <let name="notes" value="```markdown
              # Notes

              Some *ideas* for the launch.
              ```" />
            <echo>{ $notes->pages() } pages</echo>
            """),
            ("markdown->words", """
            <let name="notes" value="```markdown
              # Notes

              Some *ideas* for the launch.
              ```" />
            <echo>{ $notes->words() } words</echo>
            """),
            ("latex->find", """
            <let name="paper" value="```latex
              \section*{Introduction}
              Some ideas.
              ```" />
            <echo>{ $paper->find('ideas') }</echo>
            """),
            ("latex->replace", """
            <let name="paper" value="```latex
              \section*{Introduction}
              Some ideas.
              ```" />
            <echo>{ $paper->replace('ideas', 'plans').text }</echo>
            """),
            ("latex->insert", """
            <let name="paper" value="```latex
              \section*{Introduction}
              Some ideas.
              ```" />
            <echo>{ $paper->insert(' More soon.').text }</echo>
            """),
            ("latex->save", """
            <let name="paper" value="```latex
              \section*{Introduction}
              Some ideas.
              ```" />
            <do>$paper->save('paper.tex')</do>
            """),
            ("latex->pages", """
            <let name="paper" value="```latex
              \section*{Introduction}
              Some \emph{ideas}.
              ```" />
            <echo>{ $paper->pages() } pages</echo>
            """),
            ("latex->words", """
            <let name="paper" value="```latex
              \section*{Introduction}
              Some \emph{ideas}.
              ```" />
            <echo>{ $paper->words() } words</echo>
            """));
    }
}
