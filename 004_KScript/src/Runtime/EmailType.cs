using KScript.Metadata;
using KScript.Syntax.Grammar;

namespace KScript.Runtime;

/// <summary>
/// An email address: a local part, an @ and a domain, each readable as a field.
/// </summary>
public sealed class EmailType : NativeType
{
    /// <inheritdoc />
    public override string Name => "email";

    /// <inheritdoc />
    /// <remarks>
    /// Two addresses that differ only in case are the same inbox, so they compare as equal. The text keeps
    /// the case it was written in.
    /// </remarks>
    public override bool IgnoresCase => true;

    /// <inheritdoc />
    public override bool HasLiteralForm => true;

    /// <inheritdoc />
    public override string Description => "An email address such as joan@example.com. Spaces are trimmed and " +
                                          "the domain is lowercased.";

    /// <inheritdoc />
    public override string Example => "joan@example.com";

    /// <inheritdoc />
    public override RawText RawText => RawText.Word;

    /// <inheritdoc />
    public override string Article => "an";

    /// <inheritdoc />
    public override string JsonFormat => "email";

    /// <inheritdoc />
    public override IReadOnlyList<string> Options => ["domains"];

    /// <inheritdoc />
    public override IReadOnlyList<string> StringMethods =>
        [.. NativeTypes.Searchable, "lower", "upper", "split", "replace"];

    /// <inheritdoc />
    public override IReadOnlyList<string> Completions => [];

    /// <inheritdoc />
    public override Equality Equality => Equality.ByText;

    /// <inheritdoc />
    public override Ordering Ordering => Ordering.ByText;

    /// <inheritdoc />
    public override Iteration Iteration => Iteration.None;

    /// <inheritdoc />
    protected override void DeclareOperators(NativeOperators o)
    {
    }

    /// <inheritdoc />
    protected override void DeclareListMembers(NativeListMembers l)
    {
    }

    /// <inheritdoc />
    protected override void DeclareMembers(NativeMembers m) => m
        .Field("local", "string", "The part before the @, as it was written.",
            (t, _) => ((EmailAddress)t!).Local,
            "<let name=\"who\" type=\"email\" value=\"Joan.Smith@Example.com\" />\n" +
            "<echo>{ $who.local }</echo>")
        .Field("domain", "string", "The part after the @, in lower case.",
            (t, _) => ((EmailAddress)t!).Domain,
            "<let name=\"who\" type=\"email\" value=\"Joan.Smith@Example.com\" />\n" +
            "<echo>{ $who.domain }</echo>");

    /// <inheritdoc />
    public override (object? Value, string? Problem) Parse(string text)
    {
        return EmailAddress.TryParse(text, out EmailAddress? address, out string? problem)
            ? (address, null)
            : (null, problem);
    }
}
