namespace KScript.Runtime.Timing;

/// <summary>What one timing row measures.</summary>
public enum TimingKind { Phase, Script, Function, Lambda, Method, Command, Element, Test, File, Request }

/// <summary>The export formats the timing session writes in.</summary>
public enum TimingFormat { Json, ChromeTrace, Speedscope }
