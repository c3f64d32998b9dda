/*
 * Carries newline-delimited JSON over an IPv4 loopback TCP socket for scripts, wraps HTTP
 * responses as script values, and posts log entries in batches. Scripts call with_loopback_json,
 * which connects, runs the action and closes the connection. Inside the action, transaction takes
 * a per-connection semaphore and starts one deadline that covers waiting, every send and read, and
 * the action itself. Each stream operation checks that its transaction is still active. Any
 * failure or timeout disposes the whole connection. ResponseValue answers member and method
 * lookups by name, and HttpLogProvider sends pending entries as one JSON array when a batch fills
 * or on Flush.
 */
using KScript.Runtime;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace KScript.Net;

/// <summary>Newline-delimited JSON framing with a fixed protocol limit.</summary>
internal sealed class JsonLineFrames {
  /// <summary>
  /// The same limit is passed to Values.WriteJson when writing. On reading it counts only the bytes
  /// before the newline, so a 262144-byte object followed by its newline is still accepted.
  /// </summary>
  private const int MaxBytes = 256 * 1024;
  /// <summary>
  /// offset and available survive between Read calls, so bytes that arrive after one frame's
  /// newline are kept for the next frame; this is why one instance lives as long as its connection.
  /// </summary>
  private readonly byte[] buffer = new byte[8 * 1024];
  private int offset, available;

  internal static void Write(Stream stream, Dictionary<string, object?> value,
    CancellationToken cancellation) {
    // The frame is built in memory first so that the JSON and its newline go to the socket in a
    // single write.
    using var frame = new MemoryStream();
    Values.WriteJson(frame, value, false, MaxBytes);
    frame.WriteByte((byte)'\n');
    // GetBuffer can be longer than the data, so it is sliced to frame.Length.
    stream.WriteAsync(frame.GetBuffer().AsMemory(0, (int)frame.Length), cancellation)
      .AsTask().GetAwaiter().GetResult();
  }

  /// <summary>
  /// Refills the buffer only once it has been used up, copies bytes up to the next newline and
  /// keeps the rest. Example: with the 12 bytes {"a":1}\n{"b" buffered, the first call returns
  /// {"a":1} with offset 8. The next call copies the 4 bytes {"b" and then refills.
  /// </summary>
  internal JsonDocument Read(Stream stream, CancellationToken cancellation) {
    using var frame = new MemoryStream();
    while (true) {
      cancellation.ThrowIfCancellationRequested();
      if (offset == available) {
        available = stream.ReadAsync(buffer, cancellation).AsTask().GetAwaiter().GetResult();
        offset = 0;
        // A zero-byte read means the peer closed, and any partial frame already copied is
        // discarded.
        if (available == 0) throw new EndOfStreamException(
          "The local service disconnected before sending a complete frame.");
      }
      int newline = Array.IndexOf(buffer, (byte)'\n', offset, available - offset);
      int end = newline < 0 ? available : newline;
      int length = end - offset;
      // Checked before copying, so no more than the limit is ever buffered.
      if (frame.Length + length > MaxBytes) throw new InvalidDataException(
        "The incoming JSON frame exceeds 256 KiB.");
      frame.Write(buffer, offset, length);
      offset = end;
      if (newline >= 0) {
        // Steps past the newline. An empty line yields zero bytes, which JsonDocument.Parse
        // rejects with a JsonException.
        offset++;
        // The caller owns and must dispose the returned document.
        return JsonDocument.Parse(frame.GetBuffer().AsMemory(0, (int)frame.Length));
      }
    }
  }
}

/// <summary>A loopback socket used through one transaction at a time.</summary>
internal sealed partial class LoopbackJsonConnection : IKObject, IDisposable {
  private readonly TcpClient client = new(AddressFamily.InterNetwork);
  private readonly JsonLineFrames frames = new();
  /// <summary>
  /// Holds one count and is not reentrant, so transactions on this connection run one after
  /// another.
  /// </summary>
  private readonly SemaphoreSlim gate = new(1);
  private readonly TimeSpan timeout;
  /// <summary>
  /// 0 while open, 1 after the first Dispose.
  /// </summary>
  private int closed;
  /// <summary>
  /// Follows the async flow of the running action, so a transaction call made from inside another
  /// transaction's action is recognised.
  /// </summary>
  private readonly AsyncLocal<TransactionStream?> current = new();
  private LoopbackJsonConnection(TimeSpan timeout) => this.timeout = timeout;
  public string TypeName => "loopback_json_connection";
  public string ToText() => "local JSON Lines connection";
  /// <summary>
  /// Nothing is resolved here. The script-visible transaction method is registered by type name in
  /// Register.
  /// </summary>
  public bool TryGetMember(string name, out object? value) {
    value = null; return false;
  }
  public bool TryCallMethod(CallContext call, string name, out object? result) {
    result = null; return false;
  }

