/*
 * Adds sign-in to a KScript project: Make builds a value map from the options and project config,
 * renders the embedded auth resources with it, merges route entries into the web and API route
 * files, and edits kscript.json and the User model. All content is computed and every
 * StubException check runs before anything is written; then, unless dryRun, files, routes, config
 * and the model are written. The passkey and password kits differ in which paths they reserve and
 * in how existing routes count as clashes. The helpers locate route files, build relative import
 * paths, parse route declarations for comparison and patch JSON text through JsonConfigEdit.
 */
namespace KScript.Scaffolding {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Text.RegularExpressions;

  using KScript.Cli;
  using KScript.Language.Formatting;
  using KScript.Projects;
  using static KScript.Projects.HttpSettings;
  using KScript.Syntax.Markup;

  /// <summary>Adds the sign-in kit: an account model, sign-in routes, and a sign-up form.</summary>
  public static class AuthMaker {
    /// <summary>
    /// Manifest resource names, with backslashes turned into slashes, must start with this prefix.
    /// It is stripped to give the project-relative output path.
    /// </summary>
    const string ResourcePrefix = "KScript.Scaffolding.Auth/";

    /// <summary>
    /// These two templates are left out of the bulk render and merged into existing route files
    /// instead of being written whole.
    /// </summary>
    static readonly string[] RouteTemplates = { "routes.kscript", "api-routes.kscript" };
    /// <summary>
    /// The web paths the password kit looks for in the web route file. The API file is checked for
    /// /tokens and /me, or only /me with passkeys.
    /// </summary>
    static readonly string[] Paths = { "/login", "/register", "/logout", "/account" };

