using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Runtime;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Language.Catalog;

namespace KScript.Language.Analysis;

/// <summary>
/// A <c>&lt;type&gt;</c>. Where its fields come from, the parts a markup value must have, and the
/// functions that produce the type's <c>value</c>.
/// </summary>
public sealed partial class Analyzer
{
    private void AnalyzeType(MarkupElement e, ElementInfo info, Scope scope, Scope inner, bool markupMode)
    {
        AnalyzeAttributes(e, info, scope, "parse", "factory", "variants");
        CheckOptionsAreInBrackets(e);
        CheckRetiredModelOptions(e);

        // The names of this type's own fields, for spotting a field declared twice.
        HashSet<string> fieldNames = new(StringComparer.Ordinal);
        MarkupAttribute? inline = e.GetAttribute("fields");
        if (inline?.Value is not null)
        {
            foreach ((string source, int start) in SplitTopLevel(inline.Value.Value))
            {
                CheckInlineField(source, start, inline.Value, fieldNames);
            }
        }

        TypeShape? instance = result.DeclaredTypes.TryGetValue(e, out TypeShape? declared) ? declared : null;
        if (IsKScriptElementName(e, "model"))
        {
            // Model options need the type's name, so they're checked only when a shape was
            // declared.
            if (instance is not null) { CheckModelOptions(e, info, instance.Name); }
            // A mixin's drift isn't checked on its own.
            if (!IsModelMixin(e)) { CheckDrift(e); }
        }

        // A type whose only rules (if any) are refinements, so its members are set from the representation it wraps.
        bool refined = instance?.RefinementBase is not null;

        // Whether a construct block and a `<value>` rule have been seen; each is allowed once.
        bool singleValue = false; bool distinct = false;

        // Fields inside if-blocks are flattened into this walk, so `child.Parent == e` is what
        // separates direct children from branch contents.
        foreach (MarkupElement child in e.ChildElements.SelectMany(IfBlocks.Branches))
        {
            if (IsKScriptElementName(child, "validate") || IsKScriptElementName(child, "normalize") ||
                IsKScriptElementName(child, "fn") || IsKScriptElementName(child, "catch")) { continue; }

            // `<value>` sets the whole value of a type made from one other type, so it makes no sense on a record.
            if (child.Name == "value" && child.Parent == e)
            {
                // A `value` on a non-refined type still sets distinct, so a second one gets KS3007
                // again rather than KS4004.
                if (!refined) { Report(child.NameSpan, DiagnosticSeverity.Warning, "KS3007", "value: only goes in a type made from one other type, such as type MultiplierEntry with [string] { value: .group(1)->to_int() }. A type with fields reads as its record."); }
                else if (distinct) { Report(child.NameSpan, DiagnosticSeverity.Warning, "KS4004", "A type can only have one value: rule."); }
                distinct = true;
                continue;
            }

            // A record type has one construct block.
            if (child.Name == "construct" && IsKScriptElementName(e, "type") && !refined)
            {
                if (singleValue) { Report(child.NameSpan, DiagnosticSeverity.Warning, "KS4004", $"{e.GetAttributeValue("name")?.Trim()} has two construct blocks. Keep one."); }
                singleValue = true;
                continue;
            }

            // Nested declarations are handled further down.
            if (ComponentScript.IsNestedDeclaration(child)) { continue; }

            if (ComponentScript.NestedDeclarations.Contains(child.Name) && child.Parent == e)
            {
                Report(child.NameSpan, DiagnosticSeverity.Warning, "KS3007", ComponentScript.NestedOnlyInComponent(child));
                continue;
            }

            if (!IsKScriptElementName(child, "field"))
            {
                Report(child.NameSpan, DiagnosticSeverity.Warning, "KS3007", $"<type> can only hold <field>, <construct>, <validate>, <normalize>, <value>, <fn> and <catch> elements, not <{child.Name}>.");
                continue;
            }

            // A field below the type's own children lists what a caller passes, so it can't be computed.
            if (child.Parent != e && child.GetAttribute("value") is not null)
            {
                Report(child.NameSpan, DiagnosticSeverity.Warning, "KS3007", $"construct lists what a caller may pass, so '{child.GetAttributeValue("name")?.Trim()}' can't be worked out with =>. Declare it below construct.");
                continue;
            }

            // Runs before the refined check, so an option written as a field on a refinement gets
            // the option message rather than "no fields". Such fields are never added to
            // fieldNames.
            if (OptionWrittenAsField(e, child, instance, refined)) { continue; }

            // A refined type has no fields of its own.
            if (refined)
            {
                // RefinedRoot names what the type ultimately refines, for the message.
                Report(child.NameSpan, DiagnosticSeverity.Warning, "KS3007", $"{instance!.Name} refines {RefinedRoot(e, 0)}, so it has no fields. Use with [...] with record types to add fields.");
                continue;
            }

            // A trailing `?` doesn't make a field with the same name another field.
            MarkupAttribute? name = child.GetAttribute("name");
            // A field named "count ?" becomes "count": the last TrimEnd drops the space left after
            // the `?`.
            string? fieldName = name?.ValueText?.Trim().TrimEnd('?').TrimEnd();
            // Unnamed or blank-named fields are skipped so they never collide with each other.
            if (!string.IsNullOrEmpty(fieldName) && !fieldNames.Add(fieldName))
            {
                Report(TrimmedSpan(name!.Value), DiagnosticSeverity.Warning, "KS4004", $"The field '{fieldName}' is listed twice.");
            }
        }

        // A type with no fields, no file, no base and nothing it extends has nothing to hold.
        if (fieldNames.Count == 0 && e.GetAttribute("path") is null && e.GetAttribute("with") is null && e.GetAttribute("extends") is null
            && (!IsModelElement(e) || !IsModelMixin(e))
            && !((IsKScriptElementName(e, "type") || IsModelElement(e)) && e.ChildElements.Any(StatementIntoFunction)))
        {
            Report(e.NameSpan, DiagnosticSeverity.Warning, "KS3005", CodeArguments.TypeNeedsFields(e.GetAttributeValue("name")?.Trim()));
        }

        // `path="x.json"` with an unrecognised shape gets no fields, so the member list comes out short without the editor saying `x.json` couldn't be read.
        string? jsonSource = e.GetAttributeValue("path")?.Trim();
        if (!string.IsNullOrEmpty(jsonSource))
        {
            string? filePath = ResolvePath(jsonSource);
            // A path that doesn't resolve or whose file is missing gets no hint from here; only an
            // existing file with no known JSON shape does.
            if (filePath is not null && files.FileExists(filePath) && result.JsonFileShape(jsonSource) is null)
            {
                Report(TrimmedSpan(e.GetAttribute("path")!.Value!), DiagnosticSeverity.Hint, "KS3006", $"'{jsonSource}' isn't a JSON file the editor can read, so the type's fields from it aren't known.");
            }
        }

        CheckWithNames(e);
        CheckTypeOptionKinds(e, instance);
        CheckInheritedMembers(e);
        if (IsModelElement(e)) { CheckModelHooks(e); }
        CheckMaskLayout(e);
        CheckMethodContract(e, instance);

        // A field's default is read in a scope of its own.
        foreach (MarkupElement child in e.ChildElements.SelectMany(IfBlocks.Branches))
        {
            if (IsKScriptElementName(child, "field") && child.GetAttribute("default")?.Value is not null)
            {
                // Parented on inner, not scopeInner, so a default can't see the type's fields or
                // `this`.
                fieldDefaultScopes[child] = new Scope(inner, child.GetAttribute("default")!.Value!.SourceSpan);
            }
        }

        // What a function on this type can see: its fields and `this`, or the value a refinement holds.
        Scope scopeInner = new(inner, e.Span);
        if (instance is not null)
        {
            if (refined)
            {
                // A checked type's `value` is read through its checked shape.
                if (instance.CheckedShape is not null)
                {
                    // Uses the read shape for both the symbol and its description.
                    DeclareImplicit(scopeInner, "value", ReadShape(instance), ComputedValues.ReadValue(ReadShape(instance).Display()), e);
                }
                else
                {
                    DeclareImplicit(scopeInner, "value", instance.RefinementBase!, "The underlying " + instance.RefinementBase!.Display() + " value.", e);
                }
            }
            else
            {
                foreach (FieldInfo field in instance.Fields.Values)
                {
                    // A field without a description gets "The <name> field.".
                    DeclareImplicit(scopeInner, field.Name, field.Shape, field.Description ?? "The " + field.Name + " field.", e, field.Declaration);
                }
                DeclareImplicit(scopeInner, "this", instance, "The " + instance.Name + " itself.", e);
            }
        }

        // A refined type's `factory` is read with the value that has passed the type's rules.
        if (refined && e.GetAttribute("factory") is { Value: not null } factory)
        {
            // Like parse and defaults, this scope hangs off inner, so only `value` is added here;
            // fields and `this` aren't in it.
            Scope factoryScope = new(inner, TrimmedSpan(factory.Value!));
            DeclareImplicit(factoryScope, "value", instance!.RefinementBase!, "The " + instance.RefinementBase!.Display() + " value, which has passed " + instance.Name + "'s rules.", e);
            AnalyzeExpressionRegion(factory.Value, RegionKind.Expression, factoryScope, e, factory);
        }

        CheckFactory(e, instance);

        // A `parse` turns text into this type: `value` is the text and `match` the pattern's match.
        if (e.GetAttribute("parse") is { Value: not null } parse)
        {
            Scope parseInner = new(inner, TrimmedSpan(parse.Value!));
            DeclareImplicit(parseInner, "value", new TypeShape("string"), "The text being read.", e);
            DeclareImplicit(parseInner, "match", new TypeShape("map"), "The pattern's match: { text, index, groups, captures }.", e);
            AnalyzeExpressionRegion(parse.Value, RegionKind.Expression, parseInner, e, parse);
        }

        // A nested declaration whose own file doesn't exist yet can be moved out to it.
        foreach (MarkupElement child in e.ChildElements.Where(ComponentScript.IsNestedDeclaration))
        {
            // Offered only for a saved code file, a named declaration, and a target file that
            // doesn't exist yet.
            if (result.Path is not null && IsCode && child.GetAttribute("name")?.Value is not null
                && MoveTarget(child, result.Path) is { } nestedTo && !files.FileExists(nestedTo))
            {
                string nestedName = child.GetAttributeValue("name").Trim();
                QuickFix? nestedFix = DeclarationMove.Fix(
                    "Move " + nestedName + " to " + ProjectRelative(nestedTo),
                    result.Path, result.Source, result.Markup, child, nestedTo, true);
                // Fix can come back null, in which case no action is added.
                if (nestedFix is not null) { result.Actions.Add(new CodeAction(TrimmedSpan(child.GetAttribute("name")!.Value!), nestedFix)); }
            }
        }
        // The first walk uses the outer scope and leaves out `markup`; the second uses the type's
        // scope and keeps it. Both leave out nested declarations.
        WalkChildren(e.Children.Where(n => n is not MarkupElement me || (!ComponentScript.IsNestedDeclaration(me) && me.Name != "markup")).ToList(), inner, markupMode);
        WalkChildren(e.Children.Where(n => n is not MarkupElement m || !ComponentScript.IsNestedDeclaration(m)).ToList(), scopeInner, markupMode);
        // Inside `<validate>`, `<normalize>` and a refinement's `<value>`, `value` is the value being checked, and
        // `this` is there too except in `<normalize>`.
        foreach (MarkupElement check in e.ChildElements.Where(check => IsKScriptElementName(check, "validate") || IsKScriptElementName(check, "normalize") || (refined && check.Name == "value")))
        {
            // Nested in scopeInner, so checks also see the fields, or a refinement's `value`,
            // declared there.
            Scope checkInner = new(scopeInner, check.Span);
            // The checked shape wins over the refinement base when both exist; a record checks itself.
            TypeShape checkedShape = instance!.CheckedShape ?? instance.RefinementBase ?? instance;
            DeclareImplicit(checkInner, "value", checkedShape, check.Name == "value" || instance.CheckedShape is not null ? ComputedValues.CheckedValue(checkedShape.Display()) : "The underlying " + checkedShape.Display() + " value.", e);
            if (check.Name != "normalize")
            {
                DeclareImplicit(checkInner, "this", instance!, "The " + instance!.Name + " being checked.", e);
            }
            // The check element itself is walked here with its own `value` and `this` in scope.
            WalkChildren([check], checkInner, markupMode);
        }

        // `<return>` statements exit the enclosing function, so the shape they send back is recorded for it.
        if (e.ChildElements.Any(KScript.Syntax.Markup.ValueShapes.IsReturn))
        {
            // Only regions received by a `return` or `fn` directly under this type count.
            List<TypeShape> returned = result.Regions.Where(r => r.Element is { } receiver && r.Parse?.Root is not null
                    && (IsKScriptElementName(receiver, "return") || IsKScriptElementName(receiver, "fn"))
                    && receiver.Parent == e)
                .Select(r => Infer(r.Parse.Root, r)).ToList();
            if (returned.Count > 0)
            {
                foreach (MarkupElement ret in e.ChildElements.Where(KScript.Syntax.Markup.ValueShapes.IsReturn))
                {
                    RecordReturnShape(ret, returned);
                }
            }
        }
    }

