using System.Text.RegularExpressions;

namespace KScript.Syntax.Markup;

/// <summary>
/// A documentation comment with @word tags.
/// The tags of the comment format are:
/// @param, @throws, @returns, @example and @deprecated.
/// Below them the language adds:
/// @see for what it links to,
/// @public for keeping a function of a library that is used from other projects
/// out of the dead code report,
/// @llm for the one-line description a coding agent reads,
/// @prefer, @avoid and @pitfall for telling an agent how to use a symbol,
/// @agent hide for leaving a symbol out of the agent docs
/// </summary>
public sealed class DocComment
{
    /// <summary>
    /// The part of the comment before the first tag: what the symbol is
    /// </summary>
    public string Summary { get; private set; } = string.Empty;

    /// <summary>
    /// Documented parameters ("$input" and "input" are the same name)
    /// </summary>
    public IReadOnlyList<(string Name, string Text)> Params => paramList;

    /// <summary>
    /// Documented failures: an error type such as KError.Numeric, then what makes it escape
    /// </summary>
    public IReadOnlyList<(string Type, string Text)> Throws => throwsList;

    /// <summary>
    /// What a function call returns
    /// </summary>
    public string? Returns { get; private set; }

    /// <summary>
    /// Deprecation note: what to use instead
    /// </summary>
    public string? Deprecated { get; private set; }

    /// <summary>
    /// @public: the function is used from outside the project, so it is never "unused" (KS6002)
    /// </summary>
    public bool IsPublic { get; private set; }

    /// <summary>
    /// Example source code
    /// </summary>
    public IReadOnlyList<string> Examples => examples;

    /// <summary>
    /// See also: other symbol names or links
    /// </summary>
    public IReadOnlyList<string> SeeAlso => see;

    /// <summary>
    /// @llm: the one line the agent reads about a symbol (kscript agents)
    /// </summary>
    public string? Llm { get; private set; }

    /// <summary>
    /// @prefer: the way of writing something that agents should choose (kscript agents)
    /// </summary>
    public IReadOnlyList<string> Prefer => prefer;

    /// <summary>
    /// @avoid: a way of using the symbol that agents should not choose (kscript agents)
    /// </summary>
    public IReadOnlyList<string> Avoid => avoid;

    /// <summary>
    /// @pitfall: a mistake that is easy to make with the symbol (kscript agents)
    /// </summary>
    public IReadOnlyList<string> Pitfalls => pitfalls;

    /// <summary>
    /// @agent: the symbol is left out of the agent docs
    /// </summary>
    public bool AgentHidden { get; private set; }

    private readonly List<(string Type, string Text)> throwsList = [];
    private readonly List<(string Name, string Text)> paramList = [];
    private readonly List<string> examples = [];
    private readonly List<string> see = [];
    private readonly List<string> prefer = [];
    private readonly List<string> avoid = [];
    private readonly List<string> pitfalls = [];

    private DocComment()
    {
    }

    /// <summary>
    /// True when the comment has nothing to show
    /// </summary>
    public bool IsEmpty =>
        Summary.Length == 0
        && paramList.Count == 0
        && throwsList.Count == 0
        && Returns is null
        && Deprecated is null
        && !IsPublic
        && examples.Count == 0
        && see.Count == 0
        && Llm is null
        && prefer.Count == 0
        && avoid.Count == 0
        && pitfalls.Count == 0
        && !AgentHidden;

    /// <summary>
    /// Text of a documented parameter, or null
    /// </summary>
    public string? ParamText(string name) =>
        paramList.FirstOrDefault(p => p.Name == name).Text;

    /// <summary>
    /// Finds a tag by its name; null if the tag is unknown
    /// </summary>
    public static DocTag? FindTag(string name) =>
        KnownTags.FirstOrDefault(t => t.Name == name);

    /// <summary>
    /// True for the tags that name a documented parameter: @param, @arg and @argument
    /// </summary>
    public static bool IsParamTag(string name)
    {
        DocTag? tag = FindTag(name);
        return tag is not null && (tag.Name == "param" || tag.AliasOf == "param");
    }

    /// <summary>
    /// Parses the text of a documentation comment.
    /// Null when the text is blank or yields nothing
    /// </summary>
    public static DocComment? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        DocComment doc = new();
        System.Text.StringBuilder summary = new();
        System.Text.StringBuilder current = summary;
        Action<string>? finish = null;
        // false until the first tag: summary lines keep their indent, text lines after a tag are trimmed
        bool tagged = false;
        // true while the most recent tag was @example, whose lines keep their indent
        bool example = false;

