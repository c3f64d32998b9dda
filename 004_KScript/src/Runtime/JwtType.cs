/*
 * Reads a JSON Web Token without checking its signature. Parse strips an optional Bearer prefix,
 * requires three dot-separated parts, and decodes the first two into maps. These are stored as the
 * header and claims parts of a NativeText. The fields read those stored maps, and expires and
 * is_expired look only at a numeric exp claim, taken as Unix seconds.
 */
using KScript.Metadata;
using System.Text;
using System.Text.Json;

namespace KScript.Runtime;

/// <summary>A JSON Web Token.</summary>
public sealed class JwtType : NativeType
{
    public override string Name => "jwt";
    public override string Description => "A JSON Web Token: three base64url parts. Its claims can be read; its signature isn't checked.";
    public override string Example => "'eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIn0.sig'";
    public override RawText RawText => RawText.Word;
    public override IReadOnlyList<string> StringMethods => NativeTypes.Searchable;
    public override IReadOnlyList<string> Completions => Array.Empty<string>();
    public override Equality Equality => Equality.ByText;
    public override Ordering Ordering => Ordering.None;
    public override Iteration Iteration => Iteration.None;

    protected override void DeclareOperators(NativeOperators o) { }
    protected override void DeclareListMembers(NativeListMembers l) { }

    protected override void DeclareMembers(NativeMembers m)
    {
        m.Field("header", "map", "The token's header: { alg, typ, ... }.",
            (t, _) => Part(t, "header"),
            "<let name=\"x\" type=\"jwt\" value=\"'eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9.eyJzdWIiOiJqb2FuIiwiZXhwIjoxNzAwMDAwMDAwfQ.sig'\" />\n"
            + "<echo>{ $x.header }</echo>");
        m.Field("claims", "map", "The token's claims: { sub, exp, ... }. The signature isn't checked, so don't trust them for sign-in.",
            (t, _) => Part(t, "claims"),
            "<let name=\"x\" type=\"jwt\" value=\"'eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9.eyJzdWIiOiJqb2FuIiwiZXhwIjoxNzAwMDAwMDAwfQ.sig'\" />\n"
            + "<echo>{ $x.claims }</echo>");
        m.Field("expires", "date", "When the token expires (its exp claim), or null if it doesn't say.",
            (t, _) =>
            {
                // exp must have come out of the JSON as a double; a missing or non-numeric exp
                // gives null. The long cast cuts off fractional seconds, and the instant is given
                // in local time.
                var claims = (Dictionary<string, object?>)Part(t, "claims")!;
                return claims.TryGetValue("exp", out var exp) && exp is double seconds
                    ? DateTimeOffset.FromUnixTimeSeconds((long)seconds).LocalDateTime
                    : null;
            },
            "<let name=\"x\" type=\"jwt\" value=\"'eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9.eyJzdWIiOiJqb2FuIiwiZXhwIjoxNzAwMDAwMDAwfQ.sig'\" />\n"
            + "<echo>{ $x.expires }</echo>");
        m.Field("is_expired", "bool", "True when its exp claim is in the past.",
            (t, _) =>
            {
                var claims = (Dictionary<string, object?>)Part(t, "claims")!;
                // The instants are compared in UTC, so the local time zone doesn't matter; a token
                // without a numeric exp is never expired.
                return claims.TryGetValue("exp", out var exp) && exp is double seconds
                    && DateTimeOffset.FromUnixTimeSeconds((long)seconds) < DateTimeOffset.UtcNow;
            },
            "<let name=\"x\" type=\"jwt\" value=\"'eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9.eyJzdWIiOiJqb2FuIiwiZXhwIjoxNzAwMDAwMDAwfQ.sig'\" />\n"
            + "<echo>{ $x.is_expired }</echo>");
    }

    private static object? Part(object? target, string name) => ((NativeText)target!).Part(name);

    public override (object? Value, string? Problem) Parse(string s)
    {
        s = s.Trim();
        // Only the first seven characters, 'Bearer ' in any case, are dropped; trimming again
        // allows extra spaces before the token.
        if (s.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) s = s[7..].Trim();
        var parts = s.Split('.');
        // Exactly three parts are needed, but the third is never decoded, so any text works as a
        // signature, as 'sig' in the Example shows.
        if (parts.Length != 3) return (null, "it needs three parts separated by dots (header.payload.signature)");

        var sections = new List<object?>();
        foreach (var part in parts.Take(2))
        {
            try
            {
                using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Base64Type.Bytes(part)));
                // A header or payload that decodes to JSON but isn't an object, such as a bare 5,
                // is refused, so the fields can treat the claims as a map.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return (null, "its header and payload must be JSON objects");
                sections.Add(Values.FromJson(document.RootElement));
            }
            catch (Exception problem) when (problem is FormatException or JsonException)
            {
                // Bad base64 (FormatException) and bad JSON both end here with the same message.
                return (null, "its header and payload must be base64url JSON");
            }
        }

        // The text kept is the token without any Bearer prefix, and text equality compares that.
        // sections always has two entries here, because any failure returned earlier.
        return (new NativeText("jwt", s, new Dictionary<string, object?>
        {
            ["header"] = sections[0],
            ["claims"] = sections[1],
        }), null);
    }
}
