/*
 * Supplies completion and hover helpers for a markup-based script language. They cover factory
 * item lists, model setting values, rule names inside a type's argument brackets, and `$config`
 * member paths traced to the configuration layer that defines them. Most helpers scan the raw
 * source outward from the cursor with the lexer's identifier tests instead of walking a syntax
 * tree. They return a span to replace and a set of names already written, so no offered name is
 * written twice. `TypeArgumentAt` serves both completion and `TypeBodyHover`, and `ConfigField`
 * hands each file layer to `JsonKey` or `ScriptKey`, letting a later layer override an earlier
 * one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using KScript.Syntax.Grammar;
using System.Collections.Generic;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>
    /// Locates a factory item list at the cursor, giving back the identifier around the cursor as
    /// the span to replace and the names written elsewhere in the list; null unless
    /// `FactoryItemsBefore` applies right up to the cursor.
    /// </summary>
    private static (TextSpan Replace, HashSet<string> Listed)? FactoryItemsAt(
        DocumentAnalysis analysis, MarkupElement owner, int offset)
    {
        var text = analysis.Source.Text;
        var bodyStart = owner.ContentSpan.Start;
        if (offset < bodyStart || offset > text.Length) return null;
        // The match is limited to the element body up to the cursor, so the regex never sees text
        // after the offset.
        var match = FactoryItemsBefore.Match(text, bodyStart, offset - bodyStart);
        // A match that ends before the cursor means something else was typed after the list, so no
        // items are offered.
        if (!match.Success || match.Index + match.Length != offset) return null;
        var start = offset;
        while (start > 0 && Lexer.IsIdentChar(text[start - 1])) start--;
        var end = offset;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        // Walk on over names, blanks and commas, stopping at a trailing `_`.
        var walk = offset;
        // Example: with `b_c` ahead the walk goes on through the `_`, but with `b_` followed by a
        // blank it stops before the `_`.
        while (walk < text.Length
                && (Lexer.IsIdentChar(text[walk]) || text[walk] is '\t' or '\n' or '\r' or ' ' or ',')
                && (text[walk] != '_' || walk + 1 < text.Length && Lexer.IsIdentChar(text[walk + 1])))
            walk++;
        // Everything already listed, except the item under the cursor.
        var typed = match.Groups[1].Value + text[offset..walk];
        var current = text[start..end];
        // `Item1` of each split entry is the name; dropping the word under the cursor keeps it
        // offered while it is being edited.
        var listed = NameList.Split(typed, false)
            .Select(item => item.Item1).Where(name => name != current).ToHashSet(StringComparer.Ordinal);
        return (TextSpan.FromBounds(start, end), listed);
    }

    // No offered name is written twice.
    private static List<CompletionItem> FactoryItemCompletions(DocumentAnalysis analysis, MarkupElement owner, TextSpan replace, HashSet<string> listed)
    {
        // The owner's trimmed `name` attribute is the parent whose factory results are listed; a
        // missing or blank name yields no items.
        var parent = owner.GetAttributeValue("name")?.Trim();
        if (string.IsNullOrEmpty(parent)) return [];
        // The zero-padded index as `SortText` keeps the order `FactoryCandidates` returns.
        return [.. analysis.FactoryCandidates(parent)
            .Where(name => !listed.Contains(name))
            .Select((name, i) => new CompletionItem
            {
                Label = name, Kind = CompletionKind.Constant, Detail = $"made from {parent}",
                Documentation = $"`type {name} with [{parent}]`: a value {parent}'s factory can give back.",
                ReplaceSpan = replace, SortText = i.ToString("D3"),
            })];
    }

    /// <summary>
    /// The `fn` keyword item inserts the statement snippet over the given span; its documentation
    /// is null when the catalog has no `fn` element.
    /// </summary>
    private CompletionItem BodyFnItem(TextSpan replace) => new()
    {
        Label = "fn",
        Kind = CompletionKind.Keyword,
        Detail = "method",
        Documentation = Catalog.GetElement("fn")?.Description,
        InsertText = CodeStatementSnippet("fn"), IsSnippet = true,
        ReplaceSpan = replace,
        SortText = "2fn",
    };

    /// <summary>
    /// Null and empty mean different things: null (only for a `job` whose setting is not a `self`
    /// field) lets the caller try other completions, while an empty list means this value spot
    /// offers nothing.
    /// </summary>
    private List<CompletionItem>? ModelSettingValueCompletions(DocumentAnalysis analysis, MarkupElement model, string setting, int start, int offset)
    {
        // Booleans offer true and false, word unions their words, and `self`
        // fields the model's declared fields.
        var text = analysis.Source.Text;
        while (start < offset && char.IsWhiteSpace(text[start])) start++;
        // `quoted` is where the cursor's word begins, clamped so it never falls before the value's
        // first non-blank character.
        var quoted = Math.Max(start, WordStart(text, offset));
        var replaceEnd = offset;
        while (replaceEnd < text.Length && Lexer.IsIdentChar(text[replaceEnd])) replaceEnd++;
        // The replaced span runs from the word's start to the end of the identifier continuing
        // past the cursor, so completing mid-word overwrites its tail.
        var replace = TextSpan.FromBounds(quoted, replaceEnd);
        var attribute = Catalog.GetElement(model.Name)?.GetAttribute(setting);
        // Job models are only handled here for `self` field settings; anything else returns null
        // to the caller.
        if (model.Name == "job" && FieldNameType.Of(attribute) is not { IsSelf: true }) return null;
        if (attribute?.Kind == AttributeKind.Bool)
        {
            // true/false are only offered when the cursor word begins the value itself, e.g.
            // `flag=tr|` with `start` at `t`.
            if (quoted != start) return [];
            return [.. new[] { "true", "false" }.Select(value => new CompletionItem
            {
                Label = value, Kind = CompletionKind.Value, Detail = setting,
                ReplaceSpan = replace, SortText = value == "true" ? "0" : "1",
            })];
        }
        if (attribute?.Type != null)
        {
            // The union's own words, when the value names no field.
            var words = WordUnion.Words(attribute.Type);
            if (words != null && words.Count > 0 && FieldNameType.Of(attribute) is null)
            {
                // One character of slack is allowed for an opening quote: for `'fa|` with `start`
                // on the quote, `quoted` is `start+1`, `wordStart` is 1, and the check passes.
                var wordStart = quoted <= start || text[quoted - 1] is not ('"' or '\'') ? 0 : 1;
                if (quoted - wordStart != start) return [];
                // Invariant two-digit sort text keeps the union's words in declared order.
                return [.. words.Select((w, i) => new CompletionItem
                {
                    Label = w, Kind = CompletionKind.Value, Detail = setting, ReplaceSpan = replace,
                    FilterText = w, SortText = i.ToString("D2", System.Globalization.CultureInfo.InvariantCulture),
                })];
            }
        }
        // Everything below handles `self` field settings only; other attributes end with no items.
        var fieldType = FieldNameType.Of(attribute);
        if (fieldType is not { IsSelf: true }) return [];
        // The cursor's word, before any quote and blanks.
        var wordAt = quoted;
        if (wordAt > start && text[wordAt - 1] is '"' or '\'') wordAt--;
        while (wordAt > start && char.IsWhiteSpace(text[wordAt - 1])) wordAt--;
        // `startList` marks a list value that has not begun yet, where each field is inserted
        // wrapped as `[name]`.
        var isList = fieldType.IsList;
        var startList = isList && quoted == start;
        if (startList)
        {
            // A spot that already wrote this attribute pairs a List with the
            // source's own `[]`: cover both so nothing is doubled; anywhere
            // else the completion writes its own pair.
            var after = replaceEnd;
            while (after < text.Length && text[after] is '\t' or ' ') after++;
            // Example: `fields: |[]` gives a replace span from the cursor through the `]`, so
            // inserting `[x]` leaves no doubled brackets.
            if (text.AsSpan(after).StartsWith("[]", StringComparison.Ordinal))
                replace = TextSpan.FromBounds(quoted, after + 2);
            else if (model.GetAttribute(setting)?.Value?.SourceSpan is { Length: > 0 } written
                    && written.Start >= offset)
                return [];
            else if (after < text.Length && text[after] is not ('\n' or '\r' or ')' or ',' or ';' or '}'))
                return [];
        }
        else
        {
            // Inside a list the word follows `,` or `[`; a single name starts
            // the value.
            if (isList ? wordAt <= start || text[wordAt - 1] is not (',' or '[')
                : wordAt != start)
                return [];
        }
        // What this list already wrote is not offered again, except the word
        // under the cursor.
        var listed = new HashSet<string>(StringComparer.Ordinal);
        // Only a list already inside its brackets has written names to exclude.
        if (isList && !startList)
        {
            // The cursor must sit inside this value's brackets, one deep (two
            // for a map).
            var depth = 0;
            // Net bracket depth from the value start to the cursor: `[a, [b, |` is depth 2,
            // accepted only for the `Groups` shape.
            for (var i = start; i < offset; i++)
                if (text[i] == '[') depth++;
                else if (text[i] == ']') depth--;
            if (depth < 1 || depth > (fieldType.Shape == FieldNameShape.Groups ? 2 : 1)) return [];
            // The scan runs to the written attribute's end, or only up to the cursor when the
            // setting is not found on the model.
            var end = model.GetAttribute(setting)?.Span.End ?? offset;
            // At depth 2 the scan begins at the inner group's `[`, so only that group's names are
            // excluded.
            var listStart = depth == 1 ? start : text.LastIndexOf('[', wordAt - 1);
            // The scan counts `[` and `]` from the list's `[` and takes the
            // words at the cursor's depth.
            var bracket = depth - 1;
            // Trace for `[a, b|, c]` at depth 1: `bracket` starts at 0, the `[` makes it 1, `a`
            // and `c` are listed, `b` is the cursor word and is skipped, and the `]` drops to 0
            // and ends the scan.
            var at = listStart;
            while (at < end)
            {
                var c = text[at++];
                if (c == '[') bracket++;
                else if (c == ']' && --bracket < depth) break;
                else if (bracket != depth || !Lexer.IsIdentStart(c)) continue;
                else
                {
                    var wordStart = at - 1;
                    while (at < end && Lexer.IsIdentChar(text[at])) at++;
                    // A word is skipped only when it spans exactly the replace range, i.e. it is
                    // the word being completed.
                    if (wordStart != quoted || at != replaceEnd) listed.Add(text[wordStart..at]);
                }
            }
        }
        // Detail falls back to the field shape's display text when the field has no declared type.
        return [.. analysis.ModelOptionFields(model, setting).Where(f => !listed.Contains(f.Name)).Select((f, i) => new CompletionItem
        {
            Label = f.Name, Kind = CompletionKind.Field, Detail = f.DeclaredType ?? f.Shape.Display(0), Documentation = f.Description,
            InsertText = startList ? $"[{f.Name}]" : null,
            ReplaceSpan = replace, SortText = i.ToString("D3"),
        })];
    }

    // The type whose argument brackets hold the cursor, the span to replace,
    // and the names already written inside them, or null.
    private (string Rule, TextSpan Replace, HashSet<string> Listed)? TypeArgumentAt(DocumentAnalysis analysis, int offset)
    {
        var text = analysis.Source.Text;
        var cursorWord = WordStart(text, offset);
        var lineStart = cursorWord;
        while (lineStart > 0 && text[lineStart - 1] is ' ' or '\t') lineStart--;
        // The cursor's word must follow `(` or `,` with only spaces or tabs between, as an
        // argument name does.
        if (lineStart == 0 || text[lineStart - 1] is not ('(' or ','))
            return null;
        // The nearest opening bracket this line: `(` for a dialect's argument
        // list, `[` and `{` for the nested rules inside one.
        var depth = 0;
        var paren = -1;
        // Scans backwards on the current line only: closers raise the depth, an opener at depth 0
        // is the enclosing bracket, and any quote gives up.
        for (var i = lineStart - 1; i >= 0 && text[i] != '\n'; i--)
            switch (text[i])
            {
                case ')' or ']' or '}':
                    depth++;
                    break;
                case '(' or '[' or '{' when depth == 0:
                    // Only a `(` yields a position; an enclosing `[` or `{` sets -1 so the later
                    // check returns null. Setting `i` to -1 ends the loop.
                    paren = text[i] == '(' ? i : -1;
                    i = -1;
                    break;
                case '(' or '[' or '{':
                    depth--;
                    break;
                case '"' or '\'':
                    return null;
            }
        // A `(` at offset 0 has no type name before it, so it is rejected as well.
        if (paren <= 0) return null;
        var wordEnd = paren;
        var wordStart = wordEnd;
        while (wordStart > 0 && Lexer.IsIdentChar(text[wordStart - 1])) wordStart--;
        var word = text[wordStart..wordEnd];
        var wordLine = wordStart;
        while (wordLine > 0 && text[wordLine - 1] is ' ' or '\t') wordLine--;
        // Example: `x: decimal(min: 0, |` gives the word `decimal`, which follows `:` and must be
        // a rule type for a result.
        if (word.Length == 0 || wordLine == 0 || text[wordLine - 1] is not (',' or ':' or '[')
            || !IsRuleType(analysis, word)) return null;
        // Every identifier followed by `:` between the `(` and the cursor word counts as written,
        // including those inside nested brackets.
        var listed = new HashSet<string>(Regex.Matches(text[(paren + 1)..cursorWord], "(\\w+)[ \\t]*:")
            .Select(m => m.Groups[1].Value), StringComparer.Ordinal);
        return (word, TextSpan.FromBounds(cursorWord, offset), listed);
    }

    // A type name: one of the field type's options, a native kind, or a
    // declared type.
    private bool IsRuleType(DocumentAnalysis analysis, string type)
        => Catalog.GetElement("field")?.GetAttribute("type")?.Options is { } typeMode && typeMode.Contains(type)
            || NativeTypes.IsNative(type) || TypeNames(analysis).Contains(type);

    /// <summary>
    /// Rule names sort with prefix `0` ahead of the native kind's options with `1`; both skip names
    /// already written and insert `name: `.
    /// </summary>
    private List<CompletionItem> TypeArgumentCompletions(string type, TextSpan replace, HashSet<string> written)
    {
        var field = Catalog.GetElement("field");
        var items = TypeRules.Attributes.Where(r => !written.Contains(r)).Select(r => new CompletionItem
        {
            Label = r, Kind = CompletionKind.Parameter, Detail = "rule", Documentation = field?.GetAttribute(r)?.Description,
            InsertText = $"{r}: ", FilterText = r, ReplaceSpan = replace, SortText = "0" + r,
        }).ToList();
        // The native kind's own options.
        foreach (var value in NativeTypes.Get(type)?.Options ?? [])
            if (!written.Contains(value))
                items.Add(new CompletionItem
                {
                    Label = value, Kind = CompletionKind.Parameter, Detail = $"{type} option", InsertText = $"{value}: ",
                    FilterText = value, ReplaceSpan = replace, SortText = "1" + value,
                });
        return items;
    }

    /// <summary>
    /// Hover is only produced for XML markup; it covers body-written attribute names and `name:`
    /// words inside type argument brackets.
    /// </summary>
    private HoverResult? TypeBodyHover(DocumentAnalysis analysis, int offset)
    {
        if (analysis.Markup.Syntax != SourceSyntax.Xml) return null;
        var owner = BlockOwnerAt(analysis, offset);
        // An attribute written past the start tag whose name is hovered.
        if (owner?.Attributes.FirstOrDefault(a => a.NameSpan.Length > 0
            && offset >= a.NameSpan.Start && offset <= a.NameSpan.End
            && a.NameSpan.Start >= owner.StartTagSpan.End) is { } attribute
            && Catalog.GetElement(owner.Name)?.GetAttribute(attribute.Name) is { } info)
        {
            // A model attribute is labeled a model setting when the lexicon lists it as one; all
            // other body attributes are labeled rules.
            var which = owner.Name == "model" && Lexicon.ModelSettingNames.Contains(attribute.Name)
                ? "model setting" : "rule";
            return new(
                $"**{info.Name}** ({which})\n\n{info.Description}{OptionsLine(info)}{DocsLink(owner.Name)}",
                attribute.NameSpan);
        }
        // Inside a type's argument brackets: a rule, or an option of the
        // native kind.
        var text = analysis.Source.Text;
        var start = WordStart(text, offset);
        var end = offset;
        while (end < text.Length && Lexer.IsIdentChar(text[end])) end++;
        var value = end;
        while (value < text.Length && text[value] is ' ' or '\t') value++;
        // The hovered word must be non-empty and followed, after blanks, by `:`; `TypeArgumentAt`
        // is passed the word's start so that word counts as the cursor word.
        if (start == end || value >= text.Length || text[value] != ':'
            || TypeArgumentAt(analysis, start) is not { } argument) return null;
        var word = text[start..end];
        var span = TextSpan.FromBounds(start, end);
        // Rule names are checked first, so a name that is both a rule and a native option is shown
        // as a rule.
        if (TypeRules.Attributes.Contains(word))
            return new($"**{word}** (rule)\n\n{Catalog.GetElement("field")?.GetAttribute(word)?.Description}{DocsLink("type")}", span);
        return NativeTypes.Get(argument.Rule) is { } kind && kind.Options.Contains(word)
            ? new($"**{word}** ({argument.Rule} option)", span)
            : null;
    }

    // The member under the cursor, resolved to the key spelled in the
    // project's configuration layers: `$config.<key>.<path>`. Null for
    // anything else or when no layer defines the key.
    private ConfigKey? ConfigField(DocumentAnalysis analysis, ExpressionRegion region, MemberNode member)
    {
        // Receives a value from `ProjectLayers` through its `ref` parameter.
        List<string> plain = default!;
        // The path from the step down to the member the cursor is on, in
        // order: `$config.a.b` is member(member(step `config`, a), b).
        var names = new List<string>();
        ExprNode target = member;
        // Names are gathered leaf-first: hovering `host` in `$config.db.host` collects `[host,
        // db]`, and the later reverse turns it into `[db, host]`.
        while (target is MemberNode nested)
        {
            names.Add(nested.Name);
            target = nested.Target;
        }
        if (analysis.Path == null) return null;
        // The root must be a variable named `config` that resolves to the built-in symbol at that
        // position; a local `config` shadowing it gives null.
        if (target is not VariableNode { Name: "config" } step
            || region.Scope.Lookup("config", region.Source.ToSource(step.Span.Start), false)?.Kind != SymbolKind.BuiltIn)
            return null;
        names.Reverse();
        // The file's own folder is the layer root when the options give none.
        var folder = Path.GetDirectoryName(Path.GetFullPath(analysis.Path))!;
        var root = ProjectFolder(analysis.Path);
        var file = Path.Combine(root, "kscript.json");
        try
        {
            // The same layering the runtime merges for this path.
            var config = Files.ReadText(file) is { } text
                ? ProjectConfig.Parse(text, file, Files.FileExists, Files.ReadText) : null;
            // Without a readable `kscript.json`, the options carry only the environment name from
            // `KSCRIPT_ENV`.
            var options = config?.ConfigOptions(null) ?? new ConfigOptions { Environment = Environment.GetEnvironmentVariable("KSCRIPT_ENV") };
            var layers = ConfigLoader.ProjectLayers(options, options.Root ?? folder, options.Environment, Files.FileExists, ref plain);
            ConfigKey? owner = null;
            // Environment-variable layers are skipped; only file layers are searched.
            foreach (var layer in layers.Where(l => l.Kind != ConfigLayerKind.Environment))
            {
                var path = Path.GetFullPath(layer.Path);
                var relative = Path.GetRelativePath(root, path);
                // Layers that resolve outside the project root are skipped.
                if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
                var layerText = Files.ReadText(path);
                if (layerText == null) continue;
                // The project JSON keeps its values under a `config` key, so that key is prefixed
                // to the path; other JSON layers are searched from their top level.
                var found = layer.Kind switch
                {
                    ConfigLayerKind.ProjectJson => JsonKey(layerText, ["config", .. names]),
                    ConfigLayerKind.ProjectScript => ScriptKey(layerText, path, names),
                    _ => JsonKey(layerText, names)
                };
                if (!found.Found) continue;
                // Every layer that reports the key replaces `owner`, so the last matching layer
                // wins; a found key with nothing to reveal resets the result to null.
                owner = found.Revealed == null ? null : new ConfigKey(
                    "$config." + string.Join(".", names), found.Revealed.Type,
                    new(path, new SourceText(layerText).GetPosition(found.Revealed.Span.Start),
                        new SourceText(layerText).GetPosition(found.Revealed.Span.End)));
            }
            return owner;
        }
        catch (Exception exception) when (exception is ProjectConfigException or JsonException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    // `<fn name="configure">`'s returned map, walked along `names`.
    // The bool is whether it answers at all.
    private (bool Found, KeySpan? Revealed) ScriptKey(string text, string path, IReadOnlyList<string> names)
    {
        // The configuration script is analyzed like any document; `configure` is looked up among
        // the children of its first root element.
        var analysis = Analyzer.AnalyzeFile(text, path, Files, Catalog);
        var function = analysis.Markup.RootElements.FirstOrDefault()?.ChildElements
            .FirstOrDefault(element => element.Name == "fn" && element.GetAttributeValue("name") == "configure");
        if (function == null) return default;
        // Only a single returned map has a key to point to.
        var responses = analysis.Regions.Where(region => region.Element == function && region.Attribute?.Name == "value"
            || region.Element?.Name == "return" && region.Element.Parent == function).ToArray();
        // Several responses, or one whose first node is not a map literal, give no answer.
        if (responses.Length != 1 || (responses[0].Nodes.FirstOrDefault() as MapNode) is not { } map)
            return default;
        var region = responses[0];
        for (var index = 0; index < names.Count; index++)
        {
            // Keys compare case-insensitively, and with duplicates the last entry is used.
            var entry = map.Entries.LastOrDefault(field => names[index].Equals(field.Key, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return default;
            if (index == names.Count - 1)
                return (true, new KeySpan(region.Source.ToSource(entry.KeySpan), InferAt(analysis, region, entry.Value).Type));
            // A non-map value partway down the path counts as answered but with nothing to point
            // to.
            if (entry.Value is not MapNode nested) return (true, null);
            map = nested;
        }
        // Only reached when `names` is empty.
        return default;
    }

    // The owning key for the same path in a `.json` configuration.
    private static (bool Found, KeySpan? Revealed) JsonKey(string text, IReadOnlyList<string> names)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Trailing commas and comments are tolerated; a document whose first token is not an
        // object gives no answer, and otherwise the search starts at nesting level 0.
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return default;
        return FindJsonKey(ref reader, bytes, names, 0);
    }
}
