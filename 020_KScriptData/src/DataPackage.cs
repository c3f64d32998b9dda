/*
 * Registers the KScript.Data package: the <model> and <transaction> elements, the $db variable,
 * the @db, @sql and @queries commands, and the methods on models, queries, grouped queries,
 * relation queries, records, password hashes and databases. Query methods are kept in QueryMethod
 * tables and registered in loops. A call on a model goes through QueryOf, which starts a new Query
 * on the model's table, while a call on a query works on that query. Helpers such as Word,
 * Conditions, ValuesOf, KeyFor and Count turn script values into column names, SQL conditions,
 * value maps, keys and whole numbers, and throw KScriptException with a kind such as "Argument"
 * when they can't. Raw SQL goes through Bind, which sends each { } hole as bound parameters rather
 * than SQL text. Register's call order matters, because methods registered before its role loop
 * all get the Records role.
 */
using System.Text;
using KScript.Runtime;

namespace KScript.Data;

/// <summary>
/// Databases: models, a query builder, transactions and raw SQL. With no config the
/// database is SQLite in data/app.sqlite in the project folder.
/// </summary>
public sealed class DataPackage : KScriptPackage
{
    /// <summary>The default database file, when nothing is configured.</summary>
    public const string DefaultDatabaseFile = "data/app.sqlite";

    /// <summary>Database files a local tool will actually use for a project folder.</summary>
    public static IEnumerable<string> LocalDatabaseFiles(string folder) =>
        DatabaseSettings.LocalFiles(folder, null);

    /// <summary>
    /// Same as the public overload, but passes the project's config on to
    /// DatabaseSettings.LocalFiles instead of null.
    /// </summary>
    internal static IEnumerable<string> LocalDatabaseFiles(string folder, ConfigValue config) =>
        DatabaseSettings.LocalFiles(folder, config);

    /// <inheritdoc/>
    public override string Name => "KScript.Data";

    /// <inheritdoc/>
    public override string Description =>
        "Databases: models, a query builder, transactions and raw SQL, on SQLite, Postgres, MySQL and MariaDB.";

    // Setups the examples build on.
    private const string Tasks = """
        <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
        <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>

        """;

    /// <summary>
    /// Setup for the relation examples: an Author with a list of posts, a Post that points back to
    /// its author, both tables, and two posts for one author. The same text opens the "with",
    /// "with_count", "query-&gt;create" and "record-&gt;load" examples below.
    /// </summary>
    private const string Authors = """
        <model name="Author" fields="name: string, posts: Post[]" />
        <model name="Post" fields="title: string, published: bool = false, author: Author" />
        <do>$db->create_table(Author); $db->create_table(Post)</do>
        <let name="ada" value="Author->create(name: 'Ada')" />
        <do>Post->create(title: 'Notes', published: true, author: $ada); Post->create(title: 'Draft', author: $ada)</do>

        """;

    /// <summary>
    /// Setup for the many to many examples: Post and Tag each list the other, and one post and two
    /// tags are saved but not linked. The attach, detach, sync and toggle examples start with the
    /// same text.
    /// </summary>
    private const string Tags = """
        <model name="Post" fields="title: string, tags: Tag[]" />
        <model name="Tag" fields="name: string, posts: Post[]" />
        <do>$db->create_table(Post); $db->create_table(Tag)</do>
        <let name="post" value="Post->create(title: 'Hello')" />
        <let name="news" value="Tag->create(name: 'news')" />
        <let name="tips" value="Tag->create(name: 'tips')" />

        """;

    /// <summary>
    /// Setup for the password examples: an Account with a password field, saved once so that its
    /// password is stored as a hash that -&gt;verify() and -&gt;needs_rehash() can be called on.
    /// </summary>
    private const string Accounts = """
        <model name="Account" fields="email: email, password: password" />
        <do>$db->create_table(Account)</do>
        <let name="account" value="Account->create(email: 'joan@example.com', password: 'correct horse')" />

        """;

    /// <summary>
    /// Reads a script embedded in this assembly as a manifest resource named
    /// "KScript.Data.Sources." followed by the file name. If the resource is missing, the stream is
    /// null and an InvalidOperationException names the script, so a packaging mistake shows up at
    /// registration rather than as an empty source.
    /// </summary>
    private static string Embedded(string name)
    {
        using Stream stream = typeof(DataPackage).Assembly.GetManifestResourceStream(
            "KScript.Data.Sources." + name) ?? throw new InvalidOperationException(
                "KScript.Data is missing its script " + name + ".");
        using StreamReader reader = new(stream);
        // The using declarations dispose the reader and the stream when the method returns, after
        // the whole text has been read.
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Registration order: first the database check hook, then the model element, query, record and
    /// database methods, then the migration elements. The role loop then tags everything registered
    /// so far, and only after that come the examples and the two embedded scripts, which the loop
    /// must not touch.
    /// </summary>
    protected override void Register(KScriptPackage.PackageBuilder p)
    {
        // Sets TypeRules' database check to this package's request rule. The assignment goes to a
        // static member, so it is shared by everything that reads TypeRules.DatabaseCheck, and a
        // later assignment replaces it.
        TypeRules.DatabaseCheck = RequestRules.Check;
        // The <model> element and its attributes, checked against the lexicon's model settings
        // before the element is registered.
        RegisterModel(p);
        // Query methods on <model>, <query> and <grouped_query>, plus the relation-only methods on
        // <query> and the model-only methods on <model>.
        RegisterQueries(p);
        // Record methods such as save, update, delete and load, and the two password_hash methods.
        RegisterRecords(p);
        // The $db variable, the @db, @sql and @queries commands, the <transaction> element and the
        // database methods and fields.
        RegisterDatabase(p);
        // Registered before the role loop that follows, so the migration elements' methods also
        // end up with the Records role.
        Migrations.MigrationElements.Register(p);

        // Every method registered so far gets the Records role, including the migration elements'
        // methods. Anything registered after this loop keeps its own role, so the order of these
        // calls matters.
        foreach (var method in p.Methods)
            method.Role = Metadata.CallableRole.Records;

        // Examples attach hover text to names registered earlier; they come after the role loop
        // because they aren't methods that need a role.
        RegisterExamples(p);
        // The attribute descriptions for timestamps and soft_deletes say that only KScript.Data's
        // own script sets them; these two embedded scripts are that script, added as package
        // sources after everything else.
        p.Source("timestamps.kscript", Embedded("timestamps.kscript"), false);
        p.Source("soft-deletes.kscript", Embedded("soft-deletes.kscript"), false);
    }

    // --- model -------------------------------------------------------------------------

    private static void RegisterModel(KScriptPackage.PackageBuilder p)
    {
        // The lexicon's list of model settings. The loop below checks that each one has an
        // attribute here of a matching form, so the grammar and the hover help can't drift apart
        // unnoticed.
        var settings = Syntax.Grammar.Lexicon.ModelSettings;

        // The attributes shown for <model>. The Type strings, such as "Self.fields" or
        // "(Self.fields|Self.fields[])[]", describe what a value may name relative to the model
        // being declared; "drop|keep|error" lists the only choices for extra.
        var attributes = new List<Metadata.AttributeInfo>
        {
            new("name", Metadata.AttributeKind.TypeName,
                "The model's name, such as User: User->where(...) queries it, and its records have its " +
                "fields.", true),
            new("fields", Metadata.AttributeKind.Fields,
                "A short model's fields on one line: `name: string, email: email`. Bigger models list " +
                "one <field> per line."),
            new("with", Metadata.AttributeKind.TypeNames,
                "The record types, models and mixins this model extends, in order."),
            new("mixin", Metadata.AttributeKind.Flag,
                "Declares reusable fields, methods and options for other models. A mixin has no table."),
            new("auto_create", Metadata.AttributeKind.Flag,
                "Creates this model's table and indexes on first use if the table is missing."),
            new("table", Metadata.AttributeKind.Text,
                "The table its records are kept in. Default: the plural of the name in snake case " +
                "(User is users, BlogPost blog_posts)."),
            new("connection", Metadata.AttributeKind.Text,
                "The database connection, from database.connections in your config. " +
                "Default: the default connection (main)."),
            new("key", Metadata.AttributeKind.Text,
                "The field that is the key. Default: id, an int the database numbers, " +
                "added when the model doesn't declare it.") { Type = "Self.fields" },
            new("timestamps", Metadata.AttributeKind.Flag,
                "Retired: extend the Timestamps mixin instead. Only KScript.Data's own script, which " +
                "declares the mixin, sets it."),
            new("soft_deletes", Metadata.AttributeKind.Flag,
                "Retired: extend the SoftDeletes mixin instead. Only KScript.Data's own script, which " +
                "declares the mixin, sets it."),
            new("unique", Metadata.AttributeKind.Text,
                "Fields no two records may share: `[email]`, or `[email, [team_id, slug]]` for a pair " +
                "that is unique together. Saving a clash fails with UniqueViolation.")
                { Type = "(Self.fields|Self.fields[])[]" },
            new("index", Metadata.AttributeKind.Text,
                "Fields to index, so queries on them are fast: `[team_id, [team_id, created_at]]`.")
                { Type = "(Self.fields|Self.fields[])[]" },
            new("hidden", Metadata.AttributeKind.Text,
                "Fields left out of JSON (and so out of route responses): `[password]`.")
                { Type = "Self.fields[]" },
            new("guarded", Metadata.AttributeKind.Text,
                "Fields ->create($form) and ->update($form) don't set, so a form can't change them: " +
                "`[role]`. Set them on the record instead: `user.role = 'admin'`.")
                { Type = "Self.fields[]" },
            new("extra", Metadata.AttributeKind.Choice,
                "Keys ->create() is given that the model doesn't have: drop them (the default), " +
                "keep them, or make them an error.")
                { Type = "drop|keep|error" },
            new("description", Metadata.AttributeKind.Text,
                "What the model is, shown on hover.")
        };

        // The lexicon and these attributes describe the same settings; a mismatch is a KScript.Data bug.
        foreach (Syntax.Grammar.ModelSetting setting in settings)
        {
            // Each lexicon setting must have an attribute of the same name, compared exactly. A
            // setting with no attribute stops registration with a ConventionException, so the
            // mismatch appears when the package loads rather than when a script uses it.
            Metadata.AttributeInfo attribute = attributes.FirstOrDefault(x => x.Name == setting.Name)
                ?? throw new ConventionException(
                    $"KScript.Data: the model setting '{setting.Name}' has no attribute on <model>.");
            // A setting written as a flag in the lexicon must be a Flag attribute here, and the
            // reverse. For example, a mixin setting of form Flag paired with a Text attribute
            // throws, because each side would parse the value differently.
            if ((setting.Form == Syntax.Grammar.ModelSettingForm.Flag) != (attribute.Kind == Metadata.AttributeKind.Flag))
                throw new ConventionException(
                    $"KScript.Data: the model setting '{setting.Name}' is a flag in one place and not the other.");
        }

        // The <model> element. Its content is statements, so <field> children and other statements
        // inside it run as part of the declaration.
        p.Element(new Metadata.ElementInfo(
            name: "model",
            description: "Declares a model: a <type> whose records are kept in a database table. " +
                "`User->where(role: admin)->get()` reads them, `User->create({...})` adds one, and " +
                "`$user->save()` writes changes. Its fields are checked by their types and rules on " +
                "every save.",
            content: Metadata.ContentKind.Statements,
            attributes: attributes.ToArray())
        {
            Role = Metadata.ElementRole.Model,
            Example = """
                <model name="User" with="Timestamps" unique="email">
                  <field name="name" type="string(max: 120)" />
                  <field name="email" type="email" />
                </model>
                """
        }, delegate(ElementRun run)
        {
            // ModelInfo.Declare reads the element's attributes and children from the run and
            // builds the record type for the model.
            RecordType type = ModelInfo.Declare(run);
            // Binds the new type in the current scope under the model's name, which is how a later
            // User->where(...) finds it.
            run.Scope.Declare(type.Name, type, true);
            // A model declaration produces no value; its effect is the declaration in scope.
            return null;
        }, false, true);
    }

    // --- queries -----------------------------------------------------------------------

    // The query methods, registered on both <query> and <model>. Each takes the query to
    // work on: a model's call starts a new query on its table.

    private static Query QueryOf(object? target, CallContext call)
    {
        // A query is used as it is, so chained calls such as ->where()->order_by() keep building
        // on the same query.
        if (target is Query query)
            return query;
        // Any other target is treated as a model. The ! assumes ModelInfo.Of finds one, which
        // holds for the <model> and <query> registrations that call this.
        ModelInfo model = ModelInfo.Of(target)!;
        // A new query on the model's own table, through the connection Database.For picks for this
        // call and model, so User->where(...) starts with no conditions.
        return new Query(Database.For(call, model), model.Table, model);
    }

    /// <summary>
    /// Turns an argument into a column or relation name. A bare word such as created_at gives its
    /// name; text gives its trimmed form, so "  name " becomes "name". Empty or blank text, null,
    /// numbers and anything else throw an Argument error that starts with the caller's label in
    /// what.
    /// </summary>
    private static string Word(object? value, string what)
    {
        // A bare word (an unquoted name the method keeps as a word) is taken as written, with no
        // trimming.
        if (value is BareWord bare)
            return bare.Name;
        // Values.Unwrap exposes the plain string inside a script value. Trimming happens twice
        // only so that blank text fails the length test and a good name comes back without its
        // spaces.
        if (Values.Unwrap(value) is string text && text.Trim().Length > 0)
            return text.Trim();
        // Values.Describe puts the bad value in the message, and the "Argument" kind is what a
        // script's <catch> would match.
        throw new KScriptException(
            $"{what} needs a column name, such as name or created_at, but got {Values.Describe(value)}.",
            "Argument");
    }

    // Conditions: lambdas ($q->where(fn(u) => ...)) anded together, or a map of columns
    // to values (where(title: 'Ship it')).
    private static SqlExpr Conditions(Query q, CallContext c, string method)
    {
        // Null until the first condition is added, so a call with no conditions can be told apart
        // from one that has some.
        SqlExpr? all = null;
        // Joins conditions with AND from the left in the order they come. For where(fn1, fn2,
        // role: admin) the result is ((fn1 AND fn2) AND role = admin), because the named arguments
        // are added after the positional ones.
        void Add(SqlExpr condition) => all = all == null
            ? condition : new SqlBinary("AND", all, condition);
        // Positional arguments come first, in the order they were written.
        foreach (object? arg in c.Args)
        {
            // Unwrap is applied before the switch, so a wrapped lambda or map is matched by what
            // it holds.
            switch (Values.Unwrap(arg))
            {
                // A lambda such as fn(u) => $u.age >= 18 is compiled to SQL against the query's
                // model; the method name goes along so compile errors can name ->where() or
                // ->or_where().
                case ICallable lambda:
                    // q.Model may be null for a table with no model, and LambdaSql.Compile
                    // receives it as it is.
                    Add(LambdaSql.Compile(lambda, q.Model, c.Interpreter, method));
                    break;
                // A map of column names to values, such as { role: 'admin' }, becomes equalities
                // through the query.
                case Dictionary<string, object?> equalities:
                    // An empty map adds nothing, so where({}) with no other condition reaches the
                    // "needs a condition" error below instead of matching every row.
                    if (equalities.Count > 0)
                        Add(q.Equalities(equalities, method));
                    // A null argument matches no case of this switch, so it is skipped without an
                    // error.
                    break;
                // Any other value, such as a number or a string, isn't a condition and throws an
                // Argument error that shows both accepted forms.
                case not null:
                    throw new KScriptException($"->{method}() takes conditions as a lambda, " +
                        $"fn(u) => $u.age >= 18, or as names and values, role: admin, not {Values.Describe(arg)}.",
                        "Argument");
            }
        }

        // Named arguments such as role: admin, team_id: 3 become one more set of equalities,
        // joined after all the positional conditions.
        if (c.Named.Count > 0)
            Add(q.Equalities(c.Named, method));
        // Throws when nothing was added: no arguments, only nulls, or only empty maps. A where
        // that silently matched every row would be easy to miss.
        if (all == null)
            throw new KScriptException($"->{method}() needs a condition: a lambda, " +
                $"fn(u) => $u.active, or names and values, role: admin.", "Argument");
        // Non-null here, because the check above throws when all is null.
        return all;
    }

    // The values for ->create(), ->update() and ->fake(): maps of column names and values,
    // and named arguments, later ones winning.
    private static Dictionary<string, object?> ValuesOf(CallContext c, string method, bool allowEmpty = false)
    {
        // Ordinal comparison, so keys are case-sensitive: Name and name are two different keys.
        Dictionary<string, object?> all = new(StringComparer.Ordinal);
        // Positional arguments are merged in order, so a key in a later map replaces the same key
        // from an earlier one.
        foreach (object? arg in c.Args)
        {
            // A null argument is skipped, so create(null, name: 'A') behaves like create(name:
            // 'A').
            if (arg == null) continue;
            // Every other positional argument must be a map; a list or a string throws an Argument
            // error naming the method.
            if (Values.Unwrap(arg) is not Dictionary<string, object?> map)
                throw new KScriptException($"->{method}() takes a map of values, or names and values " +
                    $"(name: 'Joan'), not {Values.Describe(arg)}.", "Argument");
            // Entries are copied into the shared dictionary one by one, overwriting earlier keys.
            foreach (KeyValuePair<string, object?> entry in map)
                all[entry.Key] = entry.Value;
        }

        // Named arguments are merged last, so they beat any map. For create({ name: 'A' }, name:
        // 'B') the name saved is 'B'.
        foreach (KeyValuePair<string, object?> entry in c.Named)
            all[entry.Key] = entry.Value;
        // ->update() needs at least one value, while ->create() and ->fake() pass allowEmpty
        // because a model's defaults may fill every field.
        if (all.Count == 0 && !allowEmpty)
            throw new KScriptException($"->{method}() needs values to set: a map, or names and values " +
                $"such as name: 'Joan'.", "Argument");
        // The merged values, handed on to create, update or fake.
        return all;
    }

    // True when a key can name a row of this model: $user.id is a number, and find('1') is
    // that key written as text. Anything else (1.5, 'abc') can match no row, rather than
    // failing with a database cast error.
    private static bool KeyFor(Query q, object? given, out object? id)
    {
        // The unwrapped key is returned through id even when the method returns true early, so the
        // caller always queries with the plain value.
        id = Values.Unwrap(given);
        // When there is no model, the key isn't an integer column, or the key is null, the value
        // is passed on unchecked: only integer keys are tested here.
        if (q.Model == null || q.Model.KeyColumn.Kind != ColumnKind.Integer || id == null)
            return true;
        // Text such as the '1' in find('1') is parsed with invariant culture, so '1.0' and ' 7 '
        // work the same on every machine.
        if (id is string text)
        {
            // Text that doesn't parse as a number, such as 'abc', can't be an integer key, so the
            // caller returns null or NotFound instead of sending it to the database.
            if (!double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double number))
                return false;
            // The parsed double replaces the text, so the query binds the number 7 rather than the
            // string '7'.
            id = number;
        }
        // Only a whole, finite double counts: 3 and 3.0 pass, while 1.5 and infinity fail. A value
        // of any other type, such as a bool, also fails, because the pattern needs a double.
        return id is double value && value == Math.Floor(value) && !double.IsInfinity(value);
    }

