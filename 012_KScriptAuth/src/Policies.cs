using System.Runtime.CompilerServices;
using KScript.Data;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Auth;

/// <summary>
/// Policies: the rules for a model are a file of their own, declared with
/// <c>policy for Post { fn update(user, post) => ... }</c>, and an ability is checked when the call is made,
/// not inside it.
///
/// <para>
/// A policy is found by its model. When none is registered yet, the project's policies folder is loaded once,
/// and the model is looked up again. A policy for a base model answers for the models derived from it.
/// </para>
///
/// <para>
/// <c>before</c> is asked first; given true or false, that answer stands, and given anything else the ability
/// is asked after all. An ability whose user parameter is typed and not nullable is not run for a guest, who
/// is told to sign in instead.
/// </para>
/// </summary>
internal static class Policies
{
    // The policies registered so far, and the folders already loaded. The registry is per interpreter and
    // goes with it.
    private static readonly ConditionalWeakTable<Interpreter, Registry> Registries = new();

    /// <summary>
    /// The policies of one interpreter, by model, and the policy folders it has already loaded.
    /// </summary>
    private sealed class Registry
    {
        /// <summary>
        /// Keyed by the model type itself. Held also matches a same-named type from the same file.
        /// </summary>
        public readonly Dictionary<RecordType, Policy> ByModel = new();

        /// <summary>
        /// Full folder paths, added before the folder is read. A folder is loaded at most once per
        /// interpreter, even if it turns out to be missing or the model is still not found.
        /// </summary>
        public readonly HashSet<string> Loaded = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// The acting user: a test's, set with <c>acting_as()</c>, then the request's.
    /// </summary>
    public static object? User(KScriptHost host)
    {
        // The key counts even with a null value, so acting_as(null) makes the caller a guest
        // instead of falling back to the request's user.
        if (host.Items.TryGetValue(ActingKey, out var active))
        {
            return active;
        }

        var auth = AuthRequest.Current(host);
        // Inside a request, its own acting setting comes before its signed-in user. Outside a
        // request there is no user.
        return auth is not null && auth.Request.TryGetValue(ActingKey, out var requested) ? requested : auth?.User;
    }

    public const string Before = "before";
    public const string Folder = "policies";
    public const string SignIn = "Sign in first.";

    public const string ActingKey = "KScript.Auth.ActingAs";

    /// <summary>
    /// The following calls see <paramref name="user"/> as the acting user. Outside a request the setting goes
    /// back when the test's <c>it</c> block does, so one test signs in without affecting the next.
    /// </summary>
    public static object? ActAs(KScriptHost host, object? user)
    {
        // The cleanup is queued only on the first setting, so repeated calls in one test share it.
        // It clears the host's setting only.
        if (!host.Items.ContainsKey(ActingKey))
        {
            host.AfterTest.Add(() => host.Items.Remove(ActingKey));
        }

        host.Items[ActingKey] = user;
        var auth = AuthRequest.Current(host);
        if (auth is not null)
        {
            auth.Request[ActingKey] = user;
        }

        // A user is a user and a guest is not: setting a user clears the guest that was set before.
        if (user is not null)
        {
            // Setting a null user leaves any guest setting in place.
            host.Items.Remove(GuestKey);
            auth?.Request.Remove(GuestKey);
        }

        return user;
    }

    // The guest key set by acting_as_guest(), kept on the host and, inside a request, on the request too.
    public const string GuestKey = "KScript.Auth.ActingAsGuest";

    /// <summary>
    /// The following calls act as a guest, with no user signed in. Given an id, the guest with that key is
    /// used; given none, a new guest is made. The acting user is cleared, and outside a request the setting
    /// goes back when the test's <c>it</c> block does. Returns the guest.
    /// </summary>
    public static object? ActAsGuest(CallContext call, object? id)
    {
        var host = call.Host;
        id = Values.Unwrap(id);
        var model = id is null ? null : Owners.Parse(call, Values.ToStr(id));
        // A value given that Owners.Parse cannot read as a guest key is refused, not treated as
        // "no id".
        if (id is not null && model is null)
        {
            throw new KScriptException($"@acting_as_guest() takes a guest id, which is a Guest's key, not '{Values.ToStr(id)}'.", "Argument");
        }

        // With no id a new key is made. Otherwise the key is the parsed guest's own value.
        var key = model is null ? Owners.New(call) : Values.ToStr(Values.Unwrap(model));
        // The acting user is set to null, so User() gives no user both inside a request and
        // outside one.
        ActAs(host, null);
        if (!host.Items.ContainsKey(GuestKey))
        {
            host.AfterTest.Add(() => host.Items.Remove(GuestKey));
        }

        host.Items[GuestKey] = key;
        var auth = AuthRequest.Current(host);
        if (auth is not null)
        {
            auth.Request[GuestKey] = key;
        }

