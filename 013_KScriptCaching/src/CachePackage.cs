/*
 * Registers the cache and rate-limit features with the script runtime: the members of cache stores
 * and rate limits, the $cache variable, the @cache and @rate_limit commands, and their examples.
 * @cache hands its arguments to Store, which picks memory, file or database from the first and a
 * store name from the second. @rate_limit checks its limit, window, store and key, then wraps them
 * in a RateLimitValue. Seconds turns a time limit into a positive number of seconds and is used
 * here for the per: window.
 */
using KScript.Caching;
using KScript.Runtime;
using KScript.Storage;
using KScript.Syntax;

namespace KScript.Caching;

/// <summary>
/// The cache: a store of values by key. MemoryCacheStore (the app's cache, $cache): it lasts while the process runs, so in kscript serve every request sees what the others saved.
/// FileCacheStore (@cache(file)): in the app's cache folder, so values last between runs. DatabaseCacheStore (@cache(database)): in the kscript_cache table of the project's database, so every server shares them and they last between runs.
///
/// Rate limits count their attempts in a cache store: the app's memory cache, or the store given.
/// </summary>
public sealed class CachePackage : KScriptPackage
{
    public override string Name => "KScript.Cache";
    public override string Description => "A cache of values by key, with time limits: in memory, or in files in the app's cache folder.";

    protected override void Register(PackageBuilder p)
    {
        foreach (var (name, type, doc) in CacheStore.Fields) p.Field("cache", name, type, doc);
        // The handler casts the target to a CacheStore and returns the result only when Invoke
        // reports that it handled the name; otherwise the call gives null.
        foreach (var (name, parameters, doc, returns) in CacheStore.Methods) p.Method("cache", name, parameters, doc, returns, (target, call) => ((CacheStore)target).Invoke(call, name, out var result) ? result : null);
        // The app name comes from the module's directory and path, or from the host's working
        // directory when there is no module. It is cleaned and then given the suffix "/default".
        p.Variable("cache", "cache", "The app's cache in memory: $cache->remember('repos', fn() => @get_json($url), ttl: 10m). It lasts while kscript runs, so in kscript serve it is shared by every request. @cache(file) keeps values between runs.",
            (interpreter, module) => MemoryCacheStore.Named(AppFolders.CleanName(AppFolders.AppNameFor(module?.Directory ?? interpreter.Host.WorkingDirectory, module?.Path)) + "/default"));
        // Store(call, 0, 1) reads argument 0 as the store kind and argument 1 as the store name.
        p.Command("cache", "store?: memory|file|database, name?", "A cache store: memory (the default, like $cache), file, which keeps values in files in the app's cache folder so they last between runs, or database, which keeps them in the kscript_cache table of the project's database so every server shares them. A name keeps a store's keys apart from other stores'.", "cache", call => Store(call, 0, 1), "<let name=\"weather\" value=\"@cache(file, name: 'weather')\" />\n<echo>{ $weather->remember('today', fn() => 'sunny', ttl: 1h) }</echo>");
        foreach (var (name, parameters, doc, returns) in RateLimitValue.Methods) p.Method("rate_limit", name, parameters, doc, returns, (target, call) => ((RateLimitValue)target).Invoke(call, name));
        p.Command("rate_limit", "key, limit: number, per: duration, store?: cache", "A rate limit for anything, not just routes: at most limit attempts per key in each window of per, such as 5 password resets an hour per email. The attempts are counted in a cache store: the app's memory cache by default, or the store given (@cache(file), or a shared store when several servers must count together).", "rate_limit",
            call =>
            {
                var limit = call.Num(1);
                // Only whole numbers of 1 or more pass: 5 is kept, while 0, -1 and 2.5 throw.
                if (limit < 1 || limit != Math.Truncate(limit)) throw call.Error("limit: is a whole number of attempts, 1 or more.", "Argument");
                // Seconds returns null only for a null argument, so the throw after ?? covers a
                // null per:. Zero, negative, NaN, infinite and over-long windows already throw
                // inside Seconds.
                var per = Seconds(call.Need(2)) ?? throw call.Error("per: is how long the attempts are counted for, such as 1m or 1h.", "Argument");
                // An absent or null store: argument falls back to the app's memory store named
                // "<app>/default". Any other value that is not a CacheStore is a Type error.
                var store = !call.Has(3) || call.Arg(3) is null ? MemoryCacheStore.Named(StoragePackage.AppName(call, 99) + "/default") : call.Arg(3) as CacheStore ?? throw call.Error("store: is a cache, such as @cache(file).", "Type");
                var key = call.Str(0);
                // The key is checked after limit, per and store, so errors in those arguments are
                // reported first.
                if (string.IsNullOrEmpty(key)) throw call.Error("A rate limit needs a key, such as 'reset:' + $email.", "Argument");
                return new RateLimitValue(store, key, limit, per);
            },
            "<let name=\"limit\" value=\"@rate_limit('reset:ann@example.com', limit: 5, per: 1h)\" />\n<echo>{ $limit->attempt(fn() => 'sent') } { $limit->remaining() } left</echo>");
        p.Examples(("rate_limit->attempt", "<echo>{ @rate_limit('report', limit: 2, per: 1m)->attempt(fn() => 'built') }</echo>"),
            ("rate_limit->hit", "<echo>{ @rate_limit('login:ann', limit: 5, per: 1m)->hit() } left</echo>"),
            ("rate_limit->is_limited", "<echo>{ @rate_limit('login:joan', limit: 5, per: 1m)->is_limited() }</echo>"),
            ("rate_limit->remaining", "<echo>{ @rate_limit('search', limit: 10, per: 1m)->remaining() }</echo>"),
            ("rate_limit->available_in", "<echo>{ @rate_limit('search', limit: 10, per: 1m)->available_in() }</echo>"),
            ("rate_limit->clear", "<do>@rate_limit('login:ann', limit: 5, per: 1m)->clear()</do>"));
        p.Examples(("cache->get", "<do>$cache->set('greeting', 'hello')</do>\n<echo>{ $cache->get('greeting') } { $cache->get('missing', default: 'none') }</echo>"),
            ("cache->has", "<do>$cache->set('token', 'abc', ttl: 5m)</do>\n<echo>{ $cache->has('token') }</echo>"),
            ("cache->set", "<do>$cache->set('user:1', { name: 'Joan' }, ttl: 600)</do>"),
            ("cache->remember", "<let name=\"squares\" value=\"$cache->remember('squares', fn() => [1, 2, 3]->map(fn(n) => $n * $n), ttl: 10m)\" />"),
            ("cache->remove", "<do>$cache->set('draft', 'hi'); $cache->remove('draft')</do>\n<echo>{ $cache->has('draft') }</echo>"),
            ("cache->increment", "<do>$cache->increment('visits'); $cache->increment('visits', by: 2)</do>\n<echo>{ $cache->get('visits') }</echo>"),
            ("cache->ttl", "<do>$cache->set('code', 1234, ttl: 1m)</do>\n<echo>{ $cache->ttl('code') } left</echo>"),
            ("cache->keys", "<do>$cache->set('a', 1); $cache->set('b', 2)</do>\n<echo>{ $cache->keys() }</echo>"),
            ("cache->clear", "<echo>{ $cache->clear() } keys removed</echo>"),
            ("cache->set_if_absent", "<echo>{ $cache->set_if_absent('lock:report', 'me', ttl: 1m) } { $cache->set_if_absent('lock:report', 'you') }</echo>"),
            ("cache->group", "<let name=\"users\" value=\"$cache->group('users')\" />\n<do>$users->set('1', 'Joan')</do>\n<echo>{ $users->get('1') } { $cache->get('1', default: 'not in the main cache') }</echo>"),
            ("cache->pull", "<do>$cache->set('code', 1234)</do>\n<echo>{ $cache->pull('code') } { $cache->pull('code', default: 'gone') }</echo>"),
            ("cache->lock", "<let name=\"report\" value=\"$cache->lock('report', ttl: 1m, work: fn() => 'built once')\" />\n<echo>{ $report }</echo>"),
            ("cache->clear_group", "<do>$cache->group('users')->set('1', 'Joan')</do>\n<echo>{ $cache->clear_group('users') } removed</echo>"));
    }

