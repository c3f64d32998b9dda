using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Metadata;

/// <summary>what a function, a method or a command takes between its parentheses</summary>
public sealed class Signature
{
    /// <summary>
    /// -1 means not worked out yet, since 0 is a real count. Parameters never changes, so the first
    /// value stays right.
    /// </summary>
    private int minArgs = -1, maxArgs = -1;
    /// <summary>
    /// The slots are held together with the NativeTypes.Version they were built under. The pair is
    /// replaced as one reference, so a reader never sees a list with the wrong version.
    /// </summary>
    private Tuple<int, IReadOnlyList<BindingSlot>>? bindingSlots;
    private IReadOnlyList<string>? parameterNames;
    private List<List<ParameterInfo>>? groups;

    public Signature(params ParameterInfo[] parameters) => Parameters = parameters;

    public IReadOnlyList<ParameterInfo> Parameters { get; }

    /// <summary>
    /// The binding slots of the parameters, in order.
    /// <para>Built once and reused until <see cref="NativeTypes.Version"/> moves.</para>
    /// </summary>
    public IReadOnlyList<BindingSlot> BindingSlots
    {
        get
        {
            // The version is read once, so the check and the stored pair use the same value.
            var version = NativeTypes.Version;
            if (bindingSlots != null && bindingSlots.Item1 == version)
                return bindingSlots.Item2;

            // The cast gives the list the type the cached tuple holds.
            var slots = (IReadOnlyList<BindingSlot>)Parameters.Select(BindingSlot.From).ToList();
            bindingSlots = Tuple.Create(version, slots);
            return slots;
        }
    }

    /// <summary>every parameter's name, the names a call can write out</summary>
    public IReadOnlyList<string> ParameterNames => parameterNames ??= Parameters.Select(p => p.Name).ToList();

    /// <summary>the signature has a parameter a call writes as a bare word, or a parameter group</summary>
    public bool HasWordsOrGroups => Parameters.Any(p => p.Values.Count > 0 || p.InGroup);

    /// <summary>how many arguments can a call to this signature get away with</summary>
    public int MinArgs => minArgs < 0 ? minArgs = Parameters.Count(p => !p.Optional && !p.Variadic) : minArgs;

    /// <summary>how many can a call have before the extra ones are wrong</summary>
    public int MaxArgs => maxArgs < 0 ? maxArgs = Parameters.Any(p => p.Variadic) ? int.MaxValue : Parameters.Count : maxArgs;

    /// <summary>does a call whose arguments have the types of <paramref name="call"/>'s parameters fit this signature, argument by argument</summary>
    public bool AcceptsPositionalCall(Signature call)
    {
        // The call's parameters stand for its arguments, one each.
        var given = call.Parameters.Count;
        // Too many arguments fails. So does a required parameter past the last argument: "a, b"
        // given one argument fails, "a, b?" does not.
        if (given > MaxArgs || Parameters.Skip(given).Any(p => !p.Optional && !p.Variadic))
            return false;

        for (var i = 0; i < given; i++)
        {
            var candidate = call.Parameters[i];
            // An argument past the end is checked against the last parameter, the variadic one. A
            // call with arguments never gets here when Parameters is empty, because MaxArgs is
            // then 0.
            var given_by = Parameters[Math.Min(i, Parameters.Count - 1)];
            // An untyped parameter leaves given_as null and takes any argument.
            string? given_as = given_by.Type is { } type ? TypeText.WithoutOptional(type) : null;

            // A bare-word parameter never takes a positional argument. "any" takes every type. Any
            // other type has to match the argument's type text exactly.
            if (given_by.Values.Count > 0 || (given_as != null && given_as != "any" && given_as != candidate.Type))
                return false;

        }

        return true;
    }

    /// <summary>the signature written as a callback type, <c>fn(...)</c></summary>
    public string FunctionLabel => $"fn({Label})";

    /// <summary>no parameter has a declared type or belongs to a group</summary>
    public bool IsCallback => Parameters.All(p => p.Type == null && !p.InGroup);

    /// <summary>the label shown for this signature in tooltips and on the completion list</summary>
    public string Label => ParameterList.Label(Parameters, p => p.Group, p => p.GroupOptional, p => p.Name,
        p => p.Values.Count > 0 ? WordUnion.Write(p.Values) : p.Type, p => p.Label);

    /// <summary>the signature's parameter groups, in order, each with its parameters</summary>
    public IEnumerable<List<ParameterInfo>> Groups => groups ??= Parameters.Where(p => p.InGroup).GroupBy(p => p.Group).Select(g => g.ToList()).ToList();

