using System.Numerics;
using KScript.Metadata;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// Declared shape: converting a runtime value to the declared <see cref="TypeRef"/> (scalar coercion plus
/// nested record and set shapes), naming it for <c>-&gt;type</c> and <c>-&gt;schema</c>, and validating
/// a record against its own <c>&lt;validate&gt;</c> rules. Kept in Core because every mapping path
/// (standard library, file includes, map-def) leans on it.
/// </summary>
public static class Shapes
{
    /// <summary>The most problems one conversion reports, so a bad payload doesn't bury the first one.</summary>
    public const int MaxProblems = 20;

    /// <summary>Root types whose values are text.</summary>
    private static readonly HashSet<string> TextRoots = new(StringComparer.OrdinalIgnoreCase)
    {
        "string", "email", "handle", "uuid", "regex", "password"
    };

    public static object? Convert(Interpreter interpreter, object? value, string type, string what,
        Scope scope, Module module)
    {
        TypeRef? declared = TypeRef.Parse(type);
        if (declared == null)
            throw new KScriptException(
                $"'{type}' isn't a type. Write a name such as string, int or Repo, with [] for a list and ? to allow null.",
                "Type");
        return Convert(interpreter, value, declared, what, scope, module);
    }

    /// <summary>
    /// Like <see cref="Convert"/>, for a value that arrived with a request: a number a built-in
    /// <c>int</c> or <c>float</c> can't hold as written is refused, and any other shape is read by
    /// the mapper as request data.
    /// </summary>
    public static object? ConvertRequest(Interpreter interpreter, object? value, string type, string what,
        Scope scope, Module module)
    {
        TypeRef? declared = TypeRef.Parse(type);
        if (declared == null)
            throw new KScriptException(
                $"'{type}' isn't a type. Write a name such as string, int or Repo, with [] for a list and ? to allow null.",
                "Type");

        // The direct ConvertTo path is taken only for a plain built-in with no set item type, and
        // only when the module registers no TypeDefaults entry for the name. Anything else goes
        // through ShapeMapper so every problem can be gathered.
        if (declared.IsSimple && declared.IsBuiltIn && declared.SetItem == null &&
            TypeDefaults.For(module, declared.Name) == null)
        {
            string? numberProblem = RequestNumberProblem(declared.Name, value);
            if (numberProblem != null)
                throw new KScriptException($"{what} {numberProblem}", "Type");
            return Values.ConvertTo(value, declared.Name, what);
        }

        // FromRequest marks the value as request data, so the mapper reads it under request rules
        // rather than as script values.
        var mapper = new ShapeMapper(interpreter, scope, module, true) { FromRequest = true };
        object? converted = mapper.Convert(value, true, declared, "$");
        mapper.ThrowIfAny(what, declared);
        return converted;
    }

    /// <summary>
    /// A number from the wire that <c>int</c> (or <c>float</c>) can't hold as written: fractional for
    /// <c>int</c>, or out of the double range for either, which JSON parses to infinity. The whole-number
    /// float 3 belongs in an <c>int?</c> field, and ShapeMapper keeps accepting it by value.
    /// </summary>
    internal static string? RequestNumberProblem(string type, object? value)
    {
        if (type != "int" && type != "float" && type != "number") return null;
        if (!Values.TryNumber(Values.Unwrap(value), out double number)) return null;
        // Wire JSON reads an oversized literal such as 1e400 as infinity. That is refused for int,
        // float and number alike, rather than converted.
        if (!double.IsFinite(number))
            return $"needs {(type == "int" ? "an int" : "a " + type)}, but got a number too large to hold.";
        // A whole-valued double such as 3.0 passes for int; 3.5 is refused. Only int is checked
        // for a fraction.
        if (type == "int" && number != Math.Truncate(number))
            return $"needs a whole number, but got {Values.Describe(value)}.";
        return null;
    }

    /// <summary>
    /// A number or a bool given where a plain built-in <c>string</c> is declared is a mistake: it needs
    /// quotes or <c>-&gt;to_string()</c>. Any other value or target passes unchanged.
    /// </summary>
    internal static void CheckText(object? value, string type, string what)
        => CheckText(value, TypeRef.Parse(type), what);

    internal static void CheckText(object? value, TypeRef? type, string what)
    {
        if (type == null || type.Name != "string" || !type.IsSimple || !type.IsBuiltIn) return;
        object? unwrapped = Values.Unwrap(value);
        // A bool is refused along with the numeric kinds: either one needs quotes or ->to_string()
        // to become text.
        bool isNumeric = unwrapped is double or BigInteger or bool or int or long;
        if (isNumeric) throw new KScriptException(
            $"{what} needs text, but got {Values.Describe(value)}. Write it in quotes, or use ->to_string().", "Type");
    }

    internal static object? Convert(Interpreter interpreter, object? value, TypeRef type, string what,
        Scope scope, Module module, bool normalize = true)
    {
        // a type member may bring a value its value didn't know: a regex pulled off a match is text in
        // a value (10), and string then accepts it from the member rather than demanding the text
        // be written out (33).
        value = DotMembers.ForType(value, type, scope, module);

        // Same condition as the request path. A module's TypeDefaults entry for a built-in name
        // sends even that name through ShapeMapper.
        if (type.IsSimple && type.IsBuiltIn && type.SetItem == null &&
            TypeDefaults.For(module, type.Name) == null)
            return Values.ConvertTo(value, type.Name, what);

        var mapper = new ShapeMapper(interpreter, scope, module, normalize);
        object? converted = mapper.Convert(value, true, type, "$");
        mapper.ThrowIfAny(what, type);
        return converted;
    }

    /// <summary>
    /// -&gt;convert(as:): the value read as a shape it may not already be. The type accepts what
    /// <see cref="TypeArgument"/> accepts: a name, a record, enum or refinement value. A list read
    /// against a named record is read as a list of that record. Anything else is a <c>Type</c> error.
    /// </summary>
    public static object? MapAs(Interpreter interpreter, object? value, object? type, string what,
        Scope? scope = null, Module? module = null)
    {
        TypeRef declared = TypeArgument(type, scope, module, out Scope? resolveIn, out Module? resolveModule);
        // a list against a named record is a list of that record
        if (declared.IsSimple && !declared.IsBuiltIn && Values.Unwrap(value) is List<object?> &&
            Resolve(declared, resolveIn!, resolveModule!) is RecordType)
            declared = TypeRef.Parse(declared.Name + "[]")!;
        return Convert(interpreter, value, declared, what, resolveIn!, resolveModule!);
    }

    /// <summary>
    /// An integration data argument, shaped to the call's <c>as: Type</c> argument when it has one.
    /// A bad type or data that doesn't match it is a Type error naming the place it failed.
    /// </summary>
    public static object? MapJson(CallContext call, object? data, int index)
    {
        // With no as: argument, the data is returned unchanged.
        if (call.Arg(index, "as") == null) return data;
        return MapAsArgument(call, data, index, "The data");
    }

    /// <summary>
    /// MapAs for an <c>as:</c> argument: a problem with no place of its own names the argument.
    /// </summary>
    internal static object? MapAsArgument(CallContext call, object? data, int index, string what)
    {
        // Only a problem with no offset and no location is tied to the as: argument. A problem
        // that already carries a place is rethrown unchanged, and the bare throw keeps its stack.
        try { return MapAs(call.Interpreter, data, call.Arg(index, "as"), what, call.Scope, call.Module); }
        catch (KScriptException ex) when (ex.Offset == null && !ex.HasLocation)
        {
            ex.Argument = new ArgumentPlace("as", index);
            throw;
        }
    }

