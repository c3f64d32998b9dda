/*
 * PageRuntime runs page scripts on one Interpreter, keeping one Module per page file name and
 * caching the decoded text of each expression, statement block and interpolation. Every call into
 * the interpreter passes through Run, which turns a KScriptException into a PageException whose
 * message carries a location only when the failure lies in another file. A component's type and
 * its non-computed field names are resolved once per resolved path; props, render and style are
 * evaluated again on each render. CSRF and session helpers share one lazily created module that
 * imports KScript.Auth. PageRoute turns a page's relative file name into a URL pattern.
 */
using System.IO;
using KScript.Runtime;
using KScript.Style;
using KScript.Syntax.Markup;

namespace KScript.Pages;
// One interpreter is shared by a page's layouts, components and partials; each .ks.xml file gets
// its own module so same-named functions and blocks can coexist.
// A problem in page content, reported in the page's own terms rather than as an interpreter trace.
public class PageException(string message, Exception inner) : Exception(message, inner), IKScriptError
{
    // Compiler-style "file:line:column" of the element being processed; null when not known.
    public string? Location { get; set; }
    /// <summary>
    /// Has no inner exception, so ToKScriptError always falls through to the generic "Page" report
    /// for it.
    /// </summary>
    public PageException(string message) : this(message, null!) { }

    /// <summary>
    /// Reuses the interpreter's error only when the messages match, which Run produces when the
    /// failure was in the module's own file. Without a Location the inner error is returned as is.
    /// Otherwise a copy is placed at Location and keeps the inner type, Declared value and Fields.
    /// A prefixed message from another file does not match, so it is reported with type "Page".
    /// </summary>
    public KScriptException ToKScriptError()
    {
        // The inner exception already carries the expression location.
        if (InnerException is KScriptException inner && inner.Message == Message)
        {
            if (Location == null)
            {
                return inner;
            }
            var located = ErrorReport.At(Message, inner.Type, Location, this);
            located.Declared = inner.Declared;
            foreach (var field in inner.Fields)
            {
                located.Fields[field.Key] = field.Value;
            }
            return located;
        }
        return ErrorReport.At(Message, "Page", Location, this);
    }
}

internal sealed class PageRuntime
{
    /// <summary>
    /// Key under which the PageContext is stored in the host's Items.
    /// </summary>
    internal const string ContextKey = "KScript.Web.Page";

    /// <summary>
    /// Keyed by the file string given to ModuleFor, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Module> modules = new(StringComparer.Ordinal);
    /// <summary>
    /// Created on first use by the CSRF or session helpers and then reused.
    /// </summary>
    private Module? authModule;
    /// <summary>
    /// Plain-text cache, used only for modules that have no PageParses, keyed by module, mode and
    /// source text.
    /// </summary>
    private readonly Dictionary<(Module, int, string), DecodedText> texts = [];
    /// <summary>
    /// Compared by reference, so two distinct modules never share parsed text.
    /// </summary>
    private readonly Dictionary<Module, PageParses> parses = new(ReferenceEqualityComparer.Instance);
    // Declaration for each component path. Values and methods remain request-specific.
    private readonly Dictionary<string, (RecordType Type, IReadOnlySet<string> LiveFields)>
        components = new(StringComparer.Ordinal);

    public PageRuntime(PageContext ctx)
    {
        // Script output goes to TextWriter.Null and is discarded. File access is rooted at the
        // site folder and writes are turned off.
        var host = new KScriptHost(TextWriter.Null, Console.Error, null, false)
        {
            WorkingDirectory = ctx.SiteRoot,
            FileRoot = ctx.SiteRoot,
            FileRootName = "the site folder",
            CanWriteFiles = false
        };
        foreach (var item in ctx.HostItems)
        {
            host.Items[item.Key] = item.Value;
        }
        // Set after the HostItems copy, so it replaces any host item stored under the same key.
        host.Items[ContextKey] = ctx;
        if (ctx.Request != null)
        {
            host.Items["KScript.I18n.Request"] = ctx.Request;
        }
        ctx.StartupConfig?.CopyTo(host);
        // Step limit comes from the context, call depth is capped at 200, and cancellation follows
        // the request deadline or the live action stream.
        Interpreter = new Interpreter(host, options: new InterpreterOptions
        {
            MaxSteps = ctx.MaxSteps,
            MaxCallDepth = 200,
            Cancellation = RequestDeadline.TokenOr(LiveActionStream.Cancellation(ctx.Request)),
            Scripts = Runtime.Dependencies.ScriptCache.Server, ShortLived = true
        });
    }

