/*
 * Reports names and `$constants` that are declared in other project files, offering import fixes
 * for them. Hoists and checks `<job>` declarations and the calls that build jobs. Checks
 * `@inject()` and the operands of arithmetic. Some warnings name a binding that holds recorded
 * literal text; those are queued in `deferred` and only reported by ReportDeferred, once the whole
 * document has been walked and it is known that nothing writes to that binding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Projects;
using KScript.Queueing;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>The Analyzer works out names, declaration before use, and types, and reports what the document writes wrong — a name not declared, a call given a count it cannot take, a read where nothing is there.</summary>
public sealed partial class Analyzer
{
        /// <summary>Where this name is already declared elsewhere, said out loud — or nothing where the name is free.</summary>
        private string DeclaredElsewhere(string name)
        {
            // Only the first declaring file is named, even when several files declare the name.
            var other = DeclaringFiles(name).FirstOrDefault();
            if (other == null)
            {
                return null;
            }
            // The message starts with a space so it can be appended to another diagnostic. With an
            // alias it tells the writer to use `alias.name` without `$`, as ConstantDeclaredElsewhere
            // does.
            var imported = ImportAlias.For(result.Symbols, other);
            return imported == null
                ? $" {name} is declared in {ProjectRelative(other)}. Import it to use it here."
                : $" {name} is in {ProjectRelative(other)}, which is imported as {imported.Name}: write {imported.Name}.{name}.";
        }

        /// <summary>The quick fixes offered on an undeclared `$name`, when it is a shared constant of the project: switching to the import where there already is one (`limits.max`), else adding the file to the imports.</summary>
        private IReadOnlyList<QuickFix> ImportConstantFixes(string name, TextSpan span)
        {
            var fixes = new List<QuickFix>();
            // One fix per declaring file, so a constant declared in two files yields two fixes.
            foreach (var file in ConstantFiles(name))
            {
                var imported = ImportAlias.For(result.Symbols, file);
                if (imported != null)
                {
                    fixes.Add(new QuickFix(
                        "Change to " + imported.Name + "." + name,
                        new[] { new TextChange(span, imported.Name + "." + name) }));
                }
                else
                {
                    // The import path is relative to the directory holding this document, not to
                    // the project root.
                    var relative = DeclarationMove.Relative(Path.GetDirectoryName(Path.GetFullPath(result.Path)), file);
                    // ImportChange can return null, and then that file offers no fix at all.
                    var change = DeclarationMove.ImportChange(result.Markup, relative);
                    if (change != null)
                    {
                        fixes.Add(new QuickFix("Import " + ProjectRelative(file), new[] { change }));
                    }
                }
            }
            return fixes;
        }

        /// <summary>Where this `$constant` is already declared elsewhere, as it is to be used: under its alias when it is imported, and with the `$` the caller writes when it is only declared.</summary>
        private string ConstantDeclaredElsewhere(string name)
        {
            // Unlike DeclaredElsewhere, a free name gives an empty string rather than null, so the
            // result can be appended directly.
            var other = ConstantFiles(name).FirstOrDefault();
            if (other == null)
            {
                return string.Empty;
            }
            var imported = ImportAlias.For(result.Symbols, other);
            return imported == null
                ? $" {name} is declared in {ProjectRelative(other)}. Import it to use it here."
                : $" {name} is in {ProjectRelative(other)}, which is imported as {imported.Name}: write {imported.Name}.{name}.";
        }

        /// <summary>The project's other files that declare this `$constant`. Distinct: the same file seen at two paths would otherwise name itself twice.</summary>
        private List<string> ConstantFiles(string name)
        {
            // Files that are not saved, or are not code, and empty names have no project to
            // search, so the list is empty.
            if (result.Path == null || !IsCode || string.IsNullOrEmpty(name))
            {
                return new List<string>();
            }

            ProjectFor(out var root);
            if (root == null)
            {
                return new List<string>();
            }

            // Item2 of each match is the declaring file's path. The current file's full path is
            // passed so the finder can leave it out.
            return ProjectConstants.Find(files, root, Path.GetFullPath(result.Path), name)
                .Select(c => c.Item2)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The project's other files that declare this name, skipping this one.</summary>
        private List<string> DeclaringFiles(string name)
        {
            // Only names that begin with a letter or an underscore are searched, so `$name` or
            // `1x` always returns an empty list.
            if (result.Path == null || !IsCode || string.IsNullOrEmpty(name) || (!char.IsLetter(name[0]) && name[0] != '_'))
            {
                return new List<string>();
            }

            var project = ProjectFor(out var root);
            if (root == null)
            {
                return new List<string>();
            }

            // Both sides are made full paths before comparing, so a relative declaration path that
            // points at this file is still dropped.
            var self = Path.GetFullPath(result.Path);
            return ProjectDeclarations.Find(files, root, project, name)
                .Select(declaration => Path.GetFullPath(declaration.Item2))
                .Where(path => path != self)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>An @inject() call: the model it needs is the one named in its argument list, else the type of the input whose default it is. On its own outside that, it is reported.</summary>
        private void CheckInject(IReadOnlyList<ArgumentNode> arguments, ExpressionRegion region, TextSpan callSpan)
        {
            // The model is the first positional argument or the one named `model`; other named
            // arguments are the asks passed on to CheckInjectAsks.
            var explicitModel = arguments.FirstOrDefault(a => a.Name == null || a.Name == "model");
            if (explicitModel != null)
            {
                // The asks are checked only when the argument really is a model. An `any` value is
                // let through without a report.
                var inferred = Infer(explicitModel.Value, region);
                if (inferred.Kind == "model")
                {
                    CheckInjectAsks(ModelNameOf(explicitModel.Value, region), arguments, callSpan);
                }

                if (inferred.Kind == "model" || inferred.Type == "any")
                {
                    return;
                }

                // A type name that is not a model, such as `User` naming a plain type, gets
                // NotModel; any other value gets TakesModel with its displayed shape.
                Report(region.Source.ToSource(explicitModel.Value.Span), DiagnosticSeverity.Error, "KS5005",
                    inferred.Type == "type" && inferred.Name != null ? Injection.NotModel(inferred.Name) : Injection.TakesModel(inferred.Display()));
                return;
            }

            var e = region.Element;
            // Without an explicit model, the call must sit directly in the `default` attribute of
            // a `<field>`, since the model comes from that input's type.
            if (e == null || !IsKScriptElementName(e, "field") || region.Attribute?.Name != "default")
            {
                Report(callSpan, DiagnosticSeverity.Error, "KS5005",
                    "@inject() on its own needs the model to find: @inject(Post). Only as the default of an input, post: Post = @inject(), does it read the model from the input.");
                return;
            }

            // A missing type reads as `any`, and the `?` of an optional field name is dropped for
            // messages.
            var named = e.GetAttributeValue("type")?.Trim() ?? "any";
            var field = e.GetAttributeValue("name")?.Trim().TrimEnd('?');
            var typeName = TypeText.WithoutOptional(named);
            var type = TypeElementNamed(typeName);
            // A declared type must be a model. An undeclared name is an error only when it is
            // built in or a list (`Post[]`); other unknown names fall through to the asks check.
            if (type != null ? !IsModelElement(type) : IsBuiltInTypeName(typeName) || named.Contains('['))
            {
                Report(callSpan, DiagnosticSeverity.Error, "KS5005",
                    type != null ? Injection.NotModel(named) : Injection.InputIsNotModel(field, named));
                return;
            }

            CheckInjectAsks(typeName, arguments, callSpan);
        }

        /// <summary>Whether this element is a &lt;job&gt; that the catalog knows as a job.</summary>
        private bool IsJobElement(MarkupElement e) => IsKScriptElementName(e, "job") && catalog.GetElement("job")?.Role == ElementRole.Job;

        /// <summary>Declares every <job> in the document, its name and its own fields across the whole file, before the statements read them — a second job of the same name is reported and only the first is kept.</summary>
        private void HoistJobs(Scope root)
        {
            // Jobs are hoisted in document order, so for two jobs of the same name the earlier one
            // in the markup is kept.
            foreach (var job in result.Markup.DescendantElements().Where(IsJobElement))
            {
                var nameAttribute = job.GetAttribute("name");
                if (nameAttribute?.Value == null || !CheckIdentifier(nameAttribute.Value))
                {
                    continue;
                }

                var name = nameAttribute.ValueText.Trim();
                var nameSpan = TrimmedSpan(nameAttribute.Value);
                // For example, `sendMail` is reported with a fix to `SendMail` and is not
                // declared, so its later uses are also undeclared.
                if (!char.IsUpper(name[0]))
                {
                    var capitalized = char.ToUpperInvariant(name[0]) + name[1..];
                    Report(nameSpan, DiagnosticSeverity.Error, "KS3006", $"Job names start with a capital letter, like types: {capitalized}.",
                        new[] { new QuickFix("Change to " + capitalized, new[] { new TextChange(nameSpan, capitalized) }) });
                    continue;
                }

                if (declaredJobs.ContainsKey(name))
                {
                    Report(nameSpan, DiagnosticSeverity.Error, "KS4004", $"A job named '{name}' is already declared.");
                    continue;
                }

                var model = new TypeShape("job") { Name = name };
                FillFields(job, model);
                // The snapshot is taken before `job` and `fields` are added, so it holds only the
                // fields the writer declared.
                result.ModelFieldsAtDeclaration[job] = model.Fields.Values.ToArray();
                var definition = catalog.GetElement("job");
                if (definition != null)
                {
                    CheckSelfFieldOptions(job, definition, name);
                }
                // The `job` and `fields` members are added to every job model. The description
                // below and the field lists in AnalyzeJob and AnalyzeJobCall filter BaseJobMembers
                // out.
                model.Fields["job"] = new FieldInfo("job", new TypeShape("string"), null,
                    "The job type's name.");
                model.Fields["fields"] = new FieldInfo("fields", new TypeShape("map"), null,
                    "The job's fields, as a map.");
                var declared = new DeclaredJob
                {
                    Element = job,
                    Symbol = NewVariable(name, nameSpan, job, SymbolKind.Constant,
                        new TypeShape("job_type") { Name = name, Instance = model })
                };
                declared.Symbol.Description = Symbol.DeclarationDescription(job.GetAttributeValue("description"),
                    "job " + name + " {\n" + string.Concat(model.Fields.Values
                        .Where(f => !BaseJobMembers.Contains(f.Name))
                        .Select(f => "  " + f.Name + ": " + f.Shape.Display() + "\n")) + "}");
                // Declared at position 0 of the root scope, so statements above the `<job>` can
                // already use it.
                root.Declare(declared.Symbol, 0);
                declaredJobs[name] = declared;
                // Called last, after declaredJobs holds the job, so the required set belongs to
                // the entry that AnalyzeJobCall later looks up.
                NoteRequiredJobFields(declared);
            }
        }

        /// <summary>A job's fields without defaults, so that a call which leaves one out can be reported. Merged into the job's set rather than replacing it.</summary>
        private static void NoteRequiredJobFields(DeclaredJob declared)
        {
            // A throwaway DeclaredError over the same element lets NoteRequiredFields collect the
            // required names, which are then copied into the job.
            var declaration = new DeclaredError { Element = declared.Element };
            NoteRequiredFields(declaration);
            declared.Required.UnionWith(declaration.Required);
        }

        /// <summary>Analyzes the inside of a <job>: the inline fields= list and each <field> are checked, as are its handle, failed and middleware functions. The body gets a scope holding every field by name, $this and $job.</summary>
        private void AnalyzeJob(MarkupElement e, ElementInfo info, Scope scope, Scope inner, bool markupMode)
        {
            // `name` is skipped here because HoistJobs has already checked it.
            AnalyzeAttributes(e, info, scope, "name");
            // One set is passed to the inline `fields=` checks and used for the `<field>`
            // children, so a name listed in both places can be caught as a duplicate.
            var names = new HashSet<string>(StringComparer.Ordinal);
            var fields = e.GetAttribute("fields");
            if (fields?.Value != null)
            {
                foreach (var (text, start) in SplitTopLevel(fields.Value.Value))
                {
                    CheckInlineField(text, start, fields.Value, names);
                }
            }

            var hasHandle = false;
            var hasFailed = false;
            foreach (var child in e.ChildElements)
            {
                if (IsKScriptElementName(child, "fn"))
                {
                    var functionName = child.GetAttributeValue("name")?.Trim();
                    // A second `handle` or `failed` only sets the flag again; duplicates are not
                    // counted here.
                    if (functionName == "handle")
                    {
                        hasHandle = true;
                    }
                    else if (functionName == "failed")
                    {
                        hasFailed = true;
                    }
                    else if (functionName != "middleware")
                    {
                        // A `fn` without a name is not reported as a wrong job function.
                        var nameField = child.GetAttribute("name")?.Value;
                        if (nameField != null)
                        {
                            Report(TrimmedSpan(nameField), DiagnosticSeverity.Error, "KS3007", QueuePackage.NotAJobFunction(functionName));
                        }
                    }

                    continue;
                }

                if (!IsKScriptElementName(child, "field"))
                {
                    Report(child.NameSpan, DiagnosticSeverity.Error, "KS3007",
                        $"<job> can only hold <field> elements and its handle, failed and middleware functions, not <{child.Name}>.");
                    continue;
                }

                var nameAttribute = child.GetAttribute("name");
                // `id?` and `id ?` both become `id`, so an optional marker does not make a second
                // field look new.
                var fieldName = nameAttribute?.ValueText?.Trim().TrimEnd('?').TrimEnd();
                if (!string.IsNullOrEmpty(fieldName) && !names.Add(fieldName))
                {
                    var fieldNameSpan = TrimmedSpan(nameAttribute!.Value);
                    Report(fieldNameSpan, DiagnosticSeverity.Error, "KS4004", $"The field '{fieldName}' is listed twice.");
                }

                // Only an explicit `password` type is caught, with or without the optional `?`.
                if (child.GetAttributeValue("type")?.Trim().TrimEnd('?') == "password")
                {
                    if (nameAttribute?.Value != null)
                    {
                        var fieldNameSpan = TrimmedSpan(nameAttribute.Value);
                        Report(fieldNameSpan, DiagnosticSeverity.Error, "KS3006",
                            $"The field '{fieldName}' is a password, and queued jobs are saved to disk. Pass something that finds it instead, such as the user's id.");
                    }
                }
            }

            if (!hasHandle)
            {
                // The job is still analyzed after this error, so its body gets checked too.
                Report(e.NameSpan, DiagnosticSeverity.Error, "KS3005", "A job needs a handle function that does its work: fn handle() { ... }.",
                    AddJobHandleFix(e));
            }

            OfferJobFailed(e, hasFailed);

            var jobName = e.GetAttributeValue("name")?.Trim();
            var jobScope = new Scope(inner, e.Span);
            // The fields and `$this` are declared only when this element is the job that HoistJobs
            // kept; a duplicate or a badly named job gets only `$job`.
            if (jobName != null && declaredJobs.TryGetValue(jobName, out var declared) && ReferenceEquals(declared.Element, e))
            {
                var model = declared.Symbol.Shape.Instance!;
                foreach (var field in model.Fields.Values.Where(f => !BaseJobMembers.Contains(f.Name)))
                {
                    // Each field is declared with its own declaration, so that going to a field's
                    // definition lands on its `<field>` or inline entry.
                    DeclareImplicit(jobScope, field.Name, field.Shape, field.Description ?? $"The {field.Name} field.", e, field.Declaration);
                }

                DeclareImplicit(jobScope, "this", model, $"The {jobName} job itself.", e);
            }

            DeclareImplicit(jobScope, "job", JobContextShape(), "The job being run: id, name, attempt, tries, queue, connection, dispatched_at and batch_id.", e);
            WalkChildren(e.Children, jobScope, markupMode);
        }

        /// <summary>$job as a handle, failed or middleware reads it.</summary>
        private static TypeShape JobContextShape()
        {
            // A new shape is built on each call, so callers never share or change one instance.
            var shape = new TypeShape("map");
            foreach (var (name, type, description) in new[]
            {
                ("id", "string", "The queued job's id (null when it runs with ->run())."),
                ("name", "string", "The job type's name."),
                ("attempt", "number", "This attempt: 1 for the first."),
                ("tries", "number", "How many attempts it gets."),
                ("queue", "string", "The queue it came from."),
                ("connection", "string", "The connection it came from."),
                ("dispatched_at", "date", "When it was dispatched."),
                ("batch_id", "string", "The batch (@batch) it belongs to, or null: @queue()->batch($job.batch_id) reads its progress."),
            })
            {
                shape.Fields[name] = new FieldInfo(name, new TypeShape(type), null, description);
            }

            return shape;
        }

        private bool AnalyzeJobCall(CallNode call, IdentifierNode id, ExpressionRegion region, Scope scope)
        {
            var span = region.Source.ToSource(id.Span);
            // Returning false leaves the call to the caller's ordinary function handling when the
            // name is not a job type.
            var symbol = scope.Lookup(id.Name, span.Start, false);
            if (symbol?.Shape.Type != "job_type")
            {
                return false;
            }

            var callSpan = region.Source.ToSource(call.Span);
            // Positional arguments are reported once for the whole call, but the named ones in the
            // same call are still checked below.
            if (call.Arguments.Any(a => a.Name == null))
            {
                Report(callSpan, DiagnosticSeverity.Error, "KS5004", $"{id.Name}() takes its fields by name, such as {id.Name}(id: 42).");
            }

            result.References.Add(new SymbolReference(symbol, span, isWrite: false, isDeclaration: false));
            // The offered names exclude the base members, so `SendMail(job: ...)` is reported as
            // an unknown field.
            var fields = symbol.Shape.Instance!.Fields.Keys.Where(f => !BaseJobMembers.Contains(f)).ToList();
            foreach (var unknown in call.Arguments.Where(a => a.Name != null && !fields.Contains(a.Name)))
            {
                var nameSpan = region.Source.ToSource(unknown.NameSpan);
                var suggestion = Spelling.Closest(unknown.Name, fields);
                Report(nameSpan, DiagnosticSeverity.Error, "KS5007",
                    $"{id.Name} has no field '{unknown.Name}'."
                    + (suggestion != null ? $" Did you mean {suggestion}?" : fields.Count > 0 ? $" Its fields are: {string.Join(", ", fields)}." : $" {id.Name} has no fields."),
                    SuggestFix(nameSpan, unknown.Name, fields, n => n));
            }

            // The reference check makes sure the name still means the hoisted job and not another
            // symbol of the same name found in scope.
            if (declaredJobs.TryGetValue(id.Name, out var declared) && ReferenceEquals(declared.Symbol, symbol))
            {
                // For example, with `to` and `subject` required, `SendMail(to: $u)` reports
                // `SendMail() needs subject: SendMail(subject: ...)`.
                var missing = declared.Required.Where(f => !call.Arguments.Any(a => a.Name == f)).ToList();
                if (missing.Count > 0)
                {
                    Report(callSpan, DiagnosticSeverity.Error, "KS5004",
                        $"{id.Name}() needs {string.Join(" and ", missing)}: {id.Name}({string.Join(", ", missing.Select(m => m + ": ..."))}).");
                }
            }

            return true;
        }

        private void ReportDeferred()
        {
            // Each pair's condition runs only now, once every write in the document has been
            // recorded.
            foreach (var (ready, report) in deferred)
            {
                if (ready())
                {
                    report();
                }
            }

            // Cleared so a later pass does not report the same warnings again.
            deferred.Clear();
        }

        /// <summary>
        /// The declaring write itself does not count, so a binding set only where it is declared
        /// never changes.
        /// </summary>
        private bool NeverChanges(Symbol symbol) =>
            !result.References.Any(r => ReferenceEquals(r.Symbol, symbol) && r.IsWrite && !r.IsDeclaration);

        private static bool IsNumberText(string text) => NumberText.IsNumber(text);

        /// <summary>Where an operand is known not to be a number: the node's own shape when it is something spelled out (a quote, a collection, a lambda), or a binding's recorded text when it names one holding words.</summary>
        private string NotANumber(ExprNode node, ExpressionRegion region, out Symbol holder)
        {
            holder = null;
            switch (node)
            {
                case LiteralNode { Kind: LiteralKind.String, Template: null } literal:
                    // A quoted number such as `'42'` is not a problem. A template string is left
                    // to inference below.
                    return IsNumberText(literal.Value) ? null : $"'{Shown(literal.Value)}' is text";
                case VariableNode variable:
                {
                    var position = region.Source.ToSource(variable.Span).Start;
                    // The lookup uses the scope that is innermost at the variable's own position,
                    // so a shadowing binding wins.
                    var symbol = result.RootScope.Innermost(position).Lookup(variable.Name, position, false);
                    if (symbol != null && literalTexts.TryGetValue(symbol, out var text))
                    {
                        // The holder is returned so the warning can wait and be dropped if the
                        // binding is ever written.
                        holder = symbol;
                        return IsNumberText(text) ? null : $"${variable.Name} holds the text '{Shown(text)}'";
                    }

                    // A binding without recorded text falls through to type inference.
                    break;
                }
                case ListNode:
                    return "this is a list";
                case MapNode:
                    return "this is a map";
                // Only a plain lambda counts; one with a DotName is left to inference.
                case LambdaNode { DotName: null }:
                    return "this is a function";
            }

            var shape = Infer(node, region);
            if (shape.Type == "list")
            {
                return node is VariableNode list ? $"${list.Name} is a list" : "this is a list";
            }

            // Only an unnamed map is flagged; a map with a Name is left alone.
            if (shape.Type == "map" && shape.Name == null)
            {
                return node is VariableNode value ? $"${value.Name} is a map" : "this is a map";
            }

            return null;
        }

        /// <summary>
        /// Text longer than 24 characters keeps its first 23 and an ellipsis; a 30-character string
        /// shows as 23 characters plus `…`.
        /// </summary>
        private static string Shown(string text) => text.Length <= 24 ? text : text[..23] + "…";

        /// <summary>Reports now when no binding holds the operand; when one does, the report waits for the rest of the document, because a write to it anywhere disarms it.</summary>
        private void WarnUnless(Symbol holder, TextSpan span, string code, string message, IReadOnlyList<QuickFix> fixes = null)
        {
            if (holder == null)
            {
                Report(span, DiagnosticSeverity.Warning, code, message, fixes);
                return;
            }

            // The condition is a closure, so it reads the references as they are when
            // ReportDeferred runs, not as they are now.
            deferred.Add((() => NeverChanges(holder), () => Report(span, DiagnosticSeverity.Warning, code, message, fixes)));
        }

        /// <summary>Checks the operands of arithmetic: a date moved by something other than a duration, operators on native values, items added to or taken from a set, and operands that are not numbers. Text times a number repeats the text, so it is not flagged.</summary>
        private void CheckArithmetic(BinaryNode binary, ExpressionRegion region)
        {
            var op = binary.Operator;
            // Date checks come first, so a date with a native operand gets the date message and
            // not the native one.
            if ((op is "+" or "-") && Infer(binary.Left, region).Type == "date")
            {
                var amount = TypeInference.OperandType(Infer(binary.Right, region));
                // Text added to a date and date minus date are let through without a report. Any
                // other pair the native table has no operator for is an error; `$d + 5` with
                // `number` gets the duration message.
                if (amount != null && (amount != "string" || op == "-") && (op is not "-" || amount != "date") && NativeTypes.Operator(op, "date", amount) == null)
                {
                    Report(region.Source.ToSource(binary.Span), DiagnosticSeverity.Error, "KS5005",
                        amount == "number"
                            ? "A date moves by a duration ($date + 1d, $date - 2h) or by calendar units ($date->add(days: 1)), not by a plain number."
                            : Values.DateMovesOnlyByDuration(Described(binary.Right, amount, region)));
                    return;
                }
            }

            // Once a native is involved, the set and number checks below are skipped, whether or
            // not a report was made.
            if (CheckNativeArithmetic(binary, region))
            {
                return;
            }

            if ((op is "+" or "-") && Infer(binary.Left, region).Type == "set")
            {
                var amount = TypeInference.OperandType(Infer(binary.Right, region));
                // A literal list on the right is always accepted; unknown, `any`, list and set
                // operands are also accepted.
                if (binary.Right is not ListNode && amount is not null and not "any" and not "list" and not "set")
                {
                    Report(region.Source.ToSource(binary.Right.Span), DiagnosticSeverity.Warning, "KS5005", SetValue.OperatorNeedsItems(op));
                }

                return;
            }

            if (op == "+")
            {
                // Addition has its own rules, so none of the checks below apply to `+`.
                CheckAddition(binary, region);
                return;
            }

            var leftProblem = NotANumber(binary.Left, region, out var leftHolder);
            var rightProblem = NotANumber(binary.Right, region, out var rightHolder);
            // A left operand that is text marks repetition, such as `'ab' * 3`, so the left side
            // is not warned about.
            var textTimesWords = op == "*" && leftProblem != null && leftProblem.Contains("text", StringComparison.Ordinal);

            // For example, `'ab' * 3` returns here without any warning.
            if (textTimesWords && rightProblem == null)
            {
                return;
            }

            if (rightProblem != null)
            {
                // `3 * 'ab'` gets a hint to put the text first, because only that order repeats.
                var swapped = op == "*" && leftProblem == null && rightProblem.Contains("text", StringComparison.Ordinal);
                WarnUnless(rightHolder, region.Source.ToSource(binary.Right.Span), "KS5005",
                    $"'{binary.OperatorText}' needs a number here, but {rightProblem}."
                    + (swapped ? " To repeat text, put the text first: 'ab' * 3." : string.Empty));
            }

            // Both sides can be warned about in the same expression, each at its own span.
            if (leftProblem != null && !textTimesWords)
            {
                WarnUnless(leftHolder, region.Source.ToSource(binary.Left.Span), "KS5005", $"'{binary.OperatorText}' needs a number here, but {leftProblem}.");
            }
        }

        /// <summary>Arithmetic on a native value, where the operator and each side's type are looked up in the native table. True when either operand is a native, reporting the pairs the table has no operator for.</summary>
        private bool CheckNativeArithmetic(BinaryNode binary, ExpressionRegion region)
        {
            var leftShape = Infer(binary.Left, region);
            var rightShape = Infer(binary.Right, region);
            var left = TypeInference.OperandType(leftShape);
            var right = TypeInference.OperandType(rightShape);
            // The left operand's native type is preferred; the right one is used only when the
            // left is not native.
            var side = NativeTypes.Get(left) ?? NativeTypes.Get(right);
            if (side == null)
            {
                return false;
            }

            // An unknown type, text, or a pair the table knows ends the check quietly, but still
            // returns true so no other arithmetic check runs.
            if (left == null || left == "string" || right == null || right == "string" || NativeTypes.Operator(binary.Operator, left, right) != null)
            {
                return true;
            }

            // Candidates are the operator's entries with a left type, excluding the `..` range
            // operator, shown in the table's display form.
            var candidates = NativeTypes.OperatorsFor(binary.Operator, side.Name).Where(o => o.Left != null && o.Operator != "..").Select(o => o.Display).ToList();
            Report(region.Source.ToSource(binary.Span), DiagnosticSeverity.Warning, "KS5005",
                $"'{binary.Operator}' doesn't work on {Described(binary.Left, left, region)} and {Described(binary.Right, right, region)}."
                + (candidates.Count > 0 ? $" With {side.Name} it takes {string.Join(", ", candidates)}." : $" {NativeValues(side)} have no '{binary.Operator}'."));
            return true;
        }
}
