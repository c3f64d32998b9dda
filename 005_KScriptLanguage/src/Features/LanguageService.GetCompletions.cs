/*
 * Builds the completion list for a cursor position. GetCompletions calls GetCompletionsCore, then
 * passes the result through Ranked, ShownAsTyped and PreselectExact, in that order.
 * GetCompletionsCore tries context-specific providers in a fixed order and returns the first that
 * gives a non-null list, so a provider earlier in the chain hides every later one. After that it
 * narrows the general offer by the trigger character and by the text just before the cursor. Small
 * helpers scan the source backwards over spaces, tabs and identifier characters to classify the
 * position. Builder methods turn catalog elements, packages and another file's symbols into items.
 */
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

// IDE features over analyses: completions.
public sealed partial class LanguageService
{
    /// <summary>
    /// Offers catalog elements as statement keywords. addFocus picks between two groups: when true,
    /// only elements whose MustFollow list is non-empty; when false, only those without one. catch
    /// skips that test and FitsHere, and uses the catchFollows rule instead.
    /// </summary>
    private List<CompletionItem> CodeStatementItems(DocumentAnalysis analysis, MarkupElement? parent,
             MarkupElement? previous, TextSpan replace, bool addFocus)
    {
        bool followOn = addFocus;
        var items = new List<CompletionItem>();
        foreach (var e in Catalog.Elements)
        {
            // A null MustFollow makes the comparison false, so such an element counts as having no
            // tail.
            var tail = e.MustFollow?.Count > 0;
            // catch only follows try / fn / type / model, or a catch that follows one of them.
            bool catchFollows = e.Name == "catch" &&
                (previous?.Name is "try" or "fn" or "type" or "model" ||
                 (previous?.Name == "catch" && previous.Parent?.Name is "try" or "fn" or "type" or "model"));
            // An element must be usable in script, not planned, not in NotCodeStatements,
            // placeable here, need no missing import, and not belong to another surface.
            if (e.Context.HasFlag(ElementContext.Script) && !e.Planned &&
                !NotCodeStatements.Contains(e.Name) &&
                (e.Name == "catch" ? catchFollows : tail == followOn && FitsHere(e, parent, previous)) &&
                !NeedsImport(analysis, e.Package) && !OtherSurface(e, parent))
            {
                // A statement snippet wins over the generic element snippet. When both are null,
                // InsertText stays null and IsSnippet is false.
                var snippet = CodeStatementSnippet(e.Name);
                var body = snippet ?? CodeElementSnippet(e);
                // Deprecated statements sort last.
                items.Add(new CompletionItem
                {
                    // Without a statement snippet, suggest again when the first argument offers values.
                    SuggestAgain = snippet == null && FirstArgumentSuggests(e),
                    Label = e.Name,
                    Kind = CompletionKind.Keyword,
                    Detail = e.Deprecated != null ? "statement (deprecated)" : "statement",
                    Documentation = ElementMarkdown(e, analysis.Markup.Syntax == SourceSyntax.Code),
                    Deprecated = e.Deprecated != null,
                    InsertText = body,
                    IsSnippet = body != null,
                    ReplaceSpan = replace,
                    SortText = e.Deprecated != null ? "9" + e.Name
                        : "0" + Ranking.Statement(e.Name, TestSettings.IsTestFileName(analysis.Path))
                });
                // throw has one more shape in code: conditional.
                if (e.Name == "throw")
                    items.Add(ConditionalThrowCompletion(replace, parent, includeThrow: true));
            }
        }
        return items;
    }
    // Conditional throw: inside a catch a bare throw rethrows the caught error;
    // elsewhere an error map gives the new error's fields.
    private static CompletionItem ConditionalThrowCompletion(TextSpan replace, MarkupElement? parent,
        bool includeThrow)
    {
        // With includeThrow false, the label and inserted text start at "if" instead of "throw
        // if".
        var label = includeThrow ? "throw if" : "if";
        // The parent itself is prepended, so a cursor directly inside a catch counts as handled,
        // as well as one nested deeper.
        var handled = parent != null &&
            parent.Ancestors().Prepend(parent).Any(e => e.Name == "catch");
        // Outside a catch the snippet adds an error map with two placeholders; inside one it stops
        // after the condition. Sort text "1…" places this after the "0…" statements and before
        // deprecated "9…" ones.
        return new CompletionItem
        {
            Label = label,
            Kind = CompletionKind.Keyword,
            Detail = handled ? "conditional rethrow" : "conditional throw",
            Documentation = "When the condition is true, a bare throw rethrows the "
                + "error being handled. Add an error map to throw a new error with "
                + "its fields.",
            InsertText = label + " ${1:condition}" + (handled ? ""
                : " {" + "\n\ttype: '${2:Network}'\n\tmessage: '${3:Request failed}'\n}"),
            IsSnippet = true,
            ReplaceSpan = replace,
            SortText = "1throw if"
        };
    }
    /// <summary>
    /// Only required attributes become arguments, and the positional one is moved to the front. n++
    /// runs lazily during ToList, after sorting, so tab stops follow the sorted order: the
    /// positional argument gets 1, the next 2, and so on.
    /// </summary>
    internal static string? CodeElementSnippet(ElementInfo e)
    {
        var n = 1;
        var first = CodeArguments.Positional(e.Name);
        var args = e.Attributes.Where(a => a.Required)
            .OrderBy(a => a.Name == first ? 0 : 1)
            .Select(a => ArgumentSnippets.Argument(a, n++, a.Name != first))
            .ToList();
        // With no required attributes the call part is empty, and no parentheses are written.
        var call = args.Count > 0 ? "(" + string.Join(", ", args) + ")" : string.Empty;
        // Block-content elements always get braces with the final tab stop inside, even with no
        // arguments. Other elements get only the call, or null when there is nothing to add.
        return e.Content is ContentKind.Statements or ContentKind.AssignmentStatements ? e.Name + call + " {" + "\n\t$0\n}"
            : call.Length > 0 ? e.Name + call : null;
    }
    /// <summary>
    /// Uses the same filter and ordering as CodeElementSnippet, so it tests the argument that
    /// receives tab stop 1.
    /// </summary>
    private static bool FirstArgumentSuggests(ElementInfo e)
    {
        // Only the first argument after sorting is checked; an empty list gives false.
        var first = CodeArguments.Positional(e.Name);
        var args = e.Attributes.Where(a => a.Required).OrderBy(a => a.Name == first ? 0 : 1).ToList();
        var arg = args.FirstOrDefault();
        return arg != null && ArgumentSnippets.SuggestsValues(arg);
    }
    /// <summary>
    /// Offers script elements from packages other than KScript.Core that have no MustBeInside
    /// restriction. closeTag selects the markup form, whose labels carry the "KScript." prefix.
    /// trailingSpace decides whether any insert text is built at all.
    /// </summary>
    private List<CompletionItem> PackageElementCompletions(TextSpan replace, bool closeTag, bool trailingSpace)
    {
        // The parameters are renamed here only for readability of the branches below.
        bool xml = closeTag, snippets = trailingSpace;
        var items = new List<CompletionItem>();
        foreach (var e in Catalog.Elements.Where(e => e.Package != null && e.Package != "KScript.Core" &&
            e.Context.HasFlag(ElementContext.Script) && (e.MustBeInside == null || e.MustBeInside.Count == 0)))
        {
            string? insert = null;
            // In markup form the prefix goes in front of the element snippet, and every closing
            // tag of that element name gets the same prefix.
            if (snippets)
                insert = xml ? "KScript." + ElementSnippet(e).Replace("</" + e.Name + ">", "</KScript." + e.Name + ">")
                    : CodeElementSnippet(e);
            items.Add(new CompletionItem
            {
                SuggestAgain = snippets && !xml && FirstArgumentSuggests(e),
                Label = xml ? "KScript." + e.Name : e.Name,
                Kind = CompletionKind.Element,
                Detail = e.Package,
                Documentation = ElementMarkdown(e, !xml),
                InsertText = insert,
                IsSnippet = insert != null,
                ReplaceSpan = replace,
                SortText = "0" + e.Name
            });
        }
        return items;
    }
    // Names another file declares that an import can take. Names already listed are left out.
    private List<CompletionItem> ImportNameCompletions(DocumentAnalysis analysis, string? src,
        TextSpan replace, IEnumerable<string> already)
    {
        // The import source is resolved relative to the directory of the analyzed file. It stays
        // null when the source is blank or the document has no path.
        var path = string.IsNullOrWhiteSpace(src) || analysis.Path == null ? null
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(analysis.Path))!,
                src.Trim()));
        // An unresolved or missing file yields an empty list rather than null.
        var text = path != null && Files.FileExists(path) ? Files.ReadText(path) : null;
        if (text == null)
            return new List<CompletionItem>();
        // Names already listed are trimmed and compared case-sensitively.
        var taken = new HashSet<string>(already.Select(n => n.Trim()), StringComparer.Ordinal);
        // The imported file is analyzed on its own to get its symbols.
        var imported = Analyze(text, path);
        // Functions are kept only when they have no SourcePath and the root-scope lookup of their
        // name returns that same symbol. Then only constants, functions, enums and symbols shaped
        // as "type" pass, already-listed names are dropped, and the first symbol of each name is
        // kept.
        return imported.Symbols
            .Where(s => s.Kind != SymbolKind.Function ||
                        s.SourcePath == null && imported.RootScope.Lookup(s.Name, int.MaxValue, false) == s)
            .Where(s => s.Kind is SymbolKind.Constant or SymbolKind.Function ||
                        s.EnumValues != null || s.Shape.Type == "type")
            .Where(s => !taken.Contains(s.Name))
            .GroupBy(s => s.Name).Select(g => g.First())
            .Select(s => new CompletionItem
            {
                Label = s.Name,
                Kind = s.Kind == SymbolKind.Function ? CompletionKind.Function : CompletionKind.Module,
                Detail = s.Kind == SymbolKind.Function ? s.TypedSignature : s.Shape.Display(),
                Documentation = s.Description,
                ReplaceSpan = replace,
                SortText = "0" + s.Name
            })
            .ToList();
    }

    /// <summary>
    /// Lists every catalog package except KScript.Core. Imported packages are labelled "imported"
    /// and get sort prefix "1", which puts them after the "0…" packages not yet imported.
    /// </summary>
    private List<CompletionItem> PackageCompletions(DocumentAnalysis analysis, TextSpan replace)
    {
        var items = new List<CompletionItem>();
        foreach (var (name, description) in Catalog.Packages.Where(p => p.Key != "KScript.Core"))
        {
            items.Add(new CompletionItem
            {
                Label = name,
                Kind = CompletionKind.Module,
                Detail = analysis.ImportedPackages.Contains(name) ? "imported" : "package",
                Documentation = description,
                ReplaceSpan = replace,
                SortText = (analysis.ImportedPackages.Contains(name) ? "1" : "0") + name
            });
        }
        return items;
    }
    // A code expression gap: after a pipe or an arrow, after a statement keyword, or
    // after an operator. Null means this is no gap.
    private List<CompletionItem>? ExpressionGapCompletions(DocumentAnalysis analysis, int wordStart,
        int offset, bool betweenWords)
    {
        // When betweenWords is true, the pipe and operator cases are skipped; the arrow and
        // keyword cases still apply.
        bool keywordsOnly = betweenWords;
        var text = analysis.Source.Text;
        // before moves back from the word start over whitespace to the last significant character.
        var before = wordStart;
        while (before > 0 && char.IsWhiteSpace(text[before - 1])) before--;
        // The items replace the partial word, from its start to the cursor.
        var span = TextSpan.FromBounds(wordStart, offset);
        // After a pipe (|>), the callable methods of the region that ends there.
        if (!keywordsOnly && before >= 2 && text[before - 1] == '>' && text[before - 2] == '|')
        {
            // After "|>", the region must end exactly after the '>'. The pipe position before-2 is
            // mapped into that region's own source. With no such region, the '>' later counts as
            // an operator, so expression-start items are offered instead.
            var region = analysis.Regions.FirstOrDefault(r => r.SourceSpan.End == before);
            if (region != null)
                return MethodCompletions(analysis,
                    region, region.Source.FromSource(before - 2), span, true);
        }
        // After "->", the region must start before the '-' and reach the gap. A missing region
        // gives an empty list, not null, so the caller tries nothing further.
        if (before >= 2 && text[before - 1] == '>' && text[before - 2] == '-')
        {
            var region = analysis.Regions
                .FirstOrDefault(r => r.SourceSpan.Start < before - 2 && r.SourceSpan.End >= before);
            if (region == null) return new List<CompletionItem>();
            return MethodCompletions(analysis, region, region.Source.FromSource(before - 2),
                span, false);
        }
        // lower moves back over the identifier that ends at before, to test it against the
        // expression keywords.
        var lower = before;
        while (lower > 0 && Lexer.IsIdentChar(text[lower - 1])) lower--;
        var statementStart = lower < before && ExpressionKeywordsBefore.Contains(text[lower..before]);
        // For example, in "x = " the character before the gap is '=', so expression-start items
        // apply.
        var afterOperator = !keywordsOnly && before > 0 &&
            "=+-*/%<>!?:,([&|".IndexOf(text[before - 1]) >= 0;
        // Null tells the caller this position is not an expression gap.
        return statementStart || afterOperator ? ExpressionStartCompletions(analysis, offset, span) : null;
    }
    /// <summary>
    /// Only documents of kind Script require imports; elements with no package never need one.
    /// </summary>
    private static bool NeedsImport(DocumentAnalysis analysis, string? package) =>
        package != null && analysis.Kind == DocumentKind.Script &&
        !analysis.ImportedPackages.Contains(package);
    /// <summary>
    /// Returns the separator only when at least one space or tab sits between it and the offset.
    /// "f(a, " gives ',', while "f(a," gives null.
    /// </summary>
    private static char? SeparatorBeforeSpaces(string text, int offset)
    {
        var i = offset;
        while (i > 0 && text[i - 1] is '\t' or ' ') i--;
        var separator = i < offset && i > 0 && text[i - 1] is '(' or ',' or ':' or '=';
        return separator ? text[i - 1] : null;
    }
    // True when the `{` just typed opens a block: directly after an element's head,
    // or at the end of a line after a head.
    private static bool OpensBlock(DocumentAnalysis analysis, int offset)
    {
        // Applies only to code syntax, and only when the character just before the offset is '{'.
        if (analysis.Markup.Syntax != SourceSyntax.Code || offset <= 0 || analysis.Source.Text[offset - 1] != '{')
            return false;
        // The brace opens a block when the element found there has a start tag ending exactly at
        // the brace.
        var head = analysis.Markup.FindElementAt(offset - 1);
        return head?.StartTagSpan.End == offset - 1 || EndsLineAfterHead(analysis.Source.Text, offset - 1);
    }
    /// <summary>
    /// The rest of the line after the brace may hold only whitespace or '}', which allows an
    /// auto-closed brace. Before the brace, after skipping spaces, there must be ')' or an
    /// identifier character. "run(x) {}" passes.
    /// </summary>
    private static bool EndsLineAfterHead(string text, int brace)
    {
        for (var i = brace + 1; i < text.Length && text[i] != '\n'; i++)
            if (text[i] is not ('\t' or '\r' or ' ' or '}')) return false;
        var lower = brace - 1;
        while (lower >= 0 && text[lower] is '\t' or ' ') lower--;
        return lower >= 0 && (text[lower] == ')' || Lexer.IsIdentChar(text[lower]));
    }
    /// <summary>
    /// Needs at least one space or tab after "-&gt;"; a bare "-&gt;" right before the offset gives
    /// false.
    /// </summary>
    private static bool ArrowBeforeSpaces(string text, int offset)
    {
        var i = offset;
        while (i > 0 && text[i - 1] is '\t' or ' ') i--;
        return i < offset && i >= 2 && text[i - 1] == '>' && text[i - 2] == '-';
    }
    /// <summary>
    /// Needs at least one space or tab after the word. The word is read over letters only, and it
    /// is rejected when another identifier character precedes it, so "x1as " does not match "as".
    /// </summary>
    private static bool TypeKeywordBeforeSpaces(string text, int offset)
    {
        var i = offset;
        while (i > 0 && text[i - 1] is '\t' or ' ') i--;
        if (i == offset) return false;
        var lower = i;
        while (lower > 0 && char.IsLetter(text[lower - 1])) lower--;
        if (lower > 0 && Lexer.IsIdentChar(text[lower - 1])) return false;
        var word = text[lower..i];
        return word is "extends" or "as" or "catch" or "throw";
    }
    /// <summary>
    /// ShownAsTyped runs before PreselectExact because it rebuilds items without copying Preselect.
    /// </summary>
    public List<CompletionItem> GetCompletions(DocumentAnalysis analysis, int offset, string? trigger = null)
    {
        var items = GetCompletionsCore(analysis, offset, trigger);
        // Rank first, then keep typed prefixes filtering, then mark the exact match.
        return PreselectExact(analysis.Source.Text, offset, ShownAsTyped(analysis.Source.Text, offset, Ranked(items)));
    }
    // An item whose filter text or label is exactly the word before the cursor is preselected.
    internal static List<CompletionItem> PreselectExact(string text, int offset, List<CompletionItem> items)
    {
        // Acts only when the cursor directly follows an identifier character; otherwise the list
        // is returned unchanged.
        if (offset <= 0 || offset > text.Length || !Lexer.IsIdentChar(text[offset - 1])) return items;
        var from = offset;
        while (from > 0 && Lexer.IsIdentChar(text[from - 1])) from--;
        var word = text[from..offset];
        // The comparison is ordinal and case-sensitive, and only the first matching item is
        // preselected.
        var i = items.FindIndex(i => string.Equals(i.FilterText ?? i.Label, word, StringComparison.Ordinal));
        if (i < 0) return items;
        var e = items[i];
        // The item is rebuilt with all fields copied and Preselect set, and it replaces the
        // original in the same list.
        items[i] = new CompletionItem
        {
            Label = e.Label, Kind = e.Kind, Detail = e.Detail, Documentation = e.Documentation,
            IsSnippet = e.IsSnippet, InsertText = e.InsertText, ReplaceSpan = e.ReplaceSpan, SortText = e.SortText,
            FilterText = e.FilterText, Deprecated = e.Deprecated, SuggestAgain = e.SuggestAgain,
            ShowsSignature = e.ShowsSignature, AdditionalEdits = e.AdditionalEdits, Preselect = true
        };
        return items;
    }
    // When the replaced range starts with quote or sigil characters that the item's filter
    // text does not begin with, those characters are put in front of the filter text, and
    // the label becomes the insert text where there was none.
    internal static List<CompletionItem> ShownAsTyped(string text, int offset, List<CompletionItem> items)
    {
        // Example: a replace span covering `  "na` around an item labelled name skips the spaces,
        // takes the quote as typed, sets the filter text to "name with the quote in front, and
        // sets the insert text to name if it was null.
        for (var i = 0; i < items.Count; i++)
        {
            var e = items[i];
            var replaceStart = e.ReplaceSpan.Start;
            // Items whose replace span starts at or after the cursor are left alone, and an offset
            // past the text is never indexed.
            if (replaceStart >= offset || offset > text.Length)
                continue;
            // Skip leading spaces and tabs of the replaced range.
            while (replaceStart < offset && text[replaceStart] is '\t' or ' ') replaceStart++;
            var from = replaceStart;
            // Then the quote and sigil characters that follow.
            while (from < offset && text[from] is '"' or ':' or '#' or '$' or '@' or '`' or '\'') from++;
            // Nothing typed in the quote or sigil set means no change.
            if (from == replaceStart)
                continue;
            var typed = text[replaceStart..from];
            var longName = e.FilterText ?? e.Label;
            // An item whose filter text already begins with the typed characters keeps its own
            // filter text.
            if (!longName.StartsWith(typed, StringComparison.Ordinal))
                items[i] = new CompletionItem
                {
                    Label = e.Label,
                    Kind = e.Kind,
                    Detail = e.Detail,
                    Documentation = e.Documentation,
                    IsSnippet = e.IsSnippet,
                    InsertText = e.InsertText ?? e.Label,
                    ReplaceSpan = e.ReplaceSpan,
                    SortText = e.SortText,
                    FilterText = typed + longName,
                    Deprecated = e.Deprecated,
                    SuggestAgain = e.SuggestAgain,
                    ShowsSignature = e.ShowsSignature,
                    AdditionalEdits = e.AdditionalEdits
                };
        }
        return items;
    }
    /// <summary>
    /// Comments and positions beside steps get nothing at all.
    /// </summary>
    private List<CompletionItem> GetCompletionsCore(DocumentAnalysis analysis, int offset, string? trigger)
    {
        if (InCodeComment(analysis, offset) || InCodeBesideSteps(analysis, offset))
            return new List<CompletionItem>();
        // Argument completions for a code statement take priority only for these triggers; a '{'
        // or '[' trigger skips them.
        if (trigger is null or " " or "," or "(")
        {
            // A code statement's arguments come first.
            var names = StatementArgumentCompletions(analysis, offset);
            if (names != null) return names;
        }
        // A '{' that opens a block offers nothing, so no list pops up while a block is being
        // typed.
        if (trigger == "{" && OpensBlock(analysis, offset))
            return new List<CompletionItem>();
        // Each provider returns null when the position is not its kind, and the first non-null
        // list wins, so this order matters.
        var file = MaskSymbolCompletions(analysis, offset);
        if (file != null) return file;
        var mask = MaskValueCompletions(analysis, offset);
        if (mask != null) return mask;
        var record = RecordKeyCompletions(analysis, offset);
        if (record != null) return record;
        var dot = LeadingDotCompletions(analysis, offset);
        if (dot != null) return dot;
        // Inside a type's extends list or a model's options, only those completions apply.
        var typeList = InheritanceCompletionsAt(analysis, offset) ?? ModelOptionCompletionsAt(analysis, offset);
        // Attribute-value providers run in order; the first non-null result is returned.
        if (analysis.MarkupAt(offset).Kind != DocumentKind.Script)
        {
            var cur = Locate(analysis, offset);
            if (cur.InAttributeValue)
            {
                var props = ComponentPropValues(analysis, cur);
                if (props != null) return props;
            }
            if (cur.InAttributeValue)
            {
                var live = LiveAttributeValues(analysis, cur);
                if (live != null) return live;
            }
            if (cur.InAttributeValue && HandlerMemberCompletions(analysis, cur) is { } members)
                return members;
            // When the attribute value is already a shorthand, only shorthands are offered;
            // otherwise they are listed ahead of the general offer.
            if (cur.InAttributeValue && ShorthandCompletions(analysis, cur) is { } shorthand)
            {
                if (HandlerShorthands.IsShorthand(cur.Attribute!.Value.Value))
                    return shorthand;
                return shorthand.Concat(GetCompletionsAt(analysis, offset)).ToList();
            }
            // In a start tag, outside the name and any value, attributes are offered only at a
            // page attribute position; elsewhere the result is empty.
            if (cur.InStartTag && !cur.InElementName && !cur.InAttributeValue)
            {
                if (!PageAttributePosition(analysis.Source.Text, offset))
                    return new List<CompletionItem>();
                return AttributeCompletions(analysis, cur.TagElement!, offset);
            }
        }
        // Inside a type's extends list or a model's options, operator completions do not apply.
        if (typeList == null)
        {
            var after = AfterOperatorCompletions(analysis, offset, trigger);
            if (after != null) return after;
        }
        // After a space, a separator before it stands in for the trigger.
        var fnArg = trigger == " " ? SeparatorBeforeSpaces(analysis.Source.Text, offset) : null;
        // A '(' or ',' separator becomes the trigger, so the call-argument filters below apply.
        // ':' and '=' keep the space trigger.
        if (fnArg is '(' or ',') trigger = fnArg.ToString();
        // After a type keyword (extends, as, catch, throw) the full offer applies.
        if (trigger == " " && fnArg == null && typeList == null && TypeKeywordBeforeSpaces(analysis.Source.Text, offset))
            return GetCompletionsAt(analysis, offset);
        // After an arrow the full offer applies too.
        if (trigger == " " && fnArg == null && typeList == null && ArrowBeforeSpaces(analysis.Source.Text, offset))
            return GetCompletionsAt(analysis, offset);
        // After ':', and after '=' that is not an expected field slot, a mixed offer is cut to
        // values. For example, values plus keywords leaves only the values, while values plus
        // functions stays whole.
        if (fnArg is ':' or '=' && typeList == null)
        {
            var slot = fnArg == '=' ? ExpectedSlotAt(analysis, offset) : null;
            if (slot is not { IsField: true })
            {
                // When the offer mixes in anything besides values and functions, only values remain.
                var all = GetCompletionsAt(analysis, offset);
                return all.All(i => i.Kind is CompletionKind.Value or CompletionKind.Function)
                    ? all : all.Where(i => i.Kind == CompletionKind.Value).ToList();
            }
        }
        // A space in markup inside a start tag offers attributes; otherwise control falls through.
        if (trigger == " " && typeList == null && analysis.MarkupAt(offset).Syntax != SourceSyntax.Code)
        {
            // In markup, a space inside a start tag offers attributes.
            var cursor = Locate(analysis, offset);
            if (cursor != null && cursor.InStartTag && !cursor.InElementName && !cursor.InAttributeValue && cursor.TagElement != null)
                return AttributeCompletions(analysis, cursor.TagElement, offset);
        }
        // After "not " only the flag keywords from the general offer remain.
        if (trigger == " " && fnArg == null && typeList == null && AfterWord(analysis.Source.Text, offset, "not"))
            return GetCompletionsAt(analysis, offset).Where(i => i.Kind == CompletionKind.Keyword && i.Detail == "flag").ToList();
        // Otherwise a space offers nothing outside an expected field slot.
        if (trigger == " " && typeList == null)
        {
            // Any other space trigger offers nothing unless the position is an expected field
            // slot.
            var slot = ExpectedSlotAt(analysis, offset);
            if (slot is not { IsField: true })
                return new List<CompletionItem>();
        }
        // An extends list or model options replaces the general offer entirely.
        var items = typeList ?? GetCompletionsAt(analysis, offset);
        // Whether a [ or , trigger opens an expected field slot.
        var fieldSlot = (trigger == "[" || trigger == ",") && ExpectedSlotAt(analysis, offset) is { IsField: true };
        // Right after [, offer nothing unless values or fields are there.
        if (trigger == "[" && offset > 0 && analysis.Source.Text[offset - 1] == '[' && typeList == null && !fieldSlot)
        {
            var hasDataSource = items.Any(i => i.Kind is CompletionKind.Value or CompletionKind.Field);
            if (!hasDataSource) return new List<CompletionItem>();
        }
        // For '(' or ',' triggers, including ones rewritten from a space, a list with no function,
        // element, parameter, field or flag keyword is dropped.
        if (typeList == null && !fieldSlot && trigger is "(" or "," &&
            !items.Any(i => i.Kind is CompletionKind.Function or CompletionKind.Element
                            or CompletionKind.Parameter or CompletionKind.Field ||
                            (i.Kind == CompletionKind.Keyword && i.Detail == "flag")))
            return new List<CompletionItem>();
        // Right after a comma, a space is put in front of each insert text, so "f(a," becomes
        // "f(a, b". The filter text is fixed to the old filter text or label.
        if (trigger == "," && offset > 0 && analysis.Source.Text[offset - 1] == ',')
            return items.Select(i => new CompletionItem
            {
                Label = i.Label, Kind = i.Kind, Detail = i.Detail, Documentation = i.Documentation,
                IsSnippet = i.IsSnippet, InsertText = " " + (i.InsertText ?? i.Label),
                ReplaceSpan = i.ReplaceSpan, SortText = i.SortText, FilterText = i.FilterText ?? i.Label,
                Deprecated = i.Deprecated, SuggestAgain = i.SuggestAgain, ShowsSignature = i.ShowsSignature,
                AdditionalEdits = i.AdditionalEdits
            }).ToList();
        return items;
    }
}
