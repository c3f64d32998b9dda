namespace KScript.Runtime;

/// <summary>A people handle as people write it: the at sign, one to thirty letters, digits, dot
/// (not adjacent, not leading), hyphen or underscore. Its name is kept in lower case.</summary>
public sealed class HandleName : ISemanticText, IKObject
{
    public const int MaxLength = 30;

    private HandleName(string name) => Name = name;

    /// <summary>The handle without its at sign.</summary>
    public string Name { get; }
    public string Text => "@" + Name;
    public string TypeName => "handle";

    /// <summary>Parses a handle; a reason says what is wrong when it is not one.</summary>
    public static bool TryParse(string? text, out HandleName? handle, out string reason)
    {
        handle = null;
        // Null reads as empty, and surrounding spaces are ignored, so " @Ann " parses.
        var s = (text ?? string.Empty).Trim();
        reason = Problem(s);
        if (reason is not null) return false;
        // Lower-cased here, so @Ann and @ann are the same handle for Equals and GetHashCode.
        handle = new(s[1..].ToLowerInvariant());
        return true;
    }

    private static string? Problem(string s)
    {
        if (s.Length == 0) return "it is empty";
        // The hint repeats the input in lower case, so "Ann" suggests @ann; input too long to be a
        // name falls back to @name.
        if (s[0] != '@') return "it must start with @, as in @" + (s.Length > 0 && s.Length <= MaxLength ? s.ToLowerInvariant() : "name");
        var name = s[1..];
        if (name.Length == 0) return "it needs a name after the @";
        // The limit counts the name without the at sign, so a handle is at most 31 characters.
        if (name.Length > MaxLength) return $"the name is longer than {MaxLength} characters";
        // Only ASCII letters and digits count, so accented letters are refused.
        var bad = name.FirstOrDefault(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_');
        if (bad != default) return $"'{bad}' can't be used in a handle (use letters, digits, _, . and -)";
        // A leading underscore is allowed; dot and hyphen are not.
        if (name[0] is '-' or '.') return "the name must start with a letter, a digit or _";
        if (name.EndsWith('.') || name.EndsWith('-')) return "the name can't end with . or -";
        if (name.Contains("..")) return "the name can't have two dots in a row";
        return null;
    }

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
    public string ToText() => Text;
    public override bool Equals(object? obj) => obj is HandleName other && other.Name == Name;
    public override int GetHashCode() => Name.GetHashCode(StringComparison.Ordinal);
    public override string ToString() => Text;
}
