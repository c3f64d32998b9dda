using KScript.Runtime;

namespace KScript.Data;

/// <summary>
/// One resolved column of a <c>persistent</c> structure. It holds the column name, the declaring field,
/// the type refinement shaping it, and the metadata (key, autoincrement, foreign relation, default, length).
/// </summary>
internal sealed class Column
{
    /// <summary>
    /// The column name.
    /// </summary>
    public string Name { get; init; } = null!;
    /// <summary>
    /// The declaring field.
    /// </summary>
    public FieldDefinition Field { get; init; } = null!;
    /// <summary>
    /// The refined type declared for the column.
    /// </summary>
    public RefinedType Refinement { get; init; } = null!;
    /// <summary>
    /// The base value kind of the column's type.
    /// </summary>
    public ColumnKind Kind { get; init; }
    /// <summary>
    /// Whether the column is nullable.
    /// </summary>
    public bool Nullable { get; init; }
    /// <summary>
    /// The declared column length (<c>null</c> if none is declared).
    /// </summary>
    public int? Length { get; init; }
    /// <summary>
    /// The words naming the column.
    /// </summary>
    public IReadOnlyList<string> Words { get; init; } = null!;
    /// <summary>
    /// Whether the column is the primary key.
    /// </summary>
    public bool IsKey { get; init; }
    /// <summary>
    /// Whether the column auto-increments.
    /// </summary>
    public bool AutoIncrement { get; init; }
    /// <summary>
    /// The relation this column references as a foreign key (<c>null</c> if none).
    /// </summary>
    public Relation? References { get; init; }
    /// <summary>
    /// The column's default value (<c>null</c> if none).
    /// </summary>
    public object? Default { get; init; }
}
