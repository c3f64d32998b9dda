using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Builds a <see cref="DocumentAnalysis"/>: markup diagnostics, a lexical scope tree,
/// symbols, references and semantic errors catchable without running the page.
/// </summary>
public sealed partial class Analyzer
{
#region Functions

    private Symbol ReferenceFunction(string name, TextSpan span, Scope scope, Signature contract = null)
    {
        // A reference stands for a call with the contract's arguments: one of the signatures must take them.
        void CheckCallArguments(IEnumerable<Signature> signatures)
        {
            if (contract != null && signatures.Any() && !signatures.Any(s => s.AcceptsPositionalCall(contract)))
                Report(span, DiagnosticSeverity.Error, "KS5004", $"'{name}' can't be called as fn({contract.Label}).");
        }

        // Only the first dot splits, so "a.b.c" uses the alias "a" and the function "b.c". A
        // leading dot (dot == 0) falls through to a plain name lookup.
        int dot = name.IndexOf('.');
        if (dot > 0)
        {
            var target = ReferenceImportedFunction(name, dot, span, scope);
            // Arguments are checked only when a contract is passed. A function member uses its
            // positional signature, and anything else falls back to a package command.
            if (contract != null && target?.Kind == SymbolKind.Function) CheckCallArguments(new[] { target.PositionalSignature });
            else if (contract != null)
            {
                // A command of a package imported under an alias: the command's own signature.
                var package = scope.Lookup(name[..dot], span.Start, false)?.Package;
                var command = package == null ? null : catalog.GetCommand(name[(dot + 1)..]);
                // The command must belong to the package behind the alias, so a command of the
                // same name from another package is never used for the check.
                if (command != null && command.Package == package) CheckCallArguments(command.Signatures);
            }
            return target;
        }

        // This lookup passes int.MaxValue as the position rather than the call's start, unlike the
        // alias lookup.
        var symbol = scope.Lookup(name, int.MaxValue, true);
        if (symbol != null && symbol.Kind == SymbolKind.Function)
        {
            result.References.Add(new SymbolReference(symbol, span, isWrite: false, isDeclaration: false));
            ReportIfDeprecated(symbol, span);
            if (contract != null) CheckCallArguments(new[] { symbol.PositionalSignature });
            return symbol;
        }

        // Catalog commands are argument-checked whether or not a contract was passed. No symbol is
        // returned for them, but their package is marked as used.
        if (catalog.GetCommand(name) is { } command0)
        {
            ReportDeprecated(command0.Deprecated, "@" + command0.Name, span, span);
            CheckCallArguments(command0.Signatures);
            if (command0.Package != null) usedPackages.Add(command0.Package);
            return null;
        }

        // Spelling suggestions come only from functions visible where the call starts.
        var names = result.VisibleFunctions(span.Start).Select(s => s.Name);
        Report(span, DiagnosticSeverity.Error, "KS4005",
            $"No function named '{name}'. Declare it with {FnHint(name)}." + (Spelling.Closest(name, names) is { } close ? " Did you mean '" + close + "'?" : string.Empty),
            SuggestFix(span, name, names, n => n));
        return null;
    }

