using System.Collections;
using System.Data;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Data;

/// <summary>
/// The record half of the ORM: rows loaded into records, and create(), ->save(), ->update(),
/// ->delete() and the rest on a record of a model.
/// </summary>
internal static class Records
{
    /// <summary>What the ORM remembers beside a row: the state of the row in the database.</summary>
    public static RecordState? State(Record record) => record.Tag as RecordState;

    /// <summary>
    /// A database row as the record it is: one field per column that isn't a relation, and
    /// `<count>_count` for any count that was asked for.
    /// </summary>
    public static object? Load(Query query, Dictionary<string, object?> row, CallContext call)
    {
        ModelInfo? model = query.Model;
        // A query without a model gives a plain map.
        if (model is null) return Rows.Map(row);
        var relations = model.Relations;
        var record = new Record(model.Type);
        var state = new RecordState { Exists = true };
        foreach (FieldDefinition field in model.Type.Fields)
        {
            if (field.Computed || relations.ContainsKey(field.Name)) continue;
            Column column = model.Column(field.Name);
            if (row.TryGetValue(field.Name, out object? value))
            {
                object? converted = KScript.Data.Rows.FromDb(value, column, call.Interpreter);
                if (column.Kind == ColumnKind.Json && converted is Dictionary<string, object?> or List<object?>)
                    converted = Typed(call, model, field, converted);
                record[field.Name] = converted;
                // A copy, so editing a list or map in place on the record still shows up as dirty.
                state.Original[field.Name] = Kept(converted);
            }
            else
            {
                // Not added to Original, so Dirty treats this column as unchanged while it stays
                // null.
                record[field.Name] = null;
            }
        }
        foreach (string count in query.Counts.Select(c => c.Name + "_count"))
        {
            // A null count reads as 0.
            if (row.TryGetValue(count, out object? value)) record[count] = value is null ? 0.0 : System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        // Runs after every stored field is set, since computed fields are evaluated from them.
        Compute(call, record);
        record.Tag = state;
        return record;
    }

    /// <summary>A json column's value, shaped by the field's own type, so what is inside it is shaped too.</summary>
    private static object? Typed(CallContext call, ModelInfo model, FieldDefinition field, object value)
    {
        try
        {
            return Shapes.Convert(call.Interpreter, value, field.Type.WithOptional(field.Optional), model.Name + "." + field.Name, model.Type.Closure, model.Type.Module, true);
        }
        catch (KScriptException)
        {
            // A json value that doesn't fit the field's type is kept raw rather than failing the
            // whole load.
            return value;
        }
    }

    /// <summary>Computed fields are exactly that: computed, from the row, every read instead of being stored.</summary>
    internal static void Compute(CallContext call, Record record)
    {
        foreach (FieldDefinition field in record.Type.Fields.Where(f => f.Computed))
        {
            var scope = record.Type.Closure.Child();
            // Every entry is declared, including computed fields already evaluated. A computed
            // field can therefore see those before it in field order, and its own previous value.
            foreach (var kv in record) scope.Declare(kv.Key, kv.Value, isConst: true);
            record[field.Name] = call.Interpreter.EvaluateText(field.ValueText!, scope, record.Type.Module);
        }
    }

    /// <summary>The error for a row that isn't there.</summary>
    public static KScriptException NotFound(ModelInfo? model, string table, object? id)
    {
        string name = model?.Name ?? ("row in " + table);
        // With no model, the key is called id.
        string message = id is null ? $"No {name} matches." : $"There is no {name} with {model?.Key ?? "id"} {Values.ToStr(id)}.";
        return new KScriptException((Wording)message, "ModelNotFound")
        { Fields = { ["model"] = model?.Name ?? table, ["id"] = id } };
    }
    // ------------------------------------------------------------ saving

