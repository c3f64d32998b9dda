using System.IO;
using System.Text.Json;
using KScript.Http;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Projects;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Walks a script and works out what it is: what every variable is, where <c>$x</c> and <c>$$x</c> point,
/// which globals and shorthands are used, and what to complain about. One walker for `home.xs` and
/// `home.html.xs` - in a script the markup is just calls, `<=` is `print`, `<var1>` is `var1`.
/// </summary>
public sealed partial class Analyzer
{
    //=======================================================================================================
    // Declaring a function: parameters into scope, a returns shape from the returns of the paths through it.
    //=======================================================================================================

    private void AnalyzeFn(MarkupElement e, Scope outer, bool markupMode)
    {
        var info = catalog.GetElement("fn")!; // every attribute has metadata, so a spelling fix can saunter along
        var fnScope = new Scope(outer, e.Span);

        // A component method - `<fn name="save">` inside a `<type components="card">` - reads the component's state as
        // `$this.x`, bare. The same member closure a shorthand refinement is (LanguageVersion.Experimental): a member closure and nothing more.
        if (e.Parent != null && result.DeclaredTypes.TryGetValue(e.Parent, out var owner) && owner.RefinementBase != null)
        {
            // Only a `<fn>` whose parent was declared as a type with a refinement base gets
            // `$this`.
            DeclareImplicit(fnScope, "this", owner, $"The {owner.Name} this method was called on.", e);
        }

        // A route handler's request access is refined by its <route path> - a plain `$request` keeps the INERT line. Only where the
        // handler's `request` is on offer, so a `*` path and a stray <route> with none (KS3007) fall to the presence shape as before.
        // $ks.http_request is already 'matched' in a .tui - the markup pass overwrites it as the handler steps in.
        var isRouteHandler = IsRouteHandler(e);
        if (isRouteHandler)
        {
            var inherited = outer.Lookup("request", e.Span.Start);
            // Only a built-in `request` is refined, so a user-declared `request` in an outer scope
            // is left as it is.
            if (inherited?.Kind == SymbolKind.BuiltIn)
            {
                // only the variable - the property table keeps the presence shape, for a parameter that tests it.
                fnScope.Declare(BuiltIn("request", RouteRequestFields.Matched), e.Span.Start);
            }
        }

        var paramsAttribute = e.GetAttribute("params");
        if (paramsAttribute?.Value != null)
        {
            var symbols = new List<Symbol>();
            var declared = ParseParameters(paramsAttribute.Value, report: true);
            foreach (var p in declared)
            {
                // A parameter is never used as `name!`, but every call tells the analyzer what it's called with.
                var called = InferredParameterShape(p, e.Span.Start);
                // A shape inferred from calls wins. Failing that, an untyped or `map` `request`
                // with no default on a route handler gets the matched shape, and every other
                // parameter gets its declared shape.
                var shape = called ?? (isRouteHandler && p.Name == "request" && (p.Type is null or "map") && !p.HasDefault
                    // matched-right demand - the <route path> lookup (ADR F016), not the multiple-site override below it
                    ? MatchedRequestParameter(p.Type is not null)
                    : ParameterShape(p, e.Span.Start));
                var symbol = NewVariable(p.Name, p.Span, e, SymbolKind.Parameter, shape);
                symbol.TypeFromCalls = called is not null; // ADR D011 - still my guess, nobody pinned it
                symbol.ParameterType = p.Type; // the declared <fn params> type, for the compile-time & representation (ADR D038)
                fnScope.Declare(symbol, e.Span.Start);
                symbols.Add(symbol);
            }
            // Recorded only when the function has a `params` attribute.
            functionParameters[e] = symbols;

            CheckParameterTypes(e, declared, symbols);
        }

        foreach (var attr in e.Attributes.Where(a => a.Name is not ("params" or "name")))
        {
            if (attr.Value == null) continue;
            var metadata = info.GetAttribute(attr.Name);
            if (metadata != null) AnalyzeAttribute(e, attr, metadata, fnScope);
        }

        CheckIdentifier(e.GetAttribute("name")?.Value);

        // `optional` on a <fn> makes it a method signature. Without one there's nothing optional.
        var optional = e.GetAttribute("optional");
        if (optional?.Value != null && e.GetAttribute("signature") == null)
        {
            Report(optional.Value.SourceSpan, DiagnosticSeverity.Error, "KS3006", $"Only a method signature can be optional.");
        }

        // `returns` is a planned declaration (ADR D032) - don't report it as unknown, and don't mistake it for the observed shape.
        var returns = e.GetAttribute("returns");
        if (returns?.Value is { } returnsValue)
        {
            var declaredShape = returns.ValueText.Trim();
            // `Component` and `ComponentStyle` are taken as they stand and not checked as type
            // text.
            if (declaredShape != "Component" && declaredShape != "ComponentStyle")
            {
                CheckTypeText(returns.ValueText.Trim(),
                    TrimmedSpan(returnsValue), returnsValue.SourceSpan.Start,
                    fnScope);
            }
        }

        // `<fn value="...">` with more content inside is two bodies and no rule for which wins (ADR D022) - say so.
        var hasContent = e.Children.Any(c => c is MarkupElement { Name: not "catch" }
                                                or MarkupText { IsWhitespace: false });
        if (e.GetAttribute("value") != null && hasContent)
        {
            Report(e.NameSpan, DiagnosticSeverity.Error, "KS1004", "<fn> has both a value and a body. Use one.");
        }

        // The <catch> blocks walk in the function's scope; the body goes on top.
        WalkChildren(e.ChildElements.Where(c => c.Name == "catch"), fnScope, markupMode);
        WalkChildren(e.Children.Where(c => c is not (MarkupElement { Name: "catch" })), new Scope(fnScope, e.ContentSpan), markupMode);

        // This runs after both walks so every `return` in the body has been seen.
        RecordReturnShape(e, null);
    }

