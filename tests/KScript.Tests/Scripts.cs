using KScript.Runtime;

namespace KScript.Tests;

static class Scripts
{
    /// <summary>Runs the text through the Interpreter with the default registry, on a text host unless one is made from the
    /// output writer. A script error ends the run as kscript run ends it: exit code 3, the message after the output.</summary>
    internal static (int Code, string Output) Run(string text, string path, Func<StringWriter, KScriptHost>? host = null)
    {
        var output = new StringWriter();
        int code;
        try { code = new Interpreter(host?.Invoke(output) ?? KScriptHost.ForText(output), PackageRegistry.Default).RunText(text, path); }
        catch (KScriptException e) { code = 3; output.WriteLine(e.Message); }
        return (code, output.ToString().ReplaceLineEndings("\n").Trim());
    }
}
