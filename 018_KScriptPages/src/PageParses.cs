using System.Collections.Concurrent;
using KScript.Runtime;
using KScript.Syntax.Markup;

namespace KScript.Pages;

/// <summary>
/// The texts a page file's expressions, statements and interpolations are parsed from, kept per file while
/// the file is unchanged: the same text in the same mode is the same <see cref="DecodedText"/> on every
/// request, so the parse caches keyed by it find it again.
/// </summary>
internal sealed class PageParses
{
    private static readonly ConcurrentDictionary<string, (DateTime Stamp, ConcurrentDictionary<(int, string), DecodedText> Texts)> Files = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<(int, string), DecodedText> texts;

    private PageParses(ConcurrentDictionary<(int, string), DecodedText> texts) => this.texts = texts;

    /// <summary>The texts of the file at this path; a file changed since they were kept starts afresh.</summary>
    public static PageParses For(string path)
    {
        var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        var entry = Files.AddOrUpdate(path, _ => (stamp, new()), (_, old) => old.Stamp == stamp ? old : (stamp, new()));
        return new PageParses(entry.Texts);
    }

    /// <summary>Give the module parse caches of its own for this render, keyed by the kept texts.</summary>
    public void Share(Module module)
    {
        module.ParseCache = new(ReferenceEqualityComparer.Instance);
        module.TemplateCache = new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>The kept text for a value in a mode (0 expression, 1 list, 2 statements, 3 interpolation).</summary>
    public DecodedText Text(int mode, string value) => texts.GetOrAdd((mode, value), key => DecodedText.Plain(key.Item2, 0));
}
