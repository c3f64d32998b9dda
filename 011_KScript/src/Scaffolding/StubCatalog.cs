namespace KScript.Scaffolding;

/// <summary>
///     A thing <c>kscript make</c> can scaffold: a built-in artefact type (<c>view</c>,
///     <c>query</c>, …) or a custom template file. (T060)
/// </summary>
public sealed class StubInfo
{
    /// <summary>'view', 'query', 'context', 'script', or the name of a custom template.</summary>
    public required string Type { get; init; }

    public required string Description { get; init; }

    /// <summary>Absolute path to the template file, or <c>null</c> for a built-in generator.</summary>
    public string? FilePath { get; init; }

    /// <summary>True for the built-in generators; false for templates.</summary>
    public bool BuiltIn => FilePath is null;

    /// <summary>Whether a built-in's own location is outside <c>&lt;root&gt;/src/</c>.</summary>
    public bool OverridesBuiltIn { get; init; }

    /// <summary>Filter category (1a): 'artifact', 'middleware', 'sample', 'project', ….</summary>
    public string? Category { get; init; }

    /// <summary>Optional hint of what each positional <c>{{var}}</c> means.</summary>
    public string? Usage { get; init; }

    /// <summary>Per-template flags from the <c>@kscript-options</c> header — the self-documenting
    ///     form of the <see cref="Usage"/> positional hint (1a).</summary>
    public IReadOnlyList<StubOption> Options { get; init; } = Array.Empty<StubOption>();

    /// <summary>Plain <c>kscript make …</c> invocations showing the template's canonical use,
    ///     one per <c>@kscript-example</c> header line (1a). Example-only — never rendered.</summary>
    public IReadOnlyList<string> Examples { get; init; } = Array.Empty<string>();

    /// <summary>Custom templates only — the file name, so an alternate cascade layer's file can
    ///     overlay this one and keep the same type name (1b MV2).</summary>
    internal string? FileName { get; init; }

    /// <summary>Custom templates only — the layer this came from: 'project', 'shared', or
    ///     'package:&lt;owner/repo&gt;'.</summary>
    internal string? Source { get; init; }
}

/// <summary>One documented flag of a template (1a) — a key-value pair the template reads at
///     render time, e.g. <c>Method=POST</c>. Documentation only: NOT validation (any
///     <c>NAME=VALUE</c> is accepted regardless) and NOT a UI form.</summary>
public sealed record StubOption(string Name, string Description);

/// <summary>What to scaffold. (T060)</summary>
public sealed class MakeRequest
{
    /// <summary>
    /// Relative by default, so the target project is taken from the current working directory.
    /// </summary>
    public string Root { get; set; } = ".";

    /// <summary>Template type (case-insensitive): 'view', 'query', 'context', 'script', or a template name.</summary>
    public string? Type { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Keys are matched ignoring case, so "method=POST" and "Method=GET" name one option and the
    /// later one wins. Assigning a new dictionary through the setter drops this unless it uses the
    /// same comparer.
    /// </summary>
    public Dictionary<string, string> Options { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Allows replacing a file that already exists; the outcome is reported back through
    /// MakeResult.Overwrote.
    /// </summary>
    public bool Force { get; set; }

    /// <summary>
    /// Preview only. Because Rendering stays false on this path, a view or query preview shows the
    /// placeholder content rather than the design-system output.
    /// </summary>
    public bool DryRun { get; set; }

    /// <summary>Internal: true when producing real output (write/stdout), not a --dry-run preview.
    ///     View/query rendering uses the design system, which only fires then — dry-run never
    ///     writes view files, so previewing prints the placeholder (via
    ///     <see cref="MakeService.PlanPageModel"/>).</summary>
    internal bool Rendering { get; set; }

    /// <summary>Internal: the already-planned (real) model forwarded by
    ///     <see cref="MakeService.Plan"/> for a <see cref="Rendering"/> run — re-planning
    ///     here would run every view provider Plan twice per render (each parses/mutates
    ///     the same DseView AST). Cleared before rendering so it never serializes into
    ///     the model. The standalone <c>kscript view</c> path leaves this null →
    ///     <see cref="MakeService.Rerender"/> plans itself once.</summary>
    internal MakeResult? PlannedModel { get; set; }

    /// <summary>Write the result here (which dir it lands in is decided by its extension), or
    ///     stdout when omitted. <c>Make</c> never writes this path itself.</summary>
    public string? To { get; set; }
}

/// <summary>The plan for one artefact, whether previewing (--dry-run) or after writing.
///     Doubles as the JSON model for templates; the content is in it, so editing a template
///     changes the next plan with no code change.</summary>
public sealed class MakeResult
{
    /// <summary>
    /// Path relative to Root, kept next to FullPath so messages can show the short form while
    /// writes use the absolute one.
    /// </summary>
    public required string RelativePath { get; init; }
    public required string FullPath { get; init; }
    /// <summary>
    /// Full generated text. It is also part of the JSON model handed to templates, so it should
    /// stay serializable.
    /// </summary>
    public required string Content { get; init; }

    /// <summary>Where it fits (e.g. 'src/ is delivered to the browser'). Neutral, not a prescription.</summary>
    public string? Hint { get; init; }

    public StubInfo? Template { get; init; }
    public bool Overwrote { get; init; }
}
