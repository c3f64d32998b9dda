/*
 * Keeps an in-memory picture of tables that migrations replay into and that models can be turned
 * into. Schema holds an ordered list of TableSpec objects and changes it through Add, Remove,
 * Replace and Need, each throwing KScriptException when the named table is missing or already
 * exists. Each TableSpec holds ColumnSpec objects, which are init-only, so edits produce new specs
 * through With rather than changing shared ones. FromModels builds a whole Schema from model
 * descriptions, adding a pivot table for each many-to-many relation whose two tables both come
 * from the models. SameAs and Indexed let callers compare columns and ask which columns are
 * indexed.
 */
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;
using System.Globalization;

namespace KScript.Data.Migrations
{
    /// <summary>One column of a table being built.</summary>
    internal sealed class ColumnSpec
    {
        public const string AutoNeedsIntKey = "auto numbers the rows of an int key: type: int, key, auto.";
        public const string EnumNeedsValues = "An enum column needs its values: values: [member, admin].";
        public string Name { get; init; } = null!;
        public ColumnKind Kind { get; init; }
        public bool Nullable { get; init; }
        public int? Length { get; init; }
        public IReadOnlyList<string>? Words { get; init; }
        public bool IsKey { get; init; }
        public bool AutoIncrement { get; init; }
        /// <summary>
        /// Holds a bool, a double or a string as DefaultOf builds it. SameAs compares defaults
        /// through DefaultText, which puts a quote in front of strings, so the string "true" and
        /// the bool true count as different.
        /// </summary>
        public object? Default { get; init; }
        /// <summary>The referenced table, when this column points to one.</summary>
        public string? References { get; init; }
        /// <summary>
        /// SameAs compares this and OnDelete only when References is set, so stray values on a
        /// column with no reference don't make two columns differ.
        /// </summary>
        public string? ReferencesColumn { get; init; }
        public string? OnDelete { get; init; }
        /// <summary>The constraint's name when the schema already has one to keep.</summary>
        public string? ForeignKeyName { get; init; }

        /// <summary>
        /// Copies every property and replaces only the ones passed. A null argument keeps the
        /// current value, so With can rename or rename the constraint but can't clear
        /// ForeignKeyName; nullable, being a bool?, can be set either way.
        /// </summary>
        public ColumnSpec With(string? name = null, string? foreignKeyName = null, bool? nullable = null) => new()
        {
            Name = name ?? Name,
            Kind = Kind,
            Nullable = nullable ?? Nullable,
            Length = Length,
            Words = Words,
            IsKey = IsKey,
            AutoIncrement = AutoIncrement,
            Default = Default,
            References = References,
            ReferencesColumn = ReferencesColumn,
            OnDelete = OnDelete,
            ForeignKeyName = foreignKeyName ?? ForeignKeyName
        };

        /// <summary>
        /// The Column it returns carries no reference, referenced column, delete rule or constraint
        /// name; only the column's own shape is passed on.
        /// </summary>
        public Column ToColumn() => new()
        {
            Name = Name,
            Kind = Kind,
            Nullable = Nullable,
            Length = Length,
            Words = Words,
            IsKey = IsKey,
            AutoIncrement = AutoIncrement,
            Default = Default
        };

        /// <summary>True when both describe the same column, the name aside.</summary>
        public bool SameAs(ColumnSpec other)
            => Kind == other.Kind
            && Nullable == other.Nullable
            && Length == other.Length
            && IsKey == other.IsKey
            && AutoIncrement == other.AutoIncrement
            && (Words ?? Array.Empty<string>()).SequenceEqual(other.Words ?? Array.Empty<string>(),
                   StringComparer.Ordinal)
            && DefaultText(Default) == DefaultText(other.Default)
            && References == other.References
            && (References == null
                || (ReferencesColumn == other.ReferencesColumn && OnDelete == other.OnDelete));

        /// <summary>A comparable spelling of a default; null stays null.</summary>
        private static string? DefaultText(object? value) => value switch
        {
            null => null,
            bool boolean => boolean ? "true" : "false",
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            _ => "'" + Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        /// <summary>True when this column points to another table.</summary>
        public bool HasForeignKey => References != null;

        /// <summary>The model spelling of the kind.</summary>
        public string TypeWord => WordOf(Kind);

        /// <summary>
        /// Uses First, so a kind missing from TypeWords throws InvalidOperationException. Example:
        /// Integer gives "int".
        /// </summary>
        public static string WordOf(ColumnKind kind)
            => TypeWords.First(t => t.Kind == kind).Word;

        /// <summary>
        /// Matching is exact and case-sensitive. The model words come first, then three aliases,
        /// and any other word gives null.
        /// </summary>
        public static ColumnKind? KindOf(string word)
        {
            foreach (var (spelled, kind) in TypeWords)
            {
                if (spelled == word) return kind;
            }
            // The aliases don't round-trip: "float" gives Real, but WordOf(Real) gives "number".
            return word switch
            {
                "text" => ColumnKind.Text,
                "integer" => ColumnKind.Integer,
                "float" => ColumnKind.Real,
                _ => null
            };
        }

        /// <summary>
        /// Each kind appears once here, so the single entry WordOf finds is the spelling for that
        /// kind.
        /// </summary>
        public static readonly (string Word, ColumnKind Kind)[] TypeWords =
        {
            ("string", ColumnKind.Text),
            ("int", ColumnKind.Integer),
            ("number", ColumnKind.Real),
            ("bool", ColumnKind.Bool),
            ("date", ColumnKind.Date),
            ("email", ColumnKind.Email),
            ("handle", ColumnKind.Handle),
            ("uuid", ColumnKind.Uuid),
            ("password", ColumnKind.Password),
            ("json", ColumnKind.Json),
            ("enum", ColumnKind.Enum)
        };
    }

