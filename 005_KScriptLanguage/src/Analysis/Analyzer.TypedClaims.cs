/*
 * Checks call arguments against the parameter slots they fill and warns with code KS5005 when a
 * value cannot fit. ClaimTyped is the main entry: it runs an ordered chain of slot-specific
 * checks, and the first branch that applies decides the outcome. Arguments queued in pendingRaw,
 * pendingHandles, pendingBare and pendingBareItems are shared state. ClaimTyped and KeepBareWords
 * drop entries from those queues, and FlushBare analyzes whatever is left, so an argument that
 * leaves its queue early is not analyzed that way later.
 */
using System.Collections.Generic;
using System.Linq;
using KScript.Language;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// Passes silently only when the inferred type is any or string and the value is not a
    /// non-template string literal that is empty or whitespace. A literal "  " is inferred as
    /// string, so the message says "empty". A number argument yields "this value is number".
    /// </summary>
    private void CheckNonEmptyText(ExprNode value, ParameterSlot slot, ExpressionRegion region)
    {
        TypeShape shape = Infer(value, region);
        if (shape.Type is "any" or "string"
            && (value is not LiteralNode { Kind: LiteralKind.String, Template: null } literal || !string.IsNullOrWhiteSpace(literal.Value)))
            return;
        Report(region.Source.ToSource(value.Span), DiagnosticSeverity.Warning, "KS5005",
            $"'{slot.Name}' needs nonempty text, but this value is {(shape.Type == "string" ? "empty" : shape.Type)}.", null);
    }

    /// <summary>
    /// Records the expected type at the argument's source position only when the value, the slot
    /// type and the region are all present. The slot's Values list is used if set, otherwise its
    /// ItemValues.
    /// </summary>
    private void NoteExpected(ArgumentNode argument, ParameterSlot slot, ExpressionRegion region)
    {
        if (argument.Value != null && slot.Type != null && region != null)
            result.ExpectedTypes.Add(new ExpectedType(region.Source.ToSource(argument.Value.Span), slot.Type, slot.Values ?? slot.ItemValues, null));
    }

    /// <summary>
    /// The type-constraint check runs first and never stops the chain. After that, each branch that
    /// matches returns, so the order of these branches decides which single check an argument gets.
    /// </summary>
    private void ClaimTyped(ArgumentNode argument, ParameterSlot slot, ExpressionRegion region, string display = null)
    {
        if (slot.TypeConstraint != TypeArgumentConstraint.None && argument.Value != null)
            CheckTypeConstraint(argument.Value, slot, region);
        if (CheckArgumentKind(argument, slot, region))
            return;
        if (slot.NonEmptyText && argument.Value != null)
        {
            CheckNonEmptyText(argument.Value, slot, region);
            return;
        }

        if (slot.Type is "fn" or "fn?" && argument.Value != null)
        {
            Signature expected = slot.FunctionSignature;
            if (expected != null)
            {
                // For a lambda, the signature has only its parameter names. For a command named
                // without an argument list, its positional signature is looked up in scope at the
                // argument's start position. Any other value gives no signature, so no fit check
                // happens.
                Signature given = argument.Value switch
                {
                    LambdaNode lambda => new Signature(lambda.Parameters
                        .Select(p => new ParameterInfo(p.Name, false, false, null, null, null))
                        .ToArray()),
                    CommandCallNode { ArgumentList: null } call =>
                        region.Scope.Lookup(call.Name, region.Source.ToSource(argument.Value.Span.Start), false)?.PositionalSignature,
                    _ => null,
                };
                // A mismatch is not reported when a method receiver fills the picks for the given
                // parameter count.
                if (given != null
                    && (methodReceiver == null || !FillsPicks(methodReceiver, given.Parameters.Count))
                    && (expected.IsCallback ? !ParameterInfo.FitsCallback(given, expected) : !given.AcceptsPositionalCall(expected)))
                    Report(region.Source.ToSource(argument.Value.Span), DiagnosticSeverity.Warning, "KS5005",
                        ParameterList.CallbackDoesNotFit(display ?? "The call", slot.PositionalOnly ? null : slot.Name, expected, given), null);
            }

            // Applies only to a lambda with a block body. If the markup element found at the
            // block's start gives no value, the warning covers just the block's first character.
            if (slot.UsesResult && argument.Value is LambdaNode { Body: FunctionBlockNode block })
            {
                MarkupElement element = result.Markup.FunctionBlockAt(region.Source.ToSource(block.Span.Start));
                if (element != null && !BlockFunctions.GivesValue(element))
                    Report(region.Source.ToSource(new TextSpan(block.Span.Start, 1)), DiagnosticSeverity.Warning, "KS5005",
                        BlockFunctions.NoValue(slot.Name, element), null);
            }

            string type = Infer(argument.Value, region).Type;
            // A null value is accepted when the slot is "fn?" or takes an optional native
            // callback. Values typed as any or fn are always accepted.
            bool nullable = slot.Type == "fn?" || slot.OptionalNativeCallback;
            if (type != "any" && type != "fn" && !(type == "null" && nullable))
                Report(region.Source.ToSource(argument.Value.Span), DiagnosticSeverity.Warning, "KS5005",
                    ArgumentKinds.Message(slot.Name, ArgumentKinds.Problem("fn", type, null) ?? "a function, but this value is " + type, "fn"), null);
            return;
        }

        if (slot.AcceptsModel)
        {
            CheckModelArgument(argument.Value, region, slot.Type == "model|string");
            return;
        }

        // Null is flagged only for a non-optional script parameter whose type is not a simple
        // built-in any or string, and only if that type name resolves at the argument's position.
        if (slot.ScriptParameter
            && argument.Value is LiteralNode { Kind: LiteralKind.Null }
            && TypeRef.Parse(slot.Type) is { Optional: false } declared
            && !(declared.IsSimple && declared.IsBuiltIn && declared.Name is "any" or "string")
            && TypeNamed(slot.Type, region.Source.ToSource(argument.Value.Span.Start)) != null)
        {
            Report(region.Source.ToSource(argument.Value.Span), DiagnosticSeverity.Warning, "KS5005",
                $"The '{slot.Name}' argument needs {slot.Type}, but this value is null.", null);
            return;
        }

        // The Mask check runs only when the root scope defines no "Mask" of its own.
        if (slot.ScriptParameter
            && TypeRef.Parse(slot.Type) is { Name: "Mask" }
            && result.RootScope.Lookup("Mask", int.MaxValue, false) == null)
        {
            CheckMasksNamed(argument.Value, region, "The '" + slot.Name + "' argument", null);
            return;
        }

        if (slot.Type is "number" or "int" or "float")
        {
            CheckNumberArgument(argument, slot, region);
            return;
        }

        // When the slot has no raw-text mode, or only the "handle" mode, the argument stays queued
        // so FlushBare analyzes it as an expression. Otherwise it leaves the queue and its trimmed
        // source text is checked as a literal.
        if (pendingRaw.Contains(argument))
        {
            if (slot.RawText == null || slot.RawText == "handle")
                return;
            pendingRaw.Remove(argument);
            if (slot.Type != null)
            {
                TextSpan span = argument.Value.Span;
                string text = region.Source.Value.Substring(span.Start, span.Length).Trim();
                CheckLiteralFits(text, slot.Type, region.Source.ToSource(span), null, 0, false, null);
            }
            return;
        }

        // Only a "handle" slot consumes a queued handle. The command name is checked with an "@"
        // prefix.
        if (pendingHandles.Contains(argument))
        {
            if (slot.RawText != "handle")
                return;
            pendingHandles.Remove(argument);
            CheckLiteralFits("@" + ((CommandCallNode)argument.Value).Name, slot.Type, region.Source.ToSource(argument.Value.Span), null, 0, false, null);
            return;
        }

        if (slot.Type == null || slot.IsEnum)
            return;

        // For a non-template number or string literal, a non-null result from DurationAsWritten is
        // reported as a unit problem instead of going through the later checks.
        if (slot.Type == DurationType
            && argument.Value is LiteralNode { Kind: LiteralKind.Number or LiteralKind.String, Template: null } duration)
        {
            string written = DurationAsWritten(duration.Value);
            if (written != null)
            {
                ReportDurationUnit(region.Source.ToSource(argument.Value.Span), slot.Name, written, false);
                return;
            }
        }

        // An unquoted bare word is checked as literal text only when the slot accepts raw text.
        if (BareWord(argument) is (string word, false, IdentifierNode identifier) && slot.RawText != null)
        {
            CheckLiteralFits(word, slot.Type, region.Source.ToSource(identifier.Span), null, 0, false, null);
            return;
        }

        if (slot.ScriptParameter)
        {
            TypeShape shape = Infer(argument.Value, region);
            string problem = AssignProblem(shape, slot.Type)
                ?? RecordProblem(shape, slot.Type, region.Source.ToSource(argument.Value.Span.Start));
            if (problem != null)
            {
                Report(region.Source.ToSource(argument.Value.Span), DiagnosticSeverity.Warning, "KS5005",
                    $"The '{slot.Name}' argument needs {slot.Type}, but {problem}.", TextFixes(argument.Value, shape, slot.Type, region));
                return;
            }
        }

        CheckTypedLiteral(argument.Value, slot.Type, region.Source, null, 0, null);
    }

    /// <summary>
    /// Drops the arguments from both bare-word queues without analyzing them, so FlushBare later
    /// skips their identifier analysis.
    /// </summary>
    private void KeepBareWords(IEnumerable<ArgumentNode> args)
    {
        foreach (ArgumentNode argument in args)
        {
            pendingBare.Remove(argument);
            pendingBareItems.Remove(argument);
        }
    }

    /// <summary>
    /// An argument still in the handle or raw queue is analyzed as an ordinary expression.
    /// Otherwise its queued item identifiers are analyzed as values, and a queued bare word is
    /// analyzed as an identifier. The last argument to AnalyzeBareIdentifier is the negation of the
    /// quoted flag.
    /// </summary>
    private void FlushBare(IEnumerable<ArgumentNode> args, ExpressionRegion region, Scope scope)
    {
        foreach (ArgumentNode argument in args)
        {
            FlushDot(argument, region);
            if (pendingHandles.Remove(argument))
                AnalyzeExpr(argument.Value, region, scope, ExprContext.Argument);
            else if (pendingRaw.Remove(argument))
                AnalyzeExpr(argument.Value, region, scope, ExprContext.Argument);
            else
            {
                if (pendingBareItems.Remove(argument, out List<IdentifierNode> items))
                {
                    foreach (IdentifierNode item in items)
                        AnalyzeBareIdentifier(item, region, scope, ExprContext.Value, true);
                }
                if (pendingBare.Remove(argument))
                {
                    if (BareWord(argument) is (_, var quoted, var bareIdentifier))
                        AnalyzeBareIdentifier(bareIdentifier, region, scope, ExprContext.Argument, !quoted);
                    else
                        AnalyzeExpr(argument.Value, region, scope, ExprContext.Argument);
                }
            }
        }
    }
}
