using KScript.Metadata;
using KScript.Syntax;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace KScript.Runtime;

/// <summary>How the running script's configuration is read: which files it comes from, under which prefix and root, with what
/// defaults, which keys are required, and whether its settings are exported to the environment.</summary>
public sealed class ConfigOptions
{
    /// <summary>The environment whose keys are read.</summary>
    public string? Environment { get; set; }

    /// <summary>The files whose keys feed the configuration.</summary>
    public List<string>? Files { get; set; }

    /// <summary>The prefix the keys typed outside the script are read under.</summary>
    public string? Prefix { get; set; }

    /// <summary>The root the configuration is read from.</summary>
    public string? Root { get; set; }

    /// <summary>What the declared settings start out as, before a source writes them over.</summary>
    public Dictionary<string, object?>? Defaults { get; set; }

    /// <summary>Whether the declared settings are exported as environment variables.</summary>
    public bool ExportEnv { get; set; } = true;

    /// <summary>Declared fields that must receive a value.</summary>
    public List<string> Required { get; set; } = [];

    /// <summary>The user folder the configuration is read from, if any.</summary>
    public string? UserFolder { get; set; }

    /// <summary>A copy of these options.</summary>
    public ConfigOptions Clone() => new() { Environment = this.Environment, Files = this.Files?.ToList(), Prefix = this.Prefix,
        Root = this.Root, Defaults = this.Defaults, Required = this.Required.ToList(), ExportEnv = this.ExportEnv, UserFolder = this.UserFolder };
}
