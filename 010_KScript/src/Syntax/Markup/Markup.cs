/*
 * Declares a delegate for doc links, plus enums for document kind and source syntax.
 */
namespace KScript.Syntax.Markup;

public delegate string? DocLinker(string name, string member);

public enum DocumentKind
{
    Script,
    Page,
    Markdown,
    Template = 100,
}

public enum SourceSyntax
{
    Xml,
    Code
}
