using System.Linq;
using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>A named error type: its fields, the type it extends, and its status.</summary>
public sealed class ErrorType : IKObject, IDeclaredType, IDeclaredSource
  {
  /// <summary>
  /// Name of the parent as written; it is resolved to an ErrorType only by Link, so a type may name
  /// one declared after it.
  /// </summary>
  private readonly string? parentName;
  private ErrorType? parent;
  /// <summary>
  /// Set once linking succeeds. Link resets it on failure, so every later read of Parent throws
  /// again.
  /// </summary>
  private bool linked;
  /// <summary>
  /// Cache for Fields. It is never reset, so the parent's fields are read once.
  /// </summary>
  private RecordType? allFields;

  /// <summary>An error type: its name, the name of the type it extends, its status, its
  /// description, its default message and its declared fields. A type without a closure
  /// is a built-in.</summary>
  internal ErrorType(string name, string? parentName, int? status,
    string? description, DecodedText? message = null, RecordType? fields = null, Scope? closure = null, Module? module = null)
    {
    Name = name;
    this.parentName = parentName;
    OwnStatus = status;
    Description = description;
    Message = message;
    OwnFields = fields;
    Closure = closure;
    Module = module;
    // A script's own type always has a closure, so a type without one is taken as a built-in.
    IsBuiltIn = closure == null;
    }

  /// <summary>The type's name, such as <c>NotFound</c>.</summary>
  public string Name { get; }

  /// <summary>What the type is for.</summary>
  public string? Description { get; }

  /// <summary>True for the types KScript declares, and false for one a script declared itself.</summary>
  public bool IsBuiltIn { get; }

  /// <summary>The type this one extends, linked on first use so that error types may be
  /// declared in any order. Unknown type, and one that leads back to itself, are errors.</summary>
  public ErrorType? Parent
    {
    get
      {
      // Reading Parent can throw when the parent name is unknown or leads back to this type.
      Link();
      return parent;
      }
    }

  /// <summary>The HTTP status: this type's own, or the one of the type it extends.</summary>
  public int? Status => OwnStatus ?? Parent?.Status;

  internal int? OwnStatus { get; }
  internal DecodedText? Message { get; }
  internal RecordType? OwnFields { get; }
  internal Scope? Closure { get; }

  /// <summary>Where the declaration starts in its module, when known.</summary>
  internal int? DeclarationOffset { get; init; }
  /// <summary>
  /// With no offset, the type reports no module and a position of 0.
  /// </summary>
  Module? IDeclaredSource.DeclaredIn => DeclarationOffset.HasValue ? Module : null;
  int IDeclaredSource.DeclaredAt => DeclarationOffset ?? 0;

  /// <summary>The module whose <c>&lt;error&gt;</c> declared this type, where there is one.
  /// Built-ins have none.</summary>
  internal Module? Module { get; }

  /// <summary>The type's fields: its own, then those inherited from the type it extends.</summary>
  public RecordType Fields
    {
    get
      {
      if (allFields != null) { return allFields; }
      // Inherited fields are set first, then this type's own, so its own come last for a field of
      // the same name.
      RecordType all = new(Name, Description, ExtraKeys.Error, Closure, Module);
      foreach (FieldDefinition f in Parent?.Fields.Fields ?? Array.Empty<FieldDefinition>())
        { all.SetField(f); }
      foreach (FieldDefinition f in OwnFields?.Fields ?? Array.Empty<FieldDefinition>())
        { all.SetField(f); }
      return allFields = all;
      }
    }

  /// <summary>This type and then each type it extends, Error last.</summary>
  public IEnumerable<ErrorType> Chain()
    {
    // Each step reads Parent, which links that type. The loop ends because Link refuses a chain
    // that returns to a type.
    for (ErrorType? t = this; t != null; t = t.Parent)
      { yield return t; }
    }

  /// <summary>True when this type is <c>name</c> or one it extends.</summary>
  public bool IsA(string name) => Chain().Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

  /// <summary>Finds the type a user's <c>error</c> extends, checks it is an error type, and
  /// that following the chain does not lead back to this type.</summary>
  private void Link()
    {
    if (linked) { return; }
    // Marked before the lookup. Every failing path below clears it again.
    linked = true;
    // Only the root, Error, has no parent name.
    if (parentName == null) { return; }
    ErrorType? found = ErrorTypes.Find(parentName, Closure);
    if (found == null)
      {
      // Not yet linked, so that a later call also says that the parent is wrong.
      linked = false;
      string? suggestion = Spelling.Closest(parentName, ErrorTypes.Names(Closure));
      throw new KScriptException($"The error {Name} extends '{parentName}', which isn't an error type."
        + (suggestion == null ? $" Declare it with <error name=\"{parentName}\">." : $" Did you mean {suggestion}?"), "Name");
      }
    // Walks the raw parent fields and links no ancestors. A two-type cycle (A extends B, B extends
    // A) links A, then fails when B links and finds A's parent is B.
    for (ErrorType? t = found; t != null; t = t.parent)
      {
      if (ReferenceEquals(t, this))
        {
        linked = false;
        throw new KScriptException($"The error {Name} extends itself through {parentName}."
          + " Each error type extends one that doesn't lead back to it.", "Syntax");
        }
      }
    parent = found;
    }

  /// <summary>Builds the error's exception: the fields are checked against the declared
  /// fields, the message comes from the call or from the type's <c>msg</c>, and the values
  /// are attached to the exception for <c>$err.field</c>.</summary>
  public KScriptException Create(Interpreter interpreter, IReadOnlyList<object?>? args, IReadOnlyDictionary<string, object?>? named)
    {
    args ??= Array.Empty<object?>();
    named ??= new Dictionary<string, object?>();
    // Fields are only accepted by name. The single positional argument is the message.
    if (args.Count > 1)
      {
      throw new KScriptException($"{Name}() takes its fields by name, such as {Name}({Example()}), and at most one message.", "Argument");
      }

    string? message = args.Count == 1 ? Values.ToStr(args[0]) : null;
    object? cause = null;
    IDictionary<string, object?> fields = new Dictionary<string, object?>(StringComparer.Ordinal);
    foreach (KeyValuePair<string, object?> p in named)
      {
      switch (p.Key)
        {
        // A named message replaces a positional one. A null named message leaves the text to
        // MessageFor.
        case "message": message = p.Value == null ? null : Values.ToStr(p.Value); break;
        // cause and message are never stored as fields.
        case "cause": cause = p.Value; break;
        default: fields[p.Key] = p.Value; break;
        }
      }

    // The fields are checked against every declared field.
    RecordType all = Fields;
    // Built-in types declare no fields here, so their named values pass unchecked. A script's own
    // type is always checked, even with no fields.
    if (all.Fields.Count > 0 || !IsBuiltIn)
      {
      try { fields = (Record)Shapes.MapAs(interpreter, fields, all, Name + "()", Closure, Module!); }
      catch (KScriptException ex) when (ex.Type == "Shape")
        {
        // Each Shape problem is a map with a path and a message. The "$." prefix is dropped, so
        // "$.id" reads "id".
        string problems = string.Concat(((List<object>)ex.Fields["problems"])
          .Cast<Dictionary<string, object?>>()
          .Select(p => $"\n  {Values.ToStr(p["path"]).Replace("$.", string.Empty)}: {p["message"]}"));
        throw new KScriptException(Name + "() was given fields that don't fit it:" + problems
          + (all.Fields.Count > 0 ? "\nIts fields are: " + string.Join(", ", all.Fields.Select(f => f.Name + (f.Optional ? "?" : string.Empty) + ": " + f.Type)) + "." : "\n" + Name + " has no fields."), "Argument");
        }
      }

    // A cause may be a caught $err, an error in map form, or plain text, which becomes an Error
    // with that message.
    KScriptException? root = cause switch
      {
      null => null,
      ErrorValue err => err.Exception,
      Dictionary<string, object?> map => ErrorTypes.FromMap(map),
      string from => new KScriptException(from, "Error"),
      _ => throw new KScriptException($"The cause of a {Name} is an error, such as $err in a catch, not {Values.Describe(cause)}.", "Argument")
      };

    string text = message ?? MessageFor(interpreter, fields);
    // Declared carries the script's own type, because TypeOf finds only built-ins by name.
    KScriptException ex2 = new(text, Name, root) { Declared = this };
    foreach (KeyValuePair<string, object?> p in fields) { ex2.Fields[p.Key] = p.Value; }
    return ex2;
    }

  /// <summary>The message from the nearest <c>msg</c> down the chain, interpolated against
  /// the values. Without one, a script's own type gives its description or else its name,
  /// and a built-in its name.</summary>
  private string MessageFor(Interpreter interpreter, IDictionary<string, object?> values)
    {
    foreach (ErrorType t in Chain())
      {
      if (t.Message == null) { continue; }
      // The first type in the chain with a msg supplies the closure. A child scope keeps the field
      // values out of that closure.
      Scope scope = (t.Closure ?? Closure ?? new Scope()).Child();
      foreach (KeyValuePair<string, object?> p in values) { scope.Declare(p.Key, p.Value); }
      // The field values are declared as variables, so a msg can interpolate a field such as id.
      return interpreter.Interpolate(t.Message, scope, t.Module ?? Module!, false);
      }
    // Script type without msg or description, and every built-in: the type's name.
    return IsBuiltIn ? Name : Description ?? Name;
    }

  /// <summary>
  /// Fields id and model give "id: ..., model: ..."; a type with no fields suggests a message
  /// instead.
  /// </summary>
  private string Example() => Fields.Fields.Count > 0
    ? string.Join(", ", Fields.Fields.Select(f => f.Name + ": ..."))
    : "message: '...'";

  // IKObject.

  public string TypeName => "error_type";

  public string ToText() => Name;

  public bool TryGetMember(string name, out object? value)
    {
    switch (name)
      {
      case "name": value = Name; return true;
      // Reading Parent links the type, so this can throw for a bad parent name.
      case "extends": value = Parent?.Name; return true;
      // The status is boxed as a double, so 404 reads back as 404.0 rather than an int.
      case "status": value = Status is { } s ? (double)s : null; return true;
      case "description": value = Description; return true;
      case "fields": value = FieldList(); return true;
      }
    value = null;
    return false;
    }

  // The methods and fields of an error type, for the docs generator.
  internal static readonly (string Name, string Signature, string Returns, string Description)[] Methods =
    Array.Empty<(string Name, string Signature, string Returns, string Description)>();

  internal static readonly (string Name, string Kind, string Description)[] ValueFields =
    {
    ("name", "string", "The error type's name."),
    ("extends", "string", "The error type it extends, or null."),
    ("status", "number", "The HTTP status errors of this type carry, such as 404, or null."),
    ("description", "string", "What the error type is for, or null."),
    ("fields", "list", "The error's fields (its own and the ones it inherits): name, type, optional and description.")
    };

  public bool TryCallMethod(CallContext call, string name, out object? result)
    {
    switch (name)
      {
      case "new":
        // Always throws, whatever the arguments. Other method names return false.
        throw new KScriptException($"->new() is gone: call the error type to make an error, {Name}(...).", "Retired");
      }
    result = null;
    return false;
    }

  /// <summary>
  /// Lists inherited and own fields, each as a map with the four keys ValueFields documents.
  /// </summary>
  private List<object> FieldList() => Fields.Fields
    .Select(f => (object)new Dictionary<string, object?>
      {
      ["name"] = f.Name, ["type"] = f.Type.ToString(),
      ["optional"] = f.Optional, ["description"] = f.Description
      }).ToList();
  }
