using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using KScript.Language.Analysis;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

/// <summary>Turns source and a position in it into editor answers.</summary>
public sealed partial class LanguageService
{
    /// <summary>The statement keywords a value is to follow at, so that following it is not among the places a value is suggested.</summary>
    static readonly HashSet<string> NotCodeStatements = ["kscript", "do", "let", "set", "field", "case", "default", "call"];

    /// <summary>
    /// The built-in shape catalog is a set of alternatives, so a call of <c>shapes</c> is
    /// written as <c>mask(...)</c>, a square, a line or a circle alike. Its one signature is
    /// split into one per form of <see cref="ShapeFormParameters"/>, and the form that the
    /// written arguments already decide is returned, the mask form when none does.
    /// </summary>
    static int? ShapeForms(ExprNode node, ArgumentList args, List<SignatureInfo> signatures)
    {
        // Any other call, or a catalog that already has more than one signature, returns null
        // before the list is touched, so the caller's signatures stay as they were.
        if (node is not MethodCallNode call || call.Name != "shapes" || signatures.Count != 1) return null;
        var catalog = signatures[0];
        var names = catalog.Details?.Select(d => d.Name).ToList();
        // Every form's parameter has to appear among the catalog's details. If one is missing, the
        // method gives up here, before clearing, because the index lookups below would otherwise
        // give -1.
        if (names == null || ShapeFormParameters.SelectMany(f => f).Any(p => !names.Contains(p.Name))) return null;
        // The call's name up to and including '('. If the label has no '(', IndexOf gives -1 and
        // nothing is kept.
        var head = catalog.Label[..(catalog.Label.IndexOf('(') + 1)];
        // Cleared only after every check has passed. From here on the list holds one entry per
        // form, in ShapeFormParameters order, which is what the returned index points into.
        signatures.Clear();
        foreach (var form in ShapeFormParameters)
        {
            // Every index is at least 0 because of the check above.
            var indices = form.Select(p => names.IndexOf(p.Name)).ToArray();
            var labels = form.Select((p, i) => ShapeFormLabel(p.Name, catalog.Parameters[indices[i]].Label)).ToList();
            var deduped = new List<string>();
            for (var i = 0; i < form.Length; i++)
            {
                // A fixed text stands in for the parameter's own label. Square and rectangle share
                // one, so it appears once: "square | rectangle, of, rotated, blank". Parameters,
                // Highlights and Details still keep one entry per form parameter.
                var label = form[i].Fixed ?? labels[i];
                if (deduped.LastOrDefault() != label) deduped.Add(label);
            }
            signatures.Add(new SignatureInfo
            {
                Label = head + string.Join(", ", deduped) + ")",
                Documentation = catalog.Documentation,
                Parameters = indices.Select((index, i) => (labels[i], catalog.Parameters[index].Documentation)).ToList(),
                Highlights = form.Select(p => p.Fixed).ToList(),
                Details = indices.Select(index => catalog.Details[index]).ToList(),
                ParameterTypes = catalog.ParameterTypes == null ? null : indices.Select(index => catalog.ParameterTypes[index]).ToList(),
                DeprecatedParameters = catalog.DeprecatedParameters,
                ModelParameters = catalog.ModelParameters,
            });
        }
        // The first argument that settles a form decides. Arguments after it are not looked at.
        foreach (var supplied in args.Arguments)
        {
            var word = supplied.Name ?? FlagName(supplied);
            // A positional argument that FlagName gives no word for settles on the mask form.
            if (supplied.Name == null && word == null) return 0;
            if (word == "mask") return 0;
            // Shared words such as "rotated", "of" and "blank" match several forms, so the count
            // is above 1. A word that matches no form gives the single entry -1. Only a word found
            // in exactly one form settles anything.
            var form = Enumerable.Range(0, ShapeFormParameters.Length).Where(f => ShapeFormParameters[f].Any(p => p.Name == word)).DefaultIfEmpty(-1).ToList();
            var ownForm = form != null && form.Count == 1 ? form[0] : -1;
            if (ownForm >= 0) return ownForm;
            // A positional word that is not a catalog parameter at all ends the search with mask.
            // Named or shared words move on to the next argument.
            if (supplied.Name == null && !names.Contains(word)) return 0;
        }
        // No argument settled a form, so the mask form is the default.
        return 0;
    }

