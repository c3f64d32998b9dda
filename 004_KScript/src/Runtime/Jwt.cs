using System.Security.Cryptography;
using System.Text;

namespace KScript.Runtime;

/// <summary>
/// One signing key: an EC P-256 key from a JWKS, and its kid. A provider signs
/// assertions with the private half; the world checks with the public. Both travel
/// as one EC JWK and back.
/// </summary>
public sealed class EcKey : IDisposable
{
	/// <summary>
	/// Private, so an EcKey is only ever made by FromJwk, after its shape and point have been
	/// checked.
	/// </summary>
	private EcKey(string? kid, ECDsa key, bool isPrivate) { Kid = kid; Key = key; IsPrivate = isPrivate; }

	public string? Kid { get; }
	public ECDsa Key { get; }
	public bool IsPrivate { get; }

	/// <summary>
	/// The EcKey owns its ECDsa, so disposing the key disposes the algorithm.
	/// </summary>
	public void Dispose() => Key.Dispose();

	/// <summary>From a JWK: the provider's private set, a verifier's public key, and the
	/// config that carries them.</summary>
	public static EcKey FromJwk(Dictionary<string, object?> jwk, bool needPrivate)
	{
		// A member that is missing or not a string reads as null, so a numeric x fails the shape
		// check below.
		string? Field(string name) => jwk.GetValueOrDefault(name) as string;
		if (Field("kty") != "EC" || Field("crv") != "P-256" || Field("x") is not { } x || Field("y") is not { } y)
			throw new System.FormatException("A key must be EC P-256 with x and y.");
		string? d = Field("d");
		// d is optional for a verifier's public key. It is required only when signing.
		if (needPrivate && d is null) throw new System.FormatException("A signing key needs its private part (d).");

		ECParameters parameters = new ECParameters
		{
			Curve = ECCurve.NamedCurves.nistP256,
			Q = new ECPoint { X = Jose.Decode(x), Y = Jose.Decode(y) },
			D = d is null ? null : Jose.Decode(d),
		};
		parameters.Validate(); // the point is on the curve: not some chosen point
		// IsPrivate follows from whether d was present, not from needPrivate.
		return new EcKey(Field("kid"), ECDsa.Create(parameters), d is not null);
	}

	/// <summary>The public half, with the standard OIDC key fields, for a directory.</summary>
	public Dictionary<string, object?> PublicJwk()
	{
		// Exporting without the private part means a directory entry never carries d.
		byte[] bigX = Key.ExportParameters(false).Q.X!, bigY = Key.ExportParameters(false).Q.Y!;
		return new Dictionary<string, object?>
		{
			["kty"] = "EC", ["crv"] = "P-256",
			["x"] = Jose.Encode(bigX), ["y"] = Jose.Encode(bigY),
			["kid"] = Kid, ["alg"] = "ES256", ["use"] = "sig",
		};
	}

	/// <summary>The RFC 7638 thumbprint of the public key: stable for this key, and a
	/// kid that never collides.</summary>
	public string Thumbprint()
	{
		// Only the public point goes in, so the same key always yields the same thumbprint, and
		// private or public copies agree.
		ECParameters p = Key.ExportParameters(false);
		// The required members, in lexicographic order, spelled exactly as RFC 7638.
		string canonical = $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{Jose.Encode(p.Q.X!)}\",\"y\":\"{Jose.Encode(p.Q.Y!)}\"}}";
		return Jose.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
	}
}

/// <summary>
/// Compact JWS: base64url, ES256 signing and verifying, and provider key sets.
/// ES256 only, lax at the edge: what cannot be verified is nothing.
/// </summary>
public static class Jose
{
	/// <summary>
	/// Unpadded base64url. A 32-byte coordinate gives 44 base64 characters with one '=' and becomes
	/// 43 characters.
	/// </summary>
	public static string Encode(byte[] bytes) =>
		Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

	/// <summary>Whatever is not base64: throws, and a reader of an assertion says the
	/// same thing.</summary>
	public static byte[] Decode(string text)
	{
		if (text is null) // a claim is absent
			throw new System.FormatException("Not base64url.");
		// The length is checked before any copy or decode, so an oversized input is never
		// processed.
		if (text.Length > 16384) // a bounded encoding: 16 KB is well past
			throw new System.FormatException("Not base64url."); // any assertion this is built for
		string s = text.Replace('-', '+').Replace('_', '/');
		// A remainder of 1 can never be valid base64. For example, 43 characters leave 3 and get
		// one '=' to make 44.
		string pad = (s.Length % 4) switch { 2 => "==", 3 => "=", 0 => "", _ => throw new System.FormatException("Not base64url.") };
		return Convert.FromBase64String(s + pad);
	}

