/*
 * Holds the "http" block of kscript.json, together with the docker part of the serve settings and
 * the openapi block. List properties start as new lists on each instance. Groups and Headers are
 * get-only dictionaries whose keys ignore case, and callers fill them. Auth and OpenApi are
 * created with every instance and can't be replaced. Routes starts null, and DefaultRouteNames
 * holds four candidate route names.
 */
using System;
using System.Collections.Generic;

namespace KScript.Projects
{
    // The "http" block of kscript.json.
    public sealed class HttpSettings
    {
        public static readonly string[] DefaultRouteNames = { "routes", "api", "routes/web", "routes/api" };

        /// <summary>
        /// Also Timeout's starting value. Timeout is nullable, so it can be set to null in place of
        /// a 30-second span.
        /// </summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        // One file of routes, the prefix its group is mounted under, and whether it compiles with the api prefix.
        public sealed class RouteFile
        {
            public string? File { get; set; }
            public bool Api { get; set; }

            // The path the group is mounted under, empty for its own paths.
            public string Prefix { get; set; } = string.Empty;
        }

        public List<RouteFile>? Routes { get; set; }
        public List<string> Middleware { get; set; } = new List<string>();
        public Dictionary<string, List<string>> Groups { get; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public string Views { get; set; } = "views";
        public string ApiPrefix { get; set; } = "/api";
        public bool WriteFiles { get; set; } = true;

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string ProxyHeader { get; set; } = "X-Proxy-Secret";
        public string? ProxySecretEnv { get; set; }

        public List<string> CorsOrigins { get; set; } = new List<string> { "*" };
        public List<string> CorsMethods { get; set; } = new List<string> { "GET", "POST", "PUT", "PATCH", "DELETE", "OPTIONS" };
        public List<string> CorsHeaders { get; set; } = new List<string> { "Content-Type", "Authorization" };
        public bool CorsCredentials { get; set; }

        public string AuthTokenEnv { get; set; } = "API_TOKEN";
        public AuthSettings Auth { get; } = new AuthSettings();

        // Byte limits.
        public long UploadLimit { get; set; } = 8388608L;
        /// <summary>
        /// 1048576 is 1024 × 1024, one MiB, and UploadLimit's 8388608 is eight times that.
        /// </summary>
        public long BodyLimit { get; set; } = 1048576L;

        public TimeSpan? Timeout { get; set; } = DefaultTimeout;

        public List<string> OutboundAllow { get; set; } = new List<string>();

        public int ThrottleLimit { get; set; } = 60;
        public double ThrottleSeconds { get; set; } = 60;
        public string ThrottleStore { get; set; } = "memory";

        public OpenApiSettings OpenApi { get; } = new OpenApiSettings();
    }

    /// <summary>
    /// Settings under serve.docker. Each ServeSettings creates one through its Docker property.
    /// Enabled and ComposeFile stay null unless set.
    /// </summary>
    public sealed class DockerServeSettings
    {
        public bool? Enabled { get; set; } = null;
        public string? ComposeFile { get; set; } = null;
        public string Service { get; set; } = "app";
        public bool Build { get; set; } = true;
        public string Mount { get; set; } = "/app";
    }

    // The "openapi" block of http settings.
    public sealed class OpenApiSettings
    {
        /// <summary>
        /// The values Routes can take. Its default, "auto", is the first.
        /// </summary>
        public static readonly string[] RouteChoices = new string[] { "auto", "api", "all" };

        // Unset serves the document outside production only.
        public bool? Enabled { get; set; } = null;
        /// <summary>
        /// When Enabled is set, it decides alone. For example, Enabled = true returns true even in
        /// production, and Enabled = false returns false everywhere.
        /// </summary>
        public bool ServedIn(bool production) { return Enabled ?? !production; }
        public string? Title { get; set; }
        public string? Version { get; set; }
        public string? Description { get; set; }
        public string Routes { get; set; } = "auto";

        public string? File { get; set; }
    }
}
