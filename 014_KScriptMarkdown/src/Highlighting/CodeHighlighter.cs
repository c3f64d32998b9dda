using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using KScript.Runtime;
using TextMateSharp.Grammars;
using TextMateSharp.Internal.Grammars.Reader;
using TextMateSharp.Internal.Types;
using TextMateSharp.Registry;
using TextMateSharp.Themes;

namespace KScript.Markdown.Highlighting;

/// <summary>Colours code with the grammars from the VS Code extension: the same TextMate grammars VS Code uses, run by TextMateSharp.</summary>
public static class CodeHighlighter{
	private static Registry registry;
	private static Options options;

	/// <summary>The program's colour classes: one per hue, so a stylesheet says no more than "a string is yellow".</summary>
	public static readonly IReadOnlyList<(string Cls,string Means)> Classes=new[]{("hl-com","a comment"),("hl-str","text in quotes"),("hl-re","a regex"),("hl-num","a number, true, false or null"),("hl-kw","a keyword: fn, if, return, import"),("hl-op","an operator: =, +, =>, ->"),("hl-fn","a function or command: @read_json, ->map, echo"),("hl-type","a type: string, int, Note"),("hl-var","a variable: $name"),("hl-tag","an HTML or XML tag"),("hl-attr","an attribute name"),("hl-expr","the braces around a { value } in text or a page")};

	/// <summary>A grammar's scope to the class its tokens use. The first rule that covers the innermost scope a token has decides, so the more specific scopes are listed first.</summary>
	private static readonly (string Scope,string Cls)[] Rules={
		("comment","com"),("punctuation.definition.comment","com"),
		("punctuation.section.interpolation","expr"),("punctuation.section.embedded","expr"),("punctuation.definition.template-expression","expr"),
		("string.regexp","re"),("string","str"),("punctuation.definition.string","str"),
		("constant.numeric","num"),("constant.language","num"),("constant.character","str"),
		("keyword.operator","op"),("storage.type.function.arrow","op"),
		("keyword","kw"),("storage.modifier","kw"),("storage.type.function","kw"),
		("entity.name.function","fn"),("support.function","fn"),
		("entity.name.type","type"),("entity.name.class","type"),("entity.other.inherited-class","type"),("support.type.property-name","var"),("support.type","type"),("support.class","type"),("storage.type","kw"),
		("entity.name.tag","tag"),("punctuation.definition.tag","tag"),("entity.other.attribute-name","attr"),
		("variable","var")
	};

