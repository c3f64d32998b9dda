using System.Runtime.CompilerServices;

namespace KScript.Runtime;

/// <summary>
/// <c>inject</c>: hand back a RECORD, the one thing that has no literal syntax. A
/// model is a value you cannot write one in, so making one means reading one
/// somewhere: from a request, from the database. The function that wants one
/// should not have to say which, and Injection is the one place that knows every
/// place.
///
/// A package that has a way to do the finding calls <see cref="AddSource"/>;
/// until one has, nothing here finds anything, so injecting on its own is an
/// error that names the model rather than a crash.
///
/// <para>Only <c>@inject()</c> in the DEFAULT of a function's input reads the
/// model from that input. Anywhere else it needs the model named.</para>
/// </summary>
public static class Injection
{
    /// <summary>
    /// The scope variable holding the input being filled while a function's input
    /// defaults are applied. Only <c>@inject()</c> without a model reads it: that is
    /// what lets the default of <c>fn create(post: Post = @inject())</c> know that
    /// <c>Post</c> is the model.
    /// </summary>
    internal const string InputVariable = "\u0001input";

    /// <summary>
    /// Authorises an injected record when <c>can:</c> is given. Its arguments are the
    /// call context, the permission NAME (a bare word, such as <c>edit</c>), and the
    /// loaded record. KScript.Auth is loaded just before it is called, so a script
    /// that only injects and never authorises does not load it.
    /// </summary>
    public static System.Action<CallContext, string, object>? Authorizer { get; set; }

    /// <summary>The word a script calls it by.</summary>
    public const string Command = "inject";

    /// <summary>The message for <c>@inject()</c> on its own.</summary>
    public const string NeedsModel = "@inject() on its own needs the model to find: @inject(Post). Only as the default of an input, post: Post = @inject(), does it read the model from the input.";

    /// <summary>A package registers a way to find its record. Idempotent: a
    /// package that loads twice does not register twice.</summary>
    public static void AddSource(Source source)
    {
        // Registration can run while Inject snapshots the list on another thread, so both go
        // through this lock.
        lock (sources)
        {
            // Delegates compare equal when they share method and target, so the same source
            // registered twice is kept once.
            if (!sources.Contains(source))
                sources.Add(source);
        }
    }

    /// <summary>The message for an argument that is not a model.</summary>
    public static string TakesModel(string got) =>
        "@inject() takes a model, such as @inject(Post), but got " + got + ".";

    /// <summary>The message for a bare word that names no model.</summary>
    public static string NoModelNamed(string name) =>
        "@inject() takes a model, and there is no model named " + name + " here. Import the file that declares it.";

    /// <summary>The message for an input whose type is not a model.</summary>
    public static string InputIsNotModel(string input, string type) =>
        $"@inject() fills an input whose type is a model, and '{input}' is {type}.";

    /// <summary>The message for a type that is not a model.</summary>
    public static string NotModel(string type) =>
        "@inject() finds the record of a model, and " + type + " isn't a model.";

    private static readonly List<Source> sources = new();

    /// <summary>
    /// Finds a record — or not: tried in registration order, against the
    /// request the spot hands it.
    /// </summary>
    public delegate bool Source(InjectRequest request, out object? record);

    /// <summary>One input being filled: the declaration that owns it and the
    /// input's field.</summary>
    internal sealed record Input(RecordType Owner, FieldDefinition Field);

    /// <summary>
    /// The order matters: settle the model first (from the argument, else from the input being
    /// filled), then reject a non-model, then ask the sources. A wrong argument is reported before
    /// any source runs.
    /// </summary>
    internal static object? Inject(CallContext call)
    {
        // The input being filled. It is present only while input defaults are
        // being applied, so exactly when @inject() could still mean the input
        // rather than a model to find.
        Input? filling = call.Scope != null
            && call.Scope.TryGet(InputVariable, out object? it) ? it as Input : null;

        object? first = Values.Unwrap(call.Arg(0, "model"));
        string? from = call.Has(1, "from") ? NameOf(call.Arg(1, "from")) : null;

        RecordType model;
        if (first is RecordType declared)
            model = declared;
        else if (first is BareWord tell)
            // A bare word that names no model: the message says so.
            throw call.Error(NoModelNamed(tell.Name), "Argument");
        else if (first != null)
            // Anything else is a mistake about what this takes, and naming that
            // beats quietly finding nothing.
            throw call.Error(TakesModel(Values.Describe(first)), "Argument");
        else
        {
            // With no model named and no input being filled, there is nothing to infer the model
            // from.
            if (filling is null)
                throw call.Error(NeedsModel, "Argument");
            // The model left out: it is the type of the input being filled, which
            // must be a plain name of a record the app declares.
            TypeRef? wanted = filling.Field.Type;
            // Only a plain, non-built-in type that resolves to a record in the owner's scope can
            // name the model.
            model = wanted is { IsSimple: true, IsBuiltIn: false }
                && Shapes.Resolve(wanted, filling.Owner.Closure, filling.Owner.Module) is RecordType m
                ? m
                : throw call.Error(InputIsNotModel(filling.Field.Name, wanted!.ToString()), "Type");
        }

        // Only a model has a record to find.
        if (model.Tag is not IRecordKind disposition)
            throw call.Error(NotModel(model.Name), "Type");

        // The key a request knows its record by: the one named with from:, else
        // the input's own name, else the model's name snake_cased.
        var request = new InjectRequest(call, model,
            from ?? filling?.Field.Name ?? Conventions.ToSnakeCase(model.Name), from != null);

        // The sources are copied under the lock and called outside it. A slow source then never
        // blocks AddSource, and a registration made mid-loop cannot break the iteration.
        Source[] all;
        lock (sources) { all = sources.ToArray(); }
        // The permission is read once, before any source runs, whichever source answers.
        string? can = call.Has(2, "can") ? NameOf(call.Arg(2, "can")) : null;
        foreach (Source source in all)
            if (source(request, out object? record))
            {
                // The permission is checked only on a record a source actually found. Without
                // can:, the record is returned as found.
                if (can != null)
                {
                    // Loaded only now that it is used, so a script that only
                    // injects never loads code it does not need.
                    call.Interpreter.Packages.Get("KScript.Auth").EnsureRegistered();
                    // The record is returned only after the authorizer returns.
                    Authorizer!(call, can, record);
                }
                return record;
            }
        // No source claimed the request. Inside an input default, the message names the owner and
        // the input that was left empty.
        throw call.Error(filling is null
            ? $"There is no route to take a {model.Name} from."
            : $"{filling.Owner.Name} needs '{filling.Field.Name}': nothing was passed, and there is no " +
              $"route to take a {model.Name} from.", "Context");
    }

    /// <summary>
    /// A bare word and a string give the same name, so from: post and from: "post" mean the same
    /// key.
    /// </summary>
    private static string? NameOf(object? value) =>
        Values.Unwrap(value) is BareWord w ? w.Name : Values.ToStr(value);

}
