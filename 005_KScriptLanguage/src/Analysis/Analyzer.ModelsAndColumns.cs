/*
 * Checks a type's members and a migration's column steps, reporting warnings through Report and
 * adding quick fixes through Offer. Job, model and inherited-method checks build their fixes with
 * AddMembersChange, which inserts fn stubs into an element's body, in markup form or, when IsCode
 * is set, in code form. CheckMigrationColumn runs the column checks in a fixed order: values enum,
 * default, model agreement, auto, then listed-once for Field steps only. All of them share the
 * analysis result: its source text, actions, references, root scope and path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KScript;
using KScript.Http;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Text;
using KScript.Syntax.Markup;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>The fix that adds <c>fn handle()</c> to a job, or null when it cannot be placed.</summary>
    private KScript.Syntax.QuickFix[] AddJobHandleFix(KScript.Syntax.Markup.MarkupElement job)
    {
        // handle takes no parameters, so the stub's params are null and render as fn handle() in
        // code form.
        TextChange edit = AddMembersChange(job, new[]
        {
            new MemberStub("handle", null,
                "The job's work. Its fields are variables here, and $job says which attempt this is.")
        });
        // When no edit can be built, the result is a null array, not an empty one.
        return edit == null
            ? null
            : new[] { new KScript.Syntax.QuickFix("Add fn handle()", edit) };
    }

    private void OfferJobFailed(KScript.Syntax.Markup.MarkupElement job, bool hasFailed)
    {
        // The && stops AddMembersChange from running when the job already has failed, and the
        // pattern match skips the offer when the edit is null.
        if (!hasFailed && AddMembersChange(job, new[]
            {
                new MemberStub("failed", "err", "Runs once when the job gives up, with the last error as $err.")
            }) is TextChange edit)
        {
            // Offer ignores a fix whose span and title match an action already added.
            Offer(job.StartTagSpan, new KScript.Syntax.QuickFix("Add fn failed(err), run when the job gives up", edit));
        }
    }

    /// <summary>
    /// Offers an override for each method a type inherits from its bases, and reports
    /// KS4004 where two bases both provide the same method.
    /// </summary>
    private void CheckInheritedMembers(KScript.Syntax.Markup.MarkupElement type)
    {
        // With no base names there is nothing to inherit, so the type gets no offers and no
        // KS4004.
        var bases = WithNames(type);
        if (bases.Count == 0) return;
        // name may be null, which leaves that part of the messages and titles empty.
        string name = type.GetAttributeValue("name")?.Trim();

        // Methods the type declares itself are neither offered nor counted as a clash, because the
        // type has already chosen.
        var own = new HashSet<string>(
            FnChildren(type).Select(f => f.GetAttributeValue("name")?.Trim())
                            .Where(n => !string.IsNullOrEmpty(n)),
            StringComparer.Ordinal);

        // declared keeps the first fn found for each method name and the base it came through;
        // clashed keeps the text "A and B" for the first two bases that disagree.
        var declared = new Dictionary<string, (KScript.Syntax.Markup.MarkupElement, string)>(StringComparer.Ordinal);
        var clashed = new Dictionary<string, string>(StringComparer.Ordinal); // name -> the two bases
        foreach (string baseName in bases)
        {
            // Type arguments are stripped before the lookup, and a base with no element here is
            // skipped.
            var element = TypeElementNamed(TypeInference.WithoutTypeArguments(baseName));
            if (element == null) continue;
            // Each base gets a fresh seen set, so an ancestor shared by two bases is walked twice.
            // It yields the same fn element both times, and ReferenceEquals keeps that from
            // counting as a clash. Example: if A and B both inherit log from C, there is no clash;
            // if A and B each declare log, clashed["log"] is "A and B".
            foreach (var (method, fn) in MethodsOf(element, new HashSet<KScript.Syntax.Markup.MarkupElement>()))
            {
                if (own.Contains(method)) continue;
                // Only the first clash is kept, so a third base that also has the method does not
                // change the message.
                if (!declared.TryGetValue(method, out var first)) declared[method] = (fn, baseName);
                else if (!ReferenceEquals(first.Item1, fn) && !clashed.ContainsKey(method))
                    clashed[method] = first.Item2 + " and " + baseName;
            }
        }

        foreach (var entry in declared)
        {
            string method = entry.Key;
            var (fn, from) = entry.Value;
            // The override copies the params of the first declaration found, even when the method
            // clashes.
            string parameters = fn.GetAttributeValue("params")?.Trim();
            var stub = new MemberStub(method, parameters,
                clashed.TryGetValue(method, out var both)
                    ? $"{both} both have {method}: write the one {name} uses."
                    : $"Replaces {from}'s {method} in {name}.");
            // The warning is tied to its fix, so when no edit can be built for the type, neither
            // KS4004 nor the offer is produced.
            if (AddMembersChange(type, new[] { stub }) is TextChange edit)
            {
                string title = clashed.ContainsKey(method)
                    ? "Declare fn " + method + " in " + name
                    : $"Override fn {method}({parameters}) from {from}";
                // both, bound by the TryGetValue above, is null unless the method clashed.
                var fix = new KScript.Syntax.QuickFix(title, edit);
                // The collision exists only once both bases provide the method, so
                // report it here.
                if (both != null)
                    Report(type.NameSpan, KScript.Syntax.DiagnosticSeverity.Warning, "KS4004",
                        $"{name} gets the method '{method}' from {both}. Declare fn {method} in {name} to choose.",
                        new[] { fix });
                else
                    Offer(type.StartTagSpan, fix);
            }
        }
    }

    /// <summary>
    /// The methods a type declares: its own, and those of its bases in order. A name
    /// found twice is returned once, with the first declaration found.
    /// </summary>
    private IEnumerable<(string, KScript.Syntax.Markup.MarkupElement)> MethodsOf(
        KScript.Syntax.Markup.MarkupElement type, HashSet<KScript.Syntax.Markup.MarkupElement> seen)
    {
        // seen stops a cycle of bases from recursing forever, and a type reached a second time in
        // one walk yields nothing.
        if (!seen.Add(type)) yield break;
        // The type's own fns are yielded before any base's, so its own declaration wins. A name
        // repeated among its fns keeps the first one.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fn in FnChildren(type))
        {
            string fName = fn.GetAttributeValue("name")?.Trim();
            if (string.IsNullOrEmpty(fName) || !names.Add(fName)) continue;
            yield return (fName, fn);
        }
        // Bases are walked depth first in their listed order, so an earlier base's method hides a
        // later base's method of the same name.
        foreach (string baseName in WithNames(type))
        {
            var element = TypeElementNamed(TypeInference.WithoutTypeArguments(baseName));
            if (element == null) continue;
            foreach (var (method, fn) in MethodsOf(element, seen))
                if (names.Add(method)) yield return (method, fn);
        }
    }

    /// <summary>
    /// Only direct children are searched; fns nested deeper are not returned.
    /// </summary>
    private IEnumerable<KScript.Syntax.Markup.MarkupElement> FnChildren(KScript.Syntax.Markup.MarkupElement e) =>
        e.ChildElements.Where(c => IsKScriptElementName(c, "fn"));

    /// <summary>
    /// Reports a <c>params=</c> on a model's hooks, which take nothing, and offers
    /// each hook the model does not declare.
    /// </summary>
    private void CheckModelHooks(KScript.Syntax.Markup.MarkupElement model)
    {
        // own collects the hook names the model declares, so that only missing hooks are offered.
        var own = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fn in FnChildren(model))
        {
            string name = fn.GetAttributeValue("name")?.Trim();
            // A fn without a name, or whose trimmed name is not a hook, is ignored by both checks.
            if (name == null || !KScript.Data.ModelHooks.IsHook(name)) continue;

            own.Add(name);
            // An empty or whitespace params value is not reported. A hook with a non-empty params
            // value is still counted as declared, so it is not offered again.
            if (fn.GetAttribute("params") is KScript.Syntax.Markup.MarkupAttribute attr &&
                attr.Value is KScript.Syntax.Markup.DecodedText value && value.Value.Trim().Length > 0)
            {
                Report(TrimmedSpan(value), KScript.Syntax.DiagnosticSeverity.Warning, "KS5004",
                    KScript.Data.ModelHooks.TakesNothing(name));
            }
        }

        // Item1 is the hook's name and Item2 is its description, which becomes the stub's comment.
        foreach (var (name, detail) in KScript.Data.ModelHooks.All.Where(h => !own.Contains(h.Item1)))
        {
            if (AddMembersChange(model, new[] { new MemberStub(name, null, detail) }) is TextChange edit)
                Offer(model.StartTagSpan,
                    new KScript.Syntax.QuickFix($"Add the {name} hook: fn {name}()", edit));
        }
    }

    /// <summary>
    /// The duplicate check compares span equality and title, so the same fix offered twice at one
    /// place is added only once.
    /// </summary>
    private void Offer(KScript.Syntax.Text.TextSpan span, KScript.Syntax.QuickFix fix)
    {
        if (!result.Actions.Any(a => a.Span.Equals(span) && a.Fix.Title == fix.Title))
            result.Actions.Add(new CodeAction(span, fix));
    }

    /// <summary>
    /// A change that puts each member's declaration in an element's body at the body's
    /// indent, opening the element when it is self-closing. Null when the element is
    /// not within the text.
    /// </summary>
    private TextChange AddMembersChange(KScript.Syntax.Markup.MarkupElement e, IReadOnlyList<MemberStub> stubs)
    {
        // A span that runs past the text, or an empty span, cannot be edited, so the result is
        // null.
        string text = result.Source.Text;
        if (e.Span.End > text.Length || e.Span.IsEmpty) return null;
        // The indent is taken from the line where the element starts, and members go two spaces
        // deeper.
        string indent = LineIndent(text, e.Span.Start);   // the element's own line
        string childIndent = indent + "  ";
        var added = new StringBuilder();
        // Each stub is rendered as a block that ends in a newline. Example in code form with an
        // empty indent: stub handle with null params becomes "  fn handle() {", "    // comment",
        // "  }", because concatenating null adds nothing between the parentheses.
        foreach (var s in stubs)
        {
            added.Append(childIndent);
            if (!IsCode)
                added.Append("<fn name=\"" + s.Name + "\"" +
                    (string.IsNullOrEmpty(s.Params) ? string.Empty : " params=\"" + s.Params + "\"") + ">\n" +
                    childIndent + "  <!-- " + s.Comment + " -->\n" +
                    childIndent + "</fn>\n");
            else
                added.Append("fn " + s.Name + "(" + s.Params + ") {\n" + childIndent + "  // " + s.Comment + "\n" +
                    childIndent + "}\n");
        }
        // A self-closing element has no body, so it must be opened and closed around the new
        // members.
        if (e.SelfClosing)
        {
            string head = text.Substring(e.Span.Start, e.Span.Length);
            if (!IsCode)
            {
                // The "/>" and any spaces before it are replaced. Example: <job name="x" />
                // becomes <job name="x">, the stubs, then </job> at the element's indent.
                int selfClose = head.LastIndexOf("/>", StringComparison.Ordinal);
                // Without "/>" the tag's end cannot be found, so nothing is changed.
                if (selfClose < 0) return null;
                int start = selfClose;
                while (start > 0 && head[start - 1] == ' ') start--;
                return new TextChange(
                    TextSpan.FromBounds(e.Span.Start + start, e.Span.Start + selfClose + 2),
                    ">\n" + added + indent + "</" + e.Name + ">");
            }
            // In code form, a head that ends in empty braces, such as "job Send {}", has those
            // braces replaced from the '{' on. Any other head gets " {", the stubs and "}"
            // appended after its trimmed end.
            string trimmed = head.TrimEnd();
            int at = e.Span.Start + trimmed.Length;
            // The substring is the text between the last '{' and the closing '}'; it must be
            // blank. With no '{' at all, open is -1 and this branch is skipped.
            if (trimmed.EndsWith('}') && trimmed.LastIndexOf('{') is int open && open >= 0 &&
                trimmed.Substring(open + 1, trimmed.Length - open - 2).Trim().Length == 0)
                return new TextChange(TextSpan.FromBounds(e.Span.Start + open, at),
                    "{\n" + added + indent + "}");
            return new TextChange(new TextSpan(at, 0), " {\n" + added + indent + "}");
        }
        TextSpan content = e.ContentSpan;
        // A content span past the text or reversed cannot be edited, so the result is null.
        if (content.End > text.Length || content.End < content.Start) return null;
        string body = text.Substring(content.Start, content.Length);
        // nl marks the last line of the body, which holds the close tag's indentation.
        int nl = body.LastIndexOf('\n');
        // When that last line is only whitespace, the close tag sits on its own line, so the stubs
        // are inserted at that line's start and end up just above the close tag.
        bool own = nl >= 0 && body.Substring(nl + 1).Trim().Length == 0; // the close tag's line
        // A body with content gets an extra newline, so a blank line separates the old members
        // from the new ones.
        bool filled = body.Trim().Length > 0;                           // needs a blank line between
        if (own)
            return new TextChange(new TextSpan(content.Start + nl + 1, 0), (filled ? "\n" : string.Empty) + added);
        // When the close tag shares a line with the content, as in <model></model>, the insertion
        // starts a new line, adds the stubs, then the element's indent, so the close tag lands on
        // its own line.
        return new TextChange(new TextSpan(content.End, 0), "\n" + (filled ? "\n" : string.Empty) + added + indent);
    }

    /// <summary>
    /// The walk goes back to the start of the line holding offset, then forward over spaces and
    /// tabs only. A line that starts with text gives an empty indent.
    /// </summary>
    private static string LineIndent(string text, int offset)
    {
        int start = offset;
        while (start > 0 && text[start - 1] != '\n') start--;
        int end = start;
        while (end < text.Length && (text[end] == ' ' || text[end] == '\t')) end++;
        return text.Substring(start, end - start);
    }

    // ------------------------------------------------- columns -----

    /// <summary>
    /// Whether an element is a migration column step: one of the column steps whose
    /// element info has both <c>references</c> and <c>values</c>.
    /// </summary>
    private static bool IsMigrationColumn(KScript.Syntax.Markup.MarkupElement e, KScript.Metadata.ElementInfo info) =>
        ColumnSteps.Contains(info.Name) && info.GetAttribute("references") != null && info.GetAttribute("values") != null;

    /// <summary>
    /// The checks run one after another and each can report on its own, so a single column can get
    /// several KS5005 warnings.
    /// </summary>
    private void CheckMigrationColumn(KScript.Syntax.Markup.MarkupElement e, KScript.Metadata.ElementInfo info)
    {
        if (!IsMigrationColumn(e, info)) return;
        CheckColumnValuesEnum(e);
        CheckColumnDefault(e);
        CheckColumnAgainstModel(e);
        CheckColumnAuto(e);
        if (info.Name == "Field") CheckColumnListedOnce(e);
    }

    // ---- values: must name an enum visible at the column's element --------------

    /// <summary>
    /// A column's <c>values</c> that names an enum must name one visible here: an
    /// enum in scope, or one of an import's. An import whose fields are not known
    /// stays unchecked.
    /// </summary>
    private void CheckColumnValuesEnum(KScript.Syntax.Markup.MarkupElement e)
    {
        // Only a values attribute that names an enum is checked here; a list of words is handled
        // by the other checks.
        var values = e.GetAttribute("values");
        if (values == null || values.Value == null || !ColumnValues.IsEnumName(values.ValueText)) return;

        // span is the trimmed value, and name is trimmed the same way, so offsets within name line
        // up with span.
        var span = TrimmedSpan(values.Value);
        string name = values.ValueText.Trim();
        // Of returns the enum's members when it resolves. symbol is what the name points to, and
        // memberName is set for a qualified name.
        var named = ColumnValues.Of(e, result.RootScope, out var symbol, out string memberName);
        // A qualified name gets two references. Example: for "Shared.Color", dot is 6, the import
        // reference covers "Shared", and the member reference starts 7 characters in and is 5
        // long.
        if (symbol != null && memberName != null)
        {
            // The import, then the member: <c><Module>.<Enum></c>.
            int dot = name.IndexOf('.');
            var qualifier = new TextSpan(span.Start, dot);
            result.References.Add(new SymbolReference(symbol, qualifier));
            ReferenceMember(symbol, memberName, new TextSpan(span.Start + dot + 1, memberName.Length));
        }
        else if (symbol != null)
            result.References.Add(new SymbolReference(symbol, span));
        // A resolved enum is fine. An import whose shape lists no fields cannot be checked, so it
        // is left alone.
        if (named != null || (symbol != null && symbol.Kind == SymbolKind.Import && symbol.Shape.Fields.Count == 0))
            return;

        // The message depends on what resolved: an import without that enum, some other symbol
        // that is not an enum, or nothing at all, which adds the DeclaredElsewhere hint or the
        // default advice.
        string message = symbol != null && symbol.Kind == SymbolKind.Import && memberName != null
            ? $"The import '{name.Substring(0, name.IndexOf('.'))}' has no enum '{memberName}'."
            : symbol != null
            ? name + " isn't an enum: values: names an enum (values: NoteColor) or lists the words (values: [low, high])."
            : "No enum is named " + name + " here." +
              (DeclaredElsewhere(name) ?? " Import the file that declares it, or list the words: values: [low, high].");
        // Import fixes are offered only when nothing resolved, since a resolved symbol already
        // means the name is imported.
        Report(span, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005", message,
            symbol == null ? ImportTypeFixes(name, span) : null);
    }

    // ---- auto, and enum values ---------------------------------------------------

    /// <summary>
    /// <c>auto</c> belongs on an int key, and an enum column needs its values. A flag
    /// counts unless its value says false or no.
    /// </summary>
    private void CheckColumnAuto(KScript.Syntax.Markup.MarkupElement e)
    {
        // A bare flag with no value counts as set. The comparison is exact, so "False" or "NO"
        // also count as set.
        bool Flagged(MarkupAttribute a) => a.Value == null
            || a.ValueText.Trim() is not ("false" or "no");

        // An unknown type gives a null kind, which switches off the auto check.
        var type = ColumnNames.Unquote(e.GetAttributeValue("type"));
        var kind = type == null ? null : KScript.Data.Migrations.ColumnSpec.KindOf(type);

        // The warning fires when auto is set on a known kind that is not Integer, or on an int
        // column whose key is absent or unset. Example: type: int, key: no, auto warns; type: int,
        // key, auto does not.
        if (e.GetAttribute("auto") is MarkupAttribute auto && Flagged(auto) && kind != null &&
            (kind != KScript.Data.ColumnKind.Integer || e.GetAttribute("key") is not MarkupAttribute key || !Flagged(key)))
            Report(auto.NameSpan, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005",
                "auto numbers the rows of an int key: type: int, key, auto.");

        // An enum column with empty values has nothing to choose from.
        if (kind == KScript.Data.ColumnKind.Enum
            && e.GetAttribute("values") is MarkupAttribute vs && vs.Value is KScript.Syntax.Markup.DecodedText v
            && (vs.ValueText.Trim() is "[]" or ""))
        {
            // An empty value has an empty trimmed span, so the warning moves to the attribute's
            // name instead.
            var span = TrimmedSpan(v);
            Report(span.Length > 0 ? span : vs.NameSpan, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005",
                "An enum column needs its values: values: [member, admin].");
        }
    }

    // ---- default -------------------------------------------------------------------

    /// <summary>
    /// A literal default is checked against its column's type, and an enum column's
    /// default against its values. Anything else is left to run time.
    /// </summary>
    private void CheckColumnDefault(KScript.Syntax.Markup.MarkupElement e)
    {
        string type = ColumnNames.Unquote(e.GetAttributeValue("type"));
        // The check needs a default with a value, a type, and a type whose kind is known.
        if (!(e.GetAttribute("default") is MarkupAttribute attr && attr.Value != null && type != null &&
              KScript.Data.Migrations.ColumnSpec.KindOf(type) is KScript.Data.ColumnKind kind)) return;

        // A default that does not parse as an expression is left unchecked.
        var expression = KScript.Syntax.ExpressionParser.ParseExpression(attr.ValueText.Trim());
        if (!expression.Success) return;

        // Only literals become values: an untemplated number becomes a double, an untemplated
        // string a string, and a bool a bool. Templates, other expressions, and bare words outside
        // an enum column become null and are not checked.
        object value = expression.Root switch
        {
            LiteralNode literal when literal.Template == null && literal.Kind == LiteralKind.Number
                => double.Parse(literal.Value, System.Globalization.CultureInfo.InvariantCulture),
            LiteralNode literal when literal.Template == null && literal.Kind == LiteralKind.String
                => literal.Value,
            LiteralNode literal when literal.Kind == LiteralKind.Bool
                => literal.Value == "true",
            // A bare word counts only as a value of an enum column.
            IdentifierNode identifier when kind == KScript.Data.ColumnKind.Enum => identifier.Name,
            _ => null,
        };
        if (value == null) return;
        var span = TrimmedSpan(attr.Value);
        string problem;
        if (kind == KScript.Data.ColumnKind.Enum)
        {
            // A missing word list counts as empty, and with no words there is nothing to check
            // against.
            var words = ColumnValues.Of(e, result.RootScope) ?? new List<string>();
            // A default that is not a string, such as a number on an enum column, passes
            // unreported, as does a name found among the words.
            if (value is not string name || words.Count == 0 || words.Contains(name, StringComparer.Ordinal)) return;
            // The fix replaces the default with the closest word in quotes.
            string suggestion = Spelling.Closest(name, words);
            Report(span, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005",
                $"'{name}' isn't one of this column's values: {string.Join(", ", words)}." +
                    (suggestion != null ? " Did you mean " + suggestion + "?" : ""),
                suggestion == null ? null : new[]
                {
                    new KScript.Syntax.QuickFix("Change to " + suggestion,
                        new TextChange(span, "'" + suggestion + "'")),
                });
            return;
        }
        // Example: on an int column, default: 2.5 fails because 2.5 is not its floor 2, while '7'
        // passes because it parses as a long. Kinds not listed here are never reported.
        problem = kind switch
        {
            KScript.Data.ColumnKind.Integer when !(value is double d && d == Math.Floor(d)) && !(
                value is string text && long.TryParse(text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                => "an int column holds a whole number: default: 0.",
            KScript.Data.ColumnKind.Real when !(value is double) && !(
                value is string text && double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                => "a number column holds a number: default: 0.",
            KScript.Data.ColumnKind.Bool when !(value is bool)
                => "a bool column holds true or false.",
            KScript.Data.ColumnKind.Text
                or KScript.Data.ColumnKind.Email or KScript.Data.ColumnKind.Handle when !(value is string)
                => "a " + type + " column holds text, in quotes: default: ''.",
            _ => null,
        };
        if (problem == null) return;
        // The value is shown as written: a string in quotes, a bool in lower case, a double in
        // invariant form, so 2.5 prints as 2.5.
        string shown = value is string text1 ? "'" + text1 + "'"
            : value is bool flag ? (flag ? "true" : "false")
            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        Report(span, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005", $"The default {shown} doesn't fit: {problem}");
    }

    // ---- the model: the column and the model's field must agree -------------------

    /// <summary>
    /// A migration column must agree with the model field it stores, resolved off the
    /// model file by <see cref="ColumnNames.ModelColumnAt"/>: its type, and its values
    /// against the field's words.
    /// </summary>
    private void CheckColumnAgainstModel(KScript.Syntax.Markup.MarkupElement e)
    {
        // This check reads the model file, so it is skipped when there is no directory, no disk
        // access or no path.
        if (directory == null || !result.ReadsDisk || result.Path == null) return;
        var model = ColumnNames.ModelColumnAt(e, result.Path, out bool isMigration);
        // The result is used only when ModelColumnAt reports that the column is in a migration.
        if (model == null || !isMigration) return;
        string fieldType = ColumnNames.FieldType(model);

        // An explicit type: must agree with the model's.
        var typeAttr = e.GetAttribute("type");
        // An explicit type is compared only when its kind is known and the model's type is known;
        // the strings must match exactly.
        if (typeAttr != null && typeAttr.Value != null && ColumnNames.Unquote(typeAttr.ValueText) is string bound)
        {
            if (KScript.Data.Migrations.ColumnSpec.KindOf(bound) != null &&
                model.Type != null && bound != model.Type)
            {
                var span = TrimmedSpan(typeAttr.Value);
                Report(span, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005",
                    $"{model.Field} is {fieldType}, so its column is type: {model.Type}, not {bound}.",
                    new[]
                    {
                        new KScript.Syntax.QuickFix("Change to " + model.Type,
                            new TextChange(span, model.Type)),
                    });
                // After a type mismatch the values checks are skipped, so the type is reported and
                // fixed first.
                return;
            }
        }

        // The values checks need the field's words and a values attribute that has a value.
        if (model.Words == null || !(e.GetAttribute("values") is MarkupAttribute { Value: not null } values)) return;
        if (ColumnValues.IsEnumName(values.ValueText))
        {
            // A named enum's members and the model's words must match both ways.
            var named = ColumnValues.Of(e, result.RootScope);
            // An enum that is not known here cannot be compared, so it is not reported.
            if (named == null) return; // not an enum known here
            // The comparison goes both ways: model words the enum lacks, and enum members the
            // model lacks. Either kind of gap gives one warning on the whole value.
            var prestigeLost = model.Words.Where(w => !named.Contains(w, StringComparer.Ordinal)).ToArray();
            var notFitting = named.Where(w => !model.Words.Contains(w, StringComparer.Ordinal)).ToArray();
            if (prestigeLost.Length == 0 && notFitting.Length == 0) return;
            var range = TrimmedSpan(values.Value);
            Report(range, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005",
                $"{values.ValueText.Trim()} isn't {fieldType}'s values, so {model.Field} can't be stored in it. {fieldType} is: {string.Join(", ", model.Words)}.");
            return;
        }

        // Each value of this column must be a word the field can hold, and the
        // field's own words must be listed here.
        var listed = new List<string>();
        var suggested = new HashSet<string>(StringComparer.Ordinal);
        // Offsets are relative to the decoded value, and ToSource maps each word back to its place
        // in the source.
        foreach (var (word, offset) in KScript.Metadata.NameList.Split(values.ValueText, false))
        {
            listed.Add(word);
            if (model.Words.Contains(word, StringComparer.Ordinal)) continue;
            var span = values.Value.ToSource(new TextSpan(offset, word.Length));
            string suggestion = Spelling.Closest(word, model.Words.ToArray());
            // A suggested word is remembered so that it is not reported again as missing. Example:
            // with words [low, high] and values [low, hgih], hgih is flagged with "Did you mean
            // high?", and high is not listed as missing.
            if (suggestion != null) suggested.Add(suggestion);
            Report(span, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005",
                $"'{word}' isn't a {fieldType} value, so {model.Field} can't hold it. {fieldType} is: {string.Join(", ", model.Words)}." +
                    (suggestion != null ? " Did you mean " + suggestion + "?" : string.Empty),
                suggestion == null ? null : new[]
                {
                    new KScript.Syntax.QuickFix("Change to " + suggestion,
                        new TextChange(span, suggestion)),
                });
        }
        // Missing words are those the field can hold that are neither listed nor already
        // suggested; with none, nothing more is reported.
        var missing = model.Words.Where(w => !listed.Contains(w, StringComparer.Ordinal) && !suggested.Contains(w)).ToArray();
        if (missing.Length == 0) return;
        string add = string.Join(", ", missing);
        var diagnosticRange = TrimmedSpan(values.Value);
        Report(diagnosticRange, KScript.Syntax.DiagnosticSeverity.Warning, "KS5005",
            $"Add {add}: {model.Field} is {fieldType}, which can also be {add}.");
    }
}
