using KScript.Syntax.Text;

namespace KScript.Syntax;

/// <summary>One lexed token: its source text, position, and an error message when the lexer had to guess.</summary>
public readonly struct Token
{
    public Token(TokenKind kind, string text, TextSpan span, string? error = null, string? tag = null,
        TextSpan? errorSpan = null)
    {
        Kind = kind;
        Text = text;
        Span = span;
        Error = error;
        Tag = tag;
        // The span the error refers to; the token's own span unless given.
        ErrorSpan = errorSpan ?? span;
    }
    public TokenKind Kind { get; }
    public string Text { get; }
    public TextSpan Span { get; }
    public string? Error { get; }
    /// <summary>The span where <see cref="Error"/> applies; by default the token's <see cref="Span"/>.</summary>
    public TextSpan ErrorSpan { get; }
    public string? Tag { get; }
    /// <summary>
    /// Matches only punctuation tokens, so an identifier with the same text never counts. The
    /// comparison is ordinal.
    /// </summary>
    public bool Is(string punctuation) => Kind == TokenKind.Punctuation && Text == punctuation;
    /// <summary>
    /// Matches identifiers only, compared ordinally and case-sensitively.
    /// </summary>
    public bool IsWord(string word) => Kind == TokenKind.Identifier && Text == word;
    public override string ToString() => $"{Kind} '{Text}' {Span}";
}
