using KScript.Runtime.Dependencies;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>A <c>&lt;method&gt;</c> grafted onto an existing type: the receiver type, the
/// method's name, its body, and where it was declared.</summary>
internal sealed class ExtensionMethod
  {
  /// <summary>
  /// The receiver is kept as a name, not a type.
  /// </summary>
  public ExtensionMethod(string receiver, string name, MarkupElement element, Scope? closure,
    Module? module, bool isOverride)
    {
    Receiver = receiver;
    Name = name;
    Element = element;
    Closure = closure;
    Module = module;
    // An extension without Override is not meant to replace an existing method.
    Override = isOverride;
    }

  public string Receiver { get; }
  public string Name { get; }
  public MarkupElement Element { get; }
  public Scope? Closure { get; }
  public Module? Module { get; }

  /// <summary>True when the script asks to replace an existing method of the receiver's type.</summary>
  public bool Override { get; }

  /// <summary>Where the method was declared: its module's name and line.</summary>
  public string Where => $"{Module!.DisplayName} line {Module!.PositionOf(Element.Span.Start).Line}";
  }

/// <summary>The modules that declare methods with a <c>&lt;methods&gt;</c> element, and the
/// modules of the project's native types still to load.</summary>
internal sealed class ProjectExtensionSet
  {
  /// <summary>Every module with a <c>&lt;methods&gt;</c> element.</summary>
  public List<Module> Modules { get; } = new();

  /// <summary>The methods among them whose receiver is a native type, still to load.</summary>
  public List<Module> Natives { get; } = new();

  /// <summary>
  /// One scope shared by all native-type extensions, separate from any module's scope.
  /// </summary>
  public Scope NativeScope { get; } = new(null);
  }
