namespace KScript.Language.Analysis {
    using System;
    using System.Linq;
    using System.Text;
    using KScript.Language.Rules;
    using KScript.Projects;
    using KScript.Syntax;

    /// <summary>What `kscript fix` rewrites.</summary>
    public static class Fixer {
        /// <summary>Fixes applied even though their rule is not in <see cref="Rules"/>: a rename
        /// (KS3002, KS3004), writing code in braces (KS3006) and a retired method (KS5003).</summary>
        private static bool IsRename(Diagnostic d) =>
            d.Code is "KS3002" or "KS3004" && d.Fixes[0].Title.StartsWith(RenameTitle, StringComparison.Ordinal)
            || d.Code == "KS3006" && d.Fixes[0].Title == CodeInBracesTitle
            || d.Code == "KS5003" && d.Message.Contains(RetiredMethodText, StringComparison.Ordinal);

        /// <summary>Title prefix of a rename fix.</summary>
        internal const string RenameTitle = "Rename to ";

        /// <summary>Message text of a diagnostic for a method that was removed.</summary>
        internal const string RetiredMethodText = "is no longer part of KScript";

        /// <summary>Title of the fix that writes code in braces.</summary>
        internal const string CodeInBracesTitle = "Write it in braces";

        /// <summary>Rules whose fixes <c>--fix</c> rewrites when none is explicitly named.</summary>
        public static readonly IReadOnlySet<string> Rules = new HashSet<string>(StringComparer.Ordinal)
            { "KS6006", "KS6009", "KS6010", "KS6011", "KS6012", "KS6014", "KS6018", "KS6019", "KS6020" };

        /// <summary>Rewrites <paramref name="text"/> until no fixable diagnostic remains, or for
        /// at most eight passes. Returns the new text and how many fixes were applied; every
        /// accepted fix is the analyzer's, verbatim.
        /// <paramref name="also"/> admits further diagnostics.</summary>
        public static (string Text, int Fixed) Apply(string text, string path, ProjectConfig config = null,
                                                     Func<Diagnostic, bool> also = null) {
            var total = 0;
            // One fix can expose another fixable diagnostic, so passes repeat. The cap of eight
            // stops fixes that never settle.
            for (var pass = 0; pass < 8; pass++) {
                // The text is analyzed afresh each pass because the previous pass's edits shifted
                // every offset.
                var diags = Analyzer.Analyze(text, path).Diagnostics.ToList();
                // A disabled rule's fix writes nothing — the diagnostic isn't there.
                LintRules.Apply(diags, config, path);
                var changes = new System.Collections.Generic.List<TextChange>();
                // In ascending order, the earlier diagnostic wins any overlap.
                foreach (var d in diags.OrderBy(d => d.Span.Start)) {
                    if (d.Fixes == null || d.Fixes.Count == 0) continue;
                    // IsRename reads Fixes[0], so it runs only after the emptiness check above. A
                    // diagnostic is admitted by rule, as a rename, or through `also`.
                    if (!Rules.Contains(d.Code) && !IsRename(d) && (also == null || !also(d))) continue;
                    // Only the first offered fix of a diagnostic is ever applied.
                    var fix = d.Fixes[0].Changes;
                    // Spans are half-open, so [2,5) and [5,7) do not overlap and both apply.
                    if (fix.Any(c => changes.Any(o =>
                            c.Span.Start < o.Span.End && o.Span.Start < c.Span.End)))
                        continue;                                      // overlapping edit: the next pass re-finds it
                    changes.AddRange(fix);
                    // Counts diagnostics, not individual text changes.
                    total++;
                }
                if (changes.Count == 0) break;
                var sb = new StringBuilder(text);
                // Edits run from the end so earlier offsets stay valid. Replacing [8,10) first
                // leaves [2,4) where it was.
                foreach (var change in changes.OrderByDescending(c => c.Span.Start)) {
                    sb.Remove(change.Span.Start, change.Span.Length);
                    sb.Insert(change.Span.Start, change.NewText);
                }
                text = sb.ToString();
            }
            return (text, total);
        }

        /// <summary>Applies the KS6012 field-access fixes (titles starting "Change to ." or
        /// "Change to $this.") until none remain, for at most four passes.</summary>
        public static string OwnFields(string text, string path) {
            // Same loop restricted to KS6012's own-field fixes, with no rule config, no count and
            // at most four passes.
            for (var pass = 0; pass < 4; pass++) {
                var changes = new System.Collections.Generic.List<TextChange>();
                foreach (var d in Analyzer.Analyze(text, path).Diagnostics.Where(d =>
                             d.Code == "KS6012" &&
                             d.Fixes is { Count: > 0 } &&
                             (d.Fixes[0].Title.StartsWith("Change to .", StringComparison.Ordinal) ||
                              d.Fixes[0].Title.StartsWith("Change to $this.", StringComparison.Ordinal))).OrderBy(d => d.Span.Start)) {
                    var fix = d.Fixes[0].Changes;
                    if (fix.Any(c => changes.Any(o =>
                            c.Span.Start < o.Span.End && o.Span.Start < c.Span.End)))
                        continue;
                    changes.AddRange(fix);
                }
                if (changes.Count == 0) break;
                var sb = new StringBuilder(text);
                foreach (var change in changes.OrderByDescending(c => c.Span.Start)) {
                    sb.Remove(change.Span.Start, change.Span.Length);
                    sb.Insert(change.Span.Start, change.NewText);
                }
                text = sb.ToString();
            }
            return text;
        }
    }
}
