using System.Collections;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// A type derived from another type instead of built in. <c>|</c> makes a union,
/// <c>.fields</c> names a record's fields, <c>.item</c> names a list's item type, and a
/// dotted path names a field's type.
/// </summary>
public static class DerivedTypes
{
    /// <summary>
    /// The rules of a type that adds none of its own.
    /// </summary>
    private static readonly TypeRules NoRules = TypeRules.FromOptions(Array.Empty<KeyValuePair<string, object?>>(), out _);

    /// <summary>
    /// Whether a name is a derived type rather than a declared or built-in one.
    /// </summary>
    public static bool IsDerivedName(string? name)
        => name is not null && (name.Contains('|') || name.Contains('.'));

    /// <summary>
    /// Whether a name is a union rather than <c>x.fields</c>.
    /// </summary>
    public static bool IsUnion(string? name)
        => name is not null && TopLevel(name, '|').Count > 1;

    /// <summary>
    /// The spelling a type has in the source, whichever way it was written.
    /// <c>text</c> is a union, a record's <c>.fields</c>, a field's <c>.item</c>, or an
    /// ordinary named or parameterised type. A union's quoted words are written with single
    /// quotes and its other parts as their types read. This doesn't resolve any name: it
    /// normalises the shapes instead, and a single declarable name that isn't native is
    /// lower-cased. <c>null</c> when the text isn't a type spelling at all.
    /// </summary>
    public static string? Canonical(string text)
    {
        // A null text is read as empty, and empty or all-blank text is not a type spelling.
        var text0 = (text ?? string.Empty).Trim();
        if (text0.Length is 0)
        {
            return null;
        }

        // The split is only at top level, so a '|' inside brackets or quotes never makes a union.
        var parts = TopLevel(text0, '|');
        if (parts.Count > 1)
        {
            var members = new List<string>();
            foreach (var part0 in parts)
            {
                var part = part0.Trim();
                // A quoted member keeps only its word and is always written back in single quotes,
                // so both quote styles give one spelling.
                var quoted = QuotedWord(part);
                if (quoted is not null)
                {
                    members.Add($"'{quoted}'");
                    continue;
                }
                // One member that doesn't parse as a type makes the whole union no type spelling.
                var type = TypeRef.Parse(part);
                if (type is null)
                {
                    return null;
                }
                var text1 = type.ToString();
                members.Add(text1);
            }
            return string.Join("|", members);
        }

        // Every dotted segment must be an identifier, so a leading, trailing or doubled dot gives
        // an empty segment and returns null.
        var members1 = text0.Split('.');
        foreach (var part1 in members1)
        {
            if (part1.Length is 0 || !Lexer.IsIdentStart(part1[0]) || !part1.All(Lexer.IsIdentChar))
            {
                return null;
            }
        }

        // Only a single undotted name is lower-cased. A path such as Post.fields keeps its case
        // because it is returned as written.
        return members1.Length is 1 && Values.IsDeclarable(text0) && !NativeTypes.IsNative(text0)
            ? text0.ToLowerInvariant()
            : text0;
    }

    /// <summary>
    /// A union part written as a quoted word, which names a literal of its own.
    /// </summary>
    public static string? QuotedWord(string text)
        => WordUnion.QuotedWord(text);

    /// <summary>
    /// The parts of <paramref name="text"/> split at a separator inside neither brackets nor
    /// quotes.
    /// </summary>
    public static List<string> TopLevel(string text, char separator)
        => KScript.Syntax.Text.TopLevel.Split(text, separator);

