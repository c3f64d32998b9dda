/*
 * Holds kscript.json's "test" block: the globs that choose test files, a per-file timeout in
 * seconds, extra packages, an optional Env and the database choice, each with its default set
 * here. IsTestFileName defers to ScriptFiles.IsTest, so the file-name check and the Include globs
 * are separate rules.
 */
using System.Collections.Generic;
using KScript.Syntax.Markup;

namespace KScript.Projects
{
    // kscript.json's "test" block: the project-relative globs the runner collects test files from.
    public sealed class TestSettings
    {
        public const double DefaultTimeout = 10; // Seconds per test file.
        public static bool IsTestFileName(string path)
        {
            return ScriptFiles.IsTest(path);
        }

        public List<string> Include { get; set; } = new List<string>(DefaultInclude);
        public List<string> Exclude { get; set; } = new List<string>(DefaultExclude);
        public double Timeout { get; set; } = DefaultTimeout;

        public List<string> Packages { get; set; } = new List<string>();

        public string? Env { get; set; }

        /// <summary>
        /// Defaults to "memory", the first of DatabaseChoices.
        /// </summary>
        public string Database { get; set; } = "memory";

        public static readonly string[] DatabaseChoices = new[] { "memory", "config" };

        public static readonly string[] DefaultInclude = { "**/*.test.kscript", "**/*.test.ks.xml" };
        public static readonly string[] DefaultExclude = { "_templates", "node_modules", ".git" };
    }
}
