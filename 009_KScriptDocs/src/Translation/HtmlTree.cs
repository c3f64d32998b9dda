/*
 * Parses HTML fragments into a mutable tree and lets callers read, search and rewrite it. Parse
 * wraps the input in a frame tag and scans tags with one regex. It appends the text between tags,
 * tracks open elements on a stack and closes some elements implicitly by table, then splices
 * unclosed nested elements into their enclosing element. The returned root is a nameless element
 * that prints only its children. Elements parse their attribute text once into a cached pair list;
 * SetAttribute edits that list and rebuilds RawAttributes from it, while SetContent and Insert
 * reparse a string and reparent the resulting nodes.
 */
using System.Net;
using System.Text.RegularExpressions;
namespace KScript.Docs.Translation;
/// <summary>
/// A node of the lenient HTML tree built by <see cref="HtmlTree"/>.
/// </summary>
internal abstract class HtmlNode
{
    /// <summary>
    /// Set through Append, SetContent or Insert; stays null for the root.
    /// </summary>
    public HtmlElement? Parent;
    public abstract override string ToString();
    public abstract string RawText { get; }
}

internal sealed class HtmlText : HtmlNode
{
    public string Raw;
    public HtmlText(string raw) => Raw = raw;
    public override string RawText => Raw;
    public override string ToString() => Raw;
}

internal sealed class HtmlComment : HtmlNode
{
    public readonly string Text;
    public HtmlComment(string text) => Text = text;
    public override string RawText => Text;
    public override string ToString() => "<!--" + Text + "-->";
}

internal sealed class HtmlElement : HtmlNode
{
    public readonly string Name;          // declared case
    public string RawAttributes;          // exactly the declared characters
    public readonly bool KeepsComments;
    public readonly List<HtmlNode> Children = new();
    public HtmlElement(string? name, string? rawAttributes, bool forComments)
    {
        Name = name!;
        RawAttributes = rawAttributes ?? string.Empty;
        KeepsComments = forComments;
    }

    public string LowerName => (Name ?? string.Empty).ToLowerInvariant();
    public bool IsVoid => Name != null && Void.Contains(Name);

    /// <summary>
    /// A br yields a newline so extracted text keeps line breaks; comments contribute their text
    /// like text nodes.
    /// </summary>
    public override string RawText =>
        Name != null && Name.Equals("br", StringComparison.OrdinalIgnoreCase) ? "\n" : string.Concat(Children.Select(c => c.RawText));
    public string Text => HtmlTree.Decode(RawText);
    public string InnerHtml => string.Concat(Children.Select(c => c.ToString()));

    public override string ToString()
    {
        if (Name is null) return InnerHtml;
        var attributes = RawAttributes.Length > 0 ? " " + RawAttributes : string.Empty;
        // Void elements print no children and no end tag, even if children were added.
        return IsVoid ? $"<{Name}{attributes}>" : $"<{Name}{attributes}>{InnerHtml}</{Name}>";
    }

    // Attribute pairs with surrounding quotes removed; a repeated name only replaces an empty value.
    private List<KeyValuePair<string, string?>>? rawPairs;

    /// <summary>
    /// Built on the first call from RawAttributes. The key comparison is case-sensitive, so "Id"
    /// and "ID" become two entries. For "a a=2" the valueless first entry takes "2"; for "a=1 a=2"
    /// it keeps "1".
    /// </summary>
    private List<KeyValuePair<string, string?>> RawPairs()
    {
        if (rawPairs is not null) return rawPairs;
        rawPairs = [];
        foreach (Match m in RawAttribute.Matches(RawAttributes))
        {
            string name = m.Groups[1].Value;
            string? val = m.Groups[2].Success ? m.Groups[2].Value : null;
            // Strips one pair of matching quotes: 'x' becomes x, but "x is kept as written.
            if (val is { Length: > 1 } && (val[0] == '\'' || val[0] == '"') && val[^1] == val[0]) val = val[1..^1];
            int existing = rawPairs.FindIndex(p => p.Key == name);
            if (existing < 0) rawPairs.Add(new(name, val));
            else if (String.IsNullOrEmpty(rawPairs[existing].Value))
                rawPairs[existing] = new(name, val);
        }
        return rawPairs;
    }

    // Last case-insensitive match wins, decoded.
    public string? GetAttribute(string name)
    {
        // Matching is case-insensitive, so of "Id" and "ID" the later pair is used. An absent
        // attribute gives null, and a valueless one gives an empty string.
        string? found = null; bool set = false;
        foreach (var pair in RawPairs())
            if (pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) { found = pair.Value; set = true; }
        return set ? HtmlTree.Decode(found ?? string.Empty) : null;
    }

