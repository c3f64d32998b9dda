using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// What a `@mask` reads from its `type=`.
///
/// The `layout` field's default is either a regex, kept as its source text,
/// or a picture of cells: a fenced block or a plain string, read one text
/// element per cell, with blank lines between layers and the margin the
/// lines share dropped.
///
/// The `symbols` field's default is a map from a character to what a cell
/// holding that character must match.
/// </summary>
public sealed class MaskDeclaration
{
    /// <summary>
    /// Instances come only from Read, so every property is set together there.
    /// </summary>
    private MaskDeclaration() { }

    public MarkupElement Type { get; private init; } = null!;
    public MarkupElement? LayoutField { get; private init; }
    public MarkupElement? SymbolsField { get; private init; }

    /// <summary>The cells of every layer, in reading order.</summary>
    public IReadOnlyList<Cell> Cells { get; private init; } = Array.Empty<Cell>();

    /// <summary>The symbols the layout uses, in first use.</summary>
    public IReadOnlyList<string> Characters { get; private init; } = Array.Empty<string>();

    /// <summary>Every layer, layer 0 first.</summary>
    public IReadOnlyList<Layer> LayerList { get; private init; } = Array.Empty<Layer>();

    /// <summary>How many layers the mask has, at least one.</summary>
    public int Layers => Math.Max(1, LayerList.Count);

    /// <summary>The symbols, in the order they were written.</summary>
    public IReadOnlyList<Symbol>? SymbolList { get; private init; }
    /// <summary>
    /// Holds the first entry for each character when a character is written twice; SymbolList keeps
    /// every entry. Null when the `symbols` default does not parse as a map.
    /// </summary>
    public IReadOnlyDictionary<string, Symbol>? Symbols { get; private init; }

    /// <summary>The braces of a flow-style `symbols:`, for code.</summary>
    public TextSpan? SymbolsBraces { get; private init; }

    /// <summary>The layout's own text (the cells), for code.</summary>
    public TextSpan LayoutSpan { get; private init; }

    /// <summary>The layout's source text when it is declared as a regex; null otherwise.</summary>
    public string? LayoutRegex { get; private init; }

    /// <summary>The first cell holding <paramref name="symbol"/>.</summary>
    public Cell? FirstCell(string symbol) => Cells.FirstOrDefault(c => c.Symbol == symbol);

    /// <summary>
    /// A character with no entry, or with no map at all, stands for itself.
    /// </summary>
    public Meaning MeaningOf(string symbol) =>
        Symbols != null && Symbols.TryGetValue(symbol, out var s) ? s.Meaning : Meaning.Self;

    public bool IsAny(string symbol)
    {
        var meaning = MeaningOf(symbol);
        // Both `any` and `null` leave the cell out of the shape, so callers treat them alike.
        return meaning == Meaning.Anything || meaning == Meaning.Null;
    }

