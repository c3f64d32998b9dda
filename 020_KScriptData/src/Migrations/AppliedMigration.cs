// File: AppliedMigration.cs | Project: KScript.Data | Version: 0.61.2
namespace KScript.Data.Migrations;

// CONTRACT
// Description: Represents a single applied migration entry.
// Role: Carries the data of an already-applied migration.
internal sealed record AppliedMigration(
    long Id,
    string Name,
    int Batch,
    string RanAt);
