using System.Text;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

public sealed partial class Interpreter
{
    // -----------------------------------------------------------
    // Resolving, checking and parsing – share cached results

    // Finds the definition for an element's name: declared in the script or
    // brought in by a package, a retired element, one owned by a package the
    // script doesn't import, or a component.
    internal ElementDefinition ResolveElement(Module module, MarkupElement e)
    {
        // Only successful lookups are stored. A name that throws is looked up again, and throws
        // again, each time the element is reached.
        if (module.Resolved.TryGetValue(e, out var resolved))
        {
            return resolved;
        }

        // "KScript." is 8 characters, so "KScript.set" becomes "set". This must match BareName.
        var name = e.Name.StartsWith("KScript.", StringComparison.Ordinal) ? e.Name[8..] : e.Name;
        if (module.Elements.TryGetValue(name, out var definition))
        {
            module.Resolved[e] = definition;
            return definition;
        }

        // A renamed or removed element says what to use instead.
        if (Retired.RenamedElement(name) is { } renamed)
        {
            throw Located(new KScriptException(Wording.Prose(renamed.Message(module.ElementHint(name))), "Retired"),
                module, e.NameSpan.Start);
        }
        if (Retired.Elements.TryGetValue(name, out var retiredElement))
        {
            throw Located(new KScriptException(Wording.Prose(retiredElement.Message($"<{name}>")), "Retired"), module,
                e.NameSpan.Start);
        }

        // Part of a package this script doesn't use.
        if (Packages.FindElement(name, module.Packages).FirstOrDefault() is { } other)
        {
            throw Located(new KScriptException(
                $"{module.ElementHint(name)} is part of {other.Name}. Add {module.ImportHint(other.Name)} at the top of the script.",
                "Import"), module, e.NameSpan.Start);
        }

        // May be a component: handled by the shared component element.
        if (ComponentElements.MayBeComponent(module, name))
        {
            return module.Resolved[e] = componentElement ?? (componentElement = new ElementDefinition(ComponentElements.Info,
                ComponentElements.Run, Packages.Get("KScript.Core")));
        }

        // This is reached only when no declared, retired, package-owned or component lookup
        // matched.
        throw Located(new KScriptException(UnknownElement(module, name), "Syntax"), module, e.NameSpan.Start);
    }

    // The message for an element name that isn't known, with a suggestion.
    internal Wording UnknownElement(Module module, string name) =>
        Wording.Of($"Unknown element <{name}>.") + SuggestElement(name, module.Elements.Keys);

