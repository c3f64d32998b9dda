using System.Globalization;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Data;

/// <summary>
/// A model with an interpreter of its own: each command loads its project's model files once, then reads and writes
/// records. One load and a lock per command — no connection pool to serve parallel users.
/// </summary>
public sealed class ModelStore
{
    private readonly Interpreter interpreter;
    private readonly Module module;
    private readonly ModelInfo model;
    /// <summary>
    /// A single interpreter and connection serve every command, so every public read and write
    /// takes this lock.
    /// </summary>
    private readonly object gate = new();

    private ModelStore(Interpreter interpreter, Module module, ModelInfo model)
    {
        this.interpreter = interpreter;
        this.module = module;
        this.model = model;
    }

    /// <summary>
    /// Loads the model named <paramref name="name"/>: the local file (models win over packages), or a package's
    /// replaceable model file.
    /// </summary>
    public static ModelStore Load(KScriptHost host, string folder, string name, string what)
    {
        var project = ProjectConfig.FindAndLoad(folder);
        string? local = ProjectConfig.ModelFileFor(project.ModelFiles(), name);
        var options = new InterpreterOptions();
        options.DefaultPackages.AddRange(project.Packages);
        var interpreter = new Interpreter(host, options: options);
        // Package sources are searched only when there is no local model file, so a local file
        // always wins.
        PackageSource? packaged = local == null
            ? interpreter.Packages.LoadAll().SelectMany(p => p.Sources)
                .FirstOrDefault(s => s.Replaceable && ProjectConfig.ModelFileFor([s.FileName], name) != null)
            : null;
        if (local == null && packaged == null)
            throw new KScriptException($"{what} is {name}, but there is no {name} model in {project.PathFor("models")}. Make one with kscript make model {name}, or publish one a package ships with kscript publish.", "Config");
        // A packaged model is loaded by a one-line import under a path in the project folder named
        // after the source.
        var module = local != null ? interpreter.Load(local) : interpreter.LoadText($"import {packaged!.Package}\n", Path.Combine(project.Directory, "kscript-" + packaged.Name + ".kscript"));
        // Runs the module so its model declarations exist before DeclaredBy reads them.
        interpreter.RunModule(module);
        ModelInfo? model = ModelInfo.DeclaredBy(interpreter).FirstOrDefault(m => m.Name == name);
        if (model == null) throw new KScriptException($"{what} is {name}, but {Path.GetFileName(local)} doesn't declare a model called {name}.", "Config");
        return new ModelStore(interpreter, module, model);
    }

    public string Name => model.Name;
    public string Key => model.Key;
    /// <summary>What a create accepts, and what a form shows: the key and the stamps are neither.</summary>
    public IReadOnlyList<string> Fields => model.Columns.Select(c => c.Name).Where(c => c != model.Key && c != "created_at" && c != "updated_at" && c != "deleted_at").ToList();
    public bool Has(string field) => model.Column(field) != null;
    /// <summary>Whether a create must set the field — what a form asks for before rows are validated or saved.</summary>
    public bool Requires(string field) => model.Type.Field(field) is { Optional: false };
    /// <summary>The model's password column, if it has one.</summary>
    public string? PasswordField => model.Columns.FirstOrDefault(c => c.Kind == ColumnKind.Password)?.Name;

    /// <summary>
    /// Each command gets a fresh context over the module's globals.
    /// </summary>
    private CallContext Call(string name) => new(interpreter, name, [], null, module.Globals, module);
    private Query Rows() => new(Database.For(Call("query"), model), model.Table, model);

    /// <summary>Work against this model's connection, one command at a time.</summary>
    private T Locked<T>(Func<T> work) { lock (gate) return work(); }

