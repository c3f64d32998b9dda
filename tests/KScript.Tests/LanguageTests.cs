/*
 * Runs KScript source text through the analyzer, the two formatters, the fixer and the editor
 * language service, and checks diagnostic codes, lines and messages, formatted output, fixes and
 * rename edits. Most tests work on in-memory text and a file name, and the name's extension picks
 * script or markup handling. Tests that need imports first write a small project into a fresh temp
 * folder, with a kscript.json and the imported files, and then analyze a path inside it.
 * Diagnostic lines are checked through the Line helper, which counts from zero.
 */
using KScript.Language.Analysis;
using KScript.Language.Features;
using KScript.Language.Formatting;
using KScript.Syntax;
using Xunit;

namespace KScript.Tests;

public class LanguageTests
{
    private static int Line(DocumentAnalysis analysis, Diagnostic d) => analysis.Source.GetPosition(d.Span.Start).Line;

    [Fact]
    public void CheckReportsTypeErrorUnknownNameAndUnusedVariableByLine()
    {
        var text = "fn twice(n: number) => $n * 2\n$unused = 1\n$x = @twice('two')\necho $x + $missing\n";
        var analysis = Analyzer.Analyze(text, "check.kscript");
        Assert.Contains(analysis.Diagnostics, d => d.Code == "KS5005" && Line(analysis, d) == 2);
        Assert.Contains(analysis.Diagnostics, d => d.Code == "KS4001" && d.Severity == DiagnosticSeverity.Error && Line(analysis, d) == 3);
        Assert.Contains(analysis.Diagnostics, d => d.Code == "KS6003" && Line(analysis, d) == 1);
        // The total of exactly three means the fn declaration and its use of $n add nothing.
        Assert.Equal(3, analysis.Diagnostics.Count);
    }

    [Fact]
    public void CleanScriptPassesCheck()
    {
        var analysis = Analyzer.Analyze("$name = 'Ada'\necho \"Hello { $name }\"\n", "clean.kscript");
        // The comparison drops warnings and every severity whose enum value is lower, so
        // info-level notes may remain.
        Assert.DoesNotContain(analysis.Diagnostics, d => d.Severity <= DiagnosticSeverity.Warning);
    }

    [Fact]
    public void AnErrorTypeNamedWithADollarHasItsFieldsInItsMessage()
    {
        // The error type is named "$Missing" in markup, and its message uses $item, which is one
        // of its own fields.
        var text = "<kscript>\n<error name=\"$Missing\" fields=\"item: string\" message=\"No { $item }\" />\n</kscript>\n";
        // KS4001 would mean $item was not found as a name inside the message.
        Assert.DoesNotContain(Analyzer.Analyze(text, "missing.ks.xml").Diagnostics, d => d.Code == "KS4001");
    }

    [Fact]
    public void FormatTidiesAnUntidyScriptAndLeavesATidyOneAlone()
    {
        // The untidy input has an unindented if body and three trailing newlines.
        var result = CodeFormatter.Format("if $a == 1 {\necho 'x'\n}\n\n\n");
        Assert.True(result.Succeeded, result.Error);
        Assert.Contains("\n    echo 'x'\n", result.Text);
        // Formatting the tidy result a second time has to give it back unchanged.
        Assert.Equal(result.Text, CodeFormatter.Format(result.Text).Text);
    }

    [Fact]
    public void FixRewritesWhatTheFixerCanMend()
    {
        // Only the double-quoted string without interpolation is mended, so the count is 1 and it
        // becomes single-quoted.
        var (text, count) = Fixer.Apply("$name = \"Ada\"\necho $name\n", "fix.kscript");
        Assert.Equal(1, count);
        Assert.Equal("$name = 'Ada'\necho $name\n", text);
    }

