using System.Net;
using System.Text.RegularExpressions;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using Microsoft.AspNetCore.WebUtilities;

namespace KScript.Pages;

/// <summary>
/// A tabbed page of a running site, held by <c>@visit(path)</c>, so a site tests itself in its own language.
/// It wraps the very same <see cref="PageSite"/> the server serves — resolve the URL, merge the start-up config,
/// render — and holds one thing the serving cycle threads around: the current document. The instance methods
/// drive it the way a user would, and each runs the matching <c>data-ks-on-X</c> handler through the same
/// http_live exchange the live client makes: <c>click(label)</c> a button, <c>change/press(label)</c> a control,
/// <c>fill(name, value)</c> a bound input's snapshot (read back through <c>$name</c>), <c>submit(label)</c> a form
/// (plain web forms follow the redirect). Label matching runs on tag-stripped text.
/// </summary>
public sealed class PageVisit : IKObject
{
    private readonly PageSite site;
    private const int MaxRedirects = 5;
    private readonly KScriptHost host;
    private readonly string folder;
    // Events a handler diverts travel in its block's data-ks-events attribute, and any
    // handler they reach may divert again, so one visible gesture travels at most this
    // many hops before the remaining events are dropped.
    private const int MaxEventHops = 16;
    // The headers a test script sends, merged into every dispatch through the site's routes.
    private readonly Dictionary<string, object> headers = new(StringComparer.OrdinalIgnoreCase);
    // The tab's cookie jar, gathered from the Set-Cookie headers of earlier
    // answers. The real client keeps one too; without it a token that only
    // ever travelled in Set-Cookie — the very first login — would look
    // unauthenticated on the next request.
    private readonly Dictionary<string, string> cookies = new(StringComparer.Ordinal);
    // Bound-input snapshots the test types before firing (fill below): they travel in the event record and clear
    // once the handler has read them, so two events never see each other's.
    private readonly Dictionary<string, object> binds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> typed = new(StringComparer.Ordinal);

    private PageVisit(PageSite site, string path, KScriptHost host, string folder)
    {
        this.site = site;
        this.host = host;
        this.folder = folder;
        Path = path;
    }

    public string TypeName => "page_visit";

    public string Path { get; private set; }
    public string? Html { get; private set; }
    public double Status { get; private set; }

    public string ToText() => "page " + Path;

