/*
 * Lets kscript code send a request to the site's own application in process, with no socket.
 * Install registers Handle, which picks the application: the current request's app, or one AppFor
 * finds from the folder. Handle then copies cookies, authorization, ip and acting-as identity from
 * the current request or the host into the new request. It also fills parsed cookies and a
 * url-encoded form, runs HttpApp.Handle and turns the result into a LocalResponse, answering JSON
 * 404 when nothing matched. Serve and Stop keep running apps by site root, which AppFor prefers
 * outside tests; otherwise apps are cached per project file. ModelFormBinding adds the POST route
 * behind <ModelUpdate> and saves owned-record edits.
 */
using KScript.Runtime;
using KScript.Http;
using KScript.Auth;
using KScript.Data;
using KScript.Metadata;
using KScript.Pages;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Net;
using System.Reflection;


namespace KScript.Http;

/// <summary>
/// The KScript application server facade.
/// </summary>
public static class LocalApi
{
  /// <summary>
  /// The host.Items key under which each test host keeps its own application cache.
  /// </summary>
  const string TestAppsKey = "KScript.Http.TestApps";

  /// <summary>
  /// Applications keyed by project file path, each with the file's last write time it was built
  /// from.
  /// </summary>
  static readonly ConcurrentDictionary<string, (DateTime, HttpApp)> Apps = new(StringComparer.Ordinal);
  /// <summary>
  /// Applications started by Serve, keyed by site root; AppFor returns these first outside tests.
  /// </summary>
  static readonly ConcurrentDictionary<string, HttpApp> Serving = new(StringComparer.Ordinal);

  public static void Install()
  {
    // ??= keeps a handler that is already installed.
    LocalRequests.Handler ??= Handle;
  }

  public static void Serve(HttpApp app)
  {
    Serving[app.SiteRoot] = app;
  }

  public static void Stop(HttpApp app)
  {
    // Removes the entry only while it still maps to this app, so stopping an old app leaves a
    // newer one for the same root in place.
    Serving.TryRemove(new(app.SiteRoot, app));
  }

  /// <summary>
  /// Drive the host's application with a request dictionary, without network or sockets.
  /// </summary>
  internal static LocalResponse? Handle(KScriptHost host, string folder, Dictionary<string, object?> request)
  {
    // Inside a served request, the request goes to that request's own application; otherwise one
    // is looked up from the folder.
    var app = RequestContext.Current(host)?.App ?? AppFor(folder);

    if (app is null)
    {
      return null;
    }

    // Cookies, authorization and ip come from the current request, or from a request dictionary
    // the host keeps under KScript.I18n.Request.
    var server = RequestContext.Current(host)?.Request
      ?? (host?.Items.TryGetValue("KScript.I18n.Request", out var current) == true ? current as Dictionary<string, object?> : null);

    if (server is not null)
    {
      Forward(server, request);
    }

    // Acting-as values the host holds fill in only when neither the caller nor Forward set them.
    if (!request.ContainsKey("KScript.Auth.ActingAs")
      && host?.Items.TryGetValue("KScript.Auth.ActingAs", out var acting) == true)
    {
      request["KScript.Auth.ActingAs"] = acting;
    }

    if (!request.ContainsKey("KScript.Auth.ActingAsGuest")
      && host?.Items.TryGetValue("KScript.Auth.ActingAsGuest", out var guest) == true)
    {
      request["KScript.Auth.ActingAsGuest"] = guest;
    }

    // The request must carry a headers dictionary; cookies are parsed from its cookie header when
    // not given already.
    if (!request.ContainsKey("cookies")
      && ((Dictionary<string, object?>)request["headers"]!).GetValueOrDefault("cookie") is { } header)
    {
      request["cookies"] = ParseCookies(Values.ToStr(header));
    }

    if (!request.ContainsKey("form")
      && PageServer.IsUrlEncodedForm(Values.ToStr(((Dictionary<string, object?>)request["headers"]!).GetValueOrDefault("content-type"))))
    {
      request["form"] = PageServer.UrlEncodedForm(Values.ToStr(request.GetValueOrDefault("body")));
    }

    // Remove both reads and strips the flag, so the application never sees it; with the flag, no
    // match returns null instead of a 404.
    bool routesOnly = request.Remove("KScript.LocalRequests.RoutesOnly");

    var result = app.Handle(request);

    if (result is null && routesOnly)
    {
      return null;
    }

    // No route gives a JSON 404 naming the request's method and path.
    result ??= new()
    {

      Status = 404,
      Body = Values.ToJson(new Dictionary<string, object?>

      {

        ["error"] = $"No route for {request["method"]} {request["path"]}."
      }),
      ContentType = "application/json; charset=utf-8"

    };
    // Case-insensitive so result headers replace the Content-Type and Server defaults whatever
    // their casing.
    var headers = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["Content-Type"] = result.ContentType, ["Server"] = "kscript" };

