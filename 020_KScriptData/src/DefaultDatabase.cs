using KScript.Runtime;

namespace KScript.Data;

/// <summary>
/// The <c>$db</c> variable: the default connection of the script's folder, looked up each time it is used, so a
/// script that never touches the database opens none, and a test's own database is the one it reaches.
/// </summary>
internal sealed class DefaultDatabase : IKObject
{
    private readonly KScriptHost host;
    private readonly string folder;

    public DefaultDatabase(KScriptHost host, string folder)
    {
        this.host = host;
        this.folder = folder;
    }

    public Database Resolve() => Database.For(host, folder, null);

    public string TypeName => "database";

    public bool TryGetMember(string name, out object? value) => Resolve().TryGetMember(name, out value);

    public bool TryCallMethod(CallContext call, string name, out object? result) => Resolve().TryCallMethod(call, name, out result);

    public string ToText() => Resolve().ToText();

    public override string ToString() => ToText();

    public override bool Equals(object? obj) => Resolve().Equals(obj);

    public override int GetHashCode() => Resolve().GetHashCode();
}
