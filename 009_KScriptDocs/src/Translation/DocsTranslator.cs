using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace KScript.Docs.Translation;

// Turns the exported reference into other languages: every page becomes <language>/<page>, with a menu for the languages and a copy
// of the search data in that language. Translations live in a folder of JSON files, one folder per language, each keyed by the English
// text it renders, so a wording is translated once however many pages use it.
public sealed class DocsTranslator {
    // The search data sits in a script as one literal assignment, and only its texts are translated.
    private const string SearchScript = "assets/search.js";

    /// <summary>
    /// Key to translation, from every language's files. A value may be null.
    /// </summary>
    private readonly Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Key to the file it was loaded from, as "&lt;lang&gt;/&lt;name&gt;" without ".json".
    /// </summary>
    private readonly Dictionary<string, string> from = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Key to the file it belongs in for the docs as they are now.
    /// </summary>
    private readonly Dictionary<string, string> owner = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// One piece per kind and English text, in the order first met, which is also the order of all.
    /// </summary>
    private readonly Dictionary<string, Piece> pieces = new Dictionary<string, Piece>(StringComparer.Ordinal);
    private readonly List<Piece> all = new List<Piece>();
    private List<string> files;
    private List<string> pages;

    public List<string> Languages = [];
    public string Folder;
    public string Locales;
    public string Product = "KScript";
    public List<string> Keep = [];

    // Where progress is reported. Null means nobody is listening.
    public TextWriter Output = TextWriter.Null;

    static readonly string[] SearchFields = ["t", "s", "d"];

    // Never read as words: inside these a translation would be moving text the reader must compare against the reference rather than
    // reading. <code>, <kbd> and friends sit inline in ordinary sentences, so their own words must travel with those sentences, as
    // pieces in the middle of them.
    static readonly HashSet<string> Opaque = ["script", "style", "pre", "code", "kbd", "samp", "var", "svg", "math", "template", "textarea", "noscript"];

    // Inline elements, which may appear inside a sentence without the sentence being chopped around them.
    static readonly HashSet<string> Inline = ["a", "abbr", "b", "bdi", "bdo", "br", "cite", "code", "data", "del", "dfn", "em", "i", "img",
        "ins", "kbd", "mark", "q", "s", "samp", "small", "span", "strong", "sub", "sup", "time", "u", "var", "wbr"];

    static readonly string[] Attributes = ["title", "alt", "aria-label", "placeholder"];
    static readonly HashSet<string> Meta = ["description", "og:title", "og:description", "twitter:title", "twitter:description"];

