using KScript.Syntax.Markup;
using KScript.Syntax.Text;

namespace KScript.Docs;

public sealed partial class DocsSite {
	internal sealed partial record IndexEntry(string Name, string Kind, string Url, string Description);

	public sealed record Guide(string Slug, string File, string Section, string NavTitle, string FenceLanguage = "text");

	// A package declaration rendered as a (package-topic page) card: its kind,
	// name, and the declaration's markup element.
	// A mixin is a model declared with mixin="yes".
	internal sealed record PackageDeclaration(string Package, string Kind, string Name, MarkupElement Element) {
		/// <summary>
		/// A mixin attribute counts only on a model.
		/// </summary>
		public bool IsMixin => Kind is "model" && FlagText.IsYes(Element.GetAttributeValue("mixin"));
		/// <summary>
		/// Mixin wins over the kind; "fn" reads as "function", and other kinds pass through
		/// unchanged.
		/// </summary>
		public string What => IsMixin ? "mixin" : Kind is "fn" ? "function" : Kind;
		public string Anchor => $"decl-{Html.Slug(Name)}";
	}
}
