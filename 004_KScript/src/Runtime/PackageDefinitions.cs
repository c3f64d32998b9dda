using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KScript.Metadata;
using KScript.Projects;

namespace KScript.Runtime;

/// <summary>
/// A variable a package makes reachable by name in any template: <c>{{ @x }}</c> and <c>@x</c> both
/// call it with no arguments, and no element is needed to use it - which is what tells it apart from a
/// <see cref="CommandDefinition"/>.
/// </summary>
public sealed class VariableDefinition
{
    internal VariableDefinition(string name, string type, string description,
                                Func<Interpreter, Module, object> value, KScriptPackage package)
    {
        Name = name;
        Type = type;
        Description = description;
        Value = value;
        Package = package;
    }

    public string Name { get; }
    public string Type { get; }
    public string Description { get; }
    public Func<Interpreter, Module, object> Value { get; }
    public KScriptPackage Package { get; }

    public IReadOnlyList<ValueFieldInfo> Fields { get; private set; } = Array.Empty<ValueFieldInfo>();

    /// <summary>The fields a value of <see cref="Type"/> holds, in the order given - see <see cref="Fields"/>.</summary>
    public VariableDefinition WithFields(params (string Name, string Type, string Description)[] fields)
    {
        // Each call replaces the whole field list. Every field records this variable's Type as its
        // receiver and the owning package's name.
        Fields = fields.Select(f => new ValueFieldInfo(Type, f.Name, f.Type, f.Description) { Package = Package.Name }).ToList();
        return this;
    }
}

/// <summary>The text of a source file a package ships inside the assembly.</summary>
public sealed class PackageSource
{
    public PackageSource(string package, string fileName, string text, bool replaceable = false)
    {
        Package = package;
        Replaceable = replaceable;
        FileName = fileName;
        // Line endings are normalised to LF; a null text stays null.
        Text = text?.Replace("\r\n", "\n");
        // A virtual location, Root/package/fileName; nothing is written there. At matches against
        // this exact string.
        Path = System.IO.Path.Combine(Root, package, fileName);
    }

    /// <summary>Where compiled-in package sources pretend to live, so they can be told apart from a file.</summary>
    public static readonly string Root = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kscript-package-sources"));

    public string Package { get; }
    public string FileName { get; }
    public string Text { get; }

    /// <summary>
    /// The project can override this source with a model file of the same name.
    /// </summary>
    public bool Replaceable { get; }

    public string Path { get; }

    /// <summary>
    /// The trailing separator stops a sibling directory whose name merely begins with Root from
    /// counting as a source. The comparison is ordinal and case-sensitive, and a null path gives
    /// false.
    /// </summary>
    public static bool IsSource(string path) => path != null && path.StartsWith(Root + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal);

    public string Name => ProjectConfig.ScriptName(FileName);

    /// <summary>Writable project copy of a replaceable source if the project overrides the built-in file.</summary>
    public string ProjectCopy(string directory)
    {
        // Null when no directory is given or no project config is found from it.
        ProjectConfig project = directory == null ? null : ProjectConfig.FindAndLoad(directory);
        return project == null ? null : ProjectCopy(project.ModelFiles());
    }

    /// <summary>Writable project copy using already discovered model files.</summary>
    public string ProjectCopy(IEnumerable<string> modelFiles)
    {
        // A non-replaceable source never yields a project copy, whatever model files exist.
        if (!Replaceable)
            return null;
        string projectPath = ProjectConfig.ModelFileFor(modelFiles, Name);
        return projectPath == null ? null : System.IO.Path.GetFullPath(projectPath);
    }

    /// <summary>
    /// Returns null for any path outside Root, and the first shipped source whose Path matches
    /// exactly.
    /// </summary>
    public static PackageSource At(string path, IEnumerable<KScriptPackage> packages)
        => IsSource(path) ? packages.SelectMany(p => p.Sources).FirstOrDefault(s => string.Equals(s.Path, path, StringComparison.Ordinal)) : null;
}

/// <summary>PackageSource.IsSource, called on the path: module.Path.IsSource().</summary>
public static class PackageSourcePaths
{
    public static bool IsSource(this string path) => PackageSource.IsSource(path);
}

/// <summary>
/// Everything one package hands the interpreter: its elements, commands, methods, fields, variables,
/// echo formats and log providers, the packages it <see cref="Requires"/>, and any source text it ships.
///
/// A package is declared by overriding <see cref="Register"/> and using the <see cref="PackageBuilder"/>
/// it passes.
/// </summary>
public abstract class KScriptPackage
{
    readonly object gate = new();
    readonly Dictionary<string, ElementDefinition> elements = new(StringComparer.Ordinal);
    readonly Dictionary<string, CommandDefinition> commands = new(StringComparer.Ordinal);
    readonly List<MethodDefinition> methods = new();
    readonly List<ValueFieldDefinition> fields = new();
    readonly Dictionary<string, VariableDefinition> variables = new(StringComparer.Ordinal);
    /// <summary>
    /// Echo formats and log providers are looked up case-insensitively; the other dictionaries are
    /// ordinal.
    /// </summary>
    readonly Dictionary<string, EchoFormatter> echoFormats = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> requires = new();
    readonly List<PackageSource> sources = new();
    readonly Dictionary<string, LogProviderType> logProviders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The package's #Requires id, e.g. "KScript.SFtp".</summary>
    public abstract string Name { get; }

