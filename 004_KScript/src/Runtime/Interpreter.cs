/*
 * Turns script files and text into checked Module objects and connects them to the packages and
 * scripts they import. Load reads a file and may reuse a ScriptCache entry; LoadText parses text;
 * LoadParsed checks for a single root element, picks the main element, resolves imports and runs
 * the checks, then records the module in modulesByPath. Path imports go back through Load, and the
 * loading set holds the paths still in progress so that a circular import is reported instead of
 * recursing forever. AddPackage attaches packages to a module, together with any packages they
 * require. ProjectExtensionsFor loads a project's native and extension scripts once per project
 * root, and RunFactory and FactoryChecked share the factoryInputs stack of refined-type factories
 * that are currently running.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using KScript.Metadata;
using KScript.Projects;
using KScript.Runtime.Debugging;
using KScript.Runtime.Dependencies;
using KScript.Runtime.Timing;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime
{
    public sealed partial class Interpreter
    {
        /// <summary>
        /// A null argument falls back to a console host, the default package registry or a fresh
        /// set of options.
        /// </summary>
        public Interpreter(KScriptHost host = null, PackageRegistry packages = null, InterpreterOptions options = null)
        {
            Host = host ?? KScriptHost.Console();
            Packages = packages ?? PackageRegistry.Default;
            Options = options ?? new InterpreterOptions();
        }

        public KScriptHost Host { get; }
        public PackageRegistry Packages { get; }
        public InterpreterOptions Options { get; }
        public IEnumerable<Module> LoadedModules => modulesByPath.Values;

        /// <summary>
        /// The project's extension scripts, loaded once per project root: its native files first (their types
        /// declared in the native scope), then its extension modules, which are run.
        /// </summary>
        internal ProjectExtensionSet ProjectExtensionsFor(Module module)
        {
            // The project search starts from the folder of the module's file, or from the module's
            // own Directory when it has no path.
            string directory = module.Path != null ? Path.GetDirectoryName(module.Path) : module.Directory;
            if (!Options.ProjectExtensions || string.IsNullOrEmpty(directory)) return null;
            // projectFiles remembers the result of ProjectConfig.Find for each directory, null
            // included, so a directory with no project is searched only once.
            if (!projectFiles.TryGetValue(directory, out string root))
                projectFiles[directory] = root = ProjectConfig.Find(directory);
            if (root == null) return null;
            if (projectExtensions.TryGetValue(root, out ProjectExtensionSet set)) return set;
            // The set is stored before anything is loaded or run. Any later call for this root,
            // including one made while its scripts load or run, gets this same set rather than
            // loading them again.
            set = projectExtensions[root] = new ProjectExtensionSet();
            List<string> modules;
            List<string> natives;
            try
            {
                // If the project file can't be read, the empty set stays cached for this root, so
                // the read isn't tried again and the module gets no extensions.
                ProjectConfig project = ProjectConfig.Load(root);
                modules = project.ExtensionFiles();
                natives = project.NativeFiles();
            }
            catch (ProjectConfigException) { return set; }

            // Load both kinds before any of them run, so one can use another.
            foreach (string path in natives)
                set.Natives.Add(modulesByPath.TryGetValue(path, out Module loaded) ? loaded : Load(path));

            // Scripts that are already loaded are reused from modulesByPath. Others go through
            // Load, which parses and checks them; running them waits until every file is loaded.
            foreach (string path in modules)
                set.Modules.Add(modulesByPath.TryGetValue(path, out Module loaded) ? loaded : Load(path));
            // Natives run bases first. Only refined, record and enum type exports are declared in
            // the native scope; any other export stays out of it.
            foreach (Module native in BasesFirst(set.Natives))
            {
                RunModule(native);
                foreach (KeyValuePair<string, object> export in native.Exports)
                    if (export.Value is RefinedType || export.Value is RecordType || export.Value is EnumType)
                        set.NativeScope.Declare(export.Key, export.Value);
            }
            // The loop runs over a copy of the list, so changes to set.Modules while an extension
            // runs don't disturb it.
            foreach (Module extension in set.Modules.ToList()) RunModule(extension);
            return set;
        }

        /// <summary>Order the native files so that when a derives from b, b runs before a.</summary>
        private static List<Module> BasesFirst(List<Module> natives)
        {
            // Maps each name from a direct <type> or <enum> child with a non-blank name attribute
            // to the file that declares it. TryAdd keeps the first file when two files declare the
            // same name.
            Dictionary<string, Module> declaredIn = new Dictionary<string, Module>(StringComparer.Ordinal);
            foreach (Module native in natives)
                foreach (MarkupElement child in native.Root?.ChildElements ?? Enumerable.Empty<MarkupElement>())
                    if (child.Name is "type" or "enum" && child.GetAttributeValue("name") is { } name && name.Trim() is { Length: > 0 } trimmed)
                        declaredIn.TryAdd(trimmed, native);
            List<Module> ordered = new List<Module>();
            HashSet<Module> visiting = new HashSet<Module>();
            // A depth-first visit. A module depends on the file that declares any trimmed value of
            // its root attributes, and that file is appended first. For example, if A's root has
            // an attribute whose value is Shape and B declares Shape, then Visit(A) visits B first
            // and the order becomes [B, A]. Reaching a module that is already on the visiting path
            // returns at once, so a cycle is cut instead of looping.
            void Visit(Module module)
            {
                if (ordered.Contains(module) || !visiting.Add(module)) return;
                foreach (MarkupAttribute attribute in module.Root?.Attributes ?? Enumerable.Empty<MarkupAttribute>())
                    if (attribute.Value?.Value is { } baseName
                        && declaredIn.TryGetValue(baseName.Trim(), out Module dependency) && dependency != module)
                        Visit(dependency);
                visiting.Remove(module);
                ordered.Add(module);
            }
            // The ordered.Contains check adds each native exactly once. Input order is kept except
            // where a base has to move ahead of a file that uses it.
            foreach (Module native in natives) Visit(native);
            return ordered;
        }

        /// <summary>
        /// A custom type's factory runs as a lambda with value in its own scope; the factories currently running
        /// are kept with the value they're running on, so the same value can't be checked by the same factory again.
        /// </summary>
        internal object RunFactory(RefinedType type, object value)
        {
        // If this type's factory is already running anywhere in the stack on a value that is
        // StrictEquals to this one, running it again would repeat without end, so a Type error is
        // thrown.
        if (factoryInputs.Any(f => ReferenceEquals(f.Type, type) && Values.StrictEquals(f.Value, value)))
            throw new KScriptException(TypeFactory.CallsItself(type.Name), "Type");
        // Each run gets a fresh scope under the type's closure, with the value bound as "value".
        Scope scope = new Scope(type.Closure);
        scope.Declare("value", value);
        // The pair is pushed here and popped in the finally, so the stack follows the nesting even
        // when the factory throws.
        factoryInputs.Add((type, value));
        try
        {
            object outcome = EvaluateText(type.Factory, scope, type.Module);
            // When the factory text evaluates to a lambda, the lambda is called with the value as
            // its single argument. A lambda with any other parameter count is a Syntax error. Any
            // result that isn't a lambda is returned as it is.
            if (Values.Unwrap(outcome) is Lambda lambda)
            {
                if (lambda.Parameters.Count != 1)
                    throw new KScriptException("A factory takes one parameter, the value being made: factory(label) => try each $label |> NumberEntry, MultiplierEntry.", "Syntax");
                outcome = Call(lambda, new[] { value }, null, scope, type.Module);
            }
            return outcome;
        } finally { factoryInputs.RemoveAt(factoryInputs.Count - 1); }
        }

        /// <summary>Is the check of <paramref name="value"/> under its parent already being done by this factory?</summary>
        internal bool FactoryChecked(RefinedType parent, object value)
        {
            // Only the innermost running factory counts. For example, while the factory of Price
            // is running on 5, FactoryChecked(Price, 5) is true, but FactoryChecked(Amount, 5) is
            // false.
            if (parent == null || factoryInputs.Count == 0) return false;
            (RefinedType Type, object Value) current = factoryInputs[^1];
            return ReferenceEquals(current.Type, parent) && Values.StrictEquals(current.Value, Values.Unwrap(value));
        }

        /// <summary>Project extension scripts keyed by project root; the shared interpreter loads each once.</summary>
        private readonly Dictionary<string, ProjectExtensionSet> projectExtensions = new Dictionary<string, ProjectExtensionSet>(StringComparer.Ordinal);
        /// <summary>
        /// The project root found for each searched directory, or null when none was found.
        /// </summary>
        private readonly Dictionary<string, string> projectFiles = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The stack of (type, value) pairs for factories that are running now, with the innermost
        /// pair last.
        /// </summary>
        private readonly List<(RefinedType Type, object Value)> factoryInputs = new List<(RefinedType, object)>();
        /// <summary>Loaded modules keyed by full path, so a script imported twice (or imported chains) share one instance.</summary>
        private readonly Dictionary<string, Module> modulesByPath = new Dictionary<string, Module>(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        /// <summary>Paths currently being loaded, to report an import loop instead of recursing forever.</summary>
        private readonly HashSet<string> loading = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Threads started by spawn.</summary>
        private readonly List<Thread> spawned = new List<Thread>();
        /// <summary>Depth of nested calls on this thread.</summary>
        private readonly ThreadLocal<StrongBox<int>> callDepth = new ThreadLocal<StrongBox<int>>(() => new StrongBox<int>());
        /// <summary>An identity for this interpreter.</summary>
        private readonly int id = Interlocked.Increment(ref interpreters);

        /// <summary>
        /// A static counter shared by every interpreter. Interlocked.Increment gives each instance
        /// a distinct id even when they are built on different threads.
        /// </summary>
        private static int interpreters;
        [ThreadStatic] private static int depthOwner;
        [ThreadStatic] private static StrongBox<int> depthBox;
        internal long steps;
        internal long stepStop;
        private System.Collections.Generic.KeyValuePair<string, string>[] processEnvironment;
        private long stepDue = 1024;
        internal long stepLimit = long.MaxValue;
        private ElementDefinition componentElement;
        private readonly ThreadLocal<DebugStack> debugStack = new ThreadLocal<DebugStack>();
        /// <summary>
        /// The construction time of this interpreter, in UTC.
        /// </summary>
        private readonly DateTime started = DateTime.UtcNow;

        /// <summary>The project files found (or not found), keyed by the directory they were looked for in.</summary>
        private readonly Dictionary<string, List<string>> projectModelFiles = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>The statement site for each call node.</summary>
        private readonly ConditionalWeakTable<CallNode, StatementSite> statementElements = new ConditionalWeakTable<CallNode, StatementSite>();
        /// <summary>The cast description per cast node, built the first time that cast runs.</summary>
        private readonly ConditionalWeakTable<CastNode, CastSite> castSites = new ConditionalWeakTable<CastNode, CastSite>();
        /// <summary>
        /// Like the two tables above, a ConditionalWeakTable keeps an entry only while its key
        /// object is alive, so cached data for discarded nodes or regex values goes away with them.
        /// </summary>
        private readonly ConditionalWeakTable<RegexValue, RecentMatch> textMatches = new ConditionalWeakTable<RegexValue, RecentMatch>();
        internal const long StepBatch = 1024 * 1024;
        private const int RunStackSize = 256 * 1024 * 1024;

        [ThreadStatic] private static bool onRunThread;
        [ThreadStatic] private static BlockingCollection<Action> startingThread;

        private const int MaxRepeatedLength = 100_000_000;
        private const int MaxJoinedItems = 50_000_000;
        internal const int MaxCachedTextLength = 256;
        [ThreadStatic] internal static ControlSignal Pending;

        public Module Load(string path)
        {
            // The path is made absolute so that the cache lookup and any error use the same full
            // path.
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new KScriptException("There is no script at " + path + ".", "FileNotFound") { File = full };
            // Timings.Phase may return null, hence the ?.Leave, which is in a finally so the phase
            // closes even when the read throws.
            TimingFrame readFrame = Timings.Phase("read", full);
            string text;
            try { text = File.ReadAllText(full); }
            finally { readFrame?.Leave(); }
            // The cache is given the path and the text just read. On a hit, its parsed source and
            // document are reused and only the loading steps run again.
            ScriptCache.Entry cached = Options.Scripts?.Get(full, text);
            if (cached != null) return LoadParsed(cached.Source, cached.Document, full, cached);
            Module module = LoadText(text, full);
            // A new module is added to the cache only after LoadText succeeds, because a failed
            // load throws before this line.
            Options.Scripts?.Add(full, text, module);
            return module;
        }

        public Module LoadText(string text, string path = null)
        {
            SourceText source = new SourceText(text);
            TimingFrame parseFrame = Timings.Phase("parse", path);
            MarkupDocument document;
            try { document = MarkupParser.Parse(source, DocumentKind.Script, path); }
            finally { parseFrame?.Leave(); }
            return LoadParsed(source, document, path, null);
        }

        private Module LoadParsed(SourceText source, MarkupDocument document, string path,
            ScriptCache.Entry shared)
        {
            Module module = new Module(this, path, source, document);
            // A cached entry's parse, template, spelling and content caches are attached to the
            // new module rather than rebuilt.
            if (shared != null)
            {
                module.ParseCache = shared.ParseCache;
                module.TemplateCache = shared.TemplateCache;
                module.OldSpellingCache = shared.OldSpellingCache;
                module.ContentCache = shared.ContentCache;
            }
            DependencyTrace.Loaded(module);
            // The path stays in loading while its imports resolve. The finally removes it even
            // when loading fails, so a failed script isn't later taken for a circular import.
            if (module.Path != null) loading.Add(module.Path);
            try
            {
                // The first error diagnostic stops the load and is reported at the start of its
                // span.
                Diagnostic error = document.Diagnostics.FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error);
                if (error != null) throw Located(new KScriptException(error.Message, "Syntax"), module, error.Span.Start);
                // Exactly one root element is allowed. An empty document is reported at offset 0,
                // and a second root at that second root's start.
                List<MarkupElement> roots = document.RootElements.ToList();
                if (roots.Count == 0) throw Located(new KScriptException("The script is empty. A script starts with <kscript> and ends with </kscript>.", "Syntax"), module, 0);
                if (roots.Count > 1) throw Located(new KScriptException("A script has one root element, but this one has <" + roots[0].Name + "> and then <" + roots[1].Name + ">. Put everything inside <kscript>.", "Syntax"), module, roots[1].Span.Start);
                MarkupElement root = roots[0];
                module.Root = root;
                // A package root is itself a KScript.* element and is its own main element.
                if (root.Name.StartsWith("KScript.", StringComparison.Ordinal))
                {
                    module.IsPackageRoot = true;
                    module.MainElement = root;
                }
                else
                {
                    // A root with exactly one child element whose name starts with an uppercase letter uses that
                    // child as its main element; otherwise the root has to be <kscript>.
                    List<MarkupElement> topUpperElements = root.ChildElements.Where(e => char.IsUpper(e.Name[0])).Take(2).ToList();
                    // Take(2) is enough to tell one uppercase child from several. With a root
                    // <app> holding only <Window>, Window becomes the main element and the root
                    // name doesn't matter. With <Window> and <Dialog>, the root has to be
                    // <kscript>.
                    if (topUpperElements is [{ } upper])
                        module.MainElement = upper;
                    else if (root.Name != "kscript")
                        throw Located(new KScriptException("A script starts with <kscript>, not <" + root.Name + ">.", "Syntax"), module, root.Span.Start);
                }
                // Imports are resolved before the checks run. This may load other scripts
                // recursively while this path is still marked as loading.
                TimingFrame frame = Timings.Phase("imports", path);
                try { ResolveImports(module); }
                finally { frame?.Leave(); }
                frame = Timings.Phase("check", path);
                try { CheckElement(module, root, true); CheckStrict(module); }
                finally { frame?.Leave(); }
                // The module is registered only after every check has passed, so a script that
                // fails never enters modulesByPath.
                if (module.Path != null) modulesByPath[module.Path] = module;
                return module;
            }
            finally
            {
                if (module.Path != null) loading.Remove(module.Path);
            }
        }

        /// <summary>The <code>&lt;strict/&gt;</code> switch: where it sits, and that no variable is ever left to be guessed.</summary>
        private static void CheckStrict(Module module)
        {
            // Each strict element must be a direct child of the root, and only import, strict,
            // layout, serve or kscript siblings may come before it. The message is worded for code
            // syntax or markup syntax.
            foreach (MarkupElement element in module.Document.DescendantElements().Where(e => e.Name is "strict" or "Strict"))
                if (element.Parent != module.Root || !module.Root.ChildElements.TakeWhile(c => c != element).All(c => c.Name is "import" or "strict" or "layout" or "serve" or "kscript"))
                    throw Located(new KScriptException(module.IsCode ? "strict goes at the top of the file, before anything but imports." : "<strict /> goes at the top of <kscript>, before anything but <import>.", "Syntax"), module, element.Span.Start);
            // Strict type problems are all described in one error, which is located at the first
            // problem.
            IReadOnlyList<StrictProblem> problems = StrictTypes.Problems(module);
            if (problems.Count > 0) throw Located(new KScriptException(StrictTypes.Describe(problems), "Type"), module, problems[0].Offset);
        }

        internal IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> ProcessEnvironment()
        {
            // The snapshot is kept only when Options.ShortLived is set. Otherwise each call reads
            // the environment again and returns a new array.
            if (processEnvironment != null) return processEnvironment;
            List<System.Collections.Generic.KeyValuePair<string, string>> values = new List<System.Collections.Generic.KeyValuePair<string, string>>();
            foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                values.Add(new System.Collections.Generic.KeyValuePair<string, string>((string)entry.Key, (string)entry.Value));
            System.Collections.Generic.KeyValuePair<string, string>[] snapshot = values.ToArray();
            if (Options.ShortLived) processEnvironment = snapshot;
            return snapshot;
        }

        private void AddPackage(Module module, KScriptPackage package, string alias)
        {
            // The alias is registered on every call, even when the package is already attached.
            if (alias != null) module.Aliases[alias] = new ImportNamespace(alias, package);
            if (!module.packages.Contains(package))
            {
                // The package is added before its requirements are walked. Two packages that
                // require each other therefore stop at the Contains check instead of recursing.
                module.packages.Add(package);
                // A package's own required packages are brought in with it.
                foreach (string name in package.Requires)
                {
                    KScriptPackage other = Packages.Get(name);
                    // A required package missing from the registry is an Import error, named after
                    // the package that needs it.
                    if (other == null) throw new KScriptException(package.Name + " needs " + name + ", which isn't installed.", "Import");
                AddPackage(module, other, null);
                }
                module.Tables = module.Tables.With(package, false);
                // A module that has already run also gets the package's sources, declared in the
                // scope just above its globals.
                if (module.HasRun)
                {
                    Scope scope = module.Globals?.Parent;
                    if (scope != null) DeclarePackageSources(module, package, scope);
                }
            }
            // A plain, unaliased import (and KScript.Core always) makes a package's commands usable unqualified;
            // a package imported as=... is used through that alias instead.
            if (alias == null || package == Packages.Core)
                if (module.UnqualifiedCommandPackages.Add(package))
                    module.Tables = module.Tables.With(package, true);
        }

        private void ResolveImports(Module module)
        {
            // KScript.Core is always there; the default packages too, except in a package's own source.
            AddPackage(module, Packages.Core, null);
            // Package sources get only KScript.Core. Every other script also gets
            // Options.DefaultPackages.
            foreach (string name in PackageSource.IsSource(module.Path) ? Enumerable.Empty<string>() : Options.DefaultPackages)
                AddPackage(module, GetPackage(name, module, null), null);
            // A KScript.-prefixed element brings in the package that has an element of its bare name, so it needs no import.
            foreach (MarkupElement element in module.Document.DescendantElements().Where(e => e.Name.StartsWith("KScript.", StringComparison.Ordinal)))
            {
                // Removes the 8-character "KScript." prefix, so "KScript.Chart" becomes "Chart".
                // The first package from LoadAll that has an element with that name is used.
                string bare = element.Name[8..];
                KScriptPackage implied = Packages.LoadAll().FirstOrDefault(p => p.Elements.ContainsKey(bare));
                if (implied == null) throw Located(new KScriptException("No KScript package has an element called <" + bare + ">, so <" + element.Name + "> can't be used." + SuggestElement(bare, Packages.LoadAll().SelectMany(p => p.Elements.Keys)), "Import"), module, element.NameSpan.Start);
                AddPackage(module, implied, null);
            }
            foreach (MarkupElement import in module.Root.ChildElements.Where(e => e.Name == "import"))
            {
                string name = import.GetAttributeValue("package");
                string alias = import.GetAttributeValue("as");
                // An alias has to be a non-empty identifier: a valid first character, followed
                // only by identifier characters.
                if (alias != null && (alias.Length == 0 || !Lexer.IsIdentStart(alias[0]) || !alias.All(Lexer.IsIdentChar)))
                    throw Located(new KScriptException("as=\"" + alias + "\" isn't a name. Use letters, digits and _, such as as=\"math\".", "Import"), module, import.GetAttribute("as").Span.Start);
                // A package attribute wins over a path attribute. An import with neither is
                // skipped here.
                if (name != null) AddPackage(module, GetPackage(name, module, import), alias);
                else if (import.GetAttributeValue("path") is { } path)
                {
                    // The imported script is loaded and checked but not run here. It is recorded
                    // against its import element.
                    Module loaded = LoadImport(path, module, import);
                    module.ScriptImports[import] = loaded;
                    if (alias is not null) module.Aliases[alias] = new ImportNamespace(alias, loaded);
                }
            }
            // Any import element that isn't a direct child of the root is an error. The first one
            // found is thrown.
            foreach (MarkupElement misplaced in module.Document.DescendantElements().Where(e => e.Name is "import" or "Import" && e.Parent != module.Root))
                throw Located(new KScriptException(module.Document.Syntax == SourceSyntax.Code ? "import goes at the top level of the file, not inside a block, before anything that uses it." : "<import> must be a direct child of <kscript>, before anything that uses it.", "Import"), module, misplaced.Span.Start);
        }

        /// <summary>Create a module that has no markup of its own, with the core, default and given packages imported.</summary>
        public Module CreateModule(string path, IEnumerable<string> packages = null)
        {
            SourceText source = new SourceText(string.Empty);
            // HasRun is true from the start, so AddPackage declares package sources for every
            // package added below.
            Module module = new Module(this, path, source, MarkupParser.Parse(source, DocumentKind.Template, true)) { HasRun = true };
            ConfigValue.PrepareProject(Host, module.Directory);
            module.ProjectExtensions = ProjectExtensionsFor(module);
            // Globals sits in a scope under the native scope. That middle scope is Globals.Parent,
            // where AddPackage declares package sources.
            module.Globals = new Scope(new Scope(module.ProjectExtensions?.NativeScope));
            AddPackage(module, Packages.Core, null);
            // Unlike ResolveImports, the default packages are added here whatever the path is,
            // followed by the packages that were asked for.
            foreach (string name in Options.DefaultPackages.Concat(packages ?? Enumerable.Empty<string>()))
                AddPackage(module, GetPackage(name, module, null), null);
            return module;
        }

        public void ImportPackage(Module module, string packageName, string alias = null)
        {
            // The alias is checked before the package is looked up, so a bad alias fails even when
            // the package exists.
            CheckAlias(alias);
            AddPackage(module, GetPackage(packageName, module, null), alias);
        }

        /// <summary>
        /// Load another script and bring its exports in: as a namespace when alias=... is given, otherwise into
        /// the given scope (all of them, or only the given names).
        /// </summary>
        public void ImportScript(Module module, string path, Scope scope, string alias = null, string names = null)
        {
            CheckAlias(alias);
            // Path.GetFullPath resolves a relative path against the process's current directory,
            // not against the module's directory.
            string full = Path.GetFullPath(path);
            if (!modulesByPath.TryGetValue(full, out Module other))
            {
                if (!File.Exists(full)) throw new KScriptException("There is no script at " + path + ".", "FileNotFound") { File = full };
                other = Load(full);
            }
            // The imported script runs before its exports are read.
            RunModule(other);
            Extensions.Import(module, other);
            // With an alias, the exports are reached through a namespace. Otherwise they are
            // declared into the given scope, limited to the given names when there are any.
            if (alias is not null) module.Aliases[alias] = new ImportNamespace(alias, other);
            else DeclareExports(other, names, scope);
        }

        private static void CheckAlias(string alias)
        {
            if (alias != null && (alias.Length == 0 || !Lexer.IsIdentStart(alias[0]) || !alias.All(Lexer.IsIdentChar)))
                throw new KScriptException("as=\"" + alias + "\" isn't a name. Use letters, digits and _, such as as=\"math\".", "Import");
        }

        private KScriptPackage GetPackage(string name, Module module, MarkupElement import)
        {
            KScriptPackage package = Packages.Get(name);
            if (package != null) return package;
            // The error points at the package attribute's value, or at offset 0 when there is no
            // import element.
            int offset = import?.GetAttribute("package")?.Value?.SourceSpan.Start ?? 0;
            // A name the registry knows but hasn't installed gets its own message. Any other name
            // gets the closest spelling, if one is close enough, and a list of every installed
            // package except KScript.Core.
            if (Packages.IsKnown(name)) throw Located(new KScriptException(PackageRegistry.Normalise(name) + " isn't installed in this copy of kscript."), module, offset);
            string suggestion = Spelling.Closest(PackageRegistry.Normalise(name), Packages.Names);
            throw Located(new KScriptException("There is no package called " + name + "." + (suggestion != null ? " Did you mean " + suggestion + "?" : string.Empty) + " Packages: " + string.Join(", ", Packages.Names.Where(n => n != "KScript.Core")) + "."), module, offset);
        }

        private Module LoadImport(string src, Module from, MarkupElement import)
        {
            // A path import is resolved against the importing module's directory.
            string full = Path.GetFullPath(Path.Combine(from.Directory, src));
            int offset = import.GetAttribute("path")?.Value?.SourceSpan.Start ?? import.Span.Start;
            // A script still being loaded isn't in modulesByPath yet, because it is added only at
            // the end of LoadParsed. Checking loading first is what catches A importing B
            // importing A.
            if (loading.Contains(full)) throw Located(new KScriptException(src + " imports this script back (directly or through other scripts). Imports can't go round in a circle."), from, offset);
            if (modulesByPath.TryGetValue(full, out Module existing)) return existing; // Imported more than once: share the one that's already loaded.
            if (!File.Exists(full)) throw Located(new KScriptException("There is no script at " + src + " (looked for " + full + ")."), from, offset);
            // The file type is checked only for scripts not loaded before. Only .kscript and
            // .ks.xml files pass.
            if (!full.EndsWith(".kscript", StringComparison.OrdinalIgnoreCase) && !full.EndsWith(".ks.xml", StringComparison.OrdinalIgnoreCase))
                throw Located(new KScriptException(src + " isn't a script, so it can't be imported. A script is a .kscript or .ks.xml file."), from, offset);
            return Load(full);
        }

        private static KScript.Syntax.Wording SuggestElement(string name, IEnumerable<string> names)
        {
            // When no name is close enough, the result is null, and the message it is appended to
            // stays unchanged.
            string suggestion = Spelling.Closest(name, names);
            return suggestion == null ? null : " Did you mean <" + suggestion + ">?";
        }
    }
}
