using System.Security.Cryptography;
using System.Text;
using BCrypt.Net;
using Konscious.Security.Cryptography;
using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// The value of a password. A password is not text: it is never compared
/// as text, it is turned into a hash with ->hash() and that hash is what
/// gets stored and checked with ->verify().
/// </summary>
public sealed class PasswordValue : IKObject
{
    /// <summary>
    /// ToText and ToString both return this mask, so printing a password shows eight asterisks and
    /// never any of the cleartext.
    /// </summary>
    public const string Mask = "********";

    /// <summary>
    /// TryCreate rejects anything longer. The length is counted in UTF-16 chars, not bytes.
    /// </summary>
    public const int MaxLength = 1024;

    /// <summary>
    /// The hashing algorithm, when the declaration asks for one legacy
    /// systems have to keep matching (options { algorithm: "bcrypt" }).
    /// Null for an ordinary password, which hashes with argon2id.
    /// </summary>
    public string Algorithm { get; }

    // The cost the defaults mean:
    //   argon2id: m=19456 KiB, t=2, p=1 (the OWASP minimum; exact cost
    //             values are readable from the stored hash, so this can
    //             change later without stranding anyone)
    //   bcrypt:   12
    internal const int ArgonMemory = 19456, ArgonPasses = 2, ArgonLanes = 1;
    internal const int BcryptCost = 12;
    private const int SaltBytes = 16, HashBytes = 32;

    private readonly string secret;

    private PasswordValue(string secret, string algorithm = null)
    {
        this.secret = secret;
        Algorithm = algorithm;
    }

    /// <summary>This password read with a legacy hashing algorithm.</summary>
    internal PasswordValue WithAlgorithm(string algorithm)
    {
        return new PasswordValue(secret, algorithm);
    }

    /// <summary>Where a password declaration asks for a legacy algorithm to hash with.</summary>
    public static string ProjectAlgorithm(Module module)
    {
        // The == true turns the null from ?. into false, so a module with no password defaults, or
        // no algorithm option, gives null (argon2id).
        return TypeDefaults.For(module, "password")?.Options.TryGetValue("algorithm", out var given) == true
            ? Values.ToStr(given) : null;
    }

    public string TypeName => "password";

    /// <summary>
    /// The cleartext. Internal on purpose: the only way out of this type
    /// is ->hash(), so a password can never be printed or concatenated.
    /// </summary>
    internal string Secret => secret;

    /// <summary>
    /// An empty password is refused like an overlong one. reason is null exactly when this returns
    /// true.
    /// </summary>
    public static bool TryCreate(string text, out PasswordValue password, out string reason)
    {
        password = null;
        reason = text.Length == 0 ? "is empty"
               : text.Length > MaxLength ? $"is longer than {MaxLength} characters" : null;
        if (reason != null)
        {
            return false;
        }
        password = new PasswordValue(text);
        return true;
    }

    /// <summary>
    /// A password exposes no members, so member access can never reach the secret.
    /// </summary>
    public bool TryGetMember(string name, out object value)
    {
        value = null;
        return false;
    }

    public bool TryCallMethod(CallContext call, string name, out object result)
    {
        result = null;
        return false;
    }

    public string ToText() => Mask;

    public override string ToString() => Mask;

    public static KScriptException CompareError() => new(
        "Passwords can't be compared with operators. Use $password->verify($hash) to check one against a stored hash.",
        "Type", null);

    /// <summary>
    /// Null means argon2id, and the name is trimmed and lower-cased. A fresh salt per call means
    /// the same password hashes differently every time.
    /// </summary>
    public string Hash(string algorithm)
    {
        var given = (algorithm ?? "argon2id").Trim().ToLowerInvariant();
        switch (given)
        {
            case "argon2id":
            {
                var salt = RandomNumberGenerator.GetBytes(SaltBytes);
                var hash = Argon2(secret, salt, ArgonMemory, ArgonPasses, ArgonLanes, HashBytes);
                // The salt and hash are unpadded base64: 16 salt bytes become 22 chars and 32 hash
                // bytes become 43.
                return $"$argon2id$v=19$m={ArgonMemory},t={ArgonPasses},p={ArgonLanes}${B64(salt)}${B64(hash)}";
            }
            case "bcrypt":
                // bcrypt stops reading at 72 bytes, so a longer password
                // would silently hash as the first 72: the same result as
                // a wrong password being accepted, without the wrong password.
                if (Encoding.UTF8.GetByteCount(secret) > 72)
                {
                    throw new KScriptException(
                        "bcrypt only uses the first 72 bytes of a password, so this one can't be hashed with it. Use the default, argon2id.",
                        "Value");
                }
                // Cost 12 means 2^12 rounds. enhancedEntropy must stay false here and in Verify
                // and match, or these hashes would never verify.
                return BCrypt.Net.BCrypt.HashPassword(secret, BcryptCost, enhancedEntropy: false);
            default:
                throw new KScriptException(
                    $"'{algorithm}' isn't a password hashing algorithm. Use argon2id (the default) or bcrypt.",
                    "Value");
        }
    }

