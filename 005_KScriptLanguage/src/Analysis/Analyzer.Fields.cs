/*
 * Checks the field and type parts of a document inside the Analyzer: the with lists, inline field
 * lists, field elements, type names, and two attribute mini-languages (handler shorthands and
 * @class). Problems become warnings through Report, and the symbols and references it finds go
 * into the shared result. CheckTypeText is the common path for type text, and CheckInlineField and
 * CheckTypeAttribute pass their type text to it. AnalyzeField checks one field element and can
 * replace a vague declared field shape with the type its value expression infers to.
 * ReferenceField records nothing for a field whose symbol is unset, so it depends on
 * DeclareFieldSymbols having run for that field's type.
 */
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Syntax;
using KScript.Language.Features;
using KScript.Language.Catalog;

namespace KScript.Language.Analysis;

/// <summary>Derives the semantic model from a parsed document.</summary>
public sealed partial class Analyzer
{
    // {with:User} refines a type that is already declared: the check is that the name is declared at all,
    // and that a built-in such as string is not combined with anything.
    private void CheckWithNames(MarkupElement e)
    {
        var with = e.GetAttribute("with");
        // A missing with attribute, or one written without a value, needs no checks.
        if (with?.Value is null) return;

        // Model elements have their own base rules in CheckModelBases and skip everything below.
        if (IsModelElement(e))
        {
            CheckModelBases(e, with);
            return;
        }

        var names = WithNames(e);
        // The trimmed value span is where a diagnostic goes when a single name can't be located.
        var value = TrimmedSpan(with.Value);
        if (names.Count == 0)
        {
            Report(value, DiagnosticSeverity.Warning, "KS3006",
                "Name the types to build on: with [User, Auditable], or with [int] for a refinement type.");
            return;
        }

        foreach (var name in names)
        {
            CheckMoneyRates(name, value);

            // Type arguments and the optional marker are stripped before any lookup, and a list
            // name is checked through TypeText.Bare.
            var bare = TypeText.WithoutOptional(TypeInference.WithoutTypeArguments(name));
            var isList = TypeText.IsList(bare);
            var target = isList ? TypeText.Bare(bare) : bare;
            // A list, built-in or enum refines its base, so it must stand alone. One warning is
            // given on the whole value for each such name, and the loop still goes on with the
            // other checks.
            if ((isList || IsBuiltInTypeName(target) || IsEnumName(target)) && names.Count > 1)
                Report(value, DiagnosticSeverity.Warning, "KS3006",
                    $"A type built on {bare} refines it, so {bare} must be the only type in with [...].");

            // Built-in names need no declaration and get no reference.
            if (IsBuiltInTypeName(target)) continue;

            if (TypeElementNamed(target) is null && !IsEnumName(target))
            {
                // The first ordinal occurrence of the name gets the underline. If the name can't
                // be found in the raw value, the whole trimmed value is marked instead.
                var at = with.Value.Value.IndexOf(name, StringComparison.Ordinal);
                var span = at >= 0 ? with.Value.ToSource(new TextSpan(at, name.Length)) : value;
                Report(span, DiagnosticSeverity.Warning, "KS3006",
                    $"Unknown type '{target}'. Build on a <type> declared in this file or a built-in type such as string, int or email.",
                    SuggestFix(span, target, TypeNames().Concat(BuiltInTypes).Concat(SemanticTypeNames), n => n));
            }
            else
            {
                // A reference is recorded only when a symbol whose shape type is "type" carries
                // the name, so an enum that passes the check above may get none.
                var type = result.Symbols.FirstOrDefault(s => s.Shape?.Type == "type" && s.Name == target);
                if (type is not null)
                {
                    // A whole-name match keeps a name such as User from being linked inside
                    // UserGroup. The span has the target's length, which covers only the bare type
                    // name.
                    var at = IndexOfWholeName(with.Value.Value, name);
                    if (at >= 0) result.References.Add(new SymbolReference(type, with.Value.ToSource(new TextSpan(at, target.Length))));
                }
            }
        }
    }