    // A whole number for ->limit(), ->offset(), ->paginate()'s per_page, ->fake_many()'s count
    // and ->chunk()'s size, with a message naming what the argument was.
    private static int Count(object? value, string what)
    {
        // Values.ToNumber turns the argument into a double; the what text goes into any error it
        // raises.
        double number = Values.ToNumber(value, what);
        // Negative or fractional numbers are rejected: limit(-1) and limit(2.5) throw, while
        // limit(3.0) is accepted as 3.
        if (number < 0 || number != Math.Floor(number))
            throw new KScriptException($"{what} must be a whole number of 0 or more, " +
                $"not {Values.ToStr(value)}.", "Argument");
        // The check above has already ruled out negatives and fractions, so the cast only drops a
        // .0 fraction.
        return (int)number;
    }

    /// <summary>
    /// Reads relation names for -&gt;with(), -&gt;with_count() and -&gt;load(). Positional names
    /// have no constraint; a named argument pairs the relation with a function that narrows its
    /// query, such as posts: fn(q) =&gt; $q-&gt;where(published: true).
    /// </summary>
    private static List<(string Name, ICallable? Constraint)> Relations(CallContext c, string method)
    {
        // Kept in order, so relations load in the order they were written.
        List<(string Name, ICallable? Constraint)> all = new();
        // Flatten lets a list stand among the names, so with([author, tags]) equals with(author,
        // tags); Word turns each into a name.
        foreach (object? arg in Flatten(c.Args))
            all.Add((Word(arg, $"->{method}()"), null));
        // Named arguments follow the positional names; each key is the relation's name.
        foreach (KeyValuePair<string, object?> entry in c.Named)
        {
            // Only a callable value is kept as a constraint.
            ICallable? constraint = entry.Value is ICallable function ? function : null;
            // Null is allowed and means no constraint, so with(posts: null) loads posts
            // unfiltered; any other non-function value throws.
            if (constraint is null && entry.Value != null)
                throw new KScriptException($"->{method}({entry.Key}: ...) takes a function that " +
                    $"changes the relation's query: {entry.Key}: fn(q) => $q->where(...).",
                    "Argument");
            // The relation is added with its constraint, or with null when the value was null.
            all.Add((entry.Key, constraint));
        }

        // A call with no relation names, such as ->with(), throws instead of loading nothing.
        if (all.Count == 0)
            throw new KScriptException($"->{method}() needs a relation, such as ->{method}(author) or " +
                $"->{method}(posts, tags).", "Argument");
        // Each entry is a name paired with an optional constraint function.
        return all;
    }

    /// <summary>
    /// attach, detach, sync and toggle only make sense on one record's relation, such as
    /// $post-&gt;tags(). A query on a whole table has no Relation, so this throws.
    /// </summary>
    private static Relation RelationOf(Query q, CallContext c)
    {
        // Set on queries that come from a record's relation.
        if (q.Relation != null)
            return q.Relation;
        // The hint removes the last two characters of the call's display text before adding (...);
        // for a display of ->attach() it suggests $post->tags()->attach(...). The message then
        // says whether the query was on a model or on a bare table.
        throw new KScriptException($"{c.Display} works on a relation of one record, such as " +
            $"$post->tags(){c.Display.Substring(0, c.Display.Length - 2)}(...), " +
            $"not on {(q.Model != null ? "a query of " + q.Model.Name : "the table " + q.Table)}.",
            "Type");
    }

    // The column ->latest() and ->oldest() sort by when none is given: created_at, or the
    // key for a model that doesn't extend Timestamps.
    private static string DefaultTimeColumn(Query q) => q.Model is { } model
        ? (model.Timestamps ? "created_at" : model.Key)
        : "created_at";

    // Flattens (columns...), allowing a list among them: $query->select(id, $extra).
    private static IEnumerable<object?> Flatten(IEnumerable<object?> args) => args
        .SelectMany(a => Values.Unwrap(a) is List<object?> list ? (IEnumerable<object?>)list : new[] { a })
        .Where(a => a != null);

    /// <summary>
    /// Builds the values for a new record from the match map and the values map, with values
    /// winning on a clash. For match { title: 'Plan' } and values { points: 2 } the result is {
    /// title: 'Plan', points: 2 }.
    /// </summary>
    private static Dictionary<string, object?> Merged(
        Dictionary<string, object?> match, Dictionary<string, object?>? values)
    {
        // Copied into a new dictionary, so the caller's match map is left unchanged.
        Dictionary<string, object?> all = new(match, StringComparer.Ordinal);
        // values is null when no second map was given, and then the match alone is used.
        if (values != null)
            foreach (KeyValuePair<string, object?> entry in values)
                all[entry.Key] = entry.Value;
        // The merged map, ready for Records.Create or Records.Prepare.
        return all;
    }

