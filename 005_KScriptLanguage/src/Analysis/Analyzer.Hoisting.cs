/*
 * Builds the symbols that every later check can see before analysis begins. These are built-in
 * objects, front-matter variables, functions declared anywhere in the markup, plain and package
 * imports, and a project's native types, enums and models. Most hoisted symbols are added to
 * result.Symbols and declared in the root scope at position 0, so they are visible from the start
 * of the file. Front-matter variables are declared from the end of the front matter instead.
 * ReadConstantExports and HoistProjectNatives fill the shared importedTypes, importedEnums,
 * importedConstantValues and importedErrors tables, and MemberConstant reads them. A file's tables
 * must therefore be filled before constants from that file are built.
 */
using KScript.Pages;
using KScript.Runtime;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Collapses parsed KScript markup into semantic symbols and editor diagnostics.
/// </summary>
public sealed partial class Analyzer
{
	/// <summary>A built-in object's shape, its metadata's fields plus any known of its variable alone.</summary>
	private Symbol BuiltIn(string name, IEnumerable<ValueFieldInfo>? extraFields = null)
	{
		(string Type, string Description) built = this.catalog.BuiltInVariables[name];
		// The shape's fields come from three sources in this order: the type's metadata fields,
		// then fields known only for this variable name, then any extra fields the caller passes
		// in.
		TypeShape shape = ShapeWithFields(built.Type, this.catalog.FieldsOf(built.Type).Values.Concat(this.catalog.FieldsOfVariable(name)).Concat(extraFields ?? []));
		var symbol = new Symbol { Name = name, Kind = SymbolKind.BuiltIn, Shape = shape, Description = built.Description };
		this.result.Symbols.Add(symbol);
		return symbol;
	}

	/// <summary>Declares the scope's own variables from the front matter.</summary>
	private void AnalyzeFrontMatter(Scope root)
	{
		// A file without front matter declares nothing here.
		if (result.Markup.FrontMatter is not { } frontMatter)
		{
			return;
		}

		foreach (FrontMatterEntry entry in frontMatter.Entries)
		{
			// Every front-matter variable is typed as a string, whatever its value looks like.
			var symbol = new Symbol { Name = entry.Key, Kind = SymbolKind.FrontMatter, DeclarationSpan = entry.KeySpan, Shape = new TypeShape("string"), Description = $"Set in the front matter: {entry.Value.Value}" };
			result.Symbols.Add(symbol);
			result.References.Add(new SymbolReference(symbol, entry.KeySpan, isDeclaration: true, isWrite: true));
			// The variable is declared from the end of the front matter, so code before that point
			// cannot see it. Functions are different: they are declared at 0.
			root.Declare(symbol, frontMatter.Span.End);
			// A layout key with an empty value is declared but its path and contract are not
			// checked.
			if (entry.Key == "layout" && entry.Value.Value.Length > 0)
			{
				CheckPath(entry.Value.Value, entry.Value.SourceSpan, "layout");
				// Each prop that the layout's contract marks as required must appear as a
				// front-matter key. Both names are passed through TemplateContract.VariableName
				// before they are compared.
				foreach ((string name, bool required) in TemplateContracts.Read(files, ResolvePath(entry.Value.Value)))
				{
					if (required && !frontMatter.Entries.Any(x => TemplateContract.VariableName(x.Key) == TemplateContract.VariableName(name)))
					{
						// One KS3005 error is reported for each missing required prop, placed on
						// the layout value.
						Report(entry.Value.SourceSpan, DiagnosticSeverity.Error, "KS3005", $"Pass the required '{name}' prop to {entry.Value.Value} in front matter.");
					}
				}
			}
		}
	}

