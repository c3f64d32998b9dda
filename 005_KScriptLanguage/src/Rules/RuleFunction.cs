/*
 * Compiles the text of a one-parameter KScript lambda into a restricted rule and evaluates it
 * against a value. Parse keeps only a whitelist of node kinds: comparisons, logic, member and
 * index access, and a fixed list of method names. It caps the body at 128 nodes and returns null
 * for anything else. Evaluate runs the body in a fresh interpreter that discards output, stops
 * after 256 steps and registers only the matching core methods. Node builds the dictionary a rule
 * receives for a markup element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Language.Rules;

internal sealed class RuleFunction
{
    private readonly LambdaNode lambda;
    private RuleFunction(LambdaNode lambda) => this.lambda = lambda;

    public static RuleFunction Parse(string text)
    {
        var parser = ExpressionParser.ParseExpression(text);
        // Failed parses and any root that is not a lambda with exactly one parameter return null.
        if (!parser.Success || parser.Root is not LambdaNode { Parameters: { Count: 1 } } lambda)
            return null;
        var parameter = lambda.Parameters[0].Name;
        // Taking Cap + 1 nodes is enough to detect an oversized body without walking all of it:
        // finding 129 nodes means the body is too large.
        var nodes = lambda.Body.DescendantsAndSelf().Take(Cap + 1).ToArray();
        // One disallowed node anywhere in the body rejects the whole rule.
        if (nodes.Length > Cap || nodes.Any(node => !Allowed(node, parameter))) return null;
        return new RuleFunction(lambda);
    }

    /// <summary>
    /// Only the lambda's own parameter may be read as a variable, and regex literals are refused.
    /// The only unary operators allowed are "not" and "!", and "+" is the only arithmetic operator.
    /// Any node kind not listed falls through to false.
    /// </summary>
    private static bool Allowed(ExprNode node, string parameter) => node switch
    {
        LiteralNode literal => literal.Kind is not LiteralKind.Regex,
        VariableNode variable => variable.Name == parameter,
        MethodCallNode call => Methods.Contains(call.Name),
        BinaryNode { Operator: "==" or "!=" or "<" or "<=" or ">" or ">=" or "and" or "or" or "??" or "===" or "!==" or "+" }
            => true,
        ChainNode => true,
        UnaryNode { Operator: "not" or "!" } => true,
        UnaryNode => false,
        MemberNode or IndexNode or ConditionalNode or ArgumentNode => true,
        _ => false,
    };

    public object Evaluate(object input)
    {
        // Each call builds a new interpreter and module, so no state carries over between
        // evaluations, and MaxSteps bounds the work any one rule can do.
        var interpreter = new Interpreter(new KScriptHost(output: TextWriter.Null), Packages,
            new InterpreterOptions { MaxSteps = Steps });
        var scope = new Scope();
        scope.Declare(lambda.Parameters[0].Name, input, true);
        var module = new Module(interpreter, null, new KScript.Syntax.Text.SourceText(string.Empty), null);
        module.OwnTables();
        // Methods are keyed as "receiver:name", and they are the only methods added to this fresh
        // module.
        foreach (var method in PureMethods)
            module.Methods.Add(method.Receiver + ":" + method.Name, method);
        return interpreter.Evaluate(lambda.Body, scope, new EvalContext(module, null));
    }

    public static System.Collections.Generic.Dictionary<string, object> Node(
        KScript.Syntax.Markup.MarkupElement element, DocumentKind kind, SourceSyntax syntax)
    {
        // Attribute names are case-sensitive only when kind is the default value; for other kinds
        // lookup ignores case. TryAdd keeps the first of any duplicate names.
        var attributes = new System.Collections.Generic.Dictionary<string, object>(
            kind == default ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        foreach (var attribute in element.Attributes)
            attributes.TryAdd(attribute.Name, attribute.ValueText);
        return new(StringComparer.Ordinal)
        {
            ["name"] = element.Name,
            ["kind"] = kind == DocumentKind.Page ? "html" : syntax == SourceSyntax.Code ? "kscript" : "xml",
            ["attributes"] = attributes,
            ["has_body_content"] = element.Children.Any(child => child is not KScript.Syntax.Markup.MarkupText text
                || !text.IsWhitespace),
        };
    }

    private const int Cap = 128;
    private const long Steps = 256;
    private static readonly PackageRegistry Packages = new();
    private static readonly HashSet<string> Methods = new(StringComparer.Ordinal) { "trim", "lower", "upper", "starts_with", "ends_with", "contains", "has", "count", "is_blank", "is_empty", "strip" };
    /// <summary>
    /// Drawn from the shared registry's core package and filtered by the same name set Parse
    /// checks, so Evaluate registers only methods a parsed rule may name.
    /// </summary>
    private static readonly MethodDefinition[] PureMethods = Packages.Core.Methods
        .Where(method => Methods.Contains(method.Name)).ToArray();
}
