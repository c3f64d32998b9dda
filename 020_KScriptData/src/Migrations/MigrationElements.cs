/*
 * Turns the elements of a migration file into a MigrationPlan without running any SQL. Each
 * element's handler gets the plan through Plan, which reads it from the shared host Items, where
 * kscript db must put it before the file runs. Field, Index and Key elements fill the TableSpec
 * that CreateTable holds in the plan's Table while its children run. Down sets the plan's InDown
 * flag for as long as its children run. A Run element stores its code as a closure that runs
 * later, when the plan executes. Column checks a column's attributes and turns them into a
 * ColumnSpec for CreateTable's Field, AddField and ChangeField.
 */
using KScript.Metadata;
using KScript.Runtime;

namespace KScript.Data.Migrations;

/// <summary>The migration elements: a migration file, its Down block, and one element for each kind of step.
/// Each step only adds itself to the migration's plan.</summary>
internal static class MigrationElements
{
    /// <summary>A column's attributes, after the table when the element names one.</summary>
    private static AttributeInfo[] ColumnAttributes(bool table, string? what, bool existing = false) => new[]
    {
        table ? new AttributeInfo("table", AttributeKind.Text, "The table " + what + ".", true) { Literal = true, Type = "table" } : null!,
        new AttributeInfo("name", AttributeKind.Text, "The column's name.", true) { Literal = true, Type = existing ? "table.fields" : null },
        new AttributeInfo("type", AttributeKind.Enum, "string, int, number, bool, date, email, handle, uuid, password, json or enum (with values:). Each database stores it the way models do.", true) { Type = WordUnion.Write(TypeWords) },
        new AttributeInfo("max", AttributeKind.Expression, "The most characters a string may have: varchar(max)."),
        new AttributeInfo("values", AttributeKind.Text, "The words an enum column may hold: [member, admin], or the enum it takes them from: NoteColor.") { NameList = true },
        new AttributeInfo("optional", AttributeKind.Bool, "Lets the column be empty (null)."),
        new AttributeInfo("default", AttributeKind.Expression, "What the database fills in when a row doesn't give it: 'member', 0, true."),
        new AttributeInfo("key", AttributeKind.Bool, "true makes it the table's key."),
        new AttributeInfo("auto", AttributeKind.Bool, "true on an int key: the database numbers the rows itself."),
        new AttributeInfo("references", AttributeKind.Text, "A foreign key: the table the column points to.") { Literal = true, Type = "table" },
        new AttributeInfo("references_column", AttributeKind.Text, "The column it points to there, the table's key by default.") { Literal = true, Type = "references.fields" },
        new AttributeInfo("on_delete", AttributeKind.Enum, "What deleting the row it points to does: cascade (the default for a required column), set_null (the default for one that may be null) or restrict.") { Type = "cascade|set_null|restrict" },
    }.Where(a => a is not null).ToArray()!;

    /// <summary>An index's attributes, after the table when the element names one.</summary>
    private static AttributeInfo[] IndexAttributes(bool table) => new[]
    {
        table ? new AttributeInfo("table", AttributeKind.Text, "The table.", true) { Literal = true, Type = "table" } : null!,
        new AttributeInfo("columns", AttributeKind.Text, "The columns, in order: [status, created_at].", true) { NameList = true, Type = table ? "table.fields[]" : "CreateTable.fields[]" },
        new AttributeInfo("unique", AttributeKind.Bool, "Stops two rows from having the same values: Index(columns: [email], unique)."),
    }.Where(a => a is not null).ToArray()!;

    /// <summary>An element that is one step of a migration, in the migration itself or in its Down block.</summary>
    private static ElementInfo Step(string name, string description, ContentKind content, string example, params AttributeInfo[] attributes)
        => Step(name, description, content, example, stepsOnly: false, attributes);

