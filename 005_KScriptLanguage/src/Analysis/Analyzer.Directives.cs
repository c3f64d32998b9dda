using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Pages;
using KScript.Syntax;
using KScript.Syntax.Text;
using KScript.Syntax.Markup;
using Diagnostic = KScript.Syntax.Diagnostic;

namespace KScript.Language.Analysis;

public sealed partial class Analyzer
{
    /// <summary>
    /// <c>@show: if</c> and <c>@live-disable: if</c> must be true or false, so an expression of
    /// another type is reported. For <c>@live-disable</c> only the condition part of the value is checked.
    /// </summary>
    void AnalyzeConditionDirective(MarkupAttribute attr, MarkupElement e, Scope scope)
    {
        var text = attr.Value;
        // The whole value is checked unless live-disable narrows it. For live-disable the span may
        // become null when there is no condition part.
        var whole = (KScript.Syntax.Text.TextSpan?)new KScript.Syntax.Text.TextSpan(0, text.Value.Length);
        if (attr.Name == "live-disable")
        {
            var (condition, problem) = LiveAttributes.DisableCondition(text.Value);
            whole = condition;
            if (problem is { } why)
                Report(attr.Value.SourceSpan, DiagnosticSeverity.Warning, "KS3006", why);
        }
        // The problem from DisableCondition is already reported above, so a missing or empty
        // condition still gets that warning and only skips the type check.
        if (whole is not { Length: > 0 }) return;

        var region = AnalyzeExpressionRegion(Slice(text, whole.Value), RegionKind.Expression, scope, e, attr);
        if (region.Parse.Success && region.Parse.Root is { } expression)
        {
            var type = Infer(expression, region).Type;
            // A null type means it could not be inferred. Neither null nor "any" is reported, only
            // a known type other than bool.
            if (type is not null and not ("bool" or "any"))
                Report(text.ToSource(whole.Value), DiagnosticSeverity.Warning, "KS5005", $"@{(attr.Name == "show" ? "show" : "live-disable")} needs a condition that is true or false, and {region.Source.Value} is {type}.");
        }
    }

    /// <summary>
    /// <c>@focus: active</c> names a <c>bool</c>; an expression of another type is reported.
    /// </summary>
    void AnalyzeFocusDirective(MarkupAttribute attr, MarkupElement e, Scope scope)
    {
        var text = Unbraced(attr.Value);
        // A blank value has nothing to infer.
        if (text.Value.Trim().Length == 0) return;

        var region = AnalyzeExpressionRegion(text, RegionKind.Expression, scope, e, attr);
        if (region.Parse.Success && region.Parse.Root is { } expression)
        {
            var type = Infer(expression, region).Type;
            if (type is not null and not ("bool" or "any"))
                Report(text.ToSource(new KScript.Syntax.Text.TextSpan(0, text.Value.Length)), DiagnosticSeverity.Warning, "KS5005",
                    $"@focus: {text.Value.Trim()} must be true or false, and it is {type}.");
        }
    }

    /// <summary>
    /// <c>@pending:</c> is checked word for word — a class that isn't a class name and a
    /// <c>for:</c> that is a variable, not a method's name in quotes, are both reported.
    /// </summary>
    void AnalyzePendingDirective(MarkupAttribute attr, MarkupElement e, Scope scope)
    {
        var text = Unbraced(attr.Value);
        var read = PendingDirective.Read(text.Value);
        foreach (var (span, why) in read.Problems)
            Report(text.ToSource(span), DiagnosticSeverity.Warning, "KS3006", "@pending: " + why);

        if (read.Classes is { } classes)
        {
            var region = AnalyzeExpressionRegion(Slice(text, classes), RegionKind.Expression, scope, e, attr);
            // Only a plain string literal with no template can be checked as a class name. Any
            // other expression is left to its runtime value.
            if (region.Parse.Success && region.Parse.Root is LiteralNode { Kind: LiteralKind.String, Template: null } literal
                && !ClassDirective.IsClassName(literal.Value?.ToString() ?? string.Empty))
                Report(text.ToSource(classes), DiagnosticSeverity.Warning, "KS3006",
                    $"@pending: '{literal.Value}' isn't a class name. A class has letters, digits, - and _.");
        }
        if (read.For is { } method)
        {
            var region = AnalyzeExpressionRegion(Slice(text, method), RegionKind.Expression, scope, e, attr);
            // Only a bare variable is reported. A quoted name or any other expression passes.
            if (region.Parse.Success && region.Parse.Root is VariableNode)
                Report(text.ToSource(method), DiagnosticSeverity.Warning, "KS3006",
                    $"@pending: for: takes the method's name in quotes, for: '{text.Value.Substring(method.Start, method.Length).Trim().TrimStart('$')}'.");
        }
    }

