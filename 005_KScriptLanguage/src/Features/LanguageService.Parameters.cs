using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime;
using System.Text.Json;
using System.Xml.Linq;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Language.Analysis;
using KScript.Language.Catalog;

namespace KScript.Language.Features
{
    public sealed partial class LanguageService
    {
        /// <summary>The call a position belongs to, read out of the tree rather than carved
        /// off the text: the one with the narrowest argument list around it.</summary>
        static (ExprNode Callee, ArgumentList Args) InnermostCall(ExpressionRegion region, int index)
        {
            // An unclosed list matches any index past its opening, so a call still being typed is
            // found. Ordering by length picks the innermost enclosing call. With no enclosing call
            // the result is (null, null).
            return region.Nodes.SelectMany(n => n.DescendantsAndSelf())
                .Select(n => (Node: n, Args: ArgumentsOf(n)))
                .Where(x => x.Args is not null && index > x.Args.Span.Start
                    && (index < x.Args.Span.End || !x.Args.Closed || index == x.Args.Span.End && !x.Args.Closed))
                .OrderBy(x => x.Args!.Span.Length)
                .FirstOrDefault();
        }

        /// <summary>The signatures a call expression may resolve to: a script function or a catalog
        /// command, a type's constructor, a method of the receiver's shape, an error type, or the
        /// constructor of a type with fields.</summary>
        private List<SignatureInfo> SignaturesFor(DocumentAnalysis analysis, ExpressionRegion region, ExprNode node,
            out int piped, bool suggestValues = true)
        {
            var signatures = new List<SignatureInfo>();
            piped = 0;
            switch (node)
            {
                case CommandCallNode command:
                {
                    // `connect "ftp"` is the same call as `connect("ftp")`: a script function's
                    // signature, else the catalog's command, else a dotted name read as a
                    // type's constructor.
                    var comp = region.Source.ToSource(command.NameSpan.Start);
                    var comSym = analysis.ScopeAt(comp).Lookup(command.Name, comp, true);
                    piped = PipeOf(command) is not null ? 1 : 0;
                    if (comSym?.Kind == SymbolKind.Function)
                        AddFunction(comSym);
                    else if (Catalog.GetCommand(command.Name) is { } callable)
                        AddCallable(callable);
                    else
                    {
                        int cdot = command.Name.IndexOf('.');
                        // The name is split at its first dot only, so "a.b.c" gives type "a" and
                        // member "b.c". A leading dot gives no constructor.
                        if (cdot > 0)
                            AddConstructor(command.Name[..cdot], command.Name[(cdot + 1)..]);
                    }
                    break;
                }
                case CallNode { Callee: MemberNode member } memberCall:
                    if (member.Target is IdentifierNode bound)
                    {
                        piped = PipeOf(memberCall) is not null ? 1 : 0;
                        AddConstructor(bound.Name, member.Name);
                    }
                    break;
                case MethodCallNode {Target: var receiver} method:
                    // the call is a method of the shape of whatever is before the dot, and
                    // what that is must be settled before this signature can be named.
                    AddApplyMethod(InferAt(analysis, region, receiver), method.Name);
                    break;
                case CallNode { Callee: IdentifierNode id } call:
                    {
                        var ic = region.Source.ToSource(id.Span.Start);
                        var icSym = analysis.ScopeAt(ic).Lookup(id.Name, ic, true);
                        var pipe = PipeOf(call);
                        piped = pipe is not null ? 1 : 0;
                        if (icSym?.Kind == SymbolKind.Function)
                            AddFunction(icSym);
                        else if (icSym?.Shape.Type == "error_type")
                            AddErrorConstructor(id.Name, icSym.Shape.Instance);
                        else if (icSym?.EnumValues is null && icSym?.Shape.Type == "type"
                            && icSym.Shape.Kind != "model" && icSym.Shape.Instance is {RefinementBase: null, Fields: { Count: var fc }} inst && fc > 0)
                            AddShapeConstructor(id.Name, inst);
                        else if (icSym is null && pipe is null && KScript.Runtime.ErrorTypes.BuiltIn.TryGetValue(id.Name, out var builtIn) && builtIn.Name == id.Name)
                            AddErrorConstructor(id.Name, null);
                        else if (pipe is not null)
                        {
                            // The piped value becomes the method's receiver rather than its first
                            // argument, so it no longer fills a position.
                            piped = 0;
                            AddApplyMethod(InferAt(analysis, region, pipe.Left), id.Name);
                        }
                        break;
                    }
            }

            // The pipe whose right side is the call: its left side is the call's first argument.
            PipeNode? PipeOf(ExprNode call) => region.Nodes.SelectMany(n => n.DescendantsAndSelf())
                .OfType<PipeNode>().FirstOrDefault(p => ReferenceEquals(p.Right, call));

            // A script function: its parameters as written.
            void AddFunction(Symbol fn) => signatures.Add(new SignatureInfo
            {
                Label = fn.Name + "(" + string.Join(", ", fn.Parameters.Select(p => p.Label)) + ")",
                Documentation = fn.Description,
                Parameters = fn.Parameters.Select(p => (p.Label, (string?)null)).ToList(),
                Details = fn.Parameters.Select(p => (p.Name, (IReadOnlyList<string>?)null, p.Type == "bool")).ToList(),
                ParameterTypes = fn.Parameters.Select(p => p.Type).ToList(),
            });

            // A catalog command or method: one entry per signature.
            void AddCallable(CallableInfo callable, string? head = null)
            {
                foreach (var s in callable.Signatures)
                    signatures.Add(new SignatureInfo
                    {
                        Label = (head ?? callable.Name) + "(" + string.Join(", ", s.Parameters.Select(p => p.Label)) + ")",
                        Documentation = callable.Description,
                        Parameters = s.Parameters.Select(p => (p.Label, p.Description)).ToList(),
                        Details = s.Parameters.Select(p => (p.Name, suggestValues && p.Values.Count > 0 ? p.Values : null, p.IsFlag)).ToList(),
                        ParameterTypes = s.Parameters.Select(p => p.Type).ToList(),
                        ParameterGroups = s.Parameters.Any(p => p.InGroup) ? s.Parameters.Select(p => p.Group).ToList() : null,
                        Highlights = GroupHighlights(s.Parameters, p => p.Group, p => p.GroupOptional, p => p.Name, p => p.Type ?? "any"),
                        DeprecatedParameters = s.Parameters.Where(p => p.Deprecated is not null).Select(p => p.Name).ToHashSet(StringComparer.Ordinal),
                        ModelParameters = s.Parameters.Where(p => p.AcceptsModel).Select(p => p.Name).ToHashSet(StringComparer.Ordinal),
                    });
            }

            // `Type.member(...)`: the member the catalog gives the type.
            void AddConstructor(string type, string member)
            {
                foreach (var method in Catalog.GetMethods(member, type).Where(m => m.ReceiverType == type))
                    AddCallable(method, type + "." + member);
            }

            // A method of the receiver's shape: a script method first, else the catalog's.
            void AddApplyMethod(TypeShape receiver, string name)
            {
                if (receiver.Methods.TryGetValue(name, out var own)) AddFunction(own);
                else foreach (var method in Catalog.GetMethods(name, receiver.Type)) AddCallable(method);
            }

            // A record made from its fields, each named.
            void AddFields(string name, IEnumerable<(string Name, string? Type)> fields, string? documentation)
            {
                var list = fields.ToList();
                signatures.Add(new SignatureInfo
                {
                    Label = name + "(" + string.Join(", ", list.Select(f => f.Name + "?: " + (f.Type ?? "any"))) + ")",
                    Documentation = documentation,
                    Parameters = list.Select(f => (f.Name + "?: " + (f.Type ?? "any"), (string?)null)).ToList(),
                    Details = list.Select(f => (f.Name, (IReadOnlyList<string>?)null, false)).ToList(),
                    ParameterTypes = list.Select(f => f.Type).ToList(),
                });
            }

            // An error takes its message, then the fields its type declares.
            void AddErrorConstructor(string name, TypeShape? instance) =>
                AddFields(name, new[] { ("message", (string?)"string") }.Concat((instance?.Fields.Values ?? Enumerable.Empty<FieldInfo>())
                    .Where(f => f.Name != "message").Select(f => (f.Name, f.DeclaredType ?? f.Shape.Type))), $"Makes a {name} error.");

            void AddShapeConstructor(string name, TypeShape instance) =>
                AddFields(name, instance.Fields.Values.Select(f => (f.Name, f.DeclaredType ?? f.Shape.Type)), $"Makes a {name}.");

            return signatures;
        }

