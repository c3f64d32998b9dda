/*
 * Works out which completions to offer inside declaration bodies, model and job start tags, and
 * quoted table or name arguments. TypeBodyCompletions finds the block around the caret with
 * DeclarationBlockAt, which uses EnumBraces for enums. It then matches the caret's line and hands
 * off by block name to the model, type, job and extend line builders. These builders share
 * BodyRuleItem and BodyFnItem. ModelOptionCompletionsAt handles options inside a model or job
 * tag's parentheses and setting lines in a model's content, and fills options from
 * ModelOptionCompletions. DbTableCompletions and NameItems replace the word under the caret, using
 * a four-digit index as SortText so the editor keeps the list in order.
 */
using KScript.Data;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Queueing;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System.Globalization;
using System.Text.RegularExpressions;
namespace KScript.Language.Features
{
    /// <summary>
    /// The language features an editor would ask for: completions, hover, signature help, definitions, references
    /// and symbols. Everything is answered from an analysis or the catalog.
    /// </summary>
    public sealed partial class LanguageService
    {
        // Table names while the caret is inside the quotes of a database call's table argument.
        private List<CompletionItem>? DbTableCompletions(DocumentAnalysis analysis, ExpressionRegion region, int index)
        {
            (ExprNode? call, ArgumentList arguments) = InnermostCall(region, index);

            // Outside quoted text nothing is offered, even when a call encloses the caret.
            if (!InQuotedText(region, index)) return null;

            LiteralNode? table;
            // The three table methods count only on a target inferred as "database". Their first
            // argument must be a string literal whose span holds the caret.
            if (call is MethodCallNode method && method.Name is "has_table" or "describe_table" or "drop_table"
                && InferAt(analysis, region, method.Target) is { Type: "database" })
            {
                if (arguments.Arguments.FirstOrDefault()?.Value is not LiteralNode t
                    || t.Kind != LiteralKind.String || !t.Span.Contains(index)) return null;

                table = t;
            }
            else if (call is not CommandCallNode global) return null;
            else
            {
                // Only the last dotted segment is looked up. For "a.b.query" this gives "query".
                // An undotted name is kept whole, because LastIndexOf returns -1 and the slice
                // starts at 0.
                string command = global.Name[(global.Name.LastIndexOf('.') + 1)..];

                // Not a database command, or a function of the same name declared here shadows it.
                if (!DataTables.IsDb(Catalog.GetCommand(command))) return null;
                // Only an undotted name can be shadowed. The scope at the name's source position
                // is searched for a function of that name, and finding one ends the completion.
                if (!global.Name.Contains('.') && analysis.ScopeAt(region.Source.ToSource(global.NameSpan.Start)).Lookup(command, region.Source.ToSource(global.NameSpan.Start), true) is { Kind: SymbolKind.Function }) return null;
                if (DataTables.TableArgument(arguments.Arguments) is not { Value: LiteralNode t2 } || t2.Kind != LiteralKind.String || !t2.Span.Contains(index)) return null;

                table = t2;
            }

            string source = region.Source.Value;
            // Offsets here are region-local and are mapped to source below. The span starts one
            // past the literal's start, skipping the opening quote. It is then pushed past the
            // caret over column characters. For `"users"` at 10–16 with the caret at 13, it
            // becomes 11 to 16 and stops at the closing quote.
            int replaceStart = table.Span.Start + 1, replaceEnd = index;

            while (replaceEnd < source.Length && IsColumnChar(source[replaceEnd])) replaceEnd++;

            TextSpan replace = region.Source.ToSource(TextSpan.FromBounds(replaceStart, replaceEnd));

            // Known table names are sorted ordinally. Each gets its position as four digits, so
            // the third name sorts as "0002".
            return DataTables.Known(analysis, region.Source.ToSource(index), out _).Keys.OrderBy(t => t, StringComparer.Ordinal).Select((t, i) => new CompletionItem
            {
                Label = t, Kind = CompletionKind.Value, Detail = "table", InsertText = t, FilterText = t,
                ReplaceSpan = replace, SortText = i.ToString("D4", CultureInfo.InvariantCulture),
            }).ToList();
        }

