/*
 * Holds the lookup tables that map KScript 1.x element, attribute and command names to guidance on
 * their KScript 2 form, and answers two renaming queries against them. Elements, Attributes and
 * Commands are public tables built by Table and keyed by the exact old name; nothing in this class
 * queries them itself. RenamedElement looks a name up in RenamedElements, while RenamedAttribute
 * scans RenamedAttributes against the attributes the element still defines, then falls back to
 * turning hyphens into underscores. All state is static readonly and built once during static
 * initialization, and every lookup is case-sensitive.
 */
using KScript.Metadata;

namespace KScript.Runtime;

/// <summary>
/// Retired KScript 1.x names and forms: the element or attribute that used to exist, and what the same work is written as
/// now.
/// </summary>
public static class Retired
{
    /// <summary>
    /// Shared hint for the three test-element rows in RenamedAttributes (each, in and index). None
    /// of them has a one-to-one new attribute, so RenamedAttribute returns this text and leaves the
    /// new name null.
    /// </summary>
    private const string TestInLoop = "was replaced by a for loop round the test, the same loop as anywhere else: for n at i in [1, 2, 3] { test(name: \"doubles {$n}\") { } } (in XML, <for each=\"n\" in=\"[1, 2, 3]\"><test name=\"doubles {$n}\">...</test></for>).";

    /// <summary>The replacement for a retired element (def), or null.</summary>
    public static RetiredInfo? RenamedElement(string name)
    {
        // The null check comes first because Dictionary lookups throw on a null key. Lookup is
        // ordinal, so only the exact 1.x spelling matches: "log-provider" gives log_provider,
        // while "Log-Provider" returns null.
        if (name is null || !RenamedElements.TryGetValue(name, out var info)) return null;
        // The instance comes straight from the table, so repeated calls for the same name return
        // the same entry, already flagged Renamed.
        return info;
    }

    /// <summary>The replacement for a retired attribute (test each), or null.</summary>
    public static RetiredInfo? RenamedAttribute(KScript.Metadata.ElementInfo? element, string name)
    {
        // An attribute the element still defines is current rather than retired, so it gets no
        // hint even if a row below lists it. A null element or name likewise returns null.
        if (element is null || name is null || element.GetAttribute(name) is not null) return null;
        // Rows are checked in array order, and the first row that both matches and applies wins.
        // The menu element has two rows, told apart by the old name (to or index).
        foreach (var (owner, old, now, hint) in RenamedAttributes)
        {
            // Owner and old name are compared with ordinal ==, so Owner must equal element.Name
            // exactly, including case, as in Markdown or Figure.
            if (old != name || owner != element.Name) continue;
            // The test element's 1.x iteration attributes: replaced by a for loop around the test, the same loop as anywhere else.
            if (now is null) return new(name, hint, null) { Renamed = true };
            // 1.x wrote other names: <input to=...>, <import src=...>, <log_provider colour=...>, <menu index=...>.
            if (element.GetAttribute(now) is not null) return new(name, "is now " + now + ".", now) { Renamed = true };
        }
        // Separators aside, 1.x wrote hyphenated argument names: <move moved-file="..." destination="..."> becomes moved_file and destination.
        if (name.Contains('-'))
        {
            // This is also reached when a table row matched but the element lacks that row's new
            // attribute, because such a row is skipped rather than returned. Every hyphen is
            // replaced, so "moved-file" is looked up as "moved_file", and the suggestion is only
            // made if the element defines that name.
            var now = element.GetAttribute(name.Replace('-', '_'));
            // The message and Now use the name the element reports, now.Name, rather than the
            // rewritten string.
            if (now is not null) return new(name, "is now " + now.Name + ": argument names use _ and never a hyphen.", now.Name) { Renamed = true };
        }
        // Null means neither the table nor the hyphen rule explains the name, for example an
        // unknown attribute with no hyphen in it.
        return null;
    }

    /// <summary>
    /// Builds one of the guidance tables below from (name, instead, now) rows. Instead is the
    /// advice text, and now is the KScript 2 name when there is a single one, otherwise null.
    /// Entries built here do not set Renamed, unlike those in RenamedElements and the ones
    /// RenamedAttribute creates.
    /// </summary>
    private static IReadOnlyDictionary<string, RetiredInfo> Table(params (string Name, string Instead, string? Now)[] rows)
    {
        // The ordinal comparer makes lookups case-sensitive, so updateContent and loadHtml must be
        // looked up with that exact casing. Capacity is sized to the row count.
        var dict = new Dictionary<string, RetiredInfo>(rows.Length, StringComparer.Ordinal);
        // Add throws on a repeated name, so a name may appear only once per table. Because these
        // tables are built in static field initializers, a duplicate would make the type fail to
        // initialize on first use. The same name can appear in different tables, as math does in
        // Elements and Commands.
        foreach (var (name, instead, now) in rows) dict.Add(name, new(name, instead, now));
        return dict;
    }

