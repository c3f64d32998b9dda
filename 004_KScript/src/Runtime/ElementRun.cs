using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// One element being run -- the context handed to the element's definition.
///
/// The interpreter supplies the plumbing (scopes, the element's span) and the helpers below supply the rules.
/// </summary>
public sealed class ElementRun
{
    /// <summary>
    /// Only the interpreter builds a run. Every helper below reads the element's attributes and
    /// body afresh through Element and Interpreter, so a run holds no cached values.
    /// </summary>
    internal ElementRun(Interpreter interpreter, Module module, MarkupElement element,
        ElementDefinition definition, Scope scope, bool? chain)
    { Interpreter = interpreter; Module = module; Element = element; Definition = definition; Scope = scope; Chain = chain; }

    public Interpreter Interpreter { get; }
    public Module Module { get; }
    public MarkupElement Element { get; }
    public ElementDefinition Definition { get; }
    public Scope Scope { get; }
    public bool? Chain { get; }
    public KScriptHost Host => Interpreter.Host;
    /// <summary>The element's own name.</summary>
    public string Name => Definition.Name;

    // ------------------------------------------------------------------
    // Attributes
    // ------------------------------------------------------------------

    public bool Has(string attribute) => Element.GetAttribute(attribute) != null;

    /// <summary>The attribute's raw text, or null when it's missing.</summary>
    public string? Raw(string attribute) => Element.GetAttribute(attribute)?.ValueText;

    /// <summary>The attribute's raw text; throws when it's missing.</summary>
    public string RequiredRaw(string attribute) => Raw(attribute) ?? throw Missing(attribute);

    /// <summary>An attribute naming a variable: <c>name="tasks"</c> → "tasks".</summary>
    public string? VariableName(string attribute, bool required = true)
    {
        var raw = required ? RequiredRaw(attribute) : Raw(attribute);
        if (raw == null) return null;
        // Surrounding spaces are trimmed before the dollar signs, so " $total" gives "total" and
        // "$$total" also gives "total". "$ total" keeps its inner space and is refused below.
        var trimmed = raw.Trim().TrimStart('$');
        // Text that is only "$" or blank trims to nothing and is refused here, instead of failing
        // later on an empty name.
        if (trimmed.Length == 0 || !Lexer.IsIdentStart(trimmed[0]) || !trimmed.All(Lexer.IsIdentChar))
            throw Error($"{attribute}=\"{raw}\" isn't a variable name. Use letters, digits and _, such as {attribute}=\"total\".", attribute);
        return trimmed;
    }

    /// <summary>The attribute as an expression.</summary>
    public object? Eval(string attribute)
    {
        // A missing attribute is an error here. Use the two-argument Eval or Template when the
        // attribute is optional.
        var attr = Element.GetAttribute(attribute) ?? throw Missing(attribute);
        // A bare attribute (name, no =) is true -- so `allowEmpty` on its own means yes.
        if (attr.Value == null) return true;
        return Interpreter.EvaluateText(attr.Value, Scope, Module);
    }

    /// <summary>Like <see cref="Eval"/>, but evaluated against <paramref name="type"/> when one is given.</summary>
    public object? EvalTyped(string attribute, string? type)
    {
        var attr = Element.GetAttribute(attribute) ?? throw Missing(attribute);
        // A bare attribute is true whatever type was asked for. The type is applied only to
        // written values.
        if (attr.Value == null) return true;
        return type == null ? Interpreter.EvaluateText(attr.Value, Scope, Module) : Interpreter.EvaluateTyped(attr.Value, Scope, Module, type);
    }
    public object? EvalContentTyped(string? type)
    {
        // A body of only whitespace counts as no body, so the result is null rather than an
        // evaluation error.
        if (!HasContent) return null;
        return type == null ? Interpreter.EvaluateText(Content!, Scope, Module) : Interpreter.EvaluateTyped(Content!, Scope, Module, type);
    }

