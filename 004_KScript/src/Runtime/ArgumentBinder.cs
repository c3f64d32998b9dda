using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Runtime;

/// <summary>
/// Binds a call made in source to the shape it's implemented with, so argument
/// problems read the same whether the thing is written in source or implemented
/// by the host.
/// </summary>
public static class ArgumentBinder
{
	/// <summary>Binds a call to the parameters of the method it calls.</summary>
	public static CallContext Bind(CallableInfo info, CallContext call)
	{
		// Without signatures there is nothing to bind against, so only bare words are resolved.
		if (info.Signatures.Count == 0) return Plain(call);
		// No words, no named arguments and no groups: the arguments already sit
		// where the parameters expect them.
		if (call.Named.Count == 0 && !AnyWords(call.Args) && !AnyWordsOrGroups(info.Signatures)) return ForNativeParameters(call, info.Signatures[0], info);

		// One signature and only plain values: where each argument goes depends only
		// on the shape of the call, so a cached plan can place them.
		if (info.Signatures.Count == 1 && OnlyValues(call) && !SlotsOf(info.Signatures[0]).Any(s => s.IsEnum || s.IsEnumList || s.NamedOnly))
			if (QuickBind(info, call) is { } everything)
				return everything;

		KScriptException first = null;
		// With several signatures there are two passes. The first binds without inferring bare
		// words and the second binds with inference, so a signature that takes the call as written
		// wins over an earlier one that needs inference. A single signature goes straight to the
		// inferring pass.
		for (int pass = info.Signatures.Count == 1 ? 1 : 0; pass <= 1; pass++)
		foreach (var signature in Ordered(info, call))
		{
			var parameters = SlotsOf(signature);
			if (TryResolve(call, parameters, true, out var args, out var skipped, out var rest, out var problem, info.KeepsBareWords, pass == 1))
			{
				// Checked after the others because it depends on what they decided.
				if (GroupProblem(call, signature, args, skipped, out var member) is { } problemInGroup)
				{
					// Another candidate may still take the call; only the first
					// problem is reported.
					if (first is not null) continue;
					first = new KScriptException(problemInGroup, "Argument").AtArgument(member);
					continue;
				}

				return ForNativeParameters(new CallContext(call.Interpreter, call.Name, args, rest, call.Scope, call.Module, call.IsMethod, skipped) { ParameterNames = signature.ParameterNames }, signature, info);
			}

			// The earliest problem is kept, so the error comes from the first candidate tried.
			first ??= problem;
		}

		throw first;
	}

	static bool AnyWords(IReadOnlyList<object> args)
	{
		for (var i = 0; i < args.Count; i++)
			if (args[i] is BareWord or LatePositional or BareList)
				return true;

		return false;
	}

	static bool AnyWordsOrGroups(IReadOnlyList<Signature> signatures)
	{
		for (var i = 0; i < signatures.Count; i++)
			if (signatures[i].HasWordsOrGroups)
				return true;

		return false;
	}

	/// <summary>
	/// Whether every argument, positional or named, is a plain value rather than
	/// something that still needs resolving.
	/// </summary>
	static bool OnlyValues(CallContext call)
	{
		for (var i = 0; i < call.Args.Count; i++)
			if (call.Args[i] is BareWord or BareList or LatePositional or DotMember)
				return false;

		foreach (var value in call.Named.Values)
			if (value is BareWord or BareList or LatePositional or DotMember)
				return false;

		return true;
	}

	/// <summary>
	/// Binds a call with a plan cached per signature and per shape of the call:
	/// the number of positional arguments and the names of the named ones.
	/// Returns null where the plan can't place the call.
	/// </summary>
	static CallContext QuickBind(CallableInfo info, CallContext call)
	{
		var signature = info.Signatures[0];
		// The shape key is the positional count, then the names of the named arguments in the
		// order given. For example, two positionals plus named to and by give "2:to,by". Order
		// matters because the plan places named values in that order.
		var key = call.Named.Count > 0 ? call.Args.Count.ToString(CultureInfo.InvariantCulture) + ":" + string.Join(",", call.Named.Keys) : call.Args.Count.ToString(CultureInfo.InvariantCulture);
		// The plans live only as long as the signature does.
		var plans = QuickPlans.GetValue(signature, _ => new(StringComparer.Ordinal));
		if (!plans.TryGetValue(key, out var plan))
		{
			plan = MakeQuickPlan(signature, call);
			// At most 64 shapes are stored per signature. Past that a plan is still made and used,
			// but not kept.
			if (plans.Count < 64) plans[key] = plan;
		}

		// Null sends the call back to the general binding in Bind.
		if (plan == QuickPlan.None) return null;

		var args = new object[plan.Length];
		var where = 0;
		// Values are placed in ShapesOf order, positional then named, which is the order the
		// plan's positions were built in.
		for (var i = 0; i < call.Args.Count; i++) args[plan.Positions[where++]] = call.Args[i];
		foreach (var value in call.Named.Values) args[plan.Positions[where++]] = value;
		// Checked after the rest, like the general way does it.
		if (signature.Groups.Any() && GroupProblem(call, signature, args, plan.Skipped, out _) is not null) return null;
		return ForNativeParameters(new CallContext(call.Interpreter, call.Name, args, null, call.Scope, call.Module, call.IsMethod, plan.Skipped) { ParameterNames = signature.ParameterNames }, signature, info);
	}

