/*
 * Holds bibliography entries and the full page and type settings of a document. A Source keeps its
 * fields in a case-insensitive map, and its indexer hides blank values. DocumentStyle starts from
 * A4 paper, 25 mm margins, 11-point justified text and numbered sections. Set changes one option
 * at a time from a script string, converting it through Units and throwing a KScriptException with
 * a usage hint on a bad value. Call order matters for the page: paper replaces both dimensions, so
 * landscape has to come after it.
 */
using KScript.Runtime;

namespace KScript.Documents;

/// <summary>
/// One bibliography entry: the key a citation needs, and the fields the
/// bibliography formats.
/// </summary>
public sealed class Source
{
    public string Key { get; set; }
    /// <summary>
    /// An entry with no type given counts as misc.
    /// </summary>
    public string Type { get; set; } = "misc";
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns null both for a missing field and for one holding only whitespace, so callers need a
    /// single check.
    /// </summary>
    public string? this[string field] => Fields.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
    public int Number { get; set; }
}

/// <summary>A style set, in full.</summary>
public sealed class DocumentStyle
{
    public string Template { get; set; } = "plain";
    // The setting names Set accepts.
    public static readonly string[] Options = ["paper", "landscape", "margin", "font", "heading_font", "size", "line_height", "align", "accent", "numbered", "title_page", "chapters", "citations", "header", "footer", "rules", "language"];

    // Sets one style option by its setting name, validating and
    // converting the value.
    public void Set(string name, string? value)
    {
        // Null becomes an empty string and surrounding spaces are dropped before any option parses
        // the value.
        value = value?.Trim() ?? string.Empty;
        switch (name)
        {
            case "paper": (PageWidth, PageHeight) = Units.Paper(value); break;
            // When ParseBool gives null, the value counts as true. The swap happens only while the
            // page is taller than wide, so a second landscape does not turn it back, and
            // landscape: false leaves the page as it is.
            case "landscape":
                if (Runtime.Values.Truthy(Runtime.Values.ParseBool(value) ?? true) && PageHeight > PageWidth)
                    (PageWidth, PageHeight) = (PageHeight, PageWidth);
                break;
            case "margin":
                // Sizes may be separated by spaces or commas, and missing ones follow the CSS
                // shorthand. '2cm 3cm' gives top and bottom 2cm and right and left 3cm, and with
                // three values left copies right.
                var m = value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(Units.Length).ToArray();
                if (m.Length == 0) throw new KScriptException("margin is empty. Give a size such as 2.5cm, or top/right/bottom/left sizes such as '2cm 2.5cm'.");
                MarginTop = m[0]; MarginRight = m.Length > 1 ? m[1] : m[0]; MarginBottom = m.Length > 2 ? m[2] : m[0]; MarginLeft = m.Length > 3 ? m[3] : MarginRight; break;
            case "font": Font = Units.Family(value); break;
            case "heading_font": HeadingFont = Units.Family(value); break;
            case "size":
                // A Units.Length error is replaced by a message about text size. The range check
                // then rejects 3 as too small and 80 as too big.
                try { FontSize = Units.Length(value); }
                catch (KScriptException) { throw new KScriptException($"size: '{value}' isn't a text size. Use a number of points from 4 to 72, such as 11."); }
                if (FontSize is < 4 or > 72) throw new KScriptException($"size: {value} is too {(FontSize < 4 ? "small" : "big")} for body text. Use a number of points from 4 to 72, such as 11."); break;
            case "line_height": LineHeight = Units.Number(value, name); break;
            case "align": Align = Units.Align(value); break;
            case "accent": Accent = Units.Colour(value); break;
            case "numbered": NumberSections = Units.Bool(value, name); break;
            case "title_page": TitlePage = Units.Bool(value, name); break;
            case "chapters": ChapterPages = Units.Bool(value, name); break;
            case "citations":
                // Matching ignores case and accepts several spellings; any other value leaves
                // parsed null, which the next step turns into an error.
                CitationStyle? parsed = value.ToLowerInvariant() switch
                {
                    "numeric" or "number" or "numbers" => CitationStyle.Numeric,
                    "author-year" or "author_year" or "authoryear" => CitationStyle.AuthorYear,
                    _ => null
                };
                Citations = parsed ?? throw new KScriptException($"citations: '{value}' isn't a citation style. Use numeric ([1]) or author-year ((Conway, 1970))."); break;
            case "header": Header = value; break;
            case "footer": Footer = value; break;
            case "rules": TableRules = Units.Rules(value); break;
            case "language": Language = value; break;
            // An unknown name throws with the full Options list as a hint.
            default: throw new KScriptException($"'{name}' isn't a document setting. Use {string.Join(", ", Options)}.");
        }
    }
    public double PageWidth { get; set; } = Units.A4.Width;
    public double PageHeight { get; set; } = Units.A4.Height;
    public double MarginTop { get; set; } = Units.Mm(25);
    public double MarginBottom { get; set; } = Units.Mm(25);
    public double MarginLeft { get; set; } = Units.Mm(25);
    public double MarginRight { get; set; } = Units.Mm(25);
    public FontFamily Font { get; set; }
    public FontFamily HeadingFont { get; set; }
    public double FontSize { get; set; } = 11;
    public double LineHeight { get; set; } = 1.3;
    public double ParagraphSpacing { get; set; } = 0.5;
    public PaperAlign Align { get; set; } = PaperAlign.Justify;
    public string Accent { get; set; } = "#000000";
    public bool NumberSections { get; set; } = true;
    public bool TitlePage { get; set; }
    public bool ShowTitle { get; set; } = true;
    /// <summary>Headers and footers; [page] stands for the page number.</summary>
    public string Header { get; set; } = string.Empty;
    /// <summary>
    /// The default footer shows the page number between bars.
    /// </summary>
    public string Footer { get; set; } = " | [page] | ";
    public bool PlainFirstPage { get; set; } = true;
    /// <summary>Each chapter begins on a fresh page - the book style.</summary>
    public bool ChapterPages { get; set; }
    /// <summary>
    /// With the defaults, this is the A4 width less two 25 mm margins, leaving 160 mm.
    /// </summary>
    public double TextWidth => PageWidth - MarginLeft - MarginRight;
    public CitationStyle Citations { get; set; }
    /// <summary>How tables draw their rules, as set by @style(rules: ...).</summary>
    public TableRules TableRules { get; set; }
    /// <summary>The BCP 47 language of the running text ("en", "en-US", "de").</summary>
    public string Language { get; set; } = "en";
}
