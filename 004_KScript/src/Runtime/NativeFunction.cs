namespace KScript.Runtime;

/// <summary>A Ksc native function; receives the arguments and a <see cref="CallContext"/>.</summary>
public sealed class NativeFunction : ICallable
{
    /// <summary>
    /// The handler is the whole behaviour: Call passes the context straight through, so argument
    /// checks belong inside the handler.
    /// </summary>
    private readonly Func<CallContext, object?> body;

    /// <summary>Wraps a native handler exposed to scripts under the given name.</summary>
    public NativeFunction(string name, Func<CallContext, object?> body)
    {
        Name = name;
        this.body = body;
    }

    /// <summary>The name the function is exposed as.</summary>
    public string Name { get; }

    /// <summary>Runs the handler for one call.</summary>
    public object? Call(CallContext call) => body(call);

    /// <inheritdoc />
    public override string ToString() => "@" + this.Name;
}
