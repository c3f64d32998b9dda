using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// Runs every statement of a block through the checks. declare makes plain whole-name writes
    /// declarations; requireEffect demands that each statement do something, and without it
    /// anything but an assignment or an element is reported.
    /// </summary>
    private void AnalyzeStatements(DecodedText content, MarkupElement e, MarkupAttribute? attr, Scope scope, bool declare,
        bool requireEffect)
    {
        // Empty or blank content creates no region and reports nothing.
        if (string.IsNullOrWhiteSpace(content.Value))
            return;

        var region = NewRegion(RegionKind.Statements, content, e, attr, scope,
            ExpressionParser.ParseStatements(content.Value));
        ReportSyntaxErrors(region, region.Parse.Errors);

        foreach (ExprNode statement in region.Parse.Nodes)
        {
            // OnLoopItem may replace an assignment; null, or a statement that is not an
            // assignment, keeps the statement as written.
            ExprNode node = OnLoopItem(statement as AssignmentNode, region, scope) ?? statement;
            if (node is AssignmentNode a)
            {
                // Records the names that take a filled-in template or joined text.
                if (a.Name is not null && a.Value is LiteralNode { Template: not null })
                    filledTexts.Add(a.Name);
                else if (a.Name is not null && (a.Operator == "+=" || JoinsText(a.Value)))
                    joinedTexts.Add(a.Name);
                // The value is analysed and inferred before the target and before any declaration,
                // so the new symbol never takes part in judging its own value.
                AnalyzeExpr(a.Value, region, scope);
                TypeShape valueShape = Infer(a.Value, region);
                AnalyzeAssignmentTarget(a, region, scope);
                TextSpan nameSpan = NameSpanOf(a, region);
                // The name becomes visible only from the end of the assignment, so in $x = $x + 1
                // the right side still reads the earlier $x or nothing.
                int visibleFrom = region.Source.ToSource(a.Span.End);
                // A target without a name stops here, after its value and path are analysed.
                if (a.Name is null)
                    continue;

                // In a brace-syntax <do>, the first plain write to a name that nothing
                // declares yet declares it.
                bool writesWholeName = a.Operator == "=" && (a.Target is IdentifierNode or VariableNode);
                // Only element content counts here, not attributes, and only in brace syntax; a
                // name visible at this point is written rather than declared.
                bool firstInDo = !declare && writesWholeName && e.Name == "do" && attr is null &&
                                 result.Markup.Syntax == SourceSyntax.Code && scope.LookupVariable(a.Name!, nameSpan.Start) is null;
                if ((declare && writesWholeName) || firstInDo)
                {
                    var symbol = NewVariable(a.Name!, nameSpan, e, SymbolKind.Variable, valueShape);
                    scope.Declare(symbol, visibleFrom);
                    // One occurrence without further branches is the same as plain text.
                    if (a.Value is LiteralNode { Kind: LiteralKind.String, Template: null } text)
                        literalTexts[symbol] = text.Value;
                    continue;
                }

                Symbol? existing = ReferenceVariable(a.Name!, nameSpan, scope, write: true,
                    readThroughAnchoredBlocks: true, nameSpan.Start);
                if (a.Target is IdentifierNode)
                    CheckOwnFieldWrite(a.Name!, nameSpan, existing, region);
                else if (a.Target is VariableNode wholeTarget)
                    CheckOwnFieldWrite(a.Name!, region.Source.ToSource(wholeTarget.Span), existing, region);

                // A name with a declared type keeps it, and the new value is checked
                // against it; any other name widens to take the value.
                if (writesWholeName)
                {
                    string? declaredType = existing?.DeclaredType;
                    if (declaredType is not null)
                    {
                        KeepsDeclaredType(a, declaredType, valueShape, region, scope);
                        continue;
                    }
                }

                // Writes with +=, or into a member or an item, never widen the name. An untyped
                // name only widens on a plain = to the whole name.
                if (writesWholeName)
                    Widen(existing, valueShape);
                else if (a.Operator == "=" &&
                         a.Target is IndexNode { Target: VariableNode or IdentifierNode } indexed)
                {   // A value written into an item of a declared collection is checked
                    // against the collection's item type.
                    string? targetType = existing?.DeclaredType;
                    if (targetType is not null)
                    {
                        string? element2 = TypeText.ItemOf(TypeText.WithoutOptional(targetType).Trim());
                        if (element2 is not null)
                            CheckTypedLiteral(a.Value, element2, region.Source, scope,
                                region.Source.ToSource(a.Span.Start));
                    }
                }
                continue;
            }

            // A statement that stands for an element is walked as that element and never gets a
            // no-effect report.
            MarkupElement? pipeline = StatementElementOf(node, content, scope);
            if (pipeline is not null)
            {
                result.StatementElements.Add(pipeline);
                WalkElement(pipeline, scope);
                continue;
            }

            // Only a lone bare variable in a handler attribute is treated as a handler shorthand;
            // anything else goes through the ordinary statement checks.
            if (attr is not null && requireEffect && region.Parse.Nodes.Count == 1 &&
                node is VariableNode handlerVar)
            {
                // A handler that is a bare name may be a function of the script or a
                // method of the component this block belongs to.
                TextSpan realSpan = VariableNameSpan(handlerVar, region);
                Symbol? symbol = scope.Lookup(handlerVar.Name, realSpan.Start);
                // The method is looked up at int.MaxValue, ignoring control blocks, so a function
                // declared later in the file still counts. The component's own methods are the
                // fallback.
                Symbol? method = scope.Lookup(handlerVar.Name, int.MaxValue, true);
                if (method?.Kind != SymbolKind.Function)
                    scope.Lookup("this", realSpan.Start)?.Shape?.Methods.TryGetValue(handlerVar.Name, out method);

                // A visible name that holds something other than a function shadows the method of
                // the same name, and falls through to the value checks below.
                if ((symbol is null || symbol.Kind == SymbolKind.Function) &&
                    method?.Kind == SymbolKind.Function)
                {
                    result.References.Add(new SymbolReference(method, realSpan, isWrite: false));
                    ReportIfDeprecated(method, realSpan);
                    continue;
                }

                AnalyzeExpr(node, region, scope);
                string valueType = Infer(node, region).Type;

                // `call:` needs something it can call: a name that is known and holds
                // something other than a function is reported.
                if (handlerShorthand == "call")
                {
                    // An unknown name, or a value typed fn or any, is accepted silently.
                    if (symbol is null || valueType is "fn" or "any")
                        continue;
                    Report(realSpan, DiagnosticSeverity.Error, "KS5005",
                        $"call: needs a function or one of the component's methods, and " +
                        $"${handlerVar.Name} is {valueType}.");
                    continue;
                }

                // A truth value as a handler is meant as a toggle.
                if (valueType == "bool")
                {
                    // The name is recorded as written, because the toggle fix writes it. This
                    // happens even for argument attributes, which get no report.
                    ReferenceVariable(handlerVar.Name, realSpan, scope, write: true,
                        readThroughAnchoredBlocks: true, realSpan.Start);
                    if (attr.IsArgument) continue;
                    TextSpan handlerSpan = region.Source.ToSource(node.Span);
                    Report(handlerSpan, DiagnosticSeverity.Error, "KS2003",
                        HandlerShorthands.BareBoolMessage($"${handlerVar.Name}"),
                        [
                            new QuickFix($"Change to toggle: ${handlerVar.Name}",
                                [new TextChange(new TextSpan(handlerSpan.Start, 0), "toggle: ")])
                        ]);
                    continue;
                }

                // A known value that is not a function cannot be a handler.
                if (symbol is not null && valueType is not "fn" and not "any")
                {
                    TextSpan handlerSpan = realSpan;
                    Report(handlerSpan, DiagnosticSeverity.Error, "KS2003",
                        $"A handler that is one value calls a function, and " +
                        $"${handlerVar.Name} is {valueType}. " +
                        $"Write statements instead, such as {handlerVar.Name} = ….");
                }
                continue;
            }

            if (requireEffect)
                AnalyzeExpr(node, region, scope);

            // Leading `not`s are stripped, so `not $list->has(1)` is judged as the call inside it.
            ExprNode core = node;
            while (core is UnaryNode { Operator: "not" } negation)
                core = negation.Operand;
            // A block written after a dot name is a bracketless method call.
            if (core is LambdaNode { DotName: not null } bracketlessCall)
                core = ExpressionParser.DotMethodCalls(bracketlessCall.Body);
            // A command reference without an argument list is a bare name rather than a call, so
            // it falls through to the no-effect report.
            bool isCall = core is MethodCallNode
                          || core is CallNode
                          || (core is CommandCallNode or PipeNode && core is not CommandCallNode { ArgumentList: null });

            // This warning does not end the statement: a method call is also a call, so the check
            // at the next call test skips it afterwards.
            if (requireEffect && core is MethodCallNode call && DroppedResult(call, region) is { } changed)
            {
                // Suggest storing the result where the line names a variable to store
                // it in. The fix writes before the expression.
                TextSpan dropped = region.Source.ToSource(node.Span);
                string? receiver = call.Target is VariableNode { Name: var rn } ? $"${rn}" : null;
                Report(dropped, DiagnosticSeverity.Warning, "KS2003", changed,
                    receiver is null
                        ? null
                        : [new QuickFix($"Write {receiver} = ...",
                            [new TextChange(new TextSpan(dropped.Start, 0), $"{receiver} = ")])]);
            }

            // A non-call holding an ErrorNode was already reported, and a second error here would
            // only repeat it.
            if (requireEffect && !isCall)
            {
                // Bad references already report themselves.
                if (node.DescendantsAndSelf().Any(n => n is ErrorNode))
                    continue;
            }

            if (requireEffect && isCall)
                continue;

            TextSpan whole = region.Source.ToSource(node.Span);

            // `==` and `===` where `=` was meant.
            string advice = !requireEffect
                ? "Expected an assignment such as $x = 3."
                : core is CommandCallNode nameRef
                    ? NoEffectReference(nameRef, region, scope)
                    : (core is BinaryNode { Operator: "==" or "===" } typo && typo.Left is VariableNode typoVar)
                        ? $"This compares ${typoVar.Name} and does nothing with the answer. To give " +
                          $"${typoVar.Name} a value, write ${typoVar.Name} = ...; to test it, write " +
                          $"if ${typoVar.Name} == ... {{ }}."
                        : "This statement does nothing. Assign it ($x = ...) or call something.";
            // Quick fixes are offered only where a statement must have an effect.
            Report(whole, DiagnosticSeverity.Error, "KS2003", advice,
                requireEffect ? NoEffectFixes(core, whole) : null);
        }
    }

    /// <summary>
    /// True when the enclosing element decides what an error is rather than leaving the
    /// event to the user, so an unhandled failure there is wrong on purpose and the
    /// warning about it is noise: the assertion elements, or a script's own catch.
    /// </summary>
    private static bool ForTheError(ExpressionRegion region)
    {
        // Walks every ancestor up to the top, not just the enclosing element.
        for (var a = region.Element; a is not null; a = a.Parent)
            if (a.Name is "expect_error" or "try" || a.Name == "expect" && a.GetAttribute("throws") is not null)
                return true;
        return false;
    }

    /// <summary>KS2003 where a call on a value that never changes throws away the
    /// result the call gives back.</summary>
    private string? DroppedResult(MethodCallNode call, ExpressionRegion region)
    {
        if (ForTheError(region))
            return null;

        TypeShape receiver = Infer(call.Target, region);
        // Shapes that declare their own method of this name are left out, as are types outside
        // UnchangedValues.
        if (!UnchangedValues.Contains(receiver.Type) || receiver.Methods.ContainsKey(call.Name))
            return null;
        var builtins = catalog.MethodsFor(receiver.Type).Where(m => m.Name == call.Name).ToList();
        if (builtins.Count == 0)
            return null;
        // Methods that take a callback, or calls that pass a lambda, may do their work through
        // that function, so their result may rightly be dropped.
        if (builtins.Any(m => m.Signatures.Any(sig => sig.Parameters.Any(p =>
            p.Type == "fn" || p.FunctionSignature is not null))))
            return null;
        if (call.Arguments.Any(a => a.Value is LambdaNode or FunctionBlockNode))
            return null;
        // A script's own extension function of the same name is left alone.
        if (result.Symbols.Any(s => s.Kind == SymbolKind.Function && s.Name == call.Name
                                    && s.ExtensionOf is not null))
            return null;
        (string never, string keep) = receiver.Type switch
        {
            "string" => ("text never changes", "new text"),
            "list" => ("lists never change", "a new list"),
            "map" => ("maps never change", "a new map"),
            "date" => ("dates never change", "a new date"),
            "bool" => ("true and false never change", "a new value"),
            _ => ("numbers never change", "a new number")
        };
        // call.Span is in region coordinates, so the text is cut from the region's source rather
        // than the file.
        string rendered = region.Source.Value.Substring(call.Span.Start,
            call.Span.Length).Trim();
        return call.Target is VariableNode name
            ? $"->{call.Name}() doesn't change " +
              $"${name.Name}: {never}, so it gives {keep}, and this line throws it away. " +
              $"Keep it: ${name.Name} = {rendered}."
            : $"->{call.Name}() gives {keep}, and this line throws it away. Keep it: " +
              $"$result = {rendered}.";
    }

    private string NoEffectReference(CommandCallNode reference, ExpressionRegion region, Scope scope)
    {
        string referenceName = reference.Name;
        int dot = referenceName.IndexOf('.');
        int at = region.Source.ToSource(reference.Span.Start);
        // For "m.f", dot is 1: if m is an import, f is looked up among its members. A leading dot
        // (dot 0) never splits the name.
        Symbol? resolved = dot > 0 && scope.Lookup(referenceName[..dot], at) is { Kind: SymbolKind.Import } imp
            ? imp.Members.TryGetValue(referenceName[(dot + 1)..], out Symbol? member) ? member : null
            : scope.Lookup(referenceName, at, true);
        // An unresolved name gets the function wording, because only a known non-function matches
        // the first pattern.
        return resolved is { Kind: not SymbolKind.Function }
            ? $"This statement does nothing: it reads @{referenceName} and drops " +
              $"it. Assign it ($x = @{referenceName}) or remove it."
            : $"This statement does nothing: @{referenceName} without brackets is " +
              $"the function itself. Call it with @{referenceName}() or remove it.";
    }

    private IReadOnlyList<QuickFix> NoEffectFixes(ExprNode effect, TextSpan whole)
    {
        var fixes = new List<QuickFix>();
        // The call fix appends "()" after the statement; dotted names get it only when they
        // resolve to an imported function. Removal is always offered.
        if (effect is CommandCallNode { ArgumentList: null } bare &&
            (!bare.Name.Contains('.', StringComparison.Ordinal) || IsImportedFunction(bare)))
            fixes.Add(new QuickFix($"Call it: @{bare.Name}()",
                [new TextChange(new TextSpan(whole.End, 0), "()")]));
        fixes.Add(new QuickFix("Remove the statement",
            [new TextChange(StatementLine(whole), string.Empty)]));
        return fixes;
    }

    private bool IsImportedFunction(CommandCallNode reference)
    {
        // Only reached for names that contain a dot, so dot is never -1 here.
        int dot = reference.Name.IndexOf('.');
        Symbol? module = result.RootScope.Lookup(reference.Name[..dot], int.MaxValue);
        // A package import also counts when the catalog knows the command after the dot, even
        // without a member symbol.
        return module is { Kind: SymbolKind.Import }
               && (module.Members.TryGetValue(reference.Name[(dot + 1)..], out Symbol? member)
                   && member.Kind == SymbolKind.Function
                   || module.Package is not null && catalog.GetCommand(reference.Name[(dot + 1)..]) is not null);
    }

    /// <summary>The whole physical line, so the removal takes the indentation
    /// with it. Only tabs and spaces count as indentation; a statement that shares
    /// its line with other code keeps its own span.</summary>
    private TextSpan StatementLine(TextSpan statement)
    {
        string source = this.source.Text;
        int start = statement.Start;
        // Example: "\t$x == 1\r\n" as the only code on its line widens to cover the tab through
        // the \n. With other code before or after it, the statement's own span is kept.
        while (start > 0 && source[start - 1] is '\t' or ' ')
            start--;
        int end = statement.End;
        while (end < source.Length && source[end] is '\t' or ' ')
            end++;
        bool lineStart = start == 0 || source[start - 1] == '\n';
        bool noMore = end == source.Length || source[end] is '\n' or '\r';
        if (!lineStart || !noMore)
            return statement;
        // Either \r\n or a lone \n is taken, so the following line keeps its start.
        if (end < source.Length && source[end] == '\r') end++;
        if (end < source.Length && source[end] == '\n') end++;
        return TextSpan.FromBounds(start, end);
    }

    /// <summary>Checks a new value of a name with a declared type against that type.</summary>
    private void KeepsDeclaredType(AssignmentNode assign, string type, TypeShape shape,
        ExpressionRegion region, Scope scope)
    {
        // A literal is judged like the same text through a <var>; the shape check
        // stands in wherever that check reported nothing.
        int before = result.Diagnostics.Count;
        CheckTypedLiteral(assign.Value, type, region.Source, scope,
            region.Source.ToSource(assign.Span.Start));
        // Any diagnostic that CheckTypedLiteral added counts, so one report from the literal check
        // suppresses the shape check for this value.
        if (result.Diagnostics.Count == before)
            ReportKindForType(assign.Name, assign.Value, shape, type, region);
    }

    /// <summary>Reports a value whose kind is not the name's declared kind.</summary>
    private void ReportKindForType(string name, ExprNode value, TypeShape? shape, string type,
        ExpressionRegion region)
    {
        string? problem = shape?.Type switch
        {
            "list" or "map" => AssignProblem(shape, type),
            _ => null
        };
        problem ??= RecordProblem(shape, type, region.Source.ToSource(value.Span.Start));
        if (problem is null)
            return;
        Report(region.Source.ToSource(value.Span), DiagnosticSeverity.Error, "KS5012",
            $"${name} is declared {type}, but {problem}.");
    }

    /// <summary>Checks the member an assignment writes to, and records the
    /// fields that the target's path writes.</summary>
    private void AnalyzeAssignmentTarget(AssignmentNode assign, ExpressionRegion region, Scope scope)
    {
        ExprNode? target = assign.Target;
        if (target is MemberNode member)
        {
            CheckThisMember(member, region, scope);
            // A bare identifier owner takes the shape its symbol holds at that point; any other
            // owner is inferred.
            TypeShape? owner = member.Target is IdentifierNode identifier
                ? scope.Lookup(identifier.Name, region.Source.ToSource(identifier.Span).Start)?.Shape
                : Infer(member.Target, region);
            if (owner is not null)
            {
                CheckRecordField(owner, member, region);
                if (owner.Fields.TryGetValue(member.Name, out FieldInfo? field))
                {
                    ReferenceField(field, region.Source.ToSource(member.NameSpan), write: true);
                    // Only a plain = hands the field's shape to the value; compound writes leave
                    // it alone.
                    if (assign.Operator == "=")
                        ClaimDot(assign.Value, field.Shape, region);
                }
                CheckPrivate(owner, member.Name, false, region.Source.ToSource(member.NameSpan), region);
            }
        }

        // Walks from the outer end of the path inward: for $a.b["c"] = 1 it records "c" and then
        // "b". Only string-literal keys are recorded, but every index is analysed.
        while (target is MemberNode or IndexNode)
        {
            if (target is IndexNode indexTarget)
            {
                AnalyzeExpr(indexTarget.Index, region, scope);
                if (indexTarget.Index is LiteralNode { Kind: LiteralKind.String } fieldKey)
                    writtenFields.Add(fieldKey.Value);

                target = indexTarget.Target;
                continue;
            }

            var memberTarget = (MemberNode)target;
            writtenFields.Add(memberTarget.Name);
            target = memberTarget.Target;
        }
    }

    private static TextSpan NameSpanOf(AssignmentNode assign, ExpressionRegion region) =>
        region.Source.ToSource(assign.Target is VariableNode variable
            ? variable.NameSpan
            : assign.NameSpan);

    /// <summary>Whether this file's body is strict: its own `<strict />` or
    /// `strict` declaration, or the project's default for a file that has none.</summary>
    internal bool IsStrictFile => Kind == DocumentKind.Script && (
        KScript.Runtime.StrictTypes.Declares(result.Markup.RootElements.FirstOrDefault()) ||
        result.Path is not null && ProjectFor(out _) is { Strict: true });

    /// <summary>Flags what a strict body cannot accept, and lifts the warnings
    /// that strictness turns into errors.</summary>
    private void CheckStrict()
    {
        // Placement is checked even when the file turns out not to be strict.
        CheckStrictPlacement();

        result.IsStrict = IsStrictFile;
        if (!result.IsStrict)
            return;

        CheckProvenTypes();

        // Diagnostics are replaced in place, so their order is kept; hints stay hints even for
        // strict codes.
        for (int i = 0; i < result.Diagnostics.Count; i++)
        {
            var diagnostic = result.Diagnostics[i];
            if (StrictCodes.Contains(diagnostic.Code) && diagnostic.Severity != DiagnosticSeverity.Hint)
                result.Diagnostics[i] = new Diagnostic(diagnostic.Span, DiagnosticSeverity.Error, diagnostic.Code,
                    diagnostic.Message, diagnostic.Fixes) { Strict = true };
        }
    }

    /// <summary>
    /// A strict declaration belongs directly in the body's root element, before
    /// any declaration of its own; one placed anywhere else is reported.
    /// </summary>
    private void CheckStrictPlacement()
    {
        MarkupElement? root = result.Markup.RootElements.FirstOrDefault();
        foreach (MarkupElement declaration in result.Markup.RootElements.SelectMany(Descendants).Where(StrictnessDeclaration))
        {
            // Reported when there is no root, when the declaration is not a direct child of the
            // root, or when a declaration element comes before it.
            if (root is null || declaration.Parent != root ||
                !root.ChildElements.TakeWhile(e => e != declaration)
                    .All(e => !IsDeclarationElement(e)))
            {
                Report(declaration.NameSpan, DiagnosticSeverity.Error, "KS3007",
                    IsCode
                        ? "strict goes at the top of the file, before anything but imports."
                        : "<strict /> goes at the top of <kscript>, before anything but <import>.");
            }
        }
    }

    /// <summary>
    /// In a strict file every declaration the checker could describe stated
    /// one: a variable a value of one kind, a parameter a type, a function the
    /// result it gives back, a field its type or a default to take one from.
    /// </summary>
    private void CheckProvenTypes()
    {
        // A copy is iterated, so changes to result.Symbols during the loop do not disturb it.
        foreach (Symbol symbol in result.Symbols.ToList())
        {
            // Only symbols declared in this file, with a non-empty span inside this source, are
            // judged.
            if (symbol.DeclaringElement is null || symbol.DeclarationSpan.Length == 0 ||
                result.ExternalDeclarations.ContainsKey(symbol) || symbol.SourcePath is not null ||
                symbol.DeclarationSpan.End > source.Length)
                continue;

            string? missing = symbol.Kind switch
            {
                SymbolKind.Variable or SymbolKind.LoopVariable => UnprovenVariable(symbol),
                SymbolKind.Parameter when !symbol.IsField => UnprovenParameter(symbol),
                SymbolKind.Function => UnprovenResult(symbol),
                _ => null
            };

            if (missing is not null)
                Report(symbol.DeclarationSpan, DiagnosticSeverity.Error, "KS5020", missing);
        }

        foreach (MarkupElement field in result.Markup.RootElements.SelectMany(Descendants)
                     .Where(e => e.Name == "field"))
        {
            MarkupAttribute? nameAttribute = field.GetAttribute("name");
            // A field with a type, default or value already gives one; a field without a parent or
            // a name value is not reported.
            if (field.Parent is null || field.GetAttribute("type") is not null ||
                field.GetAttribute("default") is not null || field.GetAttribute("value") is not null ||
                nameAttribute?.Value is null)
                continue;

            // The parent is named by its name attribute when it has one, else by its element name.
            string texture = field.Parent.GetAttributeValue("name") ?? field.Parent.Name;
            Report(nameAttribute.Value.SourceSpan, DiagnosticSeverity.Error, "KS5020",
                $"Give {texture}'s {nameAttribute.ValueText.Trim()} field a type, " +
                $"such as {nameAttribute.ValueText.Trim()}: string, or a default to take " +
                $"one from. In a strict file every field has one.");
        }
    }

    private string? UnprovenVariable(Symbol symbol)
    {
        // A variable with a declared type is checked against its shape alone; the several-types
        // rule applies only to undeclared ones.
        if (symbol.DeclaredType is not null)
            return Unproven(symbol.Shape, "$" + symbol.Name, true);
        if (symbol.HoldsSeveralTypes)
            return $"${symbol.Name} is given values of different types. In a strict file a variable keeps " +
                   $"one type: write it, such as ${symbol.Name}: number = 0, or use another variable.";
        return Unproven(symbol.Shape, "$" + symbol.Name);
    }
}