	/// <summary>
	/// Where each argument of a call of one shape belongs, how many positions the
	/// call fills and which of them get no value.
	/// </summary>
	sealed class QuickPlan
	{
		/// <summary>
		/// This marks a shape the plan can't place, and it is compared by reference.
		/// </summary>
		public static readonly QuickPlan None = new(null, 0, null);

		public QuickPlan(int[] positions, int length, HashSet<int> skipped) => (Positions, Length, Skipped) = (positions, length, skipped);

		public int[] Positions { get; }
		public int Length { get; }
		public HashSet<int> Skipped { get; }
	}

	static QuickPlan MakeQuickPlan(Signature signature, CallContext call)
	{
		var shapes = ShapesOf(call, out var values);
		// Lenient, matching what Bind passes to TryResolve.
		var plan = BindingPlan.Make(signature.BindingSlots, shapes, new BindingOptions { Lenient = true });
		if (!plan.Fits) return QuickPlan.None;

		var positions = new int[shapes.Count];
		var length = 0;
		foreach (var binding in plan.Bindings)
		{
			// A binding without a position is a named argument left over, and any role but Pass
			// needs a value worked out from a word. Neither is a plain copy, so such a shape gets
			// no plan.
			if (binding.Position < 0 || binding.Role != BindingRole.Pass) return QuickPlan.None;
			positions[binding.Argument] = binding.Position;
			length = Math.Max(length, binding.Position + 1);
		}

		// These are the positions up to the highest filled one that no argument takes. For
		// example, positions 0 and 2 give length 3 and skipped {1}.
		var skipped = new HashSet<int>(Enumerable.Range(0, length).Except(positions));
		return new QuickPlan(positions, length, skipped);
	}

	static CallContext ForNativeParameters(CallContext call, Signature signature, CallableInfo info)
	{
		// More arguments than the method takes is left as it is.
		if (call.Args.Count > info.MaxArgs) return call;

		// Member accesses are resolved first so the checks below see their values.
		call = DotArguments(call, signature);

		// What the method declared for each parameter, checked against each given value.
		for (var i = 0; i < Math.Min(signature.Parameters.Count, call.Count); i++)
		{
			var declared = signature.Parameters[i];
			// A position that got no value isn't checked.
			if (!call.Has(i)) continue;

			// The value is unwrapped before checking, and any error is pointed at this parameter.
			try { CheckNativeArgument(call, info, declared, Values.Unwrap(call.Args[i])); }
			catch (KScriptException thrown) { throw thrown.AtArgument(declared.Name, i, false); }
		}

		// A method that keeps its arguments as given works with what the source gave it;
		// for the others the values are converted to the declared types.
		object[] converted = null;
		if (!info.KeepsArgumentsAsGiven)
			for (var i = 0; i < Math.Min(signature.Parameters.Count, call.Count); i++)
			{
				var declared = signature.Parameters[i];
				if (!ArgumentTypes.Converts(declared)) continue;
				// A position that got no value is still converted when the parameter is non-empty
				// text, so that rule applies to it, unless the parameter is optional.
				if (!call.Has(i) && !declared.IsNonEmptyText) continue;

				// An absent optional argument stays absent.
				var given = call.Has(i) ? call.Args[i] : null;
				if (given is null && declared.Optional) continue;
				object value;
				try { value = ArgumentTypes.Convert(call, declared, given); }
				catch (KScriptException thrown) { throw thrown.AtArgument(declared.Name, i, false); }

				// The argument array is copied only when the first value differs by reference.
				// Otherwise the call comes back as it was.
				if (value != given) (converted ??= call.Args.ToArray())[i] = value;
			}

		// A required text parameter that wasn't given at all is checked as well.
		if (!info.KeepsArgumentsAsGiven)
			for (var i = call.Count; i < signature.Parameters.Count; i++)
				if (signature.Parameters[i] is { IsNonEmptyText: true, Optional: false, InGroup: false } text)
					ArgumentTypes.Convert(call, text, null);

		// A refined value is handed over as its plain value wherever the parameter
		// declares a type other than "any".
		for (var i = 0; i < call.Count; i++)
		{
			var value = converted?[i] ?? call.Args[i];
			if (value is not RefinedValue refined) continue;

			// Beyond the declared parameters only the last one counts, and only if it is variadic.
			var declared = i < signature.Parameters.Count ? signature.Parameters[i] : signature.Parameters.LastOrDefault();
			var kind = declared?.Type;
			if (kind is null or "any") continue;
			if (i >= signature.Parameters.Count && !declared.Variadic) continue;

			(converted ??= call.Args.ToArray())[i] = refined.Value;
		}

		return converted is null ? call
			: new(call.Interpreter, call.Name, converted, call.Named, call.Scope, call.Module, call.IsMethod, call.Skipped) { ParameterNames = call.ParameterNames, Site = call.Site };
	}

