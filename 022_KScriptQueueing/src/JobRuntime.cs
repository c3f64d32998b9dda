/*
 * Turns script-declared jobs into values that can be called, queued and run. Calling a JobType
 * with named fields yields a JobValue, and that value's dispatch and run methods hand it to
 * Dispatcher; a ChainValue does the same for a list of jobs. When a job runs, JobType.RunHandle
 * evaluates its handle inside the layers its middleware method returns. JobMiddleware layers take
 * locks from a queue driver and raise JobReleaseSignal when they cannot. DispatchOptions parses
 * the options given to dispatch calls. PackageJobs queues or runs jobs whose handlers packages
 * register in a process-wide table.
 */
using KScript.Runtime;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Queueing;

/// <summary>A declared job: its fields, options, handle and failed methods.</summary>
public sealed class JobType : IKObject, ICallable, IDeclaredType, IDeclaredSource
{
    /// <summary>
    /// Counts RunHandle calls still in progress on the current async flow. It is a counter rather
    /// than a flag, so a handle that runs another job in place leaves InHandle true after the inner
    /// one ends.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<int> handles = new System.Threading.AsyncLocal<int>();
    internal JobType(string name, string description, RecordType fields, JobOptions options,
        MarkupElement handle, MarkupElement failed, Scope closure, Module module, MarkupElement middleware = null)
    {
        Middleware = middleware;
        Name = name;
        Description = description;
        Fields = fields;
        Options = options;
        Handle = handle;
        Failed = failed;
        Closure = closure;
        Module = module;
    }

    public string Name { get; }
    public string Description { get; }
    public RecordType Fields { get; }
    public JobOptions Options { get; }
    internal MarkupElement Handle { get; }
    internal MarkupElement Failed { get; }
    /// <summary>fn middleware(): the middleware a job runs inside. Optional.</summary>
    internal MarkupElement Middleware { get; }
    internal Scope Closure { get; }
    internal Module Module { get; }

    /// <summary>
    /// A JobType with neither a handle nor a failed method reports no source module, and its
    /// position falls back to 0.
    /// </summary>
    Module IDeclaredSource.DeclaredIn => (Handle ?? Failed) != null ? Module : null;
    int IDeclaredSource.DeclaredAt => (Handle ?? Failed)?.Span.Start ?? 0;
    public string File => Module?.Path;

    public string TypeName => "job_type";
    public string ToText() => Name;
    public override string ToString() => Name;

