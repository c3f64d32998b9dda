/*
 * Turns a maths node tree into nested boxes measured in points, each holding a width, an ascent, a
 * descent and a list of drawing operations for text, lines and paths. Layout is the entry point,
 * and Node dispatches on the node type, passing down a font size and a style number: 0 for
 * display, 1 for text, 2 and 3 for the smaller script levels. Each layout method lays out its
 * children first, then places them in a new box at offsets and sets that box's extents; a negative
 * y is above the baseline. The colour and family fields are shared by every operation the instance
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Documents.Maths;

namespace KScript.Documents.Pdf;

/// <summary>A drawing operation in a laid-out box, which can be moved by an offset.</summary>
internal abstract class Op
{
    /// <summary>
    /// Returns the operation shifted by dx, dy; Delimiter adds the returned value rather than the
    /// receiver, so an implementation may hand back a new instance.
    /// </summary>
    public abstract Op Moved(double dx, double dy);
}

/// <summary>
/// Lays out a maths tree using the standard fonts.
/// </summary>
internal sealed class MathLayout
{
    /// <summary>
    /// Stamped on every text, line and path operation this instance creates.
    /// </summary>
    private readonly string colour;
    private readonly FontFamily family;

    private MathLayout(string colour, FontFamily family)
    {
        this.colour = colour;
        // A Mono family is replaced by Serif here, so monospace glyphs appear only when a node
        // asks for MathFont.Mono, which FaceFor and Node map to FontFamily.Mono directly.
        this.family = family == FontFamily.Mono ? FontFamily.Serif : family;
    }

    /// <summary>Lays out a tree, returning its box in points.</summary>
    public static MathBox Layout(MathNode node, double size, bool display,
        string colour = "#000000", FontFamily family = FontFamily.Serif)
        => new MathLayout(colour, family).Node(node, size, display ? 0 : 1);

    /// <summary>
    /// The scale is applied to the size already passed in, so nesting compounds: size 10 at style 1
    /// gives 7, and a script inside that at style 2 gives 7 × 0.72 = 5.04.
    /// </summary>
    private static double ScriptSize(double size, int style) => style < 2 ? 0.7 * size : 0.72 * size;
    /// <summary>
    /// Styles 0 and 1 step down to 2, and 2 and 3 step down to 3, so nesting never goes below style
    /// 3.
    /// </summary>
    private static int Smaller(int style) => style >= 2 ? 3 : 2;
    /// <summary>
    /// The math axis sits a quarter of the size above the baseline. Fractions, big operators,
    /// fences and matrices are centred on it, and they use -Axis as its y because up is negative.
    /// </summary>
    private static double Axis(double size) => 0.25 * size;

    /// <summary>
    /// The face a glyph is set in. Letters in the variable style are italic.
    /// </summary>
    private Face FaceFor(MathFont font, bool letter) => font switch
    {
        MathFont.Bold => new Face(family, true, false),
        MathFont.Italic => new Face(family, false, true),
        MathFont.Sans => new Face(FontFamily.Sans, false, false),
        MathFont.Mono => new Face(FontFamily.Mono, false, false),
        MathFont.Roman => new Face(family, false, false),
        _ => new Face(family, false, letter),
    };

    /// <summary>
    /// The glyphs in their standard font.
    /// </summary>
    private MathBox Glyphs(string text, Face face, double size)
    {
        // The ascent and descent are fixed shares of the size, not read from the glyphs: size 10
        // always gives 7.2 above and 2.2 below the baseline.
        var box = new MathBox { Ascent = 0.72 * size, Descent = 0.22 * size };
        double x = 0;
        // StandardFonts.Runs splits the text into runs that each have one font; every run is
        // placed on the baseline where the previous one ended.
        foreach (var (font, bytes, width) in StandardFonts.Runs(text, face, size))
        {
            box.Ops.Add(new TextOp
            {
                Font = font,
                Size = size,
                X = x,
                Y = 0,
                Bytes = bytes,
                Colour = colour,
            });
            x += width;
        }
        box.Width = x;
        return box;
    }

    private MathBox Node(MathNode node, double size, int style)
    {
        switch (node)
        {
            case MathRow r:
                return Row(r.Items, size, style);
            case MathAtom a:
                // This is true only for Ord atoms whose text is all ASCII letters. Passed as
                // FaceFor's letter argument, it selects italic under the default font, so x is
                // italic while digits and letters above 127 stay upright.
                var upright = a.Kind == AtomKind.Ord && a.Text.All(c => c < 128 && char.IsLetter(c));
                return Glyphs(a.Text, FaceFor(a.Font, upright), size);
            case MathText t:
                // Unlike atoms, text under the default font is never italic.
                var tf = t.Font switch
                {
                    MathFont.Bold => new Face(family, true, false),
                    MathFont.Italic => new Face(family, false, true),
                    MathFont.Mono => new Face(FontFamily.Mono, false, false),
                    MathFont.Sans => new Face(FontFamily.Sans, false, false),
                    _ => new Face(family, false, false),
                };
                return Glyphs(t.Text, tf, size);
            case MathStyled s:
                // The wrapper is laid out at the same size and style as its parent.
                return Node(s.Body, size, style);
            case MathFrac f:
                return Frac(f, size, style);
            case MathSqrt s:
                return Sqrt(s, size, style);
            case MathScripts sc:
                return Scripts(sc, size, style);
            case MathBigOp op:
                return BigOp(op, size, style);
            case MathFenced fa:
                // The body is laid out first because Fenced sizes the delimiters from its extents.
                return Fenced(Node(fa.Body, size, style), fa.Left, fa.Right, size);
            case MathMatrix mx:
                return Matrix(mx, size, style);
            case MathAccent ac:
                return Accent(ac, size, style);
            default:
                // Any node not matched above must be a MathSpace, or the cast throws; an Em of 1
                // at size 10 gives a 10 point gap with no height.
                return new MathBox { Width = ((MathSpace)node).Em * size };
        }
    }

    /// <summary>
    /// Gives the class used for inter-item spacing. A scripted item takes the class of its base,
    /// while fences and any other node count as Ord.
    /// </summary>
    private static AtomKind KindOf(MathNode n) => n switch
    {
        MathAtom a => a.Kind,
        MathBigOp => AtomKind.Op,
        MathScripts sc => KindOf(sc.Base),
        MathStyled s => KindOf(s.Body),
        MathFenced => AtomKind.Ord,
        _ => AtomKind.Ord,
    };

    private MathBox Row(List<MathNode> items, double size, int style)
    {
        var box = new MathBox();
        double x = 0;
        AtomKind? left = null;
        for (int i = 0; i < items.Count; i++)
        {
            // The class is worked out again for each item, because Row may reclassify a Bin and
            // the new class then becomes the left neighbour of the next item.
            var kind = KindOf(items[i]);
            // a Bin following a relation, binary operator or opening fence
            // is really a sign, so it sets as Ord, not binary
            if (kind == AtomKind.Bin && left is AtomKind.Bin or AtomKind.Rel or AtomKind.Open or AtomKind.Punct or AtomKind.Op or null)
                kind = AtomKind.Ord;
            // trailing sign is Ord, not binary
            if (kind == AtomKind.Bin && (i == items.Count - 1 || KindOf(items[i + 1]) is AtomKind.Rel or AtomKind.Close or AtomKind.Punct))
                kind = AtomKind.Ord;

            // Space is added only between items, never before the first. Space returns em units,
            // so a Bin gap at size 10 is 4/18 × 10 ≈ 2.22 points.
            if (left is AtomKind lk)
                x += Space(lk, kind, style) * size;

            var child = Node(items[i], size, style);
            // Every child sits on the row's baseline, and the row's extents are the maximum of its
            // children's.
            box.Add(child, x, 0);
            x += child.Width;
            box.Ascent = Math.Max(box.Ascent, child.Ascent);
            box.Descent = Math.Max(box.Descent, child.Descent);
            left = kind;
        }
        box.Width = x;
        // An empty row still gets a glyph's height, so an empty numerator or script keeps its
        // place.
        if (items.Count == 0)
        {
            box.Ascent = 0.72 * size;
            box.Descent = 0.22 * size;
        }
        return box;
    }

    // TeX's spacing table, in mu (1/18 em): binary operators get 4,
    // relations 5, punctuation 3, none of these in the script styles.
    private static double Space(AtomKind left, AtomKind right, int style)
    {
        // The tests run in order, so a Bin pair is settled before Rel is checked. Rel next to Rel
        // gives 0, Ord next to Ord falls through to 0, and the Op gaps of 3 mu apply even in
        // script styles.
        bool script = style >= 2;
        if (left == AtomKind.Bin || right == AtomKind.Bin) return script ? 0 : 4 / 18.0;
        if (left == AtomKind.Rel || right == AtomKind.Rel)
            return left == AtomKind.Rel && right == AtomKind.Rel ? 0 : script ? 0 : 5 / 18.0;
        if (left == AtomKind.Punct) return script ? 0 : 3 / 18.0;
        if (left == AtomKind.Op && right is AtomKind.Ord or AtomKind.Op) return 3 / 18.0;
        if (right == AtomKind.Op && left == AtomKind.Ord) return 3 / 18.0;
        return 0;
    }

    private MathBox Frac(MathFrac f, double size, int style)
    {
        // inline fractions shrink, display ones stay
        int childStyle = style == 0 ? 1 : Smaller(style);
        // For example, size 10 at style 1 sets both parts at style 2 and size 7, while at style 0
        // they stay at size 10 in style 1.
        double childSize = style == 0 ? size : ScriptSize(size, style);
        if (f.Command is "dfrac" or "dbinom" or "cfrac")
        {
            // These commands always use style 1 at full size, whatever the outer style.
            childStyle = 1;
            childSize = size;
        }

        var num = Node(f.Numerator, childSize, childStyle);
        var den = Node(f.Denominator, childSize, childStyle);

        // The rule is at least 0.4 points thick, otherwise 4.5% of the size, so size 10 gives
        // 0.45. A fraction without a bar has a rule of 0 and no gap for it.
        double rule = f.Bar ? Math.Max(0.4, size * 0.045) : 0;
        double gap = size * (style == 0 ? 0.16 : 0.1);
        double axis = Axis(size);

        // The wider part plus 0.1 size of padding on each side; both parts are centred in this
        // width.
        double width = Math.Max(num.Width, den.Width) + 2 * size * 0.1;
        var box = new MathBox { Width = width };
        // numerator and denominator sit a gap above and below the rule on the axis
        double numBaseline = -(axis + rule / 2 + gap + num.Descent);
        double denBaseline = -axis + rule / 2 + gap + den.Ascent;
        box.Add(num, (width - num.Width) / 2, numBaseline);
        box.Add(den, (width - den.Width) / 2, denBaseline);
        if (f.Bar)
        {
            // The rule is inset by 0.05 size at each end, so it overhangs the wider part by 0.05
            // size on each side.
            box.Ops.Add(new LineOp { X1 = size * 0.05, Y1 = -axis, X2 = width - size * 0.05, Y2 = -axis, Width = rule, Colour = colour });
        }
        // These extents cover the outer edges of both parts, so a Fenced wrapper for a binomial
        // spans all of it.
        box.Ascent = -(numBaseline) + num.Ascent;
        box.Descent = denBaseline + den.Descent;
        // a fraction without a bar is a binomial, set in parentheses
        return f.Bar ? box : Fenced(box, "(", ")", size);
    }

    private MathBox Sqrt(MathSqrt s, double size, int style)
    {
        var body = Node(s.Body, size, style);
        double rule = Math.Max(0.4, size * 0.045);
        double gap = size * 0.12;

        // Example with body ascent 7.2 at size 10: 7.2 + 1.2 + 0.225 = 8.625 points from the
        // baseline to the centre of the vinculum.
        double clear = body.Ascent + gap + rule / 2; // above the baseline

        double body2 = body.Descent;       // below the baseline
        // At size 10 with a body descent of 2.2: 4.5 + (8.625 + 2.2) × 0.12 ≈ 5.8, so taller
        // bodies get a wider sign.
        double h = size * 0.45 + (clear + body2) * 0.12; // width of the sign

        double idx = 0;
        MathBox index = null;
        if (s.Index != null)
        {
            // The index is set at half the size in style 3, whatever the outer style.
            index = Node(s.Index, size * 0.5, Smaller(3));
            // Extra room on the left is added only when the index is wider than 55% of the sign;
            // otherwise the index tucks into the sign's shoulder.
            idx = Math.Max(0, index.Width - h * 0.55);
        }

        var box = new MathBox { Width = idx + h + body.Width + size * 0.1 };
        double x = idx;                    // left edge, where the sign starts
        // the radical sign and its vinculum
        var inner = new PathOp { Width = rule, Colour = colour };
        // The y where the sign's left end starts. With the numbers above, 2.2 − 10.825 × 0.45 ≈
        // −2.67, a little above the baseline.
        double top = body2 - (clear + body2) * 0.45;
        // The path rises briefly, falls to the bottom of the body's descent, climbs to the
        // vinculum height and runs to the right edge of the box.
        inner.Parts.Add(('M', new double[] { x, top + rule }));
        inner.Parts.Add(('L', new double[] { x + h * 0.22, top - size * 0.04 }));
        inner.Parts.Add(('L', new double[] { x + h * 0.5, body2 }));
        inner.Parts.Add(('L', new double[] { x + h, -clear }));
        inner.Parts.Add(('L', new double[] { box.Width, -clear }));
        box.Ops.Add(inner);
        // A stroke 2.2 times thicker over the falling part gives the sign its heavy downstroke.
        box.Ops.Add(new LineOp { X1 = x + h * 0.22, Y1 = top - size * 0.04, X2 = x + h * 0.50, Y2 = body2, Width = rule * 2.2, Colour = colour });
        box.Add(body, x + h + size * 0.05, 0);
        box.Ascent = clear + rule;
        box.Descent = body2 + rule;
        if (index != null)
        {
            // The index's bottom sits 0.12 size above the sign's left end, and the box ascent
            // grows only if the index reaches higher than the vinculum.
            double iy = top - size * 0.12 - index.Descent;
            box.Add(index, Math.Max(0, x + h * 0.55 - index.Width), iy);
            box.Ascent = Math.Max(box.Ascent, -iy + index.Ascent);
        }
        return box;
    }

    private MathBox Scripts(MathScripts sc, double size, int style)
    {
        // limits over/under a big operator only in display style
        if (sc.Base is MathBigOp op && op.Limits && style == 0)
            return Limits(op, sc, size, style);

        var b = Node(sc.Base, size, style);
        double childSize = ScriptSize(size, style);
        int childStyle = Smaller(style);

        // The box starts with the base's extents; the scripts can only enlarge them.
        var box = new MathBox { Ascent = b.Ascent, Descent = b.Descent };
        box.Add(b, 0, 0);
        double width = b.Width;
        // TeX sets a math italic correction after a slanted glyph like f
        bool slanted = sc.Base is MathAtom t && t.Kind == AtomKind.Ord && t.Font == MathFont.Normal
            && t.Text.All(char.IsLetter);

        var sup = sc.Sup != null ? Node(sc.Sup, childSize, childStyle) : null;
        var sub = sc.Sub != null ? Node(sc.Sub, childSize, childStyle) : null;

        // superscript up at least 0.38 em, subscript down at least 0.18 em,
        // then moved apart until they clear each other by 0.12 em
        bool largeOp = sc.Base is MathBigOp bo && bo.Large;
        // Example at size 10, style 1, on a letter base of ascent 7.2 with scripts at size 7:
        // supRaise = max(3.8, 7.2 − 2.8) = 4.4 and subDrop = max(1.8, 2.2 − 2.1) = 1.8.
        double supRaise = sup == null ? 0 : Math.Max(0.38 * size, b.Ascent - childSize * (largeOp ? 0.6 : 0.4));
        double subDrop = sub == null ? 0 : Math.Max(0.18 * size, b.Descent - childSize * (largeOp ? 0.2 : 0.3));
        if (sup != null && sub != null)
        {
            // The space between the bottom of the superscript and the top of the subscript. With
            // the numbers above, 4.4 − 1.54 − (5.04 − 1.8) = −0.38, below the 1.2 limit, so each
            // moves by (1.2 + 0.38) / 2 = 0.79.
            double gap = supRaise - sup.Descent - (sub.Ascent - subDrop);
            if (gap < 0.12 * size)
            {
                double shift = (0.12 * size - gap) / 2;
                supRaise += shift;
                subDrop += shift;
            }
        }
        double slant = 0;
        if (sup != null)
        {
            box.Add(sup, width + (slanted ? 0.04 * size : 0), -supRaise);
            box.Ascent = Math.Max(box.Ascent, supRaise + sup.Ascent);
            slant = sup.Width + (slanted ? 0.04 * size : 0);
        }
        if (sub != null)
        {
            // Under a large operator the subscript is pulled left by 0.15 size, toward the glyph's
            // slanted lower part.
            box.Add(sub, width - (largeOp ? 0.15 * size : 0), subDrop);
            box.Descent = Math.Max(box.Descent, subDrop + sub.Descent);
            slant = Math.Max(slant, sub.Width - (largeOp ? 0.15 * size : 0));
        }
        // The width grows by the wider of the two scripts, counting their offsets, plus 0.03 size
        // of trailing space.
        box.Width = width + slant + 0.03 * size;
        return box;
    }

    private MathBox Limits(MathBigOp op, MathScripts sc, double size, int style)
    {
        // The limits use Smaller(1), which is style 2, and ScriptSize at style 0, which is 0.7 of
        // the size.
        var body = BigOp(op, size, style);
        double childSize = ScriptSize(size, style);
        var sup = sc.Sup != null ? Node(sc.Sup, childSize, Smaller(1)) : null;
        var sub = sc.Sub != null ? Node(sc.Sub, childSize, Smaller(1)) : null;

        // The operator and both limits are centred in the widest of the three.
        double width = Math.Max(body.Width, Math.Max(sup?.Width ?? 0, sub?.Width ?? 0));
        var box = new MathBox { Width = width, Ascent = body.Ascent, Descent = body.Descent };
        box.Add(body, (width - body.Width) / 2, 0);
        // Each limit is placed 0.12 size clear of the operator's extents.
        double gap = 0.12 * size;
        if (sup != null)
        {
            double y = -(body.Ascent + gap + sup.Descent);
            box.Add(sup, (width - sup.Width) / 2, y);
            box.Ascent = -y + sup.Ascent;
        }
        if (sub != null)
        {
            double y = body.Descent + gap + sub.Ascent;
            box.Add(sub, (width - sub.Width) / 2, y);
            box.Descent = y + sub.Descent;
        }
        return box;
    }

    private MathBox BigOp(MathBigOp op, double size, int style)
    {
        // named operators are ordinary text in the roman font
        if (op.Named) return Glyphs(op.Text, new Face(family, false, false), size);

        // op.Text must have at least one character here. A first character in this range gets the
        // larger scale and different vertical metrics.
        bool integral = op.Text[0] is >= (char)0x222B and <= (char)0x222E;
        // big operators are set larger in display style, integrals most of all
        double opSize = style == 0 ? size * (integral ? 1.9 : 1.55) : size * (integral ? 1.3 : 1.15);
        var glyph = Glyphs(op.Text, new Face(family, false, false), opSize);

        // the glyph is centred on the axis from its depth and height
        double nudge = integral ? -0.18 : -0.01;
        double cap = integral ? 0.77 : 0.71;
        // Example at size 10, display, non-integral: opSize 15.5 and shift = −2.5 + 0.35 × 15.5 =
        // 2.925. That gives an ascent of 8.08 and a descent of 3.08, whose midpoint, 2.5 above the
        // baseline, is the axis.
        double shift = -Axis(size) + (cap + nudge) / 2 * opSize;

        var box = new MathBox { Width = glyph.Width };
        box.Add(glyph, 0, shift);
        box.Ascent = cap * opSize - shift;
        box.Descent = -nudge * opSize + shift;
        if (op.Text[0] == (char)0x222E) // contour integral: a circle on the stem
        {
            // The circle is centred horizontally on the glyph and vertically on the axis, with a
            // radius of 0.09 of the operator size.
            box.Ops.Add(Circle(glyph.Width / 2, -Axis(size), opSize * 0.09, false, Math.Max(0.4, size * 0.04)));
        }
        return box;
    }

    // a circle drawn with cubic segments
    private PathOp Circle(double cx, double cy, double r, bool fill, double width = 0.5)
    {
        var path = new PathOp { Fill = fill, Width = width, Colour = colour };
        // The path starts at the rightmost point and draws four quarter arcs, going up first
        // because y grows downward.
        path.Parts.Add(('M', new double[] { cx + r, cy }));
        // c = (4/3) tan(pi/8), the standard cubic circle approximation
        const double c = 0.5523;
        path.Parts.Add(('C', new double[] { cx + r, cy - c * r, cx + c * r, cy - r, cx, cy - r }));
        path.Parts.Add(('C', new double[] { cx - c * r, cy - r, cx - r, cy - c * r, cx - r, cy }));
        path.Parts.Add(('C', new double[] { cx - r, cy + c * r, cx - c * r, cy + r, cx, cy + r }));
        path.Parts.Add(('C', new double[] { cx + c * r, cy + r, cx + r, cy + c * r, cx + r, cy }));
        return path;
    }

    // The delimiters span the body symmetrically about the axis, a little
    // taller than it, with a small gap on either side of the body.
    private MathBox Fenced(MathBox body, string left, string right, double size)
    {
        double axis = Axis(size);
        // The larger of the body's reach above and below the axis, plus 8%. For a body with ascent
        // 7.2 and descent 2.2 at size 10: max(4.7, 4.7) × 1.08 = 5.076.
        double half = Math.Max(body.Ascent - axis, body.Descent + axis) * 1.08;
        // Both delimiters get the same height, at least 0.95 size, so they match even when one of
        // them is empty.
        double height = Math.Max(size * 0.95, half * 2);
        var open = Delimiter(left, height, size);
        var close = Delimiter(right, height, size);
        double gap = size * 0.05;

        var box = new MathBox { Width = open.Width + gap + body.Width + gap + close.Width };
        box.Add(open, 0, 0);
        box.Add(body, open.Width + gap, 0);
        box.Add(close, open.Width + gap + body.Width + gap, 0);
        box.Ascent = Math.Max(body.Ascent, Math.Max(open.Ascent, close.Ascent));
        box.Descent = Math.Max(body.Descent, Math.Max(open.Descent, close.Descent));
        return box;
    }

    private MathBox Delimiter(string d, double height, double size)
    {
        double axis = Axis(size);
        // The box is symmetric about the axis, not the baseline, so its ascent exceeds its descent
        // by twice the axis.
        var box = new MathBox { Ascent = height / 2 + axis, Descent = height / 2 - axis };
        // An empty delimiter has zero width but keeps the extents, so the fence's height is still
        // counted.
        if (string.IsNullOrEmpty(d)) return box; // the invisible \left. \right.

        double line = Math.Max(0.4, size * 0.05); // rule thickness

        if (d is "⌊" or "⌋" or "⌈" or "⌉")
        {
            // a floor or ceiling: a vertical stroke and a short horizontal one
            double fw = 0.32 * size;
            bool opening = d is "⌊" or "⌈";
            bool bottom = d is "⌊" or "⌋";
            // The vertical stroke is 0.08 size in from the outer side, and the horizontal stroke
            // runs 0.18 size from it toward the body.
            double xv = opening ? size * 0.08 : fw - size * 0.08;
            double y0 = -box.Ascent, y1 = box.Descent;
            box.Ops.Add(new LineOp { X1 = xv, Y1 = y0, X2 = xv, Y2 = y1, Width = line, Colour = colour });
            double xh = opening ? xv + size * 0.18 : xv - size * 0.18;
            double yh = bottom ? y1 : y0;
            box.Ops.Add(new LineOp
            {
                X1 = xv, Y1 = yh,
                X2 = xh, Y2 = yh, Width = line, Colour = colour
            });
            box.Width = fw;
            return box;
        }
        if (d == "‖")
        {
            // double bar: two full-height vertical strokes
            box.Ops.Add(new LineOp { X1 = size * 0.1, Y1 = -box.Ascent, X2 = size * 0.1, Y2 = box.Descent, Width = line, Colour = colour });
            box.Ops.Add(new LineOp { X1 = size * 0.22, Y1 = -box.Ascent, X2 = size * 0.22, Y2 = box.Descent, Width = line, Colour = colour });
            box.Width = 0.32 * size;
            return box;
        }
        {
            // parens, brackets, braces, angles and bars are single glyphs,
            // stretched vertically to the delimiter's height
            string g = d switch
            {
                "⟨" => "〈",
                "⟩" => "〉",
                _ => d,
            };
            // The vertical stretch factor, never below 1, taking an unstretched glyph to be 0.86
            // size tall. A height of 10.152 at size 10 gives about 1.18.
            double target = Math.Max(1, height / (0.86 * size));
            var part = Glyphs(g, new Face(family, false, false), size);
            // This moves the glyph's baseline so that its stretched depth, 0.18 size times the
            // factor, ends at the delimiter's bottom. Example: 2.576 − 2.125 ≈ 0.45.
            double dy = box.Descent + -0.18 * size * target;
            foreach (var op in part.Ops)
            {
                var moved = op.Moved(0, dy);
                // Only text operations carry the stretch; any other operation is only moved.
                if (moved is TextOp t) t.StretchY = target;
                box.Ops.Add(moved);
            }
            box.Width = part.Width;
            return box;
        }
    }

    private MathBox Matrix(MathMatrix m, double size, int style)
    {
        // cells of the alignment environments keep display style,
        // all other cells are set in text style
        int rowStyle = (style == 0 && (m.Environment == "aligned" || m.Environment == "align"
            || m.Environment == "align*" || m.Environment == "split" || m.Environment == "gathered"))
            ? 0 : 1;
        int columns = m.ColumnCount;
        // Cells are laid out before measuring, and a row may have fewer cells than ColumnCount but
        // no more, since widths is sized by it.
        var cells = new List<List<MathBox>>(m.Rows.Select(r => r.Select(c => Node(c, size, rowStyle)).ToList()));

        var widths = new double[columns];
        foreach (var row in cells)
            for (int x = 0; x < row.Count; x++)
                widths[x] = Math.Max(widths[x], row[x].Width);

        // align environments pack each (right, left) pair with no gap between
        // its halves and 1.5 em between pairs
        bool aligned = m.AlignOf(0) == 'r' && m.AlignOf(1) == 'l' && m.Columns == null;
        // In an aligned layout the gap after column index 1, 3 and so on is 1.5 size and after
        // index 0, 2 and so on is 0; cases uses 1.0 size and everything else 0.8.
        double columnGap(int c) => aligned ? (c % 2 == 1 ? size * 1.5 : 0) : (m.Environment == "cases" ? size * 1.0 : size * 0.8);
        double rowGap = size * ((m.Environment == "cases") | aligned ? 0.35 : 0.3);
        // Each row is at least as tall and deep as a plain glyph, so an empty row still takes up
        // space.
        var height = cells.Select(r => Math.Max(size * 0.72, r.Count > 0 ? r.Max(b => b.Ascent) : size * 0.72))
            .ToList();
        var depth = cells.Select(r => Math.Max(size * 0.22, r.Count > 0 ? r.Max(b => b.Descent) : size * 0.22))
            .ToList();

        double total = height.Sum() + depth.Sum() + rowGap * Math.Max(0, cells.Count - 1);
        var box = new MathBox { Width = widths.Sum() + Enumerable.Range(0, Math.Max(0, columns - 1)).Sum(columnGap) };
        double axis = Axis(size);
        // Layout starts at the top edge, half the total height above the axis, and walks down row
        // by row.
        double y = -(total / 2 + axis); // centred on the axis

        for (int r = 0; r < cells.Count; r++)
        {
            // The row's baseline sits one row height below the current top.
            y += height[r];
            double x = 0;
            for (int c = 0; c < columns; c++)
            {
                if (c < cells[r].Count)
                {
                    var cell = cells[r][c];
                    double cx = m.AlignOf(c) switch
                    {
                        'l' => 0,
                        'r' => widths[c] - cell.Width,
                        _ => (widths[c] - cell.Width) / 2,
                    };
                    box.Add(cell, x + cx, y);
                }
                // A missing cell still advances x by its column width, so later cells stay in
                // their columns.
                x += widths[c] + (c < columns - 1 ? columnGap(c) : 0);
            }
            y += depth[r] + rowGap;
        }

        // the array is centred on the axis
        box.Ascent = total / 2 + axis;
        box.Descent = total / 2 - axis;

        // When neither fence is given the bare array is returned; otherwise Fenced wraps it as it
        // does any other body.
        if (m.Left.Length == 0 && m.Right.Length == 0) return box;
        // the fences sit at the centre, spanning the body - like a fenced expression
        return Fenced(box, m.Left, m.Right, size);
    }

    /// <summary>A mark over or under its body - accents, bars, tildes,
    /// underlines and over-arrows.</summary>
    private MathBox Accent(MathAccent ac, double size, int style)
    {
        var body = Node(ac.Body, size, style);
        var box = new MathBox { Width = body.Width, Ascent = body.Ascent, Descent = body.Descent };
        box.Add(body, 0, 0);

        double rule = Math.Max(0.4, size * 0.045);
        // The mark's y sits 0.1 size above the body, but never lower than 0.6 size above the
        // baseline. With ascent 7.2 at size 10 it is −8.2.
        double above = -(Math.Max(body.Ascent, size * 0.5) + size * 0.1);   // over
        double x = body.Width / 2;
        // a single italic letter carries a slant correction, as in ^
        double italicCorrection = ac.Body is MathAtom t && t.Font == MathFont.Normal
            && t.Text.All(char.IsLetter) ? size * 0.05 : 0;
        x += italicCorrection;

        switch (ac.Accent)
        {
            case "underline":
                // The underline sits 0.1 size below the body's descent. The early return leaves
                // the ascent as the body's.
                box.Ops.Add(new LineOp { X1 = 0, Y1 = body.Descent + size * 0.1, X2 = body.Width, Y2 = body.Descent + size * 0.1,
                    Width = rule, Colour = colour });
                box.Descent = body.Descent + size * 0.15;
                return box;
            case "bar":
            case "overline":
                // A bar is at most 0.5 size wide and centred on the corrected centre, while an
                // overline spans the full body width.
                box.Ops.Add(new LineOp { X1 = (ac.Accent == "bar" ? x - Math.Min(body.Width, size * 0.5) / 2 : 0), Y1 = above,
                    X2 = (ac.Accent == "bar" ? x + Math.Min(body.Width, size * 0.5) / 2 : body.Width), Y2 = above, Width = rule, Colour = colour });
                break;
            case "vec":
                // The arrow is at least 0.5 size wide, with a two-stroke head at its right end.
                double wv = Math.Max(body.Width, size * 0.5) / 2;
                box.Ops.Add(new LineOp { X1 = x - wv, Y1 = above, X2 = x + wv, Y2 = above, Width = rule, Colour = colour });
                var head = new PathOp { Width = rule, Colour = colour };
                head.Parts.Add(('M', new double[] { x + wv - size * 0.12, above - size * 0.08 }));
                head.Parts.Add(('L', new double[] { x + wv, above }));
                head.Parts.Add(('L', new double[] { x + wv - size * 0.12, above + size * 0.08 }));
                box.Ops.Add(head);
                break;
            case "dot":
            case "ddot":
                // One dot sits at the centre; a double dot places its two dots 0.1 size either
                // side of it.
                box.Ops.Add(Circle(x - (ac.Accent == "ddot" ? size * 0.1 : 0), above, size * 0.045, true));
                if (ac.Accent == "ddot") box.Ops.Add(Circle(x + size * 0.1, above, size * 0.045, true));
                break;
            case "widetilde":
            case "tilde":
                // A plain tilde is 0.4 size wide, while a wide tilde spans the body's width, and
                // both are drawn as a single cubic wave.
                double tw = (ac.Accent == "widetilde" ? Math.Max(body.Width, size * 0.4) : size * 0.4) / 2;
                var wave = new PathOp { Width = rule, Colour = colour };
                wave.Parts.Add(('M', new double[] { x - tw, above + size * 0.03 }));
                wave.Parts.Add(('C', new double[] { x - tw / 2, above - size * 0.12, x + tw / 2, above + size * 0.12, x + tw, above - size * 0.03 }));
                box.Ops.Add(wave);
                break;
            default:
                // Any accent name not handled above draws a hat, 0.36 size wide or, for widehat,
                // at least the body's width.
                double w = (ac.Accent == "widehat" ? Math.Max(body.Width, size * 0.4) : size * 0.36) / 2;
                var hat = new PathOp { Width = rule, Colour = colour };
                hat.Parts.Add(('M', new double[] { x - w, above + size * 0.06 }));
                hat.Parts.Add(('L', new double[] { x, above - size * 0.08 }));
                hat.Parts.Add(('L', new double[] { x + w, above + size * 0.06 }));
                box.Ops.Add(hat);
                break;
        }
        // The ascent covers the mark plus 0.12 size. In the example above, 8.2 + 1.2 = 9.4.
        box.Ascent = Math.Max(body.Ascent, -above + size * 0.12);
        return box;
    }
}