    /// <summary>
    /// Reads <paramref name="type"/> (a `kind="type"` element) as a mask,
    /// or returns null when it is not one.
    /// </summary>
    public static MaskDeclaration? Read(MarkupElement type)
    {
        // A field named with a trailing '?' still matches, so `layout?` is found as "layout". The
        // first matching field wins.
        MarkupElement? Field(string name) =>
            type.ChildElements.FirstOrDefault(c => c.Name == "field" &&
                c.GetAttributeValue("name")?.Trim().TrimEnd('?') == name);

        if (!MaskContract.IsMaskType(type))
        {
            return null;
        }

        var layout = Field("layout");
        var symbolsField = Field("symbols");

        var cells = new List<Cell>();
        var layers = new List<Layer>();

        // The cells: a regex layout is kept as it is written, any other
        // layout is read as a picture of cells.
        var text = layout?.GetAttribute("default")?.Value;
        // With no layout, or one that reads as neither a picture nor a regex, Cells and LayerList
        // stay empty and Layers reports 1.
        TextSpan layoutBody = default;
        List<Cell> layoutCells = cells;
        List<Layer> layoutLayers = layers;
        string? layoutRegex = null;
        if (text != null)
        {
            // The span covers the whole trimmed value, so it is set for a regex layout as well as
            // a picture.
            layoutBody = Trimmed(text);
            var node = ExpressionParser.ParseExpression(layout!.GetAttribute("default")!.ValueText);
            if (node is { Success: true, Root: LiteralNode { Kind: LiteralKind.Regex } literal })
            {
                // A regex declares the layout.
                layoutRegex = layout.GetAttribute("default")!.ValueText.Trim();
            }
            else
            {
                (layoutCells, layoutLayers) = CellsOf(text);
            }
        }

        var symbolMap = default(Dictionary<string, Symbol>);
        var list = default(List<Symbol>);
        var symbolsSpan = default(TextSpan?);
        var symbols = symbolsField?.GetAttribute("default");
        if (symbols?.Value != null)
        {
            var span = Trimmed(symbols.Value);
            // Only a flow map written in braces gets a SymbolsBraces span; any other form leaves
            // it null.
            if (span.Length > 0 && symbols.Value.Value.TrimStart().StartsWith('{'))
            {
                symbolsSpan = span;
            }

            var node = ExpressionParser.ParseExpression(symbols.ValueText);
            if (node is { Success: true, Root: MapNode map })
            {
                list = new List<Symbol>();
                symbolMap = new Dictionary<string, Symbol>(StringComparer.Ordinal);
                foreach (var entry in map.Entries)
                {
                    // Entry spans are offsets into ValueText, so Written is the value exactly as
                    // written, trimmed.
                    var written = symbols.ValueText.Substring(entry.Value.Span.Start, entry.Value.Span.Length).Trim();
                    var symbol = new Symbol(entry.Key, symbols.Value.ToSource(entry.KeySpan),
                        symbols.Value.ToSource(entry.Value.Span), MeaningOf(entry.Value), written);
                    list.Add(symbol);
                    // TryAdd keeps the first entry for a repeated key, while the list above keeps
                    // them all.
                    symbolMap.TryAdd(entry.Key, symbol);
                }
            }
        }

        return new MaskDeclaration
        {
            Type = type,
            LayoutField = layout,
            SymbolsField = symbolsField,
            Cells = layoutCells,
            Characters = layoutCells.Select(c => c.Symbol).Distinct().ToList(),
            LayerList = layoutLayers,
            SymbolList = list,
            Symbols = symbolMap,
            SymbolsBraces = symbolsSpan,
            LayoutSpan = layoutBody,
            LayoutRegex = layoutRegex
        };
    }

    /// <summary>
    /// The layout as text: one block per layer, each cell in its column,
    /// then what each symbol means. Null when there are no cells.
    /// </summary>
    public string? Picture()
    {
        if (LayoutRegex != null)
        {
            return "```kscript-code\n" + LayoutRegex + "\n```\nA regex: it reads cells along a row, any length.";
        }

        if (Cells.Count == 0)
        {
            return null;
        }

        var lines = new List<string>();
        foreach (var layer in Cells.GroupBy(c => c.Layer).OrderBy(g => g.Key))
        {
            if (lines.Count > 0)
            {
                lines.Add(string.Empty);
            }

            foreach (var row in layer.OrderBy(c => c.Row).GroupBy(c => c.Row))
            {
                var picture = new System.Text.StringBuilder();
                foreach (var cell in row.OrderBy(c => c.Column))
                {
                    // Columns count text elements and the builder counts UTF-16 chars, so an
                    // earlier wide element can already reach past this column. Math.Max keeps the
                    // pad from going negative.
                    picture.Append(' ', Math.Max(0, cell.Column - picture.Length)).Append(cell.Symbol);
                }

                lines.Add(picture.ToString());
            }
        }

        // A meaning other than Self or any is only found when Symbols holds the character, so the
        // lookup here has an entry.
        var mean = Characters.Select(c => $"'{c}' {(MeaningOf(c) switch { Meaning.Self => "itself", Meaning.Anything or Meaning.Null => "any", _ => Symbols![c].Written })}");
        return "```text\n" + string.Join("\n", lines) + "\n```\n" + string.Join(" · ", mean);
    }