	/// <summary>A function's name is known in the whole scope, whichever event declares it.</summary>
	private void HoistFunctions(Scope root)
	{
		// Records the first declaration of each function name, compared case-sensitively.
		var declarations = new Dictionary<string, Symbol>(StringComparer.Ordinal);
		foreach (MarkupElement element in result.Markup.DescendantElements())
		{
			// A fn whose parent is a type, job, extend, policy or listener element is not hoisted
			// here. A fn at the top level, or under any other element, is hoisted. The && checks
			// bind tighter than ||, so a fn with no parent always passes.
			if (IsKScriptElementName(element, "fn") &&
				(element.Parent is not { } parent || !IsTypeElement(parent) && !IsKScriptElementName(parent, "job") && !IsKScriptElementName(parent, "extend") &&
					!IsKScriptElementName(parent, "policy") && !IsKScriptElementName(parent, "listener")))
			{
				MarkupAttribute? nameAttribute = element.GetAttribute("name");
				string? name = nameAttribute?.ValueText?.Trim();
				// A fn with no name attribute, or a blank one, is skipped and no diagnostic is
				// reported.
				if (string.IsNullOrEmpty(name))
				{
					continue;
				}

				TextSpan span = TrimmedSpan(nameAttribute!.Value!);
				// The first declaration wins. Each later one gets KS4004 and is never added as a
				// symbol or declared.
				if (declarations.ContainsKey(name))
				{   // KS4004
					Report(span, DiagnosticSeverity.Error, "KS4004", $"A function named '{name}' is already declared.");
					continue;
				}

				var symbol = new Symbol
				{
					Name = name,
					Kind = SymbolKind.Function,
					DeclarationSpan = span,
					DeclaringElement = element,
					Description = element.Documentation,
				};
				if (element.GetAttribute("params")?.Value is { } p) symbol.Parameters.AddRange(ParseParameters(p));

				// A function's doc comment describes its signature (KS4007).
				foreach ((string docName, _) in symbol.Doc?.Params ?? Array.Empty<(string, string)>())
				{
					if (!symbol.Parameters.Any(p => p.Name == docName))
					{
						Report(span, DiagnosticSeverity.Warning, "KS4007",
							$"The doc comment describes a parameter called {docName}, but {name} has no parameter by that name." +
							(symbol.Parameters.Count > 0
								? " Its parameters: " + string.Join(", ", symbol.Parameters.Select(p => p.Name)) + "."
								: string.Empty));
					}
				}
				declarations[name] = symbol;
				result.Symbols.Add(symbol);
				result.References.Add(new SymbolReference(symbol, span, isDeclaration: true, isWrite: true));
				// The function is declared at position 0, so it can be called before the element
				// that declares it.
				root.Declare(symbol, 0);
			}
			else
			{
				// Imports without a package attribute are hoisted in document order as the walk
				// meets them. Package imports are handled by HoistPackageSources.
				if (IsKScriptElementName(element, "import") && element.GetAttribute("package") is null)
				{
					HoistImport(element, root);
				}
			}
		}
	}

	/// <summary>Makes packaged scripts declared inside this file appear as normal imports.</summary>
	private void HoistPackageSources(Scope root)
	{
		// This is non-null only when the file being analysed is itself one of an installed
		// package's sources.
		string? currentPackageSource = result.Path is not null && PackageSource.IsSource(result.Path) ? result.Path : null;
		string? currentPath = result.Path is null ? null : Path.GetFullPath(result.Path);
		List<string>? projectFiles = null;

		// Only direct children of the first root element that carry a package attribute are
		// considered.
		foreach (MarkupElement import in result.Markup.RootElements.FirstOrDefault()
			?.ChildElements.Where(x => x.Name == "import" && x.GetAttribute("package") is not null) ?? [])
		{
			// An unknown package name yields no sources, and its import is skipped silently.
			string? packageName = catalog.FindPackage(import.GetAttributeValue("package")?.Trim() ?? string.Empty);
			List<PackageSource> sources = packageName is null ? [] : catalog.SourcesOf(packageName).ToList();
			if (sources.Count == 0)
			{
				continue;
			}
			// The project's file list is built at most once, and only after some import actually
			// has sources. A null list becomes empty.
			projectFiles ??= ProjectFiles(static (config, existsOf, parse, list, keys) => config.ModelFiles(existsOf, parse, list, keys)) ?? [];
			foreach (PackageSource source in sources)
			{
				// Never import an installed package into a project copy.
				if (currentPackageSource is not null && currentPackageSource.StartsWith(Path.Combine(PackageSource.Root, source.Package), StringComparison.Ordinal))
				{
					continue;
				}

				// ProjectCopy looks for the project's own copy of the source. If the file being
				// analysed is that copy, it must not import itself.
				string? path = source.ProjectCopy(projectFiles);
				if (path is not null && path == currentPath)
				{
					continue;
				}

				// Maps the path that will be read (the project copy if there is one, otherwise the
				// installed path) to the package it came from.
				packageScripts[path ?? source.Path] = source.Package;
				HoistImport(import, root, source, path);
			}
		}
	}