    /// <summary>
    /// An <c>{imports.name}</c> call, checked (KS4005) like a bare function's. The alias and the
    /// function get their own spans, so hovering the alias shows the script and a go-to lands on
    /// either of them.
    /// </summary>
    private Symbol ReferenceImportedFunction(string name, int dot, TextSpan span, Scope scope)
    {
        var alias = name[..dot];
        var function = name[(dot + 1)..];
        // For "lib.fmt" the dot is at 3, so the alias covers Start..Start+3 and the function
        // covers Start+4..End.
        var aliasSpan = new TextSpan(span.Start, dot);
        var functionSpan = TextSpan.FromBounds(span.Start + dot + 1, span.End);

        var import = scope.Lookup(alias, aliasSpan.Start, false);
        if (import?.Kind != SymbolKind.Import)
        {
            var imports = result.Symbols.Where(s => s.Kind == SymbolKind.Import).Select(s => s.Name);
            Report(aliasSpan, DiagnosticSeverity.Error, "KS4005",
                "Nothing is imported as '" + alias + "'. Import it with " +
                    (IsCode ? "import \"...\" as " + alias + "." : "<import path=\"...\" as=\"" + alias + "\" />."),
                SuggestFix(aliasSpan, alias, imports, n => n));
            return null;
        }

        // The alias is a read of the import: renaming the import's own line then renames every
        // `{alias.…}` use too, and hovering the alias shows the script the name points at.
        result.References.Add(new SymbolReference(import, aliasSpan, isWrite: false, isDeclaration: false));

        // The alias reference is already recorded, so "lib." with nothing after it still links to
        // the import.
        if (function.Length == 0)
        {
            Report(span, DiagnosticSeverity.Error, "KS4005", $"Name a function of the import '{alias}' after the dot.");
            return null;
        }

        ReferenceMember(import, function, functionSpan);
        // An import whose shape lists no fields is not checked for member names. An unknown member
        // yields null.
        if (import.Shape.Fields.Count > 0 && !import.Shape.Fields.ContainsKey(function))
            Report(functionSpan, DiagnosticSeverity.Error, "KS4005", $"The import '{alias}' has no '{function}'.",
                SuggestFix(functionSpan, function, import.Shape.Fields.Keys, n => n));
        return import.Members.TryGetValue(function, out var callee) ? callee : null;
    }

    private void CheckFunctionArgumentCount(Symbol fn, int count, TextSpan span)
    {
        var required = fn.RequiredParameterCount;
        var total = fn.Parameters.Count;
        // For example, with one required parameter and three in total, counts 1 to 3 pass and 0 or
        // 4 are reported as taking "1 to 3".
        if (count >= required && count <= total) return;
        var expected = required == total ? $"{total}" : $"{required} to {total}";
        // The plural "s" is dropped only when exactly one argument is both required and allowed.
        Report(span, DiagnosticSeverity.Error, "KS5004", $"{fn.Signature} takes {expected} argument{(total == 1 && required == total ? string.Empty : "s")}, but {count} {(count == 1 ? "was" : "were")} given.");
    }

    /// <summary>A fix changing the spelled name to its closest candidate, or null when nothing is close.</summary>
    private static IReadOnlyList<QuickFix> SuggestFix(TextSpan span, string name, IEnumerable<string> candidates, Func<string, string> format)
    {
        var close = Spelling.Closest(name, candidates);
        return close == null ? null : new[] { new QuickFix("Change to " + format(close), new TextChange(span, close)) };
    }
#endregion
#region Declarations and parameters

    /// <summary>Parses @fn inputs written as <c>name: type = default</c> separated by commas, at the top level.</summary>
    private List<FunctionParameter> ParseParameters(DecodedText value, bool report = false)
    {
        var result = new List<FunctionParameter>();
        var problems = report ? new List<ParameterProblem>() : null;
        // Keyed by the start offset of the type text, which a group shares.
        var checkedTypes = new HashSet<int>(); // a group is ONE type: report it once, not once per member.
        foreach (var entry in ParameterList.Read(value.Value, problems))
        {
            var parameter = ParseParameter(value, entry, report, checkedTypes);
            if (parameter == null) continue;
            // The duplicate is still added after the report, so later checks see both entries.
            if (result.Any(p => p.Name == parameter.Name) && report)
                Report(parameter.Span, DiagnosticSeverity.Error, "KS4004", $"The parameter '{parameter.Name}' is listed twice.");
            result.Add(parameter);
        }

        // Group members and the bars between them are marked as one-of spans.
        if (report)
        {
            foreach (var parameter in result.Where(p => p.InGroup)) this.result.OneOfSpans.Add(parameter.Span);
            // The list is read a second time with no problem list, so its problems aren't recorded
            // twice. Bars are collected once per group, from that group's first entry.
            foreach (var entry in ParameterList.Read(value.Value, null).Where(e => e.InGroup).GroupBy(e => e.Group).Select(g => g.First()))
                foreach (var bar in ParameterList.Bars(value.Value, entry.Start, entry.Start + entry.Length)) this.result.OneOfSpans.Add(value.ToSource(new TextSpan(bar, 1)));
        }

        foreach (var problem in problems ?? Enumerable.Empty<ParameterProblem>())
        {
            // A zero-length problem still gets one character, so it has a visible range and a
            // removable comma.
            var span = value.ToSource(new TextSpan(problem.Start, Math.Max(problem.Length, 1)));
            // A trailing comma's range takes in the blanks after it, so removing it leaves no stray space.
            if (problem.Message == "Nothing follows this comma. Remove it: a trailing comma only goes after the last item of a list written one per line.")
            {
                var end = span.End;
                while (end < source.Text.Length && source.Text[end] is '\t' or ' ') end++;
                span = TextSpan.FromBounds(span.Start, end);
            }
            // These messages are compared as literal strings, so they must match ParameterList's
            // wording exactly. Otherwise the quick fix and the widened range are silently lost.
            Report(span, DiagnosticSeverity.Error, "KS3006", problem.Message,
                problem.Message == "Nothing comes before this comma. Remove it: each comma follows an item." || problem.Message == "Nothing follows this comma. Remove it: a trailing comma only goes after the last item of a list written one per line."
                    ? new[] { new QuickFix("Remove the comma", new TextChange(span, string.Empty)) } : null);
        }

        if (report)
        {
            // A required parameter may not follow one that may be omitted.
            var optionalSeen = false;
            // Group members are left out of the rule that required parameters come before optional
            // ones.
            foreach (var parameter in result.Where(p => !p.InGroup))
            {
                if (parameter.HasDefault) optionalSeen = true;
                else if (optionalSeen)
                    Report(parameter.Span, DiagnosticSeverity.Error, "KS3006", $"'{parameter.Name}' needs a default value because an earlier parameter has one.");
            }
        }
        return result;
    }