    private void CheckCallArguments(MarkupElement e)
    {
        var target = e.GetAttributeValue("fn")?.Trim();
        // Looking up at int.MaxValue stands past every declaration, so a function declared further
        // down the file is still found.
        var symbol = target is not null ? result.RootScope.Lookup(target, int.MaxValue) : null;
        // Because `||` binds looser than `&&`, this returns for a missing or non-function symbol,
        // or for a function from another file that declares no parameters.
        if (symbol?.Kind != SymbolKind.Function
            || symbol.SourcePath is not null && symbol.Parameters.Count == 0)
        {
            return;
        }

        var argsAttr = e.GetAttribute("args");
        // A missing or blank `args` counts as zero arguments. Otherwise each top-level expression
        // counts as one, so `args="a, b + 1"` supplies 2.
        var supplied = 0;
        if (argsAttr?.Value is not null && !string.IsNullOrWhiteSpace(argsAttr.ValueText))
        {
            supplied = ExpressionParser.ParseExpressionList(argsAttr.ValueText).Nodes.Count;
        }

        // The `fn` attribute exists here, since a found symbol needs a non-null target.
        CheckFunctionArgumentCount(symbol, supplied, argsAttr is not null ? TrimmedSpan(argsAttr.Value) : TrimmedSpan(e.GetAttribute("fn")!.Value));
    }


    //===================================================================================================
    // ErrorShape - what `$error` is for the module that CAN read one: the except path's, ADR BL-013 D040.
    //===================================================================================================

    private static TypeShape ErrorShape()
    {
        var shape = BaseErrorShape(0);
        var problem = new TypeShape("map");
        foreach (var name in new[] { "path", "field", "message" })
        {
            problem.Fields[name] = new FieldInfo(name, new TypeShape("string"), null, null);
        }
        shape.Fields["problems"] = new FieldInfo("problems",
            new TypeShape("list") { Element = problem }, null,
            "For a Shape error (data that doesn't fit a <type>): each problem's JSON path, field and message.");
        return shape;
    }

    private TypeShape CollectionShape(MarkupElement e)
    {
        var items = e.ChildElements.Where(c => c.Name == "item").ToList();
        // A map only when there is at least one item and every item has a key. No items or any
        // keyless item gives a list.
        if (items.Count > 0 && items.All(i => i.GetAttribute("key") != null))
        {
            var shape = new TypeShape("map");
            foreach (var item in items)
            {
                var key = item.GetAttribute("key")!;
                if (key.Value == null) continue;
                // With duplicate keys, `TryAdd` keeps the first.
                shape.Fields.TryAdd(key.ValueText, new FieldInfo(key.ValueText, TypeShape.Unknown, key.Value.SourceSpan, null));
            }
            return shape;
        }
        return new TypeShape("list");
    }