    // Checks, without running, that an element parses.
    private void CheckElement(Module module, MarkupElement e, bool isRoot = false)
    {
        // Package roots skip this branch and are resolved and checked like any other element.
        if (isRoot && !module.IsPackageRoot)
        {
            // The implicit root: <kscript> takes no attributes.
            foreach (var old in e.Attributes)
            {
                // The first attribute always throws. A retired one gets its retirement message
                // instead of the generic one.
                if (Retired.Attributes.TryGetValue(old.Name, out var retired))
                {
                    throw Located(new KScriptException(Wording.Prose(retired.Message(old.Name + "=\"...\"")), "Retired"),
                        module, old.NameSpan.Start);
                }
                throw Located(new KScriptException($"<kscript> has no attributes, but this one has {old.Name}=\"...\".",
                    "Syntax"), module, old.NameSpan.Start);
            }
            CheckStatements(module, e);
            return;
        }

        var definition = ResolveElement(module, e);
        var info = definition.Info;
        // An element meant only for served pages is still accepted in a script when it has a
        // handler.
        if ((info.Context & ElementContext.Script) == 0 && definition.Handler is null)
        {
            throw Located(new KScriptException($"<{info.Name}> only works in web pages served by kscript serve, not in scripts.",
                "Syntax"), module, e.NameSpan.Start);
        }
        // Normalising must come first so CheckAttributes sees every argument in its normal form.
        NormaliseArguments(module, e, info);
        CheckAttributes(module, e, info);

        // <catch> must sit directly inside a required element, while others may be anywhere below
        // one. A <return> inside the <catch> of a type or model is also accepted, and an element
        // that holds a function body counts as a holder of <fn>.
        if (info.MustBeInside is { Count: > 0 } required &&
            !(info.Name == "catch" ? e.Parent is not null && required.Contains(BareName(e.Parent.Name))
            : e.Ancestors().Any(a => required.Contains(BareName(a.Name)) ||
                // A <return> in the <catch> of a type or model.
                (info.Name == "return" && a.Name == "catch" && a.Parent?.Name is "type" or "model") ||
                // Inside an element that holds a function body, where <fn> is allowed.
                (required.Contains("fn") && module.Elements.TryGetValue(BareName(a.Name), out var owner) &&
                 owner.Info.IsFunctionBody))))
        {
            throw Located(new KScriptException(ContentRules.MustBeInside(info.Name, required.ToList()), "Syntax"),
                module, e.NameSpan.Start);
        }

        // The element checks its own content.
        if (definition.OwnsContent)
        {
            return;
        }

        // ContentOf is remembered on the element, so reading it here for every kind adds no
        // repeated work.
        var content = ContentOf(module, e);
        switch (info.Content)
        {
            case ContentKind.Statements:
                CheckStatements(module, e);
                break;
            case ContentKind.ElementsOrText:
                // Only children known as elements are checked.
                foreach (var child in e.ChildElements)
                {
                    // Unknown child names are left alone, since they may be plain markup.
                    if (module.Elements.ContainsKey(BareName(child.Name)))
                    {
                        CheckElement(module, child);
                    }
                }
                break;
            case ContentKind.None:
                // Whitespace-only text counts as no content.
                if (e.ChildElements.Any() || (content is not null && content.Value.Trim().Length > 0))
                {
                    // In code the error points at the opening brace when one is found, and
                    // otherwise at the content start.
                    throw Located(new KScriptException(ContentRules.NoContent(info.Name), "Syntax"), module,
                        module.IsCode ? ContentRules.OpeningBrace(module.Source?.Text, e) ?? e.ContentSpan.Start
                            : e.ContentSpan.Start);
                }
                break;
            default:
                // This covers every other kind, Template, Elements and Expression among them. No
                // child element is allowed in any of them.
                var bad = e.ChildElements.FirstOrDefault();
                if (bad is not null)
                {
                    throw Located(new KScriptException($"<{info.Name}> can only hold text, not <{bad.Name}>.", "Syntax"),
                        module, bad.Span.Start);
                }
                if (content is not null)
                {
                    if (info.Content == ContentKind.Template)
                    {
                        // Valid JSON content given with format="json" is taken as it is.
                        var literal = e.GetAttributeValue("format")?.Trim() == "json" && JsonText.IsValid(content.Value);
                        if (!literal)
                        {
                            // Checked with bare references allowed.
                            GetTemplate(module, content, true, true, info.LiteralText,
                                e.ContentSpan.Start < module.Source!.Length && module.Source.Text[e.ContentSpan.Start] == '"');
                        }
                        break;
                    }
                    // Statements, or an expression element whose name is given by its content.
                    if (info.Content == ContentKind.Elements ||
                        (info.Content == ContentKind.Expression && e.GetAttribute("name") is null &&
                         info.GetAttribute("name") is not null))
                    {
                        GetParse(module, content, ParseMode.Statements, check: true);
                    }
                    else if (info.Content == ContentKind.Expression && !string.IsNullOrWhiteSpace(content.Value))
                    {
                        GetParse(module, content, ParseMode.Expression, check: true);
                    }
                }
                break;
        }
    }

    // Brings the element's arguments into their normal form, then reports the
    // first malformed one.
    internal void NormaliseArguments(Module module, MarkupElement e, ElementInfo info)
    {
        // With no attributes there is nothing to normalise or report.
        if (e.Attributes.Count == 0)
        {
            return;
        }
        CodeArguments.Normalise(e, info);
        foreach (var a in e.Attributes)
        {
            // Only the first malformed argument is reported.
            if (a.FormError is { } formError)
            {
                throw Located(new KScriptException(formError, "Syntax"), module, a.Span.Start);
            }
        }
    }

    // The core name an element is registered under: "KScript.set" → "set".
    private static string BareName(string name) =>
        name.StartsWith("KScript.", StringComparison.Ordinal) ? name[8..] : name;

