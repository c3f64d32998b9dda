/*
 * Turns a MathNode tree back into LaTeX source. The public Write starts one StringBuilder, and the
 * private Write recurses through it, switching on the node type. Group wraps a child in braces so
 * that a fraction part, script, accent or styled body is always a single TeX argument. Atoms turn
 * their glyphs back into commands through MathSymbols.CommandFor. Space adds a blank before an
 * atom when a command name would otherwise run into it. Delimiter maps the glyphs of a fenced
 * group to forms that \left and \right accept.
 */
using KScript.Documents.Export;
using System.Text;

namespace KScript.Documents.Maths;

/// <summary>
/// Write a parsed formula back as LaTeX source, with single spacing and grouping
/// made explicit so parenthesising never changes meaning.
/// </summary>
public static class MathLatex
{
    public static string Write(MathNode node)
    {
        StringBuilder sb = new();
        Write(node, sb);
        // Trim removes the trailing blank a MathSpace leaves when its command ends in a letter, so
        // a lone \quad returns "\quad" rather than "\quad ".
        return sb.ToString().Trim();
    }

    /// <summary>
    /// The braces make the child one argument, so "\frac{a+b}{c}" keeps a+b together even when the
    /// child is a row of several items.
    /// </summary>
    private static void Group(MathNode node, StringBuilder sb)
    {
        sb.Append('{');
        Write(node, sb);
        sb.Append('}');
    }

    private static void Write(MathNode node, StringBuilder sb)
    {
        switch (node)
        {
            case MathRow row:
                // Row items are written back to back with no separator; only Space, run per atom,
                // keeps a command such as \alpha from fusing with a following letter.
                foreach (MathNode n in row.Items)
                {
                    Write(n, sb);
                }

                break;
            case MathAtom atom:
                {
                    // An explicit Command wins, then the reverse glyph lookup, then the raw text;
                    // e.g. an atom with Text "α" and no Command becomes "\alpha", while "x" stays
                    // "x".
                    string glyph = atom.Command ?? (MathSymbols.CommandFor.TryGetValue(atom.Text, out string? c) ? c : atom.Text);
                    if (atom.Command == "\\prime")
                    {
                        // A prime atom is written as apostrophes, one for each character of its
                        // Text, rather than as \prime.
                        glyph = new string('\'', atom.Text.Length);
                    }
                    else if (glyph.Length == 1 && "{}%$#&_".IndexOf(glyph[0]) >= 0)
                    {
                        // A single TeX special character gets a backslash, so "%" becomes "\%"
                        // instead of starting a comment and "_" becomes "\_" instead of a
                        // subscript.
                        glyph = "\\" + glyph;
                    }

                    // Space has to run before the append because it inspects what is already in
                    // the builder.
                    Space(sb, glyph);
                    sb.Append(glyph);
                    break;
                }
            case MathText text:
                {
                    string cmd = text.Font switch
                    {
                        MathFont.Bold => "\\textbf",
                        MathFont.Italic => "\\textit",
                        MathFont.Mono => "\\texttt",
                        MathFont.Sans => "\\textsf",
                        _ => "\\text"
                    };
                    // The text goes through LatexText.Escape before it is put inside the braces;
                    // Roman, and any font not listed, falls back to plain \text.
                    sb.Append(cmd).Append('{').Append(LatexText.Escape(text.Text)).Append('}');
                    break;
                }
            case MathStyled styled:
                sb.Append('\\').Append(styled.Command);
                Group(styled.Body, sb);
                break;
            case MathFrac frac:
                sb.Append('\\').Append(frac.Command);
                Group(frac.Numerator, sb);
                Group(frac.Denominator, sb);
                break;
            case MathSqrt sqrt:
                sb.Append("\\sqrt");
                if (sqrt.Index is not null)
                {
                    // The index is rendered by the public Write into its own trimmed string,
                    // giving e.g. \sqrt[3]{x}.
                    sb.Append('[').Append(Write(sqrt.Index)).Append(']');
                }
                Group(sqrt.Body, sb);
                break;
            case MathScripts scripts:
                {
                    if (scripts.Base is MathScripts or MathFrac or MathRow { Items.Count: not 1 }
                        || scripts.Base is MathRow { Items.Count: 1 } one && one.Items[0] is MathScripts or MathFrac)
                    {
                        // a base that already carries scripts, a fraction, or a row that is
                        // empty, has several items or holds one such item is grouped off so
                        // the new scripts attach to all of it
                        Group(scripts.Base, sb);
                    }
                    else
                    {
                        // A plain base is written bare, so x with sub i and sup 2 gives x_{i}^{2};
                        // a base that is itself x^{2}, with sup 3, takes the Group branch and
                        // gives {x^{2}}^{3}.
                        Write(scripts.Base, sb);
                    }

                    // x'' is the same as x^{''}, so any run of primes at the start of
                    // the superscript is written as apostrophes after the base
                    MathNode? sup = scripts.Sup;
                    // Trace: Sup is a row [prime "′", k], so one apostrophe is written and sup
                    // becomes a new row [k]; its first item is no prime, the loop ends, and ^{k}
                    // follows, giving f'^{k}. A lone prime atom sets sup to null, so no ^ is
                    // written.
                    while (sup is MathAtom { Command: "\\prime" }
                        || sup is MathRow { Items.Count: > 0 } row2 && row2.Items[0] is MathAtom { Command: "\\prime" })
                    {
                        MathAtom prime = (MathAtom)(sup is MathRow row1 ? row1.Items[0] : sup);
                        sb.Append('\'', prime.Text.Length);
                        if (sup is MathRow r2 && r2.Items.Count > 1)
                        {
                            // A new row is built from the remaining items, so the node's own Sup
                            // row is left as it is.
                            MathRow rest = new();
                            rest.Items.AddRange(r2.Items.Skip(1));
                            sup = rest;
                        }
                        else
                        {
                            sup = null;
                        }
                    }

                    // The subscript is written before the superscript, after any primes, e.g.
                    // x'_{i}^{2}.
                    if (scripts.Sub is not null)
                    {
                        sb.Append('_');
                        Group(scripts.Sub, sb);
                    }
                    if (sup is not null)
                    {
                        sb.Append('^');
                        Group(sup, sb);
                    }
                    break;
                }
            case MathBigOp op:
                // "operatorname" is compared without a backslash; with Limits it gets the star,
                // e.g. \operatorname*{argmax}. Any other command is written as a backslash plus
                // the name, with no argument.
                sb.Append(op.Command == "operatorname"
                    ? "\\operatorname" + (op.Limits ? "*" : string.Empty) + '{' + op.Text + '}'
                    : '\\' + op.Command);
                break;
            case MathFenced fenced:
                // The blank after the left delimiter keeps a command delimiter such as \langle
                // from merging with a body that starts with a letter; an empty delimiter is
                // written as "." by Delimiter.
                sb.Append("\\left").Append(Delimiter(fenced.Left)).Append(' ');
                Write(fenced.Body, sb);
                sb.Append(" \\right").Append(Delimiter(fenced.Right));
                break;
            case MathMatrix matrix:
                {
                    // align and align* are top-level environments that cannot sit inside math, so
                    // both are written as aligned; every other name passes through unchanged.
                    string env = matrix.Environment == "align" || matrix.Environment == "align*" ? "aligned" : matrix.Environment;
                    sb.Append("\\begin{").Append(env).Append('}');
                    if (matrix.Columns is not null)
                    {
                        // The column characters, e.g. lcr, become the environment's argument
                        // {lcr}.
                        sb.Append('{').Append(new string(matrix.Columns)).Append('}');
                    }

                    for (int r = 0; r < matrix.Rows.Count; r++)
                    {
                        // Rows are separated by " \\ " and cells by " & ", so a 2×2 pmatrix of a,
                        // b, c, d gives "\begin{pmatrix} a & b \\ c & d \end{pmatrix}"; an empty
                        // Rows list gives "\begin{pmatrix} \end{pmatrix}".
                        sb.Append(r == 0 ? " " : " \\\\ ");
                        for (int c = 0; c < matrix.Rows[r].Count; c++)
                        {
                            if (c > 0)
                            {
                                sb.Append(" & ");
                            }

                            Write(matrix.Rows[r][c], sb);
                        }
                    }

                    sb.Append(" \\end{").Append(env).Append('}');
                    break;
                }
            case MathAccent acc:
                sb.Append('\\').Append(acc.Accent);
                Group(acc.Body, sb);
                break;
            case MathSpace space:
                // "~" is written as is. Any other command gets a trailing blank when it ends in a
                // letter, so "\quad" is followed by a space while "\," is not.
                sb.Append(space.Command == "~" ? "~" : space.Command + (char.IsLetter(space.Command[^1]) ? " " : string.Empty));
                break;
        }
    }