    /// <summary>
    /// The problems a record type finds in a value (or in each item of a list), as a list of values,
    /// so a caller can show every reason rather than making a round trip per mistake.
    /// </summary>
    public static List<object?> Problems(Interpreter interpreter, object? value, RecordType type)
    {
        var shaper = new ShapeMapper(interpreter, type.Closure, type.Module, true);
        // A list value is checked as a list of the record (depth 1), so every item is read against
        // it.
        TypeRef shape = TypeRef.Of(type, Values.Unwrap(value) is List<object?> ? 1 : 0, false);
        shaper.Convert(value, true, shape, "$");
        return shaper.Problems.Select(p => (object?)p.ToValue()).ToList();
    }

    /// <summary>
    /// The same problems for any declared type, which may be a record, a refinement or an enum.
    /// </summary>
    internal static List<object?> Problems(Interpreter interpreter, object? value, TypeRef type,
        Scope scope, Module module)
    {
        var shaper = new ShapeMapper(interpreter, scope, module, true);
        shaper.Convert(value, true, type, "$");
        return shaper.Problems.Select(p => (object?)p.ToValue()).ToList();
    }

    /// <summary>
    /// A type argument checked against its parameter's constraint: a named record, a list, a map or
    /// record, or something that can be iterated. A named type that doesn't resolve is an error.
    /// </summary>
    internal static void CheckTypeArgument(CallContext call, KScript.Metadata.ParameterInfo parameter, object? value)
    {
        bool more;
        // Only a RecordType whose Kind is null meets the Record constraint.
        if (parameter.TypeConstraint == TypeArgumentConstraint.Record)
        {
            // a bound type is a named record
            more = value is RecordType { Kind: null };
        }
        else
        {
            TypeRef typeRef = TypeArgument(value, call.Scope, call.Module, out Scope? resolveIn, out Module? resolveModule);
            // a bad name is an unknown type
            if (!typeRef.IsBuiltIn) Resolve(typeRef, resolveIn!, resolveModule!);
            // Any list depth counts as "list" for the constraint checks that follow.
            string noun = typeRef.ListDepth > 0 ? "list" : typeRef.Name;
            more = parameter.TypeConstraint switch
            {
                TypeArgumentConstraint.List => noun == "list",
                TypeArgumentConstraint.MapOrRecord => noun == "list" || noun == "map" || value is RecordType,
                TypeArgumentConstraint.Iterable => noun is "list" or "map" or "number" or "string" or "int" or "float"
                                                   || value is RecordType || (NativeTypes.Get(noun)?.Iterates != null),
                _ => true,
            };
        }
        if (!more)
            throw call.Error($"'{parameter.Name}' requires a type with the {parameter.TypeConstraint} constraint.", "Type");
    }

    /// <summary>
    /// An <c>as</c> argument as a type: a type name, or a record, enum or refinement value. A record or
    /// refinement value resolves in the scope and module it was declared in, which are returned.
    /// </summary>
    internal static TypeRef TypeArgument(object? type, Scope? scope, Module? module,
        out Scope? resolveIn, out Module? resolveModule)
    {
        resolveIn = scope;
        resolveModule = module;
        switch (type)
        {
            case RecordType record: resolveIn = record.Closure; resolveModule = record.Module; return TypeRef.Of(record);
            case EnumType enumType: return TypeRef.Parse(enumType.Name)!;
            case RefinedType refinement: resolveIn = refinement.Closure; resolveModule = refinement.Module; return TypeRef.Of(refinement);
            case List<object?>:
                throw new KScriptException(
                    "A list type is written as a declaration writes it: as: int[] or as: Repo[].", "Type");
            case string name:
                TypeRef? parsed = TypeRef.Parse(name);
                if (parsed == null)
                    throw new KScriptException($"'{name}' isn't a type. Write a name such as string, int or Repo, with [] for a list and ? to allow null.", "Type");
                return parsed;
            default:
                throw new KScriptException(
                    $"as: needs a type, such as int, Repo or Repo[], but got {Values.Describe(type)}.", "Type");
        }
    }

    /// <summary>
    /// What text a test value can be, where the value never parses JSON before the test reads it
    /// (the <c>url_query</c> and <c>parse_headers</c> boundaries): <c>word</c> for a value that is text before
    /// kscript sees it, or <c>null</c> for a declared numeric type, which is read and kept: a refinement
    /// chain on <c>int</c> compares as the number it is, as an object field of the same type does. An
    /// enum counts, as Accepts treats it: its member names and words route read and compare to its names.
    /// </summary>
    internal static string? RawTextKind(TypeRef? type, Scope scope, Module module)
    {
        // a list is no text kind
        if (type == null || type.ListDepth > 0) return null;
        if (type.ArgBase != null)
        {
            // bounded text is still text
            string? kind = RawTextKind(type.ArgBase, scope, module);
            // An argument refinement of a text root or a native type reads as a word, even where
            // its base alone gives no kind.
            if (kind == null && (TextRoots.Contains(type.ArgBase.Name) || NativeTypes.IsNative(type.ArgBase.Name)))
                kind = "word";
            return kind;
        }
        // Native names are looked up as written and other declarable names in lower case. A name
        // with no native entry gives null.
        if (type.Inline == null && Values.IsDeclarable(type.Name))
            return NativeTypes.Get(NativeTypes.IsNative(type.Name) ? type.Name : type.Name.ToLowerInvariant())?.RawKind;
        object? resolved;
        // An unresolvable type has no text kind; the error is not raised here.
        try { resolved = Resolve(type, scope, module); } catch (KScriptException) { return null; }
        switch (resolved)
        {
            // an enum reads its names as text
            case EnumType _:
                return "word";
            // a union with words, or with a text-kind type
            case UnionType union:
                return union.Words.Count > 0 || union.Types.Any(t => RawTextKind(t, union.Scope, union.Module) == "word")
                    ? "word" : null;
            // a record that is read from text
            case RecordType record:
                return record.ReadsText ? "word" : null;
            // a refinement takes the kind of its root
            default:
                // Enum, union and record are handled above, so this branch takes the value as a
                // refinement and reads its root.
                string root = ((RefinedType)resolved!).Root();
                string? raw = NativeTypes.Get(root)?.RawKind;
                // A root with no raw kind that isn't a text root, such as int, float or number, is
                // read as a number and keeps no text kind.
                if (raw == null && !TextRoots.Contains(root)) return null;   // int and float and number
                return raw ?? "word";
        }
    }

    /// <summary>
    /// Resolves a parsed <see cref="TypeRef"/> against the scope: an inline or derived type, or a
    /// declared record, enum or refinement.
    /// </summary>
    internal static object? Resolve(TypeRef type, Scope scope, Module module)
    {
        if (type.Inline != null) return type.Inline;
        if (type.IsDerived) return type.Derived(scope, module);
        // A name that is text in a scope isn't a type where types are sought (29): a value of type
        // string named url would otherwise shadow the built-in scheme type.
        if (scope.TryGet(type.Name, out object? found)
            && found is RecordType or EnumType or RefinedType)
        {
            // Records that this declaration was reached, for the dependency trace.
            DependencyTrace.Reached(found);
            return found;
        }
        IEnumerable<string> known = Values.DeclarableTypes.Concat(KnownTypes(scope));
        string? hint = Spelling.Closest(type.Name, known);

        Wording message = $"Unknown type '{type.Name}'." +
                          (hint != null ? " Did you mean " + hint + "?" : string.Empty) +
                          " Declare it with <type name=\"" + type.Name + "\" fields=\"...\" /> or <enum name=\"" + type.Name + "\" values=\"...\" />, or use one of: " +
                          string.Join(", ", Values.DeclarableTypes) + ".";
        throw new KScriptException(message, "Type");
    }

