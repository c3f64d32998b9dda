using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using KScript.Runtime.Timing;

namespace KScript.Runtime
{
    /// <summary>
    /// Packages are registered by name, and a name always means exactly one thing.
    ///
    /// Packages are described rather than instantiated. Registering one loads
    /// nothing, except the core package, which every program runs on and which
    /// is instantiated eagerly in the constructor. Everything else is created
    /// from its type name the first time something asks for it, with
    /// <see cref="DynamicDependencyAttribute"/> telling the trimmer that each
    /// built-in package's public parameterless constructor stays.
    /// </summary>
    public sealed class PackageRegistry
    {
        public static PackageRegistry Default => DefaultInstance.Value;

        /// <summary>
        /// Volatile because LoadAll reads and writes it outside the gate, while Register clears it
        /// under the gate.
        /// </summary>
        private volatile bool checkedTogether;
        private sealed class Entry
        {
            public string Name;
            public string TypeName;
            public string Description;
            public KScriptPackage Instance;
            public bool Missing;
        }

        internal PackageTables Tables { get; } = new PackageTables();
        private readonly object gate = new();

        private readonly Dictionary<string, Entry> entries =
            new(StringComparer.OrdinalIgnoreCase);

        public PackageRegistry()
        {
            var frame = Timings.Phase("packages", "KScript.Core");
            try
            {
                Register(new Runtime.CorePackage());
            }
            finally
            {
                // Timings.Phase may return null, so the frame is only closed when one was opened.
                frame?.Leave();
            }
        }

        public KScriptPackage Core => Get("KScript.Core")!;

        public IEnumerable<string> Names
        {
            get
            {
                lock (gate)
                    return entries.Values.Select(e => e.Name).Distinct().ToList();
            }
        }

        /// <summary>The package's description, if it has one.</summary>
        public string? DescriptionOf(string name)
        {
            lock (gate)
                return entries.TryGetValue(Normalise(name), out var existing)
                    ? existing.Description ?? existing.Instance?.Description
                    : null;
        }

        public void Register(string name, string typeName, string? description = null)
        {
            lock (gate)
            {
                // An already-instantiated entry is never replaced.
                if (entries.TryGetValue(name, out var existing) && existing.Instance != null)
                    return;

                entries[name] = new Entry { Name = name, TypeName = typeName, Description = description };
                checkedTogether = false;
            }
        }

        public void Register(KScriptPackage package)
        {
            lock (gate)
            {
                // A package instance always replaces what was registered under its name,
                // instantiated or not.
                entries[package.Name] = new Entry { Name = package.Name, Instance = package, Description = package.Description };
                checkedTogether = false;
            }
        }

        /// <summary>
        /// Accepts names with or without the prefix, trimmed. For example " kscript.io " and "IO"
        /// both become a key that matches "KScript.IO", because the entries dictionary ignores
        /// case.
        /// </summary>
        public static string Normalise(string name)
        {
            name = (name ?? string.Empty).Trim();
            return name.StartsWith("KScript.", StringComparison.OrdinalIgnoreCase)
                ? $"KScript.{name.Substring(8)}"
                : $"KScript.{name}";
        }

        public bool IsKnown(string name)
        {
            lock (gate)
                return entries.ContainsKey(Normalise(name));
        }

