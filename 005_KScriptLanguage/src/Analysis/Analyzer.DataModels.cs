using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KScript.Data;
using KScript.Data.Migrations;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// The data checks: tables that exist and columns that do, model bases and options, table columns, and the drift between a model
/// and its migrations.
/// </summary>
public sealed partial class Analyzer
{
    /// <summary>Reports a '@db' call naming a table the app's models and migrations never make (KS5013, a warning). Knows nothing
    /// when the metadata has no sources (no working directory) or the project is unreadable, so it stays quiet.</summary>
    void CheckDbTable(IReadOnlyList<ArgumentNode> arguments, ExpressionRegion region)
    {
        ArgumentNode? argument = DataTables.TableArgument(arguments);
        if (argument == null)
            return;
        TextSpan argumentSpan = region.Source.ToSource(argument.Value.Span);
        // A blank name is a slip to report, not a nameless table to check against.
        if (argument.Value is LiteralNode literal && literal.Kind == LiteralKind.String && literal.Template == null
            && string.IsNullOrWhiteSpace(literal.Value))
        {
            Report(argumentSpan, DiagnosticSeverity.Error, "KS5005",
                "A table name cannot be blank. Write the table's name: @db('posts').");
            return;
        }
        string? name = DataTables.TableName(argument);
        // A name that is not plain text cannot be checked. Without disk reads there are no tables
        // to compare against.
        if (name is null || !result.ReadsDisk)
            return;
        // Known is empty where the reader could not look the schema up (no working directory, an unreadable project) AND where
        // there are no tables at all; the flag tells the two apart, so only the first goes quiet.
        var tables = DataTables.Known(result, argumentSpan.Start, out bool looked);
        // An app with no tables at all also returns here, so a name is only reported when at least
        // one table is known.
        if (!looked || tables.Count == 0 || tables.ContainsKey(name))
            return;
        // Ordinal sorting keeps the listed names and the suggested spelling the same from run to
        // run.
        string[] known = tables.Keys.OrderBy(n => n, StringComparer.Ordinal).ToArray();
        string? closest = Spelling.Closest(name, known);
        Report(argumentSpan, DiagnosticSeverity.Warning, "KS5013",
            $"No migration or model makes a table '{name}'."
            + (closest != null ? $" Did you mean {closest}?" : $" The tables are: {string.Join(", ", known)}."),
            closest == null ? null : new[] { new QuickFix($"Change to {closest}", new[] { new TextChange(Inner(argumentSpan, argument.Value, name), closest) }) });
    }

    /// <summary>Where the name sits inside a quoted argument's span, so an edit replaces the name, not the quotes around it.</summary>
    static TextSpan Inner(TextSpan span, ExprNode value, string name)
        => value is LiteralNode ? new TextSpan(span.Start + 1, name.Length) : span;

    /// <summary>Is the model a mixin?</summary>
    static bool IsModelMixin(MarkupElement model) => IsYes(model.GetAttributeValue("mixin"));

    /// <summary>A model's options: what its model bases ('with') fill in merged with its own, memoised per model so the editor's
    /// many passes do not recompute it.</summary>
    IReadOnlyDictionary<string, string> ModelOptions(MarkupElement model)
    {
        if (effectiveModelOptions.TryGetValue(model, out var cached))
            return cached;
        // A cycle ends the walk where it began, not in a stack overflow.
        effectiveModelOptions[model] = new Dictionary<string, string>();
        // The failure text is dropped here; CheckModelBases reads the same 'with' value and
        // reports it as KS3006.
        ModelComposition.TryReadBases(model.GetAttributeValue("with"), out var bases, out _);
        // The recursive call meets the empty placeholder when the bases loop back, so a cycle adds
        // nothing from the repeated model. A base that is unknown or not a model is passed with
        // null options.
        var merged = ModelComposition.Merge(
            bases.Select(parent => ((TypeElementNamed(parent.Name) is { } p && IsModelElement(p)) ? ModelOptions(p) : null, parent)),
            model);
        // This replaces the empty placeholder stored before the walk, so later calls get the full
        // merge.
        effectiveModelOptions[model] = merged;
        return merged;
    }

