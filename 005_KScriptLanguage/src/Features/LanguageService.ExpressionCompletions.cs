using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    // Error types: built-in hierarchy names plus user-declared ones; all filterable names.
    private static List<CompletionItem> ErrorTypeCompletions(DocumentAnalysis analysis, int offset, TextSpan replace)
    {
        // One item per name; the documentation comes from the first declaration found.
        var items = analysis.Symbols.Where(s => s.Shape.Type == "error_type")
            .GroupBy(s => s.Name).Select(g => new CompletionItem
            {
                Label = g.Key, Kind = CompletionKind.Value, Detail = "error type",
                Documentation = g.First().Description, ReplaceSpan = replace, SortText = "0" + g.Key,
            }).ToList();
        // A built-in is skipped when a declared error type has the same name. Declared types sort
        // "0", ahead of built-ins at "1".
        foreach (var t in ErrorTypes.BuiltIn.Values.Where(t => items.All(i => i.Label != t.Name)))
            items.Add(new CompletionItem
            {
                Label = t.Name, Kind = CompletionKind.Value,
                Detail = "built-in error" + (t.Parent is { Name: not "Error" } p ? $", extends {p.Name}" : "")
                    + (t.Status is int s ? $", status {s}" : ""),
                Documentation = t.Description, ReplaceSpan = replace, SortText = "1" + t.Name,
            });
        return items;
    }

    // Declared field types and declared types (e.g. enums).
    private List<CompletionItem> TypeCompletions(DocumentAnalysis analysis, TextSpan replace) =>
        (Catalog.GetElement("field")?.GetAttribute("type")?.Options ?? Array.Empty<string>())
            .Select(t => (Type: t, Rank: "0"))
            .Concat(TypeNames(analysis).Select(t => (Type: t, Rank: "1")))
            .Select(t => new CompletionItem
            {
                Label = t.Type, Kind = CompletionKind.Value, Detail = "type",
                ReplaceSpan = replace, SortText = t.Rank + t.Type,
            })
            .Append(new CompletionItem { Label = "Mask", Kind = CompletionKind.Value, Detail = "type",
                Documentation = MaskContract.Description, ReplaceSpan = replace, SortText = "1Mask" })
            .Concat(ProjectTypeCompletions(analysis, replace))
            .ToList();

    internal static IReadOnlyList<string> TypeNames(DocumentAnalysis analysis) =>
        analysis.Symbols.Where(s => s.EnumValues != null || s.Shape.Type == "type")
            .Select(s => s.Name).Distinct().ToList();

    // File paths inside a string: navigation composes uses FilePath attributes for the
    // route segment; @include/@import complete the whole string, including folders.
    private List<CompletionItem> PathCompletions(
        DocumentAnalysis analysis, DecodedText value, int offset, bool scriptsOnly,
        bool relativeToSite = false)
    {
        var result = new List<CompletionItem>();
        if (analysis.Path == null) return result;

        var self = Path.GetFullPath(analysis.Path);
        var baseDir = Path.GetDirectoryName(self)!;
        if (relativeToSite) baseDir = TemplateContracts.SiteRoot(Files, baseDir);
        var valueOffset = value.FromSource(offset);
        // A cursor that maps outside the decoded value yields an empty prefix, which lists baseDir
        // itself.
        var path = valueOffset >= 0 ? value.Value[..valueOffset] : "";
        var lastSlash = path.LastIndexOf('/');
        var dir = lastSlash >= 0 ? path[..lastSlash] : "";
        var folder = Path.GetFullPath(
            Path.Combine(baseDir, relativeToSite ? dir.TrimStart('/', '\\') : dir));
        // The replace span covers only the segment after the last slash. For "pages/ab", lastSlash
        // is 5 and only "ab" is replaced. With no slash, lastSlash + 1 is 0 and the whole typed
        // value is replaced.
        var replace = TextSpan.FromBounds(value.ToSource(lastSlash + 1), offset);
        var exts = scriptsOnly ? ScriptExtensions : ScriptExtensions.Concat(PageExtensions).ToArray();
        var paths = new HashSet<string>(StringComparer.Ordinal);

        foreach (var dirEntry in Files.ListDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(dirEntry);
            // Dot-folders and skipped folders are not offered.
            if (!name.StartsWith('.') && !SkippedFolders.Contains(name))
                result.Add(new CompletionItem { Label = name + "/", Kind = CompletionKind.Folder,
                    ReplaceSpan = replace, SortText = "1" + name });
        }
        foreach (var file in FilesWith(folder, exts))
        {
            // The file being edited never suggests itself.
            if (PathEquals(file, self)) continue;
            var name = Path.GetFileName(file);
            paths.Add(Path.GetRelativePath(baseDir, file).Replace('\\', '/'));
            result.Add(new CompletionItem { Label = name, Kind = CompletionKind.File,
                ReplaceSpan = replace, SortText = "0" + name });
        }
        if (lastSlash < 0)
        {
            var replaceAll = TextSpan.FromBounds(value.ToSource(0), offset);
            foreach (var file in ProjectScripts(ProjectRoot(baseDir), exts))
            {
                var relative = Path.GetRelativePath(baseDir, file).Replace('\\', '/');
                // The set already holds the current folder's files. When no slash is typed, the
                // folder is baseDir, so their relative paths equal their bare names and they are
                // not offered twice.
                if (PathEquals(file, self) || !paths.Add(relative)) continue;
                result.Add(new CompletionItem { Label = relative, Kind = CompletionKind.File,
                    ReplaceSpan = replaceAll,
                    SortText = (relative.StartsWith("../", StringComparison.Ordinal) ? "3" : "2")
                        + relative });
            }
        }
        return result;
    }

    private IEnumerable<string> FilesWith(string folder, string[] extensions) =>
        Files.ListFiles(folder, "*")
            .Where(f => extensions.Any(x => f.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(f => f, StringComparer.Ordinal);

    private string ProjectRoot(string dir)
    {
        for (var current = dir; current != null; current = Path.GetDirectoryName(current))
        {
            // The nearest ancestor holding kscript.json is the project root. If none is found, the
            // starting folder is used.
            if (Files.FileExists(Path.Combine(current, "kscript.json"))) return current;
        }
        return dir;
    }

    private IEnumerable<string> ProjectScripts(string root, string[] extensions)
    {
        var pending = new Queue<(string Dir, int Depth)>();
        pending.Enqueue((root, 0));
        var emitted = 0;
        while (pending.Count > 0 && emitted < MaxProjectFiles)
        {
            var (dir, depth) = pending.Dequeue();
            foreach (var file in FilesWith(dir, extensions))
            {
                // The cap counts files across every folder visited, so a large project stops
                // partway through. Because the queue is breadth-first, the files cut are the
                // deepest ones.
                if (++emitted > MaxProjectFiles) yield break;
                yield return file;
            }
            // Folders at depth 8 still have their files listed, but their subfolders are never
            // queued.
            if (depth >= 8) continue;
            foreach (var child in Files.ListDirectories(dir).OrderBy(c => c, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(child);
                if (!name.StartsWith('.') && !SkippedFolders.Contains(name))
                    pending.Enqueue((child, depth + 1));
            }
        }
    }

    /// <summary>
    /// Case-insensitive on Windows and macOS, so a differently cased path to the current file still
    /// matches it.
    /// </summary>
    private static bool PathEquals(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    // front matter: the known assignment keys on a key-less line, and nothing else
    private List<CompletionItem> FrontMatterCompletions(DocumentAnalysis analysis, int offset)
    {
        var lineStart = analysis.Source.GetOffset(analysis.Source.GetPosition(offset).Line, 0);
        // Any colon before the cursor on this line means the key is already written, so nothing is
        // offered.
        if (analysis.Source.Text[lineStart..offset].Contains(':')) return new List<CompletionItem>();
        return new[]
        {
            ("title", "The page title, available as $title."),
            ("layout", "The layout file that wraps the page, such as _layout.html."),
        }.Select(k => new CompletionItem
        {
            Label = k.Item1, Kind = CompletionKind.Field, Documentation = k.Item2,
            InsertText = k.Item1 + ": ", ReplaceSpan = TextSpan.FromBounds(lineStart, offset),
        }).ToList();
    }

    // Catalog metadata for the language server.

    private static string KindLabel(Metadata.AttributeInfo a)
    {
        // a name-list attribute shows its declared type
        if (a.IsNameList && a.Kind == Metadata.AttributeKind.Fields) return a.Type ?? "string[]";
        return KindLabel(a.Kind);
    }

    private static string KindLabel(Metadata.AttributeKind kind) => kind switch
    {
        Metadata.AttributeKind.Expression => "expression",
        Metadata.AttributeKind.ExpressionList => "expressions",
        Metadata.AttributeKind.Template => "string with { }",
        Metadata.AttributeKind.Name => "name (declares)",
        Metadata.AttributeKind.DeclareVariables => "names (declares)",
        Metadata.AttributeKind.VariableName => "variable name",
        Metadata.AttributeKind.Parameters => "parameters",
        Metadata.AttributeKind.DeclareFunction => "function name (declares)",
        Metadata.AttributeKind.FunctionReference => "function name",
        Metadata.AttributeKind.FunctionReferences => "function names",
        Metadata.AttributeKind.Path => "file path",
        Metadata.AttributeKind.Selector => "CSS selector",
        Metadata.AttributeKind.Enum => "one of a set",
        Metadata.AttributeKind.Bool => "true/false",
        _ => "string",
    };

    private static string OptionsLine(Metadata.AttributeInfo a)
    {
        var custom = a.FunctionSignature is { } s ? $"\n\nCustom function: `{s.FunctionLabel}`." : "";
        // With a custom function signature the options are labeled built-ins; without one they are
        // the allowed set. With no options, only the custom line, or nothing, remains.
        return a.Options.Count > 0
            ? custom + (a.FunctionSignature is not null ? "\n\nBuilt-ins: " : "\n\nOne of: ")
                  + string.Join(", ", a.Options.Select(o => "`" + o + "`"))
            : custom;
    }

    // An expression region: language, catalog enums, and — for a flow attribute —
    // |>/>- source and method completions. Inside template interpolations and
    // attribute expressions; in a code file every declaration line is an expression.
    private List<CompletionItem> ExpressionCompletions(
        DocumentAnalysis analysis, ExpressionRegion region, int index, bool inCode)
    {
        var text = region.Source.Value;
        // The index is clamped so an out-of-range cursor cannot throw on slicing.
        index = Math.Clamp(index, 0, text.Length);

        var start = WordStart(text, index);
        var replace = region.Source.ToSource(TextSpan.FromBounds(start, index));
        var offset = region.Source.ToSource(index);
        // '\0' marks a word at the start of the region, so no sigil or operator case matches.
        var previous = start > 0 ? text[start - 1] : '\0';
        bool Template(CompletionItem i) =>
            i.Kind == CompletionKind.Keyword;

        // inside template code: variables, commands, members, and starters other than keywords
        if (!inCode)
        {
            // Only a page's template region outside any attribute gets suggestions; every other
            // non-code region gets an empty list at the end of this block.
            var generic = region.Kind == RegionKind.Template && analysis.Kind == DocumentKind.Page
                && region.Attribute == null;
            // no sigil in a template file
            if (generic && previous == '$')
                return VariableCompletions(analysis, offset, replace, withSigil: false);
            if (generic && previous == '@')
                return CommandCompletions(analysis, replace, withSigil: false);
            // The characters are '-' then '>'; the receiver is located at the '-'.
            if (generic && previous == '>' && start >= 2 && text[start - 2] == '-')
                return BareMemberCompletions(analysis, region, start - 2, replace, true);
            if (generic && previous == '.')
                return BareMemberCompletions(analysis, region, start - 1, replace, false);
            if (generic && start == index)
            {
                var items = ExpressionStartCompletions(analysis, offset, replace, false);
                // Keywords are removed here, leaving variables, commands and project types.
                return items.Where(i => !Template(i)).ToList();
            }
            return new List<CompletionItem>();
        }
        if (previous == '$')
            return VariableCompletions(analysis, offset, replace, withSigil: false);

        // value position of a string-keyed record field: options
        if (previous is ' ' or '(' or ',' or ':' or '[')
        {
            var fieldValues = FieldArgumentCompletions(analysis, region, index);
            // An empty or null option list falls through to the remaining cases.
            if (fieldValues is { Count: > 0 })
                return fieldValues;
        }

        // word continuation of a command (word-form mathematics): the fragment is
        // an operator, not a new command to complete
        if (previous == '@' && start >= 2 && Lexer.IsIdentChar(text[start - 2]))
            return new List<CompletionItem>();

        // @ begins parts and members
        if (previous == '@')
            return CommandCompletions(analysis, replace, withSigil: false);
        // member names: an enum variant, or a model field after '>-' or '.'
        if (previous == '>' && start >= 2 && text[start - 2] == '-')
            return MethodCompletions(analysis, region, start - 2, replace, false);
        // write-back member: !> with optional space
        if (previous == '!' && start >= 3 && text[start - 2] == '>' && text[start - 3] == '-')
            return MethodCompletions(analysis, region, start - 3, replace, false);
        // field value type: a bare member name (.)
        if (previous == '.' && start >= 2 && text[start - 2] != '.')
            return FieldCompletions(analysis, region, start - 1, replace);

        // method-call collection fields: |> (value, [item], index) and >- [index] form
        int pipe = start;
        while (pipe > 0 && char.IsWhiteSpace(text[pipe - 1])) pipe--;
        if (pipe >= 2 && text[pipe - 1] == '>' && text[pipe - 2] == '|')
            return MethodCompletions(analysis, region, pipe - 2, replace, true);
        // A "->" immediately before the word was handled above. This case only catches "->"
        // followed by whitespace.
        if (pipe < start && pipe >= 2 && text[pipe - 1] == '>' && text[pipe - 2] == '-')
            return MethodCompletions(analysis, region, pipe - 2, replace, false);

        // 'catch err X' names an error type, optionally filtered by the word
        if (AfterWord(text, start, "catch")) return ErrorTypeCompletions(analysis, offset, replace);
        // 'throw TypeName' names any error type (built-in or declared)
        if (AfterWord(text, start, "throw")) return ErrorTypeCompletions(analysis, offset, replace);

        // known record keys, open parameters, eligible names, and prior bindings in
        // order, then the expression starters; argument and parameter names — the Mask
        // names of a record typed exactly Mask, or the parameters of a decorator call
        // — are themselves expression starters
        var parameterNames = ParameterNameCompletions(analysis, region, start, replace,
            out var typeInArgument, out var record);
        // Outside a record, or at a record constructor that produced names, the parameter names
        // are the whole answer and nothing else is added.
        if (!record || (parameterNames.Count > 0 && RecordConstructorAt(analysis, region, start)))
            return parameterNames;
        var namedValues = NamedValueCompletions(analysis, region, start, replace, out var valueInArgument);
        var declaredType = typeInArgument || valueInArgument;
        var results = ExpressionStartCompletions(analysis, offset, replace, false, declaredType);
        // Each insert goes to the front, so the final order is list items, word arguments,
        // declared-type values, named values, parameter names, then the starters. Reordering these
        // calls reorders the list.
        results.InsertRange(0, parameterNames);
        results.InsertRange(0, namedValues);
        results.InsertRange(0, DeclaredTypeValueCompletions(region, start, replace));
        results.InsertRange(0, WordArgumentCompletions(analysis, region, start, replace));
        results.InsertRange(0, ListItemCompletions(analysis, region, start, replace));
        if (!declaredType) return results;
        // Where a type is expected, insertion order is replaced by an ordinal sort on SortText.
        return results.OrderBy(i => i.SortText ?? i.Label, StringComparer.Ordinal).ToList();
    }

    private static bool AfterWord(string text, int wordStart, string word)
    {
        var i = wordStart;
        while (i > 0 && (text[i - 1] == ' ' || text[i - 1] == '\t')) i--;
        // At least one space or tab must separate the word from the fragment. "catch X" matches;
        // "catchX", "mycatch X" and "$catch X" do not.
        if (i == wordStart || i < word.Length
            || string.CompareOrdinal(text, i - word.Length, word, 0, word.Length) != 0)
            return false;
        var before = i - word.Length;
        // a receiver write-back (a->!> trap) keeps a member written in place:
        // '>-' + the identifier is not the word itself
        return before == 0 || (!Lexer.IsIdentChar(text[before - 1]) && text[before - 1] != '$'
            && !(text[before - 1] == '>' && before >= 2 && text[before - 2] == '-'));
    }

    // the innermost call is a constructor; partial parameter lists may not parse
    // as a call, so recognize just-written receivers by shape
    private static bool RecordConstructorAt(DocumentAnalysis analysis, ExpressionRegion region, int index)
    {
        var call = InnermostCall(region, index).Item1 as CallNode;
        if (call?.Callee is not IdentifierNode id) return false;
        // a decorator constructor: declared type, no enum, not a model, fields
        // declared, instance not refined (a decorator chain has no variance)
        var at = region.Source.ToSource(id.Span.Start);
        var symbol = analysis.ScopeAt(at).Lookup(id.Name, at);
        // Only a non-enum, non-model "type" symbol whose instance shape has no refinement base and
        // at least one field counts as a constructor.
        return symbol is { EnumValues: null, Shape.Type: "type" }
            && symbol.Shape.Kind != "model" && symbol.Shape.Instance is { RefinementBase: null } shape
            && shape.Fields is { Count: > 0 };
    }

    // expression starters: language keywords; plus variables, @ and type names
    private List<CompletionItem> ExpressionStartCompletions(
        DocumentAnalysis analysis, int offset, TextSpan replace, bool includeKeywords = false, bool preferModels = false)
    {
        bool template = includeKeywords;
        var results = new List<CompletionItem>();
        // no expression starter is valid in a template file: bare identifiers, function
        // names and project names come from @-commands, $variables and model-loading
        // @include asserts
        if (template) return results;
        results.AddRange(VariableCompletions(analysis, offset, replace,
            withSigil: true, preferModels));
        results.AddRange(CommandCompletions(analysis, replace, withSigil: true));
        results.AddRange(ProjectTypeCompletions(analysis, replace));
        var codeFile = analysis.Markup.Syntax == SourceSyntax.Code;
        // Code files drop the comparison words from the keyword list.
        results.AddRange(ExpressionKeywords.Where(k => !codeFile || !ComparisonWords.Contains(k.Name)).Select(k =>
            new CompletionItem
            {
                Label = k.Name,
                Kind = CompletionKind.Keyword,
                Documentation = k.Description,
                InsertText = k.Name == "fn" ? "fn(${1:x}) => $0" : null,
                IsSnippet = k.Name == "fn",
                ReplaceSpan = replace,
                SortText = "3" + k.Name,
            }));
        return results;
    }

    private List<CompletionItem> VariableCompletions(DocumentAnalysis analysis, int offset, TextSpan replace,
        bool withSigil = true, bool preferModels = false, bool textOnly = false)
    {
        var scope = analysis.ScopeAt(offset);
        var symbols = scope.VisibleAt(offset)
            .Where(s => s.Kind != SymbolKind.Function && s.Kind != SymbolKind.Import
                // each type name is offered once, at its declaration or primary
                // import; an alphabetized namespace import's member aliases are
                // not themselves qualifiers
                && (!s.IsTypeDeclaration
                    || (withSigil && ReferenceEquals(scope.Lookup(s.Name, offset), s)))
                // reference positions (route parameters): local string values only
                && (!textOnly || (!s.IsTypeDeclaration && s.Shape.Type == "string")))
            .ToList();
        // where a model type is expected — a loader's model argument, or the
        // constructor beside 'request as' — members of alphabetized
        // import+ namespaces stand in for import* types
        if (preferModels)
        {
            // Only imports not shadowed by another name contribute, and only their model type
            // members.
            symbols.AddRange(scope.VisibleAt(offset)
                .Where(s => s.Kind == SymbolKind.Import && ReferenceEquals(scope.Lookup(s.Name, offset), s))
                .SelectMany(s => s.Members.Values).Where(m => m.IsTypeDeclaration && m.Shape.Kind == "model"));
        }

        // nearest locals first; everything else stays alphabetical
        var nearest = symbols
            .Where(s => s.Kind is not SymbolKind.BuiltIn and not SymbolKind.FrontMatter)
            .OrderByDescending(s => s.DeclarationSpan.Start)
            .Select((s, i) => (s, i)).ToDictionary(p => p.s, p => p.i);
        var results = symbols.Select(s =>
        {
            // a preferred model beats same-named builtin types, by itself
            var preferred = preferModels && s.IsTypeDeclaration && s.Shape.Kind == "model";
            // An aliased symbol is shown and filtered as "Alias.Name", but it still sorts by its
            // bare name.
            var name = s.Alias == null ? s.Name : s.Alias.Name + "." + s.Name;
            return new CompletionItem
            {
                Label = withSigil && !s.IsTypeDeclaration ? "$" + name : name,
                Kind = preferred ? CompletionKind.Module
                    : s.Kind == SymbolKind.Parameter ? CompletionKind.Parameter
                        : s.IsConst ? CompletionKind.Constant : CompletionKind.Variable,
                Detail = s.Shape.Display(),
                Documentation = SymbolMarkdown(analysis, s),
                ReplaceSpan = replace,
                FilterText = name,
                SortText = preferred ? "!" + name
                    : nearest.TryGetValue(s, out var rank) ? "0" + rank.ToString("D4") + s.Name : "1" + s.Name,
            };
        }).ToList();
        // Reference positions offer local string values only, so project constants are left out.
        if (!textOnly)
            results.AddRange(ProjectConstantCompletions(analysis, offset, replace, withSigil));
        return results;
    }
}