    /// <summary>The longest time limit: 100 years, in seconds.</summary>
    private const double LongestLimit = 3.15576E+09;

    /// <summary>
    /// Turns a ttl into seconds. A null ttl gives null, meaning no time limit. Every other value
    /// either becomes a number in the range (0, LongestLimit] or throws an Argument error.
    /// </summary>
    public static double? Seconds(object? ttl)
    {
        if (ttl == null) return null;
        // NaN and infinities are rejected before Duration.Seconds sees them, with the same message
        // used for values of 0 or less.
        if (ttl is double n && double.IsNaN(n) || ttl is double i && double.IsInfinity(i))
            throw new KScriptException($"A time limit must be more than 0 seconds, not {Values.ToStr(ttl)}.", "Argument");
        var seconds = Duration.Seconds(ttl, "A time limit (ttl)");
        if (seconds <= 0) throw new KScriptException($"A time limit must be more than 0 seconds, not {Values.ToStr(ttl)}.", "Argument");
        // LongestLimit is 100 × 365.25 × 86,400 = 3,155,760,000 seconds, so a ttl of 101 years
        // throws here.
        if (seconds > LongestLimit) throw new KScriptException($"A time limit can be at most 100 years, not {Values.ToStr(ttl)}. Leave it out to keep a value until it is removed.", "Argument");
        return seconds;
    }

    private static string StoreName(CallContext c, string name)
    {
        // Any KScriptException from CleanName is replaced by one that names the rejected cache
        // name.
        try { return AppFolders.CleanName(name); }
        catch (KScriptException) { throw c.Error($"'{name}' can't be used as a cache name. Give a name such as 'weather'.", "Argument"); }
    }
    internal static CacheStore Store(CallContext c, int kindArgument, int nameArgument)
    {
        // The kind is trimmed and lowercased, so " File " selects the file store. A missing or
        // null argument means "memory".
        var kind = c.Has(kindArgument) && c.Arg(kindArgument) != null ? c.Str(kindArgument).Trim().ToLowerInvariant() : "memory";
        var app = StoragePackage.AppName(c, 99);
        // With no name the store is "default", the same suffix $cache uses.
        var name = c.Has(nameArgument) && c.Arg(nameArgument) != null ? StoreName(c, c.Str(nameArgument)) : "default";
        // Any kind other than file or database, not only "memory", gives a memory store named
        // "<app>/<name>". File stores live under the app's cache folder in kscript-cache/<name>.
        // Database stores are scoped to "<app>/<name>" within the database found from the module's
        // directory, or from the working directory when there is no module.
        return kind switch
        {
            "file" => new FileCacheStore(name, Path.Combine(AppFolders.Folder(app, "cache"), "kscript-cache", name)),
            "database" => DatabaseCacheStore.For(c.Module?.Directory ?? c.Host.WorkingDirectory, app, name, c.Host),
            _ => MemoryCacheStore.Named(app + "/" + name),
        };
    }
}
