/*
 * Parses a line of lightweight markup into a tree of inlines. Parse builds a Parser over the text
 * and calls ParseUntil(null), which reads to the end. ParseUntil hands each character to Step;
 * Step either claims a construct or leaves the character in a shared literal buffer. Emphasis
 * recurses through ParseUntil with a closing mark and backtracks when that mark never comes.
 * Footnotes and link text are parsed by separate Parse calls. Merge then joins neighbouring text
 * runs, Plain flattens a tree back into a string, and IsLinkTarget decides which destinations may
 * become links.
 */
using System.Text;
using KScript.Documents.Maths;

namespace KScript.Documents.Text;

/// <summary>Inline emphasis, code, links, citations, references, footnotes and maths.</summary>
public static class InlineParser
{
    // Only links a reader can actually open survive as links.
    public static bool IsLinkTarget(string url)
    {
        url = (url ?? string.Empty).Trim();
        if (url.Length == 0) return false;
        int colon = url.IndexOf(':');
        // A scheme counts only if its colon comes before any /, ? or #, and then only http, https
        // and mailto pass. So javascript:x fails, while #intro, docs/a.html and a/b:c count as
        // relative and pass. Empty input fails.
        if (colon >= 0 && (url.IndexOfAny(new[] { '/', '?', '#' }) < 0 || url.IndexOfAny(new[] { '/', '?', '#' }) >= colon))
        {
            string scheme = url.Substring(0, colon).ToLowerInvariant();
            return scheme == "http" || scheme == "https" || scheme == "mailto";
        }
        return true;
    }

    /// <param name="dollarMaths">Turns <c>$ text $</c> into inline maths (scientific papers);
    /// a dollar sign followed by a space is still money.</param>
    public static List<Inline> Parse(string? text, bool keepLines = false, bool dollarMaths = false)
    {
        var parser = new Parser(text ?? string.Empty, keepLines, dollarMaths);
        // The top-level call waits for no closing mark, so it never gets null back.
        return Merge(parser.ParseUntil(null)!);
    }

    /// <summary>
    /// Footnotes have no case in this switch, so they add nothing. A line break becomes a space.
    /// </summary>
    public static string Plain(IEnumerable<Inline> inlines)
    {
        var result = new StringBuilder();
        foreach (var inline in inlines ?? Enumerable.Empty<Inline>())
        {
            switch (inline)
            {
                case TextInline text: result.Append(text.Text); break;
                case StrongInline bold: result.Append(Plain(bold.Children)); break;
                case EmphasisInline italic: result.Append(Plain(italic.Children)); break;
                case CodeInline code: result.Append(code.Text); break;
                case LinkInline link: result.Append(Plain(link.Children)); break;
                case MathInline math: result.Append(MathPlain.Write(math.Node)); break;
                case CiteInline cite: result.Append(cite.Text ?? string.Join("; ", cite.Keys)); break;
                case RefInline reference: result.Append(reference.Text ?? reference.Id); break;
                case LineBreakInline: result.Append(' '); break;
            }
        }
        return result.ToString();
    }

    private static List<Inline> Merge(List<Inline> inlines)
    {
        var merged = new List<Inline>();
        foreach (var inline in inlines)
        {
            // Adjacent text runs are joined by appending to the earlier TextInline object, so that
            // object in the input is changed in place.
            if (inline is TextInline text && merged.Count > 0 && merged[^1] is TextInline previous)
                previous.Text += text.Text;
            else
                merged.Add(inline);
        }
        return merged;
    }

    /// <summary>
    /// pos and literal are shared by every nested ParseUntil call. Plain characters collect in
    /// literal, and Flush turns them into one TextInline just before each element is added.
    /// </summary>
    private sealed class Parser(string text, bool keepLines, bool dollarMaths)
    {
        private readonly string text = text.Replace("\r\n", "\n");
        private int pos;
        private readonly StringBuilder literal = new();

        /// <summary>
        /// Returns '\0' outside the text, so looking behind the start or past the end needs no
        /// bounds check.
        /// </summary>
        private char At(int i) => i < 0 || i >= text.Length ? '\0' : text[i];

        private bool Starts(string s) => string.CompareOrdinal(text, pos, s, 0, s.Length) == 0;

        private void Flush(List<Inline> into)
        {
            if (literal.Length == 0) return;
            into.Add(new TextInline(literal.ToString()));
            literal.Clear();
        }