    // The first place the name's text occurs without an identifier character directly before or after it.
    private static int IndexOfWholeName(string text, string name)
    {
        // Each occurrence is tried in turn. For text "Users, User" and name "User", the match at 0
        // is followed by 's' and is skipped, so 7 is returned because the name ends the text
        // there.
        for (var at = text.IndexOf(name, StringComparison.Ordinal); at >= 0; at = text.IndexOf(name, at + 1, StringComparison.Ordinal))
            if ((at == 0 || !Lexer.IsIdentChar(text[at - 1])) && (at + name.Length >= text.Length || !Lexer.IsIdentChar(text[at + name.Length])))
                return at;
        // Returns -1 when the name never appears as a whole identifier.
        return -1;
    }

    // Checks one entry of an inline field list: name, name?, name: type or name?: type,
    // optionally followed by = and a default.
    private void CheckInlineField(string part, int start, DecodedText value, HashSet<string> seen)
    {
        // start is the offset of part within the decoded value, and seen is shared across the
        // whole list so that duplicates can be found.
        var text = part;
        // Only the first '=' splits the entry. A bad default is reported, but the name and type
        // are still checked.
        var equals = part.IndexOf('=');
        if (equals >= 0)
        {
            text = part.Substring(0, equals);   // the rest is the default
            var parsed = ExpressionParser.ParseExpression(part.Substring(equals + 1));
            if (!parsed.Success)
                Report(value.ToSource(new TextSpan(start, part.Length)), DiagnosticSeverity.Warning, "KS2001",
                    $"The default of '{text.Trim()}' isn't a valid expression: {parsed.Errors[0].Words}");
        }

        var colon = text.IndexOf(':');
        var name = colon >= 0 ? text.Substring(0, colon) : text;
        // The optional marker and spaces are removed, so " title? " yields "title".
        var bare = name.Trim().TrimEnd('?').TrimEnd();
        // Leading whitespace is skipped so the span starts on the name. For " title? " the span
        // starts at start + 1.
        var nameStart = start + (name.Length - name.TrimStart().Length);
        // The span is at least one character wide, so an empty name still gets a visible mark.
        var nameSpan = value.ToSource(new TextSpan(nameStart, Math.Max(bare.Length, 1)));
        if (bare.Length == 0 || !Lexer.IsIdentStart(bare[0]) || !bare.All(Lexer.IsIdentChar))
        {
            Report(nameSpan, DiagnosticSeverity.Warning, "KS3006",
                $"'{part.Trim()}' isn't a field. Write name, name: type or name?: type.");
            return;
        }
        // HashSet.Add returns false for a repeat. The duplicate is reported, and the type is still
        // checked.
        if (!seen.Add(bare))
            Report(nameSpan, DiagnosticSeverity.Warning, "KS4004", $"The field '{bare}' is listed twice.");

        if (colon >= 0)
        {
            var text2 = text.Substring(colon + 1);
            // at is the position of the type text after the colon and any spaces that follow it.
            var at = start + colon + 1 + (text2.Length - text2.TrimStart().Length);
            // No scope is passed, so the type is referenced through ReferenceTypeName.
            CheckTypeText(text2.Trim(), value.ToSource(new TextSpan(at, Math.Max(text2.Trim().Length, 1))), value.ToSource(at));
            // This gets the name with its ? still on it, along with the type text, so the ?
            // placement can be judged.
            CheckOptionalIsOnName(name.Trim(), value.ToSource(new TextSpan(nameStart, name.Trim().Length)), text2.Trim(), value.ToSource(new TextSpan(at, text2.Trim().Length)));
        }
    }

