/*
 * Builds completion candidates inside call arguments and works out which declared parameter an
 * argument or a new argument is filling. Column, user-field and list-item completions each begin
 * from the innermost method call around the cursor, check the catalog or the document's
 * signatures, and offer names or accepted values, each with a replace span and a sort key. The
 * slot helpers build on one another: PositionalParameter counts positional arguments left of an
 * offset, OpenParameter also skips anything named or flagged elsewhere, and SlotParameter resolves
 * to a single unused parameter once names are involved. Variable ranking and argument typing reuse
 * these bindings to favour values whose shape matches the expected parameter type.
 */
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

/// <summary>Computes completions, hover, signature help and diagnostics for a document.</summary>
public sealed partial class LanguageService
{
    /// <summary>
    /// Offers the fields of the table that the call's receiver resolves to, either as bare column
    /// names or as "name:" labels for named values. Which mode applies depends on how the chosen
    /// method's first signature uses its parameters.
    /// </summary>
    private List<CompletionItem> ColumnCompletions(
        DocumentAnalysis analysis, ExpressionRegion region, ExprNode? node, HashSet<string> named, TextSpan replace)
    {
        List<CompletionItem> items = new();
        // Returns no items unless the node is a method call, its receiver's type can be inferred,
        // and that receiver has data columns.
        if (node is not MethodCallNode call || InferAt(analysis, region, call.Target) is not { } receiver
            || DataColumns.FieldsOf(receiver) is not { } table)
            return items;

        string? receiverType = new TypeInference(Catalog, analysis).ReceiverType(call.Name, receiver);
        List<CallableInfo> methods = Catalog.GetMethods(call.Name, receiverType).ToList();
        // A method with the Records role wins; otherwise the first one DataColumns.NamesFields
        // accepts. If neither exists, the parameter list is empty and no items result.
        CallableInfo? callable = methods.FirstOrDefault(c => c.Role == CallableRole.Records)
                                 ?? methods.FirstOrDefault(DataColumns.NamesFields);
        IReadOnlyList<ParameterInfo> parameters = callable?.Signatures.FirstOrDefault()?.Parameters ?? Array.Empty<ParameterInfo>();
        List<ColumnUse> uses = parameters.Select(DataColumns.Use).ToList();
        // A relation use implies column mode, and value mode applies only when no column use
        // exists. For example, uses [Value] give "name:" labels, while [Field, Value] give bare
        // names.
        bool relations = uses.Contains(ColumnUse.Relation);
        bool columns = relations || uses.Contains(ColumnUse.Field);
        bool values = uses.Contains(ColumnUse.Value) && !columns;
        if (!columns && !values)
            return items;

        int order = 0;
        // Non-generated fields sort first, and OrderBy is stable, so each group keeps its table
        // order. Order counts skipped fields too, so the three-digit SortText keeps this ordering
        // with gaps and lists these items before entries sorted plainly.
        foreach (FieldInfo field in table.Fields.Values.OrderBy(f => DataColumns.IsGenerated(f) ? 1 : 0))
        {
            order++;
            // In relation mode only relation fields are offered, and otherwise only non-relation
            // fields. Names already given in the call are dropped.
            if (named.Contains(field.Name) || relations != DataColumns.IsRelation(field))
                continue;
            if (values && SetsFields(call.Name) && DataColumns.IsGenerated(field))
                continue;
            // Generated fields ending in "_count" are never offered as values, whatever the method
            // is.
            if (values && field.Generated && field.Name.EndsWith("_count", StringComparison.Ordinal))
                continue;
            items.Add(new CompletionItem
            {
                Label = values ? $"{field.Name}:" : field.Name,
                Kind = CompletionKind.Field,
                Detail = field.Shape?.ToString(),
                Documentation = (field.Description is null ? "" : field.Description + "\n\n")
                                + $"A {(DataColumns.IsRelation(field) ? "relation" : "field")} of {table.Name}.",
                InsertText = values ? $"{field.Name}: " : field.Name,
                FilterText = field.Name,
                ReplaceSpan = replace,
                SortText = $"000!{order:D3}"
            });
        }
        return items;
    }

