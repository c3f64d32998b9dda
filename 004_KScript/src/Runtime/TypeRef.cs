using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using KScript.Syntax;


namespace KScript.Runtime;

/// A declared type, by name.
public sealed class TypeRef
{
    /// The refined type's cache, and the scope it was refined against.
    RefinedType? refined;
    Scope? refinedScope;
    /// The derived type's cache: the resolved type, and the scope it was
    /// resolved against.
    object? derived;
    Scope? derivedScope;

    TypeRef(string name, int listDepth, bool optional, IKObject? inline, TypeRef? argBase = null, IReadOnlyDictionary<string, object?>? args = null, string? argsText = null, TypeRef? setItem = null)
    {
        Name = name;
        ListDepth = listDepth;
        Optional = optional;
        Inline = inline;
        ArgBase = argBase;
        Args = args;
        ArgsText = argsText;
        SetItem = setItem;
    }

    public string Name { get; }
    public int ListDepth { get; }
    public bool Optional { get; }
    /// The type object behind the reference (null for a plain name).
    internal IKObject? Inline { get; }
    /// The base type of a shape written base(args): a name, possibly another shape
    /// (a shape over a shape, which resolves one step at a time). Non-null when this
    /// <see cref="TypeRef"/> is a shape rather than a name or union.
    public TypeRef? ArgBase { get; }
    /// A set's item type (of:); null when the item type is any.
    public TypeRef? SetItem { get; }
    /// A shape's arguments, written base(args), as parsed.
    public IReadOnlyDictionary<string, object?>? Args { get; }
    /// The arguments as written, kept beside the parsed <see cref="Args"/> so they can print.
    string? ArgsText { get; }

    /// Whether name is a type the runtime keeps (any, and the numeric forms), and so needs
    /// no import.
    public bool IsBuiltIn => Inline is null && Args is null && Values.IsDeclarable(Name);
    /// A type with no list depth that is not optional.
    public bool IsSimple => ListDepth == 0 && !Optional;
    /// A derived name, or a shape over one.
    public bool IsDerived => Inline is null && (DerivedTypes.IsDerivedName(Name) || ArgBase?.IsDerived == true);

    /// A reference to a record type.
    internal static TypeRef Of(RecordType type, int listDepth = 0, bool optional = false) => new(type.Name, listDepth, optional, type, null, null, null, null);
    /// A reference to a refined type.
    internal static TypeRef Of(RefinedType type, int listDepth = 0, bool optional = false) => new(type.Name, listDepth, optional, type, null, null, null, null);
    /// The any type.
    internal static TypeRef Any(bool optional = false) => new("any", 0, optional, null);

    internal TypeRef WithOptional(bool optional) => optional == Optional ? this : new(Name, ListDepth, optional, Inline, ArgBase, Args, ArgsText, SetItem);
    internal TypeRef Item => new(Name, ListDepth - 1, false, Inline, ArgBase, Args, ArgsText, SetItem);

    /// Walks a shape (and any shape over another shape) and refined types down to their root:
    /// the built-in type the chain is built on; the name where the chain reaches a type it
    /// cannot resolve further; "list" when it reaches a list.
    internal string? Root(Scope scope)
    {
        var current = this;
        // Any list depth at any step of the chain ends the walk as "list".
        while (current.ListDepth == 0)
        {
            if (current.ArgBase is { } baseRef) { current = baseRef; continue; }
            if (current.IsBuiltIn) return current.Name;
            // The type behind a name is its inline object, else its derived resolution, else a
            // scope lookup. scope can be null once it comes from a refined type's Closure, and
            // then the lookup is skipped. Anything that is not a RefinedType ends the walk at its
            // name.
            if ((current.Inline ?? (current.IsDerived ? current.TryDerived(scope) : scope is not null && scope.TryGet(current.Name, out var found) ? found : null))
                is not RefinedType refined)
                return current.Name;
            // The base is resolved in the refined type's own closure, not the caller's scope.
            current = refined.Base;
            scope = refined.Closure;
        }
        return "list";
    }

