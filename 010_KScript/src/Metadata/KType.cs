using System.Linq;
using KScript.Syntax.Text;

namespace KScript.Metadata;

/// <summary>
/// KScript's builtin type names.
/// </summary>
public static class KType
{
    /// <summary>
    /// AcceptsMethod lets a value whose actual type is any take every method, and every candidate
    /// list from MethodReceivers ends with any. BasicNames leaves it out of the declarable names.
    /// </summary>
    public const string Any = "any";
    /// <summary>
    /// A string value also tries number receivers unless ReceiverFacts.MayBeNumber is false.
    /// </summary>
    public const string String = "string";
    public const string Number = "number";
    public const string Bool = "bool";
    /// <summary>
    /// A list whose item is a native type first tries that item's list receiver, the item name
    /// followed by [], and only then list.
    /// </summary>
    public const string List = "list";
    public const string Map = "map";
    public const string Set = "set";
    public const string Fn = "fn";
    public const string Null = "null";

    // The compound types.
    public const string File = "file";
    public const string Date = "date";
    public const string Email = "email";
    public const string Password = "password";
    public const string Handle = "handle";
    public const string Uuid = "uuid";
    public const string Regex = "regex";
    public const string Response = "response";
    public const string LoopbackJsonConnection = "loopback_json_connection";
    public const string LoopbackJsonStream = "loopback_json_stream";
    public const string Chat = "chat";
    public const string FakeLlm = "fake_llm";
    public const string ProgressBar = "progress_bar";
    public const string Config = "config";
    public const string Logger = "logger";
    public const string Element = "element";
    /// <summary>
    /// A value known to be an error tries this receiver before any other.
    /// </summary>
    public const string Error = "error";

    // Web serving: what a route handler receives and returns.
    public const string Request = "request";
    public const string HttpResponse = "http_response";

    // Data: storage, caches, rate limiters, sessions and users.
    public const string Storage = "storage";
    public const string Cache = "cache";
    public const string RateLimit = "rate_limit";
    public const string RandomGenerator = "random_generator";
    public const string Session = "session";
    public const string Users = "users";

    // Documents: html, markdown and LaTeX, and a formatted file.
    public const string Document = "document";
    public const string Markdown = "markdown";
    public const string Latex = "latex";
    public const string FormattedFile = "formatted_file";

    // Records and queries.
    public const string Csv = "csv";
    public const string Model = "model";
    /// <summary>
    /// A record, like any value narrowed to a record kind, also tries map receivers.
    /// </summary>
    public const string Record = "record";
    public const string Query = "query";
    public const string GroupedQuery = "grouped_query";
    public const string Database = "database";
    public const string PasswordHash = "password_hash";

    // Background work: a job, its queue, and what helps run one.
    public const string Job = "job";
    public const string JobType = "job_type";
    public const string Chain = "chain";
    public const string Queue = "queue";
    public const string FakeQueue = "fake_queue";
    public const string Batch = "batch";
    public const string JobMiddleware = "job_middleware";
    public const string FakeMail = "fake_mail";
    public const string PageVisit = "page_visit";

    // A value of type type.
    public const string Type = "type";

    // The type of an error value.
    public const string ErrorType = "error_type";

    /// <summary>Every type name a program may declare: the basic types and
    /// the types with native methods.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Declarable
        => [.. BasicNames, .. NativeTypes.Names];

    /// <summary>Whether <paramref name="name"/> is a type KScript knows.</summary>
    public static bool IsBuiltInName(string name)
        => name != null && (BasicTypes.Get(name)?.Declarable == true || NativeTypes.Find(name) != null);

    /// <summary>The declarable basic types, without <c>any</c>.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> BasicNames { get; } = [.. BasicTypes.Names(t => t.Declarable && t.Name != KType.Any)];

    /// <summary>True if the native type <paramref name="type"/> has string methods.</summary>
    public static bool IsNativeText(string type)
    {
        // Get gives null for a name that is not a native type, and that counts as not text.
        var n = NativeTypes.Get(type);
        // This is the same count test MethodReceivers makes before offering string as a receiver.
        return n is not null && n.StringMethods.Count > 0;
    }

    /// <summary>
    /// Whether a method named <paramref name="name"/> belongs to a value of
    /// type <paramref name="receiver"/>, knowing the value really is
    /// <paramref name="actual"/>; see <see cref="MethodReceivers"/>.
    /// </summary>
    public static bool AcceptsMethod(string receiver, string name, string actual, ReceiverFacts? facts = null)
        => actual is null || actual == KType.Any
            || MethodReceivers.CandidatesFor(actual, name, facts).Contains(receiver);

    /// <summary>Each native type's string-method names, for cheap set lookups.</summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.HashSet<string>> StringMethodsOf
        => NativeTypes.All
            .Where(t => t.StringMethods.Count > 0)
            .ToDictionary(t => t.Name, t => t.StringMethods);
}
