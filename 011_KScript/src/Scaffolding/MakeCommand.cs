/*
 * Implements kscript make by parsing the arguments into positional names, a set of switches and a
 * case-insensitive options dictionary, then choosing a branch by the first name. The branches are
 * project, provider-keys, docker, the help and list printers, templates, auth, route, and any
 * other template type handled through Scaffolder. Each branch reports through CliOutput and
 * returns an exit code: 0 on success, a usage failure from CliFail, 2 for project-config or stub
 * errors, and 1 for IO or access errors. Questions are asked only when the prompt from the
 * swappable Prompts factory is interactive. The help printers share Command for colouring and
 * Grouped for ordering templates by category.
 */
using System.Text.RegularExpressions;
using KScript.Data;
using KScript.Databases;
using KScript.Output;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax.Text;
namespace KScript.Scaffolding;

/// <summary>The kscript make command: kscript make &lt;type&gt; &lt;name&gt;.</summary>
public static class MakeCommand
{
    /// <summary>Makes the prompt a command asks its questions with; tests replace it.</summary>
    public static Func<TextWriter, CliPrompt> Prompts { get; set; } = writer => new CliPrompt(
        new CliOutput(writer), interactive: writer == Console.Out && !Console.IsInputRedirected && !Console.IsOutputRedirected);

    /// <summary>
    /// Returns the process exit code. "-h" and "-n" are recognised anywhere. A word that does not
    /// start with "--", including a single-dash word such as "-x", or a bare "--", counts as a
    /// name.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        var noInteraction = false;
        var names = new List<string>();
        // Indexes of the args that became names, so TooManyNames can repeat every other arg,
        // meaning the flags and the words they took as values, in their original order.
        var positionalAt = new HashSet<int>();
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? dir = null;
        var force = false;
        var dryRun = false;
        var help = false;

