using KScript.Metadata;
using KScript.Syntax.Text;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Syntax;

/// <summary>Parameter and argument lists: <c>lo,hi</c> and <c>subject:, from:, to:</c>, for declared functions and called ones.</summary>
public static class ParameterList
{
    /// <summary>
    /// The message for supplying an argument where <i>display</i> takes a callback inline: the caller
    /// spells out the function the callee runs, in the place it runs it, with its parameters by position.
    /// Supplying it by name reads as though a variable of that name could be passed, and it can't.
    /// The signature handed in is the callback contract's, so its arity comes from the declaration
    /// rather than being restated in each caller's message.
    /// </summary>
    public static string CallbackByName(string display, Signature callback)
    {
        // The parameters the body takes; optional ones are left out.
        var takes = callback is null
            ? "x"
            : string.Join(", ", callback.Parameters.Where(p => !p.Optional).Select(p => p.Name));
        // A display written as map() loses its trailing brackets, so the example reads map(fn(a,
        // b) => ...) and not map()(fn...). A null signature falls back to the single parameter x.
        return $"{display} takes its function in its place, not by name: write {display.TrimEnd('(', ')')}(fn({takes}) => ...).";
    }

    /// <summary>
    /// <c>display</c> is the function; <c>name</c> is null when the body is a built-in rather than
    /// something the script declared, and then the message says "its function" rather than naming it.
    /// </summary>
    public static string CallbackDoesNotFit(string display, string? name, Signature contract, Signature supplied)
    {
        // Only a callback contract has the arity to compare against. Any other contract gets the
        // plain must-accept message.
        if (!contract.IsCallback)
            return $"The '{name}' argument must accept {contract.FunctionLabel}.";
        var who = name is null ? display + "'s function" : $"The '{name}' function";
        var count = supplied.Parameters.Count;
        // The count is every declared parameter, optional ones included: 1 reads "1 parameter", 2
        // reads "2 parameters".
        var takes = $"{count} parameter{(count == 1 ? string.Empty : "s")}";
        // If the supplied function's minimum fits within what the caller passes, it must be taking
        // too few, so the message is about the minimum. Otherwise it needs more than it can ever
        // get. For example, a contract of 1–2 arguments against a function that requires 3 gives
        // "gets at most 2".
        return supplied.MinArgs <= contract.MaxArgs
            ? $"{who} is called as {contract.FunctionLabel}, so it needs at least {contract.MinArgs}, but this one takes {takes}."
            : $"{who} is called as {contract.FunctionLabel}, so it gets at most {contract.MaxArgs}, but this one takes {takes}.";
    }

