/*
 * Registers the KScript.Queue package: the job, event and listener elements, the schedule elements
 * from ScheduleElements, commands that build chains, batches, middleware, queue handles and a test
 * fake, and the methods and fields scripts call on those values. Each registration pairs help
 * text, a signature and examples with a small lambda, and most of the behaviour sits in Events,
 * JobType, QueueHandle, FakeQueue and the value types. Methods reach those types through
 * IKObject.TryCallMethod. DeclareJob turns a <job> element's raw attribute text into JobOptions,
 * builds the record of fields and functions, and checks the body before a JobType is declared in
 * scope. Commands that only work in a running handle check JobType.InHandle and report by
 * throwing.
 */
using KScript.Runtime;

namespace KScript.Queueing;

/// <summary>The queued-jobs and events packages.</summary>
public sealed class QueuePackage : KScriptPackage
{
    /// <summary>The functions a job can have in its body, with what they are for.
    /// A worker calls <c>handle</c>, and when its last try fails <c>failed</c>.
    /// <c>middleware</c> gives the queue's middleware, such as rate_limited.</summary>
    public static readonly IReadOnlyList<(string Name, string Code, string Help)> JobFunctionHelp =
    [
        ("handle", "fn handle() {\n\t$0\n}",
            "Does the job's work, with its fields as variables. An error makes the queue try it again, up to its tries."),
        ("failed", "fn failed(err) {\n\t$0\n}",
            "Runs once, after the last try has failed, with a JobFailed error whose cause is what the last try threw."),
        ("middleware", "fn middleware() => [$0]",
            "Lists the middleware that runs around each attempt, such as @rate_limited('crm', limit: 10, per: 1m).")
    ];

    /// <summary>The names of a job's functions.</summary>
    public static readonly IReadOnlyList<string> JobFunctions =
        JobFunctionHelp.Select(f => f.Name).ToArray();

    public override string Name => "KScript.Queue";
    public override string Description =>
        "Queued jobs: job declarations, dispatch, retries with backoff, failed jobs, the worker that runs them, and the schedule of tasks that run at set times.";

