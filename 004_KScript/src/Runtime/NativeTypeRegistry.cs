using System.Collections.Concurrent;
using KScript;
using KScript.Metadata;
using KScript.Runtime.Timing;
using KScript.Syntax;
using NativeTypes = KScript.Metadata.NativeTypes;

namespace KScript.Runtime;

/// <summary>
/// Registers the engine's native types (email, password, phone, money…) and runs their operators,
/// comparisons, equality, iteration and ranges for the interpreter. Their metadata goes to
/// <c>NativeTypes</c>; their behaviour is kept here by name.
/// </summary>
public static class NativeTypeRegistry
{
    /// <summary>
    /// Guards both Types and the check-then-register sequence, so two registrations can't both pass
    /// the conflict check with the same operator.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Ordinal keys: type names match exactly and case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, NativeType> Types = new(StringComparer.Ordinal);

    /// <summary>
    /// Registered in this order by the static constructor, so an operator conflict is reported
    /// against the type listed earlier.
    /// </summary>
    public static IReadOnlyList<NativeType> BuiltIn { get; } =
    [
        new EmailType(), new PasswordType(), new HandleType(), new UuidType(), new RegexType(), new UrlType(),
        new DomainType(), new IpType(), new CidrType(), new MacType(), new PortType(), new SlugType(),
        new SlashPathType(), new FilePathType(), new SemverType(), new MimeType(), new HexType(), new Base64Type(),
        new JwtType(), new JsonType(), new CsvType(),
        new PhoneType(), new CountryType(), new CurrencyType(), new LocaleType(), new TimezoneType(), new DurationType(),
        new DateFormatType(), new CronType(), new ColorType(), new IbanType(), new CardType(), new MoneyType()
    ];

    /// <summary>
    /// Runs the first time the class is touched. A conflict thrown here fails the class's
    /// initialisation, and every later use of the class fails too.
    /// </summary>
    static NativeTypeRegistry()
    {
        var frame = Timings.Phase("native types");
        try
        {
            foreach (var type in BuiltIn) Register(type);
        }
        finally
        {
            // Phase may give no frame. The frame is left even when a registration throws.
            frame?.Leave();
        }
    }

    public static void Register(NativeType type)
    {
        // A type with no package is named under KScript.Core.
        Conventions.Enforce(Conventions.Name(type.Package ?? "KScript.Core", "type", type.Name));

        var info = type.Info;

        // Symbols are global: an operator another type already declares for
        // the same pair of operand types is a conflict.
        lock (Gate)
        {
            // Declarations of the same type name are skipped, so registering a type again doesn't
            // conflict with itself.
            foreach (var op in info.Operators)
            {
                var taken = NativeTypes.All.Where(t => t.Name != type.Name).SelectMany(t => t.Operators)
                    .FirstOrDefault(o => o.Operator == op.Operator && o.Left == op.Left && o.Right == op.Right);

                if (taken != null)
                    throw new ConventionException(
                        $"Native type {type.Name} declares {op.Display}, which {taken.DeclaredBy} already declares: each operator has one meaning.");
            }

            // Reached only when no operator conflicts, so a rejected type is in neither registry.
            // A name registered again replaces its earlier entry.
            NativeTypes.Register(info);
            Types[type.Name] = type;
        }
    }

    public static NativeType? Get(string name)
    {
        // A null key would make the dictionary throw, so null is answered here.
        if (name == null) return null;
        lock (Gate) return Types.TryGetValue(name, out var type) ? type : null;
    }

    /// <summary>
    /// A copy taken under the lock, so callers can enumerate it while another thread registers.
    /// </summary>
    public static IReadOnlyList<NativeType> All { get { lock (Gate) return Types.Values.ToList(); } }

    /// <summary>The native type a value belongs to, if it's one.</summary>
    public static NativeType? Of(object? value)
    {
        if (Values.Unwrap(value) is not IKObject ko) return null;
        return Get(ko.TypeName);
    }

    /// <summary>
    /// What a value's type is called: its native type's name when it has one,
    /// otherwise the general one.
    /// </summary>
    public static string TypeOf(object? value)
    {
        var v = Values.Unwrap(value);
        if (v == null) return "null";
        // Only double counts as a number. Another numeric type, such as int, falls through to
        // "any".
        if (v is double) return "number";
        if (v is string) return "string";
        if (v is bool) return "bool";
        if (v is DateTime) return "date";
        if (v is List<object>) return "list";
        if (v is Dictionary<string, object>) return "map";
        return v is IKObject ko ? ko.TypeName : "any";
    }

    // ── moving values across ──────────────────────────────────────────────