    private FunctionParameter ParseParameter(DecodedText value, ParameterEntry entry, bool report, HashSet<int> checkedTypes)
    {
        var text = value.Value[entry.Start..(entry.Start + entry.Length)];
        var defaultText = entry.Default;
        var typeText = entry.Type;
        var name = entry.Name;
        var nameStart = entry.NameStart;
        // Only the name is spanned, so a leading '$' moves the start past it.
        if (name.StartsWith("$", StringComparison.Ordinal)) { name = name[1..]; nameStart++; }
        var nameSpan = value.ToSource(new TextSpan(nameStart, name.Length));

        if (entry.Optional || name.Length == 0 || !Lexer.IsIdentStart(name[0]) || !name.All(Lexer.IsIdentChar))
        {
            if (report) Report(value.ToSource(new TextSpan(entry.Start, entry.Length)), DiagnosticSeverity.Error, "KS3006",
                $"'{text.Trim()}' isn't a valid parameter. Write name, name: type, name = default, or a group such as add|remove: file.");
            return null;
        }

        var typeSpan = typeText == null ? default : value.ToSource(new TextSpan(entry.TypeStart, typeText.Length));
        // The type is checked for every ungrouped parameter, for every group member that has its
        // own type, and only for the first member when the group shares one type.
        var checkOnce = report && typeText != null && (!entry.InGroup || !entry.GroupSharesType || checkedTypes.Add(entry.TypeStart));
        if (checkOnce) { CheckMoneyRates(typeText, typeSpan); CheckTypeArguments(typeText, typeSpan); ReferenceTypeName(typeText, typeSpan); } // A money's rate is the unit its values are written in, spelled as a type; check it at the parameter like any other spelling.
        if (checkOnce && DerivedTypes.IsDerivedName(TypeBase(typeText))) CheckDerivedType(typeText, typeSpan);
        else if (checkOnce && !IsBuiltInTypeName(TypeBase(typeText)) && TypeBase(typeText) != "Mask"
            && !(types ??= new TypeInference(catalog, result)).IsTypeParameter(TypeBase(typeText), typeSpan.Start)
            && !DeclaredEnums().Contains(TypeBase(typeText)) && !TypeNames().Contains(TypeBase(typeText)))
            Report(typeSpan, DiagnosticSeverity.Error, "KS3006", DeclaredElsewhere(TypeBase(typeText)) is { } declaring
                ? Wording.Of($"Unknown type '{typeText}'.{declaring}")
                : Wording.Of($"Unknown type '{typeText}'. Use one of: {string.Join(", ", BuiltInTypes.Concat(SemanticTypeNames))}, or declare it with <enum name=\"{typeText}\" values=\"...\" />."),
                ImportTypeFixes(TypeBase(typeText), new TextSpan(typeSpan.Start, TypeBase(typeText).Length)));

        // A default is checked like a script parameter's: a whole expression, and one that is not
        // written as one (inline markup) defaults to text.
        if (report && defaultText != null)
        {
            var expression = ExpressionParser.ParseExpression(defaultText);
            // A type with a raw-text kind accepts a default that doesn't parse as an expression.
            // Only untyped parameters, or types without that kind, report KS2001.
            if (!expression.Success && (typeText == null || RawTextKindOf(typeText, null, nameSpan.Start) == null))
                Report(nameSpan, DiagnosticSeverity.Error, "KS2001", $"The default for '{name}' isn't a valid expression: {expression.Errors[0].Words}");
            else if (typeText != null && entry.DefaultStart >= 0)
            {
                // Reported where it is written, like a script's `= default`: the range and warning of a
                // @field are its own default's, not the parameter's.
                var defaultStart = entry.DefaultStart;
                // There is one more offset than there are characters, so the end of the default
                // maps to a source position too.
                var offsets = Enumerable.Range(0, defaultText.Length + 1).Select(i => value.ToSource(defaultStart + i)).ToArray();
                CheckTypedValue(new DecodedText(defaultText, offsets), typeText, null, nameSpan.Start);
            }
        }

        return new FunctionParameter { Name = name, Type = typeText, Default = defaultText, Span = nameSpan, Group = entry.Group, GroupOptional = entry.GroupOptional };
    }

