/*
 * Enumerations naming style options: font family, alignment, citation style, list markers and
 * table rules.
 */
namespace KScript.Documents;

public enum FontFamily { Serif, Sans, Mono }
public enum PaperAlign { Left, Center, Right, Justify }
public enum CitationStyle { Numeric, AuthorYear }
public enum ColumnAlign { Left, Center, Right }
public enum ListStyle { Bullet, Number, Letter, Roman }
public enum TableRules { Booktabs, Grid, None }
