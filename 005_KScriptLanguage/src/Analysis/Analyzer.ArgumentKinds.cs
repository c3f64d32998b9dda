using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Runtime;
using KScript.Syntax.Markup;
using KScript.Language.Catalog;
using KScript.Syntax.Text;
using KScript.Data.Migrations;
namespace KScript.Language.Analysis;

/// <summary>
/// Walks a script: checks the document structure from the declared facts, binds statement names, and
/// runs whatever hangs off a standard library fact.
/// </summary>
public sealed partial class Analyzer
{
    /// <summary>
    /// Builds the parameter slots of every signature of the given callables.
    /// </summary>
    internal static List<List<ParameterSlot>> SlotsOf(IEnumerable<CallableInfo> callables, bool knownReceiver = true)
    {
        // A parameter is required only if it is not optional, not variadic and not in a group. The
        // last argument is true only for plugins that do not ignore their callback result.
        return callables.SelectMany(c => c.Signatures.Select(s => s.Parameters.Select(p =>
            new ParameterSlot(p.Name, !p.Optional && !p.Variadic && !p.InGroup, p.Variadic, p.IsFlag,
                p.Values.Count > 0 ? p.Values : null, null, null, p.RawText, p.Type, knownReceiver && p.AcceptsModel,
                p.Optional && p.Type == "fn" ? true : false, false, p.TypeConstraint, p.FunctionSignature,
                p.IsNonEmptyText, p.Group, p.GroupOptional, p.PositionalOnly, c.Kind == CallableKind.Function && !c.IgnoresCallbackResult)).ToList()))
            .ToList();
    }

