using KScript.Auth;
using KScript.Auth.Provider;
using KScript.Output;
using KScript.Pages;
using KScript.Projects;
using KScript.Runtime;

namespace KScript.Http;

/// <summary>Runs a site folder as a web server: <c>kscript serve</c> and <c>kscript host</c>.</summary>
public static class HttpServer
{
    /// <summary>Serves until Ctrl+C or <paramref name="stop"/> is cancelled. Returns an exit code.</summary>
    /// <param name="report">Passed on to the page server, which calls it once it listens.</param>
    public static Task<int> RunAsync(
        string siteFolder, ProjectConfig? project, int port, string host, TextWriter? error,
        CancellationToken stop = default, Func<Microsoft.AspNetCore.Http.HttpRequest, Task<PageResult?>>? handle = null,
        Action<string>? report = null, bool liveReload = false, bool productionMode = false)
    {
        // Settings are read from the startup config, so it must load before the site options below
        // are set.
        var app = new HttpApp(siteFolder, project, error) { Production = productionMode };
        app.LoadStartupConfig(); // before any routes load
        var site = app.PageSite;
        // In production, error pages leave out details.
        site.HideErrorDetails = productionMode;
        site.RequestTimeout = app.Settings.Timeout;
        site.Outbound = new OutboundPolicy(app.Settings.OutboundAllow);
        site.RenderPage = app.RenderFilePage;
        // The routes load once before the server accepts requests, so an error in them shows at
        // startup instead of on the first request.
        if (app.HasRoutes)
            try
            {
                // Loading the table here compiles the routes. A KScriptException is only logged,
                // so the server still starts.
                var routes = app.Table();
                // The log can be null, and then nothing is printed.
                if (error is not null)
                {
                    var show = new CliOutput(error);
                    show.Info($"Routes: {routes.Routes.Count} from " +
                              $"{string.Join(", ", app.Files.Select(f => Path.GetFileName(f.Path)))} " +
                              "(kscript routes lists them).");
                    if (app.ServesOpenApi)
                        show.Info("API docs: [/_api], made from the routes (/_openapi.json and /_openapi.yaml for tools).");
                }
            }
            catch (KScriptException ex)
            {
                if (error is not null)
                    ErrorReport.Write(error, "The routes have an error; requests get an error page until it is fixed.", ex);
            }
        // The auth provider's endpoints start with the server.
        if (app.Settings.Auth.Provider is not null)
            ProviderEndpoints.Start(app, error, stop);
        // {client_origins} in a configured header stands for the provider's client origins.
        string origins = app.Settings.Auth.Provider is null ? string.Empty
            : string.Join(' ', OidcProvider.For(app.Auth).ClientOrigins.Order(StringComparer.Ordinal));
        // When {client_origins} is empty it leaves a double space. That space is collapsed once
        // and the ends are trimmed: "a {client_origins} b" becomes "a b".
        foreach (var header in app.Settings.Headers)
            site.Headers[header.Key] = header.Value.Replace("{client_origins}", origins, StringComparison.Ordinal)
                .Replace("  ", " ").Trim();
        // The before hook answers first; the route and auth endpoints answer what it leaves.
        Func<Microsoft.AspNetCore.Http.HttpRequest, Task<PageResult?>>? handler =
            app.HasRoutes || app.Settings.Auth.PasskeyOrigin is not null || app.Settings.Auth.Provider is not null ? app.HandleAsync : null;
        // A non-null result from the before hook wins; null passes the request on to the handler.
        var serve = handle is null ? handler
            : async request => await handle(request) ?? (handler is null ? null : await handler(request));
        LocalApi.Install();
        LocalApi.Serve(app);
        // Live reload watches the project directory when there is a project, otherwise the site
        // root.
        return RunAndForget(app, PageServer.RunAsync(site, port, host, error, serve, stop, report,
            liveReload ? project?.Directory ?? site.Root : null));
    }

