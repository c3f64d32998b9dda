using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Formatting;

/// <summary>Whether a formatted document means what its source did: layout
/// may change; elements, attributes, text and comments may not. The first
/// difference found is reported with its line.</summary>
public static class CodeMeaning
{
    public static bool Same(MarkupDocument a, MarkupDocument b, out string difference)
    {
        difference = null;
        // Errors in the result count only when the source had none. A source that already fails to
        // parse is still compared node by node, so its own errors do not fail the check.
        if (b.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error))
        {
            if (!a.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error))
            {
                var first = b.Diagnostics.First(x => x.Severity == DiagnosticSeverity.Error);
                difference = "the result has an error: " + first.Message;
                return false;
            }
        }
        return SameNodes(a.Children, b.Children, a, ref difference);
    }

    /// <summary>The statements that carry meaning, each paired with the text
    /// a comment says (null for any other node). Adjacent plain comments are
    /// joined into one text.</summary>
    private static List<(MarkupNode Node, string Comment)> Significant(List<MarkupNode> nodes)
    {
        var items = new List<(MarkupNode Node, string Comment)>();
        foreach (var node in nodes)
        {
            // Whitespace text is layout and is dropped, but whitespace inside CDATA is content and
            // is kept.
            if (node is MarkupText { IsWhitespace: true, IsCData: false })
                continue;
            var plain = node is MarkupComment { IsBlock: false, Plain: true };
            // A plain line comment that follows another joins it, so a rewrapped run of comments
            // compares equal: "// a b" then "// c" and "// a" then "// b c" both give "a b c".
            if (plain && items.Count > 0 && items[^1].Comment != null)
            {
                var last = items[^1];
                items[^1] = (last.Node, last.Comment + " " + ((MarkupComment)node).Text);
            }
            else
                items.Add((node, plain ? ((MarkupComment)node).Text : null));
        }
        return items;
    }

    /// <summary>A note's meaning is its words: paragraphs, split at blank
    /// lines and at each line that starts with <c>@</c>, each compared as
    /// its words.</summary>
    internal static string Prose(string s)
    {
        var paras = new List<string>();
        var run = new List<string>();
        foreach (var raw in (s ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            // A line starting with @ closes the paragraph before it and opens its own. Blank lines
            // only close one, so several in a row make no empty paragraph. For example, "a\n
            // b\n\n@p x\n y" gives "a b\n@p x y".
            if (line.Length == 0 || line[0] == '@')
            {
                if (run.Count > 0)
                    paras.Add(Words(string.Join(" ", run)));
                run.Clear();
                if (line.Length == 0) continue;
            }
            run.Add(line);
        }
        if (run.Count > 0)
            paras.Add(Words(string.Join(" ", run)));
        return string.Join("\n", paras);
    }

    private static string Words(string s) =>
        string.Join(" ", (s ?? "").Split(new[] { ' ', '\t', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries));

    private static bool SameNodes(List<MarkupNode> left, List<MarkupNode> right, MarkupDocument source, ref string difference)
    {
        var a = Significant(left);
        var b = Significant(right);
        for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
        {
            // The statement counts differ. When the source is the shorter one, its last statement
            // locates the change, or offset 0 if it has none.
            if (i >= a.Count || i >= b.Count)
            {
                difference = "a statement was added or removed near " +
                    Where(source, (i >= a.Count ? a.LastOrDefault() : a[i]).Node?.Span.Start ?? 0);
                return false;
            }
            // Two joined comments are compared by their words alone. A comment facing any other
            // node goes on to SameNode, which fails as a change of kind unless both are comments.
            if (a[i].Comment != null && b[i].Comment != null)
            {
                if (Words(a[i].Comment) != Words(b[i].Comment))
                {
                    difference = "a comment changed at " + Where(source, a[i].Node.Span.Start);
                    return false;
                }
                continue;
            }
            if (!SameNode(a[i].Node, b[i].Node, source, ref difference))
                return false;
        }
        return true;
    }

    private static bool SameNode(MarkupNode a, MarkupNode b, MarkupDocument source, ref string difference)
    {
        switch (a)
        {
            case MarkupElement ea when b is MarkupElement eb:
                if (ea.Name != eb.Name)
                {
                    difference = $"<{ea.Name}> became <{eb.Name}> at {Where(source, a.Span.Start)}";
                    return false;
                }
                // Attributes are compared by position, so reordering them counts as a change, and
                // so does renaming one.
                if (ea.Attributes.Count != eb.Attributes.Count)
                {
                    difference = $"the attributes of {ea.Name} changed at {Where(source, a.Span.Start)}";
                    return false;
                }
                for (int i = 0; i < ea.Attributes.Count; i++)
                {
                    var x = ea.Attributes[i];
                    var y = eb.Attributes[i];
                    // `description` is prose and compared as its words. An `enum`'s `values`
                    // are the names it declares, so a list laid out differently is the same list.
                    var same = x.Name == "description"
                        ? Prose(x.ValueText) == Prose(y.ValueText)
                        : ea.Name == "enum" && x.Name == "values"
                            ? string.Join(",", EnumValues.Read(x.ValueText)) == string.Join(",", EnumValues.Read(y.ValueText))
                            : Normalise(WithoutBlocks(x.Value, ea)) == Normalise(WithoutBlocks(y.Value, eb));
                    if (x.Name != y.Name || !same)
                    {
                        difference = $"{ea.Name} {x.Name} changed at {Where(source, a.Span.Start)}";
                        return false;
                    }
                }
                // Function blocks are checked before the children, so a difference inside a block
                // is the one reported.
                if (ea.FunctionBlocks.Count != eb.FunctionBlocks.Count)
                {
                    difference = $"a fn block was added or removed at {Where(source, a.Span.Start)}";
                    return false;
                }
                for (int i = 0; i < ea.FunctionBlocks.Count; i++)
                {
                    if (!SameNode(ea.FunctionBlocks[i], eb.FunctionBlocks[i], source, ref difference))
                        return false;
                }
                return SameNodes(ea.Children, eb.Children, source, ref difference);
            case MarkupText ta when b is MarkupText tb:
                // Text that follows or starts a quote keeps its whitespace, and only its line
                // endings may change. Other text is compared through Normalise.
                if (IsQuoted(source, ta)
                        ? Lines(ta.Value) != Lines(tb.Value)
                        : Normalise(WithoutBlocks(ta.Content, ta.Parent)) !=
                          Normalise(WithoutBlocks(tb.Content, tb.Parent)))
                {
                    difference = "text changed at " + Where(source, a.Span.Start);
                    return false;
                }
                return true;
            case MarkupComment ca when b is MarkupComment cb:
                if (Lines(ca.Text) != Lines(cb.Text))
                {
                    difference = "a comment changed at " + Where(source, a.Span.Start);
                    return false;
                }
                return true;
            default:
                difference = "a statement changed kind at " + Where(source, a.Span.Start);
                return false;
        }
    }

    /// <summary>One text with every function block cut out — a block is
    /// compared at its own element, so a change inside one, whitespace
    /// included, is checked there, not as a change to the text around it.</summary>
    private static string WithoutBlocks(DecodedText value, MarkupElement owner)
    {
        if (value == null)
            return null;
        var text = value.Value;
        if (owner == null || owner.FunctionBlocks.Count == 0)
            return text;
        // Cutting from the last block backwards keeps the offsets of earlier blocks valid. A block
        // whose span does not map into the text, or maps reversed, stays in.
        foreach (var block in owner.FunctionBlocks.OrderByDescending(b => b.ContentSpan.Start))
        {
            int from = value.FromSource(block.ContentSpan.Start);
            int to = value.FromSource(block.ContentSpan.End);
            if (from >= 0 && to >= from)
                text = text.Substring(0, from) + " … " + text.Substring(to);
        }
        return text;
    }

    private static bool IsQuoted(MarkupDocument d, MarkupText t)
    {
        var start = t.Content?.SourceSpan.Start ?? t.Span.Start;
        var source = d.Source.Text;
        // This is true when the text follows a double quote, or begins with one or with a
        // backtick. The bounds checks stop an empty span, or one at the end of the source, from
        // indexing out of range.
        return start > 0 && start <= source.Length && source[start - 1] == '"' ||
            t.Span.Start < source.Length && (source[t.Span.Start] == '"' || source[t.Span.Start] == '`');
    }

    private static string Where(MarkupDocument d, int offset) =>
        "line " + (d.Source.GetPosition(Math.Min(offset, d.Source.Length)).Line + 1);

    /// <summary>
    /// Only CRLF against LF is ignored; all other whitespace counts.
    /// </summary>
    private static string Lines(string s) => s?.Replace("\r\n", "\n");

    /// <summary>The text with its layout taken out: whitespace counts only
    /// where it keeps two words apart; quotes, templates and regular
    /// expressions are compared as what they say.</summary>
    internal static string Normalise(string s)
    {
        if (s == null) return null;
        var o = new System.Text.StringBuilder();
        // gap records whitespace seen since the last output character. It becomes one space only
        // between two word characters, so "x  =  y" gives "x=y" and "let   x" gives "let x".
        int i = 0; bool gap = false;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '"' || c == '\'')
            {
                // A space before a quote is kept only where it keeps a word apart from it.
                if (gap && o.Length > 0 && IsWord(o[^1])) o.Append(' ');
                gap = false;
                int from = i++;
                // Escapes are skipped so that an escaped quote does not end the string. An
                // unterminated quote runs to the end of the text.
                while (i < s.Length && s[i] != c)
                {
                    if (Quotes.IsEscape(s, i, s.Length, c)) i++;
                    i++;
                }
                i = Math.Min(s.Length, i + 1);
                // A quote broken over lines says the same text joined, so it is compared joined.
                o.Append(LineJoins.Join(s.Substring(from, i - from)));
                continue;
            }
            // A template is compared as its tag, its content and any error reading it.
            if (c == '`')
            {
                var t = StringBlock.Read(s, i, -1);
                if (t != null)
                {
                    if (gap && o.Length > 0 && IsWord(o[^1])) o.Append(' ');
                    gap = false;
                    o.Append("```").Append(t.Tag).Append('\n').Append(t.Value)
                        .Append(t.Error != null ? "\n!" + t.Error : "").Append("```");
                    i = t.End;
                    continue;
                }
            }
            // A slash that reads as a path literal is not a regex. A regex is copied as it stands,
            // whitespace included.
            if (c == '/' && Lexer.RegexCanStart(s, i, 0) && Lexer.SlashPathLiteralEnd(s, i, s.Length) < 0)
            {
                var end = Lexer.RegexEnd(s, i, s.Length);
                if (end > 0)
                {
                    o.Append(s, i, end - i);
                    gap = false;
                    i = end;
                    continue;
                }
            }
            if (char.IsWhiteSpace(c)) { gap = true; i++; }
            else
            {
                if (gap && o.Length > 0 && IsWord(o[^1]) && IsWord(c)) o.Append(' ');
                gap = false;
                o.Append(c); i++;
            }
        }
        return o.ToString();
    }

    private static bool IsWord(char c) =>
        char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '@';
}
