/*
 * Turns one job or a chain of jobs into stored work on a queue driver. A test fake records the
 * jobs instead, and when there is no driver they run inline. Only the first job of a chain is
 * pushed; the rest travel inside it as maps in its Chain list. Uniqueness locks are taken just
 * before the push, and a lock that is refused drops the job. When AfterCommit is set and a
 * transaction is open, the push waits through Then until the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Data;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Queueing
{
    /// <summary>
    /// Queues jobs and chains of jobs, or runs them right away where there's no queue.
    /// </summary>
    internal static class Dispatcher
    {
        /// <summary>Throws, naming the import, when a script uses a queue feature without importing the queue package.</summary>
        internal static void NeedsImport(CallContext call, string what)
        {
            // Calls with no module pass unchecked; otherwise the module must import the queue
            // package.
            if (call.Module == null
                || call.Module.Packages.Any(p => p.Name == "KScript.Queue")) return;
            throw new KScriptException(
                what + " on a job is part of " + "KScript.Queue" + ". Add " + call.Module.ImportHint("KScript.Queue") + " at the top of the script.",
                "Import", null);
        }

        /// <summary>Queues a job, or a chain of jobs, returning a small record of what was queued.</summary>
        public static object Dispatch(CallContext call, IReadOnlyList<JobValue> jobs, DispatchOptions options)
        {
            // Keeps only the interpreter and module from the call, so other code without a
            // CallContext can use the overload below.
            return Dispatch(call.Interpreter, call.Module, jobs, options);
        }

        public static object Dispatch(Interpreter interpreter, Module module, IReadOnlyList<JobValue> jobs, DispatchOptions options)
        {
            if (jobs.Count == 0) throw new KScriptException("@chain() needs at least one job.", "Argument", null);
            bool later = options.AfterCommit && Database.InAnyTransaction(interpreter);

            // Under test the queue driver is swapped for a fake one that records instead of storing.
            if (interpreter.Host.Items.TryGetValue("KScript.Queue.fake", out Object faking) && faking is FakeQueue fake)
            {
                List<FakeQueue.Entry> faked = fake.Entries(jobs, options);
                Then(interpreter, later, () => fake.Add(faked));
                // The fake path returns the first entry's queued map in place of a description.
                return faked[0].Queued;
            }

            QueueContext context = QueueContext.For(interpreter, module);
            JobValue first = jobs[0];
            string connectingTo = options.Connection ?? first.Type.Options.Connection;
            IQueueDriver driver = context.Driver(connectingTo);
            if (driver == null)
            {
                // Without a driver every job in the chain runs inline, in order, and the call
                // returns null.
                Then(interpreter, later, () => { foreach (JobValue job in jobs) RunHere(interpreter, job); });
                return null;
            }

            DateTime now = QueueRuntime.Clock();
            QueuedJob queued = Build(context, first, options.Queue, driver.Name, now);
            // A fixed time wins over a delay, and a time in the past is moved up to now; for
            // example, Delay 30 makes the job available at now plus 30 seconds.
            queued.AvailableAt = options.At ?? now.AddSeconds(options.Delay ?? 0);
            if (queued.AvailableAt < now) queued.AvailableAt = now;
            foreach (JobValue rest in jobs.Skip(1))
                queued.Chain.Add(Build(context, rest,
                    options.Queue ?? (rest.Type.Options.Queue != "default" ? rest.Type.Options.Queue : null),
                    driver.Name, now).ToMap());

            bool Push()
            {
                if (options.LockKey != null)
                {
                    queued.UniqueKey = options.LockKey;
                    // When a lock is refused, nothing is pushed and Push returns false, which
                    // makes Dispatch return null.
                    if (!driver.Lock(queued.UniqueKey, options.LockUntil, now)) return false;
                }
                else if (first.Type.Options.UniqueFor is { } stayFor)
                {
                    queued.UniqueKey = QueueRuntime.UniqueKey(first);
                    // The lock lasts past the time the job becomes available: with UniqueFor 60
                    // and Delay 30, it holds until now plus 90 seconds.
                    if (!driver.Lock(queued.UniqueKey, queued.AvailableAt.AddSeconds(stayFor), now)) return false;
                }
                driver.Push(queued);
                return true;
            }

            if (later)
            {
                Then(interpreter, true, () => Push());
                // On the deferred path the description is returned before the lock is tried, so it
                // is returned even if the later push is refused.
                return Describe(queued);
            }
            return Push() ? Describe(queued) : null;
        }

        /// <summary>Runs <paramref name="work"/> now, or, when a commit is pending, once it's saved.</summary>
        internal static void Then(Interpreter interpreter, bool later, Action work)
        {
            if (later) Database.AfterCommit(interpreter, work);
            else work();
        }

        /// <summary>A small record of what was queued: id, job, queue, connection, times.</summary>
        public static Dictionary<string, object> Describe(QueuedJob queued)
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["id"] = queued.Id, ["job"] = queued.Job, ["queue"] = queued.Queue,
                ["connection"] = queued.Connection, ["dispatched_at"] = queued.DispatchedAt, ["available_at"] = queued.AvailableAt,
            };
        }

        /// <summary>A stored job's wire form, ready for a driver to keep.</summary>
        public static QueuedJob Build(QueueContext context, JobValue job, string queue, string connection, DateTime now)
        {
            if (job.Type.File == null)
                throw new KScriptException(job.Type.Name + " isn't declared in a file, so a worker couldn't load it. Declare jobs in a script file, such as jobs/" + job.Type.Name + ".kscript.", "Context", null);
            JobOptions options = job.Type.Options;
            return new QueuedJob
            {
                Id = QueuedJob.NewId(), Job = job.Type.Name, File = context.StoredPath(job.Type.File),
                Queue = queue ?? options.Queue, Connection = connection, Fields = QueueRuntime.Data(job),
                Tries = options.Tries, Backoff = options.Backoff, Timeout = options.Timeout,
                RetryUntil = options.RetryUntil is { } stop ? now.AddSeconds(stop) : null,
                RetryOn = options.RetryOn, FailOn = options.FailOn,
                DispatchedAt = now, AvailableAt = now,
            };
        }

        /// <summary>Runs a job right where it's called, for the sync driver and for chain callbacks.</summary>
        public static object RunHere(Interpreter interpreter, JobValue job)
        {
            // The job context for an inline run is fixed: no id, attempt 1, connection sync and no
            // batch id.
            Dictionary<string, object> path = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["id"] = null, ["name"] = job.Type.Name, ["attempt"] = 1.0, ["tries"] = (double)job.Type.Options.Tries,
                ["queue"] = job.Type.Options.Queue, ["connection"] = "sync",
                ["dispatched_at"] = QueueRuntime.Clock(), ["batch_id"] = null,
            };
            try
            {
                return job.Type.RunHandle(interpreter, job, path);
            }
            catch (JobReleaseSignal) { return null; }
            catch (JobFailSignal fail) { throw fail.Error; }
        }
    }
}