    /// <summary>Reports a model that extends something it cannot: unknown, not a model, or cyclic.</summary>
    void CheckModelBases(MarkupElement model, MarkupAttribute attribute)
    {
        // An unreadable 'with' gets one report with the reader's message, and no base is checked.
        if (!ModelComposition.TryReadBases(attribute.ValueText, out var bases, out string? failure))
        {
            Report(TrimmedSpan(attribute.Value), DiagnosticSeverity.Error, "KS3006", failure);
            return;
        }
        foreach (ModelComposition.Base parent in bases)
        {
            // A name a package defines but the document never imports gets a fix adding the import, not just "is unknown".
            string name = parent.Name;
            var parentElement = TypeElementNamed(name);
            // The first package whose alias resolves to the name is offered. This applies only
            // when the name is neither a declared type nor in scope.
            if (parentElement == null && result.RootScope.Lookup(name, model.Span.Start, false) == null
                && catalog.Packages.Keys.FirstOrDefault(p => catalog.Packages[p].ResolveModelAlias(name) == name) is { } package)
            {
                // The error is still reported when no import edit can be made, just without a fix.
                TextChange? added = ImportChange(result, package);
                Report(TrimmedSpan(attribute.Value), DiagnosticSeverity.Error, "KS3006",
                    $"{name} comes with {package}. Import it: import {package}.",
                    added != null ? new[] { new QuickFix("Import " + package, added!) } : null);
                continue;
            }
            if (parentElement == null || RefinedRoot(parentElement) != null || IsEnumName(name))
            {
                Report(TrimmedSpan(attribute.Value), DiagnosticSeverity.Error, "KS3006",
                    $"'{name}' must name an imported or declared model, model mixin or record type.");
                continue;
            }
            // Each base gets a fresh visited set, so one base's walk does not affect the next.
            if (IsCircular(parentElement, new HashSet<MarkupElement>()))
            {
                Report(TrimmedSpan(attribute.Value), DiagnosticSeverity.Error, "KS3006",
                    $"Extending '{name}' creates a cycle.");
                continue;
            }
            // Valid: record it as a reference to the parent.
            Symbol? parentSymbol = result.RootScope.Lookup(name, model.Span.Start, false);
            // The offset is into the value text, so ToSource maps it to the document. A name that
            // is not found gets no reference.
            int position = IndexOfWholeName(attribute.ValueText, name);
            if (parentSymbol != null && position >= 0)
                result.References.Add(new SymbolReference(parentSymbol, attribute.Value.ToSource(new TextSpan(position, name.Length))));
        }
    }

    /// <summary>Reports a model option, filled in through 'with', whose value is not a field of the model (KS5013, an error),
    /// and a mixin setting options that only a table can have.</summary>
    void CheckModelOptions(MarkupElement model, ElementInfo element, string modelName)
    {
        if (IsModelMixin(model))
        {
            // A mixin has no table of its own, so a table option on it is dead and misleading.
            foreach (var attribute in model.Attributes.Where(a => a.Name is "driver" or "relations" or "composite-key" or "softdeletes"
                or "timestamps"))
                Report(attribute.NameSpan, DiagnosticSeverity.Error, "KS3006",
                    $"A model mixin cannot set {attribute.Name}.");
            // A mixin's field options are not checked at all.
            return;
        }
        // Resolved from the model bases (driver, composite-key): the merged values are what a read uses.
        var attributeOfWith = model.GetAttribute("with"); // for the squiggly underline
        if (attributeOfWith != null)
        {
            // Options the model sets itself are skipped here because CheckSelfFieldOptions checks
            // them, so no name is reported twice.
            foreach (var option in ModelOptions(model).Where(option => model.GetAttribute(option.Key) == null))
            {
                FieldNameType? flag = FieldNameType.Of(element.GetAttribute(option.Key));
                var knownFields = result.ModelOptionFields(model, option.Key).Select(f => f.Name).ToArray();
                // Every problem is reported on the 'with' value, since the option's text is not
                // written on this model. Options that do not name this model's fields are not
                // checked.
                if (flag is { IsSelf: true, IsList: false })
                    CheckColumnName(modelName, option.Value.Trim(), TrimmedSpan(attributeOfWith.Value), "field", knownFields,
                        DiagnosticSeverity.Error);
                else if (flag is { IsSelf: true, IsList: true })
                    foreach (var (name, _) in NameList.Split(option.Value, false))
                        CheckColumnName(modelName, name, TrimmedSpan(attributeOfWith.Value), "field", knownFields, DiagnosticSeverity.Error);
            }
        }
        // This runs whether or not the model has a 'with'.
        CheckSelfFieldOptions(model, element, modelName);
    }

