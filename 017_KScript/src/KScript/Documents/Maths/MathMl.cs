/*
 * Converts a math node tree into a MathML presentation string. A recursive switch over the node
 * types appends to one shared StringBuilder, calling Row where an argument must be a single
 * element and Atom where a token tag has to be chosen. All text passes through E before it is
 * written. Node types the switch does not match add nothing, and a styled node keeps only its
 * body.
 */
using KScript.Documents.Text;
using System.Linq;
using System.Security;
using System.Text;

namespace KScript.Documents.Maths
{
    /// <summary>
    /// Writes MathML presentation markup for a math tree.
    /// </summary>
    public static class MathMl
    {
        /// <summary>
        /// When display is true the root gets display="block"; otherwise the attribute is left out
        /// and the formula stays inline.
        /// </summary>
        public static string Write(MathNode node, bool display)
        {
            StringBuilder sb = new();
            sb.Append("<math xmlns=\"http://www.w3.org/1998/Math/MathML\"")
              .Append(display ? " display=\"block\"" : string.Empty).Append('>');
            Write(node, sb);
            sb.Append("</math>");
            return sb.ToString();
        }

        /// <summary>
        /// Runs text through XmlChars.Clean, then SecurityElement.Escape, which replaces XML
        /// special characters such as &lt; and &amp; with entities.
        /// </summary>
        private static string E(string s) => SecurityElement.Escape(XmlChars.Clean(s));

        /// <summary>
        /// Wraps a node in mrow so it counts as one argument. Elements such as mfrac, mroot and
        /// msub take a fixed number of children, and a flattened MathRow would otherwise add
        /// several.
        /// </summary>
        private static void Row(MathNode node, StringBuilder sb)
        {
            sb.Append("<mrow>");
            Write(node, sb);
            sb.Append("</mrow>");
        }

