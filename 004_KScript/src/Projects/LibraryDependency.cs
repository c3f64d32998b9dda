/*
 * Reads the libraries object from a parsed kscript.json root and turns each entry into a
 * LibraryDependency record. Each record is checked by Validate before it goes into a dictionary
 * whose keys ignore case, and the first problem found throws ProjectConfigException. Validate
 * relies on IsSafePathComponent to vet the directory name.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace KScript.Projects;

/// <summary>
/// A Git library pinned in <c>kscript.json</c>'s <c>libraries</c>: the repository it is cloned
/// from and the reviewed commit that fixes what it serves.
/// </summary>
public sealed record LibraryDependency(string Name, string Source, string Commit)
{
    public const string ReceiptFileName = ".kscript-lib.json";

    /// <summary>Whether <paramref name="part"/> is one portable source-tree path component.</summary>
    public static bool IsSafePathComponent(string part)
    {
        // Windows drops a trailing dot or space, so "lib." and "lib" would name the same folder.
        if (string.IsNullOrEmpty(part) || part.EndsWith('.') || part.EndsWith(' ')) return false;
        if (part.Any(char.IsControl) || part.IndexOfAny("/\\<>:\"|?*".ToCharArray()) >= 0 ||
            part.Equals(".git", StringComparison.OrdinalIgnoreCase)) return false;
        // Reserved device names are rejected with or without an extension: "aux" and "NUL.txt"
        // fail, but "auxiliary" passes because a dot or the end must follow.
        return !Regex.IsMatch(part, @"\A(?:CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Throws when any field could escape the libraries directory or is not a full commit.</summary>
    public void Validate()
    {
        // A leading dot is refused on top of the portable-name rules, so ".cache" fails here even
        // though IsSafePathComponent accepts it.
        if (!IsSafePathComponent(Name) || Name.StartsWith('.'))
            throw new ProjectConfigException($"Invalid library directory name '{Name}'. Use a single portable folder name that does not start with a dot.");
        if (string.IsNullOrWhiteSpace(Source))
            throw new ProjectConfigException($"libraries.{Name}.source must be a nonempty string.");
        // Commit is null when the entry omits it; \z rather than $ keeps a trailing newline from
        // passing.
        if (Commit == null || !Regex.IsMatch(Commit, "\\A[0-9a-f]{40}\\z"))
            throw new ProjectConfigException($"libraries.{Name}.commit must be a full 40-character lowercase hexadecimal Git commit.");
    }

    /// <summary>The <c>libraries</c> declarations, keyed by directory name ignoring case, empty when there are none.</summary>
    public static IReadOnlyDictionary<string, LibraryDependency> ReadAll(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new ProjectConfigException("kscript.json must contain an object.");
        // Keys ignore case so "Json" and "json" clash, as they would on a file system that ignores
        // case.
        var dependencies = new Dictionary<string, LibraryDependency>(StringComparer.OrdinalIgnoreCase);
        var found = false;
        foreach (var property in root.EnumerateObject())
        {
            // JsonElement keeps repeated keys, so a second "libraries" must be caught by hand.
            if (!property.NameEquals("libraries")) continue;
            if (found) throw new ProjectConfigException("Duplicate libraries setting. Put all library dependencies in one object.");
            found = true;
            if (property.Value.ValueKind != JsonValueKind.Object)
                throw new ProjectConfigException("libraries must be an object keyed by library directory name.");

            foreach (var entry in property.Value.EnumerateObject())
            {
                var name = entry.Name;
                if (entry.Value.ValueKind != JsonValueKind.Object)
                    throw new ProjectConfigException($"libraries.{name} must be an object with source and commit strings.");
                // Names compare ordinally, so "Source" is treated as an unknown setting below.
                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var setting in entry.Value.EnumerateObject())
                {
                    if (setting.Name is not ("source" or "commit"))
                        throw new ProjectConfigException($"Unknown libraries.{name}.{setting.Name} setting. Expected source or commit.");
                    if (setting.Value.ValueKind != JsonValueKind.String)
                        throw new ProjectConfigException($"libraries.{name}.{setting.Name} must be a string.");
                    if (!fields.TryAdd(setting.Name, setting.Value.GetString()!))
                        throw new ProjectConfigException($"Duplicate libraries.{name}.{setting.Name} setting.");
                }
                // A missing field becomes null and is reported by Validate, not here.
                var dependency = new LibraryDependency(name, fields.GetValueOrDefault("source"), fields.GetValueOrDefault("commit"));
                dependency.Validate();
                if (!dependencies.TryAdd(name, dependency))
                    throw new ProjectConfigException($"Duplicate library directory '{name}'. Every name in libraries must be unique ignoring case.");
            }
        }
        // Empty when the root has no libraries key or the object has no entries.
        return dependencies;
    }
}
