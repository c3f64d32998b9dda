using KScript.Metadata;

namespace KScript.Runtime;

/// <summary>An element a package registers: its info, the handler that runs it, and the package.</summary>
public sealed class ElementDefinition
{
    internal ElementDefinition(ElementInfo info, ElementHandler handler, KScriptPackage? package)
    {
        Info = info;
        Handler = handler;
        Package = package;
    }

    public string Name => Info.Name;
    public ElementInfo Info { get; }
    public ElementHandler Handler { get; }
    public KScriptPackage? Package { get; }
    /// <summary>The handler reads the element's content itself; the interpreter doesn't run the children first.</summary>
    public bool OwnsContent { get; init; }
    /// <summary>Runs before the rest of its block, wherever it stands (declarations).</summary>
    public bool Hoisted { get; init; }
}

/// <summary>A command a package registers: <c>@name(...)</c>.</summary>
public sealed class CommandDefinition
{
    internal CommandDefinition(CallableInfo info, CommandHandler handler, KScriptPackage? package)
    {
        Info = info;
        Handler = handler;
        Package = package;
    }

    public string Name => Info.Name;
    public CallableInfo Info { get; }
    public CommandHandler Handler { get; }
    public KScriptPackage? Package { get; }

    public object Invoke(CallContext call) => Handler(call);
}

/// <summary>A method a package registers on a value's type: <c>value-&gt;name(...)</c>.</summary>
public sealed class MethodDefinition
{
    internal MethodDefinition(CallableInfo info, MethodHandler handler, KScriptPackage? package)
    {
        Info = info;
        Handler = handler;
        Package = package;
    }

    public string Name => Info.Name;
    public string Receiver => Info.ReceiverType;
    public CallableInfo Info { get; }
    public MethodHandler Handler { get; }
    public KScriptPackage? Package { get; }
}