    /// <summary>Same shape for a user function's parameters, checked against the script's own text.</summary>
    private List<List<ParameterSlot>> SlotsOf(Symbol fn, Scope? scope)
    {
        // A user function has exactly one signature. The stable sort moves grouped parameters
        // after ungrouped ones and keeps their order.
        return new List<List<ParameterSlot>>
        {
            fn.Parameters.OrderBy(p => p.InGroup ? 1 : 0).Select(p =>
            {
                // Derived type names are resolved as of the function's declaration start. Other
                // names use int.MaxValue as the lookup position.
                var context = p.Type is not null && DerivedTypes.IsDerivedName(p.Type)
                    ? fn.DeclarationSpan.Start : int.MaxValue;
                // Built-in declarable types, "any" and untyped parameters have no symbol. The
                // parameter's own TypeSymbol is the fallback only when the type is not an item
                // type.
                Symbol? enumerated = p.Type is null || KType.Declarable.Contains(p.Type) || p.Type == "any" ? null
                    : scope?.Lookup(p.Type, context) ?? (TypeText.ItemOf(p.Type) is null ? p.TypeSymbol : null);
                var rawKind = enumerated?.EnumValues is not null ? null : RawTextKindOf(p.Type, scope, context);
                var itemKind = TypeText.ItemOf(p.Type);
                Symbol? enumeratedItem = itemKind is null || KType.Declarable.Contains(itemKind) ? null
                    : scope?.Lookup(itemKind, context) ?? p.TypeSymbol;
                // The parameter's own enum wins over its item type's enum for the noun. Noun falls
                // back to the symbol's name.
                var noun = enumerated?.EnumValues is not null ? enumerated.Noun ?? enumerated.Name
                    : enumeratedItem?.EnumValues is not null ? enumeratedItem.Noun ?? enumeratedItem.Name : null;
                return new ParameterSlot(p.Name, !p.HasDefault && !p.InGroup, false, p.Type == "bool",
                    enumerated?.EnumValues, noun, enumeratedItem?.EnumValues, rawKind, p.Type, false, false,
                    true, TypeArgumentConstraint.None, null, false, p.Group, p.GroupOptional);
            }).ToList()
        };
    }
    /// <summary>
    /// An argument that is nothing but a name: a bare identifier, optionally behind 'not'.
    /// </summary>
    internal static (string Name, bool Negated, IdentifierNode Node)? BareWord(ArgumentNode a)
    {
        var value = a.Value;
        var negated = false;
        if (value is UnaryNode { Operator: "not", Operand: IdentifierNode operand })
        {
            value = operand;
            negated = true;
        }
        // "_" is never treated as a name.
        return value is IdentifierNode id && id.Name != "_" ? (id.Name, negated, id) : null;
    }
    /// <summary>
    /// A bare command call without arguments that names no command, no retired command and no function
    /// in scope.
    /// </summary>
    private bool IsUnknownReference(ExprNode node, Scope scope, ExpressionRegion region)
    {
        // Dotted names are never unknown here. A name counts as unknown only if no function of
        // that name is in scope at the call.
        return node is CommandCallNode { ArgumentList: null } call && !call.Name.Contains('.')
            && catalog.GetCommand(call.Name) is null && catalog.GetRetiredCommand(call.Name) is null
            && scope.Lookup(call.Name, region.Source.ToSource(call.Span.Start))?.Kind != SymbolKind.Function;
    }
    /// <summary>
    /// Argument constraints are value checks, but the value is not enough: 'list' and 'map' say nothing
    /// about what the list holds or gets iterated as. Only values the checker understands are judged, so
    /// a problem is a real one.
    /// </summary>
    private void CheckTypeConstraint(ExprNode value, ParameterSlot slot, ExpressionRegion region)
    {
        // An explicit null passed to an optional slot always passes.
        if (!slot.Required && value is LiteralNode { Kind: LiteralKind.Null })
            return;
        var inferred = Infer(value, region);
        // A constraint is about a type, so a type named as an argument is checked as the type it
        // names, not as text.
        TypeShape? meant = inferred.Instance;
        // Under any constraint but Model, a string literal is judged as the type it names rather
        // than as text.
        if (slot.TypeConstraint != TypeArgumentConstraint.DeclaredRecord
            && value is LiteralNode { Kind: LiteralKind.String } typeWord)
        {
            meant = new TypeInference(catalog, result).TypeNamed(typeWord.Value,
                region.Source.ToSource(value.Span.Start));
        }
        // A value of unknown type that names no type is not judged, so only understood values can
        // warn.
        if (inferred.Type == "any" && meant == null)
            return;
        // Iterable also admits numbers, strings, and any native type that declares what it
        // iterates.
        var meets = slot.TypeConstraint switch
        {
            TypeArgumentConstraint.DeclaredRecord => meant is { Type: "map", Name: not null, Kind: null },
            TypeArgumentConstraint.List => meant?.Type == "list",
            TypeArgumentConstraint.Iterable => meant?.Type is "list" or "map" or "number" or "string"
                || meant?.Type is { } iterated && NativeTypes.Get(iterated)?.Iterates != null,
            TypeArgumentConstraint.Mappable => meant?.Type is "list" or "map",
            _ => true
        };
        if (!meets)
            Report(region.Source.ToSource(value.Span), DiagnosticSeverity.Warning, "KS5005",
                $"The '{slot.Name}' argument requires a type with the {slot.TypeConstraint} constraint.");
    }
    /// <summary>
    /// The end of a call whose open bracket ends at <paramref name="from"/>, once only whitespace
    /// stands between them, or null.
    /// </summary>
    private int? CallEnd(int from)
    {
        var text = source.Text;
        var at = from;
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        // Text "f(a  )" with from at 3 skips two spaces to the ')' at 5 and returns 6.
        return at < text.Length && text[at] == ')' ? at + 1 : null;
    }
    /// <summary>
    /// A value must be the kind of content its slot wants. A literal, a list, a map or a lambda is
    /// always judged; any other value only once its type is declared or is content as
    /// <see cref="ArgumentKinds.IsContent"/> sees it.
    /// </summary>
    private bool CheckArgumentKind(ArgumentNode a, ParameterSlot slot, ExpressionRegion region)
    {
        if (a.Value is null || slot.Type is null)
            return false;
        // An enumerated argument is judged by its values.
        if (slot.IsEnum)
            return false;
        var inferred = Infer(a.Value, region);
        // Values other than literals, lists, maps and lambdas are judged only when declared or
        // seen as content.
        if (a.Value is not LiteralNode and not ListNode and not MapNode and not LambdaNode
            && !inferred.Declared && !ArgumentKinds.IsContent(inferred.Type))
            return false;
        // Only a plain string literal, with no template or fence tag, is passed on as literal
        // text.
        var literal = a.Value is LiteralNode { Kind: LiteralKind.String, Template: null, FenceTag: null } typed
            ? typed.Value : null;
        var problem = ArgumentKinds.Problem(slot.Type, inferred.Type, literal);
        if (problem is null)
            return false;
        // A flag written as name: value is offered as the bare name.
        var quickFixes = slot.Flag && a.Name != null
            ? new[] { new QuickFix($"Write {a.Name} on its own",
                [new TextChange(region.Source.ToSource(a.Span), a.Name!)]) }
            : null;
        // When a csv value is the single argument of @read_csv() and only whitespace follows it
        // before the closing bracket, this fix replaces the whole call and drops any flag fix. For
        // example, @read_csv(f) becomes f->cells().
        if (inferred.Type == "csv" && argumentCall is var (call, callSpan, count))
        {
            var fileSpan = region.Source.ToSource(a.Value.Span);
            if (call == "@read_csv()" && count == 1 &&
                CallEnd(fileSpan.End) is var end && end.HasValue)
            {
                quickFixes = new[] { new QuickFix("Read the csv with ->cells()", new TextChange[]
                {
                    new TextChange(TextSpan.FromBounds(callSpan.Start, end.Value), source.Text.Substring(fileSpan.Start, fileSpan.Length) + "->cells()")
                }) };
            }
        }
        Report(region.Source.ToSource(a.Value.Span), DiagnosticSeverity.Warning, "KS5005",
            ArgumentKinds.Message(slot.Name, problem, slot.Type), quickFixes);
        return true;
    }

