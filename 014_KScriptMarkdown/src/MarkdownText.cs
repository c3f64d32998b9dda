/*
 * Registers a KScript package with markdown and read_markdown commands, an html writer for fenced
 * markdown files, and highlight and markdown_escape string methods. MarkdownText does the work:
 * Document splits off front matter, takes the title from the meta or the first heading, and
 * renders the body through either the full pipeline or the safe one. The safe path disables raw
 * HTML and, between parsing and rendering, rewrites any link or autolink URL that
 * UrlSafety.RunsCode flags to "#".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using KScript.Runtime;
using Markdig;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;

namespace KScript.Markdown;

/// <summary>Everything written in Markdown.</summary>
public sealed class MarkdownPackage : KScriptPackage{
	public override string Name=>"KScript.Markdown";
	public override string Description=>"Markdown to HTML, with front matter.";

	/// <summary>
	/// html defaults to false here, so this command uses SafePipeline unless told otherwise, while
	/// read_markdown calls the one-argument Document, which keeps raw HTML.
	/// </summary>
	protected override void Register(KScriptPackage.PackageBuilder p){p.Command("markdown","text, html?: bool","Renders Markdown: $doc.html, $doc.title, $doc.meta (front matter) and $doc.text. Raw HTML in the text is shown as text and javascript: links go nowhere, so a visitor's comment can't add a script; html keeps raw HTML, for text you wrote yourself.","map",(c)=>MarkdownText.Document(c.Str(0),c.Bool(1,false)),"<let name=\"post\" value=\"@markdown('# Hello *world*')\" />\n<echo>{ $post.title }: { $post.html }</echo>");
		// The path resolves against the calling module's directory, or the host's working
		// directory when there is no module.
		p.Command("read_markdown","path","Reads a Markdown file: $doc.html, $doc.title, $doc.meta (front matter) and $doc.text. Relative paths are from the script's folder.","map",c=>MarkdownText.Document(KScript.Runtime.Dependencies.DependencyTrace.ReadText(c.Host.ResolvePath(c.Str(0),c.Module?.Directory??c.Host.WorkingDirectory))),"<let name=\"post\" value=\"@read_markdown('posts/hello.md')\" />");
		// The writer returns null for anything but a fenced file of type markdown, and renders
		// with the full pipeline.
		Conversions.AddWriter(Name,"html",(c,value)=>Values.Unwrap(value) is FencedFile file&&file.TypeName=="markdown"?MarkdownText.ToHtml(file.ToText()):null);
		p.Method("string","highlight","lang?: string","The code as highlighted HTML for a <pre>, coloured with the grammars the VS Code extension uses: each token in a <span class=\"hl-kw\"> (hl-com, hl-str, hl-num, hl-kw, hl-op, hl-fn, hl-type, hl-var, hl-tag, hl-attr, hl-expr, hl-re) for a stylesheet to colour. lang is kscript (the default), ks.xml, html (a page), ks.css, text, or a language VS Code knows: css, js, ts, json, sql, sh, yaml, python...","string",(t,c)=>KScript.Markdown.Highlighting.CodeHighlighter.ToHtml((string)t,c.Str(0,"kscript")));p.Method("string","markdown_escape","","The text escaped so Markdown shows it as written.","string",(t,c)=>MarkdownText.Escape((string)t));
		RegisterExamples(p);
	}

	private static void RegisterExamples(KScriptPackage.PackageBuilder p)=>p.Examples(new (string, string)[]{("string->markdown_escape","'2 * 3 = 6'->markdown_escape()"), ("string->highlight","<let name=\"code\" value=\"'$total = $price * 2 // with tax'\" />\n<echo>{ $code->highlight(lang: 'kscript') }</echo>")});
}

public static class MarkdownText{
	public static readonly MarkdownPipeline Pipeline=new MarkdownPipelineBuilder().UseAutoIdentifiers(AutoIdentifierOptions.GitHub).UseAdvancedExtensions().Use<EmailAutolinkExtension>().Build();
	/// <summary>For text written by someone else: much the same extensions, but raw HTML is shown as text.</summary>
	public static readonly MarkdownPipeline SafePipeline=new MarkdownPipelineBuilder().UseAutoIdentifiers(AutoIdentifierOptions.GitHub).UseAlertBlocks().UseAbbreviations().UseCitations().UseCustomContainers().UseDefinitionLists().UseEmphasisExtras().UseFigures().UseFooters().UseFootnotes().UseGridTables().UseMathematics().UsePipeTables().UseListExtras().UseTaskLists().UseDiagrams().UseAutoLinks().Use<EmailAutolinkExtension>().DisableHtml().Build();

	public static string ToHtml(string markdown)=>Markdig.Markdown.ToHtml(markdown??string.Empty,Pipeline);

	public static string ToHtml(string markdown, bool html){
		if(html)return ToHtml(markdown);
		// URLs are rewritten on the parsed tree so the changed value is what ToHtml renders.
		MarkdownDocument document=Markdig.Markdown.Parse(markdown??string.Empty,SafePipeline);foreach(Markdig.Syntax.Inlines.LinkInline link in document.Descendants<Markdig.Syntax.Inlines.LinkInline>())if(UrlSafety.RunsCode(link.Url))link.Url="#";
		// Autolinks get their own pass because they are a separate inline type from LinkInline.
		foreach(Markdig.Syntax.Inlines.AutolinkInline link in document.Descendants<Markdig.Syntax.Inlines.AutolinkInline>())if(UrlSafety.RunsCode(link.Url))link.Url="#";
		return Markdig.Markdown.ToHtml(document,SafePipeline);
	}

	/// <summary>Front matter: a document may open with a block of "key: value" lines between two "---" lines. The block becomes the page's meta, its values read as true/false/null/numbers, and the rest is the page itself.</summary>
	public static (Dictionary<string, object> Meta,string Body) SplitFrontMatter(string text){
		Dictionary<string,object> meta=new Dictionary<string,object>();
		if(text==null)text=string.Empty;
		string normalized=text.Replace("\r\n","\n");
		// Without an opening "---" line, the text comes back unchanged, with any CRLF line endings
		// kept.
		if(!normalized.StartsWith("---\n",StringComparison.Ordinal))return (meta,text);
		// The search starts at 3 so "---\n---\n" matches at once, giving an empty block.
		int end=normalized.IndexOf("\n---",3,StringComparison.Ordinal);
		while(end>=0 && !(end+4==normalized.Length || (end+4<normalized.Length && normalized[end+4]=='\n')))end=normalized.IndexOf("\n---",end+1,StringComparison.Ordinal);
		if(end<0)return (meta,text);
		// For "---\ntitle: Hi\n---\nBody", end is 13, so the block is "title: Hi" and the body is
		// "Body".
		string block=end<4?string.Empty:normalized.Substring(4,end-4);
		// A closing line at the very end leaves an empty body, and the body keeps the normalized
		// LF endings.
		int afterClose=normalized.IndexOf('\n',end+1);string body=afterClose<0?string.Empty:normalized.Substring(afterClose+1);
		foreach(string raw in block.Split('\n')){
			string line=raw.Trim();if(line.Length==0 || line.StartsWith("#",StringComparison.Ordinal))continue;
			// Only the first colon splits, so "time: 10:30" gives the value "10:30", and a
			// repeated key keeps its last value.
			int colon=line.IndexOf(':');if(colon<=0)throw new KScriptException($"Front matter lines must look like 'key: value', but got: {line}","Format");
			meta[line.Substring(0,colon).Trim()]=ParseScalar(line.Substring(colon+1).Trim());
		}
		return (meta,body);
	}

	private static object ParseScalar(string value){
		// Quoted values stay text, so "'42'" is the string 42, not a number.
		if(value.Length>=2 && ((value[0]=='"' && value[value.Length-1]=='"')||(value[0]=='\'' && value[value.Length-1]=='\'')))return value.Substring(1,value.Length-2);
		if(value=="true")return true;if(value=="false")return false;
		if(value=="null" || value=="~" || value.Length==0)return null;
		// Numbers are parsed with the invariant culture and all come back as double, so "3" gives
		// 3.0.
		double d;if(double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out d))return d;
		// "[a, 2, ]" gives a list of "a" and 2.0, because empty items parse to null and are
		// dropped.
		if(value.StartsWith("[",StringComparison.Ordinal) && value.EndsWith("]",StringComparison.Ordinal))return value.Substring(1,value.Length-2).Split(',').Select(v=>ParseScalar(v.Trim())).Where(v=>v!=null).ToList();
		return value;
	}

	/// <summary>A Markdown document as data: its html, its title, its meta and its text.</summary>
	public static Dictionary<string,object> Document(string text)=>Document(text,html:true);

	public static Dictionary<string,object> Document(string text,bool html){
		var (meta,body)=SplitFrontMatter(text);
		// A "title:" with no value reads as null, so the first heading is used instead.
		string title=meta.TryGetValue("title",out object declared)&&declared!=null?Values.ToStr(declared):FirstHeading(body);
		return new(){["html"]=ToHtml(body,html),["meta"]=meta,["title"]=title,["text"]=body};
	}

	/// <summary>
	/// Only an ATX heading at the start of a line counts, and its closing hashes are trimmed, so
	/// "## Hello ##" gives "Hello".
	/// </summary>
	private static string FirstHeading(string body){Match heading=Regex.Match(body??string.Empty,@"^#{1,6}\s+(.+?)\s*#*\s*$",RegexOptions.Multiline);return heading.Success?heading.Groups[1].Value:null;}

	/// <summary>Escapes text so Markdown shows it as written, for writing a value into a document.</summary>
	public static string Escape(string s){
		if(string.IsNullOrEmpty(s))return string.Empty;
		var builder=new StringBuilder(s.Length+8);
		foreach(char c in s){
			// Markdown punctuation gets a backslash and <, > and & become entities, so "2 * 3"
			// becomes "2 \* 3" and no tag or entity is parsed.
			if("\\`*_[]#|~".IndexOf(c)>=0)builder.Append('\\').Append(c);
			else if(c=='<')builder.Append("&lt;");else if(c=='>')builder.Append("&gt;");else if(c=='&')builder.Append("&amp;");else builder.Append(c);
		}
		return builder.ToString();
	}
}
