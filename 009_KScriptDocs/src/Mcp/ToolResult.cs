namespace KScript.Docs.Mcp;

/// <summary>The result of a tool invocation: text content plus a flag for in-band errors.</summary>
public sealed record ToolResult(string Text, bool IsError = false);
