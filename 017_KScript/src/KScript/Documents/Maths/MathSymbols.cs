/*
 * Holds the lookup tables that map TeX command names, stored without the backslash, to display
 * glyphs and atom classes, big-operator limit flags, function limit flags, space widths in em (the
 * small spaces as eighteenths of an em) and fonts. It also holds name sets for accents, text
 * commands, environments and commands that produce nothing. All are static readonly and are filled
 * once, when the class is first used. C# runs static field initializers in declaration order,
 * which is why CommandFor, filled by BuildCommandFor from Symbols and BigOps, is declared after
 * them. MathLatex reads CommandFor to turn glyphs back into commands, and KindOf gives the atom
 * class of a single character.
 */
namespace KScript.Documents.Maths;

/// <summary>
/// TeX symbol and operator tables. A faithful small TeX-math vocabulary: Greek
/// letters, big operators, relations, delimiters, function names and the font
/// switches. Each symbol renders to a single display glyph; grouped commands like
/// \frac{}{} are handled by the parser.
/// </summary>
internal static class MathSymbols
{
    /// <summary>name → (display glyph, atom class)</summary>
    public static readonly Dictionary<string, (string Glyph, AtomKind Kind)> Symbols = new(StringComparer.Ordinal)
    {
        // lowercase Greek
        ["alpha"] = ("α", AtomKind.Ord),
        ["beta"] = ("β", AtomKind.Ord),
        ["gamma"] = ("γ", AtomKind.Ord),
        ["delta"] = ("δ", AtomKind.Ord),
        ["epsilon"] = ("ε", AtomKind.Ord),
        ["varepsilon"] = ("ε", AtomKind.Ord),
        ["zeta"] = ("ζ", AtomKind.Ord),
        ["eta"] = ("η", AtomKind.Ord),
        ["theta"] = ("θ", AtomKind.Ord),
        ["vartheta"] = ("ϑ", AtomKind.Ord),
        ["iota"] = ("ι", AtomKind.Ord),
        ["kappa"] = ("κ", AtomKind.Ord),
        ["lambda"] = ("λ", AtomKind.Ord),
        ["mu"] = ("μ", AtomKind.Ord),
        ["nu"] = ("ν", AtomKind.Ord),
        ["xi"] = ("ξ", AtomKind.Ord),
        ["pi"] = ("π", AtomKind.Ord),
        ["varpi"] = ("ϖ", AtomKind.Ord),
        ["rho"] = ("ρ", AtomKind.Ord),
        ["varrho"] = ("ρ", AtomKind.Ord),
        ["sigma"] = ("σ", AtomKind.Ord),
        ["varsigma"] = ("ς", AtomKind.Ord),
        ["tau"] = ("τ", AtomKind.Ord),
        ["upsilon"] = ("υ", AtomKind.Ord),
        ["phi"] = ("ϕ", AtomKind.Ord),
        ["varphi"] = ("φ", AtomKind.Ord),
        ["chi"] = ("χ", AtomKind.Ord),
        ["psi"] = ("ψ", AtomKind.Ord),
        ["omega"] = ("ω", AtomKind.Ord),

        // uppercase Greek
        ["Gamma"] = ("Γ", AtomKind.Ord),
        ["Delta"] = ("Δ", AtomKind.Ord),
        ["Theta"] = ("Θ", AtomKind.Ord),
        ["Lambda"] = ("Λ", AtomKind.Ord),
        ["Xi"] = ("Ξ", AtomKind.Ord),
        ["Pi"] = ("Π", AtomKind.Ord),
        ["Sigma"] = ("Σ", AtomKind.Ord),
        ["Upsilon"] = ("Υ", AtomKind.Ord),
        ["Phi"] = ("Φ", AtomKind.Ord),
        ["Psi"] = ("Ψ", AtomKind.Ord),
        ["Omega"] = ("Ω", AtomKind.Ord),

        // binary operators
        ["pm"] = ("±", AtomKind.Bin),
        ["mp"] = ("∓", AtomKind.Bin),
        ["times"] = ("×", AtomKind.Bin),
        ["div"] = ("÷", AtomKind.Bin),
        ["cdot"] = ("⋅", AtomKind.Bin),
        ["ast"] = ("∗", AtomKind.Bin),
        ["star"] = ("⋆", AtomKind.Bin),
        ["circ"] = ("∘", AtomKind.Bin),
        ["bullet"] = ("∙", AtomKind.Bin),
        ["cup"] = ("∪", AtomKind.Bin),
        ["cap"] = ("∩", AtomKind.Bin),
        ["wedge"] = ("∧", AtomKind.Bin),
        ["land"] = ("∧", AtomKind.Bin),
        ["vee"] = ("∨", AtomKind.Bin),
        ["lor"] = ("∨", AtomKind.Bin),
        ["oplus"] = ("⊕", AtomKind.Bin),
        ["otimes"] = ("⊗", AtomKind.Bin),
        ["setminus"] = ("∖", AtomKind.Bin),

        // relations
        ["leq"] = ("≤", AtomKind.Rel),
        ["le"] = ("≤", AtomKind.Rel),
        ["geq"] = ("≥", AtomKind.Rel),
        ["ge"] = ("≥", AtomKind.Rel),
        ["neq"] = ("≠", AtomKind.Rel),
        ["ne"] = ("≠", AtomKind.Rel),
        ["approx"] = ("≈", AtomKind.Rel),
        ["equiv"] = ("≡", AtomKind.Rel),
        ["sim"] = ("∼", AtomKind.Rel),
        ["simeq"] = ("≃", AtomKind.Rel),
        ["cong"] = ("≅", AtomKind.Rel),
        ["propto"] = ("∝", AtomKind.Rel),
        ["in"] = ("∈", AtomKind.Rel),
        ["notin"] = ("∉", AtomKind.Rel),
        ["ni"] = ("∋", AtomKind.Rel),
        ["subset"] = ("⊂", AtomKind.Rel),
        ["subseteq"] = ("⊆", AtomKind.Rel),
        ["supset"] = ("⊃", AtomKind.Rel),
        ["supseteq"] = ("⊇", AtomKind.Rel),
        ["to"] = ("→", AtomKind.Rel),
        ["rightarrow"] = ("→", AtomKind.Rel),
        ["leftarrow"] = ("←", AtomKind.Rel),
        ["gets"] = ("←", AtomKind.Rel),
        ["leftrightarrow"] = ("↔", AtomKind.Rel),
        ["Rightarrow"] = ("⇒", AtomKind.Rel),
        ["Leftarrow"] = ("⇐", AtomKind.Rel),
        ["Leftrightarrow"] = ("⇔", AtomKind.Rel),
        ["implies"] = ("⇒", AtomKind.Rel),
        ["iff"] = ("⇔", AtomKind.Rel),
        ["mapsto"] = ("↦", AtomKind.Rel),
        ["uparrow"] = ("↑", AtomKind.Rel),
        ["downarrow"] = ("↓", AtomKind.Rel),
        ["perp"] = ("⊥", AtomKind.Rel),
        ["parallel"] = ("∥", AtomKind.Rel),
        ["mid"] = ("∣", AtomKind.Rel),
        ["ll"] = ("≪", AtomKind.Rel),
        ["gg"] = ("≫", AtomKind.Rel),
        ["models"] = ("⊨", AtomKind.Rel),
        ["vdash"] = ("⊢", AtomKind.Rel),
        ["coloneqq"] = ("≔", AtomKind.Rel),

        // ordinary symbols
        ["infty"] = ("∞", AtomKind.Ord),
        ["partial"] = ("∂", AtomKind.Ord),
        ["nabla"] = ("∇", AtomKind.Ord),
        ["forall"] = ("∀", AtomKind.Ord),
        ["exists"] = ("∃", AtomKind.Ord),
        ["neg"] = ("¬", AtomKind.Ord),
        ["lnot"] = ("¬", AtomKind.Ord),
        ["emptyset"] = ("∅", AtomKind.Ord),
        ["varnothing"] = ("∅", AtomKind.Ord),
        ["hbar"] = ("ℏ", AtomKind.Ord),
        ["ell"] = ("ℓ", AtomKind.Ord),
        ["Re"] = ("ℜ", AtomKind.Ord),
        ["Im"] = ("ℑ", AtomKind.Ord),
        ["aleph"] = ("ℵ", AtomKind.Ord),
        ["angle"] = ("∠", AtomKind.Ord),
        ["prime"] = ("′", AtomKind.Ord),
        ["ldots"] = ("…", AtomKind.Ord),
        ["dots"] = ("…", AtomKind.Ord),
        ["cdots"] = ("⋯", AtomKind.Ord),
        ["vdots"] = ("⋮", AtomKind.Ord),
        ["ddots"] = ("⋱", AtomKind.Ord),
        ["top"] = ("⊤", AtomKind.Ord),
        ["bot"] = ("⊥", AtomKind.Ord),
        ["triangle"] = ("△", AtomKind.Ord),
        ["therefore"] = ("∴", AtomKind.Ord),
        ["because"] = ("∵", AtomKind.Ord),
        ["degree"] = ("°", AtomKind.Ord),
        ["checkmark"] = ("✓", AtomKind.Ord),

        // delimiters (as commands)
        ["{"] = ("{", AtomKind.Open),
        ["}"] = ("}", AtomKind.Close),
        ["lbrace"] = ("{", AtomKind.Open),
        ["rbrace"] = ("}", AtomKind.Close),
        ["langle"] = ("⟨", AtomKind.Open),
        ["rangle"] = ("⟩", AtomKind.Close),
        ["lfloor"] = ("⌊", AtomKind.Open),
        ["rfloor"] = ("⌋", AtomKind.Close),
        ["lceil"] = ("⌈", AtomKind.Open),
        ["rceil"] = ("⌉", AtomKind.Close),
        ["|"] = ("‖", AtomKind.Ord),
        ["vert"] = ("|", AtomKind.Ord),
        ["Vert"] = ("‖", AtomKind.Ord),
        ["lvert"] = ("|", AtomKind.Open),
        ["rvert"] = ("|", AtomKind.Close),
        ["lVert"] = ("‖", AtomKind.Open),
        ["rVert"] = ("‖", AtomKind.Close),
        ["%"] = ("%", AtomKind.Ord),
        ["$"] = ("$", AtomKind.Ord),
        ["#"] = ("#", AtomKind.Ord),
        ["&"] = ("&", AtomKind.Ord),
        ["_"] = ("_", AtomKind.Ord),
    };

