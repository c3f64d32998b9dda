using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

// A type declared record. Its fields and validators are added after the
// type value is registered, because the default of a field can name the
// type being declared (`comments []Comment`).
public sealed class RecordType : IKObject, IDeclaredType, IDeclaredSource
{
    internal IReadOnlyList<TypeCatch> Catches { get; set; } = [];

    readonly List<FieldDefinition> fields = [];

    // The base types, in declaration order: `is` follows them.
    readonly List<RecordType> bases = [];

    internal List<Validator> Validators { get; } = [];

    internal Dictionary<string, MethodSignature> Signatures { get; } = new(StringComparer.Ordinal);

    // The type's own methods, declared within its body. Declaring a method
    // again over a base's replaces it for this type only, never in the base.
    internal Dictionary<string, MarkupElement> OwnMethods { get; } = new(StringComparer.Ordinal);

    // Constructors written in the type body, paired with the type whose
    // closure and module they run with.
    internal List<(RecordType Type, MarkupElement Body)> Constructors { get; } = [];

    internal RecordType(string name, string description, ExtraKeys extra, Scope closure, Module module)
    {
        Name = name;
        Description = description;
        Extra = extra;
        Closure = closure;
        Module = module;
    }

    public string Name { get; }
    public string Description { get; }
    public ExtraKeys Extra { get; }
    public IReadOnlyList<FieldDefinition> Fields => fields;

    // Where the type was declared. Set only for a declared type.
    internal int? DeclarationOffset { get; init; }

    /// <summary>
    /// A type without a declaration offset reports no module and offset 0.
    /// </summary>
    Module IDeclaredSource.DeclaredIn => DeclarationOffset is null ? null : Module;
    int IDeclaredSource.DeclaredAt => DeclarationOffset ?? 0;

    internal Scope Closure { get; }
    internal Module Module { get; }

    internal void SetField(FieldDefinition field)
    {
        // ??= keeps the owner of a field taken from a base, so its default is still evaluated in
        // the base's closure.
        field.Owner ??= this;

        // A field of the same name is replaced where it stands, keeping its position. A new name
        // goes last.
        var index = fields.FindIndex(f => f.Name == field.Name);
        if (index >= 0)
            fields[index] = field;
        else
            fields.Add(field);
    }

    public FieldDefinition Field(string name) =>
        fields.FirstOrDefault(f => f.Name == name);

    public bool TryDefault(Interpreter interpreter, string name, out object value)
    {
        value = null;
        var field = Field(name);

        // Unknown and computed fields have no default.
        if (field == null || field.Computed)
            return false;

        // Optional fields are lenient: without a default they just start empty.
        value = field.HasDefault ? field.EvaluateDefault(interpreter, this) : field.Optional ? null : ShapeMapper.Initializer(field.Type)?.Invoke();
        return true;
    }

    // The default of a field when it is written out and passes the field's
    // type: what can be published as its stored default.
    public bool TryStoredDefault(Interpreter interpreter, string name, out object value)
    {
        value = null;
        var field = Field(name);

        // Defaults computed per value are left out. Only written-out ones can be published.
        if (field == null || field.Computed || !field.HasDefault || !field.DefaultIsWrittenOut)
            return false;

        var owner = field.Owner ?? this;
        // Failure shows up either as a thrown error or as problems the lenient mapper collects.
        // Both mean no stored default.
        var mapper = new ShapeMapper(interpreter, owner.Closure, owner.Module);

        try
        {
            value = mapper.Convert(
                field.EvaluateDefault(interpreter, this), true,
                field.Type, field.Name, field.Name, 0);
        }
        catch (KScriptException)
        {
            value = null;
            return false;
        }

        // A default the check refuses has no stored value either.
        if (mapper.Problems.Count > 0)
        {
            value = null;
            return false;
        }

        return true;
    }

    // A field at a given position.
    internal void InsertField(int index, FieldDefinition field)
    {
        // Unlike SetField, this does not look for a field of the same name. Field(name) finds the
        // first one.
        field.Owner ??= this;
        fields.Insert(index, field);
    }

    public IReadOnlyList<RecordType> Bases => bases;

