/*
 * Enumerations naming the kinds of value a column holds and the kinds of link between tables, each
 * with a fixed number.
 */
namespace KScript.Data;

internal enum ColumnKind
{
    Text = 0,
    Integer = 1,
    Real = 2,
    Bool = 3,
    Date = 4,
    Email = 5,
    Handle = 6,
    Uuid = 7,
    Password = 8,
    Enum = 9,
    Json = 10
}

internal enum RelationKind
{
    BelongsTo = 0,
    HasOne = 1,
    HasMany = 2,
    ManyToMany = 3,
    Through = 4
}