        /// <summary>How many detailed parameters past the open positions a signature may have before
        /// positional values stop being offered.</summary>
        private const int s_maxPositionalValues = 3;

        /// <summary>How a value is written as an argument: null where it can stand unquoted, as an
        /// identifier or a number, and quoted otherwise.</summary>
        internal static string? ArgumentText(string value)
            => value.Length > 0 && (Lexer.IsIdentStart(value[0]) || char.IsDigit(value[0])) && value.All(c => Lexer.IsIdentChar(c) || c == '.')
                ? null
                : QuotedValue(value);

        /// <summary>Whether a type's choices are text that must be quoted as an argument: a finite
        /// refinement with textual choices.</summary>
        private static bool QuoteArgumentChoices(DocumentAnalysis analysis, string? type)
            => type is not null && IsFiniteRefinement(analysis, type) && IsTextualChoice(analysis, type);

        /// <summary>A parameter's listed values, or none where there are none to list.</summary>
        private IReadOnlyList<string>? ParameterValues(DocumentAnalysis analysis, string? type)
        {
            // List types list no values.
            if (type is null || TypeRef.Parse(type) is not {ListDepth: 0})
                return null;
            var found = AcceptedValues(analysis, type, "").Select(v => v.Value).ToList();
            // An empty list becomes null, so callers have one test for "nothing to list".
            return found.Count > 0 ? found : null;
        }

