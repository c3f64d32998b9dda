/*
 * Builds an OpenAPI 3.1 document as a tree of string-keyed dictionaries and lists, then writes
 * that tree out as JSON or YAML. Document walks the routes chosen by the settings and gives each
 * method of each path one operation. Operation collects parameters, request bodies and responses
 * from the route pattern, the controller's parameters and doc comment, the middleware names and
 * literal status codes found in the source text. Named types become schemas in a shared dictionary
 * that every operation adds to, and responses refer to those schemas by $ref. ToJson and ToYaml
 * only read the finished tree, so Document must run first.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using KScript.Markdown;
using KScript.Metadata;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.Http;

/// <summary>
/// The API as an OpenAPI document, from the router's own route table: each route's
/// pattern, constraints, guards and literal statuses, the first line of a controller's
/// doc comment as its summary, its parameter tags as that parameter's description,
/// its <c>@return</c> as what the success response means, and the type it names as
/// that response's schema: the JSON the type encodes to, read out of the typed graph by <see cref="Shapes"/>.
/// A parameter typed with a keyshape (or an alias of one) is the resource it names named
/// in the path: the operation's path parameter takes the key's schema and gains
/// a 404 response for the row that isn't there.
/// </summary>
public static class OpenApi
{
    /// <summary>
    /// Prefix for every $ref. Shapes receives it as well, so schemas it registers in the shared
    /// dictionary and the refs it writes agree on one location.
    /// </summary>
    private const string Refs = "#/components/schemas/";

    /// <summary>The methods a route matches when it doesn't name one.</summary>
    private static readonly string[] AnyMethods = { "GET", "POST", "PUT", "PATCH", "DELETE" };

    private static readonly Regex AbortStatus = new(@"@abort\(\s*(\d{3})", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "status: NNN" or "status = NNN" in the raw source. Only the three-digit group is
    /// captured.
    /// </summary>
    private static readonly Regex ResponseStatus = new(@"status\s*[:=]\s*(\d{3})", RegexOptions.CultureInvariant);

    /// <summary>
    /// Indented output, a relaxed encoder that leaves characters such as &lt; &gt; &amp; and
    /// non-ASCII text unescaped, and the generated context as resolver. Scalar reuses these options
    /// to double-quote YAML strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = OpenApiJsonContext.Default,
    };

    /// <summary>The document, as an ordered object graph (for the serialisers below).</summary>
    public static Dictionary<string, object?> Document(HttpApp app, RouteTable table, ProjectConfig? project = null)
    {
        // Every later choice reads these settings: which routes are included, the title, the
        // version and the description.
        OpenApiSettings settings = app.Settings.OpenApi;
        // Shared by all operations. Shapes adds each named type here the first time it is seen, so
        // the same type used by two routes becomes one component.
        Dictionary<string, object?> schemas = new(StringComparer.Ordinal);
        // A sorted map, so paths come out in ordinal order whatever order the routes are declared
        // in.
        SortedDictionary<string, object?> paths = new(StringComparer.Ordinal);
        // Set when any operation turns out to need a bearer token. The security scheme is declared
        // only then.
        bool secure = false;
        // Operation adds each id here, so a second route reusing a name or controller gets a
        // method suffix.
        HashSet<string> operationIds = new(StringComparer.Ordinal);

        // Included picks the route set from settings.Routes: "all", "api", or by default the API
        // routes when any exist, else all of them.
        foreach (Route route in Included(table, settings.Routes))
        {
            // A route to go somewhere else isn't an operation (the other end is).
            if (route.RedirectTo != null)
            {
                // Skipped entirely: no path item is created for it.
                continue;
            }
            // Optional and catch-all markers are dropped, so "/files/{rest*}" and "/files/{rest}"
            // share one path item.
            string path = OpenApiPath(route.Pattern);
            if (!paths.TryGetValue(path, out object? pathItem))
            {
                // The first route to reach a path creates its item. Later routes with the same
                // OpenAPI path add methods to that item.
                paths[path] = pathItem = new Dictionary<string, object?>(StringComparer.Ordinal);
            }
            Dictionary<string, object?> item = (Dictionary<string, object?>)pathItem;
            // A route that names no methods is listed under all five of AnyMethods.
            foreach (string method in route.Methods.Count > 0 ? route.Methods : AnyMethods)
            {
                string verb = method.ToLowerInvariant();
                // The first route to claim a path and verb wins. A later route with the same path
                // and verb adds nothing, and its auth flag is not counted.
                if (!item.ContainsKey(verb))
                {
                    item[verb] = Operation(route, method, schemas, operationIds, out bool auth);
                    secure |= auth;
                }
            }
        }

        // Order of preference: the configured title, the project name, then the site root's folder
        // name. Trailing separators are trimmed first, because GetFileName of "site/" would
        // otherwise be empty.
        string title = settings.Title ?? project?.Name ?? Path.GetFileName(app.SiteRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A blank title becomes "API". The version falls back from the settings to the project's
        // app version and then to "1.0.0".
        Dictionary<string, object?> info = new() { ["title"] = string.IsNullOrWhiteSpace(title) ? "API" : title, ["version"] = settings.Version ?? project?.App.Version ?? "1.0.0" };
        if (settings.Description != null)
        {
            info["description"] = settings.Description;
        }
        Dictionary<string, object?> document = new() { ["openapi"] = "3.1.0", ["info"] = info };
        // The sorted paths are copied into a plain Dictionary in their sorted order.
        document["paths"] = paths.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // Added after all operations have run, with TryAdd, so a schema already stored under
        // "Error" is left in place. Error responses point at this name.
        schemas.TryAdd("Error", ErrorSchema());
        // Schema names are sorted ordinally the same way before the copy.
        Dictionary<string, object?> components = new() { ["schemas"] = new SortedDictionary<string, object?>(schemas, StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal) };
        if (secure)
        {
            // Only the http bearer scheme is declared. Operation attaches it to each route guarded
            // by the built-in auth middleware.
            components["securitySchemes"] = new Dictionary<string, object?>
            {
                ["bearerAuth"] = new Dictionary<string, object?> { ["type"] = "http", ["scheme"] = "bearer", ["description"] = "The token in the " + app.Settings.AuthTokenEnv + " environment variable (or the one auth:NAME names)." },
            };
        }
        document["components"] = components;
        return document;
    }

    /// <summary>
    /// With the default setting, a project with any API route lists only those routes. A project
    /// with none lists every route.
    /// </summary>
    private static IEnumerable<Route> Included(RouteTable table, string which) => which switch
    {
        "all" => table.Routes,
        "api" => table.Routes.Where(r => r.Api),
        _ => table.Routes.Any(r => r.Api) ? table.Routes.Where(r => r.Api) : table.Routes,
    };

    /// <summary>The route's path, braces only: <c>{id?}</c> becomes <c>{id}</c>.</summary>
    public static string OpenApiPath(RoutePattern pattern)
        => pattern.Path.Replace("?}", "}").Replace("*}", "}");

    /// <summary>
    /// Builds one method's operation for a route. It fills the shared schemas and operationIds, and
    /// reports through auth whether the route needs a bearer token.
    /// </summary>
    private static Dictionary<string, object?> Operation(Route route, string method, Dictionary<string, object?> schemas, HashSet<string> operationIds, out bool auth)
    {
        Dictionary<string, object?> operation = new();
        UserFunction? fn = route.Controller as UserFunction;
        // Documentation on the route's own element takes precedence over the controller
        // function's.
        DocComment? doc = Doc(route.Element) ?? Doc(fn?.Element);
        // The tag comes from the first segment of a dotted controller name, else from the first
        // literal path piece that isn't "api".
        string? tag = Tag(route);
        if (tag != null)
        {
            operation["tags"] = new List<object?> { tag };
        }
        if (doc is { Summary.Length: > 0 })
        {
            // Splits only at the first newline. A summary with no newline has just one part and
            // gets no description.
            string[] lines = doc.Summary.Split('\n', 2);
            operation["summary"] = lines[0].Trim();
            if (lines.Length > 1 && lines[1].Trim().Length > 0)
            {
                operation["description"] = lines[1].Trim();
            }
        }
        else if (route.ControllerName != null)
        {
            // With no doc summary, the controller's name stands in as the summary.
            operation["summary"] = route.ControllerName;
        }
        // Without a route or controller name, the id comes from method and path, e.g. GET
        // "/users/{id}" → "_users_{id}" → "_users_id" → "get_users_id".
        string operationId = route.Name ?? route.ControllerName ?? method.ToLowerInvariant() + OpenApiPath(route.Pattern).Replace('/', '_').Replace("{", string.Empty).Replace("}", string.Empty);
        if (!operationIds.Add(operationId))
        {
            // On a clash the lowercase method is appended, e.g. "users.show" used for both GET and
            // POST gives "users.show" and "users.show.post".
            operationIds.Add(operationId += "." + method.ToLowerInvariant());
        }
        operation["operationId"] = operationId;
        if (doc?.Deprecated != null)
        {
            operation["deprecated"] = true;
            if (doc.Deprecated.Length > 0)
            {
                // The deprecation note goes after any existing description, separated by a blank
                // line. A bare deprecated tag only sets the flag.
                operation["description"] = ((operation.TryGetValue("description", out object? have) ? have + "\n\n" : string.Empty) + "Deprecated: " + doc.Deprecated).Trim();
            }
        }

        List<object?> parameters = new();
        SortedDictionary<string, object?> responses = new(StringComparer.Ordinal);
        // Set when the operation takes query fields or a body. That is what adds the 422
        // validation response.
        bool request = false;

        // Path parameters: the pattern's names, typed and constrained where the code says so.
        foreach (string name in route.Pattern.Parameters)
        {
            // Path names are matched to the controller's parameters by exact name. An inline route
            // or an unmatched name leaves p null.
            Parameter? p = fn?.Parameters.FirstOrDefault(x => x.Name == name);
            // A parameter typed with a keyshape is the KEY of a resource type (or an
            // alias of one): the path carries the key, typed with the key, and an unknown
            // key is a 404.
            Dictionary<string, object?>? schema = p?.Type is { } kt && Shapes.ResolveNamed(kt, fn!.Closure, fn.Module) is RecordType { Tag: IRecordKind k } ? k.KeySchema((RecordType)Shapes.ResolveNamed(kt, fn!.Closure, fn.Module)!) : null;
            bool resource = schema != null;
            // Schemas are tried in order: the key schema, then the declared type's schema, then
            // the pattern's constraint rule, then a plain string.
            schema ??= p?.Type != null ? Shapes.SchemaFor(p.Type, fn!.Closure, fn.Module, schemas, Refs) : null;
            schema ??= RuleSchema(route.Pattern.Rules.TryGetValue(name, out string? rule) ? rule : null);
            // Always marked required, even for an optional segment, so only the description says
            // it can be absent.
            Dictionary<string, object?> pathParam = new() { ["name"] = name, ["in"] = "path", ["required"] = true, ["schema"] = schema };
            string? describedText = doc?.ParamText(name);
            if (describedText != null)
            {
                pathParam["description"] = describedText;
            }
            else if (route.Pattern.IsOptional(name))
            {
                // Used only when the doc comment says nothing about this name. Doc text takes
                // precedence over both generated notes.
                pathParam["description"] = "Optional: the route also matches without it.";
            }
            else if (route.Pattern.IsCatchAll(name))
            {
                pathParam["description"] = "The rest of the path, which may hold / characters.";
            }
            parameters.Add(pathParam);
            if (resource)
            {
                // Names the resolved record type, e.g. "There is no User with the {id} in the
                // path."
                responses["404"] = Response($"There is no {((RecordType)Shapes.ResolveNamed(p!.Type!, fn!.Closure, fn.Module)!).Name} with the {{{name}}} in the path.", error: true, route);
            }
            else if (p?.Type != null
                     || route.Pattern.Rules.ContainsKey(name))
            {
                // A typed or constrained segment can fail to match, so it also gets a 404. A bare
                // string segment does not.
                responses["404"] = Response("No such resource: the {" + name + "} in the path doesn't fit.", error: true, route);
            }
        }

        // The named parameters the controller's signature takes: a query object's
        // fields, the JSON body, the form body.
        if (fn != null)
        {
            // Only typed parameters count. Their names, not their types, decide whether they are
            // read as query fields or as a body.
            foreach (Parameter p in fn.Parameters.Where(p => p.Type != null))
            {
                switch (p.Name)
                {
                    case "query":
                        // A query parameter whose type resolves to a record adds one query
                        // parameter per field. Any other type adds nothing.
                        request |= AddQueryParameters(p, fn, parameters, schemas);
                        break;
                    // "form" is declared as form-encoded, "json" and "body" as JSON, and "input"
                    // as both.
                    case "json" or "body" or "input" or "form":
                        // A GET, HEAD or DELETE takes no body for input.
                        if (method is "GET" or "HEAD" or "DELETE" && p.Name == "input")
                        {
                            // Only "input" is skipped on these methods. "json", "body" or "form"
                            // still produce a request body there.
                            break;
                        }
                        if (Shapes.SchemaFor(p.Type!, fn.Closure, fn.Module, schemas, Refs) is { } body)
                        {
                            // A type that Shapes can't map (null schema) produces no request body
                            // and no 400 response.
                            string contentType = p.Name == "form" ? "application/x-www-form-urlencoded" : "application/json";
                            Dictionary<string, object?> bodySchema = new() { [contentType] = new Dictionary<string, object?> { ["schema"] = body } };
                            if (p.Name == "input")
                            {
                                bodySchema["application/x-www-form-urlencoded"] = new Dictionary<string, object?> { ["schema"] = body };
                            }
                            // A body is required unless the parameter has a default or its type is
                            // nullable, e.g. "User?" → not required.
                            Dictionary<string, object?> bodyParam = new() { ["required"] = p.Default == null && !p.Type!.EndsWith("?", StringComparison.Ordinal), ["content"] = bodySchema };
                            if (doc?.ParamText(p.Name) is { } bt)
                            {
                                bodyParam["description"] = bt;
                            }
                            operation["requestBody"] = bodyParam;
                            request = true;
                            if (p.Name is "json" or "body")
                            {
                                // Only the JSON-only names get a 400 for unparsable input.
                                responses["400"] = Response("The body isn't valid JSON.", error: true, route);
                            }
                        }
                        break;
                }
            }
        }

        if (parameters.Count > 0)
        {
            operation["parameters"] = parameters;
        }
        if (request)
        {
            // Any query record or body means input checked against a type, so a 422 is listed that
            // points at the shared Error schema and its problems array.
            responses["422"] = ValidationResponse(route);
        }

        // Only built-in middleware counts: an entry whose Function is null and whose name is
        // "auth". A user function with that name does not.
        auth = route.Middleware.Any(m => m.Function == null && m.Name == "auth");
        if (auth)
        {
            operation["security"] = new List<object?> { new Dictionary<string, object?> { ["bearerAuth"] = new List<object?>() } };
            responses["401"] = Response("The bearer token is missing or wrong.", error: true, route);
        }
        if (route.Middleware.Any(m => m.Function == null && m.Name == "throttle"))
        {
            responses["429"] = Response("Too many requests: wait for Retry-After seconds.", error: true, route);
        }
        // 304 is listed only for GET, and only when the etag middleware is attached or the source
        // calls @etag( itself.
        bool conditional = method == "GET" && (route.Middleware.Any(m => m.Function == null && m.Name == "etag") || UsesEtag(route, fn));
        if (conditional)
        {
            responses["304"] = Response("Not modified: the client's copy (If-None-Match) is current.", error: false);
        }
        if (route.Middleware.Count > 0)
        {
            // Every middleware, built-in or not, is listed in its ToString form under an extension
            // key.
            operation["x-middleware"] = route.Middleware.Select(m => (object?)m.ToString()).ToList();
        }

        // Literal statuses: aborts, and status: overrides on the value returned.
        int success = 200;
        // Codes come back sorted ascending. Each 2xx is a candidate for the success status, and
        // every other code becomes its own response.
        foreach (int code in StatusesIn(route, fn))
        {
            if (code >= 200 && code < 300)
            {
                // Keeps the first 2xx other than 200, e.g. {200, 201, 204} → 201. With only 200,
                // or no 2xx, the success status stays 200.
                success = success == 200 ? code : success;
            }
            else
            {
                // TryAdd keeps responses already built above, such as 404 or 401, with their more
                // specific descriptions.
                responses.TryAdd(code.ToString(CultureInfo.InvariantCulture), Response(Reason(code), error: code >= 400, route));
            }
        }
        // Written last, so it replaces any earlier entry under the same code.
        responses[success.ToString(CultureInfo.InvariantCulture)] = SuccessResponse(route, fn, doc, schemas, success);
        // The sorted map is copied into a plain Dictionary, so response codes appear in ascending
        // string order.
        operation["responses"] = responses.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        return operation;
    }

    private static DocComment? Doc(MarkupElement? element)
    {
        // Returns null for a missing element, blank text, or text that parses to nothing, so
        // callers can fall through with ??.
        string? text = element?.Documentation;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        DocComment parsed = DocComment.Parse(text);
        return parsed.IsEmpty ? null : parsed;
    }

    /// <summary>A tag from the controller's dotted name (first segment), else the first literal path piece.</summary>
    private static string? Tag(Route route)
    {
        // A leading dot (index 0) is ignored here, and the fallback below is used instead.
        if (route.ControllerName != null)
        {
            int dot = route.ControllerName.IndexOf('.');
            if (dot > 0)
            {
                // "users.show" → "users".
                return route.ControllerName[..dot];
            }
        }
        // "/api/orders/{id}" → "orders". A path made only of parameters and "api" gets no tag.
        return route.Pattern.Path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(p => !p.StartsWith("{", StringComparison.Ordinal) && !string.Equals("/" + p, "/api", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A record's fields as query parameters (each described when the field is).</summary>
    private static bool AddQueryParameters(Parameter p, UserFunction fn, List<object?> parameters, Dictionary<string, object?> schemas)
    {
        // Returns false, and adds nothing, when the type isn't a record. The caller then sets no
        // request flag.
        if (Shapes.ResolveNamed(p.Type!, fn.Closure, fn.Module) is not RecordType record)
        {
            return false;
        }
        // Computed fields are left out because the query can't supply them.
        foreach (FieldDefinition field in record.Fields.Where(f => !f.Computed))
        {
            Dictionary<string, object?> qp = new()
            {
                ["name"] = field.From ?? field.Name,
                ["in"] = "query",
                ["required"] = field.Optional == false,
                ["schema"] = Shapes.SchemaFor(field.Type.ToString(), record.Closure, record.Module, schemas, Refs) ?? new Dictionary<string, object?>(),
            };
            if (field.Description != null)
            {
                qp["description"] = field.Description;
            }
            parameters.Add(qp);
        }
        return true;
    }

    /// <summary>A route constraint's rule, for a path segment's schema: a built-in type it names, else its pattern.</summary>
    private static Dictionary<string, object?> RuleSchema(string? rule)
    {
        // A segment with no constraint is any string.
        if (rule == null)
        {
            return new() { ["type"] = "string" };
        }
        // A named constraint is swapped for the expression it stands for. Any other rule is used
        // as a raw regex. Both are anchored, e.g. "[0-9]+" → "^(?:[0-9]+)$".
        string pattern = "^(?:" + (RoutePattern.NamedConstraints.TryGetValue(rule, out string? named) ? named : rule) + ")$";
        // Only a named constraint that is also a built-in type name gets a typed schema, e.g. an
        // integer rather than a patterned string.
        if (named != null && KType.IsBuiltInName(rule.ToLowerInvariant()))
        {
            // A throwaway schema dictionary is used, so a built-in type never adds a component.
            Dictionary<string, object?>? typed = Shapes.SchemaFor(rule.ToLowerInvariant(), null, null, new Dictionary<string, object?>(), Refs);
            if (typed is { Count: > 0 })
            {
                if (Equals(typed.GetValueOrDefault("type"), "string") && !typed.ContainsKey("format"))
                {
                    // The pattern is added only to a plain string schema. A string with a format,
                    // or a non-string type, is returned as it is.
                    typed["pattern"] = pattern;
                }
                return typed;
            }
        }
        return new() { ["type"] = "string", ["pattern"] = pattern };
    }

    /// <summary>The statuses this route sets by hand: literal <c>@abort(NNN...)</c> and <c>status: NNN</c> in its source.</summary>
    private static IEnumerable<int> StatusesIn(Route route, UserFunction? fn)
    {
        // A sorted set, so each code appears once and in ascending order, whether it comes from
        // the inline source or the controller's.
        SortedSet<int> codes = new();
        foreach (string? source in SourceOf(route, fn))
        {
            foreach (Match m in AbortStatus.Matches(source))
            {
                // The regexes accept exactly three digits, so parsing can't fail. Codes outside
                // 100–599 are dropped below.
                codes.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            }
            foreach (Match m in ResponseStatus.Matches(source))
            {
                codes.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            }
        }
        return codes.Where(s => s >= 100 && s <= 599);
    }

    private static Dictionary<string, object?> SuccessResponse(Route route, UserFunction? fn, DocComment? doc, Dictionary<string, object?> schemas, int status)
    {
        // The @return line names the shape the value encodes to: first word, when it's typed.
        string? returns = doc?.Returns?.Trim();
        // A route that renders a view always answers HTML, whatever the doc comment says.
        if (route.View != null)
        {
            return Html("The " + route.View + " view.");
        }
        if (status == 204)
        {
            // A 204 carries no content, so no schema is attached even when @return names one.
            return new() { ["description"] = Reason(204) };
        }
        Dictionary<string, object?>? schema = null;
        string? meaning = null;
        if (!string.IsNullOrEmpty(returns))
        {
            // Splits on whitespace into the first word and the rest, e.g. "User the signed-in
            // user" → "User", "the signed-in user".
            string[] parts = returns.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
            string name = parts[0];
            // Type names are resolved in the controller's scope and module, or the route's own for
            // an inline route.
            Scope? scope = fn?.Closure ?? route.Scope;
            Module? module = fn?.Module ?? route.Module;
            schema = scope != null ? Shapes.SchemaFor(name, scope, module, schemas, Refs) : null;
            // When the first word is a type, the rest is the meaning. When it isn't, the whole
            // @return text is the meaning.
            meaning = schema != null ? returns[name.Length..].Trim() : returns;
            if (meaning.Length == 0)
            {
                meaning = null;
            }
            // "@return html" or "@return view" (any case) marks an HTML page, provided no type has
            // that name.
            if (schema == null && Regex.IsMatch(name, "^(html|view)$", RegexOptions.IgnoreCase))
            {
                return Html(meaning ?? "An HTML page.");
            }
        }
        // paginate() gives every array this route returns the page shape.
        if (schema != null && schema.TryGetValue("type", out object? result) && result as string == "array" && SourceOf(route, fn).Any(t => t.Contains("->paginate(", StringComparison.Ordinal)))
        {
            schema = PageSchema(schema);
        }
        // A non-API route with no typed return that calls @view( is documented as HTML.
        if (!route.Api && schema == null && UsesView(route, fn))
        {
            return Html(meaning ?? "An HTML page.");
        }
        if (route.Api || schema != null)
        {
            // API routes always declare JSON content. With no known shape the schema is empty,
            // meaning any JSON.
            return new() { ["description"] = meaning ?? Reason(status), ["content"] = new Dictionary<string, object?> { ["application/json"] = new Dictionary<string, object?> { ["schema"] = schema ?? new Dictionary<string, object?>() } } };
        }
        // A non-API route with no shape and no view gets a description only.
        return new() { ["description"] = meaning ?? Reason(status) };
    }

    /// <summary>paginate()'s answer: the items and what pages they're on.</summary>
    private static Dictionary<string, object?> PageSchema(Dictionary<string, object?> items)
    {
        // Local helper for the integer fields of the page envelope.
        Dictionary<string, object?> Int(string description) => new() { ["type"] = "integer", ["description"] = description };
        return new()
        {
            ["type"] = "object",
            ["description"] = "One page of the results.",
            ["properties"] = new Dictionary<string, object?>
            {
                ["items"] = items,
                ["page"] = Int("This page's number, from 1."),
                ["per_page"] = Int("How many items a page holds."),
                ["total"] = Int("How many items there are on every page."),
                ["last_page"] = Int("The number of the last page."),
                ["from"] = Int("The number of this page's first item, from 1 (0 when it's empty)."),
                ["to"] = Int("The number of this page's last item."),
                ["has_more"] = new Dictionary<string, object?> { ["type"] = "boolean", ["description"] = "true when there are pages after this one." },
            },
            ["required"] = new List<object?> { "items", "page", "per_page", "total", "last_page", "from", "to", "has_more" },
        };
    }

    /// <summary>Does this route call <c>@etag(...)</c> itself rather than via an '@etag' middleware?</summary>
    private static bool UsesEtag(Route route, UserFunction? fn)
        => SourceOf(route, fn).Any(t => t.Contains("@etag(", StringComparison.Ordinal));

    private static IEnumerable<string> SourceOf(Route route, UserFunction? fn)
    {
        // At most two texts: the route's inline element in the route's module, then the
        // controller's element in its own module.
        foreach ((MarkupElement? element, Module? module) in new[] { (route.Inline, route.Module), (fn?.Element, fn?.Module) })
        {
            // A span past the end of the source text is skipped rather than cut.
            if (element != null && module?.Source != null && element.Span.End <= module.Source.Text.Length)
            {
                // The raw source slice, so the callers' text searches also match inside comments
                // and strings.
                yield return module.Source.Text.Substring(element.Span.Start, element.Span.Length);
            }
        }
    }

    private static bool UsesView(Route route, UserFunction? fn)
        => SourceOf(route, fn).Any(t => t.Contains("@view(", StringComparison.Ordinal));

    private static Dictionary<string, object?> Html(string description)
        => new() { ["description"] = description, ["content"] = new Dictionary<string, object?> { ["text/html"] = new Dictionary<string, object?> { ["schema"] = new Dictionary<string, object?> { ["type"] = "string" } } } };

    private static Dictionary<string, object?> Response(string description, bool error, Route? route = null)
    {
        // Success responses (error false) keep only this description.
        Dictionary<string, object?> response = new() { ["description"] = description };
        // An error on a page is an HTML one, like the page itself.
        if (error && route?.Api == false)
        {
            // A route whose Api flag is false gets HTML errors. A null route counts as an API
            // route.
            return Html(description);
        }
        if (error)
        {
            // Every JSON error points at the shared Error component that Document adds.
            response["content"] = new Dictionary<string, object?> { ["application/json"] = new Dictionary<string, object?> { ["schema"] = new Dictionary<string, object?> { ["$ref"] = Refs + "Error" } } };
        }
        return response;
    }

    private static Dictionary<string, object?> ValidationResponse(Route route)
        => Response("The data doesn't fit the type: problems lists each field that is wrong.", error: true, route);

    private static Dictionary<string, object?> ErrorSchema() => new()
    {
        ["type"] = "object",
        ["description"] = "How API routes answer errors.",
        ["properties"] = new Dictionary<string, object?>
        {
            ["error"] = new Dictionary<string, object?> { ["type"] = "string", ["description"] = "What went wrong." },
            ["status"] = new Dictionary<string, object?> { ["type"] = "integer" },
            ["problems"] = new Dictionary<string, object?> { ["type"] = "array", ["description"] = "For 422: each field that doesn't fit the type.", ["items"] = new Dictionary<string, object?> { ["type"] = "object", ["properties"] = new Dictionary<string, object?> { ["path"] = new Dictionary<string, object?> { ["type"] = "string" }, ["field"] = new Dictionary<string, object?> { ["type"] = "string" }, ["message"] = new Dictionary<string, object?> { ["type"] = "string" } } } },
        },
        ["required"] = new List<object?> { "error", "status" },
    };

    /// <summary>
    /// Short phrases used as response descriptions. Any other code reads e.g. "Status 418".
    /// </summary>
    internal static string Reason(int status) => status switch
    {
        200 => "OK",
        201 => "Created",
        202 => "Accepted",
        204 => "No content",
        301 => "Moved permanently",
        302 => "Found",
        304 => "Not modified",
        400 => "Bad request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not found",
        405 => "Method not allowed",
        409 => "Conflict",
        410 => "Gone",
        415 => "Unsupported media type",
        422 => "Unprocessable content",
        429 => "Too many requests",
        500 => "Server error",
        503 => "Service unavailable",
        _ => "Status " + status.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Pretty JSON.</summary>
    public static string ToJson(Dictionary<string, object?> document)
        => System.Text.Json.JsonSerializer.Serialize(document, JsonOptions.GetTypeInfo(typeof(Dictionary<string, object?>))!) + "\n";

    /// <summary>YAML, written by hand from the same object graph (nested maps and lists).</summary>
    public static string ToYaml(Dictionary<string, object?> document)
    {
        // The YAML is written directly from the tree: maps, lists and scalars are its only node
        // kinds.
        StringBuilder sb = new();
        WriteMap(sb, document, 0);
        return sb.ToString();
    }

    private static void WriteMap(StringBuilder sb, IDictionary<string, object?> map, int indent)
    {
        foreach (KeyValuePair<string, object?> kv in map)
        {
            // Keys go through Scalar too, so a status key such as "404" is quoted and stays a
            // string rather than becoming a number.
            sb.Append(' ', indent).Append(Scalar(kv.Key)).Append(':');
            WriteValue(sb, kv.Value, indent);
        }
    }

    /// <summary>
    /// Called just after "key:" or "-" has been written, so each branch decides whether the value
    /// sits on the same line or starts new indented lines.
    /// </summary>
    private static void WriteValue(StringBuilder sb, object? value, int indent)
    {
        switch (value)
        {
            // A non-empty map goes on the following lines, indented two spaces deeper.
            case IDictionary<string, object?> map when map.Count > 0:
                sb.Append('\n');
                WriteMap(sb, map, indent + 2);
                break;
            case IDictionary<string, object?>:
                // An empty map or list is written inline, since YAML has no indented form for it.
                sb.Append(" {}\n");
                break;
            case IList<object?> items when items.Count > 0:
                sb.Append('\n');
                foreach (object? item in items)
                {
                    // List items sit two spaces deeper than their key.
                    sb.Append(' ', indent + 2).Append('-');
                    // A map's first key follows '- ' and the rest are aligned with it.
                    if (item is IDictionary<string, object?> map && map.Count > 0)
                    {
                        bool first = true;
                        foreach (KeyValuePair<string, object?> kv in map)
                        {
                            // For example, a parameter is written as "  - name: id" followed by "
                            // in: path", with the later keys lined up under the first.
                            sb.Append(first ? " " : new string(' ', indent + 4)).Append(Scalar(kv.Key)).Append(':');
                            // Nested values of such an item are indented relative to the key
                            // column, four spaces past the list's base.
                            WriteValue(sb, kv.Value, indent + 4);
                            first = false;
                        }
                    }
                    else
                    {
                        // Scalar items follow "-" on the same line. A nested list starts on the
                        // next line.
                        WriteValue(sb, item, indent + 2);
                    }
                }
                break;
            case IList<object?>:
                sb.Append(" []\n");
                break;
            default:
                // Any other value (string, number, bool or null) is written on the key's line
                // after a space.
                sb.Append(' ').Append(Scalar(value)).Append('\n');
                break;
        }
    }

    /// <summary>A scalar and YAML quoting (double-quoted when it would otherwise not keep its shape).</summary>
    private static string Scalar(object? value)
    {
        if (value is null)
        {
            return "null";
        }
        if (value is bool b)
        {
            return b ? "true" : "false";
        }
        // Numbers use the invariant culture, so a decimal is never written with a comma.
        if (value is int or long or double or float or decimal)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }
        string s = value.ToString()!;
        // Plain only if it starts with a letter, underscore, slash or $, uses a limited set of
        // characters, has no trailing space, isn't a YAML keyword, and has no ": " or " #". E.g.
        // "/users/{id}" stays plain, while "yes" and "200" get quoted.
        bool plain = s.Length > 0
            && Regex.IsMatch(s, @"^[A-Za-z_/$][A-Za-z0-9_./{}$ -]*$")
            && !s.EndsWith(" ", StringComparison.Ordinal)
            && !Regex.IsMatch(s, @"^(true|false|null|yes|no|on|off|~)$", RegexOptions.IgnoreCase)
            && !s.Contains(": ") && !s.Contains(" #");
        // Anything else becomes a JSON string literal, which is also a valid double-quoted YAML
        // scalar, e.g. "#/components/schemas/Error" is quoted because of its leading #.
        return plain ? s : System.Text.Json.JsonSerializer.Serialize(s, JsonOptions.GetTypeInfo(typeof(string))!);
    }
}
