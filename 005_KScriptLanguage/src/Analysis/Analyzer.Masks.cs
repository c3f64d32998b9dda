/*
 * Holds the analyzer checks for mask types and for a few expression patterns, each reporting a
 * warning or information diagnostic, mostly with quick fixes built from text spans.
 * CheckMaskLayout reads a mask type through MaskDeclaration, checks its fields, layout and
 * symbols, then hands the symbol list to CheckSymbols. CheckMasksNamed checks names used where
 * masks are expected, and InputDimensions supplies the input depth it compares masks against.
 * Spans of expression nodes are relative to their region and are mapped through
 * region.Source.ToSource before reporting, while markup spans are already document offsets.
 * CheckSymbols also adds spans to the shared maskAnySpans field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// Reports the named like argument with a fix that rewrites the whole argument list so the like
    /// value comes first, followed by the text of every other argument in order. For example,
    /// arguments 2, like: xs, 3 become xs, 2, 3. The replaced span runs from the start of the first
    /// argument to the end of the last.
    /// </summary>
    private void ReportLike(MethodCallNode call, ArgumentNode like, ExpressionRegion region)
    {
        var arguments = call.Arguments;
        var inputs = region.Source.Value.Substring(like.Value.Span.Start, like.Value.Span.Length).Trim();
        var dimensions = arguments.Where(a => a != like).Select(a => region.Source.Value.Substring(a.Span.Start, a.Span.Length).Trim());
        var span = TextSpan.FromBounds(region.Source.ToSource(arguments[0].Span.Start), region.Source.ToSource(arguments[^1].Span.End));
        Report(region.Source.ToSource(like.NameSpan), DiagnosticSeverity.Warning, "KS3004", MaskContract.LikeRemoved, new QuickFix("Write ->shapes("+inputs+")", new TextChange(span, string.Join(", ", [inputs, ..dimensions]))));
    }

    /// <summary>
    /// Gives the span to delete when one argument is removed, taking one neighbouring comma with
    /// it. For a, b, c, removing b spans from b up to c, and removing c spans from the end of b to
    /// the end of c. A lone argument yields just its own span.
    /// </summary>
    private static TextSpan ArgumentWithComma(IReadOnlyList<ArgumentNode> args, ArgumentNode arg, ExpressionRegion region)
    {
        var i = args.ToList().IndexOf(arg);
        if (args.Count == 1)
            return region.Source.ToSource(arg.Span);
        if (i + 1 >= args.Count)
            return TextSpan.FromBounds(region.Source.ToSource(args[i - 1].Span.End), region.Source.ToSource(arg.Span.End));
        return TextSpan.FromBounds(region.Source.ToSource(arg.Span.Start), region.Source.ToSource(args[i + 1].Span.Start));
    }

    /// <summary>
    /// Counts how many list levels wrap a known element type: list of int gives 1 and list of list
    /// of int gives 2. A third list level gives 3 whatever it holds. A non-list receiver, a missing
    /// element or an element typed any gives null.
    /// </summary>
    private static int? InputDimensions(TypeShape receiver)
    {
        bool Known(TypeShape? t) => t != null && t.Type != "any" && t.Type != "list";
        if (receiver.Type != "list" || receiver.Element == null) return null;
        if (Known(receiver.Element)) return 1;
        if (receiver.Element.Type != "list" || receiver.Element.Element == null) return null;
        if (Known(receiver.Element.Element)) return 2;
        return receiver.Element.Element.Type == "list" ? 3 : null;
    }

    /// <summary>
    /// An empty list literal is reported on its own, and no names are then checked. Otherwise a
    /// single value counts as a one-item list, and only identifier items are checked.
    /// </summary>
    private void CheckMasksNamed(ExprNode value, ExpressionRegion region, string taker, int? dimensions = null)
    {
        if (value is ListNode { Items: { Count: 0 } })
        {
            Report(region.Source.ToSource(value.Span), DiagnosticSeverity.Warning, "KS5009", MaskContract.NoMasks);
            return;
        }

        IEnumerable<ExprNode> masks = value is ListNode list ? list.Items : [value];
        foreach (var name in masks.OfType<IdentifierNode>())
        {
            var offset = region.Source.ToSource(name.Span.Start);
            // Resolves the name in the innermost scope at its document offset. Names whose
            // declaration has no type element are skipped without a report.
            var declared = result.RootScope.Innermost(offset).Lookup(name.Name, offset, false);
            var type = result.TypeElement(declared);
            if (type == null) continue;
            if (!MaskContract.IsMaskType(type))
            {
                // The extends Mask fix is offered only when the declaration has no SourcePath, the
                // type has a name value and has no extends attribute yet. The text is inserted
                // right after the name value.
                var attribute = declared is { SourcePath: null } ? type.GetAttribute("name") : null;
                if (attribute is { Value: not null } && type.GetAttribute("extends") == null)
                {
                    var fix = new QuickFix(
                        $"Make {name.Name} extend Mask",
                        new TextChange(new TextSpan(attribute.Value.SourceSpan.End, 0), " extends Mask")
                    );
                    Report(region.Source.ToSource(name.Span), DiagnosticSeverity.Warning, "KS5005", MaskContract.NotAMask($"the type {name.Name}", taker), fix);
                    continue;
                }

                Report(region.Source.ToSource(name.Span), DiagnosticSeverity.Warning, "KS5005", MaskContract.NotAMask($"the type {name.Name}", taker));
                continue;
            }

            // The depth check runs only when the caller passes a dimension count, and only for
            // masks with at least one cell.
            if (dimensions is not { } count) continue;
            var mask = MaskDeclaration.Read(type);
            if (mask is not { Cells.Count: > 0 }) continue;
            // A mask with more than one layer needs three input dimensions. A flat input (count 1)
            // can't take a mask with more than one row. For example, a two-layer mask against a
            // 2-dimension input is reported. A single-layer mask with one row against count 1 is
            // not.
            var tooFlat = mask.Layers > 1 && count < 3;
            if (!tooFlat && (count != 1 || mask.LayerList.Max(l => l.Rows) <= 1)) continue;
            Report(region.Source.ToSource(name.Span), DiagnosticSeverity.Warning, "KS5009",
                MaskContract.TooManyDimensions(name.Name, mask.Layers, count, mask.LayerList.Max(l => l.Rows))
            );
        }
    }

    /// <summary>
    /// Skips types MaskDeclaration can't read. Falls back to "Mask" as the display name when the
    /// type has no name attribute.
    /// </summary>
    private void CheckMaskLayout(MarkupElement type)
    {
        var declaration = MaskDeclaration.Read(type);
        if (declaration == null) return;

        var source = result.Source.Text;
        var name = type.GetAttributeValue("name")?.Trim() ?? "Mask";

        foreach (var member in type.ChildElements.Where(f => f.Name == "field"))
        {
            var name2 = member.GetAttribute("name");
            if (name2 is not { Value: not null }) continue;
            // A trailing '?' is dropped so an optional layout or symbols field still counts as
            // allowed.
            var written = name2.ValueText.Trim().TrimEnd('?');
            var span = TrimmedSpan(name2.Value!);
            if (written is not "layout" and not "symbols")
            {
                Report(span, DiagnosticSeverity.Warning, "KS3007", MaskContract.OnlyMembers);
                continue;
            }

            var value = member.GetAttribute("default");
            if (value is not { Value: not null }) continue;
            // An '=' between the name and the default value, with no ':' in that gap, is reported.
            // The fix replaces the whole gap with ": ".
            var separator = Separator(source, span.End, value.Value.SourceSpan.Start);
            if (separator is not { } colon) continue;
            Report(new TextSpan(colon, 1), DiagnosticSeverity.Warning, "KS3004", MaskContract.WithColon(written), new QuickFix(
                $"Write {written}:",
                new TextChange(TextSpan.FromBounds(span.End, value.Value.SourceSpan.Start), ": ")
            ));
        }

        // A layout field with neither a default nor a type attribute counts as an empty layout,
        // reported on its name.
        if (declaration.LayoutField is { } layoutField && layoutField.GetAttribute("default") is not { Value: not null } && layoutField.GetAttribute("type") == null && layoutField.GetAttribute("name") is { Value: not null } whole)
            Report(TrimmedSpan(whole.Value), DiagnosticSeverity.Warning, "KS3006", MaskContract.EmptyLayout);

        // A regex layout ends the check here: only a symbols field is reported, with a fix that
        // deletes its whole line, and the layout and symbols checks below are skipped.
        if (declaration.LayoutRegex != null)
        {
            if (declaration.SymbolsField?.GetAttribute("name") is { Value: not null } symbols)
                Report(TrimmedSpan(symbols.Value), DiagnosticSeverity.Warning, "KS3006", MaskContract.RegexLayoutNoSymbols, new QuickFix("Remove symbols", new TextChange(WholeLine(source, declaration.SymbolsField.Span), string.Empty)));
            return;
        }

        if (declaration.LayoutField?.GetAttribute("default") is { Value: { } layout } layoutAttribute)
        {
            // The layout counts as usable when it parses as a plain string literal with no
            // template, or begins with a triple backtick.
            var resolvedRegex = ExpressionParser.ParseExpression(layoutAttribute.ValueText) is { Success: true, Root: LiteralNode { Kind: LiteralKind.String, Template: null } }
                                || layoutAttribute.ValueText.TrimStart().StartsWith("```", StringComparison.Ordinal);
            if (!resolvedRegex)
                Report(declaration.LayoutSpan, DiagnosticSeverity.Warning, "KS5005", MaskContract.LayoutIsText);
            else if (declaration.Cells.Count == 0)
                Report(declaration.LayoutSpan, DiagnosticSeverity.Warning, "KS3006", MaskContract.EmptyLayout);
            else
            {
                foreach (var cell in declaration.Cells.Where(c => c.Symbol == "\t"))
                    Report(cell.Span, DiagnosticSeverity.Warning, "KS3006", MaskContract.TabInLayout);
                // The first layer sets the expected row count. Later layers are reported by their
                // one-based index.
                var first = declaration.LayerList[0];
                foreach (var layer in declaration.LayerList.Skip(1).Where(l => l.Rows != first.Rows))
                    Report(layer.FirstLine, DiagnosticSeverity.Warning, "KS3006", MaskContract.LayerRows(layer.Index + 1, layer.Rows, first.Rows));

                // Reported when every character of the layout means any, so the mask matches
                // anything.
                if (declaration.Characters.All(declaration.IsAny))
                    Report(declaration.LayoutSpan, DiagnosticSeverity.Warning, "KS3006", MaskContract.AllAny(name));
            }
        }

        if (declaration.SymbolsField?.GetAttribute("default") is { Value: not null } symbolsAttribute)
        {
            // A symbols value that gave no list is reported as not a map only if no braces were
            // found. Either way CheckSymbols is skipped.
            if (declaration.SymbolList == null)
            {
                if (!declaration.SymbolsBraces.HasValue)
                    Report(TrimmedSpan(symbolsAttribute.Value!), DiagnosticSeverity.Warning, "KS5005", MaskContract.SymbolsNotAMap("this"));
                return;
            }

            CheckSymbols(declaration, declaration.SymbolList, source, new QuickFix(
                "Remove symbols",
                new TextChange(WholeLine(source, declaration.SymbolsField.Span), string.Empty)
            ));
        }
    }

    /// <summary>
    /// Checks each entry of the symbol list. removeAll is offered instead of a one-entry fix when
    /// every entry would be reported as already itself. made only affects that last check.
    /// </summary>
    private void CheckSymbols(MaskDeclaration mask, IReadOnlyList<MaskDeclaration.Symbol> list, string source, QuickFix removeAll, bool made = false)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var symbol in list)
        {
            // Any-meaning values, and the leading "same" of same-meaning values, are collected
            // into maskAnySpans for every entry, before the key checks below.
            if (symbol.Meaning == MaskDeclaration.Meaning.Anything) maskAnySpans.Add(symbol.ValueSpan);
            if (symbol.Meaning == MaskDeclaration.Meaning.Same) maskAnySpans.Add(new TextSpan(symbol.ValueSpan.Start, "same".Length));
            if (symbol.Meaning == MaskDeclaration.Meaning.Value && symbol.Written is "'same'" or "\"same\"") Report(symbol.ValueSpan, DiagnosticSeverity.Information, "KS3006", MaskContract.SameQuoted, new QuickFix("Write same", new TextChange(symbol.ValueSpan, "same")));

            var entry = SymbolEntryWithComma(symbol, source);
            var removeOne = new QuickFix($"Remove '{symbol.Character}'", new TextChange(entry, string.Empty));
            // A key must be exactly one text element, so a base letter with combining marks passes
            // while "ab" or an empty key is reported. A duplicate key is reported once per repeat,
            // and repeats skip the checks that follow.
            if (StringInfo.ParseCombiningCharacters(symbol.Character).Length != 1)
                Report(symbol.KeySpan, DiagnosticSeverity.Warning, "KS3006", MaskContract.OneCharacter(symbol.Character));
            else if (!seen.Add(symbol.Character))
                Report(symbol.KeySpan, DiagnosticSeverity.Warning, "KS4004", MaskContract.ListedTwice(symbol.Character), removeOne);
            else
            {
                if (symbol.Meaning == MaskDeclaration.Meaning.Null)
                    Report(symbol.ValueSpan, DiagnosticSeverity.Warning, "KS3004", MaskContract.NullIsAny, new QuickFix("Write any", new TextChange(symbol.ValueSpan, "any")));

                // An unused key is reported only when the layout has cells, since an empty layout
                // gives nothing to compare against.
                if (mask.Cells.Count > 0 && !mask.Characters.Contains(symbol.Character))
                    Report(symbol.KeySpan, DiagnosticSeverity.Information, "KS6026", MaskContract.NotInLayout(symbol.Character), removeOne);
                else if (symbol is { Meaning: MaskDeclaration.Meaning.Value } && IsItself(symbol))
                {
                    // When made is set, the already-itself note appears only for characters whose
                    // mask meaning is Anything.
                    if (!made || mask.MeaningOf(symbol.Character) == MaskDeclaration.Meaning.Anything)
                    {
                        var fix = list.Count(s => s is not { Meaning: MaskDeclaration.Meaning.Value } || !IsItself(s)) == 0
                            ? removeAll
                            : removeOne;
                        Report(TextSpan.FromBounds(symbol.KeySpan.Start, symbol.ValueSpan.End), DiagnosticSeverity.Information, "KS6025", MaskContract.AlreadyItself(symbol.Character), fix);
                    }
                }
            }
        }
    }

    private static bool IsItself(MaskDeclaration.Symbol symbol)
    {
        // True only when the written value is a plain string literal whose value equals the key,
        // as in 'x': 'x'.
        return ExpressionParser.ParseExpression(symbol.Written) is { Success: true, Root: LiteralNode { Kind: LiteralKind.String, Template: null } literal } && literal.Value != null && literal.Value == symbol.Character;
    }

    private static int? Separator(string source, int nameEnd, int valueStart)
    {
        // Returns the absolute offset of the first '=' between the name end and the value start.
        // It returns null for an empty or out-of-range gap, or one already containing ':'. For a
        // gap " = " starting at 10, the result is 11.
        if (nameEnd < 0 || valueStart > source.Length || valueStart <= nameEnd) return null;
        var gap = source[nameEnd..valueStart];
        var index = gap.IndexOf('=');
        if (index < 0 || gap.Contains(':')) return null;
        return nameEnd + index;
    }

    /// <summary>
    /// Prefers to take the comma after the entry along with the spaces and line breaks that follow
    /// it, so the next entry moves into place. For the last entry it takes the preceding comma
    /// instead. For 'a': 1, 'b': 2, removing 'a' spans up to 'b', and removing 'b' spans from the
    /// comma after 1.
    /// </summary>
    private static TextSpan SymbolEntryWithComma(MaskDeclaration.Symbol symbol, string source)
    {
        var start = symbol.KeySpan.Start;
        var end = symbol.ValueSpan.End;
        var onward = end;
        while (onward < source.Length && source[onward] is '\t' or ' ') onward++;
        if (onward < source.Length && source[onward] == ',')
        {
            onward++;
            while (onward < source.Length && source[onward] is '\t' or '\n' or '\r' or ' ') onward++;
            return TextSpan.FromBounds(start, onward);
        }

        var back = start;
        while (back > 0 && source[back - 1] is '\t' or '\n' or '\r' or ' ') back--;
        if (back > 0 && source[back - 1] == ',')
            return TextSpan.FromBounds(back - 1, end);
        return TextSpan.FromBounds(start, end);
    }

    /// <summary>
    /// Widens the span over spaces and tabs on both sides, a carriage return after it and at most
    /// one line feed, so deleting it removes the line without leaving a blank one.
    /// </summary>
    private static TextSpan WholeLine(string source, TextSpan span)
    {
        var start = span.Start;
        while (start > 0 && source[start - 1] is '\t' or ' ') start--;
        var end = span.End;
        while (end < source.Length && source[end] is '\t' or '\r' or ' ') end++;
        if (end < source.Length && source[end] == '\n') end++;
        return TextSpan.FromBounds(start, end);
    }

    /// <summary>
    /// Looks for a line comment written right after an operand, as in x = a //2, where the writer
    /// probably meant whole-number division.
    /// </summary>
    private void CheckCommentedDivision()
    {
        if (!IsCodeFile) return;
        var text = source.Text;
        foreach (var comment in result.Markup.DescendantNodes().OfType<MarkupComment>())
        {
            var start = comment.Span.Start;
            if (comment.IsBlock || start + 2 > text.Length || string.CompareOrdinal(text, start, "//", 0, 2) != 0) continue;
            // Comments starting with /// are left alone.
            if (start + 2 < text.Length && text[start + 2] == '/') continue;
            var end = text.IndexOf('\n', start);
            var body = text[(start + 2)..(end < 0 ? text.Length : end)].TrimEnd('\r');
            var operand = LoneOperand.Match(body);
            if (!operand.Success) continue;
            // The comment counts as attached when nothing separates // from the code before it, or
            // when no space or tab follows //. Unattached comments are reported only when the
            // operand starts with '$'.
            var attached = start == 0 || !char.IsWhiteSpace(text[start - 1]) || body.Length == 0 || body[0] is not '\t' and not ' ';
            if (!operand.Groups[1].Value.StartsWith('$') && !attached) continue;
            var before = start - 1;
            // At most one space or tab before // is skipped. The character before that must end an
            // operand: a letter, digit, ')', ']' or '_'.
            if (before >= 0 && text[before] is '\t' or ' ') before--;
            if (before < 0) continue;
            var previous = text[before];
            if (!char.IsLetterOrDigit(previous) && previous is not ')' and not ']' and not '_') continue;
            var line = text.LastIndexOf('\n', before) + 1;
            // Reported only when the code before // on its line contains '=' or starts with echo
            // or return, so the comment follows a value.
            if (!text.AsSpan(line, before + 1 - line).Contains('=')
                && !text.AsSpan(line, before + 1 - line).TrimStart().StartsWith("echo ", StringComparison.Ordinal)
                && !text.AsSpan(line, before + 1 - line).TrimStart().StartsWith("return ", StringComparison.Ordinal)) continue;
            var span = new TextSpan(start, 2);
            Report(span, DiagnosticSeverity.Information, "KS6022", $"// starts a comment, so {body.Trim()} is never used. Whole-number division is ~/.",
                new QuickFix("Use ~/ for whole-number division", new TextChange(span, "~/")));
        }
    }

    private void CheckMinusBeforePower(UnaryNode minus, BinaryNode power, ExpressionRegion region)
    {
        var text = region.Source.Value;
        string Written(ExprNode node) => text.Substring(node.Span.Start, node.Span.Length);

        // Scans forward from the unary node to the actual '-' character, since the node's span may
        // start earlier.
        var dash = minus.Span.Start;
        while (dash < power.Span.Start && text[dash] != '-') dash++;
        var after = dash + 1;
        while (after < text.Length && text[after] is '\t' or ' ') after++;
        // Brackets that open right after the minus and close at or past the power's last character
        // already make the grouping explicit, so nothing is reported. An unmatched bracket gives
        // -1 and does not stop the report.
        if (after < text.Length && text[after] == '(' && ClosingBracket(text, after) >= power.Span.End - 1) return;

        var left = Written(power.Left);
        var right = Written(power.Right);
        var whole = region.Source.ToSource(TextSpan.FromBounds(dash, power.Span.End));
        // For -2 ** 3 the two fixes are -(2 ** 3) and (-2) ** 3.
        var worked = $"-({left} ** {right})";
        var negated = $"(-{left}) ** {right}";
        Report(whole, DiagnosticSeverity.Information, "KS6023",
            $"The power is worked out before the minus, so this is {worked}. Add brackets to say which you mean: {worked}, or {negated} to raise the negative number.",
            [new QuickFix($"Write {worked}", new TextChange(whole, worked)),
            new QuickFix($"Write {negated}", new TextChange(whole, negated))]);
    }

    /// <summary>
    /// Returns the index of the ')' matching the '(' at open, counting nesting depth, or -1 if the
    /// text ends first.
    /// </summary>
    private static int ClosingBracket(string text, int open)
    {
        var depth = 0;
        for (var i = open; i < text.Length; i++)
        {
            if (text[i] == '(') depth++;
            else if (text[i] == ')' && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Matches (n + m) % m, and also (n % m + m) % m, comparing operands by their text with all
    /// whitespace removed. Both become n %% m.
    /// </summary>
    private void CheckWrapAround(BinaryNode binary, ExpressionRegion region)
    {
        static string Squeezed(string s) => new string(s.Where(l => !char.IsWhiteSpace(l)).ToArray());
        if (binary.Operator != "%" || binary.Left is not BinaryNode { Operator: "+" } sum) return;
        var text = region.Source.Value;
        string Written(ExprNode node) => text.Substring(node.Span.Start, node.Span.Length);
        var modulus = Written(binary.Right);
        if (Squeezed(Written(sum.Right)) != Squeezed(modulus)) return;
        var number = sum.Left is BinaryNode { Operator: "%" } inner && Squeezed(Written(inner.Right)) == Squeezed(modulus) ? inner.Left : sum.Left;

        var start = binary.Span.Start;
        var noted = start - 1;
        while (noted >= 0 && char.IsWhiteSpace(text[noted])) noted--;
        // When the sum's opening bracket sits just before the % expression and InBrackets accepts
        // the sum, the span is widened back to that bracket so the fix replaces it too.
        if (noted >= 0 && text[noted] == '(' && InBrackets(sum, region)) start = noted;
        var span = region.Source.ToSource(TextSpan.FromBounds(start, binary.Span.End));
        var written = Written(number) + " %% " + modulus;
        Report(span, DiagnosticSeverity.Information, "KS6021", $"Write {written}: %% wraps round like a clock, so adding {modulus} first isn't needed.",
            new QuickFix("Use %%", new TextChange(span, written)));
    }
}
