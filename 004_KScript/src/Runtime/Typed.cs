namespace KScript.Runtime;

/// <summary>
/// Values written for a declared type: a bare word (or a list of them) given where a type is known
/// reads as its text, the way the literal paths read it, so User(name: Ada) fills name with "Ada".
/// </summary>
internal static class Typed
{
    public static object? Value(object? value, TypeRef? type, Scope? closure, Module? module) => type is null ? value : value switch
    {
        BareWord word => word.Source,
        BareList list => list.Items.Select(item => Value(item, type, closure, module)).ToList(),
        _ => value
    };
}