    /// <summary>
    /// Declares elements first, then commands, then receiver methods and fields, then examples.
    /// Each example's key matches a command name with @ or a receiver-&gt;method pair registered
    /// above.
    /// </summary>
    protected override void Register(PackageBuilder p)
    {
        // The attribute list here is only metadata for help and tooling. Every check on those
        // attributes happens in DeclareJob, so a new attribute needs an entry here and a branch
        // there.
        p.Element(new Metadata.ElementInfo("job",
                "Declares a job: work to do later, on a queue, by `kscript worker`. Its fields are the data it needs, typed like a <type>'s; `fn handle()` does the work and sees the fields as variables. `SendWelcome(user_id: 7)->dispatch()` queues one. An error in handle is retried after its backoff until its tries run out; then `fn failed(err)` runs and the job is kept with the failed jobs (`kscript queue failed`). `fn middleware()` gives what runs around each attempt, such as `[@without_overlapping()]`.",
                Metadata.ContentKind.Statements,
                new Metadata.AttributeInfo("name", Metadata.AttributeKind.TypeName,
                    "The job's name, starting with a capital letter: SendWelcome, BuildReport.", true),
                new Metadata.AttributeInfo("queue", Metadata.AttributeKind.Text,
                    "The queue it goes on, unless the dispatch names one. Defaults to default."),
                new Metadata.AttributeInfo("connection", Metadata.AttributeKind.Text,
                    "The connection in kscript.json's queue.connections it goes to, unless the dispatch names one. Defaults to queue.default."),
                new Metadata.AttributeInfo("tries", Metadata.AttributeKind.Text,
                    "Attempts before it counts as failed. Defaults to 3."),
                new Metadata.AttributeInfo("backoff", Metadata.AttributeKind.Expression,
                    "How long to wait before each retry: one time (30s), a list ([10s, 1m, 5m], the last one repeats), or 'exponential' (2s, 4s, 8s, up to 10m; the default).")
                    { Type = "duration" },
                new Metadata.AttributeInfo("timeout", Metadata.AttributeKind.Expression,
                    "The longest one attempt may run, such as 30s or 5m. Past it the attempt stops with a JobTimeout error. Defaults to 60s.")
                    { Type = "duration" },
                new Metadata.AttributeInfo("retry_until", Metadata.AttributeKind.Expression,
                    "How long after it was dispatched it may still be retried, such as 1h.")
                    { Type = "duration" },
                new Metadata.AttributeInfo("unique_for", Metadata.AttributeKind.Expression,
                    "While a job with the same fields is waiting or running, another dispatch of it is dropped, for this long at most, such as 10m.")
                    { Type = "duration" },
                new Metadata.AttributeInfo("unique_by", Metadata.AttributeKind.Text,
                    "The fields that make two dispatches the same for unique_for: [user_id]. Defaults to all of them.")
                    { NameList = true, Type = "Self.fields[]" },
                new Metadata.AttributeInfo("retry_on", Metadata.AttributeKind.ErrorType,
                    "Only errors of these types are retried: [Timeout, Network]. Others fail the job at once."),
                new Metadata.AttributeInfo("fail_on", Metadata.AttributeKind.ErrorType,
                    "Errors of these types fail the job at once, without more tries: [Validation, NotFound]."),
                new Metadata.AttributeInfo("listens_to", Metadata.AttributeKind.Text,
                    "An event the job listens to: each @dispatch_event() of it queues the job, with its fields filled from the event's.")
                    { IsName = true },
                new Metadata.AttributeInfo("fields", Metadata.AttributeKind.Fields,
                    "The fields on one line, like fn params: `user_id: int, email: email`. Bigger jobs list them one per line."),
                new Metadata.AttributeInfo("description", Metadata.AttributeKind.Text,
                    "What the job does, shown on hover."))
                { Role = Metadata.ElementRole.Job,
                  Example = "<job name=\"SendWelcome\" queue=\"mail\" tries=\"5\" backoff=\"[10s, 1m]\">\n  <field name=\"email\" type=\"email\" />\n  <fn name=\"handle\">\n    <echo>Welcome, { $email }</echo>\n  </fn>\n</job>\n<do>SendWelcome(email: 'joan@example.com')->run()</do>",
                  Agent = new Metadata.AgentNotes(null, "Keep jobs small and idempotent: a retry runs handle again from the start.") },
            run =>
            {
                // DeclareJob throws on any bad attribute or body, so nothing is declared in scope
                // for an invalid job.
                JobType job = DeclareJob(run);
                // Declaring the JobType under its own name is what lets a script write
                // SendWelcome(user_id: 7) to build one.
                run.Scope.Declare(job.Name, job);
                // listens_to is read as raw text, and it is only trimmed before being handed on.
                var listens = run.Raw("listens_to");
                // The job is linked to the event only after it is declared, so the link always
                // points at the same JobType the scope holds.
                if (listens is not null)
                    Events.AddJob(run, job, listens.Trim());
                // A declaration element produces no value.
                return null;
            });

        // The schedule elements register into this same builder, so they belong to this package
        // too.
        ScheduleElements.Register(p);

        p.Element(new Metadata.ElementInfo("event",
                "Declares an event: something that happened in the app, with the fields its listeners need, typed like a <type>'s. Keep events in the project's events folder. `@dispatch_event(OrderPlaced(order_id: $order.id))` tells every listener: each `listener for OrderPlaced { }` function, and each job declared with `listens_to: OrderPlaced`, which is queued.",
                Metadata.ContentKind.Statements,
                new Metadata.AttributeInfo("name", Metadata.AttributeKind.TypeName,
                    "The event's name, starting with a capital letter and saying what happened: OrderPlaced, UserSignedUp.", true),
                new Metadata.AttributeInfo("fields", Metadata.AttributeKind.Fields,
                    "The fields on one line, like fn params: `order_id: int, total: number`. Bigger events list them one per line."),
                new Metadata.AttributeInfo("description", Metadata.AttributeKind.Text,
                    "What happened, shown on hover."))
                { Role = Metadata.ElementRole.Event, Context = Metadata.ElementContext.Script,
                  Example = "<event name=\"OrderPlaced\">\n  <field name=\"order_id\" type=\"int\" />\n</event>\n<echo>{ OrderPlaced(order_id: 7).order_id }</echo>" },
            run =>
            {
                // Events.Declare builds the event's record type, which is fields only. Unlike a
                // job, nothing here checks its functions.
                RecordType ev = Events.Declare(run);
                // Declaring the record under its name is what makes OrderPlaced(order_id: 7) a
                // constructor call, as the example's echo uses.
                run.Scope.Declare(ev.Name, ev);
                return null;
            });

        // Only the help text lists the listener's rules. How the inner fns are collected and run
        // is up to Events.
        p.Element(new Metadata.ElementInfo("listener",
                "Listens for an event. Each <fn> inside takes the event and runs, in order, when @dispatch_event() dispatches it: `listener for OrderPlaced { fn send_receipt(event: OrderPlaced) { } }`. An error in one stops the rest and reaches the dispatch. Keep listeners in the project's listeners folder, whose scripts run the first time an event is dispatched. Work that should happen later goes in a job with `listens_to: OrderPlaced` instead.",
                Metadata.ContentKind.Statements,
                new Metadata.AttributeInfo("for", Metadata.AttributeKind.Text,
                    "The event it listens for.", true) { IsName = true },
                new Metadata.AttributeInfo("description", Metadata.AttributeKind.Text,
                    "What the listener does, shown on hover."))
                { Role = Metadata.ElementRole.Listener, Context = Metadata.ElementContext.Script,
                  Example = "<event name=\"OrderPlaced\">\n  <field name=\"order_id\" type=\"int\" />\n</event>\n<listener for=\"OrderPlaced\">\n  <fn name=\"log_order\" params=\"event: OrderPlaced\">\n    <echo>Order { $event.order_id } placed</echo>\n  </fn>\n</listener>\n<do>@dispatch_event(OrderPlaced(order_id: 7))</do>" },
            run =>
            {
                // Nothing is declared in scope here. The listener is recorded only through Events,
                // keyed by its for attribute.
                Events.DeclareListener(run);
                return null;
            });

        // The whole command is delegated to Events.Dispatch, which also decides the returned count
        // of listeners reached.
        p.Command("dispatch_event",
            "event: record",
            "Tells every listener of an event: runs each `listener for` function with it, in order, then queues each job that `listens_to` it (after the transaction commits, inside one). Returns how many listeners it reached. Not @emit_event(), which sends an event to the browser.",
            "number",
            c => Events.Dispatch(c),
            example: "<event name=\"OrderPlaced\">\n  <field name=\"order_id\" type=\"int\" />\n</event>\n<listener for=\"OrderPlaced\">\n  <fn name=\"log_order\" params=\"event: OrderPlaced\">\n    <echo>Order { $event.order_id } placed</echo>\n  </fn>\n</listener>\n<echo>{ @dispatch_event(OrderPlaced(order_id: 7)) } listener</echo>");

        // A chain is built and checked here but not run. Dispatch and run go through the chain
        // methods registered below.
        p.Command("chain",
            "jobs: list",
            "Jobs that run one after another: each starts when the one before it succeeds, and a failure stops the rest. `@chain([ImportCsv(path: $f), RebuildIndex()])->dispatch()`.",
            "chain",
            c =>
            {
                // Select throws lazily, and ToList forces it. The error therefore names the first
                // item that is not a JobValue, counted from 1: [Step(n: 1), 5] reports item 2.
                var jobs = c.List(0).Select((j, i) => j as JobValue
                    ?? throw c.Error($"Item {i + 1} of @chain() isn't a job, but {Values.Describe(j)}.", "Type")).ToList();
                // An empty list passes the item check, so it is rejected separately.
                if (jobs.Count == 0) throw c.Error("@chain() needs at least one job.", "Argument");
                // The chain keeps the jobs in list order, which is the order they run.
                return new ChainValue(jobs);
            });

        // Items are checked the same way as in @chain(), with the same 1-based item number in the
        // error.
        p.Command("batch",
            "jobs: list",
            "Jobs dispatched together, whose progress the queue keeps: `@batch($rows->map(fn(r) => ImportRow(id: $r.id)))->then(ImportDone())->catch(ImportFailed())->dispatch()`. then runs when every job succeeded, catch at the first failure, and finally when all have run. `->dispatch()` returns the batch; `@queue()->batch($batch.id).progress` reads how far it has got.",
            "batch",
            c => new BatchValue(c.List(0).Select((j, i) => j as JobValue
                ?? throw c.Error($"Item {i + 1} of @batch() isn't a job, but {Values.Describe(j)}.", "Type")).ToList()));

        // key is optional and stays null when absent. A given key of any type is turned into a
        // string, so @without_overlapping(7) locks by "7". release_after falls back to 10 seconds,
        // and expires stays null when not given.
        p.Command("without_overlapping",
            "key?: string, release_after?: duration, expires?: duration",
            "Job middleware, for fn middleware(): only one job of this type with the same key runs at a time; another goes back on its queue for release_after (10s by default) without using up a try. expires frees the key if a worker stops while holding it (the job's timeout by default).",
            "job_middleware",
            c => new JobMiddleware("without_overlapping", c.Arg(0, "key") is { } key ? Values.ToStr(key) : null)
                { ReleaseAfter = c.Arg(1, "release_after") is { } after ? Durations.Seconds(after, "release_after") : 10,
                  Expires = c.Arg(2, "expires") is { } expires ? Durations.Seconds(expires, "expires") : null });

        // The three checks below run in order, so a bad limit is reported before a missing or bad
        // per.
        p.Command("rate_limited",
            "key: string, limit: number, per: duration",
            "Job middleware, for fn middleware(): at most limit jobs with this key start in each period, across every worker: `@rate_limited('mail', limit: 10, per: 1m)`. A job over the limit goes back on its queue until the next period, without using up a try.",
            "job_middleware",
            c =>
            {
                // The limit is read as a double so that fractions can be caught and named in the
                // error, not truncated silently.
                double limit = c.Num(1, 0);
                // Whole numbers from 1 to 10000 only. For 2.5, Math.Floor gives 2, which differs,
                // so it fails. For 10, Floor gives 10 and it passes.
                if (limit < 1 || limit != Math.Floor(limit) || limit > 10000)
                    throw c.Error("limit should be a whole number from 1 to 10000.", "Argument");
                // Durations.Seconds turns the per value into seconds. When per is not given, Arg
                // returns null and the ?? raises the hint.
                double per = Durations.Seconds(c.Arg(2, "per")
                    ?? throw c.Error("@rate_limited() needs per:, such as per: 1m.", "Argument"), "per");
                // A zero or negative period is rejected even though it parses as a duration.
                if (per <= 0) throw c.Error("per should be more than 0 seconds.", "Argument");
                // The cast to int is exact here because the check above proved limit whole and
                // within int range.
                return new JobMiddleware("rate_limited", c.Str(0)) { Limit = (int)limit, Per = per };
            });

        // Each argument counts only when it is present and not null, so @queue(null) still means
        // the queue named "default". A missing connection stays null, and the choice of connection
        // is left to QueueHandle and QueueContext.
        p.Command("queue",
            "name?: string, connection?: string",
            "A queue, to look at or empty: `@queue('mail')->size()`. Defaults to the default queue of the default connection.",
            "queue",
            c => new QueueHandle(QueueContext.For(c.Interpreter, c.Module),
                c.Has(0) && c.Arg(0) is not null ? c.Str(0) : "default",
                c.Has(1) && c.Arg(1) is not null ? c.Str(1) : null));

        // This command never returns normally. In a handle it throws JobReleaseSignal with the
        // delay in seconds, 0 when after is missing or null; elsewhere it throws the Context error
        // from OutsideAJob.
        p.Command("release_job",
            "after?: duration",
            "In a job's handle: puts the job back on its queue without using up a try, to run again after a while: `@release_job(after: 30s)`.",
            "null",
            c => throw (JobType.InHandle
                ? new JobReleaseSignal(c.Has(0) && c.Arg(0) is not null ? Durations.Seconds(c.Arg(0)!, "after") : 0)
                : OutsideAJob(c)));

        // In a handle the argument picks the failure: an ErrorValue keeps its own exception, null
        // gives "The job failed.", and anything else becomes the message of a JobFailed error. So
        // @fail_job('bad row') fails with "bad row" of type JobFailed.
        p.Command("fail_job",
            "error?",
            "In a job's handle: fails the job now, without more tries. Give an error (`@fail_job(Validation('Bad data'))`) or a message.",
            "null",
            c => throw (JobType.InHandle
                ? new JobFailSignal(c.Arg(0) switch
                {
                    ErrorValue ev => ev.Exception,
                    null => new KScriptException("The job failed.", "JobFailed"),
                    var other => new KScriptException(Values.ToStr(other), "JobFailed")
                })
                : OutsideAJob(c)));

        // Takes no parameters; the empty string is its signature.
        p.Command("fake_queue",
            "", "For tests: from now on in this run, dispatched jobs are kept instead of queued or run. `$q->pushed(SendWelcome)` lists them and `$q->run_all()` runs them.",
            "fake_queue",
            c =>
            {
                // A new fake every call, so earlier recorded dispatches are not carried over.
                var fq = new FakeQueue();
                // The host keeps a single entry under this key, so a second @fake_queue() replaces
                // the first. The stored fake and the returned value are the same object, so
                // whatever is recorded into the stored entry shows through $q.
                c.Host.Items["KScript.Queue.fake"] = fq;
                return fq;
            });

        // Method only registers a signature, help text and a forwarder. The actual dispatch and
        // run logic lives in the value's TryCallMethod.
        Method(p, "job", "dispatch", "(delay: duration | at: date)?, queue?: string(min: 1), connection?: string(min: 1), after_commit?: bool",
            "Queues the job and returns what was queued: { id, job, queue, connection, available_at }. delay (10m) or at (a date) make it wait; null when a unique job is already queued. Inside a transaction the job is queued when it commits, and dropped if it rolls back; not after_commit queues it at once.", "map");
        Method(p, "job", "run", "", "Runs the job's handle now, here, without a queue. Errors reach the caller.", "any");
        Method(p, "chain", "dispatch", "(delay: duration | at: date)?, queue?: string(min: 1), connection?: string(min: 1), after_commit?: bool",
            "Queues the first job of the chain; each of the others is queued when the one before it succeeds. Inside a transaction it waits for the commit, as a job does.", "map");
        Method(p, "chain", "run", "", "Runs the jobs now, here, one after another.", "null");
        Method(p, "chain", "count", "", "How many jobs are in the chain.", "number");
        Method(p, "batch", "then", "job: job", "The job to dispatch once every job of the batch has succeeded. Returns the batch, to chain.", "batch");
        Method(p, "batch", "catch", "job: job", "The job to dispatch when the first job of the batch fails. Returns the batch, to chain.", "batch");
        Method(p, "batch", "finally", "job: job", "The job to dispatch once every job of the batch has run, whether or not they succeeded. Returns the batch, to chain.", "batch");
        Method(p, "batch", "dispatch", "queue?: string(min: 1), connection?: string(min: 1), after_commit?: bool", "Queues the batch's jobs and returns the batch, with its id. Inside a transaction it waits for the commit, as a job does. On the sync connection the jobs run now.", "batch");
        // Batch fields come from BatchValue.Fields as (name, type, description) tuples, so the
        // fields scripts can read stay in step with that type.
        foreach (var (n, t, d) in BatchValue.Fields)
            p.Field("batch", n, t, d);

        // These two fields are declared for job_middleware; the numbers set above (Limit, Per,
        // ReleaseAfter, Expires) are not among them.
        p.Field("job_middleware", "kind", "string", "without_overlapping or rate_limited.");
        p.Field("job_middleware", "key", "string", "The key the middleware counts or locks by, or null.");
        p.Field("queue", "name", "string", "The queue's name.");
        p.Field("queue", "connection", "string", "The connection the queue is on.");
        // Queue methods all go through the same forwarder, so one that QueueHandle does not handle
        // reports the Type error from Method.
        Method(p, "queue", "size", "", "How many jobs are waiting, including delayed ones.", "number");
        Method(p, "queue", "waiting", "", "The waiting jobs: id, job, queue, fields, attempts, available_at.", "list");
        Method(p, "queue", "failed", "", "The jobs of this queue that failed: id, job, fields, attempts, failed_at and error.", "list");
        Method(p, "queue", "clear", "failed?: bool", "Removes every waiting job and returns how many there were. With failed, deletes every failed job of this queue instead, as kscript queue delete --all does.", "number");
        Method(p, "queue", "retry", "id?: string, all?: bool", "Puts a failed job back on its queue, with its tries reset: true when there was one with that id. With all, puts back every failed job of this queue, as kscript queue retry --all does: true when there was one.", "bool");
        Method(p, "queue", "remove", "id: string", "Deletes a failed job of this queue for good, as kscript queue delete does. True when there was one with that id.", "bool");
        Method(p, "queue", "batch", "id: string", "A batch dispatched on this connection, as the queue has it now, or null: `@queue()->batch($id).progress`.", "batch");

        // The fake's methods are registered like the others and answered by
        // FakeQueue.TryCallMethod.
        Method(p, "fake_queue", "pushed", "job?", "The jobs dispatched so far, or only those of one job type: pushed(SendWelcome).", "list");
        Method(p, "fake_queue", "dispatches", "job?", "What each dispatch asked for: job, queue, connection, delay, available_at.", "list");
        Method(p, "fake_queue", "count", "", "How many jobs were dispatched.", "number");
        Method(p, "fake_queue", "count_of", "match", "How many jobs of one job type were dispatched: count_of(SendWelcome).", "number");
        Method(p, "fake_queue", "run_all", "", "Runs the dispatched jobs in order (and any they dispatch), then forgets them. Returns how many ran.", "number");
        Method(p, "fake_queue", "clear", "", "Forgets the dispatched jobs.", "number");

        // Each entry pairs a key with a runnable script. Several use connection: 'memory' or
        // @fake_queue() so the example needs no real queue; the memory ones use ids that match no
        // job, so retry, remove and batch return false or null.
        p.Examples(
            ("@chain", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><echo>Step { $n }</echo></fn>\n</job>\n<do>@chain([Step(n: 1), Step(n: 2)])->run()</do>"),
            ("@queue", "<echo>{ @queue('mail', connection: 'memory')->size() } waiting</echo>"),
            ("@batch", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><echo>Step { $n }</echo></fn>\n</job>\n<job name=\"Done\">\n  <fn name=\"handle\"><echo>All done</echo></fn>\n</job>\n<let name=\"batch\" value=\"@batch([Step(n: 1), Step(n: 2)])->then(Done())->dispatch()\" />\n<echo>{ $batch.progress }%</echo>"),
            ("@without_overlapping", "<job name=\"Import\" fields=\"user_id: int\">\n  <fn name=\"middleware\" value=\"[@without_overlapping(&quot;import-{$user_id}&quot;)]\" />\n  <fn name=\"handle\"><echo>Importing for { $user_id }</echo></fn>\n</job>\n<do>Import(user_id: 7)->run()</do>"),
            ("@rate_limited", "<job name=\"Send\" fields=\"to: string\">\n  <fn name=\"middleware\" value=\"[@rate_limited('mail', limit: 10, per: 1m)]\" />\n  <fn name=\"handle\"><echo>Sending to { $to }</echo></fn>\n</job>\n<do>Send(to: 'joan@example.com')->run()</do>"),
            ("batch->then", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><echo>Step { $n }</echo></fn>\n</job>\n<job name=\"Done\">\n  <fn name=\"handle\"><echo>All done</echo></fn>\n</job>\n<do>@batch([Step(n: 1)])->then(Done())->dispatch()</do>"),
            ("batch->catch", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><if test=\"$n == 2\"><do>@fail_job('bad row')</do></if></fn>\n</job>\n<job name=\"Report\">\n  <fn name=\"handle\"><echo>A step failed</echo></fn>\n</job>\n<let name=\"batch\" value=\"@batch([Step(n: 1), Step(n: 2)])->catch(Report())->dispatch()\" />\n<echo>{ $batch.failed_count } failed</echo>"),
            ("batch->finally", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><echo>Step { $n }</echo></fn>\n</job>\n<job name=\"Tidy\">\n  <fn name=\"handle\"><echo>Tidied up</echo></fn>\n</job>\n<do>@batch([Step(n: 1)])->finally(Tidy())->dispatch()</do>"),
            ("batch->dispatch", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><echo>Step { $n }</echo></fn>\n</job>\n<let name=\"batch\" value=\"@batch([Step(n: 1), Step(n: 2)])->dispatch()\" />\n<echo>{ $batch.processed } of { $batch.total }</echo>"),
            ("@release_job", "<job name=\"Poll\">\n  <fn name=\"handle\">\n    <do>@release_job(after: 30s)</do>\n  </fn>\n</job>\n<do>Poll()->run()</do>"),
            ("@fail_job", "<job name=\"Check\" fields=\"n: int\">\n  <fn name=\"handle\">\n    <if test=\"$n lt 0\"><do>@fail_job('n must not be negative')</do></if>\n  </fn>\n</job>\n<try>\n  <do>Check(n: -1)->run()</do>\n  <catch as=\"err\"><echo>{ $err.message }</echo></catch>\n</try>"),
            ("@fake_queue", "<job name=\"Hello\" fields=\"who: string\">\n  <fn name=\"handle\"><echo>Hello { $who }</echo></fn>\n</job>\n<let name=\"q\" value=\"@fake_queue()\" />\n<do>Hello(who: 'Joan')->dispatch()</do>\n<echo>{ $q->count() } queued</echo>\n<do>$q->run_all()</do>"),
            ("job->dispatch", "<job name=\"Hello\" fields=\"who: string\">\n  <fn name=\"handle\"><echo>Hello { $who }</echo></fn>\n</job>\n<do>@fake_queue()</do>\n<let name=\"queued\" value=\"Hello(who: 'Joan')->dispatch(delay: 10m, queue: 'high')\" />\n<echo>{ $queued.queue }</echo>"),
            ("job->run", "<job name=\"Hello\" fields=\"who: string\">\n  <fn name=\"handle\"><echo>Hello { $who }</echo></fn>\n</job>\n<do>Hello(who: 'Joan')->run()</do>"),
            ("chain->dispatch", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><echo>Step { $n }</echo></fn>\n</job>\n<do>@fake_queue()</do>\n<do>@chain([Step(n: 1), Step(n: 2)])->dispatch()</do>"),
            ("chain->count", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><echo>Step { $n }</echo></fn>\n</job>\n<echo>{ @chain([Step(n: 1), Step(n: 2)])->count() }</echo>"),
            ("chain->run", "<job name=\"Step\" fields=\"n: int\">\n  <fn name=\"handle\"><echo>Step { $n }</echo></fn>\n</job>\n<do>@chain([Step(n: 1), Step(n: 2)])->run()</do>"),
            ("queue->size", "<echo>{ @queue('default', connection: 'memory')->size() }</echo>"),
            ("queue->waiting", "<echo>{ @queue('default', connection: 'memory')->waiting()->count() }</echo>"),
            ("queue->failed", "<echo>{ @queue('default', connection: 'memory')->failed()->count() }</echo>"),
            ("queue->clear", "<echo>{ @queue('default', connection: 'memory')->clear() } removed, { @queue('default', connection: 'memory')->clear(failed) } failed deleted</echo>"),
            ("queue->retry", "<echo>{ @queue('default', connection: 'memory')->retry('no-such-id') } { @queue('default', connection: 'memory')->retry(all) }</echo>"),
            ("queue->remove", "<echo>{ @queue('default', connection: 'memory')->remove('no-such-id') }</echo>"),
            ("queue->batch", "<echo>{ @queue('default', connection: 'memory')->batch('no-such-id') ?? 'none' }</echo>"),
            ("fake_queue->pushed", "<job name=\"Hello\" fields=\"who: string\">\n  <fn name=\"handle\"><echo>Hello { $who }</echo></fn>\n</job>\n<let name=\"q\" value=\"@fake_queue()\" />\n<do>Hello(who: 'Joan')->dispatch()</do>\n<echo>{ $q->pushed(Hello)[0].who }</echo>"),
            ("fake_queue->dispatches", "<job name=\"Hello\" fields=\"who: string\">\n  <fn name=\"handle\"><echo>Hello { $who }</echo></fn>\n</job>\n<let name=\"q\" value=\"@fake_queue()\" />\n<do>Hello(who: 'Joan')->dispatch(delay: 60s)</do>\n<echo>{ $q->dispatches()[0].delay }</echo>"),
            ("fake_queue->count", "<let name=\"q\" value=\"@fake_queue()\" />\n<echo>{ $q->count() }</echo>"),
            ("fake_queue->count_of", "<job name=\"Hello\" fields=\"who: string\">\n  <fn name=\"handle\"><echo>Hello { $who }</echo></fn>\n</job>\n<let name=\"q\" value=\"@fake_queue()\" />\n<do>Hello(who: 'Joan')->dispatch()</do>\n<echo>{ $q->count_of(Hello) }</echo>"),
            ("fake_queue->run_all", "<job name=\"Hello\" fields=\"who: string\">\n  <fn name=\"handle\"><echo>Hello { $who }</echo></fn>\n</job>\n<let name=\"q\" value=\"@fake_queue()\" />\n<do>Hello(who: 'Joan')->dispatch()</do>\n<echo>{ $q->run_all() } ran</echo>"),
            ("fake_queue->clear", "<let name=\"q\" value=\"@fake_queue()\" />\n<echo>{ $q->clear() }</echo>"));
    }

    /// <summary>The error a command that only works in a job's handle gives elsewhere.</summary>
    private static Exception OutsideAJob(CallContext c) =>
        c.Error($"{c.Display} only works inside a job's handle.", "Context");

    /// <summary>A method of a queue type. They all report a method the value doesn't have the same way.</summary>
    private static void Method(PackageBuilder p, string receiver, string name, string parameters,
        string description, string returns) =>
        p.Method(receiver, name, parameters, description, returns, (target, call) =>
            target is IKObject o && o.TryCallMethod(call, name, out var value)
                ? value
                : throw call.Error($"->{name}() doesn't work on {Values.Describe(target)}.", "Type"));

    /// <summary>Declares a <job>'s record and its queueing options.</summary>
    private static JobType DeclareJob(ElementRun run)
    {
        // The name attribute comes back as a variable name, and its first character is what the
        // capital-letter check below looks at.
        var name = run.VariableName("name", true);
        // The suggestion upper-cases only the first character: sendWelcome is rejected with a hint
        // of SendWelcome.
        if (!char.IsUpper(name[0]))
            throw run.Error($"Job names start with a capital letter, like types: {char.ToUpperInvariant(name[0]) + name[1..]}.", "name");

        // Options not given keep whatever JobOptions starts with; each branch below overrides one
        // option only when its attribute is present.
        var options = new JobOptions();
        // The raw text is unquoted before the blank check, so a value that is blank after that is
        // rejected. The stored name is trimmed.
        if (run.Raw("queue") is { } queue) options.Queue = NonEmpty(run, "queue", Durations.Unquote(queue));
        if (run.Raw("connection") is { } connection) options.Connection = NonEmpty(run, "connection", Durations.Unquote(connection));
        // tries is plain text, not a duration, so it is parsed here rather than by Durations.
        if (run.Raw("tries") is { } tries)
        {
            // Only whole numbers from 1 to 1000 pass: 3.5 and abc fail the parse, and 0 or 1001
            // fail the range. The error shows the trimmed raw text.
            if (!int.TryParse(Durations.Unquote(tries), out var count) || count is < 1 or > 1000)
                throw run.Error($"tries should be a whole number from 1 to 1000, not {tries.Trim()}.", "tries");
            options.Tries = count;
        }
        // backoff is either the single word exponential or a list of times.
        if (run.Raw("backoff") is { } backoff)
        {
            // Items splits the text, so [10s, 1m] gives two items that are each turned into
            // seconds below.
            var items = Durations.Items(backoff);
            // Exactly one item equal to exponential stores null, which stands for the exponential
            // schedule. Any other text must be times.
            options.Backoff = items is ["exponential"]
                ? null
                : items.Select(i => Seconds(run, "backoff", i)).ToList();
            // The { Count: 0 } pattern does not match null, so the exponential case skips this
            // check and only an empty list is rejected.
            if (options.Backoff is { Count: 0 })
                throw run.Error("backoff needs a time, a list of times or exponential.", "backoff");
        }
        // timeout is read as one duration, with no list form.
        if (run.Raw("timeout") is { } timeout)
        {
            // A bad duration surfaces as an error on the timeout attribute through Seconds below.
            options.Timeout = Seconds(run, "timeout", Durations.Unquote(timeout));
            // 0s is rejected as well as negatives: an attempt needs some time to run.
            if (options.Timeout <= 0)
                throw run.Error("timeout should be more than 0 seconds.", "timeout");
        }
        // retry_until and unique_for get no range check here, only the duration parse.
        if (run.Raw("retry_until") is { } retryUntil) options.RetryUntil = Seconds(run, "retry_until", Durations.Unquote(retryUntil));
        if (run.Raw("unique_for") is { } uniqueFor) options.UniqueFor = Seconds(run, "unique_for", Durations.Unquote(uniqueFor));
        // The names are stored as given and only checked against the fields after the fields
        // exist.
        if (run.Raw("unique_by") is { } uniqueBy) options.UniqueBy = Durations.Items(uniqueBy);
        // Only an empty list is rejected; the names are not matched against declared error types
        // here.
        if (run.Raw("retry_on") is { } retryOn) options.RetryOn = ErrorNames(run, "retry_on", retryOn);
        if (run.Raw("fail_on") is { } failOn) options.FailOn = ErrorNames(run, "fail_on", failOn);

        // The job's fields live on an ordinary record type built in the element's scope and
        // module. The JobType returned at the end wraps it.
        var job = new RecordType(name, run.Raw("description"), ExtraKeys.Error, run.Scope, run.Module);
        // This reads both the fields and the body's fn methods into the record, which is why the
        // field checks and the OwnMethods lookups must come after it.
        Shapes.AddFields(run, job, rulesAndMethods: true);
        // Any field typed password stops the declaration, since the job's fields are saved to disk
        // with it.
        foreach (var field in job.Fields)
            if (field.Type.Name == "password")
                throw run.Error($"The field '{field.Name}' is a password, and queued jobs are saved to disk. Pass something that finds it instead, such as the user's id.", "fields");
        // Throws at the first unique_by name, in list order, that isn't a field; the loop never
        // finishes normally when there is one.
        foreach (var key in options.UniqueBy.Where(u => job.Field(u) is null))
            throw run.Error($"unique_by names '{key}', which isn't a field of {name}.", "unique_by");
        // TryGetValue leaves handle null when absent, and the check below turns that into the
        // error.
        job.OwnMethods.TryGetValue("handle", out var handle);
        // This error names no attribute, unlike the others, because it is about the body.
        if (handle is null)
            throw run.Error($"<job name=\"{name}\"> needs a handle function that does its work: fn handle() {{ ... }}.");
        // failed and middleware are optional and reach the JobType as null when missing.
        job.OwnMethods.TryGetValue("failed", out var failed);
        job.OwnMethods.TryGetValue("middleware", out var middleware);
        // Checked after handle, so a body with no handle reports that first. A body with handle
        // and fn format fails with NotAJobFunction("format").
        if (job.OwnMethods.Keys.FirstOrDefault(k => !JobFunctions.Contains(k)) is { } other)
            throw run.Error(NotAJobFunction(other));
        // The record type, options and the three functions, some possibly null, are combined into
        // the JobType the element declares.
        return new JobType(name, run.Raw("description"), job, options, handle, failed, run.Scope, run.Module, middleware);
    }

    /// <summary>The error a job whose body has a helper function gets. The names of a job's functions are in <see cref="JobFunctionHelp" />.</summary>
    public static string NotAJobFunction(string name) =>
        $"A job has three functions, handle, failed and middleware, not {name}. Put helpers outside the job.";

    /// <summary>
    /// Shared by queue and connection so both report a blank value the same way.
    /// </summary>
    private static string NonEmpty(ElementRun run, string attribute, string value)
    {
        // A value of only spaces counts as empty too. The error is tied to the attribute's name.
        if (string.IsNullOrWhiteSpace(value)) throw run.Error($"{attribute} can't be empty.", attribute);
        // Trimmed, so queue=" mail " stores mail.
        return value.Trim();
    }

    /// <summary>
    /// Wraps Durations.Seconds so its errors point at the element's attribute.
    /// </summary>
    private static double Seconds(ElementRun run, string attribute, string text)
    {
        // Only a KScriptException is rewrapped, keeping its Words as the message; any other
        // exception passes through unchanged.
        try { return Durations.Seconds(text, attribute); }
        catch (KScriptException ex) { throw run.Error(ex.Words, attribute); }
    }

    /// <summary>
    /// Shared by retry_on and fail_on, which both take a list of error type names.
    /// </summary>
    private static List<string> ErrorNames(ElementRun run, string attribute, string text)
    {
        // The same splitting that backoff and unique_by use, so [Timeout, Network] gives two
        // names.
        var names = Durations.Items(text);
        // An empty list would mean no types at all, so it is rejected with an example of what to
        // write.
        if (names.Count == 0) throw run.Error($"{attribute} needs error types, such as [Timeout, Network].", attribute);
        return names;
    }
}