    /// <summary>
    /// The bool says whether scripts go above and below the operator, as for \sum and \bigcup, or
    /// to its side, as for the integrals.
    /// </summary>
    public static readonly Dictionary<string, (string Glyph, bool Limits)> BigOps = new(StringComparer.Ordinal)
    {
        ["sum"] = ("∑", true),
        ["prod"] = ("∏", true),
        ["coprod"] = ("∐", true),
        ["int"] = ("∫", false),
        ["iint"] = ("∬", false),
        ["iiint"] = ("∭", false),
        ["oint"] = ("∮", false),
        ["bigcup"] = ("⋃", true),
        ["bigcap"] = ("⋂", true),
        ["bigoplus"] = ("⨁", true),
        ["bigotimes"] = ("⨂", true)
    };

    /// <summary>Upright function names → whether they take limits.</summary>
    public static readonly Dictionary<string, bool> Functions = new(StringComparer.Ordinal)
    {
        ["sin"] = false, ["cos"] = false, ["tan"] = false, ["cot"] = false, ["sec"] = false, ["csc"] = false,
        ["arcsin"] = false, ["arccos"] = false, ["arctan"] = false,
        ["sinh"] = false, ["cosh"] = false, ["tanh"] = false,
        ["log"] = false, ["ln"] = false, ["lg"] = false, ["exp"] = false,
        ["det"] = true, ["dim"] = false, ["ker"] = false, ["deg"] = false, ["arg"] = false,
        ["gcd"] = true, ["hom"] = false, ["Pr"] = true,
        ["lim"] = true, ["limsup"] = true, ["liminf"] = true,
        ["max"] = true, ["min"] = true, ["sup"] = true, ["inf"] = true,
        ["argmax"] = true, ["argmin"] = true
    };

