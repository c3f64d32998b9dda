using System.Text.Json;

namespace KScript.AI;

/// <summary>A block of an assistant turn as the model returned it.</summary>
public enum AiBlockKind { Text, ToolUse, ToolResult, Other }

/// <summary>
/// The model's side of the conversation: it takes a request and returns the model's reply.
/// </summary>
public interface ILanguageModel
{
    /// <summary>
    /// Synchronous: the caller waits until the whole AiReply is returned.
    /// </summary>
    AiReply Send(AiRequest request, CancellationToken cancellation);
}