    /// <summary>
    /// One entry in a method table: the name, its parameter and return signatures, the help text,
    /// and Run, which gets the resolved query and the call. Bare becomes the method's
    /// KeepsBareWords flag, so arguments such as the name in order_by(name) stay words instead of
    /// being read as variables.
    /// </summary>
    private sealed record QueryMethod(
        string Name,
        string Params,
        string Description,
        string Returns,
        Func<Query, CallContext, object?> Run,
        bool Bare = false);

    /// <summary>
    /// Methods shared by models and queries. Each Run gets a Query from QueryOf: a model starts a
    /// new query on its table, and a query is built on further.
    /// </summary>
    private static readonly QueryMethod[] QueryMethods =
    [
        new("where", "conditions...: Self",
            "Keeps the rows that match: a lambda compiled to SQL, " +
            "`fn(u) => $u.age >= 18 and $u.name->starts_with('J')`, or names and values, " +
            "`role: admin, team_id: 3` (a list means any of them; null means none).",
            "query", (q, c) => q.And(Conditions(q, c, "where")), Bare: true),
        new("or_where", "conditions...: Self",
            "Like ->where(), joined with or: rows that match the conditions so far, or these.",
            "query", (q, c) => q.Or(Conditions(q, c, "or_where")), Bare: true),
        new("where_not", "conditions...: Self", "Leaves out the rows that match.", "query",
            (q, c) => q.And(new SqlUnary("IS NOT TRUE", Conditions(q, c, "where_not"))), Bare: true),
        new("when", "test, then: fn, otherwise?: fn",
            "Changes the query only when the test is true: " +
            "`->when($search != null, fn(q) => $q->where(fn(u) => $u.name->contains($search)))`.",
            "query", (q, c) =>
            {
                // Picks the branch: the then function when the test is truthy, otherwise the
                // otherwise function if one was given and isn't null, otherwise none. when(false,
                // f) with no third argument leaves the query unchanged.
                var branch = Values.Truthy(c.Arg(0))
                    ? c.Fn(1) : c.Has(2) && c.Arg(2) != null ? c.Fn(2) : null;
                // The branch is called with the query and must return a query. A function that
                // returns anything else, such as null, throws a Type error instead of breaking the
                // chain.
                return branch == null
                    ? q : (c.Call(branch, q) as Query ?? throw new KScriptException(
                        "The function given to ->when() must return the query.", "Type"));
            }),
        new("select", "columns...: Self.fields",
            "Reads only these columns: `->select(id, name)`. Records get null for the others.",
            "query", (q, c) => q.Selecting(Flatten(c.Args).Select(a =>
            {
                // Each column is read as a word first, so select('name') and select(name) behave
                // the same.
                string column = Word(a, "->select()");
                // The result of ColumnNamed is not used here: the call is there for what it does
                // with a name the query doesn't know, and the plain name is what goes on to
                // Selecting.
                q.ColumnNamed(column, " for ->select()");
                // The column name, in the order given, becomes part of the list passed to
                // Selecting.
                return column;
            }).ToList()), Bare: true),
        new("distinct", "", "Leaves out rows that repeat an earlier one, in the columns selected.",
            "query", (q, _) => q.Unique()),
        new("order_by", "columns...: Self.fields",
            "Sorts the rows: `->order_by(name)`, `->order_by(created_at: desc, name: asc)`.",
            "query", (q, c) =>
            {
                // Positional columns sort ascending, one OrderBy call each. q is reassigned every
                // time, so each sort key adds to the query that the previous one returned.
                foreach (object? arg in Flatten(c.Args))
                    q = q.OrderBy(q.ColumnNamed(Word(arg, "->order_by()"), " for ->order_by()"), false);
                // Named arguments give a direction per column, as in created_at: desc, and are
                // added after every positional column.
                foreach (KeyValuePair<string, object?> entry in c.Named)
                {
                    // The direction is lowercased, so DESC and Desc are accepted.
                    string direction = Word(entry.Value, "->order_by()").ToLowerInvariant();
                    // Only asc and desc are valid; anything else throws and shows the correct
                    // form.
                    if (direction != "asc" && direction != "desc")
                        throw new KScriptException($"->order_by() sorts asc or desc, not '{direction}': " +
                            $"{entry.Key}: desc.", "Argument");
                    // The second argument is true for descending.
                    q = q.OrderBy(q.ColumnNamed(entry.Key, " for ->order_by()"), direction == "desc");
                }

                // The check uses the raw argument counts, so it fails only when the call had
                // neither positional nor named arguments.
                if (c.Args.Count == 0 && c.Named.Count == 0)
                    throw new KScriptException("->order_by() needs a column: ->order_by(name), " +
                        "or ->order_by(created_at: desc).", "Argument");
                // The query with all its sort keys added.
                return q;
            }, Bare: true),
        new("latest", "column?: Self.fields",
            "Sorts newest first by the supplied column. Defaults to created_at, or the primary key " +
            "for a model that doesn't extend Timestamps.", "query",
            (q, c) => q.OrderBy(q.ColumnNamed(c.Has(0) ? Word(c.Arg(0), "->latest()") : DefaultTimeColumn(q),
                " for ->latest()"), true), Bare: true),
        new("oldest", "column?: Self.fields",
            "Sorts oldest first by the supplied column. Defaults to created_at, or the primary key " +
            "for a model that doesn't extend Timestamps.", "query",
            (q, c) => q.OrderBy(q.ColumnNamed(c.Has(0) ? Word(c.Arg(0), "->oldest()") : DefaultTimeColumn(q),
                " for ->oldest()"), false), Bare: true),
        new("limit", "count: number", "Reads at most this many rows.", "query",
            (q, c) => q.Taking(Count(c.Arg(0), "->limit()"))),
        new("offset", "count: number", "Skips this many rows first.", "query",
            (q, c) => q.Skipping(Count(c.Arg(0), "->offset()"))),
        new("with_trashed", "", "For models that extend SoftDeletes: keeps the deleted records, " +
            "which queries leave out by default.", "query", (q, _) => q.WithTrashed("with")),
        new("only_trashed", "", "For models that extend SoftDeletes: reads only the deleted records.", "query",
            (q, _) => q.WithTrashed("only")),
        new("lock_for_update", "",
            "Locks the rows read until the transaction ends, so nobody else changes them first. Use it " +
            "inside a transaction. On SQLite, which locks the whole database for a transaction's writes " +
            "instead, it changes nothing.", "query", (q, _) => q.Locking("update", false)),
        new("in_random_order", "",
            "Reads the rows in a random order, a new one each time: " +
            "`Quote->in_random_order()->first()`.", "query", (q, _) => q.Shuffled()),
        new("group_by", "columns...: Self.fields",
            "Splits the rows into groups with the same values in these columns, for totals per " +
            "group: `Order->group_by(status)->count()` gives { open: 3, paid: 5 }. With two " +
            "columns each total is in a map in a map.", "grouped_query", (q, c) =>
            {
                // Grouping gives totals, not records, so loaded or counted relations could not be
                // attached to anything; the call throws instead of ignoring them.
                if (q.Withs.Count > 0 || q.Counts.Count > 0)
                    throw new KScriptException("->group_by() gives totals per group, not records, so " +
                        "it can't follow ->with() or ->with_count().", "Argument");
                // Each grouping column is checked through ColumnNamed, as ->order_by() does.
                List<SqlColumn> columns = Flatten(c.Args)
                    .Select(a => q.ColumnNamed(Word(a, "->group_by()"), " for ->group_by()")).ToList();
                // group_by() with no columns would make one group for the whole table, so it is
                // refused.
                if (columns.Count == 0)
                    throw new KScriptException("->group_by() needs a column: ->group_by(status), " +
                        "or ->group_by(status, customer).", "Argument");
                // The result is a grouped query, which only has the count, sum, average, min and
                // max methods from GroupedMethods.
                return q.Grouping(columns);
            }, Bare: true),
        new("skip_locked", "", "With ->lock_for_update(): skips rows another transaction has locked, " +
            "instead of waiting. Good for taking jobs from a queue. On SQLite, which has no row locks, " +
            "it changes nothing.", "query",
            (q, _) => q.Locking(null, true)),
        new("get", "", "Runs the query: a list of records (maps, for a table with no model).", "Self[]",
            (q, c) => q.Get(c)),
        new("first", "", "The first row, or null when none match.", "Self?", (q, c) => q.First(c)),
        new("first_or_fail", "",
            "The first row, or a ModelNotFound error (a 404 in a route) when none match.", "Self",
            (q, c) => q.FirstOrFail(c, null)),
        new("sole", "",
            "The one row that matches: a ModelNotFound error (a 404 in a route) when none do, and a " +
            "MultipleRecordsFound error when more than one does.", "Self", (q, c) =>
            {
                // Reads at most two rows unless the query already has a limit, which is enough to
                // tell zero, one and many apart without loading the whole table. For three matches
                // with no limit, two rows come back and the count check below throws.
                var rows = (q.Limit.HasValue ? q : q.Taking(2)).Get(c);
                // No rows: NotFound gets a null key because the lookup was by conditions, not by
                // key.
                if (rows.Count == 0)
                    throw Records.NotFound(q.Model, q.Table, null);
                // Two rows (or more, under a limit the caller set) mean more than one match.
                if (rows.Count > 1)
                    throw new KScriptException($"More than one {q.Model?.Name ?? "row in " + q.Table} " +
                        "matches, and ->sole() expects exactly one.",
                        "MultipleRecordsFound");
                // Exactly one row.
                return rows[0];
            }),
        new("find", "id", "The record with this key, or null.", "Self?",
            (q, c) => KeyFor(q, c.Arg(0), out object? id) ? q.ById(id).First(c) : null),
        new("find_or_fail", "id", "The record with this key, or a ModelNotFound error (a 404 in a route).",
            "Self", (q, c) => KeyFor(q, c.Arg(0), out object? id)
                ? q.ById(id).FirstOrFail(c, c.Arg(0))
                : throw Records.NotFound(q.Model, q.Table, c.Arg(0))),
        new("exists", "", "True when any row matches.", "bool", (q, c) => q.Exists(c)),
        new("count", "", "How many rows match.", "number", (q, c) => q.Count(c)),
        new("sum", "column: Self.fields", "The total of a column over the rows that match (0 when none do).",
            "number", (q, c) => q.Aggregate(c, "SUM", Word(c.Arg(0), "->sum()")), Bare: true),
        new("average", "column: Self.fields", "The average of a column, or null when no rows match.",
            "number", (q, c) => q.Aggregate(c, "AVG", Word(c.Arg(0), "->average()")), Bare: true),
        new("min", "column: Self.fields", "The smallest value of a column, or null when no rows match.",
            "Self[column]", (q, c) => q.Aggregate(c, "MIN", Word(c.Arg(0), "->min()")), Bare: true),
        new("max", "column: Self.fields", "The largest value of a column, or null when no rows match.",
            "Self[column]", (q, c) => q.Aggregate(c, "MAX", Word(c.Arg(0), "->max()")), Bare: true),
        new("pluck", "column: Self.fields", "One column of every row that matches, as a list: " +
            "`User->pluck(email)`.", "Self[column][]", (q, c) => q.Pluck(c, Word(c.Arg(0), "->pluck()")),
            Bare: true),
        new("value", "column: Self.fields", "One column of the first row, or null.", "Self[column]",
            (q, c) => q.Value(c, Word(c.Arg(0), "->value()")), Bare: true),
        new("paginate", "per_page?: number, page?",
            "One page of rows: { items, page, per_page, total, last_page, from, to, has_more }. " +
            "per_page is 15 by default; page (1 by default) can be a number or text such as $query.page, " +
            "and text that isn't a number is page 1.", "map",
            (q, c) =>
            {
                // per_page defaults to 15 when it is missing or null; otherwise Count makes sure
                // it is a whole number of 0 or more.
                int perPage = c.Has(0) && c.Arg(0) != null ? Count(c.Arg(0), "per_page") : 15;
                // A page given as text that doesn't parse, such as 'abc', becomes 1; a number, or
                // text such as '3', goes through Values.ToNumber. A missing or null page also
                // becomes 1.
                double page = c.Arg(1) is { } given && !(given is string text && !double.TryParse(text,
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out _))
                    ? Values.ToNumber(given, "page") : 1;
                // Clamps the page: NaN or anything below 1 becomes 1, and values at or above
                // int.MaxValue are capped there before the cast. A fractional page such as 2.7 is
                // cut to 2 by the cast.
                return q.Paginate(c, perPage,
                    double.IsNaN(page) || page < 1 ? 1 : page >= int.MaxValue ? int.MaxValue : (int)page);
            }),
        new("cursor_paginate", "per_page?: number, after?, key?: string, descending?: bool",
            "Reads one page using a unique, non-null key (the model key by default). Returns " +
            "{ items, has_more, next }; pass next as after to continue.", "map",
            (q, c) => q.CursorPaginate(c, c.Int(0, 15), c.Arg(1), c.Str(2, null!), c.Bool(3))),
        new("chunk", "size: number, work: fn",
            "Reads the rows a batch at a time and calls work with each batch (and its number from 0): for " +
            "going through more rows than fit in memory. Return false from work to stop.", "null",
            (q, c) =>
            {
                // Count checks the batch size before any rows are read; Query.Chunk calls the work
                // function for each batch.
                q.Chunk(c, Count(c.Arg(0), "->chunk() size"), c.Fn(1));
                return null;
            }),
        new("update", "values...: Self",
            "Sets columns on every row that matches, without reading them: `->update(active: false)`. " +
            "Returns how many rows changed.", "number",
            (q, c) =>
            {
                // ValuesOf without allowEmpty, so update() with no values throws.
                Dictionary<string, object?> values = ValuesOf(c, "update");
                // A bulk update may not set any field that Records.ChangesOwner flags for this
                // model; one such key rejects the whole update before any SQL runs.
                if (q.Model != null && values.Keys.Any(key => Records.ChangesOwner(q.Model, key)))
                    throw Records.OwnerIsFixed(q.Model);
                // On a model, Records.Fillable filters the values first, which the help text for
                // <model> links to guarded fields; a bare table takes every value as given.
                return q.Update(c, q.Model != null ? Records.Fillable(q.Model, values) : values, false, "update");
            }, Bare: true),
        new("increment", "column: Self.fields, by?: number",
            "Adds to a number column on every row that matches (1 by default). Returns how many " +
            "rows changed.", "number", (q, c) => q.Increment(c, Word(c.Arg(0), "->increment()"),
                c.Num(1, 1), "increment"), Bare: true),
        new("decrement", "column: Self.fields, by?: number",
            "Takes away from a number column on every row that matches (1 by default). Returns " +
            "how many rows changed.", "number", (q, c) => q.Increment(c, Word(c.Arg(0), "->decrement()"),
                -c.Num(1, 1), "decrement"), Bare: true),
        new("delete", "", "Deletes every row that matches: models that extend SoftDeletes only mark them " +
            "deleted. Returns how many.", "number", (q, c) => q.Delete(c, false)),
        new("force_delete", "", "Deletes every row that matches, even for models that extend SoftDeletes. " +
            "Returns how many.", "number", (q, c) => q.Delete(c, true)),
        new("restore", "", "For models that extend SoftDeletes: brings back the deleted records that " +
            "match. Returns how many.", "number", (q, c) => q.Restore(c)),
        new("insert", "rows", "Adds rows: a map, or a list of maps. On a model each one is checked " +
            "like ->create(). Returns how many were added.", "number", (q, c) => q.Insert(c, c.Arg(0))),
        new("upsert", "row: map, key?: string", "Atomically inserts a row or updates supplied fields on " +
            "unique conflict. The key must name a unique column. The returned count is the provider’s " +
            "affected-row count.", "number", (q, c) => q.Upsert(c, c.Map(0), c.Str(1, null))),
        new("sql", "", "The SQL the query runs and its parameters, without running it: " +
            "{ sql, params }.", "map", (q, c) => q.Describe(c)),
        new("with", "relations...: Self.fields(relations: only)",
            "Loads relations with the records, one query per relation rather than one per record: " +
            "`->with(author, tags)`, `->with(posts.tags)`, or `->with(posts: fn(q) => $q->where(published: true))` " +
            "to load only some.", "query", (q, c) => Relations(c, "with")
                .Aggregate(q, (acc, r) => acc.Loading(r.Name, r.Constraint)), Bare: true),
        new("with_count", "relations...: Self.fields(relations: only)",
            "Counts a list relation for each record, as a field named after it: `->with_count(posts)` " +
            "gives each user posts_count. `->with_count(posts: fn(q) => $q->where(published: true))` counts " +
            "only some.", "query", (q, c) => Relations(c, "with_count")
                .Aggregate(q, (acc, r) => acc.Counting(r.Name, r.Constraint)), Bare: true),
    ];