    private void AnalyzeField(MarkupElement e, ElementInfo info, Scope scope)
    {
        // Options that were written as fields are left to other code and skipped entirely.
        if (optionWrittenAsField.Contains(e)) return;

        var dflt = e.GetAttribute("default");
        if (dflt?.Value is not null)
        {
            // A default is checked in the scope recorded for this field element, if there is one,
            // and otherwise in the enclosing scope.
            var defaultScope = fieldDefaultScopes.TryGetValue(e, out var own) ? own : scope;
            // Only when CheckTypedValue returns false is the default analysed as an ordinary
            // attribute, and only if the element info describes one.
            if (!CheckTypedValue(dflt.Value, e.GetAttributeValue("type")?.Trim(), defaultScope, e.Span.Start))
            {
                var inner = info.GetAttribute("default");
                if (inner is not null) AnalyzeAttribute(e, dflt, inner, defaultScope);
            }
        }
        // value and default are excluded from the general pass because this method handles them.
        AnalyzeAttributes(e, info, scope, "value", "default");

        // The name must be an identifier; with a type, the ? belongs on the name.
        var name = e.GetAttribute("name");
        if (name?.Value is not null)
        {
            // The name is normalised the same way as an inline field name: trimmed, with the
            // trailing ? removed.
            var fieldName = name.ValueText.Trim().TrimEnd('?').TrimEnd();
            if (fieldName.Length == 0 || !Lexer.IsIdentStart(fieldName[0]) || !fieldName.All(Lexer.IsIdentChar))
                Report(TrimmedSpan(name.Value), DiagnosticSeverity.Warning, "KS3006",
                    $"'{fieldName}' can't be a field name: use letters, digits and _, starting with a letter. To read a key like '{fieldName}', use from=\"{fieldName}\".");
            else if (e.GetAttribute("type") is { Value: { } optionalType } && optionalType.Value.Trim().Length > 0)
                CheckOptionalIsOnName(name.ValueText.Trim(), TrimmedSpan(name.Value), optionalType.Value.Trim(), TrimmedSpan(optionalType));
        }

        var from = e.GetAttribute("from");
        // from must be a dotted key path, as IsFieldPath defines it.
        if (from?.Value is not null && !IsFieldPath(from.ValueText))
        {
            Report(TrimmedSpan(from.Value), DiagnosticSeverity.Warning, "KS3006",
                $"'{from.ValueText.Trim()}' isn't a path. Write keys joined by dots, with [0] for a list item: owner.login, items[0].name.");
        }

        var value = e.GetAttribute("value");
        if (value?.Value is null) return;
        // value conflicts with from or default. The warning goes on the value attribute's name,
        // and the value is still analysed.
        if (from is not null || e.GetAttribute("default") is not null)
            Report(value.NameSpan, DiagnosticSeverity.Warning, "KS1004", "A field with a value is worked out from the others, so it can't also have from or default.");

        // The fields of the declaring type are declared as parameters in a new scope covering this
        // element, so the value expression can use the other fields by name.
        var fieldScope = new Scope(scope, e.Span);
        // The declared type is looked up by the parent element, or by the element itself when it
        // has no parent.
        var declared = result.DeclaredTypes.TryGetValue(e.Parent ?? e, out var target) ? target : null;
        foreach (var f in declared?.Fields.Values ?? Enumerable.Empty<FieldInfo>())
        {
            var fieldSymbol = new Symbol
            {
                Name = f.Name,
                Kind = SymbolKind.Parameter,
                Shape = f.Shape,
                Description = f.Description ?? $"The {f.Name} field.",
                DeclaringElement = e,
                DeclarationSpan = f.Declaration ?? default,
                IsField = true
            };
            result.Symbols.Add(fieldSymbol);
            // Each field is declared at the element's start, so it is visible to the whole value.
            fieldScope.Declare(fieldSymbol, e.Span.Start);
        }
        var region = AnalyzeExpressionRegion(value.Value, RegionKind.Expression, fieldScope, e, value);

        // A field whose declared shape is vague takes the type its value expression shows.
        var valueName = name?.ValueText?.Trim().TrimEnd('?').TrimEnd();
        // Only a field of the same name whose shape is vague is replaced, and only when the value
        // parsed to a root.
        if (declared is not null && valueName is not null && declared.Fields.TryGetValue(valueName, out var named) && named.Shape.IsVague)
        {
            if (region?.Parse?.Root is not null)
                declared.Fields[valueName] = new(named.Name, Infer(region.Parse.Root, region), named.Declaration, named.Description);
        }
    }

    /// <summary>
    /// Whether the text is a path: keys joined by dots, with [n] for a list item.
    /// </summary>
    private static bool IsFieldPath(string text)
    {
        var value = text.Trim();
        // Empty text, a leading '.' or '[', a trailing '.' and an empty key ("..") are rejected
        // before any scanning.
        if (value.Length == 0 || value[0] == '.' || value[0] == '[' || value.EndsWith(".", StringComparison.Ordinal) || value.Contains("..", StringComparison.Ordinal))
            return false;

        // Each pass handles one bracket group. The key text between dots is not checked character
        // by character.
        var i = 0;
        while (i < value.Length)
        {
            var open = value.IndexOf('[', i);
            // With no '[' left, the path is valid only if no stray ']' follows.
            if (open < 0) return value.IndexOf(']', i) < 0;
            var close = value.IndexOf(']', open);
            // The index must parse as a non-negative int, so "a[x]" and "a[-1]" fail.
            if (close < 0 || !int.TryParse(value.AsSpan(open + 1, close - open - 1), out var item) || item < 0) return false;
            i = close + 1;
            // After ']' only the end of the text, '.' or '[' may follow. "items[0].name" passes,
            // but "a[0]b" fails.
            if (i < value.Length && value[i] != '.' && value[i] != '[') return false;
        }

        return true;
    }

