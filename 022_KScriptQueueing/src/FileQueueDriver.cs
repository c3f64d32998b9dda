using System.Globalization;
using System.Security.Cryptography;
using KScript.Runtime;

namespace KScript.Queueing;

/// <summary>
/// A small queue in plain JSON files, for when no database or extension is at
/// hand. One directory per queue, one file per job. Reservation is taking the
/// file, which is a rename, and a rename between two names does not overwrite,
/// so two workers cannot take the same job.
/// </summary>
public sealed partial class FileQueueDriver : IBatchStore, IQueueDriver
{
    string BatchesFolder => Path.Combine(Folder, "batches");

    string BatchFile(string id) => Path.Combine(BatchesFolder, SafeName(id) + ".json");

    public void SaveBatch(BatchRecord batch)
    {
        Directory.CreateDirectory(BatchesFolder);
        WriteText(BatchFile(batch.Id), batch.ToJson());
    }

    public BatchRecord? FindBatch(string id)
    {
        // A file that cannot be read gives null, the same as no batch.
        var text = File.Exists(BatchFile(id)) ? ReadText(BatchFile(id)) : null;
        return text == null ? null : BatchRecord.FromJson(text);
    }

    // A change reads and writes the record while holding a lock file next to it
    // open for itself alone, so changes from several workers do not overwrite
    // each other.
    public BatchRecord? UpdateBatch(string id, Action<BatchRecord> change)
    {
        var file = BatchFile(id);
        if (!File.Exists(file))
        {
            return null;
        }
        for (var attempt = 0; ; attempt++)
        {
            FileStream gate;
            try
            {
                // FileShare.None makes the open itself the lock. While the lock is held, the open
                // is retried every 10 ms for 500 tries, about five seconds; on the next failure
                // the IOException reaches the caller.
                gate = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 500)
            {
                Thread.Sleep(10);
                continue;
            }
            using (gate)
            {
                // Read again under the lock, so the change is made to what the last writer left.
                var batch = FindBatch(id);
                if (batch == null)
                {
                    return null;
                }
                change(batch);
                WriteText(file, batch.ToJson());
                return batch;
            }
        }
    }

    static void WriteText(string path, string text)
    {
        // Written under a temp name, then renamed over the target, so a reader sees either the old
        // whole file or the new one.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllText(temp, text);
        Retrying(() => File.Move(temp, path, true));
    }

    public FileQueueDriver(string name, string folder)
    {
        Name = name;
        Folder = folder;
    }

    public string Kind => "file";

    public string Name { get; }

    public string Folder { get; }

    string RunningFolder => Path.Combine(Folder, "running");

    string FailedFolder => Path.Combine(Folder, "failed");

    string LocksFolder => Path.Combine(Folder, "unique");

    string QueuesFolder => Path.Combine(Folder, "queues");

    string QueueFolder(string queue) => Path.Combine(QueuesFolder, SafeName(queue));

    /// <summary>
    /// Only queues holding at least one job file are listed, in ordinal order.
    /// </summary>
    public List<string> QueueNames()
        => !Directory.Exists(QueuesFolder)
            ? new List<string>()
            : Directory.GetDirectories(QueuesFolder)
                        .Where(d => Directory.EnumerateFiles(d, "*.json").Any())
                        .Select(Path.GetFileName).Select(q => q!).OrderBy(q => q, StringComparer.Ordinal).ToList();

    static string SafeName(string queue)
    {
        var b = new System.Text.StringBuilder();
        foreach (var ch in queue)
        {
            b.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_');
        }
        // Any other character becomes an underscore, so "a b" and "a_b" share a folder. A name
        // with no characters becomes "default".
        return b.Length == 0 ? "default" : b.ToString();
    }

    // Time sorts as text, which is all the file names are ordered by: the oldest
    // first.
    static string FileName(QueuedJob job) =>
        job.AvailableAt.ToUniversalTime().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
        + "-" + job.Id + ".json";

