using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Data;

/// <summary>A stored password hash: it reads out as asterisks, never as the stored text.</summary>
internal sealed class PasswordHash(string stored) : IKObject
{
    public string Stored { get; } = stored;
    public string TypeName => "password_hash";
    public string ToText() => "********";
    public override string ToString() => "********";
    /// <summary>
    /// Equality is ordinal on the stored text, matching GetHashCode below.
    /// </summary>
    public override bool Equals(object? obj) => obj is PasswordHash other && other.Stored == Stored;
    public override int GetHashCode() => Stored.GetHashCode(StringComparison.Ordinal);
    public bool TryGetMember(string name, out object? value) { value = null; return false; }
    public bool TryCallMethod(CallContext call, string name, out object? result) { result = null; return false; }

    /// <summary>
    /// Returns false, never throws, both for text that can't form a password value and for a
    /// verification that raises a KScript error.
    /// </summary>
    public bool Verify(object? password)
    {
        var candidate = Values.Unwrap(password) as PasswordValue;
        // A password box hands over raw request text here.
        if (candidate is null && !PasswordValue.TryCreate(Values.ToStr(password), out candidate, out _))
            return false;
        try { return candidate.Verify(Stored); }
        catch (KScriptException) { return false; }
    }
}
