/*
 * Offers completions that come from outside the current scope: constants and enum members found by
 * scanning the project's script files, path parameters of a route's handler function, and the
 * actions, modifiers and fields of shorthand `on-` handlers. The project lookups find the project
 * root from the document's directory and need a kscript.json there. Each project item carries an
 * additional edit that imports the declaring file or, for an enum reached through an alias,
 * qualifies the typed name instead. Ranked works on an already assembled list, picks a tier rule
 * from the list's shape, and rewrites every SortText so the client keeps that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using KScript.Http;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Projects;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    /// <summary>
    /// Walks back from the operator over spaces and tabs, then over identifier characters, and
    /// answers only when a `$` sits right before that identifier: for `$count + ` the name `count`
    /// is looked up in the scope at the operator and its shape is displayed at depth 0. An empty
    /// identifier, one starting at offset 0, or a missing sigil gives null.
    /// </summary>
    private static string? LeftOperandType(DocumentAnalysis analysis, string text, int opStart)
    {
        var left = opStart;
        while (left > 0 && text[left - 1] is ' ' or '\t') left--;
        var identStart = left;
        while (identStart > 0 && Lexer.IsIdentChar(text[identStart - 1])) identStart--;
        if (identStart == left || identStart == 0 || text[identStart - 1] != '$') return null;
        return analysis.ScopeAt(opStart).Lookup(text[identStart..left], opStart)?.Shape.Display(0);
    }

    /// <summary>A constant declared anywhere in the project, suggested where it is not in scope.
    /// Picking one writes the import for it in the same edit.</summary>
    private List<CompletionItem> ProjectConstantCompletions(DocumentAnalysis analysis, int offset, TextSpan replace, bool withSigil = true)
    {
        var items = new List<CompletionItem>();
        // Only a saved script in code syntax can carry an import edit, so anything else gets an
        // empty list.
        if (analysis.Path == null || analysis.Kind != DocumentKind.Script || analysis.Markup.Syntax != SourceSyntax.Code) return items;

        var self = Path.GetFullPath(analysis.Path);
        var here = Path.GetDirectoryName(self)!;
        var root = ProjectRoot(here);
        // The scan is cached per analysis under a key holding the root. Without kscript.json the
        // factory yields null, the pattern match fails and the list stays empty. DistinctBy keeps
        // the first file found for each constant name.
        if (analysis.ProjectScans.GetOrAdd("constants|" + root,
            _ => !Files.FileExists(Path.Combine(root, "kscript.json")) ? null
                : ProjectConstants.Find(Files, root, self).DistinctBy(c => c.Item1).ToList()) is not List<(string, string)> constants) return items;

        // Both sets compare ordinally; a constant is skipped when its name is already visible here
        // or its file is already imported.
        var inScope = analysis.ScopeAt(offset).VisibleAt(offset).Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        var imported = Imports(analysis.Markup, here).ToHashSet(StringComparer.Ordinal);
        foreach (var (name, path) in constants)
        {
            if (inScope.Contains(name) || imported.Contains(path)) continue;
            // A file that declares it under another name is not ours to import: the alias
            // rides the constant into scope, and re-importing would redeclare it over ours.
            if (ImportAlias.For(analysis.Symbols, path) != null) continue;
            // The import names the file relative to this document's directory, while the
            // documentation below names it relative to the project root.
            var target = DeclarationMove.Relative(here, path);
            var change = DeclarationMove.ImportChange(analysis.Markup, target);
            // Skipped when no import edit can be built, or when that edit would start inside the
            // span being replaced, because the extra edit must not overlap the main one.
            if (change == null || replace.Contains(change.Span.Start)) continue;
            // FilterText is the bare name, so typing without the `$` still matches; the "4" sort
            // prefix groups these items together.
            items.Add(new CompletionItem
            {
                Label = withSigil ? "$" + name : name,
                Kind = CompletionKind.Constant,
                Detail = $"const (import \"{target}\")",
                Documentation = $"A constant declared in {DeclarationMove.Relative(root, path)}. Picking it imports that file.",
                InsertText = withSigil ? "$" + name : name,
                ReplaceSpan = replace,
                FilterText = name, SortText = "4" + name,
                AdditionalEdits = [change],
            });
        }
        return items;
    }

    /// <summary>Members of an enum at <c>Name.X</c> in this file: the enum is found in the project's
    /// own script source, and picking one imports its file or names it through its import.</summary>
    private List<CompletionItem>? ProjectEnumMembers(DocumentAnalysis analysis, string name, TextSpan nameSpan, TextSpan replace)
    {
        // Unlike the constants path this does not check the document kind, only that it has a path
        // and code syntax.
        if (analysis.Path == null || analysis.Markup.Syntax != SourceSyntax.Code) return null;
        var self = Path.GetFullPath(analysis.Path);
        var here = Path.GetDirectoryName(self)!;
        var root = ProjectRoot(here);
        var config = Path.Combine(root, "kscript.json");
        // Without a project config there is nothing to search and null is returned, not an empty
        // list.
        if (!Files.FileExists(config)) return null;
        ProjectConfig? project = null;
        // A config that fails to parse leaves project null, and the search still runs with it.
        try
        {
            if (Files.ReadText(config) is { } text) project = ProjectConfig.Parse(text, config);
        }
        catch (ProjectConfigException) { }

        // The first declaring file other than this one whose text holds a matching enum with at
        // least one member wins; later candidates are never read.
        foreach (var (enumName, path) in ProjectDeclarations.Find(Files, root, project, name))
        {
            if (path == self) continue;
            if (Files.ReadText(path) is not { } text) continue;
            // The enum is matched by its name group with ordinal equality; its body group is what
            // supplies the member words.
            var member = EnumBody.Matches(text)
                .FirstOrDefault(m => m.Groups["name"].Value == name);
            if (member == null) continue;
            var words = EnumWords(member.Groups["body"].Value);
            if (words.Count == 0) continue;

            // Either the enum arrives through an import that already names its file, or its
            // file gets imported whole.
            var change = ImportAlias.For(analysis.Symbols, path) is { } alias
                ? new TextChange(nameSpan, alias.Name + "." + name)
                : DeclarationMove.ImportChange(analysis.Markup, DeclarationMove.Relative(here, path));
            // An enum whose import edit cannot be built is passed over, and the next declaring
            // file is tried.
            if (change == null) continue;
            // SortText is the member's index in four digits, so members keep their declared order.
            return words.Select((w, i) => new CompletionItem
            {
                Label = w,
                Kind = CompletionKind.Value,
                Detail = $"{name} (import \"{DeclarationMove.Relative(here, path)}\")",
                ReplaceSpan = replace,
                SortText = i.ToString("D4", System.Globalization.CultureInfo.InvariantCulture),
                AdditionalEdits = [change],
            }).ToList();
        }
        return null;
    }

    /// <summary>
    /// Strips `//` comments, splits on commas and line breaks, drops any `= value`, keeps
    /// identifier-shaped words and removes duplicates: "A = 1, // x\n B, A" gives ["A", "B"].
    /// </summary>
    private static List<string> EnumWords(string body)
    {
        var stripped = Regex.Replace(body, @"//[^\n]*", string.Empty);
        return stripped.Split([',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim().Split('=')[0].Trim())
            .Where(w => Regex.IsMatch(w, @"^[A-Za-z_]\w*$"))
            .Distinct(StringComparer.Ordinal).ToList();
    }
/// <summary>How completion should rank its suggestions in this place.</summary>

    internal static List<CompletionItem> Ranked(List<CompletionItem> items)
    {
        // Lists under eight items are returned untouched.
        if (items.Count < 8) return items;
        Func<CompletionItem, int>? tier = null;
        // The first rule that matches picks the tier function, and a lower tier sorts first. Types
        // apply when at least four CommonTypes appear as values and values are over half the list;
        // a common type ranks by its index, other capitalised values get 10, or 11 when they need
        // an import edit, and the rest 20.
        if (items.Count(i => CommonTypes.Contains(i.Label, StringComparer.Ordinal) && i.Kind == CompletionKind.Value) >= 4
            && items.Count(i => i.Kind == CompletionKind.Value) * 2 > items.Count)
            tier = i => Array.IndexOf(CommonTypes, i.Label) is var t and >= 0 ? t
                : i.Label.Length > 0 && char.IsUpper(i.Label[0]) && i.Kind == CompletionKind.Value
                    ? (i.AdditionalEdits is { Count: > 0 } ? 11 : 10) : 20;
        else if (items.Count(i => i.Detail != null && i.Detail.StartsWith("built-in error", StringComparison.Ordinal)) * 2 > items.Count)
            tier = i => i.Detail?.StartsWith("built-in error", StringComparison.Ordinal) != true ? 0
                    : Array.IndexOf(CommonErrors, i.Label) is var t and >= 0 ? 1 + t : 20;
        else if (items.Count(i => i.Kind == CompletionKind.Element) * 2 > items.Count
            && items.Any(i => i.Kind == CompletionKind.Element && CommonElements.Contains(i.Label, StringComparer.Ordinal)))
            tier = i => i.Kind != CompletionKind.Element ? 30
                : i.Detail?.Contains("component", StringComparison.OrdinalIgnoreCase) == true ? 0
                : Array.IndexOf(CommonElements, i.Label) is var t and >= 0 ? 1 + t : 20;
        // The methods of a lazy sequence, or the matchers of an assertion. No scope
        // reaches here for either, so the shape of the list is the only judgement.
        else if (items.Count(i => i.Kind == CompletionKind.Method) * 2 > items.Count
            && items.Any(i => i.Label == "where") && Common(items, CommonQueryMethods) >= 3)
            tier = i => Array.IndexOf(CommonQueryMethods, i.Label) is var t and >= 0 ? t : 50;
        else if (items.Any(i => i.Label.TrimEnd(':') == "equals")
            && items.Any(i => i.Label.TrimEnd(':') == "throws") && Common(items, CommonMatchers) >= 4)
            tier = i => Array.IndexOf(CommonMatchers, i.Label.TrimEnd(':')) is var t and >= 0 ? t : 50;
        // A standard script's folders.
        else if (items.Count(i => i.Kind is CompletionKind.File or CompletionKind.Folder) * 2 > items.Count
            && Common(items, ScriptFolders) >= 2)
            tier = i => Array.IndexOf(ScriptFolders, i.Label) is var t and >= 0 ? t : 50;
        // No rule matched, so the list keeps its incoming order and sort keys.
        if (tier == null) return items;
        // Each item first gets a rank from its existing SortText, or its Label when that is null;
        // OrderBy is stable, so ties within a tier keep that rank. For example, tier-0 items
        // ranked 5 and 2 come out as 2 then 5, ahead of every tier-10 item. The final four-digit
        // SortText pins this order on the client.
        return items.Select((item, index) => (item, index))
            .OrderBy(x => x.item.SortText ?? x.item.Label, StringComparer.Ordinal)
            .Select((x, rank) => (x.item, rank))
            .OrderBy(x => tier(x.item)).ThenBy(x => x.rank).Select(x => x.item)
            .Select((i, n) => Resorted(i, n.ToString("D4", System.Globalization.CultureInfo.InvariantCulture))).ToList();
    }

    /// <summary>A copy of the item with another sort key.</summary>
    private static CompletionItem Resorted(CompletionItem i, string sort) => new()
    {
        Label = i.Label, Kind = i.Kind, Detail = i.Detail, Documentation = i.Documentation,
        IsSnippet = i.IsSnippet, InsertText = i.InsertText, ReplaceSpan = i.ReplaceSpan,
        SortText = sort, FilterText = i.FilterText, Deprecated = i.Deprecated,
        SuggestAgain = i.SuggestAgain, ShowsSignature = i.ShowsSignature,
        AdditionalEdits = i.AdditionalEdits,
    };
/// <summary>How many of <paramref name="names"/> the list contains, a trailing `:` aside.</summary>

    private static int Common(List<CompletionItem> items, string[] names) =>
        items.Count(i => names.Contains(i.Label.TrimEnd(':'), StringComparer.Ordinal));

    private List<CompletionItem>? RoutePathParameterCompletions(DocumentAnalysis analysis, Cursor cursor)
    {
        // Only the `path` attribute's value on an element whose catalog role is Route qualifies;
        // the full tag name is tried first, then its bare name.
        if (!cursor.InAttributeValue || cursor.Attribute is not { Name: "path", Value: not null } attribute
            || cursor.TagElement is not { } tag) return null;
        var element = Catalog.GetElement(cursor.TagElement.Name) is { } direct ? direct
            : Catalog.GetElement(ElementInfo.BareName(cursor.TagElement.Name));
        if (element is not { Role: ElementRole.Route }) return null;

        // Maps the cursor into the attribute's unescaped value; a position outside it means the
        // cursor is not in the text.
        var source = attribute.Value!.FromSource(cursor.Offset);
        if (source < 0 || source > attribute.Value.Value.Length) return null;
        var value = attribute.Value.Value;
        // Only inside a segment's braces, where whatever is there replaces the inside.
        var start = source;
        while (start > 0 && (char.IsLetterOrDigit(value[start - 1]) || value[start - 1] == '_')) start--;
        // For "/users/{i" with the cursor at the end, start stops just after `{` and completion
        // proceeds; a word not opened by `{` gives null.
        if (start == 0 || value[start - 1] != '{') return null;
        // End runs forward over the rest of the word so the whole inside of the braces is
        // replaced.
        var end = source;
        while (end < value.Length && (char.IsLetterOrDigit(value[end]) || value[end] == '_')) end++;

        var fn = Analyzer.RouteFunction(cursor.TagElement, tag.GetAttribute("to"),
            analysis.ScopeAt(cursor.Offset));
        // A route whose handler function cannot be resolved yields an empty list rather than null.
        if (fn == null) return [];

        // Names already used in other segments, optionally marked `?` or `*`, are left out; the
        // match at start - 1 is the segment being edited, so its own partial name does not hide
        // itself.
        var given = Regex.Matches(value, @"\{(\w+)[?*]?\}").Where(m => m.Index != start - 1)
            .Select(m => m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);
        // A closing brace is appended to the insert only when one does not already follow.
        var closed = end < value.Length && value[end] == '}';
        var replace = TextSpan.FromBounds(attribute.Value.ToSource(start), attribute.Value.ToSource(end));
        // Request parameters from HttpApp are excluded, and the rest keep declaration order
        // through a three-digit SortText.
        return fn.Parameters
            .Where(p => !given.Contains(p.Name) && !HttpApp.RequestParameters.Contains(p.Name))
            .Select((p, i) => new CompletionItem
            {
                Label = p.Name, Kind = CompletionKind.Value,
                Detail = $"parameter of {fn.Name}" + (p.Type != null ? $": {p.Type}" : string.Empty),
                InsertText = closed ? p.Name : p.Name + "}",
                FilterText = p.Name, ReplaceSpan = replace,
                SortText = i.ToString("D3", System.Globalization.CultureInfo.InvariantCulture),
            }).ToList();
    }

    /// <summary>Completion in an `on-` handler written as shorthand: its actions, the
    /// companion a trailing step still needs, and its modifiers.</summary>

    private static List<CompletionItem>? ShorthandCompletions(DocumentAnalysis analysis, Cursor cursor)
    {
        var attribute = cursor.Attribute;
        if (attribute is not { Value: not null } || !attribute.Name.StartsWith("on-", StringComparison.Ordinal)) return null;
        var value = attribute.Value;
        var source = value.FromSource(cursor.Offset);
        if (source < 0 || source > value.Value.Length) return null;
        // Only the text up to the cursor counts; tokenStart walks back over the word being typed
        // and before is everything ahead of it, trimmed.
        var text = value.Value[..source];
        var tokenStart = source;
        while (tokenStart > 0 && (char.IsLetterOrDigit(text[tokenStart - 1]) || text[tokenStart - 1] == '_')) tokenStart--;
        var before = text[..tokenStart].TrimEnd();
        // Field completions win whenever they apply.
        if (FieldCompletions(analysis, cursor, value, text, source) is { } fields) return fields;
        // Open means nothing precedes the token, that is, the first step.
        var open = before.Length == 0;
        // past the first step, only after a comma and in a value that reads as shorthand
        if (!open && (!before.EndsWith(',') || !HandlerShorthands.IsShorthand(value.Value))) return null;

        // The typed word is replaced from its start to the cursor.
        var replace = TextSpan.FromBounds(value.ToSource(tokenStart), cursor.Offset);
        // An action with a companion inserts a placeholder and its companion in one go: `provide`
        // gets `$value`, any other action `$result`, e.g. "name: $result, companion: ".
        var make = ()
            => HandlerShorthands.Actions.Select(a => new CompletionItem
            {
                Label = a.Name + ":", Kind = CompletionKind.Keyword, Detail = a.Description,
                InsertText = a.Companion != null
                    ? a.Name + ": " + (a.Name == "provide" ? "$value" : "$result") + ", " + a.Companion + ": "
                    : a.Name + ": ",
                ReplaceSpan = replace,
                SortText = "0" + a.Name,
            }).ToList();
        // What is written before the last comma, when anything is.
        var written = open ? null : HandlerShorthands.Read(text[..before.Length].TrimEnd(','));
        // Actions are offered again after every comma, whatever steps are already written.
        var items = make();
        // Modifiers not yet written are offered. The "9" sort prefix places them after the actions' "0".
        items.AddRange(HandlerShorthands.Modifiers.Where(m => written == null || !written.Modifiers.Any(w => w.Modifier == m))
            .Select(m => new CompletionItem
            {
                Label = m.Name, Kind = CompletionKind.Keyword, Detail = m.Description,
                InsertText = m.Value == HandlerShorthands.ModifierValue.Flag ? m.Name : $"{m.Name}: ",
                ReplaceSpan = replace, SortText = "9" + m.Name,
            }));
        // A trailing step says where its value goes unless something has decided that.
        if (!open && HandlerShorthands.Read(text[..before.Length].TrimEnd(',')).Steps.LastOrDefault() is { Companion: null, Action.Companion: var needed and not null })
            items.Insert(0, new CompletionItem
            {
                Label = needed + ":", FilterText = needed, Kind = CompletionKind.Keyword,
                Detail = $"goes with {HandlerShorthands.Read(text[..before.Length].TrimEnd(',')).Steps.Last().Action.Name}:",
                Documentation = HandlerShorthands.Read(text[..before.Length].TrimEnd(',')).Steps.Last().Action.Description,
                InsertText = needed + ": ", ReplaceSpan = replace, SortText = "00" + needed,
            });
        // Returns actions and unwritten modifiers, with any needed companion at the front.
        return items;
    }

    /// <summary>Fields of the value named in a shorthand handler, right after its `.`.</summary>

    private List<CompletionItem>? HandlerMemberCompletions(DocumentAnalysis analysis, Cursor cursor)
    {
        var attribute = cursor.Attribute;
        if (attribute is not { Value: not null } || !attribute.Name.StartsWith("on-", StringComparison.Ordinal)) return null;
        var value = attribute.Value;
        var source = value.FromSource(cursor.Offset);
        // The prefix before the cursor, with a trailing dot, underscores and spaces trimmed, must
        // read as shorthand.
        if (source < 0 || source > value.Value.Length || !HandlerShorthands.IsShorthand(value.Value[..source].TrimEnd('.', '_').TrimEnd())) return null;
        // The regex supplies the dotted path as group 1 and, through group 2's index, where the
        // partial member starts.
        var m = HandlerMember.Match(value.Value[..source]);
        if (!m.Success) return null;

        var parts = m.Groups[1].Value.Split('.');
        // The first part is looked up in scope and each further part is followed through the
        // shape's fields; for "user.address." the items are the fields of the address field's
        // shape, and any unknown step gives null.
        var shape = analysis.ScopeAt(cursor.Offset).Lookup(parts[0], cursor.Offset)?.Shape;
        for (var i = 1; shape != null && i < parts.Length; i++)
            shape = shape.Fields.TryGetValue(parts[i], out var field) ? field.Shape : null;
        if (shape == null) return null;
        var replace = TextSpan.FromBounds(value.ToSource(m.Groups[2].Index), cursor.Offset);
        // The replace span runs from the start of the partial member to the cursor.
        return FieldItems(analysis, shape, replace);
    }
}
