namespace KScript.Syntax.Markup;

/// <summary>The two forms a script may be written in.</summary>
public static class ScriptFiles
{
    /// <summary>The code form - KScript syntax.</summary>
    public const string Code = ".kscript";

    /// <summary>The markup form - XML, one element per statement.</summary>
    public const string Xml = ".ks.xml";

    /// <summary>
    /// Test files end in these too, so IsCode, IsXml and IsScript are also true for them.
    /// </summary>
    public static readonly string[] Extensions = [Code, Xml];
    /// <summary>
    /// IsTest reads entries 0 and 1 by index, so keep this order and length.
    /// </summary>
    public static readonly string[] TestExtensions = [".test.kscript", ".test.ks.xml"];

    public static bool IsCode(string? path) =>
        path is not null && path.EndsWith(Code, StringComparison.OrdinalIgnoreCase);

    public static bool IsXml(string? path) =>
        path is not null && path.EndsWith(Xml, StringComparison.OrdinalIgnoreCase);

    public static bool IsScript(string? path) => IsCode(path) || IsXml(path);

    public static bool IsTest(string? path) =>
        path is not null && (path.EndsWith(TestExtensions[0], StringComparison.OrdinalIgnoreCase) ||
                             path.EndsWith(TestExtensions[1], StringComparison.OrdinalIgnoreCase));

    /// <summary>The markup-form path for a script that still has an older extension, or null when
    /// the path is already a script's or has no such extension.</summary>
    public static string? RenamedFrom(string? path)
    {
        // Checked first because ".ks.xml" also ends in ".xml" and would otherwise become
        // ".ks.ks.xml".
        if (path is null || IsScript(path)) return null;
        // "rules.ks" gives "rules.ks.xml"; "rules.xml" drops its four-character ".xml" and gives
        // "rules.ks.xml".
        return path.EndsWith(".ks", StringComparison.OrdinalIgnoreCase) ? path + ".xml"
             : path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                ? path[..^4] + Xml
                : null;
    }
}