    /// <summary>
    /// Wraps the example in a Migration element and lets the step sit only in Migration or Down,
    /// through Steps; the params overload above always passes stepsOnly as false, and only
    /// CreateTable sets it to true.
    /// </summary>
    private static ElementInfo Step(string name, string description, ContentKind content, string example, bool stepsOnly, AttributeInfo[] attributes)
        => new(name, description, content, attributes)
        {
            Context = ElementContext.Script,
            MustBeInside = Steps,
            StepsOnly = stepsOnly,
            Example = "<KScript.Migration>\n  " + example + "\n</KScript.Migration>",
        };

    public static void Register(KScriptPackage.PackageBuilder p)
    {
        p.Element(
            new ElementInfo("Migration", "A migration file, in database/migrations: the steps that change the tables, run in order by kscript db migrate and undone by kscript db rollback. kscript db diff writes them from the models.", ContentKind.Statements)
            {
                Context = ElementContext.Script, StepsOnly = true, CodeStep = "Run",
                Example = "<KScript.Migration>\n  <AddField table=\"users\" name=\"bio\" type=\"string\" optional=\"true\" />\n</KScript.Migration>",
            },
            (run =>
            {
                // Plan throws when no plan is stored, so a migration file run on its own fails
                // before any child element runs.
                Plan(run);
                // The children are the steps, and each one adds itself to the plan in document
                // order, which is the order they will run in.
                run.RunChildren();
                return null;
            }));
        p.Element(
            Step("CreateTable", "Makes a table, with a Field for each column, its Index lines and a Key of two columns if it has one.", ContentKind.Statements,
                "<CreateTable name=\"posts\">\n    <Field name=\"id\" type=\"int\" key=\"true\" auto=\"true\" />\n    <Field name=\"title\" type=\"string\" max=\"200\" />\n  </CreateTable>",
                stepsOnly: true,
                new[] { new AttributeInfo("name", AttributeKind.Text, "The table's name.", true) { Literal = true } }),
            (run =>
            {
                var migration = Plan(run);
                // Field, Index and Key find this TableSpec through InTable while the children
                // below run; the table's name is trimmed, so name=" posts " gives "posts".
                migration.Table = new TableSpec { Name = run.RequiredRaw("name").Trim() };
                try
                {
                    // The step is added only after the children have filled in the columns,
                    // indexes and key, so it carries the whole table, and a child that throws
                    // means no step is added.
                    run.RunChildren();
                    migration.Add(new CreateTableStep(migration.Table));
                }
                finally { migration.Table = null; }
                // Table is cleared even when a child throws, so a later Field outside any
                // CreateTable gets InTable's error instead of landing in a table that was already
                // finished.
                return null;
            }));
        p.Element(
            new ElementInfo("Field", "A column of the table CreateTable makes.", ContentKind.Empty, ColumnAttributes(false, null)) { Context = ElementContext.Script, MustBeInside = new[] { "CreateTable" }, Example = "<KScript.Migration>\n  <CreateTable name=\"users\">\n    <Field name=\"email\" type=\"email\" />\n  </CreateTable>\n</KScript.Migration>" },
            (run =>
            {
                // Column checks the attributes before the column is added; InTable throws when no
                // CreateTable is filling a table.
                InTable(run).Columns.Add(Column(run));
                return null;
            }));
        p.Element(
            new ElementInfo("Index", "An index of the table CreateTable makes.", ContentKind.Empty, IndexAttributes(false)) { Context = ElementContext.Script, MustBeInside = new[] { "CreateTable" }, Example = "<KScript.Migration>\n  <CreateTable name=\"orders\">\n    <Field name=\"status\" type=\"string\" />\n    <Field name=\"created_at\" type=\"date\" />\n    <Index columns=\"status, created_at\" />\n  </CreateTable>\n</KScript.Migration>" },
            (run =>
            {
                var columns = Names(run, "columns");
                // The index is given no name (null), and it is unique only when unique is set,
                // since the flag defaults to false.
                InTable(run).Indexes.Add(new TableIndex(null, columns, run.Flag("unique", false)));
                return null;
            }));
        p.Element(
            new ElementInfo("Key", "A key of two or more columns, for the table CreateTable makes: a pivot table's.", ContentKind.Empty, new AttributeInfo("columns", AttributeKind.Text, "The columns: [post_id, tag_id].", true) { NameList = true, Type = "CreateTable.fields[]" }) { Context = ElementContext.Script, MustBeInside = new[] { "CreateTable" }, Example = "<KScript.Migration>\n  <CreateTable name=\"post_tag\">\n    <Field name=\"post_id\" type=\"int\" />\n    <Field name=\"tag_id\" type=\"int\" />\n    <Key columns=\"post_id, tag_id\" />\n  </CreateTable>\n</KScript.Migration>" },
            (run =>
            {
                // A second Key in the same CreateTable replaces the first, because the property is
                // assigned, not appended to.
                InTable(run).Key = Names(run, "columns");
                return null;
            }));
        p.Element(
            Step("DropTable", "Drops a table and its rows. Rollback makes it again, empty.", ContentKind.Empty, "<DropTable name=\"sessions\" />",
                new AttributeInfo("name", AttributeKind.Text, "The table.", true) { Literal = true, Type = "table" }),
            (run =>
            {
                Plan(run).Add(new DropTableStep(run.RequiredRaw("name").Trim()));
                return null;
            }));
        p.Element(
            Step("RenameTable", "Renames a table. Foreign keys that point to it follow.", ContentKind.Empty, "<RenameTable from=\"people\" to=\"users\" />",
                new AttributeInfo("from", AttributeKind.Text, "The table's name now.", true) { Literal = true, Type = "table" },
                new AttributeInfo("to", AttributeKind.Text, "Its new name.", true) { Literal = true }),
            (run =>
            {
                // Both names are required and trimmed.
                Plan(run).Add(new RenameTableStep(run.RequiredRaw("from").Trim(), run.RequiredRaw("to").Trim()));
                return null;
            }));
        p.Element(
            Step("AddField", "Adds a column to a table. A required column needs a default when the table has rows.", ContentKind.Empty,
                "<AddField table=\"users\" name=\"bio\" type=\"string\" optional=\"true\" />", ColumnAttributes(true, "to add it to")),
            (run =>
            {
                // The column goes through the same checks as a CreateTable Field, with the table
                // name trimmed.
                Plan(run).Add(new AddColumnStep(run.RequiredRaw("table").Trim(), Column(run)));
                return null;
            }));
        p.Element(
            Step("DropField", "Drops a column, with its indexes. Rollback adds it back, empty.", ContentKind.Empty, "<DropField table=\"users\" name=\"nickname\" />",
                new AttributeInfo("table", AttributeKind.Text, "The table.", true) { Literal = true, Type = "table" },
                new AttributeInfo("name", AttributeKind.Text, "The column.", true) { Literal = true, Type = "table.fields" }),
            (run =>
            {
                Plan(run).Add(new DropColumnStep(run.RequiredRaw("table").Trim(), run.RequiredRaw("name").Trim()));
                return null;
            }));
        p.Element(
            Step("RenameField", "Renames a column, keeping its rows.", ContentKind.Empty, "<RenameField table=\"users\" from=\"nick\" to=\"handle\" />",
                new AttributeInfo("table", AttributeKind.Text, "The table.", true) { Literal = true, Type = "table" },
                new AttributeInfo("from", AttributeKind.Text, "The column's name now.", true) { Literal = true, Type = "table.fields" },
                new AttributeInfo("to", AttributeKind.Text, "Its new name.", true) { Literal = true }),
            (run =>
            {
                Plan(run).Add(new RenameColumnStep(run.RequiredRaw("table").Trim(), run.RequiredRaw("from").Trim(), run.RequiredRaw("to").Trim()));
                return null;
            }));
        p.Element(
            Step("ChangeField", "Changes a column to the one described: its type, whether it may be null, its default or what it references. The rows are kept.", ContentKind.Empty,
                "<ChangeField table=\"users\" name=\"bio\" type=\"string\" max=\"500\" optional=\"true\" />", ColumnAttributes(true, "the column is in", existing: true)),
            (run =>
            {
                // The step carries the whole column as it should be after the change, built by the
                // same Column checks, and not just the attributes that change.
                Plan(run).Add(new ChangeColumnStep(run.RequiredRaw("table").Trim(), Column(run)));
                return null;
            }));
        p.Element(
            Step("AddIndex", "Adds an index to a table.", ContentKind.Empty, "<AddIndex table=\"orders\" columns=\"status, created_at\" />", IndexAttributes(true)),
            (run =>
            {
                Plan(run).Add(new AddIndexStep(run.RequiredRaw("table").Trim(), Names(run, "columns"), run.Flag("unique", false)));
                return null;
            }));
        p.Element(
            Step("DropIndex", "Drops the index on these columns.", ContentKind.Empty, "<DropIndex table=\"orders\" columns=\"status\" />", IndexAttributes(true)),
            (run =>
            {
                // Both the columns list and the unique flag are read, the same way AddIndex reads
                // them.
                Plan(run).Add(new DropIndexStep(run.RequiredRaw("table").Trim(), Names(run, "columns"), run.Flag("unique", false)));
                return null;
            }));
        p.Element(
            Step("Sql", "SQL to run as it is, for what the other steps can't do. db diff doesn't see what it changes, and rollback needs its down: to undo it.", ContentKind.Empty, "<Sql up=\"UPDATE users SET active = TRUE\" down=\"UPDATE users SET active = FALSE\" />",
                new AttributeInfo("up", AttributeKind.Text, "The SQL that migrates.", true) { Literal = true },
                new AttributeInfo("down", AttributeKind.Text, "The SQL that undoes it.") { Literal = true }),
            (run =>
            {
                // The SQL is passed as written, without trimming; down is left null when the
                // attribute is absent.
                Plan(run).Add(new SqlStep(run.RequiredRaw("up"), run.Raw("down")));
                return null;
            }));
        p.Element(
            Step("Run", "KScript that runs at its place among the steps, in the migration's transaction: to move rows into a table or column made above it before an old one is dropped. db diff can't see what it does, and rollback needs a Down block to undo it.", ContentKind.Statements,
                "<Run>\n    <do>@db('users')->where(name: '')->update(name: 'Guest')</do>\n  </Run>"),
            (run =>
            {
                // Everything the closure needs is copied into locals now, because the code only
                // runs later, when the plan executes this step.
                var migration = Plan(run);
                var interpreter = run.Interpreter;
                var module = run.Module;
                var element = run.Element;
                var scope = run.Scope;
                // The step keeps the first part of the module position of the element's start, the
                // interpreter and the closure, and the last argument is given as null.
                migration.Add(new RunStep(module.PositionOf(element.Span.Start).Item1, interpreter, () =>
                {
                    // Each time the step runs, the children get a fresh child scope, and a
                    // KScriptException is thrown again with the module's location.
                    try { interpreter.ExecuteChildren(element, scope.Child(), module); }
                    catch (KScriptException e) { throw Interpreter.WithLocation(e, module); }
                }, null));
                return null;
            }));
        p.Element(
            new ElementInfo("Down", "The steps that undo the migration, run by kscript db rollback in place of undoing each step.", ContentKind.Statements) { Context = ElementContext.Script, MustBeInside = new[] { "Migration" }, StepsOnly = true, CodeStep = "Run", Example = "<KScript.Migration>\n  <Sql up=\"...\" />\n  <Down>\n    <Sql up=\"...\" />\n  </Down>\n</KScript.Migration>" },
            (run =>
            {
                var migration = Plan(run);
                // A second Down in the same migration is an error, because Down is already set
                // after the first one.
                if (migration.Down is not null) throw run.Error("A migration has one Down block.", null, "Migration");
                migration.Down = new();
                // What children run while the Down is filled goes there, not in Up.
                migration.InDown = true;
                // InDown is reset in finally, so a child that throws can't leave later steps going
                // into Down.
                try { run.RunChildren(); }
                finally { migration.InDown = false; }
                return null;
            }));
    }