        /// <summary>
        /// With a closing mark, this returns the inlines up to that mark and steps past it. If the
        /// text ends first, it returns null, leaving pos at the end and the unflushed text in
        /// literal for the caller to reset.
        /// </summary>
        public List<Inline>? ParseUntil(string? close)
        {
            var items = new List<Inline>();
            while (pos < text.Length)
            {
                if (close != null && Starts(close))
                {
                    // An underscore ends a run only at a word boundary (CommonMark),
                    // so snake_case_true stays as written.
                    if (close == "_" && char.IsLetterOrDigit(At(pos + 1))) { /* not the end */ }
                    // "**" and "*" both close a single "*": ignore it here, the outer
                    // emphasis will take the second asterisk as its own close.
                    else if (close == "*" && At(pos + 1) == '*' && !Starts("***")) { }
                    else
                    {
                        Flush(items);
                        pos += close.Length;
                        return items;
                    }
                }
                if (Step(items)) continue;
                // Anything Step does not claim is kept as plain text.
                literal.Append(text[pos++]);
            }
            if (close != null) return null;
            Flush(items);
            return items;
        }

        /// <summary>
        /// Returns the ']' that balances the '[' at open, skipping backslash-escaped characters, or
        /// -1.
        /// </summary>
        private int Bracket(int open)
        {
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                if (text[i] == '\\') { i++; continue; }
                if (text[i] == '[') depth++;
                else if (text[i] == ']' && --depth == 0) return i;
            }
            return -1;
        }

        private bool Step(List<Inline> items)
        {
            char c = text[pos];
            switch (c)
            {
                case '\\': return Backslash(items);
                // When lines are kept, a newline becomes a LineBreakInline. Otherwise it becomes
                // one space, unless the text before already ends in a space, so "a \nb" keeps a
                // single space.
                case '\n':
                    Flush(items);
                    if (keepLines) items.Add(new LineBreakInline());
                    else if (literal.Length == 0 && (items.Count == 0 || items[^1] is not TextInline t || !t.Text.EndsWith(" ", StringComparison.Ordinal))) literal.Append(' ');
                    pos++;
                    return true;

                case '`':
                {
                    // An unclosed backtick stays a literal character. Code content is taken raw,
                    // with no escapes or dashes applied.
                    int end = text.IndexOf('`', pos + 1);
                    if (end < 0) return false;
                    Flush(items);
                    items.Add(new CodeInline(text.Substring(pos + 1, end - pos - 1)));
                    pos = end + 1;
                    return true;
                }
                case '*':
                case '_':
                    return Emphasis(items, c);

                case '$' when dollarMaths && At(pos + 1) != ' ':
                {
                    int end = text.IndexOf('$', pos + 1);
                    // An empty pair, or a dollar with no later dollar, stays literal.
                    if (end < 0 || end == pos + 1) return false;
                    Flush(items);
                    string source = text.Substring(pos + 1, end - pos - 1);
                    items.Add(new MathInline(source.Trim(), MathParser.Parse(source)));
                    pos = end + 1;
                    return true;
                }
                case '^' when At(pos + 1) == '[':
                {
                    // Nested square brackets are allowed inside a footnote. Its text is parsed by
                    // a fresh Parse call, which keeps dollar maths but not keepLines.
                    int end = Bracket(pos + 1);
                    if (end < 0) return false;
                    Flush(items);
                    var note = new FootnoteInline();
                    note.Children.AddRange(Merge(Parse(text.Substring(pos + 2, end - pos - 2), dollarMaths: dollarMaths)));
                    items.Add(note);
                    pos = end + 1;
                    return true;
                }
                case '[':
                    return Bracketed(items);

                // The three-dash case must come first; otherwise --- would become an en dash
                // followed by a hyphen.
                case '-' when Starts("---"): literal.Append('—'); pos += 3; return true;
                case '-' when Starts("--"): literal.Append('–'); pos += 2; return true;
            }
            return false;
        }

        private bool Backslash(List<Inline> items)
        {
            // Both \( … \) and \[ … \] yield a MathInline, and an unclosed one throws. A backslash
            // before a letter, a digit, whitespace or the end returns false, so the backslash
            // itself stays in the text.
            char next = At(pos + 1);
            if (next == '(' || next == '[')
            {
                string terminator = next == '(' ? "\\)" : "\\]";
                int end = text.IndexOf(terminator, pos + 2, StringComparison.Ordinal);
                if (end < 0) throw new KScript.Runtime.KScriptException($"\\{next} starts some maths that isn't closed with {terminator}.", "Math");
                string source = text.Substring(pos + 2, end - pos - 2);
                Flush(items);
                items.Add(new MathInline(source.Trim(), MathParser.Parse(source)));
                pos = end + 2;
                return true;
            }
            // \* \_ \\ and any other punctuation or symbol escape to themselves.
            if (next == '\0' || (!char.IsPunctuation(next) && !char.IsSymbol(next))) return false;
            literal.Append(next);
            pos += 2;
            return true;
        }

