/*
 * Wraps a document for scripts, either as a tree built in code or as a Markdown or LaTeX fence
 * that is parsed into that tree. FromFence, FromSource, SaveFence and Convert build values from
 * fences or strings and route calls to Invoke, which dispatches document methods by name. find,
 * replace and insert edit the fence text and return new values with the same directory. Rendering
 * goes through the lazily parsed Document tree to the PDF, Word, HTML, LaTeX and Markdown writers.
 */
using System.Text;
using KScript.Runtime;
using KScript.Documents.Export;
using KScript.Documents.Pdf;
using KScript.Documents.Text;

namespace KScript.Documents;

public sealed class DocumentValue : IKObject
{
    /// <summary>
    /// Null for a document built in code, in which case find, replace and insert throw through
    /// RequireSource.
    /// </summary>
    private readonly FencedFile? source;
    private readonly string sourceDirectory;
    /// <summary>
    /// Caches the parsed tree: set in the constructors for code-built and Markdown values, and
    /// filled by the Document property for LaTeX.
    /// </summary>
    private Document? document;

    internal static readonly string[] MarkdownOutputs = ["pages", "words"];
    internal static readonly string[] LatexOutputs = ["pages", "words"];
    // The members a document exposes and the methods it accepts
    // (name, parameters, meaning, returns).
    internal static readonly (string Name, string Type, string Description)[] Fields =
    [
        ("title", "string", "The document's title ('' without one)."),
        ("sections", "number", "How many sections it has.")
    ];
    internal static readonly (string Name, string Parameters, string Description, string Returns)[] Methods =
    [
        ("save", "path: string, as?: pdf|docx|'latex'|'markdown'|html", "Saves the document. The filename extension selects the format unless as is given.", "null"),
        ("bytes", "as: pdf|docx|html", "The document rendered as pdf, docx or html, as a base64 value, ready for @response($doc->bytes(as: pdf), type: 'application/pdf') without a file.", "base64"),
        ("find", "text: string", "The zero-based match offset in the document's source, or -1.", "number"),
        ("replace", "search: string, replacement: string", "Returns a document made from the source with every literal match replaced.", "document"),
        ("insert", "content, at?: int", "Returns a document with same-format source or plain text added at the given offset.", "document"),
        ("pages", "", "How many pages the PDF has.", "number"),
        ("words", "", "How many words the text has, not counting maths and code.", "number"),
    ];
    internal static readonly string[] Extensions = [".pdf", ".docx", ".tex", ".md", ".markdown", ".html", ".htm"]; // what save accepts

    /// <summary>A document built in code.</summary>
    public DocumentValue(Document document) => this.document = document;

    private DocumentValue(FencedFile source, string directory)
    {
        this.source = source; sourceDirectory = directory;
        // Markdown is parsed at once; LaTeX is parsed on first use.
        if (source.TypeName == "markdown")
        {
            document = new Document { BaseDirectory = directory };
            document.Blocks.AddRange(MarkdownBlocks.Parse(source.ToText(), true));
        }
    }

    /// <summary>A fence holding a document, read as one - the stdlib's
    /// markdown() and latex() build these.</summary>
    internal static DocumentValue FromFence(object fence, CallContext call)
        => new((FencedFile)fence, call.Module?.Directory ?? call.Host.WorkingDirectory);

    /// <summary>Saves a document fence; a path without an extension and no
    /// format saves the fence as it is.</summary>
    internal static object? SaveFence(object fence, CallContext call)
    {
        var source = (FencedFile)fence;
        var path = call.Str(0);
        var format = call.Str(1, null);
        // Only a bare name with no extension and no as: keeps the fence as it is. For example,
        // save('notes') on a Markdown fence writes the fence itself, while save('notes.pdf') or
        // save('notes', as: pdf) goes through the full Save.
        if (format is null && !string.IsNullOrWhiteSpace(path) &&
            !Path.EndsInDirectorySeparator(path) && Path.GetExtension(path).Length == 0)
        {
            source.Save(call.Host, path, call.Module?.Directory);
            return null;
        }

        FromFence(source, call).Save(call.Host, path, call.Module?.Directory, format);
        return null;
    }

