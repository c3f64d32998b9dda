namespace KScript.Syntax.Text;

/// <summary>Closeness of a spelled name to the names of things one means, for a message that offers a correction
/// instead of a bare, reasonless rejection: transposition-tolerant Damerau-Levenshtein distance (adjacent
/// letters swapped is the commonest miss, counted as one edit rather than two, the way plain Levenshtein would
/// charge for it).</summary>
public static class Spelling
{
    /// <summary>The closest candidate to the name by case-insensitive Damerau-Levenshtein distance,
    /// provided it is within a third of the name's length (at least 1, at most 3). A candidate spelled
    /// exactly like the name is skipped. Null where nothing is close enough.</summary>
    public static string? Closest(string name, IEnumerable<string> candidates)
    {
        if (string.IsNullOrEmpty(name) || candidates is null) return null;
        // 'ab' and 'panel' allow 1 edit, 'button' 2, 'visibility' 3, and no name more than 3.
        int tolerance = Math.Max(1, Math.Min(3, name.Length / 3));
        string target = name.ToLowerInvariant();
        string? best = null;
        int bestDistance = int.MaxValue;
        foreach (string candidate in candidates.Where(c => c is not null).Distinct(StringComparer.Ordinal))
        {
            // Only an exact ordinal match is skipped. A candidate differing only in case scores 0
            // and is offered.
            if (string.Equals(candidate, name, StringComparison.Ordinal)) continue;
            int distance = Distance(target, candidate.ToLowerInvariant());
            // The strict < keeps the first of equally close candidates.
            if (distance <= tolerance && distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>Damerau-Levenshtein: edits (substitution, insertion, deletion) with an adjacent transposition
    /// charged as one edit instead of two, the commonest miss a keyboard makes.</summary>
    public static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
        for (int j = 1; j <= b.Length; j++)
        {
            int cost = a[i - 1] == b[j - 1] ? 0 : 1;
            d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
            // Two swapped neighbours cost one edit: 'teh' to 'the' is 1.
            if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
        }
        return d[a.Length, b.Length];
    }
}
