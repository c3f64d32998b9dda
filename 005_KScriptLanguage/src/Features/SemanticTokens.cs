/*
 * Lists the semantic token types and a bit-flag set of modifiers, each one a distinct bit, so
 * several can combine on one token with bitwise OR.
 */
using System;

namespace KScript.Language.Features;

/// <summary>
/// A semantic token type.
/// </summary>
public enum SemanticTokenType
{
    Variable,
    Parameter,
    Function,
    Method,
    Property,
    Keyword,
    Operator,
    String,
    Number,
    Namespace,
    Type,
    Regexp,
    Comment
}

/// <summary>
/// Semantic-token modifiers.
/// </summary>
[Flags]
public enum SemanticTokenModifiers
{
    /// <summary>
    /// Zero means no modifier is set.
    /// </summary>
    None = 0,
    Declaration = 1 << 0,
    Readonly = 1 << 1,
    DefaultLibrary = 1 << 2,
    OneOf = 1 << 3,
    Signature = 1 << 4,
    Key = 1 << 5,
    Native = 1 << 6
}
