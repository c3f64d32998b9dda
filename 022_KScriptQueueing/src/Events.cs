using System.Linq;
using System.Runtime.CompilerServices;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Queueing;

/// <summary>
/// Events and listeners (architecture/queues.md: "Events and listeners","Making all of this a package").
/// An event is a named type — event OrderPlaced { ... } — that rides through the same event plumbing as
/// every other type. Code runs for it two ways: <listener for="OrderPlaced"> holding named fns that take
/// the event, and a job that names it, listens_to="OrderPlaced", whose fields come from the event's. An
/// event with no listeners is a no-op, and there's no registry in the project, because the events
/// directory already is the list.
/// </summary>
internal static class Events
{
    /// <summary>The folder a project's event definitions and listener files live in.</summary>
    public const string Folder = "listeners";

    /// <summary>Which RecordTypes are events, captured once when one is declared.</summary>
    private static readonly ConditionalWeakTable<RecordType, object>
        EventTypes = new();

    /// <summary>
    /// Membership is all that matters here: the stored value is never read, and a null type is
    /// never an event.
    /// </summary>
    public static bool IsEvent(RecordType? type) =>
        type is not null && EventTypes.TryGetValue(type, out _);

    // ---- declaration ---------------------------------------------------------

    /// <summary>
    /// `event Name { fields }`: a record with the event marker, so it's serialisable, listeners take it,
    /// and dispatch_event() and job() name it.
    /// </summary>
    public static RecordType Declare(ElementRun run)
    {
        var name = run.VariableName("name", true);
        // The error offers the capitalised spelling, so "orderPlaced" suggests "OrderPlaced.".
        if (!char.IsUpper(name[0]))
        {
            throw run.Error(
                $"Event names start with a capital letter, like types: {char.ToUpperInvariant(name[0])}"
                + name[1..] + ".", "name", "Syntax");
        }

        var type = new RecordType(name, run.Raw("description"), ExtraKeys.Error, run.Scope, run.Module);
        Shapes.AddFields(run, type, true);
        // The marker is keyed by this RecordType instance, not by name. The weak table lets the
        // marker go when the type is collected.
        EventTypes.AddOrUpdate(type, true);
        return type;
    }

    // ---- <listener for="EventName"> ------------------------------------------

    /// <summary>
    /// What the `for` markup holds: named functions that each take the event. They're ordinary fns,
    /// declared in the file's own scope, so they close over the file's own state: `private var queued = 0`
    /// in a listener file is a listener with memory, and an event with no listeners stays a no-op.
    /// The functions are indexed, like listen's handlers, under the element they came from: loading the
    /// file again is how you change a listener, and the old one is replaced rather than doubled.
    /// </summary>
    public static void DeclareListener(ElementRun run)
    {
        // Picks the wording of each error: code syntax for code modules, markup syntax otherwise.
        var writing = run.Module.IsCode;
        var eventName = run.Raw("for")?.Trim();
        var type = EventNamed(run, eventName);
        var listeners = For(run.Interpreter, type.Name);

        // Drops the functions this same element registered before, so running it again replaces
        // them instead of appending.
        listeners.Functions.RemoveAll(f => ReferenceEquals(f.Element.Parent, run.Element));

        // Ordinal, so "send" and "Send" count as two different listeners.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var child in run.Element.Children)
        {
            // Text and other non-element children are skipped, not rejected.
            if (child is not MarkupElement fn)
            {
                continue;
            }

            if (fn.Name != "fn")
            {
                throw Located(fn, writing
                    ? $"listener for {eventName} {{ }} holds fn listeners only, not {fn.Name}."
                    : "<listener> holds <fn> elements only, not " + $"<{fn.Name}>.");
            }

            // Surrounding whitespace and a leading '@' are ignored, so "@send" and "send" collide.
            var name = fn.GetAttributeValue("name")?.Trim().TrimStart('@');
            if (string.IsNullOrEmpty(name))
            {
                throw Located(fn, writing
                    ? "Name what the listener does: fn send_receipt(event: " + eventName + ") { }."
                    : "<fn> needs a name, such as <fn name=\"send_receipt\">.");
            }

            // One of each name, like a function's parameters and a function body's locals: two fn
            // listeners with the same name makes the listeners list ambiguous.
            if (!names.Add(name))
            {
                throw Located(fn, $"The {eventName} listener has '{name}' twice. Keep one.");
            }
            // Each function gets its own child of the file's scope, so functions share the file's
            // state but not each other's locals.
            var function = run.Interpreter.DeclareFunction(fn, run.Scope.Child(), run.Module);
            // Only the count is checked here: one parameter, whatever its type.
            if (function.Parameters.Count != 1)
            {
                throw Located(fn, TakesTheEvent(eventName, name));
            }

            // Insertion order is the order dispatch runs them in.
            listeners.Functions.Add((fn, name, function));
        }
    }

