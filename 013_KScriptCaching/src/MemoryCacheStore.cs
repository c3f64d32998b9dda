using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using KScript.Runtime;

namespace KScript.Caching;

/// <summary>A cache held in one process's memory, shared by every script of a host, whatever the session (a live worker, a request).</summary>
public sealed class MemoryCacheStore : CacheStore
{
    private static readonly ConcurrentDictionary<string, MemoryCacheStore> Stores = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (object? Value, DateTime? Expires)> entries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, MemoryCacheStore> groups = new(StringComparer.Ordinal);

    //how many cached values a process keeps at most: a cache nothing empties could otherwise fill its memory over time
    internal const int MaxEntries = 10_000;

    private MemoryCacheStore(string name) : base(name) { }

    /// <summary>
    /// Every caller asking for the same name gets the same instance for as long as the process
    /// runs.
    /// </summary>
    public static MemoryCacheStore Named(string name) => Stores.GetOrAdd(name, n => new MemoryCacheStore(n));

    public override string Kind => "memory";

    public override bool TryGet(string key, out object? value, out DateTime? expires)
    {
        if (entries.TryGetValue(key, out var entry))
        {
            if (entry.Expires is null || entry.Expires > Clock())
            {
                value = Copy(entry.Value); //what's kept belongs to the cache alone, changing the gotten doesn't change what's kept
                expires = entry.Expires;
                return true;
            }
            // Removes only the entry that was read: a value put after the read isn't lost.
            entries.TryRemove(new(key, entry));
        }
        value = null;
        expires = null;
        return false;
    }

    public override void Put(string key, object? value, DateTime? expires)
    {
        entries[key] = (Copy(value), expires);
        Prune();
    }

    /// <summary>Keeps the process from filling up under a long run of keys nothing reads back: expired ones go first, then the ones due to run out soonest.</summary>
    private void Prune()
    {
        // Only runs past the cap. With 10,003 live entries and none expired, the three due to run
        // out soonest are dropped.
        if (entries.Count <= MaxEntries) return;
        var now = Clock();
        foreach (var expired in entries.Where(e => e.Value.Expires <= now).ToList())
            entries.TryRemove(expired);
        // The excess is counted again after the expired entries are gone. Entries without expiry
        // sort last.
        foreach (var oldest in entries.OrderBy(e => e.Value.Expires ?? DateTime.MaxValue).Take(entries.Count - MaxEntries).ToList())
            entries.TryRemove(oldest);
    }

    public override bool PutIfAbsent(string key, object? value, DateTime? expires)
    {
        var entry = (Copy(value), expires);
        while (true)
        {
            // TryAdd wins only for a missing key. An expired one stays until it is taken over
            // below.
            if (entries.TryAdd(key, entry)) { Prune(); return true; }
            if (!entries.TryGetValue(key, out var held)) continue; //removed between the two: try again
            if (held.Expires is null || held.Expires > Clock()) return false; //another holds it, still
            // TryUpdate compares against the entry just read, so if another took the key over
            // meanwhile this fails and the loop reads again.
            if (entries.TryUpdate(key, entry, held)) return true; //it had run out: taken over
        }
    }

    public override double Add(string key, double by, DateTime? expires)
    {
        var now = Clock();
        var result = entries.AddOrUpdate(key,
            _ => (by, expires),
            (_, old) =>
            {
                // A key past its time starts again at by, with the new expiry, or none when none
                // is given.
                if (old.Expires is not null && old.Expires <= now)
                    return (by, expires);
                return (Number(key, old.Value) + by, expires ?? old.Expires);
            });
        Prune();
        // Never null: every branch stores a double.
        return (double)result.Value!;
    }

    public override bool Forget(string key) => entries.TryRemove(key, out _);

    public override (double Value, DateTime? Expires) Hit(string key, DateTime expiresIfNew)
    {
        var now = Clock();
        var result = entries.AddOrUpdate(key,
            _ => ((double?)1d, (DateTime?)expiresIfNew),
            (_, old) => old.Expires is not null && old.Expires <= now
                ? ((double?)1d, (DateTime?)expiresIfNew)  //past its time, it counts back from nothing
                : (Number(key, old.Value) + 1, old.Expires)); //its own expiry: hits don't push it back
        Prune();
        return ((double)result.Value!, result.Expires);
    }

    public override bool ForgetIf(string key, object? expected) =>
        entries.TryGetValue(key, out var entry) && Same(entry.Value, expected) && entries.TryRemove(new(key, entry));

    public override bool Pull(string key, out object? value)
    {
        value = null;
        // One removal does both the read and the remove, so two pulls can't both get the value. An
        // expired entry is removed and reported missing. The value is returned without a copy
        // because the cache no longer holds it.
        if (!entries.TryRemove(key, out var entry)) return false;
        if (entry.Expires is not null && entry.Expires <= Clock()) return false;
        value = entry.Value;
        return true;
    }

    /// <summary>
    /// A group is a store of its own that isn't registered by name, so group "x" and
    /// MemoryCache.named("x") hold different keys.
    /// </summary>
    public override CacheStore Group(string name) => groups.GetOrAdd(name, group => new MemoryCacheStore(group) );

    public override int Flush()
    {
        // The count includes expired entries not yet removed. Groups are left as they are.
        var count = entries.Count;
        entries.Clear();
        return count;
    }

    public override IEnumerable<string> Keys()
    {
        var now = Clock();
        // Expired keys are left out but not removed.
        return entries.Where(e => e.Value.Expires is null || e.Value.Expires > now).Select(e => e.Key).ToList();
    }
}