    /// <summary>Splits a comma-separated name list, recording a span for each.</summary>
    private static IEnumerable<(string Name, TextSpan Span)> SplitNames(DecodedText value)
    {
        foreach (var (raw, start) in NameList.Split(value.Value, false))
        {
            var local = raw;
            var localStart = start;
            // At most one leading '$' or '@' is removed. A name that was only the prefix is
            // skipped.
            if (local.StartsWith("$", StringComparison.Ordinal) || local.StartsWith("@", StringComparison.Ordinal)) { local = local[1..]; localStart++; }
            if (local.Length > 0)
                yield return (local, value.ToSource(new TextSpan(localStart, local.Length)));
        }
    }
#endregion
#region Paths and links

    private string ResolvePath(string relative)
    {
        // A '{' marks a path built at run time, which can't be resolved statically.
        // Path.GetFullPath throws on an embedded NUL, so those paths are turned away before it.
        if (string.IsNullOrWhiteSpace(relative) || directory == null || relative.Contains('{') || relative.Contains('\0')) return null;
        // Leading slashes are stripped because Path.Combine discards the base when the second part
        // is rooted.
        var trimmed = relative.Trim().TrimStart('/');
        return Path.GetFullPath(Path.Combine(Kind == DocumentKind.Script ? directory : SiteRoot(), trimmed));
    }

    /// <summary>
    /// The real loader's import rule: a relative path is this Site's file as delivered, exactly
    /// what a Template's <c>&lt;import path="_/…"/&gt;</c> means, resolved the same way the
    /// runner resolves it. A script's own paths stay file-local.
    /// </summary>
    private string ResolveImportPath(string relative)
    {
        if (Kind == DocumentKind.Script || string.IsNullOrWhiteSpace(relative) || directory == null || relative.Contains('{') || relative.Contains('\0'))
            return ResolvePath(relative);
        var trimmed = relative.Trim();
        // In a non-script document, a leading '/' means the site root. Any other path is relative
        // to this file's folder.
        return trimmed.StartsWith('/') ? ResolvePath(trimmed) : Path.GetFullPath(Path.Combine(directory, trimmed));
    }

    /// <summary>The site folder for this file's links.</summary>
    private string SiteRoot() => siteRoot ??= TemplateContracts.SiteRoot(files, directory);

