/*
 * Decides whether serve runs inside the project's Docker Compose service and, if it does, launches
 * it with docker compose run and waits for it to exit. Run builds the start info first, which
 * validates the settings. When a container mount path is set, it then asks Compose for the
 * service's resolved config and creates named-volume target folders under the project. Cancelling
 * through the token kills the compose client and stops the container by its generated name.
 * Failures become exit codes rather than exceptions.
 */
using System.Diagnostics;
using System.Text.Json;
using KScript.Projects;

namespace KScript;

/// <summary>
/// Runs a project's Compose service instead of the normal process-local runner. The bind-mounted
/// source still hot-reloads with the normal KScript watcher.
/// </summary>
internal static class DockerServe
{
    /// <summary>
    /// Passed into the container as =1 on every run; IsContainer recognises exactly that value.
    /// </summary>
    internal const string ContainerMarker = "KSCRIPT_SERVE_IN_DOCKER";
    /// <summary>
    /// Always passed as =1 alongside the marker.
    /// </summary>
    internal const string MigrateSetting = "KSCRIPT_SERVE_MIGRATE";
    /// <summary>
    /// Passed as =0 only when live reload is turned off; otherwise it is left unset.
    /// </summary>
    internal const string ReloadSetting = "KSCRIPT_LIVE_RELOAD";
    internal const string AppFoldersRoot = "KSCRIPT_STORAGE_ROOT";
    internal const string ProjectDataRoot = "KSCRIPT_PROJECT_DATA_ROOT";
    /// <summary>
    /// Searched in this order under the project root, and the first file that exists wins.
    /// </summary>
    private static readonly string[] ComposeFiles = ["compose.yaml", "compose.yml", "docker-compose.yaml", "docker-compose.yml"];

    /// <summary>
    /// Only the exact string "1" counts, so null, "true" or " 1" all return false.
    /// </summary>
    internal static bool IsContainer(string marker) => marker == "1";

    /// <summary>Warns when the storage roots aren't set, so user accounts and files would be lost with the container.</summary>
    internal static string StorageWarning(Func<string, string> environment)
    {
        // Whitespace counts as unset. If both are missing, the text reads "KSCRIPT_STORAGE_ROOT
        // and KSCRIPT_PROJECT_DATA_ROOT aren't set". The users-and-sessions sentence wins whenever
        // the storage root is among the missing names.
        var missing = new[] { AppFoldersRoot, ProjectDataRoot }.Where(name => string.IsNullOrWhiteSpace(environment(name))).ToArray();
        // Null means nothing to warn about.
        if (missing.Length == 0) return null;
        return $"Warning: {string.Join(" and ", missing)} {(missing.Length == 1 ? "isn't" : "aren't")} set in this container, so " +
            $"{(missing.Contains(AppFoldersRoot) ? "signed-up users, sessions and @storage() files are kept inside the container and are lost when it is recreated. " : "relative auth and SQLite paths are kept inside the container and are lost when it is recreated. ")}" +
            $"Set KSCRIPT_STORAGE_ROOT=/var/lib/kscript/storage and KSCRIPT_PROJECT_DATA_ROOT=/var/lib/kscript/project and mount a volume at /var/lib/kscript. See \"Docker files from before 0.27\" in docs/projects.md.";
    }

    /// <summary>
    /// Precedence: an explicit request, then a production environment (which forces false), then
    /// serve.docker's Enabled setting. Auto-detection of a Compose file applies only when Enabled
    /// is null.
    /// </summary>
    internal static bool ShouldLaunch(string root, DockerServeSettings settings, bool? requested, string environment, bool auto)
    {
        if (requested.HasValue) return requested.Value;
        if (string.Equals(environment, "production", StringComparison.OrdinalIgnoreCase)) return false;
        // ComposeFile can return null when no default file exists, and File.Exists gives false for
        // null, so auto-detection quietly falls back to local serving.
        return settings.Enabled ?? (auto && File.Exists(ComposeFile(root, settings)));
    }