    private static readonly QueryMethod[] RelationMethods =
    [
        new("create", "values...: Self",
            "Adds a record to the relation: `$user->posts()->create(title: 'Hi')` sets the post's " +
            "author to the user. For a many to many relation it saves the record and links it.", "Self",
            (q, c) =>
            {
                // create on a relation only works on a query that came from one record's relation;
                // RelationOf throws otherwise.
                Relation relation = RelationOf(q, c);
                // allowEmpty, because the relation supplies the link, so $user->posts()->create()
                // can be valid by itself.
                var values = ValuesOf(c, "create", allowEmpty: true);
                // Each relation kind links the new record differently; kinds without a branch
                // can't be added to.
                switch (relation.Kind)
                {
                    // For has-one and has-many, the new record holds the owner's key in its
                    // foreign key column.
                    case RelationKind.HasOne or RelationKind.HasMany:
                    {
                        // The owner's key value comes from the parent record. A null means the
                        // parent hasn't been saved, so there is no key to point to and the call
                        // throws a Value error.
                        object owner = relation.OwnerValue(q.Parent)
                            ?? throw new KScriptException($"This {relation.Owner.Name} hasn't been saved, so " +
                                $"->{relation.Name}()->create() has nothing to link to. Save it first.",
                                "Value");
                        // The foreign key is set from the owner and replaces any value the caller
                        // gave for it.
                        values[relation.ForeignKey] = owner;
                        // A relation field for the same key would override it, so it goes.
                        Relation? link = relation.Target.ForeignKeyOf(relation.ForeignKey);
                        // When the target model has a relation field over that same foreign key, a
                        // value for that field is removed, so it can't override the owner that was
                        // just set.
                        if (link != null)
                            values.Remove(link.Name);
                        // The record is saved with its link, as the many to many branch saves it.
                        KScript.Runtime.Record record = Records.Create(c, relation.Target, values, save: true);

                        // The parent's loaded relation is out of date now.
                        q.Parent.Remove(relation.Name);
                        // The saved record. The parent's cached copy of the relation has been
                        // removed just before, so a later read fetches it again.
                        return record;
                    }
                    // A many to many relation has no foreign key on the target, so the record is
                    // saved first and then linked through the pivot.
                    case RelationKind.ManyToMany:
                    {
                        // Saved before linking, because a pivot row needs the new record's key.
                        var record = Records.Create(c, relation.Target, values, save: true);
                        // Adds the pivot row between the parent and the new record.
                        relation.Attach(c, q.Parent, record);
                        // The saved and linked record.
                        return record;
                    }
                    // Any other relation kind cannot take ->create(), and the error says to create
                    // the target record directly.
                    default:
                        // relation.Where and relation.Describe() give a sentence about the
                        // relation that explains why it can't be added to.
                        throw new KScriptException($"{relation.Where} {relation.Describe()}, so " +
                            $"->create() can't add to it. Create the {relation.Target.Name} and set its " +
                            "fields instead.", "Type");
                }
            }, Bare: true),
        new("attach", "records", "Links records through a many to many relation's pivot table: " +
            "`$post->tags()->attach([$a, $b])` or keys, `->attach([1, 2])`. Links already there are kept. " +
            "Returns how many were added.", "number",
            (q, c) => RelationOf(q, c).Attach(c, q.Parent, c.Arg(0))),
        new("detach", "records?", "Unlinks records from a many to many relation, or every record when none are " +
            "given. Returns how many links were removed.", "number",
            (q, c) => RelationOf(q, c).Detach(c, q.Parent, c.Arg(0), all: !c.Has(0))),
        new("sync", "records", "Links exactly these records through a many to many relation, unlinking the " +
            "rest: `$post->tags()->sync($form.tag_ids)`. Returns { attached, detached }, the keys added " +
            "and removed.", "map",
            (q, c) => RelationOf(q, c).Sync(c, q.Parent, c.Arg(0))),
        new("toggle", "records", "Links the records given that aren't linked and unlinks the ones that are. " +
            "Returns { attached, detached }.", "map",
            (q, c) => RelationOf(q, c).Sync(c, q.Parent, c.Arg(0), toggle: true)),
    ];

    private static readonly QueryMethod[] ModelMethods =
    [
        new("create", "values...: Self", "Checks the values against the model, saves a new " +
            "record and returns it: `User->create({ name: 'Joan', email: 'joan@example.com' })` " +
            "or `User->create(name: 'Joan', ...)`. Guarded fields are left out.", "Self",
            (q, c) => Records.Create(c, q.Model!, ValuesOf(c, "create", allowEmpty: true), save: true), Bare: true),
        new("all", "", "Every record (leaving out soft-deleted ones).", "Self[]",
            (q, c) => q.Get(c)),
        new("first_or_create", "match: map, values?: map",
            "The first record that matches, or a new one made from both maps.", "Self",
            (q, c) =>
            {
                // The first map is the match; both first_or_create and first_or_new read it with
                // c.Map.
                Dictionary<string, object?> match = c.Map(0);
                // An empty match skips the lookup, so first_or_create({}) always makes a new
                // record instead of returning an arbitrary first row.
                if (match.Count > 0 &&
                    (q.And(q.Equalities(match, "first_or_create")).First(c) is { } found))
                    return found;
                // Creates and saves a record from the match plus the optional values, with the
                // values winning on a clash.
                return Records.Create(c, q.Model!,
                    Merged(match, c.Has(1) && c.Arg(1) != null ? c.Map(1) : null),
                    save: true);
            }),
        new("first_or_new", "match: map, values?: map",
            "The first record that matches, or a new one made from both maps that isn't saved yet: " +
            "call ->save() to keep it.", "Self", (q, c) =>
            {
                // Same lookup as first_or_create.
                Dictionary<string, object?> match = c.Map(0);
                // As above, an empty match never finds a record.
                if (match.Count > 0 &&
                    (q.And(q.Equalities(match, "first_or_new")).First(c) is { } found))
                    return found;
                // Records.Prepare builds the record from the merged maps without saving it; the
                // caller calls ->save() to keep it.
                return Records.Prepare(c, q.Model!,
                    Merged(match, c.Has(1) && c.Arg(1) != null ? c.Map(1) : null),
                    true);
            }),
        new("update_or_create", "match: map, values?: map",
            "Updates the first record that matches with the values, or makes one from both maps. " +
            "Returns the record: `Product->update_or_create({ sku: $item.sku }, { price: $item.price })`.", "Self",
            (q, c) =>
            {
                // The first argument picks the record to update.
                Dictionary<string, object?> match = c.Map(0);
                // A missing or null second argument means no values, in a new case-sensitive map.
                Dictionary<string, object?> values = c.Has(1) && c.Arg(1) != null
                    ? c.Map(1) : new Dictionary<string, object?>(StringComparer.Ordinal);
                // The lookup and the write share one transaction, so what was read is what gets
                // updated or created.
                return q.Database.InTransaction(c.Interpreter, () =>
                {
                    // An empty match never looks anything up, so a new record is created. A match
                    // found with no values is returned unchanged rather than saved again.
                    if (match.Count > 0 &&
                        q.And(q.Equalities(match, "update_or_create")).First(c) is KScript.Runtime.Record existing)
                        return values.Count == 0 ? existing : Records.Update(c, existing, values);
                    // No match: a new record from both maps, values winning.
                    return Records.Create(c, q.Model!, Merged(match, values), save: true);
                });
            }),
        new("query", "", "A query on the model with no conditions yet, to build on.", "query",
            (q, _) => q),
        new("fake", "values...: Self",
            "Saves a record with made-up values for the fields that need one, and these values: " +
            "`User->fake(role: 'admin')`. Optional fields and fields with defaults are left to the model, " +
            "and a required relation gets a fake record too. For tests and seeders.", "Self",
            (q, c) => Fakes.Make(c, q.Model!, ValuesOf(c, "fake", allowEmpty: true), 0), Bare: true),
        new("fake_many", "count: number, values...: Self", "Saves count fake records, each with these " +
            "values, and returns them: `Post->fake_many(3, author: $joan)`.", "Self[]", (q, c) =>
            {
                // The count can be the first positional argument or a named count argument; Count
                // makes sure it is a whole number of 0 or more.
                int count = Count(c.Arg(0, "count"), "->fake_many()'s count");
                // Case-sensitive, the same as ValuesOf.
                Dictionary<string, object?> values = new(StringComparer.Ordinal);
                // Arguments after the count must be maps, merged in order with later keys winning.
                foreach (object? extra in c.Args.Skip(1))
                    if (Values.Unwrap(extra) is not Dictionary<string, object?> map)
                        throw new KScriptException($"->fake_many() takes a count, then a map of values " +
                            $"or names and values, not {Values.Describe(extra)}.",
                            "Argument");
                    else
                        foreach (var pair in map)
                            values[pair.Key] = pair.Value;
                // Named arguments are merged last, apart from count, which is the record count and
                // not a field.
                foreach (KeyValuePair<string, object?> pair in c.Named.Where(kv => kv.Key != "count"))
                    values[pair.Key] = pair.Value;
                // Each record is made with its own Fakes.Make call using the same values; a count
                // of 0 gives an empty list and makes nothing.
                return Enumerable.Range(0, count)
                    .Select(_ => (object?)Fakes.Make(c, q.Model!, values, 0)).ToList();
            }, Bare: true),
    ];

