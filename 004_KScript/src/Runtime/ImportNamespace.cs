using System.Collections;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using YamlDotNet.Serialization;

namespace KScript.Runtime;

/// <summary>An imported namespace: names resolved on demand from a package or a file-backed module.</summary>
public sealed class ImportNamespace
{
    /// <summary>Backs the namespace with a package installed in the store.</summary>
    public ImportNamespace(string alias, KScriptPackage package) { Alias = alias; Package = package; }

    /// <summary>Backs the namespace with a module loaded from a file.</summary>
    public ImportNamespace(string alias, Module module) { Alias = alias; Module = module; }

    /// <summary>The local alias; null means the default import, unwrapped at use.</summary>
    public string? Alias { get; }

    /// <summary>The package behind it, when imported from one.</summary>
    public KScriptPackage? Package { get; }

    /// <summary>The module behind it, when imported from a file.</summary>
    public Module? Module { get; }

    /// <summary>The backing package's name or the module's display name — whichever backs this namespace — for messages; null
    /// when neither is there.</summary>
    public string? Display => this.Package?.Name ?? Module?.DisplayName;

    /// <summary>Names the namespace offers: the backing package's commands, or the module's exports.</summary>
    public IEnumerable<string> Names => this.Package is null ? Module!.Exports.Keys : Package!.Commands.Keys;

    /// <summary>Resolves a name from the backing package's commands and variables, or from the module's exports.</summary>
    public bool TryGet(string name, out object? value)
    {
        // A package-backed namespace never consults a module. Only one built from a module reaches
        // the else branch, and that constructor sets Module.
        if (Package != null)
        {
            if (Package.Commands.TryGetValue(name, out var command))
            {
                value = command;
                return true;
            }

            // Commands are tried before variables, so a command shadows a variable of the same
            // name. Variables resolve here even though Names lists commands only.
            if (Package.Variables.TryGetValue(name, out var constant))
            {
                value = constant;
                return true;
            }
        }
        else if (Module!.Exports.TryGetValue(name, out value))
            return true;

        // A package miss falls through to here, and the out value must be assigned on every path.
        value = null;
        return false;
    }
}
