using KScript.Runtime;

namespace KScript.Caching;

/// <summary>
/// A rate limit, such as 5 password resets an hour for each email: the limit and its window, counted in a cache store (the count with when the window runs out), so every server that uses a shared store counts together. It is a rate limit for anything, not just a route: attempt runs a block or refuses, hit only counts, is_limited only looks, remaining, available_in and clear complete the picture.
/// </summary>
public sealed class RateLimitValue : IKObject
{
    public RateLimitValue(CacheStore store, string key, double limit, double per)
    {
        Store = store;
        // The prefix is 11 characters, which ToText strips with Key[11..].
        Key = "rate_limit:" + key;
        Limit = limit;
        Per = per;
    }

    public CacheStore Store { get; }
    public string Key { get; }
    public double Limit { get; }
    public double Per { get; }

    public string TypeName => "rate_limit";
    public string ToText() => $"rate limit {Key[11..]} ({Limit} per {Duration.Of(Per)})";
    public override string ToString() => ToText();
    public bool TryGetMember(string name, out object? value) { value = null; return false; }
    public bool TryCallMethod(CallContext call, string name, out object? result) { result = null; return false; }

    /// <summary>How many attempts the current window has used, and how long until attempts are allowed again.</summary>
    private double Used => Store.TryGet(Key, out var count, out _) && count != null ? Values.ToNumber(count, "The attempts") : 0;
    private double Wait()
    {
        if (!Store.TryGet(Key, out _, out var expires) || expires is not DateTime when) return 0;
        // Rounded up to whole seconds and never negative: 2.1 s left gives 3.
        return Math.Max(0, Math.Ceiling((when - CacheStore.Clock()).TotalSeconds));
    }

    private KScriptException TooMany()
    {
        var wait = Wait();
        return new KScriptException($"Too many attempts. Try again in {Duration.Of(wait)}.", "TooManyRequests") { Fields = { ["retry_after"] = wait } };
    }

    internal static readonly (string Name, string Parameters, string Doc, string Returns)[] Methods =
    [
        ("attempt", "work: fn", "Counts an attempt and runs work, returning what it returns. When the limit is used up, work doesn't run: it is a TooManyRequests error with retry_after, which kscript serve answers with 429.", "any"),
        ("hit", "", "Counts an attempt without running anything, such as a failed sign-in, and returns how many are left.", "number"),
        ("is_limited", "", "True when the attempts are used up for now.", "bool"),
        ("remaining", "", "How many attempts are left in this window.", "number"),
        ("available_in", "", "How long until attempts are allowed again, as a duration: 0s when some are left.", "duration"),
        ("clear", "", "Forgets the attempts, such as after a successful sign-in.", "null"),
    ];

    internal object? Invoke(CallContext call, string name)
    {
        switch (name)
        {
            case "attempt":
                var work = call.Fn(0);
                // Once the limit is used up, refused attempts are not counted, so they never push
                // the window's count further.
                if (Used >= Limit) throw TooMany();
                // Another caller may count between the check above and this hit. With a limit of
                // 5, two callers that both see 4 hit to 5 and 6, and only the second is refused.
                if (Store.Hit(Key, CacheStore.Clock().AddSeconds(Per)).Item1 > Limit) throw TooMany();
                return call.Call(work);
            case "hit":
                // A hit counts even past the limit, and what is left never goes below 0.
                return Math.Max(0, Limit - Store.Hit(Key, CacheStore.Clock().AddSeconds(Per)).Item1);
            case "is_limited":
                return Used >= Limit;
            case "remaining":
                return Math.Max(0, Limit - Used);
            case "available_in":
                return Duration.Of(Used >= Limit ? Wait() : 0);
            case "clear":
                Store.Forget(Key);
                return null;
        }
        return null;
    }
}
