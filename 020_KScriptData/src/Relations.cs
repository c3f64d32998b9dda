/*
 * Models the link between two models: it works out the kind of link from a field declaration,
 * builds the SQL that selects related rows, loads related records for many owners at once, and
 * edits pivot tables. Infer is where a Relation is made, and for through links the two hops, Via
 * and Next, are looked up later on first use. Load and LoadPaths batch their queries, match rows
 * to owners by the text form of each key, and store the result on each owner under the relation's
 * name. Attach, Detach and Sync change pivot rows and then remove that stored value from the owner
 * record.
 */
namespace KScript.Data;

internal sealed partial class Relation
{
    public string Name { get; init; } = default!;
    public ModelInfo Owner { get; init; } = default!;
    public ModelInfo Target { get; init; } = default!;
    public RelationKind Kind { get; init; }
    public bool Optional { get; init; }
    public string? ForeignKey { get; init; }
    public string? Pivot { get; init; }
    public string? PivotOwner { get; init; }
    public string? PivotTarget { get; init; }
    public string? ThroughName { get; init; }
    public string? Scope { get; init; }
    public string? OnDelete { get; init; }
    /// <summary>
    /// Caches for Via and Next. They are filled on first access, so a bad through name is reported
    /// when the relation is first used, not when Infer builds it.
    /// </summary>
    private Relation? via, next;
    private Column? pivotOwnerColumn, pivotTargetColumn;

    /// <summary>
    /// Used only by through relations. ResolveVia reads ThroughName, which only the Through branch
    /// of Infer sets.
    /// </summary>
    public Relation Via => via ??= ResolveVia();
    public Relation Next => next ??= ResolveNext();
    /// <summary>
    /// A through link is to-many when either hop is to-many. For example, a one-to-many hop
    /// followed by a one-to-one hop still gives a list.
    /// </summary>
    public bool ToMany => Kind switch
    {
        RelationKind.HasMany or RelationKind.ManyToMany => true,
        RelationKind.Through => Next.ToMany || Via.ToMany,
        _ => false,
    };
    /// <summary>
    /// Owner-dot-field label used in error messages.
    /// </summary>
    public string Where => $"{Owner.Name}.{Name}";

    /// <summary>
    /// Used in error text. The fallback arm covers Through, and its wording depends on ToMany.
    /// </summary>
    public string Describe() => Kind switch
    {
        RelationKind.BelongsTo => $"belongs to {Target.Name} ({Owner.Table}.{ForeignKey})",
        RelationKind.HasOne => $"has one {Target.Name} ({Target.Table}.{ForeignKey})",
        RelationKind.HasMany => $"has many {Target.Name} ({Target.Table}.{ForeignKey})",
        RelationKind.ManyToMany => $"many to many with {Target.Name} (pivot table {Pivot})",
        _ => $"{(ToMany ? "has many" : "has one")} {Target.Name} through {ThroughName}",
    };

    /// <summary>
    /// Picks the kind from the field's shape. backsRequired has one entry per back field on the
    /// target, telling whether that field is required. through wins over by, and by gives HasOne or
    /// HasMany. A single field with exactly one back field is HasOne only when this side is
    /// optional and the back side is required. When both sides are required, or both are optional,
    /// it returns BelongsTo and flags it as ambiguous. A list with no back field is ManyToMany, and
    /// a list with several back fields is flagged.
    /// </summary>
    internal static RelationKind KindOf(bool list, bool required, bool by, bool through,
        IReadOnlyList<bool> backsRequired, out bool ambiguous)
    {
        ambiguous = false;
        if (through) return RelationKind.Through;
        if (by) return list ? RelationKind.HasMany : RelationKind.HasOne;
        if (!list)
        {
            // With no back field, or with several, a single field holds the key itself, and this
            // case is never flagged.
            if (backsRequired.Count != 1) return RelationKind.BelongsTo;
            if (!required && backsRequired[0]) return RelationKind.HasOne;
            ambiguous = required == backsRequired[0];
            return RelationKind.BelongsTo;
        }
        ambiguous = backsRequired.Count > 1;
        return backsRequired.Count == 0 ? RelationKind.ManyToMany : RelationKind.HasMany;
    }

    /// <summary>
    /// For example, field author and key id give author_id.
    /// </summary>
    internal static string ForeignKeyName(string field, string targetKey) => field + "_" + targetKey;

