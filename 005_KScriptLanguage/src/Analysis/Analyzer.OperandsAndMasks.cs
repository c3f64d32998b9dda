using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Runtime;
using KScript.Metadata;
using KScript.Language.Catalog;

namespace KScript.Language.Analysis;

/// <summary>The type checker, the shape rules, and the warnings — every judgement the language services share.</summary>
public sealed partial class Analyzer
{
    /// <summary>
    /// <c>+</c> on a list and a number: a list joins with a list, and a number adds to a number. The result of
    /// that mix is neither. A mistake with help on it.
    /// </summary>
    private void CheckNativeOrdering(BinaryNode binary, ExpressionRegion region)
    {
        var left = TypeInference.OperandType(Infer(binary.Left, region));
        var right = TypeInference.OperandType(Infer(binary.Right, region));
        // Either side may make the comparison native. When both do, the left side's type is used.
        var native = NativeTypes.Get(left) ?? NativeTypes.Get(right);
        // A non-native type, or a native one with any ordering, passes.
        if (native is null || native.Ordering is not "none") return;
        Report(region.Source.ToSource(binary.Span), DiagnosticSeverity.Warning, "KS5005",
            $"{NativeValues(native)} have no order, so '{binary.Operator}' can't compare them. Compare a field, or the text with ->to_string().");
    }

    /// <summary>The native type's name, capitalised, followed by "values".</summary>
    private static string NativeValues(NativeTypeInfo native)
        => char.ToUpperInvariant(native.Name[0]) + native.Name[1..] + " values";

    /// <summary>"a number (2px)" — the type, and the source text that produced it when there is any.</summary>
    private static string Described(ExprNode node, string type, ExpressionRegion region)
    {
        var span = node.Span;
        // A span reaching past the source text gives empty text, and the description then drops
        // the parenthesis. For example, "a number (2px)" becomes "a number".
        var text = span.End <= region.Source.Value.Length ? region.Source.Value[span.Start..span.End].Trim() : string.Empty;
        // A native type's own article wins. Any other type gets "a", as in "a list".
        var kind = NativeTypes.Get(type)?.WithArticle ?? (type == "number" ? "a number" : "a " + type);
        return text.Length != 0 ? $"{kind} ({Shown(text)})" : kind;
    }

    /// <summary>A value that isn't a collection — an indexing mistake only makes sense against one of these.</summary>
    private static bool IsPlainScalar(string type)
        => type is "number" or "bool" or "date" or "null";

    /// <summary>The scalar, named for the error: "true or false", "null", or the type with its article.</summary>
    private static string ScalarKind(string type)
        => type switch { "bool" => "true or false", "null" => "null", _ => Article(type) };

    /// <summary>
    /// Calling a number, a date, or a boolean — `let n = 12; n(3)`; and calling a closure with more positional
    /// arguments than it takes.
    /// </summary>
    private void CheckCallable(CallNode call, ExpressionRegion region)
    {
        var callee = Infer(call.Callee, region);
        var name = region.Source.Value[call.Callee.Span.Start..call.Callee.Span.End].Trim();

        // `draw(1, 2, 3)` against a closure taking two. Positional only: a named argument is how an optional
        // parameter is filled, so a call with any named argument is left alone.
        var sent = call.Arguments.Count(argument => argument.Name is null);
        // The last clause is true only when every argument is positional. A negative arity is
        // never checked.
        if (callee.Type == "fn" && callee.Arity >= 0 && sent > callee.Arity && call.Arguments.Count == sent)
        {
            // The first surplus argument sits at index Arity. For a closure of two called with
            // three, the span is the third argument.
            Report(region.Source.ToSource(call.Arguments[callee.Arity].Value.Span), DiagnosticSeverity.Hint, "KS5004",
                Runtime.Lambda.TooManyArguments(name, callee.Arity, sent));
            return;
        }

        // Calling null is reported here, unlike indexing null.
        if (!IsPlainScalar(callee.Type)) return;
        Report(region.Source.ToSource(call.Callee.Span), DiagnosticSeverity.Warning, "KS5005",
            $"{name} is {ScalarKind(callee.Type)}, not a function, so it can't be called.");
    }