    // Checks each child of an element that holds statements: child elements
    // must fit what the holder takes, and no stray text is allowed.
    private void CheckStatements(Module module, MarkupElement parent)
    {
        // The holder's rules are worked out once and used for every child.
        var steps = ContentRules.StepsHolder(parent, name => module.Elements.TryGetValue(name, out var d) ? d.Info : null);
        foreach (var child in parent.Children)
        {
            if (child is not MarkupElement element)
            {
                if (child is MarkupText text && !text.IsWhitespace)
                {
                    var stray = text.Value.Trim();
                    // Long text is cut for the message: 100 characters of stray text show the
                    // first 40 followed by "…".
                    if (stray.Length > 40)
                    {
                        stray = stray[..40] + "…";
                    }
                    throw Located(new KScriptException($"Text can't go directly inside <{parent.Name}>: '{stray}'. To print it, put it in <echo>.",
                            "Syntax"), module, text.Content.SourceSpan.Start);
                }
                continue;
            }
            // The child is checked first, so its own errors come before a fit error about where it
            // sits.
            CheckElement(module, element);
            // It must still fit what the holder takes.
            if (!ContentRules.Fits(steps, module.Elements.TryGetValue(BareName(element.Name), out var childDefinition)
                    ? childDefinition.Info : null))
            {
                throw Located(new KScriptException(ContentRules.OnlySteps(steps,
                    module.Elements.Values.Select(d => d.Info)), "Syntax"), module, element.Span.Start);
            }
        }
    }

    // Checks an element's attributes: old spellings in code, unknown and retired
    // names, values that can be parsed without running, and required ones.
    private void CheckAttributes(Module module, MarkupElement e, ElementInfo info)
    {
        // A model's options written as attributes in code.
        if (module.IsCode && BareName(info.Name) == "model")
        {
            // Only the first old-style option is pointed at. The message lists all the names
            // needed.
            var (oldAttributes, neededNames) = OldSpellings.ModelOptionLines(e, module.Source!.Text, info.GetAttribute);
            if (oldAttributes is { Count: > 0 })
            {
                throw Located(new KScriptException(
                    OldSpellings.ModelOptionsInBrackets(e.GetAttributeValue("name")?.Trim(), neededNames),
                    "Syntax"), module, oldAttributes[0].NameSpan.Start);
            }
        }

        if (module.IsCode && OldSpellings.InParameters(e).FirstOrDefault() is { } oldParameter)
        {
            throw Located(new KScriptException(oldParameter.Message, "Syntax"), module, oldParameter.Span.Start);
        }
        foreach (var attribute in e.Attributes)
        {
            var argument = info.GetAttribute(attribute.Name);
            // Old spellings are looked for only on attributes the element defines, and only in
            // code.
            if (module.IsCode && argument is not null &&
                OldSpellings.InArgument(e, attribute, argument, module.Source!.Text).FirstOrDefault() is { } oldArgument)
            {
                throw Located(new KScriptException(oldArgument.Message, "Syntax"), module, oldArgument.Span.Start);
            }
            if (argument is null)
            {
                if (Retired.RenamedAttribute(info, attribute.Name) is { } renamedAttribute)
                {
                    throw Located(new KScriptException(Wording.Prose(renamedAttribute.Message(module.ElementHint(info.Name) + ": '" + attribute.Name + "'")),
                        "Retired"), module, attribute.NameSpan.Start);
                }
                // The "on-" exception applies only to ElementsOrText content. Elsewhere such an
                // attribute is unknown.
                if (info.AllowsExtraAttributes || (attribute.Name.StartsWith("on-", StringComparison.Ordinal) &&
                    info.Content == ContentKind.ElementsOrText))
                {
                    // Extra attributes are allowed here, as are on-* handlers on
                    // elements holding elements or text.
                    continue;
                }
                // An attribute retired everywhere says so; anything else gets a suggestion.
                if (Retired.Attributes.TryGetValue(attribute.Name, out var retiredAttribute))
                {
                    throw Located(new KScriptException(Wording.Prose(retiredAttribute.Message(attribute.Name + "=\"...\"")), "Retired"),
                        module, attribute.NameSpan.Start);
                }
                throw Located(new KScriptException(Wording.Of($"<{info.Name}> has no attribute '{attribute.Name}'.") +
                        (Wording)(Spelling.Closest(attribute.Name, info.Attributes.Select(x => x.Name)) is { } closest ? " Did you mean " + closest + "?" : string.Empty) + (Wording)" " +
                        (info.Attributes.Count > 0 ? Wording.Of($"Its attributes are: {string.Join(", ", info.Attributes.Select(x => x.Name))}.") : Wording.Of($"<{info.Name}> has no attributes.")),
                        "Syntax"), module, attribute.NameSpan.Start);
            }
            // An attribute written without a value has nothing to parse.
            if (attribute.Value is null)
            {
                continue;
            }
            switch (argument.Kind)
            {
                case AttributeKind.Expression:
                    // value and default hold text when the element has a type attribute.
                    if (!(attribute.Name is "value" or "default") || e.GetAttribute("type") is null)
                    {
                        GetParse(module, attribute.Value, ParseMode.Expression, check: true);
                    }
                    break;
                case AttributeKind.List:
                    GetParse(module, attribute.Value, ParseMode.List, check: true);
                    break;
                case AttributeKind.Name:
                    // Checked as a template.
                    GetTemplate(module, attribute.Value, bareReferences: true, check: true,
                        quoted: attribute.Quote == '"');
                    break;
                case AttributeKind.Choice:
                    // Values holding braces are left for run time.
                    if (argument.Options.Count > 0 && !argument.Options.Contains(attribute.Value.Value.Trim()) &&
                        !attribute.Value.Value.Contains('{'))
                    {
                        throw Located(new KScriptException($"{attribute.Name}=\"{attribute.Value.Value}\" isn't one of: {string.Join(", ", argument.Options)}.",
                            "Syntax"), module, attribute.Value.SourceSpan.Start);
                    }
                    break;
                case AttributeKind.YesNo:
                    // A value containing '{' is accepted as well.
                    if (Values.ParseBool(attribute.Value.Value) is null && !attribute.Value.Value.Contains('{'))
                    {
                        throw Located(new KScriptException($"{attribute.Name}=\"{attribute.Value.Value}\" should be true or false.",
                            "Syntax"), module, attribute.Value.SourceSpan.Start);
                    }
                    break;
            }
        }

        foreach (var argument in info.Attributes.Where(x => x.Required))
        {
            if (e.GetAttribute(argument.Name) is null)
            {
                // An attribute the element's content can stand in for is satisfied
                // by content that isn't blank.
                if (argument.SatisfiedByContent && ContentOf(module, e) is { } body && body.Value.Trim().Length > 0)
                {
                    continue;
                }
                throw Located(new KScriptException(Wording.Of($"<{info.Name}> needs a {argument.Name} attribute: {Wording.Prose(argument.Description)}") +
                        (info.Example is null ? null : Wording.Of($" For example: {Wording.Snippet(info.Example.Split('\n')[0])}")), "Syntax"),
                    module, e.NameSpan.Start);
            }
        }
    }