        private static IEnumerable<CompletionItem> ParameterValueItems(DocumentAnalysis analysis, SignatureInfo signature, int index,
            TextSpan replace)
        {
            var (name, values, _) = signature.Details![index];
            var quoted = QuoteArgumentChoices(analysis, signature.ParameterTypes![index]);
            // Null values yield no items. "000" sorts these ahead of flags and deprecated names.
            return (values ?? []).Select(value => new CompletionItem
            {
                Label = value, Kind = CompletionKind.Value, Detail = name,
                Documentation = $"A value of `{name}` in `{signature.Label}`.",
                InsertText = quoted ? QuotedValue(value) : ArgumentText(value), FilterText = value,
                ReplaceSpan = replace, SortText = "000" + value
            });
        }

        /// <summary>A per-parameter caption from convention groups: null unless any parameter is grouped,
        /// each grouped one captioned with a label enumerating its group. Ungrouped parameters are null,
        /// so their <c>lhs → rhs</c> shape stands as the caption.</summary>
        private static IReadOnlyList<string>? GroupHighlights<T>(IReadOnlyList<T> parameters, Func<T, int> group,
            Func<T, bool> optional, Func<T, string> name, Func<T, string> type)
        {
            // A negative group marks an ungrouped parameter.
            if (!parameters.Any(p => group(p) >= 0))
                return null;
            return parameters.Select(p =>
            {
                if (group(p) < 0)
                    return null;
                var members = parameters.Where(x => group(x) == group(p)).ToList();
                return ParameterList.GroupLabel(members.Select(name).ToList(), members.Select(type).ToList(), optional(p));
            }).ToList();
        }

        /// <summary>A highlight's name: the token the caller writes, with any default removed. Types and
        /// defaults both contain <c>:</c>, so the whole highlight is not the name.</summary>
        private static string ParameterName(string label)
        {
            // For "count: int = 3" this gives "count". A label starting with a non-identifier
            // character gives "", and such labels are skipped when names are offered.
            var i = 0;
            while (i < label.Length && Lexer.IsIdentChar(label[i]))
                i++;
            return label[..i];
        }

        /// <summary>The parameter names a call's callee takes and the caller has not written yet.</summary>
        /// <param name="acceptsModel">Whether the next positional parameter takes a model.</param>
        private List<CompletionItem> ParameterNameCompletions(DocumentAnalysis analysis, ExpressionRegion region,
            int wordStart, TextSpan replace, out bool acceptsModel)
            => ParameterNameCompletions(analysis, region, wordStart, replace, out acceptsModel, out _);

