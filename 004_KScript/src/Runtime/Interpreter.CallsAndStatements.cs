using KScript.Metadata;
using KScript.Runtime.Debugging;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ExprNode = KScript.Syntax.ExprNode;

namespace KScript.Runtime;

/// <summary>Executes code against a <see cref="Module"/> for server render, client render, and handlers.</summary>
public sealed partial class Interpreter
{
  /// <summary>
  /// A call to a user function without the debugger's stack: the same depth check as
  /// <see cref="Call"/>, then the function runs on the given arguments.
  /// </summary>
  internal object CallPlain(UserFunction fn, object[] args)
  {
    var box = Depth();
    var depth = box.Value + 1;
    if (depth > Options.MaxCallDepth || !RuntimeHelpers.TryEnsureSufficientExecutionStack())
      throw new KScriptException(
        $"Too much recursion: more than {Math.Min(depth - 1, Options.MaxCallDepth)} function calls inside each other.", "Limit");
    // The count rises only after the check passes, and the finally puts it back even when the call
    // throws. That way a caught error does not leave the count raised.
    box.Value = depth;
    try { return fn.CallPlain(this, args); }
    finally { box.Value = depth - 1; }
  }

  private StrongBox<int> Depth()
  {
    // Two interpreters on one thread: each keeps its own count.
    if (depthOwner == id)
      return depthBox;
    // The lookup runs only when another interpreter last used the cache. The next call from this
    // interpreter then skips it.
    var box = callDepth.Value!;
    depthBox = box;
    depthOwner = id;
    return box;
  }

  /// <summary>
  /// The plain-call case of CallResolved: the arguments bound positionally, no names.
  /// </summary>
  internal object CallResolvedPlain(object target, string name, List<object> args, Scope scope, EvalContext ctx, ExprNode node, CallSite site)
  {
    // The plain path skips the debugger's stack, so it is taken only without a debugger, and only
    // when TakesPlain accepts these arguments.
    if (target is UserFunction fn && Options.Debugger is null && fn.TakesPlain(args))
      return CallPlain(fn, args.ToArray());
    return CallResolved(target, name, args, null, scope, ctx, node, site);
  }

  /// <summary>
  /// The same for arguments that are already in an array.
  /// </summary>
  internal object CallResolvedPlain(object target, string name, object[] args, Scope scope, EvalContext ctx, ExprNode node, CallSite site)
  {
    if (target is UserFunction fn && Options.Debugger is null && fn.TakesPlain(args))
      return CallPlain(fn, args);
    return CallResolved(target, name, new List<object>(args), null, scope, ctx, node, site);
  }

  /// <summary>Calls a function. The back door for hosts and for the interpreter's own callbacks.</summary>
  public object Call(ICallable fn, System.Collections.Generic.IReadOnlyList<object> args, System.Collections.Generic.IReadOnlyDictionary<string, object>? named = null,
    Scope? scope = null, Module? module = null)
  {
    var box = Depth();
    var depth = box.Value + 1;
    // A deep expression recursion — binding power climbing, or a nested call parse — can run out
    // of stack before MaxCallDepth, so check the stack too; that is what makes the guard reliable.
    if (depth > Options.MaxCallDepth || !RuntimeHelpers.TryEnsureSufficientExecutionStack())
      // A script recursing forever hits the depth limit, and the host sees a KScriptException
      // rather than the native StackOverflow that kills the whole process.
      throw new KScriptException(
        $"Too much recursion: more than {Math.Min(depth - 1, Options.MaxCallDepth)} function calls inside each other.", "Limit");
    box.Value = depth;
    // The debugger's stack is used only while a debugger is attached. Without one, frame stays
    // null and nothing is left in the finally.
    var debug = Options.Debugger is null ? null : debugStack.Value;
    var frame = debug?.Enter(fn);
    try { return fn.Call(new CallContext(this, fn.Name, args, named, scope, module)); }
    finally
    {
      // Restored on every exit, including a throw. Without this, a script that catches a limit
      // error would keep a raised count.
      box.Value = depth - 1;
      if (frame is not null) debug!.Leave(frame);
    }
  }

