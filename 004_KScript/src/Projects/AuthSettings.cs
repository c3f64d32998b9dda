/*
 * Holds the "auth" block of the http settings, with each default set on its property so any key
 * left out of kscript.json keeps the value given here. Durations are doubles counted in seconds.
 * Secure, Folder and the passkey origin and RP id start null, and so do Provider and SignInWith,
 * which hold nested settings objects.
 */
namespace KScript.Projects
{
    // The "auth" block of http settings.
    public sealed class AuthSettings
    {
        public const string SessionsTable = "kscript_sessions";

        public string Login { get; set; } = "/login";
        public string Home { get; set; } = "/";

        public string? Sessions { get; set; } = "file";
        public bool AutoCreate { get; set; } = true;

        public string? Folder { get; set; } = null;

        public string? Users { get; set; }

        // Lifetimes in seconds.
        public double Lifetime { get; set; } = 7200; // two hours
        public double Remember { get; set; } = 2592000; // thirty days

        public string Cookie { get; set; } = "ks_session";
        public bool? Secure { get; set; } = null;
        public string SameSite { get; set; } = "Lax";

        /// <summary>
        /// The SameSite choices. The default, "Lax", is the first of the three.
        /// </summary>
        public static readonly string[] SameSiteValues = { "Lax", "Strict", "None" };

        public bool Csrf { get; set; } = true;
        public int Attempts { get; set; } = 5;

        public double Lockout { get; set; } = 60;

        // Seconds a password reset token lives.
        public double ResetLifetime { get; set; } = 3600;

        public string? PasskeyOrigin { get; set; } = null;
        public string? PasskeyRpId { get; set; } = null;
        public bool PasskeySignup { get; set; } = false;
        public bool PasskeyRemember { get; set; } = false;
        public string Passkeys { get; set; } = "file";

        public double? ConfirmWithin { get; set; } = null;

        public ProviderSettings? Provider { get; set; }

        public SignInWithSettings? SignInWith { get; set; } = null;

        /// <summary>
        /// 31_536_000 seconds is 365 × 86400, so a guest lasts one 365-day year by default.
        /// </summary>
        public double GuestLifetime { get; set; } = 31_536_000;
        public string GuestCookie { get; set; } = "ks_guest";
        public bool AdoptGuest { get; set; } = false;
    }
}
