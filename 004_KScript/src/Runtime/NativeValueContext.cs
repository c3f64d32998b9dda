/*
 * Bundles the document path, project root, typed text and options with callbacks for routes and
 * folder listings; each callback returns nothing unless it is set.
 */
namespace KScript.Runtime;

public sealed class NativeValueContext
{
    public string? DocumentPath { get; init; }
    public string? ProjectRoot { get; init; }
    public string Typed { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string> Options { get; init; } = new Dictionary<string, string>();
    public Func<IReadOnlyList<(string, string, string)>> Routes { get; init; } = () => [];
    public Func<string, IEnumerable<string>> ListFolder { get; init; } = _ => [];
}