    /// <summary>Like <see cref="Resolve"/>, but null when the type isn't declared (e.g. an untyped field).</summary>
    internal static object? TryResolve(TypeRef type, Scope? scope, Module module)
    {
        // With no scope, only an inline type can be returned.
        try { return scope == null ? type.Inline : Resolve(type, scope, module); }
        catch (KScriptException) { return null; }
    }

    /// <summary>
    /// Names to compare against when an unknown type is written: the records, enums and refinements
    /// declared in the scope and its parents.
    /// </summary>
    private static IEnumerable<string> KnownTypes(Scope scope)
    {
        for (Scope? s = scope; s != null; s = s.Parent)
            foreach (KeyValuePair<string, object?> entry in s.OwnVariables)
                if (entry.Value is RecordType or EnumType or RefinedType)
                    yield return entry.Key;
    }

    /// <summary>
    /// The failure message of each <c>&lt;validate&gt;</c> rule of the record's type, its bases'
    /// included, that the record doesn't pass.
    /// </summary>
    internal static List<string> Failures(Interpreter interpreter, Record record)
    {
        var failures = new List<string>();
        foreach (Validator validator in record.Type.Validators)
        {
            RecordType declaring = record.Type.ValidatorOwner(validator);
            // Each rule runs in a fresh child of the closure of the type that declared it, with
            // the record's fields declared there. A base's rule therefore sees the base's own
            // scope, and nothing declared by one rule reaches the next.
            Scope ruleScope = declaring.Closure.Child();
            foreach (KeyValuePair<string, object?> fv in record)
                ruleScope.Declare(fv.Key, fv.Value);

            // The rule passes when its result is truthy; otherwise the rule's own failure message
            // is collected.
            bool passed = Values.Truthy(interpreter.EvaluateText(validator.Test, ruleScope, declaring.Module));
            if (!passed) failures.Add(validator.Failure);
        }
        return failures;
    }

    /// <summary>Reads text as JSON; a value that isn't text passes through.</summary>
    internal static object? ParseIfText(object? value) => value is string text ? Values.ParseJson(text) : value;

    /// <summary>
    /// <c>-&gt;type</c>: the name drawn from the declaration that produced the value, or the kind
    /// of value when there's no declaration behind it. Distinct from <c>-&gt;type_of</c>, which always
    /// answers with the built-in kind (<c>"map"</c> even for a record). An <see cref="ErrorValue"/>
    /// answers "error": the other values have no declaration behind them to name.
    /// </summary>
    public static string TypeName(object? value) =>
        value switch
        {
            Record record => record.Type.Name,
            ErrorValue => "error",
            _ => Values.TypeOf(value)
        };

    /// <summary>
    /// Like <see cref="TypeName"/>, but specific where the value's own evidence is enough: a list's
    /// nested list's own (4). Shown in messages and errors, where a generic word tells the reader
    /// less; the string contract keeps <see cref="TypeName"/> alone (<c>type_of</c>, the catches).
    /// </summary>
    internal static string RuntimeTypeName(object? value)
    {
        object? actual = Values.Unwrap(value);
        // Example: [[1, 2], [3, 4]] names itself int[][].
        if (actual is List<object?> list) return ListElementType(list) + "[]";
        if (actual is SetValue set)
        {
            // a set that carries its element type names it
            if (set.ItemType is { } declared) return "set(of: " + declared + ")";
            // otherwise its items name it where they agree
            if (set.Count > 0)
                if (ListElementType(set.ToList()) is { } guess && guess != "any")
                    return "set(of: " + guess + ")";
            return "set";
        }
        return TypeName(value);
    }

    /// <summary>
    /// The element type a literal list carries (3): shared when every item is the same type, with
    /// nested lists' own, so <c>[[1, 2], [3, 4]]</c> is <c>int[][]</c>, not <c>any[]</c>.
    /// </summary>
    internal static string ListElementType(List<object?> list)
    {
        var memo = new Dictionary<List<object?>, string>();
        return ElementType(list, 0, memo)!;
    }

    private static string? ElementType(List<object?> items, int depth, Dictionary<List<object?>, string> memo)
    {
        // An empty list is never memoized; it takes its operation's declared element type, or any.
        if (items.Count == 0)
            // an empty list names a type only when its operation declares one: a to_* conversion whose
            // element field is known names it (4); otherwise it stays any.
            return ListFilters.DeclaredElementType(items) ?? "any";
        // nested too deep to name
        if (depth == 64) return "any";
        if (memo.TryGetValue(items, out string? known)) return known;
        // Marks this list as in progress before its items are read. A list that holds itself finds
        // null here, its item type comes back null, and the list is named any. Without the mark,
        // the recursion would not end.
        memo[items] = null!;                                   // in progress: a self-reference is any
        string? type = ItemType(items[0], memo, depth);
        for (int i = 1; type != null && i < items.Count; i++)
            if (ItemType(items[i], memo, depth) != type) type = null;
        return memo[items] = type ?? "any";
    }

    private static string? ItemType(object? item, Dictionary<List<object?>, string> memo, int depth)
    {
        if (Values.Unwrap(item) is not List<object?> nested) return TypeName(item);
        string? element = ElementType(nested, depth + 1, memo);
        return element == null ? null : element + "[]";
    }

    private static string UnknownContract(ElementRun run, string contract, string name)
    {
        // The name exists but declares no signatures, so the only hint given is that it can't
        // serve as a contract.
        if (run.Scope.TryGet(contract, out _))
            return $"'{contract}' does not declare method signatures.";
        IEnumerable<string> declared = run.Scope.Names().Where(n =>
            run.Scope.TryGet(n, out object? v) && v is RecordType { Signatures.Count: > 0 });
        string? hint = Spelling.Closest(contract, declared);
        return $"Unknown type '{contract}'." + (hint != null
            ? " Did you mean " + hint + "?" : " Declare it before " + name + " or import its file.");
    }