    //===========================================================================
    // A component - a type with a construct block, pulled into markup as a tag.
    //===========================================================================

    /// <summary>
    /// The component type a capitalised element in a script stands for - a top-level component type of that name - or null.
    /// </summary>
    private MarkupElement? ComponentDrawnBy(MarkupElement e)
    {
        // The length check guards the index. Only capitalised names in a script can be components.
        if (Kind != DocumentKind.Script || e.Name.Length == 0 || !char.IsUpper(e.Name[0])) return null;
        var type = TypeElementNamed(e.Name);
        return type != null && ComponentScript.IsComponentType(type) && !ComponentScript.IsNestedDeclaration(type) ? type : null;
    }

    private string? SurfaceAt(MarkupElement e) => ComponentScript.SurfaceAt(e.Parent, ElementPackageOf);

    private string? ElementPackageOf(string element) => catalog.GetElement(element)?.Package;

    /// <summary>
    /// A component used as a tag: the reference to its type, the surface it is drawn on, the attributes checked against its inputs
    /// (its own state can't be passed in, every required input must be), and its content walked in the component's scope.
    /// </summary>
    private void WalkComponentElement(MarkupElement e, MarkupElement type, Scope scope, Scope inner)
    {
        var symbol = scope.Lookup(e.Name, e.Span.Start);
        if (symbol != null && IsTypeSymbol(symbol))
        {
            result.References.Add(new SymbolReference(symbol, e.NameSpan, false, false));
        }
        else
        {
            ReferenceImportedType(e.Name, e.NameSpan);
        }

        var surface = SurfaceAt(e);
        if (surface != null && !ComponentScript.RenderSurfaces(type, ElementPackageOf).Contains(surface))
        {
            Report(e.NameSpan, DiagnosticSeverity.Error, "KS3006", ComponentScript.NoRenderFor(e.Name, surface));
        }

        var inputs = TemplateContracts.Inputs(type).ToList();
        // State is a field with no value that isn't an input. Its name loses a trailing `?`, so
        // `count?` matches an attribute `count`.
        var state = TypeBody.Fields(type)
            .Where(f => f.GetAttribute("value") == null && !TypeBody.IsInput(f))
            .Select(f => f.GetAttributeValue("name")?.Trim().TrimEnd('?'))
            .ToHashSet(StringComparer.Ordinal);
        var passed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var attr in e.Attributes)
        {
            // Hyphenated attribute names match underscored inputs, e.g. `max-items` passes
            // `max_items`.
            var name = attr.Name.Replace('-', '_');
            // The name is recorded even when it is then reported, so a required-input check never
            // doubles an unknown-name error.
            passed.Add(name);
            if (state.Contains(name))
            {
                Report(attr.NameSpan, DiagnosticSeverity.Error, "KS5007",
                    $"'{attr.Name}' is the component's own state and can't be passed in. Its construct block lists what it takes.");
            }
            else if (name != "id" && inputs.All(i => i.Item1 != name))
            {
                var takes = inputs.Count == 0
                    ? e.Name + " takes nothing."
                    : e.Name + " takes: " + string.Join(", ", inputs.Select(i => i.Item1)) + ".";
                Report(attr.NameSpan, DiagnosticSeverity.Error, "KS5007", $"{e.Name} has no input '{attr.Name}'. {takes}",
                    SuggestFix(attr.NameSpan, name, inputs.Select(i => i.Item1), n => n));
            }

            // Values are still analysed after a name error, so their own mistakes are reported
            // too.
            if (attr.Value != null)
            {
                AnalyzeTemplate(attr.Value, scope, e, attr, false, TextLiterals.None);
            }
        }

        foreach (var (input, required) in inputs)
        {
            if (required && !passed.Contains(input))
            {
                Report(e.NameSpan, DiagnosticSeverity.Error, "KS3005", $"Pass the required '{input}' to {e.Name}.");
            }
        }

