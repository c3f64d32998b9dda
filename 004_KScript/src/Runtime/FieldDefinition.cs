using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using KScript.Syntax;
using KScript.Syntax.Markup;
using YamlNode = YamlDotNet.RepresentationModel.YamlNode;

namespace KScript.Runtime;

public sealed class FieldDefinition
{
    internal FieldDefinition(
        string name, TypeRef type, string from, IReadOnlyList<object> path, ExprNode defaultValue,
        DecodedText defaultText, DecodedText value, string description, bool optional)
    {
        Name = name;
        Type = type;
        From = from;
        Path = path;
        DefaultNode = defaultValue;
        DefaultText = defaultText;
        ValueText = value;
        Description = description;
        // A field with a default can be left out.
        Optional = optional || type.Optional || defaultValue != null || defaultText != null;
    }

    // A value written straight out: a literal like 10 or "Orkney", or a
    // name, a path or -1. What is evaluated per value and per write stays
    // out of the published plan, which documents the test and what tools
    // can read from the type.
    internal bool DefaultIsWrittenOut
    {
        get
        {
            // The parsed node is preferred. Default text is parsed only when there is no node, and
            // text that fails to parse counts as not written out.
            var node = DefaultNode ?? (DefaultText is { } text
                && KScript.Syntax.ExpressionParser.ParseExpression(text.Value) is { Success: true } parsed
                    ? parsed.Root : null);
            return node != null && WrittenOut(node);
        }
    }

    /// <summary>
    /// A literal with a template is interpolated per value, so it is not written out. A sign counts
    /// only before a number literal: -1 does, -x does not.
    /// </summary>
    static bool WrittenOut(ExprNode node) => node switch
    {
        LiteralNode literal => literal.Template == null,
        IdentifierNode => true,
        MemberNode { NullSafe: true } => false,
        MemberNode member => member.DottedName != null,
        // A lambda counts only as a bare dot.
        LambdaNode lambda => lambda.IsBareDot,
        UnaryNode { Operator: "-" or "+" } unary => unary.Operand is LiteralNode
        {
            Kind: LiteralKind.Number
        },
        ListNode list => list.Children.All(WrittenOut),
        MapNode map => map.Children.All(WrittenOut),
        MapEntryNode entry => entry.Children.All(WrittenOut),
        _ => false,
    };

    public string Name { get; }
    public TypeRef Type { get; }
    public string From { get; }
    public string Description { get; }
    public bool Optional { get; }
    public bool Computed => ValueText != null;

    internal IReadOnlyList<object> Path { get; }

    internal ExprNode DefaultNode { get; }
    internal DecodedText DefaultText { get; }
    internal DecodedText ValueText { get; }

    // Where the definition was read: defaults are evaluated in its closure
    // and module, also when the field is copied into another type.
    internal RecordType Owner { get; set; }

    // The field's own marks.
    public bool Input { get; internal set; }
    public bool Private { get; internal set; }

    internal bool HasDefault => DefaultNode != null || DefaultText != null;

    internal object EvaluateDefault(Interpreter interpreter, RecordType type, Action<Scope> declare = null)
    {
        var owner = Owner ?? type;
        // A child scope, so names added by declare stay out of the owner's closure.
        var scope = owner.Closure.Child();
        declare?.Invoke(scope);

        return DefaultNode == null
            ? interpreter.EvaluateTyped(DefaultText, scope, owner.Module, Type)
            : interpreter.EvaluateTyped(DefaultNode, scope, new(owner.Module, null), Type);
    }

    /// <summary>
    /// The copy keeps Owner, so its default still evaluates in the closure and module where it was
    /// declared.
    /// </summary>
    internal FieldDefinition WithType(TypeRef type, bool optional) =>
        new(Name, type, From, Path, DefaultNode, DefaultText, ValueText, Description, optional)
        {
            Owner = Owner, Input = Input, Private = Private
        };

    /// <summary>
    /// Returns null for any malformed text. Names become strings and indexes ints:
    /// "user.pages[0].name" gives ["user", "pages", 0, "name"].
    /// </summary>
    internal static List<object> ParsePath(string text)
    {
        var path = new List<object>();

        if (string.IsNullOrWhiteSpace(text))
            return null;

        var i = 0;
        var value = text.Trim();

        // Names separated by dots, with bracketed indexes (`user.pages[0]`).
        while (i < value.Length)
        {
            if (value[i] == '[')
            {
                var close = value.IndexOf(']', i);

                // A missing ']', a non-number or a negative index ("[-1]") makes the whole path
                // null.
                if (close < 0 || !int.TryParse(value.AsSpan(i + 1, close - i - 1), out var index) || index < 0)
                    return null;

                path.Add(index);
                i = close + 1;

                if (i < value.Length && value[i] == '.')
                    i++;
                // `user[0]name` is not a path: it is written `user[0].name`.
                else if (i < value.Length && value[i] != '[')
                    return null;
            }
            else
            {
                var end = i;
                while (end < value.Length && value[end] != '.' && value[end] != '[')
                    end++;

                // Spaces around a name are dropped, so "a . b" reads as "a" then "b".
                var part = value[i..end].Trim();

                // Empty parts ("desk.color..from") make no path.
                if (part.Length == 0)
                    return null;

                path.Add(part);
                i = end;

                if (i < value.Length && value[i] == '.')
                {
                    i++;

                    // `title.` is no path either.
                    if (i == value.Length)
                        return null;
                }
            }
        }

        // A path starts with a field name, not an index.
        if (path[0] is not string)
            return null;

        return path;
    }
}
