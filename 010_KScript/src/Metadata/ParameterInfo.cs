using System.Collections.Generic;

namespace KScript.Metadata;

/// <summary>One parameter of a command, for checking and hints.</summary>
public sealed class ParameterInfo
{
  /// <summary>The type of a parameter that takes a model or a string.</summary>
  public const string ModelOrString = "model|string";

  (int Version, string? Text) rawText;
  /// <summary>
  /// Cached on first read. "string (min: 1)" also counts, because spaces are removed before
  /// comparing.
  /// </summary>
  bool? nonEmptyText;

  public ParameterInfo(string name, bool optional = false, bool variadic = false,
                       string? description = null, string? type = null,
                       IReadOnlyList<string>? values = null)
  {
    Name = name;
    Optional = optional;
    Variadic = variadic;
    Description = description;
    Type = type;
    // Never null, so callers can test Count alone.
    Values = values ?? System.Array.Empty<string>();
  }

  /// <summary>The parameter's own fields, if it has any.</summary>
  public IReadOnlyList<ParameterInfo> Fields { get; init; } = System.Array.Empty<ParameterInfo>();

  /// <summary>Its name.</summary>
  public string Name { get; }
  /// <summary>It need not be given.</summary>
  public bool Optional { get; }
  /// <summary>The last of the parameters, and any number of values can follow it.</summary>
  public bool Variadic { get; }
  /// <summary>What it is, for a hint.</summary>
  public string? Description { get; }
  /// <summary>The type it declares, if any.</summary>
  public string? Type { get; }
  /// <summary>The single-word values that fit this parameter, if any.</summary>
  public IReadOnlyList<string> Values { get; }
  /// <summary>Further checks on what its type accepts, if any.</summary>
  public TypeArgumentConstraint TypeConstraint { get; init; }
  /// <summary>The shape of the function it takes, where it takes one.</summary>
  public Signature? FunctionSignature { get; init; }
  /// <summary>Given only by position, never by name.</summary>
  public bool PositionalOnly { get; init; }
  /// <summary>Whether a callback with the given signature can be passed where
  /// one with shape <paramref name="contract" /> is asked for: the numbers of
  /// arguments the two take overlap.</summary>
  public static bool FitsCallback(Signature supplied, Signature contract)
  {
    // The ranges of argument counts only need to overlap. For example, 1–2 supplied against 2–3
    // asked for fits at 2, while 0–1 against 2–2 does not.
    if (supplied.MaxArgs < contract.MinArgs) return false;
    if (supplied.MinArgs > contract.MaxArgs) return false;

    return true;
  }
  /// <summary>The result field it declares, if any.</summary>
  public string? ResultField { get; init; }
  /// <summary>The value given when an optional parameter is not, written as
  /// a literal.</summary>
  public string? DefaultValue { get; init; }
  /// <summary>An example of its use.</summary>
  public string? Example { get; init; }
  /// <summary>Whether and how it is deprecated.</summary>
  public Deprecation? Deprecated { get; internal set; }

  /// <summary>Whether it is optional within its group.</summary>
  public bool GroupOptional { get; init; }

  /// <summary>The group it belongs to, -1 where the parameter belongs to none.</summary>
  public int Group { get; init; } = -1;
  /// <summary>Whether it belongs to a group.</summary>
  public bool InGroup => Group >= 0;

  /// <summary>Whether it is a boolean value.</summary>
  public bool IsFlag => Type == "bool";

  /// <summary>The kind of bare word it takes, where its type takes any.</summary>
  public string? RawText
  {
    get
    {
      var cached = rawText;
      // The stamp is stored as version + 1, so the default (0, null) is never taken for a cached
      // result while NativeTypes.Version is 0.
      if (cached.Version == NativeTypes.Version + 1) return cached.Text;
      // The version is read before the lookup. If the types change meanwhile, the stamp is already
      // stale and the next read recomputes.
      int version = NativeTypes.Version;
      string? text = Type is "word" or "type"
        ? "word"
        : NativeTypes.Get(Type) is { TakesBareWords: true } info ? info.RawKind : null;
      rawText = (version + 1, text);
      return text;
    }
  }

  /// <summary>Whether it is a string that may not be empty.</summary>
  public bool IsNonEmptyText =>
    nonEmptyText ??= Type != null && Type.Replace(" ", string.Empty) == "string(min:1)";

  /// <summary>Whether it accepts a model.</summary>
  public bool AcceptsModel => Type is "model" or ModelOrString;

  /// <summary>How it is written in a signature: its name with its marks, and
  /// its values or its type.</summary>
  public string Label
  {
    get
    {
      // Variadic wins over optional, giving "items..." and never "items...?".
      string inner = Variadic ? Name + "..." : Optional ? Name + "?" : Name;
      // A positional-only function parameter is shown by its function's label alone, without its
      // name.
      if (PositionalOnly && FunctionSignature is not null)
        return FunctionSignature.FunctionLabel + (Optional ? "?" : string.Empty);
      // Listed values are shown in place of the type.
      if (Values.Count > 0) return inner + ": " + WordUnion.Write(Values);
      return inner + (Type is null ? string.Empty : ": " + (FunctionSignature?.FunctionLabel ?? Type));
    }
  }
}