        /// <summary>
        /// Replaces the whole word around the local offset in the decoded value. Names already in a
        /// name list are left out, and duplicates keep their first entry and its Detail.
        /// </summary>
        private static List<CompletionItem> NameItems(
            DocumentAnalysis analysis, DecodedText value, int local, Metadata.AttributeInfo attribute,
            IEnumerable<(string Name, string? Detail)> names, string what, bool rows)
        {
            string raw = value.Value;
            int start = local, end = local;

            while (start > 0 && IsColumnChar(raw[start - 1])) start--;
            while (end < raw.Length && IsColumnChar(raw[end])) end++;

            // The word's start is mapped to the source because a quote just before it may lie
            // outside the decoded value. Both texts are checked.
            int sourceStart = value.ToSource(start);

            // Quotes already around the word: writing another pair around it would make `''name''`.
            bool quoted = start > 0 && raw[start - 1] is '"' or '\'' || (sourceStart > 0 && analysis.Source.Text[sourceStart - 1] is '"' or '\'');

            // Quotes are added only to a single name, never inside a name list, and only when none
            // are there already. It also needs rows to be set or XML markup.
            bool quote = !attribute.IsNameList && !quoted && (rows || analysis.Markup.Syntax == SourceSyntax.Xml);
            TextSpan replace = TextSpan.FromBounds(value.ToSource(start), value.ToSource(end));

            // Entries already listed, except the one being typed.
            HashSet<string> listed = attribute.IsNameList
                ? [.. Metadata.NameList.Split(raw, false).Where(n => n.Start != start).Select(n => n.Name)]
                : [];

            // Listed names are removed before numbering, so SortText follows the filtered order
            // without gaps.
            return names.Where(c => !listed.Contains(c.Name)).DistinctBy(c => c.Name, StringComparer.Ordinal)
                .Select((c, i) => new CompletionItem
                {
                    Label = c.Name, Kind = CompletionKind.Value, Detail = c.Detail ?? what,
                    InsertText = quote ? "'" + c.Name + "'" : c.Name, FilterText = c.Name,
                    ReplaceSpan = replace, SortText = i.ToString("D4", CultureInfo.InvariantCulture),
                }).ToList();
        }

        /// <summary>
        /// Letters, digits and underscore make up a word; any other character, such as a hyphen or
        /// dot, ends it.
        /// </summary>
        private static bool IsColumnChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>
        /// Narrows DeclarationBlockAt to type and model blocks; any other block gives null.
        /// </summary>
        private static MarkupElement? BlockOwnerAt(DocumentAnalysis analysis, int offset)
        {
            MarkupElement? e = DeclarationBlockAt(analysis, offset);
            return e is { Name: "type" or "model" } ? e : null;
        }

        private static MarkupElement? DeclarationBlockAt(DocumentAnalysis analysis, int offset)
        {
            MarkupElement? e = analysis.Markup.FindElementAt(offset);

            // A caret inside a nested field, validate, normalize or value element counts as inside
            // the block that holds it.
            if (e is { Name: "field" or "validate" or "normalize" or "value" }) e = e.Parent;

            // The block must be a declaration keyword, and the caret must be past its start tag.
            if (e is null || !DeclarationBlocks.Keywords.Contains(e.Name) || offset < e.StartTagSpan.End) return null;

            // An enum's braces are looked up in the source text; any other block's come from its content span.
            (int Open, int Close) brace = e.Name == "enum" ? EnumBraces(analysis.Source.Text, e) : (e.ContentSpan.Start - 1, e.ContentSpan.End);

            // The caret must be after the opening brace. It may sit at the closing brace's offset,
            // which is just before that brace. An enum without an opening brace returns -1 and is
            // rejected here.
            return brace.Open < 0 || offset <= brace.Open || offset > brace.Close ? null : e;
        }

        // The first opening brace after an enum's start tag and the last closing brace before its end; without a
        // closing brace, the element's end stands in for it.
        private static (int Open, int Close) EnumBraces(string text, MarkupElement enum_)
        {
            // The search starts at the end of the start tag, so braces inside the tag's own text
            // are not found.
            int open = text.IndexOf('{', enum_.StartTagSpan.End);

            // A brace found only after the element has ended does not belong to it.
            if (open < 0 || open >= enum_.Span.End) return (-1, -1);

            // Searches backward from the element's last character. Math.Max keeps the start index
            // valid when the element ends right at the brace. A hit at or before the opening brace
            // fails the check below.
            int close = text.LastIndexOf('}', Math.Max(open, enum_.Span.End - 1));

            return (open, close > open ? close : enum_.Span.End);
        }

