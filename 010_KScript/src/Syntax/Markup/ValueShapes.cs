namespace KScript.Syntax.Markup;

/// <summary>Which elements hand a value back. (Read by the language analysis; it belongs with the markup
/// model.)</summary>
public static class ValueShapes
{
    /// <summary>A <c>return</c> that gives a value.</summary>
    public static bool IsReturn(MarkupElement element) => element.Name == "return" && element.GetAttribute("value") is not null;
}
