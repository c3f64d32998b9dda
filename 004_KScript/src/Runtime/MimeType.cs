/*
 * Parses media type text, and maps a file path to a media type through ASP.NET Core's extension
 * table. Parse lower-cases the whole text but checks only the part before the first semicolon.
 * Parameters stay in the stored text, while the type and subtype fields come from the checked
 * part.
 */
using KScript.Metadata;
using Microsoft.AspNetCore.StaticFiles;

namespace KScript.Runtime;

/// <summary>A media type (MIME type): type/subtype, such as text/html or image/png.</summary>
public sealed class MimeType : NativeType
{
    /// <summary>
    /// One shared provider, built once, serves every ForFile call.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider Known = new();

    /// <summary>The media type a file's extension names; application/octet-stream when it names none.</summary>
    public static string ForFile(string path) => Known.TryGetContentType(path, out var type) ? type : "application/octet-stream";

    public override string Name => "mime";
    public override string Description => "A media type, such as text/html or application/json. Stored lower case; parameters (; charset=utf-8) are kept.";
    public override string Example => "application/json";
    public override RawText RawText => RawText.Slash;
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;
    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
    public override IReadOnlyList<string> Completions => ["text/plain", "text/html", "text/csv", "application/json", "application/pdf", "image/png", "image/jpeg"];

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("type", "string", "The part before the slash: text in text/html.", (t, _) => ((NativeText)t).Part("type"));
        m.Field("subtype", "string", "The part after the slash: html in text/html.", (t, _) => ((NativeText)t).Part("subtype"));
    }

    public override (object? Value, string? Problem) Parse(string s)
    {
        // Parameters are lower-cased too, so charset=UTF-8 is stored as charset=utf-8.
        var text = s.Trim().ToLowerInvariant();
        // Split always returns at least one element, so a text with no ';' is its own essence.
        var essence = text.Split(';')[0].Trim();
        var slash = essence.IndexOf('/');
        // Rejects a slash at the start or end, a second slash, or whitespace inside the essence.
        // /html, text/, text/html/x and "text /html" all fail, while "text/html; charset=utf-8"
        // passes because its space lies after the semicolon.
        if (slash <= 0 || slash == essence.Length - 1 || essence.IndexOf('/', slash + 1) >= 0 || essence.Any(char.IsWhiteSpace))
            return (null, "a media type is type/subtype, such as text/html");
        // For text/html; charset=utf-8 the stored text keeps the parameter, while type is text and
        // subtype is html.
        return (new NativeText(Name, text, new() { ["type"] = essence[..slash], ["subtype"] = essence[(slash + 1)..] }), null);
    }
}
