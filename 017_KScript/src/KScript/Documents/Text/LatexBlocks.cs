using System.Text.RegularExpressions;
using KScript.Documents.Maths;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Documents.Text;

/// <summary>
/// A dissertation in LaTeX: the part a document holds — a title and the text under it —
/// and the commands an assignment is written with, read into the document's blocks:
/// its headings, its lists and quotes, its verbatim text, its figures, its numbered maths
/// and the inline text, citations and references around them.
/// </summary>
public static class LatexBlocks
{
    /// <summary>The message for a command or an environment a document part does not read.</summary>
    public static string UnknownMessage(string what)
        => what + " isn't LaTeX a document part reads. Write that part with document elements, or leave it out.";

    private static KScriptException Unknown(string what) => Error(UnknownMessage(what));
    private static KScriptException Error(string message) => new((Wording)message, "Syntax", null);

    /// <summary>The document's parts, in order.</summary>
    public static List<Block> Parse(string text)
        => new Reader((text ?? "").Replace("\r\n", "\n")).Blocks(null, false);

    private const string Symbols = "\\(), ;\n%&#_${}[]";

    /// <summary>
    /// The commands and environments a document part does not read, found before any of it
    /// is read — every one of them rather than the first. Each comes with where it starts in
    /// the text and how many characters it runs.
    /// <para>Comments, maths and the bodies of verbatim, figure and maths environments are
    /// passed over.</para>
    /// </summary>
    public static IEnumerable<(int Start, int Length, string Message)> Problems(string text)
    {
        string source = text ?? "";
        // Each branch moves at forward by at least one character, so the scan always ends. A
        // construct left open runs to the end of the text, and nothing after it is checked.
        for (int at = 0; at < source.Length;)
        {
            char c = source[at];
            // A comment runs to its line's end, newline included.
            if (c == '%') at = Past("\n", at);
            else if (c == '$') at = source.AsSpan(at).StartsWith("$$") ? Past("$$", at + 2) : Past("$", at + 1);
            else if (c == '\\' && at + 1 < source.Length)
            {
                char next = source[at + 1];
                if (next == '(' || next == '[') at = Past(next == '(' ? "\\)" : "\\]", at + 2);
                else if (char.IsLetter(next))
                {
                    // The star is part of the name: "\section*" is looked up as "section*".
                    int end = at + 1; while (end < source.Length && char.IsLetter(source[end])) end++;
                    if (end < source.Length && source[end] == '*') end++;
                    string command = source[(at + 1)..end];
                    int after = end; while (after < source.Length && (source[after] == ' ' || source[after] == '\t')) after++;
                    // Only "\begin" followed by a brace counts as an environment. A bare "\begin"
                    // falls through to the command check, where "begin" is known, so it isn't
                    // reported.
                    int braces = command == "begin" && after < source.Length && source[after] == '{' ? source.IndexOf('}', after) : -1;
                    if (braces < 0)
                    {
                        // Commands holds unstarred names only, so a starred name passes only for a
                        // section. "\subsection*" is accepted and "\textbf*" is reported.
                        if (!Commands.Contains(command) && !(command.EndsWith('*') && Sections.ContainsKey(command.TrimEnd('*'))))
                            yield return (at, end - at, UnknownMessage("\\" + command));
                        at = end;
                        continue;
                    }
                    // The name is whatever lies between the brace and the first "}", trimmed, so
                    // "\begin{ quote }" reads as "quote".
                    string environment = source[(after + 1)..braces].Trim();
                    if (!Environments.Contains(environment))
                    {
                        yield return (at, braces + 1 - at, UnknownMessage("\\begin{" + environment + "}"));
                        at = braces + 1;
                        continue;
                    }
                    // What an environment holds is its own — a verbatim block reads its
                    // lines raw, a matrix is maths — so a parser is not asked about what's
                    // inside it.
                    at = environment == "verbatim" || environment == "figure" || MathEnvironments.Contains(environment)
                        ? Past("\\end{" + environment + "}", braces + 1) : braces + 1;
                    continue;
                }
                else if (!Symbols.Contains(next))
                {
                    // The message names the backslash and the one character after it, and the span
                    // is those two characters.
                    yield return (at, 2, UnknownMessage("\\" + source.Substring(at, 2)[1]));
                }
                // Both characters are passed, so the second backslash of "\\" is never read as the
                // start of a command.
                at += 2;
            }
            else at++;
        }

        // When the closing text is missing, this returns the text's length, which ends the scan.
        int Past(string close, int from)
        {
            int closed = source.IndexOf(close, from, StringComparison.Ordinal);
            return closed >= 0 ? closed + close.Length : source.Length;
        }
    }