    /// <summary>
    /// Put a space before the next piece when it starts with a letter and the text so
    /// far ends in a command name, so the two do not merge into one command name
    /// (\alpha b rather than \alphab).
    /// </summary>
    private static void Space(StringBuilder sb, string next)
    {
        // Nothing precedes the first piece, and an empty glyph cannot merge with anything.
        if (sb.Length == 0 || next.Length == 0)
        {
            return;
        }

        int end = sb.Length - 1;
        // The loop walks back over the trailing run of letters, and a blank is added only if that
        // run follows a backslash. So "\alpha" + "b" gives "\alpha b"; "ab" + "c" walks to -1 and
        // adds nothing; "\alpha" + "2" is left alone because a digit ends a command name.
        if (char.IsLetter(sb[end]) && char.IsLetter(next[0]))
        {
            while (end >= 0 && char.IsLetter(sb[end]))
            {
                end--;
            }

            if (end >= 0 && sb[end] == '\\')
            {
                sb.Append(' ');
            }
        }
    }

    /// <summary>
    /// An empty side becomes ".", TeX's invisible delimiter for \left. and \right.; braces are
    /// escaped, the listed Unicode brackets map to commands, and anything else, such as "(" or "|",
    /// is used as is.
    /// </summary>
    private static string Delimiter(string d) => d switch
    {
        "" => ".",
        "{" => "\\{",
        "}" => "\\}",
        "⟨" => "\\langle",
        "⟩" => "\\rangle",
        "⌊" => "\\lfloor",
        "⌋" => "\\rfloor",
        "⌈" => "\\lceil",
        "⌉" => "\\rceil",
        "‖" => "\\|",
        _ => d
    };
}
