using KScript.Data;
using KScript.Http;
using KScript.Language.Catalog;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System.Globalization;

namespace KScript.Language.Analysis;

/// <summary>Walks a parsed document and produces a <see cref="DocumentAnalysis" />.</summary>
public sealed partial class Analyzer
{
    /// <summary>Whether <paramref name="node" /> is a <c>validate</c>, <c>normalize</c> or <c>value</c>
    /// element of a refined type.</summary>
    private static bool RefinementRule(MarkupNode node, bool refined) => refined && node is MarkupElement { Name: "validate" or "normalize" or "value" };

    /// <summary>A fresh shape with <paramref name="instance" />'s type, spelling, declared flag and
    /// element type.</summary>
    private static TypeShape ReadShape(TypeShape instance) => new(instance.Type) { Spelling = instance.Spelling, Declared = instance.Declared, Element = instance.Element };

    /// <summary>A type's own <c>value</c> element, if it has one.</summary>
    private static MarkupElement? ComputedRule(MarkupElement e) => e.ChildElements.FirstOrDefault(static c => c.Name == "value");

    /// <summary>Computes a type's <c>value</c> from its own <c>value</c> element; otherwise borrows
    /// the first type it's built on that has a checked shape, working that type out first when
    /// it's declared in this document.</summary>
    private void ApplyComputedValue(MarkupElement e, TypeShape shape, HashSet<MarkupElement> done)
    {
        // The done set stops a chain of types that leads back to itself, since the recursive call
        // below shares it. A type is also worked out at most once per set, however many types
        // build on it.
        if (!done.Add(e) || shape.RefinementBase is null) { return; }
        var baseType = shape.RefinementBase;

        // Its own <value> element wins.
        if (ComputedRule(e) is { } rule)
        {
            // An own value element with no value attribute still wins. The base types are not
            // consulted.
            if (rule.GetAttribute("value")?.Value is not { } written) { return; }
            var parsed = ExpressionParser.ParseExpression(written.Value);
            var region = new ExpressionRegion { Kind = RegionKind.Expression, Source = written, Element = rule, Attribute = rule.GetAttribute("value") };

            // A value that doesn't parse to an expression is read as null against the base type.
            shape.ReadAs(parsed.Root is not { } body ? null : (types ??= new TypeInference(catalog, result)).ComputedResult(body, baseType, shape, region), baseType);
            return;
        }

        foreach (var name in WithNames(e))
        {
            var bareName = TypeInference.WithoutTypeArguments(name);
            // A type declared in this document, not only one in the standard library.
            TypeShape? factory;
            if (TypeElementNamed(bareName) is { } declaredElement && result.DeclaredTypes.TryGetValue(declaredElement, out var declared))
            {
                // The declared type is worked out first, so its checked shape is set before the
                // test below reads it.
                ApplyComputedValue(declaredElement, declared, done);
                factory = declared;
            }
            else
            {
                factory = result.RootScope.Lookup(bareName, e.Span.Start)?.Shape.Instance;
            }
            // A type without a checked shape is passed over for the next one the type builds on.
            if (factory?.CheckedShape is null) { continue; }

            // The first type it's built on with a checked shape.
            shape.ReadAs(factory, baseType);
            return;
        }
    }

