/*
 * Registers the mail package: a queued-job handler, the send_mail and fake_mail commands, the fake
 * mailer's methods, and result shapes and examples for documentation. A send call builds and
 * checks a MailMessage from its arguments, then takes one of three paths: an active fake records
 * it, a queued send dispatches its fields as a job, or it is delivered at once. The queued job
 * later rebuilds the message from those fields and delivers it through the same Mailer. Views are
 * located relative to the project's site root and rendered by the page renderer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KScript.Runtime;

namespace KScript.Mail;

/// <summary>
/// The Mail package: `@send_mail` over SMTP, now or on the queue, with HTML, text or a view
/// and the project's `from`.
/// </summary>
public sealed class MailPackage : KScriptPackage
{
    public override string Name => "KScript.Mail";

    public override string Description =>
        "Email: @send_mail over SMTP, to the log or to a fake, now or on a queue, with HTML, text" +
        " or a view, and @fake_mail for tests.";

    /// <summary>The job name of a queued delivery.</summary>
    internal const string SendJob = "SendMail";

    /// <summary>
    /// The positions here match the indexes Send and Build pass to c.Arg: to 0, subject 1, html 2,
    /// text 3, view 4, data 5, cc 6, bcc 7, reply_to 8, from 9, attachments 10, queue 11.
    /// </summary>
    private const string SendParameters =
        "to, subject: string, (html: string | text: string | view: string)?, data?: map," +
        " cc?, bcc?, reply_to?, from?, attachments?: list, queue?: bool";

    protected override void Register(PackageBuilder p)
    {
        // The worker rebuilds the message from the fields Send dispatched. It has no calling
        // module, so settings come from the host's working directory and the module is passed as
        // null.
        Queueing.PackageJobs.Register(Name, SendJob, (interpreter, fields) =>
        {
            Mailer.Deliver(interpreter, null, MailSettings.For(interpreter.Host, interpreter.Host.WorkingDirectory),
                MailMessage.FromFields(fields));
        });

        p.Command("send_mail", SendParameters,
            "Sends an email and returns it as a map. to (and cc and bcc) take an address, a user with an" +
            " email, or a list of them. The body is html, text, or a view from the views folder" +
            " (mail/welcome is views/mail/welcome.html or .md) given data as its variables; HTML mail gets" +
            " a plain-text copy too. from defaults to config.mail.from. attachments are file paths. queue" +
            " sends it from kscript worker instead of now, on config.mail.queue. config.mail.driver picks" +
            " how it is sent: smtp, log (the default) or fake.",
            "map", Send,
            "<do>@send_mail(to: 'joan@example.com', subject: 'Welcome', text: 'Thanks for signing up.')</do>");

        foreach (var (name, parameters, summary, returns) in FakeMailer.Methods)
        {
            // Each fake_mail method is bound to its own name and forwarded to TryCallMethod. A
            // target that isn't a FakeMailer, or a call it refuses, raises a Type error.
            p.Method("fake_mail", name, parameters, summary, returns, (target, call) =>
                target is FakeMailer mailer && mailer.TryCallMethod(call, name, out var result)
                    ? result
                    : throw call.Error($"->{name}() doesn't work on {Values.Describe(target)}.", "Type"));
        }

        p.Command("fake_mail", "",
            "For tests: from now on in this run, mail is kept instead of sent, queued or not." +
            " `$mail->has_sent('joan@example.com')` checks it and `$mail->sent()` lists it.",
            "fake_mail", c => FakeMailer.Start(c.Host),
            "<let name=\"mail\" value=\"@fake_mail()\" />\n" +
            "<do>@send_mail(to: 'joan@example.com', subject: 'Hi', text: 'Hello')</do>\n" +
            "<echo>{ $mail->has_sent('joan@example.com') }</echo>");

        p.ResultShapes(
            ("@send_mail", "{ to: string[], cc: string[], bcc: string[], from: string, reply_to: string," +
                " subject: string, html: string, text: string, view: string, attachments: string[]," +
                " is_queued: bool }"));

        p.Examples(
            ("fake_mail->sent", "<let name=\"mail\" value=\"@fake_mail()\" />\n" +
                "<do>@send_mail(to: 'joan@example.com', subject: 'Hi', text: 'Hello')</do>\n" +
                "<echo>{ $mail->sent('joan@example.com')[0].subject }</echo>"),
            ("fake_mail->queued", "<let name=\"mail\" value=\"@fake_mail()\" />\n" +
                "<do>@send_mail(to: 'joan@example.com', subject: 'Hi', text: 'Hello', queue)</do>\n" +
                "<echo>{ $mail->queued()->count() } queued</echo>"),
            ("fake_mail->has_sent", "<let name=\"mail\" value=\"@fake_mail()\" />\n" +
                "<echo>{ $mail->has_sent('joan@example.com') }</echo>"),
            ("fake_mail->count", "<let name=\"mail\" value=\"@fake_mail()\" />\n" +
                "<echo>{ $mail->count() }</echo>"),
            ("fake_mail->count_of", "<let name=\"mail\" value=\"@fake_mail()\" />\n" +
                "<do>@send_mail(to: ['joan@example.com', 'ada@example.com'], subject: 'Hi', text: 'Hello')</do>\n" +
                "<echo>{ $mail->count_of('ada@example.com') }</echo>"),
            ("fake_mail->clear", "<let name=\"mail\" value=\"@fake_mail()\" />\n" +
                "<echo>{ $mail->clear() }</echo>"));
    }

    private static object? Send(CallContext c)
    {
        // Settings, attachment paths and view lookup all resolve against the calling module's
        // folder, or against the host's working directory when there is no module.
        var directory = c.Module?.Directory ?? c.Host.WorkingDirectory;
        var settings = MailSettings.For(c.Host, directory);
        var message = Build(c, settings, directory);
        var queued = Values.Truthy(c.Arg(11, "queue"));

        // The fake is checked before the queue, so while fake mail is on nothing is dispatched or
        // delivered; the queue flag is only handed to Record.
        if (FakeMailer.Of(c.Host, false) is { } fake) return fake.Record(message, queued);

        if (queued)
        {
            // Only the message fields travel with the job. Settings are read again when the worker
            // runs, and the job goes to the queue named in config.mail.queue.
            Queueing.PackageJobs.Dispatch(c.Interpreter, c.Module, "KScript.Mail", SendJob,
                message.ToFields(), settings.Queue, 3);
            // The flag given to ToMap matches whether the send was queued, so the two branches
            // return different maps.
            return message.ToMap(true);
        }

        Mailer.Deliver(c.Interpreter, c.Module, settings, message);
        return message.ToMap(false);
    }

    private static MailMessage Build(CallContext c, MailSettings settings, string directory)
    {
        // reply_to and from keep only the first address they are given, and from falls back to
        // config.mail.from when absent.
        var message = new MailMessage
        {
            To = Addresses.Of(c.Arg(0, "to"), "to"),
            Subject = c.Arg(1, "subject") is { } subject ? Values.ToStr(subject) : null,
            Cc = Addresses.Of(c.Arg(6, "cc"), "cc"),
            Bcc = Addresses.Of(c.Arg(7, "bcc"), "bcc"),
            ReplyTo = Addresses.Of(c.Arg(8, "reply_to"), "reply_to").FirstOrDefault(),
            From = Addresses.Of(c.Arg(9, "from"), "from").FirstOrDefault() ?? settings.From,
        };

        // Checks run in order: recipients, then subject, then sender, with a missing sender
        // reported as a Config error. The body is checked only after these pass.
        if (message.To.Count == 0) throw c.Error("@send_mail() needs someone to send to: to: 'joan@example.com', a user, or a list of them.", "Argument");
        if (string.IsNullOrWhiteSpace(message.Subject)) throw c.Error("@send_mail() needs a subject.", "Argument");
        if (message.From == null)
            throw c.Error("@send_mail() needs a from: address, or config.mail.from in kscript.json, such as" +
                " \"from\": { \"address\": \"hello@example.com\", \"name\": \"Shop\" }.", "Config");

        var html = c.Arg(2, "html");
        var text = c.Arg(3, "text");
        var view = c.Arg(4, "view");

        if (html == null && text == null && view == null)
            throw c.Error("@send_mail() needs a body: html:, text: or view:.", "Argument");

        // The body fields have a priority: view over html over text. If html and text are both
        // given, html wins and the text is regenerated from it.
        if (view != null)
        {
            message.View = Values.ToStr(view);
            // data is used only when it is a map; any other value renders the view with no
            // variables.
            message.Html = RenderView(c, directory, message.View, c.Arg(5, "data") as Dictionary<string, object?>);
            message.Text = MailMessage.PlainText(message.Html);
        }
        else if (html != null)
        {
            message.Html = Values.ToStr(html);
            message.Text = MailMessage.PlainText(message.Html);
        }
        else
        {
            message.Text = Values.ToStr(text);
        }

        // Only a list is read here; any other attachments value adds nothing.
        if (Values.Unwrap(c.Arg(10, "attachments")) is List<object?> attachments)
        {
            foreach (var raw in attachments.Select(Values.Unwrap))
            {
                // Each entry is either a string path or an object whose path member is set;
                // anything else stops the send.
                var path = raw switch
                {
                    string given => given,
                    IKObject file when file.TryGetMember("path", out var member) && member != null => Values.ToStr(member),
                    _ => throw c.Error($"attachments: are file paths, not {Values.Describe(raw)}.", "Argument"),
                };

                // Relative paths join the module folder, e.g. /app plus files/a.pdf gives
                // /app/files/a.pdf. Path.Combine keeps a rooted path as given. Each file must
                // exist when the message is built.
                path = Path.GetFullPath(Path.Combine(directory ?? ".", path));
                if (!File.Exists(path)) throw c.Error($"attachments: there is no file at {path}.", "FileNotFound");

                message.Attachments.Add(path);
            }
        }

        return message;
    }

    /// <summary>
    /// This order is also the lookup order, so welcome.html is chosen over welcome.md.
    /// </summary>
    private static readonly string[] ViewExtensions = [".html", ".htm", ".md"];

    /// <summary>
    /// Renders views/mail/welcome.html, or .md, with data as its variables.
    /// It's the same Page the website renders; the mailer only says where the file lives.
    /// </summary>
    private static string RenderView(CallContext c, string? directory, string name,
        Dictionary<string, object?>? data)
    {
        // Backslashes become slashes, and surrounding spaces and leading slashes are removed.
        // Empty names and any '..' segment are rejected.
        name = (name ?? "").Replace('\\', '/').Trim().TrimStart('/');
        if (name.Length == 0 || name.Split('/').Any(s => s == ".."))
            throw c.Error($"'{name}' isn't a view name. Views are paths in the views folder, such as mail/welcome.", "Argument");

        // With a project config the site root and views folder come from it; otherwise the module
        // folder and "views" are used.
        var project = Projects.ProjectConfig.FindAndLoad(directory ?? ".");
        var root  = project?.SiteRoot ?? directory ?? ".";
        var views = (project?.Http.Views ?? "views").Trim().Trim('/', '\\');

        // A name already ending in a known extension is tried as is. mail/welcome yields
        // mail/welcome.html, .htm and .md.
        var candidates = (ViewExtensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase))
                ? new[] { name } : ViewExtensions.Select(e => name + e)).ToList();

        // Paths inside the views folder are tried before bare ones. With views "views" this gives
        // views/mail/welcome.html, .htm, .md, then mail/welcome.html, .htm, .md. An empty views
        // setting leaves only the bare names.
        var tried = views.Length > 0
            ? candidates.Select(n => $"{views}/{n}").Concat(candidates) : candidates;

        // The first candidate that exists under the root wins, and its root-relative path is what
        // gets rendered.
        var found = tried.FirstOrDefault(f => File.Exists(Path.Combine(root, f)));

        if (found == null)
            throw c.Error($"There is no mail view '{name}'. Looked for {string.Join(", ", tried)}." +
                          " Make one with kscript make mail.", "FileNotFound");

        // Only the rendered body is kept, and it becomes the message's HTML.
        return Pages.PageRenderer.RenderFile(new Pages.PageContext(root, null), found, null, data).Body;
    }
}
