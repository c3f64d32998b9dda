using System.Net;
using System.Net.Http;

namespace KScript.Cli;

// Follows redirects of GET requests, for a few hops, as long as each target is an HTTPS GitHub host.
// The original request headers are copied onto every redirected request.
sealed class GitHubRedirects(HttpMessageHandler inner) : DelegatingHandler(inner)
{
	const int MaxHops = 3;

	internal static bool IsGitHubHost(Uri uri) =>
		uri.Scheme == Uri.UriSchemeHttps &&
		uri.Host is "github.com" or "api.github.com" or "codeload.github.com" or "raw.githubusercontent.com";

	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		var resp = await base.SendAsync(request, cancellationToken);
		// At most MaxHops redirects are followed. The last response is returned even if it is
		// still a redirect.
		for(var hop = 0; hop < MaxHops; hop++)
		{
			if(request.Method != HttpMethod.Get || !IsRedirect(resp.StatusCode) || resp.Headers.Location == null) break;
			// Location may be relative, so it is resolved against the current request.
			var next = new Uri(request.RequestUri!, resp.Headers.Location);
			// Redirects to any other host are returned to the caller unfollowed.
			if(!IsGitHubHost(next)) break;
			var req = new HttpRequestMessage(HttpMethod.Get, next);
			foreach(var header in request.Headers) req.Headers.TryAddWithoutValidation(header.Key, header.Value);
			resp.Dispose();
			request = req;
			resp = await base.SendAsync(request, cancellationToken);
		}
		return resp;
	}

	static bool IsRedirect(HttpStatusCode status) =>
		status is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;
}