        // After `project`, the on/off flags of the built-in project templates only take a yes or no word
        // as their value. Everywhere else a flag takes the next word, and a flag with no value is on.
        var firstPositional = args.FirstOrDefault(x => !x.StartsWith('-'));
        var project = firstPositional != null && string.Equals(firstPositional, "project", StringComparison.OrdinalIgnoreCase);
        // For any other type the set is empty, so the yes/no restriction below never applies and
        // every flag may take the next word.
        var projectFlags = project ? ProjectFlags() : [];

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg is "-h" or "--help") { help = true; continue; }
            if (arg is "-n" or "--no-interaction") { noInteraction = true; continue; }
            // The index is recorded so this word is left out when the flags are repeated in a
            // too-many-names hint.
            if (!arg.StartsWith("--", StringComparison.Ordinal) || arg.Length == 2) { names.Add(arg); positionalAt.Add(i); continue; }

            // A non-null reply from CliFlags.Retired ends the run, with that reply as the usage
            // message.
            var reply = CliFlags.Retired("make", arg);
            if (reply != null) return Fail(error, reply);

            var name = arg[2..];
            string? value = null;
            var equals = name.IndexOf('=');
            // --key=value splits at the first '=', so --title=a=b gives key title and value "a=b".
            // --title= gives an empty value.
            if (equals >= 0) { value = name[(equals + 1)..]; name = name[..equals]; }
            // Keys are matched lowercased. --force and --dry-run ignore any value after '=', so
            // --force=false still turns force on.
            switch (name.ToLowerInvariant())
            {
                case "force": force = true; continue;
                case "dry-run": dryRun = true; continue;
                case "dir":
                    // Without '=', the next arg is consumed as the folder whatever it looks like.
                    // At the end of the args, or with --dir=, the value is null or empty and the
                    // run fails.
                    value ??= ++i < args.Length ? args[i] : null;
                    if (string.IsNullOrEmpty(value)) return Fail(error, "--dir needs a folder, e.g. --dir \"Example Sites/team\"");
                    dir = value;
                    continue;
                default:
                    // Only the bare form counts here: --no-desktop=yes keeps the key "no-desktop".
                    // "--no-" alone is too short and falls through to become an option named
                    // "no-".
                    if (value == null && name.StartsWith("no-", StringComparison.OrdinalIgnoreCase) && name.Length > 3)
                    {
                        // --no-x turns the option x off.
                        options[name[3..]] = "false";
                        continue;
                    }
                    // Worked cases: --port 3000 gives port=3000. In a project run, --desktop no
                    // gives desktop=false, while --desktop my-site gives desktop=true and leaves
                    // my-site as the folder name. --api followed by --force gives api=true.
                    if (value == null)
                    {
                        // The next word is the flag's value, unless it is another flag; a project template's
                        // on/off flag takes it only when it is a yes or no word.
                        var valueNext = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                                        && args[i + 1] is not ("-n" or "-h")
                                        && (!projectFlags.Contains(name) || FlagText.IsNo(args[i + 1]) || FlagText.IsYes(args[i + 1]));
                        value = valueNext ? args[++i] : "true";
                        // FlagText.Read turns a yes or no word into a bool. Any other value, such
                        // as the "true" set above, is kept as it is. Values given with '=' skip
                        // this step.
                        if (projectFlags.Contains(name) && FlagText.Read(value) is { } said) value = said ? "true" : "false";
                    }
                    // The dictionary ignores case and is overwritten, so the last of --Port 1
                    // --port 2 wins with "2".
                    options[name] = value;
                    break;
            }
        }

        try
        {
            // Null when no name was given. The later branches then fall to the general help
            // listing.
            var type = names.Count > 0 ? names[0] : null;
            if (string.Equals(type, "project", StringComparison.OrdinalIgnoreCase))
            {
                // The folder is checked before the help, because the project help looks up
                // templates relative to it. Here --dir is the parent folder of the new project,
                // not a project to search for.
                if (dir != null && !Directory.Exists(dir)) return Fail(error, $"The folder '{dir}' does not exist.");
                // The help reads --template or --bare from the options, so it can show that
                // template's own options.
                if (help) { PrintProjectHelp(dir ?? ".", options, output); return 0; }
                if (names.Count > 2) return Fail(error, $"Unexpected '{names[2]}'. Put names with spaces in quotes.");
                var name = names.Count > 1 ? names[1] : null;

                // kscript make project with no options asks every question at a terminal; with options given,
                // it asks nothing.
                if (options.Count == 0 && !noInteraction)
                {
                    // By default the prompt is interactive only when output is Console.Out and
                    // neither input nor output is redirected.
                    var chosen = Prompts(output);
                    if (chosen.Interactive)
                    {
                        // The wizard is passed the name already given, which may be null. Its
                        // answers replace the name and are added to the options.
                        var answers = ProjectWizard.Ask(chosen, dir ?? ".", name);
                        name = answers.Name;
                        foreach (var answer in answers.Options) options[answer.Key] = answer.Value;
                    }
                }
                // Even after the wizard, a non-interactive prompt or -n leaves the name null when
                // none was typed on the command line.
                if (name == null) return Fail(error, "Give the project a folder name, e.g. kscript make project my-site (or . for the current folder).");
                return MakeProject(dir ?? ".", name, options, force, dryRun, output);
            }

            // Remembers whether the folder came from the project search rather than --dir. Found
            // folders make later reports show paths relative to the working folder.
            var searched = dir == null;
            dir ??= ProjectRoot();
            if (!Directory.Exists(dir)) return Fail(error, $"The folder '{dir}' does not exist.");

            if (string.Equals(type, "provider-keys", StringComparison.OrdinalIgnoreCase))
            {
                // provider-keys takes no name and no options. The usage text goes to output with
                // exit 0 for --help, and to error as a failure otherwise.
                if (help || names.Count != 1 || options.Count != 0)
                {
                    var syntax = "kscript make provider-keys: prints a new signing key for http.auth.provider, a JWKS with one private "
                               + "EC P-256 key. Put it in the OIDC_KEYS environment variable (or the one keys_env names), never in a file in the project.";
                    if (help) { output.WriteLine(syntax); return 0; }
                    return Fail(error, syntax);
                }

                // The key set is only printed; no file is written by this branch.
                output.WriteLine(Jose.NewKeySet());
                return 0;
            }
            if (string.Equals(type, "docker", StringComparison.OrdinalIgnoreCase))
            {
                if (help) { output.WriteLine("kscript make docker [--dir <project>] [--dry-run] [--force]"); output.WriteLine("Add Dockerfile, compose.yaml and .dockerignore for a Linux ARM64 or AMD64 web app."); output.WriteLine("For an unpublished KScript build: KSCRIPT_SOURCE=/path/to/kscript docker compose up --build"); return 0; }
                // --dir, --force and --dry-run are switches rather than options, so they stay
                // allowed even though options must be empty.
                if (names.Count != 1 || options.Count != 0) return Fail(error, "kscript make docker [--dir <project>] [--dry-run] [--force]");
                var cli = new CliOutput(output);
                // Each name DockerMaker returns is reported, with "Would create" in a dry run and
                // "Created" otherwise.
                foreach (var file in DockerMaker.Make(dir, force, dryRun))
                    cli.Info((dryRun ? "Would create" : "Created") + " " + cli.Style.Bold(file));
                NextSteps(cli, ["docker compose up --build", "For an unpublished KScript build: KSCRIPT_SOURCE=/path/to/kscript docker compose up --build"]);
                return 0;
            }
            // Only when no type was given. kscript make page --list has a name and goes on to the
            // other branches.
            if (options.ContainsKey("list") && names.Count == 0) { PrintDirectory(dir, output); return 0; }
            // Help for exactly one type. templates is left out and reaches the general listing
            // below. auth has its own text because it is not a template, so FindTemplate is not
            // asked for it.
            if (help && names.Count == 1 && !string.Equals(type, "templates", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(type, "auth", StringComparison.OrdinalIgnoreCase))
                {
                    output.WriteLine("kscript make auth [--passkeys] [--origin URL] [--rp-id DOMAIN] [--api] [--syntax kscript|xml] [--force] [--dry-run]");
                    output.WriteLine("--passkeys creates passwordless registration and sign-in. The origin defaults to localhost on the project's serve port. The RP ID defaults to its hostname.");
                }
                else PrintType(Scaffolder.FindTemplate(dir, type!), output);
                return 0;
            }
            // Also covers --help with extra names, such as kscript make page about --help.
            if (help || names.Count == 0) { PrintTemplates(dir, output); return 0; }

            // Copy the built-in templates to _templates/ to change what kscript make creates.
            if (string.Equals(type, "templates", StringComparison.OrdinalIgnoreCase)
                // kscript make templates project — the project template for kscript make project.
                && names.Skip(1).Any(p => string.Equals(p, "project", StringComparison.OrdinalIgnoreCase)))
            {
                // Apart from "project", the other words are the template names asked for.
                // "project" must appear once and right after templates, with at most one template
                // name. For example, templates project bare copies bare.
                var asked = names.Skip(1).Where(p => !string.Equals(p, "project", StringComparison.OrdinalIgnoreCase)).ToList();
                if (asked.Count > 1 || names.Count(p => string.Equals(p, "project", StringComparison.OrdinalIgnoreCase)) > 1
                    || !string.Equals(names[1], "project", StringComparison.OrdinalIgnoreCase))
                    return Fail(error, "Copy one project template at a time: kscript make templates project ["
                                       + string.Join("|", ProjectTemplate.BuiltInNames()) + "]");
                // A template name on the command line wins. Otherwise a bare key among the options
                // picks bare, and web is the default.
                var which = asked.Count == 1 ? asked[0] : options.ContainsKey("bare") ? "bare" : "web";
                // Null is passed when the folder was searched for, so PublishProjectTemplate
                // itself chooses between the enclosing project and the home templates folder.
                return PublishProjectTemplate(searched ? null : dir, which, options.ContainsKey("global"), force, output);
            }

            if (string.Equals(type, "templates", StringComparison.OrdinalIgnoreCase))
            {
                // The names after templates are passed as the types to copy. The result lists the
                // files actually written, and an empty list produces the "nothing to copy"
                // message.
                var copied = Scaffolder.PublishTemplates(dir, force, names.Skip(1));
                var cli = new CliOutput(output);
                if (copied.Count == 0) cli.Info("Nothing to copy: _templates/ already has those templates. Use --force to replace them.");
                foreach (var file in copied) cli.Info("Created " + cli.Style.Bold(file));
                if (copied.Count > 0) cli.Comment("  Edit them to change what kscript make creates, or add new ones (e.g. _templates/card.html for kscript make card …).");
                return 0;
            }

            if (string.Equals(type, "auth", StringComparison.OrdinalIgnoreCase))
            {
                // The auth pages take their shape from the options, so any second word is rejected
                // and the accepted options are listed.
                if (names.Count > 1) return Fail(error, $"kscript make auth takes no name (unexpected '{names[1]}'). Options: --passkeys, --origin, --rp-id, --api, --syntax, --force, --dry-run.");
                var made = AuthMaker.Make(dir, options, force, dryRun);
                var cli = new CliOutput(output);
                foreach (var (verb, path) in made.Files)
                {
                    // When the folder was found by searching and is not ".", the path is made
                    // relative to the working folder. For example, from /site/pages with root
                    // /site, routes/auth.ks shows as ../routes/auth.ks. With --dir the path is
                    // shown as returned.
                    var shown = searched && dir != "." ? Path.GetRelativePath(WorkingFolder.Current, Path.Combine(Path.GetFullPath(dir), path)).Replace('\\', '/') : path;
                    // In a dry run the verb is lowercased after "Would:", so Created becomes
                    // "Would: created".
                    cli.Info((dryRun ? "Would: " + verb.ToLowerInvariant() : verb) + " " + cli.Style.Bold(shown));
                }
                NextSteps(cli, made.Next);
                return 0;
            }

            // kscript make <type> asks for the name at a terminal; elsewhere, or with -n, it must be given.
            if (names.Count < 2)
            {
                // The template is looked up first, so the error message and the wizard use the
                // template's own Type name.
                var template = Scaffolder.FindTemplate(dir, type!);
                // With -n, Prompts is never called and chosen stays null. The pattern below then
                // fails, just as it does for a non-interactive prompt.
                var chosen = noInteraction ? null : Prompts(output);
                if (chosen is not { Interactive: true })
                    return Fail(error, $"Give the {template.Type} a name, e.g. kscript make {template.Type} {Scaffolder.Example(template.Type)}.\nAt a terminal, kscript make {template.Type} asks for it.");
                // The wizard's answer becomes the name, and the wizard is also handed the options
                // dictionary.
                names.Add(MakeWizard.Ask(chosen, template, options));
            }
            // Every arg not recorded as a name is passed, meaning flags and the values they
            // consumed, so the suggestion keeps them.
            if (names.Count > 2) return Fail(error, TooManyNames(dir, names, args.Where((_, i) => !positionalAt.Contains(i))));

            // The choice is made on the resolved template's Type rather than the typed word, so
            // any word that resolves to the route template takes this branch.
            if (string.Equals(Scaffolder.FindTemplate(dir, type!).Type, "route", StringComparison.OrdinalIgnoreCase))
            {
                var route = RouteMaker.Make(new MakeRequest { Type = "route", Name = names[1], Root = dir, Options = options, DryRun = dryRun });
                var cli = new CliOutput(output);
                foreach (var (verb, path) in route.Files)
                {
                    var shown = searched && dir != "." ? Path.GetRelativePath(WorkingFolder.Current, Path.Combine(Path.GetFullPath(dir), path)).Replace('\\', '/') : path;
                    // In a dry run, Created becomes "Would create". Any other verb is treated as
                    // starting with "Added" and keeps its tail, so "Added to" becomes "Would add
                    // to".
                    cli.Info((dryRun ? "Would " + (verb == "Created" ? "create" : "add" + verb["Added".Length..]) : verb) + " " + cli.Style.Bold(shown));
                }
                cli.NewLine();
                // Each newline in the route text gets two spaces after it, so a multi-line route
                // stays indented under the first line.
                cli.Line("  " + cli.Style.Cyan(route.Route.Replace("\n", "\n  ")));
                cli.NewLine();
                cli.Comment("  " + route.Hint);
                return 0;
            }

            // MakeAll may return several results for one request, and each is reported in turn
            // along with any default layout it needs.
            var request = new MakeRequest { Type = type, Name = names[1], Root = dir, Options = options, Force = force, DryRun = dryRun };
            foreach (var result in Scaffolder.MakeAll(request))
            {
                // The same rule as for auth, except that this result carries its own full path to
                // make relative.
                var shown = searched && dir != "." ? Path.GetRelativePath(WorkingFolder.Current, result.FullPath).Replace('\\', '/') : result.RelativePath;
                var cli = new CliOutput(output);
                // A dry run prints the whole file, noting whether it would replace an existing
                // one. A newline is added when the content lacks a final one, so the next report
                // starts on its own line.
                if (dryRun)
                {
                    cli.Info("Would create " + cli.Style.Bold(shown) + (result.Overwrote ? " (replacing it)" : "") + ":");
                    output.WriteLine();
                    output.Write(result.Content);
                    if (!result.Content.EndsWith('\n')) output.WriteLine();
                }
                else cli.Info((result.Overwrote ? "Replaced" : "Created") + " " + cli.Style.Bold(shown)
                    + (result.Template.BuiltIn ? "" : $" (from _templates/{Path.GetFileName(result.Template.FilePath)})"));

                // Null when no layout was made: for example, the result uses no default layout, or
                // the layout already exists.
                var created = Scaffolder.MakeDefaultLayoutIfMissing(dir, result, options, dryRun);
                if (created != null)
                    cli.Info(dryRun
                        ? "Would also create " + cli.Style.Bold(created.RelativePath) + ", the layout pages use by default."
                        : "Created " + cli.Style.Bold(created.RelativePath) + ", the layout pages use by default");
                if (!string.IsNullOrEmpty(result.Hint)) cli.Comment("  " + result.Hint);
            }

            // kscript make model --migration: the db diff command writes the migration that creates its table.
            // --dry-run only says what it would run.
            if (Scaffolder.WantsMigration(request))
            {
                // The table name comes from the last path segment only. admin\blog-post becomes
                // admin/blog-post, so "blog-post" goes to StubNames.Pascal and then
                // ModelInfo.TableName.
                var table = ModelInfo.TableName(StubNames.Pascal(names[1].Replace('\\', '/').Split('/').Last()));
                // --project points db diff at the same root the model was written into, and any
                // --syntax is passed along.
                var run = new List<string> { "diff", "create_" + table, "--project", dir };
                if (options.TryGetValue("syntax", out var syntax)) run.AddRange(["--syntax", syntax]);

                // A dry run only reports and ends with 0. Otherwise the exit code of db diff
                // becomes this command's exit code, after the model files have already been
                // written.
                if (dryRun)
                    new CliOutput(output).Info($"Would run kscript db diff create_{table}, to write the migration that makes its table.");
                else
                    return DbCommand.Run([.. run], output, error, null, null, null, interactive: false);
            }

            return 0;
        }
        catch (ProjectConfigException ex) { ErrorReport.Write(error, ex); return 2; }
        catch (StubException ex) { ErrorReport.Write(error, ex); return 2; }
        catch (CliPromptException ex) { return Fail(error, ex.Message); }
        catch (IOException ex) { ErrorReport.Write(error, ex); return 1; }
        catch (UnauthorizedAccessException ex) { ErrorReport.Write(error, ex); return 1; }
    }

    // Several words after the type: suggest them quoted as one name, or, when just one of them is not a
    // type, that one as the name; the flags follow as they were given.
    private static string TooManyNames(string root, List<string> positional, IEnumerable<string> options)
    {
        // "md" and "c" are counted as types alongside the templates' own.
        var type = positional[0];
        var words = positional.Skip(1).ToList();
        // Comparison ignores case, so "Page" is recognised as the type page.
        var known = Scaffolder.ListTemplates(root).Select(t => t.Type).Concat(["md", "c"]).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var unknown = words.Where(w => !known.Contains(w)).ToList();
        // Trace: page about us has no known words, so the name is "about us" and the hint is
        // kscript make page "about us". page component Hero has only Hero unknown, so Hero is the
        // name.
        var name = unknown.Count == 1 ? unknown[0] : string.Join(" ", words);
        string[] fixedArgs = ["kscript make", type, Quote(name)];
        // Flags are kept as they are. Their values are quoted where needed, so --title About us
        // gives --title "About us".
        var suggestion = string.Join(" ", fixedArgs.Concat(options.Select(o => o.StartsWith("--", StringComparison.Ordinal) ? o : Quote(o))));

        var named = string.Join(" and ", words.Select(w => $"'{w}'"));
        // The "is a type too" wording is used only for exactly two words with one known. Every
        // other case gets the quoting advice.
        var clash = unknown.Count == 1 && words.Count == 2 ? $"'{words.First(known.Contains)}' is a type too, but only one type can be given." : "Put a name with spaces in quotes.";
        return $"kscript make {type} takes one name, but got {named}. {clash}\nDid you mean: {suggestion}";
    }

    // Anything a shell would split, or quote marks, get wrapped: the hint is for typing.
    private static string Quote(string arg) =>
        arg.Length > 0 && !arg.Any(c => char.IsWhiteSpace(c) || c is '"' or '\'' or '[' or ']' or '*')
            ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";

    /// <summary>Where kscript make writes when no project is given: the enclosing kscript.json's folder, or . outside one.</summary>
    private static string ProjectRoot()
    {
        // The search starts at the working folder for an enclosing kscript.json.
        var found = ProjectConfig.FindAndLoad(WorkingFolder.Current);
        // "." is returned when already at the site root, which keeps printed paths short. Outside
        // a project the result is also ".".
        return found != null && Path.GetFullPath(".") != found.SiteRoot ? found.SiteRoot : ".";
    }

    private static int MakeProject(string parent, string name, Dictionary<string, string> options, bool force, bool dryRun, TextWriter output)
    {
        // The name is the new folder under parent. "." makes the project in parent itself, which
        // is then reported as "this folder".
        var made = ProjectScaffolder.Create(parent, name, options, force, dryRun);
        var shown = made.DisplayDirectory == "." ? "this folder" : made.DisplayDirectory + "/";
        var cli = new CliOutput(output);

        if (dryRun)
        {
            cli.Info("Would create a KScript project in " + cli.Style.Bold(shown) + ":");
            cli.Bullets(made.Files);
            cli.NewLine();
            cli.Heading("  kscript.json:");
            // A dry run shows only kscript.json in full; the other files are listed by name.
            output.Write(made.Contents["kscript.json"]);
            if (made.Note != null) { cli.NewLine(); cli.Comment("  " + made.Note); }
            return 0;
        }

        // A template that is not built in is named by folder, shown relative or with ~ by Shown.
        cli.Success("Created a KScript project in " + cli.Style.Bold(shown)
            + (made.Template.BuiltIn ? "" : ", from the template in " + cli.Style.Bold(Shown(made.Template.Folder))) + ":");
        cli.Bullets(made.Files);
        if (made.Note != null) { cli.NewLine(); cli.Comment("  " + made.Note); }

        var next = new List<string>();
        // The cd step comes first, and is quoted when the folder name has a space, so the listed
        // steps can be typed in order.
        if (made.DisplayDirectory != ".") next.Add("cd " + (made.DisplayDirectory.Contains(' ') ? "\"" + made.DisplayDirectory + "\"" : made.DisplayDirectory));
        next.AddRange(made.Next);
        NextSteps(cli, next);
        return 0;
    }

    /// <summary>
    /// Every line goes through Command, so text after two spaces in a step, such as an explanation,
    /// is shown grey.
    /// </summary>
    private static void NextSteps(CliOutput cli, IEnumerable<string> lines)
    {
        cli.NewLine();
        cli.Heading("  Next:");
        foreach (var line in lines) cli.Line("    " + Command(cli.Style, line));
    }

    private static int Fail(TextWriter error, string message) => CliFail.Usage(error, message);

    // Commands printed for you to type: the program and its subcommand green, <placeholders> yellow,
    // --options cyan, brackets grey; whatever follows two spaces is grey.
    internal static string Command(CliStyle style, string line)
    {
        // With styling off, or for an empty line, the text is returned unchanged, so redirected
        // output has no escape codes.
        if (!style.Enabled || string.IsNullOrEmpty(line)) return line;

        // The split is at the first double space only. The left part is coloured by a recursive
        // call, and everything from the spaces onward is grey. In "kscript make page   (asks)",
        // only "(asks)" and its spaces are grey.
        var fade = line.IndexOf("  ", StringComparison.Ordinal);
        if (fade > 0) return Command(style, line[..fade]) + style.Gray(line[fade..]);

        // Group 1 matches only at the start: "kscript" plus a lowercase subcommand followed by a
        // space or the end. The lookbehind stops hyphens inside words such as my-app from counting
        // as options. For "kscript make page <name> [--force]", "kscript make" is green, "<name>"
        // yellow, "--force" cyan, and both brackets grey.
        return Regex.Replace(line, @"^(kscript(?: [a-z][\w:-]*(?=\s|$))?)|<[^<>]+>|(?<![\w-])--?[a-zA-Z][\w-]*|[\[\]]",
            m => m.Groups[1].Success ? style.Green(m.Value) : m.Value[0] == '<' ? style.Yellow(m.Value) : m.Value[0] == '-' ? style.Cyan(m.Value) : style.Gray(m.Value));
    }

    /// <summary>Where a path is said to a person: tilde if in home, with forward slashes.</summary>
    private static string Shown(string path)
    {
        // Paths inside the working folder come back relative. Paths outside it are shown under ~
        // when below the user's home, and as the full path otherwise.
        var full = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(WorkingFolder.Current, full);
        if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative)) return relative.Replace('\\', '/');

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The home prefix is compared case-sensitively with a separator added, so /home/u2 is not
        // taken to be inside /home/u. For example, /home/u/.kscript/x becomes ~/.kscript/x.
        return home.Length > 0 && full.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? "~/" + full[(home.Length + 1)..].Replace('\\', '/') : full;
    }

    /// <summary>Copies a built-in project template to {project}/_templates or the user folder; the next `make project` uses it.</summary>
    private static int PublishProjectTemplate(string? dir, string name, bool global, bool force, TextWriter output)
    {
        // The folder name for the template comes from ProjectTemplate.FolderFor.
        var folder = ProjectTemplate.FolderFor(name);
        // kscript make templates project from a project copies THAT project's template; outside one, or with --global, to home.
        var destination = !global && (dir != null || ProjectConfig.FindAndLoad(WorkingFolder.Current) != null)
            ? Path.Combine(Path.GetFullPath(dir ?? ProjectRoot()), "_templates", folder)
            : Path.Combine(ProjectTemplate.UserTemplatesFolder(), folder);
        // Only the copied files are returned. With existing files and no --force the list may be
        // empty, which produces the "already has" message.
        var files = ProjectTemplate.Publish(destination, force, name);
        var shown = Shown(destination);
        var what = name == "web" ? "the project template" : $"the {name} project template";
        var cli = new CliOutput(output);

        if (files.Count == 0)
        {
            cli.Info($"Nothing to copy: {cli.Style.Bold(shown + "/")} already has {what}. Use --force to replace it.");
            return 0;
        }

        cli.Success($"Copied {what} to {cli.Style.Bold(shown + "/")}:");
        cli.Bullets(files);
        cli.NewLine();
        // Whether the copy went into a project is told by a _templates segment in its path, and
        // this only changes the wording below.
        var projectLocal = destination.Contains(Path.DirectorySeparatorChar + "_templates" + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        // web is the default template, so its hint needs no --template.
        var made = name == "web" ? "kscript make project" : $"kscript make project --template {name}";
        cli.Comment(projectLocal
            ? $"  {made} now uses it for projects made inside this one. Edit, add or remove files to change what it makes."
            : $"  {made} now uses it for every new project. Edit, add or remove files to change what it makes.");
        cli.Comment("  kscript-template.json lists its options (such as --no-desktop) and the 'Next:' lines; a '--- make' header with 'when: desktop' copies a file only when that option is on.");
        return 0;
    }

    /// <summary>The on/off options of the project templates: bare and the flags of every built-in one.</summary>
    private static HashSet<string> ProjectFlags()
    {
        // bare is added by hand; the rest are the flag options of each built-in template. Flags of
        // a custom project template are not in this set, so they take the next word as their value
        // like any other option.
        var flags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bare" };
        foreach (var built in ProjectTemplate.BuiltInNames())
            foreach (var option in ProjectTemplate.BuiltInTemplate(built).Options.Where(o => o.IsFlag))
                flags.Add(option.Name);
        return flags;
    }

    /// <summary>kscript make project --help: every project option at once, and the named template's own.</summary>
    private static void PrintProjectHelp(string parent, Dictionary<string, string> options, TextWriter output)
    {
        // --template wins; otherwise a set --bare means bare. With neither, name stays null and
        // Find picks its default.
        options.TryGetValue("template", out var name);
        if (name == null && options.TryGetValue("bare", out var bare) && StubTemplate.IsSet(bare)) name = "bare";
        // The template is resolved as it would be for a new project at parent/new-project.
        var project = ProjectTemplate.Find(Path.Combine(Path.GetFullPath(parent), "new-project"), name);
        var o = new CliOutput(output);
        o.Heading("Usage:");
        o.Line("  " + Command(o.Style, "kscript make project <folder> [--bare] [--template <name or folder>] [options] [--force] [--dry-run]"));
        o.Line("  " + Command(o.Style, "kscript make project") + o.Style.Gray("   (at a terminal, with no options: asks for each one)"));
        o.NewLine();

        o.Heading("Templates:");
        o.Line("  Built-in templates: " + string.Join(", ", ProjectTemplate.BuiltInNames()) + " (web is the default; --bare is --template bare).");
        o.Definitions(ProjectTemplate.BuiltInNames().Select(n => (n, ProjectTemplate.BuiltInTemplate(n).Description ?? "")));
        o.NewLine();

        // A template with no name is headed "folder".
        var shown = project.Name ?? "folder";
        o.Heading(project.BuiltIn ? $"Template: {shown} (built in)" : $"Template: {shown}, from {Shown(project.Folder)}");
        if (project.Description != null) o.Line("  " + project.Description);
        // The general switches are listed only after a template's own options. A template without
        // options shows neither.
        if (project.Options.Count > 0)
        {
            o.NewLine();
            o.Heading("Options:");
            // A flag that is on by default shows its --no- form, as leaving it out keeps it on; an option
            // that is not a flag shows its default.
            (string, string) Shows(ProjectTemplateOption opt)
            {
                // An option counts as a flag when its default is "true" or "false". A desktop flag
                // defaulting to true shows as --no-desktop, and a port option with default 3000
                // shows as --port with "(default 3000)".
                var isFlag = opt.Default is "true" or "false";
                var flag = isFlag && opt.Default == "true" ? "--no-" + opt.Name : "--" + opt.Name;
                var fallback = opt.Default != null && !isFlag ? o.Style.Gray($" (default {opt.Default})") : "";
                return (flag, (opt.Description ?? "") + fallback);
            }
            o.Definitions(project.Options.Select(Shows).Concat([
                ("--force", "Make the project even when the folder isn't empty"),
                ("--dry-run", "Show what would be made, without writing anything"),
                ("-n, --no-interaction", "Ask nothing: what isn't given takes its default")]));
        }
        o.NewLine();
        o.Comment("  kscript make templates project [bare] copies a template to change it: to _templates/project[-bare] in a");
        o.Comment("  project, or to ~/.kscript/templates/project[-bare] (outside a project, or with --global) for every new project.");
    }

    private static void PrintTemplates(string root, TextWriter output)
    {
        var cli = new CliOutput(output);
        cli.Heading("Usage:");
        cli.Line("  " + Command(cli.Style, "kscript make <type> <name> [--key value …] [--dir <project>] [--force] [--dry-run]"));
        cli.Line("  " + Command(cli.Style, "kscript make <type>") + cli.Style.Gray("   (at a terminal: asks for the name and options)"));
        cli.NewLine();

        cli.Heading("Options:");
        var globals = new (string, string)[]
        {
            ("--dir <project>", "Make the file in that project (default: the project of the current folder)"),
            ("--force", "Replace a file that already exists"),
            ("--dry-run", "Show what would be made, without writing anything"),
            ("-n, --no-interaction", "Ask nothing; a missing name is an error"),
            ("--list", "Every type's options and examples"),
            ("-h, --help", "This list, or one type's help with kscript make <type> --help"),
        };
        var builtins = new (string, string)[]
        {
            ("project <folder>", "Start a new web app, with a desktop app unless --no-desktop (--bare for a bare project)"),
            ("auth", "Sign-in pages built from components, routes and a controller. Use --passkeys for passwordless accounts or --api for token routes"),
            ("docker", "Add Docker and Compose to an existing KScript project"),
            ("templates [type…]", "Copy the built-in templates to _templates/ to customise them"),
            ("templates project", $"Copy the project template to customise new projects (--global for all)"),
        };
        var ownTemplates = Scaffolder.ListTemplates(root);
        // One width fits the longest first column across the global options, the built-in commands
        // and every template type, so all three tables line up.
        var width = Math.Max(Math.Max(globals.Max(g => g.Item1.Length), builtins.Max(g => g.Item1.Length)),
                             ownTemplates.Max(t => t.Type.Length));
        cli.Definitions(globals, 2, width);

        cli.NewLine();
        cli.Heading("Projects:");
        cli.Definitions(builtins, 2, width);

        // Templates are printed per category, in the order Grouped returns.
        foreach (var (title, inGroup) in Grouped(ownTemplates))
        {
            cli.NewLine();
            cli.Heading(title + ":");
            cli.Definitions(inGroup.Select(t =>
            {
                // The tag says which _templates file a project template comes from, and whether it
                // replaces a built-in one.
                var origin = t.BuiltIn ? "" : t.OverridesBuiltIn
                    ? $"  [_templates/{Path.GetFileName(t.FilePath)}, replaces built-in]"
                    : $"  [_templates/{Path.GetFileName(t.FilePath)}]";
                return (t.Type, t.Description + cli.Style.Gray(origin));
            }), 2, width);
        }

        cli.NewLine();
        cli.Heading("Examples:");
        foreach (var example in new[]
        {
            "kscript make project my-app --port 3000",
            "kscript make project my-site --no-desktop",
            "kscript make project my-tool --bare",
            "kscript make route users --api",
            "kscript make controller people --resource",
            "kscript make component Hero --props title,subtitle",
            "kscript make page about --title \"About us\"",
            "kscript make page \"people/[id]\"",
            "kscript make markdown blog/first-post --layout _layouts/blog.html",
        })
            cli.Line("  " + cli.Style.Gray("$ ") + Command(cli.Style, example));
        cli.NewLine();
        cli.Comment($"  kscript make --list shows every type's options and examples; kscript make <type> --help shows one.");
    }

    /// <summary>The templates grouped by category, in order; templates without one go to 'Your templates'.</summary>
    public static List<(string Title, List<StubInfo> Templates)> Grouped(IReadOnlyList<StubInfo> all)
    {
        var groups = new List<(string Title, List<StubInfo> Templates)>();
        foreach (var t in all)
        {
            // A template's own category comes first. Otherwise the first Scaffolder category
            // listing its type, ignoring case, is used, and "Your templates" is the last resort.
            var category = t.Category ?? Scaffolder.Categories.FirstOrDefault(c => c.Names.Contains(t.Type, StringComparer.OrdinalIgnoreCase)).Title ?? "Your templates";
            // Groups are made in the order their first template appears.
            var index = groups.FindIndex(g => g.Title == category);
            if (index < 0) groups.Add((category, [t]));
            else groups[index].Templates.Add(t);
        }
        var order = Scaffolder.Categories.Select(c => c.Title).ToList();
        // OrderBy keeps equal keys in their order, so known categories follow
        // Scaffolder.Categories and unlisted titles come last in first-seen order. For example,
        // groups Your templates, Pages, Data come out as Pages, Data, Your templates when only
        // those two are listed.
        return groups.OrderBy(g => { var i = order.IndexOf(g.Title); return i < 0 ? int.MaxValue : i; }).ToList();
    }

    /// <summary>Every type with its usage, options and examples: the whole make surface after the intro.</summary>
    private static void PrintDirectory(string root, TextWriter output)
    {
        var cli = new CliOutput(output);
        cli.Comment("kscript make: every type of file it can make. kscript make <type> --help shows one; kscript make templates");
        cli.Comment("copies them to _templates/ to change what they make.");
        foreach (var (title, inGroup) in Grouped(Scaffolder.ListTemplates(root)))
        {
            cli.NewLine();
            cli.Heading(title);
            // The title is underlined with as many dashes as it has characters.
            cli.Line(cli.Style.Gray(new string('-', title.Length)));
            foreach (var t in inGroup) { cli.NewLine(); PrintType(t, output, indent: "  "); }
        }
    }

    private static void PrintType(StubInfo t, TextWriter output, string indent = "")
    {
        var cli = new CliOutput(output);
        // An empty indent means a full help page for one type. The --list printer passes an indent
        // and gets the compact entry below instead.
        if (indent.Length == 0)
        {
            if (t.Description != null) { cli.Heading("Description:"); cli.Line("  " + t.Description); if (!t.BuiltIn) cli.Comment($"  From _templates/{Path.GetFileName(t.FilePath)}{(t.OverridesBuiltIn ? ", which replaces the built-in template" : "")}."); cli.NewLine(); }
            cli.Heading("Usage:");
            cli.Line("  " + Command(cli.Style, $"kscript make {t.Type} " + (t.Usage ?? "<name>")));
            cli.Line("  " + Command(cli.Style, $"kscript make {t.Type}") + cli.Style.Gray("   (at a terminal: asks for the name and options)"));
            cli.NewLine();
            cli.Heading("Options:");
            cli.Definitions(t.Options.Select(opt => (opt.Name, opt.Description ?? ""))
                .Concat([("--dir <project>", "Make the file in that project"), ("--force", "Replace the file if it exists"),
                         ("--dry-run", "Show the file, without writing it"), ("-n, --no-interaction", "Ask nothing; a missing name is an error")]));
            if (t.Examples.Count > 0) { cli.NewLine(); cli.Heading("Examples:"); foreach (var e in t.Examples) cli.Line("  " + cli.Style.Gray("$") + " " + Command(cli.Style, e)); }
            return;
        }

        cli.Line(indent + Command(cli.Style, $"kscript make {t.Type} " + (t.Usage ?? "<name>")));
        if (t.Description != null) cli.Line(indent + "  " + t.Description);
        if (!t.BuiltIn) cli.Comment($"{indent}  From _templates/{Path.GetFileName(t.FilePath)}{(t.OverridesBuiltIn ? ", which replaces the built-in template" : "")}.");
        if (t.Options.Count > 0)
        {
            // The padding makes all descriptions start in one column. With --api and --props the
            // width is 9, so --api gets four spaces and --props two.
            var width = t.Options.Max(opt => opt.Name.Length) + 2;
            foreach (var opt in t.Options) cli.Line($"{indent}    " + cli.Style.Cyan(opt.Name) + new string(' ', width - opt.Name.Length) + opt.Description);
        }
        foreach (var e in t.Examples) cli.Line($"{indent}  " + cli.Style.Gray("$") + " " + Command(cli.Style, e));
    }
}
