using System;
using System.Diagnostics;
using System.Net.Http;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.AI;

/// <summary>Where a Claude call is sent and how it is signed: the Anthropic API,
/// or anywhere else that speaks it.
///
/// The key comes from the environment, never from a script. ANTHROPIC_API_KEY
/// sends an API key; ANTHROPIC_AUTH_TOKEN sends an OAuth token; and when neither
/// is set, `ant auth login` stored one on the machine, and KScript borrows it.</summary>
internal sealed class ClaudeConnection
{
    public const string DefaultBaseUrl = "https://api.anthropic.com";
    internal const string AntSource = "ant auth login";

    public string BaseUrl { get; init; } = DefaultBaseUrl;

    public string? ApiKey { get; init; }

    public string? AuthToken { get; init; }

    /// <summary>Where the key came from, for a message and for tests.</summary>
    public string Source { get; init; } = "ANTHROPIC_API_KEY";

    public int MaxRetries { get; init; } = 2;

    public HttpMessageHandler? Handler { get; init; }

    /// <summary>env and antToken are seams for the tests: read the environment, and
    /// run `ant auth print-credentials`.</summary>
    public static ClaudeConnection FromEnvironment(Func<string, string?>? env = null, Func<string?>? antToken = null)
    {
        env ??= System.Environment.GetEnvironmentVariable;
        var baseUrl = env("ANTHROPIC_BASE_URL");
        // A blank ANTHROPIC_BASE_URL counts as unset. A set one is trimmed of surrounding spaces.
        baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim();

        // The precedence is ANTHROPIC_API_KEY, then ANTHROPIC_AUTH_TOKEN, then the ant CLI. The
        // first non-empty one wins and the rest are never read.
        var key = env("ANTHROPIC_API_KEY");
        if (!string.IsNullOrEmpty(key)) return new ClaudeConnection { ApiKey = key, BaseUrl = baseUrl };

        var token = env("ANTHROPIC_AUTH_TOKEN");
        if (!string.IsNullOrEmpty(token)) return new ClaudeConnection { AuthToken = token, BaseUrl = baseUrl, Source = "ANTHROPIC_AUTH_TOKEN" };

        // The CLI process is started only when neither variable is set.
        token = (antToken ?? AntToken)();
        if (!string.IsNullOrEmpty(token)) return new ClaudeConnection { AuthToken = token, BaseUrl = baseUrl, Source = AntSource };

        // This is reached when all three sources came up empty, including when the CLI is not
        // installed.
        throw new KScriptException(
            "KScript.AI needs an API key: set ANTHROPIC_API_KEY to a key from console.anthropic.com, or run `ant auth login`. Keys never go in scripts.", "AI");
    }

    /// <summary>The access token of the account the `ant` CLI is logged in as, or
    /// null where there is no such account.</summary>
    internal static string? AntToken()
        => RunAnt("ant", "auth print-credentials --access-token");

    internal static string? RunAnt(string program, string arguments)
    {
        try
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var process = Process.Start(info)!;
            var output = process.StandardOutput.ReadToEnd();
            // Standard error is redirected so the CLI's messages stay off the script's console.
            // Its content is read and discarded.
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A failed exit or blank output counts as "no account". Trimming drops the trailing
            // newline from the printed token.
            return process.ExitCode == 0 && output.Trim().Length > 0 ? output.Trim() : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }
}
