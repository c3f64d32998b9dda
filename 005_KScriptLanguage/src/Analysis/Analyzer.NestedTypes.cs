/*
 * Helper types nested in Analyzer: a literal vocabulary with a word lookup, and a record
 * describing an imported name.
 */
using System;
using System.Collections.Generic;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Runtime;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    internal readonly partial record struct ParameterSlot;

    private sealed class LiteralVocabulary
    {
        /// <summary>
        /// Ordinal comparison makes lookups exact and case-sensitive.
        /// </summary>
        public Dictionary<string, (Symbol Regex, string Literal)> Words { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// The candidates array is kept by reference, not copied.
        /// </summary>
        public LiteralVocabulary((Symbol Symbol, string Literal, RegexValue Regex)[] candidates) => Candidates = candidates;
        public (Symbol Symbol, string Literal, RegexValue Regex)[] Candidates { get; }
    }
    /// <summary>
    /// Errors and ParameterTypes default to null, not empty, when omitted.
    /// </summary>
    private sealed record ImportedName(SymbolKind Kind, TypeShape Shape, IReadOnlyList<string> Errors = null, IReadOnlyDictionary<string, Symbol> ParameterTypes = null);
}
