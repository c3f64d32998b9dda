using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

// A rule declared on a record: a test over its fields, with the message
// to give when it fails.
public sealed class Validator
{
    internal Validator(DecodedText test, string message)
    {
        Test = test;
        Message = message;
    }

    internal DecodedText Test { get; }
    /// <summary>
    /// May be null. Failure then builds a sentence naming the rule from its trimmed source text.
    /// </summary>
    public string Message { get; }

    // The rule's text as written.
    public string Source => Test.Value.Trim();

    // What the targeted field says when the rule fails: its sentence when
    // it was given one, otherwise a sentence naming the rule.
    internal string Failure =>
        Message ?? $"doesn't pass the rule {Source}";
}