	/// <summary>
	/// One argument against what the method declared for that parameter: the type
	/// argument constraint, the kind of value, a block that gives a value, and a
	/// callback that fits the declared shape.
	/// </summary>
	static void CheckNativeArgument(CallContext call, CallableInfo info, ParameterInfo parameter, object value)
	{
		// An absent optional argument isn't held to the constraint.
		if (parameter.TypeConstraint != TypeArgumentConstraint.None)
			if (value is not null || !parameter.Optional)
				Shapes.CheckTypeArgument(call, parameter, value);

		// What a runtime value is, against the kind the method declared for it.
		if (!info.KeepsArgumentsAsGiven && !parameter.Variadic
			&& parameter.Values.Count == 0 && parameter.FunctionSignature is null
			&& value is not null)
			if (ArgumentKinds.Problem(parameter.Type, Values.TypeOf(value), value as string) is { } wrongKind)
				throw call.Error(ArgumentKinds.Message(parameter.Name, wrongKind, parameter.Type), "Type");

		// A block whose value nothing can see, for a callback the method reads.
		if (value is Lambda { BlockBody: { } block } && info.Kind == CallableKind.Command && !info.IgnoresCallbackResult
		    && !BlockFunctions.GivesValue(block))
			throw call.Error(BlockFunctions.NoValue(parameter.Name, block), "Type");

		// A callback the method declared a shape for has to be callable with that shape.
		if (parameter.FunctionSignature is { } expected)
			if (value is not null || !parameter.Optional)
			{
				// Any non-callable fails here. The generic wording is used where ArgumentKinds
				// finds nothing more specific.
				if (value is not ICallable callable)
					throw call.Error(ArgumentKinds.Message(parameter.Name, ArgumentKinds.Problem("fn", Values.TypeOf(value), value as string) ?? $"a function, but got {Values.Describe(value)}", "fn"), "Type");

				// A user function with a positional signature is checked against it. A lambda is
				// checked only by its parameter names, with no types, and any other callable isn't
				// checked.
				var given = callable switch
				{
					UserFunction { PositionalSignature: { } signature } => signature,
					Lambda lambda => new Signature(lambda.Parameters.Select(name => new ParameterInfo(name))
						.ToArray()),
					_ => null
				};

				// Only where the callable's parameters are known.
				if (given is not null)
				if (!Arrangement.Fills(call.Target, given.Parameters.Count))
					if (expected.IsCallback ? !ParameterInfo.FitsCallback(given, expected) : !given.AcceptsPositionalCall(expected))
						throw call.Error(ParameterList.CallbackDoesNotFit(call.Display, parameter.PositionalOnly ? null : parameter.Name, expected, given), "Type");
			}
	}

	/// <summary>
	/// Member accesses among the arguments, resolved against the parameter each
	/// one is given to.
	/// </summary>
	static CallContext DotArguments(CallContext call, Signature signature)
	{
		if (!call.Args.Any(a => a is DotMember)) return call;

		var args = call.Args.ToArray();
		for (var i = 0; i < args.Length; i++)
			if (args[i] is DotMember)
			{
				// Past the declared parameters the variadic one applies. Where there is none, the
				// parameter is null and the access is read as for any.
				var parameter = i < signature.Parameters.Count ? signature.Parameters[i] : signature.Parameters.LastOrDefault(x => x.Variadic);
				// A member access is read as a function reference when the parameter declares a
				// callback shape or a type starting with fn. Where the parameter has no type, it
				// is read that way when the parameter is named fn.
				var fn = parameter is { FunctionSignature: not null } || parameter?.Type == "fn" || (parameter?.Type?.StartsWith("fn", StringComparison.Ordinal) ?? (parameter?.Name == "fn"));
				var any = parameter is null || parameter.Type is null or "any";
				args[i] = DotMembers.ForParameter(args[i], fn, parameter?.Values, any);
			}

		return new(call.Interpreter, call.Name, args, call.Named, call.Scope, call.Module, call.IsMethod, call.Skipped) { ParameterNames = call.ParameterNames, Site = call.Site };
	}