    /// <summary>Horizontal space commands → width in em.</summary>
    public static readonly Dictionary<string, double> Spaces = new(StringComparer.Ordinal)
    {
        [","] = 3.0 / 18.0,
        [":"] = 4.0 / 18.0,
        [">"] = 4.0 / 18.0,
        [";"] = 5.0 / 18.0,
        ["!"] = -3.0 / 18.0,
        [" "] = 6.0 / 18.0,
        ["quad"] = 1.0,
        ["qquad"] = 2.0,
        ["enspace"] = 0.5,
        ["thinspace"] = 3.0 / 18.0
    };

    /// <summary>Accents that sit over an atom.</summary>
    public static readonly HashSet<string> Accents = new(StringComparer.Ordinal)
    {
        "hat", "widehat", "bar", "vec", "dot", "ddot", "tilde", "widetilde", "overline", "underline"
    };

    /// <summary>
    /// Font commands collapse onto the MathFont values: blackboard, calligraphic, fraktur and
    /// script get no value of their own, so \mathbb maps to Bold and the other three to Italic, as
    /// do \boldsymbol and \bm to Bold.
    /// </summary>
    public static readonly Dictionary<string, MathFont> Fonts = new(StringComparer.Ordinal)
    {
        ["mathrm"] = MathFont.Roman,
        ["mathbf"] = MathFont.Bold,
        ["mathit"] = MathFont.Italic,
        ["mathsf"] = MathFont.Sans,
        ["mathtt"] = MathFont.Mono,
        ["boldsymbol"] = MathFont.Bold,
        ["bm"] = MathFont.Bold,
        ["mathbb"] = MathFont.Bold,
        ["mathcal"] = MathFont.Italic,
        ["mathfrak"] = MathFont.Italic,
        ["mathscr"] = MathFont.Italic
    };