    /// <summary>
    /// Options that only a record or only a refinement can carry, reported where the other kind of
    /// <c>&lt;type&gt;</c> carries them, along with the problems the refined root reports for a refinement's rules.
    /// </summary>
    private void CheckTypeOptionKinds(MarkupElement e, TypeShape? instance)
    {
        // Only `<type>` elements with a known shape are checked; models fall out here.
        if (instance is null || !IsKScriptElementName(e, "type")) { return; }
        string typeName = instance.Name;

        if (instance.RefinementBase is not null)
        {
            // The first `with` name is preferred over the refined root for the message.
            string? baseName = WithNames(e).FirstOrDefault() ?? RefinedRoot(e, 0);
            foreach (string option in TypeOptions.RecordOnly)
            {
                MarkupAttribute? attribute = e.GetAttribute(option);
                if (attribute is not null)
                {
                    Report(OptionSpan(attribute), DiagnosticSeverity.Warning, "KS3006", TypeOptions.NotOnRefinement(option, typeName, baseName));
                }
            }

            string? root = RefinedRoot(e, 0);
            // Without a refined root there is nothing to check the rules against.
            if (root is null) { return; }
            foreach (RuleProblem problem in TypeRules.DeclarationProblems(rule => e.GetAttribute(rule)?.ValueText, root, typeName))
            {
                MarkupAttribute? attribute = e.GetAttribute(problem.Rule);
                // A problem whose rule isn't written as an attribute is reported on the element's
                // name.
                Report(attribute is not null ? OptionSpan(attribute) : e.NameSpan, DiagnosticSeverity.Warning, "KS3006", problem.Message);
            }
            // Returns so a refinement is never checked against RefinementOnly.
            return;
        }

        foreach (string option in TypeOptions.RefinementOnly)
        {
            MarkupAttribute? attribute = e.GetAttribute(option);
            if (attribute is not null)
            {
                Report(OptionSpan(attribute), DiagnosticSeverity.Warning, "KS3007", TypeOptions.NotOnRecord(option, typeName));
            }
        }
    }