    /// <summary>The attribute as an expression, or <paramref name="fallback"/> when it's not written.</summary>
    public object? Eval(string attribute, object? fallback) => Has(attribute) ? Eval(attribute) : fallback;

    /// <summary>The attribute evaluated as a list: <c>list="[1, 2]"</c> → the two numbers.</summary>
    public List<object?> EvalList(string attribute)
    {
        var raw = Element.GetAttribute(attribute) ?? throw Missing(attribute);
        return Interpreter.EvaluateList(raw.Value, Scope, Module);
    }

    /// <summary>The attribute as literal text (with <c>{…}</c> filled in from variables) -- for a path, a name, a comma-separated
    /// list. Unlike <see cref="Eval"/> it never reads the attribute as an expression, so <c>dir="C:/Users/me/notes"</c>
    /// keeps its slashes.</summary>
    public string? Template(string attribute, string? fallback = null)
    {
        var attr = Element.GetAttribute(attribute);
        if (attr == null) return fallback;
        // A bare attribute (name, no =) is an empty string rather than nothing at all.
        if (attr.Value == null) return string.Empty;
        // Unlike Eval, this never throws when the attribute is missing. Absent gives the fallback,
        // and bare gives "".
        return Interpreter.Interpolate(attr.Value, Scope, Module, true, null);
    }

    /// <summary><see cref="Template"/>, but the attribute must be there.</summary>
    public string RequiredTemplate(string attribute) => Template(attribute) ?? throw Missing(attribute);

    /// <summary>A flag: true/false written out, or a <c>{…}</c> whose value is truthy or not.</summary>
    public bool Flag(string attribute, bool fallback = false)
    {
        var raw = Raw(attribute);
        if (raw == null) return fallback;
        // Raw returned text, so the attribute exists. Only text containing '{' is filled in and
        // judged by truthiness. Anything else must parse as a bool or the error points at the
        // attribute.
        if (raw.Contains('{')) return Values.Truthy(Interpreter.InterpolateValue(Element.GetAttribute(attribute)!.Value!, Scope, Module));
        return Values.ParseBool(raw) ?? throw Error($"{attribute}=\"{raw}\" should be true or false.", attribute);
    }

    /// <summary>An attribute worth some time (`pause`, `timeout`): a duration in seconds. Nothing written = null.</summary>
    public double? Seconds(string attribute)
    {
        if (!Has(attribute)) return null;
        // Only "Argument" errors from Duration are re-raised at the attribute's position. Other
        // errors pass through as they are.
        try { return Duration.Seconds(Eval(attribute), attribute); }
        catch (KScriptException e) when (e.Type == "Argument") { throw Error(e.Message, attribute, "Argument"); }
    }

    /// <summary>A number attribute, with a default when it isn't written.</summary>
    public double Number(string attribute, double fallback)
        => Has(attribute) ? Values.ToNumber(Eval(attribute), $"<{Name} {attribute}>") : fallback;

    // ------------------------------------------------------------------
    // Element content
    // ------------------------------------------------------------------

    /// <summary>The element's body. Null when there's none.</summary>
    public DecodedText? Content => Interpreter.ContentOf(Module, Element);
    /// <summary>
    /// Content is fetched again on every read. Whitespace-only text makes this false, though
    /// Content itself is non-null.
    /// </summary>
    public bool HasContent => Content is { } content && content.Value.Trim().Length > 0;

    /// <summary>The body as an expression. No body = null.</summary>
    public object? EvalContent() => HasContent ? Interpreter.EvaluateText(Content!, Scope, Module) : null;

    /// <summary>The body as text, with <c>{…}</c> filled in.</summary>
    public string Text(Func<string, string>? escape = null)
        => TextLayout.Fill(Interpreter, Content, Scope, Module, escape, null, Definition.Info.LiteralText);

    /// <summary>The body as text, each filled-in value turned to text by <paramref name="format"/>.</summary>
    public string Text(Func<object?, string> format)
        => TextLayout.Fill(Interpreter, Content, Scope, Module, null, format, Definition.Info.LiteralText);

