using System.Diagnostics;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Queueing;

// One attempt at one job: make a fresh interpreter, load the file, run the module so the
// declaration becomes a declared job type, build the struct from the payload, run it inside
// its timeout, and read what happened.
internal static class JobRunner
{
    /// <summary>
    /// Each attempt builds a new host and interpreter; makeHost lets a caller supply the host,
    /// otherwise a console host is used.
    /// </summary>
    public static AttemptResult Attempt(QueueContext context, QueuedJob job, Func<KScriptHost>? makeHost = null)
    {
        var clock = Stopwatch.StartNew();
        var host = makeHost?.Invoke() ?? KScriptHost.Console();
        // A null context directory keeps the host's own working directory.
        host.WorkingDirectory = context.Directory ?? host.WorkingDirectory;
        host.Config = context.Project?.ConfigOptions(context.Environment);
        // A timeout of zero or below becomes one millisecond, because CancellationTokenSource
        // throws on a negative delay. The timer starts here, before the file is loaded.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(0.001, job.Timeout)));
        var options = new InterpreterOptions { Cancellation = timeout.Token };
        if (context.Project is not null)
            options.DefaultPackages.AddRange(context.Project.Packages);
        var interpreter = new Interpreter(host, options: options);

        // Package jobs branch off before the job context is built, and they have no fn failed() to
        // run.
        if (PackageJobs.IsPackageJob(job))
            return AttemptPackageJob(interpreter, job, timeout, clock);

        // This is what a job's fn() gets as its second parameter, and what fn failed()
        // reports in: kscript's own name for the job and the try it's on.
        var jobContext = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = job.Id,
            ["name"] = job.Job,
            ["attempt"] = (double)job.Attempts,
            ["tries"] = (double)job.Tries,
            ["queue"] = job.Queue,
            ["connection"] = job.Connection,
            ["dispatched_at"] = job.DispatchedAt,
            ["batch_id"] = job.BatchId,
        };
        JobType type;
        JobValue value;
        // Anything that goes wrong before the handler starts ends as Failed at once, with no
        // retry. That covers a missing file, a missing name, loading, and building the value.
        try
        {
            var path = context.FullPath(job.File);
            if (path is null || !File.Exists(path))
                return Failed(new KScriptException(
                    $"The file that declares {job.Job} ({job.File}) isn't there any more.", "FileNotFound",
                    null), clock);
            var module = interpreter.Load(path);
            interpreter.Run(module);
            // Jobs travel as the job's name and the file that declares it, so the worker
            // resolves them, rather than shipping the declaration.
            if (module.Exports.TryGetValue(job.Job, out var declared) && declared is JobType declaredType)
                type = declaredType;
            else
                return Failed(new KScriptException(
                    $"{job.File} doesn't declare a job called {job.Job} any more.", "Name", null), clock);
            value = type.Make(interpreter, job.Fields);
        }
        catch (KScriptException invalid)
        {
            return Failed(invalid, clock);
        }
        catch (Exception ex) when (ex is not JobReleaseSignal and not JobFailSignal)
        {
            return Failed(Stopped(job, ex), clock);
        }