    foreach (var (name, value) in result.Headers)
    {
      headers[name] = value;
    }

    if (result.Cookies.Count > 0)
    {
      // One cookie is a single string; several become a list of Set-Cookie values.
      headers["Set-Cookie"] = result.Cookies.Count == 1 ? result.Cookies[0] : result.Cookies.Select(c => (object?)c).ToList();
    }

    return new()
    {
      Status = result.Status,
      Reason = ReasonFor(result.Status),
      Body = result.Body ?? string.Empty,
      BodyBytes = result.BodyBytes,
      Headers = headers!
    };
  }

  /// <summary>
  /// The application for a request folder — the loaded project's nearest parent's application when it has no pages/ — re-read when the
  /// project file changes, so development keeps working without a restart.
  /// </summary>
  internal static HttpApp? AppFor(string folder, bool includePages = false)
  {
    // A test's host caches its applications on itself: siblings that run in parallel must not share one file watcher, which invalidates
    // the application at any moment; the host keeps it alive for as long as the test does.
    var host = AppFolders.TestHost;
    string? path = ProjectConfig.Find(folder);

    // Without a project file, a folder only gets an application when pages are wanted: a serving
    // app for the folder or a parent, else a fresh app with no config that isn't cached.
    if (path is null)
    {
      if (!includePages)
      {
        return null;
      }

      if (host is null)
      {
        for (var dir = new DirectoryInfo(folder); dir is not null; dir = dir.Parent)
        {
          if (Serving.TryGetValue(dir.FullName, out var serving))
          {
            return serving;
          }
        }
      }

      return new(folder, null, null);
    }

    var config = ProjectConfig.Load(path);

    // A running server's application wins over a cached one.
    if (host is null && Serving.TryGetValue(config.SiteRoot, out var started))
    {
      return started;
    }

    var apps = host is null ? Apps : TestApps(host);
    var stamp = File.GetLastWriteTimeUtc(path);

    // Comparing write times means an edit of the project file replaces the cached entry on the
    // next lookup.
    if (!apps.TryGetValue(path, out var cached) || cached.Item1 != stamp)
    {
      apps[path] = cached = (stamp, new(config.SiteRoot, config, null));
    }

    // Without includePages, an application with no routes counts as none.
    return includePages || cached.Item2.HasRoutes ? cached.Item2 : null;
  }

  static ConcurrentDictionary<string, (DateTime, HttpApp)> TestApps(KScriptHost host)
  {
    // The lock makes concurrent callers on one host share a single cache.
    lock (host.Items)
    {
      if (!host.Items.TryGetValue(TestAppsKey, out var value))
      {
        host.Items[TestAppsKey] = value = new ConcurrentDictionary<string, (DateTime, HttpApp)>(StringComparer.Ordinal);
      }

      return (ConcurrentDictionary<string, (DateTime, HttpApp)>)value!;
    }
  }

  static void Forward(Dictionary<string, object?> from, Dictionary<string, object?> to)
  {
    var headers = (Dictionary<string, object?>)to["headers"]!;
    // Read before copying, so a cookie header the new request set itself also stops the outer
    // request's parsed cookies from being copied.
    bool cookieOverride = headers.ContainsKey("cookie");

    if (from.GetValueOrDefault("headers") is Dictionary<string, object?> original)
    {
      foreach (string name in new[] { "cookie", "authorization" })
      {
        if (original.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value is { } value)
        {
          // The outer lookup ignores case; TryAdd keeps a value the new request already has.
          headers.TryAdd(name, value);
        }
      }
    }

    if (!cookieOverride && from.GetValueOrDefault("cookies") is Dictionary<string, object?> parsed)
    {
      to["cookies"] = new Dictionary<string, object?>(parsed, StringComparer.Ordinal);
    }

    // The outer ip always replaces the new request's.
    if (from.GetValueOrDefault("ip") is { } ip)
    {
      to["ip"] = ip;
    }

    if (from.TryGetValue("KScript.Auth.ActingAs", out var acting))
    {
      to .TryAdd("KScript.Auth.ActingAs", acting);
    }

    if (from.TryGetValue("KScript.Auth.ActingAsGuest", out var guest))
    {
      to .TryAdd("KScript.Auth.ActingAsGuest", guest);
    }
  }

  internal static Dictionary<string, object?> ParseCookies(string header)
  {
    var cookies = new Dictionary<string, object?>(StringComparer.Ordinal);

    // Parts without a name before = are skipped, one pair of quotes is stripped and the first of
    // repeated names wins: a=1; b="x y"; a=2 gives a=1 and b=x y.
    foreach (string part in header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      int index = part.IndexOf('=');

      if (index > 0)
      {
        string value = part[(index + 1)..].Trim();

        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
          value = value[1..^1];
        }

        cookies.TryAdd(part[..index].Trim(), value);
      }
    }

    return cookies;
  }

  static string ReasonFor(int status)
  {
    // Unknown codes give an empty reason.
    return ReasonPhrases.GetReasonPhrase(status);
  }
}