    /// <summary>@document($fence) or @document("#contents ..." as: markdown).</summary>
    internal static object? FromSource(CallContext call)
    {
        var value = call.Arg(0);
        var format = call.Str(1, null);
        // A fence is accepted only if it is Markdown or LaTeX and any as: given matches its own
        // type, so a Markdown fence with as: latex is rejected.
        FencedFile fence;
        // A string is flagged as LaTeX only when as: is 'latex'; with no format or any other value
        // the flag passed to FencedFile.Source is false.
        if (value is string text) fence = FencedFile.Source(text, format == "latex");
        else if (value is FencedFile typed && typed.TypeName is "markdown" or "latex" && (format is null || format == typed.TypeName)) fence = typed;
        else throw new KScriptException("Use a Markdown or LaTeX fence, or a string with the source format.");
        return new DocumentValue(fence, call.Module?.Directory ?? call.Host.WorkingDirectory);
    }

    /// <summary>
    /// LaTeX sources are parsed once here and then cached. Any other value with no tree yet gives
    /// null, which RequireStructured turns into an error.
    /// </summary>
    public Document? Document =>
        document ?? (document = source?.TypeName == "latex" ? ReadLatex() : null);

    private Document ReadLatex()
    {
        var document = new Document { BaseDirectory = sourceDirectory };
        document.Blocks.AddRange(LatexBlocks.Parse(source!.ToText()));
        return document;
    }

    public string TypeName => "document";

    public string ToText() => $"document '{Document?.Title ?? "untitled"}'";

    public override string ToString() => ToText();

    public bool TryGetMember(string name, out object? value)
    {
        // Counts come back as double. sections counts Section blocks at every depth, abstract
        // included, through AllBlocks.
        value = name switch
        {
            "title" => Document?.Title ?? string.Empty,
            "sections" => (double)(Document?.AllBlocks().OfType<Section>().Count() ?? 0),
            _ => null
        };
        // A missing title yields an empty string, so title and sections always report found and
        // any other name reports not found.
        return value is not null;
    }

    public bool TryCallMethod(CallContext call, string name, out object? result)
    {
        result = null;
        return false;
    }

    /// <summary>Converts a document value or document source fence via ->markdown etc.</summary>
    internal static object? Convert(CallContext call, object? value, string to)
    {
        // Anything that is neither a document nor a Markdown or LaTeX fence gives null; a fence is
        // read into a temporary value for this one conversion.
        value = Values.Unwrap(value);
        if (value is DocumentValue document) return document.Invoke(call, to);
        if (value is FencedFile { TypeName: "markdown" or "latex" } fence) return FromFence(fence, call).Invoke(call, to);
        return null;
    }

    internal object? Invoke(CallContext call, string name)
    {
        // save is handled before the switch because it writes a file and returns null; its second
        // argument is the optional format.
        if (name == "save") { Save(call.Host, call.Str(0), call.Module?.Directory, call.Str(1, null)); return null; }
        // markdown and latex return the fence text unchanged only when the source is already in
        // that format; otherwise, code-built values included, they render the tree. Any unlisted
        // name, words included, falls through to the word count.
        return name switch
        {
            "bytes" => Base64Type.EncodeBytes(Bytes(call.Str(0))),
            "find" => (double)RequireSource().Find(call.Str(0)),
            "replace" => new DocumentValue(RequireSource().Replace(call.Str(0), call.Str(1)), sourceDirectory),
            "insert" => new DocumentValue(RequireSource().Insert(call.Arg(0) is DocumentValue inserted ? inserted.RequireSource() : call.Arg(0), call.Has(1) ? call.Num(1) : null), sourceDirectory),
            // How many pages the PDF has - for asking before producing one.
            "pages" => (double)PdfWriter.CountPages(RequireStructured()),
            "markdown" when source?.TypeName != "markdown" => MarkdownWriter.Write(RequireStructured(), call.Module?.Directory),
            "markdown" => source!.ToText(),
            "latex" when source?.TypeName != "latex" => LatexWriter.Write(RequireStructured(), call.Module?.Directory),
            "latex" => source!.ToText(),
            "html" => HtmlWriter.Write(RequireStructured()),
            _ => (double)Words(),
        };
    }