    private void CheckTypeAttribute(MarkupAttribute attr)
    {
        var text = attr.ValueText.Trim();
        // Offset 0 of the value is where scope lookups for an attribute type would begin.
        CheckTypeText(text, TrimmedSpan(attr.Value), attr.Value.ToSource(0));
    }

    /// <summary>
    /// Reports a malformed or unknown type name. With a <paramref name="scope"/>, the name is
    /// looked up there and a reference to a type symbol is recorded. Returns whether the name
    /// is a known type name.
    /// </summary>
    private bool CheckTypeText(string text, TextSpan span, int offset, Scope scope = null)
    {
        // A set item is checked on its own by a recursive call, with the same span and scope.
        var concrete = TypeText.SetItem(text);
        if (concrete is not null)
            return CheckTypeText(concrete, span, offset, scope);

        CheckMoneyRates(text, span);
        CheckTypeArguments(text, span);

        var bare = TypeBase(text);
        // Derived type names follow their own rules, and the result of that check is returned.
        if (DerivedTypes.IsDerivedName(bare))
        {
            ReferenceDerivedType(text, span);
            return CheckDerivedType(text, span);
        }

        if (bare.Length == 0 || !Lexer.IsIdentStart(bare[0]) || !bare.All(Lexer.IsIdentChar))
        {
            Report(span, DiagnosticSeverity.Warning, "KS3006", $"'{text}' isn't a type. Write a name such as string, int or Repo, with [] for a list and ? to allow null.");
            return false;
        }

        // Without a scope, ReferenceTypeName records the reference. With a scope, a lookup at
        // offset is used, and the reference is kept only for a type symbol. It is narrowed to the
        // bare name when the text starts with it.
        if (scope is null) ReferenceTypeName(text, span, null);
        else
        {
            var symbol = scope.Lookup(bare, offset);
            if (symbol is not null && IsTypeSymbol(symbol))
                result.References.Add(new SymbolReference(symbol, text.StartsWith(bare, StringComparison.Ordinal) ? new TextSpan(span.Start, bare.Length) : span));
        }

        if (TypeNamed(text, offset) is null)
        {
            var names = BuiltInTypes.Concat(SemanticTypeNames).Concat(TypeNames());
            // A type found nested in another place gets that specific message and fix, and no
            // spelling suggestion.
            var elsewhere = NestedElsewhere(bare);
            if (elsewhere is { Length: > 0 })
            {
                Report(span, DiagnosticSeverity.Warning, "KS3006", $"Unknown type '{bare}'.{elsewhere}", NestedElsewhereFix(bare));
                return false;
            }

            var close = Spelling.Closest(bare, names);
            var declaredElsewhere = DeclaredElsewhere(bare);
            // The hint is chosen in order: a declaration found elsewhere, then "Did you mean" when
            // a close spelling exists, and otherwise how to declare or import the type.
            var suggestion = declaredElsewhere is not null
                ? declaredElsewhere
                : close is null
                    ? $" Declare it with <type name=\"{bare}\" fields=\"...\" /> or <enum name=\"{bare}\" values=\"...\" />, or import the file that declares it."
                    : $" Did you mean {close}?";
            Report(span, DiagnosticSeverity.Warning, "KS3006", $"Unknown type '{bare}'.{suggestion}",
                ImportTypeFixes(bare, span).Concat(SuggestFix(span, bare, names, n => n) ?? System.Array.Empty<QuickFix>()).ToList());
            return false;
        }
        return true;
    }

    /// <summary>
    /// Type names are symbols with enum values or a "type" shape, plus the declared enums, with
    /// duplicates removed.
    /// </summary>
    private IEnumerable<string> TypeNames() =>
        result.Symbols.Where(s => s.EnumValues is not null || s.Shape.Type == "type").Select(s => s.Name).Concat(DeclaredEnums()).Distinct();

