namespace KScript.Runtime;

public sealed partial class CorePackage
{
    /// <summary>&lt;do&gt;: its text run as statements, assigning as a line of a .kscript file does.</summary>
    private static bool? DoElement(ElementRun run)
    {
        run.RunStatements(false);
        return null;
    }
}