    /// <summary>Builds a <see cref="RecordType"/> from a <c>&lt;type&gt;</c> element.</summary>
    internal static IKObject Declare(ElementRun run, List<string>? bases = null,
        Func<RecordType, FieldDefinition, bool>? inheritField = null, bool allowEmpty = false)
    {
        string name = run.VariableName("name")!;
        if (Values.IsDeclarable(name))
            throw run.Error($"'{name}' is a built-in type, so a <type> can't use it as its name.", "name");
        List<string> joined = bases ?? TypeNames(run.Raw("with"));
        // one type that isn't a record declares a refinement of it
        if (joined.Count == 1 && IsRefinable(joined[0], run.Scope))
        {
            if (run.Has("extends") ||
                run.ChildElements.Any(e => e.GetAttribute("signature") != null))
                throw run.Error("Method signatures and extends require a record type.", "extends", "Type");
            return DeclareRefined(run, name, joined[0]);
        }

        // nested types first, so composite fields and validators can refer to them
        List<MarkupNode> nested = run.ChildElements.Where(ComponentScript.IsNestedDeclaration)
            .Cast<MarkupNode>().ToList();
        // Nested declarations run before fields and rules are read, so those can name the nested
        // types.
        if (nested.Count > 0) run.Interpreter.ExecuteNodes(nested, run.Scope, run.Module);

        // every name in with must already be a type
        foreach (string baseName in joined)
        {
            // Only the name part is checked, so with="Repo[]" needs Repo to exist.
            string resolvedName = TypeRef.Parse(baseName)!.Name;
            if (!Values.IsDeclarable(resolvedName) && !run.Scope.TryGet(resolvedName, out _))
            {
                string? hint = Spelling.Closest(resolvedName, Values.DeclarableTypes.Concat(KnownTypes(run.Scope)));
                throw run.Error($"Unknown type '{resolvedName}' in with." + (hint != null ? " Did you mean " + hint + "?" : "") +
                                " Build on a <type> declared before this one, or on a built-in type such as string, int or email.",
                    "with", "Type");
            }
        }

        // options only a refinement takes are a mistake on a record
        string? recordOnly = TypeOptions.RefinementOnly.FirstOrDefault(run.Has);
        if (recordOnly != null) throw run.Error(TypeOptions.NotOnRecord(recordOnly, name), recordOnly);
        string extra = run.Raw("extra")?.Trim().ToLowerInvariant() ?? "drop";
        // Example: extra="Keep" is lowercased and keeps extra keys. A value other than keep or
        // error drops them, as does an absent attribute.
        ExtraKeys extraKeys = extra == "keep" ? ExtraKeys.Keep : extra == "error" ? ExtraKeys.Error : ExtraKeys.Drop;
        // the type's own name is in scope inside it as Self
        var innerScope = run.Scope.Child();
        var type = new RecordType(name, run.Raw("description"),
            extraKeys, innerScope, run.Module) { DeclarationOffset = run.Element.NameSpan.Start };
        // Self is bound in the type's inner scope only, not in the scope the type is declared in.
        innerScope.Declare("Self", type);

        // a type may join any number of other types: with="Address, Named"
        Dictionary<string, string> conflicts = JoinBases(type, joined, run, inheritField);
        // the joined types' catches, then this type's own
        type.Catches = TypeCatch.Collect(run,
            type.Bases.SelectMany(b => b.Catches).ToArray(), recordFields: true);

        if (run.Has("pattern"))
        {
            if (!RegexValue.TryParse(PatternOf(run.Element), out RegexValue? built, out string? regexError))
                throw run.Error($"pattern on <type name=\"{name}\"> isn't a regular expression: {regexError}.", "pattern");
            type.Pattern = built;
        }

        // parse is the decoded attribute, not a raw span: > and " inside parse="..." are legitimately
        // escaped.
        DecodedText? parse = run.Element.GetAttribute("parse")?.Value;
        if (parse is not null)
            type.Parse = parse;

        // path names a JSON sample file the type's fields are read from
        string? sample = run.Raw("path");
        if (sample != null)
        {
            string path = run.Host.ResolvePath(sample, run.Module.Directory);
            if (!File.Exists(path))
                throw run.Error($"The sample file '{sample}' doesn't exist.", "path", "FileNotFound");
            object? doc;
            try { doc = Values.ParseJson(DependencyTrace.ReadText(path)); }
            catch (KScriptException ex) { throw run.Error($"The sample file '{sample}' isn't JSON: {ex.Message}", "path", "Json"); }
            // Sample fields are set before the body's fields, which then go through SetOwnField.
            SampleTypes.Fill(type, doc, sample, run);
        }

        // the body's own fields and methods; one it declares settles a conflict between joined types
        HashSet<string> seen = AddFields(run, type, rulesAndMethods: true);

        // a conflict the body didn't settle
        string? unsettled = conflicts.Keys.FirstOrDefault(f => !seen.Contains(f));
        if (unsettled != null)
            throw run.Error(conflicts[unsettled], "with");

        if (run.Raw("extends")?.Trim() == "Mask")
        {
            // Mask is the factory: mask rules, hidden_mask expansion, reverse, covers, format.
            type.IsMask = true;
            // Mask requires a layout field. An optional symbols map is added when the body doesn't
            // declare one.
            if (!type.Fields.Any(d => d.Name == "layout"))
                throw run.Error(MaskContract.Needs(name), "extends", "Type");
            if (!type.Fields.Any(d => d.Name == "symbols"))
                type.SetField(new FieldDefinition("symbols", TypeRef.Parse("map?")!, null, new object[] { "symbols" }, null, null, null, MaskContract.SymbolsHelp, true));
        }
        else
        {
            // extends names a contract whose method signatures the type must answer
            string? contractName = run.Raw("extends")?.Trim();
            if (contractName != null)
            {
                IEnumerable<MethodSignature> shape;
                if (contractName == "Component")
                {
                    // a component's contract is fixed
                    shape = MethodSignature.Component;
                }
                else if (!run.Scope.TryGet(contractName, out var contract) || contract is not RecordType { Signatures.Count: > 0 } shapeDecl)
                    throw run.Error(UnknownContract(run, contractName, name), "extends", "Type");
                else shape = shapeDecl.Signatures.Values;
                type.IsComponent = contractName == "Component";
                foreach (MethodSignature method in shape)
                {
                    // a component that declares a render for a surface needs no default render
                    if (type.IsComponent && method == MethodSignature.Render
                        && !type.OwnMethods.ContainsKey(method.Name)
                        && type.OwnMethods.Keys.Any(k => k.StartsWith("render(", StringComparison.Ordinal)))
                        continue;
                    // Problem receives null when the type has no own method of that name.
                    string? problem = method.Problem(type.OwnMethods.GetValueOrDefault(method.Name));
                    if (problem != null) throw run.Error($"{name} must {problem} to extend {contractName}.", "extends", "Type");
                }
            }
        }

        // A type with no fields, methods or signatures is refused unless allowEmpty is set or it
        // extends a contract.
        if (!allowEmpty && type.Fields.Count == 0 && type.OwnMethods.Count == 0
            && type.Signatures.Count == 0 && !run.Has("extends"))
            throw run.Error(CodeArguments.TypeNeedsFields(name), null);

        return type;
    }

    /// <summary>
    /// Fields from both the <c>fields</c> attribute and child <c>field</c> elements.
    /// </summary>
    internal static HashSet<string> AddFields(ElementRun run, RecordType type, bool rulesAndMethods = false)
    {
        string name = type.Name;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? attributeFields = run.Raw("fields");
        if (!string.IsNullOrWhiteSpace(attributeFields))
            foreach (string entry in Parameter.SplitTopLevel(attributeFields, ','))
            {
                // Empty entries, such as after a trailing comma in "a, b,", are skipped.
                if (entry.Trim().Length == 0) continue;
                FieldDefinition field = ParseInlineField(entry.Trim(), run);
                if (!seen.Add(field.Name))
                    throw run.Error($"<{run.Name} name=\"{name}\"> lists the field '{field.Name}' twice.", "fields");
                SetOwnField(type, field, run);
            }

        var rules = new TypeRules();
        foreach (MarkupElement element in run.ChildElements)
        {
            // catch children are read before AddFields runs, while the type is being built.
            if (rulesAndMethods && element.Name == "catch") continue;   // already joined a line up (16)
            if (rulesAndMethods && ComponentScript.IsNestedDeclaration(element))
                continue;   // executed before the fields
            else if (rulesAndMethods && rules.TryAddChild(element, run, allowNormalize: false))
                continue;
            else if (ComponentScript.NestedDeclarations.Contains(element.Name))
                // a nested declaration outside a component
                throw run.Error(ComponentScript.NestedOnlyInComponent(element), null);
            else if (rulesAndMethods && element.Name == "construct")
            {
                // the keys a caller may pass
                if (type.Constructors.Any(c => c.Item1 == type))
                    throw run.Error($"{name} has two construct blocks. Keep one.", null);
                foreach (MarkupElement declared in element.ChildElements.Where(c => c.Name == "field"))
                {
                    FieldDefinition part = ParseFieldElement(declared, run);
                    // A construct lists inputs, so a worked-out field would never be read from the
                    // caller.
                    if (part.Computed)
                        throw run.Error($"construct lists what a caller may pass, so '{part.Name}' can't be worked out " +
                                        "with =>. Declare it below construct.", null);
                    if (!seen.Add(part.Name))
                        throw run.Error($"<{run.Name} name=\"{name}\"> lists the field '{part.Name}' twice.", null);
                    part.Input = true;   // a field a caller may pass
                    SetOwnField(type, part, run);
                }
                type.Constructors.Add((type, element));
            }
            else if (rulesAndMethods && element.Name == "fn")
            {
                string? method = element.GetAttributeValue("name")?.Trim().TrimStart('@');
                if (string.IsNullOrEmpty(method))
                    throw run.Error("A method needs a name: <fn name=\"area\" value=\"$width * $height\" />.", null);
                // A method may share a field's name only when a base supplies that field.
                if (type.Field(method) != null && !type.Bases.Any(b => b.Field(method) != null))
                    throw run.Error($"{name} has a field and a method both called '{method}'.", null);
                if (ComponentScript.IsRender(element))
                {
                    string surface = ComponentScript.SurfaceOf(element,
                        el => run.Module.Elements.TryGetValue(el, out ElementDefinition? e) ? e.Package?.Name : null)
                                     ?? throw run.Error(ComponentScript.NameTheSurface(name), null);
                    if (!seen.Add("fn " + ComponentScript.RenderKey(surface)))
                        throw run.Error(ComponentScript.TwoRenders(name, surface), null);
                    type.OwnMethods[ComponentScript.RenderKey(surface)] = element;
                }
                else
                {
                    // A method may be declared once (31): fn x twice means the second
                    // would silently win while the first looked authored, and a declared signature beside
                    // a fn body would describe a method nothing runs.
                    if (!seen.Add("fn " + method))
                        throw run.Error($"{name} declares the method '{method}' twice.", null);
                    if (element.GetAttribute("signature") != null)
                        type.Signatures.Add(method, MethodSignature.From(element));
                    else
                    {
                        if (element.GetAttribute("optional") != null)
                            throw run.Error($"Only a method signature can be optional ({method}).", null);
                        type.OwnMethods[method] = element;
                    }
                }
            }
            else if (element.Name == "field")
            {
                FieldDefinition definition = ParseFieldElement(element, run);
                // Thrown with the field element's own offset rather than through run.Error, so it
                // points at the repeated field.
                if (!seen.Add(definition.Name))
                    throw new KScriptException($"<{run.Name} name=\"{name}\"> lists the field '{definition.Name}' twice.", "Syntax")
                    { Offset = element.Span.Start, OffsetModule = run.Module };
                SetOwnField(type, definition, run);
            }
            else
                throw run.Error(rulesAndMethods
                    ? $"<type> can only hold <field>, <construct>, <validate>, <normalize>, <value> and <fn> elements, not <{element.Name}>."
                    : $"<{run.Name}> can only hold <field> elements, not <{element.Name}>.", null);
        }

        // The body's rules are appended after the validators the bases brought in, so Failures
        // reports base rules first.
        type.Validators.AddRange(rules.Validators);
        return seen;
    }

