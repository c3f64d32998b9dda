using System.IO;
using KScript.Syntax.Text;

namespace KScript.Runtime.Dependencies;

// What a run has been found to depend on: the declarations of the user's files it has
// reached, by the path they are in. A file read as a whole is keyed as "*".
public sealed class DependencySet
{
    private readonly object gate = new();
    /// <summary>
    /// Maps a path to the keys reached in it. Both are compared ordinally.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> parts = new(StringComparer.Ordinal);

    public void Add(string path, string key)
    {
        lock (gate)
        {
            if (!parts.TryGetValue(path, out HashSet<string>? keys))
            {
                parts[path] = keys = new HashSet<string>(StringComparer.Ordinal);
            }
            keys.Add(key);
        }
    }

    public void AddAll(DependencySet? other)
    {
        // A null set, or this set itself, adds nothing.
        if (other == null || ReferenceEquals(other, this))
        {
            return;
        }

        // Files is a copy taken under the other set's lock. This set's lock is therefore never
        // held together with it.
        foreach ((string path, IReadOnlyCollection<string> keys) in other.Files)
        {
            foreach (string key in keys)
            {
                Add(path, key);
            }
        }
    }

    // The files reached, with the keys of each in ordinal order.
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Files
    {
        get
        {
            lock (gate)
            {
                // A copy, so callers can enumerate it while runs keep adding.
                return parts.ToDictionary(p => p.Key, p => (IReadOnlyCollection<string>)p.Value.OrderBy(k => k, StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
            }
        }
    }
}

public static class DependencyTrace
{
    // Set once any run starts recording, so that where none ever does, reaching a
    // declaration costs no more than this check.
    private static volatile bool used;

    // Ambient so that an evaluation with no run above it - a test, an extension calling
    // back in - neither fails nor records anything.
    private static readonly AsyncLocal<DependencySet?> current = new();

    public static DependencySet? Current
    {
        get => current.Value;
        set
        {
            if (value != null)
            {
                // Never reset, even when Current is later cleared.
                used = true;
            }
            current.Value = value;
        }
    }

    public static void Loaded(Module? module)
    {
        if (current.Value is not { } set)
        {
            return;
        }

        // Library sources are not recorded, only the user's own files.
        if (UserFile(module?.Path))
        {
            // Loading a module is keyed "*", as it depends on the whole text.
            set.Add(module!.Path, "*");
        }
    }

    // A file read outside of a declaration - a template, an encoding, a style. Keyed by
    // the whole file.
    public static void Read(string? path)
    {
        if (current.Value is not { } set || string.IsNullOrEmpty(path))
        {
            return;
        }
        // Made absolute, so one file gives one entry however it was named.
        string resolved = Path.GetFullPath(path);

        if (UserFile(resolved))
        {
            set.Add(resolved, "*");
        }
    }

    public static string ReadText(string path)
    {
        // Recorded before reading, so a read that throws still leaves the file recorded.
        Read(path);
        return File.ReadAllText(path);
    }

    public static string[] ReadLines(string path)
    {
        Read(path);
        return File.ReadAllLines(path);
    }

    public static byte[] ReadBytes(string path)
    {
        Read(path);
        return File.ReadAllBytes(path);
    }

    // Whether a path is one of the user's files rather than a library source.
    private static bool UserFile(string? path) => path != null && !PackageSource.IsSource(path);

    // Records the declaration at an offset of a user's module, while a run is recording.
    public static void Reached(Module module, int offset)
    {
        // used is tested first, as the cheapest check that stays false until some run records.
        if (!used || current.Value is not { } set || !UserFile(module?.Path) || module.Root == null)
        {
            return;
        }
        string? key = module.DeclarationAt(offset);

        // A null key records nothing.
        if (key != null)
        {
            set.Add(module.Path, key);
        }
    }

    // Records the declaration a value came from, when it carries where it was declared.
    public static void Reached(object? declared)
    {
        if (current.Value is not { } set || declared is not IDeclaredSource source || source.DeclaredIn == null)
        {
            return;
        }

        Reached(source.DeclaredIn, source.DeclaredAt);
    }
}