    /// <summary>
    /// Indexing into a number, a date, or a boolean. A map, a list, text and a closure are left alone. A null target
    /// isn't covered either — it may still stand for a map that is set later.
    /// </summary>
    private void CheckIndexable(IndexNode index, ExpressionRegion region)
    {
        var target = Infer(index.Target, region);
        // Null is excluded on purpose even though it counts as a plain scalar.
        if (!IsPlainScalar(target.Type) || target.Type == "null") return;
        Report(region.Source.ToSource(index.Target.Span), DiagnosticSeverity.Warning, "KS5005",
            $"Can't index into {ScalarKind(target.Type)}: only a list, a map and text have items to read with [ ].");
    }

    /// <summary>
    /// Two lists in a sum: the result is one list. A number next to one is a
    /// mistake with help on it — `->push()` and `->prepend()` are what this expression wants.
    /// </summary>
    private void CheckAddition(BinaryNode binary, ExpressionRegion region)
    {
        var left = Infer(binary.Left, region);
        var right = Infer(binary.Right, region);
        // Only a list next to a number is reported. The span is on the number, where the
        // `->push()` advice applies.
        if (left.Type == "list" && right.Type == "number")
        {
            Report(region.Source.ToSource(binary.Right.Span), DiagnosticSeverity.Warning, "KS5005",
                "'+' joins two lists, but this is a number. To add an item to a list, use ->push(item).");
            return;
        }

        // This is the mirrored order. The number is on the left, so `->prepend()` fits.
        if (left.Type == "number" && right.Type == "list")
            Report(region.Source.ToSource(binary.Left.Span), DiagnosticSeverity.Warning, "KS5005",
                "'+' joins two lists, but this is a number. To add an item to the start of a list, use ->prepend(item).");
    }

    /// <summary>
    /// A value that can't be a number where this parameter reads one — a <c>number</c>, <c>int</c> or <c>float</c> parameter.
    /// </summary>
    private void CheckNumberArgument(ArgumentNode a, ParameterSlot slot, ExpressionRegion region)
    {
        // A missing value has nothing to check yet.
        if (slot.Type is not ("number" or "int" or "float") || a.Value is null) return;

        var wrong = NotANumber(a.Value, region, out var symbol);
        if (wrong is null) return;

        // A plain string literal, a list or a map is reported as it stands; anything else goes through the symbol it came from.
        var hint = symbol is null
            && a.Value is LiteralNode { Kind: LiteralKind.String, Template: null } or ListNode or MapNode;
        // A literal written in place is only hinted at. A value reached any other way goes through
        // its symbol.
        if (hint)
            Report(region.Source.ToSource(a.Value.Span), DiagnosticSeverity.Hint, "KS5005",
                $"The '{slot.Name}' argument needs a number, but {wrong}.");
        else
            WarnUnless(symbol, region.Source.ToSource(a.Value.Span), "KS5005",
                $"The '{slot.Name}' argument needs a number, but {wrong}.");
    }

