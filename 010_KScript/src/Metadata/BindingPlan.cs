using System;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Metadata;

/// <summary>A design rule a call breaks when it is bound against a parameter list.</summary>
public sealed record BindingProblem(BindingProblemKind Kind, int Argument, int Slot, string? Name = null)
{
  /// <summary>The same slot given twice: the argument that gave it first.</summary>
  public int First { get; init; } = -1;
  /// <summary>Whether the first was given in place.</summary>
  public bool FirstInPlace { get; init; }
  /// <summary>Whether the second was given as a bare name.</summary>
  public bool AsFlag { get; init; }
  /// <summary>How many arguments there are in place, where there are too many.</summary>
  public int Count { get; init; }
}

/// <summary>How to resolve a call against the parameters.</summary>
public sealed class BindingOptions
{
  /// <summary>A bare word that matches no value of a parameter that is not
  /// enumerated is kept for the command to read, rather than being a
  /// problem.</summary>
  public bool KeepBare { get; init; }
  /// <summary>Too many arguments, or one with no slot left for it, is not a
  /// problem.</summary>
  public bool Lenient { get; init; }
  /// <summary>Whether a value can be inferred for a bare word that matches
  /// nothing. The check is called with the argument's position and the slot
  /// it would bind, and is never asked for an enumerated slot.</summary>
  public Func<int, int, bool>? Infers { get; init; }
}

/// <summary>
/// The binding of a call against one parameter list: what each argument does,
/// and whatever problem doing that to it has.
/// </summary>
public sealed class BindingPlan
{
  BindingPlan(IReadOnlyList<ArgumentBinding> bindings, IReadOnlyList<BindingProblem> problems)
  {
    Bindings = bindings;
    Problems = problems;
  }

  /// <summary>What each argument of the call is bound to.</summary>
  public IReadOnlyList<ArgumentBinding> Bindings { get; }
  /// <summary>The design rules the call breaks. Empty means it fits.</summary>
  public IReadOnlyList<BindingProblem> Problems { get; }
  /// <summary>Whether the call fits this parameter list.</summary>
  public bool Fits => Problems.Count == 0;

  /// <summary>What an argument of the call is bound to, by its position.</summary>
  public ArgumentBinding Of(int argument) => Bindings.First(b => b.Argument == argument);

  /// <summary>The order in which the parameter lists are tried.</summary>
  public static IEnumerable<int> Order(IReadOnlyList<IReadOnlyList<BindingSlot>> signatures,
                                       IReadOnlyList<ArgumentShape> args)
  {
    // Both names and bare words count here, so a list ranks first only when each of them is the
    // name of a slot that is not variadic, or when the list has a variadic to take any name.
    var names = args.Where(a => a.Form == ArgumentForm.Named).Select(a => a.Name)
                    .Concat(args.Where(a => a.Form == ArgumentForm.Bare).Select(a => a.Word))
                    .ToList();
    // OrderBy is stable, so lists of equal rank keep their declared order.
    return Enumerable.Range(0, signatures.Count)
      .OrderBy(i => names.All(n => signatures[i].Any(s => !s.Variadic && s.Name == n)) ? 0 :
                    signatures[i].Any(s => s.Variadic) ? 0 : 1);
  }

  /// <summary>
  /// The first list the call fits, or, where none does, the first one it is
  /// tried against, so the problems are those of the most plausible reading.
  /// </summary>
  public static (int Shape, BindingPlan Plan) Choose(
    IReadOnlyList<IReadOnlyList<BindingSlot>> signatures,
    IReadOnlyList<ArgumentShape> args,
    BindingOptions? options = null)
  {
    (int, BindingPlan?) first = (-1, null);
    foreach (var n in Order(signatures, args))
    {
      var plan = Make(signatures[n], args, options);
      if (plan.Fits) return (n, plan);
      // Only the first failing plan is kept; later failures never replace it.
      if (first.Item2 is null) first = (n, plan);
    }
    // With no parameter lists at all this is (-1, null).
    return first!;
  }

  /// <summary>
  /// Yields -1 when no slot matches.
  /// </summary>
  static int FindSlot(IReadOnlyList<BindingSlot> slots, Func<BindingSlot, bool> match) =>
    Enumerable.Range(0, slots.Count).FirstOrDefault(i => match(slots[i]), -1);