    public Interpreter Interpreter { get; }

    internal string CsrfToken()
    {
        // The auth module has no path, so its text goes through the plain cache in Text.
        authModule ??= Interpreter.CreateModule(null, ["KScript.Auth"]);
        return (string)Evaluate("@csrf_token()", authModule.Globals, authModule);
    }

    internal bool TryGetSessionState(string key, out object? value)
    {
        authModule ??= Interpreter.CreateModule(null, ["KScript.Auth"]);
        // A child scope keeps $key from being declared in the shared auth module's globals.
        var scope = authModule.Globals.Child();
        // Session keys are namespaced: key "count" is stored as "kscript.live.count".
        scope.Declare("key", "kscript.live." + key, false);
        // Checking has() first tells a missing key apart from a stored null.
        if (!Values.Truthy(Evaluate("$session->has($key)", scope, authModule)))
        {
            value = null;
            return false;
        }
        value = Evaluate("$session->get($key)", scope, authModule);
        return true;
    }

    internal void SetSessionState(string key, object? value)
    {
        authModule ??= Interpreter.CreateModule(null, ["KScript.Auth"]);
        var scope = authModule.Globals.Child();
        scope.Declare("key", "kscript.live." + key, false);
        scope.Declare("value", value, false);
        Evaluate("$session->set($key, $value)", scope, authModule);
    }

    /// <summary>
    /// The first call for a file creates the module with the default packages. Later calls return
    /// that module and ignore fullPath. Modules with a path get shared PageParses, which Text then
    /// uses.
    /// </summary>
    public Module ModuleFor(string file, string? fullPath)
    {
        if (!modules.TryGetValue(file, out var module))
        {
            module = Interpreter.CreateModule(fullPath, [.. PageElementNames.DefaultPackages]);
            modules[file] = module;
            if (module.Path != null)
            {
                var page = PageParses.For(module.Path);
                page.Share(module);
                parses[module] = page;
            }
        }
        return module;
    }

    public void Import(Module module, PageElement import, Scope scope, PageContext ctx,
        string file)
    {
        // Attributes are read before Run, and package takes precedence over path when both are
        // present.
        var package = import.Attr("package");
        var src = import.Attr("path");
        var alias = import.Attr("as")?.Trim();
        Run(module, () =>
        {
            if (package != null)
            {
                Interpreter.ImportPackage(module, package.Trim(), alias);
            }
            else if (src != null)
            {
                // A relative path is joined to the importing file's folder: "blog/post.ks.xml"
                // with "lib/text.ks.xml" gives "blog/lib/text.ks.xml". A path starting with "/" is
                // kept unchanged. Either form is then resolved against the site.
                var folder = Path.GetDirectoryName(file.Replace('\\', '/')) ?? string.Empty;
                var devSrc = src.StartsWith("/", StringComparison.Ordinal)
                    ? src : Path.Combine(folder, src).Replace('\\', '/');
                Interpreter.ImportScript(module, ctx.ResolveSitePath(devSrc, "<import path>"),
                    scope, alias, import.Attr("names"));
            }
            else
            {
                // The older src attribute gets its own message instead of the generic one.
                throw new PageException(import.HasAttr("src")
                    ? "<import src> was renamed: write <import path=\"lib/text.ks.xml\" />."
                    : "<import> needs a package or path, e.g. <import package=\"KScript.Math\" as=\"math\" /> or <import path=\"lib/text.ks.xml\" />.");
            }
            return null;
        });
    }

    public void ImportCompanion(Module module, string fullPath, Scope scope) =>
        Run(module, () =>
        {
            Interpreter.ImportScript(module, fullPath, scope);
            return null;
        });

    public object? Call(ICallable function, object? argument, Scope scope, Module module) =>
        Run(module, () => Interpreter.Call(function, [argument], null, scope, module));

