using KScript.Language.Catalog;
using KScript.Metadata;
using KScript.Syntax;
using KScript.Syntax.Grammar;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KScript.Language.Analysis;

/// <summary>Resolves a document and accumulates what the editor asks of it.</summary>
public sealed partial class Analyzer
{
	// A callback's parameter types, when they decide how to check the callback's arguments.
	// Null when no callback parameter is known, so the untyped check applies unchanged. An
	// unknown element type becomes the unresolved type `any`, not a clash.
	private TypeShape[] LambdaParameterShapes(string method, TypeShape receiver, IReadOnlyList<ArgumentNode> args = null, ExpressionRegion region = null)
	{
		if (method is "where" or "or_where" or "where_not")
		{
			// a data query's callback takes the record being tested
			var record = DataColumns.RecordOf(receiver);
			if (record is not null)
			{
				return [record];
			}
		}
		var callable = receiver.Type is
			"list" or "map" or "number";
		if (!callable)
		{
			return null;
		}

		var signature = LanguageCatalog.Default.MethodsFor(receiver.Type)
			.Where(c => c.Name == method)
			.SelectMany(c => c.Signatures)
			.SelectMany(s => s.Parameters)
			.Select(p => p.FunctionSignature)
			.FirstOrDefault(f => f?.IsCallback == true);
		var element = receiver.Element is null or { Type: "any" } ? TypeShape.Unknown : receiver.Element;

		// A lambda passed as the first positional argument whose parameters unpack the element
		// fills every parameter it declares with the element's own element type.
		if (args?.FirstOrDefault(a => a.Name is null)?.Value is LambdaNode ownLambda
			&& FillsPicks(receiver, ownLambda.Parameters.Count))
		{
			// Each declared parameter gets the inner element. For a list of lists of numbers with
			// (a, b), that is [number, number]. With no known inner type, null leaves the untyped
			// check in place.
			var ownElement = element.Element is null or { Type: "any" }
				? TypeShape.Unknown : element.Element;
			return ownElement.Type == "any"
				? null
				: [.. Enumerable.Repeat(ownElement, ownLambda.Parameters.Count)];
		}

		if (signature is null)
		{
			// With no callback signature, only a list with a known element type gets a
			// one-parameter guess.
			return receiver.Type == "list" && element.Type != "any" ? [element] : null;
		}

		TypeShape initial = null;
		// reduce and scan thread an accumulator: its type is the initial value's inferred type
		// when the call gives one.
		if (args is not null && region is not null && method is "reduce" or "scan")
		{
			// The named `initial` argument wins. Otherwise the second positional one is used, so
			// for reduce(fn, 0) total is typed as a number.
			var original = args.FirstOrDefault(a => a.Name == "initial")
				?? args.Where(a => a.Name is null).Skip(1).FirstOrDefault();
			if (original?.Value is not null)
			{
				initial = Infer(original.Value, region);
			}
		}

		var types = signature.Parameters.Select<ParameterInfo, TypeShape>(p => p.Name switch
		{
			"item" or "a" or "b" => element,
			"value" => element,
			"index" or "i" => new("number"),
			"key" => new("string"),
			// total's initial value when the call gives one (the first argument's inferred type), element otherwise
			"total" => (initial is not null and not { Type: "any" }) ? initial : element,
			_ => TypeShape.Unknown
		}).ToArray();
		// When every parameter is unknown, null is returned rather than an array of `any`.
		return types.Any(s => s.Type != "any") ? types : null;
	}