    /// <summary>What the package is for, in one or two sentences.</summary>
    public abstract string Description { get; }

    /// <summary>Name without the KScript. prefix, for showing a Requires id to a person.</summary>
    public string ShortName => Name.StartsWith("KScript.", StringComparison.Ordinal) ? Name[8..] : Name;

    public IReadOnlyDictionary<string, ElementDefinition> Elements { get { EnsureRegistered(); return elements; } }
    public IReadOnlyDictionary<string, CommandDefinition> Commands { get { EnsureRegistered(); return commands; } }
    public IReadOnlyList<MethodDefinition> Methods { get { EnsureRegistered(); return methods; } }
    public IReadOnlyList<ValueFieldDefinition> Fields { get { EnsureRegistered(); return fields; } }
    public IReadOnlyDictionary<string, VariableDefinition> Variables { get { EnsureRegistered(); return variables; } }
    public IReadOnlyDictionary<string, EchoFormatter> EchoFormats { get { EnsureRegistered(); return echoFormats; } }
    public IReadOnlyDictionary<string, LogProviderType> LogProviders { get { EnsureRegistered(); return logProviders; } }
    public IReadOnlyList<string> Requires { get { EnsureRegistered(); return requires; } }
    public IReadOnlyList<PackageSource> Sources { get { EnsureRegistered(); return sources; } }

    internal void EnsureRegistered()
    {
        // Fast path without the lock once registration has finished; until then every caller falls
        // through and takes the gate.
        if (registered)
            return;
        lock (gate)
        {
            // Checked again inside the lock because another thread may have completed Register
            // while this one was waiting for the gate.
            if (registered)
                return;
            try
            {
                Register(new PackageBuilder(this));
                // Set before the convention check, so that if the check reads Elements or another
                // property, EnsureRegistered returns at once on this thread (the lock is
                // reentrant) instead of running Register again.
                registered = true;
                Conventions.Enforce(Conventions.Together([this]));
            }
            catch
            {
                registered = false;
                elements.Clear();
                commands.Clear();
                methods.Clear();
                fields.Clear();
                variables.Clear();
                echoFormats.Clear();
                requires.Clear();
                sources.Clear();
                logProviders.Clear();
                throw;
            }
        }
    }

    bool registered;

    protected abstract void Register(PackageBuilder package);

    public override string ToString() => Name;

    /// <summary>What one package may say, and only through this: its elements, commands and methods, the echo formats, and the package it depends on.</summary>
    public sealed class PackageBuilder
    {
        readonly KScriptPackage package;

        internal PackageBuilder(KScriptPackage package) => this.package = package;

        /// <summary>The name of the package being built.</summary>
        public string Name => package.Name;

        /// <summary>The methods registered so far, in registration order.</summary>
        public IEnumerable<CallableInfo> Methods => package.methods.Select(m => m.Info);

        /// <summary>Registers an element and returns its definition.</summary>
        public ElementDefinition Element(ElementInfo info, ElementHandler handler, bool ownsContent = false, bool hoisted = false)
        {
            // Both checks run before anything is stored, so a rejected element leaves the package
            // unchanged.
            Conventions.Enforce(Conventions.Element(package.Name, info));
            if (package.elements.ContainsKey(info.Name))
                throw new ConventionException($"{package.Name} registers element '{info.Name}' twice: a package has each element once.");
            info.Package = package.Name;
            var def = new ElementDefinition(info, handler, package) { OwnsContent = ownsContent, Hoisted = hoisted };
            package.elements[info.Name] = def;
            return def;
        }

        /// <summary>Registers a command: <c>@Name</c> called directly, one name, one method.</summary>
        public CommandDefinition Command(string name, string parameters, string description, string returns, CommandHandler handler, string example = null)
            => Command(new CallableInfo(CallableKind.Command, name, description, new[] { Signature.Parse(parameters) })
            {
                ReturnType = returns,
                Example = example
            }, handler);

        public CommandDefinition Command(CallableInfo info, CommandHandler handler)
        {
            Conventions.Enforce(Conventions.Callable(package.Name, info));
            if (package.commands.ContainsKey(info.Name))
                throw new ConventionException($"{package.Name} registers command '@{info.Name}' twice: a package has each command once.");
            info.Package = package.Name;
            var def = new CommandDefinition(info, handler, package);
            package.commands[info.Name] = def;
            return def;
        }

