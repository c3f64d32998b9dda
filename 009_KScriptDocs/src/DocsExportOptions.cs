/*
 * Loads docs export settings from a JSON object file and turns every problem into a
 * FormatException that names the file and the key. Relative paths are resolved against the
 * settings file's own folder. The "pages", "before" and "after" entries store the Markdown text
 * itself, keyed by the normalized page path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KScript.Docs;

public sealed class DocsExportOptions
{
	public string? Files { get; set; }
	public bool Published { get; set; }
	public List<string> Hide { get; } = new List<string>();
	public Dictionary<string, string> Pages { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
	public Dictionary<string, string> Before { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
	public Dictionary<string, string> After { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
	public string? VersionsUrl { get; set; }
	public string? Stylesheet { get; set; }
	public string? Syntax { get; set; }

	public const string EditLinks = "edit-links";

	public static DocsExportOptions Read(string file)
	{
		var options = new DocsExportOptions();
		JsonNode? settings;

		try
		{
			// Only JSON syntax errors become FormatException here; a missing or unreadable file
			// throws its own exception.
			settings = JsonNode.Parse(File.ReadAllText(file));
		}
		catch (JsonException problem)
		{
			throw new FormatException($"{file} isn't valid JSON: {problem.Message}");
		}

		// This also rejects a file that is just null, an array or a single value.
		if (settings is not JsonObject object_)
			throw new FormatException($"{file} needs to be a JSON object, such as {{\"published\": true}}.");

		// For example, settings in /site/docs.json naming "install.md" resolve to
		// /site/install.md, whatever the working folder is.
		var folder = Path.GetDirectoryName(Path.GetFullPath(file))!;

		foreach (var (key, value) in object_)
			switch (key)
			{
				case "published":
					// Only a literal true sets it. A string "true", the number 1 or a missing key
					// all leave it false.
					options.Published = value?.GetValueKind() == JsonValueKind.True;
					break;

				case "hide":
					if (value is not JsonArray paths)
						throw new FormatException($"\"hide\" in {file} needs a list, such as [\"playground\", \"/guide/editor\"].");
					options.Hide.AddRange(paths.Select(item => (string)item!));
					break;

				case "pages":
				case "after":
				case "before":
					if (value is not JsonObject replacements)
						throw new FormatException($"\"{key}\" in {file} needs an object of paths and Markdown files, such as {{\"/guide/install\": \"install.md\"}}.");

					var target = key == "pages" ? options.Pages : key == "before" ? options.Before : options.After;

					foreach (var (path, markdown) in replacements)
					{
						// Paths are normalized first, so two spellings of one page share a key,
						// and the later entry wins.
						var page  = DocsSite.PagePath(path);
						var where = Path.GetFullPath((string)markdown!, folder);

						if (!File.Exists(where))
							throw new FormatException($"\"{key}\" in {file}: there's no {where} for {path}.");

						target[page] = File.ReadAllText(where);
					}

					break;

				case "files":
					options.Files = Path.GetFullPath((string)value!, folder);

					if (!Directory.Exists(options.Files))
						throw new FormatException($"\"files\" in {file}: there's no folder {options.Files}.");

					break;

				case "versions":
					options.VersionsUrl = (string)value!;
					break;

				case "stylesheet":
					options.Stylesheet = (string)value!;
					break;

				case "syntax":
					options.Syntax = (string)value!;
					break;

				default:
					// Any unrecognized key stops the whole read, so a misspelled setting can't be
					// silently ignored.
					throw new FormatException($"{file} has \"{key}\", which isn't a docs export setting. They are published, hide, pages, before, after, files, versions, stylesheet and syntax.");
			}

		return options;
	}
}