	/// <summary>An import is, for now, plain: a path and what it sets in the scope.</summary>
	private void HoistImport(MarkupElement e, Scope root, PackageSource? package = null, string? copy = null)
	{
		// For a package import, the requested path is the package name. Otherwise it is the
		// trimmed path attribute.
		string? requestedPath = package?.Package
			?? e.GetAttributeValue("path")?.Trim();
		// Resolution order: the project copy first, then the package's installed path, then the
		// path attribute resolved through ResolveImportPath.
		string? resolvedPath = copy ?? package?.Path ?? ResolveImportPath(requestedPath);
		// Only plain path imports are checked for cycles.
		if (package is null) CheckImportCycle(e, requestedPath, resolvedPath);

		// The functions the imported file declares — so an inline use can be checked, and named imports too.
		Dictionary<string, (FunctionParameter[] Parameters, ExternalLocation Location, string? Doc)>? exports = ReadExports(resolvedPath);
		// When a file's contents are unknown, the exports or constants lookup is null, and the
		// checks that depend on it below are skipped.
		Dictionary<string, (ExternalLocation Location, string? Doc)>? constants = ReadConstantExports(resolvedPath);

		// Package imports ignore the as and names attributes.
		MarkupAttribute? asAttribute = package is null ? e.GetAttribute("as") : null;
		if (!string.IsNullOrWhiteSpace(asAttribute?.ValueText))
		{
			// `import "path" as name` — the file as an object (an object namespace).
			TextSpan span = TrimmedSpan(asAttribute.Value!);
			var symbol = new Symbol
			{
				Name = asAttribute.ValueText!.Trim(), Kind = SymbolKind.Import, DeclarationSpan = span, DeclaringElement = e, SourcePath = resolvedPath,
				Description = "Imported from " + requestedPath, Shape = new TypeShape("map"),
			};
			// Each exported function becomes two things: a fn-typed field of the namespace's map
			// shape, and a member symbol aliased to the namespace. The member's external
			// declaration points into the imported file.
			if (exports is not null)
			{
				foreach (string fn in exports.Keys)
				{
					// TryAdd keeps the first field or member of each name.
					symbol.Shape.Fields.TryAdd(fn, new FieldInfo(fn, new TypeShape("fn"), null, exports[fn].Doc));
					result.ExternalMembers.TryAdd((symbol, fn), exports[fn].Location);
					// A namespace's function is a declaration of its own — go-to lands on the file's.
					var member = new Symbol { Name = fn, Kind = SymbolKind.Function, DeclarationSpan = span, DeclaringElement = e, SourcePath = resolvedPath, Alias = symbol, Description = exports[fn].Doc ?? "Imported from " + requestedPath };
					member.Parameters.AddRange(exports[fn].Parameters);
					result.ExternalDeclarations[member] = exports[fn].Location;
					symbol.Members.TryAdd(fn, member);
				}
			}
			// Constants get fields of unknown type. A name that is already a function member keeps
			// its function symbol.
			if (constants is not null)
			{
				foreach (string c in constants.Keys)
				{
					symbol.Shape.Fields.TryAdd(c, new FieldInfo(c, TypeShape.Unknown, null, constants[c].Doc));
					result.ExternalMembers.TryAdd((symbol, c), constants[c].Location);
					if (!symbol.Members.ContainsKey(c))
					{
						Symbol member = MemberConstant(c, span, e, resolvedPath, requestedPath, constants[c]);
						member.Alias = symbol;
						symbol.Members[c] = member;
					}
				}
			}
			// The namespace itself is declared at 0 with its name's span as both declaration and
			// write.
			result.Symbols.Add(symbol);
			result.References.Add(new SymbolReference(symbol, span, isDeclaration: true, isWrite: true));
			root.Declare(symbol, 0);
		}

		MarkupAttribute? namesAttribute = package is null ? e.GetAttribute("names") : null;
		if (namesAttribute?.Value is null)
		{
			// With neither as nor names, every export is declared directly under its own name.
			// Each one is placed on the path or package attribute value, or on the element's name
			// if that attribute is absent.
			if (string.IsNullOrWhiteSpace(asAttribute?.ValueText) && exports is not null)
			{
				MarkupAttribute? attr = e.GetAttribute(package is not null ? "package" : "path");
				TextSpan span = attr?.Value is not null ? TrimmedSpan(attr!.Value) : e.NameSpan;
				foreach (KeyValuePair<string, (FunctionParameter[] Parameters, ExternalLocation Location, string? Doc)> export in exports)
				{
					var symbol = new Symbol { Name = export.Key, Kind = SymbolKind.Function, DeclarationSpan = span, DeclaringElement = e, SourcePath = resolvedPath, Description = export.Value.Doc ?? "Imported from " + requestedPath };
					symbol.Parameters.AddRange(export.Value.Parameters);
					result.ExternalDeclarations[symbol] = export.Value.Location;
					result.Symbols.Add(symbol);
					// These direct declarations add no SymbolReference, unlike the names branch
					// below.
					root.Declare(symbol, 0);
				}
				foreach (KeyValuePair<string, (ExternalLocation Location, string? Doc)> c in constants ?? new Dictionary<string, (ExternalLocation Location, string? Doc)>())
				{
					root.Declare(ImportedConstant(c.Key, span, e, resolvedPath, requestedPath, c.Value), 0);
				}
			}
			// When as is given and names is not, only the namespace is declared.
			return;
		}

		foreach ((string name, TextSpan span) in SplitNames(namesAttribute.Value!))
		{
			// An imported constant — an .kml file's let or const — declared by name, like a native's constant.
			if (constants is not null && constants.TryGetValue(name, out (ExternalLocation Location, string? Doc) constantExport) &&
				exports?.ContainsKey(name) != true)
			{
				// A name the file exports as a constant, and not as a function, is declared as
				// that constant. A function of the same name takes precedence.
				Symbol constant = ImportedConstant(name, span, e, resolvedPath, requestedPath, constantExport);
				result.References.Add(new SymbolReference(constant, span, isDeclaration: true, isWrite: true));
				root.Declare(constant, 0);
				continue;
			}

			// Any other name becomes a function. When the file's exports are unknown, it is
			// declared with no parameters and is not checked.
			var symbol = new Symbol { Name = name, Kind = SymbolKind.Function, DeclarationSpan = span, DeclaringElement = e, SourcePath = resolvedPath, Description = "Imported from " + requestedPath };
			if (exports is not null)
			{
				if (exports.TryGetValue(name, out (FunctionParameter[] Parameters, ExternalLocation Location, string? Doc) export))
				{
					symbol.Parameters.AddRange(export.Parameters);
					symbol.Description = export.Doc ?? symbol.Description;
					result.ExternalDeclarations[symbol] = export.Location;
				}
				else    // KS4005
				{
					// KS4005 is reported with a suggested fix chosen from the file's exported
					// function names. The symbol is still declared, so later uses do not also fail
					// to resolve.
					Report(span, DiagnosticSeverity.Error, "KS4005", requestedPath + " has no function named '" + name + "'.",
						SuggestFix(span, name, exports.Keys, n => n));
				}
			}
			result.Symbols.Add(symbol);
			result.References.Add(new SymbolReference(symbol, span, isDeclaration: true, isWrite: true));
			root.Declare(symbol, 0);
		}
	}

