/*
 * Enumerations for maths font selection and TeX's atom classes.
 */
namespace KScript.Documents.Maths;

public enum MathFont { Normal, Roman, Bold, Italic, Sans, Mono }

/// TeX's atom classes.
public enum AtomKind { Ord, Op, Bin, Rel, Open, Close, Punct }
