/*
 * Decides which library repositories a project may use. The default repository and publisher-owned
 * ones are always allowed; any other counts only if a marker file for it exists under
 * .kscript/repos in the given root. A marker file's name is the "owner/name" string with its slash
 * replaced by '@'. Add creates such an empty file, and Registered turns the file names back into
 * repository strings. Paths are passed to LibCommand.CheckDestination before they are used.
 */
namespace KScript.Cli;

internal static class LibraryRepositories
{
    internal const string DefaultRepository = "jallenix/kscript";
    internal static IReadOnlyList<string> PublisherOwners { get; } = new[] { "sydarel", "lorledex-gb" };

    /// <summary>
    /// True only for "owner/name" with exactly one slash, both parts non-empty and an owner from
    /// PublisherOwners, compared case-sensitively. For example "sydarel/x" passes, while
    /// "sydarel/a/b" and "/x" fail.
    /// </summary>
    internal static bool IsPublisherRepository(string repository)
    {
        var slash = repository.IndexOf('/');
        return slash > 0
            && slash < repository.Length - 1
            && slash == repository.LastIndexOf('/')
            && PublisherOwners.Contains(repository[..slash]);
    }

    /// <summary>
    /// Built-in repositories short-circuit before the file system is consulted, so they never need
    /// a marker file.
    /// </summary>
    internal static bool Contains(string root, string repository) =>
        repository == DefaultRepository
        || IsPublisherRepository(repository)
        || File.Exists(Registration(root, repository));

    internal static IEnumerable<string> Registered(string root)
    {
        var directory = Path.Combine(root, ".kscript", "repos");
        LibCommand.CheckDestination(root, directory);
        if (!Directory.Exists(directory)) yield break;
        foreach (var path in Directory.EnumerateFiles(directory).OrderBy(Path.GetFileName, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(path);
            // Names with no '@' or with several, such as "a@b@c", are skipped, and so are symbolic
            // links.
            if (name.Count(c => c == '@') != 1 || new FileInfo(path).LinkTarget is not null) continue;
            var repository = name.Replace('@', '/');
            // Round-trip check: a name is kept only if parsing leaves it unchanged, so a file
            // whose name TryParseRepository would rewrite is ignored.
            if (LibCommand.TryParseRepository(repository, out var validRepository) && validRepository == repository)
                yield return validRepository;
        }
    }

    internal static bool Add(string root, string repository)
    {
        // Built-ins return false so that no marker file is ever written for them.
        if (repository == DefaultRepository || IsPublisherRepository(repository)) return false;
        var path = Registration(root, repository);
        if (File.Exists(path)) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            // CreateNew throws if another process created the file after the Exists check. The
            // catch reports that race as "already registered" but lets other IO errors through.
            using var _ = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            return true;
        }
        catch (IOException) when (File.Exists(path)) { return false; }
    }

    private static string Registration(string root, string repository)
    {
        var path = Path.Combine(root, ".kscript", "repos", repository.Replace('/', '@'));
        LibCommand.CheckDestination(root, path);
        return path;
    }
}