	// A view's name has to match a view the project actually has, so it is checked here,
	// where the project's files can be read.
	private void CheckViewName(IReadOnlyList<ArgumentNode> arguments, ExpressionRegion region,
		TextSpan callSpan)
	{
		// Both name checks need disk reads, a directory and a project root. Without any of them
		// nothing is offered.
		if (!result.ReadsDisk || directory is null)
		{
			return;
		}
		var root = ProjectUsage.ProjectRoot(directory, files);
		var names = root is null ? null : ViewInputs.ViewNames(root, files);
		if (names is null)
		{
			return;
		}
		// With no argument yet, the widget waits for one and offers the views it actually has.
		var text = result.Source.Text;
		var cursor = callSpan.End;
		// Tabs and spaces before the parenthesis are skipped, so `view (` still gets an offer. The
		// offer is a zero-length span just inside the parenthesis.
		while (cursor < text.Length && text[cursor] is '\t' or ' ')
		{
			cursor++;
		}
		if (arguments.Count == 0 && cursor < text.Length && text[cursor] == '(')
		{
			result.ExpectedTypes.Add(new(new(cursor + 1, 0), "view",
				[.. names.Select(name => name is not null ? "\"" + name + "\"" : "[]")]));
			return;
		}
		// Only a first positional argument that is plain text without a template is checked.
		if (arguments.FirstOrDefault(a => a.Name is null)?.Value is not LiteralNode literal
			|| literal.Kind is not LiteralKind.String || literal.Template is not null)
		{
			return;
		}
		var span = region.Source.ToSource(literal.Span);
		// The names are offered even when the text matches no view.
		result.ExpectedTypes.Add(new(span, "view", names));
		// Empty text is not reported, because the names offered above cover it.
		if (literal.Value.Length == 0 || ViewInputs.ViewExists(root, literal.Value, files))
		{
			return;
		}
		var suggestion = Spelling.Closest(literal.Value, names);
		Report(span, DiagnosticSeverity.Error, "KS5009",
			$"There's no view '{literal.Value}' in the views folder." +
			(suggestion is not null ? $" Did you mean {suggestion}?"
				: names.Count > 0 ? $" Its views are: {string.Join(", ", names.Take(10))}."
					: string.Empty),
			suggestion is null ? null : [new($"Change to {suggestion}", new TextChange(span, "'" + suggestion + "'"))]);
	}