        private List<CompletionItem>? TypeBodyCompletions(DocumentAnalysis analysis, int offset)
        {
            string text = analysis.Source.Text;
            // The start of the caret's line is one past the previous newline. When there is none,
            // LastIndexOf gives -1, so the line starts at 0.
            int lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;

            // Inside a type's argument list, the type names are completed.
            if (TypeArgumentAt(analysis, offset) is { Rule: not null, Listed: not null } argument)
                return TypeArgumentCompletions(argument.Rule, argument.Replace, argument.Listed);

            MarkupElement? block = DeclarationBlockAt(analysis, offset);

            if (block is null) return null;

            // An enum's body holds only its values; a type may be listing its factory's items.
            if (block.Name == "enum") return [];
            // Factory items are tried before the line pattern, so they win within a type that
            // lists them.
            if (block.Name == "type" && FactoryItemsAt(analysis, block, offset) is { Replace: var span, Listed: { } names })
                return FactoryItemCompletions(analysis, block, span, names);

            int openBrace = block.ContentSpan.Start - 1;
            // The line is cut at the opening brace. On the brace's own line only the text after it
            // is matched against the pattern.
            string line = text[Math.Max(lineStart, openBrace + 1)..offset];
            Match word = BodyWordLine.Match(line);

            if (word.Success)
            {
                // Group 1 of the match is the word being typed; the replacement covers it back
                // from the caret.
                TextSpan replace = TextSpan.FromBounds(offset - word.Groups[1].Length, offset);

                // Mask types get their own lines, plus a fn item when their declaration has a
                // layout field. Plain types are told whether they have a refinement base. Blocks
                // not named here get an empty list.
                List<CompletionItem> items = block.Name switch
                {
                    "model" => ModelLineCompletions(analysis, block, replace),
                    "type" when KScript.Syntax.Markup.MaskContract.IsMaskType(block) => MaskLineCompletions(analysis, block, replace)
                        .Concat(MaskDeclaration.Read(block)?.LayoutField is not null ? new[] { BodyFnItem(replace) } : Enumerable.Empty<CompletionItem>()).ToList(),
                    "type" => TypeLineCompletions(block, replace, analysis.DeclaredTypes.GetValueOrDefault(block)?.RefinementBase is not null),
                    "job" => JobLineCompletions(block, replace),
                    "extend" =>
                    [
                        BodyFnItem(replace),
                        OverrideFnItem(replace) // a built-in method, by name — not something a type owns
                    ],
                    _ => [],
                };

                return items;
            }

            // A line that fails the pattern gives null, while an enum body gives an empty list.
            return null;
        }

        private static List<CompletionItem> JobLineCompletions(MarkupElement job, TextSpan replace)
        {
            // Names of fn children are trimmed and compared ordinally; job functions already
            // declared are not offered again.
            var declared = job.ChildElements.Where(c => c.Name == "fn").Select(c => c.GetAttributeValue("name")?.Trim()).ToHashSet(StringComparer.Ordinal);
            return QueuePackage.JobFunctionHelp.Where(f => !declared.Contains(f.Name)).Select(f => new CompletionItem
            {
                Label = "fn " + f.Name, Kind = CompletionKind.Function, Detail = "job function", Documentation = f.Help,
                InsertText = f.Code, IsSnippet = true, ReplaceSpan = replace, FilterText = f.Name, SortText = "0" + f.Name,
            }).ToList();
        }

        /// <summary>
        /// Its sort text "3override" places it after rules ("0"), construct ("1") and nested
        /// declarations ("2").
        /// </summary>
        private static CompletionItem OverrideFnItem(TextSpan replace) => new()
        {
            Label = "override fn", Kind = CompletionKind.Keyword, Detail = "replace a built-in method",
            Documentation = "Replaces one of the type's built-in methods with your own: `override fn format() => ...`.",
            InsertText = "override fn ${1:name}() => $0", IsSnippet = true, ReplaceSpan = replace, FilterText = "override", SortText = "3override",
        };

        private List<CompletionItem> ModelLineCompletions(DocumentAnalysis analysis, MarkupElement model, TextSpan replace)
        {
            // A model's body line: a validate rule, a function, or a hook not declared yet.
            var items = new List<CompletionItem>
            {
                BodyRuleItem("validate", replace, "1"),
                BodyFnItem(replace),
            };

            // Hooks already written as fn children are dropped. Hook items carry no SortText of
            // their own.
            var declared = model.ChildElements.Where(c => c.Name == "fn").Select(c => c.GetAttributeValue("name")?.Trim()).ToHashSet(StringComparer.Ordinal);

            foreach ((string name, string summary) in ModelHooks.All.Where(h => !declared.Contains(h.Name)))
                items.Add(new CompletionItem
                {
                    Label = "fn " + name, Kind = CompletionKind.Function, Detail = "model hook", Documentation = summary,
                    InsertText = "fn " + name + "() {\n\t$0\n}", IsSnippet = true, ReplaceSpan = replace, FilterText = name,
                });

            return items;
        }