	/// <summary>Makes a Native project's own declarations — enums and types declared in its native .kml, and its models files — visible
	/// throughout that project, the way its own native functions are.</summary>
	private void HoistProjectNatives(Scope root)
	{
		// A file with no root element hoists nothing from the project.
		if (result.Markup.RootElements.FirstOrDefault() is not { } rootElement)
		{
			return;
		}

		string? currentPath = result.Path is null ? null : Path.GetFullPath(result.Path);
		// Declarations this file's imports supply — their own native files' enums.
		var nativeFiles = ProjectNativeFiles().ToList();
		// Names already declared in the root scope by symbols from files outside the project's
		// native files. These take priority over a native declaration of the same name.
		var imported = new HashSet<string>(result.Symbols.Where(s => s.SourcePath is not null &&
			!nativeFiles.Contains(s.SourcePath!, StringComparer.Ordinal) &&
			root.Symbols.Any(r => r.Item1 == s)).Select(s => s.Name), StringComparer.Ordinal);
		foreach (string full in nativeFiles)
		{
			// The file being analysed is not read again as one of its own natives.
			if (string.Equals(full, currentPath, StringComparison.Ordinal))
			{
				continue;
			}
			string? source = files.ReadText(full);
			if (source is null) continue;
			var text = new SourceText(source);
			MarkupDocument markup = MarkupParser.Parse(text, MarkupParser.KindFromPath(full), full);
			// Only type and enum elements directly under the native file's first root element are
			// hoisted.
			foreach (MarkupElement element in (markup.RootElements.FirstOrDefault()?.ChildElements ?? []).Where(x => x.Name == "type" || x.Name == "enum"))
			{
				MarkupAttribute? nameAttribute = element.GetAttribute("name");
				string? name = nameAttribute?.ValueText?.Trim().TrimStart('$');
				// A native is skipped in four cases: an import already supplies its name, this
				// file declares a type or enum of that name, or a symbol from that same file
				// already has it.
				if (string.IsNullOrEmpty(name) || imported.Contains(name!) || TypeElementIn(result.Markup, name!) is not null ||
					// Enum values live on their native file's enum element, not on any imported constant.
					result.Markup.DescendantElements().Any(x => IsKScriptElementName(x, "enum") && x.GetAttributeValue("name")?.Trim() == name) ||
					result.Symbols.Any(s => s.SourcePath == full && s.Name == name))
				{
					continue;
				}
				TextSpan span = nameAttribute!.Value!.SourceSpan;
				string relative = ProjectRelative(full);
				if (element.Name == "enum")
				{
					// Enum values are recorded before the symbol is built, so MemberConstant gives
					// it a map shape with one field per value.
					importedEnums[(full, name!)] = EnumValuesOf(element);
				}
				importedTypes.Add((full, name!));
				// In this file, the declaration sits on the root element's name. The external
				// location converts the name attribute's offsets in the native file into
				// positions.
				Symbol symbol = ImportedConstant(name!, rootElement.NameSpan, rootElement, full, relative,
					(new ExternalLocation(full, text.GetPosition(span.Start), text.GetPosition(span.End)), element.Documentation ?? "A native type of this project, from " + relative));
				root.Declare(symbol, 0);
			}
		}
	}

