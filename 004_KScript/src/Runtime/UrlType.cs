/*
 * Describes the url native type. Parse trims the input and lets Uri judge it as absolute. It keeps
 * only http and https addresses with a host, storing the trimmed text with its scheme, host, port,
 * path, query and fragment. The fields read those parts back by name. The type declares no
 * ordering.
 */
using KScript.Metadata;
namespace KScript.Runtime;

/// <summary>An absolute web address: http or https, with a host.</summary>
public sealed class UrlType : NativeType
{
    public override string Name => "url";
    public override string Description => "An absolute http or https address, such as https://example.com/docs?page=2.";
    public override string Example => "https://example.com/docs";
    public override RawText RawText => RawText.Word;
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;
    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
    public override IReadOnlyList<string> Completions => [];

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("scheme", "string", "http or https.", (t, _) => ((NativeText)t).Part("scheme"));
        m.Field("host", "string", "The host name, lower case.", (t, _) => ((NativeText)t).Part("host"));
        m.Field("port", "number", "The port, given or the scheme's own (443 for https).", (t, _) => ((NativeText)t).Part("port"));
        m.Field("path", "string", "The path, starting with /.", (t, _) => ((NativeText)t).Part("path"));
        m.Field("query", "string", "The query after ?, without it; empty when there is none.", (t, _) => ((NativeText)t).Part("query"));
        m.Field("fragment", "string", "The fragment after #, without it; empty when there is none.", (t, _) => ((NativeText)t).Part("fragment"));
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return (null, "it is empty");
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return (null, "it isn't an absolute http or https address, such as https://example.com");
        // A host is still checked after the scheme test, since an address can parse as absolute
        // http yet have an empty host.
        if (uri.Host.Length == 0) return (null, "it has no host");
        return (new NativeText(Name, s, new()
        {
            ["scheme"] = uri.Scheme, ["host"] = uri.Host, ["port"] = (double)uri.Port, ["path"] = uri.AbsolutePath,
            ["query"] = uri.Query.TrimStart('?'), ["fragment"] = uri.Fragment.TrimStart('#')
        }), null);
    }
}