	/// <summary>
	/// Binds a call to parameters by name, and a named argument that isn't one of
	/// the parameters is a mistake instead of doing nothing.
	/// </summary>
	public static IReadOnlyList<object> BindByName(CallContext call, IReadOnlyList<Slot> parameters, out HashSet<int> given, bool lenient = false)
	{
		if (!TryResolve(call, parameters.ToList(), lenient, out var args, out var skipped, out var rest, out var problem, infer: true))
			throw problem;

		// A named argument that no parameter took is an error here, and only the first such name
		// is reported.
		if (rest.Count > 0)
			throw UnknownName(call, rest.Keys.First(), parameters.Select(p => p.Name)).AtArgument(rest.Keys.First());

		// Given holds every position that received a value.
		given = new(Enumerable.Range(0, args.Length).Where(i => !skipped.Contains(i)));
		return args;
	}

	/// <summary>
	/// Names alone make slots that are all optional.
	/// </summary>
	public static IReadOnlyList<object> BindByName(CallContext call, IReadOnlyList<string> parameters, out HashSet<int> given, bool lenient = false)
		=> BindByName(call, parameters.Select(p => new Slot(p, false)).ToList(), out given, lenient);

	/// <summary>
	/// The call as it was written, with its bare words resolved to the values they
	/// name, for a method that has no signature to bind against.
	/// </summary>
	public static CallContext Plain(CallContext call)
	{
		// With nothing to resolve, the call is returned unchanged.
		if (!call.Args.Concat(call.Named.Values).Any(a => a is BareWord or BareList or LatePositional)) return call;

		// Money is read first, and any other word must infer to a literal or it is an error. Lists
		// are resolved item by item, and a late positional by the value it holds.
		object Read(object a) => a switch
		{
			BareWord { IsMoney: true } money => MoneyLiterals.Read(money.Name),
			BareWord word => Infer(word, call)?.Convert(call.Interpreter) ?? throw NotAValue(call, word, null),
			BareList list => list.Items.Select(Read).ToList(),
			LatePositional late => Read(late.Value),
			_ => a,
		};

		return new(call.Interpreter, call.Name,
			call.Args.Select(Read).ToList(),
			call.Named.ToDictionary(p => p.Key, p => Read(p.Value)), call.Scope, call.Module, call.IsMethod, call.Skipped);
	}

	/// <summary>
	/// Only identifiers and compound words are inferred; any other word gives null.
	/// </summary>
	static PatternLiteral Infer(BareWord word, CallContext call)
		=> (word.IsIdentifier || word.IsCompound) ? Interpreter.InferredLiteral(word.Name, call.Scope, call.Module) : null;

	/// <summary>Cached plans for calls with only plain values, per signature and shape of the call.</summary>
	static readonly ConditionalWeakTable<Signature, System.Collections.Concurrent.ConcurrentDictionary<string, QuickPlan>> QuickPlans = new();

	/// <summary>
	/// The slots of a signature, computed once per definition rather than once per
	/// call, and computed again when the native types change.
	/// </summary>
	static readonly ConditionalWeakTable<Signature, Tuple<int, List<Slot>>> SlotCache = new();

	static List<Slot> SlotsOf(Signature signature)
	{
		// A slot list cached under another NativeTypes version is rebuilt and replaces the old
		// one.
		var version = NativeTypes.Version;
		if (SlotCache.TryGetValue(signature, out var cached) && cached.Item1 == version) return cached.Item2;

		var built = signature.Parameters.Select(Slot.From).ToList();
		SlotCache.AddOrUpdate(signature, Tuple.Create(version, built));
		return built;
	}

	static IEnumerable<Signature> Ordered(CallableInfo info, CallContext call)
	{
		// A single signature needs no ordering.
		if (info.Signatures.Count == 1) return info.Signatures;

		var shapes = ShapesOf(call, out _);
		return BindingPlan.Order(info.Signatures.Select(s => s.BindingSlots).ToList(), shapes)
			.Select(i => info.Signatures[i]);
	}