    /// <summary>
    /// Reads this field's arguments, checks scope and on_delete, finds the target's fields that
    /// point back at the owner, and builds the relation for the chosen kind. Every check throws a
    /// KScriptException with the Type category.
    /// </summary>
    public static Relation Infer(ModelInfo owner, KScript.Runtime.FieldDefinition field, ModelInfo target)
    {
        var args = owner.RelationArgs.GetValueOrDefault(field.Name) ?? new Dictionary<string, object?>();
        // A missing or null argument reads as null. Any other value is turned into text and
        // trimmed.
        string? Str(string name) => args.TryGetValue(name, out var v) && v is not null ? KScript.Runtime.Values.ToStr(v).Trim() : null;
        var by = Str("by");
        var through = Str("through");
        var pivot = Str("pivot");
        var scope = Str("scope");
        // Normalizes spellings, so SET_NULL becomes set null and matches the allowed set below.
        var onDelete = Str("on_delete")?.Replace('_', ' ').ToLowerInvariant();
        // Only a list of depth one counts as a list here.
        var list = field.Type.ListDepth == 1;
        var where = $"{owner.Name}.{field.Name}";
        if (scope is not null && !target.IsScope(scope))
        {
            var near = Syntax.Text.Spelling.Closest(scope, target.Type.OwnMethods.Keys);
            throw new KScript.Runtime.KScriptException(
                $"{where} uses the scope '{scope}', but {target.Name} has no scope by that name." +
                (near is null ? "" : $" Did you mean {near}?") +
                $" A scope is a fn whose first parameter is query: fn {scope}(query) => $query->where(...).",
                "Type");
        }
        // The check runs on the normalized value, but the message shows the value as written.
        if (onDelete is not null && onDelete is not ("cascade" or "restrict" or "set null"))
            throw new KScript.Runtime.KScriptException($"{where}: on_delete is cascade, restrict or set_null, not '{Str("on_delete")}'.", "Type");

        // Back fields are the target's stored, single-valued fields whose model is the owner. In a
        // self-relation the field itself is left out, so it is not counted as its own back link.
        var back = target.Type.Fields.Where(g => !g.Computed && g.Type.ListDepth == 0 &&
            !(target == owner && g.Name == field.Name) && target.ModelOf(g) == owner).ToList();
        var required = owner.DeclaredRequired(field.Name);
        var kind = KindOf(list, required, by is not null, through is not null, back.Select(b => target.DeclaredRequired(b.Name)).ToList(), out var ambiguous);

        // Returns before the by and on_delete checks. Via and Next are resolved only when first
        // used.
        if (kind == RelationKind.Through)
            return new Relation { Name = field.Name, Owner = owner, Target = target, Kind = kind, ThroughName = through, Scope = scope };
        if (onDelete is not null && (list || by is not null))
            throw new KScript.Runtime.KScriptException($"{where}: on_delete is for a field that is one record, such as author: User(on_delete: cascade).", "Type");
        // by names the target's field that holds the link. It must be one of the back fields, and
        // the error suggests the closest back field name.
        if (by is not null)
        {
            var other = target.Type.Field(by);
            if (other is null || !back.Contains(other))
            {
                var alt = Syntax.Text.Spelling.Closest(by, back.Select(b => b.Name));
                throw new KScript.Runtime.KScriptException($"{where} is by {by}, but {target.Name} has no field {by} that is one {owner.Name}." +
                    (alt is null ? "" : $" Did you mean {alt}?") + $" Add {by}: {owner.Name} to {target.Name}.", "Type");
            }
            // The key lives in the target table and is named from the by field. For example, by:
            // writer with an owner key id gives writer_id.
            return new Relation { Name = field.Name, Owner = owner, Target = target, Kind = kind,
                ForeignKey = ForeignKeyName(by, owner), Scope = scope };
        }
        // Ambiguous single field: both sides point at each other with the same requiredness, so
        // the message offers two ways to make it clear.
        if (ambiguous && !list)
            throw new KScript.Runtime.KScriptException(
                $"{where} and {target.Name}.{back[0].Name} point at each other, so it isn't clear which table holds the link. " +
                $"Make the side that has one optional, such as {field.Name}?: {target.Name}, or name the other side's field: {field.Name}?: {target.Name}(by: {back[0].Name}).", "Type");
        if (ambiguous)
            throw new KScript.Runtime.KScriptException(
                $"{where} is a list of {target.Name}, and {target.Name} has {back.Count} fields that are a {owner.Name} ({KScript.Runtime.Values.OrList(back.Select(b => b.Name).ToList())}). " +
                $"Say which one links them: {field.Name}: {target.Name}[](by: {back[0].Name}).", "Type");
        switch (kind)
        {
            case RelationKind.HasOne:
                return new Relation { Name = field.Name, Owner = owner, Target = target, Kind = kind,
                    ForeignKey = ForeignKeyName(back[0].Name, owner), Scope = scope };
            case RelationKind.BelongsTo:
                // The key lives in the owner table. When on_delete is not given, a required link
                // cascades and an optional one is set to null.
                return new Relation { Name = field.Name, Owner = owner, Target = target, Kind = kind,
                    ForeignKey = ForeignKeyName(field.Name, target), Optional = !required, OnDelete = onDelete ?? (required ? "cascade" : "set null"), Scope = scope };
            case RelationKind.HasMany:
                return new Relation { Name = field.Name, Owner = owner, Target = target, Kind = kind,
                    ForeignKey = ForeignKeyName(back[0].Name, owner), Scope = scope };
            default:
                // Pivot columns are the owner's snake name plus its key, and the target's snake
                // name (or, in a self-relation, the singular form of the field name) plus its key.
                // For example, Post and Tag with key id give post_id and tag_id, if Snake yields
                // post and tag.
                var ownKey = ModelInfo.Snake(owner.Name) + "_" + owner.Key;
                var targetKey = (owner == target ? ModelInfo.Singular(field.Name) : ModelInfo.Snake(target.Name)) + "_" + target.Key;
                // The two snake names are sorted ordinally, so both sides of a pair pick the same
                // default table name, such as post_tag. A self-relation instead uses the owner
                // name plus the field name.
                pivot ??= owner != target ? string.Join("_", new[] { ModelInfo.Snake(owner.Name), ModelInfo.Snake(target.Name) }.OrderBy(n => n, StringComparer.Ordinal))
                    : ModelInfo.Snake(owner.Name) + "_" + field.Name;
                var pivotName = pivot;
                // Checks the pivot name, whether default or given, before it is used as a table
                // name in SQL.
                if (!ModelInfo.IsName(pivotName)) throw new KScript.Runtime.KScriptException($"{where}: '{pivotName}' can't be a table name: use letters, digits and _.", "Type");
                return new Relation { Name = field.Name, Owner = owner, Target = target, Kind = kind,
                    Pivot = pivotName, PivotOwner = ownKey, PivotTarget = targetKey, Scope = scope };
        }
    }

