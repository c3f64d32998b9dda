using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Data;

/// <summary>
/// The rules the declaration form runs against the request: unique checks a value is not already
/// stored on another record, exists checks it is – the two ordinary jobs of a signup form. Each is
/// given the model and the field it reads, so the rule reads as that.
/// </summary>
internal static class RequestRules
{
    /// <summary>
    /// Returns null when the rule holds and a short message when it fails. "unique" fails when any
    /// stored record already has the value; any other rule fails when none has it.
    /// </summary>
    public static string? Check(Interpreter interpreter, Scope scope, Module module, string rule, string target, object? value)
    {
        // A null target splits to one empty part and is refused below. "Post.slug" gives model
        // Post and field slug, while "a.b.c" is refused.
        var parts = (target ?? string.Empty).Trim().Split('.');
        string model = parts[0];
        string? field = parts.Length > 1 ? parts[1] : null;
        if (parts.Length > 2 || model.Length == 0)
            throw new KScriptException($"{rule}: names a model and its field, such as {rule}: Post.slug, not {target}.", "Type");

        object? declaredValue = null;
        bool declared = scope is not null && scope.TryGet(model, out declaredValue);
        var info = declared ? ModelInfo.Of(declaredValue) : null;
        if (info is null)
            throw new KScriptException(
                $"{rule}: names {model}, which isn't a model this file can see. Import the file that declares it.", "Type");

        if (field is null)
        {
            if (rule == "unique")
                // `unique` can only look on the way in: an email form checks the new address
                // before the record exists.
                throw new KScriptException($"unique: needs the field to look in, such as unique: {info.Name}.email.", "Type");
            // With no field named, the value is looked up in the model's key column.
            field = info.Key;
        }

        if (info.Column(field) is null)
            throw new KScriptException(
                $"{rule}: names {info.Name}.{field}, but {info.Name} has no field {field}.", "Type");

        // Semantic text is compared by the text it carries.
        value = value is ISemanticText semanticText ? semanticText.Text : value;
        var call = new CallContext(interpreter, rule, System.Array.Empty<object?>(), null, scope, module, false);
        var query = new Query(Database.For(call, info), info.Table, info);
        // This counts matching rows rather than fetching them, since only "any at all" matters.
        bool taken = query.And(query.Equalities(new[] { new KeyValuePair<string, object?>(field, value) },
            rule)).Count(call) > 0;

        if (rule == "unique")
            return taken ? "is already taken" : null;
        return taken ? null : $"doesn't match any {info.Name}";
    }
}
