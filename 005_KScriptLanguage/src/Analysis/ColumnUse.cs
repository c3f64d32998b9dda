/*
 * Marks how a column is used; None, the zero value, is the default.
 */
namespace KScript.Language.Analysis;

internal enum ColumnUse
{
    None,
    Field,
    Relation,
    Value
}
