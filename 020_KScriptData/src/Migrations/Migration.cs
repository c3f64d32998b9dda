using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.Data.Migrations;

// The per-direction steps a migration file defines, kept in order: `Up` applies the file, `Down`
// reverses it.
internal sealed class MigrationPlan
{
    public const string HostKey = "KScript.Data.Migration";
    public List<Step> Up { get; } = new();
    public List<Step>? Down { get; set; }
    /// <summary>
    /// While set, Add appends to Down, so Down must be assigned first or Add throws a
    /// NullReferenceException.
    /// </summary>
    internal bool InDown { get; set; }
    internal TableSpec? Table { get; set; }

    // Records a step in whichever direction is being planned.
    internal void Add(Step step) => (InDown ? Down! : Up).Add(step);
}

/// <summary>Field is the model name and column name joined by a dot.</summary>
public sealed record ModelColumn(string Field, string? FieldType, string? Type, IReadOnlyList<string>? Words = null);