    private FencedFile RequireSource() => source ?? throw new KScriptException("This operation needs source text supplied through @document().");

    private Document RequireStructured() => Document ?? throw new KScriptException("This document has no content to render.");

    internal int Words()
    {
        // Throws when there is no tree. Each block's inlines lose maths and code at the top level,
        // are flattened to plain text and counted.
        var document = RequireStructured();
        var count = 0;
        foreach (var block in document.AllBlocks())
            count += Count(InlineParser.Plain(Resolver.InlinesOf(block).Where(i => i is not MathInline and not CodeInline)));
        return count;
    }

    /// <summary>
    /// A null separator array splits on whitespace, and a token counts only if it holds a letter or
    /// digit. 'Hello, – world 42' gives three words, because the dash token is dropped.
    /// </summary>
    private static int Count(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Count(word => word.Any(char.IsLetterOrDigit));

    /// <summary>
    /// HTML comes back as UTF-8 bytes; latex, markdown and any other format throw.
    /// </summary>
    internal byte[] Bytes(string format) => format switch
    {
        "pdf" => PdfWriter.Write(RequireStructured()),
        "docx" => DocxWriter.Write(RequireStructured()),
        "html" => Encoding.UTF8.GetBytes(HtmlWriter.Write(RequireStructured())),
        _ => throw new KScriptException($"A document's bytes can be pdf, docx or html, not '{format}'.")
    };

    internal void Save(KScriptHost host, string path, string? baseDirectory, string? format = null)
    {
        // A directory or an empty string have no extension to read, which would otherwise
        // land in an unrelated branch below - name the path instead.
        if (string.IsNullOrWhiteSpace(path) || Path.EndsInDirectorySeparator(path))
            throw new KScriptException("Give the document a filename.");
        // as: names the format, overriding the extension in either direction.
        var extension = format switch
        {
            "pdf" => ".pdf", "docx" => ".docx", "latex" => ".tex",
            "markdown" => ".md", "html" => ".html", _ => Path.GetExtension(path).ToLowerInvariant()
        };
        // The format's extension is added only to a path without one: save('report', as: pdf)
        // writes report.pdf, while save('report.txt', as: pdf) writes PDF bytes to report.txt.
        if (Path.GetExtension(path).Length == 0 && format is not null) path += extension;
        // With a known format this always passes. Otherwise the path's lowercased extension must
        // be in Extensions, so 'Notes.MD' is accepted.
        if (!Extensions.Contains(extension))
            throw new KScriptException($"Can't save a document as '{path}': use .pdf, .docx, .tex, .md or .html.");
        // Saving a document-valued source fence in its own format reproduces the fence itself.
        if ((extension == ".tex" && source?.TypeName == "latex") ||
            (extension is ".md" or ".markdown" && source?.TypeName == "markdown"))
        { source.Save(host, path, baseDirectory); return; }

        // Runs before the write permission check and directory creation, so an empty value fails
        // without touching the file system.
        RequireStructured();
        // A document is a generated file, so the permission to write is the same as for any save.
        host.CheckWrite("Saving a document");
        var resolved = host.ResolvePath(path, baseDirectory);
        var folder = Path.GetDirectoryName(resolved!)!;
        // Make the directory first, so a new folder can be a document's home.
        Directory.CreateDirectory(folder);
        // Document! is non-null here because RequireStructured succeeded. The default case covers
        // both .md and .markdown.
        switch (extension)
        {
            case ".pdf": File.WriteAllBytes(resolved, PdfWriter.Write(Document!)); break;
            case ".docx": File.WriteAllBytes(resolved, DocxWriter.Write(Document!)); break;
            case ".tex": File.WriteAllText(resolved, LatexWriter.Write(Document!, folder)); break;
            case ".html" or ".htm": File.WriteAllText(resolved, HtmlWriter.Write(Document!)); break;
            default: File.WriteAllText(resolved, MarkdownWriter.Write(Document!, folder)); break;
        }
    }
}