    /// <summary>A field that no map with those fields has — which reads as an automatic <c>null</c>, not as an error, so it's said out loud.</summary>
    private void CheckMapField(TypeShape target, MemberNode member, ExpressionRegion region)
    {
        // Text, numbers and true/false values have no fields at all, and a list's count is a method, not a field.
        if (target.Type is "string" or "number" or "bool" || (target.Type == "list" && member.Name is "count" or "length"))
        {
            // The span starts one character before the name to take in the dot. For `xs.length`,
            // the fix replaces `.length` with `->count()`.
            var fieldSpan = region.Source.ToSource(TextSpan.FromBounds(member.NameSpan.Start - 1, member.NameSpan.End));
            // `is "string" or "list"` binds as one pattern, so `.length` on text or a list becomes
            // `count`. `.count` stays `count`, and any other name is kept as written.
            var method = member.Name == "length" && target.Type is "string" or "list" ? "count" : member.Name;

            // A method that exists for this value — so the fix is the call.
            var isMethod = catalog.GetMethods(method, target.Type, null).Any(m => KType.AcceptsMethod(m.ReceiverType, m.Name, target.Type, null));
            var owner = target.Type == "string" ? "Text has"
                : target.Type == "list" ? "A list has"
                : target.Type == "number" ? "A number has"
                : "A true/false value has";
            // The quick fix is offered only for a plain `.`. A null-safe access keeps the message,
            // since `->` would drop its null check.
            Report(fieldSpan, DiagnosticSeverity.Warning, "KS5010",
                $"{owner} no fields, so ." + member.Name + " stops the script."
                    + (isMethod ? " To call the method, write ->" + method + "()." : string.Empty),
                isMethod && !member.NullSafe ? [new($"Change to ->{method}()", [new(fieldSpan, "->" + method + "()")])] : null);
            return;
        }

        // Only an open, unnamed, unfrozen map of no particular kind, with at least one known
        // field, is checked. An empty map gives nothing to compare against, and an empty member
        // name is still being typed.
        if (target.Type != "map" || target.Name is not null || target.Closed || target.Kind is not null || target.IsFrozen || member.Name.Length == 0 || target.Fields.Count == 0)
            return;

        if (target.Fields.ContainsKey(member.Name)) return;

        // A field a `let` assigned is definite; the rest may be set after the declaration, so the suggestion
        // waits until the whole body has been read — a field written below is not a typo at the point of use.
        if (target.Fields.Values.Any(f => f.Declaration is null)) return;
        // Names shorter than 3 characters get no suggestion, and only fields of 3 or more
        // characters are offered. This keeps short names from matching almost anything.
        var close = member.Name.Length < 3
            ? null
            : Spelling.Closest(member.Name, target.Fields.Keys.Where(key => key.Length >= 3));
        if (close is null) return;

        var span = region.Source.ToSource(member.NameSpan);
        var name = member.Name;
        IReadOnlyList<QuickFix> fixes = [new($"Change to {close}", [new(span, close)])];
        // The report is held until the whole body has been read, and it runs only if no write to
        // this field name was seen by then. The name is copied to a local so the closure doesn't
        // keep the member node.
        deferred.Add((() => !writtenFields.Contains(name), () => Report(span, DiagnosticSeverity.Warning,
            "KS5010", $"This map has no field '{name}', so this reads as nothing. Did you mean {close}?", fixes)));
    }

