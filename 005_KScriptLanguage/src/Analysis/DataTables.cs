namespace KScript.Language.Analysis
{
    using KScript.Data;
    using KScript.Syntax;

    /// <summary>The tables named in data-command calls, and the columns that are known for them. Columns come from the tables found around the document's markup and from the models visible at the point of the call. Whether every file behind them was read is reported as well.</summary>
    internal static class DataTables
    {
        /// <summary>Whether the command is a database command.</summary>
        public static bool IsDb(KScript.Metadata.CallableInfo? command) => command?.Role == KScript.Metadata.CallableRole.Table;

        /// <summary>The <c>table</c> argument. It is taken by name when given that way, and otherwise positionally: data commands take the table first, and a positional argument's name is empty.</summary>
        public static ArgumentNode? TableArgument(IReadOnlyList<ArgumentNode> arguments) =>
            arguments.FirstOrDefault(a => a.Name == "table") ?? (arguments.Count > 0 && arguments[0].Name is null ? arguments[0] : null);

        /// <summary>The table an argument names, read from its value the way columns are named.</summary>
        public static string? TableName(ArgumentNode? argument) => ColumnWord(argument);

        /// <summary>A plain word the argument's value is, or its text when that is what it is. Columns and tables are named with one or the other, and anything else is left alone.</summary>
        public static string? ColumnWord(ArgumentNode? argument) => Word(argument?.Value);

        /// <summary>The name a plain word is: an identifier, or text without a template. Anything else gives nothing.</summary>
        public static string? Word(ExprNode? value) => value switch
        {
            LiteralNode { Value: var text, Kind: LiteralKind.String, Template: null } => text,
            IdentifierNode { Name: var name } => name,
            _ => null,
        };

        /// <summary>The columns known for each table at a point, and whether all of their files were read. First come the tables found around the element at the offset, leaving out those whose models disagree. Then come the models visible at the offset, with their relations left out, each under its table's name.</summary>
        public static Dictionary<string, List<FieldInfo>> Known(DocumentAnalysis analysis, int offset, out bool complete)
        {
            // Table names are matched case-sensitively.
            var known = new Dictionary<string, List<FieldInfo>>(StringComparer.Ordinal);
            // The completeness flag is passed through unchanged from the markup scan.
            var opened = ColumnNames.TablesAt(analysis.Markup.FindElementAt(offset), analysis.Path, analysis.ReadsDisk, out complete, out var disagreeing);

            // A table whose models disagree is dropped whole rather than merged.
            foreach (var model in opened)
                if (!disagreeing.Contains(model.Key))
                    known[model.Key] = model.Value.Select(c => new FieldInfo(c.Name,
                        c.Type is null ? TypeShape.Unknown : TypeInference.ShapeOfTypeName(c.Type), c.Declaration, null, c.Type)).ToList();

            // Visible models are written after the markup tables, so a model replaces a markup
            // table of the same name. A later visible model also replaces an earlier one for the
            // same table.
            foreach (var symbol in analysis.ScopeAt(offset).VisibleAt(offset))
                if (symbol.Shape is { Kind: "model", Instance.Fields.Count: > 0 } model)
                    known[ModelInfo.TableOf(symbol.DeclaringElement?.GetAttributeValue("table"), symbol.Name)] =
                        model.Instance!.Fields.Values.Where(f => !DataColumns.IsRelation(f)).ToList();

            return known;
        }

        /// <summary>The map that a named table's known columns make, which is empty when the table is not known.</summary>
        public static TypeShape Row(DocumentAnalysis analysis, string? table, int offset)
        {
            var shape = new TypeShape("map");
            // Known is recomputed on every call, and its completeness flag is ignored here.
            if (table is not null && Known(analysis, offset, out _).TryGetValue(table, out var columns))
                foreach (var column in columns)
                    shape.Fields[column.Name] = column;
            return shape;
        }
    }
}
