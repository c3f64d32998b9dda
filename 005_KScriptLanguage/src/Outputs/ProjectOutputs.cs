/*
 * Keeps a lock-guarded registry of project outputs, seeded with the agents and OpenAPI outputs,
 * and runs them against a project root. Build writes each enabled output, or a supplied subset,
 * and collects one OutputResult per output, turning I/O, access, config and script failures into
 * an error message so later outputs still run. IsSource decides which changed paths should trigger
 * a rebuild by rejecting hidden segments, build folders and files any output claims as its own.
 * Describe turns results into log lines.
 */
using System.Linq;
using KScript.Projects;

namespace KScript.Language.Outputs;

/// <summary>
/// Error is null on success, and Changed then lists the relative paths that differed; on failure
/// Changed is empty.
/// </summary>
public sealed record OutputResult(string Name, System.Collections.Generic.IReadOnlyList<string> Changed, string Error);

public static class ProjectOutputs
{
    private static readonly System.Collections.Generic.List<IProjectOutput> outputs =
    [
        new AgentsOutput(),
        new OpenApiOutput(),
    ];

    public static System.Collections.Generic.IReadOnlyList<IProjectOutput> All
    {
        // Returns a copy taken under the lock, so callers can enumerate it while other threads add
        // or remove outputs.
        get { lock (outputs) return outputs.ToList(); }
    }

    /// <summary>Registers an output, replacing any output registered under the same name.</summary>
    public static void Add(IProjectOutput output)
    {
        lock (outputs)
        {
            // Names compare ordinally, so "OpenApi" and "openapi" are treated as two separate
            // outputs.
            outputs.RemoveAll(o => o.Name == output.Name);
            outputs.Add(output);
        }
    }

    public static bool Remove(string name)
    {
        lock (outputs) return outputs.RemoveAll(o => o.Name == name) > 0;
    }

    public static System.Collections.Generic.IReadOnlyList<IProjectOutput> Enabled(string root) =>
        All.Where(o => o.IsEnabled(root)).ToList();

    public static System.Collections.Generic.IReadOnlyList<OutputResult> Build(string root, bool check = false, System.Collections.Generic.IEnumerable<IProjectOutput> only = null)
    {
        var results = new System.Collections.Generic.List<OutputResult>();
        // A supplied subset skips the IsEnabled filter, so each listed output's Write is called
        // even if it would not be enabled.
        foreach (var output in only ?? Enabled(root))
        {
            try
            {
                results.Add(new OutputResult(output.Name, output.Write(root, check), null));
            }
            catch (System.Exception exception) when (exception is System.IO.IOException
                or System.UnauthorizedAccessException or ProjectConfigException or KScript.Runtime.KScriptException)
            {
                // Exception types outside the filter propagate out of Build, and the results
                // gathered so far are not returned.
                results.Add(new OutputResult(output.Name, System.Array.Empty<string>(), exception.Message));
            }
        }
        return results;
    }

    /// <summary>
    /// Matched case-insensitively, so "Bin" or "OBJ" directories are skipped too.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> IgnoredFolders =
        new(System.StringComparer.OrdinalIgnoreCase) { "bin", "obj", "node_modules", "dist" };

    /// <summary>True when <paramref name="relative"/> is a source file — a file whose
    /// change should rebuild the outputs — as opposed to a generated one or build debris.</summary>
    public static bool IsSource(string relative, System.Collections.Generic.IEnumerable<IProjectOutput> outputs = null)
    {
        if (string.IsNullOrEmpty(relative)) return false;
        relative = relative.Replace('\\', '/');
        // Empty entries are dropped, so "a//b" and a trailing slash split the same as "a/b".
        var parts = relative.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;
        for (var index = 0; index < parts.Length; index++)
        {
            // A leading dot on any segment, directory or file, excludes the path, e.g.
            // ".git/config" or "src/.env".
            if (parts[index].StartsWith(".", System.StringComparison.Ordinal)) return false;
            // Ignored names apply only to directory segments: "src/obj/x.cs" is rejected, but a
            // file named "bin" at the end still counts.
            if (index < parts.Length - 1 && IgnoredFolders.Contains(parts[index])) return false;
        }
        // Ownership is tested last, on the slash-normalised path, so outputs that store
        // forward-slash paths match on every platform.
        return !(outputs ?? All).Any(o => o.Owns(relative));
    }

    public static System.Collections.Generic.IEnumerable<string> Describe(System.Collections.Generic.IReadOnlyList<OutputResult> results)
    {
        // A successful output with no changed files yields no line at all.
        foreach (var result in results)
            if (result.Error != null) yield return result.Name + ": " + result.Error;
            else if (result.Changed.Count > 0) yield return result.Name + ": updated " + string.Join(", ", result.Changed);
    }
}