	// An environment variable read by a statically known name: the editor offers the names the
	// project's .env files declare.
	private void NoteEnvNames(IReadOnlyList<ArgumentNode> arguments, ExpressionRegion region,
		TextSpan callSpan)
	{
		if (!result.ReadsDisk || directory is null)
		{
			return;
		}
		var root = ProjectUsage.ProjectRoot(directory, files);
		if (root is null)
		{
			return;
		}
		// Every .env file of the project, in ordinal order of their paths.
		var names = new List<string>();
		foreach (var path in files.ListFiles(root, ".env*").OrderBy(p => p, StringComparer.Ordinal))
		{
			string content;
			try
			{
				content = files.ReadText(path);
			}
			catch (System.IO.IOException)
			{
				// An unreadable file is skipped.
				continue;
			}
			// Splitting on '\n' alone still handles CRLF files, because Trim removes the '\r'.
			foreach (var raw in (content ?? string.Empty).Split('\n'))
			{
				var line = raw.Trim();
				if (line.StartsWith("export ", StringComparison.Ordinal))
				{
					// "export " is 7 characters, so "export  FOO=1" leaves "FOO=1".
					line = line[7..].TrimStart();
				}
				var at = line.IndexOf('=');
				// at <= 0 drops lines with no '=' as well as lines with an empty name before it.
				if (line.Length == 0 || line[0] == '#' || at <= 0)
				{
					continue;
				}
				var name = line[..at].Trim();
				// Names with other characters are dropped. Because of the ordinal file order, a
				// name declared in several files keeps the position it had in the first one.
				if (name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') && !names.Contains(name))
				{
					names.Add(name);
				}
			}
		}
		if (names.Count == 0)
		{
			return;
		}
		// With no argument yet, the widget waits for one and offers every name the project's
		// .env files declare, the same as a view's names.
		var text = result.Source.Text;
		var cursor = callSpan.End;
		// Same lookahead as for view names: only tabs and spaces may separate the call from its
		// parenthesis.
		while (cursor < text.Length && text[cursor] is '\t' or ' ')
		{
			cursor++;
		}
		if (arguments.Count == 0 && cursor < text.Length && text[cursor] == '(')
		{
			result.ExpectedTypes.Add(new(new(cursor + 1, 0), "env",
				[.. names.Select(name => "\"" + name + "\"")]));
			return;
		}
		if (arguments.FirstOrDefault(a => a.Name is null)?.Value is not LiteralNode literal
			|| literal.Kind is not LiteralKind.String || literal.Template is not null)
		{
			return;
		}
		var span = region.Source.ToSource(literal.Span);
		// Environment names are only offered. Text that matches none of them is never reported.
		result.ExpectedTypes.Add(new(span, "env", names));
	}

	// Positional arguments of push, prepend, contains, index_of, and remove are the same sort of
	// value as the list's own items, so the list's item type is expected for them too.
	private void NoteListItemArguments(MethodCallNode m, TypeShape receiver, ExpressionRegion region)
	{
		if (receiver.Type != "list" || receiver.Element is not { } element || element.Type == "any")
		{
			return;
		}
		if (m.Name is not ("push" or "prepend" or "contains" or "index_of" or "remove"))
		{
			return;
		}
		// Named arguments are left out. There is one expectation per positional argument.
		foreach (var argument in m.Arguments.Where(a => a.Name is null))
		{
			result.ExpectedTypes.Add(new(
				region.Source.ToSource(argument.Value.Span),
				element.Display(),
				element.ValueChoices,
				element));
		}
	}

	/// <summary>Check the arguments of a method or function call.</summary>
	private void AnalyzeArguments(IEnumerable<ArgumentNode> args, ExpressionRegion region, Scope scope,
		TypeShape[] lambdaParameters = null)
	{
		argumentTexts.UnionWith(args.Select(a => a.Value).OfType<LiteralNode>());
		foreach (var argument in args)
		{
			// Currency comes first, so a quantity with an unbound currency code is one money value
			// and is never queued below as a raw word.
			if (argument.Value is BinaryNode && CheckMoneyLiteral(argument.Value, region, scope))
			{
				continue;
			}
			// A bare word may be a text, declared type, or undefined variable; the
			// whole region decides once the call's method and undefined variables do.
			if (BareWord(argument) is (_, var absent, var identifier) && !absent
				&& identifier is not null && (ReferenceDeclaredType(identifier, region, scope)
				|| ReferenceBareErrorType(identifier, region, scope)))
			{
				continue;
			}
			if (BareWord(argument) is (var name, _, var unknown)
				&& scope.Lookup(name!, region.Source.ToSource(unknown.Span.Start))?.Kind != SymbolKind.Import)
			{
				pendingBare.Add(argument);
				continue;
			}
			// A raw word expression whose identifiers nothing declares waits for the call too.
			if (argument.Value is BinaryNode raw && KScript.Runtime.Interpreter.IsRawWord(raw, "word", null, null)
				&& raw.DescendantsAndSelf().OfType<IdentifierNode>().All(i => scope.Lookup(i.Name,
					region.Source.ToSource(i.Span.Start)) is null))
			{
				pendingRaw.Add(argument);
				continue;
			}
			// A dotted member that isn't an unbound money amount is a bare word too.
			if (argument.Value is MemberNode { DottedName: not null } dottedWord
				&& (KScript.Runtime.MoneyLiterals.AmountReceiverName(dottedWord) is not { } receiver
				|| !IsUnboundLiteralWord(receiver, scope, region.Source.ToSource(dottedWord.Span.Start))))
			{
				pendingBare.Add(argument);
				continue;
			}
			// A reference to nothing defined or imported is a handle the runtime hands out and
			// accepts; it isn't checked any further.
			if (IsUnknownReference(argument.Value, scope, region))
			{
				pendingHandles.Add(argument);
				continue;
			}
			// Bare words in a list wait for the call's parameter type: texts for a list of them,
			// `same` for a list of some other type.
			if (argument.Value is ListNode list && list.Items.Any(item => item is IdentifierNode))
			{
				var words = new List<IdentifierNode>();
				foreach (var item in list.Items)
				{
					// `_`, imports and declared types are checked at once. Every other bare item
					// waits for the call.
					if (item is IdentifierNode word && word.Name != "_"
						&& scope.Lookup(word.Name, region.Source.ToSource(word.Span.Start))?.Kind != SymbolKind.Import
						&& !ReferenceDeclaredType(word, region, scope))
					{
						words.Add(word);
						continue;
					}
					AnalyzeExpr(item, region, scope, ExprContext.Value);
				}
				if (words.Count > 0)
				{
					// Only a list holding at least one waiting word is recorded. Its other items
					// have already been checked.
					pendingBareItems[argument] = words;
				}
				// The list is never checked again as a whole, whether or not anything waits.
				continue;
			}
			// A dot-lambda reads its outer value's fields from inside itself, which only the
			// enclosing call can supply, so it waits for the call's resolved element type.
			if (lambdaParameters is null && argument.Value is LambdaNode dotLambda
				&& dotLambda.DotName is not null)
			{
				pendingDots[argument] = (dotLambda, scope);
				continue;
			}
			// A lambda written where a callback is expected gets the parameter types inferred for it,
			// instead of unknown.
			if (lambdaParameters is not null && argument.Value is LambdaNode lambda)
			{
				// The dot-lambda's slot is keyed by the lambda's start and takes the first
				// parameter's type.
				if (lambda.DotName is not null && lambdaParameters.Length > 0)
				{
					result.DotSlots[region.Source.ToSource(lambda.Span.Start)] =
						new(null, null, lambdaParameters[0], true);
				}
				AnalyzeLambda(lambda, region, scope, lambdaParameters);
			}
			else
			{
				AnalyzeExpr(argument.Value, region, scope, ExprContext.Argument);
			}
		}
	}

	/// <summary>
	/// Whether a binary node is number literals joined by dots.
	/// </summary>
	private static bool DottedNumbers(BinaryNode node) =>
		node.Left is LiteralNode { Kind: LiteralKind.Number }
			or BinaryNode { Operator: "." } &&
		node.Right is LiteralNode { Kind: LiteralKind.Number } &&
		(node.Left is not BinaryNode left || DottedNumbers(left));

	/// <summary>The words of an arithmetic expression that's otherwise all values, if any.</summary>
	private List<IdentifierNode> UnquotedWords(BinaryNode node, ExpressionRegion region, Scope scope)
	{
		var words = new List<IdentifierNode>();
		bool Collect(ExprNode n)
		{
			switch (n)
			{
				case BinaryNode b when OperatorTable.IsArithmetic(b.Operator):
					return Collect(b.Left) && Collect(b.Right);
				case LiteralNode { Kind: LiteralKind.Number }:
					return true;
				case IdentifierNode w when w.Name != "_"
					&& scope.Lookup(w.Name, region.Source.ToSource(w.Span.Start)) is null
					&& !TryPatternLiteral(w, region, scope, false):
					words.Add(w);
					return true;
				default:
					return false;
			}
		}

		// Any node that is not arithmetic, a number or an unbound word makes the whole result
		// null, even if words were collected. `a + 1` gives [a], and `a + f()` gives null.
		return Collect(node) && words.Count > 0 ? words : null;
	}

	/// <summary>
	/// Currency literals: a quantity with a currency code is one money value. Returns false -
	/// left to the rest of the check - when the shape doesn't match or the code names a bound
	/// variable. When recorded, the quantity is checked to fit the money type.
	/// </summary>
	private bool CheckMoneyLiteral(ExprNode node, ExpressionRegion region, Scope scope, bool record = true)
	{
		if (!KScript.Runtime.MoneyLiterals.TryRead(node, out var code, out var quantity))
		{
			return false;
		}
		var start = region.Source.ToSource(node.Span.Start);
		// With no scope given, the scope at the literal's start is used.
		scope ??= result.ScopeAt(start);
		if (!IsUnboundLiteralWord(code, scope, start))
		{
			return false;
		}
		// Without recording this is only a shape test, and nothing is added to the result.
		if (!record)
		{
			return true;
		}
		// The quantity's own position within the literal, for the range check.
		var at = region.Source.Value.IndexOf(quantity, node.Span.Start, node.Span.Length,
			StringComparison.Ordinal);
		// The quantity has to appear in the literal's own text. If it does not, the rest of the
		// check handles the node.
		if (at < 0)
		{
			return false;
		}
		var quantitySpan = region.Source.ToSource(new TextSpan(at, quantity.Length));
		result.MoneyLiterals[region.Source.ToSource(node.Span)] = quantitySpan;
		CheckLiteralFits(quantity, "money", quantitySpan, scope, quantitySpan.Start);
		return true;
	}

	/// <summary>Report an arithmetic expression whose words aren't variables as unquoted text.</summary>
	private void ReportUnquotedText(BinaryNode node, List<IdentifierNode> words, ExpressionRegion region)
	{
		var span = region.Source.ToSource(node.Span);
		var text = result.Source.Text.Substring(span.Start, span.Length);
		var names = words.Select(w => w.Name).Distinct(StringComparer.Ordinal).ToList();
		// The distinct names as prose: ["a", "b", "c"] becomes "a, b and c", and a single name
		// stands alone.
		var joined = names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
		var fixes = new List<QuickFix> { new($"Quote as '{text}'", new TextChange(span, "'" + text + "'")) };
		var message = $"{text} isn't a value: {joined} {(names.Count == 1 ? "isn't a variable" : "aren't variables")}, " +
			$"so it can't be worked out. Text needs quotes ('{text}').";
		// A bare date pattern: in code, an assignment can give its variable the date_format type.
		if (text.All(c => "dMyHhmsfaEtz-/.: ".Contains(c))
			&& NativeTypes.Get("date_format") is not null)
		{
			var line = result.Source.Text;
			// Finds the start of the span's line. Searching from span.Start - 1 keeps a span that
			// begins a line on its own line, and LastIndexOf's -1 plus one gives 0 on the first
			// line. Only an optional $, a name and = may come before the span.
			var lineStart = span.Start == 0 ? 0 : line.LastIndexOf('\n', Math.Max(0, span.Start - 1)) + 1;
			var before = System.Text.RegularExpressions.Regex.Match(
				line[lineStart..span.Start], @"^[ \t]*\$?([A-Za-z_]\w*)[ \t]*=[ \t]*$");
			// The fix needs code and a plain assignment in front of the pattern. The hint below is
			// added to the message either way.
			if (IsCode && before.Success)
			{
				// nameEnd is just past the variable's name, so `fmt = dd/MM/yyyy` becomes `fmt:
				// date_format = dd/MM/yyyy`. The pattern's own span is written back unchanged.
				var nameEnd = lineStart + before.Groups[1].Index + before.Groups[1].Length;
				fixes.Add(new($"Make it a date_format",
					new(new(nameEnd, 0), ": date_format"), new(span, text)));
			}
			message += " For a date pattern, give the variable the date_format type.";
		}
		Report(span, DiagnosticSeverity.Error, "KS2004", message, fixes);
	}

	/// <summary>Report a bare word that isn't text: a type, or an undefined variable.</summary>
	/// <param name="allowPattern">
	/// False where a bare word must not be read as one of the language's pattern literals.
	/// </param>
	private void AnalyzeBareIdentifier(IdentifierNode id, ExpressionRegion region, Scope scope, ExprContext context, bool allowPattern = true)
	{
		// `_` is a placeholder argument, not a bare word.
		if ((id.Name is "_" && context == ExprContext.Argument) ||
			ReferenceDeclaredType(id, region, scope) || ReferenceBareErrorType(id, region, scope))
		{
			return;
		}
		var span = region.Source.ToSource(id.Span);
		// any/same at a dispatch point that expects another shape are handled at their call site;
		// anywhere else they are still a bare word and KS2004 applies
		if (id.Name is "any" or "same" && maskAnySpans.Contains(span))
		{
			return;
		}
		var symbol = scope.Lookup(id.Name, span.Start);
		// A bare word that is one of the language's own patterns is text, unless a symbol of the
		// same name exists.
		if (symbol is null && allowPattern && TryPatternLiteral(id, region, scope, true))
		{
			return;
		}
		var fixes = new List<QuickFix>();
		string hint;
		// Any symbol that is not a function or an import gets the $ fix. Imports fall through to
		// the quote path.
		if (symbol is not null and not { Kind: SymbolKind.Function } and not { Kind: SymbolKind.Import })
		{
			fixes.Add(new($"Change to ${id.Name}", new TextChange(span, "$" + id.Name)));
			hint = $" Did you mean ${id.Name}?";
		}
		else if (symbol?.Kind == SymbolKind.Function)
		{
			fixes.Add(new($"Change to @{id.Name}", new TextChange(span, "@" + id.Name)));
			hint = $" To pass the function, write @{id.Name}.";
		}
		else
		{
			// a list type written bare as a value
			if (id.Name.EndsWith("[]", StringComparison.Ordinal))
			{
				// A list type gets no quick fix.
				Report(span, DiagnosticSeverity.Error, "KS2004",
					$"{id.Name} is a list type, not a value. A type goes where one is asked for, " +
					$"such as ->convert(from: json, as: {id.Name}).");
				return;
			}
			fixes.Add(new($"Quote as '{id.Name}'", new TextChange(span, "'" + id.Name + "'")));
			// A capitalized word is read as a type name that isn't declared or imported here.
			if (char.IsUpper(id.Name[0]))
			{
				// A nested-type note takes priority over a declared-elsewhere note, which takes
				// priority over the quote hint. The type's own fixes come before the quote fix.
				var nested = NestedElsewhere(id.Name);
				Report(span, DiagnosticSeverity.Error, "KS4001",
					$"No type named {id.Name} is declared or imported here.{(string.IsNullOrEmpty(nested) ? DeclaredElsewhere(id.Name) ?? $" Text needs quotes ('{id.Name}')." : nested)}",
					[.. NestedElsewhereFix(id.Name) ?? ImportTypeFixes(id.Name, span), .. fixes]);
				return;
			}
			hint = $" Variables start with $ (${id.Name}), and text needs quotes ('{id.Name}').";
		}
		Report(span, DiagnosticSeverity.Error, "KS2004",
			$"'{id.Name}' isn't a value.{hint}", fixes);
	}
}
