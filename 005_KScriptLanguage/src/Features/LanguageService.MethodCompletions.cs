using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <param name="withSigil">Prefix labels and inserted text with the <c>@</c> call sigil.</param>
    List<CompletionItem> CommandCompletions(DocumentAnalysis analysis, TextSpan replace, bool withSigil = true)
    {
        // Only the label and inserted text carry the sigil. FilterText stays bare, so filtering
        // matches whether or not "@" was typed.
        string sigil = withSigil ? "@" : string.Empty;
        // User functions first: an unimported command of the same name is then skipped.
        var items = analysis.VisibleFunctions(replace.Start).Select(s => new CompletionItem
        {
            Label = sigil + s.Name, Kind = CompletionKind.Function, Detail = s.TypedSignature, Documentation = SymbolMarkdown(analysis, s),
            InsertText = sigil + s.Name + (s.Parameters.Count == 0 ? "()" : "($1)"), IsSnippet = true, ReplaceSpan = replace,
            FilterText = s.Name, SortText = "1" + s.Name
        }).ToList();
        // Import aliases not shadowed at the cursor, each name once.
        var scope = analysis.ScopeAt(replace.Start);
        foreach (var alias in scope.VisibleAt(replace.Start).Where(s => s.Kind == SymbolKind.Import && scope.Lookup(s.Name, replace.Start) == s).GroupBy(s => s.Name, StringComparer.Ordinal).Select(g => g.First()))
            items.Add(new CompletionItem
            {
                Label = sigil + alias.Name, Kind = CompletionKind.Module, Detail = alias.Description,
                InsertText = sigil + alias.Name + ".", ReplaceSpan = replace, FilterText = alias.Name, SortText = "1" + alias.Name, SuggestAgain = true
            });
        // Packages whose commands need no import; a script inside a page also
        // gets the default page packages.
        var qualifying = new HashSet<string>(analysis.UnqualifiedCommandPackages, StringComparer.OrdinalIgnoreCase);
        if (analysis.Kind == DocumentKind.Script && analysis.MarkupAt(replace.Start).Kind == DocumentKind.Page)
            qualifying.UnionWith(PageElementNames.DefaultPackages.SelectMany(Catalog.WithRequired));
        foreach (var c in Catalog.Commands.Where(c => !c.Planned))
        {
            TextChange? import = null;
            if (c.Package != null && !qualifying.Contains(c.Package))
            {
                // An unimported command is offered only in a script, with an
                // import edit, and not where a function already takes its name.
                if (analysis.Kind != DocumentKind.Script || items.Any(i => i.FilterText == c.Name)) continue;
                import = Analyzer.ImportChange(analysis, c.Package);
                // Accepting it must not clobber the work just done at the cursor.
                if (import == null || replace.Contains(import.Span.Start)) continue;
            }
            // Sort keys are "1" for user functions and aliases, "2" for plain commands, "4" for
            // commands needing an import and "9" for deprecated ones, even those that also need an
            // import. A command needing no import stays even when a function shares its name, and
            // it sorts after it.
            items.Add(new CompletionItem
            {
                Label = sigil + c.Name, Kind = CompletionKind.Command,
                Detail = c.Labels.FirstOrDefault() + (import != null ? " (import " + c.Package + ")" : ""),
                Documentation = CallableMarkdown(c),
                Deprecated = c.Deprecated != null,
                InsertText = sigil + c.Name + (c.MaxArgs == 0 ? "()" : "($1)"), IsSnippet = true, ReplaceSpan = replace, FilterText = c.Name,
                SortText = (c.Deprecated != null ? "9" : import != null ? "4" : "2") + c.Name,
                AdditionalEdits = import != null ? [import] : null
            });
        }
        return items;
    }

    /// <summary>Visible functions that fit the contract of a function-typed parameter.</summary>
    List<CompletionItem> FunctionSymbolCompletions(DocumentAnalysis analysis, TextSpan replace, Signature? contract) =>
        analysis.VisibleFunctions(replace.Start).Where(s => contract == null || s.PositionalSignature.AcceptsPositionalCall(contract))
            .Select(s => new CompletionItem
            {
                Label = s.Name, Kind = CompletionKind.Function, Detail = s.TypedSignature, ReplaceSpan = replace
            }).ToList();

    /// <summary>
    /// Methods after a <c>.</c> in an expression, or after a pipe, where the
    /// functions and commands the piped value can feed are offered too. The
    /// node before the operator fixes the receiver type; a bare identifier
    /// naming a variable takes that variable's type and gets its missing
    /// <c>$</c> inserted.
    ///
    /// The word after a <c>.</c> is replaced whole, and before an existing
    /// <c>(</c> only the method name is inserted.
    /// </summary>
    List<CompletionItem> MethodCompletions(DocumentAnalysis analysis, ExpressionRegion region, int operatorIndex, TextSpan replace, bool pipe)
    {
        string source = region.Source.Value;
        // For a pipe, the receiver is the left side of the pipe that spans the operator. For a
        // dot, it is the target of a method call that ends before the operator with only
        // whitespace between, so no other call in the region is taken.
        ExprNode? target = pipe
            ? region.Nodes.SelectMany(n => n.DescendantsAndSelf()).OfType<PipeNode>().FirstOrDefault(p => p.Left.Span.End <= operatorIndex && p.Right.Span.Start >= operatorIndex)?.Left
            : region.Nodes.SelectMany(n => n.DescendantsAndSelf()).OfType<MethodCallNode>()
                .FirstOrDefault(m => m.NameSpan.Start >= operatorIndex + 2 && m.Target.Span.End <= operatorIndex
                    && source.AsSpan(m.Target.Span.End, operatorIndex - m.Target.Span.End).Trim().IsEmpty)?.Target;
        bool followedByParen = false;
        // Only after a dot and inside the region is the replace span widened over the rest of the
        // word. For "x.len|gth (", all of "length" is replaced and followedByParen is true, so
        // just the name is inserted.
        if (!pipe && replace.End <= region.SourceSpan.End)
        {
            // FromSource maps a document offset into the region's source and ToSource maps back,
            // so replace stays in document offsets.
            int afterName = region.Source.FromSource(replace.End);
            while (afterName < source.Length && Lexer.IsIdentChar(source[afterName])) afterName++;
            replace = TextSpan.FromBounds(replace.Start, region.Source.ToSource(afterName));
            int k = afterName;
            while (k < source.Length && source[k] is '\t' or ' ') k++;
            followedByParen = k < source.Length && source[k] == '(';
        }
        var receiver = target == null ? TypeShape.Unknown : InferAt(analysis, region, target);
        TextChange? sigil = null;
        if (target is IdentifierNode id)
        {
            var var = BareVariable(analysis, region, id);
            if (var != null)
            {
                receiver = var.Shape ?? TypeShape.Unknown;
                // This zero-width edit at the identifier's start adds the missing "$". Every item
                // carries it, so accepting any of them turns the name into a variable reference.
                sigil = new TextChange(new TextSpan(region.Source.ToSource(id.Span.Start), 0), "$");
            }
        }
        var items = MethodItems(analysis, receiver, replace, followedByParen);
        // The sigil edit is attached to every item before any are filtered out below.
        if (sigil != null) items = [.. items.Select(i => i.AlsoEditing(sigil))];
        // On an untyped call result, drop the methods that exist only for
        // specific receiver types.
        if (UntypedResult(target, receiver)) items.RemoveAll(i => i.Kind == CompletionKind.Method && Catalog.GetMethods(i.Label, "any").ToList() is { Count: > 0 } overloads && overloads.All(m => m.ReceiverType != "any"));
        // On an enum type, its own members hide the methods of the same name.
        if (target is IdentifierNode enumType && analysis.ScopeAt(region.Source.ToSource(enumType.Span.Start)).Lookup(enumType.Name, region.Source.ToSource(enumType.Span.Start))?.EnumValues != null)
            items.RemoveAll(i => i.Kind == CompletionKind.Method && EnumHidesMethods.Contains(i.Label));
        // Functions with at most one parameter insert "()" because the piped value fills the
        // first.
        if (pipe)
        {
            // A pipe also feeds whichever commands take the piped value as their first argument.
            items.AddRange(analysis.VisibleFunctions(replace.Start).Select(s => new CompletionItem
            {
                Label = s.Name, Kind = CompletionKind.Function, Detail = s.TypedSignature, InsertText = s.Name + (s.Parameters.Count <= 1 ? "()" : "($1)"),
                IsSnippet = true, ReplaceSpan = replace, SortText = "0" + s.Name
            }));
            // Commands here carry the "@" sigil in both label and inserted text.
            items.AddRange(CommandCompletions(analysis, replace, true));
        }
        return items;
    }

    /// The symbol a bare identifier names when it is a variable: not a
    /// function, import, field, enum or type.
    static Symbol? BareVariable(DocumentAnalysis analysis, ExpressionRegion region, IdentifierNode id)
    {
        int pos = region.Source.ToSource(id.Span.Start);
        var variable = analysis.ScopeAt(pos).Lookup(id.Name, pos);
        // An unresolved name fails the property pattern, so it yields null too.
        bool variableLike = variable is { Kind: not SymbolKind.Function and not SymbolKind.Import and not SymbolKind.Field } && variable.EnumValues == null
            && variable.Shape?.Type is not ("type" or "error_type" or "job_type");
        return variableLike ? variable : null;
    }

    /// A call whose result has no known and no declared type.
    static bool UntypedResult(ExprNode? target, TypeShape receiver) =>
        target is MethodCallNode or CommandCallNode or CallNode
        && receiver.Type == "any" && receiver.Kind == null && !receiver.Declared;

    List<CompletionItem> MethodItems(DocumentAnalysis analysis, TypeShape receiver, TextSpan replace, bool existingArguments = false)
    {
        // Order decides which of two same-named methods survives. With a refinement base the
        // receiver's own methods come first; otherwise extension methods do.
        var users = analysis.ExtensionMethodsFor(receiver);
        // A refinement's own methods win over extension methods of the same name.
        var userMethods = (receiver.RefinementBase != null ? receiver.Methods.Values.Concat(users) : users.Concat(receiver.Methods.Values))
            .GroupBy(m => m.Name, StringComparer.Ordinal).Select(g => g.First()).Where(m => InsideType(analysis, Analyzer.PrivateOwner(receiver, m.Name, true), replace.Start)).ToList();
        // User methods were deduplicated by exact name, but they hide built-ins ignoring case, so
        // a user "Size" removes a built-in "size".
        var names = new HashSet<string>(userMethods.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
        var items = userMethods.Select(m => new CompletionItem
        {
            Label = m.Name, Kind = CompletionKind.Method,
            Detail = m.TypedSignature + (m.SourcePath != null ? "  (" + Path.GetFileName(m.SourcePath) + ")" : string.Empty),
            Documentation = m.Description, InsertText = existingArguments ? m.Name : m.Name + (m.Parameters.Count == 0 ? "()" : "($1)"), IsSnippet = !existingArguments, ReplaceSpan = replace,
            SortText = "0" + m.Name
        }).ToList();
        items.AddRange(BuiltInMethodItems(analysis, receiver, replace, existingArguments).Where(i => !names.Contains(i.Label)));
        return items;
    }

    /// A private member counts only inside the type or model element that
    /// declares its owner.
    static bool InsideType(DocumentAnalysis analysis, string? owner, int offset) =>
        owner == null || analysis.Markup.DescendantElements().Any(e => e.Name is "type" or "model"
            && e.GetAttributeValue("name")?.Trim() == owner && e.Span.Start <= offset && offset <= e.Span.End);

    /// Built-in methods matching a receiver, each with the type it returns in that context.
    List<CompletionItem> BuiltInMethodItems(DocumentAnalysis analysis, TypeShape receiver, TextSpan replace, bool existingArguments) =>
        BuiltInMethods(receiver)
            .Where(m => !NeedsImport(analysis, m.Package)) // methods whose package needs an import are left out
            .Select(m => new CompletionItem
            {
                Label = m.Name, Kind = CompletionKind.Method,
                Detail = m.Labels.First() + ": " + MethodResult(m, receiver).Display(0)
                    + (m.ReceiverType != "any" && m.ReceiverType != receiver.Type ? "  (" + m.ReceiverType + ")" : string.Empty),
                Documentation = CallableMarkdown(m, receiver.Type != "any" ? receiver : null),
                InsertText = existingArguments ? m.Name : m.Name + (m.MaxArgs == 0 ? "()" : "($1)"), IsSnippet = !existingArguments, ReplaceSpan = replace,
                Deprecated = m.Deprecated != null,
                // Deprecated methods sink regardless of kind; among live ones an
                // enum's methods sort first, its base type's after.
                SortText = m.Deprecated != null ? "9" + m.Name
                    : receiver.Kind != null && m.ReceiverType == receiver.Kind ? "0!" + Ranking.Method(m.ReceiverType, m.Name)
                    : receiver.Type == "any" || m.ReceiverType == receiver.Type || m.ReceiverType == TypeInference.TypedListReceiver(receiver) ? "0" + Ranking.Method(m.ReceiverType, m.Name)
                    : (m.ReceiverType == "any" ? "1" : "2") + m.Name
            }).ToList();

    IEnumerable<CallableInfo> BuiltInMethods(TypeShape receiver)
    {
        // When TypedListReceiver gives a name, it takes the place of the plain type.
        var methods = Catalog.MethodsFor(TypeInference.TypedListReceiver(receiver) ?? receiver.Type, receiver.Facts);
        // Without an enum kind, the type's methods are returned as they are. With one, the enum's
        // own methods come first, and DistinctBy keeps the first of each name ignoring case, so
        // they shadow the base type's.
        if (receiver.Kind == null) return methods;
        // An enum shadows its base type's namesakes with same-named own members.
        return Catalog.MethodsFor(receiver.Kind).Where(m => m.ReceiverType == receiver.Kind)
            .Concat(methods).DistinctBy(m => m.Name, StringComparer.OrdinalIgnoreCase);
    }

    TypeShape MethodResult(CallableInfo method, TypeShape receiver) => TypeInference.MethodResult(method, receiver);

    /// Fields or methods of the longest expression that ends right before the operator.
    List<CompletionItem> BareMemberCompletions(DocumentAnalysis analysis, ExpressionRegion region, int operatorIndex, TextSpan replace, bool method)
    {
        // The longest node ending exactly at the operator is taken, so for "a.b.c." the whole
        // chain is the receiver, not just "c". Among equal lengths, the first in traversal order
        // wins.
        var target = region.Nodes.SelectMany(n => n.DescendantsAndSelf()).Where(n => n.Span.End == operatorIndex && n is not ArgumentNode).OrderByDescending(n => n.Span.Length).FirstOrDefault();
        // When no node ends at the operator, there is nothing to offer.
        if (target == null) return [];
        var shape = InferAt(analysis, region, target);
        return method ? MethodItems(analysis, shape, replace) : FieldItems(analysis, shape, replace);
    }

    /// Declared fields of the shape, then the catalog's fields for its kind
    /// and type that are not listed yet. A private declared member is offered
    /// only inside its owning type.
    List<CompletionItem> FieldItems(DocumentAnalysis analysis, TypeShape shape, TextSpan replace)
    {
        var self = analysis.ScopeAt(replace.Start)?.Lookup("this", replace.Start)?.Shape;
        // Private fields show only inside their owner. Fields whose structure matches "this" sort
        // first, and because OrderBy is stable the rest keep their declared order. When self is
        // null, all fields rank equally.
        var items = shape.Fields.Values.Where(f => !f.Name.StartsWith('_') || InsideType(analysis, shape.Name, replace.Start)).OrderBy(f => (self != null && Analyzer.SameStructure(self, f)) ? 0 : 1).Select(f => new CompletionItem { Label = f.Name, Kind = CompletionKind.Field, Detail = f.Shape.Display(0), Documentation = f.Description, ReplaceSpan = replace }).ToList();
        // The kind is checked before the type, so a kind's catalog field hides a same-named one of
        // the type. Declared fields hide both.
        foreach (string type in new[] { shape.Kind, shape.Type })
            foreach (var f in Catalog.FieldsOf(type).Values.OrderBy(f => f.Name, StringComparer.Ordinal))
                if (!shape.Fields.ContainsKey(f.Name) && !items.Any(i => i.Label == f.Name))
                    items.Add(new CompletionItem { Label = f.Name, Kind = CompletionKind.Field, Detail = f.Type ?? "any", Documentation = f.Description, ReplaceSpan = replace });
        return items;
    }

    /// Variables after a <c>$</c>, commands (without a sigil in the label)
    /// after an <c>@</c>. Outside a script only a <c>$.</c> inside a code span
    /// counts. Returns null when the word follows neither.
    List<CompletionItem>? SigilCompletions(DocumentAnalysis analysis, int offset)
    {
        string text = analysis.Source.Text;
        int wordStart = WordStart(text, offset);
        // At offset 0 there is no room for a sigil. A word already begun must start like an
        // identifier.
        if (wordStart == 0 || wordStart < offset && !Lexer.IsIdentStart(text[wordStart])) return null;
        // For "$.na|", the word starts at "n" and the sigil is the "$" two characters back.
        // Otherwise the sigil is the character just before the word.
        bool containerItem = wordStart >= 2 && text[wordStart - 2] == '$' && text[wordStart - 1] == '.';
        int sigilIndex = wordStart - (containerItem ? 2 : 1);
        char sigil = text[sigilIndex];
        if (analysis.MarkupAt(offset).Kind != DocumentKind.Script)
        {
            if (!containerItem) return null;
            var container = analysis.RegionAt(sigilIndex);
            int local = container?.Source.FromSource(sigilIndex) ?? -1;
            // Code span bounds are inclusive at both ends, and they are compared with the local,
            // region-source offset.
            if (container == null || !container.CodeSpans.Any(span => span.Start <= local && local <= span.End)) return null;
        }
        // The sigil must not follow an identifier character or another sigil, so "a@b", "@@x" and
        // "$$x" give no completions here.
        if (sigil is not ('@' or '$') || sigilIndex > 0 && (Lexer.IsIdentChar(text[sigilIndex - 1]) || text[sigilIndex - 1] is '@' or '$')) return null;
        var replace = TextSpan.FromBounds(wordStart, offset);
        var slot = ExpectedSlotAt(analysis, sigilIndex);
        // $ completes variables, ranked by the type the slot or the call argument expects.
        if (sigil == '$') return RankVariables(analysis, offset, VariableCompletions(analysis, offset, replace, false, false, false), slot?.Type ?? CallArgumentTypeAt(analysis, sigilIndex), slot is { IsField: true });
        // At a slot whose type splits to "handle", no commands are produced. The null here is the
        // same result as for a word after no sigil.
        if (slot?.Type is { } t && SplitType(t).Item1 == "handle") return null;
        var items = CommandCompletions(analysis, replace, withSigil: false);
        // At a field slot, the commands that fit the field's type.
        if (slot is { IsField: true } field)
            return MatchingFieldCommands(analysis, offset, field.Type, items);
        // Elsewhere commands and functions returning the expected type sort first.
        if (slot?.Type is { } wanted)
        {
            string want = SplitType(wanted).Item1;
            var giving = new HashSet<string>(Catalog.Commands.Where(c => c.ReturnType == want).Select(c => c.Name), StringComparer.Ordinal);
            giving.UnionWith(analysis.VisibleFunctions(offset).Where(f => f.ReturnShape.Type == want || f.ReturnShape.Name == want).Select(f => f.Name));
            // Prefixing "0" keeps each item's own order inside the favoured group. A command
            // sorted "2print" becomes "02print", and a function "1max" becomes "01max", so both
            // land ahead of every unmatched item, whose sort texts start with 1 to 9.
            items = [.. items.Select(i => giving.Contains(i.FilterText ?? i.Label) ? WithSort(i, "0" + i.SortText) : i)];
        }
        return items;
    }

    /// A copy of the item with another sort text.
    static CompletionItem WithSort(CompletionItem i, string sort) => new()
    {
        Label = i.Label, Kind = i.Kind, Detail = i.Detail, Documentation = i.Documentation, IsSnippet = i.IsSnippet, InsertText = i.InsertText,
        ReplaceSpan = i.ReplaceSpan, SortText = sort, FilterText = i.FilterText, Deprecated = i.Deprecated, SuggestAgain = i.SuggestAgain, ShowsSignature = i.ShowsSignature, AdditionalEdits = i.AdditionalEdits
    };
}