    /// <summary>The migration the elements are adding to: kscript db keeps the one it started from in the host Items.</summary>
    private static MigrationPlan Plan(ElementRun run)
    {
        // The host Items are shared, so the lookup is made under a lock on them.
        lock (run.Host.Items)
        {
            if (run.Host.Items.TryGetValue("KScript.Data.Migration", out var stored) && stored is MigrationPlan plan) return plan;
            // When the plan key is missing but the running key is present, the element is being
            // run from inside a Run block's code, so the error names that case.
            if (run.Host.Items.ContainsKey("KScript.Data.MigrationRunning")) throw run.Error($"{run.Element.Name} goes beside Run {{ }}, not inside it: a Run block holds the code that runs between the steps.", null, "Migration");
        }
        // Reached when neither key is present, that is, when the file was run outside kscript db
        // migrate or rollback.
        throw run.Error("A migration runs with kscript db migrate (or db rollback), not on its own.", null, "Migration");
    }

    /// <summary>The table a CreateTable is filling.</summary>
    private static TableSpec InTable(ElementRun run) => Plan(run).Table ?? throw run.Error($"<{run.Element.Name}> goes inside a CreateTable.", null, "Migration");

    /// <summary>Column or table names, as [a, b] or a plain list.</summary>
    private static List<string> Names(ElementRun run, string attribute)
    {
        var names = NameList.Names(run.RequiredRaw(attribute));
        // For example columns="[]" parses to no names and stops here, with the attribute named in
        // the error.
        if (names.Count == 0) throw run.Error($"{attribute} needs at least one column.", attribute, "Migration");
        return names;
    }