    public static string ForeignKeyName(string field, ModelInfo target) => ForeignKeyName(field, target.Key);

    /// <summary>
    /// Finds the owner's relation named by ThroughName. It must be HasOne or HasMany, and the error
    /// suggests the closest relation name when none matches.
    /// </summary>
    Relation ResolveVia()
    {
        var via = Owner.Relation(ThroughName!);
        if (via is null)
        {
            var near = Syntax.Text.Spelling.Closest(ThroughName!, Owner.Relations.Keys);
            throw new KScript.Runtime.KScriptException($"{Where} is through {ThroughName}, but {Owner.Name} has no relation by that name." + (near is null ? "" : $" Did you mean {near}?"), "Type");
        }
        if (via.Kind is not (RelationKind.HasOne or RelationKind.HasMany))
            throw new KScript.Runtime.KScriptException($"{Where} is through {ThroughName}, which {via.Describe()}: through works with a has-one or has-many relation, such as posts: Post[].", "Type");
        return via;
    }

    /// <summary>
    /// Looks on the middle model for a HasOne or HasMany relation to the target. One with this
    /// relation's name wins; otherwise there must be exactly one candidate. When there are several,
    /// the error lists them.
    /// </summary>
    Relation ResolveNext()
    {
        var middle = Via.Target;
        var candidates = middle.Relations.Values.Where(r => r.Target == Target && r.Kind is RelationKind.HasOne or RelationKind.HasMany).ToList();
        var next = candidates.FirstOrDefault(r => r.Name == Name) ?? (candidates.Count == 1 ? candidates[0] : null);
        if (next is null)
            throw new KScript.Runtime.KScriptException($"{Where} is through {ThroughName}, so {middle.Name} needs a field that lists {Target.Name} records, such as {Name}: {Target.Name}[]" +
                (candidates.Count <= 1 ? "." : $". It has more than one ({KScript.Runtime.Values.OrList(candidates.Select(o => o.Name).ToList())}): give this field the same name as one."), "Type");
        return next;
    }

    /// <summary>
    /// Starts a query on the target table and applies the named scope, if any, with no arguments.
    /// </summary>
    public Query Base(KScript.Runtime.CallContext call)
    {
        var query = new Query(Database.For(call, Target), Target.Table, Target);
        return Scope is null ? query : Target.ApplyScope(call, query, Scope, Array.Empty<object?>(), new Dictionary<string, object?>());
    }

