namespace KScript.Language.Analysis
{
    using KScript.Data;
    using KScript.Syntax;

    /// <summary>What the parameters of a data command mean: which of them name database fields, and what the command returns once they do. This works on the compiler's model of the command rather than on builder names.</summary>
    internal static class DataColumns
    {
        public const string UserFields = "User";

        /// <summary>The kind of column a parameter names, or none when it names none. <c>Self.fields</c> shaped parameters name fields or relations, and a variadic <c>Self</c> names values.</summary>
        public static ColumnUse Use(KScript.Metadata.ParameterInfo? parameter) =>
            parameter?.Type?.Replace(" ", string.Empty) switch
            {
                "Self.fields" or "Self.fields[]" or "Self.fields|Self.fields[]" => ColumnUse.Field,
                "Self.fields(relations:only)" => ColumnUse.Relation,
                "Self" when parameter.Variadic => ColumnUse.Value,
                _ => ColumnUse.None,
            };

        /// <summary>The parameter a positional argument binds to. Once the method runs out of parameters of its own, that is the variadic parameter, as with any variadic.</summary>
        public static KScript.Metadata.ParameterInfo? Positional(KScript.Metadata.CallableInfo? method, int index)
        {
            // Only the first signature is read.
            if (method?.Signatures.FirstOrDefault()?.Parameters is not { Count: > 0 } parameters)
                return null;

            // A variadic parameter is never returned as its own slot here; it is handled by the
            // lookup below.
            if (index < parameters.Count && !parameters[index].Variadic)
                return parameters[index];

            var variadic = parameters.FirstOrDefault(p => p.Variadic);
            // This is reached only past the end or at a variadic slot, so the first variadic lies
            // at or before the index. Example: with (table, ...values), index 4 binds to values.
            // Without a variadic, the result is null.
            return variadic is not null && parameters.ToList().IndexOf(variadic) <= index ? variadic : null;
        }

        /// <summary>The column kind of a named argument. It is none when the first signature has no parameters or has a parameter of that name. Otherwise it is the field or value kind of a variadic parameter, if there is one.</summary>
        public static ColumnUse Named(KScript.Metadata.CallableInfo? method, string name)
        {
            // A name that matches a declared parameter binds to that parameter, so it is not read
            // as a column.
            if (method?.Signatures.FirstOrDefault()?.Parameters is not { } parameters || parameters.Any(p => p.Name == name))
                return ColumnUse.None;

            // Only a variadic that names fields or values counts. A variadic that takes relations
            // is skipped.
            return parameters.Where(p => p.Variadic).Select(Use).FirstOrDefault(u => u is ColumnUse.Field or ColumnUse.Value);
        }

        /// <summary>What the command returns, or null when its return type names no <c>Self</c>. <c>Self</c> is the receiver's element when it has one, otherwise a bare record. The field form returns the shape of the field named by the matching argument. A list return wraps the element in a list.</summary>
        public static TypeShape? Returns(KScript.Metadata.CallableInfo? method, TypeShape? receiver, IReadOnlyList<ArgumentNode> args)
        {
            // A null parse means the return type names no Self, so nothing is inferred.
            var self = KScript.Metadata.SelfType.Parse(method?.ReturnType);
            if (self is null)
                return null;

            var receiverSelf = DataColumns.SelfOf(receiver);
            // With no receiver element, Self falls back to a bare record; the field form below can
            // still replace it.
            var element = receiverSelf ?? new TypeShape("record");

            if (self.FieldOf is not null)
            {
                var parameters = method!.Signatures.FirstOrDefault()?.Parameters is { } list
                    ? list.ToList() : new List<KScript.Metadata.ParameterInfo>();
                // A named argument wins. Otherwise the argument at the parameter's position is
                // used, but only when that argument is unnamed. Example: parameters (table,
                // column) and arguments ("users", email) give email.
                var named = args?.FirstOrDefault(a => a.Name == self.FieldOf)
                         ?? (parameters.FindIndex(p => p.Name == self.FieldOf) is var i && i >= 0
                             && args is not null && i < args.Count && args[i].Name is null
                             ? args[i] : null);

                // The field's shape is taken only when the receiver has an element, the argument
                // is a plain word, and the element has that field. Every other case, including a
                // field with no shape, gives Unknown.
                var shape = receiverSelf is not null
                    && DataTables.Word(named?.Value) is { } name
                    && receiverSelf.Fields.TryGetValue(name, out var field)
                    ? field.Shape ?? TypeShape.Unknown : TypeShape.Unknown;

                element = shape;
            }

            // The wrap is applied after the field form, so a list return of a field gives a list
            // of that field's shape.
            return !self.List ? element : new TypeShape("list") { Element = element };
        }

        /// <summary>The element a command is given for Self. For a model or a query this is its instance, and a record is its own element. Anything else has none.</summary>
        public static TypeShape? SelfOf(TypeShape? receiver) =>
            receiver is not null && (receiver.Kind == "model" || receiver.Type == "query") ? receiver.Instance
                : receiver?.Kind == "record" ? receiver : null;

        /// <summary>The record a <c>Self.fields</c> argument indexes into: the command's own row, or the element under a list of rows. Failing both, it is a named shape with fields that is a record or has no instance.</summary>
        public static TypeShape? FieldsOf(TypeShape? receiver)
        {
            if (receiver is null) return null;
            // The named instance of a model or query comes before any other reading.
            if (RecordOf(receiver) is { } record) return record;

            // Lists are unwrapped recursively, so a list of lists of rows still reaches the row.
            if (receiver.Type == "list") return FieldsOf(receiver.Element);

            // Anonymous or fieldless shapes give null, and so does a non-record that carries an
            // instance.
            return receiver.Name is null || receiver.Fields.Count <= 0 || (receiver.Kind != "record" && receiver.Instance is not null)
                ? null : receiver;
        }

        /// <summary>Whether a method takes a column parameter at all, regardless of what the arguments turn out to be.</summary>
        public static bool NamesFields(KScript.Metadata.CallableInfo? method) =>
            method?.Signatures.Any(s => s.Parameters.Any(p => Use(p) != ColumnUse.None)) == true;

        /// <summary>The named instance with fields behind a model or a query, or null.</summary>
        public static TypeShape? RecordOf(TypeShape receiver)
        {
            // This uses the same model-or-query test as SelfOf, but also requires a name and at
            // least one field.
            var instance = receiver.Kind == "model" || receiver.Type == "query" ? receiver.Instance : null;
            return instance is null || instance.Name is null || instance.Fields.Count <= 0 ? null : instance;
        }

        /// <summary>Whether a field holds another record or instance, or a list of them.</summary>
        public static bool IsRelation(FieldInfo field)
        {
            // Only one level of list is unwrapped before the check.
            var shape = field.Shape?.Type == "list" ? field.Shape.Element : field.Shape;
            return shape is not null && (shape.Kind == "record" || shape.Instance is not null);
        }

        /// <summary>Whether a field's value is filled in by the database rather than written: marked so, or one of the standard key and timestamp columns.</summary>
        public static bool IsGenerated(FieldInfo field) =>
            field.Generated || field.Name is "id" or "created_at" or "updated_at" or "deleted_at";
    }
}