    /// <summary>The words an enum column holds: the members of the enum it names (values: NoteColor), or the words listed (values: [low, high]).</summary>
    private static List<string> ColumnWords(ElementRun run)
    {
        // Column calls this only when values is present; a missing or blank value becomes an empty
        // string, which IsEnumName rejects, so it is parsed as a list.
        var text = run.Raw("values")?.Trim() ?? string.Empty;
        if (!IsEnumName(text)) return NameList.Names(text);
        // A name is evaluated as an expression, and unwrapped, and it must give an EnumType; for
        // example values: NoteColor must name an enum in scope.
        if (Values.Unwrap(run.Eval("values")) is not EnumType type) throw run.Error($"values: names an enum (values: NoteColor) or lists the words (values: [low, high]); {text} isn't an enum.", "values", "Migration");
        // The column takes the enum's member names as its words.
        return type.Names.ToList();
    }

    /// <summary>Whether a values: of an Enum column names an enum (NoteColor) rather than listing its words.</summary>
    internal static bool IsEnumName(string text)
    {
        text = text?.Trim() ?? string.Empty;
        // An empty text, an array such as [low, high], or a text with more than one dot can't be
        // an enum name, so a.b.c gives false.
        if (text.Length == 0 || NameList.IsArray(text) || text.Count(c => c == '.') > 1) return false;
        // Each part must start with a letter or underscore and hold only letters, digits and
        // underscores, so "low, high" fails on its comma and "1x" fails on its first character.
        foreach (var part in text.Split('.'))
            if (part.Length == 0 || !(char.IsLetter(part[0]) || part[0] == '_') || !part.All(c => char.IsLetterOrDigit(c) || c == '_')) return false;
        // A single word counts as an enum only when it starts upper-case, so NoteColor is true and
        // low is false, while any dotted name such as Models.NoteColor is true.
        return text.Contains('.') || char.IsUpper(text[0]);
    }

