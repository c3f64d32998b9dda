/*
 * Runs the lib add and lib restore subcommands. It matches the arguments first, then finds
 * kscript.json, resolves and checks the library folder, and builds one HttpClient over the given
 * handler for every request. Restore installs each recorded dependency at its pinned commit. Add
 * hands the parsed source to Add and records what Add returns in the project. Download tries each
 * reading of a source until one resolves to a commit, then installs that commit. Failures turn
 * into exit codes by exception type.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using KScript.Projects;

namespace KScript.Cli;

public static partial class LibCommand
{
    /// <summary>
    /// kscript lib add and kscript lib restore. Exit codes: 2 for a usage or project mistake, 1
    /// when a download or install fails. Every request goes through <paramref name="handler"/>.
    /// </summary>
    internal static int Run(string[] args, TextWriter output, TextWriter error, string workingDirectory, HttpMessageHandler handler)
    {
        if (args is ["add", "--help"] or ["add", "-h"] or ["restore", "--help"] or ["restore", "-h"] or ["--help"] or ["-h"])
        {
            CliReference.PrintCommand(output, CliReference.Find("lib")!);
            return 0;
        }
        // Stays null for restore; that null later tells restore apart from add and is what the
        // not-found message falls back on.
        Source source = null;
        // A spec that Source.TryParse rejects is treated as a usage mistake, the same as unknown
        // arguments.
        if (!(args is ["restore"] || args is ["add", var spec] && Source.TryParse(spec, out source)))
        {
            error.WriteLine(Usage);
            return 2;
        }
        try
        {
            var project = ProjectConfig.FindAndLoad(workingDirectory)
                ?? throw new ProjectConfigException("There is no kscript.json here or in a folder above. Libraries belong to a project: kscript make project makes one.");
            // A relative lib path is resolved against the site root; an absolute one is kept as it
            // is.
            var libraryFolder = Path.GetFullPath(project.PathFor("lib"), project.SiteRoot);
            CheckDestination(project.SiteRoot, libraryFolder);
            // Redirects are followed only between GitHub's own hosts.
            using var client = new HttpClient(new GitHubRedirects(handler)) { Timeout = TimeSpan.FromMinutes(5) };
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("kscript-lib", KScript.Updates.SelfUpdater.CurrentVersion));
            // An empty GITHUB_TOKEN counts as unset, so no Authorization header is sent.
            if (Environment.GetEnvironmentVariable("GITHUB_TOKEN") is { Length: > 0 } token)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (source is null)
            {
                if (project.Libraries.Count == 0)
                {
                    output.WriteLine("kscript.json has no libraries to restore.");
                    return 0;
                }
                foreach (var dependency in project.Libraries.Values)
                {
                    var pinned = Source.FromDependency(dependency);
                    // Restore installs the commit recorded in kscript.json and passes
                    // requireCommit: true, where Download passes false.
                    Install(client, pinned, dependency.Commit, libraryFolder, project.SiteRoot, output, pinned.Url, requireCommit: true)
                        .GetAwaiter().GetResult();
                }
                return 0;
            }
            // A bare name (json) is looked up among the publishers' libraries.
            var bareName = !args[1].Contains('/') && !args[1].Contains('@');
            var added = Add(client, source, bareName, project, libraryFolder, output).GetAwaiter().GetResult();
            // Recording happens only once Add has returned, so an exception from Add skips it.
            ProjectLibraries.Record(project.Directory, added);
            return 0;
        }
        catch (ProjectConfigException exception)
        {
            error.WriteLine(exception.Message);
            return 2;
        }
        catch (HttpRequestException exception)
        {
            // During restore source is null, so the message falls back to A library.
            error.WriteLine(exception.StatusCode == System.Net.HttpStatusCode.NotFound
                ? $"{source?.Url ?? "A library"} was not found on GitHub."
                : "Could not reach GitHub: " + exception.Message);
            return 1;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            error.WriteLine("Could not install the library: " + exception.Message);
            return 1;
        }
    }

    /// <summary>A library that isn't pinned yet: the commit its ref names now, installed.</summary>
    static async Task<LibraryDependency> Download(HttpClient client, Source source, ProjectConfig project, string libraryFolder, TextWriter output)
    {
        foreach (var candidate in source.Interpretations())
        {
            string commit;
            try
            {
                // A 404 or 422 on any reading but the last moves on to the next one; on the last
                // reading the error goes up to Run's handlers.
                commit = await ResolveCommit(client, candidate);
            }
            catch (HttpRequestException cause) when (cause.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.UnprocessableEntity && candidate != source.Interpretations().Last())
            {
                // A longer branch name may be meant; try the next reading.
                continue;
            }
            return await Install(client, candidate, commit, libraryFolder, project.SiteRoot, output, source.Url, requireCommit: false);
        }
        // Reached only when Interpretations yields nothing, because the last reading either
        // returns or throws.
        throw new MissingCatalogEntry(source, null);
    }
}