    /// <summary>
    /// The costs are read from the stored hash rather than from the constants, so hashes made with
    /// older costs still verify. A null hash is treated as empty and ends in the error.
    /// </summary>
    public bool Verify(string stored)
    {
        var hash = (stored ?? string.Empty).Trim();
        if (TryParseArgon(hash, out var memory, out var passes, out var lanes, out var salt, out var target))
        {
            var got = Argon2(secret, salt, memory, passes, lanes, target.Length);
            // Fixed-time comparison, so the time taken doesn't reveal how many leading bytes
            // matched.
            return CryptographicOperations.FixedTimeEquals(got, target);
        }
        if (IsBcrypt(hash))
        {
            // A malformed bcrypt string falls through to the same error as text that isn't a hash
            // at all.
            try { return BCrypt.Net.BCrypt.Verify(secret, hash, enhancedEntropy: false); }
            catch (Exception ex) when (ex is SaltParseException or FormatException) { /* not a real hash */ }
        }
        throw new KScriptException(
            "->verify() needs a hash made by ->hash() (it starts with $argon2id$ or $2b$), but got something else.",
            "Value");
    }

    /// <summary>
    /// algorithm is compared exactly (not trimmed or lower-cased like Hash's), and anything but
    /// "bcrypt" means argon2id. Only a lower cost triggers a rehash, never a higher one.
    /// </summary>
    public static bool NeedsRehash(string stored, string algorithm = "argon2id")
    {
        var hash = (stored ?? string.Empty).Trim();
        if (TryParseArgon(hash, out var memory, out var passes, out var lanes, out _, out var target))
        {
            // A hash from another algorithm always wants re-hashing.
            return algorithm == "bcrypt" || memory < ArgonMemory || passes < ArgonPasses || lanes < ArgonLanes || target.Length < HashBytes;
        }
        // The cost is chars 4-5, as in "$2b$12$..." giving 12. IsBcrypt's length check of 60 keeps
        // that slice in range.
        if (IsBcrypt(hash) && int.TryParse(hash.AsSpan(4, 2), out var cost))
        {
            return algorithm != "bcrypt" || cost < BcryptCost;
        }
        throw new KScriptException(
            "->needs_rehash() needs a hash made by ->hash() (it starts with $argon2id$ or $2b$), but got something else.",
            "Value");
    }

    /// <summary>
    /// 60 = "$2b$" (4) + cost (2) + "$" (1) + salt (22) + hash (31).
    /// </summary>
    private static bool IsBcrypt(string hash)
    {
        return hash.Length == 60 &&
               (hash.StartsWith("$2a$", StringComparison.Ordinal) || hash.StartsWith("$2b$", StringComparison.Ordinal) || hash.StartsWith("$2y$", StringComparison.Ordinal));
    }

