using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;

namespace KScript.Runtime;

/// <summary>
/// The interpreter.
/// </summary>
public sealed partial class Interpreter
{
    /// <summary>
    /// Calls ->name() on a value: a refined type's own methods, extension
    /// methods, a record's methods, declared methods, then an object's own
    /// operations. Fails with a hint when nothing answers the call.
    /// </summary>
    public object InvokeMethod(object target, string name, List<object> args,
        Dictionary<string, object>? named, Scope scope, EvalContext ctx, ExprNode node)
    {
        // Kept unwrapped so declared methods below receive the refined value itself, not the base
        // value that target is reset to.
        object receiverValue = target;
        // A refinement offers its own methods first, then its base value's.
        if (target is RefinedValue refined)
        {
            // A refined type's own methods win over extensions and declared methods of the same
            // name.
            if (refined.Type.TryFindMethod(name, out var owner, out var method))
            {
                return Call(BindRefinedMethod(refined, owner, method!), args, named, scope, ctx.Module!);
            }
            // A refinement by a pattern answers .group(...) from that pattern.
            if (name == "group" && PatternGroups.PatternOf(refined.Type) is { } owning)
            {
                return PatternGroups.Call(refined, owning, new CallContext(this, name, args, named, scope, ctx.Module!, true) { Target = refined });
            }
            // Otherwise the base value's methods apply.
            target = refined.Value;
        }
        // Extension methods apply to any value.
        if (Extensions.TryFind(target, name, ctx.Module, out var extension))
        {
            return Extensions.Call(this, extension, target, args, named, scope, ctx.Module!);
        }
        // A record's own methods come before declared functions, so a type can shadow a declared
        // method of the same name.
        if (target is Record rec && rec.Type.OwnMethods.TryGetValue(name, out var recMethod))
        {
            // The private check runs before binding, so a refused call never builds the function.
            GuardPrivate(rec, name, true, scope, node, ctx);

            var owner = rec.Type.MethodOwner(name, recMethod);
            var argScope = CatchClauses.BindReceiver(owner.Closure, rec, true);
            var fn = DeclareFunction(recMethod, argScope, owner.Module, rec.Type.Catches, rec);
            return Call(fn, args, named, scope, ctx.Module!);
        }
        if (target is Record internRec)
        {
            // A metadata record can bring its own methods, which the
            // kind may answer for itself.
            if (internRec.Type.Tag is IRecordKind recKind && recKind.HasMethod(internRec, name)
                && recKind.TryCallMethod(ArgumentBinder.Plain(new CallContext(this, name, args, named, scope, ctx.Module!, true)), internRec, name, out var result))
            {
                return result;
            }
        }

        // Functions declared for this type, or for any type.
        var found = TryFindMethod(target, name, ctx.Module, out var candidate);
        // The retired-name hint only appears when nothing else answers and the value is not null.
        if (!found && target != null)
        {
            var moved = RetiredMembers.Method(Values.TypeOf(target), name);
            if (moved != null)
            {
                throw Fail(node, ctx, $"->{name}() is no longer part of KScript. {moved.Replacement}", "Name");
            }
        }
        if (found)
        {
            // A method declared for an object's type, not for any value,
            // runs as declared.
            if (target is IKObject && candidate!.Receiver != "any")
            {
                return InvokeMethodDefinition(candidate, receiverValue, args, named, scope, ctx);
            }
            if (target is NativeText)
            {
                return InvokeMethodDefinition(candidate, receiverValue, args, named, scope, ctx);
            }
            // Bare words and lists as arguments go to the declared method.
            if (target is IKObject
                && args.Concat(named?.Values ?? Enumerable.Empty<object>())
                    .Any(a => a is BareWord or BareList))
            {
                return InvokeMethodDefinition(candidate, receiverValue, args, named, scope, ctx);
            }
        }
        // An object may answer the call with an operation of its own.
        if (target is IKObject objOp
            && objOp.TryCallMethod(ArgumentBinder.Plain(new CallContext(this, name, args, named, scope, ctx.Module!, true)), name, out var objMethod))
        {
            return objMethod;
        }
        // A declared "any" method still runs when the object has no operation of that name.
        if (found)
        {
            return InvokeMethodDefinition(candidate, receiverValue, args, named, scope, ctx);
        }

        if (TryFindField(target, name, ctx.Module, out _))
        {
            throw Fail(node, ctx, $"{name} is a field of {Values.Describe(target)}, not a method. Read it with a dot and no brackets: .{name}", "Name");
        }
        if (target == null)
        {
            throw Fail(node, ctx,
                $"Can't call ->{name}() on null. Use ?? to give a default, such as ($value ?? '')->{name}().",
                "Null");
        }
        // A module method on "map" with this name skips the record message and falls through to
        // the general messages.
        if (target is Record typed && !(ctx.Module?.Methods.Values.Any(m => m.Name == name && m.Receiver == "map") ?? false))
        {
            string more = typed.Type.OwnMethods.Count > 0
                ? Suggest(name, typed.Type.OwnMethods.Keys).Replace("Did you mean ", "Did you mean ->").Replace("?", "()?")
                : "";
            throw Fail(node, ctx, $"A {typed.Type.Name} has no method ->{name}().{more} Methods are added with fn inside the type.", "Name");
        }
        string type = Values.TypeOf(target);
        // A method known in a package, with no import: say how to fix
        // it rather than listing what is already loaded.
        if (Packages.FindMethod(name, ctx.Module?.Packages)
            .FirstOrDefault(p => p.Methods.Any(m => m.Name == name && (m.Receiver == type || m.Receiver == "any"))) is { } missing)
        {
            throw Fail(node, ctx, $"->{name}() on a {type} is part of {missing.Name}. Add {ImportHint(ctx.Module, missing.Name)} at the top of the script.", "Import");
        }
        var here = (ctx.Module?.Methods.Values ?? Enumerable.Empty<MethodDefinition>())
            .Where(m => m.Receiver == type || m.Receiver == "any")
            .Select(m => m.Name);
        string kind = type switch
        {
            "list" => "Lists",
            "map" => "Maps",
            "string" => "Text values",
            "number" => "Numbers",
            "date" => "Dates",
            "bool" => "Bools",
            "fn" => "Functions",
            _ => "Values of type " + type,
        };
        // On a map, point to key access; on a value with a text form,
        // point to its text when a string method of that name exists.
        string key = target is Dictionary<string, object>
            ? $" To read a key, write .{name} or ['{name}']."
            : ctx.Module?.Methods.ContainsKey("string:" + name) ?? false
                ? target is ISemanticText
                    ? $" Use ->to_string()->{name}() to work on its text."
                    : target is DateTime or double or bool || type == "file"
                        ? $" Use ->to_string()->{name}() to work on its text."
                        : ""
                : "";
        // Rewrites a suggestion into call form: "Did you mean trim?" becomes "Did you mean
        // ->trim()?".
        throw Fail(node, ctx, (Wording)(kind + " have no method ->" + name + "()." + Suggest(name, here).Replace("Did you mean ", "Did you mean ->").Replace("?", "()?") + key), "Name");
    }

