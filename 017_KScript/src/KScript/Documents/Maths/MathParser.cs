using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KScript.Runtime;

namespace KScript.Documents.Maths;

/// <summary>
/// Reads LaTeX-style maths notation into a tree of MathNodes before anything is drawn, so each renderer
/// decides how to draw a tree rather than reading the author's string again. A command KScript does
/// not know is an error, not text quietly set in italics.
/// </summary>
public sealed class MathParser
{
    readonly string text; int pos; int environmentDepth;
    /// <summary>
    /// A null formula reads as empty and parses to an empty row.
    /// </summary>
    MathParser(string text) { this.text = text ?? string.Empty; }

    /// <summary>The whole of a formula: spaces, symbols, the operators, \sqrt, \frac, ^ and _, \left \right, the accents,
    /// the font and text commands, and the environments (aligned, matrix, pmatrix, bmatrix, vmatrix, cases and array).</summary>
    public static MathNode Parse(string latex)
    {
        var parser = new MathParser(latex ?? string.Empty);
        var row = parser.ParseRow(false);
        // ParseRow(false) throws on a stray } and stops early only before \right or \end, because
        // & and row ends count only inside an environment. So any text left over here starts with
        // one of those two.
        if (parser.pos < parser.text.Length)
            throw parser.Error(parser.LooksAt(@"\right") ? @"\right has no \left before it." : @"\end has no \begin before it.");
        return Simplify(row);
    }

    /// <summary>What is wrong with a formula, said in KScript's own words, or null if KScript can draw it.</summary>
    public static string Check(string latex)
    {
        // Only KScriptException is turned into a message; any other exception propagates.
        try { Parse(latex); return null; }
        catch (KScriptException error) { return error.Message; }
    }

    KScriptException Error(string message)
        => new KScriptException($"In the maths '{Clip(text)}': {message}", "Math");


    /// <summary>
    /// 57 characters plus "..." keep a clipped formula at 60.
    /// </summary>
    static string Clip(string s) => s.Length <= 60 ? s : s.Substring(0, 57) + "...";

    /// <summary>
    /// A one-item row is returned as that item, so "x" gives an atom. An empty row stays an empty
    /// MathRow.
    /// </summary>
    static MathNode Simplify(MathRow row) => row.Items.Count == 1 ? row.Items[0] : row;

    // ------------------------------------------------------------------ reading

    bool AtEnd => pos >= text.Length;
    char Peek => pos < text.Length ? text[pos] : '\0';

    void SkipSpace(bool newlines = true)
    {
        while (pos < text.Length && char.IsWhiteSpace(text[pos]) && (newlines || text[pos] != '\n')) pos++;
    }

    /// <summary>A \\ or a line break ends a row inside an environment, where they separate its rows.</summary>
    bool AtRowEnd()
    {
        if (environmentDepth == 0) return false;
        return text[pos] == '\n' || (text[pos] == '\\' && pos + 1 < text.Length && text[pos + 1] == '\\');
    }

    MathRow ParseRow(bool stopAtClose)
    {
        var row = new MathRow();
        while (true)
        {
            // Inside an environment a line break ends a row, so only spaces and tabs are skipped
            // there. At the top level a line break is plain space.
            SkipSpace(environmentDepth == 0);
            if (AtEnd) break;
            var c = text[pos];
            if (c == '}') { if (stopAtClose) break; throw Error("there is a } without a { before it."); }
            // These stops leave pos on the &, \\, \right or \end. The caller (ParseEnvironment,
            // ParseFenced or Parse) consumes it or reports it.
            if ((c == '&' && environmentDepth > 0) || AtRowEnd()
                || (c == '\\' && (LooksAt(@"\right") || LooksAt(@"\end")))) break;
            var atom = ParseAtom();
            if (atom != null) { atom = ParseScripts(atom); row.Items.Add(atom); }
        }
        return row;
    }

