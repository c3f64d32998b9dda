/*
 * Stamps templates out into files. Make resolves the template, with a project's _templates copy
 * taking the place of a built-in. It then checks the name, builds the placeholder values, applies
 * the header's defaults and checks, and prepares components against their model. Next it picks and
 * cleans the output path, renders and formats the content, refuses any path outside the root, and
 * writes only when the request is neither a dry run nor rendering. MakeAll plans a model and its
 * companions as dry runs, refuses shared paths, then writes them all and restores the earlier
 * state if any write fails. Helpers here also publish templates, add a missing default layout and
 * validate option values.
 */
using System.Globalization;
using KScript.Data;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Scaffolding;

public static partial class Scaffolder
{
    public const string TemplatesFolder = "_templates";

    /// <summary>
    /// MakeDefaultLayoutIfMissing looks for this name in a page's output to decide whether to write
    /// a layout, and writes the layout to this path.
    /// </summary>
    public const string DefaultLayout = "_layout.html";

    /// <summary>
    /// Maps a declaration keyword to the generator that makes it. "fn" goes to the module
    /// generator, and every other key maps to the generator of the same name.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DeclarationGenerators =
        new Dictionary<string, string>
        {
            ["fn"] = "module",
            ["const"] = "const",
            ["enum"] = "enum",
            ["type"] = "type",
            ["model"] = "model",
            ["error"] = "error",
            ["job"] = "job",
            ["event"] = "event"
        };

    /// <summary>
    /// The source of the {timestamp} placeholder. It can be replaced to make generated names
    /// repeatable.
    /// </summary>
    internal static Func<DateTime> Clock { get; set; } = Now;

    /// <summary>Every template, with a project's own files in _templates layered over the built-ins.</summary>
    public static IReadOnlyList<StubInfo> ListTemplates(string root)
    {
        // ListTemplates reads the project folder on every call, while the built-ins come from the
        // cache.
        var builtIns = BuiltInTemplates();
        var project = ProjectTemplates(root);

        var templates = new List<StubInfo>();
        foreach (var builtIn in builtIns)
        {
            // A project template overrides the built-in of the same type regardless of case. The
            // built-in's description is kept when the override's header has none.
            var overridden = project.FirstOrDefault(p => string.Equals(p.Type, builtIn.Type, StringComparison.OrdinalIgnoreCase));
            templates.Add(overridden == null
                ? builtIn
                : new StubInfo
                {
                    Type = overridden.Type,
                    Description = overridden.Description ?? builtIn.Description,
                    FilePath = overridden.FilePath,
                    FileName = overridden.FileName,
                    Source = overridden.Source,
                    OverridesBuiltIn = true
                });
        }

        // Project types with no built-in counterpart follow the built-ins, sorted by type without
        // regard to case.
        templates.AddRange(project.Where(p => !builtIns.Any(b => string.Equals(b.Type, p.Type, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Type, StringComparer.OrdinalIgnoreCase));
        return templates;
    }

    public static StubInfo FindTemplate(string root, string type)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            throw new StubException("Say what to make, e.g. kscript make component Hero.");
        }

        // The alias is resolved first, so "md" finds the markdown template.
        var wanted = Aliases.TryGetValue(type, out var canonical) ? canonical : type;

        // Re-read the list for every lookup: quick while templates are embedded resources, and it
        // guarantees a file added to _templates is used the moment it exists.
        var templates = ListTemplates(root);
        var found = templates.FirstOrDefault(t => string.Equals(t.Type, wanted, StringComparison.OrdinalIgnoreCase));
        if (found != null)
        {
            return found;
        }

        var available = string.Join(", ", templates.Select(t => t.Type));
        throw new StubException($"There is no '{type}' template. Available: {available}. " +
                                $"Add your own as {TemplatesFolder}/{type}.html (or any extension).");
    }

