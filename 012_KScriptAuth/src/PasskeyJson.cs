using System.Text.Json.Serialization;
using Fido2NetLib;

namespace KScript.Auth;

/// <summary>The passkey messages the Fido2 package's own serializer context doesn't hold: a registration's attestation response.</summary>
[JsonSerializable(typeof(AuthenticatorAttestationRawResponse))]
internal sealed partial class PasskeyJson : JsonSerializerContext
{
}