	/// <summary>
	/// What each argument is as seen before anything is bound, in source order:
	/// positional, then named arguments. The values are what the source gave, with
	/// a late positional read as the value it holds.
	/// </summary>
	static List<ArgumentShape> ShapesOf(CallContext call, out List<object> values)
	{
		var shapes = new List<ArgumentShape>();
		values = new();
		// Positional arguments come before named ones. The binding's argument indexes,
		// TryResolve's values and QuickBind's placement all rely on this order.
		foreach (var given in call.Args)
			switch (given)
			{
				case LatePositional late:
					shapes.Add(new(ArgumentForm.LatePositional));
					values.Add(late.Value);
					break;
				case BareWord word:
					shapes.Add(new(ArgumentForm.BareWord, null, word.Name, word.Negated, word.AfterNamed));
					values.Add(word);
					break;
				default:
					shapes.Add(new(ArgumentForm.Value));
					values.Add(given);
					break;
			}

		foreach (var pair in call.Named)
		{
			// A named value that is a bare word passes its name and negation along.
			shapes.Add(new(ArgumentForm.Named, pair.Key, (pair.Value as BareWord)?.Name, (pair.Value as BareWord)?.Negated ?? false, false));
			values.Add(pair.Value);
		}

		return shapes;
	}

	/// <summary>
	/// The problem with a call's parameter groups, if any: how many members of each
	/// group were given, against how many the group allows. The member named is the
	/// second one given, where there is one.
	/// </summary>
	static string GroupProblem(CallContext call, Signature signature, object[] args, HashSet<int> skipped, out string member)
	{
		member = null;

		bool Given(ParameterInfo parameter)
		{
			var index = IndexOf(signature, parameter);
			// A member counts as given only when its position exists, wasn't skipped, and holds
			// something other than null or false. So a flag set to false doesn't count as a
			// choice.
			return index < args.Length && !skipped.Contains(index) && Values.Unwrap(args[index]) is not (null or false);
		}

		foreach (var group in signature.Groups)
		{
			var count = 0;
			foreach (var parameter in group)
				if (Given(parameter))
					count++;

			if (count == 1) continue;
			if (count == 0 && group[0].GroupOptional) continue;

			// ParameterList may still find no problem, and then the next group is checked.
			var given = group.Where(Given).ToList();
			var problem = ParameterList.GroupProblem(call.Display, group.Select(p => p.Name).ToList(), group[0].GroupOptional, given.Count);
			if (problem is not null)
			{
				// The second given member is the first one too many.
				member = given.Count > 1 ? given[1].Name : null;
				return problem;
			}
		}

		return null;
	}

	static int IndexOf(Signature signature, ParameterInfo parameter)
	{
		for (var i = 0; i < signature.Parameters.Count; i++)
			if (ReferenceEquals(signature.Parameters[i], parameter))
				return i;

		return -1;
	}

