using System.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime.Dependencies;

// Parsed sources kept by path, with the caches of their module, and reused while the
// text of the source is unchanged. Paths compare without case on Windows and macOS.
public sealed class ScriptCache
{
    /// <summary>
    /// The number of paths kept before the cache is emptied.
    /// </summary>
    public int Limit { get; init; } = 4000;

    internal sealed class Entry
    {
        internal string? Text { get; init; }
        internal SourceText? Source { get; init; }
        internal MarkupDocument? Document { get; init; }
        internal Dictionary<object, ParseResult>? ParseCache { get; init; }
        internal Dictionary<object, Template>? TemplateCache { get; init; }
        internal Dictionary<object, OldSpelling>? OldSpellingCache { get; init; }
        internal Dictionary<MarkupElement, DecodedText>? ContentCache { get; init; }
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries = new(
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public int Parses { get; private set; }
    public int Hits { get; private set; }

    internal Entry? Get(string path, string text)
    {
        lock (gate)
        {
            // Reused only when the whole text is ordinally equal. Any change, whitespace included,
            // misses.
            if (entries.TryGetValue(path, out Entry? entry) && string.Equals(entry.Text, text, StringComparison.Ordinal))
            {
                Hits++;
                return entry;
            }
            // Every miss is counted as a parse, whether or not one follows.
            Parses++;
            return null;
        }
    }

    // When full, a new path empties the cache rather than evicting a single entry.
    internal void Add(string path, string text, Module module)
    {
        // Built outside the lock, so only the store is serialised.
        Entry entry = new()
        {
            Text = text,
            Source = module.Source,
            Document = module.Document,
            ParseCache = module.ParseCache,
            TemplateCache = module.TemplateCache,
            OldSpellingCache = module.OldSpellingCache,
            ContentCache = module.ContentCache
        };

        lock (gate)
        {
            // Replacing a path already kept never empties the cache. With Limit 4000 and 4000
            // paths kept, a new path clears all of them and is then kept alone.
            if (entries.Count >= Limit && !entries.ContainsKey(path))
            {
                entries.Clear();
            }
            entries[path] = entry;
        }
    }

    // How many parses have been kept for a source: its own parses plus those of the
    // templates in its content.
    internal int Kept(string path)
    {
        lock (gate)
        {
            if (!entries.TryGetValue(path, out Entry? entry))
            {
                return 0;
            }

            // Both counts are read under the lock of the entry's parse cache.
            lock (entry.ParseCache!)
            {
                return entry.ParseCache!.Count + entry.TemplateCache!.Count;
            }
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            entries.Clear();
        }
    }

    // The host's own, for the lifetime of the process.
    public static ScriptCache Server { get; } = new();
}
