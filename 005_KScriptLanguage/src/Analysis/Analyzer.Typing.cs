using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>The raw text kind an unquoted value of this type is read as, setting aside an optional marker; null when
    /// unquoted text is no raw value for it.</summary>
    private string RawTextKindOf(string? type, Scope? scope, int offset)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            return null;
        }

        var bare = TypeText.WithoutOptional(type);

        // The annotation's own parentheses — integer(width=4), or an instance spelled as a type argument, code(language=csharp).
        var takesArguments = bare.Contains('(');
        bare = TypeInference.WithoutTypeArguments(bare);
        if (TypeText.IsList(bare))
        {
            return null;
        }

        if (IsBuiltInTypeName(bare))
        {
            var canonical = BuiltInTypeName(bare);
            var native = NativeTypes.Get(canonical);
            if (native == null)
            {
                // A built-in with no native type reads unquoted as a word only when it is string
                // with arguments. A bare string is not raw text.
                return takesArguments && canonical == "string" ? "word" : null;
            }

            // An unquoted port is no raw text.
            return canonical == "port" ? null : native.RawKind;
        }

        var declared = scope?.Lookup(bare, offset) ?? result.RootScope.Lookup(bare, offset);
        if (declared?.RawText != null)
        {
            return declared.RawText;
        }

        // An enum's members are words, so an unquoted member is raw text.
        if (declared?.EnumValues != null
            || result.Markup.DescendantElements().Any(value => IsKScriptElementName(value, "enum")
                && value.GetAttributeValue("name")?.Trim() == bare))
        {
            return "word";
        }

        var element = TypeElementNamed(bare);
        if (element == null)
        {
            return null;
        }

        var root = RefinedRoot(element, 0);
        if (root != null)
        {
            // A handle names the object it refers to; an unquoted handle is text like any other word.
            return root == "handle" ? "handle" : IsTextRoot(root) ? "word" : null;
        }

        // A pattern or parse rule anywhere in the chain makes an unquoted word a raw value too.
        return RefinementChain(element).Any(value => value.GetAttribute("pattern") != null
                || value.GetAttribute("parse") != null)
            ? "word"
            : null;
    }

    /// <summary>Checks that a text value fits the type it lands on; true when it was checked as raw text.</summary>
    private bool CheckTypedValue(DecodedText value, string? type, Scope? scope, int offset)
    {
        if (value == null || type == null)
        {
            return false;
        }

        var rawKind = RawTextKindOf(type, scope, offset);

        // A type with no raw kind of its own may still take an unquoted list of raw items.
        if (rawKind == null && CheckRawListItems(value, type, scope, offset))
        {
            return true;
        }

        var parsed = ExpressionParser.ParseExpression(value.Value);
        var span = TrimmedSpan(value);
        // Text that fails to parse is still raw when the type has a raw kind. Text that parses
        // counts only as a raw word of that kind. A dotted enum or type member such as status.red
        // is left to the expression checks below.
        if (rawKind != null && (!parsed.Success || Interpreter.IsRawWord(parsed.Root, rawKind, null, null, true)) && !NamesDeclaredMember(parsed, scope, offset))
        {
            // Each kind is checked character by character against its pattern — its own, for a declared kind.
            CheckLiteralFits(Quotes.UnquoteWhole(value.Value), type, span, scope, offset, raw: true);
            return true;
        }

        if (!parsed.Success)
        {
            return false;
        }

        CheckTypedLiteral(parsed.Root, type, value, scope, offset);

        // A list or map is checked item by item, and a map's entries against the structure's fields.
        CheckTypedContainer(parsed.Root, type, value, scope, offset);
        // This returns false even though the value was checked. True is kept for the raw-text
        // paths alone.
        return false;
    }

    /// <summary>Checks a list's items against its item type, and a map's entries against the fields of the named structure
    /// its type declares; a name the structure does not declare is reported with a suggestion.</summary>
    private void CheckTypedContainer(ExprNode node, string type, DecodedText sourceText, Scope? scope, int offset)
    {
        var bare = TypeText.WithoutOptional(type ?? string.Empty).Trim();
        if (node is ListNode list && TypeText.IsList(bare))
        {
            var item = TypeText.ItemOf(bare);
            if (item != null)
            {
                foreach (var entry in list.Items)
                {
                    CheckTypedLiteral(entry, item, sourceText, scope, offset);
                    CheckTypedContainer(entry, item, sourceText, scope, offset);
                }

                return;
            }
        }

        // A list whose item type can't be read also ends here, since IsList still holds for it.
        if (node is not MapNode map || TypeText.IsList(bare))
        {
            return;
        }

        var name = TypeInference.WithoutTypeArguments(bare);
        var declaration = scope?.Lookup(name, offset) ?? result.RootScope.Lookup(name, int.MaxValue);

        var fields = declaration?.Shape.Instance?.Fields;
        // Structures with no fields, and refinements of another type, get no per-field check.
        if (fields == null || fields.Count == 0 || declaration.Shape.Instance.RefinementBase != null)
        {
            return;
        }

        foreach (var entry in map.Entries)
        {
            // An entry with no key text or no key span has nowhere to attach a diagnostic, so it
            // is skipped.
            if (string.IsNullOrEmpty(entry.Key) || entry.KeySpan.Length == 0)
            {
                continue;
            }

            if (!fields.TryGetValue(entry.Key, out var declared))
            {
                var keySpan = sourceText.ToSource(entry.KeySpan);
                var alternative = Spelling.Closest(entry.Key, fields.Keys);
                // With no close spelling, the message lists every field and offers no quick fix.
                // With one, the fix replaces only the key's span.
                Report(keySpan, DiagnosticSeverity.Error, "KS5010",
                    name + " has no field '" + entry.Key + "'." + (alternative != null
                        ? " Did you mean " + alternative + "?"
                        : " Its fields are: " + string.Join(", ", fields.Keys) + "."),
                    alternative == null ? null : [
                        new QuickFix("Change to " + alternative,
                            [new TextChange(keySpan, alternative)])]);
                continue;
            }

            // Each entry's value checks against its field's declared type.
            var declaredType = declared.DeclaredType;
            if (declaredType == null || entry.Value == null)
            {
                continue;
            }

            // For structure point, key x and type int, the text " point.x is int." is appended to
            // any failure.
            CheckTypedLiteral(entry.Value, declaredType, sourceText, scope, offset, name + "." + entry.Key + " is " + declaredType + ".");
            // The recursion checks nested lists and maps inside a field as well.
            CheckTypedContainer(entry.Value, declaredType, sourceText, scope, offset);
        }
    }

    /// <summary>True when the value names a member of a declared enum or type (status.red); such a name is no stand-in
    /// for a raw text value.</summary>
    private bool NamesDeclaredMember(ParseResult parsed, Scope? scope, int offset)
    {
        // Only a plain identifier followed by a non-null-safe member qualifies. status?.red and
        // a.b.c are not member names here.
        if (!parsed.Success || parsed.Root is not MemberNode { NullSafe: false, Target: IdentifierNode target })
        {
            return false;
        }

        return (scope?.Lookup(target.Name, offset) ?? result.RootScope.Lookup(target.Name, int.MaxValue))?.EnumValues != null
            || TypeElementNamed(target.Name) != null;
    }

    /// <summary>Checks an unquoted list item by item against the declaration's item type: raw items as literals of that type,
    /// the others as expressions. False when the declaration holds no raw item type, or no item is raw.</summary>
    private bool CheckRawListItems(DecodedText value, string type, Scope? scope, int offset)
    {
        // An optional list type yields no item type, so its unquoted items are never checked
        // through this path.
        var itemType = type.TrimEnd().EndsWith('?') ? null : TypeText.ItemOf(type);
        string itemRaw;
        if (itemType == null || TypeText.IsList(itemType) || (itemRaw = RawTextKindOf(itemType, scope, offset)) is null || Interpreter.RawListItems(value.Value) is not { } items)
        {
            return false;
        }

        // Raw items check as literals; the others are analyzed as expressions.
        var loose = new List<(string, TextSpan)>();
        var nested = new List<DecodedText>();
        // The cursor starts just past the first '['. With no '[' at all, IndexOf gives -1, so the
        // search starts at 0.
        var offsetCursor = value.Value.IndexOf('[') + 1;
        foreach (var raw in items)
        {
            // Searching forward from the end of the previous match sends repeated item texts to
            // successive positions rather than all to the first one.
            var found = value.Value.IndexOf(raw, offsetCursor, StringComparison.Ordinal);
            offsetCursor = found + raw.Length;
            var parsed = ExpressionParser.ParseExpression(raw);
            var text = Quotes.UnquoteWhole(raw);
            if (!parsed.Success || Interpreter.IsRawWord(parsed.Root, itemRaw, null, null, true) || Interpreter.LooksRaw(raw, itemRaw))
            {
                // A raw item's span starts past its leading whitespace.
                var loosely = found + (raw.Length - raw.TrimStart().Length);
                loose.Add((text, value.ToSource(new TextSpan(loosely, raw.Trim().Length))));
                continue;
            }

            // An item is a section of this literal's own text, so its offsets map through the literal from where it starts.
            var from = found;
            // There is one source position per character plus one for the end, so a span that ends
            // at the item's last character still maps.
            nested.Add(new DecodedText(raw, Enumerable.Range(0, raw.Length + 1).Select(i => value.ToSource(from + i)).ToArray()));
        }

        // When no item is raw, nothing is checked or analyzed here, not even the nested items, and
        // the caller goes on to parse the whole value as one expression.
        if (loose.Count == 0)
        {
            return false;
        }

        foreach (var (item, itemSpan) in loose)
        {
            CheckLiteralFits(item, itemType, itemSpan, scope, offset, raw: true);
        }

        foreach (var block in nested)
        {
            AnalyzeExpressionRegion(block, RegionKind.Expression, scope);
        }

        return true;
    }

    /// <summary>Checks one literal expression, or a negated number, against the declared type it lands on.</summary>
    private void CheckTypedLiteral(ExprNode node, string type, DecodedText sourceText, Scope? scope, int offset, string context = null)
    {
        // ClaimDot and CheckCsvBlock get the first say. Once either handles the node, no literal
        // check runs.
        if (ClaimDot(node, type, sourceText, scope, offset, context))
        {
            return;
        }

        if (CheckCsvBlock(node, type, sourceText))
        {
            return;
        }

        // Only literals without a template are checked as known values.
        if (node is LiteralNode { Template: null } literal
            && literal.Kind is LiteralKind.Number or LiteralKind.String or LiteralKind.Bool or LiteralKind.Duration)
        {
            // Parsing with the invariant culture reads "1.5" the same whatever the machine's
            // culture.
            var value = literal.Kind == LiteralKind.Number
                ? (object)double.Parse(literal.Value, CultureInfo.InvariantCulture)
                : literal.Value;
            CheckLiteralFits(value, type, sourceText.ToSource(literal.Span), scope, offset, context: context);
            return;
        }

        // "-3" parses as a minus over the literal 3. Folding it lets negative numbers meet range
        // rules, and the span covers the minus sign.
        if (node is UnaryNode { Operator: "-" } negated && negated.Operand is LiteralNode number
            && number.Kind == LiteralKind.Number)
        {
            CheckLiteralFits(-double.Parse(number.Value, CultureInfo.InvariantCulture), type, sourceText.ToSource(node.Span), scope, offset, context: context);
        }
    }

    /// <summary>Checks one known literal value against the type it lands on; raw text per the declared type's own rule.</summary>
    private void CheckLiteralFits(object literal, string type, TextSpan span, Scope? scope, int offset, bool raw = false, string context = null)
    {
        var failure = LiteralProblem(literal, type, scope, offset);
        if (failure == null)
        {
            return;
        }

        if (context != null)
        {
            failure += " " + context;
        }

        // Unquoted text is a mode the quoted form is not — it keeps interpolation as written instead of resolving it, the opposite of what quoting that same text does.
        if (raw && literal is string trimmed && trimmed.Contains("{$", StringComparison.Ordinal))
        {
            failure += " Unquoted text keeps {$...} literally. Use double quotes to interpolate a variable.";
        }

        Report(span, DiagnosticSeverity.Error, "KS5012", failure);
    }

    /// <summary>Why this literal doesn't fit the declared type, worded with the rule that failed; null when it fits.</summary>
    private string? LiteralProblem(object literal, string type, Scope? scope, int offset)
    {
        var bare = TypeText.WithoutOptional(type);
        // A union of built-in types is fine when any one member fits; named on failure.
        if (TypeText.IsUnion(bare))
        {
            var members = TypeText.Members(bare);
            // Only a union made entirely of built-in types is handled here. Any other union falls
            // through with its whole text as the type name.
            if (members.All(m => IsBuiltInTypeName(TypeInference.WithoutTypeArguments(m.Trim()))))
            {
                if (members.Any(m => LiteralProblem(literal, m.Trim(), scope, offset) == null))
                {
                    return null;
                }

                var wanted = literal is string s ? $"the string '{s}'" : $"the number {Convert.ToString(literal, CultureInfo.InvariantCulture)}";
                return $"This doesn't fit {bare}: needs {string.Join(" or ", members.Select(m => m.Trim()))}, but got {wanted}.";
            }
        }

        var element = TypeInference.WithoutTypeArguments(bare);
        // A list takes no single literal; a multi-line text block given for one is flagged.
        if (TypeText.IsList(element))
        {
            // Only multi-line text is flagged. Any other literal against a list type passes this
            // check.
            return literal is string text && TextBlockLines(text) is int lines
                ? $"This text block is one piece of text ({lines} lines), not a list of {TypeText.ItemOf(element)}. Read its rows into a list first."
                : null;
        }

        var shown = literal is string str ? str : Convert.ToString(literal, CultureInfo.InvariantCulture);
        if (IsBuiltInTypeName(element))
        {
            var builtIn = BuiltInTypeName(element);
            // A semantic type takes text, or a number where its native type takes numbers; a password takes anything, so it
            // can say why it fails.
            if (SemanticTypeNames.Contains(builtIn))
            {
                // A non-text literal is left unchecked unless the type is password, or unless it
                // is a number and the native type takes numbers.
                if (literal is not string && builtIn != "password"
                    && (literal is not double || !(NativeTypeRegistry.Get(builtIn)?.TakesNumbers ?? false)))
                {
                    return null;
                }

                if (!SemanticTypes.TryConvert(builtIn, literal, out var converted, out var reason))
                {
                    // A password always explains its failure, with a default reason when the
                    // converter gives none.
                    return builtIn == "password"
                        ? "This can't be a password: " + (string.IsNullOrEmpty(reason) ? "a password is text, in quotes" : reason) + "."
                        : $"'{shown}' isn't {Article(builtIn)}: {reason}.";
                }

                return TypeArgumentProblem(bare, builtIn, converted);
            }

            if (builtIn is "int" or "float" or "number" or "bool")
            {
                try
                {
                    return TypeArgumentProblem(bare, builtIn, Values.ConvertTo(literal, builtIn, "This value"));
                }
                catch (KScriptException due)
                {
                    // ConvertTo reports a failed conversion by throwing, and its message becomes
                    // the diagnostic.
                    return due.Message;
                }
            }

            // Only quoted text fits here: an unquoted scalar is raw mode, the declared type's own literal rule.
            return builtIn == "string" && literal is string ? TypeArgumentProblem(bare, builtIn, literal) : null;
        }

        var declaration = scope?.Lookup(element, offset) ?? result.RootScope.Lookup(element, int.MaxValue);
        var enumValues = declaration?.EnumValues;
        // Enum members match case-insensitively against the trimmed text, so " Red" fits a member
        // red.
        if (enumValues is not null && literal is string word && enumValues.Any(value => string.Equals(value, word.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // A non-text literal against an enum falls through to the named-type checks.
        if (enumValues is not null && literal is string named)
        {
            var alternative = Spelling.Closest(named, enumValues);
            return $"'{named}' isn't {declaration.Noun ?? Article(element)}."
                + (alternative != null ? " Did you mean " + alternative + "?" : string.Empty)
                + " Use one of: " + string.Join(", ", enumValues) + ".";
        }

        var match = TypeElementNamed(element);
        if (match == null)
        {
            return null;
        }

        var root = RefinedRoot(match, 0);
        if (root == null)
        {
            // A named type with a pattern in its chain, and no parse rule on that level, checks text character by
            // character against it.
            var pattern = RefinementChain(match).FirstOrDefault(value => value.GetAttribute("pattern") != null);
            // The chain runs from the named type toward its root (it is reversed below to put the
            // root first), so this uses the nearest level that declares a pattern. A pattern that
            // doesn't parse reports nothing.
            if (pattern != null && literal is string quoted && pattern.GetAttribute("parse") == null
                && RegexValue.TryParse(pattern.GetAttributeValue("pattern"), out var regex, out _)
                && !SafeMatch(regex, quoted))
            {
                return $"'{quoted}' doesn't fit {element}: it must match {pattern.GetAttributeValue("pattern").Trim()}.";
            }

            // A bare number is no record, unless a level of the record's chain parses it.
            if (pattern == null && literal is double && match.Name == "type"
                && !RefinementChain(match).Any(level => level.GetAttribute("parse") != null))
            {
                return $"{shown} isn't {Article(element)}: {Article(element)} is a record, made from its fields ({element}(...) or {{ ... }}).";
            }

            return null;
        }

        // The value the refinement levels check: the literal, converted to the root's own form first.
        object value = literal;
        if (SemanticTypeNames.Contains(root))
        {
            // A semantic root checks text only. Any other literal passes.
            if (literal is not string)
            {
                return null;
            }

            if (!SemanticTypes.TryConvert(root, literal, out value, out var reason))
            {
                return $"'{shown}' doesn't fit {element}: {reason}.";
            }
        }
        else if (root is "int" or "float" or "number")
        {
            // Text into a number: a whole number when the declared root is int, a plain number otherwise. A multi-line block
            // is one piece of text, not a number.
            if (literal is string numeric)
            {
                if (TextBlockLines(numeric) is int lines)
                {
                    return $"This text block has {lines} lines, so it isn't one {element} (made from {root}). For a list of {element} values, declare it as {element}[] and read the block's rows into it.";
                }

                try
                {
                    value = Values.ConvertTo(literal, root, "This value");
                }
                catch (KScriptException)
                {
                    return $"'{shown}' isn't {Article(root)}, so it doesn't fit {element}, which is made from {root}.";
                }
            }
            else if (literal is not double)
            {
                return null;
            }
        }
        else if (root == "string" && literal is not string && literal is double)
        {
            // A number against a string root becomes text, so length and pattern rules see its
            // written form. Any other non-text value passes at the next branch.
            value = Values.ToStr(literal);
        }
        else if (root == "string" && literal is not string)
        {
            return null;
        }

        // Messages quote the literal as written, while the rules see the converted value.
        return RefinementProblem(element, shown, root, StaticRefinementRules(match, value));
    }
    /// <summary>The line count of a multi-line literal once trimmed; null for text on one line or none.</summary>
    private static int? TextBlockLines(string text)
    {
        var trimmed = text.Trim();
        // "  a\n b  " trims to one newline, giving 2 lines. "5\n" trims to 1 line and empty text
        // to 0, and both give null.
        var lines = trimmed.Length == 0 ? 0 : trimmed.Count(c => c == '\n') + 1;
        return lines > 1 ? lines : null;
    }

    /// <summary>The choices the first level declaring one_of allows, narrowed by every level of this type's refinement chain;
    /// null when no level declares one_of.</summary>
    private IReadOnlyList<string>? RefinementChoices(MarkupElement type, string root)
    {
        var chain = RefinementChain(type);

        // The declaration whose choices the other levels narrow.
        var declaration = chain.FirstOrDefault(level => level.GetAttribute("one_of") != null);
        // The declaring level is also one of the chain's levels. Because RulesOf returns the
        // cached instance for both, ChoicesFromRules can skip that level's own one_of when
        // intersecting.
        return ChoicesFromRules(declaration == null ? null : RulesOf(declaration), chain.Select(RulesOf), root);
    }

    /// <summary>The declared one_of choices, narrowed by every level: a level only narrows, never widens, against {@code
    /// one_of}, {@code not} and every option filter a level declares. Null when nothing declares one_of; none for a password.</summary>
    internal static IReadOnlyList<string>? ChoicesFromRules(TypeRules? declared, IEnumerable<TypeRules?> levels, string root)
    {
        // Only scalar choices take part. Lists and maps inside one_of or not are dropped.
        static IEnumerable<object> Scalars(IEnumerable<object> items)
            => items.Where(value => value is string or bool or double);

        var choices = declared?.OneOf;
        if (choices == null)
        {
            return null;
        }

        if (root == "password")
        {
            // An empty list, unlike null, means choices are declared but none are offered.
            return Array.Empty<string>();
        }

        var filters = new List<TypeRules>();
        HashSet<object>? allowed = null;
        var excluded = new HashSet<object>();
        foreach (var level in levels)
        {
            if (level is null)
            {
                continue;
            }

            // Each other level's one_of intersects with the ones before it, comparing values in
            // the root's plain form.
            if (!ReferenceEquals(level, declared) && level.OneOf is { } oneOf)
            {
                var plain = Scalars(oneOf).Select(value => PlainAs(root, value));
                if (allowed == null)
                {
                    allowed = plain.ToHashSet();
                }
                else
                {
                    allowed.IntersectWith(plain);
                }
            }

            if (level.Not != null)
            {
                excluded.UnionWith(Scalars(level.Not).Select(value => PlainAs(root, value)));
            }

            // A level with any option besides one_of and not becomes a filter. A choice survives
            // only if every filter finds no problem with it.
            if (level.Options.Keys.Any(key => key != "one_of" && key != "not"))
            {
                filters.Add(level);
            }
        }

        // The order follows the declared one_of. Choices with the same text are kept once.
        return Scalars(choices)
            .Where(value => (allowed == null || allowed.Contains(PlainAs(root, value)))
                && !excluded.Contains(PlainAs(root, value))
                && filters.All(rules => !rules.CheckPlain(value, item => PlainAs(root, item)).Any()))
            .Select(value => Values.ToStr(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Each level's rules of this type's refinement chain, root first, with the value as that level sees it; stops at a
    /// level whose normalize is no plain trim or whose rules can't be read.</summary>
    private IEnumerable<(TypeRules Rules, object Value)> StaticRefinementRules(MarkupElement element, object value)
    {
        var chain = RefinementChain(element);
        chain.Reverse(); // root first: each later level refines the normalized value the one before it produced
        foreach (var level in chain)
        {
            var normalize = level.ChildElements.FirstOrDefault(child => IsKScriptElementName(child, "normalize"));
            if (normalize != null)
            {
                // Only a plain trim of text normalizes statically.
                if (value is not string text || !IsPlainStringTrim(level, normalize))
                {
                    // Stopping here leaves every later level unchecked, while the levels already
                    // yielded still count. A normalize that can't be followed statically reports
                    // nothing from that level onward.
                    yield break;
                }

                // Each later level's rules see the trimmed text.
                value = text.Trim();
            }

            var rules = RulesOf(level);
            if (rules == null)
            {
                // An unreadable level also ends the chain, so later levels are not checked.
                yield break;
            }

            yield return (rules, value);
        }
    }

    /// <summary>True when this level refines string alone and its normalize is a plain value.trim(), with no trim extension
    /// of the document's own and no extended or imported base beside it.</summary>
    private bool IsPlainStringTrim(MarkupElement level, MarkupElement normalize)
    {
        var levelNames = WithNames(level);
        // The level must refine string and nothing else. A document-level trim extension on string
        // means trim may not be the built-in one.
        if (levelNames == null || levelNames.Count != 1 || levelNames[0] != "string"
            || (result.ExtensionMethods.TryGetValue("string", out var methods) && methods.ContainsKey("trim")))
        {
            return false;
        }

        if (level.Parent != result.Markup.RootElements.FirstOrDefault()
            && level.Parent?.ChildElements.Any(value => value.Name == "extend"
                || (value.Name == "import" && value.GetAttribute("path") != null)) == true)
        {
            return false;
        }

        if (normalize.GetAttributeValue("value") is { } source)
        {
            var parsed = ExpressionParser.ParseExpression(source);
            // Only value.trim() with closed, empty arguments counts. A call with arguments, or a
            // trim without parentheses, does not.
            return parsed is { Success: true }
                && parsed.Root is MethodCallNode { Name: "trim", Target: VariableNode { Name: "value" }, ArgumentList: { Closed: true, Arguments: [] } };
        }

        return false;
    }

    /// <summary>The first problem any level's rules find with the value that level sees; null when every level accepts it.</summary>
    private static string? RefinementProblem(string name, string shown, string root,
        IEnumerable<(TypeRules Rules, object Value)> levels)
    {
        foreach (var (rules, value) in levels)
        {
            // Only the first problem is reported, from the first failing level in root-first
            // order.
            if (rules.CheckPlain(value, item => PlainAs(root, item)).FirstOrDefault()
                is { } problem)
            {
                return $"'{shown}' doesn't fit {name}: it {problem}.";
            }
        }

        return null;
    }

    /// <summary>Checks a type's refinement arguments — its parenthesized options, like integer(width=4) — against the
    /// options that root takes; text without a parenthesized span has none to check.</summary>
    private void CheckTypeArguments(string text, TextSpan span)
    {
        var bare = TypeText.WithoutOptional(text?.Trim() ?? string.Empty);

        // A set checks its item type's arguments.
        if (TypeText.SetItem(bare) is { } setItem)
        {
            // The set's item type is checked against the span of the whole set type.
            CheckTypeArguments(setItem, span);
            return;
        }

        var open = bare.IndexOf('(');
        // There must be a root name before the '(' and a ')' at the very end. Text starting with
        // "(" has no root to check.
        if (open <= 0 || !bare.EndsWith(")", StringComparison.Ordinal))
        {
            return;
        }

        var root = bare[..open].Trim();
        // Only built-in roots are checked. Arguments that don't parse as a list report nothing
        // here.
        if (!IsBuiltInTypeName(root) || TypeRef.ParseArgs(bare[(open + 1)..^1]) is not { } arguments)
        {
            return;
        }

        var rules = TypeRules.FromOptions(arguments, out var broken);
        // Options that can't be read are reported ahead of any problem the root finds with them.
        var failure = broken ?? rules?.ProblemFor(BuiltInTypeName(root), bare);
        if (failure != null)
        {
            Report(span, DiagnosticSeverity.Error, "KS3006", failure);
        }
    }

    /// <summary>Why a literal fails the refinement arguments its instance carries, if they reject it; null when they accept it or carry none.</summary>
    private static string? TypeArgumentProblem(string type, string root, object value)
    {
        var open = type.IndexOf('(');
        if (open < 0 || !type.EndsWith(")", StringComparison.Ordinal)
            || TypeRef.ParseArgs(type[(open + 1)..^1]) is not { } arguments)
        {
            return null;
        }

        // Broken options are ignored here. Only a rule that rejects the value is reported.
        var rules = TypeRules.FromOptions(arguments, out _);
        // The root's own parsed form decides the literal's checks.
        string? failure = rules?.CheckPlain(value, item => PlainAs(root, item)).FirstOrDefault();
        return failure == null ? null : $"This doesn't fit {type}: it {failure}.";
    }

    /// <summary>
    /// Rules are cached per element, including a null result, so each element is read once. The
    /// same element always yields the same TypeRules instance, which the ReferenceEquals test in
    /// ChoicesFromRules relies on to tell the declaring level from the others.
    /// </summary>
    private TypeRules? RulesOf(MarkupElement type)
        => staticTypeRules.TryGetValue(type, out var rules)
            ? rules
            : staticTypeRules[type] = ReadRules(type);

    private static TypeRules? ReadRules(MarkupElement type)
    {
        var options = new List<KeyValuePair<string, object>>();
        foreach (var name in TypeRules.Attributes)
        {
            var attribute = type.GetAttribute(name);
            if (attribute?.Value == null)
            {
                continue;
            }

            object value = attribute.ValueText;
            if (name is "one_of" or "not")
            {
                // An item list that can't be read makes the whole level unreadable, rather than
                // dropping that one option.
                if (TypeRules.PlainItems(attribute.ValueText) is not { } items)
                {
                    return null;
                }

                value = items;
            }

            options.Add(new KeyValuePair<string, object>(name, value));
        }

        return TypeRules.FromOptions(options, out _);
    }
}
