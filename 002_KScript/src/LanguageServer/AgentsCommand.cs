/*
 * Handles the agents subcommand by parsing arguments, validating them, and then locating the
 * project root with AgentDocs.FindRoot. Depending on the flags, it prints the generated section,
 * checks the docs, or rewrites them. Exit codes are 0 for success, 1 for stale docs under --check,
 * and 2 for usage, path or project-config errors.
 */
using KScript.Language.Agents;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.LanguageServer
{
    // `kscript agents [folder]`: refreshes a project folder's agent docs. --check instead lists the stale files and exits 1
    // (0 when all up to date); --print writes the generated AGENTS section to the output.
    public static class AgentsCommand
    {
        public static string Usage => CliReference.Usage("agents");

        public static int Run(IEnumerable<string> args, TextWriter output)
        {
            CliArgs parsed = CliReference.Parse("agents", args);
            // Help is answered before option validation, so --help succeeds even alongside unknown
            // options.
            if (parsed.Has("help")) { output.WriteLine(Usage); return 0; }
            string? badOption = CliReference.OptionProblem("agents", parsed);
            // Only one optional positional folder is accepted; two or more positionals are a usage
            // error.
            if (badOption != null || parsed.Positional.Count > 1)
            {
                if (badOption != null) output.WriteLine(badOption);
                output.WriteLine(Usage);
                return 2;
            }

            bool check = parsed.Flag("check") ?? false;
            bool print = parsed.Flag("print") ?? false;
            // With no positional, the current working folder is used; the existence test below
            // also accepts a file path.
            string folder = parsed.Positional.FirstOrDefault() ?? WorkingFolder.Current;
            if (!Directory.Exists(folder) && !File.Exists(folder))
            {
                output.WriteLine(folder + ": folder not found");
                return 2;
            }
            string root = AgentDocs.FindRoot(folder);
            try
            {
                // --print takes precedence over --check, and nothing is written to disk in this
                // branch.
                if (print)
                {
                    output.Write(AgentDocs.AgentsSection(AgentDocs.Read(root)));
                    return 0;
                }
                // One call serves both modes: the check flag is passed through, and the returned
                // relative paths are reported either as out of date or as written.
                IReadOnlyList<string> stale = AgentDocs.Write(root, check);
                string rel = Path.GetRelativePath(WorkingFolder.Current, root);
                // When the root is the working folder, the relative path is "." and the suffix is
                // dropped; a root at subfolder proj gives " in proj".
                string box = rel == "." ? string.Empty : " in " + rel;
                if (check)
                {
                    if (stale.Count == 0)
                    {
                        output.WriteLine("Agent docs" + box + " are up to date.");
                        return 0;
                    }
                    foreach (string relative in stale) output.WriteLine(relative + ": out of date");
                    output.WriteLine("Run kscript agents to update them.");
                    return 1;
                }
                foreach (string relative in stale) output.WriteLine("wrote " + relative);
                // The token estimate is read from AGENTS.md at the root after writing, but it is
                // shown only when some file was stale.
                int tokens = AgentDocs.EstimateTokens(File.ReadAllText(Path.Combine(root, "AGENTS.md")));
                output.WriteLine(stale.Count == 0
                    ? "Agent docs" + box + " are up to date."
                    : $"Agent docs{box} updated: AGENTS.md is about {tokens:N0} tokens. The editor (on save), kscript serve and kscript watch keep them up to date.");
                return 0;
            }
            catch (ProjectConfigException error)
            {
                // Project configuration problems are reported through ErrorReport and treated like
                // usage errors, with exit code 2.
                ErrorReport.Write(output, error);
                return 2;
            }
        }
    }
}
