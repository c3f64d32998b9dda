namespace KScript.Pages;

/// <summary>Where a &lt;form model-update="name"&gt; posts: the route a &lt;ModelUpdate name="..."&gt; declares.</summary>
internal static class ModelFormPath
{
    public const string Prefix = "/_model-forms/";

    public static string For(string? name) => string.IsNullOrWhiteSpace(name)
        ? throw new PageException("<form model-update> names the binding a <ModelUpdate> declares in the route file.")
        : Prefix + Uri.EscapeDataString(name.Trim());
}