    /// <summary>
    /// Resolves a type's derived kind and options, others belonging to <see cref="Shapes"/>.
    /// </summary>
    internal static object? Resolve(TypeRef type, Scope? scope, Module module)
    {
        // A field path or ".item" on a type with <…> arguments narrows it.
        if (type.ArgBase is { IsDerived: true } argBase)
        {
            // Three shapes take arguments differently. A field path is narrowed by them, a union
            // refuses them, and .fields reads them as its only:, except: and relations: options.
            if (!argBase.Name.EndsWith(".fields", StringComparison.Ordinal) && !IsUnion(argBase.Name))
            {
                // Derived types always resolve against a scope, because Head reads this and Self
                // from it.
                var underlying = FieldType(argBase.Name.Split('.'), scope!, module, argBase.Name);
                var rules = TypeRules.FromOptions(type.Args, out var problem);
                if (rules is null)
                {
                    throw new KScriptException((Wording)$"{type}: {problem}", "Type");
                }
                // FieldType returns only a RefinedType or an EnumType, so an enum is referred to
                // again by its name.
                var refined = underlying as RefinedType is { } refinedUnderlying
                    ? TypeRef.Of(refinedUnderlying)
                    : TypeRef.Parse(((EnumType)underlying).Name)!;
                var narrowed = new RefinedType(type.ToString(), refined, rules, null, scope, module);
                // The rules are checked against the narrowed type's root. An option that doesn't
                // fit the field's type fails here, when the type is declared.
                var narrowProblem = rules.ProblemFor(narrowed.Root(), type.ToString());
                if (narrowProblem is not null)
                {
                    throw new KScriptException((Wording)narrowProblem, "Type");
                }

                return narrowed;
            }

            // Here the name ends in .fields or is a union. The union test comes first, so a union
            // whose last member ends in .fields is refused rather than read as a field list.
            if (IsUnion(argBase.Name))
            {
                throw new KScriptException((Wording)$"{type}: a union takes no arguments. Put them on its members: int(min: 1)|uuid.", "Type");
            }

            return FieldNames(argBase.Name, scope!, module, type.Args, type.ToString());
        }

        if (IsUnion(type.Name))
        {
            return Union(type.Name, scope!, module);
        }

        var path = type.Name.Split('.');
        // Split always gives at least one part, so the last part is always there to test.
        if (path[^1] is "fields")
        {
            return FieldNames(type.Name, scope!, module, options: null, display: type.Name);
        }
        return FieldType(path, scope!, module, type.Name);
    }

    /// <summary>
    /// The type a path starts from: <c>Self</c> means the model or type the code is in.
    /// </summary>
    private static RecordType Head(string name, Scope scope, Module module)
    {
        // The receiver's own record type is tried before any Self binding in scope.
        if (name is "Self")
        {
            // Inside a method Self is the model or type itself; outside one there's
            // nothing to read .fields from.
            if (scope.TryGet("this", out var self)
                && Values.Unwrap(self) is Record { Type: var model })
            {
                return model;
            }
            if (scope.TryGet("Self", out var typeSelf) && typeSelf is RecordType type)
            {
                return type;
            }
            throw new KScriptException((Wording)"Self is only inside a model or type. Name the type instead: Post.fields.",
                "Type");
        }
        // A name that resolves to anything but a record, such as an enum or a refined type, has no
        // fields to read.
        return Shapes.Resolve(TypeRef.Parse(name)!, scope, module) as RecordType
            ?? throw new KScriptException((Wording)$"{name} has no fields: .fields and .name work on a model or a type with fields.", "Type");
    }