    /// <summary>
    /// Whitespace-only or null text gives an empty list and no problems. Problem spans are
    /// positions in the whole text, and problems is only filled when a list is passed.
    /// </summary>
    public static List<ParameterEntry> Read(string? text, List<ParameterProblem>? problems = null)
    {
        var result = new List<ParameterEntry>();
        if (string.IsNullOrWhiteSpace(text)) return result;
        var items = Split(text, 0, text.Length, ',');
        // The items that hold something: a group that is the only item may leave its brackets out.
        var filled = items.Count(p => text[p.Start..p.End].Trim().Length > 0);
        // Numbers the one-of groups from 0 in order. Plain parameters don't use up a number.
        var index = 0;
        for (var s = 0; s < items.Count; s++)
        {
            var (start, end) = items[s];
            var (a, b) = Trim(text, start, end);
            // Split ends every item but the last at its comma, so an empty middle item points at
            // its own comma ("a,,b" flags position 2). An empty last item points back at the comma
            // before it. That is allowed only when the text spans several lines, and s > 0 ensures
            // such a comma exists.
            if (a >= b && s < items.Count - 1)
                problems?.Add(new ParameterProblem(end, 1,
                    "Nothing comes before this comma. Remove it: each comma follows an item."));
            else if (a >= b && s > 0 && s == items.Count - 1 && text.IndexOf('\n') < 0)
                problems?.Add(new ParameterProblem(start - 1, end - start + 1,
                    "Nothing follows this comma. Remove it: a trailing comma only goes after the last item " +
                        "of a list written one per line."));
            // Empty items are reported above, and never become entries.
            if (a >= b) continue;
            // A bracketed group: (text: string | template: Template), with at most a ? after it.
            if (text[a] == '(')
            {
                var close = Matching(text, a, b);
                if (close < 0)
                    problems?.Add(new ParameterProblem(a, b - a,
                        "This group has no closing bracket: write (text: string | template: Template)."));
                else
                {
                    // Only a single ? may follow the closing bracket. The group reads its inner
                    // text (a+1 to close) but reports against the whole item span, brackets
                    // included.
                    var (ra, rb) = Trim(text, close + 1, b);
                    var optional = ra < rb && text[ra] == '?';
                    if (optional) ra++;
                    if (ra < rb)
                        problems?.Add(new ParameterProblem(ra, rb - ra,
                            "Nothing can follow a group's brackets except ? (at most one of them). A group's " +
                                "members have no defaults."));
                    else
                        ReadGroup(text, a + 1, close, a, b - a, optional, true, true, index++, result, problems);
                }
                continue;
            }
            // The bar search stops at a top-level '=', so a '|' inside a default ("mode = a|b")
            // never makes a group.
            var bar = IndexOf(text, a, b, '|', '=');
            var colon = IndexOf(text, a, b, ':', '\0');
            // `a|b: T` is one alternation when a bar falls before the colon; a bar after the colon
            // starts a group only when another member follows it (`text: string | template: Template`),
            // otherwise it belongs to the type (`env: string|int`).
            if (bar >= 0 && (colon < 0 || bar < colon || HasMemberAfter(text, bar, b)))
                ReadGroup(text, a, b, a, b - a, false, false, filled == 1, index++, result, problems);
            else
                result.Add(ReadOne(text, a, b, a, b - a));
        }
        return result;
    }

    /// <summary>
    /// The signature's text: parameters separated by commas, each in a declaration's own spelling, and
    /// one-of groups as declaration alternations: add|remove: file, (text: string | template: Template)?.
    /// An editor prints this to say what a call takes; the reader is <see cref="Read"/>.
    /// </summary>
    /// <param name="single">The spelling of one parameter on its own, which differs by where the text goes.</param>
    public static string Label<T>(IReadOnlyList<T> parameters, System.Func<T, int> group, System.Func<T, bool> groupOptional,
        System.Func<T, string> name, System.Func<T, string?> type, System.Func<T, string> single)
    {
        var entries = new List<string>();
        for (var i = 0; i < parameters.Count; i++)
        {
            var p = parameters[i];
            var g = group(p);
            // A negative group number marks a parameter outside any group.
            if (g < 0)
            {
                entries.Add(single(p));
                continue;
            }
            var members = new List<T> { p };
            // Only neighbouring entries with the same group number are joined. The group's
            // optionality is read from its first member.
            while (i + 1 < parameters.Count && group(parameters[i + 1]) == g)
                members.Add(parameters[++i]);
            entries.Add(GroupLabel(
                members.Select(name).ToList(),
                members.Select(type).ToList(),
                groupOptional(p)));
        }
        return string.Join(", ", entries);
    }

    /// <summary>
    /// The group's members as a choice, each with its colon: add, remove reads add: or remove:, and
    /// a, b, c reads a:, b: or c:. The messages below are built from this rather than from the first
    /// name on its own, which reads as though that member were the whole list and the rest an afterthought.
    /// </summary>
    public static string Choices(IReadOnlyList<string> names) =>
        names.Count > 1
            ? string.Join(", ", names.Take(names.Count - 1).Select(n => n + ":")) + " or " + names[names.Count - 1] + ":"
            : names.Count is 1 ? names[0] + ":" : string.Empty;