    /// <summary>The one message every "this listener takes the wrong parameters" case uses.</summary>
    public static string TakesTheEvent(string eventName, string fn) =>
        $"A listener takes the event and nothing else: fn {fn}(event: {eventName}).";

    // ---- a job that listens to an event ---------------------------------------

    /// <summary>
    /// job SomeJob from ... listens_to="OrderPlaced": the job's fields are the event's. Every field of
    /// the job that is neither optional nor computed must be one of the event's fields.
    /// </summary>
    public static void AddJob(ElementRun run, JobType job, string eventName)
    {
        var type = EventNamed(run, eventName, "listens_to");

        // A job may also hold optional or computed fields the event doesn't have: those are filled
        // from its own defaults, because the event only supplies what it names.
        foreach (var field in job.Fields.Fields)
        {
            // Fields are matched by name only; their types aren't compared.
            if (type.Field(field.Name) is null && !field.Optional && !field.Computed)
            {
                throw run.Error(JobFieldMissing(job.Name, type.Name, field.Name), "listens_to", "Syntax");
            }
        }

        var listeners = For(run.Interpreter, type.Name);
        // A job is identified by name and file, so reloading its file replaces it. The same name
        // from another file is kept alongside.
        listeners.Jobs.RemoveAll(j => j.Name == job.Name && j.File == job.File);
        listeners.Jobs.Add(job);
    }

    /// <summary>The wording of that rule.</summary>
    public static string JobFieldMissing(string job, string eventName, string field) =>
        $"{job} listens to {eventName}, so its fields come from the event's, and {eventName} has no "
        + $"'{field}'. Give it a default or add the field to {eventName}.";

    /// <summary>Finds the event a name refers to in the module's scope: a module refers to the event by its import.</summary>
    private static RecordType EventNamed(ElementRun run, string? name, string attribute = "for")
    {
        // The name has to resolve in this module's scope to a RecordType, which is why an event is
        // usable only where it's imported.
        if (string.IsNullOrEmpty(name) || !run.Scope.TryGet(name, out var value) || value is not RecordType type)
        {
            throw run.Error($"There's no event called {name}. Declare it with event {name} "
                                + "{ } (in events/), and import it here.", attribute, "Name");
        }

        // A RecordType declared as an ordinary type, not through Declare, is refused here.
        if (!IsEvent(type))
        {
            throw run.Error($"{name} isn't an event. Declare it with event {name} {{ }} instead of type.", attribute, "Type");
        }

        return type;
    }

    // ---- the registry ---------------------------------------------------------

    /// <summary>
    /// The listeners, per event, in load order. A ConditionalWeakTable, so each interpreter's listeners
    /// die with it: there's no global to leak between tests or hosts.
    /// </summary>
    private static readonly ConditionalWeakTable<Interpreter, Registry> Registries = new();

    private static Listeners For(Interpreter interpreter, string eventName)
    {
        var registry = Registries.GetOrCreateValue(interpreter);
        if (!registry.ByEvent.TryGetValue(eventName, out var listeners))
        {
            // Declaring creates the entry on demand; Dispatch looks up without creating, so
            // dispatching an unheard-of event leaves the registry unchanged.
            registry.ByEvent[eventName] = listeners = new Listeners();
        }

        return listeners;
    }

    /// <summary>
    /// Points the error at the offending element's name.
    /// </summary>
    private static KScriptException Located(MarkupElement node, string message) => new(message, "Syntax")
    {
        Offset = node.NameSpan.Start,
    };