    /// <summary>
    /// The record a path's final step is a field of, walking the whole path through each
    /// step's own closure and landing on the record its value takes.
    /// </summary>
    private static (RecordType Record, TypeRef? Type) Walk(string[] path, int count,
        Scope scope, Module module, string whole)
    {
        // path[0] is the head, so only steps 1 to count-1 are walked. With count 1 this returns
        // the head with a null Type.
        var record = Head(path[0], scope, module);
        // The type of the field reached so far, with the closure and module its
        // names resolve in.
        TypeRef? fieldRef = null;
        var current = record.Closure;
        var currentModule = record.Module;
        // While walking, fieldRef is null right after landing on a record and holds a field's type
        // right after reading a field.
        for (var i = 1; i < count; i++)
        {
            // Each .item strips one list level, so a list of lists needs two .item steps to reach
            // a single item.
            if (path[i] is "item")
            {
                // .item steps from a list field to one of its items.
                if (fieldRef?.ListDepth is null or 0)
                {
                    // This also covers .item straight after the head, where no field has been read
                    // yet.
                    throw new KScriptException((Wording)$"{whole}: .item is one item of a list field, and {string.Join(".", path.Take(i))} isn't a list.",
                        "Type");
                }
                fieldRef = fieldRef.Item;
                continue;
            }

            // A field's type is resolved in the closure and module of the record that declared the
            // field, not in the caller's scope.
            if (fieldRef is not null)
            {
                // Lists and built-in types have no fields, so they are never resolved. The null
                // that results reaches the "has no fields" error.
                var next = fieldRef.ListDepth is 0 && !fieldRef.IsBuiltIn
                    ? Shapes.Resolve(fieldRef, current!, currentModule)
                    : null;
                // A refined type's fields live on its base type.
                if (next is RefinedType { Base: { ListDepth: 0, IsBuiltIn: false } } nextReference)
                {
                    // Only one level of refinement is unwrapped.
                    next = Shapes.Resolve(nextReference.Base, nextReference.Closure, nextReference.Module);
                }
                if (next is not RecordType nameRecord)
                {
                    throw new KScriptException((Wording)$"{whole}: {string.Join(".", path.Take(i))} is {fieldRef}, which has no fields.",
                        "Type");
                }
                record = nameRecord;
                fieldRef = null;
            }
            (record.Tag as IRecordKind)?.Ready();
            // Fields are read only after Ready, here and at every other field lookup in this file.
            var field = record.Field(path[i]) ?? throw NoField(record, path[i]);
            fieldRef = field.Type;
            // An inherited field's type names resolve where the field was declared, so the owner's
            // closure is used.
            var owner = field.Owner ?? record;
            current = owner.Closure;
            currentModule = owner.Module;
        }

        // If the walk ended on a field, the record returned is that field's type. For
        // Post.author.fields walked with count 2, reading author lands on author's record type.
        if (fieldRef is not null)
        {
            // SafeResolve turns a name that won't resolve into this step's own "has no fields"
            // message.
            var finalRecord = fieldRef.ListDepth is 0 && !fieldRef.IsBuiltIn
                ? SafeResolve(fieldRef, current!, currentModule)
                : null;
            // A narrowed record's accepted shape is its own base type, where the
            // fields live.
            if (finalRecord is RefinedType { Base: { ListDepth: 0, IsBuiltIn: false } } finalReference)
            {
                finalRecord = SafeResolve(finalReference.Base, finalReference.Closure, finalReference.Module);
            }
            if (finalRecord is not RecordType last)
            {
                throw new KScriptException((Wording)$"{whole}: {string.Join(".", path.Take(count))} is {fieldRef}, which has no fields.",
                    "Type");
            }
            record = last;
        }

        // Type stays the last field's type, or the item type after .item, even after the walk
        // lands on its record.
        return (record, fieldRef);
    }

    /// <summary>
    /// Resolves a type name, or <c>null</c> when it names nothing, instead of throwing.
    /// </summary>
    private static object? SafeResolve(TypeRef type, Scope scope, Module module)
    {
        try
        {
            return Shapes.Resolve(type, scope, module);
        }
        catch (KScriptException)
        {
            return null;
        }
    }

    /// <summary>
    /// The type a dotted field path names: each step reads a field of the record the step
    /// before it names, and <c>.item</c> names one item of a list field. A field whose type
    /// is a declared enum gives that enum itself.
    /// </summary>
    private static object FieldType(string[] path, Scope scope, Module module, string whole)
    {
        // For a path ending in .item, everything before the item is the list field that it reads.
        if (path[^1] is "item")
        {
            // WalkTo reads the field named by path[Length-2], and the .item check then looks at
            // that field's type.
            var parent = WalkTo(path, path.Length - 1, scope, module, whole,
                out var parentScope, out var parentModule).Type;
            if (parent?.ListDepth is null or 0)
            {
                throw new KScriptException((Wording)$"{whole}: .item is one item of a list field, and {string.Join(".", path.Take(path.Length - 1))} isn't a list.",
                    "Type");
            }
            // The item type has no rules of its own and resolves in the list field's owner's
            // closure. Only one list level is removed.
            return new RefinedType(whole, parent.Item, NoRules, null, parentScope, parentModule);
        }

        // A two-step path such as X.field reads the field on the head directly. A longer path
        // walks up to the last step's record.
        var record = path.Length <= 2
            ? Head(path[0], scope, module)
            : Walk(path, path.Length - 1, scope, module, whole).Record;
        (record.Tag as IRecordKind)?.Ready();
        var name = path[^1];
        var field = record.Field(name) ?? throw NoField(record, name);
        var owner = field.Owner ?? record;
        // Only a plain, argument-free, non-built-in field type that resolves to a declared enum is
        // returned as that enum. Every other field type is wrapped.
        if (field.Type.IsSimple && !field.Type.IsBuiltIn && field.Type.Args is null
            && SafeResolve(field.Type, owner.Closure, owner.Module) is EnumType declared)
        {
            return declared;
        }
        // NoRules adds no check beyond the field's own type. The field's description travels with
        // the wrapped type.
        return new RefinedType(whole, field.Type, NoRules, field.Description, owner.Closure, owner.Module);
    }