        // Every catch below that doesn't return sets error. The timeout catch must stay before the
        // KScriptException catch; swapped, a cancelled run would be reported as the handler's own
        // error.
        KScriptException error;
        try
        {
            type.RunHandle(interpreter, value, jobContext);
            interpreter.Host.FlushLogs();
            return new AttemptResult { Outcome = JobOutcome.Done, Elapsed = clock.Elapsed };
        }
        catch (JobReleaseSignal release)
        {
            // Released never consults ShouldRetry, so a release brings the job back even when it
            // has no tries left.
            return new AttemptResult
            {
                Outcome = JobOutcome.Released,
                RetryAt = QueueRuntime.Clock().AddSeconds(release.Delay),
                Elapsed = clock.Elapsed,
            };
        }
        catch (JobFailSignal signal)
        {
            // They decided the failure themselves, so fn failed() decides nothing, and fn
            // failed()'s own failure is reported beside it rather than replacing it.
            return Final(interpreter, type, value, jobContext, signal.Error, job.Timeout, clock);
        }
        catch (Exception ex) when (timeout.IsCancellationRequested
                                   && ex is KScriptException or OperationCanceledException)
        {
            // The timeout ended the attempt mid-way, which looks the same as the handler
            // failing on its own; it didn't, it was stopped.
            error = new KScriptException(
                $"{job.Job} ran for more than {Durations.Describe(job.Timeout)}, its timeout.", "JobTimeout",
                ex);
        }
        catch (KScriptException failure)
        {
            error = failure;
        }
        catch (ExitSignal exit) when (exit.Code == 0)
        {
            // exit(0) from deep inside a job stops only that job and lands as Done, not as
            // cancelled, so a worker never goes down with a job.
            interpreter.Host.FlushLogs();
            return new AttemptResult { Outcome = JobOutcome.Done, Elapsed = clock.Elapsed };
        }
        catch (Exception ex)
        {
            error = Stopped(job, ex);
        }
        interpreter.Host.FlushLogs();
        // Backoff is keyed on the attempts made so far. With Tries 3, attempts 1 and 2 are retried
        // and attempt 3 goes to Final.
        if (ShouldRetry(job, error, QueueRuntime.Clock()))
        {
            return new AttemptResult
            {
                Outcome = JobOutcome.Retrying, Error = error,
                RetryAt = QueueRuntime.Clock().AddSeconds(job.Options.BackoffAfter(job.Attempts)),
                Elapsed = clock.Elapsed,
            };
        }
        return Final(interpreter, type, value, jobContext, error, job.Timeout, clock);
    }

    private static AttemptResult AttemptPackageJob(
        Interpreter interpreter, QueuedJob job, CancellationTokenSource timeout, Stopwatch clock)
    {
        KScriptException error;
        try
        {
            PackageJobs.Run(interpreter, job);
            interpreter.Host.FlushLogs();
            return new AttemptResult { Outcome = JobOutcome.Done, Elapsed = clock.Elapsed };
        }
        catch (Exception ex) when (timeout.IsCancellationRequested
                                   && ex is KScriptException or OperationCanceledException)
        {
            error = new KScriptException(
                $"{job.Job} ran for more than {Durations.Describe(job.Timeout)}, its timeout.", "JobTimeout",
                ex);
        }
        catch (KScriptException ex)
        {
            error = ex;
        }
        catch (Exception ex)
        {
            error = Stopped(job, ex);
        }
        interpreter.Host.FlushLogs();
        if (ShouldRetry(job, error, QueueRuntime.Clock()))
        {
            return new AttemptResult
            {
                Outcome = JobOutcome.Retrying, Error = error,
                RetryAt = QueueRuntime.Clock().AddSeconds(job.Options.BackoffAfter(job.Attempts)),
                Elapsed = clock.Elapsed,
            };
        }
        return new AttemptResult { Outcome = JobOutcome.Failed, Error = error, Elapsed = clock.Elapsed };
    }

    // Out of retries: run fn failed() when the type has one, then call it failed for good. After a
    // timeout the attempt's token is spent, so fn failed() runs under one of its own with the same timeout.
    private static AttemptResult Final(
        Interpreter interpreter, JobType type, JobValue value,
        Dictionary<string, object?> jobContext, KScriptException error, double timeout, Stopwatch clock)
    {
        var final = new KScriptException(
            $"{type.Name} failed: {error.Message}", "JobFailed", error);
        using var own = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(0.001, timeout)));
        if (interpreter.Options.Cancellation.IsCancellationRequested)
            interpreter.Options.Cancellation = own.Token;
        try
        {
            type.RunFailed(interpreter, value, jobContext, final);
        }
        catch (Exception ex)
        {
            // A failing fn failed() is written to the host's error stream and doesn't change the
            // outcome.
            ErrorReport.Write(interpreter.Host.Error, $"{type.Name}'s fn failed() stopped with an error.",
                ex);
        }
        interpreter.Host.FlushLogs();
        // The result keeps the original error; the JobFailed wrapper is only handed to fn
        // failed().
        return new AttemptResult { Outcome = JobOutcome.Failed, Error = error, Elapsed = clock.Elapsed };
    }

    /// <summary>
    /// exit(0) counts as Done only while the handler runs. Here, during loading or inside a package
    /// job, every exit code, 0 included, becomes a Cancelled failure.
    /// </summary>
    private static KScriptException Stopped(QueuedJob job, Exception ex)
    {
        switch (ex)
        {
            case ExitSignal exit:
                return new KScriptException(
                    $"{job.Job} stopped with exit code {exit.Code}.", "Cancelled", null);
            case ControlSignal c:
                return new KScriptException((Wording)c.Message, "Context", null);
            default:
                return new KScriptException(
                    $"{job.Job} stopped with an error inside kscript: {ex.Message}", "Internal", ex);
        }
    }

    private static AttemptResult Failed(KScriptException error, Stopwatch clock)
        => new() { Outcome = JobOutcome.Failed, Error = error, Elapsed = clock.Elapsed };

    // Whether a failed attempt runs again. tries is the whole number of attempts including
    // the first, retry_for is the latest a failed attempt may start again (only when it's
    // set), fail_on wins over retry_on, and retry_on is the failures that may be retried when
    // it's set at all.
    public static bool ShouldRetry(QueuedJob job, KScriptException error, DateTime now)
    {
        if (job.Attempts >= job.Tries)
            return false;
        // A deadline equal to now already counts as passed.
        if (job.RetryUntil is { } until && now >= until)
            return false;
        if (job.FailOn.Any(t => ErrorTypes.Matches(error, t)))
            return false;
        // An empty retry_on lets every error not matched by fail_on be retried.
        return job.RetryOn.Count == 0 || job.RetryOn.Any(t => ErrorTypes.Matches(error, t));
    }
}
