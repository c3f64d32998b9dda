/*
 * Registers the script's logging surface: the $log variable, the logger's methods and fields, and
 * the <log> and <log_provider> elements. Each logger method is routed through LoggerMethod to
 * LoggerValue.TryCallMethod under its own name, so its behaviour lives in LoggerValue and this
 * file only declares names, signatures and help text. <log> builds a new LoggerValue for each
 * element, with the optional category, and passes the element's source line. <log_provider> works
 * on the host's shared log hub: it clears its providers or calls EnsureConfigured first, gathers
 * the attributes into an options map, resolves fn to a value in scope, and adds the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

public sealed partial class CorePackage : KScriptPackage
{
    /// <summary>
    /// These attributes are copied into the provider options as template text. headers is evaluated
    /// as an expression instead, and fn is resolved by name. batch is both copied here and
    /// evaluated later, and the evaluated value overwrites the text.
    /// </summary>
    private static readonly string[] ProviderOptions =
        { "type", "name", "level", "format", "path", "roll", "stream", "color", "time", "url", "batch" };

    private static void RegisterLogging(PackageBuilder p)
    {
        // $log is a new LoggerValue for the interpreter and module that read it.
        p.Variable("log", "logger", "The script's logger: $log->info('Saved', { id: $id }), $log->named('db')->debug(...). Providers and levels come from $config.logging.",
            (i, m) => new LoggerValue(i, m));
        // Only the first six names in LogLevels.Names get a method of their own. The same six are
        // offered to ->log, ->is_enabled and <log level>, whereas <log_provider level> lists every
        // name.
        foreach (var name in LogLevels.Names.Take(6))
            p.Method("logger", name, "message, fields?", $"Logs a message at {name} level, with an optional map of fields.", "null",
                LoggerMethod(name));
        p.Field("logger", "category", "string", "The logger's category, such as db, or null.", null);
        p.Field("logger", "fields", "map", "The fields the logger adds to everything it logs.", null);
        // ->log, ->with, ->named, ->is_enabled, ->entries and ->flush all go through the same
        // dispatcher, with their own names.
        p.Method("logger", "log", $"level: {WordUnion.Write(LogLevels.Names.Take(6))}, message, fields?", "Logs a message at a level given by name.", "null",
            LoggerMethod("log"));
        p.Method("logger", "with", "fields", "A logger that adds these fields to everything it logs.", "logger",
            LoggerMethod("with"));
        p.Method("logger", "named", "category", "A logger for a category, such as db (inside a named logger, db.queries).", "logger",
            LoggerMethod("named"));
        p.Method("logger", "is_enabled", $"level: {WordUnion.Write(LogLevels.Names.Take(6))}", "True when entries at this level would be written, so costly messages can be skipped.", "bool",
            LoggerMethod("is_enabled"));
        p.Method("logger", "entries", "", "What memory providers kept: a list of { time, level, category, message, fields, script, line }.", "list",
            LoggerMethod("entries"));
        p.Method("logger", "flush", "", "Writes out entries that providers hold back (they are also written when the script ends).", "null",
            LoggerMethod("flush"));

        p.Element(new ElementInfo("log", "Logs its text through $log's providers, at a level. Fields add values such as { user: $id }.",
                ContentKind.Template,
                attributes: new[]
                {
                    new AttributeInfo("level", AttributeKind.Choice, "How serious it is (default info).") { Type = WordUnion.Write(LogLevels.Names.Take(6)) },
                    new AttributeInfo("message", AttributeKind.Template, "The message, instead of the element's text."),
                    new AttributeInfo("category", AttributeKind.Template, "Where it comes from, such as db or payments."),
                    new AttributeInfo("fields", AttributeKind.Expression, "A map of extra values, such as { order: $order.id, total: $total }."),
                })
            { Example = "<let name=\"id\" value=\"42\" />\n<let name=\"customer\" value=\"{ name: 'Joan' }\" />\n<log level=\"warn\" category=\"payments\" fields=\"{ order: $id }\">Card declined for {$customer.name}</log>" },
            run =>
            {
                // message takes priority over the element's text, which is ignored when message is
                // present.
                var text = run.Has("message") ? run.Template("message") : run.Text();
                // The raw attribute text is parsed with the module's hint for log's level
                // attribute. Without a level, the entry is logged at Info.
                var level = run.Has("level") ? LogLevels.Parse(run.Raw("level"), run.Module.ArgumentHint("log", "level")) : LogLevel.Info;
                var fields = run.Has("fields") ? run.Eval("fields") : null;
                // The element's start offset is turned into a line, one is added, and the result
                // goes to Log with the entry.
                var sourceLine = run.Module.Source.GetPosition(run.Element.Span.Start).Line + 1;
                // A fresh logger is built for each <log> element, named by its category when one
                // is given or with a null category otherwise.
                var logger = new LoggerValue(run.Interpreter, run.Module, run.Has("category") ? run.Template("category") : null);
                logger.Log(level, text, fields, sourceLine);
                return null;
            });

        p.Element(new ElementInfo("log_provider", "Adds somewhere for log entries to go: the console, a file, memory (for tests), a function, or a type a package adds (KScript.Net adds http). Usually set in config under logging.providers instead.",
                ContentKind.Empty,
                attributes: new[]
                {
                    new AttributeInfo("type", AttributeKind.Name, "console, file, memory, or a type from an imported package such as http. Leave it out when using fn."),
                    new AttributeInfo("fn", AttributeKind.Script, "A function called with each entry (a map of time, level, category, message, fields, script and line): `@alert` (in XML, fn=\"alert\")."),
                    new AttributeInfo("level", AttributeKind.Choice, "The lowest level this provider writes (default: all that logging lets through).") { Type = WordUnion.Write(LogLevels.Names) },
                    new AttributeInfo("format", AttributeKind.Choice, "text or json (console and file).") { Type = "text|'json'" },
                    new AttributeInfo("path", AttributeKind.Template, "The file to append to (file)."),
                    new AttributeInfo("roll", AttributeKind.Choice, "daily starts a new file each day: app-2026-11-20.log (file).") { Type = "never|daily" },
                    new AttributeInfo("stream", AttributeKind.Choice, "Where console entries go (default stderr).") { Type = "stderr|stdout" },
                    new AttributeInfo("color", AttributeKind.Boolean, "Colour console entries by level (default: when at a terminal)."),
                    new AttributeInfo("time", AttributeKind.Name, "The console's time format, such as HH:mm:ss.fff (default HH:mm:ss). Empty leaves the time out."),
                    new AttributeInfo("url", AttributeKind.Template, "Where entries are sent (http, from KScript.Net)."),
                    new AttributeInfo("headers", AttributeKind.Expression, "A map of request headers (http)."),
                    new AttributeInfo("batch", AttributeKind.Expression, "How many entries to send at once (http, default 20)."),
                    new AttributeInfo("name", AttributeKind.Name, "A name for the provider, used in error messages."),
                    new AttributeInfo("replace", AttributeKind.Boolean, "true removes the providers already set up, including the default console one."),
                })
            { Context = ElementContext.Config,
              Example = "<log_provider type=\"file\" path=\"logs/app.log\" format=\"json\" level=\"debug\" />\n" +
                        "<fn name=\"alert\" params=\"entry: map\"><echo>ALERT: {$entry.message}</echo></fn>\n" +
                        "<log_provider fn=\"alert\" level=\"error\" />" },
            run =>
            {
                var hub = run.Host.Logs;
                // With replace, the existing providers are removed before the new one is added.
                // Otherwise the hub's EnsureConfigured runs first, before Add.
                if (run.Flag("replace"))
                    hub.ClearProviders();
                else
                    hub.EnsureConfigured(run.Interpreter, run.Module);
                // Keys are compared case-insensitively, so the provider sees Path and path as the
                // same option.
                var options = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var key in ProviderOptions)
                    if (run.Has(key)) options[key] = run.Template(key);
                if (run.Has("headers")) options["headers"] = run.Eval("headers");
                if (run.Has("batch")) options["batch"] = run.Eval("batch");
                if (run.Has("fn"))
                {
                    // Surrounding spaces and leading @ or $ are stripped, so "@alert", "$alert"
                    // and "alert" all look up alert in the current scope.
                    var fnName = run.Raw("fn").Trim().TrimStart('@', '$');
                    // An unknown name raises a Name error that shows the fn attribute as written
                    // and how to declare the function.
                    if (!run.Scope.TryGet(fnName, out var fnValue))
                        throw run.Error($"fn=\"{run.Raw("fn")}\": there is no function called {fnName}. Declare it with <fn name=\"{fnName}\" params=\"entry\" ...>.", "fn", "Name");
                    options["fn"] = fnValue;
                }
                // An error from Add that has no offset is raised again through run.Error with the
                // same words and type, so it points at this element. An error that already has an
                // offset passes through unchanged.
                try { hub.Add(options, run.Interpreter, run.Module, run.Module.ElementHint("log_provider")); }
                catch (KScriptException e) when (!e.Offset.HasValue)
                {
                    throw run.Error(e.Words, type: e.Type);
                }
                return null;
            });
    }

    /// <summary>
    /// Builds a handler that casts the target to LoggerValue and calls the named method. When
    /// TryCallMethod reports false, the handler returns null rather than raising an error.
    /// </summary>
    private static MethodHandler LoggerMethod(string name) =>
        (target, c) => ((LoggerValue)target).TryCallMethod(c, name, out var result) ? result : null;
}
