/*
 * Supplies help text and attribute suggestions for statement names. For takes help from
 * Lexicon.Statement, or else a fixed message for match arms, assignments and fields. Options uses
 * For to decide which attributes of an element to offer.
 */
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax.Grammar;

namespace KScript.Language.Catalog
{
    public static class CodeStatementHelp
    {
        public static bool OptionsFollowName(string name) =>
            name is "type" or "model" or "error" or "job";

        /// <summary>
        /// For type, model, error and job, the name, with, extends and fields attributes are
        /// dropped. Any other element that For has help for offers no attributes, and all remaining
        /// elements offer every attribute.
        /// </summary>
        public static IEnumerable<AttributeInfo> Options(ElementInfo element) =>
            OptionsFollowName(element.Name)
                ? element.Attributes.Where(attribute => attribute.Name is not ("name" or "with" or "extends" or "fields"))
                : For(element.Name) is not null
                    ? []
                    : element.Attributes;

        public static string? For(string name) => Lexicon.Statement(name)?.Help ?? name switch
        {
            "case" or "when" or "default" => "Use a match arm such as `0 => 'zero'`, or `_ => 'other'` for the fallback.",
            "let" or "set" or "do" => "Write an assignment like `$total = 10` or a standalone call such as `@save($total)`.",
            "field" => "Write a field inside the type or model body, such as `name: string` or `due?: date`.",
            _ => null
        };
    }
}