    internal static ProcessStartInfo CreateStartInfo(string root, DockerServeSettings settings, string containerName, string environment, bool liveReload = true)
    {
        var composeFile = FindComposeFile(root, settings);
        // A name starting with '-' would be read by docker as an option, so it is refused.
        if (string.IsNullOrWhiteSpace(settings.Service) || settings.Service.StartsWith("-", StringComparison.Ordinal))
            throw new ProjectConfigException("serve.docker.service needs a Compose service name, such as app.");
        // The mount must start with '/' and be longer than "/" alone. It can't contain ':',
        // because ':' separates the parts of the volume argument built below.
        if (settings.Mount is not null && (settings.Mount.Length < 2 || settings.Mount[0] != '/' || settings.Mount.Contains(':')))
            throw new ProjectConfigException("serve.docker.mount needs an absolute container path, such as /app, or null.");
        // ArgumentList passes each entry as its own argument, so paths with spaces need no
        // quoting.
        var start = new ProcessStartInfo("docker")
        {
            WorkingDirectory = root,
            UseShellExecute = false
        };
        // Compose-level options (--file) must come before "run"; run's options follow it.
        foreach (var argument in new[] {
            "compose", "--file", composeFile, "run", "--rm", "--service-ports", "--name", containerName,
            "--env", $"{ContainerMarker}=1", "--env", $"{MigrateSetting}=1" }) start.ArgumentList.Add(argument);
        if (settings.Build) start.ArgumentList.Add("--build");
        if (settings.Mount is not null)
        {
            start.ArgumentList.Add("--volume");
            // For root /home/u/proj and mount /app this yields "/home/u/proj:/app:ro", a read-only
            // bind of the whole project.
            start.ArgumentList.Add(root + ":" + settings.Mount + ":ro");
            // Only a null environment defaults to development; an empty string stays empty and is
            // skipped below.
            environment ??= "development";
        }
        if (!string.IsNullOrWhiteSpace(environment))
        {
            start.ArgumentList.Add("--env");
            start.ArgumentList.Add("KSCRIPT_ENV=" + environment);
        }
        // The default stays watching, because a bind-mounted source edit is the whole point of
        // running in Docker during development. Opting out makes a container
        // that serves what it was given.
        if (!liveReload)
        {
            start.ArgumentList.Add("--env");
            start.ArgumentList.Add($"{ReloadSetting}=0");
        }
        // The service must be the last argument, since anything after it would be taken as the
        // container's command.
        start.ArgumentList.Add(settings.Service);
        return start;
    }

    /// <summary>
    /// A configured path is resolved against the root but not checked here. The default names are
    /// checked, giving null when none exists.
    /// </summary>
    private static string ComposeFile(string root, DockerServeSettings settings)
        => settings.ComposeFile is not null ? Path.GetFullPath(settings.ComposeFile, root)
            : ComposeFiles.Select(name => Path.Combine(root, name)).FirstOrDefault(File.Exists);

    private static string FindComposeFile(string root, DockerServeSettings settings)
    {
        var composeFile = ComposeFile(root, settings);
        // Distinguishes a project with no Compose file at all from a configured path that is
        // missing.
        if (composeFile is null || !File.Exists(composeFile))
            throw new ProjectConfigException(composeFile is null ? "Docker needs a Compose file in the project. Run kscript make docker to add one." : "Docker Compose file not found: " + composeFile + ".");
        return composeFile;
    }

    /// <summary>Docker creates missing volume target folders as root. Create those as the current user before start.</summary>
    private static int PrepareVolumeMounts(string root, DockerServeSettings settings, TextWriter error, CancellationToken stop)
    {
        // --profile "*" includes services from every profile, and the json format gives the single
        // service's resolved volumes.
        using var inspect = Process.Start(new ProcessStartInfo("docker")
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = { "compose", "--file", FindComposeFile(root, settings), "--profile", "*", "config", "--format", "json", settings.Service }
        });
        // Both streams are read while the process runs, so neither pipe can fill and block docker
        // before it exits.
        var output = inspect.StandardOutput.ReadToEndAsync(stop);
        var message = inspect.StandardError.ReadToEndAsync(stop);
        try
        {
            inspect.WaitForExitAsync(stop).GetAwaiter().GetResult();
            if (inspect.ExitCode != 0)
            {
                error.Write(message.GetAwaiter().GetResult());
                // Docker's own exit code is returned, and Run passes it straight back.
                return inspect.ExitCode;
            }
            PrepareVolumeDirectories(root, settings.Mount, settings.Service, output.GetAwaiter().GetResult());
            return 0;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            try { inspect.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // Run catches this rethrow and turns it into exit code 0.
            throw;
        }
    }

