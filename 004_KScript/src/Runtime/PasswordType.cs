/*
 * Defines the password native type. It parses text through PasswordValue.TryCreate and declares no
 * operators, ordering or iteration. It refuses equality, so the registry's TryEquals raises for
 * it. Its methods cast the receiver to PasswordValue and forward to it: hash and needs_rehash use
 * the value's own Algorithm as their default, and strength and is_strong share one rule signature,
 * with is_strong reading only the ok entry of the map that strength builds.
 */
using System.Security.Cryptography;
using KScript.Runtime;

namespace KScript.Runtime;

/// <summary>
/// A secret. It prints as ********, can't be compared with ==, and offers hashing, verification and a
/// strength check. <c>->reveal()</c> gives its text, to pass it on.
/// </summary>
public sealed class PasswordType : NativeType
{
    public override string Name => "password";
    public override bool IgnoresCase => true;
    public override bool HasLiteralForm => true;

    public override string Description =>
        "A secret. It prints as ********, can't be compared with ==, and is hashed to be stored.";

    public override string Example => "'correct horse battery staple'";

    public override RawText RawText => RawText.Word;
    public override bool Secret => true;
    public override string JsonFormat => "password";
    public override IReadOnlyList<string> Options => ["upper", "lower", "digit", "symbol", "common", "score", "algorithm"];
    public override IReadOnlyList<string> StringMethods => [];
    public override IReadOnlyList<string> Completions => [];

    /// <summary>Passwords can't be compared with ==.</summary>
    public override Equality Equality => Equality.Never;

    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;

    /// <summary>
    /// With no operators declared here, a password has no ! of its own, so the registry's TryNegate
    /// returns false for it.
    /// </summary>
    protected override void DeclareOperators(NativeOperators o)
    {
    }

    protected override void DeclareListMembers(NativeListMembers l)
    {
    }

    /// <summary>
    /// Shared by strength and is_strong so both accept exactly the same named rules; not takes a
    /// single text or a list of texts.
    /// </summary>
    private const string StrengthRules =
        "min?: int, max?: int, upper?: bool, lower?: bool, digit?: bool, symbol?: bool, common?: bool, not?: string|string[], score?: int";

    protected override void DeclareMembers(NativeMembers m)
    {
        // With no argument the value's own Algorithm is used; an explicit argument is read as text
        // and passed straight to Hash.
        m.Method("hash", "algorithm?: argon2id | bcrypt",
            "A hash to store instead of the password: argon2id (the default) or bcrypt, with a new random salt each time.",
            "string",
            (t, c) => ((PasswordValue)t).Hash(c.Arg(0) == null ? ((PasswordValue)t).Algorithm : c.Str(0)),
            "<let name=\"pw\" type=\"password\" value=\"'correct horse battery staple'\" />\n"
          + "<echo>{ $pw->hash()->starts_with('$argon2id$') }</echo>");

        m.Method("verify", "hash: string",
            "True when this is the password the stored hash was made from. Takes the same time whether it matches or not.",
            "bool",
            (t, c) => ((PasswordValue)t).Verify(c.Str(0)),
            "<let name=\"pw\" type=\"password\" value=\"'correct horse battery staple'\" />\n"
          + "<let name=\"stored\" value=\"$pw->hash()\" />\n"
          + "<echo>{ $pw->verify($stored) }</echo>");

        // Static: it checks only the stored hash against the receiver's current Algorithm, so the
        // password's text plays no part in the answer.
        m.Method("needs_rehash", "hash: string",
            "True when the stored hash was made with weaker settings or another algorithm than ->hash() uses now, so it should be replaced after a successful login.",
            "bool",
            (t, c) => PasswordValue.NeedsRehash(c.Str(0), ((PasswordValue)t).Algorithm),
            "<let name=\"pw\" type=\"password\" value=\"'correct horse battery staple'\" />\n"
          + "<echo>{ $pw->needs_rehash($pw->hash(algorithm: 'bcrypt')) }</echo>");

        m.Method("strength", StrengthRules,
            "How hard the password is to guess: { score (0 to 4), label, ok, problems }. Rules: min length (8), max, upper, lower, digit, symbol, common (true rejects well-known passwords), not (text it mustn't contain) and score (the lowest score that passes, 3).",
            "map",
            (t, c) => ((PasswordValue)t).Strength(c),
            "<let name=\"pw\" type=\"password\" value=\"'password1'\" />\n"
          + "<echo>{ $pw->strength(min: 12, symbol).problems }</echo>");

        // Runs the full strength check and casts its ok entry, so is_strong(rules) gives the same
        // answer as strength(rules).ok.
        m.Method("is_strong", StrengthRules,
            "True when the password passes ->strength() with these rules.",
            "bool",
            (t, c) => (bool)((PasswordValue)t).Strength(c)["ok"]!,
            "<let name=\"pw\" type=\"password\" value=\"'correct horse battery staple'\" />\n"
          + "<echo>{ $pw->is_strong(min: 12) }</echo>");

        // Returns the raw Secret text; no other member here hands it back.
        m.Method("reveal", "",
            "The password's text. Only use it to pass the password on, such as to another service's login.",
            "string",
            (t, c) => ((PasswordValue)t).Secret,
            "<let name=\"pw\" type=\"password\" value=\"'s3cret!'\" />\n"
          + "<echo>$pw is { $pw->reveal()->count() } characters</echo>");
    }

    /// <summary>
    /// On failure the value is null and TryCreate's error becomes the problem text; on success
    /// there is no problem.
    /// </summary>
    public override (object? Value, string? Problem) Parse(string text) =>
        PasswordValue.TryCreate(text, out var v, out var error) ? (v, null) : (null, error);
}