    /// <summary>
    /// The caret sits just after "fn render(", possibly partway into the first parameter's name,
    /// which is captured.
    /// </summary>
    static readonly Regex RenderSurfaceBefore = new(@"\bfn\s+render\(\s*(\w*)$", RegexOptions.Compiled);

    /// <summary>Words a value can begin or end with, besides the variables and functions the analysis knows about.</summary>
    static readonly HashSet<string> ExpressionKeywordsBefore = KScript.Syntax.Grammar.Lexicon.ValueWords.Append("const").ToHashSet(StringComparer.Ordinal);

    // `import a, b, c` being typed: the names already written before the one at the caret.
    static readonly Regex ImportNamesBefore = new(@"^[ \t]*import[ \t]+((?:\w+[ \t]*,[ \t]*)*)\w*$", RegexOptions.Compiled);
    /// <summary>
    /// The text after the caret: the rest of the current name, any further comma-separated names,
    /// then `from "path"`, with the path captured.
    /// </summary>
    static readonly Regex ImportFromAfter = new(@"^\w*(?:[ \t]*,[ \t]*\w+)*[ \t]+from[ \t]+""([^""]*)""", RegexOptions.Compiled);

    // A dotted name being typed after `import `.
    static readonly Regex ImportLine = new(@"^[ \t]*import[ \t]+([\w.]*)$", RegexOptions.Compiled);

    /// <summary>Words that only mean something as a file's first line, not once a program is running.</summary>
    static readonly HashSet<string> FileLevelOnly = new(StringComparer.Ordinal) { "import", "Migration", "Routes", "test", "describe" };

    /// <summary>Words that introduce a declaration, so they cannot begin a value.</summary>
    static readonly HashSet<string> Declarations = new(StringComparer.Ordinal) { "model", "enum", "type", "extend", "error", "event" };

    /// <summary>The keywords offered inside an expression, with what each does.</summary>
    static readonly (string Name, string Description)[] ExpressionKeywords =
    [
        ("and", "Logical and: `$a and $b`."),
        ("or", "Logical or: `$a or $b`."),
        ("not", "Logical not: `not $a`."),
        ("eq", "Loose equality, the XML spelling of `==`: `'3' eq 3` is true."),
        ("ne", "Loose inequality, the XML spelling of `!=`."),
        ("lt", "Less than, the XML spelling of `<`: `$a lt $b`."),
        ("le", "Less than or equal, the XML spelling of `<=`."),
        ("gt", "Greater than, the XML spelling of `>`."),
        ("ge", "Greater than or equal, the XML spelling of `>=`."),
        ("as", "Checked conversion: `$value as Type`."),
        ("in", "Membership: `$ext in ['.cs', '.xml']`."),
        ("true", "The boolean true."),
        ("false", "The boolean false."),
        ("null", "No value."),
        ("fn", "A lambda: `fn(x) => $x * 2`."),
        ("match", "Match expression: `match $x { 1 => 'one', _ => 'other' }`."),
        ("throw", "Stops with an error where a value goes: `_ => throw Validation 'Unknown button'`, `$user ?? throw NotFound(id: $id)`."),
    ];

    /// <summary>The spellings that compare two values.</summary>
    static readonly HashSet<string> ComparisonWords = ["eq", "ne", "lt", "le", "gt", "ge"];

    /// <summary>A function's return type, declared between <c>):</c> and the <c>{</c>.</summary>
    static readonly Regex ReturnTypeBeforeCaret = new(
        @"^\s*(?:(?:override|private|static|async)\s+)*fn\s+[A-Za-z_]\w*\s*\([^()]*\)\s*:\s*([\w.]*)$",
        RegexOptions.CultureInvariant);

    /// <summary>The file extensions a script can have.</summary>
    static readonly string[] ScriptExtensions = ScriptFiles.Extensions;
    static readonly string[] PageExtensions = [".html", ".md"];
    static readonly string[] SkippedFolders = ["node_modules", "bin", "obj", "_templates"];

    /// <summary>Methods that are not offered on an <c>enum</c>'s value.</summary>
    static readonly HashSet<string> EnumHidesMethods = new(StringComparer.Ordinal) { "set", "remove", "merge", "deep_merge", "pick", "omit" };