    // An existing name keeps its position, a new name is appended.
    public void SetAttribute(string name, string value)
    {
        // Unlike GetAttribute, this takes the first case-insensitive match and keeps its stored
        // spelling.
        var pairs = RawPairs();
        int existing = pairs.FindIndex(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0) pairs[existing] = new(pairs[existing].Key, value);
        else pairs.Add(new(name, value));
        // Rebuilds the attribute text with single spaces, so the original spacing and quote style
        // are lost. A null or empty value is written as the bare name, e.g. "checked".
        RawAttributes = string.Join(" ", pairs.Select(p =>
        {
            string quoted = p.Value is null ? "null" : Quote(p.Value);
            return quoted is "null" or "\"\"" ? p.Key : p.Key + "=" + quoted;
        }));
    }

    /// <summary>
    /// Only double quotes are escaped: a"b becomes "a&amp;quot;b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "&quot;") + "\"";

    private string? GetClassAttribute()
    {
        // A separate scan that takes the first class attribute, strips quotes but does not decode
        // entities. The leading (?:^|\s) keeps names such as data-class from matching.
        Match Raw = Regex.Match(RawAttributes, "(?:^|\\s)(class)\\s*=\\s*((?:'[^']*')|(?:\"[^\"]*\")|\\S+)", RegexOptions.IgnoreCase);
        if (!Raw.Success) return null;
        string value = Raw.Groups[2].Value;
        return value.Length > 1 && (value[0] == '\'' || value[0] == '"') && value[^1] == value[0] ? value[1..^1] : value;
    }


    /// <summary>
    /// Splits on any whitespace and compares tokens with case-sensitive equality.
    /// </summary>
    public bool HasClass(string name) => GetClassAttribute() is { } value && value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Contains(name);

    // Depth-first search of the descendants (".class" or a bare lower-case name)
    public HtmlElement? Find(string selector)
    {
        // Pre-order search: each element is tested before its descendants, so the first match in
        // document order is returned. Names are compared to LowerName, so "div" finds <DIV> but
        // "DIV" finds nothing.
        foreach (HtmlNode child in Children)
        {
            if (child is not HtmlElement element) continue;
            if (selector.StartsWith('.') ? element.HasClass(selector[1..]) : element.LowerName == selector) return element;
            if (element.Find(selector) is { } deeper) return deeper;
        }
        return null;
    }

    public void SetContent(string html)
    {
        // Both parser flags follow KeepsComments, so textarea is treated as raw text only for
        // elements that keep comments.
        var parsed = HtmlTree.Parse(html, KeepsComments, KeepsComments);
        // When parsing yields no nodes, such as empty input or a lone comment that is dropped, the
        // content becomes one empty text node.
        var fragment = parsed.Children.Count > 0 ? parsed.Children : [new HtmlText(parsed.InnerHtml)];
        Children.Clear();
        foreach (var node in fragment) { node.Parent = this; Children.Add(node); }
    }

    public void Insert(bool atStart, string html)
    {
        // Unlike SetContent, a parse that yields no nodes inserts nothing.
        var parsed = HtmlTree.Parse(html, KeepsComments, KeepsComments);
        var fragment = parsed.Children.ToList();
        foreach (var node in fragment) node.Parent = this;
        if (atStart) Children.InsertRange(0, fragment);
        else Children.AddRange(fragment);
    }

    private static readonly HashSet<string> Void = new(StringComparer.OrdinalIgnoreCase) { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr" };

    /// <summary>
    /// Names start with a letter or one of the listed punctuation marks. A value is quoted or runs
    /// to the next whitespace; characters that fit neither, such as a stray "=", are skipped.
    /// </summary>
    private static readonly Regex RawAttribute = new(@"([a-zA-Z()[\]#@$.?:][a-zA-Z0-9-._:()[\]#]*)(?:\s*=\s*((?:'[^']*')|(?:\""[^""]*\"")|\S+))?", RegexOptions.CultureInvariant);
}

