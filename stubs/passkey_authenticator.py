#!/usr/bin/env python3
"""Stands in for a passkey authenticator (the device a browser's navigator.credentials
talks to) for KScript.Auth's passkey endpoints (012_KScriptAuth/src/Passkeys.cs,
015_KScriptHttp/src/PasskeyEndpoints.cs). It makes real WebAuthn answers from the
options the server sent, with a P-256 key it keeps in a file:

  passkey_authenticator.py create ORIGIN KEYFILE < creation-options.json
      makes a new key, writes it (and the credential id and user handle) to KEYFILE,
      and prints the registration answer: attestation "none", clientDataJSON of type
      webauthn.create with the options' challenge and ORIGIN.
  passkey_authenticator.py get ORIGIN KEYFILE < request-options.json
      signs the options' challenge with the key in KEYFILE and prints the assertion.

Needs Debian's python3-cryptography.
"""
import base64
import hashlib
import json
import os
import sys

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode("ascii")


def unb64url(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def cbor(value):
    """The CBOR subset WebAuthn needs: ints, byte and text strings, maps."""
    def head(major, n):
        if n < 24:
            return bytes([major << 5 | n])
        if n < 256:
            return bytes([major << 5 | 24, n])
        if n < 65536:
            return bytes([major << 5 | 25]) + n.to_bytes(2, "big")
        return bytes([major << 5 | 26]) + n.to_bytes(4, "big")
    if isinstance(value, int):
        return head(0, value) if value >= 0 else head(1, -1 - value)
    if isinstance(value, bytes):
        return head(2, len(value)) + value
    if isinstance(value, str):
        raw = value.encode("utf-8")
        return head(3, len(raw)) + raw
    if isinstance(value, dict):
        return head(5, len(value)) + b"".join(cbor(k) + cbor(v) for k, v in value.items())
    raise TypeError(type(value))


def client_data(kind, challenge, origin):
    return json.dumps({"type": kind, "challenge": challenge, "origin": origin, "crossOrigin": False},
                      separators=(",", ":")).encode("utf-8")


def create(options, origin, keyfile):
    key = ec.generate_private_key(ec.SECP256R1())
    numbers = key.public_key().public_numbers()
    credential_id = os.urandom(32)
    cose = cbor({1: 2, 3: -7, -1: 1, -2: numbers.x.to_bytes(32, "big"), -3: numbers.y.to_bytes(32, "big")})
    rp_hash = hashlib.sha256(options["rp"]["id"].encode("utf-8")).digest()
    # user present, user verified, attested credential data
    auth_data = rp_hash + bytes([0x45]) + (0).to_bytes(4, "big") + bytes(16) \
        + len(credential_id).to_bytes(2, "big") + credential_id + cose
    with open(keyfile, "w") as f:
        json.dump({"key": key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                            serialization.NoEncryption()).decode("ascii"),
                   "id": b64url(credential_id), "user": options["user"]["id"], "rp": options["rp"]["id"], "count": 0}, f)
    return {"id": b64url(credential_id), "rawId": b64url(credential_id), "type": "public-key",
            "response": {"clientDataJSON": b64url(client_data("webauthn.create", options["challenge"], origin)),
                         "attestationObject": b64url(cbor({"fmt": "none", "attStmt": {}, "authData": auth_data})),
                         "transports": ["internal"]},
            "clientExtensionResults": {}}


def get(options, origin, keyfile):
    with open(keyfile) as f:
        saved = json.load(f)
    key = serialization.load_pem_private_key(saved["key"].encode("ascii"), password=None)
    saved["count"] += 1
    with open(keyfile, "w") as f:
        json.dump(saved, f)
    rp_id = options.get("rpId") or saved["rp"]
    auth_data = hashlib.sha256(rp_id.encode("utf-8")).digest() + bytes([0x05]) + saved["count"].to_bytes(4, "big")
    data = client_data("webauthn.get", options["challenge"], origin)
    signature = key.sign(auth_data + hashlib.sha256(data).digest(), ec.ECDSA(hashes.SHA256()))
    return {"id": saved["id"], "rawId": saved["id"], "type": "public-key",
            "response": {"clientDataJSON": b64url(data), "authenticatorData": b64url(auth_data),
                         "signature": b64url(signature), "userHandle": saved["user"]},
            "clientExtensionResults": {}}


if __name__ == "__main__":
    action, origin, keyfile = sys.argv[1:4]
    options = json.load(sys.stdin)
    options = options.get("publicKey", options)
    print(json.dumps(create(options, origin, keyfile) if action == "create" else get(options, origin, keyfile)))
