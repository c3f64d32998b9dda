/*
 * Analyzes KScript error declarations and dot shorthands that lack a type, and checks the entry
 * function of a script. Error types are hoisted in two passes: the first declares each valid error
 * element as a root constant, and the second merges inherited fields, status and a description
 * once every parent can be looked up. Dot shorthands are either claimed by FlushDot for an
 * argument, or resolved later by ReportUnclaimedDots; both record a DotSlot for the dot's source
 * position and otherwise report KS2001. The entry function name comes from the nearest
 * kscript.json and is cached for the whole analyzer.
 */
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Text;
using KScript.Syntax.Markup;
using KScript.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Serialization;

namespace KScript.Language.Analysis
{
    public sealed partial class Analyzer {
        /// <summary>
        /// Resolves a dot waiting on argument a, if one is pending. A bare dot whose member belongs
        /// to an owner type at that position is analyzed against that owner. Any other dot gets an
        /// unknown-typed slot and is analyzed as an ordinary lambda with no expected type.
        /// </summary>
        private void FlushDot(ArgumentNode a, ExpressionRegion region) {
            if (!pendingDots.Remove(a, out (LambdaNode node, Scope scope) dot)) { return; }

            (LambdaNode node, Scope scope) = dot;
            if (node.IsBareDot && OwnerAt(scope, region.Source.ToSource(node.Span.Start), node.DotName, OwnerMode.Maybe) is (TypeShape owner, Symbol))
            {
                AnalyzeOnThis(node, region, scope, owner);
                return;
            }

            result.DotSlots[region.Source.ToSource(node.Span.Start)] = new DotSlot(null, null, TypeShape.Unknown, true);
            AnalyzeLambda(node, region, scope, null);
        }

        /// <summary>
        /// Handles dots that no argument claimed, keyed by source position. Here OwnerMode.Any is
        /// used instead of Maybe, and dots that still have no owner become KS2001 errors.
        /// </summary>
        private void ReportUnclaimedDots()
        {
            // The dictionary is copied with ToList because entries are removed inside the loop.
            foreach (KeyValuePair<int, (LambdaNode Node, ExpressionRegion Region, Scope Scope)> pair in unclaimedDots.ToList())
            {
                int region = pair.Key;
                (LambdaNode node, ExpressionRegion written, Scope scope) = pair.Value; unclaimedDots.Remove(region);
                if (OwnerAt(scope, region, node.DotName, OwnerMode.Any) is (TypeShape owner, Symbol))
                {
                    AnalyzeOnThis(node, written, scope, owner);
                } else
                {
                    ReportNeedsType(node, written, scope);
                }
            }
        }

        /// <summary>
        /// Marks the dot's slot with a null shape and a false flag, then reports KS2001. The hint
        /// names the first visible enum that has the member, or, if none does, suggests writing it
        /// on a value or inside a loop or method.
        /// </summary>
        private void ReportNeedsType(LambdaNode dot, ExpressionRegion region, Scope scope, string why = null)
        {
            result.DotSlots[region.Source.ToSource(dot.Span.Start)] = new DotSlot(null, null, null, false);
            string written = region.Source.Value.Substring(dot.Span.Start, dot.Span.Length).Trim();
            Symbol example = VisibleEnumsWith(dot.DotName, scope).FirstOrDefault();
            Report(
                region.Source.ToSource(dot.Span), DiagnosticSeverity.Error, "KS2001",
                $"{written} needs a type here: nothing around it says what {dot.DotName} belongs to."
                    + (why == null ? string.Empty : $" {why}")
                    + (example == null ? " Write it on a value, such as $row." + dot.DotName + ", or inside a for loop or a type's method."
                       : $" Write it in full, such as {example.Name}.{dot.DotName}."),
                fixes: NeedsTypeFixes(dot, region, scope));
        }

        /// <summary>
        /// Returns one fix per visible enum that has the member, replacing the bare dot with
        /// EnumName.Member. Returns null for a dot that isn't bare, or when no enum matches.
        /// </summary>
        private QuickFix[] NeedsTypeFixes(LambdaNode dot, ExpressionRegion region, Scope scope)
        {
            if (!dot.IsBareDot) { return null; }

            TextSpan span = region.Source.ToSource(dot.Span);
            QuickFix[] fixes = VisibleEnumsWith(dot.DotName, scope)
                .Select(e => new QuickFix("Change to " + e.Name + "." + dot.DotName, new TextChange(span, e.Name + "." + dot.DotName))).ToArray();
            return fixes.Length == 0 ? null : fixes;
        }