    /// <summary>
    /// <c>@visit(path [, { headers }])</c>: serve the page the cycle would
    /// serve, exactly as the server lays it (start-up config, locale from the
    /// path, the address in Request), send the given headers — and a bearer
    /// token when one is passed — with the fetch, and keep the document.
    /// Refuses a path the site has no page at, and follows in-site redirects
    /// like the real client would when a route answers.
    /// </summary>
    public static PageVisit Open(CallContext call, string path, Dictionary<string, object>? options = null, string? bearer = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw call.Error("@visit() needs the address of a page, such as @visit('/') or @visit('/tasks').", "Argument");
        }
        // "tasks" and "/tasks" open the same page.
        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }
        // The site is the one the script belongs to: its owning module's folder,
        // or else the host's working folder, and the project found from there.
        var folder = call.Module?.Directory ?? call.Interpreter.Host.WorkingDirectory;
        var project = ProjectConfig.FindAndLoad(folder);
        var site = new PageSite(project?.SiteRoot ?? folder) { PublicRoot = project?.PublicRoot };
        var visit = new PageVisit(site, path, call.Interpreter.Host, folder);
        if (options is not null && options.GetValueOrDefault("headers") is { } given
            && Values.Unwrap(given) is Dictionary<string, object> headers)
        {
            foreach (var item in headers)
            {
                // Keys are lowercased and later duplicates overwrite earlier ones.
                visit.headers[item.Key.ToLowerInvariant()] = Values.ToStr(item.Value);
            }
        }
        if (!string.IsNullOrEmpty(bearer))
        {
            // A bearer token replaces any authorization header given in options.
            visit.headers["authorization"] = "Bearer " + bearer;
        }
        // A route for the path wins over a page file, as on the server.
        var routed = visit.Routed(call, "GET", path, null);
        if (routed is not null)
        {
            // A route answered: follow its redirects to the page the client would land on.
            visit.FollowRedirects(call, routed);
            return visit;
        }
        // The localhost base only splits path from query. The host is never contacted.
        var uri = new Uri(new Uri("http://localhost"), path);
        var route = site.Resolve(uri.AbsolutePath);
        if (route.Kind != PageRoute.RouteKind.Page)
        {
            throw call.Error($"@visit('{path}'): the site has no page at {uri.AbsolutePath}.", "NotFound");
        }
        var request = new Dictionary<string, object?>
        {
            [RequestFields.Path.Name] = uri.AbsolutePath,
            [RequestFields.Url.Name] = uri.PathAndQuery,
        };
        // Repeated query keys are joined with commas: "?t=a&t=b" gives t = "a,b".
        request[RequestFields.Query.Name] = QueryHelpers.ParseQuery(uri.Query).ToDictionary(q => q.Key, q => (object)q.Value.ToString());
        if (route.Locale is not null)
        {
            request[RequestFields.Locale.Name] = route.Locale;
        }
        try
        {
            var result = PageRenderer.RenderFile(new PageContext(site.Root, request) { StartupConfig = site.StartupConfig }, route.File!, route.Params);
            visit.Html = result.Body;
            visit.Status = result.Status;
            return visit;
        }
        catch (PageException error)
        {
            // A render failure surfaces as an Http error naming the path.
            throw call.Error($"@visit('{path}'): the page didn't render. {error.Message}", "Http");
        }
    }

    /// <summary>
    /// Serve a request through the site's routes — the same cycle the
    /// server runs, so a test mirrors what the client sees. null when no route
    /// defines the method + path; the caller falls back to the page folder.
    /// </summary>
    private LocalResponse? Routed(CallContext call, string method, string path, string? body,
        Dictionary<string, object?>? extra = null)
    {
        var uri = new Uri(new Uri("http://localhost"), path);
        // A copy, so per-request extras never leak into the tab's headers. Extras override tab
        // headers of the same name.
        var merged = new Dictionary<string, object?>(headers, StringComparer.OrdinalIgnoreCase);
        if (extra is not null)
        {
            foreach (var item in extra)
            {
                merged[item.Key] = item.Value;
            }
        }
        // Send the jar as a cookie header — what every browser does for us.
        // An explicit Cookie header from the test goes first, the jar after it.
        if (cookies.Count > 0)
        {
            var wire = string.Join("; ", cookies.Select(cookie => cookie.Key + "=" + cookie.Value));
            // An explicit Cookie header goes first and the jar after it: an own "a=1" with jar
            // b=2, c=3 gives "a=1; b=2; c=3".
            merged["cookie"] = merged.GetValueOrDefault("cookie") is { } own && Values.ToStr(own).Length > 0
                ? Values.ToStr(own) + "; " + wire
                : wire;
        }
        var request = new Dictionary<string, object?>
        {
            ["method"] = method,
            ["path"] = uri.AbsolutePath,
            ["url"] = uri.PathAndQuery,
            ["query"] = QueryHelpers.ParseQuery(uri.Query).ToDictionary(q => q.Key, q => (object)q.Value.ToString()),
            ["headers"] = merged,
            ["body"] = body ?? string.Empty,
        };
        var result = LocalRequests.TrySendToRoutes(host, folder, request);
        if (result is null)
        {
            return null;
        }
        // Everything the answer asked the browser to store, exactly as the
        // next request for the same site would carry it.
        var setCookies = result.Headers.GetValueOrDefault("Set-Cookie");
        // Set-Cookie may come as a list or a single value. Absent means nothing to store.
        foreach (var item in setCookies as List<object?> ?? (setCookies is null ? new List<object?>() : new List<object?> { setCookies }))
        {
            // Only the name=value before the first ';' is stored. Path, domain and expiry
            // attributes are ignored.
            var pair = Values.ToStr(item).Split(';')[0];
            var equals = pair.IndexOf('=');
            // A pair without '=' or with an empty name is skipped.
            if (equals <= 0)
            {
                continue;
            }
            var name = pair[..equals].Trim();
            var value = pair[(equals + 1)..].Trim();
            // An empty value is a deletion, even without an explicit Max-Age.
            if (value.Length == 0 || Values.ToStr(item).Contains("max-age=0", StringComparison.OrdinalIgnoreCase))
            {
                cookies.Remove(name);
            }
            else
            {
                cookies[name] = value;
            }
        }
        return result;
    }

    /// <summary>
    /// Follow the client's own redirects at the end of an action: a
    /// non-redirect answer keeps its document, an in-site redirect is fetched
    /// through the routes (at most <see cref="MaxRedirects"/> times), and a
    /// 404 is reported as a failure.
    /// </summary>
    private void FollowRedirects(CallContext call, LocalResponse response)
    {
        // hops counts redirects already followed. Five are followed, and a sixth throws.
        for (var hops = 0; ; hops++)
        {
            Status = response.Status;
            var destination = response.Status is >= 300 and < 400
                ? response.Headers.GetValueOrDefault("Location") as string
                : null;
            // Only an in-site absolute path is followed. An off-site or protocol-relative Location
            // keeps the 3xx status and its body as the document, and a non-string Location counts
            // as none.
            if (destination is null || !destination.StartsWith('/') || destination.StartsWith("//", StringComparison.Ordinal))
            {
                // A 404 throws, but any other final status, 500 included, is kept with its body.
                if (response.Status == 404)
                {
                    // A visit reports a route's 404 as a failure instead of keeping the page.
                    throw call.Error($"@visit('{Path}'): the site has no page at {Path} (its route answered 404).", "NotFound");
                }
                Html = response.Body ?? string.Empty;
                return;
            }
            if (hops >= MaxRedirects)
            {
                throw call.Error($"@visit('{Path}'): the page redirected more than {MaxRedirects} times.", "Http");
            }
            var followed = this.Routed(call, "GET", destination, null);
            if (followed is null)
            {
                throw call.Error($"@visit(): {Path} redirected to {destination}, which has no route.", "NotFound");
            }
            // Path moves only once the destination has a route, so the error above still names the
            // page that redirected.
            Path = destination;
            response = followed;
        }
    }

    // ------------------------------------------------------------ KScript surface

    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "path" => Path,
            "status" => Status,
            "html" => Html,
            "text" => Text(Html),
            _ => null,
        };
        // The bool is separate from the value, because html may legitimately be null.
        return name is "path" or "status" or "html" or "text";
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        // Every gesture returns the visit itself, so calls chain. Only an unknown name reports
        // null.
        result = this;
        switch (name)
        {
            case "click":
                Fire(call, "click", Label(call));
                return true;
            case "change":
                Fire(call, "change", Label(call));
                return true;
            case "press":
            {
                // A key, or a list of modifiers and a key.
                var keys = (call.Arg(0) as List<object?> ?? [call.Arg(0)])
                    .Select(k => Values.ToStr(k).ToLowerInvariant()).ToList();
                // The last non-modifier entry is the key, so a list of only modifiers is refused.
                var key = keys.LastOrDefault(k => !HandlerShorthands.ModifierKeys.Contains(k))
                    ?? throw call.Error("->press() needs a key, such as press('enter') or press(['ctrl', 's']).", "Argument");
                var ev = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["type"] = "keydown",
                    ["key"] = HandlerShorthands.KeyNames.TryGetValue(key, out var resolved) ? resolved : key,
                };
                foreach (var modifier in HandlerShorthands.ModifierKeys)
                {
                    ev[modifier] = keys.Contains(modifier);
                }
                // Without a non-blank "in" target, the first element with a keydown handler acts.
                Fire(call, "keydown", call.Arg(1, "in") is string target && target.Trim().Length > 0 ? target.Trim() : null, ev);
                return true;
            }
            case "submit":
            {
                var label = call.Has(0) ? Label(call) : null;
                // A form that carries its own submit handler runs it; otherwise a plain
                // web form sends on its own, like the browser would, and follows its redirect.
                var plain = this.HasHandler("submit", label) ? null : PlainForm(label);
                if (plain is not null)
                {
                    this.SubmitForm(call, plain, label);
                }
                else
                {
                    this.Fire(call, "submit", label);
                }
                return true;
            }
            case "fill":
            {
                // A leading $ is dropped, so fill('$name') and fill('name') target the same field.
                var field = Values.ToStr(call.Arg(0)).TrimStart('$');
                // Bound inputs are checked first, so a field both bound and named becomes a
                // snapshot.
                if (Html!.Contains("data-ks-bind=\"" + Values.HtmlEscape(field) + "\"", StringComparison.Ordinal))
                {
                    binds[field] = call.Arg(1);
                }
                else if (Html.Contains("name=\"" + Values.HtmlEscape(field) + "\"", StringComparison.Ordinal))
                {
                    // A plain web form: the next submit() sends what fill
                    // typed for the named inputs, exactly as the browser would.
                    typed[field] = Values.ToStr(call.Arg(1));
                }
                else
                {
                    throw call.Error($"->fill('{field}', ...): the page has no input bound to {field} or named {field}.", "NotFound");
                }
                return true;
            }
            case "classes":
                result = Classes(call, Label(call));
                return true;
            default:
                result = null;
                return false;
        }
    }

    /// <summary>
    /// Whether the page carries an element with the event's own handler whose text holds
    /// <paramref name="label"/> (any such element when there is no label).
    /// </summary>
    private bool HasHandler(string eventName, string? label)
    {
        foreach (Match start in StartTag.Matches(Html!))
        {
            if (!Regex.IsMatch(start.Groups[2].Value, @"\bdata-ks-on-" + eventName + "=\"\\d+\""))
            {
                continue;
            }
            // HasHandler accepts the label anywhere in the element's text, unlike Fire's exact
            // match for events other than submit.
            if (label is not null && !Text(Html![start.Index..ElementEnd(start)]).Contains(label, StringComparison.Ordinal))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The plain form a ->submit() drives when no live handler takes it: the
    /// one containing a submit control whose text is <paramref name="label"/>,
    /// or the form fill() has typed into, or the page's only form.
    /// null when there is nothing to submit.
    /// </summary>
    private Match? PlainForm(string? label)
    {
        var forms = StartTag.Matches(Html!).Where(t => t.Groups[1].Value.Equals("form", StringComparison.OrdinalIgnoreCase)).ToList();
        if (label is not null)
        {
            // With a label, only a form whose own submit control matches is chosen. With none,
            // submit falls back to Fire.
            return forms.FirstOrDefault(f => SubmitButton(f, label) is not null);
        }
        // With no label, the form holding an input fill() typed into comes first, then the page's
        // only form.
        var form = forms.FirstOrDefault(f => Inside(f).Any(t => Decode(Attribute(t, "name")) is { } name && typed.ContainsKey(name)));
        if (form is null && forms.Count == 1)
        {
            form = forms[0];
        }
        return form;
    }

    /// <summary>The start tags sitting inside a form's own markup.</summary>
    private IEnumerable<Match> Inside(Match form)
    {
        var end = ElementEnd(form);
        // Nested start tags are included, as is everything before the form's end tag.
        return StartTag.Matches(Html!).Where(t => t.Index > form.Index && t.Index < end);
    }

    /// <summary>
    /// The control a submit() carrying <paramref name="label"/> presses: a submit
    /// button or a submit/image input whose text, aria-label or title is the label,
    /// or — with no label — the first of either.
    /// </summary>
    private Match? SubmitButton(Match form, string? label) => Inside(form).FirstOrDefault(t =>
    {
        var tag = t.Groups[1].Value.ToLowerInvariant();
        // A button without a type submits; an input without a type never does.
        var type = (Attribute(t, "type") ?? (tag == "button" ? "submit" : "")).ToLowerInvariant();
        var isSubmit = (tag == "button" && type == "submit") || (tag == "input" && (type == "submit" || type == "image"));
        if (!isSubmit)
        {
            return false;
        }
        // A button is named by its inner text, an input by its value attribute.
        var text = tag == "button" ? Text(Html![t.Index..ElementEnd(t)]) : Decode(Attribute(t, "value")) ?? string.Empty;
        return label is null || text == label || Decode(Attribute(t, "aria-label")) == label || Decode(Attribute(t, "title")) == label;
    });

    private static string? Decode(string? value) => value is null ? null : WebUtility.HtmlDecode(value);

    /// <summary>
    /// Send a plain web form the way the browser would: the
    /// named successful controls — fill()'s typed values win over defaults,
    /// checked boxes count, the pressed button is the one named, the rest
    /// send nothing — fetched by method and action with the tab's headers
    /// and cookie jar, the tab carried to the page the answer points at.
    /// </summary>
    private void SubmitForm(CallContext call, Match form, string? label)
    {
        var fields = new List<KeyValuePair<string, string>>();
        var pressed = SubmitButton(form, label);
        foreach (var tag in Inside(form))
        {
            var kind = tag.Groups[1].Value.ToLowerInvariant();
            var name = Decode(Attribute(tag, "name"));
            // disabled counts as a bare word or followed by '=', whitespace or '/', so
            // data-disabled does not disable.
            if (string.IsNullOrEmpty(name) || Regex.IsMatch(tag.Groups[2].Value, @"(?:^|\s)disabled(?:[\s=/]|$)"))
            {
                continue;
            }
            string value;
            if (kind == "input")
            {
                var type = (Attribute(tag, "type") ?? "").ToLowerInvariant();
                if (type is "submit" or "image" or "button" or "reset" or "file")
                {
                    // Only the pressed control sends its name. With no label that is the form's
                    // first submit control.
                    if (tag.Index == pressed?.Index)
                    {
                        fields.Add(new KeyValuePair<string, string>(name, Decode(Attribute(tag, "value")) ?? ""));
                    }
                    continue;
                }
                // A checkbox or radio fill() typed into counts as checked and sends the typed
                // value; one left alone sends only when its markup carries checked.
                if ((type is "checkbox" or "radio") && !typed.ContainsKey(name)
                    && !Regex.IsMatch(tag.Groups[2].Value, @"(?:^|\s)checked(?:[\s=/]|$)"))
                {
                    continue; // checkboxes send only when checked; radios default unchecked
                }
                // A checkbox or radio without a value sends "on".
                value = Decode(Attribute(tag, "value")) ?? (type is "checkbox" or "radio" ? "on" : "");
            }
            else if (kind == "textarea")
            {
                var start = tag.Index + tag.Length;
                // The text up to the first </textarea after the start tag, entity-decoded.
                value = Decode(Html![start..Html.IndexOf("</textarea", tag.Index, StringComparison.OrdinalIgnoreCase)])!;
            }
            else if (kind == "select")
            {
                var options = Inside(tag).Where(o => o.Groups[1].Value.Equals("option", StringComparison.OrdinalIgnoreCase)).ToList();
                var chosen = options.FirstOrDefault(o => Regex.IsMatch(o.Groups[2].Value, @"(?:^|\s)selected(?:[\s=/]|$)"))
                    ?? options.FirstOrDefault();
                if (chosen is null)
                {
                    continue;
                }
                value = Decode(Attribute(chosen, "value")) ?? Text(Html![chosen.Index..ElementEnd(chosen)])!;
            }
            else if (kind == "button")
            {
                if (tag.Index != pressed?.Index)
                {
                    continue;
                }
                fields.Add(new KeyValuePair<string, string>(name, Decode(Attribute(tag, "value")) ?? ""));
                continue;
            }
            else
            {
                continue;
            }
            // A name fill() typed into is sent once, however many inputs share it, while untouched
            // names send every control. Two inputs named tag with values a and b send tag=a&tag=b,
            // but after fill('tag', 'x') only tag=x.
            if (!fields.Any(f => f.Key == name) || !typed.ContainsKey(name))
            {
                fields.Add(new KeyValuePair<string, string>(name, typed.TryGetValue(name, out var s) ? s : value));
            }
        }
        // Any method other than post, in any case, sends as GET.
        var method = (Attribute(form, "method") ?? "get").ToUpperInvariant() == "POST" ? "POST" : "GET";
        var action = Decode(Attribute(form, "action"));
        // An empty or missing action sends to the current path.
        var destination = string.IsNullOrEmpty(action) ? Path : action;
        if (!destination.StartsWith('/') || destination.StartsWith("//", StringComparison.Ordinal))
        {
            throw call.Error($"{call.Display}: the form sends to {destination}, which isn't a page of this site.", "Argument");
        }
        var encoded = string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value ?? "")));
        LocalResponse? response;
        if (method == "GET")
        {
            // The form's fields replace any query on the action: "/find?old=1" with q = "a b" goes
            // to "/find?q=a%20b".
            destination = destination.Split('?')[0] + (encoded.Length > 0 ? "?" + encoded : "");
            response = Routed(call, "GET", destination, null);
        }
        else
        {
            response = Routed(call, "POST", destination, encoded,
                new Dictionary<string, object?> { ["content-type"] = "application/x-www-form-urlencoded" });
        }
        // Path takes the destination, query included, before the answer is checked.
        Path = destination;
        // Typed values are spent by every submit, whatever it answered.
        typed.Clear();
        this.FollowRedirects(call, response ?? throw call.Error($"{call.Display}: the form sends to {destination}, which has no route.", "NotFound"));
    }

    /// <summary>
    /// The text a gesture names its element by: the first argument, trimmed, refused when it is missing or blank.
    /// </summary>
    private static string Label(CallContext call)
    {
        if (call.Arg(0) is not string label || label.Trim().Length <= 0)
        {
            throw call.Error($"{call.Display} needs the text of a button or link on the page, such as 'Add'.", "Argument");
        }
        return label.Trim();
    }

    /// <summary>
    /// Dispatch a <c>data-ks-on-X</c> handler the way the live client does: find the element carrying the event,
    /// send its directive through the http_live exchange, splice the answered html over the block it enclosed.
    /// An element matches by its text, aria-label, title or placeholder (a submit also by text it contains);
    /// with no label the first element carrying the event acts.
    /// </summary>
    private void Fire(CallContext call, string eventName, string? label, Dictionary<string, object?>? ev = null)
    {
        var attribute = "data-ks-on-" + eventName;
        var candidates = new List<(int Index, string Number, string? Args)>();
        foreach (Match start in StartTag.Matches(Html!))
        {
            var on = Regex.Match(start.Groups[2].Value, @"\b" + attribute + "=\"(\\d+)\"");
            if (!on.Success)
            {
                continue;
            }
            var end = ElementEnd(start);
            var text = Text(Html![start.Index..end]);
            // A control with no text, such as an input, is named by its enclosing label's text.
            if (text.Length == 0)
            {
                // An element with no text of its own goes by the label that encloses it.
                var around = this.EnclosingLabel(start.Index);
                if (around is not null)
                {
                    text = around;
                }
            }
            // && binds tighter than ||, so only submit also matches on contained text. aria-label,
            // title and placeholder match for every event, and an exact text match always does.
            if (label is null || text == label || (eventName == "submit" && text.Contains(label, StringComparison.Ordinal) || Attribute(start, "aria-label") == label
                    || Attribute(start, "title") == label || Attribute(start, "placeholder") == label))
            {
                candidates.Add((start.Index, on.Groups[1].Value, Attribute(start, "data-ks-args-" + on.Groups[1].Value) ?? Attribute(start, "data-ks-args")));
            }
        }
        if (candidates.Count == 0)
        {
            throw call.Error(label is null
                ? eventName == "submit"
                    ? $"{call.Display}: the page has no form with on-{eventName}."
                    : $"{call.Display}: nothing on the page has on-{eventName}."
                : $"{call.Display}: nothing on the page with the text '{label}' has on-{eventName}.", "NotFound");
        }
        // Candidates are kept in document order, and the first one acts.
        var (start1, number, args) = candidates[0];
        // The innermost enclosing live block is the last start tag before the element whose end
        // lies past it. Only that block is posted and spliced.
        var block = StartTag.Matches(Html!).Where(t => t.Index < start1 && t.Groups[2].Value.Contains("data-ks-live=\"", StringComparison.Ordinal)
            && ElementEnd(t) > start1).LastOrDefault();
        if (block is null)
        {
            throw call.Error($"{call.Display}: '{label}' isn't inside a live block, so it has nothing to run.", "Context");
        }
        this.Run(call, eventName, label, block, number, args, ev ?? new Dictionary<string, object?> { ["type"] = eventName });
    }

    /// <summary>
    /// Send a handler block's own directive: one http_live POST (or one POST to the block's route), its html
    /// spliced over the block it enclosed, the events it diverted delivered. The gestures above reach here
    /// through the element's data-ks-on-* number; the events a component diverts reach here through
    /// <see cref="DeliverEvents"/>, one hop further.
    /// </summary>
    private void Run(CallContext call, string eventName, string? label, Match block, string number, string? args,
        Dictionary<string, object?> ev, int hop = 0)
    {
        var end = ElementEnd(block);
        var blockHtml = Html![block.Index..end];
        // Only snapshots whose bound input sits in this block are sent. The rest wait for an event
        // in their own block.
        var binds = this.binds.Where(b => blockHtml.Contains("data-ks-bind=\"" + Values.HtmlEscape(b.Key) + "\"", StringComparison.Ordinal))
            .ToDictionary(b => b.Key, b => b.Value, StringComparer.Ordinal);
        // Every enclosing live block, outermost first, is decoded into an id and state pair. They
        // are sent only for a routed block.
        var parents = StartTag.Matches(Html!).Where(t => t.Index < block.Index && t.Groups[2].Value.Contains("data-ks-live=\"", StringComparison.Ordinal) && ElementEnd(t) > block.Index)
            .Select(t => (object?)new Dictionary<string, object?> { ["id"] = WebUtility.HtmlDecode(Attribute(t, "data-ks-live")), ["state"] = WebUtility.HtmlDecode(Attribute(t, "data-ks-state") ?? string.Empty) }).ToList();
        var body = new Dictionary<string, object?>
        {
            ["page"] = this.Path,
            ["block"] = WebUtility.HtmlDecode(Attribute(block, "data-ks-live")),
            ["handler"] = double.Parse(number, System.Globalization.CultureInfo.InvariantCulture),
            ["state"] = WebUtility.HtmlDecode(Attribute(block, "data-ks-state") ?? string.Empty),
            ["args"] = args is null ? null : WebUtility.HtmlDecode(args),
            ["binds"] = binds,
            // The event record the handler reads back.
            ["event"] = ev,
        };
        if (parents.Count > 0 && Attribute(block, "data-ks-route") is not null)
        {
            body["parents"] = parents;
        }
        var json = Values.ToJson(body);
        var id = Attribute(block, "id");
        var blockId = id is null ? null : WebUtility.HtmlDecode(id);
        var route = Attribute(block, "data-ks-route");
        if (route is not null)
        {
            // A route answers: one POST to the page's own path, the block's proof included.
            var routed = this.FireRouted(call, eventName, label, json, WebUtility.HtmlDecode(route), block.Index, end);
            // The snapshots this event carried are spent, whatever the route answered.
            foreach (var name in binds.Keys)
            {
                this.binds.Remove(name);
            }
            if (routed)
            {
                this.DeliverEvents(call, block.Index, blockId, hop);
            }
            return;
        }
        // The http_live path gets an empty header set, so the tab's headers and cookie jar do not
        // reach it.
        var result = PageServer.HandleLive(this.site, json, new Dictionary<string, object?>());
        this.Status = result.Status;
        // Any status but 200, including other 2xx answers, fails the gesture.
        if (result.Status != 200)
        {
            throw call.Error($"{call.Display} on '{label ?? eventName}' failed ({result.Status}): {result.Body}", "Http");
        }
        // Snapshots are dropped only after a 200. A failed answer throws first and leaves them for
        // the next event.
        foreach (var name in binds.Keys)
        {
            this.binds.Remove(name);
        }
        // The new html starts at the same index the old block did, so DeliverEvents can still find
        // it by block.Index.
        this.Html = this.Html!.Substring(0, block.Index) + result.Body + this.Html[end..];
        this.DeliverEvents(call, block.Index, blockId, hop);
    }

    /// <summary>
    /// The block's data-ks-events attribute carries the events a handler diverted, one record
    /// each. The attribute is removed, and each record is offered to the live blocks on the page:
    /// a block whose own on-event directive names the event (or no event) runs that handler as
    /// its own POST, the record's data echoed back. The hop bound stops two components answering
    /// each other forever.
    /// </summary>
    private void DeliverEvents(CallContext call, int blockStart, string? source, int hop)
    {
        // Match searches from blockStart onward, so the index check makes sure the tag found is
        // the block's own start tag and not a later one.
        var tag = StartTag.Match(Html!, blockStart);
        if (!tag.Success || tag.Index != blockStart || Attribute(tag, "data-ks-events") is not { } raw)
        {
            return;
        }
        // The attribute is stripped before delivery, so the same events are never delivered twice
        // when this block is touched again.
        this.Html = this.Html![..tag.Index] + Regex.Replace(tag.Value, @"\sdata-ks-events=""[^""]*""", string.Empty) + this.Html[(tag.Index + tag.Length)..];
        // A gesture runs at hop 0 and each delivery one hop further. The events answered at hop 16
        // are dropped unread.
        if (hop >= MaxEventHops
            || PageLive.ParseJson(WebUtility.HtmlDecode(raw)) is not List<object?> events)
        {
            return;
        }
        foreach (var record in events.OfType<Dictionary<string, object?>>())
        {
            var name = record.GetValueOrDefault("name") is { } n ? Values.ToStr(n) : null;
            var target = record.GetValueOrDefault("target") is { } t ? Values.ToStr(t) : null;
            // Every live block on the page is offered the record, in page order; a record
            // with a target reaches only the block of that id.
            var targets = StartTag.Matches(Html!).Where(IsBlock)
                .Select(m => WebUtility.HtmlDecode(Attribute(m, "data-ks-live"))).ToList();
            foreach (var live in targets)
            {
                // The block is found again by its data-ks-live id rather than by position, since
                // an earlier delivery may have moved it. With duplicate ids the first in page
                // order is used.
                var parent = StartTag.Matches(Html!).FirstOrDefault(m => IsBlock(m) && WebUtility.HtmlDecode(Attribute(m, "data-ks-live")) == live);
                // && binds tighter than ||: a block is skipped when it is missing, or when the
                // record names a target and the block's id is absent or differs.
                if (parent is null || target is not null && (Attribute(parent, "id") is not { } pid || WebUtility.HtmlDecode(pid) != target))
                {
                    continue;
                }
                // The parent's event directive for this event, if it has one: an on-event
                // directive naming a different event receives nothing.
                var directive = OwnedBy(parent).FirstOrDefault(m => Attribute(m, "data-ks-on-event") is not null
                    && (Attribute(m, "event-name") is not { } en || WebUtility.HtmlDecode(en) == name));
                if (directive is not null)
                {
                    var number = Attribute(directive, "data-ks-on-event")!;
                    var args = Attribute(directive, "data-ks-args-" + number) ?? Attribute(directive, "data-ks-args");
                    var ev = new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["type"] = "component",
                        ["name"] = name,
                        ["data"] = record.GetValueOrDefault("data"),
                        ["source"] = source,
                        ["hop"] = (double)(hop + 1),
                    };
                    // The parent's own block runs the handler, with the event record.
                    this.Run(call, "event", name, parent, number, args, ev, hop + 1);
                }
            }
        }
    }

    private static bool IsBlock(Match tag) => tag.Groups[2].Value.Contains("data-ks-live=\"", StringComparison.Ordinal);

    /// <summary>
    /// The tags a block owns: every tag inside it that no inner data-ks-live block
    /// already holds.
    /// </summary>
    private IEnumerable<Match> OwnedBy(Match block)
    {
        var end = ElementEnd(block);
        var inner = new List<(int From, int To)>();
        foreach (var tag in StartTag.Matches(this.Html!).Where(t => t.Index > block.Index && t.Index < end))
        {
            if (inner.Any(r => tag.Index >= r.From && tag.Index < r.To))
            {
                continue;
            }
            if (IsBlock(tag))
            {
                inner.Add((tag.Index, ElementEnd(tag)));
                continue;
            }
            yield return tag;
        }
    }

    /// <summary>
    /// A handler block whose page answers with a route: one POST to the
    /// page's path with the block's proof, the fragment spliced or the
    /// redirect followed. True only when a 2xx fragment landed, so the caller
    /// knows to deliver the events it carries; any answer of 400 or above fails.
    /// </summary>
    private bool FireRouted(CallContext call, string eventName, string? label, string json, string proof, int blockStart, int blockEnd)
    {
        var headers = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            ["content-type"] = "application/json",
            ["x-kscript-live"] = proof,
        };
        var response = this.Routed(call, "POST", this.Path, json, headers)
            ?? throw call.Error($"{call.Display}: {this.Path} has no route any more, so '{label ?? eventName}' has nothing to run.", "NotFound");
        this.Status = response.Status;
        // Only a 2xx marked as a fragment is spliced. The header must be exactly "1".
        if (response.Status is >= 200 and < 300
            && response.Headers.GetValueOrDefault("X-KScript-Fragment") as string == "1")
        {
            this.Html = this.Html![..blockStart] + response.Body + this.Html[blockEnd..];
            return true;
        }
        if (response.Status is >= 200 and < 400)
        {
            // An answer that isn't a fragment reloads the page at the current
            // path; a redirect is followed the way the client would.
            this.FollowRedirects(call, response.Status < 300 ? this.Routed(call, "GET", this.Path, null) ?? response : response);
            return false;
        }
        // Reached for 400 and above and also for anything below 200.
        throw call.Error($"{call.Display} on '{label ?? eventName}' failed ({response.Status}): {response.Body}", "Http");
    }

    /// <summary>The text of the innermost label element that encloses a position in the
    /// document, or null if there isn't one. Used to name a control that has no text of its own.</summary>
    private string? EnclosingLabel(int index)
    {
        var label = StartTag.Matches(this.Html!).LastOrDefault(t => t.Index < index
            && t.Groups[1].Value.Equals("label", StringComparison.OrdinalIgnoreCase) && ElementEnd(t) > index);
        return label is null ? null : Text(this.Html![label.Index..ElementEnd(label)]);
    }

    /// <summary>->classes(label): the class names on the first element whose own leading text is the label.</summary>
    private List<object?> Classes(CallContext call, string label)
    {
        foreach (Match start in StartTag.Matches(this.Html!))
        {
            // Only the text between the start tag and the next '<' counts: in
            // <button><b>Add</b></button> the b matches, not the button.
            var pointer = start.Index + start.Length;
            var next = this.Html!.IndexOf('<', pointer);
            if (WebUtility.HtmlDecode(this.Html[pointer..(next < 0 ? this.Html.Length : next)]).Trim() != label)
            {
                continue;
            }
            return WebUtility.HtmlDecode(Attribute(start, "class") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(c => (object?)c).ToList();
        }
        throw call.Error($"{call.Display}: nothing on the page has the text '{label}'.", "NotFound");
    }

    // ------------------------------------------------------------ markup, read the way the server writes it

    // A start tag's name and its attribute text.
    private static readonly Regex StartTag = new(@"<([a-zA-Z][\w-]*)((?:[^>""']|""[^""]*""|'[^']*')*)>", RegexOptions.Compiled);

    private static readonly HashSet<string> VoidTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "source", "track", "wbr",
    };

    private static string? Attribute(Match tag, string name)
    {
        // Only double-quoted values are read. The name must start the text or follow whitespace,
        // so "name" does not match data-name.
        var attribute = Regex.Match(tag.Groups[2].Value, @"(?:^|\s)" + Regex.Escape(name) + @"=""([^""]*)""");
        return attribute is { Success: true } ? attribute.Groups[1].Value : null;
    }

    /// <summary>One past the matching end tag of an element, counting nested elements of the same name.</summary>
    private int ElementEnd(Match tag)
    {
        var name = tag.Groups[1].Value;
        var pointer = tag.Index + tag.Length;
        // Void and self-closing elements end with their start tag.
        if (VoidTags.Contains(name) || tag.Value.EndsWith("/>", StringComparison.Ordinal))
        {
            return pointer;
        }
        // Same-name tags are counted case-insensitively. \b keeps "<b" from matching "<br".
        var tags = new Regex(@"<(/?)" + Regex.Escape(name) + @"\b((?:[^>""']|""[^""]*""|'[^']*')*)>", RegexOptions.IgnoreCase);
        var depth = 1;
        for (var next = tags.Match(Html!, pointer); next.Success; next = next.NextMatch())
        {
            if (next.Groups[1].Value == "/")
            {
                depth--;
            }
            else if (!next.Value.EndsWith("/>", StringComparison.Ordinal))
            {
                depth++;
            }
            if (depth == 0)
            {
                return next.Index + next.Length;
            }
        }
        // An element that never closes runs to the end of the document.
        return Html!.Length;
    }

    /// <summary>The tag-stripped, entity-decoded, whitespace-trimmed text of an html fragment.</summary>
    private static string Text(string? html)
        => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html ?? string.Empty,
            @"<(script|style)\b.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline), "<[^>]*>", " ")), @"\s+", " ").Trim();
}
