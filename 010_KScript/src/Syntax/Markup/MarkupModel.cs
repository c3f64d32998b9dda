using System.Linq;
using KScript.Syntax.Text;

namespace KScript.Syntax.Markup;

/// <summary>Decoded text with a map from each decoded character to its source offset.</summary>
public sealed class DecodedText
{
    /// <summary>
    /// Holds one entry per decoded character plus a final entry for the source end, as Plain builds
    /// it. SourceSpan and ToSource rely on it being nonempty.
    /// </summary>
    private readonly int[] map;

    public DecodedText(string value, int[] map)
    {
        Value = value;
        this.map = map;
    }

    public string Value { get; }

    /// <summary>The source span covered by this value, including entity and escape sequences.</summary>
    public TextSpan SourceSpan => TextSpan.FromBounds(map[0], map[^1]);

    /// <summary>The source offset for a position in the decoded value.</summary>
    public int ToSource(int index) => map[Math.Clamp(index, 0, map.Length - 1)];

    /// <summary>The source span for a span of the decoded value.</summary>
    public TextSpan ToSource(TextSpan span) => TextSpan.FromBounds(ToSource(span.Start), ToSource(span.End));

    /// <summary>Decoded position of a source offset, or -1 if outside this value.</summary>
    public int FromSource(int offset)
    {
        if (offset < map[0] || offset > map[^1])
            return -1;
        // Returns the first decoded position whose source offset is not below offset, so an offset
        // inside an escape maps to the position after that character. For "&amp;" at 0, map is [0,
        // 5] and offset 2 gives 1.
        for (int i = 0; i < map.Length - 1; i++)
            if (map[i] >= offset)
                return i;
        return map.Length - 1;
    }

    public static DecodedText Plain(string value, int sourceStart)
    {
        // For "ab" at 10, map is [10, 11, 12] and SourceSpan is 10..12.
        var map = new int[value.Length + 1];
        for (int i = 0; i < map.Length; i++)
            map[i] = sourceStart + i;
        return new DecodedText(value, map);
    }

    public override string ToString() => Value;
}

public abstract class MarkupNode
{
    /// <summary>The node's full extent (for an element, from '&lt;' to its end).</summary>
    public TextSpan Span { get; internal set; }

    public MarkupElement? Parent { get; internal set; }
}

public sealed class MarkupText : MarkupNode
{
    public DecodedText Content { get; internal set; }
    public bool IsCData { get; internal set; }
    public string Value => Content.Value;
    /// <summary>
    /// Empty text also counts as whitespace.
    /// </summary>
    public bool IsWhitespace => string.IsNullOrWhiteSpace(Content.Value);
}

public sealed class MarkupComment : MarkupNode
{
    public string Text { get; internal set; } = string.Empty;

    /// <summary>A preceding comment beginning with '-' is API documentation.</summary>
    public bool IsDoc => !Plain && Text.StartsWith("-", StringComparison.Ordinal)
                              && !Text.StartsWith("--", StringComparison.Ordinal);

    /// <summary>Set for a comment that never carries documentation.</summary>
    internal bool Plain { get; init; }

    /// <summary>A block comment.</summary>
    public bool IsBlock { get; init; }

    /// <summary>
    /// The comment with the '-' marker dissolved out of the way: the first
    /// line runs on after the marker, and the rest shed only the indentation
    /// they share, so lists and blank lines survive with their shape.
    /// </summary>
    public string? DocText
    {
        get
        {
            if (!IsDoc)
                return null;
            // Substring(1) drops the '-' marker. For example, "- Sum\n    a\n      b" becomes
            // "Sum\na\n  b", since the shared indent is 4.
            var lines = Text.Substring(1).Replace("\r\n", "\n").Split('\n');
            var rest = lines.Skip(1).Select(l => l.TrimEnd()).ToList();
            // Blank lines do not count toward the shared indent, and each whitespace character, a
            // tab included, counts as one column. With no nonblank lines after the first, the
            // indent is 0.
            int indent = rest.Where(l => l.Trim().Length > 0)
                             .Select(l => l.Length - l.TrimStart().Length).DefaultIfEmpty(0).Min();
            return string.Join("\n",
                new[] { lines[0].Trim() }
                    .Concat(rest.Select(l => l.Length >= indent ? l.Substring(indent) : l.TrimStart())))
                .Trim();
        }
    }
}

public sealed class MarkupAttribute
{
    public string Name { get; internal set; }
    public TextSpan NameSpan { get; internal set; }

    /// <summary>The decoded value, or null when the attribute has no '=' part.</summary>
    public DecodedText? Value { get; internal set; }
    public TextSpan Span { get; internal set; }

    /// <summary>0 for an unquoted or valueless attribute, '"' or '\'' otherwise.</summary>
    public char Quote { get; internal set; }

    public string? ValueText => Value?.Value;
    public MarkupElement? Owner { get; internal set; }

    public bool IsShorthand { get; internal set; }

    public bool IsDirective { get; internal set; }

    public bool IsArgument { get; internal set; }
    public bool Normalised { get; internal set; }

    public bool QuotedValue { get; internal set; }

    public bool CodeValue { get; internal set; }

    public string? FormError { get; internal set; }
}

public sealed class MarkupElement : MarkupNode
{
    public string Name { get; internal set; }
    public TextSpan NameSpan { get; internal set; }
    public List<MarkupAttribute> Attributes { get; } = new();
    public List<MarkupNode> Children { get; } = new();

    public List<MarkupElement> FunctionBlocks { get; } = new();

    public object? ContentMemo { get; set; }

    public bool IsFunctionBlock { get; internal set; }

    public bool IsArmBlock { get; internal set; }