    /// <summary>
    /// A name in custom element content must be a table a migration creates: the model facts say which
    /// attribute names one, since the element itself is only the author's, and the test is exact.
    /// </summary>
    void CheckTableName(MarkupElement e, MarkupAttribute attr, AttributeInfo info)
    {
        if (attr.Value is null || ColumnNames.Unquote(attr.ValueText) is not { } table || !result.ReadsDisk
            || result.Path is null || !File.Exists(result.Path))
            return;
        var tables = ColumnNames.TableNamesAt(e, result.Path, out var found);
        // Nothing is reported when no table list was found or it is empty. The name match is
        // ordinal.
        if (!found || tables.Count == 0 || tables.Contains(table, StringComparer.Ordinal)) return;
        // A close spelling gives a quick fix. Otherwise the message lists every table.
        var close = Spelling.Closest(table, tables);
        var span = ColumnNames.Names(attr, info).First().Item2;
        Report(span, DiagnosticSeverity.Warning, "KS5013",
            $"No migration makes a table '{table}'." + (close is null
                ? " The tables are: " + string.Join(", ", tables) + "."
                : $" Did you mean {close}?"),
            close is null ? null : new[] { new QuickFix($"Change to {close}", new[] { new TextChange(span, close) }) });
    }

    /// <summary>
    /// A migration step must agree with the table state the migrations leave behind and with the models:
    /// a table that already has the column cannot get it again, a column no model has would be dropped
    /// again by a diff, a dropped field still in a model would come back, and an index that was never
    /// made cannot be removed.
    /// </summary>
    void CheckMigrationStep(MarkupElement e, ElementInfo info)
    {
        if (info.Package != "KScript.Data"
            || info.Name is not "AddField" and not "DropField" and not "DropIndex"
            || !result.ReadsDisk || result.Path == null || !File.Exists(result.Path))
            return;
        if (ColumnNames.Unquote(e.GetAttributeValue("table")) is not { } table)
            return;
        var state = ColumnNames.StateAt(e, result.Path, true);
        // Duplicate-column and missing-index warnings need the full history of this table. With
        // partial state, an absent column or index may just be unseen.
        var complete = state.Complete && state.Migrated.Contains(table);
        var column = ColumnNames.Unquote(e.GetAttributeValue("name"));
        var span = e.GetAttribute("name")?.Value is { } columnWord ? TrimmedSpan(columnWord) : e.NameSpan;
        switch (info.Name)
        {
            case "AddField":
                if (column == null)
                    break;
                // A model hint is given only when the table has a model and no model column
                // matches this step.
                if (complete && state.Tables.TryGetValue(table, out var existing) && existing.Any(c => c.Name == column))
                    Report(span, DiagnosticSeverity.Warning, "KS4004", AddColumnStep.HasColumn(table, column));
                else if (directory != null && KScript.Data.Migrations.Drift.HasModelTable(directory, table) && ColumnNames.ModelColumnAt(e, result.Path, out _) == null)
                    Report(span, DiagnosticSeverity.Information, "KS5013", $"No model has {table}.{column}, so kscript db diff would drop it again. Add the field to the model too.");
                break;
            case "DropField":
                if (column == null)
                    break;
                // Reported only when the model lookup was conclusive. An unknown result stays
                // silent.
                var modelled = ColumnNames.ModelColumnAt(e, result.Path, out var known);
                if (modelled is not null && known)
                    Report(span, DiagnosticSeverity.Information, "KS5013",
                        $"{modelled.Field} is still in the model, so kscript db diff would add {column} back. Remove the field from the model too.");
                break;
            case "DropIndex":
                var columns = NameList.Names(e.GetAttributeValue("columns") ?? string.Empty);
                // A bare 'unique' means unique. Any value other than "false" or "no", after
                // trimming, also means unique.
                var unique = e.GetAttribute("unique") is { } u && (u.Value == null || u.ValueText.Trim() is not ("false" or "no"));
                if (complete && columns.Count > 0 && !state.HasIndex(table, columns, unique))
                    Report(e.GetAttribute("columns")?.Value is { } index ? TrimmedSpan(index) : e.NameSpan,
                        DiagnosticSeverity.Warning, "KS5013", DropIndexStep.NoIndex(table, columns, unique));
                break;
        }
    }
    /// <summary>
    /// A table's fields are unique per table, so writing one twice is a mistake the app model could only
    /// hit at migration time. A field is reported when an earlier field of the same block has its name.
    /// </summary>
    void CheckColumnListedOnce(MarkupElement e)
    {
        if (e.Parent is not { } block || e.GetAttribute("name") is not { Value: { } value } nameAttr
            || ColumnNames.Unquote(nameAttr.ValueText) is not { } name)
            return;
        // Only siblings before this field count, so the first occurrence is never reported. With
        // three fields of one name, the second and third are.
        var earlier = block.Children.OfType<MarkupElement>().TakeWhile(f => f != e);
        if (!earlier.Any(f => ElementInfo.BareName(f.Name) == "Field" && ColumnNames.Unquote(f.GetAttributeValue("name")) == name))
            return;
        Report(TrimmedSpan(value), DiagnosticSeverity.Warning, "KS4004",
            $"{ColumnNames.Unquote(block.GetAttributeValue("name")) ?? "This table"} already has a column '{name}'. Keep one.");
    }
    /// <summary>
    /// Structural mixin options were retired for named mixins. The names — parents, columns, links — now
    /// live in the mixin itself, so a model points at one with <c>with</c> and nothing else. Keeping the
    /// old spelling alive would leave two vocabularies to decide precedence between.
    /// </summary>
    void CheckRetiredModelOptions(MarkupElement e)
    {
        // Package source files are never checked.
        if (!IsModelElement(e) || result.Path != null && PackageSource.IsSource(result.Path))
            return;
        var owner = e.GetAttributeValue("name")?.Trim();
        // Attributes without a name span are skipped. In code files, only attributes before the
        // body count as options.
        var retired = e.Attributes.Where(a => ModelMixins.IsRetiredOption(a.Name) && a.NameSpan.Length > 0
            && (!IsCodeFile || e.ContentSpan.Length == 0 || a.NameSpan.Start < e.ContentSpan.Start)).ToList();
        var with = e.GetAttribute("with");
        if (with?.ValueText is { } value)
        {
            // Reports an option written as a word inside a mixin's parentheses in the 'with'
            // value, such as the option in [Base(option)]. Only the first closing parenthesis
            // bounds the search.
            foreach (var m in ModelMixins.ForOption.Keys.Where(o => Regex.IsMatch(value, @"\(\s*[^)]*\b" + o + @"\b")))
                Report(with.Span, DiagnosticSeverity.Warning, "KS6014", ModelMixins.Message(m, owner) + " Extend the mixin, or leave it out, instead of setting the option on a base.");
        }
        if (retired.Count == 0)
            return;
        // Options switched off add no mixin but are still removed.
        var mixins = retired.Where(a => !IsOff(a)).Select(a => ModelMixins.ForOption[a.Name]).ToList();
        // All retired options share one fix, so applying it from any report clears them all.
        var quickFix = IsCodeFile ? CodeFix(e, retired, mixins, with) : XmlFix(retired, mixins, with);
        foreach (var a in retired)
            Report(a.NameSpan, DiagnosticSeverity.Warning, "KS6014", ModelMixins.Message(a.Name, owner),
                quickFix is null ? null : new[] { quickFix });
    }
    static bool IsOff(MarkupAttribute a) => FlagText.IsNo(a.ValueText);
    /// <summary>
    /// "Extend X" collides with the model's own "extends", and a bare "Remove" reads as deleting the
    /// model statement, so the titles say what actually happens: the model keeps its name and its body,
    /// and gains a named mixin.
    /// </summary>
    static string FixTitle(List<string> mixins) => mixins.Count == 0
        ? "Take out the option"
        : "Extend " + string.Join(" and ", mixins);