    /// <summary>
    /// <c>@drag:</c> is checked word for word: flags written another way than a bare word are
    /// reported, and a value whose type doesn't match its option's type is reported too.
    /// </summary>
    void AnalyzeDragDirective(MarkupAttribute attr, MarkupElement e, Scope scope)
    {
        var text = Unbraced(attr.Value);
        var read = DragDirective.Read(text.Value);
        foreach (var (span, why) in read.Problems)
            Report(text.ToSource(span), DiagnosticSeverity.Warning, "KS3006", "@drag: " + why);

        foreach (var (option, argument) in read.Values)
        {
            // The flag spelling of a bool option is checked before the bare-flag skip, so a flag
            // written as a value is still reported.
            if (option.Type == "bool") ReportDirectiveFlag(argument, text);
            if (argument.Flag) continue; // a bare flag has no expression to check

            var region = AnalyzeExpressionRegion(Slice(text, argument.Value.Span), RegionKind.Expression, scope, e, attr);
            // Options typed "any" accept everything, and a value that fails to parse has no type
            // to compare.
            if (option.Type == "any" || !region.Parse.Success || region.Parse.Root is not { } expression) continue;
            var inferred = Infer(expression, region).Type;
            // A number option takes either int or float.
            if (inferred is null || inferred == "any" || inferred == option.Type || (option.Type == "number" && inferred is "int" or "float")) continue;
            Report(text.ToSource(argument.Value.Span), DiagnosticSeverity.Warning, "KS5005",
                $"@drag: {option.Name}: takes a {option.Type}, and {region.Source.Value.Trim()} is {inferred}.");
        }
    }

    /// <summary>
    /// A flag written as a value rather than a bare word is reported, with a fix that writes the word.
    /// </summary>
    void ReportDirectiveFlag(KScript.Syntax.ArgumentNode argument, DecodedText text)
    {
        // A null spelling means the flag is already written as a bare word.
        if (DirectiveFlags.Spelling(argument) is not { } word) return;
        var span = text.ToSource(DirectiveFlags.Span(argument));
        Report(span, DiagnosticSeverity.Hint, "KS6024", DirectiveFlags.Message(argument),
            new[] { new KScript.Syntax.QuickFix($"Write {word}", new[] { new TextChange(span, word) }) });
    }

    /// <summary>
    /// The braces the script syntax has always used: <c>@class:active={$a ? 1 : 0}</c>. A braced
    /// value is its content, and an unbraced one is itself.
    /// Only a value that opens and closes and has something between counts: <c>{$a}{$b}</c> opens
    /// with a brace and closes with one, and it is two expressions with text written between
    /// them, not one expression to strip.
    /// </summary>
    static KScript.Syntax.Markup.DecodedText Unbraced(KScript.Syntax.Markup.DecodedText text)
    {
        var value = text.Value;
        var start = 0;
        var end = value.Length;
        while (start < end && char.IsWhiteSpace(value[start])) start++;
        while (end > start && char.IsWhiteSpace(value[end - 1])) end--;
        // The value must hold at least three characters between its outer braces, so "{}" is left
        // as it is. A second brace right after the first also leaves the text whole. For example,
        // "  {$a}  " trims to bounds 2..6 and slices 3..5, giving "$a".
        return end - start >= 3 && value[start] == '{' && value[end - 1] == '}' && value[start + 1] != '{'
            && ClosesAtEnd(value, start, end)
            ? Slice(text, TextSpan.FromBounds(start + 1, end - 1))
            : text;
    }