    /// <summary>
    /// Lower numbers are shallower. A heading closes every open section of its own level or deeper.
    /// </summary>
    private static readonly Dictionary<string, int> Sections = new(StringComparer.Ordinal)
    { ["section"] = 1, ["subsection"] = 2, ["subsubsection"] = 3 };

    /// <summary>
    /// The height in layout units for each skip command: 3, 6 and 12.
    /// </summary>
    private static readonly Dictionary<string, double> Skips = new(StringComparer.Ordinal)
    { ["smallskip"] = 3, ["medskip"] = 6, ["bigskip"] = 12 };

    private static readonly Dictionary<string, string> Words = new(StringComparer.Ordinal)
    { ["LaTeX"] = "LaTeX", ["TeX"] = "TeX", ["ldots"] = "…", ["dots"] = "…",
      ["textbackslash"] = @"\", ["quad"] = " ", ["qquad"] = " ", ["noindent"] = "", ["centering"] = "" };

    /// <summary>A blank line — and anything on it: LaTeX reads whitespace, not nothing.</summary>
    private static readonly Regex BlankLine = new(@"\G\n[ \t]*\n");

    /// <summary>The environments maths is written in — and the bodies <see cref="Problems"/> does not read.</summary>
    private static readonly string[] MathEnvironments = ["equation", "equation*", "displaymath", "align", "align*"];

    /// <summary>The commands a document part is written with — and nothing else.</summary>
    public static IReadOnlySet<string> Commands { get; } = new HashSet<string>(Sections.Keys
        .Concat(Skips.Keys).Concat(Words.Keys)
        .Concat(["label", "begin", "end", "item", "par",
                 "newpage", "clearpage", "pagebreak", "tableofcontents", "hrule",
                 "documentclass", "usepackage",
                 "textbf", "textit", "emph", "texttt", "underline", "textrm", "textsf", "mbox",
                 "href", "url", "cite", "citep", "citet", "ref", "eqref", "autoref", "footnote"]), StringComparer.Ordinal);

    /// <summary>The environments a document part is written with.</summary>
    public static IReadOnlySet<string> Environments { get; } = new HashSet<string>(
        new[] { "document", "itemize", "enumerate", "quote", "quotation", "center", "verbatim", "figure" }
            .Concat(MathEnvironments), StringComparer.Ordinal);

    // --------------------------------------------------------------------- reading blocks

    /// <summary>Reads the blocks of one environment until its end — or the document's, when there is none.</summary>
    private sealed class Reader(string text)
    {
        private readonly string text = text;
        private int pos;

        /// <summary>
        /// The label the paragraph being read gave itself with <c>\label</c> — its id once
        /// the paragraph is done.
        /// </summary>
        private string? label;

        private bool End => pos >= text.Length;

        /// <summary>
        /// This is false when fewer than s.Length characters remain, because the ordinal comparison
        /// then sees a shorter string.
        /// </summary>
        private bool Starts(string s) => string.CompareOrdinal(text, pos, s, 0, s.Length) == 0;

        /// <summary>A command name at <see cref="pos"/>, with where it ends.</summary>
        private string? Command(out int after)
        {
            after = pos;
            if (End || text[pos] != '\\') return null;
            int end = pos + 1;
            while (end < text.Length && char.IsLetter(text[end])) end++;
            // A backslash followed by no letter gives no name, and pos is left on the backslash
            // for the symbol handling.
            if (end == pos + 1) return null;
            if (end < text.Length && text[end] == '*') end++;
            after = end;
            return text[(pos + 1)..end];
        }

        private void SkipSpace(bool lines = true)
        {
            while (!End && (text[pos] == ' ' || text[pos] == '\t' || (lines && text[pos] == '\n'))) pos++;
        }

        /// <summary>The argument of a command — what its braces hold, crossing nothing it shouldn't.</summary>
        private string Group(string command)
        {
            SkipSpace(false);
            if (End || text[pos] != '{') throw LatexBlocks.Error($"\\{command} needs its text in braces: \\{command}{{...}}.");
            // depth starts at zero; the opening brace at pos raises it to one, so the matching "}"
            // brings it back to zero.
            int depth = 0, start = pos + 1;
            while (pos < text.Length)
            {
                // Together with the pos++ below, this steps over two characters, so "\}" and "\{"
                // never change the depth.
                if (text[pos] == '\\') { pos++; } // the next character is a command's, never a closing brace
                else if (text[pos] == '{') depth++;
                else if (text[pos] == '}' && --depth == 0) return text[start..pos++];
                pos++;
            }
            throw LatexBlocks.Error(@"\" + command + "{ is never closed with }.");
        }

        /// <summary>An optional argument — what <c>\\[8pt]</c> and <c>\includegraphics[width=…]</c> hold.</summary>
        private string? Option()
        {
            if (End || text[pos] != '[') return null;
            // The first "]" closes the option, with no nesting. Without one, pos stays put and
            // null means there was no option.
            int close = text.IndexOf(']', pos);
            if (close < 0) return null;
            string option = text[(pos + 1)..close];
            pos = close + 1;
            return option;
        }

        // ----------------------------------------------------------------------- inlines

        /// <summary>An argument that reads inline text — what a caption or a heading holds.</summary>
        private static List<Inline> Inlines(string source)
        {
            var reader = new Reader(source);
            var line = new List<Inline>();
            while (!reader.End) reader.Inline(line);
            return line;
        }

        private static void Add(List<Inline> into, string s)
        {
            if (s.Length == 0) return;
            // Neighbouring text is merged into one run, so Flush has only one tail to trim.
            if (into.Count > 0 && into[^1] is TextInline text) text.Text += s;
            else into.Add(new TextInline(s));
        }

        /// <summary>
        /// The blocks up to <paramref name="environment"/>'s <c>\end</c> — or, with no
        /// environment, until the text does.
        /// </summary>
        public List<Block> Blocks(string? environment, bool inList)
        {
            var blocks = new List<Block>();
            // Level 0 is the environment's own list and is never popped. Target is the innermost
            // open section.
            var stack = new List<(int Level, List<Block> Blocks)> { (0, blocks) };
            var paragraph = new List<Inline>();

            List<Block> Target() => stack[^1].Blocks;

            void Flush()
            {
                // A line's end reads as a space; at the paragraph's end there's none to set.
                if (paragraph.Count > 0 && paragraph[^1] is TextInline tail) tail.Text = tail.Text.TrimEnd();
                // A paragraph whose text trimmed away to nothing is dropped, but the label is
                // cleared either way.
                bool any = paragraph.Any(s => s is not TextInline t || t.Text.Length > 0);
                if (any)
                {
                    Target().Add(new Paragraph { Inlines = paragraph, Id = label });
                }
                paragraph = [];
                label = null;
            }

            while (true)
            {
                // Leading spaces and newlines are eaten only before a paragraph starts, so blank
                // lines between blocks never make empty paragraphs.
                if (paragraph.Count == 0) SkipSpace();
                if (End)
                {
                    if (environment != null) throw LatexBlocks.Error($"\\begin{{{environment}}} has no \\end{{{environment}}}.");
                    Flush();
                    return blocks;
                }

                // The pattern is anchored at pos by \G, so only a blank line starting right here
                // ends the paragraph.
                if (text[pos] == '\n' && BlankLine.Match(text, pos).Success)
                {
                    Flush();
                    continue;
                }

                // Display maths is its own block — it gets its own math layout, not text's.
                if (Starts(@"\[") || Starts("$$"))
                {
                    // Both closings are two characters long, which the pos = end + 2 below relies
                    // on.
                    string closing = Starts("$$") ? "$$" : @"\]";
                    int end = text.IndexOf(closing, pos + 2, StringComparison.Ordinal);
                    if (end < 0) throw LatexBlocks.Error($"The maths opened with {text.Substring(pos, 2)} is never closed with {closing}.");
                    Flush();
                    Target().Add(Maths(text[(pos + 2)..end], numbered: false));
                    pos = end + 2;
                    continue;
                }

                string? command = Command(out int after);
                string? bare = command?.TrimEnd('*');

                // Neither "\end" nor a list's next "\item" is consumed: Close or the list loop
                // reads them. Open sections end with the environment.
                if (command == "end" && environment == null) throw LatexBlocks.Error(@"An \end has no \begin before it.");
                if (command == "end" || (command == "item" && inList)) { Flush(); return blocks; }

                if (bare != null && Sections.TryGetValue(bare, out int level))
                {
                    Flush();
                    pos = after;
                    // A section runs until one of its own level or shallower — whatever
                    // levels were nested inside it.
                    while (stack.Count > 1 && stack[^1].Level >= level) stack.RemoveAt(stack.Count - 1);
                    var heading = new Section { Title = Inlines(Group(command!)), Numbered = command == bare };
                    SkipSpace();
                    int beyond;
                    // A label belongs to the heading only when it is the next command after it,
                    // with whitespace allowed in between.
                    if (Command(out beyond) == "label") { pos = beyond; heading.Id = Group("label").Trim(); }
                    Target().Add(heading);
                    stack.Add((level, heading.Blocks));
                    continue;
                }

                switch (command)
                {
                    case "begin":
                        Flush();
                        pos = after;
                        Environment(Group("begin").Trim(), Target());
                        continue;
                    case "par":
                        Flush();
                        pos = after;
                        continue;
                    case "newpage":
                    case "clearpage":
                    case "pagebreak":
                        Flush();
                        pos = after;
                        Target().Add(new PageBreak());
                        continue;
                    case "tableofcontents":
                        Flush();
                        pos = after;
                        Target().Add(new Contents());
                        continue;
                    case "hrule":
                        Flush();
                        pos = after;
                        Target().Add(new Rule());
                        continue;
                    case "documentclass":
                    case "usepackage":
                        // The class and the packages are LaTeX's own; they're read past.
                        pos = after;
                        Option();
                        Group(command);
                        continue;
                    case "item":
                        throw LatexBlocks.Error(@"\item only works inside \begin{itemize} or \begin{enumerate}.");
                }

                if (command != null && Skips.TryGetValue(command, out double skip))
                {
                    Flush();
                    pos = after;
                    Target().Add(new Spacer { Height = skip });
                    continue;
                }

                // Anything else is inline text. Inline always advances pos or throws, which keeps
                // this loop from stalling.
                Inline(paragraph);
            }
        }

        // ----------------------------------------------------------------- environments

        private void Environment(string environment, List<Block> target)
        {
            switch (environment)
            {
                case "document":
                    // The document's blocks go straight into the target; there is no wrapper
                    // block.
                    target.AddRange(Blocks(environment, false));
                    Close(environment);
                    return;

                case "itemize" or "enumerate":
                {
                    var listing = new ListBlock { Style = environment == "enumerate" ? ListStyle.Number : ListStyle.Bullet };
                    SkipSpace();
                    // Only "\item" may follow "\begin{itemize}". Anything else ends the loop and
                    // Close then reports a missing "\end".
                    while (Command(out int item) == "item")
                    {
                        pos = item;
                        var entry = new ListItem();
                        // Each item's blocks stop at the next "\item" or at "\end", which stay
                        // unread for this loop and for Close.
                        entry.Blocks.AddRange(Blocks(environment, true));
                        listing.Items.Add(entry);
                    }
                    target.Add(listing);
                    Close(environment);
                    return;
                }

                case "quotation" or "quote":
                {
                    var quote = new Quote();
                    quote.Blocks.AddRange(Blocks(environment, false));
                    target.Add(quote);
                    Close(environment);
                    return;
                }

                case "center":
                    foreach (var block in Blocks(environment, false))
                    {
                        // Only paragraphs are centred; every other block passes through unchanged.
                        if (block is Paragraph paragraph) paragraph.Align = PaperAlign.Center;
                        target.Add(block);
                    }
                    Close(environment);
                    return;

                case "verbatim":
                    // Raw consumes the "\end" itself, so Close isn't called here or for figures
                    // and maths.
                    target.Add(new CodeBlock { Text = Raw(environment).Trim('\n') });
                    return;

                case "figure":
                    target.Add(Figure(Raw(environment)));
                    return;

                default:
                {
                    if (Array.IndexOf(MathEnvironments, environment) < 0) throw LatexBlocks.Unknown($"\\begin{{{environment}}}");
                    string body = Raw(environment);
                    // Only the first label is taken out of the maths and used as the display's id.
                    var tagged = Regex.Match(body, @"\\label\{([^}]*)\}");
                    if (tagged.Success) body = body.Remove(tagged.Index, tagged.Length);
                    // align's columns — and the gap between them — are what aligned
                    // lays out, so a system of equations is one.
                    if (environment.StartsWith("align", StringComparison.Ordinal))
                        body = @"\begin{aligned}" + body + @"\end{aligned}";
                    // Starred environments and displaymath are unnumbered; equation and align are
                    // numbered.
                    var display = Maths(body, numbered: !environment.EndsWith("*", StringComparison.Ordinal) && environment != "displaymath");
                    display.Id = tagged.Success ? tagged.Groups[1].Value.Trim() : null;
                    target.Add(display);
                    return;
                }
            }
        }

        /// <summary>The <c>\end</c> an environment's blocks stopped at — which has to be its own.</summary>
        private void Close(string environment)
        {
            SkipSpace();
            if (Command(out int after) != "end") throw LatexBlocks.Error($"\\begin{{{environment}}} has no \\end{{{environment}}}.");
            pos = after;
            string ended = Group("end").Trim();
            if (ended != environment) throw LatexBlocks.Error($"\\begin{{{environment}}} is closed by \\end{{{ended}}}.");
        }

        /// <summary>The raw text of an environment — for verbatim, where commands don't count.</summary>
        private string Raw(string environment)
        {
            string closing = @"\end{" + environment + "}";
            int end = text.IndexOf(closing, pos, StringComparison.Ordinal);
            if (end < 0) throw LatexBlocks.Error($"\\begin{{{environment}}} has no {closing}.");
            string result = text[pos..end];
            pos = end + closing.Length;
            return result;
        }

        private static MathBlock Maths(string latex, bool numbered)
            => new() { Latex = latex.Trim(), Node = MathParser.Parse(latex), Numbered = numbered };

        private static Figure Figure(string body)
        {
            var image = Regex.Match(body, @"\\includegraphics\s*(?:\[([^\]]*)\])?\s*\{([^}]*)\}");
            if (!image.Success) throw LatexBlocks.Error(@"A figure needs its image: \includegraphics{file.png}.");
            var figure = new Figure { Source = image.Groups[2].Value.Trim() };
            // The width counts only as a fraction of \textwidth or \linewidth; any other width is
            // ignored.
            var width = Regex.Match(image.Groups[1].Value, @"width\s*=\s*([\d.]*)\s*\\(?:text|line)width");
            if (width.Success) // width=0.6\textwidth; width=\textwidth is all of it
                figure.Width = width.Groups[1].Length == 0 ? 1 : double.Parse(width.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Only the first caption is read. The reader spans the whole body so the caption's
            // braces can nest.
            int caption = body.IndexOf(@"\caption", StringComparison.Ordinal);
            if (caption >= 0)
            {
                var reader = new Reader(body) { pos = caption + @"\caption".Length };
                figure.Caption = Inlines(reader.Group("caption"));
            }
            var label = Regex.Match(body, @"\\label\{([^}]*)\}");
            if (label.Success) figure.Id = label.Groups[1].Value.Trim();
            return figure;
        }

        // ------------------------------------------------------------- inline reading

        private void Inline(List<Inline> into)
        {
            char c = text[pos];

            // The comment's newline goes with it, so a comment adds no space.
            if (c == '%') { int end = text.IndexOf('\n', pos); pos = end < 0 ? text.Length : end + 1; return; }
            if (c == '~') { pos++; Add(into, "\u00A0"); return; } // ties
            if (c == '\n') { pos++; SkipSpace(false); if (into.Count > 0) Add(into, " "); return; } // at a line's end a space joins it — what TeX does with the break itself
            // Bare braces only group: their contents join the line with no formatting of their
            // own.
            if (c == '{') { into.AddRange(Inlines(Group("text"))); return; }
            if (c == '}') throw LatexBlocks.Error(@"A } has no { before it.");
            if (c == '$')
            {
                int end = text.IndexOf('$', pos + 1);
                if (end < 0) throw LatexBlocks.Error("The maths opened with $ is never closed with $.");
                into.Add(InlineMaths(text[(pos + 1)..end]));
                pos = end + 1;
                return;
            }
            if (c == '`' && Starts("``")) { pos += 2; Add(into, "“"); return; }
            if (c == '\'' && Starts("''")) { pos += 2; Add(into, "”"); return; }
            // "---" is tested before "--"; the other order would read it as an en dash followed by
            // "-".
            if (c == '-' && Starts("---")) { pos += 3; Add(into, "—"); return; }
            if (c == '-' && Starts("--")) { pos += 2; Add(into, "–"); return; }

            if (c == '\\')
            {
                Backslash(into);
                return;
            }

            pos++;
            Add(into, c.ToString());
        }

        private static MathInline InlineMaths(string latex) => new(latex.Trim(), MathParser.Parse(latex));

        private void Backslash(List<Inline> into)
        {
            string? command = Command(out int after);
            if (command == null)
            {
                // A command without a name is a symbol: \\ breaks the line, and the space
                // its option asks for (\\[0.5cm]) is passed over.
                char symbol = pos + 1 < text.Length ? text[pos + 1] : ' ';
                pos = Math.Min(text.Length, pos + 2);
                switch (symbol)
                {
                    case '\\':
                        // The option of "\\[0.5cm]" is read and dropped.
                        Option();
                        into.Add(new LineBreakInline());
                        return;
                    case '(':
                        int end = text.IndexOf(@"\)", pos, StringComparison.Ordinal);
                        if (end < 0) throw LatexBlocks.Error(@"The maths opened with \( is never closed with \).");
                        into.Add(InlineMaths(text[pos..end]));
                        pos = end + 2;
                        return;
                    case '\n' or ' ' or ',' or ';':
                        Add(into, " ");
                        return;
                    case '#' or '$' or '%' or '&' or '_' or '{' or '}':
                        Add(into, symbol.ToString());
                        return;
                    default:
                        throw LatexBlocks.Unknown(@"\" + symbol);
                }
            }
            pos = after;

            switch (command)
            {
                case "textbf":
                {
                    var strong = new StrongInline();
                    strong.Children.AddRange(Inlines(Group(command)));
                    into.Add(strong);
                    return;
                }
                case "textit" or "emph":
                {
                    var emphasis = new EmphasisInline();
                    emphasis.Children.AddRange(Inlines(Group(command)));
                    into.Add(emphasis);
                    return;
                }
                // The argument is read as inline text and then flattened to plain text, so
                // formatting inside it is lost.
                case "texttt": into.Add(new CodeInline(InlineParser.Plain(Inlines(Group(command))))); return;
                case "textrm" or "textsf" or "mbox" or "underline":
                    into.AddRange(Inlines(Group(command)));
                    return;
                case "href":
                {
                    // The first argument is the address and the second is the text shown.
                    var link = new LinkInline { Url = Group(command).Trim() };
                    link.Children.AddRange(Inlines(Group(command)));
                    into.Add(link);
                    return;
                }
                case "url":
                {
                    string url = Group(command).Trim();
                    var link = new LinkInline { Url = url };
                    link.Children.Add(new TextInline(url));
                    into.Add(link);
                    return;
                }
                case "cite" or "citep" or "citet":
                {
                    var cite = new CiteInline();
                    // Empty keys are dropped: "\cite{a, ,b}" gives the keys a and b.
                    cite.Keys.AddRange(Group(command).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    into.Add(cite);
                    return;
                }
                case "ref" or "eqref" or "autoref":
                    into.Add(new RefInline(Group(command).Trim()));
                    return;
                case "footnote":
                {
                    var footnote = new FootnoteInline();
                    footnote.Children.AddRange(Inlines(Group(command)));
                    into.Add(footnote);
                    return;
                }
                case "label":
                    // Outside a display — a display takes its own in the display branch.
                    label = Group(command).Trim();
                    return;
            }

            if (Words.TryGetValue(command, out string? word))
            {
                // {} protects a space LaTeX would otherwise drop — \LaTeX{} is text, and
                // ends at the braces, so what follows them starts where it stands.
                if (Starts("{}")) pos += 2; else SkipSpace(false);
                Add(into, word);
                return;
            }

            throw LatexBlocks.Unknown(@"\" + command);
        }
    }
}