    // A value that is code, parsed once per text and checked when first seen.
    internal ParseResult GetParse(Module module, DecodedText text, ParseMode mode, bool check = false)
    {
        ParseResult result;
        // Both the parse result and any old spelling are stored under this lock, once per text.
        lock (module.ParseCache)
        {
            // The key is the text. The mode is used only when the text is first parsed.
            if (!module.ParseCache.TryGetValue(text, out result!))
            {
                result = mode switch
                {
                    ParseMode.List => ExpressionParser.ParseExpressionList(text.Value),
                    ParseMode.Statements => ExpressionParser.ParseStatements(text.Value),
                    _ => ExpressionParser.ParseExpression(text.Value)
                };
                module.ParseCache[text] = result;
                if (module.IsCode && result.Success &&
                    OldSpellings.InExpression(result.Nodes, text.Value, true).FirstOrDefault() is { } old)
                {
                    module.OldSpellingCache[text] = old;
                }
            }
        }
        // This runs on every call, so a cached old spelling is reported each time the text is
        // used, not only on first parse.
        RefuseOldSpelling(module, text);

        // Failures are cached too, so the same first error is rethrown on every later call.
        if (!result.Success)
        {
            var error = result.Errors[0];
            throw Located(new KScriptException(error.Words, "Syntax"), module, text.ToSource(error.Span.Start));
        }
        return result;
    }

    // Reports an old spelling found when the text was parsed, if there was one.
    private void RefuseOldSpelling(Module module, DecodedText text)
    {
        // This exits early, without taking the lock, outside code or when no old spelling was ever
        // recorded.
        if (!module.IsCode || module.OldSpellingCache.Count == 0)
        {
            return;
        }
        OldSpelling? old;
        lock (module.ParseCache)
        {
            if (!module.OldSpellingCache.TryGetValue(text, out old))
            {
                return;
            }
        }
        throw Located(new KScriptException(old.Message, "Syntax"), module, text.ToSource(old.Span.Start));
    }

