using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KScript.Language.Formatting;
using KScript.Projects;
using KScript.Syntax.Markup;

namespace KScript.Scaffolding;

// kscript make route: adds a route to the routes file kscript.json lists under http.routes (or the conventional
// one), and makes the controller or view it points to when it isn't there.

public static class RouteMaker
{
    private static readonly string[] Methods = ["get", "post", "put", "patch", "delete", "options", "any"];

    // `import "controllers/users/store" as store` in the code form, `<import path="..." as="store">` in the XML
    // form: how a routes file already pulls in a controller, and the alias it gives it.
    private static readonly Regex CodeImport = new(@"^\s*import\s+""(?<src>[^""]+)""(\s+as\s+(?<as>\w+))?", RegexOptions.Multiline);
    private static readonly Regex XmlImport = new(@"<import\s+[^>]*?path=""(?<src>[^""]+)""[^>]*?>", RegexOptions.Multiline);

    public static RouteResult Make(MakeRequest request)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(request.Root) ? "." : request.Root);
        var options = new Dictionary<string, string>(request.Options ?? new(), StringComparer.OrdinalIgnoreCase);
        var project = KScript.Projects.ProjectConfig.FindAndLoad(root);
        var format = ScriptFormat.Resolve(options, project);
        var result = new RouteResult();

        // The route's path: words are static segments, {id} is a parameter and so is [id]; a path with a / in
        // it is more than one segment, e.g. users/{id}/edit.
        var path = (request.Name ?? "").Trim().Replace('\\', '/');
        if (path.Length == 0)
        {
            throw new StubException("Give the route a path, e.g. kscript make route users or kscript make route \"users/{id}\".");
        }

        // A bracketed segment becomes a braced one, so users/[id] is users/{id}; "[]" is too short
        // to convert and fails the check below.
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Length > 2 && s[0] == '[' && s[^1] == ']' ? "{" + s[1..^1] + "}" : s).ToArray();
        // "." and ".." would pass the segment pattern, so they are refused by name first; a
        // parameter may end in ? or * but needs a letter or underscore first.
        if (segments.Any(s => s == ".." || s == "." || s.Contains(':') || s.Contains('"')) || segments.Any(s => !Regex.IsMatch(s, @"\A(?:[\w\-.~]+|\{[A-Za-z_]\w*[?*]?\})\z")))
        {
            throw new StubException($"'{request.Name}' is not a route path. Use words and {{parameters}}, e.g. users/{{id}}.");
        }

        // Empty segments are gone, so " /users//{id}/ " gives /users/{id}, and "/" alone gives "/"
        // with no segments.
        var routePath = "/" + string.Join("/", segments);

        // The parameters' names, without braces or the ? and * markers: {id}, {id?} and {id*} are all id.
        var parameters = segments.Where(IsParam).Select(s => s.Trim('{', '}').TrimEnd('?', '*')).ToList();
        // Names are compared after the markers are stripped, so {id} and {id?} in one path count
        // as the same parameter.
        var duplicate = parameters.GroupBy(p => p).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new StubException($"'{request.Name}' has the parameter {{{duplicate.Key}}} twice. Give each parameter its own name, e.g. teams/{{team}}/people/{{id}}.");
        }

        // A route's name, as @route('name') refers to it: letters, digits, dots, dashes, underscores and colons.
        // It's optional; without it the route is only called by its path.
        if (options.TryGetValue("name", out var routeName) && !Regex.IsMatch(routeName ?? "", @"\A[\w.\-:]+\z"))
        {
            throw new StubException($"--name is the route's name for @route('name'), such as users.show: letters, digits, '.', '-', '_' and ':', not '{routeName}'.");
        }
        if (options.TryGetValue("where", out var where) && StubTemplate.IsSet(where))
        {
            foreach (var rule in where.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A type can't hold a quote, <, > or &, since the rule goes into a rendered route
                // that may become XML.
                var constraint = Regex.Match(rule, @"\A(?<name>[A-Za-z_]\w*)\s*:\s*(?<type>[^""<>&]+)\z");
                if (!constraint.Success)
                {
                    throw new StubException($"--where takes rules such as \"id: int\", not '{rule}'.");
                }

                // Each rule has to name a parameter of the path; "id: int" on users with no
                // parameters fails.
                if (!parameters.Contains(constraint.Groups["name"].Value))
                {
                    throw new StubException($"--where has a rule for '{constraint.Groups["name"].Value}', but the path has {(parameters.Count == 0 ? "no parameters" : "only " + string.Join(", ", parameters.Select(p => "{" + p + "}")))}.");
                }
            }
        }

        // The method is lower-cased for the check and the switch below; it goes back to Pascal
        // case, or Any, only when rendered.
        var method = options.TryGetValue("method", out var verb) ? verb.Trim().ToLowerInvariant() : "get";
        if (!Methods.Contains(method))
        {
            throw new StubException($"--method should be one of {string.Join(", ", Methods)}, not '{verb}'.");
        }

        var resource = StubTemplate.IsSet(options.GetValueOrDefault("resource"));
        var api = StubTemplate.IsSet(options.GetValueOrDefault("api"));

        // --view: name the view, or --view alone to take the path's words ("home" for /).
        string view = null;
        if (options.TryGetValue("view", out var viewOption) && StubTemplate.IsSet(viewOption))
        {
            view = viewOption.Trim().Trim('/');
            // "true" is --view given with no name; the view then takes the path's static words,
            // e.g. users/{id}/edit gives users/edit.
            if (view == "true")
            {
                view = segments.Length == 0 ? "home" : string.Join("/", segments.Where(s => !IsParam(s)));
            }
        }

        if (resource && parameters.Count > 0)
        {
            throw new StubException($"A resource path has no parameters (Resource adds /{{id}} itself): kscript make route people --resource.");
        }

        if (resource && view is not null)
        {
            throw new StubException("Use --resource or --view, not both.");
        }

        // The controller. --to people.list names the controller and its function, --controller and --action
        // each name one; left out, the controller is the path's words, or home.
        string controller = null;
        string action = null;
        if (options.TryGetValue("to", out var to) && StubTemplate.IsSet(to))
        {
            // The last dot splits, so admin.people.list is controller admin.people and function
            // list; a leading dot or no dot is refused unless it's a resource, which takes a bare
            // controller.
            var dot = to.LastIndexOf('.');
            if (dot <= 0 && !resource)
            {
                throw new StubException($"--to names a controller function, such as people.list, not '{to}'.");
            }

            controller = dot > 0 ? to[..dot] : to;
            action = dot > 0 ? to[(dot + 1)..] : null;
        }
        // --controller and --action are read after --to, so either one overrides that half of it.
        if (options.TryGetValue("controller", out var controllerName) && StubTemplate.IsSet(controllerName))
        {
            controller = controllerName;
        }
        if (options.TryGetValue("action", out var actionName) && StubTemplate.IsSet(actionName))
        {
            action = actionName;
        }

        // Parameters never become folders: users/{id} points at the users controller, and a path
        // of only parameters or "/" at home.
        var folder = controller ?? string.Join("/", segments.Where(s => !IsParam(s)));
        var controllerPath = (folder.Replace('\\', '/').Trim('/') is { Length: > 0 } f ? f : "home");
        controllerPath = string.Join("/", controllerPath.Split('/').Select(StubNames.Kebab));

        // The function it points at, by convention from the method: store, update, destroy, and otherwise
        // show for a path with parameters or index for one without.
        action ??= method switch
        {
            "post" => "store",
            "put" or "patch" => "update",
            "delete" => "destroy",
            _ when parameters.Count > 0 => "show",
            _ => "index",
        };
        // The function name is Snake-cased whether it came from --to, --action or the method.
        var function = StubNames.Snake(action);

        // The routes file, web or API, wherever kscript.json points it.
        var routesFile = RoutesFile(root, project, api, format);
        var abs = Path.Combine(root, routesFile);
        var exists = File.Exists(abs);
        var xml = IsXmlRoutes(abs, exists, format);

        // Everything after this works on \n lines, and the file is written back with \n.
        var source = exists ? File.ReadAllText(abs).Replace("\r\n", "\n") : NewRoutesFile(api, xml);

        // The controller's file and the alias the routes file imports it as.
        string controllerFile = null;
        string alias = null;
        if (view is null)
        {
            // An existing controller in the other language is used as it is; a new one takes the
            // routes file's language.
            controllerFile = ExistingScript(root, Folder(project, "controllers") + controllerPath, xml ? ".ks.xml" : ".kscript");
            // Relative to the routes file with forward slashes, so it can match an import's path
            // string exactly.
            var controllerLink = Path.GetRelativePath(Path.GetDirectoryName(abs), Path.Combine(root, controllerFile)).Replace('\\', '/');

            // A controller the file already imports with an alias keeps it, so no second import is
            // added.
            alias = ImportedAs(source, controllerLink) ?? UniqueAlias(source, controllerPath);
            options["import"] = controllerLink;
        }

        options["route_path"] = routePath;
        options["method"] = method == "any" ? "Any" : StubNames.Pascal(method);
        options["action"] = function;
        options["alias"] = alias ?? "";
        if (view is not null)
        {
            options["view"] = view;
        }
        if (options.TryGetValue("name", out var name))
        {
            options["route_name"] = name;
            options.Remove("name");
        }

        // The route is always rendered in the code form; an XML routes file gets it converted
        // below.
        var generated = new Dictionary<string, string>(options, StringComparer.OrdinalIgnoreCase) { ["syntax"] = "kscript" };
        var rendered = Scaffolder.Make(new MakeRequest { Type = "route", Name = controllerPath, Root = root, Options = generated, Rendering = true }).Content.Trim();

        // The import the routes file still needs, then the rendered route, turned into the XML form for a
        // .ks.xml routes file.
        var lines = new List<string>();
        // At most one import line, and the first `imports` lines are it; everything after is the
        // route.
        if (view is null && ImportedAs(source, options["import"]) is null)
        {
            lines.Add($"import \"{options["import"]}\" as {alias}");
        }
        var imports = lines.Count;
        lines.AddRange(rendered.Split('\n').Select(l => l.TrimEnd()));

        if (xml)
        {
            lines = ToXmlLines(lines);
        }
        result.Route = string.Join("\n", lines.Skip(imports));

        // Only the route's first line is compared, with whitespace collapsed, against each line
        // already in the file.
        var routeLine = lines.Skip(imports).First();
        if (source.Split('\n').Any(l => Normalise(l) == Normalise(routeLine)))
        {
            throw new StubException($"{routesFile} already has that route: {routeLine.Trim()}");
        }

        // A method and path are registered once; a resource isn't checked this way.
        if (!resource && HasRoute(source, method, routePath, xml))
        {
            throw new StubException($"{routesFile} already has a {method.ToUpperInvariant()} {routePath} route. Pick another path or --method, or edit {routesFile}.");
        }

        // Both duplicate checks come before this, so a refused route leaves every file untouched.
        source = Insert(source, lines.Take(imports).ToList(), lines.Skip(imports).ToList(), xml, routesFile);

        if (view is null)
        {
            // A missing controller is made with the route's function; one that exists gets the functions it
            // lacks appended.
            var controllerAbs = Path.Combine(root, controllerFile);
            // The controller is rendered in the routes file's language, not in --format's.
            var @params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["syntax"] = xml ? "xml" : "kscript" };
            if (resource)
            {
                @params["resource"] = "true";
            }
            else
            {
                @params["actions"] = function;
            }
            if (parameters.Count > 0)
            {
                @params["params"] = string.Join(",", parameters);
            }
            else if (!resource)
            {
                @params["bare"] = "true";
            }

            if (!File.Exists(controllerAbs))
            {
                if (!request.DryRun)
                {
                    Scaffolder.Make(new MakeRequest { Type = "controller", Name = controllerPath, Root = root, Options = @params, To = controllerFile });
                }
                result.Files.Add(("Created", controllerFile));
            }
            else
            {
                var controllerSource = File.ReadAllText(controllerAbs).Replace("\r\n", "\n");
                // A resource needs all five functions, but only a plain route's missing function
                // is appended; a function counts as present as `fn name(` or `<fn name="name"`.
                var missing = (resource ? new[] { "index", "show", "store", "update", "destroy" } : [function])
                    .Where(f => !Regex.IsMatch(controllerSource, $@"\bfn\s+{Regex.Escape(f)}\s*\(|<fn\s+name=""{Regex.Escape(f)}""")).ToList();

                if (missing.Count > 0 && !resource)
                {
                    @params["append"] = "true";
                    @params["actions"] = string.Join(",", missing);

                    // The new functions are rendered on their own and put in front of the controller's
                    // outermost close.
                    var appended = Scaffolder.Make(new MakeRequest { Type = "controller", Name = controllerPath, Root = root, Options = @params, To = controllerFile, Rendering = true }).Content;
                    var updated = AppendFunctions(controllerSource, appended, xml);
                    // The import is added only when the new functions use those helpers and the
                    // controller doesn't import KScript.Http yet.
                    if (Regex.IsMatch(appended, @"@(response|view|redirect|abort)\(") && !Regex.IsMatch(controllerSource, @"^\s*(import\s+KScript\.Http\b|<import\s+package=""KScript\.Http"")", RegexOptions.Multiline))
                    {
                        updated = AddHttpImport(updated, xml);
                    }

                    updated = ScriptFormat.Tidy(controllerAbs, updated, FormatOptions.From(project));
                    if (!request.DryRun)
                    {
                        File.WriteAllText(controllerAbs, updated);
                    }
                    result.Files.Add(("Added " + string.Join(", ", missing.Select(f => f + "()")) + " to", controllerFile));
                }
            }
        }
        else
        {
            // The view the route points at, made when neither its .html nor its .md file is there.
            var viewFile = Folder(project, "views") + view;
            // Either extension counts as the view being there.
            if ((!File.Exists(Path.Combine(root, viewFile + ".html")) && !File.Exists(Path.Combine(root, viewFile + ".md"))))
            {
                // The view's DryRun is passed on, so the file isn't written in a dry run.
                var made = Scaffolder.Make(new MakeRequest { Type = "view", Name = view, Root = root, DryRun = request.DryRun });
                result.Files.Add(("Created", made.RelativePath));
            }
        }

        source = ScriptFormat.Tidy(abs, source, FormatOptions.From(project));
        if (!request.DryRun)
        {
            // A routes file in a routes folder that doesn't exist yet needs the folder first.
            Directory.CreateDirectory(Path.GetDirectoryName(abs));
            File.WriteAllText(abs, source);
        }

        // The routes file is always listed first, ahead of any controller or view.
        result.Files.Insert(0, (exists ? "Added to" : "Created", routesFile));
        result.RoutesFile = routesFile;

        // An API route's URL carries the prefix, trailing slash removed: "/v1/" and /users/{id}
        // give /v1/users/{id}, shown in the hint as /v1/users/1.
        var url = (api ? (project?.Http?.ApiPrefix ?? "/api").TrimEnd('/') : "") + routePath;
        result.Hint = resource
            ? $"kscript routes lists the routes it adds ({url}, {url}/{{id}}). kscript serve answers them."
            : $"Run kscript serve and {(method == "get" ? "open" : "send " + method.ToUpperInvariant())} {Regex.Replace(url, @"\{[^}]*\}", "1")}. kscript routes lists every route.";

        // Without routes in kscript.json, serve only loads the default routes files: say how to list this one.
        var stem = Regex.Replace(routesFile, @"\.(kscript|ks\.xml)$", "");
        if (project?.Http?.Routes == null && !HttpSettings.DefaultRouteNames.Contains(stem))
        {
            result.Hint += $"\nkscript serve only finds {routesFile} once kscript.json lists it: \"http\": {{ \"routes\": [{{ \"file\": \"{routesFile}\"{(api ? ", \"api\": true" : "")} }}] }}.";
        }

        return result;
    }

    private static bool IsParam(string segment) => segment.Length > 2 && segment[0] == '{' && segment[^1] == '}';

    // The web routes file, or the API routes file: whichever kscript.json's routes list for that audience;
    // otherwise api or routes at the root when it exists, then api or web in the routes folder.
    private static string RoutesFile(string root, KScript.Projects.ProjectConfig project, bool api, string format)
    {
        // The first declared file for that audience wins, even when other entries follow.
        if (project?.Http?.Routes?.FirstOrDefault(r => r.Api == api && !string.IsNullOrEmpty(r.File)) is { } declared)
        {
            return declared.File.Replace('\\', '/');
        }

        var ext = format == "xml" ? ".ks.xml" : ".kscript";
        // api or routes at the root is used only when it's already there; otherwise the routes
        // folder's file is used or made.
        var preferred = ExistingScript(root, api ? "api" : "routes", ext);
        if (File.Exists(Path.Combine(root, preferred)))
        {
            return preferred;
        }
        return ExistingScript(root, Folder(project, "routes") + (api ? "api" : "web"), ext);
    }

    // The project's folder for name, with a trailing slash; "" when it's the root.
    private static string Folder(KScript.Projects.ProjectConfig project, string name)
    {
        var folder = (project?.PathFor(name) ?? KScript.Projects.ProjectConfig.DefaultPaths[name]).Replace('\\', '/').Trim('/');
        // "" and "." both mean the root, so callers can prefix a name with this and get the bare
        // name.
        return folder.Length == 0 || folder == "." ? "" : folder + "/";
    }

    // routes/web.kscript if that's what the project has, or routes/web.ks.xml; a file that doesn't exist
    // yet takes the preferred extension, which decides its language when it's made.
    private static string ExistingScript(string root, string name, string ext)
    {
        // The preferred extension is looked for first, then the other one.
        foreach (var candidate in new[] { ext, ext == ".kscript" ? ".ks.xml" : ".kscript" })
        {
            if (File.Exists(Path.Combine(root, name + candidate)))
            {
                return name + candidate;
            }
        }
        return name + ext;
    }

    /// <summary>A routes file keeps the language of its extension whatever --format says; only a
    /// new one without either extension follows the format.</summary>
    internal static bool IsXmlRoutes(string path, bool exists, string format) =>
        exists || path.EndsWith(".ks.xml", StringComparison.OrdinalIgnoreCase) || MarkupParser.IsCodePath(path) ? !MarkupParser.IsCodePath(path) : format == "xml";

    internal static string NewRoutesFile(bool api, bool xml)
    {
        // The sentence is split across two strings so the code form gets two comment lines; the
        // XML form joins them with a space.
        var audience = api ? "API routes, served by kscript serve under /api with JSON errors (see the Routes" : "Web routes, served by kscript serve (see the Routes and APIs guide). kscript";
        var docs = api ? "and APIs guide). kscript routes lists them." : "routes lists them.";

        return xml
            ? $"<!-- {audience} {docs} -->\n<KScript.Routes>\n</KScript.Routes>\n"
            : $"// {audience}\n// {docs}\nimport KScript.Http\n\nRoutes {{\n}}\n";
    }

    // The alias the routes file already imports src as, or null.
    private static string ImportedAs(string text, string src)
    {
        foreach (Match import in CodeImport.Matches(text))
        {
            if (import.Groups["src"].Value == src)
            {
                // An import with no alias counts as not imported.
                return import.Groups["as"].Success ? import.Groups["as"].Value : null;
            }
        }
        foreach (Match import in XmlImport.Matches(text))
        {
            if (import.Groups["src"].Value == src)
            {
                var alias = Regex.Match(import.Value, "\\bas=\"(\\w+)\"");
                if (alias is not null && alias.Success)
                {
                    return alias.Groups[1].Value;
                }
            }
        }
        return null;
    }

    // An alias not used in the file yet: the controller's last segment, then its whole path, then the whole
    // path with a counter.
    private static string UniqueAlias(string text, string controller)
    {
        var candidates = new[] { StubNames.Snake(controller.Split('/')[^1]), StubNames.Snake(controller.Replace('/', '-')) };
        foreach (var candidate in candidates)
        {
            // Matches both `as name` in the code form and `as="name"` in the XML form.
            if (!Regex.IsMatch(text, $@"\bas\s*=?\s*""?{Regex.Escape(candidate)}\b"))
            {
                return candidate;
            }
        }
        // The counter starts at 2 and goes on until the file has no such alias.
        for (var n = 2; ; n++)
        {
            var next = candidates[1] + n;
            if (!Regex.IsMatch(text, $@"\bas\s*=?\s*""?{next}\b"))
            {
                return next;
            }
        }
    }

    // Whether the file already registers that method for exactly that path, in the code or the XML form.
    private static bool HasRoute(string text, string method, string path, bool xml)
    {
        var routeMethod = method == "any" ? "Any" : StubNames.Pascal(method);
        // The code form matches a named path: argument, quoted or not, followed by a comma or the
        // call's close.
        var pattern = xml
            ? $"<{routeMethod}\\s+[^>]*path=\"{Regex.Escape(path)}\""
            : $@"\b{routeMethod}\s*\(\s*path:\s*""?{Regex.Escape(path)}""?\s*[,)]";

        return Regex.IsMatch(text, pattern);
    }

    private static string Normalise(string line) => Regex.Replace(line.Trim(), @"\s+", " ");

    // The lines, put in a Routes block, converted to the XML form and cut back out of its
    // <KScript.Routes> element, one level out.
    internal static List<string> ToXmlLines(List<string> lines)
    {
        // Indented two spaces inside a Routes block so the converter gets a whole routes file; the
        // two spaces come off again below.
        var stock = "import KScript.Http\n\nRoutes {\n" + string.Join("\n", lines.Select(l => "  " + l)) + "\n}\n";

        var rendered = ScriptFormat.Apply("route.kscript", "routes.kscript", stock, "xml").Item2.Replace("\r\n", "\n").Split('\n').ToList();

        var open = rendered.FindIndex(l => l.TrimStart().StartsWith("<KScript.Routes", StringComparison.Ordinal));
        var closeAt = rendered.FindLastIndex(l => l.Trim() == "</KScript.Routes>");
        if (open < 0 || closeAt <= open)
        {
            throw new StubException($"The route template didn't give a route that converts to XML:\n{string.Join("\n", lines)}");
        }

        return rendered.Skip(open + 1).Take(closeAt - open - 1).Where(l => l.Trim().Length > 0).Select(l => l.StartsWith("  ", StringComparison.Ordinal) ? l[2..] : l).ToList();
    }

    // Put the routes at the end of the Routes block, at the indentation of the block's own contents, and the
    // imports after the file's last import. A file without that block can't take the route.
    internal static string Insert(string text, List<string> imports, List<string> routes, bool xml, string file)
    {
        var lines = text.Split('\n').ToList();

        // In the code form the block opens at the start of a line with Routes and ends in {, with
        // an optional // comment after it.
        int open = xml ? lines.FindIndex(l => l.TrimStart().StartsWith("<KScript.Routes", StringComparison.Ordinal)) : lines.FindIndex(l => Regex.IsMatch(l, @"^Routes\b.*\{\s*(//.*)?$"));
        var close = -1;

        if (open >= 0)
        {
            var indent = Regex.Match(lines[open], @"^\s*").Value;
            // The close is the last } at exactly the opener's indentation, so braces of nested
            // blocks, deeper in, are skipped.
            close = xml ? lines.FindLastIndex(l => l.Trim() == "</KScript.Routes>") : lines.FindLastIndex(l => l.TrimEnd() == indent + "}");
        }

        if (open < 0 || close <= open)
        {
            throw new StubException($"{file} has no {(xml ? "<KScript.Routes> … </KScript.Routes>" : "Routes { … }")} block to add the route to.");
        }

        // The routes go inside the block, at its own contents' indentation (or one step in, when it's empty).
        // Empty imports mean the file already has the one the controller needs.
        var inner = Regex.Match(lines[open], @"^\s*").Value + "  ";
        var contents = lines.Skip(open + 1).Take(close - open - 1).ToList();
        // Comments don't set the indentation; the first real line inside the block does.
        var existing = contents.FirstOrDefault(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("//", StringComparison.Ordinal) && !l.TrimStart().StartsWith("<!--", StringComparison.Ordinal));
        if (existing is not null)
        {
            inner = Regex.Match(existing, @"^\s*").Value;
        }

        var added = routes.Select(l => inner + l).ToList();
        // A blank line separates the route from a last line that isn't a route, such as a comment
        // or the close of a nested block.
        if (contents.Any(l => l.Trim().Length > 0) && lines[close - 1].Trim().Length > 0 && !IsRouteLine(lines[close - 1]))
        {
            added.Insert(0, "");
        }

        // Routes go in before the imports, so open and close still point at the right lines while
        // the imports are placed.
        lines.InsertRange(close, added);

        if (imports.Count > 0 && !xml)
        {
            var lastImport = -1;
            for (var i = 0; i < open; i++)
            {
                // Only imports at the start of a line and above the block count.
                if (Regex.IsMatch(lines[i], @"^import\b"))
                {
                    lastImport = i;
                }
            }

            if (lastImport >= 0)
            {
                lines.InsertRange(lastImport + 1, imports);
            }
            else
            {
                // No imports of its own yet: above the block, with the blank line between them and it.
                lines.InsertRange(open, imports.Append(""));
            }
        }
        else if (imports.Count > 0)
        {
            var importLines = imports.Select(l => inner + l).ToList();
            var lastImport = -1;
            // close is still the old index here, so only the block's earlier contents are
            // searched, not the route just added.
            for (var i = open + 1; i < close; i++)
            {
                if (Regex.IsMatch(lines[i], @"^\s*<import\b"))
                {
                    lastImport = i;
                }
            }

            if (lastImport >= 0)
            {
                lines.InsertRange(lastImport + 1, importLines);
            }
            else
            {
                // A blank line follows the imports unless the block is otherwise empty.
                if (lines[open + 1].Trim().Length > 0 && !new[] { "</KScript.Routes>" }.Contains(lines[open + 1].Trim()))
                {
                    importLines.Add("");
                }

                lines.InsertRange(open + 1, importLines);
            }
        }

        return string.Join("\n", lines);
    }

    // A line that registers a route, in the code or the XML form.
    private static bool IsRouteLine(string line) => Regex.IsMatch(line.Trim(), @"^(<(Get|Post|Put|Patch|Delete|Options|Any|Route|Resource)\b.*/>|(Get|Post|Put|Patch|Delete|Options|Any|Route|Resource)\s*\(.*\))$");

    // The new functions, put in front of the controller's </kscript> (without their own wrapper, one level in),
    // or inside its kscript { } block; at the end when it has neither.
    private static string AppendFunctions(string source, string functions, bool xml)
    {
        var body = functions.Trim('\n');
        if (xml)
        {
            var close = source.LastIndexOf("</kscript>", StringComparison.Ordinal);
            if (close < 0)
            {
                return source.TrimEnd('\n') + "\n" + body + "\n";
            }

            var bodyLines = ExtractXmlBody(body).Select(l => "  " + l);
            // Blank lines and spaces before </kscript> are trimmed, leaving one blank line between
            // the old functions and the new.
            return source[..close].TrimEnd('\n', ' ') + "\n\n" + string.Join("\n", bodyLines) + "\n" + source[close..];
        }
        else
        {
            var lines = source.TrimEnd('\n').Split('\n').ToList();
            int first = lines.FindIndex(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("//", StringComparison.Ordinal));
            // Only a file whose first non-comment line is exactly `kscript {` and whose last line
            // is `}` gets the functions inside the block; its close is taken off and put back
            // after them.
            if (first >= 0 && Regex.IsMatch(lines[first], @"^kscript\s*\{\s*$") && lines[^1].Trim() == "}")
            {
                lines.RemoveAt(lines.Count - 1);
                // Blank lines stay empty rather than getting two spaces.
                return string.Join("\n", lines).TrimEnd('\n') + "\n\n" + string.Join("\n", body.Split('\n').Select(l => l.Length > 0 ? "  " + l : l)) + "\n}\n";
            }
            return string.Join("\n", lines) + "\n\n" + body + "\n";
        }
    }

    // KScript.Http for a controller whose new functions use @response, @view, @redirect or @abort: an import
    // element under <kscript> in the XML form, an import line below the leading comments otherwise.
    private static string AddHttpImport(string source, bool xml)
    {
        var lines = source.Split('\n').ToList();
        if (xml)
        {
            // Only a <kscript> tag standing alone on its line takes the import; otherwise the
            // source comes back unchanged.
            var open = lines.FindIndex(l => Regex.IsMatch(l, @"^\s*<kscript\b[^>]*>\s*$"));
            if (open >= 0)
            {
                lines.Insert(open + 1, "  <import package=\"KScript.Http\" />");
            }

            return string.Join("\n", lines);
        }
        else
        {
            var at = 0;
            // Leading // comments stay above the import, but a /// line stops the scan.
            while (at < lines.Count && lines[at].StartsWith("//", StringComparison.Ordinal) && !lines[at].StartsWith("///", StringComparison.Ordinal))
            {
                at++;
            }
            lines.Insert(at, "import KScript.Http");
            // A blank line separates the import from code that follows it directly, but not from
            // another import.
            if (at + 1 < lines.Count && lines[at + 1].Trim().Length > 0 && !lines[at + 1].TrimStart().StartsWith("import", StringComparison.Ordinal))
            {
                lines.Insert(at + 1, "");
            }
            return string.Join("\n", lines);
        }
    }

    // The lines between <kscript> and </kscript>, one level out; all of them when there's no such element.
    private static IEnumerable<string> ExtractXmlBody(string xml)
    {
        var lines = xml.Split('\n').ToList();
        var open = lines.FindIndex(l => l.TrimStart().StartsWith("<kscript", StringComparison.Ordinal));
        var closeAt = lines.FindLastIndex(l => l.Trim() == "</kscript>");
        if (open < 0 || closeAt <= open)
        {
            return lines;
        }

        // Lines lose two leading spaces, one level out; AppendFunctions puts them back.
        return lines.Skip(open + 1).Take(closeAt - open - 1).Select(l => l.StartsWith("  ", StringComparison.Ordinal) ? l[2..] : l);
    }
}
