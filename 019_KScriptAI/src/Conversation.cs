using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using KScript.Runtime;
using KScript.Syntax;

namespace KScript.AI;

/// <summary>
/// Turns a single model exchange into the conversation the script holds: the
/// whole of PI_AGENT_CONTRACT.md §4 and §7, implemented once so that every
/// model — however it is reached — speaks it identically. The wire itself is
/// the model's business, so a reply tells whether the model has finished or
/// has called a tool (§3).
/// </summary>
internal static class Conversation
{
    // PI_AGENT_CONTRACT.md §9.3.
    internal const int MaxToolRounds = 25;

    public static object? Ask(
        ILanguageModel model, AiRequest request, Interpreter interpreter, Scope scope, Module module)
    {
        // Tools can run in rounds 0 to 24. A reply still calling tools in round 25 stops the loop,
        // so there are at most 26 sends.
        for (var round = 0; ; round++)
        {
            var reply = model.Send(request, interpreter.Options.Cancellation);
            var message = new AiMessage("assistant", reply.Blocks);

            // Both cases throw before the reply is appended, so the request is left as it was.
            switch (reply.StopReason)
            {
                case "refusal":
                    throw new KScriptException(
                        "The model declined to answer"
                            + (string.IsNullOrWhiteSpace(reply.RefusalExplanation)
                                ? "."
                                : $": {reply.RefusalExplanation}"), "AI");

                case "max_tokens":
                    // The conversation is not extended with a cut-off answer
                    // (§5). Asking again is how a longer one is asked for.
                    throw new KScriptException(
                        $"The answer was cut off after {request.MaxTokens:N0} tokens. Ask for a shorter answer, or raise max_tokens.", "AI");
            }

            // Appended before the finish check, so the request keeps the final answer as well.
            request.Messages.Add(message);

            // Kept in reply order. AiMessage copies the Select below when it is constructed, so
            // each tool runs once, in this order.
            var calls = reply.Blocks.Where(b => b.Kind == AiBlockKind.ToolUse).ToList();

            // A tool_use stop with no calls counts as finished. Calls under any other stop reason
            // are not run.
            if (reply.StopReason != "tool_use" || calls.Count == 0)
                // This was the last message (§7.4, §5.2).
                return request.Schema is null
                    ? message.Text.Trim()
                    : ParseStructured(message.Text);

            if (round >= MaxToolRounds)
                throw new KScriptException(
                    $"The model was still calling tools after {MaxToolRounds} rounds, so KScript stopped it.", "AI");

            // §7.4: the tools' results go back as the next user message,
            // in order.
            request.Messages.Add(new AiMessage(
                "user", calls.Select(c => RunTool(request, c, interpreter, scope, module))));
        }
    }

    /// <summary>§7, §7.5: exactly one response, to this call.</summary>
    private static AiBlock RunTool(
        AiRequest request, AiBlock call, Interpreter interpreter, Scope scope, Module module)
    {
        // An unknown name becomes an error result rather than an exception, so the model can
        // correct itself.
        var tool = request.Tools.FirstOrDefault(t => t.Name == call.Name);
        if (tool is null)
            return new()
            {
                Kind = AiBlockKind.ToolResult,
                Id = call.Id,
                Text = $"There is no tool called {call.Name}.",
                IsError = true,
            };

        try
        {
            var arguments = new Dictionary<string, object?>();
            // Arguments the tool does not declare are dropped. A non-object input means no
            // arguments at all.
            if (call.Input.ValueKind == JsonValueKind.Object)
                foreach (var property in call.Input.EnumerateObject())
                    if (tool.Properties.ContainsKey(property.Name))
                        arguments[property.Name] = Values.FromJson(property.Value);

            var result = interpreter.Call(tool.Function, [], arguments, scope, module);
            // A string result is sent as is, not JSON-quoted.
            var text = result is string s ? s : Values.ToJson(result, false);
            return new() { Kind = AiBlockKind.ToolResult, Id = call.Id, Text = text };
        }
        catch (KScriptException error)
        {
            // Only script errors go back to the model. Any other exception ends the whole request.
            return new()
            {
                Kind = AiBlockKind.ToolResult, Id = call.Id, Text = error.Message, IsError = true,
            };
        }
    }

    private static object? ParseStructured(string text)
    {
        try
        {
            return Values.ParseJson(text);
        }
        catch (KScriptException)
        {
            // This is what the API promises not to send; if it ever does, say so.
            throw new KScriptException(
                "The model's answer wasn't the JSON the schema asked for.", "AI");
        }
    }
}