    /// <summary>A table being built: what the migrations before this one have made of it, and what this one makes.</summary>
    internal sealed class TableSpec
    {
        public string Name { get; set; } = null!;
        public List<ColumnSpec> Columns { get; } = new();
        public List<string>? Key { get; set; }
        /// <summary>
        /// Table-level indexes; Indexed and IndexOf search this list, and Clone copies it into a
        /// new list.
        /// </summary>
        public List<TableIndex> Indexes { get; } = new();

        public ColumnSpec? Column(string name)
            => Columns.FirstOrDefault(c => c.Name == name);

        /// <summary>True when the column can matter alone: the key, a reference, or an index naming it.</summary>
        public bool Indexed(string column)
        {
            // A missing column can still count as indexed through the composite Key or an index
            // that names it.
            var spec = Column(column);
            // A column counts when it appears at any position in an index, not just the first.
            // Example: with Key [a, b], Indexed("b") is true.
            return (spec != null && (spec.IsKey || spec.HasForeignKey))
                || (Key?.Contains(column) ?? false)
                || Indexes.Any(i => i.Columns.Contains(column));
        }

        /// <summary>The index with these columns exactly, in this order and with this uniqueness.</summary>
        public TableIndex? IndexOf(IReadOnlyList<string> columns, bool unique)
            => Indexes.FirstOrDefault(i => i.Unique == unique
                && i.Columns.SequenceEqual(columns, StringComparer.Ordinal));

        public TableSpec Clone(string? name = null)
        {
            // Key gets its own list so that changing the copy's key leaves the original's key
            // alone; a null key stays null.
            var copy = new TableSpec { Name = name ?? Name, Key = Key?.ToList() };
            // The copy gets new Columns and Indexes lists that hold the same ColumnSpec and index
            // objects. Since ColumnSpec is init-only, changes to one table's lists don't reach the
            // other's.
            copy.Columns.AddRange(Columns);
            copy.Indexes.AddRange(Indexes);
            return copy;
        }

        /// <summary>The other tables this one's columns point to.</summary>
        public IEnumerable<string> Parents
            => Columns.Where(c => c.References != null && c.References != Name)
                      .Select(c => c.References!)
                      .Distinct();
    }

    /// <summary>The tables as the migrations so far have left them.</summary>
    internal sealed class Schema
    {
        /// <summary>
        /// Insertion order is kept, and lookups walk the list comparing names with ordinal
        /// equality.
        /// </summary>
        private readonly List<TableSpec> tables = new();

        public IReadOnlyList<TableSpec> Tables => tables;

        public TableSpec? Table(string name)
            => tables.FirstOrDefault(t => t.Name == name);

        /// <summary>The table if the earlier migrations made one, with the did-you-mean if they didn't.</summary>
        public TableSpec Need(string name, string doing)
        {
            var found = Table(name);
            if (found != null) return found;
            // Closest may find nothing; in that case the message ends without a suggestion.
            var near = Spelling.Closest(name, tables.Select(x => x.Name));
            throw new KScriptException($"Can't {doing}: the migrations before this one don't make a table called {name}."
                + (near != null ? " Did you mean " + near + "?" : string.Empty), "Migration");
        }

        public void Add(TableSpec table)
        {
            // Table names are unique within a schema, so creating an existing table is an error
            // rather than a replacement.
            if (Table(table.Name) != null)
            {
                throw new KScriptException(
                    $"Can't create the table {table.Name}: an earlier migration made it already.",
                    "Migration");
            }
            tables.Add(table);
        }

        /// <summary>
        /// Goes through Need so that dropping a missing table throws with a suggestion instead of
        /// quietly returning false.
        /// </summary>
        public void Remove(string name)
            => tables.Remove(Need(name, "drop the table " + name));

        public void Replace(string name, TableSpec changed)
        {
            // Writes back at the same index, so the table keeps its place in the list.
            int at = tables.IndexOf(Need(name, "change the table " + name));
            tables[at] = changed;
        }

        public Schema Clone()
        {
            var copy = new Schema();
            // Each table is cloned, so adding, dropping or replacing tables or changing their
            // lists on the copy leaves this schema as it was.
            foreach (var table in tables) copy.tables.Add(table.Clone());
            return copy;
        }

