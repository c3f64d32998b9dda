/*
 * Lays a Document out into per-page drawing operations and hands them to PdfFile.Write. Write
 * resolves the document, loads figure images, then runs a layout pass. When a Contents block
 * exists, a second writer runs with the first pass's section page numbers so contents entries can
 * print them. Every block method shares the current page, the y cursor, pageEmpty and indentNext:
 * each advances y and calls NewPage when it would pass Limit, which already subtracts the footnote
 * space reserved on that page. Footnotes, headers, footers and generated section destinations are
 * added only in Finish, after Run has produced every page, so the total page count and each page's
 * footnotes are final.
 */
using System.Linq;
using KScript.Documents.Text;

namespace KScript.Documents.Pdf;

// Lays the document out on fixed-size pages and emits the file. Layout is done in document
// points from the top-left with a running cursor; the cursor moves down as blocks place.
public sealed class PdfWriter
{
	/// <summary>
	/// Heading size multipliers indexed by Level - 1, clamped at 5, so level 4 and deeper all use
	/// body size; with a 10pt body, level 1 is 14.5pt and level 2 is 12pt.
	/// </summary>
	private static readonly double[] HeadingScales = { 1.45, 1.20, 1.05, 1.0, 1.0, 1.0 };

	private readonly Document doc;
	private readonly Resolved resolved;
	private readonly DocumentStyle S;
	/// <summary>
	/// Null on the first pass, where Contents prints "0" for every entry; on the second pass it
	/// holds the 1-based pages the first pass recorded.
	/// </summary>
	private readonly Dictionary<Section, int> knownPages;   // pass 2: TOC page numbers
	private readonly List<PdfPage> pages = [];
	/// <summary>
	/// Footnotes claimed by lines placed on each page; they are drawn at that page's foot in
	/// Finish.
	/// </summary>
	private readonly Dictionary<PdfPage, List<FootnoteInline>> pageNotes = [];
	/// <summary>
	/// Height reserved at each page's foot for its footnotes, including the separator space added
	/// for the first note; Limit subtracts it.
	/// </summary>
	private readonly Dictionary<PdfPage, double> noteHeights = [];
	/// <summary>
	/// Named targets as a 0-based page index and a y offset from the top; a repeated id keeps the
	/// last position written.
	/// </summary>
	private readonly Dictionary<string, (int Page, double Y)> destinations = new(StringComparer.Ordinal);
	private readonly List<Bookmark> bookmarks = [];
	/// <summary>
	/// 1-based page on which each section's heading was placed; it becomes the next pass's
	/// knownPages and lets Finish generate destinations.
	/// </summary>
	private readonly Dictionary<Section, int> sectionPages = [];

	private PdfPage page;
	/// <summary>
	/// Cursor in points from the top of the current page; each block draws at y and then moves it
	/// down.
	/// </summary>
	private double y;
	/// <summary>
	/// True until something is drawn on the current page; Need, Gap, Lines and PageBreak check it
	/// so spacing and breaks never happen at the top of a fresh page.
	/// </summary>
	private bool pageEmpty = true;
	/// <summary>
	/// Set by a paragraph and cleared by every other kind of block, so only a paragraph that
	/// directly follows another paragraph can get a first-line indent.
	/// </summary>
	private bool indentNext;

	private PdfWriter(Document doc, Resolved resolved, Dictionary<Section, int> knownPages)
	{
		this.doc = doc;
		this.resolved = resolved;
		S = doc.Style;
		this.knownPages = knownPages;
	}

	public static byte[] Write(Document doc)
	{
		var resolved = Resolver.Resolve(doc);

		// Figures load their pixels before layout so aspect ratios are known.
		foreach (var figure in doc.AllBlocks().OfType<Figure>())
			if (figure.Image == null)
				figure.Image = ImageData.Load(FigurePath(doc, figure.Source));

		// The first pass runs without known page numbers; its sectionPages records where each
		// heading landed.
		var first = new PdfWriter(doc, resolved, null);
		first.Run();
		var pass = first;
		// The second pass is needed only when a Contents block has page numbers to print; it uses
		// the first pass's numbers for the entries.
		if (doc.AllBlocks().Any(b => b is Contents))
		{
			pass = new PdfWriter(doc, resolved, first.sectionPages);
			pass.Run();
		}
		// Finish runs on whichever writer ran last, so its pages, bookmarks and destinations are
		// the ones written.
		return pass.Finish();
	}

	// Page count under this engine's own layout, without building the file.
	public static int CountPages(Document doc)
	{
		// Runs a single pass, so any Contents block is laid out with "0" page numbers.
		var r = Resolver.Resolve(doc);
		foreach (var f in doc.AllBlocks().OfType<Figure>())
			if (f.Image == null)
				f.Image = ImageData.Load(FigurePath(doc, f.Source));
		var w = new PdfWriter(doc, r, null);
		w.Run();
		return w.pages.Count;
	}

	// Figure sources are resolved against the document's folder and must lie within it.
	private static string FigurePath(Document doc, string source)
	{
		// An empty or null BaseDirectory resolves against the current working directory.
		string root = Path.GetFullPath(string.IsNullOrEmpty(doc.BaseDirectory) ? "." : doc.BaseDirectory);
		string full = Path.GetFullPath(Path.Combine(root, source));
		// The trailing separator makes a sibling such as "docs2" fail the prefix test against
		// "docs"; the comparison is ordinal and therefore case-sensitive.
		string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
		if (!full.StartsWith(prefix, StringComparison.Ordinal))
			throw new FileNotFoundException("Figure source is outside the document folder.", source);
		return full;
	}

	#region Page geometry

	/// <summary>
	/// Top and Bottom are distances from the page's top edge, so Bottom is the lowest y body text
	/// may reach before footnotes are subtracted.
	/// </summary>
	private double Top => S.MarginTop;
	private double Bottom => S.PageHeight - S.MarginBottom;
	/// <summary>
	/// One body line in points; with FontSize 10 and LineHeight 1.2, Lead is 12, and
	/// ParagraphSpacing 0.5 gives a 6pt ParagraphGap.
	/// </summary>
	private double Lead => S.FontSize * S.LineHeight;
	private double ParagraphGap => S.ParagraphSpacing * Lead;

	/// <summary>
	/// Returns a new RunStyle each call, so callers can change Face or Colour on the result.
	/// </summary>
	private RunStyle Body(double scale = 1, bool italic = false) =>
		new()
		{
			Face = new(S.Font, Italic: italic),
			Size = S.FontSize * scale
		};

	// A column region. Nested spaces (indents, block quotes) inherit the cascading settings.
	private readonly record struct Frame(double X, double Width, bool Italic = false, double Scale = 1);

	#endregion

	#region Pages

