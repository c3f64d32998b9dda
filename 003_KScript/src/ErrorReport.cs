using System.Net.Http;
using System.Text.Json;
using KScript.Output;

namespace KScript.Runtime;

/// <summary>
/// How kscript tells of an error: a script's error with its file, line and type; any other failure
/// as the KScript error it stands for, or as Internal when nothing upstream classified it.
/// </summary>
public static class ErrorReport
{
    /// <summary>--stack-trace (or KSCRIPT_STACK_TRACE=1): also show the .NET exception and its stack trace.</summary>
    public static bool StackTrace { get; set; } = Environment.GetEnvironmentVariable("KSCRIPT_STACK_TRACE") == "1";

    /// <summary>The error a script would see for this exception.</summary>
    public static KScriptException ToKScript(Exception ex) => ex switch
    {
        KScriptException error => error,
        IKScriptError error => error.ToKScriptError(),
        AggregateException { InnerExceptions.Count: 1 } one => ToKScript(one.InnerExceptions[0]),
        System.Reflection.TargetInvocationException { InnerException: { } inner } => ToKScript(inner),
        ArgumentException => new KScriptException(ex.Message, ErrorTypes.Argument, ex),
        FileNotFoundException or DirectoryNotFoundException => new KScriptException(ex.Message, ErrorTypes.FileNotFound, ex),
        UnauthorizedAccessException => new KScriptException(ex.Message, ErrorTypes.Permission, ex),
        IOException => new KScriptException(ex.Message, ErrorTypes.IO, ex),
        HttpRequestException => new KScriptException(ex.Message, ErrorTypes.Network, ex),
        TimeoutException => new KScriptException(ex.Message, ErrorTypes.Timeout, ex),
        OperationCanceledException => new KScriptException(ex.Message, ErrorTypes.Cancelled, ex),
        JsonException => new KScriptException(ex.Message, ErrorTypes.Json, ex),
        FormatException or InvalidDataException => new KScriptException(ex.Message, ErrorTypes.Format, ex),
        _ => new KScriptException(ex.Message, ErrorTypes.Internal, ex),
    };

    /// <summary>An error of the given type at a place written as <c>file:line</c> (or <c>file:line:column</c>).</summary>
    public static KScriptException At(string message, string type, string? location, Exception? inner)
    {
        var error = new KScriptException(message, type, inner);
        if (string.IsNullOrEmpty(location)) return error;
        var parts = location.Split(':');
        var numbers = parts.Reverse().TakeWhile(p => int.TryParse(p, out _)).Take(2).Reverse().Select(int.Parse).ToList();
        error.File = string.Join(":", parts.Take(parts.Length - numbers.Count));
        if (numbers.Count > 0) error.Line = numbers[0];
        if (numbers.Count > 1) error.Column = numbers[1];
        return error;
    }

    /// <summary>The report as plain text: where, what type, the message, and with --stack-trace the .NET exception.</summary>
    public static string Format(Exception ex)
    {
        var error = ToKScript(ex);
        var place = error.File is null ? "" : error.Line > 0 ? $"{error.File}:{error.Line}:{error.Column}: " : error.File + ": ";
        var text = $"{place}{error.Type} error: {error.Message}";
        if (StackTrace)
        {
            // the .NET exception behind it: the one the error wraps, else the error itself
            text += "\n\n" + (error.InnerException ?? ex);
        }
        return text;
    }

    /// <summary>Writes the report of an exception to the error writer.</summary>
    public static void Write(TextWriter error, Exception ex) => new CliOutput(error).Error(Format(ex), false);

    /// <summary>Writes what kscript was doing, then the report of the exception that stopped it.</summary>
    public static void Write(TextWriter error, string doing, Exception ex) => new CliOutput(error).Error(doing + "\n" + Format(ex), false);

    /// <summary>Writes a message that is already the whole story, with no type or place.</summary>
    public static void WriteMessage(TextWriter error, string message) => new CliOutput(error).Error(message, false);
}
