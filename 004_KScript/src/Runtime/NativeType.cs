using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Text;
using static KScript.Runtime.KScriptPackage;

namespace KScript.Runtime;

/// <summary>
/// Declares a native type's fields and methods into its package, each filed under the type's own name.
/// </summary>
public sealed class NativeMembers
{
    private readonly PackageBuilder p;
    private readonly string type;

    internal NativeMembers(PackageBuilder p, string type) => (this.p, this.type) = (p, type);

    public PackageBuilder Package => p;

    /// <summary>A <c>Type.field</c> member, optionally with its example.</summary>
    public NativeMembers Field(string name, string returns, string description, FieldHandler handler, string? example = null)
    {
        p.Field(type, name, returns, description, handler);
        // The example is keyed "Type.name", matching how a field is written.
        if (example != null) p.Examples(($"{type}.{name}", example));
        return this;
    }

    /// <summary>A <c>Type->method</c>, optionally with its example.</summary>
    public NativeMembers Method(string name, string parameters, string description, string returns, MethodHandler handler, string? example = null)
    {
        p.Method(type, name, parameters, description, returns, handler);
        // Methods are keyed "Type->name", apart from fields' "Type.name".
        if (example != null) p.Examples(($"{type}->{name}", example));
        return this;
    }
}

/// <summary>
/// Declares a native type's operators against its own types: binary operators, unary <c>-</c> (<c>Negate</c>),
/// ranges (<c>Range</c>) and <c>Falsy</c>. Every method validates what it can at registration, so a type that lies
/// about its own types is found when it is registered.
/// </summary>
public sealed class NativeOperators
{
    private readonly NativeType owner;

    internal NativeOperators(NativeType owner) => this.owner = owner;

    /// <summary>The binary operators a type may declare.</summary>
    public static readonly IReadOnlySet<string> BinaryOperators =
        OperatorTable.Arithmetic.Append("in").ToHashSet(StringComparer.Ordinal);

    /// <summary>Built-in sides an operator may be declared on besides the declaring type itself.</summary>
    public static readonly IReadOnlySet<string> BasicTypes =
        new HashSet<string>(StringComparer.Ordinal) { "number", "string", "bool", "date", "list", "map" };

    private readonly List<NativeBinaryOperator> binary = [];
    internal IReadOnlyList<NativeBinaryOperator> BinaryList => binary;
    private readonly List<NativeOperator> ranges = [];
    internal IReadOnlyList<NativeOperator> RangeList => ranges;
    private readonly List<NativeOperatorInfo> infos = [];
    public IReadOnlyList<NativeOperatorInfo> Infos => infos;
    internal NativeOperator? Negation { get; private set; }
    internal Func<object?, bool>? IsFalsy { get; private set; }
    public string? FalsySummary { get; private set; }

    public NativeOperators Binary(string op, string left, string right, string result, string summary,
        Func<object?, object?, object?> run)
        => BinaryInHost(op, left, right, result, summary, (a, b, _, _) => run(a, b));

    internal NativeOperators BinaryInHost(string op, string left, string right, string result, string summary,
        Func<object?, object?, KScriptHost, string, object?> run)
    {
        if (!BinaryOperators.Contains(op))
            throw new ConventionException($"Native type {owner.Name} declares operator '{op}': a native type declares {string.Join(", ", BinaryOperators)}, unary - (Negate), ranges (Range) and Falsy. == comes from Equality and < > from Ordering.");
        // At least one side must be the declaring type, so "number + string" is refused on any
        // type but those two.
        if (left != owner.Name && right != owner.Name)
            throw new ConventionException($"Native type {owner.Name} declares {left} {op} {right}: one side of an operator a type declares is that type.");
        CheckType(left, $"{left} {op} {right}");
        CheckType(right, $"{left} {op} {right}");
        CheckType(result, $"the result of {left} {op} {right}");
        // Duplicates are keyed on operator and both sides; the result type is not part of the key,
        // so a second result for the same pair is refused.
        if (binary.Any(b => b.Operator == op && b.Left == left && b.Right == right))
            throw new ConventionException($"Native type {owner.Name} declares {left} {op} {right} twice.");
        Require(summary, $"{left} {op} {right}");
        binary.Add(new NativeBinaryOperator(op, left, right, run));
        infos.Add(new NativeOperatorInfo(op, left, right, result, summary, owner.Name));
        return this;
    }