    /// <summary>
    /// One value new into a field of the model, shaped by the field's own type, so a value that
    /// doesn't fit is a TypeError. A password that is already hashed is kept as it is.
    /// A value that is no field of the model is left for the database to answer.
    /// </summary>
    public static object? Convert(CallContext call, ModelInfo model, string field, object? value)
    {
        FieldDefinition? definition = model.Type.Field(field);
        if (value is BareWord word) value = word.Name;
        // A value for no field, or null, passes through unshaped.
        if (definition is null || value is null) return value;
        if (value is PasswordHash) return value;
        return Shapes.Convert(call.Interpreter, value, definition.Type.WithOptional(definition.Optional),
            model.Name + "." + field, model.Type.Closure, model.Type.Module, true);
    }

    /// <summary>The values a model may take: all of them, or only the ones that aren't guarded.</summary>
    public static Dictionary<string, object?> Fillable(ModelInfo model, Dictionary<string, object?> values)
        => model.Guarded.Count == 0 ? values
                                    : values.Where(kv => !model.Guarded.Contains(kv.Key))
                                            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

    /// <summary>
    /// The owner of a record that belongs to one: `user` or `guest`, from whoever is making it, or
    /// as given when there is no one.
    /// </summary>
    private static void FillOwner(CallContext call, ModelInfo model, Dictionary<string, object?> values, Dictionary<string, object?> fill)
    {
        object? Given(Relation relation)
        {
            // The relation name wins over the foreign key when both are given. A record is reduced
            // to its key.
            object? raw = Values.Unwrap(values.GetValueOrDefault(relation.Name) ?? values.GetValueOrDefault(relation.ForeignKey));
            return raw is Record record ? ModelInfo.KeyOfTarget(relation, record) : raw;
        }

        Relation owner = model.OwnerRelation("user")!;
        Relation visitor = model.OwnerRelation("guest")!;
        object? givenUser = Given(owner);
        object? givenGuest = Given(visitor);
        Owner? current = ModelInfo.CurrentOwner?.Invoke(call, model);

        Owner? owned;
        if (current is not null)
        {
            object? asked = current.Relation == "user" ? givenUser : givenGuest;
            // A signed-in maker may repeat their own key, but naming the other kind of owner, or a
            // different key, is Forbidden.
            if ((current.Relation == "user" ? givenGuest : givenUser) is not null
                || (asked is not null && !SameKey(asked, current.Key)))
                throw new KScriptException((Wording)($"A {model.Name} gets its owner from who is making it, so it can't be made for someone else. Leave {owner.Name} and {visitor.Name} out."), "Forbidden");
            owned = current;
        }
        else if (givenUser is not null && givenGuest is not null)
        {
            throw new KScriptException((Wording)($"A {model.Name} belongs to a user or a guest, not both. Give {owner.Name}: or {visitor.Name}:."), "Argument");
        }
        else if (givenUser is not null || givenGuest is not null)
        {
            owned = new Owner(givenUser is not null ? "user" : "guest", givenUser ?? givenGuest);
        }
        else
        {
            throw new KScriptException((Wording)($"A new {model.Name} needs an owner, and there is no one signed in and no guest here. Outside a request, name one: {model.Name}->create({owner.Name}: $user, ...)."), "Unauthorized");
        }

        // Both relation names are dropped, and the foreign key of the kind not owning is forced to
        // null. A value given for it can't survive.
        foreach (Relation relation in new[] { owner, visitor })
        {
            fill.Remove(relation.Name);
            fill[relation.ForeignKey] = relation.Name == owned.Relation ? owned.Key : null;
        }
        // Runs inside Prepare, so ->new() for a guest already writes the guest row even if the
        // record is never saved.
        if (owned.Relation == "guest") StoreGuest(call, visitor.Target, owned.Key);
    }

