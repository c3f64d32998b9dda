/*
 * Resolves a project's "standard" entry to either a built-in standard name or the full path of a
 * standard file, and keeps the built-in standards as JSON text. Built-in names match without
 * regard to case and are returned in their stored spelling. Any other entry is treated as a path:
 * "~" is expanded to the user profile, the path is made absolute against the base directory, and
 * it is tried first as a file, then as a folder holding kscript-standard.json. AppliedStandard
 * records one standard, and a null path marks a built-in one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KScript.Runtime;

namespace KScript.Projects
{
    // One applied standard: its name and what it extends. Path is null for a built-in one.
    public sealed class AppliedStandard
    {
        public AppliedStandard(string label, string name, string? description, string? path, IReadOnlyList<string> extends)
        {
            Label = label;
            Name = name;
            Description = description;
            Path = path;
            Extends = extends;
        }

        public string Label { get; }
        public string Name { get; }
        public string? Description { get; }
        public string? Path { get; }
        public IReadOnlyList<string> Extends { get; }
        public bool IsBuiltIn { get { return Path == null; } }
    }

    // A project's coding standard: the built-in ones and the lookup of a standard file.
    public static class Standards
    {
        // kscript:recommended is the default.
        public const string Recommended = "kscript:recommended";
        public const string Strict = "kscript:strict";
        public const string BuiltInPrefix = "kscript:";
        public const string FileName = "kscript-standard.json";

        public static bool IsStyleRule(string? code)
        {
            // Any code starting with KS6 in any case counts. "ks6001" does, while "KS5001" and
            // null don't.
            return code != null && code.StartsWith("KS6", StringComparison.OrdinalIgnoreCase);
        }

        // Resolves a "standard" entry: one of the built-in names, or a path (relative to baseDirectory, "~" for the user's home) to a standard file or a folder holding one.
        public static string Resolve(string? reference, string? baseDirectory, Func<string, bool>? fileExists = null)
        {
            // If no probe is passed, File.Exists decides which candidate paths exist. A caller may
            // pass another function instead.
            fileExists ??= File.Exists;
            // Trimming means " kscript:strict " resolves like kscript:strict, and an entry of only
            // spaces counts as empty.
            string? name = reference?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                throw new ProjectConfigException("A standard can't be an empty string.");
            }

            if (name.StartsWith(BuiltInPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // The match ignores case but returns the stored key, so "KScript:Strict" gives
                // "kscript:strict". A prefixed name that isn't built in is an error and is never
                // tried as a path.
                string? builtIn = BuiltIn.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                if (builtIn == null)
                {
                    throw new ProjectConfigException($"there is no built-in standard '{name}'. Built-in standards: {string.Join(", ", BuiltIn.Keys)}.");
                }
                return builtIn;
            }

            string path = name;
            // Only "~" alone, or "~" followed by a slash or backslash, is expanded. "~user/x"
            // stays an ordinary relative path.
            if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
            {
                // Substring(2) drops the leading "~/", so "~/std/a.json" becomes the profile
                // folder combined with "std/a.json". A bare "~" is combined with an empty string.
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Length > 2 ? path.Substring(2) : string.Empty);
            }

            string full;
            try
            {
                // Path.Combine returns path itself when it is rooted, so an absolute entry ignores
                // baseDirectory. A null baseDirectory means the current directory.
                full = Path.GetFullPath(Path.Combine(baseDirectory ?? ".", path));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                // Path errors from Combine or GetFullPath become a ProjectConfigException that
                // names the entry as written.
                throw new ProjectConfigException("the standard '" + name + "' is not a valid path.");
            }

            // A file at the path itself wins over a kscript-standard.json inside a folder of that
            // name.
            if (fileExists(full))
            {
                return full;
            }

            string inFolder = Path.Combine(full, FileName);
            if (fileExists(inFolder))
            {
                return inFolder;
            }

            // The message names both full paths that were tried, so the user can see where the
            // lookup went.
            throw new ProjectConfigException($"can't find the standard '{name}' (looked for {full} and {inFolder}).");
        }

        public static bool IsBuiltInName(string? resolved)
        {
            // Looks up the dictionary, whose keys ignore case, so "KSCRIPT:STRICT" also counts,
            // while any resolved file path returns false.
            return resolved != null && BuiltIn.ContainsKey(resolved);
        }

        // The built-in standards' documents, by name.
        public static readonly IReadOnlyDictionary<string, string> BuiltIn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Recommended] =
                "{\r\n" +
                "  \"name\": \"kscript:recommended\",\r\n" +
                "  \"description\": \"The default. Style rules (KS6xxx, such as KS6001 early returns) are warnings, and files use the formatter's standard layout.\",\r\n" +
                "  \"lint\": {\r\n" +
                "    \"rules\": { \"KS6*\": \"warning\" }\r\n" +
                "  },\r\n" +
                "  \"format\": {\r\n" +
                "    \"print_width\": 80,\r\n" +
                "    \"max_blank_lines\": 1,\r\n" +
                "    \"end_of_line\": \"auto\",\r\n" +
                "    \"rules\": {\r\n" +
                "      \"indent\": true,\r\n" +
                "      \"statement_per_line\": true,\r\n" +
                "      \"tidy_tags\": true,\r\n" +
                "      \"wrap_attributes\": true,\r\n" +
                "      \"trim_trailing_whitespace\": true,\r\n" +
                "      \"collapse_blank_lines\": true,\r\n" +
                "      \"final_newline\": true,\r\n" +
                "      \"spacing\": true,\r\n" +
                "      \"brace_style\": true,\r\n" +
                "      \"wrap_strings\": true,\r\n" +
                "      \"wrap_chains\": true,\r\n" +
                "      \"wrap_bodies\": true,\r\n" +
                "      \"wrap_comments\": true\r\n" +
                "    }\r\n" +
                "  }\r\n" +
                "}",
            [Strict] =
                "{\r\n" +
                "  \"name\": \"kscript:strict\",\r\n" +
                "  \"description\": \"kscript:recommended, with style rules as errors and warnings failing kscript check.\",\r\n" +
                "  \"extends\": \"kscript:recommended\",\r\n" +
                "  \"lint\": {\r\n" +
                "    \"rules\": { \"KS6*\": \"error\" },\r\n" +
                "    \"warnings_as_errors\": true\r\n" +
                "  }\r\n" +
                "}",
        };
    }
}