    /// <summary>
    /// The value on the owner record that the relation matches against: the foreign key for
    /// BelongsTo, and the owner's key for every other kind.
    /// </summary>
    public object? OwnerValue(KScript.Runtime.Record owner) => Kind switch
    {
        RelationKind.BelongsTo => owner.GetValueOrDefault(ForeignKey!),
        _ => owner.GetValueOrDefault(Owner.Key),
    };

    /// <summary>
    /// Builds column IN (values), with each value typed by the column so it is converted like the
    /// column.
    /// </summary>
    static SqlExpr In(SqlColumn column, IEnumerable<object?> keys) =>
        new SqlBinary("IN", column, new SqlList(keys.Select(k => (SqlExpr)new SqlValue(k, column.Column)).ToList()));

    /// <summary>
    /// Filters target rows by a set of owner values. For ManyToMany this is target key IN (SELECT
    /// pivot target column FROM pivot WHERE pivot owner column IN keys).
    /// </summary>
    public SqlExpr Condition(IReadOnlyList<object?> keys) => Kind switch
    {
        RelationKind.BelongsTo => In(new SqlColumn(Target.Key, Target.KeyColumn), keys),
        RelationKind.HasOne or RelationKind.HasMany => In(new SqlColumn(ForeignKey!, Target.Column(ForeignKey!)), keys),
        RelationKind.ManyToMany => new SqlBinary("IN", new SqlColumn(Target.Key, Target.KeyColumn),
            new SqlSubquery(null, Pivot!, null, In(new SqlColumn(PivotOwner!, PivotOwnerColumn, Pivot), keys), null, null) { SelectExpr = new SqlColumn(PivotTarget!, PivotTargetColumn, Pivot) }),
        _ => ThroughCondition(keys)
    };

    /// <summary>
    /// Gives target.NextFK IN (SELECT middle key FROM middle WHERE ViaFK IN keys), adding a
    /// deleted_at IS NULL test when the middle model soft-deletes.
    /// </summary>
    SqlExpr ThroughCondition(IReadOnlyList<object?> keys)
    {
        var middle = Via.Target;
        var inMiddle = In(new SqlColumn(Via.ForeignKey!, middle.Column(Via.ForeignKey!), middle.Table), keys);
        if (middle.SoftDeletes) inMiddle = new SqlBinary("AND", inMiddle, new SqlUnary("IS NULL", new SqlColumn("deleted_at", null, middle.Table)));
        return new SqlBinary("IN", new SqlColumn(Next.ForeignKey!, Target.Column(Next.ForeignKey!)),
            new SqlSubquery(null, middle.Table, null, inMiddle, null, null) { SelectExpr = new SqlColumn(middle.Key, middle.KeyColumn, middle.Table) });
    }

    /// <summary>
    /// A query of related records for one owner. When the owner value is null, an empty IN list is
    /// passed.
    /// </summary>
    public Query For(KScript.Runtime.CallContext call, KScript.Runtime.Record owner)
    {
        var key = OwnerValue(owner);
        return Base(call).And(Condition(key is null ? Array.Empty<object?>() : new[] { key })).Pin().Of(this, owner);
    }


    /// <summary>
    /// A new Column is built on each access.
    /// </summary>
    public Column PivotOwnerColumn => PivotColumn(PivotOwner!, Owner);
    public Column PivotTargetColumn => PivotColumn(PivotTarget!, Target);

    /// <summary>A pivot column: named for its side of the link, and holding what that model's key holds.</summary>
    private static Column PivotColumn(string name, ModelInfo model)
    {
        // Copies every property of the model's key column except its name, so values written to or
        // read from the pivot are typed like that key.
        Column key = model.KeyColumn;
        return new Column { Name = name, Field = key.Field, Refinement = key.Refinement, Kind = key.Kind, Length = key.Length, Words = key.Words };
    }

    /// <summary>
    /// Keys are grouped and matched by this text under ordinal comparison, so two values with the
    /// same ToStr text count as one key.
    /// </summary>
    internal static string? KeyText(object? value) => value is null ? null : KScript.Runtime.Values.ToStr(value);