        private List<CompletionItem>? ModelOptionCompletionsAt(DocumentAnalysis analysis, int offset)
        {
            // Only the model option asker reads this, so a style of source that carries no markup never enters.
            if (analysis.Markup.Syntax != SourceSyntax.Xml || analysis.Markup.FindElementAt(offset) is not { Name: "model" or "job" } element)
                return null;

            // No options can be written before the element's name.
            if (element.GetAttribute("name") is not { } naming || offset <= naming.Span.End)
                return null;

            string text = analysis.Source.Text;
            bool inJob = element.Name == "job";

            // Past the start tag, only a model's setting lines are completed; a job's content gets
            // nothing.
            if (offset > element.StartTagSpan.End)
            {
                // On a content line, only a setting line `name = ` takes a value to complete.
                if (inJob) return null;

                int lines = text.LastIndexOf('\n', offset - 1) + 1;
                // Group 1 must be a known model setting name, and the caret must not be in a
                // markup comment. Group 2's length sets where the value being replaced begins.
                Match setting = BodySettingLine.Match(text[lines..offset]);

                return setting.Success && Lexicon.ModelSettingNames.Contains(setting.Groups[1].Value)
                    && !element.Children.OfType<MarkupComment>().Any(c => offset > c.Span.Start && offset <= c.Span.End)
                    ? ModelSettingValueCompletions(analysis, element, setting.Groups[1].Value, offset - setting.Groups[2].Length, offset)
                    : null;
            }

            // The tag spans the lines between the attributes, and every model option belongs within its parentheses.
            int parenthesis = naming.Span.End;

            while (parenthesis < offset && char.IsWhiteSpace(text[parenthesis])) parenthesis++;

            // The first character after the name, skipping whitespace, must be '(' before the
            // caret. A caret inside a comment also ends the search.
            if (parenthesis >= offset || text[parenthesis] != '(' || InComment(text, offset))
                return null;

            // Inside an option's value, after its `:` or `=`, the value is completed.
            foreach (MarkupAttribute attribute in element.Attributes)
            {
                // Only argument attributes whose span holds the caret after their name are
                // checked. The value starts one past the ':' or '='.
                if (!attribute.IsArgument || offset <= attribute.NameSpan.End || offset > attribute.Span.End) continue;

                int separator = attribute.NameSpan.End;

                while (separator < offset && char.IsWhiteSpace(text[separator])) separator++;

                if (separator < offset && text[separator] is ':' or '=')
                    return ModelSettingValueCompletions(analysis, element, attribute.Name, separator + 1, offset);
            }

            // Jobs get value completions only, never option names.
            if (inJob) return null;

            int word = WordStart(text, offset);
            int before = word;

            while (before > parenthesis && char.IsWhiteSpace(text[before - 1])) before--;

            // Only where an option may begin: right after the opening parenthesis or a comma, so writing deeper inside
            // a value completes nothing.
            if (before <= parenthesis || text[before - 1] is not ('(' or ',')) return null;

            int end = offset;

            while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;

            TextSpan replace = TextSpan.FromBounds(word, end);

            // Options already written, except the one being typed.
            HashSet<string> have = element.Attributes.Where(a => a.NameSpan.Start != word).Select(a => a.Name).ToHashSet(StringComparer.Ordinal);

            return ModelOptionCompletions(have, replace);
        }

        /// <summary>The model options not written yet, described from the model element in the catalog; retired
        /// options are left out.</summary>
        private List<CompletionItem> ModelOptionCompletions(HashSet<string> have, TextSpan replace)
        {
            // Without a catalog entry every option falls back to a plain `name: $1` snippet.
            Metadata.ElementInfo? element = Catalog.GetElement("model");
            var items = new List<CompletionItem>();

            // "extra" is offered alongside the setting names. Options already written or retired
            // are skipped.
            foreach (string name in Lexicon.ModelSettingNames.Append("extra").Where(n => !have.Contains(n) && !ModelMixins.IsRetiredOption(n)))
            {
                Metadata.AttributeInfo? info = element?.GetAttribute(name);

                // A self-typed list option inserts `name: [$1]`. Fields-kind options are not
                // inserted as snippets. Self-typed options and "extra" ask for completion again
                // after insertion.
                items.Add(new CompletionItem
                {
                    Label = name, Kind = CompletionKind.Attribute, Detail = "model option", Documentation = info?.Description,
                    InsertText = info is null ? name + ": $1" : Metadata.FieldNameType.Of(info) is { IsSelf: true, IsList: true } ? name + ": [$1]" : ArgumentSnippets.Argument(info, 1, true),
                    IsSnippet = info?.Kind != Metadata.AttributeKind.Fields, SuggestAgain = Metadata.FieldNameType.Of(info)?.IsSelf == true || name == "extra",
                    ReplaceSpan = replace, SortText = "0" + name,
                });
            }

            return items;
        }