    /// <summary>A type's <c>pattern</c> attribute, decoded as XML text (the attribute's own entities).</summary>
    private static string? PatternOf(MarkupElement e)
    {
        // the decoded attribute, so > and " in a pattern are honored as authored
        return e.GetAttributeValue("pattern");
    }

    /// <summary>Splits a comma-separated type list, keeping any quoting intact.</summary>
    internal static List<string> TypeNames(string? text)
    {
        // "with" may wrap its list in brackets — with="[Base]"
        string trimmed = (text ?? string.Empty).Trim();
        // Example: with="[Base, Named]" reads as Base and Named.
        if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            trimmed = trimmed[1..^1];
        // Quotes around each name are dropped, and empty entries are discarded.
        return Parameter.SplitTopLevel(trimmed, ',').Select(n => n.Trim().Trim('\'', '"')).Where(n => n.Length > 0).ToList();
    }

    /// <summary>
    /// Whether with= names a single type to refine rather than a record to join: a built-in or list
    /// type, a refinement or an enum. A record stays a join.
    /// </summary>
    private static bool IsRefinable(string name, Scope scope)
    {
        TypeRef? type = TypeRef.Parse(name);
        if (type == null) return false;
        // An argument form such as a bounded type is judged by its base.
        if (type.Args != null) type = type.ArgBase!;
        if (type.IsBuiltIn || type.ListDepth > 0) return true;
        return scope.TryGet(type.Name, out object? found) && found is RefinedType or EnumType;
    }

    /// <summary>
    /// A <c>type</c> whose <c>with</c> names a single type: a refinement of it, holding value rules and
    /// methods. Its base may not end in <c>?</c>: a field says once whether it may be empty (21).
    /// </summary>
    private static RefinedType DeclareRefined(ElementRun run, string name, string baseName)
    {
        TypeRef parsed = TypeRef.Parse(baseName)!;
        // A base ending in ? is refused; nullability is written where the type is used.
        if (parsed.Optional)
            throw run.Error($"with=\"{baseName}\": a type's base can't allow null. Write {name}? where the type is used instead.", "with");
        if (TypeOptions.RecordOnly.FirstOrDefault(run.Has) is { } recordOnly)
            throw run.Error(TypeOptions.NotOnRefinement(recordOnly, name, baseName), recordOnly);
        // a named refinement as base is taken as itself, so its rules carry over
        if (!parsed.IsBuiltIn && parsed.Args == null && parsed.ListDepth == 0 && run.Scope.TryGet(parsed.Name, out object? namedBase) && namedBase is RefinedType namedRefinement)
            parsed = TypeRef.Of(namedRefinement);

        TypeRules rules = TypeRules.Read(run.Element, run);
        Dictionary<string, MarkupElement>? methods = null;
        foreach (MarkupElement element in run.ChildElements)
        {
            if (element.Name == "catch") continue;   // already joined a line up (16)
            if (element.Name == "fn")
            {
                string? method = element.GetAttributeValue("name")?.Trim().TrimStart('@');
                if (string.IsNullOrEmpty(method))
                    throw run.Error("A method needs a name.", null);
                methods ??= new Dictionary<string, MarkupElement>(StringComparer.Ordinal);
                // In a refinement, a later fn with the same name replaces the earlier one in the
                // map.
                methods[method] = element;
            }
            else if (!rules.TryAddChild(element, run, allowNormalize: true))
                throw run.Error($"<type name=\"{name}\"> is made from {baseName}, so it can only hold <validate>, " +
                                $"<normalize> and <value> rules or <fn> methods, not <{element.Name}>.", null);
        }

        string? variants = run.Raw("variants");
        if (variants != null)
            throw run.Error(TypeFactory.VariantsRetired(variants), "variants");

        var type = new RefinedType(name, parsed, rules, run.Raw("description"), run.Scope, run.Module, methods)
        {
            DeclarationOffset = run.Element.NameSpan.Start,
            Factory = run.Element.GetAttribute("factory")?.Value
        };

        // the base refinement's catches, then this type's own (16, 17)
        type.Catches = TypeCatch.Collect(run, type.BaseRefinement?.Catches ?? [], recordFields: false);

        // the first problem with the declared rules against the type's root
        var declared = TypeRules.DeclarationProblems(run.Raw, type.Root(), name).FirstOrDefault();
        // Only the first declaration problem is reported; it points at its attribute when the
        // element has that attribute.
        if (declared.Message != null)
            throw run.Error(declared.Message, run.Has(declared.Rule) ? declared.Rule : null);
        return type;
    }

