namespace KScript.Language.Features;

using KScript.Language.Analysis;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

/// <summary>
/// Turns an analyzed .ks document into the answers an editor asks for: definitions, references within the file and
/// across the project, rename, the document outline, quick fixes and code actions, and completion of route names in
/// a <c>route</c> call.
/// </summary>
public sealed partial class LanguageService {
    /// <summary>The location of whatever stands at <paramref name="offset"/>: a named column's declaration, the
    /// declaration of a referenced symbol, the target of a document link, or, for a member in code, the field or
    /// imported member it names.</summary>
    public List<SourceLocation> GetDefinition(DocumentAnalysis analysis, int offset) {
        var locations = new List<SourceLocation>();

        // A named column with no symbol reference on it jumps to the name it was declared with.
        if (analysis.ReferenceAt(offset) is null) {
            var named = analysis.NamedColumnAt(offset);
            if (named?.Declaration is { } nameSpan) {
                locations.Add(new SourceLocation(null, nameSpan));
                return locations;
            }
        }
        // A symbol reference: locate the symbol it found, else the file a link names.
        if (analysis.ReferenceAt(offset) is { } reference) {
            // A reference always returns here, even with no location found (a built-in), so a link
            // at the same offset is never tried.
            if (DeclarationOf(analysis, reference.Symbol, reference.IsDeclaration) is { } loc) {
                locations.Add(loc);
            }
            return locations;
        }
        if (analysis.LinkAt(offset) is { } link) {
            // A link jumps to the start of its target file.
            locations.Add(new SourceLocation(link.TargetPath, new LinePosition(0, 0), new LinePosition(0, 0)));
            return locations;
        }

        // A member name in code jumps to the configured field, the inferred field's declaration, or the member
        // an imported module declares (falling back on the module's file).
        var location = Locate(analysis, offset);
        // Only the member's name counts, so the cursor on its target falls through and nothing is
        // added here.
        if (location.Region is { } region && location.InCode && NodeAt(region, location.LocalIndex) is MemberNode member &&
                member.NameSpan.Contains(location.LocalIndex)) {
            // A configured field wins over an inferred field with the same name.
            if (ConfigField(analysis, region, member) is { } key) {
                locations.Add(key.Location);
            } else if (InferAt(analysis, region, member.Target).Fields.TryGetValue(member.Name, out var field) &&
                    field.Declaration is { } fieldDeclaration) {
                locations.Add(new SourceLocation(null, fieldDeclaration));
            } else if (member.Target is IdentifierNode { Name: var name } &&
                    analysis.RootScope.Lookup(name, int.MaxValue) is { Kind: SymbolKind.Import } import) {
                if (analysis.ExternalMembers.TryGetValue((import, member.Name), out var external)) {
                    locations.Add(new SourceLocation(external.Path, external.Start, external.End));
                } else if (import.SourcePath is { } importPath) {
                    locations.Add(new SourceLocation(importPath, new LinePosition(0, 0), new LinePosition(0, 0)));
                }
            }
        }

        return locations;
    }

    /// <summary>Where a symbol is declared: an external declaration, the imported file for an import's own
    /// declaration, its method location in another file, else its declaration span here. Built-ins have none.</summary>
    private static SourceLocation DeclarationOf(DocumentAnalysis analysis, Symbol s, bool fromDeclaration = false) {
        // The checks run in order: external declarations first, then an import's own file, then a
        // method in another file, then the local span.
        if (analysis.ExternalDeclarations.TryGetValue(s, out var external)) {
            return new SourceLocation(external.Path, external.Start, external.End);
        }
        if (s.Kind == SymbolKind.Import && fromDeclaration && s.SourcePath is { } importSource) {
            var first = new LinePosition(0, 0);
            return new SourceLocation(importSource, first, first);
        }
        var methodLoc = s.MethodLocation;
        if (methodLoc is not null && methodLoc.Path != analysis.Path) {
            return new SourceLocation(methodLoc.Path, methodLoc.Start, methodLoc.End);
        }
        // A built-in has no source of its own to jump to.
        return s.Kind == SymbolKind.BuiltIn ? null : new SourceLocation(null, s.DeclarationSpan);
    }