/// <summary>
/// Lenient HTML fragment parser: implicit closing of common elements, raw-text elements
/// and splicing of unclosed elements into their enclosing element.
/// </summary>
internal static class HtmlTree
{
    /// <summary>
    /// Matches either a comment, ending at the first "--&gt;", or a tag. The groups capture the
    /// end-tag slash, the name, the attribute text and a trailing self-closing slash; quoted
    /// attribute values may contain "&gt;".
    /// </summary>
    private static readonly Regex Markup = new(@"<!--[\s\S]*?-->|<(\/?)([a-zA-Z][-.:0-9_a-zA-Z@·À-ÖØ-öø-ΡΣ-ϙϛ-ϯϷ-ϿЀ-ӿԀ-ԯᴀ-ᴫᵫ-ᵷᵹ-ᶚḀ-ẛἀ-ἕἘ-Ἕἠ-ὅὈ-Ὅὐ-ὗὙὛὝὟ-\u1F7Dᾀ-ᾴᾶ-ᾼιῂ-ῄῆ-ῌῐ-\u1FD3ῖ-\u1FDBῠ-Ῥῲ-ῴῶ-ῼΩ\u212A-\u212BℲⅎⅠ-ↈⱠ-ⱿꜢ-ꞇꞋ-ꞎꞐ-ꞭꞰ-ꞷꟷ-ꟿꬰ-ꭚꭜ-ꭟꭤ-ꭥﬀ-ﬆﬓ-ﬗＡ-Ｚａ-ｚ7F-\u1FFF\u200C-\u200D‿-⁀⁰-\u218FⰀ-\u2FEF、-\uD7FF豈-﷏ﷰ-�]*)((?:\s+[^>]*?(?:(?:'[^']*')|(?:""[^""]*""))?)*)\s*(\/?)>", RegexOptions.CultureInvariant);

    /// <summary>
    /// Applies only when both names are all lower-case or all upper-case. "LI" inside "LI" closes
    /// the first, but "Li" never triggers an implicit close.
    /// </summary>
    private static bool In(Dictionary<string, string[]> table, string parent, string child)
        => parent is not null
           && (parent == parent.ToLowerInvariant() || parent == parent.ToUpperInvariant())
           && table.TryGetValue(parent, out var children)
           && (child == child.ToLowerInvariant() || child == child.ToUpperInvariant())
           && children.Contains(child, StringComparer.OrdinalIgnoreCase);

    public static string Decode(string text) => WebUtility.HtmlDecode(text);

    /// <summary>
    /// Because the frame's own tags are skipped, text before the first and after the last tag of
    /// the input is still captured as a gap between tags.
    /// </summary>
    private const string Frame = "documentfragmentcontainer";
    /// <summary>
    /// Keyed by the open element, listing start tags that close it first: with p open, &lt;div&gt;
    /// pops p and the div becomes its sibling.
    /// </summary>
    private static readonly Dictionary<string, string[]> ClosedByOpening = new(StringComparer.OrdinalIgnoreCase) {
        ["li"] = ["li"], ["p"] = ["p", "div"], ["b"] = ["div"],
        ["td"] = ["td", "th"], ["th"] = ["td", "th"],
        ["h1"] = ["h1"], ["h2"] = ["h2"], ["h3"] = ["h3"], ["h4"] = ["h4"], ["h5"] = ["h5"], ["h6"] = ["h6"]
    };
    /// <summary>
    /// Keyed by the open element, listing end tags that pop it on the way: in
    /// "&lt;ul&gt;&lt;li&gt;x&lt;/ul&gt;", &lt;/ul&gt; pops li, then matches ul.
    /// </summary>
    private static readonly Dictionary<string, string[]> ClosedByClosing = new(StringComparer.OrdinalIgnoreCase) {
        ["li"] = ["ul", "ol"], ["a"] = ["div"], ["b"] = ["div"], ["i"] = ["div"], ["p"] = ["div"],
        ["td"] = ["tr", "table"], ["th"] = ["tr", "table"]
    };
    /// <summary>
    /// End tags that never pop an open p through the parent-name rule below.
    /// </summary>
    private static readonly string[] PExceptions = ["a", "audio", "del", "ins", "map", "noscript", "video"];