    /// <summary>Commands that switch to literal text content.</summary>
    public static readonly HashSet<string> TextCommands = new(StringComparer.Ordinal)
    {
        "text", "textrm", "textnormal", "mbox", "textbf", "textit", "texttt", "textsf"
    };

    /// <summary>
    /// Names accepted as matrix-like environments; MathLatex writes align and align* back as
    /// aligned.
    /// </summary>
    public static readonly HashSet<string> Environments = new(StringComparer.Ordinal)
    {
        "matrix", "pmatrix", "bmatrix", "Bmatrix", "vmatrix", "Vmatrix", "cases",
        "aligned", "align", "align*", "gathered", "split", "array"
    };

    /// <summary>Commands that produce no output: legal, affect no layout.</summary>
    public static readonly HashSet<string> Ignored = new(StringComparer.Ordinal)
    {
        "displaystyle", "textstyle", "scriptstyle", "scriptscriptstyle",
        "big", "Big", "bigg", "Bigg", "bigl", "bigr", "Bigl", "Bigr", "biggl", "biggr", "Biggl", "Biggr",
        "nonumber", "notag", "label"
    };

    /// <summary>
    /// Reverse table built from <see cref="Symbols"/> and <see cref="BigOps"/>:
    /// glyph -> TeX command; the first command of more than one character in table
    /// order wins (so "le" never shadows "leq", and "land" never shadows "wedge").
    /// A glyph that has no command here is emitted verbatim.
    /// </summary>
    public static readonly Dictionary<string, string> CommandFor = BuildCommandFor();

    /// <summary>
    /// Because static initializers run in textual order, this must stay below Symbols and BigOps;
    /// called from a field placed above them, it would find those tables still null.
    /// </summary>
    private static Dictionary<string, string> BuildCommandFor()
    {
        // Glyph keys are compared ordinally, code unit for code unit, with no culture rules.
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        // Symbols is scanned before BigOps, so a symbol command keeps any glyph the two tables
        // might share.
        foreach (KeyValuePair<string, (string Glyph, AtomKind)> kv in Symbols)
        {
            // One-character names such as "{", "|" and "%" are skipped. So "{" maps back through
            // "lbrace", and "‖" through "Vert", while "%" gets no entry: it is written verbatim
            // and then escaped to "\%" by MathLatex. Among longer names, the first one enumerated
            // keeps the glyph.
            if (kv.Key.Length > 1 && !map.ContainsKey(kv.Value.Glyph))
            {
                // The command is stored with its backslash, ready to be appended as is.
                map[kv.Value.Glyph] = "\\" + kv.Key;
            }
        }
        foreach (KeyValuePair<string, (string Glyph, bool)> kv in BigOps)
        {
            // TryAdd leaves a glyph already claimed by Symbols in place; every big-operator name
            // is longer than one character, so no length check is needed.
            map.TryAdd(kv.Value.Glyph, "\\" + kv.Key);
        }
        // U+2212, the minus sign, is written as a plain hyphen
        map["−"] = "-";
        // Set after both loops, this entry replaces any command the tables gave U+2212.
        return map;
    }

    /// <summary>
    /// Gives the class of a single character. '+' and the minus sign U+2212 are Bin, '=' and ':'
    /// are Rel, '(' is Open, ')' is Close and ',' is Punct; letters, digits and every unlisted
    /// character fall to Ord.
    /// </summary>
    public static AtomKind KindOf(char c) => c switch
    {
        '+' or '-' or '*' or '±' or '×' or '÷' or '−' or '⋅' => AtomKind.Bin,
        '=' or '<' or '>' or ':' or '≤' or '≥' or '≠' or '≈' or '≡' or '∈' or '→' => AtomKind.Rel,
        '(' or '[' => AtomKind.Open,
        ')' or ']' => AtomKind.Close,
        ',' or ';' => AtomKind.Punct,
        _ => AtomKind.Ord
    };
}
