namespace KScript.Documents.Maths;

using static KScript.Documents.Maths.AtomKind;
using static KScript.Documents.Maths.MathFont;

public abstract class MathNode {}

/// <summary>
/// A math row - a sequence of atoms - or, if `Items` is empty, an empty mathlist.
/// </summary>
public sealed class MathRow : MathNode
  {
   public List<MathNode> Items { get; } = new List<MathNode>();
  }

/// <summary>
/// An atom - a single symbol of a given kind.
/// </summary>
public sealed class MathAtom : MathNode
  {
   public MathAtom(string text, AtomKind kind, string command = null, MathFont font = MathFont.Normal)
    {
     Text = text; Kind = kind; Command = command; Font = font;
    }

   public string Text { get; }
   public AtomKind Kind { get; set; }
   /// <summary>
   /// The command this atom came from, if any.
   /// </summary>
   public string Command { get; }
   public MathFont Font { get; set; }

   /// <summary>
   /// A number starts with a digit, or with '.' followed by more characters. ".5" counts, a lone
   /// "." does not.
   /// </summary>
   public bool IsNumber => Text.Length > 0 && (char.IsDigit(Text[0]) || Text[0] == '.' && Text.Length > 1);
  }

/// <summary>
/// A run of text, as produced by `\text` and by the names of variables and functions.
/// </summary>
public sealed class MathText : MathNode
  {
   public MathText(string text, MathFont font = MathFont.Roman)
    {
     Text = text; Font = font;
    }

   public string Text { get; }
   public MathFont Font { get; }
  }

/// <summary>
/// A fraction, a binomial coefficient - or an atop/over/choose, which are the same list without a bar.
/// </summary>
public sealed class MathFrac : MathNode
  {
   public MathNode Numerator { get; set; }
   public MathNode Denominator { get; set; }
   /// <summary>
   /// atop, over and choose set this false. The layout stays the same, only without the rule.
   /// </summary>
   public bool Bar { get; set; } = true;
   public string Command { get; set; } = "frac";
  }

/// <summary>
/// A radical, and its index if it is an nth root.
/// </summary>
public sealed class MathSqrt : MathNode
  {
   public MathNode Body { get; set; }
   public MathNode Index { get; set; }
  }

/// <summary>
/// Superscripts and subscripts.
/// </summary>
public sealed class MathScripts : MathNode
  {
   public MathNode Base { get; set; }
   public MathNode Sub { get; set; }
   public MathNode Sup { get; set; }
  }

/// <summary>
/// A large operator - a summation, an integral - onto which the limits attach.
/// </summary>
public sealed class MathBigOp : MathNode
  {
   public MathBigOp(string text, string command, bool limits, bool named)
    {
     Text = text; Command = command; Limits = limits; Named = named;
    }

   public string Text { get; }
   public string Command { get; }
   /// <summary>
   /// Take the limits above and below.
   /// </summary>
   public bool Limits { get; set; }
   /// <summary>
   /// An operator's name - \lim, \sin etc.: a word, drawn upright.
   /// </summary>
   public bool Named { get; }
   /// <summary>
   /// Named operators such as \sin are never drawn large.
   /// </summary>
   public bool Large => !Named;
  }

/// <summary>
/// Delimiters scaled to their content - \left(...\right).
/// </summary>
public sealed class MathFenced : MathNode
  {
   public string Left { get; set; }
   public string Right { get; set; }
   public MathNode Body { get; set; }
  }

/// <summary>
/// A matrix, a determinant's bars, and the arrays of a case's braces or an aligned equation.
/// </summary>
public sealed class MathMatrix : MathNode
  {
   public List<List<MathNode>> Rows { get; } = new List<List<MathNode>>();
   public string Environment { get; set; }
   /// <summary>
   /// The per-column alignment, from a `{ll|cc}`-style argument - or null.
   /// </summary>
   public char[] Columns { get; set; }

   public char AlignOf(int column)
    {
     // Explicit columns take priority only for the columns they list. Any further column falls
     // back to the environment's default.
     if (Columns != null && column < Columns.Length) return Columns[column];
     return Environment switch
      {
       "aligned" or "align" or "align*" or "split" => column % 2 == 0 ? 'r' : 'l', "cases" or "gathered" => 'l', _ => 'c'
      };
    }

   public string Left => Environment switch
    {
     "pmatrix" => "(", "bmatrix" => "[", "Bmatrix" or "cases" => "{", "vmatrix" => "|", "Vmatrix" => "‖", _ => string.Empty
    };

   public string Right => Environment switch
    {
     "pmatrix" => ")", "bmatrix" => "]", "Bmatrix" => "}", "vmatrix" => "|", "Vmatrix" => "‖", _ => string.Empty
    };

   /// <summary>
   /// Rows may differ in length, so this is the longest row. With no rows it is 0.
   /// </summary>
   public int ColumnCount => Rows.Count > 0 ? Rows.Max(r => r.Count) : 0;
  }

/// <summary>
/// An accent - a hat, a bar, a tilde - or a long under/overline.
/// </summary>
public sealed class MathAccent : MathNode
  {
   public string Accent { get; set; }
   public MathNode Body { get; set; }
   /// <summary>
   /// Only "underline" is drawn below the body.
   /// </summary>
   public bool Under => Accent == "underline";

   public string Character => Accent switch
    {
     "hat" or "widehat" => "^", "vec" => "→", "dot" => "˙", "ddot" => "¨", "tilde" or "widetilde" => "~", _ => "¯"
    };
  }

/// <summary>
/// An explicit space.
/// </summary>
public sealed class MathSpace : MathNode
  {
   public MathSpace(double em, string command) { Em = em; Command = command; }
   /// <summary>
   /// The width is in ems, scaled by the font size at layout.
   /// </summary>
   public double Em { get; }
   public string Command { get; }
  }