    /// <summary>
    /// Eager loading for many owners. It collects distinct non-null owner values, runs one query
    /// per kind (two for pivot and through), groups the targets by owner key text, and then sets
    /// each owner's field.
    /// </summary>
    public void Load(KScript.Runtime.CallContext call, IReadOnlyList<KScript.Runtime.Record> owners, KScript.Runtime.ICallable? constrain = null)
    {
        // Drops null values and removes duplicate keys by their text, so the IN list has no
        // repeats.
        var keys = owners.Select(OwnerValue).Where(v => v is not null).GroupBy(KeyText).Select(g => g.First()).ToList();
        // Applies the ->with() callback, which must return a Query, before adding the relation's
        // condition.
        Query Base(SqlExpr condition)
        {
            var query = this.Base(call);
            if (constrain is not null)
            {
                if (call.Call(constrain, new object?[] { query }) is not Query constrained)
                    throw new KScript.Runtime.KScriptException($"The function given to ->with({Name}: ...) must return the query.", "Type");
                query = constrained;
            }
            return query.And(condition);
        }
        // Returns an empty list without any query when no owner has a key.
        List<KScript.Runtime.Record> Fetch(SqlExpr condition) => keys.Count == 0 ? [] :
            Base(condition).Get(call).Cast<KScript.Runtime.Record>().ToList();
        var linked = new Dictionary<string, List<KScript.Runtime.Record>>(StringComparer.Ordinal);
        // Groups target records under the owner value's text. One target may be added under
        // several owners.
        void Attach(object? ownerKey, KScript.Runtime.Record target)
        {
            var text = KeyText(ownerKey)!;
            if (!linked.TryGetValue(text, out var list)) linked[text] = list = new();
            list.Add(target);
        }
        switch (Kind)
        {
            case RelationKind.BelongsTo:
                // A BelongsTo target is filed under its own key, which equals the owners' foreign
                // key.
                foreach (var target in Fetch(Condition(keys)))
                    Attach(target.GetValueOrDefault(Target.Key), target);
                break;
            case RelationKind.HasOne or RelationKind.HasMany:
                // A HasOne or HasMany target is filed under its foreign key, which holds the
                // owner's key.
                foreach (var target in Fetch(Condition(keys)))
                    Attach(target.GetValueOrDefault(ForeignKey!), target);
                break;
            case RelationKind.ManyToMany:
                // First reads raw pivot pairs with a plain SELECT on the owner's database, then
                // fetches targets by their distinct keys. The scope and callback shape only the
                // second query, so pairs whose target was filtered out are skipped.
                if (keys.Count > 0)
                {
                    var pivotDB = Database.For(call, Owner);
                    var pivotWriter = new SqlWriter(pivotDB.Dialect).Append("SELECT ").Name(PivotOwner!).Append(", ").Name(PivotTarget!)
                        .Append(" FROM ").Name(Pivot!).Append(" WHERE ").Expr(In(new SqlColumn(PivotOwner!, PivotOwnerColumn), keys), false);
                    var pivot = pivotDB.Rows(call.Interpreter, pivotWriter.Build(), Pivot!)
                        .Select(r => (Owner: Rows.FromDb(r[PivotOwner!], PivotOwnerColumn, default), Target: Rows.FromDb(r[PivotTarget!], PivotTargetColumn, default))).ToList();
                    // Targets are indexed by key text, with the first record kept for each
                    // duplicate key.
                    var by = (pivot.Count == 0 ? new List<KScript.Runtime.Record>() : Fetch(In(new SqlColumn(Target.Key, Target.KeyColumn),
                        pivot.Select(p => p.Target).GroupBy(KeyText).Select(g => g.First())))).GroupBy(t => KeyText(t.GetValueOrDefault(Target.Key))).Select(g => g.First())
                        .ToDictionary(t => KeyText(t.GetValueOrDefault(Target.Key))!, StringComparer.Ordinal);
                    foreach (var (own, target) in pivot)
                        if (by.TryGetValue(KeyText(target)!, out var record)) Attach(own, record);
                }
                break;
            default:
                // Reads middle key and owner value pairs, fetches targets whose Next key is among
                // those middle keys, and files each target under the owner reached through its
                // middle row.
                if (keys.Count > 0)
                {
                    var middle = Via.Target;
                    var middleDB = Database.For(call, middle);
                    var middleWriter = new SqlWriter(middleDB.Dialect).Append("SELECT ").Name(middle.Key).Append(", ").Name(Via.ForeignKey!)
                        .Append(" FROM ").Name(middle.Table).Append(" WHERE ").Expr(In(new SqlColumn(Via.ForeignKey!, middle.Column(Via.ForeignKey!)), keys), false);
                    // Skips soft-deleted middle rows, as ThroughCondition does.
                    if (middle.SoftDeletes) middleWriter.Append(" AND ").Name("deleted_at").Append(" IS NULL");
                    var middles = middleDB.Rows(call.Interpreter, middleWriter.Build(), middle.Table)
                        .Select(r => (Middle: Rows.FromDb(r[middle.Key], middle.KeyColumn, default), Owner: Rows.FromDb(r[Via.ForeignKey!], middle.Column(Via.ForeignKey!), default))).ToList();
                    var byMiddle = middles.GroupBy(m => KeyText(m.Middle)).Select(g => g.First())
                        .ToDictionary(m => KeyText(m.Middle)!, m => m.Owner, StringComparer.Ordinal);
                    foreach (var target in middles.Count == 0 ? new List<KScript.Runtime.Record>() : Fetch(In(new SqlColumn(Next.ForeignKey!, Target.Column(Next.ForeignKey!)),
                        middles.Select(m => m.Middle))))
                        if (byMiddle.TryGetValue(KeyText(target.GetValueOrDefault(Next.ForeignKey!))!, out var owner)) Attach(owner, target);
                }
                break;
        }
        // Every owner gets a value, either an empty list or null when nothing matched. This lets
        // LoadPaths treat the field as loaded.
        foreach (var owner in owners)
        {
            var ownerText = KeyText(OwnerValue(owner));
            var found = ownerText is not null && linked.TryGetValue(ownerText, out var list) ? list : new List<KScript.Runtime.Record>();
            owner[Name] = ToMany ? found.Cast<object?>().ToList() : found.FirstOrDefault();
        }
    }