	/// <summary>A signed JWT: header, claims, then an ES256 signature.</summary>
	public static string Sign(EcKey key, Dictionary<string, object?> header, Dictionary<string, object?> claims)
	{
		// The caller's header dictionary is changed in place: alg is always forced to ES256, and
		// kid is set whenever the key has one.
		header["alg"] = "ES256";
		if (key.Kid is not null) header["kid"] = key.Kid;
		string signing = Encode(Encoding.UTF8.GetBytes(Values.ToJson(header)))
			+ "." + Encode(Encoding.UTF8.GetBytes(Values.ToJson(claims)));
		// IEEE P1363 gives the fixed 64-byte r||s form that JWS uses, not DER. Verify relies on
		// that length.
		byte[] signature = key.Key.SignData(Encoding.ASCII.GetBytes(signing),
			HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
		return signing + "." + Encode(signature);
	}

	/// <summary>Splits a JWT without reading the signature: a verifier needs the kid in
	/// the header first, to pick the key.</summary>
	public static (Dictionary<string, object?> Header, Dictionary<string, object?> Claims)? Read(string? jws)
	{
		string[]? parts = jws?.Split('.');
		// There must be exactly three parts, and the same 16 KB bound as Decode applies.
		if (parts is null || parts.Length != 3 || jws!.Length > 16384) return null;
		try
		{
			// Both header and claims must decode to JSON objects. An array or a scalar is treated
			// as unreadable.
			return Values.ParseJson(Encoding.UTF8.GetString(Decode(parts[0]))) is Dictionary<string, object?> h
				&& Values.ParseJson(Encoding.UTF8.GetString(Decode(parts[1]))) is Dictionary<string, object?> c
					? (h, c) : null;
		}
		catch (Exception e) when (e is System.FormatException or KScriptException or System.ArgumentException)
		{
			return null; // a value that is not JSON
		}
	}

	public static bool Verify(string jws, EcKey key)
	{
		string[] parts = jws.Split('.');
		// The alg is taken from the header and must be ES256. The kid is not compared with the key
		// here.
		if (parts.Length != 3 || Read(jws) is not (var h, _) || h.GetValueOrDefault("alg") as string != "ES256")
			return false;
		try
		{
			byte[] signature = Decode(parts[2]);
			// Any length but 64 is rejected before the curve maths runs.
			return signature.Length == 64 && key.Key.VerifyData(
				Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature,
				HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
		}
		catch (System.FormatException)
		{
			return false; // a signature that is not bytes is simply wrong, not an error
		}
	}

	/// <summary>A provider's private signing keys, from its <c>signingKeys</c> secret: a
	/// JWKS holding at least one PRIVATE EC P-256 key each with a kid. Stripping one pair
	/// of single quotes around the whole, in case a shell kept them, is the one tolerance.
	/// An empty, unreadable or wrongly shaped value names the secret
	/// (<paramref name="where"/>) in its message.</summary>
	public static List<EcKey> PrivateKeys(string? text, string where)
	{
		if (string.IsNullOrWhiteSpace(text))
			throw new KScriptException(
				$"{where} is empty: it must hold the provider's signing keys, a JWKS of private EC P-256 keys. Make one with kscript make provider-keys.",
				"Config");
		text = text!.Trim();
		// A lone quote is kept, since stripping needs at least two characters.
		if (text.Length > 1 && text[0] == '\'' && text[^1] == '\'') text = text[1..^1];

		object? jwks;
		try { jwks = Values.ParseJson(text); }
		catch (KScriptException) { throw new KScriptException($"{where} is not valid JSON.", "Config"); }
		if (jwks is not Dictionary<string, object?> { } map || map.GetValueOrDefault("keys") is not List<object?> { Count: > 0 } keys)
			throw new KScriptException($"{where} must be a JWKS with at least one key: {{\"keys\": [...]}}.", "Config");

		List<EcKey> signers = new List<EcKey>();
		foreach (object? entry in keys)
		{
			try
			{
				// An entry that is not a map becomes an empty one, so it fails in FromJwk and is
				// reported under the secret's name.
				EcKey signer = EcKey.FromJwk(entry as Dictionary<string, object?> ?? new Dictionary<string, object?>(), needPrivate: true);
				// Sign writes the kid into the header, and verifiers pick a key by it, so a
				// keyless signer is refused.
				if (signer.Kid is null) throw new System.FormatException("A signing key needs a kid.");
				signers.Add(signer);
			}
			catch (Exception e) when (e is System.FormatException or System.Security.Cryptography.CryptographicException)
			{
				throw new KScriptException($"{where}: every key must be a private EC P-256 key with a kid. {e.Message}", "Config");
			}
		}
		return signers;
	}

	/// <summary>A fresh provider key set, as a JWKS STRING, with the kid the RFC 7638 thumbprint
	/// derives: the value a provider puts in its <c>signingKeys</c> secret, and
	/// <c>kscript make provider-keys</c> prints.</summary>
	public static string NewKeySet()
	{
		using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		ECParameters p = key.ExportParameters(true);
		Dictionary<string, object?> jwk = new Dictionary<string, object?>
		{
			["kty"] = "EC", ["crv"] = "P-256", ["x"] = Encode(p.Q.X!), ["y"] = Encode(p.Q.Y!), ["d"] = Encode(p.D!),
		};
		using EcKey signer = EcKey.FromJwk(jwk, needPrivate: true);
		// The kid is taken from the validated key, so it matches what Thumbprint gives later.
		jwk["kid"] = signer.Thumbprint();
		jwk["alg"] = "ES256";
		jwk["use"] = "sig";
		// The set holds a single key.
		return Values.ToJson(new Dictionary<string, object?> { ["keys"] = new List<object?> { jwk } });
	}
}
