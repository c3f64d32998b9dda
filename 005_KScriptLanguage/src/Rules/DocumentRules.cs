/*
 * Loads a project's rule document (or a built-in default), turns its declarations into lint rules,
 * layout tables and style settings, and answers the linter's and formatter's questions from them.
 * Parse reads each child of each root element: Style goes to ReadStyle, and Lint or Format go to
 * AddLint or AddFormat once their attributes are split into quoted literals and at most one rule
 * function. Problems in the rule file are recorded as KS1006 error diagnostics rather than thrown.
 * Check runs the lint rules over an analyzed document, and WrapTag and WrapModel fall back to
 * Default when the project's rules have no entry.
 */
using System.IO;
using KScript.Language.Analysis;
using KScript.Runtime;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Rules;

/// <summary>Reads a project-owned lint and HTML formatting rule document.</summary>
public sealed class DocumentRules
{
    /// <summary>
    /// Used both to find the file under the project root and, case-insensitively, by IsRuleFile.
    /// </summary>
    public const string FileName = "kscript.rules.kscript";
    private readonly List<LintRule> lint = new();
    /// <summary>
    /// Fixed attribute layout per element, where true means one attribute per line. For a given
    /// element name it never has an entry at the same time as openTags, because AddFormat removes
    /// the other table's entry.
    /// </summary>
    private readonly Dictionary<string, bool> tags = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Layout callbacks keyed ordinally by statement name, with "*" as the fallback key.
    /// </summary>
    private readonly Dictionary<string, Func<MarkupElement, bool?>> statements = new(StringComparer.Ordinal);
    /// <summary>
    /// Value rewriters keyed by lowercased element and attribute name; an element of "*" applies to
    /// any element.
    /// </summary>
    private readonly Dictionary<(string Tag, string Attribute), RuleFunction> values = new();
    private readonly Dictionary<string, RuleFunction> openTags = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Model names declared with options one_per_line; "*" matches every name.
    /// </summary>
    private readonly HashSet<string> models = new(StringComparer.Ordinal);
    private readonly FormatSettings style = new() { EndOfLine = null };
    private readonly List<Diagnostic> diagnostics = new();
    private DocumentRules() { }
    /// <summary>
    /// The first error diagnostic, or null. Any error marks the whole rule set as failed in Check.
    /// </summary>
    public Diagnostic Error => diagnostics.FirstOrDefault(d => d.Severity == DiagnosticSeverity.Error);

    /// <summary>
    /// Gives Default for a null root or a missing file. An unreadable file gives a rule set holding
    /// a single error at the default span, and parse errors also come back inside the result
    /// instead of being thrown.
    /// </summary>
    public static DocumentRules ForProject(string root, Language.Analysis.IFileSystem? files = null)
    {
        if (root is null) return Default;
        files ??= DiskFileSystem.Instance;
        string path = Path.Combine(root, FileName);
        if (!files.FileExists(path)) return Default;
        string? text = files.ReadText(path);
        if (text is null)
        {
            DocumentRules failure = new();
            failure.Invalid(default, "Could not read kscript.rules.kscript.");
            return failure;
        }
        return Parse(CodeParser.Parse(text));
    }