    // Totals per group, for a query after ->group_by().
    private static readonly QueryMethod[] GroupedMethods =
    [
        new("count", "", "How many rows each group has: " +
            "`Order->group_by(status)->count()` gives { open: 3, paid: 5 }.", "map",
            (q, c) => q.Grouped(c, "COUNT", null)),
        new("sum", "column: Self.fields",
            "The total of a column in each group (0 for a group with only empty values).", "map",
            (q, c) => q.Grouped(c, "SUM", Word(c.Arg(0), "->sum()")), Bare: true),
        new("average", "column: Self.fields", "The average of a column in each group.", "map",
            (q, c) => q.Grouped(c, "AVG", Word(c.Arg(0), "->average()")), Bare: true),
        new("min", "column: Self.fields", "The smallest value of a column in each group.", "map",
            (q, c) => q.Grouped(c, "MIN", Word(c.Arg(0), "->min()")), Bare: true),
        new("max", "column: Self.fields", "The largest value of a column in each group.", "map",
            (q, c) => q.Grouped(c, "MAX", Word(c.Arg(0), "->max()")), Bare: true),
    ];

    // --- records: saving, deleting, restoring -----------------------------------------

    private static Record RecordOf(object? target, CallContext call) =>
        target is Record record && record.Type.Tag is ModelInfo
            ? record
            : throw new KScriptException($"{call.Display} works on model records, not " +
                $"{Values.Describe(target)}.", "Type");

