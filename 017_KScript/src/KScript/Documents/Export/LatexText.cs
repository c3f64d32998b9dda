using System.Text;
using KScript.Documents.Maths;

namespace KScript.Documents.Export;

/// <summary>Escapes text for the LaTeX writer (document text and resolved cross-reference labels), rendering the Greek letters that a glyph-less standard-14 font lacks as inline
/// maths so the .tex both compiles and matches what PDF shows.</summary>
public static class LatexText {
  public static string Escape(string text) {
    // The extra capacity is small headroom for escapes. The builder grows beyond it as needed.
    var sb = new StringBuilder(text.Length + 8);
    foreach (var c in text) {
      switch (c) {
        // The empty braces end the command name, so letters that follow are not absorbed into it.
        // The same applies to the tilde and caret commands.
        case '\\': sb.Append("\\textbackslash{}"); break;
        case '{': sb.Append("\\{"); break;
        case '}': sb.Append("\\}"); break;
        case '$': sb.Append("\\$"); break;
        case '&': sb.Append("\\&"); break;
        case '%': sb.Append("\\%"); break;
        case '#': sb.Append("\\#"); break;
        case '_': sb.Append("\\_"); break;
        case '~': sb.Append("\\textasciitilde{}"); break;
        case '^': sb.Append("\\textasciicircum{}"); break;
        case '<': sb.Append("\\textless{}"); break;
        case '>': sb.Append("\\textgreater{}"); break;
        // A non-breaking space becomes a LaTeX tie, which keeps the same no-break behaviour.
        case '\u00A0': sb.Append('~'); break;
        default:
          // Greek/coptic text may not be typeset with the document's base fonts; rendering it as inline maths keeps the .tex compilable with any TeX engine.
          if (c >= 0x370 && MathSymbols.CommandFor.TryGetValue(c.ToString(), out var command)) sb.Append("\\ensuremath{").Append(command).Append('}');
          else sb.Append(c);
          break;
      }
    }
    return sb.ToString();
  }
}
