using KScript.Metadata;
using KScript.Pages;
using KScript.Syntax.Markup;

namespace KScript.Language.Analysis;

/// <summary>Which declarations a <c>value</c>/<c>bind</c> attribute can write back to: <c>state</c>
/// declarations of the enclosing <c>live</c> element, and component FIELDS.
/// <c>classRoot</c> is whether the editing place is the component's OWN root: only there are its
/// fields offered.</summary>
static class ComponentBindings
{
    internal static IEnumerable<Symbol> Writable(DocumentAnalysis analysis, Scope scope,
                                                 MarkupElement element, int offset)
    {
        // This matches the nearest live ancestor in any letter case.
        var owner = element.Ancestors().FirstOrDefault(
            a => a.Name.Equals("live", StringComparison.OrdinalIgnoreCase));
        var holder = analysis.MarkupAt(offset);
        // This is the component's own root when the holder is not the top-level markup and, if
        // there is a live element, holds nothing but it and whitespace.
        var classRoot = holder != analysis.Markup &&
                        (owner is null || holder.Children.All(n =>
                            n == owner || (n is MarkupText whitespace && whitespace.IsWhitespace)));
        return scope.VisibleAt(offset).Where(symbol =>
        {
            var declaring = symbol.DeclaringElement;
            // Only state declared directly in the enclosing live element is offered. One whose
            // locked attribute TemplateContract.IsRequired accepts is left out.
            if (declaring?.Name == "state")
                return declaring.Parent == owner && !TemplateContract.IsRequired(
                    declaring.GetAttribute("locked") is not null, declaring.GetAttributeValue("locked"));

            if (!classRoot || !ComponentScript.IsComponentType(declaring) || symbol.Name == "this")
                return false;
            // Field names are compared with a trailing '?' trimmed.
            return analysis.DeclaredTypes.TryGetValue(declaring, out var shape) &&
                   shape.Fields.ContainsKey(symbol.Name) &&
                   // A field declared with a `value` is not offered.
                   !TypeBody.Fields(declaring).Any(field =>
                       field.GetAttribute("value") is not null &&
                       field.GetAttributeValue("name")?.TrimEnd('?') == symbol.Name);
        });
    }
}