    /// <summary>
    /// Names of the methods whose values write fields, so generated fields are kept out of their
    /// value completions.
    /// </summary>
    private static bool SetsFields(string method)
        => method is "create" or "update" or "fake" or "fake_many" or "first_or_create" or "update_or_create";

    /// <summary>
    /// Offers settable fields of the users record as "name:" arguments, but only when some
    /// signature has a "User" parameter whose label contains "...". Fields already named in the
    /// call, or already declared as a parameter of any signature, are left out.
    /// </summary>
    private static List<CompletionItem> UserFieldCompletions(DocumentAnalysis analysis, List<SignatureInfo> signatures,
        HashSet<string> named, TextSpan replace)
    {
        List<CompletionItem> items = new();
        // Indexes Parameters by positions in ParameterTypes, so it relies on Parameters being at
        // least as long.
        if (!signatures.Any(s => s.ParameterTypes is not null && Enumerable.Range(0, s.ParameterTypes.Count)
                .Any(i => s.ParameterTypes[i]?.Trim() == "User" && s.Parameters[i].Label.Contains("...", StringComparison.Ordinal)))
            || analysis.UsersRecord is not { } users)
            return items;

        HashSet<string> written = signatures.SelectMany(s => s.Parameters.Select(p => ParameterName(p.Label))).ToHashSet(StringComparer.Ordinal);
        foreach (FieldInfo field in Analyzer.SettableUserFields(users))
        {
            if (named.Contains(field.Name) || written.Contains(field.Name))
                continue;
            items.Add(new CompletionItem
            {
                Label = $"{field.Name}:",
                Kind = CompletionKind.Field,
                Detail = field.DeclaredType ?? field.Shape?.ToString(),
                Documentation = (field.Description is null ? "" : field.Description + "\n\n")
                                + $"A field of {users.Name}, the users model.",
                InsertText = $"{field.Name}: ",
                FilterText = field.Name,
                ReplaceSpan = replace,
                SortText = $"000{field.Name}"
            });
        }
        return items;
    }

    /// <summary>The flag name a bare word at an argument list position spells, when it is one.</summary>
    internal static string? FlagName(ArgumentNode arg)
    {
        // A named argument is never a flag, even if its value is a bare word.
        if (arg.Name is not null)
            return null;
        return Analyzer.BareWord(arg) is (var name, _, _) ? name : null;
    }

    /// <summary>The parameter a positional argument claims: the next slot nothing named fills, and nothing feeding the
    /// method from the left has already taken.</summary>
    private static int PositionalParameter(
        SignatureInfo signature, ArgumentList args, int at, int piped, ISet<int>? placed = null)
    {
        // The first piped slots, capped at the parameter count, are filled from the left-hand
        // value, so counting starts after them.
        for (int piping = 0; piping < Math.Min(piped, signature.Details.Count); piping++)
            placed?.Add(piping);
        // Collects the names of every named argument in the call, including those after the
        // offset, so their slots are never claimed positionally.
        HashSet<string> reserved = args.Arguments.Where(a => a.Name is not null).Select(a => a.Name!).ToHashSet(StringComparer.Ordinal);
        int slot = piped;
        bool afterNamed = false;
        foreach (ArgumentNode earlier in args.Arguments.TakeWhile(a => a.Span.Start < at))
        {
            if (earlier.Name is not null)
            {
                afterNamed = true;
                continue;
            }
            SkipReserved();
            // A bare word spelling a flag parameter's name consumes the current slot only when it
            // is unmarked, comes before any named argument, and is one of that slot's
            // alternatives. Otherwise it reserves the flag's slot by name. For example, with (a,
            // b, mode) and f(x, mode|), x takes 0, mode reserves slot 2 instead of taking b, and
            // the result is 1.
            if (Analyzer.BareWord(earlier) is (var word, var marked, _) && signature.Details.Any(d => d.Alternatives is not null && d.Name == word))
            {
                if (marked || afterNamed
                    || slot >= signature.Details.Count
                    || signature.Details[slot].Alternatives is not { } words || !words.Contains(word, StringComparer.OrdinalIgnoreCase))
                {
                    reserved.Add(word);
                    continue;
                }
            }
            placed?.Add(slot);
            slot++;
        }
        SkipReserved();
        return slot;

        // Moves past slots whose names are reserved; it runs before each positional and once at
        // the end.
        void SkipReserved()
        {
            while (slot < signature.Details.Count && reserved.Contains(signature.Details[slot].Name))
                slot++;
        }
    }

