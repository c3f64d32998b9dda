/*
 * Holds small helpers and data shapes nested in the language service: a builder for keyword
 * completion items, an attribute label formatter, records for configuration keys, key spans and
 * empty value slots, and a mutable record of where the cursor sits.
 */
using KScript.Language.Analysis;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>
    /// The replace span has zero length at the anchor offset, so the item inserts text rather than
    /// overwriting any. Insert text containing '$' is treated as a snippet, and only the "{" label
    /// turns off re-suggesting after acceptance.
    /// </summary>
    static CompletionItem Kw(string label, string insert, string detail, string sort, ref CompletionAnchor anchor) => new()
    {
        Label = label, Kind = CompletionKind.Keyword, Detail = detail,
        InsertText = insert, IsSnippet = insert.Contains('$'),
        ReplaceSpan = new TextSpan(anchor.offset, 0),
        SortText = sort, SuggestAgain = label != "{",
    };

    /// <summary>
    /// Optional attributes get a "?" after the name, so a required "id" gives "id: " plus its short
    /// kind, while an optional one gives "id?: " plus the kind.
    /// </summary>
    internal static string Label(AttributeInfo a) =>
        a.Name + (a.Required ? string.Empty : "?") + ": " + ShortKind(a);

    private sealed record ConfigKey(string Name, string Type, SourceLocation Location);

    private sealed record KeySpan(TextSpan Span, string Type);


    /// <summary>What kind of value an empty value slot expects.</summary>
    private readonly record struct ExpectedValueSlot(
        string Type,
        bool InMap = false,
        bool InContainer = false,
        bool IsField = false,
        TypeShape Shape = null,
        IReadOnlyList<string> Values = null);

    /// <summary>Where the cursor sits relative to the value being edited.</summary>
    internal sealed class Cursor
    {
        public int Offset;
        public MarkupElement TagElement;
        public bool InStartTag, InElementName, InEndTagName;
        public MarkupAttribute Attribute;
        public bool InAttributeName, InAttributeValue;
        public ExpressionRegion Region;
        public bool InCode;
        /// <summary>
        /// Starts at -1 and keeps that value unless a caller assigns one.
        /// </summary>
        public int LocalIndex = -1;
    }
}