    /// The name a declaration gives a value of this type: the numeric types are `number`,
    /// text is `string`, and each list depth adds `[]`.
    internal string RuntimeName(Scope scope) => new TypeRef(Name, 0, false, Inline, ArgBase, Args, ArgsText, SetItem).Root(scope) switch
    {
        "int" or "float" or "port" => "number",
        "text" => "string",
        "list" => "any[]",
        { } root => root,
    } + string.Concat(Enumerable.Repeat("[]", ListDepth));

    TypeRef ListOf() => new(Name, ListDepth + 1, false, Inline, ArgBase, Args, ArgsText, SetItem);

    TypeRef WithArgs(IReadOnlyDictionary<string, object?> args, string text) => new(Name, 0, false, null, this, args, text.Trim());

    /// This reference, refined: its arguments as rules over its base, a built-in
    /// base's defaults beneath them. Cached per scope.
    internal RefinedType Refined(Scope scope, Module module)
    {
        // The cache holds one scope, compared by reference. A different scope rebuilds the type
        // and replaces the entry.
        if (refined is not null && refinedScope == scope) return refined;
        var constraint = TypeRules.FromOptions(Args, out var problem);
        if (constraint is null)
            throw new KScriptException($"{this}: {problem}", "Type");
        var rules = constraint;
        var argBase = ArgBase!;
        // A built-in base's defaults sit beneath the written rules. The base is then marked
        // NoDefaults, so meeting it again does not apply them twice.
        if (argBase.IsBuiltIn) { rules = rules.Over(TypeDefaults.For(module, argBase.Name)); argBase = argBase.WithoutDefaults(); }
        var result = new RefinedType(ToItemString(), argBase, rules, null, scope, module);
        if (rules.ProblemFor(result.Root(), ToItemString()) is { } argsProblem)
            throw new KScriptException(argsProblem, "Type");
        // The cache is written only after both checks pass, so a throw leaves the earlier entry
        // for another scope in place.
        refinedScope = scope;
        return refined = result;
    }

    /// The names' defaults are owed when a name is met, but not to the type a
    /// shape over it starts from.
    internal bool NoDefaults { get; private init; }
    internal TypeRef WithoutDefaults() => new(Name, ListDepth, Optional, Inline, ArgBase, Args, ArgsText, SetItem) { NoDefaults = true };

    public static TypeRef? Parse(string text)
    {
        // A null text shares the empty-string cache entry.
        var key = text ?? string.Empty;
        var version = KScript.Metadata.NativeTypes.Version;
        // An entry counts only for the NativeTypes.Version it was parsed under. Null results are
        // cached too.
        if (parsed.TryGetValue(key, out var stored) && stored.Version == version)
            return stored.Type;
        var result = ParseText(key);
        // Past 4096 entries the whole cache is dropped rather than trimmed, which keeps it
        // bounded.
        if (parsed.Count > 4096) parsed.Clear();
        parsed[key] = (version, result);
        return result;
    }

    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (int Version, TypeRef? Type)> parsed = new(StringComparer.Ordinal);

    static TypeRef? ParseText(string text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (DerivedTypes.IsUnion(trimmed))
        {
            return DerivedTypes.Canonical(trimmed) is { } canonicalUnion
                ? new TypeRef(canonicalUnion, 0, false, null)
                : null;
        }
        var parsedType = Syntax.Text.TypeText.Read(trimmed);
        if (parsedType is null) return null;
        var head = parsedType.Head;
        if (parsedType.IsGroup)
        {
            head = head[1..^1].Trim();
            // A parenthesized single member is unwrapped only when it is not simple and has no
            // suffix, for example (int[])? gives int[]?. Otherwise the inner text goes on to
            // Canonical below.
            if (Syntax.Text.TypeText.Members(head).Count == 1)
            {
                var inner = Parse(head);
                if (inner is not null && !inner.IsSimple && parsedType.Suffixes.Count == 0)
                    return parsedType.Optional ? inner.WithOptional(true) : inner;
            }
        }
        if (DerivedTypes.Canonical(head) is not { } name) return null;
        var result = new TypeRef(name, 0, false, null);
        foreach (var suffix in parsedType.Suffixes)
        {
            if (suffix == "[]") { result = result.ListOf(); continue; }
            var inside = suffix[1..^1];
            // Only the first parenthesized suffix on a bare set reads its item type. Every other
            // one becomes shape arguments.
            if (result.Name == "set" && result.ListDepth == 0 && result.SetItem is null && result.Args is null)
            {
                if (SetItemOf(inside) is not { } item) return null;
                result = new TypeRef("set", 0, false, null, setItem: item);
                continue;
            }
            if (ParseArgs(inside) is not { } args) return null;
            // Each argument suffix makes the type so far its base. Two suffixes give a shape over
            // a shape at list depth 0.
            result = result.WithArgs(args, inside);
        }
        return parsedType.Optional ? result.WithOptional(true) : result;
    }

