/*
 * Implements "kscript repo add". It registers an extra library repository for the enclosing
 * project, or for the working directory when no project config is found.
 */
namespace KScript.Cli;

public static class RepoCommand
{
    public static int Run(string[] args, TextWriter output, TextWriter error)
        => Run(args, output, error, KScript.Runtime.WorkingFolder.Current);

    internal static int Run(string[] args, TextWriter output, TextWriter error, string workingDirectory)
    {
        if (args is ["add", "--help"] or ["add", "-h"])
        {
            CliReference.PrintCommand(output, CliReference.Find("repo")!);
            return 0;
        }
        // The argument is normalised by TryParseRepository, and that normalised form is what gets
        // registered and printed. Usage and config errors exit with 2, and file system failures
        // exit with 1.
        if (args.Length != 2 || args[0] != "add" || !LibCommand.TryParseRepository(args[1], out var repository))
        {
            error.WriteLine("Usage: kscript repo add <owner/repo | GitHub repository URL>");
            return 2;
        }
        try
        {
            var root = KScript.Projects.ProjectConfig.FindAndLoad(workingDirectory)?.Directory
                       ?? workingDirectory;
            var added = LibraryRepositories.Add(root, repository);
            // A false result covers both built-in repositories and repositories that are already
            // registered.
            output.WriteLine(added
                ? $"Registered {repository} in {root}."
                : $"{repository} is already available in {root}.");
            return 0;
        }
        catch (KScript.Projects.ProjectConfigException exception)
        {
            error.WriteLine(exception.Message);
            return 2;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error.WriteLine("Could not register " + repository + ": " + exception.Message);
            return 1;
        }
    }
}