        /// <summary>
        /// Falls back to the root scope when scope is null. Visible enums that hold the word
        /// (ordinal match) are reduced to one per name, keeping the first in visibility order, and
        /// then sorted by name.
        /// </summary>
        private IEnumerable<Symbol> VisibleEnumsWith(string word, Scope scope)
        {
            return (scope ?? result.RootScope).VisibleAt(int.MaxValue, false)
                .Where(s => s.EnumValues != null && s.EnumValues.Contains(word, StringComparer.Ordinal))
                .GroupBy(s => s.Name, StringComparer.Ordinal).Select(g => g.First()).OrderBy(s => s.Name, StringComparer.Ordinal);
        }

        /// <summary>
        /// Walks up from the analyzer's directory to the filesystem root, looking for kscript.json.
        /// A missing file moves on to the parent directory. An invalid config stops the search. In
        /// every case the result is cached, so later calls never read files again.
        /// </summary>
        private string EntryFunctionName()
        {
            if (entryFunctionName != null) { return entryFunctionName; }
            for (string directory = this.directory; directory != null; directory = Path.GetDirectoryName(directory))
            {
                string path = Path.Combine(directory, "kscript.json");
                string json = files.ReadText(path);
                if (json == null) { continue; }

                try { return entryFunctionName = Projects.EntryScript.FunctionName(Projects.ProjectConfig.Parse(json, path, files.FileExists, files.ReadText)); }
                catch (Projects.ProjectConfigException) { break; }
            }
            return entryFunctionName = "main";
        }

        private bool IsEntryFunction(Symbol fn)
        {
            // An entry function must be a function declared in this script file (no SourcePath) by
            // an fn element directly under the first root element. The file must not be a test
            // file, and the function's name must match the configured entry name.
            return Kind == DocumentKind.Script && fn.Kind == SymbolKind.Function && fn.SourcePath == null
                   && fn.DeclaringElement is { Name: "fn" } e && e.Parent == result.Markup.RootElements.FirstOrDefault() && !Projects.TestSettings.IsTestFileName(result.Path)
                   && fn.Name == EntryFunctionName();
        }

        private void CheckEntryFunction()
        {
            // The entry script's entry function and the calls to it.
            Symbol entry = result.Symbols.FirstOrDefault(IsEntryFunction);
            if (entry == null) { return; }

            MarkupElement script = result.Markup.RootElements.FirstOrDefault();
            List<Parameter> parameters = Parameter.ParseList(entry.DeclaringElement.GetAttributeValue("params"), out string invalid);
            // KS5004 is reported only when the params list parsed without errors and more than one
            // parameter has no default.
            if (parameters != null && invalid == null && parameters.Count(p => !p.HasDefault) > 1) { Report(entry.DeclarationSpan, DiagnosticSeverity.Error, "KS5004", Projects.EntryScript.TooManyParameters(entry.Name)); }
            // Each use is matched to the top-level statement that contains it. Uses inside
            // declarations such as fn, type or test are skipped.
            foreach (SymbolReference use in uses[entry])
            {
                MarkupElement statement = script?.ChildElements.FirstOrDefault(c => c.Span.Contains(use.Span.Start));
                if (statement == null || statement.Name is "fn" or "type" or "model" or "enum" or "extend" or "test") { continue; }

                // The text from the start of the statement up to the call shows whether the call
                // sits inside a lambda. If it doesn't, the call runs at top level and gets KS5019.
                // Only do and call statements are offered a fix that removes the statement.
                string before = source.Text.Substring(statement.Span.Start, use.Span.Start - statement.Span.Start);
                if (!LambdaStart.IsMatch(before)) { Report(use.Span, DiagnosticSeverity.Warning, "KS5019", Projects.EntryScript.CalledAtTopLevel(entry.Name), statement.Name is "do" or "call" ? new[] { RemoveElementFix(statement, "Remove the call to " + entry.Name) } : null); }
            }
        }