        // Built-in packages are instantiated from their type name; a type that cannot be
        // loaded leaves the entry marked missing and the lookup returns null.
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Terminal.TerminalPackage", "KScript.Terminal")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Mathematics.MathPackage", "KScript.Math")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.IO.IOPackage", "KScript.IO")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Net.NetPackage", "KScript.Net")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Markdown.MarkdownPackage", "KScript.Markdown")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Web.WebPackage", "KScript.Web")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Style.StylePackage", "KScript.Style")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Storage.StoragePackage", "KScript.Storage")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Caching.CachePackage", "KScript.Cache")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Data.DataPackage", "KScript.Data")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Queueing.QueuePackage", "KScript.Queue")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Mail.MailPackage", "KScript.Mail")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Http.HttpPackage", "KScript.Http")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Testing.TestPackage", "KScript.Test")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.UI.UIPackage", "KScript.UI")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.AI.AIPackage", "KScript.AI")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Documents.DocumentPackage", "KScript.Document")]
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor, "KScript.Auth.AuthPackage", "KScript.Auth")]
        [UnconditionalSuppressMessage("Trimming", "IL2057", Justification = "Built-in package types are kept by the DynamicDependency attributes above.")]
        [UnconditionalSuppressMessage("Trimming", "IL2072", Justification = "Built-in package types are kept by the DynamicDependency attributes above.")]
        public KScriptPackage? Get(string name)
        {
            Entry? entry;
            lock (gate)
            {
                if (!entries.TryGetValue(Normalise(name), out entry)) return null;
                // Already created, or already known to be unloadable: answer without leaving the
                // lock.
                if (entry.Instance != null || entry.Missing) return entry.Instance;
            }

            KScriptPackage? package = null;
            var frame = Timings.Phase("packages", entry.Name);
            try
            {
                // Type.GetType returns null rather than throwing when the type or its assembly
                // cannot be resolved, and that null marks the entry missing below. In the
                // one-assembly build the named assembly is absent and the type stands in this one.
                var type = Type.GetType(entry.TypeName, throwOnError: false)
                    ?? typeof(PackageRegistry).Assembly.GetType(entry.TypeName.Split(',')[0].Trim());
                if (type != null)
                    package = (KScriptPackage)Activator.CreateInstance(type)!;
            }
            catch (Exception e) when (e is System.IO.FileNotFoundException or System.IO.FileLoadException
                                      or BadImageFormatException or System.Reflection.TargetInvocationException)
            {
                package = null;
            }
            finally
            {
                frame?.Leave();
            }

            // The lock is released while the package is constructed, so two callers can both build
            // an instance. ??= keeps whichever was stored first, and every caller gets that one.
            lock (gate)
            {
                // A failed load is remembered, so later calls return null without trying again. An
                // exception outside the caught kinds escapes before this point and leaves the
                // entry unmarked, so the next call tries again.
                if (package == null)
                    entry.Missing = true;
                else
                    entry.Instance ??= package;
                return entry.Instance;
            }
        }

        public IEnumerable<KScriptPackage> LoadAll()
        {
            // Every registered package is instantiated here, so each Find method loads the whole
            // registry.
            var all = Names.Select(Get).Where(p => p != null).Cast<KScriptPackage>().ToList();
            // The check is a pure function of the registry: enforce it once, not on every
            // call. Any change to the registry invalidates it.
            if (!checkedTogether)
            {
                // The flag is set only after Enforce returns, so if the check throws, the next
                // LoadAll runs it again. Two concurrent first calls may both run the check, which
                // is harmless because it depends only on the registry.
                Conventions.Enforce(Conventions.Together(all));
                checkedTogether = true;
            }
            return all;
        }

        public IEnumerable<KScriptPackage> FindElement(string name, IEnumerable<KScriptPackage>? except = null)
            => LoadAll().Where(p => p.Elements.ContainsKey(name) && (except == null || !except.Contains(p)));

        public IEnumerable<KScriptPackage> FindCommand(string name, IEnumerable<KScriptPackage>? except = null)
            => LoadAll().Where(p => p.Commands.ContainsKey(name) && (except == null || !except.Contains(p)));

        /// <summary>
        /// Matches a method of that name on any receiver.
        /// </summary>
        public IEnumerable<KScriptPackage> FindMethod(string name, IEnumerable<KScriptPackage>? except = null)
            => LoadAll().Where(p => p.Methods.Any(m => m.Name == name) && (except == null || !except.Contains(p)));

        public ValueFieldDefinition? FindField(string receiver, string name)
            => LoadAll().SelectMany(p => p.Fields)
                        .FirstOrDefault(f => f.Receiver == receiver && f.Name == name);

        /// <summary>
        /// The built-in packages bundled with the KScript binary: each one's name, the
        /// assembly-qualified name of its package type, and a short description.
        /// </summary>
        public static readonly IReadOnlyList<(string Name, string TypeName, string Description)> BuiltIn = new[]
        {
            ("KScript.Core", typeof(Runtime.CorePackage).AssemblyQualifiedName!, "The language itself; always imported."),
            ("KScript.Terminal", "KScript.Terminal.TerminalPackage, KScript.Terminal", "Prompts, menus, colours and other terminal input and output."),
            ("KScript.Math", "KScript.Mathematics.MathPackage, KScript.Math", "Square roots, trigonometry, rounding, random numbers and statistics."),
            ("KScript.IO", "KScript.IO.IOPackage, KScript.IO", "Files, folders and paths."),
            ("KScript.Net", "KScript.Net.NetPackage, KScript.Net", "HTTP requests and downloads."),
            ("KScript.Markdown", "KScript.Markdown.MarkdownPackage, KScript.Markdown", "Markdown to HTML."),
            ("KScript.Web", "KScript.Web.WebPackage, KScript.Web", "Web pages run by kscript serve: layouts, components and live blocks."),
            ("KScript.Style", "KScript.Style.StylePackage, KScript.Style", "Stylesheets written in KScript (.ks.css, .ks.scss, .ks.sass), with colour, size and responsive helpers."),
            ("KScript.Storage", "KScript.Storage.StoragePackage, KScript.Storage", "App folders for config, data, cache, state and logs, in the right place on each platform."),
            ("KScript.Document", "KScript.Documents.DocumentPackage, KScript.Document", "Scientific and professional documents (papers, reports, letters, invoices) with LaTeX maths, citations and tables, saved as PDF, Word, LaTeX, Markdown or HTML."),
            ("KScript.Data", "KScript.Data.DataPackage, KScript.Data", "Databases: models, a query builder, transactions and raw SQL, on SQLite, Postgres, MySQL and MariaDB."),
            ("KScript.Cache", "KScript.Caching.CachePackage, KScript.Cache", "A cache of values by key, with time limits: in memory, or in files in the app's cache folder."),
            ("KScript.Queue", "KScript.Queueing.QueuePackage, KScript.Queue", "Queued jobs: job declarations, dispatch, retries with backoff, failed jobs, and the worker that runs them."),
            ("KScript.Mail", "KScript.Mail.MailPackage, KScript.Mail", "Email: @send_mail over SMTP, to the log or to a fake, now or on a queue, with HTML, text or a view, and @fake_mail for tests."),
            ("KScript.Http", "KScript.Http.HttpPackage, KScript.Http", "Routes, controllers and middleware: <KScript.Routes> files served by kscript serve."),
            ("KScript.Auth", "KScript.Auth.AuthPackage, KScript.Auth", "Sign-in for kscript serve apps: users, sessions, the auth and guest middleware, CSRF, password resets and API tokens."),
            ("KScript.Test", "KScript.Testing.TestPackage, KScript.Test", "Tests run by kscript test: <test>, <describe>, <expect>, <capture> and @assert()."),
            ("KScript.UI", "KScript.UI.UIPackage, KScript.UI", "Desktop windows with buttons, text and inputs."),
            ("KScript.AI", "KScript.AI.AIPackage, KScript.AI", "Language models: @llm, @chat and <llm>."),
        };

        /// <summary>
        /// Lazy's default mode runs the factory once, even under concurrent first access, so there
        /// is a single default registry.
        /// </summary>
        private static readonly Lazy<PackageRegistry> DefaultInstance = new(delegate
        {
            var registry = new PackageRegistry();
            // The core package was created in the constructor. If its Name matches "KScript.Core",
            // the Register call for that row returns early and keeps that instance rather than a
            // type-name entry.
            foreach (var (name, typeName, description) in BuiltIn)
                registry.Register(name, typeName, description);
            return registry;
        });
    }

    /// <summary>
    /// The registry's merged lookup tables: elements, commands, methods, fields, variables
    /// and echo formats.
    /// <para>
    /// A shared copy is never edited: <see cref="With"/> returns a new, cached copy with a
    /// package's contributions merged in, so a dictionary handed to a caller is never mutated
    /// underneath it. A private copy made with <see cref="Own"/> is changed in place.
    /// </para></summary>
    sealed class PackageTables
    {
        public readonly Dictionary<string, ElementDefinition> Elements;
        public readonly Dictionary<string, CommandDefinition> Commands;
        public readonly Dictionary<string, MethodDefinition> Methods;
        public readonly Dictionary<string, ValueFieldDefinition> Fields;
        public readonly Dictionary<string, VariableDefinition> Variables;
        public readonly Dictionary<string, EchoFormatter> EchoFormats;
        /// <summary>
        /// Present only on shared copies, and it doubles as the Shared flag. It caches one merged
        /// copy per package and kind for as long as this copy lives.
        /// </summary>
        private readonly ConcurrentDictionary<(KScriptPackage Package, bool Commands), PackageTables>? next;

        public PackageTables() : this(null, shared: true) { }

        private PackageTables(PackageTables? from, bool shared)
        {
            // The copies are new dictionaries, so editing them never touches the source tables.
            // The values themselves are the same objects.
            Elements = from == null ? new(StringComparer.Ordinal) : new(from.Elements, StringComparer.Ordinal);
            Commands = from == null ? new(StringComparer.Ordinal) : new(from.Commands, StringComparer.Ordinal);
            Methods = from == null ? new(StringComparer.Ordinal) : new(from.Methods, StringComparer.Ordinal);
            Fields = from == null ? new(StringComparer.Ordinal) : new(from.Fields, StringComparer.Ordinal);
            Variables = from == null ? new(StringComparer.Ordinal) : new(from.Variables, StringComparer.Ordinal);
            // Echo format names match regardless of case; every other table is case-sensitive.
            EchoFormats = from == null ? new(StringComparer.OrdinalIgnoreCase) : new(from.EchoFormats, StringComparer.OrdinalIgnoreCase);
            if (shared) next = new();
        }

        /// <summary>False for a private copy made with Own, which is changed in place.</summary>
        public bool Shared => next != null;

        /// <summary>A private copy to register into; see <see cref="Shared"/>.</summary>
        public PackageTables Own() => new(this, shared: false);

        /// <summary>The tables with <paramref name="package"/>'s commands (when
        /// <paramref name="commands"/> is true) or other declarations added. For a shared copy
        /// the merged result is memoised per package and kind.</summary>
        public PackageTables With(KScriptPackage package, bool commands)
        {
            if (next == null)
            {
                // A private copy: nobody else holds it, so it is changed in place.
                Add(package, commands);
                return this;
            }

            // A shared copy's tables are never edited, so building a merged copy outside a
            // lock is safe; concurrent lookups may build the same copy and one wins the cache.
            if (next.TryGetValue((package, commands), out var cached)) return cached;
            // The merged copy is itself shared, so later With calls on it are cached too.
            var merged = new PackageTables(this, shared: true);
            merged.Add(package, commands);
            // GetOrAdd returns the stored copy, so a caller whose copy lost the race still gets
            // the same instance as everyone else.
            return next.GetOrAdd((package, commands), merged);
        }

        private void Add(KScriptPackage package, bool commands)
        {
            // The commands kind touches only Commands. The other kind touches every table except
            // Commands.
            if (commands)
            {
                foreach (var c in package.Commands) Commands[c.Key] = c.Value;
                return;
            }

            // A key that is already present is overwritten, so the package merged last wins.
            foreach (var e in package.Elements) Elements[e.Key] = e.Value;
            // Methods and fields are keyed by receiver and name. For example, receiver "text" with
            // name "length" becomes "text:length", so the same name on different receivers does
            // not collide.
            foreach (var m in package.Methods) Methods[m.Receiver + ":" + m.Name] = m;
            foreach (var f in package.Fields) Fields[f.Receiver + ":" + f.Name] = f;
            foreach (var v in package.Variables) Variables[v.Key] = v.Value;
            foreach (var f in package.EchoFormats) EchoFormats[f.Key] = f.Value;
        }
    }
}