    /// <summary>
    /// Stamps a template out: reads it, fills in {placeholders}, and writes the result under
    /// the project directory. Refuses to overwrite an existing file unless told to.
    /// </summary>
    public static MakeResult Make(MakeRequest request)
    {
        // An empty root means the current directory, and every later path is measured from this
        // full path.
        var root = Path.GetFullPath(string.IsNullOrEmpty(request.Root) ? "." : request.Root);
        var template = FindTemplate(root, request.Type);

        // Trims the name, turns backslashes into slashes and drops slashes at either end, so "
        // \blog\post/ " becomes "blog/post".
        var name = (request.Name ?? "").Trim().Replace('\\', '/').Trim('/');
        if (name.Length == 0)
        {
            throw new StubException($"Give the {template.Type} a name, e.g. kscript make {template.Type} {Example(template.Type)}.");
        }

        // Refuses ".." and "." segments, empty segments such as "a//b", rooted paths and any
        // colon, such as a drive letter, before the name reaches a path.
        if (name.Split('/').Any(s => s == ".." || s == "." || s.Length == 0) || Path.IsPathRooted(name) || name.Contains(':'))
        {
            throw new StubException($"'{request.Name}' is not a valid name. Use letters, digits, - and _, with / for folders (e.g. blog/first-post).");
        }

        // This may be null when no project file is found. Values and PrepareComponent then fall
        // back to defaults.
        var project = ProjectConfig.FindAndLoad(root);
        var values = Values(template, name, request.Options, project);
        var (header, body) = SplitHeader(template.Source, template.FileName);

        // A template whose header has adds-to is refused here unless the request is only
        // rendering.
        if (header.ContainsKey("adds-to") && !request.Rendering)
        {
            throw new StubException(
                $"kscript make {template.Type} adds to a file rather than making one; run it as kscript make {template.Type} {Example(template.Type)}.");
        }

        // For a built-in controller given --model, the value must be an identifier starting with
        // an uppercase letter. A bare flag, which arrives as "true", is refused.
        if (string.Equals(template.Type, "controller", StringComparison.OrdinalIgnoreCase) && template.BuiltIn
            && StubTemplate.IsSet(values.GetValueOrDefault("model")))
        {
            var asked = values["model"].Trim();
            if (asked == "true" || !Lexer.IsIdentStart(asked[0]) || !asked.All(Lexer.IsIdentChar) || !char.IsUpper(asked[0]))
            {
                throw new StubException("--model needs the name of a model, such as Post.");
            }

            values["model"] = asked;
            // TryAdd keeps an explicit --resource. Otherwise a model controller becomes a resource
            // controller, which ApplyDefaults then fills with every action.
            values.TryAdd("resource", "true");
        }

        // Defaults only fill keys that are not set yet. CheckOptions then looks only at options
        // the user gave (plus the name), so header defaults themselves are not checked.
        ApplyDefaults(header, values);
        CheckOptions(header, values, request.Options, root);

        if (string.Equals(template.Type, "component", StringComparison.OrdinalIgnoreCase))
        {
            CheckComponentName(values["kebab"], request.Name);
            // Only component templates whose file is a code file need the record and model
            // preparation. Markup component templates skip it.
            if (MarkupParser.IsCodePath(template.FileName))
            {
                PrepareComponent(root, project, request, values);
            }
        }
        else if (values["kebab"].Length == 0)
        {
            // Every other type needs a non-empty kebab spelling, because it becomes the file name.
            throw new StubException($"'{request.Name}' has no letters or digits to make a file name from.");
        }

        // `base: project` writes relative to the project root, even when run from a subfolder.
        if (header.TryGetValue("base", out var baseKind) && string.Equals(baseKind.Trim(), "project", StringComparison.OrdinalIgnoreCase))
        {
            // The project is looked up again from root, so base: project writes at the project's
            // own folder even when the command runs in a subfolder.
            var projectConfig = ProjectConfig.FindAndLoad(root);
            if (projectConfig != null)
            {
                root = projectConfig.Directory;
            }
        }

        // The output path comes from request.To if set, otherwise from the header's to: rendered
        // with the values. Failing both, it is dir, kebab and the template's extension, so
        // "blog/First Post" with page.html gives something like "blog/first-post.html".
        var relative = request.To ?? (header.TryGetValue("to", out var to)
            ? StubTemplate.Render(to, values).Trim()
            : values["dir"] + values["kebab"] + Path.GetExtension(template.FileName));
        // Removes leading slashes and every "./" segment, so "./a/./b.html" becomes "a/b.html".
        relative = System.Text.RegularExpressions.Regex.Replace(
            relative.Replace('\\', '/').TrimStart('/'), @"(^|/)(\./)+", "$1");
        // So a template can link to the layout once, regardless of how deep the page folder is.
        values["up"] = string.Concat(Enumerable.Repeat("../", relative.Count(ch => ch == '/')));

        var content = StubTemplate.Render(body, values);
        if (content.EndsWith("\n\n", StringComparison.Ordinal))
        {
            // Collapses any run of trailing blank lines to a single final newline.
            content = content.TrimEnd('\n') + "\n";
        }

        (relative, content) = ScriptFormat.Apply(
            template.FileName, relative, content, values["syntax"],
            Language.Formatting.FormatOptions.From(ProjectConfig.FindAndLoad(root)));

        var fullPath = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops a sibling such as "/site-old" from passing as inside
        // "/site". The comparison is case-sensitive only on Linux.
        var rootWithSlash = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootWithSlash, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
            throw new StubException($"The {template.Type} template would write outside the project folder ({relative}).");
        }

        // Recorded even for dry runs and rendering, because MakeAll uses it to choose between
        // creating and replacing each file and to decide what to restore.
        var overwrote = File.Exists(fullPath);
        // Force and Rendering both skip this refusal, and a dry run without Force still reports
        // the conflict.
        if (overwrote && !request.Force && !request.Rendering)
        {
            throw new StubException($"{relative} already exists. Use --force to replace it.");
        }

