/*
 * Builds context-specific completion lists for KScript: model field names inside a data method's
 * column argument, live attributes and their values in page markup, the missing quoted arms of a
 * `match`, and candidates after an infix operator. The list-returning methods mostly return null
 * when the text around the cursor does not fit their context. Offsets are mapped between the whole
 * document and an expression region's own text with FromSource and ToSource. Replace spans are
 * built from the word around the cursor. FitsLiveElement and HasLiveOwner gate both the attribute
 * names offered and the values offered for them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>
    /// Whether the word ending at the offset is one of KScript's keywords, and not a name
    /// written behind `$`, `.` or `@`.
    /// </summary>
    private static bool AfterKeyword(string text, int end)
    {
        // Walks back over identifier characters to find where the word starts; the whole word must
        // equal a keyword, so `elsewhere` ending at the offset gives false.
        int start = end;
        while (start > 0 && Lexer.IsIdentChar(text[start - 1])) start--;
        if (start > 0 && text[start - 1] is '$' or '.' or '@') return false;
        string word = text[start..end];
        return word is "echo" or "elif" or "else" or "return" or "in" or "or" or "if" or "and"
            or "not" or "log" or "while" or "throw" or "match" or "yield" or "print" or "guard";
    }

    /// <summary>
    /// The dot slot behind the dot at a source offset, or the one right after inserting an
    /// identifier as a placeholder.
    /// </summary>
    private DotSlot? SlotOfDot(DocumentAnalysis analysis, int dot, bool empty)
    {
        // A slot recorded for the dot, or for a '(' just before it, is used directly; only an
        // empty member position falls back to a probe analysis.
        if (Slot(analysis, dot) is DotSlot slot) return slot;
        if (!empty) return null;
        // The placeholder goes in after the dot, so the dot and all text before it keep their
        // offsets and the probe's slot can be looked up at the same offset.
        var probe = Analyzer.Analyze(analysis.Source.Text.Insert(dot + 1, "dot_member_placeholder"), analysis.Path, Files, Catalog, null, false);
        return Slot(probe, dot);
    }

    /// <summary>
    /// Returns null when neither the dot nor any '(' in the run of tabs, spaces and parentheses
    /// right before it has a recorded slot.
    /// </summary>
    private static DotSlot? Slot(DocumentAnalysis analysis, int dot)
    {
        if (analysis.DotSlots.TryGetValue(dot, out var slot)) return slot;
        // The slot may be recorded at an opening parenthesis before the dot, behind blanks.
        string text = analysis.Source.Text;
        // Example: in `f( .x` the walk from the dot passes the space and checks the '(' before it;
        // any other character ends the search.
        for (int at = dot; at > 0 && text[at - 1] is '\t' or ' ' or '('; at--)
            if (text[at - 1] == '(' && analysis.DotSlots.TryGetValue(at - 1, out slot)) return slot;
        return null;
    }

    /// <summary>
    /// Inside a data method's column argument, completes the model's fields not yet listed
    /// in it. Relations are left out and generated fields sort last.
    /// </summary>
    private List<CompletionItem>? FieldArgumentCompletions(DocumentAnalysis analysis, ExpressionRegion region, int index)
    {
        // Only a method call with an argument list qualifies, and not while the cursor sits in
        // quoted text.
        var (call, arguments) = InnermostCall(region, index);
        if (call is not MethodCallNode method || arguments is null || InQuotedText(region, index)) return null;
        string text = region.Source.Value;
        int wordStart = WordStart(text, index);
        // The end runs forward over the rest of the identifier, so the whole word under the cursor
        // is replaced, not just the part before it.
        int end = index;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        int next = end;
        while (next < text.Length && text[next] is '\t' or ' ') next++;
        // A word followed by `:` names an argument.
        if (next < text.Length && text[next] == ':') return null;
        // The current argument is the one whose span reaches from the word start to the cursor;
        // when none does, the position is treated as a new positional argument.
        var current = arguments.Arguments.FirstOrDefault(a => a.Span.Start <= wordStart && index <= a.Span.End);
        // While the cursor is still inside an argument's name, nothing is offered.
        if (current?.Name is not null && index <= current.NameSpan.End) return null;
        // A list value counts when it begins before the cursor and either still contains it or its
        // text does not end with `]`, so an unclosed list still counts when the cursor is past its
        // span.
        var list = current?.Value is ListNode items && items.Span.Start < index
            && (index < items.Span.End || !text.Substring(items.Span.Start, items.Span.Length).TrimEnd().EndsWith(']'))
            ? items : null;
        // A value other than the list or a bare identifier, such as a call or a literal, ends
        // completion.
        if (current?.Value is not null && list is null && current.Value is not IdentifierNode) return null;
        var receiver = InferAt(analysis, region, method.Target);
        if (receiver is null) return null;
        string receiverType = new TypeInference(Catalog, analysis).ReceiverType(method.Name, receiver);
        // Only the first catalog method for this name and receiver type that passes NamesFields is
        // used.
        var callable = Catalog.GetMethods(method.Name, receiverType, null).FirstOrDefault(DataColumns.NamesFields);
        if (callable is null) return null;
        // Unnamed arguments take the positional parameter counted from the unnamed arguments
        // ending before the word, so in `m(a, b, |` the count is 2; named arguments look the name
        // up in the first signature only.
        var parameter = current?.Name is null
            ? DataColumns.Positional(callable, arguments.Arguments.Count(a => a.Name is null && a.Span.End < wordStart))
            : callable.Signatures.FirstOrDefault()?.Parameters.FirstOrDefault(p => p.Name == current!.Name);
        if (DataColumns.Use(parameter) != ColumnUse.Field) return null;
        // A parameter typed `Self.fields[]`, with spaces ignored, is completed only inside a list
        // literal.
        if (list is null && parameter!.Type.Replace(" ", string.Empty) == "Self.fields[]") return null;
        var fields = FieldsKnown(receiver);
        if (fields is null) return null;
        // Identifiers already in the list are excluded, except the one the cursor is on, so a
        // partly typed name does not hide its own completion.
        var listed = list?.Items.OfType<IdentifierNode>()
            .Where(i => i.Span.Start > index || index > i.Span.End).Select(i => i.Name).ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);
        var replace = region.Source.ToSource(TextSpan.FromBounds(wordStart, end));
        // The counter advances as Select runs after OrderBy, so SortText follows the sorted order:
        // the first item gets `000!000`, the second `000!001`.
        int order = 0;
        // Relation fields are dropped; a field for which IsGenerated gives true or null sorts
        // last, and the stable OrderBy keeps dictionary order within each group.
        return fields.Fields.Values.Where(f => !listed.Contains(f.Name) && !DataColumns.IsRelation(f))
            .OrderBy(f => DataColumns.IsGenerated(f) != false ? 1 : 0).Select(f => new CompletionItem
            {
                Label = f.Name, Kind = CompletionKind.Field, Detail = f.Shape?.ToString(), Documentation = f.Description,
                InsertText = f.Name, FilterText = f.Name, ReplaceSpan = replace,
                SortText = "000!" + (order++).ToString("D3", CultureInfo.InvariantCulture),
            }).ToList();
    }

    /// <summary>The shape whose fields are known for a receiver: a data model, or a map (or list of maps) with fields.</summary>
    private static TypeShape? FieldsKnown(TypeShape? receiver)
    {
        if (receiver is null) return null;
        if (DataColumns.FieldsOf(receiver) is { } model) return model;
        // A list is looked through to its element, and the result is used only if it is a map with
        // at least one field; a list of such maps yields that map's shape.
        var shape = receiver.Type == "list" ? receiver.Element : receiver;
        return shape is null || shape.Type != "map" || shape.Fields.Count <= 0 ? null : shape;
    }

    /// <summary>Whether the attribute name being typed at the offset follows white space inside a tag.</summary>
    private static bool PageAttributePosition(string text, int offset)
    {
        // Walks back over identifier characters and hyphens, then over one optional '@'; in `<div
        // @live-` the space before '@' gives true, while the tag name in `<div` gives false
        // because '<' precedes it.
        int start = offset;
        while (start > 0 && (Lexer.IsIdentChar(text[start - 1]) || text[start - 1] == '-')) start--;
        if (start > 0 && text[start - 1] == '@') start--;
        return start > 0 && char.IsWhiteSpace(text[start - 1]);
    }

    /// <summary>
    /// Adds the live attributes that fit the element, as `@name(...)` directives or as
    /// `name="..."` attributes depending on what was typed.
    /// </summary>
    private void AddLiveAttributeCompletions(DocumentAnalysis analysis, MarkupElement element, bool component, int start, int offset, List<CompletionItem> items)
    {
        string tag = element.Name.ToLowerInvariant();
        if (!component && PageElementNames.IsKScript(tag)) return;
        // Components skip the live-owner check; FitsLiveElement then offers them only `live-id`.
        bool live = !component && HasLiveOwner(analysis, element, offset);
        // The typed text is what has been written of the name so far and may start with '@'.
        string typed = analysis.Source.Text[start..offset];
        var current = element.Attributes.FirstOrDefault(a => a.NameSpan.Start == start);
        // An existing attribute at this position is replaced up to the end of its name; otherwise
        // the replace span ends at the cursor.
        int end = current?.NameSpan.End ?? offset;
        // The attribute has a value when its span goes past its name, as with `="..."` or `(...)`;
        // then only the name is replaced, with no snippet.
        bool hasValue = current is not null && current.Span.End > current.NameSpan.End;
        foreach (var attribute in LiveAttributes.All)
        {
            string name = attribute.Name;
            // Attributes the element cannot take, or that it already carries under another
            // attribute node (names compared ignoring case), are skipped; the attribute being
            // edited does not count as a duplicate.
            if (!FitsLiveElement(name, element, tag, component, live)
                || element.Attributes.Any(a => !ReferenceEquals(a, current) && a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                continue;
            // `&&` binds tighter than `||`: the directive form is used when the typed text starts
            // with '@', or when nothing is typed and no attribute stands here.
            bool directive = typed.StartsWith('@') || typed.Length == 0 && current is null;
            string label = directive ? "@" + name : name;
            string insert = name;
            var argument = LiveAttributes.ArgumentFor(name);
            if (directive)
            {
                // Flags and statement arguments get empty parentheses, an optional expression gets
                // `($1)`, and any other kind gets a quoted `('$1')`.
                insert = argument switch
                {
                    LiveDirectiveArgument.Flag => label + "()",
                    LiveDirectiveArgument.OptionalExpression => label + "($1)",
                    LiveDirectiveArgument.Statements => label + "()",
                    _ => label + "('$1')",
                };
                // `live-use-` is a prefix, so the snippet adds a placeholder for the rest of the
                // name.
                if (name == "live-use-") insert = "@live-use-${1:name}()";
                if (name == "live-action") insert = label + "('${1:name}')";
            }
            else if (argument != LiveDirectiveArgument.Flag && name != "live-dirty")
            {
                // In attribute form, flags and `live-dirty` are inserted as bare names; the rest
                // get an empty quoted value.
                insert = name == "live-use-" ? "live-use-${1:name}=\"$2\"" : name + "=\"$1\"";
            }
            // When the element has no `on-action`, `live-action` also inserts one with a handler
            // placeholder; `\\$event` becomes `\$event` in the snippet, which keeps `$event` as
            // literal text.
            if (name == "live-action" && element.GetAttribute("on-action") is null)
                insert += directive ? " @on-action(@${2:handler}(\\$event.data))" : " on-action=\"@${2:handler}(\\$event.data)\"";
            // Labels are filtered by the typed prefix ignoring case, with '@' in both for the
            // directive form. SuggestAgain is set only for `bind` and choice attributes without a
            // value, the kinds LiveAttributeValues completes values for.
            if (label.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                items.Add(new CompletionItem
                {
                    Label = label, Kind = CompletionKind.Attribute, Detail = "KScript live attribute",
                    Documentation = attribute.Description + OptionsLine(attribute), InsertText = hasValue ? label : insert,
                    IsSnippet = !hasValue && insert.Contains('$'), ReplaceSpan = TextSpan.FromBounds(start, end),
                    SortText = "0" + label, SuggestAgain = !hasValue && (name == "bind" || attribute.Kind == AttributeKind.Choice),
                });
        }
    }

    /// <summary>Whether the element sits under a live element, in embedded markup, or in a component file.</summary>
    private bool HasLiveOwner(DocumentAnalysis analysis, MarkupElement element, int offset) =>
        element.Ancestors().Any(a => a.Name.Equals("live", StringComparison.OrdinalIgnoreCase))
        || !ReferenceEquals(analysis.MarkupAt(offset), analysis.Markup)
        || analysis.Path is not null
            && System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(analysis.Path)) == ComponentFiles.Folder(analysis.Path, Files);

    /// <summary>
    /// Components take only `live-id`; `live-navigate` and `live-navigate-once` depend only on the
    /// tag; every other attribute needs a live owner.
    /// </summary>
    private static bool FitsLiveElement(string name, MarkupElement element, string tag, bool component, bool live)
    {
        if (component) return name == "live-id";
        if (name == "live-navigate") return tag == "a";
        if (name == "live-navigate-once") return tag == "script";
        if (!live) return false;
        // `live-id` is never offered outside components, `bind` excludes file inputs,
        // `live-upload` needs a named file input, and `every`, `event-name` and `sort-axis` appear
        // only beside `on-tick`, `on-event` and `on-sort`. Names not listed fit any element.
        return name switch
        {
            "live-id" => false,
            "bind" => tag is "input" or "textarea" or "select"
                && !string.Equals(element.GetAttributeValue("type"), "file", StringComparison.OrdinalIgnoreCase),
            "live-upload" => tag == "input" && element.GetAttributeValue("type")?.ToLowerInvariant() == "file"
                && element.GetAttribute("name") is not null,
            "live-portal" => tag == "template",
            "on-submit" => tag == "form",
            "on-cancel" or "on-close" => tag == "dialog",
            "every" => element.GetAttribute("on-tick") is not null,
            "event-name" => element.GetAttribute("on-event") is not null,
            "sort-axis" => element.GetAttribute("on-sort") is not null,
            "live-disable" => tag is "button" or "option" or "select" or "fieldset" or "optgroup" or "textarea" or "input",
            _ => true,
        };
    }

    /// <summary>
    /// Completes a live attribute's value: its listed options, or for `bind` the writable
    /// variables and the field paths below them.
    /// </summary>
    private List<CompletionItem>? LiveAttributeValues(DocumentAnalysis analysis, Cursor cursor)
    {
        var attribute = cursor.Attribute;
        var info = LiveAttributes.Get(attribute.Name);
        // No values are given for unknown attributes, KScript's own elements or component tags.
        if (info is null || PageElementNames.KScript.Contains(cursor.TagElement.Name)
            || ComponentFile(analysis.Path, cursor.TagElement.Name) is not null)
            return null;
        if (info.Kind != AttributeKind.Choice && info.Name != "bind") return null;
        // An attribute that does not fit its element yields an empty list rather than null;
        // component is passed as false because component tags were already excluded.
        if (!FitsLiveElement(info.Name, cursor.TagElement, cursor.TagElement.Name.ToLowerInvariant(), false,
                HasLiveOwner(analysis, cursor.TagElement, cursor.Offset)))
            return new List<CompletionItem>();
        string text = analysis.Source.Text;
        if (info.Kind == AttributeKind.Choice)
            return info.Options.Select(label =>
            {
                // For an unquoted `@name(` directive, the option is inserted quoted, and `)` is
                // added when the attribute text does not end with one: option `a` turns `@name(`
                // into `@name('a')`. Other values leave InsertText null.
                bool directive = attribute.Quote == 0 && text[attribute.NameSpan.Start] == '@';
                bool closed = text[attribute.Span.End - 1] == ')';
                return new CompletionItem
                {
                    Label = label, Kind = CompletionKind.Value, ReplaceSpan = attribute.Value.SourceSpan,
                    InsertText = directive ? "'" + label + "'" + (closed ? "" : ")") : null,
                };
            }).ToList();
        int valueStart = attribute.Value.SourceSpan.Start;
        // The typed path runs from the value start to the cursor, without its leading `$`:
        // `$user.addr` gives `user.addr`.
        string path = text[valueStart..cursor.Offset].TrimStart('$');
        var writable = ComponentBindings.Writable(analysis, analysis.ScopeAt(cursor.Offset), cursor.TagElement, cursor.Offset);
        int dot = path.LastIndexOf('.');
        IEnumerable<string> names;
        if (dot < 0)
        {
            names = writable.Select(s => s.Name);
        }
        else
        {
            // Each segment before the last dot is followed through field shapes. For
            // `user.address.ci` the segments are `user` and `address`, and the names offered are
            // `user.address.` plus each field of the address shape. An unknown segment leaves no
            // names.
            string[] segments = path[..dot].Split('.');
            var shape = writable.FirstOrDefault(s => s.Name == segments[0])?.Shape;
            foreach (string segment in segments.Skip(1))
                shape = shape is not null && shape.Fields.TryGetValue(segment, out var field) ? field.Shape : null;
            names = shape?.Fields.Keys.Select(key => path[..(dot + 1)] + key) ?? Enumerable.Empty<string>();
        }
        int pathStart = attribute.Value.SourceSpan.Start;
        int pathEnd = pathStart;
        // The replace span covers the whole path under the cursor, including characters after it,
        // so a completion rewrites the path rather than inserting into it.
        while (pathEnd < attribute.Value.SourceSpan.End
            && (char.IsLetterOrDigit(text[pathEnd]) || text[pathEnd] is '$' or '-' or '.' or '_'))
            pathEnd++;
        // `)` is appended only for an unquoted `@` directive whose text does not already end with
        // one.
        bool bindClosed = text[attribute.Span.End - 1] == ')' || attribute.Quote != 0 || text[attribute.NameSpan.Start] != '@';
        // Candidates must start with the typed path, compared case-sensitively, and are inserted
        // with their `$`.
        return names.Where(n => n.StartsWith(path, StringComparison.Ordinal)).Select(n => new CompletionItem
        {
            Label = n, Kind = CompletionKind.Value, ReplaceSpan = TextSpan.FromBounds(pathStart, pathEnd),
            InsertText = "$" + n + (bindClosed ? "" : ")"),
        }).ToList();
    }

    /// <summary>
    /// The `match` arms missing from the subject's value choices, each completed as a
    /// quoted arm `'value' => `.
    /// </summary>
    private List<CompletionItem>? MatchArmCompletions(DocumentAnalysis analysis, int offset)
    {
        var region = analysis.RegionAt(offset);
        if (region is null) return null;
        // A negative mapped position means the offset has no place in the region's text.
        int raw = region.Source.FromSource(offset);
        if (raw < 0) return null;
        string text = region.Source.Value;
        int start = WordStart(text, raw);
        // The quote count is 1 when the word is directly preceded by a single or double quote,
        // which then becomes part of the replaced text.
        int quote = start > 0 && text[start - 1] is '"' or '\'' ? 1 : 0;
        // The completed name opens an arm: the line must hold nothing before it but the
        // quote, and an arm's value is always written quoted.
        int lineStart = text.LastIndexOf('\n', Math.Max(0, start - quote - 1)) + 1;
        // A line start of 0 means no newline precedes the word, so a word on the region's first
        // line never opens an arm.
        if (lineStart == 0 || lineStart > start - quote || text[lineStart..(start - quote)].Trim().Length > 0) return null;
        // The shortest match wins. Its subject must end before this line, and its span must start
        // before the cursor and either contain it or run to the end of the text, so an unfinished
        // match still counts.
        var match = region.Nodes.SelectMany(n => n.DescendantsAndSelf()).OfType<MatchNode>()
            .Where(m => m.Subject is not null && m.Subject.Span.End < lineStart && m.Span.Start < raw
                && (raw < m.Span.End || m.Span.End == text.Length)).OrderBy(m => m.Span.Length).FirstOrDefault();
        if (match is null || InferAt(analysis, region, match.Subject!) is not { ValueChoices.Count: > 0 } choices)
            return null;
        // Literal patterns already used in arms are excluded, except the one under the cursor.
        var used = match.Arms.SelectMany(a => a.Patterns).OfType<LiteralNode>()
            .Where(l => l.Span.Start > raw || raw > l.Span.End).Select(l => l.Value).ToHashSet(StringComparer.Ordinal);
        int end = raw;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        // A closing quote that matches the opening one is included in the replaced text, so a
        // quoted partial value is replaced whole by the arm.
        if (quote == 1 && end < text.Length && text[end] == text[start - 1]) end++;
        var replace = region.Source.ToSource(TextSpan.FromBounds(start - quote, end));
        // FilterText starts with the typed quote so it matches the replaced text; SortText
        // `0000000`, `0000001` and so on keeps the order of the remaining choices.
        return choices.ValueChoices.Where(c => !used.Contains(c)).Select((c, i) => new CompletionItem
        {
            Label = c, Kind = CompletionKind.Value, Detail = "match arm", InsertText = $"'{c}' => ",
            FilterText = (quote == 1 ? text[start - 1].ToString() : string.Empty) + c,
            ReplaceSpan = replace, SortText = "000" + i.ToString("D4", CultureInfo.InvariantCulture),
        }).ToList();
    }

    /// <summary>
    /// Completes after an infix operator: expression starts when invoked, variables,
    /// parameters and constants when triggered. The composite family and `??` take any
    /// candidate; for the others each candidate is marked by whether it fits the left
    /// operand's type.
    /// </summary>
    private List<CompletionItem>? AfterOperatorCompletions(DocumentAnalysis analysis, int offset, string? trigger)
    {
        string text = analysis.Source.Text;
        int at = offset;
        while (at > 0 && text[at - 1] is '\t' or ' ') at--;
        // With no blanks after the operator, only an explicit invocation without a trigger
        // continues; after blanks, a space trigger does too. So typing `+` in `a +` gives nothing,
        // while `a + ` with a space trigger continues.
        if (at == offset ? trigger != null : trigger is { } t && t != " ") return null;
        // The first symbol in table order whose characters end at that position is taken; a symbol
        // longer than the text before it compares a shorter slice and fails.
        string? op = OperatorTable.Symbols.FirstOrDefault(s => text.AsSpan(Math.Max(0, at - s.Length), Math.Min(s.Length, at))
            .SequenceEqual(s.AsSpan()));
        var info = OperatorTable.Find(op!);
        bool handled = info?.Kind is OperatorKind.Arithmetic or OperatorKind.Comparison or OperatorKind.Logic
            || op == "??";
        if (info is null || !handled) return null;
        int opStart = at - op!.Length;
        // The innermost region must strictly contain the operator start and see the operator as a
        // token there, and the found region is checked again before use.
        var region = analysis.InnermostRegion(r => r.SourceSpan.ContainsStrict(opStart)
            && IsOperatorToken(r, r.Source.FromSource(opStart), op!), opStart);
        if (region is null || !IsOperatorToken(region, region.Source.FromSource(opStart), op)) return null;
        var span = new TextSpan(offset, 0);
        // An invoked completion offers expression starts; a triggered one keeps only variables,
        // parameters and constants from VariableCompletions.
        var candidates = trigger is null ? ExpressionStartCompletions(analysis, offset, span, false, false)
            : VariableCompletions(analysis, offset, span, true, false, false)
                .Where(i => i.Kind is CompletionKind.Variable or CompletionKind.Parameter or CompletionKind.Constant).ToList();
        if (info.Kind == OperatorKind.Logic || op == "??") return candidates;
        // With a known left type other than `text`, OperandOf returns true for `+` and for `<` or
        // `>=`, but false for `==`, so variables, parameters and constants all drop out after
        // `==`.
        var left = LeftOperandType(analysis, text, opStart);
        // Variables, parameters and constants are kept only where OperandOf says the operator's right
        // side may take them.
        return candidates.Where(i => i.Kind is not (CompletionKind.Variable or CompletionKind.Parameter or CompletionKind.Constant)
            || OperandOf(op!, left)).ToList();
    }

    /// <summary>Whether the second operand of an operator may be a member of the given family.</summary>
    private static bool OperandOf(string op, string? left) => op.StartsWith('<') || op.AsSpan().IndexOfAny("!~=".AsSpan()) >= 0 || left is null
        ? left is null || op is ">" or "<" or ">=" or "<=" || left == "text"
        : true;

    /// <summary>
    /// Whether a symbol character run at an offset is exactly this operator in code (not
    /// inside a literal or another operator character run).
    /// </summary>
    private static bool IsOperatorToken(ExpressionRegion region, int index, string op) =>
        region.CodeSpans.Any(code => code.Start <= index && index < code.End
            && Lexer.Tokenize(region.Source.Value, code.Start, Math.Min(code.End, region.Source.Value.Length))
                .Any(t => t.Span.Start == index && t.Kind is TokenKind.Punctuation && t.Text == op));
}
