using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace KScript.Runtime;

/// <summary>
/// The rules a project's configuration gives types by name.
///
/// They are read from the project rather than from the module, cached by directory, and each module keeps the entry it last used.
/// An entry is read again once its file has been written since.
/// </summary>
internal static class TypeDefaults
{
    private sealed record Entry(string File, DateTime Modified, IReadOnlyDictionary<string, TypeRules> Types)
    {
        /// <summary>When the entry was last known to match its file.</summary>
        public long Seen = Environment.TickCount64;
    }

    private static readonly ConcurrentDictionary<string, Entry> Cache = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

    /// <summary>The shared empty table for a project that gives no type any rules.</summary>
    private static readonly IReadOnlyDictionary<string, TypeRules> None = new Dictionary<string, TypeRules>();

    /// <summary>What the module's project gives the type, or none when it gives it nothing.</summary>
    public static TypeRules For(Module module, string type)
    {
        if (module == null) return null;

        var entry = module.TypeDefaults as Entry;
        // The module's own entry saves a lookup in the shared cache, but its file's write time is
        // still checked on every call.
        if (entry == null || !Fresh(entry))
        {
            var dir = module.Directory;
            // With no directory there are no rules, and the module keeps whatever entry it had.
            if (dir == null) return null;

            if (!Cache.TryGetValue(dir, out var cached) || !Fresh(cached))
                cached = Cache[dir] = Load(dir);
            entry = cached;
            module.TypeDefaults = entry;
        }

        return entry.Types.Count > 0 && entry.Types.TryGetValue(type, out var rules) ? rules : null;
    }

    /// <summary>True when the module's project, as last read, gives no type any rules and its file has not changed since.</summary>
    public static bool NoneNow(Module module)
    {
        var entry = module?.TypeDefaults as Entry;
        if (entry == null || entry.Types.Count > 0) return false;
        if (entry.File == null) return true;

        // The file's write time is looked at no more than once every SeenFor milliseconds; in between the last answer stands.
        var seen = Environment.TickCount64;
        // For example, with Seen at 1000 and now at 1200, 200 < 250, so the last answer stands
        // without reading the file system. TickCount64 never wraps, so the subtraction stays
        // valid.
        if (seen - Volatile.Read(in entry.Seen) < SeenFor) return true;

        // A changed file answers false and leaves the module's entry as it was. The next For call
        // sees it is stale and reloads it.
        if (!Fresh(entry)) return false;
        Volatile.Write(ref entry.Seen, seen);
        return true;
    }

    /// <summary>How many milliseconds a project with no rules is trusted before its file is looked at again.</summary>
    private const long SeenFor = 250;

    private static bool Fresh(Entry entry) => entry.File == null || System.IO.File.GetLastWriteTimeUtc(entry.File) == entry.Modified;

    private static Entry Load(string dir)
    {
        var file = KScript.Projects.ProjectConfig.Find(dir);
        // A project with no file, or one that fails to load, shares None, so NoneNow answers true
        // for it.
        if (file == null) return new Entry(null, DateTime.MinValue, None);

        var modified = System.IO.File.GetLastWriteTimeUtc(file);
        KScript.Projects.ProjectConfig config;
        try { config = KScript.Projects.ProjectConfig.Load(file); }
        catch (KScript.Projects.ProjectConfigException) { return new Entry(file, modified, None); }

        var types = new Dictionary<string, TypeRules>(StringComparer.Ordinal);
        // Keys are compared ordinally, so type names that differ only in case get separate rules.
        foreach (var kv in config.Types) types[kv.Key] = TypeRules.FromOptions(kv.Value, out _);
        return new Entry(file, modified, types);
    }
}
