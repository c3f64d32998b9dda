/*
 * Numeric error codes for JSON-RPC error responses, with the values the language server protocol
 * gives them.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KScript.LanguageServer;

public static class ErrorCodes
{
    public const int ParseError = -32700;
    public const int InvalidRequest = -32600;
    public const int MethodNotFound = -32601;
    public const int InvalidParams = -32602;
    public const int InternalError = -32603;
    /// <summary>
    /// From here down the codes belong to the language server protocol, not to JSON-RPC's own
    /// -32700 to -32603 set.
    /// </summary>
    public const int ServerNotInitialized = -32002;
    public const int RequestFailed = -32803;
    public const int RequestCancelled = -32800;
    public const int ContentModified = -32801;
}
