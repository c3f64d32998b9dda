using System;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// Money written as a currency code and an amount, such as <c>EUR12.50</c>.
/// </summary>
internal static class MoneyLiterals
{
	/// <summary>The money value the text names; a syntax error if it isn't money.</summary>
	internal static object Read(string text)
	{
		if (SemanticTypes.TryConvert("money", text, out var value, out var problem))
			return value;
		// Any conversion failure becomes a Syntax error that carries the converter's reason.
		throw new KScriptException($"'{text}' isn't money: {problem}.", "Syntax", null);
	}

	/// <summary>The amount name at the root of a member chain, or null if the root is not one.</summary>
	internal static string AmountReceiverName(MemberNode member)
	{
		ExprNode target = member;
		// This walks to the leftmost target, so for EUR12.a.b it is EUR12 that is checked.
		while (target is MemberNode inner)
			target = inner.Target;
		return target is IdentifierNode identifier && IsAmountName(identifier.Name) ? identifier.Name : null;
	}

	/// <summary>Whether the name is a known currency code followed by at least one digit.</summary>
	internal static bool IsAmountName(string name) =>
		name.Length >= 4
		&& char.IsAsciiLetterUpper(name[0]) && char.IsAsciiLetterUpper(name[1]) && char.IsAsciiLetterUpper(name[2])
		&& name.AsSpan(3).IndexOfAnyExceptInRange('0', '9') < 0
		&& CountryCodes.Currency(name.Substring(0, 3)) != null;

	/// <summary>
	/// Reads an amount the parser saw as a name, or as a name, a dot and digits written with no space between.
	/// </summary>
	internal static bool TryRead(ExprNode node, out string name, out string text)
	{
		name = null;
		text = null;

		if (node is IdentifierNode identifier && IsAmountName(identifier.Name))
		{
			name = text = identifier.Name;
			return true;
		}

		// The name must be written exactly as its text, with the dot and the digits touching it.
		// EUR12.50 gives name "EUR12" and text "EUR12.50", while "EUR12 . 50" is not money. The
		// right side must be digits only.
		if (node is BinaryNode binary && binary.Operator == "."
			&& binary.Left is IdentifierNode left
			&& binary.Right is LiteralNode right && right.Kind == LiteralKind.Number
			&& left.Span.Length == left.Name.Length
			&& left.Span.End == binary.OperatorSpan.Start
			&& right.Span.Start == binary.OperatorSpan.End
			&& IsAmountName(left.Name)
			&& right.Value.AsSpan().IndexOfAnyExceptInRange('0', '9') < 0)
		{
			name = left.Name;
			text = name + "." + right.Value;
			return true;
		}

		return false;
	}
}
