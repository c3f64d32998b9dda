/*
 * Builds an OpenAPI document from the project's HTTP routes and saves it to the path set in
 * kscript.json, as YAML or JSON depending on that path's extension. FileFor resolves the
 * configured path relative to the root and records it in a shared set that Owns reads. Owns
 * therefore recognises the file only after IsEnabled or Write has run for that root. Write returns
 * the relative path whenever the content differs from what is on disk, and it writes the file only
 * when check is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KScript.Http;
using KScript.Projects;

namespace KScript.Language.Outputs;

/// <summary>Regenerates the OpenAPI document named in kscript.json from the project's
/// http.routes.</summary>
public sealed class OpenApiOutput : IProjectOutput
{
    public string Name => "openapi";

    public bool IsEnabled(string root)
    {
        // A malformed kscript.json counts as disabled here, but Write lets the same exception
        // reach its caller.
        try { return FileFor(root, out _) != null; }
        catch (ProjectConfigException) { return false; }
    }

    public System.Collections.Generic.IReadOnlyList<string> Write(string root, bool check)
    {
        var file = FileFor(root, out var project);
        if (file == null) return System.Array.Empty<string>();
        var app = new HttpApp(project.SiteRoot, project);
        if (!app.HasRoutes) return System.Array.Empty<string>();
        var document = OpenApi.Document(app, app.LoadRoutes(), project);
        // The extension test ignores case, so "api.YML" gets YAML while any other extension gets
        // JSON; the generated text is reduced to LF endings.
        var text = (file.EndsWith(".yaml", System.StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(".yml", System.StringComparison.OrdinalIgnoreCase)
            ? OpenApi.ToYaml(document) : OpenApi.ToJson(document)).Replace("\r\n", "\n");
        var path = Path.Combine(root, file);
        // Both sides are normalised to LF, so a file that differs only in CRLF endings is reported
        // as unchanged and left alone.
        if (File.Exists(path) && File.ReadAllText(path).Replace("\r\n", "\n") == text)
            return System.Array.Empty<string>();
        // In check mode nothing is written but the path is still returned, which tells callers the
        // file is stale.
        if (!check) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }
        return new[] { file };
    }

    /// <summary>
    /// Filled only by FileFor and locked because outputs can be queried from watcher event threads.
    /// </summary>
    private readonly HashSet<string> files = new(StringComparer.Ordinal);

    public bool Owns(string relative)
    {
        lock (files) return files.Contains(relative.Replace('\\', '/'));
    }

    private string FileFor(string root, out ProjectConfig project)
    {
        project = null;
        if (root == null) return null;
        var path = Path.Combine(root, "kscript.json");
        if (!File.Exists(path)) return null;
        project = ProjectConfig.Load(path);
        var raw = project.Http.OpenApi.File;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Example: root "/p" with raw "docs/api.yaml" gives "docs/api.yaml"; a configured path
        // outside the root gives a path beginning with "..".
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(Path.Combine(root, raw)))
            .Replace('\\', '/');
        lock (files) files.Add(relative);
        return relative;
    }
}
