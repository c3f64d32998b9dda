/*
 * Checks the KScript.Cache module by running small KScript programs through DataTests.Run and
 * comparing what they echo. Expires runs the same time-limit check against the memory, file and
 * database stores. Two tests cover a rate limit and a failing increment.
 */
using KScript.Runtime;
using Xunit;

namespace KScript.Tests;

/// <summary>KScript.Cache: values by key with time limits, in memory, in files and in the database, and rate limits.</summary>
public class CacheTests
{
    /// <summary>Puts a value that lasts one second, reads it, waits it out and reads it again.</summary>
    private static void Expires(string store)
    {
        // Both runs share this folder, so the second run reads what the first one stored.
        string folder = DataTests.Folder();
        // The using keeps this isolation in place until Expires returns, so both Run calls happen
        // inside it.
        using var isolated = AppFolders.IsolateForTest(new KScriptHost(TextWriter.Null));
        // With $$ only doubled braces interpolate C#, so {{store}} inserts the store expression
        // and single braces reach KScript as its own interpolation.
        Assert.Equal("1234 true", DataTests.Run(folder, $$"""
            import KScript.Cache
            $store = {{store}}
            $store->set('code', 1234, ttl: 1s)
            $store->set('name', 'Joan')
            echo "{ $store->get('code') } { $store->has('code') }"
            """));
        // 1200 ms is longer than the 1s ttl on 'code', so it must be gone while 'name', set
        // without a ttl, stays.
        Thread.Sleep(1200);
        Assert.Equal("none Joan", DataTests.Run(folder, $$"""
            import KScript.Cache
            $store = {{store}}
            echo "{ $store->get('code', default: 'none') } { $store->get('name') }"
            """));
    }

    [Fact]
    public void MemoryEntryExpires() => Expires("$cache");

    [Fact]
    public void FileEntryExpires() => Expires("@cache(file)");

    [Fact]
    public void DatabaseEntryExpires() => Expires("@cache(database)");

    [Fact]
    public void RateLimitRefusesPastItsCount()
    {
        // With limit 2, the first two attempts run the callback and echo 'sent', leaving 0
        // remaining and is_limited true. The third attempt throws instead of running.
        string output = DataTests.Run(DataTests.Folder(), """
            import KScript.Cache
            $limit = @rate_limit('reset:ann', limit: 2, per: 1h)
            echo $limit->attempt(fn() => 'sent')
            echo $limit->attempt(fn() => 'sent')
            echo "{ $limit->remaining() } { $limit->is_limited() }"
            try {
              $limit->attempt(fn() => 'sent')
            } catch err {
              echo $err.message
            }
            """);
        // The refusal message names the per window, here 1h.
        Assert.Equal("sent\nsent\n0 true\nToo many attempts. Try again in 1h.", output);
    }

    [Fact]
    public void NonNumberCannotBeIncremented()
    {
        // Incrementing a key that holds a string raises a KScriptException rather than coercing
        // the value.
        var error = Assert.Throws<KScriptException>(() => DataTests.Run(DataTests.Folder(), """
            import KScript.Cache
            $cache->set('name', 'Joan')
            $cache->increment('name')
            """));
        // The message quotes the offending key.
        Assert.Contains("'name' needs a number", error.Message);
    }
}