        /// <summary>
        /// What the models say the tables should be, with the pivot tables of the many-to-many relations
        /// whose two sides are both among the models.
        /// </summary>
        public static Schema FromModels(IEnumerable<ModelInfo> models)
        {
            var schema = new Schema();
            var all = models.ToList();
            // Every model's table name; a pivot table is added only when both sides of the
            // relation are in this set.
            var exists = new HashSet<string>(all.Select(m => m.Table), StringComparer.Ordinal);
            foreach (var model in all)
            {
                var table = new TableSpec { Name = model.Table };
                foreach (var column in model.Columns)
                {
                    var relation = column.References;
                    // Only plain columns get a default; reference and key columns never do.
                    object? defaulted = relation == null && !column.IsKey ? DefaultOf(model, column) : null;
                    // The column is nullable only when the model allows null and either there is
                    // no stored default or the field's type is optional. Example: a nullable
                    // column on a non-optional field with default 0 becomes not null. The Field!
                    // is sound because DefaultOf returns null when there is no field.
                    table.Columns.Add(new ColumnSpec
                    {
                        Name = column.Name,
                        Kind = column.Kind,
                        Nullable = column.Nullable && (defaulted == null || column.Field!.Type.Optional),
                        Length = column.Length,
                        Words = column.Words,
                        IsKey = column.IsKey,
                        AutoIncrement = column.AutoIncrement,
                        Default = defaulted,
                        References = relation?.Target.Table,
                        ReferencesColumn = relation?.Target.Key,
                        OnDelete = relation == null ? null : relation.OnDelete ?? "restrict",
                        ForeignKeyName = relation == null ? null : Dialect.ForeignKeyName(model.Table, column.Name)
                    });
                }
                table.Indexes.AddRange(Dialect.Indexes(model));
                // Two models that map the same table make Add throw.
                schema.Add(table);
            }
            foreach (var relation in all.SelectMany(m => m.Relations.Values)
                                        .Where(r => r.Kind == RelationKind.ManyToMany))
            {
                // Checks whether the pivot already exists before adding it, because the same pivot
                // can come up more than once; otherwise Add would throw on the second one.
                if (schema.Table(relation.Pivot) == null
                    && exists.Contains(relation.Owner.Table) && exists.Contains(relation.Target.Table))
                {
                    schema.Add(Pivot(relation));
                }
            }
            return schema;
        }

        /// <summary>
        /// The pivot's key is the pair of owner and target columns, and its columns take the kind,
        /// length and words of those columns. Both references cascade on delete, and neither column
        /// is made nullable.
        /// </summary>
        public static TableSpec Pivot(Relation r)
        {
            var owner = r.PivotOwnerColumn;
            var target = r.PivotTargetColumn;
            var table = new TableSpec
            {
                Name = r.Pivot,
                Key = new List<string> { owner.Name, target.Name }
            };
            table.Columns.Add(new ColumnSpec
            {
                Name = owner.Name,
                Kind = owner.Kind,
                Length = owner.Length,
                Words = owner.Words,
                References = r.Owner.Table,
                ReferencesColumn = r.Owner.Key,
                OnDelete = "cascade",
                ForeignKeyName = Dialect.ForeignKeyName(r.Pivot, owner.Name)
            });
            table.Columns.Add(new ColumnSpec
            {
                Name = target.Name,
                Kind = target.Kind,
                Length = target.Length,
                Words = target.Words,
                References = r.Target.Table,
                ReferencesColumn = r.Target.Key,
                OnDelete = "cascade",
                ForeignKeyName = Dialect.ForeignKeyName(r.Pivot, target.Name)
            });
            // The composite key starts with the owner column, and only the target column gets an
            // index of its own.
            table.Indexes.Add(new TableIndex(Dialect.IndexName(r.Pivot, [target.Name]), [target.Name]));
            return table;
        }

        /// <summary>
        /// The column's stored default when the column type can hold it; null for date, uuid,
        /// password and json columns and for columns without a field.
        /// </summary>
        private static object? DefaultOf(ModelInfo model, Column c)
        {
            // Without a declared field or an interpreter to evaluate it, there is no default.
            if (c.Field is not { } declaration || model.Interpreter == null) return null;
            if (c.Kind is ColumnKind.Date or ColumnKind.Uuid or ColumnKind.Password or ColumnKind.Json)
                return null;
            // Asks the model's type for the field's stored default and gives null when it has
            // none.
            if (!model.Type.TryStoredDefault(model.Interpreter, declaration.Name, out object stored)) return null;
            // The value is kept only when it fits the column's kind. Numbers become doubles, so an
            // int 3 on an Integer column is stored as 3.0. Text-like kinds get a string. A
            // mismatch, such as a bool on a Text column, gives null.
            return stored switch
            {
                bool b when c.Kind == ColumnKind.Bool => b,
                int or long or double or decimal or float
                    when c.Kind is ColumnKind.Integer or ColumnKind.Real
                    => Convert.ToDouble(stored, CultureInfo.InvariantCulture),
                string or ISemanticText
                    when c.Kind is ColumnKind.Text or ColumnKind.Email or ColumnKind.Handle or ColumnKind.Enum
                    => Values.ToStr(stored),
                _ => null
            };
        }
    }
}