    /// <summary>
    /// A code model names its parent directly — <c>model Photo(Audit)</c> — which is the overwhelming
    /// shape, so the fix edits that call: each retired argument goes, and a mixin is appended without
    /// double parens, since the parentheses are already there.
    /// </summary>
    QuickFix? CodeFix(MarkupElement e, List<MarkupAttribute> retired, List<string> mixins, MarkupAttribute? with)
    {
        var text = source.Text;
        var nameEnd = e.GetAttribute("name") is { } nameAttr ? nameAttr.Span.End : -1;
        var bodyStart = e.ContentSpan.Length > 0 ? e.ContentSpan.Start : e.Span.End;
        // The fix applies only when '(' directly follows the model name.
        if (nameEnd < 0 || nameEnd >= text.Length || text[nameEnd] != '(')
            return null;
        // The search for the matching parenthesis stops at the body, and no match means no fix.
        var close = MatchingParen(text, nameEnd, bodyStart);
        if (close < 0)
            return null;
        // Rebuild the parent list without the retired options.
        var kept = SplitOptions(text.Substring(nameEnd + 1, close - nameEnd - 1))
            .Select(o => o.Trim()).Where(o => o.Length > 0
                && !retired.Any(r => o == r.Name || o.StartsWith(r.Name + ":", StringComparison.Ordinal)
                    || o.StartsWith(r.Name + " ", StringComparison.Ordinal))).ToList();
        // When nothing is kept, the parentheses go too, so Photo(option) becomes Photo.
        var newParents = kept.Count == 0 ? "" : "(" + string.Join(", ", kept) + ")";
        var changes = new List<TextChange>();
        // An explicit 'with' owns the mixin list, so the fix appends the mixins to it; without one,
        // the mixins follow 'extends'.
        if (with?.Value is not null)
        {
            changes.Add(new TextChange(TextSpan.FromBounds(nameEnd, close + 1), newParents));
            if (mixins.Count > 0)
            {
                var span = with.Value.SourceSpan;
                var value = text.Substring(span.Start, span.Length).Trim();
                // A bracketed 'with' list gets the mixins inserted before its last ']'. A single
                // value is wrapped, so with="A" plus M becomes [A, M].
                var append = value.StartsWith('[') && value.EndsWith(']')
                    ? new TextChange(new TextSpan(span.Start + text.Substring(span.Start, span.Length).LastIndexOf(']'), 0), ", " + string.Join(", ", mixins))
                    : new TextChange(span, "[" + value + ", " + string.Join(", ", mixins) + "]");
                changes.Add(append);
            }
        }
        else
        {
            // One mixin is written bare after 'extends'. Two or more are written as a bracketed
            // list.
            var extends = mixins.Count == 0 ? "" : mixins.Count == 1 ? " extends " + mixins[0] : " extends [" + string.Join(", ", mixins) + "]";
            changes.Add(new TextChange(TextSpan.FromBounds(nameEnd, close + 1), newParents + extends));
        }
        return new QuickFix(FixTitle(mixins), changes.ToArray());
    }

