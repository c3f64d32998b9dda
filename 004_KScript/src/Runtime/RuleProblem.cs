namespace KScript.Runtime;

/// <summary>A rule that a value breaks: the rule itself and the reason.</summary>
public readonly record struct RuleProblem(string Rule, string Message);
