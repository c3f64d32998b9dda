using System.Collections.Generic;

namespace KScript.Projects
{
    // This app as the relying party of an outside OIDC provider. Lifetime is in seconds.
    public sealed class SignInWithSettings
    {
        public string? Issuer { get; set; }

        public string? ClientId { get; set; }

        public string? RedirectUri { get; set; }

        public string SecretEnv { get; set; } = "OIDC_CLIENT_SECRET";
        /// <summary>
        /// Starts as ["profile"]; setting the property replaces the list.
        /// </summary>
        public List<string> Scopes { get; set; } = new List<string> { "profile" };
        public string? LogoutRedirectUri { get; set; }

        /// <summary>
        /// 600 seconds is ten minutes.
        /// </summary>
        public double Lifetime { get; set; } = 600;
    }
}
