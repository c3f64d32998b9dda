using KScript.Output;
using KScript.Projects;
using System.Reflection;
using System.Text.Json;

namespace KScript.Scaffolding;

/// <summary>
/// Project Template: a copyable project whose files are stub templates. The manifest
/// <c>kscript-template.json</c> declares what a project of this kind asks for, what it
/// makes, what to run next and what to point out.
///
/// `--template &lt;name&gt;` takes another project: <c>project-&lt;name&gt;/</c> under the
/// site's <c>_templates/</c>, then <c>~/.kscript/templates/</c>, then one shipped with
/// <c>kscript</c>; or a folder.
/// </summary>
public sealed class ProjectTemplate
{
    /// <summary>
    /// The manifest: a file next to those being made, kept out of the project.
    /// </summary>
    public const string ManifestName = "kscript-template.json";

    private const string ResourcePrefix = "KScript.Scaffolding.Projects/";

    /// <summary>The folder under the site's <c>_templates/</c>.</summary>
    public const string FolderName = "project";

    /// <summary>The extension a copied file drops.</summary>
    public const string StubExtension = ".stub";

    /// <summary>The name of the built-in project template.</summary>
    public const string DefaultName = "web";

    /// <summary>The built-in project templates, keyed by name, built once.</summary>
    private static readonly Dictionary<string, ProjectTemplate> builtIns =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The folder the template was read from; null for a built-in one.</summary>
    public string? Folder { get; init; }

    /// <summary>Whether the template was shipped with <c>kscript</c>.</summary>
    public bool BuiltIn => Folder is null;

    public string? Name { get; init; }

    public string? Description { get; init; }

    /// <summary>The template's files, each with its path and source.</summary>
    public IReadOnlyList<(string Path, string Source)> Files { get; init; } = null!;

    public IReadOnlyList<ProjectTemplateOption> Options { get; init; } = Array.Empty<ProjectTemplateOption>();