    /// <summary>One symbol, in plain words, with the kScript it holds.</summary>
    public string Describe(string symbol)
    {
        // No map, or no entry, reads as Self, matching MeaningOf.
        var meaning = Symbols != null && Symbols.TryGetValue(symbol, out var s) ? s : null;
        return meaning?.Meaning switch
        {
            null or Meaning.Self => $"'{symbol}' matches a cell holding '{symbol}'.",
            Meaning.Anything or Meaning.Null => $"'{symbol}' is any: not part of the shape. The cell can hold anything, and can hang over the edge.",
            Meaning.Regex => $"'{symbol}' matches a cell whose text fits `{meaning!.Written}`.",
            Meaning.Test => $"'{symbol}' matches a cell when `{meaning!.Written}` gives true for it.",
            Meaning.Same =>
                meaning!.Written == "same"
                    ? $"'{symbol}' is same: every '{symbol}' cell holds one value, and another same character holds a different one."
                    : $"'{symbol}' is `{meaning!.Written}`: every '{symbol}' cell holds one value that fits it, and another same character holds a different one.",
            _ => $"'{symbol}' matches a cell holding `{meaning!.Written}`."
        };
    }

    /// <summary>
    /// What a value's form means: null is null, `any` is any, a regex literal
    /// is a pattern, a lambda is a test, `same` or `same(...)` is same, and
    /// anything else is a value.
    /// </summary>
    internal static Meaning MeaningOf(ExprNode value) => value switch
    {
        LiteralNode { Kind: LiteralKind.Null } => Meaning.Null,
        IdentifierNode { Name: "any" } => Meaning.Anything,
        IdentifierNode { Name: "same" } => Meaning.Same,
        CallNode { Callee: IdentifierNode { Name: "same" } } => Meaning.Same,
        LiteralNode { Kind: LiteralKind.Regex } => Meaning.Regex,
        LambdaNode => Meaning.Test,
        _ => Meaning.Value
    };

    // -------------------------------------------------------------------
    // Reading
    // -------------------------------------------------------------------

    /// <summary>
    /// The layout's cells and layers: a fenced block, or a plain string on
    /// one line. Blank lines separate layers.
    /// </summary>
    private static (List<Cell> Cells, List<Layer> Layers) CellsOf(DecodedText value)
    {
        var cells = new List<Cell>();
        var layers = new List<Layer>();
        var layout = value.Value;

        // Layout lines and the document offsets they begin at. A fenced layout
        // keeps its line feeds in its body: each line is a row of a layer, and
        // a blank line is a boundary between two.
        var fenced = new List<(int Offset, string Text)>();
        {
            var trimmed = layout.Trim();
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                // The fence is found in the untrimmed text so every offset below stays relative to
                // the decoded value.
                var open = layout.IndexOf("```", StringComparison.Ordinal);
                var eol = layout.IndexOf('\n', open);
                var close = layout.TrimEnd().LastIndexOf('\n');
                // A fence with no line break has no rows.
                if (eol < 0)
                {
                    return (cells, layers);
                }

                // A bare fence as the last line is the close, not a cell row.
                var end = layout.Substring(close + 1).Trim().StartsWith("```", StringComparison.Ordinal) ? close : layout.Length;
                // `<=` lets a final empty line through as a row. It is dropped as blank below.
                for (var start = eol + 1; start <= end;)
                {
                    var next = layout.IndexOf('\n', start);
                    if (next < 0 || next > end)
                    {
                        next = end;
                    }

                    // Dropping '\r' lets CRLF text read the same as LF.
                    fenced.Add((start, layout.Substring(start, next - start).TrimEnd('\r')));
                    start = next + 1;
                }
            }
            else
            {
                // One line: a plain string's inner text is the row.
                var node = ExpressionParser.ParseExpression(layout);
                // Only a non-template string of at least two chars is read, so its quotes can be
                // stripped. Any other expression gives no rows.
                if (node is { Success: true, Root: LiteralNode { Kind: LiteralKind.String, Template: null } literal } && trimmed.Length >= 2)
                {
                    // One past the opening quote, so cell offsets point at the inner text.
                    var open = layout.IndexOf(trimmed[0]) + 1;
                    fenced.Add((open, trimmed.Substring(1, trimmed.Length - 2)));
                }
            }
        }

