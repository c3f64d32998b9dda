/*
 * Exposes the agent documentation generator as the "agents" project output by forwarding
 * enablement checks and writes to AgentDocs, and claims whichever files ProjectConfig marks as
 * agent files.
 */
using KScript.Language.Agents;
using KScript.Projects;

namespace KScript.Language.Outputs;

/// <summary>Regenerates the project's agent documentation files.</summary>
public sealed class AgentsOutput : IProjectOutput
{
    public string Name => "agents";

    public bool IsEnabled(string root) => AgentDocs.IsEnabled(root);

    public System.Collections.Generic.IReadOnlyList<string> Write(string root, bool check) =>
        AgentDocs.Write(root, check);

    public bool Owns(string relative) => ProjectConfig.IsAgentFile(relative);
}
