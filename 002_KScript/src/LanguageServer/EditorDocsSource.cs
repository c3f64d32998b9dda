using System.Text.Json.Nodes;

namespace KScript.LanguageServer;

/// <summary>What .kdocs supplies: where its documents are, and the things it can do with them.</summary>
public sealed class EditorDocsSource
{
    /// <summary>One document, parsed, with where its body starts now.</summary>
    public required System.Func<string, string, JsonObject> Entry { get; init; }

    /// <summary>Matching documents under a root in search order, each with how closely it matched.</summary>
    public required System.Func<string, int, JsonArray> Search { get; init; }

    /// <summary>Run the document's example by the path, entry, code of the running tool.</summary>
    public required System.Func<string, string, string, JsonObject> Run { get; init; }

    /// <summary>Render the document to HTML at the pinned version.</summary>
    public required System.Func<string, string, JsonObject> Convert { get; init; }

    /// <summary>Embedded files by the path within an entry.</summary>
    public required System.Func<JsonObject> Assets { get; init; }
}