        // Returns the parsed guest when one was given, else the guest for the new key.
        return model ?? Owners.Parse(call, key);
    }

    /// <summary>The guest key <c>acting_as_guest()</c> set last, if any.</summary>
    internal static string? ActingGuest(KScriptHost host)
        => host.Items.TryGetValue(GuestKey, out var key) ? key as string : null;

    /// <summary>
    /// Registers a <c>policy</c> declaration: the model it is for, and its <c>fn</c> abilities. A policy goes
    /// at the top level of its file, and a model has one policy only.
    /// </summary>
    public static void Declare(ElementRun run)
    {
        var module = run.Module;
        var code = module.IsCode;
        var name = run.Raw("for")?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            throw run.Error(code ? "Write the model the policy is for: policy for Post { }." : "<policy> needs a model, such as <policy for=\"Post\">.", "for", "Syntax");
        }

        // Only a direct child of the module root is accepted.
        if (!ReferenceEquals(run.Element.Parent, module.Root))
        {
            throw run.Error(code ? "A policy goes at the top level of a file, not inside a block." : "<policy> must be a direct child of <kscript>.", null, "Syntax");
        }

        // The name must resolve to a record type in scope; a value, function or other name is
        // refused.
        if (!run.Scope.TryGet(name, out var found) || found is not RecordType model)
        {
            throw run.Error(PolicyRules.NoModel(name), "for", "Name");
        }

        var registry = Registries.GetOrCreateValue(run.Interpreter);
        // The same element declared again replaces its own entry. A different element for the same
        // model is an error.
        if (registry.ByModel.TryGetValue(model, out var existing) && !ReferenceEquals(existing.Element, run.Element))
        {
            throw run.Error($"{name} has two policies: at {existing.Where} and here. Keep one.", "for", "Syntax");
        }

        var policy = new Policy(model, module, run.Element);
        foreach (var child in run.Element.Children)
        {
            if (child is not MarkupElement element)
            {
                continue;
            }

            if (element.Name != "fn")
            {
                throw Located(element, code
                    ? $"policy for {name} {{ }} holds fn abilities only, not {element.Name}."
                    : "<policy> holds <fn> elements only, not <" + element.Name + ">.");
            }

            // A leading '@' is dropped, so "@update" and "update" are one ability.
            var ability = element.GetAttributeValue("name")?.Trim().TrimStart('@');
            if (string.IsNullOrEmpty(ability))
            {
                throw Located(element, code ? "Write the ability's name: fn update(user, post) => ..." : "<fn> needs a name, such as <fn name=\"update\">.");
            }

            if (policy.Abilities.ContainsKey(ability))
            {
                throw Located(element, $"The {name} policy has '{ability}' twice. Keep one.");
            }

            // Each ability gets its own child scope, so its parameters are not seen by the others.
            var scope = run.Scope.Child();
            var function = run.Interpreter.DeclareFunction(element, scope, module, null, null);
            // The count is known only once the function is declared.
            var tooMany = PolicyRules.TooManyParameters(name, ability, function.Parameters.Count);
            if (tooMany is not null)
            {
                throw Located(element, tooMany);
            }

            policy.Abilities[ability] = function;
        }

        // Registered only after every ability passes, so a failing declaration leaves nothing
        // behind.
        registry.ByModel[model] = policy;
    }

    private static KScriptException Located(MarkupElement element, string message)
        => new KScriptException(message, "Syntax") { Offset = element.NameSpan.Start };

