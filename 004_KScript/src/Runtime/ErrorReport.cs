using KScript.Output;
using KScript.Projects;

namespace KScript.Runtime;

/// <summary>
/// How a failure is shown to a person on the command line: a script error with its file, line and
/// column, anything else with its kind. --stack-trace adds the .NET exception behind it.
/// </summary>
public static class ErrorReport
{
    /// <summary>Set by --stack-trace or KSCRIPT_STACK_TRACE=1: reports also show the .NET exception and its stack.</summary>
    public static bool StackTrace { get; set; } = Environment.GetEnvironmentVariable("KSCRIPT_STACK_TRACE") == "1";

    /// <summary>Any failure as a script error: a KScriptException as it is, another error by its kind, anything unforeseen as Internal.</summary>
    public static KScriptException ToKScript(Exception ex) => ex switch
    {
        KScriptException script => script,
        IKScriptError error => error.ToKScriptError(),
        FileNotFoundException or DirectoryNotFoundException => new KScriptException(ex.Message, "FileNotFound", ex),
        UnauthorizedAccessException => new KScriptException(ex.Message, "Access", ex),
        IOException => new KScriptException(ex.Message, "IO", ex),
        OperationCanceledException => new KScriptException(ex.Message, "Cancelled", ex),
        ArgumentException => new KScriptException(ex.Message, "Argument", ex),
        System.Net.Http.HttpRequestException => new KScriptException(ex.Message, "Network", ex),
        _ => new KScriptException(ex.Message, "Internal", ex)
    };

    /// <summary>An error placed where a host says it happened ("page.ks.xml:12").</summary>
    public static KScriptException At(string message, string type, string? location, Exception? inner) =>
        new(message, type, inner) { Location = location };

    /// <summary>The one-line text of a failure: where, the type when it says more than Error, and the message.</summary>
    public static string Format(Exception ex)
    {
        var error = ToKScript(ex);
        var where = error.Line > 0 ? $"{error.File ?? "script"}:{error.Line}:{error.Column}: "
            : error.Location != null ? error.Location + ": "
            : error.File != null ? error.File + ": " : string.Empty;
        var type = error.Type is ErrorTypes.Root or "Internal" ? string.Empty : error.Type + " error: ";
        return where + type + error.Message;
    }

    public static void Write(TextWriter writer, Exception ex)
    {
        new CliOutput(writer).Error(Format(ex));
        Trace(writer, ex);
    }

    /// <summary>A failure with what was being done when it happened.</summary>
    public static void Write(TextWriter writer, string message, Exception ex)
    {
        new CliOutput(writer).Error(message + " " + Format(ex));
        Trace(writer, ex);
    }

    public static void WriteMessage(TextWriter writer, string message) => new CliOutput(writer).Error(message);

    private static void Trace(TextWriter writer, Exception ex)
    {
        // An error of the program itself always shows where it came from; others only when asked.
        var shown = ex is KScriptException { InnerException: { } inner } ? inner : ex;
        if (StackTrace || ToKScript(ex).Type == "Internal") writer.WriteLine(shown.ToString());
    }
}
