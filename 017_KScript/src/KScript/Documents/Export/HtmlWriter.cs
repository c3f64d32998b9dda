/*
 * Builds a complete, standalone HTML page from a Document in one pass, appending everything to one
 * shared StringBuilder. Write creates a fresh instance, and its constructor resolves the document
 * first so footnotes, cited sources and the section list are ready before any output. Build writes
 * the head with the generated CSS, then the title block, abstract and keywords, then walks the
 * body blocks recursively through Block, which hands tables, contents lists and inline runs to
 * helpers. Footnotes gathered by the resolver are written last. Document text goes through H,
 * while numbers and some style values such as Accent and Color are appended as they are.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using KScript.Documents.Maths;
using KScript.Documents.Text;

namespace KScript.Documents.Export;

/// <summary>Renders a document as a standalone, responsive HTML5 page with embedded CSS. No JavaScript. Maths is MathML; figures are embedded as data URIs.</summary>
public sealed class HtmlWriter {
  readonly Document doc;
  /// <summary>
  /// Computed once in the constructor; footnotes, the cited sources and the section list used by
  /// Contents all come from here rather than from walking the document again.
  /// </summary>
  readonly Resolved resolved;
  /// <summary>
  /// Shared output buffer that Build and every block renderer append to in document order, so one
  /// instance produces exactly one page.
  /// </summary>
  readonly StringBuilder sb = new();

  HtmlWriter(Document doc) { this.doc = doc; resolved = Resolver.Resolve(doc); }

  public static string Write(Document doc) => new HtmlWriter(doc).Build();

  /// <summary>
  /// Runs text through XmlChars.Clean and then HTML-encodes it, so angle brackets, ampersands and
  /// quotes become entities; it is used for attribute values as well as element text.
  /// </summary>
  static string H(string s) => WebUtility.HtmlEncode(XmlChars.Clean(s));
  DocumentStyle S => doc.Style;

  /// <summary>
  /// Any value other than Sans or Mono falls through to the serif stack.
  /// </summary>
  static string Family(FontFamily f) => f switch {
    FontFamily.Sans => "\"Helvetica Neue\", Helvetica, Arial, sans-serif",
    FontFamily.Mono => "\"Courier New\", Courier, monospace",
    _ => "\"Times New Roman\", Times, Georgia, serif"
  };

  string Build() {
    sb.Append("<!DOCTYPE html>\n<html lang=\"").Append(H(S.Language)).Append("\">\n<head>\n<meta charset=\"utf-8\">\n");
    sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
    // The "Document" fallback applies only to the browser title; the visible title block needs a
    // non-null Title.
    sb.Append("<title>").Append(H(doc.Title ?? "Document")).Append("</title>\n");
    if (doc.Authors.Count > 0) sb.Append("<meta name=\"author\" content=\"").Append(H(string.Join(", ", doc.Authors.Select(a => a.Name)))).Append("\">\n");
    if (doc.Keywords.Count > 0) sb.Append("<meta name=\"keywords\" content=\"").Append(H(string.Join(", ", doc.Keywords))).Append("\">\n");
    // The style template name becomes a second class on main, next to doc.
    sb.Append("<style>\n").Append(Css()).Append("</style>\n</head>\n<body>\n<main class=\"doc ").Append(H(S.Template)).Append("\">\n");

    // The header is written only when ShowTitle is set and a title exists; subtitle, authors and
    // date are skipped whenever the title is.
    if (S.ShowTitle && doc.Title != null) {
      sb.Append("<header class=\"title-block\">\n<h1 class=\"title\">").Append(H(doc.Title)).Append("</h1>\n");
      if (doc.Subtitle != null) sb.Append("<p class=\"subtitle\">").Append(H(doc.Subtitle)).Append("</p>\n");
      if (doc.Authors.Count > 0) {
        sb.Append("<div class=\"authors\">");
        foreach (var a in doc.Authors) {
          sb.Append("<div class=\"author\"><span class=\"name\">").Append(H(a.Name)).Append("</span>");
          if (a.Affiliation != null) sb.Append("<span class=\"affiliation\">").Append(H(a.Affiliation)).Append("</span>");
          if (a.Email != null) sb.Append("<a class=\"email\" href=\"mailto:").Append(H(a.Email)).Append("\">").Append(H(a.Email)).Append("</a>");
          sb.Append("</div>");
        }
        sb.Append("</div>\n");
      }
      if (doc.Date != null) sb.Append("<p class=\"date\">").Append(H(doc.Date)).Append("</p>\n");
      sb.Append("</header>\n");
    }

    // The abstract goes through the same block renderer as the body, so it can hold any block
    // type.
    if (doc.Abstract.Count > 0) {
      sb.Append("<section class=\"abstract\">\n<h2>Abstract</h2>\n");
      Blocks(doc.Abstract);
      sb.Append("</section>\n");
    }
    // Keywords already appear in the meta tag when present; this repeats them as visible text
    // after the abstract.
    if (doc.Keywords.Count > 0) sb.Append("<p class=\"keywords\"><strong>Keywords:</strong> ").Append(H(string.Join(", ", doc.Keywords))).Append("</p>\n");

    Blocks(doc.Blocks);

    // Each list item's id fnN matches the fn link written for FootnoteInline, and its back link
    // targets the fnrefN superscript, so both sides must use the same Number.
    if (resolved.Footnotes.Count > 0) {
      sb.Append("<section class=\"footnotes\">\n<hr>\n<ol>\n");
      foreach (var f in resolved.Footnotes)
        sb.Append("<li id=\"fn").Append(f.Number).Append("\">").Append(Inlines(f.Children)).Append(" <a href=\"#fnref").Append(f.Number).Append("\" class=\"back\">↩</a></li>\n");
      sb.Append("</ol>\n</section>\n");
    }
    sb.Append("</main>\n</body>\n</html>\n");
    return sb.ToString();
  }

  string Css() {
    // Font size, page width and margins are all in points, each formatted through Units.N.
    var fs = Units.N(S.FontSize);
    var css = new StringBuilder();
    css.Append(":root { --accent: ").Append(S.Accent).Append("; }\n");
    css.Append("body { margin: 0; background: #f4f4f4; color: #111; }\n");
    // The screen view shows the page as a centred card whose maximum width and padding equal the
    // page width and margins.
    css.Append(".doc { box-sizing: border-box; max-width: ").Append(Units.N(S.PageWidth)).Append("pt; margin: 2rem auto; padding: ")
       .Append(Units.N(S.MarginTop)).Append("pt ").Append(Units.N(S.MarginRight)).Append("pt ").Append(Units.N(S.MarginBottom)).Append("pt ").Append(Units.N(S.MarginLeft))
       .Append("pt; background: #fff; box-shadow: 0 1px 4px rgba(0,0,0,.15); font-family: ").Append(Family(S.Font)).Append("; font-size: ").Append(fs)
       .Append("pt; line-height: ").Append(Units.N(S.LineHeight)).Append("; text-align: ").Append(S.Align.ToString().ToLowerInvariant()).Append("; hyphens: auto; }\n");
    css.Append(".doc h1, .doc h2, .doc h3, .doc h4, .doc h5, .doc h6 { font-family: ").Append(Family(S.HeadingFont)).Append("; color: var(--accent); text-align: left; line-height: 1.2; margin: 1.4em 0 .5em; }\n");
    css.Append(".doc h2 { font-size: 1.4em; } .doc h3 { font-size: 1.2em; } .doc h4 { font-size: 1.05em; } .doc .num { margin-right: .6em; }\n");
    // Zero paragraph spacing selects book-style first-line indents, cancelled after headings,
    // inside list items and table cells, and for noindent paragraphs. Otherwise the bottom margin
    // is spacing times line height in em; for example, spacing 1 with line height 1.5 gives 1.5em.
    if (S.ParagraphSpacing == 0)
      css.Append(".doc p { margin: 0; text-indent: 1.5em; } .doc h2 + p, .doc h3 + p, .doc h4 + p, .doc p.noindent, .doc li p, .doc td p { text-indent: 0; }\n");
    else
      css.Append(".doc p { margin: 0 0 ").Append(Units.N(S.ParagraphSpacing * S.LineHeight)).Append("em; }\n");

    css.Append(".title-block { text-align: center; margin-bottom: 2em; } .title { font-size: 1.8em; margin: 0 0 .3em; color: inherit; } .subtitle { font-size: 1.2em; margin: 0; }\n");
    css.Append(".authors { display: flex; flex-wrap: wrap; justify-content: center; gap: 1.5em; margin: 1em 0 .5em; } .author span, .author a { display: block; } .affiliation, .email { font-size: .9em; } .date { margin: 0; }\n");
    css.Append(".abstract { margin: 0 2.5em 2em; font-size: .92em; } .abstract h2 { text-align: center; font-size: 1em; color: inherit; margin: 0 0 .4em; } .keywords { text-indent: 0; margin-bottom: 1.5em; }\n");

    css.Append("figure { margin: 1.5em auto; text-align: center; } figure img { max-width: 100%; } figcaption, caption { font-size: .92em; margin: .5em 0; text-align: center; }\n");
    css.Append("table { border-collapse: collapse; margin: 1.2em auto; } td, th { padding: .25em .7em; vertical-align: top; }\n");
    css.Append("table.booktabs { border-top: 1.5px solid #000; border-bottom: 1.5px solid #000; } table.booktabs thead tr:last-child th { border-bottom: 1px solid #000; } tr.rule td { border-top: 1px solid #000; }\n");
    css.Append("table.grid td, table.grid th { border: 1px solid #000; } table.full { width: 100%; }\n");
    css.Append(".equation { display: flex; align-items: center; margin: 1em 0; } .equation math { flex: 1; } .equation .eqno { margin-left: 1em; }\n");
    css.Append("pre { background: #f5f5f5; padding: .8em 1em; font-size: .9em; overflow-x: auto; text-align: left; } code { font-family: \"Courier New\", Courier, monospace; }\n");
    css.Append("blockquote { margin: 1em 2em; font-style: italic; } blockquote .by { display: block; text-align: right; font-style: normal; }\n");
    css.Append(".toc ul { list-style: none; padding-left: 1.2em; } .toc > ul { padding-left: 0; } .toc a { color: inherit; text-decoration: none; }\n");
    css.Append(".references li { margin-bottom: .4em; } .footnotes { font-size: .9em; } .footnotes .back { text-decoration: none; } a { color: var(--accent); }\n");
    css.Append(".page-break { break-after: page; } hr.rule { border: 0; border-top: 1px solid #000; }\n");
    // For print, the card styling is removed and @page takes the document's page size and margins
    // instead.
    css.Append("@media print { body { background: none; } .doc { margin: 0; box-shadow: none; max-width: none; padding: 0; } @page { size: ")
       .Append(Units.N(S.PageWidth)).Append("pt ").Append(Units.N(S.PageHeight)).Append("pt; margin: ").Append(Units.N(S.MarginTop)).Append("pt ").Append(Units.N(S.MarginRight))
       .Append("pt ").Append(Units.N(S.MarginBottom)).Append("pt ").Append(Units.N(S.MarginLeft)).Append("pt; } h2, h3 { break-after: avoid; } figure, table { break-inside: avoid; } }\n");
    return css.ToString();
  }

  void Blocks(System.Collections.Generic.IEnumerable<Block> blocks) { foreach (var b in blocks) Block(b); }

  /// <summary>
  /// Yields an empty string when there is no id, or the attribute with a leading space so it can
  /// follow the tag name directly.
  /// </summary>
  static string IdAttr(Block b) => b.Id == null ? string.Empty : " id=\"" + H(b.Id) + "\"";

  void Block(Block block) {
    switch (block) {
      case Section s: {
        // A section's heading tag is its level plus one, capped at six: level 1 becomes h2 and
        // level 5 or deeper becomes h6.
        var tag = Math.Min(6, s.Level + 1);
        // The break marker is placed before the section; the page-break CSS forces a page break
        // after it when printing.
        if (s.NewPage) sb.Append("<div class=\"page-break\"></div>\n");
        sb.Append("<section").Append(IdAttr(s)).Append(">\n<h").Append(tag).Append('>');
        if (s.Number != null) sb.Append("<span class=\"num\">").Append(s.Number).Append("</span>");
        sb.Append(Inlines(s.Title)).Append("</h").Append(tag).Append(">\n");
        Blocks(s.Blocks);
        sb.Append("</section>\n");
        break;
      }
      case Paragraph p: {
        // Inline style covers paragraph alignment (\begin{center}) and size/colour/spacing formatting; a \center block paragraph is
        // also flagged noindent so centred lines do not even out with the body indent.
        var css = new System.Collections.Generic.List<string>();
        if (p.Align != null) css.Add("text-align: " + p.Align.ToString().ToLowerInvariant());
        if (p.Bold) css.Add("font-weight: bold");
        // A scale of 1 is the default and adds no style; other values become an em font size
        // relative to the surrounding text.
        if (p.Scale != 1) css.Add("font-size: " + Units.N(p.Scale) + "em");
        if (p.SpaceBefore > 0) css.Add("margin-top: " + Units.N(p.SpaceBefore) + "pt");
        if (p.Color != null) css.Add("color: " + p.Color);
        sb.Append("<p").Append(IdAttr(p)).Append(p.NoIndent || p.Align != null ? " class=\"noindent\"" : string.Empty)
          .Append(css.Count > 0 ? " style=\"" + string.Join("; ", css) + "\"" : string.Empty)
          .Append('>').Append(Inlines(p.Inlines)).Append("</p>\n");
        break;
      }
      case ListBlock l: {
        var tag = l.Ordered ? "ol" : "ul";
        sb.Append('<').Append(tag).Append(IdAttr(l));
        if (l.Ordered) {
          // Letter lists map to type "a", Roman to "i", and anything else to "1".
          sb.Append(" type=\"").Append(l.Style == ListStyle.Letter ? "a" : l.Style == ListStyle.Roman ? "i" : "1").Append('"');
          // The start attribute is left out for the default start of 1.
          if (l.Start != 1) sb.Append(" start=\"").Append(l.Start).Append('"');
        }
        sb.Append(">\n");
        foreach (var item in l.Items) {
          sb.Append("<li>");
          // An item holding one paragraph has its inlines written directly, with no p element, so
          // no paragraph margin or indent applies; any other item content is rendered as full
          // blocks.
          if (item.Blocks.Count == 1 && item.Blocks[0] is Paragraph ip) sb.Append(Inlines(ip.Inlines));
          else Blocks(item.Blocks);
          sb.Append("</li>\n");
        }
        sb.Append("</").Append(tag).Append(">\n");
        break;
      }
      case Table t:
        Table(t);
        break;
      case Figure f: {
        // A preloaded image is used as is; otherwise the file is read from Source relative to the
        // document's base directory and embedded as a base64 data URI.
        var img = f.Image ?? ImageData.Load(System.IO.Path.Combine(doc.BaseDirectory, f.Source));
        // Without a caption, the alt text is the file name minus its extension, so
        // "plots/fig1.png" gives "fig1".
        var caption = f.Caption != null ? InlineParser.Plain(f.Caption) : System.IO.Path.GetFileNameWithoutExtension(f.Source);
        sb.Append("<figure").Append(IdAttr(f)).Append("><img src=\"data:").Append(img.MimeType).Append(";base64,").Append(Convert.ToBase64String(img.Bytes))
          .Append("\" alt=\"").Append(H(caption)).Append('"');
        // Width is a fraction of the available width: 0.5 becomes 50%.
        if (f.Width > 0) sb.Append(" style=\"width: ").Append(Units.N(f.Width * 100)).Append("%\"");
        sb.Append('>');
        // A numbered caption is written only when a caption exists.
        if (f.Caption != null) sb.Append("<figcaption>Figure ").Append(f.Number).Append(": ").Append(Inlines(f.Caption)).Append("</figcaption>");
        sb.Append("</figure>\n");
        break;
      }
      case MathBlock m:
        sb.Append("<div class=\"equation\"").Append(IdAttr(m)).Append('>').Append(MathMl.Write(m.Node, display: true));
        // The equation number sits in a separate span that the flex layout places to the right of
        // the maths.
        if (m.Numbered) sb.Append("<span class=\"eqno\">(").Append(m.Number).Append(")</span>");
        sb.Append("</div>\n");
        break;
      case CodeBlock c:
        // The language name is written as a language- class on the code element, and the code text
        // is encoded.
        sb.Append("<pre").Append(IdAttr(c)).Append("><code").Append(c.Language != null ? " class=\"language-" + H(c.Language) + "\"" : string.Empty).Append('>').Append(H(c.Text)).Append("</code></pre>\n");
        break;
      case Quote q:
        sb.Append("<blockquote").Append(IdAttr(q)).Append(">\n");
        Blocks(q.Blocks);
        if (q.Attribution != null) sb.Append("<span class=\"by\">— ").Append(H(q.Attribution)).Append("</span>\n");
        sb.Append("</blockquote>\n");
        break;
      case PageBreak:
        sb.Append("<div class=\"page-break\"></div>\n");
        break;
      case Spacer s:
        sb.Append("<div style=\"height: ").Append(Units.N(s.Height)).Append("pt\"></div>\n");
        break;
      case Rule:
        sb.Append("<hr class=\"rule\">\n");
        break;
      case Contents c:
        Contents(c);
        break;
      case Bibliography b: {
        // When nothing is cited, the whole references section is omitted, including its heading.
        if (resolved.Cited.Count == 0) break;
        sb.Append("<section class=\"references\"").Append(IdAttr(b)).Append(">\n<h2>").Append(H(b.Title)).Append("</h2>\n");
        // Author-year citations use an unordered list; every other style uses a numbered list
        // whose order follows resolved.Cited.
        sb.Append(S.Citations == CitationStyle.AuthorYear ? "<ul>\n" : "<ol>\n");
        foreach (var s in resolved.Cited)
          sb.Append("<li id=\"ref-").Append(H(s.Key)).Append("\">").Append(Inlines(KScript.Documents.Text.BibTex.Format(s, S.Citations))).Append("</li>\n");
        sb.Append(S.Citations == CitationStyle.AuthorYear ? "</ul>\n" : "</ol>\n").Append("</section>\n");
        break;
      }
    }
  }

  void Contents(Contents c) {
    sb.Append("<nav class=\"toc\">\n<h2>").Append(H(c.Title)).Append("</h2>\n");
    // The count of ul elements currently open; it is raised or lowered to each entry's level
    // before the entry is written.
    var open = 0;
    // Only sections at or above the requested depth are listed.
    foreach (var h in resolved.Sections.Where(x => x.Level <= c.Depth)) {
      // For levels 1, 2, 2, 1 this writes one ul, then a second for the first level-2 entry,
      // nothing for the next, and closes one before the final level-1 entry.
      for (; open < h.Level; open++) sb.Append("<ul>");
      for (; open > h.Level; open--) sb.Append("</ul>");
      var label = (h.Number != null ? "<span class=\"num\">" + h.Number + "</span> " : string.Empty) + Inlines(h.Title);
      // Sections without an id are listed as plain text instead of links.
      sb.Append("<li>").Append(h.Id != null ? $"<a href=\"#{H(h.Id)}\">{label}</a>" : label).Append("</li>\n");
    }
    while (open-- > 0) sb.Append("</ul>");
    sb.Append("\n</nav>\n");
  }

  void Table(Table t) {
    var rules = t.Rules switch { TableRules.Booktabs => "booktabs", TableRules.Grid => "grid", _ => "plain" };
    // When explicit column widths are given, the table gets the full class and stretches to the
    // page width.
    sb.Append("<table class=\"").Append(rules).Append(t.Widths.Count > 0 ? " full" : string.Empty).Append('"').Append(IdAttr(t));
    if (t.Scale != 1) sb.Append(" style=\"font-size: ").Append(Units.N(t.Scale)).Append("em\"");
    sb.Append(">\n");
    if (t.Caption != null) sb.Append("<caption>Table ").Append(t.Number).Append(": ").Append(Inlines(t.Caption)).Append("</caption>\n");
    if (t.Widths.Count > 0) {
      // Widths are scaled to percentages of their sum: widths 1 and 3 give 25% and 75%.
      var total = t.Widths.Sum();
      sb.Append("<colgroup>");
      foreach (var w in t.Widths) sb.Append("<col style=\"width: ").Append(Units.N(w / total * 100)).Append("%\">");
      sb.Append("</colgroup>\n");
    }
    // Only the run of header rows at the start goes into thead with th cells; a header row after a
    // body row is written in tbody with td cells.
    var header = t.Rows.TakeWhile(r => r.Header).ToList();
    if (header.Count > 0) {
      sb.Append("<thead>\n");
      foreach (var r in header) Row(t, r, "th");
      sb.Append("</thead>\n");
    }
    sb.Append("<tbody>\n");
    foreach (var r in t.Rows.Skip(header.Count)) Row(t, r, "td");
    sb.Append("</tbody>\n</table>\n");
  }

  void Row(Table t, TableRow row, string tag) {
    sb.Append("<tr").Append(row.RuleAbove ? " class=\"rule\"" : string.Empty).Append('>');
    var col = 0;
    foreach (var cell in row.Cells) {
      // A span of zero or less counts as 1, so col always advances.
      var span = Math.Max(1, cell.Span);
      // A cell takes the alignment of the last column it covers: a cell at column 1 spanning 2
      // uses AlignOf(2).
      var align = t.AlignOf(col + span - 1);
      sb.Append('<').Append(tag);
      if (span > 1) sb.Append(" colspan=\"").Append(span).Append('"');
      var style = new System.Collections.Generic.List<string>();
      // Left is treated as the default and adds no style.
      if (align != ColumnAlign.Left) style.Add("text-align: " + align.ToString().ToLowerInvariant());
      if (cell.Bold) style.Add("font-weight: bold");
      if (style.Count > 0) sb.Append(" style=\"").Append(string.Join("; ", style)).Append('"');
      sb.Append('>').Append(Inlines(cell.Inlines)).Append("</").Append(tag).Append('>');
      col += span;
    }
    sb.Append("</tr>\n");
  }

  /// <summary>
  /// Uses its own local builder, which hides the field, and returns a string so callers can embed
  /// the result inside markup they are still building. Null input gives an empty string.
  /// </summary>
  string Inlines(System.Collections.Generic.IEnumerable<Inline>? inlines) {
    var sb = new StringBuilder();
    foreach (var i in inlines ?? Enumerable.Empty<Inline>()) {
      switch (i) {
        case TextInline t: sb.Append(H(t.Text)); break;
        case StrongInline s: sb.Append("<strong>").Append(Inlines(s.Children)).Append("</strong>"); break;
        case EmphasisInline e: sb.Append("<em>").Append(Inlines(e.Children)).Append("</em>"); break;
        case CodeInline c: sb.Append("<code>").Append(H(c.Text)).Append("</code>"); break;
        case LinkInline l: sb.Append("<a href=\"").Append(H(l.Url)).Append("\">").Append(Inlines(l.Children)).Append("</a>"); break;
        case MathInline m: sb.Append(MathMl.Write(m.Node, display: false)); break;
        // The link targets only the first citation key, while the visible text comes from the
        // citation's Text.
        case CiteInline c: sb.Append("<a class=\"cite\" href=\"#ref-").Append(H(c.Keys[0])).Append("\">").Append(H(c.Text)).Append("</a>"); break;
        case RefInline r: sb.Append("<a class=\"ref\" href=\"#").Append(H(r.Id)).Append("\">").Append(H(r.Text)).Append("</a>"); break;
        // The superscript's id fnrefN is the target of the back link in the footnote list, and its
        // link points at that list's fnN item.
        case FootnoteInline f: sb.Append("<sup id=\"fnref").Append(f.Number).Append("\"><a href=\"#fn").Append(f.Number).Append("\">").Append(f.Number).Append("</a></sup>"); break;
        case LineBreakInline: sb.Append("<br>"); break;
      }
    }
    return sb.ToString();
  }
}
