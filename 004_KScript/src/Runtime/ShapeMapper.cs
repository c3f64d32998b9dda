using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// Maps a guest value onto a type, down the whole shape. It does not stop at the first
/// miss: every problem is recorded with the path to it, a record's unknown key being
/// one of them, and what comes out is the mapped value.
/// </summary>
internal sealed class ShapeMapper {
    private readonly Interpreter interpreter;
    private readonly Scope scope;
    private readonly Module module;
    private readonly bool normalize;

    public List<ShapeProblem> Problems { get; } = [];

    public ShapeMapper(Interpreter interpreter, Scope scope, Module module, bool normalize = true) {
        this.interpreter = interpreter;
        this.scope = scope;
        this.module = module;
        this.normalize = normalize;
    }

    /// <summary>
    /// True when the value came off a request rather than out of code: a request
    /// delivers everything as text.
    /// </summary>
    public bool FromRequest { get; init; }

    /// <summary>
    /// The refinement whose base this walk checks: its factory and computed body are
    /// not run again here.
    /// </summary>
    private RefinedType BaseOfChild { get; init; }

    /// <summary>
    /// Throws one exception covering every problem this mapper collected, and leaves
    /// Problems holding them.
    /// </summary>
    public void ThrowIfAny(string what, TypeRef type) {
        // With nothing collected, it returns without throwing.
        if (Problems.Count == 0) return;
        // The same problem reached at the same place more than once is reported once.
        var distinct = Problems.GroupBy(p => (p.Path, p.Message)).Select(g => g.First()).ToList();
        Problems.Clear();
        Problems.AddRange(distinct);
        var builder = new System.Text.StringBuilder();
        // A lone problem at the root gets a one-line message, with no count and no path.
        if (Problems.Count == 1 && Problems[0].Path == "$") {
            builder.Append($"{what} doesn't fit {type}: {Problems[0].Message}");
            throw new KScriptException(builder.ToString(), "Shape") {
                Fields = { ["problems"] = Problems.Select(p => (object?)p.ToValue()).ToList() }
            };
        }
        builder.Append($"{what} doesn't fit {type} ({Problems.Count} problem{(Problems.Count == 1 ? "" : "s")}):");
        // Only the first 20 are written out; all of them stay in the problems field.
        foreach (var p in Problems.Take(20)) builder.Append($"\n  {p.Path}: {p.Message}");
        if (Problems.Count > 20) builder.Append($"\n  ...and {Problems.Count - 20} more.");
        // Names the argument a problem that is exactly a field of it came from.
        var ex = new KScriptException(builder.ToString(), "Shape");
        ex.Fields["problems"] = Problems.Select(p => (object?)p.ToValue()).ToList();
        // The argument is named only when the first problem sits directly on a field of the root,
        // e.g. path $.age with field age.
        if (Problems[0].Field is { } named && Problems[0].Path == "$." + named) ex.AtArgument(named);
        throw ex;
    }

    private void Problem(string path, string? field, string message)
        => Problems.Add(new ShapeProblem(path, field, message));

    /// <param name="present">False when a record field, map key or list index is simply
    /// not there, so a missing value reads differently from a null one.</param>
    /// <returns>The converted value, or null once a problem has been recorded for it.</returns>
    public object? Convert(object? value, bool present, TypeRef type, string path, string? field = null, int depth = 0) {
        // This runs before the null test, so the null test sees its result.
        value = DotMembers.ForType(value, type, scope, module);
        if (value is null) {
            // For an optional type, a null or missing value comes out as null with no problem.
            if (!type.Optional) Problem(path, field, $"needs {Article(type)}, but it is {(present ? "null" : "missing")}.");
            return null;
        }
        // Tested after null, so a null or missing value deep down is reported as such, not as too
        // deep. Depth grows by one per list item, set item, field, union option and refinement
        // base.
        if (depth > 64) { Problem(path, field, "is nested too deeply."); return null; }