        private bool Emphasis(List<Inline> items, char c)
        {
            // Doubled marks open strong text and need a doubled close; single marks open italics.
            // In 2 * 3 the asterisk stays literal because a space follows it.
            bool strong = At(pos + 1) == c;
            string closing = strong ? new string(c, 2) : c.ToString();
            // An underscore inside a word isn't emphasis, and a mark has to touch the word that follows.
            if (c == '_' && char.IsLetterOrDigit(At(pos - 1))) return false;
            if (char.IsWhiteSpace(At(pos + closing.Length)) || pos + closing.Length >= text.Length) return false;

            int start = pos;
            pos += closing.Length;
            // The text gathered so far belongs to the outer run, so it is set aside while the
            // inner run parses and put back before flushing. On failure, pos and literal are
            // restored, and ParseUntil keeps the mark as text.
            string before = literal.ToString();
            literal.Clear();
            var children = ParseUntil(closing);
            // No closing mark, or an empty pair: the characters are their own.
            if (children == null || children.Count == 0)
            {
                pos = start;
                literal.Clear();
                literal.Append(before);
                return false;
            }
            literal.Append(before);
            Flush(items);
            Inline element;
            if (strong)
            {
                var bold = new StrongInline();
                bold.Children.AddRange(Merge(children));
                element = bold;
            }
            else
            {
                var italic = new EmphasisInline();
                italic.Children.AddRange(Merge(children));
                element = italic;
            }
            items.Add(element);
            return true;
        }

        // A link's destination ends at its closing parenthesis, which may itself
        // hold one balanced pair: [1](https://en.wikipedia.org/wiki/Grace_Hopper_(admiral))
        private static int LinkEnd(string text, int from)
        {
            // Each '(' raises the depth, and the ')' found at depth zero ends the destination, so
            // nesting may go deeper than one pair. A newline before that point means there is no
            // link.
            int depth = 0;
            for (int i = from; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '\n') return -1;
                if (ch == '(') depth++;
                else if (ch == ')') { if (depth-- == 0) return i; }
            }
            return -1;
        }

        private bool Bracketed(List<Inline> items)
        {
            // Tried in order: citation, cross-reference, link. Anything else returns false, and
            // the '[' is kept as text while its contents parse normally.
            int close = Bracket(pos);
            if (close < 0) return false;
            string inside = text.Substring(pos + 1, close - pos - 1);
            string ref_ = inside.Trim();

            // A bracket followed by '(' is a link even if it starts with @. In [@hopper;
            // @lovelace] every part must start with @; otherwise the whole bracket stays text.
            if (ref_.StartsWith("@", StringComparison.Ordinal) && At(close + 1) != '(')
            {
                var cite = new CiteInline();
                foreach (string part in ref_.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string key = part.Trim();
                    if (!key.StartsWith("@", StringComparison.Ordinal) || key.Length < 2) return false;
                    cite.Keys.Add(key.Substring(1));
                }
                Flush(items);
                items.Add(cite);
                pos = close + 1;
                return true;
            }
            // A reference id after # may hold only letters, digits, -, _, : and .
            if (ref_.StartsWith("#", StringComparison.Ordinal) && ref_.Length > 1 && At(close + 1) != '(' && ref_.Skip(1).All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == ':' || ch == '.'))
            {
                Flush(items);
                items.Add(new RefInline(ref_.Substring(1)));
                pos = close + 1;
                return true;
            }
            // A link: [text](target).
            if (At(close + 1) == '(')
            {
                // A target that IsLinkTarget rejects leaves [text](target) as literal text.
                // Accepted link text is parsed by a fresh Parse call.
                int end = LinkEnd(text, close + 2);
                if (end < 0) return false;
                string target = text.Substring(close + 2, end - close - 2).Trim();
                if (!IsLinkTarget(target)) return false;
                Flush(items);
                var link = new LinkInline { Url = target };
                link.Children.AddRange(Merge(Parse(inside, dollarMaths: dollarMaths)));
                items.Add(link);
                pos = end + 1;
                return true;
            }
            return false;
        }
    }
}
