namespace KScript.Language.Analysis;

/// <summary>How a region is parsed and checked.</summary>
public enum RegionKind
{
    /// <summary>
    /// Members are numbered from zero in order, so inserting one renumbers those after it.
    /// </summary>
    Expression,
    ExpressionList,
    Statements,
    Template
}
