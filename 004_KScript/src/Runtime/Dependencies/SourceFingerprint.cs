using System.Text;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime.Dependencies;

/// <summary>
/// A structural digest of a script file — what the file *declares*, not the bytes it is written in.
/// A file of ordinary code, or one that does not parse, is digested over its whole text.
/// </summary>
public sealed class SourceFingerprint
{
    /// <summary>Every declaration kind the language has; a top-level element's name is one of these.</summary>
    public static readonly IReadOnlyCollection<string> DeclarationKinds =
        new HashSet<string>(new[] { "fn", "enum", "type", "error", "model", "job", "event" }, StringComparer.Ordinal);

    /// <summary>A key whose digest is everything the file declares that has no declaration of its own.</summary>
    public const string Rest = "*";

    /// <summary>Each declaration carrying its name — a <c>name</c> naming <c>$id</c> or <c>@person.id</c> included.</summary>
    public IReadOnlyDictionary<string, string> Declarations { get; init; } = new Dictionary<string, string>();

    /// <summary>The file's tests, in document order, as digests of their bodies.</summary>
    public IReadOnlyList<string> Tests { get; init; } = Array.Empty<string>();

    /// <summary>The digest of a file's non-declaration content — all of a plain file; for a script, its text outside its top-level declarations and tests.</summary>
    public string RestHash { get; init; }

    /// <summary>The digest recorded under <paramref name="key"/> (a key of <see cref="Declarations"/> or <see cref="Rest"/>), or null when there is none.</summary>
    public string Of(string key) => key == Rest ? RestHash : Declarations.TryGetValue(key, out var hash) ? hash : null;

    /// <summary>Whether a path names a KScript file by its extension.</summary>
    public static bool IsScript(string path) => Syntax.Markup.ScriptFiles.IsScript(path);

