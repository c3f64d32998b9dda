using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// An error a script can see and catch: its type (Error, Argument, Type, IO...), its message in the
/// author's markup or code terms, the fields a declared error carries, and where it happened.
/// A script receives it in a catch as <c>$err</c> through <see cref="ToValue"/>.
/// </summary>
public class KScriptException : Exception
{
    /// <summary>Whether the file the error was placed in is written as code, which picks the message's words.</summary>
    bool code;

    public KScriptException(Wording message, string type = ErrorTypes.Root, Exception? inner = null, string? package = null)
        : base(message?.Xml, inner)
    {
        Words = message ?? (Wording)string.Empty;
        Type = type ?? ErrorTypes.Root;
        Package = package;
    }

    /// <summary>The message, readable in either the markup or the code form.</summary>
    public Wording Words { get; }

    /// <summary>The error type's name: what a catch matches.</summary>
    public string Type { get; }

    /// <summary>The package the error came from, if it says.</summary>
    public string? Package { get; }

    /// <summary>The declared error type it was made from; null for a built-in error.</summary>
    public ErrorType? Declared { get; set; }

    /// <summary>The fields a declared error carries, besides its type and message.</summary>
    public Dictionary<string, object?> Fields { get; } = new(StringComparer.Ordinal);

    /// <summary>Where in the source it happened, before the line is known, and the module that offset is read in.</summary>
    public int? Offset { get; set; }
    public Module? OffsetModule { get; set; }

    /// <summary>The 1-based line and column once placed; 0 while unknown.</summary>
    public int Line { get; set; }
    public int Column { get; set; }
    public string? File { get; set; }

    /// <summary>A location a host gives in its own words ("page.ks.xml:12").</summary>
    public string? Location { get; set; }

    /// <summary>The argument of a call the error is about.</summary>
    internal ArgumentPlace? Argument { get; set; }

    public bool HasLocation => Line > 0;

    public override string Message => code ? Words.Code : Words.Xml;

    /// <summary>Points the error at a call's argument, by name or by its position.</summary>
    internal KScriptException AtArgument(string? name, int position = -1, bool countly = true)
    {
        Argument = new ArgumentPlace(name, position, countly);
        return this;
    }

    /// <summary>Places the error at an expression, unless it already has a place.</summary>
    internal KScriptException Stamp(ExprNode node, EvalContext ctx)
    {
        if (Offset == null && !HasLocation && node != null) Offset = ctx.ToSource(Interpreter.PointAt(node, this, ctx.Origin?.Value));
        OffsetModule ??= ctx.Module;
        return this;
    }

    /// <summary>Places the error in a module: its file, and the form its message is read in.</summary>
    public KScriptException InFile(Module? module)
    {
        if (module is null) return this;
        code = module.IsCode;
        File ??= module.Path ?? module.DisplayName;
        return this;
    }

    /// <summary>The error as a script sees it: a map of type, message, where, status, cause and its fields.</summary>
    public ErrorValue ToValue()
    {
        var value = new ErrorValue(this);
        foreach (var field in Fields) value[field.Key] = field.Value;
        value["type"] = Type;
        value["message"] = Message;
        value["line"] = Line > 0 ? (double)Line : null;
        value["column"] = Column > 0 ? (double)Column : null;
        value["file"] = File;
        if (ErrorTypes.StatusOf(this) is { } status) value["status"] = (double)status;
        value["cause"] = InnerException is KScriptException cause ? cause.ToValue()
            : InnerException is IKScriptError inner ? inner.ToKScriptError().ToValue() : null;
        return value;
    }

    public override string ToString() =>
        (Line > 0 ? $"{File ?? "script"}:{Line}:{Column}: " : Location != null ? Location + ": " : string.Empty) + Type + ": " + Message;
}