	/// <summary>Declares the project's own models, so a native built-in can declare its output as one (<c>in KSCommandLine.Args()</c>).</summary>
	private void HoistProjectModels(Scope root)
	{
		if (result.Markup.RootElements.FirstOrDefault() is not { } rootElement)
		{
			return;
		}

		// Only model elements in this file drive the lookup. Without any, no project file is
		// touched.
		var types = result.Markup.DescendantElements().Where(IsModelElement).ToList();
		if (types.Count == 0)
		{
			return;
		}
		// Candidate names come from the models' field types, with type arguments, trailing ? and
		// [] removed. For example, Address[]? becomes Address. A name is kept only if it starts
		// with an upper-case identifier letter, is neither a type here nor an existing symbol, and
		// is listed once.
		List<string>? models = null;

		string? currentPath = result.Path is null ? null : Path.GetFullPath(result.Path);
		// Only names an open program mentions, and each one's file's index is asked directly — no whole project is ever opened.
		foreach (string? model in types.SelectMany(ModelFieldTypes)
			.Select(f => TypeInference.WithoutTypeArguments(f.Type).TrimEnd('?').TrimEnd().Replace("[]", string.Empty).Trim())
			.Where(n => n.Length > 0 && Lexer.IsIdentStart(n[0]) && char.IsUpper(n[0]) && TypeElementIn(result.Markup, n) is null &&
				!result.Symbols.Any(s => s.Name == n)).Distinct(StringComparer.Ordinal))
		{
			// The model file list is loaded only when the first candidate appears, and is reused
			// for the rest.
			models ??= ProjectFiles(static (config, existsOf, parse, list, keys) => config.ModelFiles(existsOf, parse, list, keys));
			string? full = KScript.Projects.ProjectConfig.ModelFileFor(models!, model);
			// A model declared in the file being analysed is never read back from disk.
			string? source = full is not null && !string.Equals(full, currentPath, StringComparison.Ordinal) ? files.ReadText(full) : null;
			if (source is null) continue;
			var text = new SourceText(source);
			// The first model element with the matching name is used. A file without one is
			// skipped.
			MarkupElement? type = MarkupParser.Parse(text, MarkupParser.KindFromPath(full!), full!).DescendantElements()
				.FirstOrDefault(e => e.Name == "model" && e.GetAttributeValue("name")?.Trim() == model);
			if (type is null) continue;
			TextSpan span = type.GetAttribute("name")!.Value!.SourceSpan;
			string relative = ProjectRelative(full!);
			Symbol symbol = ImportedConstant(model!, rootElement.NameSpan, rootElement, full!, relative,
				(new ExternalLocation(full!, text.GetPosition(span.Start), text.GetPosition(span.End)), type.Documentation ?? "A model of this project, from " + relative));
			// The symbol is marked as a type explicitly, because models found here are never added
			// to importedTypes.
			symbol.IsTypeDeclaration = true;
			root.Declare(symbol, 0);
		}
	}