        if (type.ListDepth > 0) {
            // A request sends a single value as text, so from a request one text value
            // stands for a list of one.
            if (FromRequest && Values.Unwrap(value) is string one) value = new List<object?> { one };
            if (Values.Unwrap(value) is not List<object?> list) {
                Problem(path, field, $"needs a list of {type.Item}, but got {Values.Describe(value)}.");
                return null;
            }
            var item = type.Item!;
            var converted = new List<object?>(list.Count);
            for (int i = 0; i < list.Count; i++)
                converted.Add(Convert(list[i], true, item, $"{path}[{i}]", field, depth + 1));
            Neighbours.Link(converted);
            // Only an empty list gets its item type's runtime name recorded.
            if (converted.Count == 0) ListFilters.RememberEmptyType(converted, item.RuntimeName(scope));
            return converted;
        }

        // A set takes a set or a list and makes it a set, mapping each item when the
        // item type is written.
        if (type.Name is "set" && type.Inline is null) {
            // The same text-as-one-item rule as for lists.
            if (FromRequest && Values.Unwrap(value) is string one) value = new List<object?> { one };
            var sourceItems = SetValue.ItemsOf(value);
            if (sourceItems is null) {
                Problem(path, field, $"needs a set or a list, but got {Values.Describe(value)}.");
                return null;
            }
            // With no item type, a set passes through as the same object, and a list becomes a new
            // set.
            if (type.SetItem is null) return Values.Unwrap(value) is SetValue whole ? whole : SetValue.Of(sourceItems);
            var mapped = new List<object?>();
            int n = 0;
            // Items are numbered in the order the source yields them.
            foreach (var item in sourceItems) mapped.Add(Convert(item, true, type.SetItem, $"{path}[{n++}]", field, depth + 1));
            return SetValue.Of(mapped, type.SetItem.ToString());
        }

        // A type written with arguments is a refinement made on the spot.
        if (type.Args is not null && !type.IsDerived)
            return MapRefined(value, type.Refined(scope, module), path, field, depth,
                replaceRates: type.Args.ContainsKey("rates"));

        // A built-in type with defaults declared for it in the module is checked as a
        // refinement carrying them.
        if (type.IsBuiltIn && !type.NoDefaults) {
            var defaults = TypeDefaults.For(module, type.Name);
            if (defaults is not null) {
                // The base is parsed without defaults, so checking it does not land in this branch
                // again.
                var withoutDefaults = TypeRef.Parse(type.Name).WithoutDefaults();
                // replaceRates is false, so money that already carries rates keeps them.
                return MapRefined(value, new RefinedType(type.Name, withoutDefaults,
                    defaults, null, scope, module), path, field, depth, replaceRates: false);
            }
        }

        if (type.IsBuiltIn) {
            // any keeps the value wrapped as it came.
            if (type.Name != "any") value = Values.Unwrap(value);
            // A map or list is refused as a string instead of being turned into text.
            if (type.Name == "string" && value is Dictionary<string, object?> or List<object?>) {
                Problem(path, field, $"needs a string, but got {Values.Describe(value)}.");
                return null;
            }
            // The semantic types convert and check their own values.
            if (SemanticTypes.IsSemantic(type.Name)) {
                if (SemanticTypes.TryConvert(type.Name, value, out var semantic, out var wording))
                    return semantic;
                Problem(path, field, SemanticTypes.Mismatch(type.Name, value, wording) + ".");
                return null;
            }
            // A number out of a request arrives as text; text that does not fit the
            // type is reported here.
            if (FromRequest && Shapes.RequestNumberProblem(type.Name, value) is { } numberProblem) {
                Problem(path, field, numberProblem);
                return null;
            }
            // int declares a whole number, so 9.5 is refused here rather than stored as 9.5.
            if (string.Equals(type.Name, "int", StringComparison.OrdinalIgnoreCase)
                && Values.TryNumber(value, out var fraction) && fraction != Math.Truncate(fraction)) {
                Problem(path, field, $"needs a whole number, but got {Values.Describe(value)}.");
                return null;
            }
            // Only a KScriptException from the conversion becomes a problem; any other exception
            // propagates.
            try { return Values.ConvertTo(value, type.Name, path); }
            catch (KScriptException) { Problem(path, field, $"needs {Article(type)}, but got {Values.Describe(value)}."); return null; }
        }

