using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Language.Analysis;

/// <summary>Applies project settings to semantic findings, turning them into diagnostics.</summary>
public static class LintRules
{
    /// <summary>
    /// The given list is edited in place and returned.
    /// </summary>
    public static List<Diagnostic> Apply(List<Diagnostic> diagnostics, ProjectConfig? config, string? path = null)
    {
        if (diagnostics.Count == 0) return diagnostics;
        // Without a config there is no project policy - and no "correct" location - so files like quick
        // scripts and generator output get the recommended defaults
        // rather than a severity that only exists inside someone's KScript.toml.
        if (config is null) (config, path) = (ProjectConfig.Recommended, null);
        if (path is not null && config.IsExcluded(path)) { diagnostics.Clear(); return diagnostics; }
        // The loop walks backwards so RemoveAt does not shift entries still to be visited.
        for (var i = diagnostics.Count - 1; i >= 0; i--)
        {
            var d = diagnostics[i];
            // Strict findings, and old spellings reported as errors, ignore project severity
            // settings.
            if (d.Strict || (d.Severity == DiagnosticSeverity.Error && OldSpellings.IsOldSpelling(d.Code))) continue;
            // Style rules are off unless the config names a severity, and other unconfigured codes
            // keep their own severity.
            var severity = config.SeverityFor(d.Code) ?? (Standards.IsStyleRule(d.Code) ? "off" : null);
            if (severity is null) continue;
            if (severity == "off") { diagnostics.RemoveAt(i); continue; }
            var overridden = ToSeverity(severity);
            if (overridden != d.Severity) diagnostics[i] = new(d.Span, overridden, d.Code, d.Message, d.Fixes);
        }
        return diagnostics;
    }

    /// <summary>
    /// Unrecognised names fall back to Hint.
    /// </summary>
    public static DiagnosticSeverity ToSeverity(string name) => name switch
    {
        "error" => DiagnosticSeverity.Error, "warning" => DiagnosticSeverity.Warning, "info" => DiagnosticSeverity.Information,
        _ => DiagnosticSeverity.Hint
    };
}