	/// <summary>
	/// Starts with an empty page; when the title block is shown it draws the abstract itself, so
	/// the else branch only covers an abstract without a title block.
	/// </summary>
	private void Run()
	{
		NewPage();
		var f = new Frame(S.MarginLeft, S.TextWidth);
		if (S.ShowTitle && (doc.Title != null || doc.Authors.Count > 0))
			TitleBlock(f);
		else if (doc.Abstract.Count > 0)
			Abstract(f);
		Blocks(doc.Blocks, f);
	}

	private void NewPage()
	{
		// The footnote list and zero reservation are registered before anything reads Limit, which
		// indexes noteHeights by the current page.
		page = new PdfPage();
		pages.Add(page);
		pageNotes[page] = [];
		noteHeights[page] = 0;
		y = Top;
		pageEmpty = true;
	}

	// Footnote reservations are per page, so the limit follows whichever page y lands on;
	// during element drawing that is always the page being drawn.
	private double Limit => Bottom - noteHeights[page];

	/// <summary>
	/// Breaks only when the page already holds something, so a block taller than a whole page is
	/// drawn on a fresh page and overflows instead of looping.
	/// </summary>
	private void Need(double height)
	{
		if (!pageEmpty && y + height > Limit)
			NewPage();
	}

	private void Gap(double height)
	{
		// Vertical spacing is dropped at the top of a fresh page.
		if (!pageEmpty)
			y += height;
	}

	#endregion

	#region Blocks

	/// <summary>
	/// The page being drawn is always the last one added.
	/// </summary>
	private int PageIndex => pages.Count - 1;

	private void Mark(string id)
	{
		// The destination sits slightly above the top of the block for nicer viewer scrolling.
		if (id != null)
			destinations[id] = (PageIndex, Math.Max(0, y - S.FontSize));
	}

	// Glyphs sit on a baseline, not at their box's bottom edge: the slack from measuring a
	// line (and a footnote's, measured at its own size) splits half above the ascent and half
	// below the descent so every kind of line lands on the same grid. Lines already tall
	// enough keep their own height, so nothing shifts that did not need to.
	private (double Height, double Baseline) Metrics(Line line, double size)
	{
		// Example at size 10 with LineHeight 1.2 and a measured ascent 7 and descent 2: ascent
		// becomes 7.2, descent 2.2, height max(12, 11.4) = 12, baseline (12 - 9.4) / 2 + 7.2 =
		// 8.5.
		double ascent = Math.Max(line.Ascent, size * 0.72);
		double descent = Math.Max(line.Descent, size * 0.22);
		double height = Math.Max(size * S.LineHeight, ascent + descent + size * 0.2);
		return (height, (height - ascent - descent) / 2 + ascent);
	}

	private double NotesHeight(IEnumerable<FootnoteInline> notes, bool first)
	{
		// Notes set at 0.82 of body size, broken at text width less the number column of 1.6 note
		// sizes, and 1.25 note sizes per line; the 1.2 FontSize added for the first note matches
		// the two 0.6 FontSize steps Footnotes takes around its rule. A two-line first note at
		// FontSize 10 reserves 20.5 + 12 = 32.5.
		double fontSize = S.FontSize * 0.82, height = 0;
		foreach (var n in notes)
		{
			var flow = new TextFlow(n.Children, Body(0.82), S.Font);
			height += flow.Break(S.TextWidth - fontSize * 1.6, 0).Count * fontSize * 1.25;
		}
		return height + (first && height > 0 ? S.FontSize * 1.2 : 0);
	}

	// Places broken lines, claiming height for any footnotes they carry. Returns the baseline
	// y of the first line.
	private double Lines(List<Line> lines, Frame f, PaperAlign align, double size,
		Action<double> onFirstBaseline = null, int keepFirst = 2)
	{
		double firstBaseline = 0;
		for (int li = 0; li < lines.Count; li++)
		{
			var line = lines[li];
			var (height, baseline) = Metrics(line, size);
			// Footnotes referenced from this line; their height is claimed on the same page as the
			// line.
			var notes = line.Notes.ToList();
			// The first note on a page also pays for the separator rule.
			double notesHeight = notes.Count > 0 ? NotesHeight(notes, pageNotes[page].Count == 0) : 0;

			// Orphan control: never strand a paragraph's opening line alone at the foot of a page.
			double need = height;
			// With keepFirst above 1, the first line needs room for the second as well; headings
			// and contents entries pass 1 to turn this off.
			if (li == 0 && lines.Count > 1 && keepFirst > 1)
				need += Metrics(lines[1], size).Height;
			if (!pageEmpty && y + need + notesHeight > Limit)
			{
				NewPage();
				// The new page has no notes yet, so the reservation is recomputed as the first
				// note's, separator included.
				notesHeight = notes.Count > 0 ? NotesHeight(notes, true) : 0;
			}

			if (notes.Count > 0)
			{
				// Reserving here raises the bar for every later line on this page, since Limit
				// shrinks by the added height.
				pageNotes[page].AddRange(notes);
				noteHeights[page] += notesHeight;
			}
			TextFlow.Draw(line, f.X, y + baseline, f.Width, align, page);
			if (li == 0)
			{
				// The callback receives the first line's baseline so list labels and bibliography
				// numbers sit on it; with no lines, nothing is drawn, the callback is not called
				// and 0 is returned.
				firstBaseline = y + baseline;
				onFirstBaseline?.Invoke(firstBaseline);
			}
			y += height;
			pageEmpty = false;
		}
		return firstBaseline;
	}

	private void Text(List<Inline> inlines, Frame f, RunStyle style, PaperAlign align,
		double firstIndent = 0, Action<double> onFirstBaseline = null)
	{
		var flow = new TextFlow(inlines, style, S.Font);
		Lines(flow.Break(f.Width, firstIndent), f, align, style.Size, onFirstBaseline);
	}

	// A `marker` draws a list's hanging label beside the first block's first line.
	private void Blocks(IEnumerable<Block> blocks, Frame f, Action<double> marker = null)
	{
		foreach (var block in blocks)
		{
			Block(block, f, marker);
			marker = null;
		}
	}