        // Mask, where no type of that name is in scope, takes a record type or a record
        // whose type is a mask.
        if (type.Inline is null && type.Name == "Mask" && !scope.TryGet(type.Name, out _)) {
            var masked = Values.Unwrap(value);
            if (masked is RecordType { IsMask: true } or Record { Type.IsMask: true }) return masked;
            Problem(path, field, $"needs a Mask, a type that extends {type.Name}, but got {Values.Describe(value)}.");
            return null;
        }
        // An inline definition is used before any type of the same name.
        var definition = type.Inline ?? Shapes.Resolve(type, scope, module);
        if (definition is RefinedType refined) return MapRefined(value, refined, path, field, depth);
        if (definition is UnionType union) return MapUnion(value, union, path, field, depth);

        // Refinements and unions above got the value still wrapped. Enums and records get it
        // unwrapped.
        value = Values.Unwrap(value);
        if (definition is EnumType enumType) {
            // Matching trims and ignores case, and the declared name is returned, so " red " gives
            // Red when the enum declares Red.
            if (value is string word && enumType.Names.FirstOrDefault(n => string.Equals(n, word.Trim(), StringComparison.OrdinalIgnoreCase)) is { } match) return match;
            // Only text gets a spelling suggestion.
            var suggested = value is string typo ? Spelling.Closest(typo, enumType.Names) : null;
            Problem(path, field, $"must be {enumType.Noun} ({string.Join(", ", enumType.Names)}), but got {Values.Describe(value)}." + (suggested is null ? "" : $" Did you mean {suggested}?"));
            return null;
        }
        return MapRecord(value, (RecordType) definition, path, depth);
    }

    private object? MapUnion(object value, UnionType union, string path, string? field, int depth) {
        var raw = Values.Unwrap(value);
        // Literal words are tried before the types, trimmed and ignoring case, and the declared
        // spelling comes back.
        if (raw is string text && union.Words.FirstOrDefault(w => string.Equals(w, text.Trim(), StringComparison.OrdinalIgnoreCase)) is { } word) return word;
        // Each option is tried in its own mapper, so a failing option's problems never reach this
        // one. Options are tried in declared order, and the first with no problems wins.
        foreach (var option in union.Types) {
            var trial = new ShapeMapper(interpreter, union.Scope, union.Module, normalize) { FromRequest = FromRequest };
            var mapped = trial.Convert(value, true, option, path, field, depth + 1);
            if (trial.Problems.Count == 0) return mapped;
        }
        var expected = union.Words.Concat(union.Types.Select(t => t.ToString())).ToList();
        var suggested = raw is string typo && union.Words.Count > 0 ? Spelling.Closest(typo, union.Words) : null;
        Problem(path, field, $"needs {DerivedTypes.Or(expected)}, but got {Values.Describe(value)}." + (suggested is null ? "" : $" Did you mean {suggested}?"));
        return null;
    }

    private object? MapRefined(object value, RefinedType type, string path, string? field, int depth, bool replaceRates = true, bool baseChecked = false, string? raw = null) {
        // This local shadows the field. It is turned off below for a value already refined to this
        // type, so that value is not normalized twice.
        bool normalize = this.normalize;
        // A value already placed in a row of this type is put back at its row when it
        // comes out as the same type.
        var canPass = value is RefinedValue mapped && mapped.Row is not null && mapped.Type.IsA(type) ? mapped : null;
        // Checking a refined value again means checking its checked value the way it was
        // first checked, without normalizing it a second time. Its raw text is kept.
        var alreadyRefined = value as RefinedValue;
        if (alreadyRefined is not null) {
            raw ??= alreadyRefined.Raw;
            // A value of this type, or of one derived from it, is rechecked as its own type from
            // its checked value. A value of an unrelated type is rechecked from its original
            // value. One whose type this refinement derives from stays wrapped.
            if (alreadyRefined.Type.IsA(type)) { type = alreadyRefined.Type; value = alreadyRefined.Checked; normalize = false; }
            else if (!type.IsA(alreadyRefined.Type)) value = alreadyRefined.Value;
        }
        var inner = new ShapeMapper(interpreter, type.Closure, type.Module, normalize) {
            FromRequest = FromRequest,
            BaseOfChild = type.BaseRefinement
        };
        // When the factory has already checked this value, the base type is not checked again and
        // the value is used as it is.
        baseChecked = baseChecked || interpreter.FactoryChecked(type.BaseRefinement, value);
        var checkedBase = baseChecked ? value : inner.Convert(value, true, type.Base, path, field, depth + 1);
        // Raw text comes from, in order: the caller, the value refined earlier, the base's refined
        // value, or the text of the checked value.
        raw ??= checkedBase is RefinedValue r ? r.Raw : TypeRules.TextOf(CheckedOf(checkedBase));
        // Normalizing runs only on a base that checked cleanly. Its result goes through the base
        // type again, and problems from either pass land in inner.Problems.
        if (normalize && inner.Problems.Count == 0 && type.Rules.Normalize is not null) {
            var normalizedValue = CheckedOf(checkedBase);
            var normalizing = new Scope(type.Closure) {
                Normalizing = type.HasMethods ? (type, normalizedValue) : null
            };
            normalizing.Declare("value", normalizedValue);
            var rebuilt = interpreter.EvaluateText(type.Rules.Normalize, normalizing, type.Module);
            // A result that is a function, other than the value itself, is called with the value.
            // A callable value handed back unchanged is kept.
            if (!ReferenceEquals(rebuilt, normalizedValue) && Values.Unwrap(rebuilt) is ICallable rebuildFn)
                rebuilt = interpreter.Call(rebuildFn, [normalizedValue], null, normalizing, type.Module);
            checkedBase = inner.Convert(rebuilt, true, type.Base, path, field, depth + 1);
        }
        // Base problems are taken over, and the rules, factory and computed body are not run.
        if (inner.Problems.Count > 0) { Problems.AddRange(inner.Problems); return null; }