        foreach (string raw in Dedent(text.Replace("\r\n", "\n").Split('\n')))
        {
            string trimmed = raw.TrimEnd().TrimStart();
            // A tag is "@" plus a known name, matched case-sensitively, then whitespace or the end
            // of the line. "@Param x" and "@params" stay text of the current block.
            string? tag = trimmed.StartsWith("@", StringComparison.Ordinal)
                ? Tags.FirstOrDefault(n => trimmed.Length > n.Length + 1
                    ? trimmed[1..].StartsWith(n, StringComparison.Ordinal)
                        && char.IsWhiteSpace(trimmed[n.Length + 1])
                    : trimmed[1..] == n)
                : null;
            if (tag is null)
            {
                // a text line: blank lines before any text of the block are skipped
                if (current.Length > 0 || raw.TrimEnd().Length > 0)
                {
                    // Summary lines and @example lines keep their indent. Lines after any other
                    // tag are trimmed.
                    current.Append(tagged && !example ? raw.Trim() : raw.TrimEnd()).Append('\n');
                }
                continue;
            }

            // Text gathered since the previous tag belongs to that tag, so its handler runs before
            // the new block starts.
            finish?.Invoke(current.ToString());
            // Cleared so that text after @public or @agent, which set no handler, goes into a
            // builder that the next tag throws away.
            finish = null;
            tagged = true;
            example = tag == "example";
            string rest = trimmed.Length > tag.Length + 1 ? trimmed[(tag.Length + 1)..].Trim() : string.Empty;
            current = new();
            string name = FindTag(tag)!.AliasOf ?? tag;
            switch (name)
            {
                case "throws":
                case "param":
                    // The first space or tab ends the name. "@param $input the text" gives "input"
                    // and "the text"; without a space the whole rest is the name and the text is
                    // empty.
                    int space = rest.IndexOfAny([' ', '\t']);
                    string key = (space < 0 ? rest : rest[..space]).TrimStart('$');
                    current.Append(space < 0 ? string.Empty : rest[(space + 1)..].Trim()).Append('\n');
                    // an @throws without a type is dropped
                    var entries = tag == "throws" ? doc.throwsList : doc.paramList;
                    // Only @throws needs a type. A @param without a name is still kept, with an
                    // empty name.
                    finish = t => { if (tag != "throws" || key.Length > 0) entries.Add((key, Clean(t))); };
                    break;

                case "returns":
                    current.Append(rest).Append('\n');
                    // finish was cleared above, so this always assigns. A repeated @returns, like
                    // @deprecated and @llm, keeps the last one.
                    finish ??= t => doc.Returns = Clean(t);
                    break;

                case "deprecated":
                    current.Append(rest).Append('\n');
                    finish ??= t => doc.Deprecated = Clean(t);
                    break;

                case "public":
                    doc.IsPublic = true;
                    break;

                case "see":
                    current.Append(rest).Append('\n');
                    finish ??= t => doc.see.Add(Clean(t));
                    break;

                case "llm":
                    current.Append(rest).Append('\n');
                    finish ??= t => doc.Llm = OneLine(t);
                    break;

                case "prefer":
                case "avoid":
                case "pitfall":
                    List<string> into = tag == "prefer" ? doc.prefer : tag == "avoid" ? doc.avoid : doc.pitfalls;
                    current.Append(rest).Append('\n');
                    finish = t => into.Add(OneLine(t));
                    break;

                case "agent":
                    // the only meaning today; another word is left out
                    doc.AgentHidden |= string.Equals(rest, "hide", StringComparison.OrdinalIgnoreCase);
                    break;

                case "example":
                    if (rest.Length > 0)
                    {
                        current.Append(rest).Append('\n');
                    }
                    // Example lines keep their indent until here, where the shared indent goes. "
                    // a = 1" and "      b" become "a = 1" and "  b", and blank lines at both ends
                    // are dropped.
                    finish = t => doc.examples.Add(string.Join("\n", Dedent(t.TrimEnd().Split('\n'))).Trim('\n'));
                    break;
            }
        }