  /// <summary>The values a $loop walks: a range goes through LoopRange, anything else is evaluated as it is.</summary>
  internal object EvaluateLoopSource(DecodedText text, Scope scope, Module module)
  {
    var parse = GetParse(module, text, ParseMode.Expression, false);
    var ctx = new EvalContext(module, text);
    // A range missing either end is evaluated as an ordinary expression. A full range has its ends
    // and optional step evaluated first.
    if (parse.Root is not RangeNode range || range.Start is null || range.End is null)
      return Evaluate(parse.Root, scope, ctx);
    var start = Evaluate(range.Start, scope, ctx);
    var end = Evaluate(range.End, scope, ctx);
    var step = range.Step is null ? null : Evaluate(range.Step, scope, ctx);
    return LoopRange(range, start, end, step, ctx);
  }

  public object EvaluateText(DecodedText text, Scope scope, Module module)
  {
    var parse = GetParse(module, text, ParseMode.Expression, false);
    return Evaluate(parse.Root, scope, new EvalContext(module, text));
  }

  public object EvaluateTyped(DecodedText text, Scope scope, Module module, string type) =>
    EvaluateTyped(text, scope, module, TypeRef.Parse(type));

  /// <summary>
  /// Evaluates a value that names a type. A type that asks for raw text keeps a bare word as its
  /// written text; a list of such a type reads each written item on its own.
  /// </summary>
  internal object EvaluateTyped(DecodedText text, Scope scope, Module module, TypeRef typeRef)
  {
    var kind = Shapes.RawTextKind(typeRef, scope, module);
    // Used only when the whole type is not raw and it is a list of depth one whose item type is
    // raw. Each written item is then read on its own.
    if (kind is null && typeRef is not null && typeRef.ListDepth == 1
        && RawListItems(text.Value) is { } items
        && Shapes.RawTextKind(typeRef.Item, scope, module) is { } itemKind)
      return items.Select(item => RawOrEvaluated(item, itemKind, text, scope, module)).ToList();
    if (kind is null)
      return EvaluateText(text, scope, module);
    var parse = ExpressionParser.ParseExpression(text.Value);
    // Text that does not parse is taken as its trimmed self rather than failing.
    if (!parse.Success || IsRawWord(parse.Root, kind, scope, module, true) || LooksRaw(text.Value, kind))
      return Quotes.UnquoteWhole(text.Value);
    return EvaluateText(text, scope, module);
  }

  private object RawOrEvaluated(string item, string kind, DecodedText whole, Scope scope, Module module)
  {
    var parse = ExpressionParser.ParseExpression(item);
    if (!parse.Success || IsRawWord(parse.Root, kind, scope, module, true) || LooksRaw(item, kind))
      return Quotes.UnquoteWhole(item);
    return Evaluate(parse.Root, scope, new EvalContext(module, whole));
  }

  /// <summary>An already parsed value of a declared type: a raw name or dotted path is its own text.</summary>
  internal object EvaluateTyped(ExprNode node, Scope scope, EvalContext ctx, TypeRef typeRef)
  {
    var kind = Shapes.RawTextKind(typeRef, scope, ctx.Module);
    if (kind is not null && IsRawWord(node, kind, scope, ctx.Module, true))
    {
      if (node is IdentifierNode identifier) return identifier.Name;
      if (node is MemberNode { DottedName: { } dotted }) return dotted;
    }
    return Evaluate(node, scope, ctx);
  }

  // Items are separated by commas at the top level; a separator inside brackets, braces, or quotes
  // is part of that item's own expression, and the bracket must close again for the list to close.
  internal static List<string>? RawListItems(string text)
  {
    var value = text.Trim();
    if (value.Length < 2 || value[0] != '[' || value[^1] != ']') return null;
    var items = new List<string>();
    var depth = 0;
    char quote = '\0';
    var start = 1;
    for (var i = 1; i < value.Length - 1; i++)
    {
      var c = value[i];
      if (quote != '\0')
      {
        // A backslash skips the next character, so an escaped quote does not end the string.
        if (c == '\\') i++;
        else if (c == quote) quote = '\0';
        continue;
      }
      switch (c)
      {
        case '"' or '\'': quote = c; break;
        case '(' or '[' or '{': depth++; break;
        // Brackets of different kinds are only counted, not paired. A closer with nothing open
        // ends the list as not raw.
        case ')' or ']' or '}': if (--depth < 0) return null; break;
        case ',' when depth == 0: items.Add(value[start..i]); start = i + 1; break;
      }
    }
    // An unclosed bracket or quote means the text is not a list of raw items.
    if (depth != 0 || quote != '\0') return null;
    var last = value[start..^1];
    // "[]" gives an empty list. "[a,]" adds an empty last item, and the check below then returns
    // null. Items keep their spaces: "[a, b]" gives "a" and " b".
    if (last.Trim().Length > 0 || items.Count > 0) items.Add(last);
    return items.Any(x => x.Trim().Length == 0) ? null : items;
  }

