/*
 * Holds the values of kscript.json's "app" object. Every property is null until set, except
 * UserConfig, which starts false.
 */
using System;

namespace KScript.Projects
{
    // The "app" object of kscript.json.
    public sealed class AppSettings
    {
        public string? Main { get; set; }

        public string? MainFunction { get; set; }

        public string? Name { get; set; }

        public string? Id { get; set; }

        public string? Version { get; set; }

        public string? Icon { get; set; }

        public bool UserConfig { get; set; }
    }
}