	private void Block(Block block, Frame f, Action<double> marker)
	{
		switch (block)
		{
			// A section's children share its frame; nesting changes heading size, not indentation.
			case Section s: Heading(s, f); Blocks(s.Blocks, f); break;
			case Paragraph p: Paragraph(p, f, marker); break;
			case ListBlock l: List(l, f, marker); break;
			case Table t: Table(t, f); break;
			case Figure g: Figure(g, f); break;
			case MathBlock m: Equation(m, f); break;
			case CodeBlock c: Code(c, f); break;
			case Quote q:
			{
				Gap(Lead * 0.3);
				double indent = S.FontSize * 1.5;
				// The quote is narrowed by 1.5 font sizes on both sides and set in italic, keeping
				// the outer scale.
				var inner = new Frame(f.X + indent, f.Width - 2 * indent, true, f.Scale);
				double top = y;
				int topPage = PageIndex;
				Blocks(q.Blocks, inner);
				if (q.Attribution != null)
					Text(new List<Inline> { new TextInline("— " + q.Attribution) }, inner,
						Body(f.Scale), PaperAlign.Right);
				// The side bar is drawn only when the quote stayed on one page, and it stops one
				// ParagraphGap short of y so it ends at the last text rather than the trailing
				// gap.
				if (PageIndex == topPage)
					page.Ops.Add(new LineOp { X1 = f.X + indent * 0.4, Y1 = top, X2 = f.X + indent * 0.4, Y2 = y - ParagraphGap, Width = 1.2, Colour = "#bbbbbb" });
				Gap(Lead * 0.3);
				indentNext = false;
				break;
			}
			case PageBreak:
				// Ignored on a page with nothing on it, so consecutive breaks do not produce blank
				// pages.
				if (!pageEmpty)
					NewPage();
				break;
			case Spacer s:
				// Unlike Gap, a spacer moves the cursor even at the top of a page; if it
				// overflows, the new page starts at Top and the rest of the spacer is dropped.
				y += s.Height;
				if (y > Limit)
					NewPage();
				break;
			case Rule:
				Gap(Lead * 0.3);
				// The rule is drawn in the middle of a 0.6 Lead band that is reserved on one page.
				Need(Lead * 0.6);
				page.Ops.Add(new LineOp
				{
					X1 = f.X, Y1 = y + Lead * 0.3,
					X2 = f.X + f.Width, Y2 = y + Lead * 0.3,
					Width = 0.5, Colour = "#000000"
				});
				y += Lead * 0.6;
				pageEmpty = false;
				indentNext = false;
				break;
			case Contents c: Contents(c, f); break;
			case Bibliography b: Bibliography(b, f); break;
		}
	}

	private void Heading(Section s, Frame f)
	{
		if (s.NewPage && !pageEmpty)
			NewPage();

		// Size comes from HeadingScales; Face is bold, and italic only for level 4 and deeper when
		// the heading font is serif.
		double size = S.FontSize * HeadingScales[Math.Min(5, s.Level - 1)];
		var style = new RunStyle
		{
			Face = new(S.HeadingFont, true, s.Level >= 4 && S.HeadingFont == FontFamily.Serif),
			Size = size,
			Colour = S.Accent
		};
		var text = new List<Inline>();
		if (s.Number != null)
			text.Add(new TextInline(s.Number + "\u2002\u2002"));
		text.AddRange(s.Title);

		var lines = new TextFlow(text, style, S.HeadingFont).Break(f.Width, 0);
		// The full heading height is measured before placing so Need can keep it whole.
		double blockHeight = lines.Sum(l => Metrics(l, size).Height);

		// More space goes before top-level headings than before lower ones.
		Gap(size * (s.Level == 1 ? 1.1 : 0.8));
		Need(blockHeight + size * 0.4 + Lead * 2.2);   // keep a few following lines with the heading
		// The destination, bookmark and page number are recorded after Need so they point to the
		// page where the heading actually lands.
		Mark(s.Id);
		bookmarks.Add(new()
		{
			Title = (s.Number != null ? s.Number + " " : "") + InlineParser.Plain(s.Title),
			Level = s.Level,
			Page = PageIndex,
			Y = Math.Max(0, y - size)
		});
		// Stored 1-based, the form the contents prints.
		sectionPages[s] = PageIndex + 1;

		// Orphan control is off here because Need has already reserved the heading plus following
		// lines.
		Lines(lines, f, PaperAlign.Left, size, null, 1);
		y += size * 0.4;
		indentNext = false;
	}

	private void Paragraph(Paragraph p, Frame f, Action<double> marker)
	{
		// The frame scale multiplies the paragraph's own, so a paragraph in the abstract at scale
		// 1 draws at 0.92.
		double scale = f.Scale * p.Scale;
		var style = Body(scale, f.Italic);
		if (p.Bold)
			style.Face = style.Face.WithBold();
		if (p.Color != null)
			style.Colour = Units.Colour(p.Color);
		if (p.SpaceBefore > 0)
			y += p.SpaceBefore;

		var align = p.Align ?? S.Align;
		// Indent only when paragraphs have no spacing, the previous block was a paragraph, the
		// paragraph does not opt out, uses the default alignment, and is not the first block of a
		// list item; the indent is 1.5 font sizes.
		bool indent = S.ParagraphSpacing == 0 && indentNext && !p.NoIndent && p.Align == null && marker == null;
		double firstIndent = indent ? S.FontSize * 1.5 : 0;
		var flow = new TextFlow(p.Inlines, style, S.Font);
		var lines = flow.Break(f.Width, firstIndent);

		Mark(p.Id);
		// The list marker, if any, is drawn on this paragraph's first baseline.
		Lines(lines, f, align, style.Size, marker);
		// A list item's first paragraph gets no trailing gap; other paragraphs get ParagraphGap.
		y += marker != null ? 0 : ParagraphGap;
		indentNext = true;
	}

	// One marker column for the whole list, so wide labels ("9." against "10.") share an edge.
	private void List(ListBlock list, Frame f, Action<double> outer)
	{
		// Labels end half a font size before the item text; with FontSize 10 an ordered list has a
		// 20pt column, so "9." and "10." both end 15pt right of the frame edge.
		double markerWidth = S.FontSize * (list.Ordered ? 2 : 1.6);
		if (outer == null)
			Gap(ParagraphGap > 0 ? 0 : Lead * 0.25);

		for (int i = 0; i < list.Items.Count; i++)
		{
			var item = list.Items[i];
			var inset = new Frame(f.X + markerWidth, f.Width - markerWidth, f.Italic, f.Scale);
			// Labels are italic only for ordered lists inside an italic frame.
			var markerStyle = Body(f.Scale, f.Italic && list.Ordered);
			string text = list.Marker(i);
			double right = f.X + markerWidth - S.FontSize * 0.5;
			// When a list opens an item of another list, both labels are drawn by this callback on
			// the same first baseline.
			var outerMarker = i == 0 ? outer : null;  // the enclosing list's marker rides on the first item

			if (item.Blocks.Count == 0)
				item.Blocks.Add(new Paragraph());
			Blocks(item.Blocks, inset, baseline =>
			{
				outerMarker?.Invoke(baseline);
				DrawText(text, markerStyle,
					right - StandardFonts.Measure(text, markerStyle.Face, markerStyle.Size), baseline);
			});
			if (i < list.Items.Count - 1)
				y += Lead * 0.15;
		}
		// Trailing space is ParagraphGap, or a quarter line when paragraphs have no spacing.
		y += ParagraphGap > 0 ? ParagraphGap : Lead * 0.25;
		indentNext = false;
	}