	/// <summary>A project's file's path, relative to the project root where that root is known.</summary>
	private string ProjectRelative(string full)
	{
		// Walks up from this.directory until a directory holds kscript.json. For example, if
		// kscript.json is in /a, the file /a/b/x.kml gives b/x.kml, with backslashes turned into
		// slashes.
		for (string? dir = this.directory; dir is not null; dir = Path.GetDirectoryName(dir))
		{
			if (files.FileExists(Path.Combine(dir, "kscript.json")))
			{
				return Path.GetRelativePath(dir, full).Replace('\\', '/');
			}
		}
		// With no project root above, only the file name is returned.
		return Path.GetFileName(full);
	}

	/// <summary>The values of an <c>.kml</c> <c>enum</c> element — its <c>values</c> attribute.</summary>
	private static List<string> EnumValuesOf(MarkupElement e) => EnumValues.Read(e.GetAttributeValue("values"));

	/// <summary>An imported constant — a namespace's member or an import's own name — known like anything declared here.</summary>
	private Symbol ImportedConstant(string name, TextSpan at, MarkupElement import, string? full, string src, (ExternalLocation Location, string? Doc) constant)
	{
		// Unlike MemberConstant, the symbol is also added to result.Symbols. The caller still
		// declares it in a scope.
		Symbol symbol = MemberConstant(name, at, import, full, src, constant);
		result.Symbols.Add(symbol);
		return symbol;
	}