    /// <summary>A guest is remembered the first time it makes something, and never again.</summary>
    private static void StoreGuest(CallContext call, ModelInfo guests, object? key)
    {
        var existing = new Query(Database.For(call, guests), guests.Table, guests);
        // Checks by counting before inserting. A guest key that is already stored is not inserted
        // again.
        if (existing.And(existing.Equalities([new KeyValuePair<string, object?>(guests.Key, key)], "create")).Count(call) > 0)
            return;
        // Not fillable-filtered, so the key goes in even if the guest model guards it.
        Insert(call, guests, Prepare(call, guests, new Dictionary<string, object?>(StringComparer.Ordinal) { [guests.Key] = key }, fillable: false));
    }

    /// <summary>
    /// Compares the text from Values.ToStr ordinally. Values of different types match whenever that
    /// text is equal.
    /// </summary>
    private static bool SameKey(object? a, object? b) => string.Equals(Values.ToStr(Values.Unwrap(a)), Values.ToStr(Values.Unwrap(b)), StringComparison.Ordinal);

    /// <summary>Is a value the row this record is? Same model and same key is all there is to it.</summary>
    internal static bool IsSame(Record record, object? other)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        object? key = record.GetValueOrDefault(model.Key);
        other = Values.Unwrap(other);
        // A record without a key is never the same as anything, not even itself.
        if (key is null || other is null) return false;
        // The same key from another table is a different row.
        return other is Record asked
            ? ModelInfo.Of(asked)?.Table == model.Table && SameKey(asked.GetValueOrDefault(model.Key), key)
            : SameKey(other, key);
    }

    /// <summary>Is this one of the fields a record's owner is?</summary>
    internal static bool ChangesOwner(ModelInfo model, string field)
        => model.IsOwned && new[] { "user", "guest" }.Any(name => field == name || model.Relation(name)?.ForeignKey == field);

    /// <summary>
    /// Is the owner being set to the owner the row already has? An owner is set when the record is
    /// made and never again, but setting it to what it already is - the same user, or both empty - isn't a change.
    /// </summary>
    private static bool SameOwner(ModelInfo model, Record record, string field, object? value)
    {
        // First throws when nothing matches. ChangesOwner has already established that the field
        // is an owner relation or its foreign key.
        Relation relation = model.Relation(field) ?? model.Relations.Values.First(x => x.ForeignKey == field);
        object? target = Values.Unwrap(value);
        object? key = target is Record r ? ModelInfo.KeyOfTarget(relation, r) : target;
        object? current = record.GetValueOrDefault(relation.ForeignKey);
        // Both empty counts as the same. Otherwise both must have a key, and the keys must match.
        return key is null ? current is null : current is not null && SameKey(key, current);
    }

    internal static KScriptException OwnerIsFixed(ModelInfo model) => new((Wording)($"Whose a {model.Name} is ({"user"} or {"guest"}) is set when the record is made and can't be changed."), "Forbidden");

    /// <summary>A record new from a map of its fields: `User->create(name: "ada", ...)`.</summary>
    public static Record Create(CallContext call, ModelInfo model, Dictionary<string, object?> values, bool fillable = true, bool save = true)
    {
        Record record = Prepare(call, model, values, fillable);
        return save ? Save(call, record) : record;
    }

    /// <summary>
    /// A new record with its fillable values put in, its belongs-to relations connected, and its
    /// defaults set, but not yet saved: `User->new(name: "ada")`.
    /// </summary>
    internal static Record Prepare(CallContext call, ModelInfo model, Dictionary<string, object?> values, bool fillable = true)
    {
        var fill = (fillable ? Fillable(model, values) : values)
            .ToDictionary(kv => kv.Key, kv => kv.Value is BareWord w ? w.Name : kv.Value, StringComparer.Ordinal);
        // Gets the unfiltered values, so an owner given under a guarded name is still seen and
        // checked.
        if (model.IsOwned) FillOwner(call, model, values, fill);
        foreach (Relation relation in model.Relations.Values.Where(r => r.Kind == RelationKind.BelongsTo))
        {
            // Only a record is turned into a key. A bare key given under the relation name is left
            // for Link to remove.
            if (fill.GetValueOrDefault(relation.Name) is Record owner)
            {
                if (owner.Type.Name != relation.Target.Name) throw new KScriptException((Wording)($"{model.Name}.{relation.Name} needs a {relation.Target.Name}, but got a {owner.Type.Name}."), "Type");
                fill[relation.ForeignKey] = ModelInfo.KeyOfTarget(relation, owner);
                fill.Remove(relation.Name);
            }
        }
        // The model's parent shape builds the record: each value is shaped by its field's type.
        var record = (Record)Shapes.MapAs(call.Interpreter, fill, model.Type, "The " + model.Name)!;
        Link(model, record);
        return record;
    }

