namespace KScript.Scaffolding;

/// <summary>The files a setup wrote, and what to do next.</summary>
public sealed class AuthResult
{
    /// <summary>
    /// Each entry pairs a written file's path with its text.
    /// </summary>
    public List<(string Path, string Text)> Files { get; } = [];
    public List<string> Next { get; } = [];
}
