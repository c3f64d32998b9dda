namespace KScript.Debugging;

/// <summary>One row of the Variables view.</summary>
public sealed record DebugVariable(string Name, string Value, string Type, int Reference);