    /// <summary>
    /// The value as <paramref name="type"/>'s own value when it already is
    /// one, or can be coerced to one, otherwise null.
    /// </summary>
    private static object? As(string type, object? value)
    {
        value = Values.Unwrap(value);
        // A value already of the wanted type is returned as is, without coercion.
        if (TypeOf(value) == type) return value;

        var native = Get(type);

        // Only a plain text or number, or a text with no native type of its
        // own, can be coerced. A text that has one is some other type, and
        // isn't silently reinterpreted.
        var text = value is string or double || (value is ISemanticText st && NativeTypes.Get(st.TypeName) == null);
        return native != null && text ? native.Coerce(value) : null;
    }

    /// <summary>True when either side is one of these values.</summary>
    private static bool Involves(object? a, object? b) => Of(a) != null || Of(b) != null;

    /// <summary>
    /// Run a binary operator when either operand is one of these values.
    /// Returns false when neither is, so the interpreter can carry on with its
    /// own arithmetic.
    /// </summary>
    public static bool TryBinary(string op, object? a, object? b, out object? result) =>
        TryBinary(op, a, b, null, null, out result);

    /// <summary>
    /// As above, with the host and the document's directory for operators
    /// that need them.
    /// </summary>
    internal static bool TryBinary(string op, object? a, object? b, KScriptHost? host, string? directory,
        out object? result)
    {
        result = null;
        // Plain values skip the operator scan entirely.
        if (!Involves(a, b)) return false;

        // The same symbol can belong to more than one type: the declarations
        // that match both operand types exactly come first, then any that
        // both operands coerce to.
        var types = All.SelectMany(t => t.Operators.BinaryList).Where(o => o.Operator == op).ToList();
        var ta = TypeOf(a);
        var tb = TypeOf(b);
        // Exact matches appear first and then again within the full list. The first candidate
        // whose operands both coerce wins, so only the order matters.
        var candidates = types.Where(o => o.Left == ta && o.Right == tb).Concat(types);

        foreach (var candidate in candidates)
        {
            var na = As(candidate.Left, a);
            // The right side isn't coerced when the left one already failed.
            var nb = na == null ? null : As(candidate.Right, b);
            if (na != null && nb != null)
            {
                result = candidate.Run(na, nb, host, directory);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Why one of these operators isn't defined for the operands, listing
    /// what the type does take. null when neither operand is one of these
    /// values, so the engine's own message stands. <c>in</c>, and <c>+</c>
    /// between text and something else, are left alone: that's concatenation.
    /// </summary>
    public static string? BinaryProblem(string op, object? a, object? b)
    {
        // Left to the engine, which reports these itself.
        if (op == "in" || (op == "+" && (Values.Unwrap(a) is string || Values.Unwrap(b) is string))) return null;

        // The left operand's type is the one described when both are native.
        var type = Of(a) ?? Of(b);
        if (type == null) return null;

        // Declarations with no left operand and range declarations are left out of the list.
        var takes = NativeTypes.OperatorsFor(op, type.Name).Where(o => o.Left != null && o.Operator != "..")
            .Select(o => o.Display).ToList();

        return $"'{op}' doesn't work on {Values.Describe(a)} and {Values.Describe(b)}."
             + (takes.Count > 0
                 ? $" With {type.Name} it takes {string.Join(", ", takes)}."
                 : $" {Plural(type)} have no '{op}'.");
    }

    /// <summary>"Email values", "Currency values".</summary>
    private static string Plural(NativeType t) => t.Name[0].ToString().ToUpperInvariant() + t.Name[1..] + " values";

    /// <summary>
    /// Negate a value with its native type's <c>!</c>, when it declares one.
    /// </summary>
    public static bool TryNegate(object? value, out object? result)
    {
        result = null;
        var op = Of(value)?.Operators.Negation;
        if (op == null) return false;
        // The operand goes in the right-hand slot; there is no left one.
        result = op.Run(null, Values.Unwrap(value), null);
        return true;
    }

    // ── comparison and equality ───────────────────────────────────────────

    /// <summary>
    /// The ordering for two values of one of these native types, by the type's
    /// declared <c>ordering</c>. Raises when either side doesn't coerce to the
    /// type, or the type has no ordering. False when neither value is one of
    /// these.
    /// </summary>
    public static bool TryCompare(object? a, object? b, string op, out int result)
    {
        result = 0;
        // The left side's type decides the ordering, and the other side must coerce to it.
        var type = Of(a) ?? Of(b);
        if (type == null) return false;

        var na = As(type.Name, a);
        var nb = As(type.Name, b);
        // Raising rather than returning false keeps a native value from falling back to the
        // engine's own comparison.
        if (na == null || nb == null)
            throw new KScriptException(
                $"Can't compare {Values.Describe(a)} with {Values.Describe(b)} using '{Symbol(op)}': " +
                $"both sides need to be {type.Info.WithArticle}.", "Type");

        switch (type.Ordering.Kind)
        {
            case "value": result = type.Ordering.Compare!(na, nb); return true;
            // Ordinal, so case and culture don't apply: "B" sorts before "a".
            case "text":  result = string.CompareOrdinal(Values.ToStr(na), Values.ToStr(nb)); return true;
            // Any other kind, including none, raises.
            default:
                throw new KScriptException(
                    $"{Plural(type)} have no order, so '{Symbol(op)}' can't compare them. Compare a field, or the text with ->to_string().", "Type");
        }
    }

    /// <summary>The operator for an engine comparison, for messages.</summary>
    private static string Symbol(string op) => op switch
    {
        "lt" => "<", "le" => "<=", "gt" => ">", "ge" => ">=", _ => op
    };

    /// <summary>
    /// Whether two values are equal under the native type they're of.
    /// False when neither is one. Raises for a type declared
    /// <c>equality: never</c>, which is password's.
    /// </summary>
    public static bool TryEquals(object? a, object? b, out bool equal)
    {
        equal = false;
        var type = Of(a) ?? Of(b);
        // Checked before any coercion, so == with a password raises whatever the other side is.
        if (type?.Equality.Kind == "never")
            throw new KScriptException($"{Plural(type)} can't be compared with ==.", "Type");

        // No Equals delegate means the engine's own equality applies.
        if (type == null || type.Equality.Equals == null) return false;

        var na = As(type.Name, a);
        var nb = As(type.Name, b);
        // Still handled when a side doesn't coerce: the result is not equal rather than an error.
        equal = na != null && nb != null && type.Equality.Equals(na, nb);
        return true;
    }

    /// <summary>The values a native value walks as in <c>&lt;for&gt;</c>, when its type declares it.</summary>
    public static bool TryItems(object? value, out IEnumerable<object?>? items)
    {
        items = null;
        var type = Of(value);
        if (type == null) return false;

        // A native value never falls back to the engine's loop; a type that can't be walked
        // raises.
        if (type.Iteration.Items == null)
            throw new KScriptException(
                $"<for> can't loop over {Values.Describe(value)}: {type.Name} values can't be walked.", "Type");

        items = type.Iteration.Items(Values.Unwrap(value));
        return true;
    }

    /// <summary>
    /// Whether a value is falsy under its own native type, when its type
    /// declares <c>falsy</c>.
    /// </summary>
    public static bool TryFalsy(object? value, out bool falsy)
    {
        falsy = false;
        var f = Of(value)?.Operators.IsFalsy;
        if (f == null) return false;
        falsy = f(Values.Unwrap(value));
        return true;
    }

    /// <summary>
    /// The items of a range whose endpoints are one of these values, walked by
    /// the type's declared <c>..</c>. Returns false when neither endpoint is
    /// one (numbers); throws when an endpoint or the step doesn't fit the
    /// type, or the type makes no ranges.
    /// </summary>
    public static bool TryRange(object? start, object? end, object? step, bool inclusive,
        out List<object>? items)
    {
        items = null;

        // When the start is plain text, the end decides the type and the
        // text is coerced to it.
        var type = TypeOf(start) == "string" ? TypeOf(end) : TypeOf(start);
        // The step's type comes from the declaration's right side and can differ from the
        // endpoints' type.
        var declared = All.SelectMany(t => t.Operators.RangeList).Where(r => r.Left == type);

        // Only the first matching declaration is used: it returns or throws, and never tries the
        // next one.
        foreach (var r in declared)
        {
            var a = As(type, start);
            var b = As(type, end);
            var by = step == null ? null : As(r.Right, step);

            if (a == null || b == null)
                throw new KScriptException(
                    $"A range of {type} values needs {type} values at both ends, " +
                    $"but got {Values.Describe(start)} and {Values.Describe(end)}.", "Type");

            if (step != null && by == null)
                throw new KScriptException(
                    $"A range of {type} values steps by {Get(r.Right)?.Info.WithArticle ?? ("a " + r.Right)}, " +
                    $"but got {Values.Describe(step)}.", "Type");

            items = [];
            foreach (var item in r.Walk(a, b, by, inclusive))
            {
                items.Add(item);
                // Counted while walking, so an endless walk stops with an error when the
                // 10,000,001st item is added.
                if (items.Count > 10_000_000) throw new KScriptException("The range is too large (more than 10 million values).", "Limit");
            }

            return true;
        }

        // A native type without '..' raises here rather than falling through
        // to the engine's number range.
        var native = Of(start);
        if (native != null)
            throw new KScriptException(
                $"{Plural(native)} don't make ranges, " +
                $"so {Values.Describe(start)}..{Values.Describe(end)} doesn't work.", "Type");

        return false;
    }
}