	private void DrawText(string text, RunStyle style, double x, double baseline)
	{
		// Each run carries its own font and bytes, and x advances by the run's width so runs
		// follow one another.
		foreach (var (font, bytes, width) in StandardFonts.Runs(text, style.Face, style.Size))
		{
			page.Ops.Add(new TextOp { Font = font, Size = style.Size, X = x, Y = baseline, Bytes = bytes, Colour = style.Colour });
			x += width;
		}
	}

	// Display mathematics, centred with its number flush right; scaled down (to half at
	// most) when it is too wide for the column.
	private void Equation(MathBlock m, Frame f)
	{
		double size = S.FontSize * f.Scale;
		string number = m.Numbered ? $"({m.Number})" : null;
		var style = Body(f.Scale);
		// The number's width includes one size of space, and it is subtracted from both sides so
		// the formula stays centred on the column.
		double numberWidth = number != null
			? StandardFonts.Measure(number, style.Face, style.Size) + size
			: 0;

		var box = MathLayout.Layout(m.Node, size, true, "#000000", S.Font);
		double available = f.Width - 2 * numberWidth;
		// A formula 400 wide in 300 of room is laid out again at 0.75 of the size; below 0.5 the
		// factor is clamped and the formula can still overflow.
		if (box.Width > available && box.Width > 0)
			box = MathLayout.Layout(m.Node, size * Math.Max(0.5, available / box.Width), true, "#000000", S.Font);

		double above = size * 0.7;
		double below = size * 0.7;
		Gap(above);
		double height = box.Ascent + box.Descent;
		// The whole formula plus its space below is kept on one page.
		Need(height + below);

		Mark(m.Id);
		double baseline = y + box.Ascent;
		double left = f.X + (f.Width - box.Width) / 2;
		foreach (var op in box.Ops)
			page.Ops.Add(op.Moved(left, baseline));
		if (number != null)
		{
			// The number sits flush right on the formula's baseline.
			double x = f.X + f.Width - StandardFonts.Measure(number, style.Face, style.Size);
			foreach (var (font, bytes, width) in StandardFonts.Runs(number, style.Face, style.Size))
			{
				page.Ops.Add(new TextOp { Font = font, Size = style.Size, X = x, Y = baseline, Bytes = bytes, Colour = "#000000" });
				x += width;
			}
		}
		y += height + below;
		pageEmpty = false;
		indentNext = false;
	}

	private void Code(CodeBlock c, Frame f)
	{
		// Code is set in mono at 0.86 of body size; perLine is how many "m" widths fit inside the
		// padding, never fewer than 10, e.g. 300 of width, 6 of padding each side and 6 per
		// character gives 48.
		double size = S.FontSize * 0.86 * f.Scale;
		var face = new Face(FontFamily.Mono);
		double lineHeight = size * 1.25;
		double pad = size * 0.6;
		double charWidth = StandardFonts.Measure("m", face, size);
		int perLine = Math.Max(10, (int)((f.Width - 2 * pad) / charWidth));

		// Long lines are hard-wrapped at the column's character count before anything is placed.
		var lines = new List<string>();
		// Tabs become four spaces; only '\n' splits, so a '\r' stays inside its line.
		foreach (string raw in c.Text.Replace("\t", "    ").Split('\n'))
		{
			string rest = raw;
			// The do-while keeps an empty source line as one empty row.
			do
			{
				lines.Add(rest.Length > perLine ? rest[..perLine] : rest);
				rest = rest.Length > perLine ? rest[perLine..] : "";
			}
			while (rest.Length > 0);
		}

		Gap(Lead * 0.3);
		// The listing moves to a new page unless its padding and up to three rows fit here.
		Need(pad * 2 + lineHeight * Math.Min(3, lines.Count));
		Mark(c.Id);

		// A listing taller than a page is set across pages row by row; what it cannot do is
		// wrap a row onto two pages.
		int i = 0;
		while (i < lines.Count)
		{
			// Rows that fit between the cursor and Limit inside the padding, at least one, so a
			// row is always placed even where it overflows.
			int fit = Math.Max(1, (int)((Limit - y - 2 * pad) / lineHeight));
			if (!pageEmpty && fit < 1)
			{
				NewPage();
				continue;
			}
			int rows = Math.Min(fit, lines.Count - i);
			double top = y;
			// Each page's part of the listing gets its own background box sized to its rows.
			page.Ops.Add(new RectOp { X = f.X, Y = top, W = f.Width, H = rows * lineHeight + 2 * pad, Fill = "#f4f4f4" });
			for (int j = 0; j < rows; j++)
			{
				string line = lines[i + j];
				// Empty rows draw nothing but still take their row height.
				if (line.Length == 0)
					continue;
				double x = f.X + pad;
				foreach (var (font, bytes, width) in StandardFonts.Runs(line, face, size))
				{
					page.Ops.Add(new TextOp
					{
						Font = font, Size = size, X = x, Y = top + pad + j * lineHeight + size * 0.85,
						Bytes = bytes, Colour = "#222222"
					});
					x += width;
				}
			}
			// The cursor lands just under this part's box; the next part starts on a new page.
			y = top + rows * lineHeight + 2 * pad;
			pageEmpty = false;
			i += rows;
			if (i < lines.Count)
				NewPage();
		}
		// At least 0.4 Lead follows a listing even when paragraph spacing is smaller.
		y += Math.Max(ParagraphGap, Lead * 0.4);
		indentNext = false;
	}

