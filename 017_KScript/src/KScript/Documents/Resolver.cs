/*
 * Settles numbering and cross-references for a finished document in two passes over its blocks.
 * Resolve first walks the abstract and body, numbering sections, captioned tables and figures and
 * numbered equations, and records each block that has an id as a target with a label; only then
 * does it scan inline content, so a reference can name a block that comes later. That scan fills
 * in reference text, numbers footnotes and collects cited sources in first-cited order, which are
 * then numbered, sorted for author-year style, given their text by Cites, and backed by a
 * Bibliography block appended when none exists. Resolve changes the document's blocks and inlines
 * as well as returning a Resolved.
 */
using System.Collections.Generic;
using System.Linq;

namespace KScript.Documents;

/// <summary>What a document's numbers and references turn out to be, after the whole document is
/// there to be looked at.</summary>
public sealed class Resolved
{
    /// <summary>The ids everything refers to, and what each of them is.</summary>
    public Dictionary<string, Block> Targets { get; } = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Keyed by id: the text a reference shows, either the number or, for an unnumbered section,
    /// its plain title, and the id itself when there is neither.
    /// </summary>
    public Dictionary<string, string> Labels { get; } = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Cited sources in the order they are numbered and listed.
    /// </summary>
    public List<Source> Cited { get; } = new();
    public bool HasBibliography { get; set; }
    /// <summary>
    /// Footnotes in numbering order, as met while walking inline content.
    /// </summary>
    public List<FootnoteInline> Footnotes { get; } = new();
    public List<Section> Sections { get; } = new();
}

/// <summary>Works out the document's numbers: section numbers, table, figure and equation
/// numbers, what each cross-reference names, and the bibliography. Done once, after the document is
/// complete, so a reference can point forwards as well as back.</summary>
public static class Resolver
{
    public static Resolved Resolve(Document doc)
    {
        List<Source> order;
        int footnotes;
        var r = new Resolved();
        int tables = 0, figures = 0, equations = 0;
        // Section counters indexed by level 1 to 6; index 0 is unused, and levels are capped at 6,
        // so 8 slots suffice.
        var counters = new int[8];
        void Number(IEnumerable<Block> blocks, int level)
        {
            foreach (var block in blocks)
            {
                switch (block)
                {
                    case Section s:
                        s.Level = System.Math.Min(level, 6);
                        s.NewPage = s.NewPage || (doc.Style.ChapterPages && s.Level == 1);
                        if (s.Numbered && doc.Style.NumberSections)
                        {
                            // Bumping a level resets every deeper one: after 2 and 2.3, a new
                            // level-1 section gives 3 and the next level-2 gives 3.1.
                            counters[s.Level]++;
                            for (int deeper = s.Level + 1; deeper < counters.Length; deeper++) counters[deeper] = 0;
                            // Levels skipped above an entry show as 1 rather than 0: a level-2
                            // section before any level-1 section is numbered 1.1.
                            s.Number = string.Join(".", counters.Skip(1).Take(s.Level).Select(v => System.Math.Max(v, 1)));
                        }
                        else s.Number = null;
                        r.Sections.Add(s);
                        Label(r, s, s.Number ?? Text.InlineParser.Plain(s.Title));
                        Number(s.Blocks, level + 1);
                        // continue skips the shared Children walk below, because a section's
                        // blocks were just walked one level deeper.
                        continue;
                    case Table t:
                        // Only captioned tables and figures take a number; uncaptioned ones get 0
                        // and, if they have an id, a label equal to the id.
                        t.Number = t.Caption is null ? 0 : ++tables;
                        Label(r, t, t.Caption is null ? null : t.Number.ToString());
                        break;
                    case Figure f:
                        f.Number = f.Caption is null ? 0 : ++figures;
                        Label(r, f, f.Caption is null ? null : f.Number.ToString());
                        break;
                    case MathBlock m:
                        m.Number = m.Numbered ? ++equations : 0;
                        Label(r, m, m.Numbered ? $"({m.Number})" : null);
                        break;
                    case Bibliography:
                        r.HasBibliography = true;
                        break;
                    default:
                        Label(r, block, null);
                        break;
                }
                // Other blocks' children are walked at the same level, so a section inside one is
                // levelled by the sections around it.
                Number(block.Children(), level);
            }
        }
        void Inlines(IEnumerable<Inline>? inlines)
        {
            foreach (var inline in inlines ?? System.Linq.Enumerable.Empty<Inline>())
                switch (inline)
                {
                    case RefInline reference:
                        // Every label exists by now because Number ran over the whole document
                        // first; an unknown id throws.
                        if (!r.Labels.TryGetValue(reference.Id, out string? label))
                            throw new Runtime.KScriptException(
                                $"[#{reference.Id}] refers to nothing: no section, table, figure or equation has id: {reference.Id}.", "Reference", null);
                        reference.Text = label;
                        break;
                    case CiteInline cite:
                        foreach (string key in cite.Keys)
                        {
                            if (!doc.Sources.TryGetValue(key, out var source))
                                throw new Runtime.KScriptException(
                                    $"[@{key}] cites a source the document doesn't have. Add it to the bibliography: Bibliography(path: \"refs.bib\") or Source(id: \"{key}\", ...).", "Reference", null);
                            // The first citation fixes a source's place; a source cited again is
                            // not added twice.
                            if (!order.Contains(source)) order.Add(source);
                        }
                        break;
                    case StrongInline s: Inlines(s.Children); break;
                    case EmphasisInline e: Inlines(e.Children); break;
                    case LinkInline l: Inlines(l.Children); break;
                    case FootnoteInline note:
                        note.Number = ++footnotes;
                        r.Footnotes.Add(note);
                        Inlines(note.Children);           // references and citations inside a footnote count
                        break;
                }
        }

        Number(doc.Abstract, 1);
        Number(doc.Blocks, 1);
        // order and footnotes are set only here, after numbering, and Inlines reads them through
        // the closure.
        order = new List<Source>();
        footnotes = 0;
        foreach (var block in doc.AllBlocks())
            Inlines(InlinesOf(block));

        // Author-year sorts by first author's family name, falling back to title and then key,
        // case-insensitively, then by year; numeric style keeps first-cited order in the same
        // list.
        var cited = doc.Style.Citations == CitationStyle.AuthorYear
            ? order.OrderBy(s => Text.BibTex.Authors(s).FirstOrDefault().Family ?? s["title"] ?? s.Key, System.StringComparer.OrdinalIgnoreCase)
                   .ThenBy(s => s["year"]).ToList()
            : order;
        for (int i = 0; i < cited.Count; i++) cited[i].Number = i + 1;
        r.Cited.AddRange(cited);

        // A second pass, because numeric citation text needs each source's number, set only by the
        // loop above.
        foreach (var block in doc.AllBlocks())
            Cites(InlinesOf(block), doc);

        if (r.Cited.Count > 0 && !r.HasBibliography)
        {
            doc.Blocks.Add(new Bibliography());                // cited sources need a bibliography to be listed in
            r.HasBibliography = true;
        }
        return r;
    }