    bool LooksAt(string command)
    {
        if (string.CompareOrdinal(text, pos, command, 0, command.Length) != 0) return false;
        int end = pos + command.Length;
        // The next character must not be a letter, so \rightarrow is not taken as \right, nor
        // \endgroup as \end.
        return end >= text.Length || !char.IsLetter(text[end]);
    }

    MathNode ParseScripts(MathNode atom)
    {
        MathNode sub = null, sup = null;
        while (true)
        {
            SkipSpace(environmentDepth == 0);
            if (AtEnd) break;
            var c = text[pos];
            // A ' right after an atom is ASCII for \prime: f'(x).
            if (c == '\'')
            {
                var marks = new StringBuilder();
                while (Peek == '\'') { marks.Append('\u2032'); pos++; }   // PRIME, two of them for ''
                sup = Append(sup, new MathAtom(marks.ToString(), AtomKind.Ord, @"\prime", MathFont.Normal));
                continue;
            }
            // \limits and \nolimits put a big operator's scripts above and below, or beside: \sum\limits_{n = 1}^{n}.
            if (c == '\\' && (LooksAt(@"\limits") || LooksAt(@"\nolimits")))
            {
                bool limits = LooksAt(@"\limits");
                // 7 and 9 are the lengths of \limits and \nolimits. After any atom other than a
                // big operator the word is consumed and has no effect.
                pos += limits ? 7 : 9;
                if (atom is MathBigOp big) big.Limits = limits;
                continue;
            }
            if (c != '^' && c != '_') break;
            pos++;
            var script = ParseArgument(c == '^' ? "a superscript" : "a subscript");
            if (c == '^')
            {
                // Primes and one ^ may be combined in either order: f''^3 and f^3' each give a
                // superscript row of primes and 3. After that the row is no longer a prime atom,
                // so a further ^ is an error.
                if (sup is MathAtom dash && dash.Command == @"\prime") { } // f'' and f^3 both, in that order
                else if (sup != null) throw Error("x^a^b has two superscripts. Group them: x^{ab}.");
                sup = Append(sup, script);
            }
            else
            {
                if (sub != null) throw Error("x_a_b has two subscripts. Group them: x_{ab}.");
                sub = script;
            }
        }
        // With no scripts the atom is returned unwrapped.
        return (sub == null && sup == null) ? atom : new MathScripts { Base = atom, Sub = sub, Sup = sup };
    }

    static MathNode Append(MathNode first, MathNode second)
        => first == null ? second : new MathRow { Items = { first, second } };

    /// <summary>The argument of ^, _, \frac, \sqrt and the accents: a group, a command, one digit, or one atom.</summary>
    MathNode ParseArgument(string what)
    {
        SkipSpace();
        // A & here means the argument was left out before the next cell.
        if (AtEnd || Peek == '}' || Peek == '&') throw Error(what + " is missing.");
        if (Peek == '{') return ParseGroup();
        // A command that draws nothing, such as \label, gives an empty row, so an argument is
        // never null.
        if (Peek == '\\') return ParseAtom() ?? new MathRow();
        // Only one digit is taken, so x^23 is x^2 followed by 3. ParseAtom would read all of 23 as
        // one number.
        if (char.IsDigit(Peek)) return new MathAtom(text[pos++].ToString(), AtomKind.Ord, null, MathFont.Normal);
        return ParseAtom();
    }

    MathNode ParseGroup()
    {
        pos++;                                       // {
        // The enclosing depth is saved and put back, so that after the group's } the surrounding
        // cell again stops at & and \\.
        int saved = environmentDepth;
        environmentDepth = 0;                        // a group is its own row: & and \\ don't end a cell inside one
        var row = ParseRow(true);
        environmentDepth = saved;
        Expect('}');
        return Simplify(row);
    }

    void Expect(char c)
    {
        if (Peek != c) throw Error(c == '}' ? "a { isn't closed with }." : $"'{c}' is missing.");
        pos++;
    }