    /// <summary>
    /// Only the first render of a resolved path loads the component module, finds the type for the
    /// tag, imports that type name into the page's globals and caches the type with its live
    /// fields. Every call maps props onto a new record and requires an own render method that
    /// returns a ComponentTemplate. An optional style method yields CSS through css.
    /// </summary>
    internal ComponentTemplate RenderComponent(PageContext ctx, string path, string tag,
        Dictionary<string, object?>? props, out IReadOnlySet<string> liveFields,
        out string? css)
    {
        var full = ctx.ResolveSitePath(path, "component");
        var page = ModuleFor(path, full);
        string? stylesheet = null;
        var template = (ComponentTemplate)Run(page, () =>
        {
            if (!components.TryGetValue(full, out var definition))
            {
                // Reuses a module the interpreter already loaded from the same path before loading
                // it again.
                var module = Interpreter.LoadedModules.FirstOrDefault(item => item.Path == full)
                    ?? Interpreter.Load(full);
                var decl = ComponentScript.FindType(module.Document!, tag)
                    ?? throw new PageException(path + " needs a type matching <" + tag + "> that extends Component.");
                var name = decl.GetAttributeValue("name")!;
                Interpreter.ImportScript(page, full, page.Globals, null, name);
                foreach (var packageName in PageElementNames.DefaultPackages)
                {
                    Interpreter.ImportPackage(module, packageName);
                }
                if (page.Globals.TryGet(name, out var value) && value is RecordType type)
                {
                    // Live fields are the non-computed fields only.
                    var fields = type.Fields.Where(f => !f.Computed)
                        .Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
                    components[full] = (type, fields);
                    definition = (type, fields);
                }
                else
                {
                    throw new PageException(path + " must export the component type " + name + ".");
                }
            }

            var mapper = new ShapeMapper(Interpreter, definition.Type.Closure,
                    definition.Type.Module, true);
            // Fields absent from props get InitialState values. Mapping problems are collected and
            // then thrown together by ThrowIfAny.
            var record = mapper
                .MapRecord(props, definition.Type, "$", 0,
                    field => InitialState(definition.Type, field));
            mapper.ThrowIfAny(definition.Type.Name, TypeRef.Of(definition.Type, 0));
            var scope = page.Globals.Child();
            scope.Declare("component", record, false);
            // OwnMethods is checked, so a render method the type does not declare itself is
            // refused.
            if (!definition.Type.OwnMethods.ContainsKey("render"))
            {
                throw new PageException(ComponentScript.NoRenderFor(definition.Type.Name, "page"));
            }
            var rendered = Interpreter.EvaluateText(Text(page, 0,
                    "$component->render()"), scope, page) as
                ComponentTemplate;
            if (rendered == null)
            {
                throw new PageException(definition.Type.Name + "->render() must return a Component.");
            }
            if (definition.Type.OwnMethods.ContainsKey("style"))
            {
                var style = (ComponentStyle)Interpreter.EvaluateText(Text(page, 0,
                    "$component->style()"), scope, page);
                // CSS is used verbatim. Other languages are compiled with a ".ks.css" path beside
                // the style's module, under the same site-folder, no-write host limits.
                stylesheet = style.Language == "css"
                    ? style.Text
                    : Stylesheets.CompileText(style.Text,
                        Path.ChangeExtension(style.Module.Path, ".ks.css"),
                        record, host =>
                        {
                            host.FileRoot = ctx.SiteRoot;
                            host.FileRootName = "the site folder";
                            host.CanWriteFiles = false;
                            ctx.StartupConfig?.CopyTo(host);
                        });
                // A closing style tag inside the text would end an enclosing HTML style element
                // early, so it is refused.
                if (stylesheet.Contains("</style", StringComparison.OrdinalIgnoreCase))
                {
                    throw new PageException(definition.Type.Name + "->style() contains a closing HTML style tag.");
                }
            }
            return rendered;
        });
        // Read after Run because the cache entry exists only once the first render has stored it.
        liveFields = components[full].LiveFields;
        css = stylesheet;
        return template;
    }

    /// <summary>
    /// FieldInitializer gives a factory for the field type, or null. Null means there is no
    /// implicit value, so the prop, a default or optionality is demanded.
    /// </summary>
    private static object? InitialState(RecordType owner, KScript.Runtime.FieldDefinition field)
    {
        return (TemplateContract.FieldInitializer(field.Type)
            ?? throw new PageException(
                "Component field " + owner.Name + "." + field.Name + " needs an initial value for " + field.Type + ". " +
                "Supply it as a prop, give it a default or make the field optional.")).Invoke();
    }

    /// <summary>
    /// Mode 0 marks a single expression. The mode is part of the cache key so the same text parsed
    /// in different ways is kept apart.
    /// </summary>
    public object? Evaluate(string expression, Scope scope, Module module) =>
        Run(module, () => Interpreter.EvaluateText(Text(module, 0, expression), scope, module));