  internal static void Register(KScriptPackage.PackageBuilder p) {
    // The arguments are port (0), action (1) and an optional timeout (2) that defaults to 120
    // seconds.
    p.Command("with_loopback_json", "port: port, action: fn, timeout?: duration", "Connects to a JSON Lines service on IPv4 loopback, returns action(connection), and closes it. Each transaction has one timeout (2m by default).", "any", c => {
      var action = c.Fn(1); int port = c.Int(0);
      double seconds = c.Arg(2) is null ? 120 : Duration.Seconds(c.Arg(2), "timeout");
      // The negated comparison also rejects NaN. 4294967.294 seconds is 4294967294 ms, the largest
      // delay CancelAfter accepts.
      if (!(seconds > 0) || seconds > 4294967.294)
        throw c.Error("timeout must be a positive duration within the system timer range.", "Argument");
      // The connection is disposed once the action returns or throws, so a connection the action
      // returns is already closed.
      using var connection = Connect(port, TimeSpan.FromSeconds(seconds), c.Interpreter.Options.Cancellation);
      return c.Call(action, connection);
    });
    p.Method("loopback_json_connection", "transaction", "action: fn", "Gives action exclusive use of the connection and returns its result. If action throws, the connection closes.", "any", (target, c) => {
      var action = c.Fn(0);
      return ((LoopbackJsonConnection)target).Transaction(
        stream => c.Call(action, stream), c.Interpreter.Options.Cancellation);
    });
    p.Method("loopback_json_stream", "send", "frame: map", "Writes one newline-terminated UTF-8 JSON object (up to 256 KiB).", "null", (target, c) => {
      ((TransactionStream)target).Send(c.Map(0));
      return null;
    });
    p.Method("loopback_json_stream", "read", "", "Reads one UTF-8 JSON object (up to 256 KiB) within the active transaction's deadline.", "map", (target, _) => ((TransactionStream)target).Read());
    p.Examples(("@with_loopback_json",
      "@with_loopback_json(8765, fn(connection) => $connection->transaction(fn(stream) => $stream->read()))"));
    p.Examples(("loopback_json_connection->transaction",
      "@with_loopback_json(8765, fn(connection) => $connection->transaction(fn(stream) => $stream->read()))"),
      ("loopback_json_stream->send", "@with_loopback_json(8765, fn(connection) => $connection->transaction(fn(stream) => $stream->send({ command: 'ping' })))"),
      ("loopback_json_stream->read", "<let name=\"reply\" value=\"@with_loopback_json(8765, fn(connection) => $connection->transaction(fn(stream) => $stream->read()))\" />\n<echo>{ $reply.status }</echo>"));
  }

  internal static LoopbackJsonConnection Connect(int port, TimeSpan timeout,
    CancellationToken cancellation) {
    var connection = new LoopbackJsonConnection(timeout);
    try {
      using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
      // Connecting is allowed at most one second, or the whole timeout if that is shorter. A
      // 2-minute timeout gives 1 s, and 500 ms gives 500 ms.
      source.CancelAfter(timeout < TimeSpan.FromSeconds(1) ? timeout : TimeSpan.FromSeconds(1));
      connection.client.ConnectAsync(IPAddress.Loopback, port, source.Token).AsTask().GetAwaiter().GetResult();
      return connection;
    } catch (OperationCanceledException) {
      // If the caller's token was cancelled, OperationCanceledException propagates. Only the local
      // one-second limit becomes a Timeout error.
      connection.Dispose(); cancellation.ThrowIfCancellationRequested();
      throw new KScriptException("Connecting to the local JSON service timed out.", "Timeout");
    } catch (SocketException e) {
      connection.Dispose(); throw new KScriptException(
        $"Couldn't connect to the local JSON service: {e.Message}", "Network");
    }
  }