    [Fact]
    public void FixWrapsOnlyABareValueInADoubleQuotedAttribute()
    {
        // In a double-quoted attribute, only the bare $id is wrapped.
        var text = "<kscript>\n<let name=\"id\" value=\"7\" />\n<log level=\"info\" message=\"Bare $id, braced {$id}\" />\n</kscript>\n";
        var (fixedText, count) = Fixer.Apply(text, "fix.ks.xml");
        Assert.Equal(1, count);
        // The braced {$id} keeps its tight spacing, so the count stays at 1.
        Assert.Contains("message=\"Bare { $id }, braced {$id}\"", fixedText);
    }

    [Fact]
    public void MarkupFormatWrapsALongStartTagAndTidiesLines()
    {
        // The 90-character value makes the start tag long enough to be wrapped.
        var value = new string('x', 90);
        var result = Formatter.Format($"<kscript>   \n\n\n  <let name=\"a\" value=\"'{value}'\" />\n</kscript>", "page.ks.xml");
        Assert.True(result.Succeeded, result.Error);
        // The expected text strips the spaces after <kscript> and turns the two blank lines into
        // one. Each attribute goes on its own line, four spaces deeper than the tag, "/>" lines up
        // with the tag, and a final newline is added.
        Assert.Equal($"<kscript>\n\n  <let\n      name=\"a\"\n      value=\"'{value}'\"\n  />\n</kscript>\n", result.Text);
    }

    [Fact]
    public void FormatRefusesTextThatDoesNotParse()
    {
        var result = Formatter.Format("if {\n", "broken.kscript");
        Assert.False(result.Succeeded);
        // The refusal message counts lines from one, unlike the Line helper.
        Assert.StartsWith("not formatted: line 1", result.Error);
    }

    [Fact]
    public void HoverAndSignatureHelpAnswerInsideAPlainAssignment()
    {
        var text = "fn with_vat(price: number, rate: number) => $price * (1 + $rate)\n$plain = @with_vat(10, 0.1)\necho $plain\n";
        var analysis = Analyzer.Analyze(text, "assign.kscript");
        var service = new LanguageService();
        // LastIndexOf finds the call, not the fn declaration, and the +1 moves the offset inside
        // the name.
        int call = text.LastIndexOf("with_vat", StringComparison.Ordinal) + 1;
        Assert.Contains("with_vat", service.GetHover(analysis, call)!.Markdown);
        // The +1 past "(" puts the offset inside the argument list of the call.
        Assert.NotNull(service.GetSignatureHelp(analysis, text.IndexOf("(10", StringComparison.Ordinal) + 1));
    }

    [Fact]
    public void ASpaceAfterAnOperatorOffersVariablesBelowTheFirstLine()
    {
        // The second line ends in an operator and a space.
        var text = "$count = 1\n$total = $count + \n";
        // The offset text.Length - 1 sits just after that space, and " " is passed as the trigger
        // character.
        var items = new LanguageService().GetCompletions(Analyzer.Analyze(text, "sum.kscript"), text.Length - 1, " ");
        Assert.Contains(items, i => i.Label == "$count");
    }

    [Fact]
    public void RenameRefusesAnInvalidName()
    {
        var text = "$who = 'Ada'\necho $who\n";
        var analysis = Analyzer.Analyze(text, "rename.kscript");
        // Offset 1 falls inside $who, and "1x" is refused because it starts with a digit.
        Assert.Equal("'1x' isn't a valid name.", new LanguageService().Rename(analysis, 1, "1x").Error);
    }

