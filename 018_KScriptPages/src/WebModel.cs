using KScript.Metadata;
using KScript.Runtime;
using Microsoft.AspNetCore.Http;
using KScript.Syntax;

namespace KScript.Pages;

public static class RequestFields
{
    /// <summary>
    /// Every field is created under the "request" owner, so scripts read them as $request.method,
    /// $request.query.page and so on.
    /// </summary>
    private static ValueFieldInfo Field(string name, string type, string description) => new("request", name, type, description);
    public static readonly ValueFieldInfo Method = Field("method", "string", "The HTTP method, such as GET or POST.");
    public static readonly ValueFieldInfo Scheme = Field("scheme", "string", "The request scheme, such as http or https.");
    public static readonly ValueFieldInfo Path = Field("path", "string", "The path, such as /people.");
    public static readonly ValueFieldInfo Url = Field("url", "string", "The path with its query string, such as /people?page=2.");
    public static readonly ValueFieldInfo Query = Field("query", "map", "Query string values: $request.query.page.");
    public static readonly ValueFieldInfo Form = Field("form", "map", "Posted form fields: $request.form.email.");
    public static readonly ValueFieldInfo Files = Field("files", "map", "Uploaded files by input name, each a list of { name, type, size, bytes } where bytes is base64: $request.files.avatar[0].");
    public static readonly ValueFieldInfo Headers = Field("headers", "map", "Request headers with lowercase names.");
    public static readonly ValueFieldInfo Cookies = Field("cookies", "map", "Cookies sent by the client.");
    public static readonly ValueFieldInfo Body = Field("body", "string", "The raw request body.");
    public static readonly ValueFieldInfo Params = Field("params", "map", "Parameters captured from the request path.");
    public static readonly ValueFieldInfo RouteInfo = Field("route_info", "map", "Metadata of the matched route or file-based page.");
    public static readonly ValueFieldInfo Locale = Field("locale", "string", "The locale when a page matches a locale-prefixed path.");
    /// <summary>
    /// Holds every field above except Locale, whose description limits it to pages matched on a
    /// locale-prefixed path.
    /// </summary>
    public static IReadOnlyList<ValueFieldInfo> Common { get; } = [Method, Scheme, Path, Url, Query, Form, Files, Headers, Cookies, Body, Params, RouteInfo];
}

/// <summary>
/// Low-level KScript template contract helpers.
/// </summary>
public static class TemplateContract
{
    /// <summary>Returns the normalized variable name for a template attribute.</summary>
    public static string VariableName(string attribute) => attribute.Replace('-', '_').ToLowerInvariant();

    /// <summary>Reports whether a typed view field has an implicit empty/default value when omitted.</summary>
    public static bool HasImplicitFieldDefault(TypeRef type) => FieldInitializer(type) is not null;
    /// <summary>
    /// A null initializer means the type has no implicit default; HasImplicitFieldDefault depends
    /// on exactly that null check.
    /// </summary>
    internal static Func<object?>? FieldInitializer(TypeRef type) => ShapeMapper.Initializer(type);

    /// <summary>True when a name is a safe template property/reference segment.</summary>
    public static bool IsPropName(string name) => !string.IsNullOrEmpty(name)
        && Lexer.IsIdentStart(name[0])
        && name.Skip(1).All(c => Lexer.IsIdentChar(c) || c == '-');

    /// <summary>True when a directive is present bare or with a `true`/`yes` value.</summary>
    public static bool IsRequired(bool present, string? value)
        => present && (value is null || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase));
    /// <summary>True when a name is the load callback (`onLoad` or `on-load`).</summary>
    public static bool IsLoadCallback(string name) => name.Equals("onLoad", StringComparison.OrdinalIgnoreCase)
        || name.Equals("on-load", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for a browser event handler name (`on-...`), or for a known live attribute other than
    /// the listed LiveView and structural directives.
    /// </summary>
    public static bool NeedsLiveOwner(string name)
    {
        string? directive;
        // Any on- prefix counts even when LiveAttributes does not know the name. Other names are
        // judged by the registered attribute's Name, so "on-click" gives true, "if" gives false,
        // and an unknown name without on- gives false.
        return name.StartsWith("on-", StringComparison.OrdinalIgnoreCase)
            || (LiveAttributes.Get(name) is { } liveAttribute && (directive = liveAttribute.Name) switch
            {
                "live-id" or "live-navigate" or "live-navigate-once" or "sort-axis" or "every" or "event-name"
                    or "prevent-default" or "show" or "each" or "if" or "class-if" => false,
                _ => true,
            });
    }

    /// <summary>For a component template in a `_components/` folder, its same-name companion .kscript file.</summary>
    public static string? CompanionPath(string template)
        => template is not null && string.Equals(Path.GetFileName(Path.GetDirectoryName(template)), "_components", StringComparison.OrdinalIgnoreCase)
            ? Path.ChangeExtension(template, ".kscript") : null;
}

/// <summary>
/// Each value is a separate bit so controls can be combined, for example Statement | OwnLine is 3;
/// None means no bits are set.
/// </summary>
[Flags] public enum PageControl { None = 0, Statement = 1, OwnLine = 2, Dedent = 4, Retired = 8 }
