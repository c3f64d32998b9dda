using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KScript.LanguageServer;

/// <summary>
/// The framing the language server and the debug adapter both speak over standard input and
/// output: each message is a <c>Content-Length</c> header, a blank line, then that many bytes of
/// UTF-8 JSON. Writes from several threads go out whole, one at a time.
/// </summary>
public sealed class JsonRpcConnection(Stream input, Stream output)
{
    private readonly object writing = new();

    /// <summary>
    /// The next message, or null at the end of input. A body that isn't JSON throws
    /// <see cref="JsonException"/>, after which reading can go on with the next message.
    /// </summary>
    public async Task<JsonObject?> ReadAsync(CancellationToken cancellation = default)
    {
        int? length = null;
        while (true)
        {
            var line = await ReadLineAsync(cancellation).ConfigureAwait(false);
            if (line is null) return null;
            // the blank line ends the headers; one with no length before it is skipped
            if (line.Length == 0)
            {
                if (length is not null) break;
                continue;
            }
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line[(colon + 1)..].Trim(), out var size))
            {
                length = size;
            }
        }
        var body = new byte[length.Value];
        var read = 0;
        while (read < body.Length)
        {
            var got = await input.ReadAsync(body.AsMemory(read), cancellation).ConfigureAwait(false);
            if (got == 0) return null;
            read += got;
        }
        return JsonNode.Parse(body) as JsonObject ?? throw new JsonException("A message must be a JSON object.");
    }

    /// <summary>A header line without its CR LF, read a byte at a time so the body stays in the stream; null at the end of input.</summary>
    private async Task<string?> ReadLineAsync(CancellationToken cancellation)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await input.ReadAsync(one, cancellation).ConfigureAwait(false) == 0)
                return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
            if (one[0] == '\n') break;
            if (one[0] != '\r') bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    /// <summary>Sends one message as it is.</summary>
    public void Write(JsonNode? message)
    {
        var body = Encoding.UTF8.GetBytes(message?.ToJsonString() ?? "null");
        var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
        lock (writing)
        {
            output.Write(header);
            output.Write(body);
            output.Flush();
        }
    }

    /// <summary>The answer to request <paramref name="id"/>.</summary>
    public void SendResponse(JsonNode id, JsonNode? result) =>
        Write(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = result?.DeepClone() });

    /// <summary>A request's failure; the id is null when the request couldn't be read.</summary>
    public void SendError(JsonNode? id, int code, string message) =>
        Write(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    /// <summary>A message that wants no answer.</summary>
    public void SendNotification(string method, JsonNode? parameters) =>
        Write(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters?.DeepClone() });
}