    /// <summary>
    /// Loads dotted paths such as posts.comments one level at a time. At each level the next set of
    /// records is gathered from what the previous level loaded.
    /// </summary>
    public static void LoadPaths(KScript.Runtime.CallContext call, ModelInfo model, IReadOnlyList<KScript.Runtime.Record> records,
        IEnumerable<(string Name, KScript.Runtime.ICallable? Constrain)> paths)
    {
        foreach (var (name, constrain) in paths)
        {
            var level = records;
            var model2 = model;
            var parts = name.Split('.');
            // Stops early when a level has no records, so a deeper part of the path is never
            // checked or queried.
            for (var i = 0; i < parts.Length && level.Count > 0; i++)
            {
                var relation = model2.NeedRelation(parts[i], " for ->with()");
                var last = i == parts.Length - 1;
                // Middle levels skip records that already hold the field. The last level always
                // reloads, so its callback applies.
                var pending = last ? level.ToList() : level.Where(x => !x.ContainsKey(relation.Name)).ToList();
                if (pending.Count > 0) relation.Load(call, pending, last ? constrain : null);
                // A single record and the records in a list both feed the next level, and any
                // other value adds nothing.
                level = level.SelectMany(x => x.GetValueOrDefault(relation.Name) is KScript.Runtime.Record one ? new[] { one }
                    : x.GetValueOrDefault(relation.Name) is List<object?> many ? many.OfType<KScript.Runtime.Record>() : Enumerable.Empty<KScript.Runtime.Record>()).Distinct().ToList();
                model2 = relation.Target;
            }
        }
    }

    /// <summary>
    /// Builds a subquery on the target table aliased as alias, tied to the outer table's rows. The
    /// pivot table is joined as alias_p and the through middle table as alias_v.
    /// </summary>
    public SqlSubquery Subquery(KScript.Runtime.CallContext call, string outer, string alias, string select,
        SqlExpr? selectExpr = null, SqlExpr? condition = null, int? limit = null, Query? constrain = null)
    {
        SqlColumn Outer(string name, Column l) => new SqlColumn(name, l, outer);
        SqlColumn Inner(string name, Column m) => new SqlColumn(name, m, alias);
        var joins = new List<(string Table, string ETable, SqlExpr On)>();
        SqlExpr link;
        switch (Kind)
        {
            case RelationKind.BelongsTo:
                link = new SqlBinary("=", Inner(Target.Key, Target.KeyColumn), Outer(ForeignKey!, Owner.Column(ForeignKey!)));
                break;
            case RelationKind.HasOne or RelationKind.HasMany:
                link = new SqlBinary("=", Inner(ForeignKey!, Target.Column(ForeignKey!)), Outer(Owner.Key, Owner.KeyColumn));
                break;
            case RelationKind.ManyToMany:
                var pivotAlias = alias + "_p";
                joins.Add((Pivot!, pivotAlias, new SqlBinary("=", new SqlColumn(PivotTarget!, PivotTargetColumn, pivotAlias), Inner(Target.Key, Target.KeyColumn))));
                link = new SqlBinary("=", new SqlColumn(PivotOwner!, PivotOwnerColumn, pivotAlias), Outer(Owner.Key, Owner.KeyColumn));
                break;
            default:
                var middle = Via.Target;
                var middleAlias = alias + "_v";
                joins.Add((middle.Table, middleAlias, new SqlBinary("=", Inner(Next.ForeignKey!, Target.Column(Next.ForeignKey!)), new SqlColumn(middle.Key, middle.KeyColumn, middleAlias))));
                link = new SqlBinary("=", new SqlColumn(Via.ForeignKey!, middle.Column(Via.ForeignKey!), middleAlias), Outer(Owner.Key, Owner.KeyColumn));
                // Soft-deleted middle rows do not count as links.
                if (middle.SoftDeletes) link = new SqlBinary("AND", link, new SqlUnary("IS NULL", new SqlColumn("deleted_at", null, middleAlias)));
                break;
        }
        // Soft-deleted targets are left out.
        if (Target.SoftDeletes) link = new SqlBinary("AND", link, new SqlUnary("IS NULL", new SqlColumn("deleted_at", null, alias)));
        // Uses the given query's filter, or the scope's filter when none is given. Its columns are
        // then moved onto the alias by Qualify.
        var where = (constrain ?? (Scope is null ? null : Base(call)))?.Where;
        if (where is not null) link = new SqlBinary("AND", link, Qualify(where, alias, Target.Table));
        if (condition is not null) link = new SqlBinary("AND", link, condition);
        return new SqlSubquery(select, Target.Table, alias, link, joins, limit) { SelectExpr = selectExpr };
    }

