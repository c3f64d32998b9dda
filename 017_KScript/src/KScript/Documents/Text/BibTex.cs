/*
 * Reads BibTeX text into Source records and turns them back into citation text. Parse finds each @
 * entry and uses Matching to get its balanced body. It keeps @string fields as macros and passes
 * every other entry to ReadFields. ReadFields splits the name = value pairs, uses ValueEnd for
 * braced or quoted values, and runs each value through Clean. Author and editor values go through
 * ProtectBraced first, so braced groups survive the later name split. Authors, AuthorYear and
 * Format read a parsed Source back to build name lists, in-text labels and reference-list inlines.
 */
using System.Text;
using KScript.Runtime;

namespace KScript.Documents.Text;

/// <summary>Reads a <c>.bib</c> file. Values can be <c>{braced}</c>, <c>"quoted"</c>,
/// <c>@string</c> macros, month names, or bare numbers.</summary>
public static class BibTex
{
    public static List<Source> Parse(string? text)
    {
        var sources = new List<Source>();
        int position = 0;
        text ??= string.Empty;
        // The table is seeded with the month abbreviations, so a bare month = jan expands to
        // January, and lookups ignore case. An @string entry adds or replaces a macro, but only
        // for entries that come after it in the text.
        var macros = new Dictionary<string, string>(Months, StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            int at = text.IndexOf('@', position);
            if (at < 0) break;
            position = at + 1;
            int open = text.IndexOfAny(new[] { '{', '(' }, position);
            if (open < 0) break;
            string type = text.Substring(position, open - position).Trim().ToLowerInvariant();
            // The text between the @ and the bracket must be letters only. An @ followed by other
            // text first, as in an address, fails this test, and the scan resumes just after it.
            if (type.Length == 0 || !type.All(char.IsLetter)) continue;
            char close = text[open] == '{' ? '}' : ')';
            // Only the bracket kind that opened the entry is counted. An entry in parentheses may
            // therefore hold unbalanced braces, and the reverse is also true.
            int end = Matching(text, open, text[open], close);
            if (end < 0)
                throw new KScriptException($"The .bib entry @{type} that starts at character {at} isn't closed with {close}.", "Format");
            position = end + 1;
            string body = text.Substring(open + 1, end - open - 1);

            // An @string body has no key, so the whole body is read as fields. Each field becomes
            // a macro, and nothing is added to the result.
            if (type == "string")
            {
                var parsed = new Source();
                ReadFields(body, parsed, macros);
                foreach (var field in parsed.Fields)
                    macros[field.Key] = field.Value;
                continue;
            }
            if (type is "comment" or "preamble") continue;

            int firstComma = body.IndexOf(',');
            // The key is everything before the first comma, trimmed. An entry with no comma keeps
            // its whole body as the key and gets no fields.
            var source = new Source { Type = type, Key = (firstComma < 0 ? body : body.Substring(0, firstComma)).Trim() };
            if (firstComma >= 0)
                ReadFields(body.Substring(firstComma + 1), source, macros);
            sources.Add(source);
        }
        return sources;
    }

