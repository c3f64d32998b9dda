using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    private void ReportUnknownElement(MarkupElement e)
    {
        // When ReportHabit reports, no retired or unknown warning follows for the same name.
        if (IsCode && ReportHabit(e))
            return;

        // In code a retired element is reported only when it was renamed; any
        // other retired name is treated as an unknown one.
        RetiredInfo? retired = catalog.GetRetiredElement(e.Name);
        if (IsCode && retired?.Renamed != true)
            retired = null;

        if (retired != null)
        {
            List<QuickFix> retiredFixes = [];
            if (retired.Rename != null)
                retiredFixes.Add(RenameElementFix(e, retired.Rename, retired.Renamed));
            Report(e.NameSpan, DiagnosticSeverity.Warning,
                   "KS3002",
                   Wording.Prose(retired.Message(IsCode ? e.Name : $"<{e.Name}>")), retiredFixes);
            return;
        }

        // This runs after the retired check, so a renamed retired statement is reported as retired
        // and not as a value.
        if (IsCode && ReportBareValueName(e))
            return;

        // Suggestions come only from elements with the Generic context.
        IEnumerable<string> known =
            catalog.Elements.Where(x => x.Context.HasFlag(ElementContext.Everywhere)).Select(x => x.Name);
        string? suggestion = Spelling.Closest(e.Name, known);
        Report(e.NameSpan, DiagnosticSeverity.Warning, "KS3001",
               IsCode
                   ? $"Unknown statement '{e.Name}'." + (suggestion != null ? $" Did you mean {suggestion}?" : string.Empty)
                   : $"Unknown element <{e.Name}>." + (suggestion != null ? $" Did you mean <{suggestion}>?" : string.Empty),
               suggestion != null ? [RenameElementFix(e, suggestion)] : null);
    }

    /// <summary>
    ///  A bare name that may be a value rather than a statement: the usual mistake
    ///  of writing <c>items</c> where the value is <c>$items</c>. This is only
    ///  ever reached once the catalogue has already refused the name.
    /// </summary>
    private bool ReportBareValueName(MarkupElement e)
    {
        // Only a bare name with no attributes and no children can be a value written without its
        // $.
        if (e.Attributes.Count > 0 || e.Children.Count > 0 || result.RootScope == null)
            return false;

        string name = e.Name;
        Symbol? variable = result.RootScope.Innermost(e.NameSpan.Start)
                                  .Lookup(name, e.NameSpan.Start, false);
        List<QuickFix> fixes = [];
        string constHint = string.Empty;

        // Type declarations are excluded even when their kind would otherwise match.
        if (variable is { Kind: SymbolKind.Variable or SymbolKind.LoopVariable or SymbolKind.Function or SymbolKind.Constant } value
            && !value.IsTypeDeclaration)
            fixes.Add(new QuickFix($"Change to ${name}", [new TextChange(e.NameSpan, "$" + name)]));
        else if (variable == null)
        {
            // Only the first file that declares the name is used for the hint.
            string? file = ConstantFiles(name).FirstOrDefault();
            if (file != null)
            {
                constHint = $" It is declared in {ProjectRelative(file)}.";
                foreach (QuickFix fix in ImportConstantFixes(name, e.NameSpan))
                {
                    string path = ProjectRelative(file);
                    // The import and the rename are two edits that must land
                    // together, so they are one fix.
                    fixes.Add(fix.Title.StartsWith("Import", StringComparison.Ordinal)
                        ? new QuickFix($"Change to ${name} and import {path}",
                                       [new TextChange(e.NameSpan, "$" + name), fix.Changes[0]])
                        : new QuickFix(fix.Title, [new TextChange(e.NameSpan, "$" + fix.Changes[0].NewText)]));
                }
            }
        }

        // Returning false lets the caller fall through to the plain unknown-statement report.
        if (fixes.Count == 0)
            return false;

        Report(e.NameSpan, DiagnosticSeverity.Warning, "KS3001",
               $"Unknown statement '{name}'. A value is written with its $: ${name}.{constHint}",
               fixes);
        return true;
    }

    private QuickFix RenameElementFix(MarkupElement e, string name, bool renamed = false)
    {
        List<TextChange> changes = [new(e.NameSpan, name)];
        // The closing tag is renamed too, so the start and end names stay matched.
        if (e.EndNameSpan != null)
            changes.Add(new TextChange(e.EndNameSpan.Value, name));
        // A rename is the change being offered; a near miss is a suggestion, and
        // the title says which one it is.
        string title = (renamed ? "Rename to " : "Change to ") +
                       (IsCode ? name : $"<{name}>");
        return new QuickFix(title, [.. changes]);
    }

    /// <summary>
    ///  Resolves an element to a component file in the page's component folder and
    ///  links to it; reports a missing one when it is required.
    /// </summary>
    private string? CheckComponent(MarkupElement e, bool required)
    {
        // Without a component folder nothing is linked or reported, even when the component is
        // required.
        string? folder = ComponentFiles.Folder(result.Path, files);
        if (folder == null)
            return null;
        string? owning = TemplateContracts.ComponentFile(files, folder, e.Name);
        if (owning != null)
        {
            result.Links.Add(new DocumentLink(e.NameSpan, owning, "component"));
            return owning;
        }
        if (!required)
            return null;

        IEnumerable<string> names = ComponentFiles.List(folder, files).Select(ComponentScript.Tag);
        string? suggestion = Spelling.Closest(e.Name, names);
        Report(e.NameSpan, DiagnosticSeverity.Error, "KS3001",
               Wording.Of($"No component named <{e.Name}> in {Path.GetFileName(folder)}.") +
               (suggestion != null ? Wording.Of($" Did you mean <{suggestion}>?") : null),
               suggestion != null ? [RenameElementFix(e, suggestion)] : null);
        return null;
    }

    /// <summary>
    ///  A list of names. Each name may be quoted or not; a value with an
    ///  interpolation or a <c>$</c> is not checked for being empty.
    /// </summary>
    private void CheckNameList(MarkupAttribute attr, AttributeInfo a)
    {
        if (attr.Value == null)
            return;

        // Only a required attribute is checked for being empty. A value that is quoted as a whole
        // is split without its quotes, so "" counts as zero names.
        if (a.Required && !attr.ValueText.Contains('{') && !attr.ValueText.Contains('$') &&
            NameList.Names(attr.ValueText.Trim() is var value && Quotes.TryUnquoteWhole(value, out string unquoted) ? unquoted : attr.ValueText).Count == 0)
        {
            // A zero-length value underlines the attribute name instead, so that the mark is
            // visible.
            TextSpan underline = attr.Value.SourceSpan.Length > 0 ? TrimmedSpan(attr.Value) : attr.NameSpan;
            // An enum's values get their own wording. It uses the enum's name, or "Name" when none
            // is written.
            Wording empty = attr.Owner?.Name == "enum" && attr.Name == "values"
                ? EnumValues.Missing(attr.Owner.GetAttributeValue("name")?.Trim() ?? "Name")
                : $"{attr.Name} needs at least one name: {attr.Name}: [name].";
            Report(underline, DiagnosticSeverity.Warning, "KS3006", empty);
        }

        // In a .kscript file a list of plain names needs no quotes: [a, b], not
        // ["a", "b"]. Both read the same, so this is a style point, not an error.
        if (IsCodeFile)
        {
            AttributeKind kind = a.Kind;
            // Json and Collection attributes keep their quotes.
            if (kind is not (AttributeKind.Expression or AttributeKind.ExpressionList) &&
                NameList.IsArray(attr.ValueText))
            {
                foreach ((string item, int start) in NameList.Split(attr.ValueText))
                {
                    // An item at offset 0 has no preceding character, so it cannot be quoted.
                    if (start == 0)
                        continue;
                    char previous = attr.ValueText[start - 1];
                    if (previous is not ('"' or '\''))
                        continue;
                    // Only a plain name can go bare.
                    if (!item.All(c => char.IsLetterOrDigit(c) || c == '_'))
                        continue;
                    // The span widens the item by one character on each side to cover both quotes.
                    // For ["ab"], the item at 2 gives span 1..5 over "ab" with its quotes. The
                    // closing quote is taken to follow the item directly.
                    TextSpan span = attr.Value.ToSource(new TextSpan(start - 1, item.Length + 2));
                    Report(span, DiagnosticSeverity.Warning, "KS6012",
                           $"Write {item} without quotes: a list of names holds bare names, [{item}].",
                           [new QuickFix($"Write {item}", [new TextChange(span, item)])]);
                }
            }
        }

        // A comma that follows another comma, or opens the list, names nothing.
        foreach (int comma in NameList.EmptySlots(attr.ValueText))
        {
            TextSpan span = attr.Value.ToSource(new TextSpan(comma, 1));
            Report(span, DiagnosticSeverity.Warning, "KS3006",
                   "Nothing comes before this comma. Remove it: each comma follows an item.",
                   [new QuickFix("Remove the comma", [new TextChange(span, string.Empty)])]);
        }
    }

    private void CheckAttributes(MarkupElement e, ElementInfo info)
    {
        foreach (MarkupAttribute attr in e.Attributes)
        {
            // For a known attribute every applicable value check runs. Continue then skips the
            // retired and unknown checks.
            AttributeInfo? a = info.GetAttribute(attr.Name);
            if (a != null)
            {
                CheckAttributeValue(attr, a);
                if (a.IsNameList)
                    CheckNameList(attr, a);
                FieldNameType? columns = FieldNameType.Of(a);
                if (columns != null && !columns.IsSelf)
                    CheckTableColumns(e, attr, a);
                if (TableNameType.Is(a))
                    CheckTableName(e, attr, a);
                continue;
            }

            // A retired attribute is reported with what to write instead.
            RetiredInfo? retired = catalog.GetRetiredAttribute(info, attr.Name);
            if (retired != null)
            {
                Wording message = retired.Renamed ? Wording.Prose(retired.Message($"'{attr.Name}'"))
                    : Wording.Of($"The '{attr.Name}' attribute was removed in KScript 2. {Wording.Prose(retired.Replacement)}");
                // The rename is offered only when the successor is a known attribute and the
                // element does not already write it. Otherwise the rename would produce an unknown
                // or a duplicate attribute.
                Report(attr.NameSpan, DiagnosticSeverity.Warning, "KS3004", message,
                       retired.Rename != null && info.GetAttribute(retired.Rename) != null && e.GetAttribute(retired.Rename) == null
                           ? [new QuickFix((retired.Renamed ? "Rename to " : "Change to ") + retired.Rename!,
                                           [new TextChange(attr.NameSpan, retired.Rename)])]
                           : null);
                continue;
            }

            if (info.AllowsExtraAttributes || attr.Name.StartsWith("xmlns", StringComparison.Ordinal))
                continue;
            // A bare "header-" with no name after it is still reported.
            if (info.Name == "respond" && attr.Name.StartsWith("header-", StringComparison.Ordinal)
                && attr.Name.Length > "header-".Length)
                continue; // response headers

            string? suggestion = Spelling.Closest(attr.Name, info.Attributes.Select(x => x.Name));
            Report(attr.NameSpan, DiagnosticSeverity.Error, "KS3003",
                   Wording.Of($"<{e.Name}> has no '{attr.Name}' attribute.") +
                   (suggestion != null ? $" Did you mean '{suggestion}'?" : AttributeList(info)),
                   suggestion != null ? [new QuickFix($"Change to {suggestion}", [new TextChange(attr.NameSpan, suggestion)])] : null);
        }

        foreach (AttributeInfo required in info.Attributes.Where(a => a.Required))
        {
            // A retired attribute that renames to the required one counts as present, so the
            // element gets only the retired warning and not a second one.
            if (e.GetAttribute(required.Name) == null && !RequiredSatisfiedOtherwise(e, info, required))
                Report(e.NameSpan, DiagnosticSeverity.Warning,
                       "KS3005", $"<{e.Name}> needs the '{required.Name}' attribute: {Wording.Prose(required.Description)}");
        }
    }

    private static string AttributeList(ElementInfo info)
        => info.Attributes.Count == 0 ? $" <{info.Name}> takes no attributes." : $" It takes: {string.Join(", ", info.Attributes.Select(a => a.Name))}.";

    /// <summary>
    ///  True when the element writes a retired attribute whose successor is the
    ///  required one.
    /// </summary>
    private bool RequiredSatisfiedOtherwise(MarkupElement e, ElementInfo info, AttributeInfo a)
        => e.Attributes.Any(x => catalog.GetRetiredAttribute(info, x.Name)?.Rename == a.Name);

    private void CheckAttributeValue(MarkupAttribute attr, AttributeInfo a)
    {
        string? value = attr.ValueText?.Trim();
        // A value containing { is interpolated and is not checked.
        if (value == null || value.Contains('{'))
            return; // interpolated: only known at run time

        // An empty option list accepts any keyword.
        if (a.Kind == AttributeKind.Keyword && a.Options.Count > 0
            && !a.Options.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            string? suggestion = Spelling.Closest(value, a.Options);
            Report(TrimmedSpan(attr.Value), DiagnosticSeverity.Warning, "KS3006",
                   $"'{value}' isn't a valid {a.Name}. Use one of: {string.Join(", ", a.Options)}.",
                   suggestion != null ? [new QuickFix($"Change to {suggestion}", [new TextChange(TrimmedSpan(attr.Value), suggestion)])] : null);
            // After a keyword report the word-list and bool checks are skipped.
            return;
        }

        // A list of words has a fixed menu too, checked word by word.
        if (a.ListWords is { } menu)
        {
            // Split the raw value text, not the trimmed one, so each item's offset lines up with
            // the value for ToSource. Unlike keyword options, this menu is matched
            // case-sensitively.
            foreach ((string name, int start) in NameList.Split(attr.ValueText))
            {
                if (menu.Contains(name, StringComparer.Ordinal))
                    continue;
                TextSpan item = attr.Value!.ToSource(new TextSpan(start, name.Length));
                string? spelled = Spelling.Closest(name, menu);
                Report(item, DiagnosticSeverity.Warning, "KS3006",
                       $"'{name}' isn't a valid {a.Name}. Use {string.Join(", ", menu)}.",
                       spelled != null ? [new QuickFix($"Change to {spelled}", [new TextChange(item, spelled)])] : null);
            }
        }
        else if (a.Kind == AttributeKind.Bool && Values.ParseBool(value) == null)
            Report(TrimmedSpan(attr.Value), DiagnosticSeverity.Warning, "KS3006",
                   $"'{a.Name}' takes true or false, not '{value}'.");
    }

    private void CheckStep(MarkupElement e, ElementInfo info)
    {
        ElementInfo? owner = ContentRules.StepsHolder(e.Parent, catalog.GetElement);
        if (ContentRules.Fits(owner, info))
            return;
        // An element with a required parent is reported by the placement check.
        if (info.MustBeInside?.Count > 0)
            return;
        // An empty name span falls back to the whole element span.
        Report(e.NameSpan.Length > 0 ? e.NameSpan : e.Span, DiagnosticSeverity.Warning,
               "KS3007", ContentRules.OnlySteps(owner, catalog.Elements));
    }

    private void CheckPlacement(MarkupElement e, ElementInfo info, MarkupElement? previous)
    {
        // Only the immediately preceding sibling is compared, ignoring case. An element with no
        // previous sibling is always reported.
        if (info.MustFollow is { Count: > 0 } && (previous == null || !info.MustFollow.Contains(previous.Name, StringComparer.OrdinalIgnoreCase)))
            Report(e.NameSpan, DiagnosticSeverity.Warning,
                   "KS3007", $"<{e.Name}> must come straight after {string.Join(" or ", info.MustFollow.Select(x => $"<{x}>"))}.");

        if (info.MustBeInside is { Count: > 0 })
        {
            bool within =
                // an element that must sit in a function may be nested at any depth
                // in it; a catch and the rest sit directly in their owner unless
                // any ancestor will do
                (info.Name != "catch" && info.MustBeInside.Contains("fn")) || info.InsideAnyAncestor
                    ? e.Ancestors().Any(a => info.MustBeInside.Contains(ElementInfo.BareName(a.Name), StringComparer.OrdinalIgnoreCase))
                    : OwningParent(e) is { } parent && info.MustBeInside.Contains(ElementInfo.BareName(parent.Name), StringComparer.OrdinalIgnoreCase);
            // A return anywhere inside a fn that declares returns is accepted, even where
            // MustBeInside does not name that fn directly.
            if (!within && info.Name == "return")
                within = e.Ancestors().Any(a => a.Name == "fn" && a.GetAttribute("returns") != null);
            // In a component, a <state> at the top level belongs to the component.
            if (!within && info.Name == "state" && (inComponentHtml || IsComponentPage))
                within = e.Parent == null;
            if (!within)
                Report(e.NameSpan, DiagnosticSeverity.Warning,
                       "KS3007", ContentRules.MustBeInside(e.Name, info.MustBeInside.ToList()));
        }

        if (info.Name is "break" or "continue")
        {
            bool inLoop = false;
            foreach (MarkupElement a in e.Ancestors())
            {
                // The search stops at the enclosing function, so a loop that only surrounds the
                // function does not count.
                if (a.Name == "fn")
                    break;
                if (catalog.GetElement(a.Name)?.IsLoop == true)
                {
                    inLoop = true;
                    break;
                }
            }
            if (!inLoop)
                Report(e.NameSpan, DiagnosticSeverity.Warning,
                       "KS3007", ContentRules.OutsideLoop(e.Name));
        }
    }

    /// <summary>
    ///  A <c>```csv</c> block is csv text: given any other type it is reported,
    ///  with a fix that reads its cells.
    /// </summary>
    /// <returns>
    ///  <c>true</c> when the value is a csv block, whether or not its type fits.
    /// </returns>
    private bool CheckCsvBlock(ExprNode node, string? type, DecodedText sourceText)
    {
        if (node is not LiteralNode { Kind: LiteralKind.String } block
            || StringBlock.ValueType(block.FenceTag) != "csv")
            return false;

        // The optional marker is stripped. No declared type, csv, string and any all accept the
        // block.
        string wanted = TypeText.WithoutOptional(type ?? string.Empty).Trim();
        if (wanted is "" or "csv" or "string" or "any")
            return true;

        // The cells decide the fix: one cell per line reads as a list, the rest
        // as rows.
        List<object> rows;
        try
        {
            // No header and no type inference, so every line counts as a row and every cell stays
            // text.
            rows = Csv.Read(null, new StringReader(block.Value), header: false, false);
        }
        catch (KScriptException)
        {
            return true; // unreadable csv is not reported here
        }
        bool oneColumn = rows.All(line => ((List<object>)line).Count == 1);
        // A list type loses its two-character suffix: "int[]" becomes "int".
        string element = TypeText.IsList(wanted) ? wanted[..^2] : wanted;
        // The element type decides the form. "int[]" gives "->cells(column: 0, as: int[])".
        // "Person" with two cells a row gives "->cells(as: Person)". A lower-case type always
        // takes the column form. element is never empty here, because a blank type returned above.
        string method = oneColumn || !char.IsUpper(element[0])
            ? $"->cells(column: 0, as: {element}[])" : $"->cells(as: {element})";
        TextSpan span = sourceText.ToSource(node.Span);
        // Only the fence line is marked.
        int lineEnd = source.Text.IndexOf('\n', span.Start, span.Length);
        // A trailing \r is left out so that CRLF files mark only the fence text.
        TextSpan fence = lineEnd < 0 ? span : TextSpan.FromBounds(span.Start, source.Text[lineEnd - 1] == '\r' ? lineEnd - 1 : lineEnd);
        Report(fence, DiagnosticSeverity.Warning, "KS5005",
               $"This ```csv block is csv text, not {wanted}: its {rows.Count} line{(rows.Count == 1 ? "" : "s")} are rows of cells. "
             + $"Read them with {method}, or declare it as csv.",
               [new QuickFix($"Read the cells with {method}", [new TextChange(new TextSpan(span.End, 0), method)])]);
        return true;
    }

    /// <summary>
    ///  Checks an argument that must be a model, or a table name where one is
    ///  accepted.
    /// </summary>
    private void CheckModelArgument(ExprNode value, ExpressionRegion region, bool acceptsTableName)
    {
        // Only literals, lambdas and names can be checked here.
        if (value is not (LiteralNode or ListNode or MapNode or LambdaNode or IdentifierNode or VariableNode))
            return;
        TypeShape shape = Infer(value, region);
        // A variable whose type was not declared is not checked.
        if (shape.Kind is "model" or "record" || (shape.Type is "any" or "record") || (value is VariableNode && !shape.Declared))
            return;
        // A table name is a string.
        if (acceptsTableName && shape.Type == "string")
        {
            // An interpolated name is only known at run time; only a blank
            // literal is certainly wrong.
            if (value is LiteralNode { Kind: LiteralKind.String, Template: null } empty && string.IsNullOrWhiteSpace(empty.Value))
                Report(region.Source.ToSource(value.Span), DiagnosticSeverity.Warning, "KS5005",
                       "A table name cannot be blank.");
            return;
        }

        // An unnamed type, or a map not written as one, is not reported.
        if (shape.Name == null && (shape.Type == "type" || (shape.Type == "map" && value is not MapNode)))
            return;

        string wanted = acceptsTableName ? "a model or a table name" : "a model";
        Report(region.Source.ToSource(value.Span), DiagnosticSeverity.Warning, "KS5005",
               $"This argument needs {wanted}, but its type is {shape.Display()}.");
    }
}