    /// <summary>Offers the indexes and names a pattern captures for a <c>->group()</c> call's
    /// <c>which</c> argument, and reports a literal one the pattern doesn't capture.</summary>
    private void CheckPatternGroup(Symbol method, IReadOnlyList<ArgumentNode> args, ExpressionRegion region, TextSpan nameSpan)
    {
        if (!patternGroupMethods.TryGetValue(method, out var pattern)) { return; }

        // A valid index, then a quoted form of each group's name the pattern captures,
        // whichever the name is written as.
        var names = PatternGroups.Keys(pattern);
        // Indexes run from 0, the whole match, to names.Count. Two captured names give "0", "1",
        // "2". Names made only of digits are already offered as indexes, so they get no quoted
        // form.
        var suggestions = Enumerable.Range(0, names.Count + 1).Select(static n => n.ToString(CultureInfo.InvariantCulture))
            .Concat(names.Where(static k => !k.All(static c => char.IsAsciiDigit(c))).Select(static k => "'" + k + "'"))
            .ToList();
        // A named which argument is used first, otherwise the first positional argument.
        var which = args.FirstOrDefault(static a => a.Name == "which") ?? args.FirstOrDefault(static a => a.Name is null);
        var source = result.Source.Text;
        var at = nameSpan.End;
        // Spaces and tabs between the name and '(' are skipped.
        while (at < source.Length && source[at] is (' ' or '\t')) { at++; }
        // Zero-width slots go just after the '(' and after each space or tab that follows it, up
        // to the first other character or the end of the text. With "group(  )" there are three:
        // after the '(' and after each space, the last sitting on the ')'.
        if (which is null && at < source.Length && source[at] == '(')
        {
            // Empty brackets: where the argument would be written.
            for (var i = at + 1; ; i++)
            {
                result.ExpectedTypes.Add(new ExpectedType(new TextSpan(i, 0), "group", suggestions));
                if (i == source.Length || source[i] is not (' ' or '\t')) { break; }
            }
            return;
        }
        if (which?.Value is null) { return; }

        // The argument's span is mapped from the expression text to the document.
        var located = region.Source.ToSource(which.Value.Span);
        result.ExpectedTypes.Add(new ExpectedType(located, "group", suggestions));

        // A declared group can't depend on arguments: one call's group name doesn't decide whether
        // another's passes.
        if (method.DeclaringElement?.GetAttribute("factory") is not null) { return; }

        // Only a whole-number literal, a negated one or a plain string with no template is
        // checked. Anything else is known only at run time, so nothing is reported for it.
        object? captured = which.Value switch
        {
            LiteralNode { Kind: LiteralKind.Number } literal when double.TryParse(literal.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => number,
            LiteralNode { Kind: LiteralKind.String, Template: null } literal => literal.Value,
            UnaryNode { Operator: "-", Operand: LiteralNode { Kind: LiteralKind.Number } literal } when double.TryParse(literal.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => -number,
            _ => null
        };
        if (captured is null) { return; }

        var wording = method.DeclaringElement!.GetAttributeValue("name")?.Trim();
        if (PatternGroups.Problem(pattern, wording, captured) is not { } problem) { return; }
        // A quick fix is offered only for a string name with a close captured name. It replaces
        // the whole argument with that name in quotes.
        var closest = captured is string text ? PatternGroups.Closest(pattern, text) : null;
        Report(located, DiagnosticSeverity.Error, "KS5009", problem,
            closest is null ? null : [new QuickFix("Change to '" + closest + "'", [new TextChange(located, "'" + closest + "'")])]);
    }

    /// <summary>Gives a regular-expression type a <c>->group()</c> method read from its pattern,
    /// unless the type declares one of its own.</summary>
    private void AddPatternGroups(MarkupElement e, TypeShape shape)
    {
        // Only a type that has methods or computes its value gets a generated group method.
        if (shape.Methods.Count == 0 && !ComputesValue(e)) { return; }

        // A group method the type declares itself stays; without a pattern there's nothing to
        // read the groups from.
        if (shape.Methods.TryGetValue("group", out var existing) && !patternGroupMethods.ContainsKey(existing)) { return; }
        // Both a written pattern and the pattern read from the type's rules are needed.
        if (e.GetAttribute("pattern") is not { Value: not null } source || RulesOf(e)?.Pattern is not { } grammar) { return; }

        var method = new Symbol
        {
            Name = "group",
            Kind = SymbolKind.Function,
            DeclarationSpan = TrimmedSpan(source.Value),
            DeclaringElement = e,
            Description = "A part of the value its pattern captured: ->group(1) for the first group, ->group('divisor') for a named one, "
                + "->group(0) for the whole match. raw reads the text as it was given, before normalize changed it. "
                + "Null when the group took no part in the match.",
            ReturnShape = new TypeShape("string") { Declared = true }
        };
        method.Parameters.Add(new FunctionParameter { Name = "which", Type = "int|string" });
        method.Parameters.Add(new FunctionParameter { Name = "raw", Type = "bool", Default = "false" });
        // Registering the method here marks it as generated. A later pass then finds it in
        // patternGroupMethods and replaces it, instead of keeping it as a group method the type
        // declared itself.
        patternGroupMethods[method] = grammar;
        shape.Methods[method.Name] = method;
    }

    /// <summary>Whether a type computes its <c>value</c>: its own <c>value</c> element, or a type it
    /// builds on that does or that has a checked shape.</summary>
    private bool ComputesValue(MarkupElement e, int depth = 0)
        => depth < 32 && (ComputedRule(e) is not null || WithNames(e).Any(n =>
            TypeElementNamed(TypeInference.WithoutTypeArguments(n)) is { } inherited && inherited != e && ComputesValue(inherited, depth + 1)
            || result.RootScope.Lookup(TypeInference.WithoutTypeArguments(n), e.Span.Start)?.Shape.Instance?.CheckedShape is not null));

    /// <summary>A copy of <paramref name="scope" /> that returns a query of <paramref name="shape" />,
    /// keeping the callback a test declared for it.</summary>
    private Symbol InheritedScope(Symbol scope, TypeShape shape)
    {
        var inherited = new Symbol
        {
            Name = scope.Name,
            Kind = SymbolKind.Function,
            DeclarationSpan = scope.DeclarationSpan,
            DeclaringElement = scope.DeclaringElement,
            Description = scope.Description,
            MethodLocation = scope.MethodLocation,
            SourcePath = scope.SourcePath,
            ReturnShape = new TypeShape("query") { Name = shape.Name, Instance = shape }
        };
        inherited.Parameters.AddRange(scope.Parameters);
        // The copy is a new symbol, so the callback stored against the original is stored again
        // against the copy.
        if (scopeDeclarations.TryGetValue(scope, out var callback)) { scopeDeclarations[inherited] = callback; }
        return inherited;
    }

    /// <summary>The fields a model declares: each <c>name:type</c> of its <c>fields</c> attribute,
    /// and each typed input that isn't computed, with whether it's optional.</summary>
    private IEnumerable<(string Name, string Type, bool Optional)> ModelFieldTypes(MarkupElement e)
    {
        if (e.GetAttribute("fields")?.Value is { } entries)
        {
            foreach (var (part, _) in SplitTopLevel(entries.Value))
            {
                // Whatever follows '=' is a default. The colon is looked for only before it, so
                // "n:int=0" gives ("n", "int", optional).
                var equals = part.IndexOf('=');
                var declared = equals >= 0 ? part[..equals] : part;
                // A part without a colon names no type and is left out.
                if (declared.IndexOf(':') is var colon and >= 0)
                {
                    var name = declared[..colon].Trim();
                    var type = declared[(colon + 1)..].Trim();
                    yield return (name.TrimEnd('?').TrimEnd(), type, equals >= 0 || name.EndsWith("?", StringComparison.Ordinal) || type.EndsWith("?", StringComparison.Ordinal));
                }
            }
        }
        foreach (var input in TypeBody.Inputs(e))
        {
            var name = input.GetAttributeValue("name")?.Trim();
            var type = input.GetAttributeValue("type")?.Trim();
            // A field must have a name and a type. An input with a value attribute is computed and
            // is not a field.
            if (string.IsNullOrEmpty(name) || type is null || input.GetAttribute("value") is not null) { continue; }

            yield return (name.TrimEnd('?').TrimEnd(), type,
                input.GetAttribute("default") is not null || name.EndsWith("?", StringComparison.Ordinal) || type.EndsWith("?", StringComparison.Ordinal));
        }
    }

    /// <summary>The relations a model declares: its own, then each mixin it's built on (a chain
    /// of them included), in order and once each by name.</summary>
    private IEnumerable<(string Name, MarkupElement Element, bool List, bool HoldsKey)> ModelRelations(MarkupElement e) => ModelRelations(e, []);

    private IEnumerable<(string Name, MarkupElement Element, bool List, bool HoldsKey)> ModelRelations(MarkupElement e, HashSet<MarkupElement> seen)
    {
        // A mixin reached twice, or a chain that loops, contributes only once.
        if (!seen.Add(e)) { yield break; }

        var own = new HashSet<string>(StringComparer.Ordinal);
        foreach (var relation in OwnModelRelations(e)) { own.Add(relation.Name); yield return relation; }

        foreach (var block in WithNames(e).Select(TypeElementNamed).Where(b => b is not null && IsModelElement(b) && IsModelMixin(b)))
        {
            // own.Add both filters and records each name, so the first relation with a name wins.
            // The model's own relations shadow its mixins', and an earlier mixin's shadow a later
            // one's.
            foreach (var relation in ModelRelations(block!, seen).Where(r => own.Add(r.Name))) { yield return relation; }
        }
    }

    /// <summary>The fields a model gets without declaring them: its key, unless it names one,
    /// and the timestamps and soft deletes it asks for.</summary>
    private void FillModelFields(MarkupElement e, TypeShape shape)
    {
        var options = ModelOptions(e);
        shape.Table = ModelInfo.TableOf(e.GetAttributeValue("table"), e.GetAttributeValue("name")?.Trim() ?? "");
        var first = ModelInfo.KeyOf(options.GetValueOrDefault("key"));
        // The key the database numbers goes ahead of the fields the model declares.
        if (!shape.Fields.ContainsKey(first) && !options.ContainsKey("key"))
        {
            // Rebuilding, not inserting, is what puts the key first. The declared fields are
            // copied out, cleared and added back after it.
            var declared = shape.Fields.ToList();
            shape.Fields.Clear();
            shape.Fields[first] = new FieldInfo(first, new TypeShape("number") { Declared = true }, null, "The record's key, numbered by the database.", "int") { Generated = true };
            foreach (var field in declared) { shape.Fields[field.Key] = field.Value; }
        }

        if (IsYes(options.GetValueOrDefault("timestamps")))
        {
            // These replace a declared field of the same name.
            shape.Fields["created_at"] = new FieldInfo("created_at", new TypeShape("date") { Declared = true }, null, "When the record was added.", "date");
            shape.Fields["updated_at"] = new FieldInfo("updated_at", new TypeShape("date") { Declared = true }, null, "When the record was last saved.", "date");
        }

        if (IsYes(options.GetValueOrDefault("soft_deletes")))
        {
            shape.Fields["deleted_at"] = new FieldInfo("deleted_at", new TypeShape("date") { Declared = true }, null, "When the record was deleted, or null.", "date?");
        }
    }

    /// <summary>The relations a model declares: a relation whose key this model holds adds that
    /// key as a field, a counted one adds a <c>_count</c> field, and each relation becomes a method
    /// that starts a query of the records it points at.</summary>
    private void FillRelations(MarkupElement e, TypeShape shape)
    {
        // ToList snapshots the relations before any method or field is added to this shape.
        foreach (var (name, target, list, holdsKey) in ModelRelations(e).ToList())
        {
            // targetShape stays null when the target has no declared shape, and the query's
            // instance is then null.
            result.DeclaredTypes.TryGetValue(target, out var targetShape);
            var record = target.GetAttributeValue("name")?.Trim();

            // The key of the record it points at, typed like that record's own key.
            if (holdsKey)
            {
                var key = ModelInfo.KeyOf(ModelOptions(target).GetValueOrDefault("key"));
                var field = Relation.ForeignKeyName(name, key);
                // A field the model declares under this name is kept.
                if (!shape.Fields.ContainsKey(field))
                {
                    // The key field is typed like the target's field of the same name. Failing
                    // that, "id" is a number and any other key is unknown.
                    var attribute = ModelFieldTypes(target).Where(f => f.Name == key).Select(f => TypeNamed(f.Type, 0)).FirstOrDefault();
                    attribute ??= key == "id" ? new TypeShape("number") { Declared = true } : TypeShape.Unknown;
                    shape.Fields[field] = new FieldInfo(field, attribute, null, "The " + key + " of the " + name + " (a " + record + ").");
                }
            }

            // The same holds for a declared _count field.
            if (list && !shape.Fields.ContainsKey(name + "_count"))
            {
                shape.Fields[name + "_count"] = new FieldInfo(name + "_count", new TypeShape("number") { Declared = true }, null,
                    "How many " + name + " there are, on records read with ->with_count(" + name + ").") { Generated = true };
            }

            Symbol method = new() { Name = name, Kind = SymbolKind.Function, DeclaringElement = e }; method.Description = "The " + name + " relation as a query of " + record + " records, to filter, count or add to: ->" + name + "()->where(...), ->" + name + "()->create(...)" + (list ? ", ->" + name + "()->attach(...) for a many to many relation." : ".");
            method.ReturnShape = new TypeShape("query") { Name = record, Instance = targetShape };
            shape.Methods[name] = method;
        }
    }

    /// <summary>A type's fields: those of the JSON sample its <c>path</c> names, each entry of its
    /// <c>fields</c> attribute, and each field element in its body.</summary>
    private void FillFields(MarkupElement e, TypeShape shape)
    {
        // The sample's fields come first, then the fields attribute, then field elements. A later
        // source overwrites an earlier one with the same name.
        if (e.GetAttributeValue("path")?.Trim() is { Length: > 0 } path && result.JsonFileShape(path) is { } pathShape)
        {
            // For a list sample, the fields come from its element shape.
            foreach (var f in (pathShape.Type == "list" ? pathShape.Element : pathShape)?.Fields.Values ?? Enumerable.Empty<FieldInfo>())
            {
                shape.Fields[FieldName(f.Name)] = new FieldInfo(FieldName(f.Name), f.Shape, null, "From the sample file.");
            }
        }
        if (e.GetAttribute("fields") is { Value: { } multi })
        {
            foreach (var (name, type, span, defaultValue) in InlineFields(multi))
            {
                // The field's own location even when built from a `fields=` header, so go to
                // definition and Find References land on its name instead of the whole header.
                shape.Fields[name] = new FieldInfo(name, TypeNamed(type, span.Start) ?? TypeShape.Unknown, span, defaultValue ? "Optional." : null, type, defaultValue) { Required = !defaultValue, MayBeNull = defaultValue };
            }
        }
        foreach (var child in TypeBody.Fields(e))
        {
            var nameAttribute = child.GetAttribute("name");
            var name = nameAttribute?.ValueText?.Trim()?.TrimEnd('?').TrimEnd();
            if (string.IsNullOrEmpty(name)) { continue; }
            var typeName = child.GetAttributeValue("type");
            var from = child.GetAttributeValue("from")?.Trim();
            var description = child.GetAttributeValue("description");
            var origin = from is null ? child.GetAttribute("value") is not null ? "Worked out from the other fields." : null : "Read from " + from + ".";
            description = description is null || origin is null ? description ?? origin : description + " " + origin;
            bool optional = nameAttribute.ValueText.TrimEnd().EndsWith('?') || IsYes(child.GetAttributeValue("optional")) || child.GetAttribute("default") is not null;
            // OwnState is set for a field with no value attribute that is not an input.
            bool computed = child.GetAttribute("value") is null && !TypeBody.IsInput(child);
            // Without a type, the field is typed from a default literal, then falls back to
            // unknown.
            TypeShape fieldType = typeName is null ? child.GetAttribute("default") is { Value: not null } defaulted ? ValueShape(defaulted.ValueText) : TypeShape.Unknown : TypeNamed(typeName, child.Span.Start) ?? TypeShape.Unknown;
            shape.Fields[name] = new FieldInfo(name, fieldType, TrimmedSpan(nameAttribute.Value), description, typeName, optional)
            {
                OwnState = computed,
                PrivateTo = TypeBody.IsPrivate(child) ? child.Parent?.GetAttributeValue("name")?.Trim() : null,
                Required = !optional && child.GetAttribute("value") is null && (typeName is null || !typeName.TrimEnd().EndsWith('?')),
                MayBeNull = child.GetAttribute("default") is null && child.GetAttribute("value") is null && (nameAttribute.ValueText.TrimEnd().EndsWith('?') || IsYes(child.GetAttributeValue("optional")) || (typeName?.TrimEnd().EndsWith('?') ?? false))
            };
        }
    }

    /// <summary>The shape a <c>default</c> written in the source spells, or unknown.</summary>
    private static TypeShape ValueShape(string value)
        => ExpressionParser.ParseExpression(value) is { Success: true, Root: { } expression } ? LiteralShape(expression) : TypeShape.Unknown;

    private static TypeShape LiteralShape(ExprNode node) => node switch
    {
        LiteralNode text => new TypeShape(text.Kind == LiteralKind.String ? StringBlock.ValueType(text.FenceTag) : LiteralKinds.TypeName(text.Kind)),
        ListNode list => new TypeShape("list") { Element = list.Items.Count > 0 ? LiteralShape(list.Items[0]) : null },
        MapNode map => map.Entries.Aggregate(new TypeShape("map"), (shape, entry) => { shape.Fields.TryAdd(entry.Key, new FieldInfo(entry.Key, LiteralShape(entry.Value))); return shape; }),
        _ => TypeShape.Unknown
    };

    /// <summary>A field's JSON key, made into an identifier a <c>read()</c> field can be
    /// named with.</summary>
    private static string FieldName(string key)
    {
        // Every character that can't be in an identifier becomes '_', so "first name" becomes
        // "first_name".
        var name = new string(key.Select(c => Lexer.IsIdentChar(c) ? c : '_').ToArray());
        return name.Length > 0 && !Lexer.IsIdentStart(name[0]) ? "_" + name : name;
    }

    /// <summary>The fields a <c>fields=</c> header names: each part's name, its type when written as
    /// <c>name:type</c>, where the name sits in the source, and whether it's optional (a trailing
    /// <c>?</c> or an <c>=default</c>).</summary>
    private static IEnumerable<(string Name, string? Type, TextSpan Span, bool Optional)> InlineFields(DecodedText value)
    {
        foreach (var (part, index) in SplitTopLevel(value.Value))
        {
            var entry = part;
            var assignment = part.IndexOf('=');
            if (assignment >= 0) { entry = part[..assignment]; }
            var colon = entry.IndexOf(':');
            var declared = colon >= 0 ? entry[..colon] : entry;
            // Without a colon the part names no type.
            var typeName = colon >= 0 ? entry[(colon + 1)..].Trim() : null;

            var name = declared.Trim();
            var optional = name.EndsWith("?", StringComparison.Ordinal);
            name = name.TrimEnd('?').TrimEnd();
            // The span starts past leading whitespace and covers the name only, without its '?'.
            // In " a?:int" at offset 5 it is offset 6, length 1, mapped to the source by ToSource.
            var start = index + (declared.Length - declared.TrimStart().Length);
            // A part whose name is empty after trimming is skipped.
            if (name.Length > 0) { yield return (name, typeName, value.ToSource(new TextSpan(start, name.Length)), optional || assignment >= 0); }
        }
    }

    /// <summary>The non-empty comma-separated entries of <paramref name="text" />, leaving a nested
    /// group's own commas alone (<c>validate(valid=map("a"=1, "b"=2)):type:...</c>, <c>key=(1, 2):int</c>,
    /// <c>k:string="\", " inside is part of it</c>), with the offset each one starts at.</summary>
    private static IEnumerable<(string Part, int Index)> SplitTopLevel(string text)
        => TopLevel.Parts(text, ',').Where(static p => p.Item1.Trim().Length > 0);
}
