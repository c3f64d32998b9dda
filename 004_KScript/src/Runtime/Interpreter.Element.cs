using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

public sealed partial class Interpreter
{
    /// <summary>
    /// Runs one element through its package's handler and gives back what it says about the if/elif
    /// chain. A statement of a body counts a step and is a place the debugger stops. An error is
    /// placed at the element and shown to the debugger once; a control signal goes up as it is.
    /// </summary>
    internal bool? ExecuteElement(MarkupElement e, Scope scope, Module module, bool? chain, bool statement)
    {
        var definition = module.DefinitionOf(e) ?? ResolveElement(module, e);
        if (statement)
        {
            Step();
            if (Options.Debugger != null) DebugStatement(e, scope, module, chain);
        }
        try
        {
            return definition.Handler(new ElementRun(this, module, e, definition, scope, chain));
        }
        catch (KScriptException error)
        {
            Pending = null;
            throw DebugThrown(Located(error, module, e.Span.Start));
        }
        catch (ControlSignal)
        {
            throw;
        }
        catch (OperationCanceledException) when (Options.Cancellation.IsCancellationRequested)
        {
            Pending = null;
            throw Located(new KScriptException((Wording)"The script was stopped.", "Cancelled", null), module, e.Span.Start);
        }
        catch (Exception other) when (Wrap(other) is { } wrapped)
        {
            Pending = null;
            throw DebugThrown(Located(wrapped, module, e.Span.Start));
        }
    }

    /// <summary>A compiled statement's failure under failure handling: the statement fails at its element.</summary>
    internal ControlSignal? FailInStatement(FastBlocks.StatementFailure failure, Scope scope, Module module, MarkupElement? at, MarkupElement e)
    {
        failure.Stick();
        throw Located(new KScriptException((Wording)$"<{(at ?? e).Name}> failed: a value wasn't the kind this statement works on.", "Type"), module, (at ?? e).Span.Start);
    }

    /// <summary>A variable's value, read as an expression reads it.</summary>
    internal object Variable(string name, VariableNode node, Scope scope, EvalContext ctx) => Evaluate(node, scope, ctx);
}
