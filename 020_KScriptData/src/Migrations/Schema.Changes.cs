/*
 * Describes table-level schema changes as steps, and each step is used in five ways. Apply checks
 * the change and makes it on an in-memory Schema. Sql produces DDL from the schemas before and
 * after the change. Reverse builds the steps that undo it, from the schema before. Write prints it
 * back as migration source. CreateTableStep's Sql reads the table from the after schema, so Apply
 * must run first; DropTableStep's Sql and Reverse need the table to still be in the before schema.
 */
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Data.Migrations
{
    /// <summary>One change a migration makes to the schema.</summary>
    internal abstract class Step
    {
        public abstract string Describe();

        public abstract void Apply(Schema schema);

        public abstract IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup);

        public abstract IEnumerable<Step> Reverse(Schema before);

        public abstract void Write(MigrationWriter w);
    }

    /// <summary>
    /// Creating a table: the Table verb's body, columns and indexes as they read there.
    /// </summary>
    internal sealed class CreateTableStep : Step
    {
        public CreateTableStep(TableSpec table) => Table = table;

        public TableSpec Table { get; }

        public override string Describe() => "create table " + Table.Name;

        public override void Apply(Schema schema)
        {
            // The step's own Table stays as written, so Write prints what the migration said and
            // not the resolved columns or generated index names.
            var made = Table.Clone();
            if (made.Columns.Count == 0)
            {
                throw new KScriptException($"The table {made.Name} needs at least one Field.",
                    "Migration");
            }
            // The comparison is ordinal, so Id and id count as two different columns.
            var taken = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < made.Columns.Count; i++)
            {
                var column = made.Columns[i];
                if (!taken.Add(column.Name))
                {
                    throw new KScriptException(
                        $"The table {made.Name} has two columns called {column.Name}.",
                        "Migration");
                }
                // The table under construction is passed along with the schema, because resolving
                // a column's reference can involve it as well as the tables already in the schema.
                made.Columns[i] = References.Resolve(schema, made, column);
            }
            // At most one key: either one IsKey column or a composite Key list. One IsKey column
            // together with Key(columns: [a, b]) counts as 2 and is rejected.
            if (made.Columns.Count(c => c.IsKey) + (made.Key != null ? 1 : 0) > 1)
            {
                throw new KScriptException($"The table {made.Name} has more than one key. A key of two columns is Key(columns: [a, b]).",
                    "Migration");
            }
            foreach (string column in made.Key ?? new List<string>())
            {
                if (made.Column(column) == null)
                {
                    throw new KScriptException(
                        $"The key of {made.Name} names {column}, which isn't one of its columns.",
                        "Migration");
                }
            }
            for (int i = 0; i < made.Indexes.Count; i++)
            {
                var index = made.Indexes[i];
                Indexes.Check(made, index.Columns);
                // An unnamed index gets a dialect-generated name from the table, its columns and
                // whether it is unique. The DDL then uses this name.
                made.Indexes[i] = index with
                {
                    Name = index.Name ?? Dialect.IndexName(made.Name, index.Columns, index.Unique)
                };
            }
            schema.Add(made);
        }

        public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup)
            => ddl.CreateTable(after.Table(Table.Name)!);

        public override IEnumerable<Step> Reverse(Schema before)
            => new[] { new DropTableStep(Table.Name) };

        public override void Write(MigrationWriter w)
        {
            // Write prints Table as given, so an index with no name is written with no name.
            w.Open("CreateTable", ("name", MigrationWriter.Name(Table.Name)));
            foreach (var column in Table.Columns)
            {
                w.Line(MigrationWriter.Call("Field", MigrationWriter.Column(column).ToArray()));
            }
            foreach (var index in Table.Indexes)
            {
                w.Line(MigrationWriter.Call("Index", MigrationWriter.IndexArgs(null, index)));
            }
            if (Table.Key != null)
            {
                w.Line(MigrationWriter.Call("Key", ("columns", MigrationWriter.List(Table.Key))));
            }
            w.Close();
        }
    }

    internal sealed class DropTableStep : Step
    {
        public DropTableStep(string name) => Name = name;

        public string Name { get; }

        public override string Describe() => "drop table " + Name;

        public override void Apply(Schema schema)
        {
            schema.Need(Name, "drop the table " + Name);
            // The dropped table itself is skipped, so a column pointing to its own table doesn't
            // block the drop.
            foreach (var other in schema.Tables.Where(t => t.Name != Name))
            {
                var dependent = other.Columns.FirstOrDefault(c => c.References == Name);
                if (dependent != null)
                {
                    throw new KScriptException(
                        $"Can't drop the table {Name}: {other.Name}.{dependent.Name} points to it. Drop that column or table first.",
                        "Migration");
                }
            }
            schema.Remove(Name);
        }

        public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup)
            => ddl.DropTable(before.Table(Name)!);

        /// <summary>Getting the table back by building it again; the rows aren't coming back.</summary>
        public override IEnumerable<Step> Reverse(Schema before)
            => new[] { new CreateTableStep(before.Need(Name, "undo dropping " + Name).Clone()) };

        public override void Write(MigrationWriter w)
            => w.Line(MigrationWriter.Call("DropTable", ("name", MigrationWriter.Name(Name))));
    }

    internal sealed class RenameTableStep : Step
    {
        public RenameTableStep(string from, string to)
        {
            From = from;
            To = to;
        }

        public string From { get; }
        public string To { get; }

        public override string Describe() => "rename table " + From + " to " + To;

        public override void Apply(Schema schema)
        {
            var table = schema.Need(From, "rename the table " + From);
            // This check runs before Replace, so renaming a table to its own name is rejected too,
            // because the table itself already holds that name.
            if (schema.Table(To) != null)
            {
                throw new KScriptException($"Can't rename {From} to {To}: there is a table called {To} already.",
                    "Migration");
            }
            schema.Replace(From, table.Clone(To));
            // Columns that pointed to the old name point to the new one.
            foreach (var other in schema.Tables)
            {
                for (int i = 0; i < other.Columns.Count; i++)
                {
                    if (other.Columns[i].References == From)
                    {
                        other.Columns[i] = Retarget(other.Columns[i], To,
                            other.Columns[i].ReferencesColumn);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a copy with only the reference target changed. Any ColumnSpec property missing
        /// from this list would be left at its default in the copy, so new properties must be added
        /// here.
        /// </summary>
        internal static ColumnSpec Retarget(ColumnSpec c, string table, string? column)
            => new()
            {
                Name = c.Name,
                Kind = c.Kind,
                Nullable = c.Nullable,
                Length = c.Length,
                Words = c.Words,
                IsKey = c.IsKey,
                AutoIncrement = c.AutoIncrement,
                Default = c.Default,
                References = table,
                ReferencesColumn = column,
                OnDelete = c.OnDelete,
                ForeignKeyName = c.ForeignKeyName
            };

        public override IEnumerable<string> Sql(Ddl ddl, Schema before, Schema after, Lookup lookup)
            => ddl.RenameTable(From, To);

        public override IEnumerable<Step> Reverse(Schema before)
            => new[] { new RenameTableStep(To, From) };

        public override void Write(MigrationWriter w)
            => w.Line(MigrationWriter.Call("RenameTable", ("from", MigrationWriter.Name(From)), ("to", MigrationWriter.Name(To))));
    }
}