    private sealed class Registry
    {
        public readonly System.Collections.Generic.Dictionary<string, Listeners>
            ByEvent = new(StringComparer.Ordinal);
        /// <summary>
        /// Full paths of listener folders already attempted, successfully or not.
        /// </summary>
        public readonly HashSet<string> Loaded = new(StringComparer.Ordinal);
    }

    private sealed class Listeners
    {
        public readonly List<(
            MarkupElement Element,
            string Name,
            UserFunction Function)> Functions = new();
        public readonly List<JobType> Jobs = new();
    }

    // ---- @dispatch_event() -----------------------------------------------------

    /// <summary>
    /// @dispatch_event(event): runs the event's listeners and pushes the jobs that listen to it. The
    /// project's listener folder is loaded first, once per interpreter. The result is how many listeners
    /// and jobs ran, 0 when nothing listens.
    /// </summary>
    public static object? Dispatch(CallContext call)
    {
        var event_ = Values.Unwrap(call.Arg(0, "event"));
        if (event_ is not Record record || !IsEvent(record.Type))
        {
            throw call.Error("@dispatch_event() takes an event, such as "
                                 + "@dispatch_event(OrderPlaced(order_id: 7)), not "
                                 + $"{Values.Describe(event_)}. Declare one with event OrderPlaced "
                                 + "{ order_id: int }.", "Type");
        }

        // This has to come before the lookup, because loading the folder is what registers its
        // listeners and jobs.
        LoadProject(call);
        if (!Registries.GetOrCreateValue(call.Interpreter).ByEvent.TryGetValue(record.Type.Name,
                out var listeners))
        {
            // Counts are returned as doubles, the same as the total below.
            return 0d;
        }

        // Each listener runs in the scope and module of the dispatching call.
        var ran = 0;
        // A snapshot, so a listener that declares listeners or dispatches can't break the loop.
        // Anything added meanwhile runs on the next dispatch. An exception from a listener stops
        // the rest, jobs included.
        foreach (var (_, _, function) in listeners.Functions.ToList())
        {
            call.Interpreter.Call(function, new List<object?> { record }, null, call.Scope, call.Module);
            ran++;
        }

        // A job that listens to the event pushes like any other, its fields filled from the event's.
        foreach (var job in listeners.Jobs.ToList())
        {
            // Only fields both the job and the event have are copied. The job's other fields are
            // left out so Make can fill them.
            var fields = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var f in job.Fields.Fields)
            {
                if (record.TryGetValue(f.Name, out var value))
                {
                    fields[f.Name] = value;
                }
            }

            // Each job is pushed on its own with default options, so its own queue and connection
            // settings apply.
            Dispatcher.Dispatch(call, new[] { job.Make(call.Interpreter, fields) }, new DispatchOptions());
            ran++;
        }

        // Listeners and jobs together: two fns and one job give 3.
        return (double)ran;
    }

    /// <summary>Loads the project's listener folder everything imports from, once per interpreter.</summary>
    private static void LoadProject(CallContext call)
    {
        // With no module directory there's no project to find, and nothing is loaded.
        var directory = call.Module?.Directory;
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        string path;
        try
        {
            // No project file, or a config that won't load, just means no listener folder.
            // Listeners already registered still run.
            var toml = ProjectConfig.Find(directory);
            if (toml is null)
            {
                return;
            }

            var config = ProjectConfig.Load(toml);
            // A full path, so the same folder reached through different relative paths is loaded
            // once.
            path = Path.GetFullPath(Path.Combine(config.Directory, config.PathFor(Folder)));
        }
        catch (ProjectConfigException)
        {
            return;
        }

        var folders = Registries.GetOrCreateValue(call.Interpreter).Loaded;
        // The path is recorded before loading. A listener file that dispatches while loading won't
        // load the folder again. A folder missing now stays unloaded for this interpreter's
        // lifetime.
        if (!folders.Add(path) || !Directory.Exists(path))
        {
            return;
        }

        // Ordinal sorting gives the same load order, and so the same listener order, on every file
        // system.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                                      .Where(KScript.Syntax.Markup.ScriptFiles.IsScript)
                                      .OrderBy(p => p, StringComparer.Ordinal))
        {
            call.Interpreter.RunModule(call.Interpreter.Load(file));
        }
    }
}
