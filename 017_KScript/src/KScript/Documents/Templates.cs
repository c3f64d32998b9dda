/*
 * Turns a template name into a DocumentStyle. Get starts from a fresh DocumentStyle, stores the
 * normalised name in Template, and overrides only a few properties for each template, so every
 * other property keeps its default. Descriptions lists the accepted names, each with a one-line
 * summary. Names is read from its keys and is used in the error message for an unknown name.
 */
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Documents;

/// <summary>Ready-made looks chosen with <c>STYLE ... WITH template: ...</c>.</summary>
public static class Templates
{
    /// <summary>
    /// The keys must match the case labels in Get. A key with no case makes Get throw. A case with
    /// no key still works, but that name is missing from Names and from the error text.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Descriptions = new Dictionary<string, string>
    {
        ["plain"] = "Serif text with numbered sections and the title at the top.",
        ["paper"] = "A scientific paper: centred title, authors and abstract, indented paragraphs, numbered sections, equations and references.",
        ["report"] = "A report: a title page, a table of contents, sans-serif headings, and each top-level section on a new page.",
        ["letter"] = "A letter: the sender's address on the right, the date, the recipient, a subject line, the greeting and a signature.",
        ["invoice"] = "An invoice: from and to addresses, invoice details, a table of items with tax and a total, and payment notes.",
    };

    public static IEnumerable<string> Names => Descriptions.Keys;

    public static DocumentStyle Get(string name)
    {
        // A null name falls back to plain. Trimming and lower-casing let " Paper" select the paper
        // case.
        var style = new DocumentStyle { Template = (name ?? "plain").Trim().ToLowerInvariant() };
        switch (style.Template)
        {
            case "plain":
                // Plain keeps every default untouched.
                break;

            case "paper":
                style.FontSize = 10.5;
                style.LineHeight = 1.25;
                style.ParagraphSpacing = 0;
                style.MarginLeft = style.MarginRight = Units.Mm(27);
                break;

            case "report":
                style.HeadingFont = FontFamily.Sans;
                style.TitlePage = true;
                style.ChapterPages = true;
                style.Accent = "#1f4e79";
                style.Footer = "[title] | | [page]";
                break;

            case "letter":
                style.Font = FontFamily.Sans;
                style.HeadingFont = FontFamily.Sans;
                style.FontSize = 10.5;
                style.NumberSections = false;
                style.Align = PaperAlign.Left;
                style.ParagraphSpacing = 0.8;
                style.MarginTop = Units.Mm(20);
                style.Footer = " | | Page [page] of [pages]";
                break;

            case "invoice":
                style.Font = FontFamily.Sans;
                style.HeadingFont = FontFamily.Sans;
                style.FontSize = 10;
                style.NumberSections = false;
                style.Align = PaperAlign.Left;
                style.Accent = "#1f4e79";
                style.MarginTop = Units.Mm(20);
                style.Footer = " | | Page [page] of [pages]";
                style.ShowTitle = false;
                break;

            default:
                // The message quotes the name as it was given, not the normalised form, and offers
                // every key of Descriptions as the alternatives.
                throw new KScriptException($"template: '{name}' isn't a template. Use {string.Join(", ", Names)}.", "Argument");
        }
        return style;
    }
}
