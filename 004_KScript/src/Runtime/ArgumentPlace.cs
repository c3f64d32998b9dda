namespace KScript.Runtime;

/// <summary>An argument's name, its position, and whether it was given by name.</summary>
internal sealed record ArgumentPlace(string Name, int Position, bool AtName = false);
