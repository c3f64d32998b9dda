namespace KScript.Testing;

using System.Diagnostics;

/// <summary>
/// The scripts that changed since a ref (§21.4.2): the ones git sees as changed or added under a folder.
/// </summary>
public static class GitChanges
{
    /// <summary>
    /// Each script that changed since `baseRef` (`HEAD` when there isn't one), under `folder`, as its source before
    /// the change, `null` when there was none to diff against (the file's new). Throws when there's no `git`, or no
    /// such ref.
    /// </summary>
    public static Dictionary<string, string?> Since(string folder, string? baseRef = null)
    {
        var since = string.IsNullOrEmpty(baseRef) ? "HEAD" : baseRef;
        // Check the ref is a commit first. Otherwise a bad ref would surface as the diff's own
        // error, not as "git doesn't know …".
        Git(folder, out _, "rev-parse", "--verify", "--quiet", $"{since}^{{commit}}");
        // --relative gives paths under folder, which the ./{path} in show expects. --no-renames
        // lists a renamed script as its old and new names, each on its own.
        Git(folder, out var changed, "diff", "--name-only", "--relative", "--no-renames", since, "--", ".");
        // A diff against a ref leaves out untracked files, so new scripts that aren't ignored come
        // from here.
        Git(folder, out var added, "ls-files", "--others", "--exclude-standard", "--", ".");
        var changes = new Dictionary<string, string?>(StringComparer.Ordinal);
        // A failed show means the path wasn't in the ref, so it counts as new and gets null rather
        // than throwing.
        foreach (var path in Lines(changed))
            changes[path] = TryGit(folder, out var was, "show", $"{since}:./{path}") ? was : null;
        foreach (var path in Lines(added))
            changes[path] = null;
        return changes;
    }

    /// <summary>
    /// "a.ks\r\nb.ks\n" gives "a.ks" and "b.ks". Blank lines are dropped, and each name is trimmed.
    /// </summary>
    private static IEnumerable<string> Lines(string text)
        => text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static void Git(string folder, out string output, params string[] args)
    {
        if (!TryGit(folder, out output, args, out var error))
        {
            var asked = args[0] == "rev-parse"                                   // "git rev-parse --verify --quiet HEAD^{commit}" says nothing, exit 1, when there's no HEAD
                ? $"git doesn't know {args[^1].Replace("^{commit}", string.Empty)}"
                : error.Trim();
            // This fallback covers a failure that wrote nothing to stderr.
            throw new InvalidOperationException(string.IsNullOrEmpty(asked) ? "git couldn't list the changes." : asked);
        }
    }

    private static bool TryGit(string folder, out string output, params string[] args)
        => TryGit(folder, out output, args, out _);

    /// <summary>
    /// `git args…` in `folder`, its stdout (`output`) and stderr (`error`). `false` when git exits nonzero, or there's
    /// no git at all, in which `output` is empty.
    /// </summary>
    private static bool TryGit(string folder, out string output, string[] args, out string error)
    {
        var info = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        try
        {
            using var git = Process.Start(info)!;
            var stderr = git.StandardError.ReadToEndAsync();                     // both at once, so git's output doesn't fill a pipe it's not reading
            output = git.StandardOutput.ReadToEnd();
            // Wait only after stdout has been read to the end; waiting before it could block on a
            // full pipe.
            git.WaitForExit();
            error = stderr.GetAwaiter().GetResult();
            return git.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)                             // git isn't installed
        {
            output = string.Empty;
            error = "git isn't installed, or isn't on the PATH.";
            return false;
        }
    }
}