	/// <summary>One imported constant's symbol, without announcing it — a namespace import's shape lists its members, where only its own name does.</summary>
	private Symbol MemberConstant(string name, TextSpan at, MarkupElement import, string? full, string src, (ExternalLocation Location, string? Doc) constant)
	{
		var symbol = new Symbol
		{
			Name = name, Kind = SymbolKind.Constant, DeclarationSpan = at, DeclaringElement = import, SourcePath = full,
			Description = constant.Doc ?? "Imported from " + src,
			IsTypeDeclaration = importedTypes.Contains((full!, name)),
			Shape = TypeShape.Unknown,
		};
		// A literal value is attached only when ReadConstantExports found a non-empty value
		// attribute for it.
		if (full is not null && importedConstantValues.TryGetValue((full, name), out string? value))
		{
			symbol.ConstantText = value;
		}
		// An enum becomes a map whose fields are its values, each typed as a string. For example,
		// values Red and Green give fields Red and Green.
		if (full is not null && importedEnums.TryGetValue((full, name), out List<string>? values))
		{
			symbol.EnumValues = values;
			symbol.Shape = new TypeShape("map");
			foreach (string v in values)
			{
				symbol.Shape.Fields[v] = new FieldInfo(v, new TypeShape("string"), null, "A value of " + name + ".");
			}
		}
		// Go-to-definition for the constant lands on the recorded location in its own file.
		result.ExternalDeclarations[symbol] = constant.Location;
		return symbol;
	}

	/// <summary>The constants an <c>.kml</c> file exports — its let's and const's with a name and a deduced value.</summary>
	private Dictionary<string, (ExternalLocation Location, string? Doc)>? ReadConstantExports(string? path)
	{
		// Returns null when there is no path or the file cannot be read. A parsed file with no
		// root element gives an empty dictionary instead.
		string? source = path is null ? null : files.ReadText(path);
		if (source is null)
		{
			return null;
		}

		var text = new SourceText(source);
		MarkupDocument markup = MarkupParser.Parse(text, MarkupParser.KindFromPath(path!), path!);
		CodeArguments.Normalise(markup, catalog.GetElement);
		// Keys are case-sensitive. Exported elements include let with const set, plus const, enum,
		// type, model, error, job and event.
		var constants = new Dictionary<string, (ExternalLocation, string?)>(StringComparer.Ordinal);
		MarkupElement? root = markup.RootElements.FirstOrDefault();
		if (root is null)
		{
			return constants;
		}

		// The types an .kml file exports — its let's, const's, enum's, type's and the errors among its.
		foreach (MarkupElement element in root.ChildElements.Where(x =>
			(x.Name == "let" && IsYes(x.GetAttributeValue("const"))) || x.Name is "const" or "enum" or "type" or "model" or
				"error" or "job" or "event"))
		{
			MarkupAttribute? nameAttribute = element.GetAttribute("name");
			if (string.IsNullOrWhiteSpace(nameAttribute?.ValueText))
			{
				continue;
			}
			if (element.Name == "error")
			{
				// Each error records its base type, defaulting to Error. The first error of a name
				// is kept.
				importedErrors.TryAdd(nameAttribute!.ValueText!.Trim(), element.GetAttributeValue("extends")?.Trim() ?? "Error");
			}
			if (element.Name != "let" && element.Name != "const")
			{
				// Every exported element except let and const is recorded as a type, keyed by the
				// name with any leading $ removed.
				importedTypes.Add((path!, nameAttribute.ValueText!.Trim().TrimStart('$')));
				if (element.Name == "type")
				{
					// Type elements are kept under their trimmed name, with any leading $ still
					// present.
					result.ImportedTypeElements[(path, nameAttribute.ValueText!.Trim())] = element;
				}
			}
			if (element.Name == "enum")
			{
				importedEnums[(path!, nameAttribute.ValueText!.Trim())] = EnumValuesOf(element);
			}
			if (element.Name is "let" or "const")
			{
				string? value = element.GetAttributeValue("value")?.Trim();
				if (value is { Length: > 0 })
				{
					// Only let or const elements with a non-empty value attribute have a literal
					// value recorded.
					importedConstantValues[(path!, nameAttribute.ValueText!.Trim().TrimStart('$'))] = value;
				}
			}
			TextSpan span = nameAttribute.Value!.SourceSpan;
			// A later element with the same name replaces the earlier entry's location and
			// documentation.
			constants[nameAttribute.ValueText!.Trim().TrimStart('$')] =
				(new ExternalLocation(path, text.GetPosition(span.Start), text.GetPosition(span.End)), element.Documentation);
		}
		return constants;
	}
}
