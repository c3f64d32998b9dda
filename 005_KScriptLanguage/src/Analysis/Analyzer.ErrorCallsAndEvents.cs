/*
 * Resolves error type names found in scripts against three sources in a fixed order: symbols
 * declared in scope, imported errors, then the built-in table, whose entries may be keyed by a
 * short name that differs from the entry's full Name. Resolved names add references or built-in
 * uses to the result, and other names get diagnostics with quick fixes. Calls on built-in errors
 * store the types of their named arguments in the shared builtInErrorFields map, and
 * CaughtErrorShape later reads that map through AddBuiltInErrorFields. What a catch exposes
 * therefore depends on the calls analyzed before it. The file also builds the event symbol given
 * to handlers, typing on-event data from the @emit_event calls found in the project's files.
 */
using System.Collections.Concurrent;
using KScript.Language.Catalog;
using KScript.Pages;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// Checks an error type name written where a type is expected. A name declared or imported is
    /// one of those; a built-in one must carry its full name, so we report the short one when it is used.
    /// </summary>
    private void CheckErrorTypeName(string name, TextSpan span, Scope scope)
    {
        // A built-in entry found under a short key is reported only when no script symbol of that
        // name is visible, because a visible symbol takes the name over and is resolved below
        // instead.
        if (ErrorTypes.BuiltIn.TryGetValue(name, out var builtIn) && builtIn.Name != name &&
            scope.Lookup(name, span.Start) == null)
        {
            Report(span, DiagnosticSeverity.Warning, "KS5011",
                $"Write the error type as {builtIn.Name}.",
                new QuickFix($"Change to {builtIn.Name}", new TextChange(span, builtIn.Name)));
            return;
        }

        // Names that resolve stop here, so only unresolved names reach the renamed table and the
        // unknown-name warning.
        if (ReferenceErrorType(name, span, scope))
        {
            return;
        }

        if (ErrorTypes.Renamed.TryGetValue(name, out var replacement))
        {
            Report(span, DiagnosticSeverity.Error, "KS5011", ErrorTypes.RenamedMessage(name),
                new QuickFix($"Change to {replacement}", new TextChange(span, replacement)));
            return;
        }

        // The spelling hint and the quick fix both draw candidates from KnownErrorNames, which is
        // evaluated once for each.
        Report(span, DiagnosticSeverity.Warning, "KS5011",
            $"Unknown error type '{name}'." +
            (Spelling.Closest(name, KnownErrorNames(scope, span.Start)) is { } t ? $" Did you mean {t}?" : string.Empty) +
            " Declare it with <error name=\"" + name + "\" />, or use a built-in one such as Validation, NotFound or IO.",
            SuggestFix(span, name, KnownErrorNames(scope, span.Start), n => n));
    }

    /// <summary>
    /// References an error type by name and reports whether the name is one.
    /// </summary>
    private bool ReferenceErrorType(string name, TextSpan span, Scope scope)
    {
        var declared = scope.Lookup(name, span.Start);
        // A declared symbol is checked first, so it shadows an import or built-in of the same
        // name, and only the declared symbol records a reference.
        if (declared?.Shape.Type == "error_type")
        {
            result.References.Add(new SymbolReference(declared, span));
            return true;
        }

        if (importedErrors.ContainsKey(name))
        {
            return true;
        }

        if (!IsBuiltInError(name))
        {
            return false;
        }

        // A built-in use is recorded only when the name equals the entry's full Name, and a short
        // key still returns true without being recorded.
        if (ErrorTypes.BuiltIn[name].Name == name)
        {
            result.BuiltInErrors.Add((name, span));
        }

        return true;
    }

    /// <summary>
    /// Offers declared error types visible at the offset, imported names and the full names of
    /// built-ins, but not the short keys, with duplicates removed.
    /// </summary>
    private IEnumerable<string> KnownErrorNames(Scope scope, int offset)
        => scope.VisibleAt(offset)
            .Where(s => s.Shape.Type == "error_type")
            .Select(s => s.Name)
            .Concat(importedErrors.Keys)
            .Concat(ErrorTypes.BuiltIn.Values.Select(t => t.Name))
            .Distinct();

    /// <summary>
    /// The cause field nests the same shape recursively, and depth stops it: calls at depths 0 to 3
    /// each build a shape, and at depth 3 the test depth &lt; 3 fails, so the innermost cause is
    /// Unknown.
    /// </summary>
    internal static TypeShape BaseErrorShape(int depth = 0)
    {
        var shape = new TypeShape("error");
        foreach (var name in BaseErrorFields)
        {
            // The fields line, column and status are numbers, cause is an error, and every other
            // base field is a string.
            var type = name switch
            {
                "line" or "column" or "status" => new TypeShape("number"),
                "cause" => depth < 3 ? BaseErrorShape(depth + 1) : TypeShape.Unknown,
                _ => new TypeShape("string"),
            };
            shape.Fields[name] = new FieldInfo(name, type, description: name switch
            {
                "status" => "The HTTP status its error type carries, such as 404, or null.",
                "cause" => "The error that led to this one, or null.",
                _ => null,
            });
        }
        return shape;
    }

    /// <summary>
    /// What <c>&lt;catch&gt;</c> exposes as the name it binds: what is certain of any error, plus
    /// what is known of the one it caught. A declared error's fields are its own; a built-in
    /// one's are those this file passes it when it throws it.
    /// </summary>
    private TypeShape CaughtErrorShape(MarkupElement e, Scope scope)
    {
        var shape = ErrorShape();
        // With no type attribute, the catch gets the fields from BuiltInErrorFieldsCaughtBy(null)
        // on top of the base shape.
        if (e.GetAttribute("type")?.Value is not { } types)
        {
            AddBuiltInErrorFields(shape, null);
            return shape;
        }

        // Several types may be listed, and TryAdd keeps the first field of each name, so base
        // fields and earlier types win on a clash.
        foreach (var (caught, span) in ErrorTypeNames(types))
        {
            var declared = scope.Lookup(caught, span.Start);
            if (declared?.Shape?.Type == "error_type")
            {
                foreach (var field in declared.Shape.Instance.Fields)
                {
                    shape.Fields.TryAdd(field.Key, field.Value);
                }
            }
            else if (!importedErrors.ContainsKey(caught) && ErrorTypes.BuiltIn.TryGetValue(caught, out var builtIn)
                     && builtIn.Name == caught)
            {
                AddBuiltInErrorFields(shape, caught);
            }
        }
        return shape;
    }

    private void AddBuiltInErrorFields(TypeShape shape, string? caught)
    {
        foreach (var field in BuiltInErrorFieldsCaughtBy(caught))
        {
            // TryAdd keeps fields already present, so a recorded field never replaces one from the
            // base error shape.
            shape.Fields.TryAdd(field.Key, new FieldInfo(field.Key, field.Value, description: "A field this file passes to the error when it throws it."));
        }
    }

    /// <summary>
    /// Checks a call on an error type and reports whether the callee was one. A built-in error
    /// records the fields it is passed; a declared one has its arguments checked against its fields.
    /// </summary>
    private bool AnalyzeErrorCall(CallNode call, IdentifierNode id, ExpressionRegion region, Scope scope)
    {
        var idSpan = region.Source.ToSource(id.Span);
        var declaredShape = scope.Lookup(id.Name, idSpan.Start);
        var isDeclaredError = declaredShape?.Shape.Type == "error_type";
        // Only a declared error, an imported name, or a built-in whose name starts with an
        // uppercase letter counts as an error call; otherwise false lets the caller treat it as an
        // ordinary call.
        if (!isDeclaredError && (!IsBuiltInError(id.Name) || !char.IsUpper(id.Name[0])) && !importedErrors.ContainsKey(id.Name))
        {
            return false;
        }

        if (isDeclaredError)
        {
            result.References.Add(new SymbolReference(declaredShape!, idSpan));
        }
        else if (!importedErrors.ContainsKey(id.Name) && ErrorTypes.BuiltIn[id.Name].Name == id.Name)
        {
            result.BuiltInErrors.Add((id.Name, idSpan));
        }

        var callSpan = region.Source.ToSource(call.Span);
        var positional = call.Arguments.Count(a => a.Name is null);
        // This check reports but does not stop, so the remaining checks still run on the call.
        if (positional > 1)
        {
            Report(callSpan, DiagnosticSeverity.Error, "KS5004",
                $"{id.Name}() takes its fields by name, such as {id.Name}(id: 42), and at most one message.");
        }

        // A map passed positionally becomes the message text.
        if (call.Arguments.FirstOrDefault(a => a.Name is null)?.Value is MapNode message && message.Entries.Any())
        {
            Report(region.Source.ToSource(message.Span), DiagnosticSeverity.Warning, "KS5005",
                $"A map passed to {id.Name}() becomes its message text. Pass named arguments like " +
                $"{id.Name}(message: 'Oops', cause: $original) or throw the map directly.");
        }

        if (!isDeclaredError)
        {
            // A built-in error type carries whatever fields it is passed. A field whose type
            // disagrees between two calls turns unknown rather than taking the type of the last
            // one read.
            if (!importedErrors.ContainsKey(id.Name) && ErrorTypes.BuiltIn[id.Name].Name == id.Name)
            {
                // Only named arguments are recorded, and an argument without a value is typed
                // Unknown. For example, NotFound(id: 42) followed by NotFound(id: 'x') leaves id
                // Unknown, because the two types' Display() texts differ.
                foreach (var argument in call.Arguments.Where(a => a.Name != null))
                {
                    var fields = builtInErrorFields.GetValueOrDefault(id.Name);
                    if (fields is null)
                    {
                        builtInErrorFields[id.Name] = fields = new Dictionary<string, TypeShape>(StringComparer.Ordinal);
                    }
                    var type = argument.Value is null ? TypeShape.Unknown : Infer(argument.Value, region);
                    fields[argument.Name!] = fields.TryGetValue(argument.Name!, out var earlier) &&
                                             earlier.Display() != type.Display()
                        ? TypeShape.Unknown
                        : type;
                }
            }
            return true;
        }

        // The declaredErrors entry is used only if its symbol is the one found in scope, so a
        // different declaration with the same name is not checked for required fields.
        var error = declaredErrors.TryGetValue(id.Name, out var d) && d.Symbol == declaredShape ? d : null;
        // Fields for which PagesProject.IsPlanned is true are left out, so naming them in a call
        // is reported as an unknown field.
        var known = declaredShape!.Shape.Instance.Fields.Keys.Where(f => !PagesProject.IsPlanned(f)).ToList();
        foreach (var argument in call.Arguments.Where(a => a.Name != null))
        {
            if (known.Contains(argument.Name!))
            {
                continue;
            }
            var span = region.Source.ToSource(argument.NameSpan);
            Report(span, DiagnosticSeverity.Error, "KS5007",
                $"{id.Name} has no field '{argument.Name}'." +
                (Spelling.Closest(argument.Name!, known) is { } argumentTypo ? $" Did you mean {argumentTypo}?" :
                    known.Count > 0 ? $" Its fields are: {string.Join(", ", known)}." : $" {id.Name} has no fields."),
                SuggestFix(span, argument.Name!, known, n => n));
        }

        // Required fields come from every entry ErrorChain yields, and only named arguments
        // satisfy them: if id and kind are required and the call passes only id, the message reads
        // "needs kind: X(kind: ...)".
        if (error != null &&
            ErrorChain(error).SelectMany(e => e.Required).Distinct().Where(r => !call.Arguments.Any(a => a.Name == r))
                .ToList() is { Count: > 0 } required)
        {
            Report(callSpan, DiagnosticSeverity.Error, "KS5004",
                $"{id.Name}() needs {string.Join(" and ", required)}: {id.Name}({string.Join(", ", required.Select(r => r + ": ..."))}).");
        }
        return true;
    }

    /// <summary>
    /// References an error type written without a call and reports whether the name is one.
    /// </summary>
    private bool ReferenceBareErrorType(IdentifierNode node, ExpressionRegion region, Scope scope)
    {
        // Same order as ReferenceErrorType, but a built-in counts only under its full name, so a
        // short key returns false here.
        var span = region.Source.ToSource(node.Span);
        var declared = scope.Lookup(node.Name, span.Start);
        if (declared?.Shape.Type == "error_type")
        {
            result.References.Add(new SymbolReference(declared, span));
            return true;
        }
        if (importedErrors.ContainsKey(node.Name))
        {
            return true;
        }
        if (ErrorTypes.BuiltIn.TryGetValue(node.Name, out var builtIn) && builtIn.Name == node.Name)
        {
            result.BuiltInErrors.Add((node.Name, span));
            return true;
        }
        return false;
    }

    private Symbol EventSymbol(MarkupElement e, string? attribute = null)
    {
        // Attributes beginning with "on_" take window event fields, and any other attribute,
        // including null, takes page event fields.
        var fields = attribute is not null && attribute.StartsWith("on_", StringComparison.Ordinal)
            ? EventFields.ForWindow(attribute) : EventFields.ForPage(attribute);
        var shape = new TypeShape("map") { Name = "event", Closed = true };
        foreach (var field in fields)
        {
            // "any" becomes Unknown, text with '<' or a trailing "[]" is parsed as a compound
            // type, and anything else is a plain named shape.
            var type = field.Type == "any" ? TypeShape.Unknown :
                field.Type.Contains('<') || field.Type.EndsWith("[]", StringComparison.Ordinal) ?
                ShapeText.Parse(field.Type) : new TypeShape(field.Type);
            shape.Fields[field.Name] = new FieldInfo(field.Name, type, description: field.Description);
        }
        // The data of an on-event handler is whatever @emit_event sends with that event.
        if (string.Equals(attribute, "on-event", StringComparison.OrdinalIgnoreCase) && shape.Fields.ContainsKey("data"))
        {
            shape.Fields["data"] = EmittedData(e);
        }
        // Each call creates and adds a new symbol to result.Symbols, even for the same element.
        var symbol = new Symbol { Name = "event", Kind = SymbolKind.BuiltIn, Shape = shape, Description = EventFields.Describe(attribute) };
        result.Symbols.Add(symbol);
        return symbol;
    }

    private FieldInfo EmittedData(MarkupElement e)
    {
        var name = e.GetAttributeValue("event-name")?.Trim();
        // An empty name, or one containing '{', is replaced by null, and the message then speaks
        // of "any event".
        if (string.IsNullOrEmpty(name) || name.Contains('{'))
        {
            name = null;
        }

        var emits = EmittedEvents.Find(result.Path, source.Text, name, files, catalog);
        var subject = name is not null ? $"'{name}'" : "any event";

        if (emits.Count == 0)
        {
            return new FieldInfo("data", TypeShape.Unknown,
                description: $"What @emit_event sent with {subject}, or null. " +
                    $"No @emit_event call for {subject} was found, so its type isn't known.");
        }

        // A call that sends no data counts as a "null" shape in the union.
        var shape = Unify(emits.Select(c => c.Data ?? new TypeShape("null")));
        // Up to three locations are listed, with the zero-based line shifted by one, so five calls
        // list three and add "and 2 more".
        var where = string.Join(", ", emits.Take(3).Select(c => $"{EmitLocation(c)} (line {c.At.Line + 1})"))
                    + (emits.Count > 3 ? $" and {emits.Count - 3} more" : string.Empty);
        return new FieldInfo("data", shape, description: $"What @emit_event sends with {subject}: from {where}.");
    }

    private string EmitLocation(EmittedEvent call)
    {
        // The analyzed file's path is made absolute before an ordinal comparison, and a null path
        // never matches, so such a file never shows "this file".
        if (string.Equals(result.Path is null ? null : Path.GetFullPath(result.Path), call.Path, StringComparison.Ordinal))
        {
            return "this file";
        }
        // Other files are shown relative to the project root ProjectUsage finds, or to their own
        // folder, with forward slashes: a root /app and a call in /app/pages/a.ks give
        // "pages/a.ks".
        var project = ProjectUsage.ProjectRoot(Path.GetDirectoryName(call.Path)!, files) ?? Path.GetDirectoryName(call.Path)!;
        return Path.GetRelativePath(project, call.Path).Replace('\\', '/');
    }
}