    /// <summary>True when the brace at <paramref name="start"/> is closed only by the one at <paramref name="end"/> - 1.</summary>
    static bool ClosesAtEnd(string value, int start, int end)
    {
        var depth = 0;
        var quote = '\0';
        for (var i = start; i < end - 1; i++)
        {
            var c = value[i];
            if (quote != '\0') { if (c == '\\') i++; else if (c == quote) quote = '\0'; }
            else if (c is '\'' or '"') quote = c;
            else if (c == '{') depth++;
            else if (c == '}' && --depth == 0) return false;
        }
        return true;
    }

    /// <summary>
    /// A retired attribute, reported with a fix that moves it into <c>@bind</c> or into the
    /// element's only handler shorthand, where that is possible.
    /// </summary>
    void ReportRetired(MarkupElement e, MarkupAttribute attr, string message)
    {
        var value = attr.ValueText?.Trim();
        var start = attr.Span.Start;
        while (start > 0 && source.Text[start - 1] is '\t' or ' ') start--;
        var removal = new TextChange(TextSpan.FromBounds(start, attr.Span.End), string.Empty);

        QuickFix fix = null;
        var bind = attr.Name.Equals("bind-on", StringComparison.OrdinalIgnoreCase) ? e.GetAttribute("bind") : null;
        // The bind fix applies only to bind-on on an element whose bind has a value, and only when
        // bind-on has a non-empty value to carry over.
        if (bind?.Value is not null && !string.IsNullOrEmpty(value))
        {
            // The insertion goes at the end offset of the bind value, mapped to the source.
            fix = new QuickFix("Move into @bind", new[]
            {
                new TextChange(new TextSpan(bind.Value.ToSource(bind.Value.Value.Length), 0), ", on: " + value),
                removal,
            });
        }
        else
        {
            var handlers = e.Attributes
                .Where(a => a.Name.StartsWith("on-", StringComparison.Ordinal) && a.Value is not null && HandlerShorthands.IsShorthand(a.Value.Value))
                .ToList();
            // With zero or several handler shorthands there is no single target, so no fix is
            // offered.
            if (handlers.Count == 1)
            {
                // An empty live-confirm gives no fix. Single quotes are escaped so the message
                // stays one quoted string. Every other retired attribute moves in as ", prevent".
                var added = attr.Name.Equals("live-confirm", StringComparison.OrdinalIgnoreCase)
                    ? (string.IsNullOrEmpty(value) ? null : ", confirm: '" + value.Replace("'", "\\'") + "'")
                    : ", prevent";
                var handler = handlers[0].Value;
                if (added is not null)
                    fix = new QuickFix("Move into the handler", new[]
                    {
                        new TextChange(new TextSpan(handler.ToSource(handler.Value.Length), 0), added),
                        removal,
                    });
            }
        }

        // The report goes on the name span, which is the same place the KS6010 check in
        // CheckSpellings compares against.
        Report(attr.NameSpan, DiagnosticSeverity.Warning, "KS6012", message, fix is null ? null : new[] { fix });
    }

    /// <summary>The part of a decoded text in <paramref name="span"/>, still mapped to its place in the source.</summary>
    static DecodedText Slice(DecodedText text, TextSpan span)
    {
        // The map gets Length + 1 entries so the end offset maps to the source as well. For
        // example, span (2, 3) maps positions 2, 3, 4 and 5.
        return new DecodedText(text.Value.Substring(span.Start, span.Length),
            Enumerable.Range(span.Start, span.Length + 1).Select(i => text.ToSource(i)).ToArray());
    }

