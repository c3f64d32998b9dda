/*
 * Builds an in-memory index of the language from a package registry: elements, commands, methods,
 * type fields, built-in variables, package descriptions, requirements and sources, plus retired
 * and planned entries. The constructor fills these in a fixed order: packages with KScript.Core
 * first, then retired names, then planned DOM entries, then extra variables. Most adds keep the
 * first entry of a name, so that order decides which definition wins a clash. The public members
 * then serve lookups from these dictionaries, and Default lazily builds one shared instance from
 * the default registry.
 */
using KScript.Metadata;
using KScript.Runtime;

namespace KScript.Language.Catalog
{
    public sealed class LanguageCatalog
    {
        /// <summary>
        /// MethodRank returns this rank when a method's receiver is not among the candidates for a
        /// type. MethodsFor drops such methods, while GetMethods only sorts them last.
        /// </summary>
        private const int NoMatch = int.MaxValue;
        private static readonly Lazy<LanguageCatalog> DefaultInstance = new(() => new LanguageCatalog());
        /// <summary>
        /// Shared empty result, so FieldsOf never returns null for an unknown type.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ValueFieldInfo> NoFields = new Dictionary<string, ValueFieldInfo>();
        /// <summary>
        /// Both maps receive every element. The ordinal map can hold names that differ only in
        /// case, while this one keeps the first of them, so GetElement tries an exact match before
        /// falling back here.
        /// </summary>
        private readonly Dictionary<string, ElementInfo> elements = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ElementInfo> exactElements = new(StringComparer.Ordinal);
        private readonly Dictionary<string, RetiredInfo> retiredElements = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RetiredInfo> retiredAttributes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CallableInfo> commands = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RetiredInfo> retiredCommands = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<CallableInfo> methods = [];
        private readonly Dictionary<string, IReadOnlyList<ValueFieldInfo>> variableFields = new(StringComparer.Ordinal);
        private readonly Dictionary<string, (string Type, string Description)> builtInVariables = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> variablePackages = new(StringComparer.Ordinal);
        /// <summary>
        /// Uses the default string comparer, so receiver type names are case-sensitive here, as are
        /// the field names in the inner ordinal maps.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ValueFieldInfo>> typeFields = new();
        private readonly Dictionary<string, string> packages = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Required names are stored already normalised through PackageRegistry.Normalise;
        /// WithRequired walks these lists.
        /// </summary>
        private readonly Dictionary<string, List<string>> packageRequires = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<PackageSource> packageSources = [];

        public LanguageCatalog(PackageRegistry registry)
        {
            // Registry descriptions are stored first. AddPackage then overwrites the entry of each
            // loaded package with that package's own description.
            foreach (var name in registry.Names)
                packages[name] = registry.DescriptionOf(name);
            // Core loads first, then the rest in ordinal name order. Because AddPackage keeps the
            // first element, command, method, field and variable of a name, core definitions win
            // clashes regardless of the order the registry returns.
            foreach (var package in registry.LoadAll().OrderBy(package => package.Name == "KScript.Core" ? 0 : 1).ThenBy(package => package.Name, StringComparer.Ordinal))
                AddPackage(package);
            // Retired names are added after packages so that a name a package still defines is not
            // marked retired. Planned entries follow and can remove a retired command.
            AddRetired();
            AddPlanned();
            AddVariables();
        }

        public IEnumerable<ElementInfo> Elements => exactElements.Values;
        public IEnumerable<CallableInfo> Commands => commands.Values;
        public IEnumerable<CallableInfo> Methods => methods;
        public IEnumerable<string> RetiredElementNames => retiredElements.Keys;
        public IReadOnlyDictionary<string, string> Packages => packages;

        /// <summary>Every source declared in a package definition.</summary>
        public IReadOnlyList<PackageSource> PackageSources => packageSources;

        /// <summary>The sources a package declares.</summary>
        public IEnumerable<PackageSource> SourcesOf(string package) =>
            packageSources.Where(source => string.Equals(source.Package, package, StringComparison.OrdinalIgnoreCase));

        /// <summary>The source declared for a file, when it is one.</summary>
        public PackageSource? SourceAt(string path)
        {
            if (!PackageSource.IsSource(path)) return null;
            return packageSources.FirstOrDefault(source => string.Equals(source.Path, path, StringComparison.Ordinal));
        }