    /// <summary>The annotation written into a <c>let</c>, so its initialiser takes the type's members the way an argument of that type does. On a new line only, as <see cref="AssignBefore"/>: inside a call's parentheses the same text is a named argument.</summary>
    static readonly Regex TypedLetBefore = new(@"^[ \t]*(?:const[ \t]+)?\$?([A-Za-z_]\w*)[ \t]*:[ \t]*([^=]+?)[ \t]*=[ \t]*$", RegexOptions.Compiled);
    /// <summary>
    /// The default of a typed function parameter, as in `fn name(a, $b: Type = `. It captures the
    /// type. Earlier parameters must not contain parentheses.
    /// </summary>
    static readonly Regex ParameterDefaultBefore = new(@"\bfn[ \t]+[A-Za-z_][\w-]*[ \t]*\((?:[^()]*,)?[ \t]*\$?[A-Za-z_]\w*[ \t]*:[ \t]*([^=,()]+?)[ \t]*=[ \t]*$", RegexOptions.Compiled);

    /// <summary>An assignment of a variable, to take the members of what it was given.</summary>
    static readonly Regex AssignBefore = new(@"^[ \t]*\$?([A-Za-z_]\w*)[ \t]*=[ \t]*$", RegexOptions.Compiled);

    /// <summary>The text a <c>date_format</c> or <c>'string'-&gt;to_date</c> argument is in: before a closing quote, or not yet started.</summary>
    static readonly Regex DateFormatBefore = new(@"(?:\bdate_format\b(?:\([^()\n]*\))?\s*=\s*|->(?:format|to_date)\(\s*(?:(?:pattern|format)\s*:\s*)?)(?<quote>['""]?)(?<typed>[^'""()\n]*)$", RegexOptions.Compiled);

    /// <summary>
    /// Each example is its format applied to the same moment, so the entries can be compared side
    /// by side.
    /// </summary>
    static readonly (string Format, string Example)[] CommonDateFormats =
    [
        ("yyyy-MM-dd", "2026-03-07"), ("dd-MM-yyyy", "07-03-2026"), ("dd/MM/yyyy", "07/03/2026"),
        ("d MMMM yyyy", "7 March 2026"), ("dddd d MMMM yyyy", "Saturday 7 March 2026"),
        ("HH:mm", "14:05"), ("yyyy-MM-dd HH:mm", "2026-03-07 14:05"), ("yyyy-MM-ddTHH:mm:ssZ", "2026-03-07T14:05:09Z"),
    ];

    /// <summary>The symbols a date pattern is built from. They are case-sensitive: <c>m</c> is the minute and <c>MM</c> the month.</summary>
    static readonly string[] DateFormatTokens = ["yyyy", "MM", "dd", "HH", "mm", "ss", "MMMM", "MMM", "d", "M", "yy", "ddd", "dddd", "H", "h", "hh", "m", "s", "fff", "tt", "zzz", "K"];

    /// <summary>A type a bare number literal fits, so a literal is not left out because its shape is one of the tuned numeric types.</summary>
    static readonly HashSet<string> NumberTypes = new(StringComparer.Ordinal) { "number", "int", "float" };

    /// <summary>
    /// The body stops at the first '}', so an enum whose body holds a brace is cut short.
    /// </summary>
    static readonly Regex EnumBody = new(@"\benum\s+(?<name>[A-Za-z_]\w*)\s*\{(?<body>[^}]*)\}",
        RegexOptions.CultureInvariant);

    /// <summary>A value without the single quotes around it, if it has them.</summary>
    internal static string Unquote(string v)
    {
        // At least two characters are needed, so a lone quote comes back unchanged. Double quotes
        // are never stripped.
        return v.Length >= 2 && v[0] == '\'' && v[^1] == '\'' ? v[1..^1] : v;
    }

    static readonly string[] CommonTypes = ["string", "int", "number", "bool", "date", "email"];
    static readonly string[] CommonErrors = ["Validation", "NotFound", "ModelNotFound", "FileNotFound", "Http", "Authorization", "Type", "Argument", "Timeout"];
    static readonly string[] CommonElements = ["if", "for", "let", "set", "echo", "log", "else", "fn", "return", "call"];
    static readonly string[] CommonQueryMethods = ["where", "find", "create", "all", "order_by", "first", "paginate", "count", "update", "delete"];
    static readonly string[] CommonMatchers = ["equals", "type", "throws", "has", "count", "contains", "matches", "not_equals"];