        WalkChildren(e.Children, inner, false);
    }

    /// <summary>
    /// Types `$config` from the project's manifests and its config script: every key they set, closed when nothing else can add one.
    /// </summary>
    private void TypeConfig(Symbol config)
    {
        if (result.Path == null || config?.Shape == null) return;
        var projectConfig = ProjectFor(out var projectDir);
        if (projectDir == null) return; // nowhere to look - leave config as the base's ({} from `<fn returns="$this.config">`)
        var options = projectConfig?.ConfigOptions();

        // One file the configure reads closes the book on - that is what its existence means. No script but it,
        // and a script position can read what's there anyway. That LOOK (`$$!config.mode`) is not a read.
        var complete = projectConfig != null && options!.UserFolder == null
                       && !result.Markup.RootElements.SelectMany(Descendants).Any(e => e.Name == "read");

        var merged = new ConfigKey { Keys = new(StringComparer.Ordinal) };
        var manifest = Path.Combine(projectDir, "kscript.json");
        // `kscript.json` is read first and the other `kscript.*.json` follow in ordinal order, so
        // later files lay over earlier ones. For example, a scalar in `kscript.prod.json` beats
        // the same key in `kscript.dev.json`.
        foreach (var file in files.ListFiles(projectDir, "kscript.*.json")
                                  .Where(f => !SamePath(f, manifest))
                                  .OrderBy(f => f, StringComparer.Ordinal)
                                  .Prepend(manifest))
        {
            // `&=` keeps completeness false once any file fails to read or parse.
            complete &= ReadManifest(file, merged);
        }
        // scriptdir/config.<i>
        var scriptConfig = ConfigLoader.ScriptNames.Select(n => Path.Combine(projectDir, n)).FirstOrDefault(files.FileExists);
        // The config script is laid after every manifest, so its keys win. It is skipped when it
        // is the document being analysed.
        if (scriptConfig != null && !SamePath(scriptConfig, result.Path))
        {
            complete &= ReadConfigScript(scriptConfig, merged);
        }

        foreach (var (key, value) in merged.Keys)
        {
            // Keys from the files overwrite any same-named field the base shape already had.
            config.Shape.Fields[key] = new FieldInfo(key, ConfigShape($"$config.{key}", value, complete), null, "A setting from the project's config.");
        }
        if (complete) closedConfig = config.Shape;
    }


    //=============
    // Plumbing.
    //=============

    private static IEnumerable<MarkupElement> Descendants(MarkupElement e) => e.ChildElements.SelectMany(Descendants).Prepend(e);

    /// <summary>
    /// Paths compare case-insensitively on Windows only.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The shape - and so the completion - the config has: every key lined up, written in whatever lays the file holds.
    /// `<fn returns="$this.config">` IS the config - its shape the merged file, open at a nested value neither says a typeless map<>
    /// (ADR D037), closed only when every file there is on hand - a fault the set somewhere is what the checker pays for.
    /// </summary>
    private static TypeShape ConfigShape(string path, ConfigKey key, bool complete)
    {
        // A leaf with no type (JSON null, or a non-literal script value) becomes Unknown.
        if (key.Keys is null)
        {
            return key.Type is null ? TypeShape.Unknown : TypeInference.ShapeOfTypeName(key.Type);
        }
        // A map is closed only when every file was read and neither it nor a merge into it was
        // marked open.
        var shape = new TypeShape("map") { Name = path, Closed = complete && !key.Open };
        foreach (var (name, value) in key.Keys)
        {
            shape.Fields[name] = new FieldInfo(name, ConfigShape($"{path}.{name}", value, complete), null, "A setting from the project's config.");
        }
        return shape;
    }

    /// <summary>
    /// Lays one key over what the earlier files set (ADR D037): two maps merge key by key, anything else takes the later value,
    /// and a map laid over a scalar or the other way round leaves the key open.
    /// </summary>
    private static void Lay(Dictionary<string, ConfigKey> into, string name, ConfigKey key)
    {
        // When both sides are maps, the existing entry is kept and merged into field by field. The
        // incoming key object itself is never stored.
        if (key.Keys is not null && into.TryGetValue(name, out var existing) && existing.Keys is not null)
        {
            existing.Open |= key.Open; // a nested open map forgoes fields (ADR D037)
            foreach (var (field, value) in key.Keys) Lay(existing.Keys, field, value);
        }
        else
        {
            // A map over a scalar or a scalar over a map marks the incoming key open.
            // `ConfigShape` reads `Open` only on a map, so a scalar laid over a map is typed by
            // the scalar alone.
            if (into.TryGetValue(name, out var was) && (was.Keys is null) != (key.Keys is null))
            {
                key.Open = true; // a nested map over a scalar - first half of ADR D037's mixed-lays rule; the second is in `ConfigShape`
            }
            into[name] = key;
        }
    }

    private bool ReadManifest(string file, ConfigKey root)
    {
        // A missing file leaves completeness untouched, but an unreadable or malformed one spoils
        // it.
        if (!files.FileExists(file)) return true;
        var text = files.ReadText(file);
        if (text == null) return false;
        try
        {
            // Trailing commas and comments are accepted, so a hand-edited manifest still parses.
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (!document.RootElement.TryGetProperty("config", out var config)) return true;
            // `"config": null` is accepted as setting nothing. Any other non-object `config` makes
            // the set incomplete.
            if (config.ValueKind != JsonValueKind.Object) return config.ValueKind == JsonValueKind.Null;
            foreach (var property in config.EnumerateObject())
            {
                Lay(root.Keys, property.Name, FromJson(property.Value));
            }
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static ConfigKey FromJson(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => new ConfigKey { Keys = value.EnumerateObject().ToDictionary(p => p.Name, p => FromJson(p.Value), StringComparer.Ordinal) },
        JsonValueKind.Array => new ConfigKey { Type = "list" },
        JsonValueKind.String => new ConfigKey { Type = "string" },
        JsonValueKind.Number => new ConfigKey { Type = "number" },
        JsonValueKind.True or JsonValueKind.False => new ConfigKey { Type = "bool" },
        _ => new ConfigKey(),
    };

    /// <summary>
    /// The config script: the keys of the map its `configure` function returns, each typed from its literal value.
    /// </summary>
    private bool ReadConfigScript(string file, ConfigKey root)
    {
        var text = files.ReadText(file);
        if (text == null) return false;
        var parsed = MarkupParser.Parse(new SourceText(text), DocumentKind.Script, file);
        // A config script without a single map-literal `configure` return makes the config
        // incomplete.
        if (ConfigureReturn(parsed, out _) is not { } map) return false;

        foreach (var entry in map.Entries)
        {
            // Entries without a literal key are skipped.
            if (entry.Key == null) continue;
            Lay(root.Keys, entry.Key, FromExpression(entry.Value));
        }
        return true;
    }
    private static ConfigKey FromExpression(ExprNode value) => value switch
    {
        MapNode map => new ConfigKey
        {
            Keys = map.Entries.Where(e => e.Key != null).GroupBy(e => e.Key!)
                      .ToDictionary(g => g.Key, g => FromExpression(g.Last().Value), StringComparer.Ordinal),
        },
        ListNode => new ConfigKey { Type = "list" },
        LiteralNode { Kind: LiteralKind.String } => new ConfigKey { Type = "string" },
        LiteralNode { Kind: LiteralKind.Number } => new ConfigKey { Type = "number" },
        LiteralNode { Kind: LiteralKind.Bool } => new ConfigKey { Type = "bool" },
        _ => new ConfigKey { Open = true },
    };

    /// <summary>
    /// The configure's return expression - the whole of the markup body's `return` statement with a single map as its value.
    /// `<fn name="configure" returns="map">` does not: the reading applies what the writer runs (ADR D017).
    /// </summary>
    private static MapNode? ConfigureReturn(MarkupDocument markup, out MarkupAttribute? holder)
    {
        holder = null;
        // `configure` is found at top level or one level inside a root element, and no deeper.
        var fn = markup.RootElements.SelectMany(r => r.Name == "fn" ? [r] : r.ChildElements)
                     .FirstOrDefault(e => e.Name == "fn" && e.GetAttributeValue("name")?.Trim() == "configure");
        if (fn == null) return null;
        var returns = Descendants(fn).Where(e => e.Name == "return").ToList();
        // Exactly one `return` with a value, anywhere under the function including nested blocks,
        // is required. Zero or several means the result can't be known.
        if (returns.Count != 1 || returns[0].GetAttribute("value") is not { Value: not null } attr) return null;
        var parsed = ExpressionParser.ParseExpression(attr.ValueText);
        // The holder is set even when the value fails to parse or isn't a map.
        holder = attr;
        return parsed.Success ? parsed.Root as MapNode : null;
    }
}