    /// <summary>
    /// A one-of group rejects a call that passes none of its parameters (unless the group is
    /// optional) or more than one. null when the call is as written, else the message.
    /// </summary>
    public static string? GroupProblem(string display, IReadOnlyList<string> names, bool optional, int passed)
    {
        // This is checked before the missing case, so even an optional group rejects two of its
        // members.
        if (passed > 1)
            return names.Count == 2
                ? $"{display} takes {Choices(names)}, not both."
                : $"{display} takes one of {Choices(names)}, not more than one.";
        // With exactly two names the wording is "needs a: or b:"; with more it is "needs one of
        // …".
        if (passed == 0 && !optional)
            return names.Count == 2
                ? $"{display} needs {Choices(names)}."
                : $"{display} needs one of {Choices(names)}.";
        return null;
    }

    public static string GroupLabel(IReadOnlyList<string> names, IReadOnlyList<string?> types, bool optional)
    {
        // One type covering every name: no brackets, the type after the names.
        if (types.Distinct(System.StringComparer.Ordinal).Count() == 1)
            return string.Join("|", names) + (optional ? "?" : string.Empty)
                + (types[0] is { } shared ? ": " + shared : string.Empty);
        // Types are compared ordinally, and null counts as a type, so all-null types print "a|b"
        // with nothing after. Mixed types give, for example, (text: string | template: Template).
        // An empty list has no distinct type and prints "()".
        return "(" + string.Join(" | ", names.Select((n, i) => n + (types[i] is { } t ? ": " + t : string.Empty))) + ")" + (optional ? "?" : string.Empty);
    }