    /// <summary>
    /// Returns the index of the bracket that balances the one at open, or -1. A backslash skips the
    /// next character. Quotes hide no brackets, so a quoted value's {"} does not end the entry.
    /// </summary>
    private static int Matching(string text, int open, char o, char c)
    {
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '\\') { i++; continue; }
            if (ch == o) depth++;
            else if (ch == c && --depth == 0) return i;
        }
        return -1;
    }

    // Returns the index of the brace or quote that closes the value opened at start, or -1.
    // Quotes inside braces do not end a quoted value, and quotes never hide braces.
    private static int ValueEnd(string text, int start)
    {
        int depth = 0;
        // Depth counts the braces nested inside the value. For a braced value, the closing brace
        // is the one that drops depth below zero. Trace for {A {B} C}: the inner pair takes depth
        // to 1 and back to 0, and the last brace takes it to -1.
        for (int i = start + 1; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '\\') { i++; continue; }
            if (ch == '{') depth++;
            else if (ch == '}') { if (--depth < 0 && text[start] == '{') return i; }
            else if (ch == '"' && depth <= 0 && text[start] == '"') return i;
        }
        return -1;
    }

    // Spaces inside braces become non-breaking, so a braced name stays one word.
    private static string ProtectBraced(string value)
    {
        // Example: author = {{World Health Organization} and Ada Lovelace} arrives here without
        // its outer braces. The spaces inside the inner group become non-breaking, so Authors
        // neither splits that group at a space nor at " and ".
        var result = new StringBuilder(value.Length);
        int depth = 0;
        foreach (char ch in value)
        {
            if (ch == '{') depth++;
            else if (ch == '}') depth--;
            result.Append(ch == ' ' && depth > 0 ? '\u00A0' : ch);
        }
        return result.ToString();
    }

    private static void ReadFields(string body, Source source, Dictionary<string, string> macros)
    {
        int position = 0;
        while (position < body.Length)
        {
            int equals = body.IndexOf('=', position);
            if (equals < 0) break;
            // The name is the text between the previous stop and the '='. Stray commas and spaces
            // are trimmed off and it is lower-cased, so Author and AUTHOR reach the same key.
            string name = body.Substring(position, equals - position).Trim().Trim(',').Trim().ToLowerInvariant();
            int start = equals + 1;
            while (start < body.Length && char.IsWhiteSpace(body[start])) start++;

            string value;
            if (start < body.Length && (body[start] == '{' || body[start] == '"'))
            {
                int end = ValueEnd(body, start);
                if (end < 0) end = body.Length - 1;
                value = body.Substring(start + 1, end - start - 1);
                position = end + 1;
            }
            else
            {
                // A bare value, such as a number or a macro name, runs to the next comma. If its
                // trimmed text names a macro, the macro text replaces it; otherwise it is kept as
                // written.
                int comma = body.IndexOf(',', start);
                if (comma < 0) comma = body.Length;
                value = body.Substring(start, comma - start).Trim();
                if (macros.TryGetValue(value, out var expanded)) value = expanded;
                position = comma;
            }

            if (name == "author" || name == "editor") value = ProtectBraced(value);
            // A repeated field overwrites the earlier one. A pair with an empty name is read but
            // dropped.
            if (name.Length > 0) source.Fields[name] = Clean(value);
            int next = body.IndexOf(',', position);
            if (next < 0) break;
            position = next + 1;
        }
    }

    // Removes LaTeX braces and turns accent commands, quotes and dashes into plain characters.
    internal static string Clean(string value)
    {
        var result = new StringBuilder();
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (ch == '{' || ch == '}') continue;
            if (ch == '\\' && i + 2 < value.Length && Accents.TryGetValue(value[i + 1], out var mark)
                && (!char.IsLetter(value[i + 1]) || value[i + 2] == '{' || value[i + 2] == ' '))
            {
                // \c c  or  \'{e}  or  \'e
                int start = i + 2;
                while (start < value.Length && (value[start] == '{' || value[start] == ' ')) start++;
                // Diacritics land after the letter: \"{\i} reads as i + the combining mark.
                if (start + 1 < value.Length && value[start] == '\\' && value[start + 1] == 'i')
                    value = value.Remove(start, 1);
                if (start < value.Length && char.IsLetter(value[start]))
                {
                    // The base letter plus the combining mark is composed with NFC, so \'{e}
                    // becomes é. The index then jumps to the letter, and the closing brace is
                    // dropped by the brace rule.
                    result.Append((value[start] + "" + mark).Normalize(System.Text.NormalizationForm.FormC));
                    i = start;
                    continue;
                }
            }
            // Backquotes and apostrophes become curly quotes, and a doubled pair becomes one
            // double quote: ``a'' reads as “a”.
            if (ch == '`' || ch == '\'')
            {
                bool doubled = i + 1 < value.Length && value[i + 1] == ch;
                result.Append(ch == '`' ? (doubled ? '“' : '‘') : (doubled ? '”' : '’'));
                if (doubled) i++;
                continue;
            }
            // A backslash before a non-letter, such as \& or \%, leaves just that character. A
            // backslash before a letter that is not an accent command falls through and is kept as
            // written.
            if (ch == '\\' && i + 1 < value.Length && !char.IsLetter(value[i + 1]))
            {
                result.Append(value[++i]);
                continue;
            }
            // Two or more hyphens collapse into one en dash, so 1--10 and 1---10 both read 1–10. A
            // single hyphen is kept.
            if (ch == '-' && i + 1 < value.Length && value[i + 1] == '-')
            {
                result.Append('–');
                for (; i + 1 < value.Length && value[i + 1] == '-'; i++) { }
                continue;
            }
            result.Append(char.IsWhiteSpace(ch) && ch != '\u00A0' ? ' ' : ch);
        }
        // Splitting on spaces and rejoining collapses runs of spaces and trims the ends.
        // Non-breaking spaces were kept above, so braced groups stay joined.
        return string.Join(" ", result.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public static List<(string Given, string Family)> Authors(Source source)
    {
        // Editors stand in only when there is no author field.
        string? value = source["author"] ?? source["editor"];
        var authors = new List<(string, string)>();
        if (value == null) return authors;
        // The split is on " and " with its spaces and is case-sensitive, so a name like Anderson
        // is never cut.
        foreach (string part in value.Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries))
        {
            string name = part.Trim();
            if (name.Length == 0) continue;
            int comma = name.IndexOf(',');
            if (comma >= 0)
            {
                // In the "Family, Given" form, Hopper, Grace Murray gives ("Grace Murray",
                // "Hopper").
                authors.Add((name.Substring(comma + 1).Trim(), name.Substring(0, comma).Trim()));
                continue;
            }
            int space = name.LastIndexOf(' ');
            // Otherwise the last space splits the name: Ada Lovelace gives ("Ada", "Lovelace"). A
            // single word becomes the family name with an empty given name.
            authors.Add(space < 0 ? (string.Empty, name) : (name.Substring(0, space).Trim(), name.Substring(space + 1).Trim()));
        }
        return authors;
    }

    // How a source is named inside the text ("Smith and Jones, 2020").
    public static string AuthorYear(Source source)
    {
        var authors = Authors(source);
        // With three or more authors, only the first family name is shown, as in "Hopper et al.,
        // 1952". With none, the title stands in, or else the key. A missing year reads n.d.
        string who = authors.Count switch
        {
            0 => source["title"] ?? source.Key,
            1 => authors[0].Family,
            2 => authors[0].Family + " and " + authors[1].Family,
            _ => authors[0].Family + " et al.",
        };
        return who + ", " + (source["year"] ?? "n.d.");
    }

    // Turns a source into inline elements for the reference list and the bibliography.
    public static List<Inline> Format(Source source, CitationStyle style)
    {
        var items = new List<Inline>();
        var authors = Authors(source);
        // In author-year style the first name is inverted ("Hopper, G. M.") and the rest read "A.
        // Lovelace". Other styles put the initials first throughout. Join then adds the commas and
        // the final "and".
        string names = Join(authors.Select((a, i) => style == CitationStyle.AuthorYear
            ? (i == 0 ? (a.Given.Length > 0 ? a.Family + ", " + Initials(a.Given) : a.Family) : (a.Given.Length > 0 ? Initials(a.Given) + " " + a.Family : a.Family))
            : (a.Given.Length > 0 ? Initials(a.Given) + " " + a.Family : a.Family)).ToList());
        if (source["author"] == null && source["editor"] != null)
            names += authors.Count > 1 ? ", editors" : ", editor";

        string? year = source["year"];
        // Author-year style puts the year, or n.d., in parentheses after the names, even when
        // there are no names. Other styles add the year to the tail instead.
        if (names.Length > 0)
            items.Add(new TextInline(names + (style == CitationStyle.AuthorYear ? " (" + (year ?? "n.d.") + "). " : ". ")));
        else if (style == CitationStyle.AuthorYear)
            items.Add(new TextInline("(" + (year ?? "n.d.") + "). "));

        string? title = source["title"];
        string? container = source["journal"] ?? source["booktitle"];
        // A title with no journal or book around it is set in italics.
        if (title != null)
        {
            if (container == null)
            {
                items.Add(new EmphasisInline { Children = { new TextInline(title) } });
                items.Add(new TextInline(". "));
            }
            else items.Add(new TextInline(title + ". "));
        }

        var tail = new List<string>();
        if (container != null)
        {
            // "In " precedes a book title only when there is no journal; when a journal is
            // present, it is the container.
            items.Add(new EmphasisInline { Children = { new TextInline((source["booktitle"] != null && source["journal"] == null ? "In " : string.Empty) + container) } });
            string? volume = source["volume"], number = source["number"], pages = source["pages"];
            var detail = new StringBuilder();
            // Example: volume 12, number 3 and pages 45–67 give ", 12(3):45–67". Pages without a
            // volume get ", pp. " instead of the colon.
            if (volume != null) detail.Append(", ").Append(volume);
            if (number != null) detail.Append('(').Append(number).Append(')');
            if (pages != null) detail.Append(volume != null ? ":" : ", pp. ").Append(pages);
            items.Add(new TextInline(detail.ToString()));
        }
        foreach (string field in new[] { "publisher", "institution", "school", "organization", "address", "edition", "howpublished" })
            if (source[field] != null) tail.Add(field == "edition" ? source[field] + " edition" : source[field]!);
        if (style != CitationStyle.AuthorYear && year != null)
            tail.Add(year);
        if (tail.Count > 0)
            items.Add(new TextInline((container != null ? ", " : string.Empty) + string.Join(", ", tail) + "."));
        else if (container != null)
            items.Add(new TextInline("."));

        // A DOI written as a full doi.org address is cut back to the bare identifier, then rebuilt
        // into a link shown as doi:…. Without a DOI, the url field is used.
        string? link = source["doi"] != null ? "https://doi.org/" + source["doi"]!.Replace("https://doi.org/", string.Empty) : source["url"];
        // Only a target that IsLinkTarget accepts becomes a LinkInline. Any other target is still
        // printed, but as plain text.
        if (link != null && InlineParser.IsLinkTarget(link))
        {
            items.Add(new TextInline(" "));
            items.Add(new LinkInline { Url = link, Children = { new TextInline(source["doi"] != null ? "doi:" + source["doi"]!.Replace("https://doi.org/", string.Empty) : link) } });
        }
        else if (link != null)
            items.Add(new TextInline(" " + link));
        if (source["note"] != null)
            items.Add(new TextInline(" " + source["note"] + "."));
        // This fallback is reachable only outside author-year style, because author-year style
        // always adds the year.
        if (items.Count == 0)
            items.Add(new TextInline(source.Key + "."));
        return items;
    }

    /// <summary>
    /// Three or more names get a serial comma: "A, B, and C".
    /// </summary>
    private static string Join(List<string> names) => names.Count switch
    {
        0 => string.Empty,
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => string.Join(", ", names.Take(names.Count - 1)) + ", and " + names[^1],
    };

    // "Grace Murray" → "G. M."; "Ada-Lynn" → "A.-L."
    private static string Initials(string first) => string.Join(" ", first.Split(new[] { ' ', '.' }, StringSplitOptions.RemoveEmptyEntries).Select(part =>
        part.Contains('-') ? string.Join("-", part.Split('-', StringSplitOptions.None).Where(x => x.Length > 0).Select(x => x[0] + ".")) : part[0] + "."));

    private static readonly Dictionary<string, string> Months = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jan"] = "January", ["feb"] = "February", ["mar"] = "March", ["apr"] = "April", ["may"] = "May", ["jun"] = "June",
        ["jul"] = "July", ["aug"] = "August", ["sep"] = "September", ["oct"] = "October", ["nov"] = "November", ["dec"] = "December",
    };

    /// <summary>
    /// Maps the character after a backslash to the combining mark that Clean places after the base
    /// letter. The letter keys are the ones that need a brace or a space after them.
    /// </summary>
    private static readonly Dictionary<char, char> Accents = new()
    {
        ['"'] = '̈', ['\''] = '́', ['`'] = '̀', ['^'] = '̂', ['~'] = '̃', ['='] = '̄', ['.'] = '̇',
        ['c'] = '̧', ['v'] = '̌', ['u'] = '̆', ['H'] = '̋',
    };
}
