namespace KScript.Auth;

/// <summary>A verdict's three answers: GRANT, DENY, and no identity at all (GUEST).</summary>
internal enum Verdict { Allowed, Denied, Guest }