    [Fact]
    public void RenameOfATypeLeavesALongerNameInAWithListAlone()
    {
        // AdminUser contains "User", so a rename that matched by substring would break it.
        var types = "type User {\n  name: string\n}\ntype AdminUser {\n  level: int\n}\ntype Staff with [AdminUser, User] {\n}\n";
        var models = "import KScript.Data\nmodel Owned(mixin) {\n  note: string\n}\nmodel AdminOwned(mixin) {\n  level: int\n}\nmodel Thing extends [AdminOwned, Owned] {\n  title: string\n}\n";
        // Each case gives the text, the declaration to aim at, the new name, and the list text
        // expected after the edits.
        foreach (var (text, declared, renamed, expected) in new[] {
            (types, "type User", "Person", "type Staff with [AdminUser, Person]"), (models, "model Owned", "Held", "model Thing extends [AdminOwned, Held]") })
        {
            // The offset is the last character of the declared name.
            var result = new LanguageService().Rename(Analyzer.Analyze(text, "types.kscript"), text.IndexOf(declared, StringComparison.Ordinal) + declared.Length - 1, renamed);
            // Edits are applied from the highest start offset down, so earlier spans still point
            // at the right text.
            var edited = result.Changes.OrderByDescending(c => c.Span.Start).Aggregate(text, (t, c) => t[..c.Span.Start] + c.NewText + t[c.Span.End..]);
            Assert.Contains(expected, edited);
        }
    }

    [Fact]
    public void PagesHaveTheDefaultPackagesAndScriptsMustImportThem()
    {
        // An .html page gets the default packages, so nothing is reported as needing an import.
        var page = Analyzer.Analyze("<layout path=\"_layout.html\">\n  <h1>Shop</h1>\n</layout>\n", "index.html");
        Assert.DoesNotContain(page.Diagnostics, d => d.Code == "KS3009");
        var script = Analyzer.Analyze("echo @redirect('/x')\n", "go.kscript");
        // A .kscript file that calls @redirect without importing gets KS3009, and the message
        // names KScript.Http.
        Assert.Contains(script.Diagnostics, d => d.Code == "KS3009" && d.Message.Contains("KScript.Http"));
    }

    [Fact]
    public void ModelIsADeclaredType()
    {
        // The model's create call and its field access both have to type-check without errors.
        var analysis = Analyzer.Analyze("import KScript.Data\nmodel Post {\n  title: string\n}\n$p = Post->create(title: 'Hi')\necho $p.title\n", "post.kscript");
        Assert.DoesNotContain(analysis.Diagnostics, d => d.Severity == DiagnosticSeverity.Error);
    }

    [Fact]
    public void AModelsRecordTakesRecordMethodsAndAMapIsToldOncePlural()
    {
        // find_or_fail returns a record, so update and delete are accepted on it.
        var text = "import KScript.Data\nmodel Post {\n  title: string\n}\nPost->find_or_fail(1)->update(title: 'x')\nPost->find_or_fail(1)->delete()\n";
        Assert.DoesNotContain(Analyzer.Analyze(text, "post.kscript").Diagnostics, d => d.Code == "KS5005");
        var map = Analyzer.Analyze("import KScript.Data\n$m = { a: 1 }\n$m->delete()\n", "map.kscript");
        // The same delete on a map literal is reported, and the message says the value is a map.
        Assert.Contains(map.Diagnostics, d => d.Code == "KS5005" && d.Message.Contains("this value is a map") && !d.Message.Contains("ss,"));
    }

    [Fact]
    public void AJobsOwnNameIsNoUnknownType()
    {
        // The file sits under jobs/, and the job's own name must not be reported as an unknown
        // type.
        var text = "import KScript.Queue\n\njob SendReminders {\n    fn handle() {\n        echo 'x'\n    }\n}\n";
        Assert.DoesNotContain(Analyzer.Analyze(text, "jobs/send.kscript").Diagnostics, d => d.Code == "KS3006");
    }

