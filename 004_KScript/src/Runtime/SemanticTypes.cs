using KScript.Syntax;
using KScript.Metadata;

using System.Numerics;

namespace KScript.Runtime;

/// <summary>
/// Semantic native types, by name. Every type's behaviour lives in NativeTypeRegistry.
/// </summary>
public static class SemanticTypes
{
    /// <summary>The email semantic type name.</summary>
    public const string Email = "email";

    /// <summary>The password semantic type name.</summary>
    public const string Password = "password";

    /// <summary>The handle semantic type name.</summary>
    public const string Handle = "handle";

    /// <summary>The uuid semantic type name.</summary>
    public const string Uuid = "uuid";

    /// <summary>The regex semantic type name.</summary>
    public const string Regex = "regex";

    /// <summary>All semantic type names.</summary>
    public static IReadOnlyList<string> Names => NativeTypes.Names.ToList();

    /// <summary>True when the name denotes a semantic type.</summary>
    public static bool IsSemantic(string type) => NativeTypeRegistry.Get(type) is not null;

    /// <summary>
    /// Converts a value to a semantic type, normalizing it. Accepts any object already of that
    /// type. Returns false, with a reason when one is known, when the value can't be a member.
    /// Numbers count as text for types that take numbers.
    /// </summary>
    public static bool TryConvert(string type, object value, out object? result, out string? reason)
    {
        // Unwrapped first, so the type test and the text extraction see the inner value.
        value = Values.Unwrap(value);
        result = null;
        reason = null;
        // An unknown type fails with no reason.
        if (NativeTypeRegistry.Get(type) is not { } native)
            return false;
        // An already-normalized member passes through unchanged.
        if (value is IKObject { TypeName: var typeName } && typeName == type)
        {
            result = value;
            return true;
        }
        // For a type that doesn't take numbers, a number gets no text and fails below with no
        // reason.
        if (value is double or BigInteger && native.TakesNumbers)
            value = Values.ToStr(value);
        string? text = value switch
        {
            string plain => plain,
            ISemanticText semantic => semantic.Text,
            _ => null,
        };
        // Any value that is neither text nor semantic text fails here with no reason.
        if (text is null)
            return false;

        (result, reason) = native.Parse(text);
        // Success is a non-null result; Parse's reason is handed back even then.
        return result is not null;
    }

    /// <summary>
    /// The problems a value has with the type's own options; empty when no options are given or
    /// the type isn't semantic.
    /// </summary>
    public static IEnumerable<string> OptionProblems(
        string type, object value, IReadOnlyDictionary<string, object?> options)
    {
        // With no options, the registry is never consulted.
        if (options.Count == 0 || NativeTypeRegistry.Get(type) is not { } native)
            return [];
        return native.OptionProblems(Values.Unwrap(value), options);
    }

    /// <summary>
    /// The reason phrase for a value that can't be the type, naming the type's own article:
    /// "a string", "an email".
    /// </summary>
    public static string Mismatch(string type, object? value, string? reason)
    {
        // A password's values are its raw text, so the offender is either text the rules
        // refused or a value that isn't text at all.
        if (type == Password)
            return value is string
                ? $"needs a password, but got text that {reason}"
                : $"needs a password (text), but got a {Values.TypeOf(value)}";
        // The first word of the type's article phrase: "an email" gives "an". An unknown type
        // falls back to "a".
        string article = Article(type);
        return reason is null
            ? $"needs {article} {type}, but got {Values.Describe(value)}"
            : $"needs {article} {type}, but got {Values.Describe(value)}: {reason}";
    }

    private static string Article(string type) =>
        NativeTypes.Get(type)?.WithArticle.Split(' ')[0] ?? "a";

    /// <summary>The known options of a type.</summary>
    public static IReadOnlyList<string> OptionsOf(string type) =>
        NativeTypes.Get(type)?.Options ?? Array.Empty<string>();
}
