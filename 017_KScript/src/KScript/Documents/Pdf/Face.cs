/*
 * Pairs a font family with bold and italic flags and maps each combination to a standard PDF base
 * font name.
 */
namespace KScript.Documents.Pdf;

public readonly record struct Face(FontFamily Family, bool Bold = false, bool Italic = false)
{
    /// <summary>
    /// Families other than Sans and Mono fall back to Times.
    /// </summary>
    public string BaseFont => Family switch
    {
        FontFamily.Sans => Bold ? (Italic ? "Helvetica-BoldOblique" : "Helvetica-Bold") : (Italic ? "Helvetica-Oblique" : "Helvetica"),
        FontFamily.Mono => Bold ? (Italic ? "Courier-BoldOblique" : "Courier-Bold") : (Italic ? "Courier-Oblique" : "Courier"),
        _ => Bold ? (Italic ? "Times-BoldItalic" : "Times-Bold") : (Italic ? "Times-Italic" : "Times-Roman"),
    };

    /// <summary>
    /// Returns a modified copy; the original is unchanged.
    /// </summary>
    public Face WithBold(bool bold = true) => this with { Bold = bold };

    public Face WithItalic(bool italic = true) => this with { Italic = italic };
}