  /// <summary>
  /// Text that reads as raw by its look alone: a handle-shaped word for a handle type, or a path
  /// that starts with a slash and fills nothing in for a slash type.
  /// </summary>
  internal static bool LooksRaw(string text, string kind) =>
    (kind == "handle" && RawHandle.IsMatch(text.Trim())) ||
    (kind == "slash" && text.TrimStart().StartsWith('/') && !Lexer.SlashPathFillsIn(text));

  /// <summary>
  /// The expression is a bare word (or a path, or words joined by -, + or /) and the type asks for raw text.
  /// A name the module aliases is not raw; a name that reads as a money amount counts only where a type is declared.
  /// </summary>
  internal static bool IsRawWord(ExprNode node, string kind, Scope? scope, Module? module,
    bool typed = false)
  {
    switch (node)
    {
      case IdentifierNode id:
        // An aliased name stands for its alias. A money-amount name counts as raw only where a
        // type is declared.
        return (module is null || !module.Aliases.ContainsKey(id.Name)) && (typed || !MoneyLiterals.IsAmountName(id.Name));
      case CommandCallNode { ArgumentList: null }: return kind == "handle";
      case LiteralNode { Kind: LiteralKind.Number or LiteralKind.String, Template: null }: return kind == "slash";
      case MemberNode { NullSafe: false } member when kind is "word" or "slash":
        // A dotted name whose head is a declared type in scope reads as a member of that type, not
        // as raw text.
        if (member.Target is IdentifierNode head && scope is not null && scope.TryGet(head.Name, out var declared) && declared is IDeclaredType)
          return false;
        return IsRawPart(member.Target, kind, scope, module);
      // A joined path, or a handle made of pieces (log-out).
      case BinaryNode { Operator: "." } pair:
        return kind != "handle" && IsRawPart(pair.Left, kind, scope, module) && IsRawPart(pair.Right, kind, scope, module);
      case BinaryNode { Operator: "-" or "+" or "/" } joined:
        // One side must be a whole raw word; the other may be a bare number. So 2-3 is not raw,
        // while log-out and page-2 are. The recursive calls drop typed, so a money-amount name
        // inside a join is not raw.
        return (IsRawWord(joined.Left, kind, scope, module) && IsRawPart(joined.Right, kind, scope, module))
          || (IsRawPart(joined.Left, kind, scope, module) && IsRawWord(joined.Right, kind, scope, module));
      default: return false;
    }
  }
  /// <summary>
  /// A number may be one piece of a join, but a number alone is not a raw word.
  /// </summary>
  private static bool IsRawPart(ExprNode node, string kind, Scope? scope, Module? module) => node is LiteralNode { Kind: LiteralKind.Number } || IsRawWord(node, kind, scope, module);

  public System.Collections.Generic.List<object> EvaluateList(DecodedText text, Scope scope, Module module)
  {
    var parse = GetParse(module, text, ParseMode.List, false);
    var ctx = new EvalContext(module, text);
    return parse.Nodes.Select(n => Evaluate(n, scope, ctx)).ToList();
  }

  /// <summary>Runs a statement body. With <paramref name="declare"/> every assignment declares; with
  /// <paramref name="declareNew"/> a plain <c>=</c> to a name not yet in scope declares it.</summary>
  public void ExecuteStatements(DecodedText text, Scope scope, Module module, bool declare,
    bool declareNew = false)
  {
    var parse = GetParse(module, text, ParseMode.Statements, false);
    var ctx = new EvalContext(module, text);
    foreach (var statement in parse.Nodes)
    {
      if (statement is AssignmentNode assignment)
      {
        Assign(assignment, scope, ctx,
          declare || (declareNew && assignment.Operator == "="
            && assignment.Target is VariableNode or IdentifierNode
            // A name already in scope is assigned, not declared again.
            && !scope.Has(assignment.Name)));
      }
      else if (StatementElement(statement, text, scope, module) is { } element)
      {
        ExecuteElement(element, scope, module, null);
      }
      else Evaluate(statement, scope, ctx);
    }
  }

