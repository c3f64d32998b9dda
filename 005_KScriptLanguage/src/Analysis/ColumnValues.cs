using KScript.Data.Migrations;
using KScript.Metadata;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>The values a field's <c>values</c> attribute names.
///
/// Two forms: an enum name (<c>Users.Roles</c>) or an inline list
/// (<c>'Administrator','User'</c>).</summary>
static class ColumnValues
{
    /// <param name="column">The <c>Column</c> element carrying the attribute.</param>
    /// <param name="root">The document scope the enum name is looked up in.</param>
    public static List<string> Of(MarkupElement column, Scope root) =>
        Of(column, root, out _, out _);

    /// <summary>With what the attribute names, when it is an enum: the symbol found and, for a
    /// qualified name, the member of the import.</summary>
    public static List<string> Of(MarkupElement column, Scope root, out Symbol named, out string member)
    {
        named = null;
        member = null;
        var attribute = column?.GetAttribute("values");
        // A missing or valueless attribute gives null, not an empty list.
        if (attribute is not { Value: { } })
            return null;

        var text = attribute.ValueText.Trim();
        if (!IsEnumName(text))
            return NameList.Names(text, false);

        var dot = text.IndexOf('.');
        var at = attribute.Span.Start;
        if (dot < 0)
        {
            // The name is looked up at the attribute's own position, so only names visible there
            // count.
            named = root?.Lookup(text, at, false);
            return named?.EnumValues;
        }

        named = root?.Lookup(text[..dot], at, false);
        // With a dot, the part before it must be an import and the rest names one of its members.
        // Anything else yields no symbol and null.
        if (named is not { Kind: SymbolKind.Import })
        {
            named = null;
            return null;
        }
        member = text[(dot + 1)..];
        return named.Members.TryGetValue(member, out var enumeration) ? enumeration.EnumValues : null;
    }

    /// <summary>Whether the text names an enum rather than listing values.</summary>
    public static bool IsEnumName(string text) => MigrationElements.IsEnumName(text);
}