    internal void AddBase(RecordType type) => bases.Add(type);

    // The pattern a type reads its values from text with.
    internal RegexValue Pattern { get; set; }

    // The template a type reads its values from text with.
    internal DecodedText Parse { get; set; }

    // Whether the type declares constructors of its own.
    public bool HasConstructor => Constructors.Count > 0;

    // A component: a markup tag whose template prelude is its constructor.
    public bool IsComponent { get; internal set; }

    // A filter built on a shape (`filter email from Email`).
    public bool IsMask { get; internal set; }

    // The type that declares a field or method itself, when it declared it
    // private at all.
    internal RecordType PrivateOwner(string name, bool method)
    {
        if (method)
        {
            // Only a method in the type's own slot marked private has an owner. MethodOwner then
            // walks down to the base that declared it.
            return OwnMethods.TryGetValue(name, out var own) && TypeBody.IsPrivate(own)
                ? MethodOwner(name, own)
                : null;
        }

        var field = Field(name);
        return field is { Private: true } ? field.Owner ?? this : null;
    }

    // Where an inherited method lives: the base whose own slot still holds
    // the same declaration.
    internal RecordType MethodOwner(string name, MarkupElement declaration)
    {
        // A base counts only while its slot holds the very same declaration object. Redeclaring a
        // method in a derived type breaks the reference, so the derived type becomes the owner.
        // Bases are searched in declaration order.
        foreach (var type in Bases)
            if (type.OwnMethods.TryGetValue(name, out var decl) && ReferenceEquals(decl, declaration))
                return type.MethodOwner(name, declaration);
        return this;
    }

    // The type a validator is declared on, so a call of it opens the base's
    // private methods.
    internal RecordType ValidatorOwner(Validator validator)
    {
        // Contains compares by reference, because Validator does not override Equals.
        foreach (var type in Bases)
            if (type.Validators.Contains(validator))
                return type.ValidatorOwner(validator);
        return this;
    }

    // A type whose values are the characters they were read from.
    internal bool ReadsText => Pattern != null || Parse != null;

    // Whether both are the same declaration: the same name, declared at the
    // same place of the same module.
    public bool SameDeclaration(RecordType other)
    {
        // Types loaded separately from the same declaration compare equal. A type without a module
        // path or a declaration offset equals only itself.
        return ReferenceEquals(this, other)
               || (other != null
                   && Name == other.Name
                   && Module.Path != null && Module.Path == other.Module.Path
                   && DeclarationOffset.HasValue
                   && DeclarationOffset == other.DeclarationOffset);
    }

    /// <summary>
    /// Depth-first over the bases. A type is always one of itself.
    /// </summary>
    public bool IsA(RecordType other) =>
        ReferenceEquals(this, other) || bases.Any(b => b.IsA(other));

    public string TypeName => Kind ?? "type";
    internal string Kind { get; set; }
    internal string RecordKind { get; set; }
    internal object Tag { get; set; }

    // The hidden keys tagged on the type's own declaration.
    internal HashSet<string> Hidden { get; set; }

