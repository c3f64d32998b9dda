/*
 * Builds a throwaway project whose queue config has one connection, "main", and a jobs file with a
 * job that greets and a job that always throws. Scripts run through DataTests.Run dispatch jobs,
 * then the worker and the queue and schedule commands run in-process against the same folder. The
 * queue's stored state connects each step to the next, so every test dispatches first and only
 * then starts the worker. Exit codes and captured text are the only things checked.
 */
using KScript.Queueing;
using Xunit;

namespace KScript.Tests;

/// <summary>KScript.Queue: jobs dispatched by scripts, worked by `kscript worker`, looked after by `kscript queue`, and the schedule.</summary>
public class QueueTests
{
    /// <summary>
    /// The connection JSON is spliced in as "main", which is also the default connection. Broken
    /// has tries: 2 and backoff: 0s, so its retry runs at once within a single worker run.
    /// </summary>
    private static string Project(string connection = """{ "driver": "file", "path": "queue" }""")
    {
        string folder = DataTests.Folder($$"""{ "name": "shop", "queue": { "default": "main", "connections": { "main": {{connection}} } } }""");
        Directory.CreateDirectory(Path.Combine(folder, "jobs"));
        File.WriteAllText(Path.Combine(folder, "jobs", "jobs.kscript"), """
            import KScript.Queue

            job Greet {
              name: string
              fn handle() {
                echo "Hello { $name }"
              }
            }

            job Broken(tries: 2, backoff: 0s) {
              fn handle() {
                throw Network "the server is down"
              }
            }

            """);
        return folder;
    }

    /// <summary>
    /// The same writer stands in for both output and error, so what is returned is one string with
    /// everything interleaved.
    /// </summary>
    private static (int Code, string Output) Command(Func<TextWriter, TextWriter, int> run)
    {
        var output = new StringWriter();
        int code = run(output, output);
        return (code, output.ToString());
    }

    /// <summary>Runs `kscript worker --stop-when-empty`; the output holds what the worker and the jobs printed.</summary>
    private static (int Code, string Output) Worker(string folder) =>
        Command((o, e) => QueueCommand.RunWorker(["--stop-when-empty"], o, e, CancellationToken.None, workingFolder: folder,
            host: () => new KScript.Runtime.KScriptHost(o, e)));

    /// <summary>
    /// Runs a `kscript queue` subcommand in the project folder with the given arguments.
    /// </summary>
    private static (int Code, string Output) Queue(string folder, params string[] args) =>
        Command((o, e) => QueueCommand.Run(args, o, e, workingDirectory: folder));

    [Fact]
    public void DispatchedJobRunsOnTheWorker()
    {
        string folder = Project();
        Assert.Equal("1", DataTests.Run(folder, """
            import KScript.Queue
            import "jobs/jobs.kscript"
            Greet(name: 'Ada')->dispatch()
            echo @queue()->size()
            """));
        // The worker exits 0 only after the dispatched job has run and the queue is empty.
        var (code, output) = Worker(folder);
        Assert.Equal(0, code);
        Assert.Contains("Hello Ada", output);
        Assert.Equal("0", DataTests.Run(folder, "import KScript.Queue\necho @queue()->size()"));
    }

    [Fact]
    public void FailingJobIsRetriedThenFailedAndRetriedByTheCommand()
    {
        string folder = Project();
        DataTests.Run(folder, "import KScript.Queue\nimport \"jobs/jobs.kscript\"\nBroken()->dispatch()");
        var (code, _) = Worker(folder);
        // Exit code 1 marks a run in which a job ended as failed.
        Assert.Equal(1, code);
        var (_, failed) = Queue(folder, "failed", "--output", "json");
        Assert.Contains("the server is down", failed);
        // Both tries were used before the job was recorded as failed.
        Assert.Contains("\"attempts\": 2", failed);
        // The failed job's id is taken from the JSON listing so that it can be retried.
        string id = System.Text.RegularExpressions.Regex.Match(failed, "\"id\": \"([^\"]+)\"").Groups[1].Value;

        // Retry moves the job back onto the queue, which the status row and the size of 1 then
        // show.
        Assert.Equal(0, Queue(folder, "retry", id).Code);
        Assert.Contains("│ default │       1 │       0 │       0 │      0 │", Queue(folder, "status").Output);
        Assert.Equal("1", DataTests.Run(folder, "import KScript.Queue\necho @queue()->size()"));
        // An id that does not exist makes retry exit 1.
        Assert.Equal(1, Queue(folder, "retry", "no-such-id").Code);

        // A job that runs past its timeout on its last try still gets to clean up in fn failed().
        File.AppendAllText(Path.Combine(folder, "jobs", "jobs.kscript"), """
            job Slow(tries: 1, timeout: 200ms) {
              fn handle() {
                wait(duration: 5s)
              }
              fn failed(e) {
                wait(duration: 10ms)
                echo "cleaned up after { $e.message }"
              }
            }

            """);
        DataTests.Run(folder, "import KScript.Queue\nimport \"jobs/jobs.kscript\"\nSlow()->dispatch()");
        // The message passed to failed() comes from the worker's timeout, not from the job itself.
        Assert.Contains("cleaned up after Slow failed: Slow ran for more than", Worker(folder).Output);
    }