    /// <summary>
    /// doc.Sources[k] finds every key, since Inlines already threw on any key not in Sources.
    /// Author-year text joins with "; " inside parentheses; numeric joins numbers with ", " inside
    /// brackets, such as [1, 3].
    /// </summary>
    static void Cites(IEnumerable<Inline>? inlines, Document doc)
    {
        foreach (var inline in inlines ?? System.Linq.Enumerable.Empty<Inline>())
            switch (inline)
            {
                case CiteInline cite:
                    cite.Text = doc.Style.Citations == CitationStyle.AuthorYear
                        ? "(" + string.Join("; ", cite.Keys.Select(k => Text.BibTex.AuthorYear(doc.Sources[k]))) + ")"
                        : "[" + string.Join(", ", cite.Keys.Select(k => doc.Sources[k].Number)) + "]";
                    break;
                case StrongInline s: Cites(s.Children, doc); break;
                case EmphasisInline e: Cites(e.Children, doc); break;
                case LinkInline l: Cites(l.Children, doc); break;
                case FootnoteInline f: Cites(f.Children, doc); break;
            }
    }

    /// <summary>
    /// A block without an id gets no entry; a repeated id throws, so each id names one block.
    /// </summary>
    static void Label(Resolved r, Block b, string? label)
    {
        if (b.Id is null) return;
        if (r.Targets.ContainsKey(b.Id))
            throw new Runtime.KScriptException(
                $"Two parts of the document have id: {b.Id}. Each id names one section, table, figure or equation.", "Reference", null);
        r.Targets[b.Id] = b;
        r.Labels[b.Id] = label ?? b.Id;
    }

    /// <summary>Everything in a block that can hold inline content.</summary>
    public static IEnumerable<Inline> InlinesOf(Block b) => b switch
    {
        Section s => s.Title,
        Paragraph p => p.Inlines,
        Table t => (t.Caption ?? new List<Inline>())
            .Concat(t.Rows.SelectMany(row => row.Cells).SelectMany(c => c.Inlines)),
        Figure f => f.Caption ?? System.Linq.Enumerable.Empty<Inline>(),
        _ => System.Linq.Enumerable.Empty<Inline>(),
    };
}
