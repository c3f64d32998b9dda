namespace KScript.Syntax.Markup;

/// <summary>
/// The messages of a mask. What the compiler says when a mask is written in a way that
/// can't be read as one, kept in one place.
/// </summary>
public static class MaskContract
{
  /// <summary>
  /// What a mask type extends.
  /// </summary>
  public const string Contract = "Mask";

  /// <summary>
  /// The layout attribute of a mask.
  /// </summary>
  public const string Layout = "layout";

  /// <summary>
  /// The symbols attribute of a mask.
  /// </summary>
  public const string Symbols = "symbols";

  /// <summary>
  /// A character the shape doesn't care about.
  /// </summary>
  public const string Any = "any";

  /// <summary>
  /// A character held to one value, reused everywhere it is drawn.
  /// </summary>
  public const string Same = "same";

  /// <summary>
  /// The option that asks for a regex found again and again.
  /// </summary>
  public const string Repeated = "repeated";

  /// <summary>
  /// The option that names the input's blank character.
  /// </summary>
  public const string Blank = "blank";

  /// <summary>
  /// Is this a mask, by what it says it is.
  /// </summary>
  public static bool IsMaskType(MarkupElement? type) =>
    type?.Name == "type" && type.GetAttributeValue("extends")?.Trim() == Contract;

  /// <summary>
  /// A mask without a layout.
  /// </summary>
  public static string Needs(string type) =>
    $"{type} extends Mask, so it needs a layout: layout: ```text ... ``` draws the shape, one character a cell, or layout: /#+/ reads cells along a row.";

  /// <summary>
  /// A mask shape or mask named to a method that takes a regex.
  /// </summary>
  public static string MaskNotRegex(string method, string mask) =>
    $"->{method}() takes a regex. To look for a mask, write ->shapes({mask}).";

  /// <summary>
  /// Something named where a mask goes, and it isn't one.
  /// </summary>
  public static string NotAMask(string what, string taker = "->shapes()") =>
    $"{taker} takes a mask, a type that extends {Contract} (type Tree extends Mask " +
    $"{{ layout: ... }}), not {what}.";

  /// <summary>
  /// symbols that isn't a map of what characters match.
  /// </summary>
  public static string SymbolsNotAMap(string what) =>
    $"A mask's symbols is a map from a character of its layout to what it matches, not {what}.";

  /// <summary>
  /// A mask member named without its colon.
  /// </summary>
  public static string WithColon(string member) =>
    $"Write {member}: with a colon. A mask's members are written {member}: ...";

  /// <summary>
  /// A layer whose rows don't match the one before it.
  /// </summary>
  public static string LayerRows(int layer, int rows, int firstRows) =>
    $"Layer {layer} has {rows} {(rows == 1 ? "row" : "rows")} and layer 1 has {firstRows}. Every layer of a mask has " +
    $"the same number of rows.";

  /// <summary>
  /// A symbol key more than one character long.
  /// </summary>
  public static string OneCharacter(string symbol) =>
    "A symbol is one character, so '" + symbol + "' can't be in the layout.";

  /// <summary>
  /// A symbol listed in symbols twice.
  /// </summary>
  public static string ListedTwice(string symbol) =>
    $"'{symbol}' is listed twice.";

  /// <summary>
  /// A symbol that isn't in the layout.
  /// </summary>
  public static string NotInLayout(string symbol) =>
    $"The layout has no '{symbol}'.";

  /// <summary>
  /// A symbol that matches itself.
  /// </summary>
  public static string AlreadyItself(string symbol) =>
    $"'{symbol}' already matches '{symbol}'.";

  /// <summary>
  /// A layout with nothing in it.
  /// </summary>
  public static string AllAny(string type) =>
    $"Every character of {type}'s layout is any, so it would match everywhere.";

  /// <summary>
  /// A mask drawn with more dimensions than the input has.
  /// </summary>
  public static string TooManyDimensions(string type, int layers, int dimensions, int rows = 1)
  {
    // A mask with one layer or none is a flat drawing, so it is reported by its rows, and
    // dimensions plays no part in the wording here.
    if (layers <= 1)
    {
      // For example, Tree with rows 3 gives "Tree has 3 rows, and this is one row.".
      return $"{type} has {rows} rows, and this is one row.";
    }

    // With several layers, a dimensions of 1 gives "one row" and any other value gives "one grid".
    // For example, layers 2 and dimensions 2 give "Tree has 2 layers, and this is one grid.".
    return $"{type} has {layers} layers, and this is " +
      (dimensions == 1 ? "one row" : "one grid") + ".";
  }

