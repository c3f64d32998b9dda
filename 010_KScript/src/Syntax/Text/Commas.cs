/*
 * Constant wording for a comma with nothing before it, a comma with nothing after it, and the
 * action that removes it.
 */
namespace KScript.Syntax.Text;

public static class Commas
{
    public const string Empty = "Nothing comes before this comma. Remove it: each comma follows an item.";
    public const string Trailing =
        "Nothing follows this comma. Remove it: a trailing comma only goes after the last item of a list written one per line.";
    public const string RemoveFix = "Remove the comma";
}
