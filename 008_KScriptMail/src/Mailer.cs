using KScript.Runtime;
using KScript.Syntax;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace KScript.Mail;

/// <summary>
/// Turns a built message into MIME and hands it to the server, for the smtp driver; the other drivers
/// don't.
/// </summary>
internal static class Mailer
{
    /// <summary>Puts the built message away by its driver: smtp passes it on, log writes it to the log, fake keeps it for a test.</summary>
    public static void Deliver(Interpreter interpreter, Module module, MailSettings settings, MailMessage message)
    {
        // The driver was already checked against Drivers, so the default here is only reached by
        // log.
        switch (settings.Driver)
        {
            case "smtp":
                Smtp(settings, message);
                return;
            case "fake":
                // Creates the mailer on the first send if the test never started one. Mail sent
                // here is recorded as not queued.
                FakeMailer.Of(interpreter.Host, create: true).Record(message, queued: false);
                return;
            default:
                Log(interpreter, module, message);
                return;
        }
    }

    /// <summary>Writes the mail to the log instead of sending it, so that development records what a script mailed, without needing a mail server.</summary>
    private static void Log(Interpreter interpreter, Module module, MailMessage message)
    {
        Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["to"] = string.Join(", ", message.To),
            ["from"] = message.From,
            ["subject"] = message.Subject,
        };
        if (message.Cc.Count > 0)
        {
            fields["cc"] = string.Join(", ", message.Cc);
        }
        if (message.Bcc.Count > 0)
        {
            fields["bcc"] = string.Join(", ", message.Bcc);
        }
        if (message.Attachments.Count > 0)
        {
            fields["attachments"] = string.Join(", ", message.Attachments.Select(Path.GetFileName));
        }
        // With no text body, the log shows the html reduced to plain text.
        fields["body"] = message.Text ?? MailMessage.PlainText(message.Html);
        new LoggerValue(interpreter, module, "mail").Log(LogLevel.Info, "Mail to " + string.Join(", ", message.To) + ": " + message.Subject, fields);
    }

    private static void Smtp(MailSettings settings, MailMessage message)
    {
        using System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage
        {
            Subject = message.Subject,
            From = Address(message.From, "from"),
        };
        foreach (string to in message.To)
        {
            mail.To.Add(Address(to, "to"));
        }
        foreach (string cc in message.Cc)
        {
            mail.CC.Add(Address(cc, "cc"));
        }
        foreach (string bcc in message.Bcc)
        {
            mail.Bcc.Add(Address(bcc, "bcc"));
        }
        if (message.ReplyTo != null)
        {
            mail.ReplyToList.Add(Address(message.ReplyTo, "reply_to"));
        }

        // The html is the main body, and a plain text view, given or derived, goes before it
        // for clients that don't show html (the last alternative is the preferred one).
        if (message.Html != null)
        {
            string plain = message.Text ?? MailMessage.PlainText(message.Html);
            AlternateView text = AlternateView.CreateAlternateViewFromString(plain, Encoding.UTF8, "text/plain");
            AlternateView html = AlternateView.CreateAlternateViewFromString(message.Html, Encoding.UTF8, "text/html");
            mail.AlternateViews.Add(text);
            mail.AlternateViews.Add(html);
        }
        else
        {
            mail.Body = message.Text ?? string.Empty;
        }

        foreach (string file in message.Attachments)
        {
            // Checked first, so a missing file gives a FileNotFound script error instead of the
            // library's exception.
            if (!File.Exists(file))
            {
                throw new KScriptException($"There is no file to attach at {file}.", "FileNotFound");
            }
            mail.Attachments.Add(new Attachment(file));
        }

        using SmtpClient client = new SmtpClient(settings.Host, settings.Port)
        {
            EnableSsl = settings.Encryption == "tls",
            DeliveryMethod = SmtpDeliveryMethod.Network,
        };
        // A login is sent only when there is a username. A missing password then becomes empty.
        if (!string.IsNullOrEmpty(settings.Username))
        {
            client.Credentials = new NetworkCredential(settings.Username, settings.Password ?? string.Empty);
        }
        try
        {
            client.Send(mail);
        }
        catch (SmtpException e)
        {
            throw new KScriptException($"The mail server at {settings.Host}:{settings.Port} didn't take the message: {e.Message}", "Network", e);
        }
        catch (InvalidOperationException e)
        {
            // The library raises this for a message it can't start sending, such as one with no
            // recipients.
            throw new KScriptException($"The mail couldn't be sent: {e.Message}", "Network", e);
        }
    }

    /// <summary>
    /// Malformed text and null text, such as a message with no from, both become a Validation error
    /// that names the field.
    /// </summary>
    private static MailAddress Address(string text, string field)
    {
        try
        {
            return new MailAddress(text);
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException)
        {
            throw new KScriptException($"{field}: '{text}' isn't an email address.", "Validation");
        }
    }
}
