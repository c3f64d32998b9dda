using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// A word that names no value but means one all the same: a bare
/// identifier whose spelling a refinement's value pattern matches
/// whole. A word that more than one type's pattern matches is an
/// error naming those types.
/// </summary>
internal static class PatternLiterals
{
    /// <summary>
    /// Whether bare argument words are matched against the root's
    /// value pattern: text, and native types read as raw words that
    /// have no literal form of their own.
    /// </summary>
    public static bool ReadsWords(string root)
    {
        return root == "string" || NativeTypes.Find(root) is { RawKind: "word", HasLiteralForm: false };
    }

    /// <summary>
    /// The source text of a bare word: names joined by -, +, / or a
    /// member access, with no whitespace in it. Null when the node is
    /// anything else or names something that isn't free.
    /// </summary>
    public static string WordOf(ExprNode node, string source, Func<string, bool> free)
    {
        // A lone identifier is never taken here. Only -, +, / or . chains and plain member access
        // are read as words.
        if (node is not (BinaryNode { Operator: "-" or "+" or "/" or "." }
            or MemberNode { NullSafe: false })
            || !Interpreter.IsRawWord(node, "word", null, null, false))
        {
            return null;
        }
        var names = node.DescendantsAndSelf().OfType<IdentifierNode>().ToList();
        // A "." chain with no identifiers in it, such as "1.2.3", is a word even though it names
        // nothing.
        var chain = node is BinaryNode { Operator: "." } && names.Count == 0;
        if (!chain && (names.Count == 0 || !names.All(n => free(n.Name))))
        {
            return null;
        }
        if (source == null || node.Span.Start < 0 || node.Span.End > source.Length)
        {
            return null;
        }
        // The word is the exact source spelling, so "v1.2-rc" keeps its dots and dashes.
        var word = source.Substring(node.Span.Start, node.Span.Length);
        // Spaces rule it out, so "a - b" stays an expression.
        return word.Any(char.IsWhiteSpace) ? null : word;
    }

    /// <summary>
    /// The one candidate a word matches whole (case-sensitively, as
    /// refinements validate), or the ambiguity error naming them.
    /// </summary>
    public static T Resolve<T>(string word, IEnumerable<(T Candidate, string Label, RegexValue Pattern)> candidates) where T : class
    {
        // Every candidate is checked, not just the first, so an ambiguity is found. When nothing
        // matches this returns null.
        T match = null;
        string first = null;
        List<string> more = null;
        foreach (var (candidate, label, pattern) in candidates)
        {
            if (pattern == null || !pattern.MatchesWholeWord(word))
            {
                continue;
            }
            if (match == null)
            {
                match = candidate;
                first = label;
            }
            else
            {
                more ??= new List<string> { first };
                more.Add(label);
            }
        }
        if (more == null)
        {
            return match;
        }
        // Sorted so the message and its example type don't depend on candidate order.
        more.Sort(StringComparer.Ordinal);
        throw new KScriptException(
            $"'{word}' matches more than one literal type: {string.Join(", ", more)}. "
            + $"Choose a type explicitly, for example '{word}' as {more[0]}.",
            "Type");
    }
}

/// <summary>
/// The pattern literal candidates in scope: every value type whose
/// root reads bare words and that has a pattern, by name. Nested files
/// extend it with their own declarations. Resolved words are cached.
/// </summary>
internal sealed class PatternLiteralScope
{
    // Longer words aren't cached, and the cache is cleared once it
    // holds this many.
    private const int MaxCachedWords = 256;

    private readonly Dictionary<string, RefinedType> types;
    private readonly Dictionary<string, PatternLiteral> words
        = new(StringComparer.Ordinal);

    private PatternLiteralScope(Dictionary<string, RefinedType> types)
    {
        this.types = types;
    }

    /// <summary>
    /// Shared by every scope without candidates; With returns it whenever extending leaves none.
    /// </summary>
    internal static readonly PatternLiteralScope Empty = new(new(StringComparer.Ordinal));

    internal bool Contains(string name) => types.ContainsKey(name);

    internal bool Any => types.Count > 0;

    /// <summary>
    /// The same scope, extended by a nested file's own declarations; a
    /// name a nested file reuses does what it does there instead.
    /// </summary>
    internal PatternLiteralScope With(IEnumerable<KeyValuePair<string, object>> variables)
    {
        // Copy on first change: the parent's map is never mutated, and an unchanged scope returns
        // itself.
        Dictionary<string, RefinedType> extended = null;
        foreach (var (name, value) in variables)
        {
            // Only a type bound under its own name counts. Any other value reusing a candidate's
            // name removes it, so it shadows.
            if (value is RefinedType type && type.Name == name && type.Rules.Pattern != null
                && PatternLiterals.ReadsWords(type.Root()))
            {
                (extended ??= new(types, StringComparer.Ordinal))[name] = type;
            }
            else if (Contains(name))
            {
                (extended ??= new(types, StringComparer.Ordinal)).Remove(name);
            }
        }
        return extended == null ? this
            : extended.Count == 0 ? Empty
            : new PatternLiteralScope(extended);
    }

    internal PatternLiteral Resolve(string word)
    {
        if (types.Count == 0)
        {
            return null;
        }
        // Misses are cached as null too. An ambiguity throws before anything is cached, so it is
        // rechecked and reported on every read.
        var cacheable = word.Length <= MaxCachedWords;
        if (cacheable)
        {
            lock (words)
            {
                if (words.TryGetValue(word, out var cached))
                {
                    return cached;
                }
            }
        }
        // Matching happens outside the lock. Two threads may both resolve the same word, and the
        // later write wins with an equal result.
        var candidates = types.Values.Select(t => (t, t.Name, t.Rules.Pattern));
        var match = PatternLiterals.Resolve(word, candidates);
        var literal = match == null ? null : new PatternLiteral(word, match);
        if (cacheable)
        {
            lock (words)
            {
                // Cleared wholesale rather than evicted one by one, which keeps the cache bounded
                // at 256 entries.
                if (words.Count >= MaxCachedWords)
                {
                    words.Clear();
                }
                words[word] = literal;
            }
        }
        return literal;
    }
}

/// <summary>
/// A bare word that a type's pattern matches, read as a value of that
/// type.
/// </summary>
internal sealed class PatternLiteral
{
    private readonly RefinedType type;

    // The checked value, kept when the type has a string root and no
    // string defaults apply, so the same word isn't checked twice.
    // Written once; a racing first pair of checks just both do the work.
    private volatile string checkedValue;

    internal string Word { get; }

    internal PatternLiteral(string word, RefinedType type)
    {
        Word = word;
        this.type = type;
    }

    internal object Convert(Interpreter interpreter)
    {
        // Caching is only sound without string defaults, since those could change what the same
        // word checks to.
        var pure = type.StaticStringRoot is { } root
            && TypeDefaults.For(root.Module, "string") == null;
        if (pure && checkedValue is { } proven)
        {
            return proven;
        }
        var checked_ = Shapes.Convert(interpreter, Word, TypeRef.Of(type), "The value", type.Closure, type.Module);
        if (pure && checked_ is string text)
        {
            checkedValue = text;
        }
        return checked_;
    }
}