    /// <summary>The option's value, or its name when the value is missing or blank.</summary>
    private TextSpan OptionSpan(MarkupAttribute attr)
    {
        // For `min=""` or `min="  "` the name is highlighted, since the value has no width.
        if (attr.Value is null || attr.Value.Value.Trim().Length == 0) { return attr.NameSpan; }
        return TrimmedSpan(attr.Value);
    }

    /// <summary>
    /// Whether a <c>&lt;field&gt;</c> directly inside a <c>&lt;type&gt;</c>, named <c>extra</c> or <c>path</c>
    /// with a literal value, is the type's option written as a field. Such a field is remembered and
    /// reported; on a record a code action moves it into the type's head.
    ///
    /// <para>
    /// The value is read from <c>type</c>, or else <c>default</c>. A quoted value counts for both options; for
    /// <c>extra</c> the bare words <c>drop</c>, <c>keep</c> and <c>error</c> count too.
    /// </para>
    /// </summary>
    private bool OptionWrittenAsField(MarkupElement type, MarkupElement field, TypeShape? instance, bool refined)
    {
        if (instance is null || field.Parent != type || !IsKScriptElementName(field, "field") || !IsKScriptElementName(type, "type")) { return false; }
        string? name = field.GetAttributeValue("name")?.Trim();
        if (name != "extra" && name != "path") { return false; }

        // `??` falls back only on a missing `type`, so `type=""` returns false even when `default`
        // holds an option value.
        string typeAttribute = field.GetAttributeValue("type") ?? field.GetAttributeValue("default");
        string written = typeAttribute is null ? null : typeAttribute.Trim();
        if (string.IsNullOrEmpty(written)) { return false; }
        // Quotes must match and enclose something: `"x"` and `'x'` count, while `"x'` and a lone
        // `"` don't.
        bool quoted = written.Length >= 2
            && (written[0] == '"' || written[0] == '\'')
            && written[written.Length - 1] == written[0];
        string value = quoted ? written.Substring(1, written.Length - 2) : written;

        // Any quoted value counts for either name; the bare words count only for `extra`, so
        // `path` with `drop` is an ordinary field.
        bool option = quoted
            || (name == "extra" && (value == "drop" || value == "keep" || value == "error"));
        if (!option) { return false; }

        // Recorded before either report, so refined and record types both remember it.
        optionWrittenAsField.Add(field);

        if (refined)
        {
            Report(field.NameSpan, DiagnosticSeverity.Warning, "KS3007",
                TypeOptions.NotOnRefinement(name, instance.Name, WithNames(type).FirstOrDefault()
                    ?? RefinedRoot(type, 0)));
            return true;
        }

        // A path is written quoted in the type's head; extra's word stands bare.
        string display = name == "path" ? "\"" + value + "\"" : value;
        QuickFix? fix = null;
        DecodedText? typeName = type.GetAttribute("name")?.Value;
        if (typeName is not null
            // Only when the head holds nothing but the name and description, so the option can follow the name.
            && !type.Attributes.Any(a => a.Name != "name" && a.Name != "description" && a.Span.Start < type.ContentSpan.Start && a.NameSpan.Length > 0))
        {
            string markup = result.Source.Text;
            int from = field.Span.Start;
            // The removal widens over leading tabs and spaces, trailing tabs, spaces and
            // semicolons, then one '\n', so the field's whole line disappears rather than leaving
            // a blank one.
            while (from > 0 && (markup[from - 1] == '\t' || markup[from - 1] == ' ')) { from--; }
            int to = field.Span.End;
            while (to < markup.Length && (markup[to] == '\t' || markup[to] == ' ' || markup[to] == ';')) { to++; }
            if (to < markup.Length && markup[to] == '\n') { to++; }
            fix = new QuickFix(
                $"Move to type {instance.Name}({name}: {display})",
                new TextChange(new TextSpan(TrimmedSpan(typeName).End, 0), "(" + name + ": " + display + ")"),
                new TextChange(TextSpan.FromBounds(from, to), string.Empty));
        }
        Report(field.NameSpan, DiagnosticSeverity.Warning, "KS3007",
            TypeOptions.WrittenAsField(name, instance.Name, display), fix is null ? null : new[] { fix });
        return true;
    }

