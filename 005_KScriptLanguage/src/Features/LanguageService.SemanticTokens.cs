/*
 * Builds the semantic-highlighting tokens for an analysed document by collecting candidates from
 * several sources into one list. The sources are quoted arguments, named columns, lexed code
 * ranges and template expressions, symbol references that are still uncoloured, markup element and
 * attribute names, type names, mask layouts and catalog element names. Later passes rewrite the
 * modifiers of tokens already collected, for one-of samples and `fn` signature scopes. The list is
 * then cleaned: empty spans go, the first-added token is kept for each start, the rest are sorted
 * and their overlaps trimmed. Because duplicates keep the earliest entry, the order in which
 * sources are added decides which style wins at a shared start.
 */
using KScript.Language.Analysis;
using KScript.Language.Catalog;
using KScript.Pages;
using KScript.Syntax;
using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Language.Features;

public sealed partial class LanguageService
{
	public List<SemanticToken> GetSemanticTokens(DocumentAnalysis analysis)
	{
		var tokens = new List<SemanticToken>();
		// The bare quoted spans are in source coordinates and are checked again below, so code
		// ranges and references inside them are not recoloured.
		var bareQuoted = analysis.BareQuotedReferences;

		// Quoted command arguments are styled as the string literals they are.
		foreach (var quoted in bareQuoted)
		{
			tokens.Add(new SemanticToken(quoted, SemanticTokenType.String, SemanticTokenModifiers.None));
		}

		// Each named column is styled as a property over its own span.
		foreach (var column in analysis.NamedColumns)
		{
			tokens.Add(new SemanticToken(column.Span, SemanticTokenType.Property, SemanticTokenModifiers.None));
		}

		// Money literals are keyed by source start, so that a lexer token beginning there can be
		// replaced by one token over the whole literal.
		var moneyLiteralStarts = analysis.MoneyLiterals.Values.Distinct().ToDictionary(span => span.Start);
		var declarationsByStart = new Dictionary<int, SymbolReference>();
		// Doc-comment references are left out, and TryAdd keeps the first reference seen at each
		// start.
		foreach (var reference in analysis.References.Where(reference => !reference.InDocComment))
		{
			declarationsByStart.TryAdd(reference.Span.Start, reference);
		}
		foreach (var region in analysis.Regions)
		{
			var text = region.Source.Value;
			// Every node in the region is flattened once, so that cast, throw and literal nodes
			// can be searched by span below.
			var allNodes = region.Nodes.SelectMany(n => n.DescendantsAndSelf()).ToList();
			var castNodes = allNodes.OfType<CastNode>().ToList();
			var throwNodes = allNodes.OfType<ThrowNode>().ToList();

			// This set holds region-local starts of template string literals; lexer string tokens
			// that begin there are skipped because their text segments are emitted separately.
			var nativeTokenStarts = new HashSet<int>();
			// Code spans that map exactly onto a bare quoted span are left out, since those are
			// already styled as strings.
			var highlightRanges = region.CodeSpans.Where(span => !bareQuoted.Contains(region.Source.ToSource(span))).ToList();

			foreach (var literal in allNodes.OfType<LiteralNode>().Where(literal => literal.Kind is LiteralKind.String && literal.Template is not null))
			{
				var segments = literal.Template.Segments;
				// When the literal has a fence tag, the recorded start is moved back one character
				// before the first segment.
				nativeTokenStarts.Add(segments[0].Span.Start - (literal.FenceTag is not null ? 1 : 0));
				foreach (var segment in segments)
				{
					if (segment.Kind == TemplateSegmentKind.Text)
					{
						tokens.Add(new SemanticToken(region.Source.ToSource(segment.Span), SemanticTokenType.String, SemanticTokenModifiers.None));
					}
					else if (segment.Node is not null && !bareQuoted.Contains(region.Source.ToSource(segment.Span)))
					{
						// Interpolated expressions are lexed like ordinary code, using the node
						// span in region-local positions.
						highlightRanges.Add(segment.Node.Span);
					}
				}
			}

			foreach (var range in highlightRanges)
			{
				// Each range is lexed on its own and clamped to the region text length; token
				// spans are region-local and are converted with ToSource.
				var tokensInRange = Lexer.Tokenize(text, range.Start, Math.Min(range.End, text.Length));
				for (int i = 0; i < tokensInRange.Count; i++)
				{
					var t = tokensInRange[i];
					var prev = i > 0 ? tokensInRange[i - 1] : default;
					var next = i + 1 < tokensInRange.Count ? tokensInRange[i + 1] : default;
					var sourceSpan = region.Source.ToSource(t.Span);

					// Example: for a money literal spanning [10,16) with lexer tokens starting at
					// 10, 11 and 13, one Number token covers [10,16), and i advances past the
					// tokens at 11 and 13.
					if (moneyLiteralStarts.TryGetValue(sourceSpan.Start, out var moneyLiteralSpan))
					{
						tokens.Add(new SemanticToken(moneyLiteralSpan, SemanticTokenType.Number, SemanticTokenModifiers.None));
						while (i + 1 < tokensInRange.Count && region.Source.ToSource(tokensInRange[i + 1].Span.Start) < moneyLiteralSpan.End) i++;
						continue;
					}

					switch (t.Kind)
					{
						case TokenKind.Number:
						case TokenKind.Duration:
							tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Number, SemanticTokenModifiers.None));
							break;
						case TokenKind.Email:
							// A lexed email is styled as a native string unless it starts at a
							// template literal's start.
							if (nativeTokenStarts.Contains(t.Span.Start))
							{
								break;
							}
							var isNative = t.Kind is TokenKind.Email or TokenKind.Uuid or TokenKind.Url or TokenKind.SlashPath or TokenKind.FilePath;
							tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.String, isNative ? SemanticTokenModifiers.Native : SemanticTokenModifiers.None));
							break;
						case TokenKind.String:
						case TokenKind.Uuid:
						case TokenKind.Url:
						case TokenKind.SlashPath:
						case TokenKind.FilePath:
							// Strings and native literals that start a template are skipped,
							// because their segments already carry String tokens.
							if (nativeTokenStarts.Contains(t.Span.Start))
							{
								break;
							}
							tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.String, SemanticTokenModifiers.Native));
							break;
						case TokenKind.Regex:
							tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Regexp, SemanticTokenModifiers.None));
							break;
						case TokenKind.Variable:
							// The variable's reference span starts one character after the token,
							// so the lookup uses start + 1. With no declaration the token is a
							// plain Variable with no modifiers.
							declarationsByStart.TryGetValue(sourceSpan.Start + 1, out var declaration);
							tokens.Add(new SemanticToken(
								sourceSpan,
								declaration?.Symbol.Kind == SymbolKind.Parameter ? SemanticTokenType.Parameter : SemanticTokenType.Variable,
								(declaration?.Symbol.IsConst == true ? SemanticTokenModifiers.Readonly : SemanticTokenModifiers.None) |
								(declaration?.Symbol.Kind == SymbolKind.BuiltIn ? SemanticTokenModifiers.DefaultLibrary : SemanticTokenModifiers.None) |
								(declaration?.IsDeclaration == true ? SemanticTokenModifiers.Declaration : SemanticTokenModifiers.None)));
							break;
						case TokenKind.Command:
							// A command gets DefaultLibrary only when the catalog knows it and the
							// root scope, looked up at position int.MaxValue, does not bind the
							// name to a function.
							var affixStyle = Catalog.GetCommand(t.Text) is not null && analysis.RootScope.Lookup(t.Text, int.MaxValue)?.Kind != SymbolKind.Function
								? SemanticTokenModifiers.DefaultLibrary : SemanticTokenModifiers.None;
							tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Function, affixStyle));
							break;
						case TokenKind.Identifier:
							// The identifier checks run in order and the first match wins. An
							// identifier matching none of them emits nothing here and may still be
							// coloured by the reference pass below.
							if (declarationsByStart.TryGetValue(sourceSpan.Start, out var literalPattern) && literalPattern.IsPatternLiteral)
							{
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.String, SemanticTokenModifiers.Native));
								break;
							}
							// `throw` counts as a keyword only where a ThrowNode starts, and the
							// error type only where a ThrowNode's error type span starts.
							if (t.Text == "throw" && throwNodes.Any(n => n.Span.Start == t.Span.Start))
							{
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Keyword, SemanticTokenModifiers.None));
								break;
							}
							if (throwNodes.Any(n => n.ErrorType is not null && n.ErrorTypeSpan.Start == t.Span.Start))
							{
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Type, SemanticTokenModifiers.None));
								break;
							}
							if (prev.Text == "as" && castNodes.Any(c => c.TypeSpan.Start == t.Span.Start))
							{
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Type, SemanticTokenModifiers.None));
								break;
							}
							// `as` is a keyword only when it is a cast node's operator; the name
							// after it is a type only when it is that cast's type span.
							if (Lexer.Keywords.Contains(t.Text) || (t.Text == "as" && castNodes.Any(c => c.OperatorSpan.Start == t.Span.Start)))
							{
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Keyword, SemanticTokenModifiers.None));
							}
							else if ((prev.Is("->") || (prev.Is("!") && i >= 2 && tokensInRange[i - 2].Is("->"))))
							{
								// A member name, whether it calls (`s->size()`,
								// `out->kdlEmpty`) or reads a property off the
								// result (`calls->size().Integer`): one rule, so
								// the colour never hinges on whether parentheses
								// follow the name.
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Method, SemanticTokenModifiers.DefaultLibrary));
							}
							else if (prev.Is(".") || prev.Is("?."))
							{
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Property, SemanticTokenModifiers.None));
							}
							else if (next.Is(":"))
							{
								// A name directly before `:` is styled as a key property; the
								// one-of pass later removes the Key modifier from matching
								// samples.
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Property, SemanticTokenModifiers.Key));
							}
							else if (next.Is("("))
							{
								// A call is a Function when the root scope names a function, and a
								// Method otherwise.
								tokens.Add(new SemanticToken(sourceSpan, analysis.RootScope.Lookup(t.Text, int.MaxValue)?.Kind == SymbolKind.Function ? SemanticTokenType.Function : SemanticTokenType.Method, SemanticTokenModifiers.None));
							}
							else if (next.Is("."))
							{
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Namespace, SemanticTokenModifiers.None));
							}
							else if (declarationsByStart.TryGetValue(sourceSpan.Start, out var declarationRef))
							{
								// Parameters win; otherwise type declarations, "type"-shaped
								// symbols and enum-bearing symbols are Types, and the rest are
								// Variables.
								var type = declarationRef.Symbol.Kind == SymbolKind.Parameter
									? SemanticTokenType.Parameter
									: ((declarationRef.Symbol.IsTypeDeclaration || declarationRef.Symbol.Shape.Type == "type" || declarationRef.Symbol.EnumValues is not null) ? SemanticTokenType.Type : SemanticTokenType.Variable);
								tokens.Add(new SemanticToken(
									sourceSpan,
									type,
									declarationRef.IsDeclaration ? SemanticTokenModifiers.Declaration : SemanticTokenModifiers.None));
							}
							break;
						case TokenKind.Punctuation:
							// Brackets, commas, semicolons and colons stay unstyled, and other
							// punctuation becomes Operator.
							if (!"()[]{},;:".Contains(t.Text))
							{
								tokens.Add(new SemanticToken(sourceSpan, SemanticTokenType.Operator, SemanticTokenModifiers.None));
							}
							break;
					}
				}
			}
		}

		// Starts already coloured from lexing decide which references still need a token.
		var coloredStarts = new HashSet<int>(tokens.Select(t => t.Span.Start));
		var sortedBareQuotes = bareQuoted.OrderBy(span => span.Start).ToArray();
		int quoteIndex = 0;
		// References are visited in start order, so the pointer into the sorted quotes only moves
		// forward. Example: with quotes [5,9) and [20,25), a reference at 22 skips the first quote
		// and falls inside the second, so it is skipped.
		foreach (var reference in analysis.References.Where(reference => !reference.InDocComment).OrderBy(reference => reference.Span.Start))
		{
			while (quoteIndex < sortedBareQuotes.Length && sortedBareQuotes[quoteIndex].End <= reference.Span.Start) quoteIndex++;
			// The start − 1 check covers variables, whose token begins one character before the
			// reference.
			if (coloredStarts.Contains(reference.Span.Start) || coloredStarts.Contains(reference.Span.Start - 1)) continue;
			if (quoteIndex < sortedBareQuotes.Length && sortedBareQuotes[quoteIndex].Contains(reference.Span.Start)) continue;
			var type = reference.Symbol.Kind switch
			{
				SymbolKind.Function => SemanticTokenType.Function,
				SymbolKind.Parameter => SemanticTokenType.Parameter,
				SymbolKind.Import => SemanticTokenType.Namespace,
				SymbolKind.FrontMatter => SemanticTokenType.Property,
				SymbolKind.Field => SemanticTokenType.Property,
				_ => (reference.Symbol.Shape.Type == "type" || reference.Symbol.EnumValues is not null) ? SemanticTokenType.Type : SemanticTokenType.Variable
			};
			tokens.Add(new SemanticToken(reference.Span, type,
				(reference.IsDeclaration ? SemanticTokenModifiers.Declaration : SemanticTokenModifiers.None) |
				(reference.Symbol.IsConst ? SemanticTokenModifiers.Readonly : SemanticTokenModifiers.None)));
		}

		// Component fragments are always scanned, and non-script documents also scan their main
		// markup first.
		var pages = analysis.ComponentMarkup.Select(fragment => fragment.Markup);
		if (analysis.Kind != DocumentKind.Script)
		{
			pages = pages.Prepend(analysis.Markup);
		}
		// Component usages are matched by exact span equality with an element's name span.
		var componentUsageStarts = analysis.Links.Where(link => link.Kind == "component").Select(link => link.Span).ToHashSet();
		foreach (var element in pages.SelectMany(page => page.DescendantElements()))
		{
			var isComponent = componentUsageStarts.Contains(element.NameSpan);
			var isBuiltIn = PageElementNames.KScript.Contains(element.Name);
			foreach (var attribute in element.Attributes)
			{
				// On components, `live-id` (in any case) and load callbacks are keywords and other
				// attributes are properties. On other non-built-in elements only live directives
				// are keywords, and built-in elements' attributes get nothing here.
				if (isComponent
					? attribute.Name.Equals("live-id", StringComparison.OrdinalIgnoreCase) || TemplateContract.IsLoadCallback(attribute.Name)
					: !isBuiltIn && LiveAttributes.IsDirective(attribute.Name))
				{
					tokens.Add(new SemanticToken(attribute.NameSpan, SemanticTokenType.Keyword, SemanticTokenModifiers.DefaultLibrary));
				}
				else if (isComponent)
				{
					tokens.Add(new SemanticToken(attribute.NameSpan, SemanticTokenType.Property, SemanticTokenModifiers.None));
				}
			}

			if (!isComponent && !isBuiltIn)
			{
				continue;
			}
			// An element that is both a component and built-in is styled as a component Type.
			var style = (type: isComponent ? SemanticTokenType.Type : SemanticTokenType.Keyword,
				modifiers: isComponent ? SemanticTokenModifiers.None : SemanticTokenModifiers.DefaultLibrary);
			tokens.Add(new SemanticToken(element.NameSpan, style.type, style.modifiers));
			if (element.EndNameSpan is { } endName)
			{
				tokens.Add(new SemanticToken(endName, style.type, style.modifiers));
			}
		}

		// These tokens are added after markup, so they lose to any token already at the same
		// start.
		AddTypeNameTokens(analysis, tokens);
		AddMaskLayoutTokens(analysis, tokens);
		if (analysis.Markup.Syntax == SourceSyntax.Code)
		{
			foreach (var element in analysis.Markup.DescendantElements())
			{
				// The source text must spell the name exactly as stored, and the name must start
				// with an uppercase letter and be known to the catalog.
				if (element.NameSpan.Length > 0 && char.IsUpper(element.Name[0]) && Catalog.GetElement(element.Name) is not null
					&& analysis.Source.Text.AsSpan(element.NameSpan.Start, element.NameSpan.Length).SequenceEqual(element.Name))
				{
					tokens.Add(new SemanticToken(element.NameSpan, SemanticTokenType.Function, SemanticTokenModifiers.DefaultLibrary));
				}
			}
		}

		if (analysis.OneOfSpans.Count > 0)
		{
			// The first one-of span at each start is kept as the sample.
			var oneOfAt = analysis.OneOfSpans.GroupBy(span => span.Start)
				.ToDictionary(group => group.Key, group => group.First());
			var marked = new HashSet<int>();
			// A token whose start and length match a sample loses Key and gains OneOf; samples
			// left unmatched become new tokens.
			for (int i = 0; i < tokens.Count; i++)
			{
				if (oneOfAt.TryGetValue(tokens[i].Span.Start, out var sample)
					&& tokens[i].Span.Length == sample.Length)
				{
					tokens[i] = new SemanticToken(tokens[i].Span, tokens[i].Type,
						tokens[i].Modifiers & ~SemanticTokenModifiers.Key | SemanticTokenModifiers.OneOf);
					marked.Add(sample.Start);
				}
			}
			foreach (var span in oneOfAt.Values.Where(path => !marked.Contains(path.Start)))
			{
				// A one-character sample is shown as an operator, and a longer one as a parameter.
				tokens.Add(new SemanticToken(span,
					span.Length == 1 ? SemanticTokenType.Operator : SemanticTokenType.Parameter,
					SemanticTokenModifiers.OneOf));
			}
		}

		// Tokens inside a `fn` element with a signature are marked on top of
		// their own colour.
		foreach (var fn in analysis.Markup.DescendantElements().Where(element => element.Name == "fn" && element.GetAttribute("signature") is not null))
		{
			var scope = fn.Span;
			for (int i = 0; i < tokens.Count; i++)
			{
				// Only tokens wholly inside the `fn` element's span gain Signature, and their type
				// and other modifiers are kept.
				if (tokens[i].Span.Start >= scope.Start && tokens[i].Span.End <= scope.End)
				{
					tokens[i] = new SemanticToken(tokens[i].Span, tokens[i].Type, tokens[i].Modifiers | SemanticTokenModifiers.Signature);
				}
			}
			// The `name` attribute value gets a declaring method token only if no token starts
			// there yet.
			if (fn.GetAttribute("name") is { Value: { } name } && !tokens.Any(t => t.Span.Start == name.SourceSpan.Start))
			{
				tokens.Add(new SemanticToken(name.SourceSpan, SemanticTokenType.Method, SemanticTokenModifiers.Declaration | SemanticTokenModifiers.Signature));
			}
		}

		// Empty spans are dropped, the earliest-added token per start is kept, and the rest are
		// sorted so WithoutOverlaps sees them in order.
		return WithoutOverlaps(tokens
			.Where(t => t.Span.Length > 0)
			.GroupBy(t => t.Span.Start)
			.Select(g => g.First())
			.OrderBy(t => t.Span.Start));
	}

	/// <summary>
	/// Only code-syntax documents are scanned, and only `type` elements that read as mask
	/// declarations. Each cell is coloured by what its symbol means: anything or null as a comment,
	/// regex as regexp, test as function, and the rest as string.
	/// </summary>
	static void AddMaskLayoutTokens(DocumentAnalysis analysis, List<SemanticToken> tokens)
	{
		if (analysis.Markup.Syntax != SourceSyntax.Code)
		{
			return;
		}
		foreach (var element in analysis.Markup.DescendantElements().Where(element => element.Name == "type"))
		{
			if (MaskDeclaration.Read(element) is not { } declaration)
			{
				continue;
			}
			foreach (var cell in declaration.Cells)
			{
				var type = declaration.MeaningOf(cell.Symbol) switch
				{
					MaskDeclaration.Meaning.Anything or MaskDeclaration.Meaning.Null => SemanticTokenType.Comment,
					MaskDeclaration.Meaning.Regex => SemanticTokenType.Regexp,
					MaskDeclaration.Meaning.Test => SemanticTokenType.Function,
					_ => SemanticTokenType.String,
				};
				tokens.Add(new SemanticToken(cell.Span, type, SemanticTokenModifiers.None));
			}
		}
	}

	static List<SemanticToken> WithoutOverlaps(IEnumerable<SemanticToken> sorted)
	{
		// Sorted by start: a token that starts inside the previous one cuts
		// that one short at its own start, unless it runs past the previous
		// one's end, in which case it is dropped.
		var tokens = new List<SemanticToken>();
		foreach (var token in sorted)
		{
			if (tokens.Count > 0)
			{
				var previous = tokens[^1];
				if (token.Span.Start < previous.Span.End)
				{
					if (token.Span.End > previous.Span.End)
					{
						continue;
					}
					// Example: previous [0,10) followed by token [4,8) leaves previous as [0,4)
					// and adds the token; a token [4,12) is dropped instead. A trimmed token of
					// zero length is removed.
					tokens[^1] = new SemanticToken(TextSpan.FromBounds(previous.Span.Start, token.Span.Start), previous.Type, previous.Modifiers);
					if (tokens[^1].Span.Length == 0) tokens.RemoveAt(tokens.Count - 1);
				}
			}
			tokens.Add(token);
		}
		return tokens;
	}

	/// <summary>
	/// Maps a shape form name to its label: mask gets a fixed label, the four plain shapes show
	/// just their name, and size, radius and of have `?:` replaced by `:` in the catalog label. Any
	/// other name keeps the catalog label.
	/// </summary>
	static string ShapeFormLabel(string name, string catalogLabel) => name switch
	{
		"mask" => "mask: Mask | Mask[]",
		"line" or "square" or "circle" or "rectangle" => name,
		"size" or "radius" or "of" => catalogLabel.Replace("?:", ":", StringComparison.Ordinal),
		_ => catalogLabel
	};
}
