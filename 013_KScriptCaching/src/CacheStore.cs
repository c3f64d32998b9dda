using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using KScript.Runtime;

namespace KScript.Caching;

/// <summary>A place a script keeps values under keys: <c>MemoryCache.named("pages")</c> and then <c>get</c>, <c>set</c> and <c>remember</c> on it.
/// A <c>group</c> is a separate cache inside one.</summary>
public abstract class CacheStore : IKObject
{
    /// <summary>
    /// Every store measures expiry against this clock, in UTC, so replacing it moves "now" for all
    /// of them at once.
    /// </summary>
    internal static Func<DateTime> Clock = () => DateTime.UtcNow;

    /// <summary>How long a script waits between tries at a lock that another script holds.</summary>
    internal static TimeSpan LockPoll = TimeSpan.FromMilliseconds(100);

    protected CacheStore(string name) => Name = name;

    public string Name { get; }

    public string TypeName => "cache";

    public string ToText() => $"{Kind} cache '{Name}'";
    public override string ToString() => ToText();

    /// <summary>Where the values are kept: <c>memory</c>, <c>file</c> or <c>database</c>.</summary>
    public abstract string Kind { get; }

    /// <summary>The value under a key, when there is one and it hasn't run out, and when it runs out.</summary>
    public abstract bool TryGet(string key, out object? value, out DateTime? expires);

    /// <summary>Keeps a value under a key, up to an optional point in time.</summary>
    public abstract void Put(string key, object? value, DateTime? expires);

    /// <summary>Stores a value under a key only when there isn't one there already (and hasn't run out). True if this call stored it.</summary>
    public abstract bool PutIfAbsent(string key, object? value, DateTime? expires);

    /// <summary>Adds to the number under a key (a missing key and an expired one count as zero) and gets back the new number; without
    /// <paramref name="expires"/> the key keeps its own expiry.</summary>
    public abstract double Add(string key, double by, DateTime? expires);

    /// <summary>Counts one hit on a number under a key — its value, or 1 when the key there is missing or has run out — as <see cref="Add"/> does, and
    /// returns the new value together with when the key runs out: its own expiry when it has one, <paramref name="expiresIfNew"/> when it hasn't (or has
    /// just been counted back from nothing). Read and write under one lock, so concurrent hits can't lose one another, nor push a held expiry back.</summary>
    public abstract (double Value, DateTime? Expires) Hit(string key, DateTime expiresIfNew);

    /// <summary>Removes a key, but only while it still holds <paramref name="expected"/> — how a lock is given up without another's lock being lost too,
    /// were the waiting to run out and another to take the lock over. True if the key was removed.</summary>
    public abstract bool ForgetIf(string key, object? expected);

    /// <summary>A separate cache inside this one, which keeps its keys to itself.</summary>
    public abstract CacheStore Group(string name);

    /// <summary>Removes a key. Returns whether there was one.</summary>
    public abstract bool Forget(string key);

    /// <summary>Removes every key. Returns how many there were.</summary>
    public abstract int Flush();

    /// <summary>The keys that are kept and haven't run out.</summary>
    public abstract IEnumerable<string> Keys();

    /// <summary>The value under a key, and which removes it. False and null when there is no such key. A store can take one as a single step
    /// rather than read and then remove.</summary>
    public virtual bool Pull(string key, out object? value)
    {
        // Read, then remove, as two steps. A store that can do both at once overrides this.
        var found = TryGet(key, out value, out _);
        if (found)
            Forget(key);
        return found;
    }

    /// <summary>
    /// Compares the JSON text of two values, so separate but equal values match. The lock token is
    /// a string, so it matches by its characters.
    /// </summary>
    protected static bool Same(object? a, object? b) => Values.ToJson(a) == Values.ToJson(b);

    /// <summary>
    /// A missing or null value counts as zero, so counting starts from nothing.
    /// </summary>
    protected static double Number(string key, object? current) =>
        current is not null ? Values.ToNumber(current, $"The value of '{key}'") : 0;

    private static string Key(CallContext call)
    {
        var key = call.Str(0);
        // Both null and "" are refused before any store is touched.
        if (string.IsNullOrEmpty(key)) throw call.Error("A cache key can't be empty.");
        return key;
    }

    private static DateTime? Expires(object? ttl)
    {
        var seconds = CachePackage.Seconds(ttl);
        // No ttl means no expiry: the value stays until it is removed.
        return seconds is not null ? Clock().AddSeconds(seconds.Value) : null;
    }

    internal static readonly (string Name, string Type, string Help)[] Fields = [
        ("name", "string", "The store's name, which keeps its keys apart from other stores'."),
        ("kind", "string", "Where the values are kept: memory, file or database."),
    ];