    /// <summary>The fingerprint of the file at <paramref name="path"/>, or null when the file cannot be read.</summary>
    public static SourceFingerprint ForFile(string path)
    {
        try { return File.Exists(path) ? Of(path, File.ReadAllText(path)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The fingerprint of a file's text; the path tells whether it is a script.</summary>
    public static SourceFingerprint Of(string path, string text)
    {
        if (!IsScript(path)) return WholeFile(text);

        MarkupDocument document;
        try { document = MarkupParser.Parse(new SourceText(text), DocumentKind.Script, path); }
        catch (Exception) { return WholeFile(text); } // Recognized above, so this is a parser defect, not a file kind.

        var root = document.RootElements.FirstOrDefault();
        // A document with no root element, or one with any error diagnostic, is digested whole, so
        // its declarations and tests have no separate digests.
        if (root is null || document.Diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error))
            return WholeFile(text);

        var declarations = new Dictionary<string, string>(StringComparer.Ordinal);
        var cut = new List<TextSpan>();
        foreach (var (key, element, methods) in DeclarationsOf(root))
        {
            // A declaration's own digest has each named method cut out and replaced by a
            // one-character marker, so editing a method changes only the method's key while adding
            // or removing one still changes the owner's.
            var body = Hash(Without(text, element.Span, methods.Select(m => m.Span).ToList()));
            // Two declarations with the same key fold into one digest in file order, so swapping
            // them or dropping either changes the key's digest.
            declarations[key] = declarations.TryGetValue(key, out var seen) ? Hash(seen + body) : body;
            // Only top-level declarations are cut from the rest; a method's parent is its
            // declaration, and it is already cut from that declaration's body.
            if (ReferenceEquals(element.Parent, root)) cut.Add(element.Span);
        }

        var tests = new List<string>();
        var testSpans = new List<TextSpan>();
        foreach (var test in TestBlocks(root))
        {
            tests.Add(Hash(Slice(text, test.Span)));
            testSpans.Add(test.Span);
        }

        // Each top-level declaration becomes one '\x01' marker, so moving text between
        // declarations still changes the rest digest.
        var rest = Without(text, new TextSpan(0, text.Length), cut);
        // Tests are dropped without a marker, along with the whitespace before them, so adding or
        // removing a test leaves the rest digest as it was.
        if (testSpans.Count > 0)
            rest = Without(rest, new TextSpan(0, rest.Length), Shift(testSpans, cut), false);
        return new SourceFingerprint { Declarations = declarations, Tests = tests, RestHash = Hash(rest) };
    }

    /// <summary>
    /// Every <c>test</c> element under the root, in document order; a named declaration is not
    /// searched inside.
    /// </summary>
    public static IEnumerable<MarkupElement> TestBlocks(MarkupElement root)
    {
        var pending = new Stack<MarkupElement>();
        // Children are pushed in reverse, so popping yields them in document order.
        foreach (var child in root.ChildElements.Reverse()) pending.Push(child);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            // A test's children and a named declaration's children are never pushed, so nested
            // tests stay part of their enclosing test or declaration.
            if (node.Name == "test") yield return node;
            else if (KeyOf(node) is null)
                foreach (var child in node.ChildElements.Reverse()) pending.Push(child);
        }
    }

    /// <summary>A test block's digest: its whole source, markup included.</summary>
    public static string TestHash(MarkupElement test, SourceText source) => Hash(Slice(source.Text, test.Span));

    /// <summary>The key <c>kind:name</c> of an element that is one of <see cref="DeclarationKinds"/> with a name, or null.</summary>
    public static string KeyOf(MarkupElement e)
    {
        if (!DeclarationKinds.Contains(e.Name)) return null;
        // A leading '@' or '$' is stripped, so "$x" and "x" give the same key and fold together.
        var name = e.GetAttributeValue("name")?.Trim().TrimStart('@', '$');
        return string.IsNullOrEmpty(name) ? null : e.Name + ":" + name;
    }

    /// <summary>A root's declarations — each named one, then its named methods under "kind:name/kind:name".</summary>
    public static IEnumerable<(string Key, MarkupElement Element, IReadOnlyList<MarkupElement> Methods)> DeclarationsOf(MarkupElement root)
    {
        foreach (var element in root.ChildElements)
        {
            var key = KeyOf(element);
            if (key is null) continue;
            // A fn has no methods. For other kinds, only named fn children count, keyed for
            // example "type:Person/fn:save".
            var methods = element.Name == "fn" ? new List<MarkupElement>() : element.ChildElements.Where(m => m.Name == "fn" && KeyOf(m) is not null).ToList();
            yield return (key, element, methods);
            foreach (var method in methods) yield return (key + "/" + KeyOf(method), method, Array.Empty<MarkupElement>());
        }
    }

    /// <summary>
    /// CRLF becomes LF so line-ending changes don't alter a digest; the first 12 bytes of SHA-256
    /// give 24 lowercase hex characters. Null hashes as empty text.
    /// </summary>
    public static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes((text ?? string.Empty).Replace("\r\n", "\n")))[..12]).ToLowerInvariant();

    private static SourceFingerprint WholeFile(string text) => new SourceFingerprint { RestHash = Hash(text) };

    private static string Slice(string text, TextSpan span)
    {
        // Out-of-range spans are clamped to a shorter or empty slice instead of throwing.
        var start = Math.Clamp(span.Start, 0, text.Length);
        return text.Substring(start, Math.Clamp(span.Length, 0, text.Length - start));
    }

    /// <summary>Translates tests from full-file coordinates into those of the remaining span (cut pieces leave a marker).</summary>
    private static List<TextSpan> Shift(List<TextSpan> tests, List<TextSpan> cut) =>
        tests.Select(test => new TextSpan(test.Start - cut.Where(c => c.End <= test.Start).Sum(c => c.Length - 1), test.Length)).ToList();

    /// <summary>
    /// <paramref name="text"/> within <paramref name="region"/>, with each span replaced by one
    /// marker, or, without a marker, dropped together with the whitespace before it.
    /// </summary>
    private static string Without(string text, TextSpan region, List<TextSpan> spans, bool marker = true)
    {
        var end = Math.Clamp(region.End, 0, text.Length);
        var builder = new StringBuilder(end);
        var position = Math.Clamp(region.Start, 0, text.Length);
        foreach (var span in spans.OrderBy(s => s.Start))
        {
            // Starting no earlier than the current position means overlapping spans never emit
            // text twice.
            var start = Math.Clamp(span.Start, position, end);
            // The whitespace trim stops at the current position, so it never eats text that has
            // already been copied.
            if (!marker) while (start > position && char.IsWhiteSpace(text[start - 1])) start--;
            if (start > position) builder.Append(text, position, start - position);
            if (marker) builder.Append('\x01');
            // Max keeps the position from moving backwards when a span ends inside one already
            // passed.
            position = Math.Max(position, Math.Clamp(span.End, 0, end));
        }
        if (position < end) builder.Append(text, position, end - position);
        return builder.ToString();
    }
}
