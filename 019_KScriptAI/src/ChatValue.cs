/*
 * Holds a chat session's message history and exposes it to scripts through member lookups and two
 * methods. The ask method adds the user's turn, passes the history to Conversation.Ask with the
 * session's model, system prompt, tools and token limit, and rolls the history back if the call
 * throws; reset empties it.
 */
using System.Linq;
using KScript.Runtime;

namespace KScript.AI;

/// <summary>A conversation session, built by the <c>chat</c> builtin. Holds the
/// running history; <c>.ask</c> sends it and appends the exchange.</summary>
public sealed class ChatValue : IKObject
{
    internal List<AiMessage> Messages { get; } = new();
    internal ChatValue(string? system, string? model, List<AiTool> tools, int maxTokens)
    {
        System = system;
        Model = model;
        Tools = tools;
        MaxTokens = maxTokens;
    }
    public string? System { get; }
    public string? Model { get; }
    internal List<AiTool> Tools { get; }
    internal int MaxTokens { get; }
    public string TypeName => "chat";
    /// <summary>
    /// Counts only user messages that contain a text block, so turns without text are not counted.
    /// </summary>
    public string ToText() => $"chat ({Messages.Count(m => m.Role == "user" && m.Blocks.Any(b => b.Kind == AiBlockKind.Text))} messages)";
    public bool TryGetMember(string name, out object? value)
    {
        value = name switch
        {
            "model" => Model,
            "system" => System,
            "history" => Messages.Where(m => m.Blocks.Any(b => b.Kind == AiBlockKind.Text) && m.Text.Trim().Length > 0)
                .Select(m => (object?)new Dictionary<string, object?> { ["role"] = m.Role, ["text"] = m.Text.Trim() }).ToList(),
            _ => null,
        };
        // A null member, such as an unset model, is reported as not found.
        return value is not null;
    }
    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        switch (name)
        {
            case "ask":
                var schema = call.Arg(1, "schema");
                var request = new AiRequest { Model = Model, System = System, Messages = Messages, Tools = Tools, Schema = schema is null ? null : Schemas.FromValue(schema, "->ask() schema"), MaxTokens = MaxTokens };
                var userCount = Messages.Count;
                Messages.Add(new AiMessage("user", [AiBlock.FromText(Values.ToStr(call.Need(0)))]));
                try { result = Conversation.Ask(AIPackage.ModelFor(call.Host), request, call.Interpreter, call.Scope, call.Module); }
                catch { Messages.RemoveRange(userCount, Messages.Count - userCount); throw; }
                return true;
            case "reset":
                Messages.Clear();
                // Returns the chat itself.
                result = this;
                return true;
            default: result = null; return false;
        }
    }
}