    /// <summary>turns a parameter list like <c>"path, self?"</c> into a <see cref="Signature"/></summary>
    public static Signature Parse(string parameters)
    {
        // A blank list gives a signature with no parameters.
        if (string.IsNullOrWhiteSpace(parameters)) return new Signature();

        // A '|' can come from a group or from a word union. Only groups take this path; word
        // unions fall through to the plain split below.
        if (parameters.Contains('|'))
        {
            var entries = ParameterList.Read(parameters);
            // A grouped entry becomes an optional parameter carrying its group. Any other entry is
            // parsed again from its own slice of the text, and its single parameter is kept.
            if (entries.Any(e => e.InGroup))
                return new Signature([.. entries.Select(e => e.InGroup ? new ParameterInfo(e.Name, true, false, null, e.Type) { Group = e.Group, GroupOptional = e.GroupOptional } : Parse(parameters[e.Start..(e.Start + e.Length)]).Parameters[0])]);
        }

        return new Signature([.. ScriptConverter.SplitTopLevel(parameters).Select(p => p.Trim()).Select(p => {
            // An unnamed callback such as "fn(a, b)?" becomes a parameter named fn that can only
            // be given by position. The "?" after ")" makes it optional.
            if (p.StartsWith("fn(", StringComparison.Ordinal))
            {
                var optional = p.EndsWith(")?", StringComparison.Ordinal);
                // LastIndexOf keeps a nested fn(...) whole inside the inner list: "fn(x: fn(y))"
                // gives "x: fn(y)".
                var inner = p[3..p.LastIndexOf(')')];
                return new ParameterInfo("fn", optional, false, null, "fn")
                {
                    FunctionSignature = Parse(inner),
                    PositionalOnly = true,
                };
            }

            string? type = null;
            IReadOnlyList<string>? values = null;
            // Only the first colon splits the name from its annotation, so the annotation may hold
            // more colons, as a callback's own parameters do.
            var colon = p.IndexOf(':');
            if (colon >= 0)
            {
                var annotation = p[(colon + 1)..].Trim();
                p = p[..colon].Trim();

                // a set of words, written with | so ( ) and , stay for the grouping and the separator between parameters
                if (WordUnion.Words(annotation) is { } words)
                {
                    values = [.. words];
                    // Bare words are held as strings.
                    type = "string";
                }
                // a function parameter: fn(path) for a callback that is called with exactly these parameters
                else if (annotation.StartsWith("fn(", StringComparison.Ordinal) && annotation.EndsWith(')'))
                {
                    // "cb?: fn(path)" gives an optional parameter cb whose callback takes path.
                    var callback = Parse(annotation[3..^1]);
                    return p.EndsWith("?")
                        ? new ParameterInfo(p[..^1], true, false, null, "fn") { FunctionSignature = callback }
                        : new ParameterInfo(p, false, false, null, "fn") { FunctionSignature = callback };
                }
                else type = annotation;
            }

            // "items..." is variadic, "self?" is optional and anything else is required. "path:
            // string" gives a required path of type string.
            return p.EndsWith("...") ? new ParameterInfo(p[..^3], false, true, null, type, values)
                : p.EndsWith("?") ? new ParameterInfo(p[..^1], true, false, null, type, values)
                    : new ParameterInfo(p, false, false, null, type, values);
        })]);
    }
}

/// <summary>a function or a method of the language</summary>
public sealed class CallableInfo(CallableKind kind, string name, string description, IReadOnlyList<Signature> signatures)
{
    /// <summary>
    /// -1 means not worked out yet. Signatures never changes, so the cached counts stay right.
    /// </summary>
    private int minArgs = -1, maxArgs = -1;

    public CallableKind Kind { get; } = kind;

    public string Name { get; } = name;

    public string Description { get; init; } = description;

    public IReadOnlyList<Signature> Signatures { get; } = signatures;

    public string? Example { get; set; }

    public Deprecation? Deprecated { get; internal set; }

    /// <summary>the type of the object the command is done on, <c>any</c> for a function</summary>
    public string ReceiverType { get; init; } = "any";

    /// <summary>the type of the object it gives back</summary>
    public string ReturnType { get; init; } = "any";

    /// <summary>extra advice written for a coding agent rather than a person</summary>
    public AgentNotes Agent { get; set; } = default!;

    /// <summary>the shape of what it gives back, written out</summary>
    public string? ReturnShape { get; set; }

    public bool KeepsBareWords { get; set; }

