/*
 * Checks method calls and dot member reads during analysis, and builds the text edits their quick
 * fixes need. CheckMethod first resolves a call against methods the program declares, then against
 * catalog methods for the inferred receiver type, and reports unknown, mistyped, wrongly counted,
 * unimported or retired calls. CheckField takes the same approach for member reads, checking enum
 * members, null targets, config keys, record and map fields, the fixed fields of request and error
 * values, native types and methods read as fields. Both write into the shared result (diagnostics,
 * references) and read catalog, importedPackages and usedPackages. CallToField, RetiredCallFix and
 * FenceLine scan source text around a span to build edits or narrower spans.
 */
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer {
    /// <summary>Checks a method call: that the method exists for its receiver, that the package it needs is imported,
    /// and that it is given a number of arguments it takes.</summary>
    private void CheckMethod(string name, TextSpan nameSpan, TypeShape receiver, int count, bool pipe,
        IReadOnlyList<ArgumentNode> args = null, ExpressionRegion region = null) {
        // Empty names and "call" are skipped entirely, so they produce no reference and no
        // diagnostic.
        if (string.IsNullOrEmpty(name) || name == "call") return;
        // Pipe calls are shown with "|> " (trailing space) in messages; arrow calls with "->".
        string sigil = pipe ? "|> " : "->";
        // From here there are three paths: a declared method with a SourcePath is a user function,
        // one without a SourcePath is checked by slots, and null falls through to the catalog.
        var userMethod = result.DeclaredMethod(receiver, name);
        if (userMethod != null && userMethod.SourcePath != null)
            // A user function that shares the name of a runtime method must win the symbol.
            result.References.Add(new SymbolReference(userMethod, nameSpan, false, false));
        // A user function's argument count is checked only when the count is known (count >= 0)
        // and arguments are given, and any named argument skips the check. Example: parameters (a,
        // b = 1) give minimum 1 and maximum 2, so 0 or 3 arguments report "takes 1 to 2
        // arguments".
        if (userMethod != null && userMethod.SourcePath != null && count >= 0 && args != null) {
            int minimum = userMethod.Parameters.Count(p => !p.HasDefault);
            if (args.Any(a => a.Name != null)
                || count >= minimum && count <= userMethod.Parameters.Count) return;
            Report(nameSpan, DiagnosticSeverity.Error, "KS5004",
                $"{sigil}{name}() takes {(minimum == userMethod.Parameters.Count ? minimum.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{minimum} to {userMethod.Parameters.Count}")} argument{(userMethod.Parameters.Count == 1 ? "" : "s")}, but {count} {(count == 1 ? "was" : "were")} given.");
            return;
        }
        // A user function without a known count or arguments stops here and is never matched
        // against catalog methods.
        if (userMethod is { SourcePath: { } })
            return;
        if (userMethod != null) {
            // The reference points at the scope's own declaration for this method when
            // scopeDeclarations has one.
            result.References.Add(new SymbolReference(scopeDeclarations.GetValueOrDefault(userMethod) ?? userMethod, nameSpan, false, false));
            if (args != null && region != null) CheckPatternGroup(userMethod, args, region, nameSpan);
            // When CheckNamedArguments returns true, the positional count check below is skipped.
            if (count >= 0 && args != null && CheckNamedArguments(
                    sigil + name + "()", args, 0, SlotsOf(userMethod, result.RootScope), region, nameSpan))
                return;
            int minimum = userMethod.Parameters.Count(p => !p.HasDefault);
            if (count >= 0 && (count < minimum || count > userMethod.Parameters.Count))
                Report(nameSpan, DiagnosticSeverity.Error, "KS5004",
                    $"{sigil}{name}() takes {(minimum == userMethod.Parameters.Count ? minimum.ToString(System.Globalization.CultureInfo.InvariantCulture) : $"{minimum} to {userMethod.Parameters.Count}")} argument{(userMethod.Parameters.Count == 1 ? "" : "s")}, but {count} {(count == 1 ? "was" : "were")} given.");
            return;
        }
        // The type inference helper is created on first use and cached in types.
        string receiverType = (types ??= new TypeInference(catalog, result)).ReceiverType(name, receiver);
        var methods = catalog.GetMethods(name, receiverType, receiver.Facts).ToList();
        // Only arrow calls get this check: when no catalog method fits the name, or none fits a
        // typed receiver's type or "any", FieldOrRetired may report a field or retired method and
        // end the check.
        if (!pipe && (methods.Count == 0 || (receiver.Type != "any"
                && !methods.Any(m => m.ReceiverType == receiver.Type || m.ReceiverType == "any")))
            && FieldOrRetired(name, nameSpan, receiver)) return;
        // Record or query values with no instance and no name accept unknown method names without
        // a diagnostic.
        if (methods.Count == 0 && (receiver.Type is "record" or "query")
            && receiver.Instance == null && receiver.Name == null) return;
        // The type could not be worked out (it came from an expression), so any method could be called on it.
        if (methods.Count == 0 && receiver.Type == "any" && !receiver.Declared && importedPackages.Contains("KScript.Data")) return;
        // An untyped receiver may still match methods of user types; each match is recorded as a
        // reference and nothing is reported.
        if (methods.Count == 0 && receiver.Type == "any" && !receiver.Declared) {
            var symbols = TypeMethodsNamed(name);
            if (symbols != null && symbols.Count > 0) {
                foreach (var symbol in symbols)
                    result.References.Add(new SymbolReference(symbol, nameSpan, false, false));
                return;
            }
        }
        if (methods.Count == 0) {
            // Spelling candidates are the catalog methods for the type and kind, the receiver's
            // own methods and, for pipes only, functions visible where the call starts.
            var names = catalog.MethodsFor(receiver.Type).Concat(receiver.Kind != null ? catalog.MethodsFor(receiver.Kind) : Array.Empty<CallableInfo>()).Select(m => m.Name)
                .Concat(receiver.Methods.Keys)
                .Concat(pipe ? result.VisibleFunctions(nameSpan.Start).Select(s => s.Name) : Array.Empty<string>());
            // Closest gives null when no candidate is near enough, and then the message has
            // neither a suggestion nor a quick fix.
            string close = Spelling.Closest(name, names);
            if (close != null) {
                Report(nameSpan, DiagnosticSeverity.Error, "KS5003",
                    "Unknown method " + sigil + name + "(). Did you mean " + sigil + close + "()?",
                    new[] { new QuickFix($"Change to {close}", new TextChange(nameSpan, close)) });
            } else {
                Report(nameSpan, DiagnosticSeverity.Error, "KS5003", "Unknown method " + sigil + name + "().");
            }
            return;
        }
        // Only methods whose receiver accepts the inferred receiverType count as matches, and only
        // their packages are marked as used.
        var accepting = methods.Where(m => KType.AcceptsMethod(m.ReceiverType, m.Name, receiverType, receiver.Facts)).ToList();
        usedPackages.UnionWith(accepting.Select(m => m.Package).Where(p => p != null));
        // For semantic text receivers, the string overload is moved to the front so that
        // methods[0] in the messages below names strings.
        if (IsSemanticText(receiver.Type))
            if (methods.FirstOrDefault(m => m.ReceiverType == "string") is { } onText) {
                methods.Remove(onText);
                methods.Insert(0, onText);
            }
        // Calling a method on a value of the wrong type is a mistake, even in a pipe
        // ("$flag |> upper()" => "$flag" is a boolean).
        if (accepting.Count == 0 && receiver.Declared)
            Report(nameSpan, DiagnosticSeverity.Error, "KS5005",
                $"{sigil}{name}() works on {Plural(methods[0].ReceiverType)}, but this value is declared as {Article(receiverType)}."
                + ToStringHint(methods[0], receiverType, sigil, name));
        else if (accepting.Count == 0 && !(receiver.Type is "string" or "number" or "any" or "map" or "record")
                && !IsSemanticText(receiver.Type)
                && !IsFenceType(receiverType)) {
            // A receiver of a specific type may have a method whose name is this name followed by
            // an underscore and more text, and the first such method is offered as the
            // replacement.
            var suffixed = catalog.MethodsFor(receiver.Type).Select(m => m.Name).Concat(receiver.Methods.Keys).ToList()
                .FirstOrDefault(m => m.StartsWith(name + "_", StringComparison.Ordinal));
            if (suffixed != null) {
                string article = Article(receiverType);
                Report(nameSpan, DiagnosticSeverity.Error, "KS5003",
                    $"{char.ToUpperInvariant(article[0])}{article.Substring(1)} has no {sigil}{name}(). Did you mean {sigil}{suffixed}()?",
                    new[] { new QuickFix($"Change to {suffixed}", new TextChange(nameSpan, suffixed)) });
                return;
            }
            Report(nameSpan, DiagnosticSeverity.Error, "KS5005",
                $"{sigil}{name}() works on {Plural(methods[0].ReceiverType)}, but this value is {Article(receiverType)}."
                + ToStringHint(methods[0], receiverType, sigil, name));
        } else if (accepting.Count == 0)
            Report(nameSpan, IsFenceType(receiverType) ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning, "KS5005",
                $"{sigil}{name}() works on {Plural(methods[0].ReceiverType)}, but this value is {Article(receiverType)}."
                + ToStringHint(methods[0], receiverType, sigil, name));
        else {
            // Argument checks run only when at least one method accepts the receiver.
            if (accepting.Any(m => m.KeepsBareWords) && args != null) KeepBareWords(args);
            var fieldsMethod = accepting.FirstOrDefault(m => m.Role == CallableRole.Table)
                ?? accepting.FirstOrDefault(DataColumns.NamesFields);
            if (fieldsMethod != null) CheckColumns(fieldsMethod, receiver, args, region);
            var verifies = accepting.FirstOrDefault(TakesUserFields);
            if (verifies != null) CheckUserFields(verifies, args, region);
            // The call is an error unless some accepting method has no package or comes from an
            // imported one, and the first accepting method's package is the one named.
            if (ChecksImports && !accepting.Any(m => m.Package == null || importedPackages.Contains(m.Package))) {
                RequirePackage(accepting[0].Package, nameSpan, sigil + name + "()");
                return;
            }
            // A deprecation is reported only when the call resolves to a single method or every
            // candidate is deprecated, and it always names the call with "->".
            if (accepting.Count == 1 || accepting.All(m => m.Deprecated != null))
                ReportDeprecatedCall(accepting[0], "->" + name, nameSpan, count >= 0 ? args : null, 0, region);
            if (count >= 0 && args != null && CheckNamedArguments(sigil + name + "()", args, 0,
                    SlotsOf(accepting, receiver.Type != "any"), region, nameSpan))
                return;
            // The count passes if any accepting overload's MinArgs..MaxArgs range holds it, and
            // the message lists the distinct labels of all accepting methods.
            if (count >= 0 && !accepting.Any(m => count >= m.MinArgs && count <= m.MaxArgs))
                Report(nameSpan, DiagnosticSeverity.Error, "KS5004",
                    $"{sigil}{name}() doesn't take {count} argument{(count == 1 ? "" : "s")}. Use {string.Join(" or ", accepting.SelectMany(m => m.Labels).Distinct())}.");
        }
    }

    /// <summary>
    /// Returns true only when it reported a diagnostic. A retired method is looked up by type, then
    /// by kind. Fields are searched only when nothing is retired, and for an untyped receiver any
    /// catalog field with the name counts.
    /// </summary>
    private bool FieldOrRetired(string name, TextSpan nameSpan, TypeShape receiver) {
        bool dynamic = receiver.Type == "any";
        var retired = catalog.GetRetiredMethod(receiver.Type, name) ?? catalog.GetRetiredMethod(receiver.Kind, name);
        var field = retired == null ? catalog.GetField(receiver.Type, name) ?? catalog.GetField(receiver.Kind, name)
            ?? (dynamic ? catalog.Fields.FirstOrDefault(f => f.Name == name) : null) : null;
        if (field != null) {
            // The quick fix is offered only when the source is spelled "->name()", with nothing
            // but blanks in between.
            var toField = CallToField(nameSpan, name);
            Report(nameSpan, DiagnosticSeverity.Error, "KS5003",
                $"{name} is a field of {Article(field.Receiver)}, not a method. Read it with a dot and no brackets: .{name}",
                toField != null ? new[] { new QuickFix(OwnFieldFixTitle + name, toField) } : null);
            return true;
        }
        // An untyped receiver also matches a retired method looked up by name alone.
        retired ??= dynamic ? catalog.GetRetiredMethod(name) : null;
        if (retired == null) return false;
        // The fix depends on Rename: a bracket means RetiredCallFix, a leading dot means a field
        // read via CallToField, and anything else replaces the name. Without a Rename there is no
        // fix.
        var fix = retired.Rename != null
            ? (retired.Rename.Contains('(') ? RetiredCallFix(nameSpan, retired.Rename)
                : retired.Rename.StartsWith('.')
                    ? (CallToField(nameSpan, retired.Rename[1..]) is { } own
                        ? new QuickFix($"Change to {retired.Rename}", own) : null)
                    : new QuickFix($"Change to {retired.Rename}", new TextChange(nameSpan, retired.Rename)))
            : null;
        Report(nameSpan, DiagnosticSeverity.Error, "KS5003",
            $"->{name}() {"is no longer part of KScript"}. {Wording.Prose(retired.Replacement)}",
            fix != null ? new[] { fix } : null);
        return true;
    }

    private void ForgetBareWordsOfRetiredCall(TextSpan nameSpan, IReadOnlyList<ArgumentNode> args, ExpressionRegion region) {
        // Runs only after a retired-call diagnostic on this exact name span, and then drops each
        // KS2004 diagnostic lying wholly between the first and last argument.
        if (args.Count == 0 || !result.Diagnostics.Any(d => d.Span.Equals(nameSpan) && d.Code == "KS5003"
            && d.Message.Contains("is no longer part of KScript", StringComparison.Ordinal))) return;
        int start = region.Source.ToSource(args[0].Span).Start;
        int end = region.Source.ToSource(args[^1].Span).End;
        result.Diagnostics.RemoveAll(d => d.Code == "KS2004" && d.Span.Start >= start && d.Span.End <= end);
    }

    /// <summary>Rewrites a call without arguments ("->name()") as a field read (".name"); null where the source is
    /// not spelled that way.</summary>
    private TextChange CallToField(TextSpan nameSpan, string field) {
        // Scans backwards from the name over whitespace for "->", then forwards for "(" and ")"
        // with only whitespace between. Example: "$x->size()" becomes "$x.size", and the edit
        // covers the arrow through the closing bracket.
        string text = result.Source.Text;
        int start = nameSpan.Start;
        while (start > 0 && char.IsWhiteSpace(text[start - 1])) start--;
        // start < 2 ensures there are two characters before the name for the arrow.
        if (start < 2 || text[start - 2] != '-' || text[start - 1] != '>') return null;
        start -= 2;
        int end = nameSpan.End;
        while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
        if (end >= text.Length || text[end] != '(') return null;
        end++;
        while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
        if (end >= text.Length || text[end] != ')') return null;
        return new TextChange(TextSpan.FromBounds(start, end + 1), "." + field);
    }

    private void CheckField(MemberNode member, ExpressionRegion region) {
        // An identifier that resolves in scope, at its own position, to an enum is checked by an
        // ordinal comparison of member names.
        if (member.Target is IdentifierNode sub && member.Name.Length > 0
            && region.Scope.Lookup(sub.Name, region.Source.ToSource(sub.Span.Start)) is { EnumValues: { } enumMembers }
            && !enumMembers.Contains(member.Name, StringComparer.Ordinal)) {
            var span = region.Source.ToSource(member.NameSpan);
            Report(span, DiagnosticSeverity.Error, "KS5012",
                KScript.Runtime.EnumType.NoMember(sub.Name, member.Name, enumMembers),
                SuggestFix(span, member.Name, enumMembers, n => n));
            return;
        }
        var target = Infer(member.Target, region);
        // Reading a field of a value inferred as null is an error unless the access is null-safe.
        // The target text is cut from region.Source.Value using region-relative offsets.
        if (target.Type == "null" && !member.NullSafe && member.Name.Length > 0) {
            string value = region.Source.Value.Substring(member.Target.Span.Start, member.Target.Span.Length);
            Report(region.Source.ToSource(member.NameSpan), DiagnosticSeverity.Error,
                "KS5005", KScript.Runtime.Interpreter.NullFieldMessage(member.Name, value));
            return;
        }
        // When CheckConfigKey handles the member the checks stop; otherwise the record, reference
        // and map checks all run in turn.
        if (CheckConfigKey(target, member, region)) return;
        CheckRecordField(target, member, region);
        if (member.Name.Length > 0 && target.Fields.TryGetValue(member.Name, out var reading))
            ReferenceField(reading, region.Source.ToSource(member.NameSpan), false);
        CheckMapField(target, member, region);
        // The imperative forms have FIXED fields that callers may not invent.
        if ((target.Type == "request" || target.Type == "error") && member.Name.Length > 0 && !target.Fields.ContainsKey(member.Name)) {
            var span = region.Source.ToSource(member.NameSpan);
            var close = Spelling.Closest(member.Name, target.Fields.Keys);
            Report(span, DiagnosticSeverity.Warning, "KS5010", (target.Type == "request" ? "$request" : "An error")
                + $" has no field '{member.Name}'." + (close != null ? $" Did you mean {close}?" : "")
                + " It has: " + string.Join(", ", target.Fields.Keys) + ".", SuggestFix(span, member.Name, target.Fields.Keys, n => n));
            return;
        }
        // A field of a native type is an error when neither the value's shape nor the catalog
        // knows it and no method with that name belongs to exactly this type.
        if (member.Name.Length > 0 && !target.Fields.ContainsKey(member.Name)
            && NativeTypes.Get(target.Type) is { } native
            && catalog.FieldsOf(target.Type) is var fields && (fields == null || !fields.ContainsKey(member.Name))
            && !catalog.GetMethods(member.Name, target.Type).Any(m => m.ReceiverType == target.Type)) {
            var fieldSpan = region.Source.ToSource(member.NameSpan);
            var fieldNames = fields?.Keys ?? Enumerable.Empty<string>();
            Report(fieldSpan, DiagnosticSeverity.Error, "KS5010",
                $"{char.ToUpperInvariant(native.WithArticle[0])}{native.WithArticle.Substring(1)} has no field '{member.Name}'."
                + (fieldNames.Any()
                    ? " Its fields are: " + string.Join(", ", fieldNames) + "."
                    : " " + native.Name + " has no fields."),
                SuggestFix(fieldSpan, member.Name, fieldNames, n => n));
            return;
        }
        // The warning applies only when the catalog lists fields for the type, the name is not
        // among them, it is a method of exactly this type, and the type is not "type".
        if (member.Name.Length > 0 && !target.Fields.ContainsKey(member.Name)
            && catalog.FieldsOf(target.Type) is { Count: > 0 } known && !known.ContainsKey(member.Name)
            && target.Type != "type" && catalog.GetMethods(member.Name, target.Type).Any(m => m.ReceiverType == target.Type)) {
            // The span starts one character before the name so that it covers the dot, and the fix
            // replaces ".name" with "->name()".
            var span = region.Source.ToSource(TextSpan.FromBounds(member.NameSpan.Start - 1, member.NameSpan.End));
            Report(span, DiagnosticSeverity.Warning, "KS5010",
                $"{member.Name} is a method of {Article(target.Type)}, not a field. Call it with ->{member.Name}().",
                // A null-safe access has no arrow to rewrite.
                member.NullSafe ? null : new[] { new QuickFix($"Change to ->{member.Name}()", new TextChange(span, $"->{member.Name}()")) });
        }
    }

    private CommandCallNode HandleSide(ExprNode left, ExprNode right, ExpressionRegion region, Scope scope) {
        // The right operand is tried first. An operand that is an unknown reference next to an
        // operand inferred as a handle is returned as the command call, and null when neither
        // fits.
        if (IsUnknownReference(right, scope, region) && Infer(left, region).Type == "handle") return (CommandCallNode)right;
        if (IsUnknownReference(left, scope, region) && Infer(right, region).Type == "handle") return (CommandCallNode)left;
        return null;
    }

    /// <summary>The fix for a retired call whose replacement is another call: the name, its opening bracket and the
    /// blanks after it are replaced, and a separator is kept before any argument already written.</summary>
    private QuickFix RetiredCallFix(TextSpan nameSpan, string rename) {
        var text = source.Text;
        int open = nameSpan.End;
        while (open < text.Length && text[open] is '\t' or ' ') open++;
        if (open >= text.Length || text[open] != '(') return null;
        int close = open + 1;
        while (close < text.Length && char.IsWhiteSpace(text[close])) close++;
        // For a rename R, "->old( x)" becomes "->R, x)", or "->R x)" when R ends with ':', and an
        // empty "->old()" becomes "->R)".
        bool empty = close < text.Length && text[close] == ')';
        var insert = rename + (empty ? "" : rename.EndsWith(':') ? " " : ", ");
        return new QuickFix($"Change to ->{rename}" + (empty ? ")" : rename.EndsWith(':') ? " ...)" : ", ...)"),
            new TextChange(TextSpan.FromBounds(nameSpan.Start, close), insert));
    }

    /// <summary>The span of a line inside a fence without its leading indentation; the whole fence where that line
    /// is missing or empty.</summary>
    private TextSpan FenceLine(TextSpan fence, int line) {
        string text = source.Text;
        int start = fence.Start;
        for (int i = 0; i < line; i++) {
            int break_ = text.IndexOf('\n', start, fence.End - start);
            if (break_ < 0) return fence;
            start = break_ + 1;
        }
        while (start < fence.End && text[start] is '\t' or ' ') start++;
        int end = text.IndexOf('\n', start, fence.End - start);
        if (end < 0) end = fence.End;
        // A carriage return before the newline is left out, and an empty or blank line gives the
        // whole fence.
        if (end > start && text[end - 1] == '\r') end--;
        return end > start ? TextSpan.FromBounds(start, end) : fence;
    }

    /// <summary>Whether a type is one of the fence types (markdown, latex, formatted files).</summary>
    private static bool IsFenceType(string type) => type is "markdown" or "latex" or "formatted_file";
}
