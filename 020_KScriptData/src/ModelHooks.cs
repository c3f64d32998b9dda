using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Data;

/// <summary>
/// Model lifecycle hooks: KScript calls these methods when a record is saved, created or deleted, in the same
/// database transaction as the change itself. The vocabulary of hook names belongs to the data layer, not
/// the interpreter.
/// </summary>
public static class ModelHooks
{
    /// <summary>
    /// These names must match the entries in All, since IsHook checks only All.
    /// </summary>
    public const string Creating = "creating";
    public const string Created = "created";
    public const string Saving = "saving";
    public const string Saved = "saved";
    public const string Deleting = "deleting";
    public const string Deleted = "deleted";

    /// <summary>Whether the name is one a model may declare as a lifecycle hook.</summary>
    public static bool IsHook(string name) => All.Any(h => h.Name == name);

    /// <summary>The model rule broken by a hook declaration's parameters.</summary>
    public static string TakesNothing(string name) =>
        "fn " + name + "() is a model hook, and hooks take no parameters: the record's fields and $this are its variables.";

    /// <summary>Whether the record type declares hooks that run after the change.</summary>
    internal static bool HasAfterHooks(RecordType type) =>
        type.OwnMethods.ContainsKey(Created) || type.OwnMethods.ContainsKey(Saved) || type.OwnMethods.ContainsKey(Deleted);

    /// <summary>
    /// Runs one hook declared on the record type, in the caller's transaction, with <c>$this</c> and the fields bound.
    /// </summary>
    internal static void Run(CallContext call, Record record, string hook)
    {
        // A type without this hook is not an error: the save or delete goes on without it.
        if (!record.Type.OwnMethods.TryGetValue(hook, out var body)) return;
        var owner = record.Type.MethodOwner(hook, body);
        // The hook's scope is the declaring type's closure, with the record bound as the receiver.
        var scope = CatchClauses.BindReceiver(owner.Closure, record, recordFields: true);
        var function = call.Interpreter.DeclareFunction(body, scope, owner.Module, record.Type.Catches, receiver: record);
        // Parameters are checked only when the hook runs, and raise a Syntax error.
        if (function.Parameters.Count > 0) throw new KScriptException(TakesNothing(hook), "Syntax");
        // Called with no arguments, in the caller's scope and module, so it shares the caller's
        // transaction.
        call.Interpreter.Call(function, [], null, call.Scope, call.Module);
    }

    /// <summary>Each hook's name and role.</summary>
    public static readonly IReadOnlyList<(string Name, string Description)> All = new (string Name, string Description)[]
    {
        ("saving", "Runs before a record is inserted or updated. Change its fields here (a slug, an audit field); an error stops the save."),
        ("saved", "Runs after a record is inserted or updated, in the same transaction: an error undoes the save."),
        ("creating", "Runs before a new record is inserted, after saving. An error stops the insert."),
        ("created", "Runs after a new record is inserted, before saved. An error undoes the insert."),
        ("deleting", "Runs before a record is deleted (or marked deleted). An error keeps the record."),
        ("deleted", "Runs after a record is deleted, in the same transaction: an error undoes the delete."),
    };
}