    public IReadOnlyList<string> Next { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Makes { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>Where the user's project templates are, <c>~/.kscript/templates</c> or <c>$KSCRIPT_TEMPLATES</c>.</summary>
    public static string UserTemplatesFolder()
        => Environment.GetEnvironmentVariable("KSCRIPT_TEMPLATES") is { } path && !string.IsNullOrWhiteSpace(path)
            ? Path.GetFullPath(path)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kscript", "templates");

    /// <summary>The folder under <c>_templates/</c> that holds <paramref name="name"/>.</summary>
    public static string FolderFor(string name)
        => string.IsNullOrEmpty(name) || string.Equals(name, DefaultName, StringComparison.OrdinalIgnoreCase)
            ? FolderName
            : FolderName + "-" + name.ToLowerInvariant();

    /// <summary>
    /// The project template a new project is made from: <paramref name="templateOption"/> is
    /// a folder holding the template, or the name of one — <c>project-NAME/</c>
    /// under the site's <c>_templates/</c>, then <c>~/.kscript/templates</c> ($KSCRIPT_TEMPLATES),
    /// then a template kscript was built with. The default is <c>web</c>.
    /// </summary>
    public static ProjectTemplate Find(string projectDir, string templateOption)
    {
        var name = string.IsNullOrWhiteSpace(templateOption) ? DefaultName : templateOption.Trim();
        // A name counts as a folder when it has a slash, starts with a period, is rooted, or names
        // an existing folder that is not also a built-in name. A built-in name always wins over a
        // same-named folder in the working directory.
        if (name.Contains('/') || name.Contains('\\') || name.StartsWith('.') || Path.IsPathRooted(name)
            || (!BuiltInNames().Contains(name, StringComparer.OrdinalIgnoreCase) && Directory.Exists(name)))
        {
            // A relative folder is resolved against the current directory, not the project
            // directory.
            var asGiven = Path.GetFullPath(name);
            return Directory.Exists(asGiven)
                ? FromFolder(asGiven)
                : throw new StubException("--template: there is no template folder at '" + templateOption + "'.");
        }

        // Empty or "web" maps to "project". Any other name maps to "project-" plus the name in
        // lower case, e.g. "Api" becomes "project-api".
        var folder = FolderFor(name);
        // The project config is looked for from the folder that will hold the new project, not
        // from the project folder itself.
        var nearest = ProjectConfig.Find(Path.GetDirectoryName(Path.GetFullPath(projectDir)));

        if (nearest is not null)
        {
            // When the config can't be loaded or gives no SiteRoot, the config file's own folder
            // is used as the site root.
            var ours = Path.Combine(TryLoad(nearest)?.SiteRoot ?? Path.GetDirectoryName(nearest)!, "_templates", folder);

            if (Directory.Exists(ours))
            {
                return FromFolder(ours, name);
            }
        }

        var mine = Path.Combine(UserTemplatesFolder(), folder);

        // The user's folder is checked before the built-in templates, so
        // ~/.kscript/templates/project overrides the shipped "web".
        return Directory.Exists(mine)
            ? FromFolder(mine, name)
            : BuiltInNames().Contains(name, StringComparer.OrdinalIgnoreCase)
                ? BuiltInTemplate(name)
                : throw new StubException(
                    $"There is no '{name}' project template. Built in: {string.Join(", ", BuiltInNames())}. " +
                    $"Add your own as ~/.kscript/templates/{folder}/, or give --template a folder.");
    }

    /// <summary>
    /// Only ProjectConfigException is swallowed, so a broken config doesn't stop the template
    /// search. Any other exception still propagates.
    /// </summary>
    private static ProjectConfig? TryLoad(string file)
    {
        try
        {
            return ProjectConfig.Load(file);
        }
        catch (ProjectConfigException)
        {
            return null;
        }
    }

    /// <summary>The built-in project templates, `web` first and the rest alphabetical.</summary>
    public static IReadOnlyList<string> BuiltInNames()
        => BuiltInResources()
            .Select(r => r.Name)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n != DefaultName ? 1 : 0)
            .ThenBy(n => n, StringComparer.Ordinal)
            .ToList();

    /// <summary>Every file of a shipped template: the template's name is the first segment
    /// after the resource prefix, the rest is the file's path, where a segment starting
    /// with <c>dot-</c> starts with a period instead.</summary>
    private static IEnumerable<(string Name, string Path, string Resource)> BuiltInResources()
    {
        var asm = typeof(ProjectTemplate).Assembly;

        // Resource names are compared with '/' only, so backslashes are turned into slashes first.
        // A name needs a slash after the prefix. For example,
        // "KScript.Scaffolding.Projects/web/dot-gitignore" gives template "web" and path
        // ".gitignore", while a resource sitting directly under the prefix is skipped.
        return asm.GetManifestResourceNames()
            .Select(n => (Resource: n, Path: n.Replace('\\', '/')))
            .Where(n => n.Path.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                && n.Path.IndexOf('/', ResourcePrefix.Length) > 0)
            .Select(n =>
            {
                var rest = n.Path[ResourcePrefix.Length..];
                var slash = rest.IndexOf('/');
                // "dot-" is replaced only at the start of a segment, so
                // "dot-github/workflows/ci.yml" becomes ".github/workflows/ci.yml" and
                // "my-dot-file" is left alone.
                var path = string.Join("/", rest[(slash + 1)..].Split('/')
                    .Select(s => s.StartsWith("dot-", StringComparison.Ordinal) ? "." + s[4..] : s));

                return (Name: rest[..slash], Path: path, n.Resource);
            });
    }

    /// <summary>A built-in project template by name, built once and then cached.</summary>
    public static ProjectTemplate BuiltInTemplate(string name = DefaultName)
    {
        // Dictionary is not thread-safe, so the cache is read and filled under this lock. Its
        // comparer is case-insensitive, so "Web" and "web" share one entry.
        lock (builtIns)
        {
            if (builtIns.TryGetValue(name, out var cached))
            {
                return cached;
            }

            var files = BuiltInFiles(name);

            if (files.Count == 0)
            {
                throw new StubException($"There is no built-in '{name}' project template. Built in: {string.Join(", ", BuiltInNames())}.");
            }

            // The stored Name is the resource's own casing, not the caller's. First always finds
            // it, because a resource matched this name when files was non-empty.
            return builtIns[name] = Build(null, files,
                BuiltInNames().First(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
        }
    }

    private static List<(string Path, string Source)> BuiltInFiles(string name)
    {
        var asm = typeof(ProjectTemplate).Assembly;

        return BuiltInResources()
            .Where(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(r =>
            {
                // The resource name came from GetManifestResourceNames, so the stream exists.
                using var stream = asm.GetManifestResourceStream(r.Resource)!;
                using var reader = new StreamReader(stream);

                return (Path: r.Path, Source: TemplateSource(r.Path, reader.ReadToEnd()));
            })
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Publish the built-in project template into a folder, for the user to edit.</summary>
    public static IReadOnlyList<string> Publish(string folder, bool force, string name = DefaultName)
    {
        var files = BuiltInFiles(name);

        if (files.Count == 0)
        {
            throw new StubException($"There is no built-in '{name}' project template. Built in: {string.Join(", ", BuiltInNames())}.");
        }

        var copied = new List<string>();

        // Existing files are kept unless force is set. Only the paths actually written are
        // returned.
        foreach (var (path, source) in files.OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            var target = System.IO.Path.Combine(folder, path);

            if (!File.Exists(target) || force)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                // What is written is the source after TemplateSource, so a file that named a
                // library gets the library's text, and the manifest is published too.
                File.WriteAllText(target, source);
                copied.Add(path);
            }
        }

        return copied;
    }

    /// <summary>
    /// The project template in a folder: its files, and what its <c>kscript-template.json</c>
    /// declares, if it has one.
    /// </summary>
    public static ProjectTemplate FromFolder(string folder, string? name = null)
    {
        folder = Path.GetFullPath(folder);

        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(folder, f).Replace('\\', '/'))
            .Where(rel => !rel.Split('/').Any(s => s is ".git" or ".DS_Store"))
            .OrderBy(rel => rel, StringComparer.Ordinal)
            .Select(rel => (Path: rel, Source: TemplateSource(rel, File.ReadAllText(Path.Combine(folder, rel)))))
            .ToList();

        return files.Count == 0
            ? throw new StubException("The project template at '" + folder + "' has no files.")
            : Build(folder, files, name);
    }

    /// <summary>Normalise a file's line endings, and when its header names a bundled
    /// <c>library:</c>, take its body from that library, keeping the other header lines.</summary>
    private static string TemplateSource(string path, string source)
    {
        // Line endings are normalised before the header is split, so both the header and the
        // library text use "\n".
        source = source.Replace("\r\n", "\n");

        // This is a cheap test that avoids splitting headers of files that can't name a library.
        if (!source.Contains("library:", StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }

        var (header, body) = Scaffolder.SplitHeader(source, path);

        if (!header.Remove("library", out var name))
        {
            return source;
        }

        // A library template must have an empty body; any body text is an error rather than being
        // dropped.
        if (!string.IsNullOrWhiteSpace(body))
        {
            throw new StubException(path + ": a template with 'library: " + name + "' gets its body from that library.");
        }

        using var stream = typeof(ProjectTemplate).Assembly
            .GetManifestResourceStream("KScript.Scaffolding.Libraries/" + name)
            ?? throw new StubException(path + ": '" + name + "' is not a bundled template library.");
        using var reader = new StreamReader(stream);
        // The header keys left after "library" is removed are rebuilt into a "--- make" block
        // ahead of the library text. For example, "library: x" plus "to: src/app.js" gives "---
        // make\nto: src/app.js\n---\n" followed by the library. When "library" was the only key,
        // nothing is prepended.
        var given = header.Count == 0 ? "" : "--- make\n" + string.Join("\n", header.Select(h => h.Key + ": " + h.Value)) + "\n---\n";

        return given + reader.ReadToEnd().Replace("\r\n", "\n");
    }

    private static ProjectTemplate Build(string? folder, List<(string Path, string Source)> files, string? name)
    {
        // The manifest is not copied into the project.
        var manifest = files.FirstOrDefault(f => f.Path == ManifestName);

        files = files.Where(f => f.Path != ManifestName).ToList();

        string? description = null;
        var options = new List<ProjectTemplateOption>();
        var next = new List<string>();
        var makes = new List<string>();
        var notes = new List<string>();

        if (manifest.Source is not null)
        {
            var at = folder is null ? ManifestName : Path.Combine(folder, ManifestName);
            JsonDocument doc;

            try
            {
                // The manifest may hold comments and trailing commas.
                doc = JsonDocument.Parse(manifest.Source, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
                });
            }
            catch (JsonException ex)
            {
                throw new StubException(at + ": " + ex.Message);
            }

            using (doc)
            {
                var root = doc.RootElement;

                if (root.ValueKind != JsonValueKind.Object)
                {
                    throw new StubException(at + " should be an object: { \"description\": …, \"options\": { … } }.");
                }

                if (root.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String)
                {
                    description = d.GetString();
                }

                // Options keep the manifest's order, which is also the order the wizard asks them.
                // Wrong-typed description, options, next, make or notes are ignored, but a
                // non-array choices is an error.
                if (root.TryGetProperty("options", out var values) && values.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in values.EnumerateObject())
                    {
                        string? defaultValue = null;
                        string? optionDescription = null;
                        string? question = null;
                        var choices = new List<string>();

                        if (property.Value.ValueKind == JsonValueKind.Object)
                        {
                            if (property.Value.TryGetProperty("default", out var v))
                            {
                                defaultValue = Scalar(v);
                            }

                            if (property.Value.TryGetProperty("description", out var de) && de.ValueKind == JsonValueKind.String)
                            {
                                optionDescription = de.GetString();
                            }

                            if (property.Value.TryGetProperty("question", out var q) && q.ValueKind == JsonValueKind.String)
                            {
                                question = q.GetString();
                            }

                            if (property.Value.TryGetProperty("choices", out var c))
                            {
                                if (c.ValueKind != JsonValueKind.Array)
                                {
                                    throw new StubException(at + ": " + property.Name + ".choices should be a list of values, such as [\"sqlite\", \"postgres\"].");
                                }

                                // A null choice is dropped, and a number keeps its raw text.
                                choices.AddRange(c.EnumerateArray().Select(Scalar).Where(x => x is not null)!);
                            }
                        }
                        else
                        {
                            // `"port": 1433` or `"spa": false` reads like --port 1433 and --spa false.
                            defaultValue = Scalar(property.Value);
                        }

                        options.Add(new ProjectTemplateOption
                        {
                            Name = property.Name, Default = defaultValue, Description = optionDescription,
                            Question = question, Choices = choices
                        });
                    }
                }

                if (root.TryGetProperty("next", out var n) && n.ValueKind == JsonValueKind.Array)
                {
                    next.AddRange(n.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));
                }

                // The manifest key is "make"; it fills Makes.
                if (root.TryGetProperty("make", out var m) && m.ValueKind == JsonValueKind.Array)
                {
                    makes.AddRange(m.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));
                }

                if (root.TryGetProperty("notes", out var no) && no.ValueKind == JsonValueKind.Array)
                {
                    notes.AddRange(no.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!));
                }
            }
        }