    /// <summary>
    /// The relations a record carried along: a belongs-to sets its foreign key; any other relation
    /// with a value can't be saved with the record.
    /// </summary>
    internal static void Link(ModelInfo model, Record record)
    {
        foreach (Relation relation in model.Relations.Values)
        {
            object? satisfied = record.GetValueOrDefault(relation.Name);
            if (relation.Kind == RelationKind.BelongsTo && satisfied is Record owned)
            {
                record[relation.ForeignKey] = ModelInfo.KeyOfTarget(relation, owned);
                continue;
            }
            // An empty list or null is allowed and simply removed from the record.
            if (satisfied is Record || satisfied is List<object?> { Count: > 0 })
                throw new KScriptException((Wording)($"{relation.Where} {relation.Describe()}, so it isn't saved with the {model.Name}. Save the {model.Name}, then add to it with ->{relation.Name}()->create(...)" + (relation.Kind == RelationKind.ManyToMany ? " or ->" + relation.Name + "()->attach(...)." : ".")), "Type");
            // The relation's own entry never reaches the columns; only the foreign key is stored.
            record.Remove(relation.Name);
        }
    }

    /// <summary>INSERT one record and take its key back.</summary>
    internal static void Insert(CallContext call, ModelInfo model, Record record)
    {
        var values = InsertValues(model, record);
        Database database = Database.For(call, model);
        Column key = model.KeyColumn;
        // The key the database returns replaces whatever the record held.
        record[key.Name] = KScript.Data.Rows.FromDb(database.Insert(call.Interpreter, model.Table, values, key), key, call.Interpreter);
        // After stamping and hashing, so the remembered values match what was written.
        Remember(record);
    }

    /// <summary>The columns a record has a value for, and stamps its timestamps.</summary>
    internal static List<(string, SqlExpr)> InsertValues(ModelInfo model, Record record)
    {
        // Required belongs-to keys are checked before anything is stamped or hashed.
        foreach (Relation relation in model.Relations.Values.Where(r => r.Kind == RelationKind.BelongsTo && !r.Optional))
        {
            if (record.GetValueOrDefault(relation.ForeignKey) is null)
                throw new KScriptException((Wording)($"A {model.Name} needs its {relation.Name} (a {relation.Target.Name}): give {relation.Name}: ${ModelInfo.Snake(relation.Target.Name)} or {relation.ForeignKey}, or make it optional with {relation.Name}?: {relation.Target.Name}."), "Shape");
        }
        DateTime now = Rows.Clock();
        if (model.Timestamps)
        {
            // Stamps only empty timestamps, so values given by the caller are kept.
            if (record.GetValueOrDefault("created_at") is null) record["created_at"] = now;
            if (record.GetValueOrDefault("updated_at") is null) record["updated_at"] = now;
        }
        // Hashed before the values are collected, so the SQL and the record both hold the hash.
        HashPasswords(model, record);
        var values = new List<(string, SqlExpr)>();
        foreach (Column column in model.Columns)
        {
            object? value = record.GetValueOrDefault(column.Name);
            // An empty auto-increment key is left out for the database to assign. A key given
            // explicitly is inserted as is.
            if (column.AutoIncrement && value is null) continue;
            values.Add((column.Name, new SqlValue(value, column)));
        }
        return values;
    }