    /// <summary>Library sub-folders, so one is not also offered as an import of its own.</summary>
    static readonly string[] ScriptFolders = ["types/", "models/", "lib/", "errors/", "events/", "jobs/"];

    /// <summary>
    /// `$a.b.` followed by a partial member. Group 1 is the dotted path and group 2 is the part
    /// typed so far.
    /// </summary>
    static readonly Regex HandlerMember = new(@"\$([A-Za-z_]\w*(?:\.[A-Za-z_]\w*)*)\.(\w*)$");
    /// <summary>
    /// The name of each named argument already written after '(' or ','.
    /// </summary>
    static readonly Regex WrittenArgument = new(@"[(,]\s*([A-Za-z_]\w*)\s*:", RegexOptions.CultureInvariant);
    static readonly string[] RefinementRuleLines = ["min", "max", "pattern", "one_of", "not", "validate", "normalize", "factory", "value"];
    static readonly string[] RecordRuleLines = ["pattern", "parse", "validate"];
    static readonly Regex BodyWordLine = new(@"^[ \t]*(\w*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex BodySettingLine = new(@"^[ \t]*(\w+)[ \t]*:[ \t]*(.*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The items after `|&gt;` in a `factory ... try each` line. The item list may run over several
    /// lines.
    /// </summary>
    static readonly Regex FactoryItemsBefore = new(@"(?:^|\n)[ \t]*factory\b[^\n]*?\btry[ \t]+each\b[^|\n]*\|>([\w \t,\r\n]*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex TagTyped = new(@"^\s*@([A-Za-z]*)$", RegexOptions.CultureInvariant);
    static readonly Regex ParamNameTyped = new(@"^\s*@([A-Za-z]+)\s+\$?([\w-]*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Not preceded by a word character, '@', '.', '$' or '-', so the '@' inside an address or a
    /// member chain is not taken for a mention.
    /// </summary>
    static readonly Regex MentionTyped = new(@"(?<![\w@.$-])@([A-Za-z_]\w*)?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Each written tag and its optional parameter name, on lines that may start with "///" or
    /// "&lt;!---".
    /// </summary>
    static readonly Regex TagsWritten = new(@"(?m)^(?:\s*///)?\s*(?:<!---)?\s*@([A-Za-z]+)(?:[ \t]+\$?([\w-]+))?", RegexOptions.CultureInvariant);
    static readonly Regex Word = new(@"(?:->|@)?[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);
    /// <summary>
    /// Three groups, so the path can be replaced while the text around it is kept.
    /// </summary>
    static readonly Regex ImportPath = new(@"^([ \t]*import[ \t]+"")([^""\r\n]+)("")",
        RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// The same split for the path attribute of an XML import element.
    /// </summary>
    static readonly Regex XmlImportPath = new(@"(<import\b[^>]*?\bpath="")([^""]+)("")", RegexOptions.Compiled);

    /// <summary>The grammar's operator table turned into <c>operator text, summary</c>, so the
    /// keyword completions and the hover check are built from its entries rather than
    /// typed once per consumer.</summary>
    static readonly Dictionary<string, string> OperatorDocs = OperatorTable.All
        .Where(o => o.Summary != null).ToDictionary(o => o.Text, o => o.Summary!, StringComparer.Ordinal);

    /// <summary>The built-in types, each with a line on how it is written.</summary>
    static readonly Dictionary<string, string> CoreTypes = new(StringComparer.Ordinal)
    {
        ["string"] = "Text: `'Joan'`, or `\"Hello $name\"` to fill values in. `string(min: 1, max: 40)` limits its length.",
        ["int"] = "A whole number: `42`. `int(min: 0, max: 10)` limits its range.",
        ["float"] = "A number with a fraction: `2.5`. `float(min: 0)` limits its range.",
        ["number"] = "Any number, whole or not: `42`, `2.5`. `number(min: 0)` limits its range.",
        ["bool"] = "`true` or `false`.",
        ["list"] = "A list of values: `[1, 2, 3]`. `string[]` is a list of one type.",
        ["map"] = "Keys and values: `{ name: 'Joan', age: 41 }`. Declare a `type` to name its fields.",
        ["date"] = "A date and time: `@now()`, `@today()`, or text such as `'2026-11-30'`.",
        ["any"] = "Any value: the type isn't checked.",
        ["fn"] = "A function: `fn(x) => $x * 2`, or a declared one by name.",
    };

    /// <summary>The example written under every completion, cached per program.</summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Text, bool InUse), string> ExampleBlocks = new();

    /// <summary>An element a tag is named as, so it can be highlighted where the tag is written.</summary>
    static readonly Regex TagMention = new(@"<(/?)([A-Za-z][\w.-]*)(\s*/)?>");

    /// <summary>A <c>type Other extends Base</c> clause still being written, before the scoping has been named.</summary>
    static readonly Regex ExtendsBeforeCaret = new(@"\G(?:\([^()]*\))?\s+extends\s+(?=\w*$)", RegexOptions.CultureInvariant);

    /// <summary>Keys a map literal has already written, so the callback it is passed as a setting takes them.</summary>
    static readonly Regex WrittenKeys = new(@"'((?:\\.|[^'\\])+)'\s*:", RegexOptions.Compiled);

    /// <summary>Shared text for a regex layout, so it reads the same wherever it appears.</summary>
    static readonly string RegexLayoutHelp = "A regex layout reads the cells along a row, any length: `layout: /[roygbv]+/`. Name a part with (?<name>...), and each point's symbol says which part it fell in. With ->shapes(..., repeated), it gives each size of cutter that fits, smallest first.";

    /// <summary>
    /// A mask member's value while it is being written as a bare word, before its quotes
    /// exist — the only place a bare symbol name belongs, since a symbol itself stands for
    /// a row cutter.
    /// </summary>
    static readonly Regex MaskMemberValue = new(@"^[ \t]*(layout|symbols)[ \t]*:[ \t]*(\w*)$", RegexOptions.Compiled);

    /// <summary>
    /// A mask symbol's value while it is being written as a bare word, which is what this
    /// catalog's shapes are offered for — only inside <c>symbols { }</c>, where a value is
    /// a cutter.
    /// </summary>
    static readonly Regex MaskSymbolValue = new(@"'(?:\\.|[^'\\])*'[ \t]*:[ \t]*(\w*)$", RegexOptions.Compiled);

    /// <summary>The catalog's shapes, which are the words a cutter description is built from.</summary>
    static readonly string[] BuiltInShapes = ["square", "rectangle", "line", "circle"];

    /// <summary>A parameter's type, by form, so ranking can prefer the form whose type the fixed slot already has what it is handed.</summary>
    static readonly Regex ParameterType = new(@"(?<![\w$'""])\$?[A-Za-z_]\w*\s*:\s*([A-Za-z_]\w*)");

    /// <summary>
    /// This set ignores case, unlike the ordinal sets above.
    /// </summary>
    static readonly HashSet<string> BuiltInTypeNames = new(KType.Declarable.Append("any"), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The forms the <c>mask</c>/<c>rotated</c>/<c>repeated</c> catalog entry alternates
    /// between, in its own ranking order, with <c>mask</c> first. The catalog lists one
    /// flat set of parameters all forms accept.
    /// </summary>
    static readonly (string Name, string? Fixed)[][] ShapeFormParameters =
    [
        [("mask", null), ("rotated", null), ("repeated", null), ("blank", null)],
        [("square", "square | rectangle"), ("rectangle", "square | rectangle"), ("of", null), ("rotated", null), ("blank", null)],
        [("line", null), ("of", null), ("size", null), ("rotated", null), ("blank", null)],
        [("circle", null), ("of", null), ("radius", null), ("distance", null), ("blank", null)],
    ];

    /// <summary>
    /// The type a value at the token <paramref name="index"/> is expected to have: an
    /// attribute's or assignment's type, a list's element type, or a field's type inside a
    /// map literal or a call's named arguments.
    /// </summary>
    ExpectedValueSlot? ExpectedSlotAt(int index, int depth, ref SlotContext context)
    {
        // Each enclosing bracket costs one recursion. Past 32 levels no slot is given.
        if (depth > 32) return null;
        if (index == 0)
        {
            var type = context.inValue ? context.element.GetAttributeValue("type") : null;
            type ??= AssignmentTypeAt(context.analysis, context.tokens[index].Span.Start);
            // IsField is set only when the surrounding element is named "field".
            return type != null ? new ExpectedValueSlot(type, false, false, context.element?.Name == "field", null, null) : null;
        }
        var previous = context.tokens[index - 1];
        if (previous.Is("="))
        {
            var assigned = AssignmentTypeAt(context.analysis, previous.Span.End);
            // With no declared type for the assignment, the slot comes from the field being
            // assigned.
            if (assigned == null) return AssignedFieldSlot(context.analysis, previous.Span.Start);
            return new ExpectedValueSlot(assigned, false, false, BlockOwnerAt(context.analysis, previous.Span.End) != null, null, null);
        }
        if (previous.Is("[") || previous.Is(","))
        {
            // After a comma, the enclosing bracket must be '['. A comma inside a map or a call's
            // parentheses gives no slot on this path.
            var open = previous.Is("[") ? index - 1 : OpeningBracketBefore(index - 1, ref context);
            if (open < 0 || !context.tokens[open].Is("[") || ExpectedSlotAt(open, depth + 1, ref context) is not { } list) return null;
            var listType = TypeRef.Parse(list.Type);
            // Only a list type gives an element slot. For example, `string[]` gives `string`.
            if (!(listType?.ListDepth > 0)) return null;
            return new ExpectedValueSlot(listType.Item.ToString(), list.InMap, true, list.IsField, list.Shape?.Element, null);
        }
        // A field value needs an opener, a key and ':' before it, so the index must be at least 3.
        if (!previous.Is(":") || index < 3) return null;
        var key = context.tokens[index - 2];
        if (key.Kind != TokenKind.String && key.Kind != TokenKind.Identifier) return null;
        var opening = OpeningBracketBefore(index - 2, ref context);
        if (opening < 0) return null;
        var opener = context.tokens[opening];
        TypeShape? shape;
        if (opener.Is("{"))
        {
            // A map literal takes its shape from the slot it fills. Failing that, it takes the
            // shape of the type named there.
            var outer = ExpectedSlotAt(opening, depth + 1, ref context);
            shape = outer?.Shape
                ?? context.analysis.ScopeAt(context.start).Lookup(SplitType(outer?.Type).Item1, context.start, false)?.Shape.Instance;
        }
        else if (opener.Is("(") && opening > 0 && context.tokens[opening - 1].Kind == TokenKind.Identifier
            && (opening < 2 || !context.tokens[opening - 2].Is("->") && !context.tokens[opening - 2].Is(".")))
        {
            shape = context.analysis.ScopeAt(context.start).Lookup(context.tokens[opening - 1].Text, context.start, false)?.Shape.Instance;
        }
        else if (opener.Is("(") && opening > 2 && context.tokens[opening - 1].Kind == TokenKind.Identifier
            && context.tokens[opening - 2].Is("->") && SetsFields(context.tokens[opening - 1].Text)
            && (context.tokens[opening - 3].Kind == TokenKind.Variable || context.tokens[opening - 3].Kind == TokenKind.Identifier))
        {
            var receiver = context.analysis.ScopeAt(context.start).Lookup(context.tokens[opening - 3].Text.TrimStart('$'), context.start, false)?.Shape;
            shape = receiver == null ? null : DataColumns.FieldsOf(receiver);
        }
        else return null;
        // The key must be a known field with a value type. The second flag is true only inside a
        // map literal.
        if (shape?.Fields.TryGetValue(key.Text, out var field) == true && field.ValueType is { } valueType)
            return new ExpectedValueSlot(valueType, opener.Is("{"), true, true, field.Shape, null);
        return null;
    }

    /// <summary>The index of the bracket left open before <paramref name="index"/>, or -1 when there is none.</summary>
    int OpeningBracketBefore(int index, ref SlotContext context)
    {
        // Opening and closing brackets of any kind are counted together, without checking that
        // they match. The scan starts at index - 1, so the token at index itself is not counted.
        var depth = 0;
        for (var i = index - 1; i >= 0; i--)
        {
            var token = context.tokens[i];
            if (token.Is("]") || token.Is("}") || token.Is(")"))
            {
                depth++;
            }
            else if (token.Is("[") || token.Is("{") || token.Is("("))
            {
                if (depth == 0) return i;
                depth--;
            }
        }
        return -1;
    }

    /// <summary>A number as written in source, rounded to ten decimals.</summary>
    internal static string FormatNumber(double n)
    {
        // Rounding drops binary noise, so 0.1 + 0.2 gives "0.3", not "0.30000000000000004". The
        // invariant culture keeps '.' as the decimal separator.
        return Math.Round(n, 10).ToString(CultureInfo.InvariantCulture);
    }
}
