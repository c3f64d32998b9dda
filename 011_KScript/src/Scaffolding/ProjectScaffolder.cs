using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KScript.Language.Agents;
using KScript.Projects;

namespace KScript.Scaffolding;

/// <summary>Where a project was made, and what it holds. See <see cref="ProjectScaffolder.Create"/>.</summary>
public sealed class ProjectResult
{
    /// <summary>The full path of the folder that holds the project.</summary>
    public string Directory { get; init; }

    /// <summary>The folder as the user named it, for what the terminal shows.</summary>
    public string DisplayDirectory { get; init; }

    /// <summary>The project's name, in kebab case.</summary>
    public string Name { get; init; }

    /// <summary>Every file written, relative to <see cref="Directory"/>, in a stable order for output.</summary>
    public IReadOnlyList<string> Files { get; init; }

    /// <summary>Every file the template renders and what it holds - what a dry run would have written.</summary>
    public IReadOnlyDictionary<string, string> Contents { get; init; }

    /// <summary>Something to point out to the user, or null.</summary>
    public string Note { get; init; }

    /// <summary>The template that made it.</summary>
    public ProjectTemplate Template { get; init; }

    /// <summary>What the template says to do next, with its options made into values.</summary>
    public IReadOnlyList<string> Next { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Makes a project: renders a project template into a folder, along with any kits it asks for
/// (Docker, users, sign-in) and the agent documentation.
/// </summary>
public static class ProjectScaffolder
{
    /// <summary>
    /// Joins a set of choices as prose - two as "a or b", more as "a, b or c" - for the usage error
    /// that names them.
    /// </summary>
    internal static string Either(IReadOnlyList<string> choices)
        => choices.Count == 1 ? choices[0] : string.Join(", ", choices.Take(choices.Count - 1)) + " or " + choices[^1];

    /// <param name="parent">The folder to make the project's own folder in, or null/empty for the current folder.</param>
    /// <param name="name">The project's folder name ("." for the parent folder itself).</param>
    /// <param name="options">The template's options, keyed by their dashed or underscored names.</param>
    public static ProjectResult Create(string parent, string name, IDictionary<string, string> options = null,
                                       bool force = false, bool dryRun = false)
    {
        // For example, " app\web/ " becomes "app/web". Trailing slashes go so the folder name is
        // the last segment.
        string raw = (name ?? "").Trim().Replace('\\', '/').TrimEnd('/');
        if (raw.Length == 0)
            throw new StubException("Give the project a folder name, e.g. kscript make project my-site (or . for the current folder).");

        string parentPath = Path.GetFullPath(string.IsNullOrEmpty(parent) ? "." : parent);
        string dir = Path.GetFullPath(Path.Combine(parentPath, raw));

        // A trailing separator is trimmed first because GetFileName of a path ending in one is
        // empty. "." resolves to the parent folder's own name.
        string folder = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
        string kebab = StubNames.Kebab(folder);
        if (kebab.Length == 0)
            throw new StubException($"'{name}' has no letters or digits to name the project after.");

        // Keys ignore case and dashes become underscores, so --model-update and model_update are
        // one key. If both are given, the later one wins.
        var given = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in options ?? new Dictionary<string, string>())
            given[pair.Key.Replace('-', '_')] = pair.Value;

        // The template, before its own options are read - which depend on it.
        string templateName = given.Remove("template", out string t) ? t : null;
        // Both are removed from given so neither is reported as an unknown template option below.
        // --bare counts only when IsSet accepts its value.
        if (given.Remove("bare", out string bare) && StubTemplate.IsSet(bare))
        {
            if (templateName != null)
                throw new StubException("Use --bare or --template, not both.");
            templateName = "bare";
        }

        ProjectTemplate template = ProjectTemplate.Find(dir, templateName);

        var vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["type"] = "project",
            ["input"] = raw,
            ["name"] = folder,
            ["kebab"] = kebab,
            ["snake"] = StubNames.Snake(folder),
            ["pascal"] = StubNames.Pascal(folder),
            ["camel"] = StubNames.Camel(folder),
            ["title"] = StubNames.Title(folder)
        };
        // Every option starts at the template's own default; what the user gave comes after.
        foreach (ProjectTemplateOption o in template.Options)
            if (o.Default != null)
                vars[o.Name.Replace('-', '_')] = o.Default;
        foreach (var pair in given)
            vars[pair.Key] = pair.Value;

        // Inside another project? Its file is read up here because it may decide the syntax of
        // what this one makes. A file that cannot be read is left out; the note further down
        // still says it is there.
        string parentConfig = ProjectConfig.Find(Path.GetDirectoryName(dir));
        ProjectConfig parentProject = null;
        if (parentConfig != null)
        {
            // A file that fails to parse leaves parentProject null, so it is treated as absent
            // when syntax is resolved below.
            try { parentProject = ProjectConfig.Load(parentConfig); }
            catch (ProjectConfigException) { }
        }
        var asked = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An explicit --syntax wins. A template's syntax default is used only when the parent
        // project sets no make format, so the parent's format outranks that default.
        if (given.TryGetValue("syntax", out string syntaxAsked))
            asked["syntax"] = syntaxAsked;
        else if (parentProject?.Make.Format == null && vars.TryGetValue("syntax", out string kind))
            asked["syntax"] = kind;
        ScriptFormat.AddValues(vars, ScriptFormat.Resolve(asked, parentProject));

        // A port is a number from 1 to 65535; anything else is named here.
        if (given.TryGetValue("port", out string port) &&
            (!int.TryParse(port, out int portNumber) || portNumber <= 0 || portNumber >= 65536))
            throw new StubException("--port should be a number from 1 to 65535, not '" + port + "'.");

        // An option with choices only takes one of them, so one that matches none of them is
        // named here. --structure=flipped is not "flat".
        foreach (ProjectTemplateOption option in template.Options.Where(o => o.Choices.Count > 0))
        {
            string key = option.Name.Replace('-', '_');
            if (!given.TryGetValue(key, out string chosen)) continue;
            // The value is matched trimmed and case-insensitively, then stored as the choice's own
            // spelling, so " FLAT " becomes "flat". A null value matches nothing.
            string match = option.Choices.FirstOrDefault(c => string.Equals(c, chosen?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null)
                throw new StubException($"--{option.Name} should be {Either(option.Choices)}, not '{chosen}'.");
            vars[key] = match;
        }

        // An option the template does not define must at least be used by it - in a {{ ... }} or
        // a when:/unless: line - or it is named here rather than ignored without a word.
        if (template.Options.Count > 0)
        {
            // This check runs only when the template defines options, so a template without any
            // accepts every key. Keys are sorted ordinally so the same unknown key is named first
            // each time.
            var known = template.Options.Select(o => o.Name.Replace('-', '_')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string key in given.Keys.Where(k => !known.Contains(k)).OrderBy(k => k, StringComparer.Ordinal))
            {
                bool isAlways = key switch
                {
                    "type" or "name" or "input" or "kebab" or "snake" or "camel" or "title" or "pascal" or "syntax" => true,
                    _ => false
                };
                if (isAlways) continue;
                // For example, key "db" matches "{{ if db }}" or a line "when: db". [^}]* keeps
                // the match inside one tag, and \b stops "db" matching "dbname".
                var pattern = new Regex(@"(?:\{\{[^}]*|^(?:when|unless):.*)\b" + Regex.Escape(key) + @"\b", RegexOptions.Multiline);
                bool used = template.Files.Any(f => pattern.IsMatch(f.Item2))
                          || template.Next.Concat(template.Makes).Concat(template.Notes).Any(pattern.IsMatch);
                if (!used)
                    throw new StubException($"{(template.Name != null ? "The " + template.Name + " project template" : "The project template")} has no --{key.Replace('_', '-')} option. Its options: {string.Join(", ", template.Options.Select(o => "--" + o.Name))}.");
            }
        }

        Dictionary<string, string> files = template.Render(vars);
        List<string> kits = ProjectTemplate.RenderLines(template.Makes, vars).Select(line => line.Trim()).ToList();

        // The Docker kit is made here, from the project file the template rendered.
        if (kits.RemoveAll(kit => string.Equals(kit, "docker", StringComparison.OrdinalIgnoreCase)) > 0)
        {
            // This is null when the template renders no kscript.json at the project's root.
            ProjectConfig made = files.TryGetValue("kscript.json", out string m) ? ProjectConfig.Parse(m, Path.Combine(dir, "kscript.json"), null, null) : null;
            foreach ((string file, string content) in DockerMaker.Render(made))
                if (!files.TryAdd(file, content))
                    throw new StubException($"The project template already makes the Docker kit's {file}.");
        }

        // Nothing is replaced unless asked - the same rule a single file follows.
        if (!force)
        {
            // This runs after the Docker files are added, so they are checked too. Files the auth
            // kit makes later are governed by the force flag passed to it instead.
            var clash = files.Keys.Where(r => File.Exists(Path.Combine(dir, r))).OrderBy(r => r, StringComparer.Ordinal).ToList();
            if (clash.Count > 0)
                throw new StubException($"{Display(raw)} already has {string.Join(", ", clash)}. Use --force to replace {(clash.Count == 1 ? "it" : "them")}.");
        }
        if (!force && File.Exists(dir))
            throw new StubException($"{Display(raw)} is a file, not a folder.");

        var notes = new List<string>();
        // The parent is named even when its file failed to load above.
        string inside = parentConfig;
        if (inside != null)
            notes.Add("Note: this project is inside another one (" + inside + "). Its own kscript.json applies to its files.");

        // On a dry run nothing is written, yet Contents and Files still list every rendered file.
        if (!dryRun)
        {
            foreach ((string relative, string content) in files)
            {
                string target = Path.Combine(dir, relative);
                // Relative paths may hold subfolders, which are created as needed.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(target, content);
            }
        }
        var paths = new List<string>(files.Keys);

        foreach (string note in template.Notes.Count > 0 ? ProjectTemplate.RenderLines(template.Notes, vars) : Array.Empty<string>())
            notes.Add("Note: " + note.Trim());

        // A kit the template asks for afterwards - after the template's own files, so the sign-in
        // wiring below can reach them. docker went into `files` above.
        foreach (string kit in kits)
        {
            if (string.Equals(kit, "users", StringComparison.OrdinalIgnoreCase))
            {
                // Nothing is written on a dry run.
                if (!dryRun) paths.AddRange(AuthMaker.UseUserModel(dir, vars["syntax"]).Where(f => !paths.Contains(f)));
            }
            else if (string.Equals(kit, "auth", StringComparison.OrdinalIgnoreCase))
            {
                if (dryRun)
                {
                    notes.Add("Note: --dry-run leaves out the sign-in files (kscript make auth), which are made once the project is.");
                    continue;
                }
                // Built after the project's files, so they can be wired up; a --db of none means
                // users are kept in files, not a database.
                var authOptions = new Dictionary<string, string> { ["syntax"] = vars["syntax"] };
                // db is compared exactly. If db is an option with choices, it was already set to
                // the choice's spelling above.
                if (vars.TryGetValue("db", out string db) && db == "none") authOptions["users"] = "files";
                // Only files that now exist and are not yet listed are added, so Files holds no
                // duplicates.
                foreach ((string _, string f) in AuthMaker.Make(dir, authOptions, force, false).Files)
                    if (!paths.Contains(f) && File.Exists(Path.Combine(dir, f)))
                        paths.Add(f);
            }
            else throw new StubException($"The project template asks for 'make: {kit}', but only auth, users and docker can be made with a project.");
        }

        // Agents reads the finished tree. Not on a dry run: nothing was written.
        if (!dryRun && files.ContainsKey("AGENTS.md"))
            paths.AddRange(AgentDocs.Write(dir).Where(f => !paths.Contains(f)));

        // Files is sorted ordinally. Contents holds only the template's and Docker's rendered
        // files, not those written by the users, auth or agent steps.
        return new ProjectResult
        {
            Directory = dir,
            DisplayDirectory = raw,
            Name = kebab,
            Files = paths.OrderBy(k => k, StringComparer.Ordinal).ToList(),
            Contents = files,
            Note = notes.Count == 0 ? null : string.Join("\n", notes),
            Template = template,
            Next = template.RenderNext(vars)
        };
    }

    /// <summary>How the project's folder is shown in output.</summary>
    private static string Display(string raw) => raw == "." ? "This folder" : raw;
}