    /// <summary>
    /// Walks a path's leading steps onto the record and field reference its final step reads
    /// from, the same way <see cref="FieldType"/> walks all of it.
    /// </summary>
    private static (RecordType Record, TypeRef? Type) WalkTo(string[] path, int count,
        Scope scope, Module module, string whole, out Scope s, out Module m)
    {
        // For Post.author.tags.item, count is 3. The walk lands on author's record type, and tags
        // is read there.
        var record = count > 2
            ? Walk(path, count - 1, scope, module, whole).Record
            : Head(path[0], scope, module);
        (record.Tag as IRecordKind)?.Ready();
        var name0 = path[count - 1];
        var field = record.Field(name0) ?? throw NoField(record, name0);
        // A declaration inherits from another declaration, and the field being
        // asked about may live in that one rather than here.
        var owner = field.Owner ?? record;
        // The owner's closure and module are handed out so the caller resolves the field's type
        // where it was declared.
        s = owner.Closure;
        m = owner.Module;
        return (record, field.Type);
    }

    private static KScriptException NoField(RecordType type, string name)
    {
        var known = type.Fields.Select(f => f.Name);
        var suggestion = Spelling.Closest(name, known);
        // A close match gives one suggestion. Otherwise every field is listed, and a record with
        // no fields lists none.
        return new KScriptException((Wording)($"{type.Name} has no field '{name}'."
            + (suggestion is not null ? $" Did you mean {suggestion}?" : $" Its fields are: {string.Join(", ", known)}.")),
            "Type");
    }

    /// <summary>
    /// The field names a <c>.fields</c> type allows, filtered the way its <c>only:</c> and
    /// <c>except:</c> options say, where a name that isn't a field of the record fails with
    /// "did you mean". <c>relations:</c> is true, false or only: false drops the fields
    /// that point at another declared record type, only keeps just those.
    /// </summary>
    private static EnumType FieldNames(string name, Scope scope, Module module,
        IReadOnlyDictionary<string, object?>? options, string display)
    {
        var path = name.Split('.');
        // The trailing "fields" segment is dropped, and the rest is walked the same way FieldType
        // walks it.
        var record = path.Length > 2
            ? Walk(path, path.Length - 1, scope, module, name).Record
            : Head(path[0], scope, module);
        (record.Tag as IRecordKind)?.Ready();
        var fields = record.Fields.ToList();
        // Only only:, except: and relations: are options of .fields.
        if (options is not null)
        {
            // Every key is checked before any filter runs, so one unknown option fails the whole
            // type.
            foreach (var key in options.Keys)
            {
                if (key is not ("only" or "except" or "relations"))
                {
                    throw new KScriptException((Wording)$"{display}: .fields takes only:, except: or relations:, not {key}:.",
                        "Type");
                }
            }
            // A filter is one name or a list of names, each of which must be a field.
            List<string>? byName(string key)
            {
                if (!options.TryGetValue(key, out var filter))
                {
                    return null;
                }
                // A single value is treated as a one-name list, and every name is read as text.
                var filter0 = (filter as List<object?> ?? [filter])
                    .Select(Values.ToStr).ToList();
                // The first name that isn't a field throws, so later unknown names go unreported.
                foreach (var unknown in filter0.Where(n => record.Field(n) is null))
                {
                    throw NoField(record, unknown);
                }
                return filter0;
            }
            // only: runs before except:, so a name given to both is dropped.
            var only = byName("only");
            if (only is not null)
            {
                // The result keeps the record's field order, not the order the filter names.
                fields = fields.Where(f => only.Contains(f.Name)).ToList();
            }
            var except = byName("except");
            if (except is not null)
            {
                fields = fields.Where(f => !except.Contains(f.Name)).ToList();
            }
            if (options.TryGetValue("relations", out var relations))
            {
                var mode = Values.ToStr(relations);
                // Only these exact spellings are accepted, so "TRUE" fails. true keeps every
                // field.
                if (mode is not ("true" or "True" or "false" or "False" or "only"))
                {
                    throw new KScriptException((Wording)$"{display}: relations: is true, false or only, not {mode}.",
                        "Type");
                }
                if (mode is "false" or "False")
                {
                    fields = fields.Where(f => !IsRelation(f, record)).ToList();
                }
                else if (mode is "only")
                {
                    fields = fields.Where(f => IsRelation(f, record)).ToList();
                }
            }
        }
        // A nested path names the record by the path to it.
        var container = path.Length > 2 ? string.Join(".", path.Take(path.Length - 1)) : record.Name;
        // The display text, options included, is the enum's name.
        return new EnumType(display, fields.Select(f => f.Name))
        {
            Noun = $"one of {container}'s fields",
        };
    }