	// A centred image with its caption beneath.
	private void Figure(Figure fig, Frame f)
	{
		var image = fig.Image;
		// A positive Width is a fraction of the frame, capped at 1; otherwise the pixel width
		// times 0.75 is used, capped at the frame, e.g. 800 pixels in a 450 frame gives 450.
		// Max(1, …) keeps a zero-width image from dividing by zero.
		double width = fig.Width > 0 ? f.Width * Math.Min(1, fig.Width) : Math.Min(f.Width, image.Width * 0.75);
		double height = width * image.Height / Math.Max(1, image.Width);

		List<Line> captionLines = null;
		double captionHeight = 0;
		var captionStyle = Body(0.92 * f.Scale);
		if (fig.Caption != null)
		{
			// The caption is prefixed with a bold "Figure N: " label.
			var text = new List<Inline> { Bold($"Figure {fig.Number}: ") };
			text.AddRange(fig.Caption);
			captionLines = new TextFlow(text, captionStyle, S.Font).Break(f.Width * 0.9, 0);
			// Caption height includes the half font size placed between image and caption.
			captionHeight = captionLines.Sum(l => Metrics(l, captionStyle.Size).Height) + S.FontSize * 0.5;
		}

		// A figure that cannot fit a page at all is scaled down with it.
		double available = Bottom - Top - captionHeight - S.FontSize * 2;
		// The limit uses the full text height, not the room left after footnotes; the width
		// shrinks by the same ratio so the aspect ratio holds.
		if (height > available)
		{
			width *= available / height;
			height = available;
		}

		Gap(Lead * 0.5);
		// Image and caption are kept together on one page.
		Need(height + captionHeight);
		Mark(fig.Id);
		double x = f.X + (f.Width - width) / 2;
		// The image's top edge is placed at the cursor.
		page.Ops.Add(new ImageOp { Image = image, X = x, Y = y, W = width, H = height });
		y += height + S.FontSize * 0.5;
		pageEmpty = false;

		if (captionLines != null)
		{
			var captionFrame = new Frame(f.X + f.Width * 0.05, f.Width * 0.9);
			// A one-line caption is centred, a longer one justified, within 90% of the frame.
			Lines(captionLines, captionFrame, captionLines.Count == 1 ? PaperAlign.Center : PaperAlign.Justify, captionStyle.Size, null, 2);
		}
		y += Lead * 0.5;
		indentNext = false;
	}

	private static StrongInline Bold(string text) =>
		new() { Children = { new TextInline(text) } };

	#endregion

	#region Tables

	// Explicit widths are relative weights (a missing one counts as one) across the frame.
	// Otherwise each column is measured at the widest and narrowest its cells need.
	private void Table(Table t, Frame f)
	{
		int n = t.ColumnCount;
		// A table without columns draws nothing and leaves indentNext unchanged.
		if (n == 0)
			return;
		double size = S.FontSize * t.Scale * f.Scale;
		double padX = size * 0.5, padY = size * 0.25;
		var captionStyle = Body(0.92 * f.Scale);

		RunStyle StyleOf(TableRow row, TableCell cell)
		{
			var s = Body(t.Scale * f.Scale, f.Italic);
			if (row.Header || cell.Bold)
				s.Face = s.Face.WithBold();
			return s;
		}
		// Flows are indexed by row and cell position, not by column.
		var flows = t.Rows.Select(r => r.Cells.Select(c => new TextFlow(c.Inlines, StyleOf(r, c), S.Font)).ToList()).ToList();

		var widths = new double[n];
		if (t.Widths.Count > 0)
		{
			// Weights {2} over three columns total 4, giving a half and two quarters of the frame.
			double total = Enumerable.Range(0, n).Sum(c => c < t.Widths.Count ? t.Widths[c] : 1);
			for (int c = 0; c < n; c++)
				widths[c] = f.Width * (c < t.Widths.Count ? t.Widths[c] : 1) / total;
		}
		else
		{
			var natural = new double[n];
			var minimum = new double[n];
			for (int ri = 0; ri < t.Rows.Count; ri++)
			{
				int col = 0;
				for (int ci = 0; ci < t.Rows[ri].Cells.Count; ci++)
				{
					int span = Math.Max(1, t.Rows[ri].Cells[ci].Span);
					// Spanning cells do not affect measurement, but col still advances by the
					// span; cells beyond the column count are skipped.
					if (span == 1 && col < n)
					{
						natural[col] = Math.Max(natural[col], flows[ri][ci].NaturalWidth + 2 * padX);
						minimum[col] = Math.Max(minimum[col], flows[ri][ci].MinWidth + 2 * padX);
					}
					col += span;
				}
			}
			// When every column fits at its natural width, the table keeps those widths and is
			// narrower than the frame.
			if (natural.Sum() <= f.Width)
				natural.CopyTo(widths, 0);
			else
			{
				double minSum = minimum.Sum();
				double slack = Math.Max(0, f.Width - minSum);
				// Each column gets its minimum plus a share of the leftover width in proportion to
				// how far it is below natural: frame 300, minima 50 and 50, naturals 100 and 300
				// give 83.3 and 216.7. When the minima exceed the frame there is no slack and the
				// table is wider than the frame.
				double need = natural.Zip(minimum, (a, b) => a - b).Sum();
				for (int c = 0; c < n; c++)
					widths[c] = minimum[c] + (need > 0 ? slack * (natural[c] - minimum[c]) / need : slack / n);
			}
		}
		double tableWidth = widths.Sum();

		// The table is centred, but never starts left of the frame even when wider than it.
		double x0 = f.X + Math.Max(0, (f.Width - tableWidth) / 2);

		// Measured once, against the chosen column widths, so every row knows its height.
		var cellLines = new List<List<(List<Line> Lines, double X, double Width, ColumnAlign Align)>>();
		var rowHeights = new List<double>();
		for (int r = 0; r < t.Rows.Count; r++)
		{
			var cells = new List<(List<Line>, double, double, ColumnAlign)>();
			double height = 0;
			int col = 0;
			for (int ci = 0; ci < t.Rows[r].Cells.Count && col < n; ci++)
			{
				// A span is clamped to the remaining columns; cells past the last column are
				// dropped.
				int span = Math.Min(Math.Max(1, t.Rows[r].Cells[ci].Span), n - col);
				double cx = x0 + widths.Take(col).Sum();
				double cw = widths.Skip(col).Take(span).Sum();
				var lines = flows[r][ci].Break(Math.Max(1, cw - 2 * padX), 0);
				height = Math.Max(height, lines.Sum(l => Metrics(l, size).Height));
				// A cell takes the alignment of the last column it spans.
				cells.Add((lines, cx, cw, t.AlignOf(col + span - 1)));
				col += span;
			}
			cellLines.Add(cells);
			// Each row is as tall as its tallest cell plus padding above and below.
			rowHeights.Add(height + 2 * padY);
		}

		// Placed above the table so the numbering reads before the content, as is conventional.
		List<Line> captionLines = null;
		double captionHeight = 0;
		if (t.Caption != null)
		{
			var text = new List<Inline> { Bold($"Table {t.Number}: ") };
			text.AddRange(t.Caption);
			// The caption is at least 60% of the frame wide, so a narrow table still gets a
			// readable caption.
			captionLines = new TextFlow(text, captionStyle, S.Font).Break(Math.Max(tableWidth, f.Width * 0.6), 0);
			captionHeight = captionLines.Sum(l => Metrics(l, captionStyle.Size).Height) + size * 0.3;
		}

		Gap(Lead * 0.5);
		// Only the leading run of header rows repeats; header rows later in the table draw as
		// ordinary rows.
		int headerRows = t.Rows.TakeWhile(r => r.Header).Count();
		double headerHeight = rowHeights.Take(headerRows).Sum();
		// The caption, header and first body row are kept together so none is left alone at the
		// foot of a page.
		Need(captionHeight + headerHeight + (rowHeights.Count > headerRows ? rowHeights[headerRows] : 0));
		Mark(t.Id);
		if (captionLines != null)
		{
			double cw = Math.Max(tableWidth, f.Width * 0.6);
			Lines(captionLines, new Frame(f.X + (f.Width - cw) / 2, cw), captionLines.Count == 1 ? PaperAlign.Center : PaperAlign.Justify, captionStyle.Size, null, 2);
			y += size * 0.3;
		}

		// Horizontal rules draw thick above and below the table and thin under the header;
		// a grid draws every row and column rule.
		double thick = 0.8, thin = 0.4;

		// A rule across the table's full width at the given y.
		void HorizontalRule(double at, double width) =>
			page.Ops.Add(new LineOp { X1 = x0, Y1 = at, X2 = x0 + tableWidth, Y2 = at, Width = width, Colour = "#000000" });

		void DrawRow(int r)
		{
			double top = y;
			// A grid draws each row's top and the vertical edges; the bottom of the last row on a
			// page comes from the closing rules.
			if (t.Rules == TableRules.Grid)
			{
				HorizontalRule(top, thin);
				double vx = x0;
				page.Ops.Add(new LineOp { X1 = vx, Y1 = top, X2 = vx, Y2 = top + rowHeights[r], Width = thin, Colour = "#000000" });
				foreach (var cell in cellLines[r])
				{
					vx = cell.X + cell.Width;
					page.Ops.Add(new LineOp { X1 = vx, Y1 = top, X2 = vx, Y2 = top + rowHeights[r], Width = thin, Colour = "#000000" });
				}
			}
			else if (t.Rows[r].RuleAbove && r > 0)
				HorizontalRule(top, thin);
			foreach (var (lines, cx, cw, align) in cellLines[r])
			{
				double ty = top + padY;
				foreach (var line in lines)
				{
					var (height, baseline) = Metrics(line, size);
					TextFlow.Draw(line, cx + padX, ty + baseline, cw - 2 * padX,
						align == ColumnAlign.Center ? PaperAlign.Center
						: align == ColumnAlign.Right ? PaperAlign.Right : PaperAlign.Left, page);
					ty += height;
				}
			}
			y += rowHeights[r];
			pageEmpty = false;
		}

		// The header with its rules, drawn at the table's start and again at the top of each
		// continuation page.
		void HeaderRules(bool _)
		{
			// Booktabs puts a thick rule above the header and a thin one under it; other rule
			// styles draw only the rows.
			if (t.Rules == TableRules.Booktabs)
				HorizontalRule(y, thick);
			for (int i = 0; i < headerRows; i++)
				DrawRow(i);
			if (headerRows > 0 && t.Rules == TableRules.Booktabs)
				HorizontalRule(y, thin);
		}
		HeaderRules(false);

		for (int r = headerRows; r < t.Rows.Count; r++)
		{
			// A row that does not fit closes the page with a bottom rule and starts a new page
			// under a repeated header; this happens once per row, so a row still too tall is drawn
			// past Limit.
			if (!pageEmpty && y + rowHeights[r] > Limit)
			{
				// Close off the current page, repeat the header, carry on.
				if (t.Rules == TableRules.Booktabs)
					HorizontalRule(y, thick);
				else if (t.Rules == TableRules.Grid)
					HorizontalRule(y, thin);
				NewPage();
				HeaderRules(true);
			}
			DrawRow(r);
		}
		// The final closing rule after the last row.
		if (t.Rules == TableRules.Booktabs)
			HorizontalRule(y, thick);
		else if (t.Rules == TableRules.Grid)
			HorizontalRule(y, thin);
		y += Lead * 0.6;
		indentNext = false;
	}