    /// <summary>
    /// A refined type's own method, bound to one value of the
    /// refinement. The type's owning module supplies the functions the
    /// method may call.
    /// </summary>
    internal UserFunction BindRefinedMethod(object target, RefinedType owner, MarkupElement method, RefinedType? normalizing = null)
    {
        var argScope = CatchClauses.BindReceiver(owner.Closure, target, false);
        var refinedValue = normalizing ?? ((RefinedValue)target).Type;
        return DeclareFunction(method, argScope, owner.Module, refinedValue.Catches, target);
    }

    // How to import a package, as the module writes it.
    private static string ImportHint(Module? module, string package)
        => module?.ImportHint(package) ?? $"<import package=\"{package}\" />";

    // Converting the same text to the same type twice in a row reuses
    // the last converted literal.
    private object ConvertRepeatedText(CastSite site, RefinedType type, string text)
    {
        var slot = site.For(type);
        var literal = slot.Last;
        // The literal is reused but converted again, so a conversion failure still surfaces on
        // every call.
        if (literal?.Word == text)
        {
            return literal.Convert(this);
        }
        var built = new PatternLiteral(text, type);
        object converted = built.Convert(this);
        // The cache is set only after the conversion returns. If it throws, the previous literal
        // stays.
        slot.Last = built;
        return converted;
    }