    /// <summary>Files under <c>storage_path:</c> hold the local database and the auth stores. Hide them
    /// from the page server, or anyone who can reach the server could download them.</summary>
    internal static void ProtectStorage(PageSite site, string projectRoot, AuthSettings settings,
        ConfigValue? config = null)
    {
        // HiddenFiles and HiddenFolders hold paths relative to the site root with forward slashes.
        string Relative(string path) => Path.GetRelativePath(site.Root, path).Replace('\\', '/');
        // Each database file is hidden under its own name and with each suffix, so data.db also
        // hides data.db-wal.
        foreach (var file in Data.DataPackage.LocalDatabaseFiles(projectRoot, config))
            foreach (var suffix in new[] { "", "-journal", "-wal", "-shm" })
                site.HiddenFiles.Add(Relative(file) + suffix);

        // The auth stores: users and passkeys in the data folder; sessions, tokens and resets in the
        // state folder. Where the site root lies inside one of them, the whole site is hidden ('.').
        void HideAuthStores(string data, string state)
        {
            foreach (var (parent, name) in new[] { (data, "users"), (data, "_passkeys"),
                (state, "sessions"), (state, "tokens"), (state, "resets") })
            {
                var folder = Path.Combine(parent, name);
                // The site root's path relative to the store folder does not climb out with ".."
                // only when the root is the folder or inside it. For example, store /p/data/users
                // with root /p/data/users/www gives "www". A rooted result means another drive.
                var relative = Path.GetRelativePath(folder, site.Root).Replace('\\', '/');
                var inside = !Path.IsPathRooted(relative) && relative != ".."
                    && !relative.StartsWith("../", StringComparison.Ordinal);
                site.HiddenFolders.Add(inside ? "." : Relative(folder));
            }
        }
        var (authData, authState) = AuthApp.StorageFolders(projectRoot,
            AppFolders.AppNameFor(projectRoot, null), settings);
        HideAuthStores(authData, authState);
        // The auth settings may name their own folder.
        if (settings.Folder is { } folder)
        {
            // A relative auth folder is resolved against the project root, and it serves as both
            // the data and the state folder.
            var full = Path.GetFullPath(folder, projectRoot);
            HideAuthStores(full, full);
        }
    }

    // The local API stops when the server does.
    private static async Task<int> RunAndForget(HttpApp app, Task<int> server)
    {
        // LocalApi stops even when the server fails or is cancelled.
        try { return await server; }
        finally { LocalApi.Stop(app); }
    }

    /// <summary>Prints the API description <c>kscript openapi</c> writes: OpenAPI as JSON, or as
    /// YAML with <paramref name="yaml"/>.</summary>
    public static int WriteOpenApi(string siteFolder, ProjectConfig? project, bool yaml, string? outFile,
        TextWriter output, TextWriter error)
    {
        HttpApp app;
        // A missing site gives exit code 2, the same as having no route files; route errors give
        // 1.
        try { app = new HttpApp(siteFolder, project, null); }
        catch (FileNotFoundException ex) { ErrorReport.Write(error, ex); return 2; }
        if (!app.HasRoutes)
        {
            error.WriteLine("There are no route files in " + app.SiteRoot +
                            ", so there is no API to describe. Add api.kscript (or routes.kscript) with import KScript.Http and a Routes { } block.");
            return 2;
        }
        try
        {
            var description = OpenApi.Document(app, app.LoadRoutes(), project);
            var text = yaml ? OpenApi.ToYaml(description) : OpenApi.ToJson(description);
            if (outFile is null) { output.Write(text); return 0; }
            File.WriteAllText(outFile, text);
            // "paths" is always a dictionary in the document OpenApi.Document builds here.
            output.WriteLine($"Wrote {outFile} ({((Dictionary<string, object?>)description["paths"]!).Count} paths).");
            return 0;
        }
        catch (KScriptException ex) { ErrorReport.Write(error, ex); return 1; }
    }

    /// <summary>Compiles the site's route files and prints the table (<c>kscript routes</c>), as text
    /// (<paramref name="plain"/> for the editor) or as JSON with the merged schemas inline
    /// (<paramref name="json"/>).</summary>
    public static int ListRoutes(string siteFolder, ProjectConfig? project, TextWriter output, TextWriter error,
        bool verbose = false, bool plain = false, bool asJson = false)
    {
        HttpApp app;
        int NoRoutes()
        {
            new CliOutput(error).Error($"There are no route files in [{app.SiteRoot}]." +
                " Add routes.kscript (or api.kscript) with import KScript.Http and a Routes { } block, or routes.ks.xml starting with <KScript.Routes>.", true);
            return 2;
        }
        try { app = new HttpApp(siteFolder, project, null); }
        catch (FileNotFoundException ex) { ErrorReport.Write(error, ex); return 2; }
        // JSON output checks for routes later, after the startup config and the table load, and
        // fails only when there are no route files and no entries.
        if (!asJson && !app.HasRoutes) return NoRoutes();
        try
        {
            if (asJson)
            {
                // The merged route table as JSON, schemas inline.
                app.LoadStartupConfig();
                var routes = RouteCatalog.Entries(app, app.Table(), null, null, null, includeData: true);
                if (!app.HasRoutes && routes.Count == 0) return NoRoutes();
                output.WriteLine(Runtime.Values.ToJson(routes, indented: true));
                return 0;
            }
            if (plain) { output.Write(HttpApp.Describe(app.LoadRoutes(), app.SiteRoot)); return 0; }
            var cli = new CliOutput(output);
            // Print separates lines with "\n"; they are converted to the writer's own line ending.
            output.Write(HttpApp.Print(app.LoadRoutes(), app.SiteRoot, cli, verbose).Replace("\n", output.NewLine));
            return 0;
        }
        catch (KScriptException ex) { ErrorReport.Write(error, ex); return 1; }
    }
}