        var inputValue = CheckedOf(checkedBase);
        // Problems may already hold earlier siblings' problems, so only the ones the rules below
        // add decide whether this value fails.
        var counted = Problems.Count;
        // The refinement's rules check the value; an item they hand back is mapped
        // through the base type.
        foreach (var complaint in type.Rules.Check(interpreter, inputValue, type.Closure, type.Module,
                     item => BaseItem(item, type, path, field, depth), new RefinedValue(type, inputValue, raw)))
            Problem(path, field, $"{complaint}.");
        if (inputValue is PasswordValue carried && type.Rules.Options.TryGetValue("algorithm", out var chosen))
            inputValue = carried.WithAlgorithm(Values.ToStr(chosen));
        // A failure in any rule stops here, before rates, factory or computed body.
        if (Problems.Count != counted) return null;
        if (inputValue is NativeText text && text.TypeName == "money" && type.Rules.Options.TryGetValue("rates", out var rates)) {
            // With replaceRates false, money that already carries rates keeps them and only money
            // without rates gets the type's. Otherwise the type's rates replace any it had.
            if (replaceRates || !MoneyType.HasRates(text)) inputValue = MoneyType.WithRates(text, rates);
        }
        if (type.Factory is not null && !ReferenceEquals(type, BaseOfChild))
            return Placed(MapFactory(inputValue, type, path, field), canPass);
        // A type that computes its own value runs its computed body on the checked value.
        if (type.Computing is not null && !ReferenceEquals(type, BaseOfChild))
            // A value already computed for this very type is handed back as it is.
            return Placed(ReferenceEquals(alreadyRefined?.Type, type) ? alreadyRefined : new RefinedValue(type, inputValue, raw, Compute(type, inputValue, raw), true), canPass);

        // A type that keeps its refined type wraps the checked value in it.
        if (type.KeepsType) return Placed(new RefinedValue(type, inputValue, raw), canPass);
        // Without KeepsType the bare checked value comes out, unless the base produced a refined
        // value; then that base type wraps the new checked value.
        if (checkedBase is not RefinedValue keptType) return inputValue;
        return Placed(new RefinedValue(keptType.Type, inputValue, raw), canPass);
    }

    /// <summary>
    /// A value that came in placed in a row is put back at that row when it comes out
    /// as the same type.
    /// </summary>
    private static object? Placed(object? made, RefinedValue? placed)
        => placed is not null && made is RefinedValue r && ReferenceEquals(r.Type, placed.Type)
            ? r.InRow(placed.Row!, placed.Index) : made;

    /// <summary>of a refined value, the value it carries: what a computing or factory reads.</summary>
    private static object? CheckedOf(object? value) => value is RefinedValue refined ? refined.Checked : value;