    /// <summary>The parameter a new positional lands on once every keyword, flag and named value already given is
    /// accounted for.</summary>
    private static int OpenParameter(SignatureInfo signature, ArgumentList args, int at, int piped)
    {
        // Only arguments whose span does not contain the offset count, so the word being typed
        // never marks its own parameter as given. Flag words count wherever they stand.
        HashSet<string> given = new(args.Arguments
            .Where(a => a.Span.Start > at || at > a.Span.End)
            .Select(a => a.Name ?? (FlagName(a) is { } flag && signature.Details.Any(d => d.Alternatives is not null && d.Name == flag) ? flag : null))
            .Where(n => n is not null)!, StringComparer.Ordinal);
        int slot = PositionalParameter(signature, args, at, piped);
        while (slot < signature.Details.Count && given.Contains(signature.Details[slot].Name))
            slot++;
        return slot;
    }

    /// <summary>The parameter a new argument takes: the next open slot in a call nothing is named in, and otherwise the
    /// declared position of whatever single parameter the call is doing nothing with.</summary>
    private static int SlotParameter(SignatureInfo signature, ArgumentList args, int at, int piped)
    {
        // With no names or flags given, the open slot is the answer.
        int open = OpenParameter(signature, args, at, piped);
        HashSet<string> given = new(args.Arguments
            .Where(a => a.Span.Start > at || at > a.Span.End)
            .Select(a => a.Name ?? (FlagName(a) is { } flag && signature.Details.Any(d => d.Alternatives is not null && d.Name == flag) ? flag : null))
            .Where(n => n is not null)!, StringComparer.Ordinal);
        // Otherwise only a single leftover parameter is chosen. For example, with (a, b, c) and
        // f(a: 1, |), b and c are both unused, so the result is 3, meaning no slot.
        if (open < signature.Details.Count && given.Count == 0)
            return open;
        // A parameter sharing its highlight with one already given counts as given too.
        for (int position = 0; signature.Highlights is not null && position < signature.Details.Count; position++)
        {
            string? shared = signature.Highlights[position];
            if (shared is null || !Enumerable.Range(0, signature.Details.Count)
                    .Any(other => signature.Highlights[other] == shared && given.Contains(signature.Details[other].Name)))
                continue;
            given.Add(signature.Details[position].Name);
        }
        HashSet<int> placed = new();
        // Called only to fill placed with the slots positional arguments have taken; its returned
        // slot is not needed here.
        PositionalParameter(signature, args, at, piped, placed);
        List<int> unused = Enumerable.Range(0, signature.Details.Count)
            .Where(i => !placed.Contains(i) && !given.Contains(signature.Details[i].Name)).ToList();
        return unused.Count == 1 ? unused[0] : signature.Details.Count;
    }

    /// <summary>Whether a parameter, judging from how it is written in the prototype, may be left out.</summary>
    private static bool IsOptionalLabel(string label)
    {
        // For example, "limit?: int", "rest...: [T]" and "n: int = 5" are optional. A '?' or "..."
        // counts only before the first colon, but an '=' counts anywhere.
        string head = label.Split(':')[0].TrimEnd();
        return head.EndsWith('?') || head.EndsWith("...", StringComparison.Ordinal) || label.Contains('=');
    }