    /// <summary>A link that opens <paramref name="path"/> at <paramref name="at"/>, 1-based the way a cursor
    /// position is.</summary>
    private static string FileLink(string path, LinePosition at) =>
        new Uri(Path.GetFullPath(path)).AbsoluteUri + "#L" + (at.Line + 1) +
            "," + (at.Character + 1);

    /// <summary>Every reference to the symbol at <paramref name="offset"/> in this file, declarations only when
    /// <paramref name="includeDeclaration"/> is set.</summary>
    public List<SymbolReference> GetReferences(DocumentAnalysis analysis, int offset, bool includeDeclaration = true) {
        var reference = analysis.ReferenceAt(offset);
        if (reference is null) {
            return [];
        }
        var references = analysis.ReferencesTo(reference.Symbol);
        return references
            .Where(r => includeDeclaration || !r.IsDeclaration)
            .OrderBy(r => r.Span.Start)
            .ToList();
    }

    /// <summary>Every mention of the symbol at <paramref name="offset"/> across the project's files.</summary>
    public List<SourceLocation> GetProjectReferences(DocumentAnalysis analysis, int offset, bool includeDeclaration) =>
        ProjectReferences(analysis, offset, includeDeclaration, everyName: false);

    /// <summary>The shared project reference walk: this file's references, and for constants, functions and
    /// fields declared in a known file, their mentions in every project file that may name them.</summary>
    private List<SourceLocation> ProjectReferences(
            DocumentAnalysis analysis, int offset, bool includeDeclaration, bool everyName) {
        var reference = analysis.ReferenceAt(offset);
        var locations = reference is null ? [] : analysis.ReferencesTo(reference.Symbol)
            .Where(r => includeDeclaration || !r.IsDeclaration)
            .OrderBy(r => r.Span.Start)
            .Select(r => new SourceLocation(null, r.Span))
            .ToList();
        if (reference is null || analysis.Path is null ||
                reference.Symbol.Kind is not (SymbolKind.Constant or SymbolKind.Function or SymbolKind.Field) ||
                reference.Symbol.ExtensionOf is not null) {
            return locations;
        }

        var symbol = reference.Symbol;
        string fullThis = Path.GetFullPath(analysis.Path);
        string? target = DefinitionPath(analysis, symbol);
        if (target is null) {
            return locations;
        }

        // The symbol's mentions in one analysed file.
        IEnumerable<SymbolReference> Mentions(DocumentAnalysis where, string path) =>
            where.ProjectReferencesTo(symbol)
                .Where(r => (everyName || !r.IsPatternLiteral) &&
                    (includeDeclaration || path != target || !r.IsDeclaration));

        // Once the project walk runs, this file's results come from ProjectReferencesTo, not from
        // the local list built above. Declarations are dropped only in the declaring file when not
        // requested; a declaration found in any other file is kept.
        var added = Mentions(analysis, fullThis)
            .Select(r => new SourceLocation(null, r.Span))
            .ToList();
        // The declaring file's name up to its first dot, e.g. "orders.page.ks" gives "orders".
        string article = Path.GetFileName(target).Split('.')[0];
        foreach (var file in ProjectUsage.FilesUnder(
                ProjectFolder(target) ?? Path.GetDirectoryName(target)!, Files)) {
            string full = Path.GetFullPath(file);
            // A cheap text filter so that not every file is analysed. A symbol with a literal
            // pattern may be named without its literal name, so such files are always analysed.
            // Otherwise the text must contain the name and must also be the declaring file,
            // mention the article (ignoring case), or the symbol must be a method.
            if (full != fullThis && Files.ReadText(full) is { } text &&
                    (symbol.Shape.LiteralPattern is not null ||
                        (text.IndexOf(symbol.Name, StringComparison.Ordinal) >= 0 &&
                            (symbol.MethodLocation is not null || full == target || text.IndexOf(article,
                                StringComparison.OrdinalIgnoreCase) >= 0)))) {
                var other = Analyze(text, full);
                // Spans in another file are offsets into its own text, so they are turned into
                // line positions here.
                added.AddRange(Mentions(other, full)
                    .Select(r => new SourceLocation(full, other.Source.GetPosition(r.Span.Start),
                        other.Source.GetPosition(r.Span.End))));
            }
        }
        return added;
    }