    /// A set's item type from its arguments' text, or null when those don't start `of:`.
    internal static TypeRef? SetItemOf(string inside) => Syntax.Text.TypeText.SetItemInside(inside) is { } declared ? Parse(declared) : null;

    /// Parses a shape's arguments from the text between its parentheses, `base(name: value, ...)`, by reading them as a map literal.
    /// A rates map becomes a map of its own. Null when the text is not a map, a value is not plain, or a rate is written twice.
    internal static IReadOnlyDictionary<string, object?>? ParseArgs(string text)
    {
        // Wrapping the text in braces lets the map-literal parser read the arguments.
        var parsedMap = ExpressionParser.ParseExpression("{" + text + "}");
        if (!parsedMap.Success || parsedMap.Root is not MapNode map) return null;
        Dictionary<string, object?>? args = new(StringComparer.Ordinal);
        foreach (var entry in map.Entries)
        {
            if (entry.Key == "rates" && entry.Value is MapNode rates)
            {
                Dictionary<string, object?>? ratesValues = new(StringComparer.Ordinal);
                foreach (var rate in rates.Entries)
                    if (TypeRules.PlainValue(rate.Value) is TypeRules.Unplain || !ratesValues.TryAdd(rate.Key, TypeRules.PlainValue(rate.Value)))
                        return null;
                args[entry.Key] = ratesValues;
                continue;
            }
            if (TypeRules.PlainValue(entry.Value) is TypeRules.Unplain) return null;
            args[entry.Key] = TypeRules.PlainValue(entry.Value);
        }
        return args;
    }

    string ToItemString() => SetItem is not null ? $"set(of: {SetItem})" : Args is null ? Name : ArgBase + "(" + ArgsText + ")";

    /// A derived type's type, resolved in the scope the expression runs in,
    /// or null when it does not resolve there.
    internal object? TryDerived(Scope? scope)
    {
        if (scope is null) return null;
        // A resolution that throws is reported as not resolving.
        try { return Shapes.Resolve(this, scope, null); }
        catch (KScriptException) { return null; }
    }

    /// A derived name's type, cached per scope like the refined type.
    internal object? Derived(Scope scope, Module module)
    {
        // A null resolution is never served from the cache and is resolved again on each call.
        if (derived is not null && derivedScope == scope) return derived;
        var resolved = DerivedTypes.Resolve(this, scope, module);
        derivedScope = scope;
        return derived = resolved;
    }

    /// How the type is written, for reports and messages: the name a shape
    /// was written under, or its derived arguments.
    public override string ToString() =>
        (ListDepth > 0 && Args is null && DerivedTypes.IsUnion(Name) ? "(" + Name + ")" : ToItemString())
        + string.Concat(Enumerable.Repeat("[]", ListDepth)) + (Optional ? "?" : string.Empty);
}

