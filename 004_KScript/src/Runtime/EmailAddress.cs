using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>An email address value: the part before the @ as typed, the domain folded to lower case.</summary>
public sealed class EmailAddress : ISemanticText, IKObject
{
    /// <summary>The characters allowed in the part before the @, beyond letters and digits (RFC 5321 dot-string).</summary>
    private const string LocalSymbols = "!#$%&'*+-/=?^_`{|}~.";

    /// <summary>
    /// Only TryParse constructs this, so every instance has passed Problem.
    /// </summary>
    private EmailAddress(string local, string domain) { Local = local; Domain = domain; }

    /// <summary>The part before the @, spelled as typed.</summary>
    public string Local { get; }

    /// <summary>The part after the @, folded to lower case.</summary>
    public string Domain { get; }

    /// <summary>The address: the part before the @ as typed, then the folded domain.</summary>
    public string Text => Local + "@" + Domain;
    public string TypeName => "email";

    public static bool TryParse(string text, out EmailAddress? email, out string reason)
    {
        email = null;
        // Null is read as empty and reported as "it is empty". Surrounding whitespace is not part
        // of the address.
        var trimmed = (text ?? string.Empty).Trim();
        reason = Problem(trimmed);
        if (reason != null) return false;
        var at = trimmed.IndexOf('@');
        email = new EmailAddress(trimmed[..at], trimmed[(at + 1)..].ToLowerInvariant());
        return true;
    }

    /// <summary>What's wrong with the text as an email address, or null when it's fine.</summary>
    private static string? Problem(string s)
    {
        if (s.Length == 0) return "it is empty";
        // 254 is checked against the whole trimmed address, before the @ is looked for.
        if (s.Length > 254) return "it is longer than 254 characters";

        var at = s.IndexOf('@');
        if (at < 0) return "it has no @";
        // Searching from just after the first @ finds any second one.
        if (s.IndexOf('@', at + 1) >= 0) return "it has more than one @";

        var local = s[..at];
        var domain = s[(at + 1)..];
        if (local.Length == 0) return "there's nothing before the @";
        if (domain.Length == 0) return "there's nothing after the @";
        if (local.Length > 64) return "the part before the @ is longer than 64 characters";

        // RFC 5321's dot-string: letters (of any language), digits, and these symbols; no empty dot-atoms, so
        // no leading, trailing or doubled dot. Quoted local parts are left out.
        var bad = local.FirstOrDefault(c => !char.IsLetterOrDigit(c) && LocalSymbols.IndexOf(c) < 0);
        if (bad != default) return $"'{bad}' can't be used before the @";
        if (local.StartsWith('.') || local.EndsWith('.') || local.Contains("..")) return "the part before the @ can't start or end with a dot, or have two dots in a row";

        return DomainProblem(domain);
    }

    /// <summary>What's wrong with the DNS name after the @ (RFC 1035), or null when it's fine.</summary>
    private static string? DomainProblem(string domain)
    {
        // Internationalised domain names count: IdnMapping turns them into ASCII and throws on a name it can't.
        string ascii;
        // GetAscii throws ArgumentException on names it can't map. "bücher.de" maps to
        // "xn--bcher-kva.de", which is then checked label by label.
        try { ascii = new System.Globalization.IdnMapping().GetAscii(domain.ToLowerInvariant()); }
        catch (ArgumentException) { return $"'{domain}' isn't a domain"; }

        var labels = ascii.Split('.');
        // A single-label name such as "localhost" is refused.
        if (labels.Length < 2) return "the domain needs a dot, as in example.com";
        foreach (var label in labels)
        {
            if (label.Length == 0) return "the domain has an empty part (two dots in a row, or a dot at either end)";
            if (label.Length > 63) return "a part of the domain is longer than 63 characters";
            if (label.StartsWith('-') || label.EndsWith('-')) return "a part of the domain starts or ends with -";
            // The message quotes the domain as typed, not its ASCII form.
            if (!label.All(c => (c is >= 'a' and <= 'z') || c is >= '0' and <= '9' || c == '-')) return $"'{domain}' isn't a domain";
        }

        var tld = labels[^1];
        // The top-level label must be two or more letters, except a punycode "xn--" label, which
        // may hold digits and hyphens.
        if (tld.Length < 2 || (!tld.All(char.IsAsciiLetter) && !tld.StartsWith("xn--", StringComparison.Ordinal))) return $"'{tld}' isn't a top-level domain";
        return null;
    }

