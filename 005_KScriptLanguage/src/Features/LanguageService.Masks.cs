/*
 * Provides hover text and completions for mask types, their symbols maps and mask arguments. Each
 * entry point first finds the mask under the cursor with MaskAt, or with MadeMaskAt when a symbols
 * map is written as a call argument. It then tests the offset against that mask's spans in a fixed
 * order and returns the first result that fits, or null. Argument completion offers in-scope mask
 * types only where the call's open parameter is typed Mask or Mask[], or where the shapes method
 * still lacks a mask argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Language.Analysis;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>
    /// Tests the cursor against the extends reference, a layout cell, an any value, a same keyword,
    /// a blank seam between layers, a symbol key, and then the layout and symbols field names, in
    /// that order; the first match wins, and null means nothing matched.
    /// </summary>
    private static HoverResult? MaskHover(DocumentAnalysis analysis, int offset)
    {
        var mask = MaskAt(analysis, offset);
        if (mask is null) return null;
        // Without a name attribute the hover calls the mask "Mask".
        var shape = mask.Type.GetAttributeValue("name")?.Trim() ?? "Mask";
        var extends = mask.Type.GetAttribute("extends");
        // Both ends are inclusive, so a cursor just past the last character of the reference still
        // gets this hover.
        if (extends?.Value is { } reference
            && reference.SourceSpan.Start <= offset && offset <= reference.SourceSpan.End)
            return new HoverResult(
                $$"""
                ```kscript-code
                type {{shape}} extends Mask
                ```
                {{MaskContract.Description}}

                {{string.Format(LayoutHelp, shape)}}
                """,
                reference.SourceSpan);
        // Cell spans are half-open, so a cursor sitting right after a cell does not count as on
        // it.
        var cell = mask.Cells.FirstOrDefault(cell => cell.Span.Start <= offset && offset < cell.Span.End);
        if (cell is not null)
        {
            // The count includes the hovered cell itself, so it is at least one here.
            var uses = mask.Cells.Count(c => c.Symbol == cell.Symbol);
            // Positions are shown one-based, so cell.Row 0 reads "row 1"; the layer appears only
            // when the mask has more than one.
            var where = mask.Layers > 1 ? $"layer {cell.Layer + 1}, " : "";
            return new HoverResult(
                $"**{shape}** layout, {where}row {cell.Row + 1}, column {cell.Column + 1}\n\n{mask.Describe(cell.Symbol)}\n\n" +
                $"Used {Times(uses)}.",
                cell.Span);
        }

        // An any value matches anywhere in its value span, ends included.
        var anything = mask.Symbols?.Values.FirstOrDefault(s =>
            s.Meaning == MaskDeclaration.Meaning.Anything && s.ValueSpan.Start <= offset && offset <= s.ValueSpan.End);
        if (anything is not null)
            return new HoverResult(
                $"""
                ```kscript-code
                any
                ```
                {MaskContract.AnyHelp}

                In {shape}, '{anything.Character}' is any.
                """,
                anything.ValueSpan);

        // Only the first four characters of the value, the keyword itself, are tested, so in
        // same(/[a-z]/) the regex part gets no hover from here.
        var same = mask.Symbols?.Values.FirstOrDefault(s =>
            s.Meaning == MaskDeclaration.Meaning.Same
            && s.ValueSpan.Start <= offset && offset <= s.ValueSpan.Start + "same".Length);
        if (same is not null)
            return new HoverResult(
                $"""
                ```kscript-code
                {same.Written}
                ```
                {MaskContract.SameHelp}

                In {shape}, '{same.Character}' is same.
                """,
                new TextSpan(same.ValueSpan.Start, "same".Length));

        // The layer number from BlankLayerLine is already one-based.
        if (BlankLayerLine(mask, analysis.Source.Text, offset) is { } blank)
            return new HoverResult(
                $"**{shape}** layout\n\nLayer {blank.Layer} starts here. A blank line in the layout starts the next layer.",
                blank.Item2);

        // The key span is inclusive at both ends, like the value spans above.
        var symbol = mask.Symbols?.Values.FirstOrDefault(s => s.KeySpan.Start <= offset && offset <= s.KeySpan.End);
        if (symbol is not null)
        {
            var uses = mask.Cells.Count(c => c.Symbol == symbol.Character);
            // The "has no" wording is used only when the layout has cells; an empty layout gives
            // "uses it 0 times" instead.
            var use = uses == 0 && mask.Cells.Count > 0
                ? "The layout has no '" + symbol.Character + "'."
                : "The layout uses it " + Times(uses) + ".";
            return new HoverResult(
                $"""
                **{shape}** symbol '{symbol.Character}'

                {mask.Describe(symbol.Character)}

                {use}
                """,
                symbol.KeySpan);
        }

        // Pairs each field element with its help text; a missing element or a name without a value
        // is skipped.
        foreach (var (attribute, reading) in new (MarkupElement? Target, string Helps)[]
        {
            (mask.LayoutField, string.Format(LayoutHelp, shape)),
            (mask.SymbolsField, SymbolsHelp),
        })
        {
            var name = attribute?.GetAttribute("name");
            if (name?.Value is null) continue;
            var span = name.Value.SourceSpan;
            if (offset < span.Start || offset > span.End) continue;
            // The label is chosen by reference identity, so any element other than LayoutField is
            // labelled as the symbols map.
            var type = ReferenceEquals(attribute, mask.LayoutField) ? "layout: string" : "symbols: map";
            return new HoverResult($$"""
```kscript-code
{{shape}}.{{type}}
```
{{reading}}
""", span);
        }

        return null;
    }

    /// <summary>
    /// The layer the cursor is on a line of, for a mask with more than one.
    ///
    /// <para>Only the seam itself: the blank line between the picture's layers.</para>
    /// </summary>
    private static (int Layer, TextSpan)? BlankLayerLine(MaskDeclaration mask, string text, int offset)
    {
        // Fewer than two layers means there is no seam to find.
        if (mask.LayerList.Count < 2) return null;
        // Start of the cursor's line: one past the previous newline, or zero.
        var start = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        var end = text.IndexOf('\n', offset);
        // A last line with no newline after it, or a line holding any non-space text, is not a
        // seam.
        if (end < 0 || text[start..end].Trim().Length > 0) return null;
        // Picks the first layer after the first whose opening line starts beyond this blank line.
        var layer = mask.LayerList.Skip(1).FirstOrDefault(l => l.FirstLine.Start > end);
        // The seam must also lie after the start of the layer before it. For layers 0 and 1 with
        // one blank line between them, layer index 1 is found and "Layer 2" is returned.
        return layer is null || mask.LayerList[layer.Index - 1].FirstLine.Start >= start
            ? null
            : (layer.Index + 1, TextSpan.FromBounds(start, end));
    }

    /// <summary>
    /// Zero and counts above two fall to the default, so 0 reads "0 times".
    /// </summary>
    private static string Times(int count) => count switch
    {
        2 => "twice",
        1 => "once",
        _ => count + " times",
    };

    /// <summary>
    /// Offers layout characters that are not yet keys in the symbols braces, as key snippets.
    /// </summary>
    private static List<CompletionItem>? MaskSymbolCompletions(DocumentAnalysis analysis, int offset)
    {
        var mask = MaskAt(analysis, offset);
        var ghost = false;
        var braces = mask?.SymbolsBraces;
        // With no braces on the mask itself, a symbols map written as a call argument is tried;
        // ghost records that its keys must be read from the raw text.
        if (braces is null)
        {
            if (MadeMaskAt(analysis, offset) is not { Mask: { } made } found) return null;
            ghost = true;
            braces = found.Braces;
            mask = made;
        }
        var text = analysis.Source.Text;
        // Braces count as closed only when longer than one character and ending in '}'; the cursor
        // must then be strictly inside them, while open braces also accept their end.
        var closed = text[braces.Value.End - 1] == '}' && braces.Value.Length > 1;
        if (offset <= braces.Value.Start || (closed ? offset >= braces.Value.End : offset > braces.Value.End)) return null;

        // Start of the key being written, past its opening quote.
        var start = offset;
        // Steps back over an opening quote so the inserted key replaces it.
        if (start > braces.Value.Start + 1 && text[start - 1] is '"' or '\'') start--;
        var before = start;
        while (before > braces.Value.Start && text[before - 1] is ' ' or '\t' or '\n' or '\r') before--;
        // Keys are offered only where the previous non-space character is ',' or '{'. Parsed keys,
        // except those whose meaning is Self, count as written. In ghost mode, regex matches on
        // the braces text count, limited to those before the cursor unless the character before it
        // is '['.
        var written = (text[before - 1] is ',' or '{')
            ? mask.Symbols is not null && !ghost
                ? new HashSet<string>(mask.Symbols.Values.Where(s => s.Meaning != MaskDeclaration.Meaning.Self).Select(s => s.Character), StringComparer.Ordinal)
                : new HashSet<string>(WrittenKeys.Matches(text.Substring(braces.Value.Start, braces.Value.Length)).Where(m => text[offset - 1] == '[' || m.Index < offset - braces.Value.Start).Select(m => m.Groups[1].Value), StringComparer.Ordinal)
            : null;
        // Each remaining character becomes a "c: '…'" snippet, sorted by "0" plus the character,
        // that replaces from the key start to the cursor.
        return written is null ? null : mask.Characters
            .Where(c => !written.Contains(c))
            .Select(c => new CompletionItem { Label = c + ": ", Kind = CompletionKind.Snippet, Detail = "symbol: meaning", Documentation = SymbolsHelp, InsertText = c + ": \'$1\'", IsSnippet = true, ReplaceSpan = TextSpan.FromBounds(start, offset), FilterText = c.ToString(), SortText = "0" + c, SuggestAgain = true, ShowsSignature = true })
            .ToList();
    }

    /// <summary>
    /// Inside symbols braces this offers the value forms a symbol can take; elsewhere it offers a
    /// starter for the layout or symbols field on the cursor's line.
    /// </summary>
    private static List<CompletionItem>? MaskValueCompletions(DocumentAnalysis analysis, int offset)
    {
        var mask = MaskAt(analysis, offset);
        if (mask is null) return null;
        var text = analysis.Source.Text;
        if (mask.SymbolsBraces is { } braces && offset > braces.Start && offset <= braces.End)
        {
            // Searches back from just before the cursor, but not past the opening brace, for the
            // '{' or ',' that starts the current entry.
            var bracesOpen = text.LastIndexOfAny(['{', ','], Math.Max(braces.Start, offset - 1));
            if (bracesOpen < braces.Start || MaskSymbolValue.Match(text, bracesOpen + 1, offset - bracesOpen - 1) is not { Success: true } member) return null;

            // Group 1 of the entry match is the partial word that the chosen item replaces.
            var word = TextSpan.FromBounds(offset - member.Groups[1].Length, offset);
            return [
                Item("any", "any", "not part of the shape", MaskContract.AnyHelp, "0"),
                Item("same", "same", "cells that all hold one value", MaskContract.SameHelp, "1"),
                Item("same(/…/)", "same(/${1:[a-z]}/)", "one value, narrowed", MaskContract.SameHelp, "2"),
                Item("'…'", "'${1}'", "a cell holding this value", "Matches a cell holding this value: `'t': 'taken'`.", "3"),
                Item("/…/", "/${1}/", "a cell whose text fits", "Matches a cell whose text fits the regex: `'#': /[#@]/`.", "4"),
                Item("fn(cell) =>", "fn(cell) => ${1:\\$cell == '#'}", "a cell this gives true for", "Matches a cell when the function gives true: `'#': fn(cell) => $cell == '#'`.", "5"),
            ];

            // any and same are keywords filtered by their own label; the narrowed same is filtered
            // by "same" and every other item by its first character.
            CompletionItem Item(string label, string insert, string detail, string doc, string sort) => new()
            {
                Label = label,
                Kind = label is "any" or "same" ? CompletionKind.Keyword : CompletionKind.Snippet,
                Detail = detail,
                Documentation = doc,
                InsertText = insert,
                IsSnippet = true,
                ReplaceSpan = word,
                SortText = sort,
                FilterText = label is "any" or "same" ? null : label.StartsWith("same", StringComparison.Ordinal) ? "same" : label[..1],
            };
        }

        // Outside the braces, only the text from the start of the line up to the cursor is
        // matched.
        var start = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        if (MaskMemberValue.Match(text[start..offset]) is not { Success: true } line) return null;
        TextSpan word2 = TextSpan.FromBounds(offset - line.Groups[2].Length, offset);
        var shape = mask.Type.GetAttributeValue("name")?.Trim() ?? "Mask";
        // Group 1 holds the member name; "layout" gets the fenced picture and regex starters, any
        // other name gets the braces snippet.
        return line.Groups[1].Value == "layout"
            ? [
                new CompletionItem { Label = "```text", Kind = CompletionKind.Snippet, Detail = "the picture, one character a cell", Documentation = string.Format(LayoutHelp, shape), InsertText = "```text\n\t${1:#.#}\n```", IsSnippet = true, ReplaceSpan = word2, FilterText = "```", SortText = "0" },
                new CompletionItem { Label = "/…/", Kind = CompletionKind.Snippet, Detail = "a regex that reads cells along a row", Documentation = RegexLayoutHelp, InsertText = "/${1:#+}/", IsSnippet = true, ReplaceSpan = word2, FilterText = "/", SortText = "1" },
            ]
            : [new CompletionItem { Label = "{ }", Kind = CompletionKind.Snippet, Detail = "what a layout character matches, when it is not itself", Documentation = SymbolsHelp, InsertText = "{ $0 }", IsSnippet = true, ReplaceSpan = word2, FilterText = "{", SuggestAgain = true }];
    }

    /// <summary>
    /// The mask under the cursor when its symbols braces are written as the
    /// <c>symbols</c> argument of a call to the mask's type.
    /// </summary>
    private static (MaskDeclaration Mask, TextSpan Braces)? MadeMaskAt(DocumentAnalysis analysis, int offset)
    {
        // Works in region coordinates and translates the callee position and the braces span back
        // to document offsets.
        var region = analysis.RegionAt(offset);
        if (region is null) return null;
        var source = region.Source;
        var index = source.FromSource(offset);
        var (call, args) = InnermostCall(region, index);
        // Only calls whose callee is a plain identifier can name a mask type.
        if (call is not CallNode { Callee: IdentifierNode callee } || args is null) return null;
        // The symbols argument must start with '{' and contain the cursor, with the start
        // exclusive and the end inclusive.
        var symbols = args.Arguments.FirstOrDefault(a =>
            a.Name == "symbols" && a.Value is not null
            && a.Value.Span.Start < index && index <= a.Value.Span.End
            && source.Value[a.Value.Span.Start] == '{');
        if (symbols is null) return null;
        var position = source.ToSource(callee.Span.Start);
        // Resolves the callee name in the scope at the callee itself, so a mask type declared
        // later is not found.
        var type = analysis.RootScope.Innermost(position).Lookup(callee.Name, position, false);
        var mask = MaskDeclaration.Read(analysis.TypeElement(type));
        return mask is null ? null : (mask, source.ToSource(symbols.Value.Span));
    }

    private List<CompletionItem>? MaskArgumentCompletions(DocumentAnalysis analysis, int offset)
    {
        var region = analysis.RegionAt(offset);
        if (region is null) return null;
        var index = region.Source.FromSource(offset);
        if (index < 0) return null;
        var text = region.Source.Value;
        // Clamping keeps an index past the region text from overrunning the text.
        index = Math.Clamp(index, 0, text.Length);
        var wordStart = WordStart(text, index);
        // A word just after a quote, '$', '.', '>' or '@' is not an argument name.
        if (wordStart > 0 && text[wordStart - 1] is '"' or '$' or '\'' or '.' or '>' or '@') return null;
        // Only where an argument or a list item begins.
        var i = wordStart;
        while (i > 0 && char.IsWhiteSpace(text[i - 1])) i--;
        // Only where an argument or a list item begins.
        if (i == 0 || text[i - 1] is not ('(' or ',' or '[')) return null;
        if (AfterWord(text, wordStart, "not")) return null;
        var (call, args) = InnermostCall(region, wordStart);
        if (call is null) return null;
        // A list argument is open when it contains the word start or is still missing its closing
        // ']'.
        var open = args.Arguments.FirstOrDefault(a => a.Value is ListNode l && l.Span.Start < wordStart && (wordStart < l.Span.End || text[l.Span.End - 1] != ']'));
        // A '[' that belongs to no list argument is not a place to offer masks.
        if (open is null && text[i - 1] == '[') return null;
        var member = open?.Value as ListNode;
        // Identifiers already in the list, other than the one being typed, are left out of the
        // results.
        var listed = new HashSet<string>(member is null ? [] : member.Items.OfType<IdentifierNode>().Where(id => id.Span.Start > wordStart || wordStart > id.Span.End).Select(id => id.Name), StringComparer.Ordinal);
        // Inside a list, the list's own start identifies the argument being filled.
        var at = open is null ? wordStart : open.Span.Start;
        var shapes = call is MethodCallNode { Name: "shapes" };
        bool takesMask;
        if (shapes)
        {
            // The arguments other than the one at the cursor decide whether a mask is still
            // missing.
            var others = args.Arguments.Where(a => a.Span.Start > at || at > a.Span.End).ToList();
            takesMask = open is not null
                ? Analyzer.MaskArgument(args.Arguments) == open
                : Analyzer.MaskArgument(others) is null && others.All(a => a.Name != "mask");
        }
        else
        {
            // Every candidate signature must give the open parameter a type of exactly Mask or
            // Mask[]; a single signature without details or types turns the offer off.
            var signatures = SignaturesFor(analysis, region, call, out var piped, true);
            takesMask = signatures.Count > 0 && signatures.All(sig =>
                sig.Details != null && sig.ParameterTypes != null
                && OpenParameter(sig, args, at, piped) is var parameter && parameter < sig.ParameterTypes.Count
                && sig.ParameterTypes[parameter]?.Trim() is { } type && (type == "Mask" || type == "Mask[]"));
        }
        if (!takesMask) return null;
        // The replace span runs from the word start to the cursor, in document coordinates.
        var replace = region.Source.ToSource(TextSpan.FromBounds(wordStart, index));
        var results = MasksVisible(analysis, offset)
            .Where(m => !listed.Contains(m.Name))
            .Select(m => new CompletionItem
            {
                Label = m.Name,
                Kind = CompletionKind.Value,
                Detail = "mask",
                Documentation = m.Document,
                ReplaceSpan = replace,
                SortText = "0" + m.Name,
            })
            .ToList();
        // Only shapes outside a list also gets parameter-name items.
        if (!shapes || open is not null) return results;
        var names = ParameterNameCompletions(analysis, region, wordStart, replace, out _, out _);
        // Names are re-sorted so mask names ("0") come first, then built-in shapes in
        // BuiltInShapes order ("1" plus index), then the rest ("2"); the mask parameter itself is
        // dropped.
        results.AddRange(names
            .Where(n => n.Label != "mask:" && n.Label != "mask")
            .Select(n => new CompletionItem
            {
                Label = n.Label,
                Kind = n.Kind,
                Detail = n.Detail,
                Documentation = n.Documentation,
                InsertText = n.InsertText,
                IsSnippet = n.IsSnippet,
                ReplaceSpan = n.ReplaceSpan,
                FilterText = n.FilterText,
                Deprecated = n.Deprecated,
                SortText = Array.IndexOf(BuiltInShapes, n.Label) is var shape && shape >= 0 ? "1" + shape : "2" + (n.SortText ?? n.Label),
                SuggestAgain = n.SuggestAgain,
                ShowsSignature = n.ShowsSignature,
                AdditionalEdits = n.AdditionalEdits,
                Preselect = n.Preselect,
            }));
        return results;
    }

    /// <summary>
    /// Keeps the first symbol seen for each name, in VisibleAt order, that resolves to a mask type,
    /// and returns them sorted by ordinal name.
    /// </summary>
    private static List<(string Name, string? Document)> MasksVisible(DocumentAnalysis analysis, int offset)
    {
        var results = new List<(string Name, string? Document)>();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var symbol in analysis.ScopeAt(offset).VisibleAt(offset, false))
            if (names.Add(symbol.Name) && MaskContract.IsMaskType(analysis.TypeElement(symbol)))
                results.Add((symbol.Name, symbol.Description));
        return results.OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
    }
}
