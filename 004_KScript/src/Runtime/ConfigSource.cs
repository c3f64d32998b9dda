using KScript.Metadata;
using KScript.Syntax;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace KScript.Runtime;

/// <summary>Where keys typed outside the script came from.</summary>
public sealed class ConfigSource
{
    /// <summary>The package it was stored under, or null for one a path named.</summary>
    public string? Name { get; init; }

    /// <summary>Where it was found, for the messages a conflict or a malformed value raises.</summary>
    public string? Path { get; init; }

    /// <summary>The kind of source, or null when none was reported.</summary>
    public string? Kind { get; init; }
}