    /// <summary>The full path of the file that declares the symbol, or <see langword="null"/> when none is
    /// known.</summary>
    private static string? DefinitionPath(DocumentAnalysis analysis, Symbol s) {
        string? path = s.MethodLocation?.Path ?? s.SourcePath;
        // With no recorded path, a symbol counts as declared in this file when it lives in the
        // root scope or in a scope that covers exactly a top-level element's content.
        if (path is null && s.DeclaringElement is not null &&
                (analysis.RootScope.Symbols.Any(r => r.Symbol == s) || analysis.RootScope.Children.Any(c =>
                analysis.Markup.RootElements.Any(e => e.ContentSpan.Equals(c.Span)) &&
                c.Symbols.Any(r => r.Symbol == s)))) {
            path = analysis.Path;
        }
        // A full path, so it compares equal to the Path.GetFullPath values used by callers.
        return path is null ? null : Path.GetFullPath(path);
    }

    /// <summary>
    /// The span the editor may rename, or null where Rename would refuse.
    /// </summary>
    public TextSpan? PrepareRename(DocumentAnalysis analysis, int offset) {
        var reference = analysis.ReferenceAt(offset);
        // A pattern literal, a symbol that can't be renamed, and front matter are left alone.
        if (reference is null || reference.IsPatternLiteral
                                  || !reference.Symbol.CanRename || reference.Symbol.Kind == SymbolKind.FrontMatter) {
            return null;
        }

        return reference.Span;
    }

    /// <summary>Renames the symbol at <paramref name="offset"/> everywhere it is mentioned in the project. The
    /// new name must be a valid identifier and must not clash with another name in scope; a clash is refused.</summary>
    public RenameResult Rename(DocumentAnalysis analysis, int offset, string newName) {
        var reference = analysis.ReferenceAt(offset);
        if (reference is null || reference.IsPatternLiteral || !reference.Symbol.CanRename
                              || reference.Symbol.Kind == SymbolKind.FrontMatter) {
            return new RenameResult { Error = "Nothing to rename here." };
        }
        // Surrounding whitespace and leading sigils are dropped, e.g. " $total" becomes "total".
        string name = (newName ?? string.Empty).Trim().TrimStart('$', '@');
        if (name.Length == 0 || !Lexer.IsIdentStart(name[0]) || !name.All(Lexer.IsIdentChar) ||
                Lexer.Keywords.Contains(name)) {
            // The error quotes the text as entered, not the cleaned name.
            return new RenameResult { Error = "'" + newName + "' isn't a valid name." };
        }
        // Renaming to the same name succeeds with no changes.
        if (name == reference.Symbol.Name) {
            return new RenameResult();
        }
        // A clash: another symbol of the same callable-ness with the new name that is built in, or that the
        // renamed references (or its own references) would resolve to instead.
        var clash = analysis.Symbols.FirstOrDefault(s => s != reference.Symbol && s.Name == name &&
            (s.Kind == SymbolKind.Function) == (reference.Symbol.Kind == SymbolKind.Function) &&
                    (s.Kind == SymbolKind.BuiltIn ||
                     analysis.ReferencesTo(reference.Symbol).Any(r => analysis.ScopeAt(r.Span.Start)
            .Lookup(name, r.Span.Start, s.Kind == SymbolKind.Function) == s) ||
                     analysis.ReferencesTo(s).Any(r => analysis.ScopeAt(r.Span.Start)
            .Lookup(reference.Symbol.Name, r.Span.Start, s.Kind == SymbolKind.Function) == reference.Symbol)));
        if (clash is not null) {
            return new RenameResult { Error = "'" + name + "' is already used here." };
        }

        var result = new RenameResult { NewName = name };
        // everyName includes pattern literals and declarations, so every spelling is rewritten.
        foreach (var where in ProjectReferences(analysis, offset, true, everyName: true)) {
            if (where.Path is null) {
                // Edits in this file are deduplicated by span, and locations in other files by
                // path and start.
                if (!result.Changes.Any(c => c.Span.Equals(where.Span))) {
                    result.Changes.Add(new TextChange(where.Span, name));
                }
            } else if (!result.OtherFiles.Any(o => o.Path == where.Path && o.Start.Equals(where.Start))) {
                result.OtherFiles.Add(where);
            }
        }
        FollowFileConventions(analysis, reference.Symbol, name, result);
        // File renames from naming conventions add edits of their own. Those that fall in this
        // file join Changes, and the rest go to OtherFileChanges.
        if (result.FileRenames.Count > 0) {
            string? full = analysis.Path is null ? null : Path.GetFullPath(analysis.Path);
            foreach (var (path, change) in RenameFileEdits(result.FileRenames)) {
                if (path == full) {
                    result.Changes.Add(change);
                } else {
                    result.OtherFileChanges.Add((path, change));
                }
            }
        }
        return result;
    }

