using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace KScript.Metadata;

/// <summary>A native type, as the compiler and the server see it, built in or brought by a package.</summary>
public sealed class NativeTypeInfo
{
    internal NativeTypeInfo(string name, string description, string example, IEnumerable<string>? stringMethods = null)
    {
        // A name is lower case ASCII letters, digits and _, starting with a letter.
        if (string.IsNullOrWhiteSpace(name) || !name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_') || !char.IsAsciiLetterLower(name[0])) { throw new ArgumentException("A native type's name is lower case letters, digits and _, such as ip or semver: '" + name + "' isn't.", nameof(name)); }
        Name = name;
        Description = description;
        Example = example;
        // A null list takes the Searchable defaults, while an empty one means no string methods.
        // The set is a new copy and matches method names in any case.
        StringMethods = new HashSet<string>(stringMethods ?? NativeTypes.Searchable, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The name with its article, such as <c>a url</c> or <c>an ip</c>.</summary>
    public string WithArticle => (Article ?? ("aeiou".Contains(Name[0]) && Name != "uuid" && Name != "url" ? "an" : "a")) + " " + Name;

    public string Name { get; }

    public string Description { get; }

    public string Example { get; }

    /// <summary>The string methods that work on it, by default the searchable ones.</summary>
    public HashSet<string> StringMethods { get; }

    /// <summary>The package that brought the type, or <c>null</c> for a built-in one.</summary>
    public string? Package { get; set; }

    /// <summary>Whether <see cref="NativeTypes.Find(string)"/> matches its name in any case.</summary>
    public bool IgnoresCase { get; init; }

    public bool HasLiteralForm { get; init; }

    public bool Secret { get; init; }

    public string? JsonFormat { get; init; }

    /// <summary>The article to use in place of <c>a</c> or <c>an</c>.</summary>
    public string? Article { get; init; }

    public string? Iterates { get; init; }

    public string? Falsy { get; init; }

    public string RawKind { get; init; } = "word";

    public bool TakesBareWords { get; init; } = true;

    public IReadOnlyList<string> Options { get; init; } = [];

    /// <summary>The operators defined for this type, as <see cref="NativeTypes.Operator"/> looks them up.</summary>
    public IReadOnlyList<NativeOperatorInfo> Operators { get; init; } = [];

    /// <summary>How two of this type are compared with <c>==</c>.</summary>
    public string Equality { get; init; } = "text";

    /// <summary>How <c>&lt; &gt; &lt;= &gt;=</c> order two of this type.</summary>
    public string Ordering { get; init; } = "none";

    public IReadOnlyList<string> Completions { get; init; } = [];

    public IReadOnlyList<(string, string)> ListFilters { get; internal set; } = [];
}

/// <summary>An operator on values of native types.</summary>
public sealed class NativeOperatorInfo
{
    public NativeOperatorInfo(string op, string? left, string right, string result, string summary, string declaredBy)
    {
        (Operator, Left, Right, Result, Summary, DeclaredBy) = (op, left, right, result, summary, declaredBy);
    }

    /// <summary>The operator as written.</summary>
    public string Operator { get; }

    /// <summary>The left-hand type, <c>null</c> for a unary operator</summary>
    public string? Left { get; }

    /// <summary>
    /// This is set for unary operators too, and Display then reads as the operator followed by it.
    /// </summary>
    public string Right { get; }

    /// <summary>The type it gives back</summary>
    public string Result { get; }

    public string Summary { get; }

    public string DeclaredBy { get; }

    /// <summary>How it reads: the left type, the operator and the right type, or only the operator and the right type for a unary one</summary>
    public string Display => Left is null ? Operator + Right : $"{Left} {Operator} {Right}";
}

/// <summary>Every native type, built in or from a package, the one list the compiler and the server agree on.</summary>
public static class NativeTypes
{
    /// <summary>
    /// Gate guards Types, the Find cache and Version, and every read and write of them takes it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Names are stored under an exact comparer, and Find adds the case-insensitive lookups.
    /// </summary>
    private static readonly Dictionary<string, NativeTypeInfo> Types = new(StringComparer.Ordinal);

    /// <summary>The string methods a native type takes when it names none of its own.</summary>
    public static readonly string[] Searchable =
    [
        "contains", "starts_with", "ends_with", "index_of", "count", "slice",
        "matches", "truncate", "pad", "escape", "url_encode", "markdown_escape",
    ];

    /// <summary>
    /// Static field initialisers run before this body, so Register calls made from the registry's
    /// constructor on this thread find Gate and Types ready. Without the registry the list starts
    /// empty.
    /// </summary>
    static NativeTypes()
    {
        // Running the registry's class constructor registers the built-in types, when it is there.
        // In the one-assembly build the registry stands beside this class, not in KScript.Core.
        var registry = Type.GetType("KScript.Runtime.NativeTypeRegistry, KScript.Core")
            ?? typeof(NativeTypes).Assembly.GetType("KScript.Runtime.NativeTypeRegistry");
        if (registry is not null) { RuntimeHelpers.RunClassConstructor(registry.TypeHandle); }
    }

    /// <summary>Adds one, replacing one of the same name only when it comes from the same package.</summary>
    public static void Register(NativeTypeInfo info)
    {
        lock (Gate)
        {
            // Registering a name already held by another package, or by a built-in when the
            // newcomer is from a package (or the reverse), throws. Two registrations with the same
            // Package, null included, replace.
            if (Types.TryGetValue(info.Name, out var existing) && existing.Package != info.Package) { throw new InvalidOperationException("There is already a native type called " + info.Name + (existing.Package is null ? "." : " (from " + existing.Package + ").")); }
            // Every registration, a replacement included, bumps Version, which empties Find's
            // cache.
            Types[info.Name] = info; Version++;
        }
    }

    /// <summary>Goes up each time one is registered.</summary>
    public static int Version { get; private set; }

    /// <summary>
    /// This matches the exact name only. Use Find for types that match in any case.
    /// </summary>
    public static NativeTypeInfo? Get(string? name)
    {
        if (name is null) { return null; }
        lock (Gate) { return Types.TryGetValue(name, out var type) ? type : null; }
    }

    public static bool IsNative(string? name) => Get(name) is not null;

    /// <summary>Finds a type by its exact name, or in any case for a type that opts in (<c>NativeTypeInfo.IgnoresCase</c>).</summary>
    public static NativeTypeInfo? Find(string? name)
    {
        if (name is null) { return null; }
        lock (Gate)
        {
            // Exact hits are never cached.
            if (Types.TryGetValue(name, out var exact)) { return exact; }
            // Recorded under the spelling asked for, and only until something is registered, after which what was recorded
            // may be another type's name too.
            if (foundVersion != Version || found.Count > 4096) { found.Clear(); foundVersion = Version; }
            // Misses are cached as null too, so asking again for an unknown name doesn't scan
            // every type.
            if (found.TryGetValue(name, out var known)) { return known; }
            return found[name] = Types.Values.FirstOrDefault(t => t.IgnoresCase && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static readonly Dictionary<string, NativeTypeInfo?> found = new(StringComparer.Ordinal);

    /// <summary>
    /// -1 never equals Version, which starts at 0 and only goes up, so the first Find starts from a
    /// cleared cache.
    /// </summary>
    private static int foundVersion = -1;

    /// <summary>A snapshot, taken under the lock, since a package may register while someone is reading.</summary>
    public static IReadOnlyList<NativeTypeInfo> All { get { lock (Gate) { return Types.Values.ToList(); } } }

    /// <summary>
    /// Each use takes a new snapshot through All.
    /// </summary>
    public static IEnumerable<string> Names => All.Select(t => t.Name);

    /// <summary>The operator declared for these operand types, or <c>null</c> when there is none.</summary>
    public static NativeOperatorInfo? Operator(string op, string? left, string right)
    {
        // This walks a snapshot, so a registration meanwhile doesn't disturb the loop. The first
        // match found is returned, and names compare exactly.
        foreach (var type in All)
        {
            // A null left matches only operators whose Left is null, the unary ones.
            foreach (var candidate in type.Operators) { if (candidate.Operator == op && candidate.Left == left && candidate.Right == right) { return candidate; } }
        }
        return null;
    }

    /// <summary>Every operator of this symbol with the type on either side.</summary>
    public static IEnumerable<NativeOperatorInfo> OperatorsFor(string op, string type) => All.SelectMany(t => t.Operators).Where(o => o.Operator == op && (o.Left == type || o.Right == type));
}