    private static byte[] Argon2(string password, byte[] salt, int memory, int passes, int lanes, int length)
    {
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(password));
        argon.Salt = salt;
        // Konscious takes MemorySize in KiB, so 19456 is 19 MiB.
        argon.MemorySize = memory;
        argon.Iterations = passes;
        argon.DegreeOfParallelism = lanes;
        return argon.GetBytes(length);
    }

    // $argon2id$v=19$m=19456,t=2,p=1$<b64 salt>$<b64 hash>
    private static bool TryParseArgon(string text, out int memory, out int passes, out int lanes, out byte[] salt, out byte[] hash)
    {
        memory = passes = lanes = 0;
        salt = hash = null;
        // The leading '$' makes parts[0] empty, so a well-formed hash splits into exactly 6 parts.
        // A stray '$' anywhere changes the count and is rejected.
        var parts = text.Split('$');
        if (parts.Length != 6 || parts[0].Length != 0 || parts[1] != "argon2id" || parts[2] != "v=19")
        {
            return false;
        }
        foreach (var setting in parts[3].Split(','))
        {
            var kv = setting.Split('=');
            // NumberStyles.None rejects signs and whitespace, and zero is rejected too. Settings
            // may come in any order, and a repeated key overwrites the earlier one.
            if (kv.Length != 2 || !int.TryParse(kv[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number) || number < 1)
            {
                return false;
            }
            switch (kv[0])
            {
                case "m": memory = number; break;
                case "t": passes = number; break;
                case "p": lanes = number; break;
                default: return false;
            }
        }
        // Reject absurd costs, or a hash read from a database could be
        // used to exhaust memory the way an unverified password can't.
        if (memory < 8 * lanes || memory > 1024 * 1024 || passes > 100 || lanes > 64)
        {
            return false;
        }
        salt = FromB64(parts[4]);
        hash = FromB64(parts[5]);
        // An 8-byte salt is Argon2's minimum. A hash shorter than 16 bytes is refused.
        return salt != null && hash != null && salt.Length >= 8 && hash.Length >= SaltBytes;
    }

    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=');

    private static byte[] FromB64(string text)
    {
        // This restores the padding B64 stripped: 22 chars gets "==". A length that is 1 mod 4
        // can't be base64, so it throws and gives null.
        var padded = text + new string('=', (4 - text.Length % 4) % 4);
        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    // -------------------------------------------------------------
    //  The strength meter: one entropy score, turned into words.
    // -------------------------------------------------------------

    private static readonly HashSet<string> Common = new(StringComparer.Ordinal)
    {
        "123456", "123456789", "12345678", "password", "qwerty", "123123", "12345", "1234567", "111111", "1234567890",
        "000000", "abc123", "password1", "iloveyou", "1q2w3e4r", "qwerty123", "123321", "666666", "654321", "7777777",
        "123", "dragon", "1qaz2wsx", "monkey", "letmein", "football", "baseball", "welcome", "admin", "login",
        "princess", "sunshine", "master", "shadow", "superman", "qwertyuiop", "michael", "passw0rd", "trustno1",
        "starwars", "whatever", "freedom", "hello", "charlie", "aa123456", "donald", "password123", "qwerty1", "zaq1zaq1",
        "access", "flower", "hottie", "loveme", "121212", "mustang", "batman", "ninja", "azerty", "solo",
        "jesus", "computer", "secret", "summer", "winter", "spring", "autumn", "changeme", "default", "test",
        "test123", "guest", "root", "toor", "pass", "pass123", "p@ssw0rd", "p@ssword", "welcome1", "letmein1",
        "abcdef", "abcd1234", "1234abcd", "qazwsx", "asdfgh", "asdfghjkl", "zxcvbnm", "11111111", "88888888", "987654321",
        "q1w2e3r4", "google", "hunter2", "cheese", "pokemon", "chocolate", "liverpool", "arsenal", "chelsea", "jordan23",
        "killer"
    };

    /// <summary>
    /// Indexed by Score's result, 0 to 4.
    /// </summary>
    private static readonly string[] Labels = { "very weak", "weak", "fair", "good", "strong" };

    public Dictionary<string, object> Strength(KScript.Runtime.CallContext c)
    {
        // Arguments in order: min (default 8), max (none when null), upper, lower, digit, symbol,
        // common (default true), words to avoid, and the required score (default 3, clamped to
        // 0-4).
        var min = c.Int(0, 8);
        var max = c.Arg(1) == null ? (int?)null : c.Int(1);
        var problems = RuleProblems(min, max, c.Bool(2), c.Bool(3), c.Bool(4), c.Bool(5), c.Bool(6, true), Words(c.Arg(7)), Math.Clamp(c.Int(8, 3), 0, 4));
        // A common password scores 0 whatever its entropy.
        var score = IsCommon(secret) ? 0 : Score(secret);
        return new()
        {
            ["score"] = (double)score,
            ["label"] = Labels[score],
            ["ok"] = problems.Count == 0,
            ["problems"] = problems.Cast<object>().ToList()
        };
    }

    /// <summary>
    /// The ways a password falls short of a set of rules (words it must
    /// avoid, required character classes, a length, a guessability
    /// score), as the words a person reading one needs. Empty when it
    /// passes.
    /// </summary>
    internal List<string> RuleProblems(int min, int? max, bool upper, bool lower, bool digit, bool symbol, bool common, IEnumerable<string> not, int score)
    {
        var list = new List<string>();
        if (secret.Length < min)
        {
            list.Add($"must be at least {min} characters");
        }
        if (max is int most && secret.Length > most)
        {
            list.Add($"must be at most {most} characters");
        }
        if (upper && !secret.Any(char.IsUpper))
        {
            list.Add("needs an upper-case letter");
        }
        if (lower && !secret.Any(char.IsLower))
        {
            list.Add("needs a lower-case letter");
        }
        if (digit && !secret.Any(char.IsDigit))
        {
            list.Add("needs a digit");
        }
        // Any char that isn't a letter or digit counts as a symbol, a space included.
        if (symbol && secret.All(char.IsLetterOrDigit))
        {
            list.Add("needs a symbol");
        }
        var popular = IsCommon(secret);
        if (common && popular)
        {
            list.Add("is one of the most common passwords");
        }
        // Matched as a case-insensitive substring. Words has already dropped entries under 3
        // chars.
        foreach (var banned in not ?? Enumerable.Empty<string>())
        {
            if (secret.Contains(banned, StringComparison.OrdinalIgnoreCase))
            {
                list.Add("mustn't contain '" + banned + "'");
            }
        }
        // A popular password scores 0, so with common off it still fails any required score above
        // 0.
        var actual = popular ? 0 : Score(secret);
        if (actual < score && !(common && popular))
        {
            // `common` already names a common password more precisely.
            list.Add("is too easy to guess");
        }
        return list;
    }

    private static IEnumerable<string> Words(object value)
    {
        if (value is List<object> many)
        {
            return many.Select(Values.ToStr).Select(s => s.Trim()).Where(s => s.Length >= 3);
        }
        // Accepts a single value or a list. Null gives no words.
        var one = (value == null ? "" : Values.ToStr(value)).Trim();
        return one.Length >= 3 ? new[] { one } : Enumerable.Empty<string>();
    }

    private static bool IsCommon(string password)
    {
        var lower = password.ToLowerInvariant();
        // Trailing digits and '!' are stripped too, so "Monkey12!" is found as "monkey".
        return Common.Contains(lower) || Common.Contains(lower.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '!'));
    }

    /// <summary>
    /// Guessing entropy in bits, the same formula for every threshold.
    /// Counts the size of the character set in use, the variety of
    /// characters, and the repetition and sequences that make a password
    /// weaker than its length suggests.
    /// </summary>
    internal static int Score(string password)
    {
        // Pool sizes: lower 26, upper 26, digits 10, ASCII symbols 33, and 100 for non-ASCII
        // symbols or caseless letters. The maximum is 195.
        var pool = 0
            + (password.Any(char.IsLower) ? 26 : 0)
            + (password.Any(char.IsUpper) ? 26 : 0)
            + (password.Any(char.IsDigit) ? 10 : 0)
            + (password.Any(c => c < 128 && !char.IsLetterOrDigit(c)) ? 33 : 0)
            + (password.Any(c => (c >= 128 && !char.IsLetterOrDigit(c)) || (c >= 128 && char.IsLetter(c) && !char.IsUpper(c) && !char.IsLower(c))) ? 100 : 0);

        var unknown = 0.0;
        var distinct = password.Distinct().Count();
        for (var i = 0; i < password.Length; i++)
        {
            // A char equal to, or one code point from, its predecessor counts a quarter: "aaaa" is
            // 1 + 3 * 0.25 = 1.75.
            var next = i > 0 && (password[i] == password[i - 1] || Math.Abs(password[i] - password[i - 1]) == 1);
            unknown += next ? 0.25 : 1.0;
        }
        // The count is capped at twice the distinct chars, so "xqxqxqxqxq" counts 4, not 10.
        unknown = Math.Min(unknown, distinct * 2);

        // Example, "correcthorse": "rr" and "rs" count a quarter each, giving 10.5. Times log2(26)
        // ≈ 4.70, that is about 49 bits, which is score 2, "fair".
        var entropy = unknown * Math.Log2(Math.Max(pool, 1));
        return entropy < 28 ? 0 : entropy < 36 ? 1 : entropy < 60 ? 2 : entropy < 80 ? 3 : 4;
    }
}
