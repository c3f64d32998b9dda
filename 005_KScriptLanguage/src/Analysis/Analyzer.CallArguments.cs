/*
 * Checks a call's arguments against the declarations of the function it calls. Each argument
 * becomes a shape (piped, named, bare word, plain value, or a value after a named one), and
 * BindingPlan.Choose uses those shapes to pick a signature and bind arguments to slots. The plan's
 * problems are then reported as diagnostics, and each bound argument gets checks that depend on
 * its role. Unknown parameter names end the work early. The method removes arguments from
 * pendingBare once their bare word has been dealt with here, and the two helpers at the end are
 * called only from the binding loop.
 */
using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>Named arguments against a function's own declaration, in the matcher's coordinates.</summary>
    /// <param name="display">The name as written, for diagnostics.</param>
    /// <param name="args">Every argument of the call.</param>
    /// <param name="piped">The number of piped values ahead of the arguments; they take the first places in the matcher's indexing.</param>
    private bool CheckNamedArguments(string display, IReadOnlyList<ArgumentNode> args, int piped, List<List<ParameterSlot>> signatures, ExpressionRegion region, TextSpan callSpan)
    {
        // Empty expressions the parser invented are arguments to neither the matcher
        // nor the post-match checks below.
        args = args.Where(a => a.Name is not null || ((a.Value as ErrorNode)?.Span.Length ?? 1) > 0).ToList();
        // This count is taken after the parser's empty error arguments are filtered out, so they
        // are never counted.
        argumentCall = (display, callSpan, args.Count);
        // When no argument is named and no signature has grouped parameters, the count,
        // missing-value and group checks at the end are skipped, and the method returns false.
        var namedSignatures = args.Any(a => a.Name is not null) || signatures.Any(s => s.Any(p => p.InGroup));
        var shapes = new List<ArgumentShape>();
        // Piped values take indices 0 to piped-1, so shapes lines up with the matcher's indexing.
        // With one piped value and arguments a and b, shapes is [Piped, a, b] and args[i] is
        // shapes[i + 1].
        for (var p = 0; p < piped; p++)
        {
            shapes.Add(new(ArgumentForm.Piped, null, null, false, false));
        }
        var afterNamed = false;
        foreach (var a in args)
        {
            // A bare word is read only for arguments still waiting in pendingBare. The tuple holds
            // the word, whether it is negated, and its node.
            var word = pendingBare.Contains(a) ? BareWord(a) : null;
            if (a.Name is not null)
            {
                afterNamed = true;
                // A named argument keeps its value's word only when that word is a bare word that
                // is not negated.
                shapes.Add(new(ArgumentForm.Named, a.Name, word is ({ } w, false, _) ? w : null, false, false));
            }
            else if (word is (var bare, var negated, _))
            {
                // A bare word records whether a named argument came before it. ReportNotAValue
                // later treats such a word as an enum word only.
                shapes.Add(new(ArgumentForm.Bare, null, bare, negated, afterNamed));
            }
            else
            {
                // After the first named argument, ordinary values are shaped as Late, not Value.
                shapes.Add(new(afterNamed ? ArgumentForm.Late : ArgumentForm.Value, null, null, false, false));
            }
        }
        // A bare word that names something in scope passes as that value.
        bool TypeInferable(int argument, int slot) =>
            argument >= piped && argument - piped < args.Count && BareWord(args[argument - piped]) is { Negated: false } word
            && region.Scope?.Lookup(word.Name, region.Source.ToSource(word.Node.Span.Start)) is not null;
        // Choose returns the index of the chosen signature and its binding plan. The Infers
        // callback lets a bare word that names something in scope count as a value.
        var (group, plan) = BindingPlan.Choose(
            signatures.Select(s => s.Select(p => p.Plan).ToList()).Cast<IReadOnlyList<BindingSlot>>().ToList(),
            shapes,
            new() { Infers = TypeInferable });
        var parameters = signatures[group];
        var unmatchedNames = plan.Problems.Where(p => p.Kind == BindingProblemKind.UnknownName).ToList();
        if (unmatchedNames.Count > 0)
        {
            // Suggestions are drawn from every signature, not just the chosen one, with variadic
            // parameters left out and repeated names listed once.
            var known = signatures.SelectMany(s => s).Where(p => !p.Variadic).Select(p => p.Name).Distinct().ToList();
            foreach (var name in unmatchedNames)
            {
                var given = Arg(name.Argument)!;
                // When RetiredMembers.Argument returns something for this name, no KS5007 is
                // reported for it here.
                if (RetiredMembers.Argument(display, given.Name) is not null)
                {
                    continue;
                }

                var span = region.Source.ToSource(given.NameSpan);
                var suggestion = Spelling.Closest(given.Name!, known);
                Report(span, DiagnosticSeverity.Error, "KS5007",
                    display + " has no parameter named '" + given.Name + "'."
                    + (suggestion is not null ? " Did you mean '" + suggestion + "'?" : string.Empty)
                    + (known.Count > 0 ? " Its parameters are: " + string.Join(", ", known) + "." : " " + display + " takes no named arguments."),
                    suggestion is null
                        ? null
                        : new[] { new QuickFix("Change to " + suggestion, new[] { new TextChange(span, suggestion) }) });
            }
            // Only when every unknown name has a close spelling are all of them taken out of
            // pendingBare. If even one has no suggestion, they all stay pending.
            if (unmatchedNames.All(cs => Spelling.Closest(Arg(cs.Argument)!.Name!, known) is not null))
            {
                foreach (var problem in unmatchedNames.ToList())
                {
                    pendingBare.Remove(Arg(problem.Argument)!);
                }
            }
            // Returning here skips the binding checks and every count check below.
            return true;
        }
        var unusable = plan.Problems.Where(p => p.Kind == BindingProblemKind.NotAValue).Select(p => p.Argument).ToHashSet();
        // The key is the repeating argument's index. Its problem's First field holds the index of
        // the argument that gave the parameter earlier.
        var conflict = plan.Problems.Where(p => p.Kind == BindingProblemKind.GivenTwice).ToDictionary(p => p.Argument);
        var conflictsWith = plan.Problems.Where(p => p.Kind == BindingProblemKind.GivenTwice).Select(p => p.Argument).ToHashSet();
        Dictionary<int, ArgumentNode> byPosition = new();
        foreach (var unpassable in plan.Problems.Where(p => p.Kind == BindingProblemKind.PositionalOnly))
        {
            var given = Arg(unpassable.Argument);
            if (given is not null)
            {
                // The quick fix deletes from the start of the name to the start of the value, so
                // "f: g" becomes "g".
                Report(region.Source.ToSource(given.NameSpan), DiagnosticSeverity.Error, "KS5008",
                    ParameterList.CallbackByName(display, SlotAt(unpassable.Slot)?.FunctionSignature),
                    new[] { new QuickFix("Pass the function in its place", new[] { new TextChange(region.Source.ToSource(new TextSpan(given.NameSpan.Start, given.Value.Span.Start - given.NameSpan.Start)), string.Empty) }) });
            }
        }
        foreach (var binding in plan.Bindings)
        {
            var given = Arg(binding.Argument);
            var shape = shapes[binding.Argument];
            if (conflict.TryGetValue(binding.Argument, out var first))
            {
                var earlier = Arg(first.First);
                var repeated = given!.Name ?? shape.Word ?? SlotAt(binding.Slot)?.Name;
                string message;
                // An earlier index below piped has no argument node, so the parameter was first
                // filled by the piped value.
                if (earlier is null && first.First >= 0 && first.First < piped)
                {
                    message = "'" + repeated + "' is already given as argument 1 (the piped value).";
                }
                else if (earlier is null || shapes[first.First].Form != ArgumentForm.Value)
                {
                    message = "'" + repeated + "' is given twice.";
                }
                else
                {
                    message = $"'{repeated}' is already given as argument {binding.Slot + 1}.";
                }
                // The diagnostic underlines just the name when there is one, otherwise the whole
                // argument.
                Report(region.Source.ToSource(given.Name is not null ? given.NameSpan : given.Span), DiagnosticSeverity.Error, "KS5008", message);
                pendingBare.Remove(given);
            }
            else
            {
                if (binding.Position >= 0)
                {
                    // Positions feed CheckGroups. TryAdd keeps the first argument bound at each
                    // position.
                    byPosition.TryAdd(binding.Position, given!);
                }
                // Arguments bound to the Rest role, and piped values, skip all the checks for a
                // single slot.
                if (given is not null && binding.Role != BindingRole.Rest)
                {
                    var collide = SlotAt(binding.Slot);
                    // A positional value that lands on a parameter another argument also fills is
                    // reported as one that must be passed by name.
                    if (conflictsWith.Contains(binding.Argument) && collide is { } grouped
                        && shape.Form is ArgumentForm.Value or ArgumentForm.Late)
                    {
                        Report(region.Source.ToSource(given.Span), DiagnosticSeverity.Error, "KS5008",
                            $"{display} takes '{grouped.Name}' by name, as one of a group: write {grouped.Name}: and the value.");
                        continue;
                    }
                    if (unusable.Contains(binding.Argument))
                    {
                        ReportNotAValue(display, given, shape, collide, parameters, region);
                    }
                    else
                    {
                        // An argument waiting in pendingDots is handed to ClaimDotArgument instead
                        // of going through the role checks.
                        if (collide is { } dotSlot && pendingDots.ContainsKey(given))
                        {
                            ClaimDotArgument(display, given, dotSlot, region);
                            continue;
                        }
                        switch (binding.Role)
                        {
                            case BindingRole.Flag:
                                pendingBare.Remove(given);
                                // This looks for a flag parameter named as the plural of the word.
                                // For the word "day", that is a flag named "days".
                                var otherParameter = parameters.FirstOrDefault(p => p.Flag && p.Name == shape.Word + "s").Name;
                                // A flag written for a parameter that is not a flag is an error
                                // only when that parameter needs a value of a specific kind. The
                                // quick fix to the plural is offered only when the word is not
                                // negated.
                                if (collide is { Flag: false } flagSlot &&
                                    (otherParameter is not null ||
                                     flagSlot.IsEnum ||
                                     flagSlot.TypeName is not null ||
                                     flagSlot.NonEmptyText ||
                                     flagSlot.Type is "number" or "int" or "float" or "string"))
                                {
                                    var span = region.Source.ToSource(given.Span);
                                    Report(span, DiagnosticSeverity.Error, "KS5008",
                                        otherParameter is not null
                                            ? $"'{shape.Word}' picks one {shape.Word}, so it needs a value: {shape.Word}: 0. For every {shape.Word}, write {otherParameter}."
                                            : $"'{shape.Word}' isn't a true/false parameter of {display}, so it can't be written as a flag. Give it a value: {shape.Word}: ...",
                                        otherParameter is not null && !shape.Negated ? new[] { new QuickFix("Change to " + otherParameter, new[] { new TextChange(span, otherParameter) }) } : null);
                                }
                                break;
                            case BindingRole.Inferred:
                                pendingBare.Remove(given);
                                if (collide is { } typeSlot)
                                {
                                    NoteExpected(given, typeSlot, region);
                                    // ClaimTyped runs only when CheckTypeWords returns false.
                                    if (!CheckTypeWords(given, typeSlot, region))
                                    {
                                        ClaimTyped(given, typeSlot, region, display);
                                    }
                                }
                                break;
                            case BindingRole.Text:
                                pendingBare.Remove(given);
                                // A Text binding always holds an identifier here, so the cast is
                                // taken as given. Its model is claimed only when it is not Late
                                // and the slot accepts a model.
                                TryPatternLiteral((IdentifierNode)given.Value, region, null, true);
                                if (shape.Form != ArgumentForm.Late && collide is { AcceptsModel: true } textSlot)
                                {
                                    ClaimTyped(given, textSlot, region, display);
                                }
                                break;
                            default:
                                // Ordinary values go through the expectation, flag-literal,
                                // enum-literal, type and enum-item checks in this order.
                                if (collide is { } valueSlot)
                                {
                                    NoteExpected(given, valueSlot, region);
                                    CheckFlagLiteral(given, valueSlot, region);
                                    CheckEnumLiteral(display, given, valueSlot, region);
                                    ClaimTyped(given, valueSlot, region, display);
                                    ResolveEnumItems(display, given, valueSlot, region);
                                }
                                break;
                        }
                    }
                }
            }
        }

        if (!namedSignatures)
        {
            return false;
        }

        // Too many arguments is reported once, and the method then returns without reporting slots
        // or missing values. With 2 parameters and 3 arguments the message reads "takes at most 2
        // arguments, but 3 were given."
        var extra = plan.Problems.FirstOrDefault(p => p.Kind == BindingProblemKind.TooMany);
        if (extra is not null)
        {
            var maximum = parameters.Count;
            Report(callSpan, DiagnosticSeverity.Error, "KS5004",
                $"{display} takes at most {maximum} argument{(maximum == 1 ? string.Empty : "s")}, but {extra.Count} {(extra.Count == 1 ? "was" : "were")} given.");
            return true;
        }
        foreach (var unbound in plan.Problems.Where(p => p.Kind == BindingProblemKind.NoSlotLeft))
        {
            Report(region.Source.ToSource(Arg(unbound.Argument)!.Span), DiagnosticSeverity.Error, "KS5004",
                $"{display} has no parameter left for this argument.");
        }
        // All missing names go into one diagnostic on the call, for example "needs a value for 'a'
        // and 'b'."
        var missingNames = plan.Problems.Where(p => p.Kind == BindingProblemKind.Missing).Select(p => p.Name).ToList();
        if (missingNames.Count > 0)
        {
            Report(callSpan, DiagnosticSeverity.Error, "KS5004",
                $"{display} needs a value for {string.Join(" and ", missingNames.Select(m => "'" + m + "'"))}.");
        }
        CheckGroups(display, parameters, byPosition, region, callSpan);
        return true;

        // The piped values come first in the matcher's indexing and have no argument node.
        ArgumentNode? Arg(int index) => index >= piped ? args[index - piped] : null;

        // SlotAt returns null for a negative slot or one past the chosen signature, so callers
        // test for null instead of indexing.
        ParameterSlot? SlotAt(int index) => index >= 0 && index < parameters.Count ? parameters[index] : null;
    }

    /// <summary>KS6024's receiver: a yes/no option is written as its own word, a flag.</summary>
    private void CheckFlagLiteral(ArgumentNode a, ParameterSlot slot, ExpressionRegion region)
    {
        // This warns only in code files, and only for a named boolean literal passed to a flag
        // parameter.
        if (!IsCodeFile || !slot.Flag || a.Name is null || a.Value is not LiteralNode { Kind: LiteralKind.Bool } boolean)
        {
            return;
        }
        // Naming the flag states its own value, so the same option has exactly
        // one way to be written either way.
        var flag = boolean.Value == "true" ? a.Name : "not " + a.Name;
        // The span runs from the name to the end of the value, so "verbose: false" is replaced
        // whole by "not verbose".
        var span = region.Source.ToSource(TextSpan.FromBounds(a.NameSpan.Start, a.Value.Span.End));
        Report(span, DiagnosticSeverity.Warning, "KS6024",
            $"'{a.Name}' is a yes/no option, so write it as a flag: {flag}. A flag on its own means true, and not in front means false.",
            new[] { new QuickFix("Write " + flag, new[] { new TextChange(span, flag) }) });
    }

    /// <summary>
    /// An argument no parameter takes as a value: an enum word, or a bare word that is
    /// a close spelling of one of the signature's parameters (KS5007).
    /// </summary>
    private void ReportNotAValue(string display, ArgumentNode a, ArgumentShape shape, ParameterSlot? slot, List<ParameterSlot> signature, ExpressionRegion region)
    {
        // A named argument, or a word after one, can only be an enum word.
        if (shape.Form == ArgumentForm.Named || shape.AfterNamed)
        {
            // For a named slot the word is resolved as an enum word. With no slot nothing is
            // reported here.
            if (slot is { } named)
            {
                ResolveEnumWord(display, a, named, shape.Word, region);
            }
            return;
        }
        // A positional word on an enum slot is also treated as an enum word.
        if (slot is { IsEnum: true } enumSlot)
        {
            ResolveEnumWord(display, a, enumSlot, shape.Word, region);
            return;
        }

        // The near-miss must be a parameter that can be named: variadics and
        // positional-only parameters can't.
        var suggestion = Spelling.Closest(shape.Word!, signature.Where(p => !p.Variadic && !p.PositionalOnly).Select(p => p.Name));
        // A suggestion is reported only when a close spelling exists. Otherwise the argument is
        // left in pendingBare.
        if (suggestion is not null)
        {
            pendingBare.Remove(a);
            // The replacement covers only the word's node, so a "not" in front of it is kept.
            var span = region.Source.ToSource(BareWord(a)!.Value.Node.Span);
            Report(span, DiagnosticSeverity.Error, "KS5007",
                $"{display} has no flag '{shape.Word}'. Did you mean '{suggestion}'?",
                new[] { new QuickFix("Change to " + suggestion, new[] { new TextChange(span, suggestion) }) });
        }
    }
}