    public bool IsArrowBody { get; internal set; }

    /// <summary>The element's start tag, from '&lt;' through its closing '&gt;'.</summary>
    public TextSpan StartTagSpan { get; internal set; }

    /// <summary>False when the start tag runs off the end of the file without a closing '&gt;'.</summary>
    public bool StartTagClosed { get; internal set; }

    public bool SelfClosing { get; internal set; }

    public bool IsDirectiveWrapper { get; internal set; }

    /// <summary>Null for a void element or a self-closing tag.</summary>
    public TextSpan? EndNameSpan { get; internal set; }

    /// <summary>The span between the start and end tags.</summary>
    public TextSpan ContentSpan { get; internal set; }

    /// <summary>
    /// Names match case-insensitively, and when an attribute repeats, the first match wins.
    /// </summary>
    public MarkupAttribute? GetAttribute(string name)
        => Attributes.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    public string? GetAttributeValue(string name) => GetAttribute(name)?.ValueText;

    public IEnumerable<MarkupElement> ChildElements => Children.OfType<MarkupElement>();

    /// <summary>True when this element contains no child elements (text and comments only).</summary>
    public bool HasOnlyText => Children.All(c => c is not MarkupElement);

    /// <summary>The single text child, when this element holds nothing else.</summary>
    public MarkupText? SingleText
        => HasOnlyText && Children.OfType<MarkupText>().ToList() is { Count: 1 } texts ? texts[0] : null;

    /// <summary>
    /// The documentation for this element: a description attribute if any,
    /// otherwise the comment written directly before it.
    /// </summary>
    public string? Documentation
    {
        get
        {
            var description = GetAttributeValue("description");
            if (description is not null)
                return description;
            var siblings = Parent?.Children;
            // Without a Parent, i starts at -2 and only the description attribute is consulted.
            // Only whitespace text may sit between the comment and the element; any other node, a
            // non-doc comment included, ends the search.
            for (int i = (siblings?.IndexOf(this) ?? -1) - 1; i >= 0; i--)
            {
                switch (siblings![i])
                {
                    case MarkupText { IsWhitespace: true }:
                        continue;
                    case MarkupComment { IsDoc: true } c:
                        return c.DocText;
                    default:
                        return null;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Yields the nearest ancestor first; the element itself is not included.
    /// </summary>
    public IEnumerable<MarkupElement> Ancestors()
    {
        var parent = Parent;
        while (parent is not null)
        {
            yield return parent;
            parent = parent.Parent;
        }
    }

    public override string ToString() => "<" + Name + ">";
}

public sealed class FrontMatterEntry
{
    public string Key { get; internal set; }
    public TextSpan KeySpan { get; internal set; }
    public DecodedText Value { get; internal set; }
}

public sealed class FrontMatter
{
    /// <summary>Covers the separator lines, including their line endings.</summary>
    public TextSpan Span { get; internal set; }
    public List<FrontMatterEntry> Entries { get; } = new();
}

public sealed class MarkupDocument
{
    public SourceText Source { get; internal set; }
    public DocumentKind Kind { get; internal set; }
    public SourceSyntax Syntax { get; internal set; }
    public List<MarkupNode> Children { get; } = new();
    public FrontMatter? FrontMatter { get; internal set; }

    public IEnumerable<MarkupElement> RootElements => Children.OfType<MarkupElement>();

    private readonly Dictionary<int, MarkupElement> functionBlocks = new();

    /// <summary>The function blocks keyed by their opening brace offset.</summary>
    public IReadOnlyDictionary<int, MarkupElement> FunctionBlocks => functionBlocks;

    public MarkupElement? FunctionBlockAt(int open) => functionBlocks.GetValueOrDefault(open);

    /// <summary>
    /// A second block at the same offset replaces the first.
    /// </summary>
    internal void AddFunctionBlock(int open, MarkupElement block) => functionBlocks[open] = block;

    /// <summary>Every node in document order.</summary>
    public IEnumerable<MarkupNode> DescendantNodes()
    {
        // An explicit stack of enumerators walks the tree in pre-order without recursion. An
        // element's function blocks come after its children.
        var stack = new Stack<IEnumerator<MarkupNode>>();
        stack.Push(Children.GetEnumerator());
        while (stack.Count > 0)
        {
            var it = stack.Peek();
            if (!it.MoveNext())
            {
                stack.Pop();
                continue;
            }
            yield return it.Current;
            if (it.Current is MarkupElement el)
                stack.Push((el.FunctionBlocks.Count > 0
                    ? el.Children.Concat(el.FunctionBlocks)
                    : el.Children).GetEnumerator());
        }
    }

    public IEnumerable<MarkupElement> DescendantElements() => DescendantNodes().OfType<MarkupElement>();

    /// <summary>The innermost element whose span contains a source offset.</summary>
    public MarkupElement? FindElementAt(int offset)
    {
        MarkupElement? found = null;
        var candidates = (IEnumerable<MarkupNode>)Children;
        while (true)
        {
            // An element's own function blocks are tried before its children, and the first
            // containing candidate wins. The start offset itself is excluded. The end is
            // exclusive, except for an element that runs to the end of the source, so an offset at
            // Source.Length still finds it.
            var hit = (found?.FunctionBlocks.Count > 0
                    ? found.FunctionBlocks.Concat(candidates.OfType<MarkupElement>())
                    : candidates.OfType<MarkupElement>())
                .FirstOrDefault(e => offset > e.Span.Start && (offset < e.Span.End || (e.Span.End == Source.Length && offset == Source.Length)));
            if (hit is null)
                return found;
            found = hit;
            candidates = hit.Children;
        }
    }

    public List<Diagnostic> Diagnostics { get; } = new();
}