    /// <summary>A password col is hashed when the record is saved.</summary>
    private static void HashPasswords(ModelInfo model, Record record)
    {
        foreach (Column column in model.Columns.Where(c => c.Kind == ColumnKind.Password))
            if (Values.Unwrap(record.GetValueOrDefault(column.Name)) is PasswordValue password)
                record[column.Name] = new PasswordHash(password.Hash(password.Algorithm));
    }

    private static void Remember(Record record)
    {
        // Reuses any existing state, so its other members survive.
        RecordState state = State(record) ?? new RecordState();
        state.Exists = true;
        ModelInfo? model = ModelInfo.Of(record);
        // Computed fields are never remembered. Non-column entries such as counts are stored
        // without copying.
        state.Original = record.Where(kv => record.Type.Field(kv.Key) is { Computed: false })
                               .ToDictionary(kv => kv.Key, kv => model?.Column(kv.Key) is not null ? Kept(kv.Value) : kv.Value, StringComparer.Ordinal);
        record.Tag = state;
    }

    /// <summary>A copy of a value's lists and maps, so changing the record's doesn't change what was remembered.</summary>
    private static object? Kept(object? value) => value switch
    {
        List<object?> list => list.Select(Kept).ToList(),
        Dictionary<string, object?> map => map.ToDictionary(kv => kv.Key, kv => Kept(kv.Value), StringComparer.Ordinal),
        _ => value
    };

    // ------------------------------------------------------------ dirty tracking

    /// <summary>The columns whose value changed since the row was last read or saved.</summary>
    public static List<string> Dirty(ModelInfo model, Record record)
    {
        RecordState? state = State(record);
        var dirty = new List<string>();
        foreach (Column column in model.Columns)
        {
            object? now = record.GetValueOrDefault(column.Name);
            // A record never saved has every non-null column dirty.
            if (state is null || !state.Exists)
            {
                if (now is not null) dirty.Add(column.Name);
                continue;
            }
            // A column the row was loaded without has no remembered value. It counts as changed
            // only once it holds something non-null.
            if (!state.Original.TryGetValue(column.Name, out object? then)) { if (now is not null) dirty.Add(column.Name); continue; }
            if (!Same(then, now)) dirty.Add(column.Name);
        }
        return dirty;
    }

    private static bool Same(object? a, object? b)
    {
        // A plain password never equals anything, so it is always dirty and always rewritten as a
        // hash. Hashes compare with Equals, not StrictEquals.
        if (a is PasswordValue || b is PasswordValue) return false;
        if (a is PasswordHash || b is PasswordHash) return Equals(a, b);
        return Values.StrictEquals(a, b);
    }

    // ------------------------------------------------------------ save / update / delete