    public object Call(CallContext call)
    {
        // Positional arguments are rejected, with an example built from the first two field names.
        // Named ones are copied into an ordinal dictionary for Make.
        if (call.Args.Count > 0)
        {
            throw new KScriptException(
                $"{Name}() takes its fields by name, such as {Name}({Example()}).", "Argument");
        }
        var data = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var pair in call.Named) data[pair.Key] = pair.Value;
        return Make(call.Interpreter, data);
    }

    /// <summary>
    /// Shapes.MapAs maps the data onto the Fields record type, and the job name goes into the label
    /// it gets for errors. Its result is cast to Record.
    /// </summary>
    public JobValue Make(Interpreter interpreter, Dictionary<string, object> data) =>
        new(this, (Record)Shapes.MapAs(interpreter, data, Fields, Name + "'s fields"));

    /// <summary>
    /// For fields to and subject this gives "to: ..., subject: ...", and it gives an empty string
    /// when there are no fields.
    /// </summary>
    private string Example() =>
        Fields.Fields.Count == 0 ? string.Empty : string.Join(", ", Fields.Fields.Take(2).Select(f => f.Name + ": ..."));

    public bool TryGetMember(string name, out object value)
    {
        value = name switch
        {
            "name" => Name,
            "description" => Description,
            "queue" => Options.Queue,
            "connection" => Options.Connection,
            "tries" => (double)Options.Tries,
            "timeout" => Options.Timeout,
            "fields" => Fields.Fields.Select(f => f.Name).Cast<object>().ToList(),
            _ => null
        };
        // Description and connection may be null, so those names still count as found. Any other
        // name with a null value counts as not found.
        return value != null || name is "description" or "connection";
    }
    public bool TryCallMethod(CallContext call, string name, out object result) { result = null; return false; }

    /// <summary>Runs the job's handle, innermost layer last, so each middleware wraps the ones below and the handle itself.</summary>
    internal object RunHandle(Interpreter interpreter, JobValue job, Dictionary<string, object> context)
    {
        // Decremented in finally, so an exception from any layer or from the handle still leaves
        // the count correct.
        handles.Value++;
        try
        {
            // Without a middleware method, the handle runs directly with no layers.
            if (Middleware == null) return RunMethod(interpreter, Handle, "handle", job, context);
            object chain = RunMethod(interpreter, Middleware, "middleware", job, context);
            // The middleware method's result becomes the layer list: a list is used as it stands,
            // null means no layers, and any other single value becomes a one-item list.
            var layers = chain is List<object> list ? list : chain == null ? new List<object>() : new List<object> { chain };
            // Step(i) runs layer i and gives it a continuation to Step(i + 1); past the last layer
            // it runs the handle. With layers [A, B], A wraps B and B wraps the handle, so the
            // first listed layer is outermost. A JobMiddleware gets the continuation as a Func,
            // while a script function gets it as a native function named next. A layer that never
            // calls it keeps the handle from running.
            object Step(int i) =>
                i == layers.Count ? RunMethod(interpreter, Handle, "handle", job, context)
                : layers[i] switch
                {
                    JobMiddleware middleware => middleware.Around(interpreter, job, context, () => Step(i + 1)),
                    ICallable callable => interpreter.Call(callable, [new NativeFunction("next", _ => Step(i + 1))]),
                    { } other => throw new KScriptException(
                        $"{Name}'s fn middleware() gives {Values.Describe(other)}. It should give a list of middleware, such as [@without_overlapping()], or functions that take next.", "Type")
                };
            return Step(0);
        }
        finally { handles.Value--; }
    }
    internal static bool InHandle => handles.Value > 0;

    internal void RunFailed(Interpreter interpreter, JobValue job, Dictionary<string, object> context, KScriptException error)
    {
        if (Failed == null) return;
        // The error is converted with ToValue and offered as failed's one argument. RunMethod
        // drops it when failed declares no parameters.
        RunMethod(interpreter, Failed, "failed", job, context, error.ToValue());
    }

    /// <summary>
    /// Each call builds a fresh child scope of the declaration's closure. There the job's fields
    /// are variables, this is the job value and job is the context dictionary. Handle, failed and
    /// middleware therefore share no locals.
    /// </summary>
    private object RunMethod(Interpreter interpreter, MarkupElement method, string name, JobValue job,
        Dictionary<string, object> context, params object[] args)
    {
        DependencyTrace.Reached(Module, method.Span.Start);
        Scope scope = Closure.Child();
        foreach (var pair in job.Fields) scope.Declare(pair.Key, pair.Value);
        scope.Declare("this", job);
        scope.Declare("job", context);
        // The method is declared into the new scope and then read back from it under name.
        interpreter.DeclareFunction(method, scope, Module);
        scope.TryGet(name, out object callee);
        var callable = (ICallable)callee;
        string written = method.GetAttributeValue("params");
        // The parameter count comes from the params attribute, split on top-level commas with
        // empty pieces ignored. For params "error", wanted is 1; for an empty or absent attribute
        // it is 0. Only that many of args are passed.
        int wanted = written == null || written.Trim().Length == 0 ? 0
            : Parameter.SplitTopLevel(written, ',').Count(x => x.Trim().Length > 0);
        return interpreter.Call(callable, args.Take(wanted).ToList(), null, scope, Module);
    }
}

/// <summary>A job instance: its type and its fields.</summary>
public sealed class JobValue : IKObject
{
    internal JobValue(JobType type, Record fields)
    {
        Type = type;
        Fields = fields;
    }

    public JobType Type { get; }
    public Record Fields { get; }

    public string TypeName => "job";

    /// <summary>
    /// String fields are single-quoted, with inner single quotes escaped by a backslash. Null
    /// prints as null, and other values go through Values.ToStr, so a job might print as Mail(to:
    /// 'a\'b').
    /// </summary>
    public string ToText() => Type.Name + "(" + string.Join(", ", Fields.Select(f =>
        f.Key + ": " + (f.Value is string s ? "'" + s.Replace("'", "\\'") + "'" : f.Value == null ? "null" : Values.ToStr(f.Value)))) + ")";
    public override string ToString() => ToText();

    public bool TryGetMember(string name, out object value)
    {
        // Fields are checked first, so a field named job or fields hides the built-in member of
        // that name.
        if (Fields.TryGetValue(name, out value)) return true;
        switch (name)
        {
            case "job": value = Type.Name; return true;
            // A new ordinal dictionary filled from the record, so changing it leaves the job's
            // fields unchanged.
            case "fields": value = new Dictionary<string, object>(Fields, StringComparer.Ordinal); return true;
            default: return false;
        }
    }

