/*
 * Completion and hover helpers for handler shorthands, statement arguments, table and column
 * names, and enum values and enum class names. Each completion method checks the cursor's
 * situation first and returns null when that situation does not apply. Positions move between
 * source offsets and decoded attribute or region text through the DecodedText FromSource and
 * ToSource calls. The catalog lookups try the element's full name first and then its bare name.
 * The column, table and enum-value paths build their items through the shared NameItems helper.
 */
using KScript.Data.Migrations;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>
    /// `before` is the decoded attribute value, at least up to the cursor's decoded position
    /// `local`. The method returns null unless the word being typed directly follows a `word:`
    /// clause.
    /// </summary>
    private static List<CompletionItem> FieldCompletions(
        DocumentAnalysis analysis,
        Cursor cursor,
        DecodedText value,
        string before,
        int local)
    {
        // Completing the word after a handler shorthand's colon: `call:`
        // offers the component's functions, any other shorthand the
        // writable fields whose type fits the shorthand's field type.
        int start = local;
        // Scans back over the typed word, including '$' and '_', so a partly typed `$name` is
        // replaced whole. Example: before "a:$co" with local 5 gives start 2, so clause is "a:".
        while (start > 0 && (char.IsLetterOrDigit(before[start - 1])
                             || before[start - 1] is '$' or '_'))
        {
            start--;
        }

        string clause = before[..start].TrimEnd();
        if (!clause.EndsWith(':'))
        {
            return null;
        }

        // The verb scan stops at '$' or at any punctuation, so in "x:$y, b:" the token is "b".
        int colon = clause.Length - 1;
        int verbStart = colon;
        while (verbStart > 0 && (char.IsLetterOrDigit(clause[verbStart - 1])
                                || clause[verbStart - 1] == '_'))
        {
            verbStart--;
        }

        string token = clause[verbStart..colon];
        HandlerShorthands.Action action =
            HandlerShorthands.Get(token);
        // An action whose field is a companion has no field type of its own here. Its type comes
        // from the preceding step instead.
        if (action is null || action.FieldIsCompanion)
        {
            action = null;
        }

        string wanted = action?.FieldType;
        if (wanted is null
            && verbStart > 0)
        {
            // A companion word takes its field type from the action of
            // the step written before it.
            string earlier = clause[..verbStart].TrimEnd().TrimEnd(',');
            if (HandlerShorthands.IsShorthand(earlier))
            {
                HandlerShorthands.Step last = HandlerShorthands.Read(earlier)
                    .Steps
                    .LastOrDefault();
                // The type is borrowed only when the last step has no companion written yet and
                // its action announces exactly this token as its companion.
                if (last?.Companion is null && last?.Action is { FieldIsCompanion: true } announced
                    && announced.Companion == token)
                {
                    wanted = announced.FieldType;
                }
            }
        }

        // The span starts at the typed word, mapped back to source, and ends at the cursor, so
        // text after the cursor stays in place.
        TextSpan replace = TextSpan.FromBounds(
            value.ToSource(start),
            cursor.Offset);
        if (token == "call")
        {
            // The shape bound to `this` in the scope at the cursor supplies the component's own
            // methods. When there is none, only functions and fn-typed symbols are offered.
            Scope root = analysis.ScopeAt(cursor.Offset);
            TypeShape owner = root.Lookup("this",
                cursor.Offset, false)?.Shape;

            // Where a name repeats, the first one offered stays.
            IEnumerable<Symbol> members = owner is not null
                ? owner.Methods.Values
                : [];
            // Order matters for the de-duplication: component methods come first, then visible
            // functions, then non-function symbols of type fn. `render` and `construct` are
            // excluded. All items share sort prefix "0".
            return [.. members
                .Concat(analysis.VisibleFunctions(cursor.Offset))
                .Concat(root.VisibleAt(cursor.Offset, false)
                    .Where(symbol => symbol.Kind
                        != SymbolKind.Function
                        && symbol.Shape.Type == "fn"))
                .Where(symbol => symbol.Name
                    is not "render" and not "construct")
                .GroupBy(symbol => symbol.Name)
                .Select(group => group.First())
                .Select(symbol => new CompletionItem
                {
                    Label = "$" + symbol.Name,
                    FilterText = "$" + symbol.Name,
                    Kind = CompletionKind.Method,
                    Detail = symbol.TypedSignature,
                    Documentation = symbol.Description,
                    InsertText = "$" + symbol.Name,
                    ReplaceSpan = replace,
                    SortText = "0" + symbol.Name
                })];
        }

        // A token other than `call` with no field type, either its own or borrowed, yields no
        // completions.
        if (wanted is null)
        {
            return null;
        }

        // Writable fields at the element are kept only when their type fits the wanted field type.
        return [..ComponentBindings.Writable(analysis,
                analysis.ScopeAt(cursor.Offset),
                cursor.TagElement,
                cursor.Offset)
            .Where(field => FitsShorthand(field.Shape.Type, wanted))
            .Select(field => new CompletionItem
            {
                Label = "$" + field.Name,
                FilterText = "$" + field.Name,
                Kind = CompletionKind.Variable,
                Detail = field.Shape.Display(0),
                InsertText = "$" + field.Name,
                ReplaceSpan = replace,
                SortText = "0" + field.Name
            })];
    }

    /// <summary>
    /// `any` always fits, and an exact match fits. A wanted `number` accepts `int` or `float`, and
    /// a wanted `list` accepts `list` or any list type text. Example: type "float" fits wanted
    /// "number", but type "number" does not fit wanted "int".
    /// </summary>
    internal static bool FitsShorthand(string type, string wanted)
    {
        return type is "any" || type == wanted
            || (wanted == "number" && type is "int" or "float")
            || (wanted == "list"
                && (type == "list" || TypeText.IsList(type)));
    }

    private static HoverResult ShorthandHover(Cursor cursor)
    {
        // Hover over a handler shorthand's modifier or step names the
        // modifier or action and describes it.
        MarkupAttribute attribute = cursor.Attribute;
        // Only `on-` attributes whose value reads as a shorthand get this hover.
        if (attribute?.Value is null
            || !attribute.Name.StartsWith("on-", StringComparison.Ordinal)
            || !HandlerShorthands.IsShorthand(attribute.Value.Value))
        {
            return null;
        }

        DecodedText value = attribute.Value;
        // The spans returned by Read are in decoded value coordinates. The cursor is mapped into
        // them here, and the hover range is mapped back to source with ToSource.
        int local = value.FromSource(cursor.Offset);
        HandlerShorthands.Reading split = HandlerShorthands.Read(value.Value);
        foreach ((HandlerShorthands.Modifier modifier, ArgumentNode written)
            in split.Modifiers)
        {
            // The end is inclusive, so a cursor sitting just after a modifier name still hovers
            // it.
            if (local >= written.NameSpan.Start
                && local <= written.NameSpan.End)
            {
                return new(
                    $"**{modifier.Written}** (handler modifier)\n\n{modifier.Description}",
                    value.ToSource(written.NameSpan));
            }
        }

        // Steps are checked only after no modifier matched. Each step's value and its companion
        // are both tested, and a missing companion is filtered out.
        foreach (HandlerShorthands.Step step in split.Steps)
        {
            foreach (ArgumentNode written in new[] { step.Value, step.Companion }
                .Where(argument => argument is not null))
            {
                if (local >= written.NameSpan.Start
                    && local <= written.NameSpan.End)
                {
                    // Where the step has an equivalent statement, the
                    // hover names it too.
                    string canonical = HandlerShorthands.Statement(
                        step, value.Value)?.Item1 is { } name
                        ? $"\n\nSame as `{name}`."
                        : string.Empty;
                    // The hover range is the argument's name, while the text describes the step's
                    // action.
                    return new($"**{step.Action.Name}:** (handler shorthand)\n\n{step.Action.Description}{canonical}",
                        value.ToSource(written.NameSpan));
                }
            }
        }

        return null;
    }

    private List<CompletionItem> StatementArgumentCompletions(
        DocumentAnalysis analysis,
        int offset)
    {
        /* Completing an argument name between a statement element's own
           parentheses in a statements region. Scanning back finds the
           open parenthesis unless a `;` closes the statement first, and
           the lowercase name before it, which must start its line and
           name a catalog element no local symbol shadows. The element's
           options not yet written are offered. */

        if (analysis.Markup.Syntax == SourceSyntax.Xml)
        {
            // Statement argument completion is not offered for XML-syntax markup.
            return null;
        }

        if (analysis.RegionAt(offset) is not { Kind: RegionKind.Statements } region)
        {
            return null;
        }

        // A negative decoded position means the offset falls outside the region's decoded text.
        if (region.Source.FromSource(offset) is not (>= 0 and var local))
        {
            return null;
        }

        string text = region.Source.Value;
        int wordStart = local;
        // wordStart marks the start of the partly typed argument name, and i then skips whitespace
        // before it.
        while (wordStart > 0 && Lexer.IsIdentChar(text[wordStart - 1]))
        {
            wordStart--;
        }

        int i = wordStart;
        while (i > 0 && char.IsWhiteSpace(text[i - 1]))
        {
            i--;
        }

        // The name must directly follow '(' or ',' apart from whitespace. Otherwise it is not in
        // argument-name position.
        if (i == 0 || text[i - 1] != '(' && text[i - 1] != ',')
        {
            return null;
        }

        // Scans back with a depth count: closers raise it, and openers at depth zero are the
        // enclosing bracket. Example: for "box(a: f(1), " the ')' and the '(' of f cancel out, so
        // the '(' after box is found.
        int depth = 0;
        int open = -1;
        for (int j = i - 1; j >= 0 && open < 0; j--)
        {
            switch (text[j])
            {
                case ')' or ']' or '}':
                    depth++;
                    break;
                case '(' or '[' or '{':
                    if (depth == 0)
                    {
                        open = j;
                        break;
                    }

                    depth--;
                    break;
                // A `;` outside any nested bracket means the statement ended before the cursor.
                case ';' when depth == 0:
                    return null;
            }
        }

        // An enclosing '[' or '{' does not make a statement call.
        if (open < 0 || text[open] != '(')
        {
            return null;
        }

        int nameStart = open;
        while (nameStart > 0 && Lexer.IsIdentChar(text[nameStart - 1]))
        {
            nameStart--;
        }

        // The name must be non-empty and begin with a lowercase letter.
        if (nameStart == open || !char.IsLower(text[nameStart]))
        {
            return null;
        }

        int lineStart = nameStart;
        while (lineStart > 0 && text[lineStart - 1] is '\t' or ' ')
        {
            lineStart--;
        }

        // Only tabs or spaces may sit between the name and the start of the text, a line break, or
        // a `;`.
        if (lineStart > 0 && text[lineStart - 1]
            is not ('\n' or '\r' or ';'))
        {
            return null;
        }

        string element = text[nameStart..open];
        ElementInfo description =
            this.Catalog.GetElement(element);
        // Unknown elements, and names a local symbol shadows at the name's source offset, yield
        // nothing.
        if (description is null
            || region.Scope?.Lookup(element, region.Source.ToSource(nameStart),
                    true)
                is not null)
        {
            return null;
        }

        // Scans forward to the matching closer. When the call is unclosed, end stops at
        // text.Length.
        int end = open;
        int nesting = 0;
        for (; end < text.Length; end++)
        {
            char current = text[end];
            if (current is '(' or '[' or '{')
            {
                nesting++;
            }
            else if ((current is ')' or ']' or '}') && --nesting == 0)
            {
                break;
            }
        }

        // The slice takes in the closing parenthesis when there is one, and Math.Min keeps it in
        // range when unclosed. Example: unclosed "box(a: 1" has length 8 and end 8, so Min(8,7)+1
        // gives text[3..8].
        string arguments = text[open..(Math.Min(end, text.Length - 1)
            + 1)];
        // Argument names already written are taken from the first capture group of each
        // WrittenArgument match in the slice.
        HashSet<string> taken = WrittenArgument.Matches(arguments)
            .Select(match => match.Groups[1].Value)
            .ToHashSet(StringComparer.Ordinal);

        // The name the cursor is on is the one being written, not taken.
        string written = text[wordStart..local];
        // The partly typed word may be matched as a written name, so it is dropped from the taken
        // set to keep it offered.
        taken.Remove(written);
        TextSpan replace = TextSpan.FromBounds(
            region.Source.ToSource(wordStart), offset);
        // Sort prefixes put required options first ("0"), then the others ("1"), with deprecated
        // ones last ("9").
        return [.. CodeStatementHelp.Options(description)
            .Where(option => !taken.Contains(option.Name))
            .Select(option => new CompletionItem
            {
                Label = option.Name,
                Kind = CompletionKind.Attribute,
                Detail = (option.Required ? "required " : string.Empty)
                    + KindLabel(option)
                    + (option.Deprecated is not null ? " (deprecated)" : string.Empty),
                Documentation = DeprecationLine(option.Deprecated, option.Name)
                    + option.Description + OptionsLine(option),
                Deprecated = option.Deprecated is not null,
                InsertText = ArgumentSnippets.Argument(option, 1, true),
                IsSnippet = true,
                SuggestAgain = ArgumentSnippets.SuggestsValues(option),
                ReplaceSpan = replace,
                SortText = (option.Deprecated is not null ? "9"
                    : option.Required ? "0" : "1")
                    + option.Name
            })];
    }

    private List<CompletionItem> TableColumnCompletions(
        DocumentAnalysis analysis,
        Cursor cursor)
    {
        // Column names for an attribute whose type names fields: the
        // fields of the element's row record where the attribute lists
        // items of one, otherwise the columns of the table behind it.
        if (!cursor.InAttributeValue
            || cursor.Attribute?.Value is not { } value
            || cursor.TagElement is null)
        {
            return null;
        }

        // The catalog is tried with the tag's full name and then with its bare name.
        ElementInfo description = this.Catalog
            .GetElement(cursor.TagElement.Name)
            ?? this.Catalog.GetElement(ElementInfo
                .BareName(cursor.TagElement.Name));
        AttributeInfo column = description?.GetAttribute(
            cursor.Attribute.Name);
        // Only attributes whose field-name type does not refer to the element itself get column
        // completion.
        if (column is null
            || FieldNameType.Of(column) is not { IsSelf: false } field)
        {
            return null;
        }

        TypeShape row = null;
        // An attribute listing items of a row record needs that record. When it is missing there
        // is nothing to offer.
        if (field.ItemsOf is not null
            && !analysis.RowRecords.TryGetValue(cursor.TagElement, out row))
        {
            return null;
        }

        int local = value.FromSource(cursor.Offset);
        if (local < 0 || local > value.Value.Length)
        {
            return null;
        }

        // Row fields give their declared type or else their displayed shape. Without a row, the
        // table columns come from ColumnNames.For.
        List<TableColumn> columns = row is not null
            ? [.. row.Fields.Values.Select(rowField => new TableColumn(rowField.Name,
                rowField.DeclaredType ?? rowField.Shape?.Display(0)))]
            : ColumnNames.For(cursor.TagElement, column, analysis.Path,
                true, out _, out _);

        // A null column list becomes an empty list rather than null.
        return columns switch
        {
            null => [],
            _ => NameItems(analysis, value, local, column,
                columns.Select(tableColumn => (tableColumn.Name, tableColumn.Type)),
                "column", row is not null)
        };
    }

    private List<CompletionItem> TableNameCompletions(
        DocumentAnalysis analysis,
        Cursor cursor)
    {
        // Table names for an attribute whose type names a table: the
        // tables known at the element.
        if (!cursor.InAttributeValue
            || cursor.Attribute?.Value is not { } value
            || cursor.TagElement is null)
        {
            return null;
        }

        ElementInfo description = this.Catalog
            .GetElement(cursor.TagElement.Name)
            ?? this.Catalog.GetElement(ElementInfo
                .BareName(cursor.TagElement.Name));
        AttributeInfo tableName = description?.GetAttribute(
            cursor.Attribute.Name);
        if (tableName is null || !TableNameType.Is(tableName))
        {
            return null;
        }

        int local = value.FromSource(cursor.Offset);
        if (local < 0 || local > value.Value.Length)
        {
            return null;
        }

        // Table names carry no type detail, so each pairs with a null type.
        List<string> tables = ColumnNames.TableNamesAt(cursor.TagElement,
            analysis.Path);
        return NameItems(analysis, value, local, tableName,
            tables.Select(table => (table, (string)null)),
            "table", false);
    }

    /// <summary>
    /// Handles four cases in turn: an empty `default:` outside an attribute value, an inline enum
    /// class name in `values`, the `default` of an enum column, and `values` words taken from the
    /// model column.
    /// </summary>
    private List<CompletionItem> EnumColumnValueCompletions(
        DocumentAnalysis analysis,
        Cursor cursor)
    {
        // After an empty `default:`, the enum column's own values,
        // quoted, in their declared order.
        if (!cursor.InAttributeValue
            && EmptyDefaultAt(analysis, cursor) is { } tag)
        {
            // Offered only when the tag's unquoted type is `enum` and its values are known. The
            // SortText is the index padded to four digits, e.g. index 3 gives "0003", which keeps
            // declared order.
            return ColumnValues.Of(tag, analysis.RootScope) is not { } known
                || ColumnNames.Unquote(
                    tag.GetAttributeValue("type")) != "enum"
                    ? null
                    : [.. known.Select((word, index) => new CompletionItem
                    {
                        Label = word,
                        Kind = CompletionKind.Value,
                        Detail = "enum value",
                        InsertText = "'" + word + "'",
                        FilterText = word,
                        ReplaceSpan = new TextSpan(cursor.Offset, 0),
                        SortText = index.ToString("D4",
                            System.Globalization.CultureInfo.InvariantCulture)
                    })];
        }

        if (!cursor.InAttributeValue
            || cursor.Attribute?.Name is not ("values" or "default")
            || cursor.Attribute.Value is not { } value
            || cursor.TagElement is null)
        {
            return null;
        }

        ElementInfo description = this.Catalog
            .GetElement(cursor.TagElement.Name)
            ?? this.Catalog.GetElement(ElementInfo
                .BareName(cursor.TagElement.Name));
        // Only elements of the KScript.Data package qualify, and only when they have a name-list
        // `values` attribute and a `references` attribute.
        if (description?.Package != "KScript.Data"
            || description.GetAttribute("values") is
                not { IsNameList: true }
            || description.GetAttribute("references") is null)
        {
            return null;
        }

        // The enum class branch applies to a `values` attribute that does not start with '[' on an
        // enum column.
        if (cursor.Attribute.Name == "values"
            && !value.Value.TrimStart().StartsWith('[')
            && ColumnNames.Unquote(
                cursor.TagElement.GetAttributeValue("type")) == "enum")
        {
            // An inline value list of an enum column names an enum
            // class: the word under the cursor, dotted prefix included,
            // is replaced.
            int local = value.FromSource(cursor.Offset);
            if (local < 0 || local > value.Value.Length)
            {
                return null;
            }

            // The scan back takes dots but the scan forward does not. Example: value "m.Sta|te"
            // with local 5 gives start 0 and end 7, so "m.State" is replaced.
            int start = local;
            int end = local;
            while (start > 0
                && (IsColumnChar(value.Value[start - 1])
                    || value.Value[start - 1] == '.'))
            {
                start--;
            }

            while (end < value.Value.Length
                && IsColumnChar(value.Value[end]))
            {
                end++;
            }

            TextSpan replace = TextSpan.FromBounds(
                value.ToSource(start), value.ToSource(end));
            return EnumNameCompletions(analysis, replace);
        }

        if (cursor.Attribute.Name == "default")
        {
            // The `default` of an enum column takes one of its values,
            // from the definition or else from the model column.
            if (ColumnNames.Unquote(
                    cursor.TagElement.GetAttributeValue(
                        "type")) != "enum")
            {
                return null;
            }

            // Values from the column's own definition are used first, then the words of the model
            // column.
            List<string> words = ColumnValues.Of(cursor.TagElement, analysis.RootScope)
                ?? ColumnNames.ModelColumnAt(cursor.TagElement,
                    analysis.Path, out _)?.Words?.ToList();

            int local = value.FromSource(cursor.Offset);
            if (words is null
                || local < 0 || local > value.Value.Length)
            {
                return null;
            }

            return NameItems(analysis, value, local,
                description.GetAttribute("default"),
                words.Select(word => (word, "enum value")),
                "enum value", false);
        }

        // Reached for `values` only when it starts with '[' or the column is not an enum. The
        // words come from the model column.
        ModelColumn column = ColumnNames.ModelColumnAt(cursor.TagElement,
            analysis.Path, out _);
        if (column?.Words is null)
        {
            return null;
        }

        int position = value.FromSource(cursor.Offset);
        if (position < 0 || position > value.Value.Length)
        {
            return null;
        }

        // The field type serves as both each item's detail and the kind label passed to NameItems.
        string type = ColumnNames.FieldType(column);
        return NameItems(analysis, value, position, description
            .GetAttribute("values"),
            column.Words.Select(word => (word, type)), type,
            false);
    }

    private List<CompletionItem> EnumNameCompletions(
        DocumentAnalysis analysis,
        TextSpan replace)
    {
        // The file's own enum classes by their own name, then those of
        // imported files by their dotted import prefix, then the
        // project's enum types.
        List<CompletionItem> items =
        [.. analysis.Symbols
            .Where(symbol => symbol.EnumValues is not null
                && symbol.Alias is null
                && symbol.Kind != SymbolKind.Import)
            .DistinctBy(symbol => symbol.Name)
            .Select(symbol => EnumNameItem(symbol.Name, symbol.Name,
                symbol.EnumValues, replace, "1"))];
        // Only imports without a package contribute. Their enum members are labelled with the
        // import prefix but filtered by the bare member name.
        foreach (Symbol import in analysis.Symbols
            .Where(symbol => symbol.Kind == SymbolKind.Import
                && symbol.Package is null))
        {
            items.AddRange(import.Members
                .Where(member => member.Value.EnumValues is not null)
                .Select(member => EnumNameItem(
                    import.Name + "." + member.Key,
                    member.Key, member.Value.EnumValues, replace, "2")));
        }

        // Project enum types are appended after the file's own enums (sort group "1") and the
        // imported ones (sort group "2").
        items.AddRange(ProjectTypeCompletions(analysis, replace, ["enum"]));
        return items;
    }

    /// <summary>
    /// The detail lists every enum word, and the group prefix on SortText orders items by origin
    /// and then by label.
    /// </summary>
    private static CompletionItem EnumNameItem(
        string label,
        string filter,
        IReadOnlyList<string> words,
        TextSpan replace,
        string group)
    {
        return new CompletionItem
        {
            Label = label,
            Kind = CompletionKind.Value,
            Detail = "enum: " + string.Join(", ", words),
            FilterText = filter,
            ReplaceSpan = replace,
            SortText = group + label
        };
    }

    private MarkupElement EmptyDefaultAt(DocumentAnalysis analysis, Cursor cursor)
    {
        // The element whose `default` has nothing but its colon written
        // before the cursor: the cursor's own element where there is
        // one, otherwise the element found at the cursor's offset.
        MarkupElement tag = cursor.TagElement
            ?? analysis.Markup.FindElementAt(cursor.Offset);
        // An element with no `default` attribute, or whose default already has non-blank text, is
        // not empty.
        if (tag?.GetAttribute("default") is not { } attribute
            || attribute.Value is not null
                && attribute.ValueText.Trim().Length > 0)
        {
            return null;
        }

        ElementInfo description = this.Catalog.GetElement(tag.Name)
            ?? this.Catalog.GetElement(ElementInfo.BareName(tag.Name));
        // The cursor must lie at or after the end of the attribute name.
        if (description?.Package != "KScript.Data"
            || description.GetAttribute("references") is null
            || attribute.NameSpan.End > cursor.Offset)
        {
            return null;
        }

        // The source text between the name and the cursor must be exactly ":" once trimmed.
        // Example: "default: " qualifies, but "default:x" does not.
        string remainder = analysis.Source.Text[attribute.NameSpan.End..cursor.Offset];
        return remainder.TrimStart().StartsWith(':') && remainder.Trim() == ":"
            ? tag
            : null;
    }
}