    /// <summary>
    /// Joins bases into the type: inherited constructors, fields, validators and methods, and records a
    /// reason against a field or method where two joined types disagree (24). Refuses to join a type
    /// twice or one its own chain comes from (21), and two types read from text with different patterns.
    /// </summary>
    private static Dictionary<string, string> JoinBases(RecordType type, List<string> with,
        ElementRun run, Func<RecordType, FieldDefinition, bool>? inheritField)
    {
        var conflicts = new Dictionary<string, string>(StringComparer.Ordinal);
        var base_of = new Dictionary<string, RecordType>(StringComparer.Ordinal);
        var method_of = new Dictionary<string, RecordType>(StringComparer.Ordinal);
        RecordType? patterned = null;
        foreach (string baseName in with)
        {
            if (!run.Scope.TryGet(baseName, out object? found) || found is not RecordType added)
            {
                // a refinement named beside others
                string because = found is RefinedType || IsRefinable(baseName, run.Scope)
                    ? $"{baseName} isn't a type with fields, and a type made from one ({baseName}) can't join others. Use with=\"{baseName}\" on its own for rules on a {baseName}."
                    : $"{baseName} isn't a type declared before this one.";
                throw run.Error($"<type name=\"{type.Name}\" with=\"...\">: {because}", "with", "Type");
            }
            // Refuses a base that is already joined, or one this type already derives from.
            if (added.IsA(type) || type.Bases.Contains(added)) throw run.Error($"<type name=\"{type.Name}\"> joins {added.Name} twice.", "with");
            type.AddBase(added);
            // A constructor or validator reached through two bases is added once.
            foreach (var ctor in added.Constructors)
                if (!type.Constructors.Contains(ctor)) type.Constructors.Add(ctor);
            foreach (Validator validator in added.Validators)
                if (!type.Validators.Contains(validator)) type.Validators.Add(validator);
            foreach (KeyValuePair<string, MarkupElement> method in added.OwnMethods)
                // a type that keeps a joined type's validators keeps its methods too
                if (type.OwnMethods.TryAdd(method.Key, method.Value)) method_of[method.Key] = added;
                else if (!ReferenceEquals(type.OwnMethods[method.Key], method.Value))
                    conflicts["fn " + method.Key] = $"{type.Name} gets the method '{method.Key}' from {method_of[method.Key].Name} and {added.Name}. Declare fn {method.Key} in {type.Name} to choose.";
            // Two joined types with different pattern objects can't be combined. A pattern shared
            // by reference, as in a diamond join of one base, is accepted. No pattern has been set
            // from the element yet at this point, so a non-null type.Pattern always came from an
            // earlier join, and patterned is set.
            if (added.Pattern != null && type.Pattern != null && !ReferenceEquals(type.Pattern, added.Pattern))
                throw run.Error($"{type.Name} joins two types read from text ({patterned!.Name} and {added.Name}), " +
                                "so it can't tell which pattern to use.", "with");
            if (added.Pattern != null && type.Pattern == null) patterned = added;
            // The first joined type with a pattern, or with a parse, supplies it.
            type.Pattern ??= added.Pattern;
            type.Parse ??= added.Parse;
            foreach (FieldDefinition field in added.Fields)
                if (inheritField == null || inheritField(added, field))
                {
                    FieldDefinition? existing = type.Field(field.Name);
                    if (existing == null)
                    {
                        type.SetField(field);
                        base_of[field.Name] = added;
                    }
                    else if (BaseName(existing.Type) != BaseName(field.Type) || existing.Type.ListDepth != field.Type.ListDepth)
                        conflicts[field.Name] = $"{type.Name} gets '{field.Name}' from {base_of[field.Name].Name} " +
                                     $"({existing.Type}) and {added.Name} ({field.Type}). Declare {field.Name} in {type.Name} to choose.";
                    // both settled it over the same base: the joiner's rules over the field already held
                    else if (field.Type.Inline is RefinedType || field.Type.Args != null && field.Type.ListDepth == 0)
                    {
                        RefinedType joiner = field.Type.Inline as RefinedType ?? field.Type.Refined(added.Closure, added.Module);
                        var settled = new RefinedType(joiner.Name, existing.Type.WithOptional(false),
                            joiner.Rules, null, joiner.Closure, joiner.Module, null);
                        type.SetField(existing.WithType(TypeRef.Of(settled,
                            optional: existing.Type.Optional && field.Type.Optional),
                            optional: existing.Optional && field.Optional));
                    }
                }
        }
        return conflicts;
    }

    /// <summary>
    /// A field type's name with refinements that only wrap their base under the base's own name
    /// peeled off, ignoring nullability (29): two joined types wrapping the same base describe the
    /// same value.
    /// </summary>
    private static string BaseName(TypeRef t)
    {
        // an argument refinement compares by its base
        if (t.Args != null) t = t.ArgBase!.WithOptional(t.Optional);
        while (t.Inline is RefinedType i && i.Name == i.Base.WithOptional(false).ToString()) t = i.Base;
        return t.WithOptional(false).ToString();
    }

    /// <summary>
    /// A body field; where the type already joined one with the same name, the body's type must
    /// narrow the inherited one (24).
    /// </summary>
    private static void SetOwnField(RecordType type, FieldDefinition field, ElementRun run)
    {
        FieldDefinition? inherited = type.Field(field.Name);
        if (inherited != null && type.Bases.Count > 0 && !Narrows(field.Type, inherited.Type, run.Scope))
            throw run.Error($"{type.Name} declares '{field.Name}' as {field.Type}, but it joins a type where it is " +
                            $"{inherited.Type}. Use {inherited.Type}, or a type made from it.", null, "Type");
        type.SetField(field);
    }

    /// <summary>
    /// Whether this type's <c>own</c> is the inherited type or a <i>refinement of it</i> (24): off a
    /// base's refinement chain, or a record joined under a refinement of that record. Where it isn't,
    /// or the kinds disagree as list presence, own and the inherited field genuinely contradict.
    /// </summary>
    private static bool Narrows(TypeRef own, TypeRef inherited, Scope scope)
    {
        string target = BaseName(inherited);
        // A list and a non-list never narrow each other, whatever their names.
        if (own.ListDepth != inherited.ListDepth) return false;
        while (true)
        {
            if (BaseName(own) == target) return true;
            if (own.WithOptional(false).ToString() == target) return true;
            object? resolved = own.Inline
                ?? (own.IsBuiltIn ? null : scope.TryGet(own.Name, out object? t) ? t : null);
            // Steps down the refinement chain until it reaches the inherited name or leaves the
            // chain.
            if (resolved is RefinedType refinement) { own = refinement.Base; continue; }
            if (resolved is RecordType record)
            {
                if (scope.TryGet(target, out object? found) && found is RecordType inheritedRecord)
                    return record.IsA(inheritedRecord);
                // When the inherited name is not bound to a record in this scope, any record is
                // accepted.
                return true;   // the inherited type isn't a record the scope binds
            }
            // An unresolved non-built-in name is accepted; a built-in that didn't match is
            // refused.
            return resolved == null && !own.IsBuiltIn;   // an unresolved name passes
        }
    }

    /// <summary>A parameter-style <c>name: type = default</c> or <c>name: type?</c> field (5).</summary>
    private static FieldDefinition ParseInlineField(string text, ElementRun run)
    {
        ExprNode? defaultExpr = null;
        // The first '=' starts the default. The colon is looked for only in what comes before it,
        // so "when: string = a:b" keeps "a:b" as the default.
        int assignAt = text.IndexOf('=');
        if (assignAt >= 0)
        {
            ParseResult parsed = ExpressionParser.ParseExpression(text[(assignAt + 1)..]);
            if (!parsed.Success)
                throw run.Error($"The default of '{text[..assignAt].Trim()}' isn't a valid expression: {parsed.Errors[0].Words}", "fields");
            defaultExpr = parsed.Root;
            text = text[..assignAt].Trim();
        }
        string? typeText = null;
        int colon = text.IndexOf(':');
        if (colon >= 0)
        {
            typeText = text[(colon + 1)..].Trim();
            text = text[..colon].Trim();
        }
        // in code, an optional marker in the old place is reported
        if (run.Module.IsCode)
            if (OldSpellings.OptionalIsOnName(text, typeText, true) is { } misplaced)
                throw run.Error(misplaced, "fields");
        // "name?" makes the field optional, and the ? is removed from the name.
        bool optional = text.EndsWith('?');
        string name = optional ? text[..^1].TrimEnd() : text;
        CheckFieldName(name, run, "fields");
        TypeRef type = ParseFieldType(typeText, name, run, "fields");
        return new FieldDefinition(name, type, null, new object[] { name }, defaultExpr, null, null, null, optional);
    }