    /// <summary>
    /// Checks that a type with <c>extends</c> has what its target asks for: <c>Mask</c> a layout field,
    /// <c>Component</c> the component's methods, and any other type the method signatures it declares.
    /// </summary>
    private void CheckMethodContract(MarkupElement type, TypeShape? shape)
    {
        MarkupAttribute? extends = type.GetAttribute("extends");
        if (extends?.Value is null || shape is null) { return; }
        string target = extends.ValueText.Trim();
        // A blank `extends` value is ignored here.
        if (target.Length == 0) { return; }
        TextSpan span = TrimmedSpan(extends.Value!);

        // A refinement isn't checked.
        if (shape.RefinementBase is not null) { return; }

        // Mask asks only for a `layout` field; no method signatures are checked.
        if (target == "Mask")
        {
            if (!shape.Fields.ContainsKey("layout"))
            {
                Report(span, DiagnosticSeverity.Warning, "KS3005", KScript.Syntax.Markup.MaskContract.Needs(shape.Name));
            }
            return;
        }

        System.Collections.Generic.IEnumerable<MethodSignature> required;
        if (target == "Component")
        {
            required = MethodSignature.Component;
        }
        else
        {
            Symbol? target_ = result.RootScope.Lookup(target, type.Span.Start);
            Dictionary<string, MethodSignature>? signatures = target_?.Shape.Instance?.Signatures;
            // A symbol whose shape has no signatures, or an empty set, falls to the else branch.
            if (target_ is not null && signatures is not null && signatures.Count > 0)
            {
                result.References.Add(new SymbolReference(target_, span));
                // Only a same-file symbol (no SourcePath) declared after this type is reported.
                // The contract is still checked against its signatures.
                if (target_.SourcePath is null && target_.DeclarationSpan.Start > type.Span.Start)
                {
                    Report(span, DiagnosticSeverity.Warning, "KS3006",
                        $"Declare {target} before {shape.Name}.");
                }
                required = signatures.Values;
            }
            else
            {
                // Tells an unknown name apart from a known one that declares no signatures.
                if (result.RootScope.Lookup(target, type.Span.Start) is null)
                {
                    // Suggest the closest name that does declare signatures.
                    IEnumerable<string> named = new[] { "Mask", "Component" }.Concat(
                        result.RootScope.VisibleAt(type.Span.Start)
                            .Where(s => s.Shape.Instance?.Signatures.Count > 0)
                            .Select(s => s.Name));
                    // Candidates are Mask, Component and any visible symbol with signatures; a
                    // null result means nothing was close enough.
                    string fix_ = Spelling.Closest(target, named);
                    Report(span, DiagnosticSeverity.Warning, "KS3006",
                        "Unknown type '" + target + "'." + (fix_ == null ? " Declare it before " + shape.Name + " or import its file." : " Did you mean " + fix_ + "?"),
                        fix_ == null ? null : new[] { new QuickFix("Change to " + fix_, new TextChange(span, fix_)) });
                }
                else
                {
                    Report(span, DiagnosticSeverity.Warning, "KS3006", "'" + target + "' does not declare method signatures.");
                }
                return;
            }
        }

        foreach (MethodSignature signature in required)
        {
            // A missing method leaves member null, so Problem receives null.
            shape.Methods.TryGetValue(signature.Name, out Symbol? member);
            MarkupElement? declaration_ = member?.DeclaringElement;

            // A component's render is the page render CheckRenders finds; when it finds none among the component's
            // renders, the signature isn't checked.
            if (target == "Component" && signature == MethodSignature.Render && !CheckRenders(type, shape.Name, out declaration_))
            {
                continue;
            }
            string? problem = signature.Problem(declaration_);
            if (problem is null) { continue; }

            // The member's own name, so the editor marks the offending method rather than the
            // attribute value that says what it ought to be.
            Report((declaration_?.NameSpan) ?? span, DiagnosticSeverity.Warning, "KS3006",
                shape.Name + " must " + problem + " to extend " + target + ".");
        }
    }