    /// <summary>
    /// Needs a non-null mount; Run only gets here when one is set. A config without services, that
    /// service or volumes returns without doing anything.
    /// </summary>
    internal static void PrepareVolumeDirectories(string root, string mount, string service, string composeConfig)
    {
        try
        {
            using var document = JsonDocument.Parse(composeConfig);
            if (!document.RootElement.TryGetProperty("services", out var services) ||
                !services.TryGetProperty(service, out var configured) ||
                !configured.TryGetProperty("volumes", out var volumes)) return;
            // Mount "/app/" or "/app" both give prefix "/app/"; a target equal to the mount itself
            // never matches it.
            var prefix = mount.TrimEnd('/') + "/";
            var mounts = volumes.EnumerateArray()
                .Select(volume => (Type: volume.GetProperty("type").GetString(), Target: (volume.GetProperty("target").GetString() ?? "").TrimEnd('/')))
                .ToList();
            foreach (var volume in mounts)
            {
                // Only named volumes under the mount are handled. One nested inside another mount
                // under the mount is skipped. Example: targets /app/data and /app/data/cache lead
                // only to root/data being created.
                if (volume.Type != "volume" || !volume.Target.StartsWith(prefix, StringComparison.Ordinal) ||
                    mounts.Any(parent => parent.Target.StartsWith(prefix, StringComparison.Ordinal) && volume.Target.StartsWith(parent.Target + "/", StringComparison.Ordinal)))
                    continue;
                // Target "/app/data" with prefix "/app/" gives relative "data".
                EnsureVolumeDirectory(root, volume.Target, volume.Target[prefix.Length..]);
            }
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new ProjectConfigException("Docker Compose returned an invalid volume configuration.");
        }
    }

    private static void EnsureVolumeDirectory(string root, string target, string relative)
    {
        var segments = relative.Split('/');
        var invalid = Path.GetInvalidFileNameChars();
        // Empty, "." and ".." segments and invalid name characters are refused, so the walk below
        // can't leave the project root.
        if (segments.Any(segment => segment == "" || segment == "." || segment == ".." || segment.IndexOfAny(invalid) >= 0))
            throw new ProjectConfigException($"Docker Compose volume target '{target}' is not a valid subdirectory of the project.");
        var path = root;
        foreach (var segment in segments)
        {
            path = Path.Combine(path, segment);
            try
            {
                var attributes = File.GetAttributes(path);
                // An existing entry must be a real directory; a symlink or file at any level stops
                // the run.
                if (!(attributes.HasFlag(FileAttributes.Directory) && !attributes.HasFlag(FileAttributes.ReparsePoint)))
                    throw new ProjectConfigException($"Docker Compose volume target '{target}' needs a directory at {path}.");
            }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
            {
                // Created here by the CLI's own user before docker starts.
                Directory.CreateDirectory(path);
            }
        }
    }

    internal static int Run(string root, DockerServeSettings settings, TextWriter error, CancellationToken stop, bool liveReload = true, string environment = null)
    {
        // Cancellation before anything starts counts as a clean exit.
        if (stop.IsCancellationRequested) return 0;
        // The "N" format gives 32 hex digits with no dashes, so each run gets its own container
        // name for StopContainer.
        var name = "kscript-serve-" + Guid.NewGuid().ToString("N");
        try
        {
            // Validation happens before any docker process is spawned.
            var start = CreateStartInfo(root, settings, name, environment, liveReload);
            if (settings.Mount is not null)
            {
                var prepared = PrepareVolumeMounts(root, settings, error, stop);
                if (prepared != 0) return prepared;
            }
            using var process = Process.Start(start);
            try
            {
                process.WaitForExitAsync(stop).GetAwaiter().GetResult();
                // If cancellation races with a normal exit, the result is still 0.
                return stop.IsCancellationRequested ? 0 : process.ExitCode;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                // After the compose client is killed, the named container is stopped separately.
                StopContainer(root, name, error);
                return 0;
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception error2) when (error2 is IOException or ArgumentException or UnauthorizedAccessException or ProjectConfigException)
        {
            error.WriteLine(error2.Message);
            // Configuration and file errors give 2, and a docker that can't be launched gives 1.
            return 2;
        }
        catch (System.ComponentModel.Win32Exception error2)
        {
            error.WriteLine("Could not start Docker. Check that Docker and the Compose plugin are installed. " + error2.Message);
            return 1;
        }
    }

    private static void StopContainer(string root, string name, TextWriter error)
    {
        // --time 3 gives the container three seconds before docker kills it.
        using var process = Process.Start(new ProcessStartInfo("docker")
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = { "stop", "--time", "3", name }
        });
        // Waits up to eight seconds. If docker stop hasn't exited by then, its client is killed
        // and the user is told to check by hand.
        if (!process.WaitForExit(8000))
        {
            try { process.Kill(); }
            catch (InvalidOperationException) { }
            error.WriteLine("Docker did not confirm that " + name + " stopped. Check docker ps.");
        }
    }
}
