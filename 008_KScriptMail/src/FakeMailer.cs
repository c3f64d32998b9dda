/*
 * Keeps one in-memory record of mail per host, stored in the host's shared items, and lets a
 * script list, filter, count and clear it. Of finds that record, or creates it when asked, and
 * Start replaces it. Record stores each message as the map that MailMessage.ToMap builds. Every
 * read takes a snapshot under the messages lock and gives back fresh maps and double counts.
 */
using KScript.Runtime;

namespace KScript.Mail;

/// <summary>
/// Mail sent with the fake driver, in memory: kept, never delivered, so that a test can check what a
/// script sent: send 'welcome', to: user, with: (subject: 'Welcome')
///      expect(Mail.sent.count).to(equal 1)
///      expect(Mail.has_sent(user.email)).to(be_true)
/// Only reachable when the driver says fake.
/// </summary>
public sealed class FakeMailer : IKObject
{
    /// <summary>
    /// Of and Start must use this same key, or a test would read a different mailer from the one
    /// that recorded.
    /// </summary>
    internal const string Key = "KScript.Mail.fake";

    private readonly List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();

    public string TypeName => "fake_mail";

    public string ToText() => $"fake mailer ({messages.Count} sent)";

    internal static FakeMailer Of(KScriptHost host, bool create = false)
    {
        // The lookup and the insert sit under one lock, so two callers that race with create set
        // still end up with a single mailer. An entry under the key that isn't a FakeMailer is
        // overwritten.
        lock (host.Items)
        {
            if (host.Items.TryGetValue(Key, out var existing) && existing is FakeMailer found)
            {
                return found;
            }
            if (!create)
            {
                return null;
            }
            FakeMailer mailer = new FakeMailer();
            host.Items[Key] = mailer;
            return mailer;
        }
    }

    /// <summary>
    /// Starts fresh: a new fake mailer takes the place of any before it, so that <c>Mail.sent</c> holds
    /// only the mail sent from then on.
    /// </summary>
    internal static FakeMailer Start(KScriptHost host)
    {
        // Any caller that still holds the old mailer keeps recording into it, unseen by Mail.sent.
        FakeMailer mailer = new FakeMailer();
        lock (host.Items)
        {
            host.Items[Key] = mailer;
        }
        return mailer;
    }

    internal Dictionary<string, object> Record(MailMessage message, bool queued)
    {
        // Built outside the lock, which guards only the list. The map returned is the stored one,
        // not a copy.
        Dictionary<string, object> sent = message.ToMap(queued);
        lock (messages)
        {
            messages.Add(sent);
        }
        return sent;
    }

    public bool TryGetMember(string name, out object value)
    {
        // Exposes no members, so scripts reach it only through the methods below.
        value = null;
        return false;
    }

    internal static readonly (string Name, string Parameters, string Summary, string Returns)[] Methods =
    {
        ("sent", "to?", "The mail sent so far, queued or not, or only the mail to one address (or user): each a map of to, cc, bcc, from, reply_to, subject, html, text, view, attachments and is_queued.", "list"),
        ("queued", "to?", "The mail that was sent with queue, or only the mail to one address.", "list"),
        ("has_sent", "to", "True when mail went to the address (or user), as to, cc or bcc.", "bool"),
        ("count", string.Empty, "How many messages were sent.", "number"),
        ("count_of", "to", "How many messages went to one address (or user).", "number"),
        ("clear", string.Empty, "Forgets the mail sent so far, and returns how many there were.", "number"),
    };

    public bool TryCallMethod(CallContext call, string name, out object result)
    {
        switch (name)
        {
            case "sent":
                result = Matching(call).Select(Copy).ToList();
                return true;
            case "queued":
                // The pattern test treats a missing or non-bool flag as not queued.
                result = Matching(call).Where(m => m["is_queued"] is bool queued && queued).Select(Copy).ToList();
                return true;
            case "has_sent":
                result = Matching(call).Any();
                return true;
            case "count":
                // An address passed here is refused rather than ignored, so it can't quietly give
                // the total.
                if (call.Count > 0)
                {
                    throw new KScriptException(
                        "->count() takes no arguments. To count the mail to one address, use ->count_of('joan@example.com').",
                        "Argument");
                }
                lock (messages)
                {
                    result = (double)messages.Count;
                }
                return true;
            case "count_of":
                result = (double)Matching(call).Count();
                return true;
            case "clear":
                // Counting and clearing under one lock means a message recorded in between is
                // neither counted and kept nor lost uncounted.
                lock (messages)
                {
                    result = (double)messages.Count;
                    messages.Clear();
                }
                return true;
            default:
                result = null;
                return false;
        }
    }

    private static object Copy(Dictionary<string, object> m) => new Dictionary<string, object>(m, StringComparer.Ordinal);

    /// <summary>The mail sent, narrowed to one address (or to a user, its email): to, cc and bcc count.</summary>
    private List<Dictionary<string, object>> Matching(CallContext call)
    {
        List<Dictionary<string, object>> all;
        lock (messages)
        {
            // A copy is filtered, so the lock isn't held while addresses are parsed.
            all = messages.ToList();
        }
        if (!call.Has(0) || call.Arg(0) == null)
        {
            return all;
        }
        List<string> wanted = Addresses.Of(call.Arg(0), "to").Select(Addresses.Bare).ToList();
        return all.Where(
            m => new[] { "to", "cc", "bcc" }
                .SelectMany(k => m[k] as List<object> ?? new List<object>())
                .Any(a => wanted.Contains(Addresses.Bare(Values.ToStr(a)), StringComparer.OrdinalIgnoreCase))).ToList();
    }
}
