/*
 * Checks <let>, <set> and <enum> elements and bind directives, declares their symbols in the given
 * scope, and builds quick fixes that edit the source text: adding an underscore prefix, or
 * removing an element, an attribute or a list entry. Package-usage tests read the collected result
 * (symbols, references, markup) together with the uses map and usedPackages. UsersRecord resolves
 * the users record once and caches it. CheckUserFields and other callers read that cached shape.
 * The fixes only compute TextChange spans over the current source, and WholeLines widens a removal
 * to full lines when the removed text stands alone on them.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using KScript.Language.Catalog;
using KScript.Projects;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    // A package's script is used when one of its symbols is referenced here, or an element names one
    private bool PackageSourceUsed(string package)
	{
		// Only symbols whose source path packageScripts maps to this package count.
		var symbols = result.Symbols.Where(s => s.SourcePath != null && packageScripts.GetValueOrDefault(s.SourcePath) == package).ToList();
		// With no such symbols the markup is never searched, so an element naming the package's
		// type still gives false here.
		if (symbols.Count == 0) return false;
		var names = new HashSet<string>(symbols.Select(s => s.Name), StringComparer.Ordinal);
		// An element name matches after its type arguments are stripped, so an element named
		// Foo<int> counts as a use of a symbol named Foo.
		return symbols.Any(s => uses[s].Any()) ||
			   result.Markup.DescendantElements().Any(x => WithNames(x).Any(n => names.Contains(TypeInference.WithoutTypeArguments(n))));
	}

	// A package is used when a package this document uses, or one owning a built-in variable it
	// reads, requires it
	private bool PackageUsed(string package)
	{
		// A copy, so adding the owners of built-in variables leaves usedPackages unchanged;
		// comparisons ignore case.
		var packages = new HashSet<string>(usedPackages, StringComparer.OrdinalIgnoreCase);
		foreach (var reference in result.References.Where(r => r.Symbol.Kind == SymbolKind.BuiltIn))
		{
			// Reading a built-in variable pulls in the package that owns it, when the catalog
			// names one.
			var owner = catalog.PackageOfVariable(reference.Symbol.Name);
			if (owner != null) packages.Add(owner);
		}
		// The package counts as used when it is in the required set of any collected package,
		// ignoring case.
		return packages.Any(u => catalog.WithRequired(u).Contains(package, StringComparer.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Each edit is a zero-length insertion of "_" at a span's start. For example, a declaration of
	/// x at offset 10 with a use at 30 gets insertions at 10 and 30. Distinct drops a
	/// named-argument span that equals another span, so no name gets two underscores.
	/// </summary>
	private QuickFix? PrefixFix(Symbol symbol, IEnumerable<TextSpan>? namedArguments = null)
	{
		// The declaration, any named arguments, then every use of the same declaration - each
		// prefixed once, in source order
		var spans = new List<TextSpan> { symbol.DeclarationSpan };
		spans.AddRange(namedArguments ?? Enumerable.Empty<TextSpan>());
		// Uses of every symbol sharing this declaration are renamed too, so no reference is left
		// with the old name.
		foreach (var declaration in SameDeclaration(symbol))
			spans.AddRange(uses[declaration].Select(r => r.Span));
		var edits = spans
			.Distinct()
			.OrderBy(s => s.Start)
			.Select(s => new TextChange(new TextSpan(s.Start, 0), "_"))
			.ToArray();
		return new QuickFix($@"Rename to _{symbol.Name} (unused on purpose)", edits);
	}

	private QuickFix? RemoveElementFix(MarkupElement e, string title)
	{
		// Starts at the element and may move back over a doc comment, and in code syntax over ///
		// lines.
		var start = e.Span.Start;
		// Take the doc comment above it out too, it documents what just went
		var siblings = e.Parent?.Children ?? result.Markup.Children;
		// Walks back from the element's previous sibling. Whitespace text is skipped; a doc
		// comment extends the start and ends the walk.
		for (var i = siblings.IndexOf(e) - 1; i >= 0; i--)
		{
			if (siblings[i] is MarkupText text && text.IsWhitespace) continue;
			if (siblings[i] is MarkupComment doc && doc.IsDoc)
			{
				start = doc.Span.Start;
				break;
			}
			// Any other sibling ends the search, so a doc comment is only taken when nothing but
			// whitespace separates it from the element.
			break;
		}
		// In code syntax, consecutive lines above whose trimmed text starts with "///" are taken
		// as well, until the first line that doesn't.
		if (result.Markup.Syntax == SourceSyntax.Code)
			for (var line = source.GetPosition(start).Line - 1; line >= 0; line--)
			{
				var lineStart = source.GetOffset(line, 0);
				var lineEnd = source.Text.IndexOf('\n', lineStart);
				if (!source.Text[lineStart..lineEnd].TrimStart().StartsWith("///", StringComparison.Ordinal)) break;
				start = lineStart;
			}
		// WholeLines also removes the leading indentation and the line break when the element
		// fills its lines alone.
		return new QuickFix(title, new TextChange(WholeLines(TextSpan.FromBounds(start, e.Span.End)), string.Empty));
	}

	// Removes a single attribute from its element
	private QuickFix? RemoveAttributeFix(MarkupAttribute attr, string title)
	{
		// And the space that was there to separate it
		var start = attr.Span.Start;
		while (start > 0 && char.IsWhiteSpace(source.Text[start - 1])) start--;
		// char.IsWhiteSpace also matches line breaks, so an attribute on its own line takes the
		// break before it along.
		return new QuickFix(title, new TextChange(TextSpan.FromBounds(start, attr.Span.End), string.Empty));
	}

	// Takes one name out of a comma-separated list, with the comma that separates it
	private QuickFix? RemoveFromListFix(TextSpan name, string title)
	{
		var text = source.Text;
		var end = name.End;
		while (end < text.Length && (text[end] is ' ' or '\t')) end++;
		// A following comma is removed together with the spaces after it, so removing b from "a,
		// b, c" leaves "a, c".
		if (end < text.Length && text[end] == ',')
		{
			end++;
			while (end < text.Length && (text[end] is ' ' or '\t')) end++;
			return new QuickFix(title, new TextChange(TextSpan.FromBounds(name.Start, end), string.Empty));
		}
		// Last in the list - the comma before it goes with it, else we'd leave one hanging
		var start = name.Start;
		while (start > 0 && text[start - 1] is ' ' or '\t') start--;
		// Removing c from "a, b, c" removes ", c", leaving "a, b". A name with a comma on neither
		// side gets no fix (null).
		return start > 0 && text[start - 1] == ','
			? new QuickFix(title, new TextChange(TextSpan.FromBounds(start - 1, name.End), string.Empty))
			: null;
	}

	/// <summary>
	/// Widens span to cover whole lines only when nothing but spaces or tabs (and a \r) lies
	/// between it and the line ends; otherwise the span is returned unchanged.
	/// </summary>
	private TextSpan WholeLines(TextSpan span)
	{
		var text = source.Text;
		var start = span.Start;
		var end = span.End;
		while (start > 0 && text[start - 1] is ' ' or '\t') start--;
		while (end < text.Length && text[end] is ' ' or '\t' or '\r') end++;
		// Text on either side of the span on the same line keeps the span as it was.
		if (start > 0 && text[start - 1] != '\n' || end < text.Length && text[end] != '\n') return span;
		// The trailing '\n' is included, unless the span reaches the end of the text.
		return TextSpan.FromBounds(start, end < text.Length ? end + 1 : end);
	}

	// The shape of the record the project's auth names as its users, or null when there isn't one.
	// A type declared in the document wins over the project's model file. Computed once
	internal TypeShape? UsersRecord()
	{
		// A separate flag rather than a null check, so a missing record is also computed only
		// once.
		if (usersRecordRead) return usersRecord;
		usersRecordRead = true;
		// Also stored on the result, so the shape is available outside the analyzer.
		return result.UsersRecord = usersRecord = ReadUsersRecord();
	}

	private TypeShape? ReadUsersRecord()
	{
		var project = ProjectFor(out _);
		// The record's name comes from the project's auth users setting, trimmed; no project or no
		// setting means no record.
		var name = project?.Http.Auth.Users?.Trim();
		if (string.IsNullOrEmpty(name)) return null;
		// A lookup at int.MaxValue sees every declaration in the root scope, wherever it stands in
		// the document.
		var symbol = result.RootScope.Lookup(name, int.MaxValue, false);
		// A document type wins only if it is a "type" whose instance has at least one field;
		// otherwise the model file is tried.
		if (symbol?.Shape.Type == "type" && symbol.Shape.Instance is { Fields.Count: > 0 } instance) return instance;
		var modelFile = ProjectConfig.ModelFileFor(ProjectFiles(static (config, d, f, l, ds) => config.ModelFiles(d, f, l, ds)) ?? [], name);
		if (modelFile == null || files.ReadText(modelFile) is not { } modelText) return null;
		var modelRoot = MarkupParser.Parse(new SourceText(modelText), MarkupParser.KindFromPath(modelFile), modelFile);
		var model = modelRoot.DescendantElements()
			.FirstOrDefault(e => e.Name == "model" && e.GetAttributeValue("name")?.Trim() == name);
		if (model == null) return null;
		var record = new TypeShape("record") { Name = name };
		foreach (var field in TypeBody.Fields(model))
		{
			var declared = field.GetAttributeValue("name")?.Trim();
			if (string.IsNullOrEmpty(declared)) continue;
			// A trailing '?' marks the field optional; "email ?" gives the name "email" and sets
			// optional.
			var optional = declared.EndsWith('?');
			var fieldName = declared.TrimEnd('?').TrimEnd();
			var type = field.GetAttributeValue("type")?.Trim();
			// A missing type attribute, or a type name with no shape, gives Unknown. A repeated
			// field name overwrites the earlier field.
			record.Fields[fieldName] = new FieldInfo(fieldName, type == null ? TypeShape.Unknown : TypeInference.ShapeOfTypeName(type) ?? TypeShape.Unknown, null, field.Documentation, type, optional);
		}
		return record;
	}

	// A callable whose variadic User parameter takes the users record's fields as named arguments
	internal static bool TakesUserFields(CallableInfo? callable)
		=> UserFieldsParameter(callable) != null;

	/// <summary>
	/// Only the first signature is checked, for a variadic parameter whose trimmed type is exactly
	/// "User".
	/// </summary>
	internal static ParameterInfo? UserFieldsParameter(CallableInfo? callable)
		=> callable?.Signatures.FirstOrDefault()?.Parameters.FirstOrDefault(p => p.Variadic && p.Type?.Trim() == "User");

	// The fields a caller sets - not the password, and not a relation, whose foreign key is the
	// field that gets written
	internal static IEnumerable<FieldInfo> SettableUserFields(TypeShape record)
		=> record.Fields.Values.Where(f => f.DeclaredType?.Trim() != "password" && !DataColumns.IsRelation(f));

	// Checks each named argument past the declared parameters against the users record's settable
	// fields, and its value against the field
	private void CheckUserFields(CallableInfo callable, IReadOnlyList<ArgumentNode>? args, ExpressionRegion? region)
	{
		// Without arguments, a region or a users record, nothing is reported.
		if (args == null || region == null || UsersRecord() is not { } record) return;
		// Names of the non-variadic parameters; arguments with these names are ordinary arguments,
		// not user fields.
		var declared = callable.Signatures.FirstOrDefault()?.Parameters.Where(p => !p.Variadic).Select(p => p.Name).ToHashSet(StringComparer.Ordinal) ?? [];
		var settable = SettableUserFields(record).Select(f => f.Name).ToArray();
		foreach (var argument in args)
		{
			// Positional arguments are skipped.
			if (argument.Name == null || declared.Contains(argument.Name)) continue;
			CheckColumnName(record.Name!, argument.Name, region.Source.ToSource(argument.NameSpan), "field", settable, DiagnosticSeverity.Error);
			// The value is checked only for a settable name that also exists on the record; an
			// unknown name was reported just above.
			if (settable.Contains(argument.Name, StringComparer.Ordinal) && record.Fields.TryGetValue(argument.Name, out var field))
				CheckFieldValue(record, field, argument.Value, region);
		}
	}

    private void AnalyzeLetOrSet(MarkupElement e, bool isLet, Scope scope, List<Action> unused)
    {
        var element = catalog.GetElement(e.Name);
        var name = e.GetAttribute("name");
        var valueAttribute = e.GetAttribute("value");
        var text = e.SingleText;
        var hasText = text is not null && !text.IsWhitespace;

        // Any child element is an error, and analysis goes on.
        foreach (var child in e.ChildElements)
            Report(
                child.NameSpan,
                DiagnosticSeverity.Error,
                "KS3007",
                $"<{e.Name}> holds a value or assignments, not elements.");

        // Without a name, the text is read as assignment statements.
        if (name is null)
        {
            // A value or op cannot be used without a name.
            if (valueAttribute is not null || e.GetAttribute("op") is not null)
                Report(
                    e.NameSpan,
                    DiagnosticSeverity.Error,
                    "KS3005",
                    $"<{e.Name}> needs a 'name' for its value.");

            // Attributes the catalog doesn't know are skipped here.
            foreach (var attr in e.Attributes.Where(a => a.Name is not ("name" or "value" or "op")))
                if (attr.Value is not null)
                {
                    var attrInfo = element.GetAttribute(attr.Name);
                    if (attrInfo is not null)
                        AnalyzeAttribute(e, attr, attrInfo, scope);
                }

            // With no name and no text there is nothing to analyze, so a single error is given.
            if (!hasText)
            {
                Report(
                    e.NameSpan,
                    DiagnosticSeverity.Error,
                    "KS3005",
                    isLet
                        ? new Wording("<let> needs a name and a value: <let name=\"x\" value=\"3\" /> or <let>$x = 3</let>.", "A variable needs a name and a value: $x = 3.")
                        : new Wording("<set> needs a name and a value: <set name=\"x\" value=\"3\" /> or <set>$x = 3</set>.", "An assignment needs a name and a value: $x = 3."));
                return;
            }

            // The statements read inside, a group's children exactly - the assignment elements
            // declare the variables, so the scope they write to is the one this element keeps
            AnalyzeStatementsContent(e, scope, isLet);
            return;
        }

        var valueShape = TypeShape.Unknown;
        // Both are reported, but the value attribute is still the one analyzed below.
        if (valueAttribute is not null && hasText)
            Report(
                valueAttribute.NameSpan,
                DiagnosticSeverity.Error,
                "KS1004",
                $"<{e.Name}> has both a value attribute and text. Use one.");

        ExpressionRegion? valueRegion = null;

        // <let>/<set> can type its variable: type="string" means the value had better be a string
        var declaredType = e.GetAttributeValue("type")?.Trim();
        // When CheckTypedValue returns true it has already read the expression. valueRegion then
        // stays null, so no shape is inferred and only the declared type sets it.
        if (valueAttribute?.Value != null && CheckTypedValue(valueAttribute.Value, declaredType, scope, e.Span.Start))
        {
            // The typed value check read the expression already
        }
        else if (valueAttribute?.Value != null)
            valueRegion = AnalyzeExpressionRegion(valueAttribute.Value, RegionKind.Expression, scope, e, valueAttribute);
        else if (hasText && CheckTypedValue(text!.Content, declaredType, scope, e.Span.Start))
        {
            // Read the same way, above
        }
        else if (hasText)
            valueRegion = AnalyzeExpressionRegion(text!.Content, RegionKind.Expression, scope, e, null);
        else if (isLet)
            Report(e.NameSpan, DiagnosticSeverity.Error, "KS3005", "<let> needs a value: a value attribute or text.");
        else
            Report(e.NameSpan, DiagnosticSeverity.Error, "KS3005", "<set> needs a value: a value attribute or text.");

        // Inference runs only on an expression that parsed to a root node.
        if (valueRegion?.Parse?.Root != null)
        {
            valueShape = Infer(valueRegion.Parse.Root, valueRegion);
            if (declaredType != null)
                if (name?.Value is not null)
                    ReportKindForType(name.Value.Value.Trim(), valueRegion.Parse.Root, valueShape, declaredType, valueRegion);
        }

        // The other attributes are analyzed by what the catalog says of them
        foreach (var attr in e.Attributes.Where(a => a.Name is not ("name" or "value")))
            if (attr.Value is not null)
            {
                var attrInfo = element.GetAttribute(attr.Name);
                if (attrInfo is not null)
                    AnalyzeAttribute(e, attr, attrInfo, scope);
            }

        // A declared type overrides the inferred shape
        var declaredShape = e.GetAttributeValue("type")?.Trim();
        // An unknown type name gives Unknown rather than keeping the inferred shape.
        if (declaredShape != null)
        {
            valueShape = TypeNamed(declaredShape, e.Span.Start) ?? TypeShape.Unknown;
        }

        // A name attribute without a value declares and references nothing.
        if (name.Value is null) return;

        if (isLet)
        {
            // A constant is either a <const> element or one whose const attribute is yes.
            var constant = e.Name == "const" || IsYes(e.GetAttributeValue("const"));
            // The symbol is visible from the end of the element, so its own value cannot refer to
            // it.
            var symbol = DeclareFromAttribute(e, "name", scope, e.Span.End, constant ? SymbolKind.Constant : SymbolKind.Variable, valueShape);
            if (symbol is not null && declaredShape != null) symbol.DeclaredType = declaredShape;
            // A lambda value is described by its parameters, e.g. fn(a, b).
            if (symbol is not null)
                if (valueRegion?.Parse?.Root is LambdaNode lambda)
                    symbol.Description = $@"fn({string.Join(", ", lambda.Parameters.Select(p => p.Name))})";
            // A doc comment is appended after a blank line, below any lambda signature.
            if (symbol is not null)
                if (e.Documentation is { } doc)
                    symbol.Description = symbol.Description is { } existing ? $"{existing}\n\n{doc}" : doc;
        }
        else
        {
            // <set> references an existing variable instead of declaring one.
            var target = ReferenceVariableByName(name.Value, scope, true, true);
            var operation = e.GetAttributeValue("op")?.Trim();
            // Only a plain assignment (no op, or "=") widens the variable's shape; compound
            // operators leave it unchanged.
            if (operation is null or "=")
                Widen(target, valueShape);
        }
    }

    private void AnalyzeEnum(MarkupElement e, Scope scope)
    {
        var valuesAttribute = e.GetAttribute("values");
        var names = new List<string>();
        // Each written value with a problem is reported at its own span and left out; the rest
        // become names.
        if (valuesAttribute?.Value is { } valuesText)
            foreach (var written in EnumValues.Check(valuesText.Value))
            {
                if (written.Problem is { } problem)
                    Report(valuesText.ToSource(new TextSpan(written.Start, written.Name.Length)), DiagnosticSeverity.Error, "KS3006", problem);
                else
                    names.Add(written.Name);
            }
        // Every value is a string field of the enum's map
        var record = new TypeShape("map");
        // With two valid values, the map gets two string fields, one per value.
        foreach (var name in names)
            record.Fields[name] = new FieldInfo(name, new TypeShape("string"), null, $@"A value of {e.GetAttributeValue("name")?.Trim()}.", null, false);
        // The enum is declared as a constant even when no value is valid.
        var symbol = DeclareFromAttribute(e, "name", scope, e.Span.End, SymbolKind.Constant, record);
        if (symbol != null)
        {
            symbol.EnumValues = names;
            symbol.Description = (e.GetAttributeValue("description") is { } d ? d + "\n\n" : string.Empty) +
                $@"enum: {string.Join(", ", names)}";
        }
    }

    // Checks a bind directive: its problems, its options, and that its path names a writable field
    private void CheckBinding(MarkupElement element, MarkupAttribute attribute, Scope scope)
    {
        // The caller must pass an attribute with a value.
        var value = attribute.Value!;
        var reading = BindDirective.Read(value.Value);
        // A problem over the old path form gets a fix that rewrites it to $path; any other
        // problem is reported as it is
        foreach (var (span, message) in reading.Problems)
        {
            // Only a problem whose span exactly matches the old path form gets the rewrite fix.
            if (reading.OldPathSpan is { } old && old.Start == span.Start && old.Length == span.Length)
            {
                var whole = value.ToSource(span);
                // Over the quotes around
                var text = result.Source.Text;
                // When the old path is quoted right after '(', the matching quotes are included,
                // so ('user.name') becomes ($user.name).
                if (whole.Start > 1 && whole.End < text.Length && text[whole.Start - 1] is '"' or '\'' &&
                    text[whole.End] == text[whole.Start - 1] && text[whole.Start - 2] == '(')
                    whole = TextSpan.FromBounds(whole.Start - 1, whole.End + 1);
                Report(whole, DiagnosticSeverity.Error, "KS6012", message,
                    new QuickFix($"Change to ${reading.Path}", new TextChange(whole, $"${reading.Path}")));
                continue;
            }
            Report(value.ToSource(span), DiagnosticSeverity.Error, "KS3006", message);
        }
        if (reading.Options.FirstOrDefault(o => o.Name == "trim") is { } trim)
            ReportDirectiveFlag(trim, value);
        if (reading.Get("debounce") is { } word)
            AnalyzeExpressionRegion(Slice(value, word.Span), RegionKind.Expression, scope, element, attribute);
        // The path's first segment must be a writable field of the live component at this
        // position.
        var path = reading.Path;
        var names = path.Split('.');
        var start = reading.PathSpan.Start;
        var head = value.ToSource(new TextSpan(start, names[0].Length));
        var writable = ComponentBindings.Writable(result, scope, element, head.Start);
        var first = writable.FirstOrDefault(s => s.Name == names[0]);
        // An unknown first segment is reported with the closest spelling, and the remaining
        // segments are not checked.
        if (first == null)
        {
            var spelled = Spelling.Closest(names[0], writable.Select(s => s.Name));
            Report(head, DiagnosticSeverity.Error, "KS4002", $"'{names[0]}' is not a writable field of this live component." + (spelled == null ? "" : $" Did you mean '{spelled}'?"),
                SuggestFix(head, names[0], writable.Select(s => s.Name), s => s));
            return;
        }
        result.References.Add(new SymbolReference(first, head, false, true));
        boundVariables.Add(first);
        var current = first.Shape;
        // start moves past the previous segment and its dot. In "user.name", "user" starts at 0
        // and "name" at 5.
        for (var i = 1; i < names.Length; i++)
        {
            start += names[i - 1].Length + 1;
            if (current.Fields.TryGetValue(names[i], out var field))
            {
                current = field.Shape;
                continue;
            }
            // A missing field is reported only when the shape is closed, or definite and not a
            // map. Vague or open map shapes accept any field.
            if (current.Closed || (!current.IsVague && current.Type != "map"))
            {
                head = value.ToSource(new TextSpan(start, names[i].Length));
                Report(head, DiagnosticSeverity.Error, "KS5010", $"'{names[i]}' is not a field of {current.Display()}.",
                    SuggestFix(head, names[i], current.Fields.Keys, s => s));
            }
            // The walk stops at the first segment that is not found, whether or not it was
            // reported.
            return;
        }
    }
}