	/// <summary>The KScript languages and html, by the names KScript uses, to the scopes of their grammars.</summary>
	private static readonly Dictionary<string,string> KScriptLanguages=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["kscript"]="source.kscript-code",["ks.xml"]="source.kscript",["ks.css"]="source.kscript-css",["ks.scss"]="source.kscript-scss",["html"]="text.html.basic"};

	/// <summary>TextMateSharp is not safe to share between threads, so looking a grammar up and tokenizing are taken one at a time.</summary>
	private static readonly object Gate=new object();
	private static readonly ConcurrentDictionary<string,IGrammar> Grammars=new ConcurrentDictionary<string,IGrammar>(StringComparer.Ordinal);
	/// <summary>How much code and HTML, in characters, is kept highlighted before all of it is forgotten.</summary>
	public static long KeptLimit{get;set;}=16L*1024*1024;

	private static readonly ConcurrentDictionary<(string Language,string Code),string> Highlighted=new ConcurrentDictionary<(string,string),string>();
	private static long highlightedSize;

	public static string ToHtml(string code,string language="kscript"){
		// CRLF is normalized before keying, so the same sample with either line ending shares one
		// entry.
		code=(code??string.Empty).Replace("\r\n","\n");language=(language??"kscript").Trim();
		// "text" or an empty language is only encoded, never cached.
		if(language.Equals("text",StringComparison.OrdinalIgnoreCase)||language.Length==0)return WebUtility.HtmlEncode(code);
		// The key is lowercased so "JS" and "js" share an entry. The grammar lookups ignore case
		// as well.
		var key=(language.ToLowerInvariant(),code);
		string cached;if(Highlighted.TryGetValue(key,out cached))return cached;
		string html=Highlight(code,language);
		// Size counts code plus HTML characters. Once it passes KeptLimit (16 Mi, 16,777,216), the
		// whole cache is emptied, this entry included, and the count restarts. The html is still
		// returned.
		if(Highlighted.TryAdd(key,html) && Interlocked.Add(ref highlightedSize,code.Length+html.Length)>KeptLimit){Highlighted.Clear();Interlocked.Exchange(ref highlightedSize,0);}
		return html;
	}

	/// <summary>How many distinct code samples the process is keeping highlighted.</summary>
	public static int Kept=>Highlighted.Count;

	private static string Highlight(string code,string language){
		// An unknown language throws rather than falling back to plain text.
		IGrammar grammar=GrammarFor(language)??throw new KScriptException($"There is no highlighting for '{language}'. Use kscript, ks.xml, html, ks.css, text, or a language VS Code knows, such as css, js, json, sql or sh.","Error");
		var html=new StringBuilder(code.Length*2);
		string[] lines=code.Split('\n');
		lock(Gate){
		// The rule stack carries from line to line, so a comment or string spanning lines keeps
		// its class.
		IStateStack stack=null;
		for(int i=0;i<lines.Length;i++){
			string line=lines[i];
			// Each line gets at most two seconds of tokenizing.
			ITokenizeLineResult result=grammar.TokenizeLine(line,stack,TimeSpan.FromSeconds(2));
			stack=result.RuleStack;
			string pending=null;var pendingText=new StringBuilder();
			foreach(IToken token in result.Tokens){
				// Token ends can pass the line's length. Clamping keeps Append within the string.
				int start=Math.Min(token.StartIndex,line.Length),end=Math.Min(token.EndIndex,line.Length);
				if(end<=start)continue;
				string cls=ClassOf(token.Scopes);
				// Neighbouring tokens with the same class are merged into one span.
				if(cls!=pending){Flush(html,pending,pendingText);pending=cls;}
				pendingText.Append(line,start,end-start);
			}
			// Flushing at each line end means no span crosses a newline.
			Flush(html,pending,pendingText);
			// Newlines go only between lines, so code ending in "\n" gives an empty last line and
			// the output ends in "\n" too.
			if(i<lines.Length-1)html.Append('\n');
		}
		}
		return html.ToString();
	}

	/// <summary>The class for one token: the innermost scope a rule covers.</summary>
	internal static string ClassOf(IList<string> scopes){
		// Scopes run from outermost to innermost, so walking back tries the innermost first. For
		// each scope, the order of Rules decides: "keyword.operator.assignment" gives op because
		// keyword.operator comes before keyword.
		for(int s=scopes.Count-1;s>=0;s--){
			string scope=scopes[s];
			// Prefixes match only up to a dot, so a scope "stringx" would not match "string".
			foreach((string Scope,string Cls) rule in Rules)if(scope==rule.Scope||scope.StartsWith(rule.Scope+".",StringComparison.Ordinal))return rule.Cls;
		}
		// With no rule covering any scope, the text is written encoded with no span.
		return null;
	}

	private static void Flush(StringBuilder html,string cls,StringBuilder text){
		if(text.Length==0)return;
		string encoded=WebUtility.HtmlEncode(text.ToString());
		if(cls==null)html.Append(encoded);else html.Append("<span class=\"hl-").Append(cls).Append("\">").Append(encoded).Append("</span>");
		text.Clear();
	}

	private static IGrammar GrammarFor(string language){
		lock(Gate){
			// Both are created on first use inside the lock. The constructor reads the embedded
			// package.json and throws if it is missing.
			options??=new Options();registry??=new Registry(options);
			string scope=KScriptLanguages.TryGetValue(language,out string known)?known:options.ScopeOf(language);
			return scope==null?null:Grammars.GetOrAdd(scope,s=>registry.LoadGrammar(s));
		}
	}

	/// <summary>VS Code's built-in grammars, plus the extension's own: the bundled package.json names them and says which scopes they are injected into.</summary>
	private sealed class Options:IRegistryOptions{
		/// <summary>
		/// Theme colours never reach the output; classes come from Rules alone.
		/// </summary>
		private readonly RegistryOptions builtIn=new RegistryOptions(ThemeName.DarkPlus);
		private readonly Dictionary<string,string> files=new Dictionary<string,string>(StringComparer.Ordinal);
		private readonly Dictionary<string,List<string>> injections=new Dictionary<string,List<string>>(StringComparer.Ordinal);

		public Options(){
			JsonObject vscode=JsonNode.Parse(Read("package.json")).AsObject()["contributes"].AsObject();
			foreach(JsonNode node in vscode["grammars"].AsArray()){
				string scope=(string)node["scopeName"];files[scope]=Path.GetFileName((string)node["path"]);
				// This inverts the list: each target scope maps to the grammars injected into it,
				// for GetInjections.
				if(node["injectTo"] is JsonArray targets)foreach(JsonNode target in targets){string language=(string)target;if(!injections.TryGetValue(language,out List<string> into))injections[language]=into=new List<string>();into.Add(scope);}
			}
		}

		public string ScopeOf(string language){
			string wanted;switch(language.ToLowerInvariant()){case "js":wanted="javascript";break;case "ts":wanted="typescript";break;case "sh":case "bash":case "zsh":case "shell":wanted="shellscript";break;case "pwsh":case "ps1":wanted="powershell";break;case "yml":wanted="yaml";break;case "md":wanted="markdown";break;case "cs":case "c#":wanted="csharp";break;case "py":wanted="python";break;case "htm":wanted="html";break;default:wanted=language.ToLowerInvariant();break;}
			// Falls back to the name as a file extension, so "rb" tries ".rb".
			return builtIn.GetScopeByLanguageId(wanted)??builtIn.GetScopeByExtension("."+language.ToLowerInvariant());
		}

		public IRawGrammar GetGrammar(string scopeName){
			// The extension's own grammars take precedence over a built-in one with the same
			// scope.
			if(files.TryGetValue(scopeName,out string file)){using(var stream=new StreamReader(Open("syntaxes."+file)))return GrammarReader.ReadGrammarSync(stream);}
			return builtIn.GetGrammar(scopeName);
		}
		public ICollection<string> GetInjections(string scopeName)=>injections.TryGetValue(scopeName,out List<string> found)?found:null;
		public IRawTheme GetTheme(string scopeName)=>builtIn.GetTheme(scopeName);public IRawTheme GetDefaultTheme()=>builtIn.GetDefaultTheme();

		private static Stream Open(string name)=>typeof(CodeHighlighter).Assembly.GetManifestResourceStream("KScript.Markdown.Grammars."+name)??throw new InvalidOperationException($"The built-in grammar {name} is missing.");
		private static string Read(string name){using(var stream=new StreamReader(Open(name)))return stream.ReadToEnd();}
	}
}