	/// <summary>
	/// Matches a call against a method's parameters. The binding plan decides which
	/// argument goes to which parameter; what follows turns the bindings into the
	/// argument list, the named arguments left over and the positions that got no
	/// value, converting word lists and enum words on the way.
	/// </summary>
	static bool TryResolve(CallContext call, List<Slot> slots, bool lenient, out object[] args, out HashSet<int> skipped, out Dictionary<string, object> rest, out KScriptException error, bool keepBare = false, bool infer = true)
	{
		args = null;
		skipped = new();
		rest = new(StringComparer.Ordinal);
		error = null;
		bool hasPatterns = false;

		// What each argument was resolved to separately: the input to the binding, in
		// source order.
		var shapes = ShapesOf(call, out var values);

		// What each bare word was inferred to, by argument index.
		var inferred = new Dictionary<int, object>();

		// Money is read as money, and other words inferred, only when inferring. A parameter with
		// a fixed set of words gets neither, so the word is matched against the set afterwards.
		object Resolve(BareWord word, Slot slot = null)
		{
			// Money literals are read as money, except where the parameter takes one
			// of a fixed set of words.
			if (word.IsMoney && slot?.IsEnum != true && infer)
				return MoneyLiterals.Read(word.Name);

			var inferred = infer && slot?.IsEnum != true ? ArgumentBinder.Infer(word, call) : null;
			if (inferred is null) return null;

			// Inferred literals become values only at the end, through Realize.
			hasPatterns = true;
			return inferred;
		}

		bool TryInfer(int i, int slot)
		{
			var value = Resolve((BareWord)values[i], slot >= 0 ? slots[slot] : null);
			// TryAdd keeps the first inference for an argument, and asking again for the same
			// argument returns false.
			return value is not null && inferred.TryAdd(i, value);
		}

		List<object> ConvertList(BareList list, Slot slot, out KScriptException problem)
		{
			problem = null;
			// With bare words kept, a list stays as written unless its parameter takes a set of
			// words.
			if (keepBare && slot?.IsEnumList != true) return list.Items.ToList();

			var converted = new List<object>(list.Items.Count);
			foreach (var item in list.Items)
			{
				if (item is not BareWord word)
				{
					converted.Add(item);
					continue;
				}

				// A type parameter keeps the word's name. A word list matches case-insensitively
				// after trimming and takes the set's spelling, and a negated word there never
				// matches. Raw-text lists keep words as text, but a word starting with @ is kept
				// that way only for "handle".
				object value;
				if (slot?.IsType == true && !word.Negated)
					value = word.Name;
				else if (slot?.IsEnumList == true)
					value = word.Negated ? null : slot.ItemValues.FirstOrDefault(v => string.Equals(v, word.Name.Trim(), StringComparison.OrdinalIgnoreCase));
				else if (slot?.RawItemText is not null && !word.Negated && (slot.RawItemText == "handle" || !word.Name.StartsWith('@')))
					value = word.Name;
				else
					value = Resolve(word);

				// One word left unresolved fails the whole list.
				if (value is null)
				{
					problem = slot?.IsEnumList == true
						? new KScriptException($"'{word.Name}' isn't {slot.TypeName}." + Hint(word.Name, slot.ItemValues) + " Use " + Or(slot.ItemValues) + ".", "Argument")
						: NotAValue(call, word, null);
					return null;
				}

				converted.Add(value);
			}

			return converted;
		}

		object Realize(object value)
		{
			if (value is PatternLiteral literal) return literal.Convert(call.Interpreter);
			if (value is List<object> list && list.Any(item => item is PatternLiteral))
				return list.Select(item => item is PatternLiteral inner ? inner.Convert(call.Interpreter) : item).ToList();
			return value;
		}

		// The plan calls TryInfer back whenever a word needs inferring.
		var plan = BindingPlan.Make(slots.Select(s => s.Plan).ToList(), shapes, new() { KeepBare = keepBare, Lenient = lenient, Infers = TryInfer });
		if (!plan.Fits)
		{
			// Only the plan's first problem is reported.
			error = ProblemError(call, plan.Problems[0], slots, shapes, values);
			return false;
		}

		// Positional bindings fill the argument list; bindings without a position
		// are named arguments left over.
		var returned = new List<object>();
		var taken = new HashSet<int>();
		foreach (var binding in plan.Bindings)
		{
			// A literal bare word is a flag: true, or false when negated.
			object value = binding.Role switch
			{
				BindingRole.Text => binding.Text,
				BindingRole.LiteralBareWord => !shapes[binding.Argument].Negated,
				BindingRole.Inferred => inferred[binding.Argument],
				_ => values[binding.Argument],
			};

			var slot = binding.Position;
			if (slot < 0)
			{
				rest[shapes[binding.Argument].Name] = value;
				continue;
			}

			// A slot no argument claimed holds no value.
			while (returned.Count <= slot) returned.Add(null);
			returned[slot] = value;
			taken.Add(slot);
		}

		for (var i = 0; i < returned.Count; i++)
			if (!taken.Contains(i))
				skipped.Add(i);

		for (int i = 0; i < returned.Count; i++)
			if (returned[i] is BareList list)
			{
				// A list past the declared parameters is converted for the variadic one, if any.
				var slot = i < slots.Count ? slots[i] : slots.LastOrDefault(s => s.Variadic);
				returned[i] = ConvertList(list, slot, out error);
				if (error is not null) return false;
			}

		foreach (var name in rest.Where(r => r.Value is BareList).Select(r => r.Key).ToList())
		{
			// Leftover named lists have no slot, so their words are resolved as values.
			rest[name] = ConvertList((BareList)rest[name], null, out error);
			if (error is not null) return false;
		}

		// A word given to a parameter that takes one of a fixed set of words becomes
		// the matching word of that set.
		for (var i = 0; i < slots.Count; i++)
		{
			var parameter = slots[i];
			if (i >= returned.Count || skipped.Contains(i) || !parameter.IsEnum) continue;

			// Only text is matched against the set; other values pass through unchanged.
			if (Values.Unwrap(returned[i]) is not string word) continue;

			var canonical = EnumValue(parameter, word);
			if (canonical is null)
			{
				error = new KScriptException($"'{word}' isn't {(parameter.TypeName is not null ? parameter.TypeName + "." : $"a valid {parameter.Name} for {call.Display}.")}{Hint(word, parameter.Values)} Use {Or(parameter.Values)}.", "Argument").AtArgument(parameter.Name, i, false);
				return false;
			}

			returned[i] = canonical;
		}

		// Pattern literals are realized after enum matching, and only when inference produced one.
		args = hasPatterns ? returned.Select(Realize).ToArray() : returned.ToArray();
		if (hasPatterns) foreach (var name in rest.Keys.ToList()) rest[name] = Realize(rest[name]);
		return true;
	}