        /// <summary>
        /// Two field maps are the same when they have the same error names, the same field names
        /// per error, and equal Display strings for each field's shape. Shapes are compared by
        /// display text, not by identity.
        /// </summary>
        private static bool SameErrorFields(IReadOnlyDictionary<string, Dictionary<string, TypeShape>> a, IReadOnlyDictionary<string, Dictionary<string, TypeShape>> b)
        {
            return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var other) && other.Count == kv.Value.Count
                && kv.Value.All(f => other.TryGetValue(f.Key, out var c) && c.Display() == f.Value.Display()));
        }

        /// <summary>
        /// A null caught name means every built-in error's fields are yielded. Otherwise only the
        /// fields of errors that Catches accepts are yielded.
        /// </summary>
        private IEnumerable<KeyValuePair<string, TypeShape>> BuiltInErrorFieldsCaughtBy(string caught) => knownBuiltInErrorFields.Where(kv => caught == null || Catches(caught, kv.Key)).SelectMany(kv => kv.Value);

        /// <summary>
        /// Walks up the built-in parent chain from thrown and returns true if any ancestor, or
        /// thrown itself, is named caught. An unknown thrown name returns false.
        /// </summary>
        private static bool Catches(string caught, string thrown)
        {
            for (ErrorType type = ErrorTypes.BuiltIn.TryGetValue(thrown, out ErrorType t) ? t : null; type != null; type = type.Parent)
            {
                if (type.Name == caught) { return true; }
            }
            return false;
        }

        private static bool IsBuiltInError(string name) => ErrorTypes.BuiltIn.ContainsKey(name);

        private void HoistErrors(Scope root)
        {
            foreach (MarkupElement error in result.Markup.DescendantElements().Where(e => IsKScriptElementName(e, "error")))
            {
                MarkupAttribute name = error.GetAttribute("name");
                // Elements whose name is missing or not a valid identifier are skipped silently.
                if (name?.Value == null || !CheckIdentifier(name.Value)) { continue; }

                string typeName = name.ValueText.Trim().TrimStart('$');
                TextSpan span = TrimmedSpan(name.Value);
                // A lowercase first letter is rejected, with a fix that capitalizes it; for
                // example, notFound is changed to NotFound.
                if (!char.IsUpper(typeName[0])) {
                    string suggestion = char.ToUpperInvariant(typeName[0]) + typeName.Substring(1);
                    Report(span, DiagnosticSeverity.Error, "KS3006", $"Error type names start with a capital letter, so catch can tell them from variables: {suggestion}.",
                        fixes: new[] { new QuickFix("Change to " + suggestion, new TextChange(span, suggestion)) });
                    continue;
                }
                if (IsBuiltInError(typeName)) { Report(span, DiagnosticSeverity.Error, "KS3006", typeName + " is a built-in error type. Give yours another name, and extend it: error My" + typeName + " extends " + typeName + "."); continue; }
                if (declaredErrors.ContainsKey(typeName)) { Report(span, DiagnosticSeverity.Error, "KS4004", $"An error type named '{typeName}' is already declared."); continue; }

                DeclaredError declared = new() { Element = error, Parent = error.GetAttributeValue("extends")?.Trim() };
                if (string.IsNullOrEmpty(declared.Parent)) { declared.Parent = null; }
                var shape = new TypeShape("error") { Name = typeName, Closed = true };
                // The type is declared at position 0, so it is visible everywhere in the root
                // scope, including before its own element. Its shape is error_type, and its
                // instance shape is the closed error shape.
                declared.Symbol = NewVariable(typeName, span, error, SymbolKind.Constant, new TypeShape("error_type") { Name = typeName, Instance = shape });
                root.Declare(declared.Symbol, 0);
                declaredErrors[typeName] = declared;
                FillFields(error, declared.Own);
                NoteRequiredFields(declared);
            }

            // This second pass runs after every error is declared, so a parent declared later in
            // the document is still found.
            foreach (DeclaredError declared in declaredErrors.Values)
            {
                List<DeclaredError> chain = ErrorChain(declared);
                TypeShape shape = declared.Symbol.Shape.Instance;
                // Base error fields are copied first. Then the chain is applied from its farthest
                // declared ancestor down to the type itself, so a nearer declaration of the same
                // field overrides an inherited one.
                foreach (KeyValuePair<string, FieldInfo> field in BaseErrorShape(0).Fields) { shape.Fields[field.Key] = field.Value; }
                foreach (DeclaredError d in chain.AsEnumerable().Reverse()) { foreach (KeyValuePair<string, FieldInfo> field in d.Own.Fields) { shape.Fields[field.Key] = field.Value; } }

                // If the parent is declared here, chain[1] names it. Otherwise the raw extends
                // text is used, which may be a built-in error name.
                string parentName = chain.Count > 1 ? chain[1].Symbol.Name : declared.Parent;
                // The first parseable status along the chain wins, starting with the type itself.
                // If none is found and the farthest declared ancestor extends a built-in error,
                // that built-in's status is used.
                int? status = chain.Select(d => int.TryParse(d.Element.GetAttributeValue("status")?.Trim(), out int all) ? all : (int?)null).FirstOrDefault(s => s != null)
                              ?? (chain.Count > 0 && chain[^1].Parent is string rootParent && ErrorTypes.BuiltIn.TryGetValue(rootParent, out ErrorType builtin) ? builtin.Status : null);
                string description = declared.Element.GetAttributeValue("description");
                // The field block is shown only when the type has its own fields or a declared
                // parent, and it leaves out base error fields.
                declared.Symbol.Description = Symbol.DeclarationDescription(description, "error " + declared.Symbol.Name + (parentName != null ? " extends " + parentName : string.Empty) + (status != null ? $" (status {status})" : string.Empty)
                                                                                          + (declared.Own.Fields.Count > 0 || chain.Count > 1 ? " {\n" + string.Concat(shape.Fields.Values.Where(f => !BaseErrorFields.Contains(f.Name)).Select(f => "  " + f.Name + ": " + f.Shape.Display() + "\n")) + "}" : string.Empty));
            }
        }

        /// <summary>
        /// Fills declared.Required from the inline fields attribute and from child field elements.
        /// </summary>
        private static void NoteRequiredFields(DeclaredError declared)
        {
            MarkupElement error = declared.Element;
            MarkupAttribute fields = error.GetAttribute("fields");
            if (fields?.Value != null)
            {
                foreach ((string entry, _) in SplitTopLevel(fields.Value.Value))
                {
                    // For example, "code: int" is required, "hint?: string" is not (the ? is on
                    // the name), and "retries: int = 3" is not (it has a default).
                    string decl = entry.Split('=')[0];
                    string fieldName = decl.Split(':')[0].Trim();
                    if (!entry.Contains('=') && !fieldName.EndsWith("?", StringComparison.Ordinal) && !decl.TrimEnd().EndsWith("?", StringComparison.Ordinal)) { declared.Required.Add(fieldName); }
                }
            }
            foreach (MarkupElement field in error.ChildElements.Where(c => c.Name == "field"))
            {
                string name = field.GetAttributeValue("name")?.Trim();
                string type = field.GetAttributeValue("type")?.Trim();
                // Child fields marked optional by a trailing ? on the name or on the type are
                // skipped before the optional, default and value checks.
                if (string.IsNullOrEmpty(name) || name.EndsWith("?", StringComparison.Ordinal) || type?.EndsWith("?", StringComparison.Ordinal) == true) { continue; }
                if (!IsYes(field.GetAttributeValue("optional")) && field.GetAttribute("default") == null && field.GetAttribute("value") == null) { declared.Required.Add(name); }
            }
        }

        /// <summary>
        /// Follows extends links only through declared errors. The chain stops at a built-in or
        /// unknown parent, or when a type repeats. For example, with A extends B and B extends A,
        /// the chain for A is [A, B].
        /// </summary>
        private List<DeclaredError> ErrorChain(DeclaredError start)
        {
            var chain = new List<DeclaredError>();
            DeclaredError current = start;
            while (current != null && !chain.Contains(current))
            {
                chain.Add(current);
                current = current.Parent != null && declaredErrors.TryGetValue(current.Parent, out DeclaredError p) ? p : null;
            }

            return chain;
        }

        private void AnalyzeError(MarkupElement e, ElementInfo info, Scope scope, Scope inner, bool markupMode)
        {
            AnalyzeAttributes(e, info, scope, "message");
            // Holds the names of both inline and child fields, so a name listed in both places is
            // reported as a duplicate.
            var fieldNames = new HashSet<string>(StringComparer.Ordinal);
            MarkupAttribute fieldsAttribute = e.GetAttribute("fields");
            if (fieldsAttribute?.Value != null)
            {
                foreach ((string entry, int relStart) in SplitTopLevel(fieldsAttribute.Value.Value))
                {
                    CheckInlineField(entry, relStart, fieldsAttribute.Value, fieldNames);
                }
            }
            foreach (MarkupElement child in e.ChildElements)
            {
                if (!IsKScriptElementName(child, "field"))
                {
                    Report(child.NameSpan, DiagnosticSeverity.Error, "KS3007", "<error> can only hold <field> elements, not <" + child.Name + ">.");
                    continue;
                }
                MarkupAttribute fieldName = child.GetAttribute("name");
                // A trailing ? is stripped, so "x?" and "x" count as the same field.
                string name = fieldName?.ValueText?.Trim().TrimEnd('?').TrimEnd();
                if (!string.IsNullOrEmpty(name) && !fieldNames.Add(name)) { Report(TrimmedSpan(fieldName.Value), DiagnosticSeverity.Error, "KS4004", $"The field '{name}' is listed twice."); }
            }
            string reserved = fieldNames.FirstOrDefault(f => BaseErrorFields.Contains(f));
            if (reserved != null) { Report(e.NameSpan, DiagnosticSeverity.Error, "KS3006", $"'{reserved}' is part of every error, so an error type can't have a field with that name."); }

            MarkupAttribute status = e.GetAttribute("status");
            if (status?.Value != null && (!int.TryParse(status.ValueText.Trim(), out int code) || code < 100 || code > 599)) { Report(TrimmedSpan(status.Value), DiagnosticSeverity.Error, "KS3006", $"'{status.ValueText.Trim()}' isn't an HTTP status. Use a number from 100 to 599, such as 404."); }

            string typeName = e.GetAttributeValue("name")?.Trim().TrimStart('$');
            // The cycle check runs only for the element that won the declaration and has an
            // extends attribute.
            if (typeName != null && declaredErrors.TryGetValue(typeName, out DeclaredError declared) && declared.Element == e && declared.Parent != null)
            {
                List<DeclaredError> chain = ErrorChain(declared);
                DeclaredError root = chain[^1];
                // The chain stops at a repeat, so if its last type's parent is declared and
                // already in the chain, the types loop. With A extends B and B extends A, the
                // chain for A ends at B, and B's parent A is in the chain.
                if (root.Parent != null && declaredErrors.TryGetValue(root.Parent, out DeclaredError loop) && chain.Contains(loop)) { Report(TrimmedSpan(e.GetAttribute("extends").Value), DiagnosticSeverity.Error, "KS3006", $"{typeName} extends itself through {declared.Parent}. Each error type extends one that doesn't lead back to it."); }
            }

            MarkupAttribute message = e.GetAttribute("message");
            if (message?.Value != null)
            {
                var messageScope = new Scope(scope, e.Span);
                // Each non-base field of the declared type becomes a parameter in a scope just for
                // the message, so the template can refer to it. An element that isn't the
                // registered declaration gets a fresh error shape instead.
                foreach (FieldInfo declaredField in (typeName != null && declaredErrors.TryGetValue(typeName, out DeclaredError d) && d.Element == e ? d.Symbol.Shape.Instance : new TypeShape("error")).Fields.Values.Where(f => !BaseErrorFields.Contains(f.Name)))
                {
                    var field = new Symbol { Name = declaredField.Name, Kind = SymbolKind.Parameter, Shape = declaredField.Shape, Description = declaredField.Description ?? "The " + declaredField.Name + " field.", DeclaringElement = e, DeclarationSpan = declaredField.Declaration.GetValueOrDefault() };
                    result.Symbols.Add(field);
                    messageScope.Declare(field, e.Span.Start);
                }
                AnalyzeTemplate(message.Value, messageScope, e, message);
            }

            WalkChildren(e.Children, inner, markupMode);
        }

        /// <summary>
        /// Yields every identifier in the value, together with its span in the source, and skips
        /// any other character. For example, "NotFound | Timeout" yields NotFound and Timeout.
        /// </summary>
        private static IEnumerable<(string Name, TextSpan Span)> ErrorTypeNames(DecodedText value)
        {
            string text = value.Value;
            for (int i = 0; i < text.Length;)
            {
                if (!Lexer.IsIdentStart(text[i])) { i++; continue; }

                int start = i;
                while (i < text.Length && Lexer.IsIdentChar(text[i])) { i++; }

                yield return (text.Substring(start, i - start), value.ToSource(new TextSpan(start, i - start)));
            }
        }

        private void CheckErrorTypeAttribute(MarkupElement e, MarkupAttribute attr, Scope scope)
        {
            // A blank attribute is not checked.
            if (attr.ValueText.Trim().Length == 0) { return; }

            foreach ((string name, TextSpan span) in ErrorTypeNames(attr.Value))
            {
                CheckErrorTypeName(name, span, scope);
            }
        }
    }
}
