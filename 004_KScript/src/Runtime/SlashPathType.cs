/*
 * Describes the slash_path native type and parses its text. Parse trims the input and rejects
 * empty text, backslashes and any . or .. segment. It collapses repeated slashes and stores the
 * normalised text with its list of names and its last name. The parts and name fields read those
 * stored values back through Part by key.
 */
using KScript.Metadata;
namespace KScript.Runtime;

/// <summary>A path of names joined by /, such as a route or a key in a store: /docs/intro.</summary>
public sealed class SlashPathType : NativeType
{
    public override string Name => "slash_path";
    public override string Description => "A path of names joined by /, such as /docs/intro. Repeated slashes are one; . and .. aren't allowed.";
    public override string Example => "/docs/intro";
    public override RawText RawText => RawText.Slash;
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.ByText;
    public override Iteration Iteration => Iteration.None;
    public override IReadOnlyList<string> StringMethods => [.. NativeTypes.Searchable, "split"];
    public override IReadOnlyList<string> Completions => [];

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("parts", "string[]", "The names between the slashes.", (t, _) => ((NativeText)t).Part("parts"));
        m.Field("name", "string", "The last name.", (t, _) => ((NativeText)t).Part("name"));
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return (null, "it is empty");
        if (s.Contains('\\')) return (null, "it uses \\; a slash path uses /");
        // RemoveEmptyEntries is what makes repeated slashes count as one and drops a trailing
        // slash: "//docs//intro/" splits to ["docs", "intro"], and text of only slashes gives no
        // parts at all.
        var parts = s.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.FirstOrDefault(p => p is "." or "..") is { } dots) return (null, $"'{dots}' can't be a name in a slash path");
        // Only a leading slash survives, so "//docs//intro/" is kept as "/docs/intro" and
        // "docs/intro" stays relative; "/" alone is kept as "/".
        var text = (s.StartsWith('/') ? "/" : string.Empty) + string.Join("/", parts);
        // When there are no parts, as for "/", name falls back to the empty string and parts is an
        // empty list.
        return (new NativeText(Name, text, new()
        {
            ["parts"] = parts.Cast<object?>().ToList(), ["name"] = parts.LastOrDefault() ?? string.Empty
        }), null);
    }
}
