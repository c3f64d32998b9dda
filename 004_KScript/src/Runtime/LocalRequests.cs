namespace KScript.Runtime;

/// <summary>What a request to this same app answers with.</summary>
public sealed class LocalResponse
{
	public int Status { get; init; }
	public string? Reason { get; init; }
	public byte[]? BodyBytes { get; init; }
	public string Body { get; init; } = string.Empty;
	public Dictionary<string, object?> Headers { get; init; } = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A request addressed to this same app (handled in-process) drives the developer's
/// OWN routes end to end.
///
/// The request SHAPE (<c>method</c>/<c>url</c>/<c>body</c>/<c>headers</c>) is KScript.Http's,
/// and Core cannot build one: so HTTP registers <see cref="Handler"/> when it loads.
///
/// <see cref="TrySendToRoutes"/> marks its request with <see cref="RoutesOnlyKey"/>.
///
/// Nested calls are BOUNDED by <see cref="MaxDepth"/>, so a route that calls itself is
/// an error, not a recursion that ends in a crash.
/// </summary>
public static class LocalRequests
{
	/// <summary>How far a request may nest inside a request.</summary>
	public const int MaxDepth = 8;

	/// <summary>
	/// The request-map key <see cref="TrySendToRoutes"/> sets to true.
	/// </summary>
	public const string RoutesOnlyKey = "KScript.LocalRequests.RoutesOnly";

	/// <summary>Handles a request to this app; KScript.Http sets it when it loads.</summary>
	public static Func<KScriptHost, string, Dictionary<string, object?>, LocalResponse>? Handler { get; set; }

	/// <summary>
	/// Sends a request to the app in <paramref name="folder"/>, loading KScript.Http first
	/// when no handler is registered.
	/// </summary>
	/// <param name="host">The interpreter of the app sending it.</param>
	public static LocalResponse Send(KScriptHost host, string folder, Dictionary<string, object?> request)
	{
		// Getting the package loads it. Loading is what sets Handler.
		if (Handler is null)
			PackageRegistry.Default.Get("KScript.Http"); // loads KScript.Http, which registers the shape
		// Loading may still register no handler, so the check is made again.
		if (Handler is null)
			throw new KScriptException("A path such as '/api/notes' is a request to this app, which needs KScript.Http, and it isn't installed. Give a full http:// address instead.", "Network");
		return Nested(host, folder, request);
	}

	/// <summary>
	/// Like <see cref="Send"/>, with the request marked routes-only.
	/// Null when KScript.Http is not loaded at all: the caller runs routeless.
	/// </summary>
	public static LocalResponse? TrySendToRoutes(KScriptHost host, string folder, Dictionary<string, object?> request)
	{
		if (Handler is null)
			PackageRegistry.Default.Get("KScript.Http");
		if (Handler is null)
			return null;
		// The caller's request map is marked in place.
		request[RoutesOnlyKey] = true;
		return Nested(host, folder, request);
	}

	private static LocalResponse Nested(KScriptHost host, string folder, Dictionary<string, object?> request)
	{
		// The check comes before the increment, so at most MaxDepth (8) handler calls run nested
		// in one flow, and the ninth throws. depth is AsyncLocal, so concurrent requests on other
		// flows do not count against each other.
		if (depth.Value >= MaxDepth)
			throw new KScriptException($"Requests to this app are nested more than {MaxDepth} deep. Does a route call itself with @api()?", "Network");
		depth.Value++;
		// The finally decrements even when the handler throws, so a failed request gives its level
		// back.
		try { return Handler!(host, folder, request); }
		finally { depth.Value--; }
	}

	/// <summary>How deep the current asynchronous flow is nested.</summary>
	private static readonly System.Threading.AsyncLocal<int> depth = new();
}
