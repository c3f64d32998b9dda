using KScript.Runtime;
using KScript.Syntax;
using System.Net.Mail;

namespace KScript.Mail;

/// <summary>
/// The addresses a mail message is to, from, with a copy or a reply to: text, or a user (their address
/// is the email they have), or a list of either.
/// </summary>
internal static class Addresses
{
    public static List<string> Of(object value, string field)
    {
        List<string> found = new List<string>();
        Add(Values.Unwrap(value), field, found);
        return found;
    }

    private static void Add(object value, string field, List<string> found)
    {
        switch (value)
        {
            // Null adds nothing, so an absent cc gives an empty list rather than an error.
            case null:
                return;
            case string address:
                foreach (string part in address.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    found.Add(part);
                }
                return;
            case ISemanticText text:
                found.Add(text.Text);
                return;
            case List<object> list:
                foreach (object item in list)
                {
                    Add(Values.Unwrap(item), field, found);
                }
                return;
            // Recurses on the email, so an email that is itself a list or a user is followed.
            case Dictionary<string, object> map when map.TryGetValue("email", out object address) && address != null:
                Add(Values.Unwrap(address), field, found);
                return;
            case IKObject o when o.TryGetMember("email", out object email) && email != null:
                Add(Values.Unwrap(email), field, found);
                return;
            default:
                throw new KScriptException(
                    $"{field}: needs an email address, a user with an email, or a list of them, not {Values.Describe(value)}.",
                    "Argument");
        }
    }

    /// <summary>The address in a copy written with a name: <c>'Joan &lt;joan@example.com&gt;'</c> is its address.</summary>
    public static string Bare(string address)
    {
        if (address == null)
        {
            return null;
        }
        // Uses the last pair of angle brackets. Without a pair, or with '>' before '<', the whole
        // text is returned trimmed.
        int start = address.LastIndexOf('<');
        int end = address.LastIndexOf('>');
        return (start >= 0 && end > start ? address.Substring(start + 1, end - start - 1) : address).Trim();
    }
}