    /// <summary>
    /// Rewrites columns that have no table, or that name the target table, to use the alias,
    /// walking nested expressions. Columns of other tables are kept, and unlisted node types are
    /// returned unchanged.
    /// </summary>
    internal static SqlExpr Qualify(SqlExpr e, string alias, string table) => e switch
    {
        SqlColumn c when c.Table is null || c.Table == table => new SqlColumn(c.Name, c.Column, alias),
        SqlBinary b => new SqlBinary(b.Op, Qualify(b.Left, alias, table), Qualify(b.Right, alias, table)),
        SqlUnary u => new SqlUnary(u.Op, Qualify(u.Operand, alias, table)),
        SqlCall c => new SqlCall(c.Name, c.Args.Select(a => Qualify(a, alias, table)).ToArray()),
        SqlList l => new SqlList(l.Items.Select(i => Qualify(i, alias, table)).ToList()),
        SqlMatch m => new SqlMatch(Qualify(m.Target, alias, table), m.Regex),
        SqlCase c => new SqlCase(Qualify(c.When, alias, table), Qualify(c.Then, alias, table), Qualify(c.Otherwise, alias, table)),
        SqlSubquery s => new SqlSubquery(s.Select, s.Table, s.Alias, s.Where is null ? null : Qualify(s.Where, alias, table), s.Joins, s.Limit) { SelectExpr = s.SelectExpr is null ? null : Qualify(s.SelectExpr, alias, table), ValueColumn = s.ValueColumn },
        _ => e
    };