    /// <summary>
    /// Reports a <c>&lt;render&gt;</c> whose surface can't be named and a surface rendered twice, and finds the
    /// render on the page. True when there is a page render, or no render at all.
    /// </summary>
    private bool CheckRenders(MarkupElement type, string name, out MarkupElement? page)
    {
        page = null;
        HashSet<string> surfaces = new(StringComparer.Ordinal);
        foreach (MarkupElement render in type.ChildElements.Where(ComponentScript.IsRender))
        {
            // The catalog supplies each element's package so the surface can be named.
            string? surface = ComponentScript.SurfaceOf(render, element => catalog.GetElement(element)?.Package);
            if (surface is null)
            {
                Report(render.NameSpan, DiagnosticSeverity.Warning, "KS3006", ComponentScript.NameTheSurface(name));
            }
            else if (!surfaces.Add(surface))
            {
                Report(render.NameSpan, DiagnosticSeverity.Warning, "KS4004", ComponentScript.TwoRenders(name, surface));
            }
            else if (surface == "page")
            {
                // Set only on the first page render, since duplicates are caught above.
                page = render;
            }
        }

        // No render at all passes too.
        return page is not null || !type.ChildElements.Any(ComponentScript.IsRender);
    }

    /// <summary>Declares a symbol that exists in a scope without being written in the source, such as <c>value</c> or <c>this</c>.</summary>
    private void DeclareImplicit(Scope scope, string name, TypeShape shape, string description, MarkupElement e, TextSpan? declaration = null)
    {
        // IsField is true only when a declaration span is passed; otherwise DeclarationSpan is the
        // default span.
        var symbol = new Symbol { Name = name, Kind = SymbolKind.Parameter, Shape = shape, Description = description, DeclaringElement = e, DeclarationSpan = declaration ?? default, IsField = declaration is not null };
        result.Symbols.Add(symbol);
        // Declared at the element's start offset, whatever span the scope covers.
        scope.Declare(symbol, e.Span.Start);
    }
}
