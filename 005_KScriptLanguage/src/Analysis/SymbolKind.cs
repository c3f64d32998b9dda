namespace KScript.Language.Analysis;

/// <summary>What kind of entity a symbol is.</summary>
public enum SymbolKind
{
    /// <summary>
    /// Variable is the zero value, so an unassigned SymbolKind reads as Variable.
    /// </summary>
    Variable,
    Constant,
    LoopVariable,
    Parameter,
    Function,
    Import,
    BuiltIn,
    FrontMatter,
    Field
}