    /// <summary><c>-x</c>.</summary>
    public NativeOperators Negate(string result, string summary, Func<object?, object?> run)
    {
        if (Negation != null) throw new ConventionException($"Native type {owner.Name} declares unary - twice.");
        CheckType(result, "the result of unary -");
        Require(summary, "unary -");
        // Left is null because the operator has one operand; the wrapper drops the other two
        // arguments.
        Negation = new NativeOperator("-", null, owner.Name, result, (_, v, _) => run(v));
        infos.Add(new NativeOperatorInfo("-", null, owner.Name, result, summary, owner.Name));
        return this;
    }

    /// <summary>
    /// <c>a .. b by step</c>, with the type the range goes over and the type the step is; a type declares at most one
    /// range per item type.
    /// </summary>
    public NativeOperators Range(string itemType, string stepType, string summary,
        Func<object?, object?, object?, bool, IEnumerable<object?>> run)
    {
        if (itemType != owner.Name && stepType != owner.Name)
            throw new ConventionException($"Native type {owner.Name} declares a range of {itemType} by {stepType}: either the values or the step is that type.");
        CheckType(itemType, "a range's values");
        CheckType(stepType, "a range's step");
        // Ranges are keyed on the item type alone, so two step types over the same items count as
        // a duplicate.
        if (ranges.Any(r => r.Left == itemType))
            throw new ConventionException($"Native type {owner.Name} declares ranges of {itemType} twice.");
        Require(summary, "a range");
        // The range body is stored in Walk; Run stays null on a range.
        ranges.Add(new NativeOperator("..", itemType, stepType, "list", null) { Walk = run });
        infos.Add(new NativeOperatorInfo("..", itemType, stepType, $"{itemType}[]", summary, owner.Name));
        return this;
    }

    /// <summary>When a value of this type is falsy.</summary>
    public NativeOperators Falsy(string summary, Func<object?, bool> isFalsy)
    {
        if (IsFalsy != null) throw new ConventionException($"Native type {owner.Name} declares Falsy twice.");
        Require(summary, "Falsy");
        IsFalsy = isFalsy;
        FalsySummary = summary;
        return this;
    }

    private void CheckType(string type, string where)
    {
        if (string.IsNullOrEmpty(type))
            throw new ConventionException($"Native type {owner.Name} declares {where} without a type.");
        // When ItemOf returns a name, that name is checked instead of the whole text.
        var name = TypeText.ItemOf(type) ?? type;
        // Only the shape is checked here: a basic type, or lowercase ASCII letters, digits and
        // '_'. For example, "my_type2" passes and "MyType" fails, whether or not a type by that
        // name exists.
        if (!BasicTypes.Contains(name)
            && !name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_'))
            throw new ConventionException($"Native type {owner.Name} declares {where} with type '{type}': a side is {string.Join(", ", BasicTypes)} or a native type's name.");
    }

    private void Require(string? summary, string what)
    {
        // A summary that is only whitespace is refused like a missing one.
        if (string.IsNullOrWhiteSpace(summary))
            throw new ConventionException($"Native type {owner.Name} declares {what} without a summary: the editor shows it on hover.");
    }
}

internal sealed record NativeBinaryOperator(string Operator, string Left, string Right,
    Func<object?, object?, KScriptHost, string, object?> Run);

/// <summary>One operator a native type declared: <c>-x</c>, or <c>a .. b by step</c>.</summary>
internal sealed class NativeOperator(string op, string? left, string right, string result, Func<object?, object?, object?, object?>? run)
{
    public string Operator { get; } = op;
    public string? Left { get; } = left;
    public string Right { get; } = right;
    public string Result { get; } = result;
    public Func<object?, object?, object?, object?>? Run { get; } = run;
    public Func<object?, object?, object?, bool, IEnumerable<object?>>? Walk { get; init; }
}

/// <summary>
/// A value of a native type: its text, its parts, and an optional localized <see cref="Display"/> used where it prints.
/// </summary>
public sealed class NativeText(string type, string text, Dictionary<string, object?>? parts = null,
    string? show = null) : ISemanticText, IKObject
{
    public string TypeName { get; } = type;
    public string Text { get; } = text;
    public IReadOnlyDictionary<string, object?> Parts { get; } = parts ?? new Dictionary<string, object?>();
    /// <summary>How it prints, when a locale has its own wording for what <see cref="Text"/> means. Otherwise null.</summary>
    public string? Display { get; } = show;

    /// <summary>
    /// Returns null both for a missing part and for a part stored as null.
    /// </summary>
    public object? Part(string name) => Parts.TryGetValue(name, out var part) ? part : null;

    /// <summary>
    /// A NativeText has no script-visible members or methods; every lookup reports not found.
    /// </summary>
    public bool TryGetMember(string name, out object? value) { value = null; return false; }
    public bool TryCallMethod(CallContext call, string name, out object? result)
    { result = null; return false; }

    /// <summary>
    /// A localized Display wins over Text wherever the value prints.
    /// </summary>
    public string ToText() => Display ?? Text;
    /// <summary>
    /// Parts and Display take no part in equality, so two values of one type with the same Text are
    /// equal however they print. The hash uses the same two fields to stay consistent.
    /// </summary>
    public override bool Equals(object? obj) => obj is NativeText n && n.TypeName == TypeName && n.Text == Text;
    public override int GetHashCode() => HashCode.Combine(TypeName, Text);
    public override string ToString() => ToText();
}

/// <summary>A native type: what it is in prose, and how it is written.</summary>
public abstract class NativeType
{
    private NativeTypeInfo? info;

