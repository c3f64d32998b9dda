/*
 * Covers the analysis of deprecation warnings, derived type names, doc-comment mentions and the
 * dot forms (`.word`, `.member`, `.member = x`). For a dot, the code decides whether it picks an
 * enum word or reaches a member of an owner. Owners are found by OwnerAt, which searches the loop
 * items around an offset, innermost first, and then the implicit `this`. AnalyzeDot either
 * analyzes the dot on an owner at once or parks it in unclaimedDots. The ClaimDot overloads and
 * ClaimDotArgument later settle a parked or pending dot against an expected enum, word list or
 * parameter slot. claimedDots is keyed by source offset so that each dot is settled only once, and
 * DotSlots, DotShapes, DotTargets and References record the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    private void ReportDeprecatedCall(CallableInfo callable, string display, TextSpan nameSpan, IReadOnlyList<ArgumentNode> args, int piped, ExpressionRegion region)
    {
        // The callable itself is reported first. The argument walk below only runs when some
        // signature has at least one deprecated parameter.
        ReportDeprecated(callable.Deprecated, display, nameSpan, nameSpan);
        if (args is null || !callable.Signatures.Any(s => s.Parameters.Any(p => p.Deprecated is not null))) return;
        // Named lookups search the parameters of every signature, because a name means the same
        // parameter whichever overload matches.
        ParameterInfo? Named(string name) => callable.Signatures.SelectMany(s => s.Parameters).FirstOrDefault(p => p.Name == name && p.Deprecated is not null);
        // Positional counting starts after the piped values. For example, with piped = 1 the first
        // written positional argument lines up with parameter index 1.
        var position = piped;
        var namedSeen = false;
        foreach (var arg in args)
        {
            if (arg.Name is not null)
            {
                namedSeen = true;
                if (Named(arg.Name) is { } named)
                {
                    var span = region.Source.ToSource(arg.NameSpan);
                    ReportDeprecated(named.Deprecated, $"The '{arg.Name}' parameter of {display}", span, span);
                }
                continue;
            }
            // A bare word that names a flag parameter counts as that flag rather than as a
            // positional value, so it does not advance position.
            if (BareWord(arg) is (var word, _, var identifier) && Named(word) is { IsFlag: true } flag)
            {
                var span = region.Source.ToSource(identifier!.Span);
                ReportDeprecated(flag.Deprecated, $"The '{word}' flag of {display}", span, span);
                continue;
            }
            // Positions can be trusted only before the first named argument and only when there is
            // a single signature; with overloads the index could point at different parameters.
            if (!namedSeen && callable.Signatures.Count == 1)
            {
                var parameters = callable.Signatures[0].Parameters;
                // Variadic parameters are skipped. The last span is null here, unlike the named
                // and flag cases, which pass the name span.
                if (position < parameters.Count && !parameters[position].Variadic && parameters[position].Deprecated is not null)
                    ReportDeprecated(parameters[position].Deprecated, $"The '{parameters[position].Name}' parameter of {display}", region.Source.ToSource(arg.Span), null);
            }
            position++;
        }
    }

    private void ReportDeprecatedElement(MarkupElement e, ElementInfo info)
    {
        // For each deprecated attribute, the second span is passed only when its RenameTo target
        // is a known attribute of the element and the element does not already carry that target.
        ReportDeprecated(info.Deprecated, $"<{e.Name}>", e.NameSpan, e.NameSpan);
        foreach (var attribute in e.Attributes)
            if (info.GetAttribute(attribute.Name)?.Deprecated is { } deprecated)
                ReportDeprecated(deprecated, $"The '{attribute.Name}' attribute of <{e.Name}>", attribute.NameSpan,
                    deprecated.RenameTo is not null && info.GetAttribute(deprecated.RenameTo) is not null && e.GetAttribute(deprecated.RenameTo) is null ? attribute.NameSpan : null);
    }

    private bool CheckDerivedType(string text, TextSpan span)
    {
        // The base name is computed before the parse check, but it is used only if the text parses
        // as a type.
        var name = TypeBase(text);
        if (TypeRef.Parse(text) is null)
        {
            Report(span, DiagnosticSeverity.Error, "KS3006", $"'{text}' isn't a type. Write a name such as string, Post.fields or draft|live, with [] for a list and ? to allow null.");
            return false;
        }
        // The derived-type registry checks the name at this position. Any message it returns is
        // reported as-is and makes the check fail.
        var problem = result.RootScope.Derived.Problem(name, span.Start);
        if (problem is not null)
        {
            Report(span, DiagnosticSeverity.Error, "KS3006", problem);
            return false;
        }
        return true;
    }

    private void ReferenceDerivedType(string text, TextSpan span)
    {
        // Part offsets are relative to the text, so they map onto the source only when the span
        // covers exactly the text. A span of a different length, such as one with escapes or
        // trimmed spacing, records nothing.
        if (span.Length != text.Length) return;
        foreach (var part in result.RootScope.Derived.Parts(text, span.Start))
        {
            var partSpan = new TextSpan(span.Start + part.Start, part.Length);
            if (part.Type is not null)
            {
                // Only types without a source path get a reference here.
                if (part.Type.SourcePath is null) result.References.Add(new SymbolReference(part.Type, partSpan, false, false));
            }
            else
            {
                // A field part is recorded both as a named column, using its declared type or else
                // its shape's display, and as a field reference.
                result.NamedColumns.Add(new NamedColumn(partSpan, part.Field.Name, part.Owner, "field",
                    part.Field.DeclaredType ?? part.Field.Shape?.Display(), part.Field.Declaration));
                ReferenceField(part.Field, partSpan, false);
            }
        }
    }

    private void LinkDocMentions()
    {
        // The second argument is true when the markup is in code syntax.
        foreach (var mention in DocComment.MentionsIn(source.Text, result.Markup.Syntax == SourceSyntax.Code))
        {
            var symbol = result.ScopeAt(mention.Start).Lookup(mention.Name, mention.Start, true);
            // This condition accepts only imports, constants and functions. Other kinds of symbol
            // named in a doc comment are left unlinked.
            if (symbol is not null and not { Kind: not (SymbolKind.Import or SymbolKind.Constant or SymbolKind.Function) })
            {
                if (mention.Member is not null)
                {
                    // A `Name.Member` mention links only through an import that has that member.
                    // Otherwise nothing is recorded, not even the base name.
                    if (symbol.Kind == SymbolKind.Import && symbol.Members.TryGetValue(mention.Member, out var member))
                    {
                        result.References.Add(new SymbolReference(symbol, new TextSpan(mention.Start, mention.Name.Length), false, false) { InDocComment = true });
                        result.References.Add(new SymbolReference(member, new TextSpan(mention.MemberStart, mention.Member.Length), false, false) { InDocComment = true });
                    }
                }
                else result.References.Add(new SymbolReference(symbol, new TextSpan(mention.Start, mention.Name.Length), false, false) { InDocComment = true });
            }
        }
    }

    private static TypeShape? ThisAt(Scope? scope, int offset)
        => scope?.Lookup("this", offset, false)?.Shape;

    /// <summary>
    /// Keeps loop items whose span contains the offset, both ends included. Sorting by span length
    /// puts the innermost loop first.
    /// </summary>
    private List<Symbol> LoopItemsAt(int offset)
        => loopItems.Values.Where(l => l.Span.Start <= offset && offset <= l.Span.End)
            .OrderBy(l => l.Span.Length).Select(l => l.Item).ToList();

    /// <summary>
    /// The search runs in stages from certain to loose. First comes a loop item whose known members
    /// include the name, then `this` under the mode's rule. After that, Maybe and Any accept a loop
    /// item with no known members. Last, Any falls back to the innermost loop or else `this`.
    /// </summary>
    private (TypeShape shape, Symbol? item)? OwnerAt(Scope scope, int offset, string name, OwnerMode mode)
    {
        var loops = LoopItemsAt(offset);
        var self = ThisAt(scope, offset);
        foreach (var loop in loops)
            if (Holds(loop.Shape, name) == true) return (loop.Shape!, loop);
        // Outside Has mode, a `this` with no known members accepts any name, through HasDotMember.
        if (self is not null && (mode != OwnerMode.Has ? HasDotMember(self, name) : Holds(self, name) == true))
            return (self, null);
        if (mode == OwnerMode.Has) return null;
        foreach (var loop in loops)
            if (Holds(loop.Shape, name) is null) return (loop.Shape ?? TypeShape.Unknown, loop);
        if (mode == OwnerMode.Maybe) return null;
        if (loops.Count > 0) return (loops[0].Shape ?? TypeShape.Unknown, loops[0]);
        return self is null ? null : (self, null);
    }

    private AssignmentNode? OnLoopItem(AssignmentNode? assign, ExpressionRegion region, Scope scope)
    {
        if (assign is null || region.Parse is null) return null;
        var target = assign.Target;
        string? name = null;
        // Walks from the assignment target down to its root. Since each member overwrites name,
        // name ends as the member nearest the root. For `.a.b = x`, name ends as "a".
        while (target is MemberNode or IndexNode)
        {
            if (target is MemberNode m) name = m.Name;
            target = target is MemberNode mm ? mm.Target
                : ((IndexNode)target).Target;
        }
        // Only an implicit `this`, shown by its zero-length span, with at least one member
        // qualifies. An explicitly written `this` is left alone.
        if (target is not IdentifierNode { Name: "this" } identifier || target.Span.Length != 0 || name is null) return null;
        var at = region.Source.ToSource(identifier.Span.Start);
        // Rewriting applies only when the owner is a loop item. A `this` owner returns null, and
        // the assignment stays as it was.
        if (OwnerAt(scope, at, name, OwnerMode.Any) is not (_, Symbol symbol)) return null;
        var item = new VariableNode { Name = symbol.Name, Span = identifier.Span };
        return new AssignmentNode
        {
            Name = symbol.Name, NameSpan = identifier.Span,
            Target = Retarget(assign.Target, item), Operator = assign.Operator,
            Value = assign.Value, Span = assign.Span
        };
    }

    /// <summary>
    /// Rebuilds the member and index chain with the implicit `this` replaced by the loop variable.
    /// Every other node is shared unchanged.
    /// </summary>
    private static ExprNode Retarget(ExprNode node, VariableNode item)
        => node switch
        {
            IdentifierNode { Name: "this" } when node.Span.Length == 0 => item,
            MemberNode m => new MemberNode { Target = Retarget(m.Target, item), Name = m.Name, NameSpan = m.NameSpan, NullSafe = m.NullSafe, Span = m.Span },
            IndexNode i => new IndexNode { Target = Retarget(i.Target, item), Index = i.Index, Span = i.Span },
            _ => node
        };

    private List<TypeShape> OwnersAt(Scope scope, int offset)
    {
        // Loop shapes with no known members are dropped, because they give nothing to pick from.
        // `this` is appended last, after the loops from innermost outward.
        var owners = LoopItemsAt(offset).Select(l => l.Shape).Where(s => s is not null && (s.Fields.Count > 0 || s.Methods.Count > 0)).ToList();
        var self = ThisAt(scope, offset);
        if (self is not null) owners.Add(self);
        return owners!;
    }

    /// <summary>
    /// Three-valued: null means the shape's members are unknown, which is different from false,
    /// meaning known members that lack the name.
    /// </summary>
    private bool? Holds(TypeShape? shape, string name)
    {
        if (shape is null || (shape.Fields.Count == 0 && shape.Methods.Count == 0)) return null;
        return shape.Fields.ContainsKey(name) || shape.Methods.ContainsKey(name) || result.DeclaredMethod(shape, name) is not null;
    }

    private bool HasDotMember(TypeShape self, string name)
        => (self.Fields.Count == 0 && self.Methods.Count == 0)
            || self.Fields.ContainsKey(name) || result.DeclaredMethod(self, name) is not null || self.Methods.ContainsKey(name);

    private void AnalyzeDot(LambdaNode dot, ExpressionRegion region, Scope scope)
    {
        var at = region.Source.ToSource(dot.Span.Start);
        // A dot already claimed at this offset, for example as an enum word, is not analyzed again
        // as a member access.
        if (claimedDots.Contains(at)) return;
        // A bare `.name` takes only an owner that may have the member (Maybe). Any other dot form
        // accepts any owner at all.
        if (OwnerAt(scope, at, dot.DotName!, dot.IsBareDot ? OwnerMode.Maybe : OwnerMode.Any) is (var self, _))
            AnalyzeOnThis(dot, region, scope, self);
        else unclaimedDots[at] = (dot, region, scope);
    }

    private void AnalyzeOnThis(LambdaNode dot, ExpressionRegion region, Scope scope, TypeShape self)
    {
        // The body's dot method calls are rewritten first, and the owner shape is passed as the
        // lambda's sole implicit input.
        var lambda = new LambdaNode { Body = ExpressionParser.DotMethodCalls(dot.Body), Span = dot.Span };
        lambda.Parameters.AddRange(dot.Parameters);
        AnalyzeLambda(lambda, region, scope, [self]);
        result.DotShapes[dot] = null;
        var at = region.Source.ToSource(dot.Span.Start);
        // The slot keeps the chosen owner plus every other owner in view, so alternatives stay
        // available.
        result.DotSlots[at] = new DotSlot(null, null, self, false, OwnersAt(scope, at).Where(o => !ReferenceEquals(o, self)).ToList());
        // Compares against TypeShape.Unknown for shapeless loops, matching what OwnerAt returns
        // for them. The matching loop item is marked as bound.
        var item = LoopItemsAt(at).FirstOrDefault(item => ReferenceEquals(item.Shape ?? TypeShape.Unknown, self));
        if (item is not null) boundVariables.Add(item);
    }

    private bool ClaimDot(ExprNode node, string? type, DecodedText source, Scope? scope, int offset, string? context = null)
    {
        if (node is not LambdaNode { DotName: not null } dot || type is null) return false;
        var at = source.ToSource(dot.Span.Start);
        // With no scope given, the dot's parked scope is used and lookups run at int.MaxValue,
        // that is from the end of the scope.
        var lookup = scope ?? (unclaimedDots.TryGetValue(at, out var deferred) ? deferred.Scope : null);
        var named = scope is not null ? EnumOf(type, scope, offset) : EnumOf(type, lookup, int.MaxValue);
        if (named is null) return false;
        // A slot that already holds a member owner, and is not marked as a function slot, counts
        // as handled.
        if (result.DotSlots.TryGetValue(at, out var slot) && slot.Owner is not null && !slot.Item) return true;
        // When a bare dot names no enum word but an owner has that member, the member reading wins
        // and the dot is left unclaimed.
        if (RecordTakes(dot, named.EnumValues, lookup ?? result.ScopeAt(at), at)) return false;
        // A failed Add means another caller already claimed this dot, so it is still reported as
        // handled.
        if (!claimedDots.Add(at)) return true;
        unclaimedDots.Remove(at);
        CheckDotWord(dot, named.Name, named.EnumValues, named, source, context);
        return true;
    }

    private bool ClaimDot(ExprNode node, TypeShape? expected, ExpressionRegion region)
    {
        if (node is not LambdaNode { DotName: not null } dot || expected?.ValueChoices is not { Count: > 0 } words) return false;
        var at = region.Source.ToSource(dot.Span.Start);
        if (result.DotSlots.TryGetValue(at, out var slot) && slot.Owner is not null && !slot.Item) return true;
        if (RecordTakes(dot, words, result.ScopeAt(at), at)) return false;
        if (!claimedDots.Add(at)) return true;
        unclaimedDots.Remove(at);
        var scope = result.ScopeAt(at);
        // The enum symbol is taken from the shape itself, then from its spelling, then from the
        // first visible enum whose values match the words in the same ordinal order.
        var named = expected.Enum ?? (expected.Spelling is not null ? EnumOf(expected.Spelling, scope, at) : null)
            ?? scope.VisibleAt(at, false).FirstOrDefault(s => s.EnumValues is not null && s.EnumValues.SequenceEqual(words, StringComparer.Ordinal));
        CheckDotWord(dot, named?.Name ?? expected.Spelling ?? expected.Display(), words, named, region.Source, null);
        return true;
    }

    private bool RecordTakes(LambdaNode dot, IReadOnlyList<string> words, Scope scope, int at)
        => dot.IsBareDot && !words.Contains(dot.DotName!, StringComparer.Ordinal)
            && OwnerAt(scope, at, dot.DotName!, OwnerMode.Has) is not null;

    private Symbol? EnumOf(string type, Scope? scope, int offset)
    {
        // Strips the optional marker and type arguments, so "Status?" becomes "Status". Empty
        // names, lists and built-in names never resolve to an enum.
        var name = TypeInference.WithoutTypeArguments(TypeText.WithoutOptional(type ?? string.Empty).Trim());
        if (name.Length == 0 || TypeText.IsList(name) || IsBuiltInTypeName(name)) return null;
        var symbol = scope?.Lookup(name, offset, false) ?? result.RootScope.Lookup(name, int.MaxValue, false);
        return symbol?.EnumValues is null ? null : symbol;
    }

    private void CheckDotWord(LambdaNode dot, string typeName, IReadOnlyList<string> words, Symbol? named, DecodedText source, string? context)
    {
        var span = source.ToSource(dot.Span);
        var dotSpan = source.ToSource(dot.DotNameSpan);
        // The slot records the allowed words before any check, so the word list stays available
        // whether the dot is valid or not.
        result.DotSlots[span.Start] = new DotSlot(words, named);
        if (named is not null)
            result.DotShapes[dot] = TypeInference.EnumMember(named);
        // Only a bare `.word` can stand for an enum value. A dot with a body or parameters is an
        // error, and the message suggests the first allowed word.
        if (!dot.IsBareDot)
        {
            Report(span, DiagnosticSeverity.Error, "KS5012", $"This takes {typeName}: write one of its values, such as .{words.FirstOrDefault()}.");
            return;
        }
        if (words.Contains(dot.DotName!, StringComparer.Ordinal))
        {
            if (named is not null)
                result.References.Add(new SymbolReference(named, dotSpan, false, false));
            result.DotTargets.Add((span, typeName + "." + dot.DotName, named));
            return;
        }
        // An unknown word gets an error listing every allowed value, plus a fix suggested from the
        // same word list.
        Report(dotSpan, DiagnosticSeverity.Error, "KS5012", $"{typeName} has no '{dot.DotName}'. Use one of: {string.Join(", ", words)}." + (context is not null ? " " + context : string.Empty), SuggestFix(dotSpan, dot.DotName!, words, n => n));
    }

    private void ClaimDotArgument(string display, ArgumentNode a, ParameterSlot slot, ExpressionRegion region)
    {
        // Only a dot parked for this exact argument is handled. Removing it here means the
        // argument is processed once.
        if (!pendingDots.Remove(a, out var pending)) return;
        var (dot, scope) = pending;
        var at = region.Source.ToSource(dot.Span.Start);
        claimedDots.Add(at);
        var type = slot.Type;
        // Native enum parameters take bare words, so `.word` gets a KS5009 error with a fix that
        // replaces the whole dot span with the word alone.
        if (slot.IsEnum && !slot.ScriptParameter && dot.IsBareDot)
        {
            result.DotSlots[at] = new DotSlot(null, null);
            var span = region.Source.ToSource(dot.Span);
            Report(span, DiagnosticSeverity.Error, "KS5009", $"'{slot.Name}' of {display} takes its words bare, without the dot: {dot.DotName}.",
                [new QuickFix("Change to " + dot.DotName, [new TextChange(span, dot.DotName!)])]);
            return;
        }
        // The chain below is tried in order: a member that overrides an enum word, an enum word, a
        // list of enum words, a member of an owner for an untyped slot, a function value, any
        // owner, and finally a missing-type report.
        if ((EnumOf(type, scope, at) is { } named) && RecordTakes(dot, named.EnumValues, scope, at)
            && OwnerAt(scope, at, dot.DotName!, OwnerMode.Has) is { } owner)
        {
            AnalyzeOnThis(dot, region, scope, owner.shape);
        }
        else if (EnumOf(type, scope, at) is { } namedNow)
            CheckDotWord(dot, namedNow.Name, namedNow.EnumValues, namedNow, region.Source, null);
        else if (TypeText.ItemOf(type ?? string.Empty) is { } item && EnumOf(item, scope, at) is { } elementNamed)
        {
            var span = region.Source.ToSource(dot.Span);
            Report(span, DiagnosticSeverity.Error, "KS5012", $"'{slot.Name}' takes a list of {elementNamed.Name}: write them in brackets, [.{(dot.IsBareDot ? dot.DotName : elementNamed.EnumValues.FirstOrDefault())}].");
        }
        else if (MayTakeFunction(slot) && dot.DotName is not null && OwnerAt(scope, at, dot.DotName, OwnerMode.Maybe) is { } member)
            AnalyzeOnThis(dot, region, scope, member.shape);
        else if (TakesFunction(slot))
        {
            // A function slot records an Unknown owner with the fourth flag set, which ClaimDot
            // treats as not yet owned. The dot is then analyzed as a plain lambda with no implicit
            // input.
            result.DotSlots[at] = new DotSlot(null, null, TypeShape.Unknown, true);
            AnalyzeLambda(dot, region, scope, null);
        }
        else if (OwnerAt(scope, at, dot.DotName!, OwnerMode.Any) is { } self)
            AnalyzeOnThis(dot, region, scope, self.shape);
        else ReportNeedsType(dot, region, scope, $"'{slot.Name}' is {type}, which has no members to pick from.");
    }

    /// <summary>
    /// Only untyped or "any" slots without a callback signature may read a dot as member access.
    /// Function-typed slots go through TakesFunction.
    /// </summary>
    private static bool MayTakeFunction(ParameterSlot slot)
        => slot.FunctionSignature is null && !slot.OptionalNativeCallback && slot.Type is null or "any";

    /// <summary>
    /// Matches untyped and "any" slots, types starting with "fn", and unions that contain an "|fn"
    /// member.
    /// </summary>
    private static bool TakesFunction(ParameterSlot slot)
        => slot.FunctionSignature is not null || slot.OptionalNativeCallback || slot.Type is null or "any" or "fn" || slot.Type?.StartsWith("fn", StringComparison.Ordinal) == true || slot.Type?.Contains("|fn", StringComparison.Ordinal) == true;
}