    /// <summary>
    /// Retired 1.x elements. Now names a KScript 2 element only where one takes the same place: def
    /// gives let, and forever gives while. Where the work moved into an expression, a function call
    /// or a package, Now is null and only the text guides the user.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, RetiredInfo> Elements = Table(
        ("def", "Use <let name=\"...\" value=\"...\" /> instead.", "let"),
        ("update", "Use <set name=\"...\" value=\"...\" />.", "set"),
        ("updateContent", "Use <set name=\"...\" value=\"...\" />.", "set"),
        ("temp", "Use <let> inside the block that needs it; KScript 2 variables are scoped.", "let"),
        ("defm", "Use <let name=\"...\"> with a map literal { key: value }.", "let"),
        ("array", "Use <let name=\"...\" value=\"['a', 'b']\" /> with a list literal.", null),
        ("aecho", "Use <echo>{ $list->join(', ') }</echo>.", null),
        ("ainsert", "Use <set name=\"list\" value=\"$list->push($item)\" />.", null),
        ("aremove", "Use <set name=\"list\" value=\"$list->remove_at($index)\" />.", null),
        ("minsert", "Use <set name=\"map\" value=\"$map->set($key, $value)\" />, or <do>$map.key = $value</do>.", null),
        ("afor", "Use <for each=\"item\" in=\"$list\">.", "for"),
        ("forxy", "Use <for each=\"i\" in=\"0..10\">.", "for"),
        ("dowhile", "Use <while test=\"...\">.", "while"),
        ("forever", "Use <while test=\"true\">.", "while"),
        ("func", "Use <match value=\"...\"> with <case is=\"...\">.", "match"),
        ("math", "Write the arithmetic in an expression: <set name=\"x\" value=\"$a + $b\" />.", null),
        ("method", "Use <fn name=\"...\" params=\"...\"> and call it as @name().", "fn"),
        ("run", "Use <fn> and @name(), or <call fn=\"...\">.", null),
        ("thread", "Use <spawn fn=\"...\" />.", "spawn"),
        ("onexception", "Use <try> with <catch as=\"err\">.", null),
        ("load", "Use <import path=\"...\" />.", "import"),
        ("ref", "Loading plug-in assemblies isn't part of KScript 2; import a package with <import package=\"...\" />.", null),
        ("group", "Use <fn> to group related steps.", null),
        ("x", "Not part of KScript 2.", null),
        ("auto", "Not part of KScript 2; build sentences with { } interpolation.", null),
        ("languages", "Use a map: <let name=\"text\" value=\"{ en: 'Hello', fr: 'Bonjour' }\" />.", null),
        ("watcher", "Not part of KScript 2; check the value with <if> where it changes.", null),
        ("watch", "Not part of KScript 2; check the value with <if> where it changes.", null),
        ("rule", "Not part of KScript 2; check the value with <if> where it changes.", null),
        ("loadHtml", "Use kscript serve with HTML pages (KScript.Web).", null),
        ("ginput", "Use <input into=\"...\"> from KScript.Terminal.", "input"),
        ("end", "Use <exit /> (or <exit code=\"1\" />).", "exit"),
        ("anykey", "Use <pause /> from KScript.Terminal.", "pause"),
        ("new_dir", "Use @create_folder(path) from KScript.IO.", null),
        ("file_info", "Use @file(path), which returns a file value with .size, .modified and more (KScript.IO).", null),
        ("registry", "The Windows registry isn't part of KScript 2.", null),
        ("write", "Use @write_text(path, text), @append_text(path, text) or @write_json(path, value) from KScript.IO.", null),
        ("move", "Use @move(from, to) from KScript.IO.", null),
        ("copy", "Use @copy(from, to) from KScript.IO.", null),
        ("delete", "Use @delete(path) from KScript.IO.", null),
        ("mkdir", "Use @create_folder(path) from KScript.IO.", null),
        ("assert", "Use @assert(condition, message?) from KScript.Test.", null),
        ("stylesheet", "Use @stylesheet(path, vars?) from KScript.Style, which returns the CSS: @write_text('theme.css', @stylesheet('theme.ks.css')).", null),
        ("dispatch", "Call the job's own method: SendWelcome(user_id: 7)->dispatch(), with delay:, at:, queue: or connection: when needed (KScript.Queue).", null),
        ("download", "Use @download(url, to) from KScript.Net, which returns the path of the file it saved.", null),
        ("redirect", "In a page, use <respond redirect=\"/thanks\" />. In a controller, return @redirect('/thanks') (KScript.Http).", null));

    /// <summary>
    /// Retired 1.x attributes, keyed by attribute name alone with no owning element. Only
    /// condition, method and data have a direct new name. Element-specific renames are kept in
    /// RenamedAttributes instead.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, RetiredInfo> Attributes = Table(
        ("version", "There is only one KScript now; the version attribute isn't needed.", null),
        ("strict", "Strict types are turned on with <strict /> as the script's first element (strict as the first line of a .kscript file), or \"strict\": true in kscript.json.", null),
        ("dynamic_defs", "Strict checking is always on in KScript 2; declare variables with <let>.", null),
        ("checkfor", "Write the condition with not: test=\"not $x\".", null),
        ("condition", "Use test=\"...\" with a KScript 2 expression.", "test"),
        ("method", "Use fn=\"...\" with a <fn> function.", "fn"),
        ("_insertion", "Closures on arrays were removed in KScript 2. Use list methods with fn() lambdas, such as $list->map(fn(x) => ...).", null),
        ("_removal", "Closures on arrays were removed in KScript 2. Use list methods with fn() lambdas, such as $list->map(fn(x) => ...).", null),
        ("ms", "Give the length of time with its unit: duration=\"500ms\".", null),
        ("seconds", "Give the length of time with its unit: duration=\"2s\".", null),
        ("data", "A table's rows are given as rows.", "rows"),
        ("headers", "Give the headings with the columns: columns=\"{ Name: 'name', Age: 'age' }\".", null));

    /// <summary>
    /// Retired 1.x commands, most of them now operators, methods called with -&gt; or functions
    /// called with @. Now is set only for the few that map to a single function name, such as guid
    /// to uuid or fetch to api.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, RetiredInfo> Commands = Table(
        ("math", "Write the arithmetic directly: $total + $price * $qty.", null),
        ("math_previous", "Write the arithmetic directly and store it with <let> or <set>.", null),
        ("more_less", "Use the comparison operators: $a < $b, <=, >, >= (in an XML attribute: lt, le, gt, ge).", null),
        ("equals", "Use == (loose) or === (strict).", null),
        ("iftrue", "Use the conditional operator: $test ? 'yes' : 'no'.", null),
        ("if", "Use the conditional operator: $test ? 'yes' : 'no'.", null),
        ("ifnull", "Use ??: $value ?? 'fallback'.", null),
        ("null", "Compare with null: $x == null, or use $x ?? fallback.", null),
        ("and", "Use the and operator: $a and $b.", null),
        ("any", "Use the or operator: $a or $b.", null),
        ("not", "Use the not operator: not $a.", null),
        ("acount", "Use ->count(): $list->count().", null),
        ("array", "Index the list directly: $list[1].", null),
        ("atindex", "Index the list directly: $list[1].", null),
        ("values", "Index the map directly: $map.key or $map['key'].", null),
        ("tie", "Use a list or map literal.", null),
        ("constant", "Use <const name=\"...\" value=\"...\" />.", null),
        ("defstate", "Variable history is not part of KScript 2.", null),
        ("parse", "Values are never re-read as script in KScript 2; use { } interpolation.", null),
        ("pretty_print", "Use $value->convert(to: json, indented).", null),
        ("types", "Not part of KScript 2.", null),
        ("this", "Not part of KScript 2.", null),
        ("parent", "Not part of KScript 2.", null),
        ("getfiles", "Use @files(folder), which returns a list of file values (KScript.IO).", "files"),
        ("find_file", "Use @files(folder)->find(fn(f) => ...) (KScript.IO).", null),
        ("dir_exists", "Use @is_folder(path) (KScript.IO).", "is_folder"),
        ("extension_of", "Use $file.extension or @file(path).extension (KScript.IO).", null),
        ("path", "Use @file(path) and its methods: .name, .directory, .extension (KScript.IO).", "file"),
        ("directory", "Use @known_folder('desktop') or @cwd() (KScript.IO).", "known_folder"),
        ("k", "Use $os, $script and $env: $os.name, $script.path, $env.HOME.", null),
        ("args", "Use the $args list: $args[0].", null),
        ("length", "Use ->count().", null),
        ("contains", "Use ->contains(): $text->contains('x').", null),
        ("split", "Use ->split(separator), which returns a list.", null),
        ("time", "Use @now()->format('HH:mm').", null),
        ("datetime", "Use @now(), or @now()->format('yyyy-MM-dd HH:mm').", "now"),
        ("to_date", "Use ->to_date() on text, then ->add(days: n) or + 2h.", null),
        ("char", "Use @char_of(code).", "char_of"),
        ("average", "Use $list->average(), or @average() from KScript.Math.", null),
        ("from_base64", "Use ->from_base64().", null),
        ("to_base64", "Use ->to_base64().", null),
        ("to_md5", "Use ->md5().", null),
        ("xpath", "XPath isn't part of KScript 2; read XML with @read_text() and string methods, or use JSON.", null),
        ("registry", "The Windows registry isn't part of KScript 2.", null),
        ("to_upper", "Use ->upper(): $text->upper().", null),
        ("to_lower", "Use ->lower(): $text->lower().", null),
        ("string", "Use ->to_string(): $value->to_string().", null),
        ("number", "Use ->to_number(): $text->to_number(), or ->to_number(0) for a default.", null),
        ("json", "Use ->convert(from: json): $text->convert(from: json), or ->convert(from: json, as: Repo).", null),
        ("to_json", "Use ->convert(to: json): $value->convert(to: json).", null),
        ("yaml", "Use ->convert(from: yaml): $text->convert(from: yaml).", null),
        ("to_yaml", "Use ->convert(to: yaml): $value->convert(to: yaml).", null),
        ("guid", "Use @uuid().", "uuid"),
        ("date", "Use ->to_date(): '2026-11-19'->to_date().", null),
        ("type", "Use ->type(): $value->type().", null),
        ("escape", "Use ->escape(): $text->escape().", null),
        ("base64", "Use ->to_base64(): $text->to_base64().", null),
        ("url_encode", "Use ->url_encode(): $text->url_encode().", null),
        ("url_decode", "Use ->url_decode(): $text->url_decode().", null),
        ("pow", "Use the ** operator: $base ** $exponent.", null),
        ("contrast", "Use @contrast_color(color, dark?, light?) (KScript.Style).", "contrast_color"),
        ("exit", "Use the exit statement: exit 1.", null),
        ("fetch", "Use @api(url), its new name (KScript.Net).", "api"),
        ("error", "Use the throw statement: throw Validation \"Too short\".", null),
        ("transaction", "Use the transaction statement around the work, or $db->transaction(fn) when you need its result (KScript.Data).", null),
        ("config", "Read a setting as $config.database.port, or $config->get('database.port', 5432) for a path held in a variable or a default.", null),
        ("signed_in", "Use @is_signed_in() (KScript.Auth).", "is_signed_in"),
        ("log", "The logarithm was renamed to @logarithm(number, base?) (KScript.Math): @logarithm(8, 2).", "logarithm"));

    /// <summary>
    /// Pure spelling changes of element names, mostly hyphen to underscore. Each row becomes an
    /// entry flagged Renamed, whose text reads "is now before_each." and whose Now is the new name.
    /// ToDictionary throws on a repeated old name, and the ordinal comparer keeps lookups
    /// case-sensitive.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, RetiredInfo> RenamedElements = new[]
    {
        ("before-each", "before_each"), ("after-each", "after_each"), ("expect-error", "expect_error"),
        ("log-provider", "log_provider"), ("css-text", "css_text"), ("marray", "collection"),
    }.ToDictionary(r => r.Item1, r => new RetiredInfo(r.Item1, "is now " + r.Item2 + ".", r.Item2) { Renamed = true }, StringComparer.Ordinal);

    /// <summary>
    /// Element-specific attribute renames read by RenamedAttribute, matched on Owner and Old. Hint
    /// is only read when Now is null, so rows with a new name carry null! there, while rows without
    /// one carry the TestInLoop text.
    /// </summary>
    public static readonly (string Owner, string Old, string? Now, string Hint)[] RenamedAttributes =
    {
        ("input", "to", "into", null!), ("picker", "to", "into", null!), ("menu", "to", "into", null!),
        ("confirm", "to", "into", null!), ("llm", "to", "into", null!), ("capture", "to", "into", null!),
        ("config", "to", "into", null!), ("call", "to", "into", null!),
        ("menu", "index", "at", null!), ("for", "index", "at", null!),
        ("import", "src", "path", null!), ("include", "src", "path", null!), ("layout", "src", "path", null!),
        ("Markdown", "src", "path", null!), ("Figure", "src", "path", null!), ("Bibliography", "src", "path", null!),
        ("type", "sample", "path", null!), ("log_provider", "colour", "color", null!),
        ("test", "each", null, TestInLoop), ("test", "in", null, TestInLoop), ("test", "index", null, TestInLoop),
    };
}
