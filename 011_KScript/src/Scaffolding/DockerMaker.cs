using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KScript.Projects;
using KScript.Updates;

namespace KScript.Scaffolding
{
    /// <summary>
    /// Produces the project's Docker files. The stubs ship inside the CLI, exactly as the other starters do;
    /// the image builds KScript from source, so the source has to be somewhere.
    /// </summary>
    internal static class DockerMaker
    {
        internal const string Help = "kscript make docker [--dir <project>] [--dry-run] [--force]";

        internal const string SourceHint =
            "For an unpublished KScript build: KSCRIPT_SOURCE=/path/to/kscript docker compose up --build";

        /// <summary>The files to write, rendered with this CLI's version and build identity.</summary>
        internal static Dictionary<string, string> Render(ProjectConfig? project)
        {
            Assembly assembly = typeof(DockerMaker).Assembly;
            string version = SelfUpdater.CurrentVersion;
            // With no such metadata the revision is null, and SourceContext then requires
            // KSCRIPT_SOURCE to be set.
            string? revision = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "KScriptPublishedRevision")?.Value;

            // Without a project the port is 8080. The invariant culture keeps the digits
            // independent of the machine's locale.
            var values = new Dictionary<string, string>
            {
                ["port"] = (project?.Serve.Port ?? 8080).ToString(CultureInfo.InvariantCulture),
                ["version"] = version,
                ["source"] = SourceContext(revision),
            };

            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            (string template, string output)[] map =
            {
                ("Dockerfile", "Dockerfile"),
                ("compose.yaml", "compose.yaml"),
                ("dot-dockerignore", ".dockerignore"),
            };
            foreach ((string template, string output) in map)
            {
                using var stream = assembly.GetManifestResourceStream("KScript.Scaffolding.Docker/" + template)!;
                using var reader = new StreamReader(stream);
                files[output] = StubTemplate.Render(reader.ReadToEnd(), values);
            }
            return files;
        }

        /// <summary>
        /// The Dockerfile's KSCRIPT_SOURCE default. When the CLI's assembly metadata carries a published commit,
        /// the image source defaults to that commit. A local build retains the checkout requirement, because
        /// there is no published identity to infer.
        /// </summary>
        internal static string SourceContext(string? revision) =>
            revision is { Length: 40 } && revision.All(Uri.IsHexDigit)
                ? "${KSCRIPT_SOURCE:-https://git.example/kscript/kscript.git#" + revision + "}"
                : "${KSCRIPT_SOURCE:?Set KSCRIPT_SOURCE to the path of the KScript checkout used to build this CLI}";

        internal static IReadOnlyList<string> Make(string folder, bool force, bool dryRun)
        {
            ProjectConfig? project = ProjectConfig.FindAndLoad(folder);
            // Without a project, files go into the given folder, resolved to an absolute path.
            string directory = project?.Directory ?? Path.GetFullPath(folder);
            var files = Render(project);

            foreach (string name in files.Keys)
            {
                string path = Path.Combine(directory, name);
                // Every path is checked before anything is written, so one conflict leaves no
                // half-written set. An existing directory is refused even with force, since only
                // files can be replaced.
                if (Directory.Exists(path) || (File.Exists(path) && !force))
                {
                    throw new StubException(
                        $"Cannot create {name}: the path already exists. Move it first, or use --force to replace " +
                        "files. To update Docker files made before 0.27 by hand, see \"Docker files from before " +
                        "0.27\" in docs/projects.md.");
                }
            }

            // A dry run still passes the conflict check above, so a preview fails exactly where a
            // real run would.
            if (!dryRun)
            {
                foreach ((string name, string contents) in files)
                    File.WriteAllText(Path.Combine(directory, name), contents);
            }
            // Returns the relative file names, not full paths.
            return files.Keys.ToArray();
        }
    }
}