  /// <summary>
  /// What a mask is, in full.
  /// </summary>
  public static readonly string Description =
    "A shape you draw, for ->shapes(): its layout is a picture, one character a cell, or a " +
    "regex that reads cells along a row. In a picture each character matches a cell holding " +
    "the same character, and symbols says what any other ones match.";

  /// <summary>
  /// What symbols says.
  /// </summary>
  public static readonly string SymbolsHelp =
    "What a layout character matches, when it is not itself: a value, a regex, a fn(cell), " +
    "same for cells that all hold one value, or any for a cell that isn't part of the shape.";

  /// <summary>
  /// What any says.
  /// </summary>
  public static readonly string AnyHelp =
    "Not part of the shape. Can hold anything, and can hang over the edge.";

  /// <summary>
  /// What same says.
  /// </summary>
  public static readonly string SameHelp =
    "Every cell drawn with this character holds one value, and a different same " +
    "character holds a different one. same(/[a-z]/) narrows what that value can be.";

  /// <summary>
  /// same given nothing to fit.
  /// </summary>
  public static readonly string SameTakesOne =
    "same takes one thing the cells must fit as well: same(/[a-z]/), same('x') or " +
    "same(fn(cell) => ...).";

  /// <summary>
  /// same written with quotes.
  /// </summary>
  public static readonly string SameQuoted =
    "Write same without quotes: 'same' matches a cell holding the text same.";

  /// <summary>
  /// repeated on a call with no regex layout to find again.
  /// </summary>
  public static readonly string RepeatedIsForMasks =
    "repeated is for a mask: ->shapes(Checker, repeated).";

  /// <summary>
  /// blank: written in symbols instead of on the call.
  /// </summary>
  public static readonly string BlankInSymbols =
    "blank: goes on the call, because it describes the input: ->shapes(Tree, blank: '?').";

  /// <summary>
  /// symbols given to a regex layout.
  /// </summary>
  public static readonly string RegexLayoutNoSymbols =
    "A regex layout has no characters to give meanings to. Name a part with (?<name>...) " +
    "instead.";

  /// <summary>
  /// repeated read a single row only, and a grid went in: say it reads one row.
  /// </summary>
  public static readonly string RepeatedRegexOneRow =
    "repeated with a regex layout reads one row, and this has several. Call ->shapes() on each " +
    "line: $text->lines()->map(fn(line) => $line->shapes(Instructions, repeated)).";

  /// <summary>
  /// ->shapes() called with nothing to look for.
  /// </summary>
  public static readonly string NameOne =
    "->shapes() needs a mask or a shape: ->shapes(Tree), or ->shapes(square, of: '#') (square, " +
    "rectangle, line or circle; name several to find them all).";

  /// <summary>
  /// like: is gone.
  /// </summary>
  public static readonly string LikeRemoved =
    "like: was removed. Write the mask first: ->shapes(Tree), or ->shapes(Tree, rotated).";

  /// <summary>
  /// No masks named.
  /// </summary>
  public static readonly string NoMasks =
    "Name at least one mask: ->shapes([Block, Ell]).";

  /// <summary>
  /// A mask whose ASCII art is missing, or is there but empty.
  /// </summary>
  public static readonly string EmptyLayout =
    "The layout is empty. Draw the shape, one character a cell.";

  /// <summary>
  /// A call mixing input shapes.
  /// </summary>
  public static readonly string MixedInput =
    "->shapes() looks through text, a list of values (one row), a grid (a list of rows) or a " +
    "3D list (a list of grids), with the same depth all the way through.";

  /// <summary>
  /// A child of a mask.
  /// </summary>
  public static readonly string OnlyMembers =
    "A mask holds only layout, symbols and methods.";

  /// <summary>
  /// layout that is not a row of characters.
  /// </summary>
  public static readonly string LayoutIsText =
    "layout is a text block (layout: ```text ... ```, one character a cell) or a regex " +
    "(layout: /#+/).";

  /// <summary>
  /// A layout that uses tabs.
  /// </summary>
  public static readonly string TabInLayout =
    "A tab is not a cell. Use one character per cell.";

  /// <summary>
  /// symbols keyed by null.
  /// </summary>
  public static readonly string NullIsAny =
    "null was renamed to any: '.': any is a cell that isn't part of the shape.";
}
