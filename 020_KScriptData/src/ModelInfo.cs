using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using KScript.Metadata;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Data;

/// <summary>
///     What a model type is: where its rows live, and how they are
///     filtered, stamped and kept private. The runtime only knows a model
///     as a record type that can be found and queried: everything else is
///     settings on the type.
/// </summary>
/// <remarks>
///     One copy per model type, shared by every reference to it, like any
///     other attribute: a model does not exist once per listing it.
/// </remarks>
internal sealed class ModelInfo : IRecordKind
{
    public const string CreatedAt = "created_at";
    public const string UpdatedAt = "updated_at";
    public const string DeletedAt = "deleted_at";

    /// Owner mixins by name, with the package that registered each.
    private static readonly ConcurrentDictionary<string, string> OwnerMixins =
        new(StringComparer.Ordinal);

    /// <summary>
    ///     The two owners the runtime can put on a record by itself: a
    ///     user, or a guest with a token. Both are ordinary models.
    /// </summary>
    public const string OwnerUser = "user";
    public const string OwnerGuest = "guest";

    internal const string DefaultKey = "id";

    private List<Column>? columns;
    private Column? keyColumn;
    private bool ready;

    private readonly Dictionary<string, Relation> relations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Relation> foreignKeys = new(StringComparer.Ordinal);
    private readonly object readyLock = new();

    public ModelInfo(RecordType type) => Type = type;

    public RecordType Type { get; }

    public string Name => Type.Name;

    public string Table { get; set; } = null!;
    public string? Connection { get; set; }
    public string Key { get; set; } = DefaultKey;
    public bool Timestamps { get; set; }
    public bool SoftDeletes { get; set; }
    public bool AutoCreate { get; private init; }

    /// The fields the model's own declaration holds.
    private HashSet<string> DeclaredFields { get; } = new(StringComparer.Ordinal);