  /// <summary>
  /// A statement that calls a component the module defines, under a name the scope does not hide.
  /// The element is read and checked once per call node and kept; any other statement gives null.
  /// </summary>
  internal MarkupElement? StatementElement(ExprNode node, DecodedText text, Scope scope, Module module)
  {
    // A name in scope hides a component of the same name, so that statement is an ordinary call.
    if (node is not CallNode { Callee: IdentifierNode callee } call
        || scope.Has(callee.Name)
        || !module.Elements.TryGetValue(callee.Name, out var definition))
      return null;
    // The result is kept per call node, so reading and checking run once. A failed read is kept
    // too, as a site with no element.
    return statementElements.GetValue(call, _ =>
    {
      var parsed = StatementElements.Read(text, call, _ => definition.Info);
      if (parsed is not null) CheckElement(module, parsed);
      return new StatementSite(parsed);
    }).Element;
  }

  /// <summary>
  /// Runs a handler body: shorthand steps, a lone bool variable that is toggled, a lone variable
  /// that holds a function (or names one of the component's methods), or plain statements.
  /// </summary>
  public void RunHandler(DecodedText text, Scope scope, Module module, bool bareBool = true)
  {
    if (HandlerShorthands.IsShorthand(text?.Value))
    {
      RunShorthands(text!, scope, module, !bareBool);
      return;
    }
    var parse = GetParse(module, text, ParseMode.Statements, false);
    // Only a body that is one bare variable gets these meanings. Anything else runs as statements.
    if (parse.Nodes is [VariableNode variable])
    {
      if (scope.TryGet(variable.Name, out var body) && body is bool expanded)
      {
        if (!bareBool)
          throw Fail(variable, new EvalContext(module, text), HandlerShorthands.BareBoolMessage("$" + variable.Name), "Syntax");
        scope.Assign(variable.Name, !expanded);
        return;
      }
      // An undefined name that is not a method either falls through to the statements below.
      if (CallHandlerValue(variable, text, scope, module, Array.Empty<object>()))
        return;
    }
    ExecuteStatements(text, scope, module, false);
  }

  private bool CallHandlerValue(VariableNode variable, DecodedText text, Scope scope, Module module, object[] args)
  {
    // Methods are looked up only when the name is not in scope, so a variable hides a method of
    // the same name.
    if (!scope.TryGet(variable.Name, out var value))
    {
      if (scope.TryGet("this", out var receiver)
        && receiver is Record r
        && r.Type.OwnMethods.TryGetValue(variable.Name, out var method))
      {
        var owner = r.Type.MethodOwner(variable.Name, method);
        Call(DeclareFunction(method,
          CatchClauses.BindReceiver(owner.Closure, r, true), owner.Module, r.Type.Catches, r), args, null, scope, module);
        return true;
      }
      return false;
    }
    if (value is ICallable fn)
    {
      Call(fn, args, null, scope, module);
      return true;
    }
    throw Fail(variable, new EvalContext(module, text),
      $"A handler that is one value calls a function, and ${variable.Name} is {Values.Describe(value)}. " +
      $"Write statements instead, such as {variable.Name} = ….", "Type");
  }
  private static IReadOnlyList<string>? EnumValuesOf(ExprNode field, Scope scope)
  {
    var name = FieldName(field);
    if (name is null || !scope.TryGet("this", out var self) || self is not Record record) return null;
    var typeName = record.Type.Field(name)?.Type?.Name;
    // Cycling needs the field's type name to be an enum in scope; otherwise through: must be
    // given.
    if (typeName is not null && scope.TryGet(typeName, out var alternatives)
        && alternatives is EnumType values) return values.Names;
    return null;
  }
  private static double? MinOf(ExprNode field, Scope scope)
  {
    var name = FieldName(field);
    if (name is not null && scope.TryGet("this", out var self) && self is Record record)
    {
      var type = record.Type.Field(name)?.Type;
      object? minimum = null;
      if (type?.Args != null && type.Args.TryGetValue("min", out var min))
        minimum = min;
      else if (type is not null && scope.TryGet(type.Name, out var declared) && declared is RefinedType refined)
        refined.Rules.Options.TryGetValue("min", out minimum);
      // The minimum goes through text to a number, so a declared min of either kind is read the
      // same way.
      if (minimum is not null && Values.TryNumber(Values.ToStr(minimum), out var floor)) return floor;
    }
    return null;
  }
  private static string? DateMove(object by) =>
    Values.Unwrap(by) is double
      ? "A date moves by a duration ($date + 1d, $date - 2h) or by calendar units ($date->add(days: 1)), not by a plain number."
      : Values.DateMovesOnlyByDuration(Values.Describe(by));
  private static string? FieldName(ExprNode node) => node is VariableNode variable ? variable.Name : null;

