namespace KScript.Metadata;

/// <summary>
/// A type that names one of a host's fields: <c>record.fields</c>, <c>record.fields[]</c>,
/// or the union <c>(record.fields|record.fields[])[]</c>
/// </summary>
/// <param name="Source">what the field belongs to: <c>record</c>, <c>Self</c>, <c>DataView.Self</c>, <c>Group</c></param>
/// <param name="Shape">one field, a list of fields, or groups of them</param>
public sealed record FieldNameType(string Source, FieldNameShape Shape)
{
    public static FieldNameType? Of(AttributeInfo? attribute) => Parse(attribute?.Type);

    public static FieldNameType? Parse(string? type)
    {
        // null or blank gives null.
        var text = type?.Trim();
        if (string.IsNullOrEmpty(text)) return null;

        // "(record.fields|record.fields[])[]" gives Source "record" with Groups. Any other
        // bracketed form gives null without trying the checks below.
        if (text.StartsWith('(') && text.EndsWith(")[]", StringComparison.Ordinal))
        {
            var options = text[1..^3].Split('|');
            // The second choice has to be the first one with "[]" added.
            if (options.Length == 2
                && options[0].EndsWith(".fields", StringComparison.Ordinal)
                && options[1] == options[0] + "[]")
                return new FieldNameType(options[0][..^7], FieldNameShape.Groups);
            return null;
        }

        // "Self.fields[]" gives Source "Self" with List, and "Group.fields" gives Source "Group"
        // with One.
        if (text.EndsWith(".fields[]", StringComparison.Ordinal)) return new FieldNameType(text[..^9], FieldNameShape.List);
        if (text.EndsWith(".fields", StringComparison.Ordinal)) return new FieldNameType(text[..^7], FieldNameShape.One);
        return null;
    }

    /// <summary>the fields are those of the element the attribute is written on</summary>
    public bool IsSelf => Source == "Self";

    /// <summary>
    /// Groups counts as a list as well.
    /// </summary>
    public bool IsList => Shape != FieldNameShape.One;

    /// <summary>when the field is the item of another host's list, that list</summary>
    public string? ItemsOf => Source.EndsWith(".item", StringComparison.Ordinal) ? Source[..^5] : null;
}

/// <summary>
/// A <see cref="AttributeKind.Text"/> attribute whose type is <c>table</c>: a word naming a table
/// </summary>
public static class TableNameType
{
    public const string Name = "table";

    /// <summary>
    /// A null attribute gives false.
    /// </summary>
    public static bool Is(AttributeInfo attribute) => attribute?.Kind == AttributeKind.Text && attribute.Type == Name;
}