    private void CheckPath(string relative, TextSpan span, string kind)
    {
        string full;
        if (kind == "import")
        {
            full = ResolveImportPath(relative);
        }
        else full = ResolvePath(relative);
        if (full == null) return;
        if (files.FileExists(full)) result.Links.Add(new DocumentLink(span, full, kind));
        else if (kind == "import")
        {
            brokenImport = true;
            var folder = Path.GetDirectoryName(full);
            var name = Path.GetFileName(full);
            var close = folder != null && files.DirectoryExists(folder)
                ? Spelling.Closest(name, files.ListFiles(folder, "*").Select(Path.GetFileName)) : null;
            // The fix keeps the folder part of the written path and swaps only the last segment.
            // For example, "lib/formt.ks" with a close match of "format.ks" becomes
            // "lib/format.ks".
            var fix = close == null ? null : relative[..^Path.GetFileName(relative.TrimEnd('/')).Length] + close;
            Report(span, DiagnosticSeverity.Error, "KS3012", $"There is no file at {relative}.{(fix != null ? " Did you mean " + fix + "?" : string.Empty)}",
                fix != null ? new[] { new QuickFix("Change to " + fix, new TextChange(span, fix)) } : null);
        }
        else Report(span, DiagnosticSeverity.Warning, "KS3006", $"File not found: {relative}");
    }
#endregion
#region Shared helpers

    private static bool IsYes(string value) => FlagText.IsYes(value);

    private static TextSpan TrimmedSpan(DecodedText value)
    {
        var text = value.Value;
        var start = 0;
        var end = text.Length;
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        return value.ToSource(TextSpan.FromBounds(start, end));
    }

    // One fix on its own. The extra parameter leaves a null fix list to the overload below.
    private void Report(TextSpan span, DiagnosticSeverity severity, string code, Wording wording, QuickFix fix, bool single = true) => Report(span, severity, code, wording, [fix]);

    private void Report(TextSpan span, DiagnosticSeverity severity, string code, Wording wording, IReadOnlyList<QuickFix> fixes = null)
    {
        var message = wording?.For(IsCode);

        // In code documents, old spellings are raised to errors whatever severity was asked for.
        if (IsCode && OldSpellings.IsOldSpelling(code)) severity = DiagnosticSeverity.Error;

        // One problem at one place reports once. Several rules can notice the same thing (an
        // unknown name is both unknown and badly shaped); the first to look wins.
        if (result.Diagnostics.Any(d => d.Span.Equals(span) && d.Code == code)) return;

        result.Diagnostics.Add(new Diagnostic(span, severity, code, message, fixes));
    }

    /// <summary>
    /// Records a spelled type name's reference: a type declared in this file is referenced
    /// directly, any other is looked up as an imported type.
    /// </summary>
    private void ReferenceTypeName(string text, TextSpan span, Scope scope = null)
    {
        var name = TypeBase(text);
        if (DerivedTypes.IsDerivedName(name)) { ReferenceDerivedType(text, span); return; }
        // The reference is narrowed to the base name when the text starts with it, so "Text?"
        // spans just "Text". Otherwise the whole span is used.
        var nameSpan = name.Length > 0 && name.Length <= span.Length && text.TrimStart().StartsWith(name, StringComparison.Ordinal) ? new TextSpan(span.Start, name.Length) : span;
        // A null SourcePath marks a type declared in this file.
        if ((scope ?? result.RootScope).Lookup(name, span.Start, false) is { SourcePath: null } type && IsTypeSymbol(type))
        {
            // Declared in this file: find-references, rename and the breadcrumb count their uses.
            result.References.Add(new SymbolReference(type, nameSpan, isWrite: false, isDeclaration: false));
            return;
        }
        ReferenceImportedType(text, nameSpan);
    }

    /// <summary>The core name of a spelled type: 'Text?' and 'Table<Amount?, Boolean>' both name their base.</summary>
    private static string TypeBase(string type)
    {
        var spelled = TypeText.WithoutOptional(TypeInference.WithoutTypeArguments(type.Trim()));
        // ItemOf is unwrapped repeatedly until it returns null, so nested item types reduce to the
        // innermost name.
        while (true) { var item = TypeText.ItemOf(spelled); if (item == null) break; spelled = item; }
        return spelled;
    }

    /// <summary>The enumerations declared in this document, by tag, whatever their values.</summary>
    private HashSet<string> DeclaredEnums() => declaredEnums ??= new HashSet<string>(result.Markup.DescendantElements().Where(x => x.Name == "enum").Select(x => x.GetAttributeValue("name")?.Trim().TrimStart('$')).Where(n => !string.IsNullOrEmpty(n)), StringComparer.Ordinal);
#endregion
#region Formats