    private static bool IsRelation(FieldDefinition field, RecordType record)
    {
        if (field.Type is null)
        {
            return false;
        }
        var owner = field.Owner ?? record;
        var type = field.Type;
        // A list of records counts as a relation, because every list level is stripped first.
        while (type.ListDepth > 0)
        {
            type = type.Item!;
        }
        if (type.IsBuiltIn)
        {
            return false;
        }
        // Only a record type tagged with a record kind counts. A type that doesn't resolve is not
        // a relation.
        return SafeResolve(type, owner.Closure, owner.Module) is RecordType { Tag: IRecordKind };
    }

    /// <summary>
    /// The union a spelling declares: a union of words compares a value as its own text,
    /// otherwise its members are checked against the value the same way other types are.
    /// A member that names no declared type is read as a word.
    /// </summary>
    private static object Union(string name, Scope scope, Module module)
    {
        var words = new List<string>();
        var types = new List<TypeRef>();
        foreach (var part in TopLevel(name, '|'))
        {
            var quoted = QuotedWord(part);
            if (quoted is not null)
            {
                words.Add(quoted);
                continue;
            }
            var member = TypeRef.Parse(part)!;
            // A bare name that isn't bound in scope to a record, enum or refined type becomes a
            // word. The same spelling reads as a type once such a type is in scope.
            if (member is { IsSimple: true, IsBuiltIn: false, IsDerived: false } && !IsTypeName(member.Name, scope))
            {
                words.Add(member.Name);
                continue;
            }
            types.Add(member);
        }
        // A union made only of words compares text as an EnumType. Once any member is a type, the
        // words are kept alongside the types.
        return types.Count is 0
            ? new EnumType(name, words) { Noun = "one of these words" }
            : new UnionType(name, types, words, scope, module);
    }

    /// <summary>
    /// With no scope, no name is a type, so every bare name is a word.
    /// </summary>
    private static bool IsTypeName(string name, Scope? scope)
        => scope is not null && scope.TryGet(name, out var value) && value is RecordType or EnumType or RefinedType;

    /// <summary>
    /// A list of alternatives joined by commas with the last one after "or".
    /// </summary>
    internal static string Or(IReadOnlyList<string> items)
        => items.Count > 1
            ? $"{string.Join(", ", items.Take(items.Count - 1))} or {items[^1]}"
            : string.Concat(items);
}

/// <summary>
/// A union's members: its words and its types.
/// </summary>
public sealed class UnionType : IDeclaredType
{
    internal UnionType(string name, IReadOnlyList<TypeRef> types, IReadOnlyList<string> words, Scope? scope, Module module)
    {
        Name = name;
        Types = types;
        Words = words;
        Scope = scope;
        Module = module;
    }

    public string Name { get; }

    public IReadOnlyList<TypeRef> Types { get; }

    public IReadOnlyList<string> Words { get; }

    internal Scope? Scope { get; }

    internal Module Module { get; }
}

/// <summary>
/// The <c>.name</c> shorthand for a member of a loop item or method receiver around it.
/// </summary>
internal static class DotMembers
{
    internal const string LoopItemVariable = " loop item";