    /// <summary>
    /// The type resolver is created on first use from the catalog and the result, and then reused.
    /// </summary>
    private TypeShape TypeNamed(string text, int offset) => (types ??= new(catalog, result)).TypeNamed(text, offset);

    private void DeclareFieldSymbols()
    {
        foreach (var pair in result.DeclaredTypes)
            foreach (var field in pair.Value.Fields.Values)
            {
                // Fields that already have a symbol are skipped, so a second run adds no duplicate
                // references.
                if (field.Symbol is not null) continue;
                // A symbol is made only when the field's declaration lies inside the span of the
                // element that declares the type.
                if (field.Declaration is { } d && pair.Key.Span.Contains(d.Start))
                {
                    field.Symbol = new Symbol
                    {
                        Name = field.Name,
                        Kind = SymbolKind.Field,
                        DeclarationSpan = d,
                        DeclaringElement = pair.Key,
                        Description = field.Description,
                        Shape = field.Shape,
                        FieldOf = pair.Value.Name,
                        MethodLocation = result.Path is null ? null : new(result.Path, source.GetPosition(d.Start), source.GetPosition(d.End))
                    };
                    result.References.Add(new SymbolReference(field.Symbol, d, isDeclaration: true, isWrite: true));
                }
            }
    }

    private void ReferenceField(FieldInfo field, TextSpan span, bool write = false)
    {
        // Nothing is recorded for zero-length spans.
        if (field?.Symbol is not null && span.Length > 0) result.References.Add(new SymbolReference(field.Symbol, span, isWrite: write));
    }

    private void CheckRecordField(TypeShape target, MemberNode member, ExpressionRegion region)
    {
        // Only named, closed map types are checked, and empty member names or known fields pass
        // silently.
        if (target.Type != "map" || target.Name is null || !target.Closed || member.Name.Length == 0 || target.Fields.ContainsKey(member.Name)) return;
        var span = region.Source.ToSource(member.NameSpan);
        var close = Spelling.Closest(member.Name, target.Fields.Keys);
        // Without a close spelling, the message lists every field of the type.
        Report(span, DiagnosticSeverity.Warning, "KS5010", $"{target.Name} has no field '{member.Name}'." + (close is null ? $" Its fields are: {string.Join(", ", target.Fields.Keys)}." : $" Did you mean {close}?"), SuggestFix(span, member.Name, target.Fields.Keys, n => n));
    }