    /// <summary>
    /// A local import another script leads back to (directly, or by way of other scripts)
    /// would re-run for ever. Each file's own imports are read once per file and followed
    /// until they reach this script or run out.
    /// </summary>
    private void CheckImportCycle(MarkupElement import, string src, string full)
    {
        if (full == null || result.Path == null || Kind != DocumentKind.Script || import.GetAttribute("path")?.Value is not { } path) return;
        var own = Path.GetFullPath(result.Path);
        // An import of the script's own path is caught here without a search.
        if (!string.Equals(full, own, StringComparison.Ordinal) && !LeadsTo(full, own)) return;
        Report(TrimmedSpan(path), DiagnosticSeverity.Error, "KS3011", $"{src} imports this script back (directly or through other scripts). Imports can't go round in a circle.");
    }

    /// <summary>Whether following the script imports from <paramref name="from"/> reaches <paramref name="target"/> (both absolute paths).</summary>
    private bool LeadsTo(string from, string target)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Stack<string>();
        queue.Push(from);
        while (queue.Count > 0)
        {
            var file = queue.Pop();
            // Each file is expanded only once. Without this, a circle that never reaches the
            // target would loop for ever.
            if (!seen.Add(file)) continue;
            foreach (var next in ImportsOf(file))
            {
                // The target is tested before pushing, so the search stops on the first import
                // that points back. Paths compare ordinally, so two spellings that differ only in
                // case count as different files.
                if (string.Equals(next, target, StringComparison.Ordinal)) return true;
                queue.Push(next);
            }
        }
        return false;
    }

    /// <summary>The absolute paths of the local imports a script file declares, read through the file system once per file.</summary>
    private IReadOnlyList<string> ImportsOf(string path)
    {
        if (scriptImports.TryGetValue(path, out var cached)) return cached;
        // The empty entry goes in before the file is read, so a script that imports itself,
        // directly or round a circle, finds this entry instead of recursing. If the file can't be
        // read, the empty entry stays, and later lookups treat the file as importing nothing.
        scriptImports[path] = Array.Empty<string>(); // Provisional: a circle through itself must not loop.
        var text = files.ReadText(path);
        var folder = Path.GetDirectoryName(path);
        if (text == null || folder == null) return Array.Empty<string>();
        var document = MarkupParser.Parse(new SourceText(text), MarkupParser.KindFromPath(path), path);
        CodeArguments.Normalise(document, catalog.GetElement);
        var result = new List<string>();
        foreach (var import in document.DescendantElements().Where(x => x.Name == "import" && x.GetAttribute("package") == null))
        {
            var src = import.GetAttributeValue("path")?.Trim();
            if (!string.IsNullOrEmpty(src) && !src.Contains('{') && !src.Contains('\0'))
                result.Add(Path.GetFullPath(Path.Combine(folder, src)));
        }
        return scriptImports[path] = result;
    }
    /// <summary>
    /// Fixes for a name that exists in a file of this project: switch to that file's import alias,
    /// or add its import as a new alias.
    /// </summary>
    private IReadOnlyList<QuickFix> ImportTypeFixes(string name, TextSpan span = default)
    {
        var fixes = new List<QuickFix>();
        foreach (var file in DeclaringFiles(name))
        {
            if (ImportAlias.For(result.Symbols, file) is { } imported)
            {
                // When no span is given, no alias fix is offered, only import fixes.
                if (span.Length > 0) fixes.Add(new QuickFix("Change to " + imported.Name + "." + name, new TextChange(span, imported.Name + "." + name)));
                continue;
            }
            // Not imported here yet: adding the import is as much a fix as changing an alias, and
            // for the common mistake (the script just doesn't reach that file) it is THE fix.
            var relative = DeclarationMove.Relative(Path.GetDirectoryName(Path.GetFullPath(this.result.Path)), file);
            if (DeclarationMove.ImportChange(this.result.Markup, relative) is { } change)
                fixes.Add(new QuickFix("Import " + ProjectRelative(file), change));
        }
        return fixes;
    }
#endregion
}