	#endregion

	#region Whole-document structures

	// A title page of its own comes first; otherwise the front matter leads the text.
	private void TitleBlock(Frame f)
	{
		bool sans = S.HeadingFont == FontFamily.Sans;
		if (S.TitlePage)
			y = S.PageHeight * 0.28;

		if (doc.Title != null)
		{
			var style = new RunStyle
			{
				Face = new(S.HeadingFont, sans || S.TitlePage),
				Size = S.FontSize * (S.TitlePage ? 2.2 : 1.75),
				Colour = S.TitlePage ? S.Accent : "#000000"
			};
			Text(new List<Inline> { new TextInline(doc.Title) }, f, style,
				S.TitlePage ? PaperAlign.Left : PaperAlign.Center);
		}
		if (doc.Subtitle != null)
		{
			y += S.FontSize * 0.2;
			Text(new List<Inline> { new TextInline(doc.Subtitle) }, f,
				new RunStyle { Face = new(S.HeadingFont), Size = S.FontSize * 1.25, Colour = "#333333" },
				S.TitlePage ? PaperAlign.Left : PaperAlign.Center);
		}
		if (S.TitlePage)
		{
			y += S.FontSize;
			// A title page gets a short accent bar across 35% of the width under the title.
			page.Ops.Add(new LineOp { X1 = f.X, Y1 = y, X2 = f.X + f.Width * 0.35, Y2 = y, Width = 2, Colour = S.Accent });
			y += S.FontSize * 1.5;
		}
		else
			y += S.FontSize * 0.8;

		if (doc.Authors.Count > 0)
		{
			// One column per author up to three across, as is conventional for preprints.
			// On a title page each author takes a row of their own.
			int perRow = S.TitlePage ? 1 : Math.Min(3, doc.Authors.Count);
			for (int start = 0; start < doc.Authors.Count; start += perRow)
			{
				var group = doc.Authors.Skip(start).Take(perRow).ToList();
				double top = y, bottom = y;
				double width = f.Width / group.Count;
				for (int i = 0; i < group.Count; i++)
				{
					// Each column starts at the group's top; bottom tracks the tallest column so
					// the next group clears all of them.
					y = top;
					var column = new Frame(f.X + i * width, width);
					var align = S.TitlePage ? PaperAlign.Left : PaperAlign.Center;
					Text(new List<Inline> { new TextInline(group[i].Name) }, column,
						Body(S.TitlePage ? 1.2 : 1.1), align);
					if (group[i].Affiliation != null)
						Text(new List<Inline> { new TextInline(group[i].Affiliation) }, column, Body(0.92), align);
					if (group[i].Email != null)
					{
						var emailStyle = Body(0.88);
						emailStyle.Face = new(FontFamily.Mono);
						// The email is set in mono and linked through a mailto URL.
						emailStyle.Url = "mailto:" + group[i].Email;
						Text(new List<Inline> { new TextInline(group[i].Email) }, column, emailStyle, align);
					}
					bottom = Math.Max(bottom, y);
				}
				y = bottom + S.FontSize * 0.4;
			}
		}
		if (doc.Date != null)
			Text(new List<Inline> { new TextInline(doc.Date) }, f, Body(1.05),
				S.TitlePage ? PaperAlign.Left : PaperAlign.Center);

		y += S.FontSize * 1.2;
		// The abstract is drawn here, which is why Run skips it when the title block is shown.
		if (doc.Abstract.Count > 0)
			Abstract(f);
		if (doc.Keywords.Count > 0)
		{
			var text = new List<Inline> { Bold("Keywords: "), new TextInline(string.Join(", ", doc.Keywords)) };
			// Keywords use the same inset as the abstract and are joined with commas.
			Text(text, Inset(f), Body(0.92), PaperAlign.Left);
			y += Lead;
		}
		if (S.TitlePage)
			NewPage();
		indentNext = false;
	}

