using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using KScript.Metadata;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// Compares (type, method) keys ordinally.
/// </summary>
internal sealed class MethodKeys : IEqualityComparer<(string Type, string Method)>
{
	public static readonly MethodKeys Instance = new();

	public bool Equals((string Type, string Method) a, (string Type, string Method) b) =>
		string.Equals(a.Type, b.Type, StringComparison.Ordinal) && string.Equals(a.Method, b.Method, StringComparison.Ordinal);

	/// <summary>
	/// Fold seeds with the length and then multiplies by 31 per character, wrapping on overflow.
	/// Strings that are equal ordinally always fold the same, which keeps this consistent with
	/// Equals.
	/// </summary>
	public int GetHashCode((string Type, string Method) key) => Fold(key.Type) * 31 + Fold(key.Method);

	private static int Fold(string text)
	{
		// A null part hashes as 0, so keys with a null type or method can still be stored.
		if (text is null) return 0;
		var folded = text.Length;
		foreach (var c in text) folded = folded * 31 + c;
		return folded;
	}
}
/// <summary>
/// One script and what it brought: its elements (and so its packages), its defaults, the methods and
/// commands it declared, and the variables it left behind. A script run on its own has one of these;
/// what is shared across the process is kept by the <see cref="Interpreter"/> it belongs to.
/// </summary>
public sealed class Module
{
	private string directory;
	private List<(int Start, int End, string Name)> declarationSpans;
	internal PackageTables Tables;
	internal FastBlocks Fast;

	/// <summary>
	/// Which core methods (a list's and a map's count, a map's has, a number's to-string) the module's
	/// packages offer, found once.
	/// </summary>
	internal CoreMethodsFound CoreMethods;

	internal ProjectExtensionSet ProjectExtensions;
	internal bool HasRun;
	internal bool Running;

	public Dictionary<string, object> Exports { get; } = new(StringComparer.Ordinal);

	internal readonly List<KScriptPackage> packages = new();
	internal readonly HashSet<KScriptPackage> UnqualifiedCommandPackages = new();
	/// <summary>
	/// Keys use MethodKeys, so type and method names match ordinally and case-sensitively.
	/// </summary>
	internal readonly ConcurrentDictionary<(string Type, string Method), MethodDefinition> MethodLookup = new(MethodKeys.Instance);
	internal readonly ConditionalWeakTable<IReadOnlyList<MarkupNode>, StrongBox<bool>> DeclaringBodies = new();
	internal int MethodLookupBasis = -1;
	internal readonly Dictionary<string, ExtensionMethod> Extensions = new(StringComparer.Ordinal);
	internal readonly Dictionary<string, ImportNamespace> Aliases = new(StringComparer.Ordinal);
	/// <summary>
	/// Keyed by reference, so two elements with the same content keep separate definitions.
	/// </summary>
	internal readonly Dictionary<MarkupElement, ElementDefinition> Resolved = new(ReferenceEqualityComparer.Instance);
	internal readonly Dictionary<MarkupElement, Module> ScriptImports = new(ReferenceEqualityComparer.Instance);
	internal Dictionary<object, ParseResult> ParseCache = new(ReferenceEqualityComparer.Instance);
	internal Dictionary<object, Template> TemplateCache = new(ReferenceEqualityComparer.Instance);
	internal Dictionary<object, OldSpelling> OldSpellingCache = new(ReferenceEqualityComparer.Instance);
	internal Dictionary<MarkupElement, DecodedText> ContentCache = new(ReferenceEqualityComparer.Instance);

	internal Module(Interpreter interpreter, string path, SourceText source, MarkupDocument document)
	{
		Interpreter = interpreter;
		// The path is resolved against the working directory at construction, so Directory and
		// DisplayName don't change if the working directory does.
		Path = path == null ? null : System.IO.Path.GetFullPath(path);
		Source = source;
		Document = document;
		// With no interpreter the module starts with fresh tables of its own. Otherwise it starts
		// from the interpreter's tables until OwnTables copies them.
		Tables = interpreter?.Packages.Tables ?? new PackageTables();
	}

	public Interpreter Interpreter { get; }

	/// <summary>The full path of the script, or null if it was not read from a file.</summary>
	public string Path { get; }

	/// <summary>The script's directory, or the host's working directory for a script with no file.</summary>
	public string Directory => Path == null
		? Interpreter.Host.WorkingDirectory
		: directory ??= System.IO.Path.GetDirectoryName(Path);

	internal object TypeDefaults { get; set; }