	/// <summary>The word of the slot's fixed set that the given word matches, if any.</summary>
	static string EnumValue(Slot slot, string word) => slot?.Plan.Match(word);

	static KScriptException ProblemError(CallContext call, BindingProblem problem, List<Slot> slots, List<ArgumentShape> shapes, List<object> values)
	{
		var error = ProblemWords(call, problem, slots, values);

		// Unknown and repeated names are pointed at by name rather than by position.
		var countly = problem.Kind is BindingProblemKind.UnknownParameter or BindingProblemKind.Repeated;
		// Too many arguments points at the end of the argument list.
		if (problem.Kind == BindingProblemKind.Extraneous) return error.AtArgument(null, slots.Count, false);

		// Where the argument has a position, the error points at it.
		if (problem.Argument >= 0 && problem.Argument < shapes.Count)
			return shapes[problem.Argument].Form == ArgumentForm.Named
				? error.AtArgument(shapes[problem.Argument].Name, countly: countly)
				: error.AtArgument(null, problem.Argument, countly);

		// Otherwise at the name the problem is about, if there is one.
		return problem.Name is null ? error : error.AtArgument(problem.Name, countly: countly);
	}

	static KScriptException ProblemWords(CallContext call, BindingProblem problem, List<Slot> slots, List<object> values)
	{
		// 1 gives "1 argument" and 3 gives "3 arguments".
		static string Count(int n) => $"{n} argument{(n == 1 ? string.Empty : "s")}";

		var slot = problem.Slot >= 0 ? slots[problem.Slot] : null;

		switch (problem.Kind)
		{
			case BindingProblemKind.NotAValue:
				return NotAValue(call, (BareWord)values[problem.Argument], slot, slots);
			case BindingProblemKind.Extraneous:
				return new($"{call.Display} takes {Count(slots.Count)} but was given {problem.Count}.", "Argument");
			case BindingProblemKind.NamedOnly:
				return NamedOnlyError(call, slot);
			case BindingProblemKind.CallbackByName:
				return new(ParameterList.CallbackByName(call.Display, slot?.Callback), "Argument");
			case BindingProblemKind.UnknownParameter:
				return UnknownName(call, problem.Name, slots.Where(s => !s.Variadic).Select(s => s.Name));
			case BindingProblemKind.Repeated:
				// Where the earlier value sat in place, the message gives its 1-based position and
				// says how it was repeated.
				var repeated = !problem.FirstInPlace
					? $"{call.Display} was given '{problem.Name}' twice."
					: $"{call.Display} was given '{problem.Name}' twice: as argument {problem.Slot + 1} and {(problem.AsFlag ? "as a flag" : "by name")}.";
				return new(repeated, "Argument");
			case BindingProblemKind.Unconsumed:
				return new($"{call.Display} takes {Count(slots.Count)}, and has no parameter left for {Values.Describe(values[problem.Argument])}.", "Argument");
			default:
				return new KScriptException($"{call.Display} needs a value for '{slot?.Name}'.", "Argument");
		}
	}

	static string Or(IEnumerable<string> values)
	{
		var items = values.ToList();
		// For example, a, b, c gives "a, b or c". One item gives itself, and none gives empty
		// text.
		return items.Count > 1 ? string.Join(", ", items.Take(items.Count - 1)) + " or " + items[^1] : string.Concat(items);
	}

	/// <summary>
	/// "Did you mean X?" where there's an obvious one, and nothing where there
	/// isn't - a missing hint is better than a wrong one.
	/// </summary>
	static string Hint(string word, IEnumerable<string> names)
	{
		var nearest = Spelling.Closest(word, names);
		return nearest is null ? string.Empty : " Did you mean " + nearest + "?";
	}

	/// <summary>
	/// A parameter of a group given by position, where it can only be given by name.
	/// </summary>
	static KScriptException NamedOnlyError(CallContext call, Slot slot)
		=> new($"{call.Display} takes '{slot.Name}' by name, as one of a group: write {slot.Name}: and the value.", "Argument");