        /// <summary>The catalog with the default package registry, built once.</summary>
        public static LanguageCatalog Default => DefaultInstance.Value;

        /// <summary>
        /// Each call builds a new catalog from the default registry, unlike Default, which is built
        /// once.
        /// </summary>
        public LanguageCatalog() : this(PackageRegistry.Default)
        {
        }

        public ElementInfo? GetElement(string name)
        {
            if (name is null) return null;
            // With both "Foo" and "foo" loaded, GetElement("foo") returns its exact match.
            // GetElement("FOO") falls back to the case-insensitive map, which holds whichever of
            // the two was added first.
            return exactElements.TryGetValue(name, out var exact) ? exact : elements.TryGetValue(name, out var compatible) ? compatible : null;
        }

        public bool IsNameList(string element, string attribute)
        {
            var definition = GetElement(element);
            // A name starting with "KScript." that has no element of its own is retried without
            // the prefix, so "KScript.x" is checked as "x". An unknown element or attribute yields
            // false.
            if (definition is null && element is not null && element.StartsWith("KScript.", StringComparison.Ordinal))
                definition = GetElement(element["KScript.".Length..]);
            return definition?.GetAttribute(attribute)?.IsNameList == true;
        }

        public RetiredInfo? GetRetiredElement(string name) => name is not null && retiredElements.TryGetValue(name, out var retired) ? retired : null;
        public RetiredInfo? GetRetiredAttribute(string name) => name is not null && retiredAttributes.TryGetValue(name, out var retired) ? retired : null;
        /// <summary>
        /// A rename specific to this element takes precedence over a retired attribute recorded
        /// under the bare name.
        /// </summary>
        public RetiredInfo? GetRetiredAttribute(ElementInfo element, string name) => Retired.RenamedAttribute(element, name) ?? GetRetiredAttribute(name);
        public CallableInfo? GetCommand(string name) => name is not null && commands.TryGetValue(name, out var command) ? command : null;
        public RetiredInfo? GetRetiredCommand(string name) => name is not null && retiredCommands.TryGetValue(name, out var retired) ? retired : null;

