namespace KScript.Auth;

using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Data;
using Runtime;
using Syntax;

/// <summary>One piece of the auth service's storage, addressed by key, holding one record.</summary>
/// <remarks><para>A service keeps its user accounts, its sessions, its confirm‑your‑email
/// tokens and its password‑reset tokens in one of these, and the <c>sessions</c> setting
/// says which: in memory, as files in the app's state folder, or in the shared database.
/// Everything that touches storage goes through this one interface, so switching is one
/// setting.</para>
/// <para>Keys are restricted in code, not only by convention: the file store turns the key
/// into a file name, and this is what keeps a crafted key such as <c>../users/x</c> from
/// reaching another record.</para></remarks>
public abstract class RecordStore
{
    /// <summary>The key: one segment of letters, digits and hyphens, no path, no dots.</summary>
    private static readonly Regex SafeKey = new("^[a-z0-9][a-z0-9-]{0,127}$", RegexOptions.CultureInvariant);

    /// <summary>The record under the key, or <c>null</c> when there is none.</summary>
    public abstract Dictionary<string, object?>? Get(string key);
    /// <summary>Stores the record under the key, replacing what was there.</summary>
    public abstract void Put(string key, Dictionary<string, object?> record);
    /// <summary>Removes the record, and says whether there was one.</summary>
    public abstract bool Delete(string key);
    /// <summary>Every record, with the key it is stored under.</summary>
    public abstract IEnumerable<KeyValuePair<string, Dictionary<string, object?>>> All();

    /// <summary>Stores a record under a fresh key, and returns the key.</summary>
    /// <remarks>The key ends up in the record too, under <c>id</c>, so a record names
    /// itself.</remarks>
    public virtual string Add(Dictionary<string, object?> record)
    {
        // The id is set on the record before Put, so the stored copy carries its own key.
        var key = UuidValue.New(4).Text;
        record["id"] = key;
        Put(key, record);
        return key;
    }

    /// <summary>The record whose field holds the value — a sign‑in is asked for with this.</summary>
    public virtual Dictionary<string, object?>? FindBy(string field, string value) =>
        All().Select(kv => kv.Value).FirstOrDefault(r =>
            string.Equals(AuthApp.Text(r.GetValueOrDefault(field)), value, StringComparison.OrdinalIgnoreCase));

    /// <summary>How many records there are.</summary>
    public virtual int Count() => All().Count();

    /// <summary>Takes a record out so that only one request can ever hold it. A session cookie,
    /// a minted API token, a reset link and a passkey challenge are each good exactly once: a
    /// read and then a delete gives the same record to two requests racing the same cookie.</summary>
    public virtual Dictionary<string, object?>? Take(string key)
    {
        // The record is returned only when this caller's Delete reports removing it; a record gone
        // between the read and the delete gives null.
        var record = Get(key);
        return record != null && Delete(key) ? record : null;
    }

    /// <summary>What a caller is shown of a record that is handed back to it.</summary>
    public virtual Dictionary<string, object?>? Present(Dictionary<string, object?> record, Dictionary<string, object?> shown) => shown;

    protected static string Check(string key)
    {
        // Null is tested first because Regex.IsMatch throws on null. A key is 1 to 128 lowercase
        // letters, digits and hyphens, not starting with a hyphen; the 64-character lowercase hex
        // from AuthApp.KeyOf passes.
        if (key == null || !SafeKey.IsMatch(key))
        {
            throw new KScriptException((Wording)$"'{key}' isn't a record key.", "Argument");
        }
        return key;
    }
}

/// <summary>Records kept in this service's memory — gone when it restarts.</summary>
public sealed class MemoryRecordStore : RecordStore
{
    /// <summary>
    /// Holds JSON text, not the dictionaries, so changing a record a caller got back changes
    /// nothing stored until it calls Put.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> records = new(StringComparer.Ordinal);

    public override Dictionary<string, object?>? Get(string key) =>
        records.TryGetValue(Check(key), out var json) ? (Dictionary<string, object?>?)Values.ParseJson(json) : null;

    public override void Put(string key, Dictionary<string, object?> record) => records[Check(key)] = Values.ToJson(record)!;

    public override bool Delete(string key) => records.TryRemove(Check(key), out _);

    /// <summary>
    /// TryRemove is atomic: of two requests taking the same key, exactly one gets the record.
    /// </summary>
    public override Dictionary<string, object?>? Take(string key) =>
        records.TryRemove(Check(key), out var json) ? (Dictionary<string, object?>?)Values.ParseJson(json) : null;

    /// <summary>
    /// ToArray snapshots the entries, so writes made while a caller walks the result neither throw
    /// nor appear half-way through.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, Dictionary<string, object?>>> All() =>
        records.ToArray().Select(kv => new KeyValuePair<string, Dictionary<string, object?>>(
            kv.Key, (Dictionary<string, object?>)Values.ParseJson(kv.Value)!));
}