    internal static readonly (string Name, string Params, string Help, string Returns)[] Methods = [
        ("get", "key, default?", "The value kept under a key, or default (null) when it isn't there or has run out.", "any"),
        ("has", "key", "True when a value is kept under the key and hasn't run out.", "bool"),
        ("set", "key, value, ttl?: duration", "Keeps a value under a key. ttl is how long, such as 30s, 10m, 2h or 1d (a plain number is seconds). Without it the value is kept until it is removed.", "any"),
        ("set_if_absent", "key, value, ttl?: duration", "Stores a value only when the key is missing or expired. True if this call stored it.", "bool"),
        ("group", "name: string", "A separate cache namespace inside this store.", "cache"),
        ("clear_group", "name: string", "Clears this named cache group and returns how many entries were removed.", "number"),
        ("remember", "key, compute: fn, ttl?: duration", "The value under a key; when there isn't one, calls compute, keeps what it returns and returns that.", "any"),
        ("remove", "key", "Removes a key. True when it was there.", "bool"),
        ("pull", "key, default?", "The value kept under a key, which is then removed; default (null) when it isn't there.", "any"),
        ("lock", "key, ttl: duration, work: fn, wait?: duration",
            "Runs work while holding a lock that no other request or worker using this store can hold, and returns what work returns. ttl is the longest the lock is kept, in case the process stops. When another holds it, the result is null at once, or after waiting up to wait.", "any"),
        ("increment", "key, by?: number, ttl?: duration", "Adds to the number under a key (1 by default; 0 when it isn't there) and returns the new number.", "number"),
        ("ttl", "key", "How long until a key runs out, as a duration, or null when it never does or isn't there.", "duration"),
        ("keys", "", "The keys that are kept and haven't run out.", "list"),
        ("clear", "", "Removes every key. Returns how many there were.", "number"),
    ];

    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "name" => Name,
            "kind" => Kind,
            _ => null,
        };
        // Only name and kind give a value; any other name is not found.
        return value is not null;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;
        return false;
    }

    internal bool Invoke(CallContext call, string name, out object? result)
    {
        switch (name)
        {
            case "get":
                // A missing or expired key gives the caller's default, or null when none was
                // passed.
                result = TryGet(Key(call), out var current, out _) ? current : call.Arg(1);
                return true;
            case "has":
                result = TryGet(Key(call), out _, out _);
                return true;
            case "set":
                Put(Key(call), call.Arg(1), Expires(call.Arg(2)));
                // Returns the value as passed, not the copy the store keeps.
                result = call.Arg(1);
                return true;
            case "set_if_absent":
                result = PutIfAbsent(Key(call), call.Need(1), Expires(call.Arg(2)));
                return true;
            case "group":
                result = Group(Key(call));
                return true;
            case "clear_group":
                // Empties only the group's keys; this store's own keys stay.
                result = (double)Group(Key(call)).Flush();
                return true;
            case "remember":
                var key = Key(call);
                // A key holding null counts as found, so a compute that returned null isn't run
                // again until the key runs out.
                if (TryGet(key, out var held, out _))
                    result = held;
                else
                {
                    var callback = call.Fn(1);
                    // The expiry is fixed before compute runs, so a slow compute shortens how long
                    // the result is kept: with a ttl of 60s and a 10s compute, it is kept about
                    // 50s.
                    var expires = Expires(call.Arg(2));
                    result = call.Call(callback); //the callback may itself use this cache, and two may compute at once
                    Put(key, result, expires);
                }
                return true;
            case "remove":
                result = Forget(Key(call));
                return true;
            case "pull":
                result = Pull(Key(call), out var pulled) ? pulled : call.Arg(1);
                return true;
            case "lock":
                result = Lock(call);
                return true;
            case "increment":
                // by defaults to 1. A missing or null ttl passes null, which leaves an existing
                // key's expiry as it is.
                result = Add(Key(call), call.Num(1, 1), call.Has(2) && call.Arg(2) is not null ? Expires(call.Arg(2)) : null);
                return true;
            case "ttl":
                // Rounded up and never below zero: 2.1 seconds left reads as 3, and a key that
                // runs out between the read and now reads as 0.
                result = TryGet(Key(call), out _, out var left) && left is not null
                    ? Duration.Of(Math.Max(0, Math.Ceiling((left.Value - Clock()).TotalSeconds)))
                    : null;
                return true;
            case "keys":
                // Sorted ordinally so a script sees one order whatever order the store keeps.
                result = Keys().OrderBy(k => k, StringComparer.Ordinal).Cast<object?>().ToList();
                return true;
            case "clear":
                result = (double)Flush();
                return true;
        }
        result = null;
        return false;
    }

    private object? Lock(CallContext call)
    {
        // The lock lives under its own prefixed key in this store, so a lock on "job" doesn't
        // collide with a value under "job".
        var id = "lock:" + Key(call);
        var ltl = Expires(call.Need(1));
        // Without a ttl, a lock left by a stopped process would never be freed.
        if (ltl is null) throw call.Error("A lock needs a ttl, such as ttl: 30s, so it can't be held forever.");
        var deadline = ltl.Value;
        // Kept as a length, not a point in time: each try below starts the lock's life afresh, so
        // a lock won after waiting 5s with a 30s ttl still lasts 30s from when it is taken.
        var ttl = (deadline - Clock()).TotalSeconds;
        var work = call.Fn(2);
        // Without wait, one failed try returns null at once.
        var wait = call.Has(3) && call.Arg(3) is not null ? Duration.Seconds(call.Arg(3), "wait") : (double?)null;
        var token = Guid.NewGuid().ToString("N"); //only our own lock is ever let go of
        // The wait is timed on a stopwatch, apart from Clock.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (!PutIfAbsent(id, token, Clock().AddSeconds(ttl)))
        {
            if (wait is null || waited.Elapsed.TotalSeconds >= wait.Value)
                return null;
            // A cancelled run stops waiting rather than sleeping on.
            call.Interpreter.Options.Cancellation.ThrowIfCancellationRequested();
            // Between tries: a 1s wait makes about ten tries at the default LockPoll.
            System.Threading.Thread.Sleep(LockPoll);
        }
        try { return call.Call(work); }
        finally { ForgetIf(id, token); } //give up only our own lock: if the waiting ran out, one that another process holds now is theirs
    }

    /// <summary>
    /// Maps and lists are copied all the way down, and maps keep their key comparer. Any other
    /// value is kept as the same instance.
    /// </summary>
    internal static object? Copy(object? value) => value switch
    {
        Dictionary<string, object?> map => map.ToDictionary(kv => kv.Key, kv => Copy(kv.Value), map.Comparer),
        List<object?> list => list.Select(Copy).ToList(),
        _ => value,
    };
}