    /// <summary>
    /// A listener belongs at the top level of the file, holds fn handlers only, and each handler takes the event alone.
    /// The event a listener or a job's <c>listens_to</c> names must be declared.
    /// </summary>
    private void CheckListeners()
    {
        // If the catalog doesn't define `listener` with the listener role, none of these checks
        // run.
        if (catalog.GetElement("listener") is not { Role: ElementRole.Listener })
            return;

        var isDocument = result.Markup.Syntax is SourceSyntax.Xml;
        foreach (var listener in result.Markup
            .DescendantElements().Where(x => IsKScriptElementName(x, "listener")))
        {
            // A listener directly under the first root element also counts as top level, just like
            // one with no parent.
            if (listener.Parent is not null && listener.Parent != result.Markup.RootElements.FirstOrDefault())
                Report(listener.NameSpan, DiagnosticSeverity.Hint, "KS3007",
                    isDocument
                        ? "A listener goes at the top level of a file, not inside a block."
                        : "<listener> must be a direct child of <kscript>.");

            var namesEvent = listener.GetAttribute("for");
            var eventText = namesEvent?.ValueText?.Trim();
            if (string.IsNullOrEmpty(eventText)) continue;     // nothing named — there is no event to check it against

            // The event is resolved before the handlers are looked at, so it is checked even when
            // every handler is malformed.
            CheckEventName(namesEvent!, eventText);
            // Ordinal comparison is used, so names differing only in case are distinct. The set is
            // per listener, so the same name on two different listeners isn't reported.
            var handled = new HashSet<string>(StringComparer.Ordinal);
            foreach (var handler in listener.ChildElements)
            {
                if (!IsKScriptElementName(handler, "fn"))
                {
                    Report(handler.NameSpan, DiagnosticSeverity.Hint, "KS3007",
                        isDocument ? $"listener for {eventText} {{ }} holds fn listeners only, not {handler.Name}."
                            : $"<listener> holds <fn> elements only, not <{handler.Name}>.");
                    continue;
                }

                var name = handler.GetAttribute("name");
                var nameText = name?.ValueText?.Trim();
                if (string.IsNullOrEmpty(nameText)) continue;   // an unnamed fn has nothing to check here

                // Two listeners on the same event both run — with no way to tell their logs apart. Reported on the
                // later one only.
                if (!handled.Add(nameText))
                    Report(TrimmedSpan(name!.Value), DiagnosticSeverity.Hint, "KS4004",
                        $"The {eventText} listener has '{nameText}' twice. Keep one.");

                var parameters = handler.GetAttribute("params")?.Value;
                // A fn with no `params` counts as zero parameters and is reported too. Exactly one
                // is required.
                if ((parameters is null ? 0 : ParseParameters(parameters, false).Count) != 1)
                    Report(TrimmedSpan(name!.Value), DiagnosticSeverity.Hint, "KS5004",
                        $"A listener takes the event and nothing else: fn {nameText}(event: {eventText}).");
            }
        }

        // A job's `listens_to` names an event declared elsewhere: resolved like any other name, and a name no event
        // answers is reported where it was written.
        foreach (var declaration in result.Markup.DescendantElements().Where(IsJobElement))
        {
            var att = declaration.GetAttribute("listens_to");
            if (att is null) continue;

            var eventName = att.ValueText?.Trim();
            // An empty or blank `listens_to` is skipped, the same as a missing one.
            if (eventName is { Length: > 0 }) CheckEventName(att, eventName);
        }
    }

    /// <summary>
    /// Resolves an event name — `listens_to:` or a listener's `for:` — and reports it where it was written. What
    /// resolves is a <see cref="Symbol"/> of the event's type, recorded as a reference, so rename reaches the name
    /// and find-references finds it.
    /// </summary>
    private void CheckEventName(MarkupAttribute attribute, string name)
    {
        var span = TrimmedSpan(attribute.Value);
        // Looking up at int.MaxValue resolves against the whole root scope, so an event declared
        // anywhere in the file counts.
        var symbol = result.RootScope.Lookup(name, int.MaxValue, false);
        // Only a symbol whose shape is a type counts. A variable with the same name is reported as
        // a missing event.
        if (symbol?.Shape?.Type == "type")
        {
            result.References.Add(new(symbol, span, false, false));
            return;
        }

        Report(span, DiagnosticSeverity.Hint, "KS3006",
            $"There's no event called {name}. Declare it with event {name} {{ }} (in events/), and import it here.");
    }

    /// <summary>
    /// Notes the span of a bare <c>any</c> or <c>same</c> in a mask's symbols, or of the callee of a call to <c>same</c>.
    /// </summary>
    private void NoteMaskWord(ExprNode value, Func<TextSpan, TextSpan> toSource)
    {
        // For a call to `same`, only the callee is noted, not its arguments.
        switch (value)
        {
            case IdentifierNode { Name: "any" or "same" } word:
                maskAnySpans.Add(toSource(word.Span));
                break;
            case CallNode { Callee: IdentifierNode { Name: "same" } callee }:
                maskAnySpans.Add(toSource(callee.Span));
                break;
        }
    }