        var hint = header.TryGetValue("hint", out var hintTemplate) ? StubTemplate.Render(hintTemplate, values).Trim() : null;

        if (!request.DryRun && !request.Rendering)
        {
            // The folders are created before the write, so deep output paths need no existing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            File.WriteAllText(fullPath, content);
        }

        return new MakeResult { RelativePath = relative, FullPath = fullPath, Content = content, Hint = hint, Template = template, Overwrote = overwrote };
    }

    /// <summary>The files a model can be made with: --component, --policy, --controller, --seeder, or --all.</summary>
    public static readonly string[] ModelCompanions = { "component", "policy", "controller", "seeder" };

    /// <summary>True when the model generator will also make its migration (--all, --migration).</summary>
    public static bool WantsMigration(MakeRequest request) =>
        FindTemplate(request.Root, request.Type).Type == "model"
        && (StubTemplate.IsSet(request.Options.GetValueOrDefault("migration"))
            || StubTemplate.IsSet(request.Options.GetValueOrDefault("all")));

    public static IReadOnlyList<MakeResult> MakeAll(MakeRequest request)
    {
        // The companions keep the request's syntax, plus whatever they are given here.
        Dictionary<string, string> Options(params (string Name, string Value)[] extra)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (request.Options.TryGetValue("syntax", out var syntax))
            {
                options["syntax"] = syntax;
            }

            foreach (var (name, value) in extra)
            {
                options[name] = value;
            }

            return options;
        }

        var all = StubTemplate.IsSet(request.Options.GetValueOrDefault("all"));
        // Only the model type has companions. With --all every companion is chosen, otherwise only
        // those named by their own flag.
        var companions = FindTemplate(request.Root, request.Type).Type != "model" ? new List<string>()
            : ModelCompanions.Where(c => all || StubTemplate.IsSet(request.Options.GetValueOrDefault(c))).ToList();

        if (companions.Count == 0)
        {
            // With no companions the request is an ordinary single Make, so its DryRun and Force
            // apply directly.
            return new[] { Make(request) };
        }

        // The model is planned as a dry run, so nothing is written yet. Its planned content lets a
        // component companion read the model before the model file exists.
        var model = Make(new MakeRequest
        {
            Type = request.Type, Name = request.Name, Root = request.Root,
            To = request.To, Options = request.Options, Force = request.Force, DryRun = true
        });
        // The type name is the Pascal spelling of the last name segment, so "shop/order-item"
        // gives the Pascal form of "order-item".
        var typeName = StubNames.Pascal(request.Name.Replace('\\', '/').Split('/').Last());

        var files = new List<MakeResult> { model };
        foreach (var companion in companions)
        {
            // The component keeps the original name and gets the planned model. The policy takes
            // the type name, and the controller takes the kebab spelling of the model's table name
            // with --model set. The remaining companion, seeder, takes the table name.
            var file = companion switch
            {
                "component" => Make(new MakeRequest
                {
                    Type = "component", Name = request.Name, Root = request.Root,
                    Force = request.Force, DryRun = true, PlannedModel = model, Options = Options()
                }),
                "policy" => Make(new MakeRequest
                {
                    Type = "policy", Name = typeName, Root = request.Root, Force = request.Force, DryRun = true,
                    Options = Options()
                }),
                "controller" => Make(new MakeRequest
                {
                    Type = "controller", Name = StubNames.Kebab(ModelInfo.TableName(typeName)), Root = request.Root,
                    Force = request.Force, DryRun = true, Options = Options(("model", typeName))
                }),
                _ => Make(new MakeRequest
                {
                    Type = "seeder", Name = ModelInfo.TableName(typeName), Root = request.Root, Force = request.Force, DryRun = true,
                    Options = Options(("model", typeName))
                })
            };

            files.Add(file);
        }

        var paths = files.Select(f => f.FullPath).ToList();
        // If two planned files resolve to the same full path, everything is refused before any
        // file is touched. The comparison ignores case except on Linux.
        if (paths.Distinct(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase).Count() != paths.Count)
        {
            throw new StubException("Two of the templates point to the same file. Set separate output paths.");
        }

        if (!request.DryRun)
        {
            // Keeps the current bytes of each file that will be replaced, in the same order as
            // files, so a failure can put them back.
            var replaced = files.Select(file => file.Overwrote ? File.ReadAllBytes(file.FullPath) : null).ToArray();
            var written = 0;
            try
            {
                foreach (var file in files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath)!);
                    // CreateNew fails if a file appeared at a path that was free during planning,
                    // instead of overwriting it silently.
                    using var stream = new FileStream(file.FullPath, file.Overwrote ? FileMode.Create : FileMode.CreateNew);
                    // The count rises only after the file has been opened. So the rollback also
                    // covers a file that was opened but only partly written, and skips the one
                    // that failed to open.
                    written++;
                    using var writer = new StreamWriter(stream);
                    writer.Write(file.Content);
                }
            }
            catch
            {
                // Undoes the writes in reverse order. New files are deleted and replaced files get
                // their old bytes back. The original exception is then rethrown.
                for (var index = written - 1; index >= 0; index--)
                {
                    if (replaced[index] == null)
                    {
                        File.Delete(files[index].FullPath);
                    }
                    else
                    {
                        File.WriteAllBytes(files[index].FullPath, replaced[index]!);
                    }
                }

                throw;
            }
        }

        return files;
    }

    /// <summary>
    /// Works out what a component is being written for: which record it takes, the options behind
    /// it, and the shape of the file. Run before anything is written, so a refused name or a missing
    /// model never leaves a half-made component behind.
    /// </summary>
    private static void PrepareComponent(
        string root, ProjectConfig? project, MakeRequest request, Dictionary<string, string> values)
    {
        // Options may be given as a flag (`--live`, `--required`), with a value, or not at all.
        bool Set(string value) => StubTemplate.IsSet(value);
        // Reads a list given as "title, body" or "[title,body]" into trimmed names, skipping empty
        // entries.
        string[] Names(string value) => (value ?? "").Trim().TrimStart('[').TrimEnd(']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var model = values.GetValueOrDefault("model");
        var modelUpdate = values.GetValueOrDefault("model_update");
        var fields = values.GetValueOrDefault("fields");
        var autosave = values.GetValueOrDefault("autosave");
        // A bare --model flag arrives as "true" and is refused along with any non-identifier.
        // --model-update below follows the same rule.
        if (Set(model) && (!IsIdentifier(model) || model == "true"))
        {
            throw new StubException("--model needs the name of an existing model, such as Note.");
        }

        if (Set(modelUpdate) && (!IsIdentifier(modelUpdate) || modelUpdate == "true"))
        {
            throw new StubException("--model-update needs a binding name, such as edit_note.");
        }

        // --autosave needs --model-update. Its value must be the bare flag or a non-negative
        // duration whose milliseconds fit an int.
        if (Set(autosave) && (!Set(modelUpdate) || (!string.Equals(autosave, "true", StringComparison.OrdinalIgnoreCase)
            && (!Duration.TrySeconds(autosave, out var seconds) || seconds < 0 || seconds * 1000 > int.MaxValue))))
        {
            throw new StubException("Use --autosave with --model-update. Give a delay such as 500ms, or use the flag by itself.");
        }

        // A model update route names the record it may send and the fields it may change. A
        // component rendering that form can only use those fields; otherwise its resulting page
        // would submit to the model route and fail validation at runtime.
        if (Set(modelUpdate))
        {
            // When the route is found, its model attribute wins. A different --model is refused,
            // and a matching one is replaced by the route's spelling.
            var route = FindModelBinding(root, project, modelUpdate);
            if (route != null)
            {
                var boundModel = route.GetAttributeValue("model")?.Trim();
                if (Set(model) && !string.Equals(model, boundModel, StringComparison.OrdinalIgnoreCase))
                {
                    throw new StubException($"ModelUpdate '{modelUpdate}' uses {boundModel}. Use --model {boundModel} or omit --model.");
                }
                model = boundModel;

                // If no --fields were given, the route's list is used. Otherwise the first given
                // field missing from the route's list is reported.
                var allowed = route.GetAttributeValue("fields");
                if (!Set(fields))
                {
                    fields = allowed;
                }
                else if (Names(fields).Except(Names(allowed), StringComparer.Ordinal).FirstOrDefault() is { } outside)
                {
                    throw new StubException($"ModelUpdate '{modelUpdate}' does not allow editing '{outside}'. Choose one of {string.Join(", ", Names(allowed))}.");
                }
            }

            // Whether or not the route was found, a model update component must end up with at
            // least one field.
            if (!Set(fields) || fields == "true" || Names(fields).Length == 0)
            {
                throw new StubException(
                    $"Provide --fields title,body or declare the fields on the '{modelUpdate}' ModelUpdate route.");
            }
        }

        var fieldNames = Set(fields) ? Names(fields) : Array.Empty<string>();
        // Every field must be an identifier, and fields only make sense with --model or
        // --model-update.
        if (fields == "true" || fieldNames.Any(field => !IsIdentifier(field)) || (fieldNames.Length > 0 && !Set(model) && !Set(modelUpdate)))
        {
            throw new StubException("Use --fields title,body with --model or --model-update.");
        }
        // Duplicates are dropped with an ordinal comparison, so "title,title" becomes "title".
        values["fields"] = string.Join(",", fieldNames.Distinct(StringComparer.Ordinal));
        // These are starting values. A known model later replaces the key, and a name clash
        // replaces the suffix.
        values["model_key"] = "id";
        values["component_suffix"] = "";

        // Somewhere a record comes from: a model, or a model update route that a page supplies it to.
        values["record_input"] = Set(model) || Set(modelUpdate) || request.PlannedModel != null ? "true" : "false";

        var surface = values.GetValueOrDefault("for");
        var inject = values.GetValueOrDefault("inject");
        if (Set(surface))
        {
            // The surface is lowercased before use, so "Window" matches the switch below.
            surface = surface.Trim().ToLowerInvariant();
            values["for"] = surface;

            if (Set(modelUpdate) || Set(autosave) || Set(values.GetValueOrDefault("live")))
            {
                throw new StubException($"--live, --model-update and --autosave are for pages. Leave them out with --for {surface}.");
            }

            if (Set(inject))
            {
                throw new StubException(
                    $"In {ComponentScript.SurfacePhrase(surface)} there is no route to take a record from, so the caller passes it. Leave out --inject.");
            }

            values["surface_phrase"] = ComponentScript.SurfacePhrase(surface);
        }

        // Where the generator puts the component for the chosen surface (see paths.components). For
        // pages and partials it is the project's component folder; windows, documents and scripts
        // each have their own, so a component only ever sits under the code that runs it.
        var surfaceDir = surface switch
        {
            "window" => values.GetValueOrDefault("paths.windows") ?? ".",
            "document" => values.GetValueOrDefault("paths.documents") ?? "documents",
            "terminal" => values.GetValueOrDefault("paths.scripts") ?? "scripts",
            _ => null
        };
        // The default goes to paths.components. A window, document or terminal surface instead
        // gets a components folder under its own path, so a scripts path of "scripts" gives
        // "scripts/components".
        values["component_dir"] = surfaceDir == null ? values["paths.components"] : surfaceDir.TrimEnd('/', '\\') + "/components";

        if (Set(inject) && !Set(model) && !Set(modelUpdate))
        {
            throw new StubException("--inject takes the route's record, so it needs --model, e.g. --model Post --inject.");
        }

        // A bare --inject is allowed, and any other value must be an identifier naming an ability.
        if (Set(inject) && inject != "true" && !IsIdentifier(inject))
        {
            throw new StubException("--inject takes an ability such as read or update, e.g. --inject update.");
        }

        var props = Names(values.GetValueOrDefault("props"));
        // Each prop must turn into an identifier through Var, and no two props may map to the same
        // variable, so a repeated name is refused.
        if (props.Any(prop => prop == "true" || !IsIdentifier(StubNames.Var(prop))) || props.Select(StubNames.Var).Distinct(StringComparer.Ordinal).Count() != props.Length)
        {
            throw new StubException("Use distinct inputs with --props, e.g. title,sub-title.");
        }
        values["props"] = string.Join(",", props);

        // Every prop becomes a string input, giving for example "title: string, sub_title: string"
        // if Var gives those spellings.
        var construct = props.Select(prop => StubNames.Var(prop) + ": string").ToList();
        values["construct"] = string.Join(", ", construct);
        values["call_inputs"] = string.Join(", ", props.Select(prop => StubNames.Var(prop) + ": …"));

        // Without a model, a component that needs no record stops here. One that does get a record
        // takes it untyped as "record".
        if (!Set(model) && request.PlannedModel == null)
        {
            if (!Set(values["record_input"]))
            {
                return;
            }

            // A component that handles a record without a known model takes it from whoever
            // renders it, as a plain record.
            values["record_tag"] = values["record_var"] = "record";
            values["pass_record"] = "true";
            values["construct"] = string.Join(", ", construct.Prepend("record: any"));
            return;
        }

        // Find the model among the project's model files, and in the models folder when the
        // project does not already cover it.
        var modelsFolder = Path.Combine(root, values["paths.models"]);
        var planned = request.PlannedModel;
        var declared = project?.ModelFiles();
        var sources = declared ?? Enumerable.Empty<string>();
        // The models folder is searched in addition to the project's model files when there is no
        // project, or when the project lives in a different folder from root.
        if (Directory.Exists(modelsFolder) && (project == null || project.Directory != root))
        {
            sources = sources.Concat(Directory.EnumerateFiles(modelsFolder, "*", SearchOption.AllDirectories)
                .Where(ScriptFiles.IsScript));
        }

        // A model planned by MakeAll is taken as is, without searching the sources.
        var modelPath = planned?.FullPath ?? ProjectConfig.ModelFileFor(sources, model);
        if (modelPath == null)
        {
            throw new StubException($"Model '{model}' was not found. Create it with kscript make model {model} --component.");
        }

        // The model's own declaration names the record, its type and its key. (It may also be the
        // model being made right now, which has no file yet - its planned content stands in for it.)
        var modelElement = ReadScript(planned?.Content ?? File.ReadAllText(modelPath), modelPath)
            .DescendantElements()
            .FirstOrDefault(e => e.Name is "model" or "Model" or "KScript.Model"
                                 && (planned != null || string.Equals(e.GetAttributeValue("name")?.Trim(), model, StringComparison.OrdinalIgnoreCase)));
        if (modelElement == null)
        {
            throw new StubException($"No model named '{model ?? values["pascal"]}' is declared in {modelPath}.");
        }
        var typeName = modelElement.GetAttributeValue("name").Trim();
        values["model_type"] = typeName;
        // A component named like its model, such as "Post" for model Post, gets a "Component"
        // suffix so the two names stay distinct.
        if (values["pascal"] == typeName)
        {
            // Keep the component distinct from the record instead of shadowing the thing it should carry.
            values["component_suffix"] = "Component";
        }
        values["model_key"] = ModelInfo.KeyOf(modelElement.GetAttributeValue("key"));

        var recordVar = StubNames.Snake(typeName);
        // Props may not reuse the record's variable name, which the model already supplies.
        if (props.Any(prop => StubNames.Var(prop) == recordVar))
        {
            throw new StubException($"A {typeName} component already takes {recordVar}. Leave it out of --props.");
        }
        values["record_var"] = recordVar;
        values["record_tag"] = recordVar.Replace('_', '-');

        // A bare --inject asks for read access.
        var ability = !Set(inject) ? null
            : inject == "true" ? "read"
            : inject;
        values["pass_record"] = ability == null ? "true" : "false";
        // The record input goes first, for example "post: Post = @inject(can: read), title:
        // string".
        construct.Insert(0, recordVar + ": " + typeName + (ability == null ? string.Empty : " = @inject(can: " + ability + ")"));
        values["construct"] = string.Join(", ", construct);
        values["call_inputs"] = string.Join(", ", props.Select(prop => StubNames.Var(prop) + ": …").Prepend(recordVar + ": $" + recordVar));

        // A path from the generated file to the model's declaration, so the component's import
        // keeps pointing at the model wherever the component is written. Forward slashes: the path
        // is used inside a quoted string, where a backslash would mean an escape.
        var componentDir = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(root, request.To ?? Path.Combine(values["component_dir"], values["kebab"] + ".kscript"))))!;
        // Besides using forward slashes, double quotes are escaped, because the path is placed
        // inside a quoted string.
        values["model_path"] = Path.GetRelativePath(componentDir, modelPath).Replace('\\', '/').Replace("\"", "\\\"");
    }

    private static MarkupDocument ReadScript(string source, string path) =>
        MarkupParser.Parse(new SourceText(source), DocumentKind.Script, path);

    /// <summary>
    /// The route that declares a ModelUpdate. From the project block when there is one, from the
    /// conventional route files otherwise.
    /// </summary>
    private static MarkupElement? FindModelBinding(string root, ProjectConfig? project, string binding)
    {
        // The files searched are the project's declared route files, or otherwise each default
        // route name combined with each script extension.
        var files = project?.Http.Routes?.Select(r => Path.Combine(project.Directory, r.File))
            ?? HttpSettings.DefaultRouteNames.SelectMany(name =>
                ScriptFiles.Extensions.Select(ext => Path.Combine(root, name + ext)));

        foreach (var path in files.Where(File.Exists))
        {
            var document = ReadScript(File.ReadAllText(path), path);
            // The first ModelUpdate element whose trimmed name equals the binding exactly is
            // returned, in file order.
            var route = document.DescendantElements().FirstOrDefault(e =>
                e.Name is "ModelUpdate" or "KScript.ModelUpdate"
                && e.GetAttributeValue("name")?.Trim() == binding);
            if (route != null)
            {
                return route;
            }
        }

        return null;
    }

    /// <summary>`defaults:` applies a value only when the user did not choose one themselves.</summary>
    private static void ApplyDefaults(Dictionary<string, string> header, Dictionary<string, string> values)
    {
        // A resource controller gets every resource action unless --actions chose some.
        if (StubTemplate.IsSet(values.GetValueOrDefault("resource")) && !values.ContainsKey("actions"))
        {
            // Only applies when actions is not already set, so --actions narrows the list.
            values["actions"] = "index, show, store, update, destroy";
        }

        if (!header.TryGetValue("defaults", out var defaults))
        {
            return;
        }

        // Reads "a=1; b=2" into pairs. Entries without "=", or starting with it, are skipped, and
        // values already present are kept.
        foreach (var pair in defaults.Split(';'))
        {
            var equals = pair.IndexOf('=');
            if (equals > 0)
            {
                var name = pair.Substring(0, equals).Trim();
                if (!values.ContainsKey(name))
                {
                    values[name] = pair.Substring(equals + 1).Trim();
                }
            }
        }
    }

    /// <summary>
    /// `checks:` refuses --option values that could not be written that way, so a template never
    /// renders a file that will not parse. Only options that were given are checked.
    /// </summary>
    internal static void CheckOptions(
        Dictionary<string, string> header, Dictionary<string, string> values,
        IReadOnlyDictionary<string, string>? given, string root)
    {
        if (!header.TryGetValue("checks", out var checks))
        {
            return;
        }

        // Each entry is name=kind, for example "status=status; name=names". Entries with no name
        // are skipped.
        foreach (var pair in checks.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }

            var name = pair.Substring(0, equals).Trim();
            var kind = pair.Substring(equals + 1).Trim();
            var isName = name == "name";
            // The name is always checked. An option is checked only when the user gave it, whether
            // spelled with dashes or underscores.
            if (!isName && (given == null || !given.Keys.Any(k => string.Equals(k.Replace('-', '_'), name, StringComparison.OrdinalIgnoreCase))))
            {
                continue;
            }

            var raw = (values.GetValueOrDefault(name) ?? "").Trim();
            var flag = isName ? "The name" : "--" + name.Replace('_', '-');
            // An empty value or a bare flag is refused, except for file, which OptionProblem
            // judges itself, and for empty list kinds, which mean no items.
            if (!isName && (raw.Length == 0 || raw == "true") && kind != "file")
            {
                if (kind is "fields" or "names" or "assignments" or "durations" && raw.Length == 0)
                {
                    continue;
                }

                throw new StubException($"{flag} needs a value.");
            }

            if (OptionProblem(kind, raw, root) is { } problem)
            {
                throw new StubException($"{flag} should be {problem}, not '{raw}'.");
            }
        }
    }

    private static string? OptionProblem(string kind, string value, string root)
    {
        // Splits a comma list into trimmed, non-empty items.
        string[] Items(string list) => list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (kind is "number")
        {
            // Values use the invariant culture, and NaN or infinity is refused even though they
            // parse.
            return !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                   || double.IsNaN(number) || double.IsInfinity(number)
                       ? "a number"
                       : null;
        }

        if (kind is "int")
        {
            // NumberStyles.None allows digits only, so "-1", "+3" and " 3" are all refused.
            return !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _) ? "a whole number" : null;
        }

        if (kind is "status")
        {
            // Digits only, within the HTTP status range, so "404" passes and "99" fails.
            return !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var status) || status is < 100 or > 599
                ? "an HTTP status from 100 to 599, such as 404"
                : null;
        }

        if (kind is "duration")
        {
            // Written as !(seconds >= 0), so a NaN result is refused along with negative values.
            return !Duration.TrySeconds(value, out var seconds) || !(seconds >= 0)
                ? "a length of time such as 30s or 5m"
                : null;
        }

        if (kind is "durations")
        {
            return Items(value).All(duration => Duration.TrySeconds(duration, out var seconds) && seconds >= 0)
                ? null
                : "lengths of time such as \"10s, 1m, 5m\"";
        }

        if (kind is "fields")
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var items = Items(value);
            for (var index = 0; index < items.Length; index++)
            {
                var field = items[index];
                // Each field needs a name, an optional "?", a colon and a type, so "age?: int"
                // passes and "age" fails. Names are compared after any "?" is dropped.
                var declaration = System.Text.RegularExpressions.Regex.Match(field, @"\A([A-Za-z_]\w*)\??\s*:\s*\S");
                if (!declaration.Success)
                {
                    return $"fields written as name: type, such as \"name: string, age?: int\" ('{field}' is not one)";
                }

                if (!seen.Add(declaration.Groups[1].Value))
                {
                    return $"fields with different names ('{declaration.Groups[1].Value}' is there twice)";
                }
            }

            return null;
        }

        if (kind is "names")
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var items = Items(value);
            for (var index = 0; index < items.Length; index++)
            {
                var given = items[index];
                // Names are compared by their snake spelling, so "subTitle" and "sub_title" may
                // count as the same name.
                var field = StubNames.Snake(given);
                if (field.Length == 0 || !(char.IsLetter(field[0]) || field[0] == '_'))
                {
                    return $"names that start with a letter, comma separated ('{given}' does not)";
                }
                if (!seen.Add(field))
                {
                    return $"different names ('{given}' is there twice)";
                }
            }
            return null;
        }

        if (kind is "assignments")
        {
            // Each item must look like "max_items = 10": an identifier, "=", then a value.
            return Items(value).All(item => System.Text.RegularExpressions.Regex.IsMatch(item, @"\A[A-Za-z_]\w*\s*=\s*\S"))
                ? null
                : "constants written as name = value, such as \"max_items = 10, page_size = 25\"";
        }

        // A file in the project, measured from its root, never from where the command happens to run.
        if (kind is "file")
        {
            // A bare flag is not a path. The file must exist when measured from the project root.
            return value.Length > 0 && value != "true" && File.Exists(Path.Combine(root, value))
                ? null
                : "a file in the project (there is none at that path)";
        }

        if (kind is "message")
        {
            // An empty {…} in a message names no field; {$name} in single quotes keeps the field.
            if (System.Text.RegularExpressions.Regex.IsMatch(value, @"\{\s*\}"))
            {
                // Any {} containing only spaces is refused.
                return "a message whose {…} name a field, such as 'No order {$id}' (in single quotes, so the shell leaves $id alone)";
            }

            return value.Contains('"') ? "a message without double quotes" : null;
        }

        if (kind is "locale")
        {
            // Two or three letters, then any number of "-" or "_" parts of 2 to 8 characters, so
            // "fr", "en-GB" and "zh_Hant_TW" all pass.
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[A-Za-z]{2,3}([-_][A-Za-z0-9]{2,8})*\z")
                ? null
                : "a locale such as fr or en-GB";
        }

        // Any other kind is a list of allowed values such as "get|post", matched without regard to
        // case. The refusal message is built from that list.
        var allowed = kind.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return allowed.Contains(value, StringComparer.OrdinalIgnoreCase) ? null : ProjectScaffolder.Either(allowed);
    }

    /// <summary>
    /// Writes a runnable default layout when a page or markdown pattern uses it and the project
    /// does not already have one.
    /// </summary>
    public static MakeResult? MakeDefaultLayoutIfMissing(
        string root,
        MakeResult page,
        IReadOnlyDictionary<string, string>? options,
        bool dryRun)
    {
        // The layout is only offered to page and markdown output that names the default layout and
        // has no --layout. It is skipped if a layout already exists or no layout template is
        // available.
        if (!string.Equals(page.Template.Type, "page", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(page.Template.Type, "markdown", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (options != null && options.ContainsKey("layout"))
        {
            return null;
        }

        if (!page.Content.Contains(DefaultLayout, StringComparison.Ordinal))
        {
            return null;
        }

        root = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        if (File.Exists(Path.Combine(root, DefaultLayout)))
        {
            return null;
        }

        if (!ListTemplates(root).Any(t => string.Equals(t.Type, "layout", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Only --lang is passed on to the layout. The page's other options do not apply to it.
        var options2 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (options != null && options.TryGetValue("lang", out var lang))
        {
            options2["lang"] = lang;
        }

        return Make(new MakeRequest
        {
            Type = "layout",
            Name = "layout",
            Root = root,
            Options = options2,
            DryRun = dryRun,
            To = DefaultLayout
        });
    }

    /// <summary>
    /// Copies the built-in templates into a project's _templates folder, so the stubs can be
    /// edited per project. Existing files are kept unless forced.
    /// </summary>
    public static IReadOnlyList<string> PublishTemplates(string root, bool force, IEnumerable<string>? only = null)
    {
        root = Path.GetFullPath(root);
        // Aliases are resolved, so "md" publishes the markdown template. A null or empty list
        // publishes every built-in.
        var wanted = only?.Select(o => Aliases.TryGetValue(o, out var c) ? c : o).ToList();
        var builtIns = BuiltInTemplates()
            .Where(b => wanted == null || wanted.Count == 0 || wanted.Contains(b.Type, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (wanted != null)
        {
            // Every requested type must be a built-in. A single unknown one refuses the whole
            // publish before anything is written.
            var missing = wanted.Where(w => !builtIns.Any(b => string.Equals(b.Type, w, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count > 0)
            {
                throw new StubException($"There is no built-in '{missing[0]}' template. Built in: {string.Join(", ", BuiltInTemplates().Select(b => b.Type))}.");
            }
        }

        var destination = Path.Combine(root, TemplatesFolder);
        Directory.CreateDirectory(destination);

        var written = new List<string>();
        foreach (var builtIn in builtIns)
        {
            // A template already published under another extension is replaced by the built-in's file.
            var existing = Directory.EnumerateFiles(destination)
                .FirstOrDefault(f => string.Equals(TypeOf(f), builtIn.Type, StringComparison.OrdinalIgnoreCase));

            // Without force, any existing copy of a type is kept, even one with a different
            // extension.
            if (existing != null && !force)
            {
                continue;
            }

            if (existing != null && !string.Equals(Path.GetFileName(existing), builtIn.FileName, StringComparison.OrdinalIgnoreCase))
            {
                // When forced, an existing copy under another file name is deleted first, so the
                // folder never holds two templates of one type, which ProjectTemplates would
                // refuse.
                File.Delete(existing);
            }

            File.WriteAllText(Path.Combine(destination, builtIn.FileName), builtIn.Source);
            written.Add(TemplatesFolder + "/" + builtIn.FileName);
        }

        // The returned paths are relative to the root, one for each file written.
        return written;
    }

    internal static DateTime Now() => DateTime.Now;

    /// <summary>
    /// Null or empty names are refused, and every later character must be an identifier character.
    /// </summary>
    internal static bool IsIdentifier(string name) =>
        !string.IsNullOrEmpty(name) && Lexer.IsIdentStart(name[0]) && name.All(Lexer.IsIdentChar);
}