    /// <summary>`User->save()`: INSERTs a record that was made by hand, UPDATEs one that came from find().</summary>
    public static Record Save(CallContext call, Record record)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        return Hooked(call, model, () =>
        {
            // Decided before any hook or write runs, because Write marks the record as existing.
            // Checking afterwards would never fire created.
            bool inserting = State(record) is not { Exists: true };
            ModelHooks.Run(call, record, "saving");
            if (inserting) ModelHooks.Run(call, record, "creating");
            Write(call, model, record);
            if (inserting) ModelHooks.Run(call, record, "created");
            ModelHooks.Run(call, record, "saved");
            return record;
        });
    }

    /// <summary>
    /// A model with an `after` hook saves inside a transaction, so a hook that throws takes the
    /// save back with it.
    /// </summary>
    private static T Hooked<T>(CallContext call, ModelInfo model, Func<T> work)
    {
        // Without after hooks there is no transaction, and a failing hook leaves earlier writes in
        // place.
        if (!ModelHooks.HasAfterHooks(model.Type)) return work();
        return Database.For(call, model).InTransaction(call.Interpreter, work);
    }

    private static Record Write(CallContext call, ModelInfo model, Record record)
    {
        if (State(record) is not { Exists: true })
        {
            Link(model, record);
            Insert(call, model, record);
            return record;
        }
        var dirty = Dirty(model, record);
        // With nothing dirty there is no UPDATE, no updated_at stamp, and no recompute or
        // Remember. Saving an unchanged record touches nothing.
        if (dirty.Count == 0) return record;                   // nothing changed, nothing to write
        // Stamps only when something else changed. A caller's own updated_at, as set by touch(),
        // is left as given.
        if (model.Timestamps && !dirty.Contains("updated_at")) { record["updated_at"] = Rows.Clock(); dirty.Add("updated_at"); }
        HashPasswords(model, record);
        Database database = Database.For(call, model);
        var writer = new SqlWriter(database.Dialect).Append("UPDATE ").Name(model.Table).Append(" SET ");
        for (int i = 0; i < dirty.Count; i++)
        {
            if (i > 0) writer.Append(", ");
            writer.Name(dirty[i]).Append(" = ").Expr(new SqlValue(record.GetValueOrDefault(dirty[i]), model.Column(dirty[i])), false);
        }
        Column key = model.KeyColumn;
        // The WHERE uses the key as it was last read or saved, not the record's current key. If
        // the key field itself was changed, this UPDATE still finds the old row and moves it to
        // the new key. The current key is used only when nothing was remembered.
        writer.Append(" WHERE ").Expr(new SqlBinary("=", new SqlColumn(key.Name, key), new SqlValue(State(record)!.Original.GetValueOrDefault(key.Name) ?? record[key.Name], key)), false);
        database.Execute(call.Interpreter, writer.Build(), model.Table);
        // Recomputed from the written values, then remembered, so the record is clean afterwards.
        Compute(call, record);
        Remember(record);
        return record;
    }

    /// <summary>`user->update(name: "ada")`: change some fields of the record and save them.</summary>
    public static Record Update(CallContext call, Record record, IEnumerable<KeyValuePair<string, object?>> values)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        foreach (var kv in values)
        {
            // Checked before the guarded filter, so changing a guarded owner field still throws
            // rather than being skipped.
            if (ChangesOwner(model, kv.Key) && !SameOwner(model, record, kv.Key, kv.Value)) throw OwnerIsFixed(model);
            // Guarded fields are skipped without an error.
            if (!model.Guarded.Contains(kv.Key))
            {
                if (model.Type.Field(kv.Key) is null) model.Need(kv.Key, " for ->update()");
                record.Set(call.Interpreter, kv.Key, kv.Value is BareWord w ? w.Name : kv.Value);
            }
        }
        return Save(call, record);
    }

    /// <summary>
    /// The query for the row a record is. A record that was never saved isn't in the database yet,
    /// and says so.
    /// </summary>
    private static Query ThisRow(CallContext call, ModelInfo model, Record record)
    {
        RecordState? state = State(record);
        if (state is not { Exists: true })
            throw new KScriptException((Wording)($"This {model.Name} hasn't been saved, so it isn't in the database yet. Call ->save() first."), "Value");
        // Includes soft-deleted rows, so restore and force delete still find them.
        return new Query(Database.For(call, model), model.Table, model)
            .WithTrashed("with")
            .ById(state.Original.GetValueOrDefault(model.Key) ?? record[model.Key]);
    }

    /// <summary>`user->delete()`: a soft delete when the model says so, a DELETE otherwise.</summary>
    public static bool Delete(CallContext call, Record record, bool force)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        // Built before the transaction, so an unsaved record throws before any hook runs.
        Query query = ThisRow(call, model, record);
        return Hooked(call, model, () =>
        {
            ModelHooks.Run(call, record, "deleting");
            bool removed;
            if (model.SoftDeletes && !force)
            {
                // The soft delete goes through Write, not Save. saving and saved hooks don't run,
                // and updated_at is stamped as well.
                record["deleted_at"] = Rows.Clock();
                Write(call, model, record);
                removed = true;
            }
            else
            {
                removed = query.Delete(call, true) > 0;
                // A later save() inserts the record again.
                State(record)!.Exists = false;
            }
            ModelHooks.Run(call, record, "deleted");
            return removed;
        });
    }

    /// <summary>`user->restore()`: a soft deleted row back.</summary>
    public static Record Restore(CallContext call, Record record)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        if (!model.SoftDeletes) throw new KScriptException((Wording)($"->restore() is for models that extend SoftDeletes, and {model.Name} doesn't."), "Argument");
        // Called only to reject an unsaved record; the query itself is unused.
        ThisRow(call, model, record);
        record["deleted_at"] = null;
        return Save(call, record);
    }

    /// <summary>`user->increment("uses", 2)` or `user->decrement("uses", 2)`: done in the database, then read back into the record.</summary>
    public static Record Increment(CallContext call, Record record, string field, double by, string method)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        Query query = ThisRow(call, model, record);
        // Only the field and updated_at are read back. Other unsaved edits on the record stay
        // dirty.
        query.Increment(call, field, by, method);
        // What the database now says about the row the record is, so the record agrees with it.
        if (query.First(call) is Record row)
        {
            foreach (string name in model.Timestamps ? new[] { field, "updated_at" } : new[] { field })
            {
                record[name] = row.GetValueOrDefault(name);
                // Remembered as well, so the value just read isn't dirty.
                State(record)!.Original[name] = Kept(record[name]);
            }
            Compute(call, record);
        }
        return record;
    }

    /// <summary>`user->touch()`: the row's updated_at to now, and nothing else.</summary>
    public static Record Touch(CallContext call, Record record)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        if (!model.Timestamps) throw new KScriptException((Wording)($"->touch() sets updated_at, and {model.Name} doesn't extend Timestamps."), "Argument");
        // Called only to reject an unsaved record.
        ThisRow(call, model, record);
        record["updated_at"] = Rows.Clock();
        return Save(call, record);
    }

    /// <summary>`user->replicate()`: a new record with the same fields, the keys and the stamps left out.</summary>
    public static Record Replicate(CallContext call, Record record, IReadOnlyList<string> except)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        foreach (string name in except) model.Need(name, " for ->replicate()");
        var skip = new HashSet<string>(StringComparer.Ordinal) { model.Key, "created_at", "updated_at", "deleted_at" };
        var replaced = new List<string>();        // except names with no default are emptied; the rest get their default
        foreach (string name in except)
        {
            FieldDefinition? field = model.Type.Field(name);
            // A field with a default is left out so the default fills it. One without a default is
            // copied so the shape passes, then emptied. A name that is no field is just skipped.
            if (field is not null && !field.HasDefault) replaced.Add(name);
            else skip.Add(name);
        }
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        var passwords = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (Column column in model.Columns.Where(c => !skip.Contains(c.Name)))
        {
            object? kept = Kept(record.GetValueOrDefault(column.Name));
            if (kept is PasswordHash) passwords[column.Name] = kept;
            else values[column.Name] = kept;
        }
        foreach (string name in passwords.Keys)   // a random stand-in passes the shape; the hash is put back after
            values[name] = System.Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // Unfiltered, so guarded fields are copied. For an owned model the owner still goes
        // through FillOwner's rules.
        Record copy = Prepare(call, model, values, fillable: false);
        foreach (var kv in passwords) copy[kv.Key] = kv.Value;
        // Emptied after Prepare so the shape check saw a value.
        foreach (string name in replaced) copy[name] = null;
        // The copy is not saved.
        return copy;
    }

    /// <summary>The row as it is in the database now: `user->fresh()`.</summary>
    public static object? Fresh(CallContext call, Record record)
    {
        ModelInfo model = ModelInfo.Of(record)!;
        // Returns a new record, or null if the row is gone. This record is unchanged.
        return ThisRow(call, model, record).First(call);
    }
}