    /// <summary>
    /// The value a dot member stands for: read on the loop item or method receiver that
    /// <see cref="Owner"/> finds, else a bare dot is the word itself, else it is read on the
    /// innermost loop item. With no loop item either, it's an error.
    /// </summary>
    internal static object? Resolve(Interpreter interpreter, LambdaNode node, Scope scope, EvalContext ctx)
    {
        // Surrounding values come first. A bare dot is a word only when none of them has the
        // member.
        if (Owner(interpreter, scope, node.DotName, out var owner))
        {
            return OnRecord(interpreter, node, owner!, scope, ctx);
        }
        if (node.IsBareDot)
        {
            // A word that is no member anywhere stays a word.
            return node.DotName;
        }
        // Reached when no surrounding value has the member. The body is still evaluated on the
        // innermost item.
        if (InnermostLoopItem(scope, out var loop))
        {
            return OnRecord(interpreter, node, loop!, scope, ctx);
        }
        throw new KScriptException((Wording)$".{node.DotName} needs a type here: nothing around it says what {node.DotName} belongs to. Write it on a value, such as $row.{node.DotName}, or inside a for loop or a type's method.",
            "Name");
    }

    /// <summary>
    /// The innermost loop variable, the item the borderless <c>.member</c> reads.
    /// </summary>
    internal static bool InnermostLoopItem(Scope scope, out object? item)
    {
        // A binding that isn't a LoopItem counts as no loop. A loop item whose value is null still
        // counts.
        var loop = scope.TryGet(LoopItemVariable, out var outer) ? outer as LoopItem : null;
        item = loop?.Value;
        return outer is LoopItem;
    }

    /// <summary>
    /// The loop item in scope, from which the loops around it are reached through
    /// <see cref="LoopItem.Outer"/>, or <c>null</c> outside a loop.
    /// </summary>
    internal static LoopItem? OuterLoopItem(Scope scope)
        => scope.TryGet(LoopItemVariable, out var outer) ? outer as LoopItem : null;

    /// <summary>
    /// The value whose member the name is: first the innermost loop item that has it, then
    /// the method's receiver unless it's a record without it, and last the innermost loop
    /// item that can't say either way.
    /// </summary>
    internal static bool Owner(Interpreter interpreter, Scope scope, string name, out object? owner)
    {
        var loop = scope.TryGet(LoopItemVariable, out var found) ? found as LoopItem : null;
        // Loops are searched from the inside out, so an inner item hides an outer one only when it
        // has the member.
        for (var outer = loop; outer is not null; outer = outer.Outer)
        {
            var holds = Holds(interpreter, outer.Value, name);
            if (holds is true)
            {
                owner = outer.Value;
                return true;
            }
        }
        // Then the method's own receiver, unless it's a record without the member.
        if (scope.TryGet("this", out var self) && self is not null && (self is not Record record || HasMember(interpreter, record, name)))
        {
            owner = self;
            return true;
        }
        // Last, a loop item that is neither a record nor a dictionary.
        for (var outer = loop; outer is not null; outer = outer.Outer)
        {
            if (Holds(interpreter, outer.Value, name) is null)
            {
                owner = outer.Value;
                return true;
            }
        }
        owner = null;
        return false;
    }

    /// <summary>
    /// Whether a value holds a member: for a record whether it has the member, for a
    /// dictionary whether it has the key, <c>false</c> for nothing, and <c>null</c> for any
    /// other value, which can't say either way.
    /// </summary>
    private static bool? Holds(Interpreter interpreter, object? value, string name)
    {
        // The value is unwrapped first, so a wrapped record or dictionary is still recognised.
        var self = Values.Unwrap(value);
        return self switch
        {
            null => false,
            Record record => HasMember(interpreter, record, name),
            IDictionary<string, object?> dictionary => dictionary.ContainsKey(name),
            _ => null,
        };
    }

    internal static bool HasMember(Interpreter interpreter, Record record, string name)
        => record.ContainsKey(name) || record.Type.Field(name) is not null
            || HasMethod(record.Type, name)
            || (record.Type.Tag as IRecordKind)?.HasMethod(record, name) is true
            || (record.Type.Tag as IRecordKind)?.TryGetMember(interpreter, record, name, out _) is true;

    private static bool HasMethod(RecordType type, string name)
        => type.Signatures.ContainsKey(name) || type.OwnMethods.ContainsKey(name)
            || type.Bases.Any(b => HasMethod(b, name));