/// <summary>Checks on URLs put into links.</summary>
public static class UrlSafety
{
    /// True for a URL a browser runs as code when a link follows it.
    /// HTML character references are decoded, tabs and newlines are skipped anywhere,
    /// leading spaces and control characters are skipped, and letters are taken
    /// whatever their case, the way the WHATWG URL parser reads a scheme.
    public static bool RunsCode(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        var withAmpersands = url.IndexOf('&') >= 0 ? WebUtility.HtmlDecode(url) : url;
        var scheme = new StringBuilder();
        var started = false;
        foreach (var character in withAmpersands)
        {
            // Tabs and newlines are dropped even inside the scheme, so java\tscript: still counts.
            if (character is '\t' or '\n' or '\r') continue;
            // Spaces and control characters are skipped only before the first kept character.
            if (!started && (character <= 0x20 || char.IsControl(character))) continue;
            started = true;
            // Only the first colon decides. A URL with no colon returns false.
            if (character == ':') return Array.IndexOf(ScriptSchemes, scheme.ToString()) >= 0;
            // A character that cannot be in a scheme ends the check, so a path with a later colon
            // is not a scheme.
            if (!char.IsAsciiLetterOrDigit(character) && character is not ('+' or '-' or '.')) return false;
            scheme.Append(char.ToLowerInvariant(character));
            // 16 characters is longer than either listed scheme, so a longer run stops scanning
            // early.
            if (scheme.Length > 16) return false;
        }
        return false;
    }

    static readonly string[] ScriptSchemes = ["javascript", "vbscript"];
}

/// A UUID. @uuid() makes one; it has no members of its own for scripts.
public sealed class UuidValue : ISemanticText, IKObject
{
    UuidValue(string text) => Text = text;
    public string Text { get; }

    /// How the value's type reads in a message: "uuid".
    public string TypeName => "uuid";

    /// The version digit of the canonical text, 1 to 8 for the real versions,
    /// and 0 for the nil and max UUIDs that have none (they parse too).
    public int Version => Convert.ToInt32(Text.Substring(14, 1), 16);

    /// Reads a UUID from its canonical text, ignoring the urn: prefix and the
    /// braces some systems put around one, by the rules RFC 9562 lays down: the
    /// canonical 8-4-4-4-12 groups of lower case hex, optionally uppercase, the
    /// nil UUID (all 0) and the max UUID (all f) as allowed as they are useful,
    /// the version digit naming a real version 1 to 8 (0 only for those two),
    /// and the fourth group's first digit (the variant) 8, 9, a or b. The reason
    /// it fails names the rule, so the message can say what is missing.
    public static bool TryParse(string? text, out UuidValue? uuid, out string? reason)
    {
        uuid = null;
        // The text is lowercased first, so uppercase input parses and is stored lower case. Equals
        // and GetHashCode then compare case-sensitively and still agree.
        var canonical = (text ?? string.Empty).Trim().ToLowerInvariant();
        if (canonical.StartsWith("urn:uuid:", StringComparison.Ordinal)) canonical = canonical[9..];
        // 38 is the 36 canonical characters plus the two braces.
        if (canonical.Length == 38 && canonical[0] == '{' && canonical[^1] == '}') canonical = canonical[1..^1];
        // Thirty-two bare hex digits are regrouped into 8-4-4-4-12 before the checks.
        if (canonical.Length == 32 && canonical.All(char.IsAsciiHexDigit))
            canonical = canonical[..8] + "-" + canonical[8..12] + "-" + canonical[12..16] + "-" + canonical[16..20] + "-" + canonical[20..];
        if ((reason = Problem(canonical)) is not null) return false;
        uuid = new(canonical);
        return true;
    }

    static string? Problem(string s)
    {
        const string example = "3f2a8c1e-9b7d-4c2a-8e1f-0a9b8c7d6e5f";
        if (s.Length == 0) return "it is empty";
        if (s.Length != 36 || s[8] != '-' || s[13] != '-' || s[18] != '-' || s[23] != '-')
            return $"a UUID is 32 hex digits in groups of 8-4-4-4-12, such as {example}";
        if (!s.Where(c => c != '-').All(char.IsAsciiHexDigit))
            return "a UUID only has the hex digits 0-9 and a-f";
        // The nil and max UUIDs are accepted here, before the version and variant checks that
        // would reject their 0 and f digits.
        if (s is "00000000-0000-0000-0000-000000000000" or "ffffffff-ffff-ffff-ffff-ffffffffffff") return null;
        if (s[14] is '0' or '9' or 'a' or 'b' or 'c' or 'd' or 'e' or 'f')
            return $"its version digit is {s[14]}, but UUIDs have versions 1 to 8";
        if (s[19] is not ('8' or '9' or 'a' or 'b'))
            return "its variant digit (the first of the fourth group) must be 8, 9, a or b";
        return null;
    }

