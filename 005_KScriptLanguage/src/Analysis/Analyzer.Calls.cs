using System.Text.RegularExpressions;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// Checks each group of alternative parameters in a call. A group with none of
    /// its members given is reported at the call. A group with more than one member
    /// given is reported at the second one, with a fix that removes it. A member
    /// given as null or false does not count as given.
    /// </summary>
    /// <param name="display">The function as the diagnostic names it.</param>
    /// <param name="signature">The parameters of the signature taken.</param>
    /// <param name="filled">The argument bound to each slot.</param>
    /// <param name="region">The expression the call stands in.</param>
    /// <param name="callSpan">The call on the document.</param>
    void CheckGroups(string display, System.Collections.Generic.List<ParameterSlot> signature,
        System.Collections.Generic.Dictionary<int, ArgumentNode?> filled, ExpressionRegion region, TextSpan callSpan)
    {
        // The index is the slot's place in the signature, which is also the key of filled.
        foreach (var group in signature.Select((p, i) => (p, i)).Where(x => x.p.InGroup).GroupBy(x => x.p.Group))
        {
            // Every member written by name is recorded, whatever its value.
            foreach (var (_, i) in group)
            {
                if (filled.TryGetValue(i, out var a) && a?.Name is not null)
                {
                    result.OneOfSpans.Add(region.Source.ToSource(a.NameSpan));
                }
            }
            var names = group.Select(x => x.p.Name).ToList();
            // Members bound to an argument, minus literal null and literal false, in document
            // order, so that the second one given is the one reported.
            var filledOutside = group.Where(x => filled.TryGetValue(x.Item2, out var a) && a is not null
                    && a.Value is not LiteralNode { Kind: LiteralKind.Null }
                    && a.Value is not LiteralNode { Kind: LiteralKind.Bool, Value: "false" })
                .Select(x => filled[x.Item2]!).OrderBy(a => a.Span.Start).ToList();
            // Only values written out in place count toward a conflict. A variable or a degraded
            // bare word can still keep the group from being missing without counting as a second
            // member.
            var given = filledOutside.Where(a => a.Value is LiteralNode or ListNode or MapNode or LambdaNode || (
                a.Name is null && BareWord(a) is { } b && !b.Negated)).ToList();
            // No member gives the missing-group report and two or more given gives the conflict
            // report. Exactly one, or only members that don't count, gives nothing.
            var problem = filledOutside.Count == 0 ? ParameterList.GroupProblem(display, names, group.First().p.GroupOptional, 0)
                : given.Count > 1 ? ParameterList.GroupProblem(display, names, group.First().p.GroupOptional, given.Count) : null;
            if (problem is not null)
            {
                // A missing group has no argument to point at, so it is reported at the call
                // without a fix.
                var over = given.Count > 1 ? given[1] : null;
                Report(over is null ? callSpan : region.Source.ToSource(over.Name is not null ? over.NameSpan : over.Span),
                    DiagnosticSeverity.Warning, over is null ? "KS5004" : "KS5008", problem,
                    over is null ? null : new[] { new QuickFix($"Remove {over.Name ?? "this argument"}",
                        new[] { new TextChange(ArgumentRemovalSpan(over, region), string.Empty) }) });
            }
        }
    }

    /// <summary>
    /// The argument together with the whitespace and the comma before it, so that
    /// removing it leaves no doubled comma.
    /// </summary>
    /// <param name="a">The argument that is not taken.</param>
    /// <param name="region">The expression the argument stands in.</param>
    static TextSpan ArgumentRemovalSpan(ArgumentNode a, ExpressionRegion region)
    {
        // The text scanned is the region's, so the walk back runs in region positions and is
        // mapped to the document after.
        var argument = region.Source.ToSource(a.Span);
        var text = region.Source.Value;
        var start = a.Span.Start;
        while (start > 0 && char.IsWhiteSpace(text[start - 1])) start--;
        // Only one comma directly before the argument is taken. Here the argument is always a
        // second given one, so an earlier argument and its comma exist. For ", b: 2" in "f(a: 1,
        // b: 2)" the removal is ", b: 2".
        if (start > 0 && text[start - 1] == ',') start--;
        // Start and end are each mapped from region to document positions.
        var before = region.Source.ToSource(new TextSpan(start, a.Span.Start - start));
        return new TextSpan(before.Start, argument.End - before.Start);
    }

    /// <summary>
    /// A bare word bound to a parameter. A word the parameter takes passes. A yes
    /// or no given by name to a flag is reported with the flag form to write. Any
    /// other word given to a parameter that isn't an enum is reported as unquoted
    /// text unless it reads as a pattern. A word no enum value matches is reported
    /// as a bad value.
    /// </summary>
    /// <param name="display">The callable as it displays.</param>
    /// <param name="a">The bare argument.</param>
    /// <param name="slot">The parameter it is bound to.</param>
    /// <param name="word">The text, member or pattern.</param>
    /// <param name="region">The expression the argument stands in.</param>
    void ResolveEnumWord(string display, ArgumentNode a, ParameterSlot slot, string word, ExpressionRegion region)
    {
        // The argument is settled here, so it no longer waits to be reported as bare.
        pendingBare.Remove(a);
        var node = BareWord(a)?.Item3;
        // Without a bare-word node the whole value is underlined.
        var span = region.Source.ToSource(node?.Span ?? a.Value.Span);
        if (slot.Match(word) is not null) return;
        // Only a yes/no word written by name to a non-enum flag. The fix replaces name and value
        // together, so "verbose: no" becomes "not verbose".
        if (!slot.IsEnum && slot.Flag && a.Name is not null && CodeArguments.IsBoolWord(word))
        {
            // a flag is written on its own for true and with not for false
            var written = FlagText.IsYes(word) ? slot.Name : $"not {slot.Name}";
            Report(span, DiagnosticSeverity.Warning, "KS6011",
                $"Write {written}: in a .kscript file yes and no aren't true and false, and a true/false option is a flag ({slot.Name} on its own for true, not {slot.Name} for false).",
                new[] { new QuickFix($"Write {written}", new[] { new TextChange(region.Source.ToSource(a.Span), written) }) });
            return;
        }
        if (!slot.IsEnum)
        {
            // A word that reads as a pattern is accepted as one.
            if (a.Value is IdentifierNode u && TryPatternLiteral(u, region, null, true)) return;
            Report(span, DiagnosticSeverity.Warning, "KS2004",
                $"'{word}' isn't a value. '{slot.Name}' of {display} isn't an enum, so write text in quotes ('{word}') or a variable (${word}).",
                new[] { new QuickFix($"Quote as '{word}'", new[] { new TextChange(span, $"'{word}'") }) });
            return;
        }
        // Enum words are written bare, so the correction is not quoted.
        ReportBadValue(display, slot, word, span, false);
    }

    /// <summary>
    /// An argument given to a parameter of type <c>type</c>. Quoted type names and
    /// lists written for list types are reported with the form to write, and a name
    /// that is no known type is reported as unknown. Returns true when the argument
    /// was handled here.
    /// </summary>
    /// <param name="a">The argument.</param>
    /// <param name="slot">The parameter it is bound to.</param>
    /// <param name="region">The expression the argument stands in.</param>
    bool CheckTypeWords(ArgumentNode a, ParameterSlot slot, ExpressionRegion region)
    {
        // False lets the caller go on with its other checks.
        if (slot.Type != "type" || a.Value is null) return false;
        // Taken from the argument's place, so type lookups see the declarations visible there.
        var offset = region.Source.ToSource(a.Span.Start);
        // From here on this method handles the argument, so neither bare-word report may fire for
        // it too.
        pendingBareItems.Remove(a);
        pendingBare.Remove(a);
        var span = region.Source.ToSource(a.Value.Span);
        // A plain quoted name with optional [] suffixes, such as 'Price[]'. Templates and fenced
        // text are left alone.
        if (a.Value is LiteralNode { Kind: LiteralKind.String, Template: null, FenceTag: null } l
            && Regex.IsMatch(l.Value.Trim(), @"^[A-Za-z_]\w*(?:\[\])*$"))
        {
            var written = l.Value.Trim();
            Report(span, DiagnosticSeverity.Warning, "KS5005",
                $"A type is written without quotes: {slot.Name}: {written}.",
                new[] { new QuickFix($"Change to {written}", new[] { new TextChange(span, written) }) });
            return true;
        }
        if (a.Value is ListNode list)
        {
            // Only [Price] with a single bare name has a fix (Price[]). Other lists get the
            // message without a fix.
            var written = list.Items.Count == 1 && list.Items[0] is IdentifierNode item ? item.Name + "[]" : null;
            Report(span, DiagnosticSeverity.Warning, "KS5005",
                $"A list type is written as a declaration writes it: {slot.Name}: {written ?? "Price[]"}.",
                written is null ? null : new[] { new QuickFix($"Change to {written}", new[] { new TextChange(span, written) }) });
            return true;
        }
        if (a.Value is IdentifierNode identifier)
        {
            // A value already known to be a type passes. Otherwise the name must be a type visible
            // at the argument. The inference is built once and reused.
            var shape = Infer(identifier, region);
            if ((shape is null || shape.Type != "type")
                && (types ??= new TypeInference(catalog, result)).TypeNamed(identifier.Name, offset) is null)
            {
                Report(span, DiagnosticSeverity.Warning, "KS3006",
                    $"Unknown type '{identifier.Name}'. Write a type such as string, int or one you declared, with [] for a list: int[].",
                    null);
            }
        }
        // Other values count as handled even with no report.
        return true;
    }

    /// <summary>
    /// The bare words of a list argument whose item type reads raw text: each is
    /// checked against the item type and no longer waits to be reported as bare.
    /// </summary>
    /// <param name="argument">The list argument.</param>
    /// <param name="type">The list type of the parameter.</param>
    /// <param name="region">The expression the argument stands in.</param>
    /// <param name="scope">The scope at the argument.</param>
    /// <param name="offset">The argument's place on the document.</param>
    void ClaimRawListItems(ArgumentNode argument, string type, ExpressionRegion region, Scope scope, int offset)
    {
        var item = TypeText.ItemOf(type);
        // Non-list types and arguments with no waiting bare words leave nothing to check.
        if (item is null || !pendingBareItems.ContainsKey(argument)) return;
        // When the item type doesn't read raw text, the words stay waiting for the bare-word
        // report.
        if (RawTextKindOf(item, scope, offset) is null) return;
        foreach (var word in pendingBareItems[argument])
        {
            CheckLiteralFits(word.Name, item, region.Source.ToSource(word.Span), scope, offset, false, null);
        }
        // Removed only after all are checked, so none is reported again as bare.
        pendingBareItems.Remove(argument);
    }

    /// <summary>
    /// A list argument for a parameter that takes a list of enum values: each bare
    /// word and each quoted text that isn't one of the values is reported, and the
    /// lambdas in the list are checked against the item type. A list for any other
    /// list type has its bare words checked against the item type instead.
    /// </summary>
    /// <param name="display">The callable as it displays.</param>
    /// <param name="a">The bare argument, a list.</param>
    /// <param name="slot">The parameter it is bound to.</param>
    /// <param name="region">The expression the argument stands in.</param>
    void ResolveEnumItems(string display, ArgumentNode a, ParameterSlot slot, ExpressionRegion region)
    {
        // A list given to a type parameter is handled as a type and not as enum values.
        if (CheckTypeWords(a, slot, region)) return;
        if (a.Value is not ListNode) return;
        if (!slot.IsEnumList)
        {
            // a list of another type still checks its bare words against the item type
            var target = region.Source.ToSource(a.Span.Start);
            ClaimRawListItems(a, slot.Type, region, result.ScopeAt(target), target);
            return;
        }
        // Taking the words out here means they are reported as bad values and not as bare.
        var bare = pendingBareItems.Remove(a, out var words) ? words : new System.Collections.Generic.List<IdentifierNode>();
        // the values of the list's items, for the reports below
        var enumSlot = slot with { Values = slot.ItemValues };
        var listAt = region.Source.ToSource(a.Span.Start);
        // Lambdas are checked against the item type, or against the item of an empty type when the
        // slot has none.
        foreach (var lambda in ((ListNode)a.Value).Items.OfType<LambdaNode>())
        {
            ClaimDot(lambda, TypeText.ItemOf(slot.Type ?? string.Empty), region.Source, result.ScopeAt(listAt), listAt, null);
        }
        foreach (var item in bare)
        {
            // Matching is against the item values. enumSlot only supplies the list and the
            // correction.
            if (slot.MatchItem(item.Name) is null)
            {
                ReportBadValue(display, enumSlot, item.Name, region.Source.ToSource(item.Span), false);
            }
        }

        // Quoted items get a quoted correction. Bare ones were handled above.
        foreach (var item in ((ListNode)a.Value).Items)
        {
            if (item is LiteralNode { Kind: LiteralKind.String } l && slot.MatchItem(l.Value) is null)
            {
                ReportBadValue(display, enumSlot, l.Value, region.Source.ToSource(l.Span), true);
            }
        }
    }

    /// <summary>
    /// A quoted text given to an enum parameter that isn't one of its values.
    /// </summary>
    /// <param name="display">The callable as it displays.</param>
    /// <param name="a">The bare argument.</param>
    /// <param name="slot">The parameter it is bound to.</param>
    /// <param name="region">The expression the argument stands in.</param>
    void CheckEnumLiteral(string display, ArgumentNode a, ParameterSlot slot, ExpressionRegion region)
    {
        // Only quoted text given to an enum. Bare words go through ResolveEnumWord.
        if (!slot.IsEnum || a.Value is not LiteralNode { Kind: LiteralKind.String } l) return;
        if (slot.Match(l.Value) is null) ReportBadValue(display, slot, l.Value, region.Source.ToSource(l.Span), true);
    }

    /// <summary>The word isn't a value the enum takes: the values are listed, and a
    /// close match is offered as a correction in place.</summary>
    /// <param name="display">The callable as it displays.</param>
    /// <param name="slot">The parameter it is bound to.</param>
    /// <param name="word">The text, member or pattern.</param>
    /// <param name="span">The text it stands in.</param>
    /// <param name="quoted">Whether the value stands as quoted text, so the correction is quoted too.</param>
    void ReportBadValue(string display, ParameterSlot slot, string word, TextSpan span, bool quoted)
    {
        // With no close value there is no fix, only the list of values.
        var close = Spelling.Closest(word, slot.Values);
        // A type name starting "one of " already reads as a phrase and stands as it is. Any other
        // gets "a", as in "'blu' isn't a Color."
        var of = slot.TypeName is null ? $"a valid {slot.Name} for {display}"
            : slot.TypeName.StartsWith("one of ", System.StringComparison.Ordinal) ? slot.TypeName : $"a {slot.TypeName}";
        Report(span, DiagnosticSeverity.Warning, "KS5009",
            $"'{word}' isn't {of}." + (close is null ? string.Empty : $" Did you mean {close}?") +
                " Use one of: " + string.Join(", ", slot.Values) + ".",
            close is null ? null : new[] { new QuickFix($"Change to {close}", new[] { new TextChange(span, quoted ? "'" + close + "'" : close) }) });
    }
}
