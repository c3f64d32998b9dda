using KScript.Metadata;

namespace KScript.Runtime;

/// <summary>What a package registers: its info, the handler that runs it, and the package.</summary>
public abstract class Definition<TInfo, THandler>(TInfo info, THandler handler, KScriptPackage? package)
{
    public TInfo Info { get; } = info;
    public THandler Handler { get; } = handler;
    public KScriptPackage? Package { get; } = package;
}

/// <summary>An element a package registers.</summary>
public sealed class ElementDefinition : Definition<ElementInfo, ElementHandler>
{
    internal ElementDefinition(ElementInfo info, ElementHandler handler, KScriptPackage? package) : base(info, handler, package) { }

    public string Name => Info.Name;
    /// <summary>The handler reads the element's content itself; the interpreter doesn't run the children first.</summary>
    public bool OwnsContent { get; init; }
    /// <summary>Runs before the rest of its block, wherever it stands (declarations).</summary>
    public bool Hoisted { get; init; }
}

/// <summary>A command a package registers: <c>@name(...)</c>.</summary>
public sealed class CommandDefinition : Definition<CallableInfo, CommandHandler>
{
    internal CommandDefinition(CallableInfo info, CommandHandler handler, KScriptPackage? package) : base(info, handler, package) { }

    public string Name => Info.Name;
    public object Invoke(CallContext call) => Handler(call);
}

/// <summary>A method a package registers on a value's type: <c>value-&gt;name(...)</c>.</summary>
public sealed class MethodDefinition : Definition<CallableInfo, MethodHandler>
{
    internal MethodDefinition(CallableInfo info, MethodHandler handler, KScriptPackage? package) : base(info, handler, package) { }

    public string Name => Info.Name;
    public string Receiver => Info.ReceiverType;
}
