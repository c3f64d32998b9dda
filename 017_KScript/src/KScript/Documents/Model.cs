namespace KScript.Documents;

/// <summary>
/// A document, as structure rather than styled text. Every output - PDF, Word,
/// HTML, LaTeX and Markdown - is rendered from this tree.
/// </summary>
public sealed class Document
{
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Date { get; set; }
    public List<Author> Authors { get; } = [];
    public List<string> Keywords { get; } = [];
    public List<Block> Abstract { get; } = [];
    public DocumentStyle Style { get; set; } = Templates.Get("plain");
    public List<Block> Blocks { get; } = [];
    /// <summary>
    /// Citation keys match regardless of case.
    /// </summary>
    public Dictionary<string, Source> Sources { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The directory image file paths resolve against.</summary>
    public string BaseDirectory { get; set; } = KScript.Runtime.WorkingFolder.Current;

    /// <summary>
    /// The abstract comes before the body, and each part is walked depth-first with parents first.
    /// </summary>
    public IEnumerable<Block> AllBlocks() => Walk(Abstract).Concat(Walk(Blocks));

    /// <summary>
    /// Yields each block before its descendants, recursing through Children().
    /// </summary>
    internal static IEnumerable<Block> Walk(IEnumerable<Block> blocks)
    {
        foreach (var block in blocks)
        {
            yield return block;
            foreach (var child in Walk(block.Children())) yield return child;
        }
    }
}

public sealed class Author
{
    public string? Name { get; set; }
    public string? Affiliation { get; set; }
    public string? Email { get; set; }
    public override string? ToString() => Name;
}

public abstract class Block
{
    /// <summary>The cross-reference label; unique, and referenced by \ref{}.</summary>
    public string? Id { get; set; }

    /// <summary>
    /// Leaf blocks have no children. Containers override this so that Walk reaches nested content.
    /// </summary>
    public virtual IEnumerable<Block> Children() => [];
}

public sealed class Section : Block
{
    public int Level { get; set; } = 1;
    public List<Inline> Title { get; set; } = [];
    /// <summary>Whether the section is numbered.</summary>
    public bool Numbered { get; set; } = true;
    /// <summary>Starts the section on a fresh page.</summary>
    public bool NewPage { get; set; }
    public List<Block> Blocks { get; } = [];
    public override IEnumerable<Block> Children() => Blocks;

    /// <summary>"2.3" - assigned by numbering, not stored in the source.</summary>
    public string? Number { get; set; }
}

public sealed class Paragraph : Block
{
    public List<Inline> Inlines { get; set; } = [];
    /// <summary>Per-paragraph layout escape hatches. Typographic defaults belong in the
    /// document style; these express the author's deliberate exception.</summary>
    public PaperAlign? Align { get; set; }
    public bool Bold { get; set; }
    public double SpaceBefore { get; set; }
    public bool NoIndent { get; set; }
    public bool KeepLines { get; set; }
    /// <summary>A hex colour for the paragraph's text.</summary>
    public string? Color { get; set; }
    public double Scale { get; set; } = 1;
}

public sealed class ListBlock : Block
{
    public ListStyle Style { get; set; }
    public bool Ordered => Style != ListStyle.Bullet;
    public int Start { get; set; } = 1;
    public List<ListItem> Items { get; } = [];
    /// <summary>
    /// List items are not blocks themselves, so their blocks are flattened into the list's
    /// children.
    /// </summary>
    public override IEnumerable<Block> Children() => Items.SelectMany(i => i.Blocks);

    /// <summary>The marker for the item at a 0-based position.</summary>
    public string Marker(int index)
    {
        // Start is applied before formatting. Start 1 at index 2 gives 3, and start 5 at index 0
        // gives 5.
        var n = Start + index;
        return Style switch
        {
            ListStyle.Number => n + ".",
            ListStyle.Letter => Letters(n) + ".",
            ListStyle.Roman => Roman(n).ToLowerInvariant() + ".",
            _ => "•"
        };
    }

    internal static string Letters(int n)
    {
        var result = string.Empty;
        // Bijective base 26: 1 gives a, 26 gives z, 27 gives aa and 28 gives ab. Zero or a
        // negative number gives an empty string.
        for (; n > 0; n /= 26) { n--; result = (char)('a' + n % 26) + result; }
        return result;
    }