        // The margin a block layout stands in falls away before cells are read.
        var margin = MaskLayout.Shared(fenced.Select(l => l.Text));
        // Leading and trailing blank lines are skipped, so they never open an empty layer.
        var start0 = fenced.FindIndex(l => l.Text.Trim().Length > 0);
        if (start0 < 0)
        {
            return (cells, layers);
        }

        var end0 = fenced.FindLastIndex(l => l.Text.Trim().Length > 0);

        // Each text element of a row is one cell; a run of blank lines starts
        // the next layer.
        var layerIndex = 0;
        var layerRows = 0;
        var cellsSeen = 0;
        var blanked = false;
        for (var fi = start0; fi <= end0; fi++)
        {
            var (offset, lineText) = fenced[fi];
            // A run of any number of blank lines counts as one layer boundary.
            if (lineText.Trim().Length == 0)
            {
                blanked = true;
                continue;
            }

            if (blanked)
            {
                layerIndex++;
                layerRows = 0;
                cellsSeen = 0;
                blanked = false;
            }

            if (layerRows == 0)
            {
                // The layer starts with 0 rows and is raised per line below. Its FirstLine span
                // includes the margin.
                layers.Add(new Layer(layerIndex, 0, value.ToSource(new TextSpan(offset, lineText.Length))));
            }

            layers[^1] = layers[^1] with { Rows = layerRows + 1 };

            // A line no longer than the margin still counts as a row, but holds no cells.
            var picture = lineText.Length > margin ? lineText[margin..] : string.Empty;
            var cellEnumerator = System.Globalization.StringInfo.GetTextElementEnumerator(picture);
            var column = 0;
            while (cellEnumerator.MoveNext())
            {
                var symbol = cellEnumerator.GetTextElement();
                // ElementIndex is a UTF-16 index within the row. With the line at 40, a margin of
                // 2 and an element at index 3, the span starts at 45, and its length is the
                // element's char count.
                cells.Add(new Cell(symbol, value.ToSource(new TextSpan(offset + margin + cellEnumerator.ElementIndex, symbol.Length)),
                    layerIndex, layerRows, column++));
            }

            layerRows++;
        }

        return (cells, layers);
    }

    /// <summary>The [start, end) span of text between the ends of a markup decoded value, without whitespace.</summary>
    private static TextSpan Trimmed(DecodedText value)
    {
        var raw = value.Value;
        var begin = 0;
        var end = raw.Length;
        // An all-whitespace value gives an empty span at its end.
        while (begin < end && char.IsWhiteSpace(raw[begin]))
        {
            begin++;
        }

        while (end > begin && char.IsWhiteSpace(raw[end - 1]))
        {
            end--;
        }

        return value.ToSource(TextSpan.FromBounds(begin, end));
    }

    /// <summary>One cell of the layout.</summary>
    public sealed record Cell(string Symbol, TextSpan Span, int Layer, int Row, int Column);

    /// <summary>What one character's `symbols` entry declares.</summary>
    public sealed record Symbol(string Character, TextSpan KeySpan, TextSpan ValueSpan, Meaning Meaning, string Written);

    /// <summary>One layer of the layout.</summary>
    /// <param name="Index">The layer number; layer 0 is the first.</param>
    /// <param name="Rows">How many cell lines the layer reads.</param>
    /// <param name="FirstLine">Where the layer's first cell line stands in the document.</param>
    public sealed record Layer(int Index, int Rows, TextSpan FirstLine);

    public enum Meaning
    {
        /// <summary>An absent value: the declared character stands for itself.</summary>
        Self,
        /// <summary>Any other value: the cell must hold it exactly.</summary>
        Value,
        /// <summary>A regex literal: a pattern the cell's text must fit.</summary>
        Regex,
        /// <summary>A lambda: a test on the cell.</summary>
        Test,
        /// <summary>`any`: any content in the cell, or none.</summary>
        Anything,
        /// <summary>
        /// `null`: any cell will do. Not part of the shape, so the cell can
        /// hang over the edge.
        /// </summary>
        Null,
        /// <summary>`same`: every cell of the mask holding this character holds one value, whatever it is.</summary>
        Same
    }
}