        /// <summary>
        /// Registers a native type under this package, unless it already names one, and lets it register its members.
        /// </summary>
        public void NativeType(NativeType type)
        {
            // Keeps a package name the type already carries and fills it in only when it is null.
            type.Package ??= package.Name;
            // The type is registered globally before its members, so Members runs with the type
            // already known to the registry.
            NativeTypeRegistry.Register(type);
            type.Members(this);
        }

        /// <summary>
        /// Methods may be registered more than once for the same receiver and name; this returns
        /// the latest one.
        /// </summary>
        internal MethodDefinition Registered(string receiver, string name)
            => package.methods.LastOrDefault(m => m.Receiver == receiver && m.Name == name);

        /// <summary>Registers a method of a value's type, callable on any value of that type.</summary>
        public MethodDefinition Method(string receiver, string name, string parameters, string description, string returns, MethodHandler handler)
        {
            var info = new CallableInfo(CallableKind.Method, name, description, new[] { Signature.Parse(parameters) }) { ReceiverType = receiver, ReturnType = returns };
            Conventions.Enforce(Conventions.Callable(package.Name, info));
            info.Package = package.Name;
            var def = new MethodDefinition(info, handler, package);
            package.methods.Add(def);
            return def;
        }

        /// <summary>
        /// Registers a value's field - what a value of this type holds. Without a <see cref="FieldHandler"/>
        /// the value is asked by <see cref="IKObject.TryGetMember"/>.
        /// </summary>
        public ValueFieldDefinition Field(string receiver, string name, string type, string description, FieldHandler handler = null)
        {
            var info = new ValueFieldInfo(receiver, name, type, description) { Package = package.Name };
            Conventions.Enforce(Conventions.Field(package.Name, info));
            // The default handler yields null when the target is not an IKObject or does not have
            // the member. It looks the member up by the field name captured here.
            var def = new ValueFieldDefinition(info, handler ?? ((target, _) => (target as IKObject) is { } o && o.TryGetMember(name, out var value) ? value : null), package);
            package.fields.Add(def);
            return def;
        }

        /// <summary>
        /// Gives a field, command or method its example, under its reference name: <c>Receiver.Field</c>,
        /// <c>@command</c> or <c>Receiver-&gt;Method</c>.
        /// </summary>
        public void Examples(params (string Key, string Example)[] examples)
        {
            foreach (var (key, example) in examples)
            {
                var dot = key.IndexOf('.');
                // A key with a dot after its first character, with no leading "@" and no "->", is
                // a field, e.g. "File.Size". Everything else goes to Find, so "Receiver->Method"
                // still counts as a method even if the receiver contains a dot.
                if (dot > 0 && !key.StartsWith("@", StringComparison.Ordinal) && !key.Contains("->"))
                {
                    // If several fields share a receiver and name, only the first gets the
                    // example.
                    var info = package.fields.FirstOrDefault(f => f.Receiver == key[..dot] && f.Name == key[(dot + 1)..])
                        ?? throw new InvalidOperationException($"{package.Name} has no field {key} to give an example to.");
                    info.Info.Example = example;
                }
                else
                    Find(key, "an example").Example = example;
            }
        }

        /// <summary>
        /// Gives a command or method the shape of what evaluating it produces - <c>number</c>, <c>text[]</c>,
        /// <c>stream</c> - under its reference name, the way <see cref="Examples"/> gives it an example.
        /// </summary>
        public void ResultShapes(params (string Key, string Shape)[] shapes)
        {
            foreach (var (key, shape) in shapes)
                Find(key, "a result shape").ReturnShape = shape;
        }

        /// <summary>
        /// Gives an element, command or method the notes an agent reads about it,
        /// under its reference name - <c>&lt;element&gt;</c>, <c>@command</c> or <c>Receiver-&gt;Method</c>.
        /// </summary>
        public void AgentNotes(params (string Key, AgentNotes Notes)[] notes)
        {
            foreach (var (key, agentNotes) in notes)
            {
                if (key.StartsWith("<", StringComparison.Ordinal) && key.EndsWith(">", StringComparison.Ordinal))
                {
                    // "<Copy>" looks up the element "Copy"; no attribute form is accepted here.
                    var info = package.elements.TryGetValue(key[1..^1], out var def) ? def.Info : null;
                    if (info == null)
                        throw new InvalidOperationException($"{package.Name} has no element {key} to give agent notes to.");
                    info.Agent = agentNotes;
                }
                else
                    Find(key, "agent notes").Agent = agentNotes;
            }
        }