  private void Assign(ExprNode field, object value, Scope scope, EvalContext ctx)
  {
    var raw = ctx.Origin.Value[field.Span.Start..field.Span.End];
    if (field is VariableNode name && !raw.StartsWith("$.", StringComparison.Ordinal))
      scope.Assign(name.Name, value);
    else
    {
      // The value is declared in a child scope, so the shorthand name never lands in the handler's
      // own scope.
      var substitute = new Scope(scope);
      substitute.Declare("shorthand_value", value, false);
      raw = raw.StartsWith("$.", StringComparison.Ordinal) ? raw[2..] : raw.StartsWith('$') ? raw[1..] : raw;
      // For a field written $.count the raw text becomes count, and the statement reads count =
      // $shorthand_value. The value goes in through a variable, so it is never turned back into
      // text.
      var source = $"{raw} = $shorthand_value";
      var start = ctx.ToSource(field.Span.Start) ?? 0;
      // Every character of the made-up statement maps to the field's own source offset, so an
      // error inside it points at the field. The extra entry covers the end offset, one past the
      // last character.
      ExecuteStatements(new DecodedText(source, Enumerable.Repeat(start, source.Length + 1).ToArray()), substitute, ctx.Module, false);
    }
  }
  private bool DefaultOf(Scope scope, string name, out object? value)
  {
    value = null;
    // Defaults a host put into the scope come first, then the record type's own.
    if (scope.TryGet("\0defaults", out var lookup) && lookup is FieldDefault fromHost
        && fromHost(name, out value)) return true;
    if (scope.TryGet("this", out var self) && self is Record record)
      return record.Type.TryDefault(this, name, out value);
    return false;
  }
  private void RunShorthands(DecodedText whole, Scope scope, Module module, bool page)
  {
    var shorthand = HandlerShorthands.Read(whole.Value);
    // A parse error is reported before any other problem, and only the first of each.
    if (shorthand.Parse.Errors.FirstOrDefault() is { } failure)
      throw new KScriptException(failure.Message, "Syntax") { Offset = whole.ToSource(failure.Span.Start), OffsetModule = module };
    if (shorthand.Problems.Count > 0)
    {
      var error = new KScriptException(shorthand.Problems[0].Item2, "Syntax")
      {
        Offset = whole.ToSource(shorthand.Problems[0].Item1.Start),
        OffsetModule = module
      };
      throw error;
    }
    var ctx = new EvalContext(module, whole);
    // Modifiers are allowed only on the page. Elsewhere the first one is an error.
    if (!page && shorthand.Modifiers.Count > 0)
    {
      var modifier = shorthand.Modifiers[0].Item2;
      throw Fail(modifier, ctx, HandlerShorthands.WindowModifierMessage(modifier.Name), "Syntax");
    }
    var keys = shorthand.ModifierArgument("key");
    // When keys are given and the event does not match, or there is no event, the handler does
    // nothing.
    if (keys is not null && !HandlerShorthands.KeyMatches(keys.Value, scope.TryGet("event", out var key) ? key as IReadOnlyDictionary<string, object?> : null)) return;
    foreach (var step in shorthand.Steps)
    {
      if (step.Action.Name == "reset")
      {
        var fields = step.Value.Value is ListNode list ? list.Items : new List<ExprNode> { step.Value.Value };
        foreach (var field in fields)
        {
          var name = FieldName(field) ?? throw Fail(field, ctx, "reset: takes a field, such as reset: $draft, or a list of them: reset: [$title, $done].", "Syntax");
          if (!DefaultOf(scope, name, out var restored))
            throw Fail(field, ctx, $"reset: puts a field back to the value it starts with, and ${name} has none here. Use set: ${name}, to: … instead.", "Name");
          Assign(field, restored!, scope, ctx);
        }
        continue;
      }
      if (step.Action.Name == "cycle")
      {
        var current = Evaluate(step.Value.Value, scope, ctx);
        var through = step.Companion is null
          ? EnumValuesOf(step.Value.Value, scope) is { } values ? values.Cast<object>().ToList()
            : throw Fail(step.Value.Value, ctx, $"cycle: goes through an enum's values, and {whole.Value[step.Value.Value.Span.Start..step.Value.Value.Span.End]} is {Values.Describe(current)}. Give the values with through: [...].", "Type")
          : Evaluate(step.Companion.Value, scope, ctx) as List<object>
            ?? throw Fail(step.Companion.Value, ctx, "through: takes a list of the values to go through: through: ['list', 'grid'].", "Type");
        // An empty through: list has no next value.
        if (through.Count == 0) throw Fail(step.Companion.Value, ctx, "through: needs at least one value.", "Value");
        var at = through.FindIndex(v => Values.LooseEquals(v, current));
        // A value not in the list gives index -1, so the field moves to the first value. With
        // through ['list', 'grid'], 'grid' (index 1) gives (1 + 1) % 2 = 0, back to 'list'.
        Assign(step.Value.Value, through[(at + 1) % through.Count], scope, ctx);
        continue;
      }
      if (step.Action.Name == "call")
      {
        // A list gives the arguments one by one; any other value is the only argument.
        var args = step.Companion is null ? Array.Empty<object>() : Evaluate(step.Companion.Value, scope, ctx) switch { List<object> list => list.ToArray(), var single => new[] { single } };
        if (step.Value.Value is VariableNode variable)
        {
          if (!CallHandlerValue(variable, whole, scope, module, args))
            throw Fail(variable, ctx, $"call: needs a function or one of the component's methods, and ${variable.Name} is not defined.", "Name");
        }
        else if (Evaluate(step.Value.Value, scope, ctx) is ICallable fn)
          Call(fn, args, null, scope, module);
        else
          throw Fail(step.Value.Value, ctx, "call: needs a function or one of the component's methods.", "Type");
        continue;
      }
      // The field's value is checked only for bool, number and list. Other types always pass.
      if (step.Action.FieldType is { } checkTarget
        && Evaluate(step.Field, scope, ctx) is var guarded
        && (checkTarget switch { "bool" => guarded is bool, "number" => guarded is double or int or long or decimal or BigInteger, "list" => guarded is List<object>, _ => true }) == false)
      {
        var written = whole.Value[step.Field.Span.Start..step.Field.Span.End];
        throw Fail(step.Field, ctx, HandlerShorthands.FieldTypeMessage(step.Action, written, Values.Describe(guarded)), "Type");
      }
      // A field with a minimum is clamped instead of going through the generic statement. With 3,
      // by: 5 and min 0 it becomes 0.
      if (step.Action.Name == "decrement" && MinOf(step.Field, scope) is { } floor)
      {
        var by = step.Companion is null ? 1 : Values.ToNumber(Evaluate(step.Companion.Value, scope, ctx), "by:");
        var before = Values.ToNumber(Evaluate(step.Field, scope, ctx), "decrement:");
        Assign(step.Field, Math.Max(before - by, floor), scope, ctx);
        continue;
      }
      // Every other step becomes statement text. Its map sends each position back into the
      // handler's source.
      var (source, map) = HandlerShorthands.Statement(step, whole.Value)!.Value;
      ExecuteStatements(new DecodedText(source, map.Select(whole.ToSource).ToArray()), scope, module, false);
    }
  }

  /// <summary>Renders interpolation <c>{expr}</c> using module semantics (<c>$entity.prop</c>, <c>$$const</c>, mutable bindings). When <paramref name="bareReferences"/> is true, a standalone path <c>product.name</c> is also treated as an expression (property-group chrome strings).</summary>
  public string Interpolate(DecodedText text, Scope scope, Module module, bool bareReferences, Func<string, string>? escape = null) => Interpolate(text, scope, module, bareReferences, escape, Values.ToStr, TextLiterals.None);
}
