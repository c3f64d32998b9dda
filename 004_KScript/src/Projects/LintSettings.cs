using System;
using System.Collections.Generic;

namespace KScript.Projects
{
    // The "lint" block of kscript.json. include/exclude are project globs; rules map check codes to severities; warnings_as_errors makes warnings fail kscript check.
    public sealed class LintSettings
    {
        /// <summary>
        /// Copies of the defaults, so editing these lists never alters the static arrays.
        /// </summary>
        public List<string> Include { get; set; } = new List<string>(DefaultInclude);
        public List<string> Exclude { get; set; } = new List<string>(DefaultExclude);
        /// <summary>
        /// Check codes are matched case-insensitively.
        /// </summary>
        public Dictionary<string, string> Rules { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool WarningsAsErrors { get; set; } = false;

        /// <summary>
        /// Unlike format's defaults, this also covers Markdown files.
        /// </summary>
        public static readonly string[] DefaultInclude = { "**/*.kscript", "**/*.ks.xml", "**/*.html", "**/*.md" };
        public static readonly string[] DefaultExclude = { "_templates", "node_modules", ".git" };
    }
}