    public List<List<string>> Unique { get; } = new();
    public List<List<string>> Index { get; } = new();
    public HashSet<string> Hidden { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Guarded { get; } = new(StringComparer.Ordinal);

    /// The type arguments written on each relation field.
    internal Dictionary<string, IReadOnlyDictionary<string, object?>> RelationArgs { get; } =
        new(StringComparer.Ordinal);

    /// The fields that are neither optional nor computed.
    internal HashSet<string> Required { get; } = new(StringComparer.Ordinal);

    /// <summary>
    ///     The options the model inherits from its bases, merged.
    /// </summary>
    internal IReadOnlyDictionary<string, string>? Options { get; private init; }

    /// <summary>
    ///     The model a record type is, seen through its mixins: the model's
    ///     member resolution and inheritance run on is the mixin itself,
    ///     what these look up is the model.
    /// </summary>
    private static ModelInfo? DefinitionOf(RecordType type) =>
        type.Tag as ModelInfo ?? (type.Tag as Mixin)?.Definition;

    public bool IsOwned { get; private set; }

    /// <summary>
    ///     Declares that mixins in <paramref name="package" /> named
    ///     <paramref name="name" /> make an owner.
    /// </summary>
    public static void OwnerMixin(string package, string name) => OwnerMixins[name] = package;

    /// <summary>
    ///     Makes the owner on a record of an owned model, when one is still
    ///     needed. Null when the host has none to make.
    /// </summary>
    public static Func<CallContext, ModelInfo, Owner?>? CurrentOwner { get; set; }

    /// <summary>
    ///     Scopes every query on an owned model to its owner, for the rest
    ///     of the query.
    /// </summary>
    public static Action<CallContext>? OwnedScope { get; set; }

    /// <summary>
    ///     Moves guest records to a user that has just logged in, by model,
    ///     each once. Called by the host from its login.
    /// </summary>
    public static double AdoptOwner(CallContext call, object guest, object user, List<string> done)
    {
        var adopted = 0.0;
        // Tables already in done are skipped, and each moved table is added to it. Passing the
        // same list again moves nothing twice. The snapshot keeps the loop steady while done
        // grows.
        foreach (var info in Owned(call.Interpreter).Where(m => !done.Contains(m.Table)).ToList())
        {
            adopted += Query.Adopt(call, info, guest, user);
            done.Add(info.Table);
        }

        return adopted;
    }

    /// <summary>
    ///     The model declared in this run under this name, so a type
    ///     method or a scope can be checked against it while the file is
    ///     still being read.
    /// </summary>
    public static ModelInfo? Named(Interpreter interpreter, string name) =>
        Declared.TryGetValue(interpreter, out var byName) && byName.TryGetValue(name, out var info)
            ? info
            : null;

    /// <summary>
    ///     The relation the owner is kept in, which <c>owned</c> requires.
    /// </summary>
    public Relation OwnerRelation(string name)
    {
        var relation = Relation(name);
        // Only a belongs_to relation can hold an owner. A missing relation or any other kind
        // fails.
        if (relation is { Kind: RelationKind.BelongsTo })
            return relation;

        throw new KScriptException(
            $"{Name} is owned, so it needs a {name} field that is a model, such as {name}?: " +
            $"{(name == OwnerUser ? "User" : "Guest")}. Ownable gives it one: put it back in your copy.",
            "Type");
    }

    /// <summary>
    ///     The owned models declared in this run: `adoptOwner` moves every
    ///     one of them when somebody logs in, so an owned model someone has
    ///     forgotten about is moved too.
    /// </summary>
    public static IEnumerable<ModelInfo> Owned(Interpreter interpreter) =>
        DeclaredBy(interpreter).Where(m => m.IsOwned && m.Table != null);

    /// <summary>
    ///     The model a value is, or null: a model type or a record of one.
    /// </summary>
    public static ModelInfo? Of(object? value)
    {
        var info = value switch
        {
            RecordType type => type.Tag as ModelInfo,
            Record rec => rec.Type.Tag as ModelInfo,
            _ => null
        };
        // Ready is run so that callers can read relations and foreign keys at once.
        info?.Ready();
        return info;
    }

    /// What is about the database, not the listing: one per model, ever.
    public IReadOnlyList<Column> Columns
    {
        get
        {
            if (columns != null)
                return columns;

            // Ready comes first so that relation fields are left out and foreign keys are known.
            // The list is cached on first read, so a field added to the type later never becomes a
            // column.
            Ready();
            var list = new List<Column>();
            foreach (var @field in Type.Fields.Where(f => !f.Computed && !relations.ContainsKey(f.Name)))
                list.Add(ColumnFor(@field, foreignKeys.GetValueOrDefault(@field.Name)));

            return columns = list;
        }
    }

    public Column? Column(string name) => Columns.FirstOrDefault(c => c.Name == name);

    /// <summary>
    ///     The key field as a column of its own: the primary key might not
    ///     be a field the model declared, and a relation's key is set by
    ///     what it points at, so this is the key's own kind either way.
    /// </summary>
    public Column KeyColumn => keyColumn ??= ColumnFor(Type.Field(Key)!, null);

    /// What each relation field reads through.
    public IReadOnlyDictionary<string, Relation> Relations
    {
        get
        {
            Ready();
            return relations;
        }
    }

    public Relation? Relation(string name) => Relations.GetValueOrDefault(name);

    public Relation? ForeignKeyOf(string column)
    {
        Ready();
        return foreignKeys.GetValueOrDefault(column);
    }

    /// <summary>
    ///     Gives every relation field what it reads through, and every
    ///     <c>belongs_to</c> the column it stores. Run when the model is
    ///     first asked the database question, because a field's type is
    ///     only meaningful once the type it names has been declared.
    /// </summary>
    public void Ready()
    {
        if (ready)
            return;

        lock (readyLock)
        {
            // This is checked again inside the lock because another thread may have finished the
            // work while this one waited. Setting ready last means no reader skips the lock while
            // the relations and foreign keys are only half built.
            if (ready)
                return;

            // The fields are copied first because the loop changes them: SetField makes each
            // relation optional and InsertField adds foreign keys. Reading Type.Fields live would
            // step over or repeat fields.
            foreach (var field in Type.Fields.ToList())
            {
                if (field.Computed)
                    continue;

                // An unresolved use or a conflicting one has no declaration at
                // all, and therefore no model.
                var target = ModelOf(field);
                if (target == null)
                    continue;

                var relation = Data.Relation.Infer(this, field, target);
                relations[field.Name] = relation;

                // The relation field becomes optional: it is only there
                // when a query loads it.
                Type.SetField(field.WithType(field.Type, true));

                if (relation.Kind != RelationKind.BelongsTo)
                    continue;

                foreignKeys[relation.ForeignKey] = relation;

                // A by hand column is the same column: `author: User` and an
                // `authorId?: int` on the model are two spellings of one
                // relation, and leaving the column out is only the shortcut.
                var local = Type.Field(relation.ForeignKey);
                if (local is not null)
                    continue;

                // The foreign key goes right after its relation field.
                var key = target.Type.Field(target.Key)!;
                // The foreign key goes right after its relation. With fields [id, author, title],
                // author is at index 1, so the key is inserted at 2, giving id, author, its key,
                // title.
                var position = Type.Fields.ToList().FindIndex(x => x.Name == field.Name) + 1;
                Type.InsertField(position, new FieldDefinition(
                    relation.ForeignKey,
                    TypeRef.Parse(key.Type!.ToString()).WithOptional(true),
                    null,
                    new List<object> { relation.ForeignKey }, null, null, null,
                    $"The {target.Key} of the {field.Name} (a {target.Name}).", false));
            }

            // signups[user], [order, user] and the like name the key the
            // relation reads and writes through: spell the column once.
            foreach (var names in Unique.Concat(Index))
                for (var i = 0; i < names.Count; i++)
                    if (relations.TryGetValue(names[i], out var r) && r.Kind == RelationKind.BelongsTo)
                        names[i] = r.ForeignKey;

            ready = true;
        }
    }

    /// <summary>
    ///     What field's type is about, as a model, seen through arrays of
    ///     it - the connected model is one or many alike.
    /// </summary>
    internal ModelInfo? ModelOf(FieldDefinition field)
    {
        var owner = field.Owner ?? Type;

        var type = field.Type;

        // `User[][]` is relation data of no shape the queries produce:
        // it stays ordinary data, like any array of arrays.
        if (type.ListDepth > 1)
            return null;

        var target = type.ListDepth == 1 ? type.Item! : type;

        // Only a named model is one: a bare type parameter, an inline
        // shape or a built-in scalar never is.
        if (target.Inline != null || target.IsBuiltIn || target.Args != null)
            return null;

        // `string`, `int`, `float`, ... are declarable type names, never
        // models.
        if (Values.IsDeclarable(target.Name))
            return null;

        // The lookup order is the field owner's scope first, then every model declared in this
        // run, then the project's model file. A name bound in scope to something that is not a
        // model gives null without going further.
        if (owner.Closure.TryGet(target.Name, out var bound))
            return (bound as RecordType)?.Tag as ModelInfo;

        // And in any other program of the same run: the same model two
        // listings say differently is still the one model.
        if (Interpreter == null)
            return null;
        var byName = Declared.GetOrCreateValue(Interpreter);
        if (byName.TryGetValue(target.Name, out var info))
            return info;

        // One no listing of this run has declared: the model's own file
        // in the project, which is read to find it.
        var config = owner.Module?.Directory is { } directory
            ? ProjectConfig.FindAndLoad(directory) : null;
        string? file = config == null
            ? null
            : ProjectConfig.ModelFileFor(config.ModelFiles(), target.Name);
        if (file == null)
            return null;

        // The file is read as a script into a child of the owner's scope. The model is looked up
        // again afterwards, and the result is null if the file did not declare it.
        Interpreter.ImportScript(owner.Module, file, owner.Closure.Child());
        return byName.GetValueOrDefault(target.Name);
    }

    /// <summary>
    ///     The interpreter that declared this model: what inference reads a
    ///     declaration through, also from a later program of the same run.
    /// </summary>
    internal Interpreter? Interpreter { get; private set; }

    /// <summary>
    ///     Every model declared in a run, by name: the models it can be
    ///     connected to that are not in the module declaring the relation.
    /// </summary>
    internal static IEnumerable<ModelInfo> DeclaredBy(Interpreter interpreter) =>
        Declared.TryGetValue(interpreter, out var byName) ? byName.Values : [];

    /// <summary>
    ///     The column called <paramref name="name" />, with this model's
    ///     own wording in the error.
    /// </summary>
    public Column Need(string name, string where)
    {
        var column = Column(name);
        if (column != null)
            return column;

        var closest = Spelling.Closest(name, Columns.Select(x => x.Name));
        throw new KScriptException(
            $"{Name} has no column '{name}'{where}." +
            (closest != null ? $" Did you mean {closest}?" : $" Its columns are: {string.Join(", ", Columns.Select(x => x.Name))}."),
            "Name");
    }

    /// <summary>
    ///     Whatever the database needs to know about a field's value: what
    ///     kind of column it is, and how long a string may be. A relation
    ///     field <i>is</i> its relation to the programmer - findable on the
    ///     model - but to the database it is its foreign key, so it asks
    ///     about that instead.
    /// </summary>
    private Column ColumnFor(FieldDefinition field, Relation? references)
    {
        var type = field.Type;

        // How optional a value is can be modelled in two ways:
        // `name: string?` or `name?: string`.
        var nullable = field.Optional || type.Optional;

        var key = field.Name == Key;

        // A `max` argument on the type is the column's length, given as a
        // number.
        var bare = type.Args != null ? type.ArgBase : type;
        // Only a number counts as max, and it is truncated: max 80 gives 80, and 12.7 gives 12.
        // Any other value of max leaves the length unset.
        int? rowLimit = type.Args is not null && type.Args.TryGetValue("max", out var rawMax) &&
            rawMax is double d
            ? (int)d
            : null;

        IReadOnlyList<string>? words = null;
        RefinedType? refinement = null;

        var builtIn = bare.Inline == null && bare.IsBuiltIn ? bare.Name.ToLowerInvariant() : null;
        ColumnKind kind;
        // Any array is JSON, even an array of a built-in such as int[]. That is why this test
        // comes before the built-in test.
        if (type.ListDepth > 0)
            kind = ColumnKind.Json;
        else if (builtIn != null)
            kind = KindOf(builtIn);
        else
        {
            var owner = field.Owner ?? Type;
            var shape = Shapes.Resolve(bare, owner.Closure, owner.Module);
            switch (shape)
            {
                case EnumType enumShape:
                    kind = ColumnKind.Enum;
                    words = enumShape.Names;
                    break;
                case RecordType or UnionType:
                    kind = ColumnKind.Json;
                    break;
                default:
                    // Any other resolved shape is taken to be a refinement, stored as the column
                    // kind of its root built-in.
                    refinement = (RefinedType)shape!;
                    kind = KindOf(refinement.Root().ToLowerInvariant());
                    break;
            }
        }

        // An email is at most 254 characters long.
        if (kind == ColumnKind.Email)
            rowLimit ??= 254;

        // An identifier the database counts and hands out itself, when
        // the model's key is an int and nothing says otherwise.
        var auto = key && kind == ColumnKind.Integer && !field.HasDefault;

        // Every field named as the key passes through here, including when KeyColumn is built. An
        // unfit key fails the first time the model's columns are read.
        if (key && kind is not (ColumnKind.Text or ColumnKind.Integer or ColumnKind.Email
                or ColumnKind.Handle or ColumnKind.Uuid or ColumnKind.Enum))
            throw new KScriptException(
                $"{Name}.{field.Name} is the model's key, so it must be an int, string, uuid, handle, email or enum, not {field.Type}.",
                "Type");

        // A relation's column is its target's key: what the relation field
        // reads is always the record it points at, never its own id.
        if (references != null)
        {
            var target = references.Target.KeyColumn;
            // The column's kind, length and words come from the target's key. Its nullability
            // comes from the relation, not from the field, because a foreign key the model inserts
            // itself is always optional.
            return new Column
            {
                Name = field.Name, Field = field,
                Kind = target.Kind, Nullable = references.Optional, Length = target.Length,
                Words = target.Words, Refinement = target.Refinement, References = references
            };
        }

        return new Column
        {
            Name = field.Name,
            Field = field,
            Kind = kind,
            Nullable = nullable && !key,
            Length = rowLimit,
            Words = words,
            Refinement = refinement,
            IsKey = key,
            AutoIncrement = auto
        };
    }

    /// <summary>
    ///     The column a built-in field type is stored by. A field of any
    ///     other type is held as its JSON.
    /// </summary>
    private static ColumnKind KindOf(string builtIn) =>  builtIn switch
    {
            "int" => ColumnKind.Integer,
            "float" or "number" => ColumnKind.Real,
            "bool" => ColumnKind.Bool,
            "date" => ColumnKind.Date,
            "email" => ColumnKind.Email,
            "handle" => ColumnKind.Handle,
            "uuid" => ColumnKind.Uuid,
            "password" => ColumnKind.Password,
            "regex" or "string" => ColumnKind.Text,
            _ => ColumnKind.Json
    };

    /// <summary>
    ///     Declares the model's record type, and reads what its settings
    ///     type says about the database from it.
    /// </summary>
    /// <remarks>
    ///     The queries themselves are KScript: they see these fields as any
    ///     other.
    /// </remarks>
    public static RecordType Declare(ElementRun run)
    {
        if (!ModelComposition.TryReadBases(run.Raw("with"), out var bases, out var problem))
            throw run.Error(problem!, "with", "Syntax");

        // Outside a package's own source, the options only mixins use may
        // be given neither directly nor through a base.
        if (!run.Module.Path.IsSource())
        {
            var modelName = run.Raw("name")?.Trim();
            foreach (var option in ModelMixins.ForOption.Keys)
            {
                if (run.Has(option))
                    throw run.Error(ModelMixins.Message(option, modelName), option, "Syntax");
                if (bases.Any(b => b.Options.ContainsKey(option)))
                    throw run.Error(ModelMixins.Message(option, modelName), "with", "Syntax");
            }
        }

        // Each base has to be a record type in scope: another model, a
        // mixin, or a plain record.
        var composed = new List<(ModelInfo? Definition, ModelComposition.Base Base)>();
        foreach (var b in bases)
        {
            if (run.Scope.TryGet(b.Name, out var value) && value is RecordType composedType)
            {
                composed.Add((DefinitionOf(composedType), b));
                continue;
            }

            throw run.Error(
                $"Unknown model or record type '{b.Name}'. Declare or import it before this model.",
                "with", "Type");
        }

        var mixin = Flag(run, "mixin");
        if (mixin && (run.Has("table") || run.Has("connection") || run.Has("auto_create")))
            throw run.Error("A model mixin cannot set table, connection or auto_create.", "mixin", "Syntax");

        // The options of the bases, merged with the model's own.
        var inherited = ModelComposition.Merge(
            composed.Select(p => (p.Definition?.Options, p.Base)), run.Element);

        var declaration = (RecordType)Shapes.Declare(run, composed.Select(c => c.Base.Name).ToList(),
            (parent, field) =>
            {
                var owner = DefinitionOf(parent);
                // An inherited field is kept only when the parent is a plain record or declared
                // the field itself. Fields a base model got from its settings (its id, timestamps,
                // foreign keys) are not inherited, and this model adds its own according to its
                // own settings.
                return owner == null || owner.DeclaredFields.Contains(field.Name);
            }, mixin || composed.Count > 0);

        // A relation written with options in its type arguments keeps the
        // options apart, and the field keeps only its type.
        var relationArgs = new Dictionary<string, IReadOnlyDictionary<string, object?>>(StringComparer.Ordinal);
        foreach (var field in declaration.Fields.ToList())
            if (field.Type.Args != null && field.Type.Args.Keys.Any(k => RelationOptions.Contains(k)))
            {
                // This only runs when at least one argument is a relation option. A type carrying
                // only other arguments, such as max, is left as it is.
                var strange = field.Type.Args.Keys.FirstOrDefault(k => !RelationOptions.Contains(k));
                if (strange != null)
                    throw run.Error(
                        $"{declaration.Name}.{field.Name}: '{strange}' isn't an option of a relation. Its options are {RelationOptions.OrList()}.",
                        null, "Syntax");

                // The type is rebuilt without its arguments but keeps its list depth and
                // optionality. For example, `User[]?` with `by` and `scope` becomes `User[]?`, and
                // the options go into RelationArgs.
                var origin = $"{field.Type.ArgBase}{string.Concat(Enumerable.Repeat("[]", field.Type.ListDepth))}{(field.Type.Optional ? "?" : string.Empty)}";
                declaration.SetField(field.WithType(TypeRef.Parse(origin), field.Optional));
                relationArgs[field.Name] = field.Type.Args;
            }

        var info = new ModelInfo(declaration)
        {
            Table = mixin ? null! : TableOf(run.Raw("table"), declaration.Name),
            Connection = run.Raw("connection")?.Trim(),
            Key = KeyOf(inherited.GetValueOrDefault("key")),
            Timestamps = Flag(run, "timestamps", inherited),
            SoftDeletes = Flag(run, "soft_deletes", inherited),
            AutoCreate = !mixin && Flag(run, "auto_create"),
            Options = inherited
        };
        // This has to run before the key, timestamp and soft-delete fields are added below, and
        // before Ready inserts foreign keys. Otherwise DeclaredFields would hold supplied fields,
        // and models built on this one would inherit them.
        info.DeclaredFields.UnionWith(declaration.Fields.Select(f => f.Name));

        // A mixin a package has registered as an owner mixin makes an
        // owned model, and so does composing with an owned one.
        info.IsOwned = (mixin && OwnerMixins.TryGetValue(declaration.Name, out var owning)
                && run.Module.PackageOrigin?.Package == owning)
            || composed.Any(p => p.Definition?.IsOwned == true);

        foreach (var definition in declaration.Bases.Select(DefinitionOf).Where(d => d != null))
            foreach (var (name, args) in definition!.RelationArgs)

                // The most derived mixin has already been written on the
                // field here, and is what the model means.
                if (declaration.Field(name) == definition.Type.Field(name))
                    relationArgs.TryAdd(name, args);

        foreach (var (field, args) in relationArgs)
            info.RelationArgs[field] = args;

        // Tag the declaration before anything else looks it up, so that
        // questions about the model find it.
        declaration.Tag = mixin ? new Mixin(info) : info;
        if (mixin)
            return declaration;

        // This check comes after the mixin return because a mixin's Table is null.
        if (!ModelInfo.IsName(info.Table))
            throw run.Error($"'{info.Table}' can't be a table name: use letters, digits and _.", "table", "Syntax");

        foreach (var names in Groups(run, "unique", inherited))
            info.Unique.Add(names);
        foreach (var names in Groups(run, "index", inherited))
            info.Index.Add(names);
        foreach (var name in Names(run, "hidden", inherited))
            info.Hidden.Add(name);
        foreach (var name in Names(run, "guarded", inherited))
            info.Guarded.Add(name);

        // If a key is named but the field is missing, that is an error. Only the implicit id is
        // inserted, and it goes first.
        if (declaration.Field(info.Key) == null)
        {
            if (inherited.ContainsKey("key"))
                throw run.Error($"{declaration.Name} has no field '{info.Key}' to be its key.", "key", "Syntax");

            // Every model has an identifier: declared, or supplied.
            declaration.InsertField(0, Field(DefaultKey, "int",
                "The record's number, given by the database when it is saved."));
        }

        if (info.Timestamps)
        {
            AddOwn(declaration, CreatedAt, "When the record was saved first.", run);
            AddOwn(declaration, UpdatedAt, "When the record was last saved.", run);
        }

        if (info.SoftDeletes)
            AddOwn(declaration, DeletedAt,
                "When the record was deleted, or null. Queries leave deleted records out.", run);

        // These names are checked only after the id, timestamps and deleted_at have been added, so
        // `hidden: [deleted_at]` or `unique: [id]` passes.
        foreach (var name in info.Unique.Concat(info.Index).SelectMany(g => g).Concat(info.Hidden).Concat(info.Guarded))
            if (declaration.Field(name) == null)
            {
                var closest = Spelling.Closest(name, declaration.Fields.Select(x => x.Name));
                throw run.Error(
                    $"{declaration.Name} has no field '{name}'." +
                    (closest is not null ? $" Did you mean {closest}?" : string.Empty),
                    null, "Syntax");
            }

        // Supplied fields are always optional, so they are never in Required.
        foreach (var field in declaration.Fields.Where(f => !f.Optional && !f.Computed))
            info.Required.Add(field.Name);

        // A model's hooks are methods that take no parameters.
        foreach (var (name, _) in ModelHooks.All)
            if (declaration.OwnMethods.TryGetValue(name, out var hook))
            {
                var parameters = hook.GetAttributeValue("params");
                if (parameters is not null && parameters.Trim().Length > 0)
                    throw new KScriptException(ModelHooks.TakesNothing(name), "Syntax")
                    { Offset = hook.NameSpan.Start };
            }

        declaration.Kind = "model";
        declaration.RecordKind = "record";
        info.Interpreter = run.Interpreter;
        // A single source of truth: this run's query logic finds a model
        // through the one declaration every record and relation reads.
        Declared.GetOrCreateValue(run.Interpreter)[declaration.Name] = info;
        declaration.Hidden = info.Hidden.Count > 0 ? info.Hidden : null;
        // The table map is shared by every interpreter, so a later model over the same table
        // replaces the earlier one.
        tables[info.Table] = info;
        return declaration;
    }

    /// <summary>
    ///     The name of the model declared over this table, or null.
    /// </summary>
    internal static string? NameOfTable(string table) => OfTable(table)?.Name;

    /// <summary>
    ///     The model declared over this table, or null.
    /// </summary>
    internal static ModelInfo? OfTable(string? table) =>
        table is null || !tables.TryGetValue(table, out var info) ? null : info;

    /// <summary>
    ///     Table to model declarations, across every model any program has
    ///     declared.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ModelInfo> tables = new(StringComparer.Ordinal);

    /// <summary>
    ///     Adds a field the model's settings supply, failing when the model
    ///     has declared one with the same name itself.
    /// </summary>
    private static void AddOwn(RecordType type, string name, string description, ElementRun run)
    {
        if (type.Field(name) != null)
            throw run.Error(
                $"{type.Name} declares {name} itself, but the model's settings add it: leave the field out.",
                null, "Syntax");

        type.SetField(Field(name, "date", description));
    }

    /// <summary>
    ///     A field the model adds itself: optional, so it is never a
    ///     required argument, and described.
    /// </summary>
    private static FieldDefinition Field(string name, string type, string description) =>
        new(name, TypeRef.Parse(type).WithOptional(true), null, new List<object> { name }, null, null, null,
            description, false);

    /// <summary>
    ///     A model flag, which must parse to true or false.
    /// </summary>
    private static bool Flag(ElementRun run, string name, IReadOnlyDictionary<string, string>? options = null)
    {
        // When options are passed, only the merged inherited options are read, not the element's
        // own attribute. A missing flag is false.
        var written = (options == null ? run.Raw(name) : options.GetValueOrDefault(name))?.Trim();
        if (written == null)
            return false;

        var value = written.ParseBool();
        if (value == null)
            throw run.Error($"{name} is true or false, not '{written}'.", name, "Syntax");

        return value.GetValueOrDefault();
    }

    /// <summary>
    ///     A model option's list of single field names.
    /// </summary>
    private static IEnumerable<string> Names(ElementRun run, string name,
        IReadOnlyDictionary<string, string> options)
    {
        foreach (var group in Groups(run, name, options))
        {
            // Each entry must be one name. `hidden: [a, [b, c]]` fails on the [b, c] group.
            if (group.Count > 1)
                throw run.Error(
                    $"{name} lists field names: [{string.Join(", ", group)}] can't be one.",
                    name, "Syntax");

            yield return group[0];
        }
    }

    /// <summary>
    ///     A model option's name list, each group of it being a nested
    ///     list: `unique` is a list of fields or of lists of fields, and
    ///     every group is checked here rather than where it is used.
    /// </summary>
    internal static List<List<string>> Groups(ElementRun run, string name,
        IReadOnlyDictionary<string, string>? options = null)
    {
        string? written = options == null ? run.Raw(name) : options.GetValueOrDefault(name);

        var groups = new List<List<string>>();
        foreach (var group in NameList.Groups(written))
        {
            var names = group.Select(n => n.Item1).ToList();
            var strange = names.FirstOrDefault(n => !IsName(n));
            if (strange != null)
                throw run.Error($"'{strange}' isn't a field name in {name}.", name, "Syntax");

            groups.Add(names);
        }

        return groups;
    }

    /// <summary>
    ///     A name the runtime can use where a table or field is: letters,
    ///     digits and underscore, not starting with a digit.
    /// </summary>
    internal static bool IsName(string s) =>
        s.Length > 0 && (char.IsLetter(s[0]) || s[0] == '_') && s.All(c => char.IsLetterOrDigit(c) || c == '_');

    /// The table a model uses: as written, else the snake_case plural of its name.
    internal static string TableOf(string? written, string model) =>
        written.UnquoteWhole() is { Length: > 0 } table ? table : TableName(model);

    /// The column a model's records are found with: as written, else its id.
    internal static string KeyOf(string? written) =>
        written.UnquoteWhole() is { Length: > 0 } key ? key : DefaultKey;

    /// <summary>
    /// For example, a snake form of "blog_post" becomes the table "blog_posts".
    /// </summary>
    internal static string TableName(string model) => Plural(Snake(model));

    internal static string Snake(string model) => NameCase.Snake(model);

    internal static string Singular(string word)
    {
        // For example, "categories" becomes "category", "classes" becomes "class", "people"
        // becomes "person", and "users" becomes "user". A word ending in "ss", such as "class", is
        // kept as it is.
        if (word.EndsWith("ies") && word.Length > 3) return word[..^3] + "y";
        if (word.EndsWith("sses") || word.EndsWith("shes") || word.EndsWith("ches") || word.EndsWith("xes"))
            return word[..^2];
        if (word.EndsWith("people")) return word[..^6] + "person";
        if (word.EndsWith('s') && !word.EndsWith("ss") && word.Length > 1) return word[..^1];
        return word;
    }

    internal static string Plural(string word)
    {
        // For example, "box" becomes "boxes", "category" becomes "categories", "day" becomes
        // "days" (there is a vowel before the y), "salesperson" becomes "salespeople", and "user"
        // becomes "users".
        if (word.EndsWith("ss") || word.EndsWith("sh") || word.EndsWith("ch") ||
            word.EndsWith('x') || word.EndsWith('z') || word.EndsWith('s'))
            return word + "es";
        if (word.EndsWith('y') && word.Length > 1 && "aeiou".IndexOf(word[^2]) < 0)
            return word[..^1] + "ies";
        if (word.EndsWith("person")) return word[..^6] + "people";
        return word + "s";
    }

    /// <summary>
    ///     Whether the model's declaration requires the field: it is
    ///     neither optional nor computed.
    /// </summary>
    internal bool DeclaredRequired(string field) => Required.Contains(field);

    /// <summary>
    ///     The relation called <paramref name="name"/>, with this model's
    ///     own wording in the error.
    /// </summary>
    public Relation NeedRelation(string name, string where)
    {
        var relation = Relation(name);
        if (relation is not null)
            return relation;

        var closest = Spelling.Closest(name, Relations.Keys);
        throw new KScriptException(
            $"{Name} has no relation '{name}'{where}." +
            (closest is not null ? $" Did you mean {closest}?" : Relations.Count > 0
                ? $" Its relations are: {string.Join(", ", Relations.Keys)}."
                : " A relation is a field whose type is a model, such as author: User."),
            "Name");
    }

    /// <summary>
    ///     Whether the type declares a scope called <paramref name="name"/>:
    ///     a type method whose first parameter is the query.
    /// </summary>
    internal bool IsScope(string name) =>
        Type.OwnMethods.TryGetValue(name, out var declaration)
        && Parameter.ParseList(declaration.GetAttributeValue("params"), out _) is { } parameters
        && parameters.Count > 0
        && parameters[0].Name == "query";

    internal Query ApplyScope(CallContext call, Query query, string name, IReadOnlyList<object?> args,
        IReadOnlyDictionary<string, object?> named)
    {
        // The owner scope goes on before the declared scope runs, so the scope always sees a query
        // already limited to its owner.
        if (IsOwned)
            OwnedScope?.Invoke(call);

        var declaration = Type.OwnMethods[name];
        var owner = Type.MethodOwner(name, declaration);
        var scope = call.Interpreter.DeclareFunction(declaration, owner.Closure.Child(), owner.Module, Type.Catches, query);

        // The query is the scope's first argument, before what the call gave.
        var values = new List<object?> { query };
        values.AddRange(args);
        // The query the scope returns replaces the one passed in. Anything that is not a query
        // fails.
        if (call.Interpreter.Call(scope, values, named, call.Scope, call.Module) is not Query result)
            throw new KScriptException(
                $"The scope {Name}->{name}() must return the query it is given: fn {name}(query) => $query->where(...).",
                "Type");

        return result;
    }

    public bool TryGetMember(Interpreter interpreter, Record record, string name, out object? value)
    {
        value = null;
        // If the record already holds the relation, it is read as an ordinary value and nothing is
        // loaded.
        if (!Relations.TryGetValue(name, out var relation) || record.ContainsKey(name))
            return false;

        var call = new CallContext(interpreter, name, Array.Empty<object?>(), null, Type.Closure, Type.Module);

        // A record read as part of a batch loads the relation for every
        // record of the batch that lacks it, in one go.
        var state = Records.State(record);
        // The batch is narrowed to records still missing the relation, and this record is always
        // included, so one Load fills them all. Afterwards the record is expected to hold the
        // value.
        var loaded = state?.Batch?.Where(o => !o.ContainsKey(name)).ToList() ?? [];
        if (!loaded.Contains(record))
            loaded.Add(record);

        relation.Load(call, loaded);

        value = record[name];
        return true;
    }

    public bool HasMethod(Record record, string name) => Relations.ContainsKey(name);

    public bool TryCallMethod(CallContext call, Record record, string name, out object? result)
    {
        result = null;
        if (!Relations.TryGetValue(name, out var relation))
            return false;

        // A relation as a query takes no arguments. Filters go on the returned query instead.
        if (call.Args.Count > 0 || call.Named.Count > 0)
            throw new KScriptException(
                $"->{name}() is the {name} relation as a query, so it takes no arguments: " +
                $"${Snake(Name)}->{name}()->where(...).",
                "Argument");

        result = relation.For(call, record);
        return true;
    }

    public bool TryCallTypeMethod(CallContext call, RecordType type, string name, out object? result)
    {
        result = null;
        if (!IsScope(name))
            return false;

        result = ApplyScope(call, new Query(Database.For(call, this), Table, this), name, call.Args, call.Named);
        return true;
    }

    public bool TryFind(CallContext call, RecordType type, object? key, out object? record)
    {
        // The column the database matches against is typed, so a key in
        // quotes - what every URL carries - has to be read as one.
        var value = key;
        // Only an integer key is parsed, using the invariant culture. For example, "42" becomes
        // 42.0. Both "4.2" and "abc" give not found rather than a type error. Other key kinds are
        // passed as they are.
        if (KeyColumn.Kind == ColumnKind.Integer)
        {
            if (!long.TryParse(Convert.ToString(key, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
                throw Records.NotFound(this, Table, key);

            value = (double)number;
        }

        record = new Query(Database.For(call, this), Table, this).ById(value).FirstOrFail(call, key);

        return true;
    }

    /// <summary>
    ///     Marks the fields the database sets as read-only in a record
    ///     type's schema, and explains its relations.
    /// </summary>
    public void DescribeSchema(RecordType type, Dictionary<string, object?> schema)
    {
        var properties = (Dictionary<string, object?>)schema["properties"]!;

        // The key and the timestamps are set by the database, never by a
        // client.
        foreach (var name in new[] { Key, CreatedAt, UpdatedAt, DeletedAt })
            if (properties.TryGetValue(name, out var prop) && prop is Dictionary<string, object?> d)
                d["readOnly"] = true;

        foreach (var relation in Relations.Values)
            if (properties.TryGetValue(relation.Name, out var value)
                && value is Dictionary<string, object?> target)
            {
                // The description is not put beside $ref itself, because JSON Schema readers of
                // the OpenAPI kind ignore siblings of $ref. The reference is wrapped in allOf
                // instead.
                if (target.ContainsKey("$ref"))
                    properties[relation.Name] = target = new Dictionary<string, object?>
                    {
                        ["allOf"] = new List<object?> { target }
                    };

                target["description"] =
                    $"Only there when the query loads it: ->with({relation.Name}).";

                // A relation is only there when loaded, so it is never
                // required.
                if (schema.TryGetValue("required", out var required)
                    && required is List<object?> all)
                    all.Remove(relation.Name);
            }
    }

    /// <summary>
    ///     Every field of the model, each with the model type it is a
    ///     relation to, or null.
    /// </summary>
    public IEnumerable<(FieldDefinition, RecordType?)> SchemaFields(RecordType type)
    {
        var relations = Relations;
        return Type.Fields
            .Select(f => (field: f, record: relations.TryGetValue(f.Name, out var r) ? r.Target.Type : null))
            .ToList();
    }

    /// <summary>
    ///     A model is addressed by its primary key, so its schema - used as
    ///     a path parameter - is that key rather than an id of its own.
    /// </summary>
    public Dictionary<string, object?> KeySchema(RecordType type) => new()
    {
        ["type"] = KeyColumn.Kind == ColumnKind.Integer ? "integer" : "string",
        ["description"] = $"The {Key} of the {Name}."
    };

    /// <summary>
    ///     Keeps a record's stored foreign key in step with its relation
    ///     object: the key is what a save writes, and a stale one beside a
    ///     set object would put the two at odds.
    /// </summary>
    public void FieldSet(Record record, string name, object? value)
    {
        if (Relations.TryGetValue(name, out var relation))
        {
            if (relation.Kind != RelationKind.BelongsTo)
            {
                // The rejected value is removed before throwing, so the record is not left holding
                // it.
                record.Remove(name);
                throw new KScriptException(
                    $"{relation.Where} {relation.Describe()}, so it can't be set on the record. " +
                    $"Add to it with ${Snake(Name)}->{name}()->create(...)" +
                    (relation.Kind == RelationKind.ManyToMany
                        ? $", or link records with ->{name}()->attach(...)."
                        : "."),
                    "Type");
            }

            // Any value that is not a record, null included, clears the foreign key. A record with
            // no key yet fails in KeyOfTarget.
            record[relation.ForeignKey] = value is Record target ? KeyOfTarget(relation, target) : null;
            return;
        }

        // The same key by hand is a wire input the relation would rewrite:
        // a stale object would otherwise save against the new key while
        // reading back as the old record.
        if (ForeignKeyOf(name) is { } fk && record.TryGetValue(fk.Name, out var previous)
            && (previous is not Record known
                || Data.Relation.KeyText(known.GetValueOrDefault(fk.Target.Key)) != Data.Relation.KeyText(value)))
            record.Remove(fk.Name);
    }

    /// <summary>
    ///     The target's key a foreign key is taken from, failing clearly
    ///     when the target has none to give: a record of the model that
    ///     has not been saved yet.
    /// </summary>
    internal static object KeyOfTarget(Relation r, Record target) =>
        target.GetValueOrDefault(r.Target.Key) is { } key
            ? key
            : throw new KScriptException(
                $"{r.Where} was given a {r.Target.Name} that hasn't been saved, so it has no " +
                $"{r.Target.Key} yet. Save it first: ${Snake(r.Target.Name)}->save().",
                "Value");

    /// <summary>
    ///     The options a relation field's type arguments may carry.
    /// </summary>
    internal static readonly string[] RelationOptions =
        ["by", "through", "pivot", "scope", "on_delete"];

    /// <summary>The models each interpreter has declared, by name.</summary>
    private static readonly ConditionalWeakTable<Interpreter, ConcurrentDictionary<string, ModelInfo>> Declared =
        new();

    /// <summary>
    ///     The tag of a model declared as a mixin: it still leads to the
    ///     model's definition.
    /// </summary>
    private sealed record Mixin(ModelInfo Definition);
}
