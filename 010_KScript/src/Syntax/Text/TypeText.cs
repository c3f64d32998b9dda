namespace KScript.Syntax.Text;

///<summary>
///A declared type read from text: its head, the brackets after it, and an optional trailing <c>?</c>.
///</summary>
public sealed class TypeText
{
    private TypeText(string text, string head, IReadOnlyList<string> suffixes, bool optional)
    { Text = text; Head = head; Suffixes = suffixes; Optional = optional; }

    /// <summary>
    /// The trimmed input.
    /// </summary>
    public string Text { get; }
    ///<summary>The head: an identifier, a quoted key, or a parenthesized group.</summary>
    public string Head { get; }
    ///<summary>Brackets after the head in order from the head out: <c>[]</c> or the <c>(…)</c> literal text.</summary>
    public IReadOnlyList<string> Suffixes { get; }
    ///<summary>Ends in <c>?</c>: the null value belongs to it.</summary>
    public bool Optional { get; }

    public int ListDepth => Suffixes.Count(static s => s == "[]");
    public bool IsGroup => Head.Length > 1 && Head[0] == '(';
    ///<summary>The inside of the last <c>(…)</c> bracket, trimmed, or null when there is none.</summary>
    public string? ArgsText
    {
        get
        {
            // Each "(…)" suffix keeps its parentheses, which are removed below.
            var last = Suffixes.LastOrDefault(static s => s != "[]");
            return last is null ? null : last[1..^1].Trim();
        }
    }

    ///<summary>Splits a type into head, brackets after it, and a trailing <c>?</c>, or returns null.</summary>
    public static TypeText? Read(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        var headEnd = HeadEnd(t, 0, t.Length);
        // 0 means no head was read; -1 means an unterminated group.
        if (headEnd <= 0) return null;
        var suffixes = new List<string>();
        var at = headEnd;
        bool optional;
        int p;
        while (true)
        {
            p = SkipSpaces(t, at);
            // "[]" must be written without a space inside it, but spaces may come before it or
            // before "(".
            if (p + 1 < t.Length && t[p] == '[' && t[p + 1] == ']') { suffixes.Add("[]"); at = p + 2; continue; }
            if (p >= t.Length || t[p] != '(') break;
            var close = TopLevel.MatchingClose(t, p);
            if (close < 0) return null;
            suffixes.Add(t[p..(close + 1)]);
            at = close + 1;
        }
        // Example: "list[] (3)?" gives the head "list", the suffixes "[]" and "(3)", and Optional
        // set.
        if (p < t.Length && t[p] == '?') { optional = true; at = p + 1; } else optional = false;
        // Any other trailing text makes the whole type unreadable.
        if (SkipSpaces(t, at) != t.Length) return null;
        return new TypeText(t, t[..headEnd], suffixes, optional);
    }

    ///<summary>The end of the type, a union of members, starting at <paramref name="start"/>, or -1.</summary>
    public static int End(string text, int start, int limit)
    {
        var after = MemberEnd(text, start, limit);
        if (after <= start) return after;
        while (true)
        {
            var union = SkipSpaces(text, after, limit);
            // "|>" and "||" are not union bars, so the type ends before them.
            if (union >= limit || text[union] != '|' || (union + 1 < limit && text[union + 1] is '>' or '|')) return after;
            var memberStart = SkipSpaces(text, union + 1, limit);
            var next = MemberEnd(text, memberStart, limit);
            // One unterminated member makes the whole union -1.
            if (next < 0) return -1;
            // A '|' with no member after it is left out of the type.
            if (next == memberStart) return after;
            after = next;
        }
    }

    ///<summary>The end of one union member, or -1 for an unterminated bracket or literal.</summary>
    public static int MemberEnd(string text, int start, int limit)
    {
        var after = HeadEnd(text, start, limit);
        // A quoted literal member takes no brackets and no "?".
        if (after <= start || text[start] is '"' or '\'') return after;
        while (after < limit)
        {
            if (text[after] == '[' && after + 1 < limit && text[after + 1] == ']') { after += 2; continue; }
            var open = SkipSpaces(text, after, limit);
            if (open >= limit || text[open] != '(') break;
            // An argument list may not span lines.
            var close = TopLevel.MatchingClose(text, open, withinLine: true);
            if (close < 0 || close >= limit) return -1;
            after = close + 1;
        }
        // Here '?' must follow directly, while Read allows spaces before it.
        return after < limit && text[after] == '?' ? after + 1 : after;
    }

