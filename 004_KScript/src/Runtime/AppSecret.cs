using System.Security.Cryptography;
using System.Text;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// The secret signing and encryption draw on: KSCRIPT_SECRET when it's set, so two
/// machines that set the same value agree on every signature and every ciphertext,
/// and otherwise drawn at random for this process.
/// </summary>
public static class AppSecret
{
    /// <summary>
    /// What goes at the front of every ciphertext, so the algorithm can change
    /// without a text written earlier turning into garbage.
    /// </summary>
    private const byte Version = 1;

    /// <summary>The root secret.</summary>
    public static byte[] Key
        => Root.Value;

    /// <summary>
    /// A key for one purpose, derived from the root so a signature made for one
    /// thing can't be replayed as another.
    /// </summary>
    public static byte[] For(string purpose)
        => HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes("kscript:" + purpose));

    /// <summary>The signature for some text, as the hex an HMAC is normally written as.</summary>
    public static string Sign(string purpose, string text)
        => Convert.ToHexString(HMACSHA256.HashData(For(purpose), Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>Whether a signature was made from this text and this secret, without revealing where it stops being equal.</summary>
    public static bool Verify(string purpose, string text, string signature)
    {
        if (string.IsNullOrEmpty(signature))
        {
            return false;
        }
        // Both sides are compared as lowercase hex, so an uppercase signature verifies too. A
        // length difference makes FixedTimeEquals return false.
        byte[] expected = Encoding.ASCII.GetBytes(Sign(purpose, text));
        byte[] actual = Encoding.ASCII.GetBytes(signature.ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// A value as JSON, sealed with AES-GCM into URL-safe text so it can sit in a link
    /// or a cookie and be read back with the same secret. The nonce is fresh for
    /// every seal, so sealing the same value twice isn't the same text twice.
    /// </summary>
    public static string Encrypt(object? value)
    {
        byte[] plain = System.Text.Encoding.UTF8.GetBytes(Values.ToJson(value, indented: false));
        // A 12-byte nonce and a 16-byte tag; Decrypt slices by these same sizes.
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        byte[] cipher = new byte[plain.Length];
        using (AesGcm aes = new(For("encrypt"), tag.Length))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }
        // Version, nonce, tag, then the cipher.
        byte[] all = new byte[1 + nonce.Length + tag.Length + cipher.Length];
        // With a 29-byte header, a 10-byte JSON gives 39 bytes, which is 52 base64 characters.
        all[0] = Version;
        nonce.CopyTo(all, 1);
        tag.CopyTo(all, 1 + nonce.Length);
        cipher.CopyTo(all, 1 + nonce.Length + tag.Length);
        // URL-safe base64 without padding; Decrypt reverses the swaps and restores the '='.
        return Convert.ToBase64String(all).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// The value an <see cref="Encrypt"/> sealed, provided nothing about it was
    /// changed and it was made with this process's secret or the same
    /// KSCRIPT_SECRET. Anything else throws.
    /// </summary>
    public static object? Decrypt(string? text)
    {
        byte[] all;
        try
        {
            string standard = (text ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: 50 characters get two '='.
            all = Convert.FromBase64String(standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '='));
        }
        catch (FormatException)
        {
            throw new KScriptException("This text can't be decrypted: it was changed, cut short, or encrypted with another KSCRIPT_SECRET.", "Format");
        }
        int nonceLength = AesGcm.NonceByteSizes.MaxSize, tagLength = AesGcm.TagByteSizes.MaxSize;
        // Anything shorter than version, nonce and tag is rejected before slicing. An empty cipher
        // part is allowed.
        if (all.Length < 1 + nonceLength + tagLength || all[0] != Version)
        {
            throw new KScriptException("This text can't be decrypted: it was changed, cut short, or encrypted with another KSCRIPT_SECRET.", "Format");
        }
        byte[] nonce = all[1..(1 + nonceLength)];
        byte[] tag = all[(1 + nonceLength)..(1 + nonceLength + tagLength)];
        byte[] cipher = all[(1 + nonceLength + tagLength)..];
        byte[] plain = new byte[cipher.Length];
        try
        {
            using AesGcm aes = new(For("encrypt"), tagLength);
            // A wrong key and a changed byte both fail here as a tag mismatch, so one message
            // covers both.
            aes.Decrypt(nonce, cipher, tag, plain);
        }
        catch (CryptographicException)
        {
            throw new KScriptException("This text can't be decrypted: it was changed, cut short, or encrypted with another KSCRIPT_SECRET.", "Format");
        }
        return Values.ParseJson(System.Text.Encoding.UTF8.GetString(plain));
    }

    /// <summary>
    /// Lazy, so the secret is fixed on first use for the whole process. A random one means nothing
    /// sealed survives a restart.
    /// </summary>
    private static readonly Lazy<byte[]> Root = new(() =>
    {
        string? given = Environment.GetEnvironmentVariable("KSCRIPT_SECRET");
        // Hashing gives a 32-byte root either way, the same size as the random one.
        return string.IsNullOrEmpty(given)
            ? RandomNumberGenerator.GetBytes(32)
            : SHA256.HashData(Encoding.UTF8.GetBytes(given));
    });
}
