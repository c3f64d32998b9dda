/*
 * Holds the provider settings for http.auth.provider and, beside them, the "queue" block of
 * kscript.json. Each provider lifetime is a double in seconds with its default given here.
 * QueueSettings starts with four built-in connections, one per driver, in a dictionary whose keys
 * ignore case. DefaultFor chooses an environment's connection name from DefaultByEnvironment and
 * falls back to Default.
 */
using System;
using System.Collections.Generic;

namespace KScript.Projects
{
    // The OIDC provider the app can act as (http.auth.provider). Lifetimes are in seconds.
    public sealed class ProviderSettings
    {
        public string? Issuer { get; set; }

        public string KeysEnv { get; set; } = "OIDC_KEYS";
        public string Clients { get; set; } = "clients.json";
        public string Interaction { get; set; } = "/interaction";
        public string LogoutPage { get; set; } = "_logout.html";
        public string LoggedOutPage { get; set; } = "_logged-out.html";
        public string ErrorPage { get; set; } = "_error.html";
        public string Subject { get; set; } = "id";

        /// <summary>
        /// Starts with one entry, mapping "profile" to the list ["name"]. Assigning the property
        /// replaces the whole dictionary, so that entry goes unless the new one contains it.
        /// </summary>
        public Dictionary<string, List<string>> Scopes { get; set; } = new Dictionary<string, List<string>>
        {
            ["profile"] = new List<string> { "name" },
        };

        public List<string> UiLocales { get; set; } = new List<string>();
        public int AuthLimit { get; set; } = 60;

        /// <summary>
        /// Defaults: codes last 60 s, access tokens 600 s (10 minutes), id tokens 3600 s (one
        /// hour), interactions 600 s, and grants 31_536_000 s (365 days).
        /// </summary>
        public double CodeLifetime { get; set; } = 60;
        public double AccessTokenLifetime { get; set; } = 600;
        public double IdTokenLifetime { get; set; } = 3600;
        public double InteractionLifetime { get; set; } = 600;
        public double GrantLifetime { get; set; } = 31_536_000;
    }

    // The "queue" block of kscript.json.
    public sealed class QueueSettings
    {
        public const string DefaultJobsTable = "kscript_jobs";
        public const string DefaultFailedTable = "kscript_failed_jobs";
        public const string DefaultLocksTable = "kscript_job_locks";
        public const string DefaultBatchesTable = "kscript_job_batches";

        public static readonly string[] Drivers = new[] { "sync", "memory", "file", "database" };

        /// <summary>
        /// One named queue connection. Its four table names start from the Default*Table constants,
        /// and AutoCreate starts on.
        /// </summary>
        public sealed class Connection
        {
            public string? Name { get; set; }
            public string? Driver { get; set; }
            public string? Path { get; set; }
            public string? Database { get; set; }
            public string? UrlEnv { get; set; }
            public string JobsTable { get; set; } = DefaultJobsTable;
            public string FailedTable { get; set; } = DefaultFailedTable;
            public string LocksTable { get; set; } = DefaultLocksTable;
            public string BatchesTable { get; set; } = DefaultBatchesTable;
            public bool AutoCreate { get; set; } = true;
        }

        public bool QueuesListed { get; set; }

        // The default connection for an environment, falling back to Default.
        public string DefaultFor(string? environment)
        {
            // A null environment, or one missing from DefaultByEnvironment, gives Default. For
            // example, with DefaultByEnvironment["Production"] = "database",
            // DefaultFor("production") returns "database" because the lookup ignores case, and
            // DefaultFor(null) returns "file".
            return environment != null && DefaultByEnvironment.TryGetValue(environment, out var name) ? name : Default;
        }

        public string Default { get; set; } = "file";

        public Dictionary<string, string> DefaultByEnvironment { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The four starting entries are keyed and named by their driver, one for each name in
        /// Drivers. The property is get-only, so entries can be added or replaced, but the
        /// dictionary itself stays the same.
        /// </summary>
        public Dictionary<string, Connection> Connections { get; } = new Dictionary<string, Connection>(StringComparer.OrdinalIgnoreCase)
        {
            ["sync"] = new Connection { Name = "sync", Driver = "sync" },
            ["memory"] = new Connection { Name = "memory", Driver = "memory" },
            ["file"] = new Connection { Name = "file", Driver = "file" },
            ["database"] = new Connection { Name = "database", Driver = "database" },
        };

        public List<string> Queues { get; set; } = new List<string> { "default" };

        // Seconds a failed job is kept.
        public double FailedKeep { get; set; } = 604800;

        public int WorkerConcurrency { get; set; } = 1;
        public double WorkerSleep { get; set; } = 1;
    }
}