        /// <summary>
        /// Returns every method of this name, ignoring case, closest receiver first. Methods whose
        /// receiver doesn't fit keep rank NoMatch and sort last rather than being dropped. OrderBy
        /// is stable, so ties keep load order.
        /// </summary>
        public IEnumerable<CallableInfo> GetMethods(string name, string receiverType = "any", ReceiverFacts? facts = null) =>
            methods.Where(method => string.Equals(method.Name, name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(method => MethodRank(method, receiverType, facts));

        public IEnumerable<string> MethodReceivers => methods.Select(method => method.ReceiverType).Distinct(StringComparer.Ordinal);

        /// <summary>All the methods open to a value of the given type, the closest receiver winning for each name.</summary>
        public IEnumerable<CallableInfo> MethodsFor(string receiverType, ReceiverFacts? facts = null) =>
            methods.Select(method => new { Method = method, Rank = MethodRank(method, receiverType, facts) })
                .Where(match => match.Rank < NoMatch)
                .GroupBy(match => match.Method.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.MinBy(match => match.Rank)!.Method);

        private static int MethodRank(CallableInfo method, string receiverType, ReceiverFacts? facts)
        {
            // With no type or "any", methods on "any" rank 0 and all others rank 1, so nothing is
            // excluded.
            if (receiverType is null or "any")
                return method.ReceiverType == "any" ? 0 : 1;
            // Otherwise the rank is the position of the method's receiver in the CandidatesFor
            // sequence. If that sequence yields list then any, a list method ranks 0, an any
            // method ranks 1, and a string method gets NoMatch.
            var depth = 0;
            foreach (var candidate in Metadata.MethodReceivers.CandidatesFor(receiverType, method.Name, facts))
            {
                if (candidate == method.ReceiverType) return depth;
                depth++;
            }
            return NoMatch;
        }

        public IReadOnlyDictionary<string, (string Type, string Description)> BuiltInVariables => builtInVariables;

        /// <summary>
        /// Yields an empty list for a null name or a variable without declared fields.
        /// </summary>
        public IReadOnlyList<ValueFieldInfo> FieldsOfVariable(string name) =>
            name is not null && variableFields.TryGetValue(name, out var fields) ? fields : [];

        /// <summary>The package a built-in variable comes from, when it isn't part of the core.</summary>
        public string? PackageOfVariable(string name) =>
            name is not null && variablePackages.TryGetValue(name, out var package) ? package : null;

        /// <summary>The package registered under a name, ignoring case, or null when there is none.</summary>
        public string? FindPackage(string name)
        {
            // A blank name gives null. Otherwise the normalised name is matched against the keys
            // ignoring case, and the stored spelling of the key is returned.
            if (string.IsNullOrWhiteSpace(name)) return null;
            var full = PackageRegistry.Normalise(name);
            return packages.Keys.FirstOrDefault(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A package and everything it asks for, each once.</summary>
        public IEnumerable<string> WithRequired(string package)
        {
            // Depth-first walk over packageRequires, yielding the given package first. The seen
            // set makes each package appear once and ends cycles: if A requires B and B requires
            // A, the result is A then B. Null entries are skipped, and the walk runs lazily as the
            // result is enumerated.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var stack = new Stack<string>();
            stack.Push(package);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current is null || !seen.Add(current)) continue;
                yield return current;
                if (packageRequires.TryGetValue(current, out var requires))
                    foreach (var required in requires) stack.Push(required);
            }
        }

        public IReadOnlyDictionary<string, ValueFieldInfo> FieldsOf(string type) =>
            type is not null && typeFields.TryGetValue(type, out var fields) ? fields : NoFields;

        public ValueFieldInfo? GetField(string type, string name)
        {
            if (type is null || name is null) return null;
            // Gives null when the type has no field map or the map lacks the name; both lookups
            // are case-sensitive.
            return typeFields.TryGetValue(type, out var fields) && fields.TryGetValue(name, out var field) ? field : null;
        }

        public IEnumerable<ValueFieldInfo> Fields => typeFields.Values.SelectMany(f => f.Values);

        /// <summary>Every type that has methods or fields.</summary>
        public IEnumerable<string> MemberTypes =>
            methods.Where(m => !m.Planned).Select(m => m.ReceiverType)
                .Concat(typeFields.Keys).Distinct(StringComparer.Ordinal);

        public RetiredInfo? GetRetiredMethod(string type, string name) => Runtime.RetiredMembers.Method(type, name);
        public RetiredInfo? GetRetiredMethod(string name)
        {
            // A retired entry is returned only when no method that isn't planned has exactly this
            // name, on any receiver. Otherwise the first match from RetiredMembers.Named is used.
            var exists = methods.Any(m => !m.Planned && m.Name == name);
            return exists ? null : Runtime.RetiredMembers.Named(name).FirstOrDefault();
        }

        private void AddField(ValueFieldInfo field)
        {
            // Creates the per-type map on first use. TryAdd keeps the first field of a name, so a
            // later package, or AddVariables, cannot replace it.
            if (!typeFields.TryGetValue(field.Receiver, out var fields))
                typeFields[field.Receiver] = fields = new(StringComparer.Ordinal);
            fields.TryAdd(field.Name, field);
        }

        private void AddPackage(KScriptPackage package)
        {
            packages[package.Name] = package.Description;
            // Storing normalised names lets WithRequired look each one up again in this
            // dictionary.
            packageRequires[package.Name] = package.Requires.Select(PackageRegistry.Normalise).ToList();
            packageSources.AddRange(package.Sources);
            foreach (var element in package.Elements.Values)
                AddElement(element.Info);
            foreach (var command in package.Commands.Values)
                commands.TryAdd(command.Name, command.Info);
            foreach (var method in package.Methods)
                if (!methods.Any(x => x.Name == method.Name && x.ReceiverType == method.Info.ReceiverType))
                    methods.Add(method.Info);
            foreach (var field in package.Fields)
                AddField(field.Info);
            // A variable's type, fields and package all come from the first package that declares
            // it. Only packages other than core are recorded, so PackageOfVariable returns null
            // for core variables.
            foreach (var variable in package.Variables.Values)
                if (!builtInVariables.ContainsKey(variable.Name))
                {
                    builtInVariables[variable.Name] = (variable.Type, variable.Description);
                    if (variable.Fields.Count > 0) variableFields[variable.Name] = variable.Fields;
                    if (package.Name != "KScript.Core") variablePackages[variable.Name] = package.Name;
                }
        }

        private void AddRetired()
        {
            // Element names are compared ignoring case, so a loaded element of any casing keeps
            // its name from being marked retired.
            foreach (var item in Retired.Elements)
                if (!elements.ContainsKey(item.Key)) retiredElements[item.Key] = item.Value;
            foreach (var item in Retired.RenamedElements)
                if (!elements.ContainsKey(item.Key)) retiredElements[item.Key] = item.Value;
            // Attributes are recorded unconditionally, without checking whether any element still
            // declares them.
            foreach (var item in Retired.Attributes) retiredAttributes[item.Key] = item.Value;
            foreach (var item in Retired.Commands)
                if (!commands.ContainsKey(item.Key)) retiredCommands[item.Key] = item.Value;
        }

        /// <summary>
        /// Each planned add skips a name that already exists, so a package defining render, on, dom
        /// or one of these element methods keeps its own definition.
        /// </summary>
        private void AddPlanned()
        {
            // DOM is a future stub.
            AddPlannedElement(new ElementInfo("render", "Replaces the content of a page element. Non-KScript elements inside are output as HTML, with `{ }` values escaped.", ContentKind.Statements, new AttributeInfo("target", AttributeKind.Selector, "The element to fill, as a CSS selector.", true), new AttributeInfo("raw", AttributeKind.Boolean, "true outputs values without HTML escaping.")));
            AddPlannedElement(new ElementInfo("on", "Runs its body when a DOM event fires (browser). `$event` holds the event.", ContentKind.Statements, new AttributeInfo("event", AttributeKind.Text, "The event name, such as click or input.", true), new AttributeInfo("target", AttributeKind.Selector, "The element to listen on.", true)));
            AddPlannedCommand("dom", "selector", "A page element (browser): ->value(), ->text(), ->add_class()...", "element");
            AddPlannedMethod("element", "value", "", "The value of an input.", "string");
            AddPlannedMethod("element", "text", "", "The text content.", "string");
            AddPlannedMethod("element", "attr", "name, value?", "Reads or sets an attribute.", "string");
            AddPlannedMethod("element", "add_class", "name", "Adds a CSS class.", "element");
            AddPlannedMethod("element", "remove_class", "name", "Removes a CSS class.", "element");
            AddPlannedMethod("element", "show", "", "Shows the element.", "element");
            AddPlannedMethod("element", "hide", "", "Hides the element.", "element");
        }

        private void AddPlannedElement(ElementInfo e) { AddElement(e); }
        private void AddElement(ElementInfo e)
        {
            elements.TryAdd(e.Name, e);
            exactElements.TryAdd(e.Name, e);
        }

        private void AddPlannedCommand(string name, string parameters, string description, string returns)
        {
            if (commands.ContainsKey(name))
                return;
            // Parameters are parsed into a single signature. Removing the name from
            // retiredCommands keeps a planned command from also being reported as retired.
            commands[name] = new CallableInfo(CallableKind.Command, name, description, [Signature.Parse(parameters)]) { ReturnType = returns };
            retiredCommands.Remove(name);
        }

        private void AddPlannedMethod(string receiver, string name, string parameters, string description, string returns)
        {
            // Same first-wins check by name and receiver as AddPackage uses.
            if (methods.Any(m => m.Name == name && m.ReceiverType == receiver))
                return;
            methods.Add(new CallableInfo(CallableKind.Method, name, description, [Signature.Parse(parameters)]) { ReceiverType = receiver, ReturnType = returns });
        }

        private void AddVariables()
        {
            // TryAdd leaves an event variable declared by a package in place.
            builtInVariables.TryAdd("event", ("map", "The event a handler runs for, in on-* attributes and `<on>` blocks: `$event.value`, `$event.key`, `$event.data`... Its fields depend on the handler."));
            // These fields are added to the "error" type through AddField, so any error field a
            // package already defined keeps priority over them.
            var fields = new (string Name, string Type, string Description)[]
            {
                ("type", "string", "The error type, such as FileNotFound."),
                ("message", "string", "What went wrong."),
                ("file", "string", "The script the error came from."),
                ("line", "number", "The line the error came from."),
                ("column", "number", "The column the error came from."),
                ("status", "number", "The HTTP status its error type carries, such as 404, or null."),
                ("cause", "error", "The error that led to this one, or null.")
            };
            foreach (var field in fields)
                AddField(new ValueFieldInfo("error", field.Name, field.Type, field.Description));
        }
    }
}