    // Inline code staying as code: translating a command or a file name is translating what the machine must read, not describing it.
    static readonly Regex CodeSpan = new Regex(@"<(code|kbd|samp|var)\b[^>]*>[\s\S]*?</\1>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex AnyTag = new Regex(@"<[^>]+>", RegexOptions.CultureInvariant);
    static readonly Regex Entity = new Regex(@"&[a-z]+;|&#\d+;", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Letters = new Regex(@"\p{L}{2,}", RegexOptions.CultureInvariant);
    static readonly HashSet<string> VoidTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "br", "wbr", "img", "hr", "input", "meta", "link", "source" };
    /// <summary>
    /// Group 1 is a closing slash, group 2 the name and group 3 a self-closing slash, taken only
    /// when it sits right before "&gt;".
    /// </summary>
    static readonly Regex Tag = new Regex(@"<(/?)([a-z][a-z0-9-]*)\b[^>]*?(/?)>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches &lt;1&gt;, &lt;/1&gt;, &lt;2/&gt; and &lt;c3/&gt;.
    /// </summary>
    static readonly Regex Placeholder = new Regex(@"</?c?\d+/?>", RegexOptions.CultureInvariant);

    // How to address the reader, for the translator. Only what changes the translation: the formality, and that code is being asked
    // about.
    static readonly Dictionary<string, string> Language = new Dictionary<string, string> {
        ["es"] = "Spanish (Spain), addressing the reader as tú",
        ["fr"] = "French (France), addressing the reader as vous",
        ["de"] = "German, addressing the reader as du",
        ["pt-BR"] = "Brazilian Portuguese, addressing the reader as você",
        ["pt"] = "Brazilian Portuguese, addressing the reader as você",
        ["it"] = "Italian, addressing the reader as tu",
        ["ru"] = "Russian, addressing the reader as вы",
        ["ja"] = "Japanese, in polite です/ます form",
        ["zh-CN"] = "Simplified Chinese",
        ["zh"] = "Simplified Chinese",
        ["ko"] = "Korean, in polite 해요체"
    };

    // The languages' names in their own words.
    static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
        ["en"] = "English",
        ["es"] = "Español",
        ["fr"] = "Français",
        ["de"] = "Deutsch",
        ["pt-BR"] = "Português (Brasil)",
        ["pt"] = "Português",
        ["it"] = "Italiano",
        ["ru"] = "Русский",
        ["ja"] = "日本語",
        ["zh-CN"] = "简体中文",
        ["zh"] = "中文",
        ["ko"] = "한국어"
    };

    // The menu's label in each language, so it reads in the language of the page it sits on.
    static readonly Dictionary<string, string> LanguageLabel = new Dictionary<string, string> {
        ["en"] = "Language",
        ["es"] = "Idioma",
        ["fr"] = "Langue",
        ["de"] = "Sprache",
        ["pt-BR"] = "Idioma",
        ["pt"] = "Idioma",
        ["it"] = "Lingua",
        ["ru"] = "Язык",
        ["ja"] = "言語",
        ["zh-CN"] = "语言",
        ["zh"] = "语言",
        ["ko"] = "언어"
    };

    // The notice under the menu: the reference is written in English and the other languages are translated from it automatically.
    static readonly Dictionary<string, string> Machine = new Dictionary<string, string> {
        ["en"] = "Other languages are translated automatically from English.",
        ["es"] = "Traducido automáticamente del inglés, que es la versión original.",
        ["fr"] = "Traduit automatiquement de l’anglais, qui fait foi.",
        ["de"] = "Automatisch aus dem Englischen übersetzt; das englische Original ist maßgeblich.",
        ["pt-BR"] = "Traduzido automaticamente do inglês, que é a versão original.",
        ["pt"] = "Traduzido automaticamente do inglês, que é a versão original.",
        ["it"] = "Tradotto automaticamente dall’inglese, che è la versione originale.",
        ["ru"] = "Переведено автоматически с английского; оригинал на английском.",
        ["ja"] = "英語から自動翻訳されています。原文は英語です。",
        ["zh-CN"] = "由英文自动翻译，以英文原文为准。",
        ["zh"] = "由英文自动翻译，以英文原文为准。",
        ["ko"] = "영어에서 자동 번역되었습니다. 원문은 영어입니다."
    };

    /// <summary>
    /// One place a text appears in one parsed page; Set writes its translation into that tree.
    /// </summary>
    private sealed class Unit {
        public string Kind;
        public string Source;
        public Action<string> Set;
    }

    /// <summary>
    /// One distinct English text. Groups stays empty when it appears only in the search data.
    /// </summary>
    private sealed class Piece {
        public string Kind;
        public string Source;
        public readonly SortedSet<string> Groups = new SortedSet<string>(StringComparer.Ordinal);
    }

    private sealed record SearchIndex(string Head, JsonArray Data, string Tail);

    // Whether a string is words at all. A page's HTML has plenty of it: indentation, the inline code between two words that mean
    // nothing joined together, entities and punctuation on their own.
    private static bool HasWords(string html) => Letters.IsMatch(Entity.Replace(AnyTag.Replace(CodeSpan.Replace(html, " "), " "), " "));

    // An element every one of whose children is text or another inline element: one sentence, however its spans are styled inside it.
    private static bool IsInline(HtmlNode n) {
        if (n is HtmlText) return true;
        // One non-inline descendant makes the whole element non-inline.
        return n is HtmlElement e && Inline.Contains(e.LowerName) && e.Children.All(IsInline);
    }

    // The things that are actually words, in document order.
    //
    // A stretch of mixed content is translated whole rather than broken round its tags: "You can read the <x> variable as <y>" is one
    // job to do, and a translator given it has far more to work with than pieces with their context taken out. The tags travel with
    // the sentence as numbered placeholders.
    private static List<Unit> Units(HtmlElement root) { var found = new List<Unit>(); Visit(root, found); return found; }

    private static void Visit(HtmlElement el, List<Unit> found) {
        string tag = el.LowerName;
        // The menu added by AddMenu is skipped, so its words never become pieces when the
        // published English pages are read again.
        if (Opaque.Contains(tag) || (el.Name != null && el.HasClass("lang-menu"))) return;
        if (el.Name != null) {
            // Only elements Visit reaches get their attributes read. A title or alt on an inline
            // element inside a sentence travels in that sentence's html piece.
            foreach (string attr in Attributes) {
                string value = el.GetAttribute(attr);
                if (!string.IsNullOrEmpty(value) && HasWords(value)) found.Add(new Unit { Kind = "text", Source = value, Set = t => el.SetAttribute(attr, t) });
            }
            if (tag == "meta") {
                // Open Graph tags name themselves by property rather than name. Meta names are
                // matched case-sensitively.
                string name = el.GetAttribute("name") ?? el.GetAttribute("property"), value = el.GetAttribute("content");
                if (!string.IsNullOrEmpty(name) && Meta.Contains(name) && !string.IsNullOrEmpty(value) && HasWords(value)) found.Add(new Unit { Kind = "text", Source = value, Set = t => el.SetAttribute("content", t) });
            }
            if (tag == "title") {
                string value = el.Text;
                if (HasWords(value)) found.Add(new Unit { Kind = "text", Source = value, Set = t => el.SetContent(EscapeText(t)) });
                // A title's text is all of it; nothing inside it is visited.
                return;
            }
        }

        var run = new List<HtmlNode>();

        // The sentence's words, as one translatable piece. The spaces either side of them aren't given to the translator: They're the
        // page's, and they go round whatever it gives back.
        void Flush() {
            if (run.Count > 0) {
                // A copy, because run is cleared at the end of Flush while Set runs much later,
                // from Publish; Set needs the nodes as they were gathered.
                var nodes = run.ToList();
                string all = string.Concat(nodes.Select(n => n.ToString()));
                // For "  Run <b>it</b>\n" lead is "  ", tail is "\n" and core is "Run <b>it</b>".
                // On all-whitespace text lead and tail each cover the whole string, so their sum
                // is at least the length and core is empty.
                string lead = Regex.Match(all, @"^\s*").Value, tail = Regex.Match(all, @"\s*$").Value;
                string core = lead.Length + tail.Length >= all.Length ? string.Empty : all.Substring(lead.Length, all.Length - tail.Length - lead.Length);
                if (core.Length > 0 && HasWords(core)) found.Add(new Unit {
                    Kind = "html",
                    Source = core,
                    Set = t => {
                        // The page's own leading and trailing spaces go back round the
                        // translation. Whitespace isn't collapsed here, so the spacing stays as
                        // the translation gives it.
                        List<HtmlNode> replaced = HtmlTree.Parse(lead + t + tail, comments: false, page: false).Children.ToList();
                        HtmlElement parent = nodes[0].Parent;
                        // Looked up when Set runs, not when the run is found: another run's Set in
                        // the same parent may have shifted the indexes by then.
                        int index = parent.Children.IndexOf(nodes[0]);
                        parent.Children.RemoveRange(index, nodes.Count);
                        parent.Children.InsertRange(index, replaced);
                        // Parse gives the new nodes another parent, so they're reattached here.
                        // Otherwise a later Set in this parent, or the output, would see stale
                        // parents.
                        foreach (HtmlNode c in replaced) c.Parent = parent;
                    }
                });
            }
            run.Clear();
        }

        foreach (HtmlNode n in el.Children.ToList()) {
            // Consecutive inline nodes build up one sentence. Any other child ends it and is
            // searched on its own.
            if (IsInline(n)) { run.Add(n); continue; }
            Flush();
            if (n is HtmlElement child) Visit(child, found);
        }
        Flush();
    }

    private static string EscapeText(string t) => t.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    // A piece's markup with its tags tucked away: what a translator is shown and checked against, so that only the words travel.
    internal static (string Shown, List<string> Saved) Mask(string html) {
        // Code spans are swapped out first, so tags inside them are never numbered. For example
        // "Run <code>x</code> or <a href=\"y\">this</a><br>" becomes "Run <c1/> or
        // <2>this</2><3/>", with saved holding "<code>x</code>", "<a href=\"y\">" and "<br>".
        var saved = new List<string>();
        string masked = CodeSpan.Replace(html, m => { saved.Add(m.Value); return $"<c{saved.Count}/>"; });
        var open = new Stack<int>();
        masked = Tag.Replace(masked, m => {
            string closing = m.Groups[1].Value, name = m.Groups[2].Value;
            // The Tag pattern also matches the <cN/> placeholders just inserted, and they pass
            // through unchanged.
            if (Regex.IsMatch(name, @"^c\d+$")) return m.Value;
            // A closing tag isn't saved: it takes the number of the innermost tag still open.
            // Unmask rebuilds it from that opener's name. A closing tag with nothing open stays as
            // written.
            if (closing.Length > 0) return open.Count > 0 ? $"</{open.Pop()}>" : m.Value;
            saved.Add(m.Value);
            int n = saved.Count;
            // "<br/>" or a void tag like "<img src=\"a/b\">" becomes <n/> and never opens
            // anything.
            if (m.Groups[3].Value.Length > 0 || VoidTags.Contains(name)) return $"<{n}/>";
            open.Push(n);
            return $"<{n}>";
        });
        return (masked, saved);
    }

    // The placeholders in a piece, as a set of the names needed: everything but position, so a translator may move one round its
    // sentence without ever being able to lose one.
    private static string Placeholders(string s) =>
        string.Join(",", Placeholder.Matches(s).Select(m => m.Value).OrderBy(v => v, StringComparer.Ordinal));

    // A translation given back, turned into the markup it stands for, or refused where it has not kept the placeholders or has added
    // tags of its own: published markup is never half-altered, even under a translator that has no idea what it was shown.
    internal static string Unmask(string translation, string source) {
        (string shown, List<string> saved) = Mask(source);
        // The sorted lists must be equal, so a placeholder dropped, repeated or invented fails.
        // "<2>this</2><3/>" and "<3/><2>this</2>" give the same list.
        if (Placeholders(shown) != Placeholders(translation)) return null;
        string half = Regex.Replace(translation, "<[^>]*$", string.Empty);   // A tag cut off before its close, at the very end.
        // Any "<" that doesn't start a placeholder refuses the whole translation, including a
        // stray "a < b".
        if (Regex.IsMatch(half, @"<(?!/?c?\d+/?>)")) return null;
        string restored = Regex.Replace(translation, @"<c(\d+)/>", m => Saved(m.Groups[1].Value));
        restored = Regex.Replace(restored, @"<(\d+)/>", m => Saved(m.Groups[1].Value));
        restored = Regex.Replace(restored, @"<(\d+)>", m => Saved(m.Groups[1].Value));
        return Regex.Replace(restored, @"</(\d+)>", m => "</" + OpenTag(m.Groups[1].Value) + ">");
        string Saved(string i) => int.TryParse(i, out int x) && x >= 1 && x <= saved.Count ? saved[x - 1] : "undefined";
        string OpenTag(string i) => Regex.Match(Saved(i), @"^<([a-z][a-z0-9-]*)", RegexOptions.IgnoreCase) is { Success: true } t ? t.Groups[1].Value : "undefined";
    }

    private static string Accept(Piece p, string t) {
        // Whitespace-only answers count as refused. Import has already skipped empty ones.
        if (string.IsNullOrWhiteSpace(t)) return null;
        // Plain text goes into attributes and the title as text, so angle brackets are taken only
        // where the English already had some.
        if (p.Kind == "text") return Regex.IsMatch(t, @"[<>]") && !Regex.IsMatch(p.Source, @"[<>]") ? null : t;
        return Unmask(t, p.Source);
    }

    // The key a piece is translated under, in one language.
    internal static string Key(string lang, string kind, string source) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes($"{lang}\0{kind}\0{source}"))).Replace('+', '-').Replace('/', '_').TrimEnd('=')[..22];

    // What a translator is told about a language's pieces.
    private string Notes(string lang) =>
        $"Translate KScript's docs ({Product}, by Sydarel) from British English into {Language[lang]}. Fill in \"t\" for every piece.\n" +
        "- \"html\" pieces: keep every placeholder (<1>…</1>, <2/>, <c3/>) exactly once; move one only where the grammar needs the words in another order. Translate only the words.\n" +
        "- Never translate code, file names, paths, URLs, command line flags, settings names or keyboard keys. Keep these names in English: " +
        string.Join(", ", new[] { Product, "Sydarel" }.Concat(Keep)) + ".\n" +
        "- \"text\" pieces are plain text: answer in plain text.\n" +
        "- Write as a native technical writer would: short, plain sentences, the same tone as the English, the words a developer in that language actually uses. Don't add or leave out anything.\n" +
        "- A piece with nothing to translate (a name, a number, code) stays as it is.";

    private static string Shown(Piece p) => p.Kind == "html" ? Mask(p.Source).Shown : p.Source;

    private void LoadCache() {
        if (!Directory.Exists(Locales)) return;
        foreach (string dir in Directory.GetDirectories(Locales).OrderBy(d => d, StringComparer.Ordinal)) {
            string code = Path.GetFileName(dir);
            foreach (string file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                string name = Path.GetRelativePath(dir, file).Replace('\\', '/');
                JsonObject o = JsJson.Parse(File.ReadAllText(file)) as JsonObject ?? throw new FormatException(file + " isn't a JSON object of translations.");
                // name[..^5] drops ".json", so fr/guide-setup.json is recorded as
                // "fr/guide-setup". Files are read in ordinal order, so where two files share a
                // key the last one read wins.
                foreach (KeyValuePair<string, JsonNode> e in o) { cache[e.Key] = e.Value?.GetValue<JsonElement>().GetString(); from[e.Key] = code + "/" + name[..^5]; }
            }
        }
    }

    private static void WriteMap(string file, IDictionary<string, string> entries) {
        var lines = entries.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => JsJson.Quote(k) + ":" + JsJson.Quote(entries[k]));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "{\n" + string.Join(",\n", lines) + "\n}\n");
    }

    private int SaveCache(Dictionary<string, string> entries) {
        var owned = new Dictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);
        int orphaned = 0;
        foreach (var e in entries) {
            // A key on a page of the docs now goes to the file for where it appears now. Otherwise
            // it stays in the file it was loaded from.
            string end = owner.TryGetValue(e.Key, out string current) ? current : from.TryGetValue(e.Key, out string before) ? before : null;
            if (end == null) { orphaned++; continue; }
            if (!owned.TryGetValue(end, out var map)) owned[end] = map = new SortedDictionary<string, string>(StringComparer.Ordinal);
            map[e.Key] = e.Value;
        }
        if (orphaned > 0) Output.WriteLine($"Warning: {orphaned} translations aren't on any page of these docs and had no file yet, so they were left out");
        // A file that was read but now keeps no key is deleted, so moving or pruning every key out
        // of a file removes the file.
        foreach (string prior in from.Values.Distinct()) if (!owned.ContainsKey(prior)) File.Delete(Path.Combine(Locales, prior + ".json"));
        foreach (var kv in owned) WriteMap(Path.Combine(Locales, kv.Key + ".json"), kv.Value);
        return entries.Count - orphaned;
    }

    // Every text of the docs, in the order --missing works it into a todo file: each page's HTML, then the search data.
    private void FindPieces() {
        files = Walk(string.Empty);
        pages = files.Where(f => f.EndsWith(".html", StringComparison.Ordinal)).ToList();
        foreach (string file in pages) foreach (Unit u in Units(Read(file))) Note(u.Kind, u.Source, GroupOf(file));
        // Search texts have the kind "text", so they share one piece, and one translation, with a
        // page attribute or title of the same wording.
        if (ReadSearch() is { } index) foreach ((JsonObject _, string _, string text) in SearchTexts(index)) if (HasWords(text)) Note("text", text, null);
        // For each language, a piece's file is "<lang>/search" when it appears only in the search
        // data. It is "<lang>/shared" when it appears in two or more page groups, and otherwise
        // "<lang>/<its one group>".
        foreach (string lang in Languages) foreach (Piece p in all) owner[Key(lang, p.Kind, p.Source)] = lang + "/" + (p.Groups.Count == 0 ? "search" : p.Groups.Count > 1 ? "shared" : p.Groups.Min);
    }

    // Every file of the docs, relative to their folder and in name order, leaving out the languages' own copies at the top.
    private List<string> Walk(string rel) {
        var found = new List<string>();
        foreach (string entry in Directory.GetFileSystemEntries(Path.Combine(Folder, rel)).OrderBy(e => Path.GetFileName(e), StringComparer.Ordinal)) {
            string name = Path.GetFileName(entry);
            string path = rel.Length == 0 ? name : rel + "/" + name;
            bool isDir = Directory.Exists(entry);
            // Only top-level folders named by a language being translated are skipped. Those are
            // Publish's own copies, which would otherwise be read as English pages.
            if (rel.Length == 0 && isDir && Languages.Contains(name)) continue;
            if (isDir) found.AddRange(Walk(path));
            else found.Add(path);
        }
        return found;
    }

    /// <summary>
    /// Publish reads pages with these same options. Sources, and so keys, only match when both
    /// parse alike.
    /// </summary>
    private HtmlElement Read(string file) => HtmlTree.Parse(File.ReadAllText(Path.Combine(Folder, file)), comments: true, page: true);

    // The file a page's pieces are kept under: the first two parts of its path.
    private static string GroupOf(string file) => string.Join("-", Regex.Replace(file, @"\.html$", string.Empty).Split('/').Take(2));

    // One English text to translate, and every place it appears: the same wording in many pages is one job to do.
    private void Note(string kind, string source, string group) {
        // The kind is part of the identity: the same words as an html run and as plain text are
        // two pieces.
        string id = kind + "\0" + source;
        if (!pieces.TryGetValue(id, out Piece p)) { all.Add(p = pieces[id] = new Piece { Kind = kind, Source = source }); }
        if (group != null) p.Groups.Add(group);
    }

    // The search data's array, with the script around it kept as it was.
    private SearchIndex ReadSearch() {
        string file = Path.Combine(Folder, SearchScript);
        if (!File.Exists(file)) return null;
        // The head runs lazily to the first "=" before "["; the array runs to the last "]". Only
        // an optional ";" and whitespace may follow it. For "window.S = [...];\n" the head is
        // "window.S = " and the tail is ";\n". Without a match there are no search pieces and no
        // translated search script.
        Match match = Regex.Match(File.ReadAllText(file), @"^([\s\S]*?=\s*)(\[[\s\S]*\])(\s*;?\s*)$");
        return match.Success && JsJson.Parse(match.Groups[2].Value) is JsonArray data ? new SearchIndex(match.Groups[1].Value, data, match.Groups[3].Value) : null;
    }

    // Each entry's texts, together with a way of putting a translation in their place.
    private static IEnumerable<(JsonObject Entry, string Field, string Text)> SearchTexts(SearchIndex index) {
        foreach (JsonNode node in index.Data) {
            if (node is not JsonObject entry) continue;
            foreach (string field in SearchFields)
                if (entry[field] is JsonValue v && v.GetValue<JsonElement>() is { ValueKind: JsonValueKind.String } t) yield return (entry, field, t.GetString());
        }
    }

    private void Prepare() {
        if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder)) throw new ArgumentException("There's no folder of docs at " + Folder + ". Write one with kscript docs --export-to first.");
        // With no languages given, every folder under Locales is one.
        if (Languages.Count == 0 && Directory.Exists(Locales)) Languages = Directory.GetDirectories(Locales).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (Languages.Count == 0) throw new ArgumentException("No languages to translate into: " + Locales + " has no language folders, and --langs names none.");
        // Notes looks the language up, so an unknown code is stopped here rather than partway
        // through.
        foreach (string lang in Languages) if (!Language.ContainsKey(lang)) throw new ArgumentException($"KScript can't describe {lang} to a translator yet. The languages it knows: {string.Join(", ", Language.Keys)}.");
        LoadCache();
        FindPieces();
    }

    // The work that's left, as a todo file filled in by a translator and brought back by Import. One object per language rather
    // than one array: the notes on the register sit beside the work, and that isn't a thing to repeat on every piece.
    public int WriteMissing(string todo) {
        Prepare();
        var work = new JsonObject();
        int total = 0;
        foreach (string lang in Languages) {
            List<Piece> missing = MissingFor(lang);
            total += missing.Count;
            if (missing.Count == 0) continue;
            var pieces = new JsonArray();
            // For example {"id":"…","html":"Run <c1/> or <2>this</2>","t":""}. The property name
            // tells the translator which rule applies.
            foreach (Piece p in missing) pieces.Add(new JsonObject { ["id"] = Key(lang, p.Kind, p.Source), [p.Kind] = Shown(p), ["t"] = string.Empty });
            work[lang] = new JsonObject { ["notes"] = Notes(lang), ["pieces"] = pieces };
        }
        File.WriteAllText(todo, JsJson.Write(Reparse(work), indent: 1) + "\n");
        foreach (string lang in Languages) Output.WriteLine($"{lang}: {MissingFor(lang).Count} of {all.Count} pieces to translate");
        Output.WriteLine(total > 0 ? $"Wrote {total} pieces to {todo}: fill in each \"t\", then import them." : "Every piece is translated.");
        return 0;
    }

    private static JsonNode Reparse(JsonNode node) => JsJson.Parse(node.ToJsonString());

    /// <summary>
    /// ContainsKey, so a key loaded with a null value counts as translated here, yet Publish skips
    /// it and the text stays in English.
    /// </summary>
    private List<Piece> MissingFor(string lang) => all.Where(p => !cache.ContainsKey(Key(lang, p.Kind, p.Source))).ToList();

    // Merge a todo file's translations in: a translation for no piece of these docs, or that doesn't keep the markup it stands for,
    // is dropped with a note: the page falls back to its English text where there's no translation.
    public int Import(string todo, bool prune) {
        Prepare();
        var pieces = new Dictionary<string, Piece>(StringComparer.Ordinal);
        // The language is hashed into the key, so one id names one piece in one language. The
        // batch's name is used only in messages.
        foreach (string lang in Languages) foreach (Piece p in all) pieces[Key(lang, p.Kind, p.Source)] = p;

        JsonObject document = JsJson.Parse(File.ReadAllText(todo)) as JsonObject ?? throw new FormatException(todo + " isn't the file --missing writes.");
        int added = 0;
        var refused = new List<string>();
        foreach (KeyValuePair<string, JsonNode> batch in document) {
            if (batch.Value is not JsonObject o || o["pieces"] is not JsonArray list) continue;
            foreach (JsonNode node in list) {
                if (node is not JsonObject piece) continue;
                string t = StringOf(piece["t"]);
                if (string.IsNullOrEmpty(t)) continue;
                string id = StringOf(piece["id"]);
                if (id == null || !pieces.TryGetValue(id, out Piece p)) { refused.Add(batch.Key + " " + id + ": no such piece in these docs (were they exported again since --missing?)"); continue; }
                string tt = Accept(p, t);
                if (tt == null) { string shown = Shown(p); refused.Add($"{batch.Key} {id}: the placeholders don't match the English: " + Clip(shown, 80)); continue; }
                // Where one id appears twice, the later answer is kept.
                cache[id] = tt;
                added++;
            }
        }
        // A translation is written against the English it renders, so rewording that sentence creates a piece that the old one isn't
        // there for: left alone, the old file keeps its line for a sentence that no longer exists. With pruning, what each language's
        // files hold is what this version of the docs says.
        var kept = cache;
        if (prune) {
            // Only the languages in Languages count as live. With pruning, every other language's
            // translations are dropped, and SaveCache deletes their files.
            var live = new HashSet<string>(Languages.SelectMany(lang => all.Select(p => Key(lang, p.Kind, p.Source))), StringComparer.Ordinal);
            kept = cache.Where(e => live.Contains(e.Key)).ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal);
        }
        SaveCache(kept);
        foreach (string r in refused) Output.WriteLine("Refused: " + r);
        int left = Languages.Sum(lang => MissingFor(lang).Count);
        Output.WriteLine($"Added {added} translations to {Locales}; {refused.Count} rejected; {left} pieces still to translate.");
        // Any refusal gives exit code 1, though the accepted ones are still saved.
        return refused.Count > 0 ? 1 : 0;
    }

    private static string Clip(string s, int length) => s.Length <= length ? s : s[..length];

    private static string StringOf(JsonNode node) => node is JsonValue v && v.GetValue<JsonElement>() is { ValueKind: JsonValueKind.String } s ? s.GetString() : null;

    // Whether every qualifying piece has a translation; for a build that mustn't go out half translated.
    public int Check(string howToFix) {
        Prepare();
        int missing = 0;
        foreach (string lang in Languages) {
            int left = MissingFor(lang).Count;
            missing += left;
            Output.WriteLine(lang + ": " + (left > 0 ? $"{left} of {all.Count} pieces have no translation" : "every piece is translated"));
        }
        if (missing == 0) return 0;
        // At most three per language and fifteen in all.
        foreach (string line in Languages.SelectMany(lang => MissingFor(lang).Take(3).Select(p => lang + ": " + Clip(Shown(p), 100))).Take(15)) Output.WriteLine("  " + line);
        Output.WriteLine($"{missing} pieces of the docs have no translation. {howToFix}");
        return 1;
    }

    // Write every language's copy of the docs, each the whole reference again, each page carrying a menu of the others.
    public int Publish() {
        Prepare();
        foreach (string lang in Languages) {
            int left = MissingFor(lang).Count;
            if (left > 0) Output.WriteLine($"Warning: {lang}: {left} pieces have no translation, so they stay in English");
        }
        foreach (string lang in Languages) {
            // The copies go inside the docs folder itself, which is why Walk skips these folders.
            string root = Path.Combine(Folder, lang);
            foreach (string file in files) {
                string target = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                // Styles, scripts and anything else that isn't a page is copied across as it is.
                if (!pages.Contains(file)) File.Copy(Path.Combine(Folder, file), target, overwrite: true);
            }
            foreach (string file in pages) {
                HtmlElement doc = Read(file);
                // Units are gathered from this fresh parse, so each Set changes this page's tree
                // only.
                foreach (Unit u in Units(doc)) if (cache.TryGetValue(Key(lang, u.Kind, u.Source), out string t) && t != null) u.Set(t);
                doc.Find("html")?.SetAttribute("lang", lang);
                AddMenu(doc, file, lang);
                File.WriteAllText(Path.Combine(root, file), doc.ToString());
            }

            // The search data: only its entries' texts change, and the rest of the script is written back untouched.
            if (ReadSearch() is { } index) {
                // Gathered first, so fields are set once the entries are no longer being
                // enumerated.
                foreach ((JsonObject entry, string field, string text) in SearchTexts(index).ToList()) {
                    if (cache.TryGetValue(Key(lang, "text", text), out string t))
                        entry[field] = JsonValue.Create(JsonDocument.Parse(JsJson.Quote(t)).RootElement.Clone());
                }
                File.WriteAllText(Path.Combine(root, SearchScript), index.Head + JsJson.Write(index.Data) + index.Tail);
            }
        }

        // The English reference gets the same menu, so no page leaves a reader without one.
        foreach (string file in pages) {
            HtmlElement doc = Read(file);
            AddMenu(doc, file, "en");
            File.WriteAllText(Path.Combine(Folder, file), doc.ToString());
        }
        return 0;
    }

    // Puts the language menu in the page's header, the redirect to a chosen language in an English page's head, and the scripts that
    // remember a choice at the end of the body. A page that already has a menu is left alone.
    private void AddMenu(HtmlElement root, string file, string lang) {
        if (root.Find(".lang-menu") != null) return;
        root.Find("header")?.Insert(atStart: false, LanguageMenu(file, lang));
        if (lang == "en") root.Find("head")?.Insert(atStart: true, LanguageScript(file));
        // The cookie keeps the base subtag lowercased, so "pt-BR" is kept as "pt". Its max-age is
        // 365 days.
        root.Find("body")?.Insert(atStart: false, Remember + VersionScript(file, lang));
    }

    private static string Repeat(string s, int n) => string.Concat(Enumerable.Repeat(s, Math.Max(0, n)));

    // On an English page, sends a reader who asked for a language, by ?lang= or the remembered cookie, to that language's copy of the
    // page. The 404 page only does so when it is served under its own address.
    private string LanguageScript(string file) {
        int up = file.Split('/').Length - 1;
        // The keys are base subtags, matching what the menu's cookie stores. "pt-PT" or "pt" both
        // lead to "pt-BR" if that is listed.
        string codes = "{" + string.Join(",", Languages.Select(l => JsJson.Quote(l.Split('-')[0].ToLowerInvariant()) + ":" + JsJson.Quote(l))) + "}";
        // The "../" prefix is worked out from this file's own place, so it only holds when the
        // page is served at its own address.
        string notFound = file == NotFoundFile ? "if(!/\\/404(\\.html)?$/.test(location.pathname))return;" : string.Empty;
        // replace keeps the English page out of the history. The hash carries over.
        return $"<script>(function(){{{notFound}var c={codes},q=new URLSearchParams(location.search).get('lang'),m=document.cookie.match(/(?:^|; )sydarel_lang=([^;]*)/),w=(q||(m&&decodeURIComponent(m[1]))||'').split('-')[0].toLowerCase(),l=c[w];if(l)location.replace('{Repeat("../", up)}'+l+'/{file}'+location.hash);}})();</script>";
    }

    // When the version picker changes, goes to this page in the chosen version and language, falling back to that version's language
    // root, its copy of the page in English and then its home: each but the last is tried with a HEAD request first.
    private static string VersionScript(string file, string lang) {
        int up = file.Split('/').Length - 1;
        // For "guide/setup.html" in fr, home is "../../" and prefix is "fr/". For English pages
        // home is "../".
        string home = Repeat("../", up + (lang == "en" ? 0 : 1)), prefix = lang == "en" ? string.Empty : lang + "/";
        // Capture and stopImmediatePropagation keep other change handlers from navigating as well.
        const string start = "<script>document.addEventListener('change',function(e){var p=e.target;if(!p||p.id!=='version-picker')return;e.stopImmediatePropagation();";
        // The parent becomes the list of versions when the current folder is "latest" or looks
        // like a version number. Duplicates are removed from the tries; the last is gone to
        // unchecked, and a failed request goes to the URL it tried.
        const string rest = "name=top.pathname.split('/').slice(-2)[0],all=/^(latest|[0-9][0-9A-Za-z.-]*)$/.test(name)?new URL('../',top):top,at=location.href.split(/[?#]/)[0],here=top.href+lang,page=at.indexOf(here)===0?at.slice(here.length):'',to=new URL(encodeURIComponent(p.value)+'/',all).href,tries=[to+lang+page,to+lang,to+page,to].filter(function(u,i,a){return a.indexOf(u)===i;});(function next(i){if(i>=tries.length-1||!window.fetch){location.href=tries[Math.min(i,tries.length-1)];return;}fetch(tries[i],{method:'HEAD'}).then(function(r){if(r.ok)location.href=tries[i]+(i?'':location.hash);else next(i+1);},function(){location.href=tries[i];});})(0);},true);</script>";
        return start + $"var top=new URL({JsJson.Quote(home == string.Empty ? "./" : home)},location.href),lang={JsJson.Quote(prefix)}," + rest;
    }

    // The menu of languages, English first, each linking to this page's copy in it and the current one marked; its label and
    // notice are in the current language.
    private string LanguageMenu(string file, string current) {
        int depth = file.Split('/').Length - 1;
        // Translated pages sit one folder deeper, under their language.
        string up = Repeat("../", depth + (current != "en" ? 1 : 0));
        string entries = string.Concat(new[] { "en" }.Concat(Languages).Select(l => {
            string href = up + (l == "en" ? string.Empty : l + "/") + file,
                   mark = l == current ? " aria-current=\"true\"" : string.Empty;
            string native = Names.TryGetValue(l, out string name) ? name : l;
            return $"<li><a href=\"{href}\" hreflang=\"{l}\" lang=\"{l}\" data-lang=\"{l}\"{mark}>{native}</a></li>";
        }));
        string label = LanguageLabel.TryGetValue(current, out string words) ? words : "Language", native = Names.TryGetValue(current, out string showing) ? showing : current;
        return $"<details class=\"lang-menu\"><summary aria-label=\"{label}: {native}\">" +
            "<svg class=\"lang-globe\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M3 12h18M12 3c2.5 2.6 3.8 5.6 3.8 9s-1.3 6.4-3.8 9c-2.5-2.6-3.8-5.6-3.8-9S9.5 5.6 12 3Z\"/></svg><span class=\"lang-code\">" +
            current.Split('-')[0].ToUpperInvariant() + "</span><svg class=\"lang-chevron\" viewBox=\"0 0 16 16\" aria-hidden=\"true\"><path d=\"m4 6 4 4 4-4\"/></svg></summary>" +
            $"<div class=\"lang-panel\"><p class=\"lang-head\">{label}</p><ul>{entries}</ul><p class=\"lang-note\">{(Machine.TryGetValue(current, out string notice) ? notice : Machine["en"])}</p></div></details>";
    }

    // The page served for addresses that don't exist.
    private const string NotFoundFile = "404.html";

    // Closes the menu on a click outside it, and remembers a language chosen from it in a cookie for a year.
    private const string Remember = "<script>document.addEventListener('click',function(e){var m=document.querySelector('.lang-menu');if(m&&m.open&&!m.contains(e.target))m.open=false;var a=e.target.closest&&e.target.closest('.lang-menu a[data-lang]');if(!a)return;var s=/(^|\\.)sydarel\\.co\\.uk$/.test(location.hostname)?'; domain=sydarel.co.uk':'';document.cookie='sydarel_lang='+a.dataset.lang.split('-')[0].toLowerCase()+'; path=/; max-age=31536000; SameSite=Lax'+s+(location.protocol==='https:'?'; Secure':'');});</script>";
}