    /// <summary>
    /// Runs a refinement's computed body with the checked value bound as its receiver.
    /// When the body yields a function, it is called with the checked value.
    /// </summary>
    private object? Compute(RefinedType type, object? checkedValue, string raw) {
        var source = type.Computing!;
        var receiving = new RefinedValue(type, checkedValue, raw);
        var computing = CatchClauses.BindReceiver(source.Closure, receiving, false);
        var produced = interpreter.EvaluateText(source.Rules.Computed!, computing, source.Module);
        if (!ReferenceEquals(produced, checkedValue) && Values.Unwrap(produced) is ICallable rebuild) {
            produced = interpreter.Call(rebuild, [checkedValue], null, computing, source.Module);
        }
        // A body that hands back its own receiver yields the checked value.
        return produced is RefinedValue wrapped && ReferenceEquals(wrapped, receiving) ? checkedValue : produced;
    }

    private object? MapFactory(object? value, RefinedType type, string path, string? field) {
        object? built;
        // Only Shape and Validation errors from the factory become problems; any other error
        // propagates.
        try { built = interpreter.RunFactory(type, value); }
        catch (KScriptException ex) when (ErrorTypes.Matches(ex, "Shape") || ErrorTypes.Matches(ex, "Validation")) {
            // Trailing dots are trimmed and one added, so "too short.." reads "too short.".
            Problem(path, field, ex.Message.TrimEnd('.') + ".");
            return null;
        }
        // The factory must hand back this refinement's value (or one of a type derived from it).
        if (built is RefinedValue ret && ret.Type.IsA(type)) return ret;
        // A value of the wrong type is a Type error thrown at once, not a recorded problem.
        throw new KScriptException(TypeFactory.NotItsType(type.Name, Values.Describe(built)), "Type");
    }

    /// <summary>
    /// One item handed back by a refinement's rules, mapped through the refinement's
    /// base type; an item that does not fit is handed back unchanged.
    /// </summary>
    private object? BaseItem(object? item, RefinedType type, string path, string? field, int depth) {
        var inner = new ShapeMapper(interpreter, type.Closure, type.Module) { BaseOfChild = type.BaseRefinement };
        var converted = inner.Convert(item, true, type.Base, path, field, depth + 1);
        return inner.Problems.Count == 0 ? converted : item;
    }

    /// <summary>
    /// A starting value for a field of the given type, or null when there is none.
    /// </summary>
    internal static Func<object?>? Initializer(TypeRef type) {
        if (type is null) return null;
        // Optional is tested first, so an optional list starts as null, not empty.
        if (type.Optional) return () => null;
        if (type.ListDepth > 0) return () => new List<object?>();
        // int starts at 0.0 like the other numbers. A built-in type not listed here, and any type
        // that is not built in, has no initializer.
        return (type.IsBuiltIn ? type.Name : null) switch {
            "int" or "float" or "number" => () => 0.0,
            "string" or "text" => () => string.Empty,
            "bool" => () => false,
            "list" => () => new List<object?>(),
            "map" => () => new Dictionary<string, object?>(StringComparer.Ordinal),
            _ => null,
        };
    }

    /// <summary>
    /// Runs the body of each constructor in the record's type chain, in a scope with the
    /// record's fields bound by name and `this` declared. The body's field declarations
    /// are skipped, and the rest runs in a fresh child scope.
    /// </summary>
    private void Construct(Record record) {
        foreach (var (owner, body) in record.Type.Constructors) {
            var scope = owner.Closure.Child();
            foreach (var key in record.Keys.ToList()) scope.BindField(record, key, interpreter);
            scope.Declare("this", record);
            interpreter.ExecuteNodes(body.Children.Where(c => c is not MarkupElement { Name: "field" }).ToList(),
                scope.Child(), owner.Module);
        }
    }

