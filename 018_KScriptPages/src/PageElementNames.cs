namespace KScript.Pages;

/// <summary>The names pages give meaning to: the control elements a page runs instead of writing out, and which tags may name a component.</summary>
public static class PageElementNames
{
    private const PageControl Block = PageControl.Statement | PageControl.OwnLine | PageControl.Dedent;
    private const PageControl Line = PageControl.Statement | PageControl.OwnLine;

    /// <summary>Each control element, and how a page's markup treats it.</summary>
    public static readonly IReadOnlyDictionary<string, PageControl> Control = new Dictionary<string, PageControl>(StringComparer.Ordinal)
    {
        ["if"] = Block, ["elif"] = Block, ["else"] = Block, ["for"] = Block, ["while"] = Block,
        ["match"] = Block, ["case"] = Block, ["default"] = Block,
        ["let"] = Line, ["set"] = Line, ["do"] = Line, ["import"] = Line, ["prop"] = Line, ["state"] = Line,
        ["include"] = Line, ["respond"] = Line, ["layout"] = Line, ["placeholder"] = Line,
        ["live"] = PageControl.Statement, ["slot"] = PageControl.Statement, ["markdown"] = PageControl.Statement,
    };

    /// <summary>The elements of the page language itself.</summary>
    public static readonly IReadOnlySet<string> KScript = new HashSet<string>(Control.Keys, StringComparer.Ordinal);

    /// <summary>The packages every page's scripts have without importing them.</summary>
    public static readonly IReadOnlyList<string> DefaultPackages = ["KScript.Web", "KScript.Http"];

    public static bool Has(string name, PageControl control) => Control.TryGetValue(name, out var has) && has.HasFlag(control);

    public static bool IsKScript(string? name) => name is not null && KScript.Contains(name);

    /// <summary>A tag that may name a component (a file in the components folder): a tag name that isn't a page element, such as nav or user-card.</summary>
    public static bool CanBeComponent(string? name) =>
        !string.IsNullOrEmpty(name) && !IsKScript(name) && char.IsLetter(name[0])
        && name.All(c => char.IsLetterOrDigit(c) || c is '-' or '_');
}