    /// <summary>it gives back what it is given without doing anything with it, so the result's type is the argument's type</summary>
    public bool KeepsArgumentsAsGiven { get; set; }

    /// <summary>a callback parameter is run for its effect only, whatever it gives back is not held to its signature</summary>
    public bool IgnoresCallbackResult { get; set; }

    /// <summary>how the command reads the object it is done on, for a function it is how the first parameter reads instead</summary>
    public CallableRole Role { get; set; }

    /// <summary>
    /// null while no package provides it. A method or command with no package counts as planned, a
    /// function never does.
    /// </summary>
    public string? Package { get; internal set; }

    /// <summary>the command is declared but not made yet</summary>
    public bool Planned => Package == null && Kind != CallableKind.Function;

    /// <summary>how many arguments the shortest signature accepts</summary>
    public int MinArgs => minArgs < 0 ? minArgs = Signatures.Count == 0 ? 0 : Signatures.Min(s => s.MinArgs) : minArgs;

    /// <summary>how many the longest signature accepts</summary>
    public int MaxArgs => maxArgs < 0 ? maxArgs = Signatures.Count == 0 ? int.MaxValue : Signatures.Max(s => s.MaxArgs) : maxArgs;

    public string Prefix => Kind == CallableKind.Method ? "->" : "@";

    public IEnumerable<string> Labels => Signatures.Select(s => $"{Prefix}{Name}({s.Label})");
}

/// <summary>the rule that says what a type is checked from, and the sentences the tools show for it</summary>
public static class ComputedValues
{
    /// <summary>the rule's own name in the language</summary>
    public const string Rule = "value";

    public const string OnlyOnRefinement = "value: only goes in a type made from one other type, such as type MultiplierEntry with [string] { value: .group(1)->to_int() }. A type with fields reads as its record.";

    public const string OnlyOne = "A type can only have one value: rule.";

    public static string CheckedValue(string baseType)
        => $"The {baseType} value being checked, after normalize:. value: works out what it reads as.";

    public static string ReadValue(string shown)
        => $"The value as it reads: the {shown} that value: gave.";

    public const string NeedsResult = "value: needs what the value reads as, such as value: $value->to_int().";

    /// <summary>its parameter is the value and is the only thing it is given</summary>
    public const string Arity = "A value: callback takes exactly one parameter, the checked value.";
}

/// <summary>that something is deprecated, and what to use instead</summary>
public sealed class Deprecation(string? message, string? replacement = null)
{
    /// <summary>
    /// A null message becomes empty, so Describe only has to check its length.
    /// </summary>
    public string Message { get; } = (message ?? string.Empty).Trim();

    /// <summary>
    /// A blank replacement counts as none.
    /// </summary>
    public string? Replacement { get; } = string.IsNullOrWhiteSpace(replacement) ? null : replacement.Trim();

    /// <summary>the replacement as a bare name, for a tool that offers to rename: leading markers and trailing <c>&gt;</c>, <c>/</c>, spaces and <c>()</c> taken off, <c>null</c> if what is left is not a single name</summary>
    public string? RenameTo
    {
        get
        {
            if (Replacement is not { } to) return null;
            // "<my-tag/>" gives "my-tag", "->run()" gives "run" and "@load" gives "load". A
            // replacement with a space inside gives null.
            var name = to.TrimStart('@', '<', '-', '>').TrimEnd('>', '/', ' ');
            if (name.EndsWith("()", StringComparison.Ordinal)) name = name[..^2];
            return name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.') ? name : null;
        }
    }

    /// <summary>the deprecation as the sentence the tools and the documentation show</summary>
    public string Describe(string subject)
    {
        var text = $"{subject} is deprecated.";
        // A full stop is added only when the message lacks one. Old with message "slow" and
        // replacement New reads "Old is deprecated. slow. Use New instead."
        if (Message.Length > 0) text += $" {(Message.EndsWith(".", StringComparison.Ordinal) ? Message : Message + ".")}";
        if (Replacement != null) text += $" Use {Replacement} instead.";
        return text;
    }
}

/// <summary>one attribute an element takes, which says whether it is expected</summary>
public sealed class AttributeInfo(string name, AttributeKind kind, string description, bool required = false, params string[] options)
{
    /// <summary>
    /// This throws when the attribute is built, so an Enum attribute can only get its words from a
    /// word-union Type.
    /// </summary>
    private readonly IReadOnlyList<string> listedOptions = kind == AttributeKind.Enum && options is { Length: > 0 }
        ? throw new ArgumentException($"{name}: an Enum attribute takes its words from its type, written as a word union (Type = \"{WordUnion.Write(options)}\"), not from a list of options.", nameof(options))
        : options ?? [];