    [Fact]
    public void AConstantOfAnImportedFileIsOfferedAsAliasDotNameWithoutDollar()
    {
        // The kscript.json file marks the folder as a project, so "lib/limits.kscript" resolves
        // from it.
        var folder = Path.Combine(Path.GetTempPath(), "kscript-lang-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "lib"));
        File.WriteAllText(Path.Combine(folder, "kscript.json"), "{}\n");
        File.WriteAllText(Path.Combine(folder, "lib", "limits.kscript"), "const $max = 5\n");
        var analysis = Analyzer.Analyze("import \"lib/limits.kscript\" as lim\necho $max\n", Path.Combine(folder, "c.kscript"));
        // Writing $max bare gives a single KS4001, with a hint toward the alias form and a fix of
        // that name.
        var d = Assert.Single(analysis.Diagnostics, d => d.Code == "KS4001");
        Assert.EndsWith("write lim.max.", d.Message);
        Assert.Contains(d.Fixes, f => f.Title == "Change to lim.max");
    }

    [Fact]
    public void TwoFilesOfOneStemCheckWithoutRecursing()
    {
        var folder = Path.Combine(Path.GetTempPath(), "kscript-lang-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "lib"));
        Directory.CreateDirectory(Path.Combine(folder, "controllers"));
        File.WriteAllText(Path.Combine(folder, "kscript.json"), "{}\n");
        // This file has the same file name as the controller, people.kscript, in another folder.
        File.WriteAllText(Path.Combine(folder, "lib", "people.kscript"), "import KScript.Storage\nconst $people = @storage(data)\n");
        var path = Path.Combine(folder, "controllers", "people.kscript");
        var text = "fn index(request: map) {\n    return { message: 'People' }\n}\n";
        File.WriteAllText(path, text);
        // Analysis has to finish with no errors even though both files share the stem people.
        Assert.DoesNotContain(Analyzer.Analyze(text, path).Diagnostics, d => d.Severity == DiagnosticSeverity.Error);
        // A view's inputs come from the controller that renders it, and that controller's callers from the view.
        Directory.CreateDirectory(Path.Combine(folder, "views"));
        // The view uses $title, which is supplied by the @view call in the home controller.
        File.WriteAllText(Path.Combine(folder, "views", "home.html"), "<a href=\"/home\">{ $title }</a>\n");
        var home = Path.Combine(folder, "controllers", "home.kscript");
        File.WriteAllText(home, "import KScript.Http\n\nfn show() {\n    return @view('home', title: 'Hi')\n}\n");
        Assert.DoesNotContain(Analyzer.Analyze(File.ReadAllText(home), home).Diagnostics, d => d.Severity == DiagnosticSeverity.Error);
    }

    [Fact]
    public void AModelHasItsKeyTimestampsAndTheFieldsOfAnImportedMixin()
    {
        var folder = Path.Combine(Path.GetTempPath(), "kscript-lang-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "models"));
        // The project lists KScript.Data as a package.
        File.WriteAllText(Path.Combine(folder, "kscript.json"), "{\"packages\": [\"KScript.Data\"]}\n");
        File.WriteAllText(Path.Combine(folder, "models", "owner.kscript"), "import KScript.Data\n\nmodel Person {\n  name: string\n}\n");
        File.WriteAllText(Path.Combine(folder, "models", "owned.kscript"), "import KScript.Data\nimport \"owner.kscript\"\n\nmodel Owned(mixin) {\n  person?: Person\n}\n");
        // Note takes its fields from the Owned mixin, which comes through two levels of imports,
        // and from Timestamps.
        File.WriteAllText(Path.Combine(folder, "models", "note.kscript"), "import KScript.Data\nimport \"owned.kscript\"\n\nmodel Note extends Owned, Timestamps {\n  title: string\n}\n");
        // id, created_at and person.name only resolve if the key, the timestamps and the mixin
        // field all reach Note.
        var text = "import KScript.Data\nimport \"models/note.kscript\"\nimport \"models/owner.kscript\"\n\n$p = Person->create(name: 'Ada')\n"
            + "$n = Note->create(title: 'a', person: $p)\necho Note->where(id: $n.id)->order_by(created_at)->first().person.name\necho Note->where(titel: 'a')->count()\n";
        var analysis = Analyzer.Analyze(text, Path.Combine(folder, "main.kscript"));
        var error = Assert.Single(analysis.Diagnostics, d => d.Severity == DiagnosticSeverity.Error);
        Assert.Equal(("KS5013", 7), (error.Code, Line(analysis, error)));
        Assert.EndsWith("Did you mean title?", error.Message);
    }
}