    /// <summary>
    /// A one-of group's members: sharing one type (add|remove: file) or each with its own
    /// (text: string | template: Template). A member can't have a default.
    /// </summary>
    /// <param name="bracketed">The alternation was written in brackets (even alone).</param>
    private static void ReadGroup(string text, int start, int end, int whole, int wholeLength,
        bool optional, bool bracketed, bool alone, int group, List<ParameterEntry> entries, List<ParameterProblem>? problems)
    {
        var members = new List<ParameterEntry>();
        // Any top-level '=' in the group is reported. The group is then cut there, so the rest
        // still reads as members.
        var defaultAt = IndexOf(text, start, end, '=', '\0');
        if (defaultAt >= 0)
        {
            problems?.Add(new ParameterProblem(defaultAt, end - defaultAt,
                "A member of a one-of group can't have a default: a caller passes one of them, and the others are null."));
            end = defaultAt;
        }
        var firstBar = IndexOf(text, start, end, '|', '\0');
        var firstColon = IndexOf(text, start, end, ':', '\0');
        // Only a '|' before the first colon, or one that another member follows, separates members:
        // a '|' inside a member's type (`env: string|int`) doesn't.
        var memberBars = Bars(text, start, end).Where(b => b < firstColon || HasMemberAfter(text, b, end)).ToList();
        // The members share a type when there is no colon at all, or when the first bar comes
        // before the first colon and no member bar follows that colon. "add|remove: file" shares a
        // type; "text: string | template: Template" doesn't.
        var shared = firstColon < 0 || (firstBar < firstColon && !memberBars.Any(b => b > firstColon));

        if (shared)
        {
            // `a|b: T` and `a|b?: T`: one span, one type, one optionality (a trailing ? either way).
            var colon = firstColon >= 0 ? firstColon : end;
            // With no colon the members have no type, and TypeStart stays -1.
            string? type = null;
            int typeStart = -1;
            if (firstColon >= 0)
            {
                var (a, b) = Trim(text, firstColon + 1, end);
                type = text[a..b];
                typeStart = a;
            }
            // Names run up to the colon, or to the end of the group when it has none.
            var names = Split(text, start, colon, '|');
            for (var n = 0; n < names.Count; n++)
            {
                var (ms, me) = names[n];
                var (a, b) = Trim(text, ms, me);
                // A trailing ? inside brackets is misplaced, and so is one on any name but the
                // last. Only the last name's ? makes the whole group optional.
                if (b > a && text[b - 1] == '?')
                {
                    b--;
                    if (bracketed) problems?.Add(new ParameterProblem(b, 1,
                        "Put the ? after the brackets: (add|remove: file)?."));
                    else if (n < names.Count - 1) problems?.Add(new ParameterProblem(b, 1,
                        "Put the ? once, after the last name: at|after?: date."));
                    else optional = true;
                }
                // Every member gets the same type text and TypeStart.
                members.Add(new ParameterEntry { Name = text[a..b], NameStart = a, Type = type, TypeStart = typeStart, GroupSharesType = true });
            }
        }
        else
        {
            // `a: T | b: U`: each member reads on its own, with its own type; the span is the whole group.
            var bounds = new List<(int Start, int End)>();
            var from = start;
            // Bars comes back with top-level bars before bracketed ones, so the order is imposed
            // here. Only bars with a member after them, or before the first colon, divide members.
            foreach (var bar in memberBars.Where(b => b > firstColon || (b < firstColon && HasMemberAfter(text, b, end))).OrderBy(b => b))
            {
                bounds.Add((from, bar));
                from = bar + 1;
            }
            bounds.Add((from, end));
            // Counts the members written with their own ?.
            var count = 0;
            foreach (var (ms, me) in bounds)
            {
                var (a, b) = Trim(text, ms, me);
                var member = ReadOne(text, a, b, whole, wholeLength);
                if (member.Optional)
                {
                    count++;
                    if (bracketed)
                        problems?.Add(new ParameterProblem(member.NameStart + member.Name.Length, 1,
                            "Put the ? after the brackets: (text: string | template: Template)?."));
                }
                members.Add(member);
            }
            // Outside brackets, a ? on every member makes the group optional. A ? on only some of
            // them is an error.
            if (!bracketed && count > 0)
            {
                if (count == members.Count)
                    optional = true;
                else
                    problems?.Add(new ParameterProblem(whole, wholeLength,
                        "Mark every member of the group with ?, or none of them."));
            }
            // An unbracketed group with mixed types must be the only item. The message suggests
            // the bracketed form.
            if (!bracketed && !alone)
                problems?.Add(new ParameterProblem(whole, wholeLength,
                    "Put brackets around a group whose members have different types when other parameters " +
                        "sit beside it: " + GroupLabel(members.Select(m => m.Name).ToList(), members.Select(m => m.Type).ToList(), optional) + "."));
        }

        // A group with fewer than two members is reported but still added.
        if (members.Count < 2)
            problems?.Add(new ParameterProblem(whole, wholeLength,
                "A one-of group needs two or more names: add|remove: file."));
        foreach (var member in members)
        {
            // Optionality belongs to the group (GroupOptional), never to a single member.
            member.Optional = false;
            member.Group = group;
            member.GroupOptional = optional;
            member.GroupSharesType = shared;
            // Every member reports against the span of the whole group.
            member.Start = whole;
            member.Length = wholeLength;
            entries.Add(member);
        }
    }

    private static ParameterEntry ReadOne(string text, int start, int end, int whole, int wholeLength)
    {
        var parameter = new ParameterEntry { Start = whole, Length = wholeLength };
        // The default starts after the first top-level '='. The type is looked for only before it,
        // so a ':' in a default isn't a type: "n: int = 3" reads name n, type int, default 3.
        var eq = IndexOf(text, start, end, '=', '\0');
        var nameEnd = eq >= 0 ? eq : end;
        if (eq >= 0)
        {
            var (da, db) = Trim(text, eq + 1, end);
            parameter.Default = text[da..db];
            parameter.DefaultStart = da;
        }
        var colon = IndexOf(text, start, nameEnd, ':', '\0');
        var wordsEnd = colon >= 0 ? colon : nameEnd;
        if (colon >= 0)
        {
            var (ta, tb) = Trim(text, colon + 1, nameEnd);
            parameter.Type = text[ta..tb];
            parameter.TypeStart = ta;
        }
        var (a, b) = Trim(text, start, wordsEnd);
        // Only a ? on the name counts. In "x: int?" the ? stays part of the type.
        if (b > a && text[b - 1] == '?')
        {
            parameter.Optional = true;
            (a, b) = Trim(text, a, b - 1);
        }
        parameter.Name = text[a..b];
        parameter.NameStart = a;
        return parameter;
    }