    /// <summary>A <c>&lt;field name="..." from="..." type="..." /&gt;</c> declaration.</summary>
    private static FieldDefinition ParseFieldElement(MarkupElement e, ElementRun run)
    {
        string name = e.GetAttributeValue("name").Trim();
        if (run.Module.IsCode)
            if (OldSpellings.OptionalIsOnName(name, e.GetAttributeValue("type")?.Trim(), true) is { } misplaced)
                throw run.Error(misplaced, null);
        bool optional = name.EndsWith('?');
        if (optional) name = name[..^1].TrimEnd();
        CheckFieldName(name, run, null);
        TypeRef type = ParseFieldType(e.GetAttributeValue("type"), name, run, null);
        // from may be a nested path: from="repository.owner.login"; without it the field reads its own name
        string? rawFrom = e.GetAttributeValue("from")?.Trim();
        // Without from, the field reads the key with its own name.
        List<object>? path = rawFrom == null
            ? new List<object> { name }
            : FieldDefinition.ParsePath(rawFrom);
        if (path == null)
            throw run.Error($"from=\"{rawFrom}\" on the field '{name}' isn't a path. Write keys joined by dots, with [0] for a list item: owner.login, items[0].name.", null);
        // Either optional="true" or a trailing ? on the name makes the field optional.
        bool optionalAttribute = Values.ParseBool(e.GetAttributeValue("optional")) == true;
        DecodedText? computed = e.GetAttribute("value")?.Value;
        DecodedText? defaultText = e.GetAttribute("default")?.Value;
        if (computed != null)
        {
            // a worked-out value is never read, so it has nothing to read from and no default
            if (rawFrom != null || defaultText != null)
                throw run.Error($"The field '{name}' has a value, so it is worked out rather than read: it can't also have from or default.", null);
        }
        TypeRules rules = TypeRules.Read(e, run);
        if (!rules.IsEmpty)
        {
            // Rules on a field wrap its non-null type in an unnamed refinement named after that
            // type. The field's ? stays outside the wrapper.
            var refined = new RefinedType(type.WithOptional(false).ToString(), type.WithOptional(false), rules, null, run.Scope, run.Module, null);
            string? problem = rules.ProblemFor(refined.Root(), $"the field '{name}'");
            if (problem != null) throw run.Error(problem, null);
            type = TypeRef.Of(refined, 0, type.Optional);
        }
        return new FieldDefinition(name, type, rawFrom, path, null,
            defaultText, computed, e.GetAttributeValue("description"), optional || optionalAttribute)
        { Private = TypeBody.IsPrivate(e) };
    }

    /// <summary>A field name is what a map key is too, so it must be one kscript reads back (33).</summary>
    private static void CheckFieldName(string name, ElementRun run, string? attribute)
    {
        if (name.Length == 0)
            throw run.Error("A field needs a name, such as login or avatar_url?.", attribute);
        // Example: avatar_url is accepted; avatar-url is refused and must be read with from.
        if (!Lexer.IsIdentStart(name[0]) || !name.All(Lexer.IsIdentChar))
            throw run.Error($"'{name}' can't be a field name: use letters, digits and _, starting with a letter. " +
                            $"To read a key like '{name}', use <field name=\"...\" from=\"{name}\" />.", attribute);
    }

    /// <summary>Parses a field's type, defaulting to <c>any</c> when none is written, explaining a malformed one.</summary>
    private static TypeRef ParseFieldType(string? text, string field, ElementRun run, string? attribute)
    {
        // A field with no type written accepts any value.
        if (string.IsNullOrWhiteSpace(text)) return TypeRef.Any();
        TypeRef? type = TypeRef.Parse(text);
        if (type == null)
            throw run.Error($"'{text}' isn't a type for the field '{field}'. Write a name such as string, int or User, " +
                            "with [] for a list and ? to allow null.", attribute);
        return type;
    }

    public static Dictionary<string, object?> Schema(RecordType root)
    {
        // Named types stay in the order they are first met, so $defs lists them in that order.
        var defs = new Dictionary<string, object?>(StringComparer.Ordinal); // named types, in first-use order
        var schema = new Dictionary<string, object?>
        {
            ["$schema"] = "https://json-schema.org/draft/2020-12/schema"
        };
        // The root record's own keys go at the top level of the document rather than under $defs.
        foreach (KeyValuePair<string, object?> property in ObjectSchema(root, root, defs, "#/$defs/"))
            schema[property.Key] = property.Value;
        if (defs.Count > 0) schema["$defs"] = defs;
        return schema;
    }

    /// <summary>
    /// The JSON Schema a type name describes, read in the scope <i>where it was declared</i> — for
    /// hand-off to another runtime (Crest builds forms and API contracts from it). <c>$defs</c> and
    /// the <c>$ref</c>s point at <c>refBase</c>, so they land where the caller's merged tree holds
    /// <c>$defs</c>; an enum becomes a <c>$def</c> referenced from there rather than inlined.
    /// </summary>
    public static Dictionary<string, object?>? SchemaFor(string type, Scope scope, Module module,
        Dictionary<string, object?> defs, string refBase)
    {
        TypeRef? parsed = TypeRef.Parse(type);
        return parsed == null ? null : SchemaOf(parsed, scope, module, null, defs, refBase, namedRefs: true);
    }

    /// <summary>Like <see cref="SchemaFor"/>, reading the type where a <c>fn</c> is declared.</summary>
    public static Dictionary<string, object?>? SchemaFor(string type, UserFunction fn, Dictionary<string, object?> defs, string refBase)
        => SchemaFor(type, fn.Closure, fn.Module, defs, refBase);

    /// <summary>
    /// The named record, enum or refinement a type name resolves to in a declaring scope (25).
    /// Built-ins (string, int, object) and anything unresolved come back null.
    /// </summary>
    public static object? ResolveNamed(string type, Scope scope, Module module)
    {
        TypeRef? parsed = TypeRef.Parse(type);
        if (parsed == null || parsed.IsBuiltIn) return null;
        try { return Resolve(parsed, scope, module); }
        catch (KScriptException) { return null; }
    }

    private static Dictionary<string, object?> ObjectSchema(RecordType type, RecordType root, Dictionary<string, object?> defs, string refBase)
    {
        var properties = new Dictionary<string, object?>(StringComparer.Ordinal);
        var required = new List<object?>();
        IEnumerable<(FieldDefinition Def, RecordType? RecordType)>? recordFields =
            (type.Tag as IRecordKind)?.SchemaFields(type);
        // a record kind may list its own schema fields; otherwise the declared fields
        recordFields ??= type.Fields.Select(f => ((FieldDefinition)f, (RecordType?)null));
        foreach ((FieldDefinition def, RecordType? typeOf) in recordFields)
        {
            if (type.Unlisted?.Contains(def.Name) == true) continue;     // unlisted fields stay out of the schema
            // A field a base brought in is described in the base's scope, where its type names
            // resolve.
            RecordType recordKind = def.Owner ?? type;
            Dictionary<string, object?> schema = typeOf != null
                ? WithListDepth(RecordSchema(typeOf, root, defs, refBase), def.Type.ListDepth)
                : SchemaOf(def.Type, recordKind.Closure, recordKind.Module, root, defs, refBase, namedRefs: false);
            if (def.Description != null) schema["description"] = def.Description;
            // A worked-out field is marked readOnly and is never listed as required.
            if (def.Computed) schema["readOnly"] = true;   // a request can't usefully set one: it is written here (10)
            properties[def.Name] = schema;
            // Required holds only fields that are neither optional nor worked out.
            if (!def.Optional && !def.Computed) required.Add(def.Name);
        }
        var result = new Dictionary<string, object?> { ["type"] = "object", ["title"] = type.Name };
        if (type.Description != null) result["description"] = type.Description;
        result["properties"] = properties;
        if (required.Count > 0) result["required"] = required;
        // inside $defs, or where the type doesn't drop extra keys, say whether extra keys are allowed
        if (refBase == "#/$defs/" || type.Extra != ExtraKeys.Drop)
            result["additionalProperties"] = type.Extra == ExtraKeys.Keep;
        // the record kind may add its own description
        (type.Tag as IRecordKind)?.DescribeSchema(type, result);
        return result;
    }