    /// <summary>The contents of a {...} read raw, so \text{if } keeps its space.</summary>
    string ReadGroupText(string what)
    {
        SkipSpace();
        if (Peek != '{') throw Error(what + " needs {...} after it.");
        // Depth counts nested braces, and a backslash skips the character after it, so \{ and \}
        // do not count. For example, {a{b}c} gives a{b}c.
        int depth = 0, start = pos + 1;
        while (pos < text.Length)
        {
            if (text[pos] == '\\') { pos++; }
            else if (text[pos] == '{') depth++;
            else if (text[pos] == '}' && --depth == 0) { string inner = text.Substring(start, pos - start); pos++; return inner; }
            pos++;
        }
        throw Error("a { isn't closed with }.");
    }

    /// <summary>A command name: letters, or one punctuation character (\{ \} \| \, \; \! \% \$ \# \_).</summary>
    string ReadCommandName()
    {
        pos++;                                       // the backslash
        if (AtEnd) throw Error(@"it ends with a \.");
        int start = pos;
        // For \\ the name is a single backslash, which ParseCommand rejects outside an
        // environment.
        if (char.IsLetter(text[pos])) { while (pos < text.Length && char.IsLetter(text[pos])) pos++; }
        else pos++;                                  // one punctuation command name, or the \\ that starts a new line
        // \operatorname* is \operatorname with limits: the star goes with its name.
        if (pos < text.Length && text[pos] == '*' && text.Substring(start, pos - start) == "operatorname") pos++;
        return text.Substring(start, pos - start);
    }

    /// <summary>One atom, or null for a command that draws nothing.</summary>
    MathNode ParseAtom()
    {
        // Callers check AtEnd first, so text[pos] exists here.
        char c = text[pos];
        if (c == '{') return ParseGroup();
        if (c == '^' || c == '_') throw Error($"'{c}' needs something before it, such as x{c}2.");
        if (c == '&') throw Error("& only works inside an environment such as aligned or matrix.");
        if (c == '\\') return ParseCommand();
        // A number is one atom: 1.5 stays whole.
        if (char.IsDigit(c) || (c == '.' && pos + 1 < text.Length && char.IsDigit(text[pos + 1])))
        {
            int start = pos;
            while (pos < text.Length && (char.IsDigit(text[pos]) || (text[pos] == '.' && pos + 1 < text.Length && char.IsDigit(text[pos + 1])))) pos++;
            return new MathAtom(text.Substring(start, pos - start), AtomKind.Ord, null, MathFont.Normal);
        }
        // ~ becomes a space of width 1/3 that keeps "~" as its source.
        if (c == '~') { pos++; return new MathSpace(1.0 / 3.0, "~"); }
        pos++;
        // A character beyond the Basic Multilingual Plane is two C# characters, kept together as one atom.
        if (char.IsHighSurrogate(c) && pos < text.Length)
        {
            char low = text[pos++];
            return new MathAtom(string.Concat(new ReadOnlySpan<char>(in c), new ReadOnlySpan<char>(in low)), AtomKind.Ord, null, MathFont.Normal);
        }
        // A - is drawn as a minus sign.
        if (c == '-') return new MathAtom("−", AtomKind.Bin, "-", MathFont.Normal);
        string s = c.ToString();
        var kind = MathSymbols.KindOf(c);
        if (MathSymbols.CommandFor.TryGetValue(s, out var command))
        {
            // A character that stands for a command takes that command's kind, or is that big operator.
            if (MathSymbols.Symbols.TryGetValue(command.Substring(1), out var named)) kind = named.Kind;
            else if (MathSymbols.BigOps.TryGetValue(command.Substring(1), out var op)) return new MathBigOp(op.Glyph, command.Substring(1), op.Limits, false);
            return new MathAtom(s, kind, command, MathFont.Normal);
        }
        return new MathAtom(s, kind, null, MathFont.Normal);
    }

