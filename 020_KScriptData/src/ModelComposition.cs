using System.Linq;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;

namespace KScript.Data;

/// <summary>
/// Extends on composed models: every <c>model User -> Person, ->HasPassword</c> names the models (and mixins)
/// it extends, whose columns and methods it inherits.
/// </summary>
internal static class ModelComposition
{
    /// <summary>What composition may inherit from a base.</summary>
    private static readonly string[] InheritedOptions = Lexicon.ModelSettings.Where(s => s.Inherited)
        .Select(s => s.Name).ToArray();

    /// <summary>
    /// The record's named bases (and their literal options), read from the declaration's arrow text.
    /// </summary>
    /// <returns>Whether the text was written as names with literal options: anything else fails readably.</returns>
    internal static bool TryReadBases(string? text, out List<Base> bases, out string? error)
    {
        bases = [];
        error = null;
        foreach (string element in Runtime.Shapes.TypeNames(text))
        {
            ParseResult expression = ExpressionParser.ParseExpression(element);
            string name;
            var options = new Dictionary<string, string>(StringComparer.Ordinal);
            if (expression.Success && expression.Root is IdentifierNode identifier)
            {
                name = identifier.Name;
            }
            else if (expression.Success && expression.Root is CallNode call && call.Callee is IdentifierNode called)
            {
                name = called.Name;
                foreach (var argument in call.Arguments)
                {
                    // A bare positional identifier is a flag set to "true". A positional argument
                    // that is not an identifier leaves the option null, which the check below
                    // rejects.
                    string option = argument.Name ?? (argument.Value as IdentifierNode)?.Name!;
                    // Named values must be literal: an identifier's name, a non-template literal,
                    // or a list's source text cut from the element by its span.
                    string? value = argument.Name == null
                        ? "true"
                        : (argument.Value as IdentifierNode)?.Name
                          ?? (argument.Value as LiteralNode is { Template: null } literal ? literal.Value : null)
                          ?? (argument.Value as ListNode is { } list ? element[list.Span.Start..(list.Span.Start + list.Span.Length)] : null);
                    // Rejects unknown options, non-literal values and an option given twice to the
                    // same base.
                    if (!InheritedOptions.Contains(option, StringComparer.Ordinal) || value == null || !options.TryAdd(option, value))
                    {
                        error = $"Invalid model option on {name}. Use a key, timestamps, soft_deletes, unique, index, hidden or guarded with a literal value.";
                        return false;
                    }
                }
            }
            else
            {
                error = $"'{element}' is not a model or record type name.";
                return false;
            }
            // Base names are compared ordinally, so names differing only in case are both
            // accepted.
            if (bases.Any(b => b.Name == name))
            {
                error = $"'{name}' is listed twice as a base.";
                return false;
            }
            bases.Add(new Base(name, options));
        }
        // Present text that names nothing fails; absent text is not an error here.
        if (text != null && bases.Count == 0)
        {
            error = "Name at least one model, mixin or record type to extend.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// What the declaration gets, with bases applied left to right and the class's own options winning.
    /// </summary>
    internal static Dictionary<string, string> Merge(IEnumerable<(IReadOnlyDictionary<string, string>? Inherited, Base Base)> bases,
        MarkupElement declaration)
    {
        // Later writes win. With Person giving timestamps=true and ->HasPassword(timestamps:
        // false), the result is false, unless the declaration sets timestamps itself.
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (inherited, base_) in bases)
        {
            // A base's own merged options come first, then the options written after its name
            // override them.
            if (inherited != null) foreach (var pair in inherited) options[pair.Key] = pair.Value;
            foreach (var pair in base_.Options) options[pair.Key] = pair.Value;
        }
        // The declaration's own attributes are applied last and override every base.
        foreach (string setting in InheritedOptions)
        {
            string? value = declaration.GetAttributeValue(setting);
            if (value != null) options[setting] = value;
        }
        return options;
    }

    /// <summary>
    /// A base a model extends on, with the literal options written after its name.
    /// </summary>
    internal sealed record Base(string Name, IReadOnlyDictionary<string, string> Options);

}