    public List<OutlineItem> GetOutline(DocumentAnalysis analysis) {
        var items = new Dictionary<MarkupElement, OutlineItem>();
        var roots = new List<OutlineItem>();
        // Only symbols declared by an element appear: local ones, plus imports even when they have
        // a source path.
        foreach (var symbol in analysis.Symbols.Where(s =>
                s.DeclaringElement is not null && (s.SourcePath is null || s.Kind == SymbolKind.Import))) {
            var kind = symbol.Kind switch {
                SymbolKind.Function => OutlineKind.Function,
                SymbolKind.Variable => OutlineKind.Variable,
                SymbolKind.Constant => OutlineKind.Constant,
                SymbolKind.Import => OutlineKind.Module,
                _ => (OutlineKind?)null,
            };
            if (kind is null) {
                continue;  // other kinds have no outline entry
            }

            // Functions, imports and type declarations show their bare name. Everything else gets
            // a "$" prefix.
            var item = new OutlineItem {
                Name = symbol.Kind == SymbolKind.Function ? symbol.Name :
                    symbol.Kind == SymbolKind.Import || symbol.IsTypeDeclaration ? symbol.Name : "$" + symbol.Name,
                Detail = symbol.Kind == SymbolKind.Function ? symbol.TypedSignature :
                    symbol.Kind == SymbolKind.Import ? symbol.Description : symbol.Shape.ToString(),
                Kind = kind.Value,
                Span = symbol.DeclaringElement!.Span,
                SelectionSpan = symbol.DeclarationSpan,
            };
            var parent = symbol.DeclaringElement!.Ancestors()
                .FirstOrDefault(a => a.Name == "fn");
            // Only functions are registered as possible parents.
            if (symbol.Kind == SymbolKind.Function) {
                items[symbol.DeclaringElement!] = item;
            }

            // A symbol nests only under a function already seen, so nesting depends on
            // analysis.Symbols listing a function before the symbols inside it. Otherwise the item
            // lands at the root.
            if (parent is not null && items.TryGetValue(parent, out var containing)) {
                containing.Children.Add(item);
            } else {
                roots.Add(item);
            }
        }

        return roots;
    }

    /// <summary>The fixes of every diagnostic overlapping <paramref name="span"/>, each with its diagnostic.</summary>
    public List<(Diagnostic Diagnostic, QuickFix Fix)> GetQuickFixes(DocumentAnalysis analysis, TextSpan span) =>
        analysis.Diagnostics
            .Where(d => d.Fixes.Count > 0 && d.Span.Start <= span.End && span.Start <= d.Span.End)
            .SelectMany(d => d.Fixes.Select(f => (d, Finish(analysis, f))))
            .ToList();

    /// <summary>The fixes of the analysis' code actions overlapping <paramref name="span"/>.</summary>
    public List<QuickFix> GetCodeActions(DocumentAnalysis analysis, TextSpan span) =>
        analysis.Actions
            .Where(a => a.Span.Start <= span.End && span.Start <= a.Span.End)
            .Select(a => Finish(analysis, a.Fix))
            .ToList();