  internal object? Transaction(Func<TransactionStream, object?> action,
    CancellationToken cancellation) {
    CheckOpen();
    // Without this check a nested call would wait on the gate its own outer transaction holds
    // until the deadline passed.
    if (current.Value?.Active == true) throw new KScriptException(
      "A transaction cannot start another transaction on the same connection.", "Argument");
    using var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
    // A single deadline covers waiting for the gate, the action and every send and read it makes.
    source.CancelAfter(timeout);
    long started = System.Diagnostics.Stopwatch.GetTimestamp();
    try {
      gate.Wait(source.Token);
      try {
        // Checked again because the connection may have been closed while this call waited for the
        // gate.
        CheckOpen();
        var stream = new TransactionStream(this, cancellation, source.Token);
        current.Value = stream;
        try {
          var result = action(stream);
          // The elapsed-time check catches an overrun even if the action did no I/O and the timer
          // has not yet cancelled the token.
          source.Token.ThrowIfCancellationRequested();
          if (System.Diagnostics.Stopwatch.GetElapsedTime(started) >= timeout) throw TimedOut();
          return result;
        } catch {
          // Any failure in the action, including a script error, disposes the connection and not
          // just this transaction.
          Dispose(); throw;
        } finally {
          // Runs on every exit, so the stream refuses later use and a new transaction can start in
          // this flow.
          stream.End(); current.Value = null;
        }
      } finally { gate.Release(); }
    } catch (OperationCanceledException) when (source.IsCancellationRequested && !cancellation.IsCancellationRequested) {
      throw TimedOut();
    }
  }

  private static KScriptException TimedOut() => new("The local JSON transaction timed out.",
    "Timeout");
  /// <summary>
  /// Marks the error with code not_connected so scripts can tell a lost connection from other
  /// Network errors.
  /// </summary>
  private static KScriptException Disconnected(string message) => new(message, "Network") {
    Fields = { ["code"] = "not_connected" } };
  private void CheckOpen() {
    if (Volatile.Read(ref closed) != 0) throw Disconnected("The local JSON connection is closed.");
  }

  public void Dispose() {
    // Exchange makes Dispose idempotent across threads: only the first call disposes the socket.
    if (Interlocked.Exchange(ref closed, 1) == 0) client.Dispose();
  }

  internal sealed partial class TransactionStream : IKObject {
    /// <summary>
    /// Guards active and operations together, so End and the start of an operation cannot
    /// interleave.
    /// </summary>
    private readonly object lifetime = new();
    /// <summary>
    /// Separate semaphores allow one read and one write to run at once, but never two of the same
    /// kind.
    /// </summary>
    private readonly SemaphoreSlim readers = new(1);
    private readonly SemaphoreSlim writers = new(1);
    private LoopbackJsonConnection owner;
    private CancellationToken userCancellation, deadline;
    /// <summary>
    /// operations counts socket operations in flight; active starts at 1 and End sets it to 0.
    /// </summary>
    private int operations, active = 1;
    public TransactionStream(LoopbackJsonConnection owner, CancellationToken cancellation,
      CancellationToken deadline) {
      this.owner = owner; userCancellation = cancellation; this.deadline = deadline;
    }
    internal bool Active => Volatile.Read(ref active) != 0;
    internal void End() {
      lock (lifetime) {
        Volatile.Write(ref active, 0);
        // An operation still running after the action returned, for example from a task it
        // started, is stopped by closing the socket under it.
        if (operations != 0) owner.Dispose();
      }
    }
    public string TypeName => "loopback_json_stream";
    public string ToText() => "local JSON transaction stream";
    public bool TryGetMember(string name, out object? value) {
      value = null; return false;
    }
    public bool TryCallMethod(CallContext call, string name, out object? result) {
      result = null; return false;
    }
    /// <summary>One read or write on the socket: one at a time each way, only while the transaction is active, within
    /// its deadline. A failure part-way closes the connection, since it may leave half a frame on the socket.</summary>
    private object? Use(SemaphoreSlim gate, Func<Stream, object?> work) {
      lock (lifetime) {
        if (!Active) throw new KScriptException("The transaction has ended: use the stream only inside its action.", "Argument");
        // Counted under the lock before the socket is touched, so End can see the operation.
        operations++;
      }
      try {
        gate.Wait(deadline);
        try { return work(owner.client.GetStream()); }
        finally { gate.Release(); }
      } catch (OperationCanceledException) when (!userCancellation.IsCancellationRequested) {
        owner.Dispose(); throw TimedOut();
      } catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException or SocketException) {
        owner.Dispose(); throw Disconnected(e.Message);
      } catch (Exception e) when (e is InvalidDataException or JsonException) {
        owner.Dispose(); throw new KScriptException(e.Message, "Format");
      } finally {
        // Runs even when waiting on the semaphore fails, which keeps the count balanced.
        lock (lifetime) operations--;
      }
    }
    internal void Send(Dictionary<string, object?> frame) => Use(writers, stream => {
      JsonLineFrames.Write(stream, frame, deadline); return null;
    });
    internal object? Read() => Use(readers, stream => {
      // The frame buffer belongs to the connection, so bytes left over from one transaction are
      // read by the next.
      using var json = owner.frames.Read(stream, deadline);
      // Arrays and scalars raise InvalidDataException, which Use turns into a Format error.
      if (json.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected a JSON object.");
      return Values.FromJson(json.RootElement);
    });
  }
}

