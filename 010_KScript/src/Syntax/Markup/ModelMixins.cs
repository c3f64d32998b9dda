using System;
using System.Collections.Generic;

namespace KScript.Syntax.Markup;

/// <summary>
/// Model options that have become mixins.
///
/// <para>
/// <c>timestamps</c> and <c>soft_deletes</c> as model-header options were retired in
/// favour of the <c>Timestamps</c> and <c>SoftDeletes</c> mixins.
/// </para>
/// </summary>
public static class ModelMixins
{
  /// <summary>
  /// Old option names and the new mixin each one maps to.
  /// </summary>
  public static IReadOnlyDictionary<string, string> ForOption { get; } =
    new Dictionary<string, string>(StringComparer.Ordinal)
    {
      ["timestamps"] = "Timestamps",
      ["soft_deletes"] = "SoftDeletes"
    };

  /// <summary>
  /// Is <paramref name="name"/> one of the retired options.
  /// </summary>
  /// <param name="name">Attribute name.</param>
  /// <returns>True for <c>timestamps</c> or <c>soft_deletes</c>.</returns>
  public static bool IsRetiredOption(string? name) =>
    name != null && ForOption.ContainsKey(name);

  /// <summary>
  /// The message for a retired option, kept as one function so its wording stays the same
  /// wherever it is reported.
  /// </summary>
  /// <param name="option">Retired option name.</param>
  /// <param name="model">Name of the model that declared it, for the example.</param>
  public static string Message(string option, string? model)
  {
    // The indexer throws for a name that isn't a key, so check IsRetiredOption first. Lookup is
    // ordinal, so only the exact lower-case spellings are found.
    var mixin = ForOption[option];
    // With no model name the example falls back to Post. ("soft_deletes", "Comment") gives
    // "soft_deletes is now the SoftDeletes mixin from KScript.Data: model Comment extends
    // SoftDeletes { ... }.".
    return $"{option} is now the {mixin} mixin from KScript.Data: model {model ?? "Post"} " +
      $"extends {mixin} {{ ... }}.";
  }
}