    /// <summary>
    /// Mode 1 parses a comma-separated list of expressions.
    /// </summary>
    public List<object?> EvaluateList(string expressions, Scope scope, Module module) =>
        (List<object?>)Run(module, () => Interpreter.EvaluateList(Text(module, 1, expressions), scope, module));

    /// <summary>
    /// Mode 2 parses statements. Handlers share this mode.
    /// </summary>
    public void Execute(string statements, Scope scope, Module module, bool declare = false) =>
        Run(module, () =>
        {
            Interpreter.ExecuteStatements(Text(module, 2, statements), scope, module, declare);
            return null;
        });

    public void RunHandler(string handler, Scope scope, Module module) =>
        Run(module, () =>
        {
            Interpreter.RunHandler(Text(module, 2, handler), scope, module);
            return null;
        });

    /// <summary>
    /// Mode 3 parses text with embedded expressions. The escape function is applied to the
    /// interpolated values.
    /// </summary>
    public string Interpolate(string text, Scope scope, Module module, Func<string, string> escape) =>
        (string)Run(module, () => Interpreter.Interpolate(Text(module, 3, text), scope, module, false, escape))!;

    public object? Combine(object? current, string op, object? value, Module module) =>
        Run(module, () => Interpreter.Combine(current, op, value));

    /// <summary>
    /// Prefers the page's PageParses, found by module path and cached in parses. Modules without a
    /// path fall back to plain DecodedText memoized per module, mode and value.
    /// </summary>
    private DecodedText Text(Module module, int mode, string value)
    {
        if (!parses.TryGetValue(module, out var page) && module.Path != null)
        {
            page = PageParses.For(module.Path);
            parses[module] = page;
        }
        if (page != null)
        {
            return page.Text(mode, value);
        }
        if (!texts.TryGetValue((module, mode, value), out var decoded))
        {
            decoded = DecodedText.Plain(value, 0);
            texts[(module, mode, value)] = decoded;
        }
        return decoded;
    }

    private static object? Run(Module module, Func<object?> action)
    {
        try
        {
            return action();
        }
        catch (KScriptException exception)
        {
            // The error is located relative to the module. Its message gets located.Location as a
            // prefix only when the file differs from module.Path, or from DisplayName for pathless
            // modules.
            var located = Interpreter.WithLocation(exception, module);
            throw new PageException(located.File == null ||
                string.Equals(located.File, module.Path ?? module.DisplayName, StringComparison.Ordinal)
                    ? located.Message
                    : located.Location + ": " + located.Message, located);
        }
    }
}

public static class PageEvaluator
{
    /// <summary>
    /// All ad-hoc expressions share one pathless module registered as "expression", so they share
    /// its globals and the plain text cache.
    /// </summary>
    public static object? Evaluate(string expression, Scope scope, PageContext ctx)
    {
        var runtime = ctx.Runtime;
        return runtime.Evaluate(expression, scope, runtime.ModuleFor("expression", null));
    }
}

// Routing helpers.
public sealed class PageRoute
{
    public PageRoute.RouteKind Kind { get; init; }
    public string? File { get; init; }
    public Dictionary<string, object?> Params { get; init; } = [];
    /// <summary>
    /// Only the last extension is removed. For example, "blog/[id].html" gives "/blog/{id}",
    /// "docs/index.html" gives "/docs" and "index.html" gives "/". A null File returns null despite
    /// the non-nullable type.
    /// </summary>
    public string Path
    {
        get
        {
            if (File == null)
            {
                return null!;
            }
            var p = File[..^System.IO.Path.GetExtension(File).Length];
            if (p == "index")
            {
                return "/";
            }
            if (p.EndsWith("/index", StringComparison.Ordinal))
            {
                p = p[..^"/index".Length];
            }
            // A bracketed segment longer than two characters becomes a route parameter. Any other
            // segment, including "[]", is percent-escaped, so "a b" becomes "a%20b".
            return "/" + string.Join("/", p.Split('/')
                .Select(part => part.Length > 2 && part[0] == '[' && part[^1] == ']'
                    ? "{" + part[1..^1] + "}"
                    : Uri.EscapeDataString(part)));
        }
    }

    public string? Locale { get; init; }
    public string? Folder { get; init; }

    public enum RouteKind { Page, Static, NotFound, Stylesheet }
}
