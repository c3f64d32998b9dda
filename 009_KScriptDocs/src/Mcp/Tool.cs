using System.Text.Json.Nodes;

namespace KScript.Docs.Mcp;

/// <summary>
/// One MCP tool: its advertised shape (name / title / description / input schema, plus the
/// read-only flag) and its synchronous handler.
/// </summary>
public sealed record Tool(
    string Name,
    string Title,
    string Description,
    JsonObject InputSchema,
    Func<JsonObject, ToolResult> Run,
    bool ReadOnly = true
);