/// <summary>
/// Holds what one &lt;ModelUpdate&gt; allows: the model name, the owner column and the writable
/// fields.
/// </summary>
sealed record ModelFormBinding(string Model, string Owner, HashSet<string> Fields)
{
  internal static bool? Declare(ElementRun run)
  {
    var ctx = HttpPackage.Context(run);
    string name = run.VariableName("name", true), path = ModelFormPath.For(name);
    var binding = new ModelFormBinding(run.VariableName("model", true), run.VariableName("owner", true),

      NameList.Names(run.RequiredRaw("fields"), false).ToHashSet(StringComparer.Ordinal));

    // At least one field, and none of the form's reserved names, which Submit strips before
    // saving.
    if (binding.Fields.Count == 0 || binding.Fields.Overlaps(new[] { "_token", "_key", "_return" }))
    {
      throw run.Error("List the model fields the form may edit. _token, _key and _return are reserved.", "fields", "Config");
    }

    // Inherited middleware, then session auth and csrf, then the binding's own list.
    var middleware = ctx.MiddlewareFor(run).ToList();
    middleware.Add(new("auth", "session", null));
    middleware.Add(new("csrf", null, null));
    middleware.AddRange(HttpPackage.ResolveMiddleware(run, run.Raw("middleware"), "middleware"));

    // One POST route per binding at the path ModelFormPath gives for the name; the controller
    // closes over this binding and context.
    ctx.Add(run, new()
    {

      Name = "model-form." + name,
      Pattern = new(path),
      Methods = ["POST"],
      Middleware = middleware,
      Controller = new NativeFunction(name, call => binding.Submit(ctx, call)),
      ControllerName = binding.Model + " model form",
      Api = ctx.Api,
      Module = run.Module,
      File = run.Module.Path,
      Line = run.Module.Source.GetPosition(run.Element.Span.Start).Line + 1

    });

    return null;
  }

  HttpResponse Submit(RequestContext ctx, CallContext call)
  {
    var submitted = call.Map(0);
    // The x-kscript-model-form: save header marks a background save: errors come back as plain
    // text and success as 204 instead of a redirect.
    bool asyncSave = BuiltInMiddleware.Header(submitted, "x-kscript-model-form") == "save";

    HttpResponse Error(int code, string message)
    {
      return asyncSave ? HttpResponse.Text(message, code) : ctx.ErrorResponse(code, message);
    }

    var form = (Dictionary<string, object?>)submitted["form"]!;

    if (form.GetValueOrDefault("_key") is not string key || string.IsNullOrEmpty(key))
    {
      return Error(422, "The form needs a record key.");
    }

    var values = new Dictionary<string, object?>(form, StringComparer.Ordinal);
    values.Remove("_token");
    values.Remove("_key");
    values.Remove("_return");

    // The owner value is the signed-in user's id; without one the save is refused with 401.
    if (ctx.Auth.SessionUser?.GetValueOrDefault("id") is not { } owner)
    {
      return Error(401, "Sign in to save this form.");
    }

    // KScript.Auth manages its own user model through provider members: an application form must never be able to change its users'
    // own sign-in and role data.
    var auth = ctx.Auth.App.Users as ModelRecordStore;

    // When the model is the auth user store's model, fields naming sign-in data throw instead of
    // answering.
    if (auth?.Store.Name == Model && Fields.Overlaps(new[] { "email", "password", "password_hash" }))
    {
      throw new KScriptException("Use KScript.Auth to change sign-in details.", "Config");
    }

    var store = auth?.Store.Name == Model ? auth.Store : ModelStore.Load(call.Host, ctx.Auth.App.Root, Model, "ModelUpdate model");

    try
    {
      // UpdateOwned returning false answers 404.
      if (!store.UpdateOwned(key, Owner, Values.ToStr(owner), Fields, values))
      {
        return Error(404, "No editable record matches this form.");
      }
    }
    catch (KScriptException error) when (error.Type is "Shape" or "Type" or "Value" or "Validation")
    {
      return Error(422, error.Message);
    }

    if (asyncSave)
    {
      return new HttpResponse(204, string.Empty, null);
    }

    string? destination = form.GetValueOrDefault("_return") as string;
    // _return is followed only when AuthRequest.Safe accepts it, otherwise /; 303 makes the
    // browser follow with GET.
    return HttpPackage.Redirect(AuthRequest.Safe(destination) ? destination! : "/", 303);
  }
}
