/*
 * Registers and checks the methods that scripts add to existing types through extend blocks, and
 * builds hint and message text for related diagnostics. HoistExtensions runs first. It files every
 * fn inside an extend of the current document into result.ExtensionMethods, keyed by receiver and
 * then by method name. It then adds the extensions found in imported files and in the project's
 * extension files. AnalyzeExtend later checks where each extend sits, what type it names and how
 * each method relates to built-ins, and it declares an implicit this for the method bodies. The
 * remaining helpers check type factories and generic call arguments, and share one lazily built
 * TypeInference.
 */
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{

    /// <summary>
    /// Builds a hint suffix for a string method used on another type, or returns empty. For a fence
    /// type it only points to .text when the method's receiver is string. Otherwise it needs a
    /// string receiver and a type that is native text or has a text form. With a non-fence type
    /// "number", receiver "string", arrow "-&gt;" and name "upper", the result is " Use
    /// -&gt;to_string()-&gt;upper() to work on its text.". A json method on a non-native-text type
    /// suggests convert instead.
    /// </summary>
    private static string ToStringHint(CallableInfo method, string type, string arrow, string name)
    {
        if (IsFenceType(type))
            return method.ReceiverType == "string" ? " Use .text" + arrow + name + "() to work on its source text." : string.Empty;
        if (method.ReceiverType != "string" || !IsSemanticText(type) && !HasTextForm(type))
            return string.Empty;
        return !string.Equals(name, "json", StringComparison.OrdinalIgnoreCase) || IsSemanticText(type)
            ? " Use ->to_string()" + arrow + name + "() to work on its text."
            : " To write it as JSON text, use ->convert(to: json).";
    }

    private static bool HasTextForm(string type) => type is "number" or "bool" or "date" or "file";

    private static bool IsSemanticText(string type) => KType.IsNativeText(type);

    /// <summary>
    /// "int[]" gives "lists of int values", "class" stays "class" because it already ends in s, and
    /// "date" gives "dates".
    /// </summary>
    private static string Plural(string type) => type.EndsWith("[]", StringComparison.Ordinal) ? "lists of " + type[..^2] + " values" : type.EndsWith('s') ? type : type + "s";

    /// <summary>
    /// A native type's own article form wins. Otherwise a leading vowel picks "an", so "int" gives
    /// "an int" and an empty type gives "a ".
    /// </summary>
    private static string Article(string type) => NativeTypes.Get(type)?.WithArticle
        ?? (type.Length > 0 && "aeiou".Contains(char.ToLowerInvariant(type[0])) ? "an " + type : "a " + type);

    private static TextSpan VariableNameSpan(VariableNode v, ExpressionRegion region) => region.Source.ToSource(v.NameSpan);

    /// <summary>
    /// The TypeInference is created on first use and then reused, including by CheckGenericCall, so
    /// both see the same catalog and result.
    /// </summary>
    internal TypeShape Infer(ExprNode node, ExpressionRegion region) => (types ??= new TypeInference(catalog, result)).Infer(node, region);

    /// <summary>
    /// A new sequence is built on every access, and it includes the native type names.
    /// </summary>
    private static IEnumerable<string> ExtendableTypes => new[] { "string", "number", "bool", "list", "set", "map", "fn", "date" }.Concat(NativeTypes.Names);

    /// <summary>
    /// int and float fold into number, so methods added to either one are filed and looked up under
    /// number.
    /// </summary>
    private static string ExtensionReceiver(string type) => type is "int" or "float" ? "number" : type;

    /// <summary>
    /// Must run before the method bodies are analysed, because calls are resolved against
    /// result.ExtensionMethods. Methods in the current file are filed before any external ones, so
    /// on a name clash the local one is kept.
    /// </summary>
    private void HoistExtensions(Scope root)
    {
        foreach (MarkupElement element in result.Markup.DescendantElements().Where(x => IsKScriptElementName(x, "extend")))
        {
            // An extend with a missing or unknown type is skipped here; AnalyzeExtend reports it.
            string? receiver = ExtendReceiver(element, root);
            if (receiver is null)
                continue;

            foreach (MarkupElement child in element.ChildElements.Where(c => IsKScriptElementName(c, "fn")))
            {
                MarkupAttribute? nameAttribute = child.GetAttribute("name");
                // A leading @ is dropped, so name="@trim" files the method as trim.
                string? name = nameAttribute?.ValueText?.Trim().TrimStart('@');
                if (string.IsNullOrEmpty(name))
                    continue;

                // The null-forgiving operator holds because a non-empty name can only come from an
                // attribute that exists.
                TextSpan span = TrimmedSpan(nameAttribute!.Value);
                Symbol method = new()
                {
                    Name = name,
                    Kind = SymbolKind.Function,
                    DeclarationSpan = span,
                    DeclaringElement = child,
                    Description = child.Documentation,
                    ExtensionOf = receiver,
                };
                DecodedText? parameters = child.GetAttribute("params")?.Value;
                if (parameters is not null)
                    method.Parameters.AddRange(ParseParameters(parameters, false));
                result.Symbols.Add(method);
                result.References.Add(new SymbolReference(method, span, isDeclaration: true, true));

                // The inner dictionary is created per receiver on first use; its ordinal comparer
                // makes method names case-sensitive.
                if (!result.ExtensionMethods.TryGetValue(receiver, out Dictionary<string, Symbol>? methods))
                    result.ExtensionMethods[receiver] = methods = new Dictionary<string, Symbol>(StringComparer.Ordinal);

                // A second method with the same name in this file is warned and dropped, so the
                // first one stays. An entry with a SourcePath came from another file and is
                // replaced.
                if (methods.TryGetValue(name, out Symbol? existing) && existing.SourcePath is null)
                {
                    Report(span, DiagnosticSeverity.Warning, "KS4004", $"->{name}() is already added to {receiver} in this file.");
                    continue;
                }
                methods[name] = method;
            }
        }

        // Methods added to any type in another file, eg a file another script imports.
        HashSet<string> visited = new(StringComparer.Ordinal);
        // The current file counts as visited, so an import chain that leads back here does not
        // read it again.
        if (result.Path is not null)
            visited.Add(Path.GetFullPath(result.Path));
        foreach (MarkupElement import in result.Markup.DescendantElements().Where(x => IsKScriptElementName(x, "import") && x.GetAttribute("path") is not null))
            AddExternalExtensions(ResolveImportPath(import.GetAttributeValue("path")?.Trim()), visited, project: false);
        List<string> projectFiles = ProjectExtensionFiles();
        // Must be set before the loop below, because AddExternalExtensions reads it to decide
        // whether to warn about clashes.
        projectExtensionFile = result.Path is not null && projectFiles.Contains(Path.GetFullPath(result.Path), StringComparer.Ordinal);
        foreach (string path in projectFiles)
            AddExternalExtensions(path, visited, project: true);
    }

    // The nearest kscript.json from here up lists the project's extension files.
    private List<string> ProjectExtensionFiles() => ProjectFiles((config, d, f, l, s) => config.ExtensionFiles(d, f, l, s));

    private List<string> ProjectNativeFiles() => ProjectFiles((config, d, f, l, s) => config.NativeFiles(d, f, l, s));

    /// <summary>
    /// Walks up from directory until it finds a kscript.json, and the first one found decides the
    /// result. An unreadable or invalid manifest gives an empty list; the search does not go on to
    /// parent directories. All file access goes through the files abstraction passed to pick.
    /// </summary>
    private List<string> ProjectFiles(Func<KScript.Projects.ProjectConfig, Func<string, bool>, Func<string, bool>,
        Func<string, IEnumerable<string>>, Func<string, IEnumerable<string>>, List<string>> pick)
    {
        for (string? here = directory; here is not null; here = Path.GetDirectoryName(here))
        {
            string manifest = Path.Combine(here, "kscript.json");
            if (!files.FileExists(manifest))
                continue;
            try
            {
                string? text = files.ReadText(manifest);
                return text is null ? [] : pick(KScript.Projects.ProjectConfig.Parse(text, manifest), files.DirectoryExists,
                    files.FileExists, d => files.ListFiles(d, "*"), files.ListDirectories);
            }
            catch (KScript.Projects.ProjectConfigException)
            {
                return [];
            }
        }
        return [];
    }

    /// <summary>
    /// Reads one external file and files its extensions, recursing into its imports. A null path, a
    /// full path already in visited, or unreadable text ends the call at once. A method name
    /// already filed under a receiver is never replaced, so earlier sources win.
    /// </summary>
    private void AddExternalExtensions(string? path, HashSet<string> visited, bool project)
    {
        if (path is null || !visited.Add(Path.GetFullPath(path)))
            return;
        string? text = files.ReadText(path);
        if (text is null)
            return;
        SourceText source = new(text);
        MarkupDocument markup = MarkupParser.Parse(source, MarkupParser.KindFromPath(path), path);
        CodeArguments.Normalise(markup, catalog.GetElement);
        // Types declared in that file keep their own name as receiver.
        HashSet<string> externalTypes = new(markup.DescendantElements().Where(KnownTypeElement).Select(TypeElementName).Where(IsNameToken), StringComparer.Ordinal);

        foreach (MarkupElement extend in markup.DescendantElements().Where(x => IsKScriptElementName(x, "extend")))
        {
            // Unlike local extends, the receiver here is not checked against the known types.
            string? receiver = extend.GetAttributeValue("type")?.Trim();
            if (string.IsNullOrEmpty(receiver))
                continue;
            receiver = externalTypes.Contains(receiver) ? receiver : ExtensionReceiver(receiver);
            if (!result.ExtensionMethods.TryGetValue(receiver, out Dictionary<string, Symbol>? methods))
                result.ExtensionMethods[receiver] = methods = new Dictionary<string, Symbol>(StringComparer.Ordinal);
            foreach (MarkupElement function in extend.ChildElements.Where(c => IsKScriptElementName(c, "fn")))
            {
                MarkupAttribute? nameAttribute = function.GetAttribute("name");
                string? name = nameAttribute?.ValueText?.Trim().TrimStart('@');
                if (string.IsNullOrEmpty(name))
                    continue;
                // A clash is warned only when the current file is itself a project extension file
                // and the earlier method was declared in it. The warning goes on the local
                // declaration.
                if (methods.TryGetValue(name, out Symbol? seen))
                {
                    if (project && projectExtensionFile && seen.SourcePath is null)
                        Report(seen.DeclarationSpan, DiagnosticSeverity.Warning, "KS4004",
                            $"Another extension file ({Path.GetFileName(path)}) already adds ->{name}() to {receiver}. Keep one.");
                    continue;
                }
                // The SourcePath marks the symbol as external; the duplicate checks rely on it
                // being null only for methods declared in this file.
                Symbol method = new() { Name = name, Kind = SymbolKind.Function, Description = function.Documentation, SourcePath = path, ExtensionOf = receiver };
                DecodedText? parameters = function.GetAttribute("params")?.Value;
                if (parameters is not null)
                    method.Parameters.AddRange(ParseParameters(parameters, false));
                TextSpan span = nameAttribute!.Value.SourceSpan;
                // The spans belong to the other file's text, so they are turned into positions in
                // that source before they are stored.
                result.ExternalDeclarations[method] = new ExternalLocation(
                    path,
                    source.GetPosition(span.Start),
                    source.GetPosition(span.End));
                methods[name] = method;
            }
        }

        // Imports inside project extension files are not followed.
        if (project)
            return;
        // Each import is resolved against the importing file's own directory. An empty path passes
        // null, which returns at once.
        foreach (MarkupElement import in markup.DescendantElements().Where(x => IsKScriptElementName(x, "import")))
        {
            string? target = import.GetAttributeValue("path")?.Trim();
            string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
            AddExternalExtensions(string.IsNullOrEmpty(target) || dir is null ? null : Path.GetFullPath(Path.Combine(dir, target)), visited, project: false);
        }
    }

    /// <summary>
    /// Picks the key used in ExtensionMethods. A type declared in the root scope whose instances
    /// are maps keeps its own name. Any other name is folded and must be in the known extendable
    /// list, or null is returned.
    /// </summary>
    private string? ExtendReceiver(MarkupElement extend, Scope root)
    {
        string? type = extend.GetAttributeValue("type")?.Trim();
        if (string.IsNullOrEmpty(type))
            return null;
        Symbol? declared = root.Lookup(type!, int.MaxValue);
        if (declared?.Shape?.Type == "type" && declared.Shape.Instance?.Type == "map")
            return type;
        string receiver = ExtensionReceiver(type!);
        return KnownExtendableTypes().Contains(receiver) ? receiver : null;
    }

    /// <summary>
    /// "any" is removed, so extend any finds no receiver.
    /// </summary>
    private IEnumerable<string> KnownExtendableTypes() => ExtendableTypes.Concat(catalog.MethodReceivers).Where(r => r != "any").Distinct(StringComparer.Ordinal);

    /// <summary>
    /// Message wording follows the file's syntax: code files get the brace form and markup files
    /// get the element form. Even when the type is missing or unknown, the children are still
    /// walked so the method bodies are analysed.
    /// </summary>
    private void AnalyzeExtend(MarkupElement extend, Scope scope, Scope inner, bool markupMode)
    {
        bool code = result.Markup.Syntax == SourceSyntax.Code;
        MarkupAttribute? typeAttribute = extend.GetAttribute("type");
        string? type = typeAttribute?.ValueText?.Trim();
        if (extend.Parent is not null && extend.Parent != result.Markup.RootElements.FirstOrDefault())
            Report(extend.NameSpan, DiagnosticSeverity.Warning, "KS3007",
                code ? "extend goes at the top level of a file, not inside a block." : "<extend> must be a direct child of <kscript>.");
        if (string.IsNullOrEmpty(type))
        {
            Report(extend.NameSpan, DiagnosticSeverity.Warning, "KS3005",
                code ? "Write the type to add methods to: extend date { }." : "<extend> needs a type, such as <extend type=\"date\">.");
            WalkChildren(extend.Children, inner, markupMode);
            return;
        }
        // Looked up in result.RootScope rather than the scope passed in, matching the lookup done
        // while hoisting.
        string? receiver = ExtendReceiver(extend, result.RootScope);
        TextSpan typeSpan = TrimmedSpan(typeAttribute!.Value);
        TypeShape? self = TypeShape.Unknown;
        TypeShape? shared = null;
        if (receiver is null)
        {
            // The spelling suggestion also draws on declared type names, and it adds a quick fix
            // that replaces the type text.
            string? suggestion = Spelling.Closest(type!, KnownExtendableTypes().Concat(TypeNames()));
            Report(typeSpan, DiagnosticSeverity.Warning, "KS3006",
                $"There is no type called {type} to extend.{(suggestion is null ? string.Empty : $" Did you mean {suggestion}?")}",
                suggestion is null ? null : [new QuickFix($"Change to {suggestion}", [new TextChange(typeSpan, suggestion)])]);
        }
        else
        {
            Symbol? declared = result.RootScope.Lookup(type!, int.MaxValue);
            // For a user-declared type, this is the shared instance shape, so the methods join
            // that type rather than a copy.
            shared = declared?.Shape?.Type == "type" ? declared.Shape.Instance : null;
            if (shared is not null)
                result.References.Add(new SymbolReference(declared!, typeSpan, isDeclaration: false));
            TypeShape add = shared ?? new TypeShape(receiver) { Declared = true };
            self = add;
        }

        // Text that is not whitespace and non-fn elements are each warned. Fn elements are checked
        // against built-ins only when the receiver is known.
        foreach (MarkupNode child in extend.Children)
        {
            if (child is MarkupText body && !body.IsWhitespace)
                Report(body.Span, DiagnosticSeverity.Warning, "KS3008",
                    code ? $"extend {type} {{ }} holds fn methods only." : "<extend> holds <fn> elements only.");
            if (child is not MarkupElement element)
                continue;
            if (!IsKScriptElementName(element, "fn"))
                Report(element.NameSpan, DiagnosticSeverity.Warning, "KS3008",
                    code ? $"extend {type} {{ }} holds fn methods only, not {Extensions.Holding(element.Name)}." : $"<extend> holds <fn> elements only, not <{element.Name}>.");
            else if (receiver is not null)
                CheckExtensionOverride(element, receiver, shared, code);
        }
        // The new scope covers the whole extend element, so every method body can see the implicit
        // this.
        Scope body2 = new(inner, extend.Span);
        DeclareImplicit(body2, "this", self, $"The {type} the method is called on.", extend);
        WalkChildren(extend.Children, body2, markupMode);
    }

    /// <summary>
    /// Warns about two mismatches: a built-in name reused without override, and override used where
    /// no built-in exists. For a user type, built-ins are its own methods plus map methods, since
    /// its instances are maps. For receiver "list" the message starts "A list".
    /// </summary>
    private void CheckExtensionOverride(MarkupElement fn, string receiver, TypeShape? declared, bool code)
    {
        MarkupAttribute? attr = fn.GetAttribute("name");
        string? name = attr?.ValueText?.Trim().TrimStart('@');
        if (string.IsNullOrEmpty(name))
            return;
        TextSpan span = TrimmedSpan(attr!.Value);
        bool overrides = ScriptConverterYes(fn.GetAttributeValue("override"));
        bool builtIn = declared is not null
            ? declared.Methods.ContainsKey(name!) || BuiltInMethodFor("map", name!)
            : BuiltInMethodFor(receiver, name!);
        string noun = (receiver.Length > 0 && "aeio".Contains(char.ToLowerInvariant(receiver[0])) ? "An " : "A ") + receiver;
        if (builtIn && !overrides)
            Report(span, DiagnosticSeverity.Warning, "KS4004",
                $"{noun} already has ->{name}(). To replace it, write {(code ? $"override fn {name}(...)" : "override=\"true\"")}; to add a new method, give it another name.");
        else if (overrides && !builtIn)
            Report(span, DiagnosticSeverity.Warning, "KS3006",
                $"{noun} has no built-in ->{name}() to override. {(code ? "Drop override" : "Drop override=\"true\"")} to add it as a new method.");
    }

    // A method replaces a built-in only when @override is yes.
    private static bool ScriptConverterYes(string? value) => FlagText.IsYes(value);

    /// <summary>
    /// The name must match exactly, and the method's package must be absent, KScript.Core or
    /// imported. The receiver must be the same, or any, or string when the receiver is native text
    /// and KType accepts that string method on it.
    /// </summary>
    private bool BuiltInMethodFor(string receiver, string name)
    {
        return catalog.GetMethods(name, receiver).Any(m =>
            string.Equals(m.Name, name, StringComparison.Ordinal)
            && (m.Package is null || m.Package == "KScript.Core" || importedPackages.Contains(m.Package))
            && (m.ReceiverType == receiver || m.ReceiverType == "any"
                || m.ReceiverType == "string" && IsSemanticText(receiver) && KType.AcceptsMethod("string", name, receiver)));
    }

    /// <summary>
    /// Only type elements are checked. Any variants attribute is reported. The factory is checked
    /// only for refinement types that have a factory value. Its expression region is found by
    /// reference to the attribute.
    /// </summary>
    private void CheckFactory(MarkupElement e, TypeShape? instance)
    {
        if (!IsKScriptElementName(e, "type"))
            return;
        MarkupAttribute? variants = e.GetAttribute("variants");
        if (variants?.Value is not null)
            Report(OptionSpan(variants), DiagnosticSeverity.Warning, "KS3006",
                TypeFactory.VariantsRetired(variants.Value.Value));
        if (instance?.RefinementBase is null || e.GetAttribute("factory") is not { Value: not null } factory)
            return;

        string name = instance.Name!;
        ExpressionRegion? region = result.Regions.FirstOrDefault(r => ReferenceEquals(r.Attribute, factory));
        if (region?.Parse?.Root is null)
            return;
        // For a lambda factory, the body is what is inferred, or the lambda itself if it has no
        // body.
        ExprNode root = region.Parse.Root is LambdaNode lambda ? lambda.Body ?? lambda : region.Parse.Root;
        TypeShape produced = Infer(root, region);
        // Only say what is known: an expression we cannot follow may still return right.
        if (!produced.IsVague && produced.Type is not ("any" or "null") && produced.RefinementBase is null && produced.Name is null
            && root is not TryEachNode)
            Report(region.Source.ToSource(root.Span), DiagnosticSeverity.Warning, "KS5005",
                TypeFactory.NotItsType(name, Article(produced.Display(0))));

        // Each variant tried must be a refinement of this type, not the type itself.
        foreach (TryEachNode attempt in Descendants(region.Parse.Root).OfType<TryEachNode>())
            foreach (ExprNode value in attempt.Items)
            {
                // Only bare identifiers are checked; other tried expressions are skipped.
                if (value is not IdentifierNode identifier)
                    continue;
                string variant = identifier.Name;
                TextSpan span = region.Source.ToSource(value.Span);
                if (variant == name)
                {
                    Report(span, DiagnosticSeverity.Warning, "KS3006", TypeFactory.CallsItself(name));
                    continue;
                }
                MarkupElement? declared = TypeElementNamed(variant);
                if (declared is null)
                    continue;
                // Skip(1) drops the variant itself, so the chain holds only its ancestors, and the
                // type being checked must be one of them.
                List<string?> levels = RefinementChain(declared).Skip(1).Select(t => t.GetAttributeValue("name")?.Trim()).ToList();
                if (!levels.Contains(name))
                {
                    List<string> names = WithNames(declared);
                    Report(span, DiagnosticSeverity.Warning, "KS3006",
                        TypeFactory.NotAChild(name, variant, names.Count == 0 ? null : string.Join(", ", names)));
                }
            }
    }

    // Every variant name across the supporting files imported here, for completion.
    internal IEnumerable<string> FactoryCandidates(string parent)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (MarkupDocument support in ImportedDocuments().Prepend(result.Markup))
            foreach (MarkupElement e in support.DescendantElements().Where(t => IsKScriptElementName(t, "type")))
            {
                List<string> names = WithNames(e);
                string? name = e.GetAttributeValue("name")?.Trim();
                if (names.Count == 1 && TypeInference.WithoutTypeArguments(names[0]) == parent && !string.IsNullOrEmpty(name) && seen.Add(name))
                    yield return name;
            }
    }

    /// <summary>
    /// Binds each type parameter from its first argument, then checks each later argument declared
    /// with the same parameter. With a: T and b: T, a call with a=1 and b="x" binds T to a number.
    /// Then b infers text, and the warning says 'a' is a number, so 'b' must be too.
    /// </summary>
    private void CheckGenericCall(Symbol fn, CommandCallNode call, ExpressionRegion region)
    {
        IReadOnlyList<string> parameters = TypeInference.TypeParametersOf(fn.DeclaringElement);
        if (parameters.Count == 0)
            return;

        Dictionary<string, (TypeShape Type, ArgumentNode Argument)> bound = (types ??= new TypeInference(catalog, result)).BindTypeParameters(fn, call, region);
        foreach ((FunctionParameter parameter, ArgumentNode argument) in TypeInference.ArgumentsOf(fn, call))
        {
            // A trailing ? is trimmed, so T? counts as T.
            string? declared = parameter.Type?.Trim().TrimEnd('?').Trim();
            if (declared is null || !parameters.Contains(declared, StringComparer.Ordinal) || !bound.TryGetValue(declared, out (TypeShape Type, ArgumentNode Argument) first) || first.Argument == argument)
                continue;

            TypeShape now = Infer(argument.Value, region);
            // Vague shapes on either side are not reported.
            if (now.IsVague || first.Type.IsVague || SameKind(now, first.Type))
                continue;

            // Uses the first argument's name when it was passed by name, and otherwise the name of
            // the parameter it fills.
            string against = first.Argument.Name ?? TypeInference.ArgumentsOf(fn, call).First(x => x.Argument == first.Argument).Parameter.Name;
            Report(region.Source.ToSource(argument.Value.Span), DiagnosticSeverity.Warning, "KS5005",
                $"@{fn.Name}() takes one type for {declared}: '{against}' is {Described(first.Type)}, so '{parameter.Name}' must be too, but this is {Described(now)}.");
        }
    }

    /// <summary>
    /// Names are compared only when both shapes carry one, so a named map and a plain map count as
    /// the same kind.
    /// </summary>
    private static bool SameKind(TypeShape a, TypeShape b) => a.Type == b.Type && (a.Name is null || b.Name is null || a.Name == b.Name);

    private static string Described(TypeShape shape) => shape.Name is null ? shape.Type switch
    {
        "number" => "a number",
        "string" => "text",
        "bool" => "true or false",
        "list" => "a list",
        "map" => "a map",
        _ => "a " + shape.Type,
    } : "a " + shape.Name;

    private static IReadOnlySet<string> PrintWords => KScript.Syntax.Markup.ForeignHabits.PrintWords;

    private static IReadOnlyDictionary<string, (string Word, string Meaning)> ForeignKeywords => KScript.Syntax.Markup.ForeignHabits.Keywords;

    /// <summary>
    /// Returns null for commands the catalog knows; otherwise returns the text for an unknown
    /// command.
    /// </summary>
    private string? ForeignCommandMessage(string name) => catalog.GetCommand(name) is null ? KScript.Syntax.Markup.ForeignHabits.UnknownCommand(name) : null;
}
