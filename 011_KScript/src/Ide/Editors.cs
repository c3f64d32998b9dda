/*
 * Describes a known code editor, including where to look for it on macOS, Windows and Linux. It
 * also pairs a detected editor with the command or application path used to launch it.
 */
namespace KScript.Ide;

public sealed class Editor
{
    public Editor(
        string id,
        string name,
        string? cli,
        string[] macApps,
        string[] windowsFolders,
        string[] linuxPaths,
        params string[] aliases)
    {
        Id = id;
        Name = name;
        Cli = cli;
        MacApps = macApps;
        WindowsFolders = windowsFolders;
        LinuxPaths = linuxPaths;
        Aliases = aliases;
    }
    public string Id { get; }
    public string Name { get; }
    public string? Cli { get; }
    public string[] MacApps { get; }
    public string[] WindowsFolders { get; }
    public string[] LinuxPaths { get; }
    public string[] Aliases { get; }
    /// <summary>
    /// Compares case-insensitively against the id, the CLI command name and every alias. A null Cli
    /// never matches, because the name being tested is non-null.
    /// </summary>
    public bool Matches(string name) => string.Equals(name, Id, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, Cli, StringComparison.OrdinalIgnoreCase) ||
        Aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>An editor found on this machine and how to launch it.</summary>
/// <param name="Editor">Canonical editor identity.</param>
/// <param name="Launcher">Installed command or application path.</param>
public sealed record DetectedEditor(Editor Editor, string Launcher);
