using System;
using System.Collections.Generic;

namespace KScript.Scaffolding;

/// <summary>
/// One option a project template offers: its name, its default, how it is described and asked,
/// and the answers it is limited to.
/// </summary>
public sealed class ProjectTemplateOption
{
    /// <summary>
    /// Written with dashes as on the command line. The scaffolder swaps them for underscores to key
    /// vars, so "model-update" and "model_update" name the same option.
    /// </summary>
    public string Name { get; init; }

    /// <summary>The answer the template uses when none is given, or null.</summary>
    public string Default { get; init; }

    /// <summary>What the option is for, or null.</summary>
    public string Description { get; init; }

    /// <summary>The question asked for the option, or null.</summary>
    public string Question { get; init; }

    /// <summary>The answers the option is limited to; empty when any answer is taken.</summary>
    public IReadOnlyList<string> Choices { get; init; } = Array.Empty<string>();

    /// <summary>True when the default is "true" or "false".</summary>
    public bool IsFlag => this.Default is "true" or "false";
}