    static void Write(string path, QueuedJob job)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp name does not end in .json, so a half-written job is never listed on a queue.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllText(temp, job.ToJson());
        Retrying(() => File.Move(temp, path, true));
    }

    // Runs a read, rename or delete again, a moment apart, while another process holds the file; after a
    // few tries its error stands. A file that is gone is no clash, and fails at once.
    static void Retrying(Action work)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                work();
                return;
            }
            catch (Exception e) when (attempt < 5 && e is (IOException and not FileNotFoundException and not DirectoryNotFoundException) or UnauthorizedAccessException)
            {
                Thread.Sleep(20);
            }
        }
    }

    // Windows will not let two things change what the other is reading at once:
    // a worker lists the directory while another server moves a file out of it,
    // a reader catches a file between the writer creating it and filling it in.
    // Each is momentary, so reads and renames are retried a few times, and a
    // read that loses anyway is no job this time, and is found again next poll.
    static string? ReadText(string path)
    {
        try
        {
            string? text = null;
            Retrying(() => text = File.ReadAllText(path));
            return text;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // A file that cannot be read as a job gives no job rather than an error.
    static QueuedJob? Parse(string text)
    {
        try
        {
            return QueuedJob.FromJson(text);
        }
        catch (KScriptException)
        {
            return null;
        }
    }

    static QueuedJob? Read(string path)
    {
        var text = ReadText(path);
        return text == null ? null : Parse(text);
    }

    public void Push(QueuedJob job) => Write(Path.Combine(QueueFolder(job.Queue), FileName(job)), job);

    public QueuedJob? Reserve(IReadOnlyList<string> queues, DateTime now)
    {
        // Jobs that Recover gives back are on their queues before the scan, so this same call can
        // take them.
        Recover(now);
        // Same format and UTC conversion as FileName, or the compare below would not order times.
        var moment = now.ToUniversalTime().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        foreach (var queue in queues)
        {
            var folder = QueueFolder(queue);
            if (!Directory.Exists(folder))
            {
                continue;
            }
            // Past a name stamped later than the time is past anything not yet
            // due: the names hold the moments they wait for.
            foreach (var file in Directory.GetFiles(folder, "*.json")
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
            {
                var name = Path.GetFileName(file);
                // The first 17 characters are the stamp, the same width as moment, so an ordinal
                // compare of these digit strings is a compare of times. The first name stamped
                // even one millisecond past moment ends the scan.
                if (string.CompareOrdinal(name[..Math.Min(17, name.Length)], moment) > 0)
                {
                    break;
                }
                // What remains after the stamp and its dash is the id.
                var id = name.Length > 18 ? name[18..^5] : name;
                var claimed = Path.Combine(RunningFolder, id + ".json");
                Directory.CreateDirectory(RunningFolder);
                // The claim comes before the move. It is named .claim, not .json, so listings of
                // running jobs and Recover pass it by.
                if (!TryClaim(id, claimed))
                {
                    continue;
                }
                // Taking the file is the whole of the reservation, and a rename
                // between two names never overwrites, so of any two workers
                // looking at it the first to move it has it and the other moves
                // on.
                try
                {
                    File.Move(file, claimed);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    DropClaim(id);
                    continue;
                }
                if (File.Exists(file))
                {
                    // A file of the same name was written again meanwhile;
                    // removing it keeps the queue to one copy of the job.
                    Retrying(() => File.Delete(file));
                }
                var text = ReadText(claimed);
                if (text == null)
                {
                    // The file could not be read, so there is no job here ready
                    // to run; put it back for the next look.
                    Retrying(() => File.Move(claimed, file, true));
                    DropClaim(id);
                    continue;
                }
                var runnable = Parse(text);
                if (runnable == null)
                {
                    // Not JSON that can be read, and a file that will be tried
                    // each time would stop everything behind it on the queue.
                    Directory.CreateDirectory(FailedFolder);
                    Retrying(() => File.Move(claimed, Path.Combine(FailedFolder, "unreadable-" + id + ".json"), true));
                    DropClaim(id);
                    continue;
                }
                // Attempts is raised and written before the job runs, so a server that stops
                // mid-job still leaves the attempt counted.
                runnable.Attempts++;
                // The reservation lasts the job's timeout plus 30 seconds. With a timeout of 60 it
                // runs to 90 seconds past now, after which Recover gives the job back.
                runnable.ReservedUntil = now.AddSeconds(runnable.Timeout + 30);
                // Recover reads ReservedUntil from this file, so it is written back before the job
                // is handed out.
                Write(claimed, runnable);
                return runnable;
            }
        }
        return null;
    }

    // A file in "running" whose reservation has passed was taken by a server that
    // stopped before finishing; it is given back, with the attempts it has had.
    // The file is renamed aside first, so only one worker gives a given file back.
    void Recover(DateTime now)
    {
        if (!Directory.Exists(RunningFolder))
        {
            return;
        }
        foreach (var file in Directory.GetFiles(RunningFolder, "*.json"))
        {
            var job = Read(file);
            if (job?.ReservedUntil == null || job.ReservedUntil > now)
            {
                continue;
            }
            var moved = file + ".recovering";
            try
            {
                File.Move(file, moved);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            // With AvailableAt set to now, the file Push writes is stamped due at once.
            job.ReservedUntil = null;
            job.AvailableAt = now;
            Push(job);
            // The running copy is removed only after the job is back on its queue.
            File.Delete(moved);
            // The claim is not dropped until the job is back on its queue.
            DropClaim(job.Id);
        }
    }

    public void Complete(QueuedJob job)
    {
        var file = Path.Combine(RunningFolder, job.Id + ".json");
        Retrying(() => File.Delete(file));
        DropClaim(job.Id);
    }

    // Claiming is creating a file that may exist already, and creating is a
    // single act, so of any number of workers reaching here for a job exactly
    // one gets it.
    string ClaimFile(string id) => Path.Combine(RunningFolder, id + ".claim");

    bool TryClaim(string id, string runningFile)
    {
        var claim = ClaimFile(id);
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using (new FileStream(claim, FileMode.CreateNew, FileAccess.Write)) { }
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A claim older than five minutes with no running file behind it
                // is left over; it is removed and the claim tried once more.
                if (!File.Exists(runningFile) && File.Exists(claim)
                    && File.GetLastWriteTimeUtc(claim) < DateTime.UtcNow.AddMinutes(-5.0))
                {
                    DropClaim(id);
                    continue;
                }
                return false;
            }
        }
        return false;
    }

    void DropClaim(string id)
    {
        var claim = ClaimFile(id);
        Retrying(() => File.Delete(claim));
    }

    public void Release(QueuedJob job)
    {
        // The copy puts the job back on its queue without changing the caller's object. Push comes
        // before Complete, so the job is always on disk somewhere.
        var copy = job.Copy();
        copy.ReservedUntil = null;
        Push(copy);
        Complete(job);
    }

    public void Fail(QueuedJob job)
    {
        var copy = job.Copy();
        copy.ReservedUntil = null;
        // Failed files are named by id alone, not by stamp, so Retry and Forget find them from the
        // id.
        Write(Path.Combine(FailedFolder, job.Id + ".json"), copy);
        Complete(job);
    }

    /// <summary>
    /// Files that cannot be read or parsed are left out rather than failing the listing.
    /// </summary>
    static List<QueuedJob> ReadAll(string folder, SearchOption option = SearchOption.TopDirectoryOnly)
        => !Directory.Exists(folder)
            ? new List<QueuedJob>()
            : Directory.GetFiles(folder, "*.json", option).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).Select(Read).Where(j => j != null).ToList()!;

    public List<QueuedJob> Waiting(string? queue)
        => (queue == null ? ReadAll(QueuesFolder, SearchOption.AllDirectories) : ReadAll(QueueFolder(queue)))
            .OrderBy(j => j.AvailableAt).ThenBy(j => j.Id, StringComparer.Ordinal).ToList();

    public List<QueuedJob> Running() => ReadAll(RunningFolder);

    public List<QueuedJob> Failed() => ReadAll(FailedFolder).OrderBy(j => j.FailedAt).ToList();

    public int Clear(string? queue)
    {
        var folder = queue == null ? QueuesFolder : QueueFolder(queue);
        if (!Directory.Exists(folder))
        {
            return 0;
        }
        var files = Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories);
        var n = 0;
        foreach (var file in files)
        {
            // The unique key exists only in the file, so it is read before the delete; unlocking
            // it keeps a cleared job from holding its key.
            var key = Read(file)?.UniqueKey;
            File.Delete(file);
            if (key != null)
            {
                Unlock(key);
            }
            // Files that cannot be read are deleted and counted too.
            n++;
        }
        return n;
    }

    public bool Retry(string id)
    {
        var file = Path.Combine(FailedFolder, SafeName(id) + ".json");
        var job = File.Exists(file) ? Read(file) : null;
        if (job == null)
        {
            return false;
        }
        QueueRuntime.ResetForRetry(job);
        // Pushed before the failed file is deleted, so a crash between them leaves a copy rather
        // than none.
        Push(job);
        File.Delete(file);
        return true;
    }

    public bool Forget(string id)
    {
        var file = Path.Combine(FailedFolder, SafeName(id) + ".json");
        if (!File.Exists(file))
        {
            return false;
        }
        File.Delete(file);
        return true;
    }

    string LockFile(string key)
        => Path.Combine(LocksFolder, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant());

    // Taking a lock is creating a file that may exist already, so of two servers
    // reaching here together exactly one gets the file, and the other finds the
    // key held. A lock that has run on past its moment is one whose job died
    // without unlocking; its mark is replaced, under an open no one else shares.
    public bool Lock(string key, DateTime until, DateTime now)
    {
        var file = LockFile(key);
        Directory.CreateDirectory(LocksFolder);
        // Two passes: the first creates the lock or takes over an expired one, the second runs
        // only when the file was gone again before it could be opened.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
                // Stored as UTC in round-trip form, so Dates.ReadStored can turn it back into a
                // moment to compare with now.
                var bytes = System.Text.Encoding.UTF8.GetBytes(until.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                stream.Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (IOException) when (File.Exists(file))
            {
                FileStream held;
                try
                {
                    // Opened for itself alone, so a creator still writing its mark, or another worker
                    // taking over the same lock, keeps this one out.
                    held = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (FileNotFoundException) { continue; }
                catch (IOException) { return false; }
                using (held)
                {
                    string text;
                    using (var reader = new StreamReader(held, System.Text.Encoding.UTF8, false, 1024, true))
                    {
                        text = reader.ReadToEnd();
                    }
                    // A mark still ahead of now means the holder is within its time. Only past that is
                    // the mark replaced with this one, under the same open.
                    if (Dates.ReadStored(text) is { } mark && mark > now)
                    {
                        return false;
                    }
                    var fresh = System.Text.Encoding.UTF8.GetBytes(until.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
                    held.SetLength(0);
                    held.Position = 0;
                    held.Write(fresh, 0, fresh.Length);
                    return true;
                }
            }
        }
        return false;
    }

    public void Unlock(string key)
    {
        var file = LockFile(key);
        if (File.Exists(file))
        {
            File.Delete(file);
        }
    }

    // Pruning needs each job, to know when it failed.
    public int Prune(DateTime before)
    {
        var n = 0;
        foreach (var job in Failed().Where(j => j.FailedAt < before))
        {
            // Only jobs that Forget actually removed are counted.
            if (Forget(job.Id))
            {
                n++;
            }
        }
        return n;
    }
}
