namespace KScript.Testing;

using System.Linq;
using KScript.Runtime;
using KScript.Syntax;

/// <summary>
/// `@check_script(path)` (§21.4.3): the problems `kscript check` (§18.7) finds in the script at `path`, which is
/// relative to the script this runs in: a list of problems. A script that doesn't exist is an ordinary error.
/// </summary>
public static class ScriptChecks
{
    /// <summary>
    /// Checks the file at a full path the way `kscript check` does, and gives its problems as dictionaries. `null`
    /// without the command (§21.4.3): there's no checker then, so running a script that calls `@check_script` outside
    /// one is an error.
    /// </summary>
    public static Func<string, IReadOnlyList<Dictionary<string, object>>>? Checker { get; set; }

    internal static object Check(CallContext c)
    {
        var path = c.Str(0);
        // Paths are resolved against the calling script's folder, or the host's working directory
        // when there's no module. With the module in /t, "../a.ks" gives /a.ks.
        var full = Path.GetFullPath(Path.Combine(c.Module?.Directory ?? c.Host.WorkingDirectory, path));
        // A missing file is reported before a missing checker, so it is an error even outside
        // kscript.
        if (!File.Exists(full))
            throw new KScriptException($"@check_script() can't find {path} (looked for {full}).", "FileNotFound");
        if (Checker is null)
            throw new KScriptException(
                "@check_script() needs the kscript command, which brings the checker: run the test with kscript test.",
                "Import");
        return Checker(full)
            .Select(p => (object)new Dictionary<string, object>(p))               // a copy, so the script mutates its own result, not the checker's
            .ToList();
    }
}
