/*
 * Adds HTTP to KScript: the @api, @http_client, @download, @parse_query, @query_string and
 * @with_http_stub commands, the response type's fields and methods, and an http log provider. A
 * call to @api turns its shorthand arguments into one options map and hands it to the shared
 * request logic. That logic adds the query, sends a path starting with '/' to the project's own
 * routes in this process, and otherwise sends it to the network through one lazily built
 * HttpClient, with a loop that retries. Two pieces of state are shared. One is the stub handler
 * kept in Host.Items, which @with_http_stub sets and restores, and which Send and @download check
 * before doing any network work. The other is the outbound policy, which Guard checks and attaches
 * to the request, so Guard must run before SendAsync for ConnectAsync to check it again when the
 * socket connects.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Net;

public sealed partial class NetPackage : KScriptPackage
{
    const string HttpStubKey = "KScript.Net.HttpStub";
    /// <summary>
    /// 30 * 60 = 1800 seconds, the limit on a whole download when no timeout: is given.
    /// </summary>
    const double DownloadSeconds = 30 * 60;
    /// <summary>
    /// 24 * 24 * 60 * 60 = 2,073,600 seconds (24 days), the upper bound for every timeout. In
    /// milliseconds that is 2,073,600,000, which stays below the int.MaxValue milliseconds that
    /// CancellationTokenSource.CancelAfter accepts.
    /// </summary>
    const double MaxWait = 24 * 24 * 60 * 60;
    /// <summary>The largest response the runtime reads when a caller gives no max_size. It bounds the memory a single response can claim, not what anything else may allocate.</summary>
    public const long DefaultMaxResponseBytes = 100_000_000;
    /// <summary>
    /// Every request and the http log provider share one client, built on first use. Cookies are
    /// off, so no cookie state passes from one call to the next. The client's own timeout is
    /// infinite because each call sets its own limit with a CancellationTokenSource. The
    /// ConnectCallback makes every new connection go through ConnectAsync.
    /// </summary>
    static readonly Lazy<HttpClient> Client = new(() =>
    {
        HttpClient client = new(new SocketsHttpHandler { UseCookies = false, ConnectCallback = ConnectAsync });
        client.Timeout = Timeout.InfiniteTimeSpan;
        // Outbound requests carry User-Agent kscript unless a headers map sets one. Local gives
        // in-process requests the same default.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("kscript");
        return client;
    });
    /// <summary>
    /// Guard stores the active policy on the request under this key. ConnectAsync only sees the
    /// initial request message, so this is how it finds the policy.
    /// </summary>
    static readonly HttpRequestOptionsKey<OutboundPolicy> PolicyKey = new("kscript.outbound");
    static readonly string[] ApiShorthands = ["post", "put", "patch", "delete", "bearer", "timeout", "retries", "as", "encoding", "query"];

    static void RegisterHttpHelpers(PackageBuilder p)
    {
        // Works the reverse way to @query_string: a repeated name such as tag=a&tag=b comes back
        // as the list [a, b].
        p.Command("parse_query", "text: string",
            "Parses URL query text into a map. Repeated names have a list of values in order.", "map",
            (CallContext c) => ParseQuery(c, c.Str(0)));
        p.Command("http_client", "base_url: string, options?: map",
            "Returns a callable HTTP client. Call it with a relative path and optional request options.", "fn", (CallContext c) =>
            {
                // Only an absolute http or https base URL is accepted. The returned function
                // resolves every path against it.
                if (!Uri.TryCreate(c.Str(0), UriKind.Absolute, out Uri? root)
                    || root.Scheme is not ("http" or "https")) throw c.Error((Wording)"base_url must be an HTTP or HTTPS URL.", "Argument");
                Uri folder = root.AbsolutePath.EndsWith('/') ? root : new UriBuilder(root) { Path = root.AbsolutePath + "/", Query = string.Empty, Fragment = string.Empty }.Uri;
                // The top-level entries are copied when the client is created, so the per-call
                // options below never change the client's defaults.
                Dictionary<string, object?> defaults = c.Arg(1) is null ? [] : new(c.Map(1));
                return new NativeFunction("http_client", (CallContext call) =>
                {
                    // Leading slashes are trimmed so '/repos/x' resolves under the base folder and
                    // not from the host root. An empty path requests root itself, keeping its
                    // query.
                    string sub = call.Str(0).TrimStart('/');
                    Uri url = root;
                    if (sub.Length > 0 && (!Uri.TryCreate(folder, sub, out url!) || url.Scheme != root.Scheme
                        || url.Authority != root.Authority || !url.AbsolutePath.StartsWith(folder.AbsolutePath, StringComparison.Ordinal)))
                        throw call.Error((Wording)$"A client path must stay under the base URL {folder.AbsoluteUri}.", "Argument");
                    // A fresh copy for each call, so overrides apply to this request only.
                    Dictionary<string, object?> options = new(defaults);
                    object? overrides = call.Arg(1, "options");
                    if (overrides is not null)
                    {
                        if (Values.Unwrap(overrides) is not Dictionary<string, object?> map)
                            throw call.Error((Wording)"options must be a map.", "Type");
                        foreach ((string key, object? value) in map)
                        {
                            // The headers maps are merged rather than replaced, and the names
                            // match without regard to case, so the call's value wins. With a
                            // default Accept and a call that gives Authorization and accept, both
                            // headers are sent and accept takes the call's value. Any other key
                            // simply replaces the default.
                            if (key == "headers" && value is Dictionary<string, object?> headers
                                && defaults.GetValueOrDefault("headers") is Dictionary<string, object?> fixedHeaders)
                            {
                                Dictionary<string, object?> joined = new(fixedHeaders, StringComparer.OrdinalIgnoreCase);
                                foreach ((string name, object? header) in headers) joined[name] = header;
                                options["headers"] = joined;
                            }
                            else options[key] = value;
                        }
                    }
                    // An AbsoluteUri never starts with '/', so client calls always go out over the
                    // network (or to the stub) and never to Local.
                    return Api(call, url.AbsoluteUri, options);
                });
            });
        p.Command(
            new CallableInfo(CallableKind.Command, "with_http_stub",
                "Runs work with outbound @api and HTTP client calls intercepted by handler(request).",
                [new Signature([
                    new ParameterInfo("handler", false, false, "A stub that handles one request map.", "fn", null) { FunctionSignature = Signature.Parse("request: map") },
                    new ParameterInfo("work", false, false, null, "fn", null)])])
            { ReturnType = "any" },
            c =>
            {
                ICallable stub = c.Fn(0), work = c.Fn(1);
                // The previous handler is remembered so that a nested @with_http_stub puts the
                // outer handler back when it ends, even if work throws. With no outer handler, the
                // key is removed.
                bool had = c.Host.Items.TryGetValue(HttpStubKey, out object? previous);
                c.Host.Items[HttpStubKey] = stub;
                try { return c.Call(work); }
                finally { if (had) c.Host.Items[HttpStubKey] = previous; else c.Host.Items.Remove(HttpStubKey); }
            });
    }

    /// <summary>
    /// The handler receives a map with url, method and a copy of the options, including any body.
    /// It may return a ResponseValue as it is, or a map with status, reason, headers and body.
    /// </summary>
    static ResponseValue StubResponse(CallContext call, ICallable stub, Uri url, string method, Dictionary<string, object?> options)
    {
        object? reply = call.Call(stub, new Dictionary<string, object?> { ["url"] = url.AbsoluteUri, ["method"] = method, ["options"] = new Dictionary<string, object?>(options) });
        if (reply is ResponseValue response) return response;
        if (reply is not Dictionary<string, object?> map) throw call.Error((Wording)"The HTTP stub must return a response or a map with status, body and headers.", "Type");
        // A missing status means 200. The status must be a whole number from 100 to 599, so 200.5
        // or 700 is an Argument error.
        object? statusValue = map.GetValueOrDefault("status"); double statusNumber = statusValue is null ? 200 : Values.ToNumber(statusValue, "stub status");
        if (statusNumber < 100 || statusNumber > 599 || statusNumber != Math.Truncate(statusNumber))
            throw call.Error((Wording)"The stub status must be a valid HTTP status code.", "Argument");
        // A headers value that is not a map is ignored and gives an empty header map.
        Dictionary<string, object?> headers = map.GetValueOrDefault("headers") as Dictionary<string, object?> ?? [];
        object? body = map.GetValueOrDefault("body");
        // A base64 body is kept as binary bytes, and its text is those bytes read as UTF-8. A map
        // or list becomes compact JSON text, and anything else becomes its string form.
        string text = Base64Type.TryDecodeBytes(body, out byte[]? bytes) ? Encoding.UTF8.GetString(bytes!)
            : body is Dictionary<string, object?> or List<object?> ? Values.ToJson(body, false) : Values.ToStr(body);
        return new(url.AbsoluteUri, (int)statusNumber, Values.ToStr(map.GetValueOrDefault("reason")), text, headers, bytes);
    }
    static Dictionary<string, object?> ParseQuery(CallContext call, string query)
    {
        // A '+' becomes a space. A run of %XX escapes is gathered into one byte buffer before
        // decoding, so a multi-byte UTF-8 character such as %C3%A9 decodes as é rather than as two
        // broken characters.
        string Decode(string encoded)
        {
            StringBuilder s = new();
            for (int i = 0; i < encoded.Length;)
            {
                char ch = encoded[i++];
                if (ch != '%') { s.Append(ch == '+' ? ' ' : ch); continue; }
                List<byte> bytes = [];
                do
                {
                    // Each '%' needs two hex digits after it, so "%2" at the end or "%zz" is a
                    // Format error.
                    if (i + 1 >= encoded.Length || !Uri.IsHexDigit(encoded[i]) || !Uri.IsHexDigit(encoded[i + 1]))
                        throw call.Error((Wording)"A query string contains an invalid percent escape.", "Format");
                    bytes.Add((byte)(Uri.FromHex(encoded[i]) * 16 + Uri.FromHex(encoded[i + 1])));
                    i += 2;
                } while (i < encoded.Length && encoded[i] == '%' && ++i >= 0);
                // The UTF8Encoding is built to throw on invalid bytes, so %FF is reported as a
                // Format error instead of being replaced silently.
                try { s.Append(new UTF8Encoding(false, true).GetString([.. bytes])); }
                catch (DecoderFallbackException) { throw call.Error((Wording)"A query string contains invalid UTF-8.", "Format"); }
            }
            return s.ToString();
        }
        // Names are matched exactly, so "Page" and "page" are kept as separate keys.
        Dictionary<string, object?> values = new(StringComparer.Ordinal);
        // A leading '?' is allowed, and empty segments such as the one in "a=1&&b=2" are skipped.
        foreach (string item in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split happens only at the first '=', so "a=b=c" gives a the value "b=c". A name
            // with no '=' gets an empty string.
            string[] pair = item.Split('=', 2); string name = Decode(pair[0]), value = pair.Length == 2 ? Decode(pair[1]) : string.Empty;
            // The first occurrence is stored as a string, the second turns it into a list, and
            // later ones are appended. "tag=a&tag=b&tag=c" gives tag the list [a, b, c].
            if (!values.TryGetValue(name, out object? previous)) values[name] = value;
            else if (previous is List<object?> list) list.Add(value);
            else values[name] = new List<object?> { previous, value };
        }
        return values;
    }
    /// <summary>
    /// Does nothing when no outbound policy is current. Otherwise it resolves the IdnHost (the
    /// ASCII form of an international name), lets the policy check the addresses before anything is
    /// sent, and attaches the policy for the check at connect time.
    /// </summary>
    static void Guard(HttpRequestMessage request, CancellationToken cancellation)
    {
        OutboundPolicy? policy = OutboundPolicy.Current;
        if (policy is null) return;
        string host = request.RequestUri!.IdnHost;
        IPAddress[] addresses;
        try { addresses = OutboundPolicy.Resolve(host, cancellation); }
        catch (SocketException e) { throw new KScriptException((Wording)$"Couldn't reach {request.RequestUri}: {e.Message}", "Network"); }
        policy.Check(host, addresses);
        request.Options.Set(PolicyKey, policy); // the connect callback re-checks what the pinned socket reaches
    }
    /// <summary>
    /// Builds every connection the shared client opens. A literal IP host, with IPv6 brackets
    /// removed, is used as it is, and other hosts are resolved here. The socket connects only to
    /// the addresses checked here, so a DNS answer that changes after Guard cannot reach an address
    /// the policy rejects. The check is skipped when the endpoint is the system proxy, because then
    /// the socket reaches the proxy and not the target host.
    /// </summary>
    static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellation)
    {
        string host = context.DnsEndPoint.Host;
        IPAddress[] addresses = IPAddress.TryParse(host.Trim('[', ']'), out IPAddress? literal)
            ? [literal] : await Dns.GetHostAddressesAsync(host, cancellation);
        HttpRequestMessage request = context.InitialRequestMessage;
        // Requests without the PolicyKey option, which are those sent while no policy was current,
        // are connected without a check.
        if (request.Options.TryGetValue(PolicyKey, out OutboundPolicy? policy) && !IsProxy(request.RequestUri!, context.DnsEndPoint)) policy.Check(host, addresses);
        Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        // The NetworkStream owns the socket, so disposing the stream closes it. If the connect
        // fails, the socket is disposed here before the exception is rethrown.
        try { await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellation); return new NetworkStream(socket, true); }
        catch { socket.Dispose(); throw; }
    }
    /// <summary>
    /// True only when the default proxy applies to this URI and the connection's host and port are
    /// the proxy's own, which is what happens when the handler connects through it.
    /// </summary>
    static bool IsProxy(Uri uri, DnsEndPoint endPoint)
    {
        IWebProxy? proxy = HttpClient.DefaultProxy;
        if (proxy is null || proxy.IsBypassed(uri)) return false;
        Uri? target = proxy.GetProxy(uri);
        return target is not null && string.Equals(target.IdnHost, endPoint.Host, StringComparison.OrdinalIgnoreCase) && target.Port == endPoint.Port;
    }
    static string[] Encodings { get; } = ["json", "form", "multipart"];

    public override string Name => "KScript.Net";
    public override string Description => "HTTP requests (@api) and downloads.";

    protected override void Register(PackageBuilder p)
    {
        LoopbackJsonConnection.Register(p);
        RegisterHttpHelpers(p);
        // The response type's fields and methods come from the tables on ResponseValue. A method
        // that TryCallMethod does not handle returns null.
        foreach ((string name, string type, string since) in ResponseValue.Fields) p.Field("response", name, type, since);
        foreach ((string name, string since, string returns, string doc) in ResponseValue.Methods)
            p.Method("response", name, since, returns, doc, (receiver, c) => ((ResponseValue)receiver).TryCallMethod(c, name, out object? value) ? value : null);
        // The log provider gets the shared client, so its requests also pass through ConnectAsync.
        p.LogProvider("http", "Sends log entries to a web service as a JSON array (url, headers, batch).",
            c => new HttpLogProvider(c, Client.Value));
        // The order of the parameters after url and options has to match ApiShorthands, because
        // Api reads them by position.
        p.Command(
            new CallableInfo(CallableKind.Command, "api",
                "Makes an HTTP request and returns the response. Give an absolute HTTP(S) URL or a path such as `'/api/notes'` to call the project's own routes in this process.",
                [new Signature([
                    new ParameterInfo("url", false, false, "The absolute URL or project route to request.", "string", null),
                    new ParameterInfo("options", true, false, "Configure this request with the fields below.", "map", null)
                    {
                        Fields =
                        [
                            new ParameterInfo("headers", true, false, "Header names and values. Set `User-Agent` to identify the client or `Content-Type` to override the body format header.", "map", null) { DefaultValue = "{ 'User-Agent': 'kscript' }", Example = "{ Accept: 'application/json' }" },
                            new ParameterInfo("timeout", true, false, "Maximum wait for an outbound HTTP(S) request. A number is seconds. In-process requests to project routes ignore this field.", "duration", null) { DefaultValue = "100s", Example = "30s" },
                            new ParameterInfo("retries", true, false, "Additional attempts on transient outbound failures for GET, HEAD and OPTIONS.", "number", null) { DefaultValue = "0", Example = "2" },
                            new ParameterInfo("retry_delay", true, false, "Time between retry attempts.", "duration", null) { DefaultValue = "100ms", Example = "250ms" },
                            new ParameterInfo("encoding", true, false, "How a map body is sent (json, form or multipart), the same as encoding:.", "string", Encodings) { DefaultValue = "json", Example = "form" },
                            new ParameterInfo("query", true, false, "Values added to the URL's query string, the same as query:.", "map", null) { DefaultValue = "{}", Example = "{ page: 2 }" },
                            new ParameterInfo("max_size", true, false, "The most bytes of response body to read. A larger answer stops with a Limit error instead of filling the memory.", "number", null) { DefaultValue = "100000000", Example = "5000000" },
                        ],
                    },
                    new ParameterInfo("post", true, false, "Sends this body with POST: `@api('/notes', post: { title: 'Ship it' })`. Maps and lists are sent as JSON, base64 values as binary data, and other values as UTF-8 text. Without post:, put:, patch: or delete:, the request is a GET.", "any", null) { Group = 0, GroupOptional = true },
                    new ParameterInfo("put", true, false, "Sends this body with PUT.", "any", null) { Group = 0, GroupOptional = true },
                    new ParameterInfo("patch", true, false, "Sends this body with PATCH.", "any", null) { Group = 0, GroupOptional = true },
                    new ParameterInfo("delete", true, false, "Sends a DELETE. `delete: true` sends no body; anything else is sent as the body.", "any", null) { Group = 0, GroupOptional = true },
                    new ParameterInfo("bearer", true, false, "An Authorization: Bearer header with this token.", "string", null),
                    new ParameterInfo("timeout", true, false, "The same as options.timeout: 5s.", "duration", null),
                    new ParameterInfo("retries", true, false, "The same as options.retries: 3.", "number", null),
                    new ParameterInfo("as", true, false, "Checks the response succeeded and reads its JSON as this type. `@api($url, as: Note)` is `@api($url)->check()->convert(from: json, as: Note)`.", "type", null),
                    new ParameterInfo("encoding", true, false, "How a map body is sent: json (the default), form (`application/x-www-form-urlencoded`, as an HTML form or an OAuth token endpoint expects) or multipart (`multipart/form-data`, where base64 values and uploaded files become file parts).", "string", Encodings),
                    new ParameterInfo("query", true, false, "Values added to the URL's query string: `query: { page: 2, tag: ['a', 'b'] }`. A list is sent once per item.", "map", null),
                ])])
            {
                ReturnType = "response",
                Example = "<kscript>\r\n  <import package=\"KScript.Net\" />\r\n  <let name=\"url\" value=\"$args->first() ?? 'https://httpbin.org/anything'\" />\r\n  <let name=\"reply\" value=\"@api($url, post: { title: 'Ship it' }, options: { headers: { Accept: 'application/json' } }, timeout: 30s)\" />\r\n  <echo>{ $reply->check().status }</echo>\r\n</kscript>",
            },
            Api);
        p.Command("query_string", "map", "A map as a URL query: a=1&b=two. A list is written once per item (tag=a&tag=b), the form @parse_query reads back.", "string",
            (CallContext c) => QueryString(c.Map(0)));
        // Returns the resolved full path in every case, including when an existing file is kept.
        p.Command("download", "url, to, overwrite?: bool, timeout?: duration",
            "Downloads a URL to a file and returns the file's full path. Folders are created as needed, and a relative path is from the script's folder. overwrite: false keeps a file that is already there. timeout: is how long the whole download may take (30 minutes unless given), so a server that stops answering can't hold the script forever.", "string", c =>
            {
                string url = c.Str(0);
                // A relative target is resolved against the script module's folder, or against the
                // host's working folder when there is no module.
                string path = c.Host.ResolvePath(c.Str(1), c.Module?.Directory ?? c.Host.WorkingDirectory);
                // The write permission is checked before anything else, so even the
                // keep-existing-file shortcut needs it.
                c.Host.CheckWrite("@download()");
                // An existing file is kept only when overwrite: is given and falsy. Leaving
                // overwrite: out replaces the file.
                if (File.Exists(path) && c.Has(2, "overwrite") && !Values.Truthy(c.Arg(2, "overwrite"))) return path;
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
                    throw c.Error((Wording)$"'{url}' isn't an http:// or https:// address.", "Argument");
                // A stubbed download is a GET with empty options and no timeout. Its bytes are
                // written straight to the target, not through the temporary file.
                if (c.Host.Items.GetValueOrDefault(HttpStubKey) is ICallable stub)
                {
                    ResponseValue reply = StubResponse(c, stub, uri, "GET", []);
                    if (!reply.Ok) throw c.Error((Wording)$"{url} answered {reply.Status} {reply.Reason}.", "Network");
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllBytes(path, reply.BinaryBody);
                    return path;
                }
                // A null timeout: counts as not given, so the 1800-second default applies.
                double seconds = c.Has(3, "timeout") && c.Arg(3, "timeout") is not null
                    ? Duration.Seconds(c.Arg(3, "timeout")!, "timeout")
                    : DownloadSeconds;
                if (seconds <= 0 || !double.IsFinite(seconds) || seconds > MaxWait)
                    throw c.Error((Wording)"timeout must be positive and at most 24 days.", "Argument");
                using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(c.Interpreter.Options.Cancellation);
                source.CancelAfter(TimeSpan.FromSeconds(seconds));
                // The body goes to path + ".download" and replaces the target only after the full
                // copy succeeds, so a failed transfer never leaves a half-written file under the
                // final name. The finally block deletes any leftover temporary file.
                string temporary = path + ".download";
                try
                {
                    using HttpRequestMessage request = new(HttpMethod.Get, uri);
                    // Must run before SendAsync so ConnectAsync finds the policy on the request.
                    Guard(request, source.Token);
                    using HttpResponseMessage response = Client.Value.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, source.Token).GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        throw c.Error((Wording)$"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}.", "Network");
                    string? directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    using Stream source2 = response.Content.ReadAsStream(source.Token);
                    using (FileStream target = File.Create(temporary))
                        source2.CopyToAsync(target, source.Token).GetAwaiter().GetResult();
                    File.Move(temporary, path, true);
                }
                catch (OperationCanceledException) when (!c.Interpreter.Options.Cancellation.IsCancellationRequested)
                { throw new KScriptException((Wording)$"{url} didn't finish downloading within {seconds} seconds. Give a longer timeout: if the file is large.", "Timeout"); }
                catch (HttpRequestException e) { throw new KScriptException((Wording)$"Couldn't reach {url}: {e.Message}", "Network"); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
                return path;
            }, "<do>@download('https://example.com/data.csv', 'data/data.csv')</do>");
        p.AgentNotes(
            ("@api", new AgentNotes(null,
                "@api($url, as: Type) (the same as ->check()->convert(from: json, as: Type)) to fail fast and check the data's shape.",
                null, "A 4xx or 5xx status doesn't throw: chain ->check() (throws Network) or test .is_ok.")));
        p.Examples(
                ("response->check", "<let name=\"order\" value=\"@api('https://api.example.com/orders/42')->check()->convert(from: json)\" />\n<echo>{ $order.id }</echo>"),
                ("response->header", "<let name=\"response\" value=\"@api('https://example.com')\" />\n<echo>{ $response->header('Content-Type') }</echo>"),
                ("@parse_query", "<let name=\"query\" value=\"@parse_query('page=2&amp;tag=a&amp;tag=b')\" />\n<echo>{ $query.page } { $query.tag }</echo>"),
                ("@query_string", "<let name=\"filters\" value=\"{ page: 2, tag: ['a', 'b'] }\" />\n<echo>{ @query_string($filters) }</echo>"),
                ("@http_client", "<let name=\"github\" value=\"@http_client('https://api.github.com', { headers: { Accept: 'application/vnd.github+json' } })\" />\n<let name=\"repo\" value=\"$github('/repos/dotnet/runtime')->convert(from: json)\" />\n<echo>{ $repo.full_name }</echo>"),
                ("@with_http_stub", "<let name=\"name\" value=\"@with_http_stub(fn(request) => { status: 200, body: { name: 'stub' } }, fn() => @api('https://api.example.com/me')->convert(from: json).name)\" />\n<echo>{ $name }</echo>"));
    }

    /// <summary>
    /// Leaves out null values and null list items, and expands a list into one pair per item. {
    /// page: 2, tag: ['a', 'b'], x: null } gives (page, 2), (tag, a), (tag, b).
    /// </summary>
    static IEnumerable<(string Key, object? Value)> Pairs(Dictionary<string, object?> map) =>
        map.Where(kv => kv.Value is not null).SelectMany(kv => Values.Unwrap(kv.Value) is List<object?> list
            ? list.Where(item => item is not null).Select(item => (kv.Key, item))
            : new[] { (kv.Key, kv.Value) });
    /// <summary>
    /// Both names and values are percent-escaped, and a space becomes %20. { page: 2, tag: ['a',
    /// 'b'] } gives "page=2&amp;tag=a&amp;tag=b".
    /// </summary>
    internal static string QueryString(Dictionary<string, object?> map) =>
        string.Join("&", Pairs(map).Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(Values.ToStr(kv.Value))));
    static string WithQuery(CallContext c, string url, Dictionary<string, object?> options)
    {
        object? raw = options.GetValueOrDefault("query");
        // A missing or null query leaves the URL as it is. Any non-map value is a Type error.
        if (raw is null || Values.Unwrap(raw) is not Dictionary<string, object?> map)
        {
            if (raw is not null) throw c.Error((Wording)"query: must be a map, such as { page: 2 }.", "Type");
            return url;
        }
        string query = QueryString(map);
        // A map whose values are all null adds nothing, not even a '?'.
        if (query.Length == 0) return url;
        int fragment = url.IndexOf('#');
        string tail = fragment >= 0 ? url[fragment..] : string.Empty;
        string head = fragment >= 0 ? url[..fragment] : url;
        return head + (head.Contains('?') ? (head.EndsWith('?') || head.EndsWith('&') ? string.Empty : "&") : "?") + query + tail;
    }
    static string BodyEncoding(CallContext c, Dictionary<string, object?> options)
    {
        // The name is trimmed and matched without regard to case, so " Form " means form. A
        // missing encoding means json.
        string encoding = options.GetValueOrDefault("encoding") is { } chosen ? Values.ToStr(chosen).Trim().ToLowerInvariant() : "json";
        if (encoding is not ("json" or "form" or "multipart"))
            throw c.Error((Wording)$"encoding: must be json, form or multipart, not '{encoding}'.", "Argument");
        return encoding;
    }
    /// <summary>
    /// Only a map can be a form or multipart body. For multipart, a base64 value becomes a file
    /// part named after its field, with type application/octet-stream. A map with a base64 bytes
    /// entry becomes a file part that uses its type (octet-stream if missing or unparseable) and
    /// its name as the filename. Any other value becomes a UTF-8 text part.
    /// </summary>
    static HttpContent FormBody(CallContext c, object? body, string encoding)
    {
        if (Values.Unwrap(body) is not Dictionary<string, object?> map)
            throw c.Error((Wording)$"encoding: {encoding} sends a map of fields, such as post: {{ grant_type: 'client_credentials' }}.", "Type");
        // Pairs expands list values, so tag: ['a', 'b'] is sent as two tag fields.
        if (encoding == "form") return new FormUrlEncodedContent(Pairs(map).Select(kv => new KeyValuePair<string, string>(kv.Key, Values.ToStr(kv.Value))).ToList());
        MultipartFormDataContent multipart = new();
        foreach ((string name, object? value) in Pairs(map))
        {
            if (Base64Type.TryDecodeBytes(value, out byte[]? rawBytes))
            {
                ByteArrayContent part = new(rawBytes!);
                part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                multipart.Add(part, name, name);
            }
            else if (Values.Unwrap(value) is Dictionary<string, object?> upload && Base64Type.TryDecodeBytes(upload.GetValueOrDefault("bytes"), out byte[]? bytes))
            {
                ByteArrayContent part = new(bytes!);
                string type = upload.GetValueOrDefault("type") is { } configured ? Values.ToStr(configured) :
                    "application/octet-stream";
                part.Headers.ContentType = MediaTypeHeaderValue.TryParse(type, out MediaTypeHeaderValue? parsed) ? parsed : new MediaTypeHeaderValue("application/octet-stream");
                multipart.Add(part, name, upload.GetValueOrDefault("name") is { } filename ? Values.ToStr(filename) : name);
            }
            else multipart.Add(new StringContent(Values.ToStr(value), Encoding.UTF8), name);
        }
        return multipart;
    }

    /// <summary>@api accepts its options in two equivalent spellings: shorthand arguments (method, timeout:, encoding:, ...) or the same options inside an options map. Shorthands are
    /// parameters of the command, so this repackages them as one options map and one body argument for the shared request logic below. Passing an option both ways is rejected:
    /// silently preferring one would disagree with what the call reads like. as: is the shorthand of ->check()->convert(from: json, as:) and stays local.</summary>
    static object? Api(CallContext c)
    {
        // A copy, so the checks and additions below never change the caller's options map.
        Dictionary<string, object?> options = c.Arg(1) is null ? new(StringComparer.Ordinal) : new(c.Map(1), StringComparer.Ordinal);
        // Reads the shorthand by its position in ApiShorthands, as well as by name.
        object? Shorthand(string name) => c.Arg(2 + Array.IndexOf(ApiShorthands, name), name);
        bool HasShorthand(string name) => c.Has(2 + Array.IndexOf(ApiShorthands, name), name);
        void Set(string option, object? value, string shorthand)
        {
            if (options.ContainsKey(option))
                throw c.Error((Wording)$"@api() was given {option} twice: in options and as {shorthand}:. Give it once.", "Argument");
            options[option] = value;
        }
        // Method and body can only come from the post:/put:/patch:/delete: shorthands, so both
        // spellings never have to be reconciled.
        if (options.ContainsKey("method") || options.ContainsKey("body"))
            throw c.Error((Wording)"@api() takes the method and body as one argument: post: $body, put: $body, patch: $body or delete: true, not options: { method:, body: }.", "Argument");
        // A shorthand counts only when it is given and is neither null nor false, so post: false
        // leaves the request a GET. Giving two of them, such as post: and put:, makes the second
        // Set throw because the method was already given.
        string[] bodies = new[] { "post", "put", "patch", "delete" }.Where(method => HasShorthand(method) && Values.Unwrap(Shorthand(method)) is not null and not false).ToArray();
        foreach (string method in bodies)
        {
            Set("method", method.ToUpperInvariant(), method);
            object? body = Shorthand(method);
            // `delete: true` carries no request body; any other value is sent.
            if (method != "delete" || body is not bool) Set("body", body, method);
        }
        // The headers map is copied before Authorization is added. An Authorization header in any
        // letter case conflicts with bearer:.
        if (HasShorthand("bearer"))
        {
            Dictionary<string, object?> headers = options.GetValueOrDefault("headers") is Dictionary<string, object?> configured
                ? new(configured, StringComparer.Ordinal) : new(StringComparer.Ordinal);
            if (headers.Keys.Any(k => k.Equals("Authorization", StringComparison.OrdinalIgnoreCase)))
                throw c.Error((Wording)"@api() was given an Authorization header and bearer:. Give it once.", "Argument");
            headers["Authorization"] = "Bearer " + Values.ToStr(Shorthand("bearer"));
            options["headers"] = headers;
        }
        if (HasShorthand("timeout")) Set("timeout", Shorthand("timeout"), "timeout");
        if (HasShorthand("retries")) Set("retries", Shorthand("retries"), "retries");
        if (HasShorthand("encoding")) Set("encoding", Shorthand("encoding"), "encoding");
        if (HasShorthand("query")) Set("query", Shorthand("query"), "query");
        ResponseValue response = Api(c, c.Str(0), options);
        // Without as:, the response comes back as it is, even for a 4xx or 5xx status.
        if (!HasShorthand("as")) return response;
        // The status is attached as a field of the Network error so a catching script can read it.
        if (!response.Ok) throw new KScriptException((Wording)$"{response.Url} answered {response.Status} {response.Reason}.", "Network") { Fields = { ["status"] = (double)response.Status } };
        object? parsed;
        try { parsed = Values.ParseJson(response.Body); }
        catch (KScriptException e) { throw new KScriptException((Wording)$"The response from {response.Url} isn't JSON ({e.Message}).", "Format"); }
        return Shapes.MapAs(c.Interpreter, parsed, Shorthand("as"), "The response from " + response.Url, c.Scope, c.Module);
    }
    /// <summary>The request logic @api and @http_client share. A path such as '/api/notes' goes to the project's own routes in
    /// this process; anything else must be an http(s) URL, sent with the options' method, body, headers and query, within its
    /// timeout (100 seconds unless given). GET, HEAD and OPTIONS are tried again, retry_delay apart (100ms unless given), up to
    /// retries more times when the network fails, the time runs out, or the server answers 429 or 5xx.</summary>
    static ResponseValue Api(CallContext c, string url, Dictionary<string, object?> options)
    {
        // The query is added first, so in-process routes also receive it; Local parses it back out
        // of the URL.
        url = WithQuery(c, url, options);
        if (url.StartsWith('/')) return Local(c, url, options);
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
            throw c.Error((Wording)$"'{url}' isn't an http:// or https:// address, or a path of this app such as '/api/notes'.", "Argument");
        // The method is upper-cased and must be an HTTP token, so "get" becomes GET and "GET X" is
        // rejected.
        string method = options.GetValueOrDefault("method") is { } m ? Values.ToStr(m).ToUpperInvariant() : "GET";
        if (!IsToken(method)) throw c.Error((Wording)$"'{method}' isn't an HTTP method.", "Argument");
        // Defaults to 100 seconds, with the same positive, finite, 24-day bound as @download.
        double seconds = options.GetValueOrDefault("timeout") is { } t ? Duration.Seconds(t, "timeout") : 100;
        if (seconds <= 0 || !double.IsFinite(seconds) || seconds > MaxWait)
            throw c.Error((Wording)"timeout must be positive and at most 24 days.", "Argument");
        // Must be a whole number of 0 or more: 1.5 and -1 are Argument errors.
        double retries = options.GetValueOrDefault("retries") is { } r ? Values.ToNumber(r, "retries") : 0;
        if (retries < 0 || retries != Math.Truncate(retries)) throw c.Error((Wording)"retries must be a whole number of 0 or more.", "Argument");
        double delay = options.GetValueOrDefault("retry_delay") is { } d ? Duration.Seconds(d, "retry_delay") : 0.1;
        // Only GET, HEAD and OPTIONS are retried. Any other method makes the first attempt the
        // last one.
        bool again = method is "GET" or "HEAD" or "OPTIONS";
        for (int attempt = 0; ; attempt++)
        {
            // With retries 2, attempts 0, 1 and 2 are made and attempt 2 is the last, giving three
            // tries in all.
            bool last = !again || attempt >= retries;
            using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(c.Interpreter.Options.Cancellation);
            source.CancelAfter(TimeSpan.FromSeconds(seconds));
            try
            {
                ResponseValue response = Send(c, uri, method, options, source.Token);
                // Before the last attempt, only a 429 or 5xx status leads to another try. The last
                // attempt returns whatever status comes back.
                if (last || (response.Status != 429 && response.Status < 500)) return response;
            }
            catch (OperationCanceledException) when (!c.Interpreter.Options.Cancellation.IsCancellationRequested)
            {
                if (last) throw new KScriptException((Wording)$"{url} didn't answer within {seconds} seconds. Give a longer timeout: if it is slow.", "Timeout");
            }
            catch (KScriptException e) when (e.Type == "Network" && !last) { }
            // Blocks the calling thread for the delay between attempts.
            Thread.Sleep(TimeSpan.FromSeconds(delay));
        }
    }
    /// <summary>
    /// Accepts only the token characters allowed in an HTTP method: ASCII letters, digits and the
    /// listed symbols, with at least one character.
    /// </summary>
    static bool IsToken(string text) => text.Length > 0 && text.All(ch => ch < 127 && (char.IsAsciiLetterOrDigit(ch) || "!#$%&'*+-.^_`|~".Contains(ch)));
    static ResponseValue Send(CallContext c, Uri uri, string method, Dictionary<string, object?> options, CancellationToken cancellation)
    {
        // A stubbed request never builds an HttpRequestMessage or goes through Guard. The stub
        // sees the options, body included, just as they were given.
        if (c.Host.Items.GetValueOrDefault(HttpStubKey) is ICallable stub) return StubResponse(c, stub, uri, method, options);
        using HttpRequestMessage request = new(new HttpMethod(method), uri);
        // Content-Type is held back because it is a content header and has to go on the request's
        // content. If there is no body, it is dropped.
        string? contentType = null;
        if (options.GetValueOrDefault("headers") is Dictionary<string, object?> headers)
            foreach ((string name, object? value) in headers)
            {
                if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    contentType = Values.ToStr(value);
                else request.Headers.TryAddWithoutValidation(name, Values.ToStr(value));
            }
        // The body goes out as form or multipart when that encoding is chosen. Otherwise a base64
        // value is sent as raw bytes, a map or list as JSON, and anything else as UTF-8 text.
        if (options.GetValueOrDefault("body") is { } body)
        {
            string encoding = BodyEncoding(c, options);
            string fallback;
            if (encoding != "json")
            {
                request.Content = FormBody(c, body, encoding);
                // A form body with no explicit Content-Type keeps FormUrlEncodedContent's own
                // header. A multipart body always keeps its generated header, since that header
                // carries the part boundary, so any given Content-Type is ignored.
                if (contentType is null || encoding == "multipart") return SendRequest(c, uri, request, cancellation, MaxSize(c, options));
                fallback = request.Content.Headers.ContentType!.ToString();
            }
            else if (Base64Type.TryDecodeBytes(body, out byte[]? raw))
            {
                request.Content = new ByteArrayContent(raw!);
                fallback = "application/octet-stream";
            }
            else
            {
                bool structured = Values.Unwrap(body) is Dictionary<string, object?> or List<object?>;
                request.Content = new StringContent(structured ? Values.ToJson(body, false) : Values.ToStr(body), Encoding.UTF8);
                fallback = structured ? "application/json" : "text/plain; charset=utf-8";
            }
            // An explicit Content-Type replaces the format's default, and one that cannot be
            // parsed is an Argument error.
            if (!MediaTypeHeaderValue.TryParse(contentType ?? fallback, out MediaTypeHeaderValue? typeValue)) throw c.Error((Wording)$"Content-Type '{contentType}' isn't a content type. Write one such as application/json.", "Argument");
            request.Content.Headers.ContentType = typeValue;
        }
        return SendRequest(c, uri, request, cancellation, MaxSize(c, options));
    }
    static KScriptException TooLarge(Uri uri, long maxSize) => new((Wording)$"The response from {uri} is larger than {maxSize} bytes, so it wasn't read. Give a larger max_size: if you expect it, or use @download() to save it to a file.", "Limit");
    /// <summary>
    /// Defaults to 100,000,000 bytes. A given value must be a whole number from 1 to int.MaxValue,
    /// so 0 or 2.5 is an Argument error.
    /// </summary>
    static long MaxSize(CallContext c, Dictionary<string, object?> options)
    {
        object? raw = options.GetValueOrDefault("max_size");
        if (raw is null) return DefaultMaxResponseBytes;
        double value = Values.ToNumber(raw, "max_size");
        if (value < 1 || value > int.MaxValue || value != Math.Truncate(value))
            throw c.Error((Wording)$"max_size must be a whole number of bytes from 1 to {int.MaxValue}.", "Argument");
        return (long)value;
    }
    /// <summary>
    /// Checks the policy, sends the request, and reads the whole body into memory within the size
    /// cap, then builds a ResponseValue from the status, text, bytes and headers.
    /// </summary>
    static ResponseValue SendRequest(CallContext c, Uri uri, HttpRequestMessage request, CancellationToken cancellation, long maxSize)
    {
        try
        {
            Guard(request, cancellation);
            using HttpResponseMessage response = Client.Value.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).GetAwaiter().GetResult();
            // A declared Content-Length above the cap is rejected before any of the body is read.
            if (response.Content.Headers.ContentLength is { } contentLength && contentLength > maxSize)
                throw TooLarge(uri, maxSize);
            // A response can be chunk-encoded and carry no length: the stream stops reading at the cap rather than filling
            // memory. .wait(stop): loading waits on the network and can't see the script's cancellation itself.
            try { response.Content.LoadIntoBufferAsync(maxSize).WaitAsync(cancellation).GetAwaiter().GetResult(); }
            catch (HttpRequestException) when (!cancellation.IsCancellationRequested) { throw TooLarge(uri, maxSize); }
            // Both reads come from the buffer loaded above, so the body crosses the network only
            // once.
            byte[] bytes = response.Content.ReadAsByteArrayAsync(cancellation).GetAwaiter().GetResult();
            string text = response.Content.ReadAsStringAsync(cancellation).GetAwaiter().GetResult();
            Dictionary<string, object?> received = new(StringComparer.OrdinalIgnoreCase);
            // Response headers and content headers go into one map whose names match without
            // regard to case, so ->header('content-type') finds Content-Type.
            foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers.Concat(response.Content.Headers)) ResponseValue.AddHeader(received, header.Key, header.Value);
            return new(uri.OriginalString, (int)response.StatusCode, response.ReasonPhrase, text, received, bytes);
        }
        catch (HttpRequestException e) { throw new KScriptException((Wording)$"Couldn't reach {uri}: {e.Message}", "Network"); }
    }
    /// <summary>
    /// Sends the request to the project's own routes through LocalRequests as a map of method,
    /// path, url, query, headers and body. The timeout:, retries: and max_size: options play no
    /// part here.
    /// </summary>
    static ResponseValue Local(CallContext c, string url, Dictionary<string, object?> options)
    {
        string method = options.TryGetValue("method", out object? m) && m is not null ? Values.ToStr(m).ToUpperInvariant() : "GET";
        // Header names are lower-cased. User-Agent defaults to kscript, and a given user-agent
        // replaces it.
        Dictionary<string, object?> requestHeaders = new(StringComparer.OrdinalIgnoreCase) { ["user-agent"] = "kscript" };
        if (options.TryGetValue("headers", out object? h) && Values.Unwrap(h) is Dictionary<string, object?> map)
            foreach ((string key, object? value) in map) requestHeaders[key.ToLowerInvariant()] = Values.ToStr(value);
        string request = string.Empty;
        string encoding = BodyEncoding(c, options);
        // Only form and json bodies can be sent in process: a multipart body is an Argument error
        // before anything is sent.
        if(options.TryGetValue("body", out object? b) && b is not null && encoding == "multipart") throw c.Error((Wording)"Multipart bodies are sent to outbound addresses. Call your own routes with encoding: form or json.", "Argument");
        if (options.TryGetValue("body", out object? body) && body is not null && encoding == "form")
        {
            if (Values.Unwrap(body) is not Dictionary<string, object?> fields) throw c.Error((Wording)"encoding: form sends a map of fields, such as post: { name: 'Ann' }.", "Type");
            request = QueryString(fields);
            // TryAdd keeps a Content-Type the caller gave. The default is used only when none was
            // given.
            requestHeaders.TryAdd("content-type", "application/x-www-form-urlencoded");
        }
        else if (options.TryGetValue("body", out body) && body is not null)
        {
            // A binary body cannot be sent in process and is an Argument error.
            if (Base64Type.TryDecodeBytes(body, out _)) throw c.Error((Wording)"Binary request bodies are supported for outbound HTTP requests.", "Argument");
            bool structured = Values.Unwrap(body) is Dictionary<string, object?> or List<object?>;
            request = structured ? Values.ToJson(body, false) : Values.ToStr(body);
            requestHeaders.TryAdd("content-type", structured ? "application/json" : "text/plain; charset=utf-8");
        }
        // The query is split back out of the URL, including anything that WithQuery added.
        int query = url.IndexOf('?');
        string path = query >= 0 ? url[..query] : url;
        Dictionary<string, object?> rawQuery = new(StringComparer.Ordinal);
        if (query >= 0)
            foreach (string pair in url[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                // Unlike @parse_query, a repeated name keeps only its last value:
                // "/notes?tag=a&tag=b" gives tag the value "b".
                string name = Uri.UnescapeDataString((equals >= 0 ? pair[..equals] : pair).Replace('+', ' '));
                rawQuery[name] = equals >= 0 ? Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' ')) : string.Empty;
            }
        Dictionary<string, object?> response = new() { ["method"] = method, ["path"] = path, ["url"] = url, ["query"] = rawQuery, ["headers"] = requestHeaders, ["body"] = request };
        LocalResponse? served = LocalRequests.Send(c.Host, c.Module?.Directory ?? c.Host.WorkingDirectory, response);
        // LocalRequests returns null when the script's folder has no project with routes, and that
        // becomes a Network error.
        if (served is null) throw c.Error((Wording)$"@api('{url}') asks this app for a path, but this script isn't in a project with routes. Give a full http:// address instead.", "Network");
        // The served headers are copied into a map whose names match without regard to case, like
        // outbound responses.
        return new(url, served.Status, served.Reason, served.Body, new(served.Headers, StringComparer.OrdinalIgnoreCase), served.BodyBytes);
    }
}