	private Frame Inset(Frame f) =>
		S.TitlePage ? f : new Frame(f.X + f.Width * 0.08, f.Width * 0.84);

	private void Abstract(Frame f)
	{
		var a = Inset(f);
		Text(new List<Inline> { new TextInline("Abstract") }, a, Body(0.92).With(s => s.Face = s.Face.WithBold()),
			S.TitlePage ? PaperAlign.Left : PaperAlign.Center);
		y += S.FontSize * 0.3;
		indentNext = false;
		// Abstract blocks use a non-italic frame at 0.92 scale, which each paragraph multiplies by
		// its own scale.
		Blocks(doc.Abstract, new Frame(a.X, a.Width, false, 0.92));
		y += Lead * 0.6;
	}

	// Every heading down to the requested depth, with page numbers in the second pass and
	// leader dots to carry the eye across.
	private void Contents(Contents c, Frame f)
	{
		// The contents title is built as a Section but drawn with Text, not Heading, so it gets no
		// bookmark, destination or page record.
		var title = new Section { Numbered = false, Level = 1 };
		title.Title.Add(new TextInline(c.Title));
		double size = S.FontSize * HeadingScales[0];
		Gap(size);
		Text(title.Title, f, new RunStyle { Face = new(S.HeadingFont, true), Size = size, Colour = S.Accent }, PaperAlign.Left);
		y += size * 0.5;

		// Entries follow the resolver's section order, limited to the requested depth.
		foreach (var s in resolved.Sections.Where(x => x.Level <= c.Depth))
		{
			// Each level below the first is indented another 1.5 font sizes; top-level entries are
			// bold.
			double indent = (s.Level - 1) * S.FontSize * 1.5;
			var style = Body();
			if (s.Level == 1)
				style.Face = style.Face.WithBold();
			// Sections without an id link to "section-" plus their index, the same name
			// SectionTarget gives Finish for the generated destination.
			style.Target = s.Id ?? "section-" + resolved.Sections.IndexOf(s);

			// "0" is shown on the first pass and for any section with no recorded page.
			string number = knownPages != null && knownPages.TryGetValue(s, out int p) ? p.ToString() : "0";
			double pageNumberWidth = StandardFonts.Measure(number, style.Face, style.Size);

			// The entry (number and title) is sized first; leaders then run off as far as
			// the text allows, and the page number sits flush right.
			var text = new List<Inline>();
			if (s.Number != null)
				text.Add(new TextInline(s.Number + "\u2002\u2002"));
			text.AddRange(s.Title);
			// The entry text stops 2.5 font sizes short of the right edge, leaving room for the
			// page number.
			var entry = new Frame(f.X + indent, f.Width - indent - S.FontSize * 2.5);
			if (s.Level == 1)
				Gap(S.FontSize * 0.35);
			var flow = new TextFlow(text, style, S.Font);
			var lines = flow.Break(entry.Width, 0);
			double baseline = 0;
			// keepFirst is 1, so even a two-line entry may split across pages.
			Lines(lines, entry, PaperAlign.Left, style.Size, b => baseline = b, 1);

			// Leaders and page number sit on the baseline of the entry's last line, starting
			// just clear of where that line ends.
			var last = lines[^1];
			// After Lines the cursor is under the last line; backing up its height and adding its
			// baseline offset gives that line's baseline, replacing the first-line value.
			baseline = y - Metrics(last, style.Size).Height + Metrics(last, style.Size).Baseline;
			double dotsStart = entry.X + last.Indent + last.Natural + S.FontSize * 0.5;
			double dotsEnd = f.X + f.Width - pageNumberWidth - S.FontSize * 0.5;
			var dotStyle = Body();
			double dotWidth = StandardFonts.Measure(". ", dotStyle.Face, dotStyle.Size);
			// Dots are placed from the right, one ". " width apart, so their columns line up
			// across entries; none is drawn left of dotsStart.
			for (double dx = dotsEnd - dotWidth; dx >= dotsStart; dx -= dotWidth)
				page.Ops.Add(new TextOp
				{
					Font = dotStyle.Face.BaseFont, Size = dotStyle.Size, X = dx, Y = baseline,
					Bytes = [(byte)'.'], Colour = "#777777"
				});

			double numberX = f.X + f.Width - pageNumberWidth;
			page.Ops.Add(new TextOp
			{
				Font = style.Face.BaseFont, Size = style.Size, X = numberX, Y = baseline,
				Bytes = System.Text.Encoding.ASCII.GetBytes(number), Colour = "#000000"
			});
			// The link area covers one line at the final baseline, from the entry's indent to the
			// right margin.
			page.Links.Add(new LinkArea
			{
				X = f.X + indent, Y = baseline - style.Size,
				W = f.Width - indent, H = style.Size * 1.3, Target = style.Target
			});
		}
		y += Lead;
		indentNext = false;
	}