    /// Makes one. Version 4 is random; 8 is the first 128 bits of a SHA-256 hash of
    /// name and space, so the same name in the same space always gives the same UUID
    /// (without a name it is made the way a 7 is); and 7 carries a timestamp, the
    /// milliseconds since 00:00 on 1 January 1970 UTC (now, unless a time is given),
    /// so they sort in the order they were made.
    public static UuidValue New(int version, string? name = null, string? space = null, DateTimeOffset? now = null)
    {
        byte[] b;
        switch (version)
        {
            case 4:
                b = RandomNumberGenerator.GetBytes(16);
                break;
            case 8 when name is not null:
                // The NUL between space and name keeps the boundary, so space "ab" with name "c"
                // and space "a" with name "bc" give different UUIDs. A null space hashes the same
                // as an empty one.
                b = SHA256.HashData(Encoding.UTF8.GetBytes((space ?? string.Empty) + "\0" + name)).AsSpan(0, 16).ToArray();
                break;
            case 7:
            // A version 8 without a name shares the version 7 layout. It keeps version digit 8, so
            // Timestamp returns null for it.
            case 8:
                b = RandomNumberGenerator.GetBytes(16);
                var milliseconds = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
                // The milliseconds fill bytes 0 to 5 big-endian, so the text sorts by time. For
                // example, 0x0123456789AB gives the bytes 01 23 45 67 89 AB.
                for (var i = 0; i < 6; i++) b[i] = (byte)(milliseconds >> (8 * (5 - i)));
                break;
            default:
                throw new KScriptException($"@uuid() makes version 4 (random), 7 (time-ordered) or 8 (custom) UUIDs, not version {version}.", "Value");
        }
        // The high nibble of byte 6 becomes the version, which is hex digit 14 of the text. For
        // version 4, a byte of 0x5C becomes 0x4C.
        b[6] = (byte)((b[6] & 0x0F) | (version << 4));
        // The top two bits of byte 8 are set to 10, so the variant digit at text index 19 is
        // always 8, 9, a or b.
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        var hex = Convert.ToHexString(b).ToLowerInvariant();
        return new(hex[..8] + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20));
    }

    /// A version 7's timestamp read back to UTC, and null for the versions with no
    /// timestamp in them.
    public DateTime? Timestamp => Version == 7
        ? DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(Text[..8] + Text.Substring(9, 4), 16)).UtcDateTime
        : null;

    public bool TryGetMember(string name, out object? value)
    {
        value = null;
        return false;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;
        return false;
    }

    /// The lower case canonical text, which is also how a UUID prints.
    public string ToText() => Text;
    public override bool Equals(object? obj) => obj is UuidValue uuid && uuid.Text == Text;
    public override int GetHashCode() => Text.GetHashCode(StringComparison.Ordinal);
    public override string ToString() => Text;
}

/// A value field as a host sees it: its info, its handler and its package.
public sealed class ValueFieldDefinition
{
    internal ValueFieldDefinition(KScript.Metadata.ValueFieldInfo info, KScript.Runtime.FieldHandler handler, KScriptPackage? package)
    {
        Info = info;
        Handler = handler;
        Package = package;
    }

    public string Name => Info.Name;
    public string Receiver => Info.Receiver;
    /// The field's metadata.
    public KScript.Metadata.ValueFieldInfo Info { get; }
    public KScript.Runtime.FieldHandler Handler { get; }
    /// The handler's package, if any.
    public KScriptPackage? Package { get; }
}