public sealed class ResponseValue : IKObject, IConvertibleText {
  /// <summary>
  /// Each entry is a name, a type and a description. The names match the members that TryGetMember
  /// answers.
  /// </summary>
  internal static readonly (string, string, string)[] Fields = { ("status", "number",
    "The HTTP status code, such as 200 or 404."), ("reason", "string", "The status text, such as OK or Not Found."),
    ("is_ok", "bool", "True when the status is 2xx."),
    ("url", "string", "The address that was fetched."), ("text", "string", "The body as text."),
    ("bytes", "base64", "The bytes of the response body, held as a base64 value."),
    ("headers", "map", "The response headers as a map. A header sent more than once, such as Set-Cookie, is a list of its values."),
    ("cookies", "map", "The cookies the response sets (its Set-Cookie headers), as a map of names to values: $reply.cookies.session.") };
  /// <summary>
  /// Each entry is a method name, its parameters, a description and a return type, matching
  /// TryCallMethod.
  /// </summary>
  internal static readonly (string, string, string, string)[] Methods = { ("header", "name",
    "One response header (or null). For a header sent more than once, such as Set-Cookie, the first; .headers has them all.",
    "string"), ("check", "",
    "Throws a Network error unless the status is 2xx; otherwise returns the response.",
    "response") };
  public ResponseValue(string url, int status, string reason, string body,
    Dictionary<string, object?> headers, byte[]? bytes = null) {
    Url = url; Status = status; Reason = reason; Body = body; Bytes = bytes; Headers = headers;
  }
  public string Url { get; }
  string IConvertibleText.Text => Body;
  string IConvertibleText.Described => "The response from " + Url;
  public int Status { get; }
  public string Reason { get; }
  public string Body { get; }
  private byte[]? Bytes { get; }
  /// <summary>
  /// The stored raw bytes if there are any; otherwise Body encoded as UTF-8.
  /// </summary>
  internal byte[] BinaryBody => Bytes ?? Encoding.UTF8.GetBytes(Body ?? string.Empty);
  public Dictionary<string, object?> Headers { get; }
  public bool Ok => Status >= 200 && Status < 300;
  public string TypeName => "response";
  public string ToText() => Body;

  public bool TryGetMember(string name, out object? value) {
    // status is given as a double. An unknown name yields null, so false is returned. bytes is
    // re-encoded on every access.
    value = name switch {
      "status" => (double)Status,
      "reason" => Reason,
      "is_ok" => Ok,
      "url" => Url,
      "headers" => Headers,
      "cookies" => Cookies(),
      "text" => Body,
      "bytes" => Base64Type.EncodeBytes(BinaryBody),
      _ => null
    };
    return value is not null;
  }

