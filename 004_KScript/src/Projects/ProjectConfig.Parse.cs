/*
 * Builds a ProjectConfig from the text of a kscript.json. The standards it names are applied
 * first, so the file's own settings, assigned afterwards, win over theirs; library details come
 * next, then each top-level property is dispatched by name. A root that isn't a JSON object is an
 * exception, while values of the wrong kind and unknown names become warnings and leave the
 * earlier value in place. fileExists and readText default to the disk and are passed on to the
 * loading of standards.
 */
namespace KScript.Projects;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

public sealed partial class ProjectConfig
{
    /// <summary>
    /// Reads a kscript.json's text: the standards it names first, so its own settings win over theirs, then
    /// each setting in turn. An unknown setting is a warning; a malformed file or library is a
    /// <see cref="ProjectConfigException"/>. fileExists and readText let a host read from its own files (an editor's buffers).
    /// </summary>
    public static ProjectConfig Parse(string json, string path, Func<string, bool> fileExists = null, Func<string, string> readText = null)
    {
        fileExists ??= File.Exists;
        readText ??= File.ReadAllText;
        // The full path makes FilePath and Directory absolute, and Directory is where the
        // standards are looked up from.
        var full = Path.GetFullPath(path);
        // The document is disposed when Parse returns, so every setting is read out of it as a
        // value here.
        using var document = ParseJson(json, full);
        var root = document.RootElement;
        // A top-level array or string is an exception, not a warning.
        if (root.ValueKind != JsonValueKind.Object)
            throw new ProjectConfigException(full + ": kscript.json should hold an object, such as { \"name\": \"my-app\" }.");
        var config = new ProjectConfig { FilePath = full, Directory = Path.GetDirectoryName(full) };
        // A null from StandardList keeps the default standards.
        if (root.TryGetProperty("standard", out var standard))
            config.Standard = StandardList(standard, "standard", config) ?? config.Standard;
        // Each parse starts ApplyStandards with a fresh stack.
        config.ApplyStandards(config.Standard, config.Directory, new Stack<string>(), fileExists, readText);
        config.source = FileName;
        config.LibraryFolder = LibraryManifest.ReferencedFolder(root);
        // The library is read inline only when the file doesn't reference a library folder.
        if (config.LibraryFolder == null) config.Library = LibraryManifest.Read(root);
        config.Libraries = LibraryDependency.ReadAll(root);

        // The settings are read in the order the file lists them; the names handled above are
        // skipped in the switch.
        foreach (var setting in root.EnumerateObject())
        {
            var value = setting.Value;
            switch (setting.Name)
            {
                case "$schema": case "standard": case "library": case "libraries": break;
                case "name": config.Name = String(value, "name", config); break;
                case "kscript":
                    config.KScriptVersion = String(value, "kscript", config);
                    // A kscript version not matching the version pattern only warns; the value is
                    // kept.
                    if (config.KScriptVersion != null && !KScriptVersionPattern.IsMatch(config.KScriptVersion))
                        config.Warnings.Add($"kscript should be a version, such as \"1.4\" or \"1.4.2\", not \"{config.KScriptVersion}\".");
                    break;
                case "jit":
                    // Anything but a JSON true or false warns and leaves Jit as it was; strict
                    // below works the same way.
                    if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) config.Jit = value.GetBoolean();
                    else config.Warnings.Add("jit should be true or false.");
                    break;
                case "strict":
                    if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) config.Strict = value.GetBoolean();
                    else config.Warnings.Add("strict should be true or false.");
                    break;
                case "timezone":
                    if (String(value, "timezone", config) is { } zone)
                    {
                        // The timezone is set only when FindZone knows it, keeping both the name
                        // given and the zone found.
                        if (FindZone(zone) is { } found) { config.TimeZone = zone; config.Zone = found; }
                        else config.Warnings.Add($"timezone: '{zone}' isn't a time zone this computer knows, such as \"Europe/London\" or \"UTC\".");
                    }
                    break;
                // A null from Strings keeps the packages already set, such as those from
                // standards; extensions and natives take the result as it is.
                case "packages": config.Packages = Strings(value, "packages", config, "[\"KScript.Http\"]", "package names") ?? config.Packages; break;
                case "extensions": config.Extensions = Strings(value, "extensions", config, "[\"extensions\"]", "folders or files"); break;
                case "natives": config.Natives = Strings(value, "natives", config, "[\"natives\"]", "folders or files"); break;
                case "paths": ReadPaths(value, config); break;
                case "types": ReadTypes(value, config); break;
                case "serve": ReadServe(value, config); break;
                case "http": ReadHttp(value, config); break;
                case "queue": ReadQueue(value, config); break;
                case "lint": ReadLint(value, config); break;
                case "test": ReadTest(value, config); break;
                case "config": ReadConfig(value, config); break;
                case "format": ReadFormat(value, config); break;
                case "agents": ReadAgents(value, config); break;
                case "make": ReadMake(value, config); break;
                case "app": ReadApp(value, config); break;
                // Any other name warns through the root section's message and is otherwise
                // ignored.
                default: config.Warnings.Add(SettingsSections.Root.Unknown(setting.Name)); break;
            }
        }
        return config;
    }
}