    // A text with embedded expressions, parsed once per text and checked when
    // first seen.
    internal Template GetTemplate(Module module, DecodedText text, bool bareReferences, bool check = false,
        TextLiterals literals = TextLiterals.None, bool quoted = false)
    {
        Template template;
        lock (module.TemplateCache)
        {
            if (!module.TemplateCache.TryGetValue(text, out template!))
            {
                template = TemplateParser.Parse(text.Value, bareReferences, literals);
                module.TemplateCache[text] = template;
                if (module.IsCode && !template.Errors.Any() &&
                    OldSpellings.InExpression(template.Expressions.Select(s => s.Node), text.Value, true).FirstOrDefault() is { } old)
                {
                    module.OldSpellingCache[text] = old;
                }
            }
        }
        // Old spellings in quoted templates are not cached. They are searched for on every call.
        if (module.IsCode && quoted && OldSpellings.InQuotedTemplate(template, text.Value).FirstOrDefault() is { } oldQuoted)
        {
            throw Located(new KScriptException(oldQuoted.Message, "Syntax"), module, text.ToSource(oldQuoted.Span.Start));
        }
        // Order matters: the quoted old spelling, then the cached old spelling, then the parse
        // error.
        RefuseOldSpelling(module, text);
        if (template.Errors.FirstOrDefault() is { } error)
        {
            throw Located(new KScriptException(error.Words, "Syntax"), module, text.ToSource(error.Span.Start));
        }
        return template;
    }

    // The text content of an element, remembered on the element itself.
    internal DecodedText? ContentOf(Module module, MarkupElement e)
    {
        // NoContent marks an element already known to have no text. "as" turns that marker into
        // null, so a null memo means not yet computed.
        var memo = e.ContentMemo;
        if (memo is not null)
        {
            return memo as DecodedText;
        }
        var content = ContentOfShared(module, e);
        e.ContentMemo = content ?? NoContent;
        return content;
    }

    // The text children of an element as one text, cached per module: a single
    // child as it is, several joined with each character's source offset kept.
    private DecodedText? ContentOfShared(Module module, MarkupElement e)
    {
        lock (module.ContentCache)
        {
            if (module.ContentCache.TryGetValue(e, out var cached))
            {
                return cached;
            }
            var texts = e.Children.OfType<MarkupText>().ToList();
            DecodedText? content = null;
            // With no text children the content is null, and that null is cached as well.
            if (texts.Count == 1)
            {
                content = texts[0].Content;
            }
            else if (texts.Count > 1)
            {
                var value = new StringBuilder();
                var offsets = new List<int>();
                foreach (var text in texts)
                {
                    // There is one source offset per character, so positions inside the joined
                    // text still map into the source.
                    for (var i = 0; i < text.Value.Length; i++)
                    {
                        offsets.Add(text.Content.ToSource(i));
                    }
                    value.Append(text.Value);
                }
                // One extra end offset is added, so offsets has one more entry than the value has
                // characters. For texts "ab" at 10–11 and "c" at 20, the value is "abc" and the
                // offsets are 10, 11, 20 and the end of "c".
                var last = texts[texts.Count - 1];
                offsets.Add(last.Content.ToSource(last.Value.Length));
                content = new DecodedText(value.ToString(), offsets.ToArray());
            }
            module.ContentCache[e] = content;
            return content;
        }
    }

    // An error placed in a module, at the offset it already carries if any.
    public static KScriptException WithLocation(KScriptException ex, Module module) =>
        Located(ex, module, null);

    // Gives an error its file, line and column, unless it has a location already.
    // An offset the error carries wins over the one given here.
    internal static KScriptException Located(KScriptException ex, Module module, int? offset)
    {
        // The file is set even when a location already exists. The module carried by the error
        // wins.
        ex.InFile(ex.OffsetModule ?? module);
        if (ex.HasLocation)
        {
            return ex;
        }
        // An offset the error carries is read in the module it came with, and the offset given
        // here is ignored.
        var where = ex.Offset.HasValue ? ex.OffsetModule ?? module : module;
        var at = ex.Offset.HasValue ? ex.Offset : offset;
        // Without any offset, line, column and file are left unset.
        if (where is not null && at.HasValue)
        {
            var (line, column) = where.PositionOf(at.Value);
            ex.Line = line;
            ex.Column = column;
            ex.File = where.Path ?? where.DisplayName;
        }
        return ex;
    }
}