    /// <summary>Checks the options the model sets itself whose values are this model's own field names: a misspelling there is
    /// just as broken as one under 'with'. Each known name is recorded as a named column and a reference to its field.</summary>
    void CheckSelfFieldOptions(MarkupElement model, ElementInfo element, string modelName)
    {
        foreach (MarkupAttribute attribute in model.Attributes)
        {
            FieldNameType? flag = FieldNameType.Of(element.GetAttribute(attribute.Name));
            // Only options whose values are this model's field names are checked, and an attribute
            // with no value is skipped.
            if (flag is not { IsSelf: true } || attribute.Value == null)
                continue;
            // A list value gets its syntax checked and then each name checked as well.
            if (flag is { IsList: true })
                CheckNameList(attribute, element.GetAttribute(attribute.Name));
            var fields = result.ModelOptionFields(model, attribute.Name).ToArray();
            var known = fields.Select(f => f.Name).ToArray();
            void Named(string name, TextSpan span)
            {
                CheckColumnName(modelName, name, span, "field", known, DiagnosticSeverity.Error);
                // An unknown name gets only the KS5013 report, with no named column and no
                // reference.
                var field = fields.FirstOrDefault(f => f.Name == name);
                if (field != null)
                {
                    result.NamedColumns.Add(new NamedColumn(span, name, modelName, "field",
                        field.DeclaredType ?? field.Shape?.Display(), field.Declaration));
                    ReferenceField(field, span);
                }
            }
            if (flag is not { IsList: true })
            {
                string value = attribute.ValueText.Trim();
                // A blank value after trimming is not reported here.
                if (value.Length > 0)
                    Named(value, TrimmedSpan(attribute.Value));
            }
            else
                foreach (var (name, from) in NameList.Split(attribute.ValueText, false))
                    Named(name, attribute.Value.ToSource(new TextSpan(from, name.Length)));
        }
    }

    /// <summary>Checks a data call's column arguments against the record it acts on (KS5013): named arguments that take field
    /// names or name a column, and positional ones that take fields or a relation. A value given for a column is checked against
    /// what the column declares (KS5012).</summary>
    void CheckColumns(CallableInfo? method, TypeShape? receiver, IReadOnlyList<ArgumentNode>? args, ExpressionRegion? region)
    {
        // Null means the receiver is not a record, so no argument is checked.
        TypeShape? @record = DataColumns.FieldsOf(receiver);
        if (@record == null || args == null || region == null)
            return;
        // Counts positional arguments only. A named argument continues before the increment, so in
        // f(a, x: 1, b) the argument b is position 1.
        int position = 0;
        foreach (var argument in args)
        {
            if (argument.Name != null)
            {
                // Only the first signature's parameters decide whether a named argument takes
                // field names.
                if (DataColumns.Use(method?.Signatures.FirstOrDefault()?.Parameters.FirstOrDefault(p => p.Name == argument.Name))
                    == ColumnUse.Field)
                    CheckFieldNames(@record, argument, region);
                else if (DataColumns.Named(method, argument.Name) is var use and not ColumnUse.None
                    && Column(@record, argument.Name, region.Source.ToSource(argument.NameSpan))
                    && use == ColumnUse.Value && @record.Fields.TryGetValue(argument.Name, out var expected))
                {
                    // The value a field receives must be what that field declares.
                    if (argument.Value != null && expected.DeclaredType != null)
                        result.ExpectedTypes.Add(new ExpectedType(region.Source.ToSource(argument.Value.Span),
                            expected.DeclaredType, expected.Shape?.ValueChoices));
                    CheckFieldValue(@record, expected, argument.Value!, region);
                }
                continue;
            }
            var next = DataColumns.Use(DataColumns.Positional(method, position++));
            // A bare word or a dotted member path. Any other expression is not checked as a
            // relation.
            if (next == ColumnUse.Relation && (BareWord(argument)?.Item1 ?? (argument.Value as MemberNode)?.DottedName) is { } first)
            {
                // Only the head of a dotted path ('user.name' is relation.field) is a relation of this record.
                string head = first.Split('.')[0];
                // The reported span starts where the value starts and covers only the head. For
                // example, 'user.name' gives a span of length 4.
                TextSpan headSpan = region.Source.ToSource(argument.Value!.Span);
                Column(@record, head, new TextSpan(headSpan.Start, head.Length), relationsOnly: true);
            }
            else if (next == ColumnUse.Field)
                CheckFieldNames(@record, argument, region);
        }
    }

    /// <summary>Checks the names a field option's value reads them from: one name, or a list naming several on one span.</summary>
    void CheckFieldNames(TypeShape @record, ArgumentNode argument, ExpressionRegion region)
    {
        if (BareWord(argument) is (var name, _, var word))
            Column(@record, name, region.Source.ToSource(word.Span));
        else if (argument.Value is ListNode list)
            foreach (var item in list.Items)
                // A quoted name ('id', "created_at") spells a column as a bare word does, so an unknown one is KS5013 too.
                if (item is IdentifierNode identifier && identifier.Name != "_")
                    Column(@record, identifier.Name, region.Source.ToSource(item.Span));
                else if (item is LiteralNode { Kind: LiteralKind.String, Template: null, Value.Length: > 0 } literal)
                    Column(@record, literal.Value, region.Source.ToSource(new TextSpan(item.Span.Start + 1, item.Span.Length - 2)));
    }

