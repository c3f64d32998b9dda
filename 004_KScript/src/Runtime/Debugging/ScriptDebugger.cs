using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime.Debugging;

/// <summary>Hooks through which a host follows the interpreter as it runs a script.</summary>
public abstract class ScriptDebugger
{
    /// <summary>About to execute a statement; the point where a breakpoint holds.</summary>
    public abstract void Statement(Interpreter interpreter, DebugStack stack);

    /// <summary>An exception has just been thrown.</summary>
    public virtual void Thrown(Interpreter interpreter, DebugStack stack, KScriptException error)
    {
    }
}

/// <summary>One invocation's frame: what it is in, the statement it is on, and its locals.</summary>
public sealed class DebugFrame
{
    internal DebugFrame(string name, Module? module, MarkupElement? statement, int depth)
    {
        Name = name;
        Module = module;
        Statement = statement;
        Depth = depth;
    }

    public string Name { get; }
    public Module? Module { get; private set; }
    public MarkupElement? Statement { get; private set; }
    public int Depth { get; }

    /// <summary>The locals at <see cref="Statement"/>.</summary>
    public Scope? Scope { get; private set; }

    public int Line => Position.Line;
    public int Column => Position.Column;
    /// <summary>
    /// A frame with no statement yet, such as the root frame, reports position (0, 0).
    /// </summary>
    private (int Line, int Column) Position => Statement == null || Module == null ? (0, 0) : Module.PositionOf(Statement.Span.Start);

    internal void At(Module module, MarkupElement statement, Scope scope)
    {
        Module = module;
        Statement = statement;
        Scope = scope;
    }
}

/// <summary>The invocation stack of one run.</summary>
public sealed class DebugStack
{
    private readonly List<DebugFrame> frames = new();

    /// <summary>
    /// The root frame at depth 0 keeps the list nonempty, and so Top valid, unless that frame
    /// itself is passed to Leave.
    /// </summary>
    internal DebugStack(Module module) =>
        frames.Add(new DebugFrame(module.DisplayName, module, null, 0));

    public DebugFrame Top { get { lock (frames) return frames[^1]; } }
    public int Count { get { lock (frames) return frames.Count; } }

    /// <summary>Innermost first.</summary>
    public IReadOnlyList<DebugFrame> Frames { get { lock (frames) return frames.AsEnumerable().Reverse().ToList(); } }

    /// <summary>The exception being thrown.</summary>
    internal KScriptException? LastThrown { get; set; }

    internal DebugFrame? Enter(ICallable fn)
    {
        // Only block-bodied user functions and lambdas get frames; every other callable falls to
        // default, leaving name null.
        var (name, module, body) = fn switch
        {
            UserFunction { ValueExpression: null } f => (f.Name, f.Module, f.Element),
            Lambda l when l.BlockBody is { } block => ("fn", l.Context.Module, block),
            _ => default
        };
        if (name == null) return null; // A one-expression function is not an invocation anyone steps into.
        lock (frames)
        {
            // Depth is the count before adding: 0 for the root, 1 for the first call.
            var frame = new DebugFrame(name, module, body, frames.Count);
            frames.Add(frame);
            return frame;
        }
    }

    internal void Leave(DebugFrame frame)
    {
        // Removal is by reference, so it takes out that frame even when it is not on top.
        lock (frames) frames.Remove(frame);
    }
}