    /// <summary>True when the body is exactly one expression.</summary>
    public bool ContentIsSingleValue => Content != null && Interpreter.IsSingleValue(Content, Module, true);

    /// <summary>The body as KScript code -- statements, run in this scope.</summary>
    public void RunStatements(bool declare, bool declareNew = false)
    { if (HasContent) Interpreter.ExecuteStatements(Content!, Scope, Module, declare, declareNew); }

    /// <summary>The element's children, run in the given scope or else in a fresh child of this one.</summary>
    public IEnumerable<MarkupElement> ChildElements => Element.ChildElements;
    /// <summary>
    /// With no scope given, children get a fresh child scope, so names they declare don't leak into
    /// this element's scope.
    /// </summary>
    public void RunChildren(Scope? scope = null) => Interpreter.ExecuteChildren(Element, scope ?? Scope.Child(), Module);

    /// <summary>Like <see cref="RunChildren"/>, but hands back the control signal the children ended with instead of
    /// leaving it to the interpreter.</summary>
    internal ControlSignal? RunChildrenSignalled(Scope? scope = null)
        => Interpreter.ExecuteNodesSignalled(Element.Children, scope ?? Scope.Child(), Module, true);

    /// <summary>Runs the children and leaves any signal they end with pending on the interpreter.</summary>
    internal void RunChildrenPassingSignals(Scope? scope = null)
    { var signal = RunChildrenSignalled(scope); if (signal != null) Interpreter.Pending = signal; }

    /// <summary>Run a set of child nodes in a given scope.</summary>
    public void Run(IEnumerable<MarkupNode> nodes, Scope scope) => Interpreter.ExecuteNodes(nodes.ToList(), scope, Module);

    /// <summary>Run the children of some other element in a given scope.</summary>
    public void RunElementChildren(MarkupElement element, Scope scope) => Interpreter.ExecuteChildren(element, scope, Module);

    // ------------------------------------------------------------------
    // Errors
    // ------------------------------------------------------------------

    /// <summary>An error pointing at an attribute (or, without one, at the whole element).</summary>
    public KScriptException Error(Wording message, string? attribute = null, string type = "Error")
    {
        // An attribute that is named but not written falls back to the element's start, as does a
        // null attribute.
        var offset = attribute == null ? null : Element.GetAttribute(attribute)?.Span.Start;
        return new KScriptException(message, type) { Offset = offset ?? Element.Span.Start, OffsetModule = Module };
    }

    /// <summary>Attach an attribute's position to an error that came from evaluating it, when the error has no
    /// position of its own.</summary>
    public KScriptException At(KScriptException error, string attribute)
    {
        // An error that already carries an offset or a location is returned unchanged, and so is
        // one whose attribute isn't written.
        if (error.Offset == null && !error.HasLocation && Element.GetAttribute(attribute) is { } a)
        {
            // The value where the author wrote it; a value without a position falls back to the attribute itself.
            var start = a.Value is { SourceSpan.Length: > 0 } v ? v.SourceSpan.Start : a.Span.Start;
            var source = Module?.Source?.Text;
            // For name=, a position on a `$` moves one character right, past it.
            if (source != null && start < source.Length - 1 && source[start] == '$' && attribute == "name") start++;
            // Offset and module are set together, so the position is read against this module's
            // source text.
            error.Offset = start;
            error.OffsetModule = Module;
        }

        return error;
    }

    /// <summary>
    /// A missing attribute has no span of its own, so the error points at the whole element with
    /// type "Syntax". The attribute's description from the definition's metadata is appended when
    /// there is one.
    /// </summary>
    private KScriptException Missing(string attribute)
    {
        var info = Definition.Info.GetAttribute(attribute);
        Wording tail = info == null ? "." : Wording.Of($": {Wording.Prose(info.Description)}");
        return Error($"<{Name}> needs a {attribute} attribute{tail}", null, "Syntax");
    }
}
