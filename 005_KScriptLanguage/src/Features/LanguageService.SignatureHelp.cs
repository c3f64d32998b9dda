/*
 * Signature help, plus the argument-aware completions and hover that share its call lookup.
 * GetSignatureHelp locates the cursor. Inside code it asks CallSignatureHelp, which finds the
 * innermost call, counts top-level commas to get the argument slot and then picks a signature by
 * the call's shape, a named argument, a flag word or parameter count. Outside code, or when no
 * call matches, ElementSignatureHelp builds one signature from an element's catalogue options once
 * a '(' follows its name. Scan and CountCommas walk text with quote and bracket awareness so that
 * nested commas do not move the slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features {
    /// <summary>Pure editor features over an immutable analysis snapshot.</summary>
    public sealed partial class LanguageService {
        /// <summary>Named-value argument positions (<c>name:|</c>) offer the values that each
        /// signature's parameter of that name takes, one entry per label; reports whether a
        /// signature accepts a model for that parameter.</summary>
        private List<CompletionItem> NamedValueCompletions(DocumentAnalysis analysis, ExpressionRegion region, int wordStart, TextSpan replace, out bool acceptsModel) {
            // The out flag is assigned before any early return, so every exit leaves it false
            // unless a signature later claims the name.
            acceptsModel = false;
            string code = region.Source.Value;
            // When the raw value begins before the word and not at '$', '@' or a quote, both the
            // replace span and wordStart widen back to it, so the completion overwrites the whole
            // value.
            int real = RawValueStart(code, wordStart);
            if (real < wordStart && code[real] is not ('$' or '@' or '\'' or '"')) {
                replace = TextSpan.FromBounds(region.Source.ToSource(real), replace.End);
                wordStart = real;
            }

            // The word span ends where the value starts — anchoring the search at it skips
            // the ':' (and whitespace) between the argument's name and its value.
            int i = wordStart;
            while (i > 0 && char.IsWhiteSpace(code[i - 1])) i--;
            // Only a ':' directly before the value, ignoring whitespace, makes this a named-value
            // position. Example: in "size:  " the scan stops at index 5, code[4] is ':', colon is
            // 4, and the name walk yields "size".
            if (i == 0 || code[i - 1] != ':') return new List<CompletionItem>();
            int colon = i - 1;
            int nameEnd = colon;
            while (nameEnd > 0 && Lexer.IsIdentChar(code[nameEnd - 1])) nameEnd--;
            string typed = code.Substring(nameEnd, colon - nameEnd);

            ExprNode call = InnermostCall(region, wordStart).Item1;
            // An empty name means the ':' had no identifier before it, so there is nothing to
            // match.
            if (call is null || typed.Length == 0) return new List<CompletionItem>();

            List<SignatureInfo> signatures = SignaturesFor(analysis, region, call, out _, true);
            // This is decided over all signatures, even ones whose Details are null, so the flag
            // can be true while the list below is empty.
            acceptsModel = signatures.Any(sig => sig.ModelParameters.Contains(typed));

            // Each signature with Details contributes the values of every parameter whose name
            // matches. Grouping by label keeps the first item in signature order, so a value
            // shared by overloads appears once.
            return signatures.Where(sig => sig.Details is not null)
                .SelectMany(signature => Enumerable.Range(0, signature.Details.Count)
                    .Where(i => signature.Details[i].Name == typed)
                    .SelectMany(i => ParameterValueItems(analysis, signature, i, replace)))
                .GroupBy(item => item.Label)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>Word positions inside an <c>only</c>, <c>without</c> or <c>is_a</c> call:
        /// a typed list receiver's filters first (not for <c>is_a</c>), then every testable
        /// type name.</summary>
        private List<CompletionItem> WordArgumentCompletions(DocumentAnalysis analysis, ExpressionRegion region, int wordStart, TextSpan replace) {
            string code = region.Source.Value;
            int i = wordStart;
            while (i > 0 && char.IsWhiteSpace(code[i - 1])) i--;
            // The word must start an argument: the nearest non-whitespace character before it is
            // '(', ',' or ':'.
            if (i == 0 || "(,:" .IndexOf(code[i - 1]) < 0) return new List<CompletionItem>();
            var call = InnermostCall(region, wordStart).Item1 as MethodCallNode;
            // A call that is not a method call becomes null here, which fails the name pattern and
            // returns an empty list.
            if (call?.Name is not ("only" or "without" or "is_a")) return new List<CompletionItem>();
            var items = new List<CompletionItem>();
            if (call.Name != "is_a") {
                // A typed list receiver offers its element type's list filters first.
                string? list = TypeInference.TypedListReceiver(InferAt(analysis, region, call.Target));
                // The typed list's name, minus its last two characters, is looked up as a native
                // type; its list filters are offered only when that lookup succeeds.
                if (list is not null && NativeTypes.Get(list[..^2]) is { } listType) {
                    items.AddRange(listType.ListFilters.Select(f => new CompletionItem {
                        Label = f.Item1, Kind = CompletionKind.Value, Detail = $"{list} filter",
                        Documentation = f.Item2, ReplaceSpan = replace, SortText = "000" + f.Item1
                    }));
                }
            }
            // Testable basic type names and native type names are merged, and ordinal Distinct
            // drops names both sources share.
            var names = BasicTypes.Names(t => t.Testable)
                .Concat(NativeTypes.Names).Distinct(StringComparer.Ordinal);
            // The "001" prefix sorts type names after the "000" list filters. The documentation
            // line falls back to "a " plus the name when no native type supplies an article.
            items.AddRange(names.Select(t => new CompletionItem {
                Label = t, Kind = CompletionKind.Value, Detail = "type",
                Documentation = call.Name == "is_a"
                    ? $"True when the value is {NativeTypes.Get(t)?.WithArticle ?? "a " + t}."
                    : $"The items that are {NativeTypes.Get(t)?.WithArticle ?? "a " + t}.",
                ReplaceSpan = replace, SortText = "001" + t
            }));
            return items;
        }

        /// <summary>The native type's own completions — the values you can type in
        /// its place — null when it has none.</summary>
        private static IReadOnlyList<string>? NativeCompletions(string type)
            => NativeTypes.Get(type)?.Completions is { Count: > 0 } values ? values : null;

        /// <summary>The <c>value</c> attribute of a typed declaration, while nothing but
        /// whitespace precedes the cursor, completes with its declared native type's values.</summary>
        private static List<CompletionItem> DeclaredTypeValueCompletions(
            ExpressionRegion region, int wordStart, TextSpan replace) {
            var attribute = region.Attribute;
            // Math.Min keeps the slice in range if wordStart lies past the end of the value.
            var before = region.Source.Value[..Math.Min(wordStart, region.Source.Value.Length)];
            if (attribute?.Name != "value" || !string.IsNullOrWhiteSpace(before)) return new();
            return DeclaredTypeValueCompletions(region.Element, replace);
        }

        /// <summary>Value completions from a <c>let</c>/<c>const</c> declaration's <c>type</c> native type.</summary>
        private static List<CompletionItem> DeclaredTypeValueCompletions(MarkupElement? declaration, TextSpan replace) {
            // Only let or const elements qualify, and only when their trimmed type attribute
            // resolves to a native type.
            if (declaration is null || ElementInfo.BareName(declaration.Name) is not ("let" or "const")
                || NativeTypes.Get(declaration.GetAttributeValue("type")?.Trim()) is not { } native)
                return new();
            // The zero-padded index keeps the catalogue's order under text sorting; for example,
            // the eighth value gets SortText "000007".
            return native.Completions.Select((value, i) => new CompletionItem {
                Label = value, Kind = CompletionKind.Value, Detail = native.Name,
                Documentation = native.Description, ReplaceSpan = replace,
                SortText = "000" + i.ToString("D3", CultureInfo.InvariantCulture)
            }).ToList();
        }

        /// <summary>Hover for an argument's name: a named argument shows its parameter in the
        /// call's signature; a bare flag word says what it sets, and a bare value names the
        /// parameter whose alternatives hold it.</summary>
        private HoverResult? ArgumentNameHover(DocumentAnalysis analysis, ExpressionRegion region, int index) {
            // Every node and its descendants are tried in turn. The first node with a named
            // argument whose name span holds the index decides the result.
            foreach (ExprNode node in region.Nodes.SelectMany(n => n.DescendantsAndSelf())) {
                ArgumentList? arguments = ArgumentsOf(node);
                var named = arguments?.Arguments.FirstOrDefault(a => a.Name is not null
                    && a.NameSpan.Start <= index && index <= a.NameSpan.End);
                // With no named argument under the cursor, a bare word such as a flag or an
                // unnamed value is tried instead.
                if (named is null) {
                    // A flag name has no ':' — `restore:` is just `restore`.
                    var name = arguments?.Arguments.FirstOrDefault(a => Analyzer.BareWord(a) is { } bare
                        && bare.Node.Span.Start <= index && index <= bare.Node.Span.End);
                    if (name is not null && Analyzer.BareWord(name) is { } barely) {
                        var word = barely.Name;
                        var off = barely.Negated;
                        var key = barely.Node;
                        foreach (SignatureInfo signature in SignaturesFor(analysis, region, node, out _, true).Where(sig => sig.Details is not null)) {
                            // A flag matches only an argument written without a name; the Name
                            // check tells whether any flag entry was found.
                            if (name.Name is null && signature.Details.FirstOrDefault(d => d.Flag && d.Name == word).Name is not null) {
                                // A negated word reads as "not word" and sets the flag to false.
                                return new HoverResult($"**{(off ? "not " : string.Empty)}{word}**: flag, sets `{word}` to {(off ? "false" : "true")} in `{signature.Label}`.", region.Source.ToSource(key.Span));
                            }
                            var valued = signature.Details.FirstOrDefault(d => d.Alternatives is not null
                                && d.Alternatives.Contains(word, StringComparer.OrdinalIgnoreCase));
                            if (valued.Name is not null) {
                                // At most twelve alternatives are listed; ", ..." marks any that
                                // were left out.
                                return new HoverResult($"**{word}**: a value of `{valued.Name}` ({string.Join(", ", valued.Alternatives.Take(12))}{(valued.Alternatives.Count > 12 ? ", ..." : string.Empty)}) in `{signature.Label}`.", region.Source.ToSource(key.Span));
                            }
                        }
                    }
                    // The search moves to the next node even when a bare word was found but no
                    // signature explained it.
                    continue;
                }
                // Parameter labels are reduced by ParameterName before comparing them with the
                // argument's name.
                foreach (SignatureInfo signature in SignaturesFor(analysis, region, node, out _, true)) {
                    foreach ((string label, string? detail) in signature.Parameters) {
                        if (ParameterName(label) == named.Name) {
                            return new HoverResult($"```kscript-code\n{label}\n```\n\nParameter of `{signature.Label}`" + (detail is { } doc ? $"\n\n{doc}" : string.Empty), region.Source.ToSource(named.NameSpan));
                        }
                    }
                }
                // Once a named argument covers the index, no later node is tried, even if no
                // signature declares that name.
                return null;
            }
            return null;
        }

        public SignatureHelpResult? GetSignatureHelp(DocumentAnalysis analysis, int offset) {
            // Inside code, call help comes first; elsewhere, or when no call matches, the
            // statement help for an element's options.
            Cursor cursor = Locate(analysis, offset);
            // Element help is both the path for non-code positions and the fallback when call help
            // finds nothing.
            return cursor.Region is null || !cursor.InCode ? ElementSignatureHelp(analysis, offset)
                : CallSignatureHelp(analysis, cursor) ?? ElementSignatureHelp(analysis, offset);
        }

        private SignatureHelpResult? ElementSignatureHelp(DocumentAnalysis analysis, int offset) {
            // Statement help applies only to sources in the code syntax.
            if (analysis.Markup.Syntax != SourceSyntax.Code) return null;
            string text = analysis.Source.Text;
            // Later-starting elements come first, so the statement nearest before the cursor is
            // tried before those that enclose it.
            foreach (MarkupElement element in analysis.Markup.DescendantNodes().OfType<MarkupElement>()
                .Where(x => x.NameSpan.Length > 0).OrderByDescending(x => x.NameSpan.Start)) {
                // The '(' follows the name, or the `name` path of an element whose options
                // follow it; spaces and tabs may come between.
                int after = CodeStatementHelp.OptionsFollowName(element.Name)
                    && element.GetAttribute("name")?.Value is { } path ? path.SourceSpan.End
                    : element.NameSpan.End;
                int open = after;
                while (open < text.Length && (text[open] is '\t' or ' ')) open++;
                // The cursor must sit strictly after the '('; sitting on it or before it does not
                // count.
                if (open >= text.Length || text[open] != '(' || offset <= open) continue;
                int close = CloseOf(text, open);
                // A close of -1 means the parenthesis is still open, so the cursor counts as
                // inside it.
                if (close >= 0 && offset > close) continue;
                ElementInfo? info = Catalog.GetElement(element.Name);
                if (info is null) continue;
                // Deprecated options show only where the tag already spells them.
                List<AttributeInfo> options = CodeStatementHelp.Options(info)
                    .Where(a => a.Deprecated is null || element.GetAttribute(a.Name) is not null).ToList();
                if (options.Count == 0) continue;

                var signature = new SignatureInfo {
                    Label = element.Name + "(" + string.Join(", ", options.Select(a => Label(a))) + ")",
                    Documentation = CodeStatementHelp.For(element.Name) ?? info.Description,
                    Parameters = options.Select(a => (
                        Label(a),
                        DeprecationLine(a.Deprecated, a.Name) + a.Description + OptionsLine(a) + HereLine(analysis, element, a))).ToList()
                };
                // LastTopLevelComma returns open when there is no comma, so adding one starts the
                // typed text just after either the '(' or the last comma.
                int comma = LastTopLevelComma(text, open, offset) + 1;
                string typedSoFar = text[comma..offset].TrimStart();
                int colon = typedSoFar.IndexOf(':');
                // A colon at position zero gives no name; "size: 3" gives "size".
                string? name = colon > 0 ? typedSoFar[..colon].Trim() : null;
                int active = name is null ? -1 : options.FindIndex(a => a.Name == name);
                // With no name typed, the first option not already written is chosen. An attribute
                // that contains the cursor is treated as not yet written.
                if (active < 0) active = options.FindIndex(a => !element.Attributes.Any(x => x.Name == a.Name && (x.Span.Start > offset || offset > x.Span.End)));
                // When no option is left, the active index is set one past the last option, so no
                // parameter is highlighted.
                return new SignatureHelpResult { Signatures = { signature }, ActiveParameter = active < 0 ? options.Count : active };
            }
            return null;
        }

        /// <summary>For a <c>values</c> name-list option of an element whose catalogue entry has a
        /// <c>references</c> attribute: the model column at that element, its field type and the
        /// values it admits. Empty otherwise.</summary>
        private string HereLine(DocumentAnalysis analysis, MarkupElement e, AttributeInfo a) {
            // An extra line is produced only for a name-list "values" option on an element whose
            // catalogue entry has a references attribute.
            if (a.Name != "values" || !a.IsNameList || Catalog.GetElement(e.Name)?.GetAttribute("references") is null) return string.Empty;
            var column = Analysis.ColumnNames.ModelColumnAt(e, analysis.Path, out _);
            return column?.Words is null ? string.Empty
                : $"\n\nHere: {column.Field} is {Analysis.ColumnNames.FieldType(column)}, so the values are [{string.Join(", ", column.Words)}].";
        }

        /// <summary>
        /// The order of the arms matters. Text or expression options with a declared type show that
        /// type, field and table name options show their type, and only then do the generic kind
        /// names apply.
        /// </summary>
        private static string ShortKind(AttributeInfo a) => a.Kind switch {
            AttributeKind.Text or AttributeKind.Expression when a.Type is not null => a.Type,
            _ when FieldNameType.Of(a) is not null || TableNameType.Is(a) => a.Type,
            AttributeKind.Expression => "any",
            AttributeKind.Text => "string",
            AttributeKind.Boolean => "bool",
            _ => KindLabel(a)
        };

        /// <summary>
        /// Both helpers run the same scan: CloseOf scans to the end of the text, while
        /// LastTopLevelComma stops at the cursor.
        /// </summary>
        private static int CloseOf(string text, int open) => Scan(text, open, text.Length).Item2;
        private static int LastTopLevelComma(string text, int open, int end) => Scan(text, open, end).Item1;

        /// <summary>
        /// Returns the last top-level comma (or open if there is none) and the matching ')' (or
        /// -1). Example: for "f(a, (b, c), d)" with open 1, the comma at 7 sits at depth 1 and is
        /// skipped, and the result is (11, 14).
        /// </summary>
        private static (int, int) Scan(string text, int open, int end) {
            int depth = 0, last = open; char quote = '\0';
            for (int i = open + 1; i < Math.Min(end, text.Length); i++) {
                char c = text[i];
                if (quote != '\0') { quote = c == quote ? '\0' : quote; continue; }
                // A ')' at depth zero returns before the general closer branch can decrement the
                // depth.
                if (c is '\'' or '"') quote = c;
                else if (c is '(' or '[' or '{') depth++;
                else if (c == ')' && depth == 0) return (last, i);
                else if (c is ')' or ']' or '}') depth--;
                else if (c == ',' && depth == 0) last = i;
            }
            return (last, -1);
        }

        private SignatureHelpResult? CallSignatureHelp(DocumentAnalysis analysis, Cursor cursor) {
            ExpressionRegion region = cursor.Region!;
            int index = cursor.LocalIndex;
            (ExprNode? call, ArgumentList? arguments) = InnermostCall(region, index);
            if (call is null) return null;
            // Commas counted from just after the '(' up to the cursor give the zero-based argument
            // slot.
            int count = CountCommas(region.Source.Value, arguments.Span.Start + 1, index);
            var help = new SignatureHelpResult();
            help.Signatures.AddRange(SignaturesFor(analysis, region, call, out int bias, true));
            // The bias from SignaturesFor shifts the counted slot before it is used.
            count += bias;

            // The call's shape may pick the signature outright.
            int? formActive = ShapeForms(call, arguments, help.Signatures);

            // A named argument being typed picks a signature that declares that parameter,
            // preferring the shape's pick.
            ArgumentNode? current = arguments.Arguments.LastOrDefault(a => a.Span.Start <= index);
            if (current?.Name != null && CountCommas(region.Source.Value, current.Span.Start, index) == 0) {
                Func<SignatureInfo, bool> declaresCurrent = sig => sig.Parameters.Any(p => p.Label == current.Name + ":");
                // The shape's pick wins if it declares the named parameter; otherwise the first
                // signature that declares it is chosen.
                int active = formActive is int shaped && declaresCurrent(help.Signatures[shaped])
                    ? shaped
                    : help.Signatures.FindIndex(sig => declaresCurrent(sig));
                if (active >= 0) {
                    help.ActiveSignature = active;
                    help.ActiveParameter = help.Signatures[active].Parameters.ToList().FindIndex(p => p.Label == current.Name + ":");
                    return help;
                }
            }

            if (help.Signatures.Count == 0) return null;
            // Slots typed so far are count plus one. Two commas give 3, so the first signature
            // with exactly three parameters is preferred, else signature 0, unless the shape
            // already picked one.
            int typed = Math.Max(0, count) + 1;
            int overloaded = help.Signatures.FindIndex(s => s.Parameters.Count() == typed);
            help.ActiveSignature = formActive ?? (overloaded < 0 ? 0 : overloaded);
            help.ActiveParameter = count;
            SignatureInfo signature = help.Signatures[help.ActiveSignature];
            // Ungrouped signatures with details highlight a flag's own line when a flag word is
            // being typed, and otherwise the slot computed by SlotParameter.
            if (signature.ParameterGroups is null && signature.Details is { } details) {
                // A bare flag word points at the signature's own flag line; otherwise the
                // slot the argument fills.
                bool atCurrent = current is not null && CountCommas(region.Source.Value, current.Span.Start, index) == 0;
                string? word = atCurrent ? FlagName(current!) : null;
                int flag = word is null ? -1 : details.ToList().FindIndex(d => d.Flag && d.Name == word);
                int named = flag >= 0 ? flag : SlotParameter(signature, arguments, atCurrent ? current!.Span.Start : index, bias);
                help.ActiveParameter = named;
                return help;
            }
            // Only parameters with a non-negative group index are collected, by name, as grouped
            // parameters.
            var groups = signature.ParameterGroups is { } g ? signature.Parameters.Where((_, i) => g[i] >= 0).Select(p => ParameterName(p.Label)).ToList() : null;
            if (groups is not null) {
                // Grouped parameters: the grouped arguments given so far map onto the
                // group's lines.
                int parameter = bias + arguments.Arguments.Count(a => groups.Contains(a.Name!));
                // A name followed by "else" gets no line of its own, while the last two names
                // always keep theirs. For example, names [a, b, else, c] give lines [0, 2, 3].
                List<int> lines = Enumerable.Range(0, groups.Count).Where(i =>
                    i >= groups.Count - 2 || groups[i + 1] != "else").ToList();
                // Past the last line, the index becomes the group count, which highlights nothing.
                help.ActiveParameter = parameter < lines.Count ? lines[parameter] : groups.Count;
            }
            return help;
        }

        private static ArgumentList? ArgumentsOf(ExprNode node) => node switch {
            CommandCallNode command => command.ArgumentList,
            MethodCallNode method => method.ArgumentList,
            CallNode function => function.ArgumentList,
            _ => null
        };

        /// <summary>
        /// Counts commas at bracket depth zero between start and end, skipping quoted text. Any
        /// bracket kind raises the depth, and any closer lowers it.
        /// </summary>
        private static int CountCommas(string text, int start, int end) {
            int commas = 0, depth = 0;
            char quote = '\0';
            for (int i = start; i < Math.Min(end, text.Length); i++) {
                char c = text[i];
                if (quote != '\0') {
                    // An escape inside quotes skips the escaped character, so an escaped quote
                    // does not end the string.
                    if (Quotes.IsEscape(text, i, text.Length, quote)) i++;
                    else if (c == quote) quote = '\0';
                    continue;
                }
                if (c is '\'' or '"') quote = c;
                else if (c is '(' or '[' or '{') depth++;
                else if (c is ')' or ']' or '}') depth--;
                else if (c == ',' && depth == 0) commas++;
            }
            return commas;
        }
    }
}
