using KScript.Http;
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System.Text.RegularExpressions;
using BodyType = KScript.Language.Catalog.TypeNames.BuiltIn;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
    private List<CompletionItem> NamedRouteItems(DocumentAnalysis analysis, TextSpan replace, string prefix)
    {
        try
        {
            // Names are matched by ordinal prefix, de-duplicated, sorted ordinally and capped at
            // MaxAcceptedValues before the cap is applied to the output.
            return ProjectRouteDocuments(ProjectFolder(analysis.Path))
                .SelectMany(t => t.document.DescendantElements())
                .Where(e => e.Name is "section" or "sheet" or "modal" or "fn")
                .Select(e => e.GetAttribute("name")?.ValueText?.Trim())
                .Where(name => !string.IsNullOrEmpty(name) && name.StartsWith(prefix, StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .Take(MaxAcceptedValues)
                .Select(name => new CompletionItem
                {
                    Label = name, Kind = CompletionKind.Value, Detail = "Route named " + name,
                    InsertText = name, ReplaceSpan = replace, SortText = "0 " + name,
                })
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or KScript.Projects.ProjectConfigException)
        {
            return new List<CompletionItem>();
        }
    }

    /// <summary>Finds the <c>test</c>/<c>describe</c> names declared in a test file (within <c>describe</c>
    /// and <c>for</c> elements at any depth). A group's full name nests its children under it, and a
    /// <c>for</c> loop's tests read as "template" ({{placeholders}} left unevaluated).</summary>
    public List<TestItem> GetTests(DocumentAnalysis analysis)
    {
        var list = new List<TestItem>();
        // Only the first root element of a test file is searched. Other documents yield an empty
        // list.
        var root = analysis.Kind == DocumentKind.Script && TestSettings.IsTestFileName(analysis.Path)
            ? analysis.Markup.RootElements.FirstOrDefault()
            : null;
        if (root is not null)
            CollectTests(root, "", list);
        return list;
    }

    private static void CollectTests(MarkupElement parent, string prefix, List<TestItem> into, bool inLoop = false)
    {
        foreach (var child in parent.ChildElements)
        {
            bool isGroup = child.Name == "describe";
            if (child.Name == "for")
            {
                // A for element adds no level to the name prefix. Everything beneath it is
                // collected as in-loop, and that flag passes on through nested describes.
                CollectTests(child, prefix, into, true);
                continue;
            }
            if (!isGroup && child.Name != "test")
                continue;
            var nameAttribute = child.GetAttribute("name");
            var name = nameAttribute?.ValueText?.Trim();
            // A quoted code value that parses to one plain string literal with no template is
            // shown as that literal's value. Anything else keeps the trimmed raw text.
            if (nameAttribute is { CodeValue: true, QuotedValue: true })
            {
                var template = TemplateParser.Parse(name, false);
                if (template.Segments is { Count: 1 } && template.Segments[0]?.Node is LiteralNode { Kind: LiteralKind.String, Template: null } literal)
                    name = literal.Value;
            }
            // A nameless describe is skipped together with all its children, because the recursion
            // below is never reached.
            if (string.IsNullOrEmpty(name))
                continue;
            // Example: a test "adds item" under a group "Cart" gets the full name "Cart › adds
            // item".
            var full = prefix.Length > 0 ? prefix + " › " + name : name;
            // Only tests become templates; a group inside a loop does not. The selection falls
            // back to the element's name span when the attribute or its value is missing.
            var item = new TestItem(name, full, isGroup, child.Span, nameAttribute.Value?.SourceSpan ?? child.NameSpan)
            {
                IsTemplate = !isGroup & inLoop
            };
            into.Add(item);
            if (isGroup)
                CollectTests(child, full, item.Children, inLoop);
        }
    }

    /// <summary>Code lenses: "Run" and "Debug" over the first child of a document's root element, or in a
    /// test file a "Run all tests" lens and a run lens per test; both add use counts over declared
    /// functions.</summary>
    public List<CodeLens> GetCodeLenses(DocumentAnalysis analysis)
    {
        var lenses = new List<CodeLens>();
        var root = analysis.Kind == DocumentKind.Script ? analysis.Markup.RootElements.FirstOrDefault() : null;
        if (root is null)
            return lenses;

        if (TestSettings.IsTestFileName(analysis.Path))
        {
            var tests = GetTests(analysis);
            if (tests.Count > 0)
            {
                lenses.Add(new CodeLens(new TextSpan(tests[0].Span.Start, 0), "▶ Run all tests in this file", RunTestsInFileCommand));
                AddTestLenses(tests, lenses);
            }
            // Use lenses are added even when the file declares no tests.
            AddUseLenses(analysis, lenses);
            return lenses;
        }

        // If the root element has no children, only use lenses are produced.
        var first = root.ChildElements.FirstOrDefault();
        if (first is not null)
        {
            lenses.Add(new CodeLens(new TextSpan(first.Span.Start, 0), "▶ Run", RunCommand));
            lenses.Add(new CodeLens(new TextSpan(first.Span.Start, 0), "Debug", DebugCommand));
        }
        AddUseLenses(analysis, lenses);
        return lenses;
    }

    /// <summary>A use-count lens over each function declared in this document, running
    /// <see cref="ShowUsesCommand"/> with the declaration's span as its target. A function with no uses
    /// here is looked up across the project and, when used there, labelled "used in other files"; the
    /// project scan runs at most once.</summary>
    private void AddUseLenses(DocumentAnalysis analysis, List<CodeLens> lenses)
    {
        ProjectUses? project = null;
        foreach (var symbol in analysis.Symbols.Where(s => s is { Kind: SymbolKind.Function, SourcePath: null, DeclaringElement: not null }))
        {
            // The declaration's own reference is not counted as a use.
            var uses = analysis.ReferencesTo(symbol).Count(r => !r.IsDeclaration);
            // The project scan runs only for a function with no local uses. `??=` keeps its result
            // for the rest of the loop, so the scan happens at most once per call.
            bool inTests = uses == 0 && (project ??= ProjectUsage.Find(analysis.Path, analysis.Source.Text, Files, Catalog)).Names.Contains(symbol.ProjectUseName!);
            // A function used neither here nor elsewhere in the project gets no lens.
            var title = uses == 1 ? "1 use" : uses > 1 ? uses + " uses" : inTests ? "used in other files" : null;
            if (title is not null)
                lenses.Add(new CodeLens(new TextSpan(symbol.DeclaringElement!.Span.Start, 0), title, ShowUsesCommand)
                    { Target = symbol.DeclarationSpan });
        }
    }

    private static void AddTestLenses(List<TestItem> tests, List<CodeLens> lenses)
    {
        foreach (var test in tests)
        {
            // A {{name}} left in a test name by a for loop isn't a real test name the test command
            // could filter on, so a template's run action names the static prefix before the first
            // placeholder instead.
            var filter = test.IsTemplate ? test.FullName[..(test.FullName.IndexOf('{') is >= 0 and var i ? i : test.FullName.Length)] : test.FullName;
            lenses.Add(new CodeLens(new TextSpan(test.Span.Start, 0), test.IsGroup ? "▶ Run tests" : "▶ Run test", RunTestCommand, filter));
            AddTestLenses(test.Children, lenses);
        }
    }

    /// <summary>Adds type tokens for the project's declared type names: the names of <c>type</c> and
    /// <c>enum</c> declarations (marked as declarations) and their uses in parameter, variable, field and
    /// return types and in <c>extends</c>/<c>with</c> lists; an error's <c>extends</c> matches error type
    /// names. In XML syntax the <c>extends</c>/<c>with</c> attribute name is marked as a keyword.</summary>
    private static void AddTypeNameTokens(DocumentAnalysis analysis, List<SemanticToken> tokens)
    {
        var declared = new HashSet<string>(analysis.Symbols
            .Where(s => s.EnumValues is not null || s.Shape?.Type == "type")
            .Select(s => s.Name), StringComparer.Ordinal);
        // Error-type names include the built-in error types as well as the ones declared in this
        // document.
        var names = analysis.Symbols.Where(s => s.Shape?.Type == "error_type").Select(s => s.Name)
            .Concat(ErrorTypes.BuiltIn.Keys).ToHashSet(StringComparer.Ordinal);
        bool xml = analysis.Markup.Syntax == SourceSyntax.Xml;
        foreach (var element in analysis.Markup.DescendantElements())
        {
            if (element.Name == "fn" &&
                element.GetAttribute("params")?.Value is { } parameters)
                foreach (Match match in ParameterType.Matches(parameters.Value))
                {
                    var group = match.Groups[1];
                    if (declared.Contains(group.Value))
                        tokens.Add(new SemanticToken(parameters.ToSource(new TextSpan(group.Index, group.Length)), SemanticTokenType.Type));
                }
            switch (element.Name)
            {
                case "let" or "set" or "state" or "const" or "field" when element.GetAttribute("type")?.Value is { } type:
                    AddTypeWords(type, declared.Contains, tokens);
                    break;
                // Field types also accept the two built-in body types and error-type names. The
                // let, set, state, const and field types accept only declared names.
                case "Field" or "AddField" or "ChangeField" when element.GetAttribute("type")?.Value is { } fieldType:
                    AddTypeWords(fieldType, text => text is BodyType.Blocks or BodyType.Markup ||
                        declared.Contains(text) || names.Contains(text), tokens);
                    break;
            }
            if (element.Name == "fn" &&
                element.GetAttribute("returns")?.Value is { } returns)
                AddTypeWords(returns, declared.Contains, tokens);
            switch (element.Name)
            {
                // A model's parents come from "with". A type's and an error's parents come from
                // "extends", and an error's parents are checked against error-type names.
                case "type" or "error" or "model" when
                    element.GetAttribute(element.Name == "model" ? "with" : "extends") is { Value: { } types } parent:
                    if (xml && parent.NameSpan.Length > 0)
                        tokens.Add(new SemanticToken(parent.NameSpan, SemanticTokenType.Keyword));
                    AddTypeWords(types, element.Name == "error" ? names.Contains : declared.Contains, tokens);
                    break;
            }
            if (element.Name == "type" &&
                element.GetAttribute("with")?.Value is { } constraints)
                AddTypeWords(constraints, declared.Contains, tokens);
            // The type's own name is marked with the Declaration modifier.
            if (element.Name == "type" &&
                element.GetAttribute("name")?.Value is { } constraintName)
                AddTypeWords(constraintName, declared.Contains, tokens, SemanticTokenModifiers.Declaration);
            if (element.Name == "enum" &&
                element.GetAttribute("name")?.Value is { } enumName)
                AddTypeWords(enumName, declared.Contains, tokens, SemanticTokenModifiers.Declaration);
        }
    }

    /// <summary>The identifier words of a declared type that <paramref name="isType"/> accepts, as
    /// type-token spans. Words inside <c>(…)</c> are skipped: those are string-literal constraint
    /// values, not type use sites.</summary>
    private static void AddTypeWords(DecodedText text, Func<string, bool> isType, List<SemanticToken> tokens,
        SemanticTokenModifiers modifiers = SemanticTokenModifiers.None)
    {
        var value = text.Value;
        int depth = 0;
        for (int i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch == '(')
                depth++;
            else if (ch == ')')
                depth = Math.Max(0, depth - 1);
            else if (depth <= 0 && Lexer.IsIdentStart(ch) && (i == 0 || !Lexer.IsIdentChar(value[i - 1])))
            {
                var end = i;
                while (end < value.Length && Lexer.IsIdentChar(value[end]))
                    end++;
                if (isType(value[i..end]))
                    tokens.Add(new SemanticToken(text.ToSource(new TextSpan(i, end - i)), SemanticTokenType.Type, modifiers));
                // Set to end - 1 because the loop's i++ moves on to the first character after the
                // word.
                i = end - 1;
            }
        }
    }

}