    /// <summary>
    /// The policy for <paramref name="model"/>. When none is registered, the policies folder of the caller's
    /// project is loaded, once, and the model is looked up again.
    /// </summary>
    public static Policy? Find(Interpreter interpreter, Module? caller, RecordType model)
    {
        var registry = Registries.GetOrCreateValue(interpreter);
        if (Held(registry, model) is { } held)
        {
            return held;
        }

        // With no caller, or a caller without a directory, no folder is found and the lookup ends
        // here.
        var folder = ProjectFolder(caller?.Directory is { Length: > 0 } first ? ProjectConfig.Find(first) : null);
        // A missing folder is still marked loaded, so it is not checked again in this interpreter.
        if (folder is null || !registry.Loaded.Add(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        // Every subfolder is included, and the ordinal order makes the loading sequence the same
        // on every run. A failing file throws after the folder is already marked loaded.
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                                      .Where(ScriptFiles.IsScript).OrderBy(p => p, StringComparer.Ordinal))
        {
            interpreter.RunModule(interpreter.Load(file));
        }

        return Held(registry, model);
    }

    /// <summary>
    /// The policies folder of the project whose configuration file is <paramref name="file"/>, or null when
    /// there is none or it cannot be read.
    /// </summary>
    private static string? ProjectFolder(string? file)
    {
        try
        {
            // Only ProjectConfigException is turned into null; other errors propagate.
            return file is null ? null : PolicyRules.FolderOf(ProjectConfig.Load(file));
        }
        catch (ProjectConfigException)
        {
            return null;
        }
    }

    /// <summary>
    /// The model's own policy, else one for a model it derives from, else one for a model of the same name
    /// declared in the same file.
    /// </summary>
    private static Policy? Held(Registry registry, RecordType model)
    {
        if (registry.ByModel.TryGetValue(model, out var own))
        {
            return own;
        }

        // When several base policies match, the first one found in the registry answers.
        foreach (var policy in registry.ByModel.Values)
        {
            // A different type object with the same name from the same source path shares the
            // policy. A null module on either side does not match.
            if (!model.IsA(policy.Model) &&
                !(policy.Model.Name == model.Name && policy.Model.Module?.Path is { } source &&
                  source == model.Module?.Path))
            {
                continue;
            }

            return policy;
        }

        return null;
    }

    /// <summary>
    /// The ability's name, given first as a bare word or a string, such as <c>@can(update, $post)</c>.
    /// </summary>
    public static string AbilityName(CallContext call, object? value)
    {
        // Anything but a bare word or a non-blank string is refused.
        var name = Values.Unwrap(value) is BareWord bare ? bare.Name : Values.Unwrap(value) as string;
        if (string.IsNullOrWhiteSpace(name))
        {
            throw call.Error($"@{call.Name}() takes an ability's name first, such as @{call.Name}(update, $post).", "Argument");
        }

        return name.Trim();
    }

    public static Verdict Ask(CallContext call, string ability, object? target, out RecordType model)
    {
        target = Values.Unwrap(target);
        // When a model is given, the ability gets a null record.
        model = target switch
        {
            Record record => record.Type,
            RecordType type => type,
            _ => throw call.Error($"@{call.Name}() asks about a record or a model, such as @{call.Name}({ability}, $post) or @{call.Name}(create, Post), but got {Values.Describe(target)}.", "Argument"),
        };
        var policy = Find(call.Interpreter, call.Module, model)
            ?? throw call.Error(PolicyRules.NoPolicy(model.Name), "Name");
        // before is stored with the abilities but cannot be asked directly.
        if (!policy.Abilities.TryGetValue(ability, out var function) || ability == PolicyRules.Before)
        {
            throw call.Error(PolicyRules.NoAbility(model.Name, ability, policy.Abilities.Keys), "Name");
        }

        // Resolved once and passed to both before and the ability.
        var user = User(call.Host);

        // Given a true or false answer, before stands; given anything else the ability is asked after all.
        if (policy.Abilities.TryGetValue(PolicyRules.Before, out var before))
        {
            // Only a real bool decides; a truthy value such as 1 does not. A guest refused by
            // before's own user type gets null here, so the ability is asked.
            if (Run(call, before, user, null, out _) is bool decided)
            {
                return decided ? Verdict.Allowed : Verdict.Denied;
            }
        }

        var answer = Run(call, function, user, target as Record, out var guest);
        // A guest verdict comes before the answer. The ability's answer is judged by truthiness,
        // unlike before's.
        return guest ? Verdict.Guest : Values.Truthy(answer) ? Verdict.Allowed : Verdict.Denied;
    }

    /// <summary>
    /// Runs an ability with as many of the user and the record as it takes. When there is no user and the
    /// ability's user parameter is typed and not nullable, it is not run, and <paramref name="guest"/> is set.
    /// </summary>
    private static object? Run(CallContext call, UserFunction fn, object? user, Record? record, out bool guest)
    {
        guest = false;
        var arguments = new List<object?>();
        // An ability with no parameters is called with no arguments.
        if (fn.Parameters.Count > 0)
        {
            // A nullable type is the ability's statement that a guest is asked about as well as a user.
            var declared = fn.Parameters[0].Type;
            // An untyped user parameter lets the ability run for a guest, with null as the user.
            if (user is null && declared is not null && !declared.TrimEnd().EndsWith('?'))
            {
                guest = true;
                return null;
            }

            arguments.Add(user);
        }

        if (fn.Parameters.Count > 1)
        {
            // Null when a model, not a record, was asked about.
            arguments.Add(record);
        }

        return Values.Unwrap(call.Interpreter.Call(fn, arguments, scope: call.Scope, module: call.Module));
    }

    /// <summary>
    /// Asks the ability and throws when it is refused: forbidden for a user, unauthorized for a guest.
    /// </summary>
    public static void Authorize(CallContext call, string ability, object? target)
    {
        var denied = Ask(call, ability, target, out var model);
        // Allowed returns without throwing.
        switch (denied)
        {
            case Verdict.Denied:
                throw call.Error(PolicyRules.Denied(model.Name, ability, Values.Unwrap(target) is Record), "Forbidden");
            case Verdict.Guest:
                throw call.Error(PolicyRules.SignIn, "Unauthorized");
        }
    }
}