	private void Bibliography(Bibliography bib, Frame f)
	{
		// With nothing cited, no heading or list is drawn at all.
		if (resolved.Cited.Count == 0)
			return;
		var section = new Section { Numbered = false, Level = 1, Id = bib.Id };
		section.Title.Add(new TextInline(bib.Title));
		// The title goes through Heading, so it gets a bookmark, a destination under bib.Id and a
		// recorded page.
		Heading(section, f);

		bool numeric = S.Citations == CitationStyle.Numeric;
		var style = Body(0.95 * f.Scale);
		// Numeric style indents by the width of the label for the last number plus 0.8 font size;
		// [12] with 12 sources. Other styles indent 1.5 font sizes.
		double indent = numeric
			? StandardFonts.Measure($"[{resolved.Cited.Count}]", style.Face, style.Size) + S.FontSize * 0.8
			: S.FontSize * 1.5;

		foreach (var source in resolved.Cited)
		{
			// Citations link to "ref-" plus the source key, marked at the cursor before the entry
			// is placed.
			Mark("ref-" + source.Key);
			var entry = KScript.Documents.Text.BibTex.Format(source, S.Citations);
			var flow = new TextFlow(entry, style, S.Font);
			var frame = new Frame(f.X + indent, f.Width - indent);
			if (numeric)
			{
				var lines = flow.Break(frame.Width, 0);
				// The bracketed number is drawn at the outer frame's left edge on the entry's
				// first baseline.
				Lines(lines, frame, PaperAlign.Left, style.Size, baseline =>
				{
					string label = $"[{source.Number}]";
					page.Ops.Add(new TextOp
					{
						Font = style.Face.BaseFont, Size = style.Size, X = f.X, Y = baseline,
						Bytes = System.Text.Encoding.ASCII.GetBytes(label), Colour = "#000000"
					});
				});
			}
			else
			{
				// Hanging indent: continuation lines start at the measure, the first at its edge.
				var lines = flow.Break(frame.Width, -indent);
				Lines(lines, frame, PaperAlign.Left, style.Size);
			}
			// A little space separates entries.
			y += S.FontSize * 0.3;
		}
		indentNext = false;
	}

	#endregion

	#region Footnotes and headers

	private byte[] Finish()
	{
		// Footnotes and headers are added here because [pages] and each page's final footnotes are
		// known only after layout.
		for (int i = 0; i < pages.Count; i++)
		{
			var p = pages[i];
			Footnotes(p);
			if (i != 0 || !S.PlainFirstPage)
			{
				// The header baseline sits at 0.55 of the top margin; the footer sits 0.45 of the
				// bottom margin above the page's bottom edge.
				HeaderFooter(p, S.Header, S.MarginTop * 0.55, i + 1);
				HeaderFooter(p, S.Footer, S.PageHeight - S.MarginBottom * 0.45, i + 1);
			}
		}

		// Sections without an id get a generated destination at their bookmark, so links
		// from the contents resolve.
		foreach (var s in resolved.Sections.Where(s => s.Id == null && sectionPages.ContainsKey(s)))
		{
			// The bookmark is found by page and title; the title test uses EndsWith because
			// bookmark titles carry the number in front. The first match wins.
			var b = bookmarks.FirstOrDefault(x => x.Page == sectionPages[s] - 1
				&& x.Title.EndsWith(InlineParser.Plain(s.Title), StringComparison.Ordinal));
			if (b != null)
				destinations[SectionTarget(s)] = (b.Page, b.Y);
		}
		// Title and Subject are passed as they are, null included.
		var meta = new Dictionary<string, string>
		{
			["Title"] = doc.Title,
			["Author"] = string.Join(", ", doc.Authors.Select(a => a.Name)),
			["Subject"] = doc.Subtitle,
			["Keywords"] = string.Join(", ", doc.Keywords)
		};
		return PdfFile.Write(pages, S.PageWidth, S.PageHeight, destinations, bookmarks, meta);
	}

	private string SectionTarget(Section s) =>
		"section-" + resolved.Sections.IndexOf(s);

	private void Footnotes(PdfPage p)
	{
		var notes = pageNotes[p];
		if (notes.Count == 0)
			return;
		// The block starts its full reserved height above Bottom; the two 0.6 font size steps
		// around the rule are the separator space NotesHeight reserved for the first note.
		double fontSize = S.FontSize * 0.82, height = noteHeights[p];
		double top = Bottom - height + S.FontSize * 0.6;
		p.Ops.Add(new LineOp { X1 = S.MarginLeft, Y1 = top, X2 = S.MarginLeft + S.TextWidth * 0.3, Y2 = top, Width = 0.5, Colour = "#000000" });
		top += S.FontSize * 0.6;
		double nx = fontSize * 1.6;
		foreach (var n in notes)
		{
			// Each note's destination is on this page, one note size above its first line.
			destinations["fn" + n.Number] = (pages.IndexOf(p), top - fontSize);
			var flow = new TextFlow(n.Children, Body(0.82), S.Font);
			// Broken at the same width NotesHeight measured, so the drawn lines fill exactly the
			// reserved height.
			var lines = flow.Break(S.TextWidth - nx, 0);
			for (int i = 0; i < lines.Count; i++)
			{
				double baseline = top + fontSize;
				if (i == 0)
				{
					string mark = n.Number.ToString();
					// The number is drawn smaller and raised, like a superscript, in the margin
					// column ahead of the text.
					p.Ops.Add(new TextOp
					{
						Font = new Face(S.Font).BaseFont, Size = fontSize * 0.75,
						X = S.MarginLeft + fontSize * 0.2, Y = baseline - fontSize * 0.32,
						Bytes = System.Text.Encoding.ASCII.GetBytes(mark), Colour = "#000000"
					});
				}
				TextFlow.Draw(lines[i], S.MarginLeft + nx, baseline, S.TextWidth - nx, S.Align, p);
				// Each line steps 1.25 note sizes, the same pitch NotesHeight used.
				top += fontSize * 1.25;
			}
		}
	}

	// Spec: "left | centre | right", with [page], [pages], [title], [author] and [date] as placeholders.
	private void HeaderFooter(PdfPage p, string spec, double baseline, int number)
	{
		if (string.IsNullOrWhiteSpace(spec))
			return;
		var parts = spec.Split('|');
		if (parts.Length == 1)
			parts = new[] { "", parts[0], "" };
		var style = Body(0.85);
		style.Colour = "#444444";
		for (int i = 0; i < Math.Min(3, parts.Length); i++)
		{
			// Placeholders are replaced after trimming; a part that comes out empty draws nothing.
			string text = parts[i].Trim()
				.Replace("[pages]", pages.Count.ToString())
				.Replace("[page]", number.ToString())
				.Replace("[title]", doc.Title ?? "")
				.Replace("[author]", string.Join(", ", doc.Authors.Select(a => a.Name)))
				.Replace("[date]", doc.Date ?? "");
			if (text.Length == 0)
				continue;
			double width = StandardFonts.Measure(text, style.Face, style.Size);
			// The left slot starts at the margin, the centre slot is centred on the text width,
			// and the right slot ends at the right margin.
			double x = i switch { 0 => S.MarginLeft, 1 => S.MarginLeft + (S.TextWidth - width) / 2, _ => S.MarginLeft + S.TextWidth - width };
			foreach (var (font, bytes, w) in StandardFonts.Runs(text, style.Face, style.Size))
			{
				p.Ops.Add(new TextOp { Font = font, Size = style.Size, X = x, Y = baseline, Bytes = bytes, Colour = style.Colour });
				x += w;
			}
		}
	}

	#endregion
}