	/// <summary>
	/// What a bare word that no parameter takes gets said to be: an unknown flag,
	/// a word outside a parameter's set, a misspelt parameter name, or an unknown
	/// name with a note on how variables and text are written.
	/// </summary>
	static KScriptException NotAValue(CallContext call, BareWord bare, Slot slot, IReadOnlyList<Slot> slots = null)
	{
		string message;
		// A negated word, or one after named arguments, reads as a flag.
		if (bare.Negated || bare.AfterNamed)
		{
			// A flag: say what the call has, and what it could have meant.
			var flags = slots?.Where(s => !s.Variadic && !s.PositionalOnly).Select(s => s.Name) ?? [];
			message = $"{call.Display} has no flag '{bare.Name}'." + Hint(bare.Name, flags)
				+ (slots is { Count: > 0 } ? " Its parameters are: " + string.Join(", ", flags) + "." : string.Empty);
		}
		else if (slot?.IsEnum == true)
		{
			message = $"'{bare.Name}' isn't {(slot.TypeName is not null ? slot.TypeName + "." : $"a valid {slot.Name} for {call.Display}.")}{Hint(bare.Name, slot.Values)} Use {Or(slot.Values)}.";
		}
		else if (slots is not null && Spelling.Closest(bare.Name, slots.Where(s => !s.Variadic).Select(s => s.Name)) is { } nearest)
		{
			// A word close to a parameter's name is most likely that flag misspelt.
			return new($"{call.Display} has no flag '{bare.Name}'. Did you mean {nearest}?", "Name");
		}
		else
		{
			message = $"Unknown name '{bare.Name}' in {call.Display}. Variables start with $ (${bare.Name})," +
			          $" text needs quotes ('{bare.Name}')" +
			          (slots is { Count: > 0 } ? ", and a bare word must be one of its parameters (" +
			                                     string.Join(", ", slots.Where(s => !s.Variadic).Select(s => s.Name)) +
			                                     ") used as a flag." : ".");
		}

		// A word outside a set is an argument error; the others are name errors.
		return new(message, slot?.IsEnum == true ? "Argument" : "Name");
	}

	static KScriptException UnknownName(CallContext call, string name, IEnumerable<string> parameters)
	{
		// A name that has been removed says what replaces it.
		if (RetiredMembers.Argument(call.Display, name) is { } retired)
			return new KScriptException(retired, "Retired");

		var names = parameters.ToList();
		var closest = Spelling.Closest(name, names);
		// Either the full parameter list, or a note that there are no named arguments.
		var known = names.Count == 0 ? $"{call.Display} takes no named arguments."
			: "Its parameters are: " + string.Join(", ", names) + ".";
		return new($"{call.Display} has no parameter named '{name}'." +
		           (closest is null ? string.Empty : " Did you mean " + closest + "?") + " " + known, "Argument");
	}

	public sealed record Slot(string Name, bool Required, bool Variadic = false, IReadOnlyCollection<string> Values = null,
		string TypeName = null, IReadOnlyCollection<string> ItemValues = null, string RawText = null)
	{
		/// <summary>
		/// An empty set of words doesn't make an enum.
		/// </summary>
		public bool IsEnum => Values is { Count: > 0 };

		/// <summary>
		/// Where set, the words of a list given to this parameter are kept as text.
		/// </summary>
		internal string RawItemText { get; init; }

		/// <summary>
		/// A member of a parameter group: it can only be given by name.
		/// </summary>
		public bool NamedOnly { get; set; }

		public bool IsEnumList => ItemValues is { Count: > 0 };

		public static Slot From(ParameterInfo p)
			=> new(p.Name, !p.Optional && !p.Variadic && !p.InGroup, p.Variadic, p.Values, RawText: p.RawText)
			{
				IsType = p.Type == "type",
				NamedOnly = p.InGroup,
				PositionalOnly = p.PositionalOnly,
				Callback = p.PositionalOnly ? p.FunctionSignature : null,
			};

		/// <summary>
		/// Built once per slot and then reused. The set of words is passed only when there is one.
		/// </summary>
		public BindingSlot Plan => plan ??= new(Name, Required, Variadic, IsEnum ? Values : null, RawText)
		{
			NamedOnly = NamedOnly,
			PositionalOnly = PositionalOnly,
		};
		BindingSlot plan;

		/// <summary>
		/// A parameter of kind "type": the words of a list given to it are kept as
		/// their names.
		/// </summary>
		public bool IsType { get; init; }

		/// <summary>
		/// A parameter that can only be given by position.
		/// </summary>
		public bool PositionalOnly { get; init; }

		/// <summary>
		/// The callback shape declared for a positional-only parameter, used when
		/// such a callback is given by name.
		/// </summary>
		public Signature Callback { get; init; }
	}
}