    public string Name { get; } = name;

    public AttributeKind Kind { get; } = kind;

    public string Description { get; } = description;

    public bool Required { get; } = required;

    /// <summary>words the attribute may be written as: an <c>Enum</c> attribute's type's words, a name list's element words, or the listed options</summary>
    public IReadOnlyList<string> Options
    {
        get
        {
            // An Enum whose Type is not a word union has no words.
            if (Kind == AttributeKind.Enum) return WordUnion.Words(Type) ?? [];
            if (NameList && WordUnion.ListWords(Type) is { } elementWords) return elementWords;
            return listedOptions;
        }
    }

    /// <summary>the words of a name list's element type, <c>null</c> for anything that is not a name list</summary>
    public IReadOnlyList<string>? ListWords => NameList ? WordUnion.ListWords(Type) : null;
    public string? Type { get; init; }

    public string? ValueHint { get; init; }

    /// <summary>what the attribute's value names: a type, an element, a function, etc.</summary>
    public TypeKinds For { get; init; }

    /// <summary>the parameters a callback attribute is invoked with, written as <c>fn(context: any)</c></summary>
    public Signature? FunctionSignature { get; init; }

    public bool RequiresDeclaredRecord { get; init; }

    public bool SatisfiedByContent { get; init; }

    public bool Literal { get; init; }

    public bool IsName { get; init; }

    /// <summary>the attribute is deprecated</summary>
    public Deprecation? Deprecated { get; internal set; }

    public bool NameList { get; init; }

    /// <summary>the attribute's value is a list of names rather than one name: a name list or a function reference list</summary>
    public bool IsNameList => NameList || Kind == AttributeKind.FunctionReferences;
}

/// <summary>one element the language knows</summary>
public sealed class ElementInfo(string name, string description, ContentKind content, params AttributeInfo[] attributes)
{
    public ElementContext Context { get; init; } = ElementContext.Everywhere;

    public string ExtraAttributesDo { get; init; } = "become variables";

    public string Name { get; } = name;

    public string Description { get; } = description;

    public ContentKind Content { get; } = content;

    public IReadOnlyList<AttributeInfo> Attributes { get; internal set; } = attributes;

    public string? Example { get; init; }

    public Deprecation? Deprecated { get; internal set; }

    /// <summary>extra advice written for a coding agent rather than a person</summary>
    public AgentNotes Agent { get; set; } = default!;

    /// <summary>the element has to come after an element whose name is one of these</summary>
    public IReadOnlyList<string>? MustFollow { get; init; }

    /// <summary>the element has to be inside an element whose name is one of these</summary>
    public IReadOnlyList<string>? MustBeInside { get; init; }

    public bool StepsOnly { get; init; }

    public string? CodeStep { get; init; }

    /// <summary>the element is allowed anywhere inside one of these, rather than only directly inside it as <see cref="MustBeInside"/> says</summary>
    public bool InsideAnyAncestor { get; init; }

    public bool IsFunctionBody { get; init; }

    /// <summary>the name without a leading <c>KScript.</c></summary>
    public static string BareName(string name) => name != null && name.StartsWith("KScript.", StringComparison.Ordinal) ? name[8..] : name;

    public bool IsLoop { get; init; }

    public TextLiterals LiteralText { get; init; }

    /// <summary>an element whose attributes each become a variable declaration, whatever their names</summary>
    public bool AllowsExtraAttributes { get; init; }

    public string? DeclaresType { get; init; }

    /// <summary>an element that is declared but not made yet</summary>
    public bool Planned => Package == null;

    public bool HtmlWins { get; init; }

    public string? Package { get; internal set; }

    public ElementRole Role { get; init; }

    public bool IsRouting => Role is ElementRole.Route or ElementRole.Resource or ElementRole.Routing;

    /// <summary>
    /// Names match without regard to case, and the first match wins.
    /// </summary>
    public AttributeInfo? GetAttribute(string name) => Attributes.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>a command or element that was removed, and what to write instead</summary>
public sealed class RetiredInfo(string name, string replacement, string? rename = null)
{
    public string Name { get; } = name;

    public string Replacement { get; } = replacement;

    public string? Rename { get; } = rename;

    public bool Renamed { get; init; }

    /// <summary>
    /// A rename puts Replacement straight after the written name. A removal gets the fixed sentence
    /// first.
    /// </summary>
    public string Message(string written) => Renamed ? $"{written} {Replacement}" : $"{written} was removed in KScript 2. {Replacement}";
}