    [Fact]
    public void DelayedJobWaitsAndQueueCommandClearsAndDeletes()
    {
        string folder = Project();
        // The second greeting is delayed 10 minutes, so status counts the two immediate jobs
        // separately from it.
        DataTests.Run(folder, "import KScript.Queue\nimport \"jobs/jobs.kscript\"\nGreet(name: 'a')->dispatch()\nGreet(name: 'b')->dispatch(delay: 10m)\nBroken()->dispatch()");
        Assert.Contains("│ default │       2 │       1 │       0 │      0 │", Queue(folder, "status").Output);
        Assert.Contains("in 10m", Queue(folder, "list").Output);
        // The worker runs Greet a, and Broken fails after its two tries. The delayed job stays
        // waiting.
        Worker(folder);
        // That leaves one failed job to delete and one waiting job to clear.
        Assert.Contains("Deleted 1 failed job.", Queue(folder, "delete", "--all").Output);
        Assert.Contains("Removed 1 waiting job", Queue(folder, "clear").Output);
        // An unknown subcommand, and retry without an id, both exit 2.
        Assert.Equal(2, Queue(folder, "frobnicate").Code);
        Assert.Equal(2, Queue(folder, "retry").Code);
    }

    [Fact]
    public void EventReachesItsListenerAndQueuesItsJob()
    {
        string folder = Project();
        File.AppendAllText(Path.Combine(folder, "jobs", "jobs.kscript"), """
            event OrderPlaced {
              order_id: int
            }

            listener for OrderPlaced {
              fn log_order(event: OrderPlaced) {
                echo "Order { $event.order_id } placed"
              }
            }

            job Receipt(listens_to: OrderPlaced) {
              order_id: int
              fn handle() {
                echo "Receipt for { $order_id }"
              }
            }

            """);
        // The listener prints during dispatch, in the same run. The echoed result is 2, and the
        // queue then holds one job, the Receipt.
        Assert.Equal("Order 7 placed\n2\n1", DataTests.Run(folder, """
            import KScript.Queue
            import "jobs/jobs.kscript"
            echo @dispatch_event(OrderPlaced(order_id: 7))
            echo @queue()->size()
            """));
        // The queued Receipt is built from the event's order_id.
        Assert.Contains("Receipt for 7", Worker(folder).Output);
    }

    [Fact]
    public void BatchRunsThenWhenEveryJobSucceeded()
    {
        string folder = Project();
        DataTests.Run(folder, """
            import KScript.Queue
            import "jobs/jobs.kscript"
            @batch([Greet(name: 'a'), Greet(name: 'b')])->then(Greet(name: 'all done'))->dispatch()
            """);
        // The then-job runs only once both batch jobs have succeeded, and all three print within
        // one worker run.
        var (_, output) = Worker(folder);
        Assert.Contains("Hello a", output);
        Assert.Contains("Hello b", output);
        Assert.Contains("Hello all done", output);
    }

    [Fact]
    public void MemoryAndDatabaseDriversHoldJobs()
    {
        // The memory driver keeps the job inside the running process, so the size reads 1.
        Assert.Equal("1", DataTests.Run(Project("""{ "driver": "memory" }"""), """
            import KScript.Queue
            import "jobs/jobs.kscript"
            Greet(name: 'Ada')->dispatch()
            echo @queue()->size()
            """));
        // auto_create lets the database driver make its tables on first use.
        string folder = Project("""{ "driver": "database", "auto_create": true }""");
        DataTests.Run(folder, "import KScript.Queue\nimport \"jobs/jobs.kscript\"\nGreet(name: 'Ada')->dispatch()");
        DatabaseQueueDriver.ForgetTables(); // as the worker's own process would, which finds the tables already there
        var (_, output) = Worker(folder);
        Assert.Contains("Hello Ada", output);
    }

    [Fact]
    public void ScheduleRunsTheTaskDueThisMinute()
    {
        string folder = Project();
        // The other minute is 30 minutes away, so the cron task is not due unless the minute rolls
        // over.
        int other = (DateTime.Now.Minute + 30) % 60;
        File.WriteAllText(Path.Combine(folder, "schedule.kscript"), $$"""
            import KScript.Queue

            fn tidy() {
              echo 'tidied'
            }

            fn report() {
              echo 'reported'
            }

            Schedule {
              Task(every: 1m, run: @tidy)
              Task(cron: '{{other}} * * * *', run: @report)
            }
            """);
        // Task output goes to its own writer, kept apart from the command's report, which names
        // the tasks it ran.
        var tasks = new StringWriter();
        var (code, output) = Command((o, e) => ScheduleCommand.Run(["run"], o, e, CancellationToken.None, workingDirectory: folder,
            host: () => new KScript.Runtime.KScriptHost(tasks, tasks)));
        Assert.Equal(0, code);
        Assert.Contains("tidied", tasks.ToString());
        Assert.DoesNotContain("reported", tasks.ToString());
        Assert.Contains("tidy", output);
        // list shows every task, including the one that was not due.
        var (_, list) = Command((o, e) => ScheduleCommand.Run(["list"], o, e, CancellationToken.None, workingDirectory: folder,
            host: () => new KScript.Runtime.KScriptHost(tasks, tasks)));
        Assert.Contains("report", list);
    }
}
