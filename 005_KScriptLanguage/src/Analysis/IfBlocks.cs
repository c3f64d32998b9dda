using KScript.Syntax.Markup;

namespace KScript.Language.Analysis;

/// <summary>A type body read with its if-blocks opened, so what a branch declares is walked with the body.</summary>
internal static class IfBlocks
{
    /// <summary>An <c>if</c>, <c>elif</c> or <c>else</c> gives the elements of its branch, its own if-blocks opened in
    /// turn; any other element is itself.</summary>
    public static IEnumerable<MarkupElement> Branches(MarkupElement element) =>
        element.Name is "if" or "elif" or "else" ? element.ChildElements.SelectMany(Branches) : [element];
}
