using System.Linq;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Language.Analysis;

/// <summary>The engine's door onto the editor's judgment: <c>@strict</c> files get the
/// type checker's warnings when they're loaded, not only in the editor. Install once, at
/// startup.</summary>
public static class StrictChecker
{
    /// <summary>Hands <see cref="Check"/> to the runtime as its strict checker.</summary>
    public static void Install()
    {
        // This is a plain assignment, so a later assignment replaces this checker.
        StrictTypes.Checker = Check;
    }

    public static IReadOnlyList<StrictProblem> Check(string path, string text)
    {
        var analysis = Analyzer.Analyze(text, path);
        // A file without strict mode yields an empty list, whatever its diagnostics.
        if (!analysis.IsStrict) return Array.Empty<StrictProblem>();
        // Only strict-flagged warnings are reported, never errors or hints, in order of their
        // start offset.
        return analysis.Diagnostics
            .Where(d => d.Strict && d.Severity == DiagnosticSeverity.Warning)
            .OrderBy(d => d.Span.Start)
            .Select(d => new StrictProblem(d.Span.Start, d.Code, d.Message))
            .ToList();
    }
}
