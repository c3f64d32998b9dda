/*
 * Sends a batch of jobs together and follows it to its end. Dispatch chooses one of four paths: a
 * test fake that records entries, inline running when the connection has no driver, an error when
 * the driver can't store batches, or a stored batch record whose jobs carry its id and whose hooks
 * are kept as job maps. As each stored job ends, JobFinished updates the record through the store
 * and hands Finished the two facts it needs: whether this was the first failure and whether the
 * batch just became whole. Finished then pushes the hooks as new jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Data;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Queueing
{
    /// <summary>
    /// Batches are groups of jobs that finish together, their running numbers and their hooks.
    /// </summary>
    internal static class Batches
    {
        /// <summary>Sends the jobs of a batch, along with its running record and its hooks.</summary>
        public static object Dispatch(Interpreter interpreter, Module module, BatchValue batch, DispatchOptions options)
        {
            // Deferred only when AfterCommit was asked for and a transaction is open; otherwise
            // every step below happens now.
            bool later = options.AfterCommit && Database.InAnyTransaction(interpreter);
            DateTime now = QueueRuntime.Clock();
            if (interpreter.Host.Items.TryGetValue("KScript.Queue.fake", out Object faking) && faking is FakeQueue fake)
            {
                BatchRecord reserved = new BatchRecord
                {
                    Id = "fake-batch-" + QueuedJob.NewId(),
                    Connection = "fake", Total = batch.Jobs.Count, CreatedAt = now,
                };
                // The fake path stores no hooks: each recorded entry is only tagged with the
                // reserved id.
                List<FakeQueue.Entry> entries = fake.Entries(batch.Jobs, options);
                foreach (FakeQueue.Entry entry in entries) entry.Queued["batch_id"] = reserved.Id;
                Dispatcher.Then(interpreter, later, () => fake.Add(entries));
                return new BatchValue(reserved);
            }
            QueueContext context = QueueContext.For(interpreter, module);
            // An explicit connection wins; otherwise the first job's type decides, and an empty
            // batch falls through with null.
            string connecting = options.Connection ?? batch.Jobs.FirstOrDefault()?.Type.Options.Connection;
            IQueueDriver driver = context.Driver(connecting);
            if (driver == null)
            {
                if (!later) return RunHere(interpreter, batch, now);
                Database.AfterCommit(interpreter, () => RunHere(interpreter, batch, now));
                // With a deferred sync run, the returned record has only the total and creation
                // time; no counts are known yet.
                return new BatchValue(new BatchRecord { Total = batch.Jobs.Count, CreatedAt = now, Connection = "sync" });
            }
            if (driver is not IBatchStore store)
                throw new KScriptException("The " + driver.Name + " queue can't keep batches.", "Config", null);

            BatchRecord saved = new BatchRecord { Id = QueuedJob.NewId(), Connection = driver.Name, Total = batch.Jobs.Count, CreatedAt = now };
            // Callback is called only after saved exists, because each hook map carries saved.Id.
            saved.Then = Callback(batch.Then);
            saved.Catch = Callback(batch.Catch);
            saved.Finally = Callback(batch.Finally);
            List<QueuedJob> jobs = batch.Jobs.Select(job =>
            {
                QueuedJob queued = Dispatcher.Build(context, job, options.Queue, driver.Name, now);
                queued.BatchId = saved.Id;
                return queued;
            }).ToList();
            Dispatcher.Then(interpreter, later, () =>
            {
                // An empty batch never gets a JobFinished call, so it is marked finished here and
                // its then and finally hooks are queued at once.
                if (saved.Total == 0) saved.FinishedAt = now;
                // The record is saved before any job is pushed, so a job that finishes quickly
                // already has a record to count against.
                store.SaveBatch(saved);
                foreach (QueuedJob queued in jobs) driver.Push(queued);
                if (saved.Total == 0) Finished(driver, saved, false, true);
            });
            return new BatchValue(saved.Copy());

            Dictionary<string, object> Callback(JobValue hook)
            {
                if (hook == null) return null;
                QueuedJob queued = Dispatcher.Build(context, hook, options.Queue, driver.Name, now);
                queued.BatchId = saved.Id;
                // The BatchCallback flag makes JobFinished ignore this hook when it runs, so hooks
                // never count toward the batch.
                queued.BatchCallback = true;
                return queued.ToMap();
            }
        }

        /// <summary>Runs a batch where there's no queue to keep it: catch on the first failure, then and finally after the jobs.</summary>
        private static BatchValue RunHere(Interpreter interpreter, BatchValue batch, DateTime now)
        {
            BatchRecord counted = new BatchRecord { Connection = "sync", Total = batch.Jobs.Count, CreatedAt = now };
            KScriptException broke = null;
            foreach (JobValue job in batch.Jobs)
                try
                {
                    Dispatcher.RunHere(interpreter, job);
                    counted.Done++;
                }
                catch (KScriptException error)
                {
                    counted.Failed++;
                    broke ??= error;
                    // Catch runs once, at the first failure. For example, with three jobs where
                    // the second fails, catch runs after the second job, then is skipped, finally
                    // runs, and the counts are Done 2, Failed 1.
                    if (counted.Failed == 1 && batch.Catch != null) Dispatcher.RunHere(interpreter, batch.Catch);
                }
            counted.FinishedAt = QueueRuntime.Clock();
            if (counted.Failed == 0 && batch.Then != null) Dispatcher.RunHere(interpreter, batch.Then);
            if (batch.Finally != null) Dispatcher.RunHere(interpreter, batch.Finally);
            // A catch hook absorbs the failures; without one, the first error is thrown again
            // after finally has run.
            if (broke != null && batch.Catch == null) throw broke;
            return new BatchValue(counted);
        }

        /// <summary>Counts one finished job for its batch, and runs the hooks once the batch is whole.</summary>
        public static void JobFinished(IQueueDriver driver, QueuedJob job, bool failed)
        {
            // Hook jobs, jobs outside a batch and drivers without a batch store leave nothing to
            // count.
            if (job.BatchId == null || job.BatchCallback || driver is not IBatchStore store) return;
            bool firstFailure = false, done = false;
            BatchRecord record = store.UpdateBatch(job.BatchId, batch =>
            {
                // firstFailure is true only for the failure that takes Failed from 0 to 1, so
                // catch is queued just once.
                if (failed) { firstFailure = batch.Failed == 0; batch.Failed++; batch.FailedIds.Add(job.Id); }
                else batch.Done++;
                // The FinishedAt check lets only one call set done, even if Processed later passes
                // Total again.
                if (batch.Processed >= batch.Total && !batch.FinishedAt.HasValue)
                {
                    batch.FinishedAt = QueueRuntime.Clock();
                    done = true;
                }
            });
            // A null record means the store has no such batch, so no hooks run.
            if (record != null) Finished(driver, record, firstFailure, done);
        }

        /// <summary>Queues a batch's hooks: <c>catch</c> on its first failure, <c>then</c> and <c>finally</c> once it's whole.</summary>
        private static void Finished(IQueueDriver driver, BatchRecord batch, bool firstFailure, bool done)
        {
            if (firstFailure) PushHook(batch.Catch);
            if (!done) return;
            // Then needs a batch with no failures; finally runs on any finished batch.
            if (batch.Failed == 0) PushHook(batch.Then);
            PushHook(batch.Finally);

            void PushHook(Dictionary<string, object> map)
            {
                if (map == null) return;
                QueuedJob hook = QueuedJob.FromMap(map);
                // Each push gets a fresh id and current times, so the hook becomes a new job that
                // is available now rather than at the batch's creation time.
                hook.Id = QueuedJob.NewId();
                hook.DispatchedAt = hook.AvailableAt = QueueRuntime.Clock();
                driver.Push(hook);
            }
        }

        /// <summary>Reads a batch's record back out of a driver, <c>null</c> where there's no such batch.</summary>
        public static object Find(IQueueDriver driver, string id)
        {
            // Returns null when the driver can't store batches, when the id is null or empty, or
            // when the store has no record for it.
            return driver is IBatchStore batches && !string.IsNullOrEmpty(id) && batches.FindBatch(id) is { } record
                ? new BatchValue(record)
                : null;
        }
    }
}
