/*
 * Describes each settings section of kscript.json by its dotted path, its schema path and the keys
 * it allows, and collects every section in one list. The constructor sends the plain keys through
 * Conventions.Settings for the section's path and appends the $-prefixed keys unchanged after
 * whatever that call returns. Has checks a key by exact match. Unknown builds the error text for a
 * key the section doesn't allow and names the allowed keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Runtime;

namespace KScript.Projects
{
    // The settings sections of kscript.json, listed in one place. $-prefixed keys are schema-only annotations: they stay in Keys but are left out of the list the unknown-key error gives.
    public sealed class SettingsSection
    {
        public SettingsSection(string path, string schemaPath, params string[] keys)
        {
            Path      = path;
            SchemaPath = schemaPath;
            // For Root, "$schema" is split off, the other 23 keys go through Conventions.Settings
            // with the path "", and "$schema" is added back at the end of Keys.
            Keys      = Conventions.Settings(path, keys.Where(k => !k.StartsWith('$')).ToArray()).Concat(keys.Where(k => k.StartsWith('$'))).ToArray();
        }

        public string Path { get; }
        public string SchemaPath { get; }
        public IReadOnlyList<string> Keys { get; }

        public bool Has(string key)
        {
            // The match is ordinal, so it is case-sensitive: "Main" is not the key "main".
            return Keys.Contains(key, StringComparer.Ordinal);
        }

        public string Unknown(string key, string? where = null)
        {
            where ??= Path;
            var names = Keys.Where(k => !k.StartsWith('$')).ToList();
            // Joins all names but the last with commas and puts "or" before the last. For example,
            // the keys limit, seconds and store read "limit, seconds or store", and a single key
            // such as "merge" is used as it is.
            var list  = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " or " + names[^1];
            // For example, with its keys as listed, HttpCors.Unknown("colour") gives "unknown
            // setting 'http.cors.colour' (expected origins, methods, headers or credentials).",
            // while Root, whose path is empty, names 'colour' alone.
            return $"unknown setting '{(where.Length == 0 ? key : where + "." + key)}' (expected {list}).";
        }
    }

    public static class SettingsSections
    {
        /// <summary>
        /// The top level of kscript.json. Its path and schema path are both empty, so its
        /// unknown-key messages carry no prefix.
        /// </summary>
        public static readonly SettingsSection Root = new(
            "", "",
            "$schema",
            "name", "kscript", "jit", "timezone", "standard", "strict", "packages", "extensions", "natives", "paths", "types",
            "serve", "http", "queue", "lint", "test", "config", "format", "agents", "make", "app", "library", "libraries");

        public static readonly SettingsSection Agents        = new("agents",     "agents",          "merge");
        public static readonly SettingsSection Make          = new("make",       "make",           "syntax");
        public static readonly SettingsSection App           = new("app",        "app",            "main", "main_function", "name", "id", "version", "icon", "user_config");
        public static readonly SettingsSection Serve         = new("serve",      "serve",          "root", "public", "port", "host", "docs", "docs_port", "docker");
        public static readonly SettingsSection ServeDocker   = new("serve.docker", "serve/docker",  "enabled", "build", "compose_file", "service", "mount");
        public static readonly SettingsSection Lint          = new("lint",       "lint",           "include", "exclude", "rules", "warnings_as_errors");
        public static readonly SettingsSection Test          = new("test",       "test",           "include", "exclude", "timeout", "packages", "env", "database");
        public static readonly SettingsSection Format        = new("format",     "format",         "enabled", "rules", "indent", "tab_width", "print_width", "max_blank_lines", "end_of_line", "preserve", "include", "exclude");
        public static readonly SettingsSection Http          = new("http",       "http",           "routes", "middleware", "groups", "views", "api_prefix", "write_files", "cors", "auth", "throttle", "upload_limit", "body_limit", "headers", "proxy", "openapi", "timeout", "outbound");
        /// <summary>
        /// Path marks an array entry with "[]" and a named entry with "*". The schema path points
        /// to the same place with slashes.
        /// </summary>
        public static readonly SettingsSection HttpRoute     = new("http.routes[]", "http/routes/[]/oneOf1", "file", "prefix", "api");
        public static readonly SettingsSection HttpCors      = new("http.cors", "http/cors", "origins", "methods", "headers", "credentials");
        public static readonly SettingsSection HttpOutbound  = new("http.outbound", "http/outbound", "allow");
        public static readonly SettingsSection HttpThrottle  = new("http.throttle", "http/throttle", "limit", "seconds", "store");
        public static readonly SettingsSection HttpOpenApi   = new("http.openapi", "http/openapi/oneOf1", "enabled", "title", "version", "description", "routes", "file");
        public static readonly SettingsSection Queue         = new("queue",      "queue",          "default", "connections", "queues", "failed", "worker", "env");
        public static readonly SettingsSection QueueConnection = new("queue.connections.*", "queue/connections/*", "driver", "path", "connection", "url_env", "tables", "auto_create");
        public static readonly SettingsSection QueueTables   = new("queue.connections.*.tables", "queue/connections/*/tables", "jobs", "failed", "locks", "batches");
        public static readonly SettingsSection QueueFailed   = new("queue.failed", "queue/failed",   "keep");
        public static readonly SettingsSection QueueWorker   = new("queue.worker", "queue/worker",   "concurrency", "sleep");
        public static readonly SettingsSection QueueEnvironment = new("queue.env.*", "queue/env/*", "default");
        /// <summary>
        /// All, below, lists each of these 22 fields by hand, so a new section is left out of it
        /// until it is added there too.
        /// </summary>
        public static readonly SettingsSection Auth          = new("http.auth", "http/auth",       "token_env", "login", "home", "sessions", "auto_create", "folder", "users", "lifetime", "remember", "cookie", "secure", "same_site", "csrf", "attempts", "lockout", "reset_lifetime", "passkey_origin", "passkey_rp_id", "passkey_signup", "passkey_remember", "passkeys", "confirm_within", "provider", "sign_in_with", "guest_lifetime", "guest_cookie", "adopt_guest");

        // Every section, for a checker that goes through them all.
        public static readonly IReadOnlyList<SettingsSection> All = new[]
        {
            Root, Agents, Make, App, Serve, ServeDocker, Lint, Test, Format,
            Http, HttpRoute, HttpCors, HttpOutbound, HttpThrottle, HttpOpenApi, Queue, QueueConnection, QueueTables, QueueFailed, QueueWorker, QueueEnvironment, Auth,
        };
    }
}