  /// <summary>
  /// Place a call of arguments against a parameter list, naming every rule the
  /// call breaks while doing so:
  ///
  ///  - Bare words go to the slots in their place, in order. A bare word that
  ///    matches nothing but names a slot is that slot given as a flag.
  ///  - Named arguments go to the slots that are called by them.
  ///  - A name of no slot lands in a variadic if there is one, and is a
  ///    problem when there isn't.
  ///  - Late arguments, and bare words after a named one, are placed last, at
  ///    the first place still free.
  /// </summary>
  public static BindingPlan Make(IReadOnlyList<BindingSlot> slots,
                                 IReadOnlyList<ArgumentShape> args,
                                 BindingOptions? options = null)
  {
    options ??= new BindingOptions();
    var bindings = new ArgumentBinding[args.Count];
    var problems = new List<BindingProblem>();
    int variadic = FindSlot(slots, s => s.Variadic);
    // A variadic slot is never found by name, so its name can neither be given as a named argument
    // nor as a flag.
    int Index(string name) => FindSlot(slots, s => !s.Variadic && s.Name == name);
    // Positions past the last slot go to the variadic, or to -1 where there is none. With slots a,
    // b, rest..., position 5 maps to slot 2.
    int SlotAt(int position) => position < slots.Count ? position : variadic;
    // Enumerated slots are never inferred, but a slot of -1 is still passed to the callback.
    bool Infers(int argument, int slot) =>
      slot >= 0 && slots[slot].IsEnum ? false : options.Infers?.Invoke(argument, slot) ?? false;

    var bare = new List<int>();
    var named = new List<(int A, string Name, bool Flag)>();
    var late = new List<int>();
    for (int i = 0; i < args.Count; i++)
    {
      var arg = args[i];
      if (arg.Form == ArgumentForm.Named) continue; // placed in the second pass, after the bare words
      if (arg.Form == ArgumentForm.Late || (arg.Form == ArgumentForm.Bare && arg.AfterNamed))
      { late.Add(i); continue; } // placed last, whatever is still free then

      // Only in-place arguments advance the position. Flags and late arguments do not, so "x
      // flagname y" puts y at position 1.
      int position = bare.Count;
      if (arg.Form != ArgumentForm.Bare)
      { bindings[i] = new ArgumentBinding(i, SlotAt(position), position, BindingRole.Value); bare.Add(i); continue; }

      int sl = SlotAt(position);
      var p = sl >= 0 ? slots[sl] : null;
      // The checks below run in order. A value of the slot in place wins over keeping the word,
      // and keeping it wins over reading it as a flag.
      string? matched = arg.Negated ? null : p?.Match(arg.Word);
      if (matched is not null)
        bindings[i] = new ArgumentBinding(i, sl, position, BindingRole.Word, matched);
      else if (options.KeepBare && !arg.Negated && p is not null && !p.IsEnum)
        bindings[i] = new ArgumentBinding(i, sl, position, BindingRole.Kept);
      else if (Index(arg.Word) >= 0)
      { named.Add((i, arg.Word, true)); continue; } // asked for as a name
      else if (Infers(i, sl))
        bindings[i] = new ArgumentBinding(i, sl, position, BindingRole.Inferred);
      else
      {
        problems.Add(new BindingProblem(BindingProblemKind.NotAValue, i, sl, arg.Word));
        bindings[i] = new ArgumentBinding(i, sl, position, BindingRole.Unclaimed);
      }
      bare.Add(i);
    }

    var namedRole = new Dictionary<int, (BindingRole Role, string? Data)>();
    for (int i = 0; i < args.Count; i++)
    {
      var arg = args[i];
      if (arg.Form != ArgumentForm.Named) continue;
      // named holds the flags from the first pass first, then the named arguments in call order.
      // That order decides which of two is "first" when a slot is given twice.
      named.Add((i, arg.Name, false));
      if (!arg.IsBare) { namedRole[i] = (BindingRole.Value, null); continue; }

      int idx = Index(arg.Name);
      var p = idx >= 0 ? slots[idx] : null;
      string? matched = arg.Negated ? null : p?.Match(arg.Word);
      // For a name of no slot, the word is kept only where a variadic will take that name.
      if (matched is null && options.KeepBare && (idx < 0 ? variadic >= 0 : !p!.IsEnum))
      { namedRole[i] = (BindingRole.Kept, null); continue; }
      if (matched is not null) namedRole[i] = (BindingRole.Word, matched);
      else if (Infers(i, idx))
        namedRole[i] = (BindingRole.Inferred, null);
      else
      {
        problems.Add(new BindingProblem(BindingProblemKind.NotAValue, i, idx, arg.Word));
        namedRole[i] = (BindingRole.Unclaimed, null);
      }
    }

    // A variadic absorbs any number of in-place arguments, so only lists without one can have too
    // many.
    if (!options.Lenient && variadic < 0 && bare.Count > slots.Count)
      problems.Add(new BindingProblem(BindingProblemKind.TooMany, -1, -1) { Count = bare.Count });
    int namedOnly = FindSlot(slots, s => s.NamedOnly);
    // Only the first named-only slot is checked. The problem points at the in-place argument that
    // reached it.
    if (namedOnly >= 0 && bare.Count > namedOnly)
      problems.Add(new BindingProblem(BindingProblemKind.NamedOnly, bare[namedOnly], namedOnly, slots[namedOnly].Name));

    // Keys are positions for in-place arguments and slot indices for everything else. Below
    // slots.Count the two are the same number.
    var taken = new Dictionary<int, int>();
    for (int i = 0; i < bare.Count; i++) taken[i] = bare[i];
    foreach ((int a, string name, bool flag) in named)
    {
      int idx = Index(name);
      (BindingRole role, string? data) = flag ? (BindingRole.Flag, null) : namedRole[a];
      // Names that land in the variadic never enter taken, so any number of them can be given.
      if (idx < 0)
      {
        if (variadic >= 0)
          bindings[a] = new ArgumentBinding(a, -1, -1,
            flag ? BindingRole.Flag : role == BindingRole.Value ? BindingRole.Rest : role, data);
        else
        { problems.Add(new BindingProblem(BindingProblemKind.UnknownName, a, -1, name)); bindings[a] = new ArgumentBinding(a, -1, -1, role, data); }
        continue;
      }
      bindings[a] = new ArgumentBinding(a, idx, idx, role, data);
      // A flag may name a positional-only slot without breaking that rule.
      if (slots[idx].PositionalOnly && !flag)
        problems.Add(new BindingProblem(BindingProblemKind.PositionalOnly, a, idx, name));
      // The later argument is the one reported; the earlier one keeps the slot.
      if (taken.TryGetValue(idx, out int second))
        problems.Add(new BindingProblem(BindingProblemKind.GivenTwice, a, idx, name) { First = second, FirstInPlace = idx < bare.Count, AsFlag = flag });
      else
        taken[idx] = a;
    }
    // What is left goes last: a bare word naming a slot is that slot given
    // as a flag, and anything else goes to the first place still free.
    foreach (int a in late)
    {
      var arg = args[a];
      if (arg.IsBare)
      {
        // A late flag is not checked against PositionalOnly.
        int flag = Index(arg.Word);
        if (flag >= 0)
        {
          bindings[a] = new ArgumentBinding(a, flag, flag, BindingRole.Flag);
          if (taken.TryGetValue(flag, out int second))
            problems.Add(new BindingProblem(BindingProblemKind.GivenTwice, a, flag, arg.Word) { First = second });
          else taken[flag] = a;
          continue;
        }
      }
      // This takes the lowest free key. If position 0 is in place and slot 2 was named, a late
      // argument goes to 1.
      int position = 0;
      while (taken.ContainsKey(position)) position++;
      int sl = SlotAt(position);
      var pp = sl >= 0 ? slots[sl] : null;
      var role = BindingRole.Value;
      string? matched = null;
      if (arg.IsBare)
      {
        matched = arg.Negated ? null : pp?.Match(arg.Word);
        role = matched is not null ? BindingRole.Word : Infers(a, sl) ? BindingRole.Inferred : BindingRole.Unclaimed;
        if (role == BindingRole.Unclaimed) problems.Add(new BindingProblem(BindingProblemKind.NotAValue, a, sl, arg.Word));
      }
      if (pp?.NamedOnly == true)
        problems.Add(new BindingProblem(BindingProblemKind.NamedOnly, a, sl, pp.Name));
      // A free place past the last slot with no variadic has no slot at all.
      if (pp is null && !options.Lenient) problems.Add(new BindingProblem(BindingProblemKind.NoSlotLeft, a, -1, null));
      bindings[a] = new ArgumentBinding(a, sl, position, role, matched);
      // Recorded so the next late argument and the missing check both see this place as taken.
      taken[position] = a;
    }

    // Every required slot that nothing took is missing.
    for (int i = 0; i < slots.Count; i++)
      if (slots[i].Required && !taken.ContainsKey(i))
        problems.Add(new BindingProblem(BindingProblemKind.Missing, -1, i, slots[i].Name));

    return new BindingPlan(bindings, problems);
  }
}