    /// <summary>
    /// An XML model has no call to speak of, so old and new options are both attributes and the fix edits
    /// only spans: each retired attribute goes with its leading blank, and the mixins are appended to
    /// the 'with' list when it exists, else the first removed attribute becomes one.
    /// </summary>
    QuickFix? XmlFix(List<MarkupAttribute> retired, List<string> mixins, MarkupAttribute? with)
    {
        var text = source.Text;
        var changes = new List<TextChange>();
        foreach (var a in retired)
        {
            var start = a.Span.Start;
            // Only spaces and tabs are taken, so line breaks stay.
            while (start > 0 && (text[start - 1] == '\t' || text[start - 1] == ' '))
                start--;
            changes.Add(new TextChange(TextSpan.FromBounds(start, a.Span.End), string.Empty));
        }
        if (mixins.Count > 0)
        {
            if (with?.Value is not null)
            {
                var value = with.Value.SourceSpan;
                changes.Add(new TextChange(new TextSpan(value.End, 0), ", " + string.Join(", ", mixins)));
            }
            else
                changes[0] = new TextChange(changes[0].Span, " with=\"" + string.Join(", ", mixins) + "\"");
        }
        // Edits are sorted by start position.
        return new QuickFix(FixTitle(mixins), changes.OrderBy(c => c.Span.Start).ToArray());
    }

    /// <summary>
    /// Splits the parent list the way the parser did: a comma at depth zero, brackets behind, strings
    /// ahead. Commas between named parents belong to the nested group, not to the model's own call.
    /// </summary>
    static IEnumerable<string> SplitOptions(string text)
    {
        // Quotes switch off bracket and comma handling until the same quote closes. "A(b, c), d"
        // yields "A(b, c)" and " d".
        var depth = 0;
        var start = 0;
        var quote = '\0';
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quote != '\0')
            {
                if (ch == quote)
                    quote = '\0';
                continue;
            }
            if (ch is '"' or '\'')
            {
                quote = ch;
                continue;
            }
            if (ch is '(' or '[' or '{')
            {
                depth++;
                continue;
            }
            if (ch is ')' or ']' or '}')
            {
                depth--;
                continue;
            }
            if (ch == ',' && depth == 0)
            {
                yield return text.Substring(start, i - start);
                start = i + 1;
            }
        }
        // The last piece is always yielded, even when empty. The caller drops empty pieces.
        yield return text.Substring(start);
    }
}