    /// <summary>The package that holds this type.</summary>
    public string? Package { get; internal set; }

    private NativeOperators? operators;

    /// <summary>The operators the type declared: <see cref="DeclareOperators"/> runs once, when something asks.</summary>
    public NativeOperators Operators
    {
        get
        {
            // Caches only after DeclareOperators returns, so a throwing declaration is not kept
            // and runs again on the next read. DeclareOperators must not read Operators itself, or
            // it recurses without end.
            if (operators != null) return operators;
            var declared = new NativeOperators(this);
            DeclareOperators(declared);
            return operators = declared;
        }
    }

    /// <summary>Registers the type's fields, methods and list members in the package.</summary>
    internal void Members(PackageBuilder p)
    {
        DeclareMembers(new NativeMembers(p, Name));
        var lists = new NativeListMembers(p, this);
        DeclareListMembers(lists);
        // Copied into a list when Members runs; a later change to the filters does not reach
        // ListFilters.
        ListFilters = lists.Filters.Select(f => (f.Item1, f.Item2)).ToList();
        // This reads Info, which builds it if it isn't built yet, so Package has to be set before
        // Members runs.
        Info.ListFilters = ListFilters;
        // Set last; until Members has run, ListFilter returns null for every name.
        filterList = lists;
    }

    private NativeListMembers? filterList;

    /// <summary>The filter a list member declared under this name.</summary>
    internal Func<object?, bool>? ListFilter(string name) => filterList?.Find(name);

    public abstract string Name { get; }
    public abstract string Description { get; }

    /// <summary>One example value, for the page of standard packages.</summary>
    public abstract string Example { get; }

    /// <summary>Reads a value of this type from its text.</summary>
    public abstract (object? Value, string? Problem) Parse(string text);

    public abstract RawText RawText { get; }
    public abstract Equality Equality { get; }
    public abstract Ordering Ordering { get; }
    public abstract Iteration Iteration { get; }

    /// <summary>Declares the operators the type's values answer to, against its own types.</summary>
    protected abstract void DeclareOperators(NativeOperators o);

    protected abstract void DeclareMembers(NativeMembers m);

    /// <summary>What a pipeline over this type can ask of it.</summary>
    protected abstract void DeclareListMembers(NativeListMembers l);

    public abstract IReadOnlyList<string> StringMethods { get; }

    public abstract IReadOnlyList<string> Completions { get; }

    /// <summary><c>int</c> and <c>float</c> coerce to their text on their way into this type.</summary>
    public virtual bool TakesNumbers => false;

    public virtual IReadOnlyList<string> Options => [];

    public virtual IEnumerable<string> OptionProblems(object? value, IReadOnlyDictionary<string, object?> options)
        => [];

    public virtual IEnumerable<NativeValueSuggestion> Suggest(NativeValueContext context)
        => Completions.Select(v => new NativeValueSuggestion(v));

    public virtual string? JsonFormat => null;

    public virtual string? Article => null;

    public virtual bool Secret => false;

