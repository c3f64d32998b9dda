/*
 * Turns a math node tree into an Office Math fragment inside m:oMath, written into one
 * StringBuilder. Rows go through WriteRow, which gathers the terms after a large big operator into
 * an m:nary body via Nary, and sends every other node to the per-type switch in Write. Arg, Run
 * and Delimited emit the recurring wrappers. Arg feeds its node back through WriteRow, so the
 * operator grouping also applies inside arguments.
 */
using KScript.Documents.Text;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace KScript.Documents.Maths
{
    /// <summary>Writes Office Math Markup Language (OMML).</summary>
    public static class MathOmml
    {
        public static string Write(MathNode node)
        {
            StringBuilder sb = new();
            sb.Append("<m:oMath>");
            WriteRow(Flatten(node), sb);
            sb.Append("</m:oMath>");
            return sb.ToString();
        }

        /// <summary>
        /// A row is unpacked into its items so WriteRow can scan across them; any other node
        /// becomes a one-item list.
        /// </summary>
        private static List<MathNode> Flatten(MathNode node) =>
            node is MathRow row ? row.Items : [node];

        private static string E(string s) => SecurityElement.Escape(XmlChars.Clean(s));

        /// <summary>
        /// Picks run properties from the flags. Normal writes m:nor; otherwise bold with upright
        /// gives style "b", bold alone gives "bi", upright alone gives "p", and neither writes no
        /// m:rPr.
        /// </summary>
        private static void Run(string text, StringBuilder sb, bool upright = false, bool bold = false, bool normal = false)
        {
            sb.Append("<m:r>");
            if (normal)
                sb.Append("<m:rPr><m:nor/></m:rPr>");
            else if (upright || bold)
                sb.Append("<m:rPr><m:sty m:val=\"").Append(bold ? (upright ? "b" : "bi") : "p").Append("\"/></m:rPr>");
            // Normal-text runs carry w:b only when bold, while math runs always name the Cambria
            // Math font.
            if (normal)
                sb.Append(bold ? "<w:rPr><w:b/></w:rPr>" : string.Empty);
            else
                sb.Append("<w:rPr><w:rFonts w:ascii=\"Cambria Math\" w:hAnsi=\"Cambria Math\"/></w:rPr>");
            sb.Append("<m:t xml:space=\"preserve\">").Append(E(text)).Append("</m:t></m:r>");
        }

        /// <summary>
        /// The element is written even when node is null, so hidden limits and degrees and padded
        /// matrix cells still get their empty child element.
        /// </summary>
        private static void Arg(string tag, MathNode node, StringBuilder sb)
        {
            sb.Append("<m:").Append(tag).Append('>');
            if (node != null) WriteRow(Flatten(node), sb);
            sb.Append("</m:").Append(tag).Append('>');
        }

        private static void WriteRow(List<MathNode> items, StringBuilder sb)
        {
            for (int i = 0; i < items.Count; i++)
            {
                MathNode node = items[i];
                MathBigOp op = node as MathBigOp ?? (node as MathScripts)?.Base as MathBigOp;
                // A Large big operator, either bare or as the base of a scripts node, takes the
                // following items as its body, up to a Rel atom or a Bin atom "+" or "−".
                if (op != null && op.Large)
                {
                    int end = i + 1;
                    while (end < items.Count)
                        if (items[end] is MathAtom a && (a.Kind is AtomKind.Rel ||
                            (a.Kind is AtomKind.Bin && (a.Text == "+" || a.Text == "−")))) break;
                        else end++;
                    // Example: items [scripted Σ, x, y, +, 1] with i = 0 give end = 3, so the body
                    // is x, y. Then i becomes 2, and the loop increment resumes at "+". An
                    // operator that ends the row gets an empty body.
                    Nary(op, node as MathScripts, items.GetRange(i + 1, end - i - 1), sb);
                    i = end - 1;
                }
                else Write(node, sb);
            }
        }

        private static void Nary(MathBigOp op, MathScripts scripts, List<MathNode> body, StringBuilder sb)
        {
            sb.Append("<m:nary><m:naryPr><m:chr m:val=\"").Append(op.Text).Append("\"/><m:limLoc m:val=\"")
              .Append(op.Limits ? "undOvr" : "subSup").Append("\"/>");
            // Missing limits are hidden with subHide or supHide, yet sub and sup are still
            // emitted, empty, through Arg.
            if (scripts?.Sub == null) sb.Append("<m:subHide m:val=\"1\"/>");
            if (scripts?.Sup == null) sb.Append("<m:supHide m:val=\"1\"/>");
            sb.Append("</m:naryPr>");
            Arg("sub", scripts?.Sub, sb);
            Arg("sup", scripts?.Sup, sb);
            sb.Append("<m:e>");
            // The body goes back through WriteRow, so a large operator nested in it groups its own
            // terms.
            WriteRow(body, sb);
            sb.Append("</m:e></m:nary>");
        }

        private static void Write(MathNode node, StringBuilder sb)
        {
            switch (node)
            {
                case MathRow row: WriteRow(row.Items, sb); break;
                // Roman, Sans and Mono atoms are all written upright, with no difference between
                // them, and Bold atoms are written bold.
                case MathAtom atom: Run(atom.Text, sb, atom.Font is MathFont.Roman or MathFont.Sans or MathFont.Mono, atom.Font == MathFont.Bold); break;
                case MathText text: Run(text.Text, sb, false, text.Font == MathFont.Bold, true); break;
                case MathStyled styled: Write(styled.Body, sb); break;
                case MathFrac frac:
                    // A barless fraction is a noBar m:f inside an m:d that sets no delimiter
                    // properties.
                    if (!frac.Bar) sb.Append("<m:d><m:e>");
                    sb.Append("<m:f>");
                    if (!frac.Bar) sb.Append("<m:fPr><m:type m:val=\"noBar\"/></m:fPr>");
                    Arg("num", frac.Numerator, sb); Arg("den", frac.Denominator, sb);
                    sb.Append("</m:f>");
                    if (!frac.Bar) sb.Append("</m:e></m:d>");
                    break;
                case MathSqrt sqrt:
                    sb.Append("<m:rad>");
                    // Without an index the degree is hidden, but an empty m:deg is still written
                    // before the body.
                    if (sqrt.Index == null) sb.Append("<m:radPr><m:degHide m:val=\"1\"/></m:radPr>");
                    Arg("deg", sqrt.Index, sb); Arg("e", sqrt.Body, sb);
                    sb.Append("</m:rad>");
                    break;
                // A named operator with Limits inside a scripts node becomes a function name with
                // a lower limit, which takes Sub, or Sup when Sub is null. The function's own m:e
                // is left empty.
                case MathScripts scripts when scripts.Base is MathBigOp opLimited && opLimited.Named && opLimited.Limits:
                    sb.Append("<m:func><m:fName><m:limLow><m:e>");
                    Run(opLimited.Text, sb, true);
                    sb.Append("</m:e>"); Arg("lim", scripts.Sub ?? scripts.Sup, sb);
                    sb.Append("</m:limLow></m:fName><m:e/></m:func>");
                    break;
                case MathScripts scripts:
                    string sName = scripts.Sub != null && scripts.Sup != null ? "sSubSup" : scripts.Sub != null ? "sSub" : "sSup";
                    sb.Append("<m:").Append(sName).Append('>');
                    Arg("e", scripts.Base, sb);
                    if (scripts.Sub != null) Arg("sub", scripts.Sub, sb);
                    if (scripts.Sup != null) Arg("sup", scripts.Sup, sb);
                    sb.Append("</m:").Append(sName).Append('>');
                    break;
                case MathBigOp bigop:
                    // Named big operators become an upright run; others become an n-ary with an
                    // empty body and hidden limits.
                    if (bigop.Named) Run(bigop.Text, sb, true);
                    else Nary(bigop, null, [], sb);
                    break;
                case MathFenced body:
                    Delimited(body.Left, body.Right, sb, () => Arg("e", body.Body, sb));
                    break;
                case MathMatrix matrix:
                    // With no delimiters the matrix is still wrapped in m:d, but with empty begin
                    // and end characters.
                    if (matrix.Left.Length == 0 && matrix.Right.Length == 0)
                    {
                        sb.Append("<m:d><m:dPr><m:begChr m:val=\"\"/><m:endChr m:val=\"\"/></m:dPr>");
                        Matrix();
                        sb.Append("</m:d>");
                    }
                    else Delimited(matrix.Left, matrix.Right, sb, Matrix);
                    void Matrix()
                    {
                        sb.Append("<m:e><m:m><m:mPr><m:mcs>");
                        for (int c = 0; c < matrix.ColumnCount; c++)
                            sb.Append("<m:mc><m:mcPr><m:count m:val=\"1\"/><m:mcJc m:val=\"")
                              .Append(matrix.AlignOf(c) switch { 'l' => "left", 'r' => "right", _ => "center" })
                              .Append("\"/></m:mcPr></m:mc>");
                        sb.Append("</m:mcs></m:mPr>");
                        foreach (var row in matrix.Rows)
                        {
                            sb.Append("<m:mr>");
                            // Each row is written as exactly ColumnCount cells. A short row is
                            // padded with empty m:e elements, and cells beyond ColumnCount are not
                            // written.
                            for (int c = 0; c < matrix.ColumnCount; c++) Arg("e", c < row.Count ? row[c] : null, sb);
                            sb.Append("</m:mr>");
                        }
                        sb.Append("</m:m></m:e>");
                    }
                    break;
                case MathAccent accent:
                    // overline and underline become m:bar, placed at the bottom when Under is set
                    // and at the top otherwise.
                    if (accent.Accent == "overline" || accent.Accent == "underline")
                    {
                        sb.Append("<m:bar><m:barPr><m:pos m:val=\"").Append(accent.Under ? "bot" : "top").Append("\"/></m:barPr>");
                        Arg("e", accent.Body, sb); sb.Append("</m:bar>");
                        break;
                    }
                    // Other accents map to combining characters, and any name not listed falls
                    // back to U+0303.
                    string ch = accent.Accent switch { "hat" or "widehat" => "\u0302", "bar" => "\u0305", "vec" => "\u20d7", "dot" => "\u0307", "ddot" => "\u0308", _ => "\u0303" };
                    sb.Append("<m:acc><m:accPr><m:chr m:val=\"").Append(ch).Append("\"/></m:accPr>");
                    Arg("e", accent.Body, sb); sb.Append("</m:acc>");
                    break;
                case MathSpace space:
                    // Em of 1 or more gives an em space U+2003, Em between 0 and 1 gives a thin
                    // space U+2009 (0.5 gives thin), and anything else gives an empty run.
                    Run(space.Em >= 1 ? "\u2003" : space.Em > 0 ? "\u2009" : string.Empty, sb);
                    break;
            }
        }

        private static void Delimited(string left, string right, StringBuilder sb, System.Action body)
        {
            // Writes the escaped begin and end characters, then lets the callback write the
            // content before the closing m:d.
            sb.Append("<m:d><m:dPr><m:begChr m:val=\"").Append(E(left)).Append("\"/><m:endChr m:val=\"").Append(E(right)).Append("\"/></m:dPr>");
            body();
            sb.Append("</m:d>");
        }
    }
}
