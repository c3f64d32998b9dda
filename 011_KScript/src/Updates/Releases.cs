using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace KScript.Updates;

/// <summary>A release could not be found or used; the message says why, for the user.</summary>
internal sealed class ReleaseException(string message) : Exception(message);

/// <summary>One release: its tag and the download address of each asset, by name.</summary>
internal sealed record Release(string Tag, IReadOnlyDictionary<string, string> Assets)
{
    /// <summary>The version the tag names, without its v: v0.50.0 is 0.50.0.</summary>
    public string Version => Tag.TrimStart('v', 'V');

    /// <summary>Where an asset downloads from, or null when the release has none by that name.</summary>
    public string? Url(string asset) => Assets.TryGetValue(asset, out var url) ? url : null;
}

/// <summary>
/// The releases of kscript's repository, read from GitHub's API. Downloads are checked against the
/// release's SHA256SUMS.
/// </summary>
internal sealed class Releases : IDisposable
{
    public const string Checksums = "SHA256SUMS";

    readonly HttpClient http;
    readonly string repository;

    public Releases(UpdateEnvironment env)
    {
        repository = env.Repository;
        // The handler belongs to the environment, which may hand it to the next Releases too.
        http = new HttpClient(env.Handler, disposeHandler: false) { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("kscript", env.CurrentVersion));
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        if (!string.IsNullOrEmpty(env.Token)) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", env.Token);
    }

    public Task<Release> LatestAsync()
        => OneAsync("releases/latest", $"{repository} has no release yet.");

    public Task<Release> TaggedAsync(string tag)
        => OneAsync("releases/tags/" + Uri.EscapeDataString(tag), $"There is no KScript {tag.TrimStart('v')} release. kscript version list --available shows the releases there are.");

    /// <summary>Every published release, newest first as GitHub lists them; drafts are left out.</summary>
    public async Task<List<Release>> AllAsync()
    {
        var all = new List<Release>();
        for (var page = 1; ; page++)
        {
            using var json = await GetJsonAsync($"releases?per_page=100&page={page}", $"{repository} has no releases.");
            var count = 0;
            foreach (var item in json.RootElement.EnumerateArray())
            {
                count++;
                if (item.TryGetProperty("draft", out var draft) && draft.ValueKind == JsonValueKind.True) continue;
                all.Add(Read(item));
            }
            if (count < 100) return all;
        }
    }

    /// <summary>An asset's bytes, once they match the release's SHA256SUMS.</summary>
    public async Task<byte[]> DownloadAsync(Release release, string asset, Action<string>? say)
    {
        var url = release.Url(asset) ?? throw new ReleaseException($"Release {release.Tag} has no {asset} download.");
        var sums = release.Url(Checksums) ?? throw new ReleaseException($"Release {release.Tag} has no {Checksums}, so its {asset} can't be checked.");
        var data = await GetBytesAsync(url, asset);
        var expected = (await GetStringAsync(sums))
            .Split('\n')
            .Select(line => line.Trim().Split([' ', '\t', '*'], StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(parts => parts.Length == 2 && parts[1] == asset)?[0];
        if (expected is null) throw new ReleaseException($"{Checksums} of release {release.Tag} doesn't list {asset}.");
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(data)), expected, StringComparison.OrdinalIgnoreCase))
            throw new ReleaseException($"{asset} of release {release.Tag} doesn't match its {Checksums}, so it wasn't used.");
        say?.Invoke($"Checked {asset} against {Checksums}.");
        return data;
    }

    async Task<Release> OneAsync(string path, string missing)
    {
        using var json = await GetJsonAsync(path, missing);
        return Read(json.RootElement);
    }

    static Release Read(JsonElement item)
    {
        var assets = new Dictionary<string, string>(StringComparer.Ordinal);
        if (item.TryGetProperty("assets", out var list))
            foreach (var asset in list.EnumerateArray())
                assets[asset.GetProperty("name").GetString()!] = asset.GetProperty("browser_download_url").GetString()!;
        return new Release(item.GetProperty("tag_name").GetString()!, assets);
    }

    async Task<JsonDocument> GetJsonAsync(string path, string missing)
    {
        using var response = await http.GetAsync($"https://api.github.com/repos/{repository}/{path}");
        if (response.StatusCode == HttpStatusCode.NotFound) throw new ReleaseException(missing);
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests)
            throw new ReleaseException("GitHub refused the request (rate limit). Try again later, or set GITHUB_TOKEN.");
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    async Task<byte[]> GetBytesAsync(string url, string asset)
    {
        using var response = await http.GetAsync(url);
        if (response.StatusCode == HttpStatusCode.NotFound) throw new ReleaseException($"{asset} couldn't be downloaded: {url} isn't there.");
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    async Task<string> GetStringAsync(string url) => System.Text.Encoding.UTF8.GetString(await GetBytesAsync(url, Checksums));

    public void Dispose() => http.Dispose();
}
