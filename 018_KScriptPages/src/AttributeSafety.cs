using KScript.Runtime;

namespace KScript.Pages;

/// <summary>
/// Attribute values can name a web address: <c>href</c>, <c>src</c>, <c>action</c>, and so on.
/// A value written by a visitor into one of those draws a link the browser opens as typed, and
/// <c>javascript:</c> in such a link runs script when clicked.
/// </summary>
internal static class AttributeSafety
{
  /// <summary>The attributes a browser reads as an address.</summary>
  private static readonly HashSet<string> UrlAttributes = new(StringComparer.OrdinalIgnoreCase)
  {
    "href", "src", "action", "formaction", "poster", "cite", "background",
    "ping", "xlink:href", "codebase", "data", "manifest",
  };

  /// <summary>Holds the address after @safe_url when it isn't one to trust.</summary>
  public const string BlockedUrl = "about:blank#blocked";

  public static bool IsUrlAttribute(string name) => UrlAttributes.Contains(name);

  /// <summary>Any <c>on*</c> attribute runs script when its event fires, and <c>srcdoc</c> is a whole page of script.</summary>
  public static bool IsCodeAttribute(string name)
  {
    if (string.Equals(name, "srcdoc", StringComparison.OrdinalIgnoreCase))
      return true;
    // The "on" must be followed only by ASCII letters. So onclick counts, while "on" alone and the
    // live handler form on-click don't.
    if (name.Length < 3 || !name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
      return false;
    for (int i = 2; i < name.Length; i++)
      if (!char.IsAsciiLetter(name[i]))
        return false;
    return true;
  }

  /// <summary>
  /// The suggested live handler drops the prefix and lowercases the rest: onClick gives on-click.
  /// </summary>
  public static PageException CodeAttributeError(string name) =>
    string.Equals(name, "srcdoc", StringComparison.OrdinalIgnoreCase)
      ? new PageException(
        "srcdoc can't hold { } values: the browser reads it as a whole HTML page, so a value could add a script to it. Give the iframe a src instead."
      )
      : new PageException(
        $"{name} can't hold {{ }} values: the browser runs it as JavaScript, so a value could break out of its quotes. Put the value in a data- attribute (data-id=\"{{ $id }}\") for the script to read, or use a live handler (on-{name[2..].ToLowerInvariant()})."
      );

  /// <summary>
  /// Whether a value <em>begins</em> an address: everything written before the first
  /// <c>{</c> is literal, and a browser trims attribute spaces before it reads the address.
  /// This looks at what was written rather than at the result.
  /// </summary>
  public static bool ValueStartsUrl(string written)
  {
    int brace = written.IndexOf('{');
    if (brace < 0)
      return false;
    // "{ $u }" and "  { $u }" begin an address, and "/users/{ $id }" doesn't. "java{ $x }" does,
    // because the value can still complete a scheme.
    string lead = written[..brace].TrimStart();
    if (lead.Length == 0)
      return true;            // the author may fill it in with anything
    // Once the literal lead holds ':', '/', '?' or '#', the author has already fixed the scheme.
    return lead.IndexOfAny(new[] { ':', '/', '?', '#' }) < 0;
  }

  /// <summary>
  /// Passes an address through, or swaps one that would run code for one that doesn't move.
  /// </summary>
  public static string SafeUrl(string url)
  {
    if (!RunsCode(url))
      return url;
    return BlockedUrl;
  }

  /// <summary>Whether a browser reading this address would run code instead of fetching.</summary>
  public static bool RunsCode(string url) => UrlSafety.RunsCode(url);

  /// <summary>CSS that makes a browser load or run something.</summary>
  private static readonly string[] CssLoaders =
  {
    "url(", "image-set(", "expression(", "javascript:", "vbscript:", "@import", "behavior", "-moz-binding", "src(",
  };

  /// <summary>
  /// This rejects characters that could end the declaration, open a block, escape, quote or start a
  /// tag, and any comment opening.
  /// </summary>
  public static bool IsSafeCssValue(string value) =>
    value.IndexOfAny(new[] { ';', '{', '}', '\\', '"', '\'', '<', '>', '\n', '\r' }) < 0
    && !value.Contains("/*", StringComparison.Ordinal)
    && !LoadsSomething(value);

  /// <summary>
  /// Whether the CSS holds a loader, with spaces and empty comments taken out first:
  /// <c>u/**/rl(</c> reads as <c>u</c> <c>rl(</c> to a person and <c>url(</c> to a browser.
  /// </summary>
  public static bool LoadsSomething(string css)
  {
    if (css.Contains('\\') || css.Contains('<'))
      return true;                              // CSS escapes and such
    string squeezed = new(css.Where(c => !char.IsWhiteSpace(c)).ToArray());
    squeezed = squeezed.Replace("/**/", string.Empty);
    return CssLoaders.Any(loader => squeezed.Contains(loader, StringComparison.OrdinalIgnoreCase));
  }
}
