using System.Text.Json;

namespace KScript.Projects;

/// <summary>
/// Manifest for a folder that CAN be referenced as a package ("library": {...}
/// in its kscript.json, in place of the project manifest). It declares name and
/// version; entry defaults to main.kscript or index.kscript. And packages names
/// the runtime packages the library itself needs.
/// </summary>
public sealed record LibraryManifest(
    string Name,
    string Version,
    string? Entry,
    IReadOnlyList<string> Packages)
{
	public static LibraryManifest? Load(string path)
	{
		// A string library is not followed here; Read reports it as malformed.
		using var document = ProjectConfig.ParseJson(File.ReadAllText(path), path);
		return Read(document.RootElement);
	}

	/// <summary>
	/// Does this kscript.json read as a library manifest? null means it is a
	/// plain project manifest or it names a library folder. When JSON describes libraries,
	/// it has to be a well-formed library; that error is the useful one.
	/// </summary>
	public static LibraryManifest? Parse(string json, string path,
		out string? folder)
	{
		using var document = ProjectConfig.ParseJson(json, path);
		folder = ReferencedFolder(document.RootElement);
		// Read is skipped for a folder reference, because it rejects a string library as
		// malformed.
		return folder is null ? Read(document.RootElement) : null;
	}

	/// <summary>
	/// A manifest may simply name the library folder. This keeps project names
	/// independent of folder names without forcing authors to
	/// duplicate one project name in every reference.
	/// </summary>
	public static string? ReferencedFolder(JsonElement root)
	{
		if (root.ValueKind != JsonValueKind.Object
		    || !root.TryGetProperty("library", out var element)
		    || element.ValueKind != JsonValueKind.String)
			return null;

		var folder = element.GetString()!;
		// Every slash-separated segment must pass the check. A leading, trailing or doubled slash
		// yields an empty segment to check.
		if (!folder.Split('/').All(LibraryDependency.IsSafePathComponent))
			throw new ProjectConfigException(
				"library must name a relative package folder inside the project.");
		return folder;
	}

	/// <summary>library, or null if root is not a library manifest.</summary>
	public static LibraryManifest? Read(JsonElement root)
	{
		if (root.ValueKind != JsonValueKind.Object)
			throw new ProjectConfigException("kscript.json must contain an object.");
		if (!root.TryGetProperty("library", out var library)) return null;
		if (library.ValueKind != JsonValueKind.Object)
			throw new ProjectConfigException(
				"library must contain a version, and an entry unless it is main.kscript or index.kscript.");

		// Only entry and version belong inside library. Name and packages are read from the root.
		foreach (var p in library.EnumerateObject())
			if (p.Name is not ("entry" or "version"))
				throw new ProjectConfigException(
					$"Unknown library setting '{p.Name}'. Expected entry or version.");

		var name = Required(root, "name", "name");
		// \A and \z anchor the whole string, so a trailing newline fails.
		if (!System.Text.RegularExpressions.Regex.IsMatch(name, @"\A[A-Za-z0-9][A-Za-z0-9._-]*\z") ||
		    !LibraryDependency.IsSafePathComponent(name))
			throw new ProjectConfigException(
				"A library name must be a portable folder name starting with a letter or digit and using only letters, digits, dots, hyphens and underscores.");
		// An entry that is present but empty or not a string is an error, not the default.
		var entry = library.TryGetProperty("entry", out _)
			? Required(library, "entry", "library.entry") : null;
		if (entry is not null &&
		    (!entry.Split('/').All(LibraryDependency.IsSafePathComponent) ||
		     !(entry.EndsWith(".kscript", StringComparison.OrdinalIgnoreCase)
		       || entry.EndsWith(".ks.xml", StringComparison.OrdinalIgnoreCase))))
			throw new ProjectConfigException(
				"library.entry must be a relative .kscript or .ks.xml path inside the library.");
		var version = Required(library, "version", "library.version");
		var parsed = KScript.Runtime.SemverType.Read(version);
		// The text read back must equal the input, so only exact semantic versions pass. Numeric
		// prerelease identifiers may not have leading zeros: "2.0.0-beta.01" fails, while "beta.0"
		// passes.
		if (parsed.Item1 is not KScript.Runtime.NativeText v
		    || v.Text != version
		    || ((string)v.Part("prerelease")).Split('.').Any(id =>
		        id.Length > 1 && id[0] == '0' && id.All(char.IsAsciiDigit)))
			throw new ProjectConfigException(
				"library.version must be a semantic version, such as 1.0.0 or 2.0.0-beta.1.");

		var packages = new List<string>();
		if (root.TryGetProperty("packages", out var names))
		{
			if (names.ValueKind != JsonValueKind.Array)
				throw new ProjectConfigException(
					"packages must be an array of runtime package names.");
			foreach (var item in names.EnumerateArray())
			{
				var package = item.ValueKind == JsonValueKind.String
					? item.GetString() : null;
				// Names match the registry case-insensitively after normalising, and the
				// registry's own spelling is stored. Two spellings that differ only in case
				// therefore add one entry.
				var match = KScript.Runtime.PackageRegistry.Default.Names.FirstOrDefault(n =>
					n.Equals(KScript.Runtime.PackageRegistry.Normalise(package),
						StringComparison.OrdinalIgnoreCase));
				if (match is null)
					throw new ProjectConfigException(
						$"Unknown runtime package '{package}' in library '{name}'.");
				if (!packages.Contains(match)) packages.Add(match);
			}
		}
		return new LibraryManifest(name, version, entry, packages);
	}

	private static string Required(JsonElement parent, string property, string label)
	{
		if (!parent.TryGetProperty(property, out var e)
		    || e.ValueKind != JsonValueKind.String
		    || string.IsNullOrWhiteSpace(e.GetString()))
			throw new ProjectConfigException(
				$"{label} must be a nonempty string for an installable library.");
		return e.GetString()!;
	}
}