    // The hidden keys together with the type's own private fields.
    internal HashSet<string> Unlisted
    {
        get
        {
            // With no private fields, Hidden itself is returned, possibly null. Otherwise a fresh
            // set is built, so Hidden is never changed.
            if (!fields.Any(f => f.Private))
                return Hidden;

            var unlisted = new HashSet<string>(Hidden ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            unlisted.UnionWith(fields.Where(f => f.Private).Select(f => f.Name));
            return unlisted;
        }
    }

    public string ToText() => Name;

    internal object Construct(Interpreter interpreter, IReadOnlyList<object> args, IReadOnlyDictionary<string, object> named)
    {
        // One positional argument or names only. Two positional arguments, or one mixed with
        // names, are refused. No arguments at all builds from an empty set of names.
        if (args.Count > 1 || (args.Count == 1 && named.Count > 0))
            throw new KScriptException(
                $"{Name}() takes the data to check ({Name}($data)) or its fields by name ({Name}({Example()})).",
                "Argument");

        // Text-reading types match the raw argument. Other types get text parsed into data first.
        var value = args.Count == 1
            ? (ReadsText ? args[0] : Shapes.ParseIfText(args[0]))
            : NamedFields(named);

        return Shapes.MapAs(interpreter, value, this, "The data");
    }

    // Named-field construction: a field read from a path (`job:
    // $application.job.title`) is put under that path's nested keys, so
    // the shape reads it where the path points.
    Dictionary<string, object> NamedFields(IReadOnlyDictionary<string, object> named)
    {
        // A copy, so the caller's named arguments stay untouched.
        var assembled = new Dictionary<string, object>(named, StringComparer.Ordinal);

        foreach (var field in Fields)
        {
            // Only fields declared with a path and given a value by name are moved.
            if (field.Path is not { Count: > 0 } parts || !named.TryGetValue(field.Name, out var value))
                continue;

            // A path with an index is left to the shape.
            if (parts.Any(p => p is not string))
                continue;
            // A path that is just the field's own name needs nothing moved.
            if (parts.Count == 1 && (string)parts[0] == field.Name) continue;

            // The name's own key goes, unless another field reads it by that name.
            if (!Fields.Any(f => f != field && f.Path is { Count: 1 } p && (string)f.Path[0] == field.Name))
                assembled.Remove(field.Name);

            var container = assembled;
            for (var i = 0; i < parts.Count - 1; i++)
            {
                var part = (string)parts[i];
                // A non-map value already at a step is replaced by a new map. `job` with path
                // application.job.title ends as { application: { job: { title: value } } }.
                if (!container.TryGetValue(part, out var inside) || inside is not Dictionary<string, object> nested)
                    container[part] = nested = new(StringComparer.Ordinal);
                container = nested;
            }
            container[(string)parts[^1]] = value;
        }

        return assembled;
    }

    string Example()
    {
        if (fields.Count == 0)
            return "...";

        // At most two fields are shown in the hint.
        return string.Join(", ", Fields.Take(2).Select(f => $"{f.Name}: ..."));
    }

    // The type's own members, held once and read by both the run-time calls
    // below and the markup-tag path in the checker, so neither one drifts.
    internal static readonly (string Name, string Shape, string Description, string Returns)[] Methods =
    [
        ("check", "data", "The problems that stop the data fitting this type, as { path, field, message } maps. Empty when it fits.", "list"),
        ("is", "value", "True when the value is a record of this type, or of a type built on it with with [...]. Given a type, true when that type is this one or is built on it.", "bool"),
        ("schema", "", "The type as a JSON Schema map.", "map"),
    ];

    internal static readonly (string Name, string Returns, string Description)[] ValueFields =
    [
        ("name", "string", "The type's name."),
        ("description", "string", "What the type is for, or null."),
        ("fields", "list", "The type's fields: name, type, optional, from, computed and description."),
    ];

    public bool TryGetMember(string name, out object value)
    {
        value = name switch
        {
            "name" => Name,
            "description" => Description,
            "fields" => FieldList(),
            _ => null
        };
        // A null description is still a member that was found. Only unknown names give false.
        return value != null || name == "description";
    }

    public bool TryCallMethod(CallContext call, string name, out object result)
    {
        switch (name)
        {
            case "from":
                throw new KScriptException(
                    $"->from() is gone: call the type to make a value of it, {Name}($data) or {Name}(field: value).",
                    "Retired");

            case "new":
                throw new KScriptException($"->new() is gone: call the type to make a value of it, {Name}(...).", "Retired");

            // A type that reads text checks the raw text; other types parse
            // it first.
            case "check":
                var checker = call.Interpreter;
                result = Shapes.Problems(checker,
                    ReadsText ? call.Arg(0) : Shapes.ParseIfText(call.Arg(0)), this);
                return true;

            case "is":
                // A record is tested by its type, a type by itself.
                result = call.Arg(0) is Record written
                    ? written.Type.IsA(this)
                    : call.Arg(0) is RecordType kind && kind.IsA(this);
                return true;

            case "schema":
                result = Shapes.Schema(this);
                return true;
        }

        result = null;

        // A record kind may add methods of its own.
        if (Tag is IRecordKind plugin)
            return plugin.TryCallTypeMethod(call, this, name, out result);

        return false;
    }

    List<object> FieldList() =>
        Fields.Select(f => (object)new Dictionary<string, object>
        {
            ["name"] = f.Name,
            ["type"] = f.Type.ToString(),
            ["optional"] = f.Optional,
            ["from"] = f.From,
            ["computed"] = f.Computed,
            ["description"] = f.Description,
        }).ToList();
}

// An instance of a record type.
public sealed class Record : Dictionary<string, object>
{
    internal Record(RecordType type) : base(StringComparer.Ordinal)
    {
        Type = type;
        // Every record made is reported, including the ones Copy builds.
        DependencyTrace.Reached(type);
    }