    /// <summary>
    /// Old spellings, in element parameters and in expressions, each reported with its fix
    /// where it has one.
    /// </summary>
    void CheckSpellings()
    {
        foreach (var e in result.Markup.DescendantElements())
        foreach (var spelled in OldSpellings.InParameters(e))
            Report(spelled.Span, OldSpellings.Severity(IsCodeFile), spelled.Code, spelled.Message,
                spelled.Fix is null ? null : new QuickFix[] { spelled.Fix });

        // Here the check is per expression, and reported where the expression is. Without this the
        // same word read differently when it was inside ${} than outside it.
        foreach (var region in result.Regions.ToList())
        foreach (var spelled in OldSpellings.InExpression(
            region.Parse is { } parse ? parse.Nodes : region.Template?.Expressions.Select(s => s.Node) ?? Enumerable.Empty<KScript.Syntax.ExprNode>(), region.Source.Value, IsCodeFile))
        {
            if (spelled.Code == "KS6010" && result.Diagnostics.Any(d => d.Code == "KS6012" && d.Span.Start == region.Source.ToSource(spelled.Span.Start))) continue; // already reported on the attribute, one report, not two
            Report(region.Source.ToSource(spelled.Span), OldSpellings.Severity(IsCodeFile), spelled.Code, spelled.Message,
                spelled.Fix is null ? null : new QuickFix[] { new QuickFix(spelled.Fix.Title, spelled.Fix.Changes.Select(c => new TextChange(region.Source.ToSource(c.Span), c.NewText)).ToArray()) });
        }
    }

    /// <summary>
    /// A live attribute outside a <c>&lt;live&gt;</c> block does nothing, so it is reported.
    /// Component HTML and component pages are not checked.
    /// </summary>
    void RequireLive(MarkupElement e, MarkupAttribute attr)
    {
        if (inComponentHtml || IsComponentPage) return;
        // Any live ancestor counts, however deep.
        if (e.Ancestors().Any(a => a.Name == "live")) return;

        Report(attr.NameSpan, DiagnosticSeverity.Warning, "KS3007",
            $"{attr.Name} only works inside a <live> block, e.g. <live id=\"counter\">...</live>.");
    }

    /// <summary>The statements written as an element's only text; an empty <c>&lt;do&gt;</c> is reported.</summary>
    void AnalyzeStatementsContent(MarkupElement e, Scope scope, bool allowMarkup)
    {
        var inner = e.SingleText;
        // A missing or whitespace-only body is not analysed. Only <do> reports it.
        if (inner is null || inner.IsWhitespace)
        {
            // NameSpan, not Span, since the tag may span lines.
            if (e.Name == "do")
                Report(e.NameSpan, DiagnosticSeverity.Hint, "KS2003", "<do> is empty.");
            return;
        }

        // The last argument is true only for <do>.
        AnalyzeStatements(inner.Content, e, null, scope, allowMarkup, e.Name == "do");
    }

    /// <summary>A statement that is nothing but a call to a custom element not shadowed by a local name is read as that element, through <see cref="Syntax.Markup.StatementElements.Read"/>.</summary>
    MarkupElement StatementElementOf(KScript.Syntax.ExprNode node, DecodedText content, Scope scope)
    {
        // Only a bare call whose callee is a plain identifier can be an element.
        if (node is not CallNode { Callee: IdentifierNode name })
            return null;

        var local = content.ToSource(name.Span.Start);
        // A local name of the same name shadows the element, and a name the catalog doesn't know
        // is left as an ordinary call.
        if (scope.Lookup(name.Name, local, true) is not null || catalog.GetElement(name.Name) is null)
            return null;

        return StatementElements.Read(content, node, catalog.GetElement);
    }
}