    public bool TryCallMethod(CallContext call, string name, out object result)
    {
        switch (name)
        {
            // Checks the needed import, then dispatches this job alone, with options read from
            // argument position 0.
            case "dispatch":
                Dispatcher.NeedsImport(call, "->dispatch()");
                result = Dispatcher.Dispatch(call, new[] { this }, DispatchOptions.From(call, 0));
                return true;
            // Executes the job in the current process through Dispatcher.RunHere rather than
            // queuing it.
            case "run":
                result = Dispatcher.RunHere(call.Interpreter, this);
                return true;
            default:
                result = null; return false;
        }
    }
}

/// <summary>A chain of jobs, dispatched or run as one.</summary>
public sealed class ChainValue : IKObject
{
    internal ChainValue(List<JobValue> jobs) { Jobs = jobs; }
    public List<JobValue> Jobs { get; }

    public string TypeName => "chain";
    public string ToText() => "chain [" + string.Join(", ", Jobs.Select(j => j.Type.Name)) + "]";
    public bool TryGetMember(string name, out object value)
    {
        value = name == "jobs" ? Jobs.Cast<object>().ToList() : null;
        return value != null;
    }
    public bool TryCallMethod(CallContext call, string name, out object result)
    {
        switch (name)
        {
            case "dispatch":
                Dispatcher.NeedsImport(call, "->dispatch()");
                // The whole job list goes to a single Dispatcher.Dispatch call.
                result = Dispatcher.Dispatch(call, Jobs, DispatchOptions.From(call, 0));
                return true;
            case "count": result = (double)Jobs.Count; return true;
            case "run":
                // Jobs run in list order; an exception from one skips the rest and propagates.
                foreach (var job in Jobs) Dispatcher.RunHere(call.Interpreter, job);
                result = null; return true;
            default: result = null; return false;
        }
    }
}

/// <summary>What a ->dispatch() call asked for: when, where, and through which connection.</summary>
internal sealed class DispatchOptions
{
    /// <summary>
    /// Option names in positional order: From reads delay at first, at at first + 1, and so on.
    /// </summary>
    public static readonly string[] Names = { "delay", "at", "queue", "connection", "after_commit" };
    /// <summary>
    /// Built once from ParameterList.GroupProblem, and thrown whenever delay and at are both given.
    /// </summary>
    public static readonly string BothTimes =
        ParameterList.GroupProblem("->dispatch()", ["delay", "at"], true, 2);
    public double? Delay;
    public DateTime? At;
    public string Queue;
    public string Connection;
    /// <summary>
    /// LockKey and LockUntil are set by neither From nor ForBatch.
    /// </summary>
    public string LockKey;
    public DateTime LockUntil;
    /// <summary>
    /// Defaults to true and changes only when after_commit is given as a bool.
    /// </summary>
    public bool AfterCommit = true;

    public static DispatchOptions From(CallContext call, int first)
    {
        foreach (var pair in call.Named)
        {
            // Every named argument is checked against Names before any value is read.
            if (!Names.Contains(pair.Key))
            {
                throw new KScriptException(
                    $"->dispatch() has no option '{pair.Key}'. It takes {string.Join(", ", Names.Select(n => n + ":"))}.", "Argument");
            }
        }
        var options = new DispatchOptions();
        object delay = call.Arg(first, "delay");
        object at = call.Arg(first + 1, "at");
        if (delay != null && at != null) throw new KScriptException(BothTimes, "Argument");
        if (delay != null) options.Delay = Durations.Seconds(delay, "delay");
        // At is set only when Dates.TryReadUtc reads the value as a UTC time.
        if (at != null && Dates.TryReadUtc(at, out DateTime when)) options.At = when;
        object queue = call.Arg(first + 2, "queue");
        // Queue and connection values are stringified and trimmed.
        if (queue != null) options.Queue = Values.ToStr(queue).Trim();
        object connection = call.Arg(first + 3, "connection");
        if (connection != null) options.Connection = Values.ToStr(connection).Trim();
        if (call.Arg(first + 4, "after_commit") is bool after) options.AfterCommit = after;
        return options;
    }