        /// <param name="takesValue">Whether a call here could still take another positional value.</param>
        private List<CompletionItem> ParameterNameCompletions(DocumentAnalysis analysis, ExpressionRegion region,
            int wordStart, TextSpan replace, out bool acceptsModel, out bool takesValue)
        {
            acceptsModel = false;
            takesValue = true;
            var text = region.Source.Value;
            var p = wordStart;
            while (p > 0 && char.IsWhiteSpace(text[p - 1]))
                p--;
            // After `not`, the argument list is looked for before the `not`.
            var at = wordStart;
            bool negated = AfterWord(text, wordStart, "not");
            if (negated)
            {
                // The `not` ends at p, so this is where it starts. Arguments written before it are
                // counted, and the word after it is not.
                at = p - 3;
                p = at;
                while (p > 0 && char.IsWhiteSpace(text[p - 1]))
                    p--;
            }
            // Names are offered only directly after '(' or ','. The p == 0 test keeps the index in
            // range.
            if (p == 0 || (text[p - 1] != '(' && text[p - 1] != ','))
                return [];
            var (callee, args) = InnermostCall(region, wordStart);
            // An argument ending exactly at the cursor means the word being typed already belongs
            // to it.
            if (callee is null || args!.Arguments.Any(n => n.Span.End == wordStart))  // a name is already written
                return [];
            var signatures = SignaturesFor(analysis, region, callee, out var piped);
            var writtenArgs = args.Arguments.Where(a => a.Span.End <= at).ToList();
            // Named arguments fill no position. A piped value counts as the first positional
            // argument.
            int filled = piped + writtenArgs.Count(a => a.Name is null);
            var named = new HashSet<string>(writtenArgs.Where(a => a.Name is not null).Select(a => a.Name!), StringComparer.Ordinal);
            bool record = RecordConstructorAt(analysis, region, wordStart);
            var known = signatures.Where(sig => sig.Details is not null && sig.ParameterGroups is null).ToList();
            // With 5 detailed parameters, 3 positional ones and 1 filled, this is 5 - (3 - 1) = 3.
            // Values are withheld only when every signature is known and each one reaches
            // s_maxPositionalValues.
            var dropped = known.Select(s => s.Details!.Count - (s.Parameters.Count - filled)).ToList();
            if (negated || (!record && known.Count > 0 && known.Count == signatures.Count
                && dropped.Select(d => d >= s_maxPositionalValues).All(full => full)))
                takesValue = false;
            var valueFits = takesValue;
            // After a `,` where nothing more is owed positionally, the names sort before everything else.
            bool flagAfterComma = valueFits && text[p - 1] == ',' && known.Count > 0
                && known.Select(s => s.Parameters.Count - filled <= 0).All(optional => optional);
            var items = new List<CompletionItem>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // After `not` only flags make sense, so columns and fields are not offered.
            if (!negated)
            {
                items.AddRange(ColumnCompletions(analysis, region, callee, named, replace));
                items.AddRange(UserFieldCompletions(analysis, signatures, named, replace));
            }
            // The values the next positional parameter lists.
            foreach (var signature in signatures.Where(sig => sig.Details is not null))
            {
                var index = PositionalParameter(signature, args, at, piped, null);
                if (index >= signature.Details!.Count)
                    continue;
                var (name, _, _) = signature.Details[index];
                acceptsModel |= signature.ModelParameters.Contains(name);
                // Values are dropped when none fit, but acceptsModel is still gathered from every
                // signature.
                items.AddRange(ParameterValueItems(analysis, signature, index, replace).Where(_ => valueFits));
            }
            // Where the next positional parameter is a function, a lambda taking its required parameters.
            foreach (var signature in signatures.Where(sig => sig.Details is not null))
            {
                var index = filled;
                if (index >= signature.Parameters.Count)
                    continue;
                var type = signature.Parameters[index].Item1;
                // Keys in seen carry a prefix ("fn", "!" or none), so a lambda, a flag and a named
                // parameter with the same text do not suppress one another. A given lambda type is
                // offered once across overloads.
                if (!type.StartsWith("fn(", StringComparison.Ordinal) || !seen.Add("fn" + type))
                    continue;
                // The inner parameter list is cut at the last ')', so parentheses inside parameter
                // types stay whole. For "fn(x, y)" this parses "x, y".
                var names = Signature.Parse(type[3..type.LastIndexOf(')')]).Parameters.Where(x => !x.Optional).Select(x => x.Name).ToList();
                var value = $"fn({string.Join(", ", names)}) =>";
                items.Add(new CompletionItem
                {
                    Label = value, Kind = CompletionKind.Snippet, Detail = type,
                    Documentation = $"The function `{signature.Label}` calls, as `{type}`.",
                    InsertText = $"fn({string.Join(", ", names.Select((n, i) => $"${{{i + 1}:{n}}}"))}) => $0", IsSnippet = true,
                    ReplaceSpan = replace, FilterText = "fn", SortText = "000"
                });
            }
            // The flags not yet written.
            foreach (var signature in signatures.Where(sig => sig.Details is not null))
            {
                var written = new HashSet<int>();
                PositionalParameter(signature, args, at, piped, written);
                for (int i = 0; i < signature.Details!.Count; i++)
                {
                    var (name, _, flag) = signature.Details![i];
                    if (!flag || written.Contains(i) || named.Contains(name)
                        || writtenArgs.Any(a => FlagName(a) == name) || !seen.Add("!" + name))
                        continue;
                    // A flag is written bare and sets `true`; after `not` it sets `false`.
                    foreach (var label in new[] {name})
                        items.Add(new CompletionItem
                        {
                            Label = label, Kind = CompletionKind.Keyword, Detail = "flag",
                            Deprecated = signature.DeprecatedParameters.Contains(name),
                            Documentation = $"Sets `{name}` to {(negated ? "false" : "true")} in `{signature.Label}`.",
                            ReplaceSpan = replace, FilterText = label, SortText = (flagAfterComma ? " " : "") + "01" + name,
                            ShowsSignature = true
                        });
                }
            }
            // The named parameters neither written nor filled positionally.
            foreach (var signature in signatures)
            {
                var groups = signature.ParameterGroups; // captions only: the names to offer are the signature's
                var written = new HashSet<int>();
                if (groups is null && signature.Details is not null)
                    PositionalParameter(signature, args, at, piped, written);
                for (int i = 0; i < signature.Parameters.Count; i++)
                {
                    var (type, choices) = signature.Parameters[i];
                    var name = ParameterName(type);
                    var group = groups?[i] ?? -1;
                    // Without an exact positional map, an ungrouped parameter is covered when
                    // fewer ungrouped parameters than filled come before it, and grouped ones are
                    // never covered. With groups [-1, 0, 0, -1] and filled 2, parameters 0 and 3
                    // are covered.
                    bool covered = groups is null && signature.Details is not null
                        ? written.Contains(i)
                        : group < 0 && (groups is null ? i : Enumerable.Range(0, i).Count(j => groups![j] < 0)) < filled;
                    // Once one name of a group is given, the others are not offered.
                    var inRun = group >= 0 && Enumerable.Range(0, groups!.Count).Any(j => groups[j] == group
                        && named.Contains(ParameterName(signature.Parameters[j].Item1)));
                    // Function parameters are offered as lambdas, and variadic `...` parameters
                    // cannot be named.
                    if (name.Length == 0 || type.StartsWith("fn(", StringComparison.Ordinal) || type.Split(':')[0].TrimEnd().EndsWith("...", StringComparison.Ordinal) || covered || inRun || named.Contains(name) || !seen.Add(name))
                        continue;
                    // Flags are offered bare above, so they appear as `name:` only in a record
                    // constructor.
                    if (!record && signature.Details is not null && i < signature.Details.Count && signature.Details[i].Item3)
                        continue;
                    var all = group >= 0 ? Enumerable.Range(0, groups!.Count).Where(j => groups[j] == group).Select(signature.Parameters.Select(x => x.Item1).ElementAt).ToList() : null;
                    items.Add(new CompletionItem
                    {
                        Label = name + ":", Kind = CompletionKind.Parameter,
                        Detail = all is not null ? signature.Highlights[i] : type,
                        Deprecated = signature.DeprecatedParameters.Contains(name),
                        Documentation = $"{(choices is not null ? $"{choices}\n\n" : "")}{(all is not null ? $"One of {ParameterList.Choices(all)} pass only one. " : "")}Named argument of `{signature.Label}`.",
                        InsertText = name + ": ", SuggestAgain = signature.ModelParameters.Contains(name) || (signature.Details is not null && i < signature.Details.Count && (signature.Details[i].Item2?.Count > 0 || signature.Details[i].Item3)),
                        ReplaceSpan = replace, FilterText = name,
                        SortText = (flagAfterComma ? " " : "") + (signature.DeprecatedParameters.Contains(name) ? "09" : "00") + i.ToString("D2"),
                        ShowsSignature = true
                    });
                }
            }
            return items;
        }
    }
}
