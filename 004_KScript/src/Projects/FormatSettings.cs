/*
 * Holds the "format" block of kscript.json. The nullable layout values stay null until a file or
 * standard sets them. Include and Exclude start as fresh copies of the default arrays, so editing
 * one project's lists leaves the shared arrays untouched. Rules is get-only and matches rule names
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using KScript.Runtime;

namespace KScript.Projects
{
    // The "format" block of kscript.json. include/exclude are project globs picking the files kscript fmt normalises when no paths are given (defaults: "**/*.kscript", "**/*.ks.xml", "**/*.html", excluding "_templates", "node_modules" and ".git").
    public sealed class FormatSettings
    {
        public bool Enabled { get; set; } = true;

        public int? IndentSize { get; set; }
        public bool? UseTabs { get; set; }
        public int? PrintWidth { get; set; }
        public int? MaxBlankLines { get; set; }
        public string EndOfLine { get; set; } = "auto";
        public List<string> Preserve { get; set; } = new List<string>();

        public List<string> Include { get; set; } = new List<string>(DefaultInclude);
        public List<string> Exclude { get; set; } = new List<string>(DefaultExclude);
        public Dictionary<string, bool> Rules { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static readonly string[] DefaultInclude = { "**/*.kscript", "**/*.ks.xml", "**/*.html" };
        public static readonly string[] DefaultExclude = { "_templates", "node_modules", ".git" };

        /// <summary>
        /// RuleNames is whatever Conventions.Settings returns for the key "format.rules" and these
        /// thirteen names. The thirteen are the same ones the built-in kscript:recommended standard
        /// switches on.
        /// </summary>
        public static readonly string[] RuleNames = Conventions.Settings("format.rules", new[]
        {
            "indent", "statement_per_line", "tidy_tags", "wrap_attributes", "trim_trailing_whitespace", "collapse_blank_lines",
            "final_newline", "spacing", "brace_style", "wrap_strings", "wrap_chains", "wrap_bodies", "wrap_comments",
        });
    }
}