    /// <summary>
    /// Checks the <c>symbols:</c> map of a call to a mask type against the mask's declaration.
    /// </summary>
    private void NoteMaskSymbols(CallNode call, ExpressionRegion region)
    {
        if (call.Callee is not IdentifierNode callee || call.ArgumentList is null) return;

        var scope = region.Source.ToSource(callee.Span.Start);
        // The name is looked up at the callee's position, so a local that shadows a mask type
        // hides it.
        if (!MaskContract.IsMaskType(result.TypeElement(result.RootScope.Innermost(scope).Lookup(callee.Name, scope))))
            return;

        var mask = result.TypeElement(result.RootScope.Innermost(scope).Lookup(callee.Name, scope));
        if (call.Arguments.FirstOrDefault(a => a.Name == "symbols")?.Value is not MapNode symbols) return;

        // Mask words are noted before the declaration is read, so they are kept even when it can't
        // be read.
        foreach (var entry in symbols.Entries) NoteMaskWord(entry.Value, region.Source.ToSource);

        var declaration = MaskDeclaration.Read(mask);
        // One entry without a value skips the whole comparison.
        if (declaration                          is null
            || symbols.Entries.Any(e => e.Value is null)) return;       // an entry without a value

        var words = symbols.Entries.Select(e => new MaskDeclaration.Symbol(e.Key!, region.Source.ToSource(e.KeySpan), region.Source.ToSource(e.Value!.Span),
            MaskDeclaration.MeaningOf(e.Value), region.Source.Value.Substring(e.Value.Span.Start, e.Value.Span.Length).Trim())).ToList();
        var symbolArgument = call.Arguments.First(a => a.Name == "symbols");
        // The fix removes the `symbols:` argument together with its comma.
        CheckSymbols(declaration, words, result.Source.Text,
            new("Remove symbols:", [new(ArgumentWithComma(call.Arguments, symbolArgument, region), string.Empty)]),
            true);
    }

    /// <summary>
    /// Checks a <c>->shapes()</c> call on a list or on text: its <c>like:</c>, its mask, and the arguments that
    /// do nothing there.
    /// </summary>
    private void CheckShapesCall(MethodCallNode m, TypeShape receiver, ExpressionRegion region)
    {
        if (m.Name != "shapes" || receiver.Type is not ("list" or "string") || m.ArgumentList is null) return;

        var args = m.Arguments;
        if (args.FirstOrDefault(a => a.Name == "like") is { } like) ReportLike(m, like, region);

        // With no `mask:`, the first positional argument is taken as the mask, so
        // `->shapes(frame)` names one.
        var mask = MaskArgument(args);
        if (mask is not null) CheckMasksNamed(mask.Value, region, "->shapes()", InputDimensions(receiver));

        // A bare shape name in a positional argument is a shape type.
        bool abidesShape = args.Any(a => a.Name is null && a.Value is IdentifierNode { Name: "square" or "rectangle" or "line" or "circle" });

        // Naming neither a mask, a shape nor `like:` leaves nothing to shape by.
        if (mask is null && !abidesShape && m.ArgumentList.Closed
            && !args.Any(a => a.Name == "like"))
            Report(region.Source.ToSource(m.NameSpan), DiagnosticSeverity.Hint, "KS3005",
                MaskContract.NameOne);

        // `repeated` only means something with a mask.
        if (args.FirstOrDefault(a => a.Name == null && a.Value is IdentifierNode { Name: "repeated" }) is { } repeated
            && (mask is null || abidesShape))
            Report(region.Source.ToSource(repeated.Value.Span), DiagnosticSeverity.Hint, "KS5009",
                MaskContract.RepeatedIsForMasks, [new("Remove repeated", [new(ArgumentWithComma(args, repeated, region), string.Empty)])]);

        // The built-in shapes' arguments do nothing next to a mask.
        if (mask is not null && !abidesShape)
            foreach (var argument in args.Where(a => a.Name is not null && BuiltInShapeArguments.Contains(a.Name)))
                Report(region.Source.ToSource(argument.NameSpan), DiagnosticSeverity.Hint, "KS5007",
                    $"{argument.Name}: is for the built-in shapes. {(mask.Value is IdentifierNode name ? name.Name + "'s" : "A mask's")} own characters say what it matches.",
                    [new($"Remove {argument.Name}:", [new(ArgumentWithComma(args, argument, region), string.Empty)])]);

        // A plain list, or a call that already says `of:`, needs no fill.
        if (!abidesShape || (receiver.Type == "list" && receiver.Element?.Type != "list") || args.Any(a => a.Name == "of")) return;

        // A grid's cells can hold anything, so there is no default fill.
        var shape = (IdentifierNode)args.First(a => a.Name is null && a.Value is IdentifierNode { Name: "square" or "rectangle" or "line" or "circle" }).Value;
        // Reached only for text, or a list whose elements are lists, that names a shape and no
        // `of:`. The fix is a zero-length insert after the last shape name.
        var offset = region.Source.ToSource(args.Last(a => a.Name is null
            && a.Value is IdentifierNode { Name: "square" or "rectangle" or "line" or "circle" }).Value.Span.End);
        // The report sits on the first shape name, while the fix goes after the last one.
        Report(region.Source.ToSource(args.First(a => a.Name is null
            && a.Value is IdentifierNode { Name: "square" or "rectangle" or "line" or "circle" }).Value.Span), DiagnosticSeverity.Hint, "KS3005",
            $"Say which cells of the grid make the {shape.Name}: ->shapes({shape.Name}, of: '#')." +
            " A grid's cells can hold anything, so there's no default.", [new("Add of:", [new(new(offset, 0), ", of: '#'")])]);
    }