    MathNode ParseCommand()
    {
        string command = ReadCommandName();
        // Inside an environment the row loop stops before \\, so reaching this point means it came
        // outside one, or as an argument.
        if (command == "\\") throw Error(@"\\ starts a new line, which only works inside an environment such as aligned or matrix.");
        // The tables are tried in this order and the first match wins.
        if (MathSymbols.Spaces.TryGetValue(command, out double space)) return new MathSpace(space, "\\" + command);
        if (MathSymbols.Symbols.TryGetValue(command, out var symbol)) return new MathAtom(symbol.Glyph, symbol.Kind, "\\" + command, MathFont.Normal);
        if (MathSymbols.BigOps.TryGetValue(command, out var op)) return new MathBigOp(op.Glyph, command, op.Limits, false);
        if (MathSymbols.Functions.TryGetValue(command, out var roman)) return new MathBigOp(command, command, roman, true);
        if (MathSymbols.Ignored.Contains(command))
        {
            if (command == "label") ReadGroupText(@"\label");   // a \label{...} numbers an equation: nothing to draw
            return null;
        }
        if (MathSymbols.Accents.Contains(command))
            return new MathAccent { Accent = command, Body = ParseArgument(@"\" + command + "'s argument") };
        // \text reads its braces as letters and spaces, so \text{if } keeps its space.
        if (MathSymbols.TextCommands.Contains(command))
        {
            // Any other text command, \text among them, is set in Roman.
            var textFont = command == "textbf" ? MathFont.Bold : command == "textit" ? MathFont.Italic : command == "texttt" ? MathFont.Mono : command == "textsf" ? MathFont.Sans : MathFont.Roman;
            return new MathText(Unescape(ReadGroupText(@"\" + command)), textFont);
        }
        if (MathSymbols.Fonts.TryGetValue(command, out var font))
        {
            // A font command sets its argument's font and keeps its own name on the argument.
            var body = ParseArgument(@"\" + command + "'s argument");
            // SetFont reaches atoms through rows, script bases and nested font commands.
            // Subscripts, superscripts and other node types keep their font.
            SetFont(body, font);
            return Wrap(body, command);
        }
        switch (command)
        {
            case "frac": case "dfrac": case "tfrac": case "cfrac":
                return new MathFrac { Numerator = ParseArgument(@"\frac's numerator"), Denominator = ParseArgument(@"\frac's denominator"), Command = command };
            case "binom": case "dbinom": case "tbinom":
                return new MathFrac { Numerator = ParseArgument(@"\binom's top"), Denominator = ParseArgument(@"\binom's bottom"), Bar = false, Command = command };
            case "sqrt":
                MathNode index = null;
                SkipSpace();
                if (Peek == '[')
                {
                    // The first ] closes the index. The index is parsed as a formula of its own,
                    // so its errors quote only the index text.
                    int close = text.IndexOf(']', pos);
                    if (close < 0) throw Error(@"\sqrt[ isn't closed with ].");
                    index = Parse(text.Substring(pos + 1, close - pos - 1));
                    pos = close + 1;
                }
                return new MathSqrt { Body = ParseArgument(@"\sqrt's argument"), Index = index };
            case "left": return ParseFenced();
            case "begin": return ParseEnvironment();
            case "operatorname": case "operatorname*":
                return new MathBigOp(ReadGroupText(@"\operatorname"), @"operatorname", command.EndsWith("*"), true);
            case "right": throw Error(@"\right has no \left before it.");
            case "end": throw Error(@"\end has no \begin before it.");
        }
        throw Error(@"\" + command + " isn't a maths command KScript knows. See the list in the docs (Documents, Maths).");
    }

    /// <summary>Keeps the name of a font command (\mathbf ...) on the argument it styles.</summary>
    static MathNode Wrap(MathNode body, string command) => new MathStyled { Body = body, Command = command };

    static void SetFont(MathNode node, MathFont font)
    {
        if (node is MathAtom atom) atom.Font = font;
        else if (node is MathRow row) { foreach (var item in row.Items) SetFont(item, font); }
        else if (node is MathScripts scripts) SetFont(scripts.Base, font);
        else if (node is MathStyled styled) SetFont(styled.Body, font);
    }

    /// <summary>
    /// Only these six escapes are undone; any other backslash stays in the text.
    /// </summary>
    static string Unescape(string s) => s.Replace(@"\{", "{").Replace(@"\}", "}").Replace(@"\%", "%").Replace(@"\$", "$").Replace(@"\&", "&").Replace(@"\_", "_");

    /// <summary>A bracket after \left or \right, or the . that means none of them.</summary>
    string ReadDelimiter(string after)
    {
        SkipSpace();
        if (AtEnd) throw Error(@"\" + after + " needs a delimiter after it, such as ( or . for none.");
        if (Peek == '\\')
        {
            string name = ReadCommandName();
            if (MathSymbols.Symbols.TryGetValue(name, out var s) &&
                (s.Kind == AtomKind.Open || s.Kind == AtomKind.Close || name == "|" || name == "vert" || name == "Vert"))
                return s.Glyph;
            throw Error($@"\{name} can't follow \{after}. Use ( ) [ ] \{{ \}} | \| \langle \rangle, or . for none.");
        }
        char c = text[pos++];
        // The empty string means no delimiter is drawn on that side.
        if (c == '.') return string.Empty;
        if ("()[]|/".IndexOf(c) < 0) throw Error($@"'{c}' can't follow \{after}. Use ( ) [ ] \{{ \}} | \| \langle \rangle, or . for none.");
        return c.ToString();
    }

    MathNode ParseFenced()
    {
        string left = ReadDelimiter("left");
        var body = ParseRow(false);
        if (!LooksAt(@"\right")) throw Error(@"\left has no \right after it.");
        // 6 is the length of \right.
        pos += 6;
        string right = ReadDelimiter("right");
        return new MathFenced { Left = left, Right = right, Body = Simplify(body) };
    }

    MathNode ParseEnvironment()
    {
        // The name is trimmed, so \begin{ matrix } is matrix.
        string name = ReadGroupText(@"\begin").Trim();
        // Only the environments KScript can draw are accepted.
        if (!MathSymbols.Environments.Contains(name)) throw Error($@"\begin{{{name}}} isn't an environment KScript knows. Use matrix, pmatrix, bmatrix, vmatrix, cases, aligned or array.");
        var matrix = new MathMatrix { Environment = name };
        // Only l, c and r are kept from the column spec, so {c|l} gives c and l.
        if (name == "array") matrix.Columns = ReadGroupText(@"\begin{array}").Where(ch => ch == 'l' || ch == 'c' || ch == 'r').ToArray();
        environmentDepth++;
        var current = new List<MathNode>();
        while (true)
        {
            var cell = ParseRow(false);
            current.Add(Simplify(cell));
            if (AtEnd) throw Error($@"\begin{{{name}}} has no \end{{{name}}}.");
            if (Peek == '&') { pos++; continue; }
            if (Peek == '\n' || (Peek == '\\' && pos + 1 < text.Length && text[pos + 1] == '\\'))
            {
                // A line break is one character, and \\ is two.
                pos += Peek == '\n' ? 1 : 2;
                AddRow(matrix, current);
                current = new List<MathNode>();
                continue;
            }
            break;
        }
        if (Peek == '}') throw Error("there is a } without a { before it.");
        if (!LooksAt(@"\end")) throw Error(@"\right has no \left before it.");
        // 4 is the length of \end.
        pos += 4;
        string ended = ReadGroupText(@"\end").Trim();
        if (ended != name) throw Error($@"\begin{{{name}}} is closed with \end{{{ended}}}.");
        // The last row is added only after \end matches. AddRow drops it if every cell is empty,
        // so a\\b\\ has two rows.
        AddRow(matrix, current);
        environmentDepth--;
        return matrix;
    }

    /// <summary>A final empty row (a \\ with nothing after it) is no row.</summary>
    static void AddRow(MathMatrix matrix, List<MathNode> row)
    {
        // A row is kept if any cell holds something; one that is empty in every cell is dropped.
        if (!row.All(c => c is MathRow r && r.Items.Count == 0)) matrix.Rows.Add(row);
    }
}
