using System.Collections;
using System.Linq;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>The error types the interpreter declares, each extending the built-in <c>Error</c>,
/// and the lookup of error types by name, where a script's own declarations come first.</summary>
public static class ErrorTypes
  {
  /// <summary>
  /// The only built-in with no parent. Every chain ends here.
  /// </summary>
  public const string Root = "Error";
  public const string Syntax = "Syntax", Type = "Type", Shape = "Shape", Name = "Name", Null = "Null",
    Argument = "Argument", Value = "Value", Const = "Const", Math = "Math", Index = "Index",
    Format = "Format", Json = "Json", Yaml = "Yaml", Import = "Import", Config = "Config",
    Input = "Input", Limit = "Limit", Context = "Context", Platform = "Platform",
    Cancelled = "Cancelled", Retired = "Retired", IO = "IO", FileNotFound = "FileNotFound",
    Permission = "Permission", Access = "Access", Network = "Network", Timeout = "Timeout", Http = "Http",
    AI = "AI", UI = "UI", Reference = "Reference", Internal = "Internal", Assertion = "Assertion",
    Validation = "Validation", BadRequest = "BadRequest", Unauthorized = "Unauthorized",
    Forbidden = "Forbidden", NotFound = "NotFound", Conflict = "Conflict", JobTimeout = "JobTimeout",
    JobFailed = "JobFailed", TooManyRequests = "TooManyRequests", ModelNotFound = "ModelNotFound",
    UniqueViolation = "UniqueViolation", ForeignKeyViolation = "ForeignKeyViolation",
    Query = "Query", MultipleRecordsFound = "MultipleRecordsFound", Connection = "Connection",
    Migration = "Migration";

  /// <summary>The error type's name before it was renamed to what it is named now.</summary>
  public static readonly IReadOnlyDictionary<string, string> Renamed = new Dictionary<string, string>(StringComparer.Ordinal)
    {
    ["QueryError"] = Query, ["ConnectionError"] = Connection
    };

  /// <summary>The message to give someone who still uses a renamed name, or null when it isn't one.</summary>
  public static string? RenamedMessage(string? name)
    => name != null && Renamed.TryGetValue(name, out string? now) ? $"The error type {name} was renamed to {now}." : null;

  /// <summary>Declares the built-in error types: each one's name, the type it extends, its
  /// description and, where it has one, its HTTP status.</summary>
  static ErrorTypes()
    {
    // Only parent names are stored here and linking waits for first use, so declaration order is
    // free.
    DeclareBuiltIn(Root, null, "Any error. Every error type extends Error.");
    DeclareBuiltIn(Syntax, Root, "A script that can't be read: bad syntax, an unknown element or a misplaced one.");
    DeclareBuiltIn(Type, Root, "A value of the wrong type, such as text where a number is needed.");
    DeclareBuiltIn(Shape, Type, "Data that doesn't fit a <type>. $err.problems lists each problem with its JSON path.");
    DeclareBuiltIn(Name, Root, "A name that doesn't exist: a variable, function, field or method.");
    DeclareBuiltIn(Null, Root, "Using null where a value is needed.");
    DeclareBuiltIn(Argument, Root, "A call with the wrong arguments.");
    DeclareBuiltIn(Value, Root, "A value that isn't allowed here.");
    DeclareBuiltIn(Const, Root, "Changing a const.");
    DeclareBuiltIn(Math, Root, "A calculation with no answer, such as dividing by zero, or maths in a document that can't be read.");
    DeclareBuiltIn(Index, Value, "A position outside a list.");
    DeclareBuiltIn(Format, Root, "Text that isn't in the expected format, such as a date.");
    DeclareBuiltIn(Json, Format, "Text that isn't valid JSON.");
    DeclareBuiltIn(Yaml, Format, "Text that isn't valid YAML.");
    DeclareBuiltIn(Import, Root, "An import that can't be found or a package that isn't imported.");
    DeclareBuiltIn(Config, Root, "A missing or invalid setting.");
    DeclareBuiltIn(Input, Root, "Input that couldn't be read.");
    DeclareBuiltIn(Limit, Root, "A limit was reached, such as too much recursion.");
    DeclareBuiltIn(Context, Root, "Something used where it doesn't work.");
    DeclareBuiltIn(Platform, Root, "Something this operating system can't do.");
    DeclareBuiltIn(Cancelled, Root, "The script was stopped.");
    DeclareBuiltIn(Retired, Root, "A KScript 1 feature that KScript 2 doesn't have.");
    DeclareBuiltIn(IO, Root, "Reading or writing a file failed.");
    DeclareBuiltIn(FileNotFound, IO, "A file or folder that doesn't exist.");
    DeclareBuiltIn(Permission, IO, "A file outside the allowed folder, or a change to read-only files.");
    DeclareBuiltIn(Access, IO, "The operating system refused access to a file.");
    DeclareBuiltIn(Network, Root, "A request that failed or got an error status. $err.status is the status, when there is one.");
    DeclareBuiltIn(Timeout, Network, "A request that took too long.");
    DeclareBuiltIn(Http, Root, "A mistake in a KScript.Http app, or a request that failed.");
    DeclareBuiltIn(AI, Root, "A call to a language model that failed.");
    DeclareBuiltIn(UI, Root, "A desktop window that can't be opened, such as on a machine without the window library.");
    DeclareBuiltIn(Reference, Root, "A document that refers to a section, figure or source it doesn't have, or uses an id twice.");
    DeclareBuiltIn(Internal, Root, "A fault in KScript itself, not in the script.");
    DeclareBuiltIn(Assertion, Root, "A failed check in a test.");
    // A subtype without its own status inherits one. A script type extending NotFound with none of
    // its own answers 404.
    DeclareBuiltIn(Validation, Root, "Input that isn't valid. Answers 422 in a KScript.Http route.", 422);
    DeclareBuiltIn(BadRequest, Root, "A request that can't be handled as sent. Answers 400.", 400);
    DeclareBuiltIn(Unauthorized, Root, "A request that needs someone to sign in. Answers 401.", 401);
    DeclareBuiltIn(Forbidden, Root, "A request the signed-in user isn't allowed to make. Answers 403.", 403);
    DeclareBuiltIn(NotFound, Root, "Something that doesn't exist. Answers 404.", 404);
    DeclareBuiltIn(Conflict, Root, "A change that clashes with the current state. Answers 409.", 409);
    DeclareBuiltIn(JobTimeout, Timeout, "A queued job that ran longer than its timeout.");
    DeclareBuiltIn(JobFailed, Root, "A queued job that used up its tries. $err.cause is the last error.");
    DeclareBuiltIn(TooManyRequests, Root, "Too many requests in a short time, such as failed sign-ins. Answers 429, with Retry-After when the error has a retry_after field.", 429);
    DeclareBuiltIn(ModelNotFound, NotFound, "A KScript.Data record that isn't in the database: ->find_or_fail() and ->first_or_fail(). $err.model and $err.id say which. Answers 404.", 404);
    DeclareBuiltIn(UniqueViolation, Conflict, "A save that would give two records the same value in a unique field. $err.fields names them. Answers 409.", 409);
    DeclareBuiltIn(ForeignKeyViolation, Conflict, "A save or delete that would leave a record pointing at one that isn't there. Answers 409.", 409);
    DeclareBuiltIn(Query, Root, "A database query that failed, or a condition that can't be turned into SQL.");
    DeclareBuiltIn(MultipleRecordsFound, Query, "->sole() found more than one row, when it expects exactly one.");
    DeclareBuiltIn(Connection, Root, "A database that can't be reached or opened. Answers 503.", 503);
    DeclareBuiltIn(Migration, Root, "A migration that can't be read or run, or a kscript db command that can't go ahead.");
    }

  /// <summary>A built-in error type by name, case-insensitive.</summary>
  public static IReadOnlyDictionary<string, ErrorType> BuiltIn => builtIn;

  /// <summary>
  /// Static field initialisers run before the static constructor body, so this exists when
  /// DeclareBuiltIn first runs.
  /// </summary>
  private static readonly Dictionary<string, ErrorType> builtIn =
    new Dictionary<string, ErrorType>(StringComparer.OrdinalIgnoreCase);

  /// <summary>The error type a name refers to: a script's own <c>&lt;error&gt;</c> declaration
  /// shadows a built-in, and an unknown name is null.</summary>
  public static ErrorType? Find(string? name, Scope? scope)
    {
    // Null and empty names are unknown, not an error.
    if (string.IsNullOrEmpty(name)) { return null; }
    // Only an ErrorType shadows. Any other value bound to the same name falls through to the
    // built-ins.
    if (scope != null && scope.TryGet(name, out object? value) && value is ErrorType declared)
      { return declared; }
    return builtIn.TryGetValue(name!, out ErrorType? built) ? built : null;
    }

  /// <summary>The error type a name refers to: a script's own declaration, or a built-in whose
  /// name is written in exactly its case.</summary>
  public static ErrorType? FindExact(string? name, Scope? scope)
    {
    if (scope != null && scope.TryGet(name!, out object? value) && value is ErrorType declared)
      { return declared; }
    // The table ignores case, so "notfound" finds NotFound's entry and is refused here because the
    // name differs.
    return builtIn.TryGetValue(name!, out ErrorType? built) && built.Name == name ? built : null;
    }

  /// <summary>Every error type name the scope knows, for spelling suggestions.</summary>
  public static IEnumerable<string> Names(Scope? scope)
    {
    IEnumerable<string> declared = scope == null ? Enumerable.Empty<string>()
      : scope.Names().Where(n => scope.TryGet(n, out object? v) && v is ErrorType);
    // Distinct compares exactly, so a declared "notfound" and the built-in "NotFound" are both
    // listed. Declared names come first.
    return declared.Concat(builtIn.Keys).Distinct();
    }

  /// <summary>The error type of a caught error, or null when it has no declared name (a
  /// runtime failure, such as an arithmetic error, whose type is not a declared one).</summary>
  public static ErrorType? TypeOf(KScriptException ex)
    => ex.Declared ?? (builtIn.TryGetValue(ex.Type, out ErrorType? built) ? built : null);

  /// <summary>The names of an error's chain, the known type first and Error last, for an error
  /// whose type is not a declared one just its own name and Error.</summary>
  public static IEnumerable<string> Chain(KScriptException ex) => TypeOf(ex)?.Chain().Select(t => t.Name)
    ?? new[] { ex.Type, Root }.Distinct(StringComparer.OrdinalIgnoreCase);

  /// <summary>True when the error is of this type or one it extends, ignoring case.</summary>
  public static bool Matches(KScriptException ex, string? type)
    => Chain(ex).Any(n => string.Equals(n, type?.Trim(), StringComparison.OrdinalIgnoreCase));

  /// <summary>The HTTP status the error's type carries, or null.</summary>
  public static int? StatusOf(KScriptException ex) => TypeOf(ex)?.Status;

  // Builds an error from its map form: the keys the interpreter writes itself (type, message
  // and so on) are not carried over as fields.
  internal static KScriptException FromMap(Dictionary<string, object?> map)
    {
    // No type, or a null one, makes a plain Error. No message uses the type name as the text.
    string name = map.TryGetValue("type", out object? type) && type != null ? Values.ToStr(type) : Root;
    KScriptException ex = new(
      map.TryGetValue("message", out object? msg) && msg != null ? Values.ToStr(msg!) : name,
      name);
    foreach (KeyValuePair<string, object?> p in map)
      {
      switch (p.Key)
        {
        // These keys describe the error itself. status comes from the type, and cause is not
        // rebuilt.
        case "type": case "line": case "file": case "message": case "column": case "status": case "cause":
          break;
        default:
          ex.Fields[p.Key] = p.Value;
          break;
        }
      }
    return ex;
    }

  // The error a catch is handling, so that a bare throw can re-raise it.
  [ThreadStatic] private static Stack<KScriptException>? handling;

  internal static KScriptException? Handling => handling is { Count: > 0 } ? handling.Peek() : null;

  /// <summary>
  /// The caller disposes the result when its catch ends. Popper pops whatever is on top, so
  /// disposals must run in reverse order of Handle.
  /// </summary>
  internal static IDisposable Handle(KScriptException ex)
    {
    (handling ??= new Stack<KScriptException>()).Push(ex);
    return new Popper();
    }

  /// <summary>Adds a built-in type: its parent by name (null for the root) and optionally its status.</summary>
  internal static void DeclareBuiltIn(string name, string? parent, string description, int? status = null)
    {
    // Each built-in name is checked against the naming convention for error types before it is
    // added.
    Conventions.Enforce(Conventions.ErrorTypeName(name));
    // A repeated name, in any case, replaces the earlier entry.
    builtIn[name] = new ErrorType(name, parent, status, description, null, null);
    }

  private sealed class Popper : IDisposable
    {
    public void Dispose() => handling!.Pop();
    }
  }
