using KScript.Runtime;
using System.Net;
using System.Text.RegularExpressions;

namespace KScript.Mail;

/// <summary>
/// A built mail message: its recipients, sender, subject, bodies and attachments, which can be turned
/// into flat fields and back, so that a queued mail can be sent later.
/// </summary>
internal sealed class MailMessage
{
    public List<string> To { get; set; } = new List<string>();

    public List<string> Cc { get; set; } = new List<string>();

    public List<string> Bcc { get; set; } = new List<string>();

    public string From { get; set; }

    public string ReplyTo { get; set; }

    public string Subject { get; set; }

    public string Html { get; set; }

    public string Text { get; set; }

    public List<string> Attachments { get; set; } = new List<string>();

    public string View { get; set; }

    /// <summary>
    /// These lists are new copies, and the attachments are reduced to file names. This is what a
    /// test sees, and it isn't enough to build the mail again.
    /// </summary>
    public Dictionary<string, object> ToMap(bool queued)
    {
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["to"] = To.Cast<object>().ToList(),
            ["cc"] = Cc.Cast<object>().ToList(),
            ["bcc"] = Bcc.Cast<object>().ToList(),
            ["from"] = From,
            ["reply_to"] = ReplyTo,
            ["subject"] = Subject,
            ["html"] = Html,
            ["text"] = Text,
            ["view"] = View,
            ["attachments"] = Attachments.Select(a => (object)Path.GetFileName(a)).ToList(),
            ["is_queued"] = queued,
        };
    }

    /// <summary>
    /// The whole message as flat fields for a queued job: the attachments keep their full paths, so
    /// that the mail can be built again from them.
    /// </summary>
    public Dictionary<string, object> ToFields()
    {
        // Built from ToMap, then the full attachment paths are put back and is_queued is dropped,
        // so FromFields can rebuild the same message.
        Dictionary<string, object> fields = ToMap(queued: true);
        fields["attachments"] = Attachments.Cast<object>().ToList();
        fields.Remove("is_queued");
        return fields;
    }

    public static MailMessage FromFields(Dictionary<string, object> fields)
    {
        // A missing or non-list value gives an empty list, so a job without cc builds a message
        // with no copies instead of failing.
        List<string> Strings(object value)
            => value is List<object> list ? list.Select(Values.ToStr).ToList() : new List<string>();
        return new MailMessage
        {
            To = Strings(fields.GetValueOrDefault("to")),
            Cc = Strings(fields.GetValueOrDefault("cc")),
            Bcc = Strings(fields.GetValueOrDefault("bcc")),
            From = AsString(fields.GetValueOrDefault("from")),
            ReplyTo = AsString(fields.GetValueOrDefault("reply_to")),
            Subject = AsString(fields.GetValueOrDefault("subject")),
            Html = AsString(fields.GetValueOrDefault("html")),
            Text = AsString(fields.GetValueOrDefault("text")),
            View = AsString(fields.GetValueOrDefault("view")),
            Attachments = Strings(fields.GetValueOrDefault("attachments")),
        };
    }

    /// <summary>
    /// The first alternative removes script, style and head together with their contents, up to the
    /// matching closing tag. Every other tag is removed on its own, with its contents kept.
    /// </summary>
    private static readonly Regex Tags = new Regex(@"<(script|style|head)\b.*?</\1>|<[^>]+>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Blocks = new Regex(@"</?(p|div|br|h[1-6]|li|tr|table|ul|ol)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Links = new Regex(@"<a\b[^>]*\bhref\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Three or more newlines, with only whitespace between them, collapse to one blank line. A
    /// single blank line is kept.
    /// </summary>
    private static readonly Regex BlankLines = new Regex(@"\n\s*\n\s*(\n\s*)+", RegexOptions.Compiled);

    /// <summary>
    /// Turns an html body into the text a mail client falls back to: tags out, links kept with their
    /// address, entities back into characters, runs of blank lines into one.
    /// </summary>
    public static string PlainText(string html)
    {
        // Null and empty are returned as given.
        if (string.IsNullOrEmpty(html))
        {
            return html;
        }
        // The order matters. Links go first, before Tags strips the a tag and its href with it:
        // '<a href="/start">Go</a>' becomes 'Go (/start)'. Block tags become newlines before other
        // tags are removed, so paragraphs don't run together.
        string text = Links.Replace(html, m => m.Groups[2].Value.Trim() + " (" + m.Groups[1].Value + ")");
        text = Blocks.Replace(text, "\n");
        text = Tags.Replace(text, string.Empty);
        // Decoded after the tags are gone, so '&lt;b&gt;' stays in the text as '<b>' instead of
        // being stripped as a tag.
        text = WebUtility.HtmlDecode(text);
        // Carriage returns are dropped and each line trimmed, so lines holding only spaces count
        // as blank for BlankLines.
        text = string.Join("\n", text.Replace("\r", string.Empty).Split('\n').Select(l => l.Trim()));
        return BlankLines.Replace(text, "\n\n").Trim();
    }

    internal static string AsString(object value) => value == null ? null : Values.ToStr(value);
}