    private void AnalyzeShorthands(MarkupAttribute attr, MarkupElement e, Scope scope)
    {
        var value = attr.Value;
        var read = HandlerShorthands.Read(value.Value);
        foreach (var error in read.Parse.Errors)
            Report(value.ToSource(error.Span), DiagnosticSeverity.Warning, error.Code ?? "KS2003", error.Message);

        foreach (var (span, message, instead) in read.Problems)
        {
            var at = value.ToSource(span);
            // A problem that names a replacement gets a quick fix that swaps the text in.
            Report(at, DiagnosticSeverity.Warning, "KS2003", message, instead is null ? null : new[] { new QuickFix($"Change to {instead}", new[] { new TextChange(at, instead) }) });
        }
        // Problems are reported even when the parse failed, but nothing below runs after a parse
        // error.
        if (read.Parse.Errors.Count > 0) return;

        foreach (var (mod, argument) in read.Modifiers)
        {
            if (mod.Value == HandlerShorthands.ModifierValue.Flag)
                ReportDirectiveFlag(argument, value);
            // Modifiers of the text kind hold an expression, which is analysed in place.
            if (mod.Value is HandlerShorthands.ModifierValue.Text)
                AnalyzeExpressionRegion(Slice(value, argument.Value.Span), RegionKind.Expression, scope, e, attr);
        }
        foreach (var step in read.Steps)
        {
            switch (step.Action.Name)
            {
                case "reset" or "cycle":
                    AnalyzeExpressionRegion(Slice(value, step.Value.Value.Span), RegionKind.Expression, scope, e, attr);
                    if (step.Companion is not null)
                    {
                        var companion = AnalyzeExpressionRegion(Slice(value, step.Companion.Value.Span), RegionKind.Expression, scope, e, attr);
                        var type = companion is { Parse.Success: true, Parse.Root: { } c } ? Infer(c, companion).Type : "any";
                        // through: needs a list. The types "any", "list" and any type ending in []
                        // pass, and a companion that fails to parse counts as any.
                        if (type != "any" && type != "list" && !type.EndsWith("[]", StringComparison.Ordinal))
                            Report(value.ToSource(step.Companion.Value.Span), DiagnosticSeverity.Warning, "KS5005", $"through: takes a list of the values to go through, such as ['list', 'grid'], and this is {type}.");
                    }
                    break;

                case "call":
                    // handlerShorthand marks the statements as coming from a call shorthand. The
                    // finally block clears it even if analysis throws.
                    handlerShorthand = "call";
                    try { AnalyzeStatements(Slice(value, step.Value.Value.Span), e, attr, scope, false, true); }
                    finally { handlerShorthand = null; }
                    if (step.Companion is not null)
                        AnalyzeExpressionRegion(Slice(value, step.Companion.Value.Span), RegionKind.Expression, scope, e, attr);
                    break;

                default:
                    // Other actions are rewritten into a statement with an offset for each
                    // character. An action that yields no statement is not analysed.
                    if (HandlerShorthands.Statement(step, value.Value) is ({ } statement, { } offsets))
                    {
                        // An action that writes a field checks the type of the value it writes.
                        if (step.Action.FieldType is not null)
                        {
                            var field = Slice(value, step.Field.Span);
                            var parsed = ExpressionParser.ParseExpression(field.Value);
                            var region = new ExpressionRegion { Kind = RegionKind.Expression, Source = field, Parse = parsed, Scope = scope, Element = e, Attribute = attr };
                            // A field that doesn't parse is treated as any, so it is not reported
                            // here.
                            var got = parsed.Success ? Infer(parsed.Root!, region).Type : "any";
                            if (!LanguageService.FitsShorthand(got, step.Action.FieldType))
                            {
                                Report(value.ToSource(step.Field.Span), DiagnosticSeverity.Warning, "KS5005", HandlerShorthands.FieldTypeMessage(step.Action, field.Value, got));
                                // Leaving the switch after a type mismatch keeps the rewritten
                                // statement from being analysed.
                                break;
                            }
                        }
                        // The offsets are mapped through the value, so diagnostics from the
                        // rewritten statement land on the original attribute text.
                        AnalyzeStatements(new DecodedText(statement, offsets.Select(value.ToSource).ToArray()), e, attr, scope, false, true);
                    }
                    break;
            }
        }
    }

    private void AnalyzeClassDirective(MarkupAttribute attr, MarkupElement e, Scope scope)
    {
        var value = attr.Value;
        var read = ClassDirective.Read(value.Value);
        foreach (var (span, message) in read.Problems)
            Report(value.ToSource(span), DiagnosticSeverity.Warning, "KS3006", "@class: " + message);

        foreach (var entry in read.Entries)
        {
            var condition = AnalyzeExpressionRegion(Slice(value, entry.Condition), RegionKind.Expression, scope, e, attr);
            if (condition.Parse.Success && condition.Parse.Root is { } conditionRoot)
            {
                var type = Infer(conditionRoot, condition);
                // For a list of conditions, the first item whose type is neither bool nor any is
                // reported. A list with no such item counts as bool.
                var got = conditionRoot is ListNode flags
                    ? flags.Items.Select(i => Infer(i, condition).Type).FirstOrDefault(t => t != "bool" && t != "any") ?? "bool"
                    : type.Type;
                if (got != "bool" && got != "any")
                    Report(value.ToSource(entry.Condition), DiagnosticSeverity.Warning, "KS5005", $"@class: {condition.Source.Value} must be true or false (or a list of them), and it is {got}.");
            }

            // An entry without a fixed class name computes its classes from an expression. Only a
            // plain string literal with no template is checked as a class name.
            if (entry.ClassName is null)
            {
                var classes = AnalyzeExpressionRegion(Slice(value, entry.Classes), RegionKind.Expression, scope, e, attr);
                if (classes.Parse.Success && classes.Parse.Root is LiteralNode { Kind: LiteralKind.String, Template: null } name && !ClassDirective.IsClassName(name.Value?.ToString() ?? string.Empty))
                    Report(value.ToSource(entry.Classes), DiagnosticSeverity.Warning, "KS3006", $"@class: '{name.Value}' isn't a class name. A class has letters, digits, - and _.");
            }
        }
    }
}
