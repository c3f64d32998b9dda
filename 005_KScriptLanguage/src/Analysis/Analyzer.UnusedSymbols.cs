/*
 * Finds names in a KScript document that are declared but never read (script functions, variables
 * and constants, function and lambda parameters, imports) and reports each as an Information
 * diagnostic, KS6002 to KS6005, mostly with quick fixes that remove the declaration or prefix the
 * name. The function check and the top-level constant check take a ProjectUses callback, so a name
 * read by an importing file still counts as used. CheckUnusedFunctions returns the functions it
 * flagged, and CheckUnusedParameters takes that set so it skips their parameters. The config
 * helpers walk up from the document's directory to the nearest kscript.json.
 */
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;
using KScript.Syntax.Markup;
using KScript.Language.Catalog;
using KScript.Pages;
using KScript.Projects;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// Returns every script fn it reported as never called, and the caller passes this set to
    /// CheckUnusedParameters; for pages the set is empty.
    /// </summary>
    HashSet<Symbol> CheckUnusedFunctions(Func<ProjectUses> project)
    {
        var unusedFunctions = new HashSet<Symbol>();
        if (Kind != DocumentKind.Script)
            return unusedFunctions;

        // A candidate is a fn declared in this file, not inside extend, not a component method,
        // not an entry function, not ignored or documented public, and not read locally.
        var candidates = result.Symbols.Where(s => s.Kind == SymbolKind.Function
            && s.SourcePath is null
            && s.DeclaringElement?.Name == "fn"
            && s.DeclaringElement.Parent?.Name != "extend"
            && !(MethodSignature.Component.Any(m => m.Name == s.Name)
                && ComponentScript.IsComponentType(s.DeclaringElement.Parent))
            && !IsEntryFunction(s)
            && !Ignored(s)
            && s.Doc?.IsPublic != true
            && !IsRead(s)).ToList();
        // Returning here avoids reading kscript.json and calling the project callback when nothing
        // local is unused.
        if (candidates.Count == 0)
            return unusedFunctions;

        // A fn that replaces a command it calls is reached through that command, not by
        // name, and one named in kscript.json, or configure in a configured script, earns its keep there.
        candidates.RemoveAll(ReplacesCalledMethod);
        // ConfigMentions gathers every quoted string in the nearest kscript.json, so a fn whose
        // name appears there as any key or value is kept.
        var mentioned = ConfigMentions();
        candidates.RemoveAll(s => mentioned.Contains(s.Name));
        // A configure fn placed directly under kscript is dropped only when this very script is
        // the one kscript.json configures.
        if (result.Path is not null
            && candidates.Any(s => s.Name == "configure"
                && s.DeclaringElement!.Parent?.Name == "kscript")
            && IsProjectConfigScript(result.Path))
        {
            candidates.RemoveAll(s => s.Name == "configure"
                && s.DeclaringElement!.Parent?.Name == "kscript");
        }
        // And one named load pairs with a page of the same name (TemplateContract.CompanionPath).
        string? companion = result.Path is null ? null : Path.ChangeExtension(result.Path, ".html");
        // For a script at views/home.ks the companion is views/home.html; load is kept only if
        // CompanionPath maps that page back to this script and the .html or .md page exists.
        if (companion is not null
            && TemplateContract.CompanionPath(companion) == result.Path
            && (files.FileExists(companion) || files.FileExists(Path.ChangeExtension(companion, ".md"))))
        {
            candidates.RemoveAll(s => s.Name == "load"
                && s.DeclaringElement!.Parent?.Name == "kscript");
        }

        foreach (var symbol in candidates)
        {
            // The project callback runs once per surviving candidate, so project-wide work happens
            // only for functions unused locally; the name looked up is ProjectUseName, not Name.
            var uses = project();
            if (uses.Names.Contains(symbol.ProjectUseName))
                continue;

            unusedFunctions.Add(symbol);

            // A route handler with no route is not dead code, waiting to be cut, but
            // a route that does nothing: add one, or delete it (KS6002).
            if (symbol.DeclaringElement!.Parent?.Parent is null
                && IsRouteHandler(symbol.DeclaringElement))
            {
                // A top-level route handler still gets KS6002 and is in the returned set, but with
                // no fixes, since removing it is not the only answer.
                Report(symbol.DeclarationSpan, DiagnosticSeverity.Information, "KS6002",
                    $"No route reaches {symbol.Name} yet. Add a route to it, or remove it if it isn't needed.", null);
                continue;
            }

            // Two fixes are offered: remove the whole fn element, or prefix the name so the
            // diagnostic stops.
            var fixes = new List<QuickFix>
            {
                RemoveElementFix(symbol.DeclaringElement, "Remove the function " + symbol.Name),
                PrefixFix(symbol, null)
            };
            // With two importers this adds, for example, " lib/a.ks and 1 other file import this
            // script but don't call it."
            string importers = uses.Importers.Count > 0
                ? $" {ImporterText(uses)} this script but {(uses.Importers.Count == 1 ? "doesn't" : "don't")} call it."
                : string.Empty;
            Report(symbol.DeclarationSpan, DiagnosticSeverity.Information, "KS6002",
                "The function " + symbol.Name + " is never called." + importers, fixes);
        }
        return unusedFunctions;
    }

    string ImporterText(ProjectUses uses)
    {
        // The first importer is shown relative to the document's directory with forward slashes,
        // or as stored when there is no directory.
        string first = directory is not null
            ? Path.GetRelativePath(directory, uses.Importers[0]).Replace('\\', '/')
            : uses.Importers[0];
        // Three importers with the first at lib/a.ks give "lib/a.ks and 2 other files import";
        // with two the noun stays singular, "1 other file".
        return uses.Importers.Count == 1 ? first + " imports" : $"{first} and {uses.Importers.Count - 1} other file{(uses.Importers.Count == 2 ? string.Empty : "s")} import";
    }

    // Whether the closest kscript.json names this script as its configured script.
    bool IsProjectConfigScript(string path)
    {
        // Climbs from the document's directory through each parent until the filesystem root.
        for (string? directory = this.directory; directory is not null; directory = Path.GetDirectoryName(directory))
        {
            string config = Path.Combine(directory, "kscript.json");
            // A missing or unreadable kscript.json is skipped and the search goes on in the
            // parent.
            if (files.ReadText(config) is not { } text)
                continue;
            try
            {
                var project = ProjectConfig.Parse(text, config, files.FileExists, files.ReadText);
                // The first config found decides; the path is made absolute before comparing with
                // the configured script.
                return ConfigLoader.IsConfiguredScript(project.ConfigOptions(null), Path.GetFullPath(path));
            }
            catch (ProjectConfigException)
            {
                // A config that fails to parse answers false at once, with no fallback to a config
                // further up.
                return false;
            }
        }
        return false;
    }

    // Words (and the part before a colon) quoted in the closest kscript.json:
    // a function named there must be kept.
    HashSet<string> ConfigMentions()
    {
        // Ordinal comparison, so function names must match the quoted text exactly, case included.
        HashSet<string> words = new(StringComparer.Ordinal);
        for (string? directory = this.directory; directory is not null; directory = Path.GetDirectoryName(directory))
        {
            string config = Path.Combine(directory, "kscript.json");
            if (!files.FileExists(config))
                continue;

            // The pattern matches each double-quoted string, escapes included and not decoded, so
            // keys and values both count.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                files.ReadText(config) ?? string.Empty, @"""((?:[^""\\]|\\.)*)"""))
            {
                // A value such as "auth:login" adds both "auth:login" and "auth".
                string value = match.Groups[1].Value.Trim();
                words.Add(value);
                words.Add(value.Split(':')[0].Trim());
            }
            // Only the nearest kscript.json is read; once one exists the walk stops, even if it
            // quotes nothing.
            break;
        }
        return words;
    }

    void CheckUnusedVariables(bool projectWide, Func<ProjectUses> project)
    {
        // Top-level constants are recognised as direct children of this first root element.
        MarkupElement? root = result.Markup.RootElements.FirstOrDefault();
        var topLevelConstants = new List<Symbol>();

        foreach (var symbol in result.Symbols)
        {
            // Only variables, constants and loop variables declared in this file with a real
            // declaration span are checked; enum values, types, and names bound by type, enum,
            // error, job or event are skipped.
            if (symbol.Kind is not SymbolKind.Variable and not SymbolKind.Constant and not SymbolKind.LoopVariable
                || symbol.SourcePath is not null
                || symbol.DeclaringElement is null
                || symbol.DeclarationSpan.Length == 0
                || Ignored(symbol)
                || symbol.EnumValues is not null
                || symbol.Shape.Type == "type"
                || symbol.DeclaringElement.Name is "type" or "enum"
                    or "error" or "job" or "event")
                continue;

            // In a page a local only exists inside a fn.
            if (Kind != DocumentKind.Script && symbol.DeclaringElement.Name != "fn"
                && !symbol.DeclaringElement.Ancestors().Any(a => a.Name == "fn"))
                continue;

            // A symbol read anywhere in this document needs no further check.
            if (IsRead(symbol))
                continue;

            // A top-level const must be kept until we know no importer reads it: const
            // from a kscript: script shows up in another script's import list.
            if (Kind == DocumentKind.Script && symbol.IsConst && symbol.DeclaringElement.Parent == root)
            {
                // These are held back and reported only in the project-wide pass, when no importer
                // reads them either.
                topLevelConstants.Add(symbol);
                continue;
            }

            ReportUnusedVariable(symbol, project: null);
        }

        // Without a project-wide pass, unread top-level constants of a script are never reported.
        if (!projectWide)
            return;

        foreach (var symbol in topLevelConstants)
        {
            var uses = project();
            // Here the lookup uses the plain Name, and the importer text is added to the message.
            if (!uses.Names.Contains(symbol.Name))
                ReportUnusedVariable(symbol, uses);
        }
    }

    void ReportUnusedVariable(Symbol s, ProjectUses? project)
    {
        // The variable counts as set but unread when another symbol sharing its declaration, such
        // as a later assignment, is read.
        bool assignedOnly = SameDeclaration(s).Any(r => r != s && IsRead(r));
        // Picks "The constant", "The loop variable" or "The variable" as the start of the message.
        string subject = s.IsConst ? "The constant"
            : s.Kind == SymbolKind.LoopVariable ? "The loop variable"
            : "The variable";
        var message = (assignedOnly
            ? subject + " $" + s.Name + " is set but its value is never read."
            : subject + " $" + s.Name + " is never used.")
            + (project?.Importers.Count > 0
                ? $" {ImporterText(project)} this script but {(project.Importers.Count == 1 ? "doesn't" : "don't")} use it."
                : string.Empty);

        // A never-used variable whose value is plainly free offers to remove the whole
        // declaration. One whose value is a call may offer to remove only the variable.
        var fixes = new List<QuickFix>();
        // Removal fixes are offered only for a never-used single-name let, const or
        // JavaScript-syntax do; a set-but-unread one gets only the prefix fix.
        if (!assignedOnly && IsRemovableDeclaration(s))
        {
            MarkupElement e = s.DeclaringElement!;
            ExprNode? value = null;
            int valueStart = -1;
            // Looks through the parsed regions that fully contain the declaring element to find
            // the expression assigned to the name.
            foreach (var region in result.Regions.Where(r => r.SourceSpan.Start <= e.Span.Start
                && e.Span.Start + e.Span.Length <= r.SourceSpan.Start + r.SourceSpan.Length))
            {
                if (region.Kind == RegionKind.Statements)
                {
                    // In a statements region the value is the assignment to this name whose name
                    // span maps back exactly to the declaration span.
                    if (region.Parse.Nodes.OfType<AssignmentNode>()
                        .FirstOrDefault(a => a.Name == s.Name && region.Source.ToSource(a.NameSpan).Equals(s.DeclarationSpan)) is { } assignment)
                    {
                        value = assignment.Value;
                    }
                }
                else if (region.Kind == RegionKind.Expression && region.Attribute?.Name == "value")
                {
                    // In an expression region for a value attribute, the whole parsed expression
                    // is the value.
                    value = region.Parse.Root;
                }
                if (value is not null)
                {
                    // The value's start is kept in source coordinates for the keep-the-call fix
                    // below.
                    valueStart = region.Source.ToSource(value.Span).Start;
                    break;
                }
            }
            // With no value found, the declaration's own text must hold no call.
            bool removable = value is null
                ? source.Text.AsSpan(e.Span.Start, e.Span.Length).IndexOfAny(['@', '(']) < 0
                : !value.DescendantsAndSelf().Any(n => n is LiteralNode { Template: not null } or VariableNode
                    or CallNode or MethodCallNode or CommandCallNode
                    or ListNode or MapNode or PipeNode or ErrorNode);
            // The whole declaration goes only when its value holds no variable, call, template
            // literal, list, map, pipe or parse error, or, with no value found, when its text has
            // no @ or opening parenthesis.
            if (removable)
            {
                fixes.Add(RemoveElementFix(e, "Remove $" + s.Name));
            }
            else if (IsCode && value is CommandCallNode or MethodCallNode or CallNode
                && valueStart > e.Span.Start
                && source.Text[valueStart] is '$' or '@'
                && result.Regions.Count(r => r.Kind == RegionKind.Statements) == 1)
            {
                // Deleting the text from the declaration up to the call leaves the call
                // on its own, for a call that starts with $ or @.
                fixes.Add(new QuickFix(
                    "Remove $" + s.Name + " and keep the call",
                    [new TextChange(TextSpan.FromBounds(e.Span.Start, valueStart), string.Empty)]));
            }
        }

        // The prefix fix is always offered, even when nothing can be removed.
        fixes.Add(PrefixFix(s, null));
        Report(s.DeclarationSpan, DiagnosticSeverity.Information, "KS6003", message, fixes);
    }

    // A let or const, or a do in JavaScript syntax, that declares a single name can be removed whole.
    bool IsRemovableDeclaration(Symbol s)
    {
        MarkupElement e = s.DeclaringElement!;
        // Counts distinct declaration spans on the element, ignoring parameters: let $a alone
        // gives one and is removable, while a declaration binding $a and $b gives two and is not.
        return (e.Name == "let" || e.Name == "const"
                || (e.Name == "do" && result.Markup.Syntax == SourceSyntax.Code))
            && result.Symbols.Where(x => x.DeclaringElement == e && x.Kind != SymbolKind.Parameter)
                .Select(x => x.DeclarationSpan).Distinct().Count() == 1;
    }

    void CheckUnusedParameters(HashSet<Symbol> unusedFunctions, Func<ProjectUses> project)
    {
        // Each entry pairs a fn element with its parameter symbols in declaration order, so the
        // index i below is the position in the params list.
        foreach (var (fn, parameters) in functionParameters)
        {
            // A fn with a signature, or one under a policy or listener, has its parameters fixed from outside.
            if (fn.GetAttribute("signature") is not null)
                continue;
            // Parameters of a fn under a policy or listener are set by that parent, so they are
            // not reported.
            var parentName = fn.Parent?.Name;
            if (parentName is "policy" or "listener")
                continue;
            // A fn already reported as never called does not also get a diagnostic for each
            // parameter.
            if (unusedFunctions.Any(f => f.DeclaringElement == fn))
                continue;

            for (int i = 0; i < parameters.Count; i++)
            {
                Symbol p = parameters[i];
                if (Ignored(p) || IsRead(p))
                    continue;

                // The key of fn start and parameter name looks up both the call arguments passed
                // to it and the named-argument uses to rename with it.
                var key = (fn.Span.Start, p.Name);
                // A nested fn can always be changed; a top-level or kscript-level fn only when a
                // project callback exists and no other file uses its name. The && binds before the
                // outer ||.
                bool removable = parentName == "fn"
                    || (fn.Parent is null || parentName == "kscript")
                        && project is not null
                        && !project().Names.Contains(fn.GetAttributeValue("name")?.Trim() ?? string.Empty);
                // Only the last parameter can be removed, and not while calls pass arguments to it.
                var fixes = new List<QuickFix>();
                // With params $a, $b and $b unread, removal is offered only when no call passes an
                // argument to $b.
                if (removable && i == parameters.Count - 1 && !callArguments.ContainsKey(key))
                    fixes.Add(RemoveParameterFix(fn, p, first: i == 0));
                if (removable)
                    fixes.Add(PrefixFix(p, namedArgumentUses.GetValueOrDefault(key)));
                // The diagnostic is reported even when no fix applies.
                Report(p.DeclarationSpan, DiagnosticSeverity.Information, "KS6004",
                    "The parameter $" + p.Name + " is never used.", fixes);
            }
        }

        // Of a lambda's parameters, only those after the last one read are reported.
        foreach (var parameters in lambdaParameters)
        {
            // With parameters a, b, c and only b read, lastUsed is 1 and only c is reported; when
            // none is read, lastUsed is -1 and all are.
            int lastUsed = parameters.FindLastIndex(IsRead);
            foreach (var p in parameters.Skip(lastUsed + 1).Where(p => !Ignored(p)))
            {
                Report(p.DeclarationSpan, DiagnosticSeverity.Information, "KS6004",
                    "The lambda parameter $" + p.Name + " is never used.", [PrefixFix(p, null)]);
            }
        }
    }

    // Removes the last parameter: from the comma before it to the end of the list.
    QuickFix RemoveParameterFix(MarkupElement fn, Symbol p, bool first)
    {
        // Assumes the fn has a params attribute, which holds for any fn with a parameter symbol.
        string message = "Remove the parameter $" + p.Name;
        var attribute = fn.GetAttribute("params")!;
        var text = TrimmedSpan(attribute.Value);
        if (!first)
        {
            // Searches backward from just before the parameter to the start of the params text, so
            // "$a, $b" loses ", $b".
            int comma = source.Text.LastIndexOf(',', p.DeclarationSpan.Start - 1, p.DeclarationSpan.Start - text.Start);
            return new QuickFix(message, [new TextChange(TextSpan.FromBounds(comma, text.End), string.Empty)]);
        }
        // The only parameter: in JavaScript syntax its text goes, elsewhere the whole
        // attribute with the blanks before it.
        if (result.Markup.Syntax == SourceSyntax.Code)
            return new QuickFix(message, [new TextChange(text, string.Empty)]);
        // Otherwise the attribute goes whole, with any spaces or tabs before it, so no blank gap
        // is left in the tag.
        int start = attribute.Span.Start;
        while (start > 0 && source.Text[start - 1] is ' ' or '\t')
            start--;
        return new QuickFix(message, [new TextChange(TextSpan.FromBounds(start, attribute.Span.End), string.Empty)]);
    }

    void CheckUnusedImports()
    {
        // Listed names that a documented fn names as its return type count as exported and are
        // never reported as unused.
        var documented = TypesNamedInDocs();
        // Tracks package names already seen so a later import of the same package without as= is
        // flagged as redundant.
        var seenPackages = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in result.Markup.DescendantElements().Where(e => e.Name == "import").ToList())
        {
            if (element.GetAttribute("package")?.Value is { } packageNameValue)
            {
                string packageName = packageNameValue.Value.Trim();
                if (element.GetAttribute("as") is null && !seenPackages.Add(packageName))
                {
                    Report(TrimmedSpan(packageNameValue), DiagnosticSeverity.Information, "KS6005",
                        $"{packageName} is already imported above, so this import brings nothing new.",
                        [RemoveElementFix(element, "Remove the import")]);
                }
                else
                    CheckPackageImport(element, packageNameValue);
                continue;
            }

            // A namespace symbol exists when the import binds a name with as=; listed symbols are
            // the names brought in from another file.
            var namespaceSymbol = result.Symbols.FirstOrDefault(s => s.Kind == SymbolKind.Import && s.DeclaringElement == element);
            var listedSymbols = result.Symbols.Where(s => s.DeclaringElement == element && s.SourcePath is not null && s.Kind != SymbolKind.Import).ToList();
            var importedSymbols = listedSymbols.Where(s => !documented.Contains(s.Name)).ToList();
            var exportedSymbols = listedSymbols.Except(importedSymbols).ToList();
            string? path = element.GetAttributeValue("path")?.Trim();
            // The namespace counts as unused only if it exposes at least one field and nothing
            // reads it.
            bool wholeNamespaceUnused = namespaceSymbol is not null
                && namespaceSymbol.Shape.Fields.Count > 0
                && !uses[namespaceSymbol].Any();
            var unusedSymbols = importedSymbols.Where(s => !IsImportUsed(s)).ToList();
            // Everything is unused when any namespace is unused and every non-documented listed
            // name is unused; then the whole import can go.
            bool allListedUnused = (namespaceSymbol is null || wholeNamespaceUnused)
                && unusedSymbols.Count == importedSymbols.Count;

            if (wholeNamespaceUnused)
            {
                Report(namespaceSymbol!.DeclarationSpan, DiagnosticSeverity.Information, "KS6005",
                    $"Nothing imported as {namespaceSymbol.Name} is used.",
                    [allListedUnused ? RemoveElementFix(element, "Remove the import") : RemoveAttributeFix(element.GetAttribute("as"), IsCode ? "Remove as " + namespaceSymbol.Name : $"Remove as=\"{namespaceSymbol.Name}\"")]);
            }

            foreach (var symbol in unusedSymbols)
            {
                // When everything is unused and just one name is listed, removing the element is
                // offered; otherwise the name is cut from the list, with the names attribute or
                // element as fallback.
                var fix = allListedUnused && unusedSymbols.Count == 1 ? null : RemoveFromListFix(symbol.DeclarationSpan, $"Remove {symbol.Name} from the import");
                fix ??= allListedUnused ? RemoveElementFix(element, "Remove the import") : RemoveAttributeFix(element.GetAttribute("names"), $"Remove names=\"{symbol.Name}\"");
                Report(symbol.DeclarationSpan, DiagnosticSeverity.Information, "KS6005",
                    $"{symbol.Name} is imported but never used.", [fix]);
            }

            // An import by path with no as= from which nothing is taken can go; a listed
            // value or type still counts as intentional.
            if (namespaceSymbol is null && !importedSymbols.Any() && exportedSymbols.Count > 0
                && !exportedSymbols.Any(s => s.Kind is SymbolKind.Variable or SymbolKind.Constant || s.IsTypeDeclaration))
            {
                // Reported on the trimmed path text, and only when a path attribute is present.
                if (element.GetAttribute("path")?.Value is { } pathValue)
                    Report(TrimmedSpan(pathValue), DiagnosticSeverity.Information, "KS6005",
                        $"Nothing from {path} is used.", [RemoveElementFix(element, "Remove the import")]);
            }
        }
    }

    // The type names that start the returns text of a documented fn.
    HashSet<string> TypesNamedInDocs()
    {
        // For returns text "List of items" the collected name is "List", the leading run of
        // letters, digits and underscores.
        var types = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in result.Markup.DescendantElements()
            .Where(x => x.Name == "fn" && x.Documentation is not null))
        {
            // A fn whose documentation does not parse, or has empty returns text, adds nothing.
            if (DocComment.Parse(f.Documentation!)?.Returns is not { Length: > 0 } returns)
                continue;
            string name = new string(returns.TrimStart().TakeWhile(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
            if (name.Length > 0)
                types.Add(name);
        }
        return types;
    }

    /// <summary>
    /// Records the Markdown and Document packages as used when a convert call turns markdown into
    /// html, either by its from argument or by a markdown receiver.
    /// </summary>
    void NoteConversionPackages(MethodCallNode m, TypeShape receiver)
    {
        // Gives the identifier passed as the named argument, or null when it is missing or not a
        // bare identifier.
        static string? Word(MethodCallNode call, string name)
            => call.Arguments.FirstOrDefault(a => a.Name == name)?.Value is IdentifierNode b ? b.Name : null;
        if (m.Name != "convert")
            return;
        if ((Word(m, "from") == "markdown" || receiver.Type == "markdown")
            && Word(m, "to") == "html")
        {
            usedPackages.Add("KScript.Markdown");
            usedPackages.Add("KScript.Document");
        }
    }

    void CheckPackageImport(MarkupElement element, DecodedText packageNameValue)
    {
        var catalogPackage = catalog.FindPackage(packageNameValue.Value.Trim());
        // Nothing is checked when import checking is off, the package is not in the catalog, or it
        // is KScript.Core.
        if (!ChecksImports || catalogPackage is null || catalogPackage == "KScript.Core")
            return;

        var namespaceSymbol = result.Symbols.FirstOrDefault(s => s.Kind == SymbolKind.Import && s.DeclaringElement == element);
        // A used as= namespace is enough to keep the import.
        if (namespaceSymbol is not null && uses[namespaceSymbol].Any())
            return;
        // The import is also kept when the package or its source is otherwise used, or when
        // KScript.Web is imported and a type extends Component.
        if (PackageUsed(catalogPackage) || PackageSourceUsed(catalogPackage)
            || catalogPackage == "KScript.Web" && result.Markup.DescendantElements().Any(type => type.Name == "type" && type.GetAttributeValue("extends") == "Component"))
            return;

        // A routes element in a file that imports KScript.Auth counts as using the package.
        if (catalogPackage == "KScript.Auth" && result.Markup.RootElements.Any(r =>
            r.Name is "Routes" or "KScript.Routes" || r.ChildElements.Any(c => c.Name == "Routes")))
            return;

        // Reported on the trimmed package name, with removal of the whole import as the fix.
        Report(TrimmedSpan(packageNameValue), DiagnosticSeverity.Information, "KS6005",
            $"Nothing from {catalogPackage} is used.", [RemoveElementFix(element, "Remove the import")]);
    }
}
