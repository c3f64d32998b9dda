using System.Collections.Generic;

namespace KScript.Language.Outputs;

/// <summary>
/// One of the project outputs, gated by the workspace settings.
/// </summary>
public interface IProjectOutput
{
    /// <summary>The group's short name, for diagnostics and messages.</summary>
    string Name { get; }

    /// <summary>Whether the output is switched on for the workspace.</summary>
    bool IsEnabled(string root);

    /// <summary>
    /// Emits the output and returns the workspace files written.
    /// </summary>
    IReadOnlyList<string> Write(string root, bool check);

    /// <summary>Whether a workspace-relative path belongs to the output.</summary>
    bool Owns(string relative);
}
