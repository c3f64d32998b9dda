using System;
using System.Linq;
using KScript.Data;
using KScript.Runtime;
using KScript.Storage;

namespace KScript.Caching;

/// <summary>
/// A cache store in a database: the kscript_cache table of the project's database, each store a scope of its own, with the values in JSON and when they expire in unix milliseconds (null for one that never expires).
/// </summary>
public sealed class DatabaseCacheStore : CacheStore
{
    public const string TableName = "kscript_cache";

    /// <summary>The table behind a store, and how a name nests under another: every group has its own scope, so forgetting a group clears only it, and a group under a group is a scope of its own.</summary>
    private readonly KeyValueTable table;
    private readonly string scope;


    public DatabaseCacheStore(string name, KeyValueTable table, string scope) : base(name) => (this.table, this.scope) = (table, scope);

    /// <summary>The store named: named after the app and the store, its own scope in kscript_cache within the project's database.</summary>
    public static DatabaseCacheStore For(string folder, string app, string name, KScriptHost? host = null) => new(name, new KeyValueTable(folder, TableName, true, host: host), app + "/" + name);

    public override string Kind => "database";

    /// <summary>
    /// Local and unspecified times are converted to UTC first. The cast drops fractions, so 1.9 ms
    /// past a second becomes 1.
    /// </summary>
    private static long Ms(DateTime time) => (long)(time.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
    private static long? Ms(DateTime? time) => time == null ? null : Ms(time.Value);
    private static DateTime? Time(long? ms) => ms == null ? null : DateTime.UnixEpoch.AddMilliseconds(ms.Value);

    private static long Now => Ms(Clock());
    private static object? Read(string json) => Values.ParseJson(json);

    /// <summary>
    /// A group's scope is the parent's scope followed by newline, group, newline and the group's
    /// name, so a group under a group nests once more.
    /// </summary>
    public override CacheStore Group(string name) => new DatabaseCacheStore(name, this.table, this.scope + "\ngroup\n" + name);

    public override bool TryGet(string key, out object? value, out DateTime? expires)
    {
        // 'Now' is this process's clock in unix milliseconds, not the database's.
        var found = this.table.Get(this.scope, key, Now);
        value = found == null ? null : Read(found.Value.Value);
        expires = found == null ? null : Time(found.Value.ExpiresAt);
        return found != null;
    }

    public override void Put(string key, object? value, DateTime? expires) => this.table.Put(this.scope, key, Values.ToJson(value), Ms(expires));

    public override bool PutIfAbsent(string key, object? value, DateTime? expires) => this.table.PutIfAbsent(this.scope, key, Values.ToJson(value), Ms(expires), Now);

    /// <summary>
    /// The read and the write happen together in Update. With no new expiry the row keeps its
    /// current one, as in the other stores.
    /// </summary>
    public override double Add(string key, double by, DateTime? expires) => Values.ToNumber(Read(this.table.Update(this.scope, key, Now, current => current == null ? (Values.ToJson(by), Ms(expires)) : (Values.ToJson(Number(key, Read(current.Value.Value)) + by), Ms(expires) ?? current.Value.ExpiresAt)).Value), key);

    public override (double, DateTime?) Hit(string key, DateTime expiresIfNew)
    {
        // Later hits keep the row's expiry, so the window is fixed from the first hit and does not
        // slide.
        var row = this.table.Update(this.scope, key, Now, current => current == null ? (Values.ToJson(1.0), Ms(expiresIfNew)) : (Values.ToJson(Number(key, Read(current.Value.Value)) + 1), current.Value.ExpiresAt));
        return (Values.ToNumber(Read(row.Value)!, key), Time(row.ExpiresAt));
    }

    /// <summary>
    /// The match is on the JSON text of the expected value.
    /// </summary>
    public override bool ForgetIf(string key, object? expected) => this.table.DeleteIf(this.scope, key, Values.ToJson(expected));

    public override bool Pull(string key, out object? value)
    {
        var taken = this.table.Take(this.scope, key, Now);
        value = taken == null ? null : Read(taken);
        return taken != null;
    }

    /// <summary>
    /// This passes no time, so an expired row is deleted as well.
    /// </summary>
    public override bool Forget(string key) => this.table.Delete(this.scope, key);

    public override int Flush() => this.table.Clear(this.scope, Now);

    public override IEnumerable<string> Keys() => this.table.All(this.scope, Now).Select(entry => entry.Key).ToList();
}
