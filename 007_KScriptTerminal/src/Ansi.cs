/*
 * Turns colour names into ANSI foreground codes and wraps text in escape sequences, but only when
 * the host enables colour.
 */
using System;
using System.Collections.Generic;
using KScript.Runtime;

namespace KScript.Terminal;

public static class Ansi
{
    private static readonly Dictionary<string, string> Colours = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = "30", ["red"] = "31", ["green"] = "32", ["yellow"] = "33",
        ["blue"] = "34", ["magenta"] = "35", ["cyan"] = "36", ["white"] = "37",
        ["gray"] = "90", ["grey"] = "90",
        ["bright_red"] = "91", ["bright_green"] = "92", ["bright_yellow"] = "93",
        ["bright_blue"] = "94", ["bright_magenta"] = "95", ["bright_cyan"] = "96", ["bright_white"] = "97",
    };

    /// <summary>
    /// The lookup ignores case and surrounding spaces, so " Red " gives "31"; null or unknown names
    /// return null.
    /// </summary>
    public static string? Colour(string name)
        => Colours.TryGetValue((name ?? string.Empty).Trim(), out var c) ? c : null;

    public static IEnumerable<string> ColourNames => Colours.Keys;

    public static bool Enabled(KScriptHost host) => host.UseColour;

    public static string Style(KScriptHost host, string text, string code)
        => Enabled(host) ? Wrap(text, code) : text;

    /// <summary>
    /// The trailing reset code 0 clears every attribute, so the styling ends with the text.
    /// </summary>
    public static string Wrap(string text, string code) => $"\x1b[{code}m{text}\x1b[0m";
}