        return new ProjectTemplate
        {
            Name = name,
            Folder = folder,
            Description = description,
            Options = options,
            Next = next,
            Makes = makes,
            Notes = notes,
            Files = files
        };
    }

    /// <summary>A JSON scalar in the same words the command line takes (`--port 1433`, `--spa false`).</summary>
    private static string? Scalar(JsonElement v)
        => v.ValueKind switch
        {
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.String => v.GetString(),
            _ => v.GetRawText()
        };

    /// <summary>
    /// The project's files, rendered: each stub's output and its output path — the
    /// stub header's <c>to:</c>, else the template file's path without its
    /// <c>.stub</c>. A file with <c>when:</c> holding false, or with <c>unless:</c>
    /// holding true, is left out. A file the project asked for twice is a user's mistake,
    /// said so before anything is written.
    /// </summary>
    public Dictionary<string, string> Render(IReadOnlyDictionary<string, string> values)
    {
        var outputs = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var (path, file) in Files)
        {
            var (header, body) = Scaffolder.SplitHeader(file, path);

            if (header.TryGetValue("when", out var when) && !StubTemplate.Holds(when, values))
            {
                continue;
            }
            if (header.TryGetValue("unless", out var unless) && StubTemplate.Holds(unless, values))
            {
                continue;
            }

            // `to:` is rendered with the values too, so it can hold placeholders. Leading slashes
            // and backslashes are handled below: "/src/app.js" becomes "src/app.js".
            var to = header.TryGetValue("to", out var t) ? StubTemplate.Render(t, values).Trim() : path;

            // ".stub" is stripped case-insensitively, from a `to:` as well as from the file's own
            // path.
            if (to.EndsWith(StubExtension, StringComparison.OrdinalIgnoreCase))
            {
                to = to[..^StubExtension.Length];
            }

            to = to.Replace('\\', '/').TrimStart('/');

            // This rejects an empty path, any ".." segment, empty segments such as "a//b" or a
            // trailing slash, and rooted paths, so no output lands outside the project.
            if (to.Length == 0 || to.Split('/').Any(s => s is ".." or "") || Path.IsPathRooted(to))
            {
                throw new StubException(path + ": '" + to + "' is not a path inside the project.");
            }

            var content = StubTemplate.Render(body, values);
            var written = ScriptFormat.Apply(path, to, content, Lookup(values, "syntax"), null);

            to = written.Item1;
            content = written.Item2;

            // The check runs on the path ScriptFormat.Apply returned, since that is the key
            // stored. Every output is collected before returning, so a duplicate throws before any
            // file is written by the caller.
            if (outputs.ContainsKey(to))
            {
                throw new StubException("The project template makes " + to + " twice. Give one of them a 'when:' so only one is copied.");
            }

            outputs[to] = content;
        }

        return outputs;
    }

    /// <summary>Lines rendered against what was asked; those that render to nothing are dropped.</summary>
    public static IReadOnlyList<string> RenderLines(IEnumerable<string> lines, IReadOnlyDictionary<string, string> values)
        => lines.Select(line => StubTemplate.Render(line, values).TrimEnd()).Where(line => line.Trim().Length > 0).ToList();

    /// <summary>What to run next in that project, each line rendered against what was asked.</summary>
    public IReadOnlyList<string> RenderNext(IReadOnlyDictionary<string, string> values)
        => Next.Select(line => StubTemplate.Render(line, values).TrimEnd()).Where(line => line.Trim().Length > 0).ToList();

    /// <summary>
    /// The name is trimmed before lookup. A missing key gives null.
    /// </summary>
    private static string? Lookup(IReadOnlyDictionary<string, string> values, string name)
        => values.TryGetValue(name.Trim(), out var value) ? value : null;
}