    public static HtmlElement Parse(string html, bool comments, bool page)
    {
        // Content of these elements is taken as text up to the matching end tag; page mode adds
        // textarea.
        string[] raw = page ? ["script", "style", "pre", "noscript", "textarea"] : ["script", "noscript", "style", "pre"];

        var root = new HtmlElement(null, string.Empty, comments);
        var node = root;
        var stack = new List<HtmlElement> { root };
        int lastIndex = -1;

        var frame = $"<{Frame}>{html}</{Frame}>";
        int limit = frame.Length - (Frame.Length + 2);
        Match match = Markup.Match(frame);
        while (match.Success)
        {
            string tag = match.Value;
            bool isEnd = match.Groups[1].Value.Length > 0;
            string tagName = match.Groups[2].Value;
            string attributes = match.Groups[3].Value;
            bool isSelfClosing = match.Groups[4].Value.Length > 0;
            int matchStart = match.Index;
            int matchEnd = match.Index + match.Length;
            int end = match.Index + match.Length;

            // Equivalent to lastIndex < matchStart: with lastIndex 10 and "<b>" at 13,
            // frame[10..13] becomes text.
            if (lastIndex > -1 && lastIndex + tag.Length < matchEnd)
                Append(node, new HtmlText(frame[lastIndex..matchStart]));
            lastIndex = matchEnd;

            if (tagName == Frame) { match = Markup.Match(frame, end); continue; }

            // Only the comment alternative has '!' here, because tag names begin with a letter.
            if (tag[1] == '!') // <!-- comment -->
            {
                if (comments) Append(node, new HtmlComment(frame[(matchStart + 4)..(matchEnd - 3)]));
                match = Markup.Match(frame, end);
                continue;
            }

            if (!isEnd)
            {
                // Pops at most one level, before the new element is appended, and only for tags
                // without a self-closing slash.
                if (!isSelfClosing && In(ClosedByOpening, node.Name!, tagName))
                { stack.RemoveAt(stack.Count - 1); node = stack[^1]; }

                var element = new HtmlElement(tagName, attributes.Length > 0 ? attributes[1..] : string.Empty, comments);
                Append(node, element);
                node = element;
                // Void and self-closing elements are pushed too, then popped by the closing block
                // below.
                stack.Add(node);

                if (raw.Contains(tagName, StringComparer.OrdinalIgnoreCase))
                {
                    string close = "</" + tagName + ">";
                    // The search is ordinal and case-sensitive, using the name as written; text
                    // that is only whitespace is dropped.
                    int found = frame.IndexOf(close, matchEnd, StringComparison.Ordinal);
                    int rawEnd = found == -1 ? limit : found;
                    string rawText = frame[matchEnd..rawEnd];
                    if (rawText.Length > 0 && Regex.IsMatch(rawText, @"\S")) Append(node, new HtmlText(rawText));
                    // Without an end tag, scanning stops and no further gap text is added;
                    // otherwise scanning resumes past the end tag and isEnd pops the element.
                    if (found == -1) { lastIndex = frame.Length + 1; end = frame.Length; }
                    else { lastIndex = end = found + close.Length; isEnd = true; }
                }
            }

            if (isEnd || isSelfClosing || (tagName.Length > 0 && new HtmlElement(tagName, null, comments).IsVoid))
            {
                while (true)
                {
                    // Names are compared case-sensitively. An end tag that no rule matches, such
                    // as </span> with a div open, is ignored, and the root (null name) always
                    // stops the loop.
                    if (node.Name == tagName)
                    { stack.RemoveAt(stack.Count - 1); node = stack[^1]; break; }
                    if (node.Name != null && In(ClosedByClosing, node.Name, tagName))
                    { stack.RemoveAt(stack.Count - 1); node = stack[^1]; continue; }
                    // With p open, an end tag naming the element just above it pops p first:
                    // "<section><p>x</section>" closes both.
                    if (node.LowerName == "p" && stack.Count > 1 && stack[^2] is { Name: not null } up
                        && up.LowerName == tagName.ToLowerInvariant() && !PExceptions.Contains(tagName.ToLowerInvariant()))
                    { stack.RemoveAt(stack.Count - 1); node = stack[^1]; continue; }
                    break;
                }
            }

            match = end >= frame.Length ? Match.Empty : Markup.Match(frame, end);
        }

        // unclosed tags below the top level: splice their children into the enclosing element
        while (stack.Count > 1)
        {
            var element = stack[^1]; stack.RemoveAt(stack.Count - 1);
            var parent = stack[^1];
            // Elements directly under the root stay in place. In "<section><div><div>x", the inner
            // div is removed, x moves into section, and the outer div is popped too and left
            // empty: <section><div></div>x</section>.
            if (element.Parent is { Parent: { } })
            {
                if (ReferenceEquals(element.Parent, parent)
                    && element.Name?.ToUpperInvariant() == parent.Name?.ToUpperInvariant())
                {
                    parent.Children.Remove(element);
                    // Copied first because Append removes each child from this list.
                    foreach (var child in element.Children.ToList()) Append(parent.Parent!, child);
                    stack.RemoveAt(stack.Count - 1);
                    continue;
                }
                parent.Children.Remove(element);
                foreach (var child in element.Children.ToList()) Append(parent, child);
            }
        }

        return root;
    }

    private static void Append(HtmlElement parent, HtmlNode node)
    {
        // Detaching first keeps a node listed under only one parent, which lets the splice loop
        // move children.
        node.Parent?.Children.Remove(node);
        node.Parent = parent;
        parent.Children.Add(node);
    }
}
