/*
 * Lazily yields startup warnings: one for a non-loopback host outside production and Docker, one
 * for production without KSCRIPT_SECRET.
 */
using System;
using System.Collections.Generic;
using System.Net;
namespace KScript;
internal static class ServeWarnings
{
  public static IEnumerable<string> For(string host, string environment, bool inDocker,
    Func<string, string> env)
  {
    bool production = string.Equals(environment, "production", StringComparison.OrdinalIgnoreCase);

    if (host is not null && host != "localhost"
      && !(IPAddress.TryParse(host, out IPAddress address) && IPAddress.IsLoopback(address))
      && !production && !inDocker)
    {
      yield return $"Warning: serving on {host}, which other computers can reach, outside production: visitors see each error's message, file and line. Use --env production on a public server.";
    }

    // The env lookup runs only in production, and an empty value counts as unset.
    if (production && string.IsNullOrEmpty(env("KSCRIPT_SECRET")))
    {
      yield return "Warning: KSCRIPT_SECRET isn't set, so a new key is made each time the server starts: sessions, signed links and live pages stop working after a restart, and two servers can't share them. Set it to a long random value.";
    }
  }
}