/// <summary>
/// The project wizard: the questions a project asks before it is made, asked in order.
/// Its parts:
///
/// 1. What the project folder is called. Asked only when no name was given.
/// 2. What kind of project, taken from the built-in templates.
/// 3. Then that template's own options, if it has any.
/// </summary>
public static class ProjectWizard
{
    public sealed class Answers
    {
        public string? Name { get; init; }
        public Dictionary<string, string> Options { get; init; } = null!;
    }

    /// <summary>
    /// What the project is called, what kind of project, and the options it asks for.
    /// <paramref name="name"/> is null when the question about the name is still to be asked.
    /// </summary>
    public static Answers Ask(CliPrompt prompt, string parent, string? name)
    {
        var output = prompt.Output;

        output.NewLine();
        output.Heading("  New KScript project");
        output.Comment("  Answer each question, or press Enter for the default. kscript make project --help lists the options, to skip these questions next time.");
        output.NewLine();

        if (name is null)
        {
            // Only the last segment counts: "apps/My Site/" is checked as "My Site". It must keep
            // at least one character after StubNames.Kebab.
            name = prompt.Text(
                "What should the project folder be called?",
                null,
                answer => StubNames.Kebab(answer.Trim().Replace('\\', '/').TrimEnd('/').Split('/')[^1]).Length == 0
                    ? "Use at least one letter or digit."
                    : null);
        }

        // Only built-in templates are offered here, not site or user ones.
        var templates = ProjectTemplate.BuiltInNames();

        output.Comment("  Project templates:");
        foreach (var template in templates)
        {
            output.Comment($"    {template,-10} {Summary(ProjectTemplate.BuiltInTemplate(template).Description)}");
        }

        // The default is the first name, which is "web" whenever it is built in.
        var kind = prompt.Select("What kind of project?", templates, templates[0]);
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["template"] = kind };