    // Whether the text matches the pattern. The last short text that
    // matched is remembered per pattern.
    internal bool MatchesRefinement(RegexValue pattern, string text)
    {
        // Long texts skip the memo, so it never holds a long string.
        if (text.Length > MaxCachedTextLength)
        {
            return pattern.Regex.IsMatch(text);
        }

        // The table holds its keys weakly, so a memo goes away with its pattern.
        var memo = textMatches.GetValue(pattern, static _ => new RecentMatch());
        // Only a match is remembered. A text that fails always runs the regex again.
        if (memo.Text == text)
        {
            return true;
        }
        if (!pattern.Regex.IsMatch(text))
        {
            return false;
        }
        memo.Text = text;
        return true;
    }

    private sealed class StatementSite
    {
        public StatementSite(KScript.Syntax.Markup.MarkupElement element) => Element = element;

        public KScript.Syntax.Markup.MarkupElement Element
        {
            get;
        }
    }

    // A cast's target type, and its last conversion per refined type.
    private sealed class CastSite
    {
        internal readonly TypeRef? Target;

        private ConditionalWeakTable<RefinedType, RecentCast>? values;

        internal CastSite(CastNode node)
        {
            // A type with arguments is not parsed as a target here.
            if (!node.TypeName.Contains('('))
            {
                Target = TypeRef.Parse(node.TypeName);
            }
        }

        /// <summary>
        /// The table is created on the first cast. EnsureInitialized keeps one instance if threads
        /// race.
        /// </summary>
        internal RecentCast For(RefinedType type)
            => LazyInitializer.EnsureInitialized(
                ref values, static () => new ConditionalWeakTable<RefinedType, RecentCast>())
               .GetValue(type, static _ => new RecentCast());
    }

    // The last literal converted for one target type.
    private sealed class RecentCast
    {
        /// <summary>
        /// Read and written without a lock. A lost update only costs a fresh conversion.
        /// </summary>
        internal volatile PatternLiteral? Last;
    }

    private sealed class RecentMatch
    {
        /// <summary>
        /// Read and written without a lock. A stale value only costs another regex run.
        /// </summary>
        internal volatile string? Text;
    }

    private static readonly object NoContent = new();

    private static readonly Regex MissingFolderPath = new(@"'(.+)'", RegexOptions.Compiled);

    public static readonly IReadOnlyList<string> Declarations = new[]
    {
        "fn",
        "const",
        "enum", "type", "error", "model", "job", "event",
    };

    // A handle: @ followed by word characters, dots or dashes.
    private static readonly Regex RawHandle = new(@"^@[\w.\-]+$");

    private static readonly object Compound = new(), NotCompound = new(), NotPiped = new();

    internal static readonly object NotCore = new();

    // Adds a module after the modules declaring the types its own types
    // are declared with.
    private static void AddWithDependencies(Module m, ref ModuleOrder order)
    {
        // A module met again while still being visited returns at once, which breaks cycles. It is
        // added when its outer call finishes.
        if (order.ordered.Contains(m) || !order.visiting.Add(m)) { return; }
        foreach (var t in m.Root?.ChildElements.Where(x => x.Name == "type") ?? Enumerable.Empty<MarkupElement>())
        {
            foreach (string with in Shapes.TypeNames(t.GetAttributeValue("with")))
            {
                // A with-type declared in no known module, or in this module, adds no dependency.
                if (order.declaredIn.TryGetValue(TypeRef.Parse(with)?.Name ?? with, out var from) && !ReferenceEquals(from, m))
                {
                    AddWithDependencies(from, ref order);
                }
            }
        }
        // Added only after every dependency, so those modules come earlier in the order.
        order.ordered.Add(m);
    }

    internal enum ParseMode
    {
        Expression,
        List,
        Statements,
    }

    /// <summary>
    /// Always passed by ref, so the recursion shares one set of collections.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ModuleOrder
    {
        public List<Module> ordered;
        public HashSet<Module> visiting;
        public Dictionary<string, Module> declaredIn;
    }
}