  public bool TryCallMethod(CallContext call, string name, out object? result) {
    switch (name) {
      case "header":
        var key = call.Str(0);
        // The lookup ignores case and takes the first matching key. A missing header gives null
        // but still returns true.
        result = Headers.FirstOrDefault(kv =>
          string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        // A repeated header gives its first value, or null if its list is empty.
        if (Values.Unwrap(result) is List<object?> values) result = values.FirstOrDefault();
        return true;
      case "check":
        if (!Ok)
          throw new KScriptException(
            $"{Url} answered {Status} {Reason}.", "Network") { Fields = {
              ["status"] = (double)Status
            } };
        result = this;
        return true;
      default:
        result = null;
        return false;
    }
  }

  private Dictionary<string, object?> Cookies() {
    var result = new Dictionary<string, object?>(StringComparer.Ordinal);
    var entry = Headers.FirstOrDefault(kv =>
      string.Equals(kv.Key, "Set-Cookie", StringComparison.OrdinalIgnoreCase));
    // Set-Cookie may be stored as a list, a single value or not at all. Each case becomes a
    // sequence of zero or more values.
    var values = (Values.Unwrap(entry.Value) as List<object?>) ??
      (Values.Unwrap(entry.Value) is null ? Enumerable.Empty<object?>() :
        new object?[] { Values.Unwrap(entry.Value) });
    foreach (var raw in values) {
      // Only the name=value part before the first ';' is kept. "session=abc; Path=/" becomes
      // session → abc.
      var cookie = Values.ToStr(raw).Split(';')[0];
      int eq = cookie.IndexOf('=');
      // Entries with no '=' or an empty name are skipped, and a later cookie with the same name
      // replaces an earlier one.
      if (eq > 0) result[cookie[..eq].Trim()] = cookie[(eq + 1)..].Trim();
    }
    return result;
  }

  internal static void AddHeader(Dictionary<string, object?> headers,
    string name, IEnumerable<string> values) {
    var list = values.ToList();
    // Set-Cookie values are kept apart because a cookie can itself contain ", ". New values are
    // appended after any stored under the same key.
    if (string.Equals(name, "Set-Cookie", StringComparison.OrdinalIgnoreCase)) {
      if (headers.TryGetValue(name, out object? existing))
        list.InsertRange(0, (Values.Unwrap(existing) as List<object?>)
          ?.Select(Values.ToStr) ?? new[] { Values.ToStr(existing) });
      // One value is stored as a string and several as a list. Existing "a=1" plus new "b=2" gives
      // ["a=1", "b=2"].
      headers[name] = list.Count == 1 ? list[0] : list.Select(v => (object?)v).ToList();
      return;
    }
    // Other headers are joined and replace any earlier entry: ["gzip", "br"] becomes "gzip, br".
    headers[name] = string.Join(", ", list);
  }
}

/// Ships log entries as one JSON array per POST.
public sealed class HttpLogProvider : ILogProvider {
  private readonly HttpClient client;
  private readonly Uri url;
  private readonly Dictionary<string, string> headers = new();
  private readonly int batch;
  /// <summary>
  /// Entries are held as JSON text so that Flush can join them into an array without serialising
  /// again.
  /// </summary>
  private readonly List<string> pending = new();

  public HttpLogProvider(LogProviderContext c, HttpClient client) {
    this.client = client;
    var raw = c.Need("url");
    if (!Uri.TryCreate(raw, UriKind.Absolute, out url) || url.Scheme is not "http" and not "https")
      throw new KScriptException($"{c.Where}: url should be an http or https address, but is '{raw}'.", "Config");
    if (c.Get("headers") is { } hs) {
      if (hs is not Dictionary<string, object?> m)
        throw new KScriptException($"{c.Where}: headers should be a map, such as {{ Authorization: 'Bearer ...' }}.", "Config");
      foreach (var kv in m) headers[kv.Key] = Values.ToStr(kv.Value);
    }
    // A fractional batch is truncated by the cast, so 2.7 becomes 2, while 0.5 fails the check
    // first.
    var b = c.Get("batch") is { } bv ? Values.ToNumber(bv, c.Where + " batch") : 20;
    if (b < 1) throw new KScriptException($"{c.Where}: batch should be 1 or more.", "Config");
    batch = (int)b;
  }

  public void Write(LogEntry entry) {
    bool full;
    lock (pending) { pending.Add(entry.ToJson()); full = pending.Count >= batch; }
    // Flush runs outside the lock, so other writers are not held up by the HTTP request. A second
    // flush that finds nothing pending returns at once.
    if (full) Flush();
  }

  public void Flush() {
    string body;
    // The batch is taken and cleared under the lock, so entries written during the POST go into
    // the next batch. Entries taken here are not put back if the POST fails.
    lock (pending) {
      if (pending.Count == 0) return;
      body = "[" + string.Join(",", pending) + "]";
      pending.Clear();
    }
    using var message = new HttpRequestMessage(HttpMethod.Post, url) {
      Content = new StringContent(body, Encoding.UTF8, "application/json")
    };
    // Names that belong on content, such as Content-Type, are refused here: the call returns false
    // and the header is not sent.
    foreach (var h in headers) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
    // Each flush is limited to 30 seconds, separately from any timeout set on the shared client.
    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    using var reply = client.Send(message, cts.Token);
    // A response outside 2xx raises an Http error with the status code and reason.
    if (!reply.IsSuccessStatusCode)
      throw new KScriptException($"{url} answered {(int)reply.StatusCode} {reply.ReasonPhrase}.", "Http");
  }
}