    internal static string Roman(int n)
    {
        var units = new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") };
        var result = new System.Text.StringBuilder();
        // Greedy subtraction from the largest value down, so 1994 gives MCMXCIV. Zero or less
        // gives an empty string. Marker lowercases the result.
        foreach (var (value, symbol) in units) for (; n >= value; n -= value) result.Append(symbol);
        return result.ToString();
    }
}

public sealed class ListItem
{
    public List<Block> Blocks { get; } = [];
}

public sealed class Table : Block
{
    public List<Inline>? Caption { get; set; }
    /// <summary>Overrides the document's rule set for this one table.</summary>
    public TableRules? Rules { get; set; }
    public List<ColumnAlign> Align { get; } = [];
    /// <summary>Relative column widths; empty gives every column an equal share.</summary>
    public List<double> Widths { get; } = [];
    public double Scale { get; set; } = 1;
    public List<TableRow> Rows { get; } = [];
    /// <summary>
    /// The widest row decides, with spans below 1 counted as 1. Cells spanning 2 and 1 give 3, and
    /// a table with no rows gives 0.
    /// </summary>
    public int ColumnCount => Rows.Count == 0 ? 0 : Rows.Max(r => r.Cells.Sum(c => Math.Max(1, c.Span)));

    /// <summary>The alignment of a column, defaulting to left.</summary>
    public ColumnAlign AlignOf(int column) =>
        column < Align.Count ? Align[column] : ColumnAlign.Left;

    /// <summary>"Table 3" - assigned by numbering.</summary>
    public int Number { get; set; }
}

public sealed class TableRow
{
    public bool Header { get; set; }
    /// <summary>Draws a rule above this row.</summary>
    public bool RuleAbove { get; set; }
    public List<TableCell> Cells { get; } = [];
}

public sealed class TableCell
{
    public List<Inline> Inlines { get; set; } = [];
    public bool Bold { get; set; }
    /// <summary>How many columns this cell covers.</summary>
    public int Span { get; set; } = 1;
}

/// <summary>An image with an optional caption.</summary>
public sealed class Figure : Block
{
    public string? Source { get; set; }
    public List<Inline>? Caption { get; set; }
    /// <summary>In points.</summary>
    public double Width { get; set; }
    public int Number { get; set; }
    internal ImageData? Image { get; set; }
}

public sealed class MathBlock : Block
{
    public string Latex { get; set; }
    public bool Numbered { get; set; } = true;
    public int Number { get; set; }
    /// <summary>The parsed tree; null when the source could not be parsed.</summary>
    public Maths.MathNode? Node { get; set; }
}

public sealed class CodeBlock : Block
{
    public string? Language { get; set; }
    public string Text { get; set; }
}

public sealed class Quote : Block
{
    public string? Attribution { get; set; }
    public List<Block> Blocks { get; } = [];
    public override IEnumerable<Block> Children() => Blocks;
}

public sealed class PageBreak : Block { }

/// <summary>A table of contents.</summary>
public sealed class Contents : Block
{
    public string Title { get; set; } = "Contents";
    public int Depth { get; set; } = 3;
}

/// <summary>A list of the bibliography's entries, each with its number.</summary>
public sealed class Bibliography : Block
{
    public string Title { get; set; } = "References";
}

public sealed class Spacer : Block
{
    public double Height { get; set; } = 12;
}

/// <summary>A horizontal rule.</summary>
public sealed class Rule : Block { }

public abstract class Inline { }

public sealed class TextInline : Inline
{
    public TextInline(string text) => Text = text;
    public string Text { get; set; }
}

public sealed class StrongInline : Inline
{
    public List<Inline> Children { get; } = [];
}

public sealed class EmphasisInline : Inline
{
    public List<Inline> Children { get; } = [];
}

public sealed class CodeInline : Inline
{
    public CodeInline(string text) => Text = text;
    public string Text { get; }
}

public sealed class LinkInline : Inline
{
    public string Url { get; set; }
    public List<Inline> Children { get; } = [];
}

/// <summary>Maths in running text: both the LaTeX and the parsed tree.</summary>
public sealed class MathInline : Inline
{
    public MathInline(string latex, Maths.MathNode node) { Latex = latex; Node = node; }
    public string Latex { get; }
    public Maths.MathNode Node { get; }
}

public sealed class CiteInline : Inline
{
    /// <summary>The source keys, in the order they appear in the source.</summary>
    public List<string> Keys { get; } = [];
    /// <summary>Overrides the formatted citation.</summary>
    public string? Text { get; set; }
}

public sealed class RefInline : Inline
{
    public RefInline(string id) => Id = id;
    public string Id { get; }
    public string? Text { get; set; }
}

public sealed class FootnoteInline : Inline
{
    public List<Inline> Children { get; } = [];
    public int Number { get; set; }
}

/// <summary>A hard line break within a paragraph.</summary>
public sealed class LineBreakInline : Inline { }