    /// <summary>The parameter an argument, positioned or named, is feeding.</summary>
    private static int BoundParameterIndex(SignatureInfo signature, ArgumentList args, ArgumentNode arg, int piped)
    {
        if (arg.Name is null)
            return PositionalParameter(signature, args, arg.Span.Start, piped);
        // Returns -1 when no parameter has that name, so callers must check the bounds.
        return signature.Details.ToList().FindIndex(d => d.Name == arg.Name);
    }

    /// <summary>The type of one argument of an ordinary method call, when the method takes it only one way.</summary>
    private string? CallArgumentTypeAt(DocumentAnalysis analysis, int offset)
    {
        ExpressionRegion? region = analysis.RegionAt(offset);
        if (region is null)
            return null;
        // Converts the document offset into the region's own text before looking for the call and
        // the argument spanning it, boundaries included.
        int index = region.Source.FromSource(offset);
        var (node, args) = InnermostCall(region, index);
        ArgumentNode? arg = args?.Arguments.FirstOrDefault(a => a.Span.Start <= index && index <= a.Span.End);
        if (arg is null)
            return null;
        // A missing type counts as a distinct value, so one untyped signature makes the type
        // ambiguous. Take(2) is enough to tell one type from several.
        List<string?> types = SignaturesFor(analysis, region, node!, out int piped, false)
            .Select(s => BoundParameterIndex(s, args!, arg, piped) is var i && s.ParameterTypes is { } parameterTypes
                         && 0 <= i && i < parameterTypes.Count ? parameterTypes[i] : null)
            .Distinct().Take(2).ToList();
        if (types.Count != 1 || TypeRef.Parse(types[0]) is not { } element)
            return null;
        // For a list literal the item type is returned, and only when the parameter itself is a
        // list.
        if (arg.Value is ListNode)
            return element.ListDepth > 0 ? element.Item.ToString() : null;
        return types[0];
    }

    /// <summary>
    /// Moves variables whose value shape fits the expected type to the front, or with matchingOnly
    /// keeps only those. Unknown types and "any" leave the list unchanged.
    /// </summary>
    private List<CompletionItem> RankVariables(
        DocumentAnalysis analysis, int offset, List<CompletionItem> variables, string? type, bool matchingOnly = false)
    {
        if (type is null || new TypeInference(Catalog, analysis).TypeNamed(type, offset) is not { Type: not "any" } expected)
            return variables;

        KScript.Language.Analysis.Scope scope = analysis.ScopeAt(offset);
        TypeRef? target = TypeRef.Parse(type);
        string? enumName = target?.Name;
        // When the expected type names an enum, a variable must also be declared with that same
        // enum type.
        bool isEnum = enumName is not null && scope.Lookup(enumName, offset) is { EnumValues: not null };
        HashSet<string> matching = scope.VisibleAt(offset).Where(s => !s.IsTypeDeclaration
                && s.Kind is not (SymbolKind.Function or SymbolKind.Import) && !s.HoldsSeveralTypes
                && MatchesValueShape(expected, s.Shape)
                && (!isEnum || TypeRef.Parse(SymbolValueType(analysis, s))?.Name == enumName)
                && (!matchingOnly || (target?.Optional ?? false) || TypeRef.Parse(SymbolValueType(analysis, s))?.Optional != true))
            .Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        if (matchingOnly)
            return variables.Where(i => matching.Contains(i.FilterText ?? i.Label)).ToList();
        // '!' sorts before digits and letters, and the stable OrderByDescending moves marked items
        // to the front while keeping their order.
        return matching.Count == 0 ? variables
            : variables.Select(i => matching.Contains(i.Label) ? WithSort(i, "!" + i.SortText) : i)
                .OrderByDescending(i => i.SortText.StartsWith('!')).ToList();
    }