    /// <summary>The record with this key, or none if there is none.</summary>
    public Record? Find(string key) => Locked(() =>
    {
        object? id = key;
        if (model.KeyColumn.Kind == ColumnKind.Integer)
        {
            // NumberStyles.None accepts digits only: "-1", "+5", " 5" and values too large for a
            // long return null without a query. "42" becomes 42.0.
            if (!long.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out long number)) return null;
            id = (double)number;
        }
        return (Record?)Rows().ById(id).First(Call("find"));
    });

    public Record? FindBy(string field, object? value) =>
        Locked(() => { var rows = Rows(); return (Record?)rows.And(rows.Equalities([new(field, value)], "where")).First(Call("find")); });

    public List<Record> All() => Locked(() => { var rows = Rows(); return rows.OrderBy(rows.ColumnNamed(model.Key, " for ->all()"), false).Get(Call("all")).Cast<Record>().ToList(); });

    public int Count() => Locked(() => (int)Rows().Count(Call("count")));

    /// <summary>Inserts one record from the fields a request asked for.</summary>
    public Record Create(Dictionary<string, object?> values) => Locked(() => { CallContext call = Call("create");
        // Hashed passwords are swapped for 32 random bytes in Base64 (44 characters) during shape
        // mapping, so MapAs sees plain text.
        var secrets = values.Where(kv => kv.Value is PasswordHash).ToList();
        // A copy, so the caller's dictionary keeps its PasswordHash values.
        var open = new Dictionary<string, object?>(values, StringComparer.Ordinal);
        foreach (var secret in secrets) open[secret.Key] = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        Record record = (Record)Shapes.MapAs(interpreter, open, model.Type, "The " + model.Name);
        // The wrapped hashes go back onto the record before the save, so the random placeholders
        // are never stored.
        foreach (var secret in secrets) record[secret.Key] = secret.Value;
        return Records.Save(call, record); });

    /// <summary>
    /// Replaces a record's fields with the request's and writes them — or raises the record's validation failure,
    /// leaving the stored row untouched.
    /// </summary>
    public Record Update(Record record, IEnumerable<KeyValuePair<string, object?>> values) => Locked(() => { CallContext call = Call("update");
        foreach (var pair in values)
        {
            // Hashes skip Set and are assigned as they are; every other value goes through the
            // interpreter's Set.
            if (pair.Value is PasswordHash)
                record[pair.Key] = pair.Value;
            else
                record.Set(interpreter, pair.Key, pair.Value);
        }
        return Records.Save(call, record); });

    internal void CheckFormFields(string owner, IReadOnlySet<string> fields)
    {
        // The owner column must hold an ID type a user ID string can be compared against.
        if (model.Column(owner)?.Kind is not (ColumnKind.Integer or ColumnKind.Text or ColumnKind.Uuid)) throw new KScriptException($"{Name}.{owner} must be a stored user ID field for a model form.", "Config");
        foreach (string field in fields)
        {
            Column? column = model.Column(field);
            // Keys, references, passwords, the owner, timestamps, hidden and guarded columns can
            // never be set by a form.
            if (column == null || column.IsKey || column.References != null || column.Kind == ColumnKind.Password
                || field == owner || field is "created_at" or "updated_at" or "deleted_at" || model.Hidden.Contains(field) || model.Guarded.Contains(field))
                throw new KScriptException($"{Name}.{field} cannot be exposed through a model form.", "Config");
        }
    }
    public bool UpdateOwned(string key, string owner, string userId, IReadOnlySet<string> fields, Dictionary<string, object?> input) => Locked(() => {
        CheckFormFields(owner, fields);
        // The input may be any non-empty subset of the allowed fields. Unexpected names throw
        // before the key is checked.
        if (input.Count == 0 || input.Keys.Any(k => !fields.Contains(k))) throw new KScriptException("The form contained missing or unexpected fields.", "Validation");
        // An empty key or user ID means no row and no query.
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(userId)) return false;
        CallContext call = Call("model form");
        Query rows = Rows().ById(key);
        rows = rows.And(rows.Equalities([KeyValuePair.Create(owner, (object?)userId)], "model form"));
        return rows.Database.InTransaction(interpreter, () => {
            // The row is read under a lock and its owner and key are compared again as strings. A
            // missing row and another user's row both return false.
            if (rows.Locking("update", skip: false).First(call) is not Record record || Values.ToStr(record[owner]) != userId || Values.ToStr(record[Key]) != key) return false;
            Dictionary<string, object?> converted = new(StringComparer.Ordinal);
            foreach ((string name, object? value) in input)
            {
                FieldDefinition field = model.Type.Field(name)!;
                // Values go onto the record so validators see them, and into converted, which
                // holds the only columns written.
                converted[name] = record[name] = Shapes.Convert(interpreter, value, field.Type.WithOptional(field.Optional), Name + "." + name, model.Type.Closure, model.Type.Module);
            }
            if (model.Type.Validators.Count > 0)
            {
                // Computed fields are refreshed before validation. Only the first failure is
                // raised, before anything is written.
                Records.Compute(call, record);
                List<string> failures = Shapes.Failures(interpreter, record);
                if (failures.Count > 0) throw new KScriptException(Name + " " + failures[0] + ".", "Validation");
            }
            rows.Update(call, converted, converted: true);
            return true;
        });
    });
    /// <summary>
    /// force: true is passed to Records.Delete, so this is not a soft delete.
    /// </summary>
    public bool Delete(Record record) => Locked(() => Records.Delete(Call("delete"), record, force: true));

    /// <summary>Wraps already-hashed text so a save stores it exactly as it is.</summary>
    public static object Hash(string stored) => new PasswordHash(stored);
    public static string? HashOf(object? value) => (value as PasswordHash)?.Stored;
}
