/*
 * Works out a static TypeShape for KScript expressions while a document is analysed. It reads
 * symbols from the analysis' scopes, markup elements, recorded literal tables and the language
 * catalog. Infer is the recursive dispatcher over expression nodes: it hands command calls to
 * InferCommand and method calls and pipes to InferMethod, and both of those call back into Infer
 * for arguments and receivers. TypeNamed turns written type text into shapes, and the generic
 * helpers bind a function's type parameters from argument shapes to give a concrete return. When
 * nothing can be determined, most paths return TypeShape.Unknown rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Runtime;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Analysis;

/// <summary>
/// Every lookup goes through the one DocumentAnalysis given at construction, so source offsets
/// passed around here are offsets into that analysis' source, converted from region-local positions
/// with region.Source.ToSource.
/// </summary>
public sealed class TypeInference
{
    /// <summary>
    /// Supplies built-in commands, methods and field contracts; the constructor substitutes
    /// LanguageCatalog.Default when given null.
    /// </summary>
    private readonly LanguageCatalog catalog;
    /// <summary>
    /// The analysis whose scopes, regions, markup and literal tables nearly every step reads; the
    /// constructor does not check it for null.
    /// </summary>
    private readonly DocumentAnalysis result;

    public TypeInference(LanguageCatalog catalog, DocumentAnalysis analysis)
    {
        this.catalog = catalog ?? LanguageCatalog.Default;
        result = analysis;
    }

    /// <summary>
    /// With reference true, the command is written without an argument list and is used as a value,
    /// so the result is a "fn" shape rather than a call result. Functions in scope are tried before
    /// catalog commands. Catalog commands are then checked in order: an `as` mapping, a read_json
    /// file shape, inject, database tables, a built-in return shape, and finally the plain return
    /// type. A name that is neither a function nor a catalog command gives Unknown.
    /// </summary>
    private TypeShape InferCommand(CommandCallNode c, ExpressionRegion region, bool reference)
    {
            // The lookup uses the name's source offset, so only a function visible at the call
            // site counts; a dotted name can also resolve through an import member (see
            // FunctionNamed).
            Symbol local = FunctionNamed(c.Name, region.Source.ToSource(c.NameSpan.Start));
            if (local is not null)
            {
                if (!reference)
                {
                    // Only a real call can bind generics: a function with generics "T" that
                    // returns a list of T, called with a number for a T parameter, gives a list of
                    // number.
                    TypeShape generic = GenericReturn(local, c, region);
                    if (generic is not null) return generic;
                }
                // Without a generic binding, the function's declared return shape is used.
                return reference ? new TypeShape("fn") : local.ReturnShape;
            }
            CallableInfo callable = catalog.GetCommand(c.Name);
            if (callable is null) return TypeShape.Unknown;
            if (reference) return new TypeShape("fn");
            TypeShape jsonShape = null;
            // A read_json call whose first argument is a string literal asks the analysis for a
            // shape recorded for that file; that shape then feeds the `as` mapping or is returned
            // as it is.
            if (callable.Name == "read_json" && c.Arguments.Count > 0
                && c.Arguments[0].Value is LiteralNode jsonFile && jsonFile.Kind == LiteralKind.String)
                jsonShape = result.JsonFileShape(jsonFile.Value);
            // A piped count of 0 is passed because every argument is written inside the call
            // itself.
            TypeShape mapped = MappedShape(callable, c.Arguments, 0, jsonShape, region);
            if (mapped is not null)
                return callable.ReturnType == "list" && mapped.Type != "list"
                    ? new TypeShape("list") { Element = mapped } : mapped;
            if (jsonShape is not null)
                return jsonShape;
            if (callable.Name == "inject")
            {
                // inject names the model directly: the result is the model's instance.
                // inject(value, model) names it explicitly.
                ExprNode model = c.Arguments.FirstOrDefault(a => a.Name is null || a.Name == "model")?.Value;
                // Only a model shape that has a known instance yields that instance; otherwise the
                // later checks still run.
                if (model is not null && Infer(model, region) is { Kind: "model" } shape && shape.Instance is { } instance)
                    return instance;
            }
            // A database command with no table argument gives the database itself; with a table it
            // gives a query named after the table, whose instance is the row shape found at the
            // call's offset.
            if (DataTables.IsDb(callable))
            {
                ArgumentNode tableArg = DataTables.TableArgument(c.Arguments);
                if (tableArg is null)
                    return new TypeShape("database");
                string table = DataTables.TableName(tableArg);
                return new TypeShape("query") { Name = table, Instance = DataTables.Row(result, table, region.Source.ToSource(c.Span.Start)) };
            }
            // For a list shape the result fields come from its element; otherwise they come from
            // the shape itself.
            if (callable.ReturnShape is not null && ShapeText.Parse(callable.ReturnShape) is { } builtin)
            {
                // A built-in whose result is a data shape also stamps the instance shape of
                // each argument that fills a result field onto that field.
                var shaped = builtin.Type == "list" ? builtin.Element?.Fields : builtin.Fields;
                // Only the first signature's parameters are searched for ResultField links.
                var parameters = callable.Signatures.FirstOrDefault()?.Parameters ?? Array.Empty<ParameterInfo>();
                for (int i = 0; i < parameters.Count && shaped is not null; i++)
                {
                    var parameter = parameters[i];
                    if (parameter.ResultField is null)
                        continue;
                    // An argument is matched by the parameter's name first, then by position when
                    // the argument in that position is unnamed.
                    ExprNode argument = c.Arguments.FirstOrDefault(argument => argument.Name == parameter.Name)?.Value
                        ?? (i < c.Arguments.Count && c.Arguments[i].Name is null ? c.Arguments[i].Value : null);
                    if (argument is null)
                        continue;
                    // Only the argument's Instance is stamped onto the field, so an argument shape
                    // with no instance leaves the parsed field as it was.
                    TypeShape shape = Infer(argument, region).Instance;
                    if (shape is not null)
                        shaped[parameter.ResultField] = new FieldInfo(parameter.ResultField, shape, default, null, null);
                }
                return builtin;
            }
            // Fallback: a shape of the catalog's return type name; files also gives its items the
            // "file" shape.
            TypeShape returned = new(callable.ReturnType);
            if (callable.Name == "files")
                returned.Element = new TypeShape("file");
            return returned;
    }

    /// <summary>
    /// Scope lookups are keyed by source offsets, so the region-local name span is mapped to source
    /// coordinates first.
    /// </summary>
    private static TextSpan VariableNameSpan(VariableNode v, ExpressionRegion region) => region.Source.ToSource(v.NameSpan);

    /// <summary>
    /// An expression body is inferred directly; a block body is resolved through its return
    /// elements.
    /// </summary>
    public TypeShape LambdaResult(LambdaNode lambda, ExpressionRegion region)
    {
        if (lambda.Body is not FunctionBlockNode block)
            return Infer(lambda.Body, region);
        return BlockResult(block, region);
    }

    /// <summary>
    /// The fn element at the block's start is found, then every region that is the value attribute
    /// of a return element whose nearest fn ancestor is that element is scanned. Returns inside
    /// nested fns are excluded by the nearest-ancestor test. The first return whose shape is not
    /// "any" decides the result; with no fn element, or no typed return, the result is Unknown.
    /// </summary>
    private TypeShape BlockResult(FunctionBlockNode block, ExpressionRegion region)
    {
        MarkupElement body = result.Markup.FunctionBlockAt(region.Source.ToSource(block.Span.Start));
        if (body is null)
            return TypeShape.Unknown;
        foreach (ExpressionRegion r in result.Regions.Where(r =>
            r.Element is { Name: "return" } ret && r.Attribute?.Name == "value"
            && ret.Ancestors().FirstOrDefault(a => a.Name == "fn") == body && r.Parse?.Root is not null))
        {
            TypeShape shape = Infer(r.Parse.Root, r);
            if (shape.Type != "any")
                return shape;
        }
        return TypeShape.Unknown;
    }

    /// <summary>
    /// C# takes the first matching case, so the specific patterns (set casts, dot lambdas, error,
    /// job and type constructor calls, pattern literal words, operator groups) must stay above the
    /// general case for the same node type.
    /// </summary>
    public TypeShape Infer(ExprNode node, ExpressionRegion region)
    {
        // An identifier or binary expression whose source span is recorded as a money literal is
        // money before any other rule is tried.
        if ((node is IdentifierNode || node is BinaryNode)
            && result.MoneyLiterals.ContainsKey(region.Source.ToSource(node.Span)))
            return new TypeShape("money");
        switch (node)
        {
            // Casting to set keeps the element of a list or set value; casting any other value
            // gives a set with no element.
            case CastNode { TypeName: "set" } set:
            {
                TypeShape value = Infer(set.Value, region);
                return new TypeShape("set") { Element = value.Type is "list" or "set" ? value.Element : null };
            }
            case CastNode cast:
                // Other casts resolve their written type name at the type's offset; an unknown
                // name gives Unknown.
                return TypeNamed(cast.TypeName, region.Source.ToSource(cast.TypeSpan.Start)) ?? TypeShape.Unknown;
            case LiteralNode l:
                // A string literal takes its type from its fence tag through StringBlock.
                // NotNumber marks a plain string with no fence and no template whose text is not a
                // number: "abc" is marked, "42" is not.
                return new TypeShape(l.Kind == LiteralKind.String ? StringBlock.ValueType(l.FenceTag) : LiteralKinds.TypeName(l.Kind))
                {
                    NotNumber = l.Kind == LiteralKind.String && l.FenceTag is null && l.Template is null && !NumberText.IsNumber(l.Value)
                };
            case ListNode list:
            {
                TypeShape shape = new("list");
                // An empty list literal gets no element shape.
                if (list.Items.Count > 0)
                {
                    TypeShape first = Infer(list.Items[0], region);
                    List<TypeShape> rest = list.Items.Skip(1).Select(item => Infer(item, region)).ToList();
                    // Refinement shapes are unified; named shapes must all share the same name and
                    // type; maps merge their fields; any other items must all share the first
                    // item's Type, otherwise the element is Unknown. For example, [1, 2] gives a
                    // list of number, and [1, "a"] gives a list of Unknown.
                    if (first.RefinementBase is not null)
                        shape.Element = Analyzer.Unify(rest.Prepend(first).ToList());
                    else if (first.Name is not null && rest.All(t => t.Name == first.Name && t.Type == first.Type))
                        shape.Element = first;
                    else if (first.Type == "map")
                    {
                        // Items that are each a map merge their fields into one map, the
                        // earliest item's field winning where keys repeat.
                        TypeShape merged = new("map");
                        foreach (TypeShape item in rest.Prepend(first))
                            foreach (var field in item.Fields)
                                merged.Fields.TryAdd(field.Key, field.Value);
                        shape.Element = merged;
                    }
                    else
                        shape.Element = rest.All(t => t.Type == first.Type) ? first : TypeShape.Unknown;
                }
                return shape;
            }
            case MapNode map:
            {
                TypeShape shape = new("map");
                // TryAdd ignores repeated keys, so the first entry for a key wins; each field
                // keeps its key's source span.
                foreach (MapEntryNode entry in map.Entries)
                    shape.Fields.TryAdd(entry.Key, new FieldInfo(entry.Key, Infer(entry.Value, region), region.Source.ToSource(entry.KeySpan)));
                return shape;
            }
            case RangeNode range:
            {
                // A range over numbers is a list of numbers; over a native type its result is
                // what that type's `..` operator declares.
                NativeOperatorInfo op = NativeRange(range, region);
                return op is null
                    ? new TypeShape("list") { Element = new TypeShape("number") }
                    : ShapeOfTypeName(op.Result);
            }
            // A dot lambda takes the shape recorded for it in DotShapes. A recorded null means the
            // body is rewritten as method calls and inferred; a lambda missing from the table
            // gives Unknown.
            case LambdaNode { DotName: not null } lambda:
                return result.DotShapes.TryGetValue(lambda, out TypeShape record)
                    ? record ?? Infer(ExpressionParser.DotMethodCalls(lambda.Body), region)
                    : TypeShape.Unknown;
            case LambdaNode lambda:
                // Any other lambda is an fn value that carries only its parameter count.
                return new TypeShape("fn") { Arity = lambda.Parameters.Count };
            case VariableNode v:
                // The scope chain is searched from the innermost scope at the name's source
                // offset; an unbound variable gives Unknown.
                return result.RootScope.Innermost(VariableNameSpan(v, region).Start)
                    .Lookup(v.Name, VariableNameSpan(v, region).Start, false)?.Shape ?? TypeShape.Unknown;
            // Calling an error type gives its instance, or the base error shape when it has none.
            case CallNode { Callee: IdentifierNode okName } call
                when ErrorTypeNamed(okName, region) is TypeShape okConverter:
                return okConverter.Instance ?? Analyzer.BaseErrorShape(0);
            // Calling a job type gives its instance, or a bare job shape named after it.
            case CallNode { Callee: IdentifierNode taskName } call2
                when JobTypeNamed(taskName, region) is TypeShape jobConverter:
                return jobConverter.Instance ?? new TypeShape("job") { Name = taskName.Name };
            // Calling an enum converts to a string; calling a type gives its instance, and a type
            // with no instance gives Unknown.
            case CallNode { Callee: IdentifierNode enumId } call
                when TypeSymbolNamed(enumId, region) is { } converter:
            {
                if (converter.EnumValues is not null)
                    return new TypeShape("string");
                TypeShape instance = converter.Shape.Instance;
                if (instance is null)
                    return TypeShape.Unknown;
                // list(things) is a list of the conversion's result, not the conversion itself:
                // pluck("name") over it then finds those columns from the target's instance.
                ArgumentNode sole = call.Arguments.FirstOrDefault(a => a.Name is null);
                return sole is not null && Infer(sole.Value, region).Type == "list"
                    && instance.Type == "map" && instance.RefinementBase is null
                        ? new TypeShape("list") { Element = instance }
                        : instance;
            }
            // A bare error type name, declared or built in, stands for the type itself, not an
            // instance.
            case IdentifierNode errorName
                when ErrorTypeNamed(errorName, region) is TypeShape errorType:
                return errorType;
            // A bare type or enum name is the symbol's own shape, that is the type; the call cases
            // above turn it into an instance.
            case IdentifierNode id when TypeSymbolNamed(id, region) is { } converter:
                return converter.Shape;
            // Words recorded as pattern literal types, keyed by their start offset, stand for an
            // instance of the recorded type.
            case IdentifierNode word
                when result.PatternLiteralTypes.TryGetValue(region.Source.ToSource(word.Span.Start), out Symbol wordType):
                return wordType.Shape.Instance;
            // Binary and member expressions whose span is recorded as a pattern literal word stand
            // for an instance of that word's type.
            case BinaryNode or MemberNode
                when result.PatternLiteralWords.TryGetValue(region.Source.ToSource(node.Span), out Symbol word):
                return word.Shape.Instance;
            case MemberNode member:
            {
                // When the target names an enum and the member is one of its values (ordinal
                // match), the result is a string shape tied to that enum.
                if (member.Target is IdentifierNode t)
                {
                    int offset = region.Source.ToSource(t.Span.Start);
                    if (result.RootScope.Innermost(offset).Lookup(t.Name, offset, false) is { EnumValues: { } names } enumeration
                        && names.Contains(member.Name, StringComparer.Ordinal))
                        return EnumMember(enumeration);
                }
                TypeShape receiver = Infer(member.Target, region);
                // A field the receiver already knows wins; otherwise the catalog contract is
                // looked up by the receiver's Kind, then by its Type.
                if (receiver.Fields.TryGetValue(member.Name, out FieldInfo field))
                    return field.Shape;
                // A field the catalog declares for the receiver's kind or type names its own type.
                ValueFieldInfo contract = catalog.GetField(receiver.Kind, member.Name) ?? catalog.GetField(receiver.Type, member.Name);
                return contract?.Type is string contractType and not "any"
                    ? new TypeShape(contract.Type) { Declared = true }
                    : TypeShape.Unknown;
            }
            case IndexNode index:
            {
                TypeShape target = Infer(index.Target, region);
                // Indexing a list gives its element whatever the index; indexing a map resolves
                // only a literal key that names a known field.
                if (target.Type == "list")
                    return target.Element ?? TypeShape.Unknown;
                if (target.Type == "map" && index.Index is LiteralNode key && target.Fields.TryGetValue(key.Value, out FieldInfo value))
                    return value.Shape;
                return TypeShape.Unknown;
            }
            case CommandCallNode command:
                // A command with no argument list is being used as a value, so reference is true.
                return InferCommand(command, region, command.ArgumentList is null);
            case MethodCallNode method:
            {
                TypeShape methodTarget = Infer(method.Target, region);
                // list.map with a single lambda takes its element from the lambda's result; an
                // "any" result leaves the element unset.
                if (methodTarget.Type == "list" && method.Name == "map" && method.Arguments.Count == 1
                    && method.Arguments[0].Value is LambdaNode mapper)
                {
                    TypeShape shaped = LambdaResult(mapper, region);
                    return shaped.Type == "any" ? new TypeShape("list") : new TypeShape("list") { Element = shaped };
                }
                return InferMethod(method.Name, methodTarget, method.Arguments, region);
            }
            case PipeNode pipe:
            {
                // The left side becomes the receiver. A call on the right names either a function
                // in scope, whose declared return wins, or a method applied to that receiver.
                TypeShape receiver = Infer(pipe.Left, region);
                if (pipe.Right is CallNode { Callee: IdentifierNode built } call)
                {
                    Symbol symbol = FunctionNamed(built.Name, region.Source.ToSource(built.Span.Start));
                    return symbol is not null ? symbol.ReturnShape : InferMethod(built.Name, receiver, call.Arguments, region);
                }
                if (pipe.Right is CommandCallNode callCommand)
                    return InferCommand(callCommand, region, false);
                return TypeShape.Unknown;
            }
            // A native operand uses its type's unary minus result; when there is none, matching
            // falls through to the next case.
            case UnaryNode { Operator: "-" } negation
                when NativeNegation(Infer(negation.Operand, region)) is { } minus:
                return ShapeOfTypeName(minus.Result);
            case UnaryNode unary:
                // Any other unary gives bool for not and number otherwise.
                return unary.Operator == "not" ? new TypeShape("bool") : new TypeShape("number");
            case ChainNode chain:
                return new TypeShape("bool");
            case BinaryNode { Operator: "==" or "!=" or "<" or ">" or "<=" or ">=" or "and" or "or" or "===" or "!==" }:
                return new TypeShape("bool");
            case BinaryNode { Operator: "??" } binary:
            {
                TypeShape first = Infer(binary.Left, region);
                // The left shape is kept unless it is "any" or "null", in which case the right
                // side's shape is used.
                return first.Type is "any" or "null" ? Infer(binary.Right, region) : first;
            }
            case BinaryNode binary:
            {
                TypeShape left = Infer(binary.Left, region);
                TypeShape right = Infer(binary.Right, region);
                // A combination with a native operand takes the result the native operator
                // table declares for it.
                if (NativeBinary(binary.Operator, left, right) is { } op)
                    return ShapeOfTypeName(op.Result);
                switch (binary.Operator)
                {
                    case "in": return new TypeShape("bool");
                    case "+" or "-" when left.Type == "set":
                        // A declared set operand gives a new undeclared set with the same element;
                        // an inferred set is returned as it is.
                        return left.Declared ? new TypeShape("set") { Element = left.Element } : left;
                    case "+":
                        // A string on either side gives a string ("a" + 1); a list on the left
                        // keeps the list's shape; two numbers give a number; any other mix is
                        // Unknown.
                        if (left.Type == "string" || right.Type == "string") return new TypeShape("string");
                        if (left.Type == "list") return left;
                        return left.Type == "number" && right.Type == "number" ? new TypeShape("number") : TypeShape.Unknown;
                    case "*":
                        // Only a string on the left stays a string; every other * goes to the
                        // default rule.
                        if (left.Type == "string") return new TypeShape("string");
                        goto default;
                    case "+" or "-" when left.Type == "date" && right.Type == "date":
                        return ShapeOfTypeName("duration");
                    default:
                        // The default is number unless an operand is native, or is a bare word
                        // that no scope, money literal or pattern literal explains: `a - 1` with
                        // `a` unbound gives Unknown.
                        return NativeTypes.IsNative(OperandType(left)) || NativeTypes.IsNative(OperandType(right))
                                || IsBareWord(binary.Left, region) || IsBareWord(binary.Right, region)
                            ? TypeShape.Unknown : new TypeShape("number");
                }
            }
            case MatchNode match:
                // The result is the unified shape of every arm's result.
                return Analyzer.Unify(match.Arms.Select(a => Infer(a.Result, region)));
            case TryEachNode tryEach:
                // Each item's type instance, in written order, then the fallback's shape,
                // unified into one.
                return Analyzer.Unify(tryEach.Items.Select(item =>
                    {
                        TypeShape shape = Infer(item, region);
                        // Items that are not types, or that have no instance, add Unknown to the
                        // union.
                        return shape is { Type: "type", Instance: { } instance } ? instance : TypeShape.Unknown;
                    })
                    .Concat(tryEach.Fallback is null ? Array.Empty<TypeShape>() : new[] { Infer(tryEach.Fallback, region) }));
            case ConditionalNode cond:
            {
                // A throwing branch produces no value, so the other branch decides. Otherwise both
                // branches must share a Type, and the true branch's shape is returned; if they
                // differ the result is Unknown.
                if (cond.WhenFalse is ThrowNode)
                    return Infer(cond.WhenTrue, region);
                if (cond.WhenTrue is ThrowNode)
                    return Infer(cond.WhenFalse, region);
                TypeShape a = Infer(cond.WhenTrue, region);
                TypeShape b = Infer(cond.WhenFalse, region);
                return a.Type == b.Type ? a : TypeShape.Unknown;
            }
            case FunctionBlockNode block:
                return BlockResult(block, region);
            case CatchExpressionNode fallback:
                // The result unifies the protected expression and its fallback.
                return Analyzer.Unify(new[] { Infer(fallback.Protected, region), Infer(fallback.Fallback, region) });
            default:
                return TypeShape.Unknown;
        }
    }

    /// <summary>
    /// int, float and number collapse to "number"; string, map, bool, list and date pass through;
    /// native type names keep their name; anything else, including a null shape, gives null.
    /// </summary>
    internal static string OperandType(TypeShape shape)
        => shape?.Type switch
        {
            "int" or "float" or "number" => "number",
            "string" or "map" or "bool" or "list" or "date" => shape.Type,
            { } t when NativeTypes.IsNative(t) => t,
            _ => null
        };

    /// <summary>
    /// Each trailing "[]" adds a list level: "date[][]" gives a list of a list of date. The text
    /// must not be null.
    /// </summary>
    internal static TypeShape ShapeOfTypeName(string type)
    {
        if (!type.EndsWith("[]", StringComparison.Ordinal))
            return new TypeShape(type == "list" ? "list" : type);
        return new TypeShape("list") { Element = ShapeOfTypeName(type[..^2]) };
    }

    // The native operator `op` over operands of these shapes, or null when neither operand
    // is a native type.
    internal static NativeOperatorInfo NativeBinary(string op, TypeShape leftShape, TypeShape rightShape)
    {
        // Only arithmetic operators and `in` are looked up in the native tables.
        if (!IsNativeOperator(op)) return null;
        string left = OperandType(leftShape), right = OperandType(rightShape);
        // Null when neither operand is native; when both operand types are known, the table is
        // asked directly.
        if (!NativeTypes.IsNative(left) && !NativeTypes.IsNative(right)) return null;
        if (left is not null && right is not null)
            return NativeTypes.Operator(op, left, right);
        // Only one operand has a type: take the operator's result when every matching
        // combination agrees on it.
        string named = left ?? right;
        // Only one side has a type here. Entries with no left operand (unary forms) are excluded.
        // If every remaining entry for that side agrees on its Result, the first one is returned;
        // disagreement, or no entries at all, gives null.
        var options = NativeTypes.OperatorsFor(op, named)
            .Where(o => o.Left is not null && (left is not null ? o.Left == left : o.Right == right)).ToList();
        return options.Count > 0 && options.All(o => o.Result == options[0].Result) ? options[0] : null;
    }

    internal static bool IsNativeOperator(string op)
        => OperatorTable.IsArithmetic(op) || op == "in";

    /// <summary>
    /// The unary minus entry is the one with no left operand and the operand's type on the right; a
    /// non-native operand gives null.
    /// </summary>
    internal static NativeOperatorInfo NativeNegation(TypeShape operand)
    {
        string type = OperandType(operand);
        return type is not null && NativeTypes.IsNative(type)
            ? NativeTypes.OperatorsFor("-", type).FirstOrDefault(o => o.Left is null && o.Right == type)
            : null;
    }

    /// <summary>
    /// The type comes from the range's start, or from its end when the start has no type or is a
    /// string. Number, or no type at all, gives null so the caller uses a list of numbers;
    /// otherwise the first native `..` operator whose left type matches is returned.
    /// </summary>
    internal NativeOperatorInfo NativeRange(RangeNode range, ExpressionRegion region)
    {
        string type = OperandType(Infer(range.Start, region));
        if (type is null || type == "string")
            type = OperandType(Infer(range.End, region));
        return type is null || type == "number"
            ? null
            : NativeTypes.All.SelectMany(t => t.Operators)
                .FirstOrDefault(o => o.Operator == ".." && o.Left == type);
    }

    /// <summary>
    /// The item shape a native collection type declares it iterates; null for a null shape, a
    /// non-native type, or a type that declares no items.
    /// </summary>
    internal static TypeShape NativeItems(TypeShape collection)
        => NativeTypes.Get(collection?.Type)?.Iterates is { } item ? ShapeOfTypeName(item) : null;

    /// <summary>
    /// An identifier is a bare word when it is not a money literal, not a pattern literal type and
    /// not bound in scope at its offset; a null RootScope makes the lookup null, so the word also
    /// counts as bare. An arithmetic expression counts as bare when either side is.
    /// </summary>
    private bool IsBareWord(ExprNode node, ExpressionRegion region)
    {
        IdentifierNode word = node as IdentifierNode;
        BinaryNode arithmetic = node as BinaryNode;
        if (word is not null)
        {
            int offset = region.Source.ToSource(word.Span.Start);
            return !result.MoneyLiterals.ContainsKey(region.Source.ToSource(word.Span))
                && !result.PatternLiteralTypes.ContainsKey(offset)
                && result.RootScope?.Innermost(offset).Lookup(word.Name, offset, false) is null;
        }
        return arithmetic is not null && OperatorTable.IsArithmetic(arithmetic.Operator)
            && (IsBareWord(arithmetic.Left, region) || IsBareWord(arithmetic.Right, region));
    }

    /// <summary>
    /// A symbol counts as a type when it is an enum or its shape is a type, error type or job type.
    /// </summary>
    internal static bool IsTypeSymbol(Symbol symbol)
        => symbol is not null
            && (symbol.EnumValues is not null || symbol.Shape?.Type is "type" or "error_type" or "job_type");

    private Symbol TypeSymbolNamed(IdentifierNode id, ExpressionRegion region)
    {
        int offset = region.Source.ToSource(id.Span.Start);
        Symbol symbol = result.RootScope.Innermost(offset).Lookup(id.Name, offset, false);
        // Error types are left out here because they have their own cases in Infer.
        return symbol is { EnumValues: not null } or { Shape.Type: "type" or "job_type" } ? symbol : null;
    }

    private TypeShape JobTypeNamed(IdentifierNode id, ExpressionRegion region)
    {
        int offset = region.Source.ToSource(id.Span.Start);
        Symbol symbol = result.RootScope.Innermost(offset).Lookup(id.Name, offset, false);
        return symbol?.Shape.Type == "job_type" ? symbol.Shape : null;
    }

    private TypeShape ErrorTypeNamed(IdentifierNode id, ExpressionRegion region)
    {
        int offset = region.Source.ToSource(id.Span.Start);
        Symbol symbol = result.RootScope.Innermost(offset).Lookup(id.Name, offset, false);
        if (symbol?.Shape.Type == "error_type")
            return symbol.Shape;
        // A built-in error type counts only when no symbol of that name is in scope, so a
        // declaration in scope shadows it; the built-in's name must also match exactly.
        return symbol is null && ErrorTypes.BuiltIn.TryGetValue(id.Name, out ErrorType type) && type.Name == id.Name
            ? new TypeShape("error_type") { Name = type.Name }
            : null;
    }

    /// <summary>
    /// Finds the `as` parameter of type "type" in the callable's first signature; the method
    /// returns null when there is no such parameter or no matching argument.
    /// </summary>
    private TypeShape MappedShape(CallableInfo callable, IReadOnlyList<ArgumentNode> args, int piped, TypeShape data, ExpressionRegion region)
    {
        int index = callable?.Signatures.FirstOrDefault()?.Parameters.ToList()
            .FindIndex(p => p.Name == "as" && p.Type == "type") ?? -1;
        if (index < 0) return null;
        // An argument is taken by name, or else by position shifted back by `piped` for arguments
        // supplied by a pipe's left side: with `as` at index 2 and piped 1, args[1] is read, if it
        // is unnamed.
        ArgumentNode argument = args.FirstOrDefault(a => a.Name == "as")
            ?? (args.Count > index - piped && index - piped >= 0 && args[index - piped].Name is null ? args[index - piped] : null);
        if (argument is null) return null;
        int offset = region.Source.ToSource(argument.Value.Span.Start);
        // Identifiers and string literals are read as type names; any other expression must infer
        // to a type, and its instance is used.
        TypeShape shape = argument.Value switch
        {
            IdentifierNode id => TypeNamed(id.Name, offset),
            LiteralNode { Kind: LiteralKind.String } literal => TypeNamed(literal.Value, offset),
            _ => Infer(argument.Value, region) is { Type: "type" } named ? named.Instance : null
        };
        return shape?.Type == "map" && data?.Type == "list"
            ? new TypeShape("list") { Element = shape } : shape;
    }

    /// <summary>
    /// Parses written type text into a shape, trying in order: set forms, generic type parameters,
    /// list levels, built-in primitives, native types, names in scope and markup enums, then Mask.
    /// Declared is set only on a scalar written directly, not on a list's element. An unknown name
    /// gives null.
    /// </summary>
    public TypeShape TypeNamed(string text, int offset)
    {
        if (TypeText.SetItem(text) is { } set)
        {
            // A set with an item type resolves that item recursively; an unknown item makes the
            // whole result null.
            TypeShape element = TypeNamed(set, offset);
            return element is null ? null : new TypeShape("set") { Element = element, Declared = true };
        }
        if (TypeText.WithoutOptional((text ?? string.Empty).Trim()) == "set")
            return new TypeShape("set") { Declared = true };
        // Type arguments and the optional marker are stripped before the name is matched.
        string type = TypeText.WithoutOptional(WithoutTypeArguments((text ?? string.Empty).Trim()));
        // A capitalized type parameter of an enclosing fn is ExplicitAny here; its concrete shape
        // is bound only at a call (see GenericReturn).
        if (IsTypeParameter(ItemBase(type), offset))
            return TypeShape.ExplicitAny;
        int depth = 0;
        // List levels are counted while the item type is peeled off: a two-level list of date
        // leaves type "date" with depth 2, and the loop at the end wraps it twice again.
        while (TypeText.ItemOf(type) is { } item)
        {
            depth++;
            type = item;
        }
        // Names are matched case-insensitively; int and float both become number but keep their
        // spelling.
        TypeShape shape = type.ToLowerInvariant() switch
        {
            "int" or "float" => new("number") { Declared = depth == 0, Spelling = type.ToLowerInvariant() },
            "number" => new("number") { Declared = depth == 0 },
            "string" => new("string") { Declared = depth == 0 },
            "latex" or "markdown" or "document" or "formatted_file" => new(type.ToLowerInvariant()) { Declared = depth == 0 },
            "bool" => new("bool") { Declared = depth == 0 },
            "list" => new("list"),
            "set" when type == "set" => new("set") { Declared = depth == 0 },
            "map" => new("map"),
            "fn" => new("fn"),
            "date" => new("date"),
            "email" => new("email") { Declared = depth == 0 },
            "password" => new("password") { Declared = depth == 0 },
            "handle" => new("handle") { Declared = depth == 0 },
            "uuid" => new("uuid") { Declared = depth == 0 },
            "regex" => new("regex") { Declared = depth == 0 },
            "any" => TypeShape.ExplicitAny,
            _ => null
        };
        // A native type uses its own name, except port, which is treated as a number.
        shape ??= NativeTypes.Get(type) is { } native
            ? new TypeShape(native.Name == "port" ? "number" : native.Name) { Declared = depth == 0 }
            : null;
        if (shape is null && type.Length > 0)
        {
            // A name declared in scope: an enum, a type, or an enum element in the markup.
            Symbol named = result.RootScope.Innermost(offset).Lookup(type, offset, false);
            // A scope name that is an enum gives an enum member; a type gives its instance;
            // otherwise a markup enum element with this name gives a string whose choices are its
            // values.
            shape = named?.EnumValues is not null ? EnumMember(named, declared: depth == 0)
                : named?.Shape.Type == "type" ? named.Shape.Instance
                : result.Markup.DescendantElements()
                    .FirstOrDefault(e => e.Name == "enum" && e.GetAttributeValue("name")?.Trim() == type) is { } enumElement
                ? new TypeShape("string") { ValueChoices = EnumWordsOf(enumElement) } : null;
        }
        // Mask is used only when nothing else resolved the exact name "Mask"; it is a map with
        // layout and symbols fields.
        if (shape is null && type == "Mask")
        {
            shape = new TypeShape("map") { Name = type, Declared = depth == 0 };
            shape.Fields["layout"] = new FieldInfo("layout", new TypeShape("string"), default, "The mask's picture, one character a cell.");
            shape.Fields["symbols"] = new FieldInfo("symbols", new TypeShape("map"), default, "What each character of the layout matches.");
        }
        for (int i = 0; i < depth && shape is not null; i++)
            shape = new TypeShape("list") { Element = shape };
        return shape;
    }

    /// <summary>
    /// Returns null rather than an empty list, so a values attribute with no words sets no choices.
    /// </summary>
    private static IReadOnlyList<string> EnumWordsOf(MarkupElement e)
    {
        var names = EnumValues.Read(e.GetAttributeValue("values"));
        return names.Count > 0 ? names : null;
    }

    /// <summary>
    /// A value of an enum is a string that carries the enum symbol, uses the enum's values as its
    /// choices, and keeps the enum's name as its spelling.
    /// </summary>
    internal static TypeShape EnumMember(Symbol enumSymbol, bool declared = true) => new("string")
    {
        Declared = declared, Spelling = enumSymbol.Name,
        Enum = enumSymbol, ValueChoices = enumSymbol.EnumValues
    };

    internal static string WithoutTypeArguments(string text)
    {
        // Text with no parenthesis, or one at the very start, is returned unchanged.
        int open = text.IndexOf('(');
        if (open <= 0)
            return text;
        // Derived type references keep their arguments.
        if (TypeRef.Parse(text) is { IsDerived: true })
            return text;
        if (TypeRef.Parse(text) is { } argument)
        {
            // The list depth is summed over the argument-base chain, then rebuilt as the name, one
            // "[]" per level, and "?" when optional.
            int depth = argument.ListDepth;
            for (TypeRef prefix = argument.ArgBase; prefix is not null; prefix = prefix.ArgBase)
                depth += prefix.ListDepth;
            return argument.Name + string.Concat(Enumerable.Repeat("[]", depth)) + (argument.Optional ? "?" : string.Empty);
        }
        // When the text does not parse, only the part before the parenthesis is kept.
        return text[..open].Trim();
    }

    private Symbol FunctionNamed(string name, int offset)
    {
        Symbol symbol = result.ScopeAt(offset).Lookup(name, offset, true);
        if (symbol is null)
        {
            // A dotted name not found directly is split at its first dot; the prefix must be an
            // import, and the rest is looked up among its members.
            int dot = name.IndexOf('.');
            if (dot > 0 && result.ScopeAt(offset).Lookup(name[..dot], offset, false) is { Kind: SymbolKind.Import } imports)
                imports.Members.TryGetValue(name[(dot + 1)..], out symbol);
        }
        return symbol is { Kind: SymbolKind.Function } ? symbol : null;
    }

    internal string ReceiverType(string name, TypeShape receiver)
    {
        // The receiver's Kind is used when the catalog has a method of this name declared exactly
        // on that kind; next, a typed list name for lists of native elements; otherwise the
        // receiver's Type.
        if (receiver.Kind is not null && catalog.GetMethods(name, receiver.Kind).Any(m => m.ReceiverType == receiver.Kind))
            return receiver.Kind;
        string list = TypedListReceiver(receiver);
        return list is not null && catalog.GetMethods(name, list).Any(m => m.ReceiverType == list) ? list : receiver.Type;
    }

    /// <summary>
    /// A list whose element Type is a native type T gives "T[]"; anything else gives null.
    /// </summary>
    internal static string TypedListReceiver(TypeShape receiver)
        => receiver?.Type == "list" && NativeTypes.IsNative(receiver.Element?.Type) ? receiver.Element.Type + "[]" : null;

    // A method a model or query declares returns that same model's query or record: the
    // declaring module names no type, so the table has none to give.
    private static TypeShape ModelResult(CallableInfo method, TypeShape receiver)
    {
        // Applies only to methods with the Records role: a query return wraps the receiver's own
        // shape in a query, a record return is that shape itself, and any other return gives null.
        TypeShape self = DataColumns.SelfOf(receiver);
        if (self is null || method.Role != CallableRole.Records)
            return null;
        return method.ReturnType == "query"
            ? new TypeShape("query") { Name = self.Name, Instance = self }
            : method.ReturnType is "record" ? self : null;
    }

    public static TypeShape MethodResult(CallableInfo method, TypeShape receiver, IReadOnlyList<ArgumentNode> args = null)
    {
        // A data-column result wins; list receivers then use the name sets below; anything else
        // falls back to the declared return type text.
        if (DataColumns.Returns(method, receiver, args) is { } column)
            return column;
        if (receiver.Type == "list")
        {
            // The unrefined base shape is returned when the receiver has one.
            if (SameShapeListMethods.Contains(method.Name))
                return receiver.RefinementBase ?? receiver;
            if (ListOfListMethods.Contains(method.Name))
                return new TypeShape("list") { Element = receiver.RefinementBase ?? receiver };
            if (ItemListMethods.Contains(method.Name))
                return receiver.Element ?? TypeShape.Unknown;
        }
        return ShapeOfTypeName(method.ReturnType);
    }

    private static TypeShape PluckedShape(TypeShape item, ExprNode selector)
    {
        static string Key(ExprNode node) => node switch
        {
            IdentifierNode id => id.Name,
            LiteralNode { Kind: LiteralKind.String } literal => literal.Value,
            MemberNode dotted => dotted.DottedName,
            _ => null
        };
        // A key the item does not know still gets a field, with an Unknown shape.
        FieldInfo Field(string key) => item?.Fields.TryGetValue(key, out var f) == true
            ? f : new FieldInfo(key, TypeShape.Unknown, default);
        // A list of keys gives a list of maps with one field per key, where the first of any
        // repeated key wins; a single key gives a list of that field's shape. Keys are
        // identifiers, string literals or dotted member names; other selectors give Unknown.
        if (selector is ListNode keys)
        {
            TypeShape row = new("map");
            foreach (ExprNode key in keys.Items)
                if (Key(key) is { } name)
                    row.Fields.TryAdd(name, Field(name));
            return new TypeShape("list") { Element = row };
        }
        return new TypeShape("list") { Element = Key(selector) is { } single ? Field(single).Shape : TypeShape.Unknown };
    }

    /// <summary>
    /// A named scope of a model-kind or query receiver's instance; null for any other receiver, or
    /// when no instance or scope exists.
    /// </summary>
    internal static Symbol ScopeOf(TypeShape receiver, string name)
        => (receiver.Kind == "model" || receiver.Type == "query") && receiver.Instance is not null
            && receiver.Instance.Scopes.TryGetValue(name, out Symbol scope) ? scope : null;

    /// <summary>
    /// The size is read from the first argument that is unnamed or named size, and only when it is
    /// a number literal that parses as an int: combinations(2) gives 2, and anything else gives -1.
    /// </summary>
    private static int PickSize(IReadOnlyList<ArgumentNode> args)
        => args.FirstOrDefault(a => a.Name is null or "size")?.Value is LiteralNode { Kind: LiteralKind.Number } size
           && int.TryParse(size.Value, out int n) ? n : -1;

    private TypeShape ShapesResult(TypeShape receiver, IReadOnlyList<ArgumentNode> args, ExpressionRegion region)
    {
        args ??= Array.Empty<ArgumentNode>();
        // The mask is the argument named mask, or else the first unnamed argument, unless that
        // argument is one of the built-in shape words.
        ExprNode mask = args.FirstOrDefault(a => a.Name == "mask")?.Value
            ?? (args.Count > 0 && args[0].Name is null
                && args[0].Value is not IdentifierNode { Name: "square" or "rectangle" or "line" or "circle" or "rotated" }
                ? args[0].Value : null);
        var masks = MasksNamed(mask, region);
        // A string receiver is searched as text of strings; a list receiver starts from its
        // element.
        TypeShape inner = receiver.Type == "string" ? new TypeShape("string") : receiver.Element;
        // Nested list levels are counted up to three: a list of lists of strings gives inner
        // "string" and depth 2.
        int depth = 1;
        while (inner?.Type == "list" && depth < 3)
        {
            inner = inner.Element;
            depth++;
        }
        TypeShape point;
        // A flat list searched without a mask keeps its own elements as points.
        if (receiver.Type == "list" && depth == 1 && mask is null)
            point = receiver.Element;
        else
        {
            // The number of mask names written: a list's item count, 1 for an identifier, and -1
            // otherwise, which never equals masks.Count.
            int only = mask is ListNode parts ? parts.Items.Count : mask is IdentifierNode ? 1 : -1;
            // The point map is named and closed only when the searched values have a known type
            // and every written mask resolved to a declaration.
            bool pictureOfOneText = (receiver.Type == "string" || inner is not null && inner.Type != "any")
                && (mask is null || only == masks.Count);
            point = new TypeShape("map") { Name = pictureOfOneText ? "A point of a match" : null, Closed = pictureOfOneText };
            // A layer field is added for three-level input or for any mask with more than one
            // layer.
            if (depth == 3 || masks.Any(m => m.Layers > 1))
                point.Fields["layer"] = new FieldInfo("layer", new TypeShape("number"), default, "Which layer the cell is in, from 0 at the top.");
            point.Fields["row"] = new FieldInfo("row", new TypeShape("number"), default);
            point.Fields["column"] = new FieldInfo("column", new TypeShape("number"), default);
            point.Fields["value"] = new FieldInfo("value", inner ?? TypeShape.Unknown, default);
            if (mask is not null)
                point.Fields["symbol"] = new FieldInfo("symbol", new TypeShape("string"), default,
                    "The character of the mask's layout drawn over this cell.");
        }
        TypeShape match = new("map");
        // The same resolved-mask test decides whether kind is limited to the collected names.
        bool limited = mask is null || (mask is ListNode full ? full.Items.Count : mask is IdentifierNode ? 1 : -1) == masks.Count;
        // Kinds combine declared mask type names with the shape words written as unnamed
        // arguments, de-duplicated and without nulls.
        List<string> kinds = masks.Select(m => m.Type.GetAttributeValue("name")?.Trim())
            .Concat(args.Where(a => a.Name is null).Select(a => a.Value).OfType<IdentifierNode>().Select(i => i.Name)
                .Where(n => n is "square" or "rectangle" or "line" or "circle"))
            .Distinct().Where(n => n is not null).ToList();
        match.Fields["kind"] = new FieldInfo("kind", new TypeShape("string") { ValueChoices = limited && kinds.Count > 0 ? kinds : null }, default,
            "Which shape it is: square, rectangle, line or circle, or the mask's type name.");
        match.Fields["points"] = new FieldInfo("points", new TypeShape("list") { Element = point ?? TypeShape.Unknown }, default,
            "Its points in reading order.");
        return new TypeShape("list") { Element = match };
    }

    internal List<MaskDeclaration> MasksNamed(ExprNode value, ExpressionRegion region)
    {
        var result = new List<MaskDeclaration>();
        if (value is null)
            return result;
        // A single expression is treated as a one-item list; items that are not identifiers are
        // ignored.
        IEnumerable<ExprNode> parts = value is ListNode list ? list.Items.AsEnumerable() : new[] { value };
        foreach (IdentifierNode id in parts.OfType<IdentifierNode>())
        {
            int offset = region.Source.ToSource(id.Span.Start);
            // The local list shadows the field, hence this.result; names whose type element does
            // not read as a mask are skipped.
            MaskDeclaration mask = MaskDeclaration.Read(this.result.TypeElement(
                this.result.RootScope.Innermost(offset).Lookup(id.Name, offset, false)));
            if (mask is not null)
                result.Add(mask);
        }
        return result;
    }

    internal TypeShape ComputedResult(ExprNode node, TypeShape text, TypeShape self, ExpressionRegion region, string parameter = null)
    {
        // The receiver a computed shape stands for reaches a built-in's method the same way it
        // reaches a lambda's: in place of this, of a named parameter, or of a pipe's left.
        switch (node)
        {
            // The named parameter, or `value` when there is no parameter, stands for text.
            case VariableNode variable when variable.Name == parameter || parameter is null && variable.Name == "value":
                return text;
            // `this` and the internal item name stand for self.
            case VariableNode { Name: "this" or "\0item" }:
                return self;
            // A dot lambda is rewritten into method calls on the item and inferred again.
            case LambdaNode { DotName: not null } record:
                return ComputedResult(ExpressionParser.DotMethodCalls(record.Body), text, self, region, parameter);
            // A one-parameter lambda with an expression body binds its parameter name to text for
            // its body.
            case LambdaNode { DotName: null, Parameters: { Count: 1 } } binary when parameter is null
                && binary.Body is not FunctionBlockNode:
                return ComputedResult(binary.Body, text, self, region, binary.Parameters[0].Name);
            // A method call infers its target the same way, then resolves the method on that
            // shape.
            case MethodCallNode method:
                return InferMethod(method.Name, ComputedResult(method.Target, text, self, region, parameter), method.Arguments, region);
            // A pipe into a name that is not a function is treated as a method on the left side's
            // computed shape.
            case PipeNode { Right: CallNode { Callee: IdentifierNode built } call } pipe
                when FunctionNamed(built.Name, region.Source.ToSource(built.Span.Start)) == null:
                return InferMethod(built.Name, ComputedResult(pipe.Left, text, self, region, parameter), call.Arguments, region);
        }
        return Infer(node, region);
    }

    private TypeShape InferMethod(string name, TypeShape receiver, IReadOnlyList<ArgumentNode> args, ExpressionRegion region)
    {
        // A method declared in the document for this receiver wins over everything in the catalog.
        Symbol declared = result.DeclaredMethod(receiver, name);
        if (declared is not null)
            return declared.ReturnShape;
        // shapes on a list or a string is built by ShapesResult.
        if (name == "shapes" && (receiver.Type == "list" || receiver.Type == "string"))
            return ShapesResult(receiver, args, region);
        if (receiver.Type == "list")
        {
            // pluck with exactly one selector uses PluckedShape on the element.
            if (name == "pluck" && args.Count == 1)
                return PluckedShape(receiver.Element, args[0].Value);
            // only with one argument that names a type filter, written as an identifier or a
            // string, narrows the element.
            if (name == "only" && args.Count == 1
                && args[0].Value is var filter
                && filter switch
                    {
                        IdentifierNode id => id.Name,
                        LiteralNode { Kind: LiteralKind.String } literal => literal.Value,
                        _ => null
                    } is var filterName && KScript.Runtime.ListFilters.IsTypeName(filterName))
            {
                // The element is kept when its type matches the filter's type; otherwise the
                // filter's shape replaces it.
                TypeShape typed = TypeNamed(filterName, region.Source.ToSource(args[0].Value.Span.Start)) ?? new TypeShape(filterName);
                return new TypeShape("list") { Element = receiver.Element?.Type == typed.Type ? receiver.Element : typed };
            }
            // cells with both row and column named gives a single cell; with one of them, a row or
            // column; with neither, the whole table.
            if (name == "cells")
            {
                bool keepsRow = args.Any(a => a.Name == "row"), keepsColumn = args.Any(a => a.Name == "column");
                TypeShape table = receiver.RefinementBase ?? receiver;
                return keepsRow && keepsColumn ? table.Element?.Element ?? TypeShape.Unknown
                    : keepsRow || keepsColumn ? table.Element ?? new TypeShape("list") : table;
            }
            if (SameShapeListMethods.Contains(name))
                return receiver.RefinementBase ?? receiver;
            // Picks records the pick size only for combinations and permutations, and is 0 for the
            // others.
            if (ListOfListMethods.Contains(name))
                return new TypeShape("list") { Element = receiver.RefinementBase ?? receiver,
                    Picks = name is "combinations" or "permutations" ? PickSize(args) : 0 };
            // positions_of gives a list of maps with numeric row and column fields.
            if (name == "positions_of")
            {
                TypeShape position = new("map");
                position.Fields["row"] = new FieldInfo("row", new TypeShape("number"), default);
                position.Fields["column"] = new FieldInfo("column", new TypeShape("number"), default);
                return new TypeShape("list") { Element = position };
            }
            if (ItemListMethods.Contains(name))
                return receiver.Element ?? TypeShape.Unknown;
        }
        // A set's own methods keep the set, return a list of its elements, or return one
        // of its elements.
        if (receiver.Type == "set"
            && catalog.GetMethods(name, "set", receiver.Facts).FirstOrDefault(m => m.ReceiverType == "set") is { } setMethod)
        {
            // A set-returning map gives a set with no element, because the mapping changes the
            // elements; other set-returning methods keep the receiver.
            if (setMethod.ReturnType == "set") return name == "map" ? new TypeShape("set") : receiver;
            // A list-returning set method gives a list of the set's elements.
            if (setMethod.ReturnType == "list") return new TypeShape("list") { Element = receiver.Element };
            // find, max and min, whose catalog return is "any", give one element of the set.
            if (setMethod.ReturnType == "any" && (name == "find" || name == "max" || name == "min"))
                return receiver.Element ?? TypeShape.Unknown;
        }
        // An explicit `any` declares a vague shape and nominates nothing: there is no receiver
        // shape for a column, field or table method to ride on, so only `any`'s own methods are
        // candidates. Every other shape's methods stay in the search.
        string type = ReceiverType(name, receiver);
        // Candidates are filtered by KType.AcceptsMethod against the chosen receiver type and the
        // receiver's facts.
        List<CallableInfo> methods = catalog.GetMethods(name, type, receiver.Facts)
            .Where(m => KType.AcceptsMethod(m.ReceiverType, m.Name, type, receiver.Facts)).ToList();
        // A reference comparison: only the ExplicitAny instance itself triggers this rule.
        if (receiver == TypeShape.ExplicitAny)
        {
            methods.RemoveAll(m => m.ReceiverType != "any");
            if (methods.Count == 0)
                return TypeShape.ExplicitAny;
        }
        // A receiver of no known type whose candidates disagree on their result has no one result.
        if (type == null || type == "any")
        {
            // Applies only when no candidate is declared on "any" and the candidates' return types
            // differ.
            if (methods.All(m => m.ReceiverType != "any") && methods.Select(m => m.ReturnType).Distinct(StringComparer.Ordinal).Skip(1).Any())
                return TypeShape.Unknown;
        }
        // Overloads resolve by arity, the way calls do.
        CallableInfo callable = methods.FirstOrDefault(m => args.Count >= m.MinArgs && args.Count <= m.MaxArgs)
            ?? methods.FirstOrDefault();
        // csv cells given the unnamed word columns gives Unknown.
        bool cells = callable is { Name: "cells", ReceiverType: "csv" };
        if (cells && args.Any(a => a.Name == null && a.Value is IdentifierNode id && id.Name == "columns"))
            return TypeShape.Unknown;
        // The result is list-like when the method returns a list, or for csv cells without a row
        // argument; a list hint is then passed to MappedShape.
        bool grid = callable?.ReturnType == "list" || cells && !args.Any(a => a.Name == "row");
        // An `as` argument overrides every rule below.
        if (args.Count > 0 && MappedShape(callable, args, 0, grid ? new TypeShape("list") : null, region) is { } mapped)
            return mapped;
        // csv cells with no mapping and no row argument is a plain list.
        if (cells & grid)
            return new TypeShape("list");
        // A data method declared on a model names no type, so it returns the model's own
        // query or record.
        if (callable is not null && ModelResult(callable, receiver) is { } model)
            return model;
        // With no candidate method the result is Unknown.
        return callable is null ? TypeShape.Unknown : MethodResult(callable, receiver, args);
    }

    /// <summary>The innermost item type of a list type's text.</summary>
    internal static string ItemBase(string type)
    {
        // Every list level is peeled off, so a list of lists of T gives "T"; null text gives an
        // empty string.
        string text = type ?? string.Empty;
        while (TypeText.ItemOf(text) is { } item)
            text = item;
        return text.Trim();
    }

    /// <summary>A function's type parameters, declared by its "generics" attribute.</summary>
    internal static IReadOnlyList<string> TypeParametersOf(MarkupElement fn)
    {
        // generics "T, U" gives ["T", "U"]; empty pieces are dropped, and a null element or a
        // missing attribute gives an empty list.
        string clause = fn?.GetAttributeValue("generics");
        return clause is null ? Array.Empty<string>()
            : clause.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
    }

    /// <summary>True when <paramref name="name"/> is a type parameter of an fn whose
    /// span holds this offset; only a capitalized name can be one.</summary>
    internal bool IsTypeParameter(string name, int offset)
    {
        // A name that is empty or does not start with an upper-case letter, or a missing markup
        // tree, gives false; otherwise any fn whose span holds the offset and lists the name in
        // its generics qualifies.
        if (string.IsNullOrEmpty(name) || name.Length > 0 && !char.IsUpper(name[0]) || result.Markup is null)
            return false;
        return result.Markup.DescendantElements().Any(e => e.Name == "fn"
            && e.Span.Start <= offset && offset <= e.Span.End
            && TypeParametersOf(e).Contains(name, StringComparer.Ordinal));
    }

    /// <summary>The concrete return of a call whose declared result is one of the fn's own
    /// type parameters, bound from its arguments; null when it is not that shape.</summary>
    internal TypeShape GenericReturn(Symbol fn, CommandCallNode call, ExpressionRegion region)
    {
        // Requires generics and a returns attribute on the declaring element; otherwise the method
        // returns null.
        var parameters = TypeParametersOf(fn.DeclaringElement);
        string declared = fn.DeclaringElement?.GetAttributeValue("returns")?.Trim();
        if (parameters.Count == 0 || declared is null)
            return null;
        // List levels of the returns text are peeled off and counted, like in TypeNamed.
        string type = TypeText.WithoutOptional(declared).Trim();
        int depth = 0;
        while (TypeText.ItemOf(type) is { } item)
        {
            depth++;
            type = item.Trim();
        }
        // The peeled type must be exactly one of the fn's parameters and must have been bound by
        // an argument.
        if (!parameters.Contains(type, StringComparer.Ordinal)
            || !BindTypeParameters(fn, call, region).TryGetValue(type, out var bound))
            return null;
        // The local result shadows the field; it starts as the bound argument's shape.
        TypeShape result = bound.Shape;
        // the declared list depth wraps the bound element again
        for (int i = 0; i < depth; i++)
            result = new TypeShape("list") { Element = result };
        return result;
    }

    /// <summary>Binds each type parameter to the argument it is found in — a list of
    /// the parameter binding only its item. First occurrence wins.</summary>
    internal Dictionary<string, (TypeShape Shape, ArgumentNode Argument)> BindTypeParameters(
        Symbol fn, CommandCallNode call, ExpressionRegion region)
    {
        // Bindings use ordinal names, matching the ordinal Contains checks below.
        var bound = new Dictionary<string, (TypeShape Shape, ArgumentNode Argument)>(StringComparer.Ordinal);
        var parameters = TypeParametersOf(fn.DeclaringElement);
        if (parameters.Count == 0)
            return bound;
        // Parameters with no written type, and arguments with no value, are skipped.
        foreach (var (parameter, argument) in ArgumentsOf(fn, call))
        {
            if (parameter.Type is null || argument.Value is null)
                continue;
            string declared = TypeText.WithoutOptional(parameter.Type).Trim();
            // A parameter typed as a list of T binds T to the argument's element: a list of
            // numbers binds T to number, and a non-list argument binds nothing.
            bool list = TypeText.ItemOf(declared) is { } item && parameters.Contains(item.Trim(), StringComparer.Ordinal);
            string reference = list ? TypeText.ItemOf(declared).Trim() : declared;
            // The first argument that binds a parameter wins; later ones are skipped.
            if (!parameters.Contains(reference, StringComparer.Ordinal) || bound.ContainsKey(reference))
                continue;
            TypeShape shape = Infer(argument.Value, region);
            // For a plain T parameter, the argument's whole shape binds T.
            TypeShape element = list ? shape.Type == "list" ? shape.Element : null : shape;
            // Vague shapes are not recorded, so a later argument can still bind the parameter.
            if (element is not null && !element.IsVague)
                bound[reference] = (element, argument);
        }
        return bound;
    }

    /// <summary>Maps a call's arguments to the fn's parameters, by name or position.</summary>
    internal static IEnumerable<(FunctionParameter Parameter, ArgumentNode Argument)> ArgumentsOf(
        Symbol fn, CommandCallNode call)
    {
        // Unnamed arguments take parameters in order and advance `place`; named arguments match by
        // name without advancing it.
        int place = 0;
        foreach (var argument in call.Arguments)
        {
            // Extra positional arguments and unknown names get a null parameter and are not
            // yielded.
            FunctionParameter parameter = argument.Name is null
                ? place < fn.Parameters.Count ? fn.Parameters[place++] : null
                : fn.Parameters.FirstOrDefault(p => p.Name == argument.Name);
            if (parameter is not null)
                yield return (parameter, argument);
        }
    }
    /// <summary>
    /// List methods whose result has the receiver's own shape.
    /// </summary>
    private static readonly HashSet<string> SameShapeListMethods = new HashSet<string>(StringComparer.Ordinal)
    {
        "filter", "reject", "each", "sort", "reverse", "slice", "unique", "push", "take", "skip", "only", "without",
        "common", "take_while", "skip_while", "difference", "intersect", "union", "rotate", "prepend", "insert", "remove",
        "remove_at", "replace_at"
    };

    /// <summary>
    /// List methods whose result is a list of lists shaped like the receiver.
    /// </summary>
    private static readonly HashSet<string> ListOfListMethods = new HashSet<string>(StringComparer.Ordinal)
    {
        "combinations", "permutations", "chunk", "window", "split"
    };

    /// <summary>
    /// List methods whose result is a single element of the receiver.
    /// </summary>
    private static readonly HashSet<string> ItemListMethods = new HashSet<string>(StringComparer.Ordinal)
    {
        "first", "last", "find", "max", "min", "pop", "latest"
    };

}
