using System.Runtime.CompilerServices;
using KScript.Ide;
using KScript.Runtime;

namespace KScript.Updates;

/// <summary>
/// Everything update, version and the version switch reach outside for: the release repository
/// and the way to it, this kscript's version, binary and platform, the versions kept, the
/// environment, and starting other binaries. Each can be set, so the commands can run against
/// stand-ins.
/// </summary>
internal sealed class UpdateEnvironment
{
    /// <summary>The repository releases come from: KSCRIPT_REPO, or kscript's own.</summary>
    public string Repository { get; init; } = Environment.GetEnvironmentVariable("KSCRIPT_REPO") is { Length: > 0 } repo ? repo : SelfUpdater.DefaultRepository;

    /// <summary>What carries the requests to GitHub.</summary>
    public HttpMessageHandler Handler { get; init; } = new HttpClientHandler();

    /// <summary>GITHUB_TOKEN, sent when set, which raises GitHub's rate limit.</summary>
    public string? Token { get; init; } = Environment.GetEnvironmentVariable("GITHUB_TOKEN");

    public string CurrentVersion { get; init; } = SelfUpdater.CurrentVersion;

    /// <summary>The release build for this computer, or null when there is none.</summary>
    public string? RuntimeId { get; init; } = SelfUpdater.RuntimeId();

    /// <summary>Whether the binaries are Windows ones.</summary>
    public bool Windows { get; init; } = OperatingSystem.IsWindows();

    /// <summary>The installed binary an update replaces; null when kscript runs from a .NET build.</summary>
    public string? TargetPath { get; init; } = SelfUpdater.InstalledBinaryPath(SelfUpdater.AssemblyLocation(), Environment.ProcessPath);

    /// <summary>The folder kscript version and the switch look for a project from.</summary>
    public string? WorkingDirectory { get; init; } = WorkingFolder.Current;

    VersionStore? store;
    bool storeSet;

    /// <summary>The versions kept beside the installed binary; null without one.</summary>
    public VersionStore? Store
    {
        get
        {
            if (!storeSet)
            {
                store = TargetPath is null ? null : new VersionStore(VersionStore.FolderFor(TargetPath), Windows);
                storeSet = true;
            }
            return store;
        }
        init { store = value; storeSet = true; }
    }

    /// <summary>The editors' side of an update.</summary>
    public IIdeHost IdeHost { get; init; } = new SystemIdeHost();

    /// <summary>Reads an environment variable.</summary>
    public Func<string, string?> Variable { get; init; } = Environment.GetEnvironmentVariable;

    /// <summary>A binary's own --version, or null when it doesn't start.</summary>
    public Func<string, string?> RunVersion { get; init; } = binary => SelfUpdater.RunVersion(binary);

    /// <summary>Runs a command on another version's binary, giving its exit code.</summary>
    public Func<string, IReadOnlyList<string>, string, int> Launch { get; init; } = VersionSwitch.Launch;

    JitRuntime? jit;

    /// <summary>The JIT runtime serve and --jit hand over to: null folder when this kscript runs on the JIT itself.</summary>
    public JitRuntime Jit
    {
        get => jit ??= new JitRuntime(
            RuntimeFeature.IsDynamicCodeCompiled || TargetPath is null ? null : Path.Combine(Path.GetDirectoryName(Store!.Folder)!, "jit", CurrentVersion),
            CurrentVersion, RuntimeId, this);
        init => jit = value;
    }
}
