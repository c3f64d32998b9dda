using System.Runtime.ExceptionServices;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>How a declaration's own <c>&lt;catch&gt;</c> children answer a failure raised in one of its bodies.</summary>
internal static class CatchClauses
{
    /// <summary>Dispatches one clause of a native declaration. Returns when the clause does not own the failure. One that owns it
    /// must answer with a <c>&lt;return&gt;</c> that produces a value; when it returns nothing, or does not return at all, the
    /// failure continues.</summary>
    internal static void HandleDeclaration(Interpreter interpreter, MarkupElement clause, Scope scope, Module module, KScriptException error)
    {
        try
        {
            // An unowned clause returns without rethrowing, so the caller can try its next clause.
            if (!Handle(interpreter, clause, scope, module, error)) return;
        }
        catch (ReturnSignal bare) when (Values.Unwrap(bare.Value) == null) { }

        // This is reached when the clause owned the failure but gave no value. Rethrowing through
        // ExceptionDispatchInfo keeps the original error's stack trace. A return with a value
        // escapes past here as a ReturnSignal.
        ExceptionDispatchInfo.Throw(error);
    }

    internal static Scope BindReceiver(Scope closure, object receiver, bool recordFields)
    {
        // A child scope keeps the receiver's names out of the closure itself.
        var scope = closure.Child();
        if (recordFields)
        {
            if (receiver is Record current)
                foreach (var pair in current.ToList())
                if (current.Type.Field(pair.Key) is { Computed: true }) scope.Declare(pair.Key, pair.Value);
                else scope.BindField(current, pair.Key, current.Type.Module.Interpreter);
        }

        // A record's fields are bound rather than copied, so a write is read back instead of a copy taken before it;
        // any other receiver is declared as its unwrapped value.
        if (!recordFields) scope.Declare("value", Values.Unwrap(receiver));
        scope.Declare("this", receiver);
        return scope;
    }

    /// <summary>Runs one written <c>&lt;catch&gt;</c> child against a failure. Returns whether the clause owned it — its
    /// <c>type</c> matched and its <c>when</c> held; an unowned one lets the failure continue, as if it were not written at all.
    /// <c>as</c> names the error (<c>err</c> when omitted) and <c>when</c> is an x-text condition.</summary>
    internal static bool Handle(Interpreter interpreter, MarkupElement clause, Scope parent, Module module, KScriptException error)
    {
        var types = clause.GetAttributeValue("type");
        // With no type attribute, every error matches. Otherwise one of the listed names must
        // match.
        if (types != null && !CorePackage.ErrorNames(types).Any(t => ErrorTypes.Matches(error, t))) return false;

        var scope = parent.Child();
        // For example, as="$e" binds the error as e.
        var name = clause.GetAttributeValue("as")?.Trim().TrimStart('$') ?? "err";
        scope.Declare(name, error.ToValue());
        // The error is declared before when is evaluated, so the condition can read it.
        if (clause.GetAttribute("when")?.Value is { } when && !Values.Truthy(interpreter.EvaluateText(when, scope, module))) return false;

        using (ErrorTypes.Handle(error)) interpreter.ExecuteChildren(clause, scope, module);
        return true;
    }
}
