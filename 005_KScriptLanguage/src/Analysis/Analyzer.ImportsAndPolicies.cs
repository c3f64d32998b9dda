/*
 * Handles package imports for the analyzer: it validates `import` targets against the catalog,
 * declares aliased packages as map symbols, and reports members used from packages the file has
 * not imported, with a quick fix that inserts the import line. It also records the shapes that
 * call sites pass to user functions, so untyped parameters can take an inferred shape and get a
 * suggested type. Project settings come from the nearest kscript.json at or above the script's
 * directory. Policy checks combine the policies in the current file with those in the project's
 * policy folder; that map and the middleware group set are each computed once and then cached in
 * fields.
 */
using KScript.Auth;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    // A package import: checked against the catalog, and with an alias declared as a map of the
    // package's commands and variables.
    private void HoistPackageImport(KScript.Syntax.Markup.MarkupElement e, KScript.Syntax.Markup.MarkupAttribute packageAttr, Scope root)
    {
        var written = packageAttr.ValueText.Trim();
        var span = TrimmedSpan(packageAttr.Value);
        var package = catalog.FindPackage(written);
        if (package is null)
        {
            // The suggestion pool is every package except KScript.Core, each both in full and with
            // its first eight characters dropped, so a shortened spelling can still match.
            var all = catalog.Packages.Keys.Where(p => p != "KScript.Core");
            var suggestion = Spelling.Closest(written, all.Concat(all.Select(n => n[8..])));
            Report(span, DiagnosticSeverity.Error, "KS3010", $"There is no package called {written}.{(suggestion is null ? "" : $" Did you mean {suggestion}?")} Packages: {string.Join(", ", all)}.",
                SuggestFix(span, written, all, n => n));
            return;
        }
        var alias = e.GetAttribute("as");
        var aliased = !string.IsNullOrWhiteSpace(alias?.ValueText);
        // This warns, rather than fails, when the catalog resolves the name but has no label entry
        // for it, or has no command, method or element belonging to that package.
        if (!catalog.Packages.TryGetValue(package, out var label) || !catalog.Commands.Concat(catalog.Methods).Any(c => c.Package == package) && !catalog.Elements.Any(x => x.Package == package))
        {
            Report(span, DiagnosticSeverity.Warning, "KS3010", $"{package} isn't installed in this copy of kscript.");
        }

        ImportPackage(package, aliased);
        if (!aliased)
        {
            return;
        }

        var aliasSpan = TrimmedSpan(alias!.Value);
        var symbol = new Symbol
        {
            Name = alias.ValueText.Trim(),
            Kind = SymbolKind.Import,
            DeclarationSpan = aliasSpan,
            DeclaringElement = e,
            Description = $"The {package} package: {catalog.Packages[package]}",
            Package = package,
            Shape = new("map"),
        };

        // TryAdd keeps the first entry for a name, so a command wins over a built-in variable of
        // the same name.
        foreach (var command in catalog.Commands.Where(c => c.Package == package))
        {
            _ = symbol.Shape.Fields.TryAdd(command.Name, new(command.Name, new("fn"), null, command.Description));
        }
        foreach (var v in catalog.BuiltInVariables.Where(v => catalog.PackageOfVariable(v.Key) == package))
        {
            _ = symbol.Shape.Fields.TryAdd(v.Key, new(v.Key, new(v.Value.Type), null, v.Value.Description));
        }
        result.Symbols.Add(symbol);
        result.References.Add(new(symbol, aliasSpan, true, true));
        // The alias is declared in the root scope at position 0.
        root.Declare(symbol, 0);
    }

    private HashSet<string> MiddlewareGroups()
    {
        // Cached after the first call, so later changes to kscript.json are not seen by this
        // analyzer instance.
        if (middlewareGroups != null)
        {
            return middlewareGroups;
        }

        middlewareGroups = new(StringComparer.OrdinalIgnoreCase);
        // Walks upward one directory at a time; Path.GetDirectoryName returns null above the root,
        // which ends the loop.
        for (var d = directory; d is not null; d = Path.GetDirectoryName(d))
        {
            var file = Path.Combine(d, "kscript.json");
            if (!files.FileExists(file))
            {
                continue;
            }

            try
            {
                var text = files.ReadText(file);
                if (text is not null)
                {
                    middlewareGroups.UnionWith(ProjectConfig.Parse(text, file).Http.Groups.Keys);
                }
            }
            catch (ProjectConfigException)
            {
            }

            // Only the nearest kscript.json is read. The search stops there even if the file is
            // unreadable or fails to parse, leaving the set empty rather than falling back to a
            // parent folder.
            break;
        }
        return middlewareGroups;
    }

    private IEnumerable<string> ProjectPackages(bool isTestFile)
    {
        // The nearest kscript.json at or above the script's folder lists the packages.
        for (var d = directory; d is not null; d = Path.GetDirectoryName(d))
        {
            var file = Path.Combine(d, "kscript.json");
            if (!files.FileExists(file))
            {
                continue;
            }

            // Unlike MiddlewareGroups, this result is not cached and is rebuilt on each call.
            var text = files.ReadText(file);
            if (text is null)
            {
                return [];
            }

            try
            {
                var config = ProjectConfig.Parse(text, file);
                // Test files see the main package list followed by the test-only packages; other
                // files see only the main list.
                return isTestFile ? config.Packages.Concat(config.Test.Packages).ToList() : config.Packages;
            }
            catch (ProjectConfigException)
            {
                return [];
            }
        }
        return [];
    }

    // KS3009: a command, method or element from a package the script hasn't brought in this file
    private void RequirePackage(string? package, TextSpan span, string what, bool adapt = false)
    {
        if (package is not null)
        {
            // Usage is recorded before any early return, so a package counts as used even when no
            // diagnostic is reported.
            usedPackages.Add(package);
        }
        // With adapt set, the check uses the packages available to unqualified commands instead of
        // the imported set. Inside component HTML, any package that a default page package
        // requires is also accepted.
        if (!ChecksImports || package is null
            || (adapt ? unqualifiedCommandPackages : importedPackages).Contains(package)
            || inComponentHtml && PageElementNames.DefaultPackages.Any(p => catalog.WithRequired(p).Contains(package)))
        {
            return;
        }
        Report(span, DiagnosticSeverity.Error, "KS3009", $"{what} is part of {package}. Add {ImportLine(package)} at the top of the script.", AddImportFix(package));
    }

    // The import line in the syntax the document uses.
    private string ImportLine(string package) => result.Markup.Syntax == SourceSyntax.Code ? $"import {package}" : $"<import package=\"{package}\" />";

    private QuickFix[]? AddImportFix(string package)
    {
        var edit = ImportChange(result, package);
        return edit is null ? null : [new QuickFix($"Add {ImportLine(package)}", [edit])];
    }

    // Where an import goes: after the last import already there, else at the start of the script
    // or of the root element's content. A root that isn't open yet gets no edit.
    internal static TextChange? ImportChange(DocumentAnalysis result, string package)
    {
        var source = result.Source;
        if (result.Markup.Syntax == SourceSyntax.Code)
        {
            // For code syntax, imports are looked for among the children of the first root
            // element. For example, if the last import ends at offset 40, the text "\nimport P" is
            // inserted at 40; with no import, "import P\n" goes at offset 0.
            var last = result.Markup.RootElements.FirstOrDefault()?.ChildElements.LastOrDefault(c => c.Name == "import");
            return last is not null
                ? new(new(last.Span.End, 0), $"\nimport {package}")
                : new(new(0, 0), $"import {package}\n");
        }

        var root = result.Markup.RootElements.FirstOrDefault();
        // An unfinished or self-closing root has no content to insert into, so no edit is offered.
        if (root is not { StartTagClosed: true, SelfClosing: false })
        {
            return null;
        }

        // The new element follows the last existing import, or otherwise starts the root's
        // content.
        var after = root.ChildElements.LastOrDefault(c => c.Name == "import")?.Span.End ?? root.ContentSpan.Start;
        var indent = "  ";
        var child = root.ChildElements.FirstOrDefault();
        if (child is not null)
        {
            // The indent is copied from the whitespace between the start of the first child's line
            // and the child itself. If other text sits before the child on that line, the default
            // two spaces are used.
            var lineStart = source.GetOffset(source.GetPosition(child.Span.Start).Line, 0);
            var lead = source.Text[lineStart..child.Span.Start];
            if (lead.All(char.IsWhiteSpace))
            {
                indent = lead;
            }
        }
        return new(new(after, 0), $"\n{indent}<import package=\"{package}\" />");
    }

    private void NoteCallArguments(Symbol fn, IReadOnlyList<KScript.Syntax.ArgumentNode> args, TypeShape? piped, ExpressionRegion region)
    {
        // Only functions declared in this document are tracked; the key is the start offset of
        // their declaring element.
        if (fn.SourcePath != null
            || fn.DeclaringElement is null)
        {
            return;
        }

        var position = 0;
        if (piped != null)
        {
            Note(fn, position++, null, piped);    // the pipe fills the first parameter
        }
        foreach (var argument in args)
        {
            // Named arguments get index -1 and are matched by name in Note; positional arguments
            // take the next position after any piped value.
            Note(fn, argument.Name == null ? position++ : -1, argument.Name,
                Infer(argument.Value, region));
            if (argument.Name != null)
            {
                // Every use of a named argument is also logged by function and name, for later
                // lookup.
                var key = (fn.DeclaringElement.Span.Start, argument.Name);
                if (!namedArgumentUses.TryGetValue(key, out var uses))
                {
                    namedArgumentUses[key] = uses = [];
                }
                uses.Add(region.Source.ToSource(argument.NameSpan));
            }
        }
    }

    private void Note(Symbol fn, int index, string? name, TypeShape shape)
    {
        // A positional argument beyond the declared parameter count has no name to key on and is
        // dropped.
        var parameterName = name ?? (index < fn.Parameters.Count ? fn.Parameters[index].Name : null);
        if (parameterName is null)
        {
            return;
        }
        var key = (fn.DeclaringElement!.Span.Start, parameterName);
        if (!callArguments.TryGetValue(key, out var list))
        {
            callArguments[key] = list = [];
        }
        list.Add(shape);
    }

    // The shape each user function parameter is passed: the full shape where every call agrees,
    // else only the common type; none where any call passes a vague one.
    private Dictionary<(int Offset, string Name), TypeShape> CollectParameterShapes()
    {
        var result = new Dictionary<(int, string), TypeShape>();
        foreach (var (key, arguments) in callArguments)
        {
            // A single vague call leaves the parameter with no inferred shape at all.
            if (arguments.Any(s => s.IsVague))
            {
                continue;
            }
            var shape = Unify(arguments);
            if (!shape.IsVague)
            {
                // If any call's display at depth 0 differs from the unified shape, only the
                // unified shape's Type is kept. For example, two maps with different fields keep
                // just that Type.
                result[key] = arguments.All(s => s.Display(0) == shape.Display(0)) ? shape : new TypeShape(shape.Type);
            }
        }
        return result;
    }

    /// <summary>
    /// Shapes are compared by their depth-0 display, not by reference.
    /// </summary>
    private static bool SameParameters(IReadOnlyDictionary<(int Offset, string Name), TypeShape> a, IReadOnlyDictionary<(int Offset, string Name), TypeShape> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var other) && other.Display(0) == kv.Value.Display(0));

    /// <summary>
    /// Only parameters with neither a written type nor a default take a call-inferred shape.
    /// </summary>
    private TypeShape? InferredParameterShape(FunctionParameter p, int fnOffset) => p.Type == null && p.Default == null
        && knownParameters.TryGetValue((fnOffset, p.Name), out var shape) ? shape : null;

    private void CheckParameterTypes(KScript.Syntax.Markup.MarkupElement fn, List<FunctionParameter> parameters, List<Symbol> declared)
    {
        // Only scripts are checked, and functions directly inside a job element are skipped.
        if (Kind != DocumentKind.Script || fn.Parent?.Name == "job")
        {
            return;
        }
        for (var i = 0; i < parameters.Count; i++)
        {
            var p = parameters[i];
            if (p.Type != null || p.Default != null || p.Span.Length == 0)
            {
                continue;
            }

            // The first parameter named query of a function inside a model element is exempt.
            if (i == 0 && p.Name == "query" && fn.Parent is not null && IsModelElement(fn.Parent))
            {
                continue;
            }

            // Where the calls agree on a type, the message names it and offers to write it.
            var written = declared[i].TypeFromCalls ? WrittenType(declared[i].Shape) : null;
            var fix = written is null ? null : new[] { new QuickFix($"Write {p.Name}: {written}",
                [new(new(p.Span.End, 0), $": {written}")]) };
            Report(p.Span, DiagnosticSeverity.Warning, "KS6007",
                written is null ? $"Give {p.Name} a type, such as {p.Name}: string or {p.Name}: map, so callers and the editor know what it takes."
                : $"Give {p.Name} a type: every call passes {(written.EndsWith("[]", StringComparison.Ordinal) ? "a list" : written == "fn" ? "a function" : Article(written))}, so write {p.Name}: {written}.",
                fix);
        }
    }

    // the type as one would write it, if it is one: a named type, a list of one, or a built-in type other than any
    internal static string? WrittenType(TypeShape shape) => shape.Name is not null ? (shape.Type is "type" or "query" ? null : shape.Name)
        : shape.Type == "list" ? (shape.Element is { } e && WrittenType(e) is { } inner && !inner.EndsWith("[]", StringComparison.Ordinal) ? inner + "[]" : "list")
        : IsBuiltInTypeName(shape.Type) && shape.Type is not "any" ? shape.Type : null;

    // The abilities each model's policy declares, read from this file and the project's policy folder.
    private Dictionary<string, HashSet<string>> Policies()
    {
        void Read(KScript.Syntax.Markup.MarkupDocument doc)
        {
            foreach (var policy in doc.DescendantElements().Where(x => x.Name == "policy"))
            {
                var model = policy.GetAttributeValue("for")?.Trim();
                // A model that already has an entry is skipped, so the first policy read for it
                // wins.
                if (string.IsNullOrEmpty(model) || policies!.ContainsKey(model))
                {
                    continue;
                }
                // A policy's abilities are the trimmed name attributes of its fn children; empty
                // names are dropped.
                policies[model] = [.. policy.ChildElements.Where(c => c.Name == "fn").Select(c => c.GetAttributeValue("name")?.Trim()).Where(n => !string.IsNullOrEmpty(n))];
            }
        }
        if (policies != null)
        {
            return policies;
        }

        policies = [];
        // The current file is read first so its own policies take precedence over saved copies in
        // the policy folder.
        Read(result.Markup);    // the file being edited first
        var stack = new Stack<string>();
        // Only the policy folder of the first project configuration returned is searched.
        if (ProjectFiles((config, _, _, _, _) => new List<string> { PolicyRules.FolderOf(config) }).FirstOrDefault() is { } folder)
        {
            stack.Push(folder);
        }
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            if (!files.DirectoryExists(dir))
            {
                continue;
            }
            foreach (var sub in files.ListDirectories(dir))
            {
                stack.Push(sub);
            }
            // Within each folder, files are read in ordinal path order, so the first-found policy
            // for a model does not depend on listing order.
            foreach (var path in files.ListFiles(dir, "*").Where(ScriptFiles.IsScript).OrderBy(p => p, StringComparer.Ordinal))
            {
                var text = files.ReadText(path);
                if (text is not null)
                {
                    Read(MarkupParser.Parse(new(text), MarkupParser.KindFromPath(path), path));
                }
            }
        }
        return policies;
    }

    private void CheckPolicies()
    {
        var xml = result.Markup.Syntax == SourceSyntax.Xml;
        foreach (var policy in result.Markup.DescendantElements().Where(IsPolicy))
        {
            // A policy that is itself a root element has no parent and passes this check.
            if (policy.Parent is { } parent && parent != result.Markup.RootElements.FirstOrDefault())
            {
                Report(policy.NameSpan, DiagnosticSeverity.Error, "KS3007", xml ? "A policy goes at the top level of a file, not inside a block." : "<policy> must be a direct child of <kscript>.");
            }
            var model = policy.GetAttribute("for");
            var modelName = model?.ValueText?.Trim();
            if (!string.IsNullOrEmpty(modelName))
            {
                var modelSpan = TrimmedSpan(model!.Value);
                // int.MaxValue as the position makes any root-level declaration visible, wherever
                // it is declared.
                var symbol = result.RootScope.Lookup(modelName, int.MaxValue);
                if (symbol?.Shape?.Type == "type")
                {
                    result.References.Add(new(symbol, modelSpan));    // for= names the model
                }
                else
                {
                    Report(modelSpan, DiagnosticSeverity.Error, "KS3006", PolicyRules.NoModel(modelName));
                }

                var seenActions = new HashSet<string>(StringComparer.Ordinal);
                foreach (var child in policy.ChildElements)
                {
                    if (!IsKScriptElementName(child, "fn"))
                    {
                        Report(child.NameSpan, DiagnosticSeverity.Error, "KS3007", xml
                            ? $"policy for {modelName} {{ }} holds fn abilities only, not {child.Name}."
                            : $"<policy> holds <fn> elements only, not <{child.Name}>.");
                        continue;
                    }
                    var name = child.GetAttribute("name");
                    var actionName = name?.ValueText?.Trim();
                    if (string.IsNullOrEmpty(actionName))
                    {
                        continue;
                    }
                    // The first occurrence of a name is accepted; each later duplicate is
                    // reported.
                    if (!seenActions.Add(actionName))
                    {
                        Report(TrimmedSpan(name!.Value), DiagnosticSeverity.Error, "KS4004", $"The {modelName} policy has '{actionName}' twice. Keep one.");
                    }
                    var paramsValue = child.GetAttribute("params")?.Value;
                    // Without a params attribute the ability counts as taking zero parameters.
                    var paramCount = paramsValue != null ? ParseParameters(paramsValue).Count : 0;
                    if (PolicyRules.TooManyParameters(modelName, actionName, paramCount) is { } message)
                    {
                        Report(TrimmedSpan(name!.Value), DiagnosticSeverity.Error, "KS5004", message);
                    }
                }
            }
        }
    }

    // The name of the model a value belongs to.
    private string? ModelNameOf(KScript.Syntax.ExprNode value, ExpressionRegion region)
    {
        var shape = Infer(value, region);
        // For a type value, the instance's name is preferred over the shape's own name.
        return shape.Type == "type" ? shape.Instance?.Name ?? shape.Name : shape.Name;
    }

    // KS5017: a model with a policy passed without saying what it can do.
    private void CheckInjectAsks(string? model, IReadOnlyList<KScript.Syntax.ArgumentNode> arguments, TextSpan callSpan)
    {
        // Nothing is reported unless the model has a policy and the call lacks a can argument.
        if (model == null || arguments.Any(a => a.Name == "can") || !Policies().ContainsKey(model))
        {
            return;
        }
        Report(callSpan, DiagnosticSeverity.Warning, "KS5017", PolicyRules.Unchecked(model));
    }

    // KS5009: an ability the target model's policy doesn't declare.
    private void CheckAbility(IReadOnlyList<KScript.Syntax.ArgumentNode> arguments, ExpressionRegion region)
    {
        // Named arguments take priority. Otherwise the first positional argument is the ability
        // and the second positional argument is the target, as in a call with (edit, post).
        var ability = arguments.FirstOrDefault(a => a.Name == "ability")
            ?? arguments.FirstOrDefault(a => a.Name == null);
        var target = arguments.FirstOrDefault(a => a.Name == "target")
            ?? arguments.Where(a => a.Name == null).Skip(1).FirstOrDefault();
        // Only an identifier or a plain string literal without a template gives an ability name;
        // anything else ends the check silently.
        string? abilityName = ability?.Value is IdentifierNode id ? id.Name
            : ability?.Value is LiteralNode { Kind: LiteralKind.String, Template: null } lit ? lit.Value
            : null;
        if (abilityName is null || target is null)
        {
            return;
        }
        var arrows = ModelNameOf(target.Value, region);
        if (arrows is null || !Policies().TryGetValue(arrows, out var declared)
            || declared.Contains(abilityName) && abilityName != "before")
        {
            return;
        }
        Report(region.Source.ToSource(ability!.Value.Span), DiagnosticSeverity.Error, "KS5009",
            PolicyRules.NoAbility(arrows, abilityName, [.. declared.OrderBy(a => a, StringComparer.Ordinal)]));
    }
}