	public string DisplayName => Path == null ? "script" : System.IO.Path.GetFileName(Path);

	public SourceText Source { get; }

	public MarkupDocument Document { get; }

	/// <summary>Whether the script is written in the code syntax rather than markup.</summary>
	public bool IsCode => Document?.Syntax == SourceSyntax.Code;

	/// <summary>How an import of the package is written in this script's syntax.</summary>
	public string ImportHint(string package) =>
		IsCode ? "import " + package : "<import package=\"" + package + "\" />";

	/// <summary>How an element is named in this script's syntax.</summary>
	public string ElementHint(string name) => IsCode ? name : "<" + name + ">";

	/// <summary>How an element's argument is written in this script's syntax.</summary>
	public string ArgumentHint(string element, string argument) =>
		IsCode ? element + " " + argument + ":" : $"<{element} {argument}>";

	public MarkupElement Root { get; internal set; }

	/// <summary>The name of the innermost declaration that holds the offset, or null.</summary>
	internal string DeclarationAt(int offset)
	{
		// The spans are built once from Root on first use, so later changes to Root are not seen.
		// The list is built in a local and stored only when complete.
		var spans = declarationSpans;
		if (spans is null)
		{
			spans = new();
			foreach (var declaration in SourceFingerprint.DeclarationsOf(Root))
				spans.Add((declaration.Item2.Span.Start, declaration.Item2.Span.End, declaration.Item1));
			declarationSpans = spans;
		}

		string found = null;
		var shortest = int.MaxValue;
		foreach (var (start, end, name) in spans)
		{
			// End is exclusive, and the shortest enclosing span wins, so an inner declaration
			// beats its outer one. For example, offset 15 in spans (0,100) and (10,20) gives the
			// second. On equal lengths the first stays, because the test is a strict less-than.
			if (offset >= start && offset < end && end - start < shortest)
			{
				found = name;
				shortest = end - start;
			}
		}
		return found;
	}

	public PackageSource PackageOrigin { get; internal set; }

	public bool IsPackageRoot { get; internal set; }

	public MarkupElement MainElement { get; internal set; }

	public string MainElementName => MainElement is null ? null : ElementInfo.BareName(MainElement.Name);

	public IReadOnlyList<KScriptPackage> Packages => packages;

	public Scope Globals { get; internal set; }

	/// <summary>
	/// Gives the module its own copy of the package tables if it still shares them.
	/// </summary>
	internal void OwnTables()
	{
		// This is copy on write: tables are copied only while shared, so later edits leave the
		// interpreter's tables untouched and repeat calls cost nothing.
		if (Tables.Shared) Tables = Tables.Own();
	}

	/// <summary>The package tables the module sees.</summary>
	internal Dictionary<string, ElementDefinition> Elements => Tables.Elements;

	internal Dictionary<string, CommandDefinition> Commands => Tables.Commands;

	internal Dictionary<string, MethodDefinition> Methods => Tables.Methods;

	internal Dictionary<string, ValueFieldDefinition> Fields => Tables.Fields;

	internal Dictionary<string, VariableDefinition> Variables => Tables.Variables;

	public IEnumerable<string> PackageVariableNames => Variables.Keys;

	internal Dictionary<string, EchoFormatter> EchoFormats => Tables.EchoFormats;

	/// <summary>Looks up one of this module's aliases.</summary>
	public bool TryGetAlias(string alias, out ImportNamespace import) => Aliases.TryGetValue(alias, out import);

	public IEnumerable<string> AliasNames => Aliases.Keys;

	/// <summary>Whether the script imports the package.</summary>
	public bool Imports(string packageName)
	{
		// The name is normalised first and then compared ignoring case.
		string name = PackageRegistry.Normalise(packageName);
		return packages.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The resolved definition of an element in this module's tree.
	/// </summary>
	public ElementDefinition DefinitionOf(MarkupElement element) => Resolved.TryGetValue(element, out var definition) ? definition : null;

	/// <summary>
	/// The one-based line and column of an offset in the source text.
	/// </summary>
	public (int Line, int Column) PositionOf(int offset)
	{
		var position = Source.GetPosition(offset);
		// Source positions are zero-based, so offset 0 gives (1, 1).
		return (position.Line + 1, position.Character + 1);
	}

	public override string ToString() => DisplayName;
}

/// <summary>Which core methods a module's packages offer, and the table state it was found at.</summary>
internal sealed class CoreMethodsFound
{
	public int Basis;
	public bool ListCount;
	public bool MapCount;
	public bool MapHas;
	public bool NumberToString;
}
