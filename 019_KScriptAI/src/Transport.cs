using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using KScript.Runtime;

namespace KScript.AI;

/// <summary>One block of a message: text, a tool call, a tool's result, or
/// anything else the model sent.</summary>
public sealed class AiBlock
{
    public AiBlockKind Kind { get; init; }

    /// <summary><see cref="AiBlockKind.Text"/> and
    /// <see cref="AiBlockKind.ToolResult"/>.</summary>
    public string? Text { get; init; }

    /// <summary><see cref="AiBlockKind.ToolUse"/>: the request's id, and the
    /// result's <c>tool_use_id</c>.</summary>
    public string? Id { get; init; }

    /// <summary><see cref="AiBlockKind.ToolUse"/>.</summary>
    public string? Name { get; init; }

    /// <summary>
    /// Only meaningful for ToolUse. It stays a default element when the reply had no input.
    /// </summary>
    public JsonElement Input { get; init; }

    /// <summary>
    /// Only meaningful for ToolResult, where it is sent as is_error.
    /// </summary>
    public bool IsError { get; init; }

    /// <summary><see cref="AiBlockKind.Other"/>: what the block was, kept
    /// verbatim so it can be sent back unchanged.</summary>
    public object? Raw { get; init; }

    public static AiBlock FromText(string text) =>
        new() { Kind = AiBlockKind.Text, Text = text };
}

public sealed class AiMessage
{
    public AiMessage(string role, IEnumerable<AiBlock> blocks)
    {
        Role = role;
        // Copied into a new list, so later changes to the source sequence do not reach the
        // message.
        Blocks = [.. blocks];
    }

    public string Role { get; }
    /// <summary>
    /// Kept mutable and list-shaped because WriteMessage indexes it and searches it with
    /// FindLastIndex.
    /// </summary>
    public List<AiBlock> Blocks { get; }

    /// <summary>The text parts, joined.</summary>
    public string Text =>
        string.Concat(Blocks.Where(b => b.Kind == AiBlockKind.Text).Select(b => b.Text));
}

/// <summary>A tool offered to a model, with the JSON Schema of its
/// parameters.</summary>
public sealed class AiTool
{
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// With both lists empty, the tool is still offered with an empty object schema.
    /// </summary>
    public Dictionary<string, JsonElement> Properties { get; init; } = [];
    public List<string> Required { get; init; } = [];

    /// <summary>Schema definitions the properties refer to, as JSON Schema
    /// carries them.</summary>
    public JsonElement? Defs { get; init; }

    /// <summary>The function that answers a call of this tool.</summary>
    internal ICallable Function { get; init; } = null!;
}

/// <summary>What is sent to a model: the whole conversation so far, and
/// what the model may use (PI_AGENT_CONTRACT.md §5.1).</summary>
public sealed class AiRequest
{
    /// <summary>The model to ask, by name (§2.1).</summary>
    public string? Model { get; init; }

    /// <summary>§4.2: omitted whenever it is null or blank, so no empty
    /// <c>system</c> field is ever put on the wire.</summary>
    public string? System { get; init; }
    /// <summary>
    /// Also quoted in the cut-off error, for example "16,000 tokens".
    /// </summary>
    public int MaxTokens { get; init; } = 16_000;
    /// <summary>
    /// Conversation.Ask appends to this list each round, so the same request grows with the
    /// exchange.
    /// </summary>
    public List<AiMessage> Messages { get; init; } = [];
    public List<AiTool> Tools { get; init; } = [];

    /// <summary>A JSON Schema to shape the answer to (§4.1). When set, the
    /// reply is parsed rather than returned as a string.</summary>
    public Dictionary<string, JsonElement>? Schema { get; init; }
}

/// <summary>What came back. <see cref="StopReason"/> says whether the model
/// has finished or wants tools run and asked again (§4.1).</summary>
public sealed class AiReply
{
    public List<AiBlock> Blocks { get; init; } = [];
    public string? StopReason { get; init; }
    public string? RefusalExplanation { get; init; }
}

/// <summary>The canned model a test copies from PI_AGENT_CONTRACT.md §8:
/// <c>let m = @fake_llm(['Reply 1', 'Reply 2'])</c>.</summary>
public sealed class FakeLanguageModel : ILanguageModel, IKObject
{
    /// <summary>
    /// Exactly one of replies and reply is set.
    /// </summary>
    private readonly List<object?>? replies;
    private readonly ICallable? reply;
    private readonly Interpreter interpreter;
    private readonly Scope scope;
    private readonly Module module;
    /// <summary>
    /// Index of the next canned reply. It only ever advances.
    /// </summary>
    private int next;
    private readonly List<object?> prompts = [];

    internal FakeLanguageModel(object? replies, CallContext call)
    {
        switch (Values.Unwrap(replies))
        {
            case List<object?> list:
                this.replies = list;
                break;
            case ICallable callable:
                reply = callable;
                break;
            default:
                throw call.Error(
                    $"@fake_llm() needs replies: a list of answers, or a function such as fn(prompt) => 'Yes', but got {Values.Describe(replies)}.",
                    "Argument");
        }
        interpreter = call.Interpreter;
        scope = call.Scope;
        module = call.Module;
    }

    public string TypeName => "fake_llm";
    public string ToText() => $"fake language model ({prompts.Count} prompts)";

    public AiReply Send(AiRequest request, CancellationToken cancellation)
    {
        // The prompt is the text of the last user message that has any.
        var prompt = request.Messages.LastOrDefault(m =>
            m.Role == "user" && m.Blocks.Any(b => b.Kind == AiBlockKind.Text))?.Text ?? string.Empty;
        // Recorded before answering, so the prompt that runs out of replies is still counted. With
        // 2 replies, the third ask reports 3 times.
        prompts.Add(prompt);

        object? content;
        if (reply is { } answer)
            content = interpreter.Call(answer, [prompt], null, scope, module);
        else if (next < replies!.Count)
            content = replies[next++];
        else
            throw new KScriptException(
                $"@fake_llm() was given {replies!.Count} {(replies.Count == 1 ? "reply" : "replies")}, but the script asked a model {prompts.Count} times. The last prompt was: {prompt}", "AI");

        // A map or list becomes compact JSON, so a schema-shaped answer parses back. Anything else
        // becomes its text.
        var text = Values.Unwrap(content) is Dictionary<string, object?> or List<object?>
            ? Values.ToJson(content, false)
            : Values.ToStr(content);

        // Always end_turn with text only, so Conversation returns after one round and never runs
        // tools.
        return new()
        {
            Blocks = [AiBlock.FromText(text)],
            StopReason = "end_turn",
        };
    }

    // It has methods only.
    public bool TryGetMember(string name, out object? value)
    {
        value = null;
        return false;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        switch (name)
        {
            case "prompts":
                // A copy, so the script cannot change the record.
                result = prompts.ToList();
                return true;
            case "count":
                // count takes no arguments and rejects any.
                if (call.Count > 0)
                    throw new KScriptException("->count() takes no arguments.", "Argument");
                result = (double)prompts.Count;
                return true;
            default:
                result = null;
                return false;
        }
    }
}