    internal Record? MapRecord(object? value, RecordType type, string path, int depth,
        Func<FieldDefinition, object?>? missingField = null) {
        // A record already of this type (or one derived from it) passes straight through.
        if (value is Record already && already.Type.IsA(type)) return already;
        (type.Tag as IRecordKind)?.Ready();

        // A record that reads text takes its text whole.
        if (type.ReadsText && value is string or ISemanticText) {
            // A null here means ReadText has already recorded the problem.
            value = ReadText(Values.ToStr(value), type, path);
            if (value is null) return null;
        }

        if (value is not Dictionary<string, object?> map) {
            Problem(path, null, $"needs a {type.Name} (a map), but got {Values.Describe(value)}.");
            return null;
        }

        var record = new Record(type);
        var consumed = new HashSet<string>(StringComparer.Ordinal);
        var mapper = new ShapeMapper(interpreter, type.Closure, type.Module, normalize) { FromRequest = FromRequest };

        // Stored fields are read first. Computed fields are filled after all of them so they can
        // use their values.
        foreach (var field in type.Fields.Where(f => !f.Computed)) {
            bool found = TryRead(map, field.Path, out var raw, out var at, out var firstKey);
            // Only the first key of a nested path is marked consumed, so the top-level key counts
            // as read even when a deeper part is missing.
            if (firstKey is not null) consumed.Add(firstKey);
            var fieldPath = path + at;

            // Private is tested before owned, so a private field gets its own message.
            if (field.Private && found) {
                Problem(fieldPath, field.Name, $"is private to {type.Name} and can't be passed in.");
                continue;
            }
            // A type with a constructor takes state only through its input fields.
            bool owned = field.Private || (type.HasConstructor && !field.Input);
            if (owned && found) {
                Problem(fieldPath, field.Name, $"is {type.Name}'s own state and can't be passed in. " +
                    $"construct takes: {string.Join(", ", type.Fields.Where(i => i.Input).Select(i => i.Name))}.");
                continue;
            }
            // Owned state with no default starts from its type's initial value.
            if (owned && !found && !field.HasDefault) {
                // An owned field whose type has no initializer starts as null.
                record[field.Name] = field.Optional ? null : Initializer(field.Type)?.Invoke();
                continue;
            }

            // Raw is null both when the field is missing and when it was passed as null, so an
            // explicit null also takes the default. A field with a default never reaches
            // missingField.
            if (raw is null && field.HasDefault) {
                var owner = field.Owner ?? type;
                raw = field.EvaluateDefault(interpreter, type,
                    s => s.Declare("\u0001input", new Injection.Input(owner, field)));
            }
            else if (!found && !field.Optional && missingField is not null) raw = missingField(field);
            // The field's optional flag is carried into its type, so a missing optional field is
            // not a problem.
            record[field.Name] = MapField(field, raw, found, field.Type.WithOptional(field.Optional), fieldPath);
        }

        // The fields' problems are this mapper's.
        Problems.AddRange(mapper.Problems);
        // Cleared so that the AddRange at the end moves only the computed fields' problems, and
        // none of them twice.
        mapper.Problems.Clear();
        // The constructor runs only when nothing under this record went wrong.
        if (type.HasConstructor && !Problems.Any(p => p.Path.StartsWith(path, StringComparison.Ordinal))) Construct(record);
        // Keys no field read: kept or reported, as the type declares.
        foreach (var kv in map) {
            if (consumed.Contains(kv.Key)) continue;
            // Keep stores the key only where no field already holds that name. With neither Keep
            // nor Error, the key is dropped.
            if (type.Extra == ExtraKeys.Keep && !record.ContainsKey(kv.Key)) {
                record[kv.Key] = kv.Value;
            }
            else if (type.Extra == ExtraKeys.Error) {
                Problem(path + Key(kv.Key), null, $"{type.Name} has no field '{kv.Key}'.");
            }
        }

        // Computed fields are evaluated from the record's values, and the record-level
        // checks run once every computed field is in place.
        foreach (var field in type.Fields.Where(f => f.Computed)) {
            var owner = field.Owner ?? type;
            var computing = owner.Closure.Child();
            // Each computed field sees the record's values, including computed fields before it in
            // declaration order.
            foreach (var kv in record) computing.Declare(kv.Key, kv.Value);
            var computed = interpreter.EvaluateText(field.ValueText!, computing, owner.Module);
            // Mapped as optional, so a computed null is not a problem.
            record[field.Name] = MapField(field, computed, true,
                field.Type.WithOptional(true), path + Key(field.Name));
        }
        // mapper.Problems holds only computed-field problems here. Record-level checks run only
        // when neither those nor any problem under this path exist.
        if (mapper.Problems.Count == 0 && !Problems.Any(p => p.Path.StartsWith(path, StringComparison.Ordinal)))
            foreach (var complaint in Shapes.Failures(interpreter, record))
                Problem(path, null, $"{complaint}.");
        Problems.AddRange(mapper.Problems);
        return record;

        // A field declared on a type further up the chain is mapped in that type's scope.
        object? MapField(FieldDefinition field, object? raw, bool found, TypeRef target, string fieldPath) {
            var home = field.Owner ?? type;
            if (ReferenceEquals(home, type))
                return mapper.Convert(raw, found, target, fieldPath, field.Name, depth + 1);
            var inherited = new ShapeMapper(interpreter, home.Closure, home.Module, normalize) { FromRequest = FromRequest };
            var converted = inherited.Convert(raw, found, target, fieldPath, field.Name, depth + 1);
            // Moved into mapper so they join the rest of this record's field problems.
            mapper.Problems.AddRange(inherited.Problems);
            return converted;
        }
    }