    public static bool IsRuleFile(string path) => string.Equals(Path.GetFileName(path), FileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the rule file through the normal analysis shape, with a root scope covering the whole
    /// text, so its own declaration errors appear as document diagnostics.
    /// </summary>
    internal static DocumentAnalysis Analyze(string text, string path)
    {
        SourceText source = new(text);
        MarkupDocument markup = CodeParser.Parse(source);
        DocumentAnalysis document = new(source, path, DocumentKind.Script, markup) { RootScope = new KScript.Language.Analysis.Scope(null, new TextSpan(0, source.Length)) };
        document.Diagnostics.AddRange(Parse(markup).diagnostics);
        return document;
    }

    internal void Check(DocumentAnalysis document)
    {
        // A broken rule set adds one prefixed error to each checked document and disables every
        // lint rule.
        if (Error is { } failure)
        {
            document.Diagnostics.Add(new Diagnostic(default, DiagnosticSeverity.Error, failure.Code, "kscript.rules.kscript: " + failure.Message));
            return;
        }
        if (lint.Count == 0) return;
        foreach (MarkupElement element in document.Markup.DescendantElements())
        foreach (LintRule rule in lint)
        {
            // Scripts match element names exactly; other document kinds ignore case.
            StringComparison comparison = document.Kind == DocumentKind.Script
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (!element.Name.Equals(rule.Element, comparison)) continue;
            // A rule function that throws KScriptException becomes a KS1006 error on that element,
            // and the remaining rules still run.
            try
            {
                if (LintMessage(rule, element, document.Kind, document.Markup.Syntax) is { } message)
                    document.Diagnostics.Add(new Diagnostic(element.NameSpan, rule.Severity, rule.Code, message));
            }
            catch (KScriptException problem)
            {
                document.Diagnostics.Add(new Diagnostic(element.NameSpan, DiagnosticSeverity.Error,
                    "KS1006", $"{FileName}, {rule.Code}: {problem.Message}"));
            }
        }
    }

    private static string? LintMessage(LintRule rule, MarkupElement element, DocumentKind kind, SourceSyntax syntax)
    {
        // With true the result is the rule's message, or a generated "Rule KS9001 matched." style
        // text. False or null gives no diagnostic, a string is used as is, and any other type
        // throws, which Check catches.
        if (rule.Check is not null)
            return rule.Check.Evaluate(RuleFunction.Node(element, kind, syntax)) switch
            {
                bool enabled => enabled ? rule.Message ?? "Rule " + rule.Code + " matched." : null,
                string message => message,
                null => null,
                _ => throw new KScriptException("A lint function must return text, bool or null.", "Type")
            };
        bool hasAttribute = element.Attributes.Any(a => a.Name.Equals(rule.Attribute, kind == DocumentKind.Script
            ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
        // For a missing_attribute rule (Forbid false), a present attribute makes true != false, so
        // the result is null and absent gives the message. For a forbidden rule, present gives
        // true != true, which yields the message.
        return hasAttribute != rule.Forbid ? null : rule.Message;
    }

    /// <summary>
    /// The order is an exact function, an exact fixed layout, a "*" function, a "*" layout, then
    /// Default. A function returning null ends the search with null and does not fall back.
    /// </summary>
    internal bool? WrapTag(MarkupElement element, DocumentKind kind)
    {
        string name = element.Name;
        if (openTags.TryGetValue(name, out RuleFunction? opening))
            return Layout(opening.Evaluate(RuleFunction.Node(element, kind, SourceSyntax.Xml)));
        if (tags.TryGetValue(name, out bool one)) return one;
        if (openTags.TryGetValue("*", out RuleFunction? any))
            return Layout(any.Evaluate(RuleFunction.Node(element, kind, SourceSyntax.Xml)));
        // The ReferenceEquals guard stops Default from recursing into itself, so an element
        // Default doesn't cover yields null.
        return tags.TryGetValue("*", out bool fallback)
            ? fallback
            : !ReferenceEquals(this, Default) ? Default.WrapTag(element, kind) : null;
    }
    internal string? FormatAttribute(MarkupElement element, MarkupAttribute attribute)
    {
        // Leaves alone unquoted or valueless attributes, bind and on- handlers, and values
        // containing braces, because braces mark interpolation.
        if (attribute.ValueText is not { } value || attribute.Quote is not ('"' or '\'')
            || attribute.Name.Equals("bind", StringComparison.OrdinalIgnoreCase)
            || attribute.Name.StartsWith("on-", StringComparison.OrdinalIgnoreCase)
            || value.IndexOfAny(new[] { '{', '}' }) >= 0) return null;
        string name = attribute.Name.ToLowerInvariant();
        // Example: element "IMG" with attribute "Alt" looks up ("img", "alt") and then ("*",
        // "alt").
        if (!values.TryGetValue((element.Name.ToLowerInvariant(), name), out RuleFunction? seen)
            && !values.TryGetValue(("*", name), out seen)) return null;
        // A non-null result must be plain text without braces; anything else throws.
        return seen.Evaluate(attribute.ValueText) switch
        {
            null => null,
            string result when result.IndexOfAny(new[] { '{', '}' }) < 0 => result,
            _ => throw new KScriptException("An HTML value rule must return plain text or null. Interpolation braces are reserved.", "Type")
        };
    }
    /// <summary>
    /// Tries the exact name and then "*". Unlike tags, there is no fallback to Default.
    /// </summary>
    internal bool? WrapStatement(MarkupElement statement)
        => statements.TryGetValue(statement.Name, out Func<MarkupElement, bool?>? layout)
            || statements.TryGetValue("*", out layout) ? layout(statement) : null;

    private static bool? Layout(object? result) => result switch
    {
        "one_per_line" => true,
        "inline" => false,
        null => null,
        _ => throw new KScriptException("A layout function must return 'one_per_line', 'inline' or null.", "Type")
    };
    /// <summary>
    /// Checks the exact name, then "*", then Default's models.
    /// </summary>
    internal bool WrapModel(string name) => models.Contains(name) || models.Contains("*")
        || !ReferenceEquals(this, Default) && Default.WrapModel(name);
    /// <summary>
    /// Counts Default's models but not Default's statements.
    /// </summary>
    internal bool HasDeclarationRules => models.Count > 0 || Default.models.Count > 0 || statements.Count > 0;
    internal bool HasStatementRules => statements.Count > 0;
    internal void ApplyStyle(Language.Formatting.FormatOptions options) => options.Apply(style, true);
    /// <summary>
    /// Built once when the type is first used. A missing or invalid built-in resource throws during
    /// type initialization.
    /// </summary>
    public static DocumentRules Default { get; } = LoadBase();

    private static DocumentRules LoadBase()
    {
        // The stream is disposed along with the reader.
        Stream stream = typeof(DocumentRules).Assembly.GetManifestResourceStream("KScript.Formatting.Base")
            ?? throw new InvalidOperationException("The built-in KScript formatting style is missing.");
        using var reader = new StreamReader(stream);
        DocumentRules result = Parse(CodeParser.Parse(reader.ReadToEnd()));
        return result.Error is null ? result : throw new InvalidOperationException("The built-in KScript formatting style is invalid: " + result.Error.Message);
    }

    private static DocumentRules Parse(MarkupDocument document)
    {
        DocumentRules result = new();
        result.diagnostics.AddRange(document.Diagnostics);
        // Parser errors stop here, so no declaration is read from a document that did not parse.
        if (result.Error is not null) return result;
        // Only second-level elements are declarations.
        foreach (MarkupElement statement in document.RootElements.SelectMany(e => e.ChildElements))
        {
            // A bad statement is reported, and the loop goes on so that every invalid declaration
            // gets its own error.
            if (statement.Children.Count != 0 || statement.Name is not ("Lint" or "Format" or "Style"))
            { result.Invalid(statement.NameSpan, "Write a Lint(...), Format(...) or Style(...) declaration. Rule files contain declarations only."); continue; }
            if (statement.Name == "Style") { result.ReadStyle(document.Source, statement); continue; }
            Dictionary<string, string> args = new(StringComparer.Ordinal);
            RuleFunction? function = null; string? functionKey = null;
            foreach (MarkupAttribute attribute in statement.Attributes)
            {
                // Only these attribute names may carry a function. If RuleFunction.Parse returns
                // null, the attribute is read as a literal instead.
                if (statement.Name is "Lint" && attribute.Name is "check"
                    || statement.Name is "Format" && attribute.Name is "attributes" or "arguments" or "value")
                {
                    if (RuleFunction.Parse(attribute.ValueText) is { } callback)
                    {
                        // A second function is reported, but it still replaces the first.
                        if (function is not null) result.Invalid(attribute.Span, "A declaration can have one function argument.");
                        function = callback; functionKey = attribute.Name;
                        continue;
                    }
                }
                Token literal = ReadLiteral(document.Source, attribute);
                // Only string literals are kept. A repeated attribute name overwrites the earlier
                // value.
                if (literal.Kind == TokenKind.String) args[attribute.Name] = literal.Text;
                else result.Invalid(attribute.Span, "Write a quoted literal for '" + attribute.Name + "', or a supported one-argument rule function where allowed.");
            }
            if (statement.Name == "Lint") result.AddLint(statement, args, function);
            else result.AddFormat(statement, args, functionKey, function);
        }
        return result;
    }
    private static Token ReadLiteral(SourceText source, MarkupAttribute attribute)
    {
        // Lexes the attribute's source text after its first colon. The value counts only if it is
        // exactly one error-free token; otherwise the result is a default Token.
        string span = source[attribute.Span];
        int split = span.IndexOf(':');
        if (split < 0) return default;
        var lexer = new Lexer(span, split + 1, -1);
        Token literal = lexer.Next();
        return literal.Error is null && lexer.Next().Kind == TokenKind.EndOfInput ? literal : default;
    }
    private void ReadStyle(SourceText source, MarkupElement statement)
    {
        foreach (MarkupAttribute attribute in statement.Attributes)
        {
            Token value = ReadLiteral(source, attribute);
            string name = attribute.Name;
            // NumberStyles.None rejects signs and decimals, so such values fall through to the
            // invalid-setting error.
            if (value.Kind == TokenKind.Number && int.TryParse(value.Text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int number))
                switch (name)
                {
                    // Each case accepts only its range (indent 1 to 16, print width at least 20
                    // with no upper limit, blank lines at least 0). Out-of-range numbers break out
                    // and are reported.
                    case "indent_size" when number is >= 1 and <= 16: style.IndentSize = number; continue;
                    case "print_width" when number >= 20: style.PrintWidth = number; continue;
                    case "max_blank_lines" when number >= 0: style.MaxBlankLines = number; continue;
                    default: break;
                }
            // end_of_line accepts only these three string values.
            if (value.Kind == TokenKind.String && name == "end_of_line" && value.Text is "auto" or "lf" or "crlf")
            { style.EndOfLine = value.Text; continue; }
            // The words true and false set use_tabs or one of the toggles named in
            // FormatSettings.RuleNames.
            if (value.IsWord("true") || value.IsWord("false"))
            {
                bool enabled = value.IsWord("true");
                if (name == "use_tabs") { style.UseTabs = enabled; continue; }
                if (FormatSettings.RuleNames.Contains(name, StringComparer.Ordinal))
                { style.Rules[name] = enabled; continue; }
            }
            // Reached by any setting not accepted above, including out-of-range numbers and
            // unknown names.
            Invalid(attribute.Span, "Invalid Style setting '" + name + "'. Use literal values and a recognized style name.");
        }
    }
    private void AddLint(MarkupElement statement, Dictionary<string, string> args, RuleFunction? check)
    {
        string? code = args.GetValueOrDefault("code");
        string? element = args.GetValueOrDefault("element");
        string? missing = args.GetValueOrDefault("missing_attribute");
        string? forbidden = args.GetValueOrDefault("forbidden_attribute");
        string? message = args.GetValueOrDefault("message");
        string severity = args.GetValueOrDefault("severity") ?? "warning";
        // A code needs six characters, the KS9 prefix and three ASCII digits, and must not repeat
        // an earlier lint. KS9012 passes, while KS912 and KS1001 fail. A check function excludes
        // both attribute keys; without one, exactly one of missing_attribute or
        // forbidden_attribute is needed, plus a message.
        bool valid = code is { Length: 6 } && code.StartsWith("KS9", StringComparison.Ordinal)
            && code.Skip(3).All(char.IsAsciiDigit) && !lint.Any(rule => rule.Code == code)
            && !string.IsNullOrWhiteSpace(element)
            && (check is not null
                ? missing is null && forbidden is null
                : missing is null != (forbidden is null)
                && !string.IsNullOrWhiteSpace(missing ?? forbidden) && !string.IsNullOrWhiteSpace(message))
            && severity is "error" or "warning" or "info" or "hint";
        // Keys outside the six Lint names also make the declaration invalid.
        if (!valid || args.Keys.Any(key => key is not ("code" or "element" or "message" or "severity"
            or "missing_attribute" or "forbidden_attribute")))
            Invalid(statement.NameSpan, "Lint needs a unique KS9xxx code, element and one of check, missing_attribute or forbidden_attribute. Literal attribute checks also need a message. Severity can be error, warning, info or hint.");
        else lint.Add(new(code!, element!, missing ?? forbidden!, forbidden is not null, message, LintRules.ToSeverity(severity), check));
    }
    private void AddFormat(MarkupElement statement, Dictionary<string, string> args, string? functionKey, RuleFunction? function)
    {
        // Branches are tried in order: element with attributes function, element and attribute
        // with value function, statement with arguments function, statement with literal
        // arguments, any other function (invalid), element with literal attributes, model with
        // options. The args.Count checks reject extra keys.
        if (functionKey == "attributes" && args.Count == 1 && args.TryGetValue("element", out string? taggedElement)
            && !string.IsNullOrWhiteSpace(taggedElement))
        { tags.Remove(taggedElement); openTags[taggedElement] = function!; }
        else if (functionKey == "value" && args.Count == 2 && args.TryGetValue("element", out string? valueElement)
            && args.TryGetValue("attribute", out string? attribute) && !string.IsNullOrWhiteSpace(valueElement)
            && !string.IsNullOrWhiteSpace(attribute)) values[(valueElement.ToLowerInvariant(), attribute.ToLowerInvariant())] = function!;
        else if (args.TryGetValue("statement", out string? statementName) && !string.IsNullOrWhiteSpace(statementName) && functionKey == "arguments" && args.Count == 1)
            statements[statementName] = element => Layout(function!.Evaluate(RuleFunction.Node(element, DocumentKind.Script, SourceSyntax.Code)));
        else if (function is null && args.Count == 2 && args.TryGetValue("statement", out statementName)
            && args.GetValueOrDefault("arguments") is "one_per_line" or "inline"
            && !string.IsNullOrWhiteSpace(statementName))
        { bool wrap = args["arguments"] is "one_per_line"; statements[statementName] = _ => wrap; }
        else if (function is not null) Invalid(statement.NameSpan, "This Format function does not match its target. Use element with attributes or attribute and value, or statement with arguments.");
        else if (args.Count == 2 && args.TryGetValue("element", out string? name) && !string.IsNullOrWhiteSpace(name)
            && args.GetValueOrDefault("attributes") is "one_per_line" or "inline")
        { openTags.Remove(name); tags[name] = args["attributes"] is "one_per_line"; }
        else if (args.Count == 2 && args.TryGetValue("model", out string? model) && !string.IsNullOrWhiteSpace(model)
            && args.GetValueOrDefault("options") is "one_per_line")
            models.Add(model);
        else Invalid(statement.NameSpan, "Format needs element and attributes, model and options, or statement and arguments.");
    }
    /// <summary>
    /// Every rule-file problem uses the same KS1006 code.
    /// </summary>
    private void Invalid(TextSpan span, string message)
        => diagnostics.Add(new(span, DiagnosticSeverity.Error, "KS1006", message));
    /// <summary>
    /// Attribute holds the missing or forbidden name, and Forbid tells which it is. When Check is
    /// set, it replaces the attribute test.
    /// </summary>
    private sealed record LintRule(string Code, string Element, string Attribute, bool Forbid, string? Message, DiagnosticSeverity Severity, RuleFunction? Check);
}