    /// <summary>A batch's ->dispatch() takes only a queue, a connection and after_commit; no times.</summary>
    public static DispatchOptions ForBatch(CallContext call)
    {
        string[] allowed = { "queue", "connection", "after_commit" };
        foreach (var pair in call.Named)
        {
            if (!allowed.Contains(pair.Key))
            {
                throw new KScriptException(
                    $"A batch's ->dispatch() has no option '{pair.Key}'. It takes {string.Join(", ", allowed.Select(n => n + ":"))}.", "Argument");
            }
        }
        var options = new DispatchOptions();
        // Batch options sit at fixed positions 0 to 2, with no delay or at.
        if (call.Arg(0, "queue") is { } queue) options.Queue = Values.ToStr(queue).Trim();
        if (call.Arg(1, "connection") is { } connection) options.Connection = Values.ToStr(connection).Trim();
        if (call.Arg(2, "after_commit") is bool commit) options.AfterCommit = commit;
        return options;
    }
}

/// <summary>@without_overlapping() or @rate_limited(), from a middleware() list.</summary>
public sealed class JobMiddleware : IKObject
{
    /// <summary>
    /// Kind decides the behaviour in Around: rate_limited uses slot locks, and any other kind uses
    /// a single overlap lock.
    /// </summary>
    internal JobMiddleware(string kind, string key)
    {
        Kind = kind;
        Key = key;
    }
    public string Kind { get; }
    public string Key { get; }
    internal int Limit { get; init; }
    internal double Per { get; init; }
    internal double ReleaseAfter { get; init; }
    internal double? Expires { get; init; }

    public string TypeName => "job_middleware";
    public string ToText() => Kind == "rate_limited"
        ? $"rate_limited('{Key}', limit: {Limit}, per: {Durations.Describe(Per)})"
        : $"without_overlapping('{Key}')";
    public bool TryGetMember(string name, out object value)
    {
        value = name switch { "kind" => Kind, "key" => Key, _ => null };
        // Key may be null and still counts as found.
        return value != null || name == "key";
    }
    public bool TryCallMethod(CallContext call, string name, out object result) { result = null; return false; }

    /// <summary>Runs the work inside a lock held in the queue store; a job that can't take the lock is released to try again later.</summary>
    internal object Around(Interpreter interpreter, JobValue job, Dictionary<string, object> context, Func<object> next)
    {
        IQueueDriver locks = Locks(interpreter, job, context);
        DateTime now = QueueRuntime.Clock();
        string scope = Key ?? string.Empty;
        if (Kind == "rate_limited")
        {
            // Rate limiting uses fixed windows of Per seconds counted from the Unix epoch. With
            // Per 60 and now 125 seconds past the epoch, window is 2 and ends is 180 seconds past
            // the epoch, 55 seconds away.
            double window = Math.Floor((now - DateTime.UnixEpoch).TotalSeconds / Per);
            DateTime ends = DateTime.UnixEpoch.AddSeconds((window + 1) * Per);
            // Tries slot keys 0 to Limit - 1 in turn, each locked until ends, and stops at the
            // first one Lock accepts. With Limit 0 there are no slots, so the job is always
            // released.
            bool got = Enumerable.Range(0, Limit)
                .Select(slot => $"rate_limited:{scope}:{slot}")
                .Any(key => locks.Lock(key, ends, now));
            // When no slot is free, the job is released until the window ends, a delay never below
            // zero. Slot locks are never unlocked here; they last until ends.
            if (!got) throw new JobReleaseSignal(Math.Max(0, (ends - now).TotalSeconds));
            return next();
        }
        // The overlap key combines the job type name with Key, so different job types with the
        // same key do not block each other.
        string held = "without_overlapping:" + job.Type.Name + ":" + scope;
        // The lock lasts Expires seconds, or the job timeout plus 30 when Expires is null (90
        // seconds for a 60 second timeout). A job that cannot take it is released after
        // ReleaseAfter seconds.
        if (!locks.Lock(held, now.AddSeconds(Expires ?? job.Type.Options.Timeout + 30), now))
            throw new JobReleaseSignal(ReleaseAfter);
        // Unlocking in finally frees the key even when the rest of the chain throws.
        try { return next(); }
        finally { locks.Unlock(held); }
    }