        finish?.Invoke(current.ToString());
        doc.Summary = Clean(summary.ToString());
        // A comment can be non-empty with no summary. "@deprecated" alone gives an empty
        // Deprecated note, which is not null.
        return doc.IsEmpty ? null : doc;
    }

    /// <summary>
    /// Trims the text of a block
    /// </summary>
    private static string Clean(string text) => text.Trim();

    /// <summary>
    /// Text that a tag put on several lines, joined into one line
    /// </summary>
    private static string OneLine(string text) =>
        string.Join(" ", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Removes the shared left indent of the lines
    /// </summary>
    private static IEnumerable<string> Dedent(IList<string> lines)
    {
        // Only lines with text set the indent; with none, it is 0. Tabs and spaces count one each,
        // so "  a" and "    b" lose 2 and become "a" and "  b".
        int indent = lines.Where(l => l.Trim().Length > 0).Select(l => l.Length - l.TrimStart().Length).DefaultIfEmpty(0).Min();
        // A line shorter than the indent can only be whitespace here, and it becomes empty.
        return lines.Select(l => l.Length >= indent ? l[indent..] : l.TrimStart());
    }

    /// <summary>
    /// @name and Type.method mentions inside free text
    /// </summary>
    private static readonly Regex Mention = new(@"(?<![\w@.$-])@([A-Za-z_]\w*)(?:\.([A-Za-z_]\w*))?",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The same mention at the start of an @see entry, where the at-sign is optional
    /// </summary>
    private static readonly Regex BareName = new(@"^([A-Za-z_]\w*)(?:\.([A-Za-z_]\w*))?(?![\w.:/(-])",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Mentions inside a comment, with the text where each one is written
    /// </summary>
    /// <param name="line">source line, or for code a line with the prefix cut off</param>
    /// The tags below know that they name a symbol after them, so with @see and @throws the
    /// at-sign can be left out too (the word of the first tag belongs to BareName)
    public static IEnumerable<DocMention> Mentions(string line)
    {
        int content = 0;
        while (content < line.Length && char.IsWhiteSpace(line[content]))
        {
            content++;
        }

        int skip = content;
        if (content < line.Length && line[content] == '@')
        {
            string? tag = Tags.FirstOrDefault(t => string.CompareOrdinal(line, content + 1, t, 0, t.Length) == 0
                && (content + 1 + t.Length == line.Length || char.IsWhiteSpace(line[content + 1 + t.Length])));
            if (tag is not null)
            {
                skip = content + 1 + tag.Length;
                string name = FindTag(tag)!.AliasOf ?? tag;
                int value = skip;
                while (value < line.Length && char.IsWhiteSpace(line[value]))
                {
                    value++;
                }

                if (name == "see" || name == "throws")
                {
                    // The name after @see or @throws may lack the at-sign. An entry written as
                    // "@Name" fails BareName and is found by Mention below instead.
                    Match bare = BareName.Match(line[value..]);
                    if (bare.Success)
                    {
                        yield return Found(bare, value, bare: true);
                    }
                }
            }
        }

        foreach (Match m in Mention.Matches(line))
        {
            // Matches before skip are the tag word itself, so "@see" is never reported as a
            // mention of a symbol named see.
            if (m.Index >= skip)
            {
                yield return Found(m, 0, bare: false);
            }
        }
    }

    /// <summary>
    /// Start points at the name after the at-sign, not at the at-sign.
    /// </summary>
    private static DocMention Found(Match m, int offset, bool bare) =>
        new(offset + m.Groups[1].Index, m.Groups[1].Value,
            m.Groups[2].Success ? m.Groups[2].Value : null,
            m.Groups[2].Success ? offset + m.Groups[2].Index : -1,
            bare);

    /// <summary>
    /// Mentions in the /// lines of source code, or in the &lt;!--- comments of a markdown text,
    /// at their offsets in the source
    /// </summary>
    public static IEnumerable<DocMention> MentionsIn(string source, bool code)
    {
        if (code)
        {
            for (int lineStart = 0; lineStart < source.Length;)
            {
                int newline = source.IndexOf('\n', lineStart);
                int lineEnd = newline < 0 ? source.Length : newline;
                int indent = lineStart;
                while (indent < lineEnd && (source[indent] == ' ' || source[indent] == '\t'))
                {
                    indent++;
                }

                if (string.CompareOrdinal(source, indent, "///", 0, 3) == 0 && indent + 3 <= lineEnd)
                {
                    int from = indent + 3;
                    // The '\r' is cut from the end of the line, so offsets inside it stay the
                    // same. Shift turns them into offsets in the whole source.
                    foreach (DocMention found in Mentions(source[from..lineEnd].TrimEnd('\r')))
                    {
                        yield return found.Shift(from);
                    }
                }

                lineStart = lineEnd + 1;
            }

            yield break;
        }

        int opening = source.IndexOf("<!---", StringComparison.Ordinal);
        while (opening >= 0)
        {
            // Only a comment opened by exactly three dashes counts; "<!----" is passed over.
            if (opening + 5 >= source.Length || source[opening + 5] != '-')
            {
                // An unclosed comment runs to the end of the source, and the scan stops after it.
                int closing = source.IndexOf("-->", opening + 5, StringComparison.Ordinal);
                int end = closing < 0 ? source.Length : closing;
                // Starts right after "<!---", so text on the opening line is read too.
                int lineStart = opening + 5;
                while (lineStart < end)
                {
                    // The count keeps the search inside the comment, so the last line ends at
                    // "-->".
                    int newline = source.IndexOf('\n', lineStart, end - lineStart);
                    int lineEnd = newline < 0 ? end : newline;
                    foreach (DocMention found in Mentions(source[lineStart..lineEnd].TrimEnd('\r')))
                    {
                        yield return found.Shift(lineStart);
                    }

                    lineStart = lineEnd + 1;
                }

                if (closing < 0)
                {
                    yield break;
                }
            }

            opening = source.IndexOf("<!---", opening + 5, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Turns every @name mention into a clickable markdown link
    /// </summary>
    /// <param name="bareFirst">also the first word of the text: @see and @throws entries name a symbol without the at-sign</param>
    private static string Linked(string text, DocLinker? link, bool bareFirst = false)
    {
        if (link is null || string.IsNullOrEmpty(text))
        {
            return text;
        }

        // links stay out of inline code spans, which may be example output or code
        string[] spans = text.Split('`');
        // Even pieces lie outside backtick spans. "use `@x` or @y" splits into "use ", "@x" and "
        // or @y", and only the first and last are linked.
        for (int i = 0; i < spans.Length; i += 2)
        {
            spans[i] = Mention.Replace(spans[i], m =>
            {
                string? uri = link(m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null);
                return uri is null ? m.Value : $"[{m.Value}]({uri})";
            });
        }

        string linked = string.Join("`", spans);
        if (bareFirst)
        {
            // Runs after the @ links. A text that now starts with "[" no longer matches, so an
            // entry written as "@Name" is not linked twice.
            Match bare = BareName.Match(linked);
            string? uri = bare.Success
                ? link(bare.Groups[1].Value, bare.Groups[2].Success ? bare.Groups[2].Value : null)
                : null;
            if (uri is not null)
            {
                linked = $"[{bare.Value}]({uri}){linked[bare.Length..]}";
            }
        }

        return linked;
    }

    /// <summary>
    /// The @throws section: documented failures first, then the ones inferred from the code
    /// </summary>
    public static string ThrowsMarkdown(
        IEnumerable<(string Type, string Text)>? documented,
        IEnumerable<string>? inferred,
        DocLinker? link = null)
    {
        // Keys compare ignoring case, so an inferred kerror.numeric is not listed again beside a
        // documented KError.Numeric. A documented type given twice keeps its last text.
        Dictionary<string, string> entries = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string type, string text) in documented ?? [])
        {
            entries[type] = text;
        }

        foreach (string type in inferred ?? [])
        {
            // Inferred types come without text and never replace documented text.
            entries.TryAdd(type, string.Empty);
        }

        return entries.Count == 0
            ? string.Empty
            : "**May throw**\n\n" + string.Join("\n", entries.Select(item =>
            {
                string? uri = link?.Invoke(item.Key, null);
                string type = uri is null ? $"`{item.Key}`" : $"[`{item.Key}`]({uri})";
                return $"- {type}"
                    + (string.IsNullOrEmpty(item.Value) ? "" : $" — {Linked(item.Value, link)}");
            }));
    }

    /// <summary>
    /// The comment as markdown, with the deprecation note in front
    /// </summary>
    public string ToMarkdown(
        bool includeParams = true,
        IEnumerable<string>? inferredThrows = null,
        DocLinker? link = null)
    {
        System.Text.StringBuilder sb = new();
        void Add(string? s)
        {
            if (sb.Length > 0)
            {
                sb.Append("\n\n");
            }

            sb.Append(s);
        }

        if (Deprecated is not null)
        {
            // An empty note from a bare @deprecated still shows the marker.
            Add("**Deprecated.**" + (Deprecated.Length > 0 ? " " + Linked(Deprecated, link) : string.Empty));
        }

        if (Summary.Length > 0)
        {
            Add(Linked(Summary, link));
        }

        if (includeParams && paramList.Count > 0)
        {
            Add("**Parameters**\n" + string.Join("\n", paramList.Select(p =>
                "- `" + p.Name + "`" + (p.Text.Length > 0 ? ": " + Linked(p.Text.Replace("\n", " "), link) : string.Empty))));
        }

        if (Returns is not null)
        {
            Add("**Returns** " + Linked(Returns, link));
        }

        string throws = ThrowsMarkdown(Throws, inferredThrows, link);
        if (throws.Length > 0)
        {
            Add(throws);
        }

        foreach (string example in examples)
        {
            Add("**Example**\n" + Text.MarkdownFence.Wrap("kscript-code", example));
        }

        if (prefer.Count > 0)
        {
            Add(string.Join("\n", prefer.Select(p => "**Prefer** " + Linked(p, link))));
        }

        if (avoid.Count > 0)
        {
            Add(string.Join("\n", avoid.Select(p => "**Avoid** " + Linked(p, link))));
        }

        if (pitfalls.Count > 0)
        {
            Add(string.Join("\n", pitfalls.Select(p => "**Pitfall** " + Linked(p, link))));
        }

        if (see.Count > 0)
        {
            // the first word of a see entry names a symbol without the at-sign
            Add("**See also** " + string.Join(", ", see.Select(entry => Linked(entry, link, bareFirst: true))));
        }

        // Llm, IsPublic and AgentHidden are not part of the markdown.
        return sb.ToString();
    }

    /// <summary>
    /// The tags of the comment format, aliases included
    /// </summary>
    public static IReadOnlyList<DocTag> KnownTags { get; } =
    [
        new("param", "name text", "Describes a parameter: its name (the $ is optional), then what it is for.", Repeats: true),
        new("arg", "name text", "Another name for @param: describes a parameter.", Repeats: true, AliasOf: "param"),
        new("argument", "name text", "Another name for @param: describes a parameter.", Repeats: true, AliasOf: "param"),
        new("throws", "type text", "Names an error type that may escape a call, with an optional explanation.", Repeats: true),
        new("returns", "text", "Describes the result."),
        new("return", "text", "Another name for @returns: describes the result.", AliasOf: "returns"),
        new("example", "code", "Example code, on the same line or on the indented lines below. Hover shows it as a code block.", Repeats: true),
        new("deprecated", "text", "Marks the symbol as deprecated, with what to use instead. Calls to it get a warning (KS4008)."),
        new("see", "text", "Something related, such as @welcome or a link.", Repeats: true),
        new("public", "", "The function is used from outside the project, so it is never reported as unused (KS6002)."),
        new("llm", "text", "The one line a coding agent reads about the symbol (kscript agents)."),
        new("prefer", "text", "The way of writing something that coding agents should choose.", Repeats: true),
        new("avoid", "text", "A way of using the symbol that coding agents should not choose.", Repeats: true),
        new("pitfall", "text", "A mistake that is easy to make with the symbol.", Repeats: true),
        new("agent", "hide", "@agent hide leaves the symbol out of the agent docs.")
    ];

    /// <summary>
    /// Longest names come first, so "argument" is tried before "arg" and "returns" before "return".
    /// The whitespace check after the name also keeps one name from matching inside another.
    /// </summary>
    private static readonly string[] Tags = KnownTags.Select(t => t.Name).OrderByDescending(n => n.Length).ToArray();
}

/// <summary>
/// One @tag of the documentation comment format
/// </summary>
public sealed record DocTag(string Name, string Takes, string Description, bool Repeats = false, string? AliasOf = null);

/// <summary>
/// One @word reference of a comment: a symbol name, or Type.method
/// </summary>
/// <param name="MemberStart">offset of the member name, or -1</param>
public readonly record struct DocMention(int Start, string Name, string? Member, int MemberStart, bool Bare)
{
    /// <summary>
    /// -1 means no member and is kept as is.
    /// </summary>
    internal DocMention Shift(int by) => this with
    {
        Start = Start + by,
        MemberStart = MemberStart < 0 ? -1 : MemberStart + by
    };
}
