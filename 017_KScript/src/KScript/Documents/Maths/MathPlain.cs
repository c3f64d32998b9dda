/*
 * Renders a math tree as one line of plain text by recursing over node types into a StringBuilder,
 * then trimming the result. Fractions, roots and scripts fall back to linear forms using
 * parentheses, _ and ^. Styling, accents and root indices are dropped.
 */
using System.Linq;
using System.Text;

namespace KScript.Documents.Maths
{
    /// <summary>
    /// Plain-text renderer for math.
    /// </summary>
    public static class MathPlain
    {
        public static string Write(MathNode node)
        {
            StringBuilder sb = new();
            Write(node, sb);
            return sb.ToString().Trim();
        }

        private static void Write(MathNode node, StringBuilder sb)
        {
            switch (node)
            {
                case MathRow row: foreach (MathNode child in row.Items) Write(child, sb); break;
                // Binary and relation atoms get a space on each side, so a + b reads "a + b"; the
                // final Trim removes padding at the ends.
                case MathAtom atom: sb.Append(atom.Kind is AtomKind.Bin or AtomKind.Rel ? " " + atom.Text + " " : atom.Text); break;
                case MathText text: sb.Append(text.Text); break;
                case MathStyled styled: Write(styled.Body, sb); break;
                case MathFrac frac: sb.Append('('); Write(frac.Numerator, sb); sb.Append(")/("); Write(frac.Denominator, sb); sb.Append(')'); break;
                case MathSqrt sqrt: sb.Append("√("); Write(sqrt.Body, sb); sb.Append(')'); break;
                case MathScripts scripts: Write(scripts.Base, sb);
                    if (scripts.Sub != null) { sb.Append('_'); Write(scripts.Sub, sb); }
                    if (scripts.Sup != null) { sb.Append('^'); Write(scripts.Sup, sb); }
                    break;
                case MathBigOp op: sb.Append(op.Text).Append(op.Named ? " " : string.Empty); break;
                case MathFenced body: sb.Append(body.Left); Write(body.Body, sb); sb.Append(body.Right); break;
                case MathMatrix matrix:
                    sb.Append(matrix.Left)
                      .Append(string.Join("; ", matrix.Rows.Select(r => string.Join(", ", r.Select(Write)))))
                      .Append(matrix.Right);
                    break;
                case MathAccent accent: Write(accent.Body, sb); break;
                // Any positive space becomes exactly one blank; zero or negative widths add
                // nothing.
                case MathSpace space: if (space.Em > 0) sb.Append(' '); break;
            }
        }
    }
}
