/*
 * Describes the slug native type. Parse trims the input and accepts it only when every character
 * is a-z, 0-9 or a dash, with no dash at either end and none doubled. The trimmed text is kept as
 * written.
 */
using KScript.Metadata;
namespace KScript.Runtime;

/// <summary>A URL slug: lower-case letters and digits in words joined by single dashes.</summary>
public sealed class SlugType : NativeType
{
    public override string Name => "slug";
    public override string Description => "A URL slug: lower-case letters and digits, words joined by dashes, such as my-first-post.";
    public override string Example => "my-first-post";
    public override RawText RawText => RawText.Word;
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.ByText;
    public override Iteration Iteration => Iteration.None;
    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
    public override IReadOnlyList<string> Completions => [];

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }
    protected override void DeclareMembers(NativeMembers m) { }

    public override (object? Value, string? Problem) Parse(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return (null, "it is empty");
        // The first character outside the allowed set is reported. '\0' is what FirstOrDefault
        // gives when every character passes, so it stands for no bad character. "My-Post" fails on
        // 'M', since upper case is not lowered.
        if (s.FirstOrDefault(c => !(char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-')) is var bad and not '\0')
            return (null, $"'{bad}' can't be in a slug: use a-z, 0-9 and -");
        // This runs after the character test, so "a--b" and "-a" get this message rather than a
        // character one.
        if (s.StartsWith('-') || s.EndsWith('-') || s.Contains("--")) return (null, "a slug's words are joined by single dashes, with none at either end");
        return (new NativeText(Name, s), null);
    }
}