    // Examples shown for both model->name and query->name.
    private static readonly (string Name, string Example)[] SharedQueryExamples =
    [
        ("where", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where(done: false)->pluck(title) }</echo>
            <echo>{ Task->where(fn(t) => $t.points >= 3)->count() }</echo>
            """),
        ("or_where", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where(done: true)->or_where(points: 5)->pluck(title) }</echo>
            """),
        ("where_not", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where_not(done: true)->pluck(title) }</echo>
            """),
        ("when", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="search" value="'docs'" />
            <echo>{ Task->when($search != null, fn(q) => $q->where(fn(t) => $t.title->contains($search)))->pluck(title) }</echo>
            """),
        ("select", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->select(id, title)->first()" />
            <echo>{ $task.title }: { $task.points ?? 'not read' }</echo>
            """),
        ("distinct", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->select(done)->distinct()->count() }</echo>
            """),
        ("order_by", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->order_by(points: desc)->pluck(title) }</echo>
            <echo>{ Task->order_by(done, title)->pluck(title) }</echo>
            """),
        ("latest", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->latest(points)->value(title) }</echo>
            """),
        ("oldest", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->oldest(points)->value(title) }</echo>
            """),
        ("limit", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->order_by(title)->limit(2)->pluck(title) }</echo>
            """),
        ("offset", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->order_by(title)->offset(1)->limit(1)->pluck(title) }</echo>
            """),
        ("with_trashed", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->where(done: true)->delete()</do>
            <echo>{ Task->count() } of { Task->with_trashed()->count() }</echo>
            """),
        ("only_trashed", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->where(done: true)->delete()</do>
            <echo>{ Task->only_trashed()->pluck(title) }</echo>
            """),
        ("lock_for_update", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <transaction>
              <let name="next" value="Task->where(done: false)->order_by(id)->lock_for_update()->first()" />
              <do>$next->update(done: true)</do>
            </transaction>
            <echo>{ Task->where(done: true)->count() } done</echo>
            """),
        ("skip_locked", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <transaction>
              <let name="next" value="Task->where(done: false)->order_by(id)->lock_for_update()->skip_locked()->first()" />
              <echo>{ $next.title }</echo>
            </transaction>
            """),
        ("in_random_order", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->in_random_order()->count() } tasks, in a new order each time</echo>
            """),
        ("group_by", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->group_by(done)->count() }</echo>
            """),
        ("sole", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where(title: 'Fix bug')->sole().points }</echo>
            <try>
              <do>Task->where(done: false)->sole()</do>
              <catch type="MultipleRecordsFound" as="e">
                <echo>{ $e.type }</echo>
              </catch>
            </try>
            """),
        ("get", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <for each="task" in="Task->where(done: false)->order_by(title)->get()">
              <echo>{ $task.title }: { $task.points }</echo>
            </for>
            """),
        ("first", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->order_by(points)->first()" />
            <echo>{ $task.title }</echo>
            <echo>{ Task->where(points: 99)->first() ?? 'none' }</echo>
            """),
        ("first_or_fail", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <try>
              <do>Task->where(points: 99)->first_or_fail()</do>
              <catch type="ModelNotFound" as="e">
                <echo>{ $e.type }</echo>
              </catch>
            </try>
            """),
        ("find", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->find(1).title }</echo>
            <echo>{ Task->find(99) ?? 'none' }</echo>
            """),
        ("find_or_fail", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <try>
              <do>Task->find_or_fail(99)</do>
              <catch type="ModelNotFound" as="e">
                <echo>{ $e.type }: { $e.message }</echo>
              </catch>
            </try>
            """),
        ("exists", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where(done: true)->exists() } { Task->where(points: 99)->exists() }</echo>
            """),
        ("count", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->count() } tasks, { Task->where(done: false)->count() } to do</echo>
            """),
        ("sum", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->sum(points) } points, { Task->where(done: false)->sum(points) } left</echo>
            """),
        ("average", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->average(points)->round(2) }</echo>
            """),
        ("min", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->min(points) }</echo>
            """),
        ("max", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->max(points) }</echo>
            """),
        ("pluck", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->order_by(title)->pluck(title) }</echo>
            """),
        ("value", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where(done: true)->value(title) }</echo>
            """),
        ("paginate", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="page" value="Task->order_by(id)->paginate(2, page: 1)" />
            <echo>{ $page.items->map(fn(t) => $t.title) }: page { $page.page } of { $page.last_page }, { $page.total } in all</echo>
            """),
        ("cursor_paginate", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="page" value="Task->cursor_paginate(2)" />
            <echo>{ $page.items->map(fn(t) => $t.title) }, more: { $page.has_more }</echo>
            <let name="rest" value="Task->cursor_paginate(2, after: $page.next)" />
            <echo>{ $rest.items->map(fn(t) => $t.title) }, more: { $rest.has_more }</echo>
            """),
        ("chunk", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <fn name="show" params="batch: list, n: int">
              <echo>{ $n }: { $batch->map(fn(t) => $t.title)->join(', ') }</echo>
            </fn>
            <do>Task->order_by(id)->chunk(2, @show)</do>
            """),
        ("update", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where(done: false)->update(done: true) } changed</echo>
            <echo>{ Task->where(done: true)->count() } done</echo>
            """),
        ("increment", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->where(title: 'Ship it')->increment(points, by: 2)</do>
            <echo>{ Task->where(title: 'Ship it')->value(points) }</echo>
            """),
        ("decrement", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->where(title: 'Ship it')->decrement(points)</do>
            <echo>{ Task->where(title: 'Ship it')->value(points) }</echo>
            """),
        ("delete", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where(done: true)->delete() } deleted</echo>
            <echo>{ Task->count() } left, { Task->with_trashed()->count() } kept to restore</echo>
            """),
        ("force_delete", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->where(done: true)->force_delete() } removed</echo>
            <echo>{ Task->with_trashed()->count() } left in the table</echo>
            """),
        ("restore", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->where(done: true)->delete()</do>
            <echo>{ Task->only_trashed()->restore() } restored, { Task->count() } tasks</echo>
            """),
        ("insert", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->insert([{ title: 'Plan' }, { title: 'Review', points: 2 }]) } added</echo>
            <echo>{ Task->count() } tasks</echo>
            """),
        ("upsert", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->upsert({ title: 'Ship it', points: 8 }, key: 'title'); Task->upsert({ title: 'Plan', points: 1 }, key: 'title')</do>
            <echo>{ Task->where(title: 'Ship it')->value(points) } points, { Task->count() } tasks</echo>
            """),
        ("sql", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="query" value="Task->where(done: false)->order_by(title)->sql()" />
            <echo>{ $query.sql }</echo>
            <echo>{ $query.params->convert(to: json) }</echo>
            """),
        ("with", """
            <model name="Author" fields="name: string, posts: Post[]" />
            <model name="Post" fields="title: string, published: bool = false, author: Author" />
            <do>$db->create_table(Author); $db->create_table(Post)</do>
            <let name="ada" value="Author->create(name: 'Ada')" />
            <do>Post->create(title: 'Notes', published: true, author: $ada); Post->create(title: 'Draft', author: $ada)</do>
            <for each="post" in="Post->with(author)->order_by(title)->get()">
              <echo>{ $post.title } by { $post.author.name }</echo>
            </for>
            """),
        ("with_count", """
            <model name="Author" fields="name: string, posts: Post[]" />
            <model name="Post" fields="title: string, published: bool = false, author: Author" />
            <do>$db->create_table(Author); $db->create_table(Post)</do>
            <let name="ada" value="Author->create(name: 'Ada')" />
            <do>Post->create(title: 'Notes', published: true, author: $ada); Post->create(title: 'Draft', author: $ada)</do>
            <let name="author" value="Author->with_count(posts)->first()" />
            <echo>{ $author.name } has { $author.posts_count } posts</echo>
            """)
    ];

    /// <summary>
    /// Wires the four method tables to type names. Every lambda casts or resolves its target and
    /// passes on the table entry's Run; KeepsBareWords is set from Bare on each registration.
    /// </summary>
    private static void RegisterQueries(KScriptPackage.PackageBuilder p)
    {
        // Each grouping query method registered once, on <grouped_query>.
        foreach (QueryMethod m in GroupedMethods)
            p.Method("grouped_query", m.Name, m.Params, m.Description, m.Returns,
                (t, c) => m.Run((Query)t!, c)).Info.KeepsBareWords = m.Bare;

        // Each query method registered on <query> and on <model>.
        foreach (QueryMethod m in QueryMethods)
        {
            // Registered on <query>: QueryOf returns the query itself, so the method builds on it.
            p.Method("query", m.Name, m.Params, m.Description, m.Returns, (t, c) => m.Run(QueryOf(t!, c), c))
                .Info.KeepsBareWords = m.Bare;
            // The same entry registered on <model>: QueryOf starts a new query on the model's
            // table, so User->where(...) and User->query()->where(...) run the same code.
            p.Method("model", m.Name, m.Params, m.Description, m.Returns, (t, c) => m.Run(QueryOf(t!, c), c))
                .Info.KeepsBareWords = m.Bare;
        }

        // A relation query adds to one record's relation rather than the table; its methods
        // are registered on <query>.
        foreach (QueryMethod m in RelationMethods)
            p.Method("query", m.Name, m.Params, m.Description, m.Returns,
                (t, c) => m.Run(QueryOf(t!, c), c)).Info.KeepsBareWords = m.Bare;

        // Model-only methods such as create, all and fake. Their Run uses q.Model! because QueryOf
        // built the query from a model, which sets its Model.
        foreach (QueryMethod m in ModelMethods)
            p.Method("model", m.Name, m.Params, m.Description, m.Returns,
                (t, c) => m.Run(QueryOf(t!, c), c)).Info.KeepsBareWords = m.Bare;
    }

    /// <summary>
    /// Methods on model records. Each one goes through RecordOf, so calling them on a value that
    /// isn't a model's record throws a Type error before anything reaches the database.
    /// </summary>
    private static void RegisterRecords(KScriptPackage.PackageBuilder p)
    {
        // Records.Save decides whether to add or write changes for the record.
        p.Method("record", "save", "", "Saves the record: adds it when it is new, otherwise " +
            "writes the fields that changed (and updated_at). Returns the record.", "record", (t, c) =>
                Records.Save(c, RecordOf(t, c)));
        // ValuesOf without allowEmpty, so $user->update() with no values throws; Records.Update
        // receives the merged map.
        p.Method("record", "update", "values...: Self",
            "Sets fields and saves: `$user->update(name: 'Joan')` or `->update($form)`. " +
            "Each value is checked by its field's type; guarded fields are left out. " +
            "Returns the record.",
            "record", (t, c) => Records.Update(c, RecordOf(t, c), ValuesOf(c, "update"))).Info.KeepsBareWords = true;
        // false asks for the normal delete, which the help text says only marks a SoftDeletes
        // record deleted.
        p.Method("record", "delete", "", "Deletes the record. For a model that extends SoftDeletes it is " +
            "only marked deleted (->restore() brings it back). True when it was deleted.", "bool",
            (t, c) => Records.Delete(c, RecordOf(t, c), false));
        // true asks for a real delete even for a SoftDeletes model.
        p.Method("record", "force_delete", "", "Deletes the record from the table, even for a model " +
            "that extends SoftDeletes.", "bool", (t, c) => Records.Delete(c, RecordOf(t, c), true));
        // Records.Restore undoes a soft delete on this record.
        p.Method("record", "restore", "", "Brings back a soft-deleted record. Returns the record.",
            "record", (t, c) => Records.Restore(c, RecordOf(t, c)));
        // Records.Fresh reads the row again and returns a separate record; the one it was called
        // on keeps its old values.
        p.Method("record", "fresh", "", "The record as the database has it now (a new record), or null if " +
            "it was deleted.", "record", (t, c) => Records.Fresh(c, RecordOf(t, c)));
        // With no argument, true when any field has unsaved changes; with a name, only that field.
        p.Method("record", "is_dirty", "field?: Self.fields", "True when the record has changes that " +
            "aren't saved: any field, or the one named.", "bool", (t, c) =>
            {
                // RecordOf has checked that the record's type is a model, so the ! on ModelInfo.Of
                // below holds.
                var record = RecordOf(t, c);
                // Records.Dirty gives the names of the changed fields for this model and record.
                var dirty = Records.Dirty(ModelInfo.Of(record)!, record);
                // The field name goes through Word, so both is_dirty(title) and is_dirty('title')
                // work.
                return c.Has(0) ? dirty.Contains(Word(c.Arg(0), "->is_dirty()")) : dirty.Count > 0;
            }).Info.KeepsBareWords = true;
        // The same dirty names as is_dirty uses, given to the script as a list.
        p.Method("record", "dirty", "", "The names of the fields with changes that aren't saved.",
            "list", (t, c) => { var record = RecordOf(t, c);
                // Cast to object? so the list has the element type script lists use.
                return Records.Dirty(ModelInfo.Of(record)!, record).Cast<object?>().ToList(); });

        // Loads relations onto an existing record: the same name and constraint forms as ->with(),
        // read by Relations.
        p.Method("record", "load", "relations...", "Loads relations onto the record now (again, if they " +
            "were loaded): `$post->load(author, tags)`. Returns the record.", "record", (t, c) =>
            {
                // Only model records can load relations; RecordOf throws for anything else.
                var record = RecordOf(t, c);
                // LoadPaths takes a set of records; this wraps the one record in an array, so the
                // same loader serves queries and single records.
                Relation.LoadPaths(c, ModelInfo.Of(record)!, new[] { record }, Relations(c, "load"));
                // The record itself, so calls can chain after ->load().
                return record;
            }).Info.KeepsBareWords = true;
        // Records.IsSame compares with another record of the same model or with a plain key, as
        // $task->is(2) shows in the examples.
        p.Method("record", "is", "other", "True when the other record is the same row: a record of the " +
            "same model with the same key, or that key itself. `$post.author->is(@user())`.", "bool",
            (t, c) => Records.IsSame(RecordOf(t, c), c.Arg(0)));
        // The change happens in the database in one statement; by defaults to 1 through c.Num(1,
        // 1).
        p.Method("record", "increment", "field: Self.fields, by?: number", "Adds to a number field in the " +
            "database in one statement, so two requests at once both count, and sets the record's field " +
            "to the new value (1 by default): `$post->increment(views)`. Returns the record.", "record",
            (t, c) => Records.Increment(c, RecordOf(t, c), Word(c.Arg(0), "->increment()"),
                c.Num(1, 1), "increment")).Info.KeepsBareWords = true;
        // Decrement is increment with the amount negated, so decrement(points, by: 2) passes -2.
        p.Method("record", "decrement", "field: Self.fields, by?: number", "Takes away from a number field " +
            "in the database in one statement and sets the record's field to the new value (1 by default). " +
            "Returns the record.", "record", (t, c) => Records.Increment(c, RecordOf(t, c),
                Word(c.Arg(0), "->decrement()"), -c.Num(1, 1), "decrement")).Info.KeepsBareWords = true;
        // Records.Touch sets updated_at to now and saves.
        p.Method("record", "touch", "", "Sets updated_at to now and saves, for a model that extends " +
            "Timestamps: a parent whose list changed shows it was updated. Returns the record.", "record",
            (t, c) => Records.Touch(c, RecordOf(t, c)));
        // except can be positional or named; Flatten takes either one name or a list, so except:
        // slug and except: [slug] both work.
        p.Method("record", "replicate", "except?: Self.fields[]", "A copy of the record that isn't saved " +
            "yet, without its key and timestamps (and the fields named in except): " +
            "`$post->replicate(except: [slug])`. Call ->save() to keep it.", "record", (t, c) =>
                Records.Replicate(c, RecordOf(t, c),
                    c.Arg(0, "except") is { } except
                        ? Flatten([except]).Select(e => Word(e, "->replicate()")).ToList()
                        : [])).Info.KeepsBareWords = true;
        // Records.State may be null; comparing Exists to true then gives false, so a record with
        // no saved state counts as not saved.
        p.Method("record", "is_saved", "", "True when the record is in the database: it was read from it " +
            "or has been saved.", "bool", (t, c) => Records.State(RecordOf(t, c))?.Exists == true);

        // A password field's hash: $user.password->verify(...) and ->needs_rehash(...).
        p.Method("password_hash", "verify", "password",
            "True when the password someone typed is the one this hash was made from: " +
            "`$user.password->verify($form.password)`.", "bool",
            (t, c) => ((PasswordHash)t!).Verify(c.Arg(0)));

        // Compares the stored hash with the settings of the given algorithm, argon2id when none is
        // given; the help text allows only argon2id or bcrypt.
        p.Method("password_hash", "needs_rehash", "algorithm?: argon2id|bcrypt",
            "True when the hash was made with weaker settings (or another algorithm) than ->hash() uses " +
            "now, so it should be made again at the next sign-in.", "bool",
            (t, c) => KScript.Runtime.PasswordValue.NeedsRehash(((PasswordHash)t!).Stored,
                c.Has(0) ? c.Str(0)! : "argon2id"));
    }

    // --- database ----------------------------------------------------------------------

    private static Database DatabaseOf(object? target, CallContext call) => target switch
    {
        DefaultDatabase serviced => serviced.Resolve(),
        _ => (Database)target!
    };

    // @sql's text: each { } in it is kscript, worked out and sent as a parameter, so
    // {$query} can never become SQL. A list of values becomes one parameter for each
    // item, for use after 'in': in ({$ids}).
    internal static SqlStatement Bind(CallContext call, string sql, Dialect dialect)
    {
        // Collects SQL text and parameter values for the connection's dialect; Build at the end
        // turns them into one statement.
        SqlWriter writer = new(dialect);
        // Buffers literal SQL between holes, so the writer gets it in whole pieces.
        StringBuilder text = new();
        // A manual index loop, because {{, }} and holes consume more than one character.
        for (int i = 0; i < sql.Length; i++)
        {
            // The current character; the branches below handle {{, }}, plain text and holes in
            // that order.
            char ch = sql[i];
            // {{ is a literal brace: one { goes into the SQL and the index skips the second.
            if (ch == '{' && i + 1 < sql.Length && sql[i + 1] == '{')
            {
                // i++ here plus the loop's i++ moves past both braces.
                text.Append('{'); i++;
                continue;
            }
            // }} becomes a literal }. A lone } outside a hole is plain text and is handled by the
            // next branch.
            if (ch == '}' && i + 1 < sql.Length && sql[i + 1] == '}')
            {
                text.Append('}'); i++;
                continue;
            }

            // Anything that isn't { is copied as SQL text.
            if (ch != '{')
            {
                text.Append(ch);
                continue;
            }

            // Quoted text inside the braces may hold braces of its own: it is skipped whole.
            int depth = 1;
            // j walks forward from just after the opening brace until depth falls back to 0.
            int j = i + 1;
            // '\0' means not inside a quote; otherwise it holds the quote character that will end
            // the quoted text.
            char quote = '\0';
            // Stops at the brace that closes the hole, or at the end of the text.
            while (j < sql.Length && depth > 0)
            {
                // Inside a quote, only the matching quote ends it, so '}' or "{" inside a kscript
                // string doesn't change depth.
                char c = sql[j];
                // A quote ends at the same character that opened it, so a " inside single quotes
                // doesn't end anything.
                if (quote != 0) { if (c == quote) quote = '\0'; }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == '{') depth++;
                else if (c == '}') depth--;
                // After the loop, j is one past the closing brace.
                j++;
            }

            // Reaching the end with depth still above 0 means the { was never closed; the error
            // suggests {{ for a literal brace.
            if (depth > 0)
                throw new KScriptException("This @sql has a { without its }. Write {{ for a brace.",
                    "Syntax");
            // The text between the braces. With sql "a {$x} b", i is 2 and j ends at 6, so
            // Substring(3, 2) gives "$x".
            var hole = sql.Substring(i + 1, j - i - 2).Trim();
            // { } or {   } has nothing to evaluate and is a Syntax error.
            if (hole.Length == 0)
                throw new KScriptException("This @sql has an empty { }. Write {{ }} for braces.",
                    "Syntax");
            // The hole is evaluated as kscript in the caller's scope and module, so {$email} reads
            // the caller's $email variable.
            object? value = call.Interpreter.EvaluateText(Syntax.Markup.DecodedText.Plain(hole, 0), call.Scope, call.Module);
            // The SQL text before the hole is flushed first, so the text and parameters reach the
            // writer in their original order.
            writer.Append(text.ToString());
            // The buffer starts empty for the text after this hole.
            text.Clear();
            // A list becomes one parameter per item in parentheses: {$ids} with [1, 2, 3] writes
            // (?, ?, ?) in the dialect's own parameter form, ready for "in".
            if (Values.Unwrap(value) is List<object?> many)
            {
                // The parentheses come from here, so the SQL should say in {$ids} rather than in
                // ({$ids}).
                writer.Append("(");
                for (int k = 0; k < many.Count; k++)
                {
                    // Commas go between items, not before the first one.
                    if (k > 0) writer.Append(", ");
                    // Rows.ToDb converts each item to a database value for the dialect; the writer
                    // adds it as a parameter, never as text.
                    writer.Value(Rows.ToDb(many[k], null, dialect));
                }

                // An empty list gives (NULL), which is valid SQL; "x in (NULL)" matches no row,
                // where "in ()" would be a syntax error.
                if (many.Count == 0)
                    writer.Append("NULL");
                // Closes the list's parentheses.
                writer.Append(")");
            }
            else
                writer.Value(Rows.ToDb(value, null, dialect));
            // Moves i to the closing brace; the loop's i++ then resumes just after it.
            i = j - 1;
        }

        // Text after the last hole.
        writer.Append(text.ToString());
        // The statement and its parameters, for Database.Run or for describing.
        return writer.Build();
    }

    /// <summary>
    /// Runs bound SQL. A row-returning query gives mapped rows, shaped into a type when as is
    /// given; any other statement gives whatever Database.Run returned.
    /// </summary>
    private static object? RunSql(CallContext call, Database db, string sql, object? type)
    {
        // Bind uses the connection's own dialect, so parameter syntax matches the database it runs
        // on.
        object? raw = db.Run(call.Interpreter, Bind(call, sql, db.Dialect));
        // A result that isn't a list of row dictionaries, such as a changed-row count, is returned
        // unchanged.
        if (raw is not List<Dictionary<string, object?>> rows)
            return raw;
        // Each raw row goes through Rows.Map before the script sees it.
        List<object?> mapped = rows.Select(r => (object?)Rows.Map(r)).ToList();
        // With a type, Shapes.MapAs converts the rows; "The rows" names them in its error
        // messages.
        return type != null ? Shapes.MapAs(call.Interpreter, mapped, type, "The rows", call.Scope, call.Module) : mapped;
    }

    /// <summary>
    /// Backs $db-&gt;transaction(work, retries).
    /// </summary>
    private static object? Transaction(CallContext call, Database db, ICallable work, object? retries)
    {
        // No retries means 0: the work runs once. A given value must be a whole number of 0 or
        // more.
        int tries = retries == null ? 0 : Count(retries, "retries");
        // The work function runs inside the transaction, and its result is what the method
        // returns.
        return db.InTransaction(call.Interpreter, () => call.Call(work), tries);
    }


    private static void RegisterDatabase(KScriptPackage.PackageBuilder p)
    {
        // $db is a DefaultDatabase made for the module's directory, or the host's working
        // directory when there is no module; the methods below resolve it to a real connection
        // through DatabaseOf.
        p.Variable("db", "database",
            "The default database connection: $db->table('users'), $db->tables(), $db->create_table(User). " +
            "With no config it is SQLite in data/app.sqlite in the project folder; database.connections " +
            "in your config sets others.",
            (i, m) => new DefaultDatabase(i.Host, m?.Directory ?? i.Host.WorkingDirectory));

        // @db with no table returns the database; with a table it returns a query with no model,
        // whose rows are maps.
        var dbInfo = p.Command("db", "table?, connection?",
            "A query on a table with no model (`@db('users')->where(active: 1)->get()` gives maps), " +
            "or with no table the database itself. connection names one from database.connections in " +
            "your config.",
            "any", c =>
            {
                // The connection can be the second positional argument or named; a null value is
                // the same as leaving it out.
                string? connection = c.Has(1, "connection") && c.Arg(1, "connection") != null
                    ? Word(c.Arg(1, "connection"), "connection") : null;
                // Database.For gets a null connection name when none was given.
                Database db = Database.For(c, connection);
                // No table, or a null table: the connection itself is returned.
                if (!c.Has(0, "table") || c.Arg(0, "table") == null)
                    return db;
                // The table name comes through Word, so @db(users) and @db('users') both work.
                string table = Word(c.Arg(0, "table"), "@db()");
                // The table name is later used inside SQL, so only names that ModelInfo.IsName
                // accepts get through; 'users; drop' is refused.
                if (!ModelInfo.IsName(table))
                    throw new KScriptException($"'{table}' isn't a table name: use letters, digits and _.",
                        "Argument");
                // A query with null for its model, so rows come back as maps and model rules such
                // as guarded fields don't apply.
                return new Query(db, table, null);
            }).Info;
        // Keeps bare words, so @db(users) reads users as a name instead of a variable.
        dbInfo.KeepsBareWords = true;
        // Marks @db with the Table role; the loop in Register that sets Records has already run,
        // so this role stays.
        dbInfo.Role = Metadata.CallableRole.Table;

        // @sql runs text on a connection after Bind has made its holes into parameters.
        var sqlInfo = p.Command("sql", "text, as?, connection?",
            "Runs SQL. Each { } in it is worked out and sent as a parameter, never pasted in: " +
            "`@sql(\"select * from users where email = {$email}\")`. A query gives its rows as " +
            "maps (or as: a type); anything else gives how many rows it changed.", "any", c =>
            {
                // The connection is the third positional argument or named; when it is null, null
                // is passed to Database.For.
                string? connection = c.Arg(2, "connection") != null
                    ? Word(c.Arg(2, "connection"), "connection") : null;
                // c.Str(0)! takes the SQL text; as goes on to RunSql and may be null.
                return RunSql(c, Database.For(c, connection), c.Str(0)!, c.Arg(1, "as"));
            }).Info;
        // Keeps bare words, so a type after as: can be written as a name.
        sqlInfo.KeepsBareWords = true;
        // The Sql role, set after the Records loop has already run.
        sqlInfo.Role = Metadata.CallableRole.Sql;

        // QueryLog.Of reads the statements logged for this interpreter.
        p.Command("queries", "", "The SQL statements this run has sent, oldest first (the last 1000), " +
            "each as { sql, bindings, database }. In a test, only the test's own: " +
            "`expect(@queries(), count_at_most: 4)` catches a page that makes a query per row.", "list",
            c => QueryLog.Of(c.Interpreter));

        // The <transaction> element runs its children inside a transaction on the chosen
        // connection.
        p.Element(new Metadata.ElementInfo(
            name: "transaction",
            description: "Runs its statements in a transaction: what they save is kept when the block " +
                "ends, and undone if anything in it fails (the error then carries on). A transaction " +
                "inside another is a savepoint, so only its own changes are undone.",
            content: Metadata.ContentKind.Statements,
            attributes:
            [
                new("retries", Metadata.AttributeKind.Expression,
                    "Tries the block again this many times when the database is busy or a deadlock stops it."),
                new("connection", Metadata.AttributeKind.Text,
                    "The database connection, from database.connections in your config. " +
                    "Default: the default connection.")
            ])
        {
            Example = """
                <model name="Order">
                  <field name="total" type="number" />
                </model>
                <do>$db->create_table(Order)</do>
                <transaction>
                  <do>Order->create(total: 10)</do>
                </transaction>
                <echo>{ Order->count() }</echo>
                """
        }, run =>
        {
            // The connection attribute is taken as raw text and trimmed, not evaluated, unlike
            // retries below.
            string? connection = run.Raw("connection")?.Trim();
            // The connection is chosen from the host and the module's directory, not from a call
            // context, since an element run has no CallContext.
            var database = Database.For(run.Host, run.Module.Directory, connection);
            // retries is evaluated as an expression and must be a whole number of 0 or more;
            // ArgumentHint gives the label used in the error. Without the attribute, the block
            // runs once.
            int retries = run.Has("retries") ? Count(run.Eval("retries"), run.Module.ArgumentHint("transaction", "retries")) : 0;
            // InTransaction's result is not used: the element gives no value.
            database.InTransaction<object?>(
                run.Interpreter,
                () =>
                {
                    // The children run inside the transaction callback, so what they save is part
                    // of it.
                    run.RunChildren(null);
                    // The callback returns null because the element has no result.
                    return null;
                },
                retries);
            // The element produces no value, as <model> doesn't.
            return null;
        }, false, false);

        // The same model-less query as @db('name'), but on this database value.
        p.Method("database", "table", "name", "A query on a table with no model: rows come back as maps.",
            "query", (t, c) =>
            {
                // Word, so table(users) and table('users') both work.
                string table = Word(c.Arg(0), "->table()");
                // The same name check as @db, because the name goes into SQL.
                if (!ModelInfo.IsName(table))
                    throw new KScriptException($"'{table}' isn't a table name: use letters, digits and _.",
                        "Argument");
                // DatabaseOf resolves $db to its connection.
                return new Query(DatabaseOf(t, c), table, null);
            }).Info.KeepsBareWords = true;

        // Runs on this connection; there is no connection argument, unlike @sql.
        p.Method("database", "sql", "text, as?", "Runs SQL, like @sql, on this connection.", "any",
            (t, c) => RunSql(c, DatabaseOf(t, c), c.Str(0)!, c.Arg(1, "as"))).Info.KeepsBareWords = true;

        // Tables gives the names; Cast makes a script list of them.
        p.Method("database", "tables", "", "The names of the tables in the database.", "list", (t, c) =>
            DatabaseOf(t, c).Tables(c.Interpreter).Cast<object?>().ToList());

        // A model argument gives its table; otherwise the argument is read as a name by Word.
        p.Method("database", "describe_table", "table: model|string",
            "Returns columns, indexes, and keys for the named table or model.", "map", (t, c) =>
                TableDescription.Read(DatabaseOf(t, c), c,
                    ModelInfo.Of(c.Arg(0))?.Table ?? Word(c.Arg(0), "->describe_table()"))).Info.KeepsBareWords = true;

        // Accepts a model or a table name, as describe_table does.
        p.Method("database", "has_table", "name: model|string",
            "True when the database has a model's table or a table with the given name: " +
            "$db->has_table(User) or $db->has_table('users').", "bool", (t, c) =>
            {
                // ModelInfo.Of returns null for anything that isn't a model, and then the argument
                // is read as a table name.
                string table = ModelInfo.Of(c.Arg(0))?.Table ?? Word(c.Arg(0), "->has_table()");
                // Checked against the tables the database lists, so the answer reflects the
                // database now, not the models declared.
                return DatabaseOf(t, c).Tables(c.Interpreter).Contains(table);
            }).Info.KeepsBareWords = true;

        // Only a model is accepted, because the table, indexes and pivots are built from its
        // declaration.
        p.Method("database", "create_table", "model: model",
            "Makes a model's table and indexes, if the database doesn't have them yet, and the pivot " +
            "tables of its many to many relations whose other table is there. Make the tables a model " +
            "links to first. Good for scripts and tests; projects use migrations.", "bool", (t, c) =>
            {
                // Anything that isn't a model throws, naming what was given.
                ModelInfo model = ModelInfo.Of(c.Arg(0)) ?? throw new KScriptException(
                    $"->create_table() needs a model, such as User, but got {Values.Describe(c.Arg(0))}.",
                    "Argument");
                // CreateModelTable decides what to create and returns the bool the help text
                // describes.
                return DatabaseOf(t, c).CreateModelTable(c.Interpreter, model);
            });

        // Drops a table by name or by a model's table, reporting whether it was there.
        p.Method("database", "drop_table", "table",
            "Deletes a table and everything in it, if it is there: a name, or a model's table. " +
            "True when there was one.", "bool", (t, c) =>
            {
                // A model gives its table; otherwise the argument is a name.
                string table = ModelInfo.Of(c.Arg(0))?.Table ?? Word(c.Arg(0), "->drop_table()");
                // The name check comes first, because the name is put into the DROP statement.
                if (!ModelInfo.IsName(table))
                    throw new KScriptException($"'{table}' isn't a table name: use letters, digits and _.",
                        "Argument");
                // Resolved once and used for both the check and the drop.
                Database db = DatabaseOf(t, c);
                // Read before dropping, because the IF EXISTS drop doesn't report whether a table
                // was there.
                bool had = db.Tables(c.Interpreter).Contains(table);
                // The name is quoted by the dialect and there are no parameters; the table is also
                // passed to Execute.
                db.Execute(c.Interpreter, new SqlStatement(
                    "DROP TABLE IF EXISTS " + db.Dialect.Quote(table), []), table);
                // True only when the table was listed before the drop.
                return had;
            }).Info.KeepsBareWords = true;

        // The function form of <transaction>: work's result is returned, and retries goes through
        // Count in Transaction.
        p.Method("database", "transaction", "work: fn, retries?: number",
            "Runs work in a transaction on this connection and returns what it returns: everything it " +
            "saves is kept together, or (when it fails) not at all. retries tries again when the database " +
            "is busy.", "any",
            (t, c) => Transaction(c, DatabaseOf(t, c), c.Fn(0), c.Arg(1, "retries")));

        // Declared with a type and help text only; this registration gives no getter.
        p.Field("database", "name", "string", "The connection's name in kscript.json.");
        // Declared with a type and help text only, like name.
        p.Field("database", "driver", "string", "The kind of database: sqlite, postgres, mysql or sqlserver.");
        // Declared with a type and help text only, like name.
        p.Field("database", "file", "string", "The database file, for SQLite, or null.");
        // The getter resolves a DefaultDatabase as DatabaseOf does, then asks the connection
        // whether a transaction is open for this interpreter.
        p.Field("database", "is_in_transaction", "bool", "True while a transaction is open on this connection.",
            (t, i) => (t is DefaultDatabase serviced ? serviced.Resolve() : (Database)t!).InTransaction(i));
    }

    private static void RegisterExamples(KScriptPackage.PackageBuilder p)
    {
        // Examples shown on hover: the shared query examples on both models and queries.
        foreach ((string name, string example) in SharedQueryExamples)
            p.Examples(("model->" + name, example), ("query->" + name, example));

        // The remaining examples, one per name. Each one sets up its own models and tables first,
        // so it runs by itself.
        p.Examples(
            ("query->create", """
            <model name="Author" fields="name: string, posts: Post[]" />
            <model name="Post" fields="title: string, published: bool = false, author: Author" />
            <do>$db->create_table(Author); $db->create_table(Post)</do>
            <let name="ada" value="Author->create(name: 'Ada')" />
            <do>Post->create(title: 'Notes', published: true, author: $ada); Post->create(title: 'Draft', author: $ada)</do>
            <let name="post" value="$ada->posts()->create(title: 'Hello')" />
            <echo>{ $post.title } by { $post.author.name }</echo>
            """),
            ("query->attach", """
            <model name="Post" fields="title: string, tags: Tag[]" />
            <model name="Tag" fields="name: string, posts: Post[]" />
            <do>$db->create_table(Post); $db->create_table(Tag)</do>
            <let name="post" value="Post->create(title: 'Hello')" />
            <let name="news" value="Tag->create(name: 'news')" />
            <let name="tips" value="Tag->create(name: 'tips')" />
            <echo>{ $post->tags()->attach([$news, $tips]) } linked</echo>
            <echo>{ $post->tags()->order_by(name)->pluck(name) }</echo>
            """),
            ("query->detach", """
            <model name="Post" fields="title: string, tags: Tag[]" />
            <model name="Tag" fields="name: string, posts: Post[]" />
            <do>$db->create_table(Post); $db->create_table(Tag)</do>
            <let name="post" value="Post->create(title: 'Hello')" />
            <let name="news" value="Tag->create(name: 'news')" />
            <let name="tips" value="Tag->create(name: 'tips')" />
            <do>$post->tags()->attach([$news, $tips])</do>
            <echo>{ $post->tags()->detach($news) } unlinked</echo>
            <echo>{ $post->tags()->pluck(name) }</echo>
            """),
            ("query->sync", """
            <model name="Post" fields="title: string, tags: Tag[]" />
            <model name="Tag" fields="name: string, posts: Post[]" />
            <do>$db->create_table(Post); $db->create_table(Tag)</do>
            <let name="post" value="Post->create(title: 'Hello')" />
            <let name="news" value="Tag->create(name: 'news')" />
            <let name="tips" value="Tag->create(name: 'tips')" />
            <do>$post->tags()->attach($news)</do>
            <let name="changes" value="$post->tags()->sync([$tips])" />
            <echo>linked { $changes.attached }, unlinked { $changes.detached }</echo>
            <echo>{ $post->tags()->pluck(name) }</echo>
            """),
            ("query->toggle", """
            <model name="Post" fields="title: string, tags: Tag[]" />
            <model name="Tag" fields="name: string, posts: Post[]" />
            <do>$db->create_table(Post); $db->create_table(Tag)</do>
            <let name="post" value="Post->create(title: 'Hello')" />
            <let name="news" value="Tag->create(name: 'news')" />
            <let name="tips" value="Tag->create(name: 'tips')" />
            <do>$post->tags()->attach($news)</do>
            <do>$post->tags()->toggle([$news, $tips])</do>
            <echo>{ $post->tags()->pluck(name) }</echo>
            """),

            ("model->create", """
            <model name="Note" fields="text: string, pinned: bool = false" />
            <do>$db->create_table(Note)</do>
            <let name="note" value="Note->create(text: 'Buy milk')" />
            <echo>{ $note.id }: { $note.text }, pinned: { $note.pinned }</echo>
            """),
            ("model->all", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->all()->map(fn(t) => $t.title) }</echo>
            """),

            ("model->first_or_create", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="plan" value="Task->first_or_create({ title: 'Plan' }, { points: 2 })" />
            <let name="again" value="Task->first_or_create({ title: 'Plan' })" />
            <echo>{ $plan.points } points; same record: { $again.id == $plan.id }; { Task->count() } tasks</echo>
            """),
            ("model->first_or_new", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="plan" value="Task->first_or_new({ title: 'Plan' }, { points: 2 })" />
            <echo>{ $plan->is_saved() }</echo>
            <do>$plan->save()</do>
            <echo>{ Task->count() } tasks</echo>
            """),
            ("model->update_or_create", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="ship" value="Task->update_or_create({ title: 'Ship it' }, { points: 8 })" />
            <let name="plan" value="Task->update_or_create({ title: 'Plan' }, { points: 1 })" />
            <echo>{ $ship.points } points; { Task->count() } tasks</echo>
            """),
            ("grouped_query->count", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->group_by(done)->count() }</echo>
            """),
            ("grouped_query->sum", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->group_by(done)->sum(points) }</echo>
            """),
            ("grouped_query->average", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->group_by(done)->average(points) }</echo>
            """),
            ("grouped_query->min", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->group_by(done)->min(points) }</echo>
            """),
            ("grouped_query->max", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ Task->group_by(done)->max(points) }</echo>
            """),
            ("model->query", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="query" value="Task->query()" />
            <let name="query" value="$query->where(done: false)" />
            <echo>{ $query->count() } to do</echo>
            """),
            ("model->fake", """
            <model name="Person" fields="name: string, email: email" />
            <do>$db->create_table(Person)</do>
            <let name="joan" value="Person->fake(name: 'Joan')" />
            <echo>{ $joan.name } { $joan.email->ends_with('@example.com') }</echo>
            """),
            ("model->fake_many", """
            <model name="Person" fields="name: string, email: email" />
            <do>$db->create_table(Person)</do>
            <let name="people" value="Person->fake_many(3)" />
            <echo>{ $people->count() } made, { Person->count() } saved</echo>
            """),
            ("record->save", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <do>$task.done = true</do>
            <do>$task->save()</do>
            <echo>{ Task->find(1).done }</echo>
            """),
            ("record->update", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <do>$task->update(points: 8)</do>
            <echo>{ Task->find(1).points }</echo>
            """),
            ("record->delete", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->find(2)->delete()</do>
            <echo>{ Task->count() } left, { Task->with_trashed()->count() } in the table</echo>
            """),
            ("record->force_delete", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->find(2)->force_delete()</do>
            <echo>{ Task->with_trashed()->count() } in the table</echo>
            """),
            ("record->is", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <echo>{ $task->is(Task->first()) } { $task->is(2) }</echo>
            """),
            ("record->restore", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(2)" />
            <do>$task->delete()</do>
            <do>$task->restore()</do>
            <echo>{ Task->count() } tasks</echo>
            """),
            ("record->fresh", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <do>Task->where(title: 'Write docs')->update(points: 9)</do>
            <echo>{ $task.points }, then { $task->fresh().points }</echo>
            """),
            ("record->is_dirty", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <do>$task.points = 4</do>
            <echo>{ $task->is_dirty() } { $task->is_dirty('title') }</echo>
            """),
            ("record->dirty", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <do>$task.points = 4; $task.done = true</do>
            <echo>{ $task->dirty() }</echo>
            """),

            ("record->load", """
            <model name="Author" fields="name: string, posts: Post[]" />
            <model name="Post" fields="title: string, published: bool = false, author: Author" />
            <do>$db->create_table(Author); $db->create_table(Post)</do>
            <let name="ada" value="Author->create(name: 'Ada')" />
            <do>Post->create(title: 'Notes', published: true, author: $ada); Post->create(title: 'Draft', author: $ada)</do>
            <let name="post" value="Post->first()" />
            <do>$post->load(author)</do>
            <echo>{ $post.author.name }</echo>
            """),
            ("record->increment", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <do>$task->increment(points, by: 2)</do>
            <echo>{ $task.points } { Task->find(1).points }</echo>
            """),
            ("record->decrement", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <do>$task->decrement(points)</do>
            <echo>{ $task.points }</echo>
            """),
            ("record->touch", """
            <model name="Note" with="Timestamps" fields="text: string" />
            <do>$db->create_table(Note)</do>
            <let name="note" value="Note->create(text: 'Hi')" />
            <do>$note->touch()</do>
            <echo>{ $note.updated_at >= $note.created_at }</echo>
            """),
            ("record->replicate", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="copy" value="Task->find(1)->replicate(except: [title])" />
            <do>$copy.title = 'Write more docs'</do>
            <do>$copy->save()</do>
            <echo>{ $copy.id }: { $copy.title }, { $copy.points } points</echo>
            """),
            ("record->is_saved", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="task" value="Task->find(1)" />
            <echo>{ $task->is_saved() }</echo>
            """),

            ("password_hash->verify", """
            <model name="Account" fields="email: email, password: password" />
            <do>$db->create_table(Account)</do>
            <let name="account" value="Account->create(email: 'joan@example.com', password: 'correct horse')" />
            <echo>{ $account.password->verify('correct horse') } { $account.password->verify('wrong') }</echo>
            """),
            ("password_hash->needs_rehash", """
            <model name="Account" fields="email: email, password: password" />
            <do>$db->create_table(Account)</do>
            <let name="account" value="Account->create(email: 'joan@example.com', password: 'correct horse')" />
            <echo>{ $account.password->needs_rehash('bcrypt') }</echo>
            """),

            ("database->table", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ $db->table('tasks')->where(done: false)->count() } rows</echo>
            """),
            ("database->sql", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="rows" value="$db->sql('select title from tasks order by points')" />
            <echo>{ $rows->map(fn(r) => $r.title) }</echo>
            """),
            ("database->tables", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ $db->tables() }</echo>
            """),
            ("database->describe_table", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="table" value="$db->describe_table(Task)" />
            <echo>{ $table.columns->map(fn(c) => $c.name) }</echo>
            """),
            ("database->has_table", """
            <model name="Note" fields="text: string" />
            <echo>{ $db->has_table(Note) }</echo>
            <do>$db->create_table(Note)</do>
            <echo>{ $db->has_table('notes') }</echo>
            """),
            ("database->create_table", """
            <model name="Note" fields="text: string" />
            <echo>{ $db->create_table(Note) } { $db->create_table(Note) }</echo>
            """),
            ("database->drop_table", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ $db->drop_table(Task) } { $db->has_table('tasks') }</echo>
            """),
            ("database->transaction", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>$db->transaction(fn() => Task->where(done: false)->update(done: true))</do>
            <echo>{ Task->where(done: true)->count() } done</echo>
            """),

            ("@db", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <echo>{ @db('tasks')->where(done: false)->pluck(title) }</echo>
            """),
            ("@sql", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <let name="least" value="3" />
            <let name="rows" value='@sql("select title from tasks where points >= {$least} order by title")' />
            <echo>{ $rows->map(fn(r) => $r.title) }</echo>
            """),
            ("@queries", """
            <model name="Task" with="SoftDeletes" fields="title: string, done: bool = false, points: int = 1" unique="title" />
            <do>$db->create_table(Task); Task->insert([{ title: 'Write docs', points: 3 }, { title: 'Fix bug', done: true, points: 2 }, { title: 'Ship it', points: 5 }])</do>
            <do>Task->where(done: false)->count()</do>
            <echo>{ @queries()->last().sql }</echo>
            """)
        );
    }
}
