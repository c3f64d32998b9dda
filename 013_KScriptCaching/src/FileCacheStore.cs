using KScript.Runtime;

namespace KScript.Caching;

/// <summary>
/// A cache store in files: folder/&lt;digest&gt;.json, one file per key, holding the key, when it expires, and the value. All the files together are the store.
///
/// Atomic: written to a file of its own and renamed over, so a concurrent reader sees the old value or the new one, never half a file.
///
/// Every change to the store is serialised by a named system mutex, so a second process waits out the first. The mutex is per folder, by name (a hash of the folder's full path), so several processes can share the folder.
/// </summary>
public sealed class FileCacheStore : CacheStore
{
    public string Folder { get; }

    /// <summary>A store in the files of the folder given; the mutex is named after the folder's full path.</summary>
    public FileCacheStore(string name, string folder) : base(name)
    {
        Folder = folder;
        var path = Path.GetFullPath(folder);
        // On Windows the path is upper-cased first, so two spellings of one folder that differ
        // only in case share one mutex.
        this.mutexName = "kscript-cache-" + Digest(OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path);
    }

    private readonly string mutexName;

    /// <summary>
    /// A group lives under groups/&lt;digest&gt;, below this folder, so Flush and Keys never see
    /// its files.
    /// </summary>
    public override CacheStore Group(string name) => new FileCacheStore(name, Path.Combine(Folder, "groups", Digest(name)));

    /// <summary>The file name of a string, and how a key gets one: hex, so it is the same on every system.</summary>
    private static string Digest(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>Waits for the store's other operations, every process too, and gives them this one.</summary>
    private T Locked<T>(Func<T> use)
    {
        using var mutex = new Mutex(false, this.mutexName);
        // An abandoned mutex still passes ownership to this thread, so the work goes ahead.
        // Entries are replaced by rename, so a process that died holding the lock leaves no
        // half-written file.
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        try
        {
            return use();
        }
        finally { mutex.ReleaseMutex(); }
    }

    public override string Kind => "file";

    /// <summary>
    /// Only the first 32 hex digits (128 bits) of the digest name the file. Readers compare the key
    /// stored inside, so a file that holds another key reads as absent.
    /// </summary>
    private string FileFor(string key) => Path.Combine(Folder, Digest(key).Substring(0, 32) + ".json");

    public override bool TryGet(string key, out object? value, out DateTime? expires)
    {
        var found = Locked(() => TryGetUnlocked(key, out var v, out var e) ? (true, v, e) : (false, null, null));
        (value, expires) = (found.Item2, found.Item3);
        return found.Item1;
    }

    private bool TryGetUnlocked(string key, out object? value, out DateTime? expires)
    {
        value = null; expires = null;
        var file = FileFor(key);
        if (!Read(file, out var entry) || entry.Key != key) return false;
        // An expired entry is deleted when it is read, under the lock. Keys only skips expired
        // entries and leaves them in place.
        if (entry.Expires != null && entry.Expires <= Clock()) { File.Delete(file); return false; }
        value = entry.Value; expires = entry.Expires; return true;
    }

    private static bool Read(string file, out (string Key, object? Value, DateTime? Expires) entry)
    {
        entry = default;
        if (!File.Exists(file)) return false;
        try
        {
            if (Values.ParseJson(File.ReadAllText(file)) is not Dictionary<string, object?> dict || dict.GetValueOrDefault("key") is not string key) return false;
            // The expiry is written as seconds since the Unix epoch. A value that is not a number
            // reads as never expiring.
            var expires = dict.GetValueOrDefault("expires") is double seconds ? DateTime.UnixEpoch.AddSeconds(seconds) : (DateTime?)null;
            entry = (key, dict.GetValueOrDefault("value"), expires);
            return true;
        }
        catch (KScriptException) { return false; } // A file that can't be parsed: as if it is not there.
        catch (IOException) { return false; } // A file removed or replaced while it was being read: as if it is not there.
    }

    public override void Put(string key, object? value, DateTime? expires) => Locked(() => { PutUnlocked(key, value, expires); return true; });

    public override bool PutIfAbsent(string key, object? value, DateTime? expires) => Locked(() => { if (TryGetUnlocked(key, out _, out _)) return false; PutUnlocked(key, value, expires); return true; });

    public override double Add(string key, double by, DateTime? expires)
    {
        return Locked(() =>
        {
            // A missing or expired entry counts from 0: a count of 3 increased by 2 gives 5. With
            // no new expiry the old one stays, so increments neither extend nor clear a window.
            var count = (TryGetUnlocked(key, out var value, out var current) ? Number(key, value) : 0) + by;
            PutUnlocked(key, count, expires ?? current);
            return count;
        });
    }

    private void PutUnlocked(string key, object? value, DateTime? expires)
    {
        Directory.CreateDirectory(Folder);
        var entry = new Dictionary<string, object?> { ["key"] = key, ["expires"] = expires == null ? null : (expires.Value - DateTime.UnixEpoch).TotalSeconds, ["value"] = value };
        var file = FileFor(key);
        // The temporary name ends in .tmp-<8 hex>, not .json, so the *.json scans in Flush and
        // Keys skip it.
        var tmp = file + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        // After a successful move the temporary file is gone, and deleting a missing file does not
        // throw. After a failure the leftover is removed.
        try { File.WriteAllText(tmp, Values.ToJson(entry, indented: false)); File.Move(tmp, file, overwrite: true); }
        finally { File.Delete(tmp); }
    }

    public override bool Forget(string key) => Locked(() => { var file = FileFor(key); if (!Read(file, out var entry) || entry.Key != key) return false; File.Delete(file); return true; });

    public override (double, DateTime?) Hit(string key, DateTime expiresIfNew) => Locked(() =>
    {
        // A fixed window: the first hit sets the expiry, and later hits keep it. A first hit at
        // 10:00 with an hour's window expires at 11:00, and a hit at 10:30 still ends at 11:00.
        var (count, expires) = TryGetUnlocked(key, out var value, out var current) ? (Number(key, value) + 1, current) : (1.0, expiresIfNew);
        PutUnlocked(key, count, expires);
        return (count, expires);
    });

    public override bool ForgetIf(string key, object? expected) => Locked(() =>
    {
        if (!TryGetUnlocked(key, out var value, out _) || !Same(value, expected)) return false;
        File.Delete(FileFor(key));
        return true;
    });

    public override bool Pull(string key, out object? value)
    {
        var found = Locked(() => { if (!TryGetUnlocked(key, out var v, out _)) return (false, (object?)null); File.Delete(FileFor(key)); return (true, v); });
        value = found.Item2;
        return found.Item1;
    }

    /// <summary>
    /// This counts files, expired ones too, and only those at the top level, so groups are left
    /// alone.
    /// </summary>
    public override int Flush() => Locked(() => Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json").Select(file => { File.Delete(file); return 1; }).Sum() : 0);

    public override IEnumerable<string> Keys()
    {
        // Reads here take no mutex and rely on renames being atomic.
        if (!Directory.Exists(Folder)) return [];
        var now = Clock();
        var keys = new List<string>();
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
            if (Read(file, out var entry) && !(entry.Expires != null && entry.Expires <= now))
                keys.Add(entry.Key);
        return keys;
    }
}