    /// <summary>A column's attributes, written the way the metadata names them.</summary>
    private static ColumnSpec Column(ElementRun run)
    {
        var typeText = run.RequiredRaw("type").Trim();
        // KindOf gives null for a word it doesn't know, and the error then lists every type word.
        var kind = ColumnSpec.KindOf(typeText) ?? throw run.Error($"'{typeText}' isn't a column type. Use {string.Join(", ", TypeWords)}.", "type", "Migration");
        // Words are read for any column that has values, but only an enum column keeps them in the
        // ColumnSpec below.
        var words = run.Has("values") ? ColumnWords(run) : null;
        if (kind == ColumnKind.Enum && (words is null || words.Count == 0)) throw run.Error("An enum column needs its values: values: [member, admin].", "values", "Migration");
        // max is read as a number, with 0 as the fallback, and cast to int; it stays null when
        // absent, so an omitted max is not mistaken for a bad one.
        var length = run.Has("max") ? (int?)(int)run.Number("max", 0) : null;
        // max: 0 or a negative max is rejected here.
        if (length is <= 0) throw run.Error("max should be a number of characters, more than 0.", "max", "Migration");
        var defaultValue = run.Has("default") ? run.Eval("default") : null;
        // The default is evaluated, so a number arrives as a double; anything else, such as a
        // list, is rejected.
        if (defaultValue is not null and not string and not double and not bool) throw run.Error("A default is text, a number, true or false.", "default", "Migration");
        // An enum default must be a string that is one of the words, compared case-sensitively, so
        // 'Admin' fails against [member, admin].
        if (kind == ColumnKind.Enum && defaultValue is not null && (defaultValue is not string word || !words!.Contains(word, StringComparer.Ordinal))) throw run.Error($"'{defaultValue}' isn't one of this column's values: {string.Join(", ", words!)}.", "default", "Migration");
        var key = run.Flag("key", false);
        var auto = run.Flag("auto", false);
        // auto is accepted only on an int key, so type: int with key and auto passes, while auto
        // on a string key fails.
        if (auto && (!key || kind != ColumnKind.Integer)) throw run.Error("auto numbers the rows of an int key: type: int, key, auto.", "auto", "Migration");
        var references = run.Raw("references")?.Trim();
        // The underscore becomes a space, so set_null is compared and stored as "set null".
        var onDelete = run.Raw("on_delete")?.Trim().Replace('_', ' ');
        var optional = run.Flag("optional", false);
        // The check reads the optional flag itself, so it runs before key can make the column
        // non-nullable below.
        if (onDelete == "set null" && !optional) throw run.Error("on_delete: set_null needs a column that may be empty (optional).", "on_delete", "Migration");
        // An email column with no max gets a length of 254, and on_delete is dropped when the
        // column references nothing.
        return new()
        {
            Name = run.RequiredRaw("name").Trim(),
            Kind = kind,
            // A key is never empty, whatever optional says.
            Nullable = optional && !key,
            Length = length ?? (kind == ColumnKind.Email ? 254 : null),
            Words = kind == ColumnKind.Enum ? words : null,
            IsKey = key,
            AutoIncrement = auto,
            Default = defaultValue,
            References = references,
            ReferencesColumn = run.Raw("references_column")?.Trim(),
            OnDelete = references is null ? null : onDelete,
        };
    }

    /// <summary>The word each column type is written as.</summary>
    private static readonly string[] TypeWords = ColumnSpec.TypeWords.Select(t => t.Item1).ToArray();

    /// <summary>Where the steps can go in a migration.</summary>
    private static readonly string[] Steps = { "Migration", "Down" };
}

/// <summary>A migration file: its name, its path and the plan of steps its elements made.</summary>
internal sealed class MigrationFile
{
    public string Name { get; init; }
    public string Path { get; init; }
    /// <summary>
    /// The plan built when the file's elements ran.
    /// </summary>
    public MigrationPlan Plan { get; init; }
}
