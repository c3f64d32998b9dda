using System.Linq;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>A kinder reader for the shape text signatures sometimes carry: <c>any</c>,
/// <c>int</c>/<c>float</c> (folded into <c>number</c>), <c>list&lt;T&gt;</c>, <c>T[]</c>,
/// <c>T?</c>, and an inline <c>{ id: number, title: text }</c> record shape.</summary>
public static class ShapeText
{
    /// <summary>Reads type text the <em>checker's</em> way. Returns <c>null</c> for anything it
    /// can't read, so the checker stays silent about types it doesn't understand.</summary>
    public static TypeShape Parse(string text)
    {
        // Blank or whitespace-only text is unknown, not an error.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A simple name with only list suffixes is read through the shared type text reader.
        var meta = TypeText.Read(text);
        // Fast path: an identifier head without dots whose suffixes are all `[]`. Each level of
        // ListDepth wraps the named shape once in a list.
        if (meta is { IsGroup: false } && meta.Suffixes.All(s => s == "[]")
            && meta.Head.Length > 0 && Lexer.IsIdentStart(meta.Head[0]) && !meta.Head.Contains('.'))
        {
            var shaped = Named(meta.Head);
            for (var i = 0; i < meta.ListDepth; i++) shaped = new TypeShape("list") { Element = shaped };
            return shaped;
        }
        var at = 0;
        var shape = ReadType(text, ref at);
        SkipSpace(text, ref at);
        // The whole text must be consumed. For example, `list<int> x` reads as null rather than as
        // a list.
        return at == text.Length ? shape : null;     // trailing junk → unknown
    }

    private static TypeShape ReadType(string text, ref int at)
    {
        SkipSpace(text, ref at);
        if (at >= text.Length) return null;
        TypeShape shape;
        if (text[at] == '{')
        {
            at++;
            shape = new TypeShape("map");
            SkipSpace(text, ref at);
            while (at < text.Length && text[at] != '}')
            {
                var key = ReadWord(text, ref at);
                SkipSpace(text, ref at);
                // A record field needs a non-empty key followed by `:`. Anything else makes the
                // whole shape unknown.
                if (key.Length == 0 || at >= text.Length || text[at] != ':') return null;
                at++;
                var value = ReadType(text, ref at);
                if (value is null) return null;
                // A repeated key overwrites the earlier field, so the last one wins.
                shape.Fields[key] = new FieldInfo(key, value, null);
                SkipSpace(text, ref at);
                // The comma is optional. `{ a: int b: text }` still reads as two fields.
                if (at < text.Length && text[at] == ',') { at++; SkipSpace(text, ref at); }
            }
            // An unclosed `{` is unknown.
            if (at >= text.Length) return null;
            at++;
        }
        else
        {
            var name = ReadWord(text, ref at);
            if (name.Length == 0) return null;
            SkipSpace(text, ref at);
            if (name == "list" && at < text.Length && text[at] == '<')
            {
                at++;
                var item = ReadType(text, ref at);
                SkipSpace(text, ref at);
                // A missing `>` is unknown, not a <c>list</c> of nothing.
                if (item is null || at >= text.Length || text[at] != '>') return null;
                at++;
                shape = new TypeShape("list") { Element = item };
            }
            else shape = Named(name);
        }
        // optional marker and list suffixes
        SkipSpace(text, ref at);
        // The `?` is accepted but not recorded, so `int?` and `int` give the same shape.
        if (at < text.Length && text[at] == '?') at++;
        while (at + 1 < text.Length && text[at] == '[' && text[at + 1] == ']')
        {
            at += 2;
            shape = new TypeShape("list") { Element = shape };
        }
        return shape;
    }

    /// <summary>
    /// Both `int` and `float` become `number`, so they compare as one kind.
    /// </summary>
    private static TypeShape Named(string name) => name switch
    {
        "any" => new TypeShape("any"),
        "int" or "float" => new TypeShape("number"),
        _ => new TypeShape(name),                 // string, bool, list, map, model, record, …
    };

    /// <summary>
    /// The word stops at any character other than a letter, digit or `_`. A dotted name therefore
    /// leaves text behind, and Parse rejects it.
    /// </summary>
    private static string ReadWord(string text, ref int at)
    {
        var start = at;
        while (at < text.Length && (char.IsLetterOrDigit(text[at]) || text[at] == '_')) at++;
        return text[start..at];
    }

    private static void SkipSpace(string text, ref int at)
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
    }
}