    /// <summary>
    /// Turns the -&gt;attach() style argument into key values. Nested lists are flattened and nulls
    /// skipped. A record of the target model gives its key (an unsaved one throws), a record of
    /// another model throws, and other values are converted to the key's type. Duplicates are
    /// removed by text.
    /// </summary>
    List<object?> KeysOf(KScript.Runtime.CallContext call, object? value, string method)
    {
        var keys = new List<object?>();
        void Key(object? v)
        {
            switch (v)
            {
                case null: return;
                case List<object?> list: foreach (var x in list) Key(x); return;
                case KScript.Runtime.Record r when r.Type.Tag == Target:
                    keys.Add(r.GetValueOrDefault(Target.Key) ?? throw new KScript.Runtime.KScriptException($"->{method}() was given a {Target.Name} that hasn't been saved. Save it first, so it has a {Target.Key}.", "Value"));
                    break;
                case KScript.Runtime.Record r:
                    throw new KScript.Runtime.KScriptException($"{Where} links {Target.Name} records, so ->{method}() can't take a {r.Type.Name}.", "Type");
                default: keys.Add(Records.Convert(call, Target, Target.Key, v)); break;
            }
        }
        Key(value);
        return keys.GroupBy(KeyText).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Reads the target keys currently in the pivot for one owner value.
    /// </summary>
    List<object?> Linked(KScript.Runtime.CallContext call, Database db, object? owner)
    {
        var writer = new SqlWriter(db.Dialect).Append("SELECT ").Name(PivotTarget!).Append(" FROM ").Name(Pivot!)
            .Append(" WHERE ").Expr(new SqlBinary("=", new SqlColumn(PivotOwner!, PivotOwnerColumn), new SqlValue(owner! , PivotOwnerColumn)), false);
        return db.Rows(call.Interpreter, writer.Build(), Pivot!).Select(r => Rows.FromDb(r[PivotTarget!], PivotTargetColumn)).ToList();
    }

    /// <summary>
    /// The owner must be saved, because its key is what the pivot rows hold.
    /// </summary>
    object SavedKey(KScript.Runtime.Record owner, string method) =>
        owner.GetValueOrDefault(Owner.Key) ??
        throw new KScript.Runtime.KScriptException($"This {Owner.Name} hasn't been saved, so ->{Name}()->{method}() has nothing to link to. Save it first.", "Value");

    /// <summary>
    /// Pivot operations work only on ManyToMany. For has-one and has-many links the message points
    /// to setting the field or to create.
    /// </summary>
    void NeedPivot(string method)
    {
        if (Kind != RelationKind.ManyToMany)
            throw new KScript.Runtime.KScriptException($"->{method}() links records through a pivot table, and {Where} {Describe()}." +
                (Kind is RelationKind.HasOne or RelationKind.HasMany ? $" Set the {Target.Name}'s field instead, or use ->{Name}()->create(...)." : ""), "Type");
    }

    /// <summary>
    /// Inserts one pivot row per wanted key not yet linked and returns how many were inserted.
    /// Because KeysOf removes duplicates, one call never inserts the same pair twice.
    /// </summary>
    public double Attach(KScript.Runtime.CallContext call, KScript.Runtime.Record owner, object? ids)
    {
        NeedPivot("attach");
        var own = SavedKey(owner, "attach");
        var db = Database.For(call, Owner);
        var has = new HashSet<string>(Linked(call, db, own).Select(KeyText)!, StringComparer.Ordinal);
        double count = 0;
        foreach (var target in KeysOf(call, ids, "attach"))
            if (!has.Contains(KeyText(target)!))
            {
                db.Execute(call.Interpreter, Query.InsertStatement(db.Dialect, Pivot!, new List<(string, SqlExpr)>
                {
                    (PivotOwner!, new SqlValue(own, PivotOwnerColumn)), (PivotTarget!, new SqlValue(target, PivotTargetColumn)),
                }), Pivot!);
                count++;
            }
        // Drops the loaded value under this relation's name, so the owner no longer holds the list
        // from before the change.
        owner.Remove(Name);
        return count;
    }

    /// <summary>
    /// With all set, deletes every pivot row of the owner and ignores ids. Otherwise it deletes
    /// only the listed targets. It returns what Execute reports.
    /// </summary>
    public double Detach(KScript.Runtime.CallContext call, KScript.Runtime.Record owner, object? ids, bool all)
    {
        NeedPivot("detach");
        var own = SavedKey(owner, "detach");
        var db = Database.For(call, Owner);
        var writer = new SqlWriter(db.Dialect).Append("DELETE FROM ").Name(Pivot!).Append(" WHERE ")
            .Expr(new SqlBinary("=", new SqlColumn(PivotOwner!, PivotOwnerColumn), new SqlValue(own, PivotOwnerColumn)), false);
        if (!all) writer.Append(" AND ").Expr(In(new SqlColumn(PivotTarget!, PivotTargetColumn), KeysOf(call, ids, "detach")), false);
        var count = db.Execute(call.Interpreter, writer.Build(), Pivot!);
        owner.Remove(Name);
        return count;
    }

    /// <summary>
    /// Sync makes the links equal to the wanted set, and toggle flips each wanted key. For example,
    /// with {1, 2} linked and {2, 3} wanted, sync attaches 3 and detaches 1, while toggle attaches
    /// 3 and detaches 2.
    /// </summary>
    public Dictionary<string, object?> Sync(KScript.Runtime.CallContext call, KScript.Runtime.Record owner, object? ids, bool toggle = false)
    {
        var method = toggle ? "toggle" : "sync";
        NeedPivot(method);
        var own = SavedKey(owner, method);
        var db = Database.For(call, Owner);
        var wanted = KeysOf(call, ids, method);
        var linked = Linked(call, db, own);
        var have = new HashSet<string>(linked.Select(KeyText)!, StringComparer.Ordinal);
        var wantedText = new HashSet<string>(wanted.Select(KeyText)!, StringComparer.Ordinal);
        var attach = wanted.Where(w => !have.Contains(KeyText(w)!)).ToList();
        var detach = toggle ? wanted.Where(w => have.Contains(KeyText(w)!)).ToList()
            : linked.Where(h => !wantedText.Contains(KeyText(h)!)).ToList();
        // The detach runs before the attach, inside one transaction, so both changes apply
        // together.
        db.InTransaction(call.Interpreter, () =>
        {
            if (detach.Count > 0) Detach(call, owner, detach, false);
            if (attach.Count > 0) Attach(call, owner, attach);
            return true;
        });
        owner.Remove(Name);
        // Reports the key lists that were attached and detached, as computed before the writes.
        return new Dictionary<string, object?>(StringComparer.Ordinal) { ["attached"] = attach, ["detached"] = detach };
    }
}
