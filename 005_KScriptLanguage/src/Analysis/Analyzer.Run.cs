/*
 * Analyzes one source document and holds the per-document state that the analyzer's passes share.
 * The public Analyze entry sends rule files to DocumentRules. Any other document is built through
 * RunToFixedPoint, and then a fixed sequence of whole-document passes runs, from the config-script
 * check to the strict check, before the result is returned. Run is the walking pipeline: it copies
 * parse diagnostics, builds the root scope, wires a cached JSON-shape lookup, declares and hoists
 * names, and then walks the markup and test bodies. Alongside it sit checks for the project config
 * script, config keys, argument forms, duration values, and double-quoted text with nothing filled
 * in, each reporting with an optional quick fix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using KScript.Language.Catalog;
using KScript.Language.Rules;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis
{
    public sealed partial class Analyzer
    {
        /// <summary>
        /// Checks that database.default in the project's config script names one of
        /// database.connections. Each step returns silently when its piece is missing or has the
        /// wrong node type. Entries are found with LastOrDefault, so a key written twice counts by
        /// its last occurrence.
        /// </summary>
        void CheckConfigScript()
        {
            // The file name is matched against ConfigLoader.ScriptNames, ignoring case.
            if (result.Path == null
                || !ConfigLoader.ScriptNames.Contains(System.IO.Path.GetFileName(result.Path), StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            ProjectFor(out var project);
            // Only a config script that sits directly in the project directory counts; a script
            // with the same name in a subfolder is skipped.
            if (project == null || !SamePath(System.IO.Path.GetDirectoryName(result.Path), project))
            {
                return;
            }

            // Besides the returned map, ConfigureReturn gives the expression region, which is used
            // below to map node spans to document offsets.
            var returned = ConfigureReturn(result.Markup, out var expression);
            if (returned == null)
            {
                return;
            }

            var database = returned.Entries.LastOrDefault(e => e.Key == "database")?.Value as MapNode;
            if (database == null)
            {
                return;
            }

            var connections = database.Entries.LastOrDefault(e => e.Key == "connections")?.Value as MapNode;
            if (connections == null)
            {
                return;
            }

            var defaults = database.Entries.LastOrDefault(e => e.Key == "default")?.Value as LiteralNode;
            // Only a plain string literal can be compared with connection names; a literal with a
            // template is skipped.
            if (defaults == null || defaults.Kind != LiteralKind.String || defaults.Template != null)
            {
                return;
            }

            // Connection names in the order written, with null keys dropped and duplicates
            // removed.
            var names = connections.Entries.Select(e => e.Key).Where(k => k != null).Distinct().ToList();
            // defaults.Span is relative to the expression, and ToSource maps it to document
            // offsets.
            var defaultSpan = expression.Value.ToSource(defaults.Span);
            // This is recorded before the match test, so the connection names are attached to the
            // value whether it is right, wrong or empty.
            result.ExpectedTypes.Add(new ExpectedType(defaultSpan, "connection", names, null));

            // No warning when there is nothing to compare with, when the value matches a name
            // exactly (the comparison is case-sensitive), or when the value is empty. With
            // connections mysql and sqlite, a default of 'mysql' stops here, while 'mysq' goes on.
            if (names.Count == 0 || names.Contains(defaults.Value, StringComparer.Ordinal) || defaults.Value.Length == 0)
            {
                return;
            }

            // If a closest spelling exists, the message suggests it and the fix replaces the whole
            // literal, quotes included, with that name in single quotes. Otherwise every
            // connection is listed and no fix is offered.
            var closest = Spelling.Closest(defaults.Value, names);
            Report(defaultSpan, DiagnosticSeverity.Warning, "KS5005",
                $"database.connections has no connection '{defaults.Value}'. " +
                (closest != null
                    ? $"Did you mean {closest}?"
                    : $"Its connections are: {string.Join(", ", names)}."),
                closest == null ? null : new[] { new QuickFix($"Change to {closest}",
                    new[] { new TextChange(defaultSpan, $"'{closest}'") }) });
        }

        /// <summary>
        /// Reports a member read on the closed config shape whose name is not one of its fields.
        /// Returns true only when it reported. It returns false when closedConfig is unset, the
        /// target is a different shape (compared by reference), the name is empty, or the setting
        /// exists.
        /// </summary>
        bool CheckConfigKey(TypeShape target, MemberNode member, ExpressionRegion region)
        {
            if (closedConfig == null
                || target != closedConfig
                || member.Name.Length == 0
                || target.Fields.ContainsKey(member.Name))
            {
                return false;
            }

            // member.NameSpan is relative to the region, so it is mapped to document offsets
            // first.
            var span = region.Source.ToSource(member.NameSpan);
            var closest = Spelling.Closest(member.Name, target.Fields.Keys);
            Report(span, DiagnosticSeverity.Warning, "KS5010",
                $"No setting '{member.Name}' in the project's config." +
                (closest != null
                    ? $" Did you mean {closest}?"
                    : $" Its settings are: {string.Join(", ", target.Fields.Keys)}."),
                SuggestFix(span, member.Name, target.Fields.Keys, n => n));
            return true;
        }

        bool IsCodeFile => result.Markup.Syntax == SourceSyntax.Code;

        /// <summary>
        /// Checks how one attribute value is written. Markup-syntax files get only the duration
        /// check. In code files, a form error ends the check, and so does a duration report; only
        /// after those come old spellings and then the quote check.
        /// </summary>
        void CheckArgumentForm(MarkupElement e, MarkupAttribute attr, AttributeInfo a)
        {
            if (!IsCodeFile)
            {
                CheckXmlDuration(attr, a);
                return;
            }

            // Only arguments that carry a value are checked.
            if (!attr.IsArgument || attr.Value == null)
            {
                return;
            }

            // The fix wraps the trimmed value in braces, so a value of a + b becomes { a + b }.
            if (attr.FormError != null)
            {
                Report(attr.Span, DiagnosticSeverity.Warning, "KS3006", attr.FormError,
                    new[] { new QuickFix("Write it in braces",
                        new[] { new TextChange(ValueSpan(attr), $"{{ {attr.ValueText.Trim()} }}") }) });
                return;
            }

            var written = attr.ValueText.Trim();
            if (written.Length == 0)
            {
                return;
            }

            var span = ValueSpan(attr);
            if (a.Type == DurationType)
            {
                // A quoted value is unquoted from the raw source under its span. An unquoted value
                // is unquoted from the written text if it is wholly quoted, and otherwise used as
                // it stands.
                var text = attr.Quote != 0 ? Unquoted(source.Text.Substring(span.Start, span.Length)) : Unquoted(written) ?? written;
                var plain = DurationAsWritten(text);
                // Reported when the value was quoted, or when the grammar's form differs from what
                // was written. If the number is accepted as a plain number, an unquoted 5 becomes
                // 5s and is reported. An unquoted 5s equals itself and passes, while a quoted 5s
                // is reported as 5s.
                if (plain != null && (attr.Quote != 0 || plain != written))
                {
                    ReportDurationUnit(span, attr.Name, plain);
                    return;
                }
            }

            // Each old spelling found gives its own warning, with its own code and message, and
            // its fix when it has one.
            foreach (var old in OldSpellings.InArgument(e, attr, a, source.Text))
            {
                Report(old.Span, DiagnosticSeverity.Warning, old.Code, old.Message,
                    old.Fix == null ? null : new[] { old.Fix });
            }

            // Only values in double quotes go on to the single-quote suggestion.
            if (attr.Quote == '"')
            {
                CheckPlainTextQuotes(span);
            }
        }

        readonly HashSet<MarkupElement> optionWrittenAsField = new HashSet<MarkupElement>();

        readonly Dictionary<MarkupElement, Scope> fieldDefaultScopes = new Dictionary<MarkupElement, Scope>();

        /// <summary>
        /// Suggests single quotes for a double-quoted literal with nothing filled in. The span must
        /// be at least two characters long, must lie inside the source, and must start and end with
        /// a double quote.
        /// </summary>
        void CheckPlainTextQuotes(TextSpan written)
        {
            if (!IsCodeFile || written.Length < 2 || written.End > source.Length)
            {
                return;
            }

            var literal = source.Text.Substring(written.Start, written.Length);
            // The quote opened at index 0 must close at the last index. For a span covering "a" +
            // "b", the first quote closes at index 2, so the span is skipped.
            if (literal[0] != '"' || literal[literal.Length - 1] != '"'
                || Quotes.Close(literal, 0, literal.Length) != literal.Length - 1)
            {
                return;
            }

            // The text between the quotes; "hello" gives hello.
            var text = literal.Substring(1, literal.Length - 2);
            // Text that can't be single-quoted, or that holds a double quote or a { }, is skipped. Add
            // fails for a start offset already reported, so the same literal is reported once
            // however often it is checked.
            if (!ScriptConverter.CanSingleQuote(text) || text.Contains('"') || text.Contains('{') || !plainQuoteReports.Add(written.Start))
            {
                return;
            }

            // This is reported at Information level, and the fix replaces the whole span, quotes
            // included, with the single-quoted text.
            Report(written, DiagnosticSeverity.Information, "KS6020",
                $"Nothing in {literal} is filled in, so write it in single quotes: '{text}'. " +
                    $"Double quotes are for text with {{ }} in it.",
                new[] { new QuickFix($"Write '{text}'", new[] { new TextChange(written, "'" + text + "'") }) });
        }

        readonly HashSet<int> plainQuoteReports = new HashSet<int>();
        readonly Dictionary<string, string> packageScripts = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<(string Package, string Name), string> importedConstantValues = new Dictionary<(string, string), string>();
        readonly Dictionary<(string Package, string Name), List<string>> importedEnums = new Dictionary<(string, string), List<string>>();
        readonly Dictionary<MarkupElement, IReadOnlyDictionary<string, string>> effectiveModelOptions
            = new Dictionary<MarkupElement, IReadOnlyDictionary<string, string>>();
        readonly Dictionary<int, (LambdaNode Lambda, ExpressionRegion Region, Scope Scope)> unclaimedDots
            = new Dictionary<int, (LambdaNode, ExpressionRegion, Scope)>();
        readonly HashSet<int> claimedDots = new HashSet<int>();
        readonly Dictionary<ArgumentNode, (LambdaNode Lambda, Scope Scope)> pendingDots
            = new Dictionary<ArgumentNode, (LambdaNode, Scope)>();
        readonly Dictionary<MarkupElement, (TextSpan Span, Symbol Item)> loopItems
            = new Dictionary<MarkupElement, (TextSpan, Symbol)>();
        readonly Dictionary<string, Dictionary<string, TypeShape>> builtInErrorFields
            = new Dictionary<string, Dictionary<string, TypeShape>>(System.StringComparer.Ordinal);

        /// <summary>
        /// Not readonly, unlike most tables here, so it can be replaced as a whole rather than
        /// filled in place.
        /// </summary>
        IReadOnlyDictionary<string, Dictionary<string, TypeShape>> knownBuiltInErrorFields
            = new Dictionary<string, Dictionary<string, TypeShape>>(StringComparer.Ordinal);
        readonly Dictionary<string, DeclaredError> declaredErrors = new Dictionary<string, DeclaredError>(StringComparer.Ordinal);
        readonly Dictionary<string, string> importedErrors = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly HashSet<LiteralNode> argumentTexts = new HashSet<LiteralNode>();
        readonly HashSet<string> filledTexts = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> joinedTexts = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, IReadOnlyList<string>> scriptImports = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        readonly Dictionary<string, DeclaredJob> declaredJobs = new Dictionary<string, DeclaredJob>(StringComparer.Ordinal);
        readonly Dictionary<Symbol, string> literalTexts = new Dictionary<Symbol, string>();
        readonly HashSet<string> writtenFields = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Each entry pairs a Done test with a Report action.
        /// </summary>
        readonly List<(Func<bool> Done, Action Report)> deferred = new List<(Func<bool> Done, Action Report)>();

        readonly HashSet<TextSpan> maskAnySpans = new HashSet<TextSpan>();
        readonly Dictionary<ArgumentNode, List<IdentifierNode>> pendingBareItems = new Dictionary<ArgumentNode, List<IdentifierNode>>();
        readonly HashSet<ArgumentNode> pendingBare = new HashSet<ArgumentNode>();
        readonly HashSet<ArgumentNode> pendingRaw = new HashSet<ArgumentNode>();
        readonly HashSet<ArgumentNode> pendingHandles = new HashSet<ArgumentNode>();
        readonly Dictionary<Symbol, Symbol> scopeDeclarations = new Dictionary<Symbol, Symbol>();
        readonly HashSet<string> importedPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> pageImports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        readonly HashSet<string> unqualifiedCommandPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        readonly Dictionary<(int Declaration, string Name), List<TypeShape>> callArguments
            = new Dictionary<(int, string), List<TypeShape>>();

        readonly Dictionary<(int Declaration, string Name), List<TextSpan>> namedArgumentUses
            = new Dictionary<(int, string), List<TextSpan>>();
        /// <summary>
        /// Not readonly, so the whole table can be swapped for another one.
        /// </summary>
        IReadOnlyDictionary<(int Declaration, string Name), TypeShape> knownParameters
            = new Dictionary<(int, string), TypeShape>();
        readonly Dictionary<string, LiteralVocabulary> shadowedLiteralPatterns = new Dictionary<string, LiteralVocabulary>(System.StringComparer.Ordinal);
        readonly HashSet<IdentifierNode> partsOfUnfitWords = new HashSet<IdentifierNode>();
        readonly Dictionary<MarkupElement, TypeRules> staticTypeRules = new Dictionary<MarkupElement, TypeRules>();
        readonly Dictionary<Symbol, RegexValue> patternGroupMethods = new Dictionary<Symbol, RegexValue>();
        List<(MarkupElement Element, Scope Scope, bool Required)> testBodies
            = new List<(MarkupElement, Scope, bool)>();
        readonly HashSet<(string Package, string Name)> importedTypes = new HashSet<(string, string)>();
        /// <summary>
        /// Not readonly, like knownParameters, so it can be replaced as a whole.
        /// </summary>
        IReadOnlyDictionary<int, TypeShape> knownReturns = new Dictionary<int, TypeShape>();
        Dictionary<string, Dictionary<string, ImportedName>> importCache =
            new Dictionary<string, Dictionary<string, ImportedName>>(StringComparer.Ordinal);
        readonly HashSet<string> usedPackages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<MarkupElement, List<Symbol>> functionParameters = new Dictionary<MarkupElement, List<Symbol>>();
        readonly List<List<Symbol>> lambdaParameters = new List<List<Symbol>>();
        readonly HashSet<Symbol> boundVariables = new HashSet<Symbol>();

        readonly HashSet<Symbol> mentionedInText = new HashSet<Symbol>();

        /// <summary>
        /// Sets up one analyzer for one document. It parses the text, wraps the file system so that
        /// package sources are served through the catalog, and normalises positional attributes. A
        /// null file system falls back to disk, and a null catalog falls back to the default
        /// catalog.
        /// </summary>
        Analyzer(SourceText source, string path, DocumentKind kind, IFileSystem files, LanguageCatalog catalog)
        {
            this.source = source;
            this.catalog = catalog ?? LanguageCatalog.Default;
            this.files = PackageSourceFiles.Over(files ?? DiskFileSystem.Instance, this.catalog);
            // The directory comes from the full path, so a relative path is resolved against the
            // current directory; it is null when there is no path.
            directory = path != null ? System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) : null;
            result = new DocumentAnalysis(source, path, kind, MarkupParser.Parse(source, kind, path));
            // Each call recomputes the candidates and copies them into a list.
            result.FactoryCandidates = parent => FactoryCandidates(parent).ToList();

            // Asking whether a package's file exists can touch disk, and an editor
            // re-checks on every keystroke.
            result.ReadsDisk = !(this.files is EmptyFileSystem) && path != null;
            // Before anything reads a kind: an attribute written positionally is
            // the same thing written with its name, and every check below compares
            // names - see CodeArguments.cs.
            CodeArguments.Normalise(result.Markup, this.catalog.GetElement);
        }

        /// <summary>
        /// A rule file is handed to DocumentRules, and the rules argument is not applied to it. Any
        /// other document is analyzed project-wide, and then the given rules, if any, check the
        /// result.
        /// </summary>
        public static DocumentAnalysis Analyze(string text, string path = null, IFileSystem files = null,
            LanguageCatalog catalog = null, DocumentKind? kind = null, DocumentRules rules = null)
        {
            if (DocumentRules.IsRuleFile(path))
            {
                return DocumentRules.Analyze(text, path);
            }

            var analysis = Analyze(text, path, files, catalog, kind, true);
            rules?.Check(analysis);
            return analysis;
        }

        /// <summary>
        /// Same analysis with the kind taken from the path and projectWide set to false. No rules
        /// are applied, and rule files are not diverted.
        /// </summary>
        public static DocumentAnalysis AnalyzeFile(string text, string path, IFileSystem files = null, LanguageCatalog catalog = null)
        {
            return Analyze(text, path, files, catalog, null, false);
        }

        /// <summary>
        /// An explicit kind wins over the one guessed from the path.
        /// </summary>
        internal static DocumentAnalysis Analyze(string text, string path, IFileSystem files, LanguageCatalog catalog,
            DocumentKind? kind, bool projectWide)
        {
            var documentKind = kind ?? MarkupParser.KindFromPath(path);
            // RunToFixedPoint receives a factory rather than one analyzer, so it can build fresh
            // ones. The passes after it run once, on the analyzer it returns.
            var analyzer = RunToFixedPoint(() => new Analyzer(new SourceText(text), path, documentKind, files, catalog));
            analyzer.CheckConfigScript();
            analyzer.ReportDeferred();
            // Uses importedErrors as collected while the analyzer ran.
            FunctionErrors.Infer(analyzer.result, analyzer.importedErrors);
            analyzer.CheckSpellings();
            analyzer.CheckNamingStyle();
            analyzer.CheckDuplicateLiteralPatterns();
            analyzer.CheckUnused(projectWide);
            analyzer.LinkDocMentions();
            analyzer.SpeakCode();
            // Runs after every pass above it, so all their reports are in place; only CheckStrict
            // comes after it.
            analyzer.OneReportPerMistake();
            analyzer.CheckStrict();
            return analyzer.result;
        }

        /// <summary>
        /// Builds the root scope and runs the declaring and hoisting passes before WalkChildren, so
        /// the walk sees those names already declared.
        /// </summary>
        void Run()
        {
            // Parser diagnostics go first in the list.
            result.Diagnostics.AddRange(result.Markup.Diagnostics);
            // The root scope spans the whole source. Derived takes the first candidate at the
            // offset whose raw text kind is not null.
            var root = new Scope(null, new TextSpan(0, source.Length))
            {
                Derived = new DerivedTypeSymbols(result, (candidates, offset) =>
                    candidates.Select(t => RawTextKindOf(t, null, offset)).FirstOrDefault(k => k != null)),
            };
            result.RootScope = root;
            result.IsPartial = IsPartialPath(result.Path);

            // The cache belongs to this run. A path that does not resolve is not cached, but a
            // missing file is cached as null, so it is not checked again.
            var jsonCache = new Dictionary<string, TypeShape>(StringComparer.Ordinal);
            result.JsonFileShape = relative =>
            {
                var full = ResolvePath(relative);
                if (full == null)
                {
                    return null;
                }

                if (!jsonCache.TryGetValue(full, out var shape))
                {
                    shape = files.FileExists(full) ? JsonShapes.FromText(files.ReadText(full)) : null;
                    jsonCache[full] = shape;
                }

                return shape;
            };

            // Runs before DeclareBuiltIns, which decides from importedPackages and pageImports.
            ResolvePackages(root);
            DeclareBuiltIns(root);
            DeclareViewInputs(root);
            DeclareTemplateContract(root);
            AnalyzeFrontMatter(root);
            HoistFunctions(root);
            HoistProjectNatives(root);
            HoistProjectModels(root);
            HoistPackageSources(root);
            ApplyKnownTypes(root);
            HoistTypes(root);
            HoistExtensions(root);
            HoistErrors(root);
            HoistJobs(root);
            CheckScriptRoot();
            CheckOneTypePerFile();
            CheckCommentedDivision();
            CheckPolicies();
            CheckListeners();
            // The flag is true for every kind but Script, and component HTML counts as Page
            // through Kind.
            WalkChildren(result.Markup.Children, root, Kind != DocumentKind.Script);
            WalkTestBodies();
            CheckRowColumns();
            ReportUnclaimedDots();
        }

        static bool IsPartialPath(string path)
        {
            // A path is partial when any folder or file name starts with an underscore, or when it
            // has a views folder. The leading slash lets a relative path such as views/home.ks
            // match; src/_header.ks is also partial, and src/home.ks is not.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            var normalised = "/" + path.Replace('\\', '/');
            return normalised.Split('/').Any(part => part.StartsWith("_", StringComparison.Ordinal))
                || normalised.Contains("/views/", StringComparison.Ordinal);
        }

        void DeclareBuiltIns(Scope root)
        {
            // Declares each built-in variable of the catalog at offset 0 of the root scope, but
            // only when it is in reach.
            foreach (var variable in catalog.BuiltInVariables)
            {
                var package = catalog.PackageOfVariable(variable.Key);
                bool declared;
                switch (variable.Key)
                {
                    case "request":
                        // request is always present outside scripts; in a script it needs
                        // KScript.Http to be imported.
                        declared = Kind != DocumentKind.Script || importedPackages.Contains("KScript.Http");
                        break;
                    case "event":
                        // event is never declared here.
                        declared = false;
                        break;
                    default:
                        // In a script, a variable with no package is always present, and one with
                        // a package needs that package imported. Elsewhere, the package must be in
                        // pageImports, so a variable with no package is never declared.
                        declared = Kind == DocumentKind.Script
                            ? package == null || importedPackages.Contains(package)
                            : package != null && pageImports.Contains(package);
                        break;
                }

                if (!declared)
                {
                    continue;
                }

                // Only request gets fields here; config is typed just below.
                var symbol = BuiltIn(variable.Key, variable.Key == "request" ? RequestContextFields() : null);
                if (variable.Key == "config")
                {
                    TypeConfig(symbol);
                }

                root.Declare(symbol, 0);
            }
        }

        void DeclareViewInputs(Scope root)
        {
            // Declares the values that other files hand to this page through @view, for non-script
            // documents with a path only.
            if (Kind == DocumentKind.Script || result.Path == null)
            {
                return;
            }

            foreach (var input in ViewInputs.Find(result.Path, files, catalog))
            {
                // The first source is the one shown as the declaration and in the description;
                // each input's list is read as non-empty.
                var first = input.Value[0];
                // Function names with null skipped and duplicates removed. Sources from show, show
                // and none give show().
                var functions = string.Join(", ", input.Value
                    .Select(i => i.Function == null ? null : i.Function + "()")
                    .Where(f => f != null)
                    .Distinct());
                var symbol = new Symbol
                {
                    Name = input.Key,
                    Kind = SymbolKind.BuiltIn,
                    Shape = Unify(input.Value.Select(i => i.Shape)),
                    Description = $"Given to this view by @view in {RelativeToHere(first.Path)}"
                        + (functions.Length > 0 ? $" ({functions})." : "."),
                };
                result.Symbols.Add(symbol);
                result.ExternalDeclarations[symbol] = new ExternalLocation(first.Path, first.Start, first.End);
                root.Declare(symbol, 0);
            }
        }

        string RelativeToHere(string path)
        {
            // Relative to SiteRoot, with forward slashes, for use in messages.
            return System.IO.Path.GetRelativePath(SiteRoot(), path).Replace('\\', '/');
        }

        /// <summary>
        /// Inside component HTML, the document reads as a Page whatever its own kind is.
        /// </summary>
        DocumentKind Kind => inComponentHtml ? DocumentKind.Page : result.Kind;

        /// <summary>
        /// A non-script document with a path whose folder equals the component folder, compared
        /// ordinally.
        /// </summary>
        bool IsComponentPage => result.Kind != DocumentKind.Script
            && result.Path != null
            && string.Equals(directory, ComponentFiles.Folder(result.Path, files), StringComparison.Ordinal);

        /// <summary>The script grammar's own decision, written down once.</summary>
        static string DurationAsWritten(string text)
        {
            // Returns the duration as the grammar accepts it, or null. Text that the lexer reads
            // wholly as a duration comes back trimmed. A plain number gets an s for seconds unless
            // it is only zeros and dots: 1.5 gives 1.5s and 10 gives 10s, but 0 and 0.0 give null.
            text = text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            if (text.Length > 0 && Lexer.DurationEnd(text, 0, text.Length) == text.Length)
            {
                return text;
            }

            return PlainNumber.IsMatch(text) && text.Trim('0', '.').Length > 0 ? text + "s" : null;
        }

        static string Unquoted(string written)
        {
            // Null when the text is not wholly quoted, so callers can fall back with ??.
            return Quotes.TryUnquoteWhole(written, out var inner) ? inner : null;
        }

        void ReportDurationUnit(TextSpan span, string name, string duration, bool attribute = false)
        {
            // The attribute flag switches the suggested form from name: 5s to name as 5s; the fix
            // puts the duration in place of the span.
            Report(span, DiagnosticSeverity.Information, "KS6018",
                $"Write the length of time with its unit and no quotes: {(attribute ? $"{name} as {duration}" : $"{name}: {duration}")}. A plain number is seconds.",
                new[] { new QuickFix($"Write {duration}", new[] { new TextChange(span, duration) }) });
        }

        void CheckXmlDuration(MarkupAttribute attr, AttributeInfo a)
        {
            // The counterpart for markup-syntax files, where only duration-typed attributes with a
            // value are checked.
            if (a.Type != DurationType || attr.Value == null || result.Markup.Syntax == SourceSyntax.Code)
            {
                return;
            }

            var written = attr.ValueText.Trim();
            if (written.Length == 0)
            {
                return;
            }

            var text = Unquoted(written) ?? written;
            // Reported when the grammar's form differs from the trimmed written text; the report
            // covers the trimmed value span.
            if (DurationAsWritten(text) is { } plain && plain != written)
            {
                ReportDurationUnit(TrimmedSpan(attr.Value), attr.Name, plain, true);
            }
        }

        /// <summary>
        /// Delegates to OldSpellings, so that the argument checks and the old-spelling checks use
        /// one span.
        /// </summary>
        TextSpan ValueSpan(MarkupAttribute attr) => OldSpellings.ValueSpan(attr, source.Text);
    }
}
