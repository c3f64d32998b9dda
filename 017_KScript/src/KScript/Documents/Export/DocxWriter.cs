/*
 * Builds a DOCX package in memory from a Document and returns its bytes. Build first writes the
 * title, abstract, keywords and every block into one body string. Block sends each block to
 * Paragraph, Table, Figure or Contents, and all of them go through Runs and TextRun for their
 * text. While the body is written, shared state piles up: bookmark and drawing counters, the
 * relationship lists of the main and footnote parts, embedded images, list numbering instances and
 * the afterHeading flag. Build must therefore finish the body before it writes the numbering,
 * relationship and media parts that read this state. Footnotes() must also run before the footnote
 * relationships are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Documents.Maths;
using KScript.Documents.Pdf;
using KScript.Documents.Text;

namespace KScript.Documents.Export;

/// <summary>
/// The DOCX writer: a zipped OOXML package of WordprocessingML parts. Styles, editable tables
/// with booktabs borders and repeated header rows, OMML equations, cross-reference hyperlinks,
/// headers, footers and fields, footnotes, numbering, and an updateFields flag so Word
/// recomputes the table of contents and the page numbers on opening — the result is a document
/// that can be corrected further in Word without losing anything.
/// </summary>
public sealed class DocxWriter
{
    /// <summary>The main WordprocessingML namespace and the relationships namespace.</summary>
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main",
                 R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    const string Namespaces = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"";

    /// <summary>
    /// The source document; it is read throughout and never changed here.
    /// </summary>
    readonly Document doc;
    /// <summary>
    /// Section list, footnotes and cited sources, computed once in the constructor and read by
    /// Contents, Footnotes() and the bibliography case.
    /// </summary>
    readonly Resolved resolved;

    /// <summary>
    /// Every zip entry gets this timestamp, so the package bytes do not depend on the time of
    /// writing.
    /// </summary>
    static readonly DateTimeOffset Fixed = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>The part the runs being written belong to, with its own relationships:
    /// the main document or the footnotes.</summary>
    sealed class Part
    {
        /// <summary>
        /// Relationships gathered while runs are written: hyperlinks and images for the main part,
        /// hyperlinks only for the footnotes part.
        /// </summary>
        public List<(string Id, string Type, string Target, bool External)> Rels { get; } = new();

        /// <summary>
        /// Ids start at rId100 so they never clash with the fixed rId1–rId4 that Rels writes for
        /// the document part; the first call gives rId100, the second rId101.
        /// </summary>
        public string Add(string type, string target, bool external)
        {
            var id = "rId" + (Rels.Count + 100);
            Rels.Add((id, type, target, external));
            return id;
        }
    }

    /// <summary>
    /// Both counters are pre-incremented, so bookmark ids and drawing ids start at 1 and each one
    /// is used once.
    /// </summary>
    int bookmarks, drawings;
    readonly Part main = new(), notes = new();
    /// <summary>
    /// Image files queued by Figure; Build stores them under word/media/ after all XML parts.
    /// </summary>
    readonly List<(string Name, byte[] Data)> media = new();
    /// <summary>
    /// One w:num per list, holding a literal "{id}" placeholder; Numbering() replaces it with the
    /// entry's 1-based position.
    /// </summary>
    readonly List<string> numbering = new();
    /// <summary>
    /// True while the next paragraph directly follows a heading, the title, an equation or the
    /// table of contents; Paragraph then skips the first-line indent. It starts true, so the first
    /// body paragraph is not indented.
    /// </summary>
    bool afterHeading = true;

    // ---- Writing ---------------------------------------------------------------------------

    DocxWriter(Document doc)
    {
        this.doc = doc;
        // Resolution happens once, before any writing, so numbers and footnotes are fixed before
        // Build reads them.
        resolved = Resolver.Resolve(doc);
    }

    /// <summary>Writes the document to a DOCX package.</summary>
    public static byte[] Write(Document doc) => new DocxWriter(doc).Build();

    /// <summary>
    /// Short form for the document's style settings, used by nearly every method.
    /// </summary>
    DocumentStyle S => doc.Style;

    /// <summary>
    /// Text goes through XmlChars.Clean first, then SecurityElement.Escape replaces &amp;, &lt;,
    /// &gt;, " and ' with entities, so the result can go into element text or attribute values.
    /// </summary>
    static string E(string s) => SecurityElement.Escape(XmlChars.Clean(s));
    /// <summary>
    /// WordprocessingML measures most lengths in twentieths of a point: 10.5 pt becomes 210, and 72
    /// pt becomes 1440.
    /// </summary>
    static int Twips(double pt) => (int)Math.Round(pt * 20);

    /// <summary>
    /// Any family other than Sans or Mono falls back to the serif face.
    /// </summary>
    static string FontName(FontFamily f) => f == FontFamily.Sans ? "Arial" :
        f == FontFamily.Mono ? "Courier New" : "Times New Roman";

    /// <summary>
    /// Builds the body first, then the section properties, then the zip. Header and footer
    /// relationships are added only after the body, so their ids come after any image or hyperlink
    /// ids.
    /// </summary>
    byte[] Build()
    {
        var body = new StringBuilder();

        // The title block needs both ShowTitle and a title; without a title nothing is written,
        // even when ShowTitle is set.
        if (S.ShowTitle && doc.Title != null)
            TitleBlock(body);

        if (doc.Abstract.Count > 0)
        {
            // The heading uses the centred bold AbstractHeading style, and each abstract block is
            // written with abstractBlock set, so its paragraphs take the indented, smaller
            // Abstract style.
            body.Append("<w:p><w:pPr><w:pStyle w:val=\"AbstractHeading\"/></w:pPr>")
                .Append(TextRun("Abstract", new RunStyle())).Append("</w:p>");
            foreach (var b in doc.Abstract) Block(b, body, abstractBlock: true);
        }
        // Keywords become one paragraph: a bold label followed by the keywords joined with commas.
        if (doc.Keywords.Count > 0)
            body.Append("<w:p>").Append(TextRun("Keywords: ", new RunStyle { Bold = true }))
                .Append(TextRun(string.Join(", ", doc.Keywords), new RunStyle())).Append("</w:p>");

        foreach (var b in doc.Blocks) Block(b, body);

        var (headerId, footerId) = (main.Add($"{R}/header", "header1.xml", false),
                                    main.Add($"{R}/footer", "footer1.xml", false));
        // The sectPr must be the last child of w:body; it defines the single section and points at
        // the one default header and footer.
        body.Append($"<w:sectPr><w:headerReference w:type=\"default\" r:id=\"{headerId}\"/>" +
            $"<w:footerReference w:type=\"default\" r:id=\"{footerId}\"/>");
        // Size is given in twips, and the page is marked landscape when it is wider than tall: 842
        // × 595 pt gives w:w 16840, w:h 11900 and landscape.
        body.Append($"<w:pgSz w:w=\"{Twips(S.PageWidth)}\" w:h=\"{Twips(S.PageHeight)}\"");
        if (S.PageWidth > S.PageHeight) body.Append(" w:orient=\"landscape\"");
        // Header and footer distances are half the top and bottom margins: a 72 pt top margin puts
        // the header 720 twips from the edge.
        body.Append($"/><w:pgMar w:top=\"{Twips(S.MarginTop)}\" w:right=\"{Twips(S.MarginRight)}\"" +
            $" w:bottom=\"{Twips(S.MarginBottom)}\" w:left=\"{Twips(S.MarginLeft)}\"" +
            $" w:header=\"{Twips(S.MarginTop / 2)}\" w:footer=\"{Twips(S.MarginBottom / 2)}\" w:gutter=\"0\"/>");
        // titlePg gives the first page its own header and footer; only default references are
        // written, so the first page shows neither.
        if (S.PlainFirstPage) body.Append("<w:titlePg/>");
        body.Append("</w:sectPr>");

        var output = new MemoryStream();
        // leaveOpen is true, so the MemoryStream stays usable after the archive is disposed.
        // Disposal writes the zip's central directory, which is why ToArray comes after the using
        // block.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            // Each XML part is written as UTF-8 without a byte-order mark, matching the encoding
            // the XML declarations state.
            void Entry(string name, string content)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = Fixed;
                using var s = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                s.Write(content);
            }

            Entry("[Content_Types].xml", ContentTypes());
            // Package-level relationships: rId1 points at the main document and rId2 at the core
            // properties.
            Entry("_rels/.rels", $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{R}/officeDocument\" " +
                "Target=\"word/document.xml\"/><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties\" Target=\"docProps/core.xml\"/></Relationships>");
            Entry("docProps/core.xml", Core());
            Entry("word/document.xml",
                $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                $"<w:document xmlns:w=\"{W}\" xmlns:r=\"{R}\" " +
                $"xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
                $"xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
                $"xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" " +
                $"xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\">" +
                $"<w:body>{body}</w:body></w:document>");
            Entry("word/styles.xml", Styles());
            // updateFields is set only when there is at least one section and some Contents block,
            // so Word refreshes the TOC and page numbers on opening. The footnotePr ids -1 and 0
            // match the separator footnotes that Footnotes() writes.
            Entry("word/settings.xml",
                $"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:settings xmlns:w=\"{W}\">" +
                (resolved.Sections.Count > 0 && doc.AllBlocks().Any(b => b is Contents) ? "<w:updateFields w:val=\"true\"/>" : "") +
                "<w:defaultTabStop w:val=\"720\"/><w:footnotePr><w:footnote w:id=\"-1\"/><w:footnote w:id=\"0\"/></w:footnotePr>" +
                "<w:compat><w:compatSetting w:name=\"compatibilityMode\" w:uri=\"http://schemas.microsoft.com/office/word\" w:val=\"15\"/></w:compat></w:settings>");
            // Written after the body, so every list that NewList registered is present.
            Entry("word/numbering.xml", Numbering());
            // Footnotes() adds hyperlink relationships to the notes part, so it must run before
            // the footnote relationships entry below is written.
            Entry("word/footnotes.xml", Footnotes());
            Entry("word/header1.xml", HeaderFooter("hdr", S.Header));
            Entry("word/footer1.xml", HeaderFooter("ftr", S.Footer));
            // By now the body and the footnotes have added all their images and links, so both
            // relationship lists are complete.
            Entry("word/_rels/document.xml.rels", Rels(main, document: true));
            Entry("word/_rels/footnotes.xml.rels", Rels(notes, document: false));
            foreach (var (name, data) in media)
            {
                // Images are stored without compression; each one already has the relationship
                // that Figure added.
                var entry = zip.CreateEntry($"word/media/{name}", CompressionLevel.NoCompression);
                entry.LastWriteTime = Fixed;
                using var s = entry.Open();
                s.Write(data, 0, data.Length);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Default entries cover .rels, .xml, .png and .jpeg files; each Word part then gets an
    /// Override with its specific content type.
    /// </summary>
    string ContentTypes()
    {
        var sb = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>");
        void Override(string part, string type) =>
            sb.Append($"<Override PartName=\"{part}\" ContentType=\"application/vnd.openxmlformats-officedocument.{type}\"/>");
        Override("/word/document.xml", "wordprocessingml.document.main+xml");
        Override("/word/styles.xml", "wordprocessingml.styles+xml");
        Override("/word/settings.xml", "wordprocessingml.settings+xml");
        Override("/word/numbering.xml", "wordprocessingml.numbering+xml");
        Override("/word/footnotes.xml", "wordprocessingml.footnotes+xml");
        Override("/word/header1.xml", "wordprocessingml.header+xml");
        Override("/word/footer1.xml", "wordprocessingml.footer+xml");
        sb.Append("<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/></Types>");
        return sb.ToString();
    }

    /// <summary>
    /// Document properties: title, authors joined with "; ", keywords joined with ", ", and the
    /// language, all escaped.
    /// </summary>
    string Core()
    {
        var b = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">");
        if (doc.Title != null) b.Append($"<dc:title>{E(doc.Title)}</dc:title>");
        if (doc.Authors.Count > 0) b.Append($"<dc:creator>{E(string.Join("; ", doc.Authors.Select(a => a.Name)))}</dc:creator>");
        if (doc.Keywords.Count > 0) b.Append($"<cp:keywords>{E(string.Join(", ", doc.Keywords))}</cp:keywords>");
        b.Append($"<dc:language>{E(S.Language)}</dc:language></cp:coreProperties>");
        return b.ToString();
    }

    /// <summary>
    /// For the document part, styles, settings, numbering and footnotes take the fixed ids
    /// rId1–rId4. The part's own relationships (rId100 and up) follow, with targets escaped because
    /// URLs may contain &amp;. Entries with the external flag get TargetMode External.
    /// </summary>
    static string Rels(Part part, bool document)
    {
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
        if (document)
            foreach (var (id, type) in new[] { ("rId1", "styles"), ("rId2", "settings"), ("rId3", "numbering"), ("rId4", "footnotes") })
                sb.Append($"<Relationship Id=\"{id}\" Type=\"{R}/{type}\" Target=\"{type}.xml\"/>");
        foreach (var (id, type, target, external) in part.Rels)
            sb.Append($"<Relationship Id=\"{id}\" Type=\"{type}\" Target=\"{E(target)}\"" +
                (external ? " TargetMode=\"External\"" : "") + "/>");
        sb.Append("</Relationships>");
        return sb.ToString();
    }

    // ---- Styles and numbering -------------------------------------------------------------

    string Styles()
    {
        // Writes the document defaults, then every paragraph and character style the body refers
        // to by id. Sizes are in half-points, derived from the base font size.
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            $"<w:styles xmlns:w=\"{W}\">");
        var font = FontName(S.Font);
        var heading = FontName(S.HeadingFont);
        // Half-points: an 11 pt font gives 22.
        var size = (int)Math.Round(S.FontSize * 2);
        // Drops Accent's first character and upper-cases the rest, giving the hex form that
        // w:color takes.
        var accent = S.Accent[1..].ToUpperInvariant();
        // Word's single spacing is 240 with lineRule auto. A LineHeight of 1.15 maps to 240, and
        // 1.5 maps to round(313.04) = 313.
        var line = (int)Math.Round(240 * S.LineHeight / 1.15);     // Word's 1.15 is 276.
        // Space after each paragraph, in points before conversion: ParagraphSpacing 1 × LineHeight
        // 1.2 × FontSize 10 = 12 pt, which is 240 twips.
        var space = Twips(S.ParagraphSpacing * S.LineHeight * S.FontSize);

        sb.Append("<w:docDefaults><w:rPrDefault><w:rPr>" +
            $"<w:rFonts w:ascii=\"{font}\" w:hAnsi=\"{font}\" w:cs=\"{font}\" w:eastAsia=\"{font}\"/><w:sz w:val=\"{size}\"/><w:szCs w:val=\"{size}\"/>" +
            $"<w:lang w:val=\"{E(S.Language)}\"/></w:rPr></w:rPrDefault>");
        // With Justify, justification is the default for every paragraph; only styles or
        // paragraphs with their own w:jc override it.
        sb.Append($"<w:pPrDefault><w:pPr><w:spacing w:after=\"{space}\" w:line=\"{line}\" w:lineRule=\"auto\"/>" +
            (S.Align == PaperAlign.Justify ? "<w:jc w:val=\"both\"/>" : "") + "</w:pPr></w:pPrDefault></w:docDefaults>");

        // Every style is based on Normal except Normal itself and the styles that pass basedOn
        // null (the two character styles). qFormat lists each style in Word's style gallery.
        void Style(string id, string name, string? ppr, string? rpr, string type = "paragraph", string? basedOn = "Normal") =>
            sb.Append($"<w:style w:type=\"{type}\" w:styleId=\"{id}\"><w:name w:val=\"{name}\"/>" +
                (basedOn != null && id != "Normal" ? $"<w:basedOn w:val=\"{basedOn}\"/>" : "") + "<w:qFormat/>" +
                (ppr != null ? $"<w:pPr>{ppr}</w:pPr>" : "") + (rpr != null ? $"<w:rPr>{rpr}</w:rPr>" : "") + "</w:style>");

        Style("Normal", "Normal", null, null);
        // The title is 1.7 × the body size with integer division: 22 half-points gives 37.
        Style("Title", "Title", "<w:jc w:val=\"center\"/><w:spacing w:before=\"0\" w:after=\"120\"/>",
            $"<w:rFonts w:ascii=\"{heading}\" w:hAnsi=\"{heading}\"/><w:sz w:val=\"{size * 17 / 10}\"/>");
        Style("Subtitle", "Subtitle", "<w:jc w:val=\"center\"/><w:spacing w:after=\"120\"/>",
            $"<w:sz w:val=\"{size * 12 / 10}\"/>");
        Style("Author", "Author", "<w:jc w:val=\"center\"/><w:spacing w:after=\"0\"/>", null);
        Style("AbstractHeading", "Abstract Heading", "<w:jc w:val=\"center\"/><w:spacing w:before=\"240\" w:after=\"60\"/>", "<w:b/>");
        Style("Abstract", "Abstract", "<w:ind w:left=\"720\" w:right=\"720\"/>", $"<w:sz w:val=\"{size * 92 / 100}\"/>");
        // Size factors for heading levels 1 to 6; levels 4 to 6 stay at body size.
        double[] sizes = { 1.4, 1.2, 1.05, 1.0, 1.0, 1.0 };
        for (var level = 1; level <= 6; level++)
            Style($"Heading{level}", $"heading {level}",
                $"<w:keepNext/><w:keepLines/><w:jc w:val=\"left\"/><w:spacing w:before=\"{(level == 1 ? 360 : 240)}\" w:after=\"120\"/><w:outlineLvl w:val=\"{level - 1}\"/>",
                $"<w:rFonts w:ascii=\"{heading}\" w:hAnsi=\"{heading}\"/><w:b/><w:color w:val=\"{accent}\"/><w:sz w:val=\"{(int)Math.Round(size * sizes[level - 1])}\"/>");
        Style("Caption", "caption", "<w:jc w:val=\"center\"/><w:spacing w:before=\"120\" w:after=\"240\"/>", $"<w:sz w:val=\"{size * 92 / 100}\"/>");
        Style("Quote", "Quote", "<w:ind w:left=\"720\" w:right=\"720\"/>", "<w:i/>");
        Style("Code", "Code", "<w:spacing w:after=\"0\" w:line=\"240\" w:lineRule=\"auto\"/>" +
            "<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"F5F5F5\"/><w:jc w:val=\"left\"/>",
            $"<w:rFonts w:ascii=\"Courier New\" w:hAnsi=\"Courier New\"/><w:sz w:val=\"{size * 9 / 10}\"/>");
        Style("ListParagraph", "List Paragraph", "<w:spacing w:after=\"60\"/>", null);
        Style("Bibliography", "Bibliography", "<w:ind w:left=\"440\" w:hanging=\"440\"/><w:jc w:val=\"left\"/>", null);
        Style("FootnoteText", "footnote text", "<w:spacing w:after=\"0\" w:line=\"240\" w:lineRule=\"auto\"/>",
            $"<w:sz w:val=\"{size * 8 / 10}\"/>");
        // TOC1–TOC3 put the page number at a right tab with a dot leader at the full text width,
        // and indent 240 twips per level below the first.
        for (var level = 1; level <= 3; level++)
            Style($"TOC{level}", $"toc {level}", $@"<w:tabs><w:tab w:val=""right"" w:leader=""dot"" w:pos=""{
                Twips(S.TextWidth)}""/></w:tabs><w:spacing w:after=""60""/><w:ind w:left=""{(level - 1) * 240}""/>", null);
        Style("FootnoteReference", "footnote reference", null, "<w:vertAlign w:val=\"superscript\"/>", "character", null);
        // Hyperlinks take the accent colour unless the accent is black, in which case a fixed blue
        // is used so links stand out.
        Style("Hyperlink", "Hyperlink", null, "<w:color w:val=\"" + (accent == "000000" ? "1F4E79" : accent) + "\"/>", "character", null);
        sb.Append("</w:styles>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes four abstract definitions, one per list style, then the per-list instances that
    /// NewList gathered.
    /// </summary>
    string Numbering()
    {
        var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            $"<w:numbering xmlns:w=\"{W}\">");
        // Each list style gets one definition and each list its own numbered instance and start
        // value, so nested lists and several lists in a row all restart as written; the levels
        // alternate by depth.
        var formats = new[] { "bullet", "decimal", "lowerLetter", "lowerRoman" };
        var glyphs = new[] { "•", "–", "◦" };
        // The abstract ids 0–3 follow the array order (bullet, decimal, letter, roman) and match
        // the type numbers that NewList picks.
        for (var type = 0; type < formats.Length; type++)
        {
            sb.Append($"<w:abstractNum w:abstractNumId=\"{type}\"><w:multiLevelType w:val=\"hybridMultilevel\"/>");
            for (var level = 0; level < 9; level++)
            {
                // Level 0 uses the list's own format. Bullet lists stay bulleted at every depth.
                // Other lists cycle by depth: level 1 → lowerLetter, level 2 → lowerRoman, level 3
                // → decimal, and so on.
                var format = level == 0 || type == 0 ? formats[type] : formats[1 + level % 3];
                // Bullets cycle through the three glyphs by depth; numbered levels show their own
                // counter and a dot, for example "%1." at level 0.
                var text = format == "bullet" ? glyphs[level % 3] : $"%{level + 1}.";
                // Text indent is 360 × (level + 1) + 360 twips with a 360 hanging number: level 0
                // sits at 720 and level 1 at 1080. Paragraph's continuation indent repeats this
                // formula.
                sb.Append($"<w:lvl w:ilvl=\"{level}\"><w:start w:val=\"1\"/><w:numFmt w:val=\"{format}\"/>" +
                    $"<w:lvlText w:val=\"{text}\"/><w:lvlJc w:val=\"left\"/><w:pPr><w:ind w:left=\"{360 * (level + 1) + 360}\" w:hanging=\"360\"/></w:pPr></w:lvl>");
            }
            sb.Append("</w:abstractNum>");
        }
        // Instance ids are 1-based, so entry k becomes numId k + 1, the same value NewList
        // returned for it.
        for (var k = 0; k < numbering.Count; k++)
            sb.Append(numbering[k].Replace("{id}", (k + 1).ToString()));
        sb.Append("</w:numbering>");
        return sb.ToString();
    }

    /// <summary>Registers a numbered instance for one list (restarting at its start value)
    /// and returns its WordprocessingML numbering id.</summary>
    int NewList(ListBlock list)
    {
        // Any style other than Bullet, Number or Letter uses the lower-roman definition.
        int type = list.Style switch { ListStyle.Bullet => 0, ListStyle.Number => 1, ListStyle.Letter => 2, _ => 3 };
        // The doubled braces produce a literal "{id}" in the string; Numbering() substitutes it
        // later. Only level 0 gets the start override, because nested lists register their own
        // instances.
        numbering.Add($"<w:num w:numId=\"{{id}}\"><w:abstractNumId w:val=\"{type}\"/>" +
                      $"<w:lvlOverride w:ilvl=\"0\"><w:startOverride w:val=\"{list.Start}\"/></w:lvlOverride></w:num>");
        // After the Add, Count is this entry's 1-based position, which becomes its numId.
        return numbering.Count;
    }

    /// <summary>
    /// Writes the two separator footnotes (ids -1 and 0) that settings refers to, then one footnote
    /// per resolved note.
    /// </summary>
    string Footnotes()
    {
        var sb = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            $"<w:footnotes xmlns:w=\"{W}\" xmlns:r=\"{R}\" " +
            $"xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" " +
            $"xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            $"xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" " +
            $"xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\">" +
            "<w:footnote w:type=\"separator\" w:id=\"-1\"><w:p><w:pPr><w:spacing w:after=\"0\"/></w:pPr><w:r><w:separator/></w:r></w:p></w:footnote>" +
            "<w:footnote w:type=\"continuationSeparator\" w:id=\"0\"><w:p><w:pPr><w:spacing w:after=\"0\"/></w:pPr><w:r><w:continuationSeparator/></w:r></w:p></w:footnote>");
        foreach (var note in resolved.Footnotes)
        {
            // Each footnote id is the note's number, the same value that a FootnoteInline writes
            // as its reference id. footnoteRef shows that number at the start of the note.
            sb.Append($"<w:footnote w:id=\"{note.Number}\"><w:p><w:pPr><w:pStyle w:val=\"FootnoteText\"/></w:pPr>" +
                "<w:r><w:rPr><w:rStyle w:val=\"FootnoteReference\"/></w:rPr><w:footnoteRef/></w:r>");
            sb.Append(TextRun(" ", new RunStyle()));
            // Runs get the notes part, so links inside footnotes are recorded in the footnotes
            // relationships, not the document's.
            sb.Append(Runs(note.Children, new RunStyle(), notes));
            sb.Append("</w:p></w:footnote>");
        }
        sb.Append("</w:footnotes>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds one paragraph with centre and right tab stops. The spec's "|"-separated pieces fill
    /// the left, centre and right slots, and placeholders become text or page fields.
    /// </summary>
    string HeaderFooter(string tag, string spec)
    {
        var sb = new StringBuilder($"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
            $"<w:{tag} xmlns:w=\"{W}\" xmlns:r=\"{R}\" " +
            $"xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"><w:p><w:pPr><w:tabs>");
        sb.Append($"<w:tab w:val=\"center\" w:pos=\"{Twips(S.TextWidth / 2)}\"/><w:tab w:val=\"right\" w:pos=\"{Twips(S.TextWidth)}\"/></w:tabs><w:spacing w:after=\"0\"/></w:pPr>");
        // A null spec is treated as empty, which yields a single empty piece.
        var parts = (spec ?? "").Split('|');
        // A single piece goes in the centre slot: "[page]" becomes { "", "[page]", "" }. Two
        // pieces fill left and centre, and any pieces after the third are ignored by the loop
        // bound.
        if (parts.Length == 1) parts = new[] { "", parts[0], "" };
        var style = new RunStyle { Scale = 0.9 };
        for (var p = 0; p < Math.Min(3, parts.Length); p++)
        {
            // A tab before the second and third slots moves them to the centre and right stops.
            if (p > 0) sb.Append("<w:r><w:tab/></w:r>");
            // The capture group makes Regex.Split keep each placeholder as its own piece: "Page
            // [page] of [pages]" splits into "Page ", "[page]", " of ", "[pages]" and an empty
            // piece, which is then skipped.
            foreach (var piece in Regex.Split(parts[p].Trim(), @"(\[(?:page|pages|title|author|date)\])"))
            {
                if (piece.Length == 0) continue;
                // Page numbers are simple fields whose stored result is "1" until Word
                // recalculates them.
                if (piece == "[page]" || piece == "[pages]")
                    sb.Append($"<w:fldSimple w:instr=\" {(piece == "[page]" ? "PAGE" : "NUMPAGES")} \">" +
                        TextRun("1", style) + "</w:fldSimple>");
                else sb.Append(TextRun(Field(piece), style));
            }
        }
        sb.Append($"</w:p></w:{tag}>");
        return sb.ToString();
    }

    /// <summary>
    /// Replaces the title, author and date placeholders with document values, empty when the value
    /// is missing; any other piece is returned unchanged.
    /// </summary>
    string Field(string piece) => piece switch
    {
        "[title]" => doc.Title ?? string.Empty,
        "[author]" => string.Join(", ", doc.Authors.Select(a => a.Name)),
        "[date]" => doc.Date ?? string.Empty,
        _ => piece,
    };

    /// <summary>
    /// With TitlePage, an empty paragraph whose space-before is a quarter of the page height pushes
    /// the block down, and a page break ends it.
    /// </summary>
    void TitleBlock(StringBuilder body)
    {
        if (S.TitlePage)
            body.Append($"<w:p><w:pPr><w:spacing w:before=\"{Twips(S.PageHeight * 0.25)}\"/></w:pPr></w:p>");
        // Build calls this only when Title is non-null, which the null-forgiving operator relies
        // on.
        body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Title\"/></w:pPr>{TextRun(doc.Title!, new RunStyle())}</w:p>");
        if (doc.Subtitle != null)
            body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Subtitle\"/></w:pPr>{TextRun(doc.Subtitle, new RunStyle())}</w:p>");
        foreach (var person in doc.Authors)
        {
            // Each author is one Author paragraph; affiliation and email follow after line breaks,
            // at 0.9 size and, for the email, in monospace.
            body.Append("<w:p><w:pPr><w:pStyle w:val=\"Author\"/><w:spacing w:before=\"120\" w:after=\"0\"/></w:pPr>" +
                TextRun(person.Name, new RunStyle()));
            if (person.Affiliation != null)
                body.Append($"<w:r><w:br/></w:r>" + TextRun(person.Affiliation, new RunStyle { Scale = 0.9 }));
            if (person.Email != null)
                body.Append($"<w:r><w:br/></w:r>" + TextRun(person.Email, new RunStyle { Scale = 0.9, Mono = true }));
            body.Append("</w:p>");
        }
        if (doc.Date != null)
            body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Author\"/><w:spacing w:before=\"120\" w:after=\"240\"/></w:pPr>{TextRun(doc.Date, new RunStyle())}</w:p>");
        if (S.TitlePage) body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
    }

    /// <summary>
    /// Only blocks with an Id get a bookmark. The pre-increment takes a fresh id, and the end tag
    /// reuses the same counter value so both tags match.
    /// </summary>
    string Bookmark(Block b, string content) =>
        b.Id == null ? content : $"<w:bookmarkStart w:id=\"{++bookmarks}\" w:name=\"{BookmarkName(b.Id)}\"/>{content}<w:bookmarkEnd w:id=\"{bookmarks}\"/>";

    /// <summary>
    /// Keeps ASCII letters and digits, replaces everything else with '_', adds the "k_" prefix and
    /// cuts the result to 40 characters: "sec:intro" becomes "k_sec_intro". Section bookmarks,
    /// Contents links and RefInline anchors all use this, so references and targets get the same
    /// name.
    /// </summary>
    internal static string BookmarkName(string id) =>
        new string(id.Select(c => char.IsLetterOrDigit(c) && c < 128 ? c : '_').ToArray()) is var n && ("k_" + n).Length <= 40 ? "k_" + n : ("k_" + n)[..40];

    // ---- Blocks ----------------------------------------------------------------------------

    void Block(Block block, StringBuilder body, bool abstractBlock = false, int listLevel = -1, int listId = 0)
    {
        // listLevel is −1 outside lists, 0 or more for a list item's first paragraph, and −2 −
        // level for its later paragraphs; listId is the numbering instance.
        switch (block)
        {
            case Section s:
            {
                // Levels deeper than 6 use Heading6, since only six heading styles exist.
                body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Heading{Math.Min(6, s.Level)}\"/>");
                if (s.NewPage) body.Append("<w:pageBreakBefore/>");
                body.Append("</w:pPr>");
                // A section number is separated from the title by an em space.
                var inner = (s.Number != null ? TextRun(s.Number + "\u2003", new RunStyle()) : string.Empty) +
                            Runs(s.Title, new RunStyle(), main);
                body.Append(Bookmark(s, inner)).Append("</w:p>");
                // The next paragraph after a heading is not indented. Child blocks are written
                // without any list or abstract context.
                afterHeading = true;
                foreach (var child in s.Blocks) Block(child, body);
                return;
            }
            case Paragraph p:
                // In the abstract, every paragraph takes the Abstract style. Otherwise only first
                // paragraphs of list items get ListParagraph; continuation paragraphs (negative
                // levels) stay unstyled and are indented by Paragraph.
                Paragraph(p, body, abstractBlock ? "Abstract" : listLevel >= 0 ? "ListParagraph" : null, listLevel, listId);
                return;
            case ListBlock list:
                // One Word list per block — with its own numbering instance, so each list both
                // restarts and honours its start value — with items at their own level.
                var listNumbering = NewList(list);
                // In a top-level list (listLevel −1), an item's first block gets level 0. Later
                // blocks get −2 − 0 = −2, which Paragraph turns into a 720-twip indent with no
                // number.
                foreach (var item in list.Items)
                {
                    var first = true;
                    // A nested list goes one level deeper and registers its own numbering instance
                    // when it is written.
                    foreach (var sub in item.Blocks)
                        if (sub is ListBlock nested)
                            Block(nested, body, abstractBlock, listLevel + 1);
                        else
                        {
                            // Only Paragraph and nested lists use the level and id; other blocks
                            // inside an item ignore them.
                            Block(sub, body, abstractBlock, first ? listLevel + 1 : -2 - (listLevel + 1), listNumbering);
                            first = false;
                        }
                }
                // Text after a list keeps its normal first-line indent.
                afterHeading = false;
                return;
            case Table t: Table(t, body); return;
            case Figure f: Figure(f, body); return;
            case MathBlock m:
            {
                var omath = MathOmml.Write(m.Node);
                // A numbered equation sits at a centre tab with its number at the right tab. The
                // bookmark wraps the math, so references jump to the equation.
                if (m.Numbered)
                    body.Append("<w:p><w:pPr><w:tabs>" +
                        $"<w:tab w:val=\"center\" w:pos=\"{Twips(S.TextWidth / 2)}\"/>" +
                        $"<w:tab w:val=\"right\" w:pos=\"{Twips(S.TextWidth)}\"/></w:tabs>" +
                        "<w:jc w:val=\"left\"/><w:spacing w:before=\"120\" w:after=\"120\"/></w:pPr>" +
                        $"<w:r><w:tab/></w:r>{Bookmark(m, omath)}<w:r><w:tab/></w:r>{TextRun($"({m.Number})", new RunStyle())}</w:p>");
                else
                    body.Append("<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr>" +
                        $"<m:oMathPara>{omath}</m:oMathPara></w:p>");
                // Text that continues after a display equation is not indented.
                afterHeading = true;
                return;
            }
            case CodeBlock code:
            {
                // Each source line becomes its own Code paragraph. An empty line gets a single
                // space so its run is not empty, and only the last line gets extra space after it.
                var lines = code.Text.Split('\n');
                for (var i = 0; i < lines.Length; i++)
                    body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Code\"/>" +
                        (i == lines.Length - 1 ? "<w:spacing w:after=\"200\"/>" : "") + "</w:pPr>" +
                        TextRun(lines[i].Length == 0 ? " " : lines[i], new RunStyle()) + "</w:p>");
                afterHeading = false;
                return;
            }
            case Quote q:
                // Quoted paragraphs take the Quote style with no list level; any other child block
                // is written as usual.
                foreach (var child in q.Blocks)
                    if (child is Paragraph qp) Paragraph(qp, body, "Quote", -1, 0);
                    else Block(child, body);
                // The attribution is a right-aligned Quote paragraph starting with an em dash.
                if (q.Attribution != null)
                    body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Quote\"/><w:jc w:val=\"right\"/></w:pPr>" +
                        TextRun("— " + q.Attribution, new RunStyle()) + "</w:p>");
                return;
            case PageBreak: body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>"); return;
            case Spacer sp:
                // An exact line height sets the gap, with a floor of 20 twips: a 0.5 pt spacer
                // becomes 10 and is raised to 20.
                body.Append($"<w:p><w:pPr><w:spacing w:before=\"0\" w:after=\"0\" w:line=\"{Math.Max(20, Twips(sp.Height))}\" w:lineRule=\"exact\"/></w:pPr></w:p>");
                return;
            case Rule:
                // A horizontal rule is an empty paragraph with a bottom border.
                body.Append("<w:p><w:pPr><w:pBdr><w:bottom w:val=\"single\" w:sz=\"6\" w:space=\"1\" w:color=\"auto\"/></w:pBdr></w:pPr></w:p>");
                return;
            case Contents c: Contents(c, body); return;
            case Bibliography b:
                // With no cited sources, neither the heading nor any entries are written.
                if (resolved.Cited.Count == 0) return;
                body.Append("<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr>" + TextRun(b.Title, new RunStyle()) + "</w:p>");
                foreach (var source in resolved.Cited)
                {
                    body.Append("<w:p><w:pPr><w:pStyle w:val=\"Bibliography\"/></w:pPr>");
                    // In numeric style, each entry starts with its [n] label and a tab, which the
                    // Bibliography style's 440-twip hanging indent lines up.
                    if (S.Citations == CitationStyle.Numeric)
                        body.Append(TextRun("[" + source.Number + "]", new RunStyle())).Append("<w:r><w:tab/></w:r>");
                    body.Append(Runs(BibTex.Format(source, S.Citations), new RunStyle(), main)).Append("</w:p>");
                }
                return;
        }
    }

    /// <summary>
    /// Builds the paragraph properties in the order pStyle, numPr, spacing, ind, jc, then the runs
    /// wrapped in the paragraph's bookmark.
    /// </summary>
    void Paragraph(Paragraph p, StringBuilder body, string? style, int listLevel, int listId)
    {
        body.Append("<w:p><w:pPr>");
        if (style != null) body.Append($"<w:pStyle w:val=\"{style}\"/>");
        // A list item's later paragraphs carry their level as a negative listLevel: they sit
        // on the item's indent without a number of their own.
        if (listLevel >= 0) body.Append($"<w:numPr><w:ilvl w:val=\"{listLevel}\"/><w:numId w:val=\"{listId}\"/></w:numPr>");
        if (p.SpaceBefore > 0) body.Append($"<w:spacing w:before=\"{Twips(p.SpaceBefore)}\"/>");
        // The level is recovered as −2 − listLevel, and the indent matches Numbering's text
        // indent: −3 gives level 1 and 360 × 2 + 360 = 1080. Otherwise a first-line indent of 1.5
        // × the font size (11 pt gives 330 twips) applies only to unstyled paragraphs, with zero
        // paragraph spacing, not right after a heading, without NoIndent and without their own
        // alignment.
        if (listLevel <= -2) body.Append($"<w:ind w:left=\"{360 * (-2 - listLevel + 1) + 360}\"/>");
        else if (style == null && S.ParagraphSpacing == 0 && !afterHeading && !p.NoIndent && p.Align == null)
            body.Append($"<w:ind w:firstLine=\"{Twips(S.FontSize * 1.5)}\"/>");
        // Left, and any value not listed, is written as left.
        if (p.Align != null)
            body.Append("<w:jc w:val=\"" + (p.Align switch { PaperAlign.Right => "right", PaperAlign.Center => "center", PaperAlign.Justify => "both", _ => "left" }) + "\"/>");
        body.Append("</w:pPr>");
        // The paragraph's bold, scale and colour become the base style, which inline formatting
        // then builds on.
        var rs = new RunStyle { Bold = p.Bold, Scale = p.Scale, Color = p.Color };
        body.Append(Bookmark(p, Runs(p.Inlines, rs, main))).Append("</w:p>");
        afterHeading = false;
    }

    void Contents(Contents c, StringBuilder body)
    {
        body.Append($"<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr>{TextRun(c.Title, new RunStyle())}</w:p>");
        // Only levels up to min(3, Depth) are listed: Depth 2 gives levels 1 and 2. The entries
        // written here are the field's stored result, and Word replaces them when it updates the
        // field.
        var headings = resolved.Sections.Where(s => s.Level <= Math.Min(3, c.Depth)).ToList();
        for (var i = 0; i < headings.Count; i++)
        {
            var s = headings[i];
            body.Append($"<w:p><w:pPr><w:pStyle w:val=\"TOC{s.Level}\"/></w:pPr>");
            // The first entry opens the TOC field; its entries are hyperlinks that open
            // their page in Word; the last entry closes the field.
            if (i == 0)
                body.Append("<w:r><w:fldChar w:fldCharType=\"begin\" w:dirty=\"true\"/></w:r>" +
                    $"<w:r><w:instrText xml:space=\"preserve\"> TOC \\o \"1-{Math.Min(3, c.Depth)}\" \\h \\z \\u </w:instrText></w:r>" +
                    "<w:r><w:fldChar w:fldCharType=\"separate\"/></w:r>");
            // Entries carry the number, an em space and the plain title, but no page number; page
            // numbers appear when Word updates the TOC field.
            var pieces = (s.Number != null ? s.Number + "\u2003" : string.Empty) + InlineParser.Plain(s.Title);
            // The anchor uses the same BookmarkName as the section's heading bookmark, so the
            // entry links to it.
            if (s.Id != null)
                body.Append($"<w:hyperlink w:anchor=\"{BookmarkName(s.Id)}\">{TextRun(pieces, new RunStyle())}</w:hyperlink>");
            else body.Append(TextRun(pieces, new RunStyle()));
            // The field ends inside the last entry's paragraph. When there are no headings, only
            // the title paragraph is written and no field is opened.
            if (i == headings.Count - 1)
                body.Append("<w:r><w:fldChar w:fldCharType=\"end\"/></w:r>");
            body.Append("</w:p>");
        }
        // With TitlePage, the contents get a page of their own.
        if (S.TitlePage) body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
        afterHeading = true;
    }

    /// <summary>
    /// Measures the plain text of each single-column cell at the table's font size, bold for header
    /// or bold cells, and adds 12 pt of padding. Spanning cells are not measured but still move the
    /// column on, and every column gets at least 24 pt. A cell measuring 40 pt gives 52.
    /// </summary>
    double[] NaturalWidths(Table t, int columns)
    {
        var widths = new double[columns];
        foreach (var row in t.Rows)
        {
            var column = 0;
            foreach (var cell in row.Cells)
            {
                // Cells past the table's column count are ignored.
                if (cell.Span <= 1 && column < columns)
                {
                    var face = new Face(S.Font, row.Header || cell.Bold, false);
                    var width = StandardFonts.Measure(InlineParser.Plain(cell.Inlines), face, S.FontSize * t.Scale) + 12;
                    widths[column] = Math.Max(widths[column], width);
                }
                column += Math.Max(1, cell.Span);
            }
        }
        for (var i = 0; i < columns; i++) widths[i] = Math.Max(widths[i], 24);
        return widths;
    }

    void Table(Table t, StringBuilder body)
    {
        if (t.Caption != null)
            body.Append("<w:p><w:pPr><w:pStyle w:val=\"Caption\"/><w:keepNext/></w:pPr>" +
                Bookmark(t, TextRun("Table " + t.Number + ": ", new RunStyle { Bold = true }) + Runs(t.Caption, new RunStyle(), main)) + "</w:p>");
        // A table reporting zero columns is treated as having one.
        var columns = Math.Max(1, t.ColumnCount);
        var available = S.TextWidth;
        var specified = t.Widths.Count > 0;
        // Given widths are relative weights, and missing columns weigh 1.0: Widths [2, 1] over 3
        // columns become [2, 1, 1].
        var widths = specified
            ? Enumerable.Range(0, columns).Select(i => i < t.Widths.Count ? t.Widths[i] : 1.0).ToArray()
            : NaturalWidths(t, columns);
        var total = widths.Sum();
        // Natural widths are used as they are, capped at the text width.
        if (!specified) available = Math.Min(available, total);     // Natural width, not a stretch.

        // Given widths span the full text width (5000 fiftieths of a percent) with fixed layout.
        // Natural widths use auto width and autofit.
        body.Append($"<w:tbl><w:tblPr><w:tblW w:w=\"{(specified ? "5000\" w:type=\"pct" : "0\" w:type=\"auto")}\"/>" +
            "<w:jc w:val=\"center\"/><w:tblBorders>");
        // Border sizes are in eighths of a point: 12 gives a 1.5 pt rule and 4 a 0.5 pt rule.
        var rule = "w:val=\"single\" w:sz=\"12\" w:space=\"0\" w:color=\"000000\"";
        var light = "w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"";
        // Booktabs puts heavy rules at the top and bottom of the table, Grid draws light lines
        // everywhere, and any other setting draws no table borders.
        switch (t.Rules)
        {
            case TableRules.Booktabs:
                body.Append($"<w:top {rule}/><w:bottom {rule}/>");
                break;
            case TableRules.Grid:
                foreach (var side in new[] { "top", "left", "bottom", "right", "insideH", "insideV" })
                    body.Append($"<w:{side} {light}/>");
                break;
        }
        body.Append($"</w:tblBorders><w:tblLayout w:type=\"{(specified ? "fixed" : "autofit")}\"/>" +
                    "<w:tblCellMar><w:left w:w=\"100\" w:type=\"dxa\"/><w:right w:w=\"100\" w:type=\"dxa\"/></w:tblCellMar>" +
                    "<w:tblLook w:val=\"0000\"/></w:tblPr><w:tblGrid>");
        // Each grid column gets its share of the available width: weights [2, 1, 1] over 400 pt
        // give 200, 100 and 100 pt, that is 4000, 2000 and 2000 twips.
        foreach (var width in widths)
            body.Append($"<w:gridCol w:w=\"{Twips(available * width / total)}\"/>");
        body.Append("</w:tblGrid>");

        for (var r = 0; r < t.Rows.Count; r++)
        {
            var row = t.Rows[r];
            // True only on the last row of a run of header rows, where a rule under the header
            // would go.
            var bottom = row.Header && (r + 1 >= t.Rows.Count || !t.Rows[r + 1].Header);
            body.Append("<w:tr>");
            // tblHeader makes Word repeat header rows at the top of each page the table runs onto.
            if (row.Header) body.Append("<w:trPr><w:tblHeader/></w:trPr>");
            var column = 0;
            foreach (var cell in row.Cells)
            {
                var span = Math.Max(1, cell.Span);
                // A spanning cell's width is the sum of the weights it covers, scaled the same way
                // as the grid columns.
                var cellWidth = widths.Skip(column).Take(span).Sum() / total * available;
                // A spanning cell takes the alignment of the last column it covers.
                var align = t.AlignOf(column + span - 1);
                body.Append($"<w:tc><w:tcPr><w:tcW w:w=\"{Twips(cellWidth)}\" w:type=\"dxa\"/>");
                if (span > 1) body.Append($"<w:gridSpan w:val=\"{span}\"/>");
                // && binds tighter than ||. Cell borders are added for a light rule above rows
                // marked RuleAbove (except in Grid) and under the last header row when the table
                // has no other rules.
                if (bottom && t.Rules == TableRules.None || row.RuleAbove && t.Rules != TableRules.Grid)
                {
                    body.Append("<w:tcBorders>");
                    if (row.RuleAbove && t.Rules != TableRules.Grid) body.Append($"<w:top {light}/>");
                    if (bottom && t.Rules == TableRules.None) body.Append($"<w:bottom {light}/>");
                    body.Append("</w:tcBorders>");
                }
                body.Append("</w:tcPr><w:p><w:pPr><w:spacing w:before=\"40\" w:after=\"40\"/><w:jc w:val=\"" +
                    (align == ColumnAlign.Center ? "center" : align == ColumnAlign.Right ? "right" : "left") + "\"/></w:pPr>");
                // Header cells are bold, and cell text uses the table's scale.
                body.Append(Runs(cell.Inlines, new RunStyle { Bold = cell.Bold || row.Header, Scale = t.Scale }, main))
                    .Append("</w:p></w:tc>");
                column += span;
            }
            body.Append("</w:tr>");
        }
        // The table is followed by an empty paragraph with no space after it.
        body.Append("</w:tbl><w:p><w:pPr><w:spacing w:after=\"0\"/></w:pPr></w:p>");
        afterHeading = false;
    }

    void Figure(Figure f, StringBuilder body)
    {
        // Embedded image data is used when present; otherwise the file is loaded from Source,
        // relative to the document's base directory.
        var image = f.Image ?? ImageData.Load(Path.Combine(doc.BaseDirectory, f.Source));
        // Media names are numbered by position, image1, image2 and so on, with the image's own
        // format as the extension.
        var name = $"image{media.Count + 1}.{image.Format}";
        media.Add((name, image.Bytes));
        // The image relationship goes in the main part, because figures only appear in the body.
        var relId = main.Add($"{R}/image", $"media/{name}", false);
        // A Width fraction scales the text width. Otherwise the image's width is multiplied by
        // 0.75 and capped at the text width: 800 becomes 600 pt unless the text is narrower.
        var requested = f.Width > 0 ? S.TextWidth * f.Width : Math.Min(S.TextWidth, image.Width * 0.75);
        // Height keeps the aspect ratio; Math.Max stops a zero width from causing a division by
        // zero.
        var height = requested * image.Height / Math.Max(1, image.Width);
        // A 300 pt wide image becomes cx = 3,810,000.
        var cx = (long)(requested * 12700);     // EMU: 12700 per point.
        var cy = (long)(height * 12700);
        // One fresh id serves both docPr and cNvPr, and each figure gets its own.
        var id = ++drawings;
        // The alt text is the caption's plain text, or the file name when there is no caption.
        var altText = E(f.Caption != null ? InlineParser.Plain(f.Caption) : Path.GetFileName(f.Source));

        // keepNext keeps the image on the same page as the caption paragraph below it.
        body.Append($"<w:p><w:pPr><w:jc w:val=\"center\"/><w:keepNext/><w:spacing w:before=\"120\" w:after=\"0\"/></w:pPr>" +
            $"<w:r><w:drawing><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\">");
        body.Append($"<wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{id}\" name=\"Picture {id}\" descr=\"{altText}\"/>" +
            $"<wp:cNvGraphicFramePr><a:graphicFrameLocks noChangeAspect=\"1\"/></wp:cNvGraphicFramePr>" +
            "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>");
        body.Append($"<pic:nvPicPr><pic:cNvPr id=\"{id}\" name=\"{name}\"/><pic:cNvPicPr/></pic:nvPicPr>" +
            $"<pic:blipFill><a:blip r:embed=\"{relId}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>" +
            $"<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr>");
        body.Append("</pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p>");
        // The caption goes below the image, and its bookmark wraps the "Figure n:" label and the
        // caption text.
        if (f.Caption != null)
            body.Append("<w:p><w:pPr><w:pStyle w:val=\"Caption\"/></w:pPr>" +
                Bookmark(f, TextRun("Figure " + f.Number + ": ", new RunStyle { Bold = true }) + Runs(f.Caption, new RunStyle(), main)) + "</w:p>");
        afterHeading = false;
    }

    // ---- Inlines ---------------------------------------------------------------------------

    /// <summary>The formatting attached to a run of text.</summary>
    sealed class RunStyle
    {
        public bool Bold, Italic, Mono;
        public string? Color;
        public string? CharStyle;
        public double Scale = 1;
        /// <summary>
        /// Makes a shallow copy and applies the change to the copy, so nested inlines never alter
        /// their parent's style.
        /// </summary>
        public RunStyle With(Action<RunStyle> change) { var r = (RunStyle)MemberwiseClone(); change(r); return r; }
    }

    /// <summary>
    /// Writes one run. The w:rPr children follow the schema's required order (rStyle, rFonts, b, i,
    /// color, sz), and w:rPr is left out when nothing is set.
    /// </summary>
    string TextRun(string text, RunStyle style)
    {
        var sb = new StringBuilder("<w:r>");
        var rpr = new StringBuilder();
        if (style.CharStyle != null) rpr.Append($"<w:rStyle w:val=\"{style.CharStyle}\"/>");
        if (style.Mono) rpr.Append("<w:rFonts w:ascii=\"Courier New\" w:hAnsi=\"Courier New\"/>");
        if (style.Bold) rpr.Append("<w:b/>");
        if (style.Italic) rpr.Append("<w:i/>");
        // Units.Colour converts the colour, and its first character is dropped before it goes into
        // w:color.
        if (style.Color != null) rpr.Append($"<w:color w:val=\"{Units.Colour(style.Color)[1..]}\"/>");
        // Size in half-points: 11 pt at scale 0.9 gives round(19.8) = 20.
        if (style.Scale != 1) rpr.Append($"<w:sz w:val=\"{(int)Math.Round(S.FontSize * 2 * style.Scale)}\"/>");
        if (rpr.Length > 0) sb.Append($"<w:rPr>{rpr}</w:rPr>");
        // preserve keeps leading and trailing spaces, such as the one at the end of "Keywords: ".
        sb.Append($"<w:t xml:space=\"preserve\">{E(text)}</w:t></w:r>");
        return sb.ToString();
    }

    /// <summary>
    /// Turns inline nodes into runs, applying formatting through copied RunStyles. part decides
    /// which relationship list receives any hyperlinks; null inlines produce nothing.
    /// </summary>
    string Runs(IEnumerable<Inline>? inlines, RunStyle style, Part part)
    {
        var sb = new StringBuilder();
        foreach (var inline in inlines ?? Enumerable.Empty<Inline>())
            switch (inline)
            {
                case TextInline t: sb.Append(TextRun(t.Text, style)); break;
                case StrongInline s: sb.Append(Runs(s.Children, style.With(x => x.Bold = true), part)); break;
                // Emphasis toggles italic, so emphasis inside italic text comes out upright.
                case EmphasisInline e: sb.Append(Runs(e.Children, style.With(x => x.Italic = !x.Italic), part)); break;
                case CodeInline c: sb.Append(TextRun(c.Text, style.With(x => x.Mono = true))); break;
                case LinkInline l:
                {
                    // Each link adds a new external relationship, even when it repeats a URL.
                    var id = part.Add($"{R}/hyperlink", l.Url, true);
                    sb.Append($"<w:hyperlink r:id=\"{id}\">" + Runs(l.Children, style.With(x => x.CharStyle = "Hyperlink"), part) + "</w:hyperlink>");
                    break;
                }
                // Inline math is written as OMML directly between the runs.
                case MathInline m: sb.Append(MathOmml.Write(m.Node)); break;
                case CiteInline c: sb.Append(TextRun(c.Text, style)); break;
                // Cross-references point at the target's bookmark through the same BookmarkName
                // mapping that Bookmark uses.
                case RefInline r: sb.Append($"<w:hyperlink w:anchor=\"{BookmarkName(r.Id)}\">" + TextRun(r.Text, style) + "</w:hyperlink>"); break;
                // The reference id is the note's number, which matches the w:id that Footnotes()
                // gives that note.
                case FootnoteInline f: sb.Append("<w:r><w:rPr><w:rStyle w:val=\"FootnoteReference\"/></w:rPr><w:footnoteReference w:id=\"" + f.Number + "\"/></w:r>"); break;
                case LineBreakInline: sb.Append("<w:r><w:br/></w:r>"); break;
            }
        return sb.ToString();
    }
}