    private static int HeadEnd(string text, int start, int limit)
    {
        var i = start;
        if (i >= limit) return i;
        if (text[i] is '"' or '\'')
        {
            // A quoted head has no escapes: the next matching quote closes it.
            var close = text.IndexOf(text[i], i + 1);
            var line = text.IndexOf('\n', i);
            // Returns i, meaning no progress, when there is no close, the close is past the limit,
            // or a line end comes first.
            return close <= i || close >= limit || line >= 0 && close >= line ? i : close + 1;
        }
        if (text[i] == '(')
        {
            var close = TopLevel.MatchingClose(text, i, withinLine: true);
            return close >= 0 && close < limit ? close + 1 : -1;
        }
        while (i < limit && (Lexer.IsIdentChar(text[i]) || text[i] == '.')) i++;
        // A char that cannot start a head also gives start, meaning no progress.
        return i;
    }

    private static int SkipSpaces(string text, int p, int limit = -1)
    {
        if (limit < 0) limit = text.Length;
        while (p < limit && text[p] is '\t' or ' ') p++;
        return p;
    }

    ///<summary>A union's members in source order; a single type is a union of one.</summary>
    public static List<string> Members(string? text)
    {
        // '|' inside brackets or quotes does not split. Empty text gives one empty member.
        return TopLevel.Split((text ?? string.Empty).Trim(), '|').Select(static m => m.Trim()).ToList();
    }

    ///<summary>True when the text is more than one type joined with <c>|</c>.</summary>
    public static bool IsUnion(string? text) => Members(text).Count > 1;

    ///<summary>The text with a trailing <c>?</c> and its whitespace removed.</summary>
    public static string WithoutOptional(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        return t.EndsWith('?') ? t[..^1].TrimEnd() : t;
    }

    ///<summary>The text with its length or item-set brackets removed, the head and any <c>[]</c> kept.</summary>
    public static string WithoutArguments(string? text)
    {
        var type = Read(text);
        // The text is returned as given, untrimmed, when it is unreadable, a group, or has no
        // argument bracket.
        if (type is null || type.IsGroup || !type.Suffixes.Any(static s => s != "[]")) return text!;
        // All "[]" are gathered after the head, so "a[](2)[]" becomes "a[][]".
        return type.Head + string.Concat(Enumerable.Repeat("[]", type.ListDepth)) + (type.Optional ? "?" : string.Empty);
    }

    ///<summary>The head of the type; for anything else the text without its trailing <c>?</c> and <c>[]</c>.</summary>
    public static string Bare(string? text)
    {
        var type = Read(text);
        // A group or unreadable text falls back to stripping its text.
        if (type is not null && !type.IsGroup) return type.Head;
        var t = WithoutOptional(text);
        while (t.EndsWith("[]", StringComparison.Ordinal)) t = t[..^2].TrimEnd();
        return t;
    }

    ///<summary>True when the type has a <c>[]</c> bracket, or, when it cannot be read, its text ends in one.</summary>
    public static bool IsList(string? text)
        => Read(text) is { } type ? type.ListDepth > 0 : WithoutOptional(text).EndsWith("[]", StringComparison.Ordinal);

    ///<summary>The item's text when the top level of <paramref name="text"/> is a list, else null.</summary>
    public static string? ItemOf(string? text)
    {
        var t = WithoutOptional(text);
        // Only one level is removed: "int[][]" gives "int[]".
        return t.EndsWith("[]", StringComparison.Ordinal) ? t[..^2].TrimEnd() : null;
    }

    ///<summary>The item named by <c>of:</c> in a <c>set(…)</c> type, or null for anything else.</summary>
    public static string? SetItem(string? text)
    {
        var type = Read(WithoutOptional(text));
        // The type must have exactly one suffix, so "set(of: int)[]" gives null.
        return type is { IsGroup: false, Head: "set", Suffixes: [{ } inside] } && inside != "[]"
            ? SetItemInside(inside[1..^1]) : null;
    }

    ///<summary>What <c>of:</c> the argument list of a <c>set(…)</c> names, or null when the list carries none.</summary>
    public static string? SetItemInside(string? inside)
    {
        var trimmed = (inside ?? string.Empty).Trim();
        if (!trimmed.StartsWith("of", StringComparison.Ordinal)) return null;
        trimmed = trimmed[2..].TrimStart();
        // Example: "offset: x" passes the "of" check but fails here, so it gives null.
        if (!trimmed.StartsWith(":", StringComparison.Ordinal)) return null;
        trimmed = trimmed[1..].Trim();
        return trimmed.Length > 0 ? trimmed : null;
    }
}

/// <summary>TypeText's readers, called on a type's text: declared.WithoutOptional().Members().</summary>
public static class TypeTextCalls
{
    public static string WithoutOptional(this string? text) => TypeText.WithoutOptional(text);
    public static List<string> Members(this string? text) => TypeText.Members(text);
    public static string WithoutArguments(this string? text) => TypeText.WithoutArguments(text);
    public static bool IsList(this string? text) => TypeText.IsList(text);
}
