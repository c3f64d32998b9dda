namespace KScript.Runtime;

/// <summary>
/// Control flow that leaves a block: break, continue, return, exit, and the signals packages add.
/// It is thrown, or set on <see cref="Interpreter.Pending"/> where a compiled block hands it back.
/// </summary>
public class ControlSignal : Exception
{
    public ControlSignal() { }

    public ControlSignal(string message) : base(message) { }

    /// <summary>The module and offset of the statement that sent it, to place an error about it.</summary>
    public Module? Module { get; init; }
    public int? Offset { get; init; }
}

/// <summary><c>break</c>: leaves the innermost loop.</summary>
public sealed class BreakSignal : ControlSignal
{
    public BreakSignal() : base("break outside a loop.") { }
}

/// <summary><c>continue</c>: goes on with the innermost loop's next item.</summary>
public sealed class ContinueSignal : ControlSignal
{
    public ContinueSignal() : base("continue outside a loop.") { }
}

/// <summary><c>return</c>: leaves the function with its value.</summary>
public sealed class ReturnSignal(object? value) : ControlSignal("return outside a function.")
{
    public object? Value { get; } = value;
}

/// <summary><c>exit</c>: ends the script with an exit code.</summary>
public sealed class ExitSignal(int code) : ControlSignal($"exit({code})")
{
    public int Code { get; } = code;
}