/// <summary>Records kept as files in one folder, one per key — what a service uses by default,
/// so that its accounts survive a restart.</summary>
public sealed class FileRecordStore : RecordStore
{
    public FileRecordStore(string folder) => Folder = folder;
    public string Folder { get; }

    /// <summary>
    /// Every file operation builds its path here, so none can skip the key check.
    /// </summary>
    private string PathOf(string key) => Path.Combine(Folder, Check(key) + ".json");

    public override Dictionary<string, object?>? Get(string key)
    {
        var path = PathOf(key);
        return File.Exists(path) ? Read(path) : null;
    }

    private static Dictionary<string, object?>? Read(string path)
    {
        // An unreadable or unparsable file, or JSON that isn't an object, reads as no record
        // rather than failing the request.
        try { return Values.ParseJson(File.ReadAllText(path)) as Dictionary<string, object?>; }
        catch (Exception e) when (e is IOException or KScriptException) { return null; }
    }

    public override void Put(string key, Dictionary<string, object?> record)
    {
        var path = PathOf(key);
        // Created on every write, so a folder never made, or since removed, still works; Get and
        // All treat a missing folder as empty.
        Directory.CreateDirectory(Folder);
        // The staged name ends in .tmp- and eight hex digits, not .json, so All never lists a
        // half-written file, and two concurrent Puts to one key write different files.
        var staged = path + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllText(staged, Values.ToJson(record, indented: true)!, new System.Text.UTF8Encoding(false));
        // The rename swaps the record in one step: a reader sees the old file or the new one,
        // never a partial write; the last rename wins.
        File.Move(staged, path, overwrite: true);
    }

    public override bool Delete(string key)
    {
        var path = PathOf(key);
        if (!File.Exists(path)) { return false; }
        File.Delete(path);
        return true;
    }

    /// <summary>Renames the record out first, so only one request's rename finds it; the loser of a
    /// race and a record that isn't there both rename nothing, and get none.</summary>
    public override Dictionary<string, object?>? Take(string key)
    {
        var path = PathOf(key);
        var staged = path + ".taken-" + Guid.NewGuid().ToString("N")[..8];
        // Move without overwrite throws when the source is gone, which is how the loser of a race,
        // and a key with no record, get null.
        try { File.Move(path, staged); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        // The staged file is deleted even when it can't be read, so a taken record never comes
        // back.
        try { return Read(staged); }
        finally { File.Delete(staged); }
    }

    public override IEnumerable<KeyValuePair<string, Dictionary<string, object?>>> All()
    {
        if (!Directory.Exists(Folder)) { yield break; }
        // Ordinal sorting gives the same order on every platform; the .json pattern skips staged
        // .tmp- and .taken- files.
        foreach (var file in Directory.GetFiles(Folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            var record = Read(file);
            // Unreadable files are skipped, not reported; the key is the file name without .json.
            if (record != null) { yield return new(Path.GetFileNameWithoutExtension(file), record); }
        }
    }
}

/// <summary>Records kept as rows in a <see cref="KeyValueTable"/> — <c>database</c> mode.</summary>
/// <remarks>One table holds every kind of record, so each kind lives under a scope
/// of its own: sessions never see the users. Rows past their time are left out when read.</remarks>
public sealed class DatabaseRecordStore : RecordStore
{
    private readonly KeyValueTable table;
    private readonly string scope;

    public DatabaseRecordStore(KeyValueTable table, string scope)
    {
        this.table = table;
        this.scope = scope;
    }

    /// <summary>Now, in milliseconds since the Unix epoch.</summary>
    private static long Now => (long)(AuthApp.Now() * 1000d);

    /// <summary>
    /// The table is given milliseconds, while records keep their expires in seconds.
    /// </summary>
    public override Dictionary<string, object?>? Get(string key) =>
        table.Get(scope, Check(key), Now) is { } found ? Values.ParseJson(found.Item1) as Dictionary<string, object?> : null;

    /// <summary>
    /// No row time is passed; a record's run-out is judged by its own expires field in
    /// AuthApp.Sweep.
    /// </summary>
    public override void Put(string key, Dictionary<string, object?> record) =>
        table.Put(scope, Check(key), Values.ToJson(record)!, null);

    public override bool Delete(string key) => table.Delete(scope, Check(key));

    public override Dictionary<string, object?>? Take(string key) =>
        table.Take(scope, Check(key), Now) is { } json ? Values.ParseJson(json) as Dictionary<string, object?> : null;

    /// <summary>
    /// Rows whose JSON isn't an object are dropped; ToList reads the table once, before the caller
    /// deletes anything.
    /// </summary>
    public override IEnumerable<KeyValuePair<string, Dictionary<string, object?>>> All() =>
        table.All(scope, Now).Select(e => new KeyValuePair<string, Dictionary<string, object?>>(e.Item1, Values.ParseJson(e.Item2) as Dictionary<string, object?>))
             .Where(kv => kv.Value != null).ToList()!;

    public override int Count() => table.All(scope, Now).Count;
}
