/*
 * Registers the core package's members on a PackageBuilder and defines three of its groups. The
 * first is text methods and commands (hashes, HMAC, identifier styles, slicing, wrapping, masking,
 * constant-time comparison, regex escaping). The second is short usage notes keyed by member name.
 * The third is the project settings: the $config variable, the <config> element, the methods on
 * config values and a .env parser. The $config variable and the <config> element both get their
 * ConfigValue from ConfigValue.For with the host and module folder. Without `into`, the element
 * reloads that value in place. Each config method forwards by name to ConfigValue.TryCallMethod.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using KScript.Metadata;
using KScript.Syntax;

namespace KScript.Runtime;

/// <summary>
/// The language itself: printing, variables, conditions, loops, functions,
/// errors and so on. Always imported.
/// </summary>
public sealed partial class CorePackage : KScriptPackage
{
	public override string Name => "KScript.Core";

	public override string Description
		=> "The language itself: variables, branches, loops, functions, errors, imports and echo. Always imported.";

	/// <summary>
	/// Every registration group writes into the same builder, one after another, starting with
	/// elements and ending with the agent notes.
	/// </summary>
	protected override void Register(PackageBuilder p)
	{
		RegisterElements(p);
		RegisterCommands(p);
		RegisterVariables(p);
		RegisterMethods(p);
		FencedFile.Register(p);
		RegisterConfig(p);
		RegisterLogging(p);
		RegisterSecrets(p);
		RegisterI18n(p);
		RegisterExamples(p);
		RegisterAgentNotes(p);
	}

	// The wording and text utilities scripts are otherwise programmed one
	// character at a time for: identifier styles, words, wrapping, masking,
	// secure comparison of signatures, building a regex from what someone typed.

	private static void RegisterTextMethods(PackageBuilder p)
	{
		// Used as both the receiver type and the return type of the methods below, so each of them
		// is called on text and gives text unless it names another type.
		const string text = "string";

		p.Method(text, "sha1", "", "The SHA-1 hash of the text, in hex. Use it only where another system asks for SHA-1.", text,
			(t, c) => Hash(S(t), "sha1"));

		p.Method(text, "sha512", "", "The SHA-512 hash of the text, in hex.", text,
			(t, c) => Hash(S(t), "sha512"));

		p.Method(text, "hmac", "key, algorithm?: sha256|sha1|sha512",
			"The HMAC of the text with a secret key, in hex (SHA-256 by default), as webhook signatures are made. Compare signatures with @secure_equals().", text,
			(t, c) => Hmac(c, S(t), c.Str(1, "sha256")));

		p.Method(text, "case", "style: snake|kebab|camel|pascal",
			"The text as an identifier in one style: 'User ID'->case(snake) is user_id, kebab gives user-id, camel userId and pascal UserId.", text,
			(t, c) =>
			{
				// The style argument is checked only after the text is split, and any value other
				// than the four names raises an Argument error quoting what was passed.
				var words = IdentifierParts(S(t));
				return c.Str(0) switch
				{
					"snake" => string.Join("_", words.Select(w => w.ToLowerInvariant())),
					"kebab" => string.Join("-", words.Select(w => w.ToLowerInvariant())),
					"camel" => string.Concat(words.Select((w, i) => i == 0 ? w.ToLowerInvariant() : Capitalized(w))),
					"pascal" => string.Concat(words.Select(Capitalized)),
					_ => throw c.Error($"{c.Display} takes snake, kebab, camel or pascal, not '{c.Str(0)}'.", "Argument"),
				};
			});

		p.Method(text, "before",
			"text: string, last?: bool",
			"The text before the first time text occurs (or the last time, with last), or the whole text when it doesn't: 'a.tar.gz'->before('.', last) is a.tar.", text,
			(t, c) =>
			{
				// A negative index from Find means the search text is absent, and the whole text
				// is returned unchanged.
				var at = Find(S(t), c.Str(0), c.Bool(1));
				return at < 0 ? S(t) : S(t)[..at];
			});

		p.Method(text, "after",
			"text: string, last?: bool",
			"The text after the first time text occurs (or the last time, with last), or the whole text when it doesn't: 'a.tar.gz'->after('.', last) is gz.", text,
			(t, c) =>
			{
				var at = Find(S(t), c.Str(0), c.Bool(1));
				// The slice starts past the match itself. In 'a.tar.gz' with '.' and last, at is 5
				// and the length is 1, so the slice starts at 6 and gives gz; the same index in
				// before gives a.tar.
				return at < 0 ? S(t) : S(t)[(at + c.Str(0).Length)..];
			});

		// Trimming comes first, so runs at either end are removed rather than left as one space.
		p.Method(text, "squish", "", "The text trimmed, with each run of spaces, tabs and line breaks inside made one space.", text,
			(t, c) => Spaces.Replace(S(t).Trim(), " "));

		p.Method(text, "words", "",
			"The words in the text, as a list, without spaces or punctuation. Letters in any script count, and don't or well-known is one word.", "string[]",
			(t, c) => ReadableWords.Matches(S(t)).Select(m => (object?)m.Value).ToList());

		p.Method(text, "wrap", "width: number", "The text with line breaks between words so no line is longer than width (unless one word is). Works well with @terminal_width().", text,
			(t, c) =>
			{
				var width = c.Int(0);
				// Zero and negative widths are rejected here, before Wrap is called.
				if (width < 1) throw c.Error($"->wrap() needs a width of at least 1, not {width}.", "Argument");
				return Wrap(S(t), width);
			});

		p.Method(text, "mask", "char?: string, keep_end?: number",
			"The text with each character replaced by char (* by default), apart from the last keep_end characters: ->mask('*', keep_end: 4) shows only the last four.", text,
			(t, c) => Mask(c, S(t)));

		// NumberStyles.Float with the invariant culture accepts a sign, a '.' decimal point, an
		// exponent and surrounding spaces, but not thousands separators. The IsFinite check
		// rejects NaN and infinity, which TryParse would otherwise accept.
		p.Method(text, "is_numeric", "", "True when the whole text is a number, such as '42', '-3.5' or '1e3'. Spaces around it are allowed.", "bool",
			(t, c) => double.TryParse(S(t).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n));

		p.Command("secure_equals", "a: string, b: string",
			"True when two secrets, such as a webhook signature and the one you worked out, are the same. Takes the same time however much of them matches, so it gives nothing away.", "bool",
			c =>
			{
				// A null on either side gives false, even when both are null.
				if (c.Arg(0) is null || c.Arg(1) is null) return false;
				// Hashing both values first gives two 32-byte arrays. FixedTimeEquals therefore
				// always compares the same length, and the original lengths don't change how long
				// the check takes.
				var a = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Values.ToStr(c.Arg(0))));
				var b = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Values.ToStr(c.Arg(1))));
				return CryptographicOperations.FixedTimeEquals(a, b);
			},
			"@secure_equals('payload'->hmac('secret'), 'payload'->hmac('secret'))");

		p.Command("escape_regex", "text: string",
			"Text with every character that means something in a regular expression escaped, so it matches only itself: build a pattern from what a user typed.", "string",
			c => Regex.Escape(c.Str(0)),
			"'Price: $5 (each)'->matches(@escape_regex('$5 ('))");
	}

	/// <summary>
	/// Keys are a receiver type and method joined by '-&gt;', or a command with '@'. Each note
	/// gives a pitfall, a preferred form or both.
	/// </summary>
	private static void RegisterAgentNotes(PackageBuilder p) => p.AgentNotes(
		("list->push", new AgentNotes(pitfall: "Returns a new list and leaves the old one alone: write $items = $items->push($x).")),
		("map->set", new AgentNotes(pitfall: "Returns a new map: write $person = $person->set('age', 3).")),
		("list->each", new AgentNotes(prefer: "for item in $list { } for statements; ->each(fn) only calls fn and returns the list.")),
		("list->sort", new AgentNotes(prefer: "->sort(by: fn(p) => $p.age) to sort by a key.", pitfall: "fn(a, b) returns a number (negative, 0, positive), not a bool.")),
		("list->count", new AgentNotes(prefer: "->count(); there is no ->length(), .length property or len().")),
		("string->count", new AgentNotes(prefer: "->count(); there is no ->length(), .length property or len().")),
		("string->replace", new AgentNotes(pitfall: "Replaces every match. Plain text is matched as written; pass a regex (/\\s+/) to match a pattern, and use $1 or ${name} for its groups.")),
		("any->or", new AgentNotes(pitfall: "0, '' and [] count as missing too. Use $x ?? fallback to replace only null.")),
		("date->format", new AgentNotes(pitfall: ".NET patterns: 'yyyy-MM-dd HH:mm' (MM is the month, mm the minutes).")),
		("@range", new AgentNotes(pitfall: "The end is left out: @range(1, 11) is 1 to 10. So is 1..11.")),
		("any->convert", new AgentNotes(prefer: "$text->convert(from: json, as: Type) to check the shape and get a typed record.")),
		("set->add", new AgentNotes(pitfall: "Returns a new set: write $seen = $seen->add($x), or $seen += $x. There is no set() function or {a, b} literal: write ['a', 'b'] as set.")),
		("set->contains", new AgentNotes(prefer: "$x in $set; a set answers in at once, so use one (not ->unique() on a list) for things already seen in a loop.")),
		("list->unique", new AgentNotes(prefer: "$list as set when you then test membership or take items away: ($line->chars() as set - ['?'])->count().")),
		("string->to_number", new AgentNotes(prefer: "$n: int = $text when a bad value should stop with a clear error; ->to_number(0) gives the default instead.")));


	// The project's settings: kscript.json in layers (staging, a person's own
	// settings), shared between scripts, with environment variables on top.

	private static void RegisterConfig(PackageBuilder p)
	{
		// The value comes from ConfigValue.For with the host and the module's folder, the same
		// call the <config> element makes before it reloads.
		p.Variable("config", "config",
			"The project's settings: the \"config\" section of kscript.json, with kscript.<env>.json and config.kscript laid over it: $config.database.host.",
			(i, m) => ConfigValue.For(i.Host, m.Directory));

		p.Element(new ElementInfo("config",
			"Reads the script's settings with other options: an environment, other files, a prefix for environment variables, defaults and required settings. Without `into`, it changes $config.",
			ContentKind.None,
			new AttributeInfo("env", AttributeKind.Template,
				"The environment, such as staging or production. Its files (kscript.staging.json, .env.staging) are layered over the base files. Default: kscript --env, or KSCRIPT_ENV."),
			new AttributeInfo("files", AttributeKind.Template,
				"Other files to read, as a list: `['settings.json', 'secrets.kscript?', '.env?']` (in XML, `settings.json, secrets.kscript?, .env?`). JSON files hold settings, a .kscript file defines configure(environment), and .env files feed @env(). A name without an extension means its .json file. End a name with ? if it may be missing.") { NameList = true },
			new AttributeInfo("prefix", AttributeKind.Literal,
				"Environment variables with this prefix override the files: with prefix=\"APP_\", APP_DATABASE__HOST sets database.host."),
			new AttributeInfo("root", AttributeKind.Path,
				"The folder the files are in. Default: the script's folder."),
			new AttributeInfo("defaults", AttributeKind.Code,
				"A map of settings used when no file sets them."),
			new AttributeInfo("require", AttributeKind.Literal,
				"Settings that must be set, as a list: `['database.host', 'api.key']` (in XML, `database.host, api.key`).") { NameList = true },
			new AttributeInfo("user", AttributeKind.Flag,
				"true also reads the person's own settings: config.json in the app's config folder (see KScript.Storage), layered over the other files."),
			new AttributeInfo("export_env", AttributeKind.Flag,
				"no stops values in .env files becoming environment variables (they always do for @env() unless this is no)."),
			new AttributeInfo("into", AttributeKind.VariableName, "Store the settings in this variable instead of changing $config."))
		{
			Context = ElementContext.TopLevel,
			Example = """
				<config env="staging" prefix="APP_" require="database.host" defaults="{ server: { port: 8080 }, database: { host: 'localhost' } }" />
				<echo>{$config.database.host}:{$config.server.port}</echo>
				""",
		}, run =>
		{
			var existing = ConfigValue.For(run.Host, run.Module.Directory);

			// With `into`, the starting options are a clone of the host's Config, or new options
			// when the host has none. Otherwise they are a clone of the current $config options,
			// so attributes are layered on the settings already in effect and the shared options
			// object isn't changed until Reload.
			var options = run.Has("into") ? run.Host.Config?.Clone() ?? new ConfigOptions() : existing.Options.Clone();

			// Only attributes that are present replace an option. env and root are templates,
			// while files and prefix are taken raw.
			if (run.Has("env")) options.Environment = run.Template("env");
			if (run.Has("files")) options.Files = NameList.Names(run.Raw("files"));
			if (run.Has("prefix")) options.Prefix = run.Raw("prefix");
			if (run.Has("root")) options.Root = run.Template("root");
			if (run.Has("defaults"))
			{
				// Evaluating defaults must give a map once unwrapped; anything else, such as a
				// list or a number, raises an Argument error naming the defaults attribute.
				options.Defaults = Values.Unwrap(run.Eval("defaults")) as Dictionary<string, object>
					?? throw run.Error("<config defaults> needs a map, such as defaults=\"{ server: { port: 8080 } }\".", "defaults", "Argument");
			}
			if (run.Has("require")) options.Required = List(run.Raw("require"));
			// When export_env is absent, the current setting is passed as the default and kept.
			options.ExportEnv = run.Flag("export_env", options.ExportEnv);
			// user="true" points UserFolder at the app's config folder, and user="false" clears it
			// to null. Without the attribute, the inherited folder stays.
			if (run.Has("user")) options.UserFolder = run.Flag("user") ? AppFolders.Folder(AppFolders.AppNameFor(run.Module.Directory, run.Module.Path), "config") : null;

			if (run.Has("into"))
			{
				var value = new ConfigValue(run.Host, run.Module.Directory, options);
				// Reading Values here loads the settings while the element runs, before the
				// variable is declared.
				_ = value.Values;
				run.Scope.Declare(run.VariableName("into", true), value);
			}
			else
			{
				// Reloading the existing object changes $config in place rather than replacing it
				// with a new value.
				existing.Reload(options);
			}

			// The element produces no value; its effect is the declared variable or the reloaded
			// settings.
			return null;
		});

		// Each method forwards its own name to ConfigValue.TryCallMethod, so the work for get,
		// has, require and the rest is done there.
		p.Method("config", "get", "path, default?", "A setting by path (database.port, servers.0.name), or default when it isn't set.", "any", ConfigMethod("get"));
		p.Method("config", "has", "path", "True when the setting is set.", "bool", ConfigMethod("has"));
		p.Method("config", "require", "path", "A setting that must be set: fails with a clear message when it isn't.", "any", ConfigMethod("require"));
		p.Method("config", "environment", "", "The environment the settings are for (staging, production), or null.", "string", ConfigMethod("environment"));
		p.Method("config", "all", "", "Every setting, as a map.", "map", ConfigMethod("all"));
		p.Method("config", "sources", "", "The files the settings came from, in order: a list of { name, path, kind }.", "list", ConfigMethod("sources"));
		p.Method("config", "reload", "", "Reads the files again.", "config", ConfigMethod("reload"));

		p.Command("parse_env", "text",
			"Parses .env text (NAME=value lines) into a map. ${NAME} uses earlier lines or the environment.", "map",
			c =>
			{
				var values = new Dictionary<string, object>();
				// ${NAME} lookups fall back to the host's environment variables. Assigning through
				// the indexer means a name repeated in the text keeps the pair that comes last.
				foreach (var pair in DotEnv.Parse(c.Str(0), c.Host.EnvironmentVariable, null))
					values[pair.Key] = pair.Value;
				return values;
			},
			"@parse_env('PORT=8080').PORT");
	}

	/// <summary>
	/// Splits a name list the same way as files, used for the require attribute.
	/// </summary>
	private static List<string> List(string raw) => NameList.Names(raw);

	/// <summary>
	/// Casts the receiver to ConfigValue and returns null when TryCallMethod reports that it did
	/// not handle the name.
	/// </summary>
	private static MethodHandler ConfigMethod(string name) => (t, c) =>
		((ConfigValue)t!).TryCallMethod(c, name, out var result) ? result : null;
}