    /// <summary>Route names for the first parameter of a call to the catalog's <c>route</c> command: inside its
    /// quoted string, or where the name slot starts (together with parameter names and variables). Returns
    /// <see langword="null"/> when <paramref name="index"/> isn't in that slot.</summary>
    private List<CompletionItem> RouteNameCompletions(DocumentAnalysis analysis, ExpressionRegion region, int index) {
        // Returning null means "not the route name slot", so the caller can offer other
        // completions. An empty list means the slot holds nothing more to offer.
        var (innermost, arguments) = InnermostCall(region, index);

        // Only a call to the catalog's own `route` command, and only its first parameter, takes route names.
        if (innermost is not CommandCallNode call) {
            return null;
        }

        var source = region.Source;
        var nameSpan = call.NameSpan;
        int sourceIndex = source.ToSource(nameSpan.Start);
        var scope = analysis.ScopeAt(sourceIndex);
        int dot = call.Name.IndexOf('.');
        var route = Catalog.GetCommand("route");
        if (route?.Role != CallableRole.RouteUrl) {
            return null;
        }
        bool named;
        // A qualified call counts only as "x.route" where x resolves to route's own package.
        if (dot >= 0) {
            named = call.Name[(dot + 1)..] != "route" ||
                scope.Lookup(call.Name[..dot], sourceIndex)?.Package != route.Package;
        } else if (call.Name == "route") {
            // A bare "route" that resolves to a user function is a different callable.
            named = scope.Lookup("route", sourceIndex, true) is { Kind: SymbolKind.Function };
        } else {
            named = true;
        }

        if (named) {
            return null;
        }

        var signature = SignaturesFor(analysis, region, call, out int shown, false).FirstOrDefault();
        // Route names are offered only when the signature index reported through shown is 0.
        if (signature is null || shown != 0) {
            return null;
        }

        string code = region.Source.Value;
        var argument = arguments.Arguments
            .FirstOrDefault(a => a.Span.Contains(index));
        // A cursor inside an argument bound to another parameter is not the name slot.
        if (argument is not null && BoundParameterIndex(signature, arguments, argument, shown) != 0) {
            return null;
        }

        // With the cursor between arguments, the nearest argument ending before it is used.
        var value = argument ?? arguments.Arguments.LastOrDefault(a => a.Span.End <= index);
        if (value?.Value is LiteralNode name0 && name0.Kind == LiteralKind.String &&
                BoundParameterIndex(signature, arguments, value, shown) == 0) {
            if (argument == value && InQuotedText(region, index) &&
                    code[name0.Span.Start] is '"' or '\'') {
                int start = name0.Span.Start;
                // For an unterminated string, e.g. route("ord with no closing quote, the replaced
                // span ends at the cursor instead of the literal's end.
                int end = Quotes.Close(code, start, name0.Span.End) < 0 ? index : name0.Span.End;
                return NamedRouteItems(analysis,
                    region.Source.ToSource(TextSpan.FromBounds(start, end)),
                    Quotes.Decode(code, start + 1, index, code[start]));
            }

            // Right after a complete string name there is nothing more to offer.
            if (name0.Span.End <= index && code[name0.Span.End..index].Trim() is var rest0 && rest0.Length == 0) {
                return [];
            }

            return null;
        }

        int wordStart = WordStart(code, index);
        // The search steps back over whitespace from the word, so "( ord" still finds the paren.
        int before = wordStart;
        while (before > 0 && char.IsWhiteSpace(code[before - 1])) {
            before--;
        }

        // The name slot: right after the call's opening paren, or after a `name:` label, while the value there is
        // still empty or a bare word.
        if (before == 0 || code[before - 1] is not ('(' or ':') ||
                (code[before - 1] == '(' && arguments.Span.Start != before - 1) ||
                (code[before - 1] == ':' && argument?.Name != "name") ||
                argument?.Value is not (null or IdentifierNode or ErrorNode)) {
            return null;
        }

        // The prefix is mapped into source coordinates, because completion edits apply to the
        // whole document.
        var prefixSpan = region.Source.ToSource(TextSpan.FromBounds(wordStart, index));
        var parameters = ParameterNameCompletions(analysis, region, wordStart, prefixSpan, out _);
        parameters.AddRange(NamedRouteItems(analysis, prefixSpan, code[wordStart..index]));
        parameters.AddRange(VariableCompletions(analysis, region.Source.ToSource(index), prefixSpan, true, false, true));
        return parameters;
    }
}