    /// <summary>Checks a value given for a column against the column's declared type: a literal the type does not accept is
    /// reported (KS5012, an error). Values that are not plainly knowable (a variable, a call) are left to the runtime.</summary>
    void CheckFieldValue(TypeShape @record, FieldInfo @field, ExprNode value, ExpressionRegion region)
    {
        // A relation, or a field without a declared type, has no literal to check.
        if (@field.DeclaredType is not {} declared || DataColumns.IsRelation(field))
            return;
        // A bare word is checked as its text. Only the literal text "true" counts as true. A
        // template string gives null and is not checked.
        object? candidate = value switch
        {
            LiteralNode { Kind: LiteralKind.String, Template: null } literal => literal.Value,
            LiteralNode { Kind: LiteralKind.Number } literal => double.Parse(literal.Value, CultureInfo.InvariantCulture),
            LiteralNode { Kind: LiteralKind.Bool } literal => literal.Value == "true",
            IdentifierNode identifier => identifier.Name,
            _ => null
        };
        if (candidate == null)
            return;
        if (LiteralProblem(candidate, declared, region.Scope, region.Source.ToSource(value.Span.Start)) is { } issue)
            Report(region.Source.ToSource(value.Span), DiagnosticSeverity.Error, "KS5012",
                $"{issue} {@record.Name}.{@field.Name} is {declared}.");
    }

    /// <summary>Reports a model whose table the app's migrations do not make as the model is now (KS5014, a warning), with the
    /// migration it needs. Only runs for a saved document with a working directory and a real file system.</summary>
    void CheckDrift(MarkupElement e)
    {
        string? name = e.GetAttributeValue("name")?.Trim();
        // Drift is only computed for a document saved on disk under a working directory.
        if (string.IsNullOrEmpty(name) || directory == null || this.files is EmptyFileSystem || result.Path == null || !File.Exists(result.Path))
            return;
        // A column whose type or default is invalid reports that itself; this one would only bury it.
        if (e.ChildElements.Any(HasInvalidDefault))
            return;
        // Names missing from the drift map need no migration.
        if (!Drift.Of(directory).TryGetValue(name, out string? statement))
            return;
        var attribute = e.GetAttribute("name");
        // The report falls back to the element's name when the 'name' attribute has no value.
        TextSpan reported = attribute?.Value is not null ? TrimmedSpan(attribute.Value) : e.NameSpan;
        Report(reported, DiagnosticSeverity.Warning, "KS5014",
            $"The migrations don't make {name}'s table as it is now: it needs a migration to {statement}. Run kscript db diff to write it.");
    }

    /// <summary>Is this field's written default not a valid value of its written type? Both must be written; otherwise it is
    /// none of this check's business.</summary>
    bool HasInvalidDefault(MarkupElement field)
    {
        string? column = field.GetAttributeValue("type")?.Trim();
        string? value = field.GetAttributeValue("default")?.Trim();
        // Only 'field' elements that write both a type and a default are checked.
        if (!IsKScriptElementName(field, "field") || string.IsNullOrEmpty(column) || string.IsNullOrEmpty(value))
            return false;
        var parsed = ExpressionParser.ParseExpression(value);
        // When the type takes raw text and the value does not parse, or is a raw word that names
        // no declared member, the written text itself is the value. Otherwise only a template-free
        // number or string literal is checked. Anything else counts as valid.
        object? defaultValue = RawTextKindOf(column, null, field.Span.Start) is { } textKind && (!parsed.Success
            || Interpreter.IsRawWord(parsed.Root, textKind, null, null, true)) && !NamesDeclaredMember(parsed, null, field.Span.Start)
            ? value
            : parsed.Success && parsed.Root is LiteralNode { Template: null } literal
                ? literal.Kind switch
                {
                    LiteralKind.Number => double.Parse(literal.Value, CultureInfo.InvariantCulture),
                    LiteralKind.String => literal.Value,
                    _ => null,
                }
                : null;
        // With no scope the value is judged against the written type alone.
        return defaultValue is not null && LiteralProblem(defaultValue, column, null, field.Span.Start) is not null;
    }

