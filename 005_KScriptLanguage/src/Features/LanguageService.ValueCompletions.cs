/*
 * Builds completion lists for the value side of code: the type a declaration expects, named-only
 * argument names, values for an expected slot, members after an import alias or a dot, date-format
 * letters and leading-dot shorthand. Most methods find the span to replace by scanning the raw
 * text backwards and forwards from the cursor offset, and they map between document and region
 * coordinates with `FromSource`/`ToSource`. `ExpectedValueCompletions` is the hub. It finds a slot
 * with `ExpectedSlotAt`, builds value items through `ValueItems`, and may then add `null`, ranked
 * variables, type-matching commands or expression starts. Several methods return null when the
 * cursor is not in their kind of position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>
    /// Looks only at the current line up to `valueStart` and tries three patterns in a fixed order:
    /// typed `let`, then parameter default, then assignment. The first one that matches decides the
    /// result. For an assignment, the name must resolve to a variable or parameter whose shape is
    /// not `any`. The type then comes from the declaring element's `type` attribute, else the shape
    /// name, else the shape type.
    /// </summary>
    private string? AssignmentTypeAt(KScript.Language.Analysis.DocumentAnalysis analysis, int valueStart)
    {
        // A value completes from the type its declaration names: a typed `let`, a parameter default,
        // or an assignment to a typed variable or parameter.
        if (analysis.Markup.Syntax != SourceSyntax.Code) return null;
        var text = analysis.Source.Text;
        // `LastIndexOf` returns -1 when there is no earlier newline, so the +1 yields 0. With
        // "a\nlet x: T = " and `valueStart` 12, the newline is at 1 and `lineStart` is 2.
        var lineStart = valueStart == 0 ? 0 : text.LastIndexOf('\n', valueStart - 1) + 1;
        if (valueStart < lineStart) return null;
        var before = text[lineStart..valueStart];
        var typed = TypedLetBefore.Match(before);
        // The declared type is the trimmed second capture group of the typed-let pattern.
        if (typed.Success) return typed.Groups[2].Value.Trim();
        var optional = ParameterDefaultBefore.Match(before);
        if (optional.Success) return optional.Groups[1].Value.Trim();
        var assign = AssignBefore.Match(before);
        if (assign.Success && analysis.ScopeAt(valueStart).Lookup(assign.Groups[1].Value, valueStart, false) is { Kind: SymbolKind.Variable or SymbolKind.Parameter } symbol
            && symbol.Shape.Type != "any")
            return symbol.DeclaringElement?.GetAttributeValue("type") ?? symbol.Shape.Name ?? symbol.Shape.Type;
        return null;
    }
    /// <summary>
    /// Maps the cursor into its expression region, takes the word ending at the cursor and asks
    /// `ParameterNameCompletions` for names. When that call sets `listed`, this method yields null
    /// instead of the suggestions.
    /// </summary>
    private List<CompletionItem>? NamedOnlyArgumentCompletions(DocumentAnalysis analysis, int offset)
    {
        if (analysis.RegionAt(offset) is not { } region) return null;
        var local = region.Source.FromSource(offset);
        if (local < 0) return null;
        var text = region.Source.Value;
        // Keeps the local offset within the region text, so the slicing in `WordStart` stays in
        // range.
        local = Math.Clamp(local, 0, text.Length);
        var start = WordStart(text, local);
        // A word directly after `$`, `.`, `>` or `@` gets no parameter names here.
        if (start > 0 && text[start - 1] is '$' or '.' or '>' or '@') return null;
        // The replace span is computed in region coordinates and converted back to document
        // coordinates for the item.
        var replace = region.Source.ToSource(TextSpan.FromBounds(start, local));
        var suggestions = ParameterNameCompletions(analysis, region, start, replace, out _, out var listed);
        return listed ? null : suggestions;
    }
    /// <summary>
    /// Locates the value being typed in up to three ways: a raw unquoted run, a quoted value found
    /// by `QuotedValueAt`, and a string token found by lexing the code region. Each later way runs
    /// only while no slot is known or the typed text still begins with a quote.
    /// </summary>
    private List<CompletionItem>? ExpectedValueCompletions(DocumentAnalysis analysis, int offset)
    {
        var text = analysis.Source.Text;
        var exprStart = RawValueStart(text, offset);
        var xmlField = XmlFieldValueAt(analysis, offset);
        // Inside an XML field value, the value cannot start before the field value's own start.
        if (xmlField is not null) exprStart = Math.Max(exprStart, xmlField.Value.SourceSpan.Start);
        // A cursor before the field value's start is not in the value.
        if (exprStart > offset) return null;
        var quoted = false;
        var typed = text[exprStart..offset];
        // The replacement covers the whole raw value around the cursor, not just the part before
        // it, and stops at the XML field value's end when there is one.
        var replace = TextSpan.FromBounds(exprStart, Math.Min(RawValueEnd(text, offset), xmlField?.Value.SourceSpan.End ?? text.Length));
        var slot = ExpectedSlotAt(analysis, exprStart);
        if (slot is null || typed.StartsWith('\'') || typed.StartsWith('"'))
            if (QuotedValueAt(analysis, offset) is { } quote)
            {
                exprStart = quote.Span.Start;
                slot = ExpectedSlotAt(analysis, exprStart);
                // Decodes from just after the opening quote up to the cursor, using the opening
                // character as the delimiter.
                typed = Quotes.Decode(text, exprStart + 1, offset, text[exprStart]);
                // An unterminated quote (non-null `Error`) is replaced only up to the cursor; a
                // closed one is replaced through its closing quote.
                replace = TextSpan.FromBounds(exprStart, quote.Error is null ? quote.Span.End : offset);
                quoted = true;
            }
        if (slot is null || typed.StartsWith('\'') || typed.StartsWith('"'))
            if (analysis.Markup.Syntax == SourceSyntax.Code && analysis.MarkupAt(offset) == analysis.Markup
                && analysis.RegionAt(offset) is { } expressionRegion
                && expressionRegion.Source.FromSource(offset) is { } rawOffset and >= 0)
            {
                // Lexes the region from its start and stops at the first token that begins at or
                // after the cursor.
                var lexer = new Lexer(expressionRegion.Source.Value);
                var token = lexer.Next();
                while (token.Kind != TokenKind.EndOfInput && token.Span.Start < rawOffset)
                {
                    // The cursor is in a string when it lies strictly inside the token, or at the
                    // very end of an unterminated one, as in `"abc` with the cursor after `c`.
                    if (token.Kind == TokenKind.String
                        && (rawOffset < token.Span.End || token.Error is not null && rawOffset == token.Span.End))
                    {
                        exprStart = expressionRegion.Source.ToSource(token.Span.Start);
                        slot = ExpectedSlotAt(analysis, exprStart);
                        // The typed text leaves out the opening quote: a token at 10 with the
                        // cursor at 14 gives `Substring(11, 3)`.
                        typed = expressionRegion.Source.Value.Substring(token.Span.Start + 1, rawOffset - token.Span.Start - 1);
                        replace = TextSpan.FromBounds(exprStart, expressionRegion.Source.ToSource(token.Error is null ? token.Span.End : rawOffset));
                        quoted = true;
                        break;
                    }
                    token = lexer.Next();
                }
            }
        // Unquoted text must be empty or start with `$` or `@`, so a plain word such as `re`
        // yields null here.
        if (slot is not { } expected || (!quoted && typed.Length > 0 && typed[0] is not ('$' or '@'))) return null;
        var suggestions = ValueItems(analysis, expected, typed, replace, quoted);
        // Inside quotes only literal values make sense, so no null, variables or commands are
        // added.
        if (quoted) return suggestions;
        var wordReplace = TextSpan.FromBounds(WordStart(text, offset), offset);
        var expectedType = TypeRef.Parse(expected.Type);
        // For an optional expected type, `null` is added with sort text `001null` unless the value
        // items already contain it.
        var optional = expectedType?.Optional ?? false;
        if (optional && !suggestions.Any(static item => item.Label is "null"))
            suggestions.Add(new()
            {
                Label = "null",
                Kind = CompletionKind.Value,
                ReplaceSpan = replace,
                SortText = "001null"
            });
        // A finite set of values ends the list here: explicit slot values, an enum, a finite
        // refinement, or a `bool` field that already has suggestions.
        if (expected.Values is not null || EnumValuesOf(analysis, SplitType(expected.Type).Name) is not null || IsFiniteRefinement(analysis, expected.Type)
            || (expected.IsField && SplitType(expected.Type).Name == "bool" && suggestions.Count > 0)) return suggestions;
        // For a field slot whose type resolves to something other than `any`, variables ranked
        // against the type and type-matching commands are appended, and the result is returned.
        var typedValue = expected.IsField ? new TypeInference(Catalog, analysis).TypeNamed(expected.Type, offset) : null;
        if (typedValue is not null && typedValue.Type != "any")
        {
            suggestions.AddRange(RankVariables(analysis, offset, VariableCompletions(analysis, offset, wordReplace, true), expected.Type));
            suggestions.AddRange(MatchingFieldCommands(analysis, offset, expected.Type, CommandCompletions(analysis, wordReplace, true)));
            return suggestions;
        }
        // With no value items, null is returned instead of a general expression list.
        if (suggestions.Count == 0) return null;
        // Keywords are dropped from the expression starts, except `null`.
        suggestions.AddRange(ExpressionStartCompletions(analysis, offset, wordReplace)
            .Where(static item => item.Kind is not CompletionKind.Keyword || item.Label is "null"));
        return suggestions;
    }
    // Keeps only the commands whose result fits the expected field type: an enum slot needs the same enum,
    // and an optional result needs an optional slot.
    private List<CompletionItem> MatchingFieldCommands(
        DocumentAnalysis analysis, int offset, string type, List<CompletionItem> commands)
    {
        var inference = new TypeInference(Catalog, analysis);
        var expected = inference.TypeNamed(type, offset);
        // An unresolved or `any` expected type keeps every command unfiltered.
        if (expected is null || expected.Type == "any") return commands;
        var target = TypeRef.Parse(type);
        var isEnum = target is not null && EnumValuesOf(analysis, target.Name) is not null;
        var scope = analysis.ScopeAt(offset);
        return commands.Where(item =>
        {
            var name = item.FilterText ?? item.Label;
            // A function item's return type comes from its declaring element's `returns`
            // attribute; any other item's comes from the catalog command's `ReturnType`.
            var function = item.Kind == CompletionKind.Function ? scope.Lookup(name, offset, false) : null;
            var returns = item.Kind == CompletionKind.Function ? function?.DeclaringElement?.GetAttributeValue("returns")
                : Catalog.GetCommand(name)?.ReturnType;
            var produced = TypeRef.Parse(returns);
            // Rejects a command whose result names a different type than an enum slot, or whose
            // optional result would go into a non-optional slot.
            if (isEnum && produced?.Name != target!.Name || produced?.Optional == true && target?.Optional != true) return false;
            // A function's own return shape is preferred; otherwise the shape is resolved from the
            // return type name before `MatchesValueShape` compares it.
            var actual = function?.ReturnShape ?? inference.TypeNamed(returns, offset);
            return MatchesValueShape(expected, actual);
        }).ToList();
    }
    private List<CompletionItem> ValueItems(DocumentAnalysis analysis, ExpectedValueSlot slot, string typed, TextSpan replace, bool quoted)
    {
        var name = SplitType(slot.Type).Name;
        var refinement = IsFiniteRefinement(analysis, slot.Type);
        // Values are wrapped in quotes when the caller is already inside quotes, or when a map
        // entry or finite refinement has a textual choice type.
        var isQuote = quoted || (slot.InMap || refinement) && IsTextualChoice(analysis, slot.Type);
        var markupKind = XmlFieldValueAt(analysis, replace.Start)
            ?? (analysis.Markup.Syntax == SourceSyntax.Code ? null : analysis.Markup.FindElementAt(replace.Start)?.GetAttribute("value"));
        // The slot's own value list is used unless the type name is an enum; otherwise
        // `AcceptedValues` supplies the values, filtered against the typed text.
        var suggestions = slot.Values is not null && EnumValuesOf(analysis, name) is null
            ? slot.Values.Select(static value => new NativeValueSuggestion(value, null, null)).ToList()
            : AcceptedValues(analysis, slot.Type, typed);
        // The label shows `value — detail` when a detail exists, while the filter text stays the
        // bare value. The sort text is the three-digit ordinal (7 becomes "007"), so the source
        // order is kept.
        return suggestions.Select((suggestion, ordinal) => new CompletionItem
        {
            Label = suggestion.Detail is null ? suggestion.Value : $"{suggestion.Value} — {suggestion.Detail}",
            Kind = CompletionKind.Value,
            Detail = suggestion.Detail,
            InsertText = quoted ? suggestion.Value
                : suggestion.Value.Any(static character => char.IsWhiteSpace(character) || "(),=[]{}".IndexOf(character) >= 0) || isQuote
                    ? QuotedValue(suggestion.Value)
                    : suggestion.Value,
            ReplaceSpan = replace,
            FilterText = suggestion.Value,
            SortText = ordinal.ToString("D3")
        }).ToList();
    }
    /// <summary>
    /// With "f(a=bla" and offset 7, the scan stops after `=` and returns 4. A colon ends the scan
    /// here but not in `RawValueEnd`.
    /// </summary>
    internal static int RawValueStart(string text, int offset)
    {
        // A raw value runs back to whitespace or to a punctuation/assignment delimiter.
        var start = offset;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1]) && ",=()[]{}:".IndexOf(text[start - 1]) < 0) start--;
        return start;
    }
    /// <summary>
    /// Scans forward from the cursor to whitespace or one of `,=()[]{}`; a cursor already at such a
    /// character returns the offset itself.
    /// </summary>
    private static int RawValueEnd(string text, int offset)
    {
        var end = offset;
        while (end < text.Length && !char.IsWhiteSpace(text[end]) && ",=()[]{}".IndexOf(text[end]) < 0) end++;
        return end;
    }
    /// <summary>
    /// Completes `alias.word`, where `alias` is a bare identifier that resolves at the cursor to an
    /// import symbol. The list holds the import's members and, for a package import, the package's
    /// commands and its non-function fields.
    /// </summary>
    private List<CompletionItem>? AliasMemberCompletions(DocumentAnalysis analysis, int offset)
    {
        var text = analysis.Source.Text;
        var wordStart = WordStart(text, offset);
        // At least one alias character and the dot must come before the word, which is why
        // `wordStart` must be at least 2.
        if (wordStart < 2 || text[wordStart - 1] != '.') return null;
        var aliasEnd = wordStart - 1;
        var aliasStart = aliasEnd;
        while (aliasStart > 0 && Lexer.IsIdentChar(text[aliasStart - 1])) aliasStart--;
        if (aliasStart == aliasEnd || !Lexer.IsIdentStart(text[aliasStart])
            || (aliasStart > 0 && (text[aliasStart - 1] is '$' or '.' or '>' || Lexer.IsIdentChar(text[aliasStart - 1])))) return null;
        var alias = text[aliasStart..aliasEnd];
        var import = analysis.ScopeAt(offset).Lookup(alias, offset, false);
        if (import is not { Kind: SymbolKind.Import }) return null;
        var valueEnd = offset;
        while (valueEnd < text.Length && Lexer.IsIdentChar(text[valueEnd])) valueEnd++;
        var replace = TextSpan.FromBounds(wordStart, valueEnd);
        // A following `(` means the parentheses already exist. Likewise a `to:` or `to="` before
        // the alias (skipping an optional `@` and whitespace) marks a literal. In either case
        // functions are inserted as bare names.
        var call = valueEnd < text.Length && text[valueEnd] == '(';
        var boundary = aliasStart;
        if (aliasStart > 0 && text[aliasStart - 1] == '@') boundary--;
        while (boundary > 0 && char.IsWhiteSpace(text[boundary - 1])) boundary--;
        var inLiteral = call
            || boundary >= 3 && text[(boundary - 3)..boundary] == "to:"
            || boundary >= 4 && text[(boundary - 4)..boundary] == "to=\"";
        var suggestions = new List<CompletionItem>();
        foreach (var child in import.Members.Values)
        {
            var function = child.Kind == SymbolKind.Function;
            suggestions.Add(new CompletionItem
            {
                Label = child.Name,
                Kind = function ? CompletionKind.Function : CompletionKind.Variable,
                Detail = function ? child.TypedSignature : child.Shape.Type == "any" ? null : child.Shape.Display(),
                Documentation = SymbolMarkdown(analysis, child),
                InsertText = function && !inLiteral ? child.Name + (child.Parameters.Count == 0 ? "()" : "($1)") : null,
                IsSnippet = function && !inLiteral,
                ReplaceSpan = replace,
                FilterText = child.Name,
                SortText = (function ? "0" : "1") + child.Name
            });
        }
        // An import of a package also lists that package's commands and its non-function fields; before a `(`
        // or inside a `to:` literal a command completes bare, and deprecated commands sort last.
        if (import.Package is not null)
        {
            // Commands marked `Planned` are left out.
            foreach (var command in Catalog.Commands.Where(command => command.Package == import.Package && !command.Planned))
                suggestions.Add(new CompletionItem
                {
                    Label = command.Name,
                    Kind = CompletionKind.Command,
                    Detail = command.Labels.FirstOrDefault(),
                    Documentation = CallableMarkdown(command),
                    Deprecated = command.Deprecated is not null,
                    InsertText = inLiteral ? null : command.Name + (command.MaxArgs == 0 ? "()" : "($1)"),
                    IsSnippet = !inLiteral,
                    ReplaceSpan = replace,
                    FilterText = command.Name,
                    SortText = (command.Deprecated is not null ? "9" : "0") + command.Name
                });
            // Fields of type `fn` are left out here.
            foreach (var field in import.Shape.Fields.Values.Where(static f => f.Shape.Type != "fn"))
                suggestions.Add(new CompletionItem
                {
                    Label = field.Name,
                    Kind = CompletionKind.Variable,
                    Detail = field.Shape.Display(),
                    Documentation = field.Description,
                    ReplaceSpan = replace,
                    SortText = "1" + field.Name
                });
        }
        return suggestions;
    }
    /// <summary>Object members, or project enum members when <c>Color.</c> names an enum type.</summary>
    private List<CompletionItem> FieldCompletions(DocumentAnalysis analysis, ExpressionRegion region,
        int dotIndex, TextSpan replace)
    {
        // For `a?.`, the qualifier ends before the `?`, so it is `a` and not `a?`.
        var end = dotIndex > 0 && dotIndex <= region.Source.Value.Length && region.Source.Value[dotIndex - 1] == '?'
            ? dotIndex - 1
            : dotIndex;
        // The widest node, other than an argument, that ends exactly at the dot is the qualifier.
        var qualifier = region.Nodes.SelectMany(static n => n.DescendantsAndSelf())
            .Where(n => n.Span.End == end && n is not ArgumentNode)
            .OrderByDescending(static n => n.Span.Length).FirstOrDefault();
        // The lookup uses `int.MaxValue` as the position, so where the alias is declared in its
        // scope does not hide it.
        if (qualifier is IdentifierNode name)
        {
            if (analysis.ScopeAt(region.Source.ToSource(name.Span.Start)).Lookup(name.Name, int.MaxValue, false)
                    ?.Kind == SymbolKind.Import)
                // The fields of an import alias used as the qualifier.
                return analysis.ScopeAt(region.Source.ToSource(name.Span.Start)).Lookup(name.Name, int.MaxValue, false) is { } importSymbol
                    ? importSymbol.Shape.Fields.Values.Select(field => new CompletionItem
                    {
                        Label = field.Name,
                        Kind = field.Shape.Type == "fn" ? CompletionKind.Function : CompletionKind.Variable,
                        Documentation = field.Description,
                        InsertText = field.Shape.Type == "fn" ? field.Name + "($1)" : null,
                        IsSnippet = field.Shape.Type == "fn",
                        ReplaceSpan = replace
                    }).ToList()
                    : [];
        }
        // `Color.` where the capitalised, undeclared `Color` names a project enum.
        if (qualifier is IdentifierNode anyName
            && char.IsUpper(anyName.Name[0])
            && analysis.ScopeAt(region.Source.ToSource(anyName.Span.Start)).Lookup(anyName.Name, int.MaxValue, false) is null
            && ProjectEnumMembers(analysis, anyName.Name, region.Source.ToSource(anyName.Span), replace) is { } anyMembers)
            return anyMembers;
        // With no qualifier, or a `$` variable bound to an import, there are no members to offer.
        if (qualifier is null
            || qualifier is VariableNode variable
            && analysis.ScopeAt(region.Source.ToSource(variable.Span.Start)).Lookup(variable.Name, int.MaxValue, false)?.Kind == SymbolKind.Import) return [];
        // Otherwise the qualifier's type is inferred and its fields are listed.
        var owner = InferAt(analysis, region, qualifier);
        return FieldItems(analysis, owner, replace);
    }
    /// <summary>
    /// Offers date-format letters when the text before the cursor on this line matches the
    /// date-format pattern.
    /// </summary>
    private static List<CompletionItem>? DateFormatCompletions(DocumentAnalysis analysis, int offset)
    {
        var text = analysis.Source.Text;
        var lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        var match = DateFormatBefore.Match(text[lineStart..offset]);
        if (!match.Success) return null;
        var typed = match.Groups["typed"].Value;
        // Needs either the opening quote or some typed text.
        if (match.Groups["quote"].Value.Length == 0 && typed.Length == 0) return null;
        // Replace the run of the same letter just typed (a partial token such as `yy`).
        var start = offset;
        while (start > offset - typed.Length && char.IsAsciiLetter(text[start - 1]) && text[start - 1] == text[offset - 1]) start--;
        var replace = TextSpan.FromBounds(start, offset);
        var items = new List<CompletionItem>();
        // A fixed sample moment renders each token, so the detail shows what the token produces.
        var sample = new DateTime(2026, 3, 7, 14, 5, 9, 123);
        foreach (var token in DateFormatTokens)
        {
            // An unknown letter leaves `meaning` at its default, so the text after the colon in
            // the documentation is empty.
            DateFormatType.DateLetters.TryGetValue(token[0], out var meaning);
            // A single-letter token gets a `%` prefix so .NET reads it as a custom specifier and
            // not a standard format string.
            var shown = sample.ToString(token.Length == 1 ? "%" + token : token, System.Globalization.CultureInfo.InvariantCulture);
            items.Add(new CompletionItem
            {
                Label = token,
                Kind = CompletionKind.Value,
                Detail = shown,
                Documentation = $"`{token}` in a date format: {meaning.Item2}. Saturday 7 March 2026, 14:05:09 shows `{shown}`.",
                ReplaceSpan = replace,
                SortText = "001" + Array.IndexOf(DateFormatTokens, token).ToString("D2")
            });
        }
        // With nothing typed yet, whole common formats are offered beside the tokens.
        if (typed.Length == 0)
            foreach (var (format, meaning) in CommonDateFormats)
                items.Add(new CompletionItem
                {
                    Label = format,
                    Kind = CompletionKind.Snippet,
                    Detail = meaning,
                    Documentation = $"The date format `{format}`: Saturday 7 March 2026, 14:05:09 is `{meaning}`.",
                    ReplaceSpan = replace,
                    SortText = "000" + format
                });
        return items;
    }
    /// <summary>
    /// Handles a shorthand `.name` whose owner comes from the surrounding slot (`.Fri` for
    /// `Weekday.Fri`), not from an expression before the dot.
    /// </summary>
    private List<CompletionItem>? LeadingDotCompletions(DocumentAnalysis analysis, int offset)
    {
        var text = analysis.Source.Text;
        if (offset > text.Length || analysis.Markup.Syntax != SourceSyntax.Code) return null;
        // Scans back over the identifier being typed to find the dot.
        var identStart = offset; while (identStart > 0 && Lexer.IsIdentChar(text[identStart - 1])) identStart--;
        if (identStart == 0 || text[identStart - 1] != '.') return null;
        var dot = identStart - 1;
        if (identStart == offset)
        {
            // A bare `.` or `..` in a file-path slot is a path, not a member.
            var start = RawValueStart(text, offset);
            if (text[start..offset] is "." or ".." && ExpectedSlotAt(analysis, start) is { } expectedValue && SplitType(expectedValue.Type).Name == "file_path")
                return null;
        }
        // Skips spaces and tabs before the dot to find the character that decides between member
        // access and shorthand.
        var before = dot; while (before > 0 && text[before - 1] is ' ' or '\t') before--;
        var prior = before > 0 ? text[before - 1] : '\n';
        // An identifier directly before the dot, or a quote, closing bracket, `.`, `?`, `@`, `$`
        // or backtick, means member access, so null is returned. After a gap, an identifier counts
        // only when `AfterKeyword` does not hold for it.
        var expression = Lexer.IsIdentChar(prior) && (before == dot || !AfterKeyword(text, before))
            || prior is '"' or '\'' or ')' or ']' or '}' or '.' or '?' or '@' or '$' or '`';
        if (expression) return null;
        var end = offset; while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        var replace = TextSpan.FromBounds(identStart, end);
        // The last argument tells `SlotOfDot` whether no identifier has been typed yet.
        var slot = SlotOfDot(analysis, dot, identStart == end);
        if (slot is null) return null;
        // A slot with a fixed word list offers those words: `.Fri` for `Weekday.Fri`.
        if (slot.Words is { } words)
            return words.Select((word, ordinal) => new CompletionItem
            {
                Label = word,
                Kind = CompletionKind.Value,
                Detail = slot.Enum is null ? null : slot.Enum.Name + "." + word,
                ReplaceSpan = replace,
                SortText = ordinal.ToString("D3")
            }).ToList();
        // A slot without a word list or an owner gives an empty list.
        if (slot.Owner is null) return [];
        var items = new List<CompletionItem>();
        var next = end; while (next < text.Length && text[next] is ' ' or '\t') next++;
        var isCall = next < text.Length && text[next] == '(';
        var rank = 0;
        // The slot's owner comes first, then its other owners, unless the slot takes an item.
        // `rank` prefixes the sort text so each earlier owner's entries sort before later ones.
        foreach (var owner in new[] { slot.Owner }.Concat(slot.Item ? [] : slot.Others ?? []))
        {
            // Fields first; a name already listed is not repeated.
            foreach (var field in owner.Fields.Values)
                if (items.All(item => item.Label != field.Name) && Analyzer.OffersField(field, analysis.ScopeAt(dot)?.Lookup("this", dot, false)?.Shape))
                    // The field's declared type is the detail; its description is the documentation.
                    items.Add(new CompletionItem
                    {
                        Label = field.Name,
                        Kind = CompletionKind.Field,
                        Detail = field.DeclaredType ?? field.Shape?.Display(),
                        Documentation = Analyzer.IsNeighbour(field) ? field.Description : null,
                        ReplaceSpan = replace,
                        SortText = $"{rank}0{field.Name}"
                    });
            // Then the owner's own and extension methods, unless the slot takes an item.
            if (!slot.Item)
                foreach (var method in owner.Methods.Values.Concat(analysis.ExtensionMethodsFor(owner)))
                    if (items.All(i => i.Label != method.Name))
                        items.Add(new CompletionItem
                        {
                            Label = method.Name,
                            Kind = CompletionKind.Method,
                            Detail = "method",
                            InsertText = method.Name + "()",
                            ReplaceSpan = replace,
                            SortText = $"{rank}1{method.Name}"
                        });
            // Methods of the owner's type, unless the owner is an untyped, undeclared shape.
            if (owner.Type is not "any" || owner.Kind is not null || owner.Declared)
                foreach (var method in MethodItems(analysis, owner, replace, isCall))
                    if (method.Kind == CompletionKind.Method && items.All(i => i.Label != method.Label))
                        items.Add(new CompletionItem
                        {
                            Label = method.Label,
                            Kind = method.Kind,
                            Detail = method.Detail,
                            Documentation = method.Documentation,
                            InsertText = method.InsertText,
                            IsSnippet = method.IsSnippet,
                            ReplaceSpan = method.ReplaceSpan,
                            Deprecated = method.Deprecated,
                            SortText = $"{rank}2{method.Label}"
                        });
            rank++;
        }
        return items;
    }
}