    /// <summary>
    /// An empty rootFolder means the current directory, and option keys are case-insensitive. force
    /// allows replacing files and tolerates matching routes. dryRun builds the result list without
    /// writing anything.
    /// </summary>
    public static AuthResult Make(string rootFolder, IDictionary<string, string> given, bool force, bool dryRun) {
      var root = Path.GetFullPath(string.IsNullOrEmpty(rootFolder) ? "." : rootFolder);
      var options = new Dictionary<string, string>(given ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
      var project = ProjectConfig.FindAndLoad(root);
      var format = ScriptFormat.Resolve(options, project);
      var wantsApi = StubTemplate.IsSet(options.GetValueOrDefault("api"));
      var passkeys = StubTemplate.IsSet(options.GetValueOrDefault("passkeys"));
      // origin and rp-id are only read by PasskeyConfig, so they are rejected when passkeys is
      // off.
      if (!passkeys && (options.ContainsKey("origin") || options.ContainsKey("rp-id"))) {
        throw new StubException("--origin and --rp-id need --passkeys.");
      }

      var result = new AuthResult();
      var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      // Dashes become underscores in template value names, so "rp-id" becomes "rp_id". The
      // assignments below overwrite any option with the same name.
      foreach (var (key, value) in options) {
        values[key.Replace('-', '_')] = value;
      }
      ScriptFormat.AddValues(values, format);
      values["api"] = wantsApi ? "true" : "false";
      values["passkeys"] = passkeys ? "true" : "false";
      values["paths.controllers"] = Folder(project, "controllers");
      values["paths.views"] = Folder(project, "views");
      values["paths.requests"] = Folder(project, "requests");
      values["paths.components"] = Folder(project, "components");
      // The trailing slash is trimmed so that templates can append "/me": "/api/" becomes "/api",
      // and "/" becomes "".
      values["api_prefix"] = (project?.Http.ApiPrefix ?? "/api").TrimEnd('/');
      var layoutExists = File.Exists(Path.Combine(root, "_layout.html"));
      values["layout"] = "/_layout.html";
      // new_layout is "true" only when the root has no _layout.html.
      values["new_layout"] = layoutExists ? "false" : "true";
      // Uses the ext value that ScriptFormat.AddValues put into the map.
      var controller = Join(values["paths.controllers"], "accounts" + values["ext"]);
      var routesPath = RoutesFile(root, project, false, format);
      var apiRoutesPath = RoutesFile(root, project, true, format);
      var passkeyRoutes = passkeys ? PasskeyRouteFiles(root, project) : null;
      if (passkeyRoutes != null) {
        // The web file must be one with an empty prefix once slashes are trimmed, so both "" and
        // "/" qualify.
        var web = passkeyRoutes.FirstOrDefault(r => !r.Api && r.Prefix.Trim('/').Length == 0);
        var api = passkeyRoutes.FirstOrDefault(r => r.Api);
        // This is only enforced when http.routes lists the files. Otherwise the defaults found on
        // disk are used, or the RoutesFile choice if none are found.
        if (project?.Http.Routes != null && (web == null || (wantsApi && api == null))) {
          throw new StubException("The passkey kit needs an unprefixed web route file in http.routes, and an API route file when --api is used.");
        }
        // A listed file wins over RoutesFile's choice, and api_prefix follows that file's own
        // prefix.
        routesPath = web?.File ?? routesPath;
        apiRoutesPath = api?.File ?? apiRoutesPath;
        if (api != null) {
          values["api_prefix"] = api.Prefix.TrimEnd('/');
        }
        var apiPath = Path.Combine(root, apiRoutesPath);
        // With force and no --api, an API file that already routes to accounts.me turns api on.
        // The templates are then rendered with their API parts, and the loop below skips that file
        // because its kit routes already match.
        if (force && !wantsApi && File.Exists(apiPath)) {
          var existingApi = File.ReadAllText(apiPath);
          // The second argument of KitRoutes selects XML parsing, which applies when the file
          // isn't a code path.
          var apiCode = !MarkupParser.IsCodePath(apiPath);
          if (KitRoutes(existingApi, apiCode).Any(r => r.To?.TrimStart('@') == "accounts.me")) {
            wantsApi = true;
          }
        }
        values["api"] = wantsApi ? "true" : "false";
      }
      values["routes_file"] = routesPath;
      // Import paths are relative to the routes file's folder. For example, routes
      // "routes/web.kscript" and controller "controllers/accounts.kscript" give
      // "../controllers/accounts.kscript".
      values["controller_import"] = ImportPath(root, routesPath, controller);
      values["api_controller_import"] = ImportPath(root, apiRoutesPath, controller);
      values["sign_up_import"] = ImportPath(root, controller, Join(values["paths.requests"], "sign-up" + values["ext"]));

      var files = new ProjectTemplate() {
        Name = "auth",
        Files = Resources().Where(f => !RouteTemplates.Contains(f.Path)).ToList(),
      }.Render(values);
      // Without force, any rendered file that already exists aborts the run, and the error names
      // every such file in ordinal order.
      if (!force) {
        var conflicts = files.Keys.Where(f => File.Exists(Path.Combine(root, f))).OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (conflicts.Count > 0) {
          throw new StubException($"This project already has {string.Join(", ", conflicts)}. Use --force to replace {(conflicts.Count == 1 ? "it" : "them")}.");
        }
      }

      var routeResults = new List<(string File, string Content, bool Existing)>();
      // Each route template is merged into its chosen file. A template whose header has a when key
      // is skipped unless the value it names is set.
      foreach (var (name, file) in new[] { ("routes.kscript", routesPath), ("api-routes.kscript", apiRoutesPath) }) {
        var entry = Resources().First(f => f.Path == name);
        var (header, body) = Scaffolder.SplitHeader(entry.Content, name);
        if (header.TryGetValue("when", out var condition) && !StubTemplate.IsSet(values.GetValueOrDefault(condition.Trim()))) {
          continue;
        }
        var all = Path.Combine(root, file);
        var existing = File.Exists(all);
        var xml = RouteMaker.IsXmlRoutes(all, existing, format);
        var api = name.StartsWith("api", StringComparison.Ordinal);
        // Line endings are normalised so that the line-by-line comparisons below work. A missing
        // file starts from RouteMaker.NewRoutesFile.
        var text = existing ? File.ReadAllText(all).Replace("\r\n", "\n") : RouteMaker.NewRoutesFile(api, xml);
        var paths = api ? passkeys ? new[] { "/me" } : new[] { "/tokens", "/me" } : Paths;
        // Blank lines at the edges and trailing whitespace are removed. The lines are converted to
        // XML form when the target file is XML.
        var lines = StubTemplate.Render(body, values).Trim('\n').Split('\n').Select(l => l.TrimEnd()).ToList();
        if (xml) {
          lines = RouteMaker.ToXmlLines(lines);
        }
        if (passkeys) {
          var kitLines = string.Join("\n", lines);
          // Wrapping the kit lines in a root element lets KitRoutes parse them, which gives the
          // exact routes the kit adds.
          var combined = xml
            ? "<KScript.Routes>\n" + kitLines + "\n</KScript.Routes>"
            : "Routes {\n" + kitLines + "\n}";
          var addedRoutes = KitRoutes(combined, xml);
          var reserved = addedRoutes.Select(r => r.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
          // The kit must own these paths. It never adds the API's /tokens, so a password kit's
          // token route counts as a clash; the reset paths are among its own web routes.
          foreach (var path in api ? new[] { "/tokens" } : new[] { "/forgot-password", "/reset-password", "/reset-password/{token}" }) {
            reserved.Add(path);
          }
          // Other route files with the same trimmed prefix would serve the same URLs, so their
          // routes count as clashes too. For example, prefixes "/" and "" both trim to "".
          var targetPrefix = passkeyRoutes.FirstOrDefault(r => r.File == file)?.Prefix ?? (api ? values["api_prefix"] : "");
          foreach (var other in passkeyRoutes.Where(r => r.File != file && r.Prefix.Trim('/') == targetPrefix.Trim('/'))) {
            var otherPath = Path.Combine(root, other.File);
            if (!File.Exists(otherPath)) {
              continue;
            }
            var existingRoutes = KitRoutes(File.ReadAllText(otherPath), !MarkupParser.IsCodePath(otherPath));
            var clash = existingRoutes.FirstOrDefault(r => reserved.Contains(r.Path));
            // clash is a value tuple, so when nothing is found its Path is null.
            if (clash.Path != null) {
              throw new StubException(other.File + " already has a " + clash.Path + " route on the same prefix.");
            }
          }
          var existingKit = KitRoutes(text, xml).Where(r => reserved.Contains(r.Path)).ToList();
          if (existingKit.Count > 0) {
            // Tuple equality compares path, name, target and middleware. With force, a file that
            // already holds exactly the kit's routes is skipped rather than given duplicates. Any
            // partial or differing overlap throws, even with force.
            if (force && existingKit.Count == addedRoutes.Count && addedRoutes.All(existingKit.Contains)) {
              continue;
            }
            throw new StubException(file + " already has a " + existingKit[0].Path + " route. Remove the overlapping sign-in routes before adding the passkey kit.");
          }
        } else {
          // With force and every path present, the kit counts as installed. For the web file this
          // holds only if accounts.sign_in appears; otherwise another kit owns those paths.
          if (force && paths.All(p => HasPath(text, p, xml))) {
            if (api || text.Contains("accounts.sign_in", StringComparison.Ordinal)) {
              continue;
            }
            throw new StubException("This project already has different sign-in routes. Remove the existing auth routes before switching sign-in kits.");
          }
          // Without force, any one taken path aborts. With force and only some paths present, the
          // routes are added anyway.
          var taken = paths.FirstOrDefault(p => HasPath(text, p, xml));
          if (!force && taken != null) {
            throw new StubException(file + " already has a " + taken + " route. Remove it, or use --force to add the sign-in routes anyway.");
          }
        }

        // The leading import lines are split from the route entries. Imports whose trimmed text
        // already appears in the file are dropped so they aren't duplicated.
        var imports = lines.TakeWhile(l => Regex.IsMatch(l, xml ? @"^\s*<import\b" : @"^\s*import\b")).ToList();
        var entries = lines.Skip(imports.Count).SkipWhile(l => l.Trim().Length == 0).ToList();
        imports = imports.Where(i => !text.Split('\n').Any(l => l.Trim() == i.Trim())).ToList();
        // The merged and tidied content is held here until the write phase.
        routeResults.Add((file, ScriptFormat.Tidy(all, RouteMaker.Insert(text, imports, entries, xml, file), FormatOptions.From(project)), existing));
      }

      var configPath = project?.FilePath;
      var configText = configPath != null ? File.ReadAllText(configPath).Replace("\r\n", "\n") : null;
      if (passkeys && configPath == null) {
        configPath = Path.Combine(root, "kscript.json");
      }
      // Passkeys always produce config, starting from "{}" when there is none. The password kit
      // adds its types rule only to existing config that has no "types" key, and AddPasswordRule
      // gives null when the text has no brace.
      string configUpdated = passkeys
        ? PasskeyConfig(configText ?? "{}", configPath, options, project)
        : configText != null && !Regex.IsMatch(configText, @"""types""\s*:") ? AddPasswordRule(configText) : null;
      string publishedModel = null;
      var usersGiven = string.Equals(options.GetValueOrDefault("users"), "files", StringComparison.OrdinalIgnoreCase);
      var passkeyConfigure = passkeys ? (Func<string, string>)PasskeyUser : null;
      // When the user model is neither "files" nor configured, http.auth.users is pointed at User.
      // With no config at all, the seed is an empty object that carries the password rule. The
      // model is published only if the project has none.
      if (!usersGiven && project?.Http.Auth.Users == null) {
        configPath ??= Path.Combine(root, "kscript.json");
        configUpdated = SetJsonProperty(configUpdated ?? configText ?? AddPasswordRule("{\n}\n"), new[] { "http", "auth", "users" }, JsonConfigEdit.Quote("User"));
        var model = Publisher.Find("User");
        if (Publisher.Existing(root, project, model) == null) {
          publishedModel = Publisher.PathFor(project, model, format);
        }
      }
      // The passkey kit adapts a User model the project already has, as it adapts one it
      // publishes.
      string changedModel = null, changedModelText = null;
      // This applies only when User is the effective users model and the passkey kit isn't
      // publishing one itself.
      if (passkeys && publishedModel == null && !usersGiven && (project?.Http.Auth.Users ?? "User") == "User"
          && Publisher.Existing(root, project, Publisher.Find("User")) is { } own) {
        var modelText = File.ReadAllText(Path.Combine(root, own)).Replace("\r\n", "\n");
        // The is var pattern always matches; it only captures the result. A model that comes back
        // unchanged isn't recorded.
        if (PasskeyUser(modelText) is var adapted && adapted != modelText) {
          (changedModel, changedModelText) = (own, adapted);
        }
      }
      // The regex looks for a "mail" key anywhere in the text, so the password kit seeds
      // config.mail.from only when no such key exists.
      if (!passkeys && !Regex.IsMatch(configUpdated ?? configText ?? string.Empty, @"""mail""\s*:")) {
        configPath ??= Path.Combine(root, "kscript.json");
        var seed = configUpdated ?? configText ?? "{\n}\n";
        var app = project?.AppName ?? Path.GetFileName(root);
        configUpdated = SetJsonProperty(seed, new[] { "config", "mail", "from" }, "{ \"address\": \"hello@example.com\", \"name\": " + JsonConfigEdit.Quote(app) + " }");
      }
      // Config whose text is unchanged is neither rewritten nor reported.
      if (configUpdated == configText) {
        configUpdated = null;
      }

      if (!dryRun) {
        foreach (var (relative, content) in files) {
          var fileName = Path.Combine(root, relative);
          Directory.CreateDirectory(Path.GetDirectoryName(fileName));
          File.WriteAllText(fileName, content);
        }
        foreach (var (relative, content, _) in routeResults) {
          var fileName = Path.Combine(root, relative);
          Directory.CreateDirectory(Path.GetDirectoryName(fileName));
          File.WriteAllText(fileName, content);
        }
        if (configUpdated != null) {
          File.WriteAllText(configPath, configUpdated);
        }
        if (publishedModel != null) {
          // passkeyConfigure hands PasskeyUser to Publish, so a newly published model gets the
          // same passkey adaptation as an existing one.
          Publisher.Publish(root, Publisher.Find("User"), options, false, false, passkeyConfigure);
        }
        if (changedModel != null) {
          File.WriteAllText(Path.Combine(root, changedModel), changedModelText);
        }
      }

      // Route files are reported first. Created files follow, with non-HTML before HTML and each
      // group in ordinal order.
      foreach (var (relative, _, existing) in routeResults) {
        result.Files.Add((existing ? "Added to" : "Created", relative));
      }
      foreach (var relative in files.Keys.OrderBy(f => f.EndsWith(".html", StringComparison.Ordinal) ? 1 : 0).ThenBy(f => f, StringComparer.Ordinal)) {
        result.Files.Add(("Created", relative));
      }
      if (publishedModel != null) {
        result.Files.Add(("Published", publishedModel));
      }
      if (changedModel != null) {
        result.Files.Add(("Changed", changedModel));
      }
      if (configUpdated != null) {
        result.Files.Add((passkeys ? "Configured passkeys in" : "Configured sign-in in", Path.GetRelativePath(root, configPath).Replace('\\', '/')));
      }

      result.Next.Add("kscript serve, then open /register to make an account and /account to see it.");
      if (passkeys) {
        result.Next.Add("Set http.auth.passkey_origin to your public HTTPS origin before deploying. Add a backup passkey on /account.");
      } else {
        result.Next.Add("Verification and password reset emails are written to the server's log until config.mail in kscript.json names a mail server (see the Mail guide).");
      }
      if (changedModel != null) {
        result.Next.Add("kscript db diff, then kscript db migrate, so the users table takes the User model's changes.");
      }
      if (wantsApi && passkeys) {
        result.Next.Add("Create a token on /account to call " + values["api_prefix"] + "/me.");
      }
      if (wantsApi && !passkeys) {
        result.Next.Add("POST " + values["api_prefix"] + "/tokens with { \"email\": …, \"password\": … } gives a token for Authorization: Bearer.");
      }
      if (project?.Http.Routes == null) {
        // Without http.routes, a route file is served only if its name, with .kscript or .ks.xml
        // stripped, is one of the default route names. Each other file gets a hint.
        foreach (var entry in routeResults.Where(e => !HttpSettings.DefaultRouteNames.Contains(Regex.Replace(e.File, @"\.(kscript|ks\.xml)$", "")))) {
          var file = entry.File;
          result.Next.Add("kscript serve only finds " + file + " once kscript.json lists it in http.routes.");
        }
      }
      return result;
    }

    /// <summary>Points users at the pluggable User model and copies it, unless the project already has one.</summary>
    public static IEnumerable<string> UseUserModel(string root, string format) {
      // This is an iterator, so the config write and the publish run only when the caller
      // enumerates the result.
      var project = ProjectConfig.FindAndLoad(root);
      var config = project?.FilePath ?? Path.Combine(root, "kscript.json");
      var text = File.Exists(config) ? File.ReadAllText(config).Replace("\r\n", "\n") : "{\n}\n";
      File.WriteAllText(config, SetJsonProperty(text, new[] { "http", "auth", "users" }, JsonConfigEdit.Quote("User")));
      var model = Publisher.Find("User");
      // The project is loaded again after the write, so this check sees the updated config.
      if (Publisher.Existing(root, ProjectConfig.FindAndLoad(root), model) != null) {
        yield break;
      }
      yield return Publisher.Publish(root, model, new Dictionary<string, string> { ["syntax"] = format }, false, false);
    }

    /// <summary>The User model with both sign-in methods optional, and the name a passkey sign-up gives (Passkeys.Handle).</summary>
    internal static string PasskeyUser(string text) {
      // Matches field lines of the code form (email: email) and the XML form (<field name="email"
      // type="email" />) at any indent. Any other layout leaves the text unchanged.
      text = Regex.Replace(text, @"(?m)^([ \t]+)(email|password): \2$", "$1$2?: $2");
      // The backreference needs the type to equal the field name, so <field name="email"
      // type="email" becomes <field name="email?" type="email".
      text = Regex.Replace(text, @"(<field name="")(email|password)("" type=""\2"")", "$1$2?$3");
      // A name field that is already present, optional or not, stops any name field being added.
      if (Regex.IsMatch(text, @"(?m)^[ \t]+name\??:|<field name=""name\??""")) {
        return text;
      }
      // $0 keeps the matched email line, and a name line with the same indent follows it, so "
      // email?: email" gains "  name?: string" below it.
      text = Regex.Replace(text, @"(?m)^([ \t]+)email\?: email$", "$0\n$1name?: string");
      return Regex.Replace(text, @"(?m)^([ \t]+)<field name=""email\?"" type=""email"" />$", "$0\n$1<field name=\"name?\" type=\"string\" />");
    }

    static string PasskeyConfig(string json, string file, Dictionary<string, string> options, ProjectConfig project) {
      var origin = options.GetValueOrDefault("origin") ?? project?.Http.Auth.PasskeyOrigin ?? $"http://localhost:{project?.Serve.Port ?? 8080}";
      json = SetJsonProperty(json, new[] { "http", "auth", "passkey_origin" }, JsonConfigEdit.Quote(origin));
      json = SetJsonProperty(json, new[] { "http", "auth", "passkey_signup" }, "true");
      if (options.TryGetValue("rp-id", out var rpId)) {
        json = SetJsonProperty(json, new[] { "http", "auth", "passkey_rp_id" }, JsonConfigEdit.Quote(rpId));
      }
      // The JSON is parsed again to validate it. A null origin means the parse rejected the value,
      // and its passkey warnings become the error message.
      var configured = ProjectConfig.Parse(json, file);
      if (configured.Http.Auth.PasskeyOrigin == null) {
        throw new StubException(string.Join(" ", configured.Warnings.Where(w => w.Contains("passkey", StringComparison.Ordinal))));
      }
      return json;
    }

    static string SetJsonProperty(string json, string[] path, string value) {
      // The factory builds the exception used when the settings path can't be set.
      return JsonConfigEdit.SetProperty(json, path, value, () => new StubException("The http and auth settings in kscript.json must be objects."));
    }

    /// <summary>
    /// Resources are read again on each call. Content has CRLF normalised, and entries are sorted
    /// by path in ordinal order.
    /// </summary>
    static List<(string Path, string Content)> Resources() {
      var asm = typeof(AuthMaker).Assembly;
      return asm.GetManifestResourceNames()
        .Select(n => (Name: n, Path: n.Replace('\\', '/')))
        .Where(n => n.Path.StartsWith(ResourcePrefix, StringComparison.Ordinal))
        .Select(n => {
          using var stream = asm.GetManifestResourceStream(n.Name);
          using var reader = new StreamReader(stream);
          return (Path: n.Path.Substring(ResourcePrefix.Length), Content: reader.ReadToEnd().Replace("\r\n", "\n"));
        })
        .OrderBy(f => f.Path, StringComparer.Ordinal)
        .ToList();
    }

    static string Folder(ProjectConfig project, string name) {
      // The configured or default folder is taken with slashes normalised and trimmed, so
      // "/controllers/" becomes "controllers". An empty result becomes ".", which makes Join
      // return the bare file name.
      var folder = (project?.PathFor(name) ?? ProjectConfig.DefaultPaths[name]).Replace('\\', '/').Trim('/');
      return folder.Length == 0 ? "." : folder;
    }

    static string Join(string folder, string file) {
      return folder == "." ? file : folder + "/" + file;
    }

    /// <summary>The listed route file for a web or API group, so the kit works on a renamed one.</summary>
    static string RoutesFile(string root, ProjectConfig project, bool api, string format) {
      // The first listed file of the matching kind wins. After that come existing files, checked
      // in name order and with .kscript before .ks.xml.
      var listed = project?.Http?.Routes?.FirstOrDefault(r => r.Api == api && !string.IsNullOrEmpty(r.File));
      if (listed != null) {
        return listed.File.Replace('\\', '/');
      }
      var extension = format == "xml" ? ".ks.xml" : ".kscript";
      foreach (var name in api ? new[] { "api", "routes/api" } : new[] { "routes", "routes/web" }) {
        foreach (var suffix in new[] { ".kscript", ".ks.xml" }) {
          if (File.Exists(Path.Combine(root, name + suffix))) {
            return name + suffix;
          }
        }
      }
      // When nothing is found, a new file is made in the requested format. With routes folder
      // "routes" and code format this gives "routes/web.kscript"; format "xml" gives ".ks.xml".
      return Join(Folder(project, "routes"), (api ? "api" : "web") + extension);
    }

    static string ImportPath(string root, string routesFile, string target) {
      // The result is relative to the directory of the routes file, with forward slashes.
      return Path.GetRelativePath(Path.GetDirectoryName(Path.Combine(root, routesFile)), Path.Combine(root, target)).Replace('\\', '/');
    }

    /// <summary>The project's web and API route files for the passkey kit.</summary>
    static List<RouteFile> PasskeyRouteFiles(string root, ProjectConfig project) {
      if (project?.Http.Routes != null) {
        // A listed file counts as API when it is flagged or named api.kscript or api.ks.xml. A
        // null prefix becomes "".
        return project.Http.Routes.Select(r => new RouteFile() {
          File = r.File.Replace('\\', '/'),
          Prefix = r.Prefix ?? string.Empty,
          Api = r.Api || Path.GetFileName(r.File) is "api.kscript" or "api.ks.xml",
        }).ToList();
      }
      var defaults = new List<RouteFile>();
      // Without a listing, only default-named files that exist are included, and the api one takes
      // the configured prefix or "/api".
      foreach (var name in HttpSettings.DefaultRouteNames) {
        var file = new[] { name + ".kscript", name + ".ks.xml" }.FirstOrDefault(f => File.Exists(Path.Combine(root, f)));
        if (file != null) {
          var api = Path.GetFileName(name) == "api";
          defaults.Add(new RouteFile() { File = file, Api = api, Prefix = api ? project?.Http.ApiPrefix ?? "/api" : "" });
        }
      }
      return defaults;
    }

    static List<(string Path, string Name, string To, string Middleware)> KitRoutes(string text, bool xml) {
      // Both forms are parsed into one element tree, and arguments are normalised through the
      // language catalog, so code and XML routes compare alike.
      var document = xml ? MarkupParser.Parse(text, DocumentKind.Script) : CodeParser.Parse(text);
      CodeArguments.Normalise(document, name => Language.Catalog.LanguageCatalog.Default.GetElement(name));
      var routes = new List<(string Path, string Name, string To, string Middleware)>();
      foreach (var element in document.DescendantElements()) {
        var name = Metadata.ElementInfo.BareName(element.Name);
        if (name is not ("Get" or "Put" or "Any" or "Post" or "Head" or "Patch" or "Route" or "Delete" or "Options" or "Resource")) {
          continue;
        }
        var path = element.GetAttributeValue("path");
        if (path == null) {
          continue;
        }
        var middleware = new Stack<string>();
        // The walk runs from the route out to the root. Group prefixes are prepended, so a Group
        // with prefix "/account/" around Get path "/tokens" gives "/account/tokens". Middleware is
        // pushed innermost first, so enumerating the stack lists it outermost first: "auth,csrf".
        for (var item = element; item != null; item = item.Parent) {
          var own = item.GetAttributeValue("middleware");
          if (own != null) {
            middleware.Push(own);
          }
          if (Metadata.ElementInfo.BareName(item.Name) == "Group") {
            var prefix = item.GetAttributeValue("prefix");
            if (prefix != null) {
              path = prefix.TrimEnd('/') + "/" + path.TrimStart('/');
            }
          }
        }
        // The path is stored with exactly one leading slash and no trailing slash.
        routes.Add(("/" + path.Trim('/'), name, element.GetAttributeValue("to"), string.Join(",", middleware)));
      }
      return routes;
    }

    /// <summary>A route line literally registers the path, not just one that ends the same way.</summary>
    static bool HasPath(string text, string path, bool xml) {
      // The match must start right at the path value, so path: "/admin/login" doesn't match
      // "/login". In code form, a comma or closing paren must follow.
      return Regex.IsMatch(text, xml ? "\\bpath=\"" + Regex.Escape(path) + "\"" : "\\bpath:\\s*\"?" + Regex.Escape(path) + "\"?\\s*[,)]");
    }

    /// <summary>Adds a password rule to kscript.json, so register and password screens stop at a short one.</summary>
    internal static string AddPasswordRule(string json) {
      // Text with no opening brace gives null, and callers treat that as no change.
      var brace = json.IndexOf('{');
      if (brace < 0) {
        return null;
      }

      var endOfLine = json.IndexOf('\n', brace);
      var empty = Regex.IsMatch(json.Substring(brace + 1), @"^\s*\}");
      var rule = "  // New passwords (@register, @reset_password) must be at least this long.\n  \"types\": { \"password\": { \"min\": 10 } }" + (empty ? "\n" : ",\n");
      // The rule goes on a new line straight after the brace when the object is empty, when the
      // text has no newline, or when content follows the brace on its line. For example, "{\n}\n"
      // becomes "{\n", then the rule line, then "}\n".
      if (endOfLine < 0 || json.Substring(brace + 1, endOfLine - brace - 1).Trim().Length != 0 || empty) {
        return json.Substring(0, brace + 1) + "\n" + rule + json.Substring(brace + 1).TrimStart();
      }

      var insertAt = endOfLine + 1;
      // Otherwise the rule goes after the brace line, and after a leading $schema line if there is
      // one, followed by a comma.
      var schemaLine = Regex.Match(json.Substring(insertAt), @"^\s*""\$schema""[^\n]*\n");
      if (schemaLine.Success) {
        insertAt += schemaLine.Length;
      }
      return json.Substring(0, insertAt) + rule + json.Substring(insertAt);
    }
  }
}