    private static object? OnRecord(Interpreter interpreter, LambdaNode node, object self, Scope scope, EvalContext ctx)
    {
        // The body runs in a child scope with the value as its item.
        var body = ExpressionParser.DotMethodCalls(node.Body);
        var inner = scope.Child();
        inner.Declare("\0item", self);
        return interpreter.Evaluate(body, inner, ctx);
    }

    /// <summary>
    /// A dot member passed where a type is declared: a function type keeps it as a lambda,
    /// a declared word type whose words include a bare dot's name takes it as that word, and
    /// anything else reads the member's value. With nothing declared, or <c>any</c>, it stays
    /// a lambda unless a loop item or receiver around it has the member.
    /// </summary>
    internal static object? ForType(object? value, TypeRef? type, Scope scope, Module module)
    {
        if (value is not DotMember member)
        {
            return value;
        }
        // "any" counts only when it isn't a list. A list of any reads the member.
        if (type is null || (type is { ListDepth: 0, Name: "any" }))
        {
            // Nothing declared to choose between: a lambda stays a lambda, but a
            // member of a value around it is still read.
            return member.OnThis ? member.Resolve() : member;
        }
        // A function type always keeps the lambda, even when a surrounding value has the member.
        if (type is { ListDepth: 0, Name: "fn" })
        {
            return member;
        }
        // A matching word is preferred over reading a member. The check applies only to a bare dot
        // and a declared, non-inline, non-list type.
        if (member.Node.IsBareDot && type is { ListDepth: 0, IsBuiltIn: false, Inline: null })
        {
            // A declared type of words that has the bare dot's name takes it as
            // that word.
            if (Shapes.TryResolve(type, scope, module) is EnumType types && types.ContainsKey(member.Node.DotName))
            {
                return member.Node.DotName;
            }
        }
        return member.Resolve();
    }

    /// <summary>
    /// A bare <c>.member</c> resolved against what the parameter takes: a function
    /// parameter gives the member back as a lambda, a word parameter takes a bare dot as
    /// its word, and any other type reads the member's value. Where
    /// <c>mayTakeFunction</c> marks a parameter that may take either, a member of a value
    /// around it is read and anything else stays a lambda.
    /// </summary>
    internal static object? ForParameter(object? value, bool takesFunction, IReadOnlyCollection<string>? words, bool mayTakeFunction = false)
    {
        if (value is not DotMember member)
        {
            return value;
        }
        // takesFunction wins over mayTakeFunction, which wins over words.
        if (takesFunction)
        {
            return member;
        }
        if (mayTakeFunction)
        {
            return member.OnThis ? member.Resolve() : member;
        }
        // Any non-empty word list takes the bare dot's name as given, without checking that it is
        // one of the words.
        if (words is not null and { Count: > 0 } && member.Node.IsBareDot)
        {
            return member.Node.DotName;
        }
        return member.Resolve();
    }

    /// <param name="Value">The record this loop's item is.</param>
    /// <param name="Outer">The loop this one is inside, or <c>null</c>.</param>
    internal sealed record LoopItem(object? Value, LoopItem? Outer);
}

/// <summary>
/// A <c>.member</c> captured with the interpreter, scope and context it was written in, so
/// that it can be called as a lambda or resolved to the member's value later;
/// <see cref="DotMembers.ForType"/> and <see cref="DotMembers.ForParameter"/> choose which.
/// </summary>
internal sealed class DotMember : ICallable
{
    private readonly Interpreter interpreter;
    private readonly Scope scope;
    private readonly EvalContext context;

    internal DotMember(Lambda function, Interpreter interpreter, Scope scope, EvalContext context)
    {
        Function = function;
        this.interpreter = interpreter;
        this.scope = scope;
        this.context = context;
    }

    internal Lambda Function { get; }

    internal LambdaNode Node => Function.Node;

    public string Name => Function.Name;

    public object? Call(CallContext call) => Function.Call(call);

    /// <summary>
    /// Whether a loop item or method receiver around this has the member.
    /// </summary>
    internal bool OnThis => DotMembers.Owner(interpreter, scope, Node.DotName, out _);

    /// <summary>
    /// Resolved with the scope and context the member was written in, not the caller's.
    /// </summary>
    internal object? Resolve() => DotMembers.Resolve(interpreter, Node, scope, context);

    public override string ToString() => Function.ToString();
}
