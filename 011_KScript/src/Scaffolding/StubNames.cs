using KScript.Syntax.Text;

namespace KScript.Scaffolding;

/// <summary>The name-derived helpers a stub's <c>{{#...}}</c> expressions use, shared by the templates' inline expressions and the reserved loops.</summary>
public static class StubNames
{
    /// <summary>The words a PascalCase or camelCase name is made of; the hyphens and separators a hand-typed name uses are the same breaks, so one reduction covers both.</summary>
    public static List<string> Words(string name) => NameCase.Words(name);

    /// <summary>
    /// A segment the user wrote as <c>[id]</c> or <c>[[...slug]]</c> is a route parameter, and comes out the way it
    /// was typed rather than as <c>id</c>, which would read as a segment with no dynamic.
    /// </summary>
    private static string Or(string value, Func<string, string> apply) => IsRouteParam(value) ? value : apply(value);
    /// <summary>
    /// The length check rejects "[]" but accepts "[x]". "[[...slug]]" passes through its outer
    /// brackets, and the whole text is kept as typed.
    /// </summary>
    private static bool IsRouteParam(string s) => s.Length > 2 && s[0] == '[' && s[^1] == ']';

    /// <summary>A route segment or a path's file name: a route parameter that was typed in route form.</summary>
    public static string Kebab(string s) => Or(s, NameCase.Kebab);

    /// <summary>A table or file name: a route parameter that was typed in route form.</summary>
    public static string Snake(string s) => Or(s, NameCase.Snake);

    /// <summary>A component, validator or exception class name: a route parameter that was typed in route form.</summary>
    public static string Pascal(string s) => Or(s, NameCase.Pascal);

    /// <summary>A welcome module's class suffix: a route parameter that was typed in route form.</summary>
    public static string Camel(string s) => Or(s, NameCase.Camel);

    /// <summary>An authentication view's visible label: a route parameter that was typed in route form.</summary>
    public static string Title(string s) => Or(s, NameCase.Title);

    /// <summary>A command's action: the trimmed name with its hyphens turned into underscores.</summary>
    public static string Var(string s) => s.Trim().Replace('-', '_');
}