    /// <summary>
    /// <c>.find_all()</c> and <c>.matches()</c> on text take a regex, not a mask; a mask there is a mistake, and
    /// <c>->shapes()</c> is what was meant.
    /// </summary>
    private void CheckMaskForRegex(MethodCallNode m, TypeShape receiver, ExpressionRegion region)
    {
        if (m.Name is not ("find_all" or "matches") || receiver.Type != "string" || m.ArgumentList is null || m.Arguments.Count == 0) return;
        // Only a bare name in the first argument is looked at.
        if (m.Arguments[0].Value is not IdentifierNode { Name: { } name } identifier) return;

        var source = region.Source.ToSource(identifier.Span.Start);
        // The identifier must resolve to a mask type where it is written. A variable holding a
        // regex passes.
        if (!MaskContract.IsMaskType(result.TypeElement(result.RootScope.Innermost(source).Lookup(name, source)))) return;

        // The fix renames only the method, so the arguments stay as they are.
        Report(region.Source.ToSource(identifier.Span), DiagnosticSeverity.Hint, "KS5005",
            MaskContract.MaskNotRegex(m.Name, name),
            [new($"Write ->shapes({name})", [new(region.Source.ToSource(m.NameSpan), "shapes")])]);
    }

    /// <summary>
    /// The mask a call names: its <c>mask:</c> argument, or else a first positional argument that is neither one of
    /// the <see cref="ShapeFlags"/> nor a negation.
    /// </summary>
    internal static ArgumentNode? MaskArgument(IReadOnlyList<ArgumentNode> args)
    {
        // A named `mask:` wins. Otherwise only the first argument is considered, and only when it
        // is positional, not a shape flag and not a `not` negation.
        var mask = args.FirstOrDefault(a => a.Name == "mask")
            ?? (args.Count > 0 && args[0].Name is null
                    && !(args[0].Value is IdentifierNode first && ShapeFlags.Contains(first.Name))
                    && args[0].Value is not UnaryNode { Operator: "not" }
                ? args[0]
                : null);

        return mask;
    }
}
