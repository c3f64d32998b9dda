using System.Security.Cryptography;

namespace KScript.Runtime;

/// <summary>
/// One problem found in a value's shape: where it is, which field, and what is wrong.
/// </summary>
internal sealed record ShapeProblem(string Path, string Field, string Message)
{
    /// <summary>
    /// Gives scripts a dictionary with lowercase keys path, field and message.
    /// </summary>
    public Dictionary<string, object?> ToValue() => new()
    {
        ["path"] = Path,
        ["field"] = Field,
        ["message"] = Message,
    };
}