        private static void Write(MathNode node, StringBuilder sb)
        {
            switch (node)
            {
                case MathRow row:
                    // Children of a row are written inline with no mrow, so a row used as an
                    // argument has to go through Row.
                    foreach (MathNode child in row.Items) Write(child, sb);
                    break;
                case MathAtom atom:
                    Atom(atom, sb);
                    break;
                case MathText text:
                    sb.Append("<mtext>").Append(E(text.Text)).Append("</mtext>");
                    break;
                case MathStyled styled:
                    Write(styled.Body, sb);
                    break;
                case MathFrac frac:
                    // A fraction without a bar is written as a zero-thickness mfrac between
                    // parenthesis operators, all inside one mrow.
                    if (!frac.Bar) sb.Append("<mrow><mo>(</mo>");
                    sb.Append(frac.Bar ? "<mfrac>" : "<mfrac linethickness=\"0\">");
                    Row(frac.Numerator, sb);
                    Row(frac.Denominator, sb);
                    sb.Append("</mfrac>");
                    if (!frac.Bar) sb.Append("<mo>)</mo></mrow>");
                    break;
                case MathSqrt sqrt:
                    // msqrt accepts any number of children, so its body needs no Row; mroot takes
                    // the base and then the index, each wrapped.
                    if (sqrt.Index == null) { sb.Append("<msqrt>"); Write(sqrt.Body, sb); sb.Append("</msqrt>"); }
                    else { sb.Append("<mroot>"); Row(sqrt.Body, sb); Row(sqrt.Index, sb); sb.Append("</mroot>"); }
                    break;
                case MathScripts scripts:
                    bool limits = scripts.Base is MathBigOp baseOp && baseOp.Limits;
                    // Example: a big-operator base with Limits and both Sub and Sup gives
                    // munderover, while an ordinary base with only Sup gives msup.
                    string tag = scripts.Sub != null && scripts.Sup != null
                        ? (limits ? "munderover" : "msubsup")
                        : scripts.Sub != null ? (limits ? "munder" : "msub")
                        : limits ? "mover" : "msup";
                    sb.Append('<').Append(tag).Append('>');
                    Row(scripts.Base, sb);
                    // Sub is appended before Sup, which matches the child order (base, sub or
                    // under, sup or over) of each chosen element.
                    if (scripts.Sub != null) Row(scripts.Sub, sb);
                    if (scripts.Sup != null) Row(scripts.Sup, sb);
                    sb.Append("</").Append(tag).Append('>');
                    break;
                case MathBigOp op:
                    // Named operators become an identifier followed by the invisible function
                    // application operator U+2061; symbol operators become an mo marked largeop.
                    if (op.Named) sb.Append("<mi>").Append(E(op.Text)).Append("</mi><mo>&#x2061;</mo>");
                    else sb.Append("<mo largeop=\"true\">").Append(op.Text).Append("</mo>");
                    break;
                case MathFenced body:
                    sb.Append("<mrow><mo stretchy=\"true\">").Append(E(body.Left)).Append("</mo>");
                    Write(body.Body, sb);
                    sb.Append("<mo stretchy=\"true\">").Append(E(body.Right)).Append("</mo></mrow>");
                    break;
                case MathMatrix matrix:
                    sb.Append("<mrow>");
                    // Delimiters are written only when non-empty, so a matrix with neither one is
                    // just the mtable inside an mrow.
                    if (matrix.Left.Length > 0) sb.Append("<mo stretchy=\"true\">").Append(E(matrix.Left)).Append("</mo>");
                    sb.Append("<mtable");
                    int columns = matrix.ColumnCount;
                    // One alignment word per column comes from AlignOf: 'l' gives left, 'r' gives
                    // right and anything else gives center, so columns l, c, r read "left center
                    // right".
                    sb.Append(" columnalign=\"").Append(string.Join(" ", Enumerable.Range(0, columns).Select(c =>
                        matrix.AlignOf(c) switch { 'l' => "left", 'r' => "right", _ => "center" }))).Append('"');
                    if (matrix.Environment is "aligned" or "align" or "align*" or "split") sb.Append(" columnspacing=\"0\"");
                    sb.Append('>');
                    foreach (var row in matrix.Rows)
                    {
                        sb.Append("<mtr>");
                        foreach (MathNode cell in row) { sb.Append("<mtd>"); Write(cell, sb); sb.Append("</mtd>"); }
                        sb.Append("</mtr>");
                    }
                    sb.Append("</mtable>");
                    if (matrix.Right.Length > 0) sb.Append("<mo stretchy=\"true\">").Append(E(matrix.Right)).Append("</mo>");
                    sb.Append("</mrow>");
                    break;
                case MathAccent accent:
                    string a = accent.Under ? "munder" : "mover";
                    sb.Append('<').Append(a).Append(accent.Under ? " accentunder=\"true\">" : " accent=\"true\">");
                    Row(accent.Body, sb);
                    // The accent stretches when its name starts with "wide" or ends with "line":
                    // "widehat" and "overline" stretch, while "hat" and "dot" do not.
                    sb.Append("<mo stretchy=\"").Append(accent.Accent.StartsWith("wide", System.StringComparison.Ordinal) || accent.Accent.EndsWith("line", System.StringComparison.Ordinal) ? "true" : "false")
                      .Append("\">").Append(E(accent.Character)).Append("</mo></").Append(a).Append('>');
                    break;
                case MathSpace space:
                    sb.Append("<mspace width=\"").Append(Units.N(space.Em)).Append("em\"/>");
                    break;
            }
        }

        private static void Atom(MathAtom a, StringBuilder sb)
        {
            // Only these four fonts set mathvariant; any other font leaves the default. The
            // variant goes on mn and mi but never on mo.
            string style = a.Font switch
            {
                MathFont.Bold => " mathvariant=\"bold\"",
                MathFont.Roman => " mathvariant=\"normal\"",
                MathFont.Sans => " mathvariant=\"sans-serif\"",
                MathFont.Mono => " mathvariant=\"monospace\"",
                _ => string.Empty
            };
            // An ordinary atom whose first character is a letter or has a code point above 880
            // becomes mi, numbers become mn and everything else becomes mo. Open and Close atoms
            // are marked non-stretchy so brackets keep their size.
            if (a.IsNumber) sb.Append("<mn").Append(style).Append('>').Append(E(a.Text)).Append("</mn>");
            else if (a.Kind is AtomKind.Ord && (char.IsLetter(a.Text[0]) || a.Text[0] > 880))
                sb.Append("<mi").Append(style).Append('>').Append(E(a.Text)).Append("</mi>");
            else sb.Append("<mo").Append(a.Kind is AtomKind.Open or AtomKind.Close ? " stretchy=\"false\"" : string.Empty).Append('>').Append(E(a.Text)).Append("</mo>");
        }
    }
}