    /// <summary>
    /// Reads text a record was handed whole. With a pattern and no parse, the named groups
    /// that matched are the fields; otherwise parse makes the map from the text and, when
    /// there is a pattern, its match. A match that times out counts as no match.
    /// Returns null once a problem has been recorded for the text itself.
    /// </summary>
    private Dictionary<string, object?>? ReadText(string text, RecordType type, string path) {
        Dictionary<string, object?>? match = null;
        if (type.Pattern is not null) {
            System.Text.RegularExpressions.Match result;
            try { result = type.Pattern.Regex.Match(text); }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { result = System.Text.RegularExpressions.Match.Empty; }
            if (!result.Success) {
                Problem(path, null, $"needs text matching {type.Pattern.Text} to make a {type.Name}, but got {Values.Describe(text)}.");
                return null;
            }
            match = RegexValue.MatchMap(type.Pattern.Regex, result);
            // Without a parse, the groups that took part are the fields.
            if (type.Parse is null)
                return ((Dictionary<string, object?>) match["groups"]!).Where(kv => kv.Value is not null)
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        var scope = type.Closure.Child();
        scope.Declare("value", text);
        if (match is not null) scope.Declare("match", match);
        // With a pattern, parse also sees the match; without one, it sees only value.
        var parsed = interpreter.EvaluateText(type.Parse!, scope, type.Module);
        if (parsed is Dictionary<string, object?> map) return map;
        Problem(path, null, $"parse on {type.Name} must make a map of its fields, but made {Values.Describe(parsed)}.");
        return null;
    }

    /// <summary>
    /// Follows a possibly nested field path through a guest map and lists. A key not
    /// present in its own case is looked up ignoring case, so a key that is genuinely
    /// absent still reads as missing.
    /// </summary>
    private static bool TryRead(Dictionary<string, object?> source, IReadOnlyList<object> path,
            out object? value, out string at, out string? firstKey) {
        object? current = source;
        bool found = true;
        var at_ = new System.Text.StringBuilder();
        firstKey = null;
        foreach (var part in path) {
            if (part is string key) {
                // Case is folded only when the exact key is absent, taking the first key in the
                // map's order that matches ignoring case.
                var folded = found && current is Dictionary<string, object?> m && !m.ContainsKey(key)
                    ? m.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) ?? key : key;
                // The path text covers the whole path even past a missing part, so a missing city
                // under a missing address reads .address.city.
                at_.Append(Key(folded));
                if (!found || current is not Dictionary<string, object?> map || !map.TryGetValue(folded, out current)) found = false;
                else firstKey ??= folded;
            }
            else {
                var index = (int) part;
                at_.Append($"[{index}]");
                // An index past the end reads as missing.
                if (!found || current is not List<object?> list || index >= list.Count) { found = false; continue; }
                current = list[index];
            }
        }
        value = found ? current : null;
        at = at_.ToString();
        return found;
    }

    /// <summary>Names the way a map reads: .cell for cell, ['first field'] for anything else.</summary>
    private static string Key(string key) => key.Length > 0 && Lexer.IsIdentStart(key[0]) && key.All(Lexer.IsIdentChar)
        ? "." + key : "['" + key.Replace("'", "\\'") + "']";

    private static string Article(TypeRef type) {
        var word = type.WithOptional(false).ToString();
        // A list reads "a list of" its item type.
        if (type.ListDepth > 0) return "a list of " + type.Item!;
        // For example, int gives "an int", string gives "a string", and any gives "a value".
        return word == "any" ? "a value" : ("aeiou".IndexOf(char.ToLowerInvariant(word[0])) >= 0 ? "an " : "a ") + word;
    }
}