    public virtual bool TakesBareWords => true;
    public virtual bool IgnoresCase => false;

    public virtual bool HasLiteralForm => false;

    /// <summary>
    /// Built once on first read and then kept, so Package must already be set by then; a later
    /// Package change never reaches Info. Reading Info also runs DeclareOperators through
    /// Operators.Infos.
    /// </summary>
    public NativeTypeInfo Info => info ??= new NativeTypeInfo(Name, Description, Example, StringMethods)
    {
        Package = Package,
        RawKind = this.RawText == RawText.Handle ? "handle" : this.RawText == RawText.Slash ? "slash" : "word",
        Secret = Secret,
        IgnoresCase = IgnoresCase,
        TakesBareWords = TakesBareWords,
        HasLiteralForm = HasLiteralForm,
        Options = Options,
        JsonFormat = JsonFormat,
        Article = Article,
        Operators = Operators.Infos,
        Equality = Equality.Kind,
        Ordering = Ordering.Kind,
        Iterates = Iteration.ItemType,
        Falsy = Operators.FalsySummary,
        Completions = Completions,
    };

    public override string ToString() => Name;

    /// <summary>
    /// <c>int</c> and <c>float</c> coerce to their text on their way into a type that reads one; a value already
    /// of this type passes, and text is parsed.
    /// </summary>
    public object? Coerce(object? value)
    {
        value = Values.Unwrap(value);
        // A value already of this type is returned as is, without being parsed again. A NativeText
        // of another type falls through and is parsed from its Text.
        if (value is IKObject v && v.TypeName == Name) return value;
        // A number is turned into text only when the type takes numbers. Otherwise it is neither
        // string nor text, so Coerce returns null.
        if (value is double or System.Numerics.BigInteger && TakesNumbers) value = Values.ToStr(value);
        var text = value as string ?? (value as ISemanticText)?.Text;
        // Null, and anything that is neither text nor a number, coerce to null. Only the parsed
        // Value is kept; the Text from Parse is dropped.
        return text != null
            ? Parse(text).Value
            : null;
    }

    /// <summary>Each member <see cref="DeclareListMembers"/> declared, by name and by its type word.</summary>
    public IReadOnlyList<(string Name, string Kind)> ListFilters { get; private set; } = [];
}

/// <summary>When two values of a type are equal.</summary>
public sealed class Equality
{
    private Equality(string kind, Func<object?, object?, bool>? equals) => (Kind, Equals) = (kind, equals);

    public string Kind { get; }
    public Func<object?, object?, bool>? Equals { get; }

    /// <summary>
    /// Only By carries a comparer; ByText and Never leave Equals null, and callers tell them apart
    /// by Kind.
    /// </summary>
    public static Equality By(Func<object?, object?, bool> equals) => new("value", equals);

    /// <summary>Equal when they are the same text.</summary>
    public static readonly Equality ByText = new("text", null);

    /// <summary>The type is not meant to be compared.</summary>
    public static readonly Equality Never = new("never", null);
}

/// <summary>How two values of a type order.</summary>
public sealed class Ordering
{
    private Ordering(string kind, Func<object?, object?, int>? compare) => (Kind, Compare) = (kind, compare);

    public string Kind { get; }
    public Func<object?, object?, int>? Compare { get; }

    public static Ordering By(Func<object?, object?, int> compare) => new("value", compare);
    /// <summary>
    /// None and ByText both have a null Compare; Kind is the only difference.
    /// </summary>
    public static readonly Ordering None = new("none", null);
    public static readonly Ordering ByText = new("text", null);
}

/// <summary>What a type's values iterate over.</summary>
public sealed class Iteration
{
    private Iteration(string? itemType, Func<object?, IEnumerable<object?>>? items)
        => (ItemType, Items) = (itemType, items);

    /// <summary>The type of one element; null on <see cref="None"/>.</summary>
    public string? ItemType { get; }
    public Func<object?, IEnumerable<object?>>? Items { get; }

    /// <summary>A type whose values yield elements of <paramref name="itemType"/>.</summary>
    public static Iteration Of(string itemType, Func<object?, IEnumerable<object?>> items) => new(itemType, items);

    /// <summary>
    /// Both ItemType and Items are null, so a null ItemType means the type does not iterate.
    /// </summary>
    public static readonly Iteration None = new(null, null);
}