    private static IQueueDriver Locks(Interpreter interpreter, JobValue job, Dictionary<string, object> context)
    {
        QueueContext queues = QueueContext.For(interpreter, job.Type.Module);
        IQueueDriver driver = null;
        // Uses the job's own connection from the context unless it is missing, not a string, or
        // sync. A connection that the queue context cannot resolve also falls back.
        if (context.GetValueOrDefault("connection") is string where && where != "sync")
        {
            try { driver = queues.Driver(where); } catch (KScriptException) { driver = null; }
        }
        // The fallback is a MemoryQueueDriver named from the app name plus /middleware.
        return driver ?? MemoryQueueDriver.Named(queues.AppName + "/middleware", "sync");
    }
}

/// <summary>@release_job(): put the job back at the front of the queue for another try, without counting this one against it.</summary>
public sealed class JobReleaseSignal : ControlSignal
{
    /// <summary>
    /// Delay is the number of seconds before the job is tried again.
    /// </summary>
    public JobReleaseSignal(double delay) : base("@release_job() outside a job.") { Delay = delay; }
    public double Delay { get; }
}

/// <summary>@fail_job(): stop this job here, and run its failed() once.</summary>
public sealed class JobFailSignal : ControlSignal
{
    public JobFailSignal(KScriptException error) : base("@fail_job() outside a job.") { Error = error; }
    public KScriptException Error { get; }
}

/// <summary>Jobs a kscript package registers, run through the handler it registered.</summary>
public static class PackageJobs
{
    public const string FilePrefix = "package:";
    /// <summary>
    /// Keys are "package/job", compared ordinally, in a concurrent dictionary shared by every
    /// interpreter in the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Action<Interpreter, Dictionary<string, object>>> Handlers =
        new(StringComparer.Ordinal);

    public static void Register(string package, string job, Action<Interpreter, Dictionary<string, object>> work)
    {
        // A later registration for the same package and job replaces the earlier one.
        Handlers[package + "/" + job] = work;
    }

    /// <summary>
    /// Package jobs are recognised only by the package: prefix on File.
    /// </summary>
    public static bool IsPackageJob(QueuedJob job) =>
        job.File != null && job.File.StartsWith(FilePrefix, StringComparison.Ordinal);

    public static Dictionary<string, object> Dispatch(Interpreter interpreter, Module module, string package,
        string job, Dictionary<string, object> fields, string queue = null, int tries = 3)
    {
        IQueueDriver driver = QueueContext.For(interpreter, module).Driver();
        // The handler is looked up directly here, so unlike Run the package is not loaded first,
        // and an unregistered job fails with a Name error.
        if (driver == null)
        {
            // No queue driver: the package runs it here and now.
            Find(package, job)(interpreter, fields);
            return null;
        }
        // The record is available at once, with no delay.
        DateTime now = QueueRuntime.Clock();
        // Fields round-trip through JSON, so the stored record holds what JSON parsing returns,
        // and a non-dictionary result becomes an empty dictionary. A blank queue becomes default.
        var record = new QueuedJob
        {
            Id = QueuedJob.NewId(), Job = job, File = FilePrefix + package,
            Queue = string.IsNullOrWhiteSpace(queue) ? "default" : queue.Trim(),
            Connection = driver.Name,
            Fields = Values.ParseJson(Values.ToJson(fields, false)) as Dictionary<string, object>
                ?? new Dictionary<string, object>(StringComparer.Ordinal),
            Tries = tries, DispatchedAt = now, AvailableAt = now
        };
        driver.Push(record);
        // The queued path returns Dispatcher.Describe of the record, whereas the inline path
        // returns null.
        return Dispatcher.Describe(record);
    }

    internal static void Run(Interpreter interpreter, QueuedJob job)
    {
        // The package name is whatever follows the prefix that Dispatch wrote into File.
        string package = job.File[FilePrefix.Length..];
        // With no handler registered yet, the installed package is looked up so it can register
        // its jobs. A missing package is an Import error.
        if (!Handlers.ContainsKey(package + "/" + job.Job))
        {
            KScriptPackage info = interpreter.Packages.Get(package);
            if (info == null)
            {
                throw new KScriptException(
                    $"{job.Job} needs {package}, which isn't installed.", "Import");
            }
            _ = info.Commands; // registers its jobs
        }
        // If loading the package still registered no such job, Find raises a Name error.
        Find(package, job.Job)(interpreter, job.Fields);
    }

    private static Action<Interpreter, Dictionary<string, object>> Find(string package, string job)
    {
        if (!Handlers.TryGetValue(package + "/" + job, out var work))
            throw new KScriptException($"{package} has no job called {job}.", "Name");
        return work;
    }
}