        private List<CompletionItem> TypeLineCompletions(MarkupElement type, TextSpan replace, bool refined)
        {
            var items = new List<CompletionItem>();

            // A refined type takes the refinement rules, a record type its own.
            string[] ruleLines = refined ? RefinementRuleLines : RecordRuleLines;

            foreach (string rule in ruleLines)
            {
                // Skip a rule already written, except the one being completed right here.
                if (type.GetAttribute(rule) is { } existing && existing.NameSpan.Start != replace.Start)
                    continue;

                items.Add(BodyRuleItem(rule, replace, "0"));
            }

            items.Add(BodyFnItem(replace));

            // The constructor is offered only to an unrefined type with no constructor yet.
            if (!refined && TypeBody.Constructor(type) is null)
            {
                items.Add(new CompletionItem
                {
                    Label = "construct", Kind = CompletionKind.Keyword, Detail = "constructor",
                    Documentation = Catalog.GetElement("construct")?.Description,
                    InsertText = "construct({\n  ${1:name}: ${2:string},\n}) {\n  $0\n}",
                    IsSnippet = true, ReplaceSpan = replace, SortText = "1construct",
                });
            }

            if (ComponentScript.IsComponentType(type))
            {
                // Each nested declaration inserts its own snippet: enum and error use fixed
                // shapes, any other a braced body with one field.
                foreach (string declaration in ComponentScript.NestedDeclarations)
                    items.Add(new CompletionItem
                    {
                        Label = declaration, Kind = CompletionKind.Keyword, Detail = "a " + declaration + " only this component uses",
                        Documentation = Catalog.GetElement(declaration)?.Description,
                        InsertText = declaration switch
                        {
                            "enum" => "enum ${1:Name} { ${2:first}, ${3:second} }",
                            "error" => "error ${1:Name}(message: '${2:What went wrong}')",
                            _ => declaration + " ${1:Name} {\n  ${2:name}: ${3:string}\n}",
                        },
                        IsSnippet = true, ReplaceSpan = replace, SortText = "2" + declaration,
                    });
            }

            return items;
        }

        // A rule line's completion: its snippet and the description the catalog gives the rule.
        private CompletionItem BodyRuleItem(string rule, TextSpan replace, string sortGroup)
        {
            // Rules written as their own elements take that element's description; the rest take
            // the description of the type element's attribute of the same name.
            string? doc = rule is "validate" or "normalize" or "value" ? Catalog.GetElement(rule)?.Description : Catalog.GetElement("type")?.GetAttribute(rule)?.Description;

            // `\$` in these snippets is an escaped dollar, so `value` inserts `value: $value` with
            // `$value` selected. The factory's `\$$1` writes a literal dollar before a copy of tab
            // stop 1.
            string insert = rule switch
            {
                "validate" => "validate: ${1:\\$value > 0}, '${2:message}'",
                "normalize" => "normalize: ${1:\\$value->trim()}",
                "value" => "value: ${1:\\$value}",
                "pattern" => "pattern: /${1:^[a-z]+\\$}/",
                "one_of" or "not" => rule + ": [$1]",
                "factory" => rule + "(${1:value}) => try each \\$$1 |> $2",
                _ => rule + ": $1",
            };

            // Only factory asks for completion again after insertion. SortText puts the group
            // before the rule name, so rules of one group sort alphabetically.
            return new CompletionItem
            {
                Label = rule, Kind = CompletionKind.Keyword,
                Detail = rule == "factory" ? "makes a value of a type made from this one" : rule == "value" ? "what the value reads as" : "rule", Documentation = doc,
                InsertText = insert, IsSnippet = true, ReplaceSpan = replace, SortText = sortGroup + rule, SuggestAgain = rule == "factory",
            };
        }
    }
}