        CallableInfo Find(string key, string what)
        {
            var arrow = key.IndexOf("->", StringComparison.Ordinal);
            // "@" keys look up commands by the rest of the key. "->" keys look up the first method
            // with that receiver and name. Any other key finds nothing and throws below.
            var info = key.StartsWith("@", StringComparison.Ordinal) ? (package.commands.TryGetValue(key[1..], out var then) ? then.Info : null)
                : arrow > 0 ? package.methods.FirstOrDefault(m => m.Receiver == key[..arrow] && m.Name == key[(arrow + 2)..])?.Info
                : null;
            return info ?? throw new InvalidOperationException($"{package.Name} has no command or method {key} to give {what} to.");
        }

        /// <summary>
        /// Marks an element, an element's attribute, a command, a method, or one of their parameters as
        /// deprecated: <c>&lt;Element&gt;</c>, <c>&lt;Element Attribute&gt;</c>, <c>@Name</c>,
        /// <c>Receiver-&gt;Method</c>, <c>@Name(Param)</c>, <c>Receiver-&gt;Method(Param)</c>.
        /// </summary>
        public void Deprecate(string key, string message, string replacement = null)
        {
            var info = new Deprecation(message, replacement);
            string member = null;
            if (key.StartsWith("<", StringComparison.Ordinal) && key.EndsWith(">", StringComparison.Ordinal))
            {
                // <Element Attribute> deprecates an attribute; <Element> the element itself.
                var target = key[1..^1].Trim();
                // The first space splits the element from the attribute, so "<Copy Target>" gives
                // element "Copy" and attribute "Target".
                var space = target.IndexOf(' ');
                var element = space < 0 ? target : target[..space];
                member = space < 0 ? null : target[(space + 1)..].Trim();
                var def = package.elements.TryGetValue(element, out var elDef) ? elDef.Info : null;
                // Reads as: no element, or an attribute was named and the element lacks it.
                if (def == null || member != null && def.GetAttribute(member) is null)
                    throw new InvalidOperationException($"{package.Name} has no element or attribute {key} to deprecate.");
                if (member != null)
                    def.GetAttribute(member)!.Deprecated = info;
                else
                    def.Deprecated = info;
                return;
            }
            var callable = key;
            var open = key.IndexOf('(');
            // "@Name(Param)" or "Receiver->Method(Param)" narrows the deprecation to a parameter.
            // The "(" must not be the first character and the key must end in ")".
            if (open > 0 && key.EndsWith(")", StringComparison.Ordinal))
            {
                callable = key[..open];
                member = key[(open + 1)..^1].Trim();
            }
            var arrow = callable.IndexOf("->", StringComparison.Ordinal);
            var info2 = callable.StartsWith("@", StringComparison.Ordinal) ? (package.commands.TryGetValue(callable[1..], out var then) ? then.Info : null)
                : arrow > 0 ? package.methods.FirstOrDefault(m => m.Receiver == callable[..arrow] && m.Name == callable[(arrow + 2)..])?.Info
                : null;
            if (info2 == null)
                throw new InvalidOperationException($"{package.Name} has no command or method {callable} to deprecate.");
            if (member == null)
                info2.Deprecated = info;
            else
            {
                // Every parameter with that name, in every signature, is marked; it is an error
                // only when none exists.
                var parameters = info2.Signatures.SelectMany(sig => sig.Parameters).Where(p => p.Name == member).ToList();
                if (parameters.Count == 0)
                    throw new InvalidOperationException($"{package.Name}: {callable} has no parameter '{member}' to deprecate.");
                foreach (var param in parameters)
                    param.Deprecated = info;
            }
        }

        /// <summary>Registers a named variable - <c>{{ @name }}</c> and <c>@name</c> call it with no arguments, and no element is needed to use it - under a package.</summary>
        public VariableDefinition Variable(string name, string type, string description, Func<Interpreter, Module, object> value)
        {
            Conventions.Enforce(Conventions.Name(package.Name, "variable", name));
            var def = new VariableDefinition(name, type, description, value, package);
            package.variables[name] = def;
            return def;
        }

        public void EchoFormat(string name, EchoFormatter formatter)
        {
            Conventions.Enforce(Conventions.Name(package.Name, "echo format", name));
            package.echoFormats[name] = formatter;
        }

        /// <summary>Names a log provider type under a package.</summary>
        public void LogProvider(string type, string description, Func<LogProviderContext, ILogProvider> create)
        {
            Conventions.Enforce(Conventions.Name(package.Name, "log provider", type));
            package.logProviders[type] = new LogProviderType(type, description, create, package.Name);
        }

        /// <summary>Declares that this package only works alongside <paramref name="packageName"/>.</summary>
        public void Requires(string packageName) => package.requires.Add(packageName);

        /// <summary>Declares a source file the package ships.</summary>
        public void Source(string fileName, string text, bool replaceable = false) => package.sources.Add(new PackageSource(package.Name, fileName, text, replaceable));
    }
}