    public bool TryGetMember(string name, out object? value)
    {
        // An email address exposes no members or methods. Returning false leaves the caller to
        // report the unknown name.
        value = null; return false;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;
        return false;
    }

    /// <summary>The address as text.</summary>
    public string ToText() => Text;

    public override bool Equals(object? obj) => obj is EmailAddress other && other.Text == Text;
    public override int GetHashCode() => Text.GetHashCode(StringComparison.Ordinal);
    public override string ToString() => Text;
}

/// <summary>A closed list of words - declared in a script (the `enum` statement) or built in (element alignments,
/// console colours).</summary>
public sealed class EnumType : Dictionary<string, object>, IDeclaredType, IDeclaredSource
{
    private readonly string? noun;

    /// <summary>
    /// Each name maps to itself. A repeated name is overwritten rather than refused, and names
    /// differing only in case are kept apart.
    /// </summary>
    public EnumType(string name, IEnumerable<string> names) : base(StringComparer.Ordinal) { Name = name; foreach (var n in names) this[n] = n; }

    /// <summary>The enum's declared name.</summary>
    public string Name { get; }

    /// <summary>The single place that says "X has no 'w'", so every list answers a mistake with the same sentence.</summary>
    public static string NoMember(string type, string word, IReadOnlyCollection<string> words)
        => $"{type} has no '{word}'. Use one of: {string.Join(", ", words)}.";

    /// <summary>What to call the things this list contains; "a " and the name unless set.</summary>
    public string Noun { get => noun ?? "a " + Name; init => noun = value; }

    /// <summary>Where the enum was declared; unset for the built-in lists.</summary>
    internal Module? Module { get; init; }
    internal int? DeclarationOffset { get; init; }

    /// <summary>
    /// Built-in lists have no declaration offset and so report no module, even if one is set.
    /// </summary>
    Module? IDeclaredSource.DeclaredIn => DeclarationOffset.HasValue ? Module : null;
    /// <summary>
    /// A built-in list reports 0.
    /// </summary>
    int IDeclaredSource.DeclaredAt => DeclarationOffset.GetValueOrDefault();

    public IReadOnlyList<string> Names => Keys.ToList();

    /// <summary>Pick out one of this type's members from a value a script wrote, handing back the member's own spelling.
    /// Anything else is refused.</summary>
    public object Check(object? value, string what)
    {
        // A bare dot name, like .small, stands for its name.
        if (value is DotMember dot && dot.Node is { IsBareDot: true }) value = dot.Node.DotName;

        // Unwrap runs after the dot check, so a bare dot name is already plain text here.
        value = KScript.Runtime.Values.Unwrap(value);

        // Case doesn't matter; the answer is the member's own spelling.
        if (value is string s)
        {
            // If two members differ only in case, the first one enumerated wins.
            var match = Keys.FirstOrDefault(k => string.Equals(k, s.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;  // the member's own spelling, not the script's
        }

        // A spelling suggestion is offered only for text. Other values get the plain list of
        // members.
        var guess = value is string t ? Syntax.Text.Spelling.Closest(t, Keys) : null;
        throw new KScriptException($"{what} must be {Noun}: {string.Join(", ", Keys)}." +
            $" It was {KScript.Runtime.Values.Describe(value)}." + (guess != null ? $" Did you mean {guess}?" : string.Empty), "Type");
    }
}