        foreach (var option in ProjectTemplate.BuiltInTemplate(kind).Options)
        {
            // The question falls back to the description, then to the option's name.
            var question = option.Question ?? option.Description ?? option.Name;

            if (option.Choices.Count > 0)
            {
                // Choices take precedence over IsFlag.
                options[option.Name] = prompt.Select(question, option.Choices, option.Default);
            }
            else if (option.IsFlag)
            {
                // Only the exact default "true" starts as yes. A JSON true reaches here as "true"
                // through Scalar.
                options[option.Name] = prompt.Confirm(question, option.Default == "true") ? "true" : "false";
            }
            else
            {
                // Only an option named exactly "port" is checked, and it must be a whole number
                // from 1 to 65535.
                var portCheck = option.Name == "port"
                    ? new Func<string, string?>(answer => int.TryParse(answer, out var port) && port is > 0 and < 65536
                        ? null : "Give a number from 1 to 65535.")
                    : null;

                options[option.Name] = prompt.Text(question, option.Default, portCheck);
            }
        }

        output.NewLine();

        return new Answers { Name = name, Options = options };
    }

    internal static string Summary(string? description)
    {
        if (string.IsNullOrEmpty(description))
        {
            return string.Empty;
        }

        // The summary is the text before the first colon: "Web app: pages and API" gives "Web
        // app". A colon at the start, or no colon, gives the whole description.
        var colon = description.IndexOf(':');

        return colon <= 0 ? description : description[..colon];
    }
}