    private static Dictionary<string, object?> SchemaOf(TypeRef t, Scope scope, Module module,
        RecordType? root, Dictionary<string, object?> defs, string refBase, bool namedRefs)
    {
        if (t.ListDepth > 0)
            return new Dictionary<string, object?>
            {
                ["type"] = "array",
                ["items"] = SchemaOf(t.Item!, scope, module, root, defs, refBase, namedRefs)
            };
        // An argument refinement without an inline type is built in this scope before it is
        // described.
        if (t.Args != null && t.Inline == null)
            return RefinedSchema(t.Refined(scope, module), root, defs, refBase);

        switch (t.Inline)
        {
            case RecordType record:
                return ObjectSchema(record, root, defs, refBase);
            case RefinedType refinement:
                return RefinedSchema(refinement, root, defs, refBase);
        }

        switch (t.Name)
        {
            // the derived built-in types describe their shape, so Crest can keep the validation it owns
            // locally: an email value is a string that reads as text (34).
            case "email":    return new Dictionary<string, object?> { ["type"] = "string", ["format"] = "email" };
            case "handle":   return new Dictionary<string, object?> { ["type"] = "string", ["pattern"] = @"^@[A-Za-z0-9_][A-Za-z0-9_.-]{0,29}$" };
            case "port":     return new Dictionary<string, object?> { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 65535 };
            case "password": return new Dictionary<string, object?> { ["type"] = "string", ["format"] = "password", ["writeOnly"] = true };
            case "uuid":     return new Dictionary<string, object?> { ["type"] = "string", ["format"] = "uuid"};
            case "regex":    return new Dictionary<string, object?> { ["type"] = "string", ["format"] = "regex"};
        }

        BasicTypeInfo? basic = BasicTypes.Get(t.Name);
        if (basic is { Declarable: true })
        {
            var schema = new Dictionary<string, object?>();
            if (basic.JsonType != null) schema["type"] = basic.JsonType;
            if (basic.JsonFormat != null) schema["format"] = basic.JsonFormat;
            return schema;
        }

        // the registered native types, each from its own entry's fields: a secret is a string the
        // reader keeps out of any output, so the schema says writeOnly.
        NativeTypeInfo? native = NativeTypes.Get(t.Name);
        if (native != null)
        {
            var schema = new Dictionary<string, object?> { ["type"] = "string" };
            if (native.JsonFormat != null) schema["format"] = native.JsonFormat;
            if (native.Secret) schema["writeOnly"] = true;
            // the example's single quotes are the literal marker, so they are stripped
            schema["example"] = native.Example.Trim('\'');
            return schema;
        }

        // a name no declaration defines describes itself (46)
        object? resolved;
        try { resolved = Resolve(t, scope, module); }
        catch (KScriptException)
        {
            // Only url and uri get a fallback schema. With namedRefs, an unresolved name gives
            // null, which SchemaFor passes on to its caller. Otherwise it gives an empty schema,
            // which places no constraint.
            return t.Name.ToLowerInvariant() switch
            {
                "url" or "uri" => new Dictionary<string, object?> { ["type"] = "string", ["format"] = "uri" },
                _ => namedRefs ? null : new Dictionary<string, object?>()   // inline type defs stay opaque
            };
        }

        if (resolved is EnumType enumType)
        {
            var schema = new Dictionary<string, object?> { ["type"] = "string", ["enum"] = enumType.Names.Cast<object?>().ToList() };
            // With the plain-schema prefix, the schema is self-contained and the enum is written
            // inline. Otherwise it is stored once in the caller's defs and referenced through
            // refBase.
            if (refBase == "#/$defs/") return schema;   // inline definition: no $defs scope to name it in
            defs.TryAdd(enumType.Name, schema);
            return new Dictionary<string, object?> { ["$ref"] = refBase + enumType.Name };
        }
        if (resolved is RefinedType refinement2)
            return RefinedSchema(refinement2, root, defs, refBase);
        return RecordSchema((RecordType)resolved!, root, defs, refBase);
    }

    /// <summary>
    /// A record as a schema value: a reference back to the root, or a reference to a named
    /// <c>$def</c>, described the first time the name is met.
    /// </summary>
    private static Dictionary<string, object?> RecordSchema(RecordType record, RecordType? root, Dictionary<string, object?> defs, string refBase)
    {
        // The root record is the document itself, so a reference back to it is "#", not a $def.
        if (root != null && record == root) return new Dictionary<string, object?> { ["$ref"] = "#" };
        if (!defs.ContainsKey(record.Name))
        {
            // Reserves the name before the nested schema is built. A record that refers to itself,
            // directly or through another record, then finds the key and gets a $ref instead of
            // recursing forever. Because the slot is taken first, the name also keeps its
            // first-use position in defs.
            defs[record.Name] = null;   // reserve the name before recursing, so a self-reference resolves
            defs[record.Name] = ObjectSchema(record, root, defs, refBase);
        }
        return new Dictionary<string, object?> { ["$ref"] = refBase + record.Name };
    }

    /// <summary>A field's list-depth over its shape: <c>string[]</c> is an array of strings, not strings.</summary>
    private static Dictionary<string, object?> WithListDepth(Dictionary<string, object?> schema, int depth)
        => depth == 0 ? schema : new Dictionary<string, object?> { ["type"] = "array", ["items"] = WithListDepth(schema, depth - 1) };

    private static Dictionary<string, object?> RefinedSchema(RefinedType type, RecordType? root, Dictionary<string, object?> defs, string refBase)
    {
        // the limits' keywords follow the base's JSON type (30).
        Dictionary<string, object?> schema = SchemaOf(type.Base, type.Closure, type.Module, root, defs, refBase, namedRefs: false);
        TypeRules rules = type.Rules;
        IDictionary<string, object?> keywords = schema;
        (string? min, string? max) = (schema.TryGetValue("type", out object? json) ? json as string : null) switch
        {
            "integer" or "number" => ("minimum", "maximum"),
            "string" when schema.ContainsKey("format") && (string)schema["format"]! == "date-time"
                => (null, null),   // datetime's min/max are a range, not a length, so no minLength/maxLength
            "string" => ("minLength", "maxLength"),
            "array" => ("minItems", "maxItems"),
            _ => (null, null),
        };
        string? minimum = min, maximum = max;
        // Bounds are parsed with the invariant culture. A bound that doesn't parse as a number is
        // left out of the schema.
        if (minimum != null && rules.MinText != null && double.TryParse(rules.MinText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double minValue))
            keywords[minimum] = minValue;
        if (maximum != null && rules.MaxText != null && double.TryParse(rules.MaxText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double maxValue))
            keywords[maximum] = maxValue;
        if (rules.PatternText != null)
            keywords["pattern"] = rules.PatternText;
        if (rules.OneOf != null)
            keywords["enum"] = rules.OneOf;

        // Refused values become a not-enum.
        if (rules.Not != null)
            keywords["not"] = new Dictionary<string, object?> { ["enum"] = rules.Not };

        if (type.Description != null)
            schema["description"] = type.Description;
        return schema;
    }

}
