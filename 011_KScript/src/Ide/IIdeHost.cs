namespace KScript.Ide;

/// <summary>
/// What 'kscript ide' needs from the computer: its environment and files, the editors' launchers
/// and the release download. SystemIdeHost is the real one.
/// </summary>
public interface IIdeHost
{
  string? GetEnvironmentVariable(string name);
  bool FileExists(string path);
  bool IsWindows { get; }
  bool IsMacOS { get; }

  /// <summary>Runs a launcher to its end, giving its exit code and its output.</summary>
  (int ExitCode, string Output) Run(string fileName, IEnumerable<string> arguments);

  /// <summary>Downloads the extension of a release (the latest when <paramref name="tag"/> is null); a null file when none could be had.</summary>
  Task<(string? File, string? Tag)> DownloadExtensionAsync(string? tag, TextWriter error);
}