    /// <summary>True when what follows the '|' at <paramref name="bar"/> is another member (a name and a
    /// colon after it within this group) rather than part of a type (`env: string|int`).</summary>
    private static bool HasMemberAfter(string text, int bar, int end)
    {
        var colon = IndexOf(text, bar + 1, end, ':', '\0');
        if (colon < 0) return false;
        // A ? before the colon still counts as a member ("b?: T"). "env: string|int" has no colon
        // after its bar, so the bar isn't a member bar.
        var name = text[(bar + 1)..colon].Trim().TrimEnd('?').Trim();
        return name.Length > 0 && Lexer.IsIdentStart(name[0]) && name.All(Lexer.IsIdentChar);
    }

    /// <summary>Every top-level '|' of a parameter list, including the ones inside a bracketed
    /// group's own text.</summary>
    public static IEnumerable<int> Bars(string text, int start, int end)
    {
        for (var i = start; i < end;)
        {
            var bar = IndexOf(text, i, end, '|', '\0');
            if (bar < 0) break;
            yield return bar;
            i = bar + 1;
        }
        // A text that opens with a bracket: the bars of the group inside count too.
        if (start < end && text[start] == '(')
        {
            // The first loop skips bars nested in brackets. A text that opens with a group adds
            // that group's bars after the top-level ones.
            var close = Matching(text, start, end);
            if (close > start)
                foreach (var bar in Bars(text, start + 1, close))
                    yield return bar;
        }
    }

    private static (int Start, int End) Trim(string text, int start, int end)
    {
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        return (start, end);
    }

    /// <summary>
    /// Top-level separators; separators inside brackets and quotes don't count. Errors and warnings
    /// use absolute positions: spans are what the editor paints.
    /// </summary>
    private static List<(int Start, int End)> Split(string text, int start, int end, char separator)
    {
        var result = new List<(int, int)>();
        var depth = 0;
        var at = start;
        var quote = '\0';
        // An escape inside quotes skips the escaped character, so an escaped quote doesn't end the
        // quote.
        for (var i = start; i < end; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (Quotes.IsEscape(text, i, end, quote)) i++;
                else if (c == quote) quote = '\0';
            }
            else if (c is '\'' or '"') quote = c;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') depth--;
            else if (c == separator && depth == 0)
            {
                result.Add((at, i));
                at = i + 1;
            }
        }
        // The last item is always added: n top-level separators give n+1 items, and an empty range
        // gives one empty item.
        result.Add((at, end));
        return result;
    }

    private static int IndexOf(string text, int start, int end, char target, char stopAt = '\0')
    {
        var depth = 0;
        var quote = '\0';
        for (var i = start; i < end; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (Quotes.IsEscape(text, i, end, quote)) i++;
                else if (c == quote) quote = '\0';
                continue;
            }
            if (c is '\'' or '"') { quote = c; continue; }
            // Angle brackets nest here as well, so a '|' or ':' inside <…> isn't found.
            if (c is '(' or '[' or '{' or '<') depth++;
            else if (c is ')' or ']' or '}' or '>') depth--;
            else if (depth == 0 && c == stopAt) return -1;
            else if (depth == 0 && c == target) return i;
        }
        return -1;
    }

    private static int Matching(string text, int open, int end)
    {
        var depth = 0;
        var quote = '\0';
        // The bracket at open raises the depth to 1, so the first return to 0 is its match. If the
        // bracket is still open at end, the result is -1.
        for (var i = open; i < end; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (Quotes.IsEscape(text, i, end, quote)) i++;
                else if (c == quote) quote = '\0';
                continue;
            }
            if (c is '\'' or '"') { quote = c; continue; }
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }
}
