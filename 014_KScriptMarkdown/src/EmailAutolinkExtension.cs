/*
 * After Markdig finishes parsing, this walks every literal text run that is not inside a link,
 * finds address-shaped spans with a regex, and splits the run into plain text pieces and email
 * autolinks, inserted in order before the original run, which is then removed. Setup removes the
 * handler before adding it, so a builder set up twice still links only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Footers;
using Markdig.Parsers;
using Markdig.Parsers.Inlines;
using Markdig.Renderers;
using Markdig.Renderers.Normalize;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace KScript.Markdown;

/// <summary>Turns plain email addresses in prose into links: "write to me@site.example".</summary>
public sealed class EmailAutolinkExtension : IMarkdownExtension {
	/// <summary>
	/// The lookbehind stops a match from starting partway through a run of address characters, and
	/// the domain needs at least one dot.
	/// </summary>
	private static readonly Regex Address = new Regex(@"(?<![A-Za-z0-9._+-])[A-Za-z0-9._+-]+@[A-Za-z0-9_-]+(?:\.[A-Za-z0-9_-]+)+", RegexOptions.CultureInvariant);

	public void Setup(MarkdownPipelineBuilder pipeline) { pipeline.DocumentProcessed -= Link; pipeline.DocumentProcessed += Link; }
	public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer) { }

	private static void Link(MarkdownDocument document) {
		// The list is copied first because the loop inserts and removes inlines in the tree it is
		// walking.
		foreach (LiteralInline literal in document.Descendants<LiteralInline>().ToList()) {
			if (InsideLink(literal)) continue;
			string text = literal.Content.ToString();
			MatchCollection found = Address.Matches(text);
			if (found.Count == 0) continue;
			int last = 0;
			foreach (Match m in found) {
				string value = m.Value;
				while (value.Length > 0 && (value[value.Length - 1] == '-' || value[value.Length - 1] == '_')) value = value.Substring(0, value.Length - 1);
				if (!value.Contains('@') || value.EndsWith('@')) continue;
				if (m.Index > last) literal.InsertBefore(new LiteralInline(text.Substring(last, m.Index - last)));
				literal.InsertBefore(new AutolinkInline(value) { IsEmail = true });
				last = m.Index + value.Length;
			}
			// Zero means no match was linked, so the original run stays as it was.
			if (last == 0) continue;
			if (last < text.Length) literal.InsertBefore(new LiteralInline(text.Substring(last)));
			literal.Remove();
		}
	}

	private static bool InsideLink(Inline inline) {
		// Links in link text are left alone, so no link ends up nested in another.
		for (ContainerInline parent = inline.Parent; parent != null; parent = parent.Parent)
			if (parent is LinkInline) return true;
		return false;
	}
}
