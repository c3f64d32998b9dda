using System.Linq;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// A type of the form ~someType(constraints).
/// </summary>
public sealed class RefinedType : IKObject, IDeclaredType, IDeclaredSource
{
    readonly IReadOnlyDictionary<string, MarkupElement>? methods;

    internal RefinedType( //
        string name, TypeRef baseType, TypeRules rules, string description, Scope closure, Module module,
        IReadOnlyDictionary<string, MarkupElement>? methods = null)
    {
        Name = name;
        Base = baseType;
        Rules = rules;
        Description = description;
        Closure = closure;
        Module = module;
        this.methods = methods;

        // Only a named, non-list, non-built-in base can itself be a refined type; lists and
        // built-ins leave BaseRefinement null.
        if (baseType.ListDepth == 0 && !baseType.IsBuiltIn)
        {
            // With type arguments the base is instantiated against this closure; without them an
            // inline declaration is taken as it is.
            BaseRefinement = baseType.Args is not null
                ? baseType.Refined(closure, module)
                : baseType.Inline as RefinedType;

            // Falls back to the name bound in the closure; a name bound to anything other than a
            // RefinedType still leaves no base refinement.
            if (BaseRefinement is null && closure is not null && closure.TryGet(baseType.Name, out var own))
                BaseRefinement = own as RefinedType;
        }

        // Methods anywhere down the base chain count, so a type that declares none still
        // dispatches to inherited ones.
        HasMethods = (methods is not null && methods.Count > 0) || BaseRefinement is {HasMethods: true};

        // The factory that adjusts the value; where the rule set changes, this type is the one that factory needs.
        Computing = rules.Computed is not null ? this : BaseRefinement?.Computing;

        // A constraint beyond the built-in checks defines your own type, which a text can't be.
        if (!HasMethods && Computing is null && rules.Normalize is null && rules.Validators.Count == 0
            && baseType.Args is null && baseType.ListDepth == 0 && !baseType.Optional)
            StaticStringRoot = baseType.IsBuiltIn && baseType.Name == "string"
                ? this
                : (baseType.Inline as RefinedType)?.StaticStringRoot;
    }

    /// <summary>The type's name: how a problem caught against it is worded.</summary>
    public string Name { get; }
    /// <summary>The type it's built from.</summary>
    public TypeRef Base { get; }
    /// <summary>The checks this adds to those of its base, and the built-in tests it makes stricter.</summary>
    public TypeRules Rules { get; }
    /// <summary>The text that introduces it, shown where a read-only view of the program lists your types.</summary>
    public string Description { get; }
    internal Scope Closure { get; }
    /// <summary>Where in the program it's made; none for the built-in ones and the ones handed to a prepared script.</summary>
    internal int? DeclarationOffset { get; init; }
    /// <summary>
    /// Built-in and prepared types carry a Module but report no source, since they have no offset.
    /// </summary>
    Module? IDeclaredSource.DeclaredIn => DeclarationOffset is null ? null : Module;
    int IDeclaredSource.DeclaredAt => DeclarationOffset ?? default;
    internal Module Module { get; }
    /// <summary>The type it adds to, where its name is one of your own; behaviour the other declines falls to it.</summary>
    internal RefinedType? BaseRefinement { get; }
    /// <summary>Whether calling the value with an accessor name runs one of your methods.</summary>
    internal bool HasMethods { get; }
    /// <summary>The names this one catches, set by a '<c>prepare</c>' clause of the same name once both types are declared.</summary>
    internal IReadOnlyList<TypeCatch> Catches { get; set; } = [];
    /// <summary>The function that decodes the text the type's made from, and writes it out.</summary>
    internal DecodedText? Factory { get; init; }
    /// <summary>
    /// This looks at the base's factory, not this type's own.
    /// </summary>
    internal bool IsMadeByFactory => BaseRefinement?.Factory is not null;

    /// <summary>
    /// The factory that adjusts the value: what's made by calling the type is the value it returned, so a test that reads a
    /// field of the type's, or its own constraints, mustn't be run against the raw value before that has been applied.
    /// </summary>
    internal RefinedType? Computing { get; }
    /// <summary>Whether the value it makes can behave differently from the raw text it's made from, and so has to be one.</summary>
    internal bool KeepsType => HasMethods || IsMadeByFactory || Computing is not null;
    internal bool IsA(RefinedType other)
    {
        // Walks the chain by reference, so a type is always a one of itself, while two separately
        // declared types with the same rules never are.
        for (var current = this; current is not null; current = current.BaseRefinement)
            if (ReferenceEquals(current, other)) return true;
        return false;
    }
    internal bool TryFindMethod(string name, out RefinedType owner, out MarkupElement method)
    {
        owner = this;
        while (owner is not null)
        {
            // The nearest type wins: a method here hides a base method of the same name.
            if (owner.methods is not null && owner.methods.TryGetValue(name, out method!))
                return true;
            owner = owner.BaseRefinement!;
        }
        method = null!;
        return false;
    }

    /// <summary>Where the whole type is free to describe a text behind a string constant, or null where the value needs a set member to get there.</summary>
    internal RefinedType? StaticStringRoot { get; }
    /// <summary>
    /// A method in the chain of types uses '<c>neighbours</c>' (the candidates before it when normalising, the tokens whatever else is shown
    /// around it): once applied the type no longer takes text, so every value of one has to go through the chain's factory method.
    /// </summary>
    bool? readsNeighbours;
    /// <summary>
    /// Cached on first read, so the methods and base chain must be settled before it's asked.
    /// </summary>
    internal bool ReadsNeighbours => readsNeighbours ??= methods?.Values.Any(Neighbours.Mentions) is true || BaseRefinement?.ReadsNeighbours is true;

    /// <summary>The name an error in its constraints is reported under: the root of the chain's base, where reaching a built-in was its own failure to catch.</summary>
    internal string Root() => Base.Root(Closure);

    public string TypeName => "type";
    public string ToText() => Name;

    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "name" => Name,
            "base" => Base.ToString(),
            "description" => Description,
            _ => null,
        };
        // "description" counts as found even when its text is null, so the lookup never falls
        // through for it.
        return value is not null || name == "description";
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        switch (name)
        {
            case "from":
                throw new KScriptException(
                    $"->from() is gone: call the type to make a value of it, {Name}($value).", "Retired", null);

            case "check":
                // Checked as this type itself: no list depth, not optional.
                result = Shapes.Problems(call.Interpreter, call.Arg(0), TypeRef.Of(this, 0, false), Closure, Module);
                return true;

            default:
                result = null;
                return false;
        }
    }
}
