using KScript.Runtime;
using System.Linq;

namespace KScript.Mail;

/// <summary>
/// How the mail is sent: config's <c>mail</c> section, with the server's login read from the
/// environment when the section doesn't give it:
/// <code>
/// mail = {
///     "driver"     : "smtp",
///     "host"       : "smtp.example.com",
///     "port"       : 587,
///     "encryption" : "tls",
///     "from"       : { "name": "Acme", "address": "do-not-reply@nortatec.example" },
///     "queue"      : "default"
/// }
/// </code>
/// </summary>
internal sealed class MailSettings
{
    /// <summary>What to do: <c>log</c>, which writes the mail to the log instead of sending it (the default); <c>fake</c>, which keeps it in memory so that a test can check what was sent; or <c>smtp</c>.</summary>
    public string Driver { get; set; } = "log";

    public string Host { get; set; } = "localhost";

    public int Port { get; set; } = 587;

    public string Username { get; set; }

    public string Password { get; set; }

    /// <summary><c>tls</c> or <c>none</c>.</summary>
    public string Encryption { get; set; } = "tls";

    /// <summary>Who the mail is from, when the script doesn't say.</summary>
    public string From { get; set; }

    /// <summary>The queue mail goes on when the script doesn't say.</summary>
    public string Queue { get; set; } = "default";

    public static readonly string[] Drivers = { "smtp", "log", "fake" };

    public static MailSettings For(KScriptHost host, string directory)
    {
        // The environment login is read first, so a username or password in the section overrides
        // it. Without a mail section, the environment values are still used.
        MailSettings mail = new MailSettings
        {
            Username = host.EnvironmentVariable("MAIL_USERNAME"),
            Password = host.EnvironmentVariable("MAIL_PASSWORD"),
        };
        // With no mail section, the defaults stay: the log driver, localhost:587 and tls.
        if (!(Get(ConfigValue.For(host, directory).Values, "mail") is Dictionary<string, object> section))
        {
            return mail;
        }
        string driver = Text(section, "driver");
        if (driver != null)
        {
            // Trimmed and lowercased before the check, so ' SMTP ' passes and is stored as 'smtp',
            // which is the exact text Deliver switches on.
            driver = driver.Trim().ToLowerInvariant();
            if (!Drivers.Contains(driver))
            {
                throw new KScriptException($"config.mail.driver is '{driver}'. Use {string.Join(", ", Drivers)}.", "Config");
            }
            mail.Driver = driver;
        }
        mail.Host = Text(section, "host") ?? mail.Host;
        object port = Get(section, "port");
        if (port != null)
        {
            // The port's text must parse as a whole number from 1 to 65535. Both 587 and '587'
            // pass, and 0 fails.
            if (!int.TryParse(Values.ToStr(port), out int number) || number < 1 || number > 65535)
            {
                throw new KScriptException($"config.mail.port should be a port number, such as 587, not {Values.ToStr(port)}.", "Config");
            }
            mail.Port = number;
        }
        mail.Username = Text(section, "username") ?? mail.Username;
        mail.Password = Text(section, "password") ?? mail.Password;
        string encryption = Text(section, "encryption");
        if (encryption != null)
        {
            encryption = encryption.Trim().ToLowerInvariant();
            if (encryption != "tls" && encryption != "none")
            {
                throw new KScriptException($"config.mail.encryption is '{encryption}'. Use tls or none.", "Config");
            }
            mail.Encryption = encryption;
        }
        mail.From = Get(section, "from") switch
        {
            Dictionary<string, object> address when Text(address, "name") is string name => name + " <" + Text(address, "address") + ">",
            Dictionary<string, object> address => Text(address, "address"),
            object plain => Values.ToStr(plain),
            _ => null,
        };
        mail.Queue = Text(section, "queue") ?? mail.Queue;
        return mail;
    }

    private static object Get(Dictionary<string, object> map, string key)
    {
        // Keys match ignoring case, so "Host" finds host. If both spellings are present, the first
        // in the map wins.
        return map == null ? null : map.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    }

    private static string Text(Dictionary<string, object> map, string key)
    {
        object value = Get(map, key);
        // An empty value counts as not given, so "host": "" keeps localhost.
        return value != null && Values.ToStr(value) is string text && text.Length > 0 ? text : null;
    }
}