    /// <summary>Checks the column names an attribute gives against the columns of the table it reads: a known one is recorded as
    /// a named column, an unknown one is reported (KS5013) where the names are to be checked.</summary>
    void CheckTableColumns(MarkupElement e, MarkupAttribute attribute, AttributeInfo info)
    {
        List<TableColumn>? columns = ColumnNames.For(e, info, result.Path, result.ReadsDisk, out string? table, out bool checkNames);
        // Null means there is no table to check against, so nothing is reported.
        if (columns == null)
            return;
        // The same name from several columns is listed once.
        string[] known = columns.Select(c => c.Name).Distinct(StringComparer.Ordinal).ToArray();
        foreach ((string name, TextSpan span) in ColumnNames.Names(attribute, info))
        {
            var column = columns.FirstOrDefault(c => c.Name == name);
            // A known column is recorded even when names are not checked. An unknown one is
            // reported only when checkNames is set.
            if (column is not null)
                result.NamedColumns.Add(new NamedColumn(span, name, table, "column", column.Type, column.Declaration));
            else if (checkNames)
                CheckColumnName(table ?? "The table", name, span, "column", known, DiagnosticSeverity.Error);
        }
    }

    /// <summary>Reports a name that is not a field of the record (or, with relationsOnly, not one of its relations), and records
    /// a reference to the field when it is one. Says whether it is.</summary>
    bool Column(TypeShape @record, string name, TextSpan span, bool relationsOnly = false)
    {
        string[] known = @record.Fields.Values.Where(f => !relationsOnly || DataColumns.IsRelation(f))
            .Select(f => f.Name).ToArray();
        CheckColumnName(@record.Name, name, span, relationsOnly ? "relation" : "field", known, DiagnosticSeverity.Error);
        // Returns false after the report, which stops CheckColumns from checking a value for an
        // unknown column.
        if (!known.Contains(name, StringComparer.Ordinal))
            return false;
        ReferenceField(@record.Fields[name], span);
        return true;
    }

    /// <summary>Reports a column name whose model or table has no such column (KS5013, with the closest spelling as a fix, or the
    /// ones it has), at the severity the caller gives.</summary>
    void CheckColumnName(string modelName, string name, TextSpan span, string what, string[] known, DiagnosticSeverity severity)
    {
        // The comparison is ordinal, so 'ID' is not the column 'id'.
        if (known.Contains(name, StringComparer.Ordinal))
            return;
        string? closest = Spelling.Closest(name, known);
        // The quick fix replaces the whole span, so callers pass a span that covers only the name.
        Report(span, severity, "KS5013",
            $"{modelName} has no {what} '{name}'."
            + (closest != null ? $" Did you mean {closest}?" : known.Length > 0 ? $" Its {what}s are: {string.Join(", ", known)}." : $" {modelName} has no {what}s."),
            closest == null ? null : new[] { new QuickFix($"Change to {closest}", new[] { new TextChange(span, closest) }) });
    }

    /// <summary>Reports a deprecated declaration as a warning: with a quick fix to its new name when it has one and a span to
    /// rename is given.</summary>
    void ReportDeprecated(Deprecation? deprecation, string subject, TextSpan span, TextSpan? renameSpan = default)
    {
        if (deprecation == null)
            return;
        // A fix is offered only when both a span to rename and a new name exist.
        IReadOnlyList<QuickFix>? quickFixes = renameSpan is { } replace && deprecation.RenameTo is { } rename
            ? new[] { new QuickFix($"Change to {rename}", new[] { new TextChange(replace, rename) }) }
            : null;
        Report(span, DiagnosticSeverity.Warning, "KS4008", deprecation.Describe(subject), quickFixes);
    }
}

/// <summary>The models, mixins and record types that package sources declare, read once a package.</summary>
static class PackageModels
{
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, HashSet<string>> Declared = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The type a name stands for in the package with this catalog description: the name itself when one of
    /// the package's sources declares a type, model or event of that name, else null.</summary>
    public static string? ResolveModelAlias(this string description, string name)
    {
        var catalog = KScript.Language.Catalog.LanguageCatalog.Default;
        return catalog.Packages.Where(p => p.Value == description).Any(p => Declared.GetOrAdd(p.Key, package => catalog.SourcesOf(package)
            .SelectMany(s => MarkupParser.Parse(new SourceText(s.Text), MarkupParser.KindFromPath(s.FileName), s.FileName).DescendantElements())
            .Where(e => e.Name is "type" or "model" or "event").Select(e => e.GetAttributeValue("name")?.Trim().TrimStart('$')).OfType<string>()
            .ToHashSet()).Contains(name)) ? name : null;
    }
}