    /// <summary>
    /// A null expected Name or Element matches anything. Otherwise the check recurses, so a list of
    /// int matches only a list of int.
    /// </summary>
    private static bool MatchesValueShape(TypeShape expected, TypeShape? actual) =>
        actual is not null && expected.Type == actual.Type && (expected.Name is null || expected.Name == actual.Name)
        && (expected.Element is null || MatchesValueShape(expected.Element, actual.Element));

    private static string? SymbolValueType(DocumentAnalysis analysis, Symbol symbol)
    {
        // Parameters declared under an "fn" element take their type from the function symbol
        // sharing that element. Other symbols read the "type" attribute.
        if (symbol.Kind == SymbolKind.Parameter && symbol.DeclaringElement?.Name == "fn")
        {
            Symbol? function = analysis.Symbols.FirstOrDefault(f => f.Kind == SymbolKind.Function && f.DeclaringElement == symbol.DeclaringElement);
            return function?.Parameters.FirstOrDefault(p => p.Name == symbol.Name)?.Type;
        }
        return symbol.DeclaringElement?.GetAttributeValue("type");
    }

    /// <summary>
    /// Offers accepted values for an item of a list literal argument whose parameter is a list of
    /// depth one, such as the word after "[a, " in f(tags: [a, |).
    /// </summary>
    private List<CompletionItem> ListItemCompletions(
        DocumentAnalysis analysis, ExpressionRegion region, int wordStart, TextSpan replace)
    {
        string source = region.Source.Value;
        int start = RawValueStart(source, wordStart);
        int after = start;
        // Steps back over whitespace so the item must directly follow '[' or ','; anything else
        // gives no completions.
        while (after > 0 && char.IsWhiteSpace(source[after - 1]))
            after--;
        if (after == 0 || source[after - 1] != '[' && source[after - 1] != ',')
            return new();
        var (node, args) = InnermostCall(region, wordStart);
        // The `[` or `,` this item directly follows: the list argument must hold both it and the word, and no item of
        // that list may span it.
        int delimiter = after - 1;
        ArgumentNode? list = args?.Arguments.FirstOrDefault(a => a.Value is ListNode value
            && value.Span.Contains(delimiter) && value.Span.Contains(wordStart)
            && !value.Items.Any(item => item.Span.ContainsStrict(delimiter)));
        if (list is null)
            return new();
        // The end of the replace span may lie past the word start, so the partial runs up to
        // whichever is later.
        int cursor = Math.Max(wordStart, region.Source.FromSource(replace.End));
        // An item that starts as a string or other prefixed literal gets no value completions.
        if (start < cursor && source[start] is '"' or '\'' or '$' or '@')
            return new();
        string partial = source[start..cursor];
        replace = region.Source.ToSource(TextSpan.FromBounds(start, RawValueEnd(source, cursor)));
        List<SignatureInfo> signatures = SignaturesFor(analysis, region, node!, out int piped, true);
        List<CompletionItem> items = new();
        foreach (SignatureInfo signature in signatures.Where(s => s.ParameterTypes is not null))
        {
            int position = BoundParameterIndex(signature, args!, list, piped);
            if (position < 0 || position >= signature.ParameterTypes!.Count
                || TypeRef.Parse(signature.ParameterTypes[position]) is not { ListDepth: 1 } type)
                continue;
            string name = signature.Details[position].Name;
            string itemType = type.Item.ToString();
            bool quoted = QuoteArgumentChoices(analysis, itemType);
            items.AddRange(AcceptedValues(analysis, itemType, partial).Select(value => new CompletionItem
            {
                Label = value.Value,
                Kind = CompletionKind.Value,
                Detail = value.Detail ?? name,
                Documentation = value.Documentation ?? $"A value for the items of `{name}` in `{signature.Label}`.",
                InsertText = quoted ? QuotedValue(value.Value) : ArgumentText(value.Value),
                ReplaceSpan = replace,
                FilterText = value.Value,
                SortText = $"000{value.Value}"
            }));
        }
        // Several signatures can offer the same value, so only the first item for each label is
        // kept, in signature order.
        return items.GroupBy(i => i.Label).Select(g => g.First()).ToList();
    }
}