    internal object Tag { get; set; }

    public RecordType Type { get; }

    // A structural copy: nested maps and the values inside lists are
    // rebuilt, sharing identity so cycles are preserved.
    public Record Copy()
    {
        // Keyed by reference identity, so shared parts stay shared in the copy.
        var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

        object Clone(object value)
        {
            if (value == null) return null;
            if (copies.TryGetValue(value, out var existing)) return existing;

            if (value is Dictionary<string, object> map)
            {
                // A record copies as a record of its type.
                var target = value is Record record ? (Dictionary<string, object>)new Record(record.Type) : new(map.Comparer);
                // Registered before the children are copied, so a cycle back to this map finds the
                // copy under construction.
                copies[value] = target;
                foreach (var kvp in map)
                    target[kvp.Key] = Clone(kvp.Value);
                return target;
            }

            if (value is List<object> list)
            {
                var target = new List<object>(list.Count);
                copies[value] = target;
                foreach (var item in list)
                    target.Add(Clone(item));
                // The declared element type follows a copy of an empty list.
                if (target.Count == 0)
                    ListFilters.RememberEmptyType(target, ListFilters.DeclaredElementType(list));
                return target;
            }

            // Any other value is shared between the original and the copy.
            return value;
        }

        return (Record)Clone(this);
    }

    internal object Get(string name)
    {
        if (TryGetValue(name, out var value))
            return value;
        // A declared field with no stored key fails the same way as an unknown name.
        throw MissingField(name);
    }

    internal void Set(Interpreter interpreter, string name, object value)
    {
        var field = Type.Field(name);

        if (field == null)
        {
            // Undeclared names are stored only when the type keeps extra keys.
            if (Type.Extra != ExtraKeys.Keep)
                throw MissingField(name);

            this[name] = value;
            return;
        }

        var owner = field.Owner ?? Type;
        // Converted to the field type, with null allowed when the field is optional. A conversion
        // failure throws before the record is touched.
        object result = Shapes.Convert(
            interpreter, value, field.Type.WithOptional(field.Optional),
            Type.Name + "." + name, owner.Closure, owner.Module);
        // A change that leaves the record failing its validators is undone.
        TryGetValue(name, out var previous);

        // previous is null when the key was absent, and the undo stores that null under the key.
        this[name] = result;
        (Type.Tag as IRecordKind)?.FieldSet(this, name, result);

        // Without validators the converted value stays as set.
        if (Type.Validators.Count == 0)
            return;

        var problems = Shapes.Failures(interpreter, this);
        if (problems.Count == 0)
            return;

        this[name] = previous;
        // Only the first problem goes in the message, and all of them go in Fields. The path is
        // "$" because validators test the whole record.
        throw new KScriptException($"{Type.Name}.{name} can't be set to that: the {Type.Name} {problems[0]}.", "Shape")
        {
            Fields =
            {
                ["problems"] = problems
                    .Select(f => (object)new Dictionary<string, object> { ["path"] = "$", ["field"] = null, ["message"] = f + "." })
                    .ToList()
            }
        };
    }

    KScriptException MissingField(string name)
    {
        var hint = Spelling.Closest(name, Keys) is { } field
            ? " Did you mean " + field + "?"
            : " Its fields are: " + string.Join(", ", Keys) + ".";
        return new(Type.Name + " has no field '" + name + "'." + hint, "Name");
    }
}
